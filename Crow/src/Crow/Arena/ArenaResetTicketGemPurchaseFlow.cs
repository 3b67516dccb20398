using System;
using System.Globalization;

namespace Crow.Arena {
    /// <summary>
    /// One Arena ticket gem purchase at a time for a single account. Retries reuse the same
    /// purchaseId until the callable succeeds or definitively rejects the request; only Apply
    /// mutates the UI balance.
    /// </summary>
    public sealed class ArenaResetTicketGemPurchaseFlow {
        public const string PendingError = "ARENA_GEM_PENDING";
        public const string ChangedError = "ARENA_GEM_ACCOUNT_CHANGED";
        readonly IArenaResetTicketGemPurchaseContext context;
        readonly IArenaResetTicketGemPendingStore store;
        readonly string projectId, uid;
        readonly int generation;
        ArenaResetTicketGemPendingPurchase pending;
        bool storageFailed, applying, debitAuthorized;
        long operation;

        public event Action Changed;
        public bool Busy { get; private set; }
        public bool Applying { get { return applying; } }
        public bool IsCurrent { get { return context.IsCurrent(projectId, uid, generation); } }
        public bool HasPending { get { return pending != null || storageFailed; } }
        public ArenaResetTicketGemPendingPurchase Pending { get { return pending; } }
        /// <summary>
        /// All local unsettled spend, including a request that may later
        /// replay as applied. UI must subtract this from fresh balance on every refresh.
        /// Corrupt referenced storage is treated conservatively until retry proves safe.
        /// </summary>
        public double ReservedGems {
            // A purchase already marked applied reserves nothing because the fresh balance already
            // shows its debit. A storage failure reserves infinity so CanSpend refuses any finite
            // balance until a Reload succeeds.
            get { return pending != null && context.IsApplied(pending.Marker) ? 0 : storageFailed ? double.PositiveInfinity : pending == null ? 0 : pending.Price; }
        }

        public ArenaResetTicketGemPurchaseFlow(IArenaResetTicketGemPurchaseContext context,
            IArenaResetTicketGemPendingStore store) {
            this.context = context ?? throw new ArgumentNullException("context");
            this.store = store ?? throw new ArgumentNullException("store");
            projectId = context.ProjectId; uid = context.Uid; generation = context.Generation;
            Reload();
        }
        /// <summary>
        /// On failure pending keeps its previous value; only storageFailed changes.
        /// </summary>
        bool Reload() { try { pending = store.Read(projectId, uid); storageFailed = false; return true; }
                catch (Exception) { storageFailed = true; return false; } }

        /// <summary>Checks live balance against the spend plus reserved gems; refuses while
        /// a pending apply is in progress.</summary>
        public bool CanSpend(double totalGems, double spend) {
            // The spend must leave at least the reserved amount. For example, 100 total with a 30
            // spend passes against 60 reserved (70 ≥ 60) and fails against 80 reserved.
            return !applying && !double.IsNaN(totalGems) && !double.IsInfinity(totalGems) &&
                   !double.IsNaN(spend) && !double.IsInfinity(spend) && spend >= 0 &&
                   totalGems >= spend && totalGems - spend >= ReservedGems;
        }
        /// <summary>One apply grants one debit; a second debit, or one with another
        /// purchase id or price, cannot reuse the same reservation.</summary>
        public bool CanConsumeReservation(string purchaseId, double price) {
            if (!applying || debitAuthorized || !IsCurrent ||
                pending == null || pending.PurchaseId != purchaseId || pending.Price != price) return false;
            debitAuthorized = true;
            return true;
        }

