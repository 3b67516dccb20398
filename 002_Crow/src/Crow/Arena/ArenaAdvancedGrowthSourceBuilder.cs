using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// The helpers signal failure by throwing SourceException with an error code instead of
    /// returning false.
    /// </summary>
    public static class ArenaAdvancedGrowthSourceBuilder
    {
        public const string SourceRulesVersion = "arena-advanced-growth-source-v1";
        public const int MaxRows = 256;
        public const int MaxSourceRows = 4096;
        public const int MaxOptions = 64;
        public const int MaxJsonBytes = 512 * 1024;

        /// <summary>
        /// Pairs the account's id and level arrays with chart rows. All three must be non-null and
        /// the same length, with at most MaxRows (256) entries. Each id must be positive and
        /// unique, and each level must be 0 or more. Every chart row must match a distinct active
        /// id, so rows and ids correspond one to one, though not necessarily in the same order. The
        /// caller's stats set is added to for each row.
        /// </summary>
        private static Tuple<JObject, JArray> Family<T>(
            int[] ids,
            int[] levels,
            IReadOnlyList<T> rows,
            Func<T, int> idOf,
            Func<T, Chart.Stat> statOf,
            Func<T, float> incrementOf,
            Func<T, JToken> maximumOf,
            string idField,
            string incrementField,
            string maxField,
            HashSet<Chart.Stat> stats) where T : class
        {
            Require(ids != null && levels != null && rows != null &&
                    ids.Length == levels.Length && ids.Length == rows.Count, ArenaCombatSourceError.RepairRequired);
            // The length equality is checked first, so mismatched arrays report RepairRequired
            // even when they exceed 256.
            Require(ids.Length <= MaxRows, ArenaCombatSourceError.SizeLimit);
            var activeIds = new HashSet<int>();
            for (int i = 0; i < ids.Length; i++)
            {
                Require(ids[i] > 0 && levels[i] >= 0 && activeIds.Add(ids[i]), ArenaCombatSourceError.RepairRequired);
            }
            var seen = new HashSet<int>();
            var table = new JArray();
            foreach (var row in rows)
            {
                Require(row != null, ArenaCombatSourceError.RepairRequired);
                int id = idOf(row);
                // Equal counts, distinct row ids and membership in activeIds together ensure that
                // every id has exactly one row.
                Require(activeIds.Contains(id) && seen.Add(id), ArenaCombatSourceError.RepairRequired);
                Chart.Stat stat = statOf(row);
                stats.Add(stat);
                table.Add(new JObject {
                    [idField] = id,
                    ["Passive_Skill"] = Name(stat),
                    [incrementField] = Single(incrementOf(row)),
                    [maxField] = maximumOf(row)
                });
            }
            return Tuple.Create(new JObject {
                ["Id"] = new JArray(ids), ["Level"] = new JArray(levels)
            }, table);
        }

        private static JToken Maximum(int value)
        {
            Require(value >= 0, ArenaCombatSourceError.RepairRequired);
            return new JValue(value);
        }
        private static JToken Maxima(int[] values)
        {
            // More than MaxOptions (64) maxima is treated as corrupt data and reports
            // RepairRequired, not SizeLimit.
            Require(values != null && values.Length <= MaxOptions, ArenaCombatSourceError.RepairRequired);
            return new JArray(values.Select(Maximum));
        }
        private static string Name(Chart.Stat value)
        {
            string name = Enum.GetName(typeof(Chart.Stat), value);
            // Rejects values with no enum name, such as out-of-range casts, and the member named
            // Max.
            Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired);
            return name;
        }
        private static string Single(float value)
        {
            // NaN and infinities are rejected with NonfiniteValue before formatting, so they never
            // reach the JSON.
            Require(!float.IsNaN(value) && !float.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue);
            return ArenaCombatSourceBuilder.Float32(value);
        }
        private static string Double(double value)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue);
            return ArenaCombatSourceBuilder.Float64(value);
        }
        private static void Require(bool condition, ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        {
            if (!condition) throw new SourceException(error);
        }

        private sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }
    }

    /// <summary>
    /// Follows the same pattern as the actor snapshot: compact string storage, a new JObject on
    /// each ToJson call, and constant false readiness.
    /// </summary>
    public sealed class ArenaAdvancedGrowthSourceSnapshot
    {
        private readonly string json;
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false;
        public bool CombatReady => false;

        internal ArenaAdvancedGrowthSourceSnapshot(JObject value)
        {
            json = value.ToString(Newtonsoft.Json.Formatting.None);
            Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"];
            ChartGeneration = (string)value["chartGeneration"];
        }
        public JObject ToJson() { return JObject.Parse(json); }
        public string ToJsonString() { return json; }
    }
}
