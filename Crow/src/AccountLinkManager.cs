/*
 * Links the signed-in Firebase account, often a guest, to a Google or Apple sign-in, then either
 * adopts data already on the social account or uploads the guest's frozen data to it. LinkToSocial
 * records the source uid, its anonymity and the data generation. For a guest it also obtains a
 * cleanup ticket. Then it flushes, locks and freezes the source data, disconnects realtime
 * services and starts the provider sign-in. After sign-in the new uid is locked, post-login setup
 * and pending-save recovery run, and the server data is inspected to choose a Title reload or an
 * upload. Every async callback rechecks attempt number, uid and data generation and cancels
 * quietly on mismatch; isLinking is cleared on each terminal path.
 */
using System;
using System.Collections;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.Events;

public class AccountLinkManager : Singleton<AccountLinkManager>
{
    /// <summary>
    /// Raised once for each accepted LinkToSocial call, before any async work starts.
    /// </summary>
    public event UnityAction onLinkStarted;
    /// <summary>
    /// Raised with true after a Title-reload or upload success, and with false when
    /// CancelStaleLinkInspection abandons an attempt.
    /// </summary>
    public event UnityAction<bool> onLinkCompleted;
    /// <summary>
    /// Raised with the logged message whenever FailLink ends an attempt.
    /// </summary>
    public event UnityAction<string> onLinkFailed;

    /// <summary>
    /// Reentry guard: set in LinkToSocial and cleared by FailLink, CancelStaleLinkInspection,
    /// FinishSyncSuccess and the Title-reload completion; most staleness checks require it to be
    /// true.
    /// </summary>
    private bool isLinking = false;

    // 연결 시도(LinkToSocial 호출)마다 증가 — async 완료 콜백이 이전 시도의 잔존 상태로
    // 동작하지 않도록 식별자로 사용 (isLinking만으로는 stale 콜백을 구분할 수 없다)
    private int linkAttemptVersion;

    // 검사 중인 계정의 uid/generation과 원본 스냅샷 — 취소 시 FirebaseUserDataManager에 전달한다.
    private string linkInspectionUid;
    /// <summary>
    /// -1 marks that no inspection context is recorded; ClearLinkInspectionContext restores this
    /// value.
    /// </summary>
    private int linkInspectionGeneration = -1;
    private UserDataRootSnapshot linkInspectionSource;

    // LinkToSocial 시점에 보관한 이전 사용자 uid — 연결 성공 후 이전 익명 계정 정리(cleanup) 대상
    private string preLinkUid;

    // LinkToSocial 시점의 이전 계정이 익명이었는지 — cleanup 토큰 발급과
    // 연결 성공 시 이전 익명 계정 정리 여부 판단에 사용한다
    // (Firebase Auth의 isAnonymous만 신뢰한다)
    private bool preLinkWasAnonymous;

    // 이전 계정이 익명일 때 FirebaseAuthManager가 미리 발급한 cleanup 확인 토큰.
    private string cleanupProof;

    // 소셜 로그인 직전에 저장 후 동결한 이전 계정 데이터.
    private UserDataRootSnapshot preLinkRootSnapshot;

    // 교차 소셜 계정 전환 중에는 이전 계정의 실시간 listener/채팅 송신을 닫는다.
    private bool noticeWasConnected;
    private bool chatWasConnected;

