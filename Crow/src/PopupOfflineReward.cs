/*
 * Shows the offline-reward screen: Open loads the OfflineReward chart into a list sorted by ID,
 * and UpdatePopup fills in the pending reward snapshot, the elapsed time, the current stage and
 * the level-up button state from the user's PeriodicData. A browsable panel pair, driven by
 * selectIdx, shows one chart row and the row with the next ID; the pre/next buttons move the index
 * and UpdateSelectInfo redraws both panels. Claiming hands the snapshot's rewards and duration to
 * PopupOfflineRewardCheck. Level-up asks DataManager to raise the level, shows that level's
 * rewards, saves, logs and refreshes. Open must run before UpdatePopup, because UpdatePopup reads
 * the sorted rewardTable that Open builds.
 */
using System.Collections.Generic;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using static Util;

//미션참고
public class PopupOfflineReward : Popup
{
    [SerializeField] Text currentLevelText;

    [Header("Reward")]
    [SerializeField] CostList rewardList;
    [SerializeField] GameObject noRewardObj;

    [SerializeField] Text offlineDurationText;
    [SerializeField] Text stageText;

    [SerializeField] ButtonUtil rewardButton;

    [Header("Level")]
    [SerializeField] Text maxLevelText;
    [SerializeField] ButtonUtil levelButton;
    [SerializeField] GameObject alertLevelup;

    // 정찰병 보고서 라벨. SetScoutReport가 세팅한다.
    [SerializeField] Text scoutReportLabel;
    // 오프라인 보상 스냅샷의 경과 시간(초). 보상 확인 팝업에 넘긴다.
    int currentOfflineDurationSeconds;

    /// <summary>
    /// The snapshot's own reward list is assigned here in UpdatePopup. ClickReward forwards this
    /// list unchanged.
    /// </summary>
    List<CostItem.Data> currentRewardDatas = new List<CostItem.Data>();
    /// <summary>
    /// Sorted ascending by OfflineRewardTable_ID, so list order matches level order and Last() is
    /// the highest level.
    /// </summary>
    List<OfflineRewardInfo> rewardTable = new List<OfflineRewardInfo>();

    [Header("currentLevel")]
    [SerializeField] GameObject arrow1;
    [SerializeField] GameObject arrow2;
    [SerializeField] GameObject preButton;
    [SerializeField] GameObject nextButton;
    [SerializeField] Text selectLevelText;
    [SerializeField] Text selectMissionText;
    [SerializeField] Text selectRewardNextVal1;
    [SerializeField] Text selectRewardNextVal2;
    [SerializeField] GameObject currentMyLevelFrame;

    [Header("nextLevel")]
    [SerializeField] GameObject nextStatObj1;
    [SerializeField] GameObject nextStatObj2;
    [SerializeField] GameObject nextComplete;
    [SerializeField] Text nextLevelText;
    [SerializeField] Text nextMissionText;
    [SerializeField] Text nextRewardNextVal1;
    [SerializeField] Text nextRewardNextVal2;
    [SerializeField] GameObject nextMyLevelFrame;

    /// <summary>
    /// Index into rewardTable of the row shown in the left panel. UpdatePopup points it at the
    /// user's current level. ClickPreLevel and ClickNextLevel move it without bounds checks and
    /// rely on UpdateSelectInfo hiding their buttons at either end.
    /// </summary>
    int selectIdx;

    /// <summary>
    /// Returns early when no label is assigned. The text is set only when the report is available,
    /// and the parent row is toggled only when its active state differs.
    /// </summary>
    internal void SetScoutReport(bool available)
    {
        if (scoutReportLabel == null)
            return;
        // The label's parent is the row that gets shown or hidden, so the label must sit under a
        // parent object.
        GameObject row = scoutReportLabel.transform.parent.gameObject;
        if (available)
        {
            // 현재 레벨 텍스트와 동일한 폰트로 통일.
            scoutReportLabel.font = currentLevelText.font;
            scoutReportLabel.text = FirstScoutCopy.Report;
        }
        if (row.activeSelf != available)
            row.SetActive(available);
    }

