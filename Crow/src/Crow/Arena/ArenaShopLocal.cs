/*
 * Prices and validates Arena shop purchases from a fixed offer table and records each applied
 * purchase as a marker `arena2:<date>:<sku>:<command>` in the account's fulfillment list. Evaluate
 * is pure: it reads the markers and a balance and returns an outcome describing the spend and
 * grant, or the first reason for refusal. Apply then writes that outcome to the coin data, adding
 * the marker first so the same command cannot be applied twice. PurchasedToday counts today's
 * markers per sku, and PruneStaleMarkers removes shop markers from any other date.
 */
namespace Crow.Arena
{
    using System;
    using System.Collections.Generic;
    using static Chart;

    // Purchase totals are predefined by account-local C# data. Quantity is
    // 1...daily limit. There is no backend or network use.
    public static class ArenaShopLocal
    {
        public const string MarkerPrefix = "arena2:";

        /// <summary>
        /// TryGetOffer scans this table in order and takes the first matching SkuId, so sku ids
        /// must stay unique. The offer count also appears in the controller's CatalogVersion.
        /// </summary>
        public static readonly ArenaShopOffer[] Offers = { new ArenaShopOffer("gem", CostType.Gem, 1000, 60, 5), new ArenaShopOffer("equip_stone", CostType.EquipMTL, 100000, 40, 5), new ArenaShopOffer("skill_stone", CostType.SkillMTL, 30000, 40, 5), new ArenaShopOffer("skill_key", CostType.SkillStageTicket, 1, 40, 3, BattleManager.Type.SkillStage), new ArenaShopOffer("coin_key", CostType.CoinStageTicket, 1, 40, 3, BattleManager.Type.CoinStage), new ArenaShopOffer("treasure_key", CostType.TreasureStageTicket, 1, 40, 3, BattleManager.Type.TreasureStage), new ArenaShopOffer("avatar_key", CostType.AvatarStageTicket, 1, 40, 3, BattleManager.Type.AvatarStage), new ArenaShopOffer("equipment_key", CostType.EquipmentStageTicket, 1, 40, 3, BattleManager.Type.EquipmentStage), new ArenaShopOffer("defense_key", CostType.DefenseStageTicket, 1, 40, 3, BattleManager.Type.DefenseStage), new ArenaShopOffer("costume_key", CostType.CostumeStageTicket, 1, 100, 1, BattleManager.Type.CostumeStage) };

        public static bool TryGetOffer(string skuId, out ArenaShopOffer offer)
        {
            for (int index = 0; index < Offers.Length; ++index)
            {
                if (Offers[index].SkuId == skuId)
                {
                    offer = Offers[index];
                    return true;
                }
            }
            offer = default(ArenaShopOffer);
            return false;
        }

        /// <summary>
        /// The date and sku lead the marker so PurchasedToday can count by prefix. The command id
        /// is last so IsApplied can match by suffix.
        /// </summary>
        public static string Marker(string utcDate, string skuId, string commandId)
        {
            return MarkerPrefix + utcDate + ":" + skuId + ":" + commandId;
        }

