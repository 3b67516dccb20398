/*
 * Shows a level-up popup that merges every level-up received before it closes into one display
 * with combined rewards. It plays a start animation followed by a loop, then fades out and closes
 * itself after a delay.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class PopupLevelup : Popup
{
    [SerializeField] private Text currentLevelText;
    [SerializeField] private Text nextLevelText;
    [SerializeField] private CostList rewardList;
    [SerializeField] private Animation ani;
    [SerializeField] private string startAni;
    [SerializeField] private string loopAni;

    private int currentLevel;
    private const string currentLevelFormat = "{0}  <size=40>(<color=#ffff00>+{1}</color>)</size>";

    private List<CostItem.Data> currentRewardDatas = new List<CostItem.Data>();

    private Tweener hideTweener;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private float hideDelay = 2f;
    [SerializeField] private float hideDuration = 1f;

    public void SetData(int level, List<CostItem.Data> rewardDatas)
    {
        // A zero means nothing is shown yet, so the base is one below the new level. Calling
        // SetData(5) then SetData(7) shows "4 (+1)" and next 5, then "4 (+3)" and next 7.
        if (currentLevel == 0)
            currentLevel = level - 1;

        currentLevelText.text = string.Format(currentLevelFormat, currentLevel, level - currentLevel);
        nextLevelText.text = level.ToString();

        // Rewards accumulate across calls, and the whole list goes through
        // ExtensionMethods.Summary before it is displayed.
        currentRewardDatas.AddRange(rewardDatas);
        rewardList.UpdateList(ExtensionMethods.Summary(currentRewardDatas));

        StartAni();
    }

    public override void Close()
    {
        if (hideTweener != null)
            hideTweener.Kill();

        base.Close();

        // Resetting here makes the next level-up start a new base.
        currentLevel = 0;
        currentRewardDatas.Clear();

        Singleton<BattleManager>.Instance.CheckOpenAttendance();
    }

    private void StartAni()
    {
        ani.Play(startAni);
        StartCoroutine(LoopAni(ani.GetClip(startAni).length));

        canvasGroup.alpha = 1f;

        // Each SetData restarts the fade, so the popup stays fully visible for hideDelay seconds
        // after the latest level-up, then fades over hideDuration and closes.
        if (hideTweener != null)
            hideTweener.Kill();

        hideTweener = DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0f, hideDuration).SetDelay(hideDelay).OnComplete(() => Close());
    }

    private System.Collections.IEnumerator LoopAni(float delay)
    {
        // Waits the start clip's length in scaled time before switching to the loop clip.
        for (float time = delay; time > 0; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        ani.Play(loopAni);
    }
}
