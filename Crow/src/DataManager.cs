/*
 * Keeps game data charts and the player's artifact stats. Charts arrive one at a time through
 * LoadedChartData, which maps the name to a table type in DeserializeChartData and hands the
 * result to ApplyLoadedChartData. That step puts the rows in order, clears the derived caches and
 * stores the table, or sends it to TextManager if it is the String chart.
 * TryPrepareChartGeneration instead checks a full set of tables at once and builds every derived
 * value into a PreparedChartGeneration, without touching instance state. Artifact data is built
 * lazily from the Artifact chart and the user's ArtifactData, then cached in artifactDatas for the
 * stat queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Cache that GetArtifactDatas fills. Each entry pairs an Artifact chart row with the user's
    /// count and level for that id. LevelupArtifact changes entries in place.
    /// </summary>
    private ArtifactItem.Data[] artifactDatas;
    /// <summary>
    /// Set to null whenever ApplyLoadedChartData adds a single chart, so indexes built from earlier
    /// tables are not reused after a new table arrives.
    /// </summary>
    private PreparedChartIndexes chartIndexes;
    private const string DungeonLockMessageKey = "Popup/Notice/Menu/Unlcok/Desc/DungeonLock";
    private Chart.CostumeTable costumeIndexSource;
    private Coroutine updateCoroutine;
    private Chart.GrowthUpgradeInfo[] growthUpgradeCacheRows;
    private int[] growthUpgradeCacheIds;
    private int[] growthUpgradeOrder;
    private int[] growthUpgradeUserSlot;
    private const float AlertCoalesceSeconds = 0.25f;
    private int combatRewardBatchDepth;
    private PendingAlert pendingAlerts;
    private Coroutine pendingAlertFlush;
    private const string EquipmentLimitCountFormat = "Equipment_Count_Limit_{0}_{1}";
    private int _equipmentComposeCount;
    private const string SkillLimitCountFormat = "Skill_Count_Limit_{0}_{1}";
    private const string GachaAdsTime = "{0}_Gacha_Ads_Time";
    private const string GachaAdsCountPerDay = "{0}_Gacha_Ads_Daily_Count";
    private const string GachaAdsCountMin = "{0}_Gacha_Ads_Reward_Count_Min";
    private const string GachaAdsCountMax = "{0}_Gacha_Ads_Reward_Count_Max";
    private const string GachaPrice = "{0}_Gacha_Price";
    private const string GachaCountMin = "{0}_Gacha_Multiple_Count_Min";
    private const string GachaCountMid = "{0}_Gacha_Multiple_Count_Mid";
    private const string GachaCountMax = "{0}_Gacha_Multiple_Count_Max";
    private Chart.CostumeSetEffectTable exclusiveSetSource;
    private Chart.LevelTable cachedLevelTable;
    private Chart.LevelInfo[] cachedLevelSourceRows;
    private Chart.LevelInfo[] cachedLevelRows;
    private double[] cachedLevelCumulativeExp;
    private const string unlockConstFormat = "Skill_Slot_Unlock_Level_{0}";
    private const float RewardBuffUiRefreshSeconds = 0.25f;
    private Coroutine rewardBuffUiRefresh;
    /// <summary>
    /// Largest Mission_Value among Access rows of the Pass chart, computed when the Pass chart is
    /// applied. passMaxCountMonser holds the same value for Monster rows.
    /// </summary>
    private int passMaxCountAccess;
    private int passMaxCountMonser;
    private bool isShowPassAccess;
    private bool isShowPassMonster;
    public LongReactiveProperty playTime;
    public LongReactiveProperty monsterKill;
    private Chart.GuideMissionInfo[] cachedGuideMissionRows;
    private Dictionary<int, Chart.GuideMissionInfo> guideMissionBySortIndex;
    private Chart.TutorialInfo[] cachedTutorialRows;
    private Dictionary<int, Chart.TutorialInfo[]> tutorialsByGuideMissionId;
    public const int LegacyGuideEndSortIndex = 97;
    private double refundSkillMTL;
    private List<CostItem.Data> refundSkillDatas;
    private const char NewSplitChar = '|';
    private const string CostumeLimitFormat = "Costume_Count_Limit_{0}_{1}";
    public Chart.CostType eventCoinDropCostType;
    [SerializeField]
    private int[] purchaseEventTestIds;
    [SerializeField]
    private Chart.ContentsSubCategory[] purchaseEventTestSubCategory;
    private Chart.CostType currentDropEventCostType;
    private Coroutine overEquipmentCheckCoroutine;
    private Coroutine completeAutoStageMoveCoroutine;
    private Coroutine gachaRateUpCoroutine;
    private const float EventDailyEventCacheSeconds = 60f;
    private Chart.EventInfoInfo eventDailyRow;
    public const int MaxSeasonEventId = 25;
    private const long EventBoundaryRetrySeconds = 30L;
    private SeasonEventSchedule eventSchedule;
    private Chart.EventInfoTable eventScheduleSource;
    private long nextEventBoundarySeconds;
    private long lastEventBoundaryCheckSeconds;
    private bool isEventBoundaryRunning;
    public static bool HotTimeEnabled;
    private Chart.HottimeInfo currentHottime;
    private Chart.GachaCatalogTable localGachaCatalogSource;
    private Chart.GachaRateTable localGachaRateSource;
    private Chart.OfflineRewardInfo currentOfflineInfo;
    private Chart.ConstInfo[] constIndexSource;
    private Dictionary<string, Chart.ConstInfo> constIndex;
    private Chart.GuideMissionInfo[] guideStatSource;
    private int guideStatGuideIdx;
    private double[] guideStatSums;
    private Chart.GuideMissionInfo[] guideMaxSortSource;
    private int guideMaxSortIndex;
    private Chart.JobStageInfo[] jobStageIndexSource;
    private Dictionary<int, Chart.JobStageInfo> jobStageByIdx;
    private Chart.JobStageInfo jobStageMaxInfo;
    private bool userDataCorruptionRepairNeedsRankSync;
    private const int RingEnhanceRepeatMissionId = 3015;
    private const int RingEnhanceGuideMissionId = 3137;

    /// <summary>
    /// Returns the cache if it already has entries; a null or empty cache is rebuilt. Entries
    /// follow the order of the Artifact chart rows. Count and level come from the user table for
    /// each row's ArtifactTable_Id.
    /// </summary>
    public ArtifactItem.Data[] GetArtifactDatas()
    {
        if (this.artifactDatas != null && this.artifactDatas.Length != 0)
            return this.artifactDatas;
        Chart.ArtifactInfo[] rows = this.GetChart<Chart.ArtifactTable>("Artifact").rows;
        User.ArtifactData table = this.GetTable<User.ArtifactData>("ArtifactData");
        // A new array replaces any earlier cache, so references held to an old array no longer see
        // level changes.
        this.artifactDatas = new ArtifactItem.Data[rows.Length];
        for (int index = 0; index < rows.Length; ++index)
        {
            this.artifactDatas[index] = new ArtifactItem.Data();
            this.artifactDatas[index].id = rows[index].ArtifactTable_Id;
            this.artifactDatas[index].count = table.GetCount(rows[index].ArtifactTable_Id);
            this.artifactDatas[index].level = table.GetLevel(rows[index].ArtifactTable_Id);
            this.artifactDatas[index].info = rows[index];
        }
        return this.artifactDatas;
    }

    /// <summary>
    /// Expects artifactDatas to be built already and to hold exactly one entry with this id.
    /// SingleOrDefault throws if several entries match. The level rises by one in the cached entry,
    /// and only then is CompleteLevelup called.
    /// </summary>
    public void LevelupArtifact(int id)
    {
        this.artifactDatas.SingleOrDefault(x => x.id == id).level += 1;
        this.CompleteLevelup();
    }

    /// <summary>
    /// Adds up GetStatValue over the artifacts whose Passive_Skill equals the requested stat.
    /// Returns 0.0 when none qualify. The cache is built first only when it is null.
    /// </summary>
    public double GetArtifactStat(Chart.Stat stat)
    {
        if (this.artifactDatas == null)
            this.GetArtifactDatas();
        double artifactStat = 0.0;
        for (int index = 0; index < this.artifactDatas.Length; ++index)
        {
            ArtifactItem.Data artifactData = this.artifactDatas[index];
            // Artifacts at level 0 are skipped, so an owned but unleveled artifact adds nothing.
            if (artifactData.level > 0 && artifactData.info.Passive_Skill == stat)
                artifactStat += artifactData.GetStatValue();
        }
        return artifactStat;
    }

    /// <summary>
    /// Groups artifacts by Passive_Skill. The first artifact of a type adds its GetCurrentStat
    /// entry, and each later one of the same type adds its GetStatValue to that entry's value.
    /// Unlike GetArtifactStat, this does not filter by level, and it needs artifactDatas built
    /// beforehand. For example, two Attack artifacts and one Hp artifact give two entries: Attack
    /// holds the first artifact's current stat plus the second's stat value.
    /// </summary>
    public List<StatAbilityList.Data> GetArtifactAllStatList()
    {
        List<StatAbilityList.Data> artifactAllStatList = new List<StatAbilityList.Data>();
        for (int i = 0; i < this.artifactDatas.Length; ++i)
        {
            if (artifactAllStatList.Exists(x => x.type == this.artifactDatas[i].info.Passive_Skill))
                artifactAllStatList.SingleOrDefault(x => x.type == this.artifactDatas[i].info.Passive_Skill).value += this.artifactDatas[i].GetStatValue();
            else
                artifactAllStatList.Add(this.artifactDatas[i].GetCurrentStat());
        }
        return artifactAllStatList;
    }

    /// <summary>
    /// Set to null each time ApplyLoadedChartData adds a chart, so a table set patched one chart at
    /// a time carries no generation id.
    /// </summary>
    public string ActiveChartGeneration { get; private set; }

    /// <summary>
    /// Skips names already in chartDatas. The String chart is never added there, so every String
    /// load is deserialized and applied again.
    /// </summary>
    public void LoadedChartData(string chartName, string rawData)
    {
        if (chartDatas.ContainsKey(chartName))
            return;

        object parsedData = DeserializeChartData(chartName, rawData);
        ApplyLoadedChartData(chartName, parsedData);
    }

    /// <summary>
    /// Maps a chart name to its table type. Unknown names return null, and ApplyLoadedChartData
    /// ignores a null result.
    /// </summary>
    public static object DeserializeChartData(string chartName, string rawData)
    {
        switch (chartName)
        {
            case "Level":
                return DeserializeChart<Chart.LevelTable>(rawData);
            case "HighStatGrow":
                return DeserializeChart<Chart.HighLevelTable>(rawData);
            case "StatGrow":
                return DeserializeChart<Chart.GrowthLevelTable>(rawData);
            case "LevelStatGrow":
                return DeserializeChart<Chart.GrowthUpgradeTable>(rawData);
            case "Treasure":
                return DeserializeChart<Chart.GrowthRuneTable>(rawData);
            case "JobPossesionGacha":
                return DeserializeChart<Chart.GrowthOptionTable>(rawData);
            case "PossesionList":
                return DeserializeChart<Chart.PossesionListTable>(rawData);
            case "String":
                return DeserializeChart<Chart.StringTable>(rawData);
            case "Coin":
                return DeserializeChart<Chart.CoinTable>(rawData);
            case "Enemy":
                return DeserializeChart<Chart.EnemyTable>(rawData);
            case "Weapon":
                return DeserializeChart<Chart.WeaponTable>(rawData);
            case "Const":
                return DeserializeChart<Chart.ConstTable>(rawData);
            case "Core":
                return DeserializeChart<Chart.CoreTable>(rawData);
            case "Skill":
                return DeserializeChart<Chart.SkillTable>(rawData);
            case "SkillPotential":
                return DeserializeChart<Chart.SkillPotentialTable>(rawData);
            case "SkillBonus":
                return DeserializeChart<Chart.SkillBonusTable>(rawData);
            case "OfflineReward":
                return DeserializeChart<Chart.OfflineRewardTable>(rawData);
            case "GachaRate":
                return DeserializeChart<Chart.GachaRateTable>(rawData);
            case "GachaCatalog":
                return DeserializeChart<Chart.GachaCatalogTable>(rawData);
            case "StringArray":
                return DeserializeChart<Chart.StringArrayTable>(rawData);
            case "SkillProduce":
                return DeserializeChart<Chart.SkillProduceTable>(rawData);
            case "SpiritStat":
                return DeserializeChart<Chart.PetTable>(rawData);
            case "Dungeon":
                return DeserializeChart<Chart.DungeonTable>(rawData);
            // All nine stage charts share the StageTable shape but are stored under their own
            // names.
            case "Stage":
            case "SkillStage":
            case "CoinStage":
            case "TreasureStage":
            case "AvatarStage":
            case "CostumeStage":
            case "IdleRankStage":
            case "DefenseStage":
            case "GateStage":
                return DeserializeChart<Chart.StageTable>(rawData);
            case "JobStage":
                return DeserializeChart<Chart.JobStageTable>(rawData);
            case "EquipmentStage":
                return DeserializeChart<Chart.EquipmentStageTable>(rawData);
            case "RewardBuff":
                return DeserializeChart<Chart.RewardBuffTable>(rawData);
            case "PassInfo":
                return DeserializeChart<Chart.PassInfoTable>(rawData);
            case "Pass":
                return DeserializeChart<Chart.PassTable>(rawData);
            case "Shop":
                return DeserializeChart<Chart.ShopTable>(rawData);
            case "Attendance":
                return DeserializeChart<Chart.AttendanceTable>(rawData);
            case "Avatar":
                return DeserializeChart<Chart.AvatarTable>(rawData);
            case "Mission":
                return DeserializeChart<Chart.MissionTable>(rawData);
            case "Tutorial":
                return DeserializeChart<Chart.TutorialTable>(rawData);
            case "GuideMission":
                return DeserializeChart<Chart.GuideMissionTable>(rawData);
            case "Coupon":
                return DeserializeChart<Chart.CouponTable>(rawData);
            case "ForbiddenWord":
                return DeserializeChart<Chart.ForbiddenWordTable>(rawData);
            case "HotTime":
                return DeserializeChart<Chart.HottimeTable>(rawData);
            case "ContentsLock":
                return DeserializeChart<Chart.ContentsLockTable>(rawData);
            case "Ring":
                return DeserializeChart<Chart.RingTable>(rawData);
            case "CostumeBonus":
                return DeserializeChart<Chart.CostumeBonusTable>(rawData);
            case "Costume":
                return DeserializeChart<Chart.CostumeTable>(rawData);
            case "CostumeCombine":
                return DeserializeChart<Chart.CostumeCombineTable>(rawData);
            case "NewAttendance":
                return DeserializeChart<Chart.NewAttendanceTable>(rawData);
            case "RandomBox":
                return DeserializeChart<Chart.RandomBoxTable>(rawData);
            case "EventInfo":
                return DeserializeChart<Chart.EventInfoTable>(rawData);
            case "EventMission":
                return DeserializeChart<Chart.EventMissionTable>(rawData);
            case "EventReward":
                return DeserializeChart<Chart.EventRewardTable>(rawData);
            case "EventShop":
                return DeserializeChart<Chart.EventShopTable>(rawData);
            case "EventAttendance":
                return DeserializeChart<Chart.EventAttendanceTable>(rawData);
            case "EventShopList":
                return DeserializeChart<Chart.EventPurchaseTable>(rawData);
            case "SetEffect":
                return DeserializeChart<Chart.CostumeSetEffectTable>(rawData);
            case "SurpriseBox":
                return DeserializeChart<Chart.SurpriseBoxTable>(rawData);
            case "TimeZone":
                return DeserializeChart<Chart.TimeZoneTable>(rawData);
            case "NewMission":
                return DeserializeChart<Chart.NewMissionTable>(rawData);
            case "NewMissionBonus":
                return DeserializeChart<Chart.NewMissionBonusTable>(rawData);
            case "Artifact":
                return DeserializeChart<Chart.ArtifactTable>(rawData);
            case "EventMinigame":
                return DeserializeChart<Chart.EventMinigameTable>(rawData);
            case "RaidKnightStage":
                return DeserializeChart<Chart.RaidStageTable>(rawData);
            case "RaidKnightInfo":
                return DeserializeChart<Chart.RaidTimeTable>(rawData);
            case "KnightPartsPoten":
                return DeserializeChart<Chart.KnightPartsPotenTable>(rawData);
            case "KnightParts":
                return DeserializeChart<Chart.KnightPartsTable>(rawData);
            default:
                return null;
        }
    }

    /// <summary>
    /// Ignores null data and names already stored. The order matters: rows are first checked and
    /// put in order (failure throws), then the derived caches and the generation id are cleared,
    /// then the event schedule and stats are invalidated, and only then is the table stored.
    /// </summary>
    public void ApplyLoadedChartData(string chartName, object chartData)
    {
        if (chartData == null || chartDatas.ContainsKey(chartName))
            return;
        // Row ordering may replace the table's rows array, so it runs before storing; every later
        // reader then sees ordered rows.
        if (!TryNormalizeChartRowOrder(chartName, chartData, out string progressOrderError))
            throw new InvalidOperationException("Invalid chart progression rows: " + progressOrderError);
        chartIndexes = null;
        ActiveChartGeneration = null;
        if (chartName == "EventInfo")
            InvalidateEventSchedule();
        // Stats are invalidated only when a StatusManager instance already exists.
        if (Singleton<StatusManager>.HasInstance)
            Singleton<StatusManager>.Instance.InvalidateStats();
        // The String chart goes to TextManager and is not put in chartDatas.
        if (chartName == "String")
        {
            Singleton<TextManager>.Instance.SetText((Chart.StringTable)chartData);
        }
        else
        {
            chartDatas.Add(chartName, chartData);
            if (chartName == "Level")
            {
                InvalidateLevelProgressCache();
            }
            else if (chartName == "Const")
            {
                // The limit is read from the Const chart just stored and cast to int, which drops
                // any fraction.
                Singleton<BackendManager>.Instance.transactionTableLimitCount = (int)GetConstValue("TransactionTableLimitCount");
            }
            else
            {
                // Level and Const are handled above; of the other charts, only Pass needs further
                // work.
                if (!(chartName == "Pass"))
                    return;
                Chart.PassInfo[] rows = ((Chart.PassTable)chartData).rows;
                // Max throws when there are no rows of the chosen type, so the Pass chart must
                // contain both Access and Monster rows. TryPrepareChartGeneration checks this
                // before computing the same maxima.
                passMaxCountAccess = rows.Where(x => x.Pass_Type == Chart.PassType.Access).Max(x => x.Mission_Value);
                passMaxCountMonser = rows.Where(x => x.Pass_Type == Chart.PassType.Monster).Max(x => x.Mission_Value);
            }
        }
    }

    /// <summary>
    /// Checks and derives everything for a full chart set, and stops at the first problem with a
    /// message in error. Success yields a PreparedChartGeneration holding the adopted tables, the
    /// strings, the transaction limit, the pass maxima, the ordered level rows with cumulative
    /// experience, and the unique indexes.
    /// </summary>
    public static bool TryPrepareChartGeneration(IReadOnlyDictionary<string, object> tables, string generation, out PreparedChartGeneration prepared, out string error)
    {
        prepared = null;
        error = null;
        // The count check plus the per-name lookup below mean that the dictionary must hold
        // exactly the required names.
        if (tables == null || tables.Count != ChartBinaryCodec.TableNames.Count || string.IsNullOrEmpty(generation))
        {
            error = "chart generation table count or id is invalid";
            return false;
        }

        // Capacity is one less than the table count because the String table is kept out of
        // adopted. Keys compare ordinally.
        var adopted = new Dictionary<string, object>(ChartBinaryCodec.TableNames.Count - 1, StringComparer.Ordinal);
        for (int i = 0; i < ChartBinaryCodec.TableNames.Count; i++)
        {
            string name = ChartBinaryCodec.TableNames[i];
            if (!tables.TryGetValue(name, out object data) || data == null)
            {
                error = "missing required chart table: " + name;
                return false;
            }
            // Ordering replaces rows on the caller's table objects. Tables already processed keep
            // their new order even if a later check fails.
            if (!TryNormalizeChartRowOrder(name, data, out string orderError))
            {
                error = orderError;
                return false;
            }
            // String is handed over separately, as strings, rather than through adopted.
            if (name != "String")
                adopted.Add(name, data);
        }

        // The loop only checked for non-null values; these casts check the type, and also that the
        // rows arrays exist.
        if (!(tables["String"] is Chart.StringTable strings) || strings.rows == null)
        {
            error = "String table is invalid";
            return false;
        }
        if (!(tables["Const"] is Chart.ConstTable constTable) || constTable.rows == null)
        {
            error = "Const table is invalid";
            return false;
        }
        if (!(tables["Pass"] is Chart.PassTable passTable) || passTable.rows == null)
        {
            error = "Pass table is invalid";
            return false;
        }
        if (!(tables["Level"] is Chart.LevelTable levelTable) || levelTable.rows == null)
        {
            error = "Level table is invalid";
            return false;
        }
        // The as casts give null for a table of the wrong type; the gacha check decides how that
        // case is reported.
        if (!TryValidateGachaCatalog(
                tables["GachaCatalog"] as Chart.GachaCatalogTable,
                tables["GachaRate"] as Chart.GachaRateTable,
                out error))
        {
            return false;
        }

        // The TransactionTableLimitCount row may be absent, in which case the limit is 0.0, but it
        // may not appear twice.
        Chart.ConstInfo[] transactionLimits = constTable.rows.Where(row => row != null && row.Const_Name == "TransactionTableLimitCount").ToArray();
        double parsedTransactionLimit = transactionLimits.Length == 0 ? 0.0 : transactionLimits[0].Value;
        // The range check keeps the int cast at the end from overflowing. The cast still
        // truncates, so 12.7 becomes 12.
        if (transactionLimits.Length > 1 || double.IsNaN(parsedTransactionLimit) || double.IsInfinity(parsedTransactionLimit) || parsedTransactionLimit < int.MinValue || parsedTransactionLimit > int.MaxValue)
        {
            error = "Const.TransactionTableLimitCount is duplicate or out of range";
            return false;
        }

        Chart.PassInfo[] accessPasses = passTable.rows.Where(row => row != null && row.Pass_Type == Chart.PassType.Access).ToArray();
        Chart.PassInfo[] monsterPasses = passTable.rows.Where(row => row != null && row.Pass_Type == Chart.PassType.Monster).ToArray();
        // Both row types are needed because Max over an empty set throws when the maxima are
        // computed for the prepared result.
        if (accessPasses.Length == 0 || monsterPasses.Length == 0)
        {
            error = "Pass table must contain Access and Monster rows";
            return false;
        }

        // Levels are sorted by LevelTable_Id. Comparing lengths detects null rows, because the
        // filter drops them.
        Chart.LevelInfo[] orderedLevels = levelTable.rows.Where(row => row != null).OrderBy(row => row.LevelTable_Id).ToArray();
        if (orderedLevels.Length != levelTable.rows.Length)
        {
            error = "Level table contains null rows";
            return false;
        }
        // cumulativeExp[0] stays 0, and entry i sums the Exp of sorted rows 1 through i, so the
        // first row's Exp is never counted. With Exp values 5, 10 and 20, the array is [0, 10,
        // 30].
        double[] cumulativeExp = new double[orderedLevels.Length];
        double runningTotal = 0.0;
        for (int i = 1; i < orderedLevels.Length; i++)
        {
            runningTotal += orderedLevels[i].Exp;
            cumulativeExp[i] = runningTotal;
        }

        // Each table indexed below must have its expected type; a single message covers any
        // mismatch.
        if (!(tables["Stage"] is Chart.StageTable stageTable)
            || !(tables["Shop"] is Chart.ShopTable shopTable)
            || !(tables["OfflineReward"] is Chart.OfflineRewardTable offlineTable)
            || !(tables["RewardBuff"] is Chart.RewardBuffTable rewardBuffTable)
            || !(tables["Skill"] is Chart.SkillTable skillTable)
            || !(tables["PassInfo"] is Chart.PassInfoTable passInfoTable)
            || !(tables["Weapon"] is Chart.WeaponTable weaponTable)
            || !(tables["Core"] is Chart.CoreTable coreTable)
            || !(tables["Ring"] is Chart.RingTable ringTable))
        {
            error = "indexed chart table type is invalid";
            return false;
        }

        // The || chain stops at the first index that fails, leaving that index's message in error.
        // Shop is indexed twice, by id and by event-link code, and only the event-link index gets
        // the extra key != 0 predicate.
        var indexes = new PreparedChartIndexes();
        if (!TryBuildUniqueIndex(stageTable.rows, row => row.Idx, "Stage.Idx", out indexes.StageById, out error) ||
            !TryBuildUniqueIndex(shopTable.rows, row => row.ShopTable_ID, "Shop.ShopTable_ID", out indexes.ShopById, out error) ||
            !TryBuildUniqueIndex(shopTable.rows, row => row.Event_Link_StorePurchaseCode, "Shop.Event_Link_StorePurchaseCode", out indexes.ShopByEventLinkId, out error, key => key != 0) ||
            !TryBuildUniqueIndex(offlineTable.rows, row => row.OfflineRewardTable_ID, "Offline.OfflineRewardTable_ID", out indexes.OfflineById, out error) ||
            !TryBuildUniqueIndex(rewardBuffTable.rows, row => row.RewardBufftable_Id, "RewardBuff.RewardBufftable_Id", out indexes.RewardBuffById, out error) ||
            !TryBuildUniqueIndex(skillTable.rows, row => (row.Skill_Id, row.Limit), "Skill.(Skill_Id,Limit)", out indexes.SkillByIdAndLimit, out error) ||
            !TryBuildUniqueIndex(passInfoTable.rows, row => (row.Pass_Type, row.Category), "PassInfo.(Pass_Type,Category)", out indexes.PassInfoByTypeAndCategory, out error) ||
            !TryBuildUniqueIndex(weaponTable.rows, row => (row.WeaponTable_Id, row.Limit), "Weapon.(Id,Limit)", out indexes.WeaponByIdAndLimit, out error) ||
            !TryBuildUniqueIndex(coreTable.rows, row => (row.CoreTable_Id, row.Limit), "Core.(Id,Limit)", out indexes.CoreByIdAndLimit, out error) ||
            !TryBuildUniqueIndex(ringTable.rows, row => (row.RingTable_Id, row.Limit), "Ring.(Id,Limit)", out indexes.RingByIdAndLimit, out error))
        {
            return false;
        }

        // Both the original Level rows and the sorted copy are kept, along with the Level table
        // itself.
        prepared = new PreparedChartGeneration(generation, adopted, strings, (int)parsedTransactionLimit, accessPasses.Max(row => row.Mission_Value), monsterPasses.Max(row => row.Mission_Value), levelTable, levelTable.rows, orderedLevels, cumulativeExp, indexes);
        return true;
    }

    /// <summary>
    /// 데이터 테이블의 진행 순서가 반드시 보장되어야 하므로,
    /// 로컬 정렬 검증을 수행.
    /// </summary>
    public static bool TryNormalizeChartRowOrder(string chartName, object chartData, out string error)
    {
        error = null;

        // Only six chart names are put in order here. Each has its rows ordered by id and then by
        // step, and the array is swapped back onto the same table object. Weapon, Core, Ring and
        // Skill pass 0 as the numeric argument; SkillPotential and Avatar pass 1.
        switch (chartName)
        {
            case "Weapon":
                // A table of the wrong type is reported as a failure rather than passed through.
                // ApplyLoadedChartData turns that failure into an InvalidOperationException.
                if (!(chartData is Chart.WeaponTable table))
                    return FailChartRowOrder("Weapon table type is invalid", out error);
                if (!TryOrderProgressionRows(table.rows, row => row.WeaponTable_Id, row => row.Limit, 0, "Weapon.(Id,Limit)", out Chart.WeaponInfo[] orderedRows, out error))
                    return false;
                // The rows are replaced on the table object itself, so anyone holding this table
                // sees the new order.
                table.rows = orderedRows;
                return true;
            case "Core":
                if (!(chartData is Chart.CoreTable coreTable))
                    return FailChartRowOrder("Core table type is invalid", out error);
                if (!TryOrderProgressionRows(coreTable.rows, row => row.CoreTable_Id, row => row.Limit, 0, "Core.(Id,Limit)", out Chart.CoreInfo[] coreRows, out error))
                    return false;
                coreTable.rows = coreRows;
                return true;
            case "Ring":
                if (!(chartData is Chart.RingTable ringTable))
                    return FailChartRowOrder("Ring table type is invalid", out error);
                if (!TryOrderProgressionRows(ringTable.rows, row => row.RingTable_Id, row => row.Limit, 0, "Ring.(Id,Limit)", out Chart.RingInfo[] ringRows, out error))
                    return false;
                ringTable.rows = ringRows;
                return true;
            case "Skill":
                if (!(chartData is Chart.SkillTable skillTable))
                    return FailChartRowOrder("Skill table type is invalid", out error);
                if (!TryOrderProgressionRows(skillTable.rows, row => row.Skill_Id, row => row.Limit, 0, "Skill.(Skill_Id,Limit)", out Chart.SkillInfo[] skillRows, out error))
                    return false;
                skillTable.rows = skillRows;
                return true;
            case "SkillPotential":
                if (!(chartData is Chart.SkillPotentialTable potentialTable))
                    return FailChartRowOrder("SkillPotential table type is invalid", out error);
                if (!TryOrderProgressionRows(potentialTable.rows, row => row.Skill_Id, row => row.Potential_Step, 1, "SkillPotential.(Skill_Id,Potential_Step)", out Chart.SkillPotentialInfo[] potentialRows, out error))
                    return false;
                potentialTable.rows = potentialRows;
                return true;
            case "Avatar":
                if (!(chartData is Chart.AvatarTable avatarTable))
                    return FailChartRowOrder("Avatar table type is invalid", out error);
                if (!TryOrderProgressionRows(avatarTable.rows, row => row.AvatarTable_Id, row => row.Upgrade_Step, 1, "Avatar.(Id,Upgrade_Step)", out Chart.AvatarInfo[] avatarRows, out error))
                    return false;
                avatarTable.rows = avatarRows;
                return true;
            // Charts without id and step keys are accepted as they are.
            default:
                return true;
        }
    }
}
