/*
 * Shows one stage mission row and claims its reward. SetData formats the step title and goal text.
 * It enables the reward button only in the Complete state and toggles the check mark for Received
 * and the fail mark for Failed. ClickReward flags the mission as received, then grants the reward
 * through Util.GrantRewardWithLog, opens a reward popup and refreshes the stage select popup.
 * Finally it logs the quantities that the grant call returned.
 */
using UnityEngine;
using UnityEngine.UI;
using Firebase.Functions;
using System.Collections.Generic;

public class StageMissionListItem : ListItem<StageMissionList.Data>
{
    [SerializeField] private Text titleText;
    [SerializeField] private Text descText;
    [SerializeField] private CostItem rewardItem;
    [SerializeField] private GameObject rewardCheckObj;
    [SerializeField] private ButtonUtil rewardButton;
    [SerializeField] private GameObject failObj;
    [SerializeField] private Text buttonText;



    public override void SetData(StageMissionList.Data data)
    {
        base.SetData(data);
        titleText.text = string.Format(TextManager.Get("Stage/StageMission/Desc/Step"), data.idx);
        // Format arguments: {0} is the required count and {1} the time.
        descText.text = string.Format(TextManager.Get("Stage/StageMission/Desc/Step/Mission"), data.count, data.time);
        rewardItem.SetData(data.reward);

        if(data.progress == User.MissionProgressType.Complete)
        {
            rewardButton.Enable();
        }
        else
        {
            rewardButton.Disable();
        }
        rewardCheckObj.SetActive(data.progress == User.MissionProgressType.Received);
        // The completed label appears only after Received; every other state shows the
        // receive-reward label.
        buttonText.text = (data.progress == User.MissionProgressType.Received ? TextManager.Get("Stage/StageMission/Btn/Complete") : TextManager.Get("Stage/StageMission/Btn/Recevie_Reward"));
        failObj.SetActive(data.progress == User.MissionProgressType.Failed);
    }

    public void ClickReward()
    {
        // Only a Complete mission can be claimed, so clicks while in progress, failed or already
        // received do nothing.
        if (data == null || data.progress != User.MissionProgressType.Complete)
            return;

        
        // The mission is flagged as received before the reward is granted and the popup opened.
        DataManager.Instance.ReceiveStageMission(data.stage, data.idx);
        
        var rewardData = data.reward;

        // Copied into locals for the log; the mission step idx is logged under the key grade.
        var stage = data.stage;
        var grade = data.idx;
        // Returns the types, before, amount and after strings that the log below sends.
        var logResult = Util.GrantRewardWithLog(new List<CostItem.Data> { rewardData }, null);
        
        PopupManager.Instance.Open<PopupReward>((x) => {
            x.SetData(rewardData);
        });
        PopupManager.Instance.UpdatePopup<PopupStageSelect>();
        FirebaseManager.Instance.Log("log_map_master", new FirebaseManager.LogParam("idx", stage.ToString()),                  // 스테이지
                                                       new FirebaseManager.LogParam("grade", grade.ToString()),                   // 미션
                                                       new FirebaseManager.LogParam("reward_type", logResult.types),                 // 보상 type
                                                       new FirebaseManager.LogParam("before_quan", logResult.before),                // 보상 받기 전 quan
                                                       new FirebaseManager.LogParam("reward_quan", logResult.amount),                  // 보상 quan
                                                       new FirebaseManager.LogParam("after_quan", logResult.after));                 // 보상 후 quan
    }
}
