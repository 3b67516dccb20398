/*
 * Keeps one gem-charge record per account for creating a guild, stored as JSON in PlayerPrefs
 * under a hashed key and cached in memory. The record moves through reserve, confirm, settle and
 * acknowledge steps. Reserve writes an unconfirmed record after a balance check. Confirm binds it
 * to a storage generation. Settle and ReconcileServer run the debit inside criticalSave and add a
 * fulfillment grant marker, so a command whose marker is present is not spent again. Every step
 * re-captures the account scope and stops when uid, generations or the loaded coin and shop tables
 * have changed, and a record that fails validation is kept as Invalid and blocks new reservations.
 */
using System;
using System.Collections.Generic;
using Firebase;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Guild
{
    // Crash-safe reservation for the 5000-gem create charge.
    public static class GuildCreateCharge
    {
        /// <summary>
        /// Every stored record must carry exactly this price; Read marks any other stored value
        /// Invalid.
        /// </summary>
        public const long Price = 5000L;
        /// <summary>
        /// ReadAccount reports a valid account only when the default Firebase app's project id
        /// equals this value; it is also hashed into the storage key and written into each record.
        /// </summary>
        const string ProjectId = "your-firebase-project-id";
        /// <summary>
        /// Per-uid cache of Read results, including null for no record; Write stores the exact
        /// object it wrote, so comparing Read(uid) by reference with a held record detects any
        /// write made in between.
        /// </summary>
        static readonly Dictionary<string, Record> cache = new Dictionary<string, Record>(StringComparer.Ordinal);
        /// <summary>
        /// Scope keys (uid#accountGeneration#storageGeneration) with a critical save in flight;
        /// SettleBound refuses a second settlement for the same key until its callback or catch
        /// removes the key.
        /// </summary>
        static readonly HashSet<string> settling = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys that have already triggered requestAcknowledgement; the key includes the record
        /// Version, so each new write of the record allows one more request. Nothing in this class
        /// removes entries.
        /// </summary>
        static readonly HashSet<string> ackRequested = new HashSet<string>(StringComparer.Ordinal);
        static Func<(string uid, int generation, string storageGeneration, bool valid)> accountReader = ReadAccount;
        static Func<User.CoinData> coinsReader = () => Singleton<DataManager>.HasInstance ?
            Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData") : null;
        static Func<User.ShopData> shopReader = () => Singleton<DataManager>.HasInstance ?
            Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData") : null;
        /// <summary>
        /// Runs the mutation through ExecuteCriticalMutation and passes its success flag to done;
        /// SettleBound throws from inside the mutation whenever the debit must not go ahead.
        /// </summary>
        static Action<Action, Action<bool>> criticalSave = (mutation, done) =>
            Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(mutation,
                ok => done(ok));
        /// <summary>
        /// SettleBound treats false as a failed spend, clears DebitUncertain and throws.
        /// </summary>
        static Func<User.CoinData, string, long, bool> spend =
            (coins, id, amount) => coins.UseReservedGuildCreateGems(id, amount);
        /// <summary>
        /// Holds a command id only while spend runs inside the critical mutation;
        /// CanConsumeReservation accepts only this id and then clears it.
        /// </summary>
        static string debitCommandId;

        /// <summary>
        /// Confirmed is set by Confirm or ReconcileServer, SaveAcknowledged after a settled save
        /// with a storage generation, DebitUncertain between writing the debit intent and the save
        /// result, and Invalid for stored data that failed validation. Write gives Version a new
        /// value on every save.
        /// </summary>
        sealed class Record
        {
            public string CommandId, StorageGeneration, Version;
            public long Price;
            public bool Confirmed, SaveAcknowledged, DebitUncertain, Invalid;
            public GuildCreateChargeState Charge;
            /// <summary>
            /// Shallow copy; callers change a record by copying it and writing the copy, which
            /// keeps the cached reference comparisons meaningful.
            /// </summary>
            public Record Copy() { return (Record)MemberwiseClone(); }
        }
        /// <summary>
        /// The account a step started under; Current compares a fresh capture against it, comparing
        /// the coin and shop tables by reference.
        /// </summary>
        sealed class Scope
        {
            public string Uid, StorageGeneration;
            public int AccountGeneration;
            public User.CoinData Coins;
            public User.ShopData Shop;
        }

        /// <summary>
        /// Token from CaptureAcknowledgement; ReconcileServer deletes the record only if every
        /// field still matches, with Coins and Shop compared by reference.
        /// </summary>
        public sealed class Acknowledgement
        {
            internal string Uid, StorageGeneration, CommandId, Version;
            internal int AccountGeneration;
            internal object Coins, Shop;
        }

        /// <summary>
        /// Fulfillment grant id that records the debit for a command; IsApplied and SettleBound
        /// look for it in the shop table.
        /// </summary>
        public static string Marker(string commandId) { return "guildCreate_" + commandId; }
        /// <summary>
        /// Gems to hold back for the current account: 0 without a record or once its marker is
        /// applied, the full Price for an Invalid record or on any exception, otherwise the
        /// record's price.
        /// </summary>
        public static double ReservedGems
        {
            get
            {
                try
                {
                    var uid = CurrentUid();
                    var record = Read(uid);
                    if (record == null) return 0d;
                    if (record.Invalid) return Price;
                    return IsApplied(record.CommandId) ? 0d : record.Price;
                }
                catch (Exception) { return Price; }
            }
        }
        public static bool IsReservedFor(string uid, string commandId)
        {
            var record = Read(uid); return record != null && !record.Invalid && record.CommandId == commandId;
        }

        // Writes the durable identity before the network call. The debit still
        // happens later under the criticalSave mutation.
        public static bool Reserve(string uid, string commandId,
            string storageGeneration = null)
        {
            // Capture returns null unless the account is valid, matches uid and its storage
            // generation equals the argument (null matches only null).
            var account = Capture(uid, storageGeneration);
            if (account == null || !GuildCreateChargeState.ValidCommandId(commandId)) return false;
            var existing = Read(uid);
            // A repeat with the same command and generation returns true without rewriting; any
            // other existing record blocks a new reservation.
            if (existing != null)
                return !existing.Invalid && existing.CommandId == commandId &&
                       existing.StorageGeneration == storageGeneration;
            // Balance check only; no gems move until settlement.
            if (!account.Coins.Has(Chart.CostType.Gem, Price)) return false;
            return Write(uid, new Record
            {
                CommandId = commandId,
                Price = Price,
                StorageGeneration = storageGeneration
            });
        }

        public static void Release(string uid, string commandId)
        {
            var record = Read(uid);
            // Confirmed or Invalid records, and records for another command, stay in place.
            if (record != null && !record.Invalid && record.CommandId == commandId &&
                !record.Confirmed) Write(uid, null);
        }

        public static void Reconcile(string uid, string pendingCreateCommandId)
        {
            var record = Read(uid);
            // Only records with no storage generation are handled here; generation-bound records
            // are left to ReconcileServer.
            if (record == null || record.Invalid || record.StorageGeneration != null) return;
            // A confirmed record is settled; an unconfirmed one is dropped unless it belongs to
            // the create command still pending.
            if (record.Confirmed) Settle(uid, record.CommandId, null);
            else if (record.CommandId != pendingCreateCommandId) Write(uid, null);
        }

        public static bool Confirm(string uid, string commandId,
            string storageGeneration = null)
        {
            var record = Read(uid);
            if (record == null)
            {
                // No record and no generation counts as nothing to confirm.
                if (storageGeneration == null) return true;
                if (!GuildStorageScope.Valid(storageGeneration) ||
                    !GuildCreateChargeState.ValidCommandId(commandId)) return false;
                // With a generation, a confirmed record is created directly, without the balance
                // check Reserve makes.
                return Write(uid, new Record
                {
                    CommandId = commandId,
                    Price = Price,
                    Confirmed = true,
                    StorageGeneration = storageGeneration
                });
            }
            if (record.Invalid || record.CommandId != commandId) return false;
            // A record already bound to one generation cannot move to another, while a record with
            // no generation may be bound here.
            if (record.StorageGeneration != null &&
                record.StorageGeneration != storageGeneration) return false;
            if (record.Confirmed && record.StorageGeneration == storageGeneration)
                return true;
            var confirmed = record.Copy();
            confirmed.Confirmed = true;
            confirmed.StorageGeneration = storageGeneration;
            return Write(uid, confirmed);
        }

        public static Acknowledgement CaptureAcknowledgement(string uid, int accountGeneration,
            string storageGeneration)
        {
            // Returns a token only after the debit is settled, acknowledged and its marker applied
            // under the same account and storage generation; otherwise null.
            var context = Capture(uid, storageGeneration);
            var record = Read(uid);
            if (context == null || context.AccountGeneration != accountGeneration || record == null ||
                record.Invalid || !record.Confirmed || !record.SaveAcknowledged ||
                record.StorageGeneration != storageGeneration || !IsApplied(record.CommandId))
                return null;
            return new Acknowledgement
            {
                Uid = uid, AccountGeneration = accountGeneration, StorageGeneration = storageGeneration,
                CommandId = record.CommandId, Version = record.Version,
                Coins = context.Coins, Shop = context.Shop
            };
        }

        public static void ReconcileServer(string uid, int accountGeneration, GuildMyState state,
            string pendingCreateCommandId, Acknowledgement acknowledgement, Func<bool> stillCurrent,
            Action requestAcknowledgement)
        {
            // A null server storage generation falls back to the local Reconcile for unbound
            // records.
            if (state == null || !state.Ready || stillCurrent == null || !stillCurrent()) return;
            if (state.StorageGeneration == null)
            {
                Reconcile(uid, pendingCreateCommandId);
                return;
            }
            if (!state.HasCreateChargeProtocol) return;
            var context = Capture(uid, state.StorageGeneration);
            if (context == null || context.AccountGeneration != accountGeneration) return;
            var local = Read(uid);
            // An Invalid local record, or one bound to another generation, is never touched.
            if ((local != null && local.Invalid) ||
                (local != null && local.StorageGeneration != null &&
                 local.StorageGeneration != state.StorageGeneration)) return;
            var serverPending = state.PendingCreateCharge;
            if (serverPending != null)
            {
                // Any mismatch with the server's pending charge (command id, amount or charge
                // identity) stops reconciliation.
                if (local != null && (local.CommandId != serverPending.CommandId ||
                    local.Price != serverPending.Amount || (local.Charge != null &&
                    !local.Charge.SameIdentity(serverPending)))) return;
                // Adopts the server's pending charge as a confirmed record bound to the server's
                // generation, creating the record when none exists locally.
                if (local == null || !local.Confirmed || local.StorageGeneration == null ||
                    local.Charge == null)
                {
                    var heal = local ?? new Record { CommandId = serverPending.CommandId, Price = serverPending.Amount };
                    heal = heal.Copy(); heal.Confirmed = true;
                    heal.StorageGeneration = state.StorageGeneration;
                    heal.Charge = serverPending;
                    if (!Write(uid, heal)) return;
                    local = Read(uid);
                }
                // An acknowledged record only asks for acknowledgement, once its marker is
                // applied; otherwise the full debit path runs and the request follows a successful
                // settle.
                if (local.SaveAcknowledged)
                {
                    if (IsApplied(local.CommandId)) RequestAckOnce(context, local, requestAcknowledgement);
                }
                else SettleBound(context, local, stillCurrent, false, ok =>
                {
                    if (ok) RequestAckOnce(context, Read(uid), requestAcknowledgement);
                });
                return;
            }
            // With no pending charge on the server, only a confirmed, same-generation record whose
            // marker is applied goes further.
            if (local == null || !local.Confirmed || local.StorageGeneration != state.StorageGeneration ||
                !IsApplied(local.CommandId)) return;
            // The record is deleted only when the token matches everything, including Version,
            // which changes on every write, and the same coin and shop table objects. An
            // unacknowledged record is settled in marker-only mode, which never spends.
            if (local.SaveAcknowledged)
            {
                if (acknowledgement != null && acknowledgement.Uid == uid &&
                    acknowledgement.AccountGeneration == accountGeneration &&
                    acknowledgement.StorageGeneration == state.StorageGeneration &&
                    acknowledgement.CommandId == local.CommandId &&
                    acknowledgement.Version == local.Version &&
                    acknowledgement.Coins == context.Coins && acknowledgement.Shop == context.Shop)
                    Write(uid, null);
                else RequestAckOnce(context, local, requestAcknowledgement);
            }
            else SettleBound(context, local, stillCurrent, true, ok =>
            {
                if (ok) RequestAckOnce(context, Read(uid), requestAcknowledgement);
            });
        }

        static void RequestAckOnce(Scope context, Record record, Action request)
        {
            if (record == null || !record.SaveAcknowledged || !Current(context) ||
                !IsApplied(record.CommandId) || request == null) return;
            // Including Version lets a rewritten record request acknowledgement again.
            var key = context.Uid + "#" + context.AccountGeneration + "#" +
                      context.StorageGeneration + "#" + record.Version;
            if (ackRequested.Add(key)) request();
        }

        public static void Settle(string uid, string commandId, Action<bool> done = null)
        {
            var record = Read(uid);
            // Settling needs a confirmed, valid record for this command; done receives false
            // otherwise.
            if (record == null || record.CommandId != commandId || !record.Confirmed ||
                record.Invalid)
            {
                if (done != null) done(false);
                return;
            }
            var context = Capture(uid, record.StorageGeneration);
            // A generation-bound record must have its server Charge before it can settle.
            if (context == null || (record.StorageGeneration != null && record.Charge == null)) {
                if (done != null) done(false); return;
            }
            SettleBound(context, record, () => true, false, done);
        }

        static void SettleBound(Scope context, Record record, Func<bool> stillCurrent,
            bool markerOnly, Action<bool> done)
        {
            // Same key format as the settling set, so one settlement per account scope runs at a
            // time.
            var key = context.Uid + "#" + context.AccountGeneration + "#" +
                      context.StorageGeneration;
            // Refuses when the scope changed, a write replaced the record, a previous debit's
            // outcome is unknown (DebitUncertain without a marker), or a settlement for this scope
            // is already in flight.
            if (!Current(context) || !stillCurrent() || Read(context.Uid) != record ||
                (record.DebitUncertain && !IsApplied(record.CommandId)) || !settling.Add(key))
            {
                if (done != null) done(false);
                return;
            }
            try
            { criticalSave(() =>
                {
                    // Checked again inside the mutation because the critical save may run after a
                    // delay.
                    if (!Current(context) || !stillCurrent() || Read(context.Uid) != record)
                        throw new InvalidOperationException(
                            "Guild create charge scope changed.");
                    // A present marker means the debit is already done, so the mutation succeeds
                    // without spending.
                    if (context.Shop.HasFulfillmentGrant(Marker(record.CommandId))) return;
                    // Marker-only calls and acknowledged records expect the marker; without it the
                    // save aborts instead of spending again.
                    if (markerOnly || record.SaveAcknowledged) throw new InvalidOperationException(
                        "Guild create charge saved marker missing.");
                    // Durably record the debit intent before calling the coin mutation.
                    var intent = record.Copy(); intent.DebitUncertain = true;
                    if (!Write(context.Uid, intent))
                        throw new InvalidOperationException(
                            "Guild create debit intent could not be saved.");
                    // Re-read so record is the freshly written intent object; the callback's
                    // reference check compares against this one.
                    record = Read(context.Uid);
                    // Opens the window in which CanConsumeReservation accepts this command;
                    // finally closes it whether spend succeeds or throws.
                    debitCommandId = record.CommandId;
                    try
                    {
                        if (!spend(context.Coins, record.CommandId, record.Price))
                        {
                            // Clears the intent so a failed spend does not leave later settles
                            // blocked by DebitUncertain.
                            var reverted = record.Copy(); reverted.DebitUncertain = false;
                            if (Write(context.Uid, reverted)) record = Read(context.Uid);
                            throw new InvalidOperationException(
                                "Guild create reservation could not be spent.");
                        }
                        // The marker is added in the same mutation as the debit.
                        context.Shop.fulfillmentGrantIds.Add(Marker(record.CommandId));
                    }
                    finally { debitCommandId = null; }
                }, ok =>
                {
                    // Removed first so a later settle can start whatever this outcome was.
                    settling.Remove(key);
                    // Success also needs the record to still be the object this mutation last
                    // wrote, with its marker present.
                    bool scopeStillCurrent = Current(context) && stillCurrent() &&
                                             Read(context.Uid) == record &&
                                             IsApplied(record.CommandId);
                    if (ok && scopeStillCurrent)
                    {
                        // A record without a generation is deleted; a generation-bound one is kept
                        // as SaveAcknowledged until ReconcileServer clears it.
                        if (record.StorageGeneration == null) ok = Write(context.Uid, null);
                        else
                        {
                            var acknowledged = record.Copy();
                            acknowledged.SaveAcknowledged = true;
                            acknowledged.DebitUncertain = false;
                            ok = Write(context.Uid, acknowledged);
                        }
                    }
                    else ok = false;
                    if (done != null) done(ok);
                });
            }
            catch (Exception) { settling.Remove(key); if (done != null) done(false); }
        }

        public static bool CanConsumeReservation(string commandId, double price)
        {
            // Accepts only while spend runs for the same command; the double price is compared
            // with the record's long price, so 5000.0 matches 5000.
            if (debitCommandId == null || debitCommandId != commandId) return false;
            var record = Read(CurrentUid());
            if (record == null || record.Invalid || record.CommandId != commandId ||
                record.Price != price) return false;
            // Clearing the id makes this a single use: a second call for the same debit returns
            // false.
            debitCommandId = null;
            return true;
        }

        static (string uid, int generation, string storageGeneration, bool valid) ReadAccount()
        {
            try
            {
                // A missing default app, another project id, or any exception yields an invalid
                // account.
                if (FirebaseApp.GetInstance(FirebaseApp.DefaultName)?.Options.ProjectId != ProjectId)
                    return (null, -1, null, false);
            }
            catch (Exception) { return (null, -1, null, false); }
            // Also invalid while user data is incomplete, an account transition is in progress, or
            // the guild storage scope is not yet known.
            if (!Singleton<FirebaseAuthManager>.HasInstance ||
                !Singleton<FirebaseUserDataManager>.HasInstance ||
                !Singleton<DataManager>.HasInstance ||
                !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData ||
                Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress ||
                !Singleton<GuildManager>.HasInstance ||
                !Singleton<GuildManager>.Instance.StorageScopeKnown)
                return (null, -1, null, false);
            return (Singleton<FirebaseAuthManager>.Instance.UserId,
                    Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration,
                    Singleton<GuildManager>.Instance.StorageGeneration, true);
        }
        static Scope Capture(string uid, string generation)
        {
            var account = accountReader();
            var coins = coinsReader(); var shop = shopReader();
            // A table object without its fulfillment grant list makes the whole scope unusable.
            if (!account.valid || string.IsNullOrEmpty(uid) || account.uid != uid ||
                account.storageGeneration != generation || account.generation < 0 || coins == null ||
                shop?.fulfillmentGrantIds == null) return null;
            return new Scope { Uid = uid, AccountGeneration = account.generation,
                StorageGeneration = generation, Coins = coins, Shop = shop };
        }
        static bool Current(Scope scope)
        {
            // A reloaded coin or shop table counts as a scope change even if its data is the same.
            var now = Capture(scope.Uid, scope.StorageGeneration);
            return now != null && now.AccountGeneration == scope.AccountGeneration &&
                   now.Coins == scope.Coins && now.Shop == scope.Shop;
        }
        static bool IsApplied(string commandId)
        {
            // Reads the current shop table, not the one captured in a scope.
            var shop = shopReader(); return shop != null && shop.HasFulfillmentGrant(Marker(commandId));
        }
        static string CurrentUid() { return accountReader().uid; }
        static string Key(string uid)
        {
            // SHA-256 of project id and uid, written as uppercase hex with dashes removed, so the
            // key name holds no raw uid.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return "GuildCreateCharge:v1:" + BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(ProjectId + ":" + uid))).Replace("-", "");
        }
        static Record Read(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            // A cached null is returned too, so a missing record is not looked up in PlayerPrefs
            // again until a Write.
            if (cache.TryGetValue(uid, out Record value)) return value;
            Record record = null;
            var raw = PlayerPrefs.GetString(Key(uid), string.Empty);
            if (!string.IsNullOrEmpty(raw))
            {
                // Starts as Invalid with the full Price; only data passing every check replaces
                // it, so corrupt data or data stored for another uid or project blocks
                // reservations.
                record = new Record { Invalid = true, Price = Price };
                try
                {
                    var json = JObject.Parse(raw);
                    var id = (string)json["commandId"];
                    var generation = (string)json["storageGeneration"];
                    var charge = json["charge"] == null || json["charge"].Type == JTokenType.Null ?
                        null : GuildCreateChargeState.Parse(json["charge"]);
                    // A parsed charge must repeat both the id and generation.
                    if ((string)json["uid"] == uid && (string)json["projectId"] == ProjectId &&
                        GuildCreateChargeState.ValidCommandId(id) &&
                        GuildEconomyRules.Integer(json["price"], out long price) && price == Price &&
                        (generation == null || GuildStorageScope.Valid(generation)) &&
                        (json["charge"] == null || json["charge"].Type == JTokenType.Null ||
                         (charge != null && charge.CommandId == id && generation != null)))
                    {
                        // A missing version gets a random one that is held only in the cache until
                        // the next Write.
                        record = new Record
                        {
                            CommandId = id, Price = price, StorageGeneration = generation, Charge = charge,
                            Version = (string)json["version"] ?? Guid.NewGuid().ToString("N"),
                            Confirmed = json["confirmed"]?.Type == JTokenType.Boolean &&
                                        (bool)json["confirmed"],
                            SaveAcknowledged = json["saveAcknowledged"]?.Type == JTokenType.Boolean &&
                                               (bool)json["saveAcknowledged"],
                            DebitUncertain = json["debitUncertain"]?.Type == JTokenType.Boolean &&
                                             (bool)json["debitUncertain"]
                        };
                    }
                }
                catch (Exception) { }
            }
            cache[uid] = record;
            return record;
        }
        static bool Write(string uid, Record record)
        {
            try
            {
                if (record == null) PlayerPrefs.DeleteKey(Key(uid));
                else
                {
                    // Every save assigns a new Version to the object being written, which
                    // invalidates older acknowledgement tokens.
                    record.Version = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(Key(uid), new JObject
                {
                    ["uid"] = uid, ["projectId"] = ProjectId,
                    ["commandId"] = record.CommandId, ["price"] = record.Price,
                    ["confirmed"] = record.Confirmed,
                    ["storageGeneration"] = record.StorageGeneration,
                    ["charge"] = record.Charge?.ToJson(),
                    ["version"] = record.Version,
                    ["saveAcknowledged"] = record.SaveAcknowledged,
                    ["debitUncertain"] = record.DebitUncertain
                }.ToString(Newtonsoft.Json.Formatting.None));
                }
                // The cache is updated only after Save returns; on an exception the entry is
                // dropped so the next Read reloads from PlayerPrefs.
                PlayerPrefs.Save(); cache[uid] = record; return true;
            }
            catch (Exception) { cache.Remove(uid); return false; }
        }
    }
}
