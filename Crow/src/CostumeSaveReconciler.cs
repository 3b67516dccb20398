using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Load-time repairs of the saved costume data against the Costume chart. Each method changes the
/// record in place and returns true only when something changed, so the caller saves only then.
/// </summary>
public static class CostumeSaveReconciler
{
    /// <summary>
    /// Unequips every equipped costume whose id is not in the chart.
    /// </summary>
    public static bool ClearStaleEquips(User.PlayerData player, IEnumerable<int> chartIds)
    {
        if (player.CostumeEquipments == null)
            return false;

        var ids = new HashSet<int>(chartIds);
        bool changed = false;
        foreach (var equip in player.CostumeEquipments)
        {
            if (equip == null || equip.id == 0 || ids.Contains(equip.id))
                continue;

            equip.id = 0;
            equip.level = 0;
            equip.limit = 0;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Rebuilds the parallel arrays in chart order: chart ids missing from the save are added as
    /// not owned, saved ids no longer in the chart are dropped. A not owned costume (level 0 or
    /// less) is stored as level 0, limit 0.
    /// </summary>
    public static bool Reconcile(User.EquipmentData costume, int[] chartIds)
    {
        var id = new int[chartIds.Length];
        var level = new int[chartIds.Length];
        var limit = new int[chartIds.Length];
        var count = new double[chartIds.Length];

        for (int i = 0; i < chartIds.Length; i++)
        {
            id[i] = chartIds[i];
            int old = costume.Id == null ? -1 : Array.IndexOf(costume.Id, chartIds[i]);
            if (old < 0)
                continue;

            level[i] = costume.Level != null && old < costume.Level.Length ? costume.Level[old] : 0;
            limit[i] = costume.Limit != null && old < costume.Limit.Length ? costume.Limit[old] : 0;
            count[i] = costume.Count != null && old < costume.Count.Length ? costume.Count[old] : 0;
            if (level[i] <= 0)
            {
                level[i] = 0;
                limit[i] = 0;
            }
        }

        if (Same(costume.Id, id) && Same(costume.Level, level) && Same(costume.Limit, limit) && Same(costume.Count, count))
            return false;

        costume.Id = id;
        costume.Level = level;
        costume.Limit = limit;
        costume.Count = count;
        return true;
    }

    /// <summary>
    /// Keeps each limit within 0 and the chart's max limit for the id; an id the chart does not
    /// know (max -1) gets 0.
    /// </summary>
    public static bool ClampToChart(User.EquipmentData costume, Func<int, int> getMaxLimit)
    {
        if (costume.Id == null || costume.Limit == null)
            return false;

        bool changed = false;
        for (int i = 0; i < costume.Id.Length && i < costume.Limit.Length; i++)
        {
            int maxLimit = Math.Max(getMaxLimit(costume.Id[i]), 0);
            int clamped = Math.Min(Math.Max(costume.Limit[i], 0), maxLimit);
            if (clamped != costume.Limit[i])
            {
                costume.Limit[i] = clamped;
                changed = true;
            }
        }
        return changed;
    }

    static bool Same<T>(T[] saved, T[] rebuilt)
    {
        return saved != null && saved.SequenceEqual(rebuilt);
    }
}
