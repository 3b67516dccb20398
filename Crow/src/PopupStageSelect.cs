/*
 * Runs the stage selection popup. It keeps stage data grouped by chapter number, a current
 * chapter, and a selected stage, and UpdatePopup redraws everything from these: the list, rewards,
 * required battle score, stage bonus, live time and kill counters, mission list and Go button.
 * UpdatePopup dereferences the selected stage, so Open (or a stage selection) has to set it first.
 * On its first call Open also wires the tab and list handlers and picks the default tab. Guide
 * missions steer the popup: Open may scroll to a stage, and OpenComplete may auto-select the
 * mission's stage. Centering an item is deferred one frame by a coroutine, and alert markers flag
 * chapters and off-screen items that still hold rewardable stage missions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static Chart;
using UniRx;
using System.Linq;

public class PopupStageSelect : Popup
{
    [SerializeField] private GameObject stageObj;
    [SerializeField] private GameObject questObj;
    [SerializeField] private TabButtonParent tabs;

    [SerializeField] private StageSelectList stageSelectList;
    [SerializeField] private ScrollRect stageScroll;
    [SerializeField] private Text currentStageText;
    [SerializeField] private Text requireBattleScoreText;
    [SerializeField] private CostList costList;
    [SerializeField] private ButtonUtil goButton;
    [SerializeField] private Text chapterText;
    [SerializeField] private GameObject chapterLeftButton;
    [SerializeField] private GameObject chapterRightButton;
    [SerializeField] private Text titleText;
    [SerializeField] private Text stageBonusText;
    [SerializeField] private ButtonUtil stageBonusLevelupButton;
    [SerializeField] private GameObject noRewardObj;
    [SerializeField] private GameObject stageBonusAlert;
    [SerializeField] private GameObject tabStageAlert;
    [SerializeField] private GameObject tabMissionAlert;
    /// <summary>
    /// Colour for the required score when the player's battle score is high enough.
    /// </summary>
    [SerializeField] private Color defaultBattleScoreColor;

    [SerializeField] private Text stageBonusLevelText;

    /// <summary>
    /// Key into stageDatas. Chapters are treated as numbered 1 to stageDatas.Count, and the value
    /// stays 0 until Open sets it.
    /// </summary>
    private int currentChapter = 0;
    /// <summary>
    /// Set on the first Open so that handlers and the default tab are wired only once.
    /// </summary>
    private bool initDefault = false;
    /// <summary>
    /// 0 shows the stage panel, and any other value shows the quest panel.
    /// </summary>
    private int currentTab = 0;
    /// <summary>
    /// Number of list items counted as visible at once when CheckStageListScroll works out which
    /// items lie off-screen.
    /// </summary>
    [SerializeField] private int stageListShowCount = 5;
    /// <summary>
    /// Handle of the running centering coroutine, kept so that a new request or OnDisable can stop
    /// it.
    /// </summary>
    private Coroutine centerStageCoroutine;

    /// <summary>
    /// Moves one chapter back. The selected stage is not changed here, so UpdatePopup looks it up
    /// with IndexOf in the new chapter's list.
    /// </summary>
    public void ClickChapterLeft()
    {
        currentChapter--;
        Singleton<UIManager>.Instance.UpdateGuideMission();
        UpdatePopup();
    }

    /// <summary>
    /// Same as the left step, one chapter forward. The right button is only shown while the chapter
    /// is below stageDatas.Count.
    /// </summary>
    public void ClickChapterRight()
    {
        currentChapter++;
        Singleton<UIManager>.Instance.UpdateGuideMission();
        UpdatePopup();
    }

    /// <summary>
    /// Goes through the tab group, so the handler registered in Open updates currentTab and the
    /// panels.
    /// </summary>
    public void ClickTab(int idx)
    {
        tabs.Click(idx);
    }

    private void UpdateTab()
    {
        if(currentTab == 0)
        {
            stageObj.SetActive(true);
            questObj.SetActive(false);
        }
        else
        {
            stageObj.SetActive(false);
            questObj.SetActive(true);
        }
    }

    public override void Open()
    {
        if(!initDefault)
        {
            initDefault = true;

            // The tab handler stores the index and toggles the stage and quest panels.
            tabs.SetClickEvent(idx => {
                currentTab = idx;
                UpdateTab();
            });

            stageSelectList.SetEvent(ClickStageSelectItem);

            var contentsLockChart = Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock");
            // Expects exactly one Stage row flagged Default. SingleOrDefault throws if there are
            // several, and a missing row leaves null, which is dereferenced below.
            var stageContentsLockInfo = contentsLockChart.rows.Where(x => x.Category == ContentsCategory.Stage).SingleOrDefault(x => x.Default);

            // StagePortal opens on the stage tab and StageMission on the quest tab. Any other
            // sub-category keeps the current tab.
            switch(stageContentsLockInfo.Sub_Category)
            {
                case ContentsSubCategory.StagePortal:
                    currentTab = 0;
                    break;
                case ContentsSubCategory.StageMission:
                    currentTab = 1;
                    break;
            }

            // Clicking applies the tab through the handler above, so both panels get the right
            // active state.
            tabs.Click(currentTab);
        }
        
        base.Open();

        // Loads chapter data lazily. The empty dictionary from the field initializer counts as not
        // loaded.
        if(stageDatas == null || stageDatas.Count == 0)
        {
            stageDatas = Singleton<DataManager>.Instance.GetNormalStageDatas();
        }

        var currentStageInfo = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, Singleton<BattleManager>.Instance.currentStage);
        currentChapter = currentStageInfo.Chapter_Info;

        // The battle's current stage must appear in its chapter's list, because UpdatePopup
        // dereferences the selected data.
        currentStageSelectData = stageDatas[currentChapter].SingleOrDefault(x => x.stage == currentStageInfo.Idx);

        UpdatePopup();

        // While an incomplete guide mission has type Main_Stage_Enter, this centers the item for
        // stage Mission_Id - 1 in the current chapter. For example, Mission_Id 12 centers stage
        // 11. Nothing scrolls if that stage is in another chapter.
        if(!Singleton<DataManager>.Instance.IsCompleteGuideMission() && Singleton<DataManager>.Instance.GetGuideMission().info.Mission_Type == MissionType.Main_Stage_Enter)
        {
            ScrollStageList(Singleton<DataManager>.Instance.GetGuideMission().info.Mission_Id - 1);
        }
    }

    public override void OpenComplete()
    {
        // The guide target is selected before the base completion runs.
        TrySelectGuideTargetStage();
        base.OpenComplete();
    }

    /// <summary>
    /// Returns true only when the guide mission is incomplete, passes
    /// ShouldAutoSelectTutorialStage, and its stage exists and is unlocked. In that case the stage
    /// is selected.
    /// </summary>
    private bool TrySelectGuideTargetStage()
    {
        if (Singleton<DataManager>.Instance.IsCompleteGuideMission())
        {
            return false;
        }

        var guideMission = Singleton<DataManager>.Instance.GetGuideMission();
        if (guideMission == null || guideMission.info == null ||
            !ShouldAutoSelectTutorialStage(guideMission.info.Mission_Type, guideMission.currentStep, guideMission.info.Mission_Value, guideMission.tutorials))
        {
            return false;
        }

        // The stage record supplies the chapter, which is needed to find the stage's list entry.
        var stageInfo = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, guideMission.info.Mission_Id);
        if (stageInfo == null)
        {
            return false;
        }

        var targetStageData = FindTutorialStageData(stageDatas, stageInfo.Chapter_Info, guideMission.info.Mission_Id);
        if (targetStageData == null || targetStageData.isLock)
        {
            return false;
        }

        // Passing false skips UIManager.UpdateGuideMission, which a user click does call.
        SelectStageData(targetStageData, false);
        return true;
    }

    /// <summary>
    /// A pure rule: the mission must be a stage enter or clear mission that is not yet met, with
    /// incomplete tutorials targeting both a stage list item and the Go button.
    /// </summary>
    public static bool ShouldAutoSelectTutorialStage(MissionType missionType, double currentStep, double missionValue, TutorialInfo[] tutorials)
    {
        // For example, step 0 of value 1 continues, while step 1 of value 1 returns false.
        if ((missionType != MissionType.Main_Stage_Enter && missionType != MissionType.Main_Stage_Clear) || currentStep >= missionValue || tutorials == null)
        {
            return false;
        }

        // Contains matches the literal text, braces included, so a target must carry the
        // unformatted placeholder to count.
        bool hasStageSelectTarget = tutorials.Any(x => x != null && !x.Mission_Complete && !string.IsNullOrEmpty(x.Target) && x.Target.Contains("stage_select_list_item_{0}/button"));
        bool hasGoButtonTarget = tutorials.Any(x => x != null && !x.Mission_Complete && !string.IsNullOrEmpty(x.Target) && x.Target.Contains("move/button_go"));
        return hasStageSelectTarget && hasGoButtonTarget;
    }

    /// <summary>
    /// Returns null for a null dictionary, a missing chapter, or no matching stage. SingleOrDefault
    /// throws if the chapter lists the stage twice.
    /// </summary>
    public static StageSelectList.Data FindTutorialStageData(Dictionary<int, List<StageSelectList.Data>> stageDataByChapter, int chapter, int stage)
    {
        if (stageDataByChapter == null || !stageDataByChapter.TryGetValue(chapter, out var stageDatas))
        {
            return null;
        }

        return stageDatas.SingleOrDefault(x => x.stage == stage);
    }

    /// <summary>
    /// Centers the list item whose stage number equals the argument, searching the current chapter
    /// only.
    /// </summary>
    public void ScrollStageList(int stage)
    {
        if(stageDatas == null || stageDatas.Count == 0)
        {
            stageDatas = Singleton<DataManager>.Instance.GetNormalStageDatas();
        }

        // Falls back to the chapter of the player's normal stage when currentChapter is not a key,
        // for example 0 before Open has run.
        if(!stageDatas.ContainsKey(currentChapter))
        {
            var stageInfo = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetNormalStageIdx());
            currentChapter = stageInfo.Chapter_Info;
        }

        var targetData = stageDatas[currentChapter].SingleOrDefault(x => x.stage == stage);
        if(targetData != null)
        {
            // The list position, not the stage number, is what the centering uses.
            var idx = stageDatas[currentChapter].IndexOf(targetData);
            CenterStageListItem(idx);
        }
    }

    /// <summary>
    /// Redraws the whole popup from currentChapter and currentStageSelectData. It runs after every
    /// chapter change, stage selection, or bonus level-up.
    /// </summary>
    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // Mission data for the selected stage is reloaded on every redraw.
        currentStageSelectData.missionDatas = Singleton<DataManager>.Instance.GetStageMissionDatas(currentStageSelectData.stage);

        // The arrows limit navigation to chapters 1 through stageDatas.Count.
        chapterLeftButton.SetActive(currentChapter > 1);
        chapterRightButton.SetActive(currentChapter < stageDatas.Count);
        chapterText.text = string.Format("Chapter {0}", currentChapter.ToRoman());

        // The index is taken before the list update so the focus lands on the selected stage. It
        // is -1 when that stage is not in this chapter.
        var selectIdx = stageDatas[currentChapter].IndexOf(currentStageSelectData);
        stageSelectList.UpdateList(stageDatas[currentChapter]);
        stageSelectList.Focus(selectIdx);

        // {0:00} pads the chapter number, so chapter 3 reads the key ending in Name/03.
        stageNameText.text = TextManager.Get("Stage/StagePortal/Chapter/Name/" + string.Format("{0:00}", currentChapter));
        currentStageText.text = string.Format(TextManager.Get("Stage/StagePortal/StageBonus/Desc/Best_Stage"), Singleton<DataManager>.Instance.GetNormalStageIdx(), Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal));
        requireBattleScoreText.text = currentStageSelectData.battleScore.ToCurrencyString();
        // Turns red when the required score exceeds the player's current battle score.
        requireBattleScoreText.color = currentStageSelectData.battleScore > Singleton<StatusManager>.Instance.BattleScore.Value ? UnityEngine.Color.red : defaultBattleScoreColor;
        costList.UpdateList(currentStageSelectData.rewardDatas);

        var stageBonusLevel = Singleton<DataManager>.Instance.GetPlayerStageBonus();
        var bonusValue = (float)Singleton<DataManager>.Instance.GetConstValue("StageBonus_Last_Attack_Up_Per_Value");
        // For example, level 4 with a const value of 0.5 gives 2, which is then formatted as a
        // Last_Attack_Up_Per stat.
        double bonusLevelupValue = stageBonusLevel * bonusValue;

        stageBonusText.text = string.Format(TextManager.Get("Stage/StagePortal/StageBonus/Reward_Buff"), bonusLevelupValue.ToStatString(Chart.Stat.Last_Attack_Up_Per));
        stageBonusLevelText.text = "StageBonus Lv." + stageBonusLevel.ToString();

        // Level-up stays available while the bonus level is below the normal stage index from
        // GetStageIdx. The tab alert also needs the StageBonus content unlocked.
        if(stageBonusLevel < Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal))
        {
            stageBonusLevelupButton.Enable();
            tabStageAlert.SetActive(Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Stage, ContentsSubCategory.StageBonus));
        }
        else
        {
            stageBonusLevelupButton.Disable();
            tabStageAlert.SetActive(false);
        }

        stageBonusAlert.SetActive(Singleton<AlertManager>.Instance.IsStageBonusAlert());

        // Old subscriptions are disposed before resubscribing, so repeated redraws keep one
        // subscription per stream. DistinctUntilChanged skips text writes for repeated values.
        timeObserver?.Dispose();
        killObserver?.Dispose();

        timeObserver = Singleton<BattleManager>.Instance.currentProgressStageTime.DistinctUntilChanged().Subscribe(x=> {
            timeText.text = Util.GetTimeString(x);
        });

        killObserver = Singleton<BattleManager>.Instance.currentProgressKill.DistinctUntilChanged().Subscribe(x => {
            killCountText.text = x.ToString();
        });
        
        // Boss stages hide the mission list and show the no-reward marker.
        if(currentStageSelectData.stageType == StageType.Boss)
        {
            stageMissionList.gameObject.SetActive(false);
            noRewardObj.SetActive(true);
        }
        else
        {
            stageMissionList.gameObject.SetActive(true);
            noRewardObj.SetActive(false);
            // For the stage being fought right now, live mission progress from BattleManager
            // replaces the table data loaded above.
            if(Singleton<BattleManager>.Instance.currentStage == currentStageSelectData.stage)
            {
                var missionDatas = Singleton<BattleManager>.Instance.GetStageMissionDatas();
                stageMissionList.UpdateList(missionDatas);
            }
            else
            {
                stageMissionList.UpdateList(currentStageSelectData.missionDatas);
            }
        }
        
        // Boss stages need enough battle score and must not be cleared already. Other stages need
        // only the score. ClickGo still applies StageEntryRule on its own.
        if(currentStageSelectData.stageType == StageType.Boss)
        {
            if( Singleton<StatusManager>.Instance.BattleScore.Value >= currentStageSelectData.battleScore && !Singleton<DataManager>.Instance.IsCleardNormalBossStage(currentStageSelectData.stage))
            {
                goButton.Enable();
            }
            else
            {
                goButton.Disable();
            }
        }
        else if(Singleton<StatusManager>.Instance.BattleScore.Value >= currentStageSelectData.battleScore)
        {
            goButton.Enable();
        }
        else
        {
            goButton.Disable();
        }

        tabMissionAlert.SetActive(Singleton<AlertManager>.Instance.IsStageMissionRewardAlert());

        UpdateAlert();
    }

    [SerializeField] private ButtonUtil retryButton;
    [SerializeField] private Text stageNameText;

    private System.IDisposable timeObserver;
    private System.IDisposable killObserver;

    /// <summary>
    /// Stage lists keyed by chapter number. The alert loops index keys 1 to Count, so a gap in the
    /// keys throws KeyNotFoundException.
    /// </summary>
    private Dictionary<int, List<StageSelectList.Data>> stageDatas = new Dictionary<int, List<StageSelectList.Data>>();
    private StageSelectList.Data currentStageSelectData;
    [SerializeField] private Text timeText;
    [SerializeField] private Text killCountText;
    [SerializeField] private StageMissionList stageMissionList;

    /// <summary>
    /// Stops any pending centering and ends the counter subscriptions. UpdatePopup recreates the
    /// subscriptions on its next run.
    /// </summary>
    private void OnDisable()
    {
        if(centerStageCoroutine != null)
        {
            StopCoroutine(centerStageCoroutine);
            centerStageCoroutine = null;
        }

        timeObserver?.Dispose();
        killObserver?.Dispose();
    }

    /// <summary>
    /// Ignores negative indexes, missing references and inactive objects, since Unity cannot start
    /// a coroutine on an inactive object. Any earlier centering run is stopped, so only the latest
    /// request applies.
    /// </summary>
    private void CenterStageListItem(int idx)
    {
        if(idx < 0 || stageScroll == null || stageSelectList == null || !isActiveAndEnabled)
        {
            return;
        }

        if(centerStageCoroutine != null)
        {
            StopCoroutine(centerStageCoroutine);
        }

        // The chapter is captured so the run can be dropped if the chapter changes during the
        // wait.
        centerStageCoroutine = StartCoroutine(CoCenterStageListItem(idx, currentChapter));
    }

    private IEnumerator CoCenterStageListItem(int idx, int requestedChapter)
    {
        // Let the list finish applying the selection highlight and final item size.
        yield return null;

        // Gives up if the popup was hidden or the chapter changed during the frame wait.
        if(!isActiveAndEnabled || requestedChapter != currentChapter)
        {
            centerStageCoroutine = null;
            yield break;
        }

        var content = stageScroll.content;
        // Falls back to the ScrollRect's own rect when no viewport is assigned.
        var viewport = stageScroll.viewport != null ? stageScroll.viewport : stageScroll.transform as RectTransform;
        var item = stageSelectList.GetItem(idx)?.transform as RectTransform;
        if(content == null || viewport == null || item == null)
        {
            centerStageCoroutine = null;
            yield break;
        }

        // Forces layout so that item bounds and content width reflect final sizes before anything
        // is measured.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        Canvas.ForceUpdateCanvases();

        // Bounds are taken in viewport space, so their center can be compared directly with the
        // viewport rect's center.
        var itemBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, item);
        var targetPosition = CalculateCenteredHorizontalPosition(stageScroll.horizontalNormalizedPosition, itemBounds.center.x, viewport.rect.center.x, content.rect.width, viewport.rect.width);

        // StopMovement clears inertia so leftover velocity cannot drift the view away from the new
        // position.
        stageScroll.StopMovement();
        stageScroll.horizontalNormalizedPosition = targetPosition;
        Canvas.ForceUpdateCanvases();
        // Refreshes the left and right item alerts for the new scroll position.
        CheckStageListScroll();
        centerStageCoroutine = null;
    }

    /// <summary>
    /// The normalized range 0 to 1 spans contentWidth - viewportWidth pixels, so adding centerDelta
    /// / scrollableWidth shifts the content by centerDelta pixels. For example, with content 1000,
    /// viewport 400, current position 0.5, and an item center 150 right of the viewport center: 0.5
    /// + 150/600 = 0.75. Content that fits the viewport returns 0. Clamping means edge items may
    /// stop short of the center.
    /// </summary>
    public static float CalculateCenteredHorizontalPosition(float currentPosition, float targetCenterX, float viewportCenterX, float contentWidth, float viewportWidth)
    {
        var scrollableWidth = contentWidth - viewportWidth;
        if(viewportWidth <= 0f || scrollableWidth <= 0f)
        {
            return 0f;
        }

        var centerDelta = targetCenterX - viewportCenterX;
        return Mathf.Clamp01(currentPosition + (centerDelta / scrollableWidth));
    }

    public StageSelectList.Data GetCurrentData()
    {
        return currentStageSelectData;
    }

    /// <summary>
    /// List click handler registered in Open. Unlike auto-selection, it also updates the guide
    /// mission.
    /// </summary>
    public void ClickStageSelectItem(StageSelectList.Data data)
    {
        SelectStageData(data, true);
    }

    /// <summary>
    /// Null is ignored. The chapter follows the data, so a selection can switch chapters.
    /// </summary>
    private void SelectStageData(StageSelectList.Data data, bool updateGuideMission)
    {
        if(data == null)
        {
            return;
        }

        currentStageSelectData = data;
        currentChapter = data.chapter;
        UpdatePopup();

        // Guarded by HasInstance so the guide update is skipped when no UIManager exists.
        if(updateGuideMission && Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }
    }

    public void ClickGo()
    {
        // A blocked entry shows the message for that block and leaves the popup open.
        var block = StageEntryRule.Evaluate(currentStageSelectData, currentChapter);
        if(block != StageEntryRule.Block.None)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get(StageEntryRule.MessageKey(block)));
            return;
        }

        // Clears auto stage movement, closes the popup, enters the stage, and then records it as
        // the selected normal stage in the user StageData table.
        Singleton<GameManager>.Instance.isAutoStageMove = false;
        Close();
        Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, currentStageSelectData.stage);

        var stageData = Singleton<DataManager>.Instance.GetTable<User.StageData>("StageData");
        stageData.SelectNormalStage(currentStageSelectData.stage);
    }

    /// <summary>
    /// Redraws so the level text, bonus text, button and alerts match the new level.
    /// </summary>
    public void ClickLevelupStageBonus()
    {
        Singleton<DataManager>.Instance.LevelupStageBonus();
        UpdatePopup();
    }

    public void ClickTipStage()
    {
        Singleton<PopupManager>.Instance.Open<PopupTip>(x => {
            x.SetData(TextManager.Get("Popup/ToolTip/StagePortal/Title"), TextManager.Get("Popup/ToolTip/StagePortal/Desc"));
        }, false);
    }

    public int GetCurrentChapter()
    {
        return currentChapter;
    }

    [SerializeField]
    private GameObject alertLeftChapter;
    [SerializeField]
    private GameObject alertRightChapter;
    [SerializeField]
    private GameObject alertLeft;
    [SerializeField]
    private GameObject alertRight;
    /// <summary>
    /// The chapter arrow alerts turn on when any unlocked stage in an earlier or later chapter has
    /// a rewardable mission. Both stay off while StageMission content is locked.
    /// </summary>
    private void UpdateAlert()
    {
        alertLeftChapter.SetActive(false);
        alertRightChapter.SetActive(false);

        if(!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Stage, ContentsSubCategory.StageMission))
        {
            return;
        }

        if(currentChapter > 1) 
        {
            // Checks chapters 1 up to the one before the current chapter and stops at the first
            // hit.
            for(int i = 1; i < currentChapter; ++i)
            {
                if(stageDatas[i].Exists(x=>!x.isLock && Singleton<DataManager>.Instance.HasRewardableStageMissionData(i, x.stage)))
                {
                    alertLeftChapter.SetActive(true);
                    break;
                }
            }
        }

        if(currentChapter < stageDatas.Count)
        {
            // Checks every chapter after the current one, up to the last key.
            for(int i = currentChapter + 1; i <= stageDatas.Count; ++i)
            {
                if(stageDatas[i].Exists(x=>!x.isLock && Singleton<DataManager>.Instance.HasRewardableStageMissionData(i, x.stage)))
                {
                    alertRightChapter.SetActive(true);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Estimates the first visible item from the scroll position and flags rewardable unlocked
    /// stages beyond either edge of the view.
    /// </summary>
    public void CheckStageListScroll()
    {
        alertRight.SetActive(false);
        alertLeft.SetActive(false);

        if(!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Stage, ContentsSubCategory.StageMission))
        {
            return;
        }

        // For example, with 12 stages and 5 shown, deltaCount is 6. At position 0.5, currentIdx is
        // 3, so items 8 to 11 decide the right alert and items 0 to 2 decide the left one.
        var deltaCount = stageDatas[currentChapter].Count -1 - stageListShowCount;
        int currentIdx = Mathf.RoundToInt((deltaCount) * stageScroll.horizontalNormalizedPosition);
        // Keeps the estimate from running past the last starting index the list can reach.
        if(currentIdx > deltaCount)
        {
            currentIdx = deltaCount;
        }
        if(currentIdx + stageListShowCount < stageDatas[currentChapter].Count)
        {
            for(int i =  currentIdx + stageListShowCount ; i < stageDatas[currentChapter].Count; ++i)
            {
                if(!stageDatas[currentChapter][i].isLock && Singleton<DataManager>.Instance.HasRewardableStageMissionData(currentChapter, stageDatas[currentChapter][i].stage))
                {
                    alertRight.SetActive(true);
                    break;
                }
            }
        }

        if(currentIdx > 0)
        {
            for(int i = 0; i < currentIdx; ++i)
            {
                if(!stageDatas[currentChapter][i].isLock && Singleton<DataManager>.Instance.HasRewardableStageMissionData(currentChapter, stageDatas[currentChapter][i].stage))
                {
                    alertLeft.SetActive(true);
                    break;
                }
            }
        }
    }
}
