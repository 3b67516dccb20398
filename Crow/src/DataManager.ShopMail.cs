/*
 * Maps event ids to content categories and save-table names, works out season-pass ownership and
 * repeat rewards, adds up costume-set bonuses, and grants shop-mail rewards. It also scans
 * equipment for upgrades and runs the auto-stage-move and gacha rate-up timers. Mail rewards come
 * from ShopData and pass through ResolveRandomPurchaseRewards before they are granted. The grant
 * happens inside FirebaseUserDataManager.ExecuteCriticalMutation. Popups and logs run only in the
 * save callback, and only when the account captured before the mutation is still the current one.
 * Event helpers look up the per-event EventData table by the name that GetEventTableName returns.
 */
using System;
using System.Numerics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using Unity.Profiling;

using static Chart;
using User;

public partial class DataManager
{
    /// <summary>
    /// Ids 1 to 25 map to named event categories, and every other id falls back to the generic
    /// Event category. GetEventTableName uses the same ids, so an event added here needs a matching
    /// table name there.
    /// </summary>
    public ContentsCategory GetEventCategory(int eventId) => eventId switch
    {
        1 => ContentsCategory.Event_NewYear,
        2 => ContentsCategory.Event_WhiteDay,
        3 => ContentsCategory.Event_FamilyMonth,
        4 => ContentsCategory.Event_FlowerDay,
        5 => ContentsCategory.Event_Summer1,
        6 => ContentsCategory.Event_Summer2,
        7 => ContentsCategory.Event_Fall,
        8 => ContentsCategory.Event_Halloween,
        9 => ContentsCategory.Event_Christmas,
        10 => ContentsCategory.Event_Valentine,
        11 => ContentsCategory.Event_NewSemester,
        12 => ContentsCategory.Event_Wedding,
        13 => ContentsCategory.Event_Wedding2,
        14 => ContentsCategory.Event_Balloon,
        15 => ContentsCategory.Event_MartialArts,
        16 => ContentsCategory.Event_FallSemester,
        17 => ContentsCategory.Event_Fairytale,
        18 => ContentsCategory.Event_Art,
        19 => ContentsCategory.Event_Fishing,
        20 => ContentsCategory.Event_NewYear2,
        21 => ContentsCategory.Event_Dumpling,
        22 => ContentsCategory.Event_Bread,
        23 => ContentsCategory.Event_MartialArts2,
        24 => ContentsCategory.Event_Health,
        25 => ContentsCategory.Event_Health2,
        _ => ContentsCategory.Event,
    };

    /// <summary>
    /// Resolves the category of the event that GetActivateEventId currently reports as active.
    /// </summary>
    public ContentsCategory GetActivateEventCategory() => GetEventCategory(GetActivateEventId());

    /// <summary>
    /// Gives the user-table key that holds an event's EventData. Id 1 uses the EventData class name
    /// itself, and an unknown id gives an empty string.
    /// </summary>
    public string GetEventTableName(int eventId) => eventId switch
    {
        1 => nameof(EventData),
        2 => "WhitedayData",
        3 => "FamilyMonthData",
        4 => "FlowerDayData",
        5 => "SummerEvent1",
        6 => "SummerEvent2",
        7 => "FallEvent",
        8 => "HalloweenEvent",
        9 => "ChristmasEvent",
        10 => "ValentineEvent",
        11 => "NewSemester",
        12 => "WeddingEvent",
        13 => "WeddingEvent2",
        14 => "BalloonEvent",
        15 => "MartialArtsEvent",
        16 => "FallSemesterEvent",
        17 => "FairytaleEvent",
        18 => "ArtEvent",
        19 => "FishingEvent",
        20 => "NewYearEvent2",
        21 => "DumplingEvent",
        22 => "BreadEvent",
        23 => "MartialArtsEvent2",
        24 => "HealthEvent",
        25 => "HealthEvent2",
        _ => string.Empty,
    };

