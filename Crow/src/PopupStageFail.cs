/*
 * Shows a stage-failure screen that counts down five seconds and then sends the player back to an
 * earlier stage unless they act first. Menu buttons do the same step back and then open a content
 * screen; each is ignored while its content is locked. GoPreStage and GoRetry set isRetry and then
 * call Close. Close reads that flag to pick the stage to load.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PopupStageFail : Popup
{
    [SerializeField]
    private Text timerText;

    /// <summary>
    /// Must be set before Close runs, because Close reads it to choose between a retry and a step
    /// back.
    /// </summary>
    private bool isRetry;

    public override void Open()
    {
        base.Open();
        isRetry = false;
        StartCoroutine(CheckClose());
        UpdatePopup();
    }

    private IEnumerator CheckClose()
    {
        // Counts 5 down to 0 and redraws the text after every second, including when it reaches 0.
        int timer = 5;

        UpdateTimerText(timer);

        while (timer > 0 && gameObject.activeSelf)
        {
            yield return Singleton<ACManager>.Instance.wait1Sec;

            timer--;
            UpdateTimerText(timer);
        }

        // If a button has already closed the popup, the loop ends early and no second stage change
        // happens.
        if (gameObject.activeSelf)
            GoPreStage();
    }

    private void UpdateTimerText(int timer)
    {
        if (timerText == null)
            return;

        // Past stage 1 the text says it is going back a stage; at stage 1 Close stays on the same
        // stage, so it says retry.
        timerText.text = string.Format(TextManager.Get(Singleton<BattleManager>.Instance.currentStage > 1
            ? "Stage_Fail/CountDown/Before_Stage"
            : "Stage_Fail/CountDown/Retry_Stage"), timer);
    }

    public void ClickButton1()
    {
        // While the content is locked the click does nothing and the popup stays open.
        if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Growth, Chart.ContentsSubCategory.Main)) return;

        // Unlike the other buttons, this one opens the menu before closing the popup.
        Singleton<UIManager>.Instance.OpenPopup<MainPopupGrowth>();
        GoPreStage();
    }

    public void ClickButton2()
    {
        if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Bag, Chart.ContentsSubCategory.Main)) return;

        GoPreStage();
        Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>();
    }

    public void ClickButton3()
    {
        if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Skill, Chart.ContentsSubCategory.Main)) return;

        GoPreStage();
        Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>();
    }

    public void ClickButton4()
    {
        if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Gacha, Chart.ContentsSubCategory.Main)) return;

        GoPreStage();
        Singleton<UIManager>.Instance.OpenPopup<MainPopupSummon>();
    }

    public void ClickButton5()
    {
        GoPreStage();
        Singleton<PopupManager>.Instance.Open<PopupBuff>();
    }

    public void GoPreStage()
    {
        isRetry = false;
        Close();
    }

    public void GoRetry()
    {
        isRetry = true;
        Close();
    }

    public override void Close()
    {
        base.Close();

        if (isRetry)
            Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, Singleton<BattleManager>.Instance.currentStage);
        else
        {
            // Step back one stage, but not below stage 1. Example: from stage 7 the target is 6,
            // and if stage 6 is a Boss stage it becomes 5.
            int stage = Singleton<BattleManager>.Instance.currentStage > 1 ? Singleton<BattleManager>.Instance.currentStage - 1 : Singleton<BattleManager>.Instance.currentStage;

            if(Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, stage).Stage_Type == Chart.StageType.Boss)
                stage--;

            Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, stage);
        }
    }
}
