/*
 * Parses a season-rewards JSON object into an immutable snapshot and throws the same
 * ArgumentException on any deviation from the expected shape. Parse demands an exact set of
 * top-level keys, then checks schema, project id, season date, timestamps, phase, and the
 * agreement between configured, revision and policyVersion. It then reads the reward bands in
 * order through ReadBand, passing each band's end rank to the next so that bands climb in rank and
 * never overlap. The small readers Integer, String, Boolean and OptionalHash each enforce one JSON
 * token type and a range or length. BandForRank does lookups on the finished snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public sealed partial class ArenaSeasonRewardsSnapshot
    {
        /// <summary>
        /// Parse rejects a bands array longer than this.
        /// </summary>
        private const int MaximumBands = 20;
        /// <summary>
        /// Each band must hold between 1 and this many reward items.
        /// </summary>
        private const int MaximumItems = 10;
        /// <summary>
        /// Upper bound for both startRank and endRank of every band.
        /// </summary>
        private const int MaximumRank = 10000;
        /// <summary>
        /// Upper bound shared by startsAt, endsAt and serverNow.
        /// </summary>
        private const long MaximumTimestamp = 253402300799999L;
        /// <summary>
        /// Whitelist of accepted costType strings. ReadBand rejects any other string, and a band
        /// may use each type at most once.
        /// </summary>
        private static readonly string[] CostTypes = new[]
        {
            "Gem","SkillStageTicket","CoinStageTicket","TreasureStageTicket","AvatarStageTicket","EquipmentStageTicket"
        };
        public string SeasonId { get; }
        public long StartsAt { get; }
        public long EndsAt { get; }
        /// <summary>
        /// Only range-checked by Parse and never compared with StartsAt or EndsAt.
        /// </summary>
        public long ServerNow { get; }
        public ArenaSeasonRewardPhase Phase { get; }
        public bool Configured { get; }
        public bool Enabled { get; }
        public int Revision { get; }
        public string PolicyVersion { get; }
        public int RequiredMatches { get; }
        public int RequiredUtcDays { get; }
        /// <summary>
        /// Held in ascending rank order with no overlaps, as ReadBand enforces. The list is empty
        /// whenever Enabled is false.
        /// </summary>
        public IReadOnlyList<ArenaSeasonRewardBand> Bands { get; }
        /// <summary>
        /// Comes from the caller's expectedUid, not from the JSON. The rewards state checks it
        /// before it accepts the snapshot.
        /// </summary>
        public string RequestedUid { get; }

        private ArenaSeasonRewardsSnapshot(string seasonId, long startsAt, long endsAt, long serverNow,
            ArenaSeasonRewardPhase phase, bool configured, bool enabled, int revision, string policyVersion,
            int requiredMatches, int requiredUtcDays, ArenaSeasonRewardBand[] bands, string uid)
        {
            SeasonId = seasonId; StartsAt = startsAt; EndsAt = endsAt; ServerNow = serverNow; Phase = phase;
            Configured = configured; Enabled = enabled; Revision = revision; PolicyVersion = policyVersion;
            RequiredMatches = requiredMatches; RequiredUtcDays = requiredUtcDays;
            Bands = Array.AsReadOnly(bands); RequestedUid = uid;
        }

        /// <summary>
        /// Scans the bands in order and returns the first one whose Contains accepts the rank.
        /// Returns null when the rank falls in a gap between bands, lies past the last band, or
        /// there are no bands.
        /// </summary>
        public ArenaSeasonRewardBand BandForRank(int rank)
        {
            foreach (var band in Bands) if (band.Contains(rank)) return band;
            return null;
        }

        public static ArenaSeasonRewardsSnapshot Parse(JObject value, string expectedUid)
        {
            // expectedUid is not compared with anything in the JSON. It only has to be non-blank,
            // and it is then stored as RequestedUid.
            if (value == null || string.IsNullOrWhiteSpace(expectedUid)) throw Invalid();
            // The key count must match exactly, so an unknown extra key makes the response
            // invalid.
            RequireFields(value, "schemaVersion", "projectId", "seasonId", "startsAt", "endsAt", "serverNow", "phase",
                "configured", "revision", "policyVersion", "enabled", "requiredMatches", "requiredUtcDays", "bands");
            if (Integer(value, "schemaVersion", 1, 1) != 1) throw Invalid();
            // Ordinal string equality, so a case difference from ArenaEnvironment.ProjectId is
            // rejected.
            if (String(value, "projectId", 128) != ArenaEnvironment.ProjectId) throw Invalid();
            var seasonId = String(value, "seasonId", 10);
            // The 10-character limit fits the exact yyyy-MM-dd format, and the year must be at
            // least 1970.
            if (!DateTime.TryParseExact(seasonId, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) || parsedDate.Year < 1970) throw Invalid();
            // endsAt's minimum is startsAt + 1, so the window cannot be empty. For example,
            // startsAt 1000 requires endsAt of at least 1001.
            var startsAt = Integer(value, "startsAt", 0, MaximumTimestamp); var endsAt = Integer(value, "endsAt", startsAt + 1, MaximumTimestamp);
            var serverNow = Integer(value, "serverNow", 0, MaximumTimestamp);
            // Matching is case-sensitive, so "live" throws just like an unknown phase.
            var phase = String(value, "phase", 16) switch { "LIVE" => ArenaSeasonRewardPhase.Live, "FROZEN" => ArenaSeasonRewardPhase.Frozen, "SETTLING" => ArenaSeasonRewardPhase.Settling, _ => throw Invalid() };
            var configured = Boolean(value, "configured"); var enabled = Boolean(value, "enabled");
            var revision = (int)Integer(value, "revision", 0, int.MaxValue);
            // The value is either empty or a 64-character lowercase hex string.
            var policy = OptionalHash(value["policyVersion"]);
            // configured must be true exactly when policyVersion is 64 characters and revision is
            // above 0. For example, configured true with an empty policy and revision 3 throws,
            // and so does configured false with revision 2.
            if (configured != (policy.Length == 64) || configured != revision > 0) throw Invalid();
            var matches = (int)Integer(value, "requiredMatches", 1, 512); var days = (int)Integer(value, "requiredUtcDays", 1, 512);
            // A disabled season must send an empty bands array. An enabled season may still send
            // zero bands.
            if (value["bands"] is not JArray bandTokens || bandTokens.Count > MaximumBands || (!enabled && bandTokens.Count != 0)) throw Invalid();
            var bands = new ArenaSeasonRewardBand[bandTokens.Count]; var expected = 0;
            // expected starts at 0, so the first band must start at rank 1 or higher. After a band
            // 1–3, the next must start at 4 or higher, which leaves gaps allowed.
            for (var index = 0; index < bandTokens.Count; index++) { bands[index] = ReadBand(bandTokens[index] as JObject, expected); expected = bands[index].EndRank; }
            return new ArenaSeasonRewardsSnapshot(seasonId, startsAt, endsAt, serverNow, phase, configured, enabled, revision,
                policy, matches, days, bands, expectedUid);
        }

        /// <summary>
        /// endRank may equal startRank, so single-rank bands are valid. Every item count must be at
        /// least 1.
        /// </summary>
        private static ArenaSeasonRewardBand ReadBand(JObject value, int previousEnd)
        {
            if (value == null) throw Invalid();
            RequireFields(value, "startRank", "endRank", "items");
            var start = (int)Integer(value, "startRank", previousEnd + 1, MaximumRank); var end = (int)Integer(value, "endRank", start, MaximumRank);
            if (value["items"] is not JArray items || items.Count < 1 || items.Count > MaximumItems) throw Invalid();
            var rewards = new ArenaSeasonRewardItem[items.Count]; var kinds = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < items.Count; index++)
            {
                if (items[index] is not JObject item) throw Invalid();
                RequireFields(item, "costType", "count");
                var type = String(item, "costType", 64);
                if (Array.IndexOf(CostTypes, type) < 0 || !kinds.Add(type)) throw Invalid();
                rewards[index] = new ArenaSeasonRewardItem(type, (int)Integer(item, "count", 1, int.MaxValue));
            }
            return new ArenaSeasonRewardBand(start, end, rewards);
        }

        /// <summary>
        /// Checks only the key count and the presence of each key. A key holding JSON null passes
        /// here and is rejected later by the typed readers.
        /// </summary>
        private static void RequireFields(JObject value, params string[] names)
        {
            if (value.Count != names.Length || names.Any(name => value[name] == null)) throw Invalid();
        }

        /// <summary>
        /// Accepts Integer or Float tokens and reads them as double. The value must be whole and
        /// within [min, max], so 3.0 becomes 3 while 3.5 or a JSON string "3" throws.
        /// </summary>
        private static long Integer(JObject value, string name, long min, long max)
        {
            var token = value[name];
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) throw Invalid();
            var number = token.Value<double>();
            if (double.IsNaN(number) || double.IsInfinity(number) || number != Math.Truncate(number) || number < min || number > max) throw Invalid();
            return (long)number;
        }

        private static string String(JObject value, string name, int maximum)
        {
            var token = value[name];
            // Only a JSON string is accepted, so a number is never read as text.
            if (token == null || token.Type != JTokenType.String) throw Invalid();
            var text = token.Value<string>();
            if (text.Length > maximum) throw Invalid();
            return text;
        }

        private static bool Boolean(JObject value, string name)
        {
            var token = value[name];
            if (token == null || token.Type != JTokenType.Boolean) throw Invalid();
            return token.Value<bool>();
        }

        /// <summary>
        /// Throws when the token is missing or not a string, but an empty string is returned as-is.
        /// Any other value must be exactly 64 lowercase hex characters, so uppercase A–F fails.
        /// </summary>
        private static string OptionalHash(JToken token)
        {
            if (token == null || token.Type != JTokenType.String) throw Invalid();
            var value = token.Value<string>();
            if (value.Length != 0 && (value.Length != 64 || !value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))) throw Invalid();
            return value;
        }

        /// <summary>
        /// Every failed check produces this identical exception, so callers cannot tell which field
        /// was wrong.
        /// </summary>
        private static Exception Invalid() => new ArgumentException("Invalid Arena season reward response.");
    }
}
