/*
 * Shows one stage mission's reward slot. SetData stores the data and fills the optional icon, time
 * and count fields. It then sets the star, check mark, icon material and reward highlight by
 * progress: None and Failed are dimmed, Complete is lit with the reward available, and Received is
 * lit with a check. ClickReceive claims a single Complete mission. It marks the mission received,
 * grants and logs the reward, opens the reward popup, and asks the stage select popup and the
 * stage mission UI to refresh.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class StageMissionReward : MonoBehaviour
{
    [SerializeField] private GameObject starDisable;
    [SerializeField] private GameObject starEnable;
    [SerializeField] private Image rewardIcon;
    [SerializeField] private Text timeText;
    [SerializeField] private Text countText;
    [SerializeField] private GameObject checkObj;
    [SerializeField] private CostItem rewardItem;

    [SerializeField] private Material disableMaterial;
    [SerializeField] private GameObject rewardEnable;

    /// <summary>
    /// Public so that StageMissionObj.ClickReceive can filter its slots by progress.
    /// </summary>
    public StageMissionList.Data data;

    public void SetData(StageMissionList.Data data)
    {
        this.data = data;

        // The icon sprite is loaded only when there is no CostItem; when rewardItem is set, its
        // SetData at the end draws the reward instead.
        if (rewardIcon != null && rewardItem == null)
        {
            rewardIcon.sprite = BundleManager.Load<Sprite>(data.reward.GetIconPath());
        }

        if (timeText != null)
        {
            timeText.text = Util.GetTimeString(data.time);
        }

        if (countText != null)
        {
            countText.text = data.count.ToString();
        }

        switch (data.progress)
        {
            case User.MissionProgressType.None:
            case User.MissionProgressType.Failed:

                if (starDisable != null)
                {
                    starDisable.SetActive(true);
                }

                if (starEnable != null)
                {
                    starEnable.SetActive(false);
                }

                // Unlike the optional fields, checkObj is set without a null check in every
                // progress case, so it must be assigned.
                checkObj.SetActive(false);

                if (rewardIcon != null)
                {
                    // The disable material greys out the icon; setting it to null in the other
                    // states returns the Image to its default UI material.
                    rewardIcon.material = disableMaterial;
                }

                if (rewardEnable != null)
                {
                    rewardEnable.SetActive(false);
                }

                break;
            case User.MissionProgressType.Complete:

                if (starDisable != null)
                {
                    starDisable.SetActive(false);
                }

                if (starEnable != null)
                {
                    starEnable.SetActive(true);
                }

                checkObj.SetActive(false);

                if (rewardIcon != null)
                {
                    rewardIcon.material = null;
                }

                if (rewardEnable != null)
                {
                    rewardEnable.SetActive(true);
                }
                break;
            case User.MissionProgressType.Received:

                if (starDisable != null)
                {
                    starDisable.SetActive(false);
                }

                if (starEnable != null)
                {
                    starEnable.SetActive(true);
                }

                checkObj.SetActive(true);

                if (rewardIcon != null)
                {
                    rewardIcon.material = null;
                }

                if (rewardEnable != null)
                {
                    rewardEnable.SetActive(false);
                }

                break;
        }

        if (rewardItem != null)
        {
            rewardItem.SetData(data.reward);
        }
    }

    public void ClickReceive()
    {
        // Only a Complete mission can be claimed; null data means SetData has not run yet.
        if (data == null || data.progress != User.MissionProgressType.Complete)
        {
            return;
        }

        // Copied into locals before the claim call, and the popup and log use these values.
        var reward = data.reward;
        var stageId = data.stage.ToString();
        var idx = data.idx.ToString();

        Singleton<DataManager>.Instance.ReceiveStageMission(data.stage, data.idx);

        // Its result supplies the reward types and the before, reward and after quantities sent in
        // the log below.
        var fbRewardLog = Util.GrantRewardWithLog(new System.Collections.Generic.List<CostItem.Data>{reward}, null);

        Singleton<PopupManager>.Instance.Open<PopupReward>(x =>
                {
                    x.SetData(reward);
                });

        Singleton<PopupManager>.Instance.UpdatePopup<PopupStageSelect>();
        Singleton<FirebaseManager>.Instance.Log("log_map_master", new FirebaseManager.LogParam("idx", stageId), new FirebaseManager.LogParam("grade", idx), new FirebaseManager.LogParam("reward_type", fbRewardLog.types), new FirebaseManager.LogParam("before_quan", fbRewardLog.before), new FirebaseManager.LogParam("reward_quan", fbRewardLog.amount), new FirebaseManager.LogParam("after_quan", fbRewardLog.after));
        // Refreshes the stage mission UI after the claim; the argument is passed as true.
        Singleton<UIManager>.Instance.UpdateStageMission(true);
    }
}
