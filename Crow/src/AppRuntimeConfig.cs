/*
 * Fetches a JSON config document over HTTP with retries and turns it into process-wide startup
 * gates: the minimum-version result, the server-online flag, the maintenance fields and a few
 * remote feature flags. Load is a coroutine that resets the flags, runs up to three requests and
 * hands each successful body to TryApply. TryApply validates the required fields before parsing
 * and writes state into this class, AppReviewMode and MapWeatherConfig. Callers wait for
 * IsResolved, which becomes true on both success and final failure, and check IsLoaded to tell the
 * two apart. ApplyMinimumVersion later re-runs only the version gate, sharing TryIsVersionAtLeast
 * with the startup path.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

// Minimum-version enforcement, server-online/maintenance state and the
// remaining remote client flags, loaded from the public appConfig node.
public static class AppRuntimeConfig
{
    public const string EditorMinimumVersionEnforcementKey = "Crow.AppMinimumVersion.EnforceInEditor";

    // 3 attempts, 5s each, 1s base backoff (attempt 2 waits 1s, attempt 3 waits
    // 2s).
    const int MaxAttempts = 3;
    /// <summary>
    /// Multiplied by the attempt number before each retry. With three attempts and a 5 s timeout,
    /// the worst case is 5 + 1 + 5 + 2 + 5 = 18 s before failure is reported.
    /// </summary>
    const float RetryDelaySeconds = 1f;
    /// <summary>
    /// Versions with more dot-separated parts than this, such as "1.2.3.4.5", fail to parse.
    /// </summary>
    const int MaxVersionPartCount = 4;

    // Default false (never flashes on before the first fetch); applied ONLY
    // when the response validates.
    static bool remoteEventDailyRanking = false;

    public static bool IsLoaded { get; private set; } = false;
    public static bool IsResolved { get; private set; } = false;
    /// <summary>
    /// Both gates default to true and Load never resets them. A failed fetch therefore leaves the
    /// previous values, which are still true on a first run.
    /// </summary>
    public static bool IsMinimumVersionSatisfied { get; private set; } = true;
    public static bool IsServerOnline { get; private set; } = true;
    public static string MaintenanceTitle { get; private set; }
        = string.Empty;
    public static string MaintenanceMessage { get; private set; }
        = string.Empty;
    public static long MaintenanceStartUtcMs { get; private set; }
    public static long MaintenanceEndUtcMs { get; private set; }
    public static int MaintenanceRevision { get; private set; }
    public static bool IsMinimumVersionEnforcementEnabled => true;
    public static string PlatformKey => "ios";

    public static bool RemoteCheatButtonEnabled { get; private set; } = false;
    public static bool EventDailyRankingEnabled => remoteEventDailyRanking;

    public static bool CanShowCheatButton
    {
        get
        {
            _ = AppReviewMode.IsEnabled;
            return false;
        }
    }

    // On failure, review mode is disabled locally for this session and the
    // config is marked resolved without being loaded.
    // `onComplete` receives whether the config was loaded and applied.
    public static IEnumerator Load(Action<bool> onComplete = null)
    {
        // Flags are cleared and review mode is switched off before the request, so nothing from an
        // earlier load stays active while this one is pending or if it fails.
        IsLoaded = false;
        IsResolved = false;

        RemoteCheatButtonEnabled = false;
        remoteEventDailyRanking = false;
        AppReviewMode.Disable("configuration is loading");

        string platform = PlatformKey;
        string url = "https://config-db.example/appConfig.json";
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = 5; // per-attempt wall clock
                var requestTimer = BootTrace.Begin("app_config.request");
                yield return request.SendWebRequest();
                requestTimer.Stop($"attempt={attempt} result={request.result} code={request.responseCode}");

                // A transport success whose body fails validation or parsing counts as a failed
                // attempt and is retried.
                if (request.result == UnityWebRequest.Result.Success && TryApply(request.downloadHandler.text, platform))
                {
                    IsLoaded = true;
                    IsResolved = true;
                    onComplete?.Invoke(true);
                    yield break;
                }

                Debug.LogWarning($"[AppRuntimeConfig] load failed ({attempt}/{MaxAttempts}): {request.error}");
            }

            // No delay follows the last attempt, so failure is reported as soon as the third
            // request ends.
            if (attempt < MaxAttempts)
                yield return new WaitForSeconds(RetryDelaySeconds * attempt); // 1s, then 2s
        }

        AppReviewMode.Disable("configuration load failed");
        RemoteCheatButtonEnabled = false;
        // Marked resolved but not loaded, so waiting callers continue with the defaults or with
        // the values of an earlier successful load.
        IsResolved = true;
        onComplete?.Invoke(false);
    }

    static bool TryApply(string json, string platform)
    {
        try
        {
            // Validation runs before any state is written. Together with the version check below,
            // this means a rejected body leaves every property untouched.
            if (!HasRequiredStartupGateConfig(json, platform))
            {
                Debug.LogWarning($"[AppRuntimeConfig] required startup gate is missing: platform={platform}");
                return false;
            }

            JObject response = JObject.Parse(json);
            string minimumVersion = response["minVersion"]?[platform]?.Value<string>() ?? string.Empty;
            string reviewVersion = response["reviewVersion"]?[platform]?.Value<string>() ?? string.Empty;
            // Comparing with true maps a missing platform entry or a null value to false.
            bool cheatButtonEnabled = response["cheatButtonEnabled"]?[platform]?.Value<bool>() == true;
            JToken serverStatus = response["serverStatus"];
            // An unparseable current or minimum version rejects the whole response instead of
            // applying a partial gate.
            if (!TryIsVersionAtLeast(Application.version, minimumVersion, out bool minimumSatisfied))
            {
                Debug.LogWarning($"[AppRuntimeConfig] invalid version format: current={Application.version}, minimum={minimumVersion}");
                return false;
            }

            // Review mode is recomputed against the installed app version, not a version taken
            // from the response.
            AppReviewMode.SetFromAppConfig(Application.version, minimumVersion, reviewVersion);
            IsMinimumVersionSatisfied = ResolveMinimumVersionSatisfied(
                minimumSatisfied,
                IsMinimumVersionEnforcementEnabled);

            // The validation step already requires a Boolean here, so the fallback to true applies
            // only to a null value.
            bool? isOnline = serverStatus?["isOnline"]?.Value<bool?>();
            IsServerOnline = isOnline ?? true;
            MaintenanceTitle = serverStatus?["maintenanceTitle"]?.Value<string>() ?? string.Empty;
            MaintenanceMessage = serverStatus?["maintenanceMsg"]?.Value<string>() ?? string.Empty;
            MaintenanceStartUtcMs = serverStatus?["maintenanceStartUtc"]?.Value<long?>() ?? 0L;
            MaintenanceEndUtcMs = serverStatus?["maintenanceEndUtc"]?.Value<long?>() ?? 0L;
            int maintenanceRevision = serverStatus?["maintenanceRevision"]?.Value<int?>() ?? 0;
            // Negative revisions from the server are clamped to 0.
            MaintenanceRevision = Math.Max(0, maintenanceRevision);
            RemoteCheatButtonEnabled = cheatButtonEnabled;
            // Unlike the cheat flag, this flag is read from the top level rather than per
            // platform.
            remoteEventDailyRanking = response["eventDailyRankingEnabled"]?.Value<bool>() ?? false;
            MapWeatherConfig.Apply(response["mapWeather"]);
            Debug.Log($"[AppRuntimeConfig] platform={platform}, minimum={minimumVersion}, " +
                      $"rawMinimumSatisfied={minimumSatisfied}, " +
                      $"enforcementEnabled={IsMinimumVersionEnforcementEnabled}, " +
                      $"minimumSatisfied={IsMinimumVersionSatisfied}, serverOnline={IsServerOnline}, " +
                      $"maintenanceRevision={MaintenanceRevision}, " +
                      $"review={AppReviewMode.IsEnabled}, " +
                      $"cheatVisible={CanShowCheatButton}");
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[AppRuntimeConfig] invalid JSON: {e.Message}");
            return false;
        }
    }

    // Required means: the platform-scoped minVersion is a non-blank string and
    // serverStatus.isOnline is a Boolean. A truncated/invalid body fails.
    public static bool HasRequiredStartupGateConfig(string json, string platform)
    {
        // Only the two platform keys are accepted; any other platform fails before parsing.
        if (string.IsNullOrWhiteSpace(json)
            || (platform != "android" && platform != "ios"))
        {
            return false;
        }

        try
        {
            // A body such as {"minVersion":{"ios":"1.0"},"serverStatus":{"isOnline":true}} passes.
            // It fails with "isOnline":"true" (a string) or "ios":"  " (blank). A non-object root
            // or broken JSON throws into the catch and also fails.
            JObject response = JObject.Parse(json);
            JToken minimumToken = response["minVersion"]?[platform];
            JToken onlineToken = response["serverStatus"]?["isOnline"];
            return minimumToken != null
                && minimumToken.Type == JTokenType.String
                && !string.IsNullOrWhiteSpace(minimumToken.Value<string>())
                && onlineToken != null
                && onlineToken.Type == JTokenType.Boolean;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Applies a realtime minimum-version update; an invalid value is ignored
    // and the current result is kept.
    public static bool ApplyMinimumVersion(string minimumVersion)
    {
        // A null value becomes empty, which TryIsVersionAtLeast treats as having no minimum, so
        // clearing the minimum marks the gate satisfied.
        minimumVersion = minimumVersion ?? string.Empty;
        if (!TryIsVersionAtLeast(
                Application.version,
                minimumVersion,
                out bool rawMinimumSatisfied))
        {
            Debug.LogWarning("[AppRuntimeConfig] ignoring invalid realtime minimum version: " + minimumVersion);
            return IsMinimumVersionSatisfied;
        }

        // Passing the stored review version recomputes the remote review flag. This call can
        // therefore turn review mode back on after Disable if the installed version equals that
        // review version.
        AppReviewMode.SetFromAppConfig(
            Application.version,
            minimumVersion,
            AppReviewMode.ReviewVersion);
        IsMinimumVersionSatisfied = ResolveMinimumVersionSatisfied(
            rawMinimumSatisfied,
            IsMinimumVersionEnforcementEnabled);
        Debug.Log("[AppRuntimeConfig] realtime minimum=" + minimumVersion + ", " +
                  $"current={Application.version}, rawMinimumSatisfied={rawMinimumSatisfied}, " +
                  $"enforcementEnabled={IsMinimumVersionEnforcementEnabled}, " +
                  $"minimumSatisfied={IsMinimumVersionSatisfied}");
        return IsMinimumVersionSatisfied;
    }

    // Pure decision seam: production math and focused edit-mode tests must use
    // one path, with injected inputs only in the tests.
    public static bool ResolveMinimumVersionSatisfied(bool rawMinimumVersionSatisfied, bool enforcementEnabled)
    {
        // With enforcement off the gate is always satisfied; with it on, the raw comparison
        // decides.
        return !enforcementEnabled || rawMinimumVersionSatisfied;
    }

    public static bool TryIsVersionAtLeast(string currentVersion, string minimumVersion, out bool isAtLeast)
    {
        isAtLeast = false;

        // A blank minimum means no requirement and counts as both valid and satisfied.
        if (string.IsNullOrWhiteSpace(minimumVersion))
        {
            isAtLeast = true;
            return true;
        }

        if (!TryParseNumericVersion(currentVersion, out int[] currentParts)
            || !TryParseNumericVersion(minimumVersion, out int[] minimumParts))
        {
            return false;
        }

        // Shorter versions are padded with zeros. "1.2" against "1.2.0" runs to the end and counts
        // as at least. "1.10" against "1.9" stops at index 1 with 10 > 9, so the comparison is
        // numeric, not textual.
        int count = Math.Max(currentParts.Length, minimumParts.Length);
        for (int i = 0; i < count; i++)
        {
            int current = i < currentParts.Length ? currentParts[i] : 0;
            int minimum = i < minimumParts.Length ? minimumParts[i] : 0;
            if (current != minimum)
            {
                isAtLeast = current > minimum;
                return true;
            }
        }
        isAtLeast = true;
        return true;
    }

    static bool TryParseNumericVersion(string version, out int[] parts)
    {
        parts = null;
        if (string.IsNullOrWhiteSpace(version))
            return false;

        // Only the ends are trimmed; inner spaces stay and fail the parse below.
        string[] segments = version.Trim().Split('.');
        if (segments.Length == 0 || segments.Length > MaxVersionPartCount)
            return false;

        parts = new int[segments.Length];
        for (int i = 0; i < segments.Length; i++)
        {
            // NumberStyles.None rejects signs, whitespace and empty segments, so "1..2", "1.-2"
            // and "1.2-beta" all fail and leave parts null. Segments too large for an int also
            // fail.
            if (!int.TryParse(segments[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value) || value < 0)
            {
                parts = null;
                return false;
            }

            parts[i] = value;
        }

        return true;
    }
}
