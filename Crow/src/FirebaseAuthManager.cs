/*
 * Handles sign-in for this app through Firebase Auth and the Realtime Database: guest, Google
 * token and Apple via a native bridge, plus a one-device session lock, ban watching, account
 * withdrawal and nickname lookups. A sign-in method reports through callbacks, and the caller then
 * runs PostLoginSetup. That reads bans/{uid}, attaches a live ban listener and writes a new
 * sessions/{uid} record, whose listener signs this device out when another device overwrites it.
 * Each async result is either passed back through UnityMainThreadDispatcher or polled from a
 * coroutine, and it carries the uid and accountStateGeneration it started with, so a result that
 * lands after a sign-out or account switch is dropped. Initialize must run first, because auth and
 * dbRef are only set there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using Firebase.Auth;
using Firebase.Database;
using AppleAuth;
using AppleAuth.Enums;
using AppleAuth.Extensions;
using AppleAuth.Interfaces;
using AppleAuth.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crow.Arena;

public class FirebaseAuthManager : Singleton<FirebaseAuthManager>
{
    private FirebaseAuth auth;
    private DatabaseReference dbRef;

    private const string PathSessions = "sessions";
    private const string PathBans = "bans";

    private string sessionId;
    private DatabaseReference sessionRef;
    /// <summary>
    /// Set when a foreign sessionId is seen, so a burst of ValueChanged events leads to one
    /// sign-out only. UnregisterSessionListener clears it.
    /// </summary>
    private bool sessionKicked;
    private EventHandler<ValueChangedEventArgs> sessionValueChangedHandler;
    /// <summary>
    /// Raised by SuspendAccountStateListeners. Every pending callback captures this value and
    /// checks it through IsCurrentAccountState, so one increment voids all database work still in
    /// flight for the previous account state.
    /// </summary>
    private int accountStateGeneration;
    private const float AuthTaskTimeoutSeconds = 20f;
    private const float RtdbTaskTimeoutSeconds = 20f;

    private DatabaseReference banRef;
    /// <summary>
    /// Makes sure OnAccountBanned fires at most once per ban listener registration, even when the
    /// ban node changes more than once.
    /// </summary>
    private bool banEventRaised;
    private EventHandler<ValueChangedEventArgs> banValueChangedHandler;

    private const float GuestLoginAttemptTimeoutSeconds = 12f;
    private const int GuestLoginMaxAttempts = 3;
    private const float GuestLoginPendingHardCapSeconds = 20f;
    /// <summary>
    /// Wait before retry N+1, indexed by attempt-1 and clamped to the last entry. After attempt 1
    /// fails the coroutine waits 1s, after attempt 2 it waits 2s, and after the final attempt it
    /// does not wait.
    /// </summary>
    private static readonly float[] GuestLoginRetryBackoffSeconds = { 1f, 2f };
    private bool authOperationInProgress;
    /// <summary>
    /// The single anonymous sign-in task in flight. It is kept when a wait times out, so a later
    /// attempt or a later GuestLogin call reuses it instead of starting a second anonymous sign-in.
    /// </summary>
    private System.Threading.Tasks.Task pendingGuestSignIn;

    /// <summary>
    /// Window used by IsFreshlyCreatedUser. A first sign-in that lands within 5000 ms of account
    /// creation counts as fresh.
    /// </summary>
    private const long FreshUserWindowMilliseconds = 5000L;

    private const float AppleFirebaseNativeSignInTimeoutSeconds = 35f;
    private const float AppleFirebaseManagedSessionTimeoutSeconds = 10f;
    /// <summary>
    /// 65 characters. GenerateAppleRawNonce uses its length to find the cutoff that keeps the
    /// character choice unbiased.
    /// </summary>
    private const string AppleRawNonceAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-._";
    private IAppleAuthManager appleAuthManager;
    private bool appleCallbackPumpProbePending;
    private bool appleNativeAuthorizationInProgress;
    private bool appleFirebaseNativeSignInInProgress;
    /// <summary>
    /// Each native Apple exchange gets a new number. The timeout coroutine that holds an older
    /// number exits without failing the newer request.
    /// </summary>
    private int appleFirebaseNativeRequestGeneration;
    private string appleRawNonce;
    /// <summary>
    /// Uid and anonymous flag seen before the Apple exchange. WaitForAppleFirebaseManagedSession
    /// uses them to insist that an anonymous user has really been replaced.
    /// </summary>
    private string appleFirebaseManagedUidBeforeSignIn;
    private string appleFirebaseExpectedNativeUid;
    private bool appleFirebaseManagedUserWasAnonymous;
    private UnityAction appleFirebaseNativeOnSuccess;
    private UnityAction appleFirebaseNativeOnFail;

    /// <summary>
    /// Set when PostLoginSetup finished a pending withdrawal instead of logging in.
    /// ConsumeCompletedWithdrawalLogin reads it once and clears it.
    /// </summary>
    private bool completedWithdrawalLogin;

    public string UserId => auth?.CurrentUser?.UserId ?? "";
    public bool IsLoggedIn => auth?.CurrentUser != null;
    public bool IsAnonymous => auth?.CurrentUser?.IsAnonymous == true;
    public bool IsInitialAuthStateReady { get; private set; }
    /// <summary>
    /// True only for a google.com or apple.com provider. Anonymous users are false, as is any other
    /// provider.
    /// </summary>
    public bool IsAuthenticated =>
        auth?.CurrentUser?.ProviderData?.Any(x => x.ProviderId == "google.com" || x.ProviderId == "apple.com") == true;
    public string AuthProviderId
    {
        get
        {
            if (auth?.CurrentUser == null) return "";
            // Google is checked before Apple, so a user linked to both reports google.com. An
            // anonymous user reports "anonymous", and a signed-in user with neither provider
            // reports an empty string.
            if (auth.CurrentUser.ProviderData.Any(x => x.ProviderId == "google.com")) return "google.com";
            if (auth.CurrentUser.ProviderData.Any(x => x.ProviderId == "apple.com")) return "apple.com";
            return auth.CurrentUser.IsAnonymous ? "anonymous" : "";
        }
    }

    public string Nickname { get; private set; }
    public string LastLoginFailureReason { get; private set; }
    public void UpdateNicknameCache(string nickname)
    {
        // A null nickname is stored as empty. When a DataManager exists, the value is also copied
        // into its PlayerData table so both caches agree.
        Nickname = nickname ?? string.Empty;
        if (!Singleton<DataManager>.HasInstance) return;
        User.PlayerData pd = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
        if (pd != null) pd.nickname = Nickname;
    }

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void OnDestroy()
    {
        // Bumps the generation and removes the session and ban listeners first, so no Firebase
        // callback can reach this object after it is destroyed.
        SuspendAccountStateListeners();
        if (auth != null)
            auth.StateChanged -= HandleInitialAuthStateChanged;
        base.OnDestroy();
    }

    public void Initialize()
    {
        // Reads the dispatcher singleton here, on the calling thread, before any task continuation
        // below calls Enqueue on it.
        _ = UnityMainThreadDispatcher.Instance;
        // Removes the handler before subscribing again, so calling Initialize twice does not
        // attach HandleInitialAuthStateChanged twice.
        if (auth != null)
            auth.StateChanged -= HandleInitialAuthStateChanged;

        auth = FirebaseAuth.DefaultInstance;
        // Reset until Firebase raises its first StateChanged for this instance, which tells
        // callers the restored user (or none) is known.
        IsInitialAuthStateReady = false;
        auth.StateChanged += HandleInitialAuthStateChanged;
        dbRef = Firebase.Database.FirebaseDatabase.DefaultInstance.RootReference;
    }

    private void HandleInitialAuthStateChanged(object sender, EventArgs eventArgs)
    {
        // Only the first transition records the boot trace mark. Later state changes just keep the
        // flag true.
        if (!IsInitialAuthStateReady)
            BootTrace.Mark("auth.initial_state_ready");
        IsInitialAuthStateReady = true;
    }

    /// <summary>
    /// FirebaseUser의 메타데이터(creationTimestamp ~= lastSignInTimestamp)로
    /// 이 계정이 생성된 직후의 첫 로그인인지 판단.
    /// </summary>
    public bool IsFreshlyCreatedUser()
    {
        var u = auth?.CurrentUser;
        // Either timestamp being missing or non-positive means the age cannot be judged, so the
        // user is treated as not fresh.
        if (u?.Metadata == null) return false;
        long createdMs = (long)u.Metadata.CreationTimestamp;
        long loginMs = (long)u.Metadata.LastSignInTimestamp;
        if (createdMs <= 0 || loginMs <= 0) return false;
        // For example, created at 1,000 ms and last signed in at 4,000 ms gives a gap of 3,000,
        // which is under 5,000, so the result is true. A gap of 6,000 would be false.
        return (loginMs - createdMs) < FreshUserWindowMilliseconds;
    }
    /// <summary>
    /// Raised on the main thread after the kicked account has been signed out.
    /// </summary>
    public event UnityAction OnSessionKicked;
    /// <summary>
    /// Carries the ban reason, which is never empty, from either the live listener or a post-login
    /// ban result.
    /// </summary>
    public event UnityAction<string> OnAccountBanned;

    /// <summary>
    /// 현재 UID 의 session 노드를 신규 sessionId 로 덮어 씁니다.
    /// 이후 다른 기기에서 로그인하면 이 노드가 덮어쓰이고, 이 기기의 ValueChanged 리스너가
    /// 발동하여 자동 로그아웃됩니다.
    /// </summary>
    /// <param name="onComplete">
    /// 세션 등록(write + 리스너 등록)이 실제 완료된 뒤에만 호출됩니다.
    /// true = 세션 덮어쓰기 성공 & 다른 기기 로그인 감지 리스너 정상 등록,
    /// false = 실패 — 호출부는 게임 진입을 차단해야 합니다.
    /// </param>
    public void RegisterSession(UnityAction<bool> onComplete = null)
    {
        // A withdrawal in progress for this uid blocks session writes entirely, and the caller is
        // told the registration failed.
        if (Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.WithdrawalAdmissionClosed(UserId)) {
            onComplete?.Invoke(false);
            return;
        }
        if (auth?.CurrentUser == null || dbRef == null)
        {
            onComplete?.Invoke(false);
            return;
        }
        // Drops any earlier session handler before the new record is written, so the old listener
        // cannot kick this device when the new sessionId lands.
        UnregisterSessionListener();
        var registeringUid = auth.CurrentUser.UserId;
        var registeringGeneration = accountStateGeneration;
        // A fresh GUID per registration. The listener compares the remote sessionId against it, so
        // even the same device signing in again counts as a different session.
        var registeringSessionId = Guid.NewGuid().ToString();
        var registeringSessionRef = dbRef.Child(PathSessions).Child(registeringUid);
        // The fields are set before the write so the completion handler can tell whether another
        // registration or an unregister happened in the meantime.
        sessionId = registeringSessionId;
        sessionKicked = false;
        sessionRef = registeringSessionRef;
        var data = new Dictionary<string, object>
        {
            { "sessionId", registeringSessionId },
            { "device", SystemInfo.deviceModel },
            { "loginAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
        };
        // Shared by the timeout guard and the write continuation. Whichever side runs first sets
        // it, and the other side then does nothing, so onComplete fires at most once.
        bool resolved = false;
        void FailClosed()
        {
            if (resolved) return;
            resolved = true;
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] RegisterSession timed out — failing closed.");
            onComplete?.Invoke(false);
        }
        // If the account state changes before 20 s pass, the guard stays silent, and the
        // continuation below also returns early, so onComplete is not called in that case.
        StartCoroutine(GuardRtdbTimeout(registeringUid, registeringGeneration, () => resolved, FailClosed));
        var setTask = registeringSessionRef.SetValueAsync(data);
        // The tracked write is released in the finally block below once the continuation has run
        // on the main thread.
        var registeringWrite = Singleton<FirebaseUserDataManager>.Instance.TrackWithdrawalWrite(registeringUid, setTask);
        setTask.ContinueWith(task =>
        {
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                try {
                    // This withdrawal check runs before the account-state check, so a withdrawal
                    // that started during the write still reports failure to the caller.
                    if (Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.WithdrawalAdmissionClosed(registeringUid)) {
                        if (!resolved) {
                            resolved = true;
                            onComplete?.Invoke(false);
                        }
                        return;
                    }
                    if (!IsCurrentAccountState(registeringUid, registeringGeneration)) return;
                    if (resolved) return;    // already timed out
                    resolved = true;
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        UnityEngine.Debug.LogWarning("[FirebaseAuthManager] RegisterSession failed: " + task.Exception);
                        onComplete?.Invoke(false);
                        return;
                    }
                    // A newer RegisterSession, an UnregisterSessionListener or a ban detected
                    // while writing all make this registration stale. It is reported as failed and
                    // no listener is attached.
                    if (sessionRef != registeringSessionRef || sessionId != registeringSessionId || IsBanned)
                    {
                        onComplete?.Invoke(false);
                        return;
                    }
                    // The handler captures this registration's uid, generation and sessionId, so
                    // it judges remote changes against the exact record this call wrote.
                    sessionValueChangedHandler = (sender, args) => OnSessionValueChanged(sender, args, registeringUid, registeringGeneration, registeringSessionId);
                    sessionRef.ValueChanged += sessionValueChangedHandler;
                    onComplete?.Invoke(true);
                } finally {
                    FirebaseUserDataManager.CompleteWithdrawalWrite(registeringWrite);
                }
            });
        });
    }

    private void OnSessionValueChanged(object sender, ValueChangedEventArgs e,
                                       string listeningUid, int listeningGeneration, string listeningSessionId)
    {
        // Events for an older generation or another uid, or events after a kick was already
        // handled, are ignored.
        if (!IsCurrentAccountState(listeningUid, listeningGeneration)) return;
        if (sessionKicked) return;
        if (e.DatabaseError != null) return;
        // A missing node or an empty remote sessionId does not kick. Only a different non-empty id
        // written by another login does.
        if (!e.Snapshot.Exists) return;
        var remoteSessionId = e.Snapshot.Child("sessionId").Value?.ToString();
        if (!string.IsNullOrEmpty(remoteSessionId) &&
            !string.IsNullOrEmpty(listeningSessionId) &&
            remoteSessionId != listeningSessionId)
        {
            sessionKicked = true;
            UnityEngine.Debug.LogWarning($"[FirebaseAuthManager] 다른 기기에서 로그인 감지: remote={remoteSessionId}, mine={listeningSessionId}");
            // The listener is removed right away so more remote changes cannot queue further
            // kicks. The sign-out itself is deferred to the main thread.
            UnregisterSessionListener();
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                // Checked again on the main thread, because the account may have changed between
                // the event and this queued action.
                if (!IsCurrentAccountState(listeningUid, listeningGeneration)) return;
                if (Singleton<FirebaseUserDataManager>.HasInstance)
                    Singleton<FirebaseUserDataManager>.Instance.DiscardAccountState(listeningUid);
                SignOut();
                OnSessionKicked?.Invoke();
            });
        }
    }

    public void UnregisterSessionListener()
    {
        // Safe to call repeatedly: with no reference or no handler it only clears the fields.
        if (sessionRef != null && sessionValueChangedHandler != null)
            sessionRef.ValueChanged -= sessionValueChangedHandler;
        sessionRef = null;
        sessionId = null;
        sessionKicked = false;
        sessionValueChangedHandler = null;
    }

    /// <summary>
    /// Raising the generation before unregistering voids callbacks already queued on the dispatcher
    /// as well as the listeners themselves.
    /// </summary>
    public void SuspendAccountStateListeners()
    {
        accountStateGeneration++;
        UnregisterSessionListener();
        UnregisterBanListener();
    }

    /// <summary>
    /// A callback is current only if no suspend happened since it started and the same uid is still
    /// signed in. After a sign-out or a switch to a different account it is false.
    /// </summary>
    private bool IsCurrentAccountState(string uid, int generation)
    {
        return generation == accountStateGeneration && auth?.CurrentUser != null && auth.CurrentUser.UserId == uid;
    }

    /// <summary>
    /// Polls once per frame on unscaled real time, so a paused game or a changed timeScale does not
    /// stretch the 20 s limit.
    /// </summary>
    private IEnumerator GuardRtdbTimeout(string uid, int generation, Func<bool> isResolved, Action onTimeout)
    {
        float deadline = Time.realtimeSinceStartup + RtdbTaskTimeoutSeconds;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (isResolved()) yield break;
            yield return null;
        }
        if (isResolved()) yield break;
        // No timeout is reported for an account state that no longer exists. The caller's own
        // completion check drops the result as well.
        if (!IsCurrentAccountState(uid, generation)) yield break;
        onTimeout();
    }

    /// <summary>
    /// 익명 계정용 일회용 정리 티켓을 발급한다. cleanupTickets/{uid} 에 proof 의 해시를 기록하고,
    /// 기록에 성공하면 원본 proof 를 onDone 으로 전달한다(실패·시간 초과·탈퇴 진행 중이면 null).
    /// </summary>
    public void IssueCleanupTicket(UnityAction<string> onDone)
    {
        // Proof issuance is refused while a withdrawal for this uid is in progress. Only anonymous
        // accounts get a ticket.
        if (Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.WithdrawalAdmissionClosed(UserId)) {
            onDone?.Invoke(null);
            return;
        }
        if (auth?.CurrentUser == null || !auth.CurrentUser.IsAnonymous || dbRef == null)
        {
            onDone?.Invoke(null);
            return;
        }

        var uid = auth.CurrentUser.UserId;
        var generation = accountStateGeneration;
        // Only the SHA-256 of the proof is written to cleanupTickets/{uid}. The raw proof is
        // returned to the caller alone, so whoever checks it can compare hashes.
        var proof = CreateCleanupProof();
        var ticket = new Dictionary<string, object>
        {
            { "issuedAt", ServerValue.Timestamp },
            { "proofHash", HashCleanupProof(proof) }
        };
        // Ensures exactly one of the timeout and the write completion delivers a result. The
        // timeout always delivers null.
        bool resolved = false;
        void Resolve(string result)
        {
            if (resolved) return;
            resolved = true;
            onDone?.Invoke(result);
        }
        StartCoroutine(GuardRtdbTimeout(uid, generation, () => resolved, () => Resolve(null)));
        var writeTask = dbRef.Child("cleanupTickets").Child(uid).SetValueAsync(ticket);
        // Registers the write as in flight for this uid. The finally block below releases it on
        // the main thread.
        var cleanupWrite = FirebaseUserDataManager.Instance.TrackWithdrawalWrite(uid, writeTask);
        writeTask.ContinueWith(task =>
        {
            bool success = !task.IsFaulted && !task.IsCanceled;
            if (!success)
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] IssueCleanupTicket failed.");
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                try {
                    // Resolved is claimed before the account check. A write that finishes after
                    // the account changed therefore consumes the result and calls nothing.
                    if (resolved) return;
                    resolved = true;
                    if (!IsCurrentAccountState(uid, generation)) return;
                    // A withdrawal that began while the write was pending turns a successful write
                    // into a null result.
                    if (Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.WithdrawalAdmissionClosed(uid)) success = false;
                    onDone?.Invoke(success ? proof : null);
                } finally {
                    FirebaseUserDataManager.CompleteWithdrawalWrite(cleanupWrite);
                }
            });
        });
    }

    public static string CreateCleanupProof()
    {
        // 32 bytes from a cryptographic RNG.
        var bytes = new byte[32];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
        // Yields 64 lowercase hex characters with the dashes from BitConverter removed.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    public static string HashCleanupProof(string proof)
    {
        using var sha = SHA256.Create();
        // Hashes the UTF-8 bytes of the hex proof text itself, not the original random bytes. The
        // result is 64 lowercase hex characters.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(proof))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Updated by CheckBanStatus, the ban listener and BeginSessionFallback. SignOut resets it to
    /// false.
    /// </summary>
    public bool IsBanned { get; private set; }
    public string BanReason { get; private set; }

    private void RegisterBanListener()
    {
        // Starts from a clean state, so re-registration never leaves two handlers on the ban node.
        UnregisterBanListener();

        if (auth?.CurrentUser == null || dbRef == null) return;

        // Re-arms the once-only ban event for this new registration.
        banEventRaised = false;
        var listeningUid = auth.CurrentUser.UserId;
        var listeningGeneration = accountStateGeneration;

        banRef = dbRef.Child(PathBans).Child(listeningUid);
        banValueChangedHandler = (sender, args) => OnBanValueChanged(sender, args, listeningUid, listeningGeneration);
        banRef.ValueChanged += banValueChangedHandler;
    }

    private void UnregisterBanListener()
    {
        if (banRef != null && banValueChangedHandler != null)
            banRef.ValueChanged -= banValueChangedHandler;
        banRef = null;
        banEventRaised = false;
        banValueChangedHandler = null;
    }

    private void OnBanValueChanged(object sender, ValueChangedEventArgs args, string listeningUid, int listeningGeneration)
    {
        if (!IsCurrentAccountState(listeningUid, listeningGeneration)) return;
        if (args.DatabaseError != null)
        {
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] Account ban listener failed: " + args.DatabaseError.Message);
            return;
        }

        // A ban is simply the presence of bans/{uid}. Deleting the node clears IsBanned on the
        // next event.
        bool banned = args.Snapshot != null && args.Snapshot.Exists;
        string reason = banned ? args.Snapshot.Child("reason").Value?.ToString() : null;
        // An existing ban with no readable reason falls back to the fixed default reason text, so
        // callers never see an empty reason.
        if (banned && string.IsNullOrWhiteSpace(reason)) reason = "관리자 차단";
        UnityMainThreadDispatcher.Enqueue(() =>
        {
            if (!IsCurrentAccountState(listeningUid, listeningGeneration)) return;
            // IsBanned and BanReason follow every event. OnAccountBanned fires only on the first
            // ban seen.
            IsBanned = banned;
            BanReason = reason;
            if (!banned || banEventRaised) return;
            banEventRaised = true;
            OnAccountBanned?.Invoke(reason);
        });
    }

    /// <summary>
    /// 로그인 시 밴(bans/{uid}) 여부 확인.
    /// - onComplete(true): 밴된 상태 — 호출부가 차단해야 함 (next/onFail)
    /// - onComplete(false): 정상 상태 (next/onSuccess)
    /// - onError: RTDB 읽기/연결 실패. 호출부는 이전 세션의 밴 정보를 판정 근거로 재사용하지 않고
    ///   fail-closed(로그인 재시도)로 처리해야 한다 — read 실패를 곧바로 밴 해제로 간주하면
    ///   DB 장애/규칙 거절 시에 밴된 계정이 차단 없이 뚫린다.
    /// </summary>
    public void CheckBanStatus(UnityAction<bool> onComplete = null, UnityAction onError = null)
    {
        // With no user or database the call reports "not banned" through onComplete. onError is
        // not used in this case.
        if (auth?.CurrentUser == null || dbRef == null)
        {
            onComplete?.Invoke(false);
            return;
        }

        var checkingUid = auth.CurrentUser.UserId;
        var checkingGeneration = accountStateGeneration;
        var checkingBanRef = dbRef.Child(PathBans).Child(checkingUid);

        bool resolved = false;
        // Used only by the guard, which calls it after confirming the read has not resolved.
        // Timeouts and read failures both go to onError when one is given.
        void TimeOutClosed()
        {
            resolved = true;
            IsBanned = false;
            BanReason = null;
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] CheckBanStatus timed out — failing closed.");
            if (onError != null) onError();
            else onComplete?.Invoke(false);
        }
        StartCoroutine(GuardRtdbTimeout(checkingUid, checkingGeneration, () => resolved, TimeOutClosed));
        checkingBanRef.GetValueAsync().ContinueWith(task =>
        {
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                if (!IsCurrentAccountState(checkingUid, checkingGeneration))
                    return;

                // A read that completes after the timeout already fired is discarded, so a caller
                // never gets both an error and a result.
                if (resolved) return;   // already timed out
                resolved = true;
                if (task.IsFaulted || task.IsCanceled)
                {
                    // On failure IsBanned is reset rather than left at an earlier value, so
                    // callers must rely on onError and not on IsBanned.
                    IsBanned = false;
                    BanReason = null;
                    UnityEngine.Debug.LogWarning("[FirebaseAuthManager] CheckBanStatus read failed: " + task.Exception);
                    if (onError != null) onError();
                    else onComplete?.Invoke(false);
                    return;
                }

                // A missing node means not banned. An existing node takes its "reason" child, or
                // the default reason when that child is blank.
                var banned = task.Result.Exists;
                IsBanned = banned;
                BanReason = banned ? task.Result.Child("reason").Value?.ToString() : null;
                if (banned && string.IsNullOrWhiteSpace(BanReason)) BanReason = "관리자 차단";
                onComplete?.Invoke(banned);
            });
        });
    }

    private void CompleteBannedPostLogin(UnityAction<bool> onDone)
    {
        // Reports failure to the login caller first, then raises the ban event with a non-empty
        // reason.
        var reason = string.IsNullOrWhiteSpace(BanReason) ? "관리자 차단" : BanReason;
        onDone?.Invoke(false);
        OnAccountBanned?.Invoke(reason);
    }

    /// <summary>
    /// 로그인 성공 직후 호출되는 통합 초기화.
    /// 반드시 완료되어야 게임 진입이 가능하다. 밴 체크가 실패하면 아래 폴백으로 한 번 더
    /// 시도하고, 그마저 실패하면 게임 진입을 차단한다.
    /// </summary>
    public void PostLoginSetup(UnityAction<bool> onDone)
    {
        if (auth?.CurrentUser == null) { onDone?.Invoke(false); return; }

        // A withdrawal marker left from an earlier run is finished instead of logging in. Either
        // outcome reports false, and only success sets completedWithdrawalLogin.
        if (Singleton<FirebaseUserDataManager>.Instance.PendingWithdrawalMarker(UserId) != 0) {
            WithdrawAccount(() => {
                completedWithdrawalLogin = true;
                onDone?.Invoke(false);
            }, _ => onDone?.Invoke(false));
            return;
        }

        // Clears listeners from any previous account and raises the generation before the ban
        // read, so the read and everything registered after it belong to this login.
        SuspendAccountStateListeners();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        CheckBanStatus(banned =>
        {
            BootTrace.Mark("auth.check_ban_status", $"took={sw.ElapsedMilliseconds}ms");
            if (banned)
            {
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] 밴된 유저: " + BanReason);
                CompleteBannedPostLogin(onDone);
            }
            else
            {
                // The live ban listener is attached only after the one-off read says not banned.
                RegisterBanListener();
                // The login caller is released before the session write finishes. The session
                // result below only adds a trace mark and the country sync.
                onDone?.Invoke(true);
                sw.Restart();
                RegisterSession(ok =>
                {
                    BootTrace.Mark("auth.register_session", $"took={sw.ElapsedMilliseconds}ms ok={ok}");
                    // The country is sent only when the session registered and a country code
                    // could be resolved.
                    if (ok && DeviceCountryResolver.TryGetCountryCode(out string campaignCountry))
                        FirebaseFunctionsManager.Instance.SyncUserCountry(campaignCountry);
                });
            }
        }, () =>
        {
            // Taken for both read failures and the 20 s timeout. The server path below is tried
            // once.
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] PostLoginSetup: 밴 체크(native) 실패 — beginSession 폴백 시도");
            BeginSessionFallback(onDone);
        });
    }

    /// <summary>
    /// 메인 밴 체크(native RTDB, GuardRtdbTimeout 20s) 자체가 실패했을 때의 폴백.
    /// 서버(admin SDK)를 경유하는 authSessions/beginSession을 한 번 더 시도해 밴 여부를
    /// 확인하고, 서버조차 실패/타임아웃이면 fail-closed로 로그인을 차단한다.
    /// </summary>
    private void BeginSessionFallback(UnityAction<bool> onDone)
    {
        var uid = auth?.CurrentUser?.UserId;
        // Without a signed-in uid or a functions manager, login is blocked rather than allowed.
        if (string.IsNullOrEmpty(uid) || !Singleton<FirebaseFunctionsManager>.HasInstance) { onDone?.Invoke(false); return; }
        var gen = accountStateGeneration;
        Singleton<FirebaseFunctionsManager>.Instance.BeginSession(
            SystemInfo.deviceModel,
            result =>
            {
                // A server reply for an account state that no longer exists is dropped, and onDone
                // is not called.
                if (!IsCurrentAccountState(uid, gen)) return;
                // A null result counts as failure, so login is blocked.
                if (result == null) { onDone?.Invoke(false); return; }   // fail-closed
                if (result.banned)
                {
                    IsBanned = true;
                    BanReason = string.IsNullOrWhiteSpace(result.reason) ? "관리자 차단" : result.reason;
                    CompleteBannedPostLogin(onDone);
                    return;
                }
                IsBanned = false;
                BanReason = null;
                // Stores the server-issued sessionId. Only the ban listener is attached on this
                // path, not the session ValueChanged listener.
                sessionId = result.sessionId;
                RegisterBanListener();
                onDone?.Invoke(true);
            },
            err =>
            {
                if (!IsCurrentAccountState(uid, gen)) return;
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] beginSession 폴백 실패 — 로그인 차단(fail-closed): " + err);
                onDone?.Invoke(false);   // fail-closed
            });
    }

    public void CheckAutoLogin(UnityAction onSuccess, UnityAction onFail, UnityAction onTransientFail = null)
    {
        // Lazy initialization so this can run before Initialize was called explicitly.
        if (auth == null) Initialize();

        var user = auth.CurrentUser;
        if (user == null) { onFail?.Invoke(); return; }

        // Reloads the user from the server so a cached local user is checked before it counts as
        // logged in.
        user.ReloadAsync().ContinueWith(task =>
        {
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                if (task.IsFaulted || task.IsCanceled)
                {
                    // 캐시된 토큰이 있어도 서버 세션/계정이 이미 무효화된 상태일 수 있으므로
                    // 네트워크 등 일시적 실패와 명확히 구분한 뒤, 일시적 실패에는 로그아웃하지 않는다.
                    // onTransientFail이 없으면 onFail로 처리한다.
                    var firebaseEx = task.Exception?.GetBaseException() as Firebase.FirebaseException;
                    // A non-Firebase exception or a missing exception maps to code 0, which
                    // matches none of the rejection codes below and is treated as transient.
                    var code = (AuthError)(firebaseEx?.ErrorCode ?? 0);
                    // Only these four codes mean the server rejected the account, and they trigger
                    // a sign-out. For example, a network error keeps the cached user signed in.
                    bool serverRejected = code == AuthError.UserNotFound
                                       || code == AuthError.UserDisabled
                                       || code == AuthError.UserTokenExpired
                                       || code == AuthError.InvalidUserToken;
                    if (serverRejected)
                    {
                        UnityEngine.Debug.LogWarning("[FirebaseAuthManager] CheckAutoLogin: 계정 무효 감지(" + code + ") — 로그아웃");
                        SignOut();
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("[FirebaseAuthManager] CheckAutoLogin: 재검증 실패(일시 오류): " + task.Exception);
                        // A transient failure goes to onTransientFail when one is given, otherwise
                        // to onFail, without signing out.
                        if (onTransientFail != null) { onTransientFail(); return; }
                    }
                    onFail?.Invoke();
                    return;
                }

                // The reload can succeed while the user was cleared in the meantime. That is
                // treated as a failure.
                if (auth.CurrentUser == null) { onFail?.Invoke(); return; }

                onSuccess?.Invoke();
            });
        });
    }

    /// <summary>
    /// 인증 작업이 진행 중이거나 게스트 로그인 요청이 아직 끝나지 않았는지 여부.
    /// </summary>
    public bool IsAuthBusy => authOperationInProgress || (pendingGuestSignIn != null && !pendingGuestSignIn.IsCompleted);
    /// <summary>
    /// Unlike IsAuthBusy, this ignores a guest task that is still pending. GuestLoginCoroutine can
    /// reuse that task itself.
    /// </summary>
    public bool IsGuestLoginBusy => authOperationInProgress;

    public void GuestLogin(UnityAction onSuccess, UnityAction onFail)
    {
        // Re-entrant calls return without invoking either callback.
        if (authOperationInProgress)
        {
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] GuestLogin already in progress — ignoring re-entrant call.");
            return;
        }
        StartCoroutine(GuestLoginCoroutine(onSuccess, onFail));
    }

    /// <summary>
    /// 게스트 로그인 재시도. 일시적 네트워크/SDK 실패는 즉시 로그인 화면을 열지 않고
    /// 제한된 횟수로 재시도한다. 단일 시도는 12초로 제한하고,
    /// 시간 초과 시에도 진행 중인 요청을 보존해 두 번째 anonymous 요청을 동시에 만들지 않는다.
    /// </summary>
    private IEnumerator GuestLoginCoroutine(UnityAction onSuccess, UnityAction onFail)
    {
        // Held for the whole coroutine. The finally block below clears it on every exit path,
        // including each yield break.
        authOperationInProgress = true;
        try
        {
        // A task abandoned by an earlier call that has since succeeded is accepted as this login,
        // with no new request. A failed one is discarded, and the loop starts fresh.
        if (pendingGuestSignIn != null && pendingGuestSignIn.IsCompleted)
        {
            bool pendingCompletedOk = !pendingGuestSignIn.IsFaulted && !pendingGuestSignIn.IsCanceled;
            pendingGuestSignIn = null;
            if (pendingCompletedOk)
            {
                LastLoginFailureReason = null;
                onSuccess?.Invoke();
                yield break;
            }
        }

        // Offline devices fail at once with reason "offline", without using any attempts.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            LastLoginFailureReason = "offline";
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] GuestLogin skipped — device offline.");
            onFail?.Invoke();
            yield break;
        }

        for (int attempt = 1; attempt <= GuestLoginMaxAttempts; attempt++)
        {
            // A task still pending from an earlier call is reused here, so at most one anonymous
            // sign-in request exists at a time.
            if (pendingGuestSignIn == null)
                pendingGuestSignIn = auth.SignInAnonymouslyAsync();

            var task = pendingGuestSignIn;
            // Each attempt gets 12 s of unscaled real time.
            float attemptDeadline = Time.realtimeSinceStartup + GuestLoginAttemptTimeoutSeconds;

            while (!task.IsCompleted && Time.realtimeSinceStartup < attemptDeadline)
                yield return null;

            // After the 12 s attempt window the same task gets up to 20 s more, so one attempt can
            // wait about 32 s. If it still has not finished, the task stays in pendingGuestSignIn
            // and no retry starts.
            if (!task.IsCompleted)
            {
                // 이 시도는 시간 초과했지만, 동일 SignInAnonymouslyAsync 요청은 아직 진행 중일 수 있다.
                // 두 번째 요청을 만들지 않고 잠시 더 기다린 뒤 도착하면 그 결과로 처리한다.
                LastLoginFailureReason = "timeout";
                float finalDeadline = Time.realtimeSinceStartup + GuestLoginPendingHardCapSeconds;
                while (!task.IsCompleted && Time.realtimeSinceStartup < finalDeadline)
                    yield return null;
                if (!task.IsCompleted)
                {
                    UnityEngine.Debug.LogWarning("[FirebaseAuthManager] GuestLogin timed out (task still pending) — giving up without starting a second sign-in.");
                    onFail?.Invoke();
                    yield break;
                }
            }

            // A canceled task ends the login at once, without further attempts.
            if (task.IsCanceled)
            {
                pendingGuestSignIn = null;
                LastLoginFailureReason = "cancel";
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] GuestLogin canceled by user.");
                onFail?.Invoke();
                yield break;
            }

            // Faults are treated as retryable. With 3 attempts, two faults followed by a success
            // call onSuccess after backoff waits of 1 s and 2 s.
            if (task.IsFaulted)
            {
                pendingGuestSignIn = null;
                LastLoginFailureReason = "network";
                UnityEngine.Debug.LogWarning($"[FirebaseAuthManager] GuestLogin attempt {attempt}/{GuestLoginMaxAttempts} " +
                               $"failed (network): {task.Exception}");
                if (attempt < GuestLoginMaxAttempts)
                    yield return new WaitForSecondsRealtime(GuestLoginRetryBackoffSeconds[Mathf.Min(attempt - 1, GuestLoginRetryBackoffSeconds.Length - 1)]);
                continue; // retryable → next attempt
            }

            // Clears the task on success so a later GuestLogin starts a new request.
            pendingGuestSignIn = null;
            LastLoginFailureReason = null;
            onSuccess?.Invoke();
            yield break;
        }

        // Reached only when every attempt faulted. LastLoginFailureReason then stays "network".
        onFail?.Invoke();
        }
        finally
        {
            authOperationInProgress = false;
        }
    }

    public void GoogleLogin(string idToken, UnityAction onSuccess, UnityAction onFail)
    {
        // Refuses to start while another login or a pending guest task is active, and reports
        // reason "busy".
        if (IsAuthBusy)
        {
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] GoogleLogin blocked — another auth operation or a pending guest sign-in is still active.");
            LastLoginFailureReason = "busy";
            onFail?.Invoke();
            return;
        }
        // Passes only the ID token. The second argument, an access token, is null.
        var credential = GoogleAuthProvider.GetCredential(idToken, null);
        StartCoroutine(FederationLoginCoroutine(credential, onSuccess, onFail));
    }

    public void AppleLogin(string idToken, string rawNonce, UnityAction onSuccess, UnityAction onFail)
    {
        if (IsAuthBusy)
        {
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] AppleLogin blocked — another auth operation or a pending guest sign-in is still active.");
            LastLoginFailureReason = "busy";
            onFail?.Invoke();
            return;
        }
        // Apple goes through the native bridge rather than FederationLoginCoroutine, so
        // authOperationInProgress is not set for it.
        AppleFirebaseNativeLogin(idToken, rawNonce, onSuccess, onFail);
    }

    /// <summary>Pumps the native Apple auth manager's callbacks.</summary>
    private void Update()
    {
        // Nothing is pumped until AppleNativeLoginIos has created the manager.
        if (appleAuthManager == null)
            return;

        // Logs the first frame after each authorization request once, to confirm the pump is
        // running.
        if (appleCallbackPumpProbePending) {
            appleCallbackPumpProbePending = false;
            GameLog.Diagnostic("AuthTrace", "Apple native callback pump tick observed");
        }
        appleAuthManager.Update();
    }

    /// <summary>
    /// Hands the Apple identity token to the native Firebase bridge. No retry, and the token is never logged.
    /// </summary>
    private void AppleFirebaseNativeLogin(string idToken, string rawNonce, UnityAction onSuccess, UnityAction onFail)
    {
        // A second exchange while one is pending is ignored, and neither callback fires.
        if (appleFirebaseNativeSignInInProgress)
        {
            GameLog.Diagnostic("AuthTrace", "Apple Firebase native exchange ignored: category=RequestAlreadyInProgress");
            return;
        }

        appleFirebaseNativeSignInInProgress = true;
        // The new generation makes any timeout coroutine left from an earlier request exit
        // quietly.
        int requestGeneration = ++appleFirebaseNativeRequestGeneration;
        FirebaseUser previousUser = auth?.CurrentUser;
        // Records the user who was signed in before the exchange, so the managed-session wait can
        // tell a replaced anonymous user from the old one.
        appleFirebaseManagedUidBeforeSignIn = previousUser?.UserId ?? string.Empty;
        appleFirebaseManagedUserWasAnonymous = previousUser != null && previousUser.IsAnonymous;
        appleFirebaseNativeOnSuccess = onSuccess;
        appleFirebaseNativeOnFail = onFail;
        GameLog.Diagnostic("AuthTrace", "Apple Firebase native credential exchange started: credentialMode=ThreeArgument");
        // The 35 s watchdog starts before the native call, so a bridge that never calls back still
        // ends in failure.
        StartCoroutine(WaitForAppleFirebaseNativeCallback(requestGeneration));

        // The bridge answers asynchronously through OnAppleFirebaseNativeResult, which it finds by
        // this GameObject's name.
        try {
            InvokeAppleFirebaseNativeSignIn(gameObject.name, idToken, rawNonce);
        } catch (Exception e) {
            GameLog.Diagnostic("AuthTrace",
                $"Apple Firebase native credential exchange failed: domain=CrowAppleFirebaseBridge, code=6, detail=NativeInvokeFailed, exceptionType={e.GetType().Name}");
            // An exception from the bridge call fails the request at once. The watchdog then sees
            // the cleared flag and stops.
            CompleteAppleFirebaseNativeSignIn(false);
        }
    }

    private IEnumerator WaitForAppleFirebaseNativeCallback(int requestGeneration)
    {
        float deadline = Time.realtimeSinceStartup + AppleFirebaseNativeSignInTimeoutSeconds;
        while (Time.realtimeSinceStartup < deadline) {
            // Stops when the request has completed or a newer request has started. Only a stuck
            // request of this generation reaches the timeout below.
            if (!appleFirebaseNativeSignInInProgress || requestGeneration != appleFirebaseNativeRequestGeneration)
                yield break;
            yield return null;
        }

        if (!appleFirebaseNativeSignInInProgress || requestGeneration != appleFirebaseNativeRequestGeneration)
            yield break;

        GameLog.Diagnostic("AuthTrace",
            "Apple Firebase native credential exchange failed: domain=CrowAppleFirebaseBridge, code=5, detail=ManagedCallbackTimeout");
        CompleteAppleFirebaseNativeSignIn(false);
    }

    private static void InvokeAppleFirebaseNativeSignIn(string gameObjectName, string idToken, string rawNonce)
    {
        AppleFirebaseNativeBridge.SignIn(gameObjectName, idToken, rawNonce);
    }

    /// <summary>
    /// Matches substrings in the exception text, and the first match wins. Text containing both
    /// "nonce" and "expired" gives NonceRejected. Only the class is logged, never the text.
    /// </summary>
    private static string ClassifyFirebaseCredentialFailure(Exception exception)
    {
        string detail = exception?.ToString();
        if (string.IsNullOrEmpty(detail))
            return "Unavailable";
        if (detail.IndexOf("nonce", StringComparison.OrdinalIgnoreCase) >= 0)
            return "NonceRejected";
        if (detail.IndexOf("INVALID_IDP_RESPONSE", StringComparison.OrdinalIgnoreCase) >= 0)
            return "InvalidIdpResponse";
        if (detail.IndexOf("audience", StringComparison.OrdinalIgnoreCase) >= 0)
            return "AudienceRejected";
        if (detail.IndexOf("issuer", StringComparison.OrdinalIgnoreCase) >= 0)
            return "IssuerRejected";
        bool malformed = detail.IndexOf("malformed", StringComparison.OrdinalIgnoreCase) >= 0;
        bool expired = detail.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0;
        // Checked after the more specific claims, so "malformed" and "expired" together give a
        // combined class.
        if (malformed && expired)
            return "MalformedOrExpired";
        if (malformed)
            return "Malformed";
        if (expired)
            return "Expired";
        return "Unspecified";
    }

    public void OnAppleFirebaseNativeResult(string payload)
    {
        // The payload is pipe-separated: success flag, code, domain, detail, underlying code,
        // underlying domain and Firebase uid. Missing fields become "Unknown", or empty for the
        // uid.
        string[] parts = (payload ?? string.Empty).Split('|');
        // Only a first field of exactly "1" means success. A null or empty payload is a failure.
        bool success = parts.Length >= 1 && parts[0] == "1";
        string nativeCode = parts.Length >= 2 ? parts[1] : "Unknown";
        string nativeDomain = parts.Length >= 3 ? parts[2] : "Unknown";
        string nativeDetail = parts.Length >= 4 ? parts[3] : "Unknown";
        string underlyingCode = parts.Length >= 5 ? parts[4] : "Unknown";
        string underlyingDomain = parts.Length >= 6 ? parts[5] : "Unknown";
        string firebaseUid = parts.Length >= 7 ? parts[6] : string.Empty;
        // A late callback after a timeout, or one with no request pending, is ignored.
        if (!appleFirebaseNativeSignInInProgress) {
            GameLog.Diagnostic("AuthTrace", "Apple Firebase native callback ignored: category=NoPendingRequest");
            return;
        }

        if (!success) {
            GameLog.Diagnostic("AuthTrace",
                $"Apple Firebase native credential exchange failed: domain={nativeDomain}, code={nativeCode}, detail={nativeDetail}, underlyingDomain={underlyingDomain}, underlyingCode={underlyingCode}");
            CompleteAppleFirebaseNativeSignIn(false);
            return;
        }

        // Success without a uid cannot be matched to the managed user, so it counts as a failure.
        if (string.IsNullOrEmpty(firebaseUid)) {
            GameLog.Diagnostic("AuthTrace",
                "Apple Firebase native credential exchange failed: domain=CrowAppleFirebaseBridge, code=7, detail=MissingNativeUid");
            CompleteAppleFirebaseNativeSignIn(false);
            return;
        }

        // Native success is not final. The request stays in progress until the Unity-side Firebase
        // user reflects this uid.
        appleFirebaseExpectedNativeUid = firebaseUid;
        GameLog.Diagnostic("AuthTrace", "Apple Firebase native credential exchange succeeded; waiting for managed session");
        StartCoroutine(WaitForAppleFirebaseManagedSession());
    }

    private IEnumerator WaitForAppleFirebaseManagedSession()
    {
        float deadline = Time.realtimeSinceStartup + AppleFirebaseManagedSessionTimeoutSeconds;
        FirebaseUser synchronizedUser = null;
        while (Time.realtimeSinceStartup < deadline) {
            FirebaseUser currentUser = auth?.CurrentUser;
            // Polls each frame until the managed current user is valid, has an apple.com provider
            // and matches the native uid.
            bool appleProviderPresent = currentUser != null && currentUser.IsValid() &&
                currentUser.ProviderData.Any(provider => provider.ProviderId == "apple.com");
            bool expectedNativeUidMatches = currentUser != null &&
                string.Equals(currentUser.UserId, appleFirebaseExpectedNativeUid, StringComparison.Ordinal);
            // For an anonymous starting user the uid must also differ from that user's uid. For
            // any other starting user this check always passes.
            bool replacesAnonymousUid = !appleFirebaseManagedUserWasAnonymous ||
                !string.Equals(currentUser?.UserId, appleFirebaseManagedUidBeforeSignIn, StringComparison.Ordinal);
            if (appleProviderPresent && expectedNativeUidMatches && replacesAnonymousUid) {
                synchronizedUser = currentUser;
                break;
            }
            yield return null;
        }

        if (synchronizedUser == null) {
            GameLog.Diagnostic("AuthTrace",
                "Apple Firebase native credential exchange failed: domain=CrowAppleFirebaseBridge, code=4, detail=ManagedUserMismatch");
            CompleteAppleFirebaseNativeSignIn(false);
            yield break;
        }

        // Exercise Firebase's managed token path without ever logging the token itself.
        var tokenTask = synchronizedUser.TokenAsync(true);
        // Forces a token refresh within 10 s. It counts as available only if the token is
        // non-empty and the current user is still the synchronized one.
        float tokenDeadline = Time.realtimeSinceStartup + 10f;
        while (!tokenTask.IsCompleted && Time.realtimeSinceStartup < tokenDeadline)
            yield return null;

        bool tokenAvailable = tokenTask.IsCompleted && !tokenTask.IsCanceled && !tokenTask.IsFaulted &&
            !string.IsNullOrEmpty(tokenTask.Result) &&
            auth?.CurrentUser != null && string.Equals(auth.CurrentUser.UserId, synchronizedUser.UserId, StringComparison.Ordinal);
        if (tokenAvailable) {
            GameLog.Diagnostic("AuthTrace", "Apple Firebase managed session synchronized: provider=apple.com, tokenRefreshed=True");
            CompleteAppleFirebaseNativeSignIn(true);
        } else {
            GameLog.Diagnostic("AuthTrace",
                "Apple Firebase native credential exchange failed: domain=CrowAppleFirebaseBridge, code=4, detail=ManagedTokenUnavailable");
            CompleteAppleFirebaseNativeSignIn(false);
        }
    }

    private void CompleteAppleFirebaseNativeSignIn(bool success)
    {
        // The callback is captured first and all request state is cleared before it runs, so the
        // callback may start a new Apple sign-in.
        UnityAction callback = success ? appleFirebaseNativeOnSuccess : appleFirebaseNativeOnFail;
        appleFirebaseNativeSignInInProgress = false;
        appleFirebaseManagedUidBeforeSignIn = null;
        appleFirebaseExpectedNativeUid = null;
        appleFirebaseManagedUserWasAnonymous = false;
        appleFirebaseNativeOnSuccess = null;
        appleFirebaseNativeOnFail = null;
        callback?.Invoke();
    }

    /// AuthenticationServices 네이티브 플러그인으로 Apple 로그인 → Firebase 크리덴셜 교환.
    public void AppleNativeLogin(UnityAction onSuccess, UnityAction onFail)
    {
        // Lazy initialization, as in CheckAutoLogin.
        if (auth == null) Initialize();
        AppleNativeLoginIos(onSuccess, onFail);
    }

    private void AppleNativeLoginIos(UnityAction onSuccess, UnityAction onFail)
    {
        // A second tap while Apple authorization is pending is ignored, and no callback fires.
        if (appleNativeAuthorizationInProgress)
        {
            GameLog.Diagnostic("AuthTrace", "Apple native authorization ignored: category=RequestAlreadyInProgress");
            return;
        }
        if (!AppleAuthManager.IsCurrentPlatformSupported)
        {
            GameLog.Diagnostic("AuthTrace", "Apple native authorization unavailable: category=UnsupportedPlatform");
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] Apple sign-in not supported on this platform.");
            onFail?.Invoke();
            return;
        }

        // Created once and kept. Update starts pumping it from then on.
        if (appleAuthManager == null)
        {
            appleAuthManager = new AppleAuthManager(new PayloadDeserializer());
            GameLog.Diagnostic("AuthTrace", "Apple native manager created");
        }

        // The raw nonce stays on the device. Only its SHA-256 hex goes into the Apple request, and
        // the raw value is later given to Firebase to prove it matches.
        appleRawNonce = GenerateAppleRawNonce();
        var args = new AppleAuthLoginArgs(
            LoginOptions.IncludeEmail | LoginOptions.IncludeFullName,
            Sha256(appleRawNonce));

        appleNativeAuthorizationInProgress = true;
        // Arms the one-time Update probe for this request.
        appleCallbackPumpProbePending = true;
        GameLog.Diagnostic("AuthTrace", "Apple native authorization requested");
        appleAuthManager.LoginWithAppleId(
            args,
            credential =>
            {
                // Cleared on both callbacks, so a new authorization can start even when the
                // exchange below fails.
                appleNativeAuthorizationInProgress = false;
                var appleIdCredential = credential as IAppleIDCredential;
                if (appleIdCredential == null || appleIdCredential.IdentityToken == null)
                {
                    appleRawNonce = null;
                    GameLog.Diagnostic("AuthTrace", "Apple native authorization callback: outcome=MissingIdentityToken");
                    UnityEngine.Debug.LogError("[FirebaseAuthManager] Apple credential missing identity token.");
                    onFail?.Invoke();
                    return;
                }
                GameLog.Diagnostic("AuthTrace", "Apple native authorization callback: outcome=Success");

                // Decodes the identity token bytes to the JWT string.
                var token = Encoding.UTF8.GetString(appleIdCredential.IdentityToken, 0, appleIdCredential.IdentityToken.Length);
                var nonce = appleRawNonce;
                LogAppleTokenDiagnostics(token, nonce);
                // The nonce is read into a local before the field is cleared, so the exchange
                // still receives it. AppleLogin fails with reason "busy" if another auth operation
                // is active.
                AppleLogin(token, nonce, onSuccess, onFail);
                appleRawNonce = null;
            },
            error =>
            {
                // Failure clears the nonce so it can never be used for a later request.
                appleNativeAuthorizationInProgress = false;
                appleRawNonce = null;
                var category = error?.GetAuthorizationErrorCode().ToString() ?? "Unknown";
                GameLog.Diagnostic("AuthTrace", $"Apple native authorization callback: outcome=Failed, category={category}");
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] Apple sign-in failed: " + error.GetAuthorizationErrorCode());
                onFail?.Invoke();
            });
    }

    private static string GenerateAppleRawNonce(int length = 32)
    {
        var result = new StringBuilder(length);
        var bytes = new byte[16];
        const string alphabet = AppleRawNonceAlphabet;
        // 256 % 65 = 61, so maximumByte is 195. Bytes 0 to 194 map to each of the 65 characters
        // exactly three times, and bytes 195 to 255 are skipped.
        int maximumByte = 256 - (256 % alphabet.Length);
        using (var random = RandomNumberGenerator.Create())
        {
            // Bytes are drawn 16 at a time until 32 characters are collected. Skipped bytes just
            // need more draws.
            while (result.Length < length)
            {
                random.GetBytes(bytes);
                for (int i = 0; i < bytes.Length && result.Length < length; i++)
                {
                    int candidate = bytes[i];
                    if (candidate >= maximumByte) continue; // remove modulo bias
                    // A byte of 70 gives 70 % 65 = 5, the sixth character of the alphabet.
                    result.Append(alphabet[candidate % alphabet.Length]);
                }
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Write only whether fixed token claims match Apple, the running bundle, and
    /// this attempt's nonce. Never log the JWT, rawNonce, signature, email, or token subject.
    /// </summary>
    private static void LogAppleTokenDiagnostics(string idToken, string rawNonce)
    {
        try
        {
            // A JWT has exactly three dot-separated parts. Anything else is logged only as a shape
            // failure.
            var parts = idToken?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                GameLog.Diagnostic("AuthTrace", "Apple token claims: jwtShapeValid=False");
                return;
            }

            // Only the middle part, the claims, is decoded. The header and signature are ignored.
            var payload = DecodeBase64Url(parts[1]);
            var claims = JObject.Parse(Encoding.UTF8.GetString(payload));
            string issuer = claims.Value<string>("iss");
            string audience = claims.Value<string>("aud");
            string nonceClaim = claims.Value<string>("nonce");
            long? expiresAt = claims.Value<long?>("exp");

            bool issuerMatches = string.Equals(issuer, "https://appleid.apple.com", StringComparison.Ordinal);
            // The audience must equal the running app's bundle identifier.
            bool audienceMatches = string.Equals(audience, Application.identifier, StringComparison.Ordinal);
            bool nonePresent = !string.IsNullOrEmpty(nonceClaim);
            // Apple's nonce claim holds the SHA-256 hex of the raw nonce, so the raw nonce is
            // hashed here with the same Sha256 before comparing.
            bool nonceMatches = nonePresent && !string.IsNullOrEmpty(rawNonce) &&
                string.Equals(nonceClaim, Sha256(rawNonce), StringComparison.Ordinal);
            // The exp claim is in Unix seconds. A missing exp counts as expired.
            bool notExpired = expiresAt.HasValue && expiresAt.Value > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            GameLog.Diagnostic("AuthTrace",
                $"Apple token claims: jwtShapeValid=True" +
                $", issuerMatchesApple={issuerMatches}" +
                $", audienceMatchesBundle={audienceMatches}" +
                $", nonceClaimPresent={nonePresent}" +
                $", nonceMatchesExpected={nonceMatches}" +
                $", notExpired={notExpired}");
        }
        catch (Exception e)
        {
            // Do not include an exception message: JWT details may contain token material.
            GameLog.Diagnostic("AuthTrace", $"Apple token claims: jwtShapeValid=False, category={e.GetType().Name}");
        }
    }

    private static byte[] DecodeBase64Url(string value)
    {
        // Maps the URL-safe alphabet back to standard Base64 before padding.
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64URL drops. A length of 10 (remainder 2) gets "==", and a
        // length of 11 gets "=". A remainder of 1 can never come from Base64 and throws.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            case 0: break;
            default: throw new FormatException("Invalid Base64URL length.");
        }
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Apple web OAuth sign-in through Firebase's federated provider.
    /// </summary>
    private void AppleWebLogin(UnityAction onSuccess, UnityAction onFail)
    {
        GameLog.Diagnostic("AuthTrace", "Apple web OAuth started");

        var appleProvider = new FederatedOAuthProviderData();
        appleProvider.ProviderId = "apple.com";
        appleProvider.Scopes = new List<string> { "email", "name" };

        // The sign-in starts here, before the coroutine runs, so the coroutine only waits for the
        // task.
        var task = auth.SignInWithProviderAsync(new FederatedOAuthProvider(appleProvider));

        StartCoroutine(AppleWebLoginCoroutine(task, onSuccess, onFail));
    }

    private System.Collections.IEnumerator AppleWebLoginCoroutine(System.Threading.Tasks.Task<Firebase.Auth.AuthResult> task, UnityAction onSuccess, UnityAction onFail)
    {
        // The busy flag is set only while waiting, and it is cleared before the callbacks run so
        // they can start another login.
        authOperationInProgress = true;
        yield return new WaitUntil(() => task.IsCompleted);
        authOperationInProgress = false;

        if (task.IsFaulted || task.IsCanceled)
        {
            var baseEx = task.Exception?.GetBaseException();
            var fbEx = baseEx as Firebase.FirebaseException;
            // The category is Canceled, the Firebase AuthError name, or else the exception type
            // name. None of these include token material.
            string domain = task.IsCanceled
                ? "Canceled"
                : fbEx != null ? ((AuthError)fbEx.ErrorCode).ToString() : (baseEx?.GetType().Name ?? "Unknown");
            GameLog.Diagnostic("AuthTrace", $"Apple web OAuth failed: category={domain}");
            UnityEngine.Debug.LogError("[FirebaseAuthManager] AppleWebLogin failed: " + task.Exception);
            onFail?.Invoke();
        }
        else
        {
            GameLog.Diagnostic("AuthTrace", "Apple web OAuth succeeded");
            onSuccess?.Invoke();
        }
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the UTF-8 text, 64 characters, the form used in the
    /// Apple request and compared with the nonce claim.
    /// </summary>
    private static string Sha256(string rawNonce)
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(rawNonce));
        var sb = new StringBuilder();
        foreach (byte c in hash) sb.Append(c.ToString("x2"));
        return sb.ToString();
    }

    private IEnumerator FederationLoginCoroutine(Credential credential, UnityAction onSuccess, UnityAction onFail, string diagnosticProvider = null)
    {
        // IsAuthBusy stays true until the task finishes, however long that takes.
        authOperationInProgress = true;

        var task = auth.SignInWithCredentialAsync(credential);

        // 제한 시간이 지나도 최종 Task 상태를 계속 기다리며, 지연만 한 번 기록한다.
        float deadline = Time.realtimeSinceStartup + AuthTaskTimeoutSeconds;
        bool delayedReported = false;
        // There is no hard timeout here. After 20 s the reason is set to "timeout" and the delay
        // is logged once, but the loop waits for the real result.
        while (!task.IsCompleted)
        {
            if (!delayedReported && Time.realtimeSinceStartup >= deadline)
            {
                delayedReported = true;
                LastLoginFailureReason = "timeout";
                if (!string.IsNullOrEmpty(diagnosticProvider))
                    GameLog.Diagnostic("AuthTrace", $"{diagnosticProvider} Firebase credential exchange delayed: category=Timeout, detail=AwaitingFinalTaskState");
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] FederationLogin timed out; waiting for the final Auth task state.");
            }
            yield return null;
        }

        if (task.IsFaulted || task.IsCanceled)
        {
            // A late result overwrites the "timeout" reason with "cancel", "network" or null.
            LastLoginFailureReason = task.IsCanceled ? "cancel" : "network";
            if (!string.IsNullOrEmpty(diagnosticProvider))
            {
                var baseEx = task.Exception?.GetBaseException();
                var fbEx = baseEx as Firebase.FirebaseException;
                string serverErrorKey = task.IsCanceled
                    ? "Canceled"
                    : fbEx != null ? ((AuthError)fbEx.ErrorCode).ToString() : (baseEx?.GetType().Name ?? "Unknown");
                var failureClass = ClassifyFirebaseCredentialFailure(baseEx);
                GameLog.Diagnostic("AuthTrace", $"{diagnosticProvider} Firebase credential exchange failed: category={serverErrorKey}, detail={failureClass}");
            }
            UnityEngine.Debug.LogError("[FirebaseAuthManager] FederationLogin failed: " + task.Exception);
            // The flag is cleared before the callback in both branches, so the callback can start
            // a new login.
            authOperationInProgress = false;
            onFail?.Invoke();
        }
        else
        {
            LastLoginFailureReason = null;
            if (!string.IsNullOrEmpty(diagnosticProvider))
                GameLog.Diagnostic("AuthTrace", $"{diagnosticProvider} Firebase credential exchange succeeded");
            authOperationInProgress = false;
            onSuccess?.Invoke();
        }
    }

    /// <summary>
    /// Firebase Auth 세션만 종료 — 게임 데이터는 로컬에 유지.
    /// </summary>
    public void SignOut()
    {
        // The uid is read before auth.SignOut, which clears it, so the data manager detaches the
        // right account.
        string signedOutAccount = UserId;
        if (Singleton<FirebaseUserDataManager>.HasInstance && !string.IsNullOrEmpty(signedOutAccount))
            Singleton<FirebaseUserDataManager>.Instance.DetachCurrentAccount(signedOutAccount);
        // Raising the generation here voids every pending session, ban and ticket callback for the
        // departing account.
        SuspendAccountStateListeners();
        IsBanned = false;
        BanReason = null;
        Nickname = null;
        auth?.SignOut();
    }

    /// <summary>
    /// 계정 탈퇴 — Functions로 계정을 삭제한 뒤 로그아웃한다.
    /// 실패 시 onFail로 오류를 전달한다.
    /// </summary>
    public void WithdrawAccount(UnityAction onComplete, UnityAction<string> onFail = null)
    {
        // With no signed-in user the call fails at once with "not_logged_in".
        if (string.IsNullOrEmpty(UserId)) { onFail?.Invoke("not_logged_in"); return; }
        var withdrawingUid = UserId;
        // When the save manager exists, withdrawal always goes through WithdrawDevAccount, and the
        // direct path below is not used.
        if (Singleton<FirebaseUserDataManager>.HasInstance) {
            WithdrawDevAccount(withdrawingUid, onComplete, onFail);
            return;
        }
        Singleton<FirebaseFunctionsManager>.Instance.DeleteOwnAccount(() =>
        {
            // After the server deletes the account, local history, attached data and pending saves
            // for that uid are cleared before signing out.
            ArenaLocalHistoryRuntime.ClearDeletedOwner(withdrawingUid);
            if (Singleton<FirebaseUserDataManager>.HasInstance)
                Singleton<FirebaseUserDataManager>.Instance.DetachCurrentAccount(withdrawingUid);
            FirebaseUserDataManager.DeletePendingSaveForUser(withdrawingUid);
            SignOut();
            onComplete?.Invoke();
        }, err =>
        {
            UnityEngine.Debug.LogError("[FirebaseAuthManager] WithdrawAccount failed: " + err);
            onFail?.Invoke(err);
        });
    }

    public bool ConsumeCompletedWithdrawalLogin()
    {
        // True only once, and only when the withdrawal left no user signed in. Any call clears the
        // flag.
        bool completed = completedWithdrawalLogin && string.IsNullOrEmpty(UserId);
        completedWithdrawalLogin = false;
        return completed;
    }

    /// <summary>
    /// Completes only if the data generation is unchanged and either nobody is signed in or the
    /// owner still is. A different account signed in meanwhile blocks completion.
    /// </summary>
    private static bool CanCompleteDevWithdrawal(
        string owner, int expectedGeneration, string currentUid, int currentGeneration) =>
        !string.IsNullOrEmpty(owner) && expectedGeneration == currentGeneration &&
        (string.IsNullOrEmpty(currentUid) ||
         string.Equals(owner, currentUid, StringComparison.Ordinal));

    private void WithdrawDevAccount(string owner, UnityAction onComplete, UnityAction<string> onFail)
    {
        var saves = Singleton<FirebaseUserDataManager>.Instance;
        // Capture the owner's history scope before any attempt so a later account
        // cannot reuse the deleted owner's history.
        var historyOwner = ArenaLocalHistoryRuntime.CaptureDeletionScope(owner);
        // Marker 2 means the deletion was already confirmed, so only local cleanup remains and no
        // server call is made.
        if (saves.PendingWithdrawalMarker(owner) == 2) {
            ArenaLocalHistoryRuntime.ClearConfirmedDeletedOwner(historyOwner);
            // Signs out only if the owner is still the current user.
            if (string.Equals(UserId, owner, StringComparison.Ordinal)) SignOut();
            FirebaseUserDataManager.DeletePendingSaveForUser(owner);
            onComplete?.Invoke();
            return;
        }
        // The manager hands out an attempt and the data generation. The failure callback given
        // last covers preparation failures.
        saves.PrepareAccountWithdrawal(owner, (attempt, generation) =>
            Singleton<FirebaseFunctionsManager>.Instance.DeleteOwnAccount(() =>
            {
                // A stale or superseded attempt returns false, and the callback then does nothing
                // more.
                if (!saves.FinishAccountWithdrawal(attempt, owner, true)) return;
                // Deleted-owner history and the pending save are cleared as soon as the server
                // confirms, before the completion checks below.
                ArenaLocalHistoryRuntime.ClearConfirmedDeletedOwner(historyOwner);
                FirebaseUserDataManager.DeletePendingSaveForUser(owner);
                if (!CanCompleteDevWithdrawal(
                        owner, generation, UserId, saves.AccountDataGeneration))
                    return;
                // When nobody is signed in, the account is detached here, because SignOut below
                // only detaches when a uid is present.
                if (string.IsNullOrEmpty(UserId))
                    saves.DetachCurrentAccount(owner);
                SignOut();
                FirebaseUserDataManager.DeletePendingSaveForUser(owner);
                onComplete?.Invoke();
            }, error =>
            {
                if (!saves.FinishAccountWithdrawal(attempt, owner, false)) return;
                // Failures are reported only while the owner is still signed in and the data
                // generation is unchanged. Otherwise they are logged nowhere and dropped.
                if (!string.Equals(UserId, owner, StringComparison.Ordinal) ||
                    saves.AccountDataGeneration != generation) return;
                UnityEngine.Debug.LogWarning("[FirebaseAuthManager] Withdrawal confirmation pending: " + error);
                onFail?.Invoke(error);
            }), onFail);
    }

    /// <summary>닉네임(nicknames/{nickname}) 중복 확인</summary>
    public void CheckNicknameDuplicate(string nickname, UnityAction<bool> callback)
    {
        // The callback gets true when the name is free, meaning no nicknames/{nickname} node
        // exists.
        StartCoroutine(CheckNicknameDuplicateCoroutine(nickname, callback));
    }

    private System.Collections.IEnumerator CheckNicknameDuplicateCoroutine(string nickname, UnityAction<bool> callback)
    {
        var task = dbRef.Child("nicknames").Child(nickname).GetValueAsync();
        yield return new UnityEngine.WaitUntil(() => task.IsCompleted);

        if (task.IsFaulted || task.IsCanceled)
        {
            // A failed read reports false, so the name is treated as taken.
            callback?.Invoke(false);
            yield break;
        }
        callback?.Invoke(!task.Result.Exists);
    }

    /// <summary>
    /// 로그인 시 닉네임 로드.
    /// users/{uid}/profile/nickname이 비어 있으면 users/{uid}/data/PlayerData/nickname을
    /// 보조 경로로 읽는다. 두 경로가 모두 비어 있으면 "no_nickname"을, 두 읽기가 모두 실패하면
    /// 오류 이름을 onError로 보고한다(onError가 없으면 빈 문자열로 callback).
    /// </summary>
    public void LoadNickname(UnityAction<string> callback, UnityAction<string> onError = null)
    {
        StartCoroutine(LoadNicknameCoroutine(callback, onError));
    }

    private System.Collections.IEnumerator LoadNicknameCoroutine(UnityAction<string> callback, UnityAction<string> onError)
    {
        // Both paths are read in parallel, and the coroutine waits for both before deciding.
        var userRef = dbRef.Child("users").Child(UserId);
        var profileTask    = userRef.Child("profile").Child("nickname").GetValueAsync();
        var playerDataTask = userRef.Child("data").Child("PlayerData").Child("nickname").GetValueAsync();
        yield return new UnityEngine.WaitUntil(() => profileTask.IsCompleted && playerDataTask.IsCompleted);

        // A failed or canceled read counts as an empty value, so a failure on one path still lets
        // the other supply the nickname.
        string profileNickname = !profileTask.IsFaulted && !profileTask.IsCanceled
            ? GetNicknameValue(profileTask.Result) : string.Empty;
        string savedNickname = !playerDataTask.IsFaulted && !playerDataTask.IsCanceled
            ? GetNicknameValue(playerDataTask.Result) : string.Empty;
        // The profile path wins. PlayerData is used only when the profile value is empty.
        string nickname = !string.IsNullOrEmpty(profileNickname) ? profileNickname : savedNickname;
        if (!string.IsNullOrEmpty(nickname))
        {
            UpdateNicknameCache(nickname);
            callback?.Invoke(Nickname);
            yield break;
        }

        // An error is reported only when both reads failed. One failed read plus one empty value
        // is "no_nickname".
        bool bothReadsFailed = (profileTask.IsFaulted || profileTask.IsCanceled) &&
                               (playerDataTask.IsFaulted || playerDataTask.IsCanceled);
        if (bothReadsFailed)
        {
            if (onError != null)
            {
                // The error is the base exception's type name from the profile read, else from the
                // PlayerData read. With no exception on either, as when both were canceled, it is
                // "Canceled".
                var error = profileTask.Exception?.GetBaseException()?.GetType().Name
                         ?? playerDataTask.Exception?.GetBaseException()?.GetType().Name
                         ?? "Canceled";
                onError(error);
            }
            else callback?.Invoke(string.Empty);
            yield break;
        }

        // Without onError, both "not found" and "failed" reach callback as an empty string.
        if (onError != null) onError("no_nickname");
        else callback?.Invoke(string.Empty);
    }

    private static string GetNicknameValue(DataSnapshot snapshot)
    {
        if (snapshot == null || !snapshot.Exists) return string.Empty;
        // The value is trimmed. A value longer than 100 characters is treated as empty, so the
        // other path or "no_nickname" applies.
        string nickname = snapshot.Value?.ToString()?.Trim() ?? string.Empty;
        return nickname.Length > 100 ? string.Empty : nickname;
    }

    /// <summary>닉네임으로 상대방 프로필 조회. 결과 없으면 null 전달.</summary>
    public void GetUserProfileByNickname(string nickname, UnityAction<JObject> callback)
    {
        StartCoroutine(GetProfileByNicknameCoroutine(nickname, callback));
    }

    private System.Collections.IEnumerator GetProfileByNicknameCoroutine(string nickname, UnityAction<JObject> callback)
    {
        // The first lookup maps the nickname to a uid under nicknames. The second reads
        // users/{uid}/profile.
        var uidTask = dbRef.Child("nicknames").Child(nickname).GetValueAsync();
        yield return new UnityEngine.WaitUntil(() => uidTask.IsCompleted);

        // Read failures, permission errors and a missing name all give the same null result.
        if (uidTask.IsFaulted || uidTask.IsCanceled || !uidTask.Result.Exists || uidTask.Result.Value == null)
        {
            callback?.Invoke(null);  // 시간 초과, 권한 문제 또는 실제 미존재
            yield break;
        }

        string uid = uidTask.Result.Value.ToString();
        var profileTask = dbRef.Child("users").Child(uid).Child("profile").GetValueAsync();
        yield return new UnityEngine.WaitUntil(() => profileTask.IsCompleted);

        if (profileTask.IsFaulted || profileTask.IsCanceled || !profileTask.Result.Exists)
        {
            callback?.Invoke(null);  // 조회 실패 또는 프로필 미존재
            yield break;
        }

        JObject result;
        // The profile subtree is parsed from its raw JSON. A parse failure also yields null.
        try { result = JObject.Parse(profileTask.Result.GetRawJsonValue()); }
        catch (Exception e)
        {
            // Only the exception type is logged, never the raw profile payload.
            UnityEngine.Debug.LogWarning("[FirebaseAuthManager] Unreadable profile for '" + nickname
                + "': " + e.GetType().Name);
            result = null;
        }
        callback?.Invoke(result);
    }
}
