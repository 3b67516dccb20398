/*
 * Takes consistency-checked snapshots of the player's arena combat inputs from the DataManager
 * singleton's user tables and chart tables, handing the references to per-area builder classes
 * that produce the snapshot objects. Each public capture method runs one sequence: main-thread
 * check, expected uid and account generation check, Main scene in state None with a non-blank
 * chart generation, reads, builder call, then a second read compared by reference. A difference in
 * that second read discards the builder's result and reports ChartChanged or IdentityChanged; any
 * exception becomes RepairRequired. Two private guard classes hold the second-read checks as
 * closures for the largest captures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
namespace Crow.Arena
{
    /// <summary>
    /// The class keeps no static fields, so each call starts from nothing and calls do not affect
    /// one another. Every public method returns true only when its builder succeeded and every
    /// post-build check passed. In that case the error value is whatever the builder left in it. On
    /// any false return the source stays null unless the builder itself failed, in which case the
    /// builder's candidate is simply dropped.
    /// </summary>
    public static class ArenaCombatSourceCapture
    {
        /// <summary>
        /// Covers the most areas of any capture here: twenty user tables and twenty-three charts,
        /// read through one ActorSourceReadGuard. The guard turns each read into a deferred
        /// recheck. After the build, chart checks and user-data checks are run as two separate
        /// groups so the caller can tell which one moved. The check order is identity, then scene,
        /// manager and generation together with the charts, then user data, then the builder's own
        /// result.
        /// </summary>
        public static bool TryCaptureActorSourceSet(string expectedUid, int expectedAccountGeneration,
            IReadOnlyList<int> formation, out ArenaActorSourceSetSnapshot source,
            out ArenaCombatSourceError error)
        {
            // Both outputs are set before any check, so every early return that does not set an
            // error explicitly reports NotReady with a null source.
            source = null;
            error = ArenaCombatSourceError.NotReady;
            // This check sits outside the try block because IsUnityMainThread already turns its
            // own exceptions into false. On any other thread nothing is read from the singletons
            // at all.
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                // The identity check runs before any singleton is touched. A mismatch at this
                // point is reported as IdentityChanged, not as NotReady.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // The scene is not Main, the scene manager is busy, or a singleton is missing.
                // This is treated as a temporary condition, so the error stays NotReady.
                if (!ActorSourceMainReady()) return false;
                var manager = Singleton<DataManager>.Instance;
                // The generation string is read once and kept. The ordinal comparison after the
                // build detects a chart reload that happened while the builder was running.
                string generation = manager.ActiveChartGeneration;
                // The formation must hold exactly six entries. A null formation, a list of five or
                // seven, or a blank generation all return false with NotReady before anything is
                // read.
                if (string.IsNullOrWhiteSpace(generation) || formation == null || formation.Count != 6) return false;
                // The six values are copied into a new array so that later edits to the caller's
                // list cannot reach the builder. The copy is made only after the count check, so
                // indexes 0 through 5 are always valid.
                var fixedFormation = new int[6];
                for (int i = 0; i < fixedFormation.Length; ++i) fixedFormation[i] = formation[i];
                // The guard is tied to this manager instance and its closures query that same
                // object. For this reason a replaced DataManager singleton is detected by the
                // separate ReferenceEquals check after the build, not by the guard.
                var reads = new ActorSourceReadGuard(manager);
                // Each Raw or Rows call returns the current reference and also registers its
                // recheck. The string keys are used exactly as they stand, for example
                // "GrwothData" for StatGrow and "GrowthLevelData" for Upgrade. They must stay
                // identical to the keys used by the per-area methods below, which read the same
                // tables.
                var input = new ArenaActorSourceInputs
                {
                    Formation = fixedFormation,
                    Skills = reads.Raw<User.SkillData>("SkillData"),
                    Pets = reads.Raw<User.PetData>("FlameData"),
                    Parts = reads.Raw<User.KnightPartsData>("KnightPartsData"),
                    Period = reads.Raw<User.PeriodData>("PeriodicData"),
                    Mission = reads.Raw<User.MissionData>("MissionData"),
                    Artifacts = reads.Raw<User.ArtifactData>("ArtifactData"),
                    StatGrow = reads.Raw<User.GrowthLevelData>("GrwothData"),
                    Weapon = reads.Raw<User.EquipmentData>("WeaponData"),
                    Core = reads.Raw<User.EquipmentData>("CoreData"),
                    Ring = reads.Raw<User.EquipmentData>("RingData"),
                    Costume = reads.Raw<User.EquipmentData>("CostumeData"),
                    Avatar = reads.Raw<User.AvatarData>("AvatarData"),
                    Player = reads.Raw<User.PlayerData>("PlayerData"),
                    Buffs = reads.Raw<User.BuffData>("BuffData"),
                    High = reads.Raw<User.GrowthHighData>("GrowthHighData"),
                    Upgrade = reads.Raw<User.GrowthUpgradeData>("GrowthLevelData"),
                    Rune = reads.Raw<User.GrowthRuneData>("TreasureData"),
                    Stage = reads.Raw<User.StageData>("StageData"),
                    Options = reads.Raw<User.GrowthOptionData>("JobData"),
                    SkillRows = reads.Rows<Chart.SkillTable, Chart.SkillInfo>("Skill", t => t.rows),
                    PetRows = reads.Rows<Chart.PetTable, Chart.PetInfo>("SpiritStat", t => t.rows),
                    PartRows = reads.Rows<Chart.KnightPartsTable, Chart.KnightPartsInfo>("KnightParts", t => t.rows),
                    PotentialRows = reads.Rows<Chart.KnightPartsPotenTable, Chart.KnightPartsPotenInfo>("KnightPartsPoten", t => t.rows),
                    RewardRows = reads.Rows<Chart.RewardBuffTable, Chart.RewardBuffInfo>("RewardBuff", t => t.rows),
                    GuideRows = reads.Rows<Chart.GuideMissionTable, Chart.GuideMissionInfo>("GuideMission", t => t.rows),
                    OfflineRows = reads.Rows<Chart.OfflineRewardTable, Chart.OfflineRewardInfo>("OfflineReward", t => t.rows),
                    Constants = reads.Rows<Chart.ConstTable, Chart.ConstInfo>("Const", t => t.rows),
                    ArtifactRows = reads.Rows<Chart.ArtifactTable, Chart.ArtifactInfo>("Artifact", t => t.rows),
                    StatGrowRows = reads.Rows<Chart.GrowthLevelTable, Chart.GrowthLevelInfo>("StatGrow", t => t.rows),
                    PossessionRows = reads.Rows<Chart.PossesionListTable, Chart.PossesionListInfo>("PossesionList", t => t.rows),
                    WeaponRows = reads.Rows<Chart.WeaponTable, Chart.WeaponInfo>("Weapon", t => t.rows),
                    CoreRows = reads.Rows<Chart.CoreTable, Chart.CoreInfo>("Core", t => t.rows),
                    RingRows = reads.Rows<Chart.RingTable, Chart.RingInfo>("Ring", t => t.rows),
                    AvatarRows = reads.Rows<Chart.AvatarTable, Chart.AvatarInfo>("Avatar", t => t.rows),
                    CostumeRows = reads.Rows<Chart.CostumeTable, Chart.CostumeInfo>("Costume", t => t.rows),
                    CostumeBonusRows = reads.Rows<Chart.CostumeBonusTable, Chart.CostumeBonusInfo>("CostumeBonus", t => t.rows),
                    CostumeSetRows = reads.Rows<Chart.CostumeSetEffectTable, Chart.CostumeSetEffectInfo>("SetEffect", t => t.rows),
                    HighRows = reads.Rows<Chart.HighLevelTable, Chart.HighLevelInfo>("HighStatGrow", t => t.rows),
                    UpgradeRows = reads.Rows<Chart.GrowthUpgradeTable, Chart.GrowthUpgradeInfo>("LevelStatGrow", t => t.rows),
                    RuneRows = reads.Rows<Chart.GrowthRuneTable, Chart.GrowthRuneInfo>("Treasure", t => t.rows),
                    JobRows = reads.Rows<Chart.JobStageTable, Chart.JobStageInfo>("JobStage", t => t.rows)
                };
                // Content IDs and representative tuples are validated by value.
                // These mutable origins are watched only by heap identity.
                reads.Watch(() => input.Skills == null ? null : input.Skills.Id);
                // These watches run after every Raw call, so they record the inner collections of
                // exactly the objects placed in input. If a collection field is reassigned to a
                // new instance during TryBuild, RawUnchanged fails. A table that is null yields
                // null both times and passes.
                reads.Watch(() => input.Skills == null ? null : input.Skills.Level);
                reads.Watch(() => input.Skills == null ? null : input.Skills.Limit);
                reads.Watch(() => input.Skills == null ? null : input.Skills.Potential);
                reads.Watch(() => input.Pets == null ? null : input.Pets.Id);
                reads.Watch(() => input.Pets == null ? null : input.Pets.Level);
                // For the parts table, the flag collections and Preset are each watched
                // separately. Reassigning any one of them fails the raw group even if the other
                // five stay the same.
                reads.Watch(() => input.Parts == null ? null : input.Parts.HasIds);
                reads.Watch(() => input.Parts == null ? null : input.Parts.HasSourceIds);
                reads.Watch(() => input.Parts == null ? null : input.Parts.HasLevels);
                reads.Watch(() => input.Parts == null ? null : input.Parts.HasBonusSkillValue);
                reads.Watch(() => input.Parts == null ? null : input.Parts.HasPotential);
                reads.Watch(() => input.Parts == null ? null : input.Parts.Preset);
                // Period is watched only through RewardBuff. MissionData has no watch here, so it
                // is covered only by the table-reference check that its Raw call registered.
                reads.Watch(() => input.Period == null ? null : input.Period.RewardBuff);
                reads.Watch(() => input.Artifacts == null ? null : input.Artifacts.Id);
                reads.Watch(() => input.Artifacts == null ? null : input.Artifacts.Level);
                reads.Watch(() => input.StatGrow == null ? null : input.StatGrow.Id);
                reads.Watch(() => input.StatGrow == null ? null : input.StatGrow.Level);
                reads.Watch(() => input.Avatar == null ? null : input.Avatar.Ids);
                reads.Watch(() => input.Avatar == null ? null : input.Avatar.Levels);
                reads.Watch(() => input.Avatar == null ? null : input.Avatar.Limits);
                // The array is built from the four equipment references already stored in input. A
                // null slot still registers three watches, and each compares null to null.
                foreach (var equipment in new[] { input.Weapon, input.Core, input.Ring, input.Costume })
                {
                    // Since C# 5 a foreach variable is already a fresh variable on each iteration.
                    // The explicit local makes it plain that each lambda holds its own table.
                    var captured = equipment;
                    reads.Watch(() => captured == null ? null : captured.Id);
                    reads.Watch(() => captured == null ? null : captured.Level);
                    reads.Watch(() => captured == null ? null : captured.Limit);
                }
                // Only the costume equipment collection of PlayerData and the buff list of
                // BuffData are watched. Other fields on those objects are covered only by the
                // table-reference check.
                reads.Watch(() => input.Player == null ? null : input.Player.CostumeEquipments);
                reads.Watch(() => input.Buffs == null ? null : input.Buffs.buffList);
                reads.Watch(() => input.High == null ? null : input.High.Id);
                reads.Watch(() => input.High == null ? null : input.High.Level);
                reads.Watch(() => input.Upgrade == null ? null : input.Upgrade.Id);
                reads.Watch(() => input.Upgrade == null ? null : input.Upgrade.Level);
                reads.Watch(() => input.Rune == null ? null : input.Rune.Id);
                reads.Watch(() => input.Rune == null ? null : input.Rune.Level);
                reads.Watch(() => input.Stage == null ? null : input.Stage.DungeonStage);
                reads.Watch(() => input.Options == null ? null : input.Options.Preset);
                reads.Watch(() => input.Options == null ? null : input.Options.DungeonPreset);
                // The builder's result is held in a variable, not returned at once. A build that
                // succeeds is still thrown away if any of the following checks finds that state
                // moved while it ran.
                bool exactOrigins = ArenaActorSourceSetBuilder.TryBuild(
                    expectedUid, expectedAccountGeneration, generation, input,
                    out var candidate, out error);
                // The identity is checked a second time because the account could change during
                // the build. This check comes before the chart checks, so an account switch is
                // reported as IdentityChanged even if the charts were also reloaded.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // Leaving the Main scene, a new DataManager instance, a different generation
                // string, or any replaced chart or rows array is reported as ChartChanged here.
                // The Rows closures re-read the rows field from the chart object captured earlier,
                // not from the current one.
                if (!ActorSourceMainReady()
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !reads.ChartsUnchanged())
                {
                    error = ArenaCombatSourceError.ChartChanged; return false;
                }
                // Raw table and watch failures are reported as IdentityChanged. Because the chart
                // group is checked first, an attempt in which both charts and user data changed
                // reports ChartChanged.
                if (!reads.RawUnchanged())
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // When the builder failed, the error it wrote is passed through as it is, because
                // no later check overwrote it.
                if (!exactOrigins) return false;
                source = candidate; return true;
            }
            catch (Exception)
            {
                // Any exception in the reads, the closures or the builder ends here, including one
                // thrown after the builder wrote a candidate. Both outputs are reset, and
                // RepairRequired marks the failure as different from the retryable states.
                source = null;
                error = ArenaCombatSourceError.RepairRequired;
                return false;
            }
        }

        /// <summary>
        /// The check short-circuits, so Instance is never read when HasInstance is false. It
        /// applies the same test that the per-area methods write inline and that
        /// ChartReleaseMainReady repeats.
        /// </summary>
        private static bool ActorSourceMainReady()
        {
            return Singleton<DataManager>.HasInstance && Singleton<CustomSceneManager>.HasInstance
                && Singleton<CustomSceneManager>.Instance.CurrentScene
                    == CustomSceneManager.Scene.Main
                && Singleton<CustomSceneManager>.Instance.state
                    == CustomSceneManager.State.None;
        }

        /// <summary>
        /// The guard stores deferred checks instead of values. Each registration captures the
        /// reference it saw and a way to read it again, and the two lists let the caller map chart
        /// changes and user-data changes to different errors.
        /// </summary>
        private sealed class ActorSourceReadGuard
        {
            private readonly DataManager manager;
            /// <summary>
            /// This list holds both the table-identity checks from Raw and the field checks from
            /// Watch, so RawUnchanged covers both.
            /// </summary>
            private readonly List<Func<bool>> raw = new List<Func<bool>>();
            private readonly List<Func<bool>> charts = new List<Func<bool>>();

            public ActorSourceReadGuard(DataManager manager) { this.manager = manager; }

            /// <summary>
            /// The check re-reads with the same key and the same type argument. It passes only if
            /// the manager now returns the very same object, so a table that was reloaded or
            /// removed fails even if its contents are equal.
            /// </summary>
            public T Raw<T>(string key) where T : UserData
            {
                var value = manager.GetTable<T>(key);
                raw.Add(() => ReferenceEquals(value, manager.GetTable<T>(key)));
                return value;
            }

            /// <summary>
            /// The check has two parts. The chart object must be the one returned now, and the rows
            /// re-read from the original chart must be the same array. For example, a reload into a
            /// new chart object fails the first part, and a reassigned rows field on the same chart
            /// fails the second. A missing chart gives null rows, and the chart must still be
            /// missing at check time.
            /// </summary>
            public R[] Rows<T, R>(string key, Func<T, R[]> read) where T : class
            {
                var table = manager.GetChart<T>(key);
                var value = table == null ? null : read(table);
                charts.Add(() => ReferenceEquals(table, manager.GetChart<T>(key))
                    && ReferenceEquals(value, table == null ? null : read(table)));
                return value;
            }

            /// <summary>
            /// The value is read at once and compared later by reference. Only reference-typed
            /// fields should be watched this way: a value-type result is boxed again on every call,
            /// so ReferenceEquals would be false every time. Null passes when it stays null.
            /// </summary>
            public void Watch(Func<object> read)
            {
                object value = read();
                raw.Add(() => ReferenceEquals(value, read()));
            }

            /// <summary>
            /// The checks run in the order they were registered and stop at the first failure. An
            /// empty guard reports no change.
            /// </summary>
            public bool RawUnchanged()
            {
                foreach (var check in raw) if (!check()) return false;
                return true;
            }

            /// <summary>
            /// This method behaves the same way for the chart checks only. The caller runs it
            /// before RawUnchanged.
            /// </summary>
            public bool ChartsUnchanged()
            {
                foreach (var check in charts) if (!check()) return false;
                return true;
            }
        }

        /// <summary>
        /// Captures the high-level, upgrade, rune, stage and option data together with five charts,
        /// without a guard. Instead it keeps two parallel arrays of inner references, one taken
        /// before the build and one after, and compares them position by position.
        /// </summary>
        public static bool TryCaptureAdvancedGrowth(string expectedUid,
            int expectedAccountGeneration,
            out ArenaAdvancedGrowthSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            // NotReady stays the error for the readiness and blank-generation exits below, since
            // those exits do not set one.
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread())
            {
                error = ArenaCombatSourceError.WrongThread;
                return false;
            }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // This is the same readiness rule as ActorSourceMainReady, written inline. A
                // failure here returns false with NotReady.
                if (!Singleton<DataManager>.HasInstance
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                        != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                        != CustomSceneManager.State.None)
                {
                    return false;
                }
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                // The keys must match those in TryCaptureActorSourceSet, where the same five
                // tables are read. For example, the upgrade table lives under "GrowthLevelData",
                // while the StatGrow user table uses "GrwothData".
                var high = manager.GetTable<User.GrowthHighData>("GrowthHighData");
                var upgrade = manager.GetTable<User.GrowthUpgradeData>("GrowthLevelData");
                var rune = manager.GetTable<User.GrowthRuneData>("TreasureData");
                var stage = manager.GetTable<User.StageData>("StageData");
                var options = manager.GetTable<User.GrowthOptionData>("JobData");
                var highChart = manager.GetChart<Chart.HighLevelTable>("HighStatGrow");
                var upgradeChart = manager.GetChart<Chart.GrowthUpgradeTable>("LevelStatGrow");
                var runeChart = manager.GetChart<Chart.GrowthRuneTable>("Treasure");
                var jobChart = manager.GetChart<Chart.JobStageTable>("JobStage");
                var possession = manager.GetChart<Chart.PossesionListTable>("PossesionList");
                // This snapshot is taken before the build and holds fourteen entries in a fixed
                // order. Indexes 0 to 5 hold the Id and Level of high, upgrade and rune. Index 6
                // holds DungeonStage, 7 and 8 the two presets, and 9 to 13 the five chart rows
                // arrays.
                object[] firstOrigins = {
                    high == null ? null : high.Id, high == null ? null : high.Level,
                    upgrade == null ? null : upgrade.Id, upgrade == null ? null : upgrade.Level,
                    rune == null ? null : rune.Id, rune == null ? null : rune.Level,
                    stage == null ? null : stage.DungeonStage,
                    options == null ? null : options.Preset,
                    options == null ? null : options.DungeonPreset,
                    highChart == null ? null : highChart.rows,
                    upgradeChart == null ? null : upgradeChart.rows,
                    runeChart == null ? null : runeChart.rows,
                    jobChart == null ? null : jobChart.rows,
                    possession == null ? null : possession.rows
                };
                // The builder receives the rows arrays, not the chart objects. Each array is taken
                // from the chart reference captured above, so the post-build checks compare
                // against exactly what the builder saw.
                bool exactOrigins = ArenaAdvancedGrowthSourceBuilder.TryBuild(
                    expectedUid, expectedAccountGeneration, generation,
                    high, upgrade, rune, stage, options,
                    highChart == null ? null : highChart.rows,
                    upgradeChart == null ? null : upgradeChart.rows,
                    runeChart == null ? null : runeChart.rows,
                    jobChart == null ? null : jobChart.rows,
                    possession == null ? null : possession.rows,
                    out var candidate, out error);
                // The identity is rechecked after the build and before any other post-check, so an
                // account switch takes priority over other changes.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // This group also rechecks the scene. Leaving Main or starting a transition during
                // the build is reported as ChartChanged, the same as a new manager or generation.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                        != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                        != CustomSceneManager.State.None
                    || !string.Equals(generation, manager.ActiveChartGeneration,
                        StringComparison.Ordinal))
                {
                    error = ArenaCombatSourceError.ChartChanged;
                    return false;
                }
                // Dictionaries and UserData objects are mutable. Heap identity
                // protects every read of this attempt from in-place rewrites.
                if (!ReferenceEquals(high, manager.GetTable<User.GrowthHighData>("GrowthHighData"))
                    || !ReferenceEquals(upgrade, manager.GetTable<User.GrowthUpgradeData>("GrowthLevelData"))
                    || !ReferenceEquals(rune, manager.GetTable<User.GrowthRuneData>("TreasureData"))
                    || !ReferenceEquals(stage, manager.GetTable<User.StageData>("StageData"))
                    || !ReferenceEquals(options, manager.GetTable<User.GrowthOptionData>("JobData")))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // The user tables are checked before the charts in this method, the reverse of the
                // actor capture. If both changed, this method reports IdentityChanged.
                if (!ReferenceEquals(highChart, manager.GetChart<Chart.HighLevelTable>("HighStatGrow"))
                    || !ReferenceEquals(upgradeChart, manager.GetChart<Chart.GrowthUpgradeTable>("LevelStatGrow"))
                    || !ReferenceEquals(runeChart, manager.GetChart<Chart.GrowthRuneTable>("Treasure"))
                    || !ReferenceEquals(jobChart, manager.GetChart<Chart.JobStageTable>("JobStage"))
                    || !ReferenceEquals(possession, manager.GetChart<Chart.PossesionListTable>("PossesionList")))
                {
                    error = ArenaCombatSourceError.ChartChanged;
                    return false;
                }
                // At this point the tables and charts are proven to be the manager's current
                // objects. Any difference from firstOrigins can therefore only come from a field
                // on one of them being reassigned.
                object[] secondOrigins = {
                    high == null ? null : high.Id, high == null ? null : high.Level,
                    upgrade == null ? null : upgrade.Id, upgrade == null ? null : upgrade.Level,
                    rune == null ? null : rune.Id, rune == null ? null : rune.Level,
                    stage == null ? null : stage.DungeonStage,
                    options == null ? null : options.Preset,
                    options == null ? null : options.DungeonPreset,
                    highChart == null ? null : highChart.rows,
                    upgradeChart == null ? null : upgradeChart.rows,
                    runeChart == null ? null : runeChart.rows,
                    jobChart == null ? null : jobChart.rows,
                    possession == null ? null : possession.rows
                };
                // Both arrays are literals of the same fourteen entries in the same order, so
                // their lengths match. A new entry must be added at the same position in both. For
                // example, a replaced high.Level breaks index 1. A replaced chart rows array at
                // index 9 to 13 is also reported as IdentityChanged here.
                for (int index = 0; index < firstOrigins.Length; ++index)
                    if (!ReferenceEquals(firstOrigins[index], secondOrigins[index]))
                    {
                        error = ArenaCombatSourceError.IdentityChanged;
                        return false;
                    }
                // Only after all the identity and chart checks pass does the builder's own failure
                // decide the result, with its error kept.
                if (!exactOrigins) return false;
                source = candidate;
                return true;
            }
            catch (Exception)
            {
                source = null;
                error = ArenaCombatSourceError.RepairRequired;
                return false;
            }
        }

        /// <summary>
        /// Combines the defender inputs with mission, guide, offline reward, constant and artifact
        /// data: six user tables and nine charts. The formation list is passed to the builder as it
        /// is, with no copy and no null or count check in this method.
        /// </summary>
        public static bool TryCaptureDefenderWithArtifact(string expectedUid,
            int expectedAccountGeneration, IReadOnlyList<int> formation,
            out ArenaDefenderArtifactSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread())
            {
                error = ArenaCombatSourceError.WrongThread;
                return false;
            }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                if (!Singleton<DataManager>.HasInstance
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                        != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                        != CustomSceneManager.State.None)
                {
                    return false;
                }

                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                // All six tables are read once, before the build. The same keys are used again for
                // the identity checks after it.
                var skills = manager.GetTable<User.SkillData>("SkillData");
                var pets = manager.GetTable<User.PetData>("FlameData");
                var parts = manager.GetTable<User.KnightPartsData>("KnightPartsData");
                var period = manager.GetTable<User.PeriodData>("PeriodicData");
                var mission = manager.GetTable<User.MissionData>("MissionData");
                var artifacts = manager.GetTable<User.ArtifactData>("ArtifactData");
                var skillChart = manager.GetChart<Chart.SkillTable>("Skill");
                var petChart = manager.GetChart<Chart.PetTable>("SpiritStat");
                var partChart = manager.GetChart<Chart.KnightPartsTable>("KnightParts");
                var potentialChart = manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten");
                var rewardChart = manager.GetChart<Chart.RewardBuffTable>("RewardBuff");
                var guideChart = manager.GetChart<Chart.GuideMissionTable>("GuideMission");
                var offlineChart = manager.GetChart<Chart.OfflineRewardTable>("OfflineReward");
                var constants = manager.GetChart<Chart.ConstTable>("Const");
                var artifactChart = manager.GetChart<Chart.ArtifactTable>("Artifact");
                // The rows are kept in locals so the later check can confirm both that each chart
                // is the same object and that its rows field still points to the array the builder
                // used.
                var skillRows = skillChart == null ? null : skillChart.rows;
                var petRows = petChart == null ? null : petChart.rows;
                var partRows = partChart == null ? null : partChart.rows;
                var potentialRows = potentialChart == null ? null : potentialChart.rows;
                var rewardRows = rewardChart == null ? null : rewardChart.rows;
                var guideRows = guideChart == null ? null : guideChart.rows;
                var offlineRows = offlineChart == null ? null : offlineChart.rows;
                var constantRows = constants == null ? null : constants.rows;
                var artifactRows = artifactChart == null ? null : artifactChart.rows;
                // The builder gets rows arrays and user tables in the argument order that its
                // signature requires. Its result waits until the checks below are done.
                bool ok = ArenaDefenderArtifactSourceBuilder.TryBuild(
                    expectedUid, expectedAccountGeneration, generation,
                    formation, skills, pets, skillRows, petRows, parts, partRows,
                    potentialRows, period, rewardRows, mission, guideRows,
                    offlineRows, constantRows, artifacts, artifactRows,
                    out var candidate, out error);
                // An identity change found after the build overrides both a successful build and a
                // builder error.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // This group checks the manager instance, the generation, and each of the nine
                // charts together with its rows array. Any mismatch is reported as ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !ReferenceEquals(skillChart, manager.GetChart<Chart.SkillTable>("Skill"))
                    || !ReferenceEquals(petChart, manager.GetChart<Chart.PetTable>("SpiritStat"))
                    || !ReferenceEquals(partChart, manager.GetChart<Chart.KnightPartsTable>("KnightParts"))
                    || !ReferenceEquals(potentialChart, manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten"))
                    || !ReferenceEquals(rewardChart, manager.GetChart<Chart.RewardBuffTable>("RewardBuff"))
                    || !ReferenceEquals(guideChart, manager.GetChart<Chart.GuideMissionTable>("GuideMission"))
                    || !ReferenceEquals(offlineChart, manager.GetChart<Chart.OfflineRewardTable>("OfflineReward"))
                    || !ReferenceEquals(constants, manager.GetChart<Chart.ConstTable>("Const"))
                    || !ReferenceEquals(artifactChart, manager.GetChart<Chart.ArtifactTable>("Artifact"))
                    || !ReferenceEquals(skillRows, skillChart == null ? null : skillChart.rows)
                    || !ReferenceEquals(petRows, petChart == null ? null : petChart.rows)
                    || !ReferenceEquals(partRows, partChart == null ? null : partChart.rows)
                    || !ReferenceEquals(potentialRows, potentialChart == null ? null : potentialChart.rows)
                    || !ReferenceEquals(rewardRows, rewardChart == null ? null : rewardChart.rows)
                    || !ReferenceEquals(guideRows, guideChart == null ? null : guideChart.rows)
                    || !ReferenceEquals(offlineRows, offlineChart == null ? null : offlineChart.rows)
                    || !ReferenceEquals(constantRows, constants == null ? null : constants.rows)
                    || !ReferenceEquals(artifactRows, artifactChart == null ? null : artifactChart.rows))
                {
                    error = ArenaCombatSourceError.ChartChanged;
                    return false;
                }
                // The user tables are checked after the charts, so a run in which both moved
                // reports ChartChanged.
                if (!ReferenceEquals(skills, manager.GetTable<User.SkillData>("SkillData"))
                    || !ReferenceEquals(pets, manager.GetTable<User.PetData>("FlameData"))
                    || !ReferenceEquals(parts, manager.GetTable<User.KnightPartsData>("KnightPartsData"))
                    || !ReferenceEquals(period, manager.GetTable<User.PeriodData>("PeriodicData"))
                    || !ReferenceEquals(mission, manager.GetTable<User.MissionData>("MissionData"))
                    || !ReferenceEquals(artifacts, manager.GetTable<User.ArtifactData>("ArtifactData")))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                if (!ok) return false;
                source = candidate;
                return true;
            }
            catch (Exception)
            {
                source = null;
                error = ArenaCombatSourceError.RepairRequired;
                return false;
            }
        }

        /// <summary>
        /// Captures avatar data against the Avatar chart. Beyond the table reference, it also
        /// records the Ids, Levels and Limits collections, so that a reassigned collection is
        /// caught even when the table object stays the same.
        /// </summary>
        public static bool TryCaptureAvatar(string expectedUid, int expectedAccountGeneration,
            out ArenaAvatarSourceSnapshot source, out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // When this readiness check fails, the method returns false with NotReady still
                // set.
                if (!Singleton<DataManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                var data = manager.GetTable<User.AvatarData>("AvatarData");
                var chart = manager.GetChart<Chart.AvatarTable>("Avatar");
                var rows = chart == null ? null : chart.rows;
                // The three collections are read before the build. A null table gives three nulls,
                // and the check after the build expects nulls again.
                var ids = data == null ? null : data.Ids;
                var levels = data == null ? null : data.Levels;
                var limits = data == null ? null : data.Limits;
                // The builder receives the whole table and the rows, not the three collections
                // read above. Those collections exist only for the comparison afterwards.
                bool ok = ArenaAvatarSourceBuilder.TryBuild(expectedUid, expectedAccountGeneration,
                    generation, data, rows, out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // A scene change, a new manager, a new generation, a replaced Avatar chart, or a
                // reassigned rows field is reported as ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !ReferenceEquals(chart, manager.GetChart<Chart.AvatarTable>("Avatar"))
                    || !ReferenceEquals(rows, chart == null ? null : chart.rows))
                {
                    error = ArenaCombatSourceError.ChartChanged; return false;
                }
                // The table reference is checked first. Because the collections are then re-read
                // from the original data object, a mismatch means a field on that object was
                // reassigned.
                if (!ReferenceEquals(data, manager.GetTable<User.AvatarData>("AvatarData"))
                    || !ReferenceEquals(ids, data == null ? null : data.Ids)
                    || !ReferenceEquals(levels, data == null ? null : data.Levels)
                    || !ReferenceEquals(limits, data == null ? null : data.Limits))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// Captures the player and buff state together with the Const chart rows. It reads two user
        /// tables and one chart.
        /// </summary>
        public static bool TryCaptureBaseContext(string expectedUid, int expectedAccountGeneration,
            out ArenaBaseContextSourceSnapshot source, out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread())
            {
                error = ArenaCombatSourceError.WrongThread;
                return false;
            }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                if (!Singleton<DataManager>.HasInstance
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                        != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                        != CustomSceneManager.State.None)
                {
                    return false;
                }

                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                // PlayerData and BuffData are read once. The identity checks below re-read them by
                // the same keys.
                var owner = manager.GetTable<User.PlayerData>("PlayerData");
                var buffs = manager.GetTable<User.BuffData>("BuffData");
                var constantsChart = manager.GetChart<Chart.ConstTable>("Const");
                var constantRows = constantsChart == null ? null : constantsChart.rows;
                // The builder receives the constant rows, not the chart object. The chart is kept
                // only so its identity can be checked afterwards.
                bool ok = ArenaBaseContextSourceBuilder.TryBuild(expectedUid,
                    expectedAccountGeneration, generation, owner, buffs, constantRows,
                    out var candidate, out error);
                // The identity recheck comes before the chart checks, as in every other capture
                // method.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // The string inequality operator compares ordinally, so this generation test
                // matches the ordinal string.Equals used elsewhere.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                        != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                        != CustomSceneManager.State.None
                    || generation != manager.ActiveChartGeneration
                    || !ReferenceEquals(constantsChart,
                        manager.GetChart<Chart.ConstTable>("Const"))
                    || !ReferenceEquals(constantRows,
                        constantsChart == null ? null : constantsChart.rows))
                {
                    error = ArenaCombatSourceError.ChartChanged;
                    return false;
                }
                // Identity catches any replacement of that owner state
                // between the two complete reads.
                if (!ReferenceEquals(owner,
                        manager.GetTable<User.PlayerData>("PlayerData"))
                    || !ReferenceEquals(buffs,
                        manager.GetTable<User.BuffData>("BuffData")))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                if (!ok) return false;
                source = candidate;
                return true;
            }
            catch (Exception)
            {
                source = null;
                error = ArenaCombatSourceError.RepairRequired;
                return false;
            }
        }

        /// <summary>
        /// Captures only chart tables: twenty-two charts through a ChartReleaseReadGuard. The
        /// builder gets the generation and the inputs but no uid, yet the account identity is still
        /// checked before and after so a result is never returned across an account switch.
        /// </summary>
        public static bool TryCaptureChartRelease(string expectedUid, int expectedAccountGeneration,
            out ArenaChartReleaseSourceSnapshot source, out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // When readiness fails here, the error stays NotReady.
                if (!ChartReleaseMainReady()) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                var reads = new ChartReleaseReadGuard(manager);
                // Each input field holds a chart object, not its rows. The rows delegate is
                // evaluated now only to record the array reference for the recheck.
                var input = new ArenaChartReleaseSourceInputs
                {
                    Skill = reads.Read<Chart.SkillTable>("Skill", t => t.rows), Pet = reads.Read<Chart.PetTable>("SpiritStat", t => t.rows),
                    Parts = reads.Read<Chart.KnightPartsTable>("KnightParts", t => t.rows),
                    PartPotential = reads.Read<Chart.KnightPartsPotenTable>("KnightPartsPoten", t => t.rows),
                    RewardBuff = reads.Read<Chart.RewardBuffTable>("RewardBuff", t => t.rows),
                    Guide = reads.Read<Chart.GuideMissionTable>("GuideMission", t => t.rows),
                    Offline = reads.Read<Chart.OfflineRewardTable>("OfflineReward", t => t.rows),
                    Constants = reads.Read<Chart.ConstTable>("Const", t => t.rows),
                    Artifact = reads.Read<Chart.ArtifactTable>("Artifact", t => t.rows),
                    StatGrow = reads.Read<Chart.GrowthLevelTable>("StatGrow", t => t.rows),
                    Possession = reads.Read<Chart.PossesionListTable>("PossesionList", t => t.rows),
                    Weapon = reads.Read<Chart.WeaponTable>("Weapon", t => t.rows), Core = reads.Read<Chart.CoreTable>("Core", t => t.rows),
                    Ring = reads.Read<Chart.RingTable>("Ring", t => t.rows), Avatar = reads.Read<Chart.AvatarTable>("Avatar", t => t.rows),
                    Costume = reads.Read<Chart.CostumeTable>("Costume", t => t.rows),
                    CostumeBonus = reads.Read<Chart.CostumeBonusTable>("CostumeBonus", t => t.rows),
                    CostumeSet = reads.Read<Chart.CostumeSetEffectTable>("SetEffect", t => t.rows),
                    High = reads.Read<Chart.HighLevelTable>("HighStatGrow", t => t.rows),
                    Upgrade = reads.Read<Chart.GrowthUpgradeTable>("LevelStatGrow", t => t.rows),
                    Rune = reads.Read<Chart.GrowthRuneTable>("Treasure", t => t.rows),
                    Job = reads.Read<Chart.JobStageTable>("JobStage", t => t.rows)
                };
                // The builder's result is held until the checks below are done, as in the other
                // captures.
                bool exactTables = ArenaChartReleaseSourceBuilder.TryBuild(generation, input, out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // No user tables are read here, so every change other than identity maps to
                // ChartChanged, including a scene change and a failed guard check.
                if (!ChartReleaseMainReady()
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !reads.Unchanged())
                { error = ArenaCombatSourceError.ChartChanged; return false; }
                if (!exactTables) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// This applies the same test as ActorSourceMainReady and is used only by the chart-release
        /// capture.
        /// </summary>
        private static bool ChartReleaseMainReady()
        {
            return Singleton<DataManager>.HasInstance
                && Singleton<CustomSceneManager>.HasInstance
                && Singleton<CustomSceneManager>.Instance.CurrentScene
                    == CustomSceneManager.Scene.Main
                && Singleton<CustomSceneManager>.Instance.state
                    == CustomSceneManager.State.None;
        }

        /// <summary>
        /// The guard keeps a single list because it reads only charts. Read returns the chart
        /// itself while recording the identity of both the chart and its rows.
        /// </summary>
        private sealed class ChartReleaseReadGuard
        {
            private readonly DataManager manager;
            private readonly List<Func<bool>> checks = new List<Func<bool>>();
            public ChartReleaseReadGuard(DataManager manager) { this.manager = manager; }
            /// <summary>
            /// Typing the delegate as returning Array lets every chart's typed rows field be used
            /// through one signature. Array covariance permits this for arrays of reference types.
            /// </summary>
            public T Read<T>(string name,
                Func<T, Array> rows) where T : class
            {
                T table = manager.GetChart<T>(name);
                Array array = table == null ? null : rows(table);
                // The recheck reuses the captured table, not the current one, for the rows test,
                // so a reassigned rows field on the original chart fails even when the chart
                // reference matches.
                checks.Add(() => ReferenceEquals(table, manager.GetChart<T>(name))
                    && ReferenceEquals(array, table == null ? null : rows(table)));
                return table;
            }
            /// <summary>
            /// The checks run in registration order and stop at the first failure. An empty list
            /// counts as unchanged.
            /// </summary>
            public bool Unchanged()
            {
                foreach (var check in checks) if (!check()) return false;
                return true;
            }
        }

        /// <summary>
        /// Captures the costume equipment, which is read as EquipmentData under "CostumeData",
        /// together with PlayerData and three costume charts.
        /// </summary>
        public static bool TryCaptureCostume(string expectedUid, int expectedAccountGeneration,
            out ArenaCostumeSourceSnapshot source, out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                if (!Singleton<DataManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                var owner = manager.GetTable<User.EquipmentData>("CostumeData");
                var player = manager.GetTable<User.PlayerData>("PlayerData");
                // The three charts are read before any rows, so a missing chart gives null rows
                // for that chart only.
                var chart = manager.GetChart<Chart.CostumeTable>("Costume");
                var bonus = manager.GetChart<Chart.CostumeBonusTable>("CostumeBonus");
                var sets = manager.GetChart<Chart.CostumeSetEffectTable>("SetEffect");
                var rows = chart == null ? null : chart.rows;
                var bonusRows = bonus == null ? null : bonus.rows;
                var setRows = sets == null ? null : sets.rows;
                // The builder receives both user tables and the three rows arrays. The chart
                // objects are kept only for the checks afterwards.
                bool ok = ArenaCostumeSourceBuilder.TryBuild(expectedUid, expectedAccountGeneration,
                    generation, owner, player, rows, bonusRows, setRows, out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // This group covers the manager, the scene, the generation, and each chart
                // together with its rows. All of these map to ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !ReferenceEquals(chart, manager.GetChart<Chart.CostumeTable>("Costume"))
                    || !ReferenceEquals(bonus, manager.GetChart<Chart.CostumeBonusTable>("CostumeBonus"))
                    || !ReferenceEquals(sets, manager.GetChart<Chart.CostumeSetEffectTable>("SetEffect"))
                    || !ReferenceEquals(rows, chart == null ? null : chart.rows)
                    || !ReferenceEquals(bonusRows, bonus == null ? null : bonus.rows)
                    || !ReferenceEquals(setRows, sets == null ? null : sets.rows))
                {
                    error = ArenaCombatSourceError.ChartChanged; return false;
                }
                // Both user tables must still be the manager's current objects, or the result is
                // IdentityChanged.
                if (!ReferenceEquals(owner, manager.GetTable<User.EquipmentData>("CostumeData"))
                    || !ReferenceEquals(player, manager.GetTable<User.PlayerData>("PlayerData")))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// Captures the formation-based defender inputs: skills, pets, parts and period data
        /// against five charts. The formation goes to the builder unchanged.
        /// </summary>
        public static bool TryCaptureDefender(string expectedUid, int expectedAccountGeneration,
            IReadOnlyList<int> formation, out ArenaDefenderSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                if (!Singleton<DataManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                // The four user tables are read before the charts. The key for pets is
                // "FlameData", the same key used by the other pet reads in this class.
                var skills = manager.GetTable<User.SkillData>("SkillData");
                var pets = manager.GetTable<User.PetData>("FlameData");
                var parts = manager.GetTable<User.KnightPartsData>("KnightPartsData");
                var period = manager.GetTable<User.PeriodData>("PeriodicData");
                var skillChart = manager.GetChart<Chart.SkillTable>("Skill");
                var petChart = manager.GetChart<Chart.PetTable>("SpiritStat");
                var partChart = manager.GetChart<Chart.KnightPartsTable>("KnightParts");
                var potentialChart = manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten");
                var rewardChart = manager.GetChart<Chart.RewardBuffTable>("RewardBuff");
                var skillRows = skillChart == null ? null : skillChart.rows;
                var petRows = petChart == null ? null : petChart.rows;
                var partRows = partChart == null ? null : partChart.rows;
                var potentialRows = potentialChart == null ? null : potentialChart.rows;
                var rewardRows = rewardChart == null ? null : rewardChart.rows;
                // The builder's success is held until the checks below are done, so its candidate
                // is returned only if nothing moved.
                bool ok = ArenaDefenderSourceBuilder.TryBuild(expectedUid, expectedAccountGeneration,
                    generation, formation, skills, pets, skillRows, petRows,
                    parts, partRows, potentialRows, period, rewardRows, out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // The five charts and their rows are each compared by reference, and any mismatch
                // is reported as ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !ReferenceEquals(skillChart, manager.GetChart<Chart.SkillTable>("Skill"))
                    || !ReferenceEquals(petChart, manager.GetChart<Chart.PetTable>("SpiritStat"))
                    || !ReferenceEquals(partChart, manager.GetChart<Chart.KnightPartsTable>("KnightParts"))
                    || !ReferenceEquals(potentialChart, manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten"))
                    || !ReferenceEquals(rewardChart, manager.GetChart<Chart.RewardBuffTable>("RewardBuff"))
                    || !ReferenceEquals(skillRows, skillChart == null ? null : skillChart.rows)
                    || !ReferenceEquals(petRows, petChart == null ? null : petChart.rows)
                    || !ReferenceEquals(partRows, partChart == null ? null : partChart.rows)
                    || !ReferenceEquals(potentialRows, potentialChart == null ? null : potentialChart.rows)
                    || !ReferenceEquals(rewardRows, rewardChart == null ? null : rewardChart.rows))
                {
                    error = ArenaCombatSourceError.ChartChanged; return false;
                }
                // The four user tables are compared last. A replacement here discards even a
                // successful build.
                if (!ReferenceEquals(skills, manager.GetTable<User.SkillData>("SkillData"))
                    || !ReferenceEquals(pets, manager.GetTable<User.PetData>("FlameData"))
                    || !ReferenceEquals(parts, manager.GetTable<User.KnightPartsData>("KnightPartsData"))
                    || !ReferenceEquals(period, manager.GetTable<User.PeriodData>("PeriodicData")))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// Passes the getter results straight into the builder and keeps no local references. The
        /// post-build check therefore covers identity, the manager instance and the generation
        /// only.
        /// </summary>
        public static bool TryCaptureGrowth(string expectedUid, int expectedAccountGeneration,
            IReadOnlyList<int> formation, out ArenaGrowthSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                if (!Singleton<DataManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                // The null-conditional operator gives null rows for a missing chart, the same
                // result as the explicit null tests in the other methods.
                bool ok = ArenaGrowthSourceBuilder.TryBuild(
                    expectedUid, expectedAccountGeneration, generation,
                    formation, manager.GetTable<User.SkillData>("SkillData"),
                    manager.GetTable<User.PetData>("FlameData"),
                    manager.GetChart<Chart.SkillTable>("Skill")?.rows,
                    manager.GetChart<Chart.PetTable>("SpiritStat")?.rows,
                    manager.GetTable<User.KnightPartsData>("KnightPartsData"),
                    manager.GetChart<Chart.KnightPartsTable>("KnightParts")?.rows,
                    manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten")?.rows,
                    out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged; return false;
                }
                // A changed manager or generation gives ChartChanged. Unlike most captures here,
                // this check does not include the scene state.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration,
                        StringComparison.Ordinal))
                {
                    error = ArenaCombatSourceError.ChartChanged; return false;
                }
                // A builder failure leaves its own error in place.
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// Captures skills and pets for a formation against the Skill and SpiritStat charts. The
        /// chart and table references are kept locally, but the check after the build compares only
        /// the manager and the generation.
        /// </summary>
        public static bool TryCapture(string expectedUid, int expectedAccountGeneration,
            IReadOnlyList<int> formation, out ArenaCombatSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread())
            {
                error = ArenaCombatSourceError.WrongThread;
                return false;
            }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // When readiness fails, the method returns with NotReady, as in the other capture
                // methods.
                if (!Singleton<DataManager>.HasInstance
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None)
                {
                    return false;
                }
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                var skills = manager.GetTable<User.SkillData>("SkillData");
                var pets = manager.GetTable<User.PetData>("FlameData");
                var skillChart = manager.GetChart<Chart.SkillTable>("Skill");
                var petChart = manager.GetChart<Chart.PetTable>("SpiritStat");
                // The rows are taken from the captured charts inline, so the builder and this
                // method see the same arrays.
                bool exactProgression = ArenaCombatSourceBuilder.TryBuild(
                    expectedUid, expectedAccountGeneration, generation,
                    formation, skills, pets,
                    skillChart == null ? null : skillChart.rows,
                    petChart == null ? null : petChart.rows,
                    out var candidate, out error);
                // An identity mismatch after the build is reported even if the builder failed.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                {
                    error = ArenaCombatSourceError.IdentityChanged;
                    return false;
                }
                // Only a new manager or a new generation string is reported as ChartChanged here.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration,
                        StringComparison.Ordinal))
                {
                    error = ArenaCombatSourceError.ChartChanged;
                    return false;
                }
                if (!exactProgression) return false;
                source = candidate;
                return true;
            }
            catch (Exception)
            {
                source = null;
                error = ArenaCombatSourceError.RepairRequired;
                return false;
            }
        }

        /// <summary>
        /// Decides main-thread status with no Unity API call. It requires the current
        /// SynchronizationContext to be Unity's own type, then compares that context's private
        /// main-thread id with the current managed thread id. A thread with no context, such as a
        /// pool thread, returns false.
        /// </summary>
        public static bool IsUnityMainThread()
        {
            try
            {
                // SynchronizationContext.Current is per thread, so a null here already rules out
                // the main thread.
                SynchronizationContext context = SynchronizationContext.Current;
                if (context == null
                    || context.GetType().FullName
                        != "UnityEngine.UnitySynchronizationContext")
                    return false;
                // The non-public instance field is found by reflection. If a build lacks it,
                // GetField returns null and the method returns false without throwing.
                FieldInfo field = context.GetType().GetField(
                    "m_MainThreadID",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // The field type is checked first, so the unboxing cast to int is valid. Any
                // reflection failure is caught below and also yields false.
                return field != null && field.FieldType == typeof(int)
                    && (int)field.GetValue(context)
                        == Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Extends the defender capture with mission data and the guide, offline reward and Const
        /// charts: five user tables and eight charts. Compared with TryCaptureDefenderWithArtifact,
        /// it lacks only the artifact table and chart.
        /// </summary>
        public static bool TryCaptureDefenderWithProgress(string expectedUid,
            int expectedAccountGeneration, IReadOnlyList<int> formation,
            out ArenaDefenderProgressSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // When this readiness check fails, the method returns false with NotReady.
                if (!Singleton<DataManager>.HasInstance
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                // All user tables and charts are read before the builder runs. Their rows are
                // captured below so that identity can be compared afterwards.
                var skills = manager.GetTable<User.SkillData>("SkillData");
                var pets = manager.GetTable<User.PetData>("FlameData");
                var parts = manager.GetTable<User.KnightPartsData>("KnightPartsData");
                var period = manager.GetTable<User.PeriodData>("PeriodicData");
                var mission = manager.GetTable<User.MissionData>("MissionData");
                var skillChart = manager.GetChart<Chart.SkillTable>("Skill");
                var petChart = manager.GetChart<Chart.PetTable>("SpiritStat");
                var partChart = manager.GetChart<Chart.KnightPartsTable>("KnightParts");
                var potentialChart = manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten");
                var rewardChart = manager.GetChart<Chart.RewardBuffTable>("RewardBuff");
                var guideChart = manager.GetChart<Chart.GuideMissionTable>("GuideMission");
                var offlineChart = manager.GetChart<Chart.OfflineRewardTable>("OfflineReward");
                var constants = manager.GetChart<Chart.ConstTable>("Const");
                var skillRows = skillChart == null ? null : skillChart.rows;
                var petRows = petChart == null ? null : petChart.rows;
                var partRows = partChart == null ? null : partChart.rows;
                var potentialRows = potentialChart == null ? null : potentialChart.rows;
                var rewardRows = rewardChart == null ? null : rewardChart.rows;
                var guideRows = guideChart == null ? null : guideChart.rows;
                var offlineRows = offlineChart == null ? null : offlineChart.rows;
                var constantRows = constants == null ? null : constants.rows;
                // The builder's arguments match the artifact variant's, apart from the missing
                // artifact table and rows.
                bool ok = ArenaDefenderProgressSourceBuilder.TryBuild(
                    expectedUid, expectedAccountGeneration, generation, formation,
                    skills, pets, skillRows, petRows, parts, partRows, potentialRows,
                    period, rewardRows, mission, guideRows, offlineRows, constantRows,
                    out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(
                        expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // The manager, the generation, all eight charts and their rows arrays must be
                // unchanged, or the result is ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !string.Equals(generation, manager.ActiveChartGeneration,
                        StringComparison.Ordinal)
                    || !ReferenceEquals(skillChart, manager.GetChart<Chart.SkillTable>("Skill"))
                    || !ReferenceEquals(petChart, manager.GetChart<Chart.PetTable>("SpiritStat"))
                    || !ReferenceEquals(partChart, manager.GetChart<Chart.KnightPartsTable>("KnightParts"))
                    || !ReferenceEquals(potentialChart, manager.GetChart<Chart.KnightPartsPotenTable>("KnightPartsPoten"))
                    || !ReferenceEquals(rewardChart, manager.GetChart<Chart.RewardBuffTable>("RewardBuff"))
                    || !ReferenceEquals(guideChart, manager.GetChart<Chart.GuideMissionTable>("GuideMission"))
                    || !ReferenceEquals(offlineChart, manager.GetChart<Chart.OfflineRewardTable>("OfflineReward"))
                    || !ReferenceEquals(constants, manager.GetChart<Chart.ConstTable>("Const"))
                    || !ReferenceEquals(skillRows, skillChart == null ? null : skillChart.rows)
                    || !ReferenceEquals(petRows, petChart == null ? null : petChart.rows)
                    || !ReferenceEquals(partRows, partChart == null ? null : partChart.rows)
                    || !ReferenceEquals(potentialRows, potentialChart == null ? null : potentialChart.rows)
                    || !ReferenceEquals(rewardRows, rewardChart == null ? null : rewardChart.rows)
                    || !ReferenceEquals(guideRows, guideChart == null ? null : guideChart.rows)
                    || !ReferenceEquals(offlineRows, offlineChart == null ? null : offlineChart.rows)
                    || !ReferenceEquals(constantRows, constants == null ? null : constants.rows))
                { error = ArenaCombatSourceError.ChartChanged; return false; }
                // The five user tables are compared after the charts. A mismatch here reports
                // IdentityChanged.
                if (!ReferenceEquals(skills, manager.GetTable<User.SkillData>("SkillData"))
                    || !ReferenceEquals(pets, manager.GetTable<User.PetData>("FlameData"))
                    || !ReferenceEquals(parts, manager.GetTable<User.KnightPartsData>("KnightPartsData"))
                    || !ReferenceEquals(period, manager.GetTable<User.PeriodData>("PeriodicData"))
                    || !ReferenceEquals(mission, manager.GetTable<User.MissionData>("MissionData")))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// Captures the stat growth data read under "GrwothData", the StatGrow chart and the
        /// PossesionList chart. It also records the data's Id and Level collections.
        /// </summary>
        public static bool TryCaptureStatGrow(string expectedUid,
            int expectedAccountGeneration, out ArenaStatGrowSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // When this readiness check fails, the method returns false with NotReady.
                if (!Singleton<DataManager>.HasInstance
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                var data = manager.GetTable<User.GrowthLevelData>("GrwothData");
                var chart = manager.GetChart<Chart.GrowthLevelTable>("StatGrow");
                var possession = manager.GetChart<Chart.PossesionListTable>("PossesionList");
                var rows = chart == null ? null : chart.rows;
                var owned = possession == null ? null : possession.rows;
                // Id and Level are read before the build. A null table gives two nulls, which must
                // still be null afterwards.
                var ids = data == null ? null : data.Id;
                var levels = data == null ? null : data.Level;
                // The builder receives the whole table plus the growth rows and the possession
                // rows. The collections read above are kept only for the comparison afterwards.
                bool ok = ArenaStatGrowSourceBuilder.TryBuild(expectedUid, expectedAccountGeneration,
                    generation, data, rows, owned, out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // Both charts and both rows arrays are checked along with the manager, the scene
                // and the generation. Any difference is reported as ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !ReferenceEquals(chart, manager.GetChart<Chart.GrowthLevelTable>("StatGrow"))
                    || !ReferenceEquals(possession, manager.GetChart<Chart.PossesionListTable>("PossesionList"))
                    || !ReferenceEquals(rows, chart == null ? null : chart.rows)
                    || !ReferenceEquals(owned, possession == null ? null : possession.rows))
                { error = ArenaCombatSourceError.ChartChanged; return false; }
                // The table reference is checked first, then its two collections, which are
                // re-read from the original object.
                if (!ReferenceEquals(data, manager.GetTable<User.GrowthLevelData>("GrwothData"))
                    || !ReferenceEquals(ids, data == null ? null : data.Id)
                    || !ReferenceEquals(levels, data == null ? null : data.Level))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }

        /// <summary>
        /// Captures weapon, core and ring data. All three are read as EquipmentData and told apart
        /// only by key, so mixing up a key would pass type checking. Costume equipment is captured
        /// separately by TryCaptureCostume.
        /// </summary>
        public static bool TryCaptureEquipment(string expectedUid,
            int expectedAccountGeneration, out ArenaEquipmentSourceSnapshot source,
            out ArenaCombatSourceError error)
        {
            source = null;
            error = ArenaCombatSourceError.NotReady;
            if (!IsUnityMainThread()) { error = ArenaCombatSourceError.WrongThread; return false; }
            try
            {
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // When readiness fails, the method returns false with NotReady.
                if (!Singleton<DataManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None) return false;
                var manager = Singleton<DataManager>.Instance;
                string generation = manager.ActiveChartGeneration;
                if (string.IsNullOrWhiteSpace(generation)) return false;
                var weapon = manager.GetTable<User.EquipmentData>("WeaponData");
                var core = manager.GetTable<User.EquipmentData>("CoreData");
                var ring = manager.GetTable<User.EquipmentData>("RingData");
                var weaponChart = manager.GetChart<Chart.WeaponTable>("Weapon");
                var coreChart = manager.GetChart<Chart.CoreTable>("Core");
                var ringChart = manager.GetChart<Chart.RingTable>("Ring");
                var weaponRows = weaponChart == null ? null : weaponChart.rows;
                var coreRows = coreChart == null ? null : coreChart.rows;
                var ringRows = ringChart == null ? null : ringChart.rows;
                // The builder receives the three tables and their three rows arrays in matching
                // order. Its result waits until the checks below are done.
                bool ok = ArenaEquipmentSourceBuilder.TryBuild(expectedUid,
                    expectedAccountGeneration, generation, weapon, core, ring,
                    weaponRows, coreRows, ringRows, out var candidate, out error);
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(expectedUid, expectedAccountGeneration))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // The manager, the scene, the generation, and each chart with its rows must be
                // unchanged, or the result is ChartChanged.
                if (!Singleton<DataManager>.HasInstance
                    || !ReferenceEquals(manager, Singleton<DataManager>.Instance)
                    || !Singleton<CustomSceneManager>.HasInstance
                    || Singleton<CustomSceneManager>.Instance.CurrentScene
                           != CustomSceneManager.Scene.Main
                    || Singleton<CustomSceneManager>.Instance.state
                           != CustomSceneManager.State.None
                    || !string.Equals(generation, manager.ActiveChartGeneration, StringComparison.Ordinal)
                    || !ReferenceEquals(weaponChart, manager.GetChart<Chart.WeaponTable>("Weapon"))
                    || !ReferenceEquals(coreChart, manager.GetChart<Chart.CoreTable>("Core"))
                    || !ReferenceEquals(ringChart, manager.GetChart<Chart.RingTable>("Ring"))
                    || !ReferenceEquals(weaponRows, weaponChart == null ? null : weaponChart.rows)
                    || !ReferenceEquals(coreRows, coreChart == null ? null : coreChart.rows)
                    || !ReferenceEquals(ringRows, ringChart == null ? null : ringChart.rows))
                { error = ArenaCombatSourceError.ChartChanged; return false; }
                // Each key is re-read with the same type argument. A replaced table for any one of
                // the three keys reports IdentityChanged.
                if (!ReferenceEquals(weapon, manager.GetTable<User.EquipmentData>("WeaponData"))
                    || !ReferenceEquals(core, manager.GetTable<User.EquipmentData>("CoreData"))
                    || !ReferenceEquals(ring, manager.GetTable<User.EquipmentData>("RingData")))
                { error = ArenaCombatSourceError.IdentityChanged; return false; }
                // Only a capture that passed every check and whose builder succeeded hands out its
                // candidate.
                if (!ok) return false;
                source = candidate; return true;
            }
            catch (Exception) { source = null; error = ArenaCombatSourceError.RepairRequired; return false; }
        }
    }
}
