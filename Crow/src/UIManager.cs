/*
 * Runs the main-screen HUD as a scene singleton. It keeps one bottom-menu popup open at a time,
 * and it also drives the top-menu and event buttons, alert badges, the chat preview, stage, boss
 * and dungeon progress bars, hot-time and ad timers, and on-screen damage numbers. Start runs
 * Initialize once, which reads state from DataManager, AlertManager and OptionManager, wires the
 * skill list and tabs, and subscribes to StatusManager's battle score. OpenPopup and
 * ClosePopup(MainPopup, bool) share currentPopup and the popup pool, and bottomMenuStrs maps a
 * popup type to the menu index that sets both tab focus and the close-button slide. StageSetting
 * and GuildBossSetting switch the HUD into a battle mode and replace the killDisposable and
 * timeDisposable subscriptions that feed the progress and timer bars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Chart;
using DG.Tweening;
using Spine.Unity;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Crow.Guild;

public class UIManager : Singleton<UIManager>
{
    /// <summary>
    /// Index into bottomMenuStrs of the focused menu tab; -1 means no bottom-menu popup is focused.
    /// It is written only through SetMenuFocus, so the field and menuTab stay in step.
    /// </summary>
    private int currentMenuIdx = -1;
    /// <summary>
    /// Popup type names in bottom-menu order. OpenPopup and SyncMenuFocusWithCurrentPopup look up a
    /// popup's index here by its full type name. That index is used both for menuTab focus and to
    /// pick the entry of menuButtons, so this order must match both serialized lists.
    /// </summary>
    private string[] bottomMenuStrs = new string[]
    {
        "MainPopupGrowth",
        "MainPopupEquipment",
        "MainPopupSkill",
        "MainPopupSummon",
        "MainPopupDungeon",
        "MainPopupShop"
    };

    /// <summary>
    /// Pool of main popups loaded from this resource folder and keyed by type name.
    /// PreLoadFrequentUiAsync warms it, OpenPopup takes from it, and ClosePopup(MainPopup, bool)
    /// returns instances to it.
    /// </summary>
    private readonly ObjectPooler<MainPopup> popupPooler = new ObjectPooler<MainPopup>("Prefabs/MainPopup/");

    /// <summary>
    /// Per-boss placement for the boss portrait, matched on Character.ID by StageSetting and
    /// ShowBossPortrait; a boss with no entry uses defaultBossSpineOffset.
    /// </summary>
    [SerializeField]
    private SpineOffset[] bossSpineOffsets;
    [SerializeField]
    private SpineOffset defaultBossSpineOffset;
    [SerializeField]
    private RenderTexture mainTexture;
    [SerializeField]
    private Text nicknameText;

    [SerializeField]
    private ChartContentsLock[] menuButtons;

    [SerializeField]
    private TabButtonParent menuTab;

    [SerializeField]
    private GameObject mainMenuBack;

    [SerializeField]
    private GameObject mainPopupCloseObj;

    [SerializeField]
    private float[] mainPopupClosePosition;

    [SerializeField]
    private float mainPopupCloseTweenDuration;

    [SerializeField]
    private Ease mainPopupCloseTweenEase;

    /// <summary>
    /// Running slide of mainPopupCloseObj. OpenPopup kills it before starting a new one, so two
    /// tweens never write the same anchored position.
    /// </summary>
    private Tween mainPopupCloseTweener;
    /// <summary>
    /// Set on the first PreLoadFrequentUiAsync call before any loading finishes, so later or
    /// overlapping calls skip the preload entirely.
    /// </summary>
    private bool frequentUiPreloaded;

    /// <summary>
    /// Main popups preloaded with one pooled instance each; the names must equal the popup type
    /// names, because those are the pool keys.
    /// </summary>
    static readonly string[] FREQUENT_MAIN_POPUP_NAMES =
    {
        "MainPopupEquipment",
        "MainPopupDungeon",
        "MainPopupSkill",
        "MainPopupGrowth"
    };

    [SerializeField]
    private Transform popupParent;
    [SerializeField]
    private GameObject popupFadeBg;

    /// <summary>
    /// The single open bottom-menu popup, or null; ClosePopup(MainPopup, bool) clears it when the
    /// popup goes back to the pool.
    /// </summary>
    private MainPopup currentPopup;

    [SerializeField]
    private CostItem goldItem;
    [SerializeField]
    private CostItem gemItem;

    /// <summary>
    /// First positive battle score seen. While it is still zero, UpdateBattleScore keeps
    /// re-initialising the score-change display instead of showing a change.
    /// </summary>
    private double preBattleScore;

    [SerializeField]
    private Text battleScoreText;

    /// <summary>
    /// Subscription to StatusManager.BattleScore made in Initialize and disposed in OnDestroy.
    /// </summary>
    private IDisposable battleScoreDisposable;

    /// <summary>
    /// Guards Initialize, so its subscriptions and event wiring happen only once.
    /// </summary>
    private bool isInit;

    [SerializeField]
    private UnityEngine.UI.Button scoutTopButton;

    /// <summary>
    /// Added at runtime in Start, and only when scoutTopButton is assigned; the scout report
    /// methods do nothing while it is null.
    /// </summary>
    private FirstScout firstScout;

    [SerializeField]
    private Text stageText;

    [SerializeField]
    private Image fadeImage;
    /// <summary>
    /// Current fade tween. FadeOut and FadeIn kill it first, so only one tween drives fadeImage
    /// alpha at a time.
    /// </summary>
    private Tweener fadeTweener;

    [SerializeField]
    private Image lightImage;
    [SerializeField]
    private float fadeDuration = 0.5f;
    [SerializeField]
    private float lightDuration = 0.1f;

    [SerializeField]
    private SkillList skillList;

    [SerializeField]
    private TabButtonParent skillTab;

    [SerializeField]
    private SkeletonGraphic characterSkeleton;
    [SerializeField]
    private string characterWakeupAni;
    [SerializeField]
    private string characterSleepAni;

    [SerializeField]
    private Text playerLevel;

    [SerializeField]
    private Image playerExpBar;
    [SerializeField]
    private Text playerExpText;

    [SerializeField]
    private GameObject dungeonProgressObj;
    [SerializeField]
    private Image dungeonProgressImage;
    [SerializeField]
    private Text dungeonProgressText;
    [SerializeField]
    private Image dungeonTimerImage;
    [SerializeField]
    private Text dungeonTimerText;
    [SerializeField]
    private GameObject dungeonExitObj;

    [SerializeField]
    private GameObject bossObj;
    [SerializeField]
    private Image bossProgressImage;
    [SerializeField]
    private Text bossProgressText;
    [SerializeField]
    private Image bossTimerImage;
    [SerializeField]
    private Text bossTimerText;
    [SerializeField]
    private SkeletonGraphic bossSkeleton;

    /// <summary>
    /// Dungeon kill-count subscription. StageSetting replaces it per stage, and OnDisable and
    /// GuildBossSetting dispose it.
    /// </summary>
    private IDisposable killDisposable;
    /// <summary>
    /// Stage timer subscription, or the guild boss clock. Each battle setup disposes the previous
    /// one before assigning a new one, and OnDisable disposes it too.
    /// </summary>
    private IDisposable timeDisposable;

    [SerializeField]
    private ChartContentsLock newMissionObj;

    /// <summary>
    /// Full length of a guild boss preview battle in seconds, used as the denominator of the boss
    /// timer bar.
    /// </summary>
    const double GuildBossBattleSeconds = 120.0;

    [SerializeField]
    private GameObject autoEnableObj;

    [SerializeField]
    private BuffList buffList;

    [SerializeField]
    private GameObject topMenuGrid;

    /// <summary>
    /// Top-menu buttons always laid out in a row when their lock passes; CheckTopMenu filters them
    /// into activeTopMenuDefaultButtons.
    /// </summary>
    [SerializeField]
    private ChartContentsLock[] topMenuDefaultButtons;
    [SerializeField]
    private ChartContentsLock[] topMenuExpendButtons;
    [SerializeField]
    private RectTransform arenaTopButton;

    /// <summary>
    /// Slot 0 of the top-menu row; each following slot adds topMenuButtonGap once more.
    /// </summary>
    [SerializeField]
    private Vector2 topMenuButtonStartPos;
    [SerializeField]
    private Vector2 topMenuButtonGap;
    /// <summary>
    /// Transparent white passed to EventButton.Show as the starting tint of event buttons.
    /// </summary>
    private Color fadeColor = new Color(1, 1, 1, 0);
    [SerializeField]
    private Color topMenuFadeColor;

    [SerializeField]
    private float topMenuButtonTweenDuration;

    /// <summary>
    /// Top-menu buttons whose lock passed on the last CheckTopMenu call, in inspector order.
    /// ClickMenuOn and ClickMenuOff lay out from these lists, so they only reflect lock state as of
    /// that call.
    /// </summary>
    private List<ChartContentsLock> activeTopMenuDefaultButtons = new List<ChartContentsLock>();
    private List<ChartContentsLock> activeTopMenuExpendButtons = new List<ChartContentsLock>();

    [SerializeField]
    private ChartContentsLock eventOnButton;
    [SerializeField]
    private GameObject eventOffButton;
    [SerializeField]
    private Image eventObjFrame;

    [SerializeField]
    private Color eventFrameDefaultColor;

    /// <summary>
    /// Inspector entry that ties one event HUD button to its event type, icon and badge objects.
    /// Only the None (season), NewAttendance and NewMission types have behaviour here. For every
    /// other type, IsActive returns false and UpdateAlert returns None.
    /// </summary>
    [Serializable]
    public class EventButton
    {
        public ChartContentsLock contentsLock;
        public EventType type;
        public Image image;
        public GameObject alert;
        public GameObject adAlert;
        /// <summary>
        /// Zero means no season event is assigned. UpdateSeasonHud writes this at runtime, and
        /// every season check below treats zero as inactive.
        /// </summary>
        [NonSerialized] public int eventId;  // SeasonHud (type None) 한정—서버 월간 슬롯 id

        public bool IsSeasonEntry { get { return type == EventType.None; } }

        public bool IsActive()
        {
            // Re-evaluates the lock first, so the IsActive calls below read the current unlock
            // state.
            contentsLock.CheckLock();

            switch(type)
            {
                case EventType.None:
                    return eventId != 0 && contentsLock.IsActive();
                case EventType.NewAttendance:
                    return Singleton<DataManager>.Instance.IsNewAttendanceActive() && contentsLock.IsActive();
                case EventType.NewMission:
                    return contentsLock.IsActive() && Singleton<DataManager>.Instance.IsNewMissionActive();
            }

            return false;
        }

        public enum AlertType
        {
            None,
            Red,
            Green,
        }

        /// <summary>
        /// Sets the badge objects for this button and reports which one is showing. The red badge
        /// wins: the green ad badge is checked only for the season entry, and only when red is off,
        /// so both never show together. Example: a season id with no red alert but an ad alert
        /// yields Green; eventId 0 turns both off and yields None.
        /// </summary>
        public AlertType UpdateAlert()
        {
            switch(type)
            {
                case EventType.None:
                    if (alert == null) return AlertType.None;
                    alert.SetActive(eventId != 0 && Singleton<AlertManager>.Instance.IsSeasonEventAlert(eventId));
                    if(alert.activeSelf)
                    {
                        return AlertType.Red;
                    }
                    else if(adAlert != null)
                    {
                        adAlert.SetActive(eventId != 0 && Singleton<AlertManager>.Instance.IsSeasonEventAttendanceAdvertiseAlert(eventId));
                        if(adAlert.activeSelf) return AlertType.Green;
                    }
                    break;
                case EventType.NewAttendance:
                    // This branch uses alert without a null check, so the button needs an alert
                    // object assigned; UpdateNewAttendanceHud checks that before calling
                    // UpdateAlert.
                    alert.SetActive(Singleton<AlertManager>.Instance.IsNewAttendanceAlert());
                    if (alert.activeSelf) return AlertType.Red;
                    break;
                case EventType.NewMission:
                    alert.SetActive(Singleton<AlertManager>.Instance.IsNewMissionAlert());
                    if (alert.activeSelf) return AlertType.Red;
                    break;
            }

            return AlertType.None;
        }

        /// <summary>
        /// Activates the object before delegating to the lock's Show tween, so a button turned off
        /// by EventButtonInit or HideEventHud can animate from startPosition to onPosition.
        /// </summary>
        public void Show(Vector3 startPosition, Vector3 onPosition, Color fadeColor, float duration)
        {
            contentsLock.gameObject.SetActive(true);
            contentsLock.Show(startPosition, onPosition, fadeColor, duration);
        }

        /// <summary>
        /// Also activates the object, since the hide tween needs it active to move from
        /// startPosition to offPosition; whether it ends inactive depends on
        /// ChartContentsLock.Hide.
        /// </summary>
        public void Hide(Vector3 startPosition, Vector3 offPosition, float duration)
        {
            contentsLock.gameObject.SetActive(true);
            contentsLock.Hide(startPosition, offPosition, duration);
        }

        /// <summary>
        /// Only None, NewAttendance and NewMission are handled by the methods above.
        /// GetEventHudButton returns the first button of a type, so each handled type should appear
        /// once in eventButtons.
        /// </summary>
        public enum EventType
        {
            None,                   //로테이션 시즌 이벤트
            // 히든 이벤트
            NewAttendance,          //생애 출석
            NewYear,
            Whiteday,
            NewMission,             //조우 이벤트
            FamilyMonth,            //허니문
            FlowerFestival,
            Summer1,
            Summer2,
            Fall,
            Halloween,
            Christmas,
            Valentine,
            NewSemester,            //새학기
            Wedding,
            Wedding2,
            Balloon,                //시작의 나날
            MartialArts,            //용문객잔 1부
            FallSemester,           //기말고사
            Fairytale,              //전래동화
            Art,                    //박람회
            Fishing,                //낚시
            NewYear2,               //복덕방
            Dumpling,               //만두
            Bread,                  //빵
            MartialArts2,           //용문객잔 2부
            Health,                 //건강
            Health2,                //거인들
        }
    }
    /// <summary>
    /// Frame size with no event buttons fanned out; ClickEventOn grows it by eventButtonGap for
    /// each active event.
    /// </summary>
    [SerializeField]
    private Vector2 eventObjFrameDefaultSize;
    [SerializeField]
    private Vector2 eventButtonGap;
    [SerializeField]
    private EventButton[] eventButtons;
    /// <summary>
    /// Buttons that ClickEventOn fans out and ClickEventOff collapses; their count also sets how
    /// far the frame grows.
    /// </summary>
    private readonly List<EventButton> activeEvents = new List<EventButton>();

    [SerializeField]
    private float eventButtonTweenDuration;
    private int activeEventCount;
    /// <summary>
    /// Event HUD objects that HideEventHud turned off for the guild boss battle, kept so that
    /// CheckEvent turns back on exactly those.
    /// </summary>
    readonly List<GameObject> guildHiddenEventButtons = new List<GameObject>();
    /// <summary>
    /// Format for the season HUD label key. ApplySeasonHudName fills the placeholder with the
    /// event's name and uses SeasonHudNameFallback when the text table has no entry.
    /// </summary>
    const string SeasonHudNameFormat = "Main/Menu/Icon/Name/{0}Event";
    const string SeasonHudNameFallback = "Main/Menu/Icon/Name/Event";

    public MainRewardObj mainRewardObj;

    [SerializeField]
    private GuideMissionItem guideMissionItem;
    [SerializeField]
    private SkillList passiveSkillList;

    [SerializeField]
    private GameObject growthAlert;
    [SerializeField]
    private GameObject equipmentAlert;
    [SerializeField]
    private GameObject skillAlert;
    [SerializeField]
    private GameObject summonAlert;
    [SerializeField]
    private GameObject summonAdvertiseAlert;
    [SerializeField]
    private GameObject dungeonAlert;
    [SerializeField]
    private GameObject shopAlert;
    [SerializeField]
    private GameObject menuAdvertiseAlert;
    [SerializeField]
    private GameObject offlineRewardAlert;
    [SerializeField]
    private GameObject attendanceAlert;
    [SerializeField]
    private GameObject attendanceAdvertiseAlert;
    [SerializeField]
    private GameObject missionAlert;
    [SerializeField]
    private GameObject missionAdvertiseAlert;
    [SerializeField]
    private GameObject passAlert;
    [SerializeField]
    private GameObject passAdvertiseAlert;
    [SerializeField]
    private GameObject stageSelectAlert;
    [SerializeField]
    private GameObject mailAlert;
    [SerializeField]
    private GameObject mailAdvertiseAlert;
    [SerializeField]
    private GameObject eventAlert;
    [SerializeField]
    private GameObject eventAdvertiseAlert;
    [SerializeField]
    private GameObject newAttendanceAlert;
    [SerializeField]
    private GameObject rewardBuffAlert;
    [SerializeField]
    private GameObject rewardBuffAdvertiseAlert;
    [SerializeField]
    private GameObject bossAlert;
    [SerializeField]
    private GameObject autoStageMoveRewardAlert;
    [SerializeField]
    private GameObject autoStageMoveAdvertiseAlert;

    [SerializeField]
    private Text chatText;
    /// <summary>
    /// Sender of the latest user chat message. It is null after a plain system message, and
    /// RenderChatText uses that to pick the format.
    /// </summary>
    string lastChatUid;
    string lastChatNickname;
    string lastChatBody;
    /// <summary>
    /// Held while the effective chat channel is Guild; disposing it releases the guild chat
    /// observation.
    /// </summary>
    IDisposable guildChatPreviewObservation;
    /// <summary>
    /// True between StartChatChannelPreview and StopChatChannelPreview, so the event handlers are
    /// attached and detached only once each.
    /// </summary>
    bool chatChannelPreviewStarted;
    /// <summary>
    /// Plain text shown when no sender is known. It starts empty and is replaced by
    /// UpdateChatText(string).
    /// </summary>
    string lastChatMessage = "";
    /// <summary>
    /// Persisted through OptionManager.HIDE_CHAT. When set, RenderChatText shows the off notice in
    /// place of any message.
    /// </summary>
    private bool isHideChat;
    [SerializeField]
    private GameObject hideChatObj;
    [SerializeField]
    private Animation chatToggleAnimation;
    [SerializeField]
    private Button chatToggleButton;
    /// <summary>
    /// Guide step that must be unlocked before the chat preview appears; checked by
    /// UpdateChatPreviewVisibility.
    /// </summary>
    const int CHAT_PREVIEW_GUIDE_SORT_INDEX = 20;
    const string CHAT_OPEN_ANIMATION = "chat_open";
    const string CHAT_CLOSE_ANIMATION = "chat_close";

    /// <summary>
    /// Inspector switch for the hot-time feature. UpdateHotTime copies it into
    /// DataManager.HotTimeEnabled and does nothing else while it is off.
    /// </summary>
    public bool isEnableHotTime;
    [SerializeField]
    private Image hotTimeIcon;
    [SerializeField]
    private Sprite hotTimeEnable;
    [SerializeField]
    private Sprite hotTimeDisable;
    [SerializeField]
    private Text hotTimeText;
    /// <summary>
    /// End of the current hot-time window in ACManager time. UpdateHotTime sets it and
    /// GetRemainHottime reads it.
    /// </summary>
    private DateTime endTime;
    /// <summary>
    /// Handle of the running hot-time countdown; UpdateHotTime stops it before starting another, so
    /// at most one runs.
    /// </summary>
    private Coroutine hotTimeCoroutine;

    private Camera cam;
    [SerializeField]
    private Transform effectTransform;
    /// <summary>
    /// From this many live damage numbers up, ShowEffect drops normal hits but still shows the
    /// other hit kinds.
    /// </summary>
    private const int MaxNormalDamageNumbers = 40;
    /// <summary>
    /// Hard cap on live damage numbers; ShowEffect drops every hit at or above it.
    /// </summary>
    private const int MaxDamageNumbers = 60;
    /// <summary>
    /// How far outside the screen, as a fraction of the viewport, a hit may land and still get a
    /// number: 0.1 allows viewport coordinates from -0.1 to 1.1.
    /// </summary>
    private const float DamageNumberViewportMargin = 0.1f;

    [SerializeField]
    private StageMissionObj stageMission;
    [SerializeField]
    private Fly fly;
    [SerializeField]
    private Text playerCharacterHP;

    [SerializeField]
    private GameObject autoSurpriseButtonOff;
    [SerializeField]
    private GameObject autoSurpriseButtonOn;
    [SerializeField]
    private Text autoSurpriseButtonText;

    [SerializeField]
    private EquipmentAlert overEquipmentAlert;

    [SerializeField]
    private GameObject normalStageObj;
    [SerializeField]
    private GameObject autoNormalStageobj;
    [SerializeField]
    private GameObject autoEnableStageMoveObj;
    [SerializeField]
    private GameObject dungeonStageObj;

    [SerializeField]
    private TimeEventList timeEventList;

    [SerializeField]
    private GameObject gachaRateUpObj;
    [SerializeField]
    private Image gachaRateUpImage;
    [SerializeField]
    private GachaRateUpSpriteInfo[] gachaRateUpSpriteInfos;

    [SerializeField]
    private GameObject freeAdvertiseObj;
    [SerializeField]
    private Text freeAdvertiseRemainTimeText;
    private Coroutine freeAdvertiseRemainCoroutine;

    protected override void Awake()
    {
        base.Awake();

        UnityEngine.Debug.Log("UIManager.Awake");
        // Gives the damage-number container its own nested Canvas, so Unity rebuilds only that
        // canvas when numbers change and not the whole HUD; this runs before any ShowEffect call.
        IsolateDamageNumberCanvas();

        if(menuTab != null)
        {
            // After any tab click, the focus is recomputed from the open popup, so the highlight
            // follows what is actually shown even when the click does not open a popup.
            menuTab.SetClickEvent((int _) => SyncMenuFocusWithCurrentPopup());
            SyncMenuFocusWithCurrentPopup();
        }
    }

    private void SetMenuFocus(int menuIdx)
    {
        currentMenuIdx = menuIdx;
        if(menuTab != null)
        {
            menuTab.Focus(currentMenuIdx);
        }
    }

    /// <summary>
    /// Matches the open popup's full type name against bottomMenuStrs. No popup, or a type whose
    /// full name is not listed (including one with a namespace prefix), gives -1 and clears the
    /// focus.
    /// </summary>
    private void SyncMenuFocusWithCurrentPopup()
    {
        int syncedMenuIdx = currentPopup == null ? -1 : Array.IndexOf(bottomMenuStrs, currentPopup.GetType().ToString());
        SetMenuFocus(syncedMenuIdx);
    }

    public void UpdateNickname()
    {
        if(Singleton<BackendManager>.HasInstance)
        {
            if(nicknameText != null)
            {
                GuildNickname.BindSelf(nicknameText, Singleton<BackendManager>.Instance.nickName);
            }
        }
    }

    /// <summary>
    /// Coroutine that loads one pooled instance of each frequent popup in sequence under
    /// popupParent, then asks PopupManager, if one exists, to preload its own frequent popups.
    /// </summary>
    public IEnumerator PreLoadFrequentUiAsync()
    {
        if(frequentUiPreloaded) yield break;
        frequentUiPreloaded = true;
        for(int i = 0; i < FREQUENT_MAIN_POPUP_NAMES.Length; i++)
        {
            yield return popupPooler.PreLoadAsync(FREQUENT_MAIN_POPUP_NAMES[i], 1, popupParent);
        }

        if(Singleton<PopupManager>.HasInstance)
        {
            yield return Singleton<PopupManager>.Instance.PreLoadFrequentPopupsAsync();
        }
    }

    /// <summary>
    /// Returns the open popup only when its exact runtime type is T; an instance of a subclass of T
    /// does not match and gives null.
    /// </summary>
    public T GetPopup<T>() where T : MainPopup
    {
        if(currentPopup?.GetType() == typeof(T))
        {
            return currentPopup as T;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the bottom-menu popup of type T, first closing whatever is open. If the open popup is
    /// already a T, it is closed and nothing new opens, so a second click on the same menu closes
    /// it. The optional action runs on the pooled instance before Open, which lets callers such as
    /// ClickGem pick a tab before the popup shows.
    /// </summary>
    public void OpenPopup<T>(UnityAction<T> action = null) where T : MainPopup
    {
        if(currentPopup != null)
        {
            bool isReopenSame = currentPopup.GetType() == typeof(T);

            currentPopup.Close(true);

            if(isReopenSame)
            {
                return;
            }
        }

        // The pool key is the full type name, the same string that bottomMenuStrs holds.
        var popup = popupPooler.Get(typeof(T).ToString(), popupParent) as T;

        // -1 for popups outside the bottom menu; then no tab is focused and the close button
        // slides to x 0.
        int inx = Array.IndexOf(bottomMenuStrs, typeof(T).ToString());

        action?.Invoke(popup);
        popup.Open();
        currentPopup = popup;

        SetMenuFocus(inx);
        popupFadeBg.SetActive(popup.isShowFadeBg);

        mainMenuBack.SetActive(true);

        if (mainPopupCloseObj != null)
        {
            mainPopupCloseObj.SetActive(true);

            // Stays at (0, 0) unless the matching menu button is active, in which case it takes
            // that button's x and keeps the close button's current y. Example: inx 2, with
            // menuButtons[2] active at x 300 and the close button at y 80, gives (300, 80).
            Vector2 to = Vector2.zero;


            for (int i = 0; i < menuButtons.Length; ++i)
            {
                if (menuButtons[i].IsActive() == false)
                {
                    continue;
                }

                if(i == inx)
                {
                    to = new Vector2(menuButtons[i].GetAnchoredPositionX(), (mainPopupCloseObj.transform as RectTransform).anchoredPosition.y);
                }
            }

            // Killing the previous slide keeps a fast second click from leaving two tweens
            // fighting over the anchored position.
            if(mainPopupCloseTweener != null)
            {
                mainPopupCloseTweener.Kill();
            }

            mainPopupCloseTweener = DOTween.To(
                    () => (mainPopupCloseObj.transform as RectTransform).anchoredPosition, 
                    x => (mainPopupCloseObj.transform as RectTransform).anchoredPosition = x, to, 
                    mainPopupCloseTweenDuration).SetEase(mainPopupCloseTweenEase);
        }
    }

    /// <summary>
    /// Same exact-type match as GetPopup.
    /// </summary>
    public T GetCurrentPopup<T>() where T : MainPopup
    {
        if(currentPopup?.GetType() == typeof(T))
        {
            return currentPopup as T;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Refreshes only if the open popup is exactly T, so callers can request a refresh without
    /// checking which menu is open.
    /// </summary>
    public void RefreshPopup<T>() where T : MainPopup
    {
        if(currentPopup != null && currentPopup.GetType() == typeof(T))
        {
            currentPopup.Refresh();
        }
    }

    public void RefreshPopup()
    {
        if(currentPopup != null)
        {
            currentPopup.Refresh();
        }
    }

    /// <summary>
    /// Button handler: asks the popup to close itself, and clears the tab focus even when nothing
    /// was open.
    /// </summary>
    public void ClickClosePopup()
    {
        if(currentPopup != null)
        {
            currentPopup.Close();
        }

        SetMenuFocus(-1);
    }

    /// <summary>
    /// Closes the open popup and reports whether there was one, so the caller can tell whether the
    /// request closed anything.
    /// </summary>
    public bool ClosePopup()
    {
        if(currentPopup != null)
        {
            currentPopup.Close();

            if (mainPopupCloseObj != null)
            {
                mainPopupCloseObj.SetActive(false);
            }

            SetMenuFocus(-1);

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the popup being closed, returns it to the pool and clears currentPopup. isOpen true
    /// means another popup is about to open, so the menu buttons, fade, close button and back panel
    /// are left as they are; false restores the resting HUD.
    /// </summary>
    public void ClosePopup(MainPopup popup, bool isOpen = false)
    {
        popupPooler.Put(popup);
        currentPopup = null;

        SetMenuFocus(-1);

        if (isOpen == false)
        {
            // Re-shows only the menu buttons whose lock passes; locked ones are left as they are.
            for (int i = 0; i < menuButtons.Length; ++i)
            {
                if (menuButtons[i].IsActive() == false)
                {
                    continue;
                }

                menuButtons[i].gameObject.SetActive(true);
            }

            popupFadeBg.SetActive(false);

            if (mainPopupCloseObj != null)
            {
                mainPopupCloseObj.SetActive(false);
            }

            mainMenuBack.SetActive(false);
        }

        // While guide missions are unfinished, closing a menu refreshes the guide item, which also
        // re-checks whether the chat preview is unlocked.
        if(Singleton<DataManager>.Instance.IsCompleteGuideMission() == false)
        {
            UpdateGuideMission();
        }
    }

    public int GetPopupCount()
    {
        if(currentPopup != null)
        {
            return currentPopup.PopupCount();
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Each menu handler opens its popup and reports a Menu_Touch mission step; the last argument
    /// differs per menu and is passed to DataManager unchanged.
    /// </summary>
    public void ClickLevelup()
    {
        OpenPopup<MainPopupGrowth>();
        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 4);
    }
    public void ClickEquipment()
    {
        OpenPopup<MainPopupEquipment>();
        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 5);
    }
    public void ClickSkill()
    {
        UnityEngine.Debug.Log("ClickSkill");
        OpenPopup<MainPopupSkill>();
        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 6);
    }
    /// <summary>
    /// Unlike the other menu handlers, this does not call OpenPopup here; it requests the
    /// probability list from BackendManager and counts the touch.
    /// </summary>
    public void ClickSummon()
    {
        UnityEngine.Debug.Log("ClickSummon");
        Singleton<BackendManager>.Instance.GetProbabilityList();
        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 7);
    }
    public void ClickDungeon()
    {
        UnityEngine.Debug.Log("ClickDungeon");
        OpenPopup<MainPopupDungeon>();
        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 8);
    }
    public void ClickShop()
    {
        UnityEngine.Debug.Log("ClickShop");
        OpenPopup<MainPopupShop>();
    }
    /// <summary>
    /// Logs the menu open to Firebase with an idx tag, then opens the mailbox through PopupManager,
    /// not through the main popup pool.
    /// </summary>
    public void ClickMail()
    {
        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "mail"));
        Singleton<PopupManager>.Instance.Open<PopupMailbox>();
    }
    public void ClickOption()
    {
        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "setting"));
        Singleton<PopupManager>.Instance.Open<PopupOption>();
    }

    /// <summary>
    /// Runs once from Start. DataManager first settles skill refunds, the equipment check and the
    /// daily coin charge. Then alerts and hot time are refreshed, the chat state is restored, and
    /// the currency and skill widgets are filled. It ends by subscribing to the battle score and
    /// starting BackendManager's realtime connection.
    /// </summary>
    private void Initialize()
    {
        if(isInit)
        {
            return;
        }

        isInit = true;

        Singleton<DataManager>.Instance.CheckRefundSkill();
        Singleton<DataManager>.Instance.RequestOverEquipmentCheck();

        User.CoinData coinTable = Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData");
        coinTable.CheckDailyCharge();

        UpdateAlert();

        UpdateHotTime();

        // Restores the saved hide-chat choice and snaps the toggle to its end pose without
        // animating, then renders an empty preview before the channel listeners are attached.
        isHideChat = Singleton<OptionManager>.Instance.Get(OptionManager.Type.HIDE_CHAT);
        hideChatObj.SetActive(isHideChat);
        ApplyChatToggleState(false);
        UpdateChatPreviewVisibility();
        UpdateChatText("");
        StartChatChannelPreview();
        UpdateTimeEventObj();

        goldItem.Set(CostType.Gold);
        gemItem.Set(CostType.Gem);
        skillList.SetEvent((SkillList.Data x) =>
        {
            if (Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Skill, ContentsSubCategory.Main))
            {
                OpenPopup<MainPopupSkill>(a =>
                {
                    a.ClickTab(0);
                });
            }
            else
            {
                Singleton<PopupManager>.Instance.SimpleMessage(Singleton<DataManager>.Instance.GetChartUnlockString(ContentsCategory.Skill, ContentsSubCategory.Main));
            }
        });
        // Skill presets can be switched only in normal battles. In any other battle type a warning
        // shows and ClickSkip puts the tab back on the saved preset, so the tab does not stay on a
        // preset that was not applied.
        skillTab.SetClickEvent((int x) =>
        {
            if (Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
            {
                Singleton<DataManager>.Instance.SetSkillSetNum(BattleManager.Type.Normal, x);
                Singleton<BattleManager>.Instance.UpdatePlayerCharacterSkill();
                UpdateSkillSet();
            }
            else
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Warning/SkillPreset/CanNotChangeInDungeon"));

                int beforeNum = Singleton<DataManager>.Instance.GetSkillSetNum();
                skillTab.ClickSkip(beforeNum);
            }
        });

        UpdateBuffList();

        UpdateNickname();
        Singleton<DataManager>.Instance.UpdatePlayerLevel();

        CheckAutoSurprise();
        UpdateFreeAdvertiseRemainTime();

        Singleton<DataManager>.Instance.CompleteAutoStageMove();
        Singleton<DataManager>.Instance.UpdateGachaRateUpRemainTime();

        // DistinctUntilChanged stops identical score pushes from replaying the score display or
        // the stat refresh.
        battleScoreDisposable = Singleton<StatusManager>.Instance.BattleScore.DistinctUntilChanged().Subscribe(UpdateBattleScore);

        Singleton<BackendManager>.Instance.InitializeRealtime();
    }

    /// <summary>
    /// Example: scores 0, 1500 and 1600 in turn call InitScore(0), InitScore(1500), then
    /// ChangeScore(1600). preBattleScore stays 0 until the first positive score and is not updated
    /// after that.
    /// </summary>
    private void UpdateBattleScore(double battleScore)
    {
        if(battleScoreText != null)
        {
            battleScoreText.text = battleScore.ToCurrencyString(0);
        }

        if(preBattleScore > 0)
        {
            Singleton<PopupManager>.Instance.battleScoreChange.ChangeScore(battleScore);
        }
        else
        {
            Singleton<PopupManager>.Instance.battleScoreChange.InitScore(battleScore);
            preBattleScore = battleScore;
        }

        // Refreshes the player's combat stats from the new score, unless a
        // BattleScoreCombatRefreshScope is suppressing that.
        if(Singleton<BattleManager>.HasInstance && !BattleScoreCombatRefreshScope.IsSuppressed)
        {
            Singleton<BattleManager>.Instance.UpdatePlayerCharacterStat();
        }
    }

    public void ClickDevilTales()
    {
    }

    /// <summary>
    /// Drops the battle score subscription and detaches the chat preview from the guild singletons,
    /// so they stop calling into a destroyed HUD.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        battleScoreDisposable?.Dispose();
        StopChatChannelPreview();
    }

    /// <summary>
    /// Initialize runs before FirstScout is added, and the scout component is created only when the
    /// scout button exists.
    /// </summary>
    public void Start()
    {
        Initialize();

        if (scoutTopButton != null)
        {
            firstScout = gameObject.AddComponent<FirstScout>();
            firstScout.Initialize(characterSkeleton, scoutTopButton);
        }
    }

    public void BindScoutReport(PopupOfflineReward popup)
    {
        if (firstScout != null) firstScout.BindRewardLink(popup);
    }

    public void OpenScoutReport(PopupOfflineReward popup)
    {
        if (firstScout != null) firstScout.OpenReport(popup);
    }

    /// <summary>
    /// The scout HUD may show only while no bottom-menu popup is open.
    /// </summary>
    public bool ScoutHudAvailable
    {
        get { return currentPopup == null; }
    }

    /// <summary>
    /// Rewrites the stage label for the current battle. Normal stages use the localized
    /// Stage_Number format with chapter and index; other types use the dungeon name, a space and
    /// the stage index. It also refreshes the guide mission and skill preset widgets.
    /// </summary>
    public void UpdateText()
    {
        var stageInfo = Singleton<DataManager>.Instance.GetStageData(Singleton<BattleManager>.Instance.type, Singleton<BattleManager>.Instance.currentStage);
        
        if (Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
        {
            stageText.text = string.Format(TextManager.Get("Main/Desc/Stage_Number"), stageInfo.Chapter_Info, stageInfo.Idx);
        }
        else
        {
            var builder = new StringBuilder();
            builder.Append(TextManager.Get(Singleton<DataManager>.Instance.GetDungeonInfo(Singleton<BattleManager>.Instance.type).Dungeon_Name));
            builder.Append(" ");
            builder.Append(stageInfo.Idx.ToString());

            stageText.text = builder.ToString();
        }

        UpdateGuideMission();

        UpdateSkillSet();
    }

    /// <summary>
    /// Stage selection opens only in normal battles, scrolled to the current stage.
    /// </summary>
    public void ClickStageSelect()
    {
        if (Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
        {
            Singleton<PopupManager>.Instance.Open<PopupStageSelect>(x =>
            {
                x.ScrollStageList(Singleton<BattleManager>.Instance.currentStage);
            });
            Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 3);
        }
    }

    /// <summary>
    /// Tweens the full-screen fadeImage to opaque over fadeDuration; the callback runs only if a
    /// BattleManager still exists when the tween ends.
    /// </summary>
    public void FadeOut(UnityAction callback = null)
    {
        fadeTweener?.Kill();

        fadeImage.gameObject.SetActive(true);

        fadeTweener = DOTween.ToAlpha(() => fadeImage.color, x => fadeImage.color = x, 1, fadeDuration).OnComplete(() =>
        {
            fadeTweener = null;

            if(Singleton<BattleManager>.HasInstance && callback != null)
            {
                callback();
            }
        });
    }

    /// <summary>
    /// Tweens the fade to transparent. The image is deactivated and the callback run only if
    /// BattleManager still exists at the end.
    /// </summary>
    public void FadeIn(UnityAction callback = null)
    {
        fadeTweener?.Kill();

        fadeImage.gameObject.SetActive(true);

        fadeTweener = DOTween.ToAlpha(() => fadeImage.color, x => fadeImage.color = x, 0, fadeDuration).OnComplete(() =>
        {
            fadeTweener = null;

            if (Singleton<BattleManager>.HasInstance)
            {
                fadeImage.gameObject.SetActive(false);

                if (callback != null)
                {
                    callback();
                }
            }
        });
    }

    /// <summary>
    /// Flash that tweens alpha from 0 to 1 and back, taking lightDuration each way. It starts only
    /// while CustomSceneManager is in state None, and that state is checked again before the fade
    /// back.
    /// </summary>
    public void Light()
    {
        if (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
        {
            return;
        }

        lightImage.gameObject.SetActive(true);

        var color = lightImage.color;
        lightImage.color = new Color(color.r, color.g, color.b, 0);
        
        DOTween.ToAlpha(() => lightImage.color, x => lightImage.color = x, 1, lightDuration).OnComplete(() =>
        {
            if(Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
            {
                DOTween.ToAlpha(() => lightImage.color, x => lightImage.color = x, 0, lightDuration).OnComplete(() =>
                {
                    if (Singleton<BattleManager>.HasInstance)
                    {
                        lightImage.gameObject.SetActive(false);
                    }
                });
            }
        });
    }

    /// <summary>
    /// ClickSkip moves the tab to the saved preset number, then the skill list is refilled with
    /// that preset's skills.
    /// </summary>
    public void UpdateSkillSet()
    {
        var skillNum = Singleton<DataManager>.Instance.GetSkillSetNum();
        skillTab.ClickSkip(skillNum);
        
        var list = Singleton<DataManager>.Instance.GetCurrentSkillDatas();
        skillList.UpdateList(list);
    }

    /// <summary>
    /// Plays a random animation from all of those in the skeleton data, looped on track 0, then
    /// opens the profile popup.
    /// </summary>
    public void ClickCharacter()
    {
        var animations = characterSkeleton.SkeletonData.Animations.ToArray();
        characterSkeleton.AnimationState.SetAnimation(0, animations[UnityEngine.Random.Range(0, animations.Length)], true);

        Singleton<PopupManager>.Instance.Open<PopupProfile>();
    }

    /// <summary>
    /// Returns early when the wake-up animation is already on track 0, so the looping clip is not
    /// restarted from its first frame.
    /// </summary>
    public void CharacterWakeup()
    {
        if(characterSkeleton.AnimationState.GetCurrent(0).Animation.Name == characterWakeupAni)
        {
            return;
        }

        characterSkeleton.AnimationState.SetAnimation(0, characterWakeupAni, true);
    }

    /// <summary>
    /// Same early return as CharacterWakeup, for the sleep clip.
    /// </summary>
    public void CharacterSleep()
    {
        if (characterSkeleton.AnimationState.GetCurrent(0).Animation.Name == characterSleepAni)
        {
            return;
        }

        characterSkeleton.AnimationState.SetAnimation(0, characterSleepAni, true);
    }

    public void UpdateCharacterSkin()
    {
        characterSkeleton.SetSkin();
    }

    /// <summary>
    /// The fill is currentExp / needExp clamped to 0..1. The bar is full when needExp is zero or
    /// negative, or when the ratio is NaN or infinite. Example: 50 of 200 gives 0.25, and the text
    /// shows the two values joined by a slash.
    /// </summary>
    public void UpdatePlayerLevelExp(int level, double currentExp, double needExp)
    {
        if(playerLevel != null)
        {
            playerLevel.text = level.ToLevelString();
        }

        var fillAmount = needExp > 0 ? (float)(currentExp / needExp) : 1f;
        if(float.IsNaN(fillAmount) || float.IsInfinity(fillAmount)) fillAmount = 1f;
        if(playerExpBar != null) playerExpBar.fillAmount = Mathf.Clamp01(fillAmount);
        if(playerExpText != null)
            playerExpText.text = new StringBuilder().Append(currentExp.ToCurrencyString(0)).Append('/').Append(needExp.ToCurrencyString(0)).ToString();
    }

    /// <summary>
    /// Disposes the battle subscriptions so a disabled HUD stops updating its bars; the battle
    /// score and chat listeners stay until OnDestroy.
    /// </summary>
    private void OnDisable()
    {
        killDisposable?.Dispose();
        timeDisposable?.Dispose();
    }

    /// <summary>
    /// Switches the HUD for a new stage. With a boss, it shows the boss bar, timer and portrait.
    /// Without one, normal stages show the stage mission and dungeons show kill or defence progress
    /// plus a timer. Non-normal types hide the top menu and show the exit button.
    /// </summary>
    public void StageSetting(BattleManager.Type type, StageInfo stageInfo, Character bossCharacter = null, int enemyCount = 0, int totalTime = 0)
    {
        if(bossCharacter != null)
        {
            bossObj.SetActive(true);
            dungeonProgressObj.SetActive(false);

            // Normal boss fight: the label uses the Stage_Number format, the top menu is laid out
            // again, and there is no exit button.
            if (type == BattleManager.Type.Normal)
            {
                stageText.text = string.Format(TextManager.Get("Main/Desc/Stage_Number"), stageInfo.Chapter_Info, stageInfo.Idx); ;
                TopMenuInit();

                newMissionObj.CheckLock();

                dungeonExitObj.SetActive(false);
            }
            else
            {
                // Idle rank stages show only the dungeon name; other dungeons append the stage
                // index.
                if(type == BattleManager.Type.IdleRankStage)
                {
                    stageText.text = TextManager.Get(Singleton<DataManager>.Instance.GetDungeonInfo(type).Dungeon_Name);
                }
                else
                {
                    stageText.text = TextManager.Get(Singleton<DataManager>.Instance.GetDungeonInfo(type).Dungeon_Name) + " " + stageInfo.Idx.ToString();
                }
                
                TopMenuHide();
                EventButtonHide();

                dungeonExitObj.SetActive(true);
            }

            // Idle rank boss: the bar stays full and the text shows the negated current HP, so HP
            // pushed below zero reads as a positive total. Other bosses show current over max; for
            // example, 750 of 1000 fills to 0.75.
            if(type == BattleManager.Type.IdleRankStage)
            {
                bossProgressImage.fillAmount = 1f;
                bossProgressText.text = "0";
                bossCharacter.GetHp().SetCallback((max, current) =>
                {
                    bossProgressImage.fillAmount = 1f;
                    bossProgressText.text = (-current).ToCurrencyString(0);
                });
            }
            else
            {
                bossProgressImage.fillAmount = (float)(bossCharacter.GetHp().currentHP / bossCharacter.GetHp().maxHP);
                bossProgressText.text = bossCharacter.GetHp().currentHP.ToCurrencyString(0) + " / " + bossCharacter.GetHp().maxHP.ToCurrencyString(0);
                bossCharacter.GetHp().SetCallback((max, current) =>
                {
                    bossProgressImage.fillAmount = (float)(current / max);
                    bossProgressText.text = current.ToCurrencyString(0) + " / " + max.ToCurrencyString(0);
                });
            }

            // The previous timer subscription is disposed before the new one. TakeWhile ends the
            // subscription once elapsed time passes totalTime. Example: totalTime 60 and 15
            // elapsed give fill 0.75 and a text of 45 seconds.
            timeDisposable?.Dispose();
            timeDisposable = Singleton<BattleManager>.Instance.currentProgressStageTime.DistinctUntilChanged().TakeWhile(x => x <= totalTime).Subscribe(x =>
            {
                bossTimerImage.fillAmount = (float)(totalTime - x) / (float)totalTime;
                bossTimerText.text = ((int)(totalTime - x)).ToTimeText();
            });

            bossSkeleton.skeletonDataAsset = bossCharacter.GetSkeletonDataAsset();
            bossSkeleton.Initialize(true);

            // Boss-specific offset and scale looked up by character ID, or the default entry when
            // the ID is not listed.
            var offset = bossSpineOffsets.FirstOrDefault(x => x.id == bossCharacter.ID);

            if(offset != null)
            {
                bossSkeleton.transform.localPosition = offset.offset;
                bossSkeleton.transform.localScale = offset.scale;
            }
            else
            {
                bossSkeleton.transform.localPosition = defaultBossSpineOffset.offset;
                bossSkeleton.transform.localScale = defaultBossSpineOffset.scale;
            }

            // Stage missions are hidden during any boss fight.
            stageMission.gameObject.SetActive(false);
        }
        else
        {
            bossObj.SetActive(false);

            if (type == BattleManager.Type.Normal)
            {
                stageMission.gameObject.SetActive(true);

                stageText.text = string.Format(TextManager.Get("Main/Desc/Stage_Number"), stageInfo.Chapter_Info, stageInfo.Idx); ;
                dungeonProgressObj.SetActive(false);
                dungeonExitObj.SetActive(false);
                TopMenuInit();

                newMissionObj.CheckLock();
            }
            else
            {
                stageMission.gameObject.SetActive(false);

                stageText.text = TextManager.Get(Singleton<DataManager>.Instance.GetDungeonInfo(type).Dungeon_Name) + " " + stageInfo.Idx.ToString();
                dungeonProgressObj.SetActive(true);
                dungeonExitObj.SetActive(true);

                // Both dungeon subscriptions are cleared before choosing which progress source to
                // follow.
                killDisposable?.Dispose();
                timeDisposable?.Dispose();

                // Defence stage: progress is the defended object's HP share, and its skin follows
                // it. Below 0.3 it uses object_3, below 0.7 object_2, otherwise object_1. Example:
                // 450 of 1000 is 0.45, shown as 45 percent with object_2.
                if (type == BattleManager.Type.DefenseStage)
                {
                    dungeonProgressImage.fillAmount = 1.0f;
                    dungeonProgressText.text = "100%";

                    Singleton<BattleManager>.Instance.GetDefenseObj().GetHp().InitCallback();
                    Singleton<BattleManager>.Instance.GetDefenseObj().GetHp().SetCallback((max, current) =>
                    {
                        dungeonProgressImage.fillAmount = (float)(current / max);
                        dungeonProgressText.text = (current / max * 100).ToCurrencyString(0) + "%";

                        if((float)(current / max) < 0.3f)
                        {
                            Singleton<BattleManager>.Instance.GetDefenseObj().SetSpineSkin("object_3");
                        }
                        else if ((float)(current / max) < 0.7f)
                        {
                            Singleton<BattleManager>.Instance.GetDefenseObj().SetSpineSkin("object_2");
                        }
                        else
                        {
                            Singleton<BattleManager>.Instance.GetDefenseObj().SetSpineSkin("object_1");
                        }

                        // When HP reaches zero while a battle is running, the battle pauses, the
                        // dungeon result popup opens with a false first argument, and the outcome
                        // is logged with the dungeon table id and stage.
                        if(current <= 0 && Singleton<BattleManager>.Instance.isBattle)
                        {
                            Singleton<BattleManager>.Instance.PauseBattle(true);

                            Singleton<PopupManager>.Instance.Open<PopupDungeonResult>(x =>
                            {
                                x.SetData(false, Singleton<DataManager>.Instance.GetDungeonInfo(type), Singleton<DataManager>.Instance.GetDungeonStageData(type, Singleton<BattleManager>.Instance.currentStage));
                            });

                            Singleton<FirebaseManager>.Instance.Log("log_dg_result", 
                                new FirebaseManager.LogParam("idx", Singleton<DataManager>.Instance.GetDungeonTableId(type).ToString()), 
                                new FirebaseManager.LogParam("stage", Singleton<BattleManager>.Instance.currentStage.ToString()), 
                                new FirebaseManager.LogParam("result", ((int)2).ToString()));
                        }
                    });
                }
                else
                {
                    // Other dungeons count the enemies left: with enemyCount 10 and 3 kills, the
                    // fill is 0.7 and the text is 7 / 10.
                    dungeonProgressImage.fillAmount = 1.0f;
                    dungeonProgressText.text = enemyCount.ToString() + " / " + enemyCount.ToString();

                    killDisposable = Singleton<BattleManager>.Instance.currentProgressKill.DistinctUntilChanged().Subscribe(x =>
                    {
                        dungeonProgressImage.fillAmount = (float)(enemyCount - x) / (float)enemyCount;
                        dungeonProgressText.text = (enemyCount - x).ToString() + " / " + enemyCount.ToString();
                    });
                }

                // Same countdown as the boss timer, drawn on the dungeon timer widgets.
                timeDisposable = Singleton<BattleManager>.Instance.currentProgressStageTime.DistinctUntilChanged().TakeWhile(x => x <= totalTime).Subscribe(x =>
                {
                    dungeonTimerImage.fillAmount = (float)(totalTime - x) / (float)totalTime;
                    dungeonTimerText.text = ((int)(totalTime - x)).ToTimeText();
                });

                TopMenuHide();
                EventButtonHide();
            }
        }

        // Runs on every branch, so the stage-move widgets match the battle type just set.
        UpdateAutoStageMove();
    }

    /// <summary>
    /// Sets the HUD for a guild co-op boss preview. The boss bar and exit are shown, while the
    /// stage mission, dungeon progress, top menu and event HUD are hidden. Progress combines every
    /// boss's HP, and the timer polls BattleManager's preview progress every 0.2 seconds.
    /// </summary>
    public void GuildBossSetting(int stage, IReadOnlyList<CharacterEnemy> bosses)
    {
        killDisposable?.Dispose();
        timeDisposable?.Dispose();
        stageMission.gameObject.SetActive(false);
        dungeonProgressObj.SetActive(false);
        bossObj.SetActive(true);
        dungeonExitObj.SetActive(true);
        stageText.text = GuildLocalization.T("{0}단계 · 협동 보스", stage);
        TopMenuHide();
        HideEventHud();
        UpdateTimeEventObj();

        CharacterEnemy shown = null;
        // One shared callback is given to every boss, so any boss HP change recomputes the
        // combined bar.
        UnityEngine.Events.UnityAction<double, double> onHp = (max, current) => UpdateProgress();
        foreach(CharacterEnemy boss in bosses)
        {
            if(boss != null)
            {
                boss.GetHp().SetCallback(onHp);
            }
        }

        UpdateProgress();
        UpdateRemainingTime();
        IDisposable clock = null;
        // The clock disposes itself once BattleManager is gone or preview mode ends. It is also
        // stored in timeDisposable, so OnDisable or the next stage setup can stop it.
        clock = Observable.Interval(TimeSpan.FromSeconds(0.2))
            .Subscribe(_ =>
            {
                if(!Singleton<BattleManager>.HasInstance || !Singleton<BattleManager>.Instance.IsGuildBossPreviewMode)
                {
                    clock?.Dispose();
                    return;
                }
                UpdateRemainingTime();
            });
        timeDisposable = clock;

        // Sums max HP and non-negative current HP over the non-null bosses, and picks the first
        // boss in list order still above zero as the portrait. Example: two bosses of max 100 at
        // current -5 and 40 give 40 / 200, fill 0.2, and the second boss's portrait. The portrait
        // is rebuilt only when that boss changes, tracked in shown.
        void UpdateProgress()
        {
            double max = 0;
            double current = 0;
            CharacterEnemy next = null;
            foreach(CharacterEnemy boss in bosses)
            {
                if(boss == null) continue;
                max += boss.GetHp().maxHP;
                current += Math.Max(0, boss.GetHp().currentHP);
                if(next == null && boss.GetHp().currentHP > 0) next = boss;
            }

            bossProgressImage.fillAmount = max > 0 ? (float)(current / max) : 0f;
            bossProgressText.text = current.ToCurrencyString(0) + " / " + max.ToCurrencyString(0);
            if(next != null && next != shown)
            {
                shown = next;
                ShowBossPortrait(next);
            }
        }

        // Remaining seconds come from BattleManager, or 0 when there is no progress object.
        // Example: 90.3 seconds left gives a fill of about 0.75 and a text of 91 seconds, because
        // the count is rounded up.
        void UpdateRemainingTime()
        {
            GuildBossPreviewProgress progress = Singleton<BattleManager>.Instance.CurrentGuildBossPreviewProgress;
            double remain = progress != null ? progress.RemainingSeconds : 0;
            bossTimerImage.fillAmount = Mathf.Clamp01((float)(remain / GuildBossBattleSeconds));
            bossTimerText.text = ((int)Math.Ceiling(Math.Max(0, remain))).ToTimeText();
        }
    }

    /// <summary>
    /// Loads the boss's skeleton into the portrait and applies its offset entry, falling back to
    /// defaultBossSpineOffset.
    /// </summary>
    void ShowBossPortrait(Character boss)
    {
        bossSkeleton.skeletonDataAsset = boss.GetSkeletonDataAsset();
        bossSkeleton.Initialize(true);
        SpineOffset offset = bossSpineOffsets.FirstOrDefault(x => x.id == boss.ID);
        bossSkeleton.transform.localPosition = offset != null ? offset.offset : defaultBossSpineOffset.offset;
        bossSkeleton.transform.localScale = offset != null ? offset.scale : defaultBossSpineOffset.scale;
    }

    /// <summary>
    /// Ignored while any PopupManager popup is open. In guild boss preview it asks
    /// GuildBossBattleHUD to abort. In a normal battle, confirming returns to the saved normal
    /// stage index and logs the exit; other battle types open the dungeon exit popup.
    /// </summary>
    public void ClickDungeonExit()
    {
        if(Singleton<PopupManager>.Instance.GetCurrentPopup() != null)
        {
            return;
        }

        if(Singleton<BattleManager>.Instance.IsGuildBossPreviewMode)
        {
            GuildBossBattleHUD.RequestAbort();
            return;
        }

        if(Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
        {
            Singleton<PopupManager>.Instance.Message("exit dungeon?", true, (isConfirm) =>
            {
                if(isConfirm)
                {
                    Singleton<FirebaseManager>.Instance.Log("log_map_boss", 
                        new FirebaseManager.LogParam("idx", Singleton<BattleManager>.Instance.currentStage.ToString()), 
                        new FirebaseManager.LogParam("result", ((int)4).ToString()));
                    Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal));
                }
            });
        }
        else
        {
            Singleton<PopupManager>.Instance.Open<PopupDungeonExit>();
        }
    }

    /// <summary>
    /// Mirrors GameManager.isAuto to the indicator and to the player character.
    /// </summary>
    public void CheckAuto()
    {
        autoEnableObj.SetActive(Singleton<GameManager>.Instance.isAuto);
        Singleton<BattleManager>.Instance.PlayerCharacterAuto(Singleton<GameManager>.Instance.isAuto);
    }

    public void ClickAuto()
    {
        Singleton<GameManager>.Instance.isAuto = !Singleton<GameManager>.Instance.isAuto;
        CheckAuto();
    }

    public void ClickBuff()
    {
        if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.RewardBuff, ContentsSubCategory.Main))
        {
            return;
        }

        Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 2);
        Singleton<PopupManager>.Instance.Open<PopupBuff>();
    }

    /// <summary>
    /// Rebuilds the active button lists from current lock state, then lays out the menu if anything
    /// can show. Outside normal battles the menu is hidden and the lists are left as they were. An
    /// assigned arenaTopButton alone is enough to show the menu.
    /// </summary>
    public void CheckTopMenu()
    {
        if(Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal)
        {
            TopMenuHide();
            return;
        }

        activeTopMenuDefaultButtons.Clear();
        foreach(ChartContentsLock button in topMenuDefaultButtons)
        {
            if(button == null) continue;
            if(button.IsActive())
            {
                activeTopMenuDefaultButtons.Add(button);
            }
        }

        activeTopMenuExpendButtons.Clear();
        foreach(ChartContentsLock button in topMenuExpendButtons)
        {
            if(button == null) continue;
            if(button.IsActive())
            {
                activeTopMenuExpendButtons.Add(button);
            }
        }

        if(activeTopMenuDefaultButtons.Count > 0 || activeTopMenuExpendButtons.Count > 0 || arenaTopButton != null)
        {
            TopMenuInit();
            return;
        }

        TopMenuHide();
    }

    /// <summary>
    /// Places each active default button at topMenuButtonStartPos plus topMenuButtonGap times its
    /// slot among the active ones. Example: start (0, 0), gap (-120, 0) and buttons active, locked,
    /// active put the two active ones at (0, 0) and (-120, 0). Expand buttons stay off until
    /// ClickMenuOn shows them.
    /// </summary>
    private void TopMenuInit()
    {
        if(topMenuGrid != null)
        {
            topMenuGrid.SetActive(true);
        }

        if(arenaTopButton != null)
        {
            arenaTopButton.gameObject.SetActive(true);
        }

        int idx = 0;

        for(int i = 0; i < topMenuDefaultButtons.Length; ++i)
        {
            ChartContentsLock button = topMenuDefaultButtons[i];
            if(button == null) continue;

            if(button.IsActive())
            {
                button.gameObject.SetActive(true);
                button.SetPosition(topMenuButtonStartPos + (topMenuButtonGap * idx));
                ++idx;
            }
            else
            {
                button.gameObject.SetActive(false);
            }
        }

        for(int i = 0; i < topMenuExpendButtons.Length; ++i)
        {
            ChartContentsLock button = topMenuExpendButtons[i];
            if(button == null) continue;

            button.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Turns off the grid, the arena button and every top-menu button; used for each non-normal
    /// battle setup.
    /// </summary>
    private void TopMenuHide()
    {
        if(topMenuGrid != null)
        {
            topMenuGrid.SetActive(false);
        }

        if(arenaTopButton != null)
        {
            arenaTopButton.gameObject.SetActive(false);
        }

        for(int i = 0; i < topMenuDefaultButtons.Length; ++i)
        {
            ChartContentsLock button = topMenuDefaultButtons[i];
            if(button == null) continue;
            button.gameObject.SetActive(false);
        }

        for (int i = 0; i < topMenuExpendButtons.Length; ++i)
        {
            ChartContentsLock button = topMenuExpendButtons[i];
            if(button == null) continue;
            button.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Slides each active expand button out from the end of the row. With default buttons, the i-th
    /// starts at the last default button and ends gap times (i + 1) beyond it. With none, they
    /// start at topMenuButtonStartPos and the first stays there. Example: last default at (-240, 0)
    /// and gap (-120, 0) send expand buttons to (-360, 0) and (-480, 0).
    /// </summary>
    public void ClickMenuOn()
    {
        if(activeTopMenuDefaultButtons.Count > 0)
        {
            Vector2 prevPosition = activeTopMenuDefaultButtons[activeTopMenuDefaultButtons.Count - 1].GetAnchoredPosition();

            for(int i = 0; i < activeTopMenuExpendButtons.Count; ++i)
            {
                Vector2 nextPosition = prevPosition + (topMenuButtonGap * (i + 1));

                activeTopMenuExpendButtons[i].Show(prevPosition, nextPosition, topMenuFadeColor, topMenuButtonTweenDuration);
            }
        }
        else
        {
            Vector2 prevPosition = topMenuButtonStartPos;

            for(int i = 0; i < activeTopMenuExpendButtons.Count; ++i)
            {
                Vector2 nextPosition = prevPosition + (topMenuButtonGap * i);

                activeTopMenuExpendButtons[i].Show(prevPosition, nextPosition, topMenuFadeColor, topMenuButtonTweenDuration);
            }
        }
    }

    /// <summary>
    /// Reverse of ClickMenuOn: each expand button moves from its open slot back onto the anchor it
    /// came from.
    /// </summary>
    public void ClickMenuOff()
    {
        if(activeTopMenuDefaultButtons.Count > 0)
        {
            Vector2 prevPosition = activeTopMenuDefaultButtons[activeTopMenuDefaultButtons.Count - 1].GetAnchoredPosition();

            for (int i = 0; i < activeTopMenuExpendButtons.Count; ++i)
            {
                Vector2 nextPosition = prevPosition + (topMenuButtonGap * (i + 1));

                activeTopMenuExpendButtons[i].Hide(nextPosition, prevPosition, topMenuButtonTweenDuration);
            }
        }
        else
        {
            Vector2 prevPosition = topMenuButtonStartPos;

            for (int i = 0; i < activeTopMenuExpendButtons.Count; ++i)
            {
                Vector2 nextPosition = prevPosition + (topMenuButtonGap * i);

                activeTopMenuExpendButtons[i].Hide(nextPosition, prevPosition, topMenuButtonTweenDuration);
            }
        }
    }

    /// <summary>
    /// Resets the event tray to collapsed. The open button shows only when there are active events,
    /// each event button re-checks its lock and is turned off, and the frame becomes fully
    /// transparent.
    /// </summary>
    private void EventButtonInit()
    {
        if(activeEvents.Count > 0)
        {
            eventOnButton.gameObject.SetActive(true);
            eventOnButton.CheckLock();
        }

        eventOffButton.SetActive(false);

        for (int i = 0; i < eventButtons.Length; ++i)
        {
            eventButtons[i].contentsLock.CheckLock();
            eventButtons[i].contentsLock.gameObject.SetActive(false);
        }

        eventObjFrame.color = new Color(eventFrameDefaultColor.r, eventFrameDefaultColor.g, eventFrameDefaultColor.b, 0);
    }

    private void EventButtonHide()
    {

    }

    /// <summary>
    /// First button of the given type that has a lock component, or null; the HUD updaters return
    /// early on null.
    /// </summary>
    private EventButton GetEventHudButton(EventButton.EventType type)
    {
        if (eventButtons == null) return null;
        for (int i = 0; i < eventButtons.Length; ++i)
        {
            EventButton btn = eventButtons[i];
            if (btn != null && btn.type == type && btn.contentsLock != null) return btn;
        }
        return null;
    }

    /// <summary>
    /// Shows the season button only while DataManager reports a nonzero HUD season event id and no
    /// guild boss battle is running. Icon art and label are reapplied only when the id differs from
    /// the stored one, while the lock and badges are refreshed every time.
    /// </summary>
    public void UpdateSeasonHud()
    {
        EventButton hud = GetEventHudButton(EventButton.EventType.None);
        if (hud == null) return;
        if (IsGuildBossHud)
        {
            hud.contentsLock.gameObject.SetActive(false);
            return;
        }

        // Rebinds the lock to the Event/Main content on each refresh, before it is checked below.
        hud.contentsLock.Rebind(ContentsCategory.Event, ContentsSubCategory.Main);

        int prevId = hud.eventId;
        hud.eventId = Singleton<DataManager>.Instance.GetHudSeasonEventId();

        bool show = hud.eventId != 0;
        GameObject go = hud.contentsLock.gameObject;
        // Calls SetActive only when the state changes.
        if (go.activeSelf != show) go.SetActive(show);

        if (!show)
        {
            if (hud.alert != null) hud.alert.SetActive(false);
            if (hud.adAlert != null) hud.adAlert.SetActive(false);
            return;
        }

        if (prevId != hud.eventId)
        {
            EventArt.TryApply(hud.image, hud.eventId, "hud_icon");

            ApplySeasonHudName(hud, hud.eventId);
        }

        hud.contentsLock.CheckLock();
        hud.UpdateAlert();
    }

    // Main/Menu/Icon/Name/{EventName(id)}Event 키를 적용한다(EventName 미등록이면 Event 유니버셜 키 폴백).
    private void ApplySeasonHudName(EventButton hud, int eventId)
    {
        string key = string.Format(SeasonHudNameFormat, Singleton<DataManager>.Instance.GetEventName(eventId));
        // A lookup that returns the key itself is treated as a missing entry, and the generic
        // label key is used.
        if (TextManager.Get(key) == key)
        {
            key = SeasonHudNameFallback;
        }

        // Includes inactive children, so labels under currently hidden objects also get the new
        // key.
        TextSetter[] setters = hud.contentsLock.GetComponentsInChildren<TextSetter>(true);
        for (int i = 0; i < setters.Length; ++i)
        {
            setters[i].SetKey(key);
        }
    }

    /// <summary>
    /// Same pattern as the season button, for lifetime attendance. The button is visible while
    /// DataManager reports the event active, and its ad badge is always off. The red badge is
    /// refreshed only when an alert object is assigned.
    /// </summary>
    public void UpdateNewAttendanceHud()
    {
        EventButton hud = GetEventHudButton(EventButton.EventType.NewAttendance);
        if (hud == null) return;
        if (IsGuildBossHud)
        {
            hud.contentsLock.gameObject.SetActive(false);
            return;
        }

        hud.contentsLock.Rebind(ContentsCategory.Event, ContentsSubCategory.NewAttendance);

        bool show = Singleton<DataManager>.Instance.IsNewAttendanceActive();
        GameObject go = hud.contentsLock.gameObject;
        if (go.activeSelf != show) go.SetActive(show);

        if (hud.adAlert != null) hud.adAlert.SetActive(false);
        if (!show)
        {
            if (hud.alert != null) hud.alert.SetActive(false);
            return;
        }

        hud.contentsLock.CheckLock();
        if (hud.alert != null) hud.UpdateAlert();
    }

    /// <summary>
    /// True while BattleManager exists and is running a guild boss preview; the event and
    /// time-event HUD methods hide themselves in that case.
    /// </summary>
    private static bool IsGuildBossHud
    {
        get { return Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type == BattleManager.Type.GuildBossPreview; }
    }

    /// <summary>
    /// Turns off each event button that is currently active and records it, so CheckEvent restores
    /// exactly those. Buttons already off are not recorded, so a second call adds no duplicates.
    /// The new-mission object is hidden but not recorded.
    /// </summary>
    void HideEventHud()
    {
        if(eventButtons != null)
        {
            foreach(EventButton button in eventButtons)
            {
                if(button == null || button.contentsLock == null) continue;
                GameObject go = button.contentsLock.gameObject;
                if(go.activeSelf)
                {
                    guildHiddenEventButtons.Add(go);
                    go.SetActive(false);
                }
            }
        }
        if(newMissionObj != null) newMissionObj.gameObject.SetActive(false);
    }

    /// <summary>
    /// Outside a guild boss battle, this turns back on what HideEventHud hid. The new-mission lock
    /// and both HUD updaters then decide final visibility, and may hide some of them again.
    /// </summary>
    public void CheckEvent()
    {
        if(IsGuildBossHud)
        {
            HideEventHud();
            return;
        }
        foreach(GameObject go in guildHiddenEventButtons)
        {
            if(go != null) go.SetActive(true);
        }
        guildHiddenEventButtons.Clear();

        newMissionObj.CheckLock();

        UpdateSeasonHud();
        UpdateNewAttendanceHud();
    }

    /// <summary>
    /// Swaps the open button for the close button and fans each active event out from the close
    /// button. The i-th moves to its x plus gap.x times (i + 1), and its y plus gap.y. The frame
    /// grows by gap times the event count while fading in. Example: gap (100, 0) and 3 events put
    /// the buttons 100, 200 and 300 to the right and make the frame 300 wider.
    /// </summary>
    public void ClickEventOn()
    {
        eventOnButton.gameObject.SetActive(false);
        eventOffButton.SetActive(true);

        for(int i = 0; i < activeEvents.Count; ++i)
        {
            Vector2 prevPosition = eventOffButton.transform.localPosition;
            Vector2 nextPosition = new Vector2((eventOffButton.transform.localPosition.x + (eventButtonGap.x * (i + 1))), (eventOffButton.transform.localPosition.y + eventButtonGap.y));

            activeEvents[i].Show(eventOffButton.transform.localPosition, nextPosition, fadeColor, eventButtonTweenDuration);
        }

        eventObjFrame.color = new Color(eventFrameDefaultColor.r, eventFrameDefaultColor.g, eventFrameDefaultColor.b, 0);
        eventObjFrame.rectTransform.sizeDelta = eventObjFrameDefaultSize;

        DOTween.To(() => eventObjFrame.rectTransform.sizeDelta, x => eventObjFrame.rectTransform.sizeDelta = x, eventObjFrameDefaultSize + (eventButtonGap * activeEvents.Count), eventButtonTweenDuration);
        DOTween.To(() => eventObjFrame.color, x => eventObjFrame.color = x, eventFrameDefaultColor, eventButtonTweenDuration);
    }

    /// <summary>
    /// Reverse of ClickEventOn: the buttons return to the close button's position, and the frame
    /// shrinks to its default size while fading to transparent.
    /// </summary>
    public void ClickEventOff()
    {
        eventOnButton.gameObject.SetActive(true);
        eventOffButton.SetActive(false);

        for (int i = 0; i < activeEvents.Count; ++i)
        {
            Vector2 prevPosition = new Vector2((eventOffButton.transform.localPosition.x + (eventButtonGap.x * (i + 1))), (eventOffButton.transform.localPosition.y + eventButtonGap.y));
            Vector2 nextPosition = eventOffButton.transform.localPosition;
            
            activeEvents[i].Hide(prevPosition, nextPosition, eventButtonTweenDuration);
        }

        eventObjFrame.color = eventFrameDefaultColor;
        eventObjFrame.rectTransform.sizeDelta = eventObjFrameDefaultSize + (eventButtonGap * activeEvents.Count);

        DOTween.To(() => eventObjFrame.rectTransform.sizeDelta, x => eventObjFrame.rectTransform.sizeDelta = x, eventObjFrameDefaultSize, eventButtonTweenDuration);
        DOTween.ToAlpha(() => eventObjFrame.color, x => eventObjFrame.color = x, 0, eventButtonTweenDuration);
    }

    /// <summary>
    /// If the event has ended, this refreshes the button so it hides instead of opening the popup.
    /// </summary>
    public void ClickNewAttendance()
    {
        if(!Singleton<DataManager>.Instance.IsNewAttendanceActive())
        {
            UpdateNewAttendanceHud();
            return;
        }
        Singleton<PopupManager>.Instance.OpenUnique<PopupNewAttendance>();
    }

    /// <summary>
    /// Locked offline rewards make the click do nothing; otherwise it logs the open and shows the
    /// popup.
    /// </summary>
    public void ClickOfflineReward()
    {
        if(!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.OfflineReward, ContentsSubCategory.Main))
        {
            return;
        }

        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "offline"));
        Singleton<PopupManager>.Instance.Open<PopupOfflineReward>();
    }

    public void ClickAttendance()
    {
        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "attendance"));
        Singleton<PopupManager>.Instance.OpenUnique<PopupAttendance>();
    }

    public void ClickMission()
    {
        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "mission"));
        Singleton<PopupManager>.Instance.Open<PopupMission>();
    }

    public void ClickRank()
    {

        if (!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Ranking, ContentsSubCategory.Main))
        {
            return;
        }
        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "ranking"));
        Singleton<PopupManager>.Instance.Open<PopupRank>();
    }
    public void ClickPass()
    {
        Singleton<FirebaseManager>.Instance.Log("log_menu_pop", new FirebaseManager.LogParam("idx", "pass"));
        Singleton<PopupManager>.Instance.Open<PopupPass>();
    }

    public void ClickSleep()
    {
        if(!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Saving_Mode, ContentsSubCategory.Main))
        {
            return;
        }

        Singleton<PopupManager>.Instance.Open<PopupSleepmode>();
    }

    /// <summary>
    /// When reward buffs are locked, shows an empty list and turns both badges off; otherwise it
    /// fills the list from DataManager and recomputes the badges.
    /// </summary>
    public void UpdateBuffList()
    {
        if(buffList == null)
        {
            return;
        }

        if(!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.RewardBuff, ContentsSubCategory.Main))
        {
            buffList.UpdateList(new List<BuffList.Data>());

            if(rewardBuffAlert != null) rewardBuffAlert.SetActive(false);
            if(rewardBuffAdvertiseAlert != null) rewardBuffAdvertiseAlert.SetActive(false);
            return;
        }

        buffList.UpdateList(Singleton<DataManager>.Instance.GetRewardBuffList());
        UpdateAlertRewardBuff();
    }

    /// <summary>
    /// Guide progress can unlock the chat preview, so each guide refresh also re-checks the
    /// preview's visibility.
    /// </summary>
    public void UpdateGuideMission()
    {
        guideMissionItem.UpdateData();
        UpdateChatPreviewVisibility();
    }

    public void UpdateGuideMission(MissionList.Data data)
    {
        guideMissionItem.UpdateData(data);
        UpdateChatPreviewVisibility();
    }

    public void HideGuideMission()
    {
        guideMissionItem.gameObject.SetActive(false);
    }

    public void UpdatePassiveSkill(List<SkillList.Data> datas)
    {
        passiveSkillList.UpdateList(datas);
    }

    /// <summary>
    /// Recomputes every HUD badge from its source; each method below also works alone when only one
    /// source changes.
    /// </summary>
    public void UpdateAlert()
    {
        UpdateAlertGrowth();
        UpdateAlertEquip();
        UpdateAlertSkill();
        UpdateAlertSummon();
        UpdateAlertDungeon();
        UpdateAlertShop();
        UpdateAlertOfflineReward();
        UpdateAlertAttendance();
        UpdateAlertMission();
        UpdateAlertPass();
        UpdateAlertStageSelect();
        UpdateAlertMail();
        UpdateAlertEvent();
        UpdateAlertBoss();
        UpdateAlertRewardBuff();
        UpdateAlertAutoStageMoveReward();
        UpdateAlertMenu();
    }

    public void UpdateAlertGrowth()
    {
        growthAlert.SetActive(Singleton<AlertManager>.Instance.IsGrowthAlert());
    }

    public void UpdateAlertEquip()
    {
        equipmentAlert.SetActive(Singleton<AlertManager>.Instance.IsBagAlert());
    }

    public void UpdateAlertSkill()
    {
        skillAlert.SetActive(Singleton<AlertManager>.Instance.IsSkillAlert());
    }

    /// <summary>
    /// Pattern for paired badges: the ad badge shows only while the main badge is off, so at most
    /// one of the two is visible.
    /// </summary>
    public void UpdateAlertSummon()
    {
        summonAlert.SetActive(Singleton<AlertManager>.Instance.IsSummonAlert());

        summonAdvertiseAlert.SetActive(summonAlert.activeSelf == false && Singleton<AlertManager>.Instance.IsSummonAdvertiseAlert());
    }

    public void UpdateAlertDungeon()
    {
        dungeonAlert.SetActive(Singleton<AlertManager>.Instance.IsDungeonAlert());
    }

    public void UpdateAlertShop()
    {
        shopAlert.SetActive(Singleton<AlertManager>.Instance.IsShopAlert());
    }

    public void UpdateAlertMenu()
    {

    }

    /// <summary>
    /// When launch policy disables stage auto-move, both badges are off. Otherwise, the reward
    /// badge shows when auto-move rewards are waiting. The ad badge shows when there are none and
    /// the player has uses left with no auto-move time running.
    /// </summary>
    public void UpdateAlertAutoStageMoveReward()
    {
        if(!LaunchContentPolicy.IsStageAutoMoveEnabled)
        {
            autoStageMoveRewardAlert.SetActive(false);
            autoStageMoveAdvertiseAlert.SetActive(false);
            return;
        }

        autoStageMoveRewardAlert.SetActive(Singleton<BattleManager>.Instance.GetAutoRewards().Count > 0);
        autoStageMoveAdvertiseAlert.SetActive(autoStageMoveRewardAlert.activeSelf == false
            && Singleton<DataManager>.Instance.RemainAutoStageMoveCount() > 0
            && Singleton<DataManager>.Instance.RemainAutoStageMoveTime() == 0);
    }

    public void UpdateAlertOfflineReward()
    {
        offlineRewardAlert.SetActive(Singleton<AlertManager>.Instance.IsOfflineRewardAlert());
    }

    public void UpdateAlertAttendance()
    {
        attendanceAlert.SetActive(Singleton<AlertManager>.Instance.IsAttendanceRewardAlert());

        attendanceAdvertiseAlert.SetActive(attendanceAlert.activeSelf == false && Singleton<AlertManager>.Instance.IsAttendanceAdvertiseRewardAlert());
    }

    /// <summary>
    /// DataManager computes both mission flags in one call; the ad badge gives way to the reward
    /// badge.
    /// </summary>
    public void UpdateAlertMission()
    {
        bool missionReward, missionAdvertise;
        Singleton<DataManager>.Instance.EvaluateMainMissionAlerts(out missionReward, out missionAdvertise);

        missionAlert.SetActive(missionReward);
        missionAdvertiseAlert.SetActive(missionReward == false && missionAdvertise);
    }

    public void UpdateAlertPass()
    {
        passAlert.SetActive(Singleton<AlertManager>.Instance.IsPassRewardAlert());

        passAdvertiseAlert.SetActive(passAlert.activeSelf == false && (Singleton<AlertManager>.Instance.IsPassAccessAdvertiseAlert() || Singleton<AlertManager>.Instance.IsPassMonsterAdvertiseAlert()));
    }

    public void UpdateAlertStageSelect()
    {
        // The stage select badge shows only during normal battles.
        stageSelectAlert.SetActive(Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal && Singleton<AlertManager>.Instance.IsStageAlert());
    }

    public void UpdateAlertMail()
    {
        mailAlert.SetActive(Singleton<AlertManager>.Instance.IsMainMailAlert());

        mailAdvertiseAlert.SetActive(mailAlert.activeSelf == false && Singleton<AlertManager>.Instance.IsMainMailAdvertiseAlert());
    }

    public void UpdateAlertEvent()
    {
        CheckEvent();
    }

    public void UpdateAlertNewAttendance()
    {
        newAttendanceAlert.SetActive(Singleton<AlertManager>.Instance.IsNewAttendanceAlert());
    }

    public void UpdateAlertRewardBuff()
    {
        bool hasReward = Singleton<AlertManager>.Instance.IsRewardBuffAlert();

        if(rewardBuffAlert != null)
        {
            rewardBuffAlert.SetActive(hasReward);
        }

        if(rewardBuffAdvertiseAlert != null)
        {
            rewardBuffAdvertiseAlert.SetActive(!hasReward && Singleton<AlertManager>.Instance.IsRewardBuffAdvertiseAlert());
        }
    }

    public void UpdateAlertBoss()
    {
        // The boss badge appears only in a normal battle with no boss fight on screen.
        bossAlert.SetActive(Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal && bossObj.activeSelf == false && Singleton<AlertManager>.Instance.IsBossAlert());
    }

    /// <summary>
    /// Scans the normal stage groups in dictionary order. In each group, SingleOrDefault looks for
    /// the boss stage whose battle score requirement the player meets, so a group must hold at most
    /// one such boss or it throws. The first one whose stage is not in ClearedBossStage opens stage
    /// select on it, and the scan stops.
    /// </summary>
    public void ClickBossAlert()
    {
        var dictionary = Singleton<DataManager>.Instance.GetNormalStageDatas();
        var stageTable = Singleton<DataManager>.Instance.GetTable<User.StageData>("StageData");

        foreach(var group in dictionary)
        {
            var bossData = group.Value.SingleOrDefault(x => x.isBoss == true && x.battleScore <= Singleton<StatusManager>.Instance.BattleScore.Value);

            if(bossData != null)
            {
                if(!stageTable.ClearedBossStage.Exists(x => x == bossData.stage))
                {
                    Singleton<PopupManager>.Instance.Open<PopupStageSelect>(x =>
                    {
                        x.ClickStageSelectItem(bossData);
                        x.ScrollStageList(bossData.stage);
                    });

                    break;
                }
            }
        }
    }

    /// <summary>
    /// If chat is disconnected, it reconnects first and opens the chat popup only if the reconnect
    /// left it connected.
    /// </summary>
    public void ClickChat()
    {
        if(Singleton<BackendChatManagerV2>.Instance.IsConnect)
        {
            Singleton<PopupManager>.Instance.Open<PopupChat>();
        }
        else
        {
            Singleton<BackendChatManagerV2>.Instance.ReInitialize(() =>
            {
                if (Singleton<BackendChatManagerV2>.Instance.IsConnect)
                {
                    Singleton<PopupManager>.Instance.Open<PopupChat>();
                }
            });
        }
    }

    /// <summary>
    /// System message overload: stores the text and clears the sender fields, so RenderChatText
    /// shows it as plain text.
    /// </summary>
    public void UpdateChatText(string message)
    {
         lastChatMessage = message;
         lastChatUid = lastChatNickname = lastChatBody = null;
        RenderChatText();
    }

    /// <summary>
    /// User message overload. A null nickname becomes empty, so RenderChatText still treats the
    /// message as coming from a user.
    /// </summary>
    public void UpdateChatText(string uid, string nickname, string message)
    {
        lastChatUid = uid;
        lastChatNickname = nickname ?? string.Empty;
        lastChatBody = message;
        RenderChatText();
    }

    /// <summary>
    /// Chooses one display, checked in this order. Unless chat is hidden, the guild channel shows
    /// the guild preview; next, a known sender shows the coloured nickname and body. Otherwise the
    /// text is the off notice when chat is hidden, or lastChatMessage.
    /// </summary>
    void RenderChatText()
    {
        if(chatText == null)
        {
            return;
        }
        if(!isHideChat && ChatChannelPreference.Effective == ChatChannel.Guild)
        {
            RenderGuildChatText();
            return;
        }
        if(!isHideChat && lastChatNickname != null)
        {
            // Copied to a local, so the formatter closure keeps this body even if a later message
            // replaces lastChatBody.
            string body = lastChatBody;
            GuildNickname.Bind(chatText, lastChatUid, lastChatNickname, name => string.Format("<color=#dcbe9e>{0}</color> {1}", name, body));
            return;
        }

        GuildNickname.Clear(chatText);
        chatText.text = isHideChat ? TextManager.Get("Chat/Main/System/Message/Condition_Off") : lastChatMessage;
    }

    /// <summary>
    /// Subscribes to channel, guild state and guild chat changes, then applies the current channel
    /// at once; the flag keeps the handlers from being added twice.
    /// </summary>
    void StartChatChannelPreview()
    {
        if(chatChannelPreviewStarted) return;
        chatChannelPreviewStarted = true;
        ChatChannelPreference.Changed += OnChatChannelChanged;
        Singleton<GuildManager>.Instance.StateChanged += OnGuildStateForChatPreview;
        Singleton<GuildChatManager>.Instance.Changed += RenderChatText;
        OnChatChannelChanged();
    }

    /// <summary>
    /// Detaches only from guild managers that still exist, then releases the guild chat
    /// observation.
    /// </summary>
    void StopChatChannelPreview()
    {
        if(!chatChannelPreviewStarted) return;
        chatChannelPreviewStarted = false;
        ChatChannelPreference.Changed -= OnChatChannelChanged;
        if(Singleton<GuildManager>.HasInstance) Singleton<GuildManager>.Instance.StateChanged -= OnGuildStateForChatPreview;
        if(Singleton<GuildChatManager>.HasInstance) Singleton<GuildChatManager>.Instance.Changed -= RenderChatText;
        guildChatPreviewObservation?.Dispose();
        guildChatPreviewObservation = null;
    }

    void OnGuildStateForChatPreview(GuildMyState state)
    {
        OnChatChannelChanged();
    }

    /// <summary>
    /// Keeps at most one guild chat observation: it is acquired when the effective channel becomes
    /// Guild and disposed when the channel changes away, then the preview is redrawn.
    /// </summary>
    void OnChatChannelChanged()
    {
        bool guild = ChatChannelPreference.Effective == ChatChannel.Guild;
        if(guild && guildChatPreviewObservation == null && Singleton<GuildChatManager>.HasInstance)
        {
            guildChatPreviewObservation = Singleton<GuildChatManager>.Instance.AcquireObservation();
        }
        else if(!guild && guildChatPreviewObservation != null)
        {
            guildChatPreviewObservation.Dispose();
            guildChatPreviewObservation = null;
        }
        RenderChatText();
    }

    /// <summary>
    /// Uses the manager's latest message when it can bind one. Otherwise it shows a greeting prompt
    /// once guild chat is ready, or a plain guild chat label before that.
    /// </summary>
    void RenderGuildChatText()
    {
        GuildChatManager manager = Singleton<GuildChatManager>.HasInstance ? Singleton<GuildChatManager>.Instance : null;
        if(manager != null && manager.BindLatestPreview(chatText)) return;
        GuildNickname.Clear(chatText);
        chatText.text = manager != null && manager.Ready ? GuildLocalization.T("길드원에게 첫 인사를 건네보세요.") : GuildLocalization.T("길드 채팅");
    }

    /// <summary>
    /// Returns early when visibility already matches the guide unlock state. When the preview first
    /// appears, the toggle is snapped to the end pose for the saved hide setting.
    /// </summary>
    void UpdateChatPreviewVisibility()
    {
        if(chatToggleAnimation == null || !Singleton<DataManager>.HasInstance) return;
        bool show = Singleton<DataManager>.Instance.IsUnlock(ContentsLockType.Guide, CHAT_PREVIEW_GUIDE_SORT_INDEX);
        GameObject chatObj = chatToggleAnimation.gameObject;
        if(chatObj.activeSelf == show) return;
        chatObj.SetActive(show);
        if(show) ApplyChatToggleState(false);
    }

    /// <summary>
    /// Ignored while the toggle animation is playing, so rapid taps cannot flip the state
    /// mid-animation. The new state is saved to OptionManager before redrawing and animating.
    /// </summary>
    public void ClickHideChatToggle()
    {
        if(chatToggleAnimation != null && chatToggleAnimation.isPlaying)
        {
            return;
        }

        isHideChat = !isHideChat;
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.HIDE_CHAT, isHideChat);
        RenderChatText();
        hideChatObj.SetActive(isHideChat);
        ApplyChatToggleState(true);
    }

    /// <summary>
    /// Uses the close clip when chat is hidden and the open clip otherwise. When animating, the
    /// clip plays. When not, the animation stops and the clip is sampled at its last frame, so the
    /// panel jumps to the final pose. The toggle button is re-enabled when the clip is missing,
    /// when Play fails, and on the non-animated path.
    /// </summary>
    private void ApplyChatToggleState(bool animate)
    {
        if(chatToggleAnimation == null)
        {
            return;
        }

        // Stops the component from playing its default clip on its own, which would override the
        // sampled pose.
        chatToggleAnimation.playAutomatically = false;
        string animationName = isHideChat ? CHAT_CLOSE_ANIMATION : CHAT_OPEN_ANIMATION;
        AnimationClip clip = chatToggleAnimation.GetClip(animationName);
        if(clip == null)
        {
            if(chatToggleButton != null)
            {
                chatToggleButton.enabled = true;
            }
            return;
        }

        if(animate)
        {
            if(!chatToggleAnimation.Play(animationName) && chatToggleButton != null)
            {
                chatToggleButton.enabled = true;
            }
        }
        else
        {
            chatToggleAnimation.Stop();
            clip.SampleAnimation(chatToggleAnimation.gameObject, clip.length);
            if(chatToggleButton != null)
            {
                chatToggleButton.enabled = true;
            }
        }
    }

    /// <summary>
    /// Publishes the feature flag, and when enabled stops any running countdown, sets the icon from
    /// DataManager.IsHottime, and shows the time left until the boundary from GetHottimeBoundary.
    /// With no boundary the text is cleared and no countdown starts. PopupHottime is refreshed in
    /// both cases.
    /// </summary>
    public void UpdateHotTime()
    {
        DataManager.HotTimeEnabled = isEnableHotTime;
        if (!isEnableHotTime)
        {
            return;
        }

        if (hotTimeCoroutine != null)
        {
            StopCoroutine(hotTimeCoroutine);
        }

        hotTimeCoroutine = null;

        //핫타임 확인
        var isHotTime = Singleton<DataManager>.Instance.IsHottime();

        hotTimeIcon.sprite = isHotTime ? hotTimeEnable : hotTimeDisable;
        var boundary = Singleton<DataManager>.Instance.GetHottimeBoundary();
        if (boundary == null)
        {
            hotTimeText.text = string.Empty;
            Singleton<PopupManager>.Instance.UpdatePopup<PopupHottime>();
            return;
        }
        endTime = boundary.Value;
        hotTimeText.text = Util.GetTimeHourString(Math.Max(0, GetRemainHottime()));
        hotTimeCoroutine = StartCoroutine(CheckHottime());

        Singleton<PopupManager>.Instance.UpdatePopup<PopupHottime>();
    }

    /// <summary>
    /// Ticks once a second. When the remaining time reaches zero, it clears its handle and calls
    /// UpdateHotTime, which re-reads the hot-time state and starts a countdown to the next boundary
    /// if there is one.
    /// </summary>
    IEnumerator CheckHottime()
    {
        while (true)
        {
            yield return Yielders.Get(1.0f);

            var remainTime = GetRemainHottime();

            //끝
            if (remainTime <= 0)
            {
                break;
            }

            //계속
            hotTimeText.text = Util.GetTimeHourString(remainTime);
        }

        hotTimeCoroutine = null;
        UpdateHotTime();
    }

    /// <summary>
    /// Whole seconds from the ACManager clock to endTime, truncated toward zero and negative once
    /// the window has passed. Example: 90.7 seconds left gives 90.
    /// </summary>
    public int GetRemainHottime()
    {
        return (int)(endTime - Singleton<ACManager>.Instance.dateTime).TotalSeconds;
    }

    public void ClickHotTime()
    {
        Singleton<PopupManager>.Instance.Open<PopupHottime>();
    }

    /// <summary>
    /// Caches the world camera of this object's Canvas on first use.
    /// </summary>
    public Camera GetCamera()
    {
        if (cam == null)
        {
            cam = GetComponent<Canvas>().worldCamera;
        }

        return cam;
    }

    private void IsolateDamageNumberCanvas()
    {
        if(effectTransform == null || effectTransform.GetComponent<Canvas>() != null)
        {
            return;
        }

        effectTransform.gameObject.AddComponent<Canvas>();
    }

    /// <summary>
    /// Spawns a damage number at a world position, within limits. Nothing spawns at
    /// MaxDamageNumbers live numbers, only non-normal hits spawn from MaxNormalDamageNumbers up,
    /// and nothing spawns outside the viewport margin. Example: with 45 live numbers, a normal hit
    /// is dropped and a critical is shown.
    /// </summary>
    public void ShowEffect(string path, Vector3 pos, CharacterAttack.CRITICAL cri, double damage)
    {
        int activeDamageEffectCount = EffectDamageNum.ActiveCount;
        if(activeDamageEffectCount >= MaxDamageNumbers)
        {
            return;
        }

        if(activeDamageEffectCount >= MaxNormalDamageNumbers && cri == CharacterAttack.CRITICAL.Normal)
        {
            return;
        }

        Vector2 viewportPosition = Singleton<BattleManager>.Instance.GetMainCam().WorldToViewportPoint(pos);
        if(viewportPosition.x < -DamageNumberViewportMargin || viewportPosition.x > 1f + DamageNumberViewportMargin
            || viewportPosition.y < -DamageNumberViewportMargin || viewportPosition.y > 1f + DamageNumberViewportMargin)
        {
            return;
        }

        // Converts the viewport point to a position centred on the parent canvas rect: viewport
        // (0.75, 0.5) on a 1080 by 1920 canvas gives (270, 0).
        Vector2 canvasSize = ((RectTransform)effectTransform.parent).rect.size;
        var eff = Singleton<EffectManager>.Instance.GetEffect(path) as EffectDamageNum;
        eff.SetDamage(cri, damage, effectTransform, Vector3.one, new Vector2((viewportPosition.x - 0.5f) * canvasSize.x, (viewportPosition.y - 0.5f) * canvasSize.y));
    }

    /// <summary>
    /// Re-reads the season event id at click time. If it has become 0, it refreshes the HUD so the
    /// button hides instead of opening the popup.
    /// </summary>
    public void ClickSeasonEvent()
    {
        int eventId = Singleton<DataManager>.Instance.GetHudSeasonEventId();
        if(eventId == 0)
        {
            UpdateSeasonHud();
            return;
        }

        Singleton<PopupManager>.Instance.Open<PopupEvent>(x => x.SetEventId(eventId));
    }

    public void ClickSeasonEvent(int id)
    {
        Singleton<PopupManager>.Instance.Open<PopupEvent>(x => x.SetEventId(id));
    }

    /// <summary>
    /// Opens the new-mission popup only when the event content and its parent are unlocked and the
    /// event is active.
    /// </summary>
    public void ClickNewMission()
    {
        if(!Singleton<DataManager>.Instance.IsContentsUnlockedWithParent(ContentsCategory.Event, ContentsSubCategory.NewMission))
        {
            return;
        }

        if(!Singleton<DataManager>.Instance.IsNewMissionActive())
        {
            return;
        }

        Singleton<PopupManager>.Instance.OpenUnique<PopupNewMission>();
    }

    public void UpdateStageMission(bool refreshRewardItems = true)
    {
        stageMission.UpdateProgress(refreshRewardItems);
    }

    /// <summary>
    /// Shows the stage mission box and, while guide missions are unfinished, refreshes the guide
    /// item.
    /// </summary>
    public void OpenStageMissionBox()
    {
        Debug.Log(string.Format("OpenStageMissionBox   {0}", Singleton<DataManager>.Instance.IsCompleteGuideMission()));
        stageMission.ShowBox(true);

        if (Singleton<DataManager>.Instance.IsCompleteGuideMission() == false)
        {
            UpdateGuideMission();
        }
    }

    /// <summary>
    /// Ignored when there is no fly object, no box info, or when surprise boxes are locked.
    /// </summary>
    public void StartFly(SurpriseBoxInfo[] info)
    {
        if(fly == null || info == null || info.Length == 0)
        {
            return;
        }

        if(!Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.SurpriseBox, ContentsSubCategory.Main))
        {
            return;
        }

        fly.StartFly(info);
    }

    public void UpdatePlayerCharacterHP(double current, double max)
    {
        if(playerCharacterHP != null)
        {
            playerCharacterHP.text = new StringBuilder().Append(current.ToCurrencyString(0)).Append(" / ").Append(max.ToCurrencyString(0)).ToString();
        }
    }

    /// <summary>
    /// The auto surprise-box toggle exists only for players who removed ads. The on or off object
    /// follows the saved auto setting, and the label shows the used count and the daily limit of
    /// the gold-priced surprise box row in parentheses. Without ad removal, all three objects are
    /// hidden.
    /// </summary>
    public void CheckAutoSurprise()
    {
        if(Singleton<DataManager>.Instance.IsRemoveAdvertise())
        {
            var periodTable = Singleton<DataManager>.Instance.GetTable<User.PeriodData>("PeriodicData");

            if(periodTable.IsAutoSurpriseBox)
            {
                autoSurpriseButtonOn.SetActive(true);
                autoSurpriseButtonOff.SetActive(false);
            }
            else
            {
                autoSurpriseButtonOn.SetActive(false);
                autoSurpriseButtonOff.SetActive(true);
            }

            var builder = new StringBuilder();

            var missionData = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");
            // SingleOrDefault requires at most one gold-priced row in the SurpriseBox chart; more
            // than one throws.
            var box = Singleton<DataManager>.Instance.GetChart<SurpriseBoxTable>("SurpriseBox").rows.SingleOrDefault(x => x.Product_Type == CostType.Gold);
            builder.AppendFormat("({0} / {1})", missionData.GetSurpriseBoxCount(box.SurpriseBoxTable_Id), box.Daily_Limit_Count);
            autoSurpriseButtonText.gameObject.SetActive(true);
            autoSurpriseButtonText.text = builder.ToString();
        }
        else
        {
            autoSurpriseButtonOn.SetActive(false);
            autoSurpriseButtonOff.SetActive(false);
            autoSurpriseButtonText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// With auto enabled, this opens the box check popup; otherwise it opens the package popup for
    /// the shop row whose ShopTable_ID is 1900.
    /// </summary>
    public void ClikSurpriseBox()
    {
        if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.SurpriseBox, ContentsSubCategory.Main))
        {
            return;
        }

        if(Singleton<DataManager>.Instance.GetTable<User.PeriodData>("PeriodicData").IsAutoSurpriseBox)
        {
            Singleton<PopupManager>.Instance.Open<PopupBoxCheck>();
        }
        else
        {
            ShopTable shopTable = Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop");
            Singleton<PopupManager>.Instance.Open<PopupPackageOpen>(x => x.SetData(shopTable.rows.SingleOrDefault(a => a.ShopTable_ID == 1900)));
        }
    }

    public void OverEquipmentAlert(EquipmentList.Data equipmentData, double overScore)
    {
        if(overEquipmentAlert == null)
        {
            return;
        }

        overEquipmentAlert.gameObject.SetActive(true);
        overEquipmentAlert.SetData(equipmentData, overScore);
    }

    public void HideEquipmentAlert()
    {
        if(overEquipmentAlert == null)
        {
            return;
        }

        overEquipmentAlert.gameObject.SetActive(false);
    }

    /// <summary>
    /// With no auto-move time left, this opens PopupAutoStageMove; with time left, the click
    /// toggles auto-move and its indicator.
    /// </summary>
    public void ClickAutoStageMove()
    {
        if(!LaunchContentPolicy.IsStageAutoMoveEnabled)
        {
            return;
        }

        if(Singleton<DataManager>.Instance.RemainAutoStageMoveTime() == 0)
        {
            Singleton<PopupManager>.Instance.Open<PopupAutoStageMove>();
        }
        else
        {
            Singleton<GameManager>.Instance.isAutoStageMove = !Singleton<GameManager>.Instance.isAutoStageMove;
            autoEnableStageMoveObj.SetActive(Singleton<GameManager>.Instance.isAutoStageMove);
        }
    }

    public void ClickAutoStageMoveReward()
    {
        if(!LaunchContentPolicy.IsStageAutoMoveEnabled)
        {
            return;
        }

        Singleton<PopupManager>.Instance.Open<PopupAutoStageMove>();
    }

    /// <summary>
    /// Picks which stage widgets show. With the policy off, the normal-stage widgets are off and
    /// the dungeon one shows only outside normal battles. When unlocked, normal battles show the
    /// normal and auto widgets, with the enable mark following isAutoStageMove, and other battles
    /// show the dungeon widget. When locked, only the dungeon widget shows.
    /// </summary>
    public void UpdateAutoStageMove()
    {
        if(!LaunchContentPolicy.IsStageAutoMoveEnabled)
        {
            normalStageObj.SetActive(false);
            autoNormalStageobj.SetActive(false);
            autoEnableStageMoveObj.SetActive(false);
            dungeonStageObj.SetActive(Singleton<BattleManager>.Instance.type != BattleManager.Type.Normal);
            return;
        }

        if(Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Stage, ContentsSubCategory.StageMoveAuto))
        {
            if(Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
            {
                normalStageObj.SetActive(true);
                autoNormalStageobj.SetActive(true);
                autoEnableStageMoveObj.SetActive(Singleton<GameManager>.Instance.isAutoStageMove);
                dungeonStageObj.SetActive(false);
            }
            else
            {
                normalStageObj.SetActive(false);
                dungeonStageObj.SetActive(true);
                autoNormalStageobj.SetActive(false);
            }
        }
        else
        {
            normalStageObj.SetActive(false);
            dungeonStageObj.SetActive(true);
            autoNormalStageobj.SetActive(false);
        }
    }
    
    /// <summary>
    /// Hidden during guild boss battles. Otherwise it collects the shop rows that have an event
    /// duration and time left for this player, and shows the list only when it is not empty.
    /// </summary>
    public void UpdateTimeEventObj()
    {
        if(IsGuildBossHud)
        {
            timeEventList.gameObject.SetActive(false);
            return;
        }
        List<ShopInfo> timeEvents = new List<ShopInfo>();

        // Stores the ACManager time the first time this runs, and leaves it unchanged after that,
        // since the key then exists.
        if(!PlayerPrefs.HasKey("DEVIL_SHOW_START_DATE"))
        {
            PlayerPrefs.SetString("DEVIL_SHOW_START_DATE", Singleton<ACManager>.Instance.dateTime.ToAll());
        }

        timeEvents.AddRange(Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop").rows.Where(x => x.Event_Time > 0 && Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(x) > 0));

        if(timeEvents != null && timeEvents.Count > 0)
        {
            timeEventList.gameObject.SetActive(true);
            timeEventList.UpdateList(timeEvents);
        }
        else
        {
            timeEventList.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// None hides the badge. Other types show the sprite and scale from their inspector entry, and
    /// SetNativeSize then resizes the image to the new sprite. Each type needs exactly one entry in
    /// gachaRateUpSpriteInfos.
    /// </summary>
    public void UpdateGachaRateUp(GachaType gachaType)
    {
        if(gachaType == GachaType.None)
        {
            gachaRateUpObj.SetActive(false);
            return;
        }

        GachaRateUpSpriteInfo info = gachaRateUpSpriteInfos.SingleOrDefault(x => x.gachaType == gachaType);
        gachaRateUpObj.SetActive(true);
        gachaRateUpImage.sprite = info.sprite;
        gachaRateUpImage.transform.localScale = info.spriteScale;
        gachaRateUpImage.SetNativeSize();
    }

    /// <summary>
    /// A negative remaining time shows the badge with no timer. A positive one starts a per-second
    /// countdown, replacing any that is running. Zero hides the badge.
    /// </summary>
    public void UpdateFreeAdvertiseRemainTime()
    {
        int remain = Singleton<DataManager>.Instance.GetTable<User.PeriodData>("PeriodicData").GetFreeAdvertiseRemainTime();

        if(remain < 0)
        {
            freeAdvertiseObj.SetActive(true);
            freeAdvertiseRemainTimeText.text = string.Empty;
        }
        else if(remain > 0)
        {
            freeAdvertiseObj.SetActive(true);
            freeAdvertiseRemainTimeText.text = Util.GetTimeString(remain);

            if(freeAdvertiseRemainCoroutine != null)
            {
                StopCoroutine(freeAdvertiseRemainCoroutine);
            }

            freeAdvertiseRemainCoroutine = StartCoroutine(CheckFreeAdvertiseTime(remain));
        }
        else
        {
            freeAdvertiseObj.SetActive(false);
        }
    }

    /// <summary>
    /// Counts down locally instead of re-reading the table: remain 3 shows 2, 1 and 0 over three
    /// seconds. It then hides the badge, queries the time again and refreshes the auto surprise
    /// toggle.
    /// </summary>
    IEnumerator CheckFreeAdvertiseTime(int remain)
    {
        while(remain > 0)
        {
            yield return Yielders.Get(1.0f);

            remain--;
            freeAdvertiseRemainTimeText.text = Util.GetTimeString(remain);
        }

        freeAdvertiseObj.SetActive(false);
        UpdateFreeAdvertiseRemainTime();
        CheckAutoSurprise();
    }

    /// <summary>
    /// Gem and gold both open the shop on tab 3; the action selects the tab before the popup opens.
    /// </summary>
    public void ClickGem()
    {
        OpenPopup<MainPopupShop>(popup => popup.ClickTab(3));
    }

    public void ClickGold()
    {
        OpenPopup<MainPopupShop>(popup => popup.ClickTab(3));
    }

    public void ClickCurrency()
    {
        Singleton<PopupManager>.Instance.Open<PopupCurrency>();
    }

    /// <summary>
    /// Inspector placement for one boss portrait; id is compared with Character.ID.
    /// </summary>
    [Serializable]
    class SpineOffset
    {
        public int id;
        public Vector2 offset;
        public Vector2 scale;
    }

    /// <summary>
    /// Inspector sprite and scale for one gacha rate-up type, looked up by UpdateGachaRateUp.
    /// </summary>
    [Serializable]
    class GachaRateUpSpriteInfo
    {
        public GachaType gachaType;
        public Sprite sprite;
        public Vector3 spriteScale;
    }
}
