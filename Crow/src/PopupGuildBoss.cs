/*
 * Shows the weekly guild boss state from GuildBossManager's snapshot and journal, and sends the
 * popup's button actions back to that manager. Open subscribes Render to the manager's Changed
 * event and Stop removes it. Between changes, Update calls KeepFresh and re-renders at most every
 * 0.25 seconds of unscaled time. The opening counter is bumped on every open and stop, so a
 * confirmation callback captured earlier can tell that the popup has since closed or reopened and
 * then does nothing. Render closes the popup as soon as the manager reports a battle in progress.
 */
using System;
using System.Linq;
using System.Numerics;
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;

public sealed class PopupGuildBoss : Popup {
    [SerializeField] Text stateText;
    [SerializeField] Text statusText;
    [SerializeField] Text rewardsText;
    [SerializeField] Text stageText;
    [SerializeField] Text encounterText;
    [SerializeField] Text ticketText;
    [SerializeField] Text attemptText;
    [SerializeField] Image progressFill;
    [SerializeField] CostItem guildTicketItem;
    [SerializeField] Button startButton;
    [SerializeField] Button retryButton;
    [SerializeField] Button abandonButton;
    [SerializeField] Button claimButton;
    [SerializeField] Button refreshButton;
    [SerializeField] Button moreButton;
    [SerializeField] Button closeButton;
    /// <summary>
    /// opened gates Render and every callback; opening is the generation captured by confirmation
    /// dialogs; nextRender is the unscaled time before which Update skips work.
    /// </summary>
    bool opened; long opening; double nextRender;

