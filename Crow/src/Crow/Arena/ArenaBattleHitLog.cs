/*
 * Checks one page of a single battle's hit log against the request that fetched it, stores it as
 * an immutable snapshot of hit entries, and renders it as text rows plus a summary. Parse receives
 * the uid, generation, season, battle id and offset from the request and throws ArgumentException
 * if the response disagrees with any of them or breaks the paging arithmetic. Damage, HP and MP
 * stay as decimal digit strings of up to 512 digits; they are compared by length and text, and
 * only converted to double for display. WithDefenderUid adds a defender uid to an existing
 * snapshot, and the view uses it to look up guild names when the response carried none.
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
using Crow.Guild;

namespace Crow.Arena
{
    /// <summary>
    /// A single hit. Damage, Hp and Mp hold digit strings without leading zeros, as Amount
    /// enforces.
    /// </summary>
    public sealed class ArenaBattleHitLogEntry
    {
        public int TimeMs { get; }
        public string Source { get; }
        public string Target { get; }
        public int SkillId { get; }
        public string Damage { get; }
        public int CriticalTier { get; }
        public string Hp { get; }
        public string Mp { get; }
        internal ArenaBattleHitLogEntry(
            int timeMs,
            string source,
            string target,
            int skillId,
            string damage,
            int criticalTier,
            string hp,
            string mp)
        {
            TimeMs = timeMs; Source = source; Target = target; SkillId = skillId;
            Damage = damage; CriticalTier = criticalTier; Hp = hp; Mp = mp;
        }
    }

    public sealed partial class ArenaBattleHitLogSnapshot
    {
        /// <summary>
        /// Page size. Valid offsets are multiples of this below MaxTotalHits.
        /// </summary>
        public const int MaxRecords = 50;
        public const int MaxTotalHits = 24000;
        /// <summary>
        /// Caps the battle's durationMs, and through it every hit's timeMs.
        /// </summary>
        private const int MaximumDurationMs = 45000;
        private const int MaximumAmountDigits = 512;
        private static readonly Regex KeyPattern = new Regex("\\A[A-Za-z0-9_-]{1,128}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows "0" or up to 512 digits with no leading zero, which lets Exceeds compare sizes by
        /// string length.
        /// </summary>
        private static readonly Regex AmountPattern = new Regex("\\A(?:0|[1-9][0-9]{0,511})\\z", RegexOptions.CultureInvariant);

        public int SchemaVersion { get; }
        public string ProjectId { get; }
        public string Mode { get; }
        public string SeasonId { get; }
        public string BattleId { get; }
        public string Status { get; }
        public string Code { get; }
        public string Outcome { get; }
        public string Reason { get; }
        public int DurationMs { get; }
        public string AttackerName { get; }
        public string DefenderName { get; }
        public string AttackerGuildName { get; }
        public string DefenderGuildName { get; }
        public string DefenderUid { get; }
        public string AttackerMaxHp { get; }
        public string DefenderMaxHp { get; }
        public int TotalHits { get; }
        public int Offset { get; }
        public int Limit { get; }
        public int? NextOffset { get; }
        public string RequestedUid { get; }
        public int RequestedAccountGeneration { get; }
        public IReadOnlyList<ArenaBattleHitLogEntry> Records { get; }

        /// <summary>
        /// Copies every other field and the record list into a new snapshot. A null or empty uid
        /// returns this same instance.
        /// </summary>
        internal ArenaBattleHitLogSnapshot WithDefenderUid(string defenderUid)
        {
            if (string.IsNullOrEmpty(defenderUid)) return this;
            return new ArenaBattleHitLogSnapshot(SeasonId, BattleId, Code, Outcome, Reason,
                DurationMs, AttackerName, DefenderName, AttackerMaxHp, DefenderMaxHp,
                TotalHits, Offset, NextOffset, RequestedUid, RequestedAccountGeneration,
                Records.ToArray(), AttackerGuildName, DefenderGuildName, defenderUid);
        }

        private ArenaBattleHitLogSnapshot(
            string seasonId,
            string battleId,
            string code,
            string outcome,
            string reason,
            int durationMs,
            string attackerName,
            string defenderName,
            string attackerMaxHp,
            string defenderMaxHp,
            int totalHits,
            int offset,
            int? nextOffset,
            string uid,
            int generation,
            ArenaBattleHitLogEntry[] records,
            string attackerGuildName = null,
            string defenderGuildName = null,
            string defenderUid = null)
        {
            DefenderUid = defenderUid;
            SchemaVersion = 1;
            ProjectId = ArenaEnvironment.ProjectId;
            Mode = "dev-attack-hit-log";
            SeasonId = seasonId;
            BattleId = battleId;
            Status = "OK";
            Code = code;
            Outcome = outcome;
            Reason = reason;
            DurationMs = durationMs;
            AttackerName = attackerName;
            DefenderName = defenderName;
            AttackerGuildName = attackerGuildName;
            DefenderGuildName = defenderGuildName;
            AttackerMaxHp = attackerMaxHp;
            DefenderMaxHp = defenderMaxHp;
            TotalHits = totalHits;
            Offset = offset;
            Limit = MaxRecords;
            NextOffset = nextOffset;
            RequestedUid = uid;
            RequestedAccountGeneration = generation;
            Records = Array.AsReadOnly(records);
        }

        public static ArenaBattleHitLogSnapshot Parse(
            JObject value,
            string expectedUid,
            int generation,
            string expectedSeasonId,
            string expectedBattleId,
            int expectedOffset)
        {
            // The offset being requested must be a page start. For example, 0, 50 and 23950 pass,
            // while 25 or 24000 throw.
            if (!Key(expectedUid) || generation < 0 ||
                !ValidSeason(expectedSeasonId) || !Key(expectedBattleId) ||
                expectedOffset < 0 || expectedOffset >= MaxTotalHits ||
                expectedOffset % MaxRecords != 0)
                throw Invalid();
            var fields = new[] {
                "schemaVersion","projectId","mode","seasonId","battleId","status","code","outcome","reason",
                "durationMs","attackerName","defenderName","attackerMaxHp","defenderMaxHp","totalHits",
                "offset","limit","nextOffset","records"
            };
            // If either guild key is present, both must be, because RequireFields counts keys
            // exactly. A key whose value is JSON null still counts as present.
            if (value?["attackerGuildName"] is not null || value?["defenderGuildName"] is not null)
                fields = fields.Concat(new[] {
                    "attackerGuildName","defenderGuildName"
                }).ToArray();
            RequireFields(value, fields);
            // A missing key or a JSON null gives a null guild name.
            string attackerGuild = GuildTag(value["attackerGuildName"]);
            string defenderGuild = GuildTag(value["defenderGuildName"]);
            if (Integer(value["schemaVersion"], 1, 1) != 1 ||
                Text(value["projectId"], 128) != ArenaEnvironment.ProjectId ||
                Text(value["mode"], 32) != "dev-attack-hit-log" ||
                Text(value["status"], 16) != "OK" ||
                Integer(value["limit"], MaxRecords, MaxRecords) != MaxRecords)
                throw Invalid();
            // Both values must equal the request's, which already passed ValidSeason and Key, so
            // nothing more is checked here.
            string seasonId = Text(value["seasonId"], 10), battleId = Text(value["battleId"], 128);
            if (seasonId != expectedSeasonId || battleId != expectedBattleId)
                throw Invalid();
            string outcome = Text(value["outcome"], 8), reason = Text(value["reason"], 32);
            if ((outcome != "win" && outcome != "loss" && outcome != "draw") ||
                !KnownReason(reason))
                throw Invalid();
            int durationMs = (int)Integer(value["durationMs"], 0, MaximumDurationMs);
            string attacker = Name(value["attackerName"]), defender = Name(value["defenderName"]);
            string attackerMax = Amount(value["attackerMaxHp"], true), defenderMax = Amount(value["defenderMaxHp"], true);
            int totalHits = (int)Integer(value["totalHits"], 0, MaxTotalHits);
            int offset = (int)Integer(value["offset"], 0, MaxTotalHits - 1);
            // For example, with 120 hits, offset 100 passes and offset 150 throws. A battle with
            // no hits allows only offset 0.
            if (offset != expectedOffset || totalHits == 0 && offset != 0 || totalHits > 0 && offset >= totalHits)
                throw Invalid();
            string status = Text(value["code"], 32);
            JArray array = value["records"] as JArray;
            // The page must be full unless it is the last one. For example, 120 hits at offset 100
            // must hold exactly 20 rows.
            if (array is null || array.Count > MaxRecords || array.Count != Math.Min(MaxRecords, totalHits - offset) ||
                status != (totalHits == 0 ? "NO_HITS" : "HIT_LOG_READY"))
                throw Invalid();
            // Accepts JSON null for the last page. A number must lie between 50 and 23999.
            int? nextOffset = value["nextOffset"].Type == JTokenType.Null
                ? (int?)null
                : (int)Integer(value["nextOffset"], MaxRecords, MaxTotalHits - 1);
            // nextOffset must follow from the page. For example, with 120 hits, offset 50 and 50
            // rows, it must be 100; offset 100 with 20 rows reaches the total, so it must be null.
            if (nextOffset != (offset + array.Count < totalHits ? offset + array.Count : (int?)null))
                throw Invalid();
            var records = new ArenaBattleHitLogEntry[array.Count];
            // Each hit's time has the previous hit's time as its lower bound, so times never
            // decrease and stay within durationMs.
            int previousTime = 0;
            for (int i = 0; i < array.Count; i++)
            {
                var hit = array[i] as JObject;
                RequireFields(hit, "timeMs","source","target","skillId","damage","criticalTier","hp","mp");
                int time = (int)Integer(hit["timeMs"], previousTime, durationMs);
                previousTime = time;
                string source = Side(hit["source"]), target = Side(hit["target"]);
                // A hit must go from one side to the other; self-hits are rejected.
                if (source == target) throw Invalid();
                int skill = (int)Integer(hit["skillId"], 0, 20000);
                string damage = Amount(hit["damage"]);
                int critical = (int)Integer(hit["criticalTier"], 0, 4);
                string hp = Amount(hit["hp"]), mp = Amount(hit["mp"]);
                // HP is checked against the maximum of the side that was hit, not the side that
                // attacked.
                string maximum = target == "attacker" ? attackerMax : defenderMax;
                if (Exceeds(hp, maximum)) throw Invalid();
                records[i] = new ArenaBattleHitLogEntry(time, source, target, skill, damage, critical, hp, mp);
            }
            // The local variable status holds the validated code and becomes the snapshot's Code.
            // The status field itself is fixed to "OK" in the constructor.
            return new ArenaBattleHitLogSnapshot(seasonId, battleId, status,
                outcome, reason, durationMs, attacker, defender, attackerMax, defenderMax,
                totalHits, offset, nextOffset, expectedUid, generation, records,
                attackerGuild, defenderGuild);
        }

        /// <summary>
        /// Requires the exact key set, as in the history parser.
        /// </summary>
        private static void RequireFields(JObject value, params string[] names)
        {
            if (value is null || value.Count != names.Length || names.Any(name => value[name] is null))
                throw Invalid();
        }
        private static bool Key(string value) => value is not null && KeyPattern.IsMatch(value) &&
            value != "constructor" && value != "prototype" && value != "__proto__";
        private static bool ValidSeason(string value)
        {
            DateTime ignored;
            // The length check together with the exact format accepts only real calendar dates
            // written as yyyy-MM-dd.
            return value is not null && value.Length == 10 && DateTime.TryParseExact(
                value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored);
        }
        private static bool KnownReason(string value)
        {
            return value == "KNOCKOUT" || value == "SIMULTANEOUS_DEATH" ||
                value == "TIMEOUT_HP" || value == "TIMEOUT_TIE_DEFENDER" || value == "TIMEOUT_DRAW";
        }
        private static string Text(JToken token, int maximum)
        {
            if (token is not { Type: JTokenType.String }) throw Invalid();
            string value = token.Value<string>();
            if (value is null || value.Length > maximum) throw Invalid();
            return value;
        }
        /// <summary>
        /// Player names are limited to 100 characters with no control characters. An empty name
        /// passes here, and the view later shows it as an unknown opponent.
        /// </summary>
        private static string Name(JToken token)
        {
            string value = Text(token, 100);
            if (value.Any(char.IsControl)) throw Invalid();
            return value;
        }
        /// <summary>
        /// A missing or null guild name means no guild. Otherwise it is 1 to 64 characters, not
        /// blank and free of control characters.
        /// </summary>
        private static string GuildTag(JToken token)
        {
            if (token is null || token.Type == JTokenType.Null) return null;
            string value = Text(token, 64);
            if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl)) throw Invalid();
            return value;
        }
        private static string Side(JToken token)
        {
            string value = Text(token, 8);
            if (value != "attacker" && value != "defender") throw Invalid();
            return value;
        }
        /// <summary>
        /// With positive set, "0" is rejected, which is how both max HP values are required to be
        /// at least 1.
        /// </summary>
        private static string Amount(JToken token, bool positive = false)
        {
            string value = Text(token, MaximumAmountDigits);
            if (!AmountPattern.IsMatch(value) || positive && value == "0") throw Invalid();
            return value;
        }
        /// <summary>
        /// Valid only for strings that passed AmountPattern. For example, "999" against "1000" is
        /// shorter and does not exceed, while "1200" against "1000" has the same length and is
        /// larger in ordinal order.
        /// </summary>
        private static bool Exceeds(string amount, string maximum)
        {
            return amount.Length > maximum.Length ||
                (amount.Length == maximum.Length && string.CompareOrdinal(amount, maximum) > 0);
        }
        /// <summary>
        /// This int version makes a value outside the int range fail TryParse and throw.
        /// Whole-number floats are accepted, as in the history parser.
        /// </summary>
        private static int Integer(JToken token, int minimum, int maximum)
        {
            if (token is { Type: JTokenType.Float })
            {
                double number = token.Value<double>();
                if (double.IsNaN(number) || double.IsInfinity(number) || number != Math.Truncate(number) ||
                    number < minimum || number > maximum) throw Invalid();
                return (int)number;
            }
            int parsed;
            if (token is not { Type: JTokenType.Integer } ||
                !int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ||
                parsed < minimum || parsed > maximum) throw Invalid();
            return parsed;
        }
        private static ArgumentException Invalid()
        {
            return new ArgumentException("Invalid Dev Arena battle hit log response.");
        }
    }

    public sealed class ArenaBattleHitLogView : MonoBehaviour
    {
        public ScrollRect scroll;
        public Text rowTemplate;
        public Text summary;
        public Text status;
        public Text page;
        public Text hint;
        public Button previous;
        public Button next;
        public Button retry;
        private readonly List<Text> rows = new List<Text>();
        /// <summary>
        /// The last snapshot drawn. It is compared by reference so that the scroll jumps back to
        /// the top only when a different snapshot arrives.
        /// </summary>
        private ArenaBattleHitLogSnapshot rendered;
        /// <summary>
        /// Amount strings longer than this skip double parsing and are shown with the text-based
        /// approximation in Number.
        /// </summary>
        private const int CURRENCY_PARSE_MAX_DIGITS = 300;

        /// <summary>
        /// Reuses a pooled row for each hit, hides the rest, and sets the summary, status, page
        /// label and button states from the snapshot and loading flag.
        /// </summary>
        public void Render(ArenaBattleHitLogSnapshot snapshot, bool loading, string message)
        {
            int count = snapshot?.Records.Count ?? 0;
            rowTemplate.gameObject.SetActive(false);
            while (rows.Count < count && rows.Count < ArenaBattleHitLogSnapshot.MaxRecords)
            {
                var row = Instantiate(rowTemplate, scroll.content, false);
                row.name = "Hit " + (rows.Count + 1);
                // Rich text is off, so markup characters in the formatted text appear literally.
                row.supportRichText = false;
                row.raycastTarget = false;
                rows.Add(row);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].gameObject.SetActive(i < count);
                if (i < count) rows[i].text = FormatHit(snapshot, i);
                else rows[i].text = "";
            }
            summary.supportRichText = false;
            // The summary is reset through GuildNickname before either branch below writes to it.
            GuildNickname.Clear(summary);
            if (snapshot == null) summary.text = "";
            else if (snapshot.AttackerGuildName == null && snapshot.DefenderGuildName == null &&
                     !string.IsNullOrEmpty(snapshot.DefenderUid))
            {
                // The path taken when the response had no guild names but a defender uid is known.
                // BindPair gets both uids and a callback that builds the summary from the two
                // formatted names.
                var shown = snapshot;
                GuildNickname.BindPair(summary, shown.RequestedUid, Name(shown.AttackerName),
                    shown.DefenderUid, Name(shown.DefenderName),
                    (attacker, defender) => Summary(shown, attacker, defender));
            }
            else summary.text = Summary(snapshot,
                GuildNickname.Format(Name(snapshot.AttackerName),
                    snapshot.AttackerGuildName),
                GuildNickname.Format(Name(snapshot.DefenderName),
                    snapshot.DefenderGuildName));
            status.text = loading
                ? ArenaText.Get("HitLog/Loading")
                : message ?? (count == 0 ? ArenaText.Get("HitLog/Empty") : "");
            status.gameObject.SetActive(!string.IsNullOrEmpty(status.text));
            hint.text = ArenaText.Get("HitLog/Hint");
            // For example, offset 50 with 50 rows out of 120 gives 51, 100, 120. With zero hits
            // the first value is 0 rather than offset + 1.
            page.text = snapshot == null ? "" : ArenaText.Get("HitLog/Page",
                snapshot.TotalHits == 0 ? 0 : snapshot.Offset + 1,
                snapshot.Offset + count, snapshot.TotalHits);
            // Previous is enabled only past the first page. Next is enabled only when the snapshot
            // has a nextOffset.
            previous.interactable = !loading && snapshot != null && snapshot.Offset > 0;
            next.interactable = !loading && snapshot?.NextOffset != null;
            // Retry appears only after a failed load, meaning there is a message but no snapshot.
            retry.gameObject.SetActive(!loading && snapshot == null && !string.IsNullOrEmpty(message));
            retry.interactable = !loading;
            if (rendered != snapshot) scroll.verticalNormalizedPosition = 1f;
            rendered = snapshot;
        }

        private static string Summary(
            ArenaBattleHitLogSnapshot snapshot,
            string attacker,
            string defender)
        {
            // Any outcome other than win or loss is shown as a draw.
            string outcome = ArenaText.Get(snapshot.Outcome == "win" ? "Result/Victory"
                : snapshot.Outcome == "loss" ? "Result/Defeat" : "Result/Draw");
            return ArenaText.Get("HitLog/Summary", attacker, defender, outcome,
                (snapshot.DurationMs / 1000.0).ToString("0.00", CultureInfo.InvariantCulture),
                Number(snapshot.AttackerMaxHp), Number(snapshot.DefenderMaxHp));
        }

        private static string Name(string value)
        {
            return string.IsNullOrEmpty(value) ? ArenaText.Get("History/UnknownOpponent") : value;
        }

        /// <summary>
        /// Rows are numbered across pages, so index 0 at offset 50 shows as 51. Source and target
        /// are named from the requester's point of view as the attacker, and HP is shown against
        /// the target side's maximum.
        /// </summary>
        public static string FormatHit(ArenaBattleHitLogSnapshot snapshot, int index)
        {
            var hit = snapshot.Records[index];
            string attacker = ArenaText.Get(hit.Source == "attacker" ? "HitLog/You" : "HitLog/Opponent");
            string defender = ArenaText.Get(hit.Target == "attacker" ? "HitLog/You" : "HitLog/Opponent");
            string skill = hit.SkillId == 0 ? ArenaText.Get("HitLog/Basic") : SkillName(hit.SkillId);
            string critical = hit.CriticalTier == 0 ? ArenaText.Get("HitLog/Normal") :
                ArenaText.Get("HitLog/Critical", hit.CriticalTier);
            return ArenaText.Get("HitLog/Row", snapshot.Offset + index + 1,
                (hit.TimeMs / 1000.0).ToString("0.00", CultureInfo.InvariantCulture),
                attacker, defender, skill, Number(hit.Damage), critical,
                Number(hit.Hp), Number(hit.Target == "attacker" ? snapshot.AttackerMaxHp : snapshot.DefenderMaxHp),
                Number(hit.Mp));
        }

        private static string SkillName(int skillId)
        {
            // Uses the DataManager singleton's skill name only when an instance exists. A missing
            // or empty name falls back to a generic label carrying the id.
            string value = Singleton<DataManager>.HasInstance
                ? Singleton<DataManager>.Instance.GetSkillName(skillId) : null;
            return string.IsNullOrEmpty(value) ? ArenaText.Get("HitLog/Skill", skillId) : value;
        }

        /// <summary>
        /// Strings longer than 300 characters are shown in scientific form from their first four
        /// digits. For example, a 400-digit value starting 1234 becomes ≈1.234e+399. That branch
        /// always has at least four digits to read.
        /// </summary>
        public static string Number(string value)
        {
            if (string.IsNullOrEmpty(value)) return "0";
            double parsed;
            return value.Length <= CURRENCY_PARSE_MAX_DIGITS &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed.ToCurrencyString(0, ExtensionMethods.CurrencyType.Default) : "≈" + value[0] + "." + value.Substring(1, 3) + "e+" + (value.Length - 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
