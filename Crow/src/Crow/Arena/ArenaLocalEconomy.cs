/*
 * Keeps one player's Arena standing, daily attempt budget, reset tickets and a queue of standing
 * updates waiting for the server, all held in fields of a single User.ArenaLocalData. A seed or
 * season sync sets the migration and season, RollDay starts a new day's budget, BeginBattle spends
 * an attempt and stores the pending battle, and ApplyResult or ApplyCrashLoss resolves it and
 * appends an outbox entry. Each entry's expected revision follows on from the previous one,
 * starting at the last published revision. SettleOutboxHead applies the server's answer to the
 * head entry. Play days and the outbox are stored as strings and reparsed on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    // Pure Arena local state logic.
    // All state lives in User.ArenaLocalData; the caller persists.
    public static class ArenaLocalEconomy
    {
        public const int ResetDailyCap = 1;
        public const int RatingFloor = 1000;
        public const int OutboxLimit = 24;
        public const int MaxPlayDays = 64;

        /// <summary>
        /// Any outcome other than "win" or "draw" is scored as a loss, so the loss penalty shrinks
        /// as difficulty rises: an "equal" loss is -8, a "challenge" loss only -6.
        /// </summary>
        public static int RatingDelta(string difficulty, string outcome)
        {
            if (outcome == "draw") return 0;
            bool win = outcome == "win";
            switch (difficulty)
            {
                case "easy": return win ? 10 : -10;
                case "equal": return win ? 20 : -8;
                case "challenge": return win ? 30 : -6;
                default: throw new ArgumentException("Unknown Arena difficulty.");
            }
        }

        /// <summary>
        /// Draws and losses both pay 50; only "win" pays 100.
        /// </summary>
        public static int Coins(string outcome) => outcome == "win" ? 100 : 50;

        public static bool IsMigrated(User.ArenaLocalData data) =>
            data != null && !string.IsNullOrEmpty(data.MigrationId);

        // Idempotent on migrationId alone: reseeding the same
        // migrationId is a no-op.
        public static bool ApplySeed(User.ArenaLocalData data, JObject migration, JObject season, JObject standing)
        {
            var migrationId = (string)migration["migrationId"];
            if (string.IsNullOrEmpty(migrationId))
                throw new ArgumentException("Arena seed needs a migration id.");
            // An equal id returns before anything is touched, so pending battles, tickets and the
            // outbox survive a repeated seed.
            if (data.MigrationId == migrationId) return false;
            var seed = (JObject)migration["seed"];
            data.MigrationId = migrationId;
            data.SeasonId = (string)seed["seasonId"];
            data.Rating = (double)seed["rating"];
            data.Wins = (double)seed["wins"];
            data.Matches = (double)seed["matches"];
            data.PlayDays = string.Join(",", seed["playDays"].Values<string>());
            data.AttemptDay = (string)seed["utcDate"];
            data.AttemptsUsed = (double)seed["todayUsed"];
            data.ResetsToday = (double)seed["todayResets"];
            // Tickets and TicketsApplied restart at zero, so the next ApplyDrain credits the whole
            // drained total.
            data.Tickets = 0;
            data.TicketsApplied = 0;
            data.Pending = "";
            data.Outbox = "";
            // A missing or JSON-null standing means nothing is published yet, so the outbox chain
            // starts from revision 0.
            data.PublishedRevision = standing != null && standing.Type != JTokenType.Null ? (double)standing["revision"] : 0;
            return true;
        }

        // Season identity change resets the local state
        // without issuing league mutations.
        public static bool SyncSeason(User.ArenaLocalData data, JObject season, JObject standing)
        {
            var seasonId = (string)season["seasonId"];
            double revision = standing != null && standing.Type != JTokenType.Null ? (double)standing["revision"] : 0;
            // A new season resets rating, wins, matches, play days and outbox but leaves tickets,
            // today's attempts and any pending battle as they are.
            if (data.SeasonId != seasonId)
            {
                data.SeasonId = seasonId;
                data.Rating = RatingFloor;
                data.Wins = 0;
                data.Matches = 0;
                data.PlayDays = "";
                data.PublishedRevision = revision;
                data.Outbox = "";
                return true;
            }
            // The server revision is adopted only while the outbox is empty, because queued
            // entries already carry expected revisions chained from the current value.
            if (OutboxEntries(data).Count == 0 && revision != data.PublishedRevision)
            {
                data.PublishedRevision = revision;
                return true;
            }
            return false;
        }

        public static bool RollDay(User.ArenaLocalData data, string utcDate)
        {
            // Dates are compared as plain strings, so any different value, earlier or later,
            // starts a fresh day.
            if (data.AttemptDay == utcDate) return false;
            data.AttemptDay = utcDate;
            data.AttemptsUsed = 0;
            data.ResetsToday = 0;
            return true;
        }

        public static int Remaining(User.ArenaLocalData data, int dailyLimit)
            => Math.Max(0, dailyLimit - (int)data.AttemptsUsed);

        public static bool HasPending(User.ArenaLocalData data) => !string.IsNullOrEmpty(data.Pending);

        public static bool BeginBattle(User.ArenaLocalData data, int dailyLimit, JObject pending)
        {
            // Refuses a second concurrent battle, an exhausted budget, or a full outbox of 24
            // entries, so ApplyResult can always enqueue.
            if (HasPending(data) || Remaining(data, dailyLimit) <= 0
                || OutboxEntries(data).Count >= OutboxLimit) return false;
            // The attempt is spent before the battle resolves, so a crash mid-battle still costs
            // it; ApplyCrashLoss later settles the stored battle as a loss.
            data.AttemptsUsed++;
            data.Pending = pending.ToString(Formatting.None);
            return true;
        }

        public static JObject PendingBattle(User.ArenaLocalData data) =>
            HasPending(data) ? JObject.Parse(data.Pending) : null;

        // Returns null on success, otherwise an error code.
        public static string UseResetTicket(User.ArenaLocalData data, int dailyLimit)
        {
            // The order of checks decides which code comes back when several conditions hold; a
            // ticket is consumed only once all four pass.
            if (HasPending(data)) return "BATTLE_PENDING";
            if (Remaining(data, dailyLimit) > 0) return "NOT_EXHAUSTED";
            if ((int)data.ResetsToday >= ResetDailyCap) return "CAP";
            if (data.Tickets < 1) return "EMPTY";
            // A reset restores the whole daily budget and counts toward ResetDailyCap, one per
            // day.
            data.Tickets -= 1;
            data.AttemptsUsed = 0;
            data.ResetsToday += 1;
            return null;
        }

        // Adds the positive difference between the drained total and the
        // total already applied; anything else is ignored.
        public static double ApplyDrain(User.ArenaLocalData data, double drainedTotal)
        {
            // For example, with 3 already applied, a drained total of 5 adds 2 tickets and records
            // 5; a later total of 4 gives -1 and changes nothing.
            double delta = drainedTotal - data.TicketsApplied;
            if (delta <= 0 || double.IsNaN(delta) || double.IsInfinity(delta)) return 0;
            data.Tickets += delta;
            data.TicketsApplied = drainedTotal;
            return delta;
        }

        // Resolve the pending battle locally, enqueue one
        // ordered standing operation.
        public static ArenaLocalReceipt ApplyResult(User.ArenaLocalData data, string battleId, string difficulty, string outcome, string utcDate)
        {
            // The stored rating is truncated to an int before scoring.
            int before = (int)data.Rating;
            int delta = RatingDelta(difficulty, outcome);
            // Rating never drops below the floor: at 1005, an easy loss (-10) gives 995, clamped
            // to 1000, and the receipt reports a delta of -5.
            int after = Math.Max(RatingFloor, before + delta);
            data.Rating = after;
            data.Matches += 1;
            if (outcome == "win") data.Wins += 1;
            var days = PlayDays(data);
            if (!days.Contains(utcDate)) days.Add(utcDate);
            // After an ordinal sort, trimming from the front keeps the 64 days that sort last.
            days.Sort(StringComparer.Ordinal);
            if (days.Count > MaxPlayDays) days.RemoveRange(0, days.Count - MaxPlayDays);
            data.PlayDays = string.Join(",", days);
            data.Pending = "";
            var outbox = OutboxEntries(data);
            // An empty queue starts from the published revision; otherwise the entry follows its
            // predecessor, so with the last entry expecting 7 this one expects 8.
            double expected = outbox.Count == 0
                ? data.PublishedRevision
                : (double)outbox[outbox.Count - 1]["expectedRevision"] + 1;
            // The id depends only on migration, season and battle, so resolving the same battle
            // again yields the same operation id.
            var operationId = OperationId(data.MigrationId, data.SeasonId, battleId);
            // Each entry carries the full standing after this battle, not a delta, so the newest
            // entry alone describes the current state.
            outbox.Add(new JObject
            {
                ["operationId"] = operationId,
                ["migrationId"] = data.MigrationId,
                ["seasonId"] = data.SeasonId,
                ["expectedRevision"] = expected,
                ["rating"] = after,
                ["wins"] = (int)data.Wins,
                ["matches"] = (int)data.Matches,
                ["playDays"] = new JArray(days),
            });
            SetOutbox(data, outbox);
            return new ArenaLocalReceipt
            {
                Outcome = outcome,
                RatingBefore = before,
                RatingAfter = after,
                RatingDelta = after - before,
                Coins = Coins(outcome),
                OperationId = operationId,
            };
        }

        // Resolves the pending battle as a loss.
        public static ArenaLocalReceipt ApplyCrashLoss(User.ArenaLocalData data, string utcDate)
        {
            var pending = PendingBattle(data);
            return ApplyResult(data, (string)pending["battleId"], (string)pending["difficulty"], "loss", utcDate);
        }

        // sha256(migrationId|seasonId|battleId) as hex, first 40 characters,
        // prefixed "r".
        public static string OperationId(string migrationId, string seasonId, string battleId)
        {
            // The digest is 32 bytes, or 64 hex characters; the result keeps "r" plus the first 40
            // of them, 41 characters in all.
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes($"{migrationId}|{seasonId}|{battleId}"));
                var sb = new StringBuilder("r");
                foreach (var b in digest) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString(0, 41);
            }
        }

        /// <summary>
        /// Returns a fresh list parsed from the stored string; changes to it persist only through
        /// SetOutbox.
        /// </summary>
        public static List<JObject> OutboxEntries(User.ArenaLocalData data) =>
            string.IsNullOrEmpty(data.Outbox)
                ? new List<JObject>()
                : JArray.Parse(data.Outbox).Cast<JObject>().ToList();

        /// <summary>
        /// An empty queue is stored as "", matching the empty check in OutboxEntries.
        /// </summary>
        static void SetOutbox(User.ArenaLocalData data, List<JObject> entries) =>
            data.Outbox = entries.Count == 0 ? "" : new JArray(entries).ToString(Formatting.None);

        public static JObject OutboxHead(User.ArenaLocalData data)
        {
            var entries = OutboxEntries(data);
            return entries.Count == 0 ? null : entries[0];
        }

        // Wire payload for the standing mutation: values are plain JSON
        // numbers.
        public static Dictionary<string, object> OutboxWire(JObject entry) => new Dictionary<string, object>
        {
            ["migrationId"] = (string)entry["migrationId"],
            ["seasonId"] = (string)entry["seasonId"],
            ["expectedRevision"] = (long)entry["expectedRevision"],
            ["operationId"] = (string)entry["operationId"],
            ["standing"] = new Dictionary<string, object>
            {
                ["rating"] = (long)entry["rating"],
                ["wins"] = (long)entry["wins"],
                ["matches"] = (long)entry["matches"],
                ["playDays"] = ((JArray)entry["playDays"]).Values<string>().Cast<object>().ToList(),
            },
        };

        // Strict head resolution. OK -> dequeue, adopt the server revision.
        // Season closed or migration mismatch -> drop the head. Stale
        // revision -> resync the newest entry at the server revision.
        public static void SettleOutboxHead(User.ArenaLocalData data, string operationId, string status, string reason, double serverRevision)
        {
            var entries = OutboxEntries(data);
            // A reply for any operation other than the current head is ignored, so late or
            // repeated replies change nothing.
            if (entries.Count == 0 || (string)entries[0]["operationId"] != operationId) return;
            if (status == "OK")
            {
                entries.RemoveAt(0);
                data.PublishedRevision = serverRevision;
                SetOutbox(data, entries);
                return;
            }
            // Dropping the head leaves PublishedRevision unchanged, so later entries keep their
            // expected revisions.
            if (reason == "SEASON_CLOSED" || reason == "MIGRATION_MISMATCH")
            {
                entries.RemoveAt(0);
                SetOutbox(data, entries);
                return;
            }
            // A revision disagreement collapses the whole queue into one copy of the newest entry,
            // which already holds the cumulative standing, re-expected at the server's revision.
            if (reason == "STALE_REVISION" || reason == "REVISION_AHEAD"
                || reason == "REVISION_CONFLICT")
            {
                var resynced = (JObject)((JToken)entries[entries.Count - 1]).DeepClone();
                resynced["expectedRevision"] = serverRevision;
                // The new id is derived from the failed id and the server revision, so each resync
                // is a distinct operation from the one that failed.
                resynced["operationId"] = OperationId(
                    data.MigrationId, data.SeasonId,
                    "resync:" + operationId + ":" + serverRevision.ToString(System.Globalization.CultureInfo.InvariantCulture));
                data.PublishedRevision = serverRevision;
                // Any other reason leaves the head in place for a later retry.
                SetOutbox(data, new List<JObject> { resynced });
            }
        }

        public static List<string> PlayDays(User.ArenaLocalData data) =>
            string.IsNullOrEmpty(data.PlayDays)
                ? new List<string>()
                : data.PlayDays.Split(',').ToList();
    }
}