    protected override void Init() {
        base.Init();
        startButton.onClick.AddListener(ConfirmStart);
        retryButton.onClick.AddListener(() => GuildBossManager.Instance.Retry());
        abandonButton.onClick.AddListener(ConfirmAbandon);
        claimButton.onClick.AddListener(ClaimNext);
        refreshButton.onClick.AddListener(() => GuildBossManager.Instance.Refresh(null));
        // Requests the next page with the snapshot's cursor; with no snapshot the cursor is null,
        // the same request as the refresh button.
        moreButton.onClick.AddListener(() => GuildBossManager.Instance.Refresh(GuildBossManager.Instance.Snapshot?.NextCursor));
        closeButton.onClick.AddListener(Close);
    }
    public override void Open() { Open(null); }
    public override void Open(UnityEngine.Events.UnityAction callback) {
        base.Open(callback);
        GuildLocalization.LocalizeLabels(gameObject);
        if (guildTicketItem != null) {
            guildTicketItem.Set(Chart.CostType.GuildStageTicket);
        }
        // Incrementing opening invalidates any dialog still showing from an earlier opening.
        opened = true; opening++;
        // Each Open adds one Render handler and only Stop removes it, so Open and Stop must
        // alternate to keep a single handler.
        GuildBossManager.Instance.Changed += Render;
        GuildBossManager.Instance.KeepFresh();
        Render();
    }
    public override void Close() { Stop(); base.Close(); }
    /// <summary>
    /// Close, disable and destroy all lead to Stop; the opened check turns the repeated calls into
    /// no-ops.
    /// </summary>
    void OnDisable() { Stop(); }
    void OnDestroy() { Stop(); }
    void Stop() {
        if (!opened) return;
        opened = false; opening++;
        if (GuildBossManager.HasInstance) GuildBossManager.Instance.Changed -= Render;
    }
    void Update() {
        // Throttle example: with nextRender 10.0, a frame at 9.9 returns early, and a frame at
        // 10.0 renders and moves nextRender to 10.25.
        if (!opened || Time.unscaledTimeAsDouble < nextRender) return;
        nextRender = Time.unscaledTimeAsDouble + 0.25;
        GuildBossManager.Instance.KeepFresh();
        Render();
    }
    void Render() {
        if (!opened) return;
        GuildBossManager manager = GuildBossManager.Instance;
        bool fresh = manager.Fresh;
        GuildBossSnapshot state = manager.Snapshot;
        // Closing runs Stop, so no further renders happen while the battle runs.
        if (manager.InBattle) { Close(); return; }
        // Picks the stage after the last cleared one: ClearedStage 4 gives index 4, the fifth
        // entry. Min with 29 keeps the index in range once all 30 are cleared. With no snapshot or
        // catalog the whole chain is null, and ElementAtOrDefault yields null for a short catalog.
        GuildBossStage stage = state?.Catalog?.Stages.ElementAtOrDefault(Math.Min(state.ClearedStage, 29));
        // While the journal is not terminal, its session's stage, when present, replaces the
        // computed one.
        if (manager.Journal != null && !manager.Journal.IsTerminal) stage = manager.Journal.Session?.Stage ?? stage;
        stateText.text = state == null ? GuildLocalization.T("길드 진행을 확인하고 있습니다.", System.Array.Empty<object>()) : GuildLocalization.T("이번 주 {0} / 30단계 달성\n누적 기여도 {1}", new object[]{state.ClearedStage, DisplayUnits(state.TotalDamageUnits)});
        // Clearing all 30 stages overrides the label whatever stage was found.
        if (stageText != null) stageText.text = state != null && state.ClearedStage == 30 ? GuildLocalization.T("모든 단계 공략 완료", System.Array.Empty<object>()) : stage == null ? GuildLocalization.T("길드 협동 던전", System.Array.Empty<object>()) : GuildLocalization.T("{0}단계 · 협동 보스", new object[]{stage.Stage});
        if (encounterText != null) encounterText.text = stage == null ? GuildLocalization.T("길드원과 함께 세 보스를 공략하세요", System.Array.Empty<object>()) : GuildLocalization.T("보스 3마리 · 전투 제한 2분\n단계 달성 보상 길드 코인 {0}", new object[]{stage.GuildMTL.ToString("N0")});
        // With a ticket cost item present only the name is written here; without one the owned
        // amount is appended.
        if (ticketText != null) ticketText.text = guildTicketItem != null ? GuildTicketPresentation.Name : GuildTicketPresentation.Name + " " + GuildTicketPresentation.Owned(GuildTicketCurrency.Current);
        if (attemptText != null) attemptText.text = state == null ? "" : GuildLocalization.T("오늘 {0} / 4회 · 이번 주 {1} / 16회 참여", new object[]{state.AttemptsToday, state.AttemptsWeek});
        if (progressFill != null) progressFill.fillAmount = StageProgress(state);
        statusText.text = FriendlyMessage(manager.Message);
        // The first right with a nonzero ClaimableMask is the one described here and the one
        // ClaimNext claims, so the text and the claim match.
        GuildBossRewardRight claimable = state?.Rewards.FirstOrDefault(x => x.ClaimableMask != 0);
        rewardsText.text = state == null ? GuildLocalization.T("참여 보상을 확인하고 있습니다.", System.Array.Empty<object>()) : claimable == null ? GuildLocalization.T("받을 수 있는 보상이 없습니다.\n길드 공략에 참여해 보상을 획득하세요.", System.Array.Empty<object>()) : GuildLocalization.T("길드 코인 {0}\n{1} 달성 보상", new object[]{claimable.ClaimableGuildMTL.ToString("N0"), RewardWeek(claimable.WeekId)});
        // Start stays clickable when starting is not possible but ticket acquisition can be shown;
        // ConfirmStart then opens the ticket popup instead.
        startButton.interactable = manager.CanStart || manager.CanShowTicketAcquisition;
        retryButton.interactable = manager.CanRetry;
        abandonButton.interactable = manager.Journal != null && !manager.Journal.IsTerminal && manager.Journal.Frozen == null && !GuildManager.Instance.Busy;
        // Retry stays visible for any unfinished journal even when CanRetry disables it; abandon
        // additionally requires the journal not to be frozen.
        retryButton.gameObject.SetActive(manager.CanRetry || (manager.Journal != null && !manager.Journal.IsTerminal));
        abandonButton.gameObject.SetActive(manager.Journal != null && !manager.Journal.IsTerminal && manager.Journal.Frozen == null);
        claimButton.interactable = fresh && !GuildManager.Instance.Busy && (state.Rewards.Any(x => x.ClaimableMask != 0));
        refreshButton.interactable = !manager.Refreshing && !GuildManager.Instance.Busy;
        moreButton.interactable = fresh && state.NextCursor != null && !GuildManager.Instance.Busy;
    }
    public static string DisplayUnits(string value) { return GuildLocalization.DisplayUnits(value); }
    /// <summary>
    /// Fraction of the way from the previous stage threshold to the next. Example: ClearedStage 2,
    /// thresholds of index 1 = 1000 and index 2 = 3000, damage 2000 gives (2000-1000)/(3000-1000) =
    /// 0.5. Unparsable damage or no catalog gives 0, 30 or more cleared gives 1, and Clamp01 caps
    /// overshoot.
    /// </summary>
    static float StageProgress(GuildBossSnapshot state) {
        BigInteger damage;
        if (state?.Catalog == null || !BigInteger.TryParse(state.TotalDamageUnits, out damage)) return 0f;
        if (state.ClearedStage >= 30) return 1f;
        BigInteger before = state.ClearedStage == 0 ? BigInteger.Zero : BigInteger.Parse(state.Catalog.Stages[state.ClearedStage - 1].Threshold);
        BigInteger next = BigInteger.Parse(state.Catalog.Stages[state.ClearedStage].Threshold);
        // Converting to double before dividing keeps the fraction; BigInteger division would
        // truncate it to 0 or 1.
        return Mathf.Clamp01((float)((double)(damage - before) / (double)(next - before)));
    }
    /// <summary>
    /// Trims diagnostic tails from manager messages. Text from the first '(' is cut when that tail
    /// holds an ASCII capital, so "Failed (TIMEOUT)" becomes "Failed". Otherwise a tail from the
    /// first ':' with a capital is replaced by a localized suffix. Null or empty gives an empty
    /// string, and anything else passes unchanged.
    /// </summary>
    public static string FriendlyMessage(string message) {
        if (string.IsNullOrEmpty(message)) return "";
        int detail = message.IndexOf('(');
        if (detail >= 0 && message.Substring(detail).Any(c => c >= 'A' && c <= 'Z')) return message.Substring(0, detail).TrimEnd();
        int diagnostic = message.IndexOf(':');
        if (diagnostic >= 0 && message.Substring(diagnostic).Any(c => c >= 'A' && c <= 'Z')) return message.Substring(0, diagnostic).TrimEnd() + GuildLocalization.T(". 다시 확인해 주세요.", System.Array.Empty<object>());
        return message;
    }
    static string RewardWeek(string week) { return GuildLocalization.Week(week); }
    /// <summary>
    /// Either opens the claim popup for one GuildStageTicket or asks before spending a ticket. The
    /// snapshot on screen is captured so that, after confirmation, a changed server week, a changed
    /// catalog generation or a lost CanStart shows a message instead of starting against stale
    /// data.
    /// </summary>
    void ConfirmStart() {
        GuildBossManager manager = GuildBossManager.Instance;
        if (manager.CanShowTicketAcquisition) {
            PopupManager.Instance.OpenUnique<PopupCostClaim>(popup => popup.SetData(Chart.CostType.GuildStageTicket, 1d));
            return;
        }
        if (!manager.CanStart) return;
        GuildBossSnapshot shown = manager.Snapshot;
        long version = opening;
        PopupManager.Instance.Message(GuildLocalization.T("입장권 1장을 사용해 길드 보스에 도전하시겠습니까?\n조기 처치·패배·중단도 즉시 제출되며 입장권은 반환되지 않습니다.", System.Array.Empty<object>()), true, confirmed => {
            // A version mismatch means the popup closed or reopened while the dialog was up.
            if (!confirmed || !opened || version != opening) return;
            GuildBossSnapshot current = manager.Snapshot;
            if (current == null || current.ServerWeek != shown.ServerWeek || current.Catalog?.Generation != shown.Catalog?.Generation || !manager.CanStart) {
                PopupManager.Instance.SimpleMessage(GuildLocalization.T("보스 정보와 전투 준비 상태를 확인해 주세요.", System.Array.Empty<object>()));
                return;
            }
            // Both delegates recheck the opening; the second also tests this != null, which is
            // false once the Unity object is destroyed.
            manager.StartBattle(error => { if (opened && version == opening) PopupManager.Instance.SimpleMessage(error); }, () => this != null && opened && version == opening);
        });
    }
    /// <summary>
    /// Abandons only if the manager still holds the same journal object seen when asking, so a
    /// journal replaced during the dialog is left alone.
    /// </summary>
    void ConfirmAbandon() {
        GuildBossManager manager = GuildBossManager.Instance;
        GuildBossJournal journal = manager.Journal;
        long version = opening;
        PopupManager.Instance.Message(GuildLocalization.T("복구할 전투 결과가 없습니다. 기여도 0으로 중단 처리하시겠습니까?\n전투를 다시 실행하거나 입장권을 반환하지 않습니다.", System.Array.Empty<object>()), true, confirmed => {
            if (confirmed && opened && version == opening && ReferenceEquals(journal, manager.Journal)) manager.AbandonInterrupted();
        });
    }
    /// <summary>
    /// Claims nothing on a stale snapshot; otherwise passes the first claimable right's week and
    /// its whole ClaimableMask in one call.
    /// </summary>
    void ClaimNext() {
        GuildBossManager manager = GuildBossManager.Instance;
        if (!manager.Fresh) return;
        GuildBossRewardRight right = manager.Snapshot.Rewards.FirstOrDefault(x => x.ClaimableMask != 0);
        if (right != null) manager.Claim(right.WeekId, right.ClaimableMask, null, true);
    }
}