        public void Purchase(int shopTableId, double price, int ticketCount, Action<bool, string> done) {
            if (Busy || !IsCurrent) { if (done != null) done(false, ChangedError); return; }
            if (storageFailed && !Reload()) { if (done != null) done(false, PendingError); return; }
            if (pending != null) {
                // A different shop row can have a different exact amount. Never replace an
                // unresolved purchaseId for a non-null reference.
                if (pending.ShopTableId != shopTableId) { if (done != null) done(false, PendingError); return; }
                Resume(done);
                return;
            }
            var item = new ArenaResetTicketGemPendingPurchase {
                PurchaseId = Guid.NewGuid().ToString("N"), ShopTableId = shopTableId,
                Price = price, TicketCount = ticketCount
            };
            try {
                ArenaResetTicketGemPlayerPrefsStore.Validate(item);
                if (!CanSpend(context.GemBalance, price)) { if (done != null) done(false, "ARENA_GEM_INSUFFICIENT"); return; }
                // Balance is checked before anything is persisted, so a refused spend never leaves
                // a record. If Save throws, pending stays in memory and storageFailed blocks
                // spending until Reload reads storage again.
                pending = item; store.Save(projectId, uid, pending);
            } catch (Exception) { storageFailed = true; if (done != null) done(false, PendingError); Notify(); return; }
            Resume(done);
        }

        /// <summary>Sends one unresolved request with the persisted request id, retrying once.
        /// Resume while awaiting is rejected. Transport/unknown failures keep the record.
        /// Only an exact no-commit status before any uncertain send attempt clears it.</summary>
        public void Resume(Action<bool, string> done = null) {
            if (Busy || !IsCurrent) { if (done != null) done(false, ChangedError); return; }
            if (storageFailed && !Reload()) { if (done != null) done(false, PendingError); return; }
            if (pending == null) { if (done != null) done(true, null); return; }
            // Incrementing the operation makes every callback from a previous operation stale.
            Busy = true; long current = ++operation; Notify();
            Request(current, 1, done);
        }

        void Request(long currentOperation, int retriesLeft, Action<bool, string> done) {
            if (!IsCurrent) { Finish(false, ChangedError, done); return; }
            // This is captured before the flag is forced true below. Only the first send of a
            // record that never went out can have a no-commit rejection clear it; the retry below
            // sees true and keeps the record.
            bool earlierUncertain = pending.MayHaveCommitted;
            // The record is marked possibly committed and saved before the request leaves. A crash
            // mid-send then resumes as uncertain instead of as unsent.
            try { pending.MayHaveCommitted = true; store.Save(projectId, uid, pending); }
            catch (Exception) { storageFailed = true; Finish(false, PendingError, done); return; }
            bool received = false;   // a late retry must not double-apply or race finish
            Action<FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult, string> receive =
                (receipt, error) => {
                // The flag admits one outcome per send. The operation check drops callbacks from
                // an earlier Resume after a newer one has started.
                if (received || currentOperation != operation) return;
                received = true;
                if (!IsCurrent) { Finish(false, ChangedError, done); return; }
                if (error != null) {
                    if (IsNoCommitRejection(error) && !earlierUncertain) {
                        // Pre-acceptance gates only; never claim an accepted debit did not commit.
                        try { store.Clear(projectId, uid); pending = null; }
                        catch (Exception) { storageFailed = true; } // record stays blocked/durable
                        Finish(false, storageFailed ? PendingError : error, done); return;
                    }
                    // Only failures of unknown outcome retry. A no-commit code that lands here had
                    // an uncertain earlier send, so it keeps the record rather than retrying or
                    // clearing.
                    if (retriesLeft > 0 && !IsNoCommitRejection(error)) { Request(currentOperation, retriesLeft - 1, done); return; }
                    // Keep the request durable for explicit retry; do not expose it as settled.
                    Finish(false, PendingError, done); return;
                }
                try { ValidateReceipt(pending, receipt); }
                catch (Exception) {
                    // A malformed response is never reclassified as no-commit on retry.
                    Finish(false, PendingError, done); return;
                }
                Save(receipt, currentOperation, done);
            };
            try {
                context.Request(pending,
                    receipt => receive(receipt, null),
                    error => receive(null, error ?? PendingError));
            } catch (Exception) { receive(null, PendingError); }
        }

