/*
 * Tracks one season-rewards load at a time with an epoch counter. Begin bumps Epoch, records the
 * uid, clears the snapshot and returns the epoch that the caller must later pass to Complete or
 * Fail. A result carrying an older epoch or a different uid is refused with false and changes
 * nothing. Invalidate also bumps Epoch, so any request still in flight is discarded when it
 * returns.
 */
namespace Crow.Arena
{
    public sealed class ArenaSeasonRewardsState
    {
        public ArenaSeasonRewardsStatus Status { get; private set; }
        public string Message { get; private set; } = ArenaText.Get("Rewards/Loading");
        public ArenaSeasonRewardsSnapshot Snapshot { get; private set; }
        public string Uid { get; private set; }
        public long Epoch { get; private set; }
        public long Begin(string uid) { Epoch++; Uid = uid; Snapshot = null; Status = ArenaSeasonRewardsStatus.Loading; Message = ArenaText.Get("Rewards/Loading"); return Epoch; }
        public bool Complete(long epoch, string uid, ArenaSeasonRewardsSnapshot snapshot)
        { if (epoch != Epoch || uid != Uid || snapshot == null || snapshot.RequestedUid != uid) return false; Snapshot = snapshot; Status = ArenaSeasonRewardsStatus.Ready; Message = ""; return true; }
        public bool Fail(long epoch, string uid, string message)
        { if (epoch != Epoch || uid != Uid) return false; Snapshot = null; Status = ArenaSeasonRewardsStatus.Error; Message = message; return true; }
        /// <summary>
        /// Uid is kept, but a Complete or Fail call for the old epoch will now fail the epoch
        /// check.
        /// </summary>
        public void Invalidate(string message) { Epoch++; Snapshot = null; Status = ArenaSeasonRewardsStatus.Error; Message = message; }
    }
}
