/*
 * Shows one guild-boss battle overlay at a time, bound to one manager and one run id, and removes
 * it when the run changes or no battle view is available. Sync is the entry point: it creates the
 * HUD under the UI safe area from a resolved prefab and limits redraws to one per 0.1 seconds of
 * unscaled time. Between those ticks, the manager's Changed event redraws through Refresh. While
 * shown, the HUD hides the normal stage widgets and keeps their earlier active flags so Release
 * can restore them. Button handlers check ownership and the latest view flags again before calling
 * back into the manager.
 */
using System;
using System.Collections.Generic;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

public sealed class GuildBossBattleHUD : MonoBehaviour
{
    /// <summary>
    /// The single live HUD; Sync and Hide read and replace it, and OnDestroy clears it only if it
    /// still points here.
    /// </summary>
    private static GuildBossBattleHUD current;
    /// <summary>
    /// Manager whose Changed event this instance listens to; Release sets it to null, which makes
    /// Owns fail from then on.
    /// </summary>
    private GuildBossManager owner;

    [SerializeField] private GameObject battlePanel, resultPanel;
    [SerializeField] private Text stageText, timerText, killsText, totalText;
    [SerializeField] private Image timerFill, killsFill;
    [SerializeField] private Text[] bossTexts;
    [SerializeField] private Text resultTitle, resultSummary, resultTotal, statusText;
    [SerializeField] private Text[] resultBossTexts;
    [SerializeField] private Button abortButton, retryButton, returnButton;
    [SerializeField] private Text abortLabel, retryLabel, returnLabel;

    /// <summary>
    /// Each entry holds an object hidden by HideNormalStage and its activeSelf at that moment;
    /// Release restores those flags and empties the list.
    /// </summary>
    private readonly List<(GameObject gameObject, bool wasActive)> hiddenNormal = new List<(GameObject, bool)>();
    private string runId;
    /// <summary>
    /// Rises on creation and on every Release; ConfirmAbort captures it so a confirmation that
    /// arrives after a release does nothing.
    /// </summary>
    private long opening;
    /// <summary>
    /// Earliest unscaled time at which Sync may render again without the immediate flag.
    /// </summary>
    private double nextRender;
    private bool initialized;
    private const float BattlePanelTop = -360f;

    public bool IsConfigured
    {
        get
        {
            // Requires every serialized reference, exactly three labels in each boss array, and no
            // Canvas anywhere under the HUD, inactive children included.
            return battlePanel != null && resultPanel != null && stageText != null &&
                timerText != null && killsText != null && totalText != null &&
                timerFill != null && killsFill != null && Valid(bossTexts) &&
                resultTitle != null && resultSummary != null && resultTotal != null &&
                statusText != null && Valid(resultBossTexts) && abortButton != null &&
                retryButton != null && returnButton != null && abortLabel != null &&
                retryLabel != null && returnLabel != null &&
                GetComponentsInChildren<Canvas>(true).Length == 0;
        }
    }

    /// <summary>
    /// True only for a non-null array of exactly three non-null labels, matching the three bosses
    /// Render writes.
    /// </summary>
    private static bool Valid(Text[] labels)
    {
        return labels != null && labels.Length == 3 && labels[0] != null &&
            labels[1] != null && labels[2] != null;
    }

    public static bool TryFindParent(out Transform parent)
    {
        parent = UIManager.HasInstance ? UIManager.Instance.transform.Find("rect_safearea") : null;
        if (parent == null || !parent.gameObject.activeInHierarchy)
            return false;
        Canvas canvas = parent.GetComponentInParent<Canvas>();
        if (canvas == null || !canvas.isActiveAndEnabled)
            return false;
        // Inactive groups are included; an enabled group with alpha at or below zero above the
        // safe area would hide the HUD, so the lookup fails.
        foreach (CanvasGroup group in parent.GetComponentsInParent<CanvasGroup>(true))
        {
            if (group.enabled && group.alpha <= 0f)
                return false;
        }
        return true;
    }

    public static void Sync(GuildBossManager manager, bool immediate = false)
    {
        // Fast path: same manager and still inside the throttle window, so the view is not
        // queried; the HUD is removed only if the manager stops being a battle view candidate.
        if (!immediate && manager != null && current != null &&
            current.owner == manager && Time.unscaledTimeAsDouble < current.nextRender)
        {
            if (!manager.IsBattleViewCandidate)
                Hide(manager);
            return;
        }

        GuildBossBattlePresentation view;
        if (manager == null || !manager.TryGetBattleView(out view))
        {
            // Hide with a null manager removes any current HUD, whatever its owner.
            Hide(manager);
            return;
        }
        // A different manager or run id tears down the old HUD, so the block below builds a new
        // one with fresh state.
        if (current != null && (current.owner != manager || current.runId != view.RunId))
            Hide(current.owner);

        if (current == null)
        {
            Transform parent;
            GameObject prefab;
            string resource;
            // If no parent or prefab is found, nothing is shown; a later Sync tries again.
            if (!TryFindParent(out parent) || !GuildBossAssets.TryResolveHud(out prefab, out resource))
                return;
            GameObject instance = Instantiate(prefab, parent, false);
            current = instance.GetComponent<GuildBossBattleHUD>();
            current.owner = manager;
            current.runId = view.RunId;
            current.opening++;
            current.Initialize();
            current.HideNormalStage(parent);
            instance.SetActive(true);
            instance.transform.SetAsLastSibling();
            // Release removes this subscription.
            manager.Changed += current.Refresh;
        }

        // A newly created HUD has nextRender 0 and renders at once. Example: a render at t=5.00
        // sets 5.10, so a non-immediate call at 5.05 returns here.
        if (!immediate && Time.unscaledTimeAsDouble < current.nextRender)
            return;
        current.nextRender = Time.unscaledTimeAsDouble + 0.1;
        current.Render(view);
    }

