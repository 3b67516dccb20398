/*
 * Presents an arena popup for an ArenaDevSession in one of two ways: it builds a uGUI hierarchy in
 * code when no ArenaPopupLayout is attached, or it hands drawing to ArenaPrefabPresenter when one
 * is. User input reaches the session through button lambdas or prefab command keys routed by
 * DispatchPrefab, and every visible change ends in Render, which either rebuilds the procedural
 * tree from scratch or refreshes the prefab. Server-account calls capture the session and its
 * AccountNavigationVersion before going async, and a reply is dropped if the view, session or
 * navigation has moved on. Battle history, hit log, server ranking and season rewards each keep
 * open, queued and in-flight flags plus an epoch or generation, so only one read of each runs at a
 * time and late replies are ignored. Initialize must run before anything renders, and Update
 * drives replay playback, periodic identity checks and deferred account entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crow.Guild;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Crow.Arena
{
  // Read-only consumer of ArenaDevSession. It owns presentation only; the session
  // owns fixture discovery, redaction, replay validation, and settlement state.
  public sealed class ArenaDevView : MonoBehaviour
  {
    /// <summary>
    /// Palette for the procedural renderer. ink fills panels and button captions, gold marks
    /// enabled buttons and highlights, and cream is the default Label colour.
    /// </summary>
    readonly Color ink = new Color32(36, 38, 32, 255);
    readonly Color panelColor = new Color32(56, 61, 48, 255);
    readonly Color gold = new Color32(255, 211, 73, 255);
    readonly Color cream = new Color32(239, 234, 204, 255);
    /// <summary>
    /// Newest combat log lines for the procedural battle screen. PresentEvent keeps at most six,
    /// dropping the oldest, and UpdateBattle joins them into the log text.
    /// </summary>
    readonly Queue<string> logs = new Queue<string>();
    /// <summary>
    /// Active status names per replay actor id. Status events add a name and statusEnd events
    /// remove it, ActorStats prints the set, and StartBattle clears both sets so a new replay
    /// starts without statuses carried over.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> statuses = new Dictionary<string, HashSet<string>>
    {
      {"attacker", new HashSet<string>()},
      {"defender", new HashSet<string>()}
    };
    /// <summary>
    /// Replaced by OpenAccountSession, DetachSceneSession and RestoreSceneSession. Code that
    /// replaces it first unhooks AccountChanged from the old instance so stale sessions stop
    /// re-rendering this view.
    /// </summary>
    ArenaDevSession session;
    /// <summary>
    /// Set only by the synchronous replay path in StartBattle. It is cleared when the scene session
    /// is detached or restored, and Update plays a replay only while it is non-null.
    /// </summary>
    ArenaReplayCursor cursor;
    Font font;
    Sprite background, pet;
    SkeletonDataAsset catAsset;
    Material catMaterial;
    SkeletonGraphic attackerGraphic, defenderGraphic;
    RectTransform canvasRoot, content, arena, attackerPawn, defenderPawn;
    Text timer, attackStats, defendStats, combatLog;
    Image attackHp, defendHp;
    /// <summary>
    /// elapsed is replay time in milliseconds. speed multiplies both the replay clock and the Spine
    /// time scale; it is set by the speed buttons or the prefab "speed" command.
    /// </summary>
    float elapsed, speed = 1f;
    // -1 means no purchase confirmation.
    int pendingPurchase = -1;
    /// <summary>
    /// Saved vertical scroll position for the ranking list, where 1 is the top. Navigate stores it
    /// before a rebuild and Ranking restores it after recreating the list.
    /// </summary>
    float rankingScroll = 1f;
    /// <summary>
    /// Economy catalog version captured when the purchase confirmation opened. PurchaseShopItem
    /// refuses a server purchase if the live catalog version differs by then.
    /// </summary>
    string pendingPurchaseCatalog;
    /// <summary>
    /// Message shown on the current screen. Navigate clears it, and account and purchase
    /// completions overwrite it.
    /// </summary>
    string notice = "";
    /// <summary>
    /// Unscaled time at which TickSeasonCountdown may next redraw the season countdown, which
    /// limits that redraw to once per second.
    /// </summary>
    float nextSeasonCountdownTick;
    /// <summary>
    /// Live ranking ScrollRect. Clear sets it to null because the procedural list is destroyed; in
    /// prefab mode it comes from the layout instead.
    /// </summary>
    ScrollRect currentRankingScroll;
    /// <summary>
    /// When non-null, Render shows only an error panel with a close button, and DispatchPrefab
    /// ignores all commands except close.
    /// </summary>
    string failure;
    string fixtureCaption;
    /// <summary>
    /// standalone adds the offline main-screen backdrop, and hosted is true exactly when Initialize
    /// received an onClose callback. ownEventSystem is created only when not hosted and no
    /// EventSystem exists, and OnDestroy removes it.
    /// </summary>
    bool standalone;
    GameObject ownEventSystem;
    Action closeHost;
    bool hosted;
    /// <summary>
    /// Set when an account session is opened and consumed by StartQueuedAccountEntry once the
    /// session is idle. Update retries it every frame, and Navigate and OnDisable cancel it.
    /// </summary>
    bool accountEntryQueued;
    ArenaOwnAppearanceSnapshot ownAppearance;
    readonly List<GameObject> transientEffects = new List<GameObject>();
    /// <summary>
    /// Service whose StateRefreshed event calls OnStateRefreshed. It is swapped together with the
    /// session when OpenAccountSession creates a new account.
    /// </summary>
    ArenaFirebaseClientBattleService refreshService;
    ArenaBattleHistorySnapshot battleHistory;
    /// <summary>
    /// historyOpen marks the history surface as active, historyQueued asks for one read,
    /// historyInFlight blocks a second concurrent read, and historyLoading drives the view's
    /// loading state.
    /// </summary>
    bool historyOpen, historyInFlight, historyQueued, historyLoading;
    /// <summary>
    /// Account uid and data generation captured when history opened, or -1 and null when closed.
    /// Replies and hit-log reads are accepted only while these still match the live identity.
    /// </summary>
    int historyGeneration = -1;
    /// <summary>
    /// Incremented on every open and close of history, so a reply carrying an older value is
    /// discarded.
    /// </summary>
    long historyEpoch;
    string historyUid, historyMessage;
    /// <summary>
    /// Row from the displayed history snapshot whose hit log is shown. It is compared by reference
    /// against pending replies.
    /// </summary>
    ArenaBattleHistoryEntry hitLogEntry;
    ArenaBattleHitLogSnapshot hitLog;
    bool hitLogLoading, hitLogInFlight, hitLogQueued;
    /// <summary>
    /// hitLogEpoch is incremented by CloseBattleHitLog to invalidate in-flight reads. hitLogOffset
    /// is the page start sent to the server and checked against the reply.
    /// </summary>
    long hitLogEpoch;
    int hitLogOffset;
    string hitLogMessage;
    /// <summary>
    /// Non-null only when a prefab layout is attached. It switches Render, Flash and PositionPawn
    /// to their prefab variants.
    /// </summary>
    ArenaPopupLayout prefabLayout;
    ArenaPrefabPresenter prefabPresenter;
    /// <summary>
    /// True while the prefab battle hierarchy is bound. RenderPrefab uses the switch from false to
    /// true to re-anchor pawns once per battle.
    /// </summary>
    bool prefabBattleActive;
    /// <summary>
    /// attackOrigin and defendOrigin are the pawns' prefab positions, and attackReplayOrigin and
    /// defendReplayOrigin are the replay x/z coordinates at battle start. Prefab pawns move by the
    /// replay delta from the second pair, added to the first.
    /// </summary>
    Vector2 attackOrigin, defendOrigin, attackReplayOrigin, defendReplayOrigin;
    Quaternion attackRotation, defendRotation;
    ArenaSeasonRewardsState seasonRewards;
    IArenaSeasonRewardsReader seasonRewardsReader;
    bool seasonRewardsOpen, seasonRewardsInFlight, seasonRewardsQueued;
    bool seasonRewardsFromCache;
    int seasonRewardsGeneration = -1;
    /// <summary>
    /// Shared by all instances and keyed by project, uid, generation and season, so a reopened
    /// popup can show rewards without a new read. It timestamps entries with the unscaled realtime
    /// clock.
    /// </summary>
    internal static readonly ArenaSeasonRewardsDisplayCache SeasonRewardsCache =
      new ArenaSeasonRewardsDisplayCache(() => Time.realtimeSinceStartupAsDouble);
    ArenaServerRankingState serverRanking;
    IArenaServerRankingReader serverRankingReader;
    bool serverRankingOpen, serverRankingInFlight, serverRankingQueued;
    /// <summary>
    /// Unscaled time of the next allowed identity check for the ranking, throttled to four checks
    /// per second.
    /// </summary>
    float nextRankingIdentityCheck;

    // Own bundle refresh invalidates an open account ranking, but candidate
    // cache refresh stays read-only; a battle must start from candidates the
    // player selected.
    void OnStateRefreshed()
    {
      // The callback can come from the service after this component is destroyed; Unity's
      // overloaded equality makes "this == null" true then. A busy session is left alone rather
      // than given an overlapping load.
      if (this == null || !isActiveAndEnabled || session == null || session.AccountBusy) return;
      // Only Ranking and Main show account-derived state, so only those screens reload on a bundle
      // refresh.
      if (session.Screen == ArenaDevScreen.Ranking || session.Screen == ArenaDevScreen.Main)
        session.LoadAccount();
    }

    // Ranking entry is a read-only account surface. Unlike a candidate apply,
    // a stale no-op reconciliation cannot mutate the reservation it observed.
    void OpenAccountSession()
    {
      // Account sessions exist only in play mode inside a host with server ranking enabled. In
      // every other case the fixture session stays in use.
      if (!Application.isPlaying || !hosted || serverRanking == null) return;
      // An existing server session with a current identity is kept, with its handler rebound; only
      // the entry load is queued again.
      if (session != null && session.IsServerAccount && session.AccountIdentityCurrent)
      {
        BindAccountSession();
        accountEntryQueued = true;
        StartQueuedAccountEntry();
        return;
      }
      // Unhooks the old session and service before replacement, so a late event from them cannot
      // render into this view.
      if (session != null)
        session.AccountChanged -= RenderAccountChange;
      if (refreshService != null)
        refreshService.StateRefreshed -= OnStateRefreshed;
      try
      {
        // The service is subscribed only after CreateAccount succeeds; if it throws, no handler is
        // left attached to the new service.
        refreshService = new ArenaFirebaseClientBattleService();
        session = ArenaDevSession.CreateAccount(refreshService);
        refreshService.StateRefreshed += OnStateRefreshed;
      }
      catch (Exception) { failure = ArenaText.Get("Account/NotReady"); Render(); return; }
      failure = null;
      BindAccountSession();
      accountEntryQueued = true;
      StartQueuedAccountEntry();
    }

    void StartQueuedAccountEntry()
    {
      // Leaves the request queued while the view is disabled or the session busy. Update calls
      // this every frame, so the load starts once those conditions clear.
      if (!accountEntryQueued || !isActiveAndEnabled || session == null || session.AccountBusy) return;
      // The flag is cleared before the screen and identity checks, so an entry that is no longer
      // on Ranking is dropped rather than retried.
      accountEntryQueued = false;
      if (session.Screen != ArenaDevScreen.Ranking || !session.AccountIdentityCurrent) return;
      var current = session;
      // The navigation version is captured before the async load. CompleteAccountRequest ignores
      // the reply if the player navigated in the meantime.
      long navigation = current.AccountNavigationVersion;
      current.LoadAccount((ok, message) =>
      {
        // The economy is refreshed only after a successful account load, so it reads state that
        // belongs to the loaded account.
        if (ok) current.RefreshEconomy();
        CompleteAccountRequest(current, navigation, false, ok, message);
      });
    }

    void BindAccountSession()
    {
      if (session == null || !session.IsServerAccount) return;
      // Removing before adding keeps exactly one subscription, even when this is called again on
      // the same session.
      session.AccountChanged -= RenderAccountChange;
      session.AccountChanged += RenderAccountChange;
    }

    void RenderAccountChange()
    {
      if (this == null || !isActiveAndEnabled) return;
      // The Shop screen shows the economy message and other screens the account message; a null
      // message becomes an empty string.
      notice = session?.Screen == ArenaDevScreen.Shop ? (session.Economy?.Message ?? "") : (session?.AccountMessage ?? "");
      Render();
    }

    void FetchAccountCandidates()
    {
      var current = session;
      long navigation = current.AccountNavigationVersion;
      // Recovery state is sampled before the request and passed as the battle-request flag. When
      // the session was recovering, even a successful reply with a message raises a popup.
      bool recovering = current.AccountHasRecovery;
      current.FetchAccountCandidates((ok, message) => CompleteAccountRequest(current, navigation, recovering, ok, message));
    }

    void UseResetTicket()
    {
      var current = session;
      long navigation = current.AccountNavigationVersion;
      // Completes like other account requests. This is not a battle request, so only a failure
      // message raises a popup.
      current.UseResetTicket((ok, message) => CompleteAccountRequest(current, navigation, false, ok, message));
    }

    // Purchase remains an immediate candidate-list action. The account
    // snapshot only replaces the Ranking menu's server-side reservation gate;
    // without one there is no confirmed candidate cache.
    void BuyResetTicket()
    {
      var current = session;
      long navigation = current.AccountNavigationVersion;
      current.LoadAccount((ok, message) =>
      {
        // When the load fails, its message is passed through; when it succeeds but the ticket
        // cannot be bought, an empty message clears the notice without a popup.
        if (!ok || !current.CanBuyResetTicket)
        {
          CompleteAccountRequest(current, navigation, false, ok, ok ? "" : message);
          return;
        }
        var product = ArenaDevSession.ResetTicketShopInfo();
        // The load was async, so the product lookup, the view's lifetime and the session identity
        // are all checked again before the store is contacted.
        if (product == null || this == null || !isActiveAndEnabled || session != current)
          { CompleteAccountRequest(current, navigation, false, false, ArenaText.Get("ResetTicket/Unavailable")); return; }
        notice = ArenaText.Get("ResetTicket/Purchasing");
        Render();
        // The purchase result does not come back here. It arrives through PurchaseFulfilled, which
        // OnEnable subscribes.
        Singleton<IAPManager>.Instance.BuyShopProduct(product);
      });
    }

    void OnEnable()
    {
      // Paired with the unsubscribe in OnDisable, so a disabled view gets no purchase events.
      IAPManager.PurchaseFulfilled += OnPurchaseFulfilled;
    }

    void OnPurchaseFulfilled(int shopTableId)
    {
      // Only fulfilment of shop table id 3310 is handled here; every other id is ignored.
      if (shopTableId != 3310) return;
      // The reset is queued rather than applied, because the session may be busy or off Ranking
      // when the store reports fulfilment.
      purchasedTicketResetQueued = true;
      ApplyQueuedTicketReset();
    }

    bool purchasedTicketResetQueued;
    /// <summary>
    /// Applies a queued purchased-ticket reset. CompleteAccountRequest calls it after every account
    /// reply, so a blocked reset is retried once the session becomes idle.
    /// </summary>
    void ApplyQueuedTicketReset()
    {
      // Any failed condition leaves the flag set for a later attempt. It is cleared only just
      // before the request goes out.
      if (!purchasedTicketResetQueued || this == null || !isActiveAndEnabled || session == null
          || !session.IsServerAccount || !session.AccountIdentityCurrent || session.AccountBusy
          || session.Screen != ArenaDevScreen.Ranking) return;
      purchasedTicketResetQueued = false;
      var current = session;
      long navigation = current.AccountNavigationVersion;
      current.ApplyPurchasedResetTicket((ok, message) => CompleteAccountRequest(current, navigation, false, ok, message));
    }

    void StartAccountBattle()
    {
      var current = session;
      long navigation = current.AccountNavigationVersion;
      // Passed as a battle request, so a message raises a popup even on success, and a prepared
      // battle starts through PresentAccountRequest.
      current.RequestAccountBattle((ok, message) => CompleteAccountRequest(current, navigation, true, ok, message));
    }

    void PurchaseShopItem(int sku)
    {
      // Fixture sessions buy synchronously and only report whether the purchase went through.
      if (!session.IsServerAccount)
      {
        notice = session.Purchase(sku) ? ArenaText.Get("Shop/Purchased") : ArenaText.Get("Shop/Changed");
        Render();
        return;
      }
      // If the catalog changed since the confirmation opened, the player is told and the economy
      // is refreshed; the stale SKU is not bought.
      if (pendingPurchaseCatalog == null || pendingPurchaseCatalog != session.Economy?.CatalogVersion)
      {
        notice = ArenaText.Get("Shop/Changed");
        Render();
        session.RefreshEconomy();
        return;
      }
      var current = session;
      long navigation = current.AccountNavigationVersion;
      current.PurchaseEconomy(sku, ok =>
      {
        // Besides the usual stale checks, the reply is dropped if the player has left the Shop
        // screen.
        if (this == null || !isActiveAndEnabled || session != current || !current.AccountIdentityCurrent
            || current.AccountNavigationVersion != navigation || current.Screen != ArenaDevScreen.Shop)
          return;
        // On failure the economy's own message is preferred, with the generic changed text as the
        // fallback.
        notice = ok ? ArenaText.Get("Shop/Purchased") : (current.Economy?.Message ?? ArenaText.Get("Shop/Changed"));
        Render();
        if (Singleton<PopupManager>.HasInstance) Singleton<PopupManager>.Instance.SimpleMessage(notice);
      });
      // Renders once right after issuing the request, in addition to the render in the callback.
      Render();
    }

    // Candidate replacement and candidate-scoped battle creation/recovery share
    // this daily-session scope. Ticket recovery stays on the caller's surface
    // so an update failure cannot reveal candidates the reservation excludes.
    void CompleteAccountRequest(ArenaDevSession current, long navigation, bool battleRequest, bool ok, string message)
    {
      // The finally block attempts a queued ticket reset even if presenting this reply throws.
      try
      {
        PresentAccountRequest(current, navigation, battleRequest, ok, message);
      }
      finally
      {
        ApplyQueuedTicketReset();
      }
    }

    void PresentAccountRequest(ArenaDevSession current, long navigation, bool battleRequest, bool ok, string message)
    {
      // Drops replies for a destroyed or disabled view, a replaced session, a changed identity or
      // a newer navigation.
      if (this == null || !isActiveAndEnabled || session != current || !current.AccountIdentityCurrent
          || current.AccountNavigationVersion != navigation) return;
      // The message replaces the notice even when it is empty, which clears any earlier notice.
      notice = message;
      // A prepared server battle goes straight to StartBattle. StartBattle does not request a new
      // battle then, because AccountBattlePrepared is already true.
      if (ok && current.AccountBattlePrepared)
      {
        StartBattle();
        return;
      }
      Render();
      // A successful request that ended on Result shows its message only in the notice, without a
      // popup.
      if (ok && current.Screen == ArenaDevScreen.Result) return;
      // Popups appear for failures and for battle requests, and only when a popup manager exists
      // and the message is non-empty.
      if ((!ok || battleRequest) && !string.IsNullOrEmpty(message) && Singleton<PopupManager>.HasInstance)
        Singleton<PopupManager>.Instance.SimpleMessage(message);
    }

    public ArenaDevSession Session
    {
      get
      {
        return session;
      }
    }

    public void Initialize(string json, Font uiFont, Sprite rankingBackground = null,
      Sprite starpaw = null, SkeletonDataAsset character = null, Material characterMaterial = null,
      bool isStandalone = false, string sourceCaption = null, Action onClose = null,
      bool useServerRanking = false, IArenaServerRankingReader rankingReader = null)
    {
      // Falls back to Unity's built-in legacy runtime font when no font is supplied.
      font = uiFont != null ? uiFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
      background = rankingBackground;
      pet = starpaw;
      catAsset = character;
      catMaterial = characterMaterial;
      standalone = isStandalone;
      fixtureCaption = sourceCaption ?? ArenaText.Get("Caption/Fixed");
      closeHost = onClose;
      // Being hosted is inferred from the close callback, and the close paths later call closeHost
      // only in that case.
      hosted = onClose != null;
      // A fixture that fails to parse leaves session null and sets failure, so the first Render
      // shows the error panel.
      try { session = new ArenaDevSession(ArenaDevCandidateSet.Parse(json)); }
      catch (Exception) { failure = ArenaText.Get("DevView/FixtureReadFailed"); }

      // Only an unhosted view creates its own overlay canvas. The sort order keeps it above other
      // canvases, and the 1080x1920 reference matches the hard-coded coordinates used by Box and
      // Label.
      if (!hosted)
      {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30000;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080f, 1920f);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        gameObject.AddComponent<GraphicRaycaster>();
      }
      // The cast requires the component to sit on a RectTransform, which both the added Canvas and
      // a host layout provide.
      canvasRoot = (RectTransform)transform;
      // Prefab presentation must come first, because InitializeServerRanking throws when enabled
      // without a prefab layout.
      InitializePrefabPresentation();
      InitializeServerRanking(useServerRanking, rankingReader);
      InitializeSeasonRewards(useServerRanking);
      // The scene has no input system by default. Add a minimal, removable one
      // only in the standalone fixture so taps work without affecting the host.
      if (!hosted && EventSystem.current == null)
        ownEventSystem = new GameObject("Arena Dev EventSystem",
          typeof(EventSystem), typeof(StandaloneInputModule));
      // Hosted views open on Ranking, since Main would close the host.
      if (hosted && session != null) session.Go(ArenaDevScreen.Ranking);
      Render();
    }

    /// <summary>
    /// Returns true when it handled back itself. It returns false on Ranking, Shop and Main so the
    /// host can close, and false with no session at all.
    /// </summary>
    public bool TryNavigateBack()
    {
      if (session == null) return false;
      // From a hit log, back returns to history instead of leaving the history flow.
      if (session.Screen == ArenaDevScreen.HitLog) { BackToBattleHistory(); return true; }
      if (session.Screen == ArenaDevScreen.Battle)
      {
        FinishBattle();
        return true;
      }
      if (session.Screen == ArenaDevScreen.Ranking || session.Screen == ArenaDevScreen.Shop
          || session.Screen == ArenaDevScreen.Main)
        return false;
      Navigate(ArenaDevScreen.Ranking);
      return true;
    }

    // Reopening a cached popup uses the same read-only account restoration as
    // a newly launched scene, without replaying a battle that already ended.
    public void Open()
    {
      // Closes stale history first, then captures appearance and reopens ranking before the
      // account session loads, so the first render has the ranking state.
      CloseBattleHistory();
      CaptureOwnAppearance();
      OpenServerRanking();
      // A running battle is left on screen; every other screen resets to Ranking on reopen.
      if (session != null && session.Screen != ArenaDevScreen.Battle)
        session.Go(ArenaDevScreen.Ranking);
      OpenAccountSession();
      Render();
    }

    void OnDestroy()
    {
      // Releases the async surfaces, the presenter and the private EventSystem. The session itself
      // is only unhooked.
      CloseBattleHistory();
      if (session != null) session.AccountChanged -= RenderAccountChange;
      CloseServerRanking();
      CloseSeasonRewards();
      prefabPresenter?.Dispose();
      if (ownEventSystem != null) Destroy(ownEventSystem);
    }

    void Update()
    {
      // The periodic checks run before the null-session return, so identity changes are seen even
      // while the error panel is shown.
      TickSeasonCountdown();
      // A captured appearance that is no longer current is discarded and the screen redrawn
      // without it.
      if (ownAppearance != null && !ArenaOwnAppearanceCapture.IsCurrent(ownAppearance))
      {
        ownAppearance = null;
        Render();
      }
      CheckServerRankingIdentity();
      CheckSeasonRewardsSeason();
      CheckBattleHistoryIdentity();
      StartQueuedAccountEntry();
      if (session == null) return;
      // Escape is handled only in standalone mode; a hosted view relies on the host calling
      // TryNavigateBack.
      if (!hosted && Input.GetKeyDown(KeyCode.Escape))
      {
        if (session.Screen == ArenaDevScreen.HitLog) BackToBattleHistory();
        else if (session.Screen == ArenaDevScreen.Battle) FinishBattle();
        else Navigate(session.Screen == ArenaDevScreen.Ranking
            || session.Screen == ArenaDevScreen.Shop
            ? ArenaDevScreen.Main : ArenaDevScreen.Ranking);
      }
      // Replay playback below is procedural only, and runs only on the Battle screen with a
      // cursor.
      if (session.Screen != ArenaDevScreen.Battle || cursor == null) return;
      // Elapsed replay time grows by real frame time times speed, clamped to the replay length. At
      // speed 2, a 16 ms frame advances it by 32 ms.
      elapsed = Mathf.Min(cursor.Replay.durationMs, elapsed + Time.unscaledDeltaTime * 1000f * speed);
      // The cursor presents each event up to the new time through PresentEvent before the frame's
      // UI update.
      cursor.Advance((int)elapsed, PresentEvent);
      UpdateBattle();
      // The battle ends on the frame the cursor completes, without waiting for a player action.
      if (cursor.Complete) FinishBattle();
    }

    void TickSeasonCountdown()
    {
      // The countdown exists only in prefab mode, with a session and no failure.
      if (prefabLayout == null || prefabPresenter == null || failure != null || session == null) return;
      if (session.Screen != ArenaDevScreen.Main && session.Screen != ArenaDevScreen.Ranking) return;
      // Throttles the countdown redraw to once a second of unscaled time, so pausing the game does
      // not stop it.
      if (Time.unscaledTime < nextSeasonCountdownTick) return;
      nextSeasonCountdownTick = Time.unscaledTime + 1f;
      prefabPresenter.RenderSeasonRemaining(session);
    }

    /// <summary>
    /// Lets the host request a season reload. Only idle, identity-current server sessions on Main
    /// or Ranking reload.
    /// </summary>
    public void RefreshSeasonState()
    {
      if (session == null || !session.IsServerAccount || session.AccountBusy || !session.AccountIdentityCurrent) return;
      if (session.Screen != ArenaDevScreen.Main && session.Screen != ArenaDevScreen.Ranking) return;
      session.LoadAccount();
    }

    void Navigate(ArenaDevScreen screen)
    {
      // Any explicit navigation cancels a pending account entry load.
      accountEntryQueued = false;
      // Leaving the history flow closes history, which also closes the hit log; going to History
      // closes only the hit log; HitLog keeps both open.
      if (screen != ArenaDevScreen.History && screen != ArenaDevScreen.HitLog) CloseBattleHistory();
      else if (screen == ArenaDevScreen.History) CloseBattleHitLog();
      // The ranking UI is the root after an entry scene. Do not leave a blank
      // fixture canvas behind once that explicit root test is complete.
      if (hosted && screen == ArenaDevScreen.Main)
      {
        closeHost();
        return;
      }
      // Server candidates are fetched through the account request; the screen is not changed here,
      // and the reply renders through CompleteAccountRequest.
      if (session.IsServerAccount && screen == ArenaDevScreen.Candidates)
      {
        FetchAccountCandidates();
        return;
      }
      // The scroll position is saved before Render destroys the procedural list.
      if (currentRankingScroll != null) rankingScroll = currentRankingScroll.verticalNormalizedPosition;
      // Navigating discards any open purchase confirmation and notice.
      pendingPurchase = -1;
      notice = "";
      // Rewards are opened on entry and closed on every other navigation, which invalidates their
      // state.
      if (screen == ArenaDevScreen.Rewards)
        OpenSeasonRewards();
      else
        CloseSeasonRewards();
      session.Go(screen);
      Render();
      // The economy refresh runs after the first render, so the Shop screen appears before the
      // request is issued.
      if (session.IsServerAccount && screen == ArenaDevScreen.Shop) session.RefreshEconomy();
    }

    void Clear()
    {
      // Children are removed from the last to the first. Each is deactivated first because Destroy
      // takes effect only after the current frame, and the old tree would otherwise still draw and
      // receive clicks.
      for (int i = canvasRoot.childCount - 1; i >= 0; i--)
      {
        var child = canvasRoot.GetChild(i).gameObject;
        child.SetActive(false);
        Destroy(child);
      }
      currentRankingScroll = null;
    }

    void Render()
    {
      // When a prefab layout exists, all drawing goes through RenderPrefab and the procedural tree
      // is never built.
      if (prefabLayout != null)
      {
        RenderPrefab();
        return;
      }
      Clear();
      // A failure replaces every screen. Closing it either closes the host or destroys this
      // standalone view.
      if (failure != null)
      {
        content = Box(canvasRoot, "Error", 40f, 400f, 1000f, 600f, ink);
        Label(content, failure, 40f, 40f, 920f, 350f, 32);
        Button(content, ArenaText.Get("Close"), 300f, 430f, 400f, 90f, () =>
        {
          if (hosted) closeHost();
          else Destroy(gameObject);
        });
        return;
      }
      // Main has no popup frame; it draws only the launcher.
      if (session.Screen == ArenaDevScreen.Main) { MainIcon(); return; }
      // A full-screen dim at the 1080x1920 reference size sits behind the popup.
      Box(canvasRoot, "Dim", 0f, 0f, 1080f, 1920f, new Color(0f, 0f, 0f, 0.78f));
      content = Box(canvasRoot, "Arena Popup", 40f, 80f, 1000f, 1760f, ink);
      Label(content, ArenaText.Get("StarlightTitle"), 40f, 24f, 770f, 75f, 52, gold);
      Label(content, session != null && session.IsPracticeMode
          ? session.PracticeNotice : ArenaText.Get("DevView/DevCaption", fixtureCaption), 40f, 108f, 890f, 55f, 24, cream);
      // Every screen has an explicit X in the popup header. Replay is the only
      // shortcut: it cancels the preview rather than leaving without visible ownership.
      Button(content, "X", 880f, 24f, 85f, 75f, () =>
      {
        if (session.Screen == ArenaDevScreen.Battle) FinishBattle();
        else Navigate(session.Screen == ArenaDevScreen.Result
            || session.Screen == ArenaDevScreen.Candidates
            || session.Screen == ArenaDevScreen.Rewards ? ArenaDevScreen.Ranking : ArenaDevScreen.Main);
      });
      switch (session.Screen)
      {
        case ArenaDevScreen.Ranking: Ranking(); break;
        case ArenaDevScreen.Rewards: Rewards(); break;
        case ArenaDevScreen.Shop: Shop(); break;
        case ArenaDevScreen.Candidates: Candidates(); break;
        case ArenaDevScreen.Battle: Battle(); break;
        case ArenaDevScreen.Result: Result(); break;
      }
    }

    /// <summary>
    /// Draws the standalone offline backdrop when enabled, then a launcher panel whose entry button
    /// is enabled only after the guide unlock.
    /// </summary>
    void MainIcon()
    {
      if (standalone)
      {
        var screen = Box(canvasRoot, "Offline Main Background", 0f, 0f, 1080f, 1920f,
          new Color32(96, 111, 77, 255));
        Label(screen, ArenaText.Get("DevView/StandaloneTitle"), 65f, 70f, 950f, 100f, 53, gold);
        Label(screen, ArenaText.Get("DevView/VolatileCaption", fixtureCaption), 65f, 180f, 950f, 75f, 29);
        Box(screen, "Ground", 0f, 1340f, 1080f, 580f, new Color32(61, 70, 48, 255));
        Cat(screen, 360f, 980f, 340f, false);
        Label(screen, ArenaText.Get("DevView/MainFlow"), 80f, 1470f, 920f, 135f, 34);
        string[] menus = {ArenaText.Get("DevView/Growth"), ArenaText.Get("DevView/Bag"), ArenaText.Get("DevView/Skills"), ArenaText.Get("DevView/Summon"), ArenaText.Get("DevView/Dungeon"), ArenaText.Get("Shop/Title")};
        for (int i = 0; i < menus.Length; i++)
          // DevView is an offline launcher only; these menu buttons stay disabled.
          Button(screen, menus[i], 25 + i * 175, 1770f, 160f, 110f, () => { }, false);
      }

      var panel = Box(canvasRoot, "Arena Dev Launcher", 735f, 300f, 305f, 355f, ink);
      Label(panel, ArenaText.Get("DevView/DevArenaTitle"), 15f, 10f, 275f, 55f, 30, gold);
      // The unlock rule lives in ArenaGuidePolicy; this screen only reflects it.
      bool unlocked = ArenaGuidePolicy.IsUnlocked(session.GuideIndex);
      Button(panel, unlocked ? ArenaText.Get("Title") : ArenaText.Get("DevView/Unlock3094"), 15f, 75f, 275f, 85f, () => Navigate(ArenaDevScreen.Ranking), unlocked);
      Label(panel, ArenaText.Get("DevView/GuideStatus", session.GuideIndex), 15f, 175f, 275f, 65f, 23);
      Button(panel, unlocked ? ArenaText.Get("DevView/LockTest") : ArenaText.Get("DevView/Complete3094Test"), 15f, 260f, 275f, 70f, () =>
      {
        // Toggles the mock guide between index 94 and 95, depending on whether it is currently
        // unlocked, then redraws.
        session.SetMockGuide(unlocked ? 94 : 95);
        Render();
      });
    }

    void Ranking()
    {
      Label(content, ArenaText.Get("Season/PreviewDay", session.Day), 40f, 178f, 920f, 65f, 27);

      // The podium background sprite replaces the panel colour and is drawn untinted.
      var podium = Box(content, "Podium", 35f, 255f, 930f, 440f, panelColor);
      if (background != null)
      { var image = podium.GetComponent<Image>(); image.sprite = background; image.color = Color.white; }
      // Podium order: second, first, third.
      int[] places = {2, 1, 3};
      for (int i = 0; i < 3; i++)
      {
        // The centre step rises higher. With height 55, the centre step starts at y 250 and is 180
        // tall; with height 115, each side step starts at 310 and is 120 tall. All three end at y
        // 430.
        float height = i == 1 ? 55f : 115f;
        var step = Box(podium, "Podium " + places[i], 25 + i * 305, height + 195f,
          265f, 180f - (height - 55f), i == 1 ? gold : cream);
        Label(step, ArenaText.Get("DevView/PodiumEntry", places[i], new[] {"달빛수호냥", "왕관깜냥", "별빛기사"}[i]), 5f, 10f, 255f, 90f, 30, ink);
        // Cats sit at the step's height offset, so the centre cat is 60 units higher, and only the
        // centre cat gets a crown.
        Cat(podium, 87 + i * 305, height, 145f, i == 1);
      }

      // Ten rows of 95 units give the 950-unit content height passed as fullHeight.
      currentRankingScroll = Scroll(content, 40f, 725f, 920f, 570f, 950f, out var list);
      for (int i = 0; i < 10; i++)
      {
        var row = Box(list, "Rank " + i, 0f, i * 95, 920f, 85f, panelColor);
        // Rows list ranks 4 to 13 with ratings falling by 40 from 1580; row 0 shows rank 4 at 1580
        // and row 9 shows rank 13 at 1220.
        Label(row, ArenaText.Get("DevView/RankingEntry", i + 4, "검증 깜냥 " + (i + 4), 1580 - i * 40), 25f, 10f, 870f, 60f, 29);
      }
      // Forces a layout pass so the new content has its size before the saved normalized position
      // is applied.
      Canvas.ForceUpdateCanvases();
      currentRankingScroll.verticalNormalizedPosition = rankingScroll;

      Box(content, "My Rank", 40f, 1320f, 920f, 95f, gold);
      Label(content, ArenaText.Get("Ranking/PreviewOwn", session.Rating, session.SpendableCoins), 60f, 1335f, 880f, 60f, 33, ink);
      // Guide index 96 or higher switches the guide text to its done variant.
      Label(content, session.GuideIndex >= 96 ? ArenaText.Get("Ranking/GuideDone") : ArenaText.Get("Ranking/Guide"), 45f, 1430f, 910f, 55f, 28, cream);
      Button(content, ArenaText.Get("Rewards/Title"), 40f, 1505f, 430f, 95f, () => Navigate(ArenaDevScreen.Rewards));
      // The battle button shows remaining and daily limit, and is disabled when no attempts
      // remain.
      Button(content, ArenaText.Get("Ranking/Battle", session.Remaining, session.DailyLimit), 500f, 1505f, 460f, 95f, () => Navigate(ArenaDevScreen.Candidates), session.Remaining > 0);
      Tabs();
    }

    void Rewards()
    {
      Label(content, ArenaText.Get("Rewards/Title"), 40f, 205f, 900f, 80f, 42, gold);
      Label(content, ArenaText.Get("DevView/RewardsNotice"), 45f, 315f, 900f, 175f, 30);
      // Five fixed tier rows, 150 units apart starting at y 540.
      for (int i = 0; i < 5; i++)
      {
        var row = Box(content, "Reward Tier", 40f, 540 + i * 150, 920f, 130f, panelColor);
        Label(row, ArenaText.Get("DevView/RewardTier", new[] {ArenaText.Get("DevView/TierTop"), ArenaText.Get("DevView/TierHigh"), ArenaText.Get("DevView/TierMiddle"), ArenaText.Get("DevView/TierLow"), ArenaText.Get("DevView/TierParticipation")}[i]), 30f, 15f, 860f, 105f, 29);
      }
      Label(content, ArenaText.Get("DevView/RewardPreview"), 45f, 1360f, 900f, 100f, 28);
      Button(content, ArenaText.Get("DevView/ConfirmRanking"), 200f, 1550f, 600f, 100f, () => Navigate(ArenaDevScreen.Ranking));
    }

    void Tabs()
    {
      Button(content, ArenaText.Get("Ranking"), 40f, 1640f, 430f, 90f, () => Navigate(ArenaDevScreen.Ranking));
      Button(content, ArenaText.Get("Shop/Title"), 500f, 1640f, 460f, 90f, () => Navigate(ArenaDevScreen.Shop));
    }

    void Shop()
    {
      Label(content, ArenaText.Get("DevView/ShopTitle", session.SpendableCoins), 45f, 190f, 900f, 80f, 38, gold);
      // Practice mode shows its own notice; otherwise the notice depends on whether the session is
      // a server account.
      Label(content, session.IsPracticeMode ? session.PracticeNotice : ArenaText.Get(session.IsServerAccount
          ? "Economy/ShopNotice" : "DevView/ShopNotice"), 45f, 285f, 900f, 115f, 28);
      Scroll(content, 40f, 435f, 920f, 940f, 940f, out var list);
      // Products form a two-column grid. Column is i % 2 at 470-unit steps and row is i / 2 at
      // 310-unit steps, so item 3 sits at x 470, y 310.
      for (int i = 0; i < ArenaDevSession.ActiveProductIds.Count; i++)
      {
        int sku = ArenaDevSession.ActiveProductIds[i];
        var row = Box(list, "SKU " + sku, (i % 2) * 470, (i / 2) * 310, 450f, 290f, panelColor);
        Label(row, ArenaText.ProductName(sku), 20f, 15f, 410f, 55f, 29, gold);
        Label(row, session.ShopQuantity(sku) + "\n" + ArenaText.Get("Shop/Stock", session.ShopRemaining(sku), ArenaDevSession.Limit(sku)), 20f, 90f, 410f, 90f, 27);
        // Opening the confirmation records the SKU only if it is purchasable, and snapshots the
        // catalog version that PurchaseShopItem compares later.
        Button(row, session.ShopCaption(sku, false), 20f, 195f, 410f, 75f, () => { pendingPurchase = session.CanPurchase(sku) ? sku : -1; pendingPurchaseCatalog = session.Economy?.CatalogVersion; Render(); }, session.CanPurchase(sku));
      }
      Label(content, notice, 45f, 1400f, 900f, 65f, 28, gold);
      // Server accounts refresh or retry the economy, while fixtures advance the mock day. The
      // button is disabled while the economy is busy.
      Button(content, ArenaText.Get(session.IsServerAccount ? (session.Economy?.HasRecovery == true ? "Economy/Retry" : "Economy/Refresh") : "Shop/NextDay"), 80f, 1500f, 840f, 95f, () => { if (session.IsServerAccount) session.RefreshEconomy(); else session.AdvanceMockDay(); Render(); }, session.Economy?.Busy != true);
      Tabs();
      // The confirmation overlay is drawn last, so it covers the whole page.
      if (ArenaDevSession.IsActiveProduct(pendingPurchase))
      {
        int sku = pendingPurchase;
        Box(content, "Purchase Dim", 0f, 0f, 1000f, 1760f, new Color(0f, 0f, 0f, 0.8f));
        var confirm = Box(content, "Purchase Confirm", 90f, 540f, 820f, 550f, panelColor);
        Label(confirm, ArenaText.Get("Shop/Confirm", ArenaText.ProductName(sku), ArenaDevSession.Price(sku)), 40f, 35f, 740f, 265f, 34);
        Button(confirm, ArenaText.Get("Cancel"), 40f, 375f, 340f, 100f, () => { pendingPurchase = -1; Render(); });
        // A click left from an older confirmation does nothing once pendingPurchase has changed;
        // pending is cleared before buying.
        Button(confirm, ArenaText.Get("Shop/Buy"), 430f, 375f, 340f, 100f, () => { if (pendingPurchase != sku) return; pendingPurchase = -1; PurchaseShopItem(sku); });
      }
    }


    void Candidates()
    {
      bool account = session.IsServerAccount;
      bool loading = session.AccountCandidatesLoading;
      // Selection and battle creation stay closed until a confirmed,
      // identity-current server-owned set is shown.
      bool ready = !account || (session.AccountReady && session.AccountIdentityCurrent);
      // A missing candidate set behaves like an empty one, so all three slots render as
      // unavailable cards.
      var candidates = session.Candidates?.candidates ?? new ArenaDevCandidate[0];
      Label(content, ArenaText.Get("Candidates/SelectRemaining", session.Remaining, session.DailyLimit), 45f, 190f, 900f, 75f, 38, gold);
      Label(content, account ? (loading ? ArenaText.Get("DevView/LoadingCandidates")
            : ArenaText.Get(session.IsClientCombat ? "DevView/ClientCandidates" : "DevView/AccountCandidates")) : ArenaText.Get("DevView/FixtureCandidates"), 45f, 280f, 900f, 100f, 28);
      // Exactly three cards are drawn whatever the list length; slots past the end show the
      // loading or none state.
      for (int i = 0; i < 3; i++)
      {
        int index = i;
        var candidate = i < candidates.Length ? candidates[i] : null;
        bool selected = candidate != null && session.Selected == i;
        var card = Box(content, "Candidate " + i, 40f, 420 + i * 300, 920f, 275f,
          selected ? gold : panelColor);
        var color = selected ? ink : cream;
        if (candidate == null)
        {
          Label(card, loading ? ArenaText.Get("Candidates/Checking") : ArenaText.Get("Candidates/None"), 175f, 20f, 725f, 55f, 31, color);
          Label(card, loading ? ArenaText.Get("Candidates/LoadingDetail") : ArenaText.Get("Candidates/NoneDetail"), 175f, 80f, 700f, 130f, 24, color);
          Button(card, loading ? ArenaText.Get("Candidates/Loading") : ArenaText.Get("DevView/UnavailableSelection"), 625f, 205f, 265f, 60f, () => { }, false);
          continue;
        }
        var opponent = account && i < session.AccountOpponents.Length ? session.AccountOpponents[i] : null;
        // Server cards map the opponent's difficulty key to its index, and an unknown or missing
        // key gives -1 and a dash. Fixture cards use the slot index, so slot 2 is always
        // Challenge. For example, "challenge" yields 2.
        int difficulty = account
          ? Array.IndexOf(new[] {"easy", "equal", "challenge"}, opponent?.Difficulty)
          : i;
        string type = difficulty < 0 ? "—" : new[] {ArenaText.Get("Candidates/Easy"), ArenaText.Get("Candidates/Equal"), ArenaText.Get("Candidates/Challenge")}[difficulty];
        Cat(card, 25f, 65f, 120f, false);
        var raw = Label(card, ArenaText.Get("DevView/CandidateName", type, candidate.name,
          selected ? ArenaText.Get("DevView/SelectedMark") : ""), 175f, 20f, 725f, 55f, 31, color);
        raw.supportRichText = false;
        // A uid is passed only when the identity is current and the opponent record matches this
        // candidate id; otherwise null is passed together with the candidate name.
        GuildNickname.Bind(raw, session.AccountIdentityCurrent && opponent != null
            && opponent.CandidateId == candidate.id ? opponent.Uid : null, candidate.name,
          value => ArenaText.Get("DevView/CandidateName", type, value, selected ? ArenaText.Get("DevView/SelectedMark") : ""));
        // Fixture cards read skills and starpaws from the replay's defender actor, while server
        // cards use the saved opponent loadout.
        var player = account ? null : candidate.replay?.actors == null ? null
          : ArenaReplayValidation.Actor(candidate.replay.actors, "defender");
        int[] skills = account ? opponent?.SkillIds : player?.skillIds;
        Label(card, ArenaText.Get("Candidates/Stats", candidate.rank,
          ArenaBattleHitLogView.Number(candidate.power), string.Join(", ", skills ?? new int[0])) + "\n"
            + (account ? ArenaText.Get("Candidates/SavedLoadout")
              : ArenaText.Get("Candidates/Starpaws", player?.starpawIds?.Length ?? 0)),
          175f, 80f, 700f, 130f, 24, color);
        // Selection needs a ready set and is blocked while the account is busy or recovering.
        Button(card, selected ? ArenaText.Get("Candidates/Selected") : ArenaText.Get("Candidates/Select"), 625f, 205f, 265f, 60f, () => { session.Select(index); Render(); }, ready && !session.AccountBusy && !session.AccountHasRecovery);
      }
      Label(content, session.IsPracticeMode ? session.PracticeNotice
          : account ? session.AccountMessage ?? ArenaText.Get(session.IsClientCombat ? "DevView/ClientCandidates" : "DevView/AccountBattleNotice")
          : ArenaText.Get("DevView/FixtureRewardNotice"), 45f, 1340f, 900f, 110f, 28);

      // Server refresh uses the account fetch and needs remaining attempts, while fixture refresh
      // spends its own refresh counter.
      Button(content, account ? ArenaText.Get("Candidates/Refresh") : ArenaText.Get("Candidates/RefreshRemaining", session.Refreshes), 40f, 1470f, 430f, 90f, () =>
      {
        if (account) { if (!session.AccountBusy && !session.AccountHasRecovery) FetchAccountCandidates(); }
        else { session.Refresh(); Render(); }
      }, account ? ready && !session.AccountBusy && !session.AccountHasRecovery && session.Remaining > 0 : session.Refreshes > 0);
      Button(content, ArenaText.Get("DevView/Back"), 500f, 1470f, 460f, 90f, () => Navigate(ArenaDevScreen.Ranking));
      // Picks the start button caption by priority: loading, busy, recovery retry, prepared
      // battle, daily limit reached, then the plain start caption.
      string label = loading ? ArenaText.Get("Candidates/Loading")
        : session.AccountBusy ? ArenaText.Get("Server/Processing")
        : session.AccountRecoveryRetryRequired ? ArenaText.Get("Account/Retry")
        : session.AccountBattlePrepared ? ArenaText.Get("Candidates/Start")
        : session.Remaining == 0 ? ArenaText.Get("DailyDone")
        : ArenaText.Get("Candidates/Start");
      // The selected index must point at a non-null candidate inside the current list.
      bool valid = session.Selected >= 0 && session.Selected < candidates.Length && candidates[session.Selected] != null;
      // Recovery consumes no spendable reservation, so it may continue after
      // the daily counter reaches zero. A fresh battle still requires a slot,
      // and no outcome is reported before the server-owned update succeeds.
      Button(content, label, 150f, 1600f, 700f, 110f, StartBattle, !session.AccountBusy && session.AccountIdentityCurrent
          && ((ready && valid && session.Remaining > 0) || session.AccountHasRecovery));
    }

    // Start the snapshot selected on the candidate screen.
    void StartBattle()
    {
      // A server battle that is not yet prepared is first requested from the server. Its
      // completion calls back into StartBattle once it is prepared.
      if (session.IsServerAccount && !session.AccountBattlePrepared)
      {
        StartAccountBattle();
        return;
      }
      // Inside PopupArena, each attempt is a fresh disposable scene. Other
      // hosts keep the existing synchronous replay.
      if (hosted && Application.isPlaying)
      {
        var host = GetComponentInParent<PopupArena>();
        if (!ArenaSceneFlow.TryEnter(session, host, out var sceneFailure))
        {
          notice = sceneFailure;
          Render();
          if (Singleton<PopupManager>.HasInstance) Singleton<PopupManager>.Instance.SimpleMessage(sceneFailure);
        }
        return;
      }
      try
      {
        // When the session refuses to start, the current screen is kept unchanged.
        if (!session.Start()) return;
        cursor = new ArenaReplayCursor(session.LastReplay, true);
        elapsed = 0f;
        speed = 1f;
        logs.Clear();
        statuses["attacker"].Clear();
        statuses["defender"].Clear();
        // Render runs before the first Advance, because Battle creates the labels, bars and pawns
        // that PresentEvent and UpdateBattle write to.
        Render();
        // Advancing to time zero presents events stamped at the very start before the first frame.
        cursor.Advance(0, PresentEvent);
        UpdateBattle();
      }
      catch (Exception) { failure = ArenaText.Get("DevView/FixtureLogFailed"); Render(); }
    }

    // Leaving the readiness scene must not cancel the server attempt. Detach
    // the session without clearing its reservation or forgetting applied state.
    public void DetachSceneSession()
    {
      // A server session keeps its state and is only unhooked. A fixture session is replaced by a
      // fresh one over the same candidates, returned to Ranking.
      cursor = null;
      if (session.IsServerAccount)
        session.AccountChanged -= RenderAccountChange;
      else
      {
        session = new ArenaDevSession(session.Candidates);
        session.Go(ArenaDevScreen.Ranking);
      }
    }

    // Re-bind a restored server session before replacing visual containers.
    public void RestoreSceneSession(ArenaDevSession restored, string message)
    {
      // The old session is unhooked before the restored one is bound, so only the restored session
      // can trigger renders.
      if (session != null) session.AccountChanged -= RenderAccountChange;
      session = restored;
      BindAccountSession();
      cursor = null;
      failure = null;
      // A null message clears the notice.
      notice = message ?? "";
      CaptureOwnAppearance();
      OpenServerRanking();
      Render();
      // An idle restored server session reloads its account after the first render.
      if (restored.IsServerAccount && !restored.AccountBusy) restored.LoadAccount();
      if (!string.IsNullOrEmpty(message) && Singleton<PopupManager>.HasInstance)
        Singleton<PopupManager>.Instance.SimpleMessage(message);
    }

    void CaptureOwnAppearance()
    {
      // The appearance is cleared first and captured only when hosted, so an unhosted view never
      // shows a stale one.
      ownAppearance = null;
      if (hosted) ArenaOwnAppearanceCapture.TryCapture(out ownAppearance);
    }

    void Battle()
    {
      // The timer starts at the 45-second battle length and UpdateBattle overwrites it.
      timer = Label(content, "45.0", 300f, 195f, 400f, 90f, 52, gold, TextAnchor.MiddleCenter);
      attackStats = Label(content, "", 40f, 310f, 445f, 160f, 25);
      defendStats = Label(content, "", 515f, 310f, 445f, 160f, 25);
      Box(content, "HP background", 40f, 485f, 445f, 35f, Color.black);
      // The HP bar sits over a black bar of equal size; UpdateBattle shrinks its width to show the
      // remaining fraction.
      attackHp = Box(content, "Attacker HP", 40f, 485f, 445f, 35f, new Color32(157, 204, 100, 255)).GetComponent<Image>();
      Box(content, "HP background", 515f, 485f, 445f, 35f, Color.black);
      defendHp = Box(content, "Defender HP", 515f, 485f, 445f, 35f, new Color32(230, 123, 90, 255)).GetComponent<Image>();

      arena = Box(content, "Battle Stage", 40f, 555f, 920f, 530f, panelColor);
      Box(arena, "Floor", 0f, 400f, 920f, 130f, new Color32(107, 111, 80, 255));
      attackerPawn = Cat(arena, 120f, 240f, 150f, true);
      defenderPawn = Cat(arena, 650f, 240f, 150f, false);
      attackerGraphic = attackerPawn.GetComponentInChildren<SkeletonGraphic>();
      defenderGraphic = defenderPawn.GetComponentInChildren<SkeletonGraphic>();
      // The defender is mirrored to face its opponent.
      if (defenderGraphic != null) defenderGraphic.Skeleton.ScaleX = -1f;
      if (pet != null)
      {
        // The starpaw badge is a child of the own-side pawn, so it moves with it.
        var starpaw = Box(attackerPawn, "Starpaw", -60f, 85f, 90f, 90f, Color.white);
        var image = starpaw.GetComponent<Image>(); image.sprite = pet; image.preserveAspect = true;
      }
      combatLog = Label(content, "", 45f, 1120f, 910f, 345f, 27);
      // Speed buttons only change the multiplier; the next Update picks it up without a re-render.
      Button(content, ArenaText.Get("DevView/Speed", 1), 40f, 1510f, 270f, 100f, () => speed = 1f);
      Button(content, ArenaText.Get("DevView/Speed", 2), 365f, 1510f, 270f, 100f, () => speed = 2f);
      Button(content, ArenaText.Get("DevView/Skip"), 690f, 1510f, 270f, 100f, FinishBattle);
      Label(content, ArenaText.Get("DevView/ReplayNotice"), 45f, 1660f, 910f, 60f, 25);
    }

    void PresentEvent(ArenaReplayEvent item)
    {
      // The "attacker" id is labelled as the player's own side, and any other id as the opponent.
      string actor = item.actorId == "attacker" ? ArenaText.Get("DevView/ActorOwn") : ArenaText.Get("DevView/ActorOpponent");
      var graphic = item.actorId == "attacker" ? attackerGraphic : defenderGraphic;
      // Movement loops, basic casts with skill id 0 play attack1, other casts play skill1, and
      // death plays sleep.
      if (item.type == "move") Animate(graphic, "move", true);
      if (item.type == "cast") Animate(graphic, item.skillId == 0 ? "attack1" : "skill1");
      if (item.type == "death") Animate(graphic, "sleep");
      if (item.type == "status") statuses[item.actorId].Add(item.status ?? "");
      if (item.type == "statusEnd") statuses[item.actorId].Remove(item.status ?? "");
      // Event types outside the switch, such as move and statusEnd, change the pawns or statuses
      // but add no log line.
      string entry = null;
      switch (item.type)
      {
        case "cast": entry = ArenaText.Get("DevView/LogCast", actor, item.skillId); break;
        case "projectile":
          entry = ArenaText.Get("DevView/LogProjectile", actor);
          Flash(item, gold);
          break;
        case "hit": entry = ArenaText.Get("DevView/LogHit", actor, ArenaReplayValidation.Display(item.value)); Flash(item, new Color32(255, 143, 109, 255)); break;
        case "heal": entry = ArenaText.Get("DevView/LogHeal", actor, ArenaReplayValidation.Display(item.value)); Flash(item, Color.green); break;
        case "status": entry = actor + " · " + item.status; break;
        case "death": entry = ArenaText.Get("DevView/LogDeath", actor); break;
      }
      if (entry == null) return;
      // Log lines are stamped in seconds with one decimal, so 12345 ms shows as "12.3s".
      logs.Enqueue((item.timeMs / 1000f).ToString("0.0") + "s  " + entry);
      while (logs.Count > 6) logs.Dequeue();
    }

    void Flash(ArenaReplayEvent item, Color color)
    {
      // In prefab mode effects come from layout templates instead of procedural boxes.
      if (prefabLayout != null) { FlashPrefab(item); return; }
      if (arena == null) return;
      // Hits flash on the target; other effects start on the actor.
      var target = item.type == "hit" ? item.targetId : item.actorId;
      var targetPawn = target == "attacker" ? attackerPawn : defenderPawn;
      // Pawn anchored y values are negative because Box negates y, so negating again converts back
      // to the top-down coordinates Box expects.
      var effect = Box(arena, "Hit effect", targetPawn.anchoredPosition.x + 40f,
        -targetPawn.anchoredPosition.y + 25f, 60f, 85f, color);
      var destination = effect.anchoredPosition;
      if (item.type == "projectile")
      {
        var destinationPawn = item.actorId == "attacker" ? defenderPawn : attackerPawn;
        // Spawn at the caster and glide to the target.
        destination = destinationPawn.anchoredPosition + new Vector2(40f, -25f);
        // Projectiles are resized into a thin bar and sent to the opposing pawn; other effects
        // stay where they spawned.
        effect.sizeDelta = new Vector2(45f, 20f);
      }
      // Projectile travel time scales with speed, so at speed 2 it takes 0.125 s. Other flashes
      // always last 0.12 s.
      effect.gameObject.AddComponent<ArenaDevReplayEffect>().Initialize(destination,
        item.type == "projectile" ? 0.25f / speed : 0.12f);
    }

    void UpdateBattle()
    {
      // Spine playback follows the replay speed multiplier.
      if (attackerGraphic != null) attackerGraphic.timeScale = speed;
      if (defenderGraphic != null) defenderGraphic.timeScale = speed;
      // The timer counts down from 45 s and stops at zero; at 12000 ms it reads 33.
      timer.text = ArenaText.Get("BattleScene/Timer", Mathf.Max(0, 45000 - cursor.TimeMs) / 1000f, speed);
      var attacker = cursor.Attacker;
      var defender = cursor.Defender;
      // The own side uses the self binding only for an identity-current server account; otherwise
      // a plain binding with no uid is used.
      if (session.IsServerAccount && session.AccountIdentityCurrent)
        GuildNickname.BindSelf(attackStats, attacker.name, value => ActorStats(attacker, value));
      else
        GuildNickname.Bind(attackStats, null, attacker.name, value => ActorStats(attacker, value));
      GuildNickname.Bind(defendStats, session.AccountDefenderUid, defender.name, value => ActorStats(defender, value));
      // Prefab bars use image fill, while procedural bars shrink their width; a ratio of 0.5 gives
      // a procedural width of 222.5.
      if (prefabLayout != null)
      {
        attackHp.fillAmount = ArenaReplayValidation.Ratio(cursor.Attacker.hp, cursor.Attacker.maxHp);
        defendHp.fillAmount = ArenaReplayValidation.Ratio(cursor.Defender.hp, cursor.Defender.maxHp);
      }
      else
      {
        attackHp.rectTransform.sizeDelta = new Vector2(445f * ArenaReplayValidation.Ratio(cursor.Attacker.hp, cursor.Attacker.maxHp), 35f);
        defendHp.rectTransform.sizeDelta = new Vector2(445f * ArenaReplayValidation.Ratio(cursor.Defender.hp, cursor.Defender.maxHp), 35f);
      }
      PositionPawn(attackerPawn, cursor.Attacker);
      PositionPawn(defenderPawn, cursor.Defender);
      combatLog.text = string.Join("\n", logs.ToArray());
    }

    string ActorStats(ArenaReplayActor actor, string displayName)
    {
      return displayName + "\nHP " + ArenaReplayValidation.Display(actor.hp) + " / " + ArenaReplayValidation.Display(actor.maxHp) + "\nMP " + ArenaReplayValidation.Display(actor.mp) + "  " + string.Join(" ", statuses[actor.id].ToArray());
    }

    void PositionPawn(RectTransform pawn, ArenaReplayActor actor)
    {
      if (prefabLayout != null)
      {
        PositionPrefabPawn(pawn, actor);
        return;
      }
      // Replay x maps to 65 units per step around 385, clamped to the stage, so x = 2 gives 515.
      // Depth z maps to 25 units per step, clamped to ±100.
      float x = Mathf.Clamp(385f + actor.x * 65f, 20f, 750f);
      var target = new Vector2(x, -245f + Mathf.Clamp(actor.z * 25f, -100f, 100f));
      // Each frame moves the pawn 35% of the way to its target, which smooths jumps between
      // events.
      pawn.anchoredPosition = Vector2.Lerp(pawn.anchoredPosition, target, 0.35f);
      // HP compared as the string "0" tilts a defeated pawn by 85 degrees.
      pawn.localEulerAngles = actor.hp == "0" ? new Vector3(0f, 0f, 85f) : Vector3.zero;
    }

    void FinishBattle()
    {
      // Only an active procedural battle can finish; other calls do nothing.
      if (session.Screen != ArenaDevScreen.Battle || cursor == null) return;
      // The cursor is skipped to its end before the session settles the replay, then Render shows
      // the next screen.
      cursor.Skip();
      session.FinishReplay();
      Render();
    }

    void Result()
    {
      // The outcome "win" is victory, "loss" is defeat, and any other outcome is shown as a draw.
      bool victory = session.LastReplay.result.outcome == "win";
      Label(content, ArenaText.Get(victory ? "Result/Victory" : (session.LastReplay.result.outcome == "loss" ? "Result/Defeat" : "Result/Draw")), 150f, 250f, 700f, 130f, 84, victory ? gold : cream, TextAnchor.MiddleCenter);
      Cat(content, 390f, 430f, 220f, victory);
      var opponent = Label(content, "", 80f, 745f, 840f, 75f, 34, cream, TextAnchor.MiddleCenter);
      GuildNickname.Bind(opponent, session.AccountDefenderUid,
        ArenaReplayValidation.Actor(session.LastReplay.actors, "defender").name,
        value => ArenaText.Get("Result/Opponent", value));
      // The delta gets a plus sign when zero or positive; 1500 to 1480 shows "-20".
      int delta = session.Rating - session.RatingBefore;
      Label(content, session.IsPracticeMode ? session.PracticeNotice : ArenaText.Get("Result/Rating", session.RatingBefore, session.Rating, (delta >= 0 ? "+" : "") + delta), 80f, 850f, 840f, 80f, 43, gold, TextAnchor.MiddleCenter);
      Label(content, session.IsPracticeMode ? ArenaText.Get("Remaining", session.Remaining, session.DailyLimit) : ArenaText.Get("Result/CoinsRemaining", session.LastCoins, session.Remaining, session.DailyLimit), 80f, 960f, 840f, 145f, 35, cream, TextAnchor.MiddleCenter);
      // Hits and heals are counted per side from the full event list, with any actor that is not
      // "attacker" counted as the defender.
      int attackerHits = 0, defenderHits = 0, attackerHeals = 0, defenderHeals = 0;
      foreach (var item in session.LastReplay.events)
      {
        if (item.type == "hit") { if (item.actorId == "attacker") attackerHits++; else defenderHits++; }
        if (item.type == "heal") { if (item.actorId == "attacker") attackerHeals++; else defenderHeals++; }
      }
      Label(content, ArenaText.Get("Result/Stats", session.LastReplay.durationMs / 1000f, ArenaReplayValidation.Display(session.LastReplay.result.attackerHp), ArenaReplayValidation.Display(session.LastReplay.result.defenderHp), attackerHits, defenderHits, attackerHeals, defenderHeals), 80f, 1120f, 840f, 230f, 29);
      Label(content, ArenaText.Get("DevView/NoReapply"), 50f, 1380f, 900f, 95f, 27);
      Button(content, ArenaText.Get("BackToRanking"), 40f, 1520f, 430f, 110f, () => Navigate(ArenaDevScreen.Ranking));
      // Moving to the next opponent is disabled once no attempts remain, and a reset note is shown
      // instead.
      Button(content, ArenaText.Get("NextOpponent"), 500f, 1520f, 460f, 110f, () => Navigate(ArenaDevScreen.Candidates), session.Remaining > 0);
      if (session.Remaining == 0) Label(content, ArenaText.Get("DailyDoneReset"), 80f, 1660f, 840f, 60f, 27);
    }

    RectTransform Cat(Transform parent, float x, float y, float size, bool crown)
    {
      // The root is a transparent box, so only its children, Spine or primitive, are visible.
      var root = Box(parent, "Cat silhouette", x, y, size, size, Color.clear);
      // The external roster's animations share these named slots. This fixture
      // therefore shares material and skin data without sharing a skeleton
      // instance; owned and opponent combatants may animate independently.
      if (catAsset != null && catMaterial != null)
      {
        // Each call creates its own skeleton instance sharing the asset and material, so each pawn
        // animates on its own.
        var graphic = SkeletonGraphic.NewSkeletonGraphicGameObject(catAsset, root, catMaterial);
        graphic.name = "Arena Cat Spine";
        graphic.raycastTarget = false;
        graphic.unscaledTime = true;
        graphic.color = Color.white;
        // A composite skin is built from three named skins; names missing from the data are
        // skipped.
        var skin = new Skin("arena-dev-fixed");
        foreach (var name in new[] { "default", "weapon/1100", "body/body_1000_1" })
        {
          var part = graphic.Skeleton.Data.FindSkin(name);
          if (part != null) skin.AddSkin(part);
        }
        graphic.Skeleton.SetSkin(skin);
        graphic.Skeleton.SetSlotsToSetupPose();
        // The "sample" slot's attachment is removed when the slot exists.
        var bubble = graphic.Skeleton.FindSlot("sample");
        if (bubble != null) bubble.Attachment = null;
        var graphicRect = graphic.rectTransform;
        // Anchor the graphic to the root's upper-left, position it from there,
        // and scale by the skeleton data's height for a deterministic footprint.
        graphicRect.anchorMin = graphicRect.anchorMax = new Vector2(0f, 1f);
        // The graphic is anchored at the root's top-left and placed at half width, full size down.
        graphicRect.anchoredPosition = new Vector2(size * 0.5f, -size);
        // Scaling by the skeleton's data height times the canvas pixels-per-unit makes its height
        // equal size. The 0.01 floor prevents division by zero for an empty skeleton.
        float naturalHeight = catAsset.GetSkeletonData(false).Height * catAsset.scale
          * graphic.canvas.referencePixelsPerUnit;
        graphicRect.localScale = Vector3.one * (size / Mathf.Max(0.01f, naturalHeight));
        Animate(graphic, "idle", true);
        return root;
      }
      // A primitive cat-safe cluster avoids an unreviewed art or Spine asset.
      Box(root, "Body", size * 0.25f, size * 0.42f, size * 0.5f, size * 0.57f, Color.black);
      Box(root, "Head", size * 0.1f, size * 0.12f, size * 0.8f, size * 0.49f, Color.black);
      Box(root, "Ear left", size * 0.08f, 0f, size * 0.2f, size * 0.3f, Color.black);
      Box(root, "Ear right", size * 0.72f, 0f, size * 0.2f, size * 0.3f, Color.black);
      Box(root, "Eye left", size * 0.25f, size * 0.31f, size * 0.13f, size * 0.17f, cream);
      Box(root, "Eye right", size * 0.61f, size * 0.31f, size * 0.13f, size * 0.17f, cream);
      Label(root, "+", size * 0.41f, size * 0.06f, size * 0.3f, size * 0.25f, Mathf.RoundToInt(size * 0.25f), gold);
      if (crown) Label(root, "★", size * 0.22f, -size * 0.28f, size * 0.6f, size * 0.35f, Mathf.RoundToInt(size * 0.27f), gold, TextAnchor.MiddleCenter);
      return root;
    }

    static void Animate(SkeletonGraphic graphic, string animation, bool loop = false)
    {
      // Replay observation also includes death events. If the command fixture
      // contains no corpse animation, remain on idle rather than raising an
      // exception for presentation-only missing data.
      if (graphic == null || graphic.Skeleton.Data.FindAnimation(animation) == null) return;
      var current = graphic.AnimationState.GetCurrent(0);
      // A looping animation already playing is not restarted, which keeps repeated move events
      // from resetting it.
      if (loop && current != null && current.Animation.Name == animation) return;
      graphic.AnimationState.SetAnimation(0, animation, loop);
      // One-shot animations queue idle after them; sleep is the exception and holds its last pose.
      if (!loop && animation != "sleep")
        graphic.AnimationState.AddAnimation(0, "idle", true, 0f);
    }

    /// <summary>
    /// Every box is pivoted and anchored at the parent's top-left, with y measured downward: y = 80
    /// becomes anchored y -80.
    /// </summary>
    RectTransform Box(Transform parent, string name, float x, float y, float width, float height, Color color)
    {
      var go = new GameObject(name, typeof(RectTransform), typeof(Image));
      var rect = (RectTransform)go.transform;
      rect.SetParent(parent, false);
      rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
      rect.anchoredPosition = new Vector2(x, -y);
      rect.sizeDelta = new Vector2(width, height);
      go.GetComponent<Image>().color = color;
      return rect;
    }

    /// <summary>
    /// Labels never take clicks and never parse rich text. Text wraps horizontally and is cut off
    /// at the bottom.
    /// </summary>
    Text Label(Transform parent, string value, float x, float y, float width, float height, int size, Color? color = null, TextAnchor alignment = TextAnchor.UpperLeft)
    {
      var go = new GameObject("Text", typeof(RectTransform));
      var rect = (RectTransform)go.transform;
      rect.SetParent(parent, false);
      rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
      rect.anchoredPosition = new Vector2(x, -y);
      rect.sizeDelta = new Vector2(width, height);
      var text = go.AddComponent<Text>();
      text.font = font;
      text.text = value;
      text.fontSize = size;
      text.color = color ?? cream;
      text.alignment = alignment;
      text.supportRichText = false;
      text.raycastTarget = false;
      text.horizontalOverflow = HorizontalWrapMode.Wrap;
      text.verticalOverflow = VerticalWrapMode.Truncate;
      return text;
    }

    /// <summary>
    /// A disabled button is greyed and not interactable. The action is wrapped in a lambda so
    /// callers can pass any delegate.
    /// </summary>
    void Button(Transform parent, string title, float x, float y, float width, float height, Action action, bool enabled = true)
    {
      var rect = Box(parent, title, x, y, width, height, enabled ? gold : new Color32(100, 104, 88, 255));
      var button = rect.gameObject.AddComponent<Button>();
      button.interactable = enabled;
      button.onClick.AddListener(() => action());
      Label(rect, title, 8f, 5f, width - 16f, height - 10f, 29, ink, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// The viewport masks its content, and the content is fullHeight tall. Scrolling is vertical
    /// only and clamped at both ends.
    /// </summary>
    ScrollRect Scroll(Transform parent, float x, float y, float width, float height, float fullHeight, out RectTransform list)
    {
      var viewport = Box(parent, "Scroll View", x, y, width, height, ink);
      viewport.gameObject.AddComponent<RectMask2D>();
      list = Box(viewport, "Content", 0f, 0f, width, fullHeight, Color.clear);
      var scroll = viewport.gameObject.AddComponent<ScrollRect>();
      scroll.viewport = viewport;
      scroll.content = list;
      scroll.horizontal = false;
      scroll.movementType = ScrollRect.MovementType.Clamped;
      return scroll;
    }

    void OpenBattleHistory()
    {
      // History opens only with a layout that has the history view, and never during a battle.
      if (session == null || prefabLayout == null || session.Screen == ArenaDevScreen.Battle) return;
      if (!prefabLayout.TryGet<ArenaBattleHistoryView>("History.Data", out var loadedView)) return;
      // A second open while a read is loading is ignored; once loaded, the same call acts as a
      // refresh.
      if (historyOpen && historyLoading) return;
      // Navigate to History runs first; it closes the hit log but leaves history state for the
      // lines below to reset.
      Navigate(ArenaDevScreen.History);
      historyOpen = true;
      // The epoch bump invalidates any reply from an earlier open.
      historyEpoch++;
      battleHistory = null; historyMessage = null;
      // The uid and generation are captured now so every later reply can be matched to this
      // identity.
      historyUid = Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
      historyGeneration = Singleton<FirebaseUserDataManager>.HasInstance
        ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
      // Outside play mode or for fixture sessions, an offline message is shown and nothing is
      // requested.
      if (!Application.isPlaying || !session.IsServerAccount)
      {
        historyLoading = false;
        historyMessage = ArenaText.Get("History/Offline");
        RenderBattleHistory();
        return;
      }
      historyLoading = true;
      historyQueued = true;
      RenderBattleHistory();
      StartQueuedHistoryRead();
    }

    void StartQueuedHistoryRead()
    {
      // Runs only while the history screen is open, a read is queued and none is in flight; it is
      // called again after each completion.
      if (!isActiveAndEnabled || session == null || session.Screen != ArenaDevScreen.History
        || !historyOpen || !historyQueued || historyInFlight) return;
      historyQueued = false;
      // The read is refused when the account, identity or functions manager is missing, and the
      // message asks the player to check the account.
      if (!session.IsServerAccount || !session.AccountIdentityCurrent
        || !ArenaOwnAppearanceCapture.IsCurrentIdentity(historyUid, historyGeneration) || !Singleton<FirebaseFunctionsManager>.HasInstance)
      {
        historyLoading = false; historyMessage = ArenaText.Get("Api/CheckAccount");
        RenderBattleHistory(); return;
      }
      historyInFlight = true;
      long epoch = historyEpoch; var expectedSession = session;
      string uid = historyUid; int generation = historyGeneration;
      // finished ignores a second callback, for example an error after success.
      bool finished = false;
      Action<ArenaBattleHistorySnapshot, string> finish = (snapshot, message) =>
      {
        if (finished || this == null) return;
        finished = true;
        historyInFlight = false;
        // The reply is shown only if history is still open, on the same epoch and session, and on
        // the History screen.
        if (historyOpen && isActiveAndEnabled && historyEpoch == epoch && session == expectedSession
          && session.Screen == ArenaDevScreen.History)
        {
          historyLoading = false;
          bool identityChanged = !ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation);
          // A snapshot requested for a different uid or generation is treated as an identity
          // change and discarded.
          if (snapshot != null && (snapshot.RequestedUid != uid
            || snapshot.RequestedAccountGeneration != generation)) identityChanged = true;
          battleHistory = identityChanged ? null : snapshot;
          historyMessage = identityChanged ? ArenaText.Get("Api/AccountChanged") : message;
          RenderBattleHistory();
        }
        // Drains a read queued while this one was in flight.
        StartQueuedHistoryRead();
      };
      try
      {
        Singleton<FirebaseFunctionsManager>.Instance.GetArenaDevBattleHistory(
          snapshot => finish(snapshot, null), message => finish(null, message));
      }
      catch (Exception) { finish(null, ArenaText.Get("History/Failed")); }
    }

    void RenderBattleHistory()
    {
      if (session == null || session.Screen != ArenaDevScreen.History || prefabLayout == null) return;
      // Passes OpenBattleHitLog as the row callback, so rows open their own hit log.
      if (prefabLayout.TryGet<ArenaBattleHistoryView>("History.Data", out var history))
        history.Render(battleHistory, historyLoading, historyMessage, OpenBattleHitLog);
    }

    void CheckBattleHistoryIdentity()
    {
      if (!historyOpen || !Application.isPlaying || session == null) return;
      // Leaving the history screens by any path closes history on the next frame.
      if (session.Screen != ArenaDevScreen.History && session.Screen != ArenaDevScreen.HitLog)
      { CloseBattleHistory(); return; }
      if (session.IsServerAccount && !ArenaOwnAppearanceCapture.IsCurrentIdentity(historyUid, historyGeneration))
      {
        // After an identity change, history is closed and reshown empty with an account-changed
        // message. The message is set after the close because closing resets it.
        CloseBattleHistory(); session.Go(ArenaDevScreen.History); Render();
        historyMessage = ArenaText.Get("Api/AccountChanged"); RenderBattleHistory();
      }
    }

    void CloseBattleHistory()
    {
      CloseBattleHitLog();
      // Bumping the epoch drops any in-flight history reply, and the view is rendered empty.
      historyEpoch++; historyOpen = historyQueued = historyLoading = false;
      battleHistory = null; historyUid = null; historyGeneration = -1; historyMessage = null;
      if (prefabLayout != null && prefabLayout.TryGet<ArenaBattleHistoryView>("History.Data", out var history))
        history.Render(null, false, "", null);
    }

    void OpenBattleHitLog(ArenaBattleHistoryEntry entry)
    {
      // Only rows from the displayed history snapshot may open a hit log.
      if (!historyOpen || session == null || session.Screen != ArenaDevScreen.History
        || entry == null || battleHistory == null || !battleHistory.Records.Any(row => ReferenceEquals(row, entry))
        || !prefabLayout.TryGet<ArenaBattleHitLogView>("HitLog.Data", out var hitLogView)) return;
      // The previous hit log is closed before storing the entry, because closing clears the entry.
      CloseBattleHitLog(); hitLogEntry = entry;
      Navigate(ArenaDevScreen.HitLog);
      // A hit log always opens on its first page.
      RequestBattleHitLog(0);
    }

    void BackToBattleHistory()
    {
      if (session == null) return;
      Navigate(ArenaDevScreen.History);
    }

    void ChangeBattleHitLogPage(int direction)
    {
      if (hitLogLoading || hitLog == null) return;
      // Previous steps back 50 entries from the current offset, so offset 100 requests 50. Next
      // uses the server's NextOffset and does nothing without one.
      if (direction < 0 && hitLog.Offset > 0) RequestBattleHitLog(hitLog.Offset - 50);
      else if (direction > 0 && hitLog.NextOffset.HasValue) RequestBattleHitLog(hitLog.NextOffset.Value);
    }

    void RequestBattleHitLog(int offset)
    {
      if (hitLogEntry == null || session == null || session.Screen != ArenaDevScreen.HitLog || hitLogLoading) return;
      // The old page is cleared before the request, so the loading state never shows stale rows.
      hitLogOffset = offset; hitLog = null; hitLogMessage = null;
      hitLogLoading = true; hitLogQueued = true; RenderBattleHitLog(); StartQueuedHitLogRead();
    }

    void StartQueuedHitLogRead()
    {
      // Like the history read, this runs only while queued and idle, on the HitLog screen with an
      // entry selected.
      if (!isActiveAndEnabled || !historyOpen || session == null || session.Screen != ArenaDevScreen.HitLog
        || hitLogEntry == null || !hitLogQueued || hitLogInFlight) return;
      hitLogQueued = false;
      if (!session.IsServerAccount || !session.AccountIdentityCurrent
        || !Singleton<FirebaseFunctionsManager>.HasInstance
        || !ArenaOwnAppearanceCapture.IsCurrentIdentity(historyUid, historyGeneration))
      { hitLogLoading = false; hitLogMessage = ArenaText.Get("Api/CheckAccount"); RenderBattleHitLog(); return; }
      // Epoch, session, entry, identity and offset are captured so the reply can be checked
      // against each of them.
      hitLogInFlight = true; long epoch = hitLogEpoch; var expectedSession = session;
      var entry = hitLogEntry; string uid = historyUid; int generation = historyGeneration;
      int offset = hitLogOffset; bool finished = false;
      Action<ArenaBattleHitLogSnapshot, string> finish = (snapshot, message) =>
      {
        if (finished || this == null) return; finished = true; hitLogInFlight = false;
        if (historyOpen && isActiveAndEnabled && hitLogEpoch == epoch && session == expectedSession
          && ReferenceEquals(hitLogEntry, entry) && session.Screen == ArenaDevScreen.HitLog)
        {
          hitLogLoading = false;
          bool identityChanged = !ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation);
          // Beyond identity, the reply must match the requested battle, season and offset, or it
          // is discarded.
          if (snapshot != null && (snapshot.RequestedUid != uid
            || snapshot.RequestedAccountGeneration != generation || snapshot.BattleId != entry.BattleId
            || snapshot.SeasonId != entry.SeasonId || snapshot.Offset != offset)) identityChanged = true;
          hitLog = identityChanged ? null : snapshot; hitLogMessage = identityChanged ? ArenaText.Get("Api/AccountChanged") : message; RenderBattleHitLog();
        }
        // Drains a page request queued while this one was in flight.
        StartQueuedHitLogRead();
      };
      try
      {
        // The call is made with the entry's season, battle, offset and local-recording flag.
        Singleton<FirebaseFunctionsManager>.Instance.GetArenaDevBattleHitLog(
          entry.SeasonId, entry.BattleId, offset, entry.IsLocalRecording,
          snapshot => finish(snapshot, null), message => finish(null, message));
      }
      catch (Exception) { finish(null, ArenaText.Get("HitLog/Failed")); }
    }

    void RenderBattleHitLog()
    {
      if (session == null || session.Screen != ArenaDevScreen.HitLog
        || prefabLayout == null) return;
      if (prefabLayout.TryGet<ArenaBattleHitLogView>("HitLog.Data", out var view))
        view.Render(hitLog, hitLogLoading, hitLogMessage);
    }

    void CloseBattleHitLog()
    {
      // Bumping the epoch drops any in-flight page, and the view is rendered empty.
      hitLogEpoch++; hitLogQueued = hitLogLoading = false;
      hitLogEntry = null; hitLog = null; hitLogOffset = 0; hitLogMessage = null;
      if (prefabLayout != null && prefabLayout.TryGet<ArenaBattleHitLogView>("HitLog.Data", out var view))
        view.Render(null, false, "");
    }

    void InitializePrefabPresentation()
    {
      // A hosted PopupArena prefab supplies every visual object. The
      // procedural renderer remains only for standalone fixture use.
      prefabLayout = GetComponent<ArenaPopupLayout>();
      if (prefabLayout == null) return;
      // The presenter sends every prefab command to DispatchPrefab.
      prefabPresenter = new ArenaPrefabPresenter(prefabLayout, DispatchPrefab);
      currentRankingScroll = prefabLayout.Get<ScrollRect>("Ranking.Scroll");
      attackerPawn = prefabLayout.Get<RectTransform>("Battle.Attacker");
      defenderPawn = prefabLayout.Get<RectTransform>("Battle.Defender");
      // The prefab's original pawn positions and rotations are stored so every battle can start
      // from them again.
      attackOrigin = attackerPawn.anchoredPosition; defendOrigin = defenderPawn.anchoredPosition;
      attackRotation = attackerPawn.localRotation; defendRotation = defenderPawn.localRotation;
    }

    void DispatchPrefab(string command, int value)
    {
      // On a hit log, every close command means back to history.
      if (session != null && session.Screen == ArenaDevScreen.HitLog)
      { if (command == "close" || command == "popupClose" || command == "hitLogBack") { BackToBattleHistory(); return; } }
      // popupClose ends a battle or returns to Ranking; with no session or with a failure it is
      // handled as a plain close.
      if (command == "popupClose")
      {
        if (session != null && failure == null)
        {
          if (session.Screen == ArenaDevScreen.Battle) { FinishBattle(); return; }
          Navigate(ArenaDevScreen.Ranking); return;
        }
        command = "close";
      }
      if (command == "close")
      {
        // With no usable session, close closes the host, or hides a standalone view.
        if (session == null || failure != null)
        {
          if (hosted) closeHost();
          else gameObject.SetActive(false);
          return;
        }
        // Close ends a battle, returns inner screens including History to Ranking, and sends the
        // rest to Main, which closes a hosted view.
        if (session.Screen == ArenaDevScreen.Battle) FinishBattle();
        else Navigate(session.Screen == ArenaDevScreen.Result
            || session.Screen == ArenaDevScreen.Candidates
            || session.Screen == ArenaDevScreen.Rewards
            || session.Screen == ArenaDevScreen.History ? ArenaDevScreen.Ranking : ArenaDevScreen.Main);
        return;
      }
      // No other command acts without a session or while a failure is shown.
      if (session == null || failure != null) return;
      // Prefab commands are public only as stable keys and integer values.
      switch (command)
      {
        case "ranking": Navigate(ArenaDevScreen.Ranking); break;
        case "rewards": Navigate(ArenaDevScreen.Rewards); break;
        case "history": OpenBattleHistory(); break;
        case "attackPreset": OpenArenaPreset(false); break;
        case "defensePreset": OpenArenaPreset(true); break;
        case "historyRefresh": OpenBattleHistory(); break;
        case "hitLogPrevious": ChangeBattleHitLogPage(-1); break;
        case "hitLogNext": ChangeBattleHitLogPage(1); break;
        case "hitLogRetry": RequestBattleHitLog(hitLogOffset); break;
        case "shop": Navigate(ArenaDevScreen.Shop); break;
        case "candidates": Navigate(ArenaDevScreen.Candidates); break;
        case "rankingBattle":
          // The ranking battle button first uses an owned reset ticket, then offers to buy one,
          // and otherwise opens candidates.
          if (session.CanUseResetTicket)
          {
            UseResetTicket();
            break;
          }
          if (session.CanBuyResetTicket)
          {
            BuyResetTicket();
            break;
          }
          Navigate(ArenaDevScreen.Candidates); break;
        case "select": session.Select(value); Render(); break;
        case "refresh":
          if (session.IsServerAccount) { FetchAccountCandidates(); break; }
          session.Refresh(); Render(); break;
        case "start": StartBattle(); break;
        case "skip": FinishBattle(); break;
        // The integer command value becomes the speed multiplier directly.
        case "speed": speed = value; break;
        case "nextDay":
          if (session.IsServerAccount) session.RefreshEconomy();
          else session.AdvanceMockDay();
          Render(); break;
        // Like the procedural confirm button, this records the SKU only if it is purchasable and
        // snapshots the catalog version.
        case "confirmPurchase": pendingPurchase = session.CanPurchase(value) ? value : -1; pendingPurchaseCatalog = session.Economy?.CatalogVersion; Render(); break;
        case "cancelPurchase": pendingPurchase = -1; Render(); break;
        case "buy":
          // The pending SKU is cleared before buying, so a repeated buy command finds nothing to
          // purchase.
          int purchasedSku = pendingPurchase;
          pendingPurchase = -1;
          if (ArenaDevSession.IsActiveProduct(purchasedSku)) PurchaseShopItem(purchasedSku);
          break;
      }
    }

    void OpenArenaPreset(bool defense)
    {
      // Reuse the preset popup and its existing save path for the arena side.
      if (!Singleton<PopupManager>.HasInstance) return;
      // The session is captured so the save callback updates the session that opened the preset.
      var current = session;
      Singleton<PopupManager>.Instance.Open<PopupPreset>(popup =>
      {
        popup.SetArenaSide(defense, () =>
        {
          if (!Singleton<FirebaseUserDataManager>.HasInstance) return;
          // Freeze new candidate work on this surface until the save
          // completes or the timeout below releases it.
          if (current != null) current.ArenaPresetSaving = true;
          // A realtime timeout is started alongside the flush, so the saving flag cannot stay set
          // if the flush never calls back.
          if (this != null) { Render(); StartCoroutine(ReleasePresetSaving(current)); }
          Singleton<FirebaseUserDataManager>.Instance.FlushSync(() =>
          {
            // The flag is cleared even when the view or session has changed since. The notice is
            // shown only for the same session.
            if (current != null) current.ArenaPresetSaving = false;
            if (this == null || session != current) return;
            notice = ArenaText.Get(defense ? "Preset/DefenseSaved" : "Preset/AttackSaved");
            Render();
          });
        });
      }, false);
    }

    System.Collections.IEnumerator ReleasePresetSaving(ArenaDevSession current)
    {
      // Waits 15 s of realtime and then clears the flag if the save has not already done so.
      yield return new WaitForSecondsRealtime(15f);
      if (current == null || !current.ArenaPresetSaving) yield break;
      current.ArenaPresetSaving = false;
      if (this != null && session == current) Render();
    }

    void RenderPrefab()
    {
      // The presenter redraws the whole layout from current state, then the history and hit-log
      // views refresh themselves.
      prefabPresenter.Render(session, fixtureCaption, failure, pendingPurchase, notice,
        serverRanking, ownAppearance, seasonRewards);
      RenderBattleHistory();
      RenderBattleHitLog();
      bool battle = failure == null && session != null && session.Screen == ArenaDevScreen.Battle;
      // Battle bindings are redone only on entry into a battle, not on every render during it.
      if (battle && !prefabBattleActive)
      {
        // Rebind the battle hierarchy, then recapture raw replay anchors.
        arena = prefabLayout.Get<RectTransform>("Battle.Stage");
        timer = prefabLayout.Get<Text>("Battle.Timer"); attackStats = prefabLayout.Get<Text>("Battle.AttackStats");
        defendStats = prefabLayout.Get<Text>("Battle.DefendStats"); attackHp = prefabLayout.Get<Image>("Battle.AttackHp");
        defendHp = prefabLayout.Get<Image>("Battle.DefendHp"); combatLog = prefabLayout.Get<Text>("Battle.Log");
        attackerPawn.anchoredPosition = attackOrigin; defenderPawn.anchoredPosition = defendOrigin;
        attackerPawn.localRotation = attackRotation; defenderPawn.localRotation = defendRotation;
        // Replay coordinates at entry become the zero point for PositionPrefabPawn's offsets.
        attackReplayOrigin = new Vector2(cursor.Attacker.x, cursor.Attacker.z);
        defendReplayOrigin = new Vector2(cursor.Defender.x, cursor.Defender.z);
        attackerGraphic = attackerPawn.GetComponentInChildren<SkeletonGraphic>(true);
        defenderGraphic = defenderPawn.GetComponentInChildren<SkeletonGraphic>(true);
        // A terminal animation from the prior popup use could otherwise
        // remain active when a fresh battle starts.
        ResetPrefabAnimation(attackerGraphic);
        ResetPrefabAnimation(defenderGraphic);
        // Both HP bars start full for the new battle.
        attackHp.fillAmount = defendHp.fillAmount = 1f;
      }
      // Leftover effects are destroyed whenever the battle screen is not shown.
      if (!battle) ClearPrefabEffects();
      prefabBattleActive = battle;
    }

    static void ResetPrefabAnimation(SkeletonGraphic graphic)
    {
      if (graphic == null) return;
      // Initializing before reading Skeleton ensures a skeleton exists on a graphic that may not
      // have been initialized yet; if none results, the reset stops there.
      graphic.Initialize(false);
      if (graphic.Skeleton == null) return;
      graphic.timeScale = 1f;
      graphic.AnimationState.ClearTracks();
      graphic.Skeleton.SetBonesToSetupPose();
      Animate(graphic, "idle", true);
    }

    void PositionPrefabPawn(RectTransform pawn, ArenaReplayActor actor)
    {
      bool attacker = actor.id == "attacker";
      var origin = attacker ? attackReplayOrigin : defendReplayOrigin;
      var offset = attacker ? attackOrigin : defendOrigin;
      // Stage size is compared with the 920x530 procedural stage. A 460-wide stage gives scale
      // 0.5, so one replay x step moves 32.5 units.
      float scale = arena.rect.width / 920f, depth = arena.rect.height / 530f;
      var target = offset + new Vector2((actor.x - origin.x) * 65f * scale,
        Mathf.Clamp((actor.z - origin.y) * 25f * depth, -100f * depth, 100f * depth));
      pawn.anchoredPosition = Vector2.Lerp(pawn.anchoredPosition, target, 0.35f);
      // The death tilt is combined with the prefab's original rotation instead of replacing it.
      pawn.localRotation = (attacker ? attackRotation : defendRotation)
        * Quaternion.Euler(0f, 0f, actor.hp == "0" ? 85f : 0f);
    }

    void FlashPrefab(ArenaReplayEvent item)
    {
      if (arena == null) return;
      // Projectile and heal events use their own templates, and every other event uses the generic
      // effect template.
      var source = prefabLayout.Get<Image>(item.type == "projectile" ? "Battle.ProjectileTemplate"
        : item.type == "heal" ? "Battle.HealTemplate" : "Battle.EffectTemplate");
      // Effects are cloned under the layout's effects container and activated, since templates may
      // be inactive.
      var effect = (Image)Instantiate(source, prefabLayout.Get<RectTransform>("Battle.Effects"));
      effect.gameObject.SetActive(true);
      var target = item.type == "hit" ? item.targetId : item.actorId;
      var targetPawn = target == "attacker" ? attackerPawn : defenderPawn;
      // Position from rendered pivots rather than sibling-local pivots.
      // Projectiles spawn on the caster and travel to the target.
      effect.rectTransform.position = targetPawn.TransformPoint(targetPawn.rect.center);
      var destination = effect.rectTransform.anchoredPosition;
      if (item.type == "projectile")
      {
        var destinationPawn = item.actorId == "attacker" ? defenderPawn : attackerPawn;
        // The world-space vector between the pawns is converted into the container's local space
        // and added to get the projectile's end point.
        destination += (Vector2)effect.rectTransform.parent.InverseTransformVector(
          destinationPawn.position - targetPawn.position);
      }
      // Entries already destroyed by their effect component are pruned before adding the new one.
      transientEffects.RemoveAll(value => value == null);
      transientEffects.Add(effect.gameObject);
      effect.gameObject.AddComponent<ArenaDevReplayEffect>().Initialize(destination,
        item.type == "projectile" ? 0.25f / speed : 0.12f);
    }

    void ClearPrefabEffects()
    {
      foreach (var effect in transientEffects)
      {
        if (effect == null) continue;
        effect.SetActive(false);
        // Destroy is used in play mode and DestroyImmediate outside it.
        if (Application.isPlaying) Destroy(effect);
        else DestroyImmediate(effect);
      }
      transientEffects.Clear();
    }

    // The popup owns this state once opened.
    public ArenaSeasonRewardsState SeasonRewards { get { return seasonRewards; } }

    void InitializeSeasonRewards(bool enabled, IArenaSeasonRewardsReader reader = null)
    {
      // Season rewards exist only when server ranking is enabled; otherwise every rewards call
      // returns early.
      if (!enabled) return;
      seasonRewards = new ArenaSeasonRewardsState();
      seasonRewardsReader = reader ?? new ArenaFirebaseSeasonRewardsReader();
    }

    void OpenSeasonRewards()
    {
      // Opening twice is ignored, so an open request is not restarted.
      if (seasonRewards == null || seasonRewardsOpen) return;
      seasonRewardsOpen = true;
      // The state begins for the reader's current uid, and the generation is stored for later
      // identity checks.
      seasonRewards.Begin(seasonRewardsReader.CurrentUid);
      seasonRewardsGeneration = seasonRewardsReader.CurrentGeneration;
      seasonRewardsFromCache = false; seasonRewardsQueued = true;
      // Reuse only an identity- and season-current snapshot; without one, a
      // request reconciles with the server.
      if (seasonRewardsReader.CanReuse && ValidateSeasonRewardsIdentity()
        && SeasonRewardsCache.TryGet(ArenaEnvironment.ProjectId, seasonRewards.Uid,
          seasonRewardsGeneration, RankingSeasonId(), out var cached)
        && seasonRewards.Complete(seasonRewards.Epoch, seasonRewards.Uid, cached))
      { seasonRewardsFromCache = true; seasonRewardsQueued = false; }
      // When the cache satisfied the screen, queued is false and this returns at once; otherwise
      // the server read starts.
      StartQueuedSeasonRewardsRequest();
    }

    string RankingSeasonId()
    {
      // The season id is taken from the ranking only when it is Ready and belongs to the same uid;
      // otherwise null, which no cache entry should match.
      return serverRanking != null && serverRanking.Status == ArenaServerRankingStatus.Ready
        && string.Equals(serverRanking.Uid, seasonRewards?.Uid, StringComparison.Ordinal)
          ? serverRanking.Snapshot?.SeasonId : null;
    }

    void StartQueuedSeasonRewardsRequest()
    {
      // Only one rewards read runs at a time, and only when queued.
      if (!seasonRewardsOpen || seasonRewardsInFlight || !seasonRewardsQueued) return;
      seasonRewardsQueued = false;
      if (!ValidateSeasonRewardsIdentity()) return;
      seasonRewardsInFlight = true;
      long epoch = seasonRewards.Epoch;
      string uid = seasonRewards.Uid;
      int generation = seasonRewardsGeneration;
      bool reuse = seasonRewardsReader.CanReuse;
      var startedAt = 0.0;
      // Cacheable reads take a cache token and start time, so the cache can accept or reject the
      // result later.
      long token = reuse ? SeasonRewardsCache.BeginRequest(out startedAt) : 0L;
      bool completed = false;
      Action<ArenaSeasonRewardsSnapshot, string> finish = (snapshot, message) =>
      {
        if (completed || this == null) return;
        completed = true;
        seasonRewardsInFlight = false;
        // Identity is compared with the values captured before the read, not with the state's
        // current values.
        bool sameIdentity = string.Equals(seasonRewardsReader.CurrentUid, uid, StringComparison.Ordinal)
          && seasonRewardsReader.CurrentGeneration == generation;
        // A failed cacheable read is recorded as a failure; a successful one is stored only while
        // identity and reuse still hold.
        if (reuse && snapshot == null)
          SeasonRewardsCache.Fail(token, ArenaEnvironment.ProjectId, uid, generation);
        else if (reuse && sameIdentity && seasonRewardsReader.CanReuse)
          SeasonRewardsCache.Store(token, startedAt, ArenaEnvironment.ProjectId,
            uid, generation, snapshot);
        // The cache is updated before this check, so a reply that arrives after close still feeds
        // the shared cache.
        if (!seasonRewardsOpen || !ValidateSeasonRewardsIdentity()) return;
        // A snapshot rejected for the current epoch becomes a response error; an accepted one
        // marks the data as no longer from cache.
        if (snapshot == null) seasonRewards.Fail(epoch, uid, message ?? ArenaText.Get("Api/RewardsRead"));
        else if (!seasonRewards.Complete(epoch, uid, snapshot) && epoch == seasonRewards.Epoch)
          seasonRewards.Fail(epoch, uid, ArenaText.Get("Api/RewardsResponse"));
        else if (epoch == seasonRewards.Epoch) seasonRewardsFromCache = false;
        StartQueuedSeasonRewardsRequest();
        RenderSeasonRewardsIfVisible();
      };
      try { seasonRewardsReader.Read(snapshot => finish(snapshot, null), message => finish(null, message)); }
      catch (Exception) { finish(null, ArenaText.Get("Api/RewardsRead")); }
    }

    // Reuse remains limited to presentation. Reconciliation delegates
    // the account, season, and current-server-snapshot policy above.
    void CheckSeasonRewardsSeason()
    {
      // Only cached, ready, idle rewards are checked again, once per frame from Update.
      if (!seasonRewardsOpen || !seasonRewardsFromCache || seasonRewardsInFlight
        || seasonRewards == null || seasonRewards.Status != ArenaSeasonRewardsStatus.Ready) return;
      if (!ValidateSeasonRewardsIdentity()) return;
      string seasonId = RankingSeasonId();
      // A change is detected only when the ranking reports a season that differs from the
      // snapshot's season.
      bool seasonChanged = seasonId != null
        && !string.Equals(seasonId, seasonRewards.Snapshot?.SeasonId, StringComparison.Ordinal);
      // Cached rewards stay while the season is unchanged and the cache still holds them for this
      // identity.
      if (!seasonChanged && SeasonRewardsCache.IsCurrent(seasonRewards.Snapshot,
        ArenaEnvironment.ProjectId, seasonRewards.Uid, seasonRewardsGeneration)) return;
      // A season change clears the whole shared cache before the fresh read.
      if (seasonChanged) SeasonRewardsCache.Invalidate();
      seasonRewardsFromCache = false;
      seasonRewards.Begin(seasonRewards.Uid);
      seasonRewardsQueued = true; StartQueuedSeasonRewardsRequest(); RenderSeasonRewardsIfVisible();
    }

    bool ValidateSeasonRewardsIdentity()
    {
      if (seasonRewards == null || !seasonRewardsOpen) return false;
      // Identity holds only when the reader is ready and both uid and generation still match those
      // captured at open.
      if (seasonRewardsReader.IsDevReady && !string.IsNullOrWhiteSpace(seasonRewards.Uid)
        && string.Equals(seasonRewardsReader.CurrentUid, seasonRewards.Uid, StringComparison.Ordinal)
        && seasonRewardsReader.CurrentGeneration == seasonRewardsGeneration) return true;
      seasonRewardsQueued = false; seasonRewardsFromCache = false;
      string message = ArenaText.Get("Error/CheckIdentity");
      // Invalidates and renders only once per identity loss, so per-frame checks do not re-render
      // every frame.
      if (seasonRewards.Status != ArenaSeasonRewardsStatus.Error || seasonRewards.Message != message)
      { seasonRewards.Invalidate(message); RenderSeasonRewardsIfVisible(); }
      return false;
    }

    void RenderSeasonRewardsIfVisible()
    {
      if (session != null && session.Screen == ArenaDevScreen.Rewards) Render();
    }

    void CloseSeasonRewards()
    {
      if (seasonRewards == null) return;
      // Closing stops queued work and invalidates the state with a reopen message; an in-flight
      // reply is ignored once closed.
      seasonRewardsOpen = false; seasonRewardsQueued = false; seasonRewardsFromCache = false;
      seasonRewards.Invalidate(ArenaText.Get("Rewards/Reopen"));
    }

    // The controller remains the Ranking surface's display state holder. It
    // reads the frozen server model, while loading/empty/error live snapshots
    // request data without presenting unrelated fixture placeholders.
    public ArenaServerRankingState ServerRanking { get { return serverRanking; } }

    void InitializeServerRanking(bool enabled, IArenaServerRankingReader reader = null)
    {
      if (!enabled) return;
      // Throws when server ranking is requested outside a hosted prefab. Initialize does not catch
      // it.
      if (!hosted || prefabLayout == null)
        throw new InvalidOperationException("Server ranking requires the hosted Arena prefab.");
      serverRanking = new ArenaServerRankingState();
      serverRankingReader = reader ?? new ArenaFirebaseRankingReader();
    }

    void OpenServerRanking()
    {
      if (serverRanking == null) return;
      // A surviving controller is kept only while the same live identity is
      // present, including during cached-popup reopens.
      if (serverRankingOpen) { ValidateServerRankingIdentity(); return; }
      serverRankingOpen = true;
      serverRanking.Begin(serverRankingReader.CurrentUid);
      serverRankingQueued = true;
      ArenaServerRankingSnapshot prefetched;
      double prefetchedAt;
      // A prefetched snapshot for this uid and generation is shown immediately when the state
      // accepts it.
      if (ArenaEntry.Prefetch.TryGetRanking(serverRanking.Uid, ArenaEntry.CurrentGeneration,
        out prefetched, out prefetchedAt) && serverRanking.Complete(serverRanking.Epoch, serverRanking.Uid, prefetched))
        serverRankingQueued = prefetchedAt >= 30d;
      StartQueuedRankingRequest();
    }

    void StartQueuedRankingRequest()
    {
      if (!serverRankingOpen || serverRankingInFlight || !serverRankingQueued) return;
      // The queued flag is cleared before the identity check, so a failed check does not retry on
      // its own.
      serverRankingQueued = false; if (!ValidateServerRankingIdentity()) return;
      serverRankingInFlight = true;
      long epoch = serverRanking.Epoch;
      string uid = serverRanking.Uid;
      bool completed = false;
      Action<ArenaServerRankingSnapshot, string> finish = (snapshot, message) =>
      {
        if (completed || this == null) return;
        completed = true;
        serverRankingInFlight = false;
        if (!serverRankingOpen || !ValidateServerRankingIdentity()) return;
        // A missing snapshot fails with the reader's message; a rejected one fails only if it
        // belongs to the current epoch.
        if (snapshot == null) serverRanking.Fail(epoch, uid, message ?? ArenaText.Get("Error/RankingRead"));
        else if (!serverRanking.Complete(epoch, uid, snapshot)
          && epoch == serverRanking.Epoch) serverRanking.Fail(epoch, uid, ArenaText.Get("Error/RankingResponse"));
        else ArenaEntry.Prefetch.Store(uid, ArenaEntry.CurrentGeneration, snapshot);
        StartQueuedRankingRequest();
        RenderServerRankingIfVisible();
      };
      try { serverRankingReader.Read(snapshot => finish(snapshot, null), message => finish(null, message)); }
      catch (Exception) { finish(null, ArenaText.Get("Error/RankingRead")); }
    }

    bool ValidateServerRankingIdentity()
    {
      if (serverRanking == null || !serverRankingOpen) return false;
      // Unlike rewards, only the uid is compared here; the generation is not checked.
      if (serverRankingReader.IsDevReady && !string.IsNullOrWhiteSpace(serverRanking.Uid)
        && string.Equals(serverRankingReader.CurrentUid, serverRanking.Uid, StringComparison.Ordinal))
        return true;
      serverRankingQueued = false;
      string message = ArenaText.Get("Error/CheckIdentity");
      // Invalidates and renders only on the first detection, so repeated checks stay quiet.
      if (serverRanking.Status != ArenaServerRankingStatus.Error || serverRanking.Message != message)
      { serverRanking.Invalidate(message); RenderServerRankingIfVisible(); }
      return false;
    }

    void CheckServerRankingIdentity()
    {
      if (serverRanking == null || !serverRankingOpen
        || Time.unscaledTime < nextRankingIdentityCheck) return;
      // Identity is checked at most four times a second of unscaled time.
      nextRankingIdentityCheck = Time.unscaledTime + 0.25f;
      ValidateServerRankingIdentity();
    }

    void RenderServerRankingIfVisible()
    {
      // Only the screens seeded from server ranking data re-render.
      if (session != null && (session.Screen == ArenaDevScreen.Ranking || session.Screen == ArenaDevScreen.Main)) Render();
    }

    void CloseServerRanking()
    {
      if (serverRanking == null) return;
      // Closing stops queued work and invalidates the state; in-flight replies then fail the open
      // check and are ignored.
      serverRankingOpen = false; serverRankingQueued = false;
      serverRanking.Invalidate(ArenaText.Get("Error/ReopenRanking"));
    }

    void OnDisable()
    {
      // Disabling unsubscribes purchases, suspends the session view and closes every async
      // surface. OnEnable resubscribes only purchases, and the other surfaces reopen through Open.
      IAPManager.PurchaseFulfilled -= OnPurchaseFulfilled;
      accountEntryQueued = false;
      session?.SuspendAccountView();
      CloseBattleHistory();
      ownAppearance = null;
      CloseServerRanking();
      CloseSeasonRewards();
    }
  }
}
