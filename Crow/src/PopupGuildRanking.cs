/*
 * Shows the weekly guild ranking and, as a second mode, each member's contribution within the
 * player's guild, drawing from GuildRankingManager or GuildMemberContributionManager. Open
 * subscribes Render to both managers' Changed events and opens the ranking manager. Stop, reached
 * from Close, OnDisable or OnDestroy, unsubscribes, closes both managers and blanks the view; the
 * opened flag makes repeated calls do nothing. Update also calls Render every quarter second of
 * unscaled time. Rows are rebound only when a manager hands out a different snapshot object, and
 * the opening counter lets a pending claim confirmation notice a reopen or mode switch.
 */
using System.Collections.Generic;
using System.Text;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

public sealed class PopupGuildRanking : Popup
{
    [SerializeField] private Text periodText;
    [SerializeField] private Text statusText;
    [SerializeField] private Text rewardText;
    [SerializeField] private Button guildModeButton;
    [SerializeField] private Button contributionModeButton;
    [SerializeField] private Button currentButton;
    [SerializeField] private Button previousButton;
    [SerializeField] private Button refreshButton;
    [SerializeField] private Button retryButton;
    [SerializeField] private Button rewardsButton;
    [SerializeField] private Button claimButton;
    [SerializeField] private Button closeButton;
    [SerializeField] private TabButton guildModeTab;
    [SerializeField] private TabButton contributionModeTab;
    [SerializeField] private TabButton currentTab;
    [SerializeField] private TabButton previousTab;
    [SerializeField] private ScrollRect listScroll;
    [SerializeField] private RectTransform rowRoot;
    [SerializeField] private GuildRankingRow rowTemplate;
    [SerializeField] private GuildRankingRow ownRow;
    [SerializeField] private GameObject detailPanel;
    [SerializeField] private Text detailTitle;
    [SerializeField] private Text detailText;
    [SerializeField] private Button detailCloseButton;

    /// <summary>
    /// Row pool shared by both modes; clones are added when needed and are only deactivated, never
    /// removed, when a snapshot has fewer entries.
    /// </summary>
    private readonly List<GuildRankingRow> rows = new();
    /// <summary>
    /// True between Open and the first Stop; Render and Update do nothing while it is false, and it
    /// lets Stop run only once.
    /// </summary>
    private bool opened;
    private bool contributionMode;
    /// <summary>
    /// Incremented by every Open, Stop and mode switch; ConfirmClaim captures it so that a
    /// confirmation answered after any of these is ignored.
    /// </summary>
    private long opening;
    /// <summary>
    /// Unscaled time of the next periodic Render; it starts at 0, so the first Update after opening
    /// renders at once.
    /// </summary>
    private double nextRender;
    /// <summary>
    /// Compared by reference against the manager's snapshot, so the rows are rebound only when the
    /// manager swaps in a new object.
    /// </summary>
    private GuildRankingSnapshot rendered;
    private GuildMemberContributionSnapshot renderedContributions;
    /// <summary>
    /// Settlement whose result panel was opened automatically; it keeps Render from reopening the
    /// same result, and CloseDetail marks it seen.
    /// </summary>
    private string displayedSettlement;

    protected override void Init()
    {
        base.Init();
        rowTemplate.gameObject.SetActive(false);
        detailPanel.SetActive(false);
        guildModeButton.onClick.AddListener(() => SelectMode(false));
        contributionModeButton.onClick.AddListener(() => SelectMode(true));
        currentButton.onClick.AddListener(() => Select(false));
        previousButton.onClick.AddListener(() => Select(true));
        // Refresh goes to whichever manager feeds the current mode.
        refreshButton.onClick.AddListener(() =>
        {
            if (contributionMode)
            {
                Singleton<GuildMemberContributionManager>.Instance.Refresh();
            }
            else
            {
                Singleton<GuildRankingManager>.Instance.Refresh();
            }
        });
        // Retry always goes to the ranking manager, in either mode.
        retryButton.onClick.AddListener(() => Singleton<GuildRankingManager>.Instance.Retry());
        claimButton.onClick.AddListener(ConfirmClaim);
        rewardsButton.onClick.AddListener(ShowTiers);
        closeButton.onClick.AddListener(Close);
        detailCloseButton.onClick.AddListener(CloseDetail);
    }

