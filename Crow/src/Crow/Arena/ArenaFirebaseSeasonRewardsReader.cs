/*
 * Reads Arena season rewards through the Firebase functions manager once the Dev environment is
 * ready. Otherwise it reports an initialization message; server failure messages pass through
 * unchanged.
 */
using System;
using UnityEngine.Events;

namespace Crow.Arena {
        internal sealed class ArenaFirebaseSeasonRewardsReader : IArenaSeasonRewardsReader {
        public string CurrentUid { get => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null; }
        public int CurrentGeneration { get => ArenaEntry.CurrentGeneration; }
        public bool IsDevReady { get => ArenaEnvironment.Current == ArenaEnvironmentStatus.Ready; }
        /// <summary>
        /// Whether cached rewards may be shown again is decided by ArenaSeasonRewardsDisplayCache
        /// from the current Dev readiness.
        /// </summary>
        public bool CanReuse { get => ArenaSeasonRewardsDisplayCache.IsAllowed(IsDevReady); }
        public void Read(Action<ArenaSeasonRewardsSnapshot> success, Action<string> failure) {
            if (!IsDevReady || !Singleton<FirebaseFunctionsManager>.HasInstance) { failure(ArenaText.Get("Error/Initialize")); return; }
            Singleton<FirebaseFunctionsManager>.Instance.GetArenaSeasonRewards(value => success(value), message => failure(message));
        }
    }
}
