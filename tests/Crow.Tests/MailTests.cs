/*
 * Drives the mail features end to end against the realtime database: each test starts the game to
 * Main and writes mail or notice nodes straight into the database. It then opens the mailbox popup
 * and acts as a tap would, and checks the gem balance in memory and, in places, in the saved
 * CoinData table. Private fields of PopupMailbox and CustomList are reached by reflection to read
 * shown lists, busy flags and click handlers. Claims finish asynchronously, so each repeat claim
 * waits first on HasPendingClaim or a busy flag, and a short Wait then gives any wrong extra grant
 * time to land.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Mail (FirebaseMailManager through BackendManager and PopupMailbox), shop mail, coupons and notices.</summary>
    public class MailTests
    {
        static DataManager Data => Singleton<DataManager>.Instance;
        static string Uid => Singleton<FirebaseAuthManager>.Instance.UserId;
        static DatabaseReference Root => FirebaseDatabase.DefaultInstance.RootReference;
        /// <summary>
        /// The live balance held by DataManager, not the saved one; SavedGems below reads the
        /// stored table.
        /// </summary>
        static double Gems => Data.GetCurrentCost(Chart.CostType.Gem);
        /// <summary>
        /// Matches private instance fields only, which is what every reflection lookup in these
        /// tests reads.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static PopupMailbox OpenMailbox()
        {
            Singleton<PopupManager>.Instance.Open<PopupMailbox>();
            // Open does not return the popup, so the helper polls for up to 10 seconds until it is
            // the current one.
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupMailbox>() != null, 10);
            return Singleton<PopupManager>.Instance.GetCurrentPopup<PopupMailbox>();
        }

        /// <summary>A mail as the admin tool writes it: items are a JSON string of {type, id, count}.</summary>
        static void PutMail(string id, int gems, bool received = false, long expiresAt = 0)
        {
            // With gems = 50 the items string is one entry of type COST, id Gem and count 50,
            // built by string concatenation rather than a serializer.
            var mail = new Dictionary<string, object>
            {
                { "title", "Gift " + id }, { "content", "For you" }, { "received", received }, { "isRank", false },
                { "date", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") },
                { "items", "[{\"type\":" + (int)CostItem.Type.COST + ",\"id\":" + (int)Chart.CostType.Gem + ",\"count\":" + gems + "}]" },
            };
            // The expiry field is written only when given, so the default 0 leaves the mail
            // without one; the value is Unix milliseconds, as built in the second test.
            if (expiresAt != 0) mail["expiresAt"] = expiresAt;
            // Wait blocks until the write completes, so the mail is stored before the mailbox is
            // opened or refreshed.
            Root.Child("mail").Child(Uid).Child(id).SetValueAsync(mail).Wait();
        }

        static object Stored(params string[] path)
        {
            DatabaseReference node = Root;
            foreach (string key in path) node = node.Child(key);
            // Value is the raw stored value, such as a bool for "received", or null when the node
            // does not exist.
            return node.GetValueAsync().Result.Value;
        }

        /// <summary>A tap on a row of one of the mailbox's lists: the list's click handler gets the row's data.</summary>
        static void Tap<T>(PopupMailbox mailbox, string list, T data) where T : class
        {
            // Reads the named private list field, then that list's private clickEvent delegate,
            // and calls it with the row data, skipping the row's UI.
            object owner = typeof(PopupMailbox).GetField(list, Private).GetValue(mailbox);
            var handler = (CustomList<T>.ClickEvent)typeof(CustomList<T>).GetField("clickEvent", Private).GetValue(owner);
            handler(data);
        }

        /// <summary>
        /// The predicate is never true, so this always runs the engine for the full time, letting
        /// late callbacks arrive.
        /// </summary>
        static void Wait(double seconds) => UnityEngine.Headless.Engine.RunUntil(() => false, seconds);

        static void Flush()
        {
            bool flushed = false;
            // FlushSync reports completion through the callback; the flag is polled for up to 20
            // seconds.
            Singleton<FirebaseUserDataManager>.Instance.FlushSync(() => flushed = true);
            Game.RunUntil(() => flushed, 20);
        }

        /// <summary>The gem balance in the saved CoinData table, once every write is acknowledged.</summary>
        static double SavedGems()
        {
            Flush();
            JObject coins = JObject.Parse(Root.Child("users").Child(Uid).Child("data").Child("CoinData").GetValueAsync().Result.GetRawJsonValue());
            // Takes the first property named after the Gem cost type anywhere in the CoinData
            // tree, so its nesting depth does not matter.
            return (double)coins.Descendants().OfType<JProperty>().First(p => p.Name == Chart.CostType.Gem.ToString()).Value;
        }

        [Fact]
        public void Mail_ClaimGrantsTheItemsOnceAndMarksTheMailReceived()
        {
            Game.StartToMain();
            PutMail("m1", 50);
            PopupMailbox mailbox = OpenMailbox();
            // Only inDate and title are set; inDate carries the mail's database key.
            var row = new MailList.Data { inDate = "m1", title = "Gift m1" };
            double before = Gems;

            Tap(mailbox, "mailList", row);
            Game.RunUntil(() => Gems == before + 50, 20);
            // true.Equals keeps the check safe while the node is still missing or not yet a bool.
            Game.RunUntil(() => true.Equals(Stored("mail", Uid, "m1", "received")), 10);

            // Claimed again (a second tap, or another device): refused, nothing more is granted.
            Game.RunUntil(() => !Singleton<FirebaseMailManager>.Instance.HasPendingClaim, 20);
            Tap(mailbox, "mailList", row);
            Game.RunUntil(() => !Singleton<FirebaseMailManager>.Instance.HasPendingClaim, 20);
            // Half a second for a wrongly accepted second claim to show up before the balances are
            // compared.
            Wait(0.5);
            Assert.Equal(before + 50, Gems);
            // The saved table must agree with memory, so the single grant was also persisted.
            Assert.Equal(before + 50, SavedGems());
        }

        [Fact]
        public void Mail_ReceiveAllSkipsExpiredAndReceivedMail()
        {
            Game.StartToMain();
            long past = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds();
            PutMail("fresh1", 10);
            PutMail("fresh2", 20);
            // The expired and the already received mails are worth 1000 each, so any wrong grant
            // would stand out against the expected 30.
            PutMail("old", 1000, expiresAt: past);
            PutMail("done", 1000, received: true);
            PopupMailbox mailbox = OpenMailbox();
            // The list the popup currently shows, read from its private field.
            Func<List<MailList.Data>> shown = () => (List<MailList.Data>)typeof(PopupMailbox).GetField("currentMailDatas", Private).GetValue(mailbox);
            Game.RunUntil(() => shown().Count > 0, 10);
            // Sorted before comparing because the shown order is not what is tested.
            Assert.Equal(new[] { "fresh1", "fresh2" }, shown().Select(x => x.inDate).OrderBy(x => x));
            double before = Gems;

            mailbox.ClickReceiveAll();
            // 10 from fresh1 plus 20 from fresh2 gives 30.
            Game.RunUntil(() => Gems == before + 30, 20);
            Game.RunUntil(() => !Singleton<FirebaseMailManager>.Instance.HasPendingClaim, 20);
            Assert.Equal(true, Stored("mail", Uid, "fresh2", "received"));
            // The expired mail stays unreceived after the bulk claim.
            Assert.Equal(false, Stored("mail", Uid, "old", "received"));

            // An expired mail cannot be claimed on its own either.
            Singleton<BackendManager>.Instance.ReceiveMail("old", "Gift old");
            Game.RunUntil(() => !Singleton<FirebaseMailManager>.Instance.HasPendingClaim, 20);
            Wait(0.5);
            Assert.Equal(before + 30, Gems);
        }

        [Fact]
        public void Mail_ShopMailIsClaimedFromTheMailboxOnce()
        {
            Game.StartToMain();
            User.ShopData shop = Data.GetTable<User.ShopData>("ShopData");
            Chart.ShopInfo row = Data.GetChart<Chart.ShopTable>("Shop").rows.First(x => x.Product_Mail_Popup && x.Price_Type == Chart.ShopPriceType.Cash);
            // The store purchase, once validated, lands as a shop mail rather than at once.
            double before = Gems;
            // AddPurchase returns true for this new grant id, and the balance stays unchanged
            // until the mail is claimed.
            Assert.True(shop.AddPurchase(row, "grant-mail-1"));
            Assert.Equal(before, Gems);
            MailList.Data mail = shop.GetMailList().Single();

            PopupMailbox mailbox = OpenMailbox();
            // The popup's busy flag for a shop mail claim; the test waits on it instead of on
            // HasPendingClaim.
            FieldInfo busy = typeof(PopupMailbox).GetField("isReceivingShopMail", Private);
            Tap(mailbox, "mailList", mail);
            Game.RunUntil(() => !(bool)busy.GetValue(mailbox), 20);
            Assert.Equal(before + row.Product_Value[0], Gems);
            Assert.Empty(shop.GetMailList());

            // The same mail tapped again grants nothing.
            bool? claimed = null;
            // Calls the claim directly with the same author, sent date and index; the callback
            // reports false for a mail already claimed.
            Data.ReceiveShopMail(mail.author, mail.sentDate, mail.idx, ok => claimed = ok);
            Game.RunUntil(() => claimed.HasValue, 20);
            Assert.False(claimed.Value);
            Assert.Equal(before + row.Product_Value[0], Gems);
        }

        [Fact]
        public void Mail_CouponIsClaimedOnceAndOnlyInsideItsWindow()
        {
            Game.StartToMain();
            PopupMailbox mailbox = OpenMailbox();
            Chart.CouponInfo coupon = Data.GetCouponDatas().Single();
            // The game's own clock, which is the time the claim after the tap is checked against.
            DateTime now = Singleton<ACManager>.Instance.dateTime;
            DateTime start = DateTime.Parse(coupon.Coupon_Start_Date, System.Globalization.CultureInfo.InvariantCulture);
            DateTime end = DateTime.Parse(coupon.Coupon_End_Date, System.Globalization.CultureInfo.InvariantCulture);
            // One second before the start is refused, and so is the end instant itself.
            Assert.False(Data.CanClaimCoupon(coupon.Coupon_Id, start.AddSeconds(-1), out _));
            Assert.False(Data.CanClaimCoupon(coupon.Coupon_Id, end, out _));
            // An id with no coupon row is refused.
            Assert.False(Data.CanClaimCoupon(coupon.Coupon_Id + 1000, now, out _));
            double before = Gems;

            Tap(mailbox, "couponList", coupon);
            Game.RunUntil(() => Gems == before + coupon.Reward_Value[0], 20);
            Assert.False(Data.CanClaimCoupon(coupon.Coupon_Id, now, out _));
            // A claimed coupon leaves the claimable list.
            Assert.Empty(Data.GetCouponDatas());

            Game.RunUntil(() => !(bool)typeof(PopupMailbox).GetField("isReceivingCoupon", Private).GetValue(mailbox), 20);
            Tap(mailbox, "couponList", coupon);
            Wait(0.5);
            Assert.Equal(before + coupon.Reward_Value[0], Gems);
            Flush();
            // The flushed MailCouponHistory table must hold an entry for this coupon id.
            Assert.Contains("\"couponId\":" + coupon.Coupon_Id, Root.Child("users").Child(Uid).Child("data").Child("MailCouponHistory").GetValueAsync().Result.GetRawJsonValue());
        }

        [Fact]
        public void Mail_ActiveNoticeReachesTheOpenMailboxAndItsRewardIsClaimedOnce()
        {
            Game.StartToMain();
            PopupMailbox mailbox = OpenMailbox();
            var reward = new Dictionary<string, object> { { "type", (int)CostItem.Type.COST }, { "id", (int)Chart.CostType.Gem }, { "count", 30 } };
            // A rewarded notice whose window ended in the past; it must never reach the list.
            Root.Child("notices").Child("n-ended").SetValueAsync(new Dictionary<string, object>
            {
                { "title", "Old" }, { "content", "Gone" }, { "startDate", "2020-01-01 00:00:00" }, { "endDate", "2020-01-02 00:00:00" },
                { "hasReward", true }, { "reward", reward },
            }).Wait();
            Root.Child("notices").Child("n1").SetValueAsync(new Dictionary<string, object>
            {
                { "title", "Welcome" }, { "content", "Hello" }, { "startDate", "2024-01-01 00:00:00" }, { "endDate", "2099-12-31 00:00:00" },
                { "hasReward", true }, { "reward", reward },
            }).Wait();

            // The notices listener refreshes the open mailbox with the active notices only.
            FieldInfo listField = typeof(PopupMailbox).GetField("currentFirebaseNoticeList", Private);
            // The list field stays null until the listener fills it, hence the null-conditional
            // count.
            Game.RunUntil(() => ((List<FirebaseNoticeManager.NoticeItem>)listField.GetValue(mailbox))?.Count > 0, 10);
            var notices = (List<FirebaseNoticeManager.NoticeItem>)listField.GetValue(mailbox);
            Assert.Equal(new[] { "n1" }, notices.Select(x => x.noticeId));
            Assert.True(Singleton<AlertManager>.Instance.IsNoticeAlert());

            // The list row's tap opens the notice; the reward button claims it.
            double before = Gems;
            // The row's data only needs inDate.S, which holds the notice id.
            Tap(mailbox, "noticeList", new BackendCustom.NoticeData { inDate = new BackendCustom.Data { S = "n1" } });
            // The reward button acts on the notice the tap just opened.
            mailbox.ClickRewardNotice();
            Game.RunUntil(() => Gems == before + 30, 20);
            Assert.True(Data.IsRewardedNotice("n1"));

            // Waits for the claim to finish so the second click meets a settled state.
            Game.RunUntil(() => !(bool)typeof(PopupMailbox).GetField("isReceivingNotice", Private).GetValue(mailbox), 20);
            mailbox.ClickRewardNotice();
            Wait(0.5);
            Assert.Equal(before + 30, Gems);
        }

        [Fact]
        public void Mail_NoticeDateWithoutZoneIsKoreanTime()
        {
            Game.StartToMain();
            PopupMailbox mailbox = OpenMailbox();
            // Started an hour ago in Korean time: on a device behind Korea that hour is still ahead.
            string start = DateTime.UtcNow.AddHours(9 - 1).ToString("yyyy-MM-dd HH:mm:ss");
            Root.Child("notices").Child("n-kst").SetValueAsync(new Dictionary<string, object>
            {
                { "title", "Now" }, { "content", "Open" }, { "startDate", start }, { "endDate", "2099-12-31 00:00:00" },
            }).Wait();

            FieldInfo listField = typeof(PopupMailbox).GetField("currentFirebaseNoticeList", Private);
            Game.RunUntil(() => ((List<FirebaseNoticeManager.NoticeItem>)listField.GetValue(mailbox))?.Count > 0, 10);
            // The notice is listed only if its zone-free start was taken as Korean time.
            Assert.Equal(new[] { "n-kst" }, ((List<FirebaseNoticeManager.NoticeItem>)listField.GetValue(mailbox)).Select(x => x.noticeId));
        }
    }
}
