/*
 * Caches one ranking snapshot per uid and data generation and shares one in-flight fetch among
 * callers. Request warms the home transport once per identity and starts a ranking fetch unless
 * one is already requested, running or fresh. Join queues callbacks on the running fetch. An epoch
 * counter makes results from superseded fetches, or fetches made before Clear, do nothing, and
 * results for an identity that changed mid-fetch are reported as failures and not stored.
 */
using System;
using System.Collections.Generic;

namespace Crow.Arena
{
    /// <summary>Caches the entry ranking per user and data generation.</summary>
    public sealed class ArenaEntryPrefetch
    {
        public const double FreshSeconds = 30.0;
        private readonly IArenaPrefetchHost host;
        private string rankingUid;
        private int rankingGeneration = -1;
        private ArenaServerRankingSnapshot ranking;
        private double rankingAt;
        private bool rankingInFlight;
        private string requestUid;
        private int requestGeneration = -1;
        /// <summary>
        /// Both flags are reset on identity change, so each one allows at most one warm-up or fetch
        /// per identity until Clear is called.
        /// </summary>
        private bool homeRequested, rankingRequested;
        private readonly List<(Action<ArenaServerRankingSnapshot>, Action<string>)> waiters = new List<(Action<ArenaServerRankingSnapshot>, Action<string>)>();
        /// <summary>
        /// Increased by every fetch start and by Clear; a callback acts only while the epoch still
        /// equals the value it captured.
        /// </summary>
        private long epoch;

        public ArenaEntryPrefetch(IArenaPrefetchHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Warms the home transport and starts at most one ranking fetch per identity.</summary>
        public void Request()
        {
            string uid = host.Uid;
            int generation = host.Generation;
            // Does nothing while locked, signed out, before user data is loaded (generation below
            // 0), or during an active battle.
            if (!host.Unlocked || string.IsNullOrEmpty(uid) || generation < 0 || host.InBattle(uid, generation)) return;
            if (requestUid != uid || requestGeneration != generation)
            {
                requestUid = uid; requestGeneration = generation;
                homeRequested = false; rankingRequested = false; rankingInFlight = false;
            }
            if (!homeRequested) { homeRequested = true; host.WarmHome(uid, generation); }
            if (rankingRequested || rankingInFlight || HasFresh(uid, generation)) return;
            rankingRequested = true;
            StartRanking(uid, generation);
        }
        /// <summary>Joins the single in-flight ranking fetch, starting one if none is running.</summary>
        public void Join(Action<ArenaServerRankingSnapshot> success, Action<string> failure)
        {
            waiters.Add((success, failure));
            // Unlike Request, this starts a fetch without checking the unlock, uid or battle
            // state.
            if (!rankingInFlight) StartRanking(host.Uid, host.Generation);
        }
        private void StartRanking(string uid, int generation)
        {
            rankingInFlight = true; long mine = ++epoch;
            Action<ArenaServerRankingSnapshot, string> finish = (snapshot, message) =>
            {
                // Ignores a callback from a fetch that a later StartRanking or Clear has replaced.
                if (mine != epoch) return;
                rankingInFlight = false;
                // Compares the identity captured at start with the host's current one; a snapshot
                // for a stale identity is neither stored nor handed to waiters.
                bool current = host.Uid == uid && host.Generation == generation;
                if (snapshot != null && current) Store(uid, generation, snapshot);
                var queued = waiters.ToArray(); waiters.Clear();
                // Every queued waiter gets exactly one callback. Failures pass the host's message,
                // or null when identity changed or the fetch threw.
                foreach (var pair in queued) if (snapshot != null && current) pair.Item1(snapshot); else pair.Item2(message);
            };
            try { host.FetchRanking(result => finish(result, null), message => finish(null, message)); }
            catch (Exception) { finish(null, null); }
        }
        /// <summary>
        /// Fresh means under 30 seconds old: a snapshot stored at clock 100 is fresh at 129.9 and
        /// stale at 130.
        /// </summary>
        private bool HasFresh(string uid, int generation) { return ranking != null && rankingUid == uid && rankingGeneration == generation && host.Clock() - rankingAt < FreshSeconds; }
        /// <summary>
        /// Returns the cached snapshot whatever its age, as long as uid and generation match;
        /// ageSeconds is clamped at 0.
        /// </summary>
        public bool TryGetRanking(string uid, int generation, out ArenaServerRankingSnapshot snapshot, out double ageSeconds)
        {
            snapshot = null; ageSeconds = 0;
            if (ranking == null || string.IsNullOrEmpty(uid) || rankingUid != uid || rankingGeneration != generation) return false;
            snapshot = ranking; ageSeconds = Math.Max(0, host.Clock() - rankingAt);
            return true;
        }
        public void Store(string uid, int generation, ArenaServerRankingSnapshot snapshot)
        {
            // A null snapshot or empty uid leaves the existing cache untouched.
            if (snapshot == null || string.IsNullOrEmpty(uid)) return;
            ranking = snapshot; rankingUid = uid; rankingGeneration = generation; rankingAt = host.Clock();
        }
        public void Clear()
        {
            // Increasing the epoch makes any fetch still running return without storing or calling
            // back.
            ranking = null; rankingUid = null; rankingGeneration = -1; rankingInFlight = false; requestUid = null; requestGeneration = -1; homeRequested = rankingRequested = false; ++epoch;
        }
    }
}
