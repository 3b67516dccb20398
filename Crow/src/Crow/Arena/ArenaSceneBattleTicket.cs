/*
 * Guards one Arena battle start for a selected candidate. The constructor records the session, the
 * uid and the selected candidate's replay, then validates that replay. TryStart calls
 * Session.Start at most once, and TryFinish calls FinishReplay only after a successful start; both
 * first check that the uid and the session identity still match. Any mismatch marks the ticket
 * Invalidated, and nothing here clears that flag, so an invalidated ticket can no longer start or
 * finish.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Crow.Arena
{
    public sealed class ArenaSceneBattleTicket
    {
        private readonly string uid;
        private readonly int selected;
        public ArenaDevSession Session { get; }
        public ArenaReplayData Replay { get; }
        public bool Started { get; private set; }
        public bool Finished { get; private set; }
        public bool Invalidated { get; private set; }

        public ArenaSceneBattleTicket(ArenaDevSession session, string uid)
        {
            // Remaining may be zero only when an account battle is already prepared.
            if (session == null
                || session.Screen != ArenaDevScreen.Candidates
                || session.Selected < 0
                || (session.Remaining <= 0 && !session.AccountBattlePrepared)
                || !ArenaGuidePolicy.IsUnlocked(session.GuideIndex)
                || string.IsNullOrWhiteSpace(uid))
                throw new ArgumentException(
                    "A selected Dev candidate and authenticated identity are required.");
            Session = session;
            this.uid = uid;
            selected = session.Selected;
            Replay = session.Candidates.candidates[selected].replay;
            if (session.IsServerAccount)
                session.ValidateAccountReplay(Replay);
            else
                ArenaReplayValidation.Validate(Replay);
        }

        public bool MatchesIdentity(bool devReady, string currentUid)
        {
            return !Invalidated && devReady
                && string.Equals(uid, currentUid, StringComparison.Ordinal)
                && Session.AccountIdentityCurrent;
        }

        public bool TryStart(bool devReady, string currentUid)
        {
            if (!MatchesIdentity(devReady, currentUid))
            {
                Invalidate();
                return false;
            }
            if (Started || Finished) return false;
            // ReferenceEquals requires the very same replay object, so a reloaded candidate list
            // invalidates the ticket even if its contents are equal.
            if (Session.Screen != ArenaDevScreen.Candidates
                || Session.Selected != selected
                || !ReferenceEquals(
                    Replay,
                    Session.Candidates.candidates[selected].replay))
            {
                Invalidate();
                return false;
            }
            Started = Session.Start();
            if (!Started)
                Invalidate();
            return Started;
        }

        public bool TryFinish(bool devReady, string currentUid)
        {
            if (!MatchesIdentity(devReady, currentUid))
            {
                Invalidate();
                return false;
            }
            // Finishing before starting, or finishing a second time, returns false without
            // invalidating the ticket.
            if (!Started || Finished) return false;
            Session.FinishReplay();
            Finished = true;
            return true;
        }

        public void Invalidate()
        {
            Invalidated = true;
        }
    }
}
