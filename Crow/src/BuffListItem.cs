/*
 * Shows one reward buff: title, icon and colors from the inspector table, ad view counter,
 * remaining time, level, stat value and experience progress. SetData first stops any running
 * countdown, then picks one of three looks from remainTime. A negative value hides the ad and
 * timer parts, zero shows a grayed icon with a possible ad alert, and a positive value shows the
 * buff active and starts CheckRemainTime. That coroutine ticks once a second against ACManager's
 * clock; once the end time passes it refreshes battle score, buff popups, buff slots and the sleep
 * mode popup. OnDisable stops the countdown so a hidden item keeps no timer.
 */
using System;
using System.Collections;
using System.Linq;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class BuffListItem : ListItem<BuffList.Data>
{
    /// <summary>
    /// Tint for an inactive buff icon, applied together with the grayscale material.
    /// </summary>
    static readonly Color DisabledBuffColor = new Color(0.35f, 0.35f, 0.35f, 1f);

    [SerializeField]
    Text titleText;
    [SerializeField]
    Image bgImage;

    [SerializeField]
    Image buffImage;

    [SerializeField]
    Material disabledMaterial;

    [SerializeField]
    Image progressImage;
    [SerializeField]
    Image glowImage;

    /// <summary>
    /// Inspector row that maps a stat to its icon, background sprite and accent color.
    /// </summary>
    [Serializable]
    class StatSprite
    {
        public Stat stat;
        public Sprite sprite;
        public Sprite bgSprite;
        public Color color;
    }

    /// <summary>
    /// SingleOrDefault throws if two rows share a stat; a stat with no row leaves the icon and
    /// background as they were.
    /// </summary>
    [SerializeField]
    StatSprite[] statSprites;

    [SerializeField]
    Text levelText;
    [SerializeField]
    StatAbilityListItem statItem;

    [SerializeField]
    GameObject advertiseObj;
    [SerializeField]
    Text viewCountText;
    [SerializeField]
    GameObject remainTimeObj;
    [SerializeField]
    Text remainTimeText;
    [SerializeField]
    GameObject alert;
    [SerializeField]
    GameObject adAlert;
    [SerializeField]
    GameObject progressDisable;
    [SerializeField]
    GameObject progressEnable;
    [SerializeField]
    Image progressEnableColorImage;

    /// <summary>
    /// Handle of the running countdown, null when none runs, so StopRemainTimeCheck can be called
    /// at any time.
    /// </summary>
    private Coroutine checkCoroutine;

    [SerializeField] private string levelupEffectPath;
    [SerializeField] private Vector2 levelupEffectScale;

    [SerializeField] private string levelupSoundPath;

    public override void SetData(BuffList.Data data)
    {
        // Stopping first keeps a countdown for the previous data from running alongside the new
        // one.
        StopRemainTimeCheck();

        base.SetData(data);

        // Coroutines cannot start on an inactive object, so an inactive item only stores the data
        // and draws nothing.
        if (!gameObject.activeInHierarchy)
            return;

        if (titleText != null)
        {
            // Only these four stats have a title; any other stat leaves the previous text.
            switch (data.statType)
            {
                case Stat.Last_Attack_Up_Per:
                    titleText.text = TextManager.Get("RewardBuff/Name/01");
                    break;
                case Stat.Exp_Up_Val:
                    titleText.text = TextManager.Get("RewardBuff/Name/02");
                    break;
                case Stat.Gold_Up_Val:
                    titleText.text = TextManager.Get("RewardBuff/Name/03");
                    break;
                case Stat.EquipMTL_Percent_Up_Val:
                    titleText.text = TextManager.Get("RewardBuff/Name/04");
                    break;
            }
        }

        if (buffImage != null)
        {
            var s = statSprites.SingleOrDefault(x => x.stat == data.statType);
            if (s != null)
            {
                buffImage.sprite = s.sprite;
                buffImage.SetNativeSize();

                if (glowImage != null)
                {
                    glowImage.color = s.color;
                }

                if (progressEnableColorImage != null)
                {
                    progressEnableColorImage.color = s.color;
                }
            }
        }

        if (bgImage != null)
        {
            var s = statSprites.SingleOrDefault(x => x.stat == data.statType);
            if (s != null)
            {
                bgImage.sprite = s.bgSprite;
            }
        }

        // remainTime selects the look: below zero hides the ad and timer parts, zero shows the
        // inactive look, and above zero shows the active look with a live countdown.
        if (data.remainTime >= 0)
        {
            if (advertiseObj != null)
            {
                advertiseObj.SetActive(true);

                int curCount = DataManager.Instance.GetRewardBuffUseCount(data.statType);
                int maxCount = (int)DataManager.Instance.GetConstValue("RewardBuff_Limit_Count");

                // With no experience and no time left, the counter shows the free-ad text.
                // Otherwise it shows remaining views over the limit, so 2 used of 5 gives "(3/5)".
                if (data.currentExp == 0 && data.remainTime <= 0)
                {
                    viewCountText.text = TextManager.Get("RewardBuff/Btn/Ads_Free");
                }
                else
                {
                    viewCountText.text = "(" + (maxCount - curCount) + "/" + maxCount + ")";
                }
            }

            if (data.remainTime > 0)
            {
                buffImage.material = null;
                buffImage.color = Color.white;

                if (remainTimeObj != null)
                {
                    remainTimeObj.SetActive(true);
                    remainTimeText.text = Util.GetTimeString(data.remainTime);
                }

                if (progressEnable != null)
                {
                    progressEnable.SetActive(true);
                }
                if (progressDisable != null)
                {
                    progressDisable.SetActive(false);
                }

                // The countdown gets copies of id, stat and end time, so it can stop itself once
                // the item holds other data.
                checkCoroutine = StartCoroutine(CheckRemainTime(data.id, data.statType, data.endTime));

                if (adAlert != null)
                {
                    adAlert.SetActive(false);
                }
            }
            else
            {
                // Falls back to the grayscale material in Resources when no material is assigned.
                buffImage.material = disabledMaterial != null ? disabledMaterial : Resources.Load<Material>("Material/grayscale");
                buffImage.color = DisabledBuffColor;

                if (remainTimeObj != null)
                {
                    remainTimeObj.SetActive(false);
                    remainTimeText.text = Util.GetTimeString(data.remainTime);
                }

                if (progressEnable != null)
                {
                    progressEnable.SetActive(false);
                }
                if (progressDisable != null)
                {
                    progressDisable.SetActive(true);
                }

                if (adAlert != null)
                {
                    // The ad alert shows only while experience is below the amount needed.
                    adAlert.SetActive(data.currentExp < data.needExp);
                }
            }
        }
        else
        {
            if (advertiseObj != null)
            {
                advertiseObj.SetActive(false);
            }
            if (remainTimeObj != null)
            {
                remainTimeObj.SetActive(false);
            }

            buffImage.material = null;
            buffImage.color = Color.white;

            if (progressEnable != null)
            {
                progressEnable.SetActive(true);
            }
            if (progressDisable != null)
            {
                progressDisable.SetActive(false);
            }

            if (adAlert != null)
            {
                adAlert.SetActive(false);
            }
        }

        if (levelText != null)
        {
            levelText.text = data.level.ToLevelString();
        }

        if (statItem != null)
        {
            StatAbilityList.Data d = new StatAbilityList.Data();
            d.type = data.statType;
            d.value = data.statValue;
            statItem.SetData(d);
        }

        if (progressImage != null)
        {
            // Fill is the share of the needed experience; 30 of 120 gives 0.25.
            progressImage.fillAmount = (float)data.currentExp / (float)data.needExp;
        }
        if (glowImage != null)
        {
            // Glow and alert both appear once experience reaches the requirement.
            glowImage.gameObject.SetActive(data.currentExp >= data.needExp);
        }

        if (alert != null)
        {
            alert.SetActive(data.currentExp >= data.needExp);
        }
    }

    /// <summary>
    /// Polls once a second while the item is active. It ends without a refresh if the data changed,
    /// and it triggers a refresh once endTime is reached.
    /// </summary>
    private IEnumerator CheckRemainTime(int buffId, Stat statType, DateTime endTime)
    {
        while (gameObject.activeInHierarchy)
        {
            // The item may have been reused for another buff; comparing all three values detects
            // that and ends the stale loop.
            if (data == null || data.id != buffId || data.statType != statType || data.endTime != endTime)
            {
                checkCoroutine = null;
                yield break;
            }

            TimeSpan diff = endTime - ACManager.Instance.dateTime;
            // A negative difference is clamped to zero, so the label never shows negative time.
            int remainTimeSec = Mathf.Max(0, (int)diff.TotalSeconds);

            if (remainTimeText != null)
            {
                remainTimeText.text = Util.GetTimeString(remainTimeSec);
            }

            // The handle is cleared before the refresh, so any later StopRemainTimeCheck sees no
            // running countdown.
            if (diff.TotalSeconds <= 0)
            {
                checkCoroutine = null;
                RefreshExpiredBuff(statType);
                yield break;
            }

            yield return Yielders.Get(1f);
        }

        checkCoroutine = null;
    }

    /// <summary>
    /// Runs once when a buff expires and updates everything that depends on the active buffs.
    /// </summary>
    private void RefreshExpiredBuff(Stat statType)
    {
        //전투력 갱신
        StatusManager.Instance.UpdateBattleScore();
        //버프 팝업 갱신
        PopupManager.Instance.UpdatePopup<PopupBuff>();
        //버프 슬롯 갱신
        UIManager.Instance.UpdateBuffList();

        //수면 모드 버프 종료 갱신
        PopupManager.Instance.UpdatePopup<PopupSleepmode>();

        // Only the last-attack buff sets GameManager's buffFinish flag.
        if (statType == Stat.Last_Attack_Up_Per)
        {
            GameManager.Instance.buffFinish = true;
        }
    }

    private void OnDisable()
    {
        StopRemainTimeCheck();
    }

    private void StopRemainTimeCheck()
    {
        if (checkCoroutine == null)
            return;

        StopCoroutine(checkCoroutine);
        checkCoroutine = null;
    }

    /// <summary>
    /// Plays the level-up effect at the icon's position, scaled by the x of levelupEffectScale, and
    /// then the level-up sound; each one is skipped when its path is empty.
    /// </summary>
    public void LevelupEffect()
    {
        if (!string.IsNullOrEmpty(levelupEffectPath))
        {
            Effect effect = EffectManager.Instance.GetEffect(levelupEffectPath);
            effect.Play(transform, buffImage.transform.position, levelupEffectScale.x, 0);
        }
        if (!string.IsNullOrEmpty(levelupSoundPath))
        {
            SoundManager.Instance.PlayEffect(levelupSoundPath);
        }
    }
}
