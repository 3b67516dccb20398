/*
 * Credits a validated purchase receipt to the local coin table without granting the same receipt
 * marker twice. Save checks the current account, the receipt owner and both data managers. It then
 * runs Apply inside the user data manager's critical mutation and reports success only if the
 * account is unchanged afterwards. Apply records the marker in the shop table, so a repeated call
 * finds it and grants nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Firebase.Auth;
using Firebase.Database;

namespace Crow.Arena {
    public sealed class ArenaEconomyFulfillment : IArenaEconomyFulfillment {
        public void Save(ArenaEconomyReceipt receipt, string uid, int generation, Action<bool> done) {
            if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation) || receipt.Uid != uid || !Singleton<DataManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance) {
                done(false);
                return;
            }
            Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() => {
                // The identity is checked again inside the mutation because it can change between
                // scheduling and running; throwing here stops before any table is touched.
                if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation)) throw new InvalidOperationException("Arena purchase account changed.");
                Apply(Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData"), Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData"), receipt);
            }, ok => done(ok && ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation)));
        }
        public static bool Apply(User.CoinData coins, User.ShopData shop, ArenaEconomyReceipt receipt) {
            if (coins == null || shop?.fulfillmentGrantIds == null || receipt == null) throw new ArgumentException("Loaded Arena reward tables required.");
            var receiptPrefix = "arena:" + receipt.CommandId + ":";
            bool granted = false;
            // A marker with the same command id but a different hash means another receipt for
            // that command was already granted, so Apply throws instead of granting again.
            foreach (var marker in shop.fulfillmentGrantIds) {
                if (marker == receipt.Marker) granted = true;
                else if (marker != null && marker.StartsWith(receiptPrefix, StringComparison.Ordinal)) throw new ArgumentException("Conflicting Arena receipt.");
            }
            // A false result means this receipt was already granted, and nothing is changed.
            if (granted) return false;
            var sku = ArenaEconomySnapshot.ProductIndex(receipt.SkuId);
            if (sku < 1 || receipt.CostType != ArenaEconomySnapshot.CostTypes[sku] || !Enum.TryParse(receipt.CostType, out Chart.CostType costType) || !coins.hasCoin.ContainsKey(costType)) throw new ArgumentException("Invalid Arena reward cost.");
            var current = coins.GetValueDefine(costType);
            var expected = current + receipt.Amount;
            // Balances are doubles, so the current value must be a finite whole number and the sum
            // must stay at or below 2^53 − 1, where every integer is still exact. For example, 120
            // plus 30 gives 150 and passes; a sum that rounds makes expected − current differ from
            // Amount and throws.
            if (double.IsNaN(current) || double.IsInfinity(current) || current < 0 || current != Math.Truncate(current) || expected > 9.007199254740991e+15 || expected - current != receipt.Amount) throw new ArgumentException("Invalid Arena reward balance.");
            // The marker is added before the coins change, and both happen inside the same
            // mutation.
            shop.fulfillmentGrantIds.Add(receipt.Marker);
            coins.SetValue(costType, expected);
            return true;
        }
    }
}
