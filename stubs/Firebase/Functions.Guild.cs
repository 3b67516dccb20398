// Stand-in for the game's server behind Firebase.Functions: the callable functions of the guild, answered from the request, the uid and the database stand-in. Written from the game's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Firebase.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Functions
{
    public sealed partial class HttpsCallableReference
    {
        // Guilds are plain data in the database stand-in's tree: guildServer/guilds/<guildId> (name, intro, notice, emblem,
        // joinType, masterUid, revision, members/<uid>, applications/<applicationId>, boss/<week>) and guildServer/users/<uid>
        // (guildId, role, epoch, version, lastCommandSeq, the last command's reply, the owed create charge, applications,
        // economy, boss session, attempts and reward rights, the guild coins credited and handed over).
        private const string GuildRoot = "guildServer";
        // This server keeps one storage; its name is the storage generation every answer carries.
        private const string GuildStorage = "rtdb1";
        private const int GuildMaxMembers = 30;
        private static readonly object guildGate = new object();
        // The guild ranking's reward catalog (rank range and guild coins) and its generation.
        private const string RankingCatalog = "9418e395de91b8961716ab4be252eb87919634e5c43608fd4aec86ed348622b7";
        private static readonly int[][] RankingTiers =
            { new[] { 1, 1, 2000 }, new[] { 2, 2, 1400 }, new[] { 3, 3, 1100 }, new[] { 4, 10, 800 }, new[] { 11, 25, 400 }, new[] { 26, 50, 200 }, new[] { 51, 100, 100 } };
        // The guild EXP a claim adds: attendance, and each guild mission's row (mission id, EXP) as the client shows them.
        private const long GuildAttendExp = 5;
        private static readonly Dictionary<string, long> GuildMissionExp = new Dictionary<string, long>
            { { "4001", 1 }, { "4002", 3 }, { "4003", 2 }, { "4004", 2 }, { "4005", 2 }, { "4006", 1 }, { "4007", 1 } };
        // The one level this stand-in knows: level 1, grade "1", no buffs; levelsGeneration is the hash of that table.
        private static readonly string GuildLevels = Hex(SHA256.HashData(Encoding.UTF8.GetBytes("[{\"level\":1,\"grade\":\"1\",\"buffs\":[]}]")));

        /// <summary>The answer for one of the guild's functions, or null when the name is not one of them.</summary>
        private Dictionary<string, object> AnswerGuild(string uid, JObject request, long now)
        {
            switch (name)
            {
                case "getMyGuild": case "searchGuilds": case "getGuildNicknameTags": case "drainGuildWallet":
                case "getGuildRanking": case "getGuildMemberContributions": case "getGuildBossState": case "recoverGuildBossBattle":
                case "startGuildBossBattle": case "submitGuildBossBattle": case "claimGuildBossRewards":
                case "createGuild": case "joinGuild": case "leaveGuild": case "guildMemberCommand": case "claimGuildMission":
                    break;
                default:
                    return null;
            }
            FirebaseDatabase db = FirebaseDatabase.GetInstance(app);
            lock (guildGate)
            {
                JObject user = GuildNode(db, "users/" + uid) as JObject ?? new JObject();
                string generation = (string)request["storageGeneration"];
                if (name == "getMyGuild")
                    return MyGuild(db, uid, user, now);
                if (generation != null && generation != GuildStorage)
                    return Reply(false, "STORAGE_GENERATION_CHANGED", user, request, null);
                if (request["commandId"] == null)
                    return ReadGuild(db, uid, user, request, now);
                // A command: the same command again gets its first answer; otherwise it must take the next sequence
                // number and the membership epoch the user has.
                string commandId = (string)request["commandId"];
                long seq = (long?)request["commandSeq"] ?? 0;
                if ((string)user["lastCommandId"] == commandId && user["lastReply"] != null)
                    return JObject.Parse((string)user["lastReply"]).ToObject<Dictionary<string, object>>();
                long lastSeq = (long?)user["lastCommandSeq"] ?? 0;
                string code = seq != lastSeq + 1 ? "COMMAND_SEQUENCE_CONFLICT"
                    : (long?)request["expectedMembershipEpoch"] != ((long?)user["epoch"] ?? 0) ? "STALE_MEMBERSHIP" : null;
                if (code != null)
                    return Reply(false, code, user, request, null);
                var writes = new Dictionary<string, JToken>();
                var extra = new JObject();
                code = GuildCommand(db, uid, user, request, now, writes, extra);
                user["lastCommandSeq"] = seq;
                user["lastCommandId"] = commandId;
                Dictionary<string, object> reply = Reply(code == null, code, user, request, extra);
                user["lastReply"] = JObject.FromObject(reply).ToString(Formatting.None);
                writes["users/" + uid] = user;
                GuildWrite(db, writes);
                return reply;
            }
        }

        /// <summary>A command's answer: its identity, the user's sequence and epoch after it, and the storage.</summary>
        private static Dictionary<string, object> Reply(bool ok, string code, JObject user, JObject request, JObject extra)
        {
            var reply = new Dictionary<string, object>
            {
                { "contractVersion", 1L }, { "ok", ok }, { "terminal", true }, { "storageGeneration", GuildStorage },
                { "lastCommandSeq", (long?)user["lastCommandSeq"] ?? 0 }, { "membershipEpoch", (long?)user["epoch"] ?? 0 },
            };
            if (!ok) reply["code"] = code;
            if (request["commandId"] != null)
            {
                reply["commandId"] = (string)request["commandId"];
                reply["commandSeq"] = (long?)request["commandSeq"] ?? 0;
            }
            if (extra != null)
                foreach (JProperty field in extra.Properties()) reply[field.Name] = field.Value;
            return reply;
        }

        private Dictionary<string, object> MyGuild(FirebaseDatabase db, string uid, JObject user, long now)
        {
            DateTime today = DateTime.UtcNow.Date;
            string day = today.ToString("yyyyMMdd");
            string guildId = (string)user["guildId"];
            JObject guild = guildId == null ? null : GuildNode(db, "guilds/" + guildId) as JObject;
            JToken charge = user["createCharge"];
            // The create charge is owed until the user's saved shop data carries its marker.
            if (charge != null && GuildNode(db, "../users/" + uid + "/data/ShopData")?.ToString(Formatting.None)
                    .Contains((string)charge["marker"]) == true)
            {
                user.Remove("createCharge");
                charge = null;
                GuildWrite(db, new Dictionary<string, JToken> { { "users/" + uid, user } });
            }
            var myApplications = new JArray();
            foreach (JProperty application in (user["applications"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                myApplications.Add(application.Value);
            return new Dictionary<string, object>
            {
                { "contractVersion", 1L }, { "ok", true }, { "enabled", true }, { "storageGeneration", GuildStorage }, { "ready", true },
                { "createChargeProtocol", 1L }, { "pendingCreateCharge", charge },
                { "membershipEpoch", (long?)user["epoch"] ?? 0 }, { "membershipVersion", (long?)user["version"] ?? 0 },
                { "lastCommandSeq", (long?)user["lastCommandSeq"] ?? 0 }, { "role", guild == null ? null : (string)user["role"] },
                { "guild", guild == null ? null : GuildView(db, guildId, guild, (string)user["role"] != "member") },
                { "myApplications", myApplications },
                { "attendedToday", (string)user["attendedDay"] == day }, { "guildMTL", ((long?)user["drainedTotal"] ?? 0) - ((long?)user["handedOver"] ?? 0) }, { "serverDay", day },
                { "resetAt", new DateTimeOffset(today.AddDays(1)).ToUnixTimeMilliseconds() },
            };
        }

        private static JObject GuildView(FirebaseDatabase db, string guildId, JObject guild, bool officer)
        {
            var members = new JArray();
            foreach (JProperty member in ((JObject)guild["members"]).Properties())
                members.Add(new JObject
                {
                    ["uid"] = member.Name, ["role"] = member.Value["role"], ["joinedAt"] = member.Value["joinedAt"],
                    ["epoch"] = member.Value["epoch"], ["nickname"] = Nickname(db, member.Name),
                });
            var applications = new JArray();
            if (officer)
                foreach (JProperty application in (guild["applications"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    var row = (JObject)application.Value.DeepClone();
                    row["nickname"] = Nickname(db, (string)row["uid"]);
                    applications.Add(row);
                }
            return new JObject
            {
                ["guildId"] = guildId, ["name"] = guild["name"], ["intro"] = guild["intro"], ["notice"] = guild["notice"] ?? "",
                ["joinType"] = guild["joinType"], ["emblem"] = guild["emblem"], ["memberCount"] = members.Count,
                ["maxMembers"] = GuildMaxMembers, ["masterUid"] = guild["masterUid"], ["revision"] = guild["revision"],
                ["members"] = members, ["applications"] = applications,
                ["level"] = 1, ["grade"] = "1", ["exp"] = (long?)guild["exp"] ?? 0, ["nextLevelExp"] = null,
                ["levelsGeneration"] = GuildLevels, ["buffs"] = new JArray(), ["dailyExpUsed"] = 0, ["dailyExpCap"] = null,
            };
        }

        private static string Nickname(FirebaseDatabase db, string uid)
        {
            return (string)GuildNode(db, "../users/" + uid + "/data/PlayerData/nickname");
        }

        /// <summary>The reads that carry no command: each answers with the storage it was asked about.</summary>
        private Dictionary<string, object> ReadGuild(FirebaseDatabase db, string uid, JObject user, JObject request, long now)
        {
            var reply = new Dictionary<string, object>
            {
                { "contractVersion", 1L }, { "ok", true }, { "storageGeneration", GuildStorage }, { "ready", true },
            };
            switch (name)
            {
                case "searchGuilds":
                {
                    string prefix = ((string)request["prefix"] ?? "").Trim();
                    var guilds = new JArray();
                    foreach (JProperty guild in (GuildNode(db, "guilds") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        if (((string)guild.Value["name"]).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            guilds.Add(new JObject
                            {
                                ["guildId"] = guild.Name, ["name"] = guild.Value["name"], ["intro"] = guild.Value["intro"],
                                ["memberCount"] = ((JObject)guild.Value["members"]).Count, ["maxMembers"] = GuildMaxMembers,
                                ["joinType"] = guild.Value["joinType"], ["emblem"] = guild.Value["emblem"],
                            });
                    reply["guilds"] = new JArray(guilds.OrderBy(g => (string)g["name"], StringComparer.OrdinalIgnoreCase).Take(20));
                    reply["nextCursor"] = null;
                    return reply;
                }
                case "getGuildNicknameTags":
                {
                    var tags = new JArray();
                    foreach (JToken tagged in request["uids"] as JArray ?? new JArray())
                    {
                        string guildId = (string)GuildNode(db, "users/" + (string)tagged + "/guildId");
                        tags.Add(new JObject { ["uid"] = tagged, ["guildName"] = guildId == null ? null : GuildNode(db, "guilds/" + guildId + "/name") });
                    }
                    reply["tags"] = tags;
                    return reply;
                }
                case "drainGuildWallet":
                {
                    // Guild coins are kept on the device (the local economy); the server hands over the running total of the
                    // coins it credited (boss rewards) and the mission claims and attendance it has recorded.
                    JObject economy = user["economy"] as JObject ?? new JObject();
                    reply["drainedTotal"] = (long?)user["drainedTotal"] ?? 0;
                    user["handedOver"] = (long?)user["drainedTotal"] ?? 0;
                    GuildWrite(db, new Dictionary<string, JToken> { { "users/" + uid, user } });
                    reply["attendedDay"] = user["attendedDay"];
                    reply["economy"] = economy;
                    return reply;
                }
                case "getGuildRanking":
                {
                    // Guilds rank by the week's boss damage (guilds/<id>/boss/<week>: damageUnits, reachedAt); a past week is
                    // settled. Rewards need minGuilds qualifying guilds.
                    string week = (string)request["weekId"] ?? WeekOf(DateTime.UtcNow);
                    string serverWeek = WeekOf(DateTime.UtcNow);
                    var rows = new List<JObject>();
                    foreach (JProperty guild in (GuildNode(db, "guilds") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    {
                        JToken boss = guild.Value["boss"]?[week];
                        if (boss == null || (string)boss["damageUnits"] == "0") continue;
                        rows.Add(new JObject
                        {
                            ["guildId"] = guild.Name, ["name"] = guild.Value["name"], ["emblem"] = guild.Value["emblem"], ["level"] = 1,
                            ["grade"] = "1", ["memberCount"] = ((JObject)guild.Value["members"]).Count,
                            ["damageUnits"] = boss["damageUnits"], ["reachedAt"] = boss["reachedAt"],
                        });
                    }
                    rows = rows.OrderByDescending(r => System.Numerics.BigInteger.Parse((string)r["damageUnits"]))
                        .ThenBy(r => (long)r["reachedAt"]).ToList();
                    for (int i = 0; i < rows.Count; i++) rows[i].AddFirst(new JProperty("rank", i + 1));
                    long start = WeekStart(week);
                    bool completed = string.CompareOrdinal(week, serverWeek) < 0;
                    reply["enabled"] = true;
                    reply["serverNow"] = now;
                    reply["serverWeek"] = serverWeek;
                    reply["weekId"] = week;
                    reply["startsAt"] = start;
                    reply["endsAt"] = start + 604800000L;
                    reply["status"] = completed ? "completed" : "open";
                    reply["logicalServerId"] = "global";
                    reply["catalogGeneration"] = RankingCatalog;
                    reply["firstWeek"] = serverWeek;
                    reply["minGuilds"] = 10;
                    reply["totalGuilds"] = ((GuildNode(db, "guilds") as JObject)?.Count ?? 0);
                    reply["qualifyingGuilds"] = rows.Count;
                    reply["rewardTiers"] = JArray.FromObject(RankingTiers.Select(t => new { fromRank = t[0], toRank = t[1], guildMTL = t[2] }));
                    reply["entries"] = new JArray(rows.Take(100));
                    reply["ownEntry"] = rows.FirstOrDefault(r => (string)r["guildId"] == (string)user["guildId"]);
                    reply["settlementId"] = completed ? "grs_" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(week + ":global"))) : null;
                    reply["ownReward"] = null;
                    return reply;
                }
                case "getGuildMemberContributions":
                {
                    // Each member's boss damage this week, highest first; rank 0 for none.
                    string guildId = (string)user["guildId"];
                    JObject guild = guildId == null ? null : GuildNode(db, "guilds/" + guildId) as JObject;
                    if (guild == null) return Reply(false, "NOT_MEMBER", user, request, null);
                    string week = WeekOf(DateTime.UtcNow);
                    long start = WeekStart(week);
                    var members = ((JObject)guild["members"]).Properties().Select(m => new JObject
                    {
                        ["nickname"] = Nickname(db, m.Name) ?? m.Name,
                        ["damageUnits"] = (string)guild["boss"]?[week]?["members"]?[m.Name] ?? "0", ["isMe"] = m.Name == uid,
                    }).OrderByDescending(m => System.Numerics.BigInteger.Parse((string)m["damageUnits"])).ToList();
                    for (int i = 0; i < members.Count; i++)
                    {
                        bool tie = i > 0 && (string)members[i]["damageUnits"] == (string)members[i - 1]["damageUnits"];
                        members[i].AddFirst(new JProperty("rank", (string)members[i]["damageUnits"] == "0" ? 0 : tie ? (int)members[i - 1]["rank"] : i + 1));
                    }
                    reply["serverNow"] = now;
                    reply["serverWeek"] = week;
                    reply["weekId"] = week;
                    reply["startsAt"] = start;
                    reply["endsAt"] = start + 604800000L;
                    reply["guildId"] = guildId;
                    reply["membershipEpoch"] = (long?)user["epoch"] ?? 0;
                    reply["entries"] = new JArray(members);
                    return reply;
                }
                case "getGuildBossState":
                {
                    string guildId = (string)user["guildId"];
                    string week = WeekOf(DateTime.UtcNow);
                    JToken boss = guildId == null ? null : GuildNode(db, "guilds/" + guildId + "/boss/" + week);
                    JObject catalog = BossCatalog();
                    var rewards = new JArray();
                    foreach (JProperty row in (user["bossWeeks"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        rewards.Add(BossReward(db, user, row.Name));
                    reply["enabled"] = true;
                    reply["serverNow"] = now;
                    reply["lastCommandSeq"] = (long?)user["lastCommandSeq"] ?? 0;
                    reply["membershipEpoch"] = (long?)user["epoch"] ?? 0;
                    reply["serverDay"] = DateTime.UtcNow.ToString("yyyyMMdd");
                    reply["serverWeek"] = week;
                    // Tickets are kept on the device (localTicket); the server counts the attempts it has started.
                    reply["tickets"] = new JObject
                    {
                        ["balance"] = 0, ["attemptsToday"] = Math.Min(4, (int?)user["bossAttempts"]?[DateTime.UtcNow.ToString("yyyyMMdd")] ?? 0),
                        ["attemptsWeek"] = Math.Min(16, (int?)user["bossAttempts"]?["week" + week] ?? 0),
                    };
                    reply["wallet"] = new JObject { ["guildMTL"] = ((long?)user["drainedTotal"] ?? 0) - ((long?)user["handedOver"] ?? 0) };
                    reply["catalog"] = catalog;
                    reply["session"] = user["bossSession"];
                    reply["guild"] = guildId == null ? null : new JObject
                    {
                        ["guildId"] = guildId, ["totalDamageUnits"] = (string)boss?["damageUnits"] ?? "0", ["clearedStage"] = (int?)boss?["clearedStage"] ?? 0,
                    };
                    reply["rewards"] = rewards;
                    reply["nextCursor"] = null;
                    return reply;
                }
                case "recoverGuildBossBattle":
                {
                    JToken session = user["bossSession"];
                    if (session == null || (string)session["sessionId"] != (string)request["sessionId"])
                        return Reply(false, "SESSION_NOT_FOUND", user, request, null);
                    reply["serverNow"] = now;
                    reply["session"] = session;
                    return reply;
                }
            }
            return null;
        }

        /// <summary>The boss catalog: 30 stages of the three guild bosses, each stage's HP and guild coins; thresholds add four
        /// times a stage's HP; generation is the content hash of the rest.</summary>
        private JObject BossCatalog()
        {
            var stages = new JArray();
            long threshold = 0;
            for (int stage = 1; stage <= 30; stage++)
            {
                long total = 600000L * stage;
                threshold += 4 * total;
                stages.Add(new JObject
                {
                    ["stage"] = stage, ["totalBaseHp"] = total.ToString(), ["thresholdUnits"] = threshold.ToString(), ["guildMTL"] = stage < 30 ? 80 : 130,
                    ["bosses"] = new JArray(new[] { 201001, 201005, 201015 }.Select((enemy, i) => new JObject
                    {
                        ["slot"] = i + 1, ["enemyId"] = enemy, ["baseHp"] = (100000L * (i + 1) * stage).ToString(), ["attackDamage"] = 100 * stage,
                    })),
                });
            }
            long maxAttempt = 600000L * 30;
            var catalog = new JObject
            {
                ["scope"] = "live-server", ["projectId"] = app.Options.ProjectId, ["schemaVersion"] = 2, ["numericPolicy"] = "guild-boss-hp-floor-v1",
                ["maxDigits"] = 32, ["battleMs"] = 120000, ["minSubmitMs"] = 0, ["sessionTtlMs"] = 150000, ["dailyTickets"] = 2, ["ticketCap"] = 4,
                ["maxDayAttempts"] = 4, ["maxWeekAttempts"] = 16, ["mapResource"] = "Map_GuildStage", ["stages"] = stages,
                ["sourcePreviewGeneration"] = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(stages.ToString(Formatting.None)))),
                ["maxAttemptDamage"] = maxAttempt.ToString(), ["maxDayDamage"] = (maxAttempt * 4).ToString(), ["maxWeekDamage"] = (maxAttempt * 16).ToString(),
                ["maxWeekReward"] = 2450,
            };
            catalog["generation"] = ContentHash(catalog);
            return catalog;
        }

        /// <summary>SHA-256 of the JSON with keys in ordinal order at every depth.</summary>
        private static string ContentHash(JToken value)
        {
            return Hex(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(value).ToString(Formatting.None))));
        }

        private static JToken Canonical(JToken value)
        {
            if (value is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Canonical(p.Value))));
            return value is JArray a ? new JArray(a.Select(Canonical)) : value.DeepClone();
        }

        /// <summary>The user's boss reward right for a week: the stages its guild cleared since the user's first submit.</summary>
        private JObject BossReward(FirebaseDatabase db, JObject user, string week)
        {
            JToken row = user["bossWeeks"][week];
            int cleared = (int?)GuildNode(db, "guilds/" + (string)row["guildId"] + "/boss/" + week + "/clearedStage") ?? (int?)row["clearedStage"] ?? 0;
            int from = (int?)row["fromStage"] ?? 0, earned = 0;
            for (int stage = from + 1; stage <= cleared; stage++) earned |= 1 << (stage - 1);
            int claimed = (int?)row["claimedMask"] ?? 0;
            long claimable = 0;
            for (int stage = 1; stage <= 30; stage++)
                if ((earned & ~claimed & (1 << (stage - 1))) != 0) claimable += stage < 30 ? 80 : 130;
            return new JObject
            {
                ["weekId"] = week, ["catalogGeneration"] = (string)row["catalogGeneration"], ["earnedMask"] = earned, ["claimedMask"] = claimed,
                ["claimableGuildMTL"] = claimable,
            };
        }

        /// <summary>The Monday (UTC) that starts the week of the day, yyyyMMdd.</summary>
        private static string WeekOf(DateTime day)
        {
            return day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyyMMdd");
        }

        private static long WeekStart(string week)
        {
            return new DateTimeOffset(DateTime.ParseExact(week, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)).ToUnixTimeMilliseconds();
        }

        /// <summary>Applies one command to the user and guild rows (writes collected in writes); null when it is done, else the refusal code.</summary>
        private string GuildCommand(FirebaseDatabase db, string uid, JObject user, JObject request, long now,
            Dictionary<string, JToken> writes, JObject extra)
        {
            string guildId = (string)user["guildId"];
            JObject guild = guildId == null ? null : GuildNode(db, "guilds/" + guildId) as JObject;
            string role = (string)user["role"];
            string day = DateTime.UtcNow.ToString("yyyyMMdd");
            switch (name == "guildMemberCommand" ? (string)request["op"] : name)
            {
                case "createGuild":
                {
                    if (guild != null) return "ALREADY_MEMBER";
                    string guildName = ((string)request["name"] ?? "").Trim();
                    if (guildName.Length < 2 || guildName.Length > 12) return "INVALID_NAME";
                    foreach (JProperty other in (GuildNode(db, "guilds") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        if (string.Equals((string)other.Value["name"], guildName, StringComparison.OrdinalIgnoreCase)) return "NAME_TAKEN";
                    guildId = "g" + Guid.NewGuid().ToString("N").Substring(0, 20);
                    guild = new JObject
                    {
                        ["name"] = guildName, ["intro"] = (string)request["intro"] ?? "", ["notice"] = "", ["emblem"] = request["emblem"],
                        ["joinType"] = "free", ["masterUid"] = uid, ["createdAt"] = now, ["revision"] = 1, ["members"] = new JObject(),
                    };
                    Join(uid, user, guild, guildId, "master", now);
                    string commandId = (string)request["commandId"];
                    // The game charges the price itself: the charge stays owed until its saved data shows the marker.
                    user["createCharge"] = new JObject
                    {
                        ["schemaVersion"] = 1, ["commandId"] = commandId,
                        ["requestHash"] = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(request.ToString(Formatting.None)))),
                        ["guildId"] = guildId, ["amount"] = 5000, ["marker"] = "guildCreate_" + commandId, ["createdAt"] = now, ["state"] = "owed",
                    };
                    break;
                }
                case "joinGuild":
                case "apply":
                {
                    if (guild != null) return "ALREADY_MEMBER";
                    guildId = (string)request["guildId"];
                    guild = GuildNode(db, "guilds/" + guildId) as JObject;
                    if (guild == null) return "GUILD_NOT_FOUND";
                    if (((JObject)guild["members"]).Count >= GuildMaxMembers) return "GUILD_FULL";
                    if (name == "joinGuild")
                    {
                        if ((string)guild["joinType"] == "approval") return "JOIN_APPROVAL_REQUIRED";
                        Join(uid, user, guild, guildId, "member", now);
                        break;
                    }
                    JObject mine = user["applications"] as JObject ?? new JObject();
                    if (mine.Properties().Any(a => (string)a.Value["guildId"] == guildId)) return "ALREADY_APPLIED";
                    string applicationId = "a" + Guid.NewGuid().ToString("N").Substring(0, 20);
                    var application = new JObject
                    {
                        ["applicationId"] = applicationId, ["uid"] = uid, ["guildId"] = guildId, ["guildName"] = guild["name"],
                        ["appliedAt"] = now, ["expiresAt"] = now + 7 * 86400000L,
                    };
                    mine[applicationId] = application;
                    user["applications"] = mine;
                    guild["applications"] = guild["applications"] as JObject ?? new JObject();
                    guild["applications"][applicationId] = application;
                    extra["applicationId"] = applicationId;
                    break;
                }
                case "cancelApplication":
                {
                    string applicationId = (string)request["applicationId"];
                    if (user["applications"]?[applicationId] == null) return "APPLICATION_NOT_FOUND";
                    ((JObject)user["applications"]).Remove(applicationId);
                    writes["guilds/" + (string)request["guildId"] + "/applications/" + applicationId] = null;
                    return null;
                }
                case "leaveGuild":
                {
                    if (guild == null) return "NOT_MEMBER";
                    var members = (JObject)guild["members"];
                    if (role == "master" && members.Count > 1) return "MASTER_TRANSFER_REQUIRED";
                    members.Remove(uid);
                    Leave(user);
                    if (members.Count == 0) guild = null;
                    break;
                }
                case "attend":
                    if (guild == null) return "NOT_MEMBER";
                    if ((string)user["attendedDay"] == day) return "ALREADY_ATTENDED";
                    user["attendedDay"] = day;
                    writes["guilds/" + guildId + "/exp"] = ((long?)guild["exp"] ?? 0) + GuildAttendExp;
                    return null;
                case "claimGuildMission":
                {
                    if (guild == null) return "NOT_MEMBER";
                    string serverDay = (string)request["serverDay"];
                    if (serverDay != day) return "COMMAND_EXPIRED";
                    JObject economy = user["economy"] as JObject ?? new JObject();
                    if ((string)economy["missionDay"] != day) economy = new JObject { ["missionDay"] = day, ["claimedMissions"] = new JObject() };
                    string missionId = (string)request["missionId"];
                    if (economy["claimedMissions"][missionId] != null) return "MISSION_ALREADY_CLAIMED";
                    economy["claimedMissions"][missionId] = true;
                    user["economy"] = economy;
                    writes["guilds/" + guildId + "/exp"] = ((long?)guild["exp"] ?? 0) + GuildMissionExp.GetValueOrDefault(missionId);
                    return null;
                }
                case "startGuildBossBattle":
                {
                    if (guild == null) return "NOT_MEMBER";
                    string week = WeekOf(DateTime.UtcNow);
                    JObject catalog = BossCatalog();
                    if ((string)request["weekId"] != week || (string)request["catalogGeneration"] != (string)catalog["generation"]) return "CATALOG_CHANGED";
                    JToken session = user["bossSession"];
                    if (session != null && (string)session["state"] == "started" && now < (long)session["expiresAt"]) return "SESSION_ACTIVE";
                    int stage = Math.Min(30, ((int?)guild["boss"]?[week]?["clearedStage"] ?? 0) + 1);
                    var attempts = user["bossAttempts"] as JObject ?? new JObject();
                    // The week is counted under its own key: on a Monday the week's id is the day's date.
                    if (((int?)attempts[day] ?? 0) >= 4 || ((int?)attempts["week" + week] ?? 0) >= 16) return "ATTEMPT_LIMIT";
                    user["bossAttempts"] = new JObject { [day] = ((int?)attempts[day] ?? 0) + 1, ["week" + week] = ((int?)attempts["week" + week] ?? 0) + 1 };
                    var start = new JObject
                    {
                        ["contractVersion"] = 1, ["commandId"] = request["commandId"], ["commandSeq"] = request["commandSeq"],
                        ["expectedMembershipEpoch"] = request["expectedMembershipEpoch"], ["weekId"] = week, ["catalogGeneration"] = catalog["generation"],
                    };
                    if (request["localTicket"] != null) start["localTicket"] = request["localTicket"];
                    var created = new JObject
                    {
                        ["sessionId"] = "gbs_" + Guid.NewGuid().ToString("N"), ["weekId"] = week, ["guildId"] = guildId, ["catalogGeneration"] = catalog["generation"],
                        ["membershipEpoch"] = user["epoch"], ["startedAt"] = now, ["battleEndsAt"] = now + 120000, ["expiresAt"] = now + 150000,
                        ["submitNotBefore"] = now, ["state"] = "started", ["stage"] = catalog["stages"][stage - 1], ["startCommand"] = start,
                    };
                    created["sourceSnapshotHash"] = ContentHash(created);
                    user["bossSession"] = created;
                    extra["serverNow"] = now;
                    extra["session"] = created;
                    return null;
                }
                case "submitGuildBossBattle":
                {
                    JObject session = user["bossSession"] as JObject;
                    if (session == null || (string)session["sessionId"] != (string)request["sessionId"]) return "SESSION_NOT_FOUND";
                    if ((string)session["state"] != "started" || now >= (long)session["expiresAt"]) return "SESSION_EXPIRED";
                    string week = (string)session["weekId"];
                    var damage = System.Numerics.BigInteger.Parse((string)request["damageUnits"]);
                    // The guild's week total and each member's share; the cleared stage is the last threshold reached.
                    string bossPath = "guilds/" + (string)session["guildId"] + "/boss/" + week;
                    JObject boss = GuildNode(db, bossPath) as JObject ?? new JObject { ["damageUnits"] = "0", ["clearedStage"] = 0 };
                    JObject weeks = user["bossWeeks"] as JObject ?? new JObject();
                    if (weeks[week] == null)
                        weeks[week] = new JObject { ["guildId"] = session["guildId"], ["fromStage"] = boss["clearedStage"], ["catalogGeneration"] = session["catalogGeneration"], ["claimedMask"] = 0 };
                    var total = System.Numerics.BigInteger.Parse((string)boss["damageUnits"]) + damage;
                    boss["damageUnits"] = total.ToString();
                    boss["reachedAt"] = now;
                    boss["members"] = boss["members"] as JObject ?? new JObject();
                    boss["members"][uid] = (System.Numerics.BigInteger.Parse((string)boss["members"][uid] ?? "0") + damage).ToString();
                    int cleared = 0;
                    foreach (JToken stage in BossCatalog()["stages"])
                        if (total >= System.Numerics.BigInteger.Parse((string)stage["thresholdUnits"])) cleared = (int)stage["stage"];
                    boss["clearedStage"] = cleared;
                    weeks[week]["clearedStage"] = cleared;
                    user["bossWeeks"] = weeks;
                    session["state"] = "submitted";
                    extra["serverNow"] = now;
                    extra["sessionId"] = session["sessionId"];
                    extra["weekId"] = week;
                    extra["catalogGeneration"] = session["catalogGeneration"];
                    extra["damageUnits"] = request["damageUnits"];
                    extra["totalDamageUnits"] = boss["damageUnits"];
                    extra["clearedStage"] = cleared;
                    extra["session"] = session;
                    GuildWrite(db, new Dictionary<string, JToken> { { bossPath, boss } });
                    extra["earnedMask"] = BossReward(db, user, week)["earnedMask"];
                    return null;
                }
                case "claimGuildBossRewards":
                {
                    string week = (string)request["weekId"];
                    if (user["bossWeeks"]?[week] == null) return "NO_REWARD";
                    JObject right = BossReward(db, user, week);
                    int mask = (int)request["stageMask"] & (int)right["earnedMask"] & ~(int)right["claimedMask"];
                    long credited = 0;
                    for (int stage = 1; stage <= 30; stage++)
                        if ((mask & (1 << (stage - 1))) != 0) credited += stage < 30 ? 80 : 130;
                    // The guild coins go to the user's server wallet, which the next drain hands over to the device.
                    user["bossWeeks"][week]["claimedMask"] = (int)right["claimedMask"] | mask;
                    user["drainedTotal"] = ((long?)user["drainedTotal"] ?? 0) + credited;
                    extra["serverNow"] = now;
                    extra["weekId"] = week;
                    extra["catalogGeneration"] = right["catalogGeneration"];
                    extra["earnedMask"] = right["earnedMask"];
                    extra["claimedMask"] = (int)right["claimedMask"] | mask;
                    extra["creditedGuildMTL"] = credited;
                    extra["guildMTL"] = ((long?)user["drainedTotal"] ?? 0) - ((long?)user["handedOver"] ?? 0);
                    extra["membershipVersion"] = (long?)user["version"] ?? 0;
                    extra["mailIds"] = new JArray();
                    return null;
                }
                default:
                {
                    // The officers' commands on another member or application, and the settings.
                    if (guild == null) return "NOT_MEMBER";
                    if (role != "master" && role != "submaster") return "NOT_AUTHORIZED";
                    string op = (string)request["op"];
                    if (op == "updateSettings")
                    {
                        foreach (string field in new[] { "intro", "notice", "emblem", "joinType" })
                            if (request[field] != null) guild[field] = request[field];
                        break;
                    }
                    string target = (string)request["targetUid"];
                    JObject targetUser = GuildNode(db, "users/" + target) as JObject ?? new JObject();
                    if (op == "acceptApplication" || op == "rejectApplication")
                    {
                        string applicationId = (string)request["applicationId"];
                        if (guild["applications"]?[applicationId] == null) return "APPLICATION_NOT_FOUND";
                        ((JObject)guild["applications"]).Remove(applicationId);
                        (targetUser["applications"] as JObject)?.Remove(applicationId);
                        if (op == "acceptApplication")
                        {
                            if (targetUser["guildId"] != null) return "ALREADY_MEMBER";
                            Join(target, targetUser, guild, guildId, "member", now);
                        }
                        writes["users/" + target] = targetUser;
                        break;
                    }
                    JObject member = guild["members"][target] as JObject;
                    if (member == null) return "TARGET_NOT_MEMBER";
                    if ((long?)request["expectedTargetEpoch"] != (long?)member["epoch"]) return "STALE_TARGET";
                    if (op != "kick" && role != "master") return "NOT_AUTHORIZED";
                    if (op == "kick")
                    {
                        if ((string)member["role"] != "member" && role != "master") return "NOT_AUTHORIZED";
                        ((JObject)guild["members"]).Remove(target);
                        Leave(targetUser);
                    }
                    else if (op == "setRole")
                    {
                        member["role"] = targetUser["role"] = request["role"];
                        targetUser["version"] = ((long?)targetUser["version"] ?? 0) + 1;
                    }
                    else
                    {
                        member["role"] = targetUser["role"] = "master";
                        guild["members"][uid]["role"] = user["role"] = "submaster";
                        guild["masterUid"] = target;
                        user["version"] = ((long?)user["version"] ?? 0) + 1;
                        targetUser["version"] = ((long?)targetUser["version"] ?? 0) + 1;
                    }
                    writes["users/" + target] = targetUser;
                    break;
                }
            }
            if (guild != null) guild["revision"] = ((long?)guild["revision"] ?? 0) + 1;
            writes["guilds/" + guildId] = guild;
            extra["guildId"] = guildId;
            return null;
        }

        /// <summary>Makes the user a member: a new membership epoch, the guild's member row and the user's guild.</summary>
        private static void Join(string uid, JObject user, JObject guild, string guildId, string role, long now)
        {
            long epoch = ((long?)user["epoch"] ?? 0) + 1;
            guild["members"][uid] = new JObject { ["role"] = role, ["joinedAt"] = now, ["epoch"] = epoch };
            user["guildId"] = guildId;
            user["role"] = role;
            user["epoch"] = epoch;
            user["version"] = ((long?)user["version"] ?? 0) + 1;
            user.Remove("applications");
        }

        private static void Leave(JObject user)
        {
            user.Remove("guildId");
            user.Remove("role");
            user["epoch"] = ((long?)user["epoch"] ?? 0) + 1;
            user["version"] = ((long?)user["version"] ?? 0) + 1;
        }

        /// <summary>A copy of the node at guildServer/path ("../" reaches the rest of the tree).</summary>
        private static JToken GuildNode(FirebaseDatabase db, string path)
        {
            string full = path.StartsWith("../") ? path.Substring(3) : GuildRoot + "/" + path;
            lock (db.Gate) return Arrays(db.Read(full.Split('/'))?.DeepClone());
        }

        /// <summary>The tree keeps arrays as children keyed 0..n-1: they read back as arrays, as they were written.</summary>
        private static JToken Arrays(JToken node)
        {
            // This stub reads a node back as an array only when its keys run exactly 0..n-1. The
            // Realtime Database also returns an array when the integer keys have gaps, as long as
            // more than half of the slots up to the largest key are filled, and it puts null in
            // the gaps.
            if (!(node is JObject children)) return node;
            foreach (JProperty child in children.Properties().ToList()) child.Value = Arrays(child.Value);
            List<JProperty> items = children.Properties().ToList();
            bool array = items.Count > 0 && items.Select((p, i) => p.Name == i.ToString()).All(b => b);
            return array ? new JArray(items.Select(p => p.Value)) : node;
        }

        private static void GuildWrite(FirebaseDatabase db, Dictionary<string, JToken> writes)
        {
            db.Write(writes.Select(w => new KeyValuePair<string[], JToken>((GuildRoot + "/" + w.Key).Split('/'), w.Value)).ToArray());
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
