/*
 * Builds the version-3 Arena defender source by running the version-2 progress builder and the
 * artifact builder on the same uid, generation and chart generation. It copies growth, advertising
 * and progress from the first result and adds the artifact snapshot beside them. A failure in
 * either builder returns false with that builder's error, and an envelope past MaxJsonBytes
 * returns SizeLimit. The snapshot class keeps only the compact JSON string, so ToJson parses a new
 * JObject on every call and changes made to it never reach the stored text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Defender source with current artifact ownership after existing limits.</summary>
    public static class ArenaDefenderArtifactSourceBuilder
    {
        public const string SourceRulesVersion = "arena-defender-source-v3";
        public const int MaxJsonBytes = 512 * 1024;

        /// <summary>Assembles v1 growth/ad context and v2 selected-slot rows; the
        /// aggregate remains non-compiled and reports no combat readiness.</summary>
        public static bool TryBuild(string uid, int generation, string chartGeneration,
            IReadOnlyList<int> formation, User.SkillData skills, User.PetData pets,
            IReadOnlyList<Chart.SkillInfo> skillRows, IReadOnlyList<Chart.PetInfo> petRows,
            User.KnightPartsData parts, IReadOnlyList<Chart.KnightPartsInfo> partRows,
            IReadOnlyList<Chart.KnightPartsPotenInfo> potentialRows, User.PeriodData period,
            IReadOnlyList<Chart.RewardBuffInfo> rewardRows, User.MissionData mission,
            IReadOnlyList<Chart.GuideMissionInfo> guideRows,
            IReadOnlyList<Chart.OfflineRewardInfo> offlineRows, IReadOnlyList<Chart.ConstInfo> constRows,
            User.ArtifactData artifacts, IReadOnlyList<Chart.ArtifactInfo> artifactRows,
            out ArenaDefenderArtifactSourceSnapshot snapshot, out ArenaCombatSourceError error)
        {
            // Cleared first so every false return leaves the out parameter null.
            snapshot = null;
            ArenaDefenderProgressSourceSnapshot progress;
            if (!ArenaDefenderProgressSourceBuilder.TryBuild(uid, generation, chartGeneration,
                formation, skills, pets, skillRows, petRows, parts, partRows, potentialRows,
                period, rewardRows, mission, guideRows, offlineRows, constRows,
                out progress, out error))
                return false;
            ArenaArtifactSourceSnapshot artifact;
            // Runs only after the progress build succeeded; on failure its error replaces the one
            // set above.
            if (!ArenaArtifactSourceBuilder.TryBuild(uid, generation, chartGeneration, artifacts,
                artifactRows, out artifact, out error)) return false;
            // progressJson is a fresh parse of the stored string, so taking its sections does not
            // touch the progress snapshot.
            var progressJson = progress.ToJson();
            var result = new JObject {
                ["schemaVersion"] = 3,
                ["sourceRulesVersion"] = SourceRulesVersion,
                ["compiled"] = false,
                ["combatReady"] = false,
                ["growth"] = progressJson["growth"],
                ["advertising"] = progressJson["advertising"],
                ["progress"] = progressJson["progress"],
                ["artifact"] = artifact.ToJson()
            };
            // Each part was bounded on its own, but their sum can still exceed 512 KiB, so the
            // combined envelope is checked again.
            if (!ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(result, MaxJsonBytes))
            { error = ArenaCombatSourceError.SizeLimit; return false; }
            snapshot = new ArenaDefenderArtifactSourceSnapshot(result);
            error = ArenaCombatSourceError.None; return true;
        }
    }

    public sealed class ArenaDefenderArtifactSourceSnapshot
    {
        readonly string json;
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }
        public bool Compiled => false;
        public bool CombatReady => false;

        internal ArenaDefenderArtifactSourceSnapshot(JObject value)
        {
            json = value.ToString(Formatting.None);
            // The envelope carries no top-level uid, so identity is read from the stamp nested in
            // growth.skillPet.
            var stamp = value["growth"]["skillPet"];
            Uid = (string)stamp["uid"];
            AccountDataGeneration = (int)stamp["accountDataGeneration"];
            ChartGeneration = (string)stamp["chartGeneration"];
        }
        public JObject ToJson() => JObject.Parse(json);
        public string ToJsonString() => json;
    }
}
