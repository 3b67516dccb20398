/*
 * Turns chart rows and saved user tables into list data for the pass, attendance and avatar
 * screens, and applies the matching claim, purchase and equip actions. Static definitions come
 * from chartDatas and mutable progress from userDatas, and most public methods are thin bridges
 * between the two. AddPlayTime and AddMonsterKill are the periodic counters: they advance the
 * daily totals that GetPassMissionCount reads to decide pass completion. They also reset daily
 * state when a new UTC day is detected and can open a pass sale popup. Avatar entries are cached
 * in avatarList, so GetAvatarDatas must have filled that cache before GetAvatarData, EquipAvatar
 * or UnEquipAvatar look entries up in it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using UniRx;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using Firebase.Database;
using Firebase.Auth;
using Spine.Unity;
using Spine;
using static Chart;
using static EquipmentList;
using static BuffList;
using static ExtensionMethods;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Builds one entry per pass row of the given type, keeping only rows of the requested
    /// category, or all rows when category is 0 or less. Each entry carries its completion state, a
    /// bar fill value, the four reward slots, the claimed flags and the purchase flags.
    /// </summary>
    public List<PassList.Data> GetPassListData(Chart.PassType type, int category = 0)
    {
        List<PassList.Data> list = new List<PassList.Data>();
        Chart.PassInfo[] array = ((Chart.PassTable)chartDatas["Pass"]).rows.Where(x => x.Pass_Type == type).ToArray();

        User.PassData passData = (User.PassData)userDatas["PassData"];
        // Runs the pass data's date check before any claimed flags are read further down.
        passData.CheckDate();

        var passInfo = GetPassInfo(type, category);
        // A category with no pass info (for example the default 0) falls back to category 1, so
        // its mission type is still used to read the counter.
        if (passInfo == null)
        {
            passInfo = GetPassInfo(type, 1);
        }
        // The counter is read once and compared against every row's Mission_Value, with
        // GetPassMissionCount's default id of 4.
        double val = GetPassMissionCount(passInfo.Mission_Type);
        bool isClearPrev = false;
        for (int i = 0; i < array.Length; i++)
        {
            PassList.Data data = new PassList.Data();
            // idx is the row's position among all rows of this type, not its position in the
            // returned list; claim flags and RewardX calls use this same index.
            data.idx = i;
            data.type = type;
            data.category = array[i].Pass_Category;
            if (category <= 0 || data.category == category)
            {
                data.stepValue = array[i].Mission_Value;
                data.complete = val >= data.stepValue;
                // The gap between a completed step and the next incomplete one is split in half
                // across both entries. Example: previous step 100, this step 200, val 175 gives
                // curProgress 0.75, so the previous bar becomes 1 and this one 0.25. With val 130,
                // curProgress is 0.3, so the previous bar becomes 0.8 and this one 0.
                if (isClearPrev && list.Count > 0)
                {
                    if (data.complete)
                    {
                        data.progress = 1f;
                    }
                    else
                    {
                        // The lookup is by idx - 1, so if that row was skipped by the category
                        // filter nothing is found and both progress values stay as set before.
                        var prevPassItem = list.SingleOrDefault(x => x.idx == data.idx - 1);
                        if (prevPassItem != null)
                        {
                            double diffStepValue = data.stepValue - prevPassItem.stepValue;
                            float curProgress = (float)(val - prevPassItem.stepValue) / (float)diffStepValue;
                            if (curProgress >= 0.5f)
                            {
                                prevPassItem.progress = 1f;
                                data.progress = curProgress - 0.5f;
                            }
                            else
                            {
                                prevPassItem.progress = curProgress + 0.5f;
                                data.progress = 0f;
                            }
                        }
                    }
                }
                else
                {
                    if (data.complete)
                    {
                        data.progress = 1f;
                    }
                    else
                    {
                        data.progress = 0f;
                    }
                }
                // Only rows that pass the category filter update this flag, so it always refers to
                // the last row added to the list.
                isClearPrev = data.complete;
                data.rewardFree = new CostItem.Data();
                data.rewardFree.type = CostItem.Type.COST;
                data.rewardFree.costType = array[i].Normal_Reward_Type;
                data.rewardFree.amount = array[i].Normal_Reward_Value;
                // The ads reward is created only when the row defines one, so rewardAds can be
                // null and callers must check it.
                if (array[i].Ads_Reward_Type != Chart.CostType.None)
                {
                    data.rewardAds = new CostItem.Data();
                    data.rewardAds.type = CostItem.Type.COST;
                    data.rewardAds.costType = array[i].Ads_Reward_Type;
                    data.rewardAds.amount = array[i].Ads_Reward_Value;
                }
                data.rewardPurchase = new CostItem.Data();
                data.rewardPurchase.type = CostItem.Type.COST;
                data.rewardPurchase.costType = array[i].Purchase_Reward_Type;
                data.rewardPurchase.amount = array[i].Purchase_Reward_Value;
                data.rewardPurchase2 = new CostItem.Data();
                data.rewardPurchase2.type = CostItem.Type.COST;
                data.rewardPurchase2.costType = array[i].Purchase_Reward_Type_2;
                data.rewardPurchase2.amount = array[i].Purchase_Reward_Value_2;
                // The per-type claim arrays are indexed by i, so they need at least
                // GetPassTableLength(type) entries.
                data.isRewardFree = passData.rewardDatas[type].free[i];
                data.isRewardAds = passData.rewardDatas[type].ads[i];
                data.isRewardPurchase = passData.rewardDatas[type].purchase[i];
                data.isRewardPurchase2 = passData.rewardDatas[type].purchase2[i];
                // Both purchase flags depend only on type and category, so every row of a category
                // gets the same values.
                data.isPurchase = IsPurchasedPass(data.type, data.category);
                data.isPurchase2 = IsPurchasedPass2(data.type, data.category);
                list.Add(data);
            }
        }
        return list;
    }

    public Chart.PassInfoTable GetPassInfoTable()
    {
        return (Chart.PassInfoTable)chartDatas["PassInfo"];
    }

    /// <summary>
    /// Uses the same Pass_Type filter as GetPassListData, so the count matches the range of idx
    /// values handed out there.
    /// </summary>
    public int GetPassTableLength(Chart.PassType type)
    {
        return ((Chart.PassTable)chartDatas["Pass"]).rows.Where(x => x.Pass_Type == type).ToArray().Length;
    }

    /// <summary>
    /// Ads count as removed in review mode, with the permanent removal flag set, or while a timed
    /// free removal still has time left.
    /// </summary>
    public bool IsRemoveAdvertise()
    {
        if (AppReviewMode.IsEnabled)
        {
            return true;
        }

        User.PeriodData periodData = (User.PeriodData)userDatas["PeriodicData"];
        if (periodData.IsRemoveAdvertise)
        {
            return true;
        }

        if (periodData.GetFreeAdvertiseRemainTime() > 0)
        {
            return true;
        }

        return false;
    }

    public bool IsPurchasedPass(Chart.PassType type, int category)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        return passData.IsPurchased(type, category);
    }

    public bool IsPurchasedPass2(Chart.PassType type, int category)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        return passData.IsPurchased2(type, category);
    }

    public void PurchasePass(Chart.PassType type, int category)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        passData.Purchase(type, category);
    }

    public void PurchasePass2(Chart.PassType type, int category)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        passData.Purchase2(type, category);
    }

    /// <summary>
    /// Takes the first CoinDrop event active on the current date and maps its Event_Id to a cost
    /// type, or None when no such event is running. Event missions are re-registered in both cases
    /// so they follow the new coin type.
    /// </summary>
    public void UpdateEventCoinType()
    {
        if (GetChart<Chart.EventInfoTable>("EventInfo").rows.Any(x => x.Type == Chart.EventType.CoinDrop && x.IsCurrentDate()))
        {
            eventCoinDropCostType = GetEventCostType(GetChart<Chart.EventInfoTable>("EventInfo").rows.FirstOrDefault(x => x.Type == Chart.EventType.CoinDrop && x.IsCurrentDate()).Event_Id);
        }
        else
        {
            eventCoinDropCostType = Chart.CostType.None;
        }
        MissionManager.Instance.RegistEventMissions();
    }

    /// <summary>
    /// Called with the seconds that have elapsed. It advances play and access time, resets daily
    /// state on a new UTC day, and refreshes missions and UI alerts.
    /// </summary>
    public void AddPlayTime(Int32 sec)
    {
        using var _ = PerfMarkers.PlayTime.Auto();
        if (userDatas.ContainsKey("PeriodicData"))
        {
            User.PeriodData periodData = (User.PeriodData)userDatas["PeriodicData"];
            // Total play time grows only in the Main scene, or when no scene manager exists yet.
            // Access time below grows in every scene.
            if (!CustomSceneManager.HasInstance || CustomSceneManager.Instance.CurrentScene == CustomSceneManager.Scene.Main)
            {
                periodData.PlayTime = periodData.PlayTime + sec;
            }
            // Everything in this block runs only when the UTC-day check reports a new day.
            if (periodData.CheckAndMarkUtcDay())
            {
                if (UIManager.HasInstance)
                {
                    UIManager.Instance.UpdateTimeEventObj();
                }

                // The daily counters are zeroed before this tick's seconds are added below, so the
                // new day starts with the current tick already counted.
                periodData.AccessTimeDay = 0;
                periodData.MonsterPassCountDay = 0;
                periodData.SetRecentAccess();
                periodData.StageMoveAdsCount = 0;
                // The coin, attendance and shop daily checks run only while a BattleManager
                // instance exists.
                if (BattleManager.HasInstance)
                {
                    GetTable<User.CoinData>("CoinData").CheckDailyCharge();
                    GetTable<User.AttendanceData>("AttendanceData").CheckDate();
                    GetTable<User.ShopData>("ShopData").CheckDate();
                }
                PopupManager.Instance.UpdatePopup<PopupNewAttendance>();
                PopupManager.Instance.UpdatePopup<PopupAttendance>();
                MarkEventBoundaryDirty();
            }
            // Runs on every tick, after the boundary may have been marked dirty above on a day
            // change.
            TickEventBoundary();
            periodData.AccessTime = periodData.AccessTime + sec;
            periodData.AccessTimeDay = periodData.AccessTimeDay + sec;
            if (BattleManager.HasInstance && BattleManager.Instance.type == BattleManager.Type.Normal)
            {
                // A stored value of 1 under this key turns the access-pass recommendation off; a
                // missing key or any other value leaves it on.
                if (!PlayerPrefs.HasKey("PASS_RECOMMEND_DONT_SHOW_ACCESS") || PlayerPrefs.GetInt("PASS_RECOMMEND_DONT_SHOW_ACCESS") != 1)
                {
                    // The popup is considered only while isShowPassAccess is false and today's
                    // access time has reached passMaxCountAccess. It uses the first shop id of the
                    // Access pass and opens only if that item was never bought and is flagged
                    // Recommend_Pass.
                    if (isShowPassAccess == false && periodData.AccessTimeDay >= passMaxCountAccess)
                    {
                        var shopId = GetChart<PassInfoTable>("PassInfo").rows.SingleOrDefault(x => x.Pass_Type == PassType.Access).ShopTable_Id.First();
                        var shopInfo = FindShopInfo(shopId);
                        if (GetTable<User.ShopData>("ShopData").GetBuyCount(shopInfo) == 0 && shopInfo.Recommend_Pass)
                        {
                            PopupManager.Instance.Open<PopupPassSale>(x =>
                            {
                                x.SetData(shopInfo);
                            });
                        }
                    }
                    isShowPassAccess = true;
                }
            }
            // Publishes today's access seconds to the playTime reactive value.
            playTime.Value = periodData.AccessTimeDay;
            // Wraps the mission update in Begin/EndBackgroundSaves; the finally block makes sure
            // End runs even if UpdateMissionCount throws.
            ContentLockManager.BeginBackgroundSaves();
            try
            {
                UpdateMissionCount(MissionType.PlayTime_Achievement, sec);
            }
            finally
            {
                ContentLockManager.EndBackgroundSaves();
            }
        }
        // The mission manager's timer and the UI alerts are updated even when PeriodicData is not
        // loaded.
        if (MissionManager.HasInstance)
        {
            MissionManager.Instance.playTime += sec;
        }
        if (UIManager.HasInstance)
        {
            UIManager.Instance.CheckEvent();
            UIManager.Instance.UpdateAlertPass();
            UIManager.Instance.UpdateAlertShop();
            UIManager.Instance.UpdateAlertSummon();
        }
    }

    public long GetPlayTimeDay()
    {
        return GetTable<User.PeriodData>("PeriodicData").AccessTimeDay;
    }

    /// <summary>
    /// Adds kills to both the total and the daily counter, may offer the monster pass, and passes
    /// the same count on to the reward buff experience.
    /// </summary>
    public void AddMonsterKill(Int32 count)
    {
        User.PeriodData periodData = (User.PeriodData)userDatas["PeriodicData"];
        periodData.MonsterPassCount += count;
        periodData.MonsterPassCountDay += count;

        // Works like the access-pass check in AddPlayTime, but uses the monster key, the daily
        // kill count, passMaxCountMonser and the Monster pass's first shop id.
        if (!PlayerPrefs.HasKey("PASS_RECOMMEND_DONT_SHOW_MONSTER") || PlayerPrefs.GetInt("PASS_RECOMMEND_DONT_SHOW_MONSTER") != 1)
        {
            if (isShowPassMonster == false && periodData.MonsterPassCountDay >= passMaxCountMonser)
            {
                var shopId = GetChart<PassInfoTable>("PassInfo").rows.SingleOrDefault(x => x.Pass_Type == PassType.Monster).ShopTable_Id.First();
                var shopInfo = FindShopInfo(shopId);
                if (GetTable<User.ShopData>("ShopData").GetBuyCount(shopInfo) == 0 && shopInfo.Recommend_Pass)
                {
                    PopupManager.Instance.Open<PopupPassSale>(x =>
                    {
                        x.SetData(shopInfo);
                    });
                }
            }
            isShowPassMonster = true;
        }

        // Publishes today's kill count to the monsterKill reactive value.
        monsterKill.Value = periodData.MonsterPassCountDay;
        ChargeRewardBuffExp(count);
        if (UIManager.HasInstance)
        {
            UIManager.Instance.UpdateAlertStageSelect();
        }
    }

    public long GetMonsterKillDay()
    {
        return GetTable<User.PeriodData>("PeriodicData").MonsterPassCountDay;
    }

    /// <summary>
    /// Returns the current counter for a mission type. How id is used depends on the case: a
    /// BattleManager.Type value for dungeons, an equipment or weapon id otherwise, with a default
    /// of 4. Mission types not listed return 0.
    /// </summary>
    public double GetPassMissionCount(Chart.MissionType missionType, int id = 4)
    {
        switch (missionType)
        {
            case Chart.MissionType.PlayTime_Achievement:
                return GetPlayTimeDay();
            case Chart.MissionType.Enemy_Kill_Count:
                return GetMonsterKillDay();
            case Chart.MissionType.Account_Level:
                return GetTable<User.PlayerData>("PlayerData").Level;
            case Chart.MissionType.Main_Stage_Open:
                return GetStageIdx(BattleManager.Type.Normal);
            case Chart.MissionType.StageMission_Clear:
                return GetStageMissionAllClearCount(id);
            case Chart.MissionType.Dungeon_Clear:
                // Reports the dungeon's stage index minus one.
                return GetStageIdx((BattleManager.Type)(id)) - 1;
            case Chart.MissionType.BattleScore_Achievement:
                return StatusManager.Instance.BattleScore.Value;
            case Chart.MissionType.Equipment_Level:
                return GetEquipmentData(GetEquipmentType(id), id).level;
            case Chart.MissionType.RewardBuff_Level:
                return GetRewardBuffList().Max(x => x.level);
            case Chart.MissionType.Equipment_Weapon_Level:
                // An id of 0 returns the highest level across all weapons instead of looking up a
                // single weapon.
                if (id == 0)
                {
                    return weaponList.Max(x => x.level);
                }
                return weaponList.SingleOrDefault(x => x.id == id).level;
            case Chart.MissionType.Dungeon_Any_Clear:
                User.StageData stageData = GetTable<User.StageData>("StageData");
                // Creates the dictionary on the stage data itself, so later reads find an empty
                // map and the sum below yields 0.
                if (stageData.DungeonClearCount == null)
                {
                    stageData.DungeonClearCount = new();
                }
                // An id of 0 or below, or a dungeon type with no entry, falls back to the total of
                // all dungeon clear counts.
                if (id > 0 && stageData.DungeonClearCount.ContainsKey((BattleManager.Type)(id)))
                {
                    return stageData.DungeonClearCount[(BattleManager.Type)(id)];
                }
                else
                {
                    return stageData.DungeonClearCount.Sum(x => x.Value);
                }
            case Chart.MissionType.Equipment_Weapon_Limit_Level:
                return GetEquipmentData(EquipmentList.Type.Weapon, id).limit;
            case Chart.MissionType.Equipment_Core_Limit_Level:
                return GetEquipmentData(EquipmentList.Type.Core, id).limit;
            case Chart.MissionType.Equipment_Core_Level:
                return GetEquipmentData(EquipmentList.Type.Core, id).level;
        }
        return 0;
    }

    /// <summary>
    /// The mission counts as cleared when the count from GetMissionCount, which is also given val,
    /// is at least val.
    /// </summary>
    public bool IsClearMission(Chart.MissionType missionType, int id, double val)
    {
        double count = GetMissionCount(missionType, id, val);
        return count >= val;
    }

    /// <summary>
    /// This and the next three methods mark a single pass reward slot claimed by its type-wide idx,
    /// one method per slot.
    /// </summary>
    public void RewardPassFree(Chart.PassType type, int idx)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        passData.RewardFree(type, idx);
    }

    public void RewardPassAds(Chart.PassType type, int idx)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        passData.RewardAds(type, idx);
    }

    public void RewardPassPurchase(Chart.PassType type, int idx)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        passData.RewardPurchase(type, idx);
    }

    public void RewardPassPurchase2(Chart.PassType type, int idx)
    {
        User.PassData passData = (User.PassData)userDatas["PassData"];
        passData.RewardPurchase2(type, idx);
    }

    /// <summary>
    /// Claims every unclaimed reward on completed steps of one pass category, marks each slot
    /// claimed as it is collected, then shows the combined rewards and logs them.
    /// </summary>
    public void ReceiveAllPass(Chart.PassType type, int category)
    {
        List<PassList.Data> passDatas = GetPassListData(type, category);
        List<CostItem.Data> rewardDatas = new List<CostItem.Data>();

        bool isPurchase = IsPurchasedPass(type, category);
        bool isPurchase2 = IsPurchasedPass2(type, category);
        // Ads rewards are bulk-claimed only for passes whose popup type is Reward3, and only while
        // ads are removed.
        bool isGroundItemAutoCollect = GetPassInfo(type, category).Popup_Type == PassPopupType.Reward3;

        User.PassData passData = (User.PassData)userDatas["PassData"];
        string logType = "";
        string logStage = "";
        bool isWatchingAds = false;
        for (int i = 0; i < passDatas.Count; i++)
        {
            if (passDatas[i].complete)
            {
                if (!passDatas[i].isRewardFree)
                {
                    rewardDatas.Add(passDatas[i].rewardFree);
                    passData.RewardFree(type, passDatas[i].idx);
                    // Each claim adds a code to logType (1 free, 2 ads, 3 purchase, 4 second
                    // purchase) and the step's idx to logStage at the same position.
                    logType = logType.AddParam("1");
                    logStage = logStage.AddParam(passDatas[i].idx.ToString());
                }
                if (isGroundItemAutoCollect && IsRemoveAdvertise())
                {
                    if (!passDatas[i].isRewardAds && passDatas[i].rewardAds != null)
                    {
                        rewardDatas.Add(passDatas[i].rewardAds);
                        passData.RewardAds(type, passDatas[i].idx);
                        logType = logType.AddParam("2");
                        logStage = logStage.AddParam(passDatas[i].idx.ToString());
                        if (!isWatchingAds)
                        {
                            isWatchingAds = true;
                        }
                    }
                }
                if (isPurchase)
                {
                    if (!passDatas[i].isRewardPurchase)
                    {
                        rewardDatas.Add(passDatas[i].rewardPurchase);
                        passData.RewardPurchase(type, passDatas[i].idx);
                        logType = logType.AddParam("3");
                        logStage = logStage.AddParam(passDatas[i].idx.ToString());
                    }
                }
                if (isPurchase2)
                {
                    if (!passDatas[i].isRewardPurchase2)
                    {
                        rewardDatas.Add(passDatas[i].rewardPurchase2);
                        passData.RewardPurchase2(type, passDatas[i].idx);
                        logType = logType.AddParam("4");
                        logStage = logStage.AddParam(passDatas[i].idx.ToString());
                    }
                }
            }
        }
        // The collected list is condensed by Summary, and the popup and log run only if anything
        // is left.
        rewardDatas = rewardDatas.Summary();
        if (rewardDatas.Count > 0)
        {
            PopupManager.Instance.Open<PopupReward>(x =>
            {
                x.SetData(rewardDatas);
            }, false);

            FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(rewardDatas);

            // The two log calls differ only in the skip_flag parameter, which is sent when at
            // least one ads reward was claimed without watching an ad.
            if (isWatchingAds)
            {
                Debug.Log("log_pass   " + logType);
                logType = logType.Summary();
                Debug.Log("log_pass   " + logType);
                Singleton<FirebaseManager>.Instance.Log("log_pass",
                    new FirebaseManager.LogParam("idx", type.ToString() + "_" + category.ToString()),
                    new FirebaseManager.LogParam("type", logType),
                    new FirebaseManager.LogParam("skip_flag", "1"),
                    new FirebaseManager.LogParam("stage", logStage),
                    new FirebaseManager.LogParam("reward_type", rewardLog.types),
                    new FirebaseManager.LogParam("before_quan", rewardLog.before),
                    new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                    new FirebaseManager.LogParam("after_quan", rewardLog.after));
            }
            else
            {
                Debug.Log("log_pass   " + logType);
                logType = logType.Summary();
                Debug.Log("log_pass   " + logType);
                Singleton<FirebaseManager>.Instance.Log("log_pass",
                    new FirebaseManager.LogParam("idx", type.ToString() + "_" + category.ToString()),
                    new FirebaseManager.LogParam("type", logType),
                    new FirebaseManager.LogParam("stage", logStage),
                    new FirebaseManager.LogParam("reward_type", rewardLog.types),
                    new FirebaseManager.LogParam("before_quan", rewardLog.before),
                    new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                    new FirebaseManager.LogParam("after_quan", rewardLog.after));
            }
        }
    }

    public Chart.ShopInfo[] GetShopDatas()
    {
        // Only shop rows that LaunchContentPolicy enables are returned.
        return ((Chart.ShopTable)chartDatas["Shop"]).rows.Where(x => LaunchContentPolicy.IsShopEnabled(x.ShopTable_ID)).ToArray();
    }

    public int GetShopBuyCount(Chart.ShopInfo info)
    {
        User.ShopData shopData = (User.ShopData)userDatas["ShopData"];
        return shopData.GetBuyCount(info);
    }

    /// <summary>
    /// Records the purchase first, then charges the rewards, shows them, and saves the shop data.
    /// </summary>
    public void PurchaseShopItem(Chart.ShopInfo info)
    {
        User.ShopData shopData = (User.ShopData)userDatas["ShopData"];
        shopData.AddBuyItem(info, 1);
        List<CostItem.Data> rewardDatas = info.GetRewardDatas();
        ChargeCost(rewardDatas);
        PopupManager.Instance.Open<PopupReward>(x =>
        {
            x.SetData(rewardDatas);
        }, false);

        shopData.SaveData(true, true);
    }

    /// <summary>
    /// Classifies each attendance row against the saved attendance count: equal is Current, a lower
    /// date is Fast (already passed) and a higher one is Future. For example, with count 3, dates 1
    /// and 2 are Fast, 3 is Current and 4 onward are Future. Only the Current row carries the
    /// claimed flags; the others keep their defaults.
    /// </summary>
    public List<AttendanceList.Data> GetAttendanceDatas()
    {
        Chart.AttendanceTable attendanceTable = (Chart.AttendanceTable)chartDatas["Attendance"];
        User.AttendanceData attendanceData = (User.AttendanceData)userDatas["AttendanceData"];
        List<AttendanceList.Data> list = new List<AttendanceList.Data>();
        attendanceData.CheckDate();
        for (int i = 0; i < attendanceTable.rows.Length; i++)
        {
            AttendanceList.Data data = new AttendanceList.Data();
            data.date = attendanceTable.rows[i].date;
            if (attendanceData.count == data.date)
            {
                data.dateType = AttendanceList.DateType.Current;
                data.isRewardFree = attendanceData.rewardFree;
                data.isRewardAds = attendanceData.rewardAds;
            }
            else if (attendanceData.count > data.date)
            {
                data.dateType = AttendanceList.DateType.Fast;
            }
            else
            {
                data.dateType = AttendanceList.DateType.Future;
            }
            data.rewardFree = new CostItem.Data();
            data.rewardFree.type = CostItem.Type.COST;
            data.rewardFree.costType = attendanceTable.rows[i].Reward_Type;
            data.rewardFree.amount = attendanceTable.rows[i].Reward_Value;
            data.rewardAds = new CostItem.Data();
            data.rewardAds.type = CostItem.Type.COST;
            data.rewardAds.costType = attendanceTable.rows[i].Reward_Ads_Type;
            data.rewardAds.amount = attendanceTable.rows[i].Reward_Ads_Value;
            list.Add(data);
        }
        return list;
    }

    /// <summary>
    /// The first claim of a day takes the free reward and stamps lastDate with today's UTC date.
    /// The next claim takes the ads reward, and any further call changes nothing.
    /// </summary>
    public void RewardAttendance()
    {
        User.AttendanceData attendanceData = (User.AttendanceData)userDatas["AttendanceData"];
        if (!attendanceData.rewardFree)
        {
            attendanceData.rewardFree = true;
            attendanceData.lastDate = ACManager.Instance.dateTimeUtc.ToDate();
            attendanceData.SaveData();
        }
        else if (!attendanceData.rewardAds)
        {
            attendanceData.rewardAds = true;
            attendanceData.SaveData();
        }
    }

    /// <summary>
    /// Same classification and reward building as GetAttendanceDatas, producing Data7 entries
    /// instead.
    /// </summary>
    public List<AttendanceList.Data7> GetAttendanceDatas7()
    {
        Chart.AttendanceTable attendanceTable = (Chart.AttendanceTable)chartDatas["Attendance"];
        User.AttendanceData attendanceData = (User.AttendanceData)userDatas["AttendanceData"];
        List<AttendanceList.Data7> list = new List<AttendanceList.Data7>();
        attendanceData.CheckDate();
        for (int i = 0; i < attendanceTable.rows.Length; i++)
        {
            AttendanceList.Data7 data = new AttendanceList.Data7();
            data.date = attendanceTable.rows[i].date;
            if (attendanceData.count == data.date)
            {
                data.dateType = AttendanceList.DateType.Current;
                data.isRewardFree = attendanceData.rewardFree;
                data.isRewardAds = attendanceData.rewardAds;
            }
            else if (attendanceData.count > data.date)
            {
                data.dateType = AttendanceList.DateType.Fast;
            }
            else
            {
                data.dateType = AttendanceList.DateType.Future;
            }
            data.rewardFree = new CostItem.Data();
            data.rewardFree.type = CostItem.Type.COST;
            data.rewardFree.costType = attendanceTable.rows[i].Reward_Type;
            data.rewardFree.amount = attendanceTable.rows[i].Reward_Value;
            data.rewardAds = new CostItem.Data();
            data.rewardAds.type = CostItem.Type.COST;
            data.rewardAds.costType = attendanceTable.rows[i].Reward_Ads_Type;
            data.rewardAds.amount = attendanceTable.rows[i].Reward_Ads_Value;
            list.Add(data);
        }
        return list;
    }

    public int[] GetAvatarIds()
    {
        // Avatar ids are returned once each, in the order they first appear in the chart.
        return ((Chart.AvatarTable)chartDatas["Avatar"]).rows.Select(x => x.AvatarTable_Id).Distinct().ToArray();
    }

    /// <summary>
    /// When the cache is filled, only locked entries (level 0) are re-checked: if saved data now
    /// holds a level or limit the entry is rebuilt, otherwise its unlock mission is tested. An
    /// empty cache is built from every avatar id and then sorted.
    /// </summary>
    public List<AvatarList.Data> GetAvatarDatas()
    {
        if (avatarList != null && avatarList.Count > 0)
        {
            User.AvatarData avatarData = GetTable<User.AvatarData>("AvatarData");
            for (int i = 0; i < avatarList.Count; i++)
            {
                var data = avatarList[i];
                if (data.level == 0)
                {
                    var idx = Array.IndexOf(avatarData.Ids, data.id);

                    // Skips ids that are missing from Ids, or whose index lies beyond the Levels
                    // or Limits arrays.
                    if (idx >= 0 && idx < avatarData.Levels.Length && idx < avatarData.Limits.Length)
                    {
                        if (avatarData.Levels[idx] != 0 || avatarData.Limits[idx] != 0)
                        {
                            avatarList[i] = UpdateAvatarData(data.id);
                        }
                        else
                        {
                            // The unlock condition comes from the first chart row of that avatar.
                            var info = data.infos[0];
                            if (IsClearMission(info.Avatar_Unlock_Mission, info.Avatar_Unlock_Mission_Id, info.Avatar_Unlock_MIssion_Value))
                            {
                                avatarData.Unlock(data.id);
                                // Level and limit are read back from what Unlock stored, rather
                                // than set to fixed values.
                                data.level = avatarData.Levels[idx];
                                data.limit = avatarData.Limits[idx];
                                Singleton<FirebaseManager>.Instance.Log("log_avatar_get",
                                    new FirebaseManager.LogParam("idx", data.id.ToString()));
                            }
                        }
                    }
                }
            }
            return avatarList;
        }

        int[] ids = GetAvatarIds();
        for (int i = 0; i < ids.Length; i++)
        {
            avatarList.Add(UpdateAvatarData(ids[i]));
        }
        // Sorts by the first chart row's Sort_Index; OrderBy is stable, so ties keep chart order.
        avatarList = avatarList.OrderBy(x => x.infos.First().Sort_Index).ToList();

        return avatarList;
    }

    public AvatarList.Data GetAvatarData(int id)
    {
        return avatarList.SingleOrDefault(x => x.id == id);
    }

    /// <summary>
    /// Builds a fresh entry from the chart and saved avatar data, unlocking the avatar if it is
    /// still locked and its mission is now cleared. The id must be in avatarData.Ids: Array.IndexOf
    /// returns -1 otherwise, and indexing Levels with it throws.
    /// </summary>
    public AvatarList.Data UpdateAvatarData(int id)
    {
        Chart.AvatarTable avatarTable = (Chart.AvatarTable)chartDatas["Avatar"];

        User.AvatarData avatarData = (User.AvatarData)userDatas["AvatarData"];
        AvatarList.Data data = new AvatarList.Data();
        data.id = id;
        data.idx = Array.IndexOf(avatarData.Ids, data.id);
        // Only the currently equipped avatar carries its equipment limit; every other entry gets
        // 0.
        data.equipmentLimit = (avatarData.EquipmentId == data.id) ? avatarData.EquipmentLimit : 0;
        data.level = avatarData.Levels[data.idx];
        data.limit = avatarData.Limits[data.idx];
        data.infos = avatarTable.rows.Where(x => x.AvatarTable_Id == data.id).ToArray();
        // A saved level and limit of both 0 means locked. Clearing the mission unlocks the avatar
        // at level 1 and limit 1.
        if (avatarData.Levels[data.idx] == 0 && avatarData.Limits[data.idx] == 0)
        {
            if (IsClearMission(data.infos[0].Avatar_Unlock_Mission, data.infos[0].Avatar_Unlock_Mission_Id, data.infos[0].Avatar_Unlock_MIssion_Value))
            {
                data.level = 1;
                data.limit = 1;
                avatarData.Unlock(data.id);
                Singleton<FirebaseManager>.Instance.Log("log_avatar_get",
                    new FirebaseManager.LogParam("idx", data.id.ToString()));
            }
            else
            {
                data.level = 0;
                data.limit = 0;
            }
        }
        else
        {
            data.level = avatarData.Levels[data.idx];
            data.limit = avatarData.Limits[data.idx];
        }
        return data;
    }

    /// <summary>
    /// An EquipmentId above 0 means an avatar is equipped; otherwise a marker entry with id -1 and
    /// equipmentLimit -1 is returned. Going through GetAvatarDatas first re-checks locked entries.
    /// </summary>
    public AvatarList.Data GetCurrentAvatarData()
    {
        if (GetTable<User.AvatarData>("AvatarData").EquipmentId > 0)
        {
            return GetAvatarDatas().SingleOrDefault(x => x.id == GetTable<User.AvatarData>("AvatarData").EquipmentId);
        }
        else
        {
            return new AvatarList.Data() { id = -1, equipmentLimit = -1 };
        }
    }

    /// <summary>
    /// Saves the choice to the avatar and player tables, then moves the cached equipped marker
    /// (equipmentLimit &gt; 0) from the old entry to the new one. Clearing comes first because
    /// SingleOrDefault expects at most one entry with the marker set.
    /// </summary>
    public void EquipAvatar(int id, int limit)
    {
        GetTable<User.AvatarData>("AvatarData").Equip(id, limit);
        GetTable<User.PlayerData>("PlayerData").SetAvatar(id, limit);
        if (avatarList.Exists(x => x.equipmentLimit > 0))
        {
            avatarList.SingleOrDefault(x => x.equipmentLimit > 0).equipmentLimit = 0;
        }
        avatarList.SingleOrDefault(x => x.id == id).equipmentLimit = limit;

        // Reports the equip to missions, passing the avatar id.
        UpdateMissionCount(MissionType.Equipment_Avatar_Equip, 1, id);
    }

    /// <summary>
    /// Clears the saved equipment and the cached equipped marker, if any entry has one.
    /// </summary>
    public void UnEquipAvatar()
    {
        GetTable<User.AvatarData>("AvatarData").UnEquip();
        if (avatarList.Exists(x => x.equipmentLimit > 0))
        {
            avatarList.SingleOrDefault(x => x.equipmentLimit > 0).equipmentLimit = 0;
        }
    }
}
