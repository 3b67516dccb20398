using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// 이벤트 EventInfo 테이블의 Event_Start_Date/End_Date 윈도우 계산기.
/// chart 날짜는 UTC로 파싱하고 Unix epoch 초로 환산. 시작은 포함, 끝 다음 초부터 제외.
/// 조회 키는 (Event_Id, Type).
/// </summary>
public sealed class SeasonEventSchedule
{
    /// <summary>
    /// H accepts one- or two-digit hours. DateTimeStyles.None leaves the parsed Kind unspecified,
    /// and ToEpochSeconds reads the ticks as UTC regardless.
    /// </summary>
    public const string ChartDateFormat = "MM/dd/yyyy H:mm:ss";
    public const long SecondsPerDay = 86400;
    public const long SecondsPerWeek = 604800;
    // 1970-01-01T00:00:00Z의 DateTime 틱 값.
    private const long EpochTicks = 621355968000000000;
    private const long TicksPerSecond = TimeSpan.TicksPerSecond;

    /// <summary>
    /// Half-open window: Start is included and EndExclusive is chart end + 1 second. A chart end of
    /// 23:59:59 closes exactly at the following midnight.
    /// </summary>
    private readonly struct Window
    {
        public readonly long Start;
        public readonly long EndExclusive;
        public Window(long start, long endExclusive) { Start = start; EndExclusive = endExclusive; }
        public bool Contains(long now) { return Start <= now && now < EndExclusive; }
    }

    private sealed class EventWindows
    {
        public readonly int EventId;
        public readonly Dictionary<Chart.EventType, List<Window>> ByType = new Dictionary<Chart.EventType, List<Window>>();
        public EventWindows(int eventId) { EventId = eventId; }
    }

    private readonly Dictionary<int, EventWindows> events = new Dictionary<int, EventWindows>();
    /// <summary>
    /// Kept sorted once the constructor finishes. IsRejected does a linear scan over it.
    /// </summary>
    private readonly List<int> rejectedEventIds = new List<int>();

    /// <summary>검증에서 거부된(유효하지 않은 윈도우) EventId 목록(정렬됨). preflight / 진단 노출.</summary>
    public IReadOnlyList<int> RejectedEventIds { get { return rejectedEventIds; } }

    public bool IsRejected(int eventId)
    {
        return rejectedEventIds.Contains(eventId);
    }

    public int EventCount { get { return events.Count; } }

    /// <param name="logError">
    /// 검증에서 거부된 행을 보고하는 콜백(null이면 무음). <see cref="rejectedEventIds"/>에도 모은다.
    /// </param>
    public SeasonEventSchedule(IEnumerable<Chart.EventInfoInfo> rows, Action<string> logError = null)
    {
        if (rows == null) return;
        // This local set shadows the field on purpose. It gathers rejections during both passes
        // and is copied into the field at the end.
        HashSet<int> rejectedEventIds = new HashSet<int>();
        // There are two passes because an invalid row anywhere in the input must reject its whole
        // event, including valid rows of that event read earlier.
        List<(int eventId, Chart.EventType type, long start, long endExclusive)> normalized = new List<(int, Chart.EventType, long, long)>();
        foreach (var row in rows)
        {
            if (row == null) continue;
            long start, endInclusive;
            if (!TryParseChartSeconds(row.Event_Start_Date, out start)
                || !TryParseChartSeconds(row.Event_End_Date, out endInclusive)
                || start > endInclusive)
            {
                // Reject the event outright; partially applying its rows could leave a mission type
                // missing while another type resolves, changing mission availability silently.
                if (rejectedEventIds.Add(row.Event_Id) && logError != null)
                    logError("[SeasonEventSchedule] Event " + row.Event_Id + " row " + row.EventInfoTable_Id
                        + " has an invalid window ('" + row.Event_Start_Date + "' - '" + row.Event_End_Date
                        + "'); the event is treated as closed.");
                continue;
            }
            // start == endInclusive is allowed and gives a one-second window.
            normalized.Add((row.Event_Id, row.Type, start, endInclusive + 1));
        }
        foreach (var row in normalized)
        {
            if (rejectedEventIds.Contains(row.eventId)) continue;
            EventWindows entry;
            if (!events.TryGetValue(row.eventId, out entry))
            {
                entry = new EventWindows(row.eventId);
                events.Add(row.eventId, entry);
            }
            List<Window> windows;
            if (!entry.ByType.TryGetValue(row.type, out windows))
            {
                windows = new List<Window>(1);
                entry.ByType.Add(row.type, windows);
            }
            windows.Add(new Window(row.start, row.endExclusive));
        }
        // Sorting makes the diagnostic list independent of the input row order.
        this.rejectedEventIds.AddRange(rejectedEventIds);
        this.rejectedEventIds.Sort();
    }

