/*
 * Draws one event mission row and handles its two buttons. SetData fills the category and name
 * text from the event's text keys, clamps and shows the progress, lists the rewards, and picks
 * which of the go, claim or completed controls is visible, with a lock over pass missions the
 * player has not bought. ClickReward checks that the event is still running, finds the mission's
 * claim flag in the user's event table by its id, marks and saves that flag, then shows the reward
 * popup, logs the claim and refreshes the event popup. ClickGo sends the player to where the
 * mission is done.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static Chart;
using System;

public class EventMissionListItem : ListItem<EventMissionList.Data>
{
    [SerializeField] private Text categoryText;
    [SerializeField] private Text missionNameText;
    [SerializeField] private Text progressText;
    [SerializeField] private Image progressBar;
    [SerializeField] private CostList rewardList;
    [SerializeField] private GameObject goButton;
    [SerializeField] private GameObject rewardButton;
    [SerializeField] private GameObject completeObj;
    [SerializeField] private GameObject purchaseLockObj;
    [SerializeField] private EventTextSetter eventTextSetter;
    [SerializeField] private EventTextSetter[] buttonTextSetters;

    public override void SetData(EventMissionList.Data data)
    {
        base.SetData(data);
        // The text setters get the mission's event id so they resolve text for that event.
        eventTextSetter.eventId = data.info.Event_Id;
        if (buttonTextSetters != null)
        {
            foreach (var setter in buttonTextSetters)
            {
                if (setter != null) setter.eventId = data.info.Event_Id;
            }
        }
        // Only the three listed categories set categoryText; any other category leaves the
        // previous text in place.
        switch (data.info.Category)
        {
            case MissionCategory.Daily:
                categoryText.text = TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Category/Daily");
                break;
            case MissionCategory.Weekly:
                categoryText.text = TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Category/Weekly");
                break;
            case MissionCategory.Repeat:
                categoryText.text = TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Category/Repeat");
                break;
        }
        missionNameText.text = TextManager.Get(data.info.Mission_Desc);
        // Clamps the stored progress itself, so a count of 12 against a goal of 10 is kept as 10
        // and shows 10 / 10 with a full bar.
        if (data.count > data.info.Mission_Value)
            data.count = data.info.Mission_Value;
        progressText.text = data.count.ToString() + " / " + data.info.Mission_Value.ToString();
        progressBar.fillAmount = (float)data.count / (float)data.info.Mission_Value;

        List<CostItem.Data> datas = new List<CostItem.Data>();
        // Reward_Type and Reward_Value are parallel arrays read at the same index, so Reward_Value
        // must be at least as long as Reward_Type.
        for (int i = 0; i < data.info.Reward_Type.Length; i++)
        {
            CostItem.Data d = new CostItem.Data();
            d.type = CostItem.Type.COST;
            d.costType = data.info.Reward_Type[i];
            d.amount = data.info.Reward_Value[i];
            datas.Add(d);
        }
        rewardList.UpdateList(datas);
        // A claimed mission shows only the completed mark, a reached goal shows the claim button,
        // and anything else shows the go button.
        if (data.isReceive)
        {
            goButton.SetActive(false);
            rewardButton.SetActive(false);
            completeObj.SetActive(true);
        }
        else if (data.count >= data.info.Mission_Value)
        {
            rewardButton.SetActive(true);
            goButton.SetActive(false);
            completeObj.SetActive(false);
        }
        else
        {
            rewardButton.SetActive(false);
            goButton.SetActive(true);
            completeObj.SetActive(false);
        }
        // The lock covers pass-type missions while the event's season pass is not purchased;
        // ClickReward applies the same gate.
        purchaseLockObj.SetActive(data.info.EventMission_Type == Chart.EventMissionType.Pass && !(Singleton<DataManager>.Instance.IsSeasonPassEventPurchased(data.info.Event_Id)));
    }

    public void ClickReward()
    {
        if (!Singleton<DataManager>.Instance.IsEventDate(data.info.Event_Id, Chart.EventType.Mission))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        User.EventData eventData = Singleton<DataManager>.Instance.GetTable<User.EventData>(Singleton<DataManager>.Instance.GetEventTableName(data.info.Event_Id));
        // The claim flag sits at the mission's position in MissionIds and is read from the
        // parallel MissionReceives array; a missing id or a shorter array ends the click without
        // any message.
        int localIdx = eventData.MissionIds == null ? -1 : Array.IndexOf(eventData.MissionIds, data.id);
        if (localIdx < 0 || eventData.MissionReceives == null || localIdx >= eventData.MissionReceives.Length) return;

        if (data.info.EventMission_Type == Chart.EventMissionType.Pass && !Singleton<DataManager>.Instance.IsSeasonPassEventPurchased(data.info.Event_Id)) return;

        // Checks the saved flag rather than data.isReceive, so a mission already claimed in the
        // user table is not claimed again.
        if (!eventData.MissionReceives[localIdx] && data.count >= data.info.Mission_Value)
        {
            List<CostItem.Data> rewardDatas = new List<CostItem.Data>();
            for (int i = 0; i < data.info.Reward_Type.Length; i++)
            {
                CostItem.Data d = new CostItem.Data();
                d.type = CostItem.Type.COST;
                d.costType = data.info.Reward_Type[i];
                d.amount = data.info.Reward_Value[i];
                rewardDatas.Add(d);
            }

            // The claim flag is set and saved before the popup opens and the log is sent.
            eventData.MissionReceives[localIdx] = true;
            eventData.SaveData(false, true);
            Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(rewardDatas));
            FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(rewardDatas);
            // Logged as a mission event whose type is SeasonPass_ followed by the category,
            // together with the reward amounts before and after the claim.
            Singleton<FirebaseManager>.Instance.Log("log_mission",
                new FirebaseManager.LogParam("type", "SeasonPass_" + data.info.Category.ToString()),
                new FirebaseManager.LogParam("idx", data.info.EventMissionTable_Id.ToString()),
                new FirebaseManager.LogParam("count", data.count.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after)
            );
            // Keeps the row data in step with the saved flag so a redraw shows the mission as
            // completed.
            data.isReceive = true;
            Singleton<PopupManager>.Instance.UpdatePopup<PopupEvent>();
        }
    }

    public void ClickGo()
    {
        if (!Singleton<DataManager>.Instance.IsEventDate(data.info.Event_Id, Chart.EventType.Mission))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Event/" + Singleton<DataManager>.Instance.GetEventName(data.info.Event_Id) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        // Navigation is chosen by the mission's type and id.
        Singleton<MissionManager>.Instance.GoMission(data.info.Mission_Type, data.info.Mission_Id);
    }
}
