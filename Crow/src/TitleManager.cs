/*
 * Runs the title-screen boot. Start plays the title film while the runtime config loads, and only
 * then starts the backend. The progress gauge and status text are updated from outside through the
 * progress methods. Entering the main scene waits for three things: the intro, player data, and a
 * guild initial-state load tied to the current account and storage generation. Guild loading is
 * tracked by an attempt counter, so outdated coroutines and callbacks quit on their own. Actions
 * queued through CompleteLoadPlayerData run once guild state is confirmed. The static policy class
 * builds a hashed per-user key and decides whether a country write can be skipped within a reuse
 * window.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Spine.Unity;
using Spine;

public class TitleManager : Singleton<TitleManager>
{
    /// <summary>
    /// stateText, gaugeObj, gaugeBar, percentText and versionText are used without null checks, so
    /// they must be assigned. loginButtonObj, goMainObj, titleSkeleton and introObj are checked
    /// before use.
    /// </summary>
    [SerializeField]
    private Text stateText;
    [SerializeField]
    private GameObject loginButtonObj;
    [SerializeField]
    private GameObject goMainObj;

    [SerializeField]
    private GameObject gaugeObj;
    [SerializeField]
    private Image gaugeBar;
    [SerializeField]
    private Text percentText;

    [SerializeField]
    private Text versionText;
    [SerializeField]
    private SkeletonGraphic character;

    [SerializeField]
    private SkeletonGraphic titleSkeleton;
    [SpineAnimation]
    public string titleInitAni;
    [SpineAnimation]
    public string titleLoopAni;

    bool isLoadingAppRuntimeConfig = false;
    bool playerDataLoading = false; // Load player data from the backend.
    /// <summary>
    /// The guild timeout is measured with this unscaled realtime clock. Every check also treats a
    /// reading earlier than the start time as a failure.
    /// </summary>
    System.Func<double> guildLoadClock = () => Time.realtimeSinceStartupAsDouble;
    /// <summary>
    /// Returns the signed-in uid and account data generation, or (null, -1) when there is no usable
    /// account.
    /// </summary>
    System.Func<(string uid, int account)> guildLoadAccount = ReadGuildLoadAccount;
    /// <summary>
    /// The guild manager is reached only through these delegates, so every guild check in this
    /// class goes through them.
    /// </summary>
    System.Action<System.Action<bool, string>> guildInitialRead =
        done => Singleton<GuildManager>.Instance.LoadInitialState(done);
    System.Func<bool> guildInitialReady = () => Singleton<GuildManager>.HasInstance
        && Singleton<GuildManager>.Instance.InitialStateReady;
    System.Func<string> guildInitialStorage = () => Singleton<GuildManager>.HasInstance
        ? Singleton<GuildManager>.Instance.StorageGeneration : null;

    int totalProgress = 0; // Total progress value of the gauge bar.
    int currentProgress = 0; // Current progress.
    int loadingStep = 0; // The current loading step.
    const int totalProgressTextCount = 14; // Total count of progress text.

    bool isCompleteIntro = false; // Checks whether the intro has finished.
    bool isCompletePlayerData = false; // Checks whether the player data has finished loading.
    /// <summary>
    /// -1 means no owner. IsPlayerDataOwner requires a value of 0 or more.
    /// </summary>
    int playerDataGeneration = -1;
    /// <summary>
    /// The list keeps queue order and the set removes duplicates. The set is not emptied when
    /// actions run, so the same delegate cannot be queued again until BeginPlayerDataLoading clears
    /// both.
    /// </summary>
    readonly List<System.Action> playerDataReady = new List<System.Action>();
    readonly HashSet<System.Action> playerDataConsumers = new HashSet<System.Action>();
    const double GuildLoadTimeoutSeconds = 45.0;
    System.Action guildLoadFailure;
    Coroutine guildLoadCoroutine;
    /// <summary>
    /// Bumped by each new load, restart and failure. Coroutines and callbacks capture the value and
    /// stop as soon as it differs.
    /// </summary>
    int guildLoadAttempt = 0;
    string playerDataOwner;
    /// <summary>
    /// Storage generation seen when the guild load succeeded. Later checks compare it against the
    /// current one to detect a changed guild store.
    /// </summary>
    string completedGuildStorage;
    /// <summary>
    /// Set while queued actions are draining, so CompleteLoadPlayerData does not start a load or a
    /// second drain inside an action.
    /// </summary>
    bool completingPlayerData;
    const string LoginRecoveryTextKey = "MainTitle/LoginRecovery/Btn";
    Coroutine recoveryButtonCoroutine;
    bool isRecovering = false;
    bool titleFilmPlaying = false;
    /// <summary>
    /// Set by the film's skip callback. CheckGoMain then calls GoMain directly instead of waiting
    /// for a touch.
    /// </summary>
    bool startAfterTitleSkip = false;

    bool isGoingMain = false;

    [SerializeField]
    private InputField input;

    [SerializeField]
    private Intro introObj;

    private void Start()
    {
        BootTrace.Mark("title.start_begin");
        BootTrace.Phase("title.start");
        versionText.text = "Version : " + Application.version;
        if (loginButtonObj != null) loginButtonObj.SetActive(false);

        if (titleSkeleton != null)
            titleSkeleton.AnimationState.Complete += AnimationState_Complete;

        if (Singleton<GameManager>.HasInstance == false)
        {
            using (BootTrace.Measure("title.gamemanager_instantiate")) {
                Object.Instantiate(BundleManager.Load("Prefabs/GameManager"));
            }
        }

        using (BootTrace.Measure("title.play_bgm"))
        {
            Singleton<SoundManager>.Instance.PlayBGM("BGM_Title", false);
        }
        // Must be true before the config coroutine starts, or that coroutine could pass its wait
        // loop before the film begins.
        titleFilmPlaying = true;
        LoadAppRuntimeConfigBeforeBackend();
        StartCoroutine(ShowFirstTitleFilm());
        BootTrace.Mark("title.start_end");
        BootTrace.Phase("title.app_config");
    }

    void LoadAppRuntimeConfigBeforeBackend()
    {
        // Prevents overlapping loads. OnAppRuntimeConfigResolved clears the flag, which lets the
        // retry popup call back into this method.
        if (isLoadingAppRuntimeConfig) return;
        isLoadingAppRuntimeConfig = true;
        StartCoroutine(LoadConfigAndWaitForTitleFilm());
    }

    IEnumerator LoadConfigAndWaitForTitleFilm()
    {
        bool success = false;
        // Load's callback writes success before the enumerator finishes.
        yield return AppRuntimeConfig.Load(result => success = result);
        BootTrace.Mark("title.app_config_resolved", "success=" + success);
        while (titleFilmPlaying) yield return null;
        OnAppRuntimeConfigResolved(success);
    }

    void OnAppRuntimeConfigResolved(bool success)
    {
        isLoadingAppRuntimeConfig = false;
        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.RefreshCheatVisibility();
        if (success)
        {
            StartCoroutine(ContinueBootAfterAppRuntimeConfig());
            return;
        }
        // A failed load whose minimum-version check is unsatisfied continues boot exactly as a
        // success does, instead of offering a retry.
        if (!AppRuntimeConfig.IsMinimumVersionSatisfied)
        {
            StartCoroutine(ContinueBootAfterAppRuntimeConfig());
            return;
        }
        // With no popup manager there is no way to ask the user, so the load is retried at once.
        if (!Singleton<PopupManager>.HasInstance)
        {
            LoadAppRuntimeConfigBeforeBackend();
            return;
        }
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            _ => LoadAppRuntimeConfigBeforeBackend());
        Singleton<PopupManager>.Instance.MessageButtonText(
            TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    IEnumerator ContinueBootAfterAppRuntimeConfig()
    {
        // Defers Initialize by one frame so it runs outside the config callback chain.
        yield return null;
        BootTrace.Phase("backend");
        using (BootTrace.Measure("title.backend_initialize_call")) {
            Singleton<BackendManager>.Instance.Initialize();
        }
    }

    public void StartTitleAni()
    {
        if (titleSkeleton == null) return;
        titleSkeleton.AnimationState.SetAnimation(0, titleInitAni, false);
    }

    /// <summary>
    /// Complete is raised for every finished entry, including the intro animation, so any
    /// completion switches track 0 to the loop.
    /// </summary>
    private void AnimationState_Complete(TrackEntry trackEntry)
    {
        titleSkeleton.AnimationState.SetAnimation(0, titleLoopAni, true);
    }

    /// <summary>
    /// Adds progress.
    /// </summary>
    /// <param name="progress">Progress gauge</param>
    public void AddStepProgress(int progress)
    {
        totalProgress += progress;
        UpdateProgress();
    }

    /// <summary>
    /// Resets progress.
    /// </summary>
    /// <param name="progress">Progress gauge</param>
    public void ResetProgress(int progress)
    {
        totalProgress = progress;
        currentProgress = 0;

        UpdateProgress();
    }

    /// <summary>
    /// Adds a step.
    /// </summary>
    /// <param name="step"></param>
    public void AddStep(int step = 1)
    {
        loadingStep += step;
    }

    /// <summary>
    /// Provides progress based on the step count.
    /// </summary>
    /// <param name="step"></param>
    public void StepProgress(int step = 1)
    {
        currentProgress += step;
        UpdateProgress();
    }

    public void SetProgress(int current, int total)
    {
        totalProgress = total;
        currentProgress = current;
        UpdateProgress();
    }

    public void ShowChartPackProgress(string statusKey, int percent, string detail)
    {
        // Keep the chart phase from rolling backward.
        percent = Mathf.Max(Mathf.RoundToInt(gaugeBar.fillAmount * 100f), percent);
        SetProgress(percent, 100);
        string status = RemoveProgressSuffix(TextManager.Get(statusKey));
        UpdateStateText(string.IsNullOrEmpty(detail)
            ? "ChartPack · " + status : "ChartPack · " + status + " (" + detail + ")");
    }

    public static string RemoveProgressSuffix(string localizedText)
    {
        if (string.IsNullOrEmpty(localizedText)) return localizedText;
        int asciiIndex = localizedText.IndexOf('(');
        int fullWidthIndex = localizedText.IndexOf('（');
        int suffixIndex = asciiIndex;
        // Picks the earlier of the two positions when both characters are present.
        if (suffixIndex < 0 || (fullWidthIndex >= 0 && fullWidthIndex < suffixIndex))
            suffixIndex = fullWidthIndex;
        if (suffixIndex >= 0)
            return localizedText.Substring(0, suffixIndex).TrimEnd();
        return localizedText;
    }

    /// <summary>
    /// Updates the progress gauge.
    /// </summary>
    void UpdateProgress()
    {
        gaugeObj.SetActive(true);

        // Common formatting for the progress value.
        float progressValue = PlayerDataProgress(
            currentProgress, totalProgress, playerDataLoading && !isCompletePlayerData);
        gaugeBar.fillAmount = progressValue;
        // Tenths of a percent, rounded up. While guild data is pending the value is capped at 999.
        // Example: current 2000 of 2000 gives 2000/2001, ceiled to 1000, capped to 999, shown as
        // "99.9%".
        int currentPercent = Mathf.CeilToInt(progressValue * 1000);
        if (playerDataLoading && !isCompletePlayerData) currentPercent = Mathf.Min(999, currentPercent);
        // "00.0" pads to two integer digits, so 5.3 is shown as "05.3%".
        percentText.text = string.Format("{0:00.0}%", currentPercent / 10.0f);

        // Steps outside 0–2 leave the previous state text in place.
        switch (loadingStep)
        {
            case 0:
                stateText.text = RemoveProgressSuffix(TextManager.Get("MainTitle/SeverAccess/Desc/GameData_Check"));
                break;
            case 1:
                stateText.text = RemoveProgressSuffix(TextManager.Get("MainTitle/SeverAccess/Desc/GameData_Loading"));
                break;
            case 2:
                stateText.text = RemoveProgressSuffix(TextManager.Get("MainTitle/SeverAccess/Desc/UserData_Loading"));
                break;
        }

        // The version label appears only when the state text is hidden and the gauge is full.
        if (stateText.gameObject.activeSelf || progressValue < 1f)
        {
            versionText.gameObject.SetActive(false);
        }
        else
        {
            versionText.gameObject.SetActive(true);
        }
    }

    void DataInitialize()
    {
        UpdateStateText("Start DataInitialize");
    }

    public void ShowLoginButton(bool show)
    {

        // An open login popup is reset rather than opened a second time. Hiding closes it only if
        // it is the current popup.
        PopupLogin login = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupLogin>();

        if (show)
        {
            if (login != null)
            {
                login.ResetButtons();
            }
            else
            {
                Singleton<PopupManager>.Instance.Open<PopupLogin>();
            }
        }
        else
        {
            if (login != null)
                login.CloseByLoginComplete();
        }
    }

    public void Login()
    {

    }

    // Login button.
    public void ClickGoogleLogin()
    {
        Singleton<BackendManager>.Instance.GoogleLogin();
    }

    // Login button (Guest).
    public void ClickGeustLogin()
    {
        Singleton<BackendManager>.Instance.GuestLogin();
    }

    // Login button.
    public void ClickAppleLogin()
    {
        Singleton<BackendManager>.Instance.AppleLogin();
    }

    /// <summary>
    /// Updates the state text.
    /// </summary>
    /// <param name="state">State text</param>
    public void UpdateStateText(string state)
    {
        gaugeObj.SetActive(true);
        stateText.gameObject.SetActive(true);
        stateText.text = state;
        versionText.gameObject.SetActive(false);
    }

    public void LoadDataComplete()
    {
    }

    static (string uid, int account) ReadGuildLoadAccount()
    {
        // All three conditions are required. An account switch in progress counts as no account,
        // which makes IsPlayerDataOwner fail and restarts guild loading.
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn
            || !Singleton<FirebaseUserDataManager>.HasInstance || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress)
            return (null, -1);
        return (Singleton<FirebaseAuthManager>.Instance.UserId,
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration);
    }

    /// <summary>
    /// Computes the percentage for the unified bootstrap gauge.
    /// Update and backend use the same track; guild loading reserves the
    /// final unit until the guild callback arrives or the timeout expires.
    /// </summary>
    public static float PlayerDataProgress(int current, int total, bool waitingForGuild)
    {
        // A total below 1 counts as 1, and current is clamped into 0..total. Example: 3 of 4 gives
        // 0.75, or 3/5 = 0.6 while waiting for the guild.
        int safeTotal = System.Math.Max(1, total);
        int clampedCurrent = System.Math.Max(0, System.Math.Min(current, safeTotal));
        return Mathf.Clamp01(clampedCurrent / (safeTotal + (waitingForGuild ? 1f : 0f)));
    }

    public void BeginPlayerDataLoading()
    {
        // The bump makes any guild coroutine or callback still running ignore its result, even
        // before it is stopped.
        guildLoadAttempt++;
        if (guildLoadCoroutine != null) StopCoroutine(guildLoadCoroutine);
        guildLoadCoroutine = null;
        playerDataLoading = true;
        loadingStep = 2;
        isCompletePlayerData = false;
        playerDataOwner = null;
        completedGuildStorage = null;
        playerDataGeneration = -1;
        playerDataReady.Clear();
        playerDataConsumers.Clear();
        completingPlayerData = false;
        if (goMainObj != null) goMainObj.SetActive(false);
        if (loginButtonObj != null) loginButtonObj.SetActive(false);
        stateText.gameObject.SetActive(true);
        // Resets the gauge to 0 of 1 and shows the user-data step text.
        ResetProgress(1);
    }

    /// <summary>
    /// Finishes player data loading.
    /// </summary>
    /// <param name="afterGuildLoaded">Optional boot reconciliation gated by guild state.</param>
    public void CompleteLoadPlayerData(System.Action afterGuildLoaded = null)
    {
        var expected = guildLoadAccount();
        // A different uid or account generation from the earlier call restarts loading from
        // scratch and drops actions queued for the old account.
        if (playerDataOwner != null && (playerDataOwner != expected.uid || playerDataGeneration != expected.account))
            BeginPlayerDataLoading();
        playerDataOwner = expected.uid;
        playerDataGeneration = expected.account;
        // The set rejects a delegate already queued or already run in this loading cycle.
        if (afterGuildLoaded != null && playerDataConsumers.Add(afterGuildLoaded))
            playerDataReady.Add(afterGuildLoaded);
        playerDataLoading = true;
        // A running load or drain will pick up the newly queued action when it completes.
        if (guildLoadCoroutine != null || completingPlayerData) return;
        // Guild state already confirmed for this account and storage is reused without reading it
        // again.
        if (isCompletePlayerData && CanFinishGuildLoading(completedGuildStorage))
            CompletePlayerDataConsumers(completedGuildStorage);
        else StartInitialGuildLoad();
    }

    void CompletePlayerDataConsumers(string storage)
    {
        // Actions run first-in first-out. The drain stops as soon as one starts a new attempt or
        // the guild state stops being valid, and the rest stay queued.
        int attempt = guildLoadAttempt;
        completingPlayerData = true;
        try
        {
            while (attempt == guildLoadAttempt && playerDataReady.Count > 0
                && CanFinishGuildLoading(storage))
            {
                var action = playerDataReady[0];
                playerDataReady.RemoveAt(0);
                action();
            }
        }
        finally
        {
            // Cleared even if an action throws, so later calls are not blocked. The exception
            // still propagates.
            completingPlayerData = false;
        }
    }

    bool IsPlayerDataOwner()
    {
        var now = guildLoadAccount();
        // Requires a non-empty recorded owner that still matches the current uid and account
        // generation.
        return !string.IsNullOrEmpty(playerDataOwner) && now.uid == playerDataOwner
            && now.account == playerDataGeneration && playerDataGeneration >= 0;
    }

    bool CanFinishGuildLoading(string storage)
    {
        // The guild store must also be ready and on the same storage generation that the caller
        // saw.
        return IsPlayerDataOwner() && guildInitialReady()
            && storage == guildInitialStorage();
    }

    void StartInitialGuildLoad()
    {
        // Does nothing while a load runs or recovery is in progress, so repeated calls cannot
        // stack coroutines.
        if (guildLoadCoroutine != null || isRecovering) return;
        isCompletePlayerData = false;
        isGoingMain = false;
        if (goMainObj != null) goMainObj.SetActive(false);
        if (loginButtonObj != null) loginButtonObj.SetActive(false);
        stateText.gameObject.SetActive(true);
        UpdateProgress();
        // The pre-increment gives this coroutine its own attempt number.
        int attempt = ++guildLoadAttempt;
        BootTrace.Mark("title.initial_guild_load_begin", "attempt=" + attempt);
        BootTrace.Phase("title.guild_load");
        guildLoadCoroutine = StartCoroutine(LoadInitialGuildState(attempt));
    }

    IEnumerator LoadInitialGuildState(int attempt)
    {
        yield return null; // Never issue the guild callback in Start's stack.
        // A newer attempt or a recovery started during that frame ends this one silently.
        if (attempt != guildLoadAttempt || isRecovering) yield break;
        bool finished = false, succeeded = false;
        string responseStorage = null;
        double startedAt = guildLoadClock();
        // Without current ownership no read is issued. The attempt is marked finished but
        // unsuccessful, which leads to the retry prompt.
        if (IsPlayerDataOwner())
        {
            guildInitialRead((ok, _) =>
            {
                // Late or foreign callbacks are dropped. This covers a destroyed object, a
                // superseded attempt, a second call, a changed owner, a backward clock, or a reply
                // after 45 seconds.
                if (this == null || attempt != guildLoadAttempt || finished
                    || !IsPlayerDataOwner() || guildLoadClock() < startedAt
                    || guildLoadClock() - startedAt >= GuildLoadTimeoutSeconds) return;
                finished = true;
                succeeded = ok && guildInitialReady();
                responseStorage = guildInitialStorage();
            });
        }
        else finished = true;

        // Waits for the callback. Leaves early when ownership changes or the attempt is
        // superseded, and gives up at the timeout.
        while (!finished && IsPlayerDataOwner() && attempt == guildLoadAttempt
            && guildLoadClock() >= startedAt
            && guildLoadClock() - startedAt < GuildLoadTimeoutSeconds)
            yield return null;
        yield return null;

        // Attempt generation prevents stale retry work from mutating the newer attempt.
        while (finished && succeeded && attempt == guildLoadAttempt
            && IsPlayerDataOwner() && responseStorage == guildInitialStorage()
            && !guildInitialReady() && guildLoadClock() >= startedAt
            && guildLoadClock() - startedAt < GuildLoadTimeoutSeconds)
            yield return null;
        if (attempt != guildLoadAttempt || isRecovering) yield break;
        guildLoadCoroutine = null;
        // Any failure, changed storage or timeout bumps the attempt so a late callback is ignored,
        // then asks the user to retry.
        if (!finished || !succeeded || !CanFinishGuildLoading(responseStorage)
            || guildLoadClock() < startedAt
            || guildLoadClock() - startedAt >= GuildLoadTimeoutSeconds)
        {
            guildLoadAttempt++;
            ShowInitialGuildRetry();
            yield break;
        }

        // Queued actions run before the load is marked complete. They may change account or guild
        // state, which is why validity is checked again right after.
        CompletePlayerDataConsumers(responseStorage);
        if (this == null || attempt != guildLoadAttempt) yield break;
        if (!CanFinishGuildLoading(responseStorage))
        {
            guildLoadAttempt++;
            ShowInitialGuildRetry();
            yield break;
        }
        // Recorded so GoMain and later CompleteLoadPlayerData calls can confirm that the same
        // storage generation is still current.
        completedGuildStorage = responseStorage;
        isCompletePlayerData = true;
        BootTrace.Mark("title.player_and_guild_data_ready");
        // User data and guild data are loaded. Wait for touch input.
        UpdateProgress();
        stateText.gameObject.SetActive(false);
        gaugeObj.SetActive(false);
        versionText.gameObject.SetActive(true);

        Singleton<PopupManager>.Instance.InitCheat();
        // Started without waiting for a result. Only its callback touches the UI.
        CheckArenaSeasonWindow();

        CheckGoMain();
    }
    void ShowInitialGuildRetry()
    {
        // When a failure handler delegate is set, it replaces the popup.
        if (guildLoadFailure != null) { guildLoadFailure(); return; }
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"), false,
            _ =>
            {
                if (this == null || isRecovering) return;
                // Lost ownership means the account changed, so user data is fetched again.
                // Otherwise only the guild load is retried.
                if (!IsPlayerDataOwner()) Singleton<BackendManager>.Instance.GetMyDatas();
                else StartInitialGuildLoad();
            });
        Singleton<PopupManager>.Instance.MessageButtonText(TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    /// <summary>
    /// Requests the arena season window when arena entry is allowed;
    /// otherwise publishes the arena service as unreachable.
    /// </summary>
    void CheckArenaSeasonWindow()
    {
        // Both a denied entry and a missing functions manager publish the service as unreachable.
        if (!Crow.Arena.ArenaEntryPolicy.CanEnter())
        {
            Crow.Arena.ArenaServiceAvailability.PublishUnreachable();
            return;
        }
        if (!Singleton<FirebaseFunctionsManager>.HasInstance)
        {
            Crow.Arena.ArenaServiceAvailability.PublishUnreachable();
            return;
        }
        Singleton<FirebaseFunctionsManager>.Instance.GetArenaSeasonWindow(published =>
        {
            if (published && Singleton<UIManager>.HasInstance)
                Singleton<UIManager>.Instance.UpdateAlertMission();
        });
    }

    /// <summary>
    /// Marks intro completion.
    /// </summary>
    public void CompleteIntro()
    {
        isCompleteIntro = true;

        CheckGoMain();
    }

    void CheckGoMain()
    {
        // All three must hold, and the guild store must still match the storage confirmed at load
        // time.
        if (isCompleteIntro == false || isCompletePlayerData == false
            || !CanFinishGuildLoading(completedGuildStorage))
            return;
        // During the film or a recovery nothing is shown.
        if (titleFilmPlaying || isRecovering) return;
        if (startAfterTitleSkip)
        {
            startAfterTitleSkip = false;
            GoMain();
            // GoMain may already have entered the main scene; never reveal title UI on top of it.
            if (isGoingMain) return;
        }
        goMainObj.SetActive(true);
        BootTrace.Mark("title.touch_to_start_shown");
        BootTrace.ReportInteractive("touch_to_start");
        BootTrace.Phase("waiting_user.touch_to_start");
        // Runs only after the start prompt is visible, so the recovery button never appears before
        // data is ready.
        UpdateLoginRecoveryButton();
    }

    void UpdateLoginRecoveryButton()
    {
        if (loginButtonObj == null) return;
        // Any earlier polling coroutine is stopped first, so at most one runs.
        if (recoveryButtonCoroutine != null)
        {
            StopCoroutine(recoveryButtonCoroutine);
            recoveryButtonCoroutine = null;
        }
        if (!IsRecoveryAccountEligible())
        {
            loginButtonObj.SetActive(false);
            return;
        }
        // Text data can lag behind user data, so poll until the text is ready.
        recoveryButtonCoroutine = StartCoroutine(ShowLoginRecoveryWhenTextReady());
    }

    IEnumerator ShowLoginRecoveryWhenTextReady()
    {
        if (loginButtonObj != null) loginButtonObj.SetActive(false);
        // Polls every frame until the text system is ready or the account stops qualifying. If it
        // stops qualifying, the button is hidden.
        while (IsRecoveryAccountEligible())
        {
            if (Singleton<TextManager>.HasInstance && Singleton<TextManager>.Instance.IsInit)
            {
                string text = TextManager.Get(LoginRecoveryTextKey);
                if (CanShowLoginRecovery(Singleton<BackendManager>.Instance.IsFreshAutoGuest, isRecovering,
                    Singleton<FirebaseAuthManager>.Instance.IsLoggedIn,
                    Singleton<FirebaseAuthManager>.Instance.IsAnonymous, text))
                {
                    Text label = loginButtonObj.GetComponentInChildren<Text>(true);
                    // With no Text child, the button stays hidden even though polling stops.
                    if (label != null)
                    {
                        label.text = text;
                        loginButtonObj.SetActive(true);
                    }
                    recoveryButtonCoroutine = null;
                    yield break;
                }
            }
            yield return null;
        }
        recoveryButtonCoroutine = null;
        if (loginButtonObj != null) loginButtonObj.SetActive(false);
    }

    bool IsRecoveryAccountEligible()
    {
        return !isRecovering && Singleton<BackendManager>.HasInstance
            && Singleton<BackendManager>.Instance.IsFreshAutoGuest
            && Singleton<FirebaseAuthManager>.HasInstance && Singleton<FirebaseAuthManager>.Instance.IsLoggedIn
            && Singleton<FirebaseAuthManager>.Instance.IsAnonymous;
    }
    public static bool CanShowLoginRecovery(bool isFreshAutoGuest, bool isRecovering, bool isLoggedIn,
        bool isAnonymous, string localizedText)
    {
        // Text equal to the key string itself, or blank text, is rejected, so a bare key is never
        // shown as the label.
        return isFreshAutoGuest && !isRecovering && isLoggedIn && isAnonymous &&
            !string.IsNullOrWhiteSpace(localizedText) && !string.Equals(localizedText, LoginRecoveryTextKey, System.StringComparison.Ordinal);
    }

    public void ClickLoginRecovery()
    {
        if (isGoingMain || isRecovering) return;
        if (!Singleton<BackendManager>.HasInstance) return;
        // Nothing in this class clears isRecovering, so guild loading, start prompts and GoMain
        // stay blocked from here on.
        isRecovering = true;
        if (goMainObj != null) goMainObj.SetActive(false);
        if (loginButtonObj != null) loginButtonObj.SetActive(false);
        Singleton<BackendManager>.Instance.GoTitle();
    }


    /// <summary>
    /// Shows the nickname setup popup when the nickname is empty.
    /// </summary>
    public void CheckNickname()
    {
        // Opens only when no popup is current and no fade is running, so it never stacks over
        // another popup.
        if (Singleton<BackendManager>.HasInstance && string.IsNullOrEmpty(Singleton<BackendManager>.Instance.nickName) &&
            Singleton<PopupManager>.Instance.GetCurrentPopup() == null && Singleton<PopupManager>.Instance.isFade == false)
        {
            Singleton<PopupManager>.Instance.Open<PopupNickname>(x => x.SetData(true));
        }
    }

    /// <summary>
    /// Called when the user-data version is checked.
    /// </summary>
    void GetPlayerData()
    {

    }

    /// <summary>
    /// Called when the AssetBundle file download finishes.
    /// </summary>
    public void LoadAssetBundleComplete()
    {
        Singleton<SoundManager>.Instance.PlayBGM("bgm_title", false);
    }

    /// <summary>
    /// Moves to the main screen.
    /// </summary>
    public void GoMain()
    {
        if (isRecovering || titleFilmPlaying || isCompleteIntro == false
            || isCompletePlayerData == false) return;
        // Guild state that has gone stale since the load triggers a fresh load instead of entering
        // the main scene.
        if (!CanFinishGuildLoading(completedGuildStorage))
        {
            StartInitialGuildLoad();
            return;
        }

        // Both consent keys must be present and equal to 1. Otherwise the call returns without
        // setting isGoingMain, so a later call can proceed.
        if (PlayerPrefs.HasKey("ACCEPT_TERMS") == false || PlayerPrefs.GetInt("ACCEPT_TERMS") != 1 ||
            PlayerPrefs.HasKey("ACCEPT_PRIVACY") == false || PlayerPrefs.GetInt("ACCEPT_PRIVACY") != 1)
        {
            return;
        }

        if (isGoingMain) return; // Guard against multiple calls.
        isGoingMain = true;
        IosStartupCrashTrace.Mark("title.go_main");
        BootTrace.Mark("title.go_main");
        BootTrace.Phase("main_scene_load");

        StartCoroutine(GoMainWhenConfigResolved());
    }

    IEnumerator ShowFirstTitleFilm()
    {
        // The skip callback only sets a flag. The film coroutine still clears titleFilmPlaying
        // when it ends.
        yield return MilestoneFilm.PlayTitleOnEntry(this,
            () => startAfterTitleSkip = true);
        titleFilmPlaying = false;
    }

    IEnumerator GoMainWhenConfigResolved()
    {
        if (!AppRuntimeConfig.IsResolved)
        {
            BootTrace.Timer configWait = BootTrace.Begin(
                "title.go_main_wait_app_config");
            while (!AppRuntimeConfig.IsResolved) yield return null;
            configWait.Stop("review=" + AppReviewMode.IsEnabled);
        }
        // Account or guild state may have changed while waiting for the config, so validity is
        // checked again. On failure isGoingMain is cleared so GoMain can run again after the
        // reload.
        if (!isCompletePlayerData ||
            !CanFinishGuildLoading(completedGuildStorage))
        {
            isGoingMain = false;
            StartInitialGuildLoad();
            yield break;
        }
        Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Main);
    }

    /// <summary>
    /// Notice
    /// </summary>
    public void ClickNotice()
    {

    }

    /// <summary>
    /// Tests input.
    /// </summary>
    public void CheckInput()
    {
    }

    public void CheckInput2()
    {
        Debug.Log(Singleton<TextManager>.Instance.FilterSlangText(input.text));
    }

    /// <summary>
    /// Starts the intro.
    /// </summary>
    public void StartIntro()
    {
        if (introObj == null || (PlayerPrefs.HasKey("INTRO_VIEW") && PlayerPrefs.GetInt("INTRO_VIEW") == 1))
        {
            isCompleteIntro = true;
            CheckGoMain();
        }
        else
        {
            introObj.StartIntro();
        }
    }

    /// <summary>
    /// Tests the gacha.
    /// </summary>
    public void ClickTestGacha()
    {
        Singleton<DataManager>.Instance.TestGacha();
    }
}

public static class UserCountrySyncPolicy
{
    // Existing and guest accounts should not repeat the write within this window.
    public const double ReuseHours = 168.0;
    public static bool Enabled => true;

    /// <summary>
    /// Hashes the project id and uid, joined by a newline, with SHA-256. The first 16 bytes become
    /// 32 lowercase hex characters after the versioned prefix.
    /// </summary>
    public static string Key(string projectId, string uid)
    {
        using (var digest = SHA256.Create())
        {
            byte[] hash = digest.ComputeHash(Encoding.UTF8.GetBytes(projectId + "\n" + uid));
            var key = new StringBuilder("UserCountrySynced:v1:");
            for (int i = 0; i < 16; i++) key.Append(hash[i].ToString("x2"));
            return key.ToString();
        }
    }

    public static string Encode(string countryCode, System.DateTime utc)
    {
        // Produces "code|ticks" in UTC. ToUniversalTime treats a Local or Unspecified time as
        // local time.
        return countryCode + "|" + utc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any missing or malformed part returns false, so the write goes ahead. NumberStyles.None
    /// rejects signs and whitespace, and out-of-range ticks are refused before a DateTime is built.
    /// </summary>
    public static bool CanSkip(bool enabled, string stored, string countryCode, System.DateTime nowUtc)
    {
        if (!enabled || string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(countryCode)) return false;
        int separator = stored.IndexOf('|');
        // The stored code must match exactly and be non-empty. A separator at index 0 fails.
        if (separator <= 0 || !string.Equals(stored.Substring(0, separator), countryCode, System.StringComparison.Ordinal))
            return false;
        long ticks;
        if (!long.TryParse(stored.Substring(separator + 1), NumberStyles.None,
            CultureInfo.InvariantCulture, out ticks) || ticks < System.DateTime.MinValue.Ticks
            || ticks > System.DateTime.MaxValue.Ticks)
            return false;
        double elapsed = (nowUtc.ToUniversalTime()
            - new System.DateTime(ticks, System.DateTimeKind.Utc)).TotalHours;
        // Example: stored at T, now T+100h gives skip. T+168h or later, or a clock earlier than T,
        // does not.
        return elapsed >= 0.0 && elapsed < ReuseHours;
    }
}
