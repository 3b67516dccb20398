/*
 * Builds the version-2 defender source by joining the version-1 defender result, which supplies
 * growth and advertising, with a progress snapshot built from mission, period and the guide,
 * offline and const chart rows. Both builders receive the same uid, generation and chart
 * generation, and the first one to fail ends the build with its own error. The combined envelope
 * is checked against MaxJsonBytes, and an oversized one yields SizeLimit. The snapshot class
 * stores it as compact JSON and reads identity from growth.skillPet.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Combines selected-slot growth with frozen progress source rows.</summary>
    public static class ArenaDefenderProgressSourceBuilder
    {
        public const string SourceRulesVersion = "arena-defender-source-v2";
        public const int MaxJsonBytes = 512 * 1024;

        public static bool TryBuild(string uid, int generation, string chartGeneration,
            IReadOnlyList<int> formation, User.SkillData skills, User.PetData pets,
            IReadOnlyList<Chart.SkillInfo> skillRows, IReadOnlyList<Chart.PetInfo> petRows,
            User.KnightPartsData parts, IReadOnlyList<Chart.KnightPartsInfo> partRows,
            IReadOnlyList<Chart.KnightPartsPotenInfo> potentialRows, User.PeriodData period,
            IReadOnlyList<Chart.RewardBuffInfo> rewardRows, User.MissionData mission,
            IReadOnlyList<Chart.GuideMissionInfo> guideRows,
            IReadOnlyList<Chart.OfflineRewardInfo> offlineRows, IReadOnlyList<Chart.ConstInfo> constRows,
            out ArenaDefenderProgressSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            // Ensures the out snapshot is null on every false return.
            snapshot = null;
            ArenaDefenderSourceSnapshot defender;
            if (!ArenaDefenderSourceBuilder.TryBuild(uid, generation, chartGeneration, formation,
                skills, pets, skillRows, petRows, parts, partRows, potentialRows, period,
                rewardRows, out defender, out error)) return false;
            ArenaProgressSourceSnapshot progress;
            // period is passed to both builders; the progress build runs only when the defender
            // build succeeded.
            if (!ArenaProgressSourceBuilder.TryBuild(uid, generation, chartGeneration, mission,
                period, guideRows, offlineRows, constRows, out progress, out error)) return false;

            // Parsed fresh from the stored string, so the growth and advertising tokens copied
            // below are not shared with the defender snapshot.
            var defenderJson = defender.ToJson();
            var result = new JObject {
                ["schemaVersion"] = 2,
                ["sourceRulesVersion"] = SourceRulesVersion,
                ["compiled"] = false, ["combatReady"] = false,
                ["growth"] = defenderJson["growth"],
                ["advertising"] = defenderJson["advertising"],
                ["progress"] = progress.ToJson()
            };
            // Rechecks size because the two parts, each within limits, may together exceed 512
            // KiB.
            if (!ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(result, MaxJsonBytes))
            { error = ArenaCombatSourceError.SizeLimit; return false; }
            snapshot = new ArenaDefenderProgressSourceSnapshot(result);
            error = ArenaCombatSourceError.None; return true;
        }
    }

    public sealed class ArenaDefenderProgressSourceSnapshot
    {
        readonly string json;
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false;
        public bool CombatReady => false;

        internal ArenaDefenderProgressSourceSnapshot(JObject value)
        {
            json = value.ToString(Formatting.None);
            var stamp = value["growth"]["skillPet"];
            Uid = (string)stamp["uid"];
            AccountDataGeneration = (int)stamp["accountDataGeneration"];
            ChartGeneration = (string)stamp["chartGeneration"];
        }
        /// <summary>
        /// Parses the stored string each time, so callers get a separate JObject they may change
        /// freely.
        /// </summary>
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
