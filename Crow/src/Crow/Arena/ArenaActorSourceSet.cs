/*
 * Gathers one player's arena source data into a single JSON envelope.
 * ArenaActorSourceSetBuilder.TryBuild passes the fields of an ArenaActorSourceInputs to seven
 * family builders in a fixed order and stops at the first one that fails, passing that builder's
 * error out. It then nests each family snapshot's JSON under "families", next to the shared
 * identity fields. The envelope is checked against a 512 KiB limit before it is wrapped in an
 * ArenaActorSourceSetSnapshot, which keeps it only as a compact string.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Plain carrier for every player record and chart table the family builders need. No field is
    /// checked here; TryBuild only checks that the object itself is not null.
    /// </summary>
    public sealed class ArenaActorSourceInputs
    {
        public IReadOnlyList<int> Formation;
  public User.SkillData Skills;
        public User.PetData Pets;
        public User.KnightPartsData Parts;
        public User.PeriodData Period;
        public User.MissionData Mission;
        public User.ArtifactData Artifacts;
        public User.GrowthLevelData StatGrow;
        public User.EquipmentData Weapon;
        public User.EquipmentData Core;
        public User.EquipmentData Ring;
        public User.EquipmentData Costume;
        public User.AvatarData Avatar;
        /// <summary>
        /// Player goes to two builders: the costume builder and the base-context builder.
        /// </summary>
        public User.PlayerData Player;
        public User.BuffData Buffs;
        public User.GrowthHighData High;
        public User.GrowthUpgradeData Upgrade;
        public User.GrowthRuneData Rune;
        public User.StageData Stage;
        public User.GrowthOptionData Options;
        public IReadOnlyList<Chart.SkillInfo> SkillRows;
        public IReadOnlyList<Chart.PetInfo> PetRows;
        public IReadOnlyList<Chart.KnightPartsInfo> PartRows;
        public IReadOnlyList<Chart.KnightPartsPotenInfo> PotentialRows;
        public IReadOnlyList<Chart.RewardBuffInfo> RewardRows;
        public IReadOnlyList<Chart.GuideMissionInfo> GuideRows;
        public IReadOnlyList<Chart.OfflineRewardInfo> OfflineRows;
        /// <summary>
        /// Constants goes to both the defender-artifact builder and the base-context builder.
        /// </summary>
        public IReadOnlyList<Chart.ConstInfo> Constants;
        public IReadOnlyList<Chart.ArtifactInfo> ArtifactRows;
        public IReadOnlyList<Chart.GrowthLevelInfo> StatGrowRows;
        /// <summary>
        /// PossessionRows goes to two builders: the stat-grow builder and the advanced-growth
        /// builder.
        /// </summary>
        public IReadOnlyList<Chart.PossesionListInfo> PossessionRows;
        public IReadOnlyList<Chart.WeaponInfo> WeaponRows;
        public IReadOnlyList<Chart.CoreInfo> CoreRows;
        public IReadOnlyList<Chart.RingInfo> RingRows;
        public IReadOnlyList<Chart.AvatarInfo> AvatarRows;
        public IReadOnlyList<Chart.CostumeInfo> CostumeRows;
        public IReadOnlyList<Chart.CostumeBonusInfo> CostumeBonusRows;
        public IReadOnlyList<Chart.CostumeSetEffectInfo> CostumeSetRows;
        public IReadOnlyList<Chart.HighLevelInfo> HighRows;
        public IReadOnlyList<Chart.GrowthUpgradeInfo> UpgradeRows;
        public IReadOnlyList<Chart.GrowthRuneInfo> RuneRows;
        public IReadOnlyList<Chart.JobStageInfo> JobRows;
    }

    public static class ArenaActorSourceSetBuilder
    {
        public const string SourceRulesVersion = "arena-actor-source-set-v1";

        /// <summary>
        /// Returns true with a snapshot only when every family builds and the envelope fits; on any
        /// false return, snapshot stays null. error starts as NotReady, which is what a null input
        /// reports. After that, error holds whatever the last family builder wrote, so a failure
        /// reports that builder's own code.
        /// </summary>
        public static bool TryBuild(
            string uid,
            int generation,
            string chartGeneration,
            ArenaActorSourceInputs input,
            out ArenaActorSourceSetSnapshot snapshot,
            out ArenaCombatSourceError error)
        {
            snapshot = null;
            error = ArenaCombatSourceError.NotReady;
            if (input == null) return false;

            ArenaDefenderArtifactSourceSnapshot defender;
            ArenaStatGrowSourceSnapshot statGrow;
            ArenaEquipmentSourceSnapshot equipment;
            ArenaAvatarSourceSnapshot avatar;
            ArenaCostumeSourceSnapshot costume;
            ArenaAdvancedGrowthSourceSnapshot advanced;
            ArenaBaseContextSourceSnapshot baseContext;

            // The order decides which error is reported: the first failing family wins and the
            // later families never run.
            if (!ArenaDefenderArtifactSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.Formation, input.Skills, input.Pets,
                    input.SkillRows, input.PetRows, input.Parts, input.PartRows, input.PotentialRows,
                    input.Period, input.RewardRows, input.Mission, input.GuideRows, input.OfflineRows,
                    input.Constants, input.Artifacts, input.ArtifactRows, out defender, out error))
                return false;
            if (!ArenaStatGrowSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.StatGrow, input.StatGrowRows,
                    input.PossessionRows, out statGrow, out error)) return false;
            if (!ArenaEquipmentSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.Weapon, input.Core, input.Ring,
                    input.WeaponRows, input.CoreRows, input.RingRows, out equipment, out error)) return false;
            if (!ArenaAvatarSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.Avatar, input.AvatarRows,
                    out avatar, out error)) return false;
            if (!ArenaCostumeSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.Costume, input.Player,
                    input.CostumeRows, input.CostumeBonusRows, input.CostumeSetRows,
                    out costume, out error)) return false;
            if (!ArenaAdvancedGrowthSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.High, input.Upgrade, input.Rune,
                    input.Stage, input.Options, input.HighRows, input.UpgradeRows, input.RuneRows,
                    input.JobRows, input.PossessionRows, out advanced, out error)) return false;
            if (!ArenaBaseContextSourceBuilder.TryBuild(
                    uid, generation, chartGeneration, input.Player, input.Buffs, input.Constants,
                    out baseContext, out error)) return false;

            // The three readiness flags are written as false, matching the constant properties of
            // ArenaActorSourceSetSnapshot.
            var json = new JObject
            {
                ["schemaVersion"] = 1,
                ["projectId"] = ArenaEnvironment.ProjectId,
                ["uid"] = uid,
                ["accountDataGeneration"] = generation,
                ["chartGeneration"] = chartGeneration,
                ["sourceRulesVersion"] = SourceRulesVersion,
                ["compiled"] = false,
                ["combatReady"] = false,
                ["inventoryGrantReady"] = false,
                ["families"] = new JObject
                {
                    ["defenderArtifact"] = defender.ToJson(),
                    ["statGrow"] = statGrow.ToJson(),
                    ["equipment"] = equipment.ToJson(),
                    ["avatar"] = avatar.ToJson(),
                    ["costume"] = costume.ToJson(),
                    ["advancedGrowth"] = advanced.ToJson(),
                    ["baseContext"] = baseContext.ToJson()
                }
            };
            // 512 * 1024 is 524,288, the limit handed to
            // ArenaProgressSourceBuilder.IsEnvelopeWithinLimits, which decides how size is
            // measured. On failure, SizeLimit replaces whatever the last successful family builder
            // left in error.
            if (!ArenaProgressSourceBuilder.IsEnvelopeWithinLimits(json, 512 * 1024))
            {
                error = ArenaCombatSourceError.SizeLimit;
                return false;
            }
            snapshot = new ArenaActorSourceSetSnapshot(json);
            return true;
        }
    }

    /// <summary>
    /// Immutable holder of the finished envelope.
    /// </summary>
    public sealed class ArenaActorSourceSetSnapshot
    {
        /// <summary>
        /// Compact serialization taken once at construction, so later changes to the JObject passed
        /// in do not reach it.
        /// </summary>
        private readonly string json;

        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public string ChartGeneration { get; }

        public bool Compiled => false;

        public bool CombatReady => false;
        public bool InventoryGrantReady => false;

        /// <summary>
        /// Uid, AccountDataGeneration and ChartGeneration are read from the same JObject that is
        /// serialized, so they agree with the stored string.
        /// </summary>
        internal ArenaActorSourceSetSnapshot(JObject value)
        {
            json = value.ToString(Newtonsoft.Json.Formatting.None);
            Uid = (string)value["uid"];
            AccountDataGeneration = (int)value["accountDataGeneration"];
            ChartGeneration = (string)value["chartGeneration"];
        }

        public JObject ToJson()
        {
            // Parses the stored string again on every call, so each caller gets a fresh JObject it
            // can change without affecting the snapshot or other callers.
            return JObject.Parse(json);
        }

        public string ToJsonString()
        {
            // Returns the stored compact text itself, with no parsing.
            return json;
        }
    }
}
