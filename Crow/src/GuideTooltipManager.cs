/*
 * Drives the in-game guide-mission hints: after a delay it allows guides to show, plays each
 * mission's dialogue once, then points a pooled tooltip at the UI object the player should touch
 * next. StartGuideShowTime starts CheckGuideShowTime, which sets isShowGuide and asks UIManager to
 * refresh. The UI then calls ShowGuideTooltip whenever the mission changes. ShowTooltip picks a
 * tutorial step by resolving each entry's Target path through GetTargetString and
 * FindTargetGameObject. The manager keeps currentIdx, currentStep, currentInfo and currentGo as
 * shared state, which UpdateTootip and LateUpdate use to place the tooltip and block raycasts
 * around it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using UnityEngine;

/// <summary>
/// A scene singleton that owns a single reused GuideTooltip instance and the per-mission progress
/// state. It also remembers which missions have already shown their dialogue, so each one plays
/// only once until ResetForAccountSwitch clears the list.
/// </summary>
public class GuideTooltipManager : Singleton<GuideTooltipManager> {
    // 가이드툴팁 풀러
    private ObjectPooler<AlertObject> alertPooler = new ObjectPooler<AlertObject>("Prefabs/");

    // 현재 가이드툴팁
    GuideTooltip tooltip;

    // exception tooltip
    [SerializeField] TutorialException[] tutorialExceptions;

    /// <summary>
    /// Index of the guide mission whose show timer was last started; -1 means no timer has been
    /// started since creation or the last account reset.
    /// </summary>
    private int startedShowTimeIdx = -1;
    
    /// <summary>
    /// 가이드툴팁 숨기기
    /// </summary>
    public void HideGuideTooltip() {
        if (tooltip != null) tooltip?.gameObject.SetActive(false);

        // The raycast block is cleared even when no tooltip exists, so hiding never leaves the
        // screen partly blocked.
        PopupManager.Instance.HideBlockRaycast();
    }

    /// <summary>
    /// 가이드 표시 준비 여부
    /// </summary>
    public bool IsGuideShowReady { get { return isShowGuide; } }

    /// <summary>
    /// Stays false until CheckGuideShowTime finishes its wait; ShowGuideTooltip does nothing while
    /// it is false.
    /// </summary>
    private bool isShowGuide;
    /// <summary>
    /// Handle to the running CheckGuideShowTime, kept so a new start or an account reset can stop
    /// the previous timer.
    /// </summary>
    Coroutine guideShowCoroutine;
    /// <summary>
    /// Wait value passed to Yielders.Get for the lowest-sorted (first) guide mission instead of
    /// that mission's own Show_Time.
    /// </summary>
    private const int FIRST_GUIDE_SHOW_TIME = 5;
    /// <summary>
    /// Restarts the show timer for the current guide mission, and does nothing if the mission has
    /// no tutorial rows.
    /// </summary>
    public void StartGuideShowTime() {
        DataManager.GuideMissionData guide = DataManager.Instance.GetGuideMission();

        if (guide == null || guide.tutorials == null || guide.tutorials.Length == 0) return;

        // The first mission is the one whose idx equals the smallest guide sort index in the data.
        bool isFirstGuideMission = guide.idx == DataManager.Instance.GetMinGuideSortIndex();

        // For the first mission a repeat call keeps the timer already running instead of
        // restarting it, so the 5-unit wait is not pushed back every time this is called. Other
        // missions always restart their timer.
        if (isFirstGuideMission && startedShowTimeIdx == guide.idx) return;

        if (guideShowCoroutine != null) StopCoroutine(guideShowCoroutine);

        // For example, the first mission waits FIRST_GUIDE_SHOW_TIME (5); any other mission waits
        // the Show_Time of its first tutorial row.
        int showTime = isFirstGuideMission ? FIRST_GUIDE_SHOW_TIME : guide.tutorials[0].Show_Time;
        startedShowTimeIdx = guide.idx;
        guideShowCoroutine = StartCoroutine(CheckGuideShowTime(showTime));
    }

    /// <summary>
    /// Returns the manager to its initial state so the next account starts with no timer, no
    /// readiness and no dialogues marked as seen. The visible tooltip is left as it is.
    /// </summary>
    public void ResetForAccountSwitch() {
        if (guideShowCoroutine != null) StopCoroutine(guideShowCoroutine);
        
        guideShowCoroutine = null;
        isShowGuide = false;
        startedShowTimeIdx = -1;
        // Clearing this list lets every mission's dialogue play again for the new account.
        isShowDialogue.Clear();
    }

    /// <summary>
    /// Timer coroutine that gates the guides: readiness is false during the wait and becomes true
    /// afterward, and the UI is then told to refresh so ShowGuideTooltip runs again.
    /// </summary>
    IEnumerator CheckGuideShowTime(int showTime) {
        // 가이드 보여줄 조건에 도달하기 전 초기화
        isShowGuide = false;

        // A Show_Time of zero or less skips the wait, so readiness is set within the same call.
        if (showTime > 0) yield return Yielders.Get(showTime);

        // 가이드 보여줄 조건 도달.
        isShowGuide = true;
        
        // HasInstance is checked so the refresh does not create a UIManager when none exists yet.
        if (Singleton<UIManager>.HasInstance) Singleton<UIManager>.Instance.UpdateGuideMission();
    }

    /// <summary>
    /// UI에서 가이드 미션 변경때마다 호출합니다
    /// </summary>
    /// <param name="guide"></param>
    public void ShowGuideTooltip(DataManager.GuideMissionData guide) {
        // 준비가 되지않은 경우 표시 X.
        if (!isShowGuide) return;

        // 대사 출력
        if (isShowDialogue.Contains(guide.idx) == false) {
            // Collects dialogue lines from every tutorial row of this mission, in array order.
            List<PopupDialogue.Data> toShowDatas = new List<PopupDialogue.Data>();
            // 출력 규칙에 'None' 있으면 표시 X, 표시메세지가 비어있으면 표시 X.
            for (int i = 0; i < guide.tutorials.Length; i++) {
                var tutorialInfo = guide.tutorials[i];
                // The literal key "None" marks a row with no dialogue; it is skipped before
                // translation is attempted.
                if (tutorialInfo.Msg_Desc == "None") continue;

                string msg = TextManager.Get(tutorialInfo.Msg_Desc);

                // A key that translates to empty or whitespace also produces no line.
                if (string.IsNullOrWhiteSpace(msg)) continue;

                toShowDatas.Add(new PopupDialogue.Data() {
                    costumeSet = tutorialInfo.Target,
                    direction = tutorialInfo.Msg_Position,
                    message = msg
                });
            }
            // When no row yields a line, the mission is not marked as seen and the method falls
            // through to the tooltip logic right away.
            if (toShowDatas.Count > 0) {
                // If another popup is open, the method returns without marking the mission as
                // seen, so the dialogue is tried again on the next call.
                if (PopupManager.Instance.isOpen) return;

                // The list is copied to an array before the callback, so the popup receives a
                // fixed set of lines.
                var dialogueDatas = toShowDatas.ToArray();
                PopupManager.Instance.Open<PopupDialogue>((x) => {
                        x.SetData(dialogueDatas);
                }, false);
                // Marks the mission so later calls skip the dialogue and go on to the tooltip.
                isShowDialogue.Add(guide.idx);

                // 다이얼로그 표시 중에는 툴팁 숨기기.
                HideGuideTooltip();
                // No tooltip is shown in the same call as a dialogue; the tooltip appears on a
                // later call, after the mission is marked as seen.
                return;
            }
        }
        
        // The five growth mission types listed below get no tooltip at all outside normal battle;
        // only the raycast block is cleared.
        MissionType missionType = guide.info.Mission_Type;
        // 일반 전투가 아닐 때 몇가지 가이드는 완전히 숨겨야 함.
        if ((missionType == MissionType.Growth_High_Level
           || missionType == MissionType.Growth_StatGrow_Level
           || missionType == MissionType.Growth_LevelStatGrow_Level
           || missionType == MissionType.Growth_Treasure_Level
           || missionType == MissionType.Growth_Treasure_Level_Count)
          && BattleManager.Instance.type != BattleManager.Type.Normal) {
            PopupManager.Instance.HideBlockRaycast();
            return;
        }

        // Reached only when the guide is ready and this mission's dialogue is either already shown
        // or has no lines.
        ShowTooltip(guide);
    }

    /// <summary>
    /// Pushes the current step's data and target object to the tooltip, then blocks or unblocks
    /// raycasts around the tooltip's rect. ShowTooltip calls it each time, so the position follows
    /// the target.
    /// </summary>
    public void UpdateTootip() {
        // update과정에서 위치 조정 필요
        if (tooltip != null && currentInfo != null) {
            // Msg_Desc is translated again on every call, and any Msg_Position or Action that
            // GetTargetString changed on currentInfo is picked up here.
            tooltip.SetData(currentInfo.Step, currentGo, currentInfo.Msg_Position, 
                            TextManager.Get(currentInfo.Msg_Desc), currentInfo.Action);
        }

        // 타겟에 레이캐스트 막기
        if (tooltip != null && tooltip.IsTarget && currentGo != null && currentGo.activeSelf) {
            // The block uses the tooltip's rect, and it is set only when the tooltip reports
            // IsTarget and the target object is still active.
            PopupManager.Instance.BlockRaycast(tooltip.GetRect());
        } else {
            PopupManager.Instance.HideBlockRaycast();
        }
    }

    /// <summary>
    /// Index of the mission the step state belongs to; a different guide.idx in ShowTooltip clears
    /// the step state.
    /// </summary>
    int currentIdx = 0;
    /// <summary>
    /// Step number now shown; compared with the newly chosen step so the tooltip is only refreshed
    /// when the step changes.
    /// </summary>
    int currentStep = 0;
    /// <summary>
    /// Tutorial row backing the visible tooltip; it is read by UpdateTootip and may be null before
    /// any step is chosen.
    /// </summary>
    Chart.TutorialInfo currentInfo;
    /// <summary>
    /// Scene object the tooltip points at; LateUpdate and UpdateTootip check it to decide whether
    /// to block raycasts.
    /// </summary>
    GameObject currentGo;
    /// <summary>
    /// Chooses which tutorial step to display. Incomplete rows are used while guide.currentStep is
    /// below Mission_Value, and rows marked Mission_Complete are used after that. The chosen row's
    /// resolved target becomes currentGo.
    /// </summary>
    void ShowTooltip(DataManager.GuideMissionData guide) {
        // Switching missions drops the old step, target and row, and hides the tooltip, so no
        // stale pointer stays on screen.
        if (currentIdx != guide.idx) {
            currentIdx = guide.idx;
            currentStep = 0;
            currentGo = null;
            currentInfo = null;

            if (tooltip != null) tooltip.gameObject.SetActive(false);
            PopupManager.Instance.HideBlockRaycast();
        }

        // 튜토리얼 가이드 툴팁 표시
        if (guide.currentStep < guide.info.Mission_Value) {
            Chart.TutorialInfo[] tutorialInfos = guide.tutorials;
            int step = 0;
            // Recomputed from scratch each call. If no row resolves to an active object, currentGo
            // stays null and the tooltip is not reactivated.
            currentGo = null;
            // mission_complete 아직 미완료
            for (int i = 0; i < tutorialInfos.Length; i++) {
                if (!tutorialInfos[i].Mission_Complete) {
                    string targetString = GetTargetString(guide.info.Mission_Type, guide.info.Mission_Id, tutorialInfos[i]);
                    GameObject go = FindTargetGameObject(guide.info.Mission_Type, targetString);
                    // activeSelf is required here, so a row whose object exists but is switched
                    // off is skipped.
                    if (go != null && go.activeSelf) {
                        step = tutorialInfos[i].Step;
                        currentGo = go;

                        // 스킬 장착.
                        if (guide.info.Mission_Type == MissionType.Skill_Equip) {
                            var skillData = DataManager.Instance.GetTable<User.SkillData>("SkillData");
                            var skillListData = DataManager.Instance.GetSkillListDatas();
                            SkillList.Data toEquipSkill = null;
                            for (int j = 0; j < skillListData.Count; ++j) {
                                var target = skillListData[j];
                                if (target.limitInfo.Skill_Type != Chart.SkillType.Active) continue;
                                if (target.level <= 0) continue;
                                if (skillData.IsEquip(target.id)) continue;

                                // For example, with unequipped Sort_Index values 3 and 7, the
                                // skill with 7 is chosen, whatever order the list is in.
                                if (toEquipSkill == null || target.limitInfo.Sort_Index > toEquipSkill.limitInfo.Sort_Index) {
                                    toEquipSkill = target;
                                    continue;
                                }
                            }

                            // 장착 대상이 현재 선택된 스킬과 다르면 진행하지 않기
                            if (toEquipSkill != null
                                && UIManager.Instance.GetPopup<MainPopupSkill>() != null
                                && UIManager.Instance.GetPopup<MainPopupSkill>().GetCurrentSkill() != toEquipSkill)
                                break;
                        }
                        // 무기 장착.
                        if (guide.info.Mission_Type == MissionType.Equipment_Weapon_Equip
                            && tutorialInfos[i].Target.Contains("{0}")) {

                            // The weapon to equip is the last obtainable weapon in list order that
                            // has level above 0 and is not equipped; the scan goes backward to
                            // find it first.
                            var obtainableData = DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Weapon);

                            EquipmentList.Data toEquipData = null;
                            for (int k = obtainableData.Count - 1; k >= 0; --k) {
                                if (obtainableData[k].level <= 0) continue;
                                if (obtainableData[k].isEquip) continue;

                                toEquipData = obtainableData[k];
                                break;
                            }

                            var popup = UIManager.Instance.GetPopup<MainPopupEquipment>();
                            // With nothing to equip, or with the equipment popup showing a
                            // different weapon, the scan stops on this row.
                            if (toEquipData == null) break;
                            if (popup?.GetEquipmentData()?.id != toEquipData.id) break;
                        }

                        // 스테이지 이동.
                        if (guide.info.Mission_Type == MissionType.Main_Stage_Enter || guide.info.Mission_Type == MissionType.Main_Stage_Clear) {
                            var popup = PopupManager.Instance.GetCurrentPopup<PopupStageSelect>();
                            // On the stage selection popup, when the shown chapter is not the
                            // mission's chapter, the target becomes the left or right arrow that
                            // moves toward it, and the scan stops.
                            if (popup != null && tutorialInfos[i].Target.Contains("stage_select_frame")) {
                                int popupChapter = popup.GetCurrentChapter();
                                int missionChapter = DataManager.Instance.GetStageData(BattleManager.Type.Normal, guide.info.Mission_Id).Chapter_Info;

                                if (popupChapter != missionChapter) {
                                    // For example, popup chapter 2 and mission chapter 4 points at
                                    // button_right; chapter 5 would point at button_left.
                                    if (popupChapter < missionChapter) {
                                        currentGo = GameObject.Find("stage_select_frame/button_right");
                                    } else {
                                        currentGo = GameObject.Find("stage_select_frame/button_left");
                                    }
                                    break;
                                }
                            }

                            var scData = popup?.GetCurrentData();
                            // A row with a {0} placeholder stops the scan unless the selected
                            // stage data is the mission's stage, so later steps wait until that
                            // stage is selected.
                            if (tutorialInfos[i].Target.Contains("{0}") && (scData == null || scData.stage != guide.info.Mission_Id)) break;
                        }

                        // 사용자명 설정.
                        if (guide.info.Mission_Type == MissionType.NickName_Setting 
                            && PopupManager.Instance.GetCurrentPopup<PopupNickname>() != null) {

                            // In the nickname popup, the input field is pointed at once its text
                            // has changed, otherwise the OK button, and the scan always stops
                            // here.
                            if (PopupManager.Instance.GetCurrentPopup<PopupNickname>().InputIsChanged) {
                                currentGo = GameObject.Find("user_name/InputField");
                            } else {
                                currentGo = GameObject.Find("change/bt_ok");
                            }
                            break;
                        }

                        // These two specific steps end the scan, so rows after them are never
                        // chosen while their target is active.
                        if ((guide.info.Mission_Type == MissionType.Skill_Equip && tutorialInfos[i].Step == 3)
                            || (guide.info.Mission_Type == MissionType.Dungeon_Clear && tutorialInfos[i].Step == 2)) break;
                    }
                }
            }

            // Looks up the incomplete row matching the chosen step; when nothing matched, step
            // stays 0.
            var tooltipInfo = FindTutorialByStep(tutorialInfos, step, false);

            // 성과보상 예외처리
            if (guide.info.Mission_Type == MissionType.StageMission_Clear 
                && tooltipInfo != null 
                && tooltipInfo.Target.Contains("button_reward")) {

                // Only when the reward-button row is chosen: if no normal stage mission has
                // progress Failed and none has progress Complete, the tooltip is hidden and
                // nothing more is done for this call.
                bool existCompleted = BattleManager.Instance.normalStageMissionData.Exists((x) => x.progress == User.MissionProgressType.Failed);
                if (!existCompleted) {
                    bool existFailed = BattleManager.Instance.normalStageMissionData.Exists((x) => x.progress == User.MissionProgressType.Complete);
                    if (!existFailed) {
                        HideGuideTooltip();
                        return;
                    }
                }
            }

            // A tooltip that was never taken from the pool or is hidden counts as inactive, which
            // forces a refresh even when the step is unchanged.
            bool inactiveTooltip = tooltip == null || !tooltip.gameObject.activeSelf;
            // 메인 포커스는 그대로지만, 계산을 위해 현재 엠트리의 스텝을 채운다
            if (currentGo != null && ((step != currentStep) || inactiveTooltip)) {
                // currentStep and currentInfo change only together with a found target, so a call
                // that finds no target keeps the previous row.
                currentStep = step;
                currentInfo = tooltipInfo;

                if (tooltip == null) {
                    // The tooltip is taken from the pool only once and reused afterward;
                    // PutTooltip returns an instance to the pool.
                    tooltip = alertPooler.Get("guide_tooltip") as GuideTooltip;
                }
                tooltip.gameObject.SetActive(true);
            }

            // Always called, even when no target was found, so the raycast block is cleared in
            // that case.
            UpdateTootip();
        } else {
            // 후속 단계가 없는 경우 현재 엠트리 상태 및 스텝을 표시

            Chart.TutorialInfo[] tutorialInfos = guide.tutorials;
            // After the mission value is reached, the completion rows are searched instead.
            int step = 0;
            currentGo = null;
            // mission_complete 아직 완료상태
            for (int i = 0; i < tutorialInfos.Length; i++) {
                if (tutorialInfos[i].Mission_Complete) {
                    string targetString = GetTargetString(guide.info.Mission_Type, guide.info.Mission_Id, tutorialInfos[i]);
                    GameObject go = FindTargetGameObject(guide.info.Mission_Type, targetString);
                    // Unlike the incomplete branch, activeSelf is not checked and the first
                    // matching row wins.
                    if (go != null) {
                        currentGo = go;
                        step = tutorialInfos[i].Step;
                        break;
                    }
                }
            }

            bool inactiveTooltip = tooltip == null || !tooltip.gameObject.activeSelf;
            if (currentGo != null && ((step != currentStep) || inactiveTooltip)) {
                currentStep = step;
                // The completion row is looked up with missionComplete true, matching how it was
                // found above.
                currentInfo = FindTutorialByStep(tutorialInfos, step, true);

                if (tooltip == null) {
                    tooltip = alertPooler.Get("guide_tooltip") as GuideTooltip;
                }

                tooltip.gameObject.SetActive(true);
            }

            UpdateTootip();
        }

        // 스테이지 이동.
        if (guide.info.Mission_Type == MissionType.Main_Stage_Enter || guide.info.Mission_Type == MissionType.Main_Stage_Clear) {
            // Runs after either branch, so the stage list keeps scrolling to the mission's stage
            // while the stage selection popup is current.
            if (PopupManager.Instance.GetCurrentPopup<PopupStageSelect>() != null)
                PopupManager.Instance.GetCurrentPopup<PopupStageSelect>().ScrollStageList(guide.info.Mission_Id);
        }
    }

    /// <summary>
    /// Runs every frame after Update, so the raycast block follows the tooltip's rect while the
    /// target stays active in the hierarchy.
    /// </summary>
    private void LateUpdate() {
        if (tooltip != null && tooltip.gameObject.activeSelf && currentGo != null) {
            // When the target or a parent is hidden, the block is removed but the tooltip stays
            // active.
            if (currentGo.activeInHierarchy == false) {
                PopupManager.Instance.HideBlockRaycast();
                return;
            }

            if (tooltip.IsTarget) {
                PopupManager.Instance.BlockRaycast(tooltip.GetRect());
            }
        }
    }

    /// <summary>
    /// Waits 0.5 through Yielders.Get and then runs the normal tooltip selection for the given
    /// mission.
    /// </summary>
    IEnumerator DelayShowTooltip(DataManager.GuideMissionData guide) {
        yield return Yielders.Get(0.5f);
        ShowTooltip(guide);
    }

    /// <summary>
    /// Resolves a target path to a scene object. An empty path gives null, which is how
    /// GetTargetString's "" return hides a row.
    /// </summary>
    private GameObject FindTargetGameObject(MissionType type, string targetPath) {
        // Target이 없으면 null
        if (string.IsNullOrEmpty(targetPath)) return null;

        // Target 오브젝트 있으면 그것          
        GameObject obj = GameObject.Find(targetPath);

        // 스킬 사용의 경우를 제외하고는 반환.
        if (!(type == MissionType.Skill_Use && (targetPath.Contains("skill_list") || targetPath == "any_skill"))) return obj;

        // 스킬 호출의 경우. Target(only activeSelf) 없으면 SkillBtn 중 sibling index가 가장 작은 것
        if (obj == null) {
            // For skill-use targets not found by path, the active, enabled SkillButton under a
            // SkillList named "skill_list" with the lowest SkillListItem sibling index is chosen.
            // For example, buttons at siblings 2 and 0 give the one at 0.
            SkillButton[] skillButtons = FindObjectsByType<SkillButton>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            int minIndex = int.MaxValue;
            for (int i = 0; i < skillButtons.Length; ++i) {
                var btn = skillButtons[i];
                if (!btn.isActiveAndEnabled) continue;

                var skillList = btn.GetComponentInParent<SkillList>();
                if (skillList?.gameObject.name != "skill_list") continue;

                var skillListItem = btn.GetComponentInParent<SkillListItem>();
                // A button without a SkillListItem parent gets int.MaxValue, so it is taken only
                // when no other candidate has been found.
                int curIndex = skillListItem != null ? skillListItem.transform.GetSiblingIndex() : int.MaxValue;

                // The first valid button is always taken, even at int.MaxValue; after that a
                // button replaces it only with a strictly smaller index.
                if (obj != null && curIndex >= minIndex) continue;

                minIndex = curIndex;
                obj = btn.gameObject;
            }
        }

        return obj;
    }

    /// <summary>
    /// Turns a row's Target into a concrete path for the current UI state. Returning "" means no
    /// target this call. Some cases also change info.Msg_Position or info.Action, and because the
    /// row is a shared reference those changes persist in the mission's tutorial array.
    /// </summary>
    private string GetTargetString(MissionType type, int id, Chart.TutorialInfo info) {
        switch (type) {

            // 지정 스테이지 UP
            case MissionType.Main_Stage_Enter:
            case MissionType.Main_Stage_Clear: {
                    // The placeholder is filled with id - 1; for example, Mission_Id 12 gives
                    // index 11.
                    if (info.Target.Contains("{0}")) return string.Format(info.Target, id - 1);
                    // A stage-clear row without a placeholder has no target while a normal battle
                    // is on a boss stage.
                    if (type == MissionType.Main_Stage_Clear
                        && BattleManager.Instance.type == BattleManager.Type.Normal
                        && DataManager.Instance.GetStageData(BattleManager.Type.Normal, BattleManager.Instance.currentStage).Stage_Type == StageType.Boss) return "";
                    break;
                }

            case MissionType.Growth_StatGrow_Level:
            case MissionType.Growth_LevelStatGrow_Level: {
                    if (info.Target.Contains("/button_enable")) {
                        // Growth level-up buttons always get their tooltip placed to the left.
                        info.Msg_Position = GuideTooltip.Direction.Left;
                    }
                    break;
                }

            case MissionType.Growth_Treasure_Level:
            case MissionType.Growth_Treasure_Level_Count: {
                    if (info.Target.Contains("/button_enable")) {
                        var growthRunes = DataManager.Instance.GetGrowthRuneDatas();

                        info.Msg_Position = GuideTooltip.Direction.Left;

                        if (growthRunes.Exists((x) => x.count > 0)) {
                            // Every "0" character in the target is replaced with the idx of the
                            // first rune whose count is above 0. For example,
                            // "rune_0/button_enable" with idx 3 becomes "rune_3/button_enable".
                            return info.Target.Replace("0", growthRunes.Where((x) => x.count > 0).First().idx.ToString());
                        }
                    }
                    break;
                }
            // 무기 장착하기
            case MissionType.Equipment_Weapon_Equip: {
                    if (info.Target.Contains("{0}") || info.Target.Contains("button_equipment")) {
                        var popup = UIManager.Instance.GetPopup<MainPopupEquipment>();
                        // Tab 1 of the equipment popup is the one these weapon rows expect; any
                        // other tab or a closed popup gives no target.
                        if (popup == null || popup.CurrentEquipmentTab() != 1) return "";
                        var obtainableData = DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Weapon);

                        EquipmentList.Data[] sparkReady = obtainableData.Where((x) => x.level > 0 && !x.isEquip).ToArray();

                        if (sparkReady == null || sparkReady.Length == 0) break;
                        // The last weapon in list order with level above 0 that is not equipped,
                        // the same choice ShowTooltip's weapon check makes.
                        var targetData = sparkReady.Last<EquipmentList.Data>();

                        if (info.Target.Contains("{0}")) {
                            // Grade 1 places the tooltip to the left and any other grade places it
                            // on top.
                            if (targetData.limitInfo.Grade == 1) {
                                info.Msg_Position = GuideTooltip.Direction.Left;
                            } else {
                                info.Msg_Position = GuideTooltip.Direction.Top;
                            }
                        }

                        // Scroll target from grade: grade 3 gives (4 - 1) / 4 = 0.75, grade 4
                        // gives 0.5, grade 6 gives 0. Grades 1 and 2 scroll to 1.
                        if (targetData.limitInfo.Grade > 2) {
                            UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll((4 - (targetData.limitInfo.Grade - 2)) / 4f);
                        } else {
                            UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll(1);
                        }

                        if (info.Target.Contains("{0}")) {
                            // The placeholder gets the weapon's index in the full obtainable list,
                            // not in the filtered array.
                            int index = obtainableData.IndexOf(targetData);
                            return string.Format(info.Target, index);
                        } else {
                            if (info.Target.Contains("button_equipment")) {
                                // The equip button is only a target once the popup shows the
                                // chosen weapon; otherwise there is no target and the earlier slot
                                // row is used instead.
                                if (popup?.GetEquipmentData()?.id != targetData.id) return "";
                            }
                        }
                    }
                    break;
                }
            // 강화하기
            case MissionType.Equipment_Weapon_Level: {
                    // Same pattern as weapon equip, but the target is the last weapon with level
                    // above 0, equipped or not.
                    if (info.Target.Contains("{0}") || info.Target.Contains("bg_top_equipment/button_levelup")) {
                        var popup = UIManager.Instance.GetPopup<MainPopupEquipment>();
                        if (popup == null || popup.CurrentEquipmentTab() != 1) return "";

                        var obtainableData = DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Weapon);
                        
                        
                        EquipmentList.Data[] existData = obtainableData.Where((x) => x.level > 0).ToArray();
                        
                        if (existData != null && existData.Length > 0) {
                            // existData[Length - 1] is the last leveled weapon in list order.
                            EquipmentList.Data enhanceData = existData[existData.Length - 1];

                            if (info.Target.Contains("{0}")) {
                                if (enhanceData.limitInfo.Grade == 1) {
                                    info.Msg_Position = GuideTooltip.Direction.Left;
                                } else {
                                    info.Msg_Position = GuideTooltip.Direction.Top;
                                }
                            }

                            if (enhanceData.limitInfo.Grade > 2) {
                                UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll((4 - (enhanceData.limitInfo.Grade - 2)) / 4f);
                            } else {
                                UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll(1);
                            }

                            if (info.Target.Contains("{0}")) {
                                int index = obtainableData.IndexOf(enhanceData);
                                return string.Format(info.Target, index);
                            } else {
                                if (info.Target.Contains("bg_top_equipment/button_levelup")) {
                                    if (popup?.GetEquipmentData()?.id != enhanceData.id) return "";
                                }
                            }
                        }
                    }
                    break;
                }
            // Only mission id 11 with a placeholder is resolved here; other menu-touch rows keep
            // their raw Target.
            case MissionType.Menu_Touch: {
                    // id 11 : 무기 강화.
                    if (info.Target.Contains("{0}") && id == 11) {
                        var obtainableData = DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Weapon);
                        
                        EquipmentList.Data[] existData = obtainableData.Where((x) => x.level > 0).ToArray();

                        if (existData != null && existData.Length > 0) {
                            EquipmentList.Data enhanceData = existData[existData.Length - 1];
                            int index = obtainableData.IndexOf(enhanceData);
                            
                            // Uses a different scale from the equipment cases: (6 - Grade) / 6, so
                            // grade 3 gives 0.5 and grade 6 gives 0. The popup is not checked to
                            // be open, and the call is skipped when it is null.
                            UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll((6 - enhanceData.limitInfo.Grade) / 6f);
                            
                            return string.Format(info.Target, index);
                        }
                    }
                    break;
                }

            case MissionType.Equipment_Core_Equip: {
                    if (info.Target.Contains("{0}") || info.Target.Contains("button_equipment")) {
                        var popup = UIManager.Instance.GetPopup<MainPopupEquipment>();
                        // Core rows expect tab 2 of the equipment popup.
                        if (popup == null || popup.CurrentEquipmentTab() != 2) return "";

                        var obtainableData = DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Core);
                        
                        var sparkReady = obtainableData.Where((x) => x.level > 0 && !x.isEquip).ToArray();
                        
                        if (sparkReady != null && sparkReady.Length != 0) {
                            // The last core in list order with level above 0 that is not equipped.
                            var targetData = sparkReady.Last<EquipmentList.Data>();

                            if (info.Target.Contains("{0}")) {
                                if (targetData.limitInfo.Grade == 1) {
                                    info.Msg_Position = GuideTooltip.Direction.Left;
                                } else {
                                    info.Msg_Position = GuideTooltip.Direction.Top;
                                }
                            }

                            if (targetData.limitInfo.Grade > 2) {
                                UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll((4 - (targetData.limitInfo.Grade - 2)) / 4f);
                            } else {
                                UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll(1);
                            }

                            if (info.Target.Contains("{0}")) {
                                int index = obtainableData.IndexOf(targetData);
                                return string.Format(info.Target, index);
                            } else {
                                if (info.Target.Contains("button_equipment")) {
                                    if (popup?.GetEquipmentData()?.id != targetData.id) return "";
                                }
                            }
                        }
                    }
                    break;
                }
            case MissionType.Equipment_Core_Level: {
                    if (info.Target.Contains("{0}") || info.Target.Contains("bg_top_equipment/button_levelup")) {
                        var popup = UIManager.Instance.GetPopup<MainPopupEquipment>();
                        if (popup == null || popup.CurrentEquipmentTab() != 2) return "";

                        var obtainableData = DataManager.Instance.GetObtainableEquipmentListDatas(EquipmentList.Type.Core);
                        
                        var existData = obtainableData.Where((x) => x.level > 0).ToArray();
                        
                        if (existData != null && existData.Length > 0) {
                            // The last core with level above 0 in list order, equipped or not.
                            var enhanceData = existData[existData.Length - 1];

                            if (info.Target.Contains("{0}")) {
                                if (enhanceData.limitInfo.Grade == 1) {
                                    info.Msg_Position = GuideTooltip.Direction.Left;
                                } else {
                                    info.Msg_Position = GuideTooltip.Direction.Top;
                                }
                            }

                            if (enhanceData.limitInfo.Grade > 2) {
                                UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll((4 - (enhanceData.limitInfo.Grade - 2)) / 4f);
                            } else {
                                UIManager.Instance.GetPopup<MainPopupEquipment>()?.Scroll(1);
                            }

                            if (info.Target.Contains("{0}")) {
                                int index = obtainableData.IndexOf(enhanceData);
                                return string.Format(info.Target, index);
                            } else {
                                if (info.Target.Contains("bg_top_equipment/button_levelup")) {
                                    if (popup?.GetEquipmentData()?.id != enhanceData.id) return "";                                
                                }
                            }
                        }
                    }
                    break;
                }
            case MissionType.Skill_Level:
            case MissionType.Skill_Equip:
            case MissionType.Skill_Level_Count: {
                    // All three skill mission types force the row's action to Focus, whether or
                    // not a placeholder is present.
                    info.Action = Chart.TutorialAction.Focus;
                    if (info.Target.Contains("{0}")) {
                        var popup = UIManager.Instance.GetPopup<MainPopupSkill>();
                        if (popup != null && popup.CurrentTab() == 0) {
                            var dataList = DataManager.Instance.GetSkillListDatas();
                            if (dataList != null) {
                                var userSkillData = DataManager.Instance.GetTable<User.SkillData>("SkillData");
                                // Only active skills are counted, in ascending Sort_Index order;
                                // the placeholder index is a position in this ordered list.
                                var orderedAllData = dataList
                                                     .Where((x) => x.limitInfo.Skill_Type == Chart.SkillType.Active)
                                                     .OrderBy((x) => x.limitInfo.Sort_Index).ToArray();

                                if (orderedAllData != null && orderedAllData.Length != 0) {
                                    var filteredData = new SkillList.Data[0];
                                    if (type == MissionType.Skill_Equip) {
                                        filteredData = orderedAllData
                                                    .Where((x) => x.level > 0
                                                                && !userSkillData.IsEquip(x.id)).ToArray();
                                    } else {
                                        filteredData = orderedAllData
                                                    .Where((x) => x.level > 0).ToArray();
                                    }

                                    if (filteredData != null && filteredData.Length != 0) {
                                        // The target is the last filtered skill, which is the one
                                        // with the highest Sort_Index, matching ShowTooltip's
                                        // skill-equip choice.
                                        var targetData = filteredData.LastOrDefault();

                                        // When the popup already shows that skill, this row has no
                                        // target, so the guide moves past the selection step.
                                        if (popup.GetCurrentSkill() == targetData) return "";
                                        int index = Array.IndexOf(orderedAllData, targetData);

                                        popup.ScrollToActiveSkill(index);

                                        // Positions 5 and beyond get the tooltip placed on top.
                                        if (index >= 5) {
                                            info.Msg_Position = GuideTooltip.Direction.Top;
                                        }
                                        return string.Format(info.Target, index);
                                    }
                                }
                            }
                        }
                    }
                    break;
                }
            case MissionType.StageMission_Clear: {
                    // 보상 버튼이 대상인 경우
                    if (info.Target.Contains("button_reward")) {
                        // Rewrites the reward path by progress: if any mission is Complete the
                        // reward button stays; otherwise any Failed mission gives the retry
                        // button, and otherwise the progress button.
                        bool existCompleted = BattleManager.Instance.normalStageMissionData.Exists((x) => x.progress == User.MissionProgressType.Complete);
                        bool existFailed = BattleManager.Instance.normalStageMissionData.Exists((x) => x.progress == User.MissionProgressType.Failed);
                        if (!existCompleted) {
                            if (existFailed) {
                                return info.Target.Replace("button_reward", "button_retry");
                            }
                            return info.Target.Replace("button_reward", "button_progress");
                        }
                    }
                    break;
                }
            // 던전 클리어.
            case MissionType.Dungeon_Clear: {
                    // The enter button is not a target while the dungeon detail popup shows a
                    // dungeon whose type, cast to int, differs from the mission id.
                    if (info.Target.Contains("normal/button_enter")
                        && PopupManager.Instance.GetCurrentPopup<PopupDungeonDetail>() != null
                        && (int)PopupManager.Instance.GetCurrentPopup<PopupDungeonDetail>().GetDungeonType() != id) {
                        return "";
                    }
                    break;
                }
            // 아바타 강화하기를 눌러주세요
            // 아바타 한계 강화하기를 눌러주세요
            case MissionType.Equipment_Avatar_Level:
            case MissionType.Equipment_Avatar_Limit_Level: {
                    // The level-up button only counts as the target when the equipment popup shows
                    // the mission's avatar.
                    if (info.Target.Contains("bg_avatar/button_levelup")
                        && UIManager.Instance.GetPopup<MainPopupEquipment>() != null
                        && id != UIManager.Instance.GetPopup<MainPopupEquipment>().GetCurrentAvatarId()) {
                        return "";
                    }
                    // The same path is checked against both the level-up and the limit-up popups,
                    // so whichever one is current must show the mission's avatar.
                    if (info.Target.Contains("move/button_levelup")) {
                        if (PopupManager.Instance.GetCurrentPopup<PopupAvatarLevelup>() != null
                            && PopupManager.Instance.GetCurrentPopup<PopupAvatarLevelup>().GetAvatarId() != id) {
                            return "";
                        }
                        if (PopupManager.Instance.GetCurrentPopup<PopupAvatarLimitup>() != null
                            && PopupManager.Instance.GetCurrentPopup<PopupAvatarLimitup>().GetAvatarId() != id) {
                            return "";
                        }
                    }
                    break;
                }
        }
        // Cases that break, and mission types not listed, use the row's Target unchanged.
        return info.Target;
    }

    // step과 mission_complete 값이 입력 파라미터와 일치하는 엔트리 검출.
    private static Chart.TutorialInfo FindTutorialByStep(Chart.TutorialInfo[] tutorials, int step, bool missionComplete) {
        if (tutorials == null) {
            return null;
        }
        
        for (int i = 0; i < tutorials.Length; ++i) {
            var tutorialInfo = tutorials[i];
            if (tutorialInfo.Step == step && tutorialInfo.Mission_Complete == missionComplete) {
                return tutorialInfo;
            }
        }

        return null;
    }

    // 모든 대상 활성화 비활성화 시키기.
    public void EnableType<T>(bool enable, GameObject exceptionGo = null) where T : MonoBehaviour {
        T[] count = FindObjectsByType<T>(FindObjectsSortMode.None);
        for (int i = 0; i < count.Length; i++) {
            if (exceptionGo != null && exceptionGo == count[i].gameObject) continue;

            count[i].enabled = enable;
        }
    }

    // 특정 타입 여러개 활성화/비활성화
    public void EnableType<T>(bool enable, List<GameObject> exceptionGos = null) where T : MonoBehaviour {
        T[] count = FindObjectsByType<T>(FindObjectsSortMode.None);
        for (int i = 0; i < count.Length; i++) {
            if (exceptionGos != null && exceptionGos.Contains(count[i].gameObject)) continue;

            count[i].enabled = enable;
        }
    }

    // 툴팁을 풀에 반환.
    public void PutTooltip(GuideTooltip tooltip) {
        // Returns the given tooltip to the pool, but the manager's own tooltip field is not
        // cleared here.
        alertPooler.Put(tooltip);
    }

    /// <summary>
    /// Mission idx values whose dialogue has already been opened; checked with Contains before
    /// building dialogue lines.
    /// </summary>
    List<int> isShowDialogue = new List<int>();

    [Serializable]
    class TutorialException {
        public int tutorialId;
        public int step;
        public string focusObj;
    }
}
