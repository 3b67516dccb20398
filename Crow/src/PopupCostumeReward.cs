/*
 * Shows a list of rewards one after another once an opening animation finishes, giving each a
 * reveal delay and scrolling the list down over the whole reveal time. SetData passes the rewards
 * through Summary, grades them and starts CheckAnimationComplete. That coroutine then starts the
 * scroll tween, the CheckDelay countdown and the list. isSkip ties Close to the reveal: the first
 * Close during it skips the remaining delays, and only a Close after that shuts the popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 보상 팝업
/// </summary>
public class PopupCostumeReward : Popup
{
    [SerializeField]
    GachaRewardList rewardList;
    [SerializeField]
    float delayPerOne = 0.25f;

    /// <summary>
    /// Delay of the last entry, (count - 1) * delayPerOne: four rewards at 0.25 give 0.75 seconds,
    /// used for both the scroll tween and the countdown.
    /// </summary>
    float totalDelay;

    [SerializeField]
    Animation ani;
    [SerializeField]
    string defaultAniClip;

    [SerializeField]
    ScrollRect scroll;

    /// <summary>
    /// False while the reveal runs; once true, Close closes the popup.
    /// </summary>
    bool isSkip;

    /// <summary>
    /// 뽑기 결과 표시
    /// </summary>
    /// <param name="data"></param>
    public void SetData(CostItem.Data data)
    {
        SetData(new List<CostItem.Data>() { data });
    }

    /// <summary>
    /// 뽑기 결과 표시
    /// </summary>
    /// <param name="rewardDatas"></param>
    public void SetData(List<CostItem.Data> rewardDatas)
    {
        UnityEngine.Debug.Log("PopupReward.SetData   " + rewardDatas.Count);

        rewardDatas = rewardDatas.Summary();

        List<GachaRewardList.Data> datas = new List<GachaRewardList.Data>();

        for (int i = 0; i < rewardDatas.Count; i++)
        {
            GachaRewardList.Data data = new GachaRewardList.Data();

            // The third reward (i = 2) at 0.25 waits 0.5 seconds.
            data.delay = i * delayPerOne;
            data.id = i;

            data.rewardData = rewardDatas[i];

            // Equipment takes its grade from DataManager, skills take it from their limit info,
            // and every other type gets 0.
            switch (data.rewardData.type)
            {
                case CostItem.Type.EQUIPMENT:
                    data.grade = Singleton<DataManager>.Instance.GetEquipmentGrade(data.rewardData.typeId);
                    break;

                case CostItem.Type.SKILL:
                    SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(data.rewardData.typeId);
                    data.grade = skillData.limitInfo.Grade;
                    break;

                default:
                    data.grade = 0;
                    break;
            }

            datas.Add(data);
        }

        rewardList.gameObject.SetActive(false);

        totalDelay = datas.Count > 0 ? datas.Last().delay : 0;
        isSkip = false;

        // 1프레임이면 VerticalLayoutGroup가 바로 동작하지 않아 스크롤뷰가 정상 동작하지 않음
        ani.Play();

        // 1 is the top of the vertical scroll, so the list starts at its first entries.
        scroll.verticalNormalizedPosition = 1;

        StartCoroutine(CheckAnimationComplete(datas));
    }

    IEnumerator CheckAnimationComplete(List<GachaRewardList.Data> datas)
    {
        // Waits for the opening animation before anything is shown.
        while (ani.isPlaying)
        {
            yield return Yielders.EndOfFrame;
        }

        // Scrolls from the top to the bottom (0) at a constant rate over totalDelay, keeping pace
        // with the reveals.
        DOTween.To(() => scroll.verticalNormalizedPosition, x => scroll.verticalNormalizedPosition = x, 0, totalDelay).SetEase(Ease.Linear);

        StartCoroutine(CheckDelay());

        rewardList.gameObject.SetActive(true);

        rewardList.UpdateList(datas);
    }

    IEnumerator CheckDelay()
    {
        // Ends early when Close has already set isSkip.
        for (float time = totalDelay; time > 0 && isSkip == false; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        isSkip = true;
    }

    public override void Close()
    {
        // The first Close during the reveal skips the remaining delays instead of closing.
        if (isSkip == false)
        {
            isSkip = true;
            rewardList.SkipDelay();
        }
        else
        {
            base.Close();
        }
    }
}