    /// <summary>
    /// A purchase counts only if its storeId string equals the pass's ShopTable_ID in text form and
    /// it falls inside the event's shop window.
    /// </summary>
    public bool IsSeasonPassEventPurchased(int eventId)
    {
        // If there is no regular season-pass product for this event, the Christmas review pass
        // product is tried. If neither exists, the pass cannot have been bought.
        ShopInfo seasonPassProduct = GetSeasonPassShopInfo(eventId) ?? GetChristmasReviewPassProduct(eventId);
        if (seasonPassProduct == null)
            return false;

        var purchasedDatas = GetTable<ShopData>(nameof(ShopData))?.purchasedDatas;
        var passId = seasonPassProduct.ShopTable_ID.ToString();
        return purchasedDatas != null &&
               purchasedDatas.Exists(purchase => purchase != null &&
                                                 purchase.storeId == passId &&
                                                 IsEventPurchaseInShopWindow(eventId, purchase));
    }

    /// <summary>
    /// Decides whether a purchase record counts for this event. A null record never counts.
    /// </summary>
    public bool IsEventPurchaseInShopWindow(int eventId, PurchaseData purchase)
    {
        if (purchase == null)
            return false;

        // An event with a bypassed window accepts any purchase date. So does a Christmas review
        // checkout whose storeId parses to a review product id.
        if (IsEventWindowBypassed(eventId) ||
            (IsChristmasReviewCheckout(eventId) && int.TryParse(purchase.storeId, out int reviewProductId) &&
             IsChristmasReviewProductId(reviewProductId)))
            return true;

        // Every other purchase is checked against EventSchedule using the purchase's UTC date and
        // purchase time.
        return EventPurchaseWindow.IsInShopWindow(EventSchedule, eventId, purchase.purchaseDateUtc, purchase.purchaseTime);
    }

    /// <summary>
    /// Adds points to the EventData table that GetEventTableName picks for this event.
    /// </summary>
    public void ChargeEventPoint(int eventId, double point)
    {
        EventData eventData = GetTable<EventData>(GetEventTableName(eventId));
        eventData.ChargePoint(point);
    }

    /// <summary>
    /// Pays out the repeatable reward once the points needed for all one-time rewards have been
    /// passed. RewardReceiveRepeatCount records how many repeats have already been paid.
    /// </summary>
    public void RewardEventRepeat(int eventId)
    {
        EventData eventData = GetTable<EventData>(GetEventTableName(eventId));
        var eventReward = GetChart<EventRewardTable>("EventReward");
        // The threshold is the sum of Target_Value over the event's non-Repeat rows. For example,
        // targets of 100, 200 and 300 give 600.
        double requirePoint = eventReward.rows.Where(x => x.Event_Id == eventId && x.Reward_Limit_Type != ShopPeriod.Repeat).Sum(x => x.Target_Value);
        if (eventData.Points < requirePoint)
            return;

        EventRewardInfo info = eventReward.rows.SingleOrDefault(x => x.Event_Id == eventId && x.Reward_Limit_Type == ShopPeriod.Repeat);
        // Points left for repeats after removing the threshold and the repeats already paid. For
        // example, with 1000 points, a threshold of 600, a repeat target of 50 and 2 repeats
        // already paid, the result is 1000 - 600 - 100 = 300.
        double currentPoint = eventData.Points - requirePoint - (info.Target_Value * eventData.RewardReceiveRepeatCount);
        Debug.Log($"RewardEventRepeat   " + currentPoint + " | " + eventData.Points + " | " + requirePoint + " | " + info.Target_Value);
        
        if (currentPoint < info.Target_Value)
            return;
        
        // Whole repeats earned now. Continuing the example, 300 / 50 gives 6, and each reward
        // amount below is multiplied by it.
        int count = Mathf.FloorToInt((float)(currentPoint / info.Target_Value));
        Debug.Log(count);

        List<CostItem.Data> rewardDatas = new();
        var rewardData = new CostItem.Data();
        rewardData.type = info.Normal_Product_Type;
        rewardData.costType = info.Normal_Reward_Type;
        rewardData.typeId = info.Normal_Product_Id;
        rewardData.amount = info.Normal_Reward_Value * count;
        rewardDatas.Add(rewardData);

        // The pass reward is added only when the season pass is owned and the row defines a
        // purchase reward type other than None.
        if (IsSeasonPassEventPurchased(eventId) && info.Purchase_Reward_Type != CostType.None)
        {
            rewardData = new CostItem.Data();
            rewardData.type = info.Purchase_Product_Type;
            rewardData.costType = info.Purchase_Reward_Type;
            rewardData.typeId = info.Purchase_Product_Id;
            rewardData.amount = info.Purchase_Reward_Value * count;
            rewardDatas.Add(rewardData);
        }

        // The counter is raised by count, so the same points are not paid twice on the next call.
        // The change is saved at the end of the method.
        eventData.RewardReceiveRepeatCount += count;

        Singleton<PopupManager>.Instance.Open<PopupReward>(x => { x.SetData(rewardDatas); });
        FirebaseManager.RewardLog log = Util.GetFBRewardLog(rewardDatas);
        // Analytics entry for the pass reward, with type "3", slot "2" and the row's Sort_Index as
        // stage.
        Singleton<FirebaseManager>.Instance.Log("log_pass", new FirebaseManager.LogParam("idx", "Season_" + info.Event_Id), new FirebaseManager.LogParam("type", "3"), new FirebaseManager.LogParam("stage", info.Sort_Index.ToString()), new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after), new FirebaseManager.LogParam("slot", "2"));

