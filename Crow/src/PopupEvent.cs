/*
 * Drives a Unity popup that shows one season event in up to five tabs: attendance (0), pass (1)
 * with reward and mission sub-tabs, minigame (2), shop (3) and an optional daily rank tab (4).
 * SetEventId is the entry point. It clears the setup flag when the event id changes, checks that
 * the user has a data table for the event, then runs Initialize once per event or UpdatePopup
 * otherwise. Initialize binds counters, loads and sorts the reward and mission charts, registers
 * tab handlers that store currentTab and currentPassTab before calling UpdatePopup, and clicks the
 * entry tab that DataManager picks. UpdatePopup re-validates the current tab, shows only that
 * tab's object, rebuilds its content and alerts, and restarts a once-per-second countdown
 * coroutine, while a running minigame makes tab changes, event switching and closing wait for
 * confirmation or be refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using Crow.Guild;
using DG.Tweening;
using Spine.Unity;
using User;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using EventType = Chart.EventType;

public class PopupEvent : Popup
{
    [SerializeField] private Image topBannerImage;
    [SerializeField] private Text titleText;
    /// <summary>
    /// Initialize indexes this array directly by eventId. An entry is applied only when eventId is
    /// below the array length; otherwise the restored default title color stays.
    /// </summary>
    [SerializeField] private Color[] titleTextColor;

    [SerializeField] private EventBannerCaption bannerCaption;

    /// <summary>
    /// Initialize binds these to CostType.Dice.
    /// </summary>
    [SerializeField] private CostItem[] diceCounters;
    /// <summary>
    /// Initialize binds these to CostType.Gem. BindShopHeader then rebinds the ones under the shop
    /// tab to the event's shop currency.
    /// </summary>
    [SerializeField] private CostItem[] gemCounters;

    [SerializeField] private TabButtonParent tab;
    /// <summary>
    /// Selects the tabObjs entry and the case in UpdatePopup and UpdateRemainTimeText: 0
    /// attendance, 1 pass, 2 minigame, 3 shop, 4 daily rank.
    /// </summary>
    private int currentTab;
    [SerializeField] private TabButtonParent passTab;
    /// <summary>
    /// Pass sub-tab: 0 shows the reward track and counts down EventType.Reward; 1 shows missions
    /// and counts down EventType.Mission.
    /// </summary>
    private int currentPassTab;
    [SerializeField] private GameObject[] tabObjs;

    /// <summary>
    /// Index into tabObjs whose subtree BindShopHeader searches for gem counters.
    /// </summary>
    private const int ShopTab = 3;
    /// <summary>
    /// Tab number that is kept only while IsDailyRankTabOpen holds. DataManager's per-tab open
    /// check is never asked about it.
    /// </summary>
    private const int DailyRankTab = 4;
    [SerializeField] private GameObject dailyRankTabRoot;
    [SerializeField] private TabButton dailyRankTabButton;
    [SerializeField] private EventDailyRankPanel dailyRankPanel;

    [SerializeField, Header("Pass")] private Image rewardCostIcon;
    [SerializeField] private Image rewardBar;
    [SerializeField] private Text rewardProgressText;
    [SerializeField] private Text rewardIdxText;
    [SerializeField] private GameObject passRemainTimeObj;
    [SerializeField] private Text passRemainTimeText;
    [SerializeField] private GameObject passClosedObj;

    [SerializeField, Header("Reward")] private GameObject passRewardObj;
    [SerializeField] private EventRewardList rewardList;
    [SerializeField] private GameObject passPurchaseButtonObj;
    [SerializeField] private Text passPurchaseCostText;
    [SerializeField] private Text passPurchaseLabelText;

    [SerializeField, Header("Mission")]
    private GameObject passMissionObj;
    [SerializeField] private EventMissionList missionList;

    /// <summary>
    /// True once Initialize has run for the current eventId. SetEventId clears it when the id
    /// changes or when the user table is missing, and EnsureCurrentTabOpen does nothing while it is
    /// false.
    /// </summary>
    private bool isInitialize;
    /// <summary>
    /// Loaded in Initialize and sorted by Sort_Index. UpdateMission keeps this order for rows of
    /// the current event before it re-sorts them.
    /// </summary>
    private EventMissionInfo[] eventMissionTable;
    /// <summary>
    /// Also sorted by Sort_Index. UpdateRewardDatas subtracts points tier by tier in this order, so
    /// a tier can only consume points left over by the tiers sorted before it.
    /// </summary>
    private EventRewardInfo[] eventRewardTable;

    [SerializeField, Header("Shop")] private SkeletonGraphic skeletonGraphic;
    [SerializeField] private GameObject shopRemainTimeObj;
    [SerializeField] private Text shopRemainTimeText;
    [SerializeField] private GameObject shopClosedObj;
    [SerializeField] private CostItem shopCostItem;
    [SerializeField] private StatAbilityList costumeSetAbilityList;
    [SerializeField] private EventShopList productList;
    [SerializeField] private ButtonUtil purchaseSetButton;

    [SerializeField, Header("Attendance")] private Text currentDateText;
    [SerializeField] private GameObject attendanceRemainTimeObj;
    [SerializeField] private Text attendanceRemainTimeText;
    [SerializeField] private GameObject attendanceClosedObj;
    [SerializeField] private EventAttendanceListItem[] attendanceItems;

    [SerializeField] private GameObject alertAttendance;
    [SerializeField] private GameObject alertAttendanceAdvertise;
    [SerializeField] private GameObject alertPass;
    [SerializeField] private GameObject alertReward;
    [SerializeField] private GameObject alertMission;
    [SerializeField] private GameObject alertMinigame;

    [SerializeField] private Text minigameRemainTimeText;

    private int eventId;

    [SerializeField, Header("Event switch (featured <-> previous event)")]
    private Button eventSwitchButton;

    [SerializeField] private Text eventSwitchLabel;
    /// <summary>
    /// Id of the event the switch button leads to. 0 hides the button and makes ClickEventSwitch do
    /// nothing.
    /// </summary>
    private int eventSwitchTarget;
    /// <summary>
    /// Makes ResetThemeState record the title color once, from the first event shown, and restore
    /// it for every later event.
    /// </summary>
    private bool titleColorCaptured;
    private Color defaultTitleColor;
    /// <summary>
    /// This path and the two below are looked up under this popup's own transform, and only on the
    /// first ApplyMinigameArt call.
    /// </summary>
    private const string MinigameIllustPath = "move/frame/minigame/" +
                                              "frame/illust";
    private const string MinigameDecoLeftPath = "move/frame/minigame/" +
                                                "deco_pumpkin";
    private const string MinigameDecoRightPath = "move/frame/minigame/" +
                                                 "deco_ghost";
    /// <summary>
    /// Width given to a replacement deco sprite. Its height is derived from the sprite's aspect
    /// ratio.
    /// </summary>
    private const float MinigameDecoStripWidth = 1001f;
    private Image minigameIllust;
    private Image minigameDecoLeft;
    private Image minigameDecoRight;
    private Sprite defaultIllustSprite;
    private Sprite defaultDecoLeftSprite;
    private Vector2 defaultDecoLeftPosition;
    private Vector2 defaultDecoLeftSize;
    /// <summary>
    /// Set on the first ApplyMinigameArt call so that the lookups and the capture of default
    /// sprite, position and size happen once. Later events can then restore them.
    /// </summary>
    private bool minigameArtCaptured;
    /// <summary>
    /// Re-entry guard. It is true only while EnsureCurrentTabOpen is moving the tab buttons, so a
    /// nested call returns at once.
    /// </summary>
    private bool isRetargetingTab;
    /// <summary>
    /// Path under the tab row of the existing lock object that CreateDailyRankLock clones for the
    /// daily rank tab.
    /// </summary>
    private const string DailyRankLockSourcePath = "button_pass_4/event_lock";
    private GameObject dailyRankLockObj;
    private Text dailyRankLockLabel;
    /// <summary>
    /// Space kept free on each side of the tab row before FitTabRow starts shrinking cells.
    /// </summary>
    private const float TabRowSideMargin = 22f;
    /// <summary>
    /// The first FitTabRow call captures the grid's authored cell size, padding and alignment, so
    /// that a row that fits again gets them back.
    /// </summary>
    private bool tabRowDefaultsCaptured;
    private Vector2 defaultTabCellSize;
    private RectOffset defaultTabPadding;
    private TextAnchor defaultTabAlignment;

    [SerializeField] private EventLockButton[] eventLockButtons;

    /// <summary>
    /// Only one countdown coroutine is meant to run. UpdatePopup stops the stored one before
    /// starting another.
    /// </summary>
    private Coroutine remainCoroutine;
    [SerializeField] private SkeletonGraphic shopCharacter;
    [SerializeField] private Image[] costumePartIcons;
    /// <summary>
    /// Number of attendance days shown per page. UpdateAttendance pages through days in blocks of
    /// this size.
    /// </summary>
    private const int showAttendanceCount = 7;
    [SerializeField] private EventTextSetter[] eventTexts;
    [SerializeField] private EventMinigameDice minigame;

    private bool IsDailyRankTabOpen
    {
        get
        {
            // All four must hold: the runtime flag, an assigned panel, a positive event id, and
            // DataManager's current daily-rank event equal to this one.
            return AppRuntimeConfig.EventDailyRankingEnabled && dailyRankPanel != null && eventId > 0 &&
                   DataManager.Instance.EventDailyRankEventId == eventId;
        }
    }

    public void SetEventId(int eventId)
    {
        // A different event invalidates per-event setup (charts, art, costs, tab handlers), so
        // Initialize will run again. Passing the same id only refreshes.
        if (this.eventId != eventId)
        {
            isInitialize = false;
        }

        this.eventId = eventId;
        // Text setters get the id before anything else reads them. Null slots in the serialized
        // array are skipped.
        for (int i = 0; i < eventTexts.Length; i++)
        {
            if (eventTexts[i] != null)
            {
                eventTexts[i].eventId = eventId;
            }
        }

        var userData = DataManager.Instance.GetTable<User.EventData>(
            DataManager.Instance.GetEventTableName(eventId));
        if (userData == null)
        {
            // No user table for this event: close the popup.
            UnityEngine.Debug.LogWarning(
                $"PopupEvent.SetEventId: no user table for event {eventId}");
            // With the flag cleared, the next SetEventId call runs Initialize in full for whatever
            // event it receives.
            isInitialize = false;
            Close();
            return;
        }

        // When CheckDate returns true, the user table is saved before the popup reads from it.
        if (userData.CheckDate())
        {
            userData.SaveData(false, true);
        }

        // The caption is updated on every call, including re-entries for the same event.
        if (bannerCaption != null)
        {
            bannerCaption.SetEventId(eventId);
        }

        if (isInitialize)
        {
            UpdatePopup();
        }
        else
        {
            Initialize();
        }
    }

    /// <summary>
    /// Routes a click made from code or a UI event through the tab parent, so the same path as a
    /// real button press is taken.
    /// </summary>
    public void ClickTab(int id)
    {
        tab.Click(id);
    }

    /// <summary>
    /// Same for the pass sub-tab row. The handler registered in Initialize also forces the main tab
    /// to the pass tab.
    /// </summary>
    public void ClickPassTab(int id)
    {
        passTab.Click(id);
    }

    private void ResetThemeState()
    {
        // The first call stores the authored title color. Later calls put it back, so a color from
        // the previous event's titleTextColor entry does not remain when the new event has none.
        if (!titleColorCaptured)
        {
            defaultTitleColor = titleText.color;
            titleColorCaptured = true;
        }
        else
        {
            titleText.color = defaultTitleColor;
        }

        // The purchase texts are cleared because Initialize refills them only when a store product
        // is found, which would otherwise leave the previous event's price visible.
        passPurchaseCostText.text = "";
        passPurchaseLabelText.text = "";
    }

    private void ApplyMinigameArt()
    {
        // The three images are found once. Missing paths leave the fields null, and each later
        // step checks for that.
        if (!minigameArtCaptured)
        {
            minigameArtCaptured = true;
            minigameIllust = transform.Find(MinigameIllustPath)?.GetComponent<Image>();
            minigameDecoLeft =
                transform.Find(MinigameDecoLeftPath)?.GetComponent<Image>();
            minigameDecoRight =
                transform.Find(MinigameDecoRightPath)?.GetComponent<Image>();

            if (minigameIllust != null)
            {
                defaultIllustSprite = minigameIllust.sprite;
            }

            if (minigameDecoLeft != null)
            {
                defaultDecoLeftSprite = minigameDecoLeft.sprite;
                defaultDecoLeftPosition = minigameDecoLeft.rectTransform.anchoredPosition;
                defaultDecoLeftSize = minigameDecoLeft.rectTransform.sizeDelta;
            }
        }

        // Uses the event-specific illustration if EventArt has one; otherwise it goes back to the
        // sprite captured on the first call.
        if (minigameIllust != null)
        {
            var illust = EventArt.Find(eventId, "minigame_illust");
            minigameIllust.sprite = illust != null ? illust : defaultIllustSprite;
        }

        if (minigameDecoLeft == null)
        {
            return;
        }

        // A per-event deco replaces the left image with one wide strip and hides the right image.
        // Without one, the left image gets back its default sprite, size and position, and the
        // right image is shown again.
        var deco = EventArt.Find(eventId, "minigame_deco");
        var decoTransform = minigameDecoLeft.rectTransform;
        if (deco != null)
        {
            // Example: a 2000×400 sprite gives height 1001·400/2000 = 200.2. Mathf.Max keeps a
            // zero-width rect from dividing by zero.
            var decoWidth = MinigameDecoStripWidth;
            var decoHeight = decoWidth * deco.rect.height /
                             Mathf.Max(1f, deco.rect.width);
            minigameDecoLeft.sprite = deco;
            decoTransform.sizeDelta = new Vector2(decoWidth, decoHeight);
            // x is half the parent's width. y moves the default y down by half the default height
            // and up by half the new height, e.g. y 100, height 300, new height 200.2 → 100 − 150
            // + 100.1 = 50.1. With a centred pivot this keeps the lower edge where the default
            // image's lower edge was.
            decoTransform.anchoredPosition = new Vector2(
                ((RectTransform)decoTransform.parent).rect.width * 0.5f,
                defaultDecoLeftPosition.y - defaultDecoLeftSize.y * 0.5f +
                decoHeight * 0.5f);
            if (minigameDecoRight != null)
            {
                minigameDecoRight.gameObject.SetActive(false);
            }
        }
        else
        {
            minigameDecoLeft.sprite = defaultDecoLeftSprite;
            decoTransform.sizeDelta = defaultDecoLeftSize;
            decoTransform.anchoredPosition = defaultDecoLeftPosition;
            if (minigameDecoRight != null)
            {
                minigameDecoRight.gameObject.SetActive(true);
            }
        }
    }

    private void Initialize()
    {
        if (isInitialize)
        {
            return;
        }
        // The flag is set before any work, so that a nested call during setup returns at once
        // instead of running setup twice.
        isInitialize = true;

        ResetThemeState();
        // The bounds check lets events without a color entry keep the default restored by
        // ResetThemeState.
        if (titleTextColor != null && eventId < titleTextColor.Length)
        {
            titleText.color = titleTextColor[eventId];
        }
        // The banner image is forced to white after the art is applied, so its color does not tint
        // the event sprite.
        EventArt.TryApply(topBannerImage, eventId, "top_banner");
        topBannerImage.color = Color.white;
        ApplyMinigameArt();

        // Dice and gem counters are bound before BindShopHeader, which overrides the gem counters
        // inside the shop tab. Reversing the order would lose the shop currency.
        BindCounters(diceCounters, CostType.Dice);
        BindCounters(gemCounters, CostType.Gem);

        eventMissionTable = DataManager.Instance
            .GetChart<EventMissionTable>("EventMission").rows
            .OrderBy(x => x.Sort_Index).ToArray();
        eventRewardTable = DataManager.Instance
            .GetChart<EventRewardTable>("EventReward").rows
            .OrderBy(x => x.Sort_Index).ToArray();

        // CostType.None clears the icon. Any other type loads the sprite named after the enum
        // value under Graphic/Cost/.
        var passCostType = DataManager.Instance.GetEventRewardCostType(eventId);
        rewardCostIcon.sprite = passCostType == CostType.None
            ? null
            : BundleManager.Load<Sprite>("Graphic/Cost/" + passCostType);

        // Main-tab handler. During a minigame run, the tab row is first snapped back to the
        // current tab and the exit prompt is shown. The tab change and the refresh happen only if
        // the player confirms.
        tab.SetClickEvent(delegate(int x)
        {
            if (minigame.isRunning)
            {
                tab.ClickSkip(currentTab);
                Singleton<PopupManager>.Instance.Message(
                    TextManager.Get("Event/Minigame/Exit/Check"), true,
                    delegate(bool confirm)
                    {
                        if (!confirm)
                        {
                            return;
                        }

                        currentTab = x;
                        tab.ClickSkip(currentTab);
                        UpdatePopup();
                    });
            }
            else
            {
                currentTab = x;
                UpdatePopup();
            }
        });
        // A pass sub-tab click always selects main tab 1 as well, so the sub-tab content is never
        // shown under another tab.
        passTab.SetClickEvent(delegate(int x)
        {
            currentTab = 1;
            tab.ClickSkip(1);
            currentPassTab = x;
            UpdatePopup();
        });

        // Every attendance slot reports its clicks to ClickAttendanceItem, which claims the reward
        // for that day.
        for (var j = 0; j < attendanceItems.Length; j++)
        {
            attendanceItems[j].SetEvent(ClickAttendanceItem);
        }

        // An event with no shop currency hides the shop cost display and leaves the gem counters
        // with their gem binding.
        var shopCostType = DataManager.Instance.GetEventCostType(eventId);
        shopCostItem.gameObject.SetActive(shopCostType != CostType.None);
        if (shopCostType != CostType.None)
        {
            shopCostItem.Set(shopCostType);
        }
        BindShopHeader(shopCostType);
        // The store product is looked up by the iOS purchase code. The price and label are filled
        // only when both the shop info and the product exist; otherwise they stay empty from
        // ResetThemeState.
        var seasonPassInfo =
            DataManager.Instance.GetSeasonPassShopInfoForDisplay(eventId);
        Product productInfo = null;
        if (seasonPassInfo != null)
        {
            productInfo = Singleton<IAPManager>.Instance.GetProductInfo(
                seasonPassInfo.StorePurchaseCode_iOS);
        }

        if (productInfo != null)
        {
            passPurchaseCostText.text =
                IAPManager.GetPriceString(seasonPassInfo, productInfo);
            passPurchaseLabelText.text = string.Format(
                TextManager.Get("Event/" +
                                DataManager.Instance.GetEventName(eventId) +
                                "/Event_Pass/Desc/Purchase/Label"),
                seasonPassInfo.Product_Label_Value);
        }

        // The skeleton is shown only for a positive costume set id, and that id is applied to the
        // last three skin slots while the first three get 0.
        var newCostumeSetId = DataManager.Instance.GetEventCostumeSetId(eventId);
        skeletonGraphic.enabled = newCostumeSetId > 0;
        if (newCostumeSetId > 0)
        {
            skeletonGraphic.SetSkin(0, 0, 0, newCostumeSetId, newCostumeSetId,
                newCostumeSetId);
        }

        // DataManager picks the entry tab. If it finds none, the popup opens on the pass tab with
        // the reward sub-tab.
        var entryChoice = DataManager.Instance.ChooseSeasonEventTab(eventId);
        passTab.Click(entryChoice.Found ? entryChoice.PassTab : 0);
        tab.Click(entryChoice.Found ? entryChoice.Tab : 1);
    }

    public override void Open()
    {
        base.Open();
    }

    private void EnsureCurrentTabOpen()
    {
        // The guard covers three cases: a nested call while retargeting, no event set, and setup
        // not yet done. A running minigame also keeps its tab so the run is not interrupted.
        if (isRetargetingTab || eventId <= 0 || !isInitialize)
        {
            return;
        }

        if (minigame != null && minigame.isRunning)
        {
            return;
        }

        var dataManager = DataManager.Instance;
        // The daily rank tab stays only while IsDailyRankTabOpen holds.
        if (currentTab == DailyRankTab && IsDailyRankTabOpen)
        {
            return;
        }

        // Any other open tab stays, except the pass tab, which also needs its current sub-tab's
        // event type to be visible.
        if (currentTab != DailyRankTab &&
            dataManager.IsSeasonEventPopupTabOpen(eventId, currentTab))
        {
            if (currentTab != 1)
            {
                return;
            }

            var currentPassType = currentPassTab == 0 ? EventType.Reward : EventType.Mission;
            if (dataManager.IsSeasonEventTabVisible(eventId, currentPassType))
            {
                return;
            }
        }

        var choice = dataManager.ChooseSeasonEventTab(eventId);
        // When the pass tab is open but the current sub-tab is hidden, the other sub-tab is chosen
        // instead of leaving the pass tab. Example: tab 1 with sub-tab 0 (Reward hidden) becomes
        // tab 1 with sub-tab 1.
        if (currentTab == 1 && dataManager.IsSeasonEventPopupTabOpen(eventId, 1))
        {
            var passTab = currentPassTab == 0 ? 1 : 0;
            choice = new SeasonEventTabChooser.Choice(true, 1, passTab);
        }

        if (!choice.Found)
        {
            return;
        }

        // Only the button visuals move here, through ClickSkip. UpdatePopup carries on with the
        // new currentTab. The flag is reset in finally so an exception cannot leave retargeting
        // switched off.
        isRetargetingTab = true;
        try
        {
            currentTab = choice.Tab;
            currentPassTab = choice.PassTab;
            tab.ClickSkip(currentTab);
            if (currentTab == 1)
            {
                passTab.ClickSkip(currentPassTab);
            }
        }
        finally
        {
            isRetargetingTab = false;
        }
    }

    private void UpdateEventSwitch()
    {
        // A non-positive eventId yields 0, which hides the switch button.
        eventSwitchTarget = eventId > 0 ? DataManager.Instance.GetSeasonEventSwitchTarget(eventId) : 0;
        if (eventSwitchButton == null)
        {
            return;
        }

        eventSwitchButton.gameObject.SetActive(eventSwitchTarget != 0);
        if (eventSwitchTarget != 0 && eventSwitchLabel != null)
        {
            // The button label is the target event's pass title, so it names the event the player
            // will move to.
            eventSwitchLabel.text = TextManager.Get("Event/" + DataManager.Instance.GetEventName(eventSwitchTarget) + "/Title/Event_Pass");
        }
    }

    public void ClickEventSwitch()
    {
        // There is nothing to switch to when no target was found in the last refresh.
        if (eventSwitchTarget == 0)
        {
            return;
        }

        // No switching while a minigame run is active.
        if (minigame != null && minigame.isRunning)
        {
            return;
        }

        // The target id differs from the current one, so SetEventId clears isInitialize and
        // rebuilds the popup for the other event.
        SetEventId(eventSwitchTarget);
    }

    private void UpdateDailyRankTabLock()
    {
        if (dailyRankTabRoot == null)
        {
            return;
        }

        var open = IsDailyRankTabOpen;

        // The legacy lock child is shown only when the tab is open. The cloned lock below covers
        // the closed state.
        var legacyLock = dailyRankTabRoot.transform.Find("contentsLock");
        // The lock is cloned lazily, at most once, the first time the tab is found closed. A null
        // result from CreateDailyRankLock is retried on later refreshes.
        if (dailyRankLockObj == null && !open)
        {
            dailyRankLockObj = CreateDailyRankLock();
        }

        // The tab root stays visible when the tab is open or when a lock exists to show. If it is
        // closed and no lock could be cloned, the whole tab is hidden.
        dailyRankTabRoot.SetActive(open || dailyRankLockObj != null);
        // The row is refitted right after the visibility change, because the number of visible
        // tabs sets the cell width.
        FitTabRow();

        if (legacyLock != null)
        {
            legacyLock.gameObject.SetActive(open);
        }

        if (dailyRankLockObj != null)
        {
            dailyRankLockObj.SetActive(!open);
            if (dailyRankLockLabel != null)
            {
                // The label is rewritten on each refresh because the clone's text setters were
                // removed in CreateDailyRankLock.
                dailyRankLockLabel.text = GuildLocalization.T("일일 랭킹");
            }
        }
    }

    private void FitTabRow()
    {
        var rowLayout = tab != null ? tab.GetComponent<GridLayoutGroup>() : null;
        if (rowLayout == null)
        {
            return;
        }

        // The padding is copied into a new RectOffset, so later changes to the live padding cannot
        // alter the captured defaults.
        if (!tabRowDefaultsCaptured)
        {
            tabRowDefaultsCaptured = true;
            defaultTabCellSize = rowLayout.cellSize;
            defaultTabPadding = new RectOffset(
                rowLayout.padding.left,
                rowLayout.padding.right,
                rowLayout.padding.top,
                rowLayout.padding.bottom);
            defaultTabAlignment = rowLayout.childAlignment;
        }

        // Only children active in their own right are counted.
        var visibleCount = 0;
        foreach (Transform child in tab.transform)
        {
            if (child.gameObject.activeSelf)
            {
                visibleCount++;
            }
        }

        var rowWidth = ((RectTransform)tab.transform).rect.width;
        // Example: 4 visible tabs, cell width 180, spacing 10 → 4·180 + 3·10 = 750. Adding 22 on
        // each side gives 794, which does not fit a 700-wide row.
        var gridWidth = visibleCount * defaultTabCellSize.x + Mathf.Max(0, visibleCount - 1) * rowLayout.spacing.x;
        // An empty row or a row that fits gets the authored layout back, undoing any earlier
        // shrink.
        if (visibleCount == 0 || gridWidth + TabRowSideMargin * 2f <= rowWidth)
        {
            rowLayout.cellSize = defaultTabCellSize;
            rowLayout.padding = new RectOffset(
                defaultTabPadding.left,
                defaultTabPadding.right,
                defaultTabPadding.top,
                defaultTabPadding.bottom);
            rowLayout.childAlignment = defaultTabAlignment;
            return;
        }

        var availableWidth = rowWidth - TabRowSideMargin * 2f;
        // Continuing the example: available 700 − 44 = 656, and (656 − 30)/4 = 156.5, floored to
        // 156. Horizontal padding is dropped and the cells are centred.
        var fittedWidth = (availableWidth - (visibleCount - 1) * rowLayout.spacing.x) / visibleCount;
        rowLayout.cellSize = new Vector2(Mathf.Floor(fittedWidth), defaultTabCellSize.y);
        rowLayout.padding = new RectOffset(0, 0, defaultTabPadding.top, defaultTabPadding.bottom);
        rowLayout.childAlignment = TextAnchor.UpperCenter;
    }

    private GameObject CreateDailyRankLock()
    {
        // Returns null when the tab row or the source lock is missing. UpdateDailyRankTabLock
        // treats that as "no lock".
        var source = tab != null ? tab.transform.Find(DailyRankLockSourcePath) : null;
        if (source == null)
        {
            return null;
        }

        var lockObj = Instantiate(source.gameObject, dailyRankTabRoot.transform);
        lockObj.name = "event_lock";
        // Placed as the first child so it renders behind the tab's other children.
        lockObj.transform.SetAsFirstSibling();
        // Removing the copied EventTextSetter components leaves the clone's label to
        // UpdateDailyRankTabLock.
        foreach (var setter in lockObj.GetComponentsInChildren<EventTextSetter>(true))
        {
            Destroy(setter);
        }

        dailyRankLockLabel = lockObj.GetComponentInChildren<Text>(true);

        var button = lockObj.GetComponent<Button>();
        if (button != null)
        {
            // A fresh click event drops any listeners copied from the source. A click on the lock
            // then only shows the event's time-over message.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(delegate
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Event/" +
                    DataManager.Instance.GetEventName(eventId) + "/Event_Pass/EventMission/Desc/Time_Over"));
            });
        }

        return lockObj;
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        // The tab is re-validated before anything is drawn, so the tab objects, title and content
        // below all use the final tab.
        EnsureCurrentTabOpen();
        if (dailyRankTabButton != null)
        {
            dailyRankTabButton.SetName(GuildLocalization.T("일일 랭킹"));
            UpdateDailyRankTabLock();
        }
        // Exactly the tabObjs entry whose index equals currentTab is shown, so tabObjs must be
        // ordered like the tab numbers.
        for (var i = 0; i < tabObjs.Length; i++)
        {
            tabObjs[i].SetActive(currentTab == i);
        }

        switch (currentTab)
        {
            case 0:
                UpdateAttendance();
                titleText.text = TextManager.Get("Event/" +
                    DataManager.Instance.GetEventName(eventId) +
                    "/Title/Event_Attendance");
                break;
            case 1:
                // The reward data is rebuilt on both sub-tabs. The mission list is rebuilt only
                // when the mission sub-tab is shown.
                UpdateRewardDatas();
                switch (currentPassTab)
                {
                    case 0:
                        passRewardObj.SetActive(true);
                        passMissionObj.SetActive(false);
                        break;
                    case 1:
                        passRewardObj.SetActive(false);
                        passMissionObj.SetActive(true);
                        UpdateMission();
                        break;
                }

                // The purchase button needs shop info for this event and a pass that has not been
                // bought yet.
                passPurchaseButtonObj.SetActive(
                    DataManager.Instance.GetSeasonPassShopInfoForDisplay(eventId) != null &&
                    !DataManager.Instance.IsSeasonPassEventPurchased(eventId));
                titleText.text = TextManager.Get("Event/" +
                    DataManager.Instance.GetEventName(eventId) +
                    "/Title/Event_Pass");
                break;
            case 2:
                titleText.text = TextManager.Get("Event/" +
                    DataManager.Instance.GetEventName(eventId) +
                    "/Title/Event_Minigame");
                minigame.SetData(eventId);
                break;
            case 3:
                UpdateShop();
                titleText.text = TextManager.Get("Event/" +
                    DataManager.Instance.GetEventName(eventId) +
                    "/Title/Event_Shop");
                break;
            case DailyRankTab:
                titleText.text = GuildLocalization.T("이벤트 일일 랭킹");
                dailyRankPanel.Refresh(false);
                break;
        }

        UpdateRemainTimeText();
        UpdateEventLock();
        alertAttendance.SetActive(AlertManager.Instance.IsSeasonEventAttendanceAlert(eventId));
        // The advertise-attendance alert appears only when the normal attendance alert is hidden,
        // so at most one of the two is shown.
        alertAttendanceAdvertise.SetActive(!alertAttendance.activeSelf &&
                                           AlertManager.Instance
                                               .IsSeasonEventAttendanceAdvertiseAlert(eventId));
        alertPass.SetActive(AlertManager.Instance.IsSeasonEventPassAlert(eventId));
        alertReward.SetActive(AlertManager.Instance.IsSeasonEventRewardAlert(eventId));
        alertMission.SetActive(AlertManager.Instance.IsSeasonEventMissionAlert(eventId));
        alertMinigame.SetActive(AlertManager.Instance.IsSeasonEventMinigameAlert(eventId));

        UpdateEventSwitch();

        if (UIManager.HasInstance)
        {
            UIManager.Instance.UpdateAlertEvent();
        }

        // Restarting the coroutine keeps a single one-second ticker per popup, whichever tab it
        // ends up on.
        if (remainCoroutine != null)
        {
            StopCoroutine(remainCoroutine);
        }

        remainCoroutine = StartCoroutine(UpdateRemainTime());
    }

    private void UpdateEventLock()
    {
        for (var i = 0; i < eventLockButtons.Length; i++)
        {
            // The event id is set before CheckLock so each button checks against this event.
            eventLockButtons[i].SetEventId(eventId);
            eventLockButtons[i].CheckLock();
        }
    }

    private void UpdateRemainTimeText()
    {
        // Tab 4 has no case here, so its timer objects are left untouched.
        var seconds = 0;
        switch (currentTab)
        {
            case 0:
                if (!ShowReviewPreviewTime(EventType.Attendance,
                        attendanceRemainTimeObj,
                        attendanceRemainTimeText, attendanceClosedObj))
                {
                    seconds = DataManager.Instance.GetEventRemainTime(eventId,
                        EventType.Attendance);
                    // A remaining time of zero or less shows the closed marker in place of the
                    // countdown.
                    if (seconds > 0)
                    {
                        attendanceClosedObj.SetActive(false);
                        attendanceRemainTimeObj.SetActive(true);
                        attendanceRemainTimeText.text = Util.GetTimeDaySecString(seconds);
                    }
                    else
                    {
                        attendanceClosedObj.SetActive(true);
                        attendanceRemainTimeObj.SetActive(false);
                    }
                }

                break;
            case 1:
                // Review preview for the pass checks Reward or Mission. The countdown uses Reward or
                // Mission for sub-tab 0 or 1.
                if (!ShowReviewPreviewTime(currentPassTab == 0 ? EventType.Reward : EventType.Mission,
                        passRemainTimeObj,
                        passRemainTimeText, passClosedObj))
                {
                    switch (currentPassTab)
                    {
                        case 0:
                            seconds = DataManager.Instance.GetEventRemainTime(eventId,
                                EventType.Reward);
                            break;
                        case 1:
                            seconds = DataManager.Instance.GetEventRemainTime(eventId,
                                EventType.Mission);
                            break;
                    }

                    if (seconds > 0)
                    {
                        passClosedObj.SetActive(false);
                        passRemainTimeObj.SetActive(true);
                        passRemainTimeText.text = Util.GetTimeDaySecString(seconds);
                    }
                    else
                    {
                        passClosedObj.SetActive(true);
                        passRemainTimeObj.SetActive(false);
                    }
                }

                break;
            // The minigame tab has no closed marker: the text is hidden when time runs out, and
            // during review the text object itself is shown.
            case 2:
                if (!ShowReviewPreviewTime(EventType.Minigame,
                        minigameRemainTimeText.gameObject,
                        minigameRemainTimeText, null))
                {
                    seconds = DataManager.Instance.GetEventRemainTime(eventId,
                        EventType.Minigame);
                    if (seconds > 0)
                    {
                        minigameRemainTimeText.gameObject.SetActive(true);
                        minigameRemainTimeText.text = Util.GetTimeDaySecString(seconds);
                    }
                    else
                    {
                        minigameRemainTimeText.gameObject.SetActive(false);
                    }
                }

                break;
            case 3:
                if (!ShowReviewPreviewTime(EventType.Shop,
                        shopRemainTimeObj,
                        shopRemainTimeText, shopClosedObj))
                {
                    seconds = DataManager.Instance.GetEventRemainTime(eventId,
                        EventType.Shop);
                    if (seconds > 0)
                    {
                        shopRemainTimeObj.SetActive(true);
                        shopClosedObj.SetActive(false);
                        shopRemainTimeText.text = Util.GetTimeDaySecString(seconds);
                    }
                    else
                    {
                        shopRemainTimeObj.SetActive(false);
                        shopClosedObj.SetActive(true);
                    }
                }

                break;
        }
    }

    private bool ShowReviewPreviewTime(EventType type, GameObject timeObject,
        Text timeText, GameObject closedObject)
    {
        // In review-preview mode the countdown is replaced by a fixed review label and the closed
        // marker is hidden. A true return tells the caller to skip its countdown. Null arguments
        // are skipped.
        if (!DataManager.Instance.IsSeasonEventReviewPreview(eventId, type))
        {
            return false;
        }

        if (closedObject != null)
        {
            closedObject.SetActive(false);
        }

        if (timeObject != null)
        {
            timeObject.SetActive(true);
        }

        if (timeText != null)
        {
            timeText.text = DataManager.GetSeasonEventReviewLabel();
        }

        return true;
    }

    private IEnumerator UpdateRemainTime()
    {
        // The first tick comes one second after start, since UpdatePopup has already drawn the
        // text once. The loop ends when the object is deactivated.
        while (gameObject.activeSelf)
        {
            yield return Yielders.Get(1);
            UpdateRemainTimeText();
        }
    }

    private void OnEnable()
    {
    }

    public void ClickSeasonpassPurchase()
    {
        // Without shop info for this event, the same time-over message as the lock buttons is
        // shown instead of the pass popup.
        if (DataManager.Instance.GetSeasonPassShopInfoForDisplay(eventId) == null)
        {
            ClickLockButton();
            return;
        }

        Singleton<PopupManager>.Instance.Open<PopupEventSeasonPass>(delegate(PopupEventSeasonPass x)
        {
            x.SetEventId(eventId);
        });
    }

    private void UpdateRewardDatas()
    {
        var datas = new List<EventRewardList.Data>();
        var table =
            DataManager.Instance.GetTable<User.EventData>(
                DataManager.Instance.GetEventTableName(eventId));
        if (table == null) return;
        // Finds the highest Sort_Index among non-repeating rewards of this event. That tier is
        // marked isLast. With no such tier the list is emptied, the bar and texts are cleared, and
        // the method returns.
        var maxIdx = int.MinValue;
        for (var i = 0; i < eventRewardTable.Length; i++)
        {
            if (eventRewardTable[i].Event_Id == eventId && eventRewardTable[i].Reward_Limit_Type !=
                ShopPeriod.Repeat && eventRewardTable[i].Sort_Index > maxIdx)
            {
                maxIdx = eventRewardTable[i].Sort_Index;
            }
        }

        if (maxIdx == int.MinValue)
        {
            rewardList.UpdateList(datas);
            rewardBar.fillAmount = 0f;
            rewardProgressText.text = string.Empty;
            rewardIdxText.text = string.Empty;
            return;
        }

        var point = table.Points;
        var isComplete = false;
        var maxTargetValue = 0d;
        for (var i = 0; i < eventRewardTable.Length; i++)
        {
            if (eventRewardTable[i].Event_Id == eventId && eventRewardTable[i].Reward_Limit_Type !=
                ShopPeriod.Repeat)
            {
                maxTargetValue += eventRewardTable[i].Target_Value;
            }
        }

        // Maps each reward id to its slot in the user's receive arrays. With a duplicate id, the
        // first slot wins.
        var rewardTableIndexById = new Dictionary<int, int>();
        if (table.RewardIds != null)
        {
            for (var i = 0; i < table.RewardIds.Length; i++)
            {
                if (!rewardTableIndexById.ContainsKey(table.RewardIds[i]))
                {
                    rewardTableIndexById.Add(table.RewardIds[i], i);
                }
            }
        }

        var dataBySortIndex = new Dictionary<int, EventRewardList.Data>();
        // Points are spent tier by tier in Sort_Index order, and repeating rows take part as well.
        // A tier is complete when the points left over reach its Target_Value, so each
        // Target_Value is that tier's own step.
        for (var i = 0; i < eventRewardTable.Length; i++)
        {
            if (eventRewardTable[i].Event_Id == eventId)
            {
                var data = new EventRewardList.Data();
                data.id = eventRewardTable[i].EventRewardTable_Id;
                data.info = eventRewardTable[i];
                var rewardSlotIndex = -1;
                if (!rewardTableIndexById.TryGetValue(data.id, out rewardSlotIndex))
                {
                    rewardSlotIndex = -1;
                }

                // A reward with no slot, or a slot past the end of a receive array, counts as not
                // received.
                data.isReceive = rewardSlotIndex >= 0 && table.RewardReceives != null &&
                                 rewardSlotIndex < table.RewardReceives.Length &&
                                 table.RewardReceives[rewardSlotIndex];
                data.isReceivePurchase = rewardSlotIndex >= 0 &&
                                         table.RewardReceivesPurchase != null &&
                                         rewardSlotIndex < table.RewardReceivesPurchase.Length &&
                                         table.RewardReceivesPurchase[rewardSlotIndex];
                data.complete = point >= eventRewardTable[i].Target_Value;

                // This branch handles the first incomplete tier after a completed one. The
                // leftover progress is split visually across the previous and current items.
                if (isComplete && datas.Count > 0)
                {
                    if (data.complete)
                    {
                        data.progress = 1f;
                        data.count = (int)data.info.Target_Value;
                        point -= data.info.Target_Value;
                    }
                    else
                    {
                        EventRewardList.Data prevData;
                        dataBySortIndex.TryGetValue(eventRewardTable[i].Sort_Index - 1,
                            out prevData);
                        if (prevData != null)
                        {
                            var diff = data.info.Target_Value;
                            // Example: targets 100, 100, 100 and 220 points. Two tiers complete,
                            // leaving 20, so progress is 0.2 < 0.5: previous item 0.7, this item
                            // 0, count 20. With 50 left, progress 0.5 fills the previous item and
                            // gives this one 0.0.
                            var progress = (float)point / (float)diff;

                            if (progress >= 0.5f)
                            {
                                prevData.progress = 1.0f;
                                data.progress = progress - 0.5f;
                            }
                            else
                            {
                                prevData.progress = progress + 0.5f;
                                data.progress = 0.0f;
                            }

                            data.count = (int)point;
                            point = 0;
                        }
                    }
                }
                else
                {
                    // This covers the first tier, every tier after an incomplete one, and tiers
                    // with no Sort_Index − 1 neighbour. An incomplete tier takes all remaining
                    // points as count, so later tiers see 0.
                    if (data.complete)
                    {
                        data.progress = 1f;
                        data.count = (int)data.info.Target_Value;
                        point -= data.info.Target_Value;
                    }
                    else
                    {
                        data.count = (int)point;
                        point = 0;
                        data.progress = 0f;
                    }
                }

                isComplete = data.complete;
                data.isLast = data.info.Sort_Index == maxIdx;
                datas.Add(data);
                if (!dataBySortIndex.ContainsKey(data.info.Sort_Index))
                {
                    dataBySortIndex.Add(data.info.Sort_Index, data);
                }
            }
        }

        rewardList.UpdateList(datas);

        // The bar follows the first incomplete non-repeating tier, or the last non-repeating tier
        // when all are done. Example: count 20 of target 100 gives fill 0.2 and the text "20 /
        // 100".
        var sortData = datas.FirstOrDefault(delegate(EventRewardList.Data x)
        {
            return x.info.Reward_Limit_Type != ShopPeriod.Repeat && !x.complete;
        }) ?? datas.LastOrDefault(x => x.info.Reward_Limit_Type != ShopPeriod.Repeat);

        if (sortData == null)
        {
            rewardBar.fillAmount = 0f;
            rewardProgressText.text = string.Empty;
            rewardIdxText.text = string.Empty;
            return;
        }

        rewardBar.fillAmount = (float)((float)sortData.count / sortData.info.Target_Value);
        rewardProgressText.text = sortData.count + " / " + sortData.info.Target_Value;
        rewardIdxText.text = sortData.info.Sort_Index.ToString();
    }

    private void UpdateMission()
    {
        var datas = new List<EventMissionList.Data>();
        var table = DataManager.Instance.GetTable<User.EventData>(
            DataManager.Instance.GetEventTableName(eventId));
        for (var i = 0; i < eventMissionTable.Length; i++)
        {
            if (eventMissionTable[i].Event_Id == eventId)
            {
                var data = new EventMissionList.Data();
                data.id = eventMissionTable[i].EventMissionTable_Id;
                data.info = eventMissionTable[i];
                // Each mission's count and receive flag come from the user arrays at the position
                // of its id in MissionIds.
                data.count = table.MissionCounts[Array.IndexOf(table.MissionIds, data.id)];
                data.isReceive = table.MissionReceives[Array.IndexOf(table.MissionIds, data.id)];
                datas.Add(data);
            }
        }

        if (DataManager.Instance.IsSeasonPassEventPurchased(eventId))
        {
            // false sorts before true, so unreceived missions come first, then those ready to
            // claim, then higher count to target ratio.
            datas = datas.OrderBy(x => x.isReceive)
                .ThenByDescending(x => x.count >= x.info.Mission_Value && !x.isReceive)
                .ThenByDescending(x => x.count / x.info.Mission_Value).ToList();
        }
        else
        {
            // Without the pass, non-pass missions are listed before pass missions, and the same
            // order applies within each group.
            datas = datas.OrderBy(x => x.info.EventMission_Type == EventMissionType.Pass)
                .ThenBy(x => x.isReceive)
                .ThenByDescending(x => x.count >= x.info.Mission_Value && !x.isReceive)
                .ThenByDescending(x => x.count / x.info.Mission_Value).ToList();
        }

        missionList.UpdateList(datas);
    }

    private void UpdateShop()
    {
        var table = DataManager.Instance.GetChart<EventShopTable>("EventShop");
        var userTable =
            DataManager.Instance.GetTable<User.EventData>(
                DataManager.Instance.GetEventTableName(eventId));
        var datas = new List<EventShopList.Data>();
        for (var i = 0; i < table.rows.Length; i++)
        {
            if (table.rows[i].Event_Id == eventId)
            {
                var data = new EventShopList.Data();
                data.id = table.rows[i].EventShopTable_Id;
                data.info = table.rows[i];
                // The buy count comes from the user table for each product of this event, so the
                // list shows how many times each was bought.
                data.count = userTable.GetBuyCount(data.info);
                datas.Add(data);
            }
        }

        productList.UpdateList(datas);

        var table2 = DataManager.Instance.GetChart<CostumeSetEffectTable>("SetEffect");
        var wp = DataManager.Instance.GetCostumeListDatas(CostumeParts.Weapon, false);
        var hd = DataManager.Instance.GetCostumeListDatas(CostumeParts.Head, false);
        var bd = DataManager.Instance.GetCostumeListDatas(CostumeParts.Body, false);
        var datas2 = new List<StatAbilityList.Data>();

        var setId = DataManager.Instance.GetEventCostumeSetId(eventId);
        // The lists are passed as head, body, weapon, so costumePartIcons must be in that order.
        UpdateCostumePartIcons(setId, hd, bd, wp);
        if (setId == 0)
        {
            costumeSetAbilityList.UpdateList(datas2);
        }
        else
        {
            for (var i = 0; i < table2.rows.Length; i++)
            {
                if (table2.rows[i].Set_Id == setId)
                {
                    // c counts the parts of this set that the player owns (level > 0) across
                    // weapon, head and body. SingleOrDefault expects at most one such costume per
                    // part and set.
                    var c = 0;
                    if (wp.SingleOrDefault(x => x.info.Set_Id == table2.rows[i].Set_Id &&
                                                x.level > 0) != null)
                    {
                        c++;
                    }

                    if (hd.SingleOrDefault(x => x.info.Set_Id == table2.rows[i].Set_Id &&
                                                x.level > 0) != null)
                    {
                        c++;
                    }

                    if (bd.SingleOrDefault(x => x.info.Set_Id == table2.rows[i].Set_Id &&
                                                x.level > 0) != null)
                    {
                        c++;
                    }

                    for (var j = 0; j < table2.rows[i].Set_Skill_Type.Length; j++)
                    {
                        var data = new StatAbilityList.Data();
                        data.setNum = j + 1;
                        data.type = table2.rows[i].Set_Skill_Type[j];
                        data.value = table2.rows[i].Set_Skill_Value[j];
                        // Effects at or past the owned-part count are shown as previews. Example:
                        // owning 2 parts makes effects 1 and 2 active and effect 3 a preview.
                        data.isPreview = j >= c;
                        data.eventId = eventId;
                        // A missing skill id falls back to 0, and a coin id with no row in the
                        // Coin chart gives CostType.None.
                        var setSkillId = table2.rows[i].Set_Skill_Id.Length > j
                            ? table2.rows[i].Set_Skill_Id[j]
                            : 0;
                        data.eventCoin = DataManager.Instance.GetChart<CoinTable>("Coin").rows
                                             .FirstOrDefault(x => x.CoinTable_Id == setSkillId)?
                                             .CoinTable_Title ?? CostType.None;
                        datas2.Add(data);
                    }
                }
            }

            costumeSetAbilityList.UpdateList(datas2);
        }
    }

    private void BindShopHeader(CostType shopCostType)
    {
        // Nothing is rebound when the event has no shop currency or when the shop tab index is
        // outside tabObjs.
        if (shopCostType == CostType.None || gemCounters == null || tabObjs == null ||
            tabObjs.Length <= ShopTab)
        {
            return;
        }

        var shopRoot = tabObjs[ShopTab].transform;
        foreach (var counter in gemCounters)
        {
            // Only gem counters inside the shop tab's subtree change currency. Counters elsewhere
            // keep the gem binding from Initialize.
            if (counter != null && counter.transform.IsChildOf(shopRoot))
            {
                counter.Set(shopCostType);
            }
        }
    }

    /// <summary>
    /// Null arrays and null entries are skipped, so partly filled serialized arrays are accepted.
    /// </summary>
    private static void BindCounters(CostItem[] counters, CostType type)
    {
        if (counters == null)
        {
            return;
        }

        foreach (var counter in counters)
        {
            if (counter != null)
            {
                counter.Set(type);
            }
        }
    }

    private void UpdateCostumePartIcons(int setId, params List<CostumeList.Data>[] partLists)
    {
        if (costumePartIcons == null)
        {
            return;
        }

        for (var i = 0; i < costumePartIcons.Length; i++)
        {
            var icon = costumePartIcons[i];
            if (icon == null)
            {
                continue;
            }

            // Icon i reads partLists[i]. A set id of 0, a missing list or a part with no costume
            // in the set gives no sprite.
            var data = setId > 0 && i < partLists.Length
                ? partLists[i].FirstOrDefault(x => x.info.Set_Id == setId)
                : null;
            var sprite = data != null ? BundleManager.Load<Sprite>(data.GetIconResourcePath()) : null;
            icon.sprite = sprite;
            // The image is disabled when no sprite loads, so an empty slot is hidden instead of
            // drawn blank.
            icon.enabled = sprite != null;
        }
    }

    public void ClickEventPurchase()
    {
        // The purchase list opens only while the ShopList window is visible for this event;
        // otherwise the event's purchase time-over text is shown.
        if (DataManager.Instance.IsSeasonEventWindowVisible(eventId, EventType.ShopList))
        {
            Singleton<PopupManager>.Instance.Open<PopupEventPurchaseList>(
                            delegate(PopupEventPurchaseList x)
                            {
                                x.SetEventId(eventId);
                            });
        }
        else
        {
            Singleton<PopupManager>.Instance.SimpleMessage(
                TextManager.Get("Popup/Purchase/Event/" +
                    DataManager.Instance.GetEventName(eventId) + "/Desc/Time_Over"));
        }
    }


    private void UpdateAttendance()
    {
        var table =
            DataManager.Instance.GetTable<User.EventData>(
                DataManager.Instance.GetEventTableName(eventId));
        if (table == null) return;
        var isAttendanceReviewPreview = DataManager.Instance.IsSeasonEventReviewPreview(eventId, EventType.Attendance);
        // A count of 0 is raised to 1 on the user table, so day 1 is claimable. In review preview
        // the table is left alone and only the displayed count is raised.
        if (table.AttendanceCount == 0 && !isAttendanceReviewPreview)
        {
            table.AttendanceCount = 1;
        }

        var attendanceCount = isAttendanceReviewPreview
            ? Mathf.Max(1, table.AttendanceCount)
            : table.AttendanceCount;

        var attdTable = DataManager.Instance.GetChart<EventAttendanceTable>("EventAttendance");
        // Days are paged in blocks of 7. Example: count 10 → page ceil(10/7) = 2 → days after 7 up
        // to 14.
        var weekCount = Mathf.CeilToInt(attendanceCount / (float)showAttendanceCount);

        var fromDateValue = (weekCount - 1) * showAttendanceCount;
        var toDateValue = weekCount * showAttendanceCount;

        // Holds the highest Date configured for this event, i.e. the last attendance day. If no
        // row exists, the date text is cleared and every slot is hidden.
        var maxSkinId = int.MinValue;
        if (attdTable?.rows != null)
        {
            for (int i = 0; i < attdTable.rows.Length; i++)
            {
                if (attdTable.rows[i].Event_Id == eventId &&
                    attdTable.rows[i].Date > maxSkinId)
                {
                    maxSkinId = attdTable.rows[i].Date;
                }
            }
        }

        if (maxSkinId == int.MinValue)
        {
            currentDateText.text = string.Empty;
            for (var i = 0; i < attendanceItems.Length; i++)
            {
                attendanceItems[i].gameObject.SetActive(false);
            }

            return;
        }

        currentDateText.text = string.Format(TextManager.Get("Event/" +
            DataManager.Instance.GetEventName(eventId) +
            "/Event_Attendance/Desc/Current_Date"), attendanceCount, maxSkinId);

        // Past the last configured day, the final 7 days are shown. Example: count 30 with last
        // day 28 shows days 22–28.
        if (attendanceCount > maxSkinId)
        {
            fromDateValue = maxSkinId - showAttendanceCount;
            toDateValue = maxSkinId;
        }

        var rows = attdTable.rows
            .Where(x => x.Event_Id == eventId && x.Date > fromDateValue && x.Date <= toDateValue)
            .ToArray();
        var datas = new List<EventAttendanceList.Data>();
        for (var i = 0; i < rows.Length; i++)
        {
            var data = new EventAttendanceList.Data();
            data.eventId = eventId;
            data.id = rows[i].EventAttendance_Id;
            data.date = rows[i].Date;
            data.isReward = table.IsAttendanceReward(data.date);
            // Days relative to the current count: equal is Current (free claim), lower is Fast
            // (claimable with an ad), higher is Future.
            if (attendanceCount == data.date)
            {
                data.dateType = AttendanceList.DateType.Current;
            }
            else if (attendanceCount > data.date)
            {
                data.dateType = AttendanceList.DateType.Fast;
            }
            else
            {
                data.dateType = AttendanceList.DateType.Future;
            }

            for (var j = 0; j < rows[i].Reward_Type.Length; j++)
            {
                var item = new CostItem.Data();
                item.type = CostItem.Type.COST;
                item.costType = rows[i].Reward_Type[j];
                item.amount = rows[i].Reward_Value[j];
                if (data.rewardFree == null)
                {
                    data.rewardFree = new List<CostItem.Data>();
                }

                data.rewardFree.Add(item);
            }

            // Ad reward entries of type None are skipped. rewardAds stays null when a day has no
            // ad reward.
            for (var k = 0; k < rows[i].Reward_Ads_Type.Length; k++)
            {
                if (rows[i].Reward_Ads_Type[k] != CostType.None)
                {
                    var item = new CostItem.Data();
                    item.type = CostItem.Type.COST;
                    item.costType = rows[i].Reward_Ads_Type[k];
                    item.amount = rows[i].Reward_Ads_Value[k];
                    if (data.rewardAds == null)
                    {
                        data.rewardAds = new List<CostItem.Data>();
                    }

                    data.rewardAds.Add(item);
                }
            }

            datas.Add(data);
        }

        for (var i = 0; i < attendanceItems.Length; i++)
        {
            // Slots beyond the number of rows for the page are hidden.
            if (datas.Count > i)
            {
                attendanceItems[i].gameObject.SetActive(true);
                attendanceItems[i].SetData(datas[i]);
            }
            else
            {
                attendanceItems[i].gameObject.SetActive(false);
            }
        }
    }

    private void ClickAttendanceItem(EventAttendanceList.Data data)
    {
        // Null data and days already rewarded are ignored.
        if (data == null || data.isReward)
        {
            return;
        }

        // Outside the attendance period every claim is refused with the event's time-over message.
        if (!DataManager.Instance.IsEventDate(eventId, EventType.Attendance))
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Event/" +
                DataManager.Instance.GetEventName(eventId) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        var userData = DataManager.Instance.GetTable<User.EventData>(
            DataManager.Instance.GetEventTableName(eventId));

        // The current day is claimed directly with its free rewards, then logged, shown in a
        // reward popup and refreshed.
        if (data.dateType == AttendanceList.DateType.Current)
        {
            userData.Attendance(data.date);
            var currentLog = Util.GetFBRewardLog(data.rewardFree);
            Singleton<FirebaseManager>.Instance.Log("log_attend",
                new FirebaseManager.LogParam("count", data.date.ToString()),
                new FirebaseManager.LogParam("reward_type", currentLog.types),
                new FirebaseManager.LogParam("before_quan", currentLog.before),
                new FirebaseManager.LogParam("reward_quan", currentLog.amount),
                new FirebaseManager.LogParam("after_quan", currentLog.after),
                new FirebaseManager.LogParam("type", data.id.ToString()),
                new FirebaseManager.LogParam("slot", "1"));
            Singleton<PopupManager>.Instance.Open<PopupReward>(
                delegate(PopupReward popup) { popup.SetData(data.rewardFree); });
            UpdatePopup();
        }
        else if (data.dateType == AttendanceList.DateType.Fast)
        {
            Singleton<ADManager>.Instance.ShowReward(delegate(bool adResult)
            {
                if (adResult)
                {
                    Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count,
                        1, showAttendanceCount, true);
                    userData.Attendance(data.date);
                    FirebaseManager.RewardLog log;
                    // Ad rewards are shown and logged when the day has any; otherwise the free
                    // rewards are used.
                    if (data.rewardAds != null && data.rewardAds.Count > 0)
                    {
                        Singleton<PopupManager>.Instance.Open<PopupReward>(
                            delegate(PopupReward popup) { popup.SetData(data.rewardAds); });
                        log = Util.GetFBRewardLog(data.rewardAds);
                    }
                    else
                    {
                        Singleton<PopupManager>.Instance.Open<PopupReward>(
                            delegate(PopupReward popup) { popup.SetData(data.rewardFree); });
                        log = Util.GetFBRewardLog(data.rewardFree);
                    }

                    Singleton<FirebaseManager>.Instance.Log("log_attend",
                        new FirebaseManager.LogParam("count", data.date.ToString()),
                        new FirebaseManager.LogParam("reward_type", log.types),
                        new FirebaseManager.LogParam("before_quan", log.before),
                        new FirebaseManager.LogParam("reward_quan", log.amount),
                        new FirebaseManager.LogParam("after_quan", log.after),
                        new FirebaseManager.LogParam("skip_flag",
                            DataManager.Instance.IsRemoveAdvertise() ? "1" : "2"),
                        new FirebaseManager.LogParam("type", data.id.ToString()),
                        new FirebaseManager.LogParam("slot", "1"));
                    UpdatePopup();
                }
            });
        }
    }

    public void ClickLockButton()
    {
        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Event/" +
            DataManager.Instance.GetEventName(eventId) +
            "/Event_Pass/EventMission/Desc/Time_Over"));
    }

    /// <summary>
    /// While a minigame run is active, closing asks for confirmation first.
    /// </summary>
    public override void Close()
    {
        if (minigame.isRunning)
        {
            Singleton<PopupManager>.Instance.Message(
                TextManager.Get("Event/Minigame/Exit/Check"), true,
                delegate(bool confirm)
                {
                    // Declining leaves the popup open.
                    if (confirm)
                    {
                        base.Close();
                    }
                });
        }
        else
        {
            base.Close();
        }
    }
}
