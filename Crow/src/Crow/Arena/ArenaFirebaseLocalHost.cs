/*
 * Implements IArenaLocalHost by forwarding to the game's singleton managers. It reads the user id
 * from the auth manager, local arena data and wallet tables from DataManager, and server time from
 * ACManager. Saves go through FirebaseUserDataManager and endpoint calls through
 * FirebaseFunctionsManager. Most members check HasInstance first and fall back to null, 0, false
 * or a failure message. ArenaCoins, Credit and the wallet saves use DataManager.Instance without
 * that check.
 */
using System;
using System.Collections.Generic;
using Firebase.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Arena
{
    public sealed class ArenaFirebaseLocalHost : IArenaLocalHost
    {
        public string Uid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        public User.ArenaLocalData Local => Singleton<DataManager>.HasInstance
            && Singleton<DataManager>.Instance.HasUserData("ArenaLocalData")
            ? Singleton<DataManager>.Instance.GetTable<User.ArenaLocalData>("ArenaLocalData") : null;
        /// <summary>
        /// UtcDate and NowMs return null or 0 unless ACManager exists and reports isOnlineTime.
        /// </summary>
        static bool Trusted => Singleton<ACManager>.HasInstance && Singleton<ACManager>.Instance.isOnlineTime;
        public string UtcDate() { return Trusted ? Singleton<ACManager>.Instance.dateTimeUtc.ToDate() : null; }
        /// <summary>
        /// SpecifyKind marks dateTimeUtc as UTC, so its stored Kind cannot shift the epoch
        /// milliseconds.
        /// </summary>
        public long NowMs() { return Trusted ? new DateTimeOffset(DateTime.SpecifyKind(Singleton<ACManager>.Instance.dateTimeUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds() : 0; }
        public long ArenaCoins() { User.CoinData data = Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData"); return data != null ? (long)data.GetValueDefine(Chart.CostType.ArenaCoin) : 0; }
        /// <summary>
        /// Time since startup, separate from the server-based UTC clock above.
        /// </summary>
        public double Clock() { return Time.realtimeSinceStartupAsDouble; }
        /// <summary>
        /// A read failure is reported as unresolved, giving true rather than false.
        /// </summary>
        public bool HasUnresolvedLegacy()
        {
            try
            {
                ArenaAccountPendingCommand pending = new ArenaAccountPlayerPrefsPendingStore().Read(Uid);
                return pending != null && !pending.Acknowledged;
            }
            catch (Exception) { return true; }
        }
        public bool Credit(string utcDate, string battleId, long amount)
        {
            return ArenaBattleCreditLocal.Apply(Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData"),
                Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData"), utcDate, battleId, amount);
        }
        public void CriticalSave(Action mutation, Action<bool> done)
        {
            if (!Singleton<FirebaseUserDataManager>.HasInstance) { done(false); return; }
            Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(mutation, ok => done(ok));
        }
        /// <summary>
        /// The mutation runs before any save. With wallet set, the coin and shop tables are also
        /// saved after the arena data.
        /// </summary>
        public void OrdinarySave(Action mutation, bool wallet)
        {
            mutation();
            Local?.SaveData(false, true);
            if (!wallet) return;
            Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData")?.SaveData(false, true);
            Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData")?.SaveData(false, true);
        }
        public void Call(string endpoint, Dictionary<string, object> payload, Action<JObject> success, Action<string> failure)
        {
            if (!Singleton<FirebaseFunctionsManager>.HasInstance) { failure(ArenaText.Get("Account/ConnectionNotReady")); return; }
            Singleton<FirebaseFunctionsManager>.Instance.RequestArenaLocal(endpoint, payload, success, failure);
        }
        public void Legacy(string endpoint, Dictionary<string, object> payload, string operation, Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            if (!Singleton<FirebaseFunctionsManager>.HasInstance) { failure(ArenaText.Get("Account/ConnectionNotReady")); return; }
            Singleton<FirebaseFunctionsManager>.Instance.RequestArenaAccount(endpoint, payload, operation, success, failure);
        }
    }
}
