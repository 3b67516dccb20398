/*
 * Parses a client battle ticket from JSON, validates it and runs the duel it describes. Parse
 * checks the root's key count, version, id and seed formats, timestamp and serialized size. It
 * also checks both sides and, for v2 and v3, the rules object, then builds a ticket whose
 * properties have private setters. Calculate compiles both sides against caller-supplied charts
 * and passes them with the battle id, seed, version and rules to ArenaClientDuel.Run. A dev path
 * compiles the defender with a bound avatar id. It works only for v3 tickets after
 * BindDevLocalAvatarCompatibility has been called.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Crow.Arena
{
    public sealed partial class ArenaClientBattleTicket
    {
        public const string Version = "arena-client-duel-v1";
        public const string VersionV2 = "arena-client-duel-v2";
        public const string VersionV3 = "arena-client-duel-v3";
        /// <summary>
        /// The pipeline sends this list as clientRules, and Parse accepts exactly these three
        /// versions.
        /// </summary>
        public static readonly string[] SupportedVersions = { Version, VersionV2, VersionV3 };
        /// <summary>
        /// Set only by BindDevLocalAvatarCompatibility and read only by the dev local path.
        /// </summary>
        private int? localDefenderAvatarId;
        public string CalculationVersion { get; private set; }
        public JObject Rules { get; private set; }
        /// <summary>
        /// This is 2 for v1 tickets; for v2 and v3 it is the rules' hpMultiplier, a whole number
        /// from 1 to 100.
        /// </summary>
        public double HpMultiplier { get; private set; }
        public string BattleId { get; private set; }
        public string Seed { get; private set; }
        public long CapturedAt { get; private set; }
        public JObject Attacker { get; private set; }
        public JObject Defender { get; private set; }

        internal void BindDevLocalAvatarCompatibility(int defenderAvatarId)
        {
            // Calls for other versions or with negative ids are ignored and leave any earlier
            // binding in place.
            if (CalculationVersion != VersionV3 || defenderAvatarId < 0) return;
            localDefenderAvatarId = defenderAvatarId;
        }

        internal bool CanUseDevLocalAvatarCompatibility(bool identityVerified)
        {
            // All three conditions are required; a bound v3 ticket still returns false when
            // identityVerified is false.
            return identityVerified && CalculationVersion == VersionV3 &&
                localDefenderAvatarId.HasValue;
        }

        public static bool IsClientCommand(string command)
        { return command != null && Regex.IsMatch(command, @"\Aclient-[a-f0-9]{32}\z"); }

        public static ArenaClientBattleTicket Parse(JObject root)
        {
            var version = (string)root?["calculationVersion"];
            var legacy = version == VersionV2 || version == VersionV3;
            // The key count works with the checks below to fix the key set. A v1 root must hold
            // exactly calculationVersion, battleId, seed, capturedAt, attacker and defender, and a
            // v2 or v3 root also holds rules. Each of these keys is read and checked, and the
            // compact JSON may be at most 4,000,000 characters.
            if (root == null || root.Count != (legacy ? 7 : 6) ||
                (version != Version && !legacy) ||
                !Regex.IsMatch((string)root["battleId"] ?? "", @"\Aclient_[a-f0-9]{64}\z") ||
                !Regex.IsMatch((string)root["seed"] ?? "", @"\A[a-f0-9]{64}\z") ||
                !Timestamp(root["capturedAt"]) ||
                root.ToString(Formatting.None).Length > 4000000)
                throw new ArgumentException("Invalid client battle ticket.");
            // v1 tickets carry no rules, so Rules stays null and is passed to the duel as null.
            var rules = legacy ? ParseRules(root["rules"], version) : null;
            var ticket = new ArenaClientBattleTicket
            {
                BattleId = (string)root["battleId"],
                Seed = (string)root["seed"],
                CapturedAt = (long)root["capturedAt"],
                Attacker = Actor(root["attacker"]),
                Defender = Actor(root["defender"]),
                CalculationVersion = version,
                Rules = rules,
                HpMultiplier = rules == null ? 2d :
                    (int)rules["hpMultiplier"]
            };
            // Actor has already required both uids to be strings, so this comparison rejects a
            // ticket that puts the same uid on both sides.
            if ((string)ticket.Attacker["uid"] == (string)ticket.Defender["uid"])
                throw new ArgumentException("Duplicate battle identity.");
            return ticket;
        }

        private static JObject ParseRules(JToken token, string version)
        {
            var rules = token as JObject;
            var advanced = version == VersionV3;
            // v2 rules hold only hpMultiplier; v3 adds normalization and calibrationMs, so the
            // counts are 1 and 3.
            if (rules == null || rules.Count != (advanced ? 3 : 1) ||
                !WholeNumber(rules["hpMultiplier"], 1d, 100d))
                throw new ArgumentException("Invalid client battle rules.");
            // The rules are rebuilt from validated values, with numbers stored as ints; an
            // hpMultiplier of 5.0 is stored as 5.
            var result = new JObject { ["hpMultiplier"] =
                    (int)rules["hpMultiplier"].Value<double>() };
            if (!advanced) return result;
            if (rules["normalization"] == null ||
                rules["normalization"].Type != JTokenType.String ||
                !WholeNumber(rules["calibrationMs"], 1000d, 20000d))
                throw new ArgumentException("Invalid client battle rules.");
            result["normalization"] = (string)rules["normalization"];
            result["calibrationMs"] = (int)rules["calibrationMs"].Value<double>();
            // CalibrationMs is called on the rebuilt rules as a further check. Its
            // ArgumentException is replaced by the generic rules message, and other exception
            // types pass through.
            try { ArenaClientDuel.CalibrationMs(result); }
            catch (ArgumentException)
            { throw new ArgumentException("Invalid client battle rules."); }
            return result;
        }

        private static bool WholeNumber(JToken value, double minimum, double maximum)
        {
            // Accepts Integer or Float tokens holding a whole number in range: 3.0 passes, while
            // 3.5 and the string "3" fail.
            if (value == null || (value.Type != JTokenType.Integer &&
                value.Type != JTokenType.Float)) return false;
            var number = value.Value<double>();
            return number == Math.Truncate(number) && number >= minimum && number <= maximum;
        }

        /// <summary>
        /// A side is an object with a uid, a name, the saved tables and the list of ad-eligible
        /// stats; ArenaClientActorCompiler checks their contents. The copy returned is not shared
        /// with the root.
        /// </summary>
        private static JObject Actor(JToken token)
        {
            var actor = token as JObject;
            if (actor == null || actor["uid"]?.Type != JTokenType.String ||
                actor["name"]?.Type != JTokenType.String || !(actor["savedTables"] is JObject) ||
                !(actor["advertisingEligibleStats"] is JArray stats) ||
                stats.Any(stat => stat.Type != JTokenType.String))
                throw new ArgumentException("Invalid client battle actor.");
            return (JObject)actor.DeepClone();
        }

        private static bool Timestamp(JToken value)
        {
            if (value == null || (value.Type != JTokenType.Integer &&
                value.Type != JTokenType.Float)) return false;
            var number = value.Value<double>();
            // NaN and infinities are rejected first. The value must then be a non-negative whole
            // number no greater than 253402300799999.
            return !double.IsNaN(number) && !double.IsInfinity(number) &&
                number == Math.Truncate(number) && number >= 0 && number <= 253402300799999d;
        }

        public JObject Calculate(JObject rawCharts)
        {
            // Both sides are compiled against the same rawCharts; the last Compile argument is
            // true for v2 and v3 tickets.
            var attacker = Compile(Attacker, rawCharts, "attacker");
            var defender = Compile(Defender, rawCharts, "defender");
            return ArenaClientDuel.Run(BattleId, Seed, attacker, defender,
                CalculationVersion, Rules);
        }

        internal JObject CalculateDevLocal(JObject rawCharts)
        {
            // Takes the same inputs as Compile except the version flag, plus an appearance id: 0
            // for Attacker and the bound id for Defender.
            JObject CompileLocal(JObject actor, string side, int appearance)
            {
                return ArenaClientActorCompiler.CompileDevLocal(
                    (JObject)actor["savedTables"], rawCharts, (string)actor["uid"],
                    (string)actor["name"], side, CapturedAt,
                    actor["advertisingEligibleStats"].Values<string>().ToArray(),
                    HpMultiplier, appearance);
            }

            // The binding is checked again here, so this path throws unless
            // BindDevLocalAvatarCompatibility succeeded on a v3 ticket.
            if (CalculationVersion != VersionV3 || !localDefenderAvatarId.HasValue)
                throw new ArgumentException("Local avatar compatibility was not admitted.");
            JObject attacker = CompileLocal(Attacker, "attacker", 0);
            JObject defender = CompileLocal(
                Defender, "defender", localDefenderAvatarId.Value);
            return ArenaClientDuel.Run(BattleId, Seed, attacker, defender,
                CalculationVersion, Rules);
        }

        private JObject Compile(JObject actor, JObject charts, string side)
        {
            return ArenaClientActorCompiler.Compile((JObject)actor["savedTables"],
                charts, (string)actor["uid"], (string)actor["name"], side, CapturedAt,
                actor["advertisingEligibleStats"].Values<string>().ToArray(),
                HpMultiplier, CalculationVersion != Version);
        }
    }
}
