/*
 * Declares the seams between the arena logic and its account, storage, economy and local-host
 * backends; the Firebase services implement the account battle and economy interfaces. Services
 * expose a uid and generation pair so callers can capture identity and later check it with
 * IsCurrent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crow.Arena {
    public interface IArenaAccountBattleService {
        string Uid { get; }
        int Generation { get; }
        bool IsCurrent(string uid, int generation);
        void Request(string endpoint, Dictionary<string, object> payload, string operation, Action<ArenaAccountBattleResponse> success, Action<string> failure);
    }
    /// <summary>
    /// Keyed by uid: Read returns a single pending command for it, and Save and Clear act on that
    /// same key.
    /// </summary>
    public interface IArenaAccountPendingStore {
        ArenaAccountPendingCommand Read(string uid);
        void Save(string uid, ArenaAccountPendingCommand command);
        void Clear(string uid);
    }
    /// <summary>
    /// Marks an account service whose battles are computed on the client.
    /// </summary>
    public interface IArenaClientBattleService {
    }
    public interface IArenaClientBattlePreparation {
        void WarmBattleCharts();
    }
    /// <summary>
    /// Completion is reported through the done callback rather than a return value.
    /// </summary>
    public interface IArenaEconomyFulfillment {
        void Save(ArenaEconomyReceipt receipt, string uid, int generation, Action<bool> done);
    }
    public interface IArenaEconomyPendingStore {
        ArenaEconomyPendingPurchase Read(string uid);
        void Save(string uid, ArenaEconomyPendingPurchase value);
        void Clear(string uid);
    }
    public interface IArenaEconomyService {
        string Uid { get; }
        int Generation { get; }
        bool IsCurrent(string uid, int generation);
        void Request(string endpoint, Dictionary<string, object> payload, Action<JObject> success, Action<string> failure);
    }
    /// <summary>
    /// Supplies the local arena logic with time, wallet, saving and server access; Legacy matches
    /// the account battle request signature.
    /// </summary>
    public interface IArenaLocalHost {
        string Uid { get; }
        User.ArenaLocalData Local { get; }
        string UtcDate();
        long NowMs();
        bool HasUnresolvedLegacy();
        double Clock();
        long ArenaCoins();
        bool Credit(string utcDate, string battleId, long amount);
        /// <summary>
        /// CriticalSave reports success through done, while OrdinarySave takes a wallet flag and
        /// reports nothing.
        /// </summary>
        void CriticalSave(Action mutation, Action<bool> done);
        void OrdinarySave(Action mutation, bool wallet);
        void Call(string endpoint, Dictionary<string, object> payload, Action<JObject> success, Action<string> failure);
        void Legacy(string endpoint, Dictionary<string, object> payload, string operation, Action<ArenaAccountBattleResponse> success, Action<string> failure);
    }
}
