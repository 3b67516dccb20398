/*
 * Shows and performs a skill limit break. SetData resets the effect visuals, caches the skill-list
 * popup and the skill data, then UpdatePopup fills the name, limit labels, two stat rows, cost
 * text, button state and navigation arrows. ClickLeft and ClickRight swap in a neighbouring skill
 * from MainPopupSkill and redraw. ClickLevelup either redirects to the level-up popup or spends
 * copies through DataManager, reloads the data, logs before and after values, refreshes other UI
 * and updates missions. A coroutine ends the effect after effectDuration seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Breaks a skill's level cap by spending needLimitCount copies. This is only allowed once level
/// has reached Max_Level, and only until Limit reaches maxLimit.
/// </summary>
public class PopupSkillLimit : Popup
{
    [SerializeField]
    private SkillListItem skillItem;
    [SerializeField]
    private Text currentLevelText;
    [SerializeField]
    private Text nextLevelText;
    [SerializeField]
    private Text maxLevelText;
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private StatAbilityList statList;
    [SerializeField]
    private Text costText;
    [SerializeField]
    private ButtonUtil limitButton;
    [SerializeField]
    private GameObject leftObj;
    [SerializeField]
    private GameObject rightObj;

    /// <summary>
    /// Skill being shown. It is replaced when navigating and after a limit break with DataManager's
    /// fresh copy, so each UpdatePopup reads the current state.
    /// </summary>
    SkillList.Data data;
    /// <summary>
    /// Cached in SetData and used by UpdatePopup for the arrows, so SetData must run before the
    /// first UpdatePopup.
    /// </summary>
    MainPopupSkill mainPopup;

    public override void Open()
    {
        base.Open();
    }

    public void SetData(SkillList.Data skillData)
    {
        // Puts both animations on their init clips and hides the particle, so a reopened popup
        // starts from rest even if a previous effect was cut short.
        InitEffect();

        mainPopup = UIManager.Instance.GetCurrentPopup<MainPopupSkill>();
        data = skillData;

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        nameText.text = TextManager.Get(data.limitInfo.Skill_Name);
        skillItem.SetData(data);
        currentLevelText.text = data.limitInfo.Limit.ToString();

        // Example: limit 2 with maxLimit 5 shows 2 → 3, while limit 5 shows 5 → 5.
        if (data.limitInfo.Limit < data.maxLimit)
        {
            nextLevelText.text = (data.limitInfo.Limit + 1).ToString();
        }
        else
        {
            nextLevelText.text = data.limitInfo.Limit.ToString();
        }

        maxLevelText.text = "Max " + data.maxLimit.ToLevelString();

        var list = new List<StatAbilityList.Data>();

        // First row: the level cap this limit allows, with the cap after the next limit as its
        // next value.
        var maxLevel = new StatAbilityList.Data();

        maxLevel.type = Chart.Stat.Max_Level;
        maxLevel.value = data.limitInfo.Max_Level;

        // The next value comes from nextLimitInfo only when that exists and the limit is not
        // maxed. Otherwise it repeats the current value, so no change is shown.
        if (data.nextLimitInfo != null && data.limitInfo.Limit < data.maxLimit)
        {
            maxLevel.nextValue = data.nextLimitInfo.Max_Level;
        }
        else
        {
            maxLevel.nextValue = data.limitInfo.Max_Level;
        }

        var stat = new StatAbilityList.Data();
        // The stat type comes from the chart row, so the second row's stat differs per skill and
        // limit step.
        stat.type = data.limitInfo.Limit_Skill;
        stat.value = data.limitInfo.Limit_Skill_Value;

        if (data.nextLimitInfo != null && data.limitInfo.Limit < data.maxLimit)
        {
            stat.nextValue = data.nextLimitInfo.Limit_Skill_Value;
        }
        else
        {
            stat.nextValue = data.limitInfo.Limit_Skill_Value;
        }

        // Insertion order is display order: the cap row first, then the limit stat.
        list.Add(maxLevel);
        list.Add(stat);

        statList.UpdateList(list);

        // Below the level cap, the button sends the player back to the level-up popup. A maxed
        // limit disables it as "MAX". Otherwise it is enabled only when count ≥ needLimitCount;
        // for example count 3, need 5 shows "3 / 5" in red.
        if (data.level < data.limitInfo.Max_Level)
        {
            costText.text = TextManager.Get("Skill/Limit/Btn/Complete");
            costText.color = Color.white;
            limitButton.Enable();
            limitButton.SetText(TextManager.Get("Skill/Upgrade/Btn/Level_Up"));
        }
        else if (data.limitInfo.Limit >= data.maxLimit)
        {
            costText.text = TextManager.Get("Popup/Notice/Skill_Limit/Desc/Max_Level");
            costText.color = Color.red;
            limitButton.Disable();
            limitButton.SetText("MAX");
        }
        else
        {
            costText.text = data.count.ToString() + " / " + data.needLimitCount.ToString();
            costText.color = data.count < data.needLimitCount ? Color.red : Color.white;
            limitButton.SetText(TextManager.Get("Skill/Limit/Btn/Limit"));

            if (data.count >= data.needLimitCount)
            {
                limitButton.Enable();
            }
            else
            {
                limitButton.Disable();
            }
        }

        // Each arrow is shown only when MainPopupSkill reports another limit-able skill in that
        // direction; false means left and true means right.
        leftObj.SetActive(mainPopup.HasLimitSkillData(data, false));
        rightObj.SetActive(mainPopup.HasLimitSkillData(data, true));
    }

    public void ClickRight()
    {
        MainPopupSkill mainPopup = UIManager.Instance.GetCurrentPopup<MainPopupSkill>();

        // The returned skill replaces data, so later clicks and limit breaks act on the newly
        // shown skill.
        data = mainPopup.GetLimitSkillData(data, true);

        UpdatePopup();
    }

    public void ClickLeft()
    {
        MainPopupSkill mainPopup = UIManager.Instance.GetCurrentPopup<MainPopupSkill>();

        data = mainPopup.GetLimitSkillData(data, false);

        UpdatePopup();
    }

    public void ClickLevelup()
    {
        // Mirrors the button state set in UpdatePopup, because the button may also be enabled for
        // redirecting to the level-up popup.
        if (data.level < data.limitInfo.Max_Level)
        {
            // Closes this popup first and hands the same data to the level-up popup, which then
            // owns the flow.
            Close();

            PopupManager.Instance.Open<PopupSkillLevelup>((popup) =>
            {
                popup.SetData(data);
            });
        }
        else
        {
            // Only reached once level has hit the cap; a short count gives a notice instead of
            // acting.
            if (data.count < data.needLimitCount)
            {
                PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Limit/Desc/Skill_Not_Enough"));
                return;
            }

            // All conditions are checked again here rather than trusting the button state.
            if (data.limitInfo.Limit < data.maxLimit && data.limitInfo.Max_Level <= data.level && data.count >= data.needLimitCount)
            {
                // Captured before LimitupSkill, which changes level, limit and count.
                var recoveryContext = RecoveryAudit.CaptureContext();
                // Saved for the before_* log fields because LimitupSkill and the reload overwrite
                // data.
                int beforeLevel = data.level;
                int beforeLimit = data.limitInfo.Limit;
                double beforeCount = data.count;
                // needLimitCount is cast to int for both the log and LimitupSkill. Example: need 5
                // with count 7 logs used_count 5, and after_count should read 2.
                int usedCount = (int)data.needLimitCount;

                // Applies the change locally; the effect then starts on the current visuals.
                DataManager.Instance.LimitupSkill(data.id, (int)data.needLimitCount);
                PlayEffect();
                // data is fetched again after LimitupSkill, so the "after" log fields and
                // UpdatePopup show the new limit and count. The log must stay after this line.
                data = DataManager.Instance.GetSkillData(data.id);
                // The event pairs the context captured before the change with these fields. op_id
                // is a fresh GUID in "N" format (32 hex digits, no hyphens), so each limit break
                // gets a distinct id. save_state marks a local-only apply.
                RecoveryAudit.Emit(recoveryContext, "log_skill_transcend", new FirebaseManager.LogParam[]
                {
                    new FirebaseManager.LogParam("schema_ver", "2"),
                    new FirebaseManager.LogParam("op_id", System.Guid.NewGuid().ToString("N")),
                    new FirebaseManager.LogParam("idx", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(data.id)),
                    new FirebaseManager.LogParam("before_lv", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(beforeLevel)),
                    new FirebaseManager.LogParam("after_lv", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(data.level)),
                    new FirebaseManager.LogParam("before_limit", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(beforeLimit)),
                    new FirebaseManager.LogParam("after_limit", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(data.limitInfo.Limit)),
                    new FirebaseManager.LogParam("before_count", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(beforeCount)),
                    new FirebaseManager.LogParam("after_count", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(data.count)),
                    new FirebaseManager.LogParam("used_count", SkillTrainingLogBatch<RecoveryAudit.Context>.Number(usedCount)),
                    new FirebaseManager.LogParam("save_state", "local_applied")
                });

                // Redraws from the reloaded data. If the new limit equals maxLimit, this switches
                // the button to MAX.
                UpdatePopup();

                // The skill list and its alert badge depend on count and limit, so they are
                // refreshed after the change.
                UIManager.Instance.RefreshPopup<MainPopupSkill>();
                UIManager.Instance.UpdateAlertSkill();

                // 완료되었습니다.
                PopupManager.Instance.SimpleMessage(TextManager.Get("Skill/Limit/Btn/Complete"));

                // Missions get the new limit value. Example: a break from 2 to 3 reports 3 for
                // both the general and the type-specific limit missions.
                DataManager.Instance.UpdateMissionCount(Chart.MissionType.Skill_Limit_Level, data.limitInfo.Limit);
                DataManager.Instance.UpdateMissionCount(data.limitInfo.Skill_Type == Chart.SkillType.Active ? Chart.MissionType.Skill_Active_Limit_Level : Chart.MissionType.Skill_Passive_Limit_Level, data.limitInfo.Limit, data.id);
                // 1 for active skills, 2 for others, as in the level-up popup.
                DataManager.Instance.UpdateMissionCount(Chart.MissionType.Skill_Limit_Count, 1, data.limitInfo.Skill_Type == Chart.SkillType.Active ? 1 : 2, true);
                // Unlike the level-up popup, this completes immediately.
                DataManager.Instance.CompleteLevelup();
            }
        }
    }


    #region Effect
    /// <summary>
    /// The two Animations each play an init clip on reset and a play clip on a limit break, named
    /// by the string keys below.
    /// </summary>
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
    /// <summary>
    /// Length of the effect in seconds, counted down by EffectComplete.
    /// </summary>
    [SerializeField]
    private float effectDuration;

    /// <summary>
    /// Handle to the running countdown, or null when idle; PlayEffect uses it to stop an earlier
    /// run.
    /// </summary>
    private Coroutine effectCoroutine;

    private void InitEffect()
    {
        itemBackAni.Play(itemBackKeyInit);
        itemOverFadeAni.Play(itemOverFadeKeyInit);
        itemBackParticle.gameObject.SetActive(false);
    }

    /// <summary>
    /// Starts the clips and shows the particle. The particle stays visible until EffectComplete
    /// hides it.
    /// </summary>
    private void PlayEffect()
    {
        itemBackAni.Play(itemBackKey);
        itemOverFadeAni.Play(itemOverFadeKey);
        itemBackParticle.gameObject.SetActive(true);

        // Restart the timer on a fast repeat, as in the level-up popup.
        if (effectCoroutine != null)
            StopCoroutine(effectCoroutine);

        effectCoroutine = StartCoroutine(EffectComplete());
    }

    /// <summary>
    /// Subtracts Time.deltaTime after each end of frame until the time left reaches 0. Example: 1.0
    /// s at 60 fps is about 60 frames. A zero or negative effectDuration skips the loop and resets
    /// at once.
    /// </summary>
    private IEnumerator EffectComplete()
    {
        var time = effectDuration;

        while (time > 0f)
        {
            yield return Yielders.EndOfFrame;
            time -= Time.deltaTime;
        }

        // Resets the scale and rotation that the clip may have left changed, hides the particle
        // and clears the handle so the next PlayEffect starts a new run.
        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;
        itemBackParticle.gameObject.SetActive(false);
        effectCoroutine = null;
    }
    #endregion
}
