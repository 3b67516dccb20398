/*
 * Holds the game's chart tables and user data tables, looks up chart rows, and decides whether a
 * piece of content is locked. Chart reloads arrive as a PreparedChartGeneration. The static Try
 * helpers check row sets for null rows, duplicate keys, stage gaps and broken gacha links.
 * CommitPreparedChartGeneration swaps in the tables, level caches and key indexes, and
 * PublishPreparedChartGeneration makes that generation active in a separate call. Row finders try
 * chartIndexes first and fall back to scanning the chart rows. Content gating walks the category's
 * Main row, an optional dungeon group row and the row itself, and a costume index is rebuilt
 * lazily whenever the Costume chart object changes.
 */
using static Chart;
using Firebase.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// 데이터 메니저
/// (이곳에서 관리하는 데이터는 모두 게임 서버에 있습니다)
/// </summary>
public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// chart에 있는 Weapon, ring, core etc... type에 따라 중간에 분기 하지 않게 정렬
    /// </summary>
    static bool TryOrderProgressionRows<TRow>(TRow[] source, Func<TRow, int> itemIdSelector,
        Func<TRow, int> stageSelector, int firstStage, string label, out TRow[] ordered, out string error)
        where TRow : class
    {
        // Both outputs are cleared first so every early failure leaves ordered null and error set.
        // A null source array is reported rather than thrown.
        ordered = null;
        error = null;
        if (source == null) return FailChartRowOrder(label + " rows are null", out error);

        // The (itemId, stage) pairs are checked before sorting so a duplicate gets its own message
        // instead of surfacing later as a confusing stage mismatch.
        var keys = new HashSet<(int itemId, int stage)>();
        for (int i = 0; i < source.Length; i++)
        {
            var row = source[i];
            if (row == null) return FailChartRowOrder(label + " contains a null row", out error);
            var key = (itemIdSelector(row), stageSelector(row));
            if (!keys.Add(key)) return FailChartRowOrder(label + " contains a duplicate key", out error);
        }

        // The rows are sorted by item and then by stage, so each item's rows form one run with
        // ascending stages. The next loop relies on that layout.
        ordered = source
            .OrderBy(itemIdSelector)
            .ThenBy(stageSelector)
            .ToArray();

        // Each item's run must start at firstStage and rise by exactly one per row. For example,
        // with firstStage 0 and item 5 holding stages 0, 1 and 3, the third row fails with "item 5
        // expected stage 2, found 3". At this point ordered already holds the sorted array, so
        // callers must trust the return value, not whether ordered is null.
        int index = 0;
        while (index < ordered.Length)
        {
            int itemId = itemIdSelector(ordered[index]);
            // The expected stage resets for every new item id, because each item's progression is
            // checked on its own.
            int expectedStage = firstStage;
            while (index < ordered.Length && itemIdSelector(ordered[index]) == itemId)
            {
                int stage = stageSelector(ordered[index]);
                if (stage != expectedStage)
                {
                    return FailChartRowOrder($"{label} item {itemId} expected stage {expectedStage}, found {stage}", out error);
                }
                expectedStage++;
                index++;
            }
        }
        return true;
    }

    /// <summary>
    /// Sets the error text and returns false, so each failure in TryOrderProgressionRows fits in a
    /// single return statement.
    /// </summary>
    static bool FailChartRowOrder(string message, out string error)
    {
        error = message;
        return false;
    }

    // Chart 응답은 검증·생성이 끝난 새 컬렉션까지 만든 뒤 한 번에 발행한다. 웹 테이블의 rows가 null인 경우도
    // 전체 reload 검증 단계에서 fail-closed 처리할 수 있도록 여기서는 예외로 즉시 중단하지 않는다.
    static bool TryBuildUniqueIndex<TRow, TKey>(TRow[] rows, Func<TRow, TKey> keySelector,
        string label, out Dictionary<TKey, TRow> index, out string error, Func<TKey, bool> keyFilter = null)
        where TRow : class
    {
        // Like the ordering helper, this reports problems through error and returns false instead
        // of throwing.
        index = null;
        error = null;
        if (rows == null)
        {
            error = label + " rows are null";
            return false;
        }

        // Sized to the row count, because at most that many keys can be added.
        var built = new Dictionary<TKey, TRow>(rows.Length);
        for (int i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            if (row == null)
            {
                // Null rows and duplicate keys share one message, so the text does not tell which
                // of the two happened.
                error = label + " contains a null row or duplicate key";
                return false;
            }
            var key = keySelector(row);
            // Keys rejected by keyFilter are skipped before the duplicate check. For example, with
            // an int key and a filter of k != 0, several rows keyed 0 do not count as duplicates,
            // and none of them reach the index.
            if (keyFilter != null && !keyFilter(key)) continue;
            if (!built.TryAdd(key, row))
            {
                error = label + " contains a null row or duplicate key";
                return false;
            }
        }
        // The index is only handed out after every row has passed, so a failed build never exposes
        // a half-filled dictionary.
        index = built;
        return true;
    }

    public void CommitPreparedChartGeneration(PreparedChartGeneration prepared, BackendManager backendManager)
    {
        // Both arguments are checked before any field is touched, so a null argument leaves the
        // current generation fully in place.
        if (prepared == null) throw new ArgumentNullException(nameof(prepared));
        if (backendManager == null) throw new ArgumentNullException(nameof(backendManager));

        // The tables, level caches and indexes are replaced together so lookups never mix rows
        // from one generation with caches from another.
        chartDatas = prepared.ChartTables;

        // 이 필드 배열은 새 Chart 생성마다 만들어진 캐시와 함께 교체한다.
        cachedLevelTable = prepared.LevelTable;
        cachedLevelSourceRows = prepared.LevelSourceRows;
        cachedLevelRows = prepared.LevelRows;
        cachedLevelCumulativeExp = prepared.LevelCumulativeExp;

        chartIndexes = prepared.Indexes;

        // Cached event schedules and stats are invalidated only after the new tables and indexes
        // are assigned.
        InvalidateEventSchedule();

        // StatusManager may not exist yet during startup, so its stats are invalidated only when
        // an instance is present.
        if (Singleton<StatusManager>.HasInstance)
        {
            Singleton<StatusManager>.Instance.InvalidateStats();
        }

        passMaxCountAccess = prepared.MaxPassAccess;
        passMaxCountMonser = prepared.MaxPassMonster;
        // The transaction table limit is pushed into the passed BackendManager rather than kept on
        // this class.
        backendManager.transactionTableLimitCount = prepared.TransactionTableLimitCount;
    }

    /// <summary>
    /// Only sets ActiveChartGeneration. Committing the data and publishing the generation are
    /// separate calls, and the generation becomes visible only here.
    /// </summary>
    public void PublishPreparedChartGeneration(PreparedChartGeneration prepared)
    {
        ActiveChartGeneration = prepared.Generation;
    }

    /// <summary>
    /// chart에 있는 Stage 값 가져오기
    /// </summary>
    private StageInfo FindStageInfo(int id)
    {
        // An id missing from the index still falls through to a linear scan of the Stage rows. The
        // scan returns the first match, or null.
        if (chartIndexes != null && chartIndexes.StageById.TryGetValue(id, out var indexed)) return indexed;
        var tables = GetChart<StageTable>("Stage");
        var chart = tables.rows;
        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].Idx == id)
            {
                return chart[i];
            }
        }

        return null;
    }

    private ShopInfo FindShopInfo(int id)
    {
        // Same pattern as the stage lookup: index first, then a scan of the Shop rows by
        // ShopTable_ID.
        if (chartIndexes != null && chartIndexes.ShopById.TryGetValue(id, out var indexed)) return indexed;
        var tables = GetChart<Chart.ShopTable>("Shop");
        var chart = tables.rows;

        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].ShopTable_ID == id)
            {
                return chart[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Public wrapper around the private index-then-scan lookup.
    /// </summary>
    public ShopInfo GetShopInfo(int id)
    {
        return FindShopInfo(id);
    }

    public ShopInfo GetShopInfoByEventLink(int shopTableId)
    {
        // An id of 0 is treated as "no event link" and never matches a row.
        if (shopTableId == 0)
        {
            return null;
        }

        // Unlike the other finders, an existing event-link index is final: a miss returns null
        // without scanning.
        if (chartIndexes != null && chartIndexes.ShopByEventLinkId != null)
        {
            return chartIndexes.ShopByEventLinkId.TryGetValue(shopTableId, out var indexed) ? indexed : null;
        }

        var chart = GetChart<ShopTable>("Shop").rows;
        ShopInfo matched = null;
        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].Event_Link_StorePurchaseCode != shopTableId) continue;
            // Without an index, the scan looks at every row and throws as soon as a second row
            // carries the same purchase code. The lookup therefore never silently picks one of two
            // rows.
            if (matched != null) throw new InvalidOperationException("Shop.Event_Link_StorePurchaseCode is not unique: " + shopTableId);
            matched = chart[i];
        }
        return matched;
    }

    private OfflineRewardInfo FindOfflineRewardInfo(int id)
    {
        // Index first, then a scan of OfflineReward rows by OfflineRewardTable_ID.
        if (chartIndexes != null && chartIndexes.OfflineById.TryGetValue(id, out var indexed)) return indexed;
        var chart = GetChart<OfflineRewardTable>("OfflineReward").rows;

        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].OfflineRewardTable_ID == id)
            {
                return chart[i];
            }
        }

        return null;
    }

    /// <summary>
    /// chart에 있는 RewardBuff 값 가져오기
    /// </summary>
    private RewardBuffInfo FindRewardBuffInfo(int id)
    {
        // Index first, then a scan of RewardBuff rows by RewardBufftable_Id.
        if (chartIndexes != null && chartIndexes.RewardBuffById.TryGetValue(id, out var indexed)) return indexed;
        var chart = this.GetChart<RewardBuffTable>("RewardBuff").rows;

        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].RewardBufftable_Id == id)
            {
                return chart[i];
            }
        }

        return null;
    }

    private SkillInfo FindSkillInfo(int id, int limit)
    {
        // Skills are keyed by id and Limit together, so the same skill id has one row per limit
        // value.
        if (chartIndexes != null && chartIndexes.SkillByIdAndLimit.TryGetValue((id, limit), out var indexed)) return indexed;
        var chart = this.GetChart<Chart.SkillTable>("Skill").rows;
        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].Skill_Id == id && chart[i].Limit == limit)
            {
                return chart[i];
            }
        }

        return null;
    }

    private PassInfoInfo FindPassInfo(PassType type, int category)
    {
        // Pass info is keyed by pass type and category together. The scan requires both to match.
        if (chartIndexes != null &&
            chartIndexes.PassInfoByTypeAndCategory.TryGetValue((type, category), out var indexed)) return indexed;
        var chart = this.GetChart<PassInfoTable>("PassInfo").rows;
        for (int i = 0; i < chart.Length; i++)
        {
            if (chart[i].Pass_Type == type && chart[i].Category == category)
            {
                return chart[i];
            }
        }

        return null;
    }

    private EquipmentInfo FindEquipmentInfo(EquipmentList.Type type, int id, int limit)
    {
        // Only Weapon, Core and Ring have indexes. Any other type skips the index and ends with
        // null after the second switch.
        if (chartIndexes != null)
        {
            switch (type)
            {
                case EquipmentList.Type.Weapon:
                    if (chartIndexes.WeaponByIdAndLimit.TryGetValue((id, limit), out var wIndexed)) return wIndexed;
                    break;
                case EquipmentList.Type.Core:
                    if (chartIndexes.CoreByIdAndLimit.TryGetValue((id, limit), out var cIndexed)) return cIndexed;
                    break;
                case EquipmentList.Type.Ring:
                    if (chartIndexes.RingByIdAndLimit.TryGetValue((id, limit), out var rIndexed)) return rIndexed;
                    break;
            }
        }
        // Fallback scan used when indexes are missing or the (id, limit) pair was not indexed. It
        // reads the chart named after the equipment type.
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                var WeaponList = GetChart<Chart.WeaponTable>("Weapon").rows;
                for (int i = 0; i < WeaponList.Length; i++)
                {
                    if (WeaponList[i].WeaponTable_Id == id && WeaponList[i].Limit == limit)
                    {
                        return WeaponList[i];
                    }
                }
                break;
            case EquipmentList.Type.Core:
                var CoreList = GetChart<Chart.CoreTable>("Core").rows;
                for (int i = 0; i < CoreList.Length; i++)
                {
                    if (CoreList[i].CoreTable_Id == id && CoreList[i].Limit == limit)
                    {
                        return CoreList[i];
                    }
                }
                break;
            case EquipmentList.Type.Ring:
                var RingList = GetChart<Chart.RingTable>("Ring").rows;
                for (int i = 0; i < RingList.Length; i++)
                {
                    if (RingList[i].RingTable_Id == id && RingList[i].Limit == limit)
                    {
                        return RingList[i];
                    }
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// 확률과 명칭 Chart는 서로 다른 테이블이지만 런타임에서 한 문장을 완성한다. 짝이 깨진 열이 조용히
    /// 이어지지 않도록 확률 행과 명칭 행의 연결을 모두 확인한다.
    /// </summary>
    public static bool TryValidateGachaCatalog(GachaCatalogTable catalog, GachaRateTable rates, out string error)
    {
        // Both tables must exist and hold at least one row. An empty catalog or rate table is
        // rejected outright.
        error = null;
        if (catalog?.rows == null || catalog.rows.Length == 0 || rates?.rows == null || rates.rows.Length == 0)
        {
            error = "GachaCatalog and GachaRate must contain rows";
            return false;
        }
        var rateById = new Dictionary<int, GachaRateInfo>();
        var rateTypeLevel = new HashSet<(GachaType type, int level)>();
        // Every rate row needs a positive id and level, a type within the Weapon to Artifact enum
        // range, a unique id and a unique (type, level) pair. The range check relies on the enum
        // order between those two members.
        foreach (var rate in rates.rows)
        {
            if (rate == null || rate.GachaRateTable_ID <= 0 || rate.Gacha_Level <= 0 || rate.Gacha_Type < GachaType.Weapon ||
                rate.Gacha_Type > GachaType.Artifact || rateById.ContainsKey(rate.GachaRateTable_ID) ||
                !rateTypeLevel.Add((rate.Gacha_Type, rate.Gacha_Level)))
            {
                error = "GachaRate contains invalid or duplicate summon rows";
                return false;
            }
            rateById.Add(rate.GachaRateTable_ID, rate);
        }
        var catalogIds = new HashSet<int>();
        var catalogTypeLevel = new HashSet<(GachaType type, int level, bool rateUp)>();
        var normalRateIds = new HashSet<int>();
        // Every catalog row needs a positive unique id, a unique (type, level, rate-up) triple,
        // and a link to an existing rate row with the same type and level.
        foreach (var entry in catalog.rows)
        {
            if (entry == null || entry.GachaCatalog_Id <= 0 || !catalogIds.Add(entry.GachaCatalog_Id) ||
                !catalogTypeLevel.Add((entry.Gacha_Type, entry.Gacha_Level, entry.Rate_Up)) ||
                !rateById.TryGetValue(entry.GachaRateTable_Id, out var rate) ||
                entry.Gacha_Type != rate.Gacha_Type || entry.Gacha_Level != rate.Gacha_Level)
            {
                error = "GachaCatalog contains an invalid, duplicate or dangling link";
                return false;
            }
            // Only Weapon, Core, Ring and Costume catalog rows may be marked as rate-up.
            bool supportsRateUp = entry.Gacha_Type == GachaType.Weapon || entry.Gacha_Type == GachaType.Core ||
                                  entry.Gacha_Type == GachaType.Ring || entry.Gacha_Type == GachaType.Costume;
            // The expected name is built from the row itself. Skill, Costume and Artifact use
            // "<Type>Gacha", and the other types use "<Type>Lv<level>" with invariant digits. For
            // example, a rate-up Weapon row at level 3 must be named "WeaponLv3RateUp" exactly
            // (ordinal comparison).
            string base_name = entry.Gacha_Type == GachaType.Skill || entry.Gacha_Type == GachaType.Costume ||
                               entry.Gacha_Type == GachaType.Artifact
                ? entry.Gacha_Type.ToString() + "Gacha"
                : entry.Gacha_Type.ToString() + "Lv" + entry.Gacha_Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (entry.Rate_Up) base_name += "RateUp";
            if ((entry.Rate_Up && !supportsRateUp) ||
                !string.Equals(entry.Probability_Name, base_name, StringComparison.Ordinal))
            {
                error = "GachaCatalog contains an invalid name or unsupported rate-up link";
                return false;
            }
            // Only non-rate-up rows count toward coverage of the rate table.
            if (!entry.Rate_Up) normalRateIds.Add(entry.GachaRateTable_Id);
        }
        // normalRateIds only ever holds ids that exist in rateById, so an equal count means every
        // rate row has a normal catalog link. For example, rate ids 1 and 2 with a normal entry
        // only for 1 gives a count of 1 against 2 and fails.
        if (normalRateIds.Count != rateById.Count)
        {
            error = "GachaCatalog is missing a normal link for a GachaRate row";
            return false;
        }
        return true;
    }

    /// <summary>
    /// rows의 Json Object를 파싱
    /// </summary>
    static T DeserializeChart<T>(string rawData)
    {
        // The backend value converter is passed to every chart parse.
        return JsonConvert.DeserializeObject<T>(rawData, new BackendValueConverter());
    }

    /// <summary>
    /// 출석보상이 활성화되어있는지 체크
    /// </summary>
    public bool IsNewAttendanceActive()
    {
        // The && chain short-circuits, so a missing AttendanceData table returns false before any
        // member is read.
        var userData = this.GetTable<User.AttendanceData>("AttendanceData");
        // Besides the data's own eligibility, weekCount must lie in 1..7, the content must pass
        // CheckUnlock, and the NewAttendance chart must pass the policy check with the value 7.
        return userData != null &&
               userData.IsNewAttendanceEligible() &&
               userData.weekCount >= 1 && userData.weekCount <= 7 &&
               CheckUnlock(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.NewAttendance) &&
               NewAttendancePolicy.IsValidTable(this.GetChart<Chart.NewAttendanceTable>("NewAttendance"), 7);
    }

    public bool IsNewMissionActive()
    {
        // Without Const rows the mission is reported inactive before the period constant is ever
        // read.
        var consts = this.GetChart<Chart.ConstTable>("Const");
        if (consts?.rows == null)
        {
            return false;
        }

        var missionData = this.GetTable<User.MissionData>("MissionData");
        // While MissionData is waiting for unlock, the mission stays inactive.
        // CheckNewMissionWindowStart is what moves it out of that state.
        if (missionData == null || missionData.IsNewMissionWaitingForUnlock)
        {
            return false;
        }

        // The active check uses the ACManager UTC time and the NewMission_Progress_Period constant
        // together with both mission charts.
        return NewMissionPolicy.IsActive(
            this.GetTable<User.MissionData>("MissionData"),
            this.GetChart<Chart.NewMissionTable>("NewMission"),
            this.GetChart<Chart.NewMissionBonusTable>("NewMissionBonus"),
            Singleton<ACManager>.Instance.dateTimeUtc,
            GetConstValue("NewMission_Progress_Period"));
    }

    public void CheckNewMissionWindowStart()
    {
        var missionData = this.GetTable<User.MissionData>("MissionData");
        // Each guard returns quietly. The window starts only when the data is waiting, every lock
        // level is open, and TryStartNewMissionWindow succeeds.
        if (missionData == null || !missionData.IsNewMissionWaitingForUnlock) return;
        if (!IsContentsUnlockedWithParent(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.NewMission)) return;
        if (!missionData.TryStartNewMissionWindow()) return;
        // UI refresh is skipped when no UIManager exists. The data change has already happened by
        // then.
        if (Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.CheckEvent();
            Singleton<UIManager>.Instance.UpdateAlertMenu();
        }
    }

    public Chart.ContentsLockInfo GetContentsLockInfo(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // A missing table or missing rows means no lock row. The callers treat that as unlocked.
        var contentsLockTable = this.GetChart<Chart.ContentsLockTable>("ContentsLock");
        if (contentsLockTable?.rows == null)
        {
            return null;
        }

        // Linear scan that returns the first row with the same category and sub category. The same
        // object comes back on every call for the same pair, which the reference comparisons
        // between parent rows rely on.
        for (int i = 0; i < contentsLockTable.rows.Length; i++)
        {
            var info = contentsLockTable.rows[i];
            if (info.Category == category && info.Sub_Category == subCategory)
            {
                return info;
            }
        }

        return null;
    }

    public bool IsUnlock(Chart.ContentsLockType openType, double openVal)
    {
        // The review-mode switch opens every progression gate before any player value is read.
        if (AppReviewMode.UnlockProgressionGates) return true;
        switch (openType)
        {
            case Chart.ContentsLockType.Guide:
                // Guide is a strict less-than, while Level and Stage use less-or-equal. For
                // example, an open value of 5 needs a guide index of 6 or more, but a level of
                // exactly 5 is enough.
                return openVal < GetGuideIdx();
            case Chart.ContentsLockType.Level:
                return openVal <= GetPlayerLevel();
            case Chart.ContentsLockType.Stage:
                return openVal <= GetStageIdx(BattleManager.Type.Normal);
            case Chart.ContentsLockType.ChapterClear:
                // The chapter number comes from a cast of the double, which drops any fractional
                // part.
                return this.GetTable<User.StageMissionData>("StageJudgmentData").IsChapterClearAll((int)openVal);
        }
        // Any other open type counts as unlocked.
        return true;
    }

    public bool IsDungeonLevelUnlocked(Chart.DungeonInfo info)
    {
        return info == null || IsUnlock(Chart.ContentsLockType.Level, info.Unlock_Level);
    }

    public string GetUnlockString(Chart.ContentsLockType openType, double openVal)
    {
        switch (openType)
        {
            case Chart.ContentsLockType.Guide:
                // Each lock type formats the open value into its own text key. An unknown type
                // returns an empty string, and GetContentsLockMessage then falls back to the row's
                // description.
                return string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), openVal);
            case Chart.ContentsLockType.Level:
                return string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Account_Level"), openVal);
            case Chart.ContentsLockType.Stage:
                return string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/Stage"), openVal);
            case Chart.ContentsLockType.ChapterClear:
                return string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/ChapterClear"), openVal);
        }
        return "";
    }

    public string GetSimpleUnlockString(Chart.ContentsLockType openType, double openVal)
    {
        switch (openType)
        {
            case Chart.ContentsLockType.Guide:
                // Same shape as GetUnlockString but with the shorter skill-slot text keys. It is
                // chosen by GetContentsLockMessage when simpleMessage is true.
                return string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/GuideMission"), openVal);
            case Chart.ContentsLockType.Level:
                return string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/Account_Level"), openVal);
            case Chart.ContentsLockType.Stage:
                return string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/Stage"), openVal);
            case Chart.ContentsLockType.ChapterClear:
                return string.Format(TextManager.Get("Main/Skill_Slot/Unlock/Desc/ChapterClear"), openVal);
        }
        return "";
    }

    public string GetChartUnlockString(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Only the direct parent is consulted here. For non-dungeon content that is the Main row,
        // and for a dungeon stage it is its group row.
        var parentInfo = GetParentContentsLockInfo(category, subCategory);
        if (parentInfo != null && !IsContentsUnlocked(parentInfo))
        {
            return GetContentsUnlockString(parentInfo);
        }

        var info = GetContentsLockInfo(category, subCategory);
        if (info == null)
        {
            // No lock row means there is no message to show, so an empty string is returned.
            return "";
        }

        return GetContentsUnlockString(info);
    }

    public bool CheckUnlock(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Hard locks apply even when the popup manager's content-lock switch is off.
        if (IsHardLockedContents(category, subCategory)) return false;
        // When the content-lock switch is off, everything that is not hard locked counts as
        // unlocked.
        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            return true;
        }

        return IsContentsUnlockedWithParent(category, subCategory);
    }

    public bool IsActiveContents(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        if (IsHardLockedContents(category, subCategory)) return false;
        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            return true;
        }

        // Visibility is checked from the top down, and any hidden level hides the content.
        var mainParentInfo = GetMainParentContentsLockInfo(category, subCategory);
        if (mainParentInfo != null && !IsContentsVisible(mainParentInfo))
        {
            return false;
        }

        var parentInfo = GetParentContentsLockInfo(category, subCategory);
        // For non-dungeon content the parent and the main parent are the same row object, so this
        // check skips evaluating it twice.
        if (parentInfo != null && parentInfo != mainParentInfo && !IsContentsVisible(parentInfo))
        {
            return false;
        }

        var info = GetContentsLockInfo(category, subCategory);
        // Content without a lock row of its own is visible once its parents are.
        return info == null || IsContentsVisible(info);
    }

    public bool IsUnlockContents(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        if (IsHardLockedContents(category, subCategory)) return false;
        if (!Singleton<PopupManager>.Instance.isContentsLock)
        {
            return true;
        }

        // Same walk as IsContentsUnlockedWithParent, but the first locked level shows its unlock
        // message in a popup before returning false.
        var mainParentInfo = GetMainParentContentsLockInfo(category, subCategory);
        if (mainParentInfo != null && !IsContentsUnlocked(mainParentInfo))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(GetContentsUnlockString(mainParentInfo));
            return false;
        }

        var parentInfo = GetParentContentsLockInfo(category, subCategory);
        if (parentInfo != null && parentInfo != mainParentInfo && !IsContentsUnlocked(parentInfo))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(GetContentsUnlockString(parentInfo));
            return false;
        }

        var info = GetContentsLockInfo(category, subCategory);
        if (info == null)
        {
            return true;
        }

        if (IsContentsUnlocked(info))
        {
            return true;
        }

        Singleton<PopupManager>.Instance.SimpleMessage(GetContentsUnlockString(info));
        return false;
    }

    public bool IsContentsUnlockedWithParent(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Checks the Main row, then the dungeon group row when it differs, then the row itself.
        // The first locked level decides the result. Unlike CheckUnlock, this ignores hard-lock
        // policy and the content-lock switch.
        var mainParentInfo = GetMainParentContentsLockInfo(category, subCategory);
        if (mainParentInfo != null && !IsContentsUnlocked(mainParentInfo))
        {
            return false;
        }

        var parentInfo = GetParentContentsLockInfo(category, subCategory);
        if (parentInfo != null && parentInfo != mainParentInfo && !IsContentsUnlocked(parentInfo))
        {
            return false;
        }

        var info = GetContentsLockInfo(category, subCategory);
        return info == null || IsContentsUnlocked(info);
    }

    public bool IsHardLockedContents(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // The launch policy can disable content regardless of the chart. After that, a Lock_Type
        // flag on any of the three levels locks it.
        if (!LaunchContentPolicy.IsContentEnabled(category, subCategory)) return true;
        var mainParent = GetMainParentContentsLockInfo(category, subCategory);
        if (mainParent != null && mainParent.Lock_Type) return true;
        var parent = GetParentContentsLockInfo(category, subCategory);
        if (parent != null && parent != mainParent && parent.Lock_Type) return true;
        var info = GetContentsLockInfo(category, subCategory);
        return info != null && info.Lock_Type;
    }

    public bool IsContentsUnlocked(Chart.ContentsLockInfo info)
    {
        // A missing row places no restriction.
        if (info == null)
        {
            return true;
        }

        // The order matches GetContentsLockMessage: dungeon lock, then hard lock flag, then the
        // open condition. Each message therefore explains the reason that actually blocked the
        // content.
        if (IsDungeonLockActive(info))
        {
            return false;
        }

        if (info.Lock_Type)
        {
            return false;
        }

        return IsUnlock(info.Open_Type, info.Open_Value);
    }

    public string GetContentsLockMessage(Chart.ContentsLockInfo info, bool simpleMessage = false)
    {
        if (info == null)
        {
            return "";
        }

        if (IsDungeonLockActive(info))
        {
            // The dungeon message takes priority over any other reason.
            return TextManager.Get(DungeonLockMessageKey);
        }

        if (info.Lock_Type)
        {
            return TextManager.Get(info.ContentsLockTable_Desc);
        }

        string msg = simpleMessage
            ? GetSimpleUnlockString(info.Open_Type, info.Open_Value)
            : GetUnlockString(info.Open_Type, info.Open_Value);
        // An empty formatted string comes from an unrecognised open type. In that case the row's
        // own description text is used instead.
        if (!string.IsNullOrEmpty(msg))
        {
            return msg;
        }

        return TextManager.Get(info.ContentsLockTable_Desc);
    }

    public bool IsDungeonLockActive(Chart.ContentsLockInfo info)
    {
        // The dungeon lock only applies while a BattleManager exists and its battle type is not
        // Normal. Outside battle, or in a normal stage, it never blocks.
        return info != null && info.Dungeon_Lock && Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal;
    }

    public bool IsDungeonLockActive(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Returns true if any level of the chain carries an active dungeon lock. Null rows are
        // handled by the single-row overload, which returns false for them.
        var mainParentInfo = GetMainParentContentsLockInfo(category, subCategory);
        if (IsDungeonLockActive(mainParentInfo))
        {
            return true;
        }

        var parentInfo = GetParentContentsLockInfo(category, subCategory);
        if (parentInfo != mainParentInfo && IsDungeonLockActive(parentInfo))
        {
            return true;
        }

        return IsDungeonLockActive(GetContentsLockInfo(category, subCategory));
    }

    private Chart.ContentsLockInfo GetParentContentsLockInfo(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Skill slots and Main rows sit at the top of their chain and have no parent.
        if (IsSkillSlot(category, subCategory))
        {
            return null;
        }

        if (subCategory == Chart.ContentsSubCategory.Main)
        {
            return null;
        }

        // For a dungeon stage the parent is its group row. For example, Dungeon/CoinStage has
        // Dungeon/Advancement as parent and Dungeon/Main as main parent, which gives a three-level
        // chain. Every other sub category has the Main row as parent.
        var parentSubCategory = GetDungeonParentSubCategory(category, subCategory);
        if (parentSubCategory != Chart.ContentsSubCategory.Main)
        {
            return GetContentsLockInfo(category, parentSubCategory);
        }

        return GetContentsLockInfo(category, Chart.ContentsSubCategory.Main);
    }

    private Chart.ContentsLockInfo GetMainParentContentsLockInfo(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Same exclusions as the direct parent: skill slots and Main rows have no main parent.
        if (IsSkillSlot(category, subCategory))
        {
            return null;
        }

        if (subCategory == Chart.ContentsSubCategory.Main)
        {
            return null;
        }

        return GetContentsLockInfo(category, Chart.ContentsSubCategory.Main);
    }

    private Chart.ContentsSubCategory GetDungeonParentSubCategory(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // Only the Dungeon category has intermediate group rows.
        if (category != Chart.ContentsCategory.Dungeon)
        {
            return Chart.ContentsSubCategory.Main;
        }

        // Dungeon stages fall into three groups: Advancement, Boss and Special. A dungeon sub
        // category not listed here goes straight to Main.
        switch (subCategory)
        {
            case Chart.ContentsSubCategory.SkillStage:
            case Chart.ContentsSubCategory.CoinStage:
            case Chart.ContentsSubCategory.EquipmentStage:
            case Chart.ContentsSubCategory.TreasureStage:
                return Chart.ContentsSubCategory.Advancement;
            case Chart.ContentsSubCategory.AvatarStage:
            case Chart.ContentsSubCategory.CostumeStage:
            case Chart.ContentsSubCategory.JobStage:
                return Chart.ContentsSubCategory.Boss;
            case Chart.ContentsSubCategory.IdleRankStage:
            case Chart.ContentsSubCategory.DefenseStage:
            case Chart.ContentsSubCategory.GateStage:
                return Chart.ContentsSubCategory.Special;
        }

        return Chart.ContentsSubCategory.Main;
    }

    private bool IsSkillSlot(Chart.ContentsCategory category, Chart.ContentsSubCategory subCategory)
    {
        // This relies on Slot_1 to Slot_6 being contiguous enum values.
        return category == Chart.ContentsCategory.Skill && subCategory >= Chart.ContentsSubCategory.Slot_1 && subCategory <= Chart.ContentsSubCategory.Slot_6;
    }

    private bool IsContentsVisible(Chart.ContentsLockInfo info)
    {
        // A hard lock or an active dungeon lock hides the content even when Lock_Show is set. The
        // row must be non-null here, because Lock_Type is read right after the dungeon check.
        if (IsDungeonLockActive(info))
        {
            return false;
        }

        if (info.Lock_Type)
        {
            return false;
        }

        // Lock_Show lets locked content stay visible, so it can be seen before it is opened.
        if (info.Lock_Show)
        {
            return true;
        }

        return IsContentsUnlocked(info);
    }

    private string GetContentsUnlockString(Chart.ContentsLockInfo info)
    {
        // Always uses the full message form, not the skill-slot short form.
        return GetContentsLockMessage(info, false);
    }

    // ---- Costume row index ---------------------------------------------

    static long CostumeRowKey(int id, int limit) => ((long)id << 8) | (uint)(limit & 0xFF);

    /// <summary>
    /// The index is rebuilt only when the Costume chart object differs from the one indexed last
    /// time. If the chart is missing, all three maps are cleared and stay empty until a chart
    /// appears.
    /// </summary>
    void EnsureCostumeIndex()
    {
        var chart = this.GetChart<CostumeTable>("Costume");
        if (chart == costumeIndexSource) return;
        costumeIndexSource = chart;
        costumeRowByIdLimit.Clear();
        costumeMaxLimitById.Clear();
        costumeIdsByParts.Clear();
        if (chart?.rows == null) return;
        var distinctParts = new Dictionary<CostumeParts, List<int>>();
        for (int i = 0; i < chart.rows.Length; i++)
        {
            var row = chart.rows[i];
            if (row == null) continue;
            // Keys combine id and limit into one long. For example, id 3 with limit 2 gives (3 <<
            // 8) | 2 = 770. Only the low eight bits of limit are kept, so keys stay distinct only
            // for limits 0 through 255.
            long key = CostumeRowKey(row.CostumeTable_Id, row.Limit);
            // If two rows share a key, the first one wins.
            if (!costumeRowByIdLimit.ContainsKey(key)) costumeRowByIdLimit.Add(key, row);
            // The highest Limit seen for each id is tracked. The first row of an id also fixes
            // which parts list that id joins, so each id is listed once.
            if (costumeMaxLimitById.TryGetValue(row.CostumeTable_Id, out var prev))
            {
                if (row.Limit > prev) costumeMaxLimitById[row.CostumeTable_Id] = row.Limit;
            }
            else
            {
                costumeMaxLimitById.Add(row.CostumeTable_Id, row.Limit);
                if (!distinctParts.TryGetValue(row.Costume_Type, out var ids))
                {
                    ids = new List<int>();
                    distinctParts.Add(row.Costume_Type, ids);
                }
                ids.Add(row.CostumeTable_Id);
            }
        }
        // The lists are frozen into arrays in first-seen order per part.
        foreach (var pair in distinctParts)
            costumeIdsByParts.Add(pair.Key, pair.Value.ToArray());
    }

    public CostumeInfo GetCostumeRow(int id, int limit = 0)
    {
        EnsureCostumeIndex();
        // The limit defaults to 0, so a call with only an id finds the id's limit-0 row.
        return costumeRowByIdLimit.TryGetValue(CostumeRowKey(id, limit), out var row) ? row : null;
    }

    /// <summary>id별 최대 Limit 값을 반환한다. 해당 id가 없으면 -1.</summary>
    public int GetCostumeMaxLimit(int id)
    {
        EnsureCostumeIndex();
        return costumeMaxLimitById.TryGetValue(id, out var limit) ? limit : -1;
    }

    public int[] GetCostumeIds(CostumeParts parts)
    {
        EnsureCostumeIndex();
        // Returns the cached array itself, not a copy, and an empty array for parts that have no
        // costumes.
        return costumeIdsByParts.TryGetValue(parts, out var ids) ? ids : Array.Empty<int>();
    }

    protected override void Awake()
    {
        base.Awake();
    }

    public void TestGacha()
    {
    }

    /// <summary>
    /// chart list 가져오기 (게임 최초 구동 시 가장먼저)
    /// </summary>
    public void GetDatas()
    {
        // Starts the chart list request through BackendManager. The result is handled there, not
        // in this method.
        Singleton<BackendManager>.Instance.GetChartList();
    }

    /// <summary>
    /// 로그아웃 시 초기화
    /// </summary>
    public void ClearAllDatas()
    {
        // Clearing charts and user data together with indexes, the active generation and every
        // cache means finders fall back to the empty chart tables until a new generation is
        // committed.
        chartDatas.Clear();
        ResetUserDatas();

        chartIndexes = null;
        if (Singleton<StatusManager>.HasInstance)
        {
            Singleton<StatusManager>.Instance.InvalidateStats();
        }

        ActiveChartGeneration = null;
        InvalidateEventSchedule();
        InvalidateLevelProgressCache();
    }

    //chart data 값 취득
    public T GetChart<T>(string tableName)
    {
        // A missing table returns default, which is null for reference types. A present table
        // whose type does not match T throws on the cast.
        if (chartDatas.ContainsKey(tableName))
        {
            return (T)chartDatas[tableName];
        }

        return default;
    }

    public T GetTable<T>(string tableName) where T : UserData
    {
        // A missing table returns null instead of throwing.
        if (!userDatas.ContainsKey(tableName))
        {
            return null;
        }
        return (T)userDatas[tableName];
    }

    /// <summary>
    /// The table named after the type, such as PlayerData.
    /// </summary>
    public T GetTable<T>() where T : UserData
    {
        // Uses the type's simple name as the table key, so the type must be named exactly like its
        // table.
        return GetTable<T>(typeof(T).Name);
    }

    public bool HasUserData(string tableName)
    {
        return userDatas.ContainsKey(tableName);
    }

    public UserData GetRawUserData(string tableName)
    {
        return GetTable<UserData>(tableName);
    }

    public IEnumerable<string> GetUserDataTableNames()
    {
        // Returns the live key collection of the user data dictionary, so it changes if tables are
        // added or removed later.
        return userDatas.Keys;
    }

    //user data 등록(마지막 값 recv 기준)
    public void RegistUserData(string tableName, string varName, object val)
    {
        // Stores values per table and variable name, creating the inner dictionary on first use. A
        // repeated registration overwrites the earlier value, so the last received value is kept.
        if (compareUserDatas.ContainsKey(tableName))
        {
            if (compareUserDatas[tableName].ContainsKey(varName))
            {
                compareUserDatas[tableName][varName] = val;
            }
            else
            {
                compareUserDatas[tableName].Add(varName, val);
            }

            return;
        }

        compareUserDatas.Add(tableName, new Dictionary<string, object>()
        {
            { varName,val }
        });
    }
}
