/*
 * Wraps LevelPlay rewarded video for the game. Initialization waits until a consent decision has
 * been stored, then for an App Tracking Transparency answer for up to 15 seconds, before it starts
 * the SDK and registers the ad events. ShowReward keeps at most one pending RewardRequest, holding
 * the caller's callback and the Firebase user id at the time of the request. SDK events finish
 * that request. A reward after display pays true, while a display failure, or no reward within 2
 * seconds of closing, gives false. A load failure offers a retry popup instead. Deliver pays only
 * when the user id has not changed, and review mode or ad removal skips the ad and pays at once.
 */
using Unity.Advertisement.IosSupport;
using Unity.Services.LevelPlay;
using System;
using System.Collections;
using UnityEngine;

public class ADManager : Singleton<ADManager>
{
    const string AppKey = "YOUR_LEVELPLAY_APP_KEY";
    const string RewardKey = "YOUR_REWARDED_AD_UNIT_ID";

    LevelPlayRewardedAd rewardedVideoAd;
    private bool isInit;
    private bool isInitializing;
    /// <summary>
    /// True while a request waits for an ad; the loaded event shows the ad only in that case.
    /// </summary>
    private bool isWaitShowReward = false;
    /// <summary>
    /// When false, ShowReward loads first and the loaded event performs the show.
    /// </summary>
    private bool isLoadedReward = false;
    /// <summary>
    /// The single request in progress; null means no rewarded ad is running.
    /// </summary>
    private RewardRequest pendingReward;
    private Coroutine closeWithoutRewardRoutine;
    private const float RewardAfterCloseGraceSeconds = 2f;

    protected override void Awake()
    {
        base.Awake();
    }

    private static string CurrentUid
    {
        get { return Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null; }
    }

    /// <summary>
    /// Ordinal comparison of user ids, where two null ids count as the same account. Example: a
    /// request made by "A" that finishes under "B" is called back with false.
    /// </summary>
    private static void Deliver(RewardRequest request, bool rewarded)
    {
        if (request == null) return;
        bool sameAccount = string.Equals(request.ownerUid, CurrentUid, StringComparison.Ordinal);
        if (rewarded && !sameAccount)
            Debug.LogWarning("[ADManager] Rewarded ad finished after an account switch; reward dropped.");
        request.callback?.Invoke(rewarded && sameAccount);
    }

    private void StopCloseGrace()
    {
        if (closeWithoutRewardRoutine == null) return;
        StopCoroutine(closeWithoutRewardRoutine);
        closeWithoutRewardRoutine = null;
    }

    /// <summary>
    /// Detaches the request and stops the close grace before any callback runs, so a callback that
    /// calls ShowReward again finds the manager idle.
    /// </summary>
    private RewardRequest ReleasePending()
    {
        StopCloseGrace();
        RewardRequest released = pendingReward;
        pendingReward = null;
        isWaitShowReward = false;
        return released;
    }

    private void CompleteReward(bool rewarded)
    {
        Deliver(ReleasePending(), rewarded);
    }

    // SDK events still for the old UID must not be delivered to any caller
    // that starts after this point.
    public void ResetForAccountSwitch()
    {
        ReleasePending();
    }

    private IEnumerator ReleaseClosedRequestAfterGrace(RewardRequest request)
    {
        // LevelPlay may order a completion callback after AdClosed. Keep a
        // bounded current-flow grace without letting stale results outlive it.
        yield return new WaitForSecondsRealtime(RewardAfterCloseGraceSeconds);
        closeWithoutRewardRoutine = null;
        // Identity check: if the request was already settled and a new one began within the grace,
        // the new one is left untouched.
        if (pendingReward != request) yield break;
        // No reward arrived within the grace period, so the caller receives false.
        Deliver(ReleasePending(), false);
    }

    protected override void OnDestroy()
    {
        // Removes only the static LevelPlay handlers this manager added during initialization.
        LevelPlay.OnInitSuccess -= SdkInitializationCompletedEvent;
        LevelPlay.OnInitFailed -= SdkInitializationFailedEvent;
        LevelPlay.OnImpressionDataReady -= ImpressionDataReadyEvent;
        base.OnDestroy();
    }

    private bool ShouldSkipRewardAd()
    {
        // && binds tighter than ||, so review mode alone is enough to skip, whatever the
        // DataManager state.
        return AppReviewMode.IsEnabled || Singleton<DataManager>.Instance != null && Singleton<DataManager>.Instance.IsRemoveAdvertise();
    }

    public bool HasConsentDecision
    {
        // Consent lives in PlayerPrefs; the decided key alone marks that a choice was made, and
        // granted reads as false without it.
        get { return PlayerPrefs.HasKey("AD_CONSENT_DECIDED"); }
    }

