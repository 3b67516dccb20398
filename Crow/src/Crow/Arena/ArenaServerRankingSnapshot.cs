/*
 * Parses arena ranking JSON into an immutable snapshot of ranked rows plus the caller's own row.
 * Parse accepts schema 1, or schema 2 which adds podiumAppearances. ParseAccount accepts only
 * schema 3, which adds podiumAppearances and a mode field. Both routes go through ParseVersion,
 * which validates the top-level fields and reads up to 100 rows via ReadEntry, requiring ranks
 * 1..n and unique uids. It then cross-checks the optional ownEntry against those rows. Malformed
 * data throws ArgumentException, except podium appearances, which fall back to an empty list
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Immutable ranking row with an internal constructor. Power stays as the validated text from
    /// the response.
    /// </summary>
    public sealed class ArenaServerRankingEntry
    {
        public int Rank { get; }
        public string Uid { get; }
        public string Nickname { get; }
        public int Rating { get; }
        public int Wins { get; }
        public long ReachedAt { get; }
        public string Power { get; }
        internal ArenaServerRankingEntry(int rank, string uid, string nickname, int rating,
            int wins, long reachedAt, string power)
        { Rank = rank; Uid = uid; Nickname = nickname; Rating = rating; Wins = wins;
            ReachedAt = reachedAt; Power = power; }
    }

    public sealed class ArenaServerRankingSnapshot
    {
        /// <summary>
        /// The powerSource field must equal this string exactly.
        /// </summary>
        public const string PowerSource = "legacy-battle-score-dev-unverified";
        /// <summary>
        /// Largest accepted numeric value of an entry's power string.
        /// </summary>
        public const double MaximumBattleScore = 1e18;
        private const long MaximumTimestamp = 253402300799999L;
        /// <summary>
        /// Unsigned decimal with no leading zeros except a lone 0, and an optional fraction and
        /// exponent. For example, "12.5e3" matches, while "012", "+5" and "1." do not.
        /// </summary>
        private static readonly Regex PowerPattern = new Regex(
            @"^(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant);

        public string SeasonId { get; }
        public long StartsAt { get; }
        public long EndsAt { get; }
        public int TotalCount { get; }
        public string RequestedUid { get; }
        /// <summary>
        /// Stored as given and not validated here. Parse defaults it to -1.
        /// </summary>
        public int RequestedAccountGeneration { get; }
        public IReadOnlyList<ArenaPublicAppearanceSnapshot> PodiumAppearances { get; }
        public IReadOnlyList<ArenaServerRankingEntry> Entries { get; }
        /// <summary>
        /// Null when ownEntry is JSON null. It may carry a rank beyond the returned rows.
        /// </summary>
        public ArenaServerRankingEntry OwnEntry { get; }

        private ArenaServerRankingSnapshot(string season, long starts, long ends, int total,
            string uid, ArenaServerRankingEntry[] entries, ArenaServerRankingEntry own,
            int generation, ArenaPublicAppearanceSnapshot[] appearances)
        { SeasonId = season; StartsAt = starts; EndsAt = ends; TotalCount = total; RequestedUid = uid;
            Entries = Array.AsReadOnly(entries); OwnEntry = own; RequestedAccountGeneration = generation;
            PodiumAppearances = Array.AsReadOnly(appearances); }

        public static ArenaServerRankingSnapshot Parse(
            JObject value, string expectedUid, int requestedAccountGeneration = -1)
        { return ParseVersion(value, expectedUid, requestedAccountGeneration, false); }
        public static ArenaServerRankingSnapshot ParseAccount(
            JObject value, string expectedUid, int requestedAccountGeneration)
        { return ParseVersion(value, expectedUid, requestedAccountGeneration, true); }
        private static ArenaServerRankingSnapshot ParseVersion(
            JObject value, string expectedUid, int requestedAccountGeneration, bool account)
        {
            if (value == null || string.IsNullOrWhiteSpace(expectedUid)) throw Invalid();
            // With account set the schema must be exactly 3, otherwise it may be 1 or 2.
            var schema = Integer(value, "schemaVersion", account ? 3 : 1, account ? 3 : 2);
            var baseFields = new[] { "schemaVersion", "projectId", "seasonId", "startsAt", "endsAt",
                "totalCount", "entries", "ownEntry", "combatEnabled", "rewardsEnabled", "powerSource" };
            // Schema 1 must have exactly the 11 base keys, and schema 2 adds podiumAppearances.
            // Account responses add both podiumAppearances and mode.
            RequireFields(value, account ? baseFields.Concat(new[] { "podiumAppearances", "mode" }).ToArray()
                : (schema == 2 ? baseFields.Concat(new[] { "podiumAppearances" }).ToArray() : baseFields));
            if (account && String(value, "mode", 32) != "dev-account") throw Invalid();
            // combatEnabled must equal the account flag, true for account responses and false
            // otherwise. rewardsEnabled must always be false. Both must be real JSON booleans.
            if (String(value, "projectId", 128) != ArenaEnvironment.ProjectId
                || String(value, "powerSource", 128) != PowerSource
                || value["combatEnabled"].Type != JTokenType.Boolean
                || value["combatEnabled"].Value<bool>() != account
                || value["rewardsEnabled"].Type != JTokenType.Boolean
                || value["rewardsEnabled"].Value<bool>())
                throw Invalid();
            var season = String(value, "seasonId", 10);
            if (!DateTime.TryParseExact(season, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                || parsedDate.Year < 1970) throw Invalid();
            var starts = Integer(value, "startsAt", 0, MaximumTimestamp);
            // endsAt is capped by its own constant, lower than the other timestamps, and must
            // exceed startsAt.
            var ends = Integer(value, "endsAt", starts + 1, 253402268399999L);
            var total = (int)Integer(value, "totalCount", 0, int.MaxValue);
            // The rows must number min(totalCount, 100). For example, total 250 needs 100 rows and
            // total 7 needs 7.
            if (!(value["entries"] is JArray items)
                || items.Count != Math.Min(total, 100)) throw Invalid();
            var parsed = new ArenaServerRankingEntry[items.Count];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < items.Count; index++)
            {
                parsed[index] = ReadEntry(items[index] as JObject, total);
                // Row i must carry rank i + 1, so the list is exactly 1, 2, 3 and so on, with no
                // uid repeated.
                if (parsed[index].Rank != index + 1 || !seen.Add(parsed[index].Uid)) throw Invalid();
            }
            // A value that is neither null nor an object reaches ReadEntry as null and throws.
            var own = value["ownEntry"].Type == JTokenType.Null ? null : ReadEntry(value["ownEntry"] as JObject, total);
            var returned = parsed.FirstOrDefault(entry => entry.Uid == expectedUid);
            // The own row must belong to expectedUid. If its rank lies within the returned rows,
            // that row must match it field by field. For example, with 100 rows, own rank 150 is
            // only uid-checked, while own rank 5 must equal rows[4].
            if (own != null && (own.Uid != expectedUid
                || (own.Rank <= parsed.Length && !Same(own, parsed[own.Rank - 1]))))
                throw Invalid();
            // If expectedUid appears among the rows, ownEntry must be present and identical to
            // that row.
            if (returned != null && (own == null || !Same(own, returned))) throw Invalid();
            return new ArenaServerRankingSnapshot(season, starts, ends, total, expectedUid, parsed, own,
                requestedAccountGeneration,
                schema >= 2 ? ReadAppearances(value["podiumAppearances"], parsed) : Array.Empty<ArenaPublicAppearanceSnapshot>());
        }

        /// <summary>
        /// Lenient reader. A non-array or more than three items gives an empty result. An item that
        /// fails to parse or whose uid is not among the first three rows is skipped. A uid seen
        /// twice discards all appearances.
        /// </summary>
        private static ArenaPublicAppearanceSnapshot[] ReadAppearances(
            JToken token, ArenaServerRankingEntry[] entries)
        {
            if (!(token is JArray items) || items.Count > 3)
                return Array.Empty<ArenaPublicAppearanceSnapshot>();
            var allowed = new HashSet<string>(
                entries.Take(3).Select(entry => entry.Uid), StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var parsed = new List<ArenaPublicAppearanceSnapshot>();
            foreach (var item in items)
            {
                var appearance = ArenaPublicAppearanceSnapshot.ParseOrNull(item);
                if (appearance == null || !allowed.Contains(appearance.Uid)) continue;
                if (!seen.Add(appearance.Uid))
                    return Array.Empty<ArenaPublicAppearanceSnapshot>();
                parsed.Add(appearance);
            }
            return parsed.ToArray();
        }

        /// <summary>
        /// uid must be non-blank, but nickname may be empty or whitespace. rating must be at least
        /// 1000 and wins at least 0. rank runs from 1 to total. power must match PowerPattern and
        /// parse to a value above 0 and at most MaximumBattleScore, so "0" passes the pattern but
        /// is rejected.
        /// </summary>
        private static ArenaServerRankingEntry ReadEntry(JObject value, int total)
        {
            if (value == null) throw Invalid();
            RequireFields(value, "rank", "uid", "nickname", "rating", "wins", "reachedAt", "power");
            var uid = String(value, "uid", 128);
            var nickname = String(value, "nickname", 100);
            if (string.IsNullOrWhiteSpace(uid)) throw Invalid();
            var power = String(value, "power", 128);
            if (!PowerPattern.IsMatch(power) || !double.TryParse(power,
                NumberStyles.Float,
                CultureInfo.InvariantCulture, out var numeric)
                || double.IsNaN(numeric) || double.IsInfinity(numeric) || numeric <= 0
                || numeric > MaximumBattleScore) throw Invalid();
            return new ArenaServerRankingEntry((int)Integer(value, "rank", 1, total), uid, nickname,
                (int)Integer(value, "rating", 1000, int.MaxValue),
                (int)Integer(value, "wins", 0, int.MaxValue), Integer(value, "reachedAt", 0, MaximumTimestamp), power);
        }

        /// <summary>
        /// Power is compared as text, so "1e3" and "1000" count as different rows.
        /// </summary>
        private static bool Same(ArenaServerRankingEntry a, ArenaServerRankingEntry b)
        {
            return a.Rank == b.Rank && a.Uid == b.Uid && a.Nickname == b.Nickname
                && a.Rating == b.Rating
                && a.Wins == b.Wins && a.ReachedAt == b.ReachedAt && a.Power == b.Power;
        }

        /// <summary>
        /// Exact key count plus presence of each key. A key holding JSON null still passes this
        /// check.
        /// </summary>
        private static void RequireFields(JObject value, params string[] keys)
        {
            if (value.Count != keys.Length || keys.Any(key => value[key] == null)) throw Invalid();
        }

        private static string String(JObject value, string key, int maximum)
        {
            if (!(value[key] is JToken token) || token.Type != JTokenType.String) throw Invalid();
            var text = token.Value<string>();
            if (text == null || text.Length > maximum) throw Invalid();
            return text;
        }

        /// <summary>
        /// Float tokens must be whole numbers within range. Integer tokens are reparsed from their
        /// text as long, so a value outside long's range fails the parse and throws.
        /// </summary>
        private static long Integer(JObject value, string key, long minimum, long maximum)
        {
            if (value[key] is JToken token && token.Type == JTokenType.Float)
            {
                var number = token.Value<double>();
                if (double.IsNaN(number) || double.IsInfinity(number)
                    || number != Math.Truncate(number)
                    || number < minimum || number > maximum) throw Invalid();
                return (long)number;
            }
            if (!(value[key] is JToken integer) || integer.Type != JTokenType.Integer
                || !long.TryParse(integer.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var parsed)
                || parsed < minimum || parsed > maximum) throw Invalid();
            return parsed;
        }

        /// <summary>
        /// One message covers every failure in this parser.
        /// </summary>
        private static ArgumentException Invalid()
        {
            return new ArgumentException("Invalid Dev Arena ranking response.");
        }
    }
}
