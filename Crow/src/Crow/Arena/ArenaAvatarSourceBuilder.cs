/*
 * Checks saved avatar data against avatar chart rows and packs both into a JSON envelope wrapped
 * in ArenaAvatarSourceSnapshot. TryBuild runs its checks in a fixed order: identity, presence,
 * array shape, size, saved ids, the equipped id, each chart row, then coverage. A failing Require
 * throws the private SourceException, which TryBuild catches and turns into its error out value.
 * The snapshot keeps only the compact text, plus the uid and generations read back from that
 * envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace Crow.Arena
{
    public static class ArenaAvatarSourceBuilder
    {
        public const string SourceRulesVersion = "arena-avatar-source-v1";
        public const int MaxIds = 128;
        public const int MaxRows = 4096;
        public const int MaxStats = 64;
        public const int MaxJsonBytes = 262144;
        /// <summary>
        /// Packs the avatar record and its chart rows. Every saved id needs at least one chart row
        /// and every row must belong to a saved id; one row per (id, Upgrade_Step). The equipped
        /// avatar is -1 or 0 for none, or a saved id. Failures return false with the error set.
        /// </summary>
        public static bool TryBuild(string uid, int generation, string chartGeneration, User.AvatarData avatar,
            IReadOnlyList<Chart.AvatarInfo> rows, out ArenaAvatarSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            snapshot = null; error = ArenaCombatSourceError.None;
            try
            {
                // The uid must be non-blank and at most 128 chars, with no control chars and none
                // of . # $ [ ] /. The generation must be positive. chartGeneration must be
                // non-blank and at most 256 chars, with no spaces or control chars.
                Require(!string.IsNullOrWhiteSpace(uid) && uid.Length <= 128 && !uid.Any(c => c < ' ' || c == 127 || ".#$[]/".IndexOf(c) >= 0)
                    && generation > 0 && !string.IsNullOrWhiteSpace(chartGeneration) && chartGeneration.Length <= 256
                    && !chartGeneration.Any(c => c <= ' ' || c == 127), ArenaCombatSourceError.InvalidIdentity);
                Require(avatar != null && rows != null, ArenaCombatSourceError.NotReady);
                // Ids, Levels and Limits are parallel arrays, so a length mismatch fails with the
                // default RepairRequired error.
                Require(avatar.Ids != null && avatar.Levels != null && avatar.Limits != null
                    && avatar.Ids.Length == avatar.Levels.Length && avatar.Ids.Length == avatar.Limits.Length);
                // Sizes are checked before any loop, so the loops below run at most MaxIds (128)
                // and MaxRows (4096) times.
                Require(avatar.Ids.Length <= MaxIds && rows.Count <= MaxRows, ArenaCombatSourceError.SizeLimit);
                var saved = new HashSet<int>();
                // saved.Add returns false on a repeated id, so a duplicate fails the build instead
                // of being skipped.
                for (int i = 0; i < avatar.Ids.Length; i++)
                    Require(avatar.Ids[i] > 0 && avatar.Levels[i] >= 0 && avatar.Limits[i] >= 0 && saved.Add(avatar.Ids[i]));
                // EquipmentLimit is only checked to be at least -1, not compared against Limits.
                Require(avatar.EquipmentId >= -1 && avatar.EquipmentLimit >= -1
                    && (avatar.EquipmentId <= 0 || saved.Contains(avatar.EquipmentId)));
                var keys = new HashSet<string>(); var covered = new HashSet<int>(); var charts = new JArray();
                foreach (var row in rows)
                {
                    // The key joins id and step with a colon, so id 12 at step 3 becomes "12:3".
                    // The separator keeps it distinct from "1:23", and a second row with the same
                    // pair makes keys.Add return false.
                    Require(row != null && saved.Contains(row.AvatarTable_Id) && row.Upgrade_Step >= 0 && row.Limit_Upgrade_Level >= 0
                        && keys.Add(row.AvatarTable_Id + ":" + row.Upgrade_Step));
                    // Both value arrays are optional, but when present they must line up with
                    // Avatar_Skill one-to-one. Up to MaxStats (64) skills are allowed per row.
                    Require(row.Avatar_Skill != null && row.Avatar_Skill.Length <= MaxStats
                        && (row.Avatar_Skill_Value == null || row.Avatar_Skill_Value.Length == row.Avatar_Skill.Length)
                        && (row.Avatar_Skill_Rate_Value == null || row.Avatar_Skill_Rate_Value.Length == row.Avatar_Skill.Length));
                    // An id is recorded only after its row passes every check, and only for ids
                    // already in saved.
                    covered.Add(row.AvatarTable_Id);
                    charts.Add(new JObject
                    {
                        ["AvatarTable_Id"] = row.AvatarTable_Id, ["Upgrade_Step"] = row.Upgrade_Step,
                        ["Limit_Upgrade_Level"] = row.Limit_Upgrade_Level, ["Sort_Index"] = row.Sort_Index,
                        ["Avatar_Skill"] = new JArray(row.Avatar_Skill.Select(x => Name(x))), ["Avatar_Skill_Value"] = Numbers(row.Avatar_Skill_Value),
                        ["Avatar_Skill_Rate_Type"] = Name(row.Avatar_Skill_Rate_Type), ["Avatar_Skill_Rate_Value"] = Numbers(row.Avatar_Skill_Rate_Value)
                    });
                }
                // covered is always a subset of saved, so this fails only when a saved id has no
                // chart row. For example, saved {5, 7} with rows only for 5 gives covered {5} and
                // RepairRequired.
                Require(covered.SetEquals(saved));
                var source = new JObject
                {
                    ["schemaVersion"] = 1, ["projectId"] = ArenaEnvironment.ProjectId, ["uid"] = uid,
                    ["accountDataGeneration"] = generation, ["chartGeneration"] = chartGeneration,
                    ["sourceRulesVersion"] = SourceRulesVersion, ["compiled"] = false, ["combatReady"] = false,
                    ["data"] = new JObject { ["AvatarData"] = new JObject {
                        ["EquipmentId"] = avatar.EquipmentId, ["EquipmentLimit"] = avatar.EquipmentLimit,
                        ["Ids"] = new JArray(avatar.Ids), ["Levels"] = new JArray(avatar.Levels), ["Limits"] = new JArray(avatar.Limits) } },
                    ["charts"] = new JObject { ["avatar"] = charts }
                };
                // The cap of 262144 bytes applies to the whole envelope, through the helper shared
                // with the progress builder.
                Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(source, MaxJsonBytes), ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaAvatarSourceSnapshot(source);
                return true;
            }
            catch (SourceException e) { error = e.Error; return false; }
        }
        /// <summary>
        /// Rejects values with no enum name and the "Max" sentinel.
        /// </summary>
        private static string Name<T>(T value) where T : struct // 종류 파트의 문자열을 반환
        { var name = Enum.GetName(typeof(T), value); Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired); return name; }
        /// <summary>
        /// A null array becomes JSON null, not an empty array. Any NaN or infinite element fails
        /// the whole build.
        /// </summary>
        private static JToken Numbers(double[] values)
        {
            // Returning JSON null keeps a missing array distinct from an empty one in the output.
            if (values == null) return JValue.CreateNull(); var array = new JArray();
            // Each element is checked before formatting, so one bad value anywhere rejects the
            // whole row.
            foreach (var value in values) { Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue); array.Add(ArenaCombatSourceBuilder.Float64(value)); }
            return array;
        }
        /// <summary>
        /// Checks that pass no error code fail with RepairRequired.
        /// </summary>
        private static void Require(bool condition, // 조건을 충족했는지 확인
            ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired) // 예외 종류 파트용
        { if (!condition) throw new SourceException(error); }
        private sealed class SourceException : Exception
        { public ArenaCombatSourceError Error { get; } public SourceException(ArenaCombatSourceError error) { Error = error; } }
    }
    /// <summary>
    /// Keeps only the serialized text. ToJson returns a fresh parse each time, and Compiled and
    /// CombatReady are always false.
    /// </summary>
    public sealed class ArenaAvatarSourceSnapshot
    {
        private readonly string json;
        public string Uid { get; } public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false; public bool CombatReady => false;
        internal ArenaAvatarSourceSnapshot(JObject value)
        {  // cache envelope
            // Formatting.None stores compact text. Uid and the generations are read from the same
            // envelope, so they match the serialized JSON.
            json = value.ToString(Newtonsoft.Json.Formatting.None); Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"]; ChartGeneration = (string)value["chartGeneration"];
        }
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
