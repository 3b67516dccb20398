using System;
using System.Collections.Generic;

/// <summary>
/// Per-table fault isolation for optional event startup tables.
/// One malformed table is marked unavailable instead of failing the whole load.
/// </summary>
public sealed class EventTableIsolation
{
    /// <summary>
    /// Ordinal comparison, so names differing only in case are separate tables.
    /// </summary>
    private readonly HashSet<string> unavailable = new HashSet<string>(StringComparer.Ordinal);

    public int Count { get { return unavailable.Count; } }

    public IReadOnlyCollection<string> UnavailableTables { get { return unavailable; } }

    public bool IsUnavailable(string tableName)
    {
        return !string.IsNullOrEmpty(tableName) && unavailable.Contains(tableName);
    }

    public void Clear()
    {
        unavailable.Clear();
    }

    /// <summary>
    /// Loads one optional table. A throw marks that table unavailable, calls
    /// discard to scrub the bad snapshot, and returns false.
    /// </summary>
    public bool TryLoad(string tableName, Action load, Action discard, Action<string, Exception> log)
    {
        try
        {
            load();
            return true;
        }
        catch (Exception ex)
        {
            // The table is marked before discard runs, so it stays unavailable even if discard
            // throws.
            unavailable.Add(tableName);
            // A discard failure is logged and swallowed so that the load error is still logged and
            // false is still returned. The discard error is logged first.
            try { if (discard != null) discard(); }
            catch (Exception discardEx) { if (log != null) log(tableName, discardEx); }
            if (log != null) log(tableName, ex);
            return false;
        }
    }

    /// <summary>
    /// Returns a copy of plannedTables minus any unavailable entries, preserving
    /// order.
    /// </summary>
    public List<string> FilterLoaded(IEnumerable<string> plannedTables)
    {
        List<string> result = new List<string>();
        if (plannedTables == null)
            return result;
        foreach (string table in plannedTables)
        {
            // Input order and any duplicates in plannedTables are kept.
            if (!unavailable.Contains(table))
                result.Add(table);
        }
        return result;
    }
}