    public override void Open()
    {
        Open(null);
    }

    public override void Open(UnityEngine.Events.UnityAction callback)
    {
        base.Open(callback);
        GuildLocalization.LocalizeLabels(gameObject);
        opened = true;
        opening++;
        contributionMode = false;
        rendered = null;
        renderedContributions = null;
        displayedSettlement = null;
        ResetListPosition();
        // Removing before adding leaves one subscription per manager even if Open runs again
        // without a Stop between.
        Singleton<GuildRankingManager>.Instance.Changed -= Render;
        Singleton<GuildRankingManager>.Instance.Changed += Render;
        Singleton<GuildMemberContributionManager>.Instance.Changed -= Render;
        Singleton<GuildMemberContributionManager>.Instance.Changed += Render;
        // Only the ranking manager opens here because Open always starts in ranking mode;
        // SelectMode opens the contribution manager.
        Singleton<GuildRankingManager>.Instance.Open();
        Render();
    }

    public override void Close()
    {
        Stop();
        base.Close();
    }

    /// <summary>
    /// Hiding or destroying the object also stops, so the managers are closed even without Close;
    /// after Close, the opened check makes the later OnDisable call do nothing.
    /// </summary>
    private void OnDisable()
    {
        Stop();
    }

    private void OnDestroy()
    {
        Stop();
    }

    private void Stop()
    {
        if (!opened)
        {
            return;
        }
        opened = false;
        opening++;
        if (Singleton<GuildRankingManager>.HasInstance)
        {
            Singleton<GuildRankingManager>.Instance.Changed -= Render;
            Singleton<GuildRankingManager>.Instance.Close();
        }
        if (Singleton<GuildMemberContributionManager>.HasInstance)
        {
            Singleton<GuildMemberContributionManager>.Instance.Changed -= Render;
            Singleton<GuildMemberContributionManager>.Instance.Close();
        }
        // Rows are hidden rather than destroyed, so the pool is reused on the next Open.
        foreach (GuildRankingRow row in rows)
        {
            if (row != null)
            {
                row.gameObject.SetActive(false);
            }
        }
        rendered = null;
        renderedContributions = null;
        displayedSettlement = null;
        detailPanel.SetActive(false);
        periodText.text = statusText.text = rewardText.text = string.Empty;
        ownRow.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (opened && Time.unscaledTimeAsDouble >= nextRender)
        {
            // Unscaled time keeps this periodic Render running when timeScale is 0.
            nextRender = Time.unscaledTimeAsDouble + 0.25;
            Render();
        }
    }

    /// <summary>
    /// personal true selects contribution mode; choosing the mode already active does nothing.
    /// </summary>
    private void SelectMode(bool personal)
    {
        if (contributionMode == personal)
        {
            return;
        }
        contributionMode = personal;
        opening++;
        detailPanel.SetActive(false);
        displayedSettlement = null;
        // Clearing both rendered snapshots forces the next Render to rebind rows, even if the
        // manager returns the same object as before.
        rendered = null;
        renderedContributions = null;
        foreach (GuildRankingRow row in rows)
        {
            row.gameObject.SetActive(false);
        }
        ownRow.gameObject.SetActive(false);
        // Both managers close before the chosen one opens, so only the active mode's manager stays
        // open.
        Singleton<GuildRankingManager>.Instance.Close();
        Singleton<GuildMemberContributionManager>.Instance.Close();
        if (personal)
        {
            Singleton<GuildMemberContributionManager>.Instance.Open();
        }
        else
        {
            Singleton<GuildRankingManager>.Instance.Open();
        }
        ResetListPosition();
        Render();
    }

