/*
 * Keeps the game's time-driven state up to date: gacha rate-up countdowns, daily coin-drop event
 * gains, season event table loading and resets, hottime windows, local gacha rolls and offline
 * rewards. The season event schedule is built from the EventInfo chart and rebuilt whenever that
 * chart instance changes. TickEventBoundary runs RunEventBoundary only when the stored
 * next-boundary time has passed, the clock went backwards, or the boundary was marked dirty by
 * being zeroed. Hottime lookups and gacha catalog links are cached the same way: the hottime
 * result is kept until the next window edge, and the links until the chart references change.
 */
using static Chart;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using UnityEngine;
using BigInteger = System.Numerics.BigInteger;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Coroutine that lowers every remaining rate-up count by one each second. Keys are copied to
    /// an array first, so the dictionary is not enumerated while its values are being assigned.
    /// </summary>
    private IEnumerator CountGachaRateUpRemainTime()
    {
        var isFinish = false;
        while (!isFinish)
        {
            yield return Yielders.Get(1f);

            foreach (var key in currentGachaRateUp.Keys.ToArray())
            {
                // The first count to drop below zero ends the loop; a count of 0 becomes -1 and
                // stops it. The break also skips the other keys for that tick.
                // UpdateGachaRateUpRemainTime then runs once after the loop.
                currentGachaRateUp[key]--;
                if (currentGachaRateUp[key] < 0)
                {
                    isFinish = true;
                    break;
                }
            }
        }
        UpdateGachaRateUpRemainTime();
    }

    #region Shop
    /// <summary>
    /// Records the opening time only on the first call for a shop row and returns true. Later calls
    /// return false and leave the stored time unchanged.
    /// </summary>
    public bool AddOpenItem(ShopInfo info)
    {
        if (!GetTable<User.ShopData>("ShopData").openedTime.ContainsKey(info.ShopTable_ID))
        {
            GetTable<User.ShopData>("ShopData").openedTime.Add(info.ShopTable_ID, Singleton<ACManager>.Instance.dateTime.ToAll());
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion

    #region Bundle
    /// <summary>
    /// Picks uniformly among Active skills of the given grade, since Random.Range with int bounds
    /// excludes the upper bound. At least one such skill must exist in the Skill chart.
    /// </summary>
    public CostItem.Data GetRandomActiveSkill(int grade)
    {
        var skillDatas = GetChart<SkillTable>("Skill").rows.Where(x => x.Grade == grade && x.Skill_Type == SkillType.Active).ToArray();
        var idx = UnityEngine.Random.Range(0, skillDatas.Length);

        return new CostItem.Data
        {
            type = CostItem.Type.SKILL,
            typeId = skillDatas[idx].Skill_Id,
            amount = 1
        };
    }
    #endregion

    #region Event Daily

    /// <summary>
    /// Returns the current CoinDrop event row. The row is reused only while it is still in its date
    /// range and fewer than EventDailyEventCacheSeconds of real time have passed. Otherwise the
    /// chart is scanned again.
    /// </summary>
    private EventInfoInfo CurrentEventDailyRow()
    {
        var now = Time.realtimeSinceStartup;
        if (eventDailyRow != null && eventDailyRow.IsCurrentDate()
            && now - eventDailyEventCheckedAt < EventDailyEventCacheSeconds)
        {
            return eventDailyRow;
        }

        // The row is cleared before the scan, so a chart with no current CoinDrop row yields null.
        // The loop does not break, so when several rows match, the last one wins.
        eventDailyEventCheckedAt = now;
        eventDailyRow = null;
        var table = GetChart<EventInfoTable>("EventInfo");
        if (table?.rows != null)
        {
            foreach (var row in table.rows)
            {
                if (row.Type == Chart.EventType.CoinDrop && row.IsCurrentDate())
                {
                    eventDailyRow = row;
                }
            }
        }

        return eventDailyRow;
    }

    /// <summary>
    /// Yields 0 when there is no current coin-drop event.
    /// </summary>
    public int EventDailyRankEventId => CurrentEventDailyRow()?.Event_Id ?? 0;

    /// <summary>
    /// Adds a gain to the daily event record only when the currency is an event reward coin that
    /// matches the current coin-drop event's cost type. Exceptions are logged here and do not reach
    /// the caller.
    /// </summary>
    public void RecordEventDailyGain(CostType type, double amount)
    {
        try
        {
            if (!IsEventRewardCoin(type) || !ACManager.HasInstance)
            {
                return;
            }

            var row = CurrentEventDailyRow();
            if (row == null || GetEventCostType(row.Event_Id) != type)
            {
                return;
            }

            var data = GetTable<User.EventDailyData>("EventDailyData");
            if (data == null)
            {
                return;
            }

            var gainedAt = ACManager.Instance.dateTimeUtc;
            // The day key uses the UTC clock and the invariant culture, so the eight-digit
            // year-month-day bucket does not depend on the device's time zone or locale.
            data.AddGain(gainedAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture), row.Event_Id, amount);
            FirebaseUserDataManager.Instance.EnqueueEventDailyGain(GetTable<User.CoinData>("CoinData"), data);
            if (FirebaseRankingManager.HasInstance)
            {
                FirebaseRankingManager.Instance.NoteEventDailyGain(gainedAt);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    #endregion

    #region Event Boundary

    /// <summary>
    /// Diagnostics for the startup event table load.
    /// </summary>
    public EventTableIsolation EventTableLoadIsolation => eventTableIsolation;

    public SeasonEventSchedule EventSchedule
    {
        get
        {
            var source = GetChart<EventInfoTable>("EventInfo");
            // The schedule is rebuilt when the EventInfo chart object is replaced, compared by
            // reference. Rebuilding marks the boundary dirty so the next tick re-evaluates the
            // events.
            if (eventSchedule == null || source != eventScheduleSource)
            {
                eventSchedule = new SeasonEventSchedule(source?.rows, message => Debug.LogError(message));
                eventScheduleSource = source;
                MarkEventBoundaryDirty();
            }
            return eventSchedule;
        }
    }

    /// <summary>
    /// Clearing both fields forces the EventSchedule getter to rebuild on its next access.
    /// </summary>
    public void InvalidateEventSchedule()
    {
        eventSchedule = null;
        eventScheduleSource = null;
        MarkEventBoundaryDirty();
    }

    public void MarkEventBoundaryDirty()
    {
        // Zero is the sentinel that makes TickEventBoundary run a boundary pass on its next call.
        nextEventBoundarySeconds = 0L;
    }

    /// <summary>
    /// Covers event ids 1 through MaxSeasonEventId and skips any id without a table name.
    /// </summary>
    public IReadOnlyList<KeyValuePair<int, string>> GetKnownEventTables()
    {
        var tables = new List<KeyValuePair<int, string>>(MaxSeasonEventId);
        for (var eventId = 1; eventId <= MaxSeasonEventId; eventId++)
        {
            var tableName = GetEventTableName(eventId);
            if (!string.IsNullOrEmpty(tableName))
            {
                tables.Add(new KeyValuePair<int, string>(eventId, tableName));
            }
        }
        return tables;
    }

    public bool IsKnownEventTable(string tableName)
    {
        if (string.IsNullOrEmpty(tableName))
        {
            return false;
        }
        for (var eventId = 1; eventId <= MaxSeasonEventId; eventId++)
        {
            // The comparison is ordinal, so table names must match exactly, including case.
            if (string.Equals(GetEventTableName(eventId), tableName, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    public bool TryLoadEventUserData(string tableName, string rawJson)
    {
        // The load runs inside the isolation wrapper. On failure, the partly loaded entry is
        // removed from userDatas and the table is logged as skipped. The result is whatever
        // TryLoad reports.
        return eventTableIsolation.TryLoad(
            tableName,
            () => LoadedUserData(tableName, rawJson),
            () => userDatas.Remove(tableName),
            (name, exception) => Debug.LogError($"[DataManager] Event table '{name}' skipped (isolated): {exception}"));
    }

    public List<int> GetRelevantEventIds(DateTime nowUtc)
    {
        // These are the events relevant within the EventTableLookahead window. The preview event
        // is added only if it has a Mission window, and the list is sorted again after the insert.
        var ids = EventSchedule.RelevantEvents(nowUtc, EventTableLookahead);
        // Always keep the app-review preview event playable.
        var previewEventId = AppReviewMode.SeasonPreviewEventId;
        if (previewEventId != 0
            && EventSchedule.HasWindow(previewEventId, Chart.EventType.Mission)
            && !ids.Contains(previewEventId))
        {
            ids.Add(previewEventId);
            ids.Sort();
        }
        return ids;
    }

    public List<string> SelectEventTablesForLoad(Func<string, bool> presentInSnapshot, DateTime nowUtc)
    {
        // Picks which known event tables to load, based on whether each is present in the snapshot
        // and on the currently relevant event ids.
        return EventTableSelector.Select(GetKnownEventTables(), presentInSnapshot, GetRelevantEventIds(nowUtc));
    }

    /// <summary>
    /// A boundary pass needs both managers, complete user data, and all four event charts loaded.
    /// </summary>
    private bool CanRunEventBoundary()
    {
        if (!ACManager.HasInstance || !FirebaseUserDataManager.HasInstance)
        {
            return false;
        }
        if (!FirebaseUserDataManager.Instance.HasCompleteUserData)
        {
            return false;
        }
        return GetChart<EventInfoTable>("EventInfo") != null
            && GetChart<EventMissionTable>("EventMission") != null
            && GetChart<EventRewardTable>("EventReward") != null
            && GetChart<EventAttendanceTable>("EventAttendance") != null;
    }

    private void TickEventBoundary()
    {
        if (!CanRunEventBoundary())
        {
            return;
        }

        var now = ACManager.Instance.dateTimeUtc;
        var nowSeconds = SeasonEventSchedule.ToEpochSeconds(now);
        // The clock counts as moved when the time is earlier than the last check. For example, a
        // last check at 1000 and a time of 900 forces a pass even though the next boundary has not
        // been reached.
        var clockMoved = nowSeconds < lastEventBoundaryCheckSeconds;
        // Skips the pass only when a boundary is known, the clock has not gone back, and that
        // boundary is still ahead. The check time is still recorded.
        if (nextEventBoundarySeconds != 0
            && !clockMoved
            && nowSeconds < nextEventBoundarySeconds)
        {
            lastEventBoundaryCheckSeconds = nowSeconds;
            return;
        }

        RunEventBoundary(nowSeconds);
    }

    public void RunEventBoundary(long nowSeconds)
    {
        // This flag blocks a nested call while a pass is running. It is cleared in finally, so it
        // is cleared even on failure.
        if (isEventBoundaryRunning)
        {
            return;
        }

        isEventBoundaryRunning = true;
        try
        {
            var schedule = EventSchedule;
            var now = SeasonEventSchedule.FromEpochSeconds(nowSeconds);
            var ids = schedule.RelevantEvents(now, EventTableLookahead);
            // Tables are created for the preview-inclusive list. Resets are applied only to the
            // schedule's own relevant ids.
            EnsureEventTables(GetRelevantEventIds(now));
            ResetEventTables(ids);
            currentDropEventCostType = CostType.None;
            UpdateEventCoinType();
            RefreshEventUi();
            // The next wake-up comes from the schedule, and it is stored only after every step
            // above has succeeded.
            nextEventBoundarySeconds = schedule.NextBoundarySeconds(nowSeconds);
            lastEventBoundaryCheckSeconds = nowSeconds;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            // After a failure, the pass is retried EventBoundaryRetrySeconds later. The unchecked
            // addition wraps rather than throwing if the sum overflows.
            nextEventBoundarySeconds = unchecked(nowSeconds + EventBoundaryRetrySeconds);
            lastEventBoundaryCheckSeconds = nowSeconds;
        }
        finally
        {
            isEventBoundaryRunning = false;
        }
    }

    /// <summary>
    /// UI errors are caught here, so a UI failure does not send RunEventBoundary into its retry
    /// path.
    /// </summary>
    private static void RefreshEventUi()
    {
        try
        {
            if (UIManager.HasInstance)
            {
                UIManager.Instance.UpdateAlertEvent();
            }
            if (PopupManager.HasInstance)
            {
                PopupManager.Instance.UpdatePopup<PopupEvent>();
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// For each relevant event with a table name, this creates and saves an empty user table if
    /// none is loaded. Tables already loaded or marked unavailable by the isolation wrapper are
    /// skipped.
    /// </summary>
    private void EnsureEventTables(List<int> eventIds)
    {
        for (int i = 0; i < eventIds.Count; i++)
        {
            var tableName = GetEventTableName(eventIds[i]);
            if (string.IsNullOrEmpty(tableName) || GetRawUserData(tableName) != null
                || eventTableIsolation.IsUnavailable(tableName))
            {
                continue;
            }
            LoadedUserData(tableName, string.Empty);
            GetRawUserData(tableName)?.SaveData(false, true);
        }
    }

    private void ResetEventTables(List<int> eventIds)
    {
        for (int i = 0; i < eventIds.Count; i++)
        {
            var tableName = GetEventTableName(eventIds[i]);
            // A table is saved only when CheckDate returns true. Missing tables, and tables that
            // are not User.EventData, are skipped.
            if (!string.IsNullOrEmpty(tableName)
                && GetTable<User.EventData>(tableName) is User.EventData eventData
                && eventData.CheckDate())
            {
                eventData.SaveData(false, true);
            }
        }
    }
    #endregion

    #region Hottime

    private static bool TryParseHottimeOfDay(string value, out TimeSpan time)
    {
        // Accepts any parsed time from zero up to and including one full day, so a window can end
        // at the close of its day.
        return TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out time)
            && time >= TimeSpan.Zero && time <= TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Builds the start and end of a row's window on the given day. The day's weekday must match
    /// Event_Day, which is parsed case-insensitively, and end must be after start. For example, a
    /// row for Monday from 12:00 to 14:00, checked on a Monday, gives Monday 12:00 to Monday 14:00;
    /// on any other day it returns false.
    /// </summary>
    private static bool TryGetHottimeWindow(HottimeInfo info, DateTime day,
        out DateTime start, out DateTime end)
    {
        start = end = DateTime.MinValue;
        if (info == null || !Enum.TryParse(info.Event_Day, true, out DayOfWeek dayOfWeek)
            || day.DayOfWeek != dayOfWeek)
        {
            return false;
        }
        if (!TryParseHottimeOfDay(info.Event_Time_Start, out var startTime)
            || !TryParseHottimeOfDay(info.Event_Time_End, out var endTime)
            || endTime <= startTime)
        {
            return false;
        }
        start = day.Date + startTime;
        end = day.Date + endTime;
        return true;
    }

    private HottimeInfo[] HottimeRows()
    {
        // A missing HotTime chart or null rows both give an empty array, so the callers' loops
        // just find nothing.
        return chartDatas.TryGetValue("HotTime", out var table)
            ? ((HottimeTable)table).rows ?? Array.Empty<HottimeInfo>()
            : Array.Empty<HottimeInfo>();
    }

    /// <summary>
    /// Scans today and the next seven days. A window never runs past the end of its own day, so a
    /// window active now must start today. Among active windows the earliest start wins. The
    /// boundary is that window's end, or else the earliest future start, or MaxValue when nothing
    /// is found.
    /// </summary>
    private HottimeInfo FindHottime(DateTime now, out DateTime boundary)
    {
        HottimeInfo current = null;
        var currentStart = DateTime.MaxValue;
        var currentEnd = DateTime.MinValue;
        var nextStart = DateTime.MaxValue;
        var rows = HottimeRows();
        // The bound is inclusive, so 8 days are checked and the same weekday next week is
        // included.
        for (var dayOffset = 0; dayOffset <= 7; dayOffset++)
        {
            var day = now.Date.AddDays(dayOffset);
            for (var index = 0; index < rows.Length; index++)
            {
                if (!TryGetHottimeWindow(rows[index], day, out var start, out var end))
                {
                    continue;
                }
                if (start <= now && now < end && start < currentStart)
                {
                    current = rows[index];
                    currentStart = start;
                    currentEnd = end;
                }
                if (start > now && start < nextStart)
                {
                    nextStart = start;
                }
            }
        }
        boundary = current != null ? currentEnd : nextStart;
        return current;
    }

    private void RefreshHottimeCache()
    {
        var now = ACManager.Instance.dateTime;
        // The cached result holds from the moment it was computed until the boundary. With no
        // hottime found, the boundary is MaxValue and the result stays cached until
        // ResetHottimeCache.
        if (now >= hottimeCacheFrom && now < hottimeCacheUntil)
        {
            return;
        }
        currentHottime = FindHottime(now, out var boundary);
        hottimeCacheFrom = now;
        hottimeCacheUntil = boundary;
    }

    public void ResetHottimeCache()
    {
        // Setting from above until makes the cached range empty, so the next lookup recomputes.
        hottimeCacheFrom = DateTime.MaxValue;
        hottimeCacheUntil = DateTime.MinValue;
    }

    public HottimeInfo GetCurrentHottime()
    {
        RefreshHottimeCache();
        return currentHottime;
    }

    public DateTime? GetHottimeBoundary()
    {
        RefreshHottimeCache();
        // Null means no hottime is active and none starts within the scanned days.
        return hottimeCacheUntil == DateTime.MaxValue ? (DateTime?)null : hottimeCacheUntil;
    }

    /// <summary>
    /// Returns the row with the earliest start strictly after now, whether or not a hottime is
    /// active. Ties keep the earlier row index.
    /// </summary>
    public HottimeInfo GetNextHottime()
    {
        var now = ACManager.Instance.dateTime;
        HottimeInfo next = null;
        var nextStart = DateTime.MaxValue;
        var rows = HottimeRows();
        for (var dayOffset = 0; dayOffset <= 7; dayOffset++)
        {
            var day = now.Date.AddDays(dayOffset);
            for (var index = 0; index < rows.Length; index++)
            {
                if (TryGetHottimeWindow(rows[index], day, out var start, out _)
                    && start > now && start < nextStart)
                {
                    next = rows[index];
                    nextStart = start;
                }
            }
        }
        return next;
    }

    private bool IsHottimeAvailable()
    {
        return HotTimeEnabled && CheckUnlock(ContentsCategory.HotTime, ContentsSubCategory.Main);
    }

    /// <summary>
    /// 핫타임 여부 확인
    /// </summary>
    public bool IsHottime()
    {
        // All three must hold: the feature flag, an active window, and the HotTime content unlock.
        return HotTimeEnabled && GetCurrentHottime() != null && IsHottimeAvailable();
    }

    /// <summary>
    /// 핫타임 보상 값 가져옴
    /// </summary>
    public float GetHottimeVal(CostType type)
    {
        // Without an active and unlocked hottime the bonus is 0. Otherwise the row supplies the
        // value for this currency.
        if (!HotTimeEnabled) return 0f;
        var hottime = GetCurrentHottime();
        if (hottime == null || !IsHottimeAvailable()) return 0f;

        return hottime.GetVal(type);
    }

    /// <summary>
    /// 핫타임 이벤트 UI 목록
    /// </summary>
    public List<HottimeList.Data> GetHottimeList()
    {
        return new List<HottimeList.Data>
        {
            new HottimeList.Data(CostType.Exp),
            new HottimeList.Data(CostType.Gold),
            new HottimeList.Data(CostType.EquipMTL),
            new HottimeList.Data(CostType.SkillMTL),
            new HottimeList.Data(CostType.AvatarMTL),
        };
    }
    #endregion

    #region Gacha
    /// <summary>
    /// Builds a map from (gacha type, level, rate-up flag) to rate rows. It returns early while
    /// both chart objects are the same ones last used. The cached sources are cleared before
    /// validation, so a failed validation leaves the map empty and the next call tries again.
    /// </summary>
    public void PrepareLocalGachaCatalog()
    {
        var catalog = GetChart<GachaCatalogTable>("GachaCatalog");
        var rates = GetChart<GachaRateTable>("GachaRate");
        // The non-null check on the catalog stops a missing chart from matching a cached source
        // that is also null.
        if (catalog != null && ReferenceEquals(catalog, localGachaCatalogSource)
            && ReferenceEquals(rates, localGachaRateSource))
        {
            return;
        }
        localGachaLinks.Clear();
        localGachaCatalogSource = null;
        localGachaRateSource = null;
        if (!TryValidateGachaCatalog(catalog, rates, out var error))
        {
            throw new InvalidOperationException(error);
        }
        // Both ToDictionary and Add throw on duplicate keys, so duplicate rate ids or duplicate
        // catalog links stop the build.
        var rateById = rates.rows.ToDictionary(x => x.GachaRateTable_ID);
        foreach (var link in catalog.rows)
        {
            localGachaLinks.Add((link.Gacha_Type, link.Gacha_Level, link.Rate_Up),
                rateById[link.GachaRateTable_Id]);
        }
        localGachaCatalogSource = catalog;
        localGachaRateSource = rates;
    }

    public bool HasLocalGachaRateUp(GachaType type, int level)
    {
        PrepareLocalGachaCatalog();
        return localGachaLinks.ContainsKey((type, level, true));
    }

    /// <summary>Activation stays with the sealed pack, but grade weights are local.</summary>
    public bool IsLocalGachaRateUpActive(GachaType type, int level)
    {
        // Rate-up counts only when the maximum obtainable equipment grade is at least 6, a rate-up
        // link exists, and the stored finish time is later than the game clock.
        if (GetMaxObtainableEquipmentGrade() < 6 || !HasLocalGachaRateUp(type, level))
        {
            return false;
        }
        var shopData = GetTable<User.ShopData>("ShopData");
        return shopData != null
            && shopData.gachaRateUpFinishTime.TryGetValue(type, out var finish)
            && !string.IsNullOrEmpty(finish)
            && finish.ToDateTime() > ACManager.Instance.dateTime;
    }

    private GachaRateInfo GetLocalGachaRate(GachaType type, int level, bool rateUp)
    {
        PrepareLocalGachaCatalog();
        // A missing link is an error, not a fallback to the regular rates.
        if (!localGachaLinks.TryGetValue((type, level, rateUp), out var row))
        {
            throw new InvalidOperationException(
                $"Missing ChartPack summon link: {type}/{level}/{rateUp}");
        }
        return row;
    }

    public double[] GetLocalGachaGradePercents(GachaType type, int level)
    {
        // While rate-up is active, both the rate row and the percentages come from the rate-up
        // link.
        var active = IsLocalGachaRateUpActive(type, level);
        return LocalGachaPolicy.GetGradePercents(
            GetLocalGachaRate(type, level, active), active, GetMaxObtainableEquipmentGrade());
    }

    /// <summary>
    /// Candidates are the non-limited rows at or below the maximum obtainable grade. The third
    /// value passed to each Candidate is the row's tier, skill type, costume type or artifact
    /// category. Artifacts are not filtered.
    /// </summary>
    private List<LocalGachaPolicy.Candidate> GetLocalGachaCandidates(GachaType type)
    {
        var maxGrade = GetMaxObtainableEquipmentGrade();
        switch (type)
        {
            case GachaType.Weapon:
                return GetChart<WeaponTable>("Weapon").rows
                    .Where(x => x.Limit == 0 && x.Grade <= maxGrade)
                    .Select(x => new LocalGachaPolicy.Candidate((int)x.WeaponTable_Id, x.Grade, x.Tier))
                    .ToList();
            case GachaType.Core:
                return GetChart<CoreTable>("Core").rows
                    .Where(x => x.Limit == 0 && x.Grade <= maxGrade)
                    .Select(x => new LocalGachaPolicy.Candidate((int)x.CoreTable_Id, x.Grade, x.Tier))
                    .ToList();
            case GachaType.Ring:
                return GetChart<RingTable>("Ring").rows
                    .Where(x => x.Limit == 0 && x.Grade <= maxGrade)
                    .Select(x => new LocalGachaPolicy.Candidate((int)x.RingTable_Id, x.Grade, x.Tier))
                    .ToList();
            case GachaType.Skill:
                return GetChart<SkillTable>("Skill").rows
                    .Where(x => x.Limit == 0 && x.Grade <= maxGrade)
                    .GroupBy(x => x.Skill_Id).Select(x => x.First())
                    .Select(x => new LocalGachaPolicy.Candidate(x.Skill_Id, x.Grade, (int)x.Skill_Type))
                    .ToList();
            case GachaType.Costume:
                var exclusive = GetExclusiveCostumeSetIds();
                return GetChart<CostumeTable>("Costume").rows
                    .Where(x => x.Limit == 0 && x.Grade <= maxGrade && !exclusive.Contains(x.Set_Id)
                        && IsUnlock(x.Open_Type, x.Open_Value))
                    .Select(x => new LocalGachaPolicy.Candidate(x.CostumeTable_Id,
                        x.Grade, (int)x.Costume_Type))
                    .ToList();
            case GachaType.Artifact:
                return GetChart<ArtifactTable>("Artifact").rows
                    .Select(x => new LocalGachaPolicy.Candidate(x.ArtifactTable_Id,
                        x.Grade, (int)x.Category))
                    .ToList();
            default:
                throw new InvalidOperationException("Unsupported local summon type: " + type);
        }
    }

    private GachaRewardList.Data MakeLocalGachaReward(GachaType type, LocalGachaPolicy.Entry entry)
    {
        var data = new GachaRewardList.Data
        {
            grade = entry.Grade,
            rewardData = new CostItem.Data { typeId = entry.ItemId, amount = 1 },
        };
        if (type == GachaType.Weapon || type == GachaType.Core || type == GachaType.Ring)
        {
            var equipmentType = type == GachaType.Weapon ? EquipmentList.Type.Weapon
                : type == GachaType.Core ? EquipmentList.Type.Core : EquipmentList.Type.Ring;
            // The user's equipment entry is looked up and created when absent. Its limitInfo grade
            // then replaces the grade from the draw.
            var equipment = GetEquipmentData(equipmentType, entry.ItemId)
                ?? UpdateEquipmentData(equipmentType, entry.ItemId);
            if (equipment?.limitInfo == null)
            {
                throw new InvalidOperationException("Missing summon equipment.");
            }
            data.grade = equipment.limitInfo.Grade;
            data.rewardData.type = CostItem.Type.EQUIPMENT;
        }
        else if (type == GachaType.Skill)
        {
            var skill = GetSkillData(entry.ItemId) ?? UpdateSkillData(entry.ItemId);
            if (skill?.limitInfo == null)
            {
                throw new InvalidOperationException("Missing summon skill.");
            }
            data.grade = skill.limitInfo.Grade;
            data.rewardData.type = CostItem.Type.SKILL;
        }
        else if (type == GachaType.Costume)
        {
            GetCostumeListDatas((CostumeParts)entry.Bucket, false);
            var costume = GetCostumeData(entry.ItemId);
            // The costume must exist after its parts list is loaded, and its parts must equal the
            // bucket that was drawn.
            if (costume?.info == null || (int)costume.parts != entry.Bucket)
            {
                throw new InvalidOperationException("Missing summon costume.");
            }
            data.rewardData.type = CostItem.Type.COSTUME;
        }
        else if (type == GachaType.Artifact)
        {
            var artifact = GetChart<ArtifactTable>("Artifact").rows
                .Single(x => x.ArtifactTable_Id == entry.ItemId);
            // Artifact grades of zero or below are shown as grade 1. The reward is paid as a
            // currency, so typeId is 0.
            data.grade = artifact.Grade > 0 ? artifact.Grade : 1;
            data.rewardData.typeId = 0;
            data.rewardData.type = CostItem.Type.COST;
            // The currency is the CostType named by the prefix plus the item id, and it must be a
            // defined member.
            if (!Enum.TryParse("Artifact_Res_Image_" + entry.ItemId, out CostType costType)
                || !Enum.IsDefined(typeof(CostType), costType))
            {
                throw new InvalidOperationException("Missing artifact reward currency.");
            }
            data.rewardData.costType = costType;
        }
        return data;
    }

    /// <summary>
    /// Rolls count rewards at the summon's current level, with the rate-up odds while rate-up is
    /// active. An ad summon rolls with the same odds.
    /// </summary>
    public List<GachaRewardList.Data> PrepareLocalSummon(SummonList.Data data, int count, bool ads)
    {
        // The distribution is built once from the current level's odds and candidates. Each of the
        // count draws then uses localGachaRandom, and a count of 0 gives an empty list.
        var active = IsLocalGachaRateUpActive(data.type, data.currentLevel);
        var distribution = LocalGachaPolicy.Build(GetLocalGachaRate(data.type, data.currentLevel, active),
            GetLocalGachaCandidates(data.type), active, GetMaxObtainableEquipmentGrade());
        var rewards = new List<GachaRewardList.Data>();
        for (int i = 0; i < count; i++)
            rewards.Add(MakeLocalGachaReward(data.type, distribution.Draw(localGachaRandom.NextDouble)));
        return rewards;
    }
    #endregion

    #region OfflineReward

    /// <summary> Stat에 오프라인 보상 업그레이드 값을 곱해줌 </summary>
    public double GetOfflineStat(Stat stat)
    {
        // Returns the offline row's possession value only when its stat type matches. Otherwise it
        // returns 0.
        if (currentOfflineInfo != null)
        {
            if (currentOfflineInfo.OfflineReward_Possesion_Type == stat)
            {
                return currentOfflineInfo.OfflineReward_Possesion_Value;
            }
        }

        return 0;
    }

    private void InitOfflineRewardInfo()
    {
        var periodData = GetTable<User.PeriodData>("PeriodicData");

        // A stored level of 0 is treated as unset and raised to 1 before the row lookup.
        if (periodData.OfflineLevel == 0) periodData.OfflineLevel = 1; //처음 오프라인 보상 레벨 1로 초기화

        currentOfflineInfo = FindOfflineRewardInfo(periodData.OfflineLevel);
    }

    public void LevelupOfflineReward()
    {
        // The level is raised before InitOfflineRewardInfo so the new row is loaded. Stats are
        // invalidated before the mission count and battle score read them.
        GetTable<User.PeriodData>("PeriodicData").OfflineLevel++;
        InitOfflineRewardInfo();
        StatusManager.InvalidateIfPresent();
        UpdateMissionCount(MissionType.OfflineReward_Level,
            GetTable<User.PeriodData>("PeriodicData").OfflineLevel);
        // The combat refresh scope is entered only when a player character exists, matching the
        // stat update inside.
        using (BattleScoreCombatRefreshScope.EnterIf(
            BattleManager.HasInstance
            && BattleManager.Instance.GetPlayerCharacter() != null))
        {
            Singleton<StatusManager>.Instance.UpdateBattleScore();
            // The player character is built from these stats, so refresh it too.
            if (BattleManager.HasInstance && BattleManager.Instance.GetPlayerCharacter() != null)
            {
                Singleton<BattleManager>.Instance.UpdatePlayerCharacterStat();
            }
        }
    }

    /// <summary>Duration, level and payout are evaluated once for a popup display.</summary>
    public OfflineRewardSnapshot GetOfflineRewardSnapshot()
    {
        var periodData = GetTable<User.PeriodData>("PeriodicData");
        if (periodData.OfflineLevel == 0) periodData.OfflineLevel = 1;
        var row = FindOfflineRewardInfo(periodData.OfflineLevel);
        var seconds = periodData.GetOfflineDuration();
        // Minutes are rounded down. For example, 179 seconds gives 2 minutes, and anything under
        // 60 seconds gives an empty reward list.
        var minutes = Mathf.FloorToInt(seconds / 60f);
        return new OfflineRewardSnapshot
        {
            durationSeconds = seconds,
            durationMinutes = minutes,
            rewardDatas = minutes > 0 ? GetOfflineRewardDatas(row, minutes) : new List<CostItem.Data>(),
        };
    }

    /// <summary>오프라인 보상 값 가져옴</summary>
    public List<CostItem.Data> GetOfflineRewardDatas()
    {
        return GetOfflineRewardSnapshot().rewardDatas;
    }

    /// <summary>
    /// Rewards are based on the current Normal stage. Exp and gold each equal the stage value times
    /// enemies per minute times the player's rate times minutes; for example 10 × 3 × 1.5 × 20 =
    /// 900. The three materials use the same formula without a rate. A duration of zero or less
    /// returns an empty list.
    /// </summary>
    public List<CostItem.Data> GetOfflineRewardDatas(OfflineRewardInfo rewardInfo, int duration)
    {
        var stageInfo = GetStageData(BattleManager.Type.Normal, GetStageIdx(BattleManager.Type.Normal));

        List<CostItem.Data> datas = new List<CostItem.Data>();

        double exp = 0;
        double gold = 0;
        double equipmtl = 0;
        double skillmtl = 0;
        double avatarmtl = 0;

        if (duration > 0)
        {
            exp = stageInfo.GetOfflineRewardValue(CostType.Exp) * rewardInfo.OfflineReward_Enemy_Per_Minute * Singleton<StatusManager>.Instance.ExpRate * duration;
            gold = stageInfo.GetOfflineRewardValue(CostType.Gold) * rewardInfo.OfflineReward_Enemy_Per_Minute * Singleton<StatusManager>.Instance.GoldRate * duration;
            equipmtl = stageInfo.GetOfflineRewardValue(CostType.EquipMTL) * rewardInfo.OfflineReward_Enemy_Per_Minute * duration;
            skillmtl = stageInfo.GetOfflineRewardValue(CostType.SkillMTL) * rewardInfo.OfflineReward_Enemy_Per_Minute * duration;
            avatarmtl = stageInfo.GetOfflineRewardValue(CostType.AvatarMTL) * rewardInfo.OfflineReward_Enemy_Per_Minute * duration;

            // The five entries are always added in this order: Exp, Gold, EquipMTL, SkillMTL,
            // AvatarMTL.
            datas.Add(new CostItem.Data { type = CostItem.Type.COST, costType = CostType.Exp, amount = exp });
            datas.Add(new CostItem.Data { type = CostItem.Type.COST, costType = CostType.Gold, amount = gold });
            datas.Add(new CostItem.Data { type = CostItem.Type.COST, costType = CostType.EquipMTL, amount = equipmtl });
            datas.Add(new CostItem.Data { type = CostItem.Type.COST, costType = CostType.SkillMTL, amount = skillmtl });
            datas.Add(new CostItem.Data { type = CostItem.Type.COST, costType = CostType.AvatarMTL, amount = avatarmtl });
        }

        return datas;
    }

    public void SetOnlineTime()
    {
        // The access time is updated only when PeriodicData is loaded. Otherwise the call does
        // nothing.
        if (userDatas.ContainsKey("PeriodicData"))
        {
            var data = (User.PeriodData)userDatas["PeriodicData"];
            data.SetRecentAccess();
        }
    }

    /// <summary>
    /// Unlike SetOnlineTime, this casts without checking, so PeriodicData must already be loaded.
    /// The claimed seconds are passed on unchanged.
    /// </summary>
    public void GetOfflineReward(int claimedDurationSeconds)
    {
        ((User.PeriodData) userDatas["PeriodicData"]).GetOfflineReward(claimedDurationSeconds);
    }
    #endregion
}
