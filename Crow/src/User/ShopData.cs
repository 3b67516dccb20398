/*
 * Keeps one player's shop state and applies purchases to it. Cash purchases become PurchaseData
 * records that are granted at once or held unclaimed for the mailbox, and their per-period buy
 * counts are worked out from timestamps. Non-cash buys are plain counters in buyItemsNew, which
 * CheckDate clears when a day, week or month rolls over. The monthly package keeps per-day claims
 * in receiveMonthly until 30 days are claimed. Fulfillment grant ids stop the same grant from
 * being applied twice. The state is read back by the JSON constructor and written by GetParam, and
 * most changing methods persist through SaveData(false, true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using TimeZoneInfo = System.TimeZoneInfo;
using LitJson;
using UnityEngine;
using UnityEngine.Events;

namespace User
{
    public class ShopData : UserData
    {
        /// <summary>
        /// Shop id of the monthly package. Its records are claimed one day at a time instead of all
        /// at once, and its buy count uses a rolling 30-day window.
        /// </summary>
        const int MonthlyItemTableId = 1300;
        /// <summary>
        /// Number of daily claims a monthly package gives. Once this many claims exist for one
        /// purchase date, the purchase counts as received.
        /// </summary>
        const int MonthlyCount = 30;
        public const int FreeAdvertiseId = 3101;

        /// <summary>
        /// Game-local time of the last free advert reward, in ToAll format. Empty means there is no
        /// cooldown.
        /// </summary>
        public string lastAdvertiseTime;

        /// <summary>
        /// UTC date (ToDate format) when the period counters were last reset by CheckDate.
        /// </summary>
        public string lastCheckDate;

        /// <summary>
        /// Legacy per-id lists. The JSON constructor turns them into counts and then empties this
        /// map, so it is always saved empty.
        /// </summary>
        public Dictionary<int, List<string>> buyItems = new Dictionary<int, List<string>>();
        /// <summary>
        /// Purchase counts of non-cash shop items keyed by shop id. CheckDate removes the daily,
        /// weekly and monthly entries when their period rolls over.
        /// </summary>
        public Dictionary<int, int> buyItemsNew = new Dictionary<int, int>();
        /// <summary>
        /// One record per cash purchase. An empty receiveTime means the rewards are still waiting
        /// to be claimed.
        /// </summary>
        public List<PurchaseData> purchasedDatas = new List<PurchaseData>();
        /// <summary>
        /// Finish time (ToAll) of each active gacha rate-up. AddBuyItem extends it and
        /// GetGachaRateUp reads it.
        /// </summary>
        public Dictionary<GachaType, string> gachaRateUpFinishTime = new Dictionary<GachaType, string>();
        /// <summary>
        /// Claimed days of monthly packages. Each entry pairs the purchase date key with a day
        /// index from 1 to MonthlyCount.
        /// </summary>
        public List<MonthlyData> receiveMonthly = new List<MonthlyData>();
        /// <summary>
        /// Purchase times whose first-purchase bonus has been given. IsFirstBonus checks a
        /// product's purchase times against this list.
        /// </summary>
        public List<string> firstPurchase = new List<string>();
        /// <summary>
        /// Grant ids already applied. They are checked before a purchase is applied so that the
        /// same grant is never delivered twice.
        /// </summary>
        public List<string> fulfillmentGrantIds = new List<string>();

        /// <summary>
        /// Time each event sale was first opened, keyed by shop id. It is the start point of
        /// GetEventRemainTime's countdown.
        /// </summary>
        public Dictionary<int, string> openedTime = new Dictionary<int, string>();

        /// <summary>
        /// Reused result list of FilterPurchases. Each call clears it, so a caller must finish with
        /// the result before the next call.
        /// </summary>
        readonly List<PurchaseData> purchaseFilterBuffer = new List<PurchaseData>();

        public ShopData() { }

        /// <summary>
        /// Sets up a new player. lastAdvertiseTime is placed 600 seconds in the past, so any advert
        /// gap of up to 600 seconds is already over: a gap of 300 gives a RemainAdvertiseTime of
        /// about -300.
        /// </summary>
        public override UserData Create(string name)
        {
            tableName = name;
            lastAdvertiseTime = Singleton<ACManager>.Instance.dateTime.AddSeconds(-600).ToAll();
            lastCheckDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            return this;
        }

        /// <summary>
        /// Rebuilds the state from saved JSON. Fields that are absent keep their defaults, except
        /// lastCheckDate, which falls back to today's UTC date.
        /// </summary>
        public ShopData(JsonData json)
        {
            Util.AddJsonData(buyItems, json, "buyItems");
            // Legacy data wins over buyItemsNew. Each list becomes its count, so {5: ["a","b"]}
            // gives buyItemsNew[5] = 2. The saved "buyItemsNew" is not read in that case.
            if (buyItems.Count > 0)
            {
                foreach (var kv in buyItems)
                {
                    buyItemsNew.Add(kv.Key, kv.Value.Count);
                }
                // Emptied after conversion, so the next save writes an empty legacy map and the
                // following load reads buyItemsNew instead.
                buyItems.Clear();
            }
            else
            {
                Util.AddJsonData(buyItemsNew, json, "buyItemsNew");
            }

            var purchased = Util.JList(Util.JField(json, "purchasedDatas"));
            if (purchased != null)
            {
                for (int i = 0; i < purchased.Count; i++)
                {
                    purchasedDatas.Add(new PurchaseData(Util.JMap(purchased[i])));
                }
            }

            var receive = Util.JList(Util.JField(json, "receiveMonthly"));
            if (receive != null)
            {
                for (int i = 0; i < receive.Count; i++)
                {
                    receiveMonthly.Add(new MonthlyData(Util.JMap(receive[i])));
                }
            }

            firstPurchase = Util.AddJsonData(firstPurchase, json, "firstPurchase");
            fulfillmentGrantIds = Util.AddJsonData(fulfillmentGrantIds, json, "fulfillmentGrantIds");
            Util.AddJsonData(openedTime, json, "openedTime");
            var lastCheckField = Util.JField(json, "lastCheckDate");
            // Without a stored date, today's UTC date is used. The next CheckDate then compares
            // against today.
            lastCheckDate = lastCheckField != null ? Util.JS(lastCheckField) : Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            lastAdvertiseTime = Util.JS(Util.JField(json, "lastAdvertiseTime"));
            if (json.ContainsKey("gachaRateUpFinishTime"))
            {
                Util.AddJsonData(gachaRateUpFinishTime, json, "gachaRateUpFinishTime");
            }
        }

        /// <summary>
        /// Resets non-cash purchase limits when the period changes. Daily entries are cleared
        /// whenever the outer check passes. Weekly and monthly entries are cleared only when
        /// lastCheckDate falls in a different week or month than now. Cash items need no reset
        /// because their counts are recomputed from purchase timestamps.
        /// </summary>
        public void CheckDate()
        {
            // Nothing changes unless lastCheckDate.IsFutureDate reports true for the current UTC
            // time. The block ends by storing today's date, so the next call compares against
            // today.
            if (lastCheckDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                var dailyShopIds = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop").rows
                    .Where(x => x.Purchase_Limit_Type == ShopPeriod.Daily)
                    .Select(x => x.ShopTable_ID).ToArray();
                for (int i = 0; i < dailyShopIds.Length; i++)
                {
                    if (buyItemsNew.ContainsKey(dailyShopIds[i]))
                    {
                        buyItemsNew.Remove(dailyShopIds[i]);
                    }
                }

                // Compares the old check date with now before lastCheckDate is overwritten at the
                // end of the block. Moving that assignment earlier would stop weekly and monthly
                // resets from ever firing.
                if (!lastCheckDate.ToDateTime().IsSameWeek(Singleton<ACManager>.Instance.dateTimeUtc))
                {
                    var weeklyShopIds = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop").rows
                        .Where(x => x.Purchase_Limit_Type == ShopPeriod.Weekly)
                        .Select(x => x.ShopTable_ID).ToArray();
                    for (int i = 0; i < weeklyShopIds.Length; i++)
                    {
                        if (buyItemsNew.ContainsKey(weeklyShopIds[i]))
                        {
                            buyItemsNew.Remove(weeklyShopIds[i]);
                        }
                    }
                }

                if (!lastCheckDate.ToDateTime().IsSameMonth(Singleton<ACManager>.Instance.dateTimeUtc))
                {
                    var monthlyShopIds = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop").rows
                        .Where(x => x.Purchase_Limit_Type == ShopPeriod.Monthly)
                        .Select(x => x.ShopTable_ID).ToArray();
                    for (int i = 0; i < monthlyShopIds.Length; i++)
                    {
                        if (buyItemsNew.ContainsKey(monthlyShopIds[i]))
                        {
                            buyItemsNew.Remove(monthlyShopIds[i]);
                        }
                    }
                }

                // Updated only inside the branch, so later calls on the same day do nothing.
                lastCheckDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            }
        }

        /// <summary>
        /// Builds the save payload. Each purchase record is wrapped in DecryptedPurchaseData, while
        /// monthly claims are added as they are.
        /// </summary>
        public override Param GetParam()
        {
            Param param = new Param();
            param.Add("buyItems", buyItems.ToPlainValues());
            param.Add("buyItemsNew", buyItemsNew.ToPlainValues());
            List<DecryptedPurchaseData> purchased = new List<DecryptedPurchaseData>();
            for (int i = 0; i < purchasedDatas.Count; ++i)
                purchased.Add(new DecryptedPurchaseData(purchasedDatas[i]));
            param.Add("purchasedDatas", purchased);
            param.Add("receiveMonthly", receiveMonthly);
            param.Add("firstPurchase", firstPurchase.ToPlainValues());
            param.Add("fulfillmentGrantIds", fulfillmentGrantIds.ToPlainValues());
            param.Add("openedTime", openedTime.ToPlainValues());
            param.Add("lastCheckDate", lastCheckDate);
            param.Add("lastAdvertiseTime", lastAdvertiseTime);
            param.Add("gachaRateUpFinishTime", gachaRateUpFinishTime.ToPlainValues());

            return param;
        }

        /// <summary>
        /// Cash items are counted from purchasedDatas within their limit period. Every other price
        /// type reads the counter in buyItemsNew, which is 0 when the id is missing.
        /// </summary>
        public int GetBuyCount(ShopInfo info)
        {
            if (info.Price_Type == ShopPriceType.Cash)
            {
                return GetPurchaseBuyCount(info);
            }
            else
            {
                return buyItemsNew.ContainsKey(info.ShopTable_ID) ? buyItemsNew[info.ShopTable_ID] : 0;
            }
        }

        /// <summary>
        /// Seconds left before the next free advert. It is the last advert time plus advertiseGap,
        /// minus now, and goes negative once the gap has passed. Example: last advert at 12:00:00,
        /// gap 600, now 12:04:00 gives 360.
        /// </summary>
        public int RemainAdvertiseTime(int advertiseGap)
        {
            if (!string.IsNullOrEmpty(lastAdvertiseTime))
                return (int)(lastAdvertiseTime.ToDateTime().AddSeconds(advertiseGap) - Singleton<ACManager>.Instance.dateTime).TotalSeconds;
            else
                return 0;
        }

        /// <summary>
        /// Records a non-cash purchase of count units. Buying the free advert item restarts its
        /// cooldown, and any gacha rate-up rewards in the item extend their timers.
        /// </summary>
        public void AddBuyItem(ShopInfo info, int count)
        {
            if (buyItemsNew.ContainsKey(info.ShopTable_ID))
            {
                buyItemsNew[info.ShopTable_ID] += count;
            }
            else
            {
                buyItemsNew.Add(info.ShopTable_ID, count);
            }

            if (info.ShopTable_ID == FreeAdvertiseId)
            {
                lastAdvertiseTime = Singleton<ACManager>.Instance.dateTime.ToAll();
            }

            var costs = info.GetRewardDatas();
            // Rate-up rewards carry their duration in amount, which is added as seconds to the
            // finish time of the gacha type matching the reward's costType.
            if (costs.Exists(x => x.type == CostItem.Type.GACHA_RATE_UP))
            {
                for (int i = 0; i < costs.Count; i++)
                {
                    if (costs[i].type == CostItem.Type.GACHA_RATE_UP)
                    {
                        GachaType type;
                        switch (costs[i].costType)
                        {
                            case CostType.Gacha_Rate_Weapon:
                                type = GachaType.Weapon;
                                break;
                            case CostType.Gacha_Rate_Core:
                                type = GachaType.Core;
                                break;
                            case CostType.Gacha_Rate_Ring:
                                type = GachaType.Ring;
                                break;
                            case CostType.Gacha_Rate_Skill:
                                type = GachaType.Skill;
                                break;
                            case CostType.Gacha_Rate_Costume:
                                type = GachaType.Costume;
                                break;
                            case CostType.Gacha_Rate_Artifact:
                                type = GachaType.Artifact;
                                break;
                            default:
                                type = GachaType.None;
                                break;
                        }

                        // With no timer, or an empty one, the rate-up starts from now.
                        if (!gachaRateUpFinishTime.ContainsKey(type) || string.IsNullOrEmpty(gachaRateUpFinishTime[type]))
                        {
                            gachaRateUpFinishTime.Add(type, Singleton<ACManager>.Instance.dateTime.AddSeconds(costs[i].amount).ToAll());
                        }
                        else
                        {
                            // A timer still running is extended from its current end, and an
                            // expired one restarts from now. Example: amount 3600 with an end at
                            // 10:00 and now 09:50 gives 11:00; with an end at 09:00 it gives
                            // 10:50.
                            if (gachaRateUpFinishTime[type].ToDateTime().ToTick() >= Singleton<ACManager>.Instance.dateTime.ToTick())
                            {
                                gachaRateUpFinishTime[type] = gachaRateUpFinishTime[type].ToDateTime().AddSeconds(costs[i].amount).ToAll();
                            }
                            else
                            {
                                gachaRateUpFinishTime[type] = Singleton<ACManager>.Instance.dateTime.AddSeconds(costs[i].amount).ToAll();
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Applies a cash purchase with no grant id, so no duplicate check is made. Analytics are
        /// logged.
        /// </summary>
        public void AddPurchase(ShopInfo info)
        {
            ApplyPurchase(info, false, true);
        }

        /// <summary>
        /// Applies a cash purchase at most once per grant id. Returns false without changing
        /// anything when the id is already recorded. A null or empty id is never treated as
        /// recorded.
        /// </summary>
        public bool AddPurchase(ShopInfo info, string fulfillmentGrantId)
        {
            if (HasFulfillmentGrant(fulfillmentGrantId))
            {
                return false;
            }

            ApplyPurchase(info, false, true, fulfillmentGrantId);
            return true;
        }

        /// <summary>
        /// Re-grants a purchase sent from admin mail. Rewards are given right away, except for the
        /// monthly package, whose day 1 is claimed instead. No analytics are logged. An already
        /// recorded grant id returns an empty list.
        /// </summary>
        public List<CostItem.Data> RecoverPurchaseFromAdminMail(ShopInfo info, string fulfillmentGrantId = null)
        {
            if (HasFulfillmentGrant(fulfillmentGrantId))
            {
                return new List<CostItem.Data>();
            }

            return ApplyPurchase(info, true, false, fulfillmentGrantId);
        }

        /// <summary>
        /// Null or empty ids always count as not granted, so callers without an id are never
        /// blocked.
        /// </summary>
        public bool HasFulfillmentGrant(string grantId)
        {
            return !string.IsNullOrEmpty(grantId) && fulfillmentGrantIds.Contains(grantId);
        }

        /// <summary>
        /// Adds the id once and saves. Empty ids and ids already in the list are ignored.
        /// </summary>
        public void RecordFulfillmentGrant(string grantId)
        {
            if (string.IsNullOrEmpty(grantId) || fulfillmentGrantIds.Contains(grantId))
            {
                return;
            }

            fulfillmentGrantIds.Add(grantId);
            SaveData(false, true);
        }

        /// <summary>
        /// Records one cash purchase and applies its effects. The return value holds the rewards
        /// charged here, without mileage. It is empty when the rewards were left for mail.
        /// </summary>
        List<CostItem.Data> ApplyPurchase(ShopInfo info, bool isAdminMailRecovery, bool logIapAnalytics, string fulfillmentGrantId = null)
        {
            List<CostItem.Data> rewards = new List<CostItem.Data>();

            // Taken before the new record is stored and before its time is added to firstPurchase.
            bool firstBonus = IsFirstBonus(info);

            string now = Singleton<ACManager>.Instance.dateTime.ToAll();
            PurchaseData data = new PurchaseData();
            data.storeId = info.ShopTable_ID.ToString();
            data.purchaseTime = now;
            data.purchaseDateUtc = Singleton<ACManager>.Instance.dateTimeUtc.ToAll();
            data.fulfillmentGrantId = fulfillmentGrantId ?? string.Empty;
            // Monthly admin recovery gets its own branch below, which claims day 1 instead of
            // paying the full reward list.
            bool isMonthlyCashRecovery = isAdminMailRecovery && info.ShopTable_ID == MonthlyItemTableId;
            // Rewards are paid now when the product has no mail popup, or during admin recovery of
            // any item except the monthly package. Otherwise receiveTime stays empty and
            // GetMailList later shows the record as unclaimed.
            bool reward = !info.Product_Mail_Popup || (isAdminMailRecovery && !isMonthlyCashRecovery);
            data.receiveTime = reward ? now : "";
            // Both branches store the record. Only the monthly package also gets count set to 1.
            if (info.ShopTable_ID == MonthlyItemTableId)
            {
                data.count = 1;
                purchasedDatas.Add(data);
            }
            else
            {
                purchasedDatas.Add(data);
            }

            if (reward)
            {
                if (firstBonus)
                {
                    rewards = info.GetFirstBonusRewardDatas();
                    // Recording this purchase time makes IsFirstBonus return false for this
                    // product from now on.
                    firstPurchase.Add(data.purchaseTime);
                }
                else
                {
                    rewards = info.GetRewardDatas();
                }
                if (isAdminMailRecovery)
                {
                    // Random rewards are resolved into concrete items only on the recovery path.
                    rewards = Singleton<DataManager>.Instance.ResolveRandomPurchaseRewards(rewards);
                }
                Singleton<DataManager>.Instance.ChargeCost(rewards);
                if (!isAdminMailRecovery)
                {
                    // The popup shows a copy of the rewards with a mileage line added for display
                    // only. Mileage is charged separately further down.
                    List<CostItem.Data> shownRewards = new List<CostItem.Data>(rewards);
                    if (info.Product_Mileage_Value > 0)
                    {
                        shownRewards.Add(new CostItem.Data
                        {
                            type = CostItem.Type.COST,
                            costType = CostType.Mileage,
                            amount = info.Product_Mileage_Value
                        });
                    }
                    Singleton<PopupManager>.Instance.Open<PopupReward>((PopupReward x) =>
                    {
                        x.SetData(shownRewards);
                    }, false, null);
                }
            }
            else if (isMonthlyCashRecovery)
            {
                // Monthly recovery pays only the daily reward set and marks day 1 of this purchase
                // date as claimed. ReceiveMonthly also saves.
                rewards = BuildMonthlyRecoveryRewards(info);
                ReceiveMonthly(data.purchaseTime.ToDateTime().ToDate(), 1);
                Singleton<DataManager>.Instance.ChargeCost(rewards);
            }
            else
            {
                // Rewards were left for the mailbox, so only a completion notice is shown.
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/InApp/Product/Purchase/Complete"));
            }

            if (info.Product_Category == ShopCategory.Pass)
            {
                // Expects at most one PassInfo row to list this shop id. The first id in the row
                // buys the pass through Purchase, the second through Purchase2.
                var passInfo = Singleton<DataManager>.Instance.GetChart<PassInfoTable>("PassInfo").rows.SingleOrDefault(x => x.ShopTable_Id.Contains(info.ShopTable_ID));

                if (passInfo != null)
                {
                    PassData table = Singleton<DataManager>.Instance.GetTable<PassData>("PassData");

                    if (passInfo.ShopTable_Id.Length > 0 && passInfo.ShopTable_Id[0] == info.ShopTable_ID)
                    {
                        table.Purchase(passInfo.Pass_Type, passInfo.Category);
                    }
                    else if (passInfo.ShopTable_Id.Length > 1 && passInfo.ShopTable_Id[1] == info.ShopTable_ID)
                    {
                        table.Purchase2(passInfo.Pass_Type, passInfo.Category);
                    }
                }

                Singleton<PopupManager>.Instance.UpdatePopup<PopupPass>();
            }

            // These fixed shop ids switch on extra features through the named DataManager calls.
            if (info.ShopTable_ID == 1100)
            {
                Singleton<DataManager>.Instance.PurchaseRemoveAdvertise();
                if (Singleton<UIManager>.HasInstance)
                    Singleton<UIManager>.Instance.UpdateBuffList();
            }
            if (info.ShopTable_ID == 1900)
            {
                Singleton<DataManager>.Instance.PurchaseAutoSurpriseBox();
            }
            if (info.ShopTable_ID == 1110 || info.ShopTable_ID == 1111)
            {
                Singleton<DataManager>.Instance.PurchaseAutoStageMove();
            }

            // The mileage balance before the charge is kept for the analytics event's before_quan.
            var before = Singleton<DataManager>.Instance.GetCurrentCost(CostType.Mileage);
            if (info.Product_Mileage_Value > 0)
            {
                Singleton<DataManager>.Instance.ChargeCost(CostType.Mileage, info.Product_Mileage_Value);
            }

            if (logIapAnalytics)
            {
                // The place parameter is "1" when MainPopupShop is the current UI popup. Otherwise
                // it is "2" if no PopupBuffFinish is open, and "3" if one is.
                Singleton<FirebaseManager>.Instance.Log("log_shop_iap",
                    new FirebaseManager.LogParam("shop_id", info.ShopTable_ID.ToString()),
                    new FirebaseManager.LogParam("shop_price", info.Price_Value.ToString()),
                    new FirebaseManager.LogParam("before_quan", before.ToString()),
                    new FirebaseManager.LogParam("reward_quan", info.Product_Mileage_Value.ToString()),
                    new FirebaseManager.LogParam("after_quan", Singleton<DataManager>.Instance.GetCurrentCost(CostType.Mileage).ToString()),
                    new FirebaseManager.LogParam("place", Singleton<UIManager>.HasInstance && Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupShop>() != null ? "1" : Singleton<PopupManager>.Instance.GetCurrentPopup<PopupBuffFinish>() == null ? "2" : "3"));
            }

            Singleton<DataManager>.Instance.CompleteLevelup();
            // The grant id is recorded only after every effect has been applied.
            // RecordFulfillmentGrant saves on its own for a new id, and the state is saved again
            // after it.
            RecordFulfillmentGrant(fulfillmentGrantId);
            SaveData(false, true);

            return rewards;
        }

        /// <summary>
        /// Pairs the daily reward types and values by index, up to the shorter array. A null array
        /// counts as length 0, and None types are skipped. Example: types [A, None, B] with values
        /// [100, 0] give only A×100.
        /// </summary>
        static List<CostItem.Data> BuildMonthlyRecoveryRewards(ShopInfo info)
        {
            List<CostItem.Data> rewards = new List<CostItem.Data>();
            int rewardCount = Math.Min(info.Daily_Product_Type?.Length ?? 0, info.Daily_Product_Value?.Length ?? 0);
            for (int i = 0; i < rewardCount; i++)
            {
                if (info.Daily_Product_Type[i] == CostType.None)
                {
                    continue;
                }
                rewards.Add(new CostItem.Data
                {
                    type = CostItem.Type.COST,
                    costType = info.Daily_Product_Type[i],
                    amount = info.Daily_Product_Value[i]
                });
            }
            return rewards;
        }

        /// <summary>
        /// Builds mailbox entries. Each unclaimed non-monthly purchase adds one entry with index 0.
        /// Each unclaimed day of every monthly package adds one entry keyed by its purchase date
        /// and day index. The ShopInfo is looked up by id and is null if no row matches.
        /// </summary>
        public List<MailList.Data> GetMailList()
        {
            List<MailList.Data> ret = new List<MailList.Data>();

            ShopTable table = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");

            PurchaseData[] purchased = purchasedDatas.Where(x => string.IsNullOrEmpty(x.receiveTime) && x.storeId != MonthlyItemTableId.ToString()).ToArray();

            for (int i = 0; i < purchased.Length; i++)
            {
                MailList.Data data = new MailList.Data(table.rows.SingleOrDefault(x => x.ShopTable_ID.ToString() == purchased[i].storeId), purchased[i].purchaseTime, 0);
                ret.Add(data);
            }

            List<MonthlyData> monthly = GetMonthlyReceives();

            for (int i = 0; i < monthly.Count; i++)
            {
                MailList.Data data = new MailList.Data(table.rows.SingleOrDefault(x => x.ShopTable_ID == MonthlyItemTableId), monthly[i].date, monthly[i].idx);
                ret.Add(data);
            }

            return ret;
        }

        /// <summary>
        /// Lists the days of monthly packages that are due but not yet claimed. Days are counted
        /// from midnight of the purchase day, with day 1 available right away and one more each
        /// day, up to MonthlyCount. Example: bought on D at 15:00 and now D+3 at 10:00 gives 3 full
        /// days + 1 = days 1 to 4, minus those already in receiveMonthly.
        /// </summary>
        public List<MonthlyData> GetMonthlyReceives()
        {
            PurchaseData[] monthlyPurchased = purchasedDatas.Where(x => x.storeId == MonthlyItemTableId.ToString() && string.IsNullOrEmpty(x.receiveTime)).ToArray();
            List<MonthlyData> ret = new List<MonthlyData>();

            for (int i = 0; i < monthlyPurchased.Length; i++)
            {
                DateTime receiveDate = monthlyPurchased[i].purchaseTime.ToDateTime();
                // Drops hours, minutes and seconds so the day count starts at midnight of the
                // purchase day, in game-local time.
                receiveDate = receiveDate.AddHours(-receiveDate.Hour);
                receiveDate = receiveDate.AddMinutes(-receiveDate.Minute);
                receiveDate = receiveDate.AddSeconds(-receiveDate.Second);
                TimeSpan timeDiff = Singleton<ACManager>.Instance.dateTime - receiveDate;
                int days = (int)timeDiff.TotalDays + 1;
                // The purchase date string is the key that links claims in receiveMonthly to this
                // purchase.
                string dateKey = receiveDate.ToDate();

                for (int k = 1; k <= days; k++)
                {
                    if (k > MonthlyCount) break;

                    if (!receiveMonthly.Exists(x => x.date == dateKey && x.idx == k))
                    {
                        MonthlyData data = new MonthlyData();
                        data.date = dateKey;
                        data.idx = k;
                        ret.Add(data);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Claims one day of a monthly package. Returns false if that day was already claimed. When
        /// the claim count for the date reaches MonthlyCount, the purchase is marked received and
        /// its claims are removed so the list does not keep growing. Saves in both cases.
        /// </summary>
        public bool ReceiveMonthly(string dateKey, int idx)
        {
            MonthlyData monthly = new MonthlyData();

            if (receiveMonthly.Exists(x => x.date == dateKey && x.idx == idx))
                return false;

            monthly.date = dateKey;
            monthly.idx = idx;
            receiveMonthly.Add(monthly);

            if (receiveMonthly.Where(x => x.date == dateKey).Count() >= MonthlyCount)
            {
                var target = purchasedDatas.SingleOrDefault(x => x.storeId == MonthlyItemTableId.ToString() && x.purchaseTime.ToDateTime().ToDate() == dateKey);
                target.receiveTime = Singleton<ACManager>.Instance.dateTime.ToAll();
                receiveMonthly.RemoveAll(x => x.date == dateKey);
            }

            SaveData(false, true);

            return true;
        }

        /// <summary>
        /// Runs the same completion sweep as ReceiveMonthly for every open monthly purchase that
        /// already has MonthlyCount claims, but does not save.
        /// </summary>
        public void CheckReceiveMonthly()
        {
            PurchaseData[] monthlyPurchased = purchasedDatas.Where(x => x.storeId == MonthlyItemTableId.ToString() && string.IsNullOrEmpty(x.receiveTime)).ToArray();

            for (int i = 0; i < monthlyPurchased.Length; i++)
            {
                string dateKey = monthlyPurchased[i].purchaseTime.ToDateTime().ToDate();

                if (receiveMonthly.Where(x => x.date == dateKey).Count() >= MonthlyCount)
                {
                    monthlyPurchased[i].receiveTime = Singleton<ACManager>.Instance.dateTime.ToAll();
                    receiveMonthly.RemoveAll(x => x.date == dateKey);
                }
            }
        }

        /// <summary>
        /// Marks one mailbox entry as received. For the monthly package, time is the date key and
        /// count is the day index. Other entries must match both store id and exact purchaseTime.
        /// Only state is changed here; no rewards are charged. Returns false when the record is
        /// missing or already received.
        /// </summary>
        public bool ReceivePurchase(string id, string time, int count)
        {
            if (id == MonthlyItemTableId.ToString())
            {
                return ReceiveMonthly(time, count);
            }

            var purchased = purchasedDatas.SingleOrDefault(x => x.storeId == id && x.purchaseTime == time);
            if (purchased != null)
            {
                if (string.IsNullOrEmpty(purchased.receiveTime))
                {
                    purchased.receiveTime = Singleton<ACManager>.Instance.dateTime.ToAll();

                    ShopInfo info = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop").rows.SingleOrDefault(x => x.ShopTable_ID.ToString() == id);
                    // A purchase claimed while the first bonus is still open uses that bonus up,
                    // so later purchases of the same product are no longer first.
                    if (IsFirstBonus(info))
                    {
                        firstPurchase.Add(purchased.purchaseTime);
                    }

                    SaveData(false, true);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Marks every unclaimed record as received, monthly ones included, and returns their store
        /// ids. An id repeats once per record. receiveMonthly and firstPurchase are left as they
        /// are.
        /// </summary>
        public string[] ReceivePurchaseAll()
        {
            PurchaseData[] purchased = purchasedDatas.Where(x => string.IsNullOrEmpty(x.receiveTime)).ToArray();
            string[] ids = purchased.Select(x => x.storeId).ToArray();
            for (int i = 0; i < purchased.Length; i++)
            {
                purchased[i].receiveTime = Singleton<ACManager>.Instance.dateTime.ToAll();
            }

            SaveData(false, true);

            return ids;
        }

        /// <summary>
        /// Always uses the timestamp-based count from purchasedDatas, whatever the price type,
        /// compared against Purchase_Limit_Count.
        /// </summary>
        public bool IsPurchasedAll(ShopInfo shopInfo)
        {
            return GetPurchaseBuyCount(shopInfo) >= shopInfo.Purchase_Limit_Count;
        }

        /// <summary>
        /// Decides whether an item appears in the shop, applying the filters in order.
        /// GetEventRemainTime is called for time-limited one-time items, so this check can record
        /// an opened time, save and open a sale popup.
        /// </summary>
        public bool IsShowShopList(ShopInfo shopInfo)
        {
            if (!shopInfo.IsUnlock())
                return false;

            if (IAPManager.IsHiddenFromShopList(shopInfo))
                return false;

            // A linked item stays hidden until its base item has been bought, unless it is marked
            // Preview.
            if (shopInfo.Product_Link_StorePurchaseCode > 0)
            {
                ShopInfo baseInfo = Singleton<DataManager>.Instance.GetShopInfo(shopInfo.Product_Link_StorePurchaseCode);
                if (GetBuyCount(baseInfo) == 0 && !shopInfo.Preview)
                    return false;
            }

            // In review mode every cash item that got past the filters above is shown.
            if (AppReviewMode.IsEnabled && shopInfo.Price_Type == ShopPriceType.Cash)
                return true;

            if (shopInfo.Product_Category == ShopCategory.Limit
            || shopInfo.Product_Category == ShopCategory.Reset
            || shopInfo.Product_Category == ShopCategory.Chapter)
            {
                if (ShopPeriod.Onetime == shopInfo.Purchase_Limit_Type)
                {
                    if (shopInfo.Event_Time > 0 && GetEventRemainTime(shopInfo) <= 0)
                        return false;
                    // Reaching the limit hides the item only when it has no PackageId.
                    if (GetBuyCount(shopInfo) >= shopInfo.Purchase_Limit_Count && shopInfo.PackageId == 0)
                        return false;

                    // Hides the item if its event-linked item has reached this item's limit or the
                    // linked event timer is still running.
                    ShopInfo eventInfo = Singleton<DataManager>.Instance.GetShopInfoByEventLink(shopInfo.ShopTable_ID);
                    if (eventInfo != null)
                    {
                        if (GetBuyCount(eventInfo) >= shopInfo.Purchase_Limit_Count)
                        {
                            return false;
                        }

                        if (eventInfo.Event_Time > 0 && GetEventRemainTime(eventInfo) > 0)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when the item this one links to exists and has been bought at least once, using
        /// GetBuyCount's rules.
        /// </summary>
        public bool IsPrePurchased(ShopInfo shopInfo)
        {
            ShopInfo info = Singleton<DataManager>.Instance.GetShopInfo(shopInfo.Product_Link_StorePurchaseCode);
            return info != null && GetBuyCount(info) > 0;
        }

        /// <summary>
        /// Collects this shop id's purchase records into the shared buffer. With byEvent set,
        /// records outside the event's shop window are skipped.
        /// </summary>
        List<PurchaseData> FilterPurchases(int shopTableId, bool byEvent, int eventId)
        {
            purchaseFilterBuffer.Clear();
            if (purchasedDatas == null)
                return purchaseFilterBuffer;

            string id = shopTableId.ToString();
            for (int i = 0; i < purchasedDatas.Count; i++)
            {
                PurchaseData data = purchasedDatas[i];
                if (data.storeId != id)
                    continue;
                if (byEvent && !Singleton<DataManager>.Instance.IsEventPurchaseInShopWindow(eventId, data))
                    continue;

                purchaseFilterBuffer.Add(data);
            }

            return purchaseFilterBuffer;
        }

        /// <summary>
        /// Counts purchases within the item's current limit period. One-time counts every record.
        /// Daily, weekly and monthly compare each record's UTC reset time with UTC now. The monthly
        /// package instead returns 1 while its latest purchase is within 30 days.
        /// </summary>
        public int GetPurchaseBuyCount(ShopInfo shopInfo)
        {
            var now = Singleton<ACManager>.Instance.dateTimeUtc;
            int buyCount = 0;

            var items = FilterPurchases(shopInfo.ShopTable_ID, false, 0);
            switch (shopInfo.Purchase_Limit_Type)
            {
                case ShopPeriod.Onetime:
                    buyCount = items.Count;
                    break;

                case ShopPeriod.Monthly:
                    if (shopInfo.ShopTable_ID == MonthlyItemTableId)
                    {
                        if (items.Count > 0)
                        {
                            // Looks for the newest purchase of the monthly package. Only that one
                            // decides the count.
                            long lastTick = long.MinValue;
                            for (int i = 0; i < items.Count; i++)
                            {
                                var tick = items[i].purchaseTime.ToDateTime().ToTick();
                                if (tick > lastTick)
                                    lastTick = tick;
                            }
                            DateTime receiveDate = lastTick.LongToDateTime();
                            receiveDate = receiveDate.AddHours(-receiveDate.Hour);
                            receiveDate = receiveDate.AddMinutes(-receiveDate.Minute);
                            receiveDate = receiveDate.AddSeconds(-receiveDate.Second);
                            TimeSpan timeDiff = Singleton<ACManager>.Instance.dateTime - receiveDate;
                            // Example: latest purchase on D at 20:00, cut to midnight of D. At
                            // D+29 23:00 the gap is 29.96 days, so the count is 1. At D+30 00:00
                            // it is 0.
                            buyCount = timeDiff.TotalDays < 30 ? 1 : 0;
                        }
                        else
                        {
                            buyCount = 0;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            var date = GetPurchaseResetTimeUtc(items[i]);
                            // Same calendar month and year in UTC.
                            if (date.Year == now.Year && date.Month == now.Month)
                            {
                                buyCount++;
                            }
                        }
                    }
                    break;

                case ShopPeriod.Weekly:
                    for (int i = 0; i < items.Count; i++)
                    {
                        var itemDate = GetPurchaseResetTimeUtc(items[i]);
                        // Moves each date forward to the Sunday of its week, with Sunday staying
                        // put, so weeks run Monday to Sunday. Example: a Wednesday (3) moves 7 - 3
                        // = 4 days ahead.
                        DateTime itemWeek = itemDate.AddDays(itemDate.DayOfWeek == 0 ? 0 : 7 - (int)itemDate.DayOfWeek);
                        itemWeek = itemWeek.Date;

                        DateTime nowWeek = now.AddDays(now.DayOfWeek == 0 ? 0 : 7 - (int)now.DayOfWeek);

                        if (itemWeek.Equals(nowWeek.Date))
                        {
                            buyCount++;
                        }
                    }
                    break;
                case ShopPeriod.Daily:
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Same UTC calendar day.
                        if (GetPurchaseResetTimeUtc(items[i]).Date == now.Date)
                        {
                            buyCount++;
                        }
                    }
                    break;
            }

            return buyCount;
        }

        /// <summary>
        /// Same rules as the overload above, but only counts purchases that
        /// IsEventPurchaseInShopWindow accepts for eventId.
        /// </summary>
        public int GetPurchaseBuyCount(ShopInfo shopInfo, int eventId)
        {
            var now = Singleton<ACManager>.Instance.dateTimeUtc;
            int buyCount = 0;

            var items = FilterPurchases(shopInfo.ShopTable_ID, true, eventId);
            switch (shopInfo.Purchase_Limit_Type)
            {
                case ShopPeriod.Onetime:
                    buyCount = items.Count;
                    break;

                case ShopPeriod.Monthly:
                    if (shopInfo.ShopTable_ID == MonthlyItemTableId)
                    {
                        if (items.Count > 0)
                        {
                            long lastTick = long.MinValue;
                            for (int i = 0; i < items.Count; i++)
                            {
                                var tick = items[i].purchaseTime.ToDateTime().ToTick();
                                if (tick > lastTick)
                                    lastTick = tick;
                            }
                            DateTime receiveDate = lastTick.LongToDateTime();
                            receiveDate = receiveDate.AddHours(-receiveDate.Hour);
                            receiveDate = receiveDate.AddMinutes(-receiveDate.Minute);
                            receiveDate = receiveDate.AddSeconds(-receiveDate.Second);
                            TimeSpan timeDiff = Singleton<ACManager>.Instance.dateTime - receiveDate;
                            buyCount = timeDiff.TotalDays < 30 ? 1 : 0;
                        }
                        else
                        {
                            buyCount = 0;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            var date = GetPurchaseResetTimeUtc(items[i]);
                            if (date.Year == now.Year && date.Month == now.Month)
                            {
                                buyCount++;
                            }
                        }
                    }
                    break;
                case ShopPeriod.Weekly:
                    for (int i = 0; i < items.Count; i++)
                    {
                        var itemDate = GetPurchaseResetTimeUtc(items[i]);
                        DateTime itemWeek = itemDate.AddDays(itemDate.DayOfWeek == 0 ? 0 : 7 - (int)itemDate.DayOfWeek);
                        itemWeek = itemWeek.Date;

                        DateTime nowWeek = now.AddDays(now.DayOfWeek == 0 ? 0 : 7 - (int)now.DayOfWeek);

                        if (itemWeek.Equals(nowWeek.Date))
                        {
                            buyCount++;
                        }
                    }
                    break;
                case ShopPeriod.Daily:
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (GetPurchaseResetTimeUtc(items[i]).Date == now.Date)
                        {
                            buyCount++;
                        }
                    }
                    break;
            }

            return buyCount;
        }

        /// <summary>
        /// UTC time used for period resets. Records with purchaseDateUtc use it directly. Older
        /// records only have a local purchaseTime, which is converted from the configured time
        /// zone.
        /// </summary>
        static DateTime GetPurchaseResetTimeUtc(PurchaseData data)
        {
            if (data.purchaseDateUtc != null && !string.IsNullOrEmpty(data.purchaseDateUtc))
            {
                return DateTime.SpecifyKind(data.purchaseDateUtc.ToDateTime(), DateTimeKind.Utc);
            }

            DateTime oldPurchaseTime = DateTime.SpecifyKind(data.purchaseTime.ToDateTime(), DateTimeKind.Unspecified);
            TimeZoneInfo timeZone = Singleton<DataManager>.Instance.GetTimeZoneInfo(Singleton<DataManager>.Instance.GetTimeZoneId());
            if (timeZone == null)
            {
                // Without a configured time zone, the unspecified time is treated as the device's
                // local time by ToUniversalTime.
                return oldPurchaseTime.ToUniversalTime();
            }
            return TimeZoneInfo.ConvertTimeToUtc(oldPurchaseTime, timeZone);
        }

        /// <summary>
        /// False when the product has no first-bonus rewards, and true when it has never been
        /// bought. Otherwise it stays true only while none of its purchase times is in
        /// firstPurchase, so an unclaimed mail purchase does not use up the bonus.
        /// </summary>
        public bool IsFirstBonus(ShopInfo info)
        {
            List<CostItem.Data> costs = info.GetFirstBonusRewardDatas();
            if (costs != null && costs.Count > 0)
            {
                if (purchasedDatas.Exists(x => x.storeId == info.ShopTable_ID.ToString()))
                {
                    var purchaseTimes = purchasedDatas.Where(x => x.storeId == info.ShopTable_ID.ToString()).Select(x => x.purchaseTime);
                    return !purchaseTimes.Any(x => firstPurchase.Contains(x));
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Seconds left in an item's sale window, counted from when it was first opened. Returns -1
        /// when the item is null, locked, disabled by policy, or already bought under its own id or
        /// its event link id. The result goes negative once the window has passed. Example:
        /// Event_Time 86400, opened 3600 s ago, gives 82800.
        /// </summary>
        public int GetEventRemainTime(ShopInfo info)
        {
            if (info == null || !info.IsUnlock())
                return -1;

            if (!LaunchContentPolicy.IsShopEnabled(info.ShopTable_ID))
                return -1;

            if (purchasedDatas.Exists(x => x.storeId == info.ShopTable_ID.ToString() || x.storeId == info.Event_Link_StorePurchaseCode.ToString()))
                return -1;

            if (!openedTime.ContainsKey(info.ShopTable_ID))
            {
                // Review mode returns the full duration without recording an opened time or
                // showing a popup.
                if (AppReviewMode.IsEnabled)
                {
                    return info.Event_Time;
                }

                // The first lookup starts the countdown, saves, and opens a sale popup, or the
                // auto-stage-move popup for those two ids when it is their first reward.
                openedTime.Add(info.ShopTable_ID, Singleton<ACManager>.Instance.dateTime.ToAll());
                SaveData(false, true);

                if ((info.ShopTable_ID == 1110 || info.ShopTable_ID == 1111) && Singleton<DataManager>.Instance.IsFirstAutoStageMoveReward())
                {
                    Singleton<PopupManager>.Instance.Open<PopupAutoStageMove>(null, false, null);
                }
                else
                {
                    Singleton<PopupManager>.Instance.Open<PopupShopSale>((PopupShopSale x) =>
                    {
                        x.SetData(info);
                    }, true, null);
                }
            }
            DateTime endTime = openedTime[info.ShopTable_ID].ToDateTime();
            return info.Event_Time - (int)(Singleton<ACManager>.Instance.dateTime - endTime).TotalSeconds;
        }

        /// <summary>
        /// Lists rate-ups that have not expired. remainTime is the finish time's ToTick value minus
        /// the current time's, cast to int.
        /// </summary>
        public List<DataManager.GachaRateUp> GetGachaRateUp()
        {
            List<DataManager.GachaRateUp> result = new List<DataManager.GachaRateUp>();

            foreach (var item in gachaRateUpFinishTime)
            {
                DateTime resultTime = item.Value.ToDateTime();
                if (resultTime.ToTick() >= Singleton<ACManager>.Instance.dateTime.ToTick())
                {
                    DataManager.GachaRateUp gachaRate = default(DataManager.GachaRateUp);
                    gachaRate.gachaType = item.Key;
                    gachaRate.remainTime = (int)(resultTime.ToTick() - Singleton<ACManager>.Instance.dateTime.ToTick());
                    result.Add(gachaRate);
                }
            }

            return result;
        }
    }
}
