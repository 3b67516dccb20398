/*
 * Stateless rules for time sync: how long to wait after failures, and whether a recent sync may be
 * reused instead of syncing again.
 */
using System;

public static class TimeVerificationPolicy
{
    private const float BackgroundRetryDelaySeconds = 300f;
    private static readonly float[] FastRetryDelaysSeconds = { 2f, 5f, 15f, 30f, 60f };

    public static float GetRetryDelaySeconds(int failureCount)
    {
        // Failure counts of 0 or 1 map to index 0 (2s), 3 maps to 15s, and 6 or more run past the
        // table to 300s.
        var normalized = failureCount <= 0 ? 0 : failureCount - 1;
        return normalized < FastRetryDelaysSeconds.Length
            ? FastRetryDelaysSeconds[normalized]
            : BackgroundRetryDelaySeconds;
    }

    public static bool RecentSyncReuseEnabled => true;

    public const double SameEventCoalesceSeconds = 2d;
    public const double SameLaunchReuseSeconds = 600d;

    public static bool CanReuseRecentSync(
        bool enabled,
        bool trusted,
        double ageSeconds,
        double maxAgeSeconds,
        DateTime syncedUtc,
        DateTime estimatedNowUtc,
        DateTime? nextScheduleBoundaryUtc = null)
    {
        if (!enabled || !trusted)
        {
            return false;
        }
        if (double.IsNaN(ageSeconds) || ageSeconds < 0d || ageSeconds >= maxAgeSeconds)
        {
            return false;
        }
        // Reuse also requires the sync and the estimate to fall on the same UTC calendar date, so
        // crossing midnight forces a new sync.
        if (syncedUtc.Date != estimatedNowUtc.Date)
        {
            return false;
        }
        return !nextScheduleBoundaryUtc.HasValue || estimatedNowUtc < nextScheduleBoundaryUtc.Value;
    }
}
