/*
 * Validates and persists guild commands that must survive a restart. GuildEconomyRules holds the
 * strict JSON readers and catalog checks. GuildEconomyPending stores one pending command per uid
 * in PlayerPrefs under a hashed key, and each write path first round-trips the command through
 * Parse so that nothing stored fails to load. An optional storage generation selects a separate
 * slot, and an active-generation pointer tells Load and Save which slot is current. Quarantine
 * retires a record from another generation, and expired commands are kept in a bounded history
 * list per active generation.
 */
using static Chart;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;

namespace Crow.Guild
{
    public static class GuildEconomyRules
    {
        /// <summary>
        /// Skus, Types and CoinIds are parallel arrays read by the same index, so an entry added to
        /// one must be added to all three at the same position; for example "guild_gem_small" at
        /// index 11 pairs with CostType.Gem and 2000.
        /// </summary>
        static readonly string[] Skus = { "guild_equip_mtl", "guild_skill_mtl", "guild_skill_ticket", "guild_coin_ticket", "guild_avatar_ticket", "guild_starpaw_ticket", "guild_treasure_ticket", "guild_defense_ticket", "guild_costume_ticket", "guild_skill_produce", "guild_avatar_mtl", "guild_gem_small" };
        static readonly CostType[] Types = { CostType.EquipMTL, CostType.SkillMTL, CostType.SkillStageTicket, CostType.CoinStageTicket, CostType.AvatarStageTicket, CostType.EquipmentStageTicket, CostType.TreasureStageTicket, CostType.DefenseStageTicket, CostType.CostumeStageTicket, CostType.SkillProduceMTL, CostType.AvatarMTL, CostType.Gem };
        static readonly int[] CoinIds = { 3000, 4000, 5000, 7000, 8000, 9000, 10000, 24000, 23000, 15000, 6000, 2000 };
        public static bool KnownSku(string sku) { return sku != null && Array.IndexOf(Skus, sku) >= 0; }
        /// <summary>
        /// An unknown sku gives index -1 and false before the other arrays are read; a known sku
        /// passes only when both the cost type and the coin id at its index match.
        /// </summary>
        public static bool RewardMatches(string sku, CostType type, int coinId) { int i = Array.IndexOf(Skus, sku); return i >= 0 && Types[i] == type && CoinIds[i] == coinId; }
        /// <summary>
        /// Only 64 hex digits in lowercase pass; uppercase digits fail.
        /// </summary>
        public static bool Hash(string value) { return value != null && Regex.IsMatch(value, "^[0-9a-f]{64}$"); }
        /// <summary>
        /// The exact format and the calendar both apply, so a string with an impossible day, such
        /// as the 30th of February, fails.
        /// </summary>
        public static bool ValidDay(string value) { DateTime parsed; return value != null && value.Length == 8 && DateTime.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed); }
        /// <summary>
        /// A month is checked by appending day 01 and parsing it as a day, so only six-digit yyyyMM
        /// values with a month from 01 to 12 pass.
        /// </summary>
        public static bool ValidMonth(string value) { DateTime parsed; return value != null && value.Length == 6 && DateTime.TryParseExact(value + "01", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed); }
        public static bool Period(string value) { return ValidDay(value) || ValidMonth(value); }
        /// <summary>
        /// Returns null for missing or non-string tokens rather than converting numbers or booleans
        /// to text.
        /// </summary>
        public static string String(JToken token) { return token == null || token.Type != JTokenType.String ? null : (string)token; }
        /// <summary>
        /// The out value is true only for a boolean token holding true; the return value says
        /// whether the token was a boolean at all.
        /// </summary>
        public static bool Boolean(JToken token, out bool value) { value = token != null && token.Type == JTokenType.Boolean && (bool)token; return token != null && token.Type == JTokenType.Boolean; }
        /// <summary>
        /// Accepts only JSON integer tokens; NumberStyles.None rejects a sign, so negatives fail,
        /// and values above 2^53 − 1 fail too. When only the range check fails, value keeps the
        /// parsed number, so callers must rely on the return value.
        /// </summary>
        public static bool Integer(JToken token, out long value) { value = 0; return token != null && token.Type == JTokenType.Integer && long.TryParse(token.ToString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 9007199254740991L; }
        /// <summary>
        /// Narrows Integer to int; value is 0 unless every check passes, so 3000000000 gives false
        /// and 0.
        /// </summary>
        public static bool Int(JToken token, out int value) { long parsed; bool ok = Integer(token, out parsed) && parsed <= int.MaxValue; value = ok ? (int)parsed : 0; return ok; }
        /// <summary>
        /// Requires 1 to int.MaxValue; when false is returned, value may still hold an out-of-range
        /// number that Integer parsed.
        /// </summary>
        public static bool Positive(JToken token, out long value) { return Integer(token, out value) && value > 0 && value <= int.MaxValue; }

        /// <summary>
        /// Matches only an exact, case-sensitive member name: TryParse alone also accepts numeric
        /// strings and comma-joined names, and the GetName comparison rejects those. A null or
        /// non-string token gives a null name, which TryParse rejects.
        /// </summary>
        public static bool Enum<T>(JToken token, out T value) where T : struct
        {
            string name = String(token);
            return System.Enum.TryParse(name, false, out value) && System.Enum.GetName(typeof(T), value) == name;
        }

        /// <summary>
        /// Whitelist of availability reason strings; the comparison is exact and case-sensitive,
        /// and null fails.
        /// </summary>
        public static bool Reason(string reason)
        {
            return reason == "AVAILABLE" || reason == "SERVICE_DISABLED" || reason == "NOT_MEMBER" || reason == "GUILD_LEVEL" || reason == "SOLD_OUT" || reason == "INSUFFICIENT_GUILD_MTL";
        }

        /// <summary>
        /// Maps a mission event type to a guild mission id from 4001 to 4007, the same range Parse
        /// accepts for claims; any other type gives 0.
        /// </summary>
        public static int MissionIdForEvent(Chart.MissionType type)
        {
            switch (type)
            {
                case Chart.MissionType.Enemy_Kill_Count: return 4001; case Chart.MissionType.Dungeon_Clear_Count: return 4002; case Chart.MissionType.Gacha_Equipment_Weapon_Count: return 4003;
                case Chart.MissionType.Gacha_Equipment_Core_Count: return 4004; case Chart.MissionType.Gacha_Skill_Count: return 4005; case Chart.MissionType.Equipment_Combine_Count: return 4006;
                case Chart.MissionType.Growth_StatGrow_Level_Count: return 4007; default: return 0;
            }
        }

        /// <summary>
        /// Adds a whole, positive count to progress and saturates at cap. current is first clamped
        /// into 0..cap, with a negative cap treated as 0. The clamped value comes back unchanged
        /// when sum is false, cap is below 1, or count is NaN, infinite, non-positive or
        /// fractional. Comparing count with the remaining room before adding avoids casting a huge
        /// double to long: with cap 10, current 7 and count 5, 5 ≥ 3 gives 10; with current 2 and
        /// count 3 the result is 5.
        /// </summary>
        public static long AddProgress(long current, double count, bool sum, long cap)
        {
            current = Math.Max(0, Math.Min(Math.Max(0, cap), current));
            if (!sum || cap < 1 || double.IsNaN(count) || double.IsInfinity(count) || count <= 0 || count != Math.Floor(count)) return current;
            return count >= cap - current ? cap : current + (long)count;
        }
    }

