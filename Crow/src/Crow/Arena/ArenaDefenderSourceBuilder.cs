/*
 * Freezes the player's current Reward Buff awards and the chart rows they point to into a
 * version-1 defender source, placed next to the growth snapshot from ArenaGrowthSourceBuilder.
 * Validation goes through Require, which throws SourceException, and the single catch in TryBuild
 * turns that into the returned error, so no partial snapshot escapes. Each award level is resolved
 * to exactly one chart row, validated once and cached, and the charts are then written sorted by
 * id. The finished envelope must pass node, depth, array and byte limits before the snapshot class
 * stores it as compact JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Freezes current Reward Buff reward levels and chart types/values.</summary>
    public static class ArenaDefenderSourceBuilder
    {
        public const string SourceRulesVersion = "arena-defender-source-v1";
        public const int MaxRewardBuffs = 64;
        public const int MaxChartRows = 4096;
        public const int MaxJsonBytes = 512 * 1024;

        public static bool TryBuild(string uid, int generation, string chartGeneration,
            IReadOnlyList<int> formation, User.SkillData skills, User.PetData pets,
            IReadOnlyList<Chart.SkillInfo> skillRows, IReadOnlyList<Chart.PetInfo> petRows,
            User.KnightPartsData parts, IReadOnlyList<Chart.KnightPartsInfo> partRows,
            IReadOnlyList<Chart.KnightPartsPotenInfo> potentialRows, User.PeriodData period,
            IReadOnlyList<Chart.RewardBuffInfo> rewardRows, out ArenaDefenderSourceSnapshot snapshot,
            out ArenaCombatSourceError error)
        {
            snapshot = null;
            ArenaGrowthSourceSnapshot growth;
            if (!ArenaGrowthSourceBuilder.TryBuild(uid, generation, chartGeneration, formation,
                skills, pets, skillRows, petRows, parts, partRows, potentialRows,
                out growth, out error)) return false;

            // Growth failures return directly above; only the checks from here on go through the
            // exception path.
            try
            {
                // Missing inputs mean NotReady, while a missing RewardBuff array on present period
                // data means RepairRequired.
                Require(period != null && rewardRows != null, ArenaCombatSourceError.NotReady);
                Require(period.RewardBuff != null, ArenaCombatSourceError.RepairRequired);
                Require(period.RewardBuff.Length <= MaxRewardBuffs &&
                    rewardRows.Count <= MaxChartRows, ArenaCombatSourceError.SizeLimit);
                // Every chart row is checked, not only those used, because the lookup below reads
                // each row's id.
                foreach (var row in rewardRows)
                    Require(row != null, ArenaCombatSourceError.RepairRequired);

                var chartsByLevel = new Dictionary<int, Chart.RewardBuffInfo>();
                var awards = new JArray();
                foreach (var award in period.RewardBuff)
                {
                    Require(award != null && award.level > 0,
                        ArenaCombatSourceError.RepairRequired);
                    var statName = StatName(award.stat);
                    Chart.RewardBuffInfo chart;
                    // Example: awards at levels 2, 2 and 5 scan the rows for level 2 once, reuse
                    // the cached row for the second award, then scan for level 5.
                    if (!chartsByLevel.TryGetValue(award.level, out chart))
                    {
                        foreach (var value in rewardRows)
                            if (value.RewardBufftable_Id == award.level)
                            {
                                // A second row with the same id is treated as corrupt chart data
                                // rather than picking one.
                                Require(chart == null, ArenaCombatSourceError.RepairRequired);
                                chart = value;
                            }
                        Require(chart != null, ArenaCombatSourceError.RepairRequired);
                        // Types and values are parallel arrays, so they must be non-empty and
                        // equal in length.
                        Require(chart.RewardBuff_Type != null && chart.RewardBuff_Value != null &&
                            chart.RewardBuff_Type.Length > 0 &&
                            chart.RewardBuff_Type.Length == chart.RewardBuff_Value.Length,
                            ArenaCombatSourceError.RepairRequired);
                        Require(chart.RewardBuff_Type.Length <= MaxRewardBuffs,
                            ArenaCombatSourceError.SizeLimit);
                        // Called only for their checks, so a bad stat or non-finite value fails
                        // before the row is cached and reused.
                        foreach (var type in chart.RewardBuff_Type) StatName(type);
                        foreach (var value in chart.RewardBuff_Value) Float64(value);
                        chartsByLevel.Add(award.level, chart);
                    }
                    // The awarded stat must be one of the types its chart level offers.
                    Require(Array.IndexOf(chart.RewardBuff_Type, award.stat) >= 0,
                        ArenaCombatSourceError.RepairRequired);
                    awards.Add(new JObject { ["stat"] = statName, ["level"] = award.level });
                }
                var chartRows = new JArray();
                // Sorting by id makes the output independent of award order; for levels 5 then 2
                // the rows are written 2, 5.
                foreach (var row in chartsByLevel.Values.OrderBy(
                    value => value.RewardBufftable_Id))
                {
                    var types = new JArray(row.RewardBuff_Type.Select(StatName).ToArray());
                    var values = new JArray(row.RewardBuff_Value.Select(Float64).ToArray());
                    chartRows.Add(new JObject {
                        ["RewardBufftable_Id"] = row.RewardBufftable_Id,
                        ["RewardBuff_Type"] = types, ["RewardBuff_Value"] = values
                    });
                }
                var result = new JObject {
                    ["schemaVersion"] = 1,
                    ["sourceRulesVersion"] = SourceRulesVersion,
                    ["compiled"] = false, ["combatReady"] = false,
                    ["growth"] = growth.ToJson(),
                    ["advertising"] = new JObject {
                        ["RewardBuff"] = awards, ["charts"] = chartRows
                    }
                };
                // nodes is shared by reference across the recursion, so the 20000 cap covers the
                // whole tree.
                int nodes = 0;
                ValidateBounds(result, 0, ref nodes);
                // Measured on the same compact form that the snapshot stores.
                Require(Encoding.UTF8.GetByteCount(result.ToString(Formatting.None)) <=
                    MaxJsonBytes, ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaDefenderSourceSnapshot(result);
                error = ArenaCombatSourceError.None;
                return true;
            }
            catch (SourceException exception) { error = exception.Error; return false; }
        }

        /// <summary>
        /// Enum.GetName returns null for values outside the enum, which fail here together with
        /// Chart.Stat.Max.
        /// </summary>
        static string StatName(Chart.Stat stat)
        {
            var value = Enum.GetName(typeof(Chart.Stat), stat);
            Require(value != null && stat != Chart.Stat.Max,
                ArenaCombatSourceError.RepairRequired);
            return value;
        }

        /// <summary>
        /// NaN and infinities are rejected with NonfiniteValue before
        /// ArenaCombatSourceBuilder.Float64 formats the number.
        /// </summary>
        static string Float64(double value)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value),
                ArenaCombatSourceError.NonfiniteValue);
            return ArenaCombatSourceBuilder.Float64(value);
        }

        /// <summary>
        /// Counts every token, with the root at depth 0; more than 20000 tokens, depth beyond 16 or
        /// any array over 4096 items raises SizeLimit.
        /// </summary>
        static void ValidateBounds(JToken value, int depth, ref int nodes)
        {
            Require(++nodes <= 20000 && depth <= 16, ArenaCombatSourceError.SizeLimit);
            if (value is JObject obj)
                foreach (var item in obj.Properties())
                    ValidateBounds(item.Value, depth + 1, ref nodes);
            else if (value is JArray array)
            {
                Require(array.Count <= MaxChartRows, ArenaCombatSourceError.SizeLimit);
                foreach (var item in array) ValidateBounds(item, depth + 1, ref nodes);
            }
        }

        /// <summary>
        /// Throws instead of returning so nested helpers such as StatName can abort the whole
        /// build; the default error is RepairRequired.
        /// </summary>
        static void Require(bool condition,
            ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        {
            if (!condition) throw new SourceException(error);
        }

        /// <summary>Keeps validation and response discard structurally linked.</summary>
        sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }
    }

    /// <summary>Inert owner-only source snapshot for a future local Arena combat request.</summary>
    public sealed class ArenaDefenderSourceSnapshot
    {
        readonly string json;

        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }

        // Source construction is not a command result and cannot authenticate
        // a local or remote combat request.
        public bool Compiled => false;
        public bool CombatReady => false;

        internal ArenaDefenderSourceSnapshot(JObject value)
        {
            // Immutable against caller and capture mutations after validation.
            json = value.ToString(Formatting.None);
            // Identity comes from the growth section's skillPet stamp, since this envelope has no
            // top-level uid.
            var stamp = value["growth"]["skillPet"];
            Uid = (string)stamp["uid"];
            AccountDataGeneration = (int)stamp["accountDataGeneration"];
            ChartGeneration = (string)stamp["chartGeneration"];
        }

        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