        eventData.SaveData();
    }

    /// <summary>
    /// Builds one stat entry for each costume set that has at least one owned piece.
    /// </summary>
    public List<StatAbilityList.Data> GetCostumeSetAbilityList()
    {
        CostumeSetEffectTable costumeSetEffectTable = GetChart<CostumeSetEffectTable>("SetEffect");
        List<StatAbilityList.Data> datas = new();
        for (int i = 0; i < costumeSetEffectTable.rows.Length; i++)
        {
            // count is how many of the weapon, head and body slots hold an owned costume (level
            // above 0) from this set, from 0 to 3. SingleOrDefault throws if one slot list holds
            // more than one such costume.
            int count = 0;
            if (costumeDatasWeapon.SingleOrDefault(x => x.info.Set_Id == costumeSetEffectTable.rows[i].Set_Id && x.level > 0) != null)
                count++;
            if (costumeDatasHead.SingleOrDefault(x => x.info.Set_Id == costumeSetEffectTable.rows[i].Set_Id && x.level > 0) != null)
                count++;
            if (costumeDatasBody.SingleOrDefault(x => x.info.Set_Id == costumeSetEffectTable.rows[i].Set_Id && x.level > 0) != null)
                count++;

            if (count > 0)
            {
                StatAbilityList.Data data = new();
                data.eventId = costumeSetEffectTable.rows[i].CostumeSetTable_Id;
                data.eventCoin = GetEventCostType(costumeSetEffectTable.rows[i].CostumeSetTable_Id);
                // count - 1 picks the set tier. For example, owning the weapon and body of a set
                // gives count 2 and reads index 1 of the type and value arrays.
                data.type = costumeSetEffectTable.rows[i].Set_Skill_Type[count - 1];
                data.value = costumeSetEffectTable.rows[i].Set_Skill_Value[count - 1];
                datas.Add(data);
            }
        }

        return datas;
    }

    /// <summary>
    /// Returns a multiplier for the given cost type that starts at 1. Each set whose first skill id
    /// equals GetCostIdx(type) adds its tier value as a percentage.
    /// </summary>
    public float EventCoinUpVal(CostType type)
    {
        CostumeSetEffectTable costumeSetEffectTable = GetChart<CostumeSetEffectTable>("SetEffect");
        float result = 1;
        for (int i = 0; i < costumeSetEffectTable.rows.Length; i++)
        {
            if (GetCostIdx(type) == costumeSetEffectTable.rows[i].Set_Skill_Id[0])
            {
                int count = 0;
                if (costumeDatasWeapon.SingleOrDefault(x => x.info.Set_Id == costumeSetEffectTable.rows[i].Set_Id && x.level > 0) != null)
                    count++;
                if (costumeDatasHead.SingleOrDefault(x => x.info.Set_Id == costumeSetEffectTable.rows[i].Set_Id && x.level > 0) != null)
                    count++;
                if (costumeDatasBody.SingleOrDefault(x => x.info.Set_Id == costumeSetEffectTable.rows[i].Set_Id && x.level > 0) != null)
                    count++;

                if (count > 0)
                {
                    // A tier value of 20 adds 0.2, which gives 1.2 when only one set matches.
                    // Matching sets add up.
                    result += (float)costumeSetEffectTable.rows[i].Set_Skill_Value[count - 1] * 0.01f;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Sums the value of every owned set whose reached tier grants this stat. Only the tier reached
    /// counts, not the lower tiers.
    /// </summary>
    public double GetCostumeSetStat(Stat stat)
    {
        CostumeSetEffectInfo[] effects = GetChart<CostumeSetEffectTable>("SetEffect").rows;
        double result = 0;
        for (int i = 0; i < effects.Length; i++)
        {
            CostumeSetEffectInfo effect = effects[i];
            int count = 0;
            if (HasOwnedCostumeSet(costumeDatasWeapon, effect.Set_Id))
                ++count;
            if (HasOwnedCostumeSet(costumeDatasHead, effect.Set_Id))
                ++count;
            if (HasOwnedCostumeSet(costumeDatasBody, effect.Set_Id))
                ++count;

            if (count > 0 && effect.Set_Skill_Type[count - 1] == stat)
                result += effect.Set_Skill_Value[count - 1];
        }

        return result;
    }

    /// <summary>
    /// Linear scan that stops at the first owned costume (level above 0) of the set. Unlike
    /// SingleOrDefault, it does not throw when a list holds duplicates.
    /// </summary>
    private static bool HasOwnedCostumeSet(List<CostumeList.Data> costumes, int setId)
    {
        for (int i = 0; i < costumes.Count; ++i)
        {
            CostumeList.Data data = costumes[i];
            if (data.level > 0 && data.info.Set_Id == setId)
                return true;
        }
        return false;
    }

    /// <summary>
    /// After the buff is stored, StatusManager is asked to invalidate its stats, if it exists, so
    /// that later stat reads take the new buff into account.
    /// </summary>
    public void AddBuffStat(Stat stat, DateTime finishTime, double val, ContentsCategory contents)
    {
        GetTable<BuffData>(nameof(BuffData)).AddBuff(stat, finishTime, val, contents);
        if (StatusManager.HasInstance)
            Singleton<StatusManager>.Instance.InvalidateStats();
    }

    /// <summary>
    /// Returns 0 while no BuffData table is loaded into userDatas.
    /// </summary>
    public double GetBuffStat(Stat stat)
    {
        if (!userDatas.ContainsKey(nameof(BuffData)))
            return 0;
        return ((BuffData)userDatas[nameof(BuffData)]).GetStat(stat);
    }

    /// <summary>
    /// Server-claimed rewards are granted first and outside the critical mutation. The rest of the
    /// method gathers local shop mail, and it does this only when both Firebase managers exist.
    /// </summary>
    public void ReceiveAllShopMailData(string titleText, List<CostItem.Data> serverClaimedRewards)
    {
        GrantServerClaimedMailRewards(titleText, serverClaimedRewards ?? new List<CostItem.Data>());
        if (!FirebaseUserDataManager.HasInstance || !FirebaseAuthManager.HasInstance)
            return;
        // The uid and data generation are captured before mutating. The save callback checks them
        // so that it does not show or log rewards after an account switch.
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        List<CostItem.Data> rewards = null;
        string message = string.Empty;
        bool isAdvertise = false;
        bool applied = false;
        FirebaseManager.RewardLog rewardLog = null;
        Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() =>
        {
            rewards = new List<CostItem.Data>();
            // This pass starts its message from an empty string. titleText only labels the
            // server-claimed log.
            message = CollectShopMailRewards(string.Empty, rewards, out isAdvertise);
            if (rewards.Count == 0)
                return;
            rewards = ResolveRandomPurchaseRewards(rewards);
            rewardLog = Util.GrantRewardWithLog(rewards);
            // applied is set only when at least one reward was actually granted, so the callback
            // does nothing for an empty mailbox.
            applied = true;
        }, saved =>
        {
            if (!applied || !IsMailAccountCurrent(uid, generation))
                return;
            // An unacknowledged save still shows the popup, because the rewards were already
            // applied in memory.
            if (!saved)
                Debug.LogWarning("[Mail] Reward snapshot not acknowledged; the pending save retries without re-granting.");
            Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewards, 4);
            Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(rewards));
            LogReceivedMail(message, rewardLog, isAdvertise);
            Singleton<PopupManager>.Instance.UpdateAllPopup();
        });
    }

    /// <summary>
    /// Claims one mail, identified by author, sent date and idx. onDone receives whether rewards
    /// were applied. onDone is not invoked at all if the account changed before the save callback.
    /// </summary>
    public void ReceiveShopMail(string storeId, string purchaseTime, int idx, Action<bool> onDone)
    {
        if (!FirebaseUserDataManager.HasInstance || !FirebaseAuthManager.HasInstance)
        {
            onDone?.Invoke(false);
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        List<CostItem.Data> rewards = null;
        bool applied = false;
        Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() =>
        {
            ShopData shopData = GetTable<ShopData>(nameof(ShopData));
            MailList.Data mail = shopData.GetMailList().FirstOrDefault(x =>
                x.author == storeId && x.sentDate == purchaseTime && x.idx == idx);
            // ReceivePurchase must accept the claim. If the mail is missing or the claim is
            // refused, nothing is charged and applied stays false.
            if (mail == null || !shopData.ReceivePurchase(storeId, purchaseTime, idx))
                return;
            rewards = ResolveRandomPurchaseRewards(mail.GetRewardDatas());
            // This path credits the rewards through ChargeCost and writes no mail log, unlike the
            // bulk receive.
            ChargeCost(rewards);
            applied = true;
        }, saved =>
        {
            if (!IsMailAccountCurrent(uid, generation))
                return;
            if (applied)
            {
                if (!saved)
                    Debug.LogWarning("[Mail] Reward snapshot not acknowledged; the pending save retries without re-granting.");
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewards, 4);
                Singleton<PopupManager>.Instance.Open<PopupReward>(rewardPopup => rewardPopup.SetData(rewards));
            }
            onDone?.Invoke(applied);
        });
    }

    /// <summary>
    /// True only while both managers exist and still report the same user id and data generation
    /// that were captured earlier.
    /// </summary>
    private static bool IsMailAccountCurrent(string uid, int generation) =>
        FirebaseAuthManager.HasInstance &&
        Singleton<FirebaseAuthManager>.Instance.UserId == uid &&
        FirebaseUserDataManager.HasInstance &&
        Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration == generation;

    /// <summary>
    /// Claims every mail that ReceivePurchase accepts and adds its rewards to the caller's list. It
    /// returns the joined mail contents. For example, an empty title with mails "A" and "B" gives
    /// "A,B".
    /// </summary>
    private string CollectShopMailRewards(string titleText, List<CostItem.Data> rewards, out bool isAdvertise)
    {
        ShopData shopData = GetTable<ShopData>(nameof(ShopData));
        List<MailList.Data> mailList = shopData.GetMailList();
        System.Text.StringBuilder text = new System.Text.StringBuilder(titleText);
        for (int i = 0; i < mailList.Count; i++)
        {
            if (shopData.ReceivePurchase(mailList[i].author, mailList[i].sentDate, mailList[i].idx))
            {
                if (text.Length > 0)
                    text.Append(",");
                text.Append(mailList[i].content);
                rewards.AddRange(mailList[i].GetRewardDatas());
            }
        }

        isAdvertise = false;
        // While IsRemoveAdvertise() holds and the daily mailbox ad count is below its limit, a gem
        // reward of the configured size is added. The counter is raised and saved, and "Advertise"
        // is appended to the text.
        if (IsRemoveAdvertise())
        {
            MissionData missionData = GetTable<MissionData>(nameof(MissionData));
            if (missionData.MailBoxAdsCount < GetConstValue("Mail_Reward_Ads_Daily_Count"))
            {
                CostItem.Data newData = new CostItem.Data();
                newData.type = CostItem.Type.COST;
                newData.costType = CostType.Gem;
                newData.amount = GetConstValue("Mail_Reward_Ads_Reward_Count");
                rewards.Add(newData);
                missionData.MailBoxAdsCount++;
                missionData.SaveData();
                if (text.Length > 0)
                    text.Append(",");
                text.Append("Advertise");
                isAdvertise = true;
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// An empty claimed list returns at once, with no popup, log or table transaction.
    /// </summary>
    private void GrantServerClaimedMailRewards(string titleText, List<CostItem.Data> claimed)
    {
        if (claimed.Count == 0)
            return;

        List<CostItem.Data> rewards = ResolveRandomPurchaseRewards(claimed);
        Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewards, 4);
        FirebaseManager.RewardLog rewardLog = Util.GrantRewardWithLog(rewards);
        Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(rewards));
        LogReceivedMail(titleText, rewardLog, false);
        // Runs after the grant and the log, so the transaction covers the rewards that were just
        // added.
        Singleton<BackendManager>.Instance.TransactionTable();
    }

    /// <summary>
    /// Writes a "log_mail" event of type "1". skip_flag is added only when the ad gem reward was
    /// part of the claim.
    /// </summary>
    private static void LogReceivedMail(string message, FirebaseManager.RewardLog rewardLog, bool isAdvertise)
    {
        var logParams = new List<FirebaseManager.LogParam>
        {
            new FirebaseManager.LogParam("type", "1"),
            new FirebaseManager.LogParam("message", message),
            new FirebaseManager.LogParam("reward_type", rewardLog.types),
            new FirebaseManager.LogParam("before_quan", rewardLog.before),
            new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
            new FirebaseManager.LogParam("after_quan", rewardLog.after)
        };
        if (isAdvertise)
            logParams.Add(new FirebaseManager.LogParam("skip_flag", "1"));
        Singleton<FirebaseManager>.Instance.Log("log_mail", logParams.ToArray());
    }

    /// <summary>
    /// Flattens the SS/SSS random skill-pack entries into concrete active skills.
    /// </summary>
    public List<CostItem.Data> ResolveRandomPurchaseRewards(List<CostItem.Data> rewards)
    {
        // Works on a copy of the list, so the caller's list object is left unchanged. A null input
        // gives an empty list.
        List<CostItem.Data> rewardList = rewards != null ? new List<CostItem.Data>(rewards) : new List<CostItem.Data>();
        // The loop iterates over a ToList snapshot because entries are added to and removed from
        // rewardList inside it. A pack with amount 3 becomes three random skills, and amount 0
        // simply drops the pack.
        foreach (CostItem.Data reward in rewardList.Where(x => x.type == CostItem.Type.SKILL_RANDOM_SS || x.type == CostItem.Type.SKILL_RANDOM_SSS).ToList())
        {
            for (int i = 0; i < reward.amount; i++)
                rewardList.Add(GetRandomActiveSkill(reward.type == CostItem.Type.SKILL_RANDOM_SS ? 5 : 6));
            rewardList.Remove(reward);
        }
        return rewardList;
    }

    /// <summary>
    /// Folds repeated requests into a single check on the next frame. Further requests are ignored
    /// while one is pending.
    /// </summary>
    public void RequestOverEquipmentCheck()
    {
        if (overEquipmentCheckCoroutine != null)
            return;

        overEquipmentCheckCoroutine = StartCoroutine(RunOverEquipmentCheck());
    }

    IEnumerator RunOverEquipmentCheck()
    {
        yield return null;
        // The field is cleared before the check runs, so a request made during or after the check
        // schedules a new one.
        overEquipmentCheckCoroutine = null;
        CheckOverEquipment();
    }

    public void CheckOverEquipment()
    {
        if (!UIManager.HasInstance || !StatusManager.HasInstance)
            return;

        // The profiler scope is disposed in finally, so the marker closes even on the early return
        // or on an exception.
        Unity.Profiling.ProfilerMarker.AutoScope profilerScope = OverEquipmentMarker.Auto();
        try
        {
            EquipmentList.Data bestData;
            double bestOver;
            bool found;
            using (Singleton<StatusManager>.Instance.BeginPassiveValueScope())
            {
                StatusManager.EquipmentSwapScorer scorer = Singleton<StatusManager>.Instance.CreateEquipmentSwapScorer();
                double currentScore = scorer.CurrentScore;
                // Weapons are checked first, then cores, then rings. The first category with an
                // upgrade wins, even if a later one has a bigger gain.
                found = TryFindOverEquipment(weaponList, scorer, currentScore, out bestData, out bestOver)
                        || TryFindOverEquipment(coreList, scorer, currentScore, out bestData, out bestOver)
                        || TryFindOverEquipment(ringList, scorer, currentScore, out bestData, out bestOver);
            }

            if (found)
            {
                Singleton<UIManager>.Instance.OverEquipmentAlert(bestData, bestOver);
                return;
            }

            Singleton<UIManager>.Instance.HideEquipmentAlert();
        }
        finally
        {
            profilerScope.Dispose();
        }
    }

    /// <summary>
    /// Scores owned items against the equipped one and returns the best item whose score is
    /// strictly above currentScore, together with the gain. For example, a current score of 1000
    /// and a best of 1150 give overScore 150.
    /// </summary>
    private static bool TryFindOverEquipment(List<EquipmentList.Data> equipmentList, StatusManager.EquipmentSwapScorer scorer, double currentScore, out EquipmentList.Data best, out double overScore)
    {
        best = null;
        overScore = 0;
        if (equipmentList == null)
            return false;

        // Uses the first equipped item in the list. If none is equipped, every owned item is a
        // candidate and the scorer gets a null equipped stat.
        EquipmentList.Data equippedData = null;
        for (int i = 0; i < equipmentList.Count; i++)
        {
            if (!equipmentList[i].isEquip)
                continue;

            equippedData = equipmentList[i];
            break;
        }

        StatData equippedStat = equippedData != null ? equippedData.equipStat : null;
        double bestScore = currentScore;
        for (int i = 0; i < equipmentList.Count; i++)
        {
            EquipmentList.Data checkData = equipmentList[i];
            // Items with level 0 or below are not owned and are skipped.
            if (checkData.level <= 0)
                continue;

            if (equippedData != null && !IsHigherRankEquipment(checkData, equippedData))
                continue;

            double checkScore = scorer.Score(equippedStat, checkData.equipStat);
            if (checkScore <= bestScore)
                continue;

            best = checkData;
            bestScore = checkScore;
        }

        if (best == null)
            return false;

        overScore = bestScore - currentScore;
        return true;
    }

    /// <summary>
    /// The same id never counts as higher. A higher Grade wins, and within the same Grade the lower
    /// Tier number wins, so tier 2 beats tier 3.
    /// </summary>
    private static bool IsHigherRankEquipment(EquipmentList.Data candidate, EquipmentList.Data equipped)
    {
        if (candidate.id == equipped.id)
            return false;
        if (candidate.limitInfo.Grade != equipped.limitInfo.Grade)
            return candidate.limitInfo.Grade > equipped.limitInfo.Grade;
        return candidate.limitInfo.Tier < equipped.limitInfo.Tier;
    }

    /// <summary>
    /// True until a stage-move reward time has been stored.
    /// </summary>
    public bool IsFirstAutoStageMoveReward() => string.IsNullOrEmpty(GetTable<PeriodData>("PeriodicData").StageMoveRewardTime);
    /// <summary>
    /// Returns -1 while PeriodData flags auto stage move as active, 0 when there is no reward time
    /// or the cooldown is over, and otherwise the seconds left. For example, a 1800-second setting
    /// with 600 seconds elapsed gives 1200.
    /// </summary>
    public int RemainAutoStageMoveTime()
    {
        if (GetTable<PeriodData>("PeriodicData").IsAutoStageMove)
            return -1;

        if (string.IsNullOrEmpty(GetTable<PeriodData>("PeriodicData").StageMoveRewardTime))
            return 0;

        TimeSpan timeSpan = Singleton<ACManager>.Instance.dateTime - ExtensionMethods.ToDateTime(GetTable<PeriodData>("PeriodicData").StageMoveRewardTime);
        int stageMoveTime = (int)GetConstValue("StageMoveAutoAds_Reward_Time");
        if (timeSpan.TotalSeconds < stageMoveTime)
            return stageMoveTime - (int)timeSpan.TotalSeconds;
        else
            return 0;
    }

    /// <summary>
    /// The ad path counts toward the daily limit and stamps the reward time from ACManager's clock.
    /// The free path below only stamps the time.
    /// </summary>
    public void AddAutoStageMoveAds()
    {
        GetTable<PeriodData>("PeriodicData").StageMoveAdsCount++;
        GetTable<PeriodData>("PeriodicData").StageMoveRewardTime = Singleton<ACManager>.Instance.dateTime.ToString();
        if (!Singleton<GameManager>.Instance.isAutoStageMove)
            Singleton<GameManager>.Instance.isAutoStageMove = true;

        CompleteAutoStageMove();
    }

    public void AddAutoStageMoveFree()
    {
        GetTable<PeriodData>("PeriodicData").StageMoveRewardTime = Singleton<ACManager>.Instance.dateTime.ToString();
        if (!Singleton<GameManager>.Instance.isAutoStageMove)
            Singleton<GameManager>.Instance.isAutoStageMove = true;

        CompleteAutoStageMove();
    }

    /// <summary>
    /// Stops any running countdown so that only one exists. A new countdown starts only while time
    /// remains.
    /// </summary>
    public void CompleteAutoStageMove()
    {
        if (completeAutoStageMoveCoroutine != null)
            StopCoroutine(completeAutoStageMoveCoroutine);

        if (RemainAutoStageMoveTime() > 0)
            completeAutoStageMoveCoroutine = StartCoroutine(CheckAutoStageMove());
    }

    /// <summary>
    /// Checks once per second until the cooldown ends, then refreshes the UI. It then opens the
    /// sale popup for shop entry 1111 if its event time remains, or else the package it links to.
    /// </summary>
    IEnumerator CheckAutoStageMove()
    {
        while (RemainAutoStageMoveTime() > 0)
            yield return Yielders.Get(1f);

        if (UIManager.HasInstance)
            Singleton<UIManager>.Instance.UpdateAutoStageMove();

        ShopInfo autoStageMoveSaleInfo = FindShopInfo(1111);
        if (GetTable<ShopData>(nameof(ShopData)).GetEventRemainTime(autoStageMoveSaleInfo) > 0)
            Singleton<PopupManager>.Instance.Open<PopupShopSale>(x => x.SetData(autoStageMoveSaleInfo), true);
        else
            Singleton<PopupManager>.Instance.Open<PopupPackageOpen>(x => x.SetData(FindShopInfo(autoStageMoveSaleInfo.Event_Link_StorePurchaseCode)), true);
    }

    /// <summary>
    /// Daily ad limit minus the ads already used today.
    /// </summary>
    public int RemainAutoStageMoveCount() => (int)GetConstValue("StageMoveAutoAds_Daily_Count") - GetTable<PeriodData>("PeriodicData").StageMoveAdsCount;

    /// <summary>
    /// Walks the stage mission progress to the first stage that still has a mission not marked
    /// Received. Already-cleared boss stages are skipped.
    /// </summary>
    public StageInfo GetNextAutoStageInfo()
    {
        Debug.Log("GetNextAutoStageInfo");
        foreach (var mission in GetTable<StageMissionData>("StageJudgmentData").progress)
        {
            foreach (var data in mission.Value)
            {
                if (data.Value.Any(x => x != MissionProgressType.Received))
                {
                    StageInfo stageInfo = GetStageData(BattleManager.Type.Normal, data.Key);
                    if (stageInfo.Stage_Type == StageType.Boss && IsCleardNormalBossStage(stageInfo.Idx))
                        continue;

                    // The search stops at the first unfinished stage. It returns null, rather than
                    // looking further, when the battle score is below that stage's unlock score.
                    if (stageInfo.Unlock_Battle_Score <= Singleton<StatusManager>.Instance.BattleScore.Value)
                        return stageInfo;
                    else
                        return null;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the remaining rate-up time per gacha type by summing every entry of the same type.
    /// For example, 300 and 200 seconds for one type give 500.
    /// </summary>
    public void UpdateGachaRateUpRemainTime()
    {
        currentGachaRateUp.Clear();
        List<GachaRateUp> gachaRateUps = GetTable<ShopData>(nameof(ShopData)).GetGachaRateUp();
        if (gachaRateUps != null)
        {
            for (int i = 0; i < gachaRateUps.Count; i++)
            {
                if (currentGachaRateUp.ContainsKey(gachaRateUps[i].gachaType))
                    currentGachaRateUp[gachaRateUps[i].gachaType] += gachaRateUps[i].remainTime;
                else
                    currentGachaRateUp.Add(gachaRateUps[i].gachaType, gachaRateUps[i].remainTime);
            }
        }

        // Any earlier countdown is stopped before a new one starts. Without UIManager, the
        // countdown is not restarted.
        if (gachaRateUpCoroutine != null)
            StopCoroutine(gachaRateUpCoroutine);
        if (UIManager.HasInstance)
        {
            if (currentGachaRateUp.Count > 0)
            {
                // OrderBy followed by Last picks the gacha type with the largest total remaining
                // time for display.
                Singleton<UIManager>.Instance.UpdateGachaRateUp(currentGachaRateUp.OrderBy(x => x.Value).Last().Key);
                gachaRateUpCoroutine = StartCoroutine(CountGachaRateUpRemainTime());
            }
            else
                Singleton<UIManager>.Instance.UpdateGachaRateUp(Chart.GachaType.None);
        }
    }
}