    private void Select(bool previous)
    {
        // Contribution mode has no week tabs, so the choice is ignored there.
        if (contributionMode)
        {
            return;
        }
        detailPanel.SetActive(false);
        // Clearing this lets the result panel open again for the newly selected week if its
        // settlement is still unseen.
        displayedSettlement = null;
        Singleton<GuildRankingManager>.Instance.Select(previous);
        // 이전 주와 이번 주는 길이가 전혀 다르므로 이전 스크롤 위치를 유지하지 않는다.
        ResetListPosition();
    }

    private void ResetListPosition()
    {
        // StopMovement cancels scroll inertia before the jump; a normalized position of 1 is the
        // top of the list.
        listScroll.StopMovement();
        listScroll.verticalNormalizedPosition = 1f;
    }

    private void Render()
    {
        if (!opened)
        {
            return;
        }
        // The active mode's button is not interactable; the optional tabs receive 0 for the active
        // side and -1 for the other.
        guildModeButton.interactable = contributionMode;
        contributionModeButton.interactable = !contributionMode;
        if (guildModeTab != null)
        {
            guildModeTab.ActiveTab(contributionMode ? -1 : 0);
        }
        if (contributionModeTab != null)
        {
            contributionModeTab.ActiveTab(contributionMode ? 0 : -1);
        }
        currentButton.gameObject.SetActive(!contributionMode);
        previousButton.gameObject.SetActive(!contributionMode);
        rewardsButton.gameObject.SetActive(!contributionMode);
        claimButton.gameObject.SetActive(!contributionMode);
        if (contributionMode)
        {
            RenderContributions();
            return;
        }
        GuildRankingManager manager = Singleton<GuildRankingManager>.Instance;
        bool cached = manager.Fresh;
        GuildRankingSnapshot snapshot = manager.Snapshot;
        // Only the button for the week not shown is clickable: with Previous true, Current is
        // enabled and Previous disabled, and the reverse.
        currentButton.interactable = manager.Previous;
        previousButton.interactable = !manager.Previous;
        if (currentTab != null)
        {
            currentTab.ActiveTab(manager.Previous ? -1 : 0);
        }
        if (previousTab != null)
        {
            previousTab.ActiveTab(manager.Previous ? 0 : -1);
        }
        // Refresh is blocked while a refresh runs or while GuildManager has an unresolved command.
        refreshButton.interactable = !manager.Refreshing && !Singleton<GuildManager>.Instance.HasUnresolvedCommand;
        retryButton.gameObject.SetActive(Singleton<GuildManager>.Instance.HasPendingRankingCommand);
        retryButton.interactable = manager.CanRetry;
        rewardsButton.interactable = snapshot != null;
        claimButton.interactable = manager.CanClaim;
        // The period line is the week followed by one of three labels, chosen by Completed and by
        // Status being "preseason".
        periodText.text = snapshot == null
            ? GuildLocalization.T("주간 길드 랭킹")
            : GuildLocalization.Week(snapshot.WeekId) + "  ·  " +
            (!snapshot.Completed ? (snapshot.Status == "preseason" ? GuildLocalization.T("프리시즌") : GuildLocalization.T("집계 중")) : GuildLocalization.T("정산 완료"));
        statusText.text = manager.Message;
        if (snapshot != null)
        {
            statusText.text +=
                "\n" + GuildLocalization.T("피해를 기록한 길드 {0}개 · {1}개 이상일 때 순위 보상 지급", snapshot.QualifyingGuilds, snapshot.MinGuilds);
        }
        // N0 adds group separators to GuildMTL, so 12500 shows as 12,500 under en-US; the last
        // line depends on Claimed.
        rewardText.text = snapshot?.OwnReward == null
            ? GuildLocalization.T("확정된 수령 보상이 없습니다.\n첫 참여 길드의 주간 결과로 보상이 결정됩니다.")
            : GuildLocalization.T("내 주간 보상 · {0}위 · 길드 코인 {1}", snapshot.OwnReward.Rank, snapshot.OwnReward.GuildMTL.ToString("N0")) +
            (snapshot.OwnReward.Claimed ? GuildLocalization.T("\n수령 완료") : GuildLocalization.T("\n첫 참여 길드에서 획득한 보상입니다."));
        if (!ReferenceEquals(rendered, snapshot))
        {
            rendered = snapshot;
            int count = snapshot?.Entries.Count ?? 0;
            for (int i = 0; i < count; i++)
            {
                // The pool grows one row at a time: with 3 pooled rows and 5 entries, rows 0 to 2
                // are reused and rows 3 and 4 are created here.
                if (i == rows.Count)
                {
                    rows.Add(Instantiate(rowTemplate, rowRoot));
                }
                rows[i].gameObject.SetActive(true);
                rows[i].Bind(snapshot.Entries[i]);
            }
            for (int i = count; i < rows.Count; i++)
            {
                rows[i].gameObject.SetActive(false);
            }
            ownRow.gameObject.SetActive(snapshot != null);
            if (snapshot != null)
            {
                // The emblem comes from the live guild state only for the current week with fresh
                // state; the previous week, stale state or a state with no Guild gives 0.
                ownRow.Bind(snapshot.OwnEntry, true, manager.Previous || !Singleton<GuildManager>.Instance.HasFreshState
                    ? 0 : Singleton<GuildManager>.Instance.State.Guild?.Emblem ?? 0);
            }
            if (snapshot == null)
            {
                detailPanel.SetActive(false);
                displayedSettlement = null;
            }
        }
        // The settlement panel opens by itself only for a fresh, completed snapshot that includes
        // the player by entry or reward and is not the settlement already shown.
        if (cached && snapshot.Completed && snapshot.SettlementId != displayedSettlement &&
            (snapshot.OwnEntry != null || snapshot.OwnReward != null))
        {
            // When the manager has already seen it or the panel is busy, displayedSettlement is
            // left unchanged, so a busy panel is checked again on later Renders.
            if (!manager.HasSeen(snapshot.SettlementId) && !detailPanel.activeSelf)
            {
                displayedSettlement = snapshot.SettlementId;
                detailTitle.text = GuildLocalization.T("주간 길드 정산 결과");
                // rewardText was set earlier in this same Render, so the panel repeats the current
                // reward line.
                detailText.text = GuildLocalization.Week(snapshot.WeekId) + "\n\n" + rewardText.text +
                    GuildLocalization.T("\n\n보상은 우편함에서도 수령할 수 있습니다.\n길드 코인으로 지급됩니다.");
                detailPanel.SetActive(true);
            }
        }
    }

