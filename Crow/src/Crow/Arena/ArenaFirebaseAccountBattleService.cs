/*
 * Adapts the Arena account battle service to the Firebase singletons: Uid is null and Generation
 * is -1 when their manager is absent, IsCurrent defers to ArenaOwnAppearanceCapture, and Request
 * forwards to the Functions manager.
 */
using System;
using System.Collections.Generic;

namespace Crow.Arena
{
    /// <summary>Thin adapter over the generation-tagged Arena Functions caller.</summary>
    public sealed class ArenaFirebaseAccountBattleService : IArenaAccountBattleService
    {
        public string Uid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        public int Generation => Singleton<FirebaseUserDataManager>.HasInstance ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        public bool IsCurrent(string uid, int generation) => ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation);
        public void Request(string endpoint, Dictionary<string, object> payload, string operation,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            // Without a Functions manager the failure callback runs synchronously with a localized
            // not-ready message.
            if (!Singleton<FirebaseFunctionsManager>.HasInstance) { failure(ArenaText.Get("Account/ConnectionNotReady")); return; }
            Singleton<FirebaseFunctionsManager>.Instance.RequestArenaAccount(endpoint, payload, operation, success, failure);
        }
    }
}
