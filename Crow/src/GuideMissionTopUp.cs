using System;
using System.Collections.Generic;

// Resolves the growth gold a guide mission needs so the popup can add a
// claimable "fill the shortfall to N" deal. Mission target N means reaching
// growth level N, so the price of each step comes from the growth row's
// stat-grow cost curve.
public static class GuideMissionTopUp
{
    // A free 0-gold step is still charged at this minimum.
    private const double MinStepCost = 1d;

    // The top-up item, or null when there is nothing to top up.
    public static CostItem.Data ResolveNextMissionTopUp(Chart.GuideMissionInfo next)
    {
        if (next == null || next.Mission_Type != Chart.MissionType.Growth_StatGrow_Level)
        {
            return null;
        }

        if (next.Mission_Id <= 0)
        {
            return null;
        }

        GrowthLevelupList.Data row = FindGrowthRow(next.Mission_Id);
        if (row == null || row.info == null)
        {
            return null;
        }

        Chart.CostType type = row.info.StatGrow_Price_Type;
        double required = RequiredCost(row.level, row.info.Max_Stat_Level_Count, next.Mission_Value, row.GetCostAtLevel);
        double shortfall = ComputeShortfall(required, Singleton<DataManager>.Instance.GetCurrentCost(type));
        if (shortfall <= 0d)
        {
            return null;
        }

        return new CostItem.Data { type = CostItem.Type.COST, costType = type, amount = shortfall };
    }

    // Gold needed to reach the mission target level from the player's current
    // level. Every step is charged at least one coin. 0 when the curve cannot
    // be read, which the caller treats as "no top-up".
    public static double RequiredCost(int currentLevel, int maxLevel, double missionTarget, Func<int, double> costAtLevel)
    {
        if (costAtLevel == null || double.IsNaN(missionTarget) || double.IsInfinity(missionTarget))
        {
            return 0d;
        }

        // A fractional target rounds up and is capped at the max level. For example, 12.2 with max
        // 10 gives 10.
        int target = (int)Math.Min(Math.Ceiling(missionTarget), maxLevel);
        double required = 0d;
        // costAtLevel(L) prices the step from L to L+1. From level 3 to target 5 this sums
        // costAtLevel(3) and costAtLevel(4). At or past the target it returns 0.
        for (int level = Math.Max(0, currentLevel); level < target; level++)
        {
            double step = costAtLevel(level);
            if (double.IsNaN(step) || double.IsInfinity(step))
            {
                // One unreadable step voids the whole total instead of returning a partial sum.
                return 0d;
            }
            required += step > 0d ? step : MinStepCost;
        }

        return required;
    }

    // Whole coins to add so the wallet reaches `required`; 0 when free, already
    // funded, or the required total is not a usable number.
    public static double ComputeShortfall(double required, double owned)
    {
        if (double.IsNaN(required) || double.IsInfinity(required) || required <= 0d)
        {
            return 0d;
        }

        // A NaN or negative wallet counts as empty.
        if (double.IsNaN(owned) || owned < 0d)
        {
            owned = 0d;
        }

        double shortfall = required - owned;
        // Written as a negated test so a NaN difference also yields 0.
        if (!(shortfall > 0d))
        {
            return 0d;
        }

        // Rounds up to whole coins, for example 10.2 becomes 11.
        return Math.Ceiling(shortfall);
    }

    private static GrowthLevelupList.Data FindGrowthRow(int id)
    {
        List<GrowthLevelupList.Data> rows = Singleton<DataManager>.Instance.GetGrowthLevelupDatas();
        if (rows == null)
        {
            return null;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            // The first row with a matching id wins.
            if (rows[i] != null && rows[i].id == id)
            {
                return rows[i];
            }
        }

        return null;
    }
}
