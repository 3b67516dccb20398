using System.Collections.Generic;

// Pure rules for the guide-mission highlight and the in-game tutorial.
public static class GuideMissionPolicy
{
    // The one mission the guide currently points at, plus every LATER entry
    // whose completion carries a count to report. Earlier rows never qualify.
    public static List<Chart.GuideMissionInfo> BuildTrackedInfos(
        Chart.GuideMissionInfo[] rows,
        int currentGuideIndex)
    {
        var tracked = new List<Chart.GuideMissionInfo>();
        // An index of 0 or below means no guide is active, so nothing is tracked.
        if (rows == null || currentGuideIndex <= 0)
        {
            return tracked;
        }

        for (int i = 0; i < rows.Length; i++)
        {
            Chart.GuideMissionInfo row = rows[i];
            if (row == null || row.GuideMission_Id == 0)
            {
                continue;
            }

            // Every row sharing the current Sort_Index is tracked, not just the first.
            if (row.Sort_Index == currentGuideIndex ||
                (row.Sort_Index > currentGuideIndex && row.Count_Check))
            {
                tracked.Add(row);
            }
        }

        return tracked;
    }

    // True across the exact threshold crossing on the current guide mission.
    public static bool ShouldAdvanceAutomatically(Chart.GuideMissionInfo info, int currentGuideIndex, double previousCount, double currentCount)
    {
        // The strict and inclusive bounds make this fire only on the frame that crosses the value.
        // A count that was already at the target gives false.
        return info != null &&
               info.Sort_Index == currentGuideIndex &&
               info.Mission_Completion_Type == Chart.GuideMissionCompletionType.Automatic &&
               previousCount < info.Mission_Value &&
               currentCount >= info.Mission_Value;
    }
}
