/*
 * Caches one season rewards snapshot tied to a project id, a user id and a generation. It is valid
 * for 60 seconds and never past the next season phase boundary. A caller takes a token from
 * BeginRequest, then passes it to Store. A token issued before the last Invalidate, or not newer
 * than the last accepted one, is refused. TryGet and IsCurrent recheck identity and freshness and
 * clear the entry once it is stale. Hits, Misses and Stores count the outcomes.
 */
using System;

namespace Crow.Arena
{
    public sealed class ArenaSeasonRewardsDisplayCache
    {
        public const double TtlSeconds = 60d;
        public const long FreezeMs = 10L * 60L * 1000L;
        private readonly Func<double> clock;
        private string projectId, uid;
        /// <summary>
        /// -1 marks no entry; SameIdentity never matches it, because it requires a non-negative
        /// generation.
        /// </summary>
        private int generation = -1;
        private ArenaSeasonRewardsSnapshot snapshot;
        private double receivedAt, sentAt;
        private long storedToken;
        /// <summary>
        /// The three token counters only grow and are never reset by Clear.
        /// </summary>
        private long issuedTokens, invalidatedThrough, latestAcceptedToken;
        public int Hits { get; private set; }
        public int Misses { get; private set; }
        public int Stores { get; private set; }

        public ArenaSeasonRewardsDisplayCache(Func<double> clock)
        {
            this.clock = clock ?? throw new ArgumentNullException("clock");
        }

        public bool HasEntry { get { return snapshot != null; } }
        public static bool IsAllowed(bool identityReady) { return identityReady; }
        public long BeginRequest(out double startedAt)
        {
            startedAt = clock();
            // Pre-increment, so the first token is 1 and tokens are never zero.
            return ++issuedTokens;
        }

        public bool IsCurrent(ArenaSeasonRewardsSnapshot displayed, string currentProjectId, string currentUid, int currentGeneration)
        {
            // Reference equality makes sure the displayed object is the cached one itself, not an
            // equal copy.
            if (displayed == null || !ReferenceEquals(displayed, snapshot) || !SameIdentity(currentProjectId, currentUid, currentGeneration)) return false;
            if (IsFresh(clock())) return true;
            Clear(); return false;
        }

        public bool TryGet(string currentProjectId, string currentUid, int currentGeneration, string rankingSeasonId, out ArenaSeasonRewardsSnapshot value)
        {
            value = null;
            // An identity mismatch counts a miss but keeps the entry. A stale entry or a season
            // mismatch below clears it.
            if (snapshot == null || !SameIdentity(currentProjectId, currentUid, currentGeneration)
                || !string.Equals(snapshot.RequestedUid, currentUid, StringComparison.Ordinal)) { Misses++; return false; }
            if (!IsFresh(clock()) || (rankingSeasonId != null && !string.Equals(rankingSeasonId, snapshot.SeasonId, StringComparison.Ordinal))) { Clear(); Misses++; return false; }
            Hits++; value = snapshot; return true;
        }

        public bool Store(long token, double startedAt, string currentProjectId, string currentUid, int currentGeneration, ArenaSeasonRewardsSnapshot value)
        {
            // Example: with 5 tokens issued, invalidation through 3 and token 4 accepted, tokens 3
            // and 4 are refused, 5 is accepted and 6 is refused.
            if (value == null || token <= 0L || token > issuedTokens || token <= invalidatedThrough || token <= latestAcceptedToken
                || string.IsNullOrWhiteSpace(currentProjectId) || string.IsNullOrWhiteSpace(currentUid)
                || currentGeneration < 0 || !string.Equals(value.RequestedUid, currentUid, StringComparison.Ordinal)) return false;
            // The token is accepted before the freshness check, so an older response can never
            // overwrite it later, even if this one is then dropped.
            latestAcceptedToken = token;
            projectId = currentProjectId; uid = currentUid; generation = currentGeneration;
            snapshot = value; sentAt = startedAt; receivedAt = clock(); storedToken = token; Stores++;
            // An entry that is already stale on arrival, for example one past its boundary, is
            // cleared and reported as not stored.
            if (!IsFresh(receivedAt)) { Clear(); return false; }
            return true;
        }

        public void Invalidate()
        {
            // Every token issued so far becomes unusable for Store.
            invalidatedThrough = issuedTokens;
            Clear();
        }

        public void Fail(long token, string currentProjectId, string currentUid, int currentGeneration)
        {
            // Clears only when the failed request is newer than the stored entry and the identity
            // matches.
            if (snapshot != null && storedToken < token && SameIdentity(currentProjectId, currentUid, currentGeneration)) Clear();
        }

        private void Clear()
        {
            snapshot = null; projectId = null; uid = null; generation = -1;
            receivedAt = sentAt = 0d; storedToken = 0L;
        }

        private bool SameIdentity(string currentProjectId, string currentUid, int currentGeneration)
        {
            return currentGeneration >= 0 && generation == currentGeneration
                && string.Equals(projectId, currentProjectId, StringComparison.Ordinal)
                && string.Equals(uid, currentUid, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(currentUid);
        }

        private bool IsFresh(double now)
        {
            // A round trip shorter than the age means the clock went backwards, which counts as
            // stale, as does a NaN age.
            double age = now - receivedAt, roundTrip = now - sentAt;
            if (double.IsNaN(age) || age < 0d || roundTrip < age || age >= TtlSeconds) return false;
            long boundary = NextBoundary(snapshot);
            // The server time plus the round trip in ms must stay before the boundary. For
            // example, ServerNow 1,000,000 with a 2 s round trip needs a boundary above 1,002,000.
            return boundary == long.MaxValue || snapshot.ServerNow + roundTrip * 1000d < boundary;
        }

        private static long NextBoundary(ArenaSeasonRewardsSnapshot value)
        {
            switch (value.Phase)
            {
                // A live season stops being fresh 10 minutes (600000 ms) before its end; a frozen
                // one at its end; other phases have no boundary.
                case ArenaSeasonRewardPhase.Live: return value.EndsAt - FreezeMs;
                case ArenaSeasonRewardPhase.Frozen: return value.EndsAt;
                default: return long.MaxValue;
            }
        }
    }
}