    public void LinkToSocial(SocialProvider provider)
    {
        // A second call while an attempt is running returns without raising any event and without
        // touching the running attempt's state.
        if (isLinking)
        {
            Debug.LogWarning("[AccountLinkManager] LinkToSocial 이미 진행 중 — 중복 호출 무시");
            return;
        }

        isLinking = true;
        // Each callback captures this number. For example, if attempt 1 is cancelled and attempt 2
        // starts, callbacks still carrying 1 fail their checks and do nothing.
        linkAttemptVersion++;
        linkInspectionUid = null;
        linkInspectionGeneration = -1;
        linkInspectionSource = null;
        // A null UserId is kept as an empty string; the later uid checks compare it ordinally
        // against the live UserId.
        preLinkUid = FirebaseAuthManager.Instance.UserId ?? "";
        // Read before sign-in replaces CurrentUser, so it describes the source account.
        preLinkWasAnonymous = IsCurrentUserAnonymous();
        cleanupProof = null;
        preLinkRootSnapshot = null;
        int attempt = linkAttemptVersion;
        string sourceUid = preLinkUid;
        // Captured so callbacks can tell whether the account data moved to a different generation
        // while they were pending.
        int sourceGeneration = FirebaseUserDataManager.Instance.AccountDataGeneration;

        onLinkStarted?.Invoke();

        // Only a guest source needs the cleanup ticket, and it is requested while the guest uid is
        // still the current user.
        if (preLinkWasAnonymous)
        {
            FirebaseAuthManager.Instance.IssueCleanupTicket(proof =>
            {
                if (!IsCurrentSourceLinkAttempt(attempt, sourceGeneration, sourceUid))
                {
                    CancelStaleLinkInspection(attempt);
                    return;
                }

                if (string.IsNullOrEmpty(proof))
                {
                    // Realtime is not reconnected here because PrepareRealtimeForAccountSwitch has
                    // not run yet at this stage.
                    FailLink("Failed to prepare secure guest cleanup. Please retry account linking.", false, true);
                    return;
                }

                // Kept for CleanupAbandonedAccount, which both success branches call with this
                // proof.
                cleanupProof = proof;
                SaveBeforeSocialSignIn(provider, attempt, sourceGeneration, sourceUid);
            });
        }
        else
        {
            SaveBeforeSocialSignIn(provider, attempt, sourceGeneration, sourceUid);
        }
    }

    /// <summary>
    /// Flushes the source account, locks it for transition, freezes a snapshot and records the
    /// inspection context, then starts sign-in. Each failure here goes through FailLink without
    /// reconnecting realtime, because nothing has been disconnected yet.
    /// </summary>
    private void SaveBeforeSocialSignIn(SocialProvider provider, int attempt, int sourceGeneration, string sourceUid)
    {
        if (!IsCurrentSourceLinkAttempt(attempt, sourceGeneration, sourceUid))
        {
            CancelStaleLinkInspection(attempt);
            return;
        }

        FirebaseUserDataManager.Instance.FlushForAccountExit(success =>
        {
            if (!IsCurrentSourceLinkAttempt(attempt, sourceGeneration, sourceUid))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            if (!success)
            {
                FailLink("Failed to save the current account before social sign-in.", false, true);
                return;
            }

            // The lock must succeed before the snapshot is frozen, so no write can land between
            // the two.
            if (!FirebaseUserDataManager.Instance.BeginAccountTransition(sourceUid, true, null))
            {
                FailLink("Failed to lock user data for account transition.", false, true);
                return;
            }

            // This frozen snapshot is what UploadLocalToServer writes to the social account and
            // what the new uid's transition receives.
            preLinkRootSnapshot = FirebaseUserDataManager.Instance.FreezeRootSnapshot(sourceUid);
            if (preLinkRootSnapshot == null)
            {
                FailLink("Source account snapshot is unavailable; refusing account transition.", false, true);
                return;
            }

            // From here a cancellation hands the source uid, generation and snapshot to
            // CancelLinkedAccountInspection.
            linkInspectionUid = sourceUid;
            linkInspectionGeneration = sourceGeneration;
            linkInspectionSource = preLinkRootSnapshot;
            StartSocialSignIn(provider);
        });
    }

    private void StartSocialSignIn(SocialProvider provider)
    {
        // sign-in 이전에 실시간 서비스를 이전 uid에서 끊는다.
        PrepareRealtimeForAccountSwitch();
        switch (provider)
        {
            case SocialProvider.Google:
                StartGoogleLink();
                break;
            case SocialProvider.Apple:
                StartAppleLink();
                break;
            // Realtime was already disconnected just above, so this failure path reconnects it.
            default:
                FailLink("Unsupported social provider: " + provider, reconnectRealtime: true, endAccountTransition: true);
                break;
        }
    }