    public static bool TryParseChartSeconds(string source, out long seconds)
    {
        seconds = 0;
        if (string.IsNullOrEmpty(source)) return false;
        DateTime parsed;
        if (!DateTime.TryParseExact(source.Trim(), ChartDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return false;
        seconds = ToEpochSeconds(parsed);
        return true;
    }

    /// <summary>
    /// Kind is never consulted, so callers must pass UTC ticks. A local DateTime would be shifted
    /// by the device's offset.
    /// </summary>
    public static long ToEpochSeconds(DateTime utc)
    {
        // Floor (not ToUniversalTime, which would depend on the device's time zone), toward the
        // earlier instant — negative seconds for pre-1970 dates.
        return FloorDiv(utc.Ticks - EpochTicks, TicksPerSecond);
    }

    /// <summary>
    /// Rounds toward negative infinity instead of zero. -5,000,000 ticks gives -1 second, not 0.
    /// </summary>
    private static long FloorDiv(long value, long divisor)
    {
        long quotient = value / divisor;
        if (value % divisor != 0 && (value < 0) != (divisor < 0)) quotient -= 1;
        return quotient;
    }

    /// <summary>
    /// Inverse of ToEpochSeconds for whole seconds. A result outside the DateTime range makes the
    /// constructor throw.
    /// </summary>
    public static DateTime FromEpochSeconds(long seconds)
    {
        return new DateTime(seconds * TicksPerSecond + EpochTicks, DateTimeKind.Utc);
    }

    public bool IsOpen(int eventId, Chart.EventType type, DateTime nowUtc)
    {
        return IsOpen(eventId, type, ToEpochSeconds(nowUtc));
    }

    /// <summary>해당 이벤트 타입의 윈도우 행이 존재하는지(열림 여부와 무관).</summary>
    public bool HasWindow(int eventId, Chart.EventType type)
    {
        EventWindows entry;
        List<Window> windows;
        return events.TryGetValue(eventId, out entry) && entry.ByType.TryGetValue(type, out windows) && windows.Count > 0;
    }

    public bool IsOpen(int eventId, Chart.EventType type, long nowSeconds)
    {
        Window unusedWindow;
        return TryFindOpen(eventId, type, nowSeconds, out unusedWindow);
    }

    /// <summary>
    /// 해당 타입 윈도우가 열려 있을 때 윈도우 끝(end_date 시각)까지 남은 초.
    /// 닫혀 있거나 행이 없으면 0. 표시용 — 판정은 <see cref="IsOpen(int,Chart.EventType,long)"/>가 한다.
    /// int 범위를 넘는 값은 int.MaxValue로 포화한다.
    /// </summary>
    public int RemainTime(int eventId, Chart.EventType type, DateTime nowUtc)
    {
        long now = ToEpochSeconds(nowUtc);
        Window window;
        if (!TryFindOpen(eventId, type, now, out window)) return 0;
        // Counts to the chart's inclusive end second. With end 12:00:00 and now 11:59:50, the
        // result is 12:00:01 - 1 - 11:59:50 = 10. It is 0 during the final open second.
        long remaining = window.EndExclusive - 1 - now;
        return remaining > int.MaxValue ? int.MaxValue : (int)remaining;
    }

    /// <summary>
    /// 현재 진행 중인 시즌 이벤트의 front 이벤트 id.
    /// 열린 미션 윈도우 중 start가 가장 늦은 이벤트(공동이면 id가 큰 쪽). 없으면 0.
    /// </summary>
    public int Featured(DateTime nowUtc)
    {
        return Featured(ToEpochSeconds(nowUtc));
    }

    public int Featured(long nowSeconds)
    {
        // 0 means no open Mission window.
        int featured = 0;
        long latestStart = long.MinValue;
        foreach (EventWindows entry in events.Values)
        {
            Window window;
            // Only Mission windows decide the featured event. Reward and Shop windows are ignored
            // here.
            if (!TryFindOpen(entry, Chart.EventType.Mission, nowSeconds, out window)) continue;
            if (window.Start > latestStart || (window.Start == latestStart && entry.EventId > featured))
            {
                featured = entry.EventId;
                latestStart = window.Start;
            }
        }
        return featured;
    }

    /// <summary>
    /// 진행 중인 tail 이벤트들 — featured를 제외하고 reward/shop 윈도우가 열린 이벤트 id 목록.
    /// 열린 reward/shop 윈도우의 최대 start 내림차순(동률이면 id 내림차순)으로 정렬한다.
    /// </summary>
    public List<int> TailEvents(DateTime nowUtc)
    {
        return TailEvents(ToEpochSeconds(nowUtc));
    }

    public List<int> TailEvents(long nowSeconds)
    {
        // The featured event is left out even when its own Reward or Shop window is open.
        int featured = Featured(nowSeconds);
        var entries = new List<(int eventId, long scheduleTime)>();
        foreach (EventWindows entry in events.Values)
        {
            if (entry.EventId == featured) continue;
            Window window;
            bool hasReward = TryFindOpen(entry, Chart.EventType.Reward, nowSeconds, out window);
            Window shopWindow;
            bool hasShop = TryFindOpen(entry, Chart.EventType.Shop, nowSeconds, out shopWindow);
            if (!hasReward && !hasShop) continue;
            // When both Reward and Shop are open, the later of the two starts is used as the sort
            // key.
            long scheduleTime = hasReward ? window.Start : shopWindow.Start;
            if (hasReward && hasShop && shopWindow.Start > scheduleTime) scheduleTime = shopWindow.Start;
            entries.Add((entry.EventId, scheduleTime));
        }
        entries.Sort((a, b) =>
        {
            int byTime = b.scheduleTime.CompareTo(a.scheduleTime);
            return byTime != 0 ? byTime : b.eventId.CompareTo(a.eventId);
        });
        var ids = new List<int>(entries.Count);
        for (int i = 0; i < entries.Count; i++) ids.Add(entries[i].eventId);
        return ids;
    }

    /// <summary>
    /// 관련 이벤트 ID — 윈도우 중 하나라도 지금 열려 있거나 lookahead 안에 시작하는 모든 이벤트.
    /// 이벤트 ID 오름차순 반환.
    /// </summary>
    public List<int> RelevantEvents(DateTime nowUtc, TimeSpan lookahead)
    {
        long now = ToEpochSeconds(nowUtc);
        // Fractional lookahead seconds are truncated. Matches are windows open now or starting in
        // (now, into].
        long into = now + (long)lookahead.TotalSeconds;
        var relevant = new List<int>();
        foreach (EventWindows entry in events.Values)
        {
            bool match = false;
            foreach (List<Window> windows in entry.ByType.Values)
            {
                for (int i = 0; i < windows.Count && !match; i++)
                {
                    Window window = windows[i];
                    if (window.Contains(now) || (window.Start > now && window.Start <= into)) match = true;
                }
                if (match) break;
            }
            if (match) relevant.Add(entry.EventId);
        }
        relevant.Sort();
        return relevant;
    }

    /// <summary>
    /// nowUtc 이후 가장 가까운 경계(다음 UTC 자정, 윈도우 시작/끝 시각, 미션 주간 리셋 시각).
    /// </summary>
    public DateTime NextBoundaryUtc(DateTime nowUtc)
    {
        return FromEpochSeconds(NextBoundarySeconds(ToEpochSeconds(nowUtc)));
    }

    /// <returns>
    /// 유닉스 초.
    /// </returns>
    public long NextBoundarySeconds(long now)
    {
        // The fallback is the next UTC midnight. FloorDiv keeps this correct before 1970. Example:
        // now = 90000 gives 172800.
        long best = (FloorDiv(now, SecondsPerDay) + 1) * SecondsPerDay;
        foreach (EventWindows entry in events.Values)
        {
            foreach (KeyValuePair<Chart.EventType, List<Window>> pair in entry.ByType)
            {
                List<Window> windows = pair.Value;
                for (int i = 0; i < windows.Count; i++)
                {
                    Window window = windows[i];
                    if (window.Start > now && window.Start < best) best = window.Start;
                    // EndExclusive is the first closed second, so the boundary lands exactly when
                    // the window closes.
                    if (window.EndExclusive > now && window.EndExclusive < best) best = window.EndExclusive;
                    // 미션 주간 리셋은 창 시작 기준 7일 배수에 걸린다.
                    if (pair.Key == Chart.EventType.Mission && window.Contains(now))
                    {
                        // now >= Start here, so plain division floors. Example: Start 0, now
                        // 604810 gives 1209600. A reset after the window's end loses to
                        // EndExclusive.
                        long nextWeeklyReset = window.Start + ((now - window.Start) / SecondsPerWeek + 1) * SecondsPerWeek;
                        if (nextWeeklyReset < best) best = nextWeeklyReset;
                    }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// 지금 열린 윈도우(모든 타입) 중 가장 이른 시작 초. 이벤트가 없거나 닫혀 있으면 -1.
    /// </summary>
    public long OccurrenceStart(int eventId, long nowSeconds)
    {
        EventWindows entry;
        if (!events.TryGetValue(eventId, out entry)) return -1;
        // -1 means the event is unknown or has no open window of any type.
        long best = -1;
        foreach (KeyValuePair<Chart.EventType, List<Window>> pair in entry.ByType)
        {
            for (int i = 0; i < pair.Value.Count; i++)
            {
                Window window = pair.Value[i];
                if (!window.Contains(nowSeconds)) continue;
                if (best < 0 || window.Start < best) best = window.Start;
            }
        }
        return best;
    }

    /// <summary>
    /// 주간 순번(열린 미션 윈도우 start 기준 7일 단위, 0부터).
    /// 윈도우 밖이면 -1(닫힘).
    /// </summary>
    public int WeekIndex(int eventId, DateTime nowUtc)
    {
        return WeekIndex(eventId, ToEpochSeconds(nowUtc));
    }

    public int WeekIndex(int eventId, long nowSeconds)
    {
        Window window;
        if (!TryFindOpen(eventId, Chart.EventType.Mission, nowSeconds, out window)) return -1;
        // Whole weeks since the open Mission window started. 8 days in gives 1.
        return (int)((nowSeconds - window.Start) / SecondsPerWeek);
    }

    public static bool IsNewWeekPeriod(int storedWeekIndex, int currentWeekIndex)
    {
        // A closed current period (-1) never counts as a new week. A stored -1 with current 0 does
        // count.
        return currentWeekIndex >= 0 && storedWeekIndex < currentWeekIndex;
    }

    /// <summary>
    /// 열린 해당 타입 윈도우. 겹칠 때는 start가 가장 늦은 것을 택한다.
    /// </summary>
    private bool TryFindOpen(int eventId, Chart.EventType type, long now, out Window window)
    {
        window = default(Window);
        EventWindows entry;
        return events.TryGetValue(eventId, out entry) && TryFindOpen(entry, type, now, out window);
    }

    private static bool TryFindOpen(EventWindows entry, Chart.EventType type, long now, out Window window)
    {
        window = default(Window);
        List<Window> windows;
        if (!entry.ByType.TryGetValue(type, out windows)) return false;
        bool found = false;
        for (int i = 0; i < windows.Count; i++)
        {
            if (!windows[i].Contains(now)) continue;
            // Among overlapping open windows the latest start wins. On equal starts the one listed
            // first is kept.
            if (!found || windows[i].Start > window.Start) window = windows[i];
            found = true;
        }
        return found;
    }
}
