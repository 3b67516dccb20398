/*
 * Renders the stage mission panel from BattleManager.normalStageMissionData. UpdateProgress
 * refreshes each mission's reward widgets and builds progress flags from the missions. It then
 * fills a segmented progress bar by kill count and writes time and kill text through a small
 * cache. Last, it switches the reward box and the action buttons. The button handlers act through
 * singleton managers. ClickReceive claims every completed reward in the popup list at once, then
 * runs UpdateProgress again so the buttons reflect the claim.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class StageMissionObj : MonoBehaviour
{
    /// <summary>
    /// Rich text that shows the current kill count larger, for example
    /// "&lt;size=30&gt;12&lt;/size&gt;/50".
    /// </summary>
    private const string killTextFormat = "<size=30>{0}</size>/{1}";

    [SerializeField] private GameObject popupObj;

    [SerializeField] private GameObject timeObj;
    [SerializeField] private Text timeText;
    [SerializeField] private Text stateText;
    [SerializeField] private Color stateColorSuccess;
    [SerializeField] private Color stateColorFailed;

    [SerializeField] private Text killText;

    [SerializeField] private Image progressBar;

    [SerializeField] private StageMissionReward[] rewardObjs;

    [SerializeField] private GameObject boxEnable;
    [SerializeField] private GameObject boxDisable;
    [SerializeField] private StageMissionReward[] popupRewards;

    [SerializeField] private GameObject buttonRetry;
    [SerializeField] private GameObject buttonStageSelect;
    [SerializeField] private GameObject buttonReceive;
    [SerializeField] private GameObject buttonProgress;
    [SerializeField] private GameObject rewardAlert;

    // 진행도 표시 캐시: 값이 안 바뀌면 timeText/killText 를 다시 쓰지 않아 할당 제거.
    private int lastRenderedTime = -1;
    private int lastRenderedKill = -1;
    private int lastRenderedTotal = -1;

    /// <summary>
    /// No real time or count equals -1, so after a reset the next normal render always rewrites the
    /// text. It is called wherever killText was overwritten by another branch.
    /// </summary>
    private void ResetTextCache()
    {
        lastRenderedTime = -1;
        lastRenderedKill = -1;
        lastRenderedTotal = -1;
    }

    public void UpdateProgress(bool refreshRewardItems = true)
    {
        var battleManager = Singleton<BattleManager>.Instance;

        // With no mission data, nothing on the panel is touched.
        if (battleManager.normalStageMissionData == null) return;

        if (refreshRewardItems)
        {
            // rewardObjs and popupRewards are indexed by mission position, so each array needs at
            // least as many entries as there are missions.
            for (int i = 0; i < battleManager.normalStageMissionData.Count; i++)
            {
                rewardObjs[i].SetData(battleManager.normalStageMissionData[i]);
                popupRewards[i].SetData(battleManager.normalStageMissionData[i]);
            }
        }

        var missionData = battleManager.normalStageMissionData;
        var currentKill = battleManager.currentProgressKill.Value;
        var preKill = 0;
        StageMissionList.Data achievedMissionData = null;
        int achievedMissionIndex = -1;
        var isProcessing = false;
        var isFaield = false;
        var isCompleted = false;
        var allCollected = false;

        // For counts 10, 20, 30 and 15 kills, preKill ends at 10 (the last count reached in list
        // order), and the achieved mission is the 20 at index 1 (the first count not yet reached).
        for (int i = 0; i < missionData.Count; i++)
        {
            var data = missionData[i];

            // True if any mission is still None or Failed; this chooses between the progress view
            // and the complete view.
            isProcessing |= data.progress == User.MissionProgressType.None || data.progress == User.MissionProgressType.Failed;
            isFaield |= data.progress == User.MissionProgressType.Failed;
            isCompleted |= data.progress == User.MissionProgressType.Complete;

            // This becomes true as soon as any mission is not yet Received.
            allCollected |= (data.progress != User.MissionProgressType.Received);

            if (data.count <= currentKill)
            {
                preKill = data.count;
            }
            else if (achievedMissionData == null)
            {
                achievedMissionData = data;
                achievedMissionIndex = i;
            }
        }

        if (isProcessing)
        {
            // The last mission's count is used as the kill total shown in the label.
            var icount = missionData[missionData.Count - 1].count;

            if (currentKill < icount && achievedMissionData != null)
            {
                // Skips the update when the two thresholds are equal, which would otherwise divide
                // by zero.
                if (achievedMissionData.count > preKill)
                {
                    var missionCount = missionData.Count;
                    // With 3 missions, kill 15 and thresholds 10 and 20, the segment runs from 1/3
                    // to 2/3. It is half filled, because (15-10)/(20-10) is 0.5, so fill = 1/3 +
                    // 1/3 × 0.5 = 0.5.
                    var startValue = (float)achievedMissionIndex / (float)missionCount;
                    var endValue = (float)(achievedMissionIndex + 1) / (float)missionCount;
                    progressBar.fillAmount = startValue + (endValue - startValue) * ((float)(currentKill - preKill) / (float)(achievedMissionData.count - preKill));
                }
            }
            else
            {
                // Once the kills reach the last count, the displayed kill value is clamped to the
                // total and the bar is full.
                currentKill = icount;
                progressBar.fillAmount = 1f;
            }

            // A failed mission replaces the timer with the fail label and blanks the kill text.
            if (isFaield)
            {
                timeObj.SetActive(false);
                stateText.gameObject.SetActive(true);
                stateText.text = TextManager.Get("Stage/StageMission/Desc/Mission_Fail");
                stateText.color = stateColorFailed;
                killText.text = "";
                ResetTextCache();
            }
            else
            {
                timeObj.SetActive(true);
                stateText.gameObject.SetActive(false);

                var stageTime = battleManager.currentProgressStageTime.Value;

                // The time text is rebuilt only when the whole stage time value changes.
                if (stageTime != lastRenderedTime)
                {
                    lastRenderedTime = stageTime;
                    timeText.text = Util.GetTimeString(stageTime);
                }

                if (currentKill != lastRenderedKill || icount != lastRenderedTotal)
                {
                    lastRenderedKill = currentKill;
                    lastRenderedTotal = icount;
                    killText.text = string.Format(killTextFormat, currentKill, icount);
                }
            }
        }
        else
        {
            // Reached only when no mission is None or Failed, meaning every mission is Complete or
            // Received.
            progressBar.fillAmount = 1f;
            killText.text = TextManager.Get("");
            ResetTextCache();
            timeObj.SetActive(false);
            stateText.gameObject.SetActive(true);
            stateText.text = TextManager.Get("Stage/StageMission/Desc/Mission_Complete");
            stateText.color = stateColorSuccess;
        }

        // Any Complete mission turns on the reward box, the receive button and the alert, whatever
        // the other missions' states.
        if (isCompleted)
        {
            boxEnable.SetActive(true);
            boxDisable.SetActive(false);
            buttonReceive.SetActive(true);
            buttonRetry.SetActive(false);
            buttonStageSelect.SetActive(false);
            buttonProgress.SetActive(false);
            rewardAlert.SetActive(true);

            // Refreshes the guide mission only when the current guide is of the StageMission_Clear
            // type.
            if (Singleton<DataManager>.Instance.GetGuideMission()?.info.Mission_Type == Chart.MissionType.StageMission_Clear)
            {
                Singleton<UIManager>.Instance.UpdateGuideMission();
            }
        }
        else
        {
            boxEnable.SetActive(false);
            boxDisable.SetActive(true);
            rewardAlert.SetActive(false);
            buttonReceive.SetActive(false);

            if (isFaield)
            {
                buttonRetry.SetActive(true);
                buttonStageSelect.SetActive(false);
                buttonProgress.SetActive(false);
            }
            else
            {
                buttonRetry.SetActive(false);

                // When allCollected is true (some mission not yet Received), the progress button
                // shows; otherwise the stage select button shows.
                if (allCollected)
                {
                    buttonStageSelect.SetActive(false);
                    buttonProgress.SetActive(true);
                }
                else
                {
                    buttonStageSelect.SetActive(true);
                    buttonProgress.SetActive(false);
                }
            }
        }
    }

    public void OpenBox()
    {
        // Toggles the popup, so the same button both opens and closes it.
        popupObj.SetActive(!popupObj.activeSelf);

        if (!Singleton<DataManager>.Instance.IsCompleteGuideMission())
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }
    }

    /// <summary>Explicit show/hide for the reward popup.</summary>
    public void ShowBox(bool show)
    {
        popupObj.SetActive(show);
    }

    public void CloseBox()
    {
        popupObj.SetActive(false);

        if (!Singleton<DataManager>.Instance.IsCompleteGuideMission())
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }
    }

    public void ClickRetry()
    {
        Singleton<BattleManager>.Instance.Retry();
        // Closes the popup after asking BattleManager to retry.
        CloseBox();
    }

    public void ClickStageSelect()
    {
        Singleton<PopupManager>.Instance.Open<PopupStageSelect>(x =>
        {
            // Scrolls the opened stage list to the current stage.
            x.ScrollStageList(Singleton<BattleManager>.Instance.currentStage);
        });

        CloseBox();
    }

    public void ClickReceive()
    {
        // popupRewards hold the data set by UpdateProgress, and only the slots still marked
        // Complete are claimed here.
        var datas = popupRewards.Where(x => x.data.progress == User.MissionProgressType.Complete).ToArray();

        if (datas != null && datas.Length > 0)
        {
            var rewards = new System.Collections.Generic.List<CostItem.Data>();

            for (int i = 0; i < datas.Length; i++)
            {
                rewards.Add(datas[i].data.reward);
                // Each mission is claimed separately, but all rewards are collected into one list
                // for a single popup.
                Singleton<DataManager>.Instance.ReceiveStageMission(datas[i].data.stage, datas[i].data.idx);

                // Logs each mission's reward on its own with the stage, grade and before, reward
                // and after quantities.
                var fbRewardLog = Util.GetFBRewardLog(new System.Collections.Generic.List<CostItem.Data> { datas[i].data.reward });
                Singleton<FirebaseManager>.Instance.Log("log_map_master", new FirebaseManager.LogParam("idx", datas[i].data.stage.ToString()), new FirebaseManager.LogParam("grade", datas[i].data.idx.ToString()), new FirebaseManager.LogParam("reward_type", fbRewardLog.types), new FirebaseManager.LogParam("before_quan", fbRewardLog.before), new FirebaseManager.LogParam("reward_quan", fbRewardLog.amount), new FirebaseManager.LogParam("after_quan", fbRewardLog.after));
            }

            Singleton<PopupManager>.Instance.Open<PopupReward>(x =>
            {
                x.SetData(rewards);
            });
        }

        // Runs again whether or not anything was claimed, so the panel re-reads the mission
        // states.
        UpdateProgress();
    }

    public void ClickProgress()
    {
    }
}
