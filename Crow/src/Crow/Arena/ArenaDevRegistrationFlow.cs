/*
 * Drives a single Arena ranking registration: read the ranking, succeed at once if it already
 * holds the player's own entry, otherwise record the season window, call register, then read again
 * to confirm. phase runs -1 not started, 0 first read, 1 registering, 2 confirming read, 3
 * finished. Each callback first checks its expected phase and the identity, so late or repeated
 * callbacks are dropped. Since success and Fail both set phase to 3 and Fail returns once it is
 * there, at most one of success or failure is invoked.
 */
using System;

namespace Crow.Arena
{
    /// <summary>Owner-only orchestration; testable without live Firebase.</summary>
    public sealed class ArenaDevRegistrationFlow
    {
        readonly string uid;
        readonly int accountGeneration;
        readonly Func<bool> isCurrent;
        readonly Action<Action<ArenaServerRankingSnapshot>, Action<string>> read;
        readonly Action<Action<ArenaPlayerRegistrationReceipt>, Action<string>> register;
        readonly Action<ArenaServerRankingSnapshot> success;
        readonly Action<string> failure;
        /// <summary>
        /// Season window from the first read; the receipt and the confirming read must match it
        /// exactly.
        /// </summary>
        string seasonId; long startsAt, endsAt; int phase = -1;
        public ArenaDevRegistrationFlow(string uid, int accountGeneration,
            Func<bool> isCurrent, Action<Action<ArenaServerRankingSnapshot>, Action<string>> read,
            Action<Action<ArenaPlayerRegistrationReceipt>, Action<string>> register,
            Action<ArenaServerRankingSnapshot> success, Action<string> failure)
        { this.uid = uid; this.accountGeneration = accountGeneration; this.isCurrent = isCurrent;
            this.read = read; this.register = register; this.success = success; this.failure = failure; }
        public void Start()
        {
            // One development spend-intent can start at most one registration.
            if (phase != -1) return; phase = 0;
            if (!CheckIdentity()) return;
            RequestRead(0);
        }
        bool CheckIdentity()
        {
            if (phase == 3) return false;
            // A blank uid, a negative generation or isCurrent returning false all fail with
            // IdentityChanged.
            if (!string.IsNullOrWhiteSpace(uid) && accountGeneration >= 0 && isCurrent()) return true;
            Fail(ArenaText.Get("Registration/IdentityChanged"));
            return false;
        }
        void RequestRead(int expectedPhase)
        {
            // The error callback fails only while the flow is still in the phase this read was
            // started for.
            try { read(snapshot => OnRead(snapshot, expectedPhase),
                message => { if (phase == expectedPhase) Fail(message); }); }
            catch (Exception) { Fail(ArenaText.Get("Error/RankingRead")); }
        }
        void OnRead(ArenaServerRankingSnapshot snapshot, int expectedPhase)
        {
            if (phase != expectedPhase || !CheckIdentity()) return;
            if (snapshot == null || snapshot.RequestedUid != uid ||
                snapshot.RequestedAccountGeneration != accountGeneration)
            { Fail(ArenaText.Get("Registration/ResponseAccount")); return; }
            if (phase == 2) {
                // Example: if the first read saw season S from 100 to 200, the confirming read
                // must show S, 100, 200 and an own entry, or the flow fails with Changed.
                if (snapshot.SeasonId != seasonId || snapshot.StartsAt != startsAt ||
                    snapshot.EndsAt != endsAt || snapshot.OwnEntry == null)
                { Fail(ArenaText.Get("Registration/Changed")); return; }
                phase = 3; success?.Invoke(snapshot); return;
            }
            if (snapshot.OwnEntry != null) { phase = 3; success?.Invoke(snapshot); return; }
            seasonId = snapshot.SeasonId; startsAt = snapshot.StartsAt; endsAt = snapshot.EndsAt;
            phase = 1;
            // If calling register throws, the flow ends with StartFailed.
            try { register(OnRegistered, message => { if (phase == 1) Fail(message); }); }
            catch (Exception) { Fail(ArenaText.Get("Registration/StartFailed")); }
        }
        void OnRegistered(ArenaPlayerRegistrationReceipt receipt)
        {
            if (phase != 1 || !CheckIdentity()) return;
            if (receipt == null || receipt.Uid != uid || receipt.SeasonId != seasonId ||
                receipt.StartsAt != startsAt || receipt.EndsAt != endsAt)
            { Fail(ArenaText.Get("Registration/Changed")); return; }
            phase = 2; RequestRead(2);
        }
        void Fail(string message)
        { if (phase == 3) return; phase = 3; failure?.Invoke(string.IsNullOrWhiteSpace(message) ? ArenaText.Get("Registration/Unknown") : message); }
    }
}
