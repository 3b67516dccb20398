/*
 * Shows a short-lived score-change readout. ChangeScore records the newest score and restarts a
 * delay coroutine. When the delay ends, the readout counts from the last shown score to the latest
 * one, with a coloured gap beside it, holds, and then fades out. The pending delay coroutine, the
 * running count coroutine and the fade tween are shared state, and CancelAndHide and
 * CancelActiveDisplay stop all of them and hide the visuals. A change is dropped without display
 * when there is no BattleManager, when the battle type has switched, or when the change is 1 or
 * less.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class BattleScoreChange : MonoBehaviour
{
    /// <summary>
    /// A change whose absolute size is at most this is not shown: 100 -&gt; 101 is skipped, while
    /// 100 -&gt; 101.5 is shown.
    /// </summary>
    private const double MinimumVisibleChange = 1d;
    /// <summary>
    /// Rich-text wrappers put the gap in parentheses after the score; only the up prefix adds a
    /// '+'.
    /// </summary>
    private const string FormatUpPrefix = "  ( <color=#1CFE13>+";
    private const string FormatDownPrefix = "  ( <color=#ff0000>";
    private const string FormatSuffix = "</color> )";

    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private float showDelay = 0.5f;
    [SerializeField] private float upDuration = 0.5f;
    [SerializeField] private float showDuration = 1.0f;
    [SerializeField] private float hideDuration = 0.5f;

    [Header("Up")]
    [SerializeField] private GameObject upObj;
    [SerializeField] private Text upText;

    [Header("Down")]
    [SerializeField] private GameObject downObj;
    [SerializeField] private Text downText;

    /// <summary>
    /// currentScore is the baseline the next display counts from; targetScore is the newest
    /// requested score, which is read only when the delay ends, so rapid changes merge into one
    /// display.
    /// </summary>
    private double currentScore;
    private double targetScore;
    private Coroutine delayCoroutine;
    private Coroutine showCoroutine;
    private Tweener hideTweener;
    /// <summary>
    /// ChangeScore compares this with the live battle type and adopts a score silently when the
    /// type has changed.
    /// </summary>
    private BattleManager.Type preBattleType;

    private void OnDisable()
    {
        CancelAndHide();
    }

    private void OnDestroy()
    {
        CancelAndHide();
    }

    /// <summary>
    /// Sets the baseline with no animation and records the battle type that ChangeScore compares
    /// against.
    /// </summary>
    public void InitScore(double score)
    {
        CancelAndHide();

        currentScore = score;
        targetScore = score;

        if (Singleton<BattleManager>.HasInstance)
            preBattleType = Singleton<BattleManager>.Instance.type;
    }

    public void ChangeScore(double score)
    {
        // currentScore only moves once the delay ends, so 100 -> 200 -> 100 within the delay
        // cancels the pending display and shows nothing.
        if (score == currentScore)
        {
            targetScore = score;
            if (delayCoroutine != null)
            {
                StopCoroutine(delayCoroutine);
                delayCoroutine = null;
            }
            return;
        }

        targetScore = score;

        if (!Singleton<BattleManager>.HasInstance)
        {
            LogSkip("no BattleManager", currentScore, score);
            currentScore = score;
            CancelAndHide();
            return;
        }

        var newBattleType = Singleton<BattleManager>.Instance.type;
        if (preBattleType != newBattleType)
        {
            LogSkip("battle type " + preBattleType + " -> " + newBattleType, currentScore, score);
            preBattleType = newBattleType;
            currentScore = score;
            CancelAndHide();
            return;
        }

        // Each new change restarts the full showDelay wait.
        if (delayCoroutine != null)
            StopCoroutine(delayCoroutine);

        delayCoroutine = StartCoroutine(ShowDelay());
    }

    private IEnumerator ShowDelay()
    {
        // The countdown uses unscaled time, so pausing or a changed time scale does not stretch
        // it.
        var delay = showDelay;
        while (delay > 0f)
        {
            yield return null;

            delay -= Time.unscaledDeltaTime;
        }

        if (Singleton<BattleManager>.HasInstance
            && Singleton<PopupManager>.Instance.IsShowSummonResult())
            Debug.LogWarning("[BattleScoreChange] Waiting for the summon result to close");

        // The display stays held back while a summon result popup is open, for as long as a
        // BattleManager exists.
        while (Singleton<BattleManager>.HasInstance
            && Singleton<PopupManager>.Instance.IsShowSummonResult())
        {
            yield return Yielders.EndOfFrame;
        }

        // currentScore advances here even when the display is skipped below, so a skipped small
        // step becomes the new baseline.
        var fromScore = currentScore;
        var toScore = targetScore;
        currentScore = toScore;
        delayCoroutine = null;

        if (!Singleton<BattleManager>.HasInstance)
        {
            LogSkip("no BattleManager after delay", fromScore, toScore);
            CancelActiveDisplay();
            yield break;
        }

        if (Math.Abs(toScore - fromScore) <= MinimumVisibleChange)
        {
            LogSkip("change too small", fromScore, toScore);
            yield break;
        }

        StartScoreDisplay(fromScore, toScore);
    }

    private void StartScoreDisplay(double previousScore, double nextScore)
    {
        // Any earlier count or fade is stopped first, so two animations never overlap.
        CancelActiveDisplay();
        showCoroutine = StartCoroutine(ShowScore(previousScore, nextScore));
    }

    private IEnumerator ShowScore(double current, double target)
    {
        canvasGroup.alpha = 1f;

        var gap = target - current;
        var gapText = gap.ToCurrencyString();
        string displayedScoreText = null;

        var time = upDuration;
        if (gap > 0)
            upObj.SetActive(true);
        else
            downObj.SetActive(true);

        Singleton<UIManager>.Instance.UpdateAlertBoss();

        while (time > 0f)
        {
            yield return Yielders.EndOfFrame;

            if (!Singleton<BattleManager>.HasInstance)
            {
                showCoroutine = null;
                HideVisuals();
                yield break;
            }

            time -= Time.unscaledDeltaTime;

            // time counts down from upDuration. With current 100, target 200, upDuration 0.5 and
            // time 0.25, the value is 100 + (100 - 50) = 150.
            var value = current + (gap - gap * (time / upDuration));
            var scoreText = value.ToCurrencyString();
            // The Text is reassigned only when the formatted string changes.
            if (!string.Equals(displayedScoreText, scoreText, StringComparison.Ordinal))
            {
                displayedScoreText = scoreText;
                SetScoreText(gap > 0, scoreText, gapText);
            }
        }

        showCoroutine = null;

        // A final write makes sure the last frame shows exactly the target.
        var finalScoreText = target.ToCurrencyString();
        if (!string.Equals(displayedScoreText, finalScoreText, StringComparison.Ordinal))
            SetScoreText(gap > 0, finalScoreText, gapText);

        // After a showDuration hold, alpha fades in unscaled time. OnKill clears the visuals when
        // CancelActiveDisplay kills the tween early.
        hideTweener = DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0f, hideDuration)
            .SetDelay(showDuration)
            .SetUpdate(true)
            .OnComplete(CompleteHide)
            .OnKill(HideVisuals);
    }

    private void SetScoreText(bool isIncrease, string scoreText, string gapText)
    {
        if (isIncrease)
            upText.text = scoreText + FormatUpPrefix + gapText + FormatSuffix;
        else
            downText.text = scoreText + FormatDownPrefix + gapText + FormatSuffix;
    }

    private void CompleteHide()
    {
        // This is read before HideVisuals deactivates downObj.
        var wasDown = downObj.activeSelf;

        hideTweener = null;
        HideVisuals();

        if (wasDown)
        {
            // After a decrease, PopupBuffFinish opens only when ads are not removed, the reward
            // buff has no time left, GameManager's buffFinish is set, and the OPEN_BUFF_FINISH
            // pref is absent or equals the current date string.
            if (!Singleton<DataManager>.Instance.IsRemoveAdvertise()
                && Singleton<DataManager>.Instance.GetRewardBuffRemainTime(Chart.Stat.Last_Attack_Up_Per) <= 0
                && Singleton<GameManager>.Instance.buffFinish
                && (!PlayerPrefs.HasKey("OPEN_BUFF_FINISH")
                || PlayerPrefs.GetString("OPEN_BUFF_FINISH") == Singleton<ACManager>.Instance.dateTimeUtc.ToDate()))
            {
                Singleton<PopupManager>.Instance.Open<PopupBuffFinish>();
            }
        }
    }

    private static void LogSkip(string reason, double from, double to)
    {
        Debug.LogWarning("[BattleScoreChange] Skipped (" + reason + "): " + from + " -> " + to);
    }

    /// <summary>
    /// Stops the pending delay as well as any running display, leaving the readout hidden.
    /// </summary>
    public void CancelAndHide()
    {
        if (delayCoroutine != null)
        {
            StopCoroutine(delayCoroutine);
            delayCoroutine = null;
        }

        CancelActiveDisplay();
    }

    private void CancelActiveDisplay()
    {
        if (showCoroutine != null)
        {
            StopCoroutine(showCoroutine);
            showCoroutine = null;
        }

        if (hideTweener != null)
        {
            hideTweener.Kill();
            hideTweener = null;
        }

        HideVisuals();
    }

    private void HideVisuals()
    {
        canvasGroup.alpha = 0f;
        upObj.SetActive(false);
        downObj.SetActive(false);
    }
}