    private void RenderContributions()
    {
        GuildMemberContributionManager manager = Singleton<GuildMemberContributionManager>.Instance;
        bool cached = manager.Fresh;
        GuildMemberContributionSnapshot snapshot = manager.Snapshot;
        periodText.text = snapshot == null
            ? GuildLocalization.T("이번 주 길드원 기여")
            : GuildLocalization.Week(snapshot.WeekId) + GuildLocalization.T("  ·  길드원 기여");
        statusText.text = manager.Message;
        rewardText.text = GuildLocalization.T("개인 기여 순위에는 별도 보상이 없습니다.\n현재 길드에서 기록한 이번 주 피해만 표시됩니다.");
        refreshButton.interactable = !manager.Refreshing && !Singleton<GuildManager>.Instance.HasUnresolvedCommand;
        retryButton.gameObject.SetActive(Singleton<GuildManager>.Instance.HasPendingRankingCommand);
        retryButton.interactable = Singleton<GuildRankingManager>.Instance.CanRetry;
        // Unlike Render, this return comes after the header texts, so they update on every call
        // while rows are rebound only for a new snapshot object.
        if (ReferenceEquals(renderedContributions, snapshot))
        {
            return;
        }
        renderedContributions = snapshot;
        int count = snapshot?.Entries.Count ?? 0;
        GuildView guild = Singleton<GuildManager>.Instance.State?.Guild;
        // guildId holds the current guild's Name only when the snapshot's GuildId matches the
        // player's guild; otherwise every row receives null.
        string guildId = guild != null && guild.GuildId == snapshot?.GuildId ? guild.Name : null;
        for (int i = 0; i < count; i++)
        {
            if (i == rows.Count)
            {
                rows.Add(Instantiate(rowTemplate, rowRoot));
            }
            rows[i].gameObject.SetActive(true);
            rows[i].BindContribution(snapshot.Entries[i], false, snapshot.GuildId, guildId, manager.SelfProfileFor(snapshot.Entries[i]));
        }
        for (int i = count; i < rows.Count; i++)
        {
            rows[i].gameObject.SetActive(false);
        }
        ownRow.gameObject.SetActive(snapshot != null);
        if (snapshot != null)
        {
            ownRow.BindContribution(snapshot.OwnEntry, true, snapshot.GuildId, guildId,
                manager.SelfProfileFor(snapshot.OwnEntry));
        }
    }

