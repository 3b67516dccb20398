/*
 * Confirms an offline-reward claim. SetData takes the reward list and duration, builds a bonus
 * copy scaled by the ad bonus percent, fills both lists and the text, and switches between the ad
 * and ad-removed layouts. ClickReward grants the plain list. ClickBonusReward shows a rewarded ad
 * and grants the bonus list only in a successful callback. Both paths go through Reward, which
 * updates missions, shows PopupReward, calls GetOfflineReward, logs and runs a backend
 * transaction. SetData must run before either click.
 */
using System.Collections.Generic;
using System.Linq;
using static Chart;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using static Util;

public class PopupOfflineRewardCheck : Popup
{
    [SerializeField] CostList defaultRewardList;
    [SerializeField] CostList bonusRewardList;
    [SerializeField] Text offlineDurationText;

    [SerializeField] Text currentStage;

    List<CostItem.Data> rewardDatas;
    CostItem.Data[] bonusRewardDatas;
    int offlineDurationSeconds;
    /// <summary>
    /// Whole minutes, rounded down. For example, 150 s gives 2.
    /// </summary>
    int offlineDurationMin;

    [SerializeField] GameObject removeAdvertiseObj;
    [SerializeField] GameObject noRemoveAdvertiseObj;

    public void SetData(List<CostItem.Data> rewardDatas, int offlineDurationSeconds)
    {
        this.rewardDatas = rewardDatas;
        this.offlineDurationSeconds = offlineDurationSeconds;

        offlineDurationMin = Mathf.FloorToInt(offlineDurationSeconds / 60f);

        // Parallel to rewardDatas: entry i is the boosted copy of rewardDatas[i].
        bonusRewardDatas = new CostItem.Data[this.rewardDatas.Count];

        // Converts a percent into a multiplier. For example, a constant of 50 gives 1.5, so an
        // amount of 200 shows as 300.
        float advertise_Bonus_Percentage = 1f + (float)DataManager.Instance.GetConstValue("OfflineRward_Ads_Bonus_Percent") * 0.01f;

        for (int i = 0; i < bonusRewardDatas.Length; i++)
        {
            // New Data objects are created, so scaling leaves the amounts in the default list
            // untouched.
            bonusRewardDatas[i] = new CostItem.Data();
            bonusRewardDatas[i].type = this.rewardDatas[i].type;
            bonusRewardDatas[i].costType = this.rewardDatas[i].costType;
            bonusRewardDatas[i].amount = this.rewardDatas[i].amount * advertise_Bonus_Percentage;
        }

        defaultRewardList.UpdateList(this.rewardDatas);
        bonusRewardList.UpdateList(this.bonusRewardDatas);

        offlineDurationText.text = GetTimeString(offlineDurationSeconds);

        StageInfo currentStage = DataManager.Instance.GetStageData(BattleManager.Type.Normal, DataManager.Instance.GetStageIdx(BattleManager.Type.Normal));

        this.currentStage.text = string.Format(TextManager.Get("OfflineReward/Desc/Current_Stage/Number"), currentStage.Chapter_Info, currentStage.Idx);

        if (DataManager.Instance.IsRemoveAdvertise())
        {
            removeAdvertiseObj.SetActive(true);
            noRemoveAdvertiseObj.SetActive(false);
        }
        else
        {
            removeAdvertiseObj.SetActive(false);
            noRemoveAdvertiseObj.SetActive(true);
        }
    }

    public void ClickReward()
    {
        Reward(this.rewardDatas, false);

        Close();
    }

    void Reward(List<CostItem.Data> rewards, bool isAdvertise)
    {
        // Counts one claim and the whole minutes claimed. For example, 150 s adds 2 to the time
        // mission.
        DataManager.Instance.UpdateMissionCount(MissionType.OfflineReward_Obtain_Count, 1, isAdvertise ? 2 : 1);
        DataManager.Instance.UpdateMissionCount(MissionType.OfflineReward_Obtain_Time, offlineDurationMin, isAdvertise ? 2 : 1);

        PopupManager.Instance.Open<PopupReward>(x => x.SetData(rewards));

        // Takes the duration in seconds, not the displayed list. The list is used for the popup
        // and the log.
        DataManager.Instance.GetOfflineReward(offlineDurationSeconds);

        FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(rewards);

        User.PeriodData periodData = DataManager.Instance.GetTable<User.PeriodData>("PeriodicData");

        // Both branches log the same parameters. The ad path adds skip_flag: "1" when ads are
        // removed, "2" otherwise.
        if (isAdvertise)
            FirebaseManager.Instance.Log("log_offline",
                new FirebaseManager.LogParam("stage", periodData.OfflineLevel.ToString()),
                new FirebaseManager.LogParam("count", offlineDurationMin.ToString()),
                new FirebaseManager.LogParam("grade", DataManager.Instance.GetStageIdx(BattleManager.Type.Normal).ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after),
                new FirebaseManager.LogParam("skip_flag", DataManager.Instance.IsRemoveAdvertise() ? "1" : "2"));
        else
            FirebaseManager.Instance.Log("log_offline",
                new FirebaseManager.LogParam("stage", periodData.OfflineLevel.ToString()),
                new FirebaseManager.LogParam("count", offlineDurationMin.ToString()),
                new FirebaseManager.LogParam("grade", DataManager.Instance.GetStageIdx(BattleManager.Type.Normal).ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after));

        UIManager.Instance.UpdateAlertOfflineReward();

        BackendManager.Instance.TransactionTable(async: false);
    }

    public void ClickBonusReward()
    {
        // Nothing is granted when the callback reports failure. Close runs as soon as ShowReward
        // returns, whether or not the callback has run yet, and Reward then uses the fields
        // SetData stored.
        ADManager.Instance.ShowReward((x) =>
        {
            if (x)
            {
                // A successful ad also advances the ad-watch mission before the bonus is granted.
                DataManager.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count, 1, 5);

                Reward(bonusRewardDatas.ToList(), true);
            }            
        });

        Close();
    }
}
