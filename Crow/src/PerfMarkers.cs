/*
 * Declares shared Unity Profiler markers for combat, reward, mission, UI alert, save, growth and
 * play-time work. Each is named with a dotted group prefix, so related samples sort together in
 * the Profiler. Callers measure a section by wrapping it in a marker's Begin and End or its Auto
 * scope.
 */
using Unity.Profiling;

public static class PerfMarkers
{
    /// <summary>
    /// Static readonly fields mean every caller uses the same marker instance instead of building
    /// one per measurement.
    /// </summary>
    public static readonly ProfilerMarker KillFlush = new ProfilerMarker("Combat.KillFlush");
    public static readonly ProfilerMarker ProcessEnemyKills = new ProfilerMarker("Combat.ProcessEnemyKills");
    public static readonly ProfilerMarker CheckStageMission = new ProfilerMarker("Combat.CheckStageMission");
    public static readonly ProfilerMarker ChargeCost = new ProfilerMarker("Reward.ChargeCost");
    public static readonly ProfilerMarker EndRewardBatch = new ProfilerMarker("Reward.EndCombatBatch");
    /// <summary>
    /// The plural and singular mission markers carry distinct names, so batch and single updates
    /// show as separate entries.
    /// </summary>
    public static readonly ProfilerMarker MissionCounts = new ProfilerMarker("Mission.UpdateCounts");
    public static readonly ProfilerMarker MissionCount = new ProfilerMarker("Mission.UpdateCount");
    public static readonly ProfilerMarker GuideMissionCount = new ProfilerMarker("Mission.UpdateGuideCount");
    public static readonly ProfilerMarker AlertMission = new ProfilerMarker("UI.AlertMission");
    public static readonly ProfilerMarker SaveEnqueue = new ProfilerMarker("Save.Enqueue");
    public static readonly ProfilerMarker SaveSerialize = new ProfilerMarker("Save.Serialize");
    public static readonly ProfilerMarker SaveSnapshot = new ProfilerMarker("Save.DurableSnapshot");
    public static readonly ProfilerMarker SaveJournal = new ProfilerMarker("Save.WriteJournal");
    public static readonly ProfilerMarker SaveBuildUpdates = new ProfilerMarker("Save.BuildUpdates");
    public static readonly ProfilerMarker SaveTransaction = new ProfilerMarker("Save.TransactionTable");
    public static readonly ProfilerMarker GrowthClick = new ProfilerMarker("Growth.Click");
    public static readonly ProfilerMarker GrowthUseCost = new ProfilerMarker("Growth.UseCost");
    public static readonly ProfilerMarker GrowthLevelup = new ProfilerMarker("Growth.Levelup");
    public static readonly ProfilerMarker GrowthRefreshRows = new ProfilerMarker("Growth.RefreshRows");
    public static readonly ProfilerMarker PlayTime = new ProfilerMarker("Time.AddPlayTime");
}