    public void ClickScoutReport()
    {
        if (UIManager.HasInstance)
            UIManager.Instance.OpenScoutReport(this);
    }

    public void Start()
    {
    }

    public override void Open()
    {
        base.Open();

        // 정찰병 보고서 bind를 UpdatePopup보다 먼저.
        if (UIManager.HasInstance)
            UIManager.Instance.BindScoutReport(this);

        OfflineRewardTable rewardTable = DataManager.Instance.GetChart<OfflineRewardTable>("OfflineReward");
        this.rewardTable = rewardTable.rows.ToList();

        // The comparer never returns 0, so it relies on the IDs being unique. For example, IDs 3,
        // 1, 2 become 1, 2, 3 and the label reads "Max Lv.3".
        this.rewardTable.Sort((a, b) => (a.OfflineRewardTable_ID < b.OfflineRewardTable_ID) ? -1 : 1);

        // Last() on an empty list throws, so the chart needs at least one row.
        maxLevelText.text = "Max Lv." + this.rewardTable.Last().OfflineRewardTable_ID.ToString();

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        User.PeriodData periodData = DataManager.Instance.GetTable<User.PeriodData>("PeriodicData");

        // A stored level of 0 is treated as level 1 and written back into the user's period data
        // object.
        if (periodData.OfflineLevel == 0)
            periodData.OfflineLevel = 1;

        currentLevelText.text = string.Format(TextManager.Get("OfflineReward/Info/Current_Step"), periodData.OfflineLevel);

        // The snapshot supplies both the rewards and the duration. Both are displayed here and
        // kept for the claim.
        DataManager.OfflineRewardSnapshot snapshot = DataManager.Instance.GetOfflineRewardSnapshot();

        //Rewards       

        currentRewardDatas = snapshot.rewardDatas;

        rewardList.UpdateList(currentRewardDatas);

        // ClickReward also does nothing on an empty list, so this object is the only feedback the
        // player gets in that case.
        noRewardObj.SetActive(currentRewardDatas.Count == 0);

        //Info

        int trueOfflineDurationSeconds = snapshot.durationSeconds;
        offlineDurationText.text = GetTimeHourString(trueOfflineDurationSeconds);

        StageInfo currentStage = DataManager.Instance.GetStageData(BattleManager.Type.Normal, DataManager.Instance.GetStageIdx(BattleManager.Type.Normal));

        stageText.text = string.Format(TextManager.Get("OfflineReward/Desc/Current_Stage/Number"), currentStage.Chapter_Info, currentStage.Idx);

        currentOfflineDurationSeconds = snapshot.durationSeconds;

        // Claiming needs at least one full minute offline. For example, 59 s keeps the button
        // disabled and 60 s enables it.
        if (trueOfflineDurationSeconds >= 60)
            rewardButton.Enable();
        else
            rewardButton.Disable();

        //Next Level

        OfflineRewardInfo currentRewardInfo = this.rewardTable.SingleOrDefault(x => x.OfflineRewardTable_ID == periodData.OfflineLevel);

        selectIdx = this.rewardTable.IndexOf(currentRewardInfo);

        UpdateSelectInfo();

        // At the highest ID there is no next level. The button shows MAX and is disabled, and the
        // return skips the mission check below.
        if (currentRewardInfo.OfflineRewardTable_ID == this.rewardTable.Last().OfflineRewardTable_ID)
        {
            levelButton.SetText("MAX");
            levelButton.Disable();
            alertLevelup.SetActive(false);
            return;
        }

        // Level-up is enabled, with the alert shown, only when the next level's mission (type, id,
        // value) is reported cleared.
        OfflineRewardInfo nextRewardInfo = this.rewardTable.SingleOrDefault(x => x.OfflineRewardTable_ID == periodData.OfflineLevel + 1);

        if (DataManager.Instance.IsClearMission(nextRewardInfo.OfflineMission_Type, nextRewardInfo.OfflineMission_Id, nextRewardInfo.OfflineMission_Value))
        {
            levelButton.Enable();
            alertLevelup.SetActive(true);
        }
        else
        {
            levelButton.Disable();
            alertLevelup.SetActive(false);
        }
    }