        /// <summary>
        /// Matches a command id under any date or sku. Evaluate rejects colons in command ids, so
        /// the suffix is always the whole last segment.
        /// </summary>
        public static bool IsApplied(IEnumerable<string> markers, string commandId)
        {
            if (markers == null || string.IsNullOrEmpty(commandId))
            {
                return false;
            }
            string suffix = ":" + commandId;
            foreach (string marker in markers)
            {
                if (marker != null && marker.StartsWith(MarkerPrefix, StringComparison.Ordinal) && marker.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each matching marker counts as one purchase.
        /// </summary>
        public static int PurchasedToday(IEnumerable<string> markers, string utcDate, string skuId)
        {
            if (markers == null)
            {
                return 0;
            }
            string prefix = MarkerPrefix + utcDate + ":" + skuId + ":";
            int count = 0;
            foreach (string marker in markers)
            {
                if (marker != null && marker.StartsWith(prefix, StringComparison.Ordinal))
                {
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// Every shop marker not dated utcDate is stale, including ones from future dates. Battle
        /// credit markers start with "arena2credit:", which does not begin with "arena2:", so they
        /// are never reported here.
        /// </summary>
        public static List<string> StaleMarkers(IEnumerable<string> markers, string utcDate)
        {
            var result = new List<string>();
            if (markers == null)
            {
                return result;
            }
            string current = MarkerPrefix + utcDate + ":";
            foreach (string marker in markers)
            {
                if (marker != null
                    && marker.StartsWith(MarkerPrefix, StringComparison.Ordinal)
                    && !marker.StartsWith(current, StringComparison.Ordinal))
                {
                    result.Add(marker);
                }
            }
            return result;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure wins. AlreadyApplied is tested
        /// before any validation, so a replayed command reports that even if its sku is now
        /// unknown. The marker is built even for failures so the outcome always carries it.
        /// </summary>
        public static ArenaShopOutcome Evaluate(string commandId, string skuId, int quantity, long balance, string utcDate, IEnumerable<string> markers, bool dungeonUnlocked)
        {
            string marker = Marker(utcDate, skuId, commandId);
            if (IsApplied(markers, commandId))
            {
                return Fail(ArenaShopResult.AlreadyApplied, utcDate, marker);
            }

            ArenaShopOffer offer;
            // A bad command id or a missing date is reported as UnknownSku too, since there is no
            // separate result for them.
            if (string.IsNullOrEmpty(commandId) || commandId.IndexOf(':') >= 0 || string.IsNullOrEmpty(utcDate) || !TryGetOffer(skuId, out offer))
            {
                return Fail(ArenaShopResult.UnknownSku, utcDate, marker);
            }
            if (quantity <= 0 || quantity > offer.DailyLimit)
            {
                return Fail(ArenaShopResult.InvalidQuantity, utcDate, marker);
            }
            if (offer.IsDungeonKey && !dungeonUnlocked)
            {
                return Fail(ArenaShopResult.DungeonLocked, utcDate, marker);
            }

            int count = PurchasedToday(markers, utcDate, skuId);
            // Example: with a limit of 5 and 4 bought today, a quantity of 2 gives 6 > 5, which is
            // SoldOut.
            if (count + quantity > offer.DailyLimit)
            {
                return Fail(ArenaShopResult.SoldOut, utcDate, marker);
            }

            // Price times quantity is computed in long, so the int price cannot overflow. Example:
            // price 40 × quantity 3 = 120 spent, and the grant is scaled the same way.
            long spend = (long)offer.Price * quantity;
            if (balance < spend)
            {
                return Fail(ArenaShopResult.InsufficientCoins, utcDate, marker);
            }
            return new ArenaShopOutcome(ArenaShopResult.Ok, spend, offer.GrantType, (long)offer.GrantAmount * quantity, count + quantity, utcDate, marker);
        }

        /// <summary>
        /// Refusals carry zero spend and grant and CostType.None, so nothing can be applied from
        /// them.
        /// </summary>
        private static ArenaShopOutcome Fail(ArenaShopResult result, string utcDate, string marker)
        {
            return new ArenaShopOutcome(result, 0, CostType.None, 0, 0, utcDate, marker);
        }

        /// <summary>
        /// Throws for missing tables or a non-Ok outcome, and returns false when the exact marker
        /// is already stored. All balance checks run before any write, so a throw leaves the data
        /// unchanged.
        /// </summary>
        public static bool Apply(User.CoinData coins, User.ShopData shop, ArenaShopOutcome outcome)
        {
            if (coins == null || shop == null || shop.fulfillmentGrantIds == null)
            {
                throw new ArgumentException("Loaded Arena shop tables required.");
            }
            if (!outcome.IsOk)
            {
                throw new ArgumentException("Only an accepted purchase can be applied.");
            }
            if (shop.fulfillmentGrantIds.Contains(outcome.Marker))
            {
                return false;
            }

            double currentCoins = coins.GetValueDefine(CostType.ArenaCoin);
            double replacementCoins = currentCoins - outcome.Spend;
            double currentGrant = coins.GetValueDefine(outcome.GrantType);
            double replacementGrant = currentGrant + outcome.GrantAmount;
            // The coin balance must be a finite, non-negative integer, and the spend must not push
            // it below zero or lose precision. The grant holding only needs to be finite and
            // non-negative. The new grant must stay within 2^53−1 and actually exceed the old one,
            // which rules out a zero grant or an addition swallowed by rounding.
            if (!Finite(currentCoins) || !FiniteHolding(currentGrant) || replacementCoins < 0 || replacementGrant > 9007199254740991d || replacementGrant <= currentGrant || currentCoins - replacementCoins != outcome.Spend)
            {
                throw new ArgumentException("Arena purchase does not fit the current balance.");
            }

            // The marker is written before the two balances.
            shop.fulfillmentGrantIds.Add(outcome.Marker);
            coins.SetValue(CostType.ArenaCoin, replacementCoins);
            coins.SetValue(outcome.GrantType, replacementGrant);
            return true;
        }

        public static int PruneStaleMarkers(User.ShopData shop, string utcDate)
        {
            if (shop == null || shop.fulfillmentGrantIds == null)
            {
                return 0;
            }
            List<string> stale = StaleMarkers(shop.fulfillmentGrantIds, utcDate);
            for (int index = 0; index < stale.Count; ++index)
            {
                shop.fulfillmentGrantIds.Remove(stale[index]);
            }
            return stale.Count;
        }

        /// <summary>
        /// Besides being finite, the value must be non-negative and whole.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value == Math.Truncate(value);
        }

        private static bool FiniteHolding(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }
    }
}
