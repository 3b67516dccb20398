/*
 * Builds a frozen, non-combat JSON source from three inputs: the player's stage bonus, an optional
 * buff list, and the subset of constant-table rows whose names appear in ConstantNames. Validation
 * runs as ordered Require calls, and each one throws a private SourceException that TryBuild turns
 * into a false result and an error code. Constants with other names are skipped, but every one of
 * the sixteen listed names has to be present. The finished envelope is checked for size and stored
 * as a compact string in an ArenaBaseContextSourceSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace Crow.Arena
{
    /// <summary>Captures inert base context sources without creating a combat context.</summary>
    public static class ArenaBaseContextSourceBuilder
    {
        /// <summary>
        /// This read-only list has sixteen entries. It acts both as the filter applied to incoming
        /// constants and as the set that must be fully covered.
        /// </summary>
        public static IReadOnlyList<string> ConstantNames { get; } = Array.AsReadOnly(new[] {
            "Char_Attack","Char_HP","Char_MP","Char_Critical_Chance","Char_Critical_Damage","Char_Attack_Speed","Char_Move_Speed",
            "Char_Hp_Recover_Per_Second","Char_Mp_Recover_Per_Second","Char_Hp_Recover_Per_Monster_Kill","Char_Mp_Recover_Per_Monster_Kill",
            "StageBonus_Last_Attack_Up_Per_Value","Damage_Per_Attack_Min","Damage_Per_Attack_Max","Enemy_Damage_Per_Attack_Min","Enemy_Damage_Per_Attack_Max" });
        public const string SourceRulesVersion = "arena-base-context-source-v1";
        /// <summary>
        /// These limits apply in turn to the number of incoming constant rows, the number of buffs,
        /// and the serialized envelope size.
        /// </summary>
        public const int MaxRows = 4096; public const int MaxBuffs = 128; public const int MaxJsonBytes = 131072;
        public static bool TryBuild(string uid, int generation, string chartGeneration, User.PlayerData player, User.BuffData buffs,
            IReadOnlyList<Chart.ConstInfo> constants, out ArenaBaseContextSourceSnapshot source, out ArenaCombatSourceError error)
        {
            source = null; error = ArenaCombatSourceError.None;
            try
            {
                Require(!string.IsNullOrWhiteSpace(uid) && uid.Length <= MaxBuffs && generation > 0
                    && !uid.Any(c => c < 32 || c == 127 || ".#$[]/".IndexOf(c) >= 0)
                    && !string.IsNullOrWhiteSpace(chartGeneration) && chartGeneration.Length <= 256 && !chartGeneration.Any(c => c <= 32 || c == 127),
                    ArenaCombatSourceError.InvalidIdentity);
                // A null buff list is allowed here, but a null player or a null constants list is
                // reported as NotReady.
                Require(player != null && constants != null, ArenaCombatSourceError.NotReady);
                Require(player.StageBonus >= 0, ArenaCombatSourceError.RepairRequired);
                Require(constants.Count <= MaxRows, ArenaCombatSourceError.SizeLimit);
                var rows = new JArray(); var names = new HashSet<string>(); var rowIds = new HashSet<int>();
                foreach (var constant in constants)
                {
                    Require(constant != null, ArenaCombatSourceError.RepairRequired);
                    // Rows whose names are not in the list are dropped before the id check, so
                    // their ids are never tested for uniqueness or sign.
                    if (!ConstantNames.Contains(constant.Const_Name)) continue;
                    // Every kept row needs a positive ConstTable_Id that no earlier kept row has
                    // used.
                    Require(constant.ConstTable_Id > 0 && rowIds.Add(constant.ConstTable_Id), ArenaCombatSourceError.RepairRequired);
                    names.Add(constant.Const_Name);
                    rows.Add(new JObject { ["ConstTable_Id"]=constant.ConstTable_Id, ["Const_Name"]=constant.Const_Name, ["Value"]=Number(constant.Value) });
                }
                // This compares against the number of distinct names, not the number of rows. For
                // example, a chart without Char_MP gives 15 names against 16 and fails.
                Require(names.Count == ConstantNames.Count, ArenaCombatSourceError.RepairRequired);
                // A null buffs argument is written as JSON null rather than as an empty list, so
                // the two cases stay distinguishable in the output.
                JToken buffData = JValue.CreateNull();
                if (buffs != null)
                {
                    // If a BuffData object is supplied, its list must exist, even when that list
                    // is empty.
                    Require(buffs.buffList != null, ArenaCombatSourceError.RepairRequired);
                    Require(buffs.buffList.Count <= MaxBuffs, ArenaCombatSourceError.SizeLimit);
                    var bonus = new JArray();
                    foreach (var buff in buffs.buffList)
                    {
                        // Each buff needs a defined Stat other than Max and a defined
                        // ContentsCategory. Values outside the enums are rejected rather than
                        // written out.
                        Require(buff != null && Enum.IsDefined(typeof(Chart.Stat), buff.Stat) && buff.Stat != Chart.Stat.Max && Enum.IsDefined(typeof(Chart.ContentsCategory), buff.Contents), ArenaCombatSourceError.RepairRequired);
                        // FinishDate must hold 1 to 256 characters with no control characters. It
                        // is stored exactly as given and is never parsed as a date.
                        Require(buff.FinishDate != null && buff.FinishDate.Length > 0 && buff.FinishDate.Length <= 256 && !buff.FinishDate.Any(c => c < 32 || c == 127), ArenaCombatSourceError.RepairRequired);
                        // Stat is written by its name, while Contents is written as its integer
                        // value.
                        bonus.Add(new JObject{ ["Stat"]=buff.Stat.ToString(), ["FinishDate"]=buff.FinishDate, ["Val"]=Number(buff.Val), ["Contents"]=(int)buff.Contents });
                    }
                    buffData = new JObject{ ["buffList"]=bonus };
                }
                var envelope = new JObject { ["schemaVersion"]=1, ["projectId"]=ArenaEnvironment.ProjectId, ["uid"]=uid, ["accountDataGeneration"]=generation, ["chartGeneration"]=chartGeneration, ["sourceRulesVersion"]=SourceRulesVersion, ["compiled"]=false, ["combatReady"]=false, ["data"]=new JObject{["PlayerData"]=new JObject{["StageBonus"]=player.StageBonus},["BuffData"]=buffData}, ["charts"]=new JObject{["constants"]=rows} };
                Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(envelope, MaxJsonBytes), ArenaCombatSourceError.SizeLimit);
                source = new ArenaBaseContextSourceSnapshot(envelope); return true;
            }
            catch (SourceException exception) { error = exception.Error; return false; }
        }
        /// <summary>
        /// Rejects NaN and infinities as NonfiniteValue. Finite values are stored as the string
        /// that ArenaCombatSourceBuilder.Float64 returns.
        /// </summary>
        private static string Number(double value) { Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue); return ArenaCombatSourceBuilder.Float64(value); }
        private static void Require(bool condition, ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired) { if (!condition) throw new SourceException(error); }
        private sealed class SourceException : Exception { public ArenaCombatSourceError Error { get; } public SourceException(ArenaCombatSourceError error) { Error = error; } }
    }

    /// <summary>
    /// Has the same shape as the artifact snapshot: a compact JSON string, identity fields read
    /// back from the envelope, and ToJson returning a freshly parsed copy on every call.
    /// </summary>
    public sealed class ArenaBaseContextSourceSnapshot
    {
        private readonly string json;
        public string Uid { get; } public int AccountDataGeneration { get; } public string ChartGeneration { get; }
        public bool Compiled => false; public bool CombatReady => false;
        internal ArenaBaseContextSourceSnapshot(JObject value)
        { json = value.ToString(Newtonsoft.Json.Formatting.None); Uid=(string)value["uid"]; AccountDataGeneration=(int)value["accountDataGeneration"]; ChartGeneration=(string)value["chartGeneration"]; }
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
