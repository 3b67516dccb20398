/*
 * Drives the offline Arena shop screen and battle coin credits over account data reached only
 * through the constructor's delegates. Those delegates are called on every operation, so the
 * current account, date and unlock state are read fresh each time. Refresh must succeed to set
 * Ready before CanPurchase or Purchase will accept anything, and it also prunes the previous days'
 * shop markers. Purchases buy one unit, run ArenaShopLocal.Evaluate and Apply, save, and then
 * report to the optional log. CreditBattle forwards to ArenaBattleCreditLocal and signals the
 * result through events.
 */
namespace Crow.Arena
{
    using System;
    using System.Collections.Generic;
    using static Chart;

    /// <summary>
    /// A display snapshot of one offer. Available combines the remaining daily stock and the
    /// dungeon unlock but not the coin balance, which CanPurchase checks separately.
    /// </summary>
    public readonly struct ArenaShopLocalItem
    {
        public readonly string SkuId;
        public readonly long Amount;
        public readonly int Price;
        public readonly int DailyLimit;
        public readonly int Remaining;
        public readonly bool Available;

        public ArenaShopLocalItem(string skuId, long amount, int price, int dailyLimit, int remaining, bool available)
        {
            SkuId = skuId;
            Amount = amount;
            Price = price;
            DailyLimit = dailyLimit;
            Remaining = remaining;
            Available = available;
        }
    }

    // Offline Arena shop controller. Purchases are immediate, forwarded to the
    // optional analytics sink, and battle credits are applied inline via a
    // battle-id marker through the current account's CoinData/ShopData.
    public sealed class ArenaShopLocalController
    {
        /// <summary>
        /// Checked by Refresh, CanPurchase and CreditBattle, so work stops once the account is no
        /// longer current.
        /// </summary>
        private readonly Func<bool> isCurrent;
        private readonly Func<User.CoinData> coins;
        private readonly Func<User.ShopData> shop;
        private readonly Func<string> utcDate;
        private readonly Func<string, bool> dungeonUnlocked;
        private readonly Action save;
        /// <summary>
        /// May be null; Report then does nothing.
        /// </summary>
        private readonly Action<string, IList<KeyValuePair<string, string>>> log;

        public ArenaShopLocalController(Func<bool> isCurrent, Func<User.CoinData> coins, Func<User.ShopData> shop, Func<string> utcDate, Func<string, bool> dungeonUnlocked, Action save, Action<string, IList<KeyValuePair<string, string>>> log = null)
        {
            this.isCurrent = isCurrent ?? throw new ArgumentNullException(nameof(isCurrent));
            this.coins = coins ?? throw new ArgumentNullException(nameof(coins));
            this.shop = shop ?? throw new ArgumentNullException(nameof(shop));
            this.utcDate = utcDate ?? throw new ArgumentNullException(nameof(utcDate));
            this.dungeonUnlocked = dungeonUnlocked ?? throw new ArgumentNullException(nameof(dungeonUnlocked));
            this.save = save ?? throw new ArgumentNullException(nameof(save));
            this.log = log;
        }

        public bool Enabled => true;
        public bool Ready { get; private set; }
        public bool Busy => false;
        public bool HasRecovery => false;
        public bool IsCurrent => isCurrent();
        public string Message { get; private set; }
        /// <summary>
        /// The number of offers is part of the version string, so it changes whenever offers are
        /// added or removed.
        /// </summary>
        public string CatalogVersion => "arena-shop-local-v1-" + ArenaShopLocal.Offers.Length;
        public long SpendableCoins
        {
            get
            {
                User.CoinData currentCoins = coins();
                // Returns 0 with no coin data, and casting to long drops any fractional part.
                return currentCoins == null ? 0 : (long)currentCoins.GetValueDefine(CostType.ArenaCoin);
            }
        }

        public event Action Changed;
        public event Action<string, string, int> BattleReconciled;
        public event Action<string, string> BattleReconciliationFailed;

        /// <summary>
        /// Pruning touches only shop purchase markers, never battle credit markers. Changed fires
        /// and done receives the result on both success and failure.
        /// </summary>
        public void Refresh(Action<bool> done = null)
        {
            bool ok = isCurrent() && coins() != null && shop() != null;
            Ready = ok;
            Message = ok ? string.Empty : ArenaText.Get("Economy/Unavailable");
            if (ok)
            {
                ArenaShopLocal.PruneStaleMarkers(shop(), utcDate());
            }
            Changed?.Invoke();
            done?.Invoke(ok);
        }

