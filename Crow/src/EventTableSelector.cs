using System;
using System.Collections.Generic;

/// <summary>
/// Pure chart-table planner for seasonal event downloads.
/// A known table is kept, ordered and de-duplicated, when its event is relevant
/// or when it is already present in the snapshot.
/// </summary>
public static class EventTableSelector
{
    /// <summary>
    /// Output follows the order of knownEvents. A null relevantEventIds or presentInSnapshot simply
    /// never matches.
    /// </summary>
    public static List<string> Select(
        IReadOnlyList<KeyValuePair<int, string>> knownEvents,
        Func<string, bool> presentInSnapshot,
        ICollection<int> relevantEventIds)
    {
        List<string> result = new List<string>();
        if (knownEvents == null)
            return result;

        HashSet<string> seen = new HashSet<string>();
        for (int i = 0; i < knownEvents.Count; ++i)
        {
            string tableName = knownEvents[i].Value;
            // A name is marked seen only once it is kept, so a later event sharing that table
            // can still keep it.
            if (string.IsNullOrEmpty(tableName) || seen.Contains(tableName))
                continue;
            if (((relevantEventIds != null && relevantEventIds.Contains(knownEvents[i].Key)) ||
                (presentInSnapshot != null && presentInSnapshot(tableName))) && seen.Add(tableName))
                result.Add(tableName);
        }
        return result;
    }
}
