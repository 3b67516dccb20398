// Stand-in for the LevelPlay 8 ads SDK: LevelPlay, LevelPlayRewardedAd and their event data (Unity.Services.LevelPlay), written from the game's calls.
using System;
using UnityEngine.Headless;

namespace Unity.Services.LevelPlay
{
    public class LevelPlayConfiguration { }
    public class LevelPlayInitError { }
    public class LevelPlayAdInfo { }
    public class LevelPlayReward { }

    public class LevelPlayImpressionData
    {
        public string AllData { get; }
    }

    public class LevelPlayAdError
    {
        internal LevelPlayAdError(int errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public int ErrorCode { get; }
        public string ErrorMessage { get; }

        public override string ToString() => ErrorCode + ": " + ErrorMessage;
    }

    public static class LevelPlayPrivacySettings
    {
        public static void SetGDPRConsent(bool consent) { }
    }

    /// <summary>Initialisation succeeds (in a later frame, as from the SDK); no ad network is here.</summary>
    public static class LevelPlay
    {
        public static event Action<LevelPlayConfiguration> OnInitSuccess;
        public static event Action<LevelPlayInitError> OnInitFailed;
        public static event Action<LevelPlayImpressionData> OnImpressionDataReady;

        public static void Init(string appKey) => Engine.Post(() => OnInitSuccess?.Invoke(new LevelPlayConfiguration()));
    }

    /// <summary>No ad is ever available: a load fails (in a later frame), and showing does nothing, so no reward comes.</summary>
    public class LevelPlayRewardedAd
    {
        const int NoFill = 509;

        public LevelPlayRewardedAd(string adUnitId) { }

        public event Action<LevelPlayAdInfo> OnAdLoaded;
        public event Action<LevelPlayAdError> OnAdLoadFailed;
        public event Action<LevelPlayAdInfo> OnAdDisplayed;
        public event Action<LevelPlayAdInfo, LevelPlayAdError> OnAdDisplayFailed;
        public event Action<LevelPlayAdInfo, LevelPlayReward> OnAdRewarded;
        public event Action<LevelPlayAdInfo> OnAdClicked;
        public event Action<LevelPlayAdInfo> OnAdClosed;
        public event Action<LevelPlayAdInfo> OnAdInfoChanged;

        public void LoadAd() => Engine.Post(() => OnAdLoadFailed?.Invoke(new LevelPlayAdError(NoFill, "No ads to show on this platform.")));

        public void ShowAd() { }
    }
}