    public bool ConsentGranted
    {
        get { return HasConsentDecision && PlayerPrefs.GetInt("AD_CONSENT_GRANTED", 0) == 1; }
    }

    public void SetConsentDecision(bool consentGranted)
    {
        PlayerPrefs.SetInt("AD_CONSENT_DECIDED", 1);
        PlayerPrefs.SetInt("AD_CONSENT_GRANTED", consentGranted ? 1 : 0);
        PlayerPrefs.Save();

        // After initialization has started, Initialize returns at once, so a later call here only
        // updates PlayerPrefs.
        Initialize();
    }

    public void Initialize()
    {
        // isInitializing stays true until an SDK callback; the failure callback clears it so
        // Initialize can run again.
        if (isInit || isInitializing)
            return;

        if (!HasConsentDecision)
        {
            Debug.Log("[ADManager] 광고 동의 선택 전이므로 LevelPlay 초기화를 보류합니다.");
            return;
        }

        if (string.IsNullOrEmpty(AppKey) || string.IsNullOrEmpty(RewardKey))
        {
            Debug.LogWarning("[ADManager] 현재 플랫폼에는 LevelPlay 설정이 없습니다.");
            return;
        }

        isInitializing = true;
        // The GDPR consent value is handed to LevelPlay before Init is called.
        LevelPlayPrivacySettings.SetGDPRConsent(ConsentGranted);

        // iOS 15 iPad에서 LevelPlay native 초기화 이후 ATT prompt를 띄우면
        // 일부 기기에서 앱이 종료될 수 있다. ATT 응답 전에는 광고 SDK를 띄우지 않는다.
        StartCoroutine(InitializeAfterTrackingAuthorization());
    }

    private IEnumerator InitializeAfterTrackingAuthorization()
    {
        // The tracking prompt is shown only while the status is undetermined; after the answer or
        // the 15-second timeout, initialization proceeds either way.
        if (ATTrackingStatusBinding.GetAuthorizationTrackingStatus() == ATTrackingStatusBinding.AuthorizationTrackingStatus.NOT_DETERMINED)
        {
            ATTrackingStatusBinding.RequestAuthorizationTracking();

            // 광고 배너/리워드를 로드하는 시점에는 ATT 결과가 이미 확정되어 있어야 한다.
            float timeout = 15f;
            while (timeout > 0f && ATTrackingStatusBinding.GetAuthorizationTrackingStatus() == ATTrackingStatusBinding.AuthorizationTrackingStatus.NOT_DETERMINED)
            {
                timeout -= Time.unscaledDeltaTime;
                yield return null;
            }
        }

        InitializeLevelPlay();
    }

    private void InitializeLevelPlay()
    {
        // Removing before adding keeps exactly one subscription when initialization runs again
        // after a failure.
        LevelPlay.OnInitSuccess -= SdkInitializationCompletedEvent;
        LevelPlay.OnInitFailed -= SdkInitializationFailedEvent;
        LevelPlay.OnInitSuccess += SdkInitializationCompletedEvent;
        LevelPlay.OnInitFailed += SdkInitializationFailedEvent;
        LevelPlay.Init(AppKey);
    }

    /// <summary>
    /// The rewarded ad object and its event handlers exist only after this callback, which is why
    /// ShowReward refuses while rewardedVideoAd is null.
    /// </summary>
    void SdkInitializationCompletedEvent(LevelPlayConfiguration config)
    {
        isInit = true;
        isInitializing = false;

        LevelPlay.OnImpressionDataReady -= ImpressionDataReadyEvent;
        LevelPlay.OnImpressionDataReady += ImpressionDataReadyEvent;

        //Create Rewarded Ad object
        rewardedVideoAd = new LevelPlayRewardedAd(RewardKey);

        //Register for ad events
        rewardedVideoAd.OnAdLoaded += RewardedVideoOnLoadedEvent;
        rewardedVideoAd.OnAdLoadFailed += RewardedVideoOnAdLoadFailedEvent;
        rewardedVideoAd.OnAdDisplayed += RewardedVideoOnAdDisplayedEvent;
        rewardedVideoAd.OnAdDisplayFailed += RewardedVideoOnAdDisplayedFailedEvent;
        rewardedVideoAd.OnAdRewarded += RewardedVideoOnAdRewardedEvent;
        rewardedVideoAd.OnAdClicked += RewardedVideoOnAdClickedEvent;
        rewardedVideoAd.OnAdClosed += RewardedVideoOnAdClosedEvent;
        rewardedVideoAd.OnAdInfoChanged += RewardedVideoOnAdInfoChangedEvent;
    }

    void SdkInitializationFailedEvent(LevelPlayInitError error)
    {
        isInitializing = false;
        Debug.Log("[LevelPlaySample] Received SdkInitializationFailedEvent with Error: " + error);
    }

