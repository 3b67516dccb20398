/*
 * Drives the skill level-up popup. SetData emits any pending log entries, resets the effect
 * animations, caches the main skill popup and the skill, then calls UpdatePopup, which fills the
 * level, effect, cost, navigation and button state. ClickLevelup spends SkillMTL, raises the level
 * locally, logs the step, refreshes and notifies other systems; at max level with limit room left,
 * it opens the limit popup instead. Log entries collect in trainingLog and are emitted when Add or
 * Take returns a snapshot: on navigation, close, disable, pause and completion. CompleteLevelup is
 * deferred until ClickLevelupComplete.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupSkillLevelup : Popup
{
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private SkillListItem skillItem;
    [SerializeField]
    private Text currentLevelText;
    [SerializeField]
    private Text nextLevelText;
    [SerializeField]
    private Text maxLevelText;
    [SerializeField]
    private Text currentEffectText;
    [SerializeField]
    private Text coolTimeText;
    [SerializeField]
    private Text manaText;
    [SerializeField]
    private StatAbilityList statList;
    [SerializeField]
    private CostItem hasCostItem;
    [SerializeField]
    private CostItem needCostItem;
    [SerializeField]
    private GameObject leftObj;
    [SerializeField]
    private GameObject rightObj;
    [SerializeField]
    private GameObject levelupObj;
    [SerializeField]
    private GameObject needLimitObj;
    [SerializeField]
    private ButtonUtil levelupButton;

    /// <summary>
    /// Subtracted from the space left in the parent when a passive skill's effect text is stretched
    /// down to the parent's bottom edge.
    /// </summary>
    private const float EffectTextBottomPadding = 8f;
    /// <summary>
    /// Lower bound for best-fit shrinking, capped by Mathf.Min at the text's own font size so the
    /// minimum never exceeds the maximum.
    /// </summary>
    private const int EffectTextMinFontSize = 22;

    /// <summary>
    /// The height is captured once, from the first layout, so later calls start from the designed
    /// height rather than a previously stretched one.
    /// </summary>
    private bool hasDefaultEffectTextHeight;
    private float defaultEffectTextHeight;
    private SkillList.Data data;
    private MainPopupSkill mainPopup;
    /// <summary>
    /// Set by each successful level-up and cleared in ClickLevelupComplete, so CompleteLevelup runs
    /// once per batch of level-ups and not at all if none happened.
    /// </summary>
    private bool hasPendingGameplayCompletion;
    /// <summary>
    /// Collects level-up records between flushes; Add may return a finished snapshot, and Take
    /// returns whatever is still pending.
    /// </summary>
    private readonly SkillTrainingLogBatch<RecoveryAudit.Context> trainingLog = new SkillTrainingLogBatch<RecoveryAudit.Context>();

    public override void Open()
    {
        base.Open();
    }

    public void SetData(SkillList.Data skillData)
    {
        // Pending entries are emitted before another skill replaces data.
        FlushTrainingLog();
        InitEffect();

        // Cached for the arrow checks in UpdatePopup, so it must be set before that call.
        mainPopup = UIManager.Instance.GetCurrentPopup<MainPopupSkill>();
        data = skillData;

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        skillItem.SetData(data);

        var sb = new System.Text.StringBuilder();

        sb.Append(data.level.ToLevelString());
        currentLevelText.text = sb.ToString();

        // Below the cap the next level is level+1; at the cap sb still holds the current level, so
        // both texts match (level 10 of max 10 shows 10 twice).
        if (data.level < data.limitInfo.Max_Level)
        {
            sb.Clear();
            sb.Append((data.level + 1).ToLevelString());
            nextLevelText.text = sb.ToString();
        }
        else
        {
            nextLevelText.text = sb.ToString();
        }

        maxLevelText.text = "Max " + data.limitInfo.Max_Level.ToLevelString();

        bool isActiveSkill = data.limitInfo.Skill_Type == Chart.SkillType.Active;

        currentEffectText.text = data.GetSkillDesc();
        // Run after the description is set; passive skills, which show no cooldown or mana lines,
        // get a taller text area.
        UpdateEffectTextLayout(isActiveSkill);

        if (isActiveSkill)
        {
            coolTimeText.text = string.Format(TextManager.Get("Skill/Equip_Effect/Desc/CoolDown"), data.limitInfo.Cool_Time.ToCoolTimeText());
            manaText.text = string.Format(TextManager.Get("Skill/Equip_Effect/Desc/ConsumeMp"), data.GetUseMP().ToCurrencyString());
        }
        else
        {
            coolTimeText.text = "";
            manaText.text = "";
        }

        statList.UpdateList(new List<StatAbilityList.Data>
        {
            SkillLevelupPreview.Create(data)
        });

        hasCostItem.Set(Chart.CostType.SkillMTL);
        needCostItem.Set(Chart.CostType.SkillMTL, data.GetLevelupPrice());

        // Each arrow is shown only if the main popup reports a skill in that direction that can be
        // levelled.
        leftObj.SetActive(mainPopup.HasLevelupSkillData(data, false));
        rightObj.SetActive(mainPopup.HasLevelupSkillData(data, true));

        // Three states: max level and max limit shows a disabled button; max level with limit left
        // shows the limit prompt; otherwise the button is enabled only if SkillMTL covers the
        // price.
        if (data.level >= data.limitInfo.Max_Level)
        {
            if (data.limitInfo.Limit >= data.maxLimit)
            {
                needLimitObj.SetActive(false);
                levelupObj.SetActive(true);
                levelupButton.Disable();
            }
            else
            {
                needLimitObj.SetActive(true);
                levelupObj.SetActive(false);
            }
        }
        else
        {
            needLimitObj.SetActive(false);
            levelupObj.SetActive(true);
            

            if (DataManager.Instance.HasCost(Chart.CostType.SkillMTL, data.GetLevelupPrice()))
            {
                levelupButton.Enable();
            }
            else
            {
                levelupButton.Disable();
            }
        }
    }

    /// <summary>
    /// Best fit lets the font shrink from its set size down to at most 22. Active skills keep the
    /// default height; passive ones grow to the parent's height minus the top offset and padding,
    /// never below the default: parent 300, y −120, default 100 gives max(100, 172) = 172.
    /// </summary>
    private void UpdateEffectTextLayout(bool isActiveSkill)
    {
        var rectTransform = currentEffectText.rectTransform;

        if (!hasDefaultEffectTextHeight)
        {
            defaultEffectTextHeight = rectTransform.rect.height;
            hasDefaultEffectTextHeight = true;
        }

        var preferredHeight = defaultEffectTextHeight;

        currentEffectText.resizeTextForBestFit = true;
        currentEffectText.resizeTextMinSize = Mathf.Min(EffectTextMinFontSize, currentEffectText.fontSize);
        currentEffectText.resizeTextMaxSize = currentEffectText.fontSize;

        if (!isActiveSkill)
        {
            var parentRect = rectTransform.parent as RectTransform;

            if (parentRect != null)
            {
                var topOffset = Mathf.Abs(rectTransform.anchoredPosition.y);
                preferredHeight = Mathf.Max(defaultEffectTextHeight, parentRect.rect.height - topOffset - EffectTextBottomPadding);
            }
        }

        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
    }

    public override void Close()
    {
        FlushTrainingLog();
        base.Close();
    }

    /// <summary>
    /// Covers the object being deactivated without Close, so pending entries are still emitted.
    /// </summary>
    private void OnDisable()
    {
        FlushTrainingLog();
    }

    private void OnApplicationPause(bool paused)
    {
        // Emits pending entries when the app is paused, before it may be suspended.
        if (paused)
            FlushTrainingLog();
    }

    public void ClickRight()
    {
        // Flushes first, then asks the main popup for the neighbouring skill; ClickLeft does the
        // same in the other direction.
        FlushTrainingLog();

        MainPopupSkill mainPopup = UIManager.Instance.GetCurrentPopup<MainPopupSkill>();

        data = mainPopup.GetLevelupSkillData(data, true);

        UpdatePopup();
    }

    public void ClickLeft()
    {
        FlushTrainingLog();

        MainPopupSkill mainPopup = UIManager.Instance.GetCurrentPopup<MainPopupSkill>();

        data = mainPopup.GetLevelupSkillData(data, false);

        UpdatePopup();
    }

    public void ClickLevelup()
    {
        if (data.limitInfo.Max_Level > data.level)
        {
            // Values are captured before spending so the log can hold before and after figures.
            var recoveryContext = RecoveryAudit.CaptureContext();
            int skillId = data.id;
            int attr = (int)data.limitInfo.Skill_Property;
            int beforeLevel = data.level;
            int beforeLimit = data.limitInfo.Limit;
            double beforeMTL = DataManager.Instance.GetCurrentCost(Chart.CostType.SkillMTL);
            double needMTL = data.GetLevelupPrice();

            // Level and state change only when UseCost succeeds; afterMTL is read after the
            // deduction.
            if (DataManager.Instance.UseCost(Chart.CostType.SkillMTL, needMTL))
            {
                double afterMTL = DataManager.Instance.GetCurrentCost(Chart.CostType.SkillMTL);
                DataManager.Instance.LevelupSkill(data.id);
                // The local copy is bumped to match LevelupSkill instead of reloading the skill.
                data.level++;
                hasPendingGameplayCompletion = true;
                EmitTrainingLog(trainingLog.Add(recoveryContext, skillId, attr,
                    beforeLevel, data.level, beforeLimit, data.limitInfo.Limit,
                    beforeMTL, afterMTL, needMTL));

                UpdatePopup();
                PlayEffect();
                // Null-conditional because the main skill popup may not be the current popup.
                UIManager.Instance.GetCurrentPopup<MainPopupSkill>()?.RefreshAfterLevelup(data);
                UIManager.Instance.UpdateAlertSkill();
                BattleManager.Instance.UpdatePlayerCharacterSkill();

                DataManager.Instance.UpdateMissionCount(Chart.MissionType.Skill_Level, data.level);
                // Active skills report Skill_Active_Level and passives Skill_Passive_Level, both
                // with the skill id; the next line counts one level-up, tagged 1 for active and 2
                // for passive.
                DataManager.Instance.UpdateMissionCount(data.limitInfo.Skill_Type == Chart.SkillType.Active ? Chart.MissionType.Skill_Active_Level : Chart.MissionType.Skill_Passive_Level, data.level, data.id);
                DataManager.Instance.UpdateMissionCount(Chart.MissionType.Skill_Level_Count, 1, data.limitInfo.Skill_Type == Chart.SkillType.Active ? 1 : 2, true);
            }
        }
        else
        {
            // At max level, only a skill whose limit can still rise opens PopupSkillLimit;
            // otherwise the click does nothing.
            if (data.limitInfo.Limit < data.maxLimit)
            {
                // Close also flushes pending log entries.
                Close();

                PopupManager.Instance.Open<PopupSkillLimit>((popup) =>
                {
                    popup.SetData(data);
                });
            }
        }
    }

    public void ClickLevelupComplete()
    {
        FlushTrainingLog();
        if (hasPendingGameplayCompletion)
        {
            hasPendingGameplayCompletion = false;
            DataManager.Instance.CompleteLevelup();
        }
    }

    private void FlushTrainingLog()
    {
        EmitTrainingLog(trainingLog.Take());
    }

    private static void EmitTrainingLog(SkillTrainingLogBatch<RecoveryAudit.Context>.Snapshot batch)
    {
        // A null snapshot means nothing is ready to emit.
        if (batch == null)
            return;

        // Maps the snapshot's fields to event parameters; used_type, schema_ver and save_state are
        // fixed strings.
        RecoveryAudit.Emit(batch.Context, "log_skill_lvup", new FirebaseManager.LogParam[]
        {
            new FirebaseManager.LogParam("type", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.Attribute)),
            new FirebaseManager.LogParam("idx", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.SkillId)),
            new FirebaseManager.LogParam("after_lv", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.AfterLevel)),
            new FirebaseManager.LogParam("used_type", "4000"),
            new FirebaseManager.LogParam("former_quan", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.BeforeWallet)),
            new FirebaseManager.LogParam("used_quan", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.Charged)),
            new FirebaseManager.LogParam("keep_quan", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.AfterWallet)),
            new FirebaseManager.LogParam("schema_ver", "2"),
            new FirebaseManager.LogParam("op_id", batch.OperationId),
            new FirebaseManager.LogParam("before_lv", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.BeforeLevel)),
            new FirebaseManager.LogParam("before_limit", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.BeforeLimit)),
            new FirebaseManager.LogParam("after_limit", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.AfterLimit)),
            new FirebaseManager.LogParam("step_count", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(batch.StepCount)),
            new FirebaseManager.LogParam("save_state", "local_applied")
        });
    }


    #region Effect
    [SerializeField]
    private Animation itemBackAni;
    [SerializeField]
    private string itemBackKeyInit;
    [SerializeField]
    private string itemBackKey;
    [SerializeField]
    private ParticleSystem itemBackParticle;
    [SerializeField]
    private Animation itemOverFadeAni;
    [SerializeField]
    private string itemOverFadeKeyInit;
    [SerializeField]
    private string itemOverFadeKey;
    [SerializeField]
    private float effectDuration;

    private Coroutine effectCoroutine;

    /// <summary>
    /// Puts both animations on their initial clips and hides the particle, so a newly set skill
    /// starts without a leftover effect.
    /// </summary>
    private void InitEffect()
    {
        itemBackAni.Play(itemBackKeyInit);
        itemOverFadeAni.Play(itemOverFadeKeyInit);
        itemBackParticle.gameObject.SetActive(false);
    }

    private void PlayEffect()
    {
        itemBackAni.Play(itemBackKey);
        itemOverFadeAni.Play(itemOverFadeKey);
        itemBackParticle.gameObject.SetActive(true);

        // Stops a running timer so an earlier one cannot hide the particle partway through the new
        // effect.
        if (effectCoroutine != null)
            StopCoroutine(effectCoroutine);

        effectCoroutine = StartCoroutine(EffectComplete());
    }

    private IEnumerator EffectComplete()
    {
        var time = effectDuration;

        // Counts effectDuration down by frame time after each frame end; with a duration of zero
        // or less, the cleanup runs at once.
        while (time > 0f)
        {
            yield return Yielders.EndOfFrame;
            time -= Time.deltaTime;
        }

        // Resets the animated transform after the effect ends.
        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;
        itemBackParticle.gameObject.SetActive(false);
        effectCoroutine = null;
    }
    #endregion
}
