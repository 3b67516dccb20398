/*
 * Shows the guild economy in one popup with two tabs: missions and a guild coin shop. Both tabs
 * are built from GuildEconomyManager's current Snapshot. Open subscribes Render to the manager's
 * Changed event and calls OpenEconomy. Stop undoes both and hides all pooled items; Close,
 * OnDisable and OnDestroy all call it. Render also runs every half second while the popup is open,
 * and it reuses pooled rows or shop cards instead of recreating them. openVersion changes on every
 * open and stop, which lets purchase confirmations tell whether the popup they came from is still
 * the live one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crow;
using Crow.Guild;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed class PopupGuildEconomy : Popup
{
    [SerializeField] Text walletText;
    [SerializeField] Text statusText;
    [SerializeField] Text periodText;
    [SerializeField] Button missionButton;
    [SerializeField] Button shopButton;
    [SerializeField] TabButton missionTab;
    [SerializeField] TabButton shopTab;
    [SerializeField] Button refreshButton;
    [SerializeField] Button retryButton;
    [SerializeField] Button closeButton;
    [SerializeField] ScrollRect listScroll;
    [SerializeField] RectTransform rowRoot;
    [SerializeField] GuildEconomyRow rowTemplate;
    [SerializeField] ScrollRect shopScroll;
    [SerializeField] RectTransform shopRoot;
    [SerializeField] GuildShopCard shopTemplate;

    /// <summary>
    /// These pools grow by one item at a time when a render needs more than they hold and never
    /// shrink. Items left over from a render are cleared and hidden instead of destroyed.
    /// </summary>
    readonly List<GuildEconomyRow> rows = new List<GuildEconomyRow>();
    readonly List<GuildShopCard> cards = new List<GuildShopCard>();
    /// <summary>
    /// This flag makes Stop run only once per open, and Render does nothing while it is false.
    /// </summary>
    bool opened;
    bool shop;
    float nextRender;
    /// <summary>
    /// A confirmation dialog records this value when it opens and drops its answer if the value has
    /// changed by the time the player responds.
    /// </summary>
    long openVersion;

    protected override void Init()
    {
        base.Init();
        // The templates are hidden so that only their instantiated copies appear in the lists.
        rowTemplate.gameObject.SetActive(false);
        if (shopTemplate != null) shopTemplate.gameObject.SetActive(false);
        missionButton.onClick.AddListener(() => SelectTab(false));
        shopButton.onClick.AddListener(() => SelectTab(true));
        refreshButton.onClick.AddListener(() => GuildEconomyManager.Instance.Refresh());
        retryButton.onClick.AddListener(() => GuildEconomyManager.Instance.RetryPending());
        closeButton.onClick.AddListener(Close);
    }

    public override void Open() { Open(null); }

    public override void Open(UnityEngine.Events.UnityAction closeCallback)
    {
        base.Open(closeCallback);
        GuildLocalization.LocalizeLabels(gameObject);
        opened = true;
        openVersion++;
        // Removing the handler before adding it keeps a single subscription even if Open runs
        // twice without a Stop in between.
        GuildEconomyManager.Instance.Changed -= Render;
        GuildEconomyManager.Instance.Changed += Render;
        // This call is paired with CloseEconomy in Stop.
        GuildEconomyManager.Instance.OpenEconomy();
        SelectTab(false);
    }

    public override void Close()
    {
        Stop();
        base.Close();
    }

    /// <summary>
    /// Stop also runs when the popup is deactivated or destroyed without Close, so the manager
    /// subscription is always released. The opened flag makes repeated calls harmless.
    /// </summary>
    void OnDisable() { Stop(); }
    void OnDestroy() { Stop(); }

    void Stop()
    {
        if (!opened) return;
        opened = false;
        openVersion++;
        // HasInstance is checked first so teardown does not go through Instance when there is no
        // manager.
        if (GuildEconomyManager.HasInstance)
        {
            GuildEconomyManager.Instance.Changed -= Render;
            GuildEconomyManager.Instance.CloseEconomy();
        }
        foreach (GuildEconomyRow row in rows)
        {
            if (row == null) continue;
            row.Clear();
            row.gameObject.SetActive(false);
        }
        foreach (GuildShopCard card in cards)
        {
            if (card == null) continue;
            card.Clear();
            card.gameObject.SetActive(false);
        }
        walletText.text = statusText.text = periodText.text = string.Empty;
    }

    public override void UpdatePopup() { Render(); }

    void Update()
    {
        // Rendering is limited to at most once every 0.5 seconds of unscaled time, so progress
        // still refreshes when Time.timeScale is 0.
        if (!opened || Time.unscaledTime < nextRender) return;
        nextRender = Time.unscaledTime + 0.5f;
        Render();
    }

    void SelectTab(bool value)
    {
        shop = value;
        Render();
        // Both lists scroll back to the top whenever the tab changes.
        listScroll.verticalNormalizedPosition = 1f;
        if (shopScroll != null) shopScroll.verticalNormalizedPosition = 1f;
    }
    public void SelectShop(bool value) { SelectTab(value); }

    void Render()
    {
        if (!opened) return;
        var manager = GuildEconomyManager.Instance;
        bool ready = manager.Ready;
        var snapshot = manager.Snapshot;
        bool hasLegacyPending = manager.HasLegacyPendingCommand;
        bool busy = GuildManager.Instance.EconomyCommandInFlight;
        walletText.text = snapshot == null
            ? GuildLocalization.T("길드 코인 —")
            : GuildLocalization.T("길드 코인 {0}", Number(snapshot.GuildMTL));
        // A pending legacy request replaces the manager's message, but only while no economy
        // command is in flight.
        statusText.text = hasLegacyPending && !busy
            ? GuildLocalization.T("이전 요청 결과를 확인해 주세요.")
            : manager.Message;
        // The fallback text depends on whether a refresh is running. It is used only when there is
        // no message, nothing is pending and the manager is not Ready.
        if (!hasLegacyPending && string.IsNullOrEmpty(statusText.text) && !ready)
            statusText.text = manager.Refreshing
                ? GuildLocalization.T("길드 정보를 확인하고 있습니다.")
                : GuildLocalization.T("새로고침 후 이용해 주세요.");
        // The shop tab shows a purchase-limit note. The mission tab shows the daily reset time,
        // plus today's guild EXP used and its cap when a snapshot exists.
        periodText.text = shop
            ? GuildLocalization.T(
                "주간 · 월간 구매 한도  |  구매한 아이템은 바로 지급됩니다.")
            : GuildLocalization.T("매일 UTC 00:00 초기화")
              + (snapshot == null ? "" : " · " + GuildLocalization.T(
                  "오늘 길드 EXP {0} / {1}",
                  Number(snapshot.DailyExpUsed), Number(snapshot.DailyExpCap)));
        // The button for the tab already shown is disabled. The TabButtons get 0 for the active
        // tab and -1 for the other.
        missionButton.interactable = shop;
        shopButton.interactable = !shop;
        if (missionTab != null) missionTab.ActiveTab(shop ? -1 : 0);
        if (shopTab != null) shopTab.ActiveTab(shop ? 0 : -1);
        refreshButton.interactable = !manager.Refreshing &&
                                     !GuildManager.Instance.Busy;
        // The retry button appears for a pending legacy request, or on the shop tab when a shop
        // delivery is pending. When both apply, the legacy request decides whether the button is
        // interactable and what its label says.
        bool showRetry = (hasLegacyPending && !busy) ||
                         (shop && manager.HasPendingShopDelivery);
        retryButton.gameObject.SetActive(showRetry);
        retryButton.interactable = hasLegacyPending
            ? GuildManager.Instance.CanRetryEconomy
            : manager.CanRetryShopDelivery;
        Text retryLabel = retryButton.GetComponentInChildren<Text>(true);
        if (retryLabel != null)
            retryLabel.text = GuildLocalization.T(hasLegacyPending
                ? "이전 요청 확인"
                : "지급 확인");
        // Cards are used only when both the shop scroll and the card template are assigned;
        // otherwise shop offers fall back to rows in listScroll.
        bool useCards = shopScroll != null && shopTemplate != null;
        listScroll.gameObject.SetActive(!shop || !useCards);
        if (shopScroll != null) shopScroll.gameObject.SetActive(shop);
        // This counts how many pooled rows or cards this pass has bound; the cleanup loops at the
        // end hide everything past it.
        int used = 0;
        if (snapshot != null)
        {
            if (shop)
            {
                var ticket = snapshot.GuildTicketOffer;
                // The ticket is grouped with the same ShopGroup rule as the offers and inserted
                // just before the first offer in a higher group. Example: with the ticket in group
                // 1 and offers in groups 0, 0, 1, 2, the ticket lands after the third offer.
                int ticketBand = ticket == null
                    ? 0 : ShopGroup(snapshot.InGuild && snapshot.GuildLevel >= 1, ticket.Available);
                foreach (var offer in ShopOrder(snapshot.Shop))
                {
                    if (ticket != null && ShopGroup(offer.Unlocked, offer.Available) > ticketBand)
                    {
                        used = BindTicket(snapshot, ticket, useCards, used);
                        // Clearing ticket makes sure it is bound only once; if no offer is in a
                        // higher group, it is appended after the loop.
                        ticket = null;
                    }
                    // The loop variable is copied so each buy callback keeps its own offer.
                    var captured = offer;
                    string limit = GuildLocalization.T(
                        "{0} 남은 구매 {1} / {2}",
                        offer.LimitPeriod == "week" ? GuildLocalization.T("주간") : GuildLocalization.T("월간"),
                        offer.Remaining, offer.LimitCount);
                    string detail = GuildLocalization.T(
                        "길드 코인 {0} · {1}\n길드 레벨 {2}부터 구매 가능",
                        Number(offer.Price), limit, offer.MinGuildLevel);
                    // Status precedence: locked by level, then sold out, then too few coins, then
                    // buyable.
                    string status = !offer.Unlocked ? GuildLocalization.T("레벨 부족")
                        : offer.Remaining == 0 ? GuildLocalization.T("구매 완료")
                        : snapshot.GuildMTL < offer.Price ? GuildLocalization.T("코인 부족")
                        : GuildLocalization.T("구매");
                    if (useCards)
                    {
                        if (used == cards.Count)
                            cards.Add(Instantiate(shopTemplate, shopRoot));
                        GuildShopCard card = cards[used++];
                        card.gameObject.SetActive(true);
                        card.Bind(offer.CostType, RewardName(offer.CostType), offer.Count,
                            offer.Price, limit, offer.MinGuildLevel, offer.Unlocked, status,
                            manager.CanBuy(offer), () => ConfirmBuy(captured));
                    }
                    else GetRow(used++).Bind(
                        RewardName(offer.CostType) + " × " + Number(offer.Count),
                        detail, status, manager.CanBuy(offer),
                        () => ConfirmBuy(captured));
                }
                if (ticket != null)
                    used = BindTicket(snapshot, ticket, useCards, used);
            }
            else
            {
                // Missions are bound in MissionOrder's order, one pooled row each.
                foreach (var mission in MissionOrder(manager, snapshot.Missions))
                {
                    GuildEconomyRow row = GetRow(used++);
                    var captured = mission;
                    row.BindMission(
                        MissionName(mission.MissionId),
                        manager.Progress(mission),
                        mission.Target, mission.GuildExp,
                        mission.GuildMTL,
                        manager.IsMissionClaimed(mission),
                        manager.CanClaim(mission),
                        () => manager.Claim(captured),
                        manager.IsMissionClaiming(mission));
                }
            }
        }
        // In the card layout on the shop tab, every row is hidden and cards from index used onward
        // are hidden. Otherwise rows from used onward and every card are hidden.
        for (int i = shop && useCards ? 0 : used; i < rows.Count; i++)
        {
            rows[i].Clear();
            rows[i].gameObject.SetActive(false);
        }
        for (int i = shop && useCards ? used : 0; i < cards.Count; i++)
        {
            cards[i].Clear();
            cards[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Binds the ticket into the card or row at index, using the same growth rule as the shop loop,
    /// and returns the next free index.
    /// </summary>
    int BindTicket(GuildEconomySnapshot snapshot, GuildTicketShopOffer ticket, bool cardLayout, int index)
    {
        var manager = GuildEconomyManager.Instance;
        string limit = GuildLocalization.T(
            "{0} 남은 구매 {1} / {2}",
            GuildLocalization.T("주간"), ticket.Remaining,
            3);
        // The ticket counts as unlocked in any guild of level 1 or higher. Its card shows a price
        // of 500, a weekly limit of 3 and a count of 1.
        bool unlocked = snapshot.InGuild && snapshot.GuildLevel >= 1;
        string status = !unlocked ? GuildLocalization.T("레벨 부족")
            : ticket.Remaining == 0 ? GuildLocalization.T("구매 완료")
            : ticket.TicketBalance >= 4
                ? GuildLocalization.T("입장권 보유 한도")
                : snapshot.GuildMTL < 500L ? GuildLocalization.T("코인 부족")
                : GuildLocalization.T("구매");
        if (cardLayout)
        {
            if (index == cards.Count)
                cards.Add(Instantiate(shopTemplate, shopRoot));
            GuildShopCard card = cards[index++];
            card.gameObject.SetActive(true);
            card.Bind(Chart.CostType.GuildStageTicket, GuildTicketPresentation.Name, 1L,
                500L, limit, 1, unlocked, status, manager.CanBuyTicket(ticket),
                () => ConfirmBuyTicket(ticket));
        }
        else GetRow(index++).Bind(GuildTicketPresentation.Name + " × 1", limit, status,
            manager.CanBuyTicket(ticket), () => ConfirmBuyTicket(ticket));
        return index;
    }

    /// <summary>
    /// OrderBy is a stable sort, so offers in the same group keep the order the snapshot gave them.
    /// </summary>
    public static List<GuildEconomyOffer> ShopOrder(List<GuildEconomyOffer> offers)
    {
        return offers.OrderBy(offer => ShopGroup(offer.Unlocked, offer.Available)).ToList();
    }

    public static int ShopGroup(bool unlocked, bool available)
    {
        // Group 0 means available, 1 means unlocked but not available, and 2 means locked.
        return available ? 0 : unlocked ? 1 : 2;
    }

    public static List<GuildEconomyMission> MissionOrder(
        GuildEconomyManager manager, List<GuildEconomyMission> missions)
    {
        return MissionOrder(missions, manager.IsMissionClaimed, manager.Progress);
    }

    public static List<GuildEconomyMission> MissionOrder(
        List<GuildEconomyMission> missions,
        System.Func<GuildEconomyMission, bool> claimed,
        System.Func<GuildEconomyMission, long> progress)
    {
        // Unclaimed missions come first. Among them, finished ones (progress at or above Target)
        // lead. Within each group, missions are sorted by progress ratio, highest first, and a
        // Target of 0 or less counts as a ratio of 1. Example: progress 5 of 10 (0.5) sorts ahead
        // of 2 of 10 (0.2).
        return missions.OrderBy(m => claimed(m))
            .ThenByDescending(m => !claimed(m) && progress(m) >= m.Target)
            .ThenByDescending(m => m.Target <= 0
                ? 1d : (double)progress(m) / m.Target).ToList();
    }

    GuildEconomyRow GetRow(int index)
    {
        // Callers must ask for indices in order starting from 0. The pool grows only when index
        // equals Count, so skipping an index fails on the list lookup.
        if (index == rows.Count)
            rows.Add(Instantiate(rowTemplate, rowRoot));
        GuildEconomyRow row = rows[index];
        row.gameObject.SetActive(true);
        return row;
    }

    void ConfirmBuy(GuildEconomyOffer offer)
    {
        var manager = GuildEconomyManager.Instance;
        if (!manager.CanBuy(offer)) return;
        // The session version, the popup's openVersion and the snapshot reference are all captured
        // before the dialog opens. The answer is compared against them later.
        long session = manager.SessionVersion;
        long opening = openVersion;
        var snapshot = manager.Snapshot;
        PopupManager.Instance.Message(GuildLocalization.T(
            "{0} × {1}\n길드 코인 {2}으로 구매하시겠습니까?",
            RewardName(offer.CostType), Number(offer.Count), Number(offer.Price)),
            true,
            confirm =>
            {
                if (!confirm || !opened || opening != openVersion) return;
                // The purchase goes through only if the session and snapshot are unchanged and the
                // offer is still buyable. Otherwise the player is asked to check the item again.
                if (session == manager.SessionVersion &&
                    ReferenceEquals(snapshot, manager.Snapshot) && manager.CanBuy(offer))
                    manager.Buy(offer);
                else PopupManager.Instance.SimpleMessage(GuildLocalization.T(
                    "정보가 갱신되었습니다. 상품을 확인한 뒤 다시 구매해 주세요."));
            });
    }
    /// <summary>
    /// Follows the same confirm-and-recheck steps as ConfirmBuy, but for the ticket offer at the
    /// fixed price of 500.
    /// </summary>
    void ConfirmBuyTicket(GuildTicketShopOffer offer)
    {
        var manager = GuildEconomyManager.Instance;
        if (!manager.CanBuyTicket(offer)) return;
        long session = manager.SessionVersion;
        long opening = openVersion;
        var snapshot = manager.Snapshot;
        PopupManager.Instance.Message(GuildLocalization.T(
            "{0} × {1}\n길드 코인 {2}으로 구매하시겠습니까?",
            GuildTicketPresentation.Name, 1, Number(500L)), true,
            confirm =>
            {
                if (!confirm || !opened || opening != openVersion) return;
                if (session == manager.SessionVersion &&
                    ReferenceEquals(snapshot, manager.Snapshot) && manager.CanBuyTicket(offer))
                    manager.BuyTicket(offer);
                else PopupManager.Instance.SimpleMessage(GuildLocalization.T(
                    "정보가 갱신되었습니다. 상품을 확인한 뒤 다시 구매해 주세요."));
            });
    }
    static string Number(long value)
    {
        // The invariant culture always uses a comma separator, for example 12345 becomes "12,345".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any mission id outside 4001 to 4007 falls back to a generic mission label.
    /// </summary>
    public static string MissionName(int id)
    {
        switch (id)
        {
            case 4001: return GuildLocalization.T("적 처치");
            case 4002: return GuildLocalization.T("던전 클리어");
            case 4003: return GuildLocalization.T("무기 소환");
            case 4004: return GuildLocalization.T("목걸이 소환");
            case 4005: return GuildLocalization.T("스킬 소환");
            case 4006: return GuildLocalization.T("장비 합성");
            case 4007: return GuildLocalization.T("성장 스탯 강화");
            default: return GuildLocalization.T("길드 미션");
        }
    }

    public static string RewardName(Chart.CostType type)
    {
        // A non-empty name from DataManager takes priority; the switch below is used only when
        // there is no DataManager or it returns an empty name.
        if (DataManager.HasInstance)
        {
            string name = DataManager.Instance.GetCostName(type);
            if (!string.IsNullOrEmpty(name)) return name;
        }
        switch (type)
        {
            case Chart.CostType.GuildStageTicket: return GuildTicketPresentation.Name;
            case Chart.CostType.GuildMTL: return GuildLocalization.T("길드 코인");
            case Chart.CostType.Gem: return GuildLocalization.T("젬");
            case Chart.CostType.Gold: return GuildLocalization.T("골드");
            case Chart.CostType.EquipMTL: return GuildLocalization.T("장비 강화석");
            case Chart.CostType.SkillMTL: return GuildLocalization.T("스킬 강화석");
            case Chart.CostType.SkillProduceMTL: return GuildLocalization.T("스킬 제작 재료");
            case Chart.CostType.AvatarMTL: return GuildLocalization.T("화신 성장 재료");
            case Chart.CostType.AvatarStageTicket: return GuildLocalization.T("화신 던전 입장권");
            case Chart.CostType.CoinStageTicket: return GuildLocalization.T("골드 던전 입장권");
            case Chart.CostType.CostumeStageTicket: return GuildLocalization.T("코스튬 던전 입장권");
            case Chart.CostType.DefenseStageTicket: return GuildLocalization.T("방어 던전 입장권");
            case Chart.CostType.SkillStageTicket: return GuildLocalization.T("스킬 던전 입장권");
            case Chart.CostType.EquipmentStageTicket: return GuildLocalization.T("장비 던전 입장권");
            case Chart.CostType.TreasureStageTicket: return GuildLocalization.T("보물 던전 입장권");
            default: return GuildLocalization.T("성장 아이템");
        }
    }
}
