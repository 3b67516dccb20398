/*
 * Checks a player's weapon, core and ring ownership arrays against their chart rows and packs both
 * into one JSON envelope. TryBuild first checks the identity strings. ReadFamily then turns each
 * equipment source and its row list into a Family: id-to-level and id-to-limit maps, rows keyed by
 * id and limit, and the emitted chart objects. ValidateSetClosure cross-checks weapon and core set
 * groups in both directions. Any failed check throws SourceException through Require; TryBuild
 * catches it and returns the error code with a null snapshot. On success the envelope, with
 * compiled and combatReady fixed false, is size-checked and wrapped in an
 * ArenaEquipmentSourceSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    // Builds the equipment half of the server validator's authenticated PlayerSourceSnapshot claim.
    public static class ArenaEquipmentSourceBuilder
    {
        /// <summary>
        /// Written into every envelope's sourceRulesVersion field.
        /// </summary>
        public const string SourceRulesVersion = "arena-equipment-source-v1";
        /// <summary>
        /// MaxIds caps the owned ids per family and also the length of chartGeneration.
        /// </summary>
        public const int MaxIds = 256;
        public const int MaxRows = 4096;
        public const int MaxStats = 64;
        /// <summary>
        /// 512 * 1024 = 524288, passed to the envelope size check after the whole tree is built.
        /// </summary>
        public const int MaxJsonBytes = 512 * 1024;

        const int MaxUidLength = 128;

        /// <summary>
        /// Per-kind working state built by ReadFamily. Charts and Ordered keep rows in input order,
        /// so the set-partner search in ValidateSetClosure always picks the first matching row.
        /// ByKey maps "id:limit" to its row.
        /// </summary>
        sealed class Family
        {
            public JObject Data;
            public readonly JArray Charts = new JArray();
            public readonly Dictionary<int, int> Levels = new Dictionary<int, int>();
            public readonly Dictionary<int, int> Limits = new Dictionary<int, int>();
            public readonly Dictionary<string, Chart.EquipmentInfo> ByKey = new Dictionary<string, Chart.EquipmentInfo>();
            public readonly List<KeyValuePair<int, Chart.EquipmentInfo>> Ordered =
                new List<KeyValuePair<int, Chart.EquipmentInfo>>();
        }

        /// <summary>
        /// Carries a Require error code up to TryBuild's catch; no other exception type is caught
        /// there.
        /// </summary>
        sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }

            public SourceException(ArenaCombatSourceError error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Returns true with a snapshot and error None, or false with a null snapshot and the first
        /// failing check's code.
        /// </summary>
        public static bool TryBuild(
            string uid,
            int generation,
            string chartGeneration,
            User.EquipmentData weapon,
            User.EquipmentData core,
            User.EquipmentData ring,
            IReadOnlyList<Chart.WeaponInfo> weaponRows,
            IReadOnlyList<Chart.CoreInfo> coreRows,
            IReadOnlyList<Chart.RingInfo> ringRows,
            out ArenaEquipmentSourceSnapshot snapshot,
            out ArenaCombatSourceError error)
        {
            snapshot = null;
            error = ArenaCombatSourceError.None;
            try
            {
                // Example: uid "a/b" fails because of the slash. chartGeneration rejects every
                // character at or below 32, so spaces also fail. A zero or negative generation
                // fails too.
                Require(!string.IsNullOrWhiteSpace(uid)
                    && uid.Length <= MaxUidLength
                    && generation > 0
                    && !uid.Any(ch => ch < 32 || ch == 127 || ".#$[]/".IndexOf(ch) >= 0)
                    && !string.IsNullOrWhiteSpace(chartGeneration)
                    && chartGeneration.Length <= MaxIds
                    && !chartGeneration.Any(ch => ch <= 32 || ch == 127),
                    ArenaCombatSourceError.InvalidIdentity);
                // All three families are fully read before any cross-check, because
                // ValidateSetClosure indexes ByKey, Limits and Levels without guards. Ring takes
                // no part in the set checks.
                Family w = ReadFamily(weapon, weaponRows, r => r.WeaponTable_Id, "WeaponTable_Id");
                Family c = ReadFamily(core, coreRows, r => r.CoreTable_Id, "CoreTable_Id");
                Family g = ReadFamily(ring, ringRows, r => r.RingTable_Id, "RingTable_Id");
                // Run both ways, so every owned weapon needs a core with the same Set_Group_Id,
                // and every owned core needs such a weapon.
                ValidateSetClosure(w, c);
                ValidateSetClosure(c, w);
                JObject root = new JObject
                {
                    ["schemaVersion"] = 1,
                    ["projectId"] = ArenaEnvironment.ProjectId,
                    ["uid"] = uid,
                    ["accountDataGeneration"] = generation,
                    ["chartGeneration"] = chartGeneration,
                    ["sourceRulesVersion"] = SourceRulesVersion,
                    ["compiled"] = false,
                    ["combatReady"] = false,
                    ["data"] = new JObject
                    {
                        ["Weapon"] = w.Data,
                        ["Core"] = c.Data,
                        ["Ring"] = g.Data
                    },
                    ["charts"] = new JObject { ["weapon"] = w.Charts, ["core"] = c.Charts, ["ring"] = g.Charts }
                };
                Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(root, MaxJsonBytes),
                    ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaEquipmentSourceSnapshot(root);
                return true;
            }
            catch (SourceException thrown)
            {
                error = thrown.Error;
                return false;
            }
        }

        /// <summary>
        /// A null source or null rows gives NotReady. Malformed content gives RepairRequired, and
        /// too many ids or rows gives SizeLimit.
        /// </summary>
        static Family ReadFamily<T>(User.EquipmentData source, IReadOnlyList<T> rows, Func<T, int> idOf, string idField)
            where T : Chart.EquipmentInfo
        {
            Require(source != null && rows != null, ArenaCombatSourceError.NotReady);
            Require(source.Id != null && source.Level != null && source.Limit != null
                && source.Id.Length == source.Level.Length
                && source.Id.Length == source.Limit.Length, ArenaCombatSourceError.RepairRequired);
            // Checked before the loop, so an oversized input allocates nothing.
            Require(source.Id.Length <= MaxIds && rows.Count <= MaxRows, ArenaCombatSourceError.SizeLimit);
            Family family = new Family();
            for (int i = 0; i < source.Id.Length; i++)
            {
                // Ids must be positive and unique. For Id [3, 3], the second 3 fails on
                // ContainsKey before Add could throw.
                Require(source.Id[i] > 0 && source.Level[i] >= 0 && source.Limit[i] >= 0
                    && !family.Levels.ContainsKey(source.Id[i]), ArenaCombatSourceError.RepairRequired);
                family.Levels.Add(source.Id[i], source.Level[i]);
                family.Limits.Add(source.Id[i], source.Limit[i]);
            }
            // An EquipmentId of -1 or 0 means nothing is equipped. A positive value must be an
            // owned id whose level is above 0.
            Require(source.EquipmentId >= -1 && (source.EquipmentId <= 0
                || family.Levels.TryGetValue(source.EquipmentId, out int equipped) && equipped > 0),
                ArenaCombatSourceError.RepairRequired);
            HashSet<int> covered = new HashSet<int>();
            foreach (T row in rows)
            {
                Require(row != null, ArenaCombatSourceError.RepairRequired);
                int id = idOf(row);
                // One id may have several rows, one per limit, such as "7:0" and "7:1". Only a
                // repeated id and limit pair fails.
                string key = Key(id, row.Limit);
                // A row whose id is not owned fails here, so rows can never reference unowned
                // equipment.
                Require(family.Levels.ContainsKey(id) && !family.ByKey.ContainsKey(key),
                    ArenaCombatSourceError.RepairRequired);
                Require(row.Grade >= 0 && row.Tier >= 0 && row.Limit >= 0 && row.Max_Level >= 0
                    && row.Set_Group_Id >= 0, ArenaCombatSourceError.RepairRequired);
                ValidatePossession(row);
                ValidateOptionalValues(row.Limit_Skill, row.Limit_Skill_Value);
                ValidateOptionalValues(row.Set_Skill, row.Set_Skill_Value);
                Require(row.Equip_Skill_Max_Level >= 0, ArenaCombatSourceError.RepairRequired);
                // Enum fields become their names. Floats go through Float32 or Float64, which
                // reject NaN and infinity. Null arrays become JSON null.
                JObject chart = new JObject
                {
                    [idField] = id, ["Grade"] = row.Grade, ["Tier"] = row.Tier, ["Limit"] = row.Limit,
                    ["Max_Level"] = row.Max_Level,
                    ["Possesion_Skill"] = Array(row.Possesion_Skill, EnumName), ["Possesion_Skill_Value"] = Array(row.Possesion_Skill_Value, Float64),
                    ["Possesion_Skill_Rate_Type"] = Array(row.Possesion_Skill_Rate_Type, EnumName), ["Possesion_Skill_Rate_Value"] = Array(row.Possesion_Skill_Rate_Value, Float32), ["Possesion_Skill_Max_Level"] = Array(row.Possesion_Skill_Max_Level, v => new JValue((long)v)),
                    ["Equip_Skill"] = EnumName(row.Equip_Skill), ["Equip_Skill_Value"] = Float64(row.Equip_Skill_Value),
                    ["Equip_Skill_Rate_Type"] = EnumName(row.Equip_Skill_Rate_Type), ["Equip_Skill_Rate_Value"] = Float32(row.Equip_Skill_Rate_Value),
                    ["Equip_Skill_Max_Level"] = row.Equip_Skill_Max_Level, ["Limit_Skill"] = Array(row.Limit_Skill, EnumName),
                    ["Limit_Skill_Value"] = Array(row.Limit_Skill_Value, Float64), ["Set_Group_Id"] = row.Set_Group_Id, ["Set_Skill"] = Array(row.Set_Skill, EnumName), ["Set_Skill_Value"] = Array(row.Set_Skill_Value, Float32)
                };
                family.ByKey.Add(key, row);
                family.Ordered.Add(new KeyValuePair<int, Chart.EquipmentInfo>(id, row));
                covered.Add(id);
                family.Charts.Add(chart);
            }
            // Together with the ownership check above, this makes the row ids match the owned ids
            // exactly.
            Require(covered.SetEquals(family.Levels.Keys), ArenaCombatSourceError.RepairRequired);
            foreach (int id in source.Id)
            {
                // Each owned id needs a row at its current limit. ValidateSetClosure relies on
                // this when it reads own.ByKey[key] without a check.
                Require(family.ByKey.ContainsKey(Key(id, family.Limits[id])), ArenaCombatSourceError.RepairRequired);
            }
            // Echoes the account arrays in their original order.
            family.Data = new JObject
            {
                ["Id"] = new JArray(source.Id), ["Level"] = new JArray(source.Level), ["Limit"] = new JArray(source.Limit),
                ["EquipmentId"] = source.EquipmentId
            };
            return family;
        }

        /// <summary>
        /// Ids are positive, so a partner of 0 means no row in the other family shares the set
        /// group. Example: weapon 10 at limit 3, level 2, pairs with core 20 at limit 1, level 4.
        /// Both levels are above 0, so weapon row "10:1" must exist. The other.Levels[partner]
        /// lookup holds because every id in other.Ordered passed the ownership check.
        /// </summary>
        static void ValidateSetClosure(Family own, Family other)
        {
            foreach (KeyValuePair<int, int> owned in own.Levels)
            {
                int id = owned.Key;
                string key = Key(id, own.Limits[id]);
                int set = own.ByKey[key].Set_Group_Id;
                int partner = 0;
                foreach (KeyValuePair<int, Chart.EquipmentInfo> candidate in other.Ordered)
                {
                    if (candidate.Value.Set_Group_Id == set) { partner = candidate.Key; break; }
                }
                Require(partner > 0, ArenaCombatSourceError.RepairRequired);
                if (owned.Value > 0 && other.Levels[partner] > 0)
                {
                    Require(own.ByKey.ContainsKey(Key(id, Math.Min(own.Limits[id], other.Limits[partner]))),
                        ArenaCombatSourceError.RepairRequired);
                }
            }
        }

        /// <summary>
        /// With no possession skills, the four parallel arrays must be null or empty. Otherwise all
        /// four must be non-null, match the skill count (at most 64), and hold no negative max
        /// level.
        /// </summary>
        static void ValidatePossession(Chart.EquipmentInfo row)
        {
            if (row.Possesion_Skill == null || row.Possesion_Skill.Length == 0)
            {
                Require(Empty(row.Possesion_Skill_Value) && Empty(row.Possesion_Skill_Rate_Type)
                    && Empty(row.Possesion_Skill_Rate_Value) && Empty(row.Possesion_Skill_Max_Level),
                    ArenaCombatSourceError.RepairRequired);
                return;
            }
            int length = row.Possesion_Skill.Length;
            Require(length <= MaxStats, ArenaCombatSourceError.SizeLimit);
            Require(row.Possesion_Skill_Value != null && row.Possesion_Skill_Rate_Type != null
                && row.Possesion_Skill_Rate_Value != null && row.Possesion_Skill_Max_Level != null
                && row.Possesion_Skill_Value.Length == length && row.Possesion_Skill_Rate_Type.Length == length
                && row.Possesion_Skill_Rate_Value.Length == length && row.Possesion_Skill_Max_Level.Length == length,
                ArenaCombatSourceError.RepairRequired);
            foreach (int level in row.Possesion_Skill_Max_Level)
            {
                Require(level >= 0, ArenaCombatSourceError.RepairRequired);
            }
        }

        /// <summary>
        /// Null stats require empty or null values. A non-null stats array accepts null values or
        /// values of the same length.
        /// </summary>
        static void ValidateOptionalValues<T>(Chart.Stat[] stats, T[] values)
        {
            if (stats == null)
            {
                Require(Empty(values), ArenaCombatSourceError.RepairRequired);
                return;
            }
            Require(stats.Length <= MaxStats, ArenaCombatSourceError.SizeLimit);
            Require(values == null || values.Length == stats.Length, ArenaCombatSourceError.RepairRequired);
        }

        static bool Empty<T>(T[] values) { return values == null || values.Length == 0; }
        /// <summary>
        /// Example: Key(7, 2) gives "7:2".
        /// </summary>
        static string Key(int id, int limit) { return id + ":" + limit; }

        /// <summary>
        /// Null gives JSON null rather than an empty array, so the two stay distinct in the output.
        /// </summary>
        static JToken Array<T>(T[] values, Func<T, JToken> convert)
        {
            if (values == null) return JValue.CreateNull();
            Require(values.Length <= MaxStats, ArenaCombatSourceError.SizeLimit);
            JArray result = new JArray();
            foreach (T value in values) result.Add(convert(value));
            return result;
        }

        /// <summary>
        /// Enum.GetName returns null for an undeclared value, which fails here, as does the name
        /// "Max".
        /// </summary>
        static JToken EnumName<T>(T value) where T : struct
        {
            string name = Enum.GetName(typeof(T), value);
            Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired);
            return new JValue(name);
        }

        static JToken Float32(float value)
        {
            Require(!float.IsNaN(value) && !float.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue);
            return new JValue(ArenaCombatSourceBuilder.Float32(value));
        }

        static JToken Float64(double value)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue);
            return new JValue(ArenaCombatSourceBuilder.Float64(value));
        }

        /// <summary>
        /// The error defaults to RepairRequired when none is passed.
        /// </summary>
        static void Require(bool condition, ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        {
            if (!condition) throw new SourceException(error);
        }
    }

    // Carries only the schema-validated authenticated claim, never client reward material.
    public sealed class ArenaEquipmentSourceSnapshot
    {
        /// <summary>
        /// Holds the compact JSON text. ToJson parses it anew on every call, so changing the
        /// returned object leaves the stored text unchanged.
        /// </summary>
        readonly string json;

        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false;
        public bool CombatReady => false;

        /// <summary>
        /// The casts read fields that TryBuild always sets before calling this constructor.
        /// </summary>
        internal ArenaEquipmentSourceSnapshot(JObject value)
        {
            json = value.ToString(Formatting.None);
            Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"];
            ChartGeneration = (string)value["chartGeneration"];
        }

        public JObject ToJson() { return JObject.Parse(json); }
        public string ToJsonString() { return json; }
    }
}