        void Save(FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult receipt, long currentOperation,
            Action<bool, string> done) {
            // A stale persistence callback must never resurrect an old operation.
            bool acknowledged = false;
            try {
                context.Save(() => {
                    if (!IsCurrent || currentOperation != operation) throw new InvalidOperationException("Arena gem purchase owner changed.");
                    // When the marker is already applied, this replay skips Apply, and the save
                    // still acknowledges so the record clears.
                    if (context.IsApplied(pending.Marker)) return;   // exact replay idempotency
                    // This re-arms the one-shot debit for this Apply only. CanConsumeReservation
                    // is true only while applying is set.
                    applying = true; debitAuthorized = false;
                    try { context.Apply(pending, receipt); }
                    finally { applying = false; }
                }, ok => {
                    if (acknowledged || currentOperation != operation) return;
                    acknowledged = true;
                    if (!IsCurrent) { Finish(false, ChangedError, done); return; }
                    if (!ok) { Finish(false, PendingError, done); return; }
                    // The record is cleared only after the save reports ok. A failed or lost
                    // acknowledgment leaves it for Resume.
                    try { store.Clear(projectId, uid); pending = null; }
                    catch (Exception) { storageFailed = true; Finish(false, PendingError, done); return; }
                    Finish(true, null, done);
                });
            }
            catch (Exception) { Finish(false, PendingError, done); }
        }

        void Finish(bool ok, string error, Action<bool, string> done) {
            // Exceptions from listeners and done are swallowed so Busy is never left true.
            Busy = false; Notify(); try { if (done != null) done(ok, error); } catch (Exception) { }
        }
        void Notify() { try { if (Changed != null) Changed(); } catch (Exception) { } }

        public static bool IsNoCommitRejection(string error) {
            string[] safe = { "DAILY_LIMIT", "INVALID_REQUEST", "BANNED", "RESET_TICKET_LIMIT" };
            // Only these exact "ARENA_GEM_REJECTED:" codes count as no-commit; any other string is
            // treated as uncertain.
            return Array.Exists(safe, delegate(string code) { return error == "ARENA_GEM_REJECTED:" + code; });
        }
        public static void ValidateReceipt(ArenaResetTicketGemPendingPurchase purchase,
            FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult receipt) {
            // utcDate must equal serverNow's UTC day, for example serverNow 86400000 gives
            // "1970-01-02".
            if (purchase == null || receipt == null || !receipt.ok || receipt.purchaseId != purchase.PurchaseId ||
                receipt.granted != purchase.TicketCount || receipt.balance < 0 ||
                receipt.grantedAt < 0 || receipt.serverNow < receipt.grantedAt ||
                receipt.serverNow > 253402300799999L ||
                receipt.boughtToday < 0 || receipt.boughtToday > 1024 ||
                (receipt.dailyLimit.HasValue && (receipt.dailyLimit.Value < 1 ||
                    receipt.dailyLimit.Value > 10)) ||
                DateTimeOffset.FromUnixTimeMilliseconds(receipt.serverNow).UtcDateTime
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) != receipt.utcDate)
                throw new ArgumentException("Invalid Arena gem purchase receipt.");
        }

        /// <summary>Returns the receipt's daily purchase count only when its utcDate matches
        /// the given UTC date.</summary>
        public static int? CurrentDayCount(FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult receipt,
            string currentUtcDate) {
            // A receipt from another UTC day gives null rather than a stale count.
            return receipt.utcDate == currentUtcDate ? receipt.boughtToday : (int?)null;
        }
    }

    public sealed class ArenaResetTicketGemPendingPurchase {
        public string PurchaseId;
        public int ShopTableId;
        public double Price;
        public int TicketCount;
        public bool MayHaveCommitted;
        /// <summary>
        /// Every retry of one PurchaseId yields the same marker, which IsApplied uses to skip a
        /// replayed Apply.
        /// </summary>
        public string Marker { get { return "arena-gem:" + PurchaseId; } }
    }
}