    private void StartGoogleLink()
    {
        // Re-read from fields rather than passed in; they match the values SaveBeforeSocialSignIn
        // has just validated.
        int attempt = linkAttemptVersion;
        int sourceGeneration = FirebaseUserDataManager.Instance.AccountDataGeneration;
        string sourceUid = preLinkUid;

        BackendManager.Instance.RequestGoogleIdToken((success, error, idToken) =>
        {
            // The uid is still the source uid at this point, because the Firebase sign-in has not
            // happened yet.
            if (!IsCurrentSourceLinkAttempt(attempt, sourceGeneration, sourceUid))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            if (!success)
            {
                RestorePreviousSessionAndFail("Google ID token request failed: " + error, attempt, sourceGeneration, sourceUid);
                return;
            }

            // The success path skips the source-uid check, because a successful login is expected
            // to change the uid; OnSocialSignInSuccess checks attempt and generation only.
            FirebaseAuthManager.Instance.GoogleLogin(idToken, () => OnSocialSignInSuccess(attempt, sourceGeneration), () =>
            {
                RestorePreviousSessionAndFail("Google sign-in failed after ID token retrieval.", attempt, sourceGeneration, sourceUid);
            });
        });
    }

    private void StartAppleLink()
    {
        int attempt = linkAttemptVersion;
        int sourceGeneration = FirebaseUserDataManager.Instance.AccountDataGeneration;
        string sourceUid = preLinkUid;

        // Same flow as Google, without the ID-token step; both outcomes carry the captured attempt
        // and generation.
        FirebaseAuthManager.Instance.AppleNativeLogin(() => OnSocialSignInSuccess(attempt, sourceGeneration), () =>
        {
            RestorePreviousSessionAndFail("Apple sign-in failed.", attempt, sourceGeneration, sourceUid);
        });
    }

    /// <summary>
    /// Runs after the provider sign-in succeeds. It moves data ownership from preLinkUid to the new
    /// uid, arms the handoff watcher and chains post-login setup, then pending-save recovery, then
    /// ContinueSyncAfterSignIn.
    /// </summary>
    private void OnSocialSignInSuccess(int attempt, int sourceGeneration)
    {
        // The uid is not compared here, since it is now the social uid and no longer the source.
        if (!isLinking || attempt != linkAttemptVersion ||
            FirebaseUserDataManager.Instance.AccountDataGeneration != sourceGeneration)
        {
            CancelStaleLinkInspection(attempt);
            return;
        }

        string currentUid = FirebaseAuthManager.Instance.UserId ?? "";
        // The source account is detached before the new uid is locked with the frozen snapshot as
        // its transition source.
        FirebaseUserDataManager.Instance.DetachCurrentAccount(preLinkUid);
        if (!FirebaseUserDataManager.Instance.BeginAccountTransition(currentUid, false, preLinkRootSnapshot))
        {
            FailPostLoginAndReturnToTitle("Failed to lock the linked account data during synchronization.");
            return;
        }
        // The inspection context switches to the new uid and to the generation read after
        // BeginAccountTransition, and all later checks use that generation.
        linkInspectionUid = currentUid;
        linkInspectionGeneration = FirebaseUserDataManager.Instance.AccountDataGeneration;
        linkInspectionSource = preLinkRootSnapshot;
        int linkInspectionGen = linkInspectionGeneration;
        // The watcher polls every frame while this attempt is running and cancels as soon as the
        // uid or generation drifts, even if no callback is pending.
        StartCoroutine(WatchLinkedAccountHandoff(attempt, currentUid, linkInspectionGen));
        Debug.Log("[AccountLinkManager] 소셜 로그인 성공: " + preLinkUid + " → " + currentUid);

        // 서버에 보관된 UserData를 로드하는 등 로그인 후처리 완료 대기
        FirebaseAuthManager.Instance.PostLoginSetup(ok =>
        {
            // This and the checks below use IsCurrentLinkInspection, which compares against the
            // new uid rather than the source.
            if (attempt != linkAttemptVersion || !IsCurrentLinkInspection(currentUid, linkInspectionGen))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            if (!ok)
            {
                FailPostLoginAndReturnToTitle("Linked social account is banned or post-login setup failed.");
                return;
            }

            // 검증 조회 전에 연결된 계정의 미완료 저장을 복구한다
            FirebaseUserDataManager.Instance.RecoverPendingSaveIfAny(() =>
            {
                if (attempt != linkAttemptVersion || !IsCurrentLinkInspection(currentUid, linkInspectionGen))
                {
                    CancelStaleLinkInspection(attempt);
                    return;
                }

                ContinueSyncAfterSignIn(currentUid);
            }, () =>
            {
                if (attempt != linkAttemptVersion || !IsCurrentLinkInspection(currentUid, linkInspectionGen))
                {
                    CancelStaleLinkInspection(attempt);
                    return;
                }

                FailPostLoginAndReturnToTitle("Failed to recover pending data for the linked social account.");
            });
        });
    }