    public static void Hide(GuildBossManager manager)
    {
        // A call from another manager is ignored while the HUD has an owner; a null manager or an
        // ownerless HUD is always removed.
        if (current == null || (manager != null && current.owner != null && current.owner != manager))
            return;
        GuildBossBattleHUD hud = current;
        // Cleared before Release and Destroy, so the OnDisable and OnDestroy callbacks find no
        // static reference to this HUD; their extra Release only bumps opening.
        current = null;
        hud.Release();
        hud.gameObject.SetActive(false);
        Destroy(hud.gameObject);
    }

    private void Initialize()
    {
        // Guard so the button listeners are added only once per instance.
        if (initialized)
            return;
        initialized = true;
        abortButton.onClick.AddListener(ConfirmAbort);
        retryButton.onClick.AddListener(RetryResult);
        returnButton.onClick.AddListener(Return);
        // Rich text is turned off on every Text under the HUD, inactive ones included, so markup
        // in values shows literally.
        foreach (Text text in GetComponentsInChildren<Text>(true))
            text.supportRichText = false;
    }

    public static void RequestAbort()
    {
        if (current != null)
            current.ConfirmAbort();
    }

    private void HideNormalStage(Transform parent)
    {
        if (battlePanel.transform is RectTransform normalPanel)
            normalPanel.anchoredPosition = new Vector2(normalPanel.anchoredPosition.x, BattlePanelTop);
        string[] names = { "stage_mission", "dungeon_progress" };
        foreach (string parentName in names)
        {
            Transform target = parent.Find("top/" + parentName);
            // Missing children are skipped; activeSelf rather than activeInHierarchy is recorded
            // so restoring gives back the object's own flag.
            if (target == null) continue;
            hiddenNormal.Add((target.gameObject, target.gameObject.activeSelf));
            target.gameObject.SetActive(false);
        }
    }

    private void Refresh()
    {
        GuildBossBattlePresentation view;
        if (!Owns(out view)) return;
        Render(view);
    }

    private bool Owns(out GuildBossBattlePresentation view)
    {
        view = null;
        // True only while an owner exists, the HUD is active in the hierarchy, the manager returns
        // a view, and that view's run id matches this HUD's run.
        return owner != null && gameObject.activeInHierarchy &&
            owner.TryGetBattleView(out view) && view.RunId == runId;
    }

    private void Render(GuildBossBattlePresentation view)
    {
        bool finished = view.Finished;
        battlePanel.SetActive(!finished);
        resultPanel.SetActive(finished);
        stageText.text = GuildLocalization.T("{0}단계 · 협동 보스", view.Stage);
        timerText.text = GuildLocalization.T("남은 시간 {0}", TimeLabel(view.RemainingSeconds));
        // Remaining time over a 120-second scale, clamped: 30 seconds fills 0.25.
        timerFill.fillAmount = Mathf.Clamp01((float)(view.RemainingSeconds / 120.0));
        killsText.text = GuildLocalization.T("보스 처치 {0} / 3", view.DefeatedBosses);
        // Two defeated bosses give 2/3 ≈ 0.667.
        killsFill.fillAmount = Mathf.Clamp01(view.DefeatedBosses / 3f);
        totalText.text = GuildLocalization.T("총 기여도 {0}", GuildLocalization.DisplayUnits(view.TotalUnits));
        for (int index = 0; index < 3; index++)
        {
            // BossUnits is read at indexes 0 to 2, labelled A, B and C through 'A' + index.
            string value = GuildLocalization.DisplayUnits(view.BossUnits[index]);
            bossTexts[index].text = GuildLocalization.T("보스 {0}\n{1}",
                ((char)('A' + index)).ToString(), value);
            resultBossTexts[index].text = GuildLocalization.T("보스 {0} 기여도  {1}",
                ((char)('A' + index)).ToString(), value);
        }
        resultTitle.text = EndTitle(view.EndReason);
        resultSummary.text = GuildLocalization.T(
            "{0}단계 · 보스 {1} / 3 처치 · {2}", view.Stage, view.DefeatedBosses,
            TimeLabel(view.ElapsedSeconds));
        // The result total copies the battle total text set above.
        resultTotal.text = totalText.text;
        statusText.text = StatusLabel(view.Status);
        abortLabel.text = GuildLocalization.T("중단");
        retryLabel.text = GuildLocalization.T("결과 확인");
        returnLabel.text = GuildLocalization.T("길드 던전으로 복귀");
        abortButton.interactable = view.CanAbort;
        // Retry is shown only once the battle is finished and not yet confirmed; CanRetry
        // separately decides whether it can be clicked.
        retryButton.gameObject.SetActive(finished && view.Status !=
            GuildBossBattlePresentationStatus.Confirmed);
        retryButton.interactable = view.CanRetry;
        returnButton.interactable = view.CanReturn;
    }

