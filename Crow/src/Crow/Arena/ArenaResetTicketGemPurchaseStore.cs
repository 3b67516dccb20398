/*
 * Declares two contracts for buying arena reset tickets with gems: a store that reads, saves and
 * clears one pending purchase per project id and uid, and a context that reports identity,
 * generation and gem balance, sends a request with success and failure callbacks, saves mutations
 * and applies receipts.
 */
using System;

namespace Crow.Arena
{
    public interface IArenaResetTicketGemPendingStore
    {
        ArenaResetTicketGemPendingPurchase Read(string projectId, string uid);
        void Save(string projectId, string uid, ArenaResetTicketGemPendingPurchase purchase);
        void Clear(string projectId, string uid);
    }

    public interface IArenaResetTicketGemPurchaseContext
    {
        string ProjectId { get; }
        string Uid { get; }
        int Generation { get; }
        bool IsCurrent(string projectId, string uid, int generation);
        double GemBalance { get; }
        bool IsApplied(string marker);
        void Request(ArenaResetTicketGemPendingPurchase pending, Action<FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult> success, Action<string> failure);
        void Save(Action mutation, Action<bool> done);
        void Apply(ArenaResetTicketGemPendingPurchase pending, FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult receipt);
    }
}
