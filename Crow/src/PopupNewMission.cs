/*
 * Runs a multi-day mission event popup with three parts: a strip of days, the missions for the
 * selected day, and a bonus track whose tiers unlock as claimed missions add up. Init registers
 * the click handlers for all three lists once and starts on the user's unlocked day count,
 * NewMissionDateCount. Open restarts a one-second countdown coroutine and calls UpdatePopup, which
 * rebuilds every list from DataManager. Each claim path sets a receive flag in the
 * User.MissionData table, opens PopupReward, logs to Firebase and then calls UpdatePopup, so the
 * lists, the alerts and the receive-all button always reflect the new flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class PopupNewMission : Popup
{
    [Header("Bonus")]
    [SerializeField] Image bonusProgressImage = null;
    [SerializeField] NewMissionBonusList bonusList = null;
    [SerializeField] Text bonusProgressText = null;
    [SerializeField] Text bonusRemainDateText = null;

    [Header("Date")]
    [SerializeField] NewMissionDateList dateList = null;

    [Header("Mission")]
    [SerializeField] NewMissionList missionList = null;

    [Header("bottom")]
    [SerializeField] ButtonUtil buttonReceiveAll = null;


    /// <summary>
    /// The day whose missions are listed. It starts at NewMissionDateCount and later changes only
    /// through ClickDate, which accepts unlocked days only.
    /// </summary>
    private int currentDate;
    private int lastFocusDate;

    private Tweener focusTweener;

    /// <summary>
    /// Copy of NewMissionDateCount that UpdatePopup keeps in sync; only missions on days up to this
    /// value count toward bonus progress.
    /// </summary>
    private int currentOpenDate;
    /// <summary>
    /// Kept so that Open can stop an earlier countdown before it starts a new one.
    /// </summary>
    private Coroutine remainTimeCoroutine;

    protected override void Init()
    {
        // Guard so the list handlers are registered only once, even if Init runs again.
        if(this.init)
        {
            return;
        }

        base.Init();

        bonusList.SetEvent((NewMissionBonusList.Data x) =>
        {
            var missions = DataManager.Instance.GetNewMissionListDatas();
            {
                var userData = DataManager.Instance.GetTable<User.MissionData>("MissionData");
                // This count is read fresh from the table's NewMissionDateCount rather than from
                // currentOpenDate, and only missions that are both finished and already claimed
                // count toward a tier.
                var completeCount = missions.Where(a => a.current >= a.info.Mission_Value && a.receive && a.info.Date <= userData.NewMissionDateCount).Count();

                // A tier pays out only once, and only when enough missions are claimed; for
                // example, with Target_Value 5 and 4 claimed, the click does nothing.
                if(!x.isReceive && completeCount >= x.info.Target_Value)
                {
                    var rewardDatas = new List<CostItem.Data>();
                    // A RANDOM_BOX tier rolls GetRandomBox Bonus_Reward_Value times. If any roll
                    // returns null, the handler returns before any reward is shown or any receipt
                    // is stored, and the earlier rolls are dropped.
                    if(x.info.Bonus_Product_Type == CostItem.Type.RANDOM_BOX)
                    {
                        for(int i = 0; i < x.info.Bonus_Reward_Value; ++i)
                        {
                            var random = DataManager.Instance.GetRandomBox(x.info.Bonus_Reward_Id);
                            if(random == null)
                            {
                                return;
                            }

                            rewardDatas.Add(random);
                        }
                    }
                    else
                    {
                        rewardDatas.Add(new CostItem.Data(x.info));
                    }

                    PopupManager.Instance.Open<PopupReward>((c) =>
                    {
                        c.SetData(rewardDatas);
                    });

                    // Receipts live in parallel arrays: the position of x.id in NewMissionBonusIds
                    // selects the slot in NewMissionBonusReceives.
                    userData.NewMissionBonusReceives[Array.IndexOf(userData.NewMissionBonusIds, x.id)] = true;
                    userData.SaveData();

                    var log = Util.GetFBRewardLog(rewardDatas);
                    FirebaseManager.Instance.Log("log_mission",
                        new FirebaseManager.LogParam("type", "NewMissionBonus"),
                        new FirebaseManager.LogParam("idx", x.id.ToString()),
                        new FirebaseManager.LogParam("count", "1"),
                        new FirebaseManager.LogParam("reward_type", log.types),
                        new FirebaseManager.LogParam("before_quan", log.before),
                        new FirebaseManager.LogParam("reward_quan", log.amount),
                        new FirebaseManager.LogParam("after_quan", log.after)
                    );

                    UpdatePopup();
                }
            }
        });

        // Day clicks go through ClickDate so that locked days are rejected in one place.
        dateList.SetEvent((NewMissionDateList.Data x) =>
        {
            ClickDate(x.date);
        });

        missionList.SetEvent((NewMissionList.Data x) =>
        {
            // An unfinished mission sends the player to where progress is made, a finished but
            // unclaimed one is claimed, and a claimed one does nothing.
            if(x.current < x.info.Mission_Value)
            {
                MissionManager.Instance.GoMission(x.info.Mission_Type, x.info.Mission_Id);

                return;
            }
            else if(!x.receive)
            {
                var userData = DataManager.Instance.GetTable<User.MissionData>("MissionData");

                var reward = new CostItem.Data(x.info);

                // Same parallel-array lookup, using NewMissionIds and NewMissionReceives. The flag
                // is saved before the reward popup opens.
                userData.NewMissionReceives[Array.IndexOf(userData.NewMissionIds, x.id)] = true;
                userData.SaveData();

                PopupManager.Instance.Open<PopupReward>((a) =>
                {
                    a.SetData(reward);
                });

                var log = Util.GetFBRewardLog(new List<CostItem.Data>
                {
                    reward
                });

                FirebaseManager.Instance.Log("log_mission",
                    new FirebaseManager.LogParam("type", "NewMission"),
                    new FirebaseManager.LogParam("idx", x.id.ToString()),
                    new FirebaseManager.LogParam("count", "1"),
                    new FirebaseManager.LogParam("slot", x.info.Date.ToString()),
                    new FirebaseManager.LogParam("reward_type", log.types),
                    new FirebaseManager.LogParam("before_quan", log.before),
                    new FirebaseManager.LogParam("reward_quan", log.amount),
                    new FirebaseManager.LogParam("after_quan", log.after)
                );

                UpdatePopup();
            }
        });

        currentDate = DataManager.Instance.GetTable<User.MissionData>("MissionData").NewMissionDateCount;
        currentOpenDate = currentDate;
        lastFocusDate = currentDate;

        UpdateDateList();
        // Focus takes a zero-based index, so a day count of 3 focuses entry 2.
        dateList.Focus(currentDate - 1);
    }

    public void ClickDate(int date)
    {
        // SingleOrDefault yields null for an unknown day, which is then ignored; it throws if two
        // entries share the same day.
        var dateData = dateList.GetDatas().SingleOrDefault(x => x.date == date);
        if(dateData != null)
        {
            if(dateData.isLock)
            {
                PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Event/NewMission/Date_Lock"));
                return;
            }

            this.currentDate = date;
            UpdatePopup();
        }
    }

    /// <summary>
    /// Builds one entry per day from 1 up to the largest Date in the mission data; Max throws on an
    /// empty sequence. For example, with maxDate 7 and NewMissionDateCount 3, days 1–3 are open and
    /// days 4–7 are locked.
    /// </summary>
    private void UpdateDateList()
    {
        var datas = DataManager.Instance.GetNewMissionListDatas();
        var maxDate = datas.Select(x => x.info.Date).Max();

        var userData = DataManager.Instance.GetTable<User.MissionData>("MissionData");

        var dateList = new List<NewMissionDateList.Data>();
        for(int i = 1; i <= maxDate; ++i)
        {
            var date = new NewMissionDateList.Data();

            date.date = i;
            date.isLock = i > userData.NewMissionDateCount;
            // The alert marks an open day that has at least one finished but unclaimed mission.
            date.alert = (!date.isLock && datas.Exists(x => x.info.Date == i && x.current >= x.info.Mission_Value && !x.receive));
            dateList.Add(date);
        }

        // The local variable hides the field of the same name, so the field is reached through
        // this.
        this.dateList.UpdateList(dateList);
    }

    public override void Open()
    {
        // 팝업 열때마다 새로 리스트 만들어야함
        base.Open();

        // Stopping the old routine keeps a single countdown running when the popup is reopened.
        if(remainTimeCoroutine != null)
        {
            StopCoroutine(remainTimeCoroutine);
        }
        remainTimeCoroutine = StartCoroutine(CheckRemainTime());

        UpdatePopup();
    }

    public override void OpenComplete()
    {
        base.OpenComplete();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        if(UIManager.HasInstance)
        {
            UIManager.Instance.CheckEvent();
        }

#region Mission List
        var datas = DataManager.Instance.GetNewMissionListDatas();
        // Unclaimed missions sort first because false orders before true. Among those, claimable
        // ones come first, then higher progress; for example, 3/5 (0.6) is listed before 1/5
        // (0.2).
        var missions = datas.Where(x => x.info.Date == currentDate).OrderBy(x => x.receive).ThenByDescending(x => x.current >= x.info.Mission_Value && !x.receive)
                                     .ThenByDescending(x => (double)x.current / x.info.Mission_Value).ToArray();

        missionList.UpdateList(missions);
#endregion

        var maxDate = datas.Select(x => x.info.Date).Max();
        // Picks up a day unlock that happened while the popup was open.
        if(currentOpenDate != DataManager.Instance.GetTable<User.MissionData>("MissionData").NewMissionDateCount)
        {
            currentOpenDate = DataManager.Instance.GetTable<User.MissionData>("MissionData").NewMissionDateCount;
        }

        UpdateDateList();

#region Bonus List
        var bonusDatas = DataManager.Instance.GetNewMissionBonusListDatas();
        bonusList.UpdateList(bonusDatas);

        var completeCount = datas.Where(x => x.current >= x.info.Mission_Value && x.receive && x.info.Date <= currentOpenDate).Count();
        // The bar's maximum is the largest Target_Value, so it fills only at the last tier; for
        // example, 6 claimed against a maximum of 10 gives a fillAmount of 0.6.
        var completeMax = bonusDatas.Select(x => x.info.Target_Value).Max();

        bonusProgressImage.fillAmount = (float)completeCount / completeMax;

        var builder = new StringBuilder();
        builder.AppendFormat(TextManager.Get("Event/NewMission/Complete_Count"), completeCount, completeMax);
        bonusProgressText.text = builder.ToString();

        //bonusRemainDateText
        var ConstValue_NewMission_Progress_Period = (int)DataManager.Instance.GetConstValue("NewMission_Progress_Period");
        // The event ends NewMission_Progress_Period days after NewMissionStartDate. The remaining
        // seconds until then, measured from ACManager's UTC time, are formatted for display.
        var bonusEndTime = DataManager.Instance.GetTable<User.MissionData>("MissionData").NewMissionStartDate.ToDateTime().AddDays(ConstValue_NewMission_Progress_Period);
        bonusRemainDateText.text = Util.GetTimeDaySecString((int)(bonusEndTime - ACManager.Instance.dateTimeUtc).TotalSeconds);
#endregion

        // The receive-all button is enabled only when the selected day has at least one claimable
        // mission.
        if(datas.Exists(x => x.info.Date == currentDate && !x.receive && x.current >= x.info.Mission_Value))
        {
            buttonReceiveAll.Enable();
        }
        else
        {
            buttonReceiveAll.Disable();
        }
    }

    /// <summary>
    /// Claims every claimable mission of the selected day in one pass. idx, count and slot build up
    /// one AddParam entry per mission, so a single Firebase log entry covers all of them.
    /// </summary>
    public void ClickReceiveAll()
    {
        var missions = DataManager.Instance.GetNewMissionListDatas().Where(x => x.info.Date == currentDate && !x.receive && x.current >= x.info.Mission_Value).ToArray();
        
        var userData = DataManager.Instance.GetTable<User.MissionData>("MissionData");
        var rewards = new List<CostItem.Data>();

        var idx = "";
        var count = "";
        var slot = "";
        for(int i = 0; i < missions.Length; ++i)
        {
            userData.NewMissionReceives[Array.IndexOf(userData.NewMissionIds, missions[i].id)] = true;
            
            var reward = new CostItem.Data(missions[i].info);
            rewards.Add(reward);

            idx = idx.AddParam(missions[i].id.ToString());
            count = count.AddParam("1");
            slot = slot.AddParam(currentDate.ToString());
        }

        // Adds the number of missions claimed here to the NewMission_Clear_Count mission for
        // currentDate.
        DataManager.Instance.UpdateMissionCount(Chart.MissionType.NewMission_Clear_Count, (double)missions.Length, currentDate, true);

        PopupManager.Instance.Open<PopupReward>((x) =>
        {
            x.SetData(rewards);
        });

        var log = Util.GetFBRewardLog(rewards);
        FirebaseManager.Instance.Log("log_mission",
            new FirebaseManager.LogParam("type", "NewMission"),
            new FirebaseManager.LogParam("idx", idx),
            new FirebaseManager.LogParam("count", count),
            new FirebaseManager.LogParam("slot", slot),
            new FirebaseManager.LogParam("reward_type", log.types),
            new FirebaseManager.LogParam("before_quan", log.before),
            new FirebaseManager.LogParam("reward_quan", log.amount),
            new FirebaseManager.LogParam("after_quan", log.after)
        );

        UpdatePopup();
    }

    /// <summary>
    /// Runs while the GameObject is active. Every second it refreshes the countdown text and closes
    /// the popup once the end time has passed. The first refresh comes only after one second, so
    /// UpdatePopup sets the initial text.
    /// </summary>
    private IEnumerator CheckRemainTime()
    {
        while(gameObject.activeSelf)
        {
            yield return Yielders.Get(1f);

            var ConstValue_NewMission_Progress_Period = (int)DataManager.Instance.GetConstValue("NewMission_Progress_Period");
            var bonusEndTime = DataManager.Instance.GetTable<User.MissionData>("MissionData").NewMissionStartDate.ToDateTime().AddDays(ConstValue_NewMission_Progress_Period);
            bonusRemainDateText.text = Util.GetTimeDaySecString((int)(bonusEndTime - ACManager.Instance.dateTimeUtc).TotalSeconds);
            
            if(bonusEndTime.ToTick() < ACManager.Instance.dateTimeUtc.ToTick())
            {
                this.Close();
            }
        }
    }
}
