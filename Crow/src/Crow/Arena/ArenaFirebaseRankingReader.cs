/*
 * Supplies the Arena ranking only while the Dev environment is ready and the Firebase functions
 * manager exists, and fails at once with an initialization message otherwise. It joins
 * ArenaEntry.Prefetch and substitutes the ranking-read message when a failure carries no text.
 */
using System;
using System.Linq;
using UnityEngine.Events;

namespace Crow.Arena {
        internal sealed class ArenaFirebaseRankingReader : IArenaServerRankingReader {
        public string CurrentUid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        public bool IsDevReady => ArenaEnvironment.Current == ArenaEnvironmentStatus.Ready;
        public void Read(Action<ArenaServerRankingSnapshot> success, Action<string> failure) {
            if (!IsDevReady || !Singleton<FirebaseFunctionsManager>.HasInstance) { failure(ArenaText.Get("Error/Initialize")); return; }
            ArenaEntry.Prefetch.Join(value => success(value), message => failure(message ?? ArenaText.Get("Error/RankingRead")));
        }
    }
}
