/*
 * Validates a player's advanced growth progress and packs it into one JSON source envelope.
 * TryBuild checks identity and inputs, then runs Family over the high, level and treasure records
 * and walks the job stage rows and option presets. Every stat these touch goes into one shared
 * set. Possession rows are then filtered to that set and must cover it completely. Each check goes
 * through Require, which throws a private SourceException that TryBuild catches and turns into its
 * out error, so the first failed check decides the reported code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public static class ArenaAdvancedGrowthSourceBuilder
    {
        public const string SourceRulesVersion = "arena-advanced-growth-source-v1";
        /// <summary>
        /// Caps the ids in each growth family and the number of possession rows kept.
        /// </summary>
        public const int MaxRows = 256;
        /// <summary>
        /// Caps the raw job stage and possession tables before any row is inspected.
        /// </summary>
        public const int MaxSourceRows = 4096;
        /// <summary>
        /// Caps the reward pairs per job row, the number of presets, the slots per preset and the
        /// entries in a Max_Stat_Level_Step array.
        /// </summary>
        public const int MaxOptions = 64;
        public const int MaxJsonBytes = 512 * 1024;

        /// <summary>
        /// Packs the high, level and treasure growth records with their chart rows, the reached
        /// job stage with the job stage rows, the option presets, and the possession row of every
        /// stat these use; each such stat needs one. Failures return false with the error set.
        /// </summary>
        public static bool TryBuild(string uid, int generation, string chartGeneration,
            User.GrowthHighData high, User.GrowthUpgradeData upgrade, User.GrowthRuneData rune,
            User.StageData stage, User.GrowthOptionData options,
            IReadOnlyList<Chart.HighLevelInfo> highRows, IReadOnlyList<Chart.GrowthUpgradeInfo> upgradeRows,
            IReadOnlyList<Chart.GrowthRuneInfo> runeRows, IReadOnlyList<Chart.JobStageInfo> jobRows,
            IReadOnlyList<Chart.PossesionListInfo> possessionRows,
            out ArenaAdvancedGrowthSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            snapshot = null;
            error = ArenaCombatSourceError.None;
            try
            {
                // uid must be 1 to 128 characters, not all whitespace, and contain no control
                // character, no DEL and none of . # $ [ ] /. chartGeneration may hold up to 256
                // characters and rejects every character at or below space, so it cannot contain
                // spaces at all. generation must be positive.
                Require(!string.IsNullOrWhiteSpace(uid) && uid.Length <= 128
                    && !uid.Any(c => c < 32 || c == 127 || ".#$[]/".IndexOf(c) >= 0) && generation > 0
                    && !string.IsNullOrWhiteSpace(chartGeneration) && chartGeneration.Length <= 256
                    && !chartGeneration.Any(c => c <= 32 || c == 127), ArenaCombatSourceError.InvalidIdentity);
                // A missing record or table reports NotReady; nulls found later inside a record
                // report RepairRequired through Require's default.
                Require(high != null && upgrade != null && rune != null && stage != null && options != null
                    && highRows != null && upgradeRows != null && runeRows != null && jobRows != null && possessionRows != null,
                    ArenaCombatSourceError.NotReady);
                Require(jobRows.Count <= MaxSourceRows && possessionRows.Count <= MaxSourceRows, ArenaCombatSourceError.SizeLimit);

                // Shared set of every stat referenced by passive skills, job rewards and non-empty
                // option slots; the possession pass at the end is checked against it.
                var stats = new HashSet<Chart.Stat>();
                // Each family yields the record's Id and Level arrays plus the matching chart
                // rows. The high and treasure families store one maximum per row; the level family
                // stores an array of per-step maxima.
                var highFamily = Family(high.Id, high.Level, highRows, r => r.HighStatGrowTable_Id, r => r.Passive_Skill,
                    r => r.Increase_Per_Traning, r => Maximum(r.Max_Stat_Level_Count),
                    "HighStatGrowTable_Id", "Increase_Per_Traning", "Max_Stat_Level_Count", stats);
                var upgradeFamily = Family(upgrade.Id, upgrade.Level, upgradeRows, r => r.LevelStatGrow_Id, r => r.Passive_Skill,
                    r => r.Increase_Per_Traning, r => Maxima(r.Max_Stat_Level_Step),
                    "LevelStatGrow_Id", "Increase_Per_Traning", "Max_Stat_Level_Step", stats);
                var runeFamily = Family(rune.Id, rune.Level, runeRows, r => r.TreasureTable_Id, r => r.Passive_Skill,
                    r => r.Increase_Per_Treasure, r => Maximum(r.Treasure_Max_Level),
                    "TreasureTable_Id", "Increase_Per_Treasure", "Treasure_Max_Level", stats);

                // Job stage rows: the rewards of cleared stages and the option slots they unlock.
                Require(stage.DungeonStage != null);
                // The job stage must be at least 1. Only this number goes into StageData, while
                // every job row is packed regardless of it.
                int jobStage = stage.GetDungeonStage(BattleManager.Type.JobStage);
                Require(jobStage >= 1);
                var jobIds = new HashSet<int>();
                var jobs = new JArray();
                foreach (var row in jobRows)
                {
                    // Each job row needs a positive Idx not seen before, a non-negative slot
                    // count, and reward type and value arrays of equal length. For example, types
                    // [A, B] with values [5] fails with RepairRequired.
                    Require(row != null && row.Idx > 0 && jobIds.Add(row.Idx) && row.Unlock_Stat_Slot >= 0
                        && row.Reward_Possesion_Type != null && row.Reward_Possesion_Value != null
                        && row.Reward_Possesion_Type.Length == row.Reward_Possesion_Value.Length);
                    Require(row.Reward_Possesion_Type.Length <= MaxOptions, ArenaCombatSourceError.SizeLimit);
                    // Reward stats join the shared set, so each one later needs a possession row.
                    stats.UnionWith(row.Reward_Possesion_Type);
                    jobs.Add(new JObject
                    {
                        ["Idx"] = row.Idx, ["Unlock_Stat_Slot"] = row.Unlock_Stat_Slot,
                        ["Reward_Possesion_Type"] = new JArray(row.Reward_Possesion_Type.Select(Name)),
                        ["Reward_Possesion_Value"] = new JArray(row.Reward_Possesion_Value.Select(Double))
                    });
                }

                // Every option preset; an empty slot holds the stat None.
                Require(options.Preset != null);
                Require(options.Preset.Count <= MaxOptions, ArenaCombatSourceError.SizeLimit);
                var presets = new JObject();
                // Preset keys are formatted with the invariant culture, so the JSON key text does
                // not depend on the machine's locale.
                foreach (var preset in options.Preset)
                {
                    Require(preset.Value != null);
                    Require(preset.Value.Count <= MaxOptions, ArenaCombatSourceError.SizeLimit);
                    var slots = new JArray();
                    foreach (var option in preset.Value)
                    {
                        Require(option != null && option.grade >= 0);
                        // Slots holding None are still serialized but add no stat, so they need no
                        // possession row.
                        if (option.id != Chart.Stat.None)
                            stats.Add(option.id);
                        slots.Add(new JObject { ["id"] = Name(option.id), ["value"] = Double(option.value), ["grade"] = option.grade, ["isLock"] = option.isLock });
                    }
                    presets[preset.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)] = slots;
                }
                var dungeonPresets = new JObject();
                // A null DungeonPreset is allowed and packs as an empty object; each mapped value
                // must be non-negative.
                if (options.DungeonPreset != null)
                {
                    foreach (var pair in options.DungeonPreset)
                    {
                        Require(pair.Value >= 0);
                        dungeonPresets[pair.Key.ToString()] = pair.Value;
                    }
                }

                var possessionIds = new HashSet<int>();
                var rounded = new HashSet<Chart.Stat>();
                var possession = new JArray();
                foreach (var row in possessionRows)
                {
                    Require(row != null);
                    // Rows for stats nothing else references are skipped without further checks.
                    // Kept rows need a positive, unique PossesionList_Id and a Data_Round from 0
                    // to 15.
                    if (!stats.Contains(row.PossesionList)) continue;
                    Require(row.PossesionList_Id > 0 && possessionIds.Add(row.PossesionList_Id) && row.Data_Round >= 0 && row.Data_Round <= 15);
                    rounded.Add(row.PossesionList);
                    possession.Add(new JObject { ["PossesionList_Id"] = row.PossesionList_Id, ["PossesionList"] = Name(row.PossesionList), ["Data_Round"] = row.Data_Round });
                }
                Require(possession.Count <= MaxRows, ArenaCombatSourceError.SizeLimit);
                // rounded can only hold members of stats, so equality means every referenced stat
                // has at least one possession row; a stat with none fails with RepairRequired.
                // Several rows for one stat pass when their ids differ.
                Require(rounded.SetEquals(stats));

                var source = new JObject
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
                        ["GrowthHighData"] = highFamily.Item1,
                        ["GrowthLevelData"] = upgradeFamily.Item1,
                        ["TreasureData"] = runeFamily.Item1,
                        ["StageData"] = new JObject { ["DungeonStage"] = new JObject { ["JobStage"] = jobStage } },
                        ["JobData"] = new JObject
                        {
                            ["PresetNumber"] = options.PresetNumber, ["ArenaAttackPreset"] = options.ArenaAttackPreset,
                            ["ArenaDefensePreset"] = options.ArenaDefensePreset, ["Preset"] = presets, ["DungeonPreset"] = dungeonPresets
                        }
                    },
                    ["charts"] = new JObject
                    {
                        ["high"] = highFamily.Item2, ["upgrade"] = upgradeFamily.Item2, ["rune"] = runeFamily.Item2,
                        ["jobStage"] = jobs, ["possession"] = possession
                    }
                };
                // Final size check on the whole envelope, using the same helper as the actor
                // source set.
                Require(ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(source, MaxJsonBytes), ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaAdvancedGrowthSourceSnapshot(source);
                return true;
            }
            catch (SourceException thrown)
            {
                error = thrown.Error;
                return false;
            }
        }

        /// <summary>
        /// Checks one growth record against its chart rows and returns the record as {Id, Level}
        /// plus the packed rows, adding each row's passive stat to stats. ids and levels are
        /// parallel, and their length must equal the row count; ids must be positive and unique,
        /// and levels non-negative. Each row's id must be one of those ids and appear only once, so
        /// rows match ids one to one in any order. For example, ids [3, 7] with rows for 7 and 3
        /// pass, while a row for 5 or a second row for 3 fails with RepairRequired. The three field
        /// names become the JSON keys of each packed row.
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
            // Runs after the length match, so it also bounds the row count.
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

        /// <summary>
        /// Zero is accepted; only negative maxima fail.
        /// </summary>
        private static JToken Maximum(int value)
        {
            Require(value >= 0, ArenaCombatSourceError.RepairRequired);
            return new JValue(value);
        }
        /// <summary>
        /// An empty array passes and packs as []; every element goes through Maximum.
        /// </summary>
        private static JToken Maxima(int[] values)
        {
            Require(values != null && values.Length <= MaxOptions, ArenaCombatSourceError.RepairRequired);
            return new JArray(values.Select(Maximum));
        }
        /// <summary>
        /// Enum.GetName returns null for a value that is not a defined member, so undefined numbers
        /// fail here, as does the member named Max.
        /// </summary>
        private static string Name(Chart.Stat value)
        {
            string name = Enum.GetName(typeof(Chart.Stat), value);
            Require(name != null && name != "Max", ArenaCombatSourceError.RepairRequired);
            return name;
        }
        /// <summary>
        /// NaN and infinities fail with NonfiniteValue before formatting; finite values are written
        /// as the string returned by ArenaCombatSourceBuilder.Float32.
        /// </summary>
        private static string Single(float value)
        {
            Require(!float.IsNaN(value) && !float.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue);
            return ArenaCombatSourceBuilder.Float32(value);
        }
        /// <summary>
        /// Same rule as Single, applied to double and formatted by Float64.
        /// </summary>
        private static string Double(double value)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value), ArenaCombatSourceError.NonfiniteValue);
            return ArenaCombatSourceBuilder.Float64(value);
        }
        /// <summary>
        /// Throwing instead of returning lets nested helpers such as Family and Maximum abort the
        /// whole build from any depth; TryBuild catches the exception and copies its code into the
        /// out error.
        /// </summary>
        private static void Require(bool condition, ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        {
            if (!condition) throw new SourceException(error);
        }

        /// <summary>
        /// Carries only the error code and no message.
        /// </summary>
        private sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error) { Error = error; }
        }
    }

    /// <summary>
    /// Same shape as ArenaActorSourceSetSnapshot: the envelope is stored once as compact text, and
    /// ToJson reparses it so each caller gets its own copy.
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
