/*
 * Holds one parsed guild chat entry, which is either a player message or a system event. The
 * setters are internal, so values are filled in by code in this assembly, and a non-null EventType
 * marks the entry as a system event.
 */
using Firebase.Database;
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{
    public sealed class GuildChatMessage
    {
        public string ChannelId { get; internal set; }
        public string PushKey { get; internal set; }
        public string Uid { get; internal set; }
        public string Nickname { get; internal set; }
        public string Text { get; internal set; }
        public long Timestamp { get; internal set; }
        public string EventType { get; internal set; }
        public string MemberUid { get; internal set; }
        public string ToUid { get; internal set; }
        public string Role { get; internal set; }
        public int Level { get; internal set; }
        public int ShopTableId { get; internal set; }
        public long SessionToken { get; internal set; }
        public bool IsSystem => EventType != null;
    }
}
