/*
 * Routes Arena client requests either to the host's legacy path or to a local implementation that
 * keeps the arena economy in the host's local data and answers with JSON envelopes parsed into
 * client responses. Send picks the route. State and Candidates first make sure a validated
 * getArenaHome payload is installed: LoadHome shares one in-flight call among all waiters, and
 * Install persists seed, season, day, drain and frame changes in a critical save before the home
 * is used. The cached home, its load time, the synthetic-frame flag, the spent-slate flag and the
 * active battle id are shared by every action and decide whether a request can be answered from
 * memory. Start reserves an attempt and stores a pending battle, Submit finalizes it with the
 * replay, and Recover settles a leftover pending battle through ResolveCrash. PumpOutbox publishes
 * the durable outbox one entry at a time after installs, submits and recoveries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>The local Arena action boundary. It owns both request surfaces and
    /// persistence ordering.</summary>
    public sealed class ArenaLocalTransport
    {
        /// <summary>
        /// Error codes arrive as failure strings prefixed with ARENA_CODE: and are compared through
        /// IsCode. Before migration all three make LoadHome fall back to legacy. HomeMissing also
        /// makes later State and Warm calls skip local discovery.
        /// </summary>
        public const string HomeClosed = "LOCAL_ARENA_CLOSED",
                            LegacyPending = "LEGACY_BATTLE_PENDING",
                            HomeMissing = "LOCAL_ARENA_NOT_DEPLOYED";
        public const double FreshSeconds = 30;                        // the contract's home freshness bound
        private readonly IArenaLocalHost host;
        /// <summary>
        /// Records a finished battle's history. Submit calls it only after the result is saved and
        /// ignores any exception it throws, so a failed capture cannot undo or repeat the result.
        /// </summary>
        private readonly Action<string, string, long, ArenaReplayData, ArenaLocalReceipt, string> captureHistory;
        /// <summary>
        /// Callbacks of one LoadHome caller. Exactly one of them runs when the shared load settles:
        /// Ready after a successful install, Failure for an invalid, uninstallable or refused home,
        /// and Fallback when an unmigrated account is sent back to legacy.
        /// </summary>
        private sealed class Waiter
        {
            public Action Ready;
            public Action<string> Failure;
            public Action Fallback;
        }
        /// <summary>
        /// Callers waiting on the load currently in flight; Settle empties it.
        /// </summary>
        private readonly List<Waiter> waiters = new List<Waiter>();
        /// <summary>
        /// Last installed getArenaHome payload, or a synthetic frame built by TryAnswerFromCache.
        /// Null makes the next State or Candidates call load, and Start and Reset refuse while it
        /// is null.
        /// </summary>
        private JObject home;
        /// <summary>
        /// slateConsumed stops a slate being offered again after Start spends it, until the next
        /// install. publishing keeps PumpOutbox to one request. homeLoading marks a getArenaHome
        /// call in flight. homeMissing remembers a not-deployed answer. homeIsFrame marks home as
        /// synthetic so it never counts as fresh.
        /// </summary>
        private bool slateConsumed, publishing, homeLoading, homeMissing, homeIsFrame;
        /// <summary>
        /// Clock time of the last real install. Negative infinity makes host.Clock() - homeAt
        /// infinite, so every freshness check fails until a home is installed.
        /// </summary>
        private double homeAt = double.NegativeInfinity;
        /// <summary>
        /// Battle reserved in this session, set by Start and cleared by Submit. While it is set,
        /// Warm does not load, Install does not treat the pending battle as a leftover, and Recover
        /// will not settle it.
        /// </summary>
        private string activeBattleId;
        /// <summary>Fired when a revalidating home proved a material change.</summary>
        public event Action Refreshed;
        /// <summary>True while a client battle is reserved but not yet finalized.</summary>
        public bool HasActiveBattle => activeBattleId != null;
        /// <summary>
        /// Set by an install or a cached answer, and also when a migrated account fails to load a
        /// home while none is cached. Cleared by a legacy fallback. While it is false, an
        /// unmigrated account reaches the local code only through the state endpoint.
        /// </summary>
        public bool IsLocal { get; private set; }

        /// <summary>
        /// Uses the history capture that ArenaLocalHistoryRuntime builds for this host.
        /// </summary>
        public ArenaLocalTransport(IArenaLocalHost host) : this(host, ArenaLocalHistoryRuntime.CreateCapture(host)) { }

        public ArenaLocalTransport(IArenaLocalHost host,
            Action<string, string, long, ArenaReplayData, ArenaLocalReceipt, string> captureHistory)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            // A null capture falls back to the same default that the one-argument constructor
            // uses.
            this.captureHistory = captureHistory ?? ArenaLocalHistoryRuntime.CreateCapture(host);
        }

        /// <summary>
        /// Entry point for every Arena request. Without local data on the host, everything goes to
        /// host.Legacy. An unmigrated account that is not yet local reaches the local actions only
        /// through getArenaClientState. Unknown endpoints always go to legacy.
        /// </summary>
        public void Send(string endpoint, Dictionary<string, object> payload, string operation,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            if (host.Local == null)
            {
                host.Legacy(endpoint, payload, operation, success, failure);
                return;
            }
            // Before migration, only the read-only seed discovery below keeps access
            // to the old economy. No local battle or economy action can start early.
            if (!IsLocal && !ArenaLocalEconomy.IsMigrated(Data) && endpoint != "getArenaClientState")
            {
                host.Legacy(endpoint, payload, operation, success, failure);
                return;
            }
            switch (endpoint)
            {
                case "getArenaClientState": State(payload, success, failure); break;
                case "getArenaClientCandidates": Candidates(payload, success, failure); break;
                case "startArenaClientBattle": Start(payload, success, failure); break;
                case "submitArenaClientBattle": Submit(payload, success, failure); break;
                case "getArenaClientBattle": Recover(payload, success, failure); break;
                case "useArenaResetTicket": Reset(payload, success, failure); break;
                default: host.Legacy(endpoint, payload, operation, success, failure); break;
            }
        }
        /// <summary>
        /// Exact match against the ARENA_CODE: prefix plus the code. For example,
        /// IsCode("ARENA_CODE:POOL_CLOSED", "POOL_CLOSED") is true, while another casing or any
        /// trailing text is not.
        /// </summary>
        private static bool IsCode(string failure, string code) => failure == "ARENA_CODE:" + code;

        private User.ArenaLocalData Data => host.Local;
        /// <summary>
        /// Read from the installed home's rules, which a synthetic frame copies from the persisted
        /// frame. With no home the limit is 3.
        /// </summary>
        private int DailyLimit => home != null ? (int)home["rules"]["dailyLimit"] : 3;
        /// <summary>
        /// Prefers the host's UTC date and falls back to the home's rules.utcDate. It is null when
        /// both are missing, which Start rejects.
        /// </summary>
        private string Today =>
            host.UtcDate() ?? (home != null ? (string)home["rules"]["utcDate"] : null);

        /// <summary>
        /// Queues the caller and, unless a load is already running, asks for getArenaHome with the
        /// supported ticket versions. A valid reply is installed before waiters hear Ready, and an
        /// install that cannot save reports Api/Unknown.
        /// </summary>
        private void LoadHome(Action ready, Action<string> failure, Action fallBackToLegacy)
        {
            waiters.Add(new Waiter { Ready = ready, Failure = failure, Fallback = fallBackToLegacy });
            if (homeLoading) return;             // coalesce: one load serves every waiter
            homeLoading = true;
            host.Call("getArenaHome", new Dictionary<string, object>
            {
                ["localArenaClient"] = true,
                ["clientRules"] = new List<object>(ArenaClientBattleTicket.SupportedVersions)
            }, h =>
            {
                // A validation failure answers every waiter without touching home, IsLocal or the
                // persisted data.
                try { ValidateHome(h); }
                catch (Exception) { Settle(w => w.Failure(ArenaText.Get("Api/InvalidResponse"))); return; }
                Install(h, installed =>
                {
                    if (installed) Settle(w => w.Ready()); else Settle(w => w.Failure(ArenaText.Get("Api/Unknown")));
                });
            }, error =>
            {
                // Read when the error arrives, so a migration completed by an earlier install
                // counts.
                bool migrated = ArenaLocalEconomy.IsMigrated(Data);
                // Before migration the listed markers release the old value; after
                // migration they are surfaced as failures instead.
                if (!migrated && (IsCode(error, HomeClosed) || IsCode(error, HomeMissing) ||
                                  IsCode(error, LegacyPending) || IsCode(error, "MIGRATION_PENDING") ||
                                  IsCode(error, "SERVICE_DISABLED") || IsCode(error, "SEASON_CLOSED") ||
                                  IsCode(error, "POOL_CLOSED")))
                {
                    IsLocal = false;
                    home = null;
                    homeMissing = IsCode(error, HomeMissing);
                    Settle(w => w.Fallback());
                }
                else
                {
                    // A migrated account stays on the local path even when no home can be loaded.
                    // Any home installed earlier is kept as it was.
                    if (migrated && home == null) IsLocal = true;
                    Settle(w => w.Failure(DisplayError(error)));
                }
            });
        }
        /// <summary>
        /// Clears homeLoading and the queue before delivering. A callback that calls LoadHome again
        /// therefore starts a fresh load with its own waiter instead of being swept into this
        /// delivery.
        /// </summary>
        private void Settle(Action<Waiter> deliver)
        {
            homeLoading = false;
            var all = waiters.ToArray();
            waiters.Clear();
            foreach (var w in all) deliver(w);
        }

        /// <summary>Fire-and-forget warm: one discovery when no usable home is cached,
        /// so the first Arena open needs no seed wait.</summary>
        public void Warm()
        {
            // Skipped without local data, during a load, while a battle is reserved, or after a
            // not-deployed answer.
            if (host.Local == null || homeLoading || activeBattleId != null || homeMissing) return;
            // An unmigrated account with unresolved legacy state must finish on the legacy path
            // first.
            if (!ArenaLocalEconomy.IsMigrated(Data) && host.HasUnresolvedLegacy()) return;
            // A real home younger than FreshSeconds is enough; a synthetic frame always triggers
            // the load.
            if (home != null && !homeIsFrame && host.Clock() - homeAt < FreshSeconds) return;
            // The empty callbacks ignore the outcome. The load acts only through the home, flags
            // and persisted data it updates.
            LoadHome(() => { }, _ => { }, () => { });
        }

        /// <summary>
        /// Turns a failure string into display text. Plain messages pass through and null becomes
        /// Api/Unknown. ARENA_CODE: codes map to fixed texts, with unlisted codes such as
        /// HOME_REQUIRED shown as Api/Unknown.
        /// </summary>
        private static string DisplayError(string error)
        {
            if (error == null || !error.StartsWith("ARENA_CODE:", StringComparison.Ordinal))
                return error ?? ArenaText.Get("Api/Unknown");
            switch (error.Substring("ARENA_CODE:".Length))
            {
                case "POOL_CLOSED": case "NO_OPPONENTS": return ArenaText.Get("Api/NoOpponents");
                case "SEASON_CLOSED": return ArenaText.Get("Api/SeasonClosed");
                case "CLIENT_UPDATE_REQUIRED": return ArenaText.Get("Api/UpdateRequired");
                case "SERVICE_DISABLED": return ArenaText.Get("Api/Disabled");
                default: return ArenaText.Get("Api/Unknown");
            }
        }

        private static void ValidateHome(JObject h)
        {
            // Installing a malformed payload would let a field-less season read as a
            // closed season and permanently bar a migrated account's local fallback.
            if ((int?)h["schemaVersion"] != 1 || (string)h["mode"] != "local-arena" ||
                (string)h["projectId"] != ArenaEnvironment.ProjectId || (string)h["status"] != "OK" ||
                h["season"] == null || h["rules"] == null || h["migration"]?["seed"] == null)
                throw new ArgumentException("Invalid Arena home.");
            // A slate that is present and not null may offer at most three candidates, so four
            // reject the whole home. A slate without a candidates array throws as well, which
            // LoadHome reports as an invalid response.
            if (h["slate"] != null && h["slate"].Type != JTokenType.Null &&
                ((JArray)h["slate"]["candidates"]).Count > 3) throw new ArgumentException("Invalid Arena slate.");
        }

        // ------------------------------------------------------------ install

        private void Install(JObject h, Action<bool> done)
        {
            // The host date wins over rules.utcDate, as in Today, but this reads the new payload
            // rather than the cached home.
            string today = host.UtcDate() ?? (string)h["rules"]["utcDate"];
            var data = Data;
            var migration = (JObject)h["migration"];
            var season = (JObject)h["season"];
            var standing = h["standing"] as JObject;
            // -1 marks a home without a tickets object; the save then skips ApplyDrain.
            double drained = h["tickets"] != null && h["tickets"].Type == JTokenType.Object
                ? (double)h["tickets"]["drainedTotal"] : -1;
            // The persisted frame string is compared below. Any change to the migration id, the
            // season or the four copied rules forces a save.
            string frame = FrameJson(h);
            // The persisted migration id differs from the home's.
            bool mi = data.MigrationId != (string)migration["migrationId"];
            // A pending battle exists that this transport has not reserved; the save settles it
            // through ResolveCrash.
            bool cr = ArenaLocalEconomy.HasPending(data) && activeBattleId == null;
            // A save is needed when the migration, a leftover battle, the season, the day, the
            // ticket drain or the frame changed. It is also needed when the outbox is empty and
            // the published standing revision differs from the home's. Otherwise the home is
            // installed without a save.
            bool needsDurable =
                mi || cr || data.SeasonId != (string)season["seasonId"] ||
                data.AttemptDay != today || drained > data.TicketsApplied || data.SeasonFrame != frame ||
                (ArenaLocalEconomy.OutboxEntries(data).Count == 0 && standing != null &&
                 (double)standing["revision"] != data.PublishedRevision);
            // Installs the home in memory only after any needed save succeeded. It resets
            // freshness and the spent slate, reports success, then pushes the outbox.
            Action finish = () =>
            {
                home = h;
                homeIsFrame = false;
                homeAt = host.Clock();
                slateConsumed = false;
                IsLocal = true;
                done(true);
                PumpOutbox();
            };
            if (!needsDurable) { finish(); return; }
            // Inside the save the seed is applied first, then a leftover battle is settled, then
            // season, day, ticket drain and frame are updated. A failed save reports false and
            // leaves home and IsLocal untouched.
            host.CriticalSave(() =>
            {
                ArenaLocalEconomy.ApplySeed(data, migration, season, standing);
                if (cr) ResolveCrash();
                ArenaLocalEconomy.SyncSeason(data, season, standing);
                ArenaLocalEconomy.RollDay(data, today);
                if (drained >= 0) ArenaLocalEconomy.ApplyDrain(data, drained);
                data.SeasonFrame = frame;
            }, saved => { if (saved) finish(); else done(false); });
        }

        /// <summary>
        /// Settles the stored pending battle through ApplyCrashLoss under its own utcDate, then
        /// credits the receipt's coins under that date and command id. Both callers check that a
        /// pending battle exists and run this inside a critical save.
        /// </summary>
        private void ResolveCrash()
        {
            var pending = ArenaLocalEconomy.PendingBattle(Data);
            string dateKey = (string)pending["utcDate"];
            var receipt = ArenaLocalEconomy.ApplyCrashLoss(Data, dateKey);
            host.Credit(dateKey, (string)pending["commandId"], receipt.Coins);
        }

        // --------------------------------------------------------------- actions

        private void State(Dictionary<string, object> payload, Action<ArenaAccountBattleResponse> success,
            Action<string> failure)
        {
            // Pre-state forbidden: nothing may show or settle migrated rewards
            // (including a planted legacy pending, whose stale Start/Submit would
            // otherwise finalize without the seed).
            if (!ArenaLocalEconomy.IsMigrated(Data) && (homeMissing || host.HasUnresolvedLegacy()))
            {
                IsLocal = false;
                home = null;
                host.Legacy("getArenaClientState", payload, "state", success, failure);
                return;
            }
            // Loads and answers from the installed home. An unmigrated fallback asks the legacy
            // state endpoint instead.
            Action revalidate = () => LoadHome(() => Respond(StateJson(), "state", success, failure),
                    failure, () => host.Legacy("getArenaClientState", payload, "state", success, failure));
            // When TryAnswerFromCache answers, or takes over answering through a day-roll save, it
            // returns true and revalidate is not called here.
            bool instant = TryAnswerFromCache(success, failure, revalidate);
            if (!instant) revalidate();
        }

        /// <summary>Valid until revalidation proves otherwise: the season frame, the
        /// day and the rating key. Any change makes the flow revalidate before a cost.</summary>
        private static string FrameJson(JObject h) => new JObject
        {
            ["migrationId"] = (string)h["migration"]["migrationId"],
            ["season"] = (JObject)h["season"].DeepClone(),
            ["rules"] = new JObject { ["dailyLimit"] = h["rules"]["dailyLimit"],
                ["resetDailyCap"] = h["rules"]["resetDailyCap"],
                ["requiredMatches"] = h["rules"]["requiredMatches"],
                ["requiredUtcDays"] = h["rules"]["requiredUtcDays"] }
        }.ToString(Formatting.None);

        /// <summary>
        /// Compact summary of the season, day, attempts, resets, tickets, rating, record, pending
        /// flag, phase and entryOpen. TryAnswerFromCache compares it before and after a background
        /// reload to decide whether to raise Refreshed.
        /// </summary>
        private string Fingerprint() =>
            string.Join("|", Data.SeasonId, Data.AttemptDay, Data.AttemptsUsed, Data.ResetsToday,
                Data.Tickets, Data.Rating, Data.Wins, Data.Matches,
                ArenaLocalEconomy.HasPending(Data),
                home == null ? "" : (string)home["season"]["phase"] + home["entryOpen"]);

        /// <summary>Instant re-entry answer, bounded by <see cref="FreshSeconds"/>,
        /// matching season and day, and no unresolved battle. The synthesized frame
        /// is memory-only and marked so a later genuine home always replaces it.</summary>
        private bool TryAnswerFromCache(Action<ArenaAccountBattleResponse> success,
            Action<string> failure, Action blocking)
        {
            var data = Data;
            // Only a migrated account with no pending battle and no running load can be answered
            // from cache.
            if (!ArenaLocalEconomy.IsMigrated(data) || ArenaLocalEconomy.HasPending(data) || homeLoading) return false;
            string today = host.UtcDate();
            long now = host.NowMs();
            // Both the host date and a positive clock are needed; otherwise the caller loads.
            if (today == null || now <= 0) return false;
            // Fast path: a real, local, fresh home for the stored season and day is answered
            // directly, with no reload.
            if (home != null && !homeIsFrame && IsLocal && host.Clock() - homeAt < FreshSeconds &&
                (string)home["season"]["seasonId"] == data.SeasonId && data.AttemptDay == today)
            {
                Respond(StateJson(), "state", success, failure);
                return true;
            }
            JObject frame;
            // A missing or unparsable persisted frame means no cached answer.
            try { frame = string.IsNullOrEmpty(data.SeasonFrame) ? null : JObject.Parse(data.SeasonFrame); }
            catch (Exception) { return false; }
            // The frame must belong to the current migration.
            if (frame == null || (string)frame["migrationId"] != data.MigrationId) return false;
            var cachedSeason = frame["season"] as JObject;
            // The cached season must match the stored season, be OPEN, and contain now in
            // [startsAt, ratedClosesAt). For example, startsAt 1000 and ratedClosesAt 5000 accept
            // now 1000 through 4999 and refuse 5000.
            if (cachedSeason == null || (string)cachedSeason["seasonId"] != data.SeasonId ||
                (string)cachedSeason["phase"] != "OPEN" || now < (long)cachedSeason["startsAt"] ||
                now >= (long)cachedSeason["ratedClosesAt"]) return false;
            var rules = (JObject)frame["rules"].DeepClone();
            rules["utcDate"] = today;
            // The synthetic home has no slate, own or standing. Candidates therefore reloads
            // before offering, and Start refuses with OFFER_CHANGED while this frame is installed.
            var synthetic = new JObject
            {
                ["serverNow"] = now,
                ["season"] = ((JToken)cachedSeason).DeepClone(),
                ["rules"] = rules,
                ["entryOpen"] = true
            };
            // Installs the frame and answers, then starts a background load whose callbacks ignore
            // failures. Refreshed fires only when a successful install changes the fingerprint.
            Action answer = () =>
            {
                home = synthetic;
                homeIsFrame = true;            // NEVER persisted: the honest home always replaces it
                IsLocal = true;
                Respond(StateJson(), "state", success, failure);
                // Real revalidation behind the answer; only a material change surfaces.
                string beforeRefresh = Fingerprint();
                // A load started meanwhile, for example from the success callback, already
                // refreshes the home, so no second waiter is queued.
                if (homeLoading) return;
                LoadHome(() => { if (Fingerprint() != beforeRefresh) Refreshed?.Invoke(); },
                    _ => { }, () => { });
            };
            // On the same day the answer is given at once. A new day is first rolled in a critical
            // save, and if that save fails the blocking revalidation answers instead.
            if (data.AttemptDay == today) { answer(); return true; }
            host.CriticalSave(() => ArenaLocalEconomy.RollDay(data, today), saved =>
            {
                if (saved) answer(); else blocking();
            });
            // Returns true on the save path too, because the save callback answers either way.
            return true;
        }

        /// <summary>
        /// Reads home directly, so it needs an installed or synthetic home. The account block and
        /// the reset-ticket counts come from the local data.
        /// </summary>
        private JObject StateJson()
        {
            var d = Data;
            var season = (JObject)home["season"];
            // During a SCHEDULED season the account is sent as null.
            bool scheduled = (string)season["phase"] == "SCHEDULED";
            var frame = Frame(season);
            // serverNow, nextStartsAt and the lifecycle/window facts ride every reply.
            frame["serverNow"] = (long)home["serverNow"];
            frame["nextStartsAt"] = season["nextStartsAt"] ?? JValue.CreateNull();
            frame["startsAt"] = (long)season["startsAt"];
            frame["endsAt"] = (long)season["endsAt"];
            frame["outcomeSource"] = "client-reported-dev-unverified";
            frame["account"] = scheduled ? (JToken)JValue.CreateNull() : Account();
            var pending = ArenaLocalEconomy.PendingBattle(d);
            frame["pendingCommand"] = pending == null ? (JToken)JValue.CreateNull() : new JObject
            {
                ["seasonId"] = (string)pending["seasonId"],
                ["commandId"] = (string)pending["commandId"]
            };
            frame["latestCommand"] = JValue.CreateNull();
            // The cap in the reply is fixed at 1 here, not read from the home's resetDailyCap.
            frame["resetTickets"] = new JObject
            {
                ["balance"] = (int)d.Tickets,
                ["resetsToday"] = (int)d.ResetsToday,
                ["dailyCap"] = 1
            };
            return frame;
        }

        /// <summary>
        /// Header shared by the state replies. Recover writes the same fields by hand for its
        /// NOT_FOUND reply, without combatEnabled.
        /// </summary>
        private JObject Frame(JObject season)
        {
            var o = new JObject
            {
                ["schemaVersion"] = 1,
                ["projectId"] = ArenaEnvironment.ProjectId,
                ["mode"] = "dev-client",
                ["rewardsEnabled"] = false,
                ["combatEnabled"] = true,
                ["seasonId"] = (string)season["seasonId"],
            };
            return o;
        }

        private JObject Account()
        {
            var d = Data;
            int limit = DailyLimit;
            // Coins are clamped to 1,000,000,000 and used to 30, and remaining never goes below
            // zero. With limit 3, 5 used shows used 5 and remaining 0, and 40 used shows as 30.
            int used = Math.Min((int)d.AttemptsUsed, 30);
            return new JObject
            {
                ["rating"] = (int)d.Rating,
                ["wins"] = (int)d.Wins,
                ["coins"] = (int)Math.Min(host.ArenaCoins(), 1000000000L),
                ["revision"] = (long)d.Matches,
                ["dailyLimit"] = limit,
                ["used"] = used,
                ["remaining"] = Math.Max(0, limit - used)
            };
        }

        /// <summary>
        /// Offers the installed slate when it can be reused, otherwise loads a home first. The
        /// checks inside present run against whichever home is current when it runs.
        /// </summary>
        private void Candidates(Dictionary<string, object> payload,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            Action present = () =>
            {
                var d = Data;
                var slate = home["slate"] as JObject;
                // The offer is refused for a pending battle, then for closed entry or a missing
                // slate, then for an exhausted day, in that order.
                if (ArenaLocalEconomy.HasPending(d)) { failure(ArenaText.Get("Api/Pending")); return; }
                if (home["entryOpen"] == null || !(bool)home["entryOpen"] || slate == null)
                {
                    failure(ArenaText.Get("Api/SeasonClosed"));
                    return;
                }
                if (ArenaLocalEconomy.Remaining(d, DailyLimit) <= 0)
                {
                    failure(ArenaText.Get("Api/Exhausted"));
                    return;
                }
                var result = StateEnvelope();
                result["offer"] = new JObject
                {
                    ["offerId"] = (string)slate["slateId"],
                    ["expiresAt"] = (long)slate["expiresAt"],
                    ["candidates"] = new JArray(((JArray)slate["candidates"]).Select(c =>
                    {
                        var candidate = new JObject
                        {
                            ["candidateId"] = c["candidateId"],
                            ["uid"] = c["uid"],
                            ["nickname"] = c["nickname"],
                            ["rank"] = c["rank"],
                            ["power"] = c["power"],
                            ["difficulty"] = c["difficulty"],
                            ["skillIds"] = c["skillIds"]
                        };
                        if (c["appearance"] != null) candidate["appearance"] = c["appearance"];
                        return candidate;
                    }))
                };
                Respond(result, "candidates", success, failure);
            };
            // Reuse needs a real slate that Start has not spent and that has not expired, with no
            // pending battle and the local path active.
            bool reusable = home != null && !slateConsumed && home["slate"] != null &&
                home["slate"].Type == JTokenType.Object && !SlateExpired((JObject)home["slate"]) &&
                !ArenaLocalEconomy.HasPending(Data) && IsLocal;
            if (reusable) { present(); return; }
            LoadHome(present, failure, () =>
                host.Legacy("getArenaClientCandidates", payload, "candidates", success, failure));
        }

        private bool SlateExpired(JObject slate)
        {
            // A clock of zero or less cannot prove expiry, so the slate counts as live. Otherwise
            // expiry is inclusive: now equal to expiresAt is expired.
            long now = host.NowMs();
            // An unknown clock cannot prove expiry.
            return now > 0 && now >= (long)slate["expiresAt"];
        }

        private JObject StateEnvelope() => StateJson();

        /// <summary>
        /// Reserves one attempt against the current slate and stores a pending battle with its
        /// ticket. A repeated call with the pending command id returns the same reservation without
        /// spending again.
        /// </summary>
        private void Start(Dictionary<string, object> payload,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            if (!IsLocal || home == null) { failure(ArenaText.Get("Api/OfferChanged")); return; }
            string command = payload.TryGetValue("commandId", out var c) ? c as string : null;
            string offer   = payload.TryGetValue("offerId", out var o) ? o as string : null;
            string candidateId = payload.TryGetValue("candidateId", out var ci) ? ci as string : null;
            var d = Data;

            var pending = ArenaLocalEconomy.PendingBattle(d);
            if (pending != null)
            {
                // A different command id while a battle is pending is refused. The matching one
                // marks the battle active for this session.
                if ((string)pending["commandId"] != command) failure(ArenaText.Get("Api/Pending"));
                else { activeBattleId = (string)pending["battleId"]; Respond(Reserved(pending), "battle", success, failure); }
                return;
            }
            var slate = home["slate"] as JObject;
            var selected = slate == null ? null : ((JArray)slate["candidates"])
                .FirstOrDefault(row => (string)row["candidateId"] == candidateId) as JObject;
            // The slate must be unspent, unexpired and the offer the client saw, it must contain
            // the chosen candidate, and the command id must pass IsClientCommand. Otherwise the
            // definitive OFFER_CHANGED code is returned.
            if (slate == null || slateConsumed || SlateExpired(slate) || (string)slate["slateId"] != offer ||
                selected == null || !ArenaClientBattleTicket.IsClientCommand(command))
            { failure("ARENA_DEFINITIVE:OFFER_CHANGED"); return; }
            string today = Today;
            if (today == null) { failure(ArenaText.Get("Api/Unknown")); return; }
            // The ticket ties the battle id to season and command through BattleId. It captures
            // the slate seed, the own and defender sources and the home's serverNow, and the
            // pending record keeps the date the attempt is charged to.
            var ticket = new JObject
            {
                ["battleId"] = BattleId(host.Uid, (string)home["season"]["seasonId"], command),
                ["seed"] = slate["seed"],
                ["attacker"] = home["own"],
                ["defender"] = selected["source"],
                ["capturedAt"] = (long)home["serverNow"],
                ["calculationVersion"] = slate["calculationVersion"]
            };
            if (slate["rules"] != null) ticket["rules"] = slate["rules"];
            var pendingJson = new JObject
            {
                ["commandId"] = command, ["battleId"] = ticket["battleId"],
                ["seasonId"] = home["season"]["seasonId"],
                ["difficulty"] = selected["difficulty"], ["defenderUid"] = selected["uid"],
                ["startedAt"] = (long)home["serverNow"], ["utcDate"] = today,
                ["ticket"] = ticket
            };
            // The appearance is copied only when it names the same uid as the selected defender.
            if (selected["appearance"] is JObject appearance &&
                (string)appearance["uid"] == (string)selected["uid"])
            {
                pendingJson["defenderAppearance"] = appearance.DeepClone();
            }
            // A refusal from BeginBattle is thrown to leave the save action. spent is read after
            // OrdinarySave returns, so any InvalidOperationException from the save also ends as
            // ATTEMPTS_EXHAUSTED.
            bool spent = false;
            try
            {
                host.OrdinarySave(() =>
                {
                    ArenaLocalEconomy.RollDay(d, today);
                    spent = ArenaLocalEconomy.BeginBattle(d, DailyLimit, pendingJson);
                    if (!spent) throw new InvalidOperationException("Arena attempt unavailable.");
                }, false);
            }
            catch (InvalidOperationException) { }
            if (!spent) { failure("ARENA_DEFINITIVE:ATTEMPTS_EXHAUSTED"); return; }
            // Only a committed spend marks the slate as spent and sets the active battle. Recover
            // will then not settle that battle, and Install will not treat it as a leftover.
            slateConsumed = true;
            activeBattleId = (string)pendingJson["battleId"];
            Respond(Reserved(pendingJson), "battle", success, failure);
            // The next visit confirms this committed home read.
            RefreshHomeBehind();
        }

        /// <summary>A committed start proves the earlier read; confirm it behind the
        /// returned reservation (no player wait, no second attempt cost).</summary>
        private void RefreshHomeBehind()
        {
            // Skipped without local data, during a load, or off the local path. A failed load
            // leaves the reservation intact.
            if (host.Local == null || homeLoading || !IsLocal) return;
            LoadHome(() => { }, _ => { }, () => { });
        }

        /// <summary>
        /// Adds the command, the RESERVED status and the stored ticket to a state envelope. The
        /// same shape answers a first start and a retried one.
        /// </summary>
        private JObject Reserved(JObject pending)
        {
            var o = StateEnvelope();
            o["commandId"] = pending["commandId"];
            o["status"] = "RESERVED";
            o["ticket"] = pending["ticket"];
            return o;
        }

        /// <summary>Client-preview battle identity: SHA-256 of uid, season and
        /// command, prefixed so it can never collide with a server-accepted id.</summary>
        public static string BattleId(string uid, string seasonId, string commandId)
        {
            // Hashes uid, season and command joined by NUL characters, so ("ab","c") and
            // ("a","bc") give different ids. The 32 digest bytes are written as 64 lowercase hex
            // digits after client_, 71 characters in all.
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder("client_");
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(
                    uid + "\0" + seasonId + "\0" + commandId)))
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Finalizes the pending battle from the client's replay. The command must match, and the
        /// replay must deserialize, validate and carry the pending battle id. The result and the
        /// coin credit are then saved together, before history capture and the reply.
        /// </summary>
        private void Submit(Dictionary<string, object> payload,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            // Captured before the save, so history is written only if the signed-in uid is
            // unchanged afterwards.
            string uid = host.Uid;
            var d = Data;
            var pending = ArenaLocalEconomy.PendingBattle(d);
            string command = payload.TryGetValue("commandId", out var c) ? c as string : null;
            if (pending == null || (string)pending["commandId"] != command ||
                !payload.TryGetValue("replay", out var r)) { failure(ArenaText.Get("Api/Unknown")); return; }
            JObject replay;
            ArenaReplayData data;
            try
            {
                // The replay is converted without type names and with a depth limit of 24. Any
                // conversion, validation or binding error reports Api/InvalidResponse with nothing
                // saved.
                replay = JObject.FromObject(r);
                data = replay.ToObject<ArenaReplayData>(JsonSerializer.Create(new JsonSerializerSettings
                { TypeNameHandling = TypeNameHandling.None, MaxDepth = 24 }));
                ArenaReplayValidation.ValidateClient(data);
                if (data.battleId != (string)pending["battleId"])
                    throw new ArgumentException("Battle binding mismatch.");
            }
            catch (Exception) { failure(ArenaText.Get("Api/InvalidResponse")); return; }
            string outcome = data.result.outcome;
            // The result is charged to the day the battle started, not the current day.
            string today = (string)pending["utcDate"];
            ArenaLocalReceipt receipt = null;
            try
            {
                // A failed save reports Api/Unknown and leaves activeBattleId set.
                host.OrdinarySave(() =>
                {
                    receipt = ArenaLocalEconomy.ApplyResult(d, (string)pending["battleId"],
                        (string)pending["difficulty"], outcome, today);
                    host.Credit(today, command, receipt.Coins);
                }, true);
            }
            catch (Exception) { failure(ArenaText.Get("Api/Unknown")); return; }
            try
            {
                if (host.Uid == uid) captureHistory(uid, (string)pending["seasonId"],
                    host.NowMs(), data, receipt, (string)pending["defenderUid"]);
            }
            catch (Exception) { } // history is evidence, never a reason to repeat the result
            // The battle stops being active in this session once its result is saved.
            activeBattleId = null;
            var result = StateEnvelope();
            result["commandId"] = command;
            result["status"] = "FINALIZED";
            result["defenderUid"] = pending["defenderUid"];
            // The appearance stored at Start is preferred; otherwise it is looked up in the
            // current slate.
            var defenderAppearance = pending["defenderAppearance"] as JObject ??
                SelectedDefenderAppearance((string)pending["defenderUid"]);
            if (defenderAppearance != null)
                result["defenderAppearance"] = (JObject)defenderAppearance.DeepClone();
            result["replay"] = replay;
            result["receipt"] = new JObject
            {
                ["ratingBefore"] = receipt.RatingBefore,
                ["ratingAfter"] = receipt.RatingAfter,
                ["ratingDelta"] = receipt.RatingDelta,
                ["coinsAwarded"] = receipt.Coins,
                ["outcome"] = outcome,
                ["reason"] = data.result.reason,
                ["durationMs"] = data.durationMs
            };
            Respond(result, "battle", success, failure);
            // The outbox is pushed after the reply has been sent.
            PumpOutbox();
        }

        /// <summary>
        /// Returns a copy of the appearance of the slate candidate with this uid, and only when
        /// that appearance carries the same uid. Returns null when there is no slate, no candidates
        /// or no uid.
        /// </summary>
        private JObject SelectedDefenderAppearance(string defenderUid)
        {
            var candidates = home?["slate"]?["candidates"] as JArray;
            if (candidates == null || string.IsNullOrEmpty(defenderUid)) return null;
            foreach (JToken row in candidates)
            {
                var candidate = row as JObject;
                var appearance = candidate?["appearance"] as JObject;
                if ((string)candidate?["uid"] == defenderUid &&
                    (string)appearance?["uid"] == defenderUid)
                {
                    return (JObject)appearance.DeepClone();
                }
            }
            return null;
        }

        /// <summary>
        /// Every case it cannot or must not settle answers NOT_FOUND. A leftover pending battle
        /// with this command id is first settled through ResolveCrash and then also answered
        /// NOT_FOUND.
        /// </summary>
        private void Recover(Dictionary<string, object> payload,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            string command = payload.TryGetValue("commandId", out var c) ? c as string : null;
            string seasonId = payload.TryGetValue("seasonId", out var s) ? s as string : null;
            var pending = ArenaLocalEconomy.PendingBattle(Data);
            Action<string> notFound = seasonContext => Respond(new JObject
            {
                // Explicit unknown-state negative envelope.
                ["schemaVersion"] = 1,
                ["projectId"] = ArenaEnvironment.ProjectId,
                ["mode"] = "dev-client",
                ["rewardsEnabled"] = false,
                ["seasonId"] = seasonContext,
                ["commandId"] = command,
                ["status"] = "NOT_FOUND"
            }, "battle", success, failure);
            // A battle active in this session is still being played, so it is reported as not
            // found rather than settled.
            if (pending == null || (string)pending["commandId"] != command ||
                activeBattleId == (string)pending["battleId"])
            { notFound(seasonId ?? Data.SeasonId); return; }
            // The settlement is saved before the reply; a failed save reports Api/Unknown instead.
            host.CriticalSave(ResolveCrash, saved =>
            {
                if (!saved) { failure(ArenaText.Get("Api/Unknown")); return; }
                notFound((string)pending["seasonId"]);
                PumpOutbox();
            });
        }

        /// <summary>
        /// Applies a reset ticket in a critical save. The reply carries APPLIED or REJECTED with a
        /// mapped reason, and only a failed save becomes a failure.
        /// </summary>
        private void Reset(Dictionary<string, object> payload,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            if (!IsLocal || home == null) { failure(ArenaText.Get("Api/Unknown")); return; }
            string command = payload.TryGetValue("commandId", out var c) ? c as string : null;
            string refusal = null;
            host.CriticalSave(() => refusal = ArenaLocalEconomy.UseResetTicket(Data, DailyLimit), saved =>
            {
                if (!saved) { failure(ArenaText.Get("Api/Unknown")); return; }
                var result = StateJson();
                result["commandId"] = command;
                result["reset"] = new JObject
                {
                    ["status"] = refusal == null ? "APPLIED" : "REJECTED",
                    ["reason"] = refusal == null ? (JToken)JValue.CreateNull() : ResetReason(refusal)
                };
                Respond(result, "reset", success, failure);
            });
        }

        /// <summary>
        /// Maps the economy's refusal codes to reply reasons. CAP becomes RESET_CAP, and any
        /// unlisted code becomes ABANDONED.
        /// </summary>
        private static string ResetReason(string refusal)
        {
            switch (refusal)
            {
                case "NOT_EXHAUSTED": return "NOT_EXHAUSTED";
                case "CAP": return "RESET_CAP";
                case "BATTLE_PENDING": return "BATTLE_PENDING";
                default: return "ABANDONED";
            }
        }

        /// <summary>Drains the durable outbox oldest-first, one in flight at a time;
        /// transport failure retries later.</summary>
        public void PumpOutbox()
        {
            // The pump also stops off the local path and when the outbox is empty.
            if (publishing || !IsLocal) return;
            var head = ArenaLocalEconomy.OutboxHead(Data);
            if (head == null) return;
            publishing = true;
            // The operation id names the head being published, so the save settles that same
            // entry.
            string operationId = (string)head["operationId"];
            host.Call("publishArenaResult", ArenaLocalEconomy.OutboxWire(head), reply =>
            {
                string status = (string)reply["status"];
                string name = (string)reply["reason"];
                // Without standing in the reply, the revision passed on is 0.
                double revision = reply["standing"] != null ? (double)reply["standing"]["revision"] : 0;
                try
                {
                    // A failed save leaves the head queued and stops the pump until the next call.
                    host.OrdinarySave(() => ArenaLocalEconomy.SettleOutboxHead(Data, operationId,
                        status, name, revision), false);
                }
                catch (Exception) { publishing = false; return; }
                publishing = false;
                // Moves to the next entry only after an OK reply; other statuses stop until the
                // next call.
                if (ArenaLocalEconomy.OutboxHead(Data) != null && status == "OK") PumpOutbox();
            }, error =>
            {
                publishing = false;
                // A transport failure leaves the head queued. HOME_REQUIRED also drops the cached
                // home, so the next State or Candidates call loads it.
                if (IsCode(error, "HOME_REQUIRED")) home = null;
            });
        }

        /// <summary>
        /// Parses the envelope into the client response for the operation. A parse failure becomes
        /// Api/InvalidResponse; otherwise avatar binding runs before success.
        /// </summary>
        private void Respond(JObject json, string operation, Action<ArenaAccountBattleResponse> success,
            Action<string> failure)
        {
            ArenaAccountBattleResponse response;
            try
            {
                response = ArenaAccountBattleResponse.ParseClient(json, operation);
            }
            catch (Exception)
            {
                failure(ArenaText.Get("Api/InvalidResponse"));
                return;
            }
            BindDevLocalAvatarCompatibility(response.ClientTicket, json["ticket"]);
            success(response);
        }

        /// <summary>Binds the pending defender appearance's avatar to the ticket when every
        /// condition below holds; other tickets stay unbound. Called once per response.</summary>
        private void BindDevLocalAvatarCompatibility(ArenaClientBattleTicket ticket, JToken wireTicket)
        {
            // Binding requires the v3 calculation, the battle active in this session, the current
            // uid as attacker, and a migrated account.
            if (ticket == null || !IsLocal || ticket.CalculationVersion != "arena-client-duel-v3" ||
                activeBattleId != ticket.BattleId || host.Uid != (string)ticket.Attacker["uid"] ||
                !ArenaLocalEconomy.IsMigrated(Data)) return;
            var pending = ArenaLocalEconomy.PendingBattle(Data);
            // The stored ticket must equal the wire ticket exactly, so only the reservation built
            // from this pending record is bound.
            if (pending == null || (string)pending["battleId"] != ticket.BattleId ||
                !JToken.DeepEquals(pending["ticket"], wireTicket)) return;
            // The stored appearance must parse and belong to the ticket's defender.
            var appearance = ArenaPublicAppearanceSnapshot.ParseOrNull(pending["defenderAppearance"]);
            if (appearance == null || appearance.Uid != (string)ticket.Defender["uid"]) return;
            ticket.BindDevLocalAvatarCompatibility(appearance.AvatarId);
        }
    }
}
