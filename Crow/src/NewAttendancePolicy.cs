using System;
using System.Collections.Generic;

/// <summary>
/// 신규유저 출석 규칙.
/// </summary>
public static class NewAttendancePolicy
{
    public const int ExpectedDayCount = 7;

    /// <summary>영속 적격성과 리뷰 모드만 입장을 허용한다.</summary>
    public static bool IsEligible(bool persistedEligibility, bool reviewMode)
    {
        return persistedEligibility || reviewMode;
    }

    /// <summary>
    /// 연속 출석 계산.
    /// 이전 날짜 보너스를 수령했고 날짜가 정확히 1일 차이면 이어붙이고, 그 외엔 1로 시작한다.
    /// </summary>
    public static int CalculateContinueCount(bool receivedPreviousDayBonus, int currentContinueCount,
        DateTime previousDateUtc, DateTime currentDateUtc)
    {
        if (!receivedPreviousDayBonus) return 1;
        // Only the calendar date counts, and Kind is ignored. Any distance other than exactly 1,
        // including 0 or negative, restarts at 1.
        int dayDistance = (currentDateUtc.Date - previousDateUtc.Date).Days;
        if (dayDistance != 1) return 1;
        // A stored count of 0 or below is treated as 1, so the result is at least 2.
        return Math.Max(1, currentContinueCount) + 1;
    }

    public static bool IsValidRewardGrant(Chart.NewAttendanceRewardType type, double value)
    {
        if (type == Chart.NewAttendanceRewardType.None) return false;
        // Rejects integers cast into the enum that have no named member.
        if (!Enum.IsDefined(typeof(Chart.NewAttendanceRewardType), type)) return false;
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d) return false;
        if (type == Chart.NewAttendanceRewardType.Costume)
        {
            // A Costume value must be a whole number that fits in int, so converting it loses
            // nothing.
            return value == Math.Floor(value) && value <= int.MaxValue;
        }
        return true;
    }

    /// <summary>
    /// 출석 테이블 date 집합 검증.
    /// 7칸이고 1-7 date가 중복 없이 모두 있어야 한다.
    /// </summary>
    public static bool HasValidDates(IReadOnlyList<int> dates, int itemCount)
    {
        if (dates == null || itemCount != ExpectedDayCount || dates.Count != itemCount)
        {
            return false;
        }
        // Size 8 lets dates 1-7 index directly. Slot 0 is unused.
        var seen = new bool[ExpectedDayCount + 1];
        for (int i = 0; i < dates.Count; i++)
        {
            int date = dates[i];
            if (date < 1 || date > ExpectedDayCount || seen[date])
            {
                return false;
            }
            seen[date] = true;
        }
        return true;
    }

    /// <summary>
    /// 테이블 검증 — 모든 행이 있고 date 집합이 <see cref="HasValidDates"/>를 통과해야 한다.
    /// </summary>
    public static bool IsValidTable(Chart.NewAttendanceTable table, int itemCount)
    {
        if (table?.rows == null)
        {
            return false;
        }
        var dates = new int[table.rows.Length];
        for (int i = 0; i < table.rows.Length; i++)
        {
            if (table.rows[i] == null) return false;
            dates[i] = table.rows[i].date;
        }
        return HasValidDates(dates, itemCount);
    }
}
