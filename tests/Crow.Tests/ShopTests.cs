/*
 * Checks buying shop rows with gems through the count popup, and the cash paths that must grant
 * nothing when the store or the validation server refuses. It also checks the daily limit inside
 * the count popup, and the daily reset that clears counts but keeps cash records. Row finds a shop
 * chart row by id, Open opens a popup with its data and waits for it, and Wait runs the engine for
 * a fixed span. Cash tests first wait until IAPManager lists the product, then compare gems,
 * records and counts with their values from before the buy.
 */
using System;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The shop, bought with in-game currency (PopupShopCheckNum) and with cash (PopupShopCheck, IAPManager).</summary>
    public class ShopTests
    {
        const int GoldForGems = 1001;   // shipped row: 1000 gold for 10 gems, 5 a day
        const int GemsForCash = 1002;   // shipped row: 100 gems, paid in the store

        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static DataManager Data => Singleton<DataManager>.Instance;

        /// <summary>
        /// The condition never holds, so the engine runs for the whole span; Wait(0.5) gives a late
        /// grant half a second to show up.
        /// </summary>
        static void Wait(double seconds) => UnityEngine.Headless.Engine.RunUntil(() => false, seconds);

        /// <summary>
        /// Single throws if the id is missing or appears twice in the chart.
        /// </summary>
        static Chart.ShopInfo Row(int id) => Data.GetChart<Chart.ShopTable>("Shop").rows.Single(x => x.ShopTable_ID == id);

        static T Open<T>(Action<T> setData) where T : Popup
        {
            // The popup manager hands the popup to setData, and the wait returns once that popup
            // is current.
            Singleton<PopupManager>.Instance.Open<T>(x => setData(x));
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<T>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<T>();
        }

        [Fact]
        public void Shop_OpensOnItsDefaultTabWhoseGoldPackSellsForGemsAndRecordsTheCount()
        {
            Game.StartToMain();
            Singleton<UIManager>.Instance.ClickShop();
            Game.RunUntil(() => Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupShop>() != null, 10);
            var list = (ShopList)typeof(MainPopupShop).GetField("packageList", Private).GetValue(Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupShop>());
            var rows = list.GetList().Where(x => x.gameObject.activeSelf).ToList();
            Assert.True(rows.Count >= 2);
            // Every shown row is in the Limit category, the default tab's.
            Assert.All(rows, x => Assert.Equal(Chart.ShopCategory.Limit, x.GetData().info.Product_Category));

            // Gems for two and a half packs: the count popup's maximum buys two.
            var goldPack = (ShopListItem)rows.First(x => x.GetData().info.Product_Type[0] == Chart.CostType.Gold);
            Chart.ShopInfo row = goldPack.GetData().info;
            Data.ChargeCost(Chart.CostType.Gem, row.Price_Value * 5 / 2);
            double gems = Data.GetCurrentCost(Chart.CostType.Gem);
            double gold = Data.GetCurrentCost(Chart.CostType.Gold);
            goldPack.ClickPurchase();
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupShopCheckNum>() != null, 10);
            PopupShopCheckNum popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupShopCheckNum>();
            // Max picks the largest count the gems allow, 2 here, as the asserts below confirm.
            popup.ClickMax();
            popup.ClickPurchase();

            // Two packs cost twice Price_Value in gems and pay twice the first Product_Value in
            // gold.
            Assert.Equal(gems - 2 * row.Price_Value, Data.GetCurrentCost(Chart.CostType.Gem));
            Assert.Equal(gold + 2 * row.Product_Value[0], Data.GetCurrentCost(Chart.CostType.Gold));
            Assert.Equal(2, Data.GetShopBuyCount(row));
            // The saved table keeps the counts as a JSON text of shop id to count.
            Assert.Equal(2, (int)JObject.Parse((string)Game.SavedTable("ShopData")["buyItemsNew"])[row.ShopTable_ID.ToString()]);
        }

        [Fact]
        public void Shop_CashPurchaseAnsweredUnpaidGrantsNothing()
        {
            Game.StartToMain();
            Chart.ShopInfo row = Row(GemsForCash);
            // The buy is made only after the store lists the product.
            Game.RunUntil(() => Singleton<IAPManager>.Instance.IsShopProductAvailable(row), 10);
            double gems = Data.GetCurrentCost(Chart.CostType.Gem);

            Open<PopupShopCheck>(x => x.SetData(row)).ClickBuy();
            // The store answers unpaid; the player is told the purchase failed.
            var message = (PopupMessage)typeof(PopupManager).GetField("messageObj", Private).GetValue(Singleton<PopupManager>.Instance);
            // messageText1 is the message's first text, read to tell the failure apart from other
            // notices.
            var text = (Text)typeof(PopupMessage).GetField("messageText1", Private).GetValue(message);
            string failed = TextManager.Get("Popup/Notice/Shop/Product/Purchase/Fail");
            // StartsWith is used because the message may carry more text after the failure line.
            Game.RunUntil(() => message.isActiveAndEnabled && text.text.StartsWith(failed), 10);
            // Runs on for half a second so a grant that arrives after the message would still be
            // caught.
            Wait(0.5);
            Assert.Equal(gems, Data.GetCurrentCost(Chart.CostType.Gem));
            User.ShopData shop = Data.GetTable<User.ShopData>("ShopData");
            // No cash record and no buy count are kept for an unpaid order.
            Assert.Empty(shop.purchasedDatas);
            Assert.Equal(0, Data.GetShopBuyCount(row));
        }

        [Fact]
        public void Shop_PaidOrderThatTheServerCannotValidateGrantsNothingAndStaysUnconfirmed()
        {
            Game.StartToMain();
            Chart.ShopInfo row = Row(GemsForCash);
            Game.RunUntil(() => Singleton<IAPManager>.Instance.IsShopProductAvailable(row), 10);
            bool confirmed = false;
            // The flag turns true only if the store is told the order is done.
            UnityEngine.Purchasing.UnityIAPServices.StoreController().OnPurchaseConfirmed += _ => confirmed = true;
            double gems = Data.GetCurrentCost(Chart.CostType.Gem);

            // This time the store takes the payment; the receipt then goes to the validation server, which is not here.
            UnityEngine.Purchasing.StoreTestHooks.NextPurchaseSucceeds = true;
            Singleton<IAPManager>.Instance.Buy(row.StorePurchaseCode_iOS);
            var message = (PopupMessage)typeof(PopupManager).GetField("messageObj", Private).GetValue(Singleton<PopupManager>.Instance);
            var text = (Text)typeof(PopupMessage).GetField("messageText1", Private).GetValue(message);
            Game.RunUntil(() => message.isActiveAndEnabled && text.text.StartsWith(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Fail")), 10);
            Wait(0.5);

            Assert.Equal(gems, Data.GetCurrentCost(Chart.CostType.Gem));
            Assert.Empty(Data.GetTable<User.ShopData>("ShopData").purchasedDatas);
            // Without a server grant the store order is left open for a later retry.
            Assert.False(confirmed);
        }

        [Fact]
        public void Shop_QuantityStaysWithinTheLimitAndTheLimitIsRecheckedAtPurchase()
        {
            Game.StartToMain();
            Chart.ShopInfo row = Row(GoldForGems);
            User.ShopData shop = Data.GetTable<User.ShopData>("ShopData");
            Data.ChargeCost(Chart.CostType.Gem, 1000);
            // Recording Purchase_Limit_Count less two buys leaves two for today, whatever the
            // limit.
            shop.AddBuyItem(row, row.Purchase_Limit_Count - 2);

            // 100 units are affordable but only 2 are left today.
            PopupShopCheckNum popup = Open<PopupShopCheckNum>(x => x.SetData(row));
            popup.ClickMax();
            // Plus past the maximum does not raise the count, which stays at the two left.
            popup.ClickPlus();
            var field = typeof(PopupShopCheckNum).GetField("currentNum", Private);
            Assert.Equal(2, (int)field.GetValue(popup));

            // Bought elsewhere while the picker was open: the purchase is refused, nothing is spent.
            shop.AddBuyItem(row, 1);
            double gems = Data.GetCurrentCost(Chart.CostType.Gem);
            popup.ClickPurchase();
            Assert.Equal(gems, Data.GetCurrentCost(Chart.CostType.Gem));
            // The count stays at the limit less one, because the refused buy adds nothing.
            Assert.Equal(row.Purchase_Limit_Count - 1, Data.GetShopBuyCount(row));

            // A cash row is never sold for currency: the picker closes without taking it.
            popup.SetData(Row(GemsForCash));
            Assert.False(popup.gameObject.activeSelf);
        }

        [Fact]
        public void Shop_DailyCountsClearOnANewDayButCashRecordsStay()
        {
            Game.StartToMain();
            User.ShopData shop = Data.GetTable<User.ShopData>("ShopData");
            shop.AddBuyItem(Row(GoldForGems), 3);
            shop.AddPurchase(Row(GemsForCash), "grant-1");

            // On the same day, CheckDate keeps the three buys.
            shop.CheckDate();
            Assert.Equal(3, Data.GetShopBuyCount(Row(GoldForGems)));

            // Moving the last check back one day makes the next CheckDate start a new day.
            shop.lastCheckDate = Singleton<ACManager>.Instance.dateTimeUtc.AddDays(-1).ToDate();
            shop.CheckDate();
            Assert.Equal(0, Data.GetShopBuyCount(Row(GoldForGems)));
            // The cash record survives the reset, and its grant id is still known.
            Assert.Single(shop.purchasedDatas);
            Assert.True(shop.HasFulfillmentGrant("grant-1"));
            // The same store grant is never applied twice.
            Assert.False(shop.AddPurchase(Row(GemsForCash), "grant-1"));
            Assert.Single(shop.purchasedDatas);
        }
    }
}