    private void ConfirmAbort()
    {
        GuildBossBattlePresentation view;
        if (!Owns(out view) || !view.CanAbort || !PopupManager.HasInstance)
            return;
        // The counter and run id are captured now and compared in the callback, since the popup
        // can answer after this HUD has been released or replaced.
        long captured = opening;
        string session = runId;
        PopupManager.Instance.Message(
            GuildLocalization.T("전투를 중단하고 현재 기여도를 제출하시겠습니까?\n사용한 입장권은 반환되지 않습니다."),
            true, confirmed =>
            {
                // this == null catches a destroyed Unity object; after that, a fresh view must
                // still allow abort.
                if (!confirmed || this == null || opening != captured || runId != session ||
                    !Owns(out GuildBossBattlePresentation latest) || !latest.CanAbort)
                    return;
                owner.AbortCurrentBattle();
            });
    }

    private void RetryResult()
    {
        GuildBossBattlePresentation view;
        if (Owns(out view) && view.CanRetry) owner.Retry();
    }

    private void Return()
    {
        GuildBossBattlePresentation view;
        if (Owns(out view) && view.CanReturn) owner.ReturnToNormal();
    }

    /// <summary>
    /// Disabling the HUD also restores the stage widgets and unsubscribes.
    /// </summary>
    private void OnDisable() { Release(); }
    private void OnDestroy()
    {
        Release();
        if (current == this) current = null;
    }

    private void Release()
    {
        // Invalidates any abort confirmation that is still open.
        opening++;
        if (owner != null) owner.Changed -= Refresh;
        owner = null;
        foreach (var item in hiddenNormal)
        {
            if (item.gameObject != null) item.gameObject.SetActive(item.wasActive);
        }
        hiddenNormal.Clear();
    }

    public static string TimeLabel(double seconds)
    {
        // NaN or infinity become 0; otherwise the value is capped at 120, rounded up and floored
        // at 0. Example: 75.2 gives 76, so "01:16"; 200 gives "02:00"; -3 gives "00:00".
        int whole = double.IsNaN(seconds) || double.IsInfinity(seconds)
            ? 0 : Math.Max(0, (int)Math.Ceiling(Math.Min(seconds, 120)));
        return (whole / 60).ToString("00") + ":" + (whole % 60).ToString("00");
    }

    private static string EndTitle(GuildBossPreviewEndReason? reason)
    {
        if (reason == GuildBossPreviewEndReason.Cleared) return GuildLocalization.T("보스 공략 완료");
        if (reason == GuildBossPreviewEndReason.Defeated) return GuildLocalization.T("전투 종료");
        if (reason == GuildBossPreviewEndReason.TimedOut) return GuildLocalization.T("제한 시간 종료");
        if (reason == GuildBossPreviewEndReason.Aborted) return GuildLocalization.T("전투 중단");
        // A null or unmatched reason falls back to a generic title.
        return GuildLocalization.T("전투 결과");
    }

    private static string StatusLabel(GuildBossBattlePresentationStatus status)
    {
        if (status == GuildBossBattlePresentationStatus.Confirmed)
            return GuildLocalization.T("기여도 반영 완료\n단계 보상은 길드의 누적 기여도에 따라 열립니다.");
        if (status == GuildBossBattlePresentationStatus.ResultNotSaved)
            return GuildLocalization.T("결과를 저장하지 못했습니다.\n게임을 종료하지 말고 결과 확인을 눌러 주세요.");
        if (status == GuildBossBattlePresentationStatus.SubmissionPending)
            return GuildLocalization.T("결과를 자동으로 제출하고 있습니다.\n지금 복귀해도 결과는 반영됩니다.");
        if (status == GuildBossBattlePresentationStatus.SubmissionUnconfirmed)
            return GuildLocalization.T("결과를 다시 확인해 주세요.\n입장권을 추가로 사용하지 않습니다.");
        if (status == GuildBossBattlePresentationStatus.RecoveryRequired)
            return GuildLocalization.T("이전 전투 결과를 확인해 주세요.");
        if (status == GuildBossBattlePresentationStatus.Rejected)
            return GuildLocalization.T("기여도가 반영되지 않았습니다.\n길드 던전으로 복귀해 상태를 확인해 주세요.");
        // Any status not matched above, including the normal in-battle one, gets this default
        // line.
        return GuildLocalization.T("길드원과 함께 세 보스를 공략하세요");
    }
}
