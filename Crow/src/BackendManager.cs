/**
 * @file    BackendManager.cs
 * @ingroup Backend
 * @brief   Firebase 서버 통신 및 데이터 저장을 관리하는 핵심 매니저.
 *
 * - **역할**: 로그인, 서버 점검, 닉네임, 미션, 랭킹, 우편 등 전체 서버 로직
 * - **의존성**: Singleton&lt;T&gt;
 * - **실행 주기**: Awake에서 STATE.NONE으로 초기화
 * - **헬퍼**: FirebaseAuthManager, FirebaseUserDataManager, FirebaseRankingManager,
 *             FirebaseMailManager, FirebaseNoticeManager, FirebaseServerStatusManager
 */
using Firebase.Auth;
using Firebase.Database;
using Crow;
using Crow.Guild;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Central manager for the title boot and for account-level server calls. It runs boot as a step
/// machine, then forwards nickname, mail, ranking, summon and guild-shop requests to the Firebase
/// helper singletons. Many async callbacks capture a generation, version or request counter first
/// and drop their result if that counter has moved on.
/// </summary>
public class BackendManager : Singleton<BackendManager>
{
    /// <summary>
    /// 로딩 상태 머신의 단계 정의.
    /// NONE → INIT → TERMS → ADS_CONSENT → LOGIN → LOGIN_COMPLETE → CHART → DATA → COMPLETE
    /// </summary>
    public enum STATE
    {
        /// <summary>
        /// NextStep moves forward by adding one to the current value, so the declaration order here
        /// is the execution order. NONE is the resting value that Awake, Initialize and the
        /// title-return paths put the machine back to.
        /// </summary>
        NONE = 0,
        INIT,
        TERMS,
        ADS_CONSENT,
        LOGIN,
        LOGIN_COMPLETE,
        CHART,
        DATA,
        COMPLETE
    }
    /// <summary>
    /// The step that was entered most recently. NextStep increments it and then dispatches on the
    /// new value. IsLoadComplete treats any value at or above COMPLETE as finished.
    /// </summary>
    private STATE state;

    /// <summary>
    /// Set to true by each successful login callback. Cleared by PrepareTitleLogin and
    /// GoTitleKeepingCurrentLogin.
    /// </summary>
    private bool isLogin;
    /// <summary>
    /// Counter for title login attempts. TryBeginTitleLogin increments it and gives the new value
    /// to that attempt's callbacks. Any later increment makes older callbacks fail
    /// IsCurrentTitleLoginRequest and return without effect. Later increments come from another
    /// attempt, leaving LOGIN in NextStep, Initialize, PrepareTitleLogin or
    /// GoTitleKeepingCurrentLogin.
    /// </summary>
    private int titleLoginRequestVersion;
    /// <summary>
    /// Upper bound, in realtime seconds, for waiting on Firebase Auth.
    /// ContinueAutoLoginWhenAuthReady uses it to wait for the restored auth state.
    /// VerifyMaintenanceAccessBeforeBoot uses it to wait for a current user.
    /// </summary>
    private const float InitialAuthStateTimeoutSeconds = 5f;
    /// <summary>
    /// Upper bound for Firebase app initialization. It is measured against
    /// Time.realtimeSinceStartup, so the game's time scale does not stretch it.
    /// </summary>
    private const float FirebaseInitializationTimeoutSeconds = 15f;
    /// <summary>
    /// Set to "google", "apple" or "guest" by the login entry points. RetryLastLogin switches on
    /// it. Any other value, including null before the first attempt, falls back to LoginFail.
    /// </summary>
    private string lastLoginMethod;
    /// <summary>
    /// While a verification is running, another TryContinueThroughMaintenance call returns
    /// silently. Every exit of the verification coroutine and of its server callbacks clears this
    /// flag again.
    /// </summary>
    private bool isVerifyingMaintenanceAccess;
    /// <summary>
    /// Latch that makes HandleAccountBanned ignore repeated ban events. It is released only when
    /// the user dismisses the ban popup.
    /// </summary>
    private bool isHandlingAccountBan;
    /// <summary>
    /// Makes InitializeRealtime run its body once. Nothing in this class sets it back to false.
    /// </summary>
    private bool isInitRealtime;
    /// <summary>
    /// With a limit of 1, a transient auto-login failure is retried once after a 2 second delay. A
    /// second transient failure opens the network error popup instead.
    /// </summary>
    private const int AutoLoginTransientRetryLimit = 1;
    private const float AutoLoginTransientRetryDelaySeconds = 2f;
    /// <summary>
    /// Number of delayed retries already made in the current auto-login sequence. It is reset to 0
    /// on success, on a hard failure, and when the limit is reached.
    /// </summary>
    private int autoLoginTransientRetryCount;
    /// <summary>
    /// Static, because the Google Sign-In configuration is process-wide plugin state. It is set at
    /// most once no matter how many BackendManager instances exist.
    /// </summary>
    private static bool googleSignInConfigured;
    /// <summary>
    /// Client id recorded when configuration succeeded. A later call with a different id is refused
    /// with an error message, not reconfigured.
    /// </summary>
    private static string googleSignInConfiguredClientId;

    /// <summary>차트 다운로드 간 교체 감지용 청크 정보.</summary>
    public class ChartInfo
    {
        /// <summary>
        /// True only when selectedChartFileId parsed as an integer. In that case selectedFileId
        /// holds the parsed value.
        /// </summary>
        public bool isUpload;
        public string name;
        public string explain;
        public int selectedFileId;
        /// <summary>"true"/"false" 문자열 형태의 변경 여부.</summary>
        public string old;

        public ChartInfo() { }

        /// <summary>
        /// Reads the four JSON fields through their string form. For example, a selectedChartFileId
        /// of "12" gives isUpload true and selectedFileId 12. A non-numeric value gives false and
        /// 0.
        /// </summary>
        public ChartInfo(LitJson.JsonData json)
        {
            name = json["chartName"].ToString();
            explain = json["chartExplain"].ToString();

            int selectedFileId = 0;
            if (int.TryParse(json["selectedChartFileId"].ToString(), out selectedFileId))
            {
                isUpload = true;
                this.selectedFileId = selectedFileId;
            }
            else
            {
                isUpload = false;
                this.selectedFileId = 0;
            }
            old = json["old"].ToString();
        }

        public override string ToString()
        {
            return "chartName: " + name + "\nchartExplain: " + explain + "\n"
            + "isChartUpload: " + isUpload + "\n"
            + "selectedChartFileId: " + selectedFileId + "\n"
            + "old: " + old + "\n";
        }
    }

    /// <summary>
    /// Work list for CheckLocalChartAndSave. currentChartIdx walks currentChartInfos. Charts that
    /// must come from the server and have a file id above 0 are collected in needSavelist.
    /// </summary>
    private List<ChartInfo> currentChartInfos = new List<ChartInfo>();
    private List<ChartInfo> needSavelist = new List<ChartInfo>();
    private int currentChartIdx = 0;
    private string stringChartId;
    /// <summary>
    /// Chart names set in the inspector. CheckLocalChartAndSave sends these straight to
    /// needSavelist (when their file id is above 0) without looking for local data.
    /// </summary>
    [SerializeField] private string[] reloadCharts;

    /// <summary>유저 데이터 저장 테이블 목록 조회 결과.</summary>
    public class TableInfo
    {
        public string name;
        public string explaination;
        public bool isChecked;
        public bool hasSchema;

        public TableInfo() { }

        /// <summary>
        /// isChecked and hasSchema become true only when the value's string form is exactly the
        /// lowercase text "true". Any other text gives false.
        /// </summary>
        public TableInfo(LitJson.JsonData json)
        {
            name = json["tableName"].ToString();
            explaination = json["tableExplaination"].ToString();

            isChecked = json["isChecked"].ToString() == "true" ? true : false;
            hasSchema = json["hasSchema"].ToString() == "true" ? true : false;
        }

        public override string ToString()
        {
            return "tableName : " + name + "\n" + "tableExplaination : " + explaination + "\n" + "isChecked : " + isChecked + "\n" + "hasSchema : " + hasSchema + "\n";
        }
    }

    private List<TableInfo> myDataList = new List<TableInfo>();
    private int myDataTotalCount = 0;
    private int myDataCurrentCount = 0;

