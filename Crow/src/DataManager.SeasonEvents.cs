/*
 * Decides whether season events and their tabs are shown by combining chart lock rows (the main
 * Event row, a per-event theme row and a per-tab row) with schedule windows and an app-review
 * preview event id. It then picks the season event for the HUD and the switch target from the
 * schedule. For one review preview event it also picks the pass product for display and checkout.
 * Several lookups over chart rows are cached, and each cache is rebuilt whenever the rows array
 * instance it was built from changes. The file ends with one-time user-data repairs and a ring
 * catch-up, each of which saves the tables it touched.
 */
using System.Collections.Generic;
using UnityEngine;
using static Chart;
using System;
using System.Linq;
using System.Security.Cryptography;
using Firebase.Analytics;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Missing means there is no lock info at all. A Lock_Type row is Locked whether or not
    /// PopupManager exists. When PopupManager is absent or its isContentsLock is off, any other row
    /// counts as Open without checking unlock conditions; otherwise IsContentsUnlocked decides.
    /// </summary>
    SeasonEventGatePolicy.LockRow GetSeasonLockRow(Chart.ContentsCategory category, Chart.ContentsSubCategory sub)
    {
        var lockInfo = GetContentsLockInfo(category, sub);
        if (lockInfo == null)
            return SeasonEventGatePolicy.LockRow.Missing;

        if (lockInfo.Lock_Type)
            return SeasonEventGatePolicy.LockRow.Locked;

        if (!Singleton<PopupManager>.HasInstance || !Singleton<PopupManager>.Instance.isContentsLock)
            return SeasonEventGatePolicy.LockRow.Open;

        if (!IsContentsUnlocked(lockInfo))
            return SeasonEventGatePolicy.LockRow.Locked;

        return SeasonEventGatePolicy.LockRow.Open;
    }

    /// <summary>
    /// The theme sub-category is looked up by the event's name, not its id. A name with no mapped
    /// theme gives Missing, and IsThemeOpen or IsOpen then decides what Missing means.
    /// </summary>
    SeasonEventGatePolicy.LockRow GetSeasonThemeRow(int eventId)
    {
        if (!SeasonEventGatePolicy.TryGetThemeSubCategory(GetEventName(eventId), out var themeSub))
            return SeasonEventGatePolicy.LockRow.Missing;

        return GetSeasonLockRow(Chart.ContentsCategory.Event, themeSub);
    }

    public bool IsSeasonEventUnlocked(int eventId)
    {
        // Ids of zero or less are rejected before any chart or popup lookup.
        if (eventId <= 0)
            return false;

        return SeasonEventGatePolicy.IsThemeOpen(
            GetSeasonLockRow(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.Main),
            GetSeasonThemeRow(eventId));
    }

    public bool IsSeasonEventTabUnlocked(int eventId, Chart.EventType type)
    {
        if (eventId <= 0)
            return false;

        // The tab row is read under the event's own category from GetEventCategory, not under
        // Event. An event type with no mapped tab sub-category leaves the row Missing, and it is
        // still passed to IsOpen.
        var tabRow = SeasonEventGatePolicy.LockRow.Missing;
        if (SeasonEventGatePolicy.TryGetTabSubCategory(type, out var tabSub))
            tabRow = GetSeasonLockRow(GetEventCategory(eventId), tabSub);

        return SeasonEventGatePolicy.IsOpen(
            GetSeasonLockRow(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.Main),
            GetSeasonThemeRow(eventId),
            tabRow);
    }

    public bool IsSeasonEventTabOpen(int eventId, Chart.EventType type)
    {
        // The && short-circuits, so lock rows are only read when the event date check passes.
        return IsEventDate(eventId, type) && IsSeasonEventTabUnlocked(eventId, type);
    }

    public bool IsSeasonEventAccessible(int eventId)
    {
        // An event is accessible when its theme is unlocked and at least one tab in
        // SeasonTabEventTypes is visible. Visibility includes review preview, so the preview event
        // can be accessible outside its real dates.
        if (eventId <= 0 || !IsSeasonEventUnlocked(eventId))
            return false;

        for (int i = 0; i < SeasonTabEventTypes.Length; i++)
        {
            if (IsSeasonEventTabVisible(eventId, SeasonTabEventTypes[i]))
                return true;
        }
        return false;
    }

    public int GetHudSeasonEventId()
    {
        // A nonzero preview id wins over the schedule, but only while it is accessible. Otherwise
        // the schedule's featured and tail events at ACManager's UTC time are resolved, with
        // IsSeasonEventAccessible as the filter.
        int previewEventId = AppReviewMode.SeasonPreviewEventId;
        if (previewEventId != 0 && IsSeasonEventAccessible(previewEventId))
            return previewEventId;

        var schedule = EventSchedule;
        DateTime now = Singleton<ACManager>.Instance.dateTimeUtc;
        return SeasonEventSwitch.ResolveHudEvent(schedule.Featured(now), schedule.TailEvents(now), IsSeasonEventAccessible);
    }

    public int GetSeasonEventSwitchTarget(int currentEventId)
    {
        int previewEventId = AppReviewMode.SeasonPreviewEventId;
        // The preview id is returned only when it differs from the current event. Switching while
        // on the preview therefore falls through to the schedule instead of returning the same id.
        if (previewEventId != 0 && currentEventId != previewEventId && IsSeasonEventAccessible(previewEventId))
            return previewEventId;

        var schedule = EventSchedule;
        DateTime now = Singleton<ACManager>.Instance.dateTimeUtc;
        return SeasonEventSwitch.ResolveSwitchTarget(currentEventId, schedule.Featured(now), schedule.TailEvents(now), IsSeasonEventAccessible);
    }

    public SeasonEventTabChooser.Choice ChooseSeasonEventTab(int eventId)
    {
        // Tab choice and tab-open checks both use the same per-type visibility predicate, so a
        // popup tab opens only when its event type is visible.
        return SeasonEventTabChooser.Choose(type => IsSeasonEventTabVisible(eventId, type));
    }

    public bool IsSeasonEventPopupTabOpen(int eventId, int tab)
    {
        return SeasonEventTabChooser.IsTabOpen(tab, type => IsSeasonEventTabVisible(eventId, type));
    }

    public bool IsSeasonEventReviewPreview(int eventId, Chart.EventType type)
    {
        // True only for the preview event, for a type other than CoinDrop, that has a schedule
        // window for that type which is not open at the current UTC time.
        return eventId > 0
            && eventId == AppReviewMode.SeasonPreviewEventId
            && type != Chart.EventType.CoinDrop
            && EventSchedule.HasWindow(eventId, type)
            && !EventSchedule.IsOpen(eventId, type, Singleton<ACManager>.Instance.dateTimeUtc);
    }

    public bool IsSeasonEventWindowVisible(int eventId, Chart.EventType type)
    {
        return IsEventDate(eventId, type) || IsSeasonEventReviewPreview(eventId, type);
    }

    public bool IsSeasonEventTabVisible(int eventId, Chart.EventType type)
    {
        return IsSeasonEventWindowVisible(eventId, type) && IsSeasonEventTabUnlocked(eventId, type);
    }

    public Chart.ShopInfo GetSeasonPassShopInfoForDisplay(int eventId)
    {
        // The normal shop info comes first. The fallback runs only when it is null and the Reward
        // window is in review preview.
        var shopInfo = GetSeasonPassShopInfo(eventId);
        if (shopInfo != null || !IsSeasonEventReviewPreview(eventId, Chart.EventType.Reward))
            return shopInfo;

        var eventRows = this.GetChart<Chart.EventInfoTable>("EventInfo")?.rows;
        if (eventRows == null)
            return null;

        var rewardRows = eventRows
            .Where(row => row != null && row.Event_Id == eventId && row.Type == Chart.EventType.Reward)
            .ToArray();
        // Exactly one Reward row must exist for the event. With zero rows, or with duplicates such
        // as two Reward rows for the same id, no product is chosen and null is returned.
        if (rewardRows.Length != 1)
            return null;

        return ResolveSeasonPassProduct(rewardRows[0].ShopTable_Id);
    }

    static bool IsChristmasReviewCheckout(int eventId)
    {
        // The review checkout path applies only when event 9 is also the current preview event id.
        return eventId == 9 && eventId == AppReviewMode.SeasonPreviewEventId;
    }

    static bool IsChristmasReviewProductId(int shopTableId)
    {
        // Ids 5022, 5032, 5042 and 5051 are accepted; any other id is rejected.
        switch (shopTableId)
        {
            case 5022:
            case 5032:
            case 5042:
                return true;
        }
        return shopTableId == 5051;
    }

    public bool CanReviewPurchaseChristmasProduct(int eventId, Chart.ShopInfo product, Chart.EventType window)
    {
        // The product must be cash-priced and on the accepted id list, the event's main and theme
        // rows must be open, and the event must have a schedule window of the given type, whether
        // or not it is open now.
        return IsChristmasReviewCheckout(eventId)
            && product != null
            && product.Price_Type == Chart.ShopPriceType.Cash
            && IsChristmasReviewProductId(product.ShopTable_ID)
            && IsSeasonEventUnlocked(eventId)
            && EventSchedule.HasWindow(eventId, window);
    }

    public Chart.ShopInfo GetSeasonPassShopInfoForPurchase(int eventId)
    {
        // Every event other than the review checkout event uses the normal pass lookup.
        if (!IsChristmasReviewCheckout(eventId))
            return GetSeasonPassShopInfo(eventId);

        var product = GetChristmasReviewPassProduct(eventId);
        var shopData = this.GetTable<User.ShopData>("ShopData");
        // Null is returned when there is no eligible product, no purchase data, a limit of zero or
        // less, or the limit has been reached. For example, with a limit of 1 and one recorded buy
        // for this event, the count 1 >= 1 gives null.
        if (product == null
            || shopData?.purchasedDatas == null
            || product.Purchase_Limit_Count <= 0
            || shopData.GetPurchaseBuyCount(product, eventId) >= product.Purchase_Limit_Count)
            return null;

        return product;
    }

    Chart.ShopInfo GetChristmasReviewPassProduct(int eventId)
    {
        if (!IsChristmasReviewCheckout(eventId))
            return null;

        var product = GetSeasonPassShopInfoForDisplay(eventId);
        // The null check inside CanReviewPurchaseChristmasProduct runs before product.ShopTable_ID
        // is read, because || short-circuits. Only 5051 passes, and the Reward tab row must also
        // be open.
        if (!CanReviewPurchaseChristmasProduct(eventId, product, Chart.EventType.Reward)
            || product.ShopTable_ID != 5051
            || !IsSeasonEventTabUnlocked(eventId, Chart.EventType.Reward))
            return null;

        return product;
    }

    Chart.ShopInfo ResolveSeasonPassProduct(int shopTableId)
    {
        // Take(2) is enough to tell one match from duplicates without scanning the rest of the
        // table. A missing chart, no match or two matches all give null.
        var matches = this.GetChart<Chart.ShopTable>("Shop")?.rows?
            .Where(row => row != null && row.ShopTable_ID == shopTableId)
            .Take(2)
            .ToArray();
        if (matches == null || matches.Length != 1)
            return null;

        return matches[0];
    }

    public static string GetSeasonEventReviewLabel()
    {
        // Any locale not listed falls back to the English label.
        switch (Singleton<TextManager>.Instance.locale)
        {
            case Locale.KOR:
                return "리뷰 미리보기";
            case Locale.JP:
                return "レビュー用プレビュー";
            case Locale.TW:
                return "審查預覽";
            case Locale.PT:
                return "Prévia de revisão";
            default:
                return "Review preview";
        }
    }

    /// <summary>
    /// Each growth finder reads its chart's rows and looks up the row whose Passive_Skill matches
    /// the stat, through a per-table lookup object.
    /// </summary>
    Chart.GrowthLevelInfo FindGrowthLevelRow(Chart.Stat stat)
    {
        var rows = ((Chart.GrowthLevelTable)chartDatas["StatGrow"]).rows;
        return growthLevelRowByStat.Get(rows, stat, row => row.Passive_Skill);
    }

    Chart.HighLevelInfo FindHighLevelRow(Chart.Stat stat)
    {
        var rows = ((Chart.HighLevelTable)chartDatas["HighStatGrow"]).rows;
        return highLevelRowByStat.Get(rows, stat, row => row.Passive_Skill);
    }

    Chart.GrowthUpgradeInfo FindGrowthUpgradeRow(Chart.Stat stat)
    {
        var rows = ((Chart.GrowthUpgradeTable)chartDatas["LevelStatGrow"]).rows;
        return growthUpgradeRowByStat.Get(rows, stat, row => row.Passive_Skill);
    }

    Chart.GrowthRuneInfo FindGrowthRuneRow(Chart.Stat stat)
    {
        var rows = ((Chart.GrowthRuneTable)chartDatas["Treasure"]).rows;
        return growthRuneRowByStat.Get(rows, stat, row => row.Passive_Skill);
    }

    public Chart.PossesionListInfo GetPossesionInfo(Chart.Stat stat)
    {
        var rows = ((Chart.PossesionListTable)chartDatas["PossesionList"]).rows;
        // Possession rows are matched on their PossesionList field rather than on Passive_Skill.
        return possesionRowByStat.Get(rows, stat, row => row.PossesionList);
    }

    public double GetConstValue(string key)
    {
        var rows = ((Chart.ConstTable)chartDatas["Const"]).rows;
        // A null key cannot be a dictionary key, so it falls back to a linear scan that finds the
        // first row with a null Const_Name.
        if (key == null)
            return FindConstValueLinear(rows, null);

        if (rows != constIndexSource)
            BuildConstIndex(rows);

        // A missing key returns 0, which looks the same as a constant stored as 0.
        if (!constIndex.TryGetValue(key, out var info))
            return 0d;

        return info.Value;
    }

    void BuildConstIndex(Chart.ConstInfo[] rows)
    {
        var index = new Dictionary<string, Chart.ConstInfo>(rows.Length, StringComparer.Ordinal);
        for (int i = 0; i < rows.Length; i++)
        {
            string name = rows[i].Const_Name;
            // Null names are skipped, and on duplicate names the first row wins, which matches the
            // first-match rule of the linear scan. Comparison is ordinal, so it is case-sensitive.
            if (name != null && !index.ContainsKey(name))
                index.Add(name, rows[i]);
        }
        // Index and source are assigned together, after the full build, so a later call only
        // reuses an index that was completed for that exact array.
        constIndex = index;
        constIndexSource = rows;
    }

    static double FindConstValueLinear(Chart.ConstInfo[] rows, string key)
    {
        for (int i = 0; i < rows.Length; i++)
        {
            if (rows[i].Const_Name == key)
                return rows[i].Value;
        }
        return 0d;
    }

    public double GetGuideRewardStat(int guideIdx, Chart.Stat stat)
    {
        var rows = this.GetChart<Chart.GuideMissionTable>("GuideMission").rows;
        if (rows != guideStatSource || guideIdx != guideStatGuideIdx)
        {
            // Reward_Value is summed per Reward_Stat over rows whose Sort_Index is strictly below
            // guideIdx, into 78 slots. For example, guideIdx 3 counts the rows sorted 1 and 2. The
            // sums are cached per rows array and guideIdx, and recomputed when either changes.
            var sums = new double[78];
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i].Sort_Index < guideIdx)
                {
                    int statIndex = (int)rows[i].Reward_Stat;
                    if (statIndex >= 0 && statIndex < sums.Length)
                        sums[statIndex] += rows[i].Reward_Value;
                }
            }
            guideStatSums = sums;
            guideStatGuideIdx = guideIdx;
            guideStatSource = rows;
        }

        int index = (int)stat;
        // Stats outside the 78 slots return 0. Rows with such stats were also left out of the
        // sums.
        if (index < 0 || index >= guideStatSums.Length)
            return 0d;

        return guideStatSums[index];
    }

    public int GetMaxGuideSortIndex()
    {
        var rows = ((Chart.GuideMissionTable)chartDatas["GuideMission"]).rows;
        if (rows != guideMaxSortSource)
        {
            // Max throws on an empty sequence, so an empty GuideMission table fails here. The
            // result is cached until the rows array changes.
            guideMaxSortIndex = rows.Select(x => x.Sort_Index).Max();
            guideMaxSortSource = rows;
        }
        return guideMaxSortIndex;
    }

    Chart.JobStageInfo FindJobStageRowOrMax(Chart.JobStageInfo[] rows, int idx)
    {
        if (rows != jobStageIndexSource)
        {
            var byIdx = new Dictionary<int, Chart.JobStageInfo>(rows.Length);
            Chart.JobStageInfo maxInfo = null;
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                // When Idx values repeat, the indexer keeps the last row, while the strict > keeps
                // the first row among those with the highest Idx.
                byIdx[row.Idx] = row;
                if (maxInfo == null || row.Idx > maxInfo.Idx)
                    maxInfo = row;
            }
            jobStageByIdx = byIdx;
            jobStageMaxInfo = maxInfo;
            jobStageIndexSource = rows;
        }

        // An unknown idx returns the highest-Idx row. With an empty table both lookups give null.
        if (!jobStageByIdx.TryGetValue(idx, out var info))
            return jobStageMaxInfo;

        return info;
    }

    public UserDataCorruptionRepairResult RepairClearlyCorruptedUserData()
    {
        var result = UserDataCorruptionRepair.Repair(
            this.GetTable<User.GrowthLevelData>("GrwothData"),
            this.GetTable<User.GrowthUpgradeData>("GrowthLevelData"),
            this.GetTable<User.GrowthHighData>("GrowthHighData"),
            this.GetTable<User.GrowthRuneData>("TreasureData"),
            this.GetTable<User.AvatarData>("AvatarData"),
            this.GetTable<User.MissionData>("MissionData"));
        // The flag is overwritten on every repair, so a repair that resets nothing clears a sync
        // request that was still pending.
        userDataCorruptionRepairNeedsRankSync = result.ResetValueCount > 0;
        if (result.ResetValueCount > 0)
            StatusManager.InvalidateIfPresent();
        return result;
    }

    public bool ConsumeUserDataCorruptionRepairRankSync()
    {
        // Read-and-clear means the rank sync is acted on at most once per repair.
        bool needsSync = userDataCorruptionRepairNeedsRankSync;
        userDataCorruptionRepairNeedsRankSync = false;
        return needsSync;
    }

    public void ResetUserDataCorruptionRepairState()
    {
        userDataCorruptionRepairNeedsRankSync = false;
    }

    public int ResetContaminatedRankingDerivedState()
    {
        var playerData = this.GetTable<User.PlayerData>("PlayerData");
        var rankData = this.GetTable<User.RankData>("RankData");
        var stageData = this.GetTable<User.StageData>("StageData");
        // Every table that exists is saved, even when resetCount is 0.
        int resetCount = UserDataCorruptionRepair.ResetDerivedRankingState(playerData, rankData, stageData);
        if (playerData != null)
            playerData.SaveData(false, true);
        if (rankData != null)
            rankData.SaveData(false, true);
        if (stageData != null)
            stageData.SaveData(false, true);
        return resetCount;
    }

    public void ApplyRingEnhanceCatchUp()
    {
        // Already-granted players and missing mission data end here without changes.
        if (!userDatas.TryGetValue("MissionData", out var missionDataBase)
            || !(missionDataBase is User.MissionData missionData)
            || missionData.RingEnhanceCatchUpGranted)
            return;

        // Missing ring data returns before the granted flag is set, so the catch-up runs again on
        // a later call.
        if (!userDatas.TryGetValue("RingData", out var ringDataBase)
            || !(ringDataBase is User.EquipmentData ringData))
            return;

        // Only levels above 1 count, as level-ups. For example, ring levels [1, 3, 5] give 0 + 2 +
        // 4 = 6.
        double levelUps = 0d;
        if (ringData.Level != null)
        {
            for (int i = 0; i < ringData.Level.Length; i++)
            {
                if (ringData.Level[i] > 1)
                    levelUps += ringData.Level[i] - 1;
            }
        }

        if (levelUps > 0d)
        {
            var missionTable = this.GetChart<Chart.MissionTable>("Mission");
            var repeatMission = missionTable?.rows.FirstOrDefault(x => x.MissionTable_Id == RingEnhanceRepeatMissionId);
            int repeatSlot = missionData.Id != null
                ? Array.IndexOf(missionData.Id, RingEnhanceRepeatMissionId)
                : -1;
            // The repeat mission count is raised to at least levelUps and is never lowered.
            if (repeatMission != null && repeatSlot >= 0 && missionData.Count != null && repeatSlot < missionData.Count.Length)
                missionData.Count[repeatSlot] = Math.Max(missionData.Count[repeatSlot], levelUps);

            var guideMissionTable = this.GetChart<Chart.GuideMissionTable>("GuideMission");
            var ringGuideMission = guideMissionTable?.rows.FirstOrDefault(x => x.GuideMission_Id == RingEnhanceGuideMissionId);
            // The guide mission is credited only if the player has not yet passed its Sort_Index.
            // Sort_Index is 1-based, so its slot is Sort_Index - 1.
            if (ringGuideMission != null
                && missionData.GuideIdx <= ringGuideMission.Sort_Index
                && missionData.GuideCount != null
                && ringGuideMission.Sort_Index - 1 < missionData.GuideCount.Length)
            {
                int guideSlot = ringGuideMission.Sort_Index - 1;
                // The credit is capped at Mission_Value and is never lower than existing progress.
                // For example, 6 level-ups against a target of 5 stores 5.
                missionData.GuideCount[guideSlot] = Math.Max(
                    missionData.GuideCount[guideSlot],
                    Math.Min(levelUps, ringGuideMission.Mission_Value));
            }
        }

        // The flag is set and saved even when there were no level-ups, so each player gets the
        // catch-up once.
        missionData.RingEnhanceCatchUpGranted = true;
        missionData.SaveData(false, true);
    }
}
