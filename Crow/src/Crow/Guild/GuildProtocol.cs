/*
 * Reads guild server replies and stored records into plain client objects. Most replies are
 * rejected as a whole when they are malformed. GuildStorageScope validates the optional
 * storageGeneration tag that appears in replies. GuildCommandResult.Parse uses it while checking
 * the contract version, the success and terminal flags, and the command sequence fields of a
 * command reply. GuildMember, GuildApplication, GuildBuff and GuildView hold the displayed guild
 * state. GuildCreateChargeState parses and re-serializes one fixed-shape record of a
 * guild-creation charge, accepting only the exact key set that ToJson writes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{
    public static class GuildStorageScope
    {
        public const string ChangedCode = "STORAGE_GENERATION_CHANGED";

        public static bool Valid(string value)
        {
            // The value must be 1 to 64 characters long and cannot be one of the three JavaScript
            // prototype property names.
            if (string.IsNullOrEmpty(value) || value.Length > 64 || value == "__proto__" ||
                value == "constructor" || value == "prototype")
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool allowed = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9');
                // The first character must be a letter or digit; later characters may also be '_'
                // or '-'. For example, "gen_1" passes, while "_gen" and "a.b" fail.
                if (!allowed && (i == 0 || (c != '_' && c != '-')))
                    return false;
            }
            return true;
        }

        /// <summary>Reads an optional storage generation; false when it is present but malformed.</summary>
        public static bool TryReadGeneration(JObject json, out string generation)
        {
            generation = null;
            if (json == null)
                return false;
            JToken token = json["storageGeneration"];
            // An absent generation is valid and leaves generation null. An explicit JSON null has
            // type Null, not String, so it fails.
            if (token == null)
                return true;
            if (token.Type != JTokenType.String || !Valid((string)token))
                return false;
            generation = (string)token;
            return true;
        }

        public static bool IsReadyResponse(JObject json, string expectedGeneration)
        {
            // Readiness needs a well-formed generation equal to the expected one; an expected
            // value of null matches only an absent generation.
            if (!TryReadGeneration(json, out string generation) ||
                generation != expectedGeneration)
                return false;
            JToken ready = json["ready"];
            // An absent ready flag counts as ready; otherwise it must be the JSON boolean true.
            return ready == null || (ready.Type == JTokenType.Boolean && (bool)ready);
        }
    }

    public sealed class GuildCommandResult
    {
        /// <summary>Mail handoff for a shop purchase.</summary>
        public GuildShopDelivery ShopDelivery;

        public bool Ok;

        public string StorageGeneration;
        public string Code;

        public string CommandId;
        public long CommandSeq;
        public long? LastCommandSeq;
        public long MembershipEpoch;
        public string GuildId;
        public string ApplicationId;
        public long RetryAt;

        /// <summary>
        /// Defaults to true, so a reply without a terminal field is treated as final.
        /// </summary>
        public bool Terminal = true;

        public static GuildCommandResult Parse(JObject json)
        {
            // A missing or different contractVersion rejects the whole reply before anything else
            // is read.
            if (json == null ||
                (int?)json["contractVersion"] != GuildContract.ContractVersion)
                return null;
            JToken okToken = json["ok"];
            if (okToken == null || okToken.Type != JTokenType.Boolean)
                return null;
            var result = new GuildCommandResult { Ok = (bool)okToken, Code = (string)json["code"] };
            if (!GuildStorageScope.TryReadGeneration(json, out result.StorageGeneration))
                return null;
            if (json["terminal"] != null)
            {
                if (json["terminal"].Type != JTokenType.Boolean)
                    return null;
                result.Terminal = (bool)json["terminal"];
                // A successful reply cannot be non-terminal, so this combination is rejected.
                if (!result.Terminal && result.Ok)
                    return null;
            }
            else if (json["storageGeneration"] != null)
            {
                // A storage generation is only accepted together with an explicit terminal flag.
                return null;
            }
            if (json["mailId"] != null && json["grantId"] != null)
                result.ShopDelivery = GuildShopDelivery.Parse(json);
            // Every failure must carry a code. For example,
            // {"contractVersion":1,"ok":false,"code":"GUILD_FULL"} parses as a terminal failure
            // with no command fields.
            if (!result.Ok && string.IsNullOrEmpty(result.Code))
                return null;
            if (!result.Terminal)
            {
                // A non-terminal failure must name its command with a string commandId and an
                // integer commandSeq of 1 or more.
                JToken id = json["commandId"];
                long commandSeq;
                if (id == null || id.Type != JTokenType.String ||
                    !GuildEconomyRules.Integer(json["commandSeq"], out commandSeq) || commandSeq < 1)
                    return null;
                result.CommandId = (string)json["commandId"];
                result.CommandSeq = commandSeq;
            }
            // When lastCommandSeq is present, the command fields are read from the reply and a
            // non-empty commandId is required. A successful reply without lastCommandSeq is
            // rejected, so every Ok result carries its command fields.
            if (json["lastCommandSeq"] != null)
            {
                result.CommandId = (string)json["commandId"];
                result.CommandSeq = (long?)json["commandSeq"] ?? 0;
                result.LastCommandSeq = (long?)json["lastCommandSeq"];
                result.MembershipEpoch = (long?)json["membershipEpoch"] ?? 0;
                result.GuildId = (string)json["guildId"];
                result.ApplicationId = (string)json["applicationId"];
                result.RetryAt = (long?)json["retryAt"] ?? 0;
                if (string.IsNullOrEmpty(result.CommandId))
                    return null;
            }
            else if (result.Ok)
            {
                return null;
            }
            return result;
        }
    }

    public sealed class GuildMember
    {
        public string Uid, Role;
        public long JoinedAt, Epoch;

        public string Nickname;

        public bool Online;
        public long LastSeen;

        public bool IsMaster => Role == GuildContract.RoleMaster;
        public bool IsSubmaster => Role == GuildContract.RoleSubmaster;
    }

    public sealed class GuildApplication
    {
        public string Uid, GuildId, GuildName, ApplicationId;
        public long AppliedAt, ExpiresAt;
        public string Nickname;

        internal static GuildApplication Parse(JToken token)
        {
            var json = token as JObject;
            // A non-object token and a missing or empty applicationId both yield null. Other
            // fields are optional: a missing guild name becomes empty, and missing times become 0.
            if (json == null || string.IsNullOrEmpty((string)json["applicationId"]))
                return null;
            return new GuildApplication
            {
                Uid = (string)json["uid"],
                GuildId = (string)json["guildId"],
                GuildName = (string)json["guildName"] ?? string.Empty,
                ApplicationId = (string)json["applicationId"],
                AppliedAt = (long?)json["appliedAt"] ?? 0,
                ExpiresAt = (long?)json["expiresAt"] ?? 0,
                Nickname = (string)json["nickname"]
            };
        }
    }

    public sealed class GuildBuff
    {
        public string Stat;
        public double Value;
    }

    public sealed class GuildView
    {
        public string GuildId, Name, Intro, Notice, JoinType;

        /// <summary>Per-guild display emblem (1..EmblemCount); defaults to 1.</summary>
        public int Emblem = GuildContract.DefaultEmblem;
        public int MemberCount;

        public int MaxMembers;
        public string MasterUid;
        public long Revision;

        public int Level;
        public string Grade;
        public List<GuildBuff> Buffs = new List<GuildBuff>();

        public long Exp;
        public long? NextLevelExp;
        public string LevelsGeneration;

        public long DailyExpUsed;
        public long? DailyExpCap;

        public string AutoTransferFrom;
        public string AutoTransferTo;
        public long AutoTransferAt;

        public List<GuildMember> Members = new List<GuildMember>();
        public List<GuildApplication> Applications = new List<GuildApplication>();

        public bool RequiresApproval => JoinType == GuildContract.JoinApproval;
    }

    public sealed class GuildCreateChargeState
    {
        public string CommandId { get; private set; }
        public string RequestHash { get; private set; }
        public string GuildId { get; private set; }
        public long Amount { get; private set; }
        public string Marker { get; private set; }
        public long CreatedAt { get; private set; }

        /// <summary>
        /// Command ids must be 8 to 64 characters from letters, digits, underscore and hyphen.
        /// </summary>
        public static bool ValidCommandId(string value)
        {
            if (value == null || value.Length < 8 || value.Length > 64)
                return false;
            foreach (char c in value)
            {
                if (!('a' <= c && c <= 'z' || 'A' <= c && c <= 'Z' || '0' <= c && c <= '9' ||
                    c == '_' || c == '-'))
                    return false;
            }
            return true;
        }

        private static bool Hex(string value, int length)
        {
            // Only lowercase hex digits of exactly the given length pass; uppercase digits fail.
            if (value == null || value.Length != length)
                return false;
            foreach (char c in value)
            {
                if (!('0' <= c && c <= '9' || 'a' <= c && c <= 'f'))
                    return false;
            }
            return true;
        }

        public static GuildCreateChargeState Parse(JToken token)
        {
            var json = token as JObject;
            if (json == null)
                return null;
            // Each key is removed as it is seen. An unknown key fails the Remove, and any key left
            // in the set afterwards was missing, so the record must have exactly these eight keys.
            var allowed = new HashSet<string>
            {
                "schemaVersion", "commandId", "requestHash", "guildId", "amount",
                "marker", "createdAt", "state"
            };
            foreach (JProperty property in json.Properties())
            {
                if (!allowed.Remove(property.Name))
                    return null;
            }
            // schemaVersion must be 1, amount exactly 5000, and createdAt between 1 and
            // 9007199254740991, the largest integer a double holds exactly.
            if (allowed.Count != 0 ||
                !GuildEconomyRules.Integer(json["schemaVersion"], out long schema) || schema != 1 ||
                !GuildEconomyRules.Integer(json["amount"], out long amount) ||
                amount != 5000L ||
                !GuildEconomyRules.Integer(json["createdAt"], out long createdAt) ||
                createdAt < 1 || createdAt > 9007199254740991L)
                return null;
            foreach (string field in new[] { "commandId", "requestHash", "guildId",
                "marker", "state" })
            {
                JToken value = json[field];
                if (value == null || value.Type != JTokenType.String)
                    return null;
            }
            string commandId = (string)json["commandId"];
            string requestHash = (string)json["requestHash"];
            string guildId = (string)json["guildId"];
            // The request hash must be 64 lowercase hex digits and the guild id must be "g" plus
            // 20 lowercase hex digits. The marker must equal GuildCreateCharge.Marker of the
            // command id, and the state must be "owed".
            if (!ValidCommandId(commandId) || !Hex(requestHash, 64) ||
                guildId == null || guildId.Length != 21 ||
                guildId[0] != 'g' ||
                !Hex(guildId.Substring(1), 20) ||
                (string)json["marker"] != GuildCreateCharge.Marker(commandId) ||
                (string)json["state"] != "owed")
                return null;
            return new GuildCreateChargeState
            {
                CommandId = commandId,
                RequestHash = requestHash,
                GuildId = guildId,
                Amount = amount,
                Marker = (string)json["marker"],
                CreatedAt = createdAt
            };
        }

        /// <summary>
        /// Writes the same eight keys that Parse requires, so an instance built by Parse
        /// round-trips through ToJson and Parse.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                ["schemaVersion"] = 1,
                ["commandId"] = CommandId,
                ["requestHash"] = RequestHash,
                ["guildId"] = GuildId,
                ["amount"] = Amount,
                ["marker"] = Marker,
                ["createdAt"] = CreatedAt,
                ["state"] = "owed"
            };
        }

        public bool SameIdentity(GuildCreateChargeState other)
        {
            // Compares every stored field; a null other is never the same.
            return other != null && CommandId == other.CommandId &&
                RequestHash == other.RequestHash && GuildId == other.GuildId &&
                Amount == other.Amount && Marker == other.Marker &&
                CreatedAt == other.CreatedAt;
        }
    }
}
