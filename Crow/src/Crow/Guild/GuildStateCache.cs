/*
 * Caches one account's guild state and the stat buffs summed from it, and rejects results that no
 * longer match the cache. A caller captures ReadVersion before fetching and passes it to TryApply.
 * SetAccount, SetStorageGeneration and BeginCommand each bump ReadVersion, so an earlier fetch is
 * dropped, and TryApply also refuses while a command runs between BeginCommand and EndCommand.
 * Revision moves when State or freshness changes, and BuffRevision moves when the buff map
 * changes.
 */
using System;
using System.Collections.Generic;
namespace Crow.Guild {
    /// <summary>Single registry cache with a monotonic account epoch and read version.</summary>
    public sealed class GuildStateCache
    {
        public const double FreshnessSeconds = 15 * 60;
        public GuildMyState State { get; private set; }
        public int Revision { get; private set; }
        public int BuffRevision { get; private set; }
        public long AppliedCount { get; private set; }
        /// <summary>
        /// False until EndCommand has run once; after that, true if any TryApply succeeded since
        /// the last EndCommand.
        /// </summary>
        public bool AppliedSinceLastCommand => appliedAtCommandEnd >= 0 && AppliedCount > appliedAtCommandEnd;
        public long ReadVersion { get; private set; }
        public bool CommandInFlight { get; private set; }
        private string account; private bool fresh; private double refreshedAt; private double lastObserved; private long appliedAtCommandEnd = -1;
        private Dictionary<Chart.Stat, double> buffs = new Dictionary<Chart.Stat, double>(); public bool IsFresh => fresh; public bool HasBuffs => buffs.Count != 0;
        public string StorageGeneration { get; private set; }

        public bool SetAccount(string identity)
        {
            if (string.Equals(account, identity, StringComparison.Ordinal)) return false;
            ClearBuffs(); account = identity; StorageGeneration = null; State = null; fresh = false; CommandInFlight = false; ++ReadVersion; ++Revision;
            return true;
        }

        public void BeginCommand() { ++ReadVersion; CommandInFlight = true; }

        public void SetStorageGeneration(string generation)
        {
            // Unlike SetAccount, a new storage generation drops State but keeps the current buffs.
            if (StorageGeneration == generation) return;
            StorageGeneration = generation; State = null; fresh = false; CommandInFlight = false; ++ReadVersion; ++Revision;
        }

        public void EndCommand(bool stateMayHaveChanged)
        {
            CommandInFlight = false; appliedAtCommandEnd = AppliedCount;
            if (stateMayHaveChanged) MarkStale();
        }

        public void MarkStale()
        {
            if (!fresh) return;
            fresh = false; ++Revision;
        }

        public void ClearBuffs()
        {
            if (buffs.Count == 0) return;
            // The old map is replaced, not cleared, and BuffRevision moves only when the old map
            // was non-empty.
            buffs = new Dictionary<Chart.Stat, double>(); ++BuffRevision;
        }

        private void SetBuffs(Dictionary<Chart.Stat, double> values)
        {
            // A differing values map becomes the live map, so the caller must not reuse it.
            if (SameBuffs(values)) return;
            buffs = values; ++BuffRevision;
        }

        private bool SameBuffs(Dictionary<Chart.Stat, double> values)
        {
            if (buffs.Count != values.Count) return false;
            foreach (var pair in values) {
                if (!buffs.TryGetValue(pair.Key, out double old) || old != pair.Value) return false;
            }
            return true;
        }

        private static bool EndsMembership(GuildMyState state) => !state.Enabled || (state.Ready && !state.InGuild);

        public bool TryApply(GuildMyState state, long readVersion, double now)
        {
            if (string.IsNullOrEmpty(account) || state == null || readVersion != ReadVersion ||
                CommandInFlight || !Finite(now) || now < 0) return false;
            bool active = state.Ready && state.Enabled && state.HasGrowthState && state.InGuild;
            var values = new Dictionary<Chart.Stat, double>();
            if (active) foreach (var buff in state.Guild.Buffs) {
                // One invalid buff marks the cache stale and rejects the whole state, leaving
                // State unchanged.
                if (buff == null || !Finite(buff.Value) || buff.Value < 0 || buff.Value > 1000000000d) {
                    MarkStale(); return false;
                }
                // Only exact, case-sensitive enum names other than None and Max count; numeric
                // strings and unknown names are skipped without rejecting the state.
                if (Enum.TryParse(buff.Stat, false, out Chart.Stat stat) && stat != Chart.Stat.None &&
                    stat != Chart.Stat.Max && string.Equals(Enum.GetName(typeof(Chart.Stat), stat), buff.Stat, StringComparison.Ordinal)) {
                    values.TryGetValue(stat, out double old);
                    // Entries for the same stat add up, so 5 and 7 give 12; a sum over 1e9 rejects
                    // the state, and zero totals are left out.
                    double value = old + buff.Value;
                    if (!Finite(value) || value > 1000000000d) { MarkStale(); return false; }
                    if (value != 0) values[stat] = value;
                }
            }
            if (active) SetBuffs(values);
            else if (EndsMembership(state)) ClearBuffs();
            // The state is stored even when not ready, but it counts as fresh only when it is
            // ready and has growth state.
            State = state; refreshedAt = lastObserved = now; fresh = state.Ready && state.HasGrowthState; ++Revision; ++AppliedCount;
            return true;
        }

        public bool Observe(double now)
        {
            // Freshness lapses on a non-finite time, a clock that went backwards, or 900 seconds
            // since refresh; a cache refreshed at 100 is stale at 1000.
            if (fresh && (!Finite(now) || now < lastObserved || now - refreshedAt >= FreshnessSeconds)) MarkStale();
            if (Finite(now)) lastObserved = now;
            return fresh;
        }
        /// <summary>
        /// Buffs are returned whether or not the cache is still fresh, because Observe only updates
        /// the flag.
        /// </summary>
        public double GetStat(Chart.Stat stat, double now) { Observe(now); return buffs.TryGetValue(stat, out double value) ? value : 0; }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
