/*
 * Drives the mission popup, which has three tabs: 1 for daily, 2 for weekly and 3 for repeat
 * missions. Open picks the starting tab from the contents-lock chart on first use. UpdatePopup
 * then filters and sorts the mission data for the current tab, fills the matching list, restarts a
 * reset countdown for the daily and weekly tabs, and refreshes the receive-all button and tab
 * alert badges. ClickReceiveAll claims every finished reward of the current tab, grants the
 * rewards, shows a reward popup, logs the claim to Firebase and refreshes the other
 * mission-related UI.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupMission : Popup
{
    [SerializeField] private TabButtonParent tab;

    [SerializeField] private GameObject dailyAlertAds;
    [SerializeField] private GameObject dailyAlert;
    [SerializeField] private GameObject weeklyAlertAds;
    [SerializeField] private GameObject weeklyAlert;
    [SerializeField] private GameObject repeatAlert;

    [SerializeField] private Text titleText;

    [Header("Reset (daily & repeat)")] 
    [SerializeField] private GameObject resetObj;
    [SerializeField] private GameObject remainTimeObj;
    [SerializeField] private Text remainTimeText;
    [SerializeField] private MissionListItem resetAllClearItem;
    [SerializeField] private MissionList resetList;

    [Header("Repeat")] 
    [SerializeField] private GameObject repeatObj;
    [SerializeField] private MissionList repeatList;
    
    /// <summary>
    /// Tab index used by every method here: 1 daily, 2 weekly, 3 repeat. Any other value leaves the
    /// title and countdown untouched and falls into the repeat branch of UpdatePopup.
    /// </summary>
    private int currentTab;
    /// <summary>
    /// Makes the tab handler registration and the default-tab choice in Open run only once per
    /// popup instance.
    /// </summary>
    private bool initDefault = false;

    /// <summary>
    /// Handle of the running countdown, kept so UpdatePopup can stop it before starting a new one.
    /// </summary>
    private Coroutine remainCoroutine;


    // Start is called before the first frame update
    void Start()
    {
    }

    public void ClickTab(int idx)
    {
        tab.Click(idx);
    }

    public override void Open()
    {
        if (initDefault == false)
        {
            initDefault = true;
            // Each tab click stores the new index and rebuilds the popup contents.
            tab.SetClickEvent((x) =>
            {
                    currentTab = x;
                    UpdatePopup();
            });
            // Expects exactly one Mission row with Default set. SingleOrDefault throws if several
            // rows match.
            var info = Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock")
                .rows.Where(x => x.Category == Chart.ContentsCategory.Mission).SingleOrDefault(x => x.Default);

            switch (info.Sub_Category)
            {
                case ContentsSubCategory.Daily:
                    currentTab = 1;
                    break;
                case ContentsSubCategory.Weekly:
                    currentTab = 2;
                    break;
                case ContentsSubCategory.Repect:
                    currentTab = 3;
                    break;
            }

            // Selects the default tab visually. UpdatePopup below is still called directly, so the
            // contents are built even if this click raises no event.
            tab.Click(currentTab);
        }
        base.Open();
        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // Stopping first keeps a single countdown alive. Without this, switching between daily and
        // weekly would leave two coroutines writing the same text.
        if (remainCoroutine != null) StopCoroutine(remainCoroutine);
        
        switch (currentTab)
        {
            case 1:
                titleText.text = TextManager.Get("Mission/Title/Daily");
                remainTimeObj.SetActive(true);
                remainCoroutine = StartCoroutine(CheckRemainTime());
                break;
            case 2:
                titleText.text = TextManager.Get("Mission/Title/Weekly");
                remainTimeObj.SetActive(true);
                remainCoroutine = StartCoroutine(CheckRemainTime());
                break;
            case 3:
                titleText.text = TextManager.Get("Mission/Title/Repect");
                // The repeat tab has no reset time, so its countdown is hidden and no coroutine is
                // started.
                remainTimeObj.SetActive(false);
                break;
        }

        List<MissionList.Data> datas = Singleton<DataManager>.Instance.GetMissionListDatas();

        if (currentTab == 1 || currentTab == 2)
        {
            resetObj.SetActive(true);
            repeatObj.SetActive(false);
            
            // The && bindings group each tab with its own category, so tab 1 keeps only Daily rows
            // and tab 2 only Weekly rows.
            var currentDatas = datas.Where(x => currentTab == 1 && x.info.Category == Chart.MissionCategory.Daily ||
                                                  currentTab == 2 && x.info.Category == Chart.MissionCategory.Weekly).ToList();
            // Sort order: rows whose reward is already claimed go last (false sorts before true).
            // A row counts as claimed by receiveAds when it has an ad reward, and by receive
            // otherwise. Among the rest, finished-but-unclaimed rows come first, then rows with
            // higher progress ratio.
            currentDatas = currentDatas.OrderBy(x => (x.info.Reward_Ads_Type == CostType.None && x.receive) || 
                                                     (x.info.Reward_Ads_Type != CostType.None && x.receiveAds))
                .ThenByDescending(x => x.current >= x.info.Mission_Value && !x.receive)
                .ThenByDescending(x => x.current / x.info.Mission_Value).ToList();
            // The all-clear mission is taken out of the list and shown in its own dedicated item
            // above the list.
            var missionAllClear = currentDatas.SingleOrDefault(x => x.info.Mission_Type == MissionType.Mission_Clear);
            currentDatas.Remove(missionAllClear);
            resetList.UpdateList(currentDatas);
            resetAllClearItem.SetData(missionAllClear);
        }
        else
        {
            resetObj.SetActive(false);
            repeatObj.SetActive(true);
            
                var currentDatas = datas.Where(x => x.info.Category == Chart.MissionCategory.Repeat).ToList();
                // Repeat missions are sorted only by progress ratio, highest first, with no
                // claimed/unclaimed grouping.
                currentDatas = currentDatas.OrderByDescending(x => x.current / x.info.Mission_Value).ToList();
                repeatList.UpdateList(currentDatas);
        }

        UpdateReceiveButton();
        
        dailyAlert.SetActive(Singleton<AlertManager>.Instance.IsMissionRewardDailyAlert());
        // An ad-reward badge is only shown when the normal reward badge for the same tab is off,
        // so at most one badge appears per tab.
        dailyAlertAds.SetActive(!dailyAlert.activeSelf && Singleton<AlertManager>.Instance.IsMissionRewardDailyAdvertiseAlert());
        weeklyAlert.SetActive(Singleton<AlertManager>.Instance.IsMissionRewardWeeklyAlert());
        weeklyAlertAds.SetActive(!weeklyAlert.activeSelf && Singleton<AlertManager>.Instance.IsMissionRewardWeeklyAdvertiseAlert());
        repeatAlert.SetActive(Singleton<AlertManager>.Instance.IsMissionRewardRepeatAlert());
    }

    /// <summary>
    /// Counts down to the next daily or weekly reset while the popup stays active. The remaining
    /// time is read once, then reduced by Time.deltaTime each frame, and the text is redrawn only
    /// when the rounded-up second changes.
    /// </summary>
    private IEnumerator CheckRemainTime()
    {
        float remainTime = currentTab == 2 ? Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextWeekUtc() : Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc();

        // Starts at int.MinValue so the first computed second always differs and the text is
        // written on the first pass.
        int shownSeconds = int.MinValue;

        // The loop ends on its own once the popup object is deactivated.
        while (gameObject.activeSelf)
        {
            yield return Yielders.EndOfFrame;
            
            remainTime -= Time.deltaTime;

            var seconds = Mathf.CeilToInt(remainTime);

            if (seconds != shownSeconds)
            {
                shownSeconds = seconds;
                // At 24 hours or more a day-based format is used. For example, 90000.4 s rounds up
                // to 90001 and gets the day format, while 3599.2 s rounds to 3600 and gets the
                // hour format.
                remainTimeText.text = remainTime >= 24 * 60 * 60
                    ? Util.GetTimeDayString(seconds)
                    : Util.GetTimeHourString(seconds);
            }
        }
    }

    [SerializeField] private ButtonUtil receiveAllButton;

    /// <summary>
    /// Enables the receive-all button when at least one finished mission in the current tab still
    /// has a claimable reward. It uses the same filter as ClickReceiveAll, so the two must be kept
    /// in step.
    /// </summary>
    private void UpdateReceiveButton()
    {
        List<MissionList.Data> datas = Singleton<DataManager>.Instance.GetMissionListDatas();
        
        Chart.MissionCategory category = Chart.MissionCategory.None;

        switch (currentTab)
        {
            case 1:
                category = Chart.MissionCategory.Daily;
                break;
            case 2:
                category = Chart.MissionCategory.Weekly;
                break;
            case 3:
                category = Chart.MissionCategory.Repeat;
                break;
        }

        List<MissionList.Data> currentDatas = new List<MissionList.Data>();

        // Without remove-ads only the normal reward counts as claimable. Ad rewards are left for
        // the per-item ad flow.
        if (!Singleton<DataManager>.Instance.IsRemoveAdvertise())
        {
            currentDatas = datas.Where(x => x.info.Category == category &&
                                            x.current >= x.info.Mission_Value &&
                                            x.info.Reward_Type != CostType.None && !x.receive).ToList();
        }
        else
        {
            // With remove-ads, an unclaimed ad reward also makes a finished mission claimable,
            // even when its normal reward is already taken.
            currentDatas = datas.Where(x => x.info.Category == category &&
                                            x.current >= x.info.Mission_Value &&
                                            ((x.info.Reward_Type != CostType.None && !x.receive)
                                          || (x.info.Reward_Ads_Type != CostType.None && !x.receiveAds)
                                            )
            ).ToList();
        }

            
        if (currentDatas.Count > 0)
        {
            receiveAllButton.Enable();
        }
        else
        {
            receiveAllButton.Disable();
        }
    }

    /// <summary>
    /// Claims all rewards that UpdateReceiveButton considers claimable, collects them into
    /// rewardDatas, and builds comma-style parameter strings of mission ids and counts for logging.
    /// The rewards are granted only after the loop, in one call.
    /// </summary>
    public void ClickReceiveAll()
    {
        List<MissionList.Data> datas = Singleton<DataManager>.Instance.GetMissionListDatas();
        
        Chart.MissionCategory category = Chart.MissionCategory.None;

        switch (currentTab)
        {
            case 1:
                category = Chart.MissionCategory.Daily;
                break;
            case 2:
                category = Chart.MissionCategory.Weekly;
                break;
            case 3:
                category = Chart.MissionCategory.Repeat;
                break;
        }

        List<MissionList.Data> currentDatas = new List<MissionList.Data>();

        if (!Singleton<DataManager>.Instance.IsRemoveAdvertise())
        {
            currentDatas = datas.Where(x => x.info.Category == category &&
                                            x.current >= x.info.Mission_Value &&
                                            x.info.Reward_Type != CostType.None && !x.receive).ToList();
        }
        else
        {
            currentDatas = datas.Where(x => x.info.Category == category &&
                                            x.current >= x.info.Mission_Value &&
                                            ((x.info.Reward_Type != CostType.None && !x.receive)
                                             || (x.info.Reward_Ads_Type != CostType.None && !x.receiveAds)
                                            )
            ).ToList();
        }

        List<CostItem.Data> rewardDatas = new List<CostItem.Data>();

        var params1 = "";
        var params2 = "";
        bool isAds = false;
        
        for (int i = 0; i < currentDatas.Count; i++)
        {
            // Non-repeat missions are always claimed once.
            int repeatCount = 1;
            if (category == MissionCategory.Repeat)
            {
                // Repeat missions pay once per full completion. For example, current 7 with
                // Mission_Value 3 gives repeatCount 2, reports 6 as the amount consumed, and
                // grants twice Reward_Value.
                repeatCount = Mathf.FloorToInt((float)currentDatas[i].current / (float)currentDatas[i].info.Mission_Value);
                Singleton<DataManager>.Instance.ReceiveMissionRepeat(currentDatas[i].id,
                    repeatCount * currentDatas[i].info.Mission_Value);
                params1 = ExtensionMethods.AddParam(params1, currentDatas[i].info.MissionTable_Id.ToString());
                params2 = ExtensionMethods.AddParam(params2, repeatCount.ToString());
                rewardDatas.Add(new CostItem.Data()
                {
                    type = CostItem.Type.COST,
                    costType = currentDatas[i].info.Reward_Type,
                    amount = currentDatas[i].info.Reward_Value * repeatCount
                });
            }
            else
            {
                // The normal reward is claimed only if it is still unclaimed, because the filter
                // may have admitted this row solely for its pending ad reward.
                if (!currentDatas[i].receive && currentDatas[i].info.Reward_Type != CostType.None)
                {
                    Singleton<DataManager>.Instance.ReceiveMission(currentDatas[i].id);
                    params1 = ExtensionMethods.AddParam(params1, currentDatas[i].info.MissionTable_Id.ToString());
                    params2 = ExtensionMethods.AddParam(params2, repeatCount.ToString());
                    rewardDatas.Add(new CostItem.Data()
                    {
                        type = CostItem.Type.COST,
                        costType = currentDatas[i].info.Reward_Type, 
                        amount = currentDatas[i].info.Reward_Value * repeatCount
                    });
                }
                // With remove-ads, the ad reward is granted directly without watching an ad. A
                // mission claiming both rewards therefore adds two entries to the id and count
                // parameters.
                if (Singleton<DataManager>.Instance.IsRemoveAdvertise() && !currentDatas[i].receiveAds && currentDatas[i].info.Reward_Ads_Type != CostType.None)
                {
                    Singleton<DataManager>.Instance.ReceiveMissionAds(currentDatas[i].id);
                    params1 = ExtensionMethods.AddParam(params1, currentDatas[i].info.MissionTable_Id.ToString());
                    params2 = ExtensionMethods.AddParam(params2, repeatCount.ToString());
                    rewardDatas.Add(new CostItem.Data()
                    {
                        type = CostItem.Type.COST,
                        costType = currentDatas[i].info.Reward_Ads_Type,
                        amount = currentDatas[i].info.Reward_Ads_Value * repeatCount
                    });
                    // If any ad reward was claimed, the whole batch is logged with skip_flag set.
                    isAds = true;
                }
            }
        }
        
        // Grants the collected rewards and returns before, granted and after amounts for the log
        // entry.
        FirebaseManager.RewardLog reward = Util.GrantRewardWithLog(rewardDatas);
        
        // Refreshes this popup after the claims, so the lists and button reflect the new receive
        // flags.
        Singleton<PopupManager>.Instance.UpdatePopup<PopupMission>();
        Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(rewardDatas));
        Debug.Log("receive all type : " + (Chart.MissionCategory)currentTab);

        if(isAds)
        {
            Singleton<FirebaseManager>.Instance.Log("log_mission", new[]
            {
                new FirebaseManager.LogParam("type", ((MissionCategory)currentTab).ToString()),
                new FirebaseManager.LogParam("idx", params1),
                new FirebaseManager.LogParam("count", params2),
                new FirebaseManager.LogParam("reward_type", reward.types),
                new FirebaseManager.LogParam("before_quan", reward.before),
                new FirebaseManager.LogParam("reward_quan", reward.amount),
                new FirebaseManager.LogParam("after_quan", reward.after),
                new FirebaseManager.LogParam("skip_flag", "1"),
            });
        }
        else
        {
            Singleton<FirebaseManager>.Instance.Log("log_mission", new[]
            {
                new FirebaseManager.LogParam("type", ((MissionCategory)currentTab).ToString()),
                new FirebaseManager.LogParam("idx", params1),
                new FirebaseManager.LogParam("count", params2),
                new FirebaseManager.LogParam("reward_type", reward.types),
                new FirebaseManager.LogParam("before_quan", reward.before),
                new FirebaseManager.LogParam("reward_quan", reward.amount),
                new FirebaseManager.LogParam("after_quan", reward.after),
            });
        }

        Singleton<UIManager>.Instance.UpdateAlertMission();
        Singleton<BackendManager>.Instance.TransactionTable(false);
        Singleton<MissionManager>.Instance.UpdateCurrentMission();
        Singleton<UIManager>.Instance.UpdateGuideMission();
    }
}
