/*
 * Runs Arena shop purchases and battle coin reconciliation for one account, working with a server
 * service, a local pending-purchase store and a local fulfillment sink. A purchase is written to
 * the store first and then sent to the server. Its receipt is granted locally between the begin
 * and complete server calls, and afterwards the store is cleared and state refreshed. Only one
 * operation runs at a time: Start sets Busy and bumps epoch, Request drops repeated or outdated
 * callbacks, and Finish clears Busy, raises Changed and then runs any queued battle
 * reconciliation.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Firebase.Auth;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace Crow.Arena {
    public sealed class ArenaEconomyController {
        readonly IArenaEconomyService service;
        readonly IArenaEconomyPendingStore store;
        readonly IArenaEconomyFulfillment fulfillment;
        readonly string uid;
        /// <summary>
        /// uid and generation are captured once, and IsCurrent compares them with the service, so
        /// replies that arrive after an account change are refused.
        /// </summary>
        readonly int generation;
        /// <summary>
        /// Holds the stored pending purchase. While it is non-null, HasRecovery blocks new
        /// purchases until the purchase is completed or rejected.
        /// </summary>
        ArenaEconomyPendingPurchase pending;
        /// <summary>
        /// Set when the store could not be read or written. It also blocks purchases, and the next
        /// successful Refresh retries the read.
        /// </summary>
        bool storageFailed;
        long epoch;
        /// <summary>
        /// Only the latest battle waits for reconciliation; a second ReconcileBattle call before it
        /// runs overwrites the first.
        /// </summary>
        string queuedBattleSeason;
        string queuedBattleCommand;
        public ArenaEconomySnapshot Snapshot { get; private set; }
        public long SpendableCoins { get; private set; }
        public bool Ready { get; private set; }
        public bool Busy { get; private set; }
        public bool HasRecovery { get => pending != null || storageFailed; }
        public bool IsCurrent { get => service.IsCurrent(uid, generation); }
        public string Message { get; private set; }
        public event Action Changed;
        public event Action<string, string, int> BattleReconciled;
        public event Action<string, string> BattleReconciliationFailed;
        public ArenaEconomyController(IArenaEconomyService service, IArenaEconomyPendingStore store, IArenaEconomyFulfillment fulfillment) {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.fulfillment = fulfillment ?? throw new ArgumentNullException(nameof(fulfillment));
            uid = service.Uid; generation = service.Generation;
            if (!IsCurrent) throw new ArgumentException("A loaded Dev account is required.");
            // A read failure does not abort construction; it switches the controller into recovery
            // mode instead.
            try { pending = store.Read(uid); }
            catch (Exception) { storageFailed = true; Message = ArenaText.Get("Economy/StorageFailed"); }
        }
        public bool CanPurchase(int sku) {
            // Snapshot is read only after Ready, which is set only once a Refresh has parsed a
            // snapshot. For example, a price of 30 with 25 spendable coins returns false.
            if (!Ready || Busy || HasRecovery || !IsCurrent || !Snapshot.Enabled) return false;
            var item = Snapshot.Item(sku);
            return item != null && item.Available && item.Remaining > 0 && SpendableCoins >= item.Price;
        }
        public void Refresh(Action<bool> done = null) {
            if (!Start(done)) return;
            Ready = false; Message = ArenaText.Get("Economy/Loading"); Changed?.Invoke();
            Request("getArenaEconomyState", new Dictionary<string, object>(), row => {
                Snapshot = ArenaEconomySnapshot.Parse(row, uid); SpendableCoins = Snapshot.SpendableCoins;
                if (storageFailed) { pending = store.Read(uid); storageFailed = false; }
                // With no local pending purchase, the first server-side pending purchase is
                // adopted; otherwise only the entry with the same command id is considered.
                var server = pending == null ? Snapshot.PendingPurchases.FirstOrDefault() : Snapshot.PendingPurchases.FirstOrDefault(item => item.CommandId == pending.CommandId);
                if (server != null) {
                    // A server record whose sku, quantity or catalog differs from the local one
                    // throws, and Request turns that into a failure with the Pending message.
                    if (pending != null && (pending.SkuId != server.SkuId || pending.Quantity != server.Quantity || pending.CatalogVersion != server.CatalogVersion)) throw new ArgumentException("Conflicting pending Arena receipt.");
                    // Saving the server record locally lets a restart resume the same command
                    // before fulfillment continues.
                    Persist(new ArenaEconomyPendingPurchase { CommandId = server.CommandId, SkuId = server.SkuId, Quantity = server.Quantity, CatalogVersion = server.CatalogVersion });
                    Begin(server, done);
                } else if (pending != null) PurchasePending(done);
                else { Ready = true; Finish(true, null, done); }
            }, done);
        }
        public void Purchase(int sku, Action<bool> done = null) {
            if (!CanPurchase(sku)) { done?.Invoke(false); return; }
            if (!Start(done)) return;
            // The new command id is stored before any network call, so a purchase interrupted
            // mid-request is resent by Refresh with the same id rather than a fresh one.
            try { Persist(new ArenaEconomyPendingPurchase { CommandId = "arena-buy-" + Guid.NewGuid().ToString("N"), SkuId = ArenaEconomySnapshot.SkuIds[sku], Quantity = 1, CatalogVersion = Snapshot.CatalogVersion }); }
            catch (Exception) { storageFailed = true; Finish(false, ArenaText.Get("Economy/StorageFailed"), done); return; }
            PurchasePending(done);
        }
        /// <summary>
        /// Save runs before the field is assigned, so a throwing store leaves pending unchanged.
        /// </summary>
        void Persist(ArenaEconomyPendingPurchase value) { store.Save(uid, value); pending = value; }
        void PurchasePending(Action<bool> done) {
            Ready = false; Message = ArenaText.Get("Economy/Pending"); Changed?.Invoke();
            Request("purchaseArenaEconomyItem", new Dictionary<string, object> { ["commandId"] = pending.CommandId, ["skuId"] = pending.SkuId, ["quantity"] = pending.Quantity, ["catalogVersion"] = pending.CatalogVersion }, row => Begin(BoundReceipt(row), done), done);
        }
        ArenaEconomyReceipt BoundReceipt(JObject row) {
            var receipt = ArenaEconomyReceipt.Parse(row, uid);
            // Each reply must echo the stored command, sku, quantity and catalog, and the
            // spendable balance is taken only after that check passes.
            if (pending == null || receipt.CommandId != pending.CommandId || receipt.SkuId != pending.SkuId || receipt.Quantity != pending.Quantity || receipt.CatalogVersion != pending.CatalogVersion) throw new ArgumentException("Arena pending purchase changed.");
            SpendableCoins = receipt.SpendableCoins; return receipt;
        }
        void Begin(ArenaEconomyReceipt receipt, Action<bool> done) {
            // A receipt that is already COMPLETE skips fulfillment and goes straight to local
            // cleanup.
            if (receipt.FulfillmentState == "COMPLETE") { CompleteLocal(done); return; }
            Request("beginArenaEconomyFulfillment", new Dictionary<string, object> { ["commandId"] = receipt.CommandId }, begun => {
                // The hash returned by begin must match the first one, so the local grant matches
                // the receipt the server holds.
                var current = BoundReceipt(begun); if (current.ReceiptHash != receipt.ReceiptHash) throw new ArgumentException("Arena receipt changed.");
                if (current.FulfillmentState == "COMPLETE") { CompleteLocal(done); return; }
                // The fulfillment callback arrives outside Request, so it needs its own epoch
                // check and single-shot guard.
                var operation = epoch; bool saved = false;
                fulfillment.Save(current, uid, generation, ok => {
                    if (saved || operation != epoch) return; saved = true;
                    if (!IsCurrent) { Finish(false, ArenaText.Get("Economy/Changed"), done); return; }
                    if (!ok) { Finish(false, ArenaText.Get("Economy/Pending"), done); return; }
                    // The server is told to complete only after the local save succeeds; a failed
                    // save leaves the purchase pending for a later Refresh.
                    Request("completeArenaEconomyFulfillment", new Dictionary<string, object> { ["commandId"] = current.CommandId }, complete => {
                        var acknowledged = BoundReceipt(complete);
                        if (acknowledged.ReceiptHash != current.ReceiptHash || acknowledged.FulfillmentState != "COMPLETE") throw new ArgumentException("Arena purchase not acknowledged.");
                        CompleteLocal(done);
                    }, done);
                });
            }, done);
        }
        /// <summary>
        /// Busy is cleared so Refresh's Start check passes. This always runs inside a Request apply
        /// step, so a store.Clear exception becomes a Pending failure.
        /// </summary>
        void CompleteLocal(Action<bool> done) { store.Clear(uid); pending = null; Ready = false; Busy = false; Refresh(done); }
        public void ReconcileBattle(string season, string command) { queuedBattleSeason = season; queuedBattleCommand = command; PumpBattle(); }
        void PumpBattle() {
            // Returns while another operation is busy; because Finish calls this again, the queued
            // battle runs once the current operation ends.
            if (Busy || !IsCurrent || queuedBattleCommand == null) return;
            var season = queuedBattleSeason; var command = queuedBattleCommand; queuedBattleCommand = queuedBattleSeason = null;
            if (!Start(null)) return;
            // Only failures go through done; success is reported through BattleReconciled.
            Action<bool> done = ok => { if (!ok) BattleReconciliationFailed?.Invoke(season, command); };
            Request("reconcileArenaEconomyBattle", new Dictionary<string, object> { ["seasonId"] = season, ["commandId"] = command }, row => {
                ArenaEconomySnapshot.Envelope(row);
                if (row["seasonId"]?.Value<string>() != season || row["commandId"]?.Value<string>() != command) throw new ArgumentException("Arena coin receipt binding mismatch.");
                var balance = ArenaEconomySnapshot.Integer(row["spendableCoins"], 0L, 9007199254740991L);
                var reward = (int)ArenaEconomySnapshot.Integer(row["coins"], 0L, 100L);
                // The reward must be 0, 50 or 100 coins, and credited must be true exactly when it
                // is positive. For example, coins 50 with credited false throws.
                if (((reward != 0 && reward != 50 && reward != 100) || ArenaEconomySnapshot.Boolean(row["credited"]) != (reward > 0))) throw new ArgumentException("Invalid Arena battle reward.");
                SpendableCoins = balance;
                BattleReconciled?.Invoke(season, command, reward);
                Finish(true, null, done);
            }, done);
        }
        /// <summary>
        /// When an operation is already running or the account changed, reports false through done.
        /// Each successful start increments epoch, which retires the callbacks of earlier
        /// operations.
        /// </summary>
        bool Start(Action<bool> done) { if (Busy || !IsCurrent) { done?.Invoke(false); return false; } Busy = true; epoch++; return true; }
        void Request(string endpoint, Dictionary<string, object> payload, Action<JObject> apply, Action<bool> done) {
            var operation = epoch; bool received = false;
            Action<JObject, string> receive = (row, error) => {
                if (received || operation != epoch) return; received = true;
                if (!IsCurrent) { Finish(false, ArenaText.Get("Economy/Changed"), done); return; }
                if (error != null) {
                    // Only these rejection codes on a purchase mean the server committed nothing,
                    // so the local record is dropped and a fresh snapshot loaded. The caller still
                    // receives false with the Shop/Changed message, whatever the refresh result.
                    if (endpoint == "purchaseArenaEconomyItem" && IsNoCommitRejection(error)) {
                        try { store.Clear(uid); pending = null; }
                        catch (Exception) { storageFailed = true; }
                        if (!storageFailed) {
                            // Clearing Busy lets Refresh start its own operation.
                            Busy = false;
                            Refresh(snapshotDone => {
                                Message = ArenaText.Get("Shop/Changed");
                                Changed?.Invoke();
                                done?.Invoke(false);
                            });
                            return;
                        }
                        // If the record could not be cleared, the failure reports a storage
                        // problem and recovery mode stays on.
                        error = ArenaText.Get("Economy/StorageFailed");
                    }
                    Finish(false, error, done); return;
                }
                // Any exception from validation or from later steps inside apply becomes a failure
                // with the Pending message, and stored state is kept for a retry.
                try { apply(row); } catch (Exception) { Finish(false, ArenaText.Get("Economy/Pending"), done); }
            };
            try { service.Request(endpoint, payload, row => receive(row, null), error => receive(null, error)); }
            catch (Exception) { receive(null, ArenaText.Get("Economy/Unavailable")); }
        }
        void Finish(bool ok, string message, Action<bool> done) {
            // Success leaves Ready unchanged, but a failure clears it, so CanPurchase stays false
            // until a Refresh succeeds.
            Busy = false; if (!ok) Ready = false; Message = message; Changed?.Invoke();
            done?.Invoke(ok); PumpBattle();
        }
        /// <summary>
        /// Compares the whole error string, for example ARENA_ECONOMY_REJECTED:SOLD_OUT; a code
        /// with any extra text does not match.
        /// </summary>
        public static bool IsNoCommitRejection(string error) => Array.Exists(new[] { "DISABLED", "PRODUCT_UNAVAILABLE", "DUNGEON_LOCKED", "SOLD_OUT", "INSUFFICIENT_COINS", "PENDING_PURCHASES", "CATALOG_CHANGED" }, code => error == "ARENA_ECONOMY_REJECTED:" + code);
    }
}
