/*
 * Decides whether a user's new-user mission progress is still active at a given UTC time. IsActive
 * first runs HasValidProgressData, which checks that the stored mission and bonus arrays are
 * present, non-empty and equal in length, and that their ids match the chart rows exactly as a
 * set. It then requires a positive finite period, parses the stored start date and checks the time
 * window. Progress stays active only while some bonus is still unreceived. Inputs are only read.
 */
using System;
using System.Globalization;

/// <summary>
/// 신규유저 미션 진행 적격성 순수 규칙.
/// </summary>
public static class NewMissionPolicy
{
    private const string StartDateFormat = "yyyy-MM-dd";

    public static bool IsActive(User.MissionData data,
        Chart.NewMissionTable missionTable, Chart.NewMissionBonusTable bonusTable,
        DateTime currentUtc, double progressPeriodDays)
    {
        if (!HasValidProgressData(data, missionTable, bonusTable))
        {
            return false;
        }
        if (double.IsNaN(progressPeriodDays) || double.IsInfinity(progressPeriodDays) || progressPeriodDays <= 0d)
        {
            return false;
        }
        DateTime start;
        // Exact parsing with AssumeUniversal and AdjustToUniversal reads the date as UTC midnight,
        // whatever the device time zone. A null or malformed string returns false.
        if (!DateTime.TryParseExact(data.NewMissionStartDate, StartDateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start))
        {
            return false;
        }
        // The start is included and the end excluded, and fractional periods work: 7.5 days from
        // midnight ends at 12:00 UTC seven days later.
        if (currentUtc < start || currentUtc >= start.AddDays(progressPeriodDays))
        {
            return false;
        }
        // Once every bonus is received, progress ends early even inside the window. An empty bonus
        // array never reaches here, because validation rejects length 0.
        for (int i = 0; i < data.NewMissionBonusReceives.Length; i++)
        {
            if (!data.NewMissionBonusReceives[i])
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasValidProgressData(User.MissionData data,
        Chart.NewMissionTable missionTable, Chart.NewMissionBonusTable bonusTable)
    {
        if (data == null || data.NewMissionDateCount < 1)
        {
            return false;
        }
        if (data.NewMissionIds == null || data.NewMissionCounts == null || data.NewMissionReceives == null
            || data.NewMissionIds.Length == 0
            || data.NewMissionIds.Length != data.NewMissionCounts.Length
            || data.NewMissionIds.Length != data.NewMissionReceives.Length)
        {
            return false;
        }
        if (data.NewMissionBonusIds == null || data.NewMissionBonusReceives == null
            || data.NewMissionBonusIds.Length == 0
            || data.NewMissionBonusIds.Length != data.NewMissionBonusReceives.Length)
        {
            return false;
        }
        return HasMatchingMissionIds(data.NewMissionIds, missionTable?.rows)
            && HasMatchingBonusIds(data.NewMissionBonusIds, bonusTable?.rows);
    }

    private static bool HasMatchingMissionIds(int[] storedIds, Chart.NewMissionInfo[] rows)
    {
        if (rows == null || storedIds.Length != rows.Length)
        {
            return false;
        }
        // Chart ids must be positive and unique. Each stored id must then remove one of them, so a
        // repeated stored id fails on its second Remove. For example, rows {3,5} with stored {5,3}
        // pass, while stored {3,3} fails.
        var remaining = new System.Collections.Generic.HashSet<int>();
        for (int i = 0; i < rows.Length; i++)
        {
            if (rows[i] == null || rows[i].NewMissionTable_Id <= 0 || !remaining.Add(rows[i].NewMissionTable_Id))
            {
                return false;
            }
        }
        for (int i = 0; i < storedIds.Length; i++)
        {
            if (!remaining.Remove(storedIds[i]))
            {
                return false;
            }
        }
        return remaining.Count == 0;
    }

    private static bool HasMatchingBonusIds(int[] storedIds, Chart.NewMissionBonusInfo[] rows)
    {
        if (rows == null || storedIds.Length != rows.Length)
        {
            return false;
        }
        // Same set match as for missions, applied to the bonus rows.
        var remaining = new System.Collections.Generic.HashSet<int>();
        for (int i = 0; i < rows.Length; i++)
        {
            if (rows[i] == null || rows[i].NewMissionBonusTable_Id <= 0 || !remaining.Add(rows[i].NewMissionBonusTable_Id))
            {
                return false;
            }
        }
        for (int i = 0; i < storedIds.Length; i++)
        {
            if (!remaining.Remove(storedIds[i]))
            {
                return false;
            }
        }
        return remaining.Count == 0;
    }
}