    private void CloseDetail()
    {
        detailPanel.SetActive(false);
        // Marking it seen makes Render's HasSeen check skip this settlement from now on.
        if (displayedSettlement != null)
        {
            Singleton<GuildRankingManager>.Instance.MarkSeen(displayedSettlement);
        }
    }

    private void ShowTiers()
    {
        if (contributionMode)
        {
            return;
        }
        GuildRankingSnapshot snapshot = Singleton<GuildRankingManager>.Instance.Snapshot;
        if (snapshot == null)
        {
            return;
        }
        StringBuilder text = new StringBuilder(GuildLocalization.T("보상 재화: 길드 코인\n\n"));
        foreach (GuildRankingTier tier in snapshot.RewardTiers)
        {
            // One line per tier: a single rank when FromRank equals ToRank, otherwise a range,
            // followed by GuildMTL; tiers 1–1 and 2–10 give two lines.
            text.Append(tier.FromRank == tier.ToRank ? GuildLocalization.T("{0}위", tier.FromRank) : GuildLocalization.T("{0}~{1}위", tier.FromRank, tier.ToRank))
                .Append("   ")
                .Append(tier.GuildMTL.ToString("N0"))
                .Append("\n");
        }
        text.Append(GuildLocalization.T("\n101위 이하 보상 없음\n피해를 기록한 길드 10개 이상일 때 지급\n계정당 주 1회 · 첫 참여 길드 기준\n그 주에 처음 보스 피해를 기록한 길드의 순위를 따릅니다.\n탈퇴해도 획득한 보상은 유지됩니다."));
        detailTitle.text = GuildLocalization.T("순위 보상");
        detailText.text = text.ToString();
        detailPanel.SetActive(true);
    }

    private void ConfirmClaim()
    {
        GuildRankingManager manager = Singleton<GuildRankingManager>.Instance;
        // Claiming is offered only in ranking mode and only while the manager reports CanClaim.
        if (contributionMode || !manager.CanClaim)
        {
            return;
        }
        GuildRankingSnapshot snapshot = manager.Snapshot;
        long version = opening;
        Singleton<PopupManager>.Instance.Message(
            GuildLocalization.T("길드 코인 {0} 주간 보상을 받으시겠습니까?", snapshot.OwnReward.GuildMTL.ToString("N0")),
            true,
            accepted =>
            {
                // The claim is sent only if the popup is still in the same opening and mode, the
                // manager still holds the same snapshot and claiming is still allowed; otherwise
                // the answer is dropped.
                if (accepted && opened && opening == version && ReferenceEquals(snapshot, manager.Snapshot) && manager.CanClaim)
                {
                    manager.Claim(snapshot.OwnReward.SettlementId);
                }
            });
    }

    private static string Week(string value)
    {
        return GuildLocalization.Week(value);
    }
}
