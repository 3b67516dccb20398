/*
 * Enumerates guild boss battle presentation states, from active through submission to confirmed or
 * rejected, and the reasons a preview ends.
 */
namespace Crow.Guild
{
    public enum GuildBossBattlePresentationStatus
    {
        Active,
        ResultNotSaved,
        SubmissionPending,
        SubmissionUnconfirmed,
        RecoveryRequired,
        Confirmed,
        Rejected
    }

    public enum GuildBossPreviewEndReason
    {
        Cleared,
        TimedOut,
        Defeated,
        Aborted,
        AccountChanged
    }
}