    void RewardedVideoOnLoadedEvent(LevelPlayAdInfo adInfo)
    {
        if (isWaitShowReward)
        {
            //Show Rewarded Ad
            rewardedVideoAd.ShowAd();
        }
    }

    void RewardedVideoOnAdLoadFailedEvent(LevelPlayAdError error)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdLoadFailedEvent With Error: " + error);
        // The request is released before the popup, so nothing stays pending while the user
        // decides; with nothing pending no popup appears.
        RewardRequest failed = ReleasePending();
        if (failed == null) return;

        Singleton<PopupManager>.Instance.Message(string.Format(TextManager.Get("RetryLoadAds"), error.ErrorCode, error.ErrorMessage), (bool result) => {
            bool sameAccount = string.Equals(failed.ownerUid, CurrentUid, StringComparison.Ordinal);
            // Confirming under the same account starts a fresh request with the original callback
            // and a new user id snapshot; otherwise the caller gets false.
            if (result && sameAccount) ShowReward(failed.callback);
            else Deliver(failed, false);
        });
    }

    void RewardedVideoOnAdDisplayedEvent(LevelPlayAdInfo adInfo)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdDisplayedEvent With AdInfo: " + adInfo);
        // This flag is what allows a later reward event to pay the request.
        if (pendingReward != null) pendingReward.displayed = true;
    }

    void RewardedVideoOnAdDisplayedFailedEvent(LevelPlayAdInfo adInfo, LevelPlayAdError error)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdDisplayedFailedEvent With AdInfo: " + adInfo + " and Error: " + error);
        Singleton<PopupManager>.Instance.Message(TextManager.Get("FailAds"));
        // Shows the failure message, then settles the current request with false.
        CompleteReward(false);
    }

    void RewardedVideoOnAdRewardedEvent(LevelPlayAdInfo adInfo, LevelPlayReward reward)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdRewardedEvent With AdInfo: " + adInfo + " and Reward: " + reward);
        // Only the displayed current request is paid. A request whose ad has not been displayed
        // is not paid.
        if (pendingReward != null && pendingReward.displayed)
        {
            CompleteReward(true);
        }
        else Debug.LogWarning("[ADManager] Reward event arrived with no displayed request; ignored.");
    }

    void RewardedVideoOnAdClickedEvent(LevelPlayAdInfo adInfo)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdClickedEvent With AdInfo: " + adInfo);
    }

    void RewardedVideoOnAdClosedEvent(LevelPlayAdInfo adInfo)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdClosedEvent With AdInfo: " + adInfo);
        // Closing does not complete the request. Example: a reward 1 s after close pays through
        // the current request; after the grace period the request completes with false.
        if (pendingReward != null && closeWithoutRewardRoutine == null)
            closeWithoutRewardRoutine = StartCoroutine(ReleaseClosedRequestAfterGrace(pendingReward));
    }

    void RewardedVideoOnAdInfoChangedEvent(LevelPlayAdInfo adInfo)
    {
        Debug.Log("[LevelPlaySample] Received RewardedVideoOnAdInfoChangedEvent With AdInfo " + adInfo);
    }

    void ImpressionDataReadyEvent(LevelPlayImpressionData impressionData)
    {
        Debug.Log("[LevelPlaySample] Received ImpressionDataReadyEvent ToString(): " + impressionData);
        Debug.Log("[LevelPlaySample] Received ImpressionDataReadyEvent allData: " + impressionData.AllData);
    }

    public void ShowReward(Action<bool> callback)
    {
        // The skip path pays true immediately and performs no account check.
        if (ShouldSkipRewardAd())
        {
            callback?.Invoke(true);
            isWaitShowReward = false;
            return;
        }

        if (!isInit || rewardedVideoAd == null)
        {
            Debug.LogWarning("[ADManager] 광고 SDK가 아직 준비되지 않았습니다.");
            callback?.Invoke(false);
            return;
        }

        // A second caller is refused with false while the first request keeps waiting for its own
        // result.
        if (pendingReward != null)
        {
            Debug.LogWarning("[ADManager] A rewarded ad is already in progress; request ignored.");
            callback?.Invoke(false);
            return;
        }

        pendingReward = new RewardRequest
        {
            callback = callback,
            ownerUid = CurrentUid
        };
        isWaitShowReward = true;
        if (!isLoadedReward) rewardedVideoAd.LoadAd();
        else rewardedVideoAd.ShowAd();
    }

    /// <summary>
    /// One rewarded-ad attempt: the caller's callback, the user id at request time, and whether the
    /// ad was shown.
    /// </summary>
    private sealed class RewardRequest
    {
        public Action<bool> callback;
        public string ownerUid;
        public bool displayed;
    }
}