    /// <summary>
    /// The generation comes from the field set in OnSocialSignInSuccess, so it equals the one the
    /// watcher uses.
    /// </summary>
    private void ContinueSyncAfterSignIn(string currentUid)
    {
        int linkInspectionGen = linkInspectionGeneration;
        int attempt = linkAttemptVersion;
        if (!IsCurrentLinkInspection(currentUid, linkInspectionGen))
        {
            CancelStaleLinkInspection(attempt);
            return;
        }

        // 소셜 uid로 서버 데이터를 직접 조회한다.
        FirebaseUserDataManager.Instance.InspectLinkedAccountData(currentUid, inspection =>
        {
            if (attempt != linkAttemptVersion || !IsCurrentLinkInspection(currentUid, linkInspectionGen))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            // A null inspection counts as a failed, empty inspection. For example, Succeeded true
            // with HasData false selects Guest, and the frozen guest data is uploaded.
            bool inspectionSucceeded = inspection != null && inspection.Succeeded;
            bool linkedAccountHasData = inspection != null && inspection.HasData;
            switch (SelectAccountData(inspectionSucceeded, linkedAccountHasData))
            {
                case AccountDataSelection.Abort:
                    FailPostLoginAndReturnToTitle("Failed to inspect valid data on the linked social account.");
                    break;
                case AccountDataSelection.LinkedAccount:
                    UseServerAndReloadFromTitle(currentUid);
                    break;
                case AccountDataSelection.Guest:
                    UploadLocalToServer(currentUid);
                    break;
            }
        }, () => CancelStaleLinkInspection(attempt));
    }

    /// <summary>
    /// True only while linking, the given uid is non-empty and still signed in, and the data
    /// generation is unchanged; singleton existence is checked before either Instance is read.
    /// </summary>
    private bool IsCurrentLinkInspection(string currentUid, int generation)
    {
        return isLinking
            && !string.IsNullOrEmpty(currentUid)
            && FirebaseAuthManager.HasInstance
            && FirebaseUserDataManager.HasInstance
            && string.Equals(FirebaseAuthManager.Instance.UserId, currentUid, StringComparison.Ordinal)
            && FirebaseUserDataManager.Instance.AccountDataGeneration == generation;
    }

