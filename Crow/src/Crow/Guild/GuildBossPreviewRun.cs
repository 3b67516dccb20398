/*
 * Runs a timed preview against three bosses and produces one fixed result. Callers advance time
 * through Tick or CanAcceptHit and report kills through ObserveBossDeath. The first call that
 * reaches Finish stores Result and seals every ledger, whether it comes from a timeout, a full
 * clear, a non-finite clock or a direct call. After that, IsActive is false and later Finish calls
 * return the same Result. Snapshot sums the ledgers' contributions and can be read at any time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace Crow.Guild
{
    public sealed class GuildBossPreviewRun
    {
        public string RunId => runId;
        public GuildBossPreviewResult Result { get; private set; }
        public bool IsActive => Result == null;
        public const int DurationSeconds = 120;
        private readonly GuildBossHpLedger[] bosses;
        private readonly string runId; private readonly int stage; private readonly string generation; private double startedAt, elapsed;
        public GuildBossPreviewRun(string runId, int stage, string generation, GuildBossHpLedger[] bosses, double now)
        {
            // The run needs exactly three distinct ledger instances. Cloning the array means later
            // writes to the caller's array cannot swap bosses out of this run.
            if (string.IsNullOrEmpty(runId) || stage < 1 || stage > 30 || bosses == null || bosses.Length != 3 || Array.Exists(bosses, b => b == null) || ReferenceEquals(bosses[0], bosses[1]) || ReferenceEquals(bosses[0], bosses[2]) || ReferenceEquals(bosses[1], bosses[2]) || double.IsNaN(now) || double.IsInfinity(now)) throw new ArgumentException("Invalid preview run.");
            this.runId = runId; this.stage = stage; this.generation = generation; this.bosses = (GuildBossHpLedger[])bosses.Clone(); startedAt = now;
        }
        public bool CanAcceptHit(double now) { Tick(now); return IsActive; }
        public void Tick(double now)
        {
            if (!IsActive) return;
            // A non-finite clock ends the run as aborted at the last elapsed time recorded,
            // instead of using the bad value.
            if (double.IsNaN(now) || double.IsInfinity(now)) { Finish(GuildBossPreviewEndReason.Aborted, startedAt + elapsed); return; }
            // Elapsed only grows. A clock that moves backwards leaves it unchanged, and a time
            // before startedAt counts as zero.
            elapsed = Math.Max(elapsed, Math.Max(0, now - startedAt));
            // Example: startedAt 10 and now 131 give elapsed 121, which is at least 120, so the
            // run times out. Finish then caps the reported duration at 120.
            if (elapsed >= DurationSeconds) Finish(GuildBossPreviewEndReason.TimedOut, now);
        }
        public void ObserveBossDeath(double now) { if (IsActive && Array.TrueForAll(bosses, b => !b.IsAlive)) Finish(GuildBossPreviewEndReason.Cleared, now); }
        public GuildBossPreviewResult Finish(GuildBossPreviewEndReason reason, double now)
        {
            if (Result != null) return Result;
            if (!double.IsNaN(now) && !double.IsInfinity(now)) elapsed = Math.Max(elapsed, Math.Max(0, now - startedAt));
            // Sealing before the snapshot stops any later hit from changing the contributions
            // stored in Result.
            foreach (var boss in bosses) boss.Seal();
            var snapshot = Snapshot();
            Result = new GuildBossPreviewResult(runId, stage, generation, reason, snapshot.ContributionUnits, new List<string>(snapshot.BossContributions).ToArray(), Math.Min(DurationSeconds, elapsed));
            return Result;
        }
        public GuildBossPreviewProgress Snapshot()
        {
            BigInteger total = BigInteger.Zero; int defeated = 0; var per = new string[3];
            for (int i = 0; i < 3; i++) { total += bosses[i].Contribution; per[i] = bosses[i].Contribution.ToString(CultureInfo.InvariantCulture); if (!bosses[i].IsAlive) defeated++; }
            // The remaining time never goes negative. For example, elapsed 121 reports 0 seconds
            // left and 120 elapsed.
            return new GuildBossPreviewProgress(runId, stage, Math.Min(DurationSeconds, elapsed), Math.Max(0, DurationSeconds - elapsed), total.ToString(CultureInfo.InvariantCulture), defeated, per, Result != null);
        }
    }
}
