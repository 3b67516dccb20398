/*
 * Validates guild-shop reward mail and the server's replies about granting it, and turns a checked
 * mail into a GuildShopMailGrant. TryReadMail checks the mail's fields and its guildPurchase JSON,
 * then builds the grant with its rewards and marker. TryReadBegin repeats that check and validates
 * a begin response against the grant, and IsCompleted checks a later completion response against
 * the same grant. Every check rejects on the first mismatch. JSON values must have the exact token
 * type expected: strings go through Text and whole numbers through TryPositiveInteger.
 */
using System;
using System.Collections.Generic;
namespace Crow.Guild {
    public static class GuildShopMailProtocol {
        public static bool TryReadMail(FirebaseMailManager.MailItem mail, string uid, out GuildShopMailGrant grant) {
            grant = null;
            if (mail == null || !mail.IsGuildShopMail || string.IsNullOrEmpty(uid) ||
                string.IsNullOrEmpty(mail.grantId) || !GrantIdPattern.IsMatch(mail.grantId) ||
                string.IsNullOrEmpty(mail.guildGrantHash) || !HashPattern.IsMatch(mail.guildGrantHash)) return false;
            // Only a mailId of the form v2:<id> yields a base id; "v2:guild_…" gives "guild_…",
            // which the next check requires to equal grantId, so any other prefix leaves null and
            // fails.
            string base_ = mail.mailId != null && mail.mailId.StartsWith("v2:", StringComparison.Ordinal) ? mail.mailId.Substring(3) : null;
            var p = mail.guildPurchase;
            // Each identifying field of guildPurchase must echo the mail: schema version 1, the
            // fixed project id literal, the caller's uid and the same base mail and grant ids.
            if (base_ != mail.grantId || p == null || !NumberEquals(p["schemaVersion"], 1) ||
                Text(p["projectId"]) != "your-project-id" || Text(p["uid"]) != uid ||
                Text(p["mailId"]) != base_ || Text(p["grantId"]) != mail.grantId) return false;
            var rows = p["rewards"] as Newtonsoft.Json.Linq.JArray;
            if (rows == null || rows.Count < 1 || rows.Count > 4) return false;
            var rewards = new List<CostItem.Data>();
            var seen = new HashSet<string>();
            foreach (var token in rows) {
                if (!(token is Newtonsoft.Json.Linq.JObject row)) return false;
                string type = Text(row["costType"]);
                // A row passes only if its costType is a CoinIds key used once in the mail,
                // carries exactly the table id mapped to it, has a whole count from 1 to
                // 2147483647, and parses to a Chart.CostType whose name is the same string; two
                // Gem rows fail at seen.Add.
                if (type == null || !CoinIds.TryGetValue(type, out var id) || !seen.Add(type) ||
                    !NumberEquals(row["coinTableId"], id) || !TryPositiveInteger(row["count"], out var count) ||
                    !Enum.TryParse(type, false, out Chart.CostType cost) || cost.ToString() != type) return false;
                rewards.Add(new CostItem.Data { type = CostItem.Type.COST, costType = cost, amount = count });
            }
            // The marker joins grant id and hash, so grant guild_X with hash H gives
            // guild:guild_X:H; TryReadBegin compares it with the response's grantMarker.
            grant = new GuildShopMailGrant {
                MailId = base_, GrantId = mail.grantId, GrantHash = mail.guildGrantHash,
                Marker = "guild:" + mail.grantId + ":" + mail.guildGrantHash, Rewards = rewards
            };
            return true;
        }

        public static bool TryReadBegin(FirebaseMailManager.MailItem mail, string uid,
            Newtonsoft.Json.Linq.JObject response, out GuildShopMailGrant grant) {
            // When a later check here fails after TryReadMail succeeded, grant is still set, so
            // callers must rely on the return value.
            if (!TryReadMail(mail, uid, out grant) || response == null ||
                !NumberEquals(response["contractVersion"], 1) || !IsTrue(response["ok"]) ||
                Text(response["mailId"]) != grant.MailId || Text(response["grantId"]) != grant.GrantId) return false;
            // An already-granted response is accepted on the id echo alone, without checking hash,
            // marker or receipt.
            if (IsTrue(response["granted"])) {
                grant.Granted = true;
                return true;
            }
            // A response that is not yet granted must echo hash and marker, return a receipt equal
            // to the mail's guildPurchase, and give both flags as JSON booleans; a missing flag
            // yields a null token and fails.
            if (Text(response["grantHash"]) != grant.GrantHash ||
                Text(response["grantMarker"]) != grant.Marker ||
                !SameReceiptValue(response["receipt"], mail.guildPurchase, 0) ||
                response["grantRequired"]?.Type != Newtonsoft.Json.Linq.JTokenType.Boolean ||
                response["canComplete"]?.Type != Newtonsoft.Json.Linq.JTokenType.Boolean) return false;
            grant.GrantRequired = (bool)response["grantRequired"];
            grant.CanComplete = (bool)response["canComplete"];
            return grant.GrantRequired || grant.CanComplete;
        }

