/*
 * Turns a player's artifact ids and levels, plus the matching chart rows, into a frozen JSON
 * source snapshot that is explicitly marked as neither compiled nor combat-ready. TryBuild runs an
 * ordered chain of Require checks. The first failing check throws a private SourceException, and
 * TryBuild turns that into a false result and an error code. If every check passes, the envelope
 * is serialized once into an ArenaArtifactSourceSnapshot, which later hands out copies of the
 * stored JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace Crow.Arena
{
    /// <summary>Captures artifact identities and levels as an inert source.</summary>
    public static class ArenaArtifactSourceBuilder
    {
        public const string SourceRulesVersion = "arena-artifact-source-v1";
        public const int MaxArtifacts = 256;
        public const int MaxJsonBytes = 262144;
        public static bool TryBuild(string uid, int generation, string chartGeneration, User.ArtifactData artifacts,
            IReadOnlyList<Chart.ArtifactInfo> rows, out ArenaArtifactSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            snapshot = null; error = ArenaCombatSourceError.None;
            try
            {
                // Identity checks run first, so a bad uid or chart generation reports
                // InvalidIdentity even when the other inputs are also missing. The uid may not
                // contain control characters or any of . # $ [ ] /, and the chart generation may
                // not contain spaces or control characters.
                Require(!string.IsNullOrWhiteSpace(uid) && uid.Length <= 128 && generation > 0
                    && !uid.Any(c => c < 32 || c == 127 || ".#$[]/".IndexOf(c) >= 0)
                    && !string.IsNullOrWhiteSpace(chartGeneration) && chartGeneration.Length <= MaxArtifacts && !chartGeneration.Any(c => c <= 32 || c == 127),
                    ArenaCombatSourceError.InvalidIdentity);
                Require(artifacts != null && rows != null, ArenaCombatSourceError.NotReady);
                // This check runs before the size check, so arrays of unequal length report
                // RepairRequired even when they are also oversized.
                Require(artifacts.Id != null && artifacts.Level != null && artifacts.Id.Length == artifacts.Level.Length, ArenaCombatSourceError.RepairRequired);
                Require(artifacts.Id.Length <= MaxArtifacts && rows.Count <= MaxArtifacts, ArenaCombatSourceError.SizeLimit);
                // Together with the per-row check below (each id unique and present in levels),
                // this forces a one-to-one match between rows and owned artifacts. For example, Id
                // [3,7] with rows 3 and 7 passes, while rows 3 and 3 fails at ids.Add.
                Require(rows.Count == artifacts.Id.Length, ArenaCombatSourceError.RepairRequired);
                var levels = new Dictionary<int, int>();
                for (int i = 0; i < artifacts.Id.Length; i++)
                {
                    // Level 0 is accepted, but an id of 0 or below, or a repeated id, is rejected.
                    Require(artifacts.Id[i] > 0 && artifacts.Level[i] >= 0 && !levels.ContainsKey(artifacts.Id[i]), ArenaCombatSourceError.RepairRequired);
                    levels.Add(artifacts.Id[i], artifacts.Level[i]);
                }
                var ids = new HashSet<int>(); var categories = new Dictionary<Chart.ArtifactCategory, int>();
                var charts = new JArray();
                foreach(var chart in rows)
                {
                    Require(chart != null && ids.Add(chart.ArtifactTable_Id) && levels.ContainsKey(chart.ArtifactTable_Id), ArenaCombatSourceError.RepairRequired);
                    // A row's level may not exceed its chart maximum. For example, level 5 against
                    // Max_Level_Count 4 fails.
                    Require(chart.Max_Level_Count >= 0 && levels[chart.ArtifactTable_Id] <= chart.Max_Level_Count, ArenaCombatSourceError.RepairRequired);
                    var category = Name(chart.Category); var type = Name(chart.Artifact_Type);
                    // Only Main artifacts are counted per category. The second pass relies on
                    // these totals being complete.
                    if (chart.Artifact_Type == Chart.ArtifactType.Main) categories[chart.Category] = categories.TryGetValue(chart.Category, out var seen) ? seen + 1 : 1;
                    // Enum fields are written by name, and float fields are written as the strings
                    // returned by ArenaCombatSourceBuilder.Float32, once they pass the finiteness
                    // check.
                    charts.Add(new JObject { ["ArtifactTable_Id"] = chart.ArtifactTable_Id, ["Category"] = category, ["Artifact_Type"] = type, ["Passive_Skill"] = Name(chart.Passive_Skill), ["Increase_Per_Traning"] = Float32(chart.Increase_Per_Traning), ["Max_Level_Count"] = chart.Max_Level_Count, ["Next_Level_Up_Value"] = Float32(chart.Next_Level_Up_Value), ["Next_Level_Rate_Type"] = Name(chart.Next_Level_Rate_Type), ["Next_Level_Rate_Value"] = Float32(chart.Next_Level_Rate_Value) });
                }
                // This runs as a separate pass because it needs every category's final Main count.
                // A levelled row with a rate type other than None requires exactly one Main artifact
                // in its category; with two Main rows, seen is 2 and the build fails.
                foreach (var chart in rows)
                    if (chart.Next_Level_Rate_Type != Chart.CalculateType.None && levels[chart.ArtifactTable_Id] > 0)
                        Require(categories.TryGetValue(chart.Category, out var seen) && seen == 1, ArenaCombatSourceError.RepairRequired);
                // The envelope echoes the raw Id and Level arrays unchanged next to the validated
                // chart rows, and it hard-codes compiled and combatReady to false.
                var envelope = new JObject { ["schemaVersion"]=1, ["projectId"]=ArenaEnvironment.ProjectId, ["uid"]=uid, ["accountDataGeneration"]=generation, ["chartGeneration"]=chartGeneration, ["sourceRulesVersion"]=SourceRulesVersion, ["compiled"]=false, ["combatReady"]=false, ["data"]=new JObject{ ["ArtifactData"]=new JObject{ ["Id"]=new JArray((object)artifacts.Id), ["Level"]=new JArray((object)artifacts.Level)}}, ["charts"]=charts };
                // The envelope's size is checked against MaxJsonBytes before it is frozen, and a
                // failure reports SizeLimit.
                Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(envelope, MaxJsonBytes), ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaArtifactSourceSnapshot(envelope); return true;
            }
            catch (SourceException exception) { error = exception.Error; return false; }
        }
        /// <summary>
        /// Enum.GetName returns null for a value that has no named member, so undefined values fail
        /// here, and so does the member named Max.
        /// </summary>
        private static string Name<T>(T value) where T : struct { var name = Enum.GetName(typeof(T), value); Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired); return name; }
        private static string Float32(float value) { Require(!float.IsNaN(value) && !float.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue); return ArenaCombatSourceBuilder.Float32(value); }
        /// <summary>
        /// When no error code is given, a failed check reports RepairRequired.
        /// </summary>
        private static void Require(bool condition, ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        { if (!condition) throw new SourceException(error); }
        /// <summary>
        /// Only TryBuild catches this exception. Exceptions of any other type raised during the
        /// build are not caught and reach the caller.
        /// </summary>
        private sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }
    }

    /// <summary>
    /// Holds the envelope as a compact JSON string, so later changes to the source JObject cannot
    /// reach it. ToJson parses a fresh JObject on every call, so callers cannot change the stored
    /// data.
    /// </summary>
    public sealed class ArenaArtifactSourceSnapshot
    {
        private readonly string json;
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false;
        public bool CombatReady => false;
        /// <summary>
        /// Only code in the same assembly can construct a snapshot. The identity properties are
        /// read back from the envelope fields that TryBuild wrote.
        /// </summary>
        internal ArenaArtifactSourceSnapshot(JObject value)
        { json = value.ToString(Newtonsoft.Json.Formatting.None); Uid = (string)value["uid"]; AccountDataGeneration = (int)value["accountDataGeneration"]; ChartGeneration = (string)value["chartGeneration"]; }
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