    /// <summary>
    /// The Singleton base Awake runs first. The step machine is then parked at NONE until
    /// Initialize, CheckStep or the ranker loader starts it.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        state = STATE.NONE;
    }

    public int transactionTableLimitCount { get; set; } = 0;
    /// <summary>
    /// Holds only one callback. A later SaveTransactionComplete replaces it, and the flush callback
    /// that completes first invokes whatever is stored and then clears it.
    /// </summary>
    private UnityAction saveTransactionCompleteCallback;
    /// <summary>
    /// Incremented by ResetAccountViewState. Nickname, mail, notice, summon, rank-reward and
    /// guild-shop work captures this value at request time. If the value has changed when the
    /// result arrives, that work does nothing, so results from a previous account view are neither
    /// shown nor applied.
    /// </summary>
    private int accountViewGeneration;

    /// <summary>
    /// Single-flight flags for the normal and the ranking mail list requests. A call made while its
    /// flag is set returns without sending a request.
    /// </summary>
    private bool isWaitMailList;
    private bool isWaitRankMailList;
    /// <summary>
    /// True from the start of a single-mail or guild-shop receipt until FinishMailReceipt runs.
    /// While set, it blocks ReceiveMail, ReceiveMailAll and TryReceiveGuildShopDelivery. It also
    /// stops RefreshMailList from opening or closing the loading popup.
    /// </summary>
    private bool isReceivingMail;
    /// <summary>
    /// True only when ReceiveMail opened the loading popup itself, so only that receipt closes it.
    /// TryReceiveGuildShopDelivery sets it to false because it opens no loading popup.
    /// </summary>
    private bool receiptOwnsLoading;
    /// <summary>
    /// Incremented for every new receipt and by ResetAccountViewState. Receipt callbacks and the
    /// watchdog compare their captured copy with it and ignore receipts that have been superseded.
    /// </summary>
    private int mailReceiptVersion;
    /// <summary>
    /// Coroutine started by WatchMailReceipt. It releases the UI after 45 seconds if a receipt has
    /// not finished. FinishMailReceipt and ResetAccountViewState stop it.
    /// </summary>
    private Coroutine mailReceiptWatchdog;
    /// <summary>
    /// Prevents overlapping LogOut flushes. A second call made while a flush is running reports
    /// false immediately.
    /// </summary>
    private bool isLogoutSaveInProgress;
    /// <summary>
    /// One latch shared by maintenance detection and minimum-version detection, so only one
    /// return-to-title coroutine runs at a time. It is cleared only after the title scene has been
    /// reached.
    /// </summary>
    private bool isHandlingRuntimeGate;

    /// <summary>
    /// Jumps the step machine to a chosen step by setting state to the step before it and calling
    /// NextStep. For example, CheckStep(STATE.CHART) stores LOGIN_COMPLETE, and NextStep then
    /// enters CHART and calls GetChartList. Targeting LOGIN_COMPLETE also triggers the LOGIN-exit
    /// side effects in NextStep.
    /// </summary>
    public void CheckStep(STATE state)
    {
        this.state = state - 1;

        NextStep();
    }

    /// <summary>
    /// True once the step reaches COMPLETE, and also whenever the Main scene is current. NextStep
    /// returns early in both cases, so no boot step can start while Main is loaded.
    /// </summary>
    public bool IsLoadComplete => Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Main || state >= STATE.COMPLETE;

    /// <summary>
    /// Advances one step and calls that step's handler. Each handler calls NextStep again when its
    /// work ends, directly or from a callback, so the chain runs until COMPLETE. COMPLETE starts
    /// IAP initialization and does not continue.
    /// </summary>
    private void NextStep()
    {
        if (IsLoadComplete)
            return;

        BootTrace.Mark("backend.step_done:" + state);
        BootTrace.Phase("backend." + (STATE)((int)state + 1));

        // 로딩 다음단계 호출
        STATE preState = state;
        // Leaving LOGIN bumps the request version and hides the login buttons. The bump means a
        // late callback from another login button cannot run a second NextStep.
        if (state == STATE.LOGIN)
        {
            titleLoginRequestVersion++;

            // 이전 계정에서 모험보상 체크 시간이 저장되지 않도록 조치
            if (PlayerPrefs.HasKey("DRAW_ACCOUNT_TIME"))
                PlayerPrefs.DeleteKey("DRAW_ACCOUNT_TIME");

            if (Singleton<TitleManager>.HasInstance)
                Singleton<TitleManager>.Instance.ShowLoginButton(false);
        }
        state = state + 1;
        GameLog.Diagnostic("AuthTrace", "State " + preState + " -> " + state);

        // COMPLETE gets no status text. Every other step shows its localized text from
        // GetStateText.
        if (Singleton<TitleManager>.HasInstance && state != STATE.COMPLETE)
        {
            Singleton<TitleManager>.Instance.UpdateStateText(GetStateText(state));
        }

        switch (state)
        {
            case STATE.INIT:
                Init();
                break;
            case STATE.TERMS:
                CheckTermsBeforeLogin();
                break;
            case STATE.ADS_CONSENT:
                CheckAdsConsentBeforeLogin();
                break;
            case STATE.LOGIN:
                CheckAutoLogin();
                break;
            case STATE.LOGIN_COMPLETE:
                GetGamerID();
                break;
            case STATE.CHART:
                GetChartList();
                break;
            case STATE.DATA:
                GetMyDatas();
                break;
            // COMPLETE makes no further NextStep call, so the boot chain ends here.
            case STATE.COMPLETE:
                Singleton<IAPManager>.Instance.InitializePurchasing();
                break;
        }
    }

    /// <summary>
    /// Maps each step to a localized text key. NONE and any value outside the enum return an empty
    /// string.
    /// </summary>
    private string GetStateText(STATE state)
    {
        switch (state)
        {
            case STATE.INIT:
                return TextManager.Get("MainTitle/SeverAccess/Desc/Server_Connecting");

            case STATE.TERMS:
                return TextManager.Get("MainTitle/SeverAccess/Desc/Terms_Check");

            case STATE.ADS_CONSENT:
                return TextManager.Get("MainTitle/SeverAccess/Desc/Ads_Consent");

            case STATE.LOGIN:
                return TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing");

            case STATE.LOGIN_COMPLETE:
                return TextManager.Get("MainTitle/SeverAccess/Desc/Login_Complete");

            case STATE.CHART:
                return TextManager.Get("MainTitle/SeverAccess/Desc/GameData_Loading");

            case STATE.DATA:
                return TextManager.Get("MainTitle/SeverAccess/Desc/UserData_Loading");

            case STATE.COMPLETE:
                return TextManager.Get("MainTitle/SeverAccess/Desc/Load_Complete");

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Checks only Unity's reachability flag, not whether a server actually answers. When the
    /// device is unreachable, it opens the retry popup and returns false.
    /// </summary>
    public bool CheckNetwork()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            OpenPopupNetworkError();
            return false;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// The retry button re-runs Init only if the network is reachable again and the step is still
    /// INIT. If the network is still down, CheckNetwork opens this popup again, so the user stays
    /// in the retry loop.
    /// </summary>
    private void OpenPopupNetworkError()
    {
        Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            (isConfirm) =>
            {
                if (CheckNetwork() && state == STATE.INIT)
                    Init();
            });
        Singleton<PopupManager>.Instance.MessageButtonText(TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    /// <summary>
    /// Public entry point for the boot sequence, and the retry action after Firebase initialization
    /// fails. It invalidates pending title logins, resets the step to NONE, and starts the pre-boot
    /// gates in order: runtime config, minimum version, maintenance, then Firebase initialization.
    /// The last gate calls NextStep to enter INIT.
    /// </summary>
    public void Initialize()
    {
        titleLoginRequestVersion++;
        Debug.Log("Initialize");
        BootTrace.Mark("backend.initialize");

        state = STATE.NONE;

        CheckMinimumVersionBeforeBoot();
    }

    /// <summary>
    /// Runs in the INIT step. The helper managers are initialized in a fixed order, each inside its
    /// own BootTrace scope. The try/finally closes the scope even if an Initialize throws, but the
    /// exception still propagates and skips the remaining setup.
    /// </summary>
    private void Init()
    {
        BootTrace.Scope authInitScope = BootTrace.Measure("backend.init.auth_manager");
        try { Singleton<FirebaseAuthManager>.Instance.Initialize(); }
        finally { authInitScope.Dispose(); }

        BootTrace.Scope userDataInitScope = BootTrace.Measure("backend.init.user_data_manager");
        try { Singleton<FirebaseUserDataManager>.Instance.Initialize(); }
        finally { userDataInitScope.Dispose(); }

        BootTrace.Scope serverStatusInitScope = BootTrace.Measure("backend.init.server_status_manager");
        try { Singleton<FirebaseServerStatusManager>.Instance.Initialize(); }
        finally { serverStatusInitScope.Dispose(); }

        BootTrace.Scope rankingInitScope = BootTrace.Measure("backend.init.ranking_manager");
        try { Singleton<FirebaseRankingManager>.Instance.Initialize(); }
        finally { rankingInitScope.Dispose(); }

        BootTrace.Scope mailInitScope = BootTrace.Measure("backend.init.mail_manager");
        try { Singleton<FirebaseMailManager>.Instance.Initialize(); }
        finally { mailInitScope.Dispose(); }

        BootTrace.Scope functionsInitScope = BootTrace.Measure("backend.init.functions_manager");
        try { Singleton<FirebaseFunctionsManager>.Instance.Initialize(); }
        finally { functionsInitScope.Dispose(); }

        // Unsubscribing before subscribing keeps a single handler from this instance attached when
        // Init runs again after a retry or a return to title.
        Singleton<FirebaseAuthManager>.Instance.OnSessionKicked -= HandleSessionKicked;
        Singleton<FirebaseAuthManager>.Instance.OnSessionKicked += HandleSessionKicked;
        Singleton<FirebaseAuthManager>.Instance.OnAccountBanned -= HandleAccountBanned;
        Singleton<FirebaseAuthManager>.Instance.OnAccountBanned += HandleAccountBanned;

        Singleton<PopupManager>.Instance.SetCurrentServer();

        // Once setup is done, moves on to TERMS synchronously.
        NextStep();
    }

    /// <summary>
    /// First pre-boot gate. If the runtime config has not resolved yet, a coroutine polls it once
    /// per frame, with no timeout, and then continues.
    /// </summary>
    private void CheckMinimumVersionBeforeBoot()
    {
        if (!AppRuntimeConfig.IsResolved)
        {
            StartCoroutine(WaitForMinimumVersionBeforeBoot());
            return;
        }

        ContinueAfterMinimumVersionCheck();
    }

    private IEnumerator WaitForMinimumVersionBeforeBoot()
    {
        while (!AppRuntimeConfig.IsResolved)
            yield return null;

        ContinueAfterMinimumVersionCheck();
    }

    /// <summary>
    /// The version check comes first, so an outdated binary gets the update popup even if the
    /// config payload is unusable. With a satisfied version but no loaded config, boot stops after
    /// logging an error and no popup is shown.
    /// </summary>
    private void ContinueAfterMinimumVersionCheck()
    {
        if (!AppRuntimeConfig.IsMinimumVersionSatisfied)
        {
            OpenMinimumVersionPopup(AppReviewMode.MinimumVersion);
            return;
        }

        if (!AppRuntimeConfig.IsLoaded)
        {
            Debug.LogError("[BackendManager] Refusing startup without a valid appConfig payload.");
            return;
        }

        CheckServerStatusBeforeBoot();
    }

    private void OpenMinimumVersionPopup(string minimumVersion)
    {
        Singleton<PopupManager>.Instance.OpenUnique<PopupAppUpdate>(popup =>
        {
            popup.SetData(string.Empty, minimumVersion, true);
        });
    }

    /// <summary>
    /// Boot may pass a maintenance window only with a pass bound to the current maintenance
    /// revision that is active for the current Firebase user. If the session is bound to another
    /// revision, no user id is looked up and the pass counts as invalid.
    /// </summary>
    private void CheckServerStatusBeforeBoot()
    {
        BootTrace.Mark("backend.min_version_ok");

        var maintenanceResponseIsForCurrentSession =
            MaintenanceAccessSession.IsBoundToRevision(AppRuntimeConfig.MaintenanceRevision);
        var boundUserId = maintenanceResponseIsForCurrentSession
            ? FirebaseAuth.DefaultInstance.CurrentUser?.UserId
            : null;
        var hasValidPermit = maintenanceResponseIsForCurrentSession &&
            MaintenanceAccessSession.IsActiveForRevision(
                AppRuntimeConfig.MaintenanceRevision,
                boundUserId
            );
        var canContinueThroughMaintenance = hasValidPermit;

        // An online server skips the pass check. Only an offline server with no valid pass shows
        // the maintenance popup, and boot stops there.
        if (!AppRuntimeConfig.IsServerOnline && !canContinueThroughMaintenance)
        {
            OpenMaintenancePopup(AppRuntimeConfig.MaintenanceTitle, AppRuntimeConfig.MaintenanceMessage);
            return;
        }

        BootTrace.Mark("backend.server_status_ok");

        CheckFirebaseInitializationBeforeBoot();
    }

    /// <summary>
    /// If Firebase has finished initializing but is unavailable, an earlier attempt failed, so
    /// initialization is retried. Otherwise EnsureInitialized starts or reuses it. In both cases
    /// the wait coroutine decides whether boot proceeds. This method is also where boot resumes
    /// after a maintenance pass is granted.
    /// </summary>
    private void CheckFirebaseInitializationBeforeBoot()
    {
        FirebaseManager firebaseManager = Singleton<FirebaseManager>.Instance;
        if (firebaseManager.IsInitializationComplete && !firebaseManager.IsAvailable)
        {
            firebaseManager.RetryInitialization();
        }
        else
        {
            firebaseManager.EnsureInitialized();
        }

        StartCoroutine(WaitForFirebaseInitializationBeforeBoot(firebaseManager));
    }

    /// <summary>
    /// Polls once per frame for up to 15 realtime seconds. Availability, not completion, decides
    /// the outcome: a timeout and a failed initialization both lead to the retry popup, which
    /// restarts the whole sequence through Initialize.
    /// </summary>
    private IEnumerator WaitForFirebaseInitializationBeforeBoot(FirebaseManager firebaseManager)
    {
        BootTrace.Phase("backend.firebase_wait");
        var waitTimer = BootTrace.Begin("backend.firebase_init_wait");
        float deadline = Time.realtimeSinceStartup + FirebaseInitializationTimeoutSeconds;
        while (!firebaseManager.IsInitializationComplete && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        waitTimer.Stop("available=" + firebaseManager.IsAvailable);

        if (!firebaseManager.IsAvailable)
        {
            Debug.LogError("[BackendManager] Firebase initialization failed or timed out.");
            OpenFirebaseInitializationError();
            yield break;
        }

        // Enters INIT from NONE.
        NextStep();
    }

    private void OpenFirebaseInitializationError()
    {
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            (isConfirm) => Initialize());
        Singleton<PopupManager>.Instance.MessageButtonText(
            TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    /// <summary>
    /// The title and message are only written to the log. The popup receives the formatted schedule
    /// and the maintenance revision.
    /// </summary>
    private void OpenMaintenancePopup(string title, string msg)
    {
        Debug.Log($"[BackendManager] Maintenance popup: title=\"{title}\" msg=\"{msg}\"");
        var scheduleForPopup = FormatMaintenanceSchedule(
            AppRuntimeConfig.MaintenanceStartUtcMs,
            AppRuntimeConfig.MaintenanceEndUtcMs
        );
        Singleton<PopupManager>.Instance.OpenUnique<PopupAppUpdate>(
            x => x.SetMaintenanceData(
                scheduleForPopup,
                AppRuntimeConfig.MaintenanceRevision));
    }

    /// <summary>
    /// Tries to get past the maintenance gate with a stored permit. A call made while a
    /// verification is running returns without invoking onComplete. A missing permit, or a revision
    /// of 0 or less, reports false immediately.
    /// </summary>
    public void TryContinueThroughMaintenance(UnityAction<bool> onComplete)
    {
        if (isVerifyingMaintenanceAccess)
            return;

        string permit = MaintenanceAccessCredential.GetPermit();
        int maintenanceRevision = AppRuntimeConfig.MaintenanceRevision;
        if (string.IsNullOrEmpty(permit) || maintenanceRevision <= 0)
        {
            onComplete?.Invoke(false);
            return;
        }

        StartCoroutine(VerifyMaintenanceAccessBeforeBoot(permit, onComplete));
    }

    /// <summary>
    /// Both Firebase and a signed-in user are needed before the server check, because the pass is
    /// bound to a user id. Firebase gets up to 15 seconds and the current user up to 5 more. A
    /// failure at either point reports false and clears the guard.
    /// </summary>
    private IEnumerator VerifyMaintenanceAccessBeforeBoot(
        string permit,
        UnityAction<bool> onComplete
    )
    {
        isVerifyingMaintenanceAccess = true;
        FirebaseManager firebaseManager = Singleton<FirebaseManager>.Instance;
        if (firebaseManager.IsInitializationComplete && !firebaseManager.IsAvailable)
            firebaseManager.RetryInitialization();
        else
            firebaseManager.EnsureInitialized();

        float firebaseDeadline = Time.realtimeSinceStartup + FirebaseInitializationTimeoutSeconds;
        while (!firebaseManager.IsInitializationComplete &&
               Time.realtimeSinceStartup < firebaseDeadline)
        {
            yield return null;
        }

        if (!firebaseManager.IsAvailable)
        {
            isVerifyingMaintenanceAccess = false;
            onComplete?.Invoke(false);
            yield break;
        }

        Firebase.Auth.FirebaseUser user = Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser;
        float authDeadline = Time.realtimeSinceStartup + InitialAuthStateTimeoutSeconds;
        while (user == null && Time.realtimeSinceStartup < authDeadline)
        {
            yield return null;
            user = Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser;
        }

        if (user == null)
        {
            isVerifyingMaintenanceAccess = false;
            onComplete?.Invoke(false);
            yield break;
        }

        // The revision is captured before the call. If it changes while the request is running,
        // the result fails the maintenanceRevision comparison below.
        int requestedRevision = AppRuntimeConfig.MaintenanceRevision;
        Singleton<FirebaseFunctionsManager>.Instance.VerifyMaintenanceAccess(
            permit,
            requestedRevision,
            result =>
            {
                isVerifyingMaintenanceAccess = false;
                // Every condition must hold: the server authorized the pass, for the same
                // revision, with an expiry still in the future in UTC milliseconds, and the local
                // config is still loaded and version-satisfied. For example, a result with
                // authorized true but an expiresAt one second in the past is rejected.
                bool authorized = result != null &&
                    result.authorized &&
                    result.maintenanceRevision == requestedRevision &&
                    result.expiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
                    AppRuntimeConfig.IsLoaded &&
                    AppRuntimeConfig.IsMinimumVersionSatisfied;

                if (!authorized)
                {
                    onComplete?.Invoke(false);
                    return;
                }

                // Binds the pass to this revision, expiry and user. CheckServerStatusBeforeBoot
                // and HandleServerMaintenanceDetected read that binding later.
                MaintenanceAccessSession.Activate(
                    requestedRevision,
                    result.expiresAt,
                    user.UserId
                );
                onComplete?.Invoke(true);
                // The expiry watcher keeps running for the session. Boot resumes at the Firebase
                // gate rather than repeating the maintenance check.
                StartCoroutine(EnforceMaintenanceAccessExpiry(
                    requestedRevision,
                    result.expiresAt
                ));
                CheckFirebaseInitializationBeforeBoot();
            },
            _ =>
            {
                isVerifyingMaintenanceAccess = false;
                onComplete?.Invoke(false);
            }
        );
    }

    /// <summary>
    /// Checks once per realtime second. If the session is still bound to the same revision when the
    /// expiry passes, this is handled as newly detected maintenance. If the binding changed before
    /// expiry, the loop exits and nothing happens.
    /// </summary>
    private IEnumerator EnforceMaintenanceAccessExpiry(
        int maintenanceRevision,
        long expiresAtUtcMs
    )
    {
        while (MaintenanceAccessSession.IsBoundToRevision(maintenanceRevision) &&
               DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < expiresAtUtcMs)
        {
            yield return new WaitForSecondsRealtime(1f);
        }

        if (MaintenanceAccessSession.IsBoundToRevision(maintenanceRevision))
            HandleServerMaintenanceDetected(maintenanceRevision);
    }

    /// <summary>
    /// 점검 메시지 아래에 노출할 점검 일정 문자열을 생성.
    /// 로컬 시간 "yyyy-MM-dd HH:mm" 표기 + 괄호 prefix. start/end는 epoch ms (UTC).
    /// - start>0, end>0: "(yyyy-MM-dd HH:mm ~ yyyy-MM-dd HH:mm)"
    /// - start>0, end=0: "(시작: yyyy-MM-dd HH:mm)"
    /// - start=0, end>0: "(종료 예정: yyyy-MM-dd HH:mm)"
    /// - 둘 다 0: "" (단일 메시지 폴백)
    /// </summary>
    private static string FormatMaintenanceSchedule(long startUtcMs, long endUtcMs)
    {
        // Any value of 0 or below counts as unset, and negative values take the same branch as 0.
        // Conversion uses the device's local time zone.
        string startLocal = startUtcMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(startUtcMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : null;
        string endLocal = endUtcMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(endUtcMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : null;

        if (startLocal == null && endLocal == null) return string.Empty;
        if (startLocal != null && endLocal != null) return $"({startLocal} ~ {endLocal})";
        if (startLocal != null) return $"(시작: {startLocal})";
        return $"(종료 예정: {endLocal})";
    }

    /// <summary>
    /// 세션이 강제 종료되었을 때 호출.
    /// 현재 상태에 관계없이 title 씬으로 이동하여 재로그인 유도.
    /// </summary>
    private void HandleSessionKicked()
    {
        Debug.LogWarning("[BackendManager] 세션 강제 종료 감지 — 타이틀로 이동합니다.");
        GoTitle();
    }

    /// <summary>
    /// Empty or whitespace-only reasons become a fixed default text. Other reasons are trimmed, and
    /// their angle brackets are replaced with full-width ones so the popup does not parse them as
    /// rich-text tags.
    /// </summary>
    private void HandleAccountBanned(string reason)
    {
        if (isHandlingAccountBan)
            return;

        isHandlingAccountBan = true;
        string normalizedReason = string.IsNullOrWhiteSpace(reason)
            ? "관리자 차단"
            : reason.Trim().Replace("<", "＜").Replace(">", "＞");
        Debug.LogWarning("[BackendManager] 계정 차단 감지 — 인증과 계정 리스너를 종료합니다.");
        // Sign-out happens immediately. Only the popup waits until the scene has settled.
        PrepareTitleLogin();
        StartCoroutine(ReturnToTitleForAccountBan(normalizedReason));
    }

    /// <summary>
    /// Waits for any running scene transition, loads the title scene if needed, and waits for its
    /// load callback. It then parks the state at LOGIN so the login buttons can start a new
    /// TryBeginTitleLogin. The ban latch is released only when the popup is dismissed.
    /// </summary>
    private IEnumerator ReturnToTitleForAccountBan(string reason)
    {
        while (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            yield return null;

        if (Singleton<CustomSceneManager>.Instance.CurrentScene != CustomSceneManager.Scene.Title)
        {
            bool titleLoaded = false;
            Singleton<CustomSceneManager>.Instance.GoScene(
                CustomSceneManager.Scene.Title,
                () => titleLoaded = true);

            while (!titleLoaded)
                yield return null;
        }

        state = STATE.LOGIN;
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("MainTitle/LoginFail/Name"),
            reason,
            false,
            _ =>
            {
                isHandlingAccountBan = false;
                ShowLoginSelection();
            });
    }

    /// <summary>
    /// Starts the notification manager on the first call only, as guarded by isInitRealtime.
    /// </summary>
    public void InitializeRealtime()
    {
        if (isInitRealtime)
            return;

        isInitRealtime = true;

        Singleton<BackendNotificationManager>.Instance.Initialize();
    }

    /// <summary>
    /// Both the terms flag and the privacy flag must be stored as 1. Otherwise the terms popup
    /// opens with NextStep as its callback, and boot pauses at TERMS until the popup calls it.
    /// </summary>
    private void CheckTermsBeforeLogin()
    {
        bool termsAccepted = PlayerPrefs.HasKey("ACCEPT_TERMS") && PlayerPrefs.GetInt("ACCEPT_TERMS") == 1 &&
                             PlayerPrefs.HasKey("ACCEPT_PRIVACY") && PlayerPrefs.GetInt("ACCEPT_PRIVACY") == 1;

        if (!termsAccepted)
        {
            if (Singleton<TitleManager>.HasInstance)
                Singleton<TitleManager>.Instance.StartTitleAni();

            Singleton<PopupManager>.Instance.Open<PopupTerms>(x => x.SetCallback(NextStep));
            BootTrace.ReportInteractive("terms_popup");
            BootTrace.Phase("waiting_user.terms");
        }
        else
        {
            NextStep();
        }
    }

    /// <summary>
    /// With no stored decision, consent is recorded as false. With a stored decision, the ad
    /// manager is initialized. Boot never waits at this step.
    /// </summary>
    private void CheckAdsConsentBeforeLogin()
    {
        if (!Singleton<ADManager>.Instance.HasConsentDecision)
            Singleton<ADManager>.Instance.SetConsentDecision(false);
        else
            Singleton<ADManager>.Instance.Initialize();

        NextStep();
    }

    /// <summary>
    /// A sign-out flag of 1 means the user signed out earlier. The login choice is shown instead of
    /// signing in automatically.
    /// </summary>
    private void CheckAutoLogin()
    {
        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.UpdateStateText("Login..");

        // 어떤 상황에서도 임시로 저장된 갱신 시간은 지우기
        PlayerPrefs.DeleteKey("DRAW_ACCOUNT_TIME");

        if (PlayerPrefs.HasKey("IS_SIGN_OUT") && PlayerPrefs.GetInt("IS_SIGN_OUT") == 1)
        {
            ShowLoginSelection();
        }
        else
        {
            StartCoroutine(ContinueAutoLoginWhenAuthReady());
        }
    }

    /// <summary>
    /// Waits up to 5 seconds for Firebase Auth to report its restored state. On timeout no guest
    /// account is created and the login choice is shown. If no user is restored, a silent guest
    /// login runs; a restored user is checked through DoCheckLogin.
    /// </summary>
    private IEnumerator ContinueAutoLoginWhenAuthReady()
    {
        var authWaitTimer = BootTrace.Begin("backend.auth_state_wait");
        float deadline = Time.realtimeSinceStartup + InitialAuthStateTimeoutSeconds;
        while (!Singleton<FirebaseAuthManager>.Instance.IsInitialAuthStateReady &&
               Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        authWaitTimer.Stop(
            "ready=" + Singleton<FirebaseAuthManager>.Instance.IsInitialAuthStateReady +
            " loggedIn=" + Singleton<FirebaseAuthManager>.Instance.IsLoggedIn);

        if (!Singleton<FirebaseAuthManager>.Instance.IsInitialAuthStateReady)
        {
            Debug.LogWarning("[BackendManager] Initial Firebase Auth state timed out — automatic guest login blocked.");
            ShowLoginSelection();
            yield break;
        }

        if (!Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
        {
            // 자동 로그인 — 익명 계정 생성. 유저 선택지 없이 바로.
            SilentGuestLogin();
            yield break;
        }

        DoCheckLogin();
    }

    /// <summary>
    /// Three outcomes. Success moves on to LOGIN_COMPLETE. A hard failure shows the login choice. A
    /// transient failure is retried once after a delay before the network popup offers manual
    /// retries.
    /// </summary>
    private void DoCheckLogin()
    {
        var loginTimer = System.Diagnostics.Stopwatch.StartNew();
        Singleton<FirebaseAuthManager>.Instance.CheckAutoLogin(
            onSuccess: () =>
            {
                BootTrace.Mark("backend.check_auto_login", "ok took=" + loginTimer.ElapsedMilliseconds + "ms");
                autoLoginTransientRetryCount = 0;
                isLogin = true;
                NextStep();
            },
            onFail: () =>
            {
                BootTrace.Mark("backend.check_auto_login", "fail took=" + loginTimer.ElapsedMilliseconds + "ms");
                autoLoginTransientRetryCount = 0;
                ShowLoginSelection();
            },
            onTransientFail: () =>
            {
                BootTrace.Mark("backend.check_auto_login", "transient_fail took=" + loginTimer.ElapsedMilliseconds + "ms, retry " + autoLoginTransientRetryCount + "/" + AutoLoginTransientRetryLimit);
                // Example: a first transient failure (count 0, below the limit of 1) raises the
                // count to 1 and retries in 2 seconds. A second one finds 1 not below 1, resets
                // the count to 0 and opens the popup.
                if (autoLoginTransientRetryCount < AutoLoginTransientRetryLimit)
                {
                    autoLoginTransientRetryCount++;
                    StartCoroutine(RetryCheckLoginAfterDelay());
                }
                else
                {
                    autoLoginTransientRetryCount = 0;
                    OpenAutoLoginNetworkError();
                }
            }
        );
    }

    private IEnumerator RetryCheckLoginAfterDelay()
    {
        yield return Yielders.Get(AutoLoginTransientRetryDelaySeconds);
        DoCheckLogin();
    }

    /// <summary>
    /// Each popup retry starts a fresh DoCheckLogin with the retry counter at 0, so it again gets
    /// one automatic delayed retry.
    /// </summary>
    private void OpenAutoLoginNetworkError()
    {
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            (isConfirm) => DoCheckLogin());
        Singleton<PopupManager>.Instance.MessageButtonText(
            TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    /// <summary>
    /// Does nothing outside the title scene, where there is no TitleManager. Otherwise it shows the
    /// login buttons and restarts the title animation.
    /// </summary>
    private void ShowLoginSelection()
    {
        if (!Singleton<TitleManager>.HasInstance)
            return;

        Singleton<TitleManager>.Instance.UpdateStateText(TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing"));
        Singleton<TitleManager>.Instance.ShowLoginButton(true);
        Singleton<TitleManager>.Instance.StartTitleAni();

        BootTrace.Mark("backend.login_selection_shown");
        BootTrace.ReportInteractive("login_popup");
        BootTrace.Phase("waiting_user.login");
    }
    /// <summary>
    /// Public entry for the Google login button and for RetryLastLogin. It records the method for
    /// later retries before starting.
    /// </summary>
    public void GoogleLogin()
    {

        lastLoginMethod = "google";
        DoGoogleLogin();
    }

    /// <summary>
    /// Returns silently if the title login context is not ready or auth is busy. Otherwise the
    /// native sign-in runs in a coroutine under a fresh request version.
    /// </summary>
    public void DoGoogleLogin()
    {
        if (!TryBeginTitleLogin(out int requestVersion, out string requestUid))
            return;

        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.UpdateStateText(TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing"));

        LogLoginTry("google");
        StartCoroutine(GoogleSignInCoroutine(requestVersion, requestUid));
    }

    /// <summary>
    /// Static and free of side effects. A login request counts only in the title scene and only
    /// while the step is LOGIN.
    /// </summary>
    public static bool IsTitleLoginContext(bool inTitle, STATE loginState)
    {
        return inTitle && loginState == STATE.LOGIN;
    }

    /// <summary>
    /// The title also counts as current during a switch to Title with no current scene, provided
    /// Unity's active scene is already named "Title".
    /// </summary>
    private bool IsTitleLoginReady
    {
        get
        {
            if (!Singleton<CustomSceneManager>.HasInstance)
                return false;

            bool inTitle = Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Title ||
                (Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.NONE &&
                 Singleton<CustomSceneManager>.Instance.TargetScene == CustomSceneManager.Scene.Title &&
                 UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Title");

            return IsTitleLoginContext(inTitle, state);
        }
    }

    /// <summary>
    /// Manual and silent guest logins pass allowPendingGuestRetry, so only the guest-specific busy
    /// flag blocks them; Google and Apple are blocked by any auth work. On success the version is
    /// bumped, which invalidates all earlier title requests, and the current Firebase user id is
    /// recorded. On refusal, requestVersion holds the unchanged value and callers return without
    /// using it.
    /// </summary>
    private bool TryBeginTitleLogin(out int requestVersion, out string requestUid, bool allowPendingGuestRetry = false)
    {
        requestVersion = titleLoginRequestVersion;
        requestUid = null;

        if (!IsTitleLoginReady || !Singleton<FirebaseAuthManager>.HasInstance ||
            (allowPendingGuestRetry ?
                Singleton<FirebaseAuthManager>.Instance.IsGuestLoginBusy :
                Singleton<FirebaseAuthManager>.Instance.IsAuthBusy))
        {
            return false;
        }

        requestVersion = ++titleLoginRequestVersion;
        requestUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        return true;
    }

    /// <summary>
    /// A callback is current only if no newer request or step change has bumped the version, and
    /// the title login context still holds.
    /// </summary>
    private bool IsCurrentTitleLoginRequest(int requestVersion)
    {
        return requestVersion == titleLoginRequestVersion && IsTitleLoginReady;
    }

    /// <summary>
    /// This overload also requires the Firebase user id to equal the one captured when the request
    /// began, compared ordinally. Two nulls are equal, so an attempt started with no user stays
    /// valid while no one signs in.
    /// </summary>
    private bool IsCurrentTitleLoginRequest(int requestVersion, string requestUid)
    {
        return IsCurrentTitleLoginRequest(requestVersion) &&
            Singleton<FirebaseAuthManager>.HasInstance &&
            string.Equals(
                requestUid,
                Singleton<FirebaseAuthManager>.Instance.UserId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Obtains a Google ID token without touching the step machine or the title request versions.
    /// onResult receives success, error text and token.
    /// </summary>
    public void RequestGoogleIdToken(UnityAction<bool, string, string> onResult)
    {
        StartCoroutine(RequestGoogleIdTokenCoroutine(onResult));
    }

    /// <summary>
    /// Polls the plugin's sign-in task once per frame. Only a completed task with a non-empty ID
    /// token counts as success. Every failure path reports through GoogleLoginCallback with error
    /// text that ClassifyGoogleSignInError later sorts into buckets.
    /// </summary>
    private IEnumerator GoogleSignInCoroutine(int requestVersion, string requestUid)
    {
        if (!ConfigureGoogleSignIn(out string configurationError))
        {
            GoogleLoginCallback(requestVersion, requestUid, false, configurationError, "");
            yield break;
        }

        var signInTask = Google.GoogleSignIn.DefaultInstance.SignIn();
        yield return new WaitUntil(() => signInTask.IsCompleted);

        if (signInTask.IsFaulted || signInTask.IsCanceled)
        {
            var exception = signInTask.Exception?.GetBaseException();
            // Reads a Status property by reflection when the exception type has one. That puts the
            // plugin's status code into the error text as "status:<value> " without referencing
            // the exception type at compile time.
            var status = exception?.GetType().GetProperty("Status")?.GetValue(exception)?.ToString();
            var statusPrefix = status != null ? $"status:{status} " : "";
            var error = $"{statusPrefix}{exception?.Message ?? "Google Sign-In cancelled or failed"}";
            Debug.LogError($"[BackendManager] GoogleSignInCoroutine failed: {error}");
            GoogleLoginCallback(requestVersion, requestUid, false, error, "");
            yield break;
        }

        if (signInTask.Result == null || string.IsNullOrEmpty(signInTask.Result.IdToken))
        {
            GoogleLoginCallback(requestVersion, requestUid, false, "Google Sign-In completed without an ID token.", "");
            yield break;
        }

        GoogleLoginCallback(requestVersion, requestUid, true, "", signInTask.Result.IdToken);
    }

    /// <summary>
    /// Same flow as GoogleSignInCoroutine, but without the reflected status prefix; results go
    /// straight to the caller.
    /// </summary>
    private IEnumerator RequestGoogleIdTokenCoroutine(UnityAction<bool, string, string> onResult)
    {
        if (!ConfigureGoogleSignIn(out string configurationError))
        {
            onResult?.Invoke(false, configurationError, "");
            yield break;
        }

        var signInTask = Google.GoogleSignIn.DefaultInstance.SignIn();
        yield return new WaitUntil(() => signInTask.IsCompleted);

        if (signInTask.IsFaulted || signInTask.IsCanceled)
        {
            string error = signInTask.Exception?.GetBaseException()?.Message ??
                           "Google Sign-In cancelled or failed";
            Debug.LogError($"[BackendManager] RequestGoogleIdTokenCoroutine failed: {error}");
            onResult?.Invoke(false, error, "");
            yield break;
        }

        if (signInTask.Result == null || string.IsNullOrEmpty(signInTask.Result.IdToken))
        {
            onResult?.Invoke(false, "Google Sign-In completed without an ID token.", "");
            yield break;
        }

        onResult?.Invoke(true, "", signInTask.Result.IdToken);
    }

    /// <summary>
    /// Configures Google Sign-In at most once per process. A repeat call with the same client id
    /// succeeds without touching the plugin, and a different id is refused. An exception whose
    /// message says the default instance already exists is treated as success and recorded with
    /// this client id.
    /// </summary>
    private static bool ConfigureGoogleSignIn(out string error)
    {
        error = null;
        string webClientId = "YOUR_GOOGLE_WEB_CLIENT_ID.apps.googleusercontent.com";

        if (googleSignInConfigured)
        {
            if (googleSignInConfiguredClientId == webClientId)
                return true;

            error = "Google Sign-In configuration already exists with a different client ID.";
            Debug.LogError($"[BackendManager] {error}");
            return false;
        }

        if (string.IsNullOrEmpty(webClientId))
        {
            error = "Google Sign-In Web Client ID is not configured for this environment.";
            Debug.LogError($"[BackendManager] {error}");
            return false;
        }

        try
        {
            Google.GoogleSignIn.Configuration = new Google.GoogleSignInConfiguration
            {
                RequestIdToken = true,
                WebClientId = webClientId,
            };
            googleSignInConfigured = true;
            googleSignInConfiguredClientId = webClientId;
            return true;
        }
        catch (Exception e)
        {
            string rawError = e.GetBaseException().Message;
            if (rawError.Contains("DefaultInstance already created"))
            {
                googleSignInConfigured = true;
                googleSignInConfiguredClientId = webClientId;
                return true;
            }

            error = rawError;
            Debug.LogError($"[BackendManager] Google Sign-In configuration failed: {rawError}");
            return false;
        }
    }

    /// <summary>
    /// Checks both version and uid before doing anything, so a result that arrives after another
    /// attempt, a step change or an account switch is dropped. A native failure shows a
    /// Google-specific popup and re-shows the buttons. A token is exchanged for a Firebase login;
    /// if that fails, the user is offered a retry of the last method.
    /// </summary>
    private void GoogleLoginCallback(int requestVersion, string requestUid, bool isSuccess, string errorMessage = "", string idToken = "")
    {
        if (!IsCurrentTitleLoginRequest(requestVersion, requestUid))
            return;

        if (!isSuccess)
        {
            GameLog.Diagnostic("AuthTrace", "Google native sign-in failed: " + errorMessage);
            LogLoginFailure("google", ClassifyGoogleSignInError(errorMessage));
            Singleton<PopupManager>.Instance.Message(TextManager.Get("MainTitle/LoginFail/Name"),
                TextManager.Get("MainTitle/GoogleLoginFail/Desc"),
                false,
                (isConfirm) =>
                {
                    // The popup may be dismissed long after the failure, so the request is checked
                    // again before the buttons are shown.
                    if (!IsCurrentTitleLoginRequest(requestVersion))
                        return;

                    if (Singleton<TitleManager>.HasInstance)
                        Singleton<TitleManager>.Instance.ShowLoginButton(true);
                });
            return;
        }

        Singleton<FirebaseAuthManager>.Instance.GoogleLogin(idToken,
            onSuccess: () =>
            {
                // Only the version is checked here. Once Firebase has signed in, the uid captured
                // at the start may no longer match.
                if (!IsCurrentTitleLoginRequest(requestVersion))
                    return;

                LogLoginSuccess("google");
                isLogin = true;
                NextStep();
            },
            onFail: () =>
            {
                if (!IsCurrentTitleLoginRequest(requestVersion))
                    return;

                LogLoginFailure("google");
                ShowLoginFailureRetry(RetryLastLogin);
            });
    }

    /// <summary>
    /// Copied from the auth manager by GetGamerID and RefreshAuthenticationState, and cleared on
    /// title return. It does not follow later auth changes by itself.
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    /// <summary>
    /// Re-reads the user id and auth state. A non-empty id is forwarded to Firebase as the
    /// analytics user id.
    /// </summary>
    public void RefreshAuthenticationState()
    {
        gamerId = Singleton<FirebaseAuthManager>.Instance.UserId;
        IsAuthenticated = Singleton<FirebaseAuthManager>.Instance.IsAuthenticated;
        if (Singleton<FirebaseManager>.HasInstance && !string.IsNullOrEmpty(gamerId))
            Singleton<FirebaseManager>.Instance.SetUserId(gamerId);
    }

    public void AppleLogin()
    {

        lastLoginMethod = "apple";
        DoAppleLogin();
    }

    /// <summary>
    /// Uses the same request gate and version checks as Google. Here the native Apple flow and the
    /// Firebase login are a single auth-manager call, and a failure shows an Apple-specific popup
    /// instead of a retry prompt.
    /// </summary>
    public void DoAppleLogin()
    {
        if (!TryBeginTitleLogin(out int requestVersion, out string requestUid))
            return;

        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.UpdateStateText(TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing"));

        LogLoginTry("apple");
        Singleton<FirebaseAuthManager>.Instance.AppleNativeLogin(
            onSuccess: () =>
            {
                if (!IsCurrentTitleLoginRequest(requestVersion))
                    return;

                LogLoginSuccess("apple");
                isLogin = true;
                NextStep();
            },
            onFail: () =>
            {
                if (!IsCurrentTitleLoginRequest(requestVersion))
                    return;

                LogLoginFailure("apple");
                Singleton<PopupManager>.Instance.Message(TextManager.Get("MainTitle/LoginFail/Name"),
                    TextManager.Get("MainTitle/AppleLoginFail/Desc"),
                    false,
                    (isConfirm) =>
                    {
                        if (!IsCurrentTitleLoginRequest(requestVersion))
                            return;

                        if (Singleton<TitleManager>.HasInstance)
                            Singleton<TitleManager>.Instance.ShowLoginButton(true);
                    });
            }
        );
    }

    public void GuestLogin()
    {

        lastLoginMethod = "guest";
        DoGuestLogin();
    }

    /// <summary>
    /// Asks for confirmation first. The request is claimed before the popup opens, so on confirm
    /// the callback re-checks version, uid and the guest busy flag. Cancelling does nothing
    /// further.
    /// </summary>
    public void DoGuestLogin()
    {
        if (!TryBeginTitleLogin(out int requestVersion, out string requestUid, true))
            return;

        Singleton<PopupManager>.Instance.Message(TextManager.Get("MainTitle/LoginCheck/Name"),
            TextManager.Get("MainTitle/LoginCheck/Desc"),
            true,
            (isConfirm) =>
            {
                if (isConfirm &&
                    IsCurrentTitleLoginRequest(requestVersion, requestUid) &&
                    !Singleton<FirebaseAuthManager>.Instance.IsGuestLoginBusy)
                {
                    LogLoginTry("guest");
                    Singleton<FirebaseAuthManager>.Instance.GuestLogin(
                        onSuccess: () =>
                        {
                            if (!IsCurrentTitleLoginRequest(requestVersion))
                                return;

                            LogLoginSuccess("guest");
                            isLogin = true;
                            NextStep();
                        },
                        onFail: () =>
                        {
                            if (!IsCurrentTitleLoginRequest(requestVersion))
                                return;

                            LogLoginFailure("guest");
                            ShowLoginFailureRetry(RetryLastLogin);
                        }
                    );
                }
            });
    }

    /// <summary>완전 익명 UID 자동 생성 (유저 선택지 없이 바로 로그인).</summary>
    private void SilentGuestLogin()
    {
        // Claims a request the same way as the manual guest login. If the title is not ready or a
        // guest login is already running, the automatic login is skipped.
        if (!TryBeginTitleLogin(out int requestVersion, out string requestUid, true))
            return;

        lastLoginMethod = "guest";
        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.UpdateStateText(TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing"));

        LogLoginTry("guest");
        var guestLoginTimer = BootTrace.Begin("backend.silent_guest_login");
        Singleton<FirebaseAuthManager>.Instance.GuestLogin(
            onSuccess: () =>
            {
                guestLoginTimer.Stop("ok");
                if (!IsCurrentTitleLoginRequest(requestVersion))
                    return;

                // Set only on this silent path, and only if auth is ready, logged in and anonymous
                // after the call. Manual and provider logins never set it, and both title-return
                // paths clear it.
                IsFreshAutoGuest = Singleton<FirebaseAuthManager>.Instance.IsInitialAuthStateReady &&
                                   Singleton<FirebaseAuthManager>.Instance.IsLoggedIn &&
                                   Singleton<FirebaseAuthManager>.Instance.IsAnonymous;
                LogLoginSuccess("guest");
                isLogin = true;
                NextStep();
            },
            onFail: () =>
            {
                guestLoginTimer.Stop("fail");
                if (!IsCurrentTitleLoginRequest(requestVersion))
                    return;

                LogLoginFailure("guest");
                // The retry calls SilentGuestLogin directly rather than RetryLastLogin, which
                // would show the guest confirmation popup.
                ShowLoginFailureRetry(SilentGuestLogin);
            }
        );
    }

    /// <summary>이번 세션이 자동 익명 로그인으로 들어온 것이면 true.
    /// 구글/애플/수동 게스트 로그인은 false.</summary>
    public bool IsFreshAutoGuest { get; private set; }
    /// <summary>
    /// Called once the community server is resolved. NextStep runs first, entering CHART and
    /// starting the chart load. The sign-out flag is cleared afterwards, so the next launch logs in
    /// automatically.
    /// </summary>
    private void LoginComplete()
    {
        NextStep();

        PlayerPrefs.SetInt("IS_SIGN_OUT", 0);

        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.StartTitleAni();
    }

    /// <summary>
    /// 로그인 최종 실패 시 호출. 로그인 선택지를 다시 노출하고
    /// 타이틀 애니로 복귀한다. reason은 미사용 — 시그니처만 유지.
    /// </summary>
    private void LoginFail(string reason = "")
    {
        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.ShowLoginButton(true);

        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.StartTitleAni();
    }

    /// <summary>
    /// Confirming runs the supplied retry action. Declining falls back to LoginFail, which re-shows
    /// the login buttons.
    /// </summary>
    private void ShowLoginFailureRetry(Action onRetry)
    {
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("MainTitle/LoginFail/Name"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            true,
            isConfirm =>
            {
                if (isConfirm)
                    onRetry?.Invoke();
                else
                    LoginFail();
            });
        Singleton<PopupManager>.Instance.MessageButtonText(
            TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    /// <summary>
    /// Retries go through the public entry points, so a guest retry shows its confirmation popup
    /// again and every retry takes a new request version.
    /// </summary>
    private void RetryLastLogin()
    {
        switch (lastLoginMethod)
        {
            case "google": GoogleLogin(); break;
            case "apple": AppleLogin(); break;
            case "guest": GuestLogin(); break;
            default: LoginFail(); break;
        }
    }

    /// <summary>
    /// The crash trace is marked every time. The analytics event is sent only when a
    /// FirebaseManager exists.
    /// </summary>
    private void LogLoginTry(string method)
    {
        IosStartupCrashTrace.Mark("login.begin");
        if (Singleton<FirebaseManager>.HasInstance)
            Singleton<FirebaseManager>.Instance.LogEvent("log_login_try", "method", method);
    }

    private void LogLoginSuccess(string method)
    {
        IosStartupCrashTrace.Mark("login.success");
        if (Singleton<FirebaseManager>.HasInstance)
            Singleton<FirebaseManager>.Instance.LogEvent("log_login_suc", "method", method);
    }

    /// <summary>
    /// An explicit reason takes priority. Otherwise the auth manager's last failure reason is used,
    /// and "unknown" when none is available.
    /// </summary>
    private void LogLoginFailure(string method, string explicitReason = null)
    {
        IosStartupCrashTrace.Mark("login.failed");
        if (!Singleton<FirebaseManager>.HasInstance)
            return;

        string reason = explicitReason;
        if (string.IsNullOrEmpty(reason))
        {
            reason = Singleton<FirebaseAuthManager>.HasInstance
                ? Singleton<FirebaseAuthManager>.Instance.LastLoginFailureReason ?? "unknown"
                : "unknown";
        }

        Singleton<FirebaseManager>.Instance.LogEvent(
            "log_login_fail",
            new FirebaseManager.LogParam("method", method),
            new FirebaseManager.LogParam("reason", reason));
    }

    /// <summary>
    /// Sorts free-text errors into buckets for analytics by case-insensitive substring; the first
    /// match wins. For example, "status:12501 cancelled" gives "cancel", and "status:10: developer
    /// error" gives "config". Empty text and anything unmatched give "sdk".
    /// </summary>
    private static string ClassifyGoogleSignInError(string errorMessage)
    {
        if (string.IsNullOrEmpty(errorMessage)) return "sdk";
        string e = errorMessage.ToLowerInvariant();
        if (e.Contains("cancel") || e.Contains("12501")) return "cancel";
        if (e.Contains("not installed")) return "not_installed";
        if (e.Contains("without an id token") || e.Contains("null token")) return "no_token";
        if (e.Contains("apinotconnected") || (e.Contains("play") && e.Contains("service"))) return "play_services";
        if (e.Contains("client id") || e.Contains("configuration") || e.Contains("developer")
            || e.Contains("10:") || e.Contains("12500")) return "config";
        if (e.Contains("network") || e.Contains("timeout") || e.Contains("7:")) return "network";
        return "sdk";
    }
    /// <summary>
    /// The LOGIN_COMPLETE step. Copies the user id and auth state, then runs post-login setup. On
    /// failure it handles three cases: a just-completed withdrawal (sign out and show buttons), a
    /// ban (ban flow), or anything else (suspend account listeners and offer a retry). On success,
    /// boot waits for the community server to resolve.
    /// </summary>
    private void GetGamerID()
    {
        gamerId = Singleton<FirebaseAuthManager>.Instance.UserId;
        IsAuthenticated = Singleton<FirebaseAuthManager>.Instance.IsAuthenticated;

        if (Singleton<FirebaseManager>.HasInstance && !string.IsNullOrEmpty(gamerId))
            Singleton<FirebaseManager>.Instance.SetUserId(gamerId);

        Singleton<FirebaseAuthManager>.Instance.PostLoginSetup(onDone: (ok) =>
        {
            if (!ok)
            {
                if (Singleton<FirebaseAuthManager>.Instance.ConsumeCompletedWithdrawalLogin())
                {
                    PrepareTitleLogin();
                    LoginFail();
                    return;
                }

                Debug.LogWarning("[BackendManager] PostLoginSetup 실패(밴 계정 또는 미로그인) — 로그인 중단");
                if (Singleton<FirebaseAuthManager>.Instance.IsBanned)
                    HandleAccountBanned(Singleton<FirebaseAuthManager>.Instance.BanReason);
                else
                {
                    Singleton<FirebaseAuthManager>.Instance.SuspendAccountStateListeners();
                    // Returning to LOGIN makes IsTitleLoginReady true again, so the login buttons
                    // can start a new attempt if the user declines the retry.
                    state = STATE.LOGIN;
                    ShowLoginFailureRetry(GetGamerID);
                }
                return;
            }

            ResolveCommunityServerAfterLogin();
        });
    }

    /// <summary>
    /// Re-resolves the community server outside of boot for the requested group. Unlike the login
    /// path, it keeps the current assignment until a valid one arrives and only logs failures.
    /// </summary>
    public void RefreshCommunityServerAssignment()
    {
        Singleton<FirebaseFunctionsManager>.Instance.ResolveCommunityServer(
            CommunityServerRouter.RequestedGroup,
            result =>
            {
                if (result == null ||
                    !CommunityServerRouter.TryApplyAssignment(
                        result.communityServer,
                        result.logicalServerId,
                        result.rankingPoolId,
                        result.chatChannelId))
                {
                    Debug.LogWarning("[BackendManager] Community server refresh returned an invalid assignment.");
                    return;
                }

                Debug.Log("[BackendManager] Community server refreshed: logical=" +
                    CommunityServerRouter.CurrentLogicalServerId);
            },
            error => Debug.LogWarning("[BackendManager] Community server refresh failed: " + error));
    }

    /// <summary>
    /// Clears any previous assignment first so no earlier account's server remains. A valid
    /// assignment is required before notices start and boot continues. An invalid result or an
    /// error opens a retry popup whose callback always retries.
    /// </summary>
    private void ResolveCommunityServerAfterLogin()
    {
        CommunityServerRouter.ClearAssignment();
        Singleton<FirebaseFunctionsManager>.Instance.ResolveCommunityServer(
            CommunityServerRouter.RequestedGroup,
            result =>
            {
                if (result == null ||
                    !CommunityServerRouter.TryApplyAssignment(
                        result.communityServer,
                        result.logicalServerId,
                        result.rankingPoolId,
                        result.chatChannelId))
                {
                    Debug.LogError("[BackendManager] Invalid logical server assignment.");
                    ShowCommunityServerRetry();
                    return;
                }

                Debug.Log("[BackendManager] Community server assigned: " + result.communityServer
                    + " logical=" + CommunityServerRouter.CurrentLogicalServerId
                    + ", ranking=" + CommunityServerRouter.CurrentRankingPoolId
                    + ", chat=" + CommunityServerRouter.CurrentChatChannelId
                    + ", requested=" + CommunityServerRouter.RequestedGroup
                    + ", created=" + result.created);
                Singleton<FirebaseNoticeManager>.Instance.Initialize();
                LoginComplete();
            },
            error =>
            {
                Debug.LogWarning("[BackendManager] Logical server resolution failed: " + error);
                ShowCommunityServerRetry();
            });
    }

    private void ShowCommunityServerRetry()
    {
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            _ => ResolveCommunityServerAfterLogin());
        Singleton<PopupManager>.Instance.MessageButtonText(
            TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    public void SetServerPush(bool on)
    {
    }


    public string gamerId { get; private set; }

    /// <summary>
    /// True when a nickname is set and does not start with the generated default. Without a gamer
    /// id the default cannot be built, so any non-empty nickname counts as set. Example: an id
    /// starting "abcdef12" gives the default "USERabcdef", so both "USERabcdef" and "USERabcdef7"
    /// return false.
    /// </summary>
    public bool isNickName
    {
        get
        {
            string nickname = Singleton<FirebaseAuthManager>.Instance.Nickname;
            if (string.IsNullOrEmpty(nickname)) return false;
            // 닉네임이 기본값(USER{uid앞6자})이면 미설정으로 간주
            if (string.IsNullOrEmpty(gamerId)) return true;
            return !nickname.StartsWith(FreeNick, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Prefers the auth manager's cached nickname and falls back to the PlayerData table while the
    /// cache is empty. Returns an empty string rather than null.
    /// </summary>
    public string nickName
    {
        get
        {
            string nickname = Singleton<FirebaseAuthManager>.Instance.Nickname;
            if (string.IsNullOrEmpty(nickname))
            {
                // Firebase 캐시 미준비 시 보조 소스: PlayerData
                var pd = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
                if (pd != null && pd.nickname != null) return pd.nickname;
            }
            return nickname ?? string.Empty;
        }
    }

    public struct ResultCheckNickname
    {
        public bool success;
        public string message;
    }

    /// <summary>
    /// Checks run in order: trimmed length of 2 to 12, allowed characters, forbidden words, then a
    /// server duplicate check. The first failing rule ends the check with its localized message, so
    /// only locally valid names reach the server. Length counts UTF-16 code units, so a
    /// two-syllable Hangul name passes at exactly 2.
    /// </summary>
    public void CheckNickname(string nickname, UnityAction<ResultCheckNickname> callback)
    {
        ResultCheckNickname result = new ResultCheckNickname();
        nickname = nickname?.Trim() ?? string.Empty;

        if (nickname.Length < 2)
        {
            result.success = false;
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/Text_Limit");
            callback?.Invoke(result);
            return;
        }
        if (nickname.Length > 12)
        {
            result.success = false;
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/Text_Limit");
            callback?.Invoke(result);
            return;
        }

        // 특수문자, 이모지 등 허용 안 되는 문자 검사
        string refreshAllowNickname = System.Text.RegularExpressions.Regex.Replace(
            nickname, "[^a-zA-Z0-9가-힇ぁ-ゔァ-ヴー々〆〤一-龥]", "",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        // Every character outside the allowed class is deleted and the result is compared with the
        // input. If anything was removed, such as an inner space or an emoji, the name is
        // rejected.
        if (refreshAllowNickname != nickname)
        {
            result.success = false;
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/Null");
            callback?.Invoke(result);
            return;
        }

        // 금지어 체크
        if (Singleton<ChatFilterManager>.Instance.ContainsForbiddenWordForNickname(nickname))
        {
            result.success = false;
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/ForbiddenWord");
            callback?.Invoke(result);
            return;
        }

        HasServerNickname(nickname, (bool isDuplicate) =>
        {
            if (isDuplicate)
            {
                result.success = false;
                result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/Already_Exists");
            }
            else
            {
                result.success = true;
                result.message = TextManager.Get("nickname_ok");
            }
            callback?.Invoke(result);
        });
    }
    /// <summary>
    /// Inverts the availability answer: the callback receives true when the name is already taken.
    /// </summary>
    public void HasServerNickname(string nickName, UnityAction<bool> callback)
    {
        Singleton<FirebaseAuthManager>.Instance.CheckNicknameDuplicate(nickName, isAvailable =>
        {
            callback?.Invoke(!isAvailable);
        });
    }

    /// <summary>
    /// Asks the server function to change the nickname. On failure it reloads the stored nickname
    /// and treats an exact match as success, which covers a change that was applied even though an
    /// error came back. Otherwise the error text chooses the message. Every stage is dropped if the
    /// account view changed in the meantime.
    /// </summary>
    public void UpdateNickName(string nickName, UnityAction<ResultCheckNickname> callback)
    {
        nickName = nickName?.Trim() ?? string.Empty;
        int generation = accountViewGeneration;

        Singleton<FirebaseFunctionsManager>.Instance.ChangeNickname(nickName,
            onSuccess: newNick =>
            {
                if (generation != accountViewGeneration)
                    return;

                ResultCheckNickname result = new ResultCheckNickname();
                result.success = true;
                result.message = TextManager.Get("nickname_ok");
                callback?.Invoke(result);
            },
            onFail: err =>
            {
                if (generation != accountViewGeneration)
                    return;

                Singleton<FirebaseAuthManager>.Instance.LoadNickname(
                    loadedNickname =>
                    {
                        if (generation != accountViewGeneration)
                            return;

                        if (string.Equals(loadedNickname, nickName, StringComparison.Ordinal))
                        {
                            var result = new ResultCheckNickname();
                            result.success = true;
                            result.message = TextManager.Get("nickname_ok");
                            callback?.Invoke(result);
                            return;
                        }

                        callback?.Invoke(CreateNicknameFailureResult(err));
                    },
                    _ =>
                    {
                        if (generation != accountViewGeneration)
                            return;

                        callback?.Invoke(CreateNicknameFailureResult(err));
                    });
            });
    }

    /// <summary>
    /// Maps server error text by case-insensitive substring. Already-exists variants,
    /// forbidden_word and invalid-argument variants get their own messages. Anything else,
    /// including null, becomes the network error text.
    /// </summary>
    private ResultCheckNickname CreateNicknameFailureResult(string error)
    {
        var result = new ResultCheckNickname();
        result.success = false;
        var normalized = (error ?? string.Empty).ToLowerInvariant();
        if (normalized.Contains("already-exists") ||
            normalized.Contains("alreadyexists") ||
            normalized.Contains("already exists"))
        {
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/Already_Exists");
        }
        else if (normalized.Contains("forbidden_word"))
        {
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/ForbiddenWord");
        }
        else if (normalized.Contains("invalid-argument") ||
                 normalized.Contains("invalidargument"))
        {
            result.message = TextManager.Get("MainTitle/NickName/Unavailable/Desc/Text_Limit");
        }
        else
        {
            result.message = TextManager.Get("Popup/SystemMsg/Network_Error/Desc");
        }
        return result;
    }

    /// <summary>
    /// Builds the default nickname: "USER" plus the first six characters of the id before the first
    /// hyphen. gamerId must be set, and that first part must have at least six characters, or
    /// Substring throws.
    /// </summary>
    public string FreeNick
    {
        get
        {
            return "USER" + gamerId.Split('-').First().Substring(0, 6);
        }
    }

    /// <summary>
    /// Has the server assign the default nickname. Success means a non-empty nickname came back. A
    /// stale account view gets no callback at all.
    /// </summary>
    public void SkipNickname(UnityAction<bool> onComplete = null)
    {
        int generation = accountViewGeneration;
        Singleton<FirebaseFunctionsManager>.Instance.EnsureDefaultNickname(
            onSuccess: nickname =>
            {
                if (generation != accountViewGeneration)
                    return;

                var success = !string.IsNullOrEmpty(nickname);
                onComplete?.Invoke(success);
            },
            onFail: _ =>
            {
                if (generation != accountViewGeneration)
                    return;

                onComplete?.Invoke(false);
            });
    }

    /// <summary>
    /// The CHART step. Completion advances to DATA. An error shows a popup whose callback retries
    /// the whole chart load.
    /// </summary>
    public void GetChartList()
    {
        Debug.Log("GetChartList");
        Singleton<FirebaseChartManager>.Instance.GetAllCharts(
            onComplete: () => NextStep(),
            onError: () =>
            {
                Singleton<PopupManager>.Instance.Message(
                    TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
                    TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
                    false,
                    (isConfirm) => GetChartList());
            });
    }

    public void LoadStringChart()
    {
    }

    /// <summary>
    /// Handles one chart per call after waiting a frame, then starts itself again for the next
    /// index. When the index passes the end, a non-empty needSavelist leads to
    /// GetServerChartAndSave and an empty one to NextStep. Title progress steps are added in both
    /// cases.
    /// </summary>
    IEnumerator CheckLocalChartAndSave()
    {
        yield return Yielders.EndOfFrame;

        if (currentChartIdx < currentChartInfos.Count)
        {
            ChartInfo chartInfo = currentChartInfos[currentChartIdx];
            if (reloadCharts != null && reloadCharts.Contains(chartInfo.name))
            {
                if (chartInfo.selectedFileId > 0)
                    needSavelist.Add(chartInfo);

                currentChartIdx++;
                StartCoroutine(CheckLocalChartAndSave());
                yield break;
            }

            bool needServerCheck = false;
            // Local chart data is considered only while GameManager.deleteSave is false.
            if (Singleton<GameManager>.Instance.deleteSave == false)
            {
                try
                {
                    string path = null;
                    if (!string.IsNullOrEmpty(path))
                    {
                        needServerCheck = true;

                        // search / load json
                        Singleton<DataManager>.Instance.LoadedChartData(chartInfo.name, path);
                        Singleton<TitleManager>.Instance.StepProgress(1);
                        currentChartIdx++;
                        StartCoroutine(CheckLocalChartAndSave());
                    }
                }
                catch (Exception)
                {
                    Singleton<TitleManager>.Instance.StepProgress(1);
                    currentChartIdx++;
                    StartCoroutine(CheckLocalChartAndSave());
                    yield break;
                }
            }

            if (needServerCheck == false)
            {
                if (chartInfo.selectedFileId > 0)
                    needSavelist.Add(chartInfo);

                currentChartIdx++;
                StartCoroutine(CheckLocalChartAndSave());
            }
        }
        else
        {
            // Keeps the title's progress total consistent. With a download, one step is added here
            // and one in GetServerChartAndSave; with nothing queued, both steps are added at once.
            if (needSavelist.Count > 0)
            {
                currentChartIdx = 0;
                Singleton<TitleManager>.Instance.AddStep(1);
                StartCoroutine(GetServerChartAndSave());
                if (Singleton<TitleManager>.HasInstance)
                    Singleton<TitleManager>.Instance.StartIntro();
            }
            else
            {
                Singleton<TitleManager>.Instance.AddStep(2);
                if (Singleton<TitleManager>.HasInstance)
                    Singleton<TitleManager>.Instance.StartIntro();

                NextStep();
            }
        }

    }

    /// <summary>
    /// Waits one frame, adds the second progress step and advances to DATA.
    /// </summary>
    IEnumerator GetServerChartAndSave()
    {
        yield return Yielders.EndOfFrame;

        Singleton<TitleManager>.Instance.AddStep(1);
        NextStep();
    }

    /// <summary>
    /// The DATA step. Any pending save from an earlier session is recovered before user data is
    /// loaded. A failure at either point shows a retry popup that starts again here.
    /// </summary>
    public void GetMyDatas()
    {
        if (Singleton<TitleManager>.HasInstance)
            Singleton<TitleManager>.Instance.BeginPlayerDataLoading();

        IosStartupCrashTrace.Mark("pending_save_recovery.begin");
        Singleton<FirebaseUserDataManager>.Instance.RecoverPendingSaveIfAny(
            LoadMyDatasAfterRecovery,
            ShowMyDataLoadRetry);
    }

    /// <summary>
    /// After all tables load, the analytics user id is set. If a title screen exists, its
    /// player-data completion runs first and then calls CompleteMyDatasAfterGuild.
    /// </summary>
    private void LoadMyDatasAfterRecovery()
    {
        IosStartupCrashTrace.Mark("player_data.load_begin");
        Singleton<FirebaseUserDataManager>.Instance.LoadAllUserData(
            onComplete: () =>
            {
                IosStartupCrashTrace.Mark("player_data.loaded");
                SetUserId();

                if (Singleton<TitleManager>.HasInstance)
                    Singleton<TitleManager>.Instance.CompleteLoadPlayerData(CompleteMyDatasAfterGuild);
                else
                    CompleteMyDatasAfterGuild();
            },
            onFail: ShowMyDataLoadRetry);
    }

    /// <summary>
    /// Final data pass before COMPLETE. It refreshes derived player data and applies the catch-up.
    /// It syncs the battle score unless the data was just repaired, saves, and aligns the
    /// new-mission arrays with the chart. The connect analytics events are sent after NextStep
    /// returns.
    /// </summary>
    private void CompleteMyDatasAfterGuild()
    {
        IosStartupCrashTrace.Mark("player_data.finalize_begin");
        Singleton<DataManager>.Instance.UpdatePlayerData(false);
        Singleton<DataManager>.Instance.ApplyRingEnhanceCatchUp();

        if (Singleton<DataManager>.Instance.ConsumeUserDataCorruptionRepairRankSync())
        {
            // Repaired storage intentionally omits derived display fields; defer rank rewrites.
            Singleton<DataManager>.Instance.ResetContaminatedRankingDerivedState();
        }
        else
        {
            double battleScore = Singleton<StatusManager>.Instance.UpdateBattleScore();
            var playerData = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
            if (playerData != null)
            {
                // BattleScore를 PlayerData에 동기화.
                playerData.BattleScore = battleScore;
                playerData.SaveData(false, true);
            }
        }

        // 랭커 데이터 보기가 아닌 경우에만 유저 데이터 저장
        if (string.IsNullOrEmpty(Singleton<PopupManager>.Instance.GetRankerIndate()))
        {
            Singleton<DataManager>.Instance.SaveUserData(false);
        }
        else { Singleton<DataManager>.Instance.SaveAllData(); }

        CheckNewMissionData();

        NextStep();

        IosStartupCrashTrace.Mark("log_game_connect.begin");
        Singleton<FirebaseManager>.Instance.Log("log_game_connect");
        IosStartupCrashTrace.Mark("af_game_connect.begin");
        Singleton<FirebaseManager>.Instance.Log("af_game_connect");
        IosStartupCrashTrace.Mark("connect_events.returned");
    }

    /// <summary>
    /// Shared failure handler for recovery and loading. Retry starts again from pending-save
    /// recovery.
    /// </summary>
    private void ShowMyDataLoadRetry()
    {
        IosStartupCrashTrace.Mark("player_data.retry_shown");
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            (isConfirm) => GetMyDatas());
        Singleton<PopupManager>.Instance.MessageButtonText(
            TextManager.Get("Popup/SystemMsg/Network_Error/Btn/Retry"), "", "");
    }

    /// <summary>
    /// Creates the new-mission arrays once, if the const table's condition allows it, then resizes
    /// existing arrays to the chart's row count. Condition 0 always creates. Conditions 1, 2 and 3
    /// create only while player level, guide index or normal stage index is at or below the value;
    /// for example type 1 with value 10 creates at level 10 but not at 11. Other types create
    /// nothing.
    /// </summary>
    private void CheckNewMissionData()
    {
        User.MissionData userData = Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData");

        if (userData.NewMissionIds == null)
        {
            int conditionType = (int)Singleton<DataManager>.Instance.GetConstValue("NewMission_Progress_Condition_Type");
            int conditionValue = (int)Singleton<DataManager>.Instance.GetConstValue("NewMission_Progress_Condition_Value");

            switch (conditionType)
            {
                case 0:
                    {
                        userData.CreateNewMission();
                        break;
                    }
                case 1:
                    {
                        if (Singleton<DataManager>.Instance.GetPlayerLevel() <= conditionValue)
                            userData.CreateNewMission();
                        break;
                    }
                case 2:
                    {
                        if (Singleton<DataManager>.Instance.GetGuideIdx() <= conditionValue)
                            userData.CreateNewMission();
                        break;
                    }
                case 3:
                    {
                        if (Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal) <= conditionValue)
                            userData.CreateNewMission();
                        break;
                    }
            }
        }

        Chart.NewMissionTable newMissionTable = Singleton<DataManager>.Instance.GetChart<Chart.NewMissionTable>("NewMission");
        // Arrays are rebuilt only when their length differs from the chart's row count. More rows
        // go through InsertArray and fewer through RemoveArray, with counts and received flags
        // passed along.
        if (userData.NewMissionIds != null && userData.NewMissionIds.Length != newMissionTable.rows.Length)
        {
            Util.ChangeArray bef_arr = userData.NewMissionIds.Length < newMissionTable.rows.Length ?
                Util.InsertArray(newMissionTable.rows.Select(x => x.NewMissionTable_Id).ToArray(), userData.NewMissionIds.Select(x => x).ToList(), null, null, userData.NewMissionCounts.Select(x => x).ToList(), userData.NewMissionReceives.Select(x => x).ToList(), null) :
                Util.RemoveArray(newMissionTable.rows.Select(x => x.NewMissionTable_Id).ToArray(), userData.NewMissionIds.Select(x => x).ToList(), null, null, userData.NewMissionCounts.Select(x => x).ToList(), userData.NewMissionReceives.Select(x => x).ToList(), null);

            // The three arrays are refilled from the same helper result, which keeps ids, counts
            // and received flags index-aligned before saving.
            userData.NewMissionIds = new int[bef_arr.target.Length];
            userData.NewMissionCounts = new double[bef_arr.double1.Length];
            userData.NewMissionReceives = new bool[bef_arr.bool1.Length];

            for (int i = 0; i < bef_arr.target.Length; i++)
            {
                userData.NewMissionIds[i] = bef_arr.target[i];
                userData.NewMissionCounts[i] = bef_arr.double1[i];
                userData.NewMissionReceives[i] = bef_arr.bool1[i];
            }

            userData.SaveData(false, true);
        }
    }


    /// <summary>
    /// Falls back to the auth manager's id if GetGamerID did not set one.
    /// </summary>
    private void SetUserId()
    {
        if (string.IsNullOrEmpty(gamerId))
            gamerId = Singleton<FirebaseAuthManager>.Instance.UserId;

        // Crashlytics/Analytics 유저 ID 설정
        if (Singleton<FirebaseManager>.HasInstance)
            Singleton<FirebaseManager>.Instance.SetUserId(gamerId);
    }

    public void CheckAccessToken()
    {
    }

    /// <summary>
    /// Does not write immediately. It notifies the status and content-lock systems, then queues the
    /// table in the user data manager with the force flag.
    /// </summary>
    public void SaveTable(UserData userData, bool force = false, bool async = false)
    {
        StatusManager.NotifyUserDataSaved(userData);
        ContentLockManager.NotifyUserDataChanged(userData?.tableName);
        Singleton<FirebaseUserDataManager>.Instance.Enqueue(userData, force);
    }

    /// <summary>
    /// Starts an asynchronous flush of queued tables inside a profiler marker. Nothing here waits
    /// for the flush to finish.
    /// </summary>
    public void TransactionTable(bool async = false)
    {
        using (PerfMarkers.SaveTransaction.Auto())
        {
            Singleton<FirebaseUserDataManager>.Instance.FlushAsync();
        }
    }

    /// <summary>
    /// Sends the error-connect event tagged with the method name whenever a FirebaseManager exists.
    /// The message itself goes only to the Unity log.
    /// </summary>
    public void FBLog(string errorMsg = "", string methodName = "")
    {
        if (Singleton<FirebaseManager>.HasInstance)
            Singleton<FirebaseManager>.Instance.Log("log_error_connect", new FirebaseManager.LogParam("ref", methodName));
        if (!string.IsNullOrEmpty(errorMsg))
            Debug.LogWarning($"[FBLog] {methodName}: {errorMsg}");
    }

    /// <summary>
    /// Call this when the displayed account changes. Bumping accountViewGeneration and
    /// mailReceiptVersion turns every pending callback into a no-op. The rest clears caches,
    /// in-flight flags, queued guild-shop popups and the receipt watchdog. A pending automatic
    /// guild-shop callback is discarded without being invoked.
    /// </summary>
    public void ResetAccountViewState()
    {
        accountViewGeneration++;
        rankRewardCache.Invalidate();
        CancelBattleScoreSync();
        summonInFlight = false;
        summonRequestId++;
        saveTransactionCompleteCallback = null;
        isWaitMailList = false;
        isWaitRankMailList = false;
        mailReceiptVersion++;
        isReceivingMail = false;
        automaticGuildShopDone = null;
        ClearGuildShopPresentations();
        receiptOwnsLoading = false;
        if (mailReceiptWatchdog != null)
            StopCoroutine(mailReceiptWatchdog);
        mailReceiptWatchdog = null;
    }

    /// <summary>
    /// Flushes synchronously, then invokes the stored callback unless the account view changed
    /// during the flush.
    /// </summary>
    public void SaveTransactionComplete(UnityAction callback)
    {
        int generation = accountViewGeneration;
        saveTransactionCompleteCallback = callback;
        Singleton<FirebaseUserDataManager>.Instance.FlushSync(() =>
        {
            if (generation != accountViewGeneration)
                return;
            saveTransactionCompleteCallback?.Invoke();
            saveTransactionCompleteCallback = null;
        });
    }

    public void GetMailList()
    {
        RefreshMailList(true);
    }

    /// <summary>
    /// showLoading is false for refreshes that follow a receipt. While a receipt is running, the
    /// loading popup is neither opened nor closed, because the receipt owns it. The finally block
    /// clears the in-flight flag even if updating the mailbox throws. A stale result returns
    /// without touching the flag, which the reset has already cleared.
    /// </summary>
    private void RefreshMailList(bool showLoading)
    {
        int generation = accountViewGeneration;
        if (isWaitMailList)
            return;

        isWaitMailList = true;
        bool ownsLoading = showLoading && !isReceivingMail;
        if (ownsLoading)
            Singleton<PopupManager>.Instance.Loading("", false, 2f);

        Singleton<FirebaseMailManager>.Instance.GetMailList(false, list =>
        {
            if (generation != accountViewGeneration)
                return;

            try
            {
                Singleton<PopupManager>.Instance.GetCurrentPopup<PopupMailbox>()?.SetMailData(list);
                if (Singleton<AlertManager>.HasInstance)
                    Singleton<AlertManager>.Instance.SetHasMail(FirebaseMailManager.ContainsUnreceivedMail(list));
            }
            finally
            {
                isWaitMailList = false;
                if (ownsLoading && !isReceivingMail)
                    Singleton<PopupManager>.Instance.CloseLoading();
            }
        },
        () =>
        {
            if (generation != accountViewGeneration)
                return;

            isWaitMailList = false;
            if (ownsLoading && !isReceivingMail)
            {
                Singleton<PopupManager>.Instance.CloseLoading();
                ShowMailConnectionError();
            }
        });
    }

    /// <summary>
    /// Same single-flight pattern for ranking reward mail, without a loading popup. The result
    /// updates the idle-rank popup and the ranking reward alert.
    /// </summary>
    public void GetRankMailList()
    {
        int generation = accountViewGeneration;
        if (isWaitRankMailList)
            return;

        isWaitRankMailList = true;
        Singleton<FirebaseMailManager>.Instance.GetMailList(true, list =>
        {
            if (generation != accountViewGeneration)
                return;

            isWaitRankMailList = false;
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonDetailIdleRank>()?.SetRewardMail(list);
            if (Singleton<AlertManager>.HasInstance)
                Singleton<AlertManager>.Instance.SetHasRankingReward(FirebaseMailManager.ContainsUnreceivedMail(list));
        }, () =>
        {
            if (generation == accountViewGeneration)
                isWaitRankMailList = false;
        });
    }

    public void HasRankReward(UnityAction<bool> hasCallback = null)
    {
        Singleton<FirebaseMailManager>.Instance.HasUnreceivedMail(true, hasCallback);
    }

    public void HasMail(UnityAction<bool> hasCallback = null)
    {
        Singleton<FirebaseMailManager>.Instance.HasUnreceivedMail(false, hasCallback);
    }

    private static void ShowMailConnectionError()
    {
        Singleton<PopupManager>.Instance.SimpleMessage(
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"));
    }

    /// <summary>
    /// Waits up to 45 seconds for the receipt to finish or be superseded. On timeout it only
    /// releases the UI. isReceivingMail stays true, so the claim keeps blocking new receipts until
    /// FinishMailReceipt or ResetAccountViewState.
    /// </summary>
    private IEnumerator WatchMailReceipt(int version)
    {
        const float maximumUiWaitSeconds = 45f;
        bool completed = false;
        yield return MailOperationWait.Until(
            () => !isReceivingMail || version != mailReceiptVersion,
            value => completed = value,
            maximumUiWaitSeconds,
            null);
        if (completed || version != mailReceiptVersion)
            yield break;

        mailReceiptWatchdog = null;
        Debug.LogWarning("[MAILDBG] phase=receipt_ui_timeout pending receipt retained");
        if (receiptOwnsLoading)
            Singleton<PopupManager>.Instance.CloseLoading();
        receiptOwnsLoading = false;
        ShowMailConnectionError();
    }

    /// <summary>
    /// The single end point of a receipt. A stale version or a second call returns without effect,
    /// so one finish runs per receipt. An automatic guild-shop receipt reports through its callback
    /// and refreshes the mail list only on success. A manual receipt shows an error on failure and
    /// always refreshes.
    /// </summary>
    private void FinishMailReceipt(int version, bool success)
    {
        if (version != mailReceiptVersion || !isReceivingMail)
            return;

        isReceivingMail = false;
        if (mailReceiptWatchdog != null)
            StopCoroutine(mailReceiptWatchdog);
        mailReceiptWatchdog = null;
        if (receiptOwnsLoading)
            Singleton<PopupManager>.Instance.CloseLoading();
        receiptOwnsLoading = false;
        System.Action<bool> deliveryDone = automaticGuildShopDone;
        automaticGuildShopDone = null;
        if (!success && deliveryDone == null)
            ShowMailConnectionError();
        if (deliveryDone != null) deliveryDone(success);
        if (deliveryDone == null || success)
            RefreshMailList(false);
    }

    /// <summary>
    /// Claims one mail and passes ValidateMailRewardPayload to the mail manager. On success it
    /// branches on the claim protocol. Guild boss and ranking mail (5 and 6) only confirm. Guild
    /// shop mail (4) runs its own fulfillment. Arena ticket mail shows a popup. Other mail applies
    /// its rewards directly, or inside a critical save when a durable purchase grant is involved.
    /// </summary>
    public void ReceiveMail(string mailId, string title)
    {
        if (isReceivingMail || Singleton<FirebaseMailManager>.Instance.HasPendingClaim)
            return;

        isReceivingMail = true;
        int version = ++mailReceiptVersion;
        Debug.Log("[MAILDBG] phase=receive_request mailId=" + mailId);
        receiptOwnsLoading = true;
        Singleton<PopupManager>.Instance.Loading("", false, 0f);
        mailReceiptWatchdog = StartCoroutine(WatchMailReceipt(version));
        Singleton<FirebaseMailManager>.Instance.ReceiveMail(mailId, ValidateMailRewardPayload,
        mail =>
        {
            // These protocols apply no rewards in this method. Receiving only shows a
            // confirmation, and a guild ranking mail also refreshes guild data.
            if (mail.claimProtocolVersion == 5 || mail.claimProtocolVersion == 6)
            {
                if (version != mailReceiptVersion || !isReceivingMail)
                    return;
                Singleton<PopupManager>.Instance.SimpleMessage(
                    mail.claimProtocolVersion == 6
                        ? "길드 랭킹 보상 수령을 확인했습니다."
                        : "길드 보스 보상 수령을 확인했습니다."
                );
                FinishMailReceipt(version, true);
                if (mail.claimProtocolVersion == 6)
                    Singleton<GuildManager>.Instance.Refresh(null);
                return;
            }
            if (mail.claimProtocolVersion == 4)
            {
                ReceiveGuildShopMail(mail, version);
                return;
            }
            // Built as a delegate so the same code can run directly or inside
            // ExecuteCriticalMutation. Structured v2 mail whose grants no longer resolve throws,
            // and callers turn that into a failed receipt. Legacy mail converts each item.
            System.Action applyRewards = () =>
            {
                Debug.Log($"[MAILDBG] phase=reward_resolve_start mailId={mail.mailId} "
                    + $"isV2={mail.isV2} legacyItems={(mail.items != null ? mail.items.Count : 0)} "
                    + $"grants={(mail.grants != null ? mail.grants.Count : 0)}");
                var rewards = new List<CostItem.Data>();
                var recoveredPurchaseRewards = new List<CostItem.Data>();
                if (mail.isV2)
                {
                    if (!TryResolveStructuredMailRewards(mail, rewards, true, recoveredPurchaseRewards))
                        throw new System.InvalidOperationException(
                            "Mail rewards are no longer valid.");
                }
                else if (mail.items != null)
                {
                    foreach (var reward in mail.items)
                        rewards.Add(ToCostItemData(reward));
                }
                Debug.Log($"[MAILDBG] phase=reward_resolve_done mailId={mail.mailId} "
                    + $"directRewards={rewards.Count} purchaseRewards={recoveredPurchaseRewards.Count}");
                ApplyAdminMailRewards(rewards, recoveredPurchaseRewards);
                // Records the grant id in ShopData within the same mutation. HasFulfillmentGrant
                // reads it to skip a second application.
                if (mail.RequiresDurablePurchaseFulfillment)
                    Singleton<DataManager>.Instance
                        .GetTable<User.ShopData>("ShopData")
                        .RecordFulfillmentGrant(mail.grantId);
            };

            // Arena reset ticket mail shows the ticket count in a reward popup and finishes the
            // receipt at once, without going through applyRewards.
            if (mail.IsArenaResetTicketMail)
            {
                // 아레나 초기화 티켓 우편은 보상 팝업을 띄우고 바로 수령을 완료한다.
                Singleton<PopupManager>.Instance.Open<PopupReward>(popup =>
                {
                    popup.SetData(new CostItem.Data()
                    {
                        type = CostItem.Type.COST,
                        costType = Chart.CostType.ArenaResetTicket,
                        amount = mail.ticketCount
                    });
                });
                FinishMailReceipt(version, true);
                return;
            }

            // Non-durable mail applies its rewards directly. An exception, such as rewards that no
            // longer resolve, marks the receipt as failed.
            if (!mail.RequiresDurablePurchaseFulfillment)
            {
                try
                {
                    applyRewards();
                    FinishMailReceipt(version, true);
                }
                catch (System.Exception exception)
                {
                    Debug.LogError("[MAILDBG] phase=reward_apply_fail error="
                        + exception.GetType().Name);
                    FinishMailReceipt(version, false);
                }
                return;
            }
            // For durable purchase grants, the rewards and the grant marker are applied inside a
            // critical mutation that skips work already marked. The server is told the fulfillment
            // is complete only after that save succeeded.
            var currentShopData =
                Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
            Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() =>
            {
                if (currentShopData.HasFulfillmentGrant(mail.grantId))
                    return;
                applyRewards();
            },
            saved =>
            {
                if (!saved)
                {
                    FinishMailReceipt(version, false);
                    return;
                }
                CompletePurchaseRecoveryMail(mail, success =>
                    FinishMailReceipt(version, success));
            });
        },
        () =>
        {
            Debug.LogWarning("[MAILDBG] BackendManager.ReceiveMail onFail (읽기실패/이미수령/mark실패)");
            FinishMailReceipt(version, false);
        });
    }

    /// <summary>
    /// Strips a "v2:" prefix to get the storage id, so "v2:abc" becomes "abc". The stored attempt
    /// id is cleared only after the server confirms completion.
    /// </summary>
    private void CompletePurchaseRecoveryMail(FirebaseMailManager.MailItem mail,
        UnityAction<bool> onDone)
    {
        string storageMailId = mail.mailId.StartsWith("v2:", StringComparison.Ordinal)
            ? mail.mailId.Substring(3)
            : mail.mailId;
        Singleton<FirebaseFunctionsManager>.Instance.CompletePurchaseRecoveryMailFulfillment(
            storageMailId,
            mail.fulfillmentAttemptId,
            result =>
            {
                Debug.Log("[MAILDBG] phase=complete_fulfillment_ok mailId=" + storageMailId);
                Singleton<FirebaseMailManager>.Instance.ClearPurchaseRecoveryAttemptId(
                    storageMailId);
                onDone?.Invoke(true);
            },
            error =>
            {
                Debug.LogWarning("[MAILDBG] phase=complete_fulfillment_fail mailId=" + storageMailId);
                onDone?.Invoke(false);
            });
    }

    /// <summary>
    /// The numeric type decides how id is read: a cost type enum value for COST, an item type id
    /// for every other type.
    /// </summary>
    private CostItem.Data ToCostItemData(FirebaseMailManager.RewardItem item)
    {
        var data = new CostItem.Data();
        data.type = (CostItem.Type)item.type;
        if (data.type == CostItem.Type.COST)
            data.costType = (Chart.CostType)item.id;
        else
            data.typeId = item.id;
        data.amount = item.count;
        return data;
    }

    /// <summary>
    /// Legacy mail always passes. Guild protocols 6, 5 and 4 must parse for the current user. Other
    /// v2 mail must resolve its grants in a dry run that collects into a throwaway list and applies
    /// no purchase recovery.
    /// </summary>
    private bool ValidateMailRewardPayload(FirebaseMailManager.MailItem mail)
    {
        if (!mail.isV2)
            return true;
        if (mail.claimProtocolVersion == 6)
        {
            return GuildRankingMailProtocol.TryRead(
                mail,
                Singleton<FirebaseAuthManager>.Instance.UserId,
                out var _);
        }
        if (mail.claimProtocolVersion == 5)
        {
            return GuildBossMailProtocol.TryRead(
                mail,
                Singleton<FirebaseAuthManager>.Instance.UserId,
                out var _);
        }
        if (mail.claimProtocolVersion == 4)
        {
            return GuildShopMailProtocol.TryReadMail(
                mail,
                Singleton<FirebaseAuthManager>.Instance.UserId,
                out var _);
        }
        return TryResolveStructuredMailRewards(mail, new List<CostItem.Data>(),
            false, null);
    }

    /// <summary>
    /// Coins a mail may grant directly: every cost type except None, the arena reset ticket, guild
    /// material and server-owned types.
    /// </summary>
    private static bool IsOrdinaryMailCoin(Chart.CostType type)
    {
        return type != Chart.CostType.None &&
            type != Chart.CostType.ArenaResetTicket &&
            type != Chart.CostType.GuildMTL &&
            !Chart.IsServerOwnedCostType(type);
    }

    /// <summary>
    /// Checks a mail's grants one at a time, and a single bad grant returns false. Counts must be
    /// between 1 and int.MaxValue. A coin grant needs a matching ordinary coin row. A shop grant
    /// must have a count of exactly 1, be marked as purchase recovery and point to a cash-priced
    /// shop row. Any other kind fails.
    /// </summary>
    private bool TryResolveStructuredMailRewards(
        FirebaseMailManager.MailItem mail,
        List<CostItem.Data> rewards,
        bool applyPurchaseRecovery,
        List<CostItem.Data> recoveredPurchaseRewards)
    {
        if (mail.grants == null)
            return false;
        var coinTable = Singleton<DataManager>.Instance.GetChart<Chart.CoinTable>("Coin");
        var shopTable = Singleton<DataManager>.Instance.GetChart<Chart.ShopTable>("Shop");
        foreach (var grant in mail.grants)
        {
            if (grant.count <= 0 || grant.count > int.MaxValue)
                return false;
            if (grant.kind == "coin")
            {
                var coin = coinTable.rows.SingleOrDefault(x => x.CoinTable_Id == grant.coinTableId);
                if (coin == null || !IsOrdinaryMailCoin(coin.CoinTable_Title))
                    return false;
                rewards.Add(new CostItem.Data
                {
                    type = CostItem.Type.COST,
                    costType = coin.CoinTable_Title,
                    amount = grant.count
                });
            }
            else if (grant.kind == "shop" && grant.count == 1)
            {
                var shop = shopTable.rows.SingleOrDefault(x => x.ShopTable_ID == grant.shopTableId);
                if (!grant.purchaseRecovery || shop == null ||
                    shop.Price_Type != Chart.ShopPriceType.Cash)
                    return false;
                // In apply mode, each recovered purchase is granted through ShopData and counted
                // toward the shop purchase mission. Durable grants use a per-item id
                // "grantId_shopId", for example "g1_501"; otherwise the grant id itself is used.
                if (applyPurchaseRecovery)
                {
                    User.ShopData shopData =
                        Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
                    string recoveryGrantId = mail.RequiresDurablePurchaseFulfillment
                        ? $"{mail.grantId}_{shop.ShopTable_ID}"
                        : mail.grantId;
                    recoveredPurchaseRewards?.AddRange(shopData.RecoverPurchaseFromAdminMail(
                        shop, recoveryGrantId));
                    Singleton<DataManager>.Instance.UpdateMissionCount(
                        Chart.MissionType.Shop_Purchase_Count, 1, shop.ShopTable_ID, true);
                }
            }
            else
                return false;
        }
        return true;
    }

    /// <summary>
    /// Direct rewards are charged here. Purchase rewards were already granted during resolution and
    /// are only added for display. With nothing to show, the tables are still flushed if purchase
    /// recovery ran, and no popup opens.
    /// </summary>
    private void ApplyAdminMailRewards(List<CostItem.Data> rewards,
        List<CostItem.Data> alreadyAppliedRewards = null)
    {
        Debug.Log($"[MAILDBG] phase=reward_apply_start directRewards={rewards?.Count ?? 0} "
            + $"purchaseRewards={alreadyAppliedRewards?.Count ?? 0}");
        List<CostItem.Data> displayRewards = new List<CostItem.Data>();
        if (rewards != null)
        {
            Singleton<DataManager>.Instance.ChargeCost(rewards);
            displayRewards.AddRange(rewards);
        }

        if (alreadyAppliedRewards != null)
            displayRewards.AddRange(alreadyAppliedRewards);

        if (displayRewards.Count == 0)
        {
            if (alreadyAppliedRewards != null)
                TransactionTable(false);
            Debug.Log("[MAILDBG] phase=reward_apply_done displayRewards=0");
            return;
        }

        Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(displayRewards, 4);

        TransactionTable(false);

        Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(displayRewards));
        Debug.Log($"[MAILDBG] phase=reward_apply_done displayRewards={displayRewards.Count}");
    }

    /// <summary>
    /// Claims all normal mail in one server call. Guild boss and ranking mail are skipped for
    /// rewards. v2 rewards are resolved and applied in one batch, and legacy items go to
    /// ReceiveAllShopMailData. The mail list is fetched again after both success and failure.
    /// </summary>
    public void ReceiveMailAll()
    {
        if (isReceivingMail || Singleton<FirebaseMailManager>.Instance.HasPendingClaim)
            return;

        Singleton<PopupManager>.Instance.Loading("", false, 2f);
        Singleton<FirebaseMailManager>.Instance.ReceiveAllMail(
            false,
            ValidateMailRewardPayload,
            mails =>
        {
            var rewards = new List<CostItem.Data>();

            var structuredRewards = new List<CostItem.Data>();
            var _purchaseRewards = new List<CostItem.Data>();

            foreach (var mail in mails)
            {
                if (mail.claimProtocolVersion == 5 || mail.claimProtocolVersion == 6)
                    continue;
                if (mail.isV2)
                {
                    TryResolveStructuredMailRewards(
                        mail,
                        structuredRewards,
                        true,
                        _purchaseRewards);
                }
                else
                {
                    foreach (var item in mail.items)
                        rewards.Add(ToCostItemData(item));
                }
            }
            ApplyAdminMailRewards(structuredRewards, _purchaseRewards);
            if (mails.Any(mail => mail.claimProtocolVersion == 6))
                Singleton<GuildManager>.Instance.Refresh(null);

            Singleton<DataManager>.Instance.ReceiveAllShopMailData(string.Empty, rewards);

            GetMailList();
        },
            () =>
            {
                Singleton<PopupManager>.Instance.CloseLoading();
                // 실패 후에도 서버 상태를 재동기화한다.
                GetMailList();
            });
    }

    /// <summary>
    /// Claims every ranking reward mail and charges the legacy items of all of them at once. The
    /// reward lists in any open ranking popups are then cleared.
    /// </summary>
    public void ReceiveRankRewardAll(string title)
    {
        Singleton<PopupManager>.Instance.Loading("", false, 2f);
        Singleton<FirebaseMailManager>.Instance.ReceiveAllMail(true, ValidateMailRewardPayload, mails =>
        {
            Singleton<AlertManager>.Instance.ResetRankingReward();

            var rewardDatas = new List<CostItem.Data>();
            foreach (var mail in mails)
                foreach (var item in mail.items)
                    rewardDatas.Add(ToCostItemData(item));

            Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewardDatas, 4);
            if (rewardDatas.Count > 0)
            {
                Singleton<DataManager>.Instance.ChargeCost(rewardDatas);
                TransactionTable(false);
                Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(rewardDatas));
            }

            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonDetailIdleRank>()?.SetRewardMail((List<MailList.Data>)null);
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonMailReward>()?.SetRewardMail((List<MailList.Data>)null);
            Singleton<PopupManager>.Instance.CloseLoading();
        }, () =>
        {
            Singleton<PopupManager>.Instance.CloseLoading();
        });
    }

    /// <summary>
    /// Drops the result if the account view changed. Otherwise it fills the mailbox popup and
    /// publishes the notice alert from the same list.
    /// </summary>
    public void GetNoticeList()
    {
        int generation = accountViewGeneration;
        Singleton<PopupManager>.Instance.Loading("", false, 2f);
        Singleton<FirebaseNoticeManager>.Instance.GetNoticeList(list =>
        {
            if (generation != accountViewGeneration)
                return;
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupMailbox>()?.SetNoticeData(list);
            Singleton<PopupManager>.Instance.CloseLoading();
            Singleton<FirebaseNoticeManager>.Instance.PublishNoticeAlert(list);
        });
    }

    public void HasNoticeReward(UnityAction<bool> hasCallback = null)
    {
        Singleton<FirebaseNoticeManager>.Instance.HasNoticeReward(hasCallback);
    }

    public void HasNoticeAlert(UnityAction<bool> hasCallback = null)
    {
        Singleton<FirebaseNoticeManager>.Instance.HasNoticeAlert(hasCallback);
    }

    /// <summary>
    /// Withdraws the account. On success, the confirmation popup leads to GoTitle with a full
    /// sign-out. On error, a withdrawal that is still unconfirmed returns to the title while
    /// keeping the login. Other errors only show a failure message.
    /// </summary>
    public void DrawAccount()
    {
        Singleton<PopupManager>.Instance.Loading("", false, 2f);

        Singleton<FirebaseAuthManager>.Instance.WithdrawAccount(() =>
        {
            Singleton<PopupManager>.Instance.CloseLoading();
            PlayerPrefs.DeleteKey("DRAW_ACCOUNT_TIME");

            Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/Leave/Check/Desc/V2"), (isConfirm) =>
            {
                GoTitle();
            });
        }, (err) =>
        {
            if (Singleton<FirebaseUserDataManager>.HasInstance &&
                Singleton<FirebaseUserDataManager>.Instance.HasUnconfirmedAccountWithdrawal)
            {
                Singleton<PopupManager>.Instance.CloseLoading();
                GoTitleKeepingCurrentLogin();
                return;
            }

            Singleton<PopupManager>.Instance.CloseLoading();
            Debug.LogWarning("[BackendManager] DrawAccount failed: " + err);
            Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/Leave/Fail/Desc"));
        });
    }



    /// <summary>
    /// Stamps the online time and flushes data for account exit, passing the flush result to
    /// onComplete. This method itself does not sign out.
    /// </summary>
    public void LogOut(UnityAction<bool> onComplete = null)
    {
        if (isLogoutSaveInProgress)
        {
            onComplete?.Invoke(false);
            return;
        }
        isLogoutSaveInProgress = true;

        if (Singleton<DataManager>.HasInstance)
            Singleton<DataManager>.Instance.SetOnlineTime();

        Singleton<FirebaseUserDataManager>.Instance.FlushForAccountExit(success =>
        {
            isLogoutSaveInProgress = false;
            onComplete?.Invoke(success);
        });
    }

    /// <summary>
    /// Only logs the sign-out outcome.
    /// </summary>
    void GoogleSignOutCallback(bool isSuccess, string error)
    {
        if (!isSuccess)
            Debug.Log("구글 로그아웃 에러 응답 발생 : " + error);
        else
            Debug.Log("로그아웃 성공");
    }

    /// <summary>
    /// Full sign-out path used by GoTitle, the ban flow and the withdrawal check in GetGamerID. It
    /// invalidates title requests and disconnects notices and chat. The user id is read before
    /// SignOut so the data detach gets the outgoing account. It then clears routing and login
    /// flags, sets the sign-out flag so the next boot shows the login choice, and parks the step at
    /// NONE.
    /// </summary>
    public void PrepareTitleLogin()
    {
        titleLoginRequestVersion++;
        string previousUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        if (Singleton<FirebaseNoticeManager>.HasInstance)
            Singleton<FirebaseNoticeManager>.Instance.Disconnect();
        if (Singleton<BackendChatManagerV2>.HasInstance)
            Singleton<BackendChatManagerV2>.Instance.Dispose();

        if (Singleton<FirebaseUserDataManager>.HasInstance)
            Singleton<FirebaseUserDataManager>.Instance.DetachCurrentAccount(previousUid);

        Singleton<FirebaseAuthManager>.Instance.SignOut();
        CommunityServerRouter.ClearAssignment();
        isLogin = false;
        IsAuthenticated = false;
        IsFreshAutoGuest = false;

        PlayerPrefs.SetInt("IS_SIGN_OUT", 1);
        PlayerPrefs.Save();

        if (Singleton<BackendNotificationManager>.HasInstance)
            Singleton<BackendNotificationManager>.Instance.Disconnect();

        if (Singleton<DataManager>.HasInstance)
            AccountRuntimeState.Reset();

        if (Singleton<GuideTooltipManager>.HasInstance)
            Singleton<GuideTooltipManager>.Instance.ResetForAccountSwitch();

        state = STATE.NONE;
    }

    /// <summary>
    /// Signs out fully, then loads the title scene. The step stays at NONE until something restarts
    /// the boot sequence.
    /// </summary>
    public void GoTitle()
    {
        PrepareTitleLogin();

        Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Title);
    }

    /// <summary>Return to the title scene while keeping the current Firebase login.</summary>
    public void GoTitleKeepingCurrentLogin(UnityEngine.Events.UnityAction onSceneLoaded = null)
    {
        // Unlike PrepareTitleLogin, this suspends account listeners instead of signing out. It
        // leaves the community assignment and the data attachment alone and clears the sign-out
        // flag, so the next boot's auto-login finds the same user.
        titleLoginRequestVersion++;
        Singleton<FirebaseAuthManager>.Instance.SuspendAccountStateListeners();
        if (Singleton<FirebaseNoticeManager>.HasInstance)
            Singleton<FirebaseNoticeManager>.Instance.Disconnect();
        if (Singleton<BackendChatManagerV2>.HasInstance)
            Singleton<BackendChatManagerV2>.Instance.Dispose();
        if (Singleton<BackendNotificationManager>.HasInstance)
            Singleton<BackendNotificationManager>.Instance.Disconnect();
        isLogin = false;
        IsAuthenticated = false;
        IsFreshAutoGuest = false;
        PlayerPrefs.SetInt("IS_SIGN_OUT", 0);
        PlayerPrefs.Save();
        if (Singleton<DataManager>.HasInstance)
            AccountRuntimeState.Reset();
        if (Singleton<GuideTooltipManager>.HasInstance)
            Singleton<GuideTooltipManager>.Instance.ResetForAccountSwitch();
        state = STATE.NONE;
        Singleton<CustomSceneManager>.Instance.GoScene(
            CustomSceneManager.Scene.Title, onSceneLoaded);
    }

    /// <summary>
    /// 서버 점검 감지 시 호출. 타이틀로 이동한 뒤 재로그인 유도.
    /// 세션 강제 종료와 달리 로그아웃은 하지 않고 타이틀로 보낸다.
    /// </summary>
    public void HandleServerMaintenanceDetected(int maintenanceRevision)
    {
        // A session admitted with a maintenance pass for this revision and user stays in the game.
        // Only the first detection starts the return; later ones are ignored until the title scene
        // is reached.
        string currentUserId = Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser?.UserId;
        if (MaintenanceAccessSession.IsActiveForRevision(maintenanceRevision, currentUserId))
        {
            Debug.Log($"[BackendManager] Maintenance revision {maintenanceRevision} ignored for admitted test session.");
            return;
        }
        if (isHandlingRuntimeGate)
            return;

        isHandlingRuntimeGate = true;
        Debug.LogWarning("[BackendManager] 서버 점검 감지 — 타이틀로 이동합니다.");
        StartCoroutine(ReturnToTitleForRuntimeGate());
    }

    /// <summary>
    /// 부팅 이후 갱신된 minVersion이 현재 바이너리보다 높을 때 호출.
    /// 로그인을 유지한 채 타이틀로 되돌아간다.
    /// </summary>
    public void HandleMinimumVersionDetected(string minimumVersion)
    {
        // Shares the latch with maintenance handling, so whichever is detected first performs the
        // one return to title.
        if (isHandlingRuntimeGate)
            return;

        isHandlingRuntimeGate = true;
        Debug.LogWarning(
            "[BackendManager] 최소버전 상향 감지 — 타이틀로 이동합니다. current=" +
            Application.version + ", minimum=" + minimumVersion);
        StartCoroutine(ReturnToTitleForRuntimeGate());
    }

    /// <summary>
    /// Waits for any running scene transition first. When already in the title scene, the latch is
    /// cleared right after the call. Otherwise it stays set until the title scene reports that it
    /// has loaded.
    /// </summary>
    private IEnumerator ReturnToTitleForRuntimeGate()
    {
        while (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            yield return null;

        if (Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Title)
        {
            GoTitleKeepingCurrentLogin();
        }
        else
        {
            bool sceneLoaded = false;
            GoTitleKeepingCurrentLogin(() => sceneLoaded = true);
            while (!sceneLoaded)
                yield return null;
        }

        isHandlingRuntimeGate = false;
    }

    // IAP

    public void ValidatePurchase(string receipt, string productId, string appleJws,
        UnityAction<FirebaseFunctionsManager.IAPValidationResult> callback)
    {
        Singleton<FirebaseFunctionsManager>.Instance.ValidateApplePurchase(receipt, productId, appleJws, callback);
    }

    public void CompletePurchaseFulfillment(string grantId,
        UnityAction<FirebaseFunctionsManager.FulfillmentResult> onSuccess,
        UnityAction<string> onFail)
    {
        Singleton<FirebaseFunctionsManager>.Instance.CompletePurchaseFulfillment(grantId, onSuccess, onFail);
    }

    // Rank

    private Coroutine battleScoreSyncCoroutine;
    /// <summary>
    /// Ranking context (uid, generation, pool) that the queued scores belong to. A request under a
    /// different context cancels the queue and starts over.
    /// </summary>
    private RankingSyncContext battleScoreSyncContext;
    /// <summary>
    /// Pending score submissions, driven by SyncBattleScore through Request, TryBegin and Complete.
    /// </summary>
    private readonly BattleScoreSyncQueue battleScoreSyncQueue = new BattleScoreSyncQueue();
    /// <summary>
    /// Session cache for the rank reward list, keyed by the Scope from CaptureRankRewardScope.
    /// </summary>
    private readonly RankRewardSessionCache rankRewardCache = new RankRewardSessionCache();
    /// <summary>
    /// Size of the top list that is requested. LoadRankPage also uses it to decide whether the
    /// player's own entry can be read from that list.
    /// </summary>
    private const int TopRankerCount = 100;
    private const int ExtraLoadedPlayerCount = 40;

    /// <summary>
    /// Passes -1 as the request generation for callers that have none.
    /// </summary>
    public void GetRank(BackendCustom.RankUUID.Type type)
    {
        GetRank(type, -1);
    }

    /// <summary>
    /// Loads the top 100 for the board. The loading popup closes when no active rank popup is open
    /// or when the popup accepted this generation's data. A rejected stale result therefore leaves
    /// open the loading popup of a newer request.
    /// </summary>
    public void GetRank(BackendCustom.RankUUID.Type type, int requestGeneration)
    {
        Singleton<PopupManager>.Instance.Loading("", false, 2f);
        var fbType = type == BackendCustom.RankUUID.Type.BattleScore
            ? FirebaseRankingManager.RankType.BattleScore
            : FirebaseRankingManager.RankType.IdleRank;
        Singleton<FirebaseRankingManager>.Instance.GetTopRank(fbType, TopRankerCount, list =>
        {
            PopupRank popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>();
            bool accepted = popup != null && popup.SetRankingData(type, requestGeneration, list);
            if ((popup == null || !popup.isActiveAndEnabled) || accepted)
                Singleton<PopupManager>.Instance.CloseLoading();
        });
    }
    /// <summary>
    /// Ignored when the captured ranking context is not current. A new context stops the previous
    /// coroutine and clears its queue before the request is added. The coroutine starts only if
    /// none is running and the queue has work.
    /// </summary>
    public void RequestBattleScoreSync(double score)
    {
        // A display load may have observed the old account score before this local edit.
        FirebaseRankingManager.RankPageCache.Invalidate();
        RankingSyncContext context = RankingSyncContext.Capture();
        if (!context.IsCurrent)
            return;
        if (!battleScoreSyncContext.Matches(context.Uid, context.Generation, context.Pool))
        {
            CancelBattleScoreSync();
            battleScoreSyncContext = context;
        }
        battleScoreSyncQueue.Request(score, Time.realtimeSinceStartupAsDouble);

        if (battleScoreSyncCoroutine == null && battleScoreSyncQueue.HasWork)
            battleScoreSyncCoroutine = StartCoroutine(SyncBattleScore());
    }

    /// <summary>
    /// Checks once per frame. If the context stops being current, the queue is cleared and the loop
    /// ends. When TryBegin returns false, the loop waits another frame. Each started submission
    /// completes its ticket from the callback, or immediately if UpdateScore throws.
    /// </summary>
    private IEnumerator SyncBattleScore()
    {
        while (battleScoreSyncQueue.HasWork)
        {
            yield return null;
            if (!battleScoreSyncContext.IsCurrent)
            {
                battleScoreSyncQueue.Reset();
                break;
            }

            if (!battleScoreSyncQueue.TryBegin(
                    Time.realtimeSinceStartupAsDouble,
                    out double amount,
                    out long ticket))
            {
                continue;
            }

            try
            {
                Singleton<DataManager>.Instance.GetTable<User.RankData>("RankData").UpdateScore(
                    amount,
                    onComplete: () => battleScoreSyncQueue.Complete(ticket));
            }
            catch (Exception exception)
            {
                battleScoreSyncQueue.Complete(ticket);
                Debug.LogException(exception);
            }
        }
        battleScoreSyncCoroutine = null;
    }

    /// <summary>
    /// Stops the coroutine, empties the queue and resets the context to default, so the next
    /// request captures a fresh one.
    /// </summary>
    private void CancelBattleScoreSync()
    {
        if (battleScoreSyncCoroutine != null)
            StopCoroutine(battleScoreSyncCoroutine);
        battleScoreSyncCoroutine = null;
        battleScoreSyncQueue.Reset();
        battleScoreSyncContext = default;
    }

    public static bool ShouldRefreshRankAfterSubmission(BackendCustom.RankUUID.Type type)
    {
        // BattleScore와 IdleRank는 독립 보드이므로 서로를 재조회하지 않는다.
        return type != BackendCustom.RankUUID.Type.BattleScore;
    }

    /// <summary>
    /// A score of zero or less submits nothing, but still refreshes the player's IdleRank and
    /// invokes onComplete. After a real submission, the rank refresh runs only if the context
    /// captured before the call is still current. onComplete is invoked either way.
    /// </summary>
    public void UpdateRank(BackendCustom.RankUUID.Type type, double score, UnityAction onComplete = null)
    {
        if (score <= 0)
        {
            // 값 갱신 없이 내 순위만 갱신하는 호출부도 있으므로 항상 콜백을 호출한다
            if (ShouldRefreshRankAfterSubmission(type))
                GetMyRank(type);
            onComplete?.Invoke();
            return;
        }

        var fbType = type == BackendCustom.RankUUID.Type.BattleScore
            ? FirebaseRankingManager.RankType.BattleScore
            : FirebaseRankingManager.RankType.IdleRank;

        // Uses avatar index 0 when PlayerData is missing. The server is sent as the text of
        // CurrentServer().
        int avatarIdx = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData")?.AvatarIdx ?? 0;
        string server = Singleton<DataManager>.Instance.CurrentServer().ToString();

        var context = RankingSyncContext.Capture();
        Singleton<FirebaseRankingManager>.Instance.UpdateScore(fbType, score, avatarIdx, server, () =>
        {
            if (context.IsCurrent && ShouldRefreshRankAfterSubmission(type))
                GetMyRank(type);
            onComplete?.Invoke();
        });
    }

    public void GetMyRank(BackendCustom.RankUUID.Type type)
    {
        GetMyRank(type, -1);
    }

    /// <summary>
    /// Serves the rank popup from a short-lived page cache when possible. Without the cache, with a
    /// stale context, or while any submission is in flight, both parts load directly. A cache hit
    /// applies the stored top list and own entry. On a miss, the page is stored only when both
    /// parts arrived for a still-current context with no submission in flight.
    /// </summary>
    public void LoadRankPage(BackendCustom.RankUUID.Type type, int requestGeneration)
    {
        var rankType = type == BackendCustom.RankUUID.Type.BattleScore
            ? FirebaseRankingManager.RankType.BattleScore
            : FirebaseRankingManager.RankType.IdleRank;
        RankingSyncContext context = RankingSyncContext.Capture();

        // Without a usable cache or while a submission is in flight, load directly.
        if (!DisplayTtlCache<FirebaseRankingManager.RankPage>.Enabled
            || !context.IsCurrent
            || FirebaseRankingManager.RankSubmissionsInFlight > 0)
        {
            GetRank(type, requestGeneration);
            GetMyRank(type, requestGeneration);
            return;
        }

        string key = FirebaseRankingManager.RankPageKey(rankType, context);
        var cache = FirebaseRankingManager.RankPageCache;
        if (cache.TryGet(key, out FirebaseRankingManager.RankPage cached,
                out double cachedAt))
        {
            PopupRank cachedPopup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>();
            bool cachedMountedForThisRequest =
                cachedPopup != null && cachedPopup.SetRankingData(type, requestGeneration, cached.Top);
            ApplyMyRank(type, requestGeneration, cached.Mine);
            if (cachedPopup == null || !cachedPopup.isActiveAndEnabled || cachedMountedForThisRequest)
                Singleton<PopupManager>.Instance.CloseLoading();
            return;
        }

        long token = cache.Begin();
        var playerData = Singleton<DataManager>.Instance
            .GetTable<User.PlayerData>("PlayerData");
        // For example, a stored rank of 37 takes the own entry from the top list afterwards. A
        // rank of 0 or 150 fetches it separately, in parallel with the top list.
        int storedRank = playerData == null ? 0 : type == BackendCustom.RankUUID.Type.BattleScore
            ? playerData.BattleScoreRank
            : playerData.IdleRank;
        // A known local rank within the top list lets the player's entry be taken from it.
        bool sequential = storedRank > 0 && storedRank <= TopRankerCount;

        // Otherwise the top list and the personal lookup are fetched in parallel.
        List<FirebaseRankingManager.RankEntry> top = null;
        FirebaseRankingManager.RankEntry mine = null;
        bool topDone = false, mineDone = false;
        double? firstPartAt = null;
        // Records, only once, the time when the first part arrives. This time is passed to Store,
        // so the cached page is dated by its earliest part rather than its last.
        void NarrowFeedback()
        {
            if (!firstPartAt.HasValue)
                firstPartAt = cache.Now();
        }
        void Complete()
        {
            if (topDone && mineDone && mine != null && context.IsCurrent && top != null && top.Count > 0
                && FirebaseRankingManager.RankSubmissionsInFlight == 0)
            {
                cache.Store(token, key,
                    new FirebaseRankingManager.RankPage { Top = top, Mine = mine },
                    firstPartAt);
            }
        }
        void LoadMine()
        {
            Singleton<FirebaseRankingManager>.Instance.GetMyRank(rankType, entry =>
            {
                if (!context.IsCurrent)
                    return;
                mine = entry;
                mineDone = true;
                NarrowFeedback();
                ApplyMyRank(type, requestGeneration, entry);
                Complete();
            });
        }

        Singleton<PopupManager>.Instance.Loading("", false, 2f);
        Singleton<FirebaseRankingManager>.Instance.GetTopRank(rankType, TopRankerCount, list =>
        {
            PopupRank popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>();
            bool mounted = popup != null && popup.SetRankingData(type, requestGeneration, list);
            if (popup == null || !popup.isActiveAndEnabled || mounted)
                Singleton<PopupManager>.Instance.CloseLoading();
            // The popup is updated and loading closed before the context check. A stale context
            // stops only the caching and own-rank work.
            if (!context.IsCurrent)
                return;
            top = list;
            topDone = true;
            NarrowFeedback();

            if (!sequential)
            {
                Complete();
                return;
            }

            FirebaseRankingManager.RankEntry own = FirebaseRankingManager.FindOwnInTop(list,
                context.Uid);
            if (own == null)
            {
                // Not in the top list: fall back to the personal lookup.
                LoadMine();
                return;
            }

            mine = own;
            mineDone = true;
            ApplyMyRank(type, requestGeneration, own);
            Complete();
        });

        if (!sequential)
        {
            LoadMine();
        }
    }

    /// <summary>
    /// Fetches without any context check and applies the result, even a null entry.
    /// </summary>
    public void GetMyRank(BackendCustom.RankUUID.Type type, int requestGeneration)
    {
        var fbType = type == BackendCustom.RankUUID.Type.BattleScore
            ? FirebaseRankingManager.RankType.BattleScore
            : FirebaseRankingManager.RankType.IdleRank;

        Singleton<FirebaseRankingManager>.Instance.GetMyRank(fbType, entry =>
        {
            ApplyMyRank(type, requestGeneration, entry);
        });
    }

    /// <summary>
    /// A null entry leaves the stored ranks unchanged but is still passed to the rank popup. The
    /// idle-rank popups show rank 0 and score 0 for it.
    /// </summary>
    private void ApplyMyRank(BackendCustom.RankUUID.Type type, int requestGeneration,
        FirebaseRankingManager.RankEntry entry)
    {
        // 로컬 순위 갱신
        var playerData = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
        if (entry != null && playerData != null)
        {
            switch (type)
            {
                case BackendCustom.RankUUID.Type.BattleScore:
                    playerData.BattleScoreRank = entry.rank;
                    break;
                case BackendCustom.RankUUID.Type.IdleRank:
                    playerData.IdleRank      = entry.rank;
                    playerData.IdleRankDamage = entry.score;
                    break;
            }
        }

        PopupRank popup = Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRank>();
        if (popup != null) popup.SetMyFirebaseData(type, requestGeneration, entry);

        // 모험 팝업의 순위 UI도 같은 값을 동기화
        if (type == BackendCustom.RankUUID.Type.IdleRank)
        {
            int    rank  = entry != null ? entry.rank  : 0;
            double score = entry != null ? entry.score : 0.0;
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonIdleRankReward>()?.SetMyRank(rank);
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonDetailIdleRank>()?.SetMyRank(rank, score);
            // 모험 결과 화면의 랭크 보상 목록도 함께 갱신
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupDungeonResult>()?.SetIdleRankMyRank(rank);
        }
    }

    /// <summary>
    /// Returns at once whatever the cache holds for the current scope. When TryBegin reports that a
    /// fetch is needed, one is started, and it later pushes the committed list into any open
    /// popups.
    /// </summary>
    public BackendCustom.RankRewardListData GetRankRewardListData()
    {
        RankRewardSessionCache.Scope scope = CaptureRankRewardScope();
        if (rankRewardCache.TryBegin(scope, out var data, out long ticket))
            GetRankRewardList(scope, ticket);
        return data;
    }

    /// <summary>
    /// Returns default unless Firebase, login, complete user data and the functions manager are all
    /// ready and no account transition is running. It also requires the default app's project id
    /// and database URL to equal fixed expected values, and the live database root and auth user to
    /// match. Any exception also yields default.
    /// </summary>
    private RankRewardSessionCache.Scope CaptureRankRewardScope()
    {
        if (!Singleton<FirebaseManager>.HasInstance ||
            !Singleton<FirebaseManager>.Instance.IsAvailable ||
            !Singleton<FirebaseAuthManager>.HasInstance ||
            !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn ||
            !Singleton<FirebaseUserDataManager>.HasInstance ||
            !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData ||
            Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress ||
            !Singleton<FirebaseFunctionsManager>.HasInstance)
        {
            return default;
        }

        try
        {
            var app = Firebase.FirebaseApp.GetInstance(
                Firebase.FirebaseApp.DefaultName);
            if (app == null || app.Options.ProjectId != "your-firebase-project-id")
                return default;
            string auditedRealtimeUrl = "https://realtime-database.example";
            // Trailing slashes are trimmed from both URLs, so a root with and one without a final
            // slash compare equal.
            string configuredUrl = app.Options.DatabaseUrl?.ToString().TrimEnd('/');
            string liveUrl = Firebase.Database.FirebaseDatabase.GetInstance(app)
                .RootReference.ToString().TrimEnd('/');
            string userId = Singleton<FirebaseAuthManager>.Instance.UserId;
            if (configuredUrl != auditedRealtimeUrl ||
                liveUrl != configuredUrl ||
                Firebase.Auth.FirebaseAuth.GetAuth(app).CurrentUser?.UserId != userId)
            {
                return default;
            }
            return new RankRewardSessionCache.Scope(
                app.Options.ProjectId,
                configuredUrl,
                userId,
                Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration,
                accountViewGeneration);
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>
    /// A successful result is cached and published only if the scope captured at request time still
    /// equals a freshly captured one. Otherwise the ticket is failed so another fetch can start.
    /// After Complete, TryBegin is called again only to read the committed value. Failures and
    /// synchronous exceptions also fail the ticket.
    /// </summary>
    private void GetRankRewardList(RankRewardSessionCache.Scope scope, long ticket)
    {
        try
        {
            Singleton<FirebaseFunctionsManager>.Instance.GetRankRewardList(
                GetRankUUID(BackendCustom.RankUUID.Type.IdleRank),
                onSuccess: (data) =>
                {
                    // Unity's overloaded null check skips the work once this component has been
                    // destroyed.
                    if (this == null)
                        return;
                    if (!scope.Equals(CaptureRankRewardScope()))
                    {
                        // The success was issued on another authenticated session. Never cache or
                        // publish it, but release the old draft so the active account can retry.
                        rankRewardCache.Fail(scope, ticket);
                        return;
                    }
                    if (!rankRewardCache.Complete(scope, ticket, data))
                        return;
                    rankRewardCache.TryBegin(scope, out var committed, out _);
                    Singleton<PopupManager>.Instance
                        .GetCurrentPopup<PopupDungeonIdleRankReward>()?.SetRankRewardList(committed);
                    Singleton<PopupManager>.Instance
                        .GetCurrentPopup<PopupDungeonResult>()?.SetRankRewardList(committed);
                },
                onFail: () =>
                {
                    rankRewardCache.Fail(scope, ticket);
                    Debug.LogWarning("[BackendManager] GetRankRewardList 실패");
                });
        }
        catch (Exception exception)
        {
            rankRewardCache.Fail(scope, ticket);
            Debug.LogException(exception);
        }
    }

    /// <summary>
    /// Resolves the nickname to a profile, reads its gamerId and loads that user's PlayerData. A
    /// missing profile or an empty id yields null.
    /// </summary>
    public void GetUserDataByNickname(string nickname, UnityAction<User.PlayerData> userCallback, bool force)
    {
        Singleton<PopupManager>.Instance.Loading("", false, 2f);

        Singleton<FirebaseAuthManager>.Instance.GetUserProfileByNickname(nickname, profile =>
        {
            Singleton<PopupManager>.Instance.CloseLoading();
            if (profile == null)
            {
                userCallback?.Invoke(null);
                return;
            }
            string uid = profile["gamerId"]?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(uid))
            {
                userCallback?.Invoke(null);
                return;
            }
            GetUserData(uid, userCallback, force);
        });
    }

    /// <summary>
    /// The signed-in user's own id returns without invoking the callback. Unless forced, a cached
    /// copy is returned. Otherwise the raw PlayerData JSON is deserialized with the legacy
    /// converter, tagged with its table name and uid, cached and returned. Empty JSON, a null
    /// result or a parse exception all give null.
    /// </summary>
    public void GetUserData(string uid, UnityAction<User.PlayerData> dataCallback, bool force = false)
    {
        if (uid == Singleton<FirebaseAuthManager>.Instance.UserId)
            return;

        // 강제 갱신이 아닐 때는 캐시된 데이터를 사용
        if (!force)
        {
            var getData = GetPlayerData(uid);
            if (getData != null)
            {
                dataCallback?.Invoke(getData);
                return;
            }
        }

        Singleton<FirebaseUserDataManager>.Instance.GetOtherUserData(
            uid,
            "PlayerData",
            rawJson =>
            {
                if (string.IsNullOrEmpty(rawJson))
                {
                    dataCallback?.Invoke(null);
                    return;
                }

                try
                {
                    var playerData = JsonConvert.DeserializeObject<User.PlayerData>(rawJson, new LegacyUserDataConverter());
                    if (playerData == null)
                    {
                        dataCallback?.Invoke(null);
                        return;
                    }
                    playerData.tableName = "PlayerData";
                    playerData.inDate = uid;
                    AddPlayerData(playerData);
                    dataCallback?.Invoke(playerData);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[BackendManager] Failed to parse PlayerData for uid '{uid}': {e}");
                    dataCallback?.Invoke(null);
                }
            });
    }

    /// <summary>
    /// Replaces an entry with the same uid, or fills the first empty slot. When all 140 slots hold
    /// other users, the new data is not cached.
    /// </summary>
    private void AddPlayerData(User.PlayerData playerData)
    {
        if (loadedPlayerData.Any(x => x != null && x.inDate == playerData.inDate))
            loadedPlayerData[Array.IndexOf(loadedPlayerData, loadedPlayerData.SingleOrDefault(x => x != null && x.inDate == playerData.inDate))] = playerData;
        else if (loadedPlayerData.Any(x => x == null))
            loadedPlayerData[Array.IndexOf(loadedPlayerData, loadedPlayerData.First(x => x == null))] = playerData;
    }

    /// <summary>
    /// Looks up by the uid stored in inDate and returns null when it is absent.
    /// </summary>
    private User.PlayerData GetPlayerData(string inDate)
    {
        if (loadedPlayerData.Any(x => x != null && x.inDate == inDate))
            return loadedPlayerData.SingleOrDefault(x => x != null && x.inDate == inDate);
        else
            return null;
    }

    /// <summary>
    /// Fixed cache of 140 other players' PlayerData, keyed by inDate, which GetUserData sets to the
    /// uid.
    /// </summary>
    private User.PlayerData[] loadedPlayerData = new User.PlayerData[140];

    // ── Server
    public BackendCustom.ServerInfo GetServerInfo(int server)
    {
        // Dev and Test ignore the requested server and return the first Korean-locale entry. Live
        // returns the entry whose server number matches. Any other server type returns null.
        switch (Singleton<GameManager>.Instance.serverType)
        {
            case GameManager.ServerType.Dev:
                return devServerInfo?.Where(x => x.locale == Locale.KOR).FirstOrDefault();
            case GameManager.ServerType.Test:
                return testServerInfo?.Where(x => x.locale == Locale.KOR).FirstOrDefault();
            case GameManager.ServerType.Live:
                return (serverInfo?.SingleOrDefault(x => x.server == server));
        }
        return null;
    }
    [SerializeField] private BackendCustom.ServerInfo[] serverInfo = null;
    [SerializeField] private BackendCustom.ServerInfo[] devServerInfo = null;
    [SerializeField] private BackendCustom.ServerInfo[] testServerInfo = null;

    /// <summary>
    /// Returns the server number of the one live entry for the locale; on Live, Android-platform
    /// entries are excluded. The result is 0 when there is no such entry or the array is missing,
    /// and also when duplicates make SingleOrDefault throw, which is caught and logged.
    /// </summary>
    public int GetServerIdx(Locale locale)
    {
        try
        {
            switch (Singleton<GameManager>.Instance.serverType)
            {
                case GameManager.ServerType.Dev:
                    return devServerInfo?.Where(x => x.isLive).SingleOrDefault(x => x.locale == locale)?.server ?? 0;
                case GameManager.ServerType.Test:
                    return testServerInfo?.Where(x => x.isLive).SingleOrDefault(x => x.locale == locale)?.server ?? 0;
                case GameManager.ServerType.Live:
                    return serverInfo?.Where(x => x.isLive && x.platform != BackendCustom.OSPlatform.Android).SingleOrDefault(x => x.locale == locale)?.server ?? 0;
            }
        }
        catch (System.Exception e)
        {
            Debug.Log(e);
            return 0;
        }

        return 0;
    }

    /// <summary>
    /// Returns the enum member name used as the board id, "BattleScore". Every other type maps to
    /// "IdleRank".
    /// </summary>
    public string GetRankUUID(BackendCustom.RankUUID.Type type)
    {
        return type == BackendCustom.RankUUID.Type.BattleScore ? nameof(FirebaseRankingManager.RankType.BattleScore) : nameof(FirebaseRankingManager.RankType.IdleRank);
    }

    // ── Summon

    private bool summonInFlight;
    /// <summary>
    /// summonInFlight blocks overlapping summons. summonRequestId and the account generation let a
    /// summon check that it is still the newest request before committing.
    /// </summary>
    private int summonRequestId;

    /// <summary>
    /// Skill, costume and artifact pages share one key each. Every other type gets its enum name
    /// plus "Lv" and the level, so level 3 gives "&lt;name&gt;Lv3".
    /// </summary>
    public static string GetSummonBaseKey(Chart.GachaType type, int level)
    {
        switch (type)
        {
            // These gacha pages are not level-partitioned.
            case Chart.GachaType.Skill: return "SkillGacha";
            case Chart.GachaType.Costume: return "CostumeGacha";
            case Chart.GachaType.Artifact: return "ArtifactGacha";
        }
        return type.ToString() + "Lv" + level;
    }

    public bool HasRateUpTable(Chart.GachaType type, int level)
    {
        return Singleton<DataManager>.Instance.HasLocalGachaRateUp(type, level);
    }

    /// <summary>
    /// Prepares the local gacha catalog, then opens the summon popup focused on the given type. A
    /// failure in either step shows the generic error popup.
    /// </summary>
    public void GetProbabilityList(Chart.GachaType gachaType = Chart.GachaType.None)
    {
        try
        {
            Singleton<DataManager>.Instance.PrepareLocalGachaCatalog();
            Singleton<UIManager>.Instance.OpenPopup<MainPopupSummon>(x =>
            {
                x.FocusGacha(gachaType);
            });
        }
        catch (Exception exception)
        {
            ReportLocalSummonFailure(exception);
        }
    }

    private void ReportLocalSummonFailure(Exception exception)
    {
        Debug.LogError("[LocalSummon] " + exception);
        Singleton<PopupManager>.Instance.Message(
            TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
            false,
            _ => { });
    }

    /// <summary>
    /// Runs a summon locally. It refuses while another summon is in flight, when data is missing,
    /// or for an ad summon that is not free-enabled or has used up its daily ad count. A paid
    /// summon needs the total price in costume material or gems; otherwise a top-up popup opens in
    /// normal battle. Rewards are committed through DataManager.SummonResult only if no newer
    /// request or account switch happened.
    /// </summary>
    public void Summon(SummonList.Data data, int count, float[] gradeDelay, bool ads, UnityAction<List<GachaRewardList.Data>> summonCallback)
    {
        if (summonInFlight || data == null || data.userInfo == null)
            return;
        if (ads && (!data.IsFreeEnable() || data.adsCountPerDay <= data.userInfo.adsCount))
            return;

        summonInFlight = true;
        int requestId = ++summonRequestId;
        int requestGeneration = accountViewGeneration;
        bool committed = false;
        try
        {
            DataManager dataManager = Singleton<DataManager>.Instance;
            Chart.CostType costType = data.type == Chart.GachaType.Costume
                ? Chart.CostType.CostumeMTL
                : Chart.CostType.Gem;
            // Costume summons cost costume material and all others gems; the total is price times
            // count, for example 100 × 10 = 1000.
            double totalPrice = data.price * count;
            if (!ads && !dataManager.HasCost(costType, totalPrice))
            {
                if (Singleton<BattleManager>.HasInstance &&
                    Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal)
                {
                    Singleton<PopupManager>.Instance.Open<PopupCostClaim>(x => x.SetData(
                        costType, totalPrice));
                }
                return;
            }

            List<GachaRewardList.Data> rewardList = dataManager.PrepareLocalSummon(
                data, count, ads);
            List<GachaRewardList.Data> resultList = new();
            // Only the largest offered count merges duplicates: by cost type for artifacts and by
            // item id otherwise. Three copies of the same item become one entry with their amounts
            // added.
            if (count == data.count[data.count.Length - 1])
            {
                foreach (var reward in rewardList)
                {
                    var existingReward = resultList.SingleOrDefault(x => data.type == Chart.GachaType.Artifact
                        ? x.rewardData.costType == reward.rewardData.costType
                        : x.rewardData.typeId == reward.rewardData.typeId);
                    if (existingReward == null)
                        resultList.Add(reward);
                    else
                        existingReward.rewardData.amount += reward.rewardData.amount;
                }
            }
            else
            {
                resultList.AddRange(rewardList);
            }

            // Each reward starts after the grade delays of the rewards before it. With per-grade
            // delays [0.1, 0.3] and grades 1, 2, 1, the added delays are 0, 0.1 and 0.4. A grade
            // outside the array, or a NaN, infinite or negative delay, aborts before anything is
            // committed.
            float delay = 0f;
            foreach (var reward in resultList)
            {
                if (gradeDelay == null || reward.grade < 1 ||
                    reward.grade > gradeDelay.Length || float.IsNaN(gradeDelay[reward.grade - 1]) ||
                    float.IsInfinity(gradeDelay[reward.grade - 1]) ||
                    gradeDelay[reward.grade - 1] < 0f)
                {
                    throw new InvalidOperationException(
                        "Invalid summon reward presentation.");
                }
                reward.delay += delay;
                delay += gradeDelay[reward.grade - 1];
                if (float.IsInfinity(delay))
                {
                    throw new InvalidOperationException(
                        "Summon presentation duration exceeds the supported range.");
                }
            }

            // A stale request ends here without committing. The finally block releases the
            // in-flight flag only for the newest request of the current account view, so a stale
            // run cannot release a newer summon's lock.
            if (requestGeneration != accountViewGeneration || requestId != summonRequestId)
                return;
            committed = dataManager.SummonResult(data.type, resultList, data.currentLevel,
                count, ads);
            if (committed)
                summonCallback?.Invoke(resultList);
        }
        catch (Exception exception)
        {
            if (committed)
                Debug.LogException(exception);
            else
                ReportLocalSummonFailure(exception);
        }
        finally
        {
            if (requestGeneration == accountViewGeneration && requestId == summonRequestId)
                summonInFlight = false;
        }
    }

    /// <summary>
    /// Loads another player's full data tree from users/&lt;uid&gt;/data into the local tables,
    /// then restarts the step machine from NONE. An empty uid is ignored.
    /// </summary>
    public void GetRankerUserData(string uid)
    {
        if (string.IsNullOrEmpty(uid))
            return;

        StartCoroutine(LoadRankerDataCoroutine(uid));
    }

    /// <summary>
    /// Reads the snapshot once. A fault or a missing node shows a retry popup. Otherwise each known
    /// table is loaded from its child, or from an empty string when the child is absent, advancing
    /// title progress once per table.
    /// </summary>
    private IEnumerator LoadRankerDataCoroutine(string uid)
    {
        var task = FirebaseDatabase.DefaultInstance.RootReference
            .Child("users")
            .Child(uid)
            .Child("data")
            .GetValueAsync();
        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsFaulted || !task.Result.Exists)
        {
            Singleton<PopupManager>.Instance.Message(
                TextManager.Get("Popup/SystemMsg/Network_Error/Title"),
                TextManager.Get("Popup/SystemMsg/Network_Error/Desc"),
                false,
                isConfirm => GetRankerUserData(uid));
            yield break;
        }

        var snapshot = task.Result;
        List<string> tableNames = new List<string>(Singleton<FirebaseUserDataManager>.Instance.GetAllTableNames());
        Singleton<TitleManager>.Instance.ResetProgress(tableNames.Count);

        foreach (string key in tableNames)
        {
            string json = snapshot.HasChild(key) ? snapshot.Child(key).GetRawJsonValue() : string.Empty;
            Singleton<DataManager>.Instance.LoadedUserData(key, json, 0);
            Singleton<TitleManager>.Instance.StepProgress(1);
        }

        // From NONE, NextStep enters INIT and re-runs the boot steps, unless the Main scene is
        // current, in which case it returns.
        state = STATE.NONE;
        NextStep();
    }

    /// <summary>
    /// Completes the title's data loading, then refreshes and saves player data.
    /// </summary>
    private void LoadRankerComplete()
    {
        Singleton<TitleManager>.Instance.CompleteLoadPlayerData(() =>
        {
            Singleton<DataManager>.Instance.UpdatePlayerData(false);
            Singleton<DataManager>.Instance.SaveUserData(false);
        });
    }

    /// <summary>
    /// Callback of the automatic guild-shop receipt in progress. FinishMailReceipt takes it once,
    /// and its presence switches the finish to automatic mode.
    /// </summary>
    private System.Action<bool> automaticGuildShopDone;
    private Coroutine guildShopPresentationRoutine;

    /// <summary>
    /// Rewards waiting to be shown, one popup at a time, by PresentGuildShopRewards.
    /// </summary>
    private readonly Queue<GuildShopPresentation> guildShopPresentations =
        new Queue<GuildShopPresentation>();

    #region receiveGuildShop
    /// <summary>
    /// Holds the uid, account data generation and account view generation captured at queue time,
    /// so a row is shown only to the account that earned it.
    /// </summary>
    private sealed class GuildShopPresentation
    {
        public string Uid;
        public int Generation;
        public int ViewGeneration;
        public List<CostItem.Data> Rewards;
    }

    /// <summary>
    /// Popups are shown only in the Main scene, with no scene transition and no popup fade running.
    /// </summary>
    private static bool GuildShopPresentationReady()
    {
        return Singleton<CustomSceneManager>.HasInstance &&
            Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Main &&
            Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None &&
            Singleton<PopupManager>.HasInstance &&
            !Singleton<PopupManager>.Instance.isFade;
    }

    /// <summary>
    /// A row belongs to the current account while the view generation matches and the guild chat
    /// profile reports the same loaded identity. It also fails once this component is destroyed.
    /// </summary>
    private bool OwnsGuildShopPresentation(GuildShopPresentation row)
    {
        return this != null && row.ViewGeneration == accountViewGeneration &&
            GuildChatProfile.IsLoadedIdentity(row.Uid, row.Generation);
    }

    /// <summary>
    /// Starts the presenter only if it is not already running. A running presenter picks up the new
    /// row from the queue.
    /// </summary>
    private void QueueGuildShopPresentation(string uid,
        int generation, List<CostItem.Data> rewards)
    {
        guildShopPresentations.Enqueue(new GuildShopPresentation
        {
            Uid = uid,
            Generation = generation,
            ViewGeneration = accountViewGeneration,
            Rewards = rewards
        });
        if (guildShopPresentationRoutine == null)
            guildShopPresentationRoutine = StartCoroutine(PresentGuildShopRewards());
    }

    /// <summary>
    /// Works on the queue head until the queue is empty. Rows of another account are dropped.
    /// Otherwise it waits until the scene is ready and no reward popup is open, opens one, and
    /// waits up to 20 seconds for it to load. A shown row is removed and the loop waits until its
    /// popup closes. A row that did not show stays at the head and is retried after 2 seconds.
    /// </summary>
    private IEnumerator PresentGuildShopRewards()
    {
        while (guildShopPresentations.Count > 0)
        {
            GuildShopPresentation row = guildShopPresentations.Peek();
            if (!OwnsGuildShopPresentation(row))
            {
                guildShopPresentations.Dequeue();
            }
            else if (!GuildShopPresentationReady() ||
                Singleton<PopupManager>.Instance.GetCurrentPopup<PopupReward>() != null)
            {
                yield return null;
            }
            else
            {
                PopupManager owner = Singleton<PopupManager>.Instance;
                double deadline = Time.realtimeSinceStartupAsDouble + 20d;
                bool loaded = false;
                bool shown = false;
                bool accepting = true;
                PopupReward presented = null;
                // The open callback may arrive late. If accepting is false, or ownership,
                // readiness or the popup manager has changed, the popup is closed again instead of
                // showing the rewards.
                owner.Open<PopupReward>(popup =>
                {
                    loaded = true;
                    if (!accepting || !OwnsGuildShopPresentation(row) ||
                        !GuildShopPresentationReady() ||
                        Singleton<PopupManager>.Instance != owner)
                    {
                        if (owner != null)
                            owner.CloseComplete(popup);
                        else if (popup != null)
                            popup.gameObject.SetActive(false);
                        return;
                    }
                    popup.SetData(row.Rewards);
                    presented = popup;
                    shown = true;
                });
                while (!loaded && owner != null && OwnsGuildShopPresentation(row) &&
                    Time.realtimeSinceStartupAsDouble < deadline)
                    yield return null;
                accepting = false;
                // Remove the row once it was shown or no longer belongs to the current account.
                if (guildShopPresentations.Count > 0 &&
                    object.ReferenceEquals(guildShopPresentations.Peek(), row) &&
                    (shown || !OwnsGuildShopPresentation(row)))
                    guildShopPresentations.Dequeue();
                while (shown && presented != null && presented.gameObject.activeInHierarchy &&
                    OwnsGuildShopPresentation(row))
                    yield return null;
                if (!shown && OwnsGuildShopPresentation(row))
                {
                    double retryAt = Time.realtimeSinceStartupAsDouble + 2d;
                    while (Time.realtimeSinceStartupAsDouble < retryAt && OwnsGuildShopPresentation(row))
                        yield return null;
                }
            }
        }
        guildShopPresentationRoutine = null;
    }

    /// <summary>
    /// Drops all pending popups and stops the presenter.
    /// </summary>
    private void ClearGuildShopPresentations()
    {
        guildShopPresentations.Clear();
        if (guildShopPresentationRoutine != null)
            StopCoroutine(guildShopPresentationRoutine);
        guildShopPresentationRoutine = null;
    }

    /// <summary>
    /// Starts an automatic receipt of a guild-shop delivery without a loading popup and returns
    /// true. It returns false, without calling done, when the delivery is null or another receipt
    /// or claim is pending. done later receives the outcome through FinishMailReceipt.
    /// </summary>
    public bool TryReceiveGuildShopDelivery(GuildShopDelivery delivery,
        System.Action<bool> done)
    {
        if (delivery == null || isReceivingMail || Singleton<FirebaseMailManager>.Instance.HasPendingClaim)
            return false;
        isReceivingMail = true;
        int version = ++mailReceiptVersion;
        automaticGuildShopDone = done;
        receiptOwnsLoading = false;
        Singleton<FirebaseMailManager>.Instance.ReceiveGuildShopDelivery(delivery,
            mail =>
            {
                if (isReceivingMail && version == mailReceiptVersion)
                    ReceiveGuildShopMail(mail, version);
            },
            () => FinishMailReceipt(version, false));
        return true;
    }

    /// <summary>
    /// Applies a guild-shop grant. The mail must carry a grant that parses for the current user
    /// while the receipt is still current. An ungranted grant needs the ShopData and CoinData
    /// tables, and when no grant is required its marker must already exist locally.
    /// GuildShopFulfillment.Run receives delegates for the staleness check, marker lookup, coin
    /// application, critical save and server completion call. The final callback finishes the
    /// receipt and queues the popup only if rewards were applied.
    /// </summary>
    private void ReceiveGuildShopMail(FirebaseMailManager.MailItem mail, int version)
    {
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        var grant = mail.guildShopGrant;
        if (grant == null ||
            !GuildShopMailProtocol.TryReadMail(mail, uid, out var _) ||
            !IsCurrentGuildShopReceipt(uid, generation, version))
        {
            FinishMailReceipt(version, false);
            return;
        }
        // A grant that is neither already granted nor required must have a local fulfillment marker.
        var shop = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
        var coins = Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData");
        if (!grant.Granted &&
            (shop == null || coins == null ||
             (!grant.GrantRequired && !shop.HasFulfillmentGrant(grant.Marker))))
        {
            FinishMailReceipt(version, false);
            return;
        }
        GuildShopFulfillment.Run(grant,
            () => IsCurrentGuildShopReceipt(uid, generation, version),
            marker => shop.HasFulfillmentGrant(marker),
            value => GuildShopFulfillment.Apply(coins, shop, value),
            (mutation, saved) => Singleton<FirebaseUserDataManager>.Instance
                .ExecuteCriticalMutation(mutation, ok => saved(ok)),
            (success, failure) => Singleton<FirebaseFunctionsManager>.Instance.CallGuild(
                "completeGuildShopMailFulfillment",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "mailId", grant.MailId },
                    { "attemptId", mail.fulfillmentAttemptId }
                },
                result => success(result),
                (GuildTransportError error) => failure()),
            (completed, applied) =>
            {
                // Clear the pending attempt only after the server acknowledged completion.
                if (completed)
                    Singleton<FirebaseMailManager>.Instance.ClearGuildShopAttempt(
                        uid, grant.MailId);
                FinishMailReceipt(version, completed);
                if (completed && applied)
                    QueueGuildShopPresentation(uid, generation, grant.Rewards);
            });
    }

    /// <summary>
    /// A receipt stays current only while it is the active receipt version, the signed-in uid and
    /// account data generation are unchanged, and no account transition is running.
    /// </summary>
    private bool IsCurrentGuildShopReceipt(string uid, int generation, int version)
    {
        return isReceivingMail &&
            version == mailReceiptVersion &&
            Singleton<FirebaseAuthManager>.HasInstance &&
            Singleton<FirebaseAuthManager>.Instance.UserId == uid &&
            Singleton<FirebaseUserDataManager>.HasInstance &&
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration == generation &&
            !Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress;
    }
    #endregion
}
