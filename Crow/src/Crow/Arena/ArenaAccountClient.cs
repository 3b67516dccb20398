/*
 * Validates Arena JSON responses and turns them into typed objects, and keeps one pending battle
 * command per player in PlayerPrefs. Parse and ParseClient share the ParseMode path. It checks the
 * common envelope, then branches on the operation name (state, candidates, battle or reset) and
 * fills only that operation's fields. Every check goes through Require, so any bad field throws
 * ArgumentException and no partly filled response is returned. The pending store's Encode and
 * Decode define one exact ten-field JSON record. Save encodes, and so validates, before it writes;
 * Read decodes whatever is stored under the hashed key.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crow;
using Firebase.Functions;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Arena
{
    /// <summary>Account scalars returned by the server.</summary>
    public sealed class ArenaAccountSummary
    {
        /// <summary>
        /// Used by AccountValue for legacy responses that carry neither dailyLimit nor used.
        /// </summary>
        public const int DefaultDailyLimit = 3;
        /// <summary>
        /// Upper bound that AccountValue applies to dailyLimit, remaining and used alike.
        /// </summary>
        public const int MaximumDailyLimit = 30;
        public int Rating;
        public int Wins;
        public int Coins;
        public int DailyLimit = DefaultDailyLimit;
        public int Remaining;
        public int Used;
        public long Revision;
    }

    /// <summary>
    /// Filled only by the candidates branch of ParseMode, which bounds each text field and rejects
    /// duplicate CandidateId or Uid values within one offer.
    /// </summary>
    public sealed class ArenaAccountOpponent
    {
        public string CandidateId;
        public string Uid;
        public string Nickname;
        public string Power;
        public string Difficulty;
        public int Rank;
        /// <summary>Null when the public appearance is missing, malformed, or belongs to another uid.</summary>
        public ArenaPublicAppearanceSnapshot Appearance;
        /// <summary>Candidate skill IDs; empty when absent.</summary>
        public int[] SkillIds = Array.Empty<int>();
    }

    /// <summary>Parsed callable response. Pending absence is represented by null status.</summary>
    public sealed partial class ArenaAccountBattleResponse
    {
        /// <summary>
        /// Which of these are set depends on the operation: Pending* and Latest* only for state,
        /// OfferId only for candidates, Status for battle, and CommandId for battle and reset.
        /// </summary>
        public string SeasonId, OfferId, CommandId, Status, PendingSeasonId, PendingCommandId,
            LatestSeasonId, LatestCommandId;
        public long ExpiresAt;
        /// <summary>
        /// Each is 0 when the response omits the field or sends JSON null (see OptionalInstant).
        /// </summary>
        public long ServerNow, SeasonStartsAt, SeasonEndsAt, NextSeasonStartsAt;
        public ArenaAccountSummary Account;
        public bool SeasonNotStarted;
        public bool PracticeMode;
        public ArenaAccountOpponent[] Opponents;
        public ArenaReplayData Replay;
        public ArenaClientBattleTicket ClientTicket;
        public string DefenderUid;
        public ArenaPublicAppearanceSnapshot DefenderAppearance;
        public int RatingBefore, RatingAfter, RatingDelta, CoinsAwarded;
        /// <summary>
        /// Nullable so callers can tell a response with no resetTickets object from one with a zero
        /// balance.
        /// </summary>
        public int? ResetTicketBalance;
        public int ResetsToday, ResetDailyCap;
        public string ResetStatus, ResetReason;

        /// <summary>
        /// Account path: expects mode "dev-account", rejects a RESERVED battle status and validates
        /// replays with ValidateAccount.
        /// </summary>
        public static ArenaAccountBattleResponse Parse(JObject root, string operation) =>
            ParseMode(root, operation, false);
        /// <summary>
        /// Client path: expects mode "dev-client", also accepts RESERVED battles with a client
        /// ticket, and validates replays with ValidateClient.
        /// </summary>
        public static ArenaAccountBattleResponse ParseClient(JObject root, string operation) =>
            ParseMode(root, operation, true);

        private static ArenaAccountBattleResponse ParseMode(JObject root, string operation, bool client)
        {
            // Runs first, so a null root or one whose compact JSON is longer than the cap fails
            // before any field is read.
            Require(root != null && root.ToString(Newtonsoft.Json.Formatting.None).Length <= 12000000, "size");
            Require(Integer(root["schemaVersion"], 1, 1) == 1 &&
                Text(root["projectId"], 64) == ArenaEnvironment.ProjectId, "mode");
            var expectedMode = client ? "dev-client" : "dev-account";
            // rewardsEnabled must be present and be the JSON boolean false; a missing field, a
            // string or true all fail.
            Require(Text(root["mode"], 64) == expectedMode &&
                root["rewardsEnabled"]?.Type == JTokenType.Boolean && !(bool)root["rewardsEnabled"], "mode");
            var result = new ArenaAccountBattleResponse { SeasonId = Season(root["seasonId"]) };
            if (root["practiceMode"] != null)
            {
                // Older responses omit this field.
                Require(root["practiceMode"].Type == JTokenType.Boolean, "practice mode");
                result.PracticeMode = root["practiceMode"].Value<bool>();
            }
            // Short circuit for a battle with status NOT_FOUND: only seasonId, practiceMode and
            // commandId are read, and Account stays null.
            if (operation == "battle" && (string)root["status"] == "NOT_FOUND")
            {
                result.CommandId = Key(root["commandId"]);
                result.Status = "NOT_FOUND";
                return result;
            }
            // Only a state call may send an explicit JSON null account, meaning the season has not
            // started; for other operations, or when account is absent, AccountValue throws.
            result.SeasonNotStarted = operation == "state" && root["account"]?.Type == JTokenType.Null;
            result.Account = result.SeasonNotStarted ? null : AccountValue(root["account"]);
            result.ServerNow = OptionalInstant(root["serverNow"]);
            result.SeasonStartsAt = OptionalInstant(root["startsAt"]);
            result.SeasonEndsAt = OptionalInstant(root["endsAt"]);
            result.NextSeasonStartsAt = OptionalInstant(root["nextStartsAt"]);
            var tickets = root["resetTickets"];
            // resetTickets is optional for every operation; when present it must be an object, and
            // all three counters become required.
            if (tickets != null && tickets.Type != JTokenType.Null)
            {
                Require(tickets is JObject, "reset tickets");
                result.ResetTicketBalance = (int)Integer(tickets["balance"], 0, 9999);
                result.ResetsToday = (int)Integer(tickets["resetsToday"], 0, 100);
                result.ResetDailyCap = (int)Integer(tickets["dailyCap"], 0, 100);
            }

            if (operation == "state")
            {
                var pending = root["pendingCommand"];
                if (pending != null && pending.Type != JTokenType.Null)
                {
                    Require(pending is JObject, "pending");
                    result.PendingSeasonId = Season(pending["seasonId"]);
                    result.PendingCommandId = Key(pending["commandId"]);
                }
                var latest = root["latestCommand"];
                if (latest != null && latest.Type != JTokenType.Null)
                {
                    Require(latest is JObject, "latest");
                    var state = Text(latest["state"], 32);
                    Require(state == "RESERVED" || state == "FINALIZED" || state == "CANCELLED", "latest state");
                    // A cancelled latest command leaves LatestSeasonId and LatestCommandId null,
                    // even if the record carries ids.
                    if (state != "CANCELLED")
                    {
                        result.LatestSeasonId = Season(latest["seasonId"]);
                        result.LatestCommandId = Key(latest["commandId"]);
                    }
                }
            }
            else if (operation == "candidates")
            {
                var offer = root["offer"] as JObject;
                Require(offer != null, "offer");
                result.OfferId = Key(offer["offerId"]);
                result.ExpiresAt = Integer(offer["expiresAt"], 0, 253402300799999);
                var candidates = offer["candidates"] as JArray;
                // An offer with more than three candidates is rejected as a whole, not trimmed.
                Require(candidates != null && candidates.Count <= 3, "candidates");
                var ids = new HashSet<string>(StringComparer.Ordinal);
                var uids = new HashSet<string>(StringComparer.Ordinal);
                // Require inside this lambda runs while ToArray enumerates, so the first bad
                // candidate throws out of ParseMode.
                result.Opponents = candidates.Select(item =>
                {
                    Require(item is JObject, "candidate");
                    var row = new ArenaAccountOpponent {
                        CandidateId = Key(item["candidateId"]), Uid = Key(item["uid"]),
                        Nickname = Text(item["nickname"], 100), Power = Text(item["power"], 512),
                        Difficulty = Text(item["difficulty"], 16), Rank = (int)Integer(item["rank"], 0, 1000000) };
                    // HashSet.Add returns false for a repeat, so two candidates with the same
                    // candidateId or the same uid fail the whole offer.
                    Require(ids.Add(row.CandidateId) && uids.Add(row.Uid) &&
                        new[] { "easy", "equal", "challenge" }.Contains(row.Difficulty), "candidate identity");
                    // Power is kept as the original string but must parse with the invariant
                    // culture as a finite, non-negative number; for example "1234.5" passes, while
                    // "-1" and "NaN" fail.
                    Require(double.TryParse(row.Power, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
                        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0, "power");
                    // skillIds may be absent, which leaves the empty array. If present it must be
                    // an array of at most six non-negative integers.
                    if (item["skillIds"] != null)
                    {
                        var skills = item["skillIds"] as JArray;
                        Require(skills != null && skills.Count <= 6, "skillIds");
                        row.SkillIds = skills.Select(id => (int)Integer(id, 0, int.MaxValue)).ToArray();
                    }
                    var appearance = ArenaPublicAppearanceSnapshot.ParseOrNull(item["appearance"]);
                    // An appearance whose Uid differs from the candidate's uid is dropped to null
                    // rather than failing the candidate.
                    row.Appearance = appearance?.Uid == row.Uid ? appearance : null;
                    return row;
                }).ToArray();
            }
            else if (operation == "battle")
            {
                result.CommandId = Key(root["commandId"]);
                result.Status = Text(root["status"], 32);
                // RESERVED is accepted only on the client path; any other status string throws.
                Require(result.Status == "PENDING" || result.Status == "FINALIZED" ||
                    result.Status == "CANCELLED" || (client && result.Status == "RESERVED"), "status");
                if (result.Status == "RESERVED")
                {
                    result.ClientTicket = ArenaClientBattleTicket.Parse(root["ticket"] as JObject);
                }
                if (result.Status != "FINALIZED")
                {
                    // For every status other than FINALIZED the replay must be absent or JSON
                    // null.
                    Require(root["replay"] == null || root["replay"].Type == JTokenType.Null, "pending replay");
                }
                else
                {
                    result.DefenderUid = Key(root["defenderUid"]);
                    result.DefenderAppearance = ArenaPublicAppearanceSnapshot.ParseOrNull(root["defenderAppearance"]);
                    // As with candidates, a defender appearance whose Uid does not match
                    // defenderUid is discarded instead of rejected.
                    if (result.DefenderAppearance?.Uid != result.DefenderUid) result.DefenderAppearance = null;
                    Require(root["replay"] is JObject, "replay");
                    // The replay is deserialized with type-name handling off and nesting capped at
                    // 24, then handed to the mode's validator.
                    result.Replay = root["replay"].ToObject<ArenaReplayData>(Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings {
                        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None, MaxDepth = 24 }));
                    if (client) ArenaReplayValidation.ValidateClient(result.Replay);
                    else ArenaReplayValidation.ValidateAccount(result.Replay);
                    var receipt = root["receipt"] as JObject;
                    Require(receipt != null, "receipt");
                    result.RatingBefore = (int)Integer(receipt["ratingBefore"], 1000, int.MaxValue);
                    result.RatingAfter = (int)Integer(receipt["ratingAfter"], 1000, int.MaxValue);
                    result.RatingDelta = (int)Integer(receipt["ratingDelta"], int.MinValue + 1, int.MaxValue);
                    result.CoinsAwarded = (int)Integer(receipt["coinsAwarded"], 0, 1000000000);
                    // Added as long so an extreme delta cannot overflow int; for example 1200 +
                    // (-15) must equal 1185.
                    Require(result.RatingBefore + (long)result.RatingDelta == result.RatingAfter, "receipt delta");
                    // The receipt must agree with the replay's outcome, reason and durationMs, so
                    // the receipt and replay cannot describe different battles.
                    Require(Text(receipt["outcome"], 16) == result.Replay.result.outcome &&
                        Text(receipt["reason"], 128) == result.Replay.result.reason &&
                        Integer(receipt["durationMs"], 0, 45000) == result.Replay.durationMs, "receipt replay");
                }
            }
            else if (operation == "reset")
            {
                result.CommandId = Key(root["commandId"]);
                var reset = root["reset"] as JObject;
                Require(reset != null, "reset");
                result.ResetStatus = Text(reset["status"], 16);
                Require(result.ResetStatus == "APPLIED" || result.ResetStatus == "REJECTED", "reset status");
                // reset.reason is optional: absent or JSON null gives null, otherwise it must be
                // text of at most 32 characters.
                result.ResetReason = reset["reason"] == null || reset["reason"].Type == JTokenType.Null ? null : Text(reset["reason"], 32);
            }
            else throw new ArgumentException("Unknown Arena account operation.");
            return result;
        }

        /// <summary>
        /// Converts the account object and checks that the attempt counters agree with each other.
        /// </summary>
        private static ArenaAccountSummary AccountValue(JToken value)
        {
            Require(value is JObject, "account");
            // Preserve compatibility with responses from before dynamic daily attempts.
            var legacy = value["dailyLimit"] == null && value["used"] == null;
            var limit = legacy ? ArenaAccountSummary.DefaultDailyLimit :
                (int)Integer(value["dailyLimit"], 1, ArenaAccountSummary.MaximumDailyLimit);
            var remaining = (int)Integer(value["remaining"], 0, ArenaAccountSummary.MaximumDailyLimit);
            // Legacy example: limit 3 and remaining 1 give used 2. If remaining exceeds 3, used is
            // negative and the check below throws.
            var used = legacy ? limit - remaining : (int)Integer(value["used"], 0, ArenaAccountSummary.MaximumDailyLimit);
            // Remaining must equal limit minus used, floored at 0; for example limit 5 with used 7
            // needs remaining 0.
            Require(used >= 0 && used <= ArenaAccountSummary.MaximumDailyLimit &&
                remaining == Math.Max(0, limit - used), "account attempts");
            return new ArenaAccountSummary { Rating = (int)Integer(value["rating"], 1000, int.MaxValue),
                Wins = (int)Integer(value["wins"], 0, int.MaxValue),
                Coins = (int)Integer(value["coins"], 0, 1000000000),
                DailyLimit = limit, Used = used,
                Remaining = remaining, Revision = Integer(value["revision"], 0, 9007199254740991) };
        }
        /// <summary>
        /// Absent or JSON null gives 0; any present value must be a bounded whole number.
        /// </summary>
        private static long OptionalInstant(JToken value) =>
            value == null || value.Type == JTokenType.Null ? 0 : Integer(value, 0, 253402300799999);
        /// <summary>
        /// Accepts JSON integer or float tokens and reads them as a double. A float must be whole,
        /// so 3.0 gives 3, while 3.5 and the string "3" are rejected.
        /// </summary>
        private static long Integer(JToken value, long min, long max)
        {
            Require(value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float), "integer");
            var d = value.Value<double>();
            Require(!double.IsNaN(d) && !double.IsInfinity(d) && d == Math.Truncate(d) && d >= min && d <= max, "bounds");
            return (long)d;
        }
        /// <summary>
        /// A JSON string of 1 to maximum characters; a number is never read as text.
        /// </summary>
        private static string Text(JToken value, int maximum)
        {
            Require(value != null && value.Type == JTokenType.String, "text");
            var text = value.Value<string>();
            Require(text.Length > 0 && text.Length <= maximum, "text length");
            return text;
        }
        /// <summary>
        /// Text of 1 to 128 characters that contains none of the characters . # $ [ ] /.
        /// </summary>
        private static string Key(JToken value)
        {
            var text = Text(value, 128);
            Require(!text.Any(c => ".#$[]/".Contains(c)), "key");
            return text;
        }
        /// <summary>
        /// Requires exactly the yyyy-MM-dd form with a year of at least 1970, and returns the
        /// original text rather than the parsed date.
        /// </summary>
        private static string Season(JToken value)
        {
            var text = Text(value, 10);
            Require(DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var season) &&
                season.Year >= 1970, "season");
            return text;
        }
        /// <summary>
        /// Single failure point for all parsing: the field tag goes into the ArgumentException
        /// message.
        /// </summary>
        private static void Require(bool valid, string field)
        {
            if (!valid) throw new ArgumentException("Invalid Arena account response: " + field);
        }
    }

    /// <summary>
    /// Record that the pending store saves and restores. Decode requires CommandId and requires
    /// OfferId and CandidateId to be both set or both null.
    /// </summary>
    public sealed class ArenaAccountPendingCommand
    {
        public string SeasonId, CommandId, OfferId, CandidateId, DefenderUid;
        public bool Rejected, Acknowledged;
    }

    /// <summary>Player-private recovery data, keyed by a hash of the player uid.</summary>
    public sealed class ArenaAccountPlayerPrefsPendingStore : IArenaAccountPendingStore
    {
        /// <summary>
        /// Lower-case SHA-256 hex of the UTF-8 uid, after a fixed prefix; an invalid uid throws
        /// before any PlayerPrefs access.
        /// </summary>
        private static string Key(string uid)
        {
            if (!ValidKey(uid)) throw new ArgumentException("Invalid recovery identity.");
            // The key is a hash, never the raw user ID.
            using var sha = System.Security.Cryptography.SHA256.Create();
            return "arena.dev.pending.v1." + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uid))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Non-blank, at most 128 characters, no control characters and none of . # $ [ ] /.
        /// </summary>
        private static bool ValidKey(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && !value.Any(c => char.IsControl(c) || ".#$[]/".Contains(c));
        /// <summary>
        /// JSON null gives null; a missing field, a non-string or an invalid key throws.
        /// </summary>
        private static string Optional(JObject value, string key)
        {
            if (value[key]?.Type == JTokenType.Null) return null;
            if (value[key]?.Type != JTokenType.String || !ValidKey((string)value[key])) throw new ArgumentException("Invalid recovery field.");
            return (string)value[key];
        }

        /// <summary>Validates the exact local record boundary without a MonoBehaviour.</summary>
        public static ArenaAccountPendingCommand Decode(string json, string uid)
        {
            // An empty or missing stored string means no pending command, not an error.
            if (string.IsNullOrEmpty(json)) return null;
            if (json.Length > 2048) throw new ArgumentException("Recovery record too large.");
            var value = JObject.Parse(json);
            // Exact schema: a tampered row must never decode as valid recovery.
            if (value.Count != 10 || value["schemaVersion"]?.Type != JTokenType.Integer ||
                (int)value["schemaVersion"] != 1 || value["projectId"]?.Value<string>() != ArenaEnvironment.ProjectId ||
                value["uid"]?.Value<string>() != uid || value["rejected"]?.Type != JTokenType.Boolean ||
                value["acknowledged"]?.Type != JTokenType.Boolean) throw new ArgumentException("Invalid recovery record.");
            var season = (string)value["seasonId"];
            if (!DateTime.TryParseExact(season, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day) || day.Year < 1970) throw new ArgumentException("Invalid recovery season.");
            var command = new ArenaAccountPendingCommand {
                SeasonId = season, CommandId = Optional(value, "commandId"), OfferId = Optional(value, "offerId"),
                CandidateId = Optional(value, "candidateId"), DefenderUid = Optional(value, "defenderUid"),
                Rejected = (bool)value["rejected"], Acknowledged = (bool)value["acknowledged"] };
            // A record without a command id, or with only one of offerId and candidateId, is
            // treated as incomplete.
            if (command.CommandId == null || (command.OfferId == null) != (command.CandidateId == null))
                throw new ArgumentException("Incomplete recovery record.");
            return command;
        }

        /// <summary>Produces the exact envelope that Decode accepts.</summary>
        public static string Encode(string uid, ArenaAccountPendingCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            var json = new JObject {["schemaVersion"]=1, ["projectId"]=ArenaEnvironment.ProjectId, ["uid"]=uid,
                ["seasonId"]=command.SeasonId, ["commandId"]=command.CommandId, ["offerId"]=command.OfferId,
                ["candidateId"]=command.CandidateId, ["defenderUid"]=command.DefenderUid,
                ["rejected"]=command.Rejected, ["acknowledged"]=command.Acknowledged}.ToString(Newtonsoft.Json.Formatting.None);
            // The result is discarded. The call exists so that Encode throws on any command that
            // Decode would later reject.
            Decode(json, uid);
            return json;
        }

        /// <summary>
        /// Key throws for an invalid uid; a missing entry reads as an empty string, and Decode
        /// turns that into null.
        /// </summary>
        public ArenaAccountPendingCommand Read(string uid)
        {
            return Decode(PlayerPrefs.GetString(Key(uid), ""), uid);
        }
        public void Save(string uid, ArenaAccountPendingCommand command)
        {
            // Encoding before SetString means an invalid command throws and leaves the stored
            // record unchanged.
            var json = Encode(uid, command);
            PlayerPrefs.SetString(Key(uid), json); PlayerPrefs.Save();
        }
        public void Clear(string uid)
        {
            PlayerPrefs.DeleteKey(Key(uid)); PlayerPrefs.Save();
        }
    }
}
