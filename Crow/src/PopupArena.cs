/*
 * Arena popup that shows either the arena view or an explanation panel. RefreshContent decides
 * availability from the arena environment, entry policy, service availability and season gate. It
 * toggles the two panels, sets the reason text and creates the ArenaDevView on first availability.
 * LateUpdate polls those inputs every 0.25 s and refreshes when any has changed. It also updates
 * the season countdown every second, asks the view to refresh season state every 30 s, and
 * rescales the view to fit. Close first lets the view navigate back within itself.
 */
using System;
using System.Runtime.CompilerServices;
using Crow.Arena;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>투기장 메뉴 팝업. 입장 가능 여부·시즌 상태에 따라 투기장 뷰 또는 안내 문구를 보여준다.</summary>
public sealed class PopupArena : Popup
{
    [SerializeField]
    private RectTransform viewHost;

    [SerializeField]
    private GameObject unavailablePanel;

    [SerializeField]
    private Text unavailableText;

    [SerializeField]
    private TextAsset fixedCandidates;

    [SerializeField]
    private Font uiFont;

    [SerializeField]
    private Sprite rankingBackground;

    [SerializeField]
    private Sprite starpaw;

    [SerializeField]
    private Spine.Unity.SkeletonDataAsset character;

    [SerializeField]
    private Material characterMaterial;

    private ArenaDevView view;
    private ArenaEnvironmentStatus lastEnvironment;
    private float nextEnvironmentRefresh;
    /// <summary>
    /// The season counts as gated before it starts or once its close is confirmed.
    /// </summary>
    private static bool SeasonGated => ArenaSeasonClock.IsBeforeStart || ArenaSeasonClock.IsClosedConfirmed;

    private float nextSeasonStatusTick;
    private float nextSeasonStateRefresh;
    private const float SeasonStateRefreshSeconds = 30f;
    private bool seasonGated;
    private bool serviceOpen;

    private void OnEnable()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Each enable in play mode starts with the explanation shown and the view hidden until
        // RefreshContent decides.
        if (viewHost != null)
        {
            viewHost.gameObject.SetActive(false);
        }

