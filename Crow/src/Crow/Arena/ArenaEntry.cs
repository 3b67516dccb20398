/*
 * Holds process-wide Arena entry state: a lazily created ranking prefetcher and a single local
 * transport tied to one uid and data generation. GameHost adapts the Firebase and policy
 * singletons to the IArenaPrefetchHost interface the prefetcher calls. Both of its transport
 * callbacks go through TransportFor, so warming or a battle check for a new identity replaces the
 * cached transport.
 */
namespace Crow.Arena
{
    /// <summary>Shared Arena entry state: the ranking prefetch and the per-identity local transport.</summary>
    public static class ArenaEntry
    {
        private static ArenaEntryPrefetch prefetch;
        private static string transportUid;
        private static int transportGeneration = -1;
        private static ArenaLocalTransport transport;

        public static ArenaEntryPrefetch Prefetch { get { return prefetch ?? (prefetch = new ArenaEntryPrefetch(new GameHost())); } }
        /// <summary>
        /// Is -1 when the user data manager is absent, which ArenaEntryPrefetch.Request treats as
        /// "not ready".
        /// </summary>
        public static int CurrentGeneration { get { return FirebaseUserDataManager.HasInstance ? FirebaseUserDataManager.Instance.AccountDataGeneration : -1; } }
        /// <summary>Returns the shared transport, recreating it when the user or data generation changes.</summary>
        public static ArenaLocalTransport TransportFor(string uid, int generation)
        {
            // Any change of uid or generation, or the first call, builds a fresh transport and
            // drops the reference to the previous one.
            if (transport == null || transportUid != uid || transportGeneration != generation)
            {
                transport = new ArenaLocalTransport(new ArenaFirebaseLocalHost());
                transportUid = uid; transportGeneration = generation;
            }
            return transport;
        }
        private sealed class GameHost : IArenaPrefetchHost
        {
            public string Uid { get { return FirebaseAuthManager.HasInstance ? FirebaseAuthManager.Instance.UserId : null; } }
            public int Generation { get { return CurrentGeneration; } }
            /// <summary>
            /// Unlocked needs both the service gate and a captured appearance that matches the
            /// current uid and generation.
            /// </summary>
            public bool Unlocked { get { return ArenaEntryPolicy.CanUseService() && ArenaOwnAppearanceCapture.IsCurrentIdentity(Uid, Generation); } }
            public double Clock() { return UnityEngine.Time.realtimeSinceStartupAsDouble; }
            public void FetchRanking(System.Action<ArenaServerRankingSnapshot> success, System.Action<string> failure)
            {
                // Without the functions manager, failure is reported with a null message and no
                // call is made.
                if (!FirebaseFunctionsManager.HasInstance) { failure(null); return; }
                FirebaseFunctionsManager.Instance.GetArenaDevBattleRanking(success, failure);
            }
            public void WarmHome(string uid, int generation) { ArenaEntry.TransportFor(uid, generation).Warm(); }
            public bool InBattle(string uid, int generation) { return ArenaEntry.TransportFor(uid, generation).HasActiveBattle; }
        }
    }
}
