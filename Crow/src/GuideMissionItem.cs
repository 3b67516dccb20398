/*
 * Drives a collapsible mission panel. It shows the active guide mission when DataManager has one,
 * and otherwise the current regular mission from MissionManager. guideData and missionData record
 * which kind is on screen, and each display call clears the other. ClickMission uses that record.
 * A finished guide advances to the next guide and an unfinished one navigates to it. A finished
 * regular mission pays out directly or after a rewarded ad and then refreshes the mission UI; an
 * unfinished one navigates to its goal. Updates do nothing until DataManager exists and has its
 * MissionData table.
 */
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class GuideMissionItem : MonoBehaviour
{
    [SerializeField] private Animation ani;
    [SerializeField] private string openClip;
    [SerializeField] private string closeClip;
    [SerializeField] private GameObject blingObj;
    [SerializeField] private GameObject guideMissionObj;

    [SerializeField] private CostItem rewardItem;
    [SerializeField] private Text descText;
    [SerializeField] private Image progressBar;
    [SerializeField] private Text progressText;
    private bool isOpen = true;
    private MissionList.Data missionData;
    private DataManager.GuideMissionData guideData;

    private void Awake()
    {
        UpdateData();
    }

    /// <summary>
    /// Taps are ignored while an animation plays. The opposite clip is chosen from isOpen before
    /// isOpen is flipped, and the display is refreshed once the wait finishes.
    /// </summary>
    public void ClickToggle()
    {
        if (ani.isPlaying)
        {
            return;
        }
        ani.Play(isOpen ? closeClip : openClip);
        isOpen = !isOpen;

        StartCoroutine(CheckAniComplete());
    }

    IEnumerator CheckAniComplete()
    {
        // The wait uses the Animation component's default clip length, not a length looked up from
        // the clip name just played.
        yield return Yielders.Get(ani.clip.length);

        UpdateData();
    }

    public void UpdateData()
    {
        if (!HasMissionTable())
        {
            return;
        }

        // A guide mission takes priority. Clearing missionData here means that when guides run
        // out, the next refresh first asks MissionManager to recompute the current mission.
        DataManager.GuideMissionData guide = Singleton<DataManager>.Instance.GetGuideMission();
        if (guide != null)
        {
            missionData = null;
            UpdateData(guide);
            return;
        }

        // The current mission is only recomputed when nothing regular is shown yet; otherwise
        // whatever GetCurrentMission already holds is displayed.
        if (missionData == null)
        {
            Singleton<MissionManager>.Instance.UpdateCurrentMission();
        }
        UpdateData(Singleton<MissionManager>.Instance.GetCurrentMission());
    }

    static bool HasMissionTable()
    {
        return Singleton<DataManager>.HasInstance &&
               Singleton<DataManager>.Instance.HasUserData("MissionData");
    }

    public void UpdateData(MissionList.Data data)
    {
        if (!HasMissionTable())
        {
            return;
        }

        // While a guide is shown, a regular mission can only replace it after DataManager stops
        // returning a guide. Until then the call only refreshes guideData and returns.
        if (guideData != null)
        {
            guideData = Singleton<DataManager>.Instance.GetGuideMission();
            if (guideData != null)
            {
                return;
            }
        }

        // A null mission hides the whole panel.
        if (data == null)
        {
            gameObject.SetActive(false);
            return;
        }

        guideData = null;
        missionData = data;
        gameObject.SetActive(true);

        // The panel shows the normal reward, or the ad reward when Reward_Type is None. Both are
        // shown as cost rewards.
        CostItem.Data reward = new CostItem.Data();
        if (data.info.Reward_Type != Chart.CostType.None)
        {
            reward.type = CostItem.Type.COST;
            reward.costType = data.info.Reward_Type;
            reward.amount = data.info.Reward_Value;
        }
        else
        {
            reward.type = CostItem.Type.COST;
            reward.costType = data.info.Reward_Ads_Type;
            reward.amount = data.info.Reward_Ads_Value;
        }
        rewardItem.SetData(reward);
        StringBuilder sb = new StringBuilder();
        sb.Append(data.info.Category.ToString());
        sb.Append(".");
        sb.Append(TextManager.Get(data.info.Mission_Desc));
        descText.text = sb.ToString();
        // For example, current 3 of Mission_Value 10 fills 0.3 of the bar and prints "3 / 10".
        progressBar.fillAmount = (float)data.current / (float)data.info.Mission_Value;
        sb.Clear();
        sb.Append(data.current.ToCurrencyString());
        sb.Append(" / ");
        sb.Append(data.info.Mission_Value.ToCurrencyString());
        progressText.text = sb.ToString();

        // The highlight shows once progress reaches the target, which is the same test
        // ClickMission uses to pay out.
        blingObj.SetActive(data.current >= data.info.Mission_Value);
    }

    public void UpdateData(DataManager.GuideMissionData data)
    {
        if (data == null)
        {
            return;
        }

        missionData = null;
        guideData = data;
        gameObject.SetActive(true);

        CostItem.Data rewardData = new CostItem.Data();
        // A guide reward with no cost type is a stat identified by Reward_Stat.
        rewardData.type = data.info.Reward_Type == Chart.CostType.None ? CostItem.Type.STAT : CostItem.Type.COST;
        rewardData.costType = data.info.Reward_Type;
        rewardData.typeId = (int)data.info.Reward_Stat;
        rewardData.amount = data.info.Reward_Value;
        rewardItem.SetData(rewardData);

        StringBuilder sb = new StringBuilder();
        // Guide missions are numbered by idx, where regular missions show their category.
        sb.Append(data.idx);
        sb.Append(".");
        sb.Append(TextManager.Get(data.info.Mission_Desc));
        descText.text = sb.ToString();
        progressBar.fillAmount = (float)data.currentStep / (float)data.info.Mission_Value;
        sb.Clear();
        sb.Append(data.currentStep.ToCurrencyString());
        sb.Append(" / ");
        sb.Append(data.info.Mission_Value.ToCurrencyString());
        progressText.text = sb.ToString();

        blingObj.SetActive(data.currentStep >= data.info.Mission_Value);

        // A guide with tutorial steps opens its tooltip and any other guide hides it. Both calls
        // are skipped when no GuideTooltipManager exists.
        if (data.tutorials != null && data.tutorials.Length > 0)
        {
            if (Singleton<GuideTooltipManager>.HasInstance)
            {
                Singleton<GuideTooltipManager>.Instance.ShowGuideTooltip(data);
            }
        }
        else
        {
            if (Singleton<GuideTooltipManager>.HasInstance)
            {
                Singleton<GuideTooltipManager>.Instance.HideGuideTooltip();
            }
        }
    }

    public void ClickMission()
    {
        // A displayed guide takes all clicks, so a stale missionData is never used in this case.
        if (guideData != null)
        {
            if (guideData.currentStep >= guideData.info.Mission_Value)
            {
                Singleton<MissionManager>.Instance.NextGuideMission();
            }
            else
            {
                Singleton<MissionManager>.Instance.GoGuideMission(guideData.info.Mission_Type, guideData.info.Mission_Id);
            }
            return;
        }

        if (missionData == null)
        {
            return;
        }

        if (missionData.current >= missionData.info.Mission_Value)
        {
            // Repeat missions pay out once per full Mission_Value. For current 25 and value 10,
            // count is 2, 20 progress is consumed through ReceiveMissionRepeat, and the reward is
            // 2 × Reward_Value. Other categories pay once.
            int count = 1;
            if (missionData.info.Reward_Type != Chart.CostType.None)
            {
                if (missionData.info.Category == Chart.MissionCategory.Repeat)
                {
                    count = Mathf.FloorToInt((float)missionData.current / (float)missionData.info.Mission_Value);
                    Singleton<DataManager>.Instance.ReceiveMissionRepeat(missionData.id, missionData.info.Mission_Value * count);
                }
                else
                {
                    Singleton<DataManager>.Instance.ReceiveMission(missionData.id);
                }

                CostItem.Data data = new CostItem.Data();
                data.type = CostItem.Type.COST;
                data.costType = missionData.info.Reward_Type;
                data.amount = missionData.info.Reward_Value * count;
                Singleton<PopupManager>.Instance.Open<PopupReward>((x) => x.SetData(data));

                // The analytics event records the reward type plus the before, reward and after
                // amounts computed by Util.GetFBRewardLog.
                FirebaseManager.RewardLog log = Util.GetFBRewardLog(new System.Collections.Generic.List<CostItem.Data>() { data });
                Singleton<FirebaseManager>.Instance.Log("log_mission",
                    new FirebaseManager.LogParam("type", missionData.info.Category.ToString()),
                    new FirebaseManager.LogParam("idx", missionData.info.MissionTable_Id.ToString()),
                    new FirebaseManager.LogParam("count", count.ToString()),
                    new FirebaseManager.LogParam("reward_type", log.types),
                    new FirebaseManager.LogParam("before_quan", log.before),
                    new FirebaseManager.LogParam("reward_quan", log.amount),
                    new FirebaseManager.LogParam("after_quan", log.after)
                    );

                // The current mission, the mission popup and the guide panel are refreshed after
                // the claim, so the panel moves on to the next mission.
                Singleton<MissionManager>.Instance.UpdateCurrentMission();
                Singleton<PopupManager>.Instance.UpdatePopup<PopupMission>();
                Singleton<UIManager>.Instance.UpdateGuideMission();
            }
            else
            {
                // The id, category and table id are copied before the asynchronous ad. The
                // callback then claims and logs the mission that was clicked even if missionData
                // changes while the ad plays. The ad path always pays count 1.
                int missionId = missionData.id;
                var missionCategory = missionData.info.Category;
                int missionTableId = missionData.info.MissionTable_Id;
                CostItem.Data data = new CostItem.Data();
                data.type = CostItem.Type.COST;
                data.costType = missionData.info.Reward_Ads_Type;
                data.amount = missionData.info.Reward_Ads_Value * count;

                Singleton<ADManager>.Instance.ShowReward((adResult) =>
                {
                    if (adResult)
                    {
                        // After a successful ad, the mission is looked up again by id. The claim
                        // is dropped if the mission is gone, its ad reward was already taken, or
                        // it is no longer complete. SingleOrDefault throws if two entries share
                        // the id.
                        var current = Singleton<DataManager>.Instance.GetMissionListDatas().SingleOrDefault((item) => item.id == missionId);
                        if (current == null || current.receiveAds || current.current < current.info.Mission_Value)
                        {
                            return;
                        }

                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Ads_Watch_Count, 1, 3, true);

                        Singleton<DataManager>.Instance.ReceiveMissionAds(missionId);
                        Singleton<PopupManager>.Instance.Open<PopupReward>((x) => x.SetData(data));

                        FirebaseManager.RewardLog log = Util.GetFBRewardLog(new System.Collections.Generic.List<CostItem.Data>() { data });
                        Singleton<FirebaseManager>.Instance.Log("log_mission",
                            new FirebaseManager.LogParam("type", missionCategory.ToString()),
                            new FirebaseManager.LogParam("idx", missionTableId.ToString()),
                            new FirebaseManager.LogParam("count", count.ToString()),
                            new FirebaseManager.LogParam("reward_type", log.types),
                            new FirebaseManager.LogParam("before_quan", log.before),
                            new FirebaseManager.LogParam("reward_quan", log.amount),
                            new FirebaseManager.LogParam("after_quan", log.after),
                            new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2")
                        );

                        Singleton<MissionManager>.Instance.UpdateCurrentMission();
                        Singleton<PopupManager>.Instance.UpdatePopup<PopupMission>();
                        Singleton<UIManager>.Instance.UpdateGuideMission();
                    }
                });
            }

            return;
        }

        // An incomplete regular mission sends the player to its goal instead of paying out.
        Singleton<MissionManager>.Instance.GoMission(missionData.info.Mission_Type, missionData.info.Mission_Id);
    }
}
