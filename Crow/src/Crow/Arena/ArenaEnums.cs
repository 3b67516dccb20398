/*
 * Holds the arena feature's status and result enumerations; each uses explicit values starting at
 * zero, so a default-initialized field reads as its first member.
 */
namespace Crow.Arena {
    public enum ArenaCombatSourceError {
        None = 0,
        NotReady = 1,
        WrongThread = 2,
        IdentityChanged = 3,
        ChartChanged = 4,
        InvalidIdentity = 5,
        InvalidFormation = 6,
        RepairRequired = 7,
        NonfiniteValue = 8,
        SizeLimit = 9,
    }
    /// <summary>
    /// Screens of the arena dev interface; values are fixed explicitly, so reordering members
    /// leaves stored or serialized numbers unchanged.
    /// </summary>
    public enum ArenaDevScreen {
        Main = 0,
        Ranking = 1,
        Rewards = 2,
        Shop = 3,
        Candidates = 4,
        Battle = 5,
        Result = 6,
        Error = 7,
        History = 8,
        HitLog = 9,
    }
    /// <summary>
    /// Initializing is zero, so an unset status never reads as Ready.
    /// </summary>
    public enum ArenaEnvironmentStatus {
        Initializing = 0,
        Unavailable = 1,
        BuildDisabled = 2,
        IdentityMismatch = 3,
        Ready = 4,
    }
    public enum ArenaSeasonPhase {
        Unknown = 0,
        Scheduled = 1,
        InProgress = 2,
        Ended = 3,
    }
    public enum ArenaSeasonRewardPhase {
        Live = 0,
        Frozen = 1,
        Settling = 2,
    }
    /// <summary>
    /// Same three-state shape as the server ranking status below.
    /// </summary>
    public enum ArenaSeasonRewardsStatus {
        Loading = 0,
        Ready = 1,
        Error = 2,
    }
    public enum ArenaServerRankingStatus {
        Loading = 0,
        Ready = 1,
        Error = 2,
    }
    public enum ArenaShopResult {
        Ok = 0,
        AlreadyApplied = 1,
        UnknownSku = 2,
        InvalidQuantity = 3,
        DungeonLocked = 4,
        SoldOut = 5,
        InsufficientCoins = 6,
    }
}
