/*
 * Runs the arena session against a server account: every call goes through RequestAccount, which
 * allows one request at a time and tags it with a request epoch and a navigation snapshot. It
 * drops the reply if the account identity changed, and turns exceptions thrown while applying a
 * reply into an error message. A battle start is written to the pending store before it is sent.
 * If the reply is lost, the stored command is recovered through getArenaDevBattle or retried with
 * the same offer and candidate. AcceptAccountBattle checks that the reply matches the command,
 * then either clears the command or turns it into a prepared result. The result is marked
 * acknowledged in the store before it is shown, so a later reply for the same command
 * (completedPresentation) is not shown again. Reset tickets keep their own per-season command id
 * in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using static Chart;
using UnityEngine;

namespace Crow.Arena
{
    public sealed partial class ArenaDevSession
    {
        /// <summary>
        /// Null means local mock mode; IsServerAccount and nearly every account path test this
        /// field.
        /// </summary>
        private IArenaAccountBattleService accountService;
        /// <summary>
        /// May be null, so every use goes through ?. and pending commands are then kept only in
        /// memory.
        /// </summary>
        private IArenaAccountPendingStore pendingStore;
        /// <summary>
        /// Captured once in CreateAccount together with accountGeneration; AccountIdentityCurrent
        /// asks the service whether this pair is still current.
        /// </summary>
        private string accountUid;
        /// <summary>
        /// Id of a started battle whose outcome is not yet known locally; while it is set, new
        /// starts, selection and reset tickets are blocked and calls are routed into recovery.
        /// </summary>
        private string pendingCommand;
        private string pendingSeason;
        /// <summary>
        /// Command whose result has been accepted for presentation; a later FINALIZED reply for the
        /// same command is only acknowledged in the store, not shown again.
        /// </summary>
        private string completedPresentation;
        private string pendingOffer;
        private string pendingCandidate;
        private string pendingDefenderUid;
        /// <summary>
        /// Set when the server definitively refused the start; a later NOT_FOUND then clears the
        /// pending command instead of retrying it.
        /// </summary>
        private bool pendingRejected;
        /// <summary>
        /// Once set, RequestAccountBattle refuses new starts; nothing in this class sets it back to
        /// false.
        /// </summary>
        private bool pendingStorageFailed;
        /// <summary>
        /// Snapshot of the pending record taken when a result was accepted;
        /// AcknowledgeAccountResult marks it acknowledged and saves it.
        /// </summary>
        private ArenaAccountPendingCommand presentedCommand;
        private int accountGeneration;
        /// <summary>
        /// Incremented by each RequestAccount call; a completion that carries an older epoch is
        /// ignored.
        /// </summary>
        private long accountEpoch;
        /// <summary>
        /// Bumped by Go and SuspendAccountView; a request whose snapshot no longer matches restores
        /// the navigated screen and reports done(false).
        /// </summary>
        private long accountNavigationEpoch;
        /// <summary>
        /// True between accepting a finalized result and acknowledging it for presentation.
        /// </summary>
        private bool preparedAccountReplay;
        private bool accountPracticeMode;
        private string accountResultDefenderUid;
        /// <summary>
        /// Written by AcceptAccountBattle and read by RecoverAccountBattle's completion to tell
        /// NOT_FOUND apart from other outcomes.
        /// </summary>
        private bool lastRecoveryNotFound;
        /// <summary>
        /// Match counter value at the last rating change; used by RankingSnapshot, with
        /// completedMatches as the counter.
        /// </summary>
        private long ratingReachedAt;
        private long completedMatches;
        public const string RankingUid = "arena-dev-self";
        /// <summary>
        /// Season and command of the battle whose coin credit is awaited; economy events for any
        /// other battle are ignored.
        /// </summary>
        private string economyBattleSeason;
        private string economyBattleCommand;
        public bool IsServerAccount => accountService != null;
        public int ResetsToday { get; private set; }
        public int ResetDailyCap { get; private set; }
        public bool ArenaPresetSaving { get; set; }
        /// <summary>
        /// Requires the attempts to be used up and a positive balance under the daily cap.
        /// ResetTicketBalance starts at -1, so this stays false until the server reports a balance.
        /// </summary>
        public bool CanUseResetTicket => IsServerAccount && !IsPracticeMode && AccountReady && !AccountBusy && pendingCommand == null
                                         && Remaining <= 0 && ResetTicketBalance > 0 && ResetsToday < ResetDailyCap;
        /// <summary>
        /// Same gate as CanUseResetTicket, except the balance must be exactly 0 and the cash shop
        /// row must be available; with the initial -1 balance it is false.
        /// </summary>
        public bool CanBuyResetTicket => IsServerAccount && !IsPracticeMode && AccountReady && !AccountBusy && pendingCommand == null
                                         && Remaining <= 0 && ResetTicketBalance == 0 && ResetsToday < ResetDailyCap
                                         && ResetTicketShopInfo() != null;

        /// <summary>
        /// Returns the reset ticket's cash shop row (shop id 3310) when it is unlocked and
        /// available for purchase; otherwise null.
        /// </summary>
        public static Chart.ShopInfo ResetTicketShopInfo()
        {
            // Returns null when either singleton is not created yet.
            if (!Singleton<DataManager>.HasInstance || !Singleton<IAPManager>.HasInstance)
                return null;

            var row = Singleton<DataManager>.Instance.GetShopInfo(3310);
            if (!IAPManager.IsArenaResetTicketCashProduct(row)
                || !row.IsUnlock()
                || !Singleton<IAPManager>.Instance.IsShopProductAvailable(row))
                return null;

            return row;
        }

        /// <summary>
        /// Call after a reset ticket was purchased. Reloads the account state first, then
        /// spends the ticket when it is usable.
        /// </summary>
        public void ApplyPurchasedResetTicket(Action<bool, string> done = null)
        {
            // Reloads first so CanUseResetTicket sees the server's balance after the purchase. If
            // the ticket is still not usable, the successful load result is reported as is.
            LoadAccount((ok, message) =>
            {
                if (!ok)
                {
                    done?.Invoke(false, message);
                    return;
                }

                if (CanUseResetTicket)
                {
                    UseResetTicket(done);
                    return;
                }

                done?.Invoke(true, message);
            });
        }

        public bool IsClientCombat => accountService is IArenaClientBattleService;
        /// <summary>
        /// Practice mode only counts while the account identity is still current; ApplyPracticeMode
        /// only ever sets the flag to true.
        /// </summary>
        public bool IsPracticeMode => IsServerAccount && AccountIdentityCurrent && accountPracticeMode;
        public string PracticeNotice => ArenaText.Get("Account/Practice");
        public event Action AccountChanged;
        public bool AccountBusy { get; private set; }
        public bool AccountCandidatesLoading { get; private set; }
        public bool AccountReady { get; private set; }
        public bool AccountBattlePrepared => IsServerAccount && preparedAccountReplay;
        public bool AccountHasRecovery => IsServerAccount && (pendingCommand != null || preparedAccountReplay);
        public bool AccountRecoveryRetryRequired { get; private set; }
        internal long AccountNavigationVersion => accountNavigationEpoch;
        internal void SuspendAccountView()
        {
            // Makes any in-flight request report done(false) and keep the current screen when it
            // completes.
            if (IsServerAccount) accountNavigationEpoch++;
        }
        public bool AccountIdentityCurrent => !IsServerAccount || accountService.IsCurrent(accountUid, accountGeneration);
        public string AccountMessage { get; private set; }
        public string AccountSeason { get; private set; }
        public string AccountOfferId { get; private set; }
        public int AccountResultRating { get; private set; }
        public string AccountResultSeason { get; private set; }
        /// <summary>
        /// Hidden once the identity changes, so a previous account's defender is not exposed.
        /// </summary>
        public string AccountDefenderUid => IsServerAccount && AccountIdentityCurrent
            ? accountResultDefenderUid
            : null;
        public ArenaPublicAppearanceSnapshot AccountDefenderAppearance { get; private set; }

        public static ArenaDevSession CreateAccount(IArenaAccountBattleService service,
            IArenaAccountPendingStore store = null)
        {
            // The service must already be current for its own uid and generation; otherwise
            // creation fails.
            if (service == null || !service.IsCurrent(service.Uid, service.Generation))
                throw new ArgumentException("Dev account required.");

            // Starts with an empty candidate set; real candidates only come from
            // getArenaDevCandidates.
            var session = new ArenaDevSession(new ArenaDevCandidateSet { schemaVersion = 1, candidates = new ArenaDevCandidate[0] });
            session.accountService = service;
            session.accountUid = service.Uid;
            session.accountGeneration = service.Generation;
            // A default PlayerPrefs-backed store is created only for the two Firebase service
            // types; any other service without an explicit store gets no persistence.
            session.pendingStore = store ?? (service is ArenaFirebaseAccountBattleService ||
                service is ArenaFirebaseClientBattleService
                    ? (IArenaAccountPendingStore)new ArenaAccountPlayerPrefsPendingStore()
                    : null);
            // Placeholder values until ApplyAccount installs the server state.
            session.Rating = 1000; session.Remaining = 0; session.Refreshes = 0;
            session.Screen = ArenaDevScreen.Ranking;
            session.AccountMessage = ArenaText.Get("Account/Loading");
            try
            {
                var pending = session.pendingStore?.Read(session.accountUid);
                // An acknowledged record only remembers its command, so a repeated result is not
                // shown. An unacknowledged one restores all pending fields so LoadAccount recovers
                // it.
                if (pending != null && pending.Acknowledged)
                    session.completedPresentation = pending.CommandId;
                else if (pending != null) session.RestorePending(pending);
            }
            catch (Exception)
            {
                // A failed read blocks new battle starts for this session through
                // pendingStorageFailed.
                session.pendingStorageFailed = true;
                session.AccountMessage = ArenaText.Get("Account/StorageReadFailed");
            }
            if (service is ArenaFirebaseAccountBattleService || service is ArenaFirebaseClientBattleService)
            {
                var bound = session;
                // The gate lambda reads the session's state at call time, so the shop is disabled
                // whenever CanUseAccountEconomy becomes false (identity change, practice mode, not
                // ready).
                session.AttachEconomy(new ArenaShopLocalController(
                    () => bound.CanUseAccountEconomy,
                    () => Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData"),
                    () => Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData"),
                    () => ExtensionMethods.ToDate(Singleton<ACManager>.Instance.dateTimeUtc),
                    skuId => ArenaShopLocal.TryGetOffer(skuId, out var offer) && (!offer.IsDungeonKey
                        || offer.LockSubCategory.HasValue && Singleton<DataManager>.Instance.IsUnlockContents(
                        ContentsCategory.Dungeon, offer.LockSubCategory.Value)),
                    () =>
                    {
                        // Coin and shop tables are queued together and then committed with one
                        // table transaction.
                        Singleton<FirebaseUserDataManager>.Instance.EnqueueTogether(
                            Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData"),
                            Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData"));
                        Singleton<BackendManager>.Instance.TransactionTable(false);
                    },
                    (eventName, fields) =>
                    {
                        // Converts the key/value fields one to one into log parameters in the same
                        // order.
                        var parameters = new FirebaseManager.LogParam[fields.Count];
                        for (var i = 0; i < fields.Count; i++) parameters[i] =
                            new FirebaseManager.LogParam(fields[i].Key, fields[i].Value);
                        Singleton<FirebaseManager>.Instance.LogEvent(eventName, parameters);
                    }));
            }
            return session;
        }

        public void LoadAccount(Action<bool, string> done = null)
        {
            // The first callback runs inside RequestAccount's completion; if it throws, the
            // request fails with the mismatch message.
            RequestAccount("getArenaDevState", new Dictionary<string, object>(), "state", response =>
            {
                ApplyAccount(response);
                // ApplyAccount has already cleared AccountReady and set the pre-season message.
                if (response.SeasonNotStarted) return;
                // Adopts the server's pending command only when none is known locally. Such a
                // command has no offer or candidate, so a NOT_FOUND recovery ends in
                // AcceptanceUnknown rather than a retry.
                if (pendingCommand == null && !preparedAccountReplay)
                {
                    pendingCommand = response.PendingCommandId;
                    pendingSeason = response.PendingSeasonId;
                    pendingOffer = pendingCandidate = pendingDefenderUid = null;
                    if (pendingCommand != null) PersistPending();
                }
                // Drops any selection while a command is pending; Select also refuses while
                // recovery exists.
                if (pendingCommand != null) Selected = -1;
                AccountMessage = pendingCommand == null ? ArenaText.Get("Account/Ready") : ArenaText.Get("Account/RecoveryAvailable");
            }, (ok, message) =>
            {
                if (!ok)
                {
                    // On failure the retry flag is raised only when there is something to recover.
                    AccountRecoveryRetryRequired = AccountHasRecovery;
                    if (AccountRecoveryRetryRequired) AccountChanged?.Invoke();
                    done?.Invoke(false, message);
                    return;
                }
                // RequestAccount clears AccountBusy before calling done, so these follow-up
                // requests can start from inside this callback.
                if (AccountBattlePrepared)
                {
                    CompleteRecoveredAccountResult(done);
                    return;
                }
                if (pendingCommand != null) RecoverAccountBattle(done, resultOnly: true);
                else
                {
                    AccountRecoveryRetryRequired = false;
                    done?.Invoke(true, message);
                }
            });
        }

        public void FetchAccountCandidates(Action<bool, string> done = null)
        {
            // Checks run in priority order: no account, busy or changed identity, a prepared
            // result, a pending command, and only then attempts and screen.
            if (!IsServerAccount) { done?.Invoke(false, ArenaText.Get("Account/NotAccount")); return; }
            if (AccountBusy || !AccountIdentityCurrent)
            { done?.Invoke(false, ArenaText.Get("Account/BusyOrChanged")); return; }
            if (AccountBattlePrepared)
            {
                CompleteRecoveredAccountResult(done);
                return;
            }
            if (pendingCommand != null)
            {
                RecoverAccountBattle(done, resultOnly: true);
                return;
            }
            if (!AccountReady || Remaining <= 0 || Screen == ArenaDevScreen.Battle)
            {
                done?.Invoke(false, ArenaText.Get("Account/CheckAttempts"));
                return;
            }
            // Cleared before the request so stale opponents are not shown while the list loads.
            AccountOfferId = null;
            Selected = -1;
            AccountOpponents = new ArenaAccountOpponent[0];
            Candidates = new ArenaDevCandidateSet { schemaVersion = 1, candidates = new ArenaDevCandidate[0] };
            Screen = ArenaDevScreen.Candidates;
            RequestAccount("getArenaDevCandidates", new Dictionary<string, object>(), "candidates", response =>
            {
                ApplyAccount(response);
                // A fresh candidate list replaces any prepared result flag.
                preparedAccountReplay = false;
                AccountOfferId = response.OfferId;
                AccountOpponents = response.Opponents;
                // Candidates are built index by index from the opponents, so Selected addresses
                // both arrays.
                Candidates = new ArenaDevCandidateSet { schemaVersion = 1,
                    candidates = Array.ConvertAll(AccountOpponents, row => new ArenaDevCandidate { id = row.CandidateId,
                        name = row.Nickname, power = row.Power, rank = row.Rank }) };
                Selected = -1;
                Screen = ArenaDevScreen.Candidates;
                AccountMessage = Candidates.candidates.Length == 0 ? ArenaText.Get("Account/NoOpponents") : ArenaText.Get("Account/SelectOpponent");
                // Warming runs only when opponents exist and the service implements the
                // preparation interface.
                if (Candidates.candidates.Length > 0)
                    (accountService as IArenaClientBattlePreparation)?.WarmBattleCharts();
            }, done);
        }

        public void RequestAccountBattle(Action<bool, string> done)
        {
            if (AccountBusy) { done?.Invoke(false, ArenaText.Get("Account/RequestBusy")); return; }
            if (AccountBattlePrepared) { done?.Invoke(true, AccountMessage); return; }
            // An unresolved command is recovered instead of starting another battle.
            if (pendingCommand != null) { RecoverAccountBattle(done); return; }
            if (pendingStorageFailed || !AccountReady || Screen != ArenaDevScreen.Candidates || Selected < 0
                || Selected >= Candidates.candidates.Length || Remaining <= 0)
            { done?.Invoke(false, ArenaText.Get("Account/CheckSelected")); return; }
            // A 32-hex GUID, prefixed "client-" for client combat; ValidateAccountReplay and
            // UseResetTicket pass ids to ArenaClientBattleTicket.IsClientCommand.
            pendingCommand = (IsClientCombat
                ? "client-"
                : "") + Guid.NewGuid().ToString("N");
            pendingSeason = AccountSeason; pendingOffer = AccountOfferId;
            pendingCandidate = Candidates.candidates[Selected].id;
            // The defender uid is kept only when the selection also indexes the opponents array.
            pendingDefenderUid = Selected < AccountOpponents.Length ? AccountOpponents[Selected].Uid : null;
            pendingRejected = false;
            // The record is stored before the request is sent; if storing fails, the start is
            // abandoned and no request is made.
            try { PersistPending(); }
            catch (Exception)
            {
                pendingCommand = pendingSeason = pendingOffer = pendingCandidate = pendingDefenderUid = null;
                pendingStorageFailed = true;
                done?.Invoke(false, ArenaText.Get("Account/StorageWriteFailed"));
                return;
            }
            // Snapshots compared in the completion to see whether the same start, screen and
            // navigation state are still in place.
            var command = pendingCommand;
            var startNavigation = accountNavigationEpoch;
            RequestAccount("startArenaDevBattle", new Dictionary<string, object>
            {
                ["commandId"] = command, ["offerId"] = AccountOfferId, ["candidateId"] = Candidates.candidates[Selected].id
            }, "battle", response => AcceptAccountBattle(response, command), (ok, message) =>
            {
                // Still pending after the reply (PENDING, NOT_FOUND or an error) means the outcome
                // is unknown, so the battle is queried. FINALIZED or CANCELLED has already cleared
                // pendingCommand.
                if (pendingCommand == command && AccountIdentityCurrent
                    && Screen == ArenaDevScreen.Candidates && startNavigation == accountNavigationEpoch)
                    RecoverAccountBattle(done);
                else done?.Invoke(ok, message);
            });
        }

        /// <param name="resultOnly">True only to gate result presentation after main LoadAccount found a pending command.</param>
        private void RecoverAccountBattle(Action<bool, string> done, bool resultOnly = false)
        {
            var command = pendingCommand;
            AccountRecoveryRetryRequired = false;
            // With resultOnly and a prepared result, control goes straight to the Result screen.
            // Otherwise success is reported only if no recovery remains outstanding.
            Action<bool, string> finish = (ok, message) =>
            {
                if (ok && resultOnly && AccountBattlePrepared) CompleteRecoveredAccountResult(done);
                else
                {
                    AccountRecoveryRetryRequired = AccountHasRecovery && !AccountBattlePrepared;
                    if (AccountRecoveryRetryRequired) AccountChanged?.Invoke();
                    done?.Invoke(ok && !AccountRecoveryRetryRequired, message);
                }
            };
            RequestAccount("getArenaDevBattle", new Dictionary<string, object>
            { ["seasonId"] = pendingSeason, ["commandId"] = command },
                "battle", response => AcceptAccountBattle(response, command), (ok, message) =>
            {
                // NOT_FOUND for the same command means the server has no record of the start.
                if (ok && pendingCommand == command && lastRecoveryNotFound)
                {
                    lastRecoveryNotFound = false;
                    // A definitively rejected start is cleared. A resultOnly caller is just
                    // notified; otherwise a fresh candidate list is fetched.
                    if (pendingRejected)
                    {
                        try { ClearPending(); }
                        catch (Exception) { AccountMessage = ArenaText.Get("Account/StorageWriteFailed"); finish(false, AccountMessage); return; }
                        AccountMessage = ArenaText.Get("Account/NotApplied");
                        if (resultOnly) { AccountChanged?.Invoke(); finish(true, AccountMessage); }
                        else FetchAccountCandidates(finish);
                        return;
                    }
                    // An unresolved start is only retried with the same offer and candidate;
                    // another selection is never sent for it.
                    if (pendingOffer != null && pendingCandidate != null) RetrySameStart(finish);
                    else
                    {
                        // Without the original offer and candidate, the start cannot be retried,
                        // so the user is told acceptance is unknown.
                        AccountMessage = ArenaText.Get("Account/AcceptanceUnknown");
                        AccountChanged?.Invoke();
                        finish(false, AccountMessage);
                    }
                    return;
                }
                // Every other outcome, including PENDING, is passed through finish, which decides
                // about retrying.
                finish(ok, message);
            });
        }

        /// <summary>Idempotent retry for lost acceptance responses. Never selects another candidate/offer.</summary>
        private void RetrySameStart(Action<bool, string> done)
        {
            // Sends the stored offer and candidate rather than the current AccountOfferId or
            // selection.
            var command = pendingCommand;
            RequestAccount("startArenaDevBattle", new Dictionary<string, object>
            { ["commandId"] = command, ["offerId"] = pendingOffer, ["candidateId"] = pendingCandidate },
                "battle", response => AcceptAccountBattle(response, command), done);
        }

        private ArenaAccountPendingCommand PendingRecord()
        {
            // Acknowledged is left at its default; only AcceptAccountBattle and
            // AcknowledgeAccountResult set it.
            return new ArenaAccountPendingCommand { SeasonId = pendingSeason, CommandId = pendingCommand, OfferId = pendingOffer,
                CandidateId = pendingCandidate, DefenderUid = pendingDefenderUid, Rejected = pendingRejected };
        }
        private void RestorePending(ArenaAccountPendingCommand record)
        {
            pendingSeason = record.SeasonId; pendingCommand = record.CommandId; pendingOffer = record.OfferId;
            pendingCandidate = record.CandidateId; pendingDefenderUid = record.DefenderUid;
            pendingRejected = record.Rejected;
        }
        /// <summary>
        /// Save exceptions propagate; callers wrap this call in try/catch.
        /// </summary>
        private void PersistPending() { pendingStore?.Save(accountUid, PendingRecord()); }
        private void ClearPending()
        {
            // The store is cleared first; if Clear throws, the in-memory pending fields stay set.
            pendingStore?.Clear(accountUid);
            pendingCommand = pendingSeason = pendingOffer = pendingCandidate = pendingDefenderUid = null;
            pendingRejected = false;
            AccountRecoveryRetryRequired = false;
        }

        private void AcceptAccountBattle(ArenaAccountBattleResponse response, string command)
        {
            // Any throw here is turned by RequestAccount into the ResponseMismatch error.
            if (response.CommandId != command || response.SeasonId != pendingSeason)
                throw new ArgumentException("Battle binding mismatch.");
            ApplyPracticeMode(response);
            // NOT_FOUND returns before any state change besides practice mode and the message.
            lastRecoveryNotFound = response.Status == "NOT_FOUND";
            if (lastRecoveryNotFound) { AccountMessage = ArenaText.Get("Account/NotFound"); return; }
            if (response.Status != "FINALIZED" && response.Status != "CANCELLED" && response.Status != "PENDING")
                throw new ArgumentException("Unexpected battle status.");
            if (response.Status == "FINALIZED" && pendingDefenderUid != null && response.DefenderUid != pendingDefenderUid)
                throw new ArgumentException("Defender binding mismatch.");
            // The replay is validated before any account or result state is touched.
            if (response.Status == "FINALIZED") ValidateAccountReplay(response.Replay, command);

            // Results from an older season must not overwrite the current season's account state.
            var acceptHistorical = AccountSeason != null
                && string.CompareOrdinal(response.SeasonId, AccountSeason) < 0;
            // Skipping ApplyAccount for an older season also avoids its Stale season throw. For
            // example, reply "S1" against current "S2" compares below zero and is skipped.
            if (!acceptHistorical) ApplyAccount(response);

            if (response.Status == "CANCELLED")
            {
                // The server cancelled the command, so the pending record is removed and the
                // selection reset.
                ClearPending(); AccountMessage = ArenaText.Get("Account/Cancelled"); Selected = -1; return;
            }
            // pendingCommand stays set, so recovery can ask again later.
            if (response.Status == "PENDING") { AccountMessage = ArenaText.Get("Account/Pending"); return; }
            // Already shown before a restart: the record is stored as acknowledged and nothing is
            // shown again.
            if (completedPresentation == command)
            {
                var record = PendingRecord();
                record.Acknowledged = true;
                pendingStore?.Save(accountUid, record);
                pendingCommand = pendingSeason = null; return;
            }
            accountResultDefenderUid = response.DefenderUid;
            LastReplay = response.Replay;
            RatingBefore = response.RatingBefore;
            AccountResultRating = response.RatingAfter;
            AccountResultSeason = response.SeasonId;
            // Records which battle's coins are awaited before asking the economy controller to
            // credit them.
            ReconcileEconomyBattle(response.SeasonId, command, response.CoinsAwarded);
            // Mission counters only advance for non-practice battles on the current identity.
            if (!accountPracticeMode && AccountIdentityCurrent) CountArenaBattleMissions(response.Replay);
            // The appearance is kept only when it belongs to the reported defender.
            AccountDefenderAppearance = response.DefenderAppearance != null && response.DefenderAppearance.Uid == response.DefenderUid
                ? response.DefenderAppearance : null;
            // With no usable selection (for example after a restart), a single candidate is built
            // from the replay's defender actor. It uses the command id as its id and power "0".
            if (Selected < 0 || Selected >= Candidates.candidates.Length)
            {
                var opponent = ArenaReplayValidation.Actor(response.Replay.actors, "defender");
                Candidates = new ArenaDevCandidateSet { schemaVersion = 1,
                    candidates = new[] { new ArenaDevCandidate { id = command, name = opponent.name, power = "0", rank = 0, replay = response.Replay } } };
                AccountOpponents = new ArenaAccountOpponent[0];
                Selected = 0;
            }
            else Candidates.candidates[Selected].replay = response.Replay;
            // Taken before the pending fields are cleared below, since PendingRecord reads them.
            presentedCommand = PendingRecord();
            completedPresentation = command;
            pendingCommand = pendingSeason = pendingOffer = pendingCandidate = pendingDefenderUid = null;
            // From here, Start or CompleteRecoveredAccountResult must acknowledge the result
            // before it is shown.
            preparedAccountReplay = true;
            Screen = ArenaDevScreen.Candidates;
            AccountRecoveryRetryRequired = false;
            AccountMessage = ArenaText.Get("Account/ResultReady");
        }

        private void ApplyAccount(ArenaAccountBattleResponse response)
        {
            ApplyPracticeMode(response);
            if (response.SeasonNotStarted)
            {
                // Before the season starts, only the clock is published; account values keep their
                // previous contents.
                ArenaSeasonClock.Publish(response.ServerNow, response.SeasonStartsAt,
                    response.SeasonEndsAt, response.NextSeasonStartsAt);
                AccountReady = false;
                AccountMessage = ArenaText.Get("Season/BeforeStartSoon");
                return;
            }
            if (AccountSeason != null && response.SeasonId != AccountSeason)
            {
                // Season ids are compared ordinally; an older season throws, a newer one resets
                // the offer and revision.
                if (string.CompareOrdinal(response.SeasonId, AccountSeason) < 0)
                    throw new ArgumentException("Stale season.");
                AccountOfferId = null;
                accountRevision = -1;
                // Selection and results are only wiped when no prepared result or battle/result
                // screen still needs them.
                if (!preparedAccountReplay && Screen != ArenaDevScreen.Battle
                    && Screen != ArenaDevScreen.Result)
                {
                    Selected = -1; LastReplay = null; AccountDefenderAppearance = null;
                    accountResultDefenderUid = null;
                    Candidates = new ArenaDevCandidateSet { schemaVersion = 1, candidates = new ArenaDevCandidate[0] };
                }
            }
            // Equal revisions are accepted. With a stored revision of 7, a reply of 6 throws and a
            // reply of 7 applies.
            if (response.Account.Revision < accountRevision) throw new ArgumentException("Stale account revision.");
            AccountSeason = response.SeasonId; accountRevision = response.Account.Revision;
            ArenaSeasonClock.Publish(response.ServerNow, response.SeasonStartsAt,
                response.SeasonEndsAt, response.NextSeasonStartsAt);
            Rating = response.Account.Rating; SeasonWins = response.Account.Wins; Coins = response.Account.Coins;
            Remaining = response.Account.Remaining; DailyLimit = response.Account.DailyLimit;
            // Without a balance in the reply, the previous ticket values are kept (the balance
            // starts at -1).
            if (response.ResetTicketBalance.HasValue)
            {
                ResetTicketBalance = response.ResetTicketBalance.Value;
                ResetsToday = response.ResetsToday;
                ResetDailyCap = response.ResetDailyCap;
            }
            AccountReady = true;
        }

        /// <summary>
        /// One stored reset command per account uid.
        /// </summary>
        private string ResetCommandKey => "Crow.ArenaResetCommand." + accountUid;

        /// <summary>
        /// Spends one reset ticket through the server. The command id is kept per season so a
        /// retried request reuses it; it is dropped once the server answers or refuses it.
        /// </summary>
        public void UseResetTicket(Action<bool, string> done = null)
        {
            if (!CanUseResetTicket)
            { done?.Invoke(false, ArenaText.Get("ResetTicket/Unavailable")); return; }
            // Stored as "season|command". The id is reused only if the season prefix is non-empty
            // and matches; for example "S3|client-x" under season S3 gives "client-x".
            var stored = UnityEngine.PlayerPrefs.GetString(ResetCommandKey, "");
            var split = stored.IndexOf('|');
            var command = split > 0 && stored.Substring(0, split) == AccountSeason
                ? stored.Substring(split + 1) : null;
            if (!ArenaClientBattleTicket.IsClientCommand(command))
            {
                // The new id is saved before sending, so a retry after a lost reply sends the same
                // id.
                command = "client-" + Guid.NewGuid().ToString("N");
                UnityEngine.PlayerPrefs.SetString(ResetCommandKey, AccountSeason + "|" + command);
                UnityEngine.PlayerPrefs.Save();
            }
            RequestAccount("useArenaResetTicket", new Dictionary<string, object> { ["commandId"] = command },
                "reset", response =>
                {
                    // A reply for another command throws and keeps the stored id.
                    if (response.CommandId != command) throw new ArgumentException("Reset command mismatch.");
                    ApplyAccount(response);
                    // Any matching reply, applied or rejected, ends this command.
                    UnityEngine.PlayerPrefs.DeleteKey(ResetCommandKey);
                    UnityEngine.PlayerPrefs.Save();
                    AccountMessage = response.ResetStatus == "APPLIED"
                        ? ArenaText.Get("ResetTicket/Applied") : ArenaText.Get("ResetTicket/Rejected");
                }, (ok, message) =>
                {
                    // These refusals are final, so the id is dropped; other errors keep it for a
                    // retry with the same id. They are recognised by comparing localized message
                    // text.
                    if (!ok && (message == ArenaText.Get("Api/Conflict")
                        || message == ArenaText.Get("ResetTicket/Empty")
                        || message == ArenaText.Get("ResetTicket/NotExhausted")
                        || message == ArenaText.Get("ResetTicket/Cap")))
                    {
                        UnityEngine.PlayerPrefs.DeleteKey(ResetCommandKey);
                        UnityEngine.PlayerPrefs.Save();
                    }
                    done?.Invoke(ok, message);
                });
        }

        private void ApplyPracticeMode(ArenaAccountBattleResponse response)
        {
            // Practice mode is only ever switched on here, never off; entering it clears the
            // reward state.
            if (!response.PracticeMode) return;
            accountPracticeMode = true;
            LastCoins = 0;
            EconomyRewardConfirmed = false;
            EconomyRewardFailed = false;
        }

        private void RequestAccount(string endpoint, Dictionary<string, object> payload, string operation,
            Action<ArenaAccountBattleResponse> apply, Action<bool, string> done)
        {
            // One request at a time, and only for the current identity.
            if (!IsServerAccount || AccountBusy || !AccountIdentityCurrent)
            { done?.Invoke(false, ArenaText.Get("Account/BusyOrChanged")); return; }
            AccountBusy = true;
            AccountCandidatesLoading = operation == "candidates";
            AccountMessage = AccountCandidatesLoading ? ArenaText.Get("Candidates/Loading")
                : ArenaText.Get(IsClientCombat && operation == "battle" ? "Account/ClientWaiting" : "Account/Waiting");
            // The epoch is incremented before the call, so only the latest request's completion is
            // processed.
            var epoch = ++accountEpoch;
            var navigation = accountNavigationEpoch;
            // Guards against the service reporting completion twice.
            var finished = false;
            AccountChanged?.Invoke();
            Action<ArenaAccountBattleResponse, string> finish = (response, error) =>
            {
                if (finished || epoch != accountEpoch) return;
                // Busy is cleared before apply and done, so done may start the next request.
                finished = true; AccountBusy = false; AccountCandidatesLoading = false;
                // In this branch the caller's done callback is not invoked.
                if (!AccountIdentityCurrent)
                {
                    // The account changed while the request was running; the response is dropped.
                    AccountReady = false;
                    AccountMessage = ArenaText.Get("Account/Changed");
                    AccountChanged?.Invoke();
                    return;
                }
                // apply may change Screen; if the user navigated meanwhile, their screen is
                // restored and done reports false.
                var navigated = navigation != accountNavigationEpoch;
                var currentScreen = Screen;
                // Exceptions from apply become the ResponseMismatch error.
                if (error == null) try { apply(response); } catch (Exception) { error = ArenaText.Get("Account/ResponseMismatch"); }
                if (navigated) Screen = currentScreen;
                if (error != null)
                {
                    // Only a definitive rejection of a start marks the pending start as rejected.
                    if (endpoint == "startArenaDevBattle" && error.StartsWith("ARENA_DEFINITIVE:", StringComparison.Ordinal))
                    {
                        pendingRejected = true;
                        try { PersistPending(); }
                        catch (Exception) { pendingStorageFailed = true; }
                    }
                    // Definitive errors show a generic rejection text; other errors are shown as
                    // delivered.
                    AccountMessage = error.StartsWith("ARENA_DEFINITIVE:", StringComparison.Ordinal)
                        ? ArenaText.Get("Account/Rejected") : error;
                }
                AccountChanged?.Invoke();
                done?.Invoke(error == null && !navigated, AccountMessage);
            };
            try
            {
                // A synchronous throw from the service goes through the same finish path.
                accountService.Request(endpoint, payload, operation, response => finish(response, null),
                    error => finish(null, error));
            }
            catch (Exception) { finish(null, ArenaText.Get("Account/RequestFailed")); }
        }

        private bool StartAccountPresentation()
        {
            if (!AccountBattlePrepared || !AccountIdentityCurrent || Screen != ArenaDevScreen.Candidates
                || LastReplay == null)
                return false;
            // Replays are checked again against the stored command before being shown.
            ValidateAccountReplay(LastReplay, completedPresentation);
            // If acknowledgement cannot be stored, the result is not shown and stays prepared for
            // a retry.
            if (!AcknowledgeAccountResult()) return false;
            preparedAccountReplay = false;
            Screen = ArenaDevScreen.Battle;
            return true;
        }

        private static void CountArenaBattleMissions(ArenaReplayData replay)
        {
            if (!Singleton<DataManager>.HasInstance || replay?.result == null) return;
            var outcome = replay.result.outcome;
            // Wins and losses update the battle count and their own counter together; any other
            // outcome only counts the battle.
            if (outcome == "win" || outcome == "loss")
                Singleton<DataManager>.Instance.UpdateMissionCountPair(
                    MissionType.Arena_Battle_Count, 1, 0, true,
                    outcome == "win" ? MissionType.Arena_Win_Count : MissionType.Arena_Loss_Count, 1, 0, true);
            else Singleton<DataManager>.Instance.UpdateMissionCount(
                MissionType.Arena_Battle_Count, 1, 0, true);
        }

        private bool AcknowledgeAccountResult()
        {
            try
            {
                // Without a snapshot there is nothing to store, and acknowledgement succeeds.
                if (presentedCommand != null)
                {
                    presentedCommand.Acknowledged = true;
                    pendingStore?.Save(accountUid, presentedCommand);
                }
                AccountRecoveryRetryRequired = false;
                return true;
            }
            catch (Exception)
            {
                // A failed save keeps the result prepared and asks for a retry.
                AccountRecoveryRetryRequired = true;
                AccountMessage = ArenaText.Get("Account/StorageWriteFailed");
                AccountChanged?.Invoke();
                return false;
            }
        }

        private void CompleteRecoveredAccountResult(Action<bool, string> done)
        {
            // Recovery skips the Battle screen and goes to Result once acknowledged.
            if (!AccountBattlePrepared || !AccountIdentityCurrent || LastReplay == null)
            {
                done?.Invoke(false, AccountMessage);
                return;
            }
            if (!AcknowledgeAccountResult())
            {
                done?.Invoke(false, AccountMessage);
                return;
            }
            preparedAccountReplay = false;
            Screen = ArenaDevScreen.Result;
            AccountMessage = ArenaText.Get("Account/Recovered");
            AccountChanged?.Invoke();
            done?.Invoke(true, AccountMessage);
        }
        internal void ValidateAccountReplay(ArenaReplayData replay, string command = null)
        {
            // Client validation is used only for a client-combat service and a client command id;
            // the command defaults to completedPresentation.
            if (IsClientCombat && ArenaClientBattleTicket.IsClientCommand(
                command ?? completedPresentation)) ArenaReplayValidation.ValidateClient(replay);
            else ArenaReplayValidation.ValidateAccount(replay);
        }
    }
}