        if (unavailablePanel != null)
        {
            unavailablePanel.SetActive(true);
        }
    }

    public override void Open()
    {
        Open(null);
    }

    public override void Open(UnityEngine.Events.UnityAction closeCallback)
    {
        base.Open(closeCallback);
        // preserveSession keeps RefreshContent from opening the view; it is then opened fresh only
        // if visible and ArenaSceneFlow cannot restore a session.
        RefreshContent(preserveSession: true);
        if (view != null && view.gameObject.activeSelf && !ArenaSceneFlow.TryRestore(view))
        {
            view.Open();
        }
    }

    public override void UpdatePopup()
    {
        RefreshContent(preserveSession: false);
    }

    private void RefreshContent(bool preserveSession = false)
    {
        lastEnvironment = ArenaEnvironment.Current;
        seasonGated = SeasonGated;
        bool entryOpen = ArenaEntryPolicy.CanEnter(lastEnvironment);
        serviceOpen = ArenaServiceAvailability.IsAvailable;
        bool available = false;
        // Outside play mode the view needs fixedCandidates; in play mode it uses server ranking
        // instead.
        available = entryOpen && lastEnvironment == ArenaEnvironmentStatus.Ready
            && (Application.isPlaying || fixedCandidates != null);
        available = available && serviceOpen && !seasonGated;
        bool wasActive = viewHost.gameObject.activeSelf;

        unavailablePanel.SetActive(!available);
        viewHost.gameObject.SetActive(available);
        // Reason priority: environment not ready, entry locked behind the guide mission text,
        // service disabled, season countdown, then the missing fixture text.
        unavailableText.text = lastEnvironment != ArenaEnvironmentStatus.Ready
            ? ArenaEnvironment.GetUnavailableMessage(lastEnvironment)
            : !entryOpen ? string.Format(TextManager.Get("Popup/Notice/Menu/Unlcok/Desc/GuideMission"), 56)
            : !serviceOpen ? ArenaEnvironment.GetUnavailableMessage(ArenaEnvironmentStatus.BuildDisabled)
            : seasonGated ? SeasonStatus()
            : ArenaText.Get("Entry/MissingFixture");
        // Both season timers restart from this refresh.
        nextSeasonStatusTick = Time.unscaledTime + 1f;
        nextSeasonStateRefresh = Time.unscaledTime + SeasonStateRefreshSeconds;
        // The view is added to viewHost once and reused; its onClose routes to this popup's Close.
        if (available && view == null)
        {
            view = viewHost.gameObject.AddComponent<ArenaDevView>();
            view.Initialize(fixedCandidates != null ? fixedCandidates.text : null, uiFont,
                rankingBackground, starpaw, character, characterMaterial, onClose: Close,
                useServerRanking: Application.isPlaying,
                sourceCaption: ArenaText.Get("Entry/Preview"));
            if (!preserveSession)
            {
                view.Open();
            }
        }
        else if (available && !wasActive && !preserveSession)
        {
            view.Open();
        }

        FitView();
    }

    private void LateUpdate()
    {
        if (Time.unscaledTime >= nextEnvironmentRefresh)
        {
            nextEnvironmentRefresh = Time.unscaledTime + 0.25f;
            // Compares against values cached at the last refresh, so RefreshContent runs only on
            // change.
            if (ArenaEnvironment.Current != lastEnvironment || SeasonGated != seasonGated
                || ArenaServiceAvailability.IsAvailable != serviceOpen)
            {
                RefreshContent(false);
            }
        }

        TickSeasonStatus();
        FitView();
    }

    private void TickSeasonStatus()
    {
        // The countdown runs only while the season gate is what hides the view.
        if (!seasonGated || !unavailablePanel.activeSelf)
        {
            return;
        }

        if (Time.unscaledTime >= nextSeasonStatusTick)
        {
            nextSeasonStatusTick = Time.unscaledTime + 1f;
            unavailableText.text = SeasonStatus();
        }

        if (Time.unscaledTime < nextSeasonStateRefresh)
        {
            return;
        }

        nextSeasonStateRefresh = Time.unscaledTime + SeasonStateRefreshSeconds;
        if (view != null)
        {
            view.RefreshSeasonState();
        }
    }

    private static string SeasonStatus()
    {
        if (ArenaSeasonClock.IsBeforeStart)
        {
            var untilStart = ArenaSeasonClock.RemainingToStart;
            return untilStart <= TimeSpan.Zero ? ArenaText.Get("Season/BeforeStartSoon")
                : ArenaText.Get("Season/BeforeStartIn", ArenaSeasonClock.Format(untilStart));
        }

        if (!ArenaSeasonClock.HasNextSeasonStart)
        {
            return ArenaText.Get("Season/ClosedNextUnknown");
        }

        var remaining = ArenaSeasonClock.RemainingToNextSeason;
        return remaining <= TimeSpan.Zero ? ArenaText.Get("Season/ClosedNextSoon")
            : ArenaText.Get("Season/ClosedNextIn", ArenaSeasonClock.Format(remaining));
    }

    private void FitView()
    {
        if (viewHost == null) return;
        var rect = ((RectTransform)transform).rect;
        // Example: a 540×960 rect gives min(0.5, 0.5) = 0.5; the floor of 0.01 keeps a zero-size
        // rect from collapsing the view.
        float scale = Mathf.Min(rect.width / 1080f,
            rect.height / 1920f);
        viewHost.localScale = Vector3.one * Mathf.Max(0.01f, scale);
    }

    public override void Close()
    {
        // Back first returns within the view, and the popup closes only when the view has nowhere
        // left to go back.
        if (view != null && view.gameObject.activeInHierarchy && view.TryNavigateBack())
        {
            // 뷰 내부에서 이전 화면으로 되돌렸으면 팝업은 닫지 않는다.
            return;
        }

        base.Close();
    }

    /// <summary>전투 씬 진입 직전 호출. 투기장 뷰의 씬 세션을 분리하고 팝업을 닫힘 처리한다.</summary>
    public void SuspendForBattleScene()
    {
        if (view != null)
        {
            view.DetachSceneSession();
        }

        // Reports closure to PopupManager directly, so no close callback runs, the content lock
        // update is skipped and the view's back navigation is bypassed.
        PopupManager.Instance.CloseComplete(this);
    }

    public void ClickTooltip()
    {
        PopupManager.Instance.Open<PopupTip>((popup) =>
        {
            popup.SetData(TextManager.Get("Popup/Tooltip/Arena/Title"), TextManager.Get("Popup/Tooltip/Arena/Desc"));
        });
    }
}
