/*
 * Renders one mission row and handles its three buttons. SetData fills the description, a progress
 * gauge and a "current / target" text, previews the reward, then shows exactly one of the go
 * button, free-reward button, ad-reward button or completed mark, chosen from progress, mission
 * category and the two claim flags. ClickGo hands the mission type and id to MissionManager.
 * ClickReward and ClickRewardAds recheck the conditions the display used, grant through
 * DataManager, open PopupReward and log a "log_mission" Firebase event. They then refresh the
 * mission popup so that SetData runs again with the new flags.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;

public class MissionListItem : ListItem<MissionList.Data>
{
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private Image gaugeImage;
    [SerializeField]
    private Text progressText;
    [SerializeField]
    private CostItem rewardItem;
    [SerializeField] private GameObject rewardItemCheckObj;
    [SerializeField]
    private ButtonUtil rewardButton;
    [SerializeField]
    private ButtonUtil goButton;
    [SerializeField]
    private ButtonUtil rewardAdsButton;
    [SerializeField]
    private GameObject completeObj;

    public override void SetData(MissionList.Data data)
    {
        base.SetData(data);

        nameText.text = TextManager.Get(data.info.Mission_Desc);
        // Image.fillAmount is clamped to 0..1, so a repeat mission at 25 of 10 shows a full bar
        // while the text reads "25 / 10".
        gaugeImage.fillAmount =  (float)data.current / (float)data.info.Mission_Value;
        progressText.text = data.current.ToString()+ " / " + data.info.Mission_Value.ToString();
        
        // 무료 || 광고
        CostItem.Data reward = new CostItem.Data();
        reward.type = CostItem.Type.COST;
        // A nonzero free reward type is previewed first; otherwise the row previews the ad
        // reward's type and value.
        if(data.info.Reward_Type != 0)
        {
            reward.costType = data.info.Reward_Type;
            reward.amount = data.info.Reward_Value;
        }
        else
        {
            reward.costType = data.info.Reward_Ads_Type;
            reward.amount = data.info.Reward_Ads_Value;
        }
        if(data.info.Category == Chart.MissionCategory.Repeat)
        {
            // Repeat missions can bank several completions: current 25 with target 10 gives n = 2,
            // so the preview shows twice Reward_Value. At n of 0 or 1 the amount set above stays.
            int n = Mathf.FloorToInt((float)data.current / (float)data.info.Mission_Value);
            if(n > 1)
            {
                reward.amount = data.info.Reward_Value * n;
            }
        }
        rewardItem.SetData(reward);

        // Target reached; what shows next depends on which rewards were already claimed.
        if(data.current >= data.info.Mission_Value)
        {
            // Only non-repeat missions ever count as claimed here, so a repeat mission always
            // falls to the else branch and can be claimed again.
            if(data.receive && data.info.Category != Chart.MissionCategory.Repeat)
            {//수령 && 횟수
                // The free part is claimed and the ad reward is either taken or absent, so the row
                // is finished.
                if(data.receiveAds || data.info.Reward_Ads_Type == Chart.CostType.None)
                {//광고 OR 무료
                    completeObj.SetActive(true);
                    rewardButton.gameObject.SetActive(false);
                    rewardAdsButton.gameObject.SetActive(false);
                    goButton.gameObject.SetActive(false);

                    rewardItemCheckObj.SetActive(true);
                }
                else
                {
                        // The free part is claimed but the ad bonus is still open, so the preview
                        // switches to the ad reward and only the ad button shows.
                        reward.costType = data.info.Reward_Ads_Type;
                        reward.amount = data.info.Reward_Ads_Value;
                        rewardItem.SetData(reward);

                    completeObj.SetActive(false);
                    rewardButton.gameObject.SetActive(false);
                    rewardAdsButton.gameObject.SetActive(true);
                    goButton.gameObject.SetActive(false);

                    rewardItemCheckObj.SetActive(false);
                }
            }
            else
            {//미수령 || 횟수
                // With no free reward the ad reward is the only claim, so the ad button shows
                // until receiveAds is set.
                if(data.info.Reward_Type == Chart.CostType.None)
                {
                    if(data.receiveAds == false)
                    {//광고
                        completeObj.SetActive(false);
                        rewardButton.gameObject.SetActive(false);
                        rewardAdsButton.gameObject.SetActive(true);
                        goButton.gameObject.SetActive(false);

                        rewardItemCheckObj.SetActive(false);
                    }
                    else
                    {
                        completeObj.SetActive(true);
                        rewardButton.gameObject.SetActive(false);
                        rewardAdsButton.gameObject.SetActive(false);
                        goButton.gameObject.SetActive(false);

                        rewardItemCheckObj.SetActive(true);
                    }
                }
                else
                {
                    // A free reward is waiting; the ad bonus is offered only after it is claimed,
                    // through the branch above.
                    completeObj.SetActive(false);
                    rewardButton.gameObject.SetActive(true);
                    rewardAdsButton.gameObject.SetActive(false);
                    goButton.gameObject.SetActive(false);

                    rewardItemCheckObj.SetActive(false);
                }
               
            }
        }
        else
        {
            // Below target, only the go button shows.
            completeObj.SetActive(false);
            rewardButton.gameObject.SetActive(false);
            rewardAdsButton.gameObject.SetActive(false);
            goButton.gameObject.SetActive(true);

            rewardItemCheckObj.SetActive(false);
        }
    }
    /// <summary>
    /// Routes the player to where the mission is progressed; Mission_Clear missions have no
    /// destination and are ignored.
    /// </summary>
    public void ClickGo()
    {
        if (data.info.Mission_Type == Chart.MissionType.Mission_Clear)
            return;

        Singleton<MissionManager>.Instance.GoMission(data.info.Mission_Type, data.info.Mission_Id);
    }
    public void ClickReward()
    {
        // These guards repeat the display rules, so a stale or repeated tap does nothing.
        if (data == null) return;
        if (data.current < data.info.Mission_Value) return;

        if (data.info.Category != Chart.MissionCategory.Repeat)
        {
            // Non-repeat missions can be claimed once; repeat missions skip this check.
            if (data.receive) return;
        }
        int n = 1;
        if (data.info.Category == Chart.MissionCategory.Repeat)
        {
            // Claims every full completion at once: current 25 with target 10 gives n = 2 and
            // passes 20 to ReceiveMissionRepeat along with the mission id.
            n = Mathf.FloorToInt((float)data.current / (float)data.info.Mission_Value);
            Singleton<DataManager>.Instance.ReceiveMissionRepeat(data.id, data.info.Mission_Value * n);
        }
        else
            Singleton<DataManager>.Instance.ReceiveMission(data.id);

        // The granted amount is scaled by n as well, so the popup and the log match what was
        // received.
        CostItem.Data rewardData = new CostItem.Data();
        rewardData.type = CostItem.Type.COST;
        rewardData.costType = data.info.Reward_Type;
        rewardData.amount = data.info.Reward_Value * n;

        Singleton<PopupManager>.Instance.Open<PopupReward>((x) => {
            x.SetData(rewardData);
        });

        FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { rewardData });
        Singleton<FirebaseManager>.Instance.Log("log_mission", new FirebaseManager.LogParam("type", data.info.Category.ToString()),
            new FirebaseManager.LogParam("idx", data.info.MissionTable_Id.ToString()),
            new FirebaseManager.LogParam("count", n.ToString()),
            new FirebaseManager.LogParam("reward_type", rewardLog.types),
            new FirebaseManager.LogParam("before_quan", rewardLog.before),
            new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
            new FirebaseManager.LogParam("after_quan", rewardLog.after));
        

        // Refreshing the popup rebinds this row with the updated flags; the current-mission and
        // guide displays are refreshed afterwards.
        Singleton<PopupManager>.Instance.UpdatePopup<PopupMission>();
        Singleton<MissionManager>.Instance.UpdateCurrentMission();
        Singleton<UIManager>.Instance.UpdateGuideMission();
    }
    public void ClickRewardAds()
    {
        if (data == null) return;
        if (data.receiveAds) return;
        if (data.current < data.info.Mission_Value) return;

        // Values are copied before the ad starts because the callback runs later, when this row's
        // data may have been rebound to another mission.
        int missionId = data.id;
        Chart.MissionCategory category = data.info.Category;
        int missionTableId = data.info.MissionTable_Id;
        var rewardData = new CostItem.Data { type = CostItem.Type.COST, costType = data.info.Reward_Ads_Type, amount = data.info.Reward_Ads_Value };

        Singleton<ADManager>.Instance.ShowReward((x) => {
            if (x)
            {
                // The record is looked up fresh by id and rechecked, so an ad that finishes after
                // the state changed grants nothing. SingleOrDefault throws if two records share
                // the id.
                MissionList.Data missionData = Singleton<DataManager>.Instance.GetMissionListDatas().SingleOrDefault(item => item.id == missionId);
                if (missionData == null) return;
                if (missionData.receiveAds) return;
                if (missionData.current < missionData.info.Mission_Value) return;
                Singleton<DataManager>.Instance.ReceiveMissionAds(missionId);
                // A successful ad claim also advances the ad-watch mission count by 1.
                Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Ads_Watch_Count, 1, 3);
                Singleton<PopupManager>.Instance.Open<PopupReward>((popup) => {
                    popup.SetData(rewardData);
                });

                FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { rewardData });
                // Same event as a free claim, with count fixed at 1 and an added skip_flag: "1"
                // when IsRemoveAdvertise is true, otherwise "2".
                Singleton<FirebaseManager>.Instance.Log("log_mission", 
                    new FirebaseManager.LogParam("type", category.ToString()),
                    new FirebaseManager.LogParam("idx", missionTableId.ToString()),
                    new FirebaseManager.LogParam("count", "1"),
                    new FirebaseManager.LogParam("reward_type", rewardLog.types),
                    new FirebaseManager.LogParam("before_quan", rewardLog.before),
                    new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                    new FirebaseManager.LogParam("after_quan", rewardLog.after),
                    new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"));

                Singleton<PopupManager>.Instance.UpdatePopup<PopupMission>();
            }
        });
    }
}