    public static class GuildEconomyPending
    {
        /// <summary>
        /// Largest number of entries in the expired-command history; both reading and archiving
        /// reject a stored list longer than this.
        /// </summary>
        const int ExpiredHistoryLimit = 4;
        public static bool IsEconomic(string endpoint) { return endpoint == "claimGuildMission" || endpoint == "buyGuildShopItem" || endpoint == "buyGuildBossTicket"; }
        /// <summary>
        /// Durable endpoints are the only ones Parse loads back; any other endpoint is rejected
        /// there, and so cannot be saved.
        /// </summary>
        public static bool IsDurable(string endpoint) { return IsEconomic(endpoint) || GuildBossWire.IsCommand(endpoint) || GuildRankingWire.IsCommand(endpoint) || GuildCommandPayload.IsMembership(endpoint); }
        /// <summary>
        /// Builds the PlayerPrefs key from a SHA-256 of the project id, the uid and the optional
        /// generation, written as uppercase hex without dashes. The v1 prefix marks the slot
        /// without a generation and v2 a slot with one, so different generations never share a key.
        /// </summary>
        static string Key(string uid, string generation = null)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                string value = "your-firebase-project-id:" + uid + (generation == null ? "" : ":" + generation);
                return (generation == null ? "GuildEconomyPending:v1:" : "GuildEconomyPending:v2:") + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-", "");
            }
        }
        /// <summary>
        /// The pointer to the current generation always sits beside the generation-less v1 key,
        /// whichever generation is active.
        /// </summary>
        static string ActiveKey(string uid) { return Key(uid, null) + ":active-generation"; }
        /// <summary>
        /// An absent or empty pointer means no generation (null). A stored value that fails
        /// GuildStorageScope.Valid throws FormatException, which the callers' catch blocks turn
        /// into a failed write or a corrupt load.
        /// </summary>
        static string ActiveGeneration(string uid)
        {
            string value = UnityEngine.PlayerPrefs.GetString(ActiveKey(uid), string.Empty);
            if (value.Length == 0) return null;
            if (!GuildStorageScope.Valid(value)) throw new FormatException();
            return value;
        }

        /// <summary>
        /// Writes exactly seven properties, or eight with storageGeneration; Parse checks the same
        /// count, so any property added here must also be counted there.
        /// </summary>
        public static string Serialize(string uid, GuildCommandLedger.Command command)
        {
            var value = new JObject { ["uid"] = uid, ["projectId"] = "your-firebase-project-id", ["endpoint"] = command.Endpoint,
                ["commandId"] = command.CommandId, ["commandSeq"] = command.CommandSeq, ["expectedMembershipEpoch"] = command.ExpectedEpoch,
                ["payload"] = JObject.FromObject(command.Payload) };
            if (command.StorageGeneration != null) value["storageGeneration"] = command.StorageGeneration;
            return value.ToString(Formatting.None);
        }

        /// <summary>
        /// Tests whether an intent could be stored before it has a command id. It fills the command
        /// with the longest values Parse accepts, so the 4096-character limit is tested against the
        /// worst case. Any exception, such as from an unserializable payload, gives false.
        /// </summary>
        public static bool CanPersistIntent(string uid, string endpoint, System.Collections.Generic.Dictionary<string, object> payload)
        {
            try
            {
                var command = new GuildCommandLedger.Command { Endpoint = endpoint, CommandId = "00000000000000000000000000000000", CommandSeq = 9007199254740991L,
                    ExpectedEpoch = 9007199254740991L, StorageGeneration = new string('g', 64), Payload = payload };
                return Parse(uid, Serialize(uid, command)) != null;
            }
            catch (Exception) { return false; }
        }

        public static GuildCommandLedger.Command Parse(string uid, string text)
        {
            // Empty input and text over 4096 characters are rejected before any JSON parsing.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(text) || text.Length > 4096) return null;
            try
            {
                // Duplicate property names raise an error, which is caught below, so a record
                // cannot carry two conflicting values for one field.
                var obj = JObject.Parse(text, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                string endpoint = (string)obj["endpoint"], commandId = (string)obj["commandId"], storageGeneration;
                // The envelope needs exactly the expected property count and string uid,
                // projectId, endpoint and commandId. The uid must match the caller and the project
                // id must be the fixed one. It also needs a durable endpoint, a command id in Guid
                // "N" form, a sequence of at least 1, a valid epoch integer and an object payload.
                // Any miss returns null.
                if (!GuildStorageScope.TryReadGeneration(obj, out storageGeneration)
                    || obj.Count != (storageGeneration == null ? 7 : 8)
                    || obj["uid"] == null || obj["uid"].Type != JTokenType.String
                    || obj["projectId"] == null || obj["projectId"].Type != JTokenType.String
                    || obj["endpoint"] == null || obj["endpoint"].Type != JTokenType.String
                    || obj["commandId"] == null || obj["commandId"].Type != JTokenType.String
                    || (string)obj["uid"] != uid || (string)obj["projectId"] != "your-firebase-project-id" || !IsDurable(endpoint)
                    || !Guid.TryParseExact(commandId, "N", out _) || !GuildEconomyRules.Integer(obj["commandSeq"], out long seq) || seq < 1
                    || !GuildEconomyRules.Integer(obj["expectedMembershipEpoch"], out long epoch) || !(obj["payload"] is JObject pJson)) return null;
                // Boss, ranking, membership and ticket payloads are checked by their own wire
                // readers; the membership and ticket readers reject with null.
                if (GuildBossWire.IsCommand(endpoint)) return new GuildCommandLedger.Command { Endpoint = endpoint, CommandId = commandId, CommandSeq = seq, ExpectedEpoch = epoch, StorageGeneration = storageGeneration, Payload = GuildBossWire.Payload(endpoint, pJson) };
                if (GuildRankingWire.IsCommand(endpoint)) return new GuildCommandLedger.Command { Endpoint = endpoint, CommandId = commandId, CommandSeq = seq, ExpectedEpoch = epoch, StorageGeneration = storageGeneration, Payload = GuildRankingWire.Payload(pJson) };
                if (GuildCommandPayload.IsMembership(endpoint))
                {
                    var membership = GuildCommandPayload.Membership(endpoint, pJson);
                    return membership == null ? null : new GuildCommandLedger.Command { Endpoint = endpoint, CommandId = commandId, CommandSeq = seq, ExpectedEpoch = epoch, StorageGeneration = storageGeneration, Payload = membership };
                }
                if (endpoint == "buyGuildBossTicket")
                {
                    var ticket = GuildTicketShopWire.Payload(pJson);
                    return ticket == null ? null : new GuildCommandLedger.Command { Endpoint = endpoint, CommandId = commandId, CommandSeq = seq, ExpectedEpoch = epoch, StorageGeneration = storageGeneration, Payload = ticket };
                }
                // Only claimGuildMission and buyGuildShopItem reach this point. Their payload
                // values must be strings or in-range integers, with a boolean allowed only under
                // localEconomyClient; any other value type rejects the whole record.
                var payload = new System.Collections.Generic.Dictionary<string, object>();
                foreach (var property in pJson.Properties())
                {
                    if (property.Value.Type == JTokenType.String) payload[property.Name] = (string)property.Value;
                    else if (GuildEconomyRules.Integer(property.Value, out long number)) payload[property.Name] = number;
                    else if (property.Name == "localEconomyClient" && property.Value.Type == JTokenType.Boolean) payload[property.Name] = (bool)property.Value;
                    else return null;
                }
                // localEconomyClient counts as a fifth key only on a claim where it is true. If it
                // is false, or if it appears on a shop purchase, the count check fails.
                bool local = endpoint == "claimGuildMission" && pJson["localEconomyClient"] != null && pJson["localEconomyClient"].Type == JTokenType.Boolean && (bool)pJson["localEconomyClient"];
                // Together with the endpoint checks below, the exact key count leaves no room for
                // unknown keys: each kind has catalogGeneration plus three required fields.
                bool validPayload = pJson.Count == (local ? 5 : 4) && GuildEconomyRules.Hash((string)pJson["catalogGeneration"]);
                // A claim needs a valid serverDay, a missionId from 4001 to 4007 and progress up
                // to int.MaxValue. A purchase needs a day or month periodId, a known skuId and a
                // quantity from 1 to int.MaxValue.
                if (validPayload && endpoint == "claimGuildMission")
                    validPayload = GuildEconomyRules.ValidDay((string)pJson["serverDay"]) && GuildEconomyRules.Integer(pJson["missionId"], out long mission) && mission >= 4001 && mission <= 4007
                        && GuildEconomyRules.Integer(pJson["progress"], out long progress) && progress <= int.MaxValue;
                else validPayload = validPayload && GuildEconomyRules.Period((string)pJson["periodId"]) && GuildEconomyRules.KnownSku((string)pJson["skuId"])
                        && GuildEconomyRules.Integer(pJson["quantity"], out long quantity) && quantity >= 1 && quantity <= int.MaxValue;
                return validPayload ? new GuildCommandLedger.Command { Endpoint = endpoint, CommandId = commandId, CommandSeq = seq, ExpectedEpoch = epoch, StorageGeneration = storageGeneration, Payload = payload } : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Stores the single pending command for uid in the slot of its generation. The command is
        /// round-tripped through Parse first, so only loadable records are written.
        /// </summary>
        public static bool Save(string uid, GuildCommandLedger.Command command)
        {
            try
            {
                string value = Serialize(uid, command);
                if (Parse(uid, value) == null) return false;
                string current = ActiveGeneration(uid);
                string activeKey = Key(uid, current);
                // Refuses to switch generations while the active slot still holds a record that is
                // not quarantined, so one live pending command cannot be hidden behind another.
                if (current != command.StorageGeneration && UnityEngine.PlayerPrefs.HasKey(activeKey) && !UnityEngine.PlayerPrefs.HasKey(activeKey + ":quarantined")) return false;
                string key = Key(uid, command.StorageGeneration);
                // A quarantined slot is never written again.
                if (UnityEngine.PlayerPrefs.HasKey(key + ":quarantined")) return false;
                UnityEngine.PlayerPrefs.SetString(key, value);
                UnityEngine.PlayerPrefs.Save();
                // The record is written and read back before the pointer moves, so a failure here
                // leaves the pointer on the old slot. The pointer is then saved and checked the
                // same way.
                if (UnityEngine.PlayerPrefs.GetString(key) != value) return false;
                // A null generation is stored by deleting the pointer rather than writing an empty
                // string, which ActiveGeneration reads back as null.
                if (command.StorageGeneration == null) UnityEngine.PlayerPrefs.DeleteKey(ActiveKey(uid));
                else UnityEngine.PlayerPrefs.SetString(ActiveKey(uid), command.StorageGeneration);
                UnityEngine.PlayerPrefs.Save();
                return ActiveGeneration(uid) == command.StorageGeneration;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads the pending command for the active generation, with corrupt separating "nothing
        /// pending" from "something is wrong". A quarantined slot gives null without corrupt, and a
        /// missing record counts as corrupt only when the pointer names a generation. An unparsable
        /// record, a record whose generation differs from the pointer, or any exception (including
        /// a malformed pointer) sets corrupt.
        /// </summary>
        public static GuildCommandLedger.Command Load(string uid, out bool corrupt)
        {
            corrupt = false;
            try
            {
                string generation = ActiveGeneration(uid);
                string key = Key(uid, generation);
                if (UnityEngine.PlayerPrefs.HasKey(key + ":quarantined")) return null;
                if (!UnityEngine.PlayerPrefs.HasKey(key))
                {
                    corrupt = generation != null;
                    return null;
                }
                var command = Parse(uid, UnityEngine.PlayerPrefs.GetString(key));
                if (command != null && command.StorageGeneration != generation) command = null;
                corrupt = command == null;
                return command;
            }
            catch (Exception)
            {
                corrupt = true;
                return null;
            }
        }

        /// <summary>
        /// The history is keyed by the generation active at call time, so changing the pointer
        /// switches to a different list.
        /// </summary>
        static string ExpiredKey(string uid) { return Key(uid, ActiveGeneration(uid)) + ":expired"; }

        /// <summary>
        /// Returns every expired command or none, oldest first. An oversized text, a non-array,
        /// more than four entries, a non-string entry or any entry that Parse rejects yields an
        /// empty list.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<GuildCommandLedger.Command> LoadExpired(string uid)
        {
            var result = new System.Collections.Generic.List<GuildCommandLedger.Command>();
            if (string.IsNullOrEmpty(uid)) return result;
            try
            {
                if (!UnityEngine.PlayerPrefs.HasKey(ExpiredKey(uid))) return result;
                string text = UnityEngine.PlayerPrefs.GetString(ExpiredKey(uid));
                if (text.Length > 20000 || !(JToken.Parse(text) is JArray array) || array.Count > ExpiredHistoryLimit) return result;
                foreach (var token in array)
                {
                    if (token.Type != JTokenType.String) return new System.Collections.Generic.List<GuildCommandLedger.Command>();
                    var command = Parse(uid, (string)token);
                    if (command == null) return new System.Collections.Generic.List<GuildCommandLedger.Command>();
                    result.Add(command);
                }
            }
            catch (Exception) { result.Clear(); }
            return result;
        }

        /// <summary>
        /// Appends a command to the expired history and keeps at most four. A malformed stored list
        /// makes the call fail instead of being overwritten. An entry with the same id and sequence
        /// must equal the new value or the call fails; an equal one is dropped and re-added at the
        /// end. With A B C D stored, archiving E gives A B C D E and then B C D E; archiving C
        /// again gives A B D C.
        /// </summary>
        public static bool TryArchiveExpired(string uid, GuildCommandLedger.Command command)
        {
            try
            {
                string value = Serialize(uid, command);
                if (Parse(uid, value) == null) return false;
                string key = ExpiredKey(uid);
                var array = new JArray();
                if (UnityEngine.PlayerPrefs.HasKey(key))
                {
                    string existing = UnityEngine.PlayerPrefs.GetString(key);
                    if (existing.Length > 20000 || !(JToken.Parse(existing) is JArray previous) || previous.Count > ExpiredHistoryLimit) return false;
                    foreach (var token in previous)
                    {
                        if (token.Type != JTokenType.String) return false;
                        var parsed = Parse(uid, (string)token);
                        if (parsed == null) return false;
                        if (parsed.CommandId == command.CommandId && parsed.CommandSeq == command.CommandSeq)
                        {
                            if ((string)token != value) return false;
                            continue;
                        }
                        array.Add((string)token);
                    }
                }
                array.Add(value);
                while (array.Count > ExpiredHistoryLimit) array.RemoveAt(0);
                string next = array.ToString(Formatting.None);
                UnityEngine.PlayerPrefs.SetString(key, next);
                UnityEngine.PlayerPrefs.Save();
                // Success requires the read-back to match what was written.
                return UnityEngine.PlayerPrefs.GetString(key) == next;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Removes the active generation's record and the pointer, and leaves quarantine markers
        /// and expired history in place; errors are ignored.
        /// </summary>
        public static void Clear(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            try
            {
                UnityEngine.PlayerPrefs.DeleteKey(Key(uid, ActiveGeneration(uid)));
                UnityEngine.PlayerPrefs.DeleteKey(ActiveKey(uid));
                UnityEngine.PlayerPrefs.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marks a stored record from another generation as quarantined under currentGeneration.
        /// The stored text must equal the command's serialization exactly, so only the record
        /// actually on disk can be quarantined.
        /// </summary>
        public static bool Quarantine(string uid, GuildCommandLedger.Command command, string currentGeneration)
        {
            if (!GuildStorageScope.Valid(currentGeneration)) return false;
            if (command == null || command.StorageGeneration == currentGeneration) return false;
            try
            {
                string key = Key(uid, command.StorageGeneration);
                string value = Serialize(uid, command);
                if (Parse(uid, value) == null || !UnityEngine.PlayerPrefs.HasKey(key) || UnityEngine.PlayerPrefs.GetString(key) != value) return false;
                UnityEngine.PlayerPrefs.SetString(key + ":quarantined", currentGeneration);
                // For createGuild the command id is also kept under the generation-less key, where
                // QuarantinedCreateCommandId reads it.
                if (command.Endpoint == "createGuild") UnityEngine.PlayerPrefs.SetString(Key(uid) + ":quarantined-create", command.CommandId);
                UnityEngine.PlayerPrefs.Save();
                if (UnityEngine.PlayerPrefs.GetString(key + ":quarantined") != currentGeneration) return false;
                // The pointer is deleted only after the marker is verified, so Load and Save then
                // fall back to the generation-less slot.
                UnityEngine.PlayerPrefs.DeleteKey(ActiveKey(uid));
                UnityEngine.PlayerPrefs.Save();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns the recorded id only when it parses as a Guid in "N" form; an absent value reads
        /// as empty and gives null.
        /// </summary>
        public static string QuarantinedCreateCommandId(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            string value = UnityEngine.PlayerPrefs.GetString(Key(uid) + ":quarantined-create", string.Empty);
            return Guid.TryParseExact(value, "N", out _) ? value : null;
        }
    }
}
