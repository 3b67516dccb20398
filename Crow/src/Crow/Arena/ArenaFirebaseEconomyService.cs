/*
 * Forwards arena economy requests to the Firebase functions manager, reporting identity as the
 * current auth uid and account data generation.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crow.Arena {
    public sealed class ArenaFirebaseEconomyService : IArenaEconomyService {
        public string Uid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        public int Generation => Singleton<FirebaseUserDataManager>.HasInstance ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        public bool IsCurrent(string uid, int generation) { return ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation); }
        public void Request(string endpoint, Dictionary<string,object> payload, Action<JObject> success, Action<string> failure) {
            // Without a functions manager the failure callback runs synchronously with a localized
            // message and no request is made.
            if (!Singleton<FirebaseFunctionsManager>.HasInstance) { failure.Invoke(ArenaText.Get("Economy/Unavailable")); return; }
            Singleton<FirebaseFunctionsManager>.Instance.RequestArenaEconomy(endpoint, payload, success, failure);
        }
    }
}
