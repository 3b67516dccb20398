// Stand-in for the game's server behind Firebase.Functions: the callable functions of ranking (the board and its reward rows), chat, nickname, account deletion and error reports, answered from the request, the uid and the database stand-in. Written from the game's calls.
using System;
using System.Collections.Generic;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;

namespace Firebase.Functions
{
    public sealed partial class HttpsCallableReference
    {
        /// <summary>The answer for a function of ranking, chat, nickname, account deletion or error reports, or null when the name is not one of them.</summary>
        private Dictionary<string, object> AnswerCommunity(string uid, JObject request, long now)
        {
            DatabaseReference root = FirebaseDatabase.GetInstance(app).RootReference;
            switch (name)
            {
                case "submitRanking":
                {
                    // The board row is made from the user data the game saved just before the call.
                    string type = (string)request["rankType"];
                    if (type != "BattleScore" && type != "IdleRank")
                        throw new FunctionsException(FunctionsErrorCode.InvalidArgument, "invalid-argument: unknown rankType");
                    string pool = (string)request["communityServer"] ?? "global";
                    DataSnapshot data = root.Child("users").Child(uid).Child("data").GetValueAsync().Result;
                    double score = Convert.ToDouble(data.Child("RankData").Child(type).Value ?? 0d);
                    root.Child("rankings").Child(pool).Child(type).Child(uid).SetValueAsync(new Dictionary<string, object>
                    {
                        { "score", score }, { "nickname", Nickname(root, uid) },
                        { "avatarIdx", Convert.ToInt64(data.Child("PlayerData").Child("AvatarIdx").Value ?? 0L) },
                        { "server", (data.Child("PlayerData").Child("Server").Value ?? 0L).ToString() },
                    }).Wait();
                    return new Dictionary<string, object> { { "success", true }, { "projected", true }, { "score", score }, { "communityServer", pool } };
                }
                case "getRankRewardList":
                {
                    // The reward rows kept under rankRewards/<rankUUID> ({startRank, endRank, rewardItemCount, rewardChartName, costType}), in key order.
                    var rows = new List<object>();
                    foreach (DataSnapshot row in root.Child("rankRewards").Child((string)request["rankUUID"]).GetValueAsync().Result.Children)
                        rows.Add(row.Value);
                    return new Dictionary<string, object> { { "rows", rows } };
                }
                case "joinChatChannel":
                {
                    // One channel per community group; its members are kept under chatChannels/<channelId>/members.
                    string group = (string)request["communityServer"] ?? "global";
                    string channelId = group + "_1";
                    DatabaseReference members = root.Child("chatChannels").Child(channelId).Child("members");
                    members.Child(uid).SetValueAsync(now).Wait();
                    return new Dictionary<string, object>
                    {
                        { "channelId", channelId }, { "communityServer", group }, { "group", group }, { "name", "1" }, { "number", 1L },
                        { "memberCount", members.GetValueAsync().Result.ChildrenCount }, { "maxMembers", 100L },
                        { "leaseExpiresAt", now + 3600000L },
                    };
                }
                case "leaveChatChannel":
                {
                    bool left = false;
                    foreach (DataSnapshot channel in root.Child("chatChannels").GetValueAsync().Result.Children)
                    {
                        if (!channel.Child("members").HasChild(uid)) continue;
                        root.Child("chatChannels").Child(channel.Key).Child("members").Child(uid).RemoveValueAsync().Wait();
                        left = true;
                    }
                    return new Dictionary<string, object> { { "success", true }, { "left", left } };
                }
                case "sendChatMessageV2":
                {
                    string message = ((string)request["message"] ?? "").Trim();
                    if (message.Length == 0)
                        throw new FunctionsException(FunctionsErrorCode.InvalidArgument, "MESSAGE_TOO_SHORT");
                    // The row as the channel readers take it (world chat and guild chat); guild rows carry no tag.
                    ChatChannel(request).Push().SetValueAsync(new Dictionary<string, object>
                    {
                        { "uid", uid }, { "gamerName", Nickname(root, uid) }, { "message", message },
                        { "tag", IsGuildChannel(request) ? "" : (string)request["tag"] ?? "" }, { "ts", now },
                    }).Wait();
                    return new Dictionary<string, object> { { "success", true } };
                }
                case "reportChatMessageV2":
                {
                    string pushKey = (string)request["pushKey"];
                    DataSnapshot row = string.IsNullOrEmpty(pushKey) ? null : ChatChannel(request).Child(pushKey).GetValueAsync().Result;
                    if (row == null || !row.Exists)
                        throw new FunctionsException(FunctionsErrorCode.NotFound, "message not found");
                    root.Child("chatReports").Child((string)request["channelId"]).Child(pushKey).Child(uid).SetValueAsync(new Dictionary<string, object>
                    {
                        { "reason", (string)request["reason"] ?? "" }, { "reportedUid", row.Child("uid").Value }, { "ts", now },
                    }).Wait();
                    return new Dictionary<string, object> { { "success", true } };
                }
                case "changeNickname":
                    return SetNickname(root, uid, ((string)request["nickname"] ?? "").Trim());
                case "ensureDefaultNickname":
                {
                    // A name already set is kept; otherwise the game's default form ("USER" and the uid's first six characters).
                    string current = (string)root.Child("users").Child(uid).Child("profile").Child("nickname").GetValueAsync().Result.Value;
                    return string.IsNullOrEmpty(current) ? SetNickname(root, uid, "USER" + uid.Substring(0, Math.Min(6, uid.Length)))
                        : new Dictionary<string, object> { { "success", true }, { "nickname", current } };
                }
                case "deleteOwnAccount":
                {
                    // The user's data, session, mail, presence, names, board rows and chat memberships go, then the anonymous account.
                    var removals = new Dictionary<string, object>
                    {
                        { "users/" + uid, null }, { "sessions/" + uid, null }, { "mail/" + uid, null }, { "mailV2/" + uid, null }, { "presence/" + uid, null },
                    };
                    foreach (DataSnapshot held in root.Child("nicknames").GetValueAsync().Result.Children)
                        if (uid.Equals(held.Value)) removals["nicknames/" + held.Key] = null;
                    foreach (DataSnapshot pool in root.Child("rankings").GetValueAsync().Result.Children)
                        foreach (DataSnapshot board in pool.Children)
                            if (board.HasChild(uid)) removals["rankings/" + pool.Key + "/" + board.Key + "/" + uid] = null;
                    foreach (DataSnapshot channel in root.Child("chatChannels").GetValueAsync().Result.Children)
                        if (channel.Child("members").HasChild(uid)) removals["chatChannels/" + channel.Key + "/members/" + uid] = null;
                    root.UpdateChildrenAsync(removals).Wait();
                    FirebaseAuth.GetAuth(app).DeleteUser(uid);
                    return new Dictionary<string, object> { { "status", "ok" }, { "authDeleted", true } };
                }
                case "reportClientError":
                {
                    var report = new Dictionary<string, object> { { "ts", now } };
                    foreach (string field in new[] { "message", "stackTrace", "logType", "scene", "appVersion", "platform" })
                        report[field] = (string)request[field] ?? "";
                    root.Child("clientErrors").Child(uid).Push().SetValueAsync(report).Wait();
                    return new Dictionary<string, object> { { "accepted", true }, { "throttled", false } };
                }
            }
            return null;
        }