        /// <summary>
        /// Maps a numeric sku index through ArenaEconomySnapshot.SkuIds. Index 0 and anything past
        /// the end return null, as does an id with no offer. Remaining never goes below zero.
        /// </summary>
        public ArenaShopLocalItem? Item(int sku)
        {
            if (sku < 1 || sku >= ArenaEconomySnapshot.SkuIds.Length)
            {
                return null;
            }
            string skuId = ArenaEconomySnapshot.SkuIds[sku];
            ArenaShopOffer offer;
            if (!ArenaShopLocal.TryGetOffer(skuId, out offer))
            {
                return null;
            }
            User.ShopData shopData = shop();
            int purchased = shopData == null ? 0 : ArenaShopLocal.PurchasedToday(shopData.fulfillmentGrantIds, utcDate(), skuId);
            int remaining = Math.Max(0, offer.DailyLimit - purchased);
            bool available = remaining > 0 && (!offer.IsDungeonKey || dungeonUnlocked(skuId));
            return new ArenaShopLocalItem(skuId, offer.GrantAmount, offer.Price, offer.DailyLimit, remaining, available);
        }

        /// <summary>
        /// The balance is compared against one unit's price, matching the single-unit Purchase.
        /// </summary>
        public bool CanPurchase(int sku)
        {
            if (!Ready || !IsCurrent)
            {
                return false;
            }
            ArenaShopLocalItem? item = Item(sku);
            return item.HasValue && item.Value.Available && SpendableCoins >= item.Value.Price;
        }

        /// <summary>
        /// Re-evaluates against the live markers even after CanPurchase passes, since the daily
        /// count, marker list and dungeon state are read again here. A refusal is logged as an
        /// attempt and shows the unavailable message. If Apply finds the marker already present,
        /// Purchase returns false without logging.
        /// </summary>
        public void Purchase(int sku, Action<bool> done = null)
        {
            if (!CanPurchase(sku))
            {
                done?.Invoke(false);
                return;
            }
            string skuId = ArenaEconomySnapshot.SkuIds[sku];
            // The "N" format gives 32 hex digits with no colons, which Evaluate requires of
            // command ids.
            string commandId = Guid.NewGuid().ToString("N");
            string date = utcDate();
            long before = SpendableCoins;
            ArenaShopOutcome outcome = ArenaShopLocal.Evaluate(commandId, skuId, 1, before, date, shop().fulfillmentGrantIds, dungeonUnlocked(skuId));
            if (!outcome.IsOk)
            {
                Report(ArenaShopAnalytics.AttemptEvent, ArenaShopAnalytics.Attempt(outcome, commandId, skuId, 1, before));
                Message = ArenaText.Get("Economy/Unavailable");
                Changed?.Invoke();
                done?.Invoke(false);
                return;
            }
            if (!ArenaShopLocal.Apply(coins(), shop(), outcome))
            {
                done?.Invoke(false);
                return;
            }
            // Saves only after both balances and the marker are written. The commit event then
            // reads the balance again for balance_after.
            save();
            ArenaShopOffer appliedOffer;
            Report(ArenaShopAnalytics.CommitEvent, ArenaShopAnalytics.Commit(outcome, commandId, 1, before, SpendableCoins, ArenaShopLocal.TryGetOffer(skuId, out appliedOffer) ? appliedOffer.DailyLimit : 0));
            Changed?.Invoke();
            done?.Invoke(true);
        }

        // Inline, exactly-once Arena-Shop Coin award per battle id via the
        // ShopData fulfillment marker `arena2credit:<date>:<id>`; invalid
        // amounts or a missing tables pair fail closed without a marker.
        public void CreditBattle(string season, string battleId, int amount)
        {
            // Credits need a current account with both tables loaded; otherwise only the failure
            // event fires.
            if (!isCurrent() || coins() == null || shop() == null)
            {
                BattleReconciliationFailed?.Invoke(season, battleId);
                return;
            }
            try
            {
                // Apply returns false when this battle is already credited. In that case nothing
                // is saved, but BattleReconciled still fires, so repeating a credit reports
                // success without paying twice. Bad ids or dates, amounts outside 1..100000, and
                // balances that cannot take the sum throw ArgumentException and go to the failure
                // event.
                if (ArenaBattleCreditLocal.Apply(coins(), shop(), utcDate(), battleId, amount))
                {
                    save();
                }
                BattleReconciled?.Invoke(season, battleId, amount);
                Changed?.Invoke();
            }
            catch (ArgumentException)
            {
                BattleReconciliationFailed?.Invoke(season, battleId);
            }
        }

        /// <summary>
        /// Swallows any exception from the sink, so reporting never changes a purchase's result.
        /// </summary>
        private void Report(string eventName, List<KeyValuePair<string, string>> fields)
        {
            if (log == null)
            {
                return;
            }
            try
            {
                log(eventName, fields);
            }
            catch (Exception)
            {
                // Analytics are fire-and-forget; a failing sink must not turn a
                // completed purchase into an error.
            }
        }
    }
}