        public static bool IsCompleted(Newtonsoft.Json.Linq.JObject response, GuildShopMailGrant grant) {
            return response != null && grant != null && NumberEquals(response["contractVersion"], 1) &&
                   IsTrue(response["ok"]) && IsTrue(response["granted"]) &&
                   Text(response["mailId"]) == grant.MailId && Text(response["grantId"]) == grant.GrantId;
        }

        private static bool IsTrue(Newtonsoft.Json.Linq.JToken value) =>
            value != null && value.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)value;
        private static bool SameReceiptValue(Newtonsoft.Json.Linq.JToken left, Newtonsoft.Json.Linq.JToken right, int depth) {
            // Missing values match only when both sides are missing, and any pair of nodes deeper
            // than six levels fails unless both are missing.
            if (depth > 6 || left == null || right == null) return left == null && right == null;
            bool leftNumber = left.Type == Newtonsoft.Json.Linq.JTokenType.Integer || left.Type == Newtonsoft.Json.Linq.JTokenType.Float;
            bool rightNumber = right.Type == Newtonsoft.Json.Linq.JTokenType.Integer || right.Type == Newtonsoft.Json.Linq.JTokenType.Float;
            if (leftNumber && rightNumber) {
                // Numbers compare by value as decimal, so 5 and 5.0 are equal; a value that
                // decimal cannot hold fails the comparison.
                try { return (decimal)left == (decimal)right; } catch (Exception) { return false; }
            }
            if (left is Newtonsoft.Json.Linq.JObject lo && right is Newtonsoft.Json.Linq.JObject ro) {
                // Objects match regardless of property order but need the same count, at most 32
                // properties and a recursive match under each name.
                if (lo.Count != ro.Count || lo.Count > 32) return false;
                foreach (var p in lo.Properties()) {
                    if (!ro.TryGetValue(p.Name, out var other) || !SameReceiptValue(p.Value, other, depth + 1)) return false;
                }
                return true;
            }
            if (left is Newtonsoft.Json.Linq.JArray la && right is Newtonsoft.Json.Linq.JArray ra) {
                // Arrays match element by element in order and are capped at four items.
                if (la.Count != ra.Count || la.Count > 4) return false;
                for (int index = 0; index < la.Count; ++index) {
                    if (!SameReceiptValue(la[index], ra[index], depth + 1)) return false;
                }
                return true;
            }
            // Strings, booleans, nulls and mixed kinds fall back to exact token equality, so a
            // number never equals a string.
            return Newtonsoft.Json.Linq.JToken.DeepEquals(left, right);
        }
        private static string Text(Newtonsoft.Json.Linq.JToken value) =>
            value == null || value.Type != Newtonsoft.Json.Linq.JTokenType.String ? null : (string)value;
        private static bool NumberEquals(Newtonsoft.Json.Linq.JToken value, long expected) =>
            TryPositiveInteger(value, out long got) && got == expected;
        /// <summary>
        /// Accepts whole values from 1 to 2147483647 stored as integer or float tokens: 3 and 3.0
        /// give 3, while 0, 2.5, NaN or a failed conversion return false.
        /// </summary>
        private static bool TryPositiveInteger(Newtonsoft.Json.Linq.JToken value, out long number) {
            number = 0;
            if (value == null || (value.Type != Newtonsoft.Json.Linq.JTokenType.Integer && value.Type != Newtonsoft.Json.Linq.JTokenType.Float)) return false;
            try {
                double d = (double)value;
                if (double.IsNaN(d) || double.IsInfinity(d) || d < 1 || d > 2147483647d || Math.Floor(d) != d) return false;
                number = (long)d; return true;
            } catch (Exception) { return false; }
        }
        private static readonly System.Text.RegularExpressions.Regex GrantIdPattern = new System.Text.RegularExpressions.Regex("^guild_[a-f0-9]{64}$");
        private static readonly System.Text.RegularExpressions.Regex HashPattern = new System.Text.RegularExpressions.Regex("^[a-f0-9]{64}$");
        private static readonly Dictionary<string, int> CoinIds = new Dictionary<string, int> {
            {"Gem",2000},{"EquipMTL",3000},{"SkillMTL",4000},{"SkillStageTicket",5000},{"AvatarMTL",6000},{"CoinStageTicket",7000},
            {"AvatarStageTicket",8000},{"EquipmentStageTicket",9000},{"TreasureStageTicket",10000},{"SkillProduceMTL",15000},
            {"CostumeStageTicket",23000},{"DefenseStageTicket",24000}
        };
    }
}
