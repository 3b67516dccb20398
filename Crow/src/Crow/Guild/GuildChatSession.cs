/*
 * Holds chat state for one bound guild channel. Bind records the user, account generation, guild,
 * membership epoch and storage generation. Every Bind or Clear increments Token, so callers can
 * recognise results that belong to an earlier binding. Replace parses a full snapshot of raw rows,
 * drops invalid ones and keeps the newest two hundred in timestamp order. Owns and TryReport act
 * only on messages from the current binding, and TryReport builds the payload for reporting
 * another member's message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Firebase.Database;
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{
    public sealed class GuildChatSession
    {
        public const int HistoryLimit = 200;
        public IReadOnlyList<GuildChatMessage> Messages => messages.AsReadOnly();
        public long Token { get; private set; }
        public string Uid { get; private set; }
        public int AccountGeneration { get; private set; }
        public string GuildId { get; private set; }
        public string StorageGeneration { get; private set; }
        public string ChannelId => GuildId == null ? null : "guild_" + GuildId;
        public long Epoch { get; private set; }
        public bool Active => Uid != null;
        public const string DatabaseUrl = "https://guild-chat-db.example";
        private readonly List<GuildChatMessage> messages = new List<GuildChatMessage>();
        public long Bind(string uid, int generation, string guildId, long epoch, string storageGeneration = null)
        {
            // Clearing first means a rejected Bind still leaves the session inactive and with a
            // new Token.
            Clear();
            // The guild id must match SafeId, for example "g" followed by 20 lowercase hex
            // characters. The epoch must lie between 1 and the upper bound. On failure the session
            // stays inactive.
            if (string.IsNullOrEmpty(uid) || generation < 0 || guildId == null || !SafeId.IsMatch(guildId) || epoch < 1 || epoch > 9007199254740991L) return Token;
            if (storageGeneration != null && !GuildStorageScope.Valid(storageGeneration)) return Token;
            Uid = uid; AccountGeneration = generation; GuildId = guildId; Epoch = epoch; StorageGeneration = storageGeneration;
            return Token;
        }
        public void Clear()
        {
            // AccountGeneration becomes -1, which no generation accepted by Bind (0 or more) can
            // match.
            Token++; Uid = null; GuildId = null; StorageGeneration = null; Epoch = 0; AccountGeneration = -1; messages.Clear();
        }
        public bool Matches(long token, string uid, int generation, string guildId, long epoch, string storageGeneration = null)
        {
            // The token and every identity field must match. A null storage generation matches
            // only a session bound without one.
            return Active && Token == token && Uid == uid && AccountGeneration == generation && GuildId == guildId && Epoch == epoch && StorageGeneration == storageGeneration;
        }
        public bool Replace(long token, IEnumerable<KeyValuePair<string, JObject>> snapshot)
        {
            // A snapshot requested under an earlier token is ignored.
            if (!Active || token != Token) return false;
            var latest = new Dictionary<string, GuildChatMessage>(StringComparer.Ordinal);
            // A later row with the same key overwrites an earlier one. Rows that Parse rejects are
            // skipped.
            foreach (var item in snapshot) { var parsed = Parse(item.Key, item.Value); if (parsed != null) latest[item.Key] = parsed; }
            var ordered = new List<GuildChatMessage>(latest.Values);
            // Ties on timestamp are ordered by push key, compared ordinally, so the ordering does
            // not depend on input order.
            ordered.Sort((a, b) => { int c = a.Timestamp.CompareTo(b.Timestamp); return c == 0 ? string.CompareOrdinal(a.PushKey, b.PushKey) : c; });
            // Example: 250 valid rows give start 50, so the newest 200 are kept, oldest first.
            messages.Clear(); int start = Math.Max(0, ordered.Count - HistoryLimit);
            for (int i = start; i < ordered.Count; i++) messages.Add(ordered[i]);
            return true;
        }
        public bool Owns(GuildChatMessage message)
        {
            // The message must carry the current token and channel, and a row with the same push
            // key and uid must still be in the list.
            return Active && message != null && message.SessionToken == Token && message.ChannelId == ChannelId && messages.Exists(row => row.PushKey == message.PushKey && row.Uid == message.Uid);
        }
        public bool TryReport(GuildChatMessage message, string reason, out Dictionary<string, object> payload)
        {
            payload = null;
            // System events, the user's own messages and reasons outside the fixed set are
            // refused, and the payload stays null.
            if (!Owns(message) || message.IsSystem || message.Uid == Uid || !ValidReason(reason)) return false;
            payload = new Dictionary<string, object>
            {
                ["channelId"] = message.ChannelId,
                ["pushKey"] = message.PushKey,
                ["reason"] = reason,
                ["expectedMembershipEpoch"] = Epoch
            };
            return true;
        }
        public static bool ValidReason(string reason)
        {
            return reason == "INAPPROPRIATE_LANGUAGE" || reason == "OFFENSIVE_NICKNAME" || reason == "SUSPECTED_ABUSE" || reason == "OTHER";
        }
        private GuildChatMessage Parse(string key, JObject row)
        {
            // The "_meta" key and null inputs never produce a message.
            if (key == "_meta" || key == null || row == null) return null;
            try
            {
                // The String helper returns null for a field that is missing, not a JSON string,
                // or longer than its limit.
                var id = String(row, "uid", 256); var name = String(row, "gamerName", 256); var text = String(row, "message", 1024); var tag = String(row, "tag", 32);
                // The timestamp must be a JSON integer, not a string or a float.
                if (id == null || string.IsNullOrEmpty(id) || name == null || text == null || tag == null || row["ts"] == null || row["ts"].Type != JTokenType.Integer) return null;
                long ts = (long)row["ts"]; if (ts <= 0 || ts > 253402300799999L) return null;
                var result = new GuildChatMessage{ChannelId=ChannelId,PushKey=key,Uid=id,Nickname=name,Text=text,Timestamp=ts,SessionToken=Token};
                // A row is a system event only when both the tag and the uid mark it as one. Any
                // other row goes through the player-message checks.
                if (tag == "guild-system" && id == "system")
                {
                    // A system row needs a key matching SystemKey, an empty name, empty text and
                    // an args object.
                    if (!SystemKey.IsMatch(key) || name.Length != 0 || text.Length != 0) return null;
                    string type = String(row, "eventType", 32); var args = row["args"] as JObject; if (args == null) return null;
                    switch (type)
                    {
                        case "created": case "joined": case "left": case "kicked": case "roleChanged": case "masterTransferred": case "autoTransferred": case "dissolved": case "levelUp": case "giftSent":
                            result.EventType = type; result.MemberUid = String(args, "memberUid", 256); result.ToUid = String(args, "toUid", 256); result.Role = String(args, "role", 32);
                            // These event types need a member uid; the transfer events on the next
                            // line need a target uid instead.
                            if ((type == "created" || type == "joined" || type == "left" || type == "kicked" || type == "roleChanged" || type == "giftSent") && string.IsNullOrEmpty(result.MemberUid)) return null;
                            if ((type == "masterTransferred" || type == "autoTransferred") && string.IsNullOrEmpty(result.ToUid)) return null;
                            if (type == "roleChanged" && result.Role != "master" && result.Role != "submaster" && result.Role != "member") return null;
                            // The gift's shop table id must be a JSON integer of at least 1. A
                            // failed conversion is caught below and also yields null.
                            if (type == "giftSent") { if (args["shopTableId"] == null || args["shopTableId"].Type != JTokenType.Integer) return null; result.ShopTableId = (int)args["shopTableId"]; if (result.ShopTableId < 1) return null; }
                            if (type == "levelUp") { if (args["level"] == null || args["level"].Type != JTokenType.Integer) return null; result.Level = (int)args["level"]; if (result.Level < 1 || result.Level > 10000) return null; }
                            break;
                        default: return null;
                    }
                }
                else
                {
                    string normalized; ERROR_MESSAGE denied;
                    // A player message needs a 20-character push key, an empty tag, a uid other
                    // than "system", and text that TryNormalizeMessage accepts. Only whether that
                    // call succeeds is used; the stored Text is the raw value.
                    if (!PushKey.IsMatch(key) || tag != "" || id == "system" || !BackendChatManagerV2.TryNormalizeMessage(text, out normalized, out denied)) return null;
                }
                return result;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidCastException || e is FormatException || e is OverflowException) { return null; }
        }
        private static string String(JObject row, string key, int max)
        {
            if (row[key] == null || row[key].Type != JTokenType.String || ((string)row[key]).Length > max) return null;
            return (string)row[key];
        }
        private static readonly Regex SafeId = new Regex("^g[a-f0-9]{20}$");
        private static readonly Regex PushKey = new Regex("^[A-Za-z0-9_-]{20}$");
        private static readonly Regex SystemKey = new Regex("^sys_[a-f0-9]{64}$");
    }
}