    /// <summary>
    /// Draws rewardTable[selectIdx] on the left and the row whose ID is one higher on the right.
    /// The prev button is shown only when a row exists before the index, and the next button only
    /// when one exists after it.
    /// </summary>
    void UpdateSelectInfo()
    {
        preButton.SetActive(selectIdx > 0);

        nextButton.SetActive(selectIdx + 1 < rewardTable.Count);

        OfflineRewardInfo info = rewardTable[selectIdx];

        selectLevelText.text = string.Format(TextManager.Get("OfflineReward/Reward_Info/Name/Step"), info.OfflineRewardTable_ID);

        // Only the StageMission_Clear and BattleScore_Achievement types write mission text. Any
        // other type leaves whatever text was there before.
        if (rewardTable[selectIdx].OfflineMission_Type == MissionType.StageMission_Clear)
        {
            selectMissionText.text = string.Format(
                TextManager.Get("OfflineReward/Reward_Info/Desc/Mission/StageMission"),
                info.OfflineMission_Value,
                DataManager.Instance.GetMissionCount(MissionType.StageMission_Clear, info.OfflineMission_Id, info.OfflineMission_Value));
        }
        else if (rewardTable[selectIdx].OfflineMission_Type == MissionType.BattleScore_Achievement)
        {
            selectMissionText.text = string.Format(
                TextManager.Get("OfflineReward/Reward_Info/Desc/Mission/BattleScore"),
                info.OfflineMission_Value.ToCurrencyString());
        }

        // The right panel is found by ID + 1, while its mission type below is read from
        // rewardTable[selectIdx + 1]. These are the same row when the IDs are consecutive.
        OfflineRewardInfo nextInfo = rewardTable.SingleOrDefault(x => x.OfflineRewardTable_ID == info.OfflineRewardTable_ID + 1);

        // An enemy-per-minute value of 5 and a possession value of 10 show as "X 5" and "10%".
        selectRewardNextVal1.text = "X " + info.OfflineReward_Enemy_Per_Minute.ToString();
        selectRewardNextVal2.text = info.OfflineReward_Possesion_Value.ToString() + "%";

        if (nextInfo != null)
        {
            nextLevelText.text = string.Format(TextManager.Get("OfflineReward/Reward_Info/Name/Step"), nextInfo.OfflineRewardTable_ID);

            if (rewardTable[selectIdx + 1].OfflineMission_Type == MissionType.StageMission_Clear)
            {
                nextMissionText.text = string.Format(
                    TextManager.Get("OfflineReward/Reward_Info/Desc/Mission/StageMission"),
                    nextInfo.OfflineMission_Value,
                    DataManager.Instance.GetMissionCount(MissionType.StageMission_Clear, nextInfo.OfflineMission_Id, nextInfo.OfflineMission_Value));
            }
            else if (rewardTable[selectIdx + 1].OfflineMission_Type == MissionType.BattleScore_Achievement)
            {
                nextMissionText.text = string.Format(
                    TextManager.Get("OfflineReward/Reward_Info/Desc/Mission/BattleScore"),
                    nextInfo.OfflineMission_Value.ToCurrencyString());
            }

            nextRewardNextVal1.text = "X " + nextInfo.OfflineReward_Enemy_Per_Minute.ToString();
            nextRewardNextVal2.text = nextInfo.OfflineReward_Possesion_Value.ToString() + "%";

            nextStatObj1.SetActive(true);
            nextStatObj2.SetActive(true);
            nextComplete.SetActive(false);
        }
        else
        {
            // With no row for ID + 1, the stat objects are hidden and the complete marker is shown
            // instead.
            nextLevelText.text = "Coming Soon";

            nextStatObj1.SetActive(false);
            nextStatObj2.SetActive(false);
            nextComplete.SetActive(true);
        }

        User.PeriodData periodData = DataManager.Instance.GetTable<User.PeriodData>("PeriodicData");

        if (periodData.OfflineLevel == 0)
            periodData.OfflineLevel = 1;

        // Highlights whichever panel is showing the user's current level.
        if (info.OfflineRewardTable_ID == periodData.OfflineLevel)
            currentMyLevelFrame.SetActive(true);
        else
            currentMyLevelFrame.SetActive(false);

        // When there is no next row, ?. yields null, the comparison is false and the frame stays
        // hidden.
        if (nextInfo?.OfflineRewardTable_ID == periodData.OfflineLevel)
            nextMyLevelFrame.SetActive(true);
        else
            nextMyLevelFrame.SetActive(false);
    }