    private IEnumerator WatchLinkedAccountHandoff(int attempt, string currentUid, int generation)
    {
        // The loop ends silently once the attempt finishes or a newer attempt starts; it cancels
        // only when the attempt is still current but stale.
        while (isLinking && attempt == linkAttemptVersion)
        {
            if (!IsCurrentLinkInspection(currentUid, generation))
            {
                CancelStaleLinkInspection(attempt);
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Public entry that abandons whatever attempt is current; it does nothing when no link is
    /// running.
    /// </summary>
    public void CancelForUserDataReset()
    {
        if (isLinking)
            CancelStaleLinkInspection(linkAttemptVersion);
    }

    private void CancelStaleLinkInspection(int attempt)
    {
        // Callbacks from an older attempt return here. After the first cancellation isLinking is
        // false, so repeated stale callbacks cancel at most once.
        if (!isLinking || attempt != linkAttemptVersion)
            return;

        if (FirebaseUserDataManager.HasInstance)
        {
            // Passes whichever uid, generation and snapshot are recorded, source or linked,
            // depending on how far the attempt got.
            FirebaseUserDataManager.Instance.CancelLinkedAccountInspection(linkInspectionUid,
                linkInspectionGeneration, linkInspectionSource);
        }

        // This path neither ends the account transition nor reconnects realtime; it reports false
        // through onLinkCompleted.
        isLinking = false;
        preLinkRootSnapshot = null;
        ClearLinkInspectionContext();
        onLinkCompleted?.Invoke(false);
    }

    // 서버 계정에 데이터가 있음 → 서버 데이터를 소유한 뒤 Title 재시작으로 재판독
    private void UseServerAndReloadFromTitle(string currentUid)
    {
        // Captured after the inspection, and the completion function checks against it again.
        int generation = FirebaseUserDataManager.Instance.AccountDataGeneration;
        int attempt = linkAttemptVersion;
        // This local function is shared by the no-cleanup path and by both cleanup callbacks, so a
        // failed guest cleanup still completes the link.
        void completeAndReturnToTitle()
        {
            if (attempt != linkAttemptVersion || !IsCurrentLinkInspection(currentUid, generation))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            // The reload must be prepared while the attempt is still current; otherwise the
            // attempt fails and returns to Title.
            if (!FirebaseUserDataManager.Instance.PrepareCurrentAccountReload(currentUid))
            {
                FailPostLoginAndReturnToTitle("Failed to prepare the linked account for Title reload.");
                return;
            }

            // Success is reported and state cleared before leaving for Title, so listeners see
            // completion first.
            isLinking = false;
            preLinkRootSnapshot = null;
            ClearLinkInspectionContext();
            onLinkCompleted?.Invoke(true);

            // 현재 로그인을 유지한 채 Title로 돌아가 연결된 계정 데이터를 다시 읽는다.
            BackendManager.Instance.GoTitleKeepingCurrentLogin();
        }

        // Cleanup is skipped when the source was not a guest, had no uid, or is the same uid as
        // the linked account.
        if (!preLinkWasAnonymous || string.IsNullOrEmpty(preLinkUid) || preLinkUid == currentUid)
        {
            completeAndReturnToTitle();
            return;
        }

        FirebaseFunctionsManager.Instance.CleanupAbandonedAccount(preLinkUid, cleanupProof,
            completeAndReturnToTitle,
            error =>
            {
                Debug.LogWarning("[AccountLinkManager] Failed to cleanup the previous guest before Title reload: " + error);
                completeAndReturnToTitle();
            }, false);
    }

    // 서버 계정에 데이터가 없음 → Callable 전체 교체로 로컬 데이터를 서버로 올림
    private void UploadLocalToServer(string currentUid)
    {
        int attempt = linkAttemptVersion;
        int generation = FirebaseUserDataManager.Instance.AccountDataGeneration;
        // Sends the frozen pre-link snapshot rather than live data, because the live data is now
        // bound to the new uid.
        FirebaseUserDataManager.Instance.ReplaceAllUserDataDirect(preLinkRootSnapshot, success =>
        {
            if (attempt != linkAttemptVersion || !IsCurrentLinkInspection(currentUid, generation))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            if (success)
            {
                FinishSyncSuccess(currentUid);
            }
            else
            {
                FailPostLoginAndReturnToTitle("Failed to upload local data to the new social account — abandoned-account cleanup skipped.");
            }
        });
    }

    /// <summary>
    /// Order matters: the transition ends, realtime resumes for the new uid, the guest cleanup
    /// request is sent, and only then is state cleared. The cleanup callbacks arrive later, after
    /// isLinking is already false.
    /// </summary>
    private void FinishSyncSuccess(string currentUid)
    {
        // ReplaceAllUserDataDirect callback is the newly created server-copy proof.
        SyncResult proof = SyncResult.CreateProof();
        FirebaseUserDataManager.Instance.EndAccountTransition();
        // 새 계정 세션에서 실시간 서비스를 재개한다
        RestoreRealtimeForCurrentUser();

        // 이전 익명 계정 정리는 새 계정으로 데이터 업로드가 끝난 뒤 수행한다.
        if (preLinkWasAnonymous && !string.IsNullOrEmpty(preLinkUid) && preLinkUid != currentUid)
        {
            CleanupAbandonedGuest(proof, preLinkUid);
        }

        isLinking = false;
        preLinkRootSnapshot = null;
        ClearLinkInspectionContext();
        onLinkCompleted?.Invoke(true);
    }

    /// <summary>
    /// Logs the message, optionally ends the transition and reconnects realtime, clears all attempt
    /// state and raises onLinkFailed. Defaults do both, as after a restored source session.
    /// </summary>
    private void FailLink(string errorMessage, bool reconnectRealtime = true, bool endAccountTransition = true)
    {
        Debug.LogError("[AccountLinkManager] " + errorMessage);
        if (endAccountTransition)
            FirebaseUserDataManager.Instance.EndAccountTransition();
        if (reconnectRealtime)
            RestoreRealtimeForCurrentUser();
        isLinking = false;
        preLinkRootSnapshot = null;
        ClearLinkInspectionContext();
        onLinkFailed?.Invoke(errorMessage);
    }

    private void ClearLinkInspectionContext()
    {
        linkInspectionUid = null;
        linkInspectionGeneration = -1;
        linkInspectionSource = null;
    }

    /// <summary>
    /// Used once the account transition may hold the new or restored uid: it discards the
    /// transition instead of ending it, leaves realtime disconnected and navigates to Title.
    /// </summary>
    private void FailPostLoginAndReturnToTitle(string errorMessage)
    {
        // Read before discarding and failing; a banned account does not navigate to Title from
        // here.
        bool banned = FirebaseAuthManager.Instance.IsBanned;
        FirebaseUserDataManager.Instance.DiscardAccountTransition();
        FailLink(errorMessage, false, false);
        if (!banned)
            BackendManager.Instance.GoTitle();
    }

    // 계정 전환 중 이전 uid에 묶인 실시간 서비스를 끊는다.
    private void PrepareRealtimeForAccountSwitch()
    {
        // Account-state listeners are suspended here, and RestoreRealtimeForCurrentUser does not
        // resume them.
        FirebaseAuthManager.Instance.SuspendAccountStateListeners();

        // Notice counts as connected whenever its singleton exists, while chat below also requires
        // IsConnect; these flags drive the reconnects in RestoreRealtimeForCurrentUser.
        noticeWasConnected = FirebaseNoticeManager.HasInstance;
        if (noticeWasConnected)
            FirebaseNoticeManager.Instance.Disconnect();

        chatWasConnected = BackendChatManagerV2.HasInstance && BackendChatManagerV2.Instance.IsConnect;
        if (chatWasConnected)
            BackendChatManagerV2.Instance.Dispose();

        // Notifications carry no flag, because RestoreRealtimeForCurrentUser reconnects them
        // whenever the singleton exists and a user is logged in.
        if (BackendNotificationManager.HasInstance)
            BackendNotificationManager.Instance.Disconnect();
    }

    /// <summary>
    /// Used only while the source uid should still be signed in: before sign-in, or when a failed
    /// sign-in leaves it in place.
    /// </summary>
    private bool IsCurrentSourceLinkAttempt(int attempt, int generation, string sourceUid)
    {
        return isLinking && attempt == linkAttemptVersion
            && FirebaseUserDataManager.Instance.AccountDataGeneration == generation
            && string.Equals(FirebaseAuthManager.Instance.UserId, sourceUid, StringComparison.Ordinal);
    }

    // 소셜 로그인이 실패하거나 취소된 경우, 원본 uid/generation이 그대로 남아 있을 때만 이전 세션을 복원한다.
    private void RestorePreviousSessionAndFail(string errorMessage, int attempt, int generation, string sourceUid)
    {
        string activeUid = FirebaseAuthManager.Instance.UserId;
        // An empty active uid is tolerated, since a failed sign-in may leave nobody signed in;
        // only a different non-empty uid counts as stale.
        if (!isLinking || attempt != linkAttemptVersion
            || FirebaseUserDataManager.Instance.AccountDataGeneration != generation
            || (!string.IsNullOrEmpty(activeUid)
                && !string.Equals(activeUid, sourceUid, StringComparison.Ordinal)))
        {
            CancelStaleLinkInspection(attempt);
            return;
        }

        // With nobody signed in there is no session to restore, so the attempt fails and returns
        // to Title.
        if (!FirebaseAuthManager.Instance.IsLoggedIn)
        {
            FailPostLoginAndReturnToTitle(errorMessage);
            return;
        }

        // Post-login setup reruns for the source account; on success the default FailLink ends the
        // transition and reconnects realtime.
        FirebaseAuthManager.Instance.PostLoginSetup(restored =>
        {
            if (!IsCurrentSourceLinkAttempt(attempt, generation, sourceUid))
            {
                CancelStaleLinkInspection(attempt);
                return;
            }

            if (restored)
            {
                FailLink(errorMessage);
            }
            else
            {
                FailPostLoginAndReturnToTitle(errorMessage);
            }
        });
    }

    private void RestoreRealtimeForCurrentUser()
    {
        // Only services recorded as connected before the switch are reinitialized, and only when a
        // user is signed in.
        if (noticeWasConnected && FirebaseNoticeManager.HasInstance && FirebaseAuthManager.Instance.IsLoggedIn)
            FirebaseNoticeManager.Instance.Initialize();

        if (chatWasConnected && BackendChatManagerV2.HasInstance && FirebaseAuthManager.Instance.IsLoggedIn)
            BackendChatManagerV2.Instance.ReInitialize();

        if (BackendNotificationManager.HasInstance && FirebaseAuthManager.Instance.IsLoggedIn)
            BackendNotificationManager.Instance.Connect();

        // The flags are cleared, so a second call reconnects notifications only.
        noticeWasConnected = false;
        chatWasConnected = false;
    }

    // SyncResult.CreateProof()의 유일한 호출자는 FinishSyncSuccess다.
    public readonly struct SyncResult
    {
        /// <summary>
        /// A default-constructed SyncResult has _isValid false; only CreateProof yields true.
        /// </summary>
        private readonly bool _isValid;
        private SyncResult(bool isValid) { _isValid = isValid; }

        internal static SyncResult CreateProof() => new SyncResult(true);
        internal bool IsValid => _isValid;
    }

    // 검증된 익명 uid 하나의 UserData + Auth 계정을 서버에서 정리한다 — 전용 Callable 경유
    private void CleanupAbandonedGuest(SyncResult proof, string abandonedUid)
    {
        // The proof check runs before any uid checks, so an invalid proof never reaches the server
        // call.
        if (!proof.IsValid)
        {
            Debug.LogError("[AccountLinkManager] CleanupAbandonedGuest called with invalid proof — aborting.");
            return;
        }

        string currentUid = FirebaseAuthManager.Instance.UserId ?? "";
        // Guards against deleting the account that is now signed in: an empty uid or the current
        // uid is skipped.
        if (string.IsNullOrEmpty(abandonedUid) || abandonedUid == currentUid)
        {
            Debug.LogWarning("[AccountLinkManager] CleanupAbandonedGuest: abandonedUid가 비어있거나 현재 uid와 동일 — 스킵");
            return;
        }

        Debug.Log("[AccountLinkManager] 이전 익명 계정(" + abandonedUid + ") 정리 요청");
        // cleanup token = FirebaseAuthManager.IssueCleanupTicket 이 연결 시작 시점에 발급해둔 토큰.
        FirebaseFunctionsManager.Instance.CleanupAbandonedAccount(abandonedUid, cleanupProof,
            () =>
            {
                Debug.Log("[AccountLinkManager] 이전 익명 계정 정리 완료: " + abandonedUid);
                // 현재 uid 기준으로 커뮤니티 서버 배정을 갱신
                BackendManager.Instance.RefreshCommunityServerAssignment();
            },
            err => Debug.LogWarning("[AccountLinkManager] 이전 익명 계정 정리 재시도 실패 — 운영자 확인 필요: " + abandonedUid + " / " + err),
            true);
    }

    // Firebase Auth 기준 익명 계정 여부 — FirebaseAuth.DefaultInstance.CurrentUser 직접 참조
    private static bool IsCurrentUserAnonymous()
    {
        // A null CurrentUser counts as not anonymous.
        FirebaseUser user = FirebaseAuth.DefaultInstance.CurrentUser;
        return user != null && user.IsAnonymous;
    }

    public enum SocialProvider { Google, Apple }
    public enum AccountDataSelection { Abort, LinkedAccount, Guest }

    // 조회 실패 시 중단, 연결된 계정에 데이터가 있으면 서버 데이터를, 없으면 게스트 데이터를 사용한다.
    public static AccountDataSelection SelectAccountData(bool inspectionSucceeded, bool hasLinkedData)
    {
        // false returns Abort whatever the data flag; true with data returns LinkedAccount; true
        // without data returns Guest.
        if (!inspectionSucceeded) return AccountDataSelection.Abort;
        return hasLinkedData ? AccountDataSelection.LinkedAccount : AccountDataSelection.Guest;
    }
}
