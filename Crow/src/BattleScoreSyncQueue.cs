/// <summary>
/// Combines score updates so that at most one send is in progress at a time. Request keeps the
/// latest valid score and schedules it one second after the last change, but no later than two
/// seconds after the first unsent change. TryBegin hands out that score with a new ticket once it
/// is due and nothing is in flight. Complete clears the in-flight state only for the current
/// ticket.
/// </summary>
public sealed class BattleScoreSyncQueue
{
    private const double QuietSeconds = 1;
    private const double MaximumDeferralSeconds = 2;

    private bool pending;
    private bool inFlight;
    private double latestScore;
    private double firstPendingAt;
    private double readyAt;
    private long nextTicket;
    private long activeTicket;

    public bool HasWork
    {
        get { return pending || inFlight; }
    }

    public void Request(double score, double now)
    {
        if (double.IsNaN(score) ||
            double.IsInfinity(score) ||
            score < 0)
        {
            return;
        }

        if (pending && latestScore == score) return;

        if (!pending) firstPendingAt = now;

        latestScore = score;
        // For example, requests at 10, 10.5 and 11.5 give readyAt min(12.5, 12) = 12.
        readyAt = System.Math.Min(
            now + QuietSeconds,
            firstPendingAt + MaximumDeferralSeconds);
        pending = true;
    }

    public bool TryBegin(
        double now,
        out double score,
        out long ticket)
    {
        score = 0;
        ticket = 0;

        if (!pending || inFlight || now < readyAt)
        {
            return false;
        }

        pending = false;
        inFlight = true;
        score = latestScore;
        activeTicket = ++nextTicket;
        ticket = activeTicket;
        return true;
    }

    public void Complete(long ticket)
    {
        if (inFlight && ticket == activeTicket)
        {
            inFlight = false;
        }
    }

    public void Reset()
    {
        pending = false;
        inFlight = false;
        // Bumping the ticket makes Complete ignore replies to sends begun before the reset.
        activeTicket = ++nextTicket;
    }
}