    public void ClickNextLevel()
    {
        selectIdx++;
        UpdateSelectInfo();
    }

    public void ClickPreLevel()
    {
        selectIdx--;
        UpdateSelectInfo();
    }

    /// <summary>
    /// Opens the same tooltip title and description as ClickLevelInfo.
    /// </summary>
    public void ClickRewardInfo()
    {
        PopupManager.Instance.Open<PopupTip>(x => x.SetData(TextManager.Get("Popup/ToolTip/OfflineReward/Title"), TextManager.Get("Popup/ToolTip/OfflineReward/Desc")));
    }

    /// <summary>
    /// Rewards are only passed on here. The check popup grants them, using the list and duration
    /// captured by the last UpdatePopup.
    /// </summary>
    public void ClickReward()
    {
        if (this.currentRewardDatas == null || this.currentRewardDatas.Count == 0)
            return;

        PopupManager.Instance.Open<PopupOfflineRewardCheck>(x => x.SetData(this.currentRewardDatas, this.currentOfflineDurationSeconds));

        Close();
    }

    public void ClickLevelInfo()
    {
        PopupManager.Instance.Open<PopupTip>(x => x.SetData(TextManager.Get("Popup/ToolTip/OfflineReward/Title"), TextManager.Get("Popup/ToolTip/OfflineReward/Desc")));
    }

    public void ClickLevelup()
    {
        // Runs first, so the PeriodicData read next already holds the new level.
        DataManager.Instance.LevelupOfflineReward();

        User.PeriodData periodData = DataManager.Instance.GetTable<User.PeriodData>("PeriodicData");

        OfflineRewardTable rewardTable = DataManager.Instance.GetChart<OfflineRewardTable>("OfflineReward");
        // Looks the row up in the chart's own rows rather than in the sorted copy.
        OfflineRewardInfo currentRewardInfo = rewardTable.rows.SingleOrDefault(x => x.OfflineRewardTable_ID == periodData.OfflineLevel);

        // The level-up rewards are the new level's offline rewards, computed for that row's
        // OfflineReward_Time.
        List<CostItem.Data> levelupRewards = DataManager.Instance.GetOfflineRewardDatas(currentRewardInfo, currentRewardInfo.OfflineReward_Time);

        PopupManager.Instance.Open<PopupReward>(x => x.SetData(levelupRewards));

        // Forces a save before logging and refreshing.
        periodData.SaveData(force: true);

        FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(levelupRewards);
        FirebaseManager.Instance.Log("log_offline_up",
            new FirebaseManager.LogParam("after_lv", periodData.OfflineLevel.ToString()),
            new FirebaseManager.LogParam("reward_type", rewardLog.types),
            new FirebaseManager.LogParam("before_quan", rewardLog.before),
            new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
            new FirebaseManager.LogParam("after_quan", rewardLog.after));

        // Re-evaluates the level button and resets the selection to the new level, then refreshes
        // the alert and runs the backend transaction synchronously.
        UpdatePopup();

        UIManager.Instance.UpdateAlertOfflineReward();

        BackendManager.Instance.TransactionTable(async: false);
    }
}
