/*
 * Checks one page of a player's arena attack history, arriving as a JObject, against a fixed
 * response shape, and wraps it in an immutable snapshot. ArenaBattleHistoryView then draws that
 * snapshot into a pool of rows. Parse is the only public way to build a snapshot, and it throws
 * ArgumentException on any deviation. WithOpponentUids and WithLocalRecordings each build a new
 * snapshot with rebuilt entries and leave the original untouched. The view reuses row objects
 * between calls, so the row list keeps growing up to the record cap and is never shrunk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Crow;

namespace Crow.Arena
{
    public sealed class ArenaBattleHistorySnapshot
    {
        public const int MaxRecords = 20;
        /// <summary>
        /// Inclusive upper bound for a row's updatedAt value. The lower bound is 1.
        /// </summary>
        private const long MaximumTimestamp = 253402300799999L;
        /// <summary>
        /// The \A and \z anchors make the whole string match, so a trailing newline is rejected
        /// where $ would allow it. Only 1 to 128 ASCII letters, digits, underscores or hyphens
        /// pass.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex("\\A[A-Za-z0-9_-]{1,128}\\z", RegexOptions.CultureInvariant);
        public int SchemaVersion { get; }
        public string ProjectId { get; }
        public string Mode { get; }
        public string SeasonId { get; }
        public string Status { get; }
        public string Code { get; }
        public string Direction { get; }
        public int Limit { get; }
        public bool LatestOnly { get; }
        public string RequestedUid { get; }
        public int RequestedAccountGeneration { get; }
        public IReadOnlyList<ArenaBattleHistoryEntry> Records { get; }
        /// <summary>
        /// Fills schema, project, mode, status, direction, limit and latestOnly with the same
        /// constants that Parse demands, so every snapshot looks like a valid response.
        /// </summary>
        private ArenaBattleHistorySnapshot(
            string seasonId,
            string code,
            string uid,
            int generation,
            ArenaBattleHistoryEntry[] records)
        {
            SchemaVersion = 1;
            ProjectId = ArenaEnvironment.ProjectId;
            Mode = "dev-attack-history";
            SeasonId = seasonId;
            Status = "OK";
            Code = code;
            Direction = "attack";
            Limit = MaxRecords;
            LatestOnly = true;
            RequestedUid = uid;
            RequestedAccountGeneration = generation;
            Records = Array.AsReadOnly(records);
        }
        /// <summary>
        /// Matches rows to uids by BattleId. A row with no entry in the map keeps its current
        /// OpponentUid, and a null or empty map returns this same instance. Row order and the
        /// IsLocalRecording flag carry over unchanged.
        /// </summary>
        internal ArenaBattleHistorySnapshot WithOpponentUids(
            IReadOnlyDictionary<string, string> uids)
        {
            if (uids is null || uids.Count == 0) return this;
            var identified = Records.Select(row =>
            {
                string uid;
                return new ArenaBattleHistoryEntry(
                    row.BattleId,
                    row.SeasonId,
                    row.UpdatedAt,
                    row.OpponentName,
                    row.Outcome,
                    row.RatingBefore,
                    row.RatingDelta,
                    row.RatingAfter,
                    row.OpponentGuildName,
                    row.IsLocalRecording,
                    uids.TryGetValue(row.BattleId, out uid) ? uid : row.OpponentUid);
            }).ToArray();
            return new ArenaBattleHistorySnapshot(
                SeasonId, Code, RequestedUid, RequestedAccountGeneration, identified);
        }
        /// <summary>
        /// Replaces every row's flag with set membership, so a row that was flagged but is missing
        /// from ids ends up unflagged. Unlike WithOpponentUids, it always builds a new snapshot.
        /// </summary>
        internal ArenaBattleHistorySnapshot WithLocalRecordings(ISet<string> ids)
        {
            var flagged = Records.Select(row => new ArenaBattleHistoryEntry(
                row.BattleId,
                row.SeasonId,
                row.UpdatedAt,
                row.OpponentName,
                row.Outcome,
                row.RatingBefore,
                row.RatingDelta,
                row.RatingAfter,
                row.OpponentGuildName,
                ids.Contains(row.BattleId),
                row.OpponentUid)).ToArray();
            return new ArenaBattleHistorySnapshot(
                SeasonId, Code, RequestedUid, RequestedAccountGeneration, flagged);
        }
        /// <summary>
        /// Reads one latest-only page of attack history as HistoryEnvelope writes it. Every row
        /// belongs to the page's season, battle ids are unique, ratings add up (before + delta =
        /// after), and the code says whether there are rows. Anything else throws.
        /// </summary>
        public static ArenaBattleHistorySnapshot Parse(JObject value, string uid, int generation)
        {
            // The caller's uid and generation are checked first, so a bad request fails before the
            // body is inspected.
            if (!Key(uid) || generation < 0) throw Invalid();
            // The field count must match exactly, so an extra top-level key fails just like a
            // missing one.
            RequireFields(value, "schemaVersion", "projectId", "mode", "seasonId", "status", "code",
                "direction", "limit", "latestOnly", "records");
            // latestOnly must be a real JSON boolean that is true. A string such as "true" fails
            // the type check.
            if (Integer(value["schemaVersion"], 1, 1) != 1 ||
                Text(value["projectId"], 128) != ArenaEnvironment.ProjectId ||
                Text(value["mode"], 32) != "dev-attack-history" ||
                Text(value["status"], 16) != "OK" ||
                Text(value["direction"], 16) != "attack" ||
                Integer(value["limit"], MaxRecords, MaxRecords) != MaxRecords ||
                value["latestOnly"].Type != JTokenType.Boolean || !value["latestOnly"].Value<bool>())
                throw Invalid();
            string seasonId = Season(value["seasonId"]);
            string code = Text(value["code"], 32);
            JArray array = value["records"] as JArray;
            // The code must agree with the row count. For example, 0 rows requires "NO_HISTORY"
            // and 3 rows require "HISTORY_READY".
            if (array is null || array.Count > MaxRecords ||
                code != (array.Count == 0 ? "NO_HISTORY" : "HISTORY_READY"))
                throw Invalid();
            var records = new ArenaBattleHistoryEntry[array.Count];
            // Uses ordinal comparison, so ids that differ only by case count as distinct.
            var battleIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < array.Count; i++)
            {
                // A row that is not an object becomes null here, and RequireFields then throws. An
                // explicit JSON null guild is a JValue rather than a C# null, so it takes the
                // second branch, where Text rejects it as not a string.
                var row = array[i] as JObject;
                // opponentGuildName is optional.
                if (row?["opponentGuildName"] is null)
                    RequireFields(row, "battleId", "seasonId", "direction", "updatedAt", "opponentName",
                        "outcome", "ratingBefore", "ratingDelta", "ratingAfter");
                else
                    RequireFields(row, "battleId", "seasonId", "direction", "updatedAt", "opponentName",
                        "outcome", "ratingBefore", "ratingDelta", "ratingAfter", "opponentGuildName");
                string battleId = Text(row["battleId"], 128);
                string outcome = Text(row["outcome"], 8);
                string opponent = Text(row["opponentName"], 100);
                // HashSet.Add returns false for a battle id already seen, which rejects duplicates
                // within the page.
                if (!Key(battleId) || !battleIds.Add(battleId) || Season(row["seasonId"]) != seasonId ||
                    Text(row["direction"], 16) != "attack" || opponent.Any(char.IsControl) ||
                    (outcome != "win" && outcome != "loss" && outcome != "draw"))
                    throw Invalid();
                int before = (int)Integer(row["ratingBefore"], 1000, int.MaxValue);
                // The range stops one above int.MinValue, so negating a delta can never overflow.
                int delta = (int)Integer(row["ratingDelta"], int.MinValue + 1, int.MaxValue);
                int after = (int)Integer(row["ratingAfter"], 1000, int.MaxValue);
                // The sum is done in long so that values near int.MaxValue can't wrap. For
                // example, 1200 + (-15) must equal 1185.
                if (before + (long)delta != after) throw Invalid();
                string guild = null;
                if (row["opponentGuildName"] is not null)
                {
                    guild = Text(row["opponentGuildName"], 64);
                    if (string.IsNullOrWhiteSpace(guild) || guild.Any(char.IsControl)) throw Invalid();
                }
                records[i] = new ArenaBattleHistoryEntry(battleId, seasonId,
                    Integer(row["updatedAt"], 1, MaximumTimestamp), opponent, outcome,
                    before, delta, after, guild);
            }
            return new ArenaBattleHistorySnapshot(seasonId, code, uid, generation, records);
        }
        /// <summary>
        /// Requires an exact key set: the object holds exactly these names and no others.
        /// </summary>
        private static void RequireFields(JObject value, params string[] names)
        {
            if (value is null || value.Count != names.Length ||
                names.Any(name => value[name] is null))
                throw Invalid();
        }
        /// <summary>
        /// Besides the pattern, it rejects the three names that have special meaning on JavaScript
        /// objects.
        /// </summary>
        private static bool Key(string value)
        {
            return value is not null && KeyPattern.IsMatch(value) &&
                value != "constructor" && value != "prototype" && value != "__proto__";
        }
        private static string Text(JToken token, int maximum)
        {
            // Only real JSON strings pass. Numbers and booleans are not converted to text.
            if (token is not { Type: JTokenType.String })
                throw Invalid();
            string value = token.Value<string>();
            if (value is null || value.Length > maximum)
                throw Invalid();
            return value;
        }
        private static string Season(JToken token)
        {
            string value = Text(token, 10);
            DateTime parsed;
            // An exact yyyy-MM-dd parse also rejects impossible dates such as 2024-02-30.
            if (!DateTime.TryParseExact(
                    value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsed))
                throw Invalid();
            return value;
        }
        private static long Integer(JToken token, long minimum, long maximum)
        {
            // A float token passes only if it is a whole number in range. For example, 20.0 gives
            // 20, while 20.5, NaN or infinity throw.
            if (token is { Type: JTokenType.Float })
            {
                double number = token.Value<double>();
                if (double.IsNaN(number) || double.IsInfinity(number) ||
                    number != Math.Truncate(number) || number < minimum || number > maximum)
                    throw Invalid();
                return (long)number;
            }
            long parsed;
            // Integer tokens go through their text form, so a value too large for long fails
            // TryParse and throws rather than wrapping.
            if (token is not { Type: JTokenType.Integer } ||
                !long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ||
                parsed < minimum || parsed > maximum)
                throw Invalid();
            return parsed;
        }
        private static ArgumentException Invalid()
        {
            return new ArgumentException("Invalid Dev Arena battle history response.");
        }
    }
    public sealed class ArenaBattleHistoryView : MonoBehaviour
    {
        public ScrollRect scroll;
        public ArenaBattleHistoryRow rowTemplate;
        public Text status;
        public Text season;
        public Button refresh;
        private readonly List<ArenaBattleHistoryRow> rows = new List<ArenaBattleHistoryRow>();

        /// <summary>
        /// Shows a snapshot, or nothing when it is null. While loading, the rows stay on screen but
        /// are bound without entries, and refresh is disabled.
        /// </summary>
        public void Render(
            ArenaBattleHistorySnapshot snapshot,
            bool loading,
            string message,
            Action<ArenaBattleHistoryEntry> selected = null)
        {
            int count = snapshot == null ? 0 : snapshot.Records.Count;
            rowTemplate.gameObject.SetActive(false);
            // Rows are created only as needed and never past MaxRecords. Rows left over from a
            // longer earlier page stay in the list but are hidden.
            while (rows.Count < count && rows.Count < ArenaBattleHistorySnapshot.MaxRecords)
            {
                var row = Instantiate(rowTemplate, scroll.content, false);
                row.name = "Battle Record " + (rows.Count + 1);
                rows.Add(row);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].gameObject.SetActive(i < count);
                if (i < count) rows[i].Render(snapshot.Records[i]);
                // Hidden rows, and every row while loading, receive a null entry along with the
                // callback.
                rows[i].BindDetails(i < count && !loading ? snapshot.Records[i] : null, selected);
            }
            // Loading text takes priority, then the caller's message, then the empty-history text
            // when there are no rows. Otherwise the status is empty and gets hidden.
            status.text = loading
                ? ArenaText.Get("History/Loading")
                : message ?? (count == 0 ? ArenaText.Get("History/Empty") : "");
            status.gameObject.SetActive(!string.IsNullOrEmpty(status.text));
            season.text = snapshot == null
                ? ArenaText.Get("History/CurrentSeason")
                : ArenaText.Get("History/Season", snapshot.SeasonId);
            refresh.interactable = !loading;
            // A normalized position of 1 is the top, so an empty list always starts scrolled up.
            if (count == 0) scroll.verticalNormalizedPosition = 1f;
        }
    }
}