        private static bool IsGuildChannel(JObject request)
        {
            return ((string)request["channelId"] ?? "").StartsWith("guild_", StringComparison.Ordinal);
        }

        /// <summary>Where a channel's messages are kept: world chat under chat/&lt;channelId&gt;; guild chat in the guild chat database, under chat/guild_&lt;guildId&gt; or, with a storage generation, guildChat/&lt;generation&gt;/&lt;guildId&gt;.</summary>
        private DatabaseReference ChatChannel(JObject request)
        {
            string channelId = (string)request["channelId"];
            if (string.IsNullOrEmpty(channelId))
                throw new FunctionsException(FunctionsErrorCode.InvalidArgument, "invalid-argument: channelId");
            if (!IsGuildChannel(request))
                return FirebaseDatabase.GetInstance(app).RootReference.Child("chat").Child(channelId);
            DatabaseReference guildChat = FirebaseDatabase.GetInstance(app, "https://guild-chat-db.example").RootReference;
            string storage = (string)request["storageGeneration"];
            return storage == null ? guildChat.Child("chat").Child(channelId)
                : guildChat.Child("guildChat").Child(storage).Child(channelId.Substring("guild_".Length));
        }

        /// <summary>The name the game reads back: users/&lt;uid&gt;/profile/nickname, else the saved PlayerData nickname.</summary>
        private static string Nickname(DatabaseReference root, string uid)
        {
            DataSnapshot user = root.Child("users").Child(uid).GetValueAsync().Result;
            string profile = (string)user.Child("profile").Child("nickname").Value;
            return !string.IsNullOrEmpty(profile) ? profile : (string)user.Child("data").Child("PlayerData").Child("nickname").Value ?? "";
        }

        /// <summary>Takes the name for the user (2 to 12 characters, not held by another user) where the game reads it (the profile, the saved PlayerData) and frees the user's previous one.</summary>
        private static Dictionary<string, object> SetNickname(DatabaseReference root, string uid, string nickname)
        {
            if (nickname.Length < 2 || nickname.Length > 12)
                throw new FunctionsException(FunctionsErrorCode.InvalidArgument, "invalid-argument: the nickname must be 2 to 12 characters");
            object holder = root.Child("nicknames").Child(nickname).GetValueAsync().Result.Value;
            if (holder != null && !uid.Equals(holder))
                throw new FunctionsException(FunctionsErrorCode.FailedPrecondition, "already-exists: the nickname is held by another player");
            var update = new Dictionary<string, object>
            {
                { "nicknames/" + nickname, uid }, { "users/" + uid + "/profile/nickname", nickname }, { "users/" + uid + "/profile/gamerId", uid },
                { "users/" + uid + "/data/PlayerData/nickname", nickname },
            };
            string previous = (string)root.Child("users").Child(uid).Child("profile").Child("nickname").GetValueAsync().Result.Value;
            if (!string.IsNullOrEmpty(previous) && previous != nickname) update["nicknames/" + previous] = null;
            root.UpdateChildrenAsync(update).Wait();
            return new Dictionary<string, object> { { "success", true }, { "nickname", nickname } };
        }
    }
}
