/*
 * Holds the ranking screen's load state using the same epoch protocol as the rewards state. Begin
 * returns a new epoch. Complete and Fail return false and change nothing when the epoch is stale
 * or the uid differs. Invalidate switches to Error and bumps the epoch without touching Uid, so
 * late results for the previous request are dropped.
 */
namespace Crow.Arena
{
    public sealed class ArenaServerRankingState
    {
        public ArenaServerRankingStatus Status { get; private set; }
        public string Message { get; private set; } = ArenaText.Get("Ranking/Loading");
        public ArenaServerRankingSnapshot Snapshot { get; private set; }
        public string Uid { get; private set; }
        public long Epoch { get; private set; }

        public long Begin(string uid)
        {
            Epoch++;
            Uid = uid;
            Snapshot = null;
            Status = ArenaServerRankingStatus.Loading;
            Message = ArenaText.Get("Ranking/Loading");
            return Epoch;
        }

        public bool Complete(long epoch, string uid, ArenaServerRankingSnapshot snapshot)
        {
            // The snapshot must also have been parsed for this uid, or it is refused.
            if (epoch != Epoch || uid != Uid || snapshot == null
                || snapshot.RequestedUid != uid) return false;
            Snapshot = snapshot;
            Status = ArenaServerRankingStatus.Ready;
            Message = "";
            return true;
        }

        public bool Fail(long epoch, string uid, string message)
        {
            if (epoch != Epoch || uid != Uid) return false;
            Snapshot = null;
            Status = ArenaServerRankingStatus.Error;
            Message = message;
            return true;
        }

        public void Invalidate(string message)
        {
            Epoch++;
            Snapshot = null;
            Status = ArenaServerRankingStatus.Error;
            Message = message;
        }
    }
}
