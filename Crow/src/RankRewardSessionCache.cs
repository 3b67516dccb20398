/*
 * Caches one rank reward table per scope and allows at most one fetch for it at a time. TryBegin
 * returns a copy of a cached table, reports that a fetch is already running, or issues a ticket.
 * The fetcher then reports back through Complete or Fail with that scope and ticket. Any scope
 * change or Invalidate clears the table and retires outstanding tickets.
 */
using System;

/// <summary>
/// Scope-bound value cache and single-flight coordinator. It never stores a
/// callback from the first caller and therefore cannot notify a modal that has
/// already changed tabs, closed, or belongs to another signed-in account.
/// </summary>
public sealed class RankRewardSessionCache
{
    public readonly struct Scope : IEquatable<Scope>
    {
        public readonly string Project;
        public readonly string Database;
        public readonly string Uid;
        public readonly int DataGeneration;
        public readonly int ViewGeneration;

        public Scope(
            string project, string database, string uid,
            int dataGeneration, int viewGeneration)
        {
            Project = project;
            Database = database;
            Uid = uid;
            DataGeneration = dataGeneration;
            ViewGeneration = viewGeneration;
        }

        public bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(Project) &&
                       !string.IsNullOrEmpty(Database) &&
                       !string.IsNullOrEmpty(Uid) &&
                       DataGeneration >= 0 &&
                       ViewGeneration >= 0;
            }
        }

        public bool Equals(Scope other)
        {
            // Both sides must be valid, so an invalid or default Scope never equals anything,
            // itself included; a cleared cache therefore mismatches every request.
            return IsValid && other.IsValid &&
                Project == other.Project && Database == other.Database &&
                Uid == other.Uid && DataGeneration == other.DataGeneration &&
                ViewGeneration == other.ViewGeneration;
        }
    }

    Scope scope;
    BackendCustom.RankRewardListData value;
    bool inFlight;
    /// <summary>
    /// issued counts every ticket and invalidation; active is the one ticket that may still
    /// complete, and 0 is never issued.
    /// </summary>
    long issued;
    long active;

    public bool TryBegin(Scope current, out BackendCustom.RankRewardListData cached, out long ticket)
    {
        cached = null;
        ticket = 0;
        if (!current.IsValid)
        {
            Invalidate();
            return false;
        }
        if (!scope.Equals(current))
        {
            Invalidate();
            scope = current;
        }
        // A cached table ends the call with false and a copy. False with no copy and no ticket
        // means a fetch for this scope is already running.
        if (value != null)
        {
            cached = Copy(value);
            return false;
        }
        if (inFlight)
            return false;

        inFlight = true;
        // Tickets come from one rising counter. For example, ticket 1 is issued, Invalidate moves
        // the counter to 2, and the next fetch gets 3, so a late response holding ticket 1 no
        // longer owns the request.
        active = ++issued;
        ticket = active;
        return true;
    }

    /// <summary>
    /// Publishes a result only when the exact scope/ticket pair is still active
    /// and the response is a valid reward table. A malformed response ends the
    /// request without being cached.
    /// </summary>
    public bool Complete(
        Scope request, long ticket, BackendCustom.RankRewardListData response)
    {
        if (!Owns(request, ticket))
            return false;
        // Clearing inFlight here lets the next TryBegin issue a fresh ticket.
        inFlight = false;
        if (!IsValidTable(response))
            return false;
        value = Copy(response);
        return true;
    }

    public void Fail(Scope request, long ticket)
    {
        if (Owns(request, ticket))
            inFlight = false;
    }

    public void Invalidate()
    {
        scope = default;
        value = null;
        inFlight = false;
        active = ++issued;
    }

    bool Owns(Scope request, long ticket)
    {
        return inFlight && ticket > 0 && ticket == active && scope.Equals(request);
    }

    static bool IsValidTable(BackendCustom.RankRewardListData data)
    {
        if (data?.rows == null || data.rows.Length == 0)
            return false;
        // Rows must cover ranks from 1 with no gaps or overlaps, e.g. 1–1, 2–5, 6–10, and each
        // reward must be a positive whole count from the Gem chart.
        long expectedStart = 1;
        foreach (var row in data.rows)
        {
            if (row == null || row.startRank != expectedStart || row.endRank < row.startRank ||
                double.IsNaN(row.rewardItemCount) || double.IsInfinity(row.rewardItemCount) ||
                row.rewardItemCount <= 0d || row.rewardItemCount != Math.Floor(row.rewardItemCount) ||
                row.rewardChartName != "Gem")
            {
                return false;
            }
            expectedStart = row.endRank + 1;
        }
        return true;
    }

    static BackendCustom.RankRewardListData Copy(BackendCustom.RankRewardListData data)
    {
        // Rows are copied field by field, so callers and the cache never share row objects; every
        // copy is given the Gem cost type.
        var rows = new BackendCustom.RankRewardData[data.rows.Length];
        for (var i = 0; i < rows.Length; ++i)
        {
            var row = data.rows[i];
            rows[i] = new BackendCustom.RankRewardData
            {
                startRank = row.startRank,
                endRank = row.endRank,
                rewardItemCount = row.rewardItemCount,
                rewardChartName = row.rewardChartName,
                costType = Chart.CostType.Gem
            };
        }
        return new BackendCustom.RankRewardListData { rows = rows };
    }
}
