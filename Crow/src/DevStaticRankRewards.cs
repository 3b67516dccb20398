using System;
using BackendCustom;

/// <summary>
/// Static RankRewards/IdleRank snapshot captured at 1.1.1.
///
/// It contains only immutable reward descriptors and is only created for a
/// verified identity of one of the known projects.
/// </summary>
public static class DevStaticRankRewards
{
    public const string ProjectId = "YOUR_DEV_FIREBASE_PROJECT_ID";
    // The shipping identity is accepted with this same reward descriptor.
    public const string LiveProjectId = "YOUR_LIVE_FIREBASE_PROJECT_ID";
    public const string CapturedApplicationVersion = "1.1.1";
    public const string SourcePath = "rankRewards/IdleRank";
    public const string SourceSha256 = "a4bfa3b08ef7d97124689e97d2efb5b8e845ba9ca9dd322c66f5639bfc37cef6";
    public const string CapturedAt = "2026-11-10T09:57:27.562246+00:00";

    /// <summary>
    /// Yields false and null data unless the identity is verified and the compiled project id
    /// equals one of the two ids exactly. The comparison is ordinal and case-sensitive.
    /// </summary>
    public static bool TryCreate(string compiledProjectId, bool effectiveIdentityVerified,
                                 string appVersion,
                                 out RankRewardListData data)
    {
        data = null;
        if (!effectiveIdentityVerified ||
            !(string.Equals(compiledProjectId, ProjectId, System.StringComparison.Ordinal) ||
              string.Equals(compiledProjectId, LiveProjectId, System.StringComparison.Ordinal)))
            return false;

        // Six non-overlapping rank ranges; the last one ends at rank 1000.
        RankRewardListData result = new RankRewardListData();
        // The ranges are contiguous with no gaps (1, 2–3, 4–10, 11–50, 51–100, 101–1000), and the
        // reward falls as rank rises. A rank above 1000 matches no row. Each call builds a fresh
        // array, so a caller editing rows never affects later calls.
        result.rows = new RankRewardData[]
        {
            new RankRewardData { startRank = 1, endRank = 1, rewardItemCount = 30000.0, rewardChartName = "Gem", costType = Chart.CostType.Gem },
            new RankRewardData { startRank = 2, endRank = 3, rewardItemCount = 20000.0, rewardChartName = "Gem", costType = Chart.CostType.Gem },
            new RankRewardData { startRank = 4, endRank = 10, rewardItemCount = 15000.0, rewardChartName = "Gem", costType = Chart.CostType.Gem },
            new RankRewardData { startRank = 11, endRank = 50, rewardItemCount = 10000.0, rewardChartName = "Gem", costType = Chart.CostType.Gem },
            new RankRewardData { startRank = 51, endRank = 100, rewardItemCount = 6000.0, rewardChartName = "Gem", costType = Chart.CostType.Gem },
            new RankRewardData { startRank = 101, endRank = 1000, rewardItemCount = 3000.0, rewardChartName = "Gem", costType = Chart.CostType.Gem }
        };
        data = result;
        return true;
    }
}
