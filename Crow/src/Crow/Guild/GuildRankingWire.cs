/*
 * Validates the JSON for guild ranking rewards, and stores and applies guild shop deliveries.
 * GuildRankingWire checks each field's type, range and format, then checks every prize amount
 * against a fixed tier table picked by catalog generation. GuildRankingMailProtocol applies the
 * same checks to a reward mail and ties it to the player and a content hash. GuildShopDelivery and
 * GuildShopDeliveryPending keep a per-user list of delivery receipts in PlayerPrefs, rejecting the
 * whole list if it fails any check. GuildShopFulfillment runs an apply, save and server-completion
 * sequence, with a marker that stops the same grant being credited twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Guild {
/// <summary>
/// Every reader throws ArgumentException on bad input, and the boolean validators turn any
/// exception into false.
/// </summary>
public static class GuildRankingWire {
    public const long PrizeMax = 2000;
    public static bool IsCommand(string endpoint) => endpoint == "claimGuildRankingReward";

    /// <summary>
    /// Float tokens are accepted only when they hold a whole number within [min, max], so 3.0 gives
    /// 3 while 3.5, NaN or infinity throw. Other token types go to GuildBossWire.Number. The
    /// default max, 9007199254740991, is the largest integer a double holds exactly.
    /// </summary>
    public static long Number(JToken token, long max = 9007199254740991, long min = 0) {
        if (token != null && token.Type == JTokenType.Float) {
            double value = (double)token;
            if (double.IsNaN(value) || double.IsInfinity(value) || value != Math.Truncate(value) || value < min || value > max)
                throw new ArgumentException();
            return (long)value;
        }
        return GuildBossWire.Number(token, max, min);
    }

    /// <summary>
    /// The first character must be a lowercase ASCII letter and the rest lowercase letters, digits,
    /// '_' or '-', so "eu-1" passes and "1eu" or "EU" throws.
    /// </summary>
    public static string Server(JToken token) {
        var value = GuildBossWire.Text(token, 32);
        if (!((value[0] >= 'a' && value[0] <= 'z') && value.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-')))
            throw new ArgumentException();
        return value;
    }

    /// <summary>
    /// The id must be "grs_" followed by text that GuildEconomyRules.Hash accepts; the 68-character
    /// limit covers the prefix plus that suffix.
    /// </summary>
    public static string Settlement(JToken token) {
        var value = GuildBossWire.Text(token, 68);
        if (!value.StartsWith("grs_", StringComparison.Ordinal) || !GuildEconomyRules.Hash(value.Substring(4))) throw new ArgumentException();
        return value;
    }

    /// <summary>
    /// The 13-character prefix "guildRanking_" is removed before the suffix goes to the hash check.
    /// </summary>
    public static string MailId(JToken token) {
        var value = GuildBossWire.Text(token, 77);
        if (!value.StartsWith("guildRanking_", StringComparison.Ordinal) || !GuildEconomyRules.Hash(value.Substring(13))) throw new ArgumentException();
        return value;
    }

    /// <summary>
    /// The body must hold exactly one property; any other key, even alongside a valid settlementId,
    /// throws.
    /// </summary>
    public static Dictionary<string, object> Payload(JObject body) {
        if (body == null || body.Count != 1) throw new ArgumentException();
        return new Dictionary<string, object> { ["settlementId"] = Settlement(body["settlementId"]) };
    }

    /// <summary>
    /// Each row is {fromRank, toRank, amount}. The outer index matches the index in
    /// ApprovedGenerations, and the two tables have different row counts, which ReadTiers relies
    /// on.
    /// </summary>
    internal static readonly int[][][] ApprovedTiers = {
        new[] { new[] { 1, 1, 500 }, new[] { 2, 3, 400 }, new[] { 4, 10, 300 }, new[] { 11, 50, 200 }, new[] { 51, 100, 100 } },
        new[] { new[] { 1, 1, 2000 }, new[] { 2, 2, 1400 }, new[] { 3, 3, 1100 }, new[] { 4, 10, 800 }, new[] { 11, 25, 400 }, new[] { 26, 50, 200 }, new[] { 51, 100, 100 } }
    };
    /// <summary>
    /// Only exact string equality against these entries is checked; the position of a match selects
    /// the tier table.
    /// </summary>
    public static readonly IReadOnlyList<string> ApprovedGenerations = Array.AsReadOnly(new[] {
        "", "9418e395de91b8961716ab4be252eb87919634e5c43608fd4aec86ed348622b7"
    });
    /// <summary>
    /// Uses the last tier table. For example, rank 3 gives 1100 and rank 101 falls outside every
    /// row and gives 0.
    /// </summary>
    public static long Prize(int rank) => Prize(ApprovedTiers[ApprovedTiers.Length - 1], rank);
    static long Prize(int[][] tiers, int rank) {
        foreach (var row in tiers) if (rank >= row[0] && rank <= row[1]) return row[2];
        return 0;
    }
    /// <summary>
    /// If a generation appeared twice the last match would win. A zero amount is never approved, so
    /// ranks with no tier always fail. For example, generation index 0 with rank 3 requires exactly
    /// 400.
    /// </summary>
    public static bool IsApprovedPrize(string generation, int rank, long amount) {
        int index = -1;
        for (int i = 0; i < ApprovedGenerations.Count; i++)
            if (ApprovedGenerations[i] == generation) index = i;
        return index >= 0 && amount > 0 && Prize(ApprovedTiers[index], rank) == amount;
    }
    /// <summary>
    /// The week is parsed as a yyyyMMdd date and moved back seven days, so "20240103" becomes
    /// "20231227". A malformed week throws FormatException.
    /// </summary>
    public static string PreviousWeek(string serverWeek) =>
        DateTime.ParseExact(serverWeek, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
            .AddDays(-7).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The property count must be exactly 8, or 9 when "emblem" is present, so no unknown extra key
    /// gets through. Rank is limited to 1..total, and a missing emblem defaults to 1.
    /// </summary>
    internal static GuildRankingEntry ReadEntry(JToken token, int total) {
        bool withEmblem = token is JObject row && row.ContainsKey("emblem");
        if (!(token is JObject value && value.Count == (withEmblem ? 9 : 8))) throw new ArgumentException();
        return new GuildRankingEntry {
            Rank = (int)Number(value["rank"], total, 1), GuildId = GuildBossWire.Text(value["guildId"], 128),
            Name = GuildBossWire.Text(value["name"], 48),
            Emblem = withEmblem ? (int)Number(value["emblem"], 20, 1) : 1,
            Level = (int)Number(value["level"], 100, 1),
            Grade = GuildBossWire.Text(value["grade"], 32),
            MemberCount = (int)Number(value["memberCount"], 100, 0),
            DamageUnits = GuildBossWire.Units(value["damageUnits"], true),
            ReachedAt = Number(value["reachedAt"], 9007199254740991, 1) };
    }
    /// <summary>
    /// Compares every field, and two nulls count as different.
    /// </summary>
    internal static bool Same(GuildRankingEntry a, GuildRankingEntry b) => a != null && b != null &&
        a.Rank == b.Rank && a.GuildId == b.GuildId && a.Name == b.Name && a.Emblem == b.Emblem && a.Level == b.Level &&
        a.Grade == b.Grade && a.MemberCount == b.MemberCount && a.DamageUnits == b.DamageUnits && a.ReachedAt == b.ReachedAt;
    /// <summary>
    /// The number of rows selects the approved table: 5 rows must match the first table and 7 rows
    /// the second. Each row must equal its table entry exactly, and the result is built from the
    /// table's own values.
    /// </summary>
    internal static GuildRankingTier[] ReadTiers(JToken token) {
        if (!(token is JArray rows)) throw new ArgumentException();
        var expected = ApprovedTiers.FirstOrDefault(tiers => tiers.Length == rows.Count) ?? throw new ArgumentException();
        var result = new GuildRankingTier[expected.Length];
        for (int i = 0; i < expected.Length; i++) {
            var source = expected[i];
            if (!(rows[i] is JObject row) || row.Count != 3 || Number(row["fromRank"], 9007199254740991, 0) != source[0] ||
                Number(row["toRank"], 9007199254740991, 0) != source[1] || Number(row["guildMTL"], 9007199254740991, 0) != source[2])
                throw new ArgumentException();
            result[i] = new GuildRankingTier { FromRank = source[0], ToRank = source[1], GuildMTL = source[2] };
        }
        return result;
    }
    /// <summary>
    /// After each field is checked on its own, the generation, rank and amount are checked
    /// together, so an amount within PrizeMax that doesn't match its tier still throws.
    /// </summary>
    internal static GuildRankingReward ReadReward(JToken token) {
        if (!(token is JObject row) || row.Count != 9) throw new ArgumentException();
        var reward = new GuildRankingReward {
            SettlementId = Settlement(row["settlementId"]),
            WeekId = GuildBossWire.Week(row["weekId"]),
            LogicalServerId = Server(row["logicalServerId"]),
            GuildId = GuildBossWire.Text(row["guildId"], 128),
            CatalogGeneration = GuildBossWire.Hash(row["catalogGeneration"]),
            Rank = (int)Number(row["rank"], 100, 1), GuildMTL = Number(row["guildMTL"], PrizeMax, 1),
            Claimed = GuildBossWire.Bool(row["claimed"]), MailId = MailId(row["mailId"]) };
        if (!IsApprovedPrize(reward.CatalogGeneration, reward.Rank, reward.GuildMTL)) throw new ArgumentException();
        return reward;
    }
    /// <summary>
    /// The commandId and commandSeq in the response must match the pending command. On success,
    /// lastCommandSeq must be at least this command's sequence.
    /// </summary>
    public static bool ValidClaimResponse(GuildCommandLedger.Command command, JObject json) {
        try {
            var ok = GuildBossWire.Bool(json["ok"]);
            if (Number(json["contractVersion"], 1, 1) != 1) return false;
            var last = Number(json["lastCommandSeq"], 9007199254740991, 0);
            // Several fields here are parsed only to check their shape, and their values are
            // discarded.
            Number(json["membershipEpoch"], 9007199254740991, 0);
            if (GuildBossWire.Text(json["commandId"], 128) != command.CommandId
                || Number(json["commandSeq"], 9007199254740991, 0) != command.CommandSeq || (ok && last < command.CommandSeq))
                return false;
            // A rejection only needs a text code. Because it returns true, the caller gets a
            // well-formed answer and not a malformed one.
            if (!ok) {
                GuildBossWire.Text(json["code"], 128);
                return true;
            }
            // The settlement id must match the one sent in this command's payload, which Payload
            // built.
            if (json["lastCommandSeq"] == null || Settlement(json["settlementId"]) != (string)command.Payload["settlementId"])
                return false;
            Number(json["serverNow"], 9007199254740991, 1);
            GuildBossWire.Week(json["weekId"]);
            var catalog = GuildBossWire.Hash(json["catalogGeneration"]);
            var rank = (int)Number(json["rank"], 100, 1);
            // A minimum of 0 is allowed here, but IsApprovedPrize still rejects zero credit.
            var credited = Number(json["creditedGuildMTL"], PrizeMax, 0);
            if (!IsApprovedPrize(catalog, rank, credited))
                return false;
            Number(json["guildMTL"], 9007199254740991, 0);
            Number(json["membershipVersion"], 9007199254740991, 0);
            MailId(json["mailId"]);
            return true;
        } catch (Exception) { return false; }
    }
}

public static class GuildRankingMailProtocol {
    /// <summary>
    /// Returns false, with reward left null, on any failed check or exception, so callers never get
    /// a partly checked reward.
    /// </summary>
    public static bool TryRead(FirebaseMailManager.MailItem mail, string uid, out GuildRankingReward reward) {
        reward = null;
        try {
            // The mail must carry no grants or items, and its status must be "ready" or "granted".
            // The received flag must agree with that status, so a received mail marked "ready" is
            // refused.
            if (mail == null || !mail.IsGuildRankingMail || string.IsNullOrEmpty(uid) || mail.guildRankingReward == null ||
                !mail.guildRankingEmptyGrantsValidated || mail.grants == null || mail.grants.Count != 0 || (mail.items != null && mail.items.Count != 0) ||
                mail.mailId != "v2:" + mail.grantId || (mail.fulfillmentStatus != "ready" && mail.fulfillmentStatus != "granted") ||
                mail.received != (mail.fulfillmentStatus == "granted")) return false;
            var row = mail.guildRankingReward;
            // The reward row must have exactly 9 properties and name the same uid as the caller.
            if (row.Count != 9 || GuildRankingWire.Number(row["contractVersion"], 1, 1) != 1 || GuildBossWire.Text(row["uid"], 128) != uid) return false;
            var hash = GuildBossWire.ContentHash(row);
            // The content hash of the row must equal both the stored grant hash and the suffix of
            // grantId, which ties the mail id to its content.
            if (mail.guildGrantHash != hash || mail.grantId != "guildRanking_" + hash) return false;
            // Claimed and MailId come from the mail itself and not from the row.
            var candidate = new GuildRankingReward {
                SettlementId = GuildRankingWire.Settlement(row["settlementId"]),
                WeekId = GuildBossWire.Week(row["weekId"]),
                LogicalServerId = GuildRankingWire.Server(row["logicalServerId"]),
                GuildId = GuildBossWire.Text(row["guildId"], 128),
                CatalogGeneration = GuildBossWire.Hash(row["catalogGeneration"]),
                Rank = (int)GuildRankingWire.Number(row["rank"], 100, 1),
                GuildMTL = GuildRankingWire.Number(row["guildMTL"], GuildRankingWire.PrizeMax, 1),
                Claimed = mail.received, MailId = mail.grantId };
            if (!GuildRankingWire.IsApprovedPrize(candidate.CatalogGeneration, candidate.Rank, candidate.GuildMTL)) return false;
            reward = candidate;
            return true;
        } catch (Exception) { return false; }
    }
}

/// Immutable wire receipt.
public sealed class GuildShopDelivery {
    public string MailId { get; private set; }
    public string GrantId { get; private set; }
    public string GrantHash { get; private set; }

    /// <summary>
    /// Returns null, not an exception, when a field is missing or isn't a string. mailId must be
    /// "guild_" plus 64 lowercase hex characters, grantId must equal it exactly, and grantHash must
    /// be 64 lowercase hex characters.
    /// </summary>
    public static GuildShopDelivery Parse(JObject value) {
        var mailId = value?["mailId"]?.Type == JTokenType.String ? (string)value["mailId"] : null;
        var grantId = value?["grantId"]?.Type == JTokenType.String ? (string)value["grantId"] : null;
        var grantHash = value?["grantHash"]?.Type == JTokenType.String ? (string)value["grantHash"] : null;
        if (mailId == null || !System.Text.RegularExpressions.Regex.IsMatch(mailId, "^guild_[a-f0-9]{64}$") ||
            grantId != mailId || grantHash == null || !System.Text.RegularExpressions.Regex.IsMatch(grantHash, "^[a-f0-9]{64}$")) return null;
        return new GuildShopDelivery { MailId = mailId, GrantId = grantId, GrantHash = grantHash };
    }
    public JObject ToJson() => new JObject { ["mailId"] = MailId, ["grantId"] = GrantId, ["grantHash"] = GrantHash };
    /// <summary>
    /// Only unreceived mail that passes GuildShopMailProtocol.TryReadMail is used, and its values
    /// go back through Parse so the format rules apply.
    /// </summary>
    public static GuildShopDelivery FromUnreceivedMail(FirebaseMailManager.MailItem mail, string uid) {
        if (mail == null || mail.received || !GuildShopMailProtocol.TryReadMail(mail, uid, out var grant)) return null;
        return Parse(new JObject { ["mailId"] = grant.MailId, ["grantId"] = grant.GrantId, ["grantHash"] = grant.GrantHash });
    }
    public bool Matches(GuildShopMailGrant grant) =>
        grant != null && grant.MailId == MailId && grant.GrantId == GrantId && grant.GrantHash == GrantHash;
}

/// Device-local registry of claimable receipts.
public static class GuildShopDeliveryPending {
    /// <summary>
    /// Maximum stored deliveries per user; Parse rejects longer lists and Add refuses to grow past
    /// it.
    /// </summary>
    public const int Limit = 128;
    /// <summary>
    /// Incremented on every save attempt, including ones that then fail.
    /// </summary>
    public static long Revision { get; private set; }

    /// <summary>
    /// The PlayerPrefs key uses the uppercase hex SHA-256 of the project id joined with the uid, so
    /// the raw uid does not appear in the key.
    /// </summary>
    static string Key(string uid) {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return "GuildShopDelivery:v1:" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("your-firebase-project-id:" + uid))).Replace("-", "");
    }
    public static string Serialize(string uid, IReadOnlyList<GuildShopDelivery> rows) {
        var array = new JArray(); foreach (var row in rows) array.Add(row.ToJson());
        return new JObject {
            ["schemaVersion"] = 1,
            ["projectId"] = "your-firebase-project-id",
            ["uid"] = uid,
            ["deliveries"] = array
        }.ToString(Formatting.None);
    }
    /// <summary>
    /// Texts over 65536 characters, duplicate JSON property names, a wrapper without exactly its 4
    /// fields, a project or uid mismatch, any bad row or a repeated MailId all reject the whole
    /// list with null.
    /// </summary>
    public static List<GuildShopDelivery> Parse(string uid, string text) {
        if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(text) || text.Length > 65536) return null;
        try {
            var wrapper = JObject.Parse(text, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            if (wrapper.Count != 4 || wrapper["schemaVersion"]?.Type != JTokenType.Integer || (int)wrapper["schemaVersion"] != 1 ||
                wrapper["projectId"]?.Type != JTokenType.String || (string)wrapper["projectId"] != "your-firebase-project-id" ||
                wrapper["uid"]?.Type != JTokenType.String || (string)wrapper["uid"] != uid || !(wrapper["deliveries"] is JArray rows) || rows.Count > Limit) return null;
            var result = new List<GuildShopDelivery>(); var marks = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in rows) {
                if (!(token is JObject row) || row.Count != 3) return null;
                var value = GuildShopDelivery.Parse(row);
                if (value == null || !marks.Add(value.MailId)) return null;
                result.Add(value);
            }
            return result;
        } catch (Exception) { return null; }
    }
    /// <summary>
    /// A missing key gives an empty list with corrupt false. Unparsable stored data gives null with
    /// corrupt true, which Add and Remove treat as a reason to refuse.
    /// </summary>
    public static List<GuildShopDelivery> Load(string uid, out bool corrupt) {
        corrupt = false;
        try { if (!PlayerPrefs.HasKey(Key(uid))) return new List<GuildShopDelivery>(); var value = Parse(uid, PlayerPrefs.GetString(Key(uid))); corrupt = value == null; return value; }
        catch (Exception) { corrupt = true; return null; }
    }
    static bool Save(string uid, List<GuildShopDelivery> rows) {
        Revision++;
        // The text must parse back before it is written, and after saving it is read back and
        // compared, so false covers both a bad serialization and a failed write.
        try { var text = Serialize(uid, rows); if (Parse(uid, text) == null) return false; PlayerPrefs.SetString(Key(uid), text); PlayerPrefs.Save(); return PlayerPrefs.GetString(Key(uid)) == text; }
        catch (Exception) { return false; }
    }
    public static bool Add(string uid, GuildShopDelivery delivery) {
        if (string.IsNullOrEmpty(uid) || delivery == null) return false;
        var rows = Load(uid, out var corrupt); if (corrupt) return false;
        // Adding an existing MailId succeeds only if the grant id and hash are identical, and that
        // row is saved again; a differing duplicate is refused.
        foreach (var old in rows) if (old.MailId == delivery.MailId) return old.GrantId == delivery.GrantId && old.GrantHash == delivery.GrantHash && Save(uid, rows);
        if (rows.Count >= Limit) return false;
        rows.Add(delivery); return Save(uid, rows);
    }
    public static bool Remove(string uid, GuildShopDelivery delivery) {
        var rows = Load(uid, out var corrupt); if (corrupt || delivery == null) return false;
        // Removing an entry that is not there counts as success. An entry with the same MailId but
        // a different hash is left in place and false is returned.
        var index = rows.FindIndex(row => row.MailId == delivery.MailId); if (index < 0) return true;
        if (rows[index].GrantHash != delivery.GrantHash) return false; rows.RemoveAt(index); return Save(uid, rows);
    }
}
/// <summary>
/// Rewards, Marker and the three flags drive GuildShopFulfillment.Run and Apply.
/// </summary>
public sealed class GuildShopMailGrant {
    public string MailId, GrantId, GrantHash, Marker;
    public List<CostItem.Data> Rewards;
    public bool GrantRequired, CanComplete, Granted;
}

public static class GuildShopFulfillment {
    /// <summary>
    /// The current callback must stay true while the same account is active. Once current is false,
    /// no result is reported at all.
    /// </summary>
    public static void Run(GuildShopMailGrant grant, Func<bool> current, Func<string, bool> hasMarker,
        Action<GuildShopMailGrant> apply, Action<Action, Action<bool>> save,
        Action<Action<JObject>, Action> complete, Action<bool, bool> done) {
        var finished = false;
        var savedCallback = false;
        var applied = false;
        // done fires at most once. Its second argument is true only when this run applied the
        // grant itself.
        Action<bool> finish = ok => { if (!finished && current()) { finished = true; done(ok, ok && applied); } };
        if (!current()) return;
        if (grant == null) { finish(false); return; }
        if (grant.Granted) { finish(true); return; }
        // When no grant is required, the flow continues only if the marker is already recorded,
        // and then it finishes the server completion without applying anything.
        if (!grant.GrantRequired && !hasMarker(grant.Marker)) { finish(false); return; }
        // The mutation runs inside save. It throws if the account changed, and it skips apply when
        // the marker already exists, so a retry doesn't credit twice.
        save(delegate {
            if (!current()) throw new InvalidOperationException("Guild reward account changed.");
            if (hasMarker(grant.Marker)) return;
            apply(grant); applied = true;
        }, delegate (bool saved) {
            if (savedCallback || finished || !current()) return;
            savedCallback = true;
            if (!saved) { finish(false); return; }
            complete(delegate (JObject result) { finish(GuildShopMailProtocol.IsCompleted(result, grant)); },
                () => finish(false));
        });
    }
    /// <summary>
    /// Returns without change if the marker is already recorded. It throws if another id for the
    /// same grant exists under the "guild:GrantId:" prefix, or if the reward isn't exactly one COST
    /// item.
    /// </summary>
    public static void Apply(User.CoinData coins, User.ShopData shop, GuildShopMailGrant grant) {
        if (coins == null || shop?.fulfillmentGrantIds == null || grant?.Rewards == null || grant.Rewards.Count != 1)
            throw new ArgumentException("Loaded guild reward tables and one reward are required.");
        var prefix = "guild:" + grant.GrantId + ":";
        foreach (var id in shop.fulfillmentGrantIds) {
            if (id == grant.Marker) return;
            if (id != null && id.StartsWith(prefix, StringComparison.Ordinal)) throw new ArgumentException("Conflicting guild receipt.");
        }
        var reward = grant.Rewards[0];
        if (reward.type != CostItem.Type.COST) throw new ArgumentException("Invalid guild consumable.");
        // The marker is added in beforeSet, so it is recorded only after every balance check has
        // passed and just before the balance changes.
        GrantConsumable(coins, reward.costType, reward.amount, delegate { shop.fulfillmentGrantIds.Add(grant.Marker); });
    }
    public static void GrantConsumable(User.CoinData coins, Chart.CostType type, double amount, Action beforeSet = null) {
        if (!TryGrantConsumable(coins, type, amount, beforeSet)) throw new ArgumentException("Invalid guild consumable or reward balance.");
    }
    /// <summary>
    /// The amount must be a whole number from 1 to 2147483647. The type must be a known coin other
    /// than GuildMTL or GuildStageTicket.
    /// </summary>
    internal static bool TryGrantConsumable(User.CoinData coins, Chart.CostType type, double amount, Action beforeSet = null) {
        if (coins == null || !coins.hasCoin.ContainsKey(type) || type == Chart.CostType.GuildMTL || type == Chart.CostType.GuildStageTicket || amount < 1 || amount > 2147483647 || amount != Math.Truncate(amount)) return false;
        var current = coins.GetValueDefine(type); var next = current + amount;
        // The current balance must be a finite, non-negative whole number, and the new total must
        // stay at or below 9007199254740991. The next - current == amount check catches rounding,
        // so 100 + 50 gives 150 and passes.
        if (double.IsNaN(current) || double.IsInfinity(current) || current < 0 || current != Math.Truncate(current) || next > 9007199254740991 || next - current != amount) return false;
        if (beforeSet != null) beforeSet();
        coins.SetValue(type, next);
        return true;
    }
}
}
