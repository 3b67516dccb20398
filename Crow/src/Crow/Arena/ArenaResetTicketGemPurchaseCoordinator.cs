/*
 * Gates purchases of arena reset tickets paid in gems, so each purchase runs under the signed-in
 * account it started for. The Current property returns an ArenaResetTicketGemPurchaseFlow only
 * while the player's data is fully loaded and no account switch is in progress, and it builds a
 * new flow once the cached one is no longer current. The public static methods check shop entries
 * and daily limits, then hand the work to that flow. RuntimeContext gives the flow its
 * account-bound services: the spendable gem balance, the server request, a critical save, and the
 * local application of a receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Crow.Arena
{
    public static class ArenaResetTicketGemPurchaseCoordinator
    {
        /// <summary>
        /// Cached flow, replaced rather than reused once its IsCurrent turns false.
        /// </summary>
        static ArenaResetTicketGemPurchaseFlow current;

        /// <summary>
        /// Raised whenever the current flow raises its own Changed, including flows created later.
        /// </summary>
        public static event Action Changed;

        static ArenaResetTicketGemPurchaseFlow Current
        {
            get
            {
                // Returns null instead of throwing when a required manager is absent or user data
                // is incomplete or changing hands, so callers treat null as no purchase being
                // possible.
                if (!Singleton<FirebaseAuthManager>.HasInstance
                    || !Singleton<FirebaseUserDataManager>.HasInstance
                    || !Singleton<DataManager>.HasInstance
                    || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
                    || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress)
                    return null;
                var uid = Singleton<FirebaseAuthManager>.Instance.UserId;
                var generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation)) return null;
                if (current == null || !current.IsCurrent)
                {
                    current = new ArenaResetTicketGemPurchaseFlow(
                        new RuntimeContext(uid, generation), new ArenaResetTicketGemPlayerPrefsStore());
                    current.Changed += delegate { if (Changed != null) Changed(); };
                }
                return current;
            }
        }

        /// <summary>
        /// When there is no flow, the answer is true only outside play mode. During play with no
        /// flow, or on any exception, it is false.
        /// </summary>
        public static bool CanSpendGems(double totalGemBalance, double spend)
        {
            try
            {
                var flow = Current;
                return flow != null ? flow.IsCurrent && flow.CanSpend(totalGemBalance, spend)
                    : !UnityEngine.Application.isPlaying;
            }
            catch (Exception) { return false; }
        }

        public static bool CanConsumeReservation(string purchaseId, double price)
        {
            try { return Current?.CanConsumeReservation(purchaseId, price) ?? false; }
            catch (Exception) { return false; }
        }

        public static bool IsBusy
        {
            get { return Current?.Busy ?? false; }
        }

        /// <summary>
        /// A pending purchase without details blocks every shop entry, because its table id cannot
        /// be checked.
        /// </summary>
        public static bool HasPendingFor(int shopTableId)
        {
            var flow = Current;
            return flow != null && flow.HasPending
                && (flow.Pending == null || flow.Pending.ShopTableId == shopTableId);
        }

        /// <summary>
        /// While a purchase is pending for this entry, shows the pending ticket count instead of
        /// the table's rewards.
        /// </summary>
        public static List<CostItem.Data> RewardPresentation(Chart.ShopInfo info)
        {
            var pending = Current?.Pending;
            if (pending != null && pending.ShopTableId == info.ShopTable_ID)
                return new List<CostItem.Data>{new CostItem.Data{
                    type = CostItem.Type.COST,
                    costType = Chart.CostType.ArenaResetTicket,
                    amount = pending.TicketCount
                }};
            return info.GetRewardDatas();
        }
        public static void ResumePending()
        {
            if (!UnityEngine.Application.isPlaying) return;
            // Resumes only a pending purchase that is not already running, and logs a failure by
            // its exception type name only.
            try { var flow = Current; if (flow != null && flow.HasPending && !flow.Busy) flow.Resume(null); }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("[Shop] Arena gem purchase recovery: " + exception.GetType().Name); }
        }
        /// <summary>
        /// On refusal, done receives false with a reason code; otherwise the flow completes the
        /// call.
        /// </summary>
        public static void Purchase(Chart.ShopInfo info, Action<bool, string> done)
        {
            var flow = Current;
            if (flow == null || info == null)
            {
                if (done != null) done(false, "ARENA_GEM_ACCOUNT_CHANGED");
                return;
            }
            // An unfinished purchase must finish first. For the same entry it is resumed; for
            // another entry the new request is refused.
            if (flow.HasPending)
            {
                if (flow.Pending != null && flow.Pending.ShopTableId != info.ShopTable_ID)
                {
                    if (done != null) done(false, "ARENA_GEM_PENDING");
                    return;
                }
                flow.Resume(done);
                return;
            }
            var rewards = info.GetRewardDatas();
            // Accepts only a daily-limited gem entry with a limit of 1 to 10 and a single
            // whole-number ticket reward of 1 to 10000. An amount of 2.5 fails the Math.Truncate
            // comparison.
            if (info.Price_Type != Chart.ShopPriceType.Gem
                || info.Purchase_Limit_Type != Chart.ShopPeriod.Daily
                || info.Purchase_Limit_Count < 1 || info.Purchase_Limit_Count > 10
                || rewards.Count != 1 || rewards[0].type != CostItem.Type.COST
                || rewards[0].costType != Chart.CostType.ArenaResetTicket
                || rewards[0].amount < 1 || rewards[0].amount > 10000
                || rewards[0].amount != Math.Truncate(rewards[0].amount))
            {
                if (done != null) done(false, "ARENA_GEM_REJECTED:INVALID_REQUEST");
                return;
            }
            var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
            // CheckDate runs before the buy count is read, the same order Apply uses before
            // writing counts.
            shopData.CheckDate();
            if (shopData.GetBuyCount(info) >= info.Purchase_Limit_Count)
            {
                if (done != null) done(false, "ARENA_GEM_REJECTED:DAILY_LIMIT");
                return;
            }
            // The cast is exact because the amount was just checked to be a whole number no larger
            // than 10000.
            flow.Purchase(info.ShopTable_ID, info.Price_Value, (int)rewards[0].amount, done);
        }

        /// <summary>
        /// Captures the project, user id and data generation at creation. Each operation compares
        /// them with the live session before touching data.
        /// </summary>
        sealed class RuntimeContext : IArenaResetTicketGemPurchaseContext
        {
            public string ProjectId { get; }
            public string Uid { get; }
            public int Generation { get; }

            public RuntimeContext(string uid, int generation)
            {
                ProjectId = ArenaEnvironment.ProjectId;
                Uid = uid;
                Generation = generation;
            }

            public bool IsCurrent(string projectId, string uid, int generation)
            {
                return projectId == ArenaEnvironment.ProjectId
                    && ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation)
                    && Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData;
            }
            public double GemBalance
            {
                // Gems held for a pending guild creation are subtracted, so they cannot also pay
                // for tickets.
                get { return Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.Gem) - Crow.Guild.GuildCreateCharge.ReservedGems; }
            }
            /// <summary>
            /// A purchase counts as applied once its marker is among the shop data's fulfillment
            /// grants; a missing shop table reads as not applied.
            /// </summary>
            public bool IsApplied(string marker)
            {
                return Singleton<DataManager>.Instance
                    .GetTable<User.ShopData>("ShopData")?.HasFulfillmentGrant(marker) ?? false;
            }
            public void Request(
                ArenaResetTicketGemPendingPurchase pending,
                Action<FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult> success,
                Action<string> failure)
            {
                // Fails at once with the same account-changed code that Purchase uses when the
                // session has moved on or the functions manager is missing.
                if (!IsCurrent(ProjectId, Uid, Generation)
                    || !Singleton<FirebaseFunctionsManager>.HasInstance)
                {
                    failure("ARENA_GEM_ACCOUNT_CHANGED");
                    return;
                }
                Singleton<FirebaseFunctionsManager>.Instance.PurchaseArenaResetTicketWithGem(
                    pending.ShopTableId, pending.PurchaseId,
                    delegate (FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult result)
                    {
                        success(result);
                    },
                    delegate (string error) { failure(error); });
            }
            /// <summary>
            /// Runs the mutation through the user-data manager's critical-mutation path and passes
            /// its success flag on.
            /// </summary>
            public void Save(Action mutation, Action<bool> done)
            {
                Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(
                    mutation, delegate (bool ok) { done(ok); });
            }
            public void Apply(
                ArenaResetTicketGemPendingPurchase pending,
                FirebaseFunctionsManager.ArenaResetTicketGemPurchaseResult receipt)
            {
                // Throws rather than writing into the data of a different account.
                if (!IsCurrent(ProjectId, Uid, Generation))
                    throw new InvalidOperationException("Arena gem purchase owner changed.");
                var data = Singleton<DataManager>.Instance;
                var coins = data.GetTable<User.CoinData>("CoinData");
                var shop = data.GetTable<User.ShopData>("ShopData");
                if (coins == null || shop?.fulfillmentGrantIds == null
                    || data.GetTable<User.CoinUseData>("CoinUseData") == null
                    || GemBalance < pending.Price)
                    throw new InvalidOperationException("Arena gem purchase wallet unavailable.");
                shop.CheckDate();
                var utcDateKey = Singleton<ACManager>.Instance.dateTimeUtc
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The marker is recorded before the reserved gems are spent and removed again if
                // spending fails, so the grant stays marked only when the gems were actually
                // taken.
                shop.fulfillmentGrantIds.Add(pending.Marker);
                if (!coins.UseReservedArenaResetTicketGems(pending.PurchaseId, pending.Price))
                {
                    shop.fulfillmentGrantIds.Remove(pending.Marker);
                    throw new InvalidOperationException("Arena gem reservation could not be spent.");
                }
                // Uses the receipt's count for today's UTC date when it has one, and never lowers
                // a higher local count: local 3 with receipt 2 stays 3.
                var countAfter = ArenaResetTicketGemPurchaseFlow.CurrentDayCount(receipt, utcDateKey);
                if (countAfter != null)
                {
                    var previous = shop.buyItemsNew.TryGetValue(pending.ShopTableId, out var existing) ? existing : 0;
                    shop.buyItemsNew[pending.ShopTableId] = Math.Max(previous, countAfter.Value);
                }
                // A mission-counter failure is logged and swallowed, so it does not make Apply
                // throw after the gems were spent.
                try { data.UpdateMissionCount(Chart.MissionType.Shop_Purchase_Count, 1, pending.ShopTableId, true); }
                catch (Exception exception) { UnityEngine.Debug.LogException(exception); }
            }
        }
    }
}
