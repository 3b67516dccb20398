/*
 * Validates an account's guide-mission progress and offline level together with the guide-mission,
 * offline-reward and constant chart rows, then packs them into a compact JSON envelope held by
 * ArenaProgressSourceSnapshot. TryBuild checks identity first, then that inputs are present, then
 * the account values, the row counts and each table in turn. Every check goes through Require,
 * which throws the private SourceException carrying an error code; TryBuild catches it once and
 * returns false with that code. Stats are written by enum name and numbers as strings from
 * ArenaCombatSourceBuilder.Float64 after a finiteness check. The finished envelope must pass a
 * depth, node-count and UTF-8 size check before a snapshot is created, and it always marks
 * compiled and combatReady as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Deterministically captures the guide-mission rows, the current offline
    /// reward row and the guide speed constants without compiling a combat chart.
    /// </summary>
    public static class ArenaProgressSourceBuilder
    {
        /// <summary>
        /// Written into the envelope as sourceRulesVersion.
        /// </summary>
        public const string SourceRulesVersion = "arena-progress-stat-source-v1";
        public const int MaxGuideRows = 2048;
        /// <summary>
        /// Also caps the length of any JSON array inside the envelope during the InBounds walk.
        /// </summary>
        public const int MaxSourceRows = 4096;
        /// <summary>
        /// 262,144 bytes, measured on the compact UTF-8 serialization.
        /// </summary>
        public const int MaxJsonBytes = 256 * 1024;
        /// <summary>
        /// These two constant names are both the lookup keys in the constant table and the property
        /// names in the envelope's constants object.
        /// </summary>
        private const string AttackSpeed = "RewardBuff_GuideMission_Attack_Speed";
        private const string MoveSpeed = "RewardBuff_GuideMission_Move_Speed";

        /// <summary>
        /// Returns true with a snapshot, or false with a null snapshot and the error of the first
        /// failed check; exceptions other than SourceException are not caught here.
        /// </summary>
        public static bool TryBuild(
            string uid,
            int generation,
            string chartGeneration,
            User.MissionData mission,
            User.PeriodData period,
            IReadOnlyList<Chart.GuideMissionInfo> guideRows,
            IReadOnlyList<Chart.OfflineRewardInfo> offlineRows,
            IReadOnlyList<Chart.ConstInfo> constRows,
            out ArenaProgressSourceSnapshot snapshot,
            out ArenaCombatSourceError error)
        {
            // Both outputs are set before the try block, so every failure path leaves snapshot
            // null and reports only the code from the catch.
            snapshot = null;
            error = ArenaCombatSourceError.None;
            try
            {
                // The uid must be non-blank, at most 128 characters, and free of control
                // characters, DEL and the characters . # $ [ ] /; chartGeneration may not contain
                // spaces either, because it rejects every character up to and including ' '.
                Require(!string.IsNullOrWhiteSpace(uid) && uid.Length <= 128 &&
                        !uid.Any(c => c < ' ' || c == 127 || ".#$[]/".IndexOf(c) >= 0) &&
                        generation > 0 && !string.IsNullOrWhiteSpace(chartGeneration) &&
                        chartGeneration.Length <= 256 && !chartGeneration.Any(c => c <= ' ' || c == 127),
                    ArenaCombatSourceError.InvalidIdentity);
                // Missing inputs are reported as NotReady, which is kept apart from the
                // RepairRequired codes used for bad data.
                Require(mission != null && period != null && guideRows != null && offlineRows != null &&
                        constRows != null, ArenaCombatSourceError.NotReady);
                Require(mission.GuideIdx >= 0 && period.OfflineLevel >= 1,
                    ArenaCombatSourceError.RepairRequired);
                // An empty guide table counts as data needing repair, not as a size problem.
                Require(guideRows.Count >= 1, ArenaCombatSourceError.RepairRequired);
                Require(guideRows.Count <= MaxGuideRows && offlineRows.Count <= MaxSourceRows &&
                        constRows.Count <= MaxSourceRows, ArenaCombatSourceError.SizeLimit);

                var guideArray = new JArray();
                var guideIds = new HashSet<int>();
                var lastSort = -1;
                foreach (Chart.GuideMissionInfo row in guideRows)
                {
                    // Rows must already arrive in strictly rising Sort_Index order with unique
                    // positive ids; lastSort starts at -1 so index 0 is allowed first, and 0, 2, 5
                    // passes while 0, 2, 2 fails.
                    Require(row != null && row.GuideMission_Id > 0 && guideIds.Add(row.GuideMission_Id) &&
                            row.Sort_Index >= 0 && row.Sort_Index > lastSort,
                        ArenaCombatSourceError.RepairRequired);
                    lastSort = row.Sort_Index;
                    // Rows are copied in input order, which is therefore the order in the
                    // envelope.
                    guideArray.Add(new JObject {
                        ["GuideMission_Id"] = row.GuideMission_Id,
                        ["Sort_Index"] = row.Sort_Index,
                        ["Reward_Stat"] = StatName(row.Reward_Stat),
                        ["Reward_Value"] = Float64(row.Reward_Value)
                    });
                }

                // Exactly one offline row must have an ID equal to OfflineLevel: a second match
                // fails, no match fails, and a null row fails even if it would not have matched.
                Chart.OfflineRewardInfo offlineRow = null;
                foreach (Chart.OfflineRewardInfo row in offlineRows)
                {
                    Require(row != null, ArenaCombatSourceError.RepairRequired);
                    if (row.OfflineRewardTable_ID != period.OfflineLevel) continue;
                    Require(offlineRow == null, ArenaCombatSourceError.RepairRequired);
                    offlineRow = row;
                }
                Require(offlineRow != null, ArenaCombatSourceError.RepairRequired);

                // Rows with other names are ignored, but each speed constant must appear exactly
                // once.
                Chart.ConstInfo attack = null;
                Chart.ConstInfo move = null;
                foreach (Chart.ConstInfo row in constRows)
                {
                    Require(row != null, ArenaCombatSourceError.RepairRequired);
                    if (row.Const_Name == AttackSpeed)
                    {
                        Require(attack == null, ArenaCombatSourceError.RepairRequired);
                        attack = row;
                    }
                    if (row.Const_Name == MoveSpeed)
                    {
                        Require(move == null, ArenaCombatSourceError.RepairRequired);
                        move = row;
                    }
                }
                Require(attack != null && move != null, ArenaCombatSourceError.RepairRequired);

                // Only GuideIdx and OfflineLevel are taken from the account data; everything else
                // comes from the validated chart rows.
                var envelope = new JObject {
                    ["schemaVersion"] = 1, ["projectId"] = ArenaEnvironment.ProjectId,
                    ["uid"] = uid, ["accountDataGeneration"] = generation,
                    ["chartGeneration"] = chartGeneration, ["sourceRulesVersion"] = SourceRulesVersion,
                    ["compiled"] = false, ["combatReady"] = false,
                    ["data"] = new JObject {
                        ["MissionData"] = new JObject { ["GuideIdx"] = mission.GuideIdx },
                        ["PeriodData"] = new JObject { ["OfflineLevel"] = period.OfflineLevel }
                    },
                    ["charts"] = new JObject {
                        ["guide"] = guideArray,
                        ["offline"] = new JObject {
                            ["OfflineRewardTable_ID"] = offlineRow.OfflineRewardTable_ID,
                            ["OfflineReward_Possesion_Type"] = StatName(offlineRow.OfflineReward_Possesion_Type),
                            ["OfflineReward_Possesion_Value"] =
                                Float64(offlineRow.OfflineReward_Possesion_Value)
                        },
                        ["constants"] = new JObject {
                            [AttackSpeed] = Float64(attack.Value),
                            [MoveSpeed] = Float64(move.Value)
                        }
                    }
                };
                // The size check runs on the finished envelope, so it covers the identity fields
                // as well as the rows.
                Require(IsEnvelopeWithinLimits(envelope, MaxJsonBytes), ArenaCombatSourceError.SizeLimit);
                snapshot = new ArenaProgressSourceSnapshot(envelope);
                return true;
            }
            catch (SourceException exception)
            {
                error = exception.Error;
                return false;
            }
        }

        /// <summary>
        /// The structural walk runs first and short-circuits, so an over-deep or over-large tree is
        /// never serialized; a byte count exactly equal to maxBytes passes.
        /// </summary>
        internal static bool IsEnvelopeWithinLimits(JObject value, int maxBytes)
        {
            var nodes = 0;
            return InBounds(value, 0, ref nodes) &&
                   !(Encoding.UTF8.GetByteCount(value.ToString(Newtonsoft.Json.Formatting.None)) > maxBytes);
        }

        /// <summary>
        /// Every token, including primitive values, adds to the shared node count, so the 20,000
        /// limit applies to the whole tree; the root is depth 0 and anything deeper than 16 fails.
        /// </summary>
        private static bool InBounds(JToken value, int depth, ref int nodes)
        {
            if (++nodes > 20000 || depth > 16) return false;
            if (value is JObject o)
            {
                foreach (JProperty p in o.Properties())
                    if (!InBounds(p.Value, depth + 1, ref nodes)) return false;
            }
            else if (value is JArray a)
            {
                if (a.Count > MaxSourceRows) return false;
                foreach (JToken item in a)
                    if (!InBounds(item, depth + 1, ref nodes)) return false;
            }
            return true;
        }

        /// <summary>
        /// Values with no defined name in Chart.Stat, and Chart.Stat.Max itself, are rejected as
        /// RepairRequired.
        /// </summary>
        private static string StatName(Chart.Stat stat)
        {
            string name = Enum.GetName(typeof(Chart.Stat), stat);
            Require(name != null && stat != Chart.Stat.Max, ArenaCombatSourceError.RepairRequired);
            return name;
        }
        /// <summary>
        /// NaN and infinities are reported as NonfiniteValue; other values are formatted by the
        /// combat builder's Float64.
        /// </summary>
        private static string Float64(double value)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value),
                ArenaCombatSourceError.NonfiniteValue);
            return ArenaCombatSourceBuilder.Float64(value);
        }
        /// <summary>
        /// Callers that omit the error code get RepairRequired.
        /// </summary>
        private static void Require(bool condition,
                                    ArenaCombatSourceError error = ArenaCombatSourceError.RepairRequired)
        { if (!condition) throw new SourceException(error); }

        /// <summary>
        /// Used only inside this class to leave TryBuild early; it never escapes TryBuild.
        /// </summary>
        private sealed class SourceException : Exception
        {
            public ArenaCombatSourceError Error { get; }
            public SourceException(ArenaCombatSourceError error)
            { Error = error; }
        }
    }
}
