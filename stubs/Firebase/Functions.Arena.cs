// Stand-in for the game's server behind Firebase.Functions: the callable functions of the arena, answered from the request, the uid and the database stand-in. Written from the game's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Firebase.Database;
using Newtonsoft.Json.Linq;

namespace Firebase.Functions
{
    public sealed partial class HttpsCallableReference
    {
        /// <summary>The user tables a duel side is compiled from (users/&lt;uid&gt;/data).</summary>
        private static readonly string[] ArenaSavedTables =
            "GrwothData GrowthLevelData TreasureData JobData GrowthHighData WeaponData CoreData RingData AvatarData CostumeData ArtifactData KnightPartsData SkillData FlameData PeriodicData PlayerData StageData MissionData".Split(' ');

        /// <summary>The tables a side cannot be compiled without (the others default when absent).</summary>
        private static readonly string[] ArenaRequiredTables =
            "GrwothData GrowthLevelData JobData WeaponData CoreData AvatarData SkillData PeriodicData PlayerData StageData MissionData".Split(' ');

        /// <summary>The answer for one of the arena's functions, or null when the name is not one of them.</summary>
        private Dictionary<string, object> AnswerArena(string uid, JObject request, long now)
        {
            // Seasons are the UTC weeks, Monday to Monday; the season id is its Monday.
            DateTime today = DateTime.UtcNow.Date;
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            long startsAt = new DateTimeOffset(monday).ToUnixTimeMilliseconds();
            long endsAt = new DateTimeOffset(monday.AddDays(7)).ToUnixTimeMilliseconds();
            string seasonId = monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            DatabaseReference arena = FirebaseDatabase.GetInstance(app).RootReference.Child("arena");
            switch (name)
            {
                case "getArenaSeasonWindow":
                    return new Dictionary<string, object>
                    {
                        { "available", true }, { "serverNow", now }, { "seasonId", seasonId }, { "startsAt", startsAt }, { "endsAt", endsAt },
                    };
                case "getArenaHome":
                {
                    JObject standing = ArenaRead(arena.Child("standings").Child(seasonId).Child(uid));
                    var season = new JObject
                    {
                        ["seasonId"] = seasonId, ["phase"] = "OPEN", ["startsAt"] = startsAt, ["endsAt"] = endsAt,
                        ["ratedClosesAt"] = endsAt, ["nextStartsAt"] = endsAt,
                    };
                    string utcDate = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var home = new JObject
                    {
                        ["schemaVersion"] = 1, ["mode"] = "local-arena", ["projectId"] = app.Options.ProjectId, ["status"] = "OK",
                        ["serverNow"] = now, ["entryOpen"] = true, ["season"] = season,
                        ["rules"] = new JObject
                        {
                            ["dailyLimit"] = 3, ["utcDate"] = utcDate, ["resetDailyCap"] = 1, ["requiredMatches"] = 1, ["requiredUtcDays"] = 1,
                        },
                        // One migration per user: the standing the server holds seeds the device once.
                        ["migration"] = new JObject
                        {
                            ["migrationId"] = "local-" + uid,
                            ["seed"] = new JObject
                            {
                                ["seasonId"] = seasonId, ["rating"] = standing?["rating"] ?? 1000, ["wins"] = standing?["wins"] ?? 0,
                                ["matches"] = standing?["matches"] ?? 0, ["playDays"] = standing?["playDays"] ?? new JArray(),
                                ["utcDate"] = utcDate, ["todayUsed"] = 0, ["todayResets"] = 0,
                            },
                        },
                        ["standing"] = new JObject { ["revision"] = standing?["revision"] ?? 0 },
                        ["tickets"] = new JObject { ["drainedTotal"] = ArenaRead(arena.Child("tickets").Child(uid))?["drainedTotal"] ?? 0 },
                        ["own"] = ArenaSide(uid),
                        ["slate"] = ArenaSlate(uid, seasonId, now, arena),
                    };
                    return home.ToObject<Dictionary<string, object>>();
                }
                case "publishArenaResult":
                {
                    // The device's cumulative standing is kept when it chains on the held revision.
                    DatabaseReference mine = arena.Child("standings").Child((string)request["seasonId"] ?? "").Child(uid);
                    JObject held = ArenaRead(mine);
                    long revision = (long?)held?["revision"] ?? 0;
                    string reason = (string)request["migrationId"] != "local-" + uid ? "MIGRATION_MISMATCH"
                        : (string)request["seasonId"] != seasonId ? "SEASON_CLOSED"
                        : (long?)request["expectedRevision"] != revision ? "STALE_REVISION" : null;
                    if (reason == null && (string)held?["operationId"] != (string)request["operationId"])
                    {
                        var kept = (JObject)request["standing"].DeepClone();
                        kept["revision"] = ++revision;
                        kept["operationId"] = request["operationId"];
                        kept["nickname"] = ArenaRead(FirebaseDatabase.GetInstance(app).RootReference.Child("users").Child(uid).Child("data").Child("PlayerData"))?["nickname"];
                        kept["updatedAt"] = now;
                        mine.SetRawJsonValueAsync(kept.ToString()).Wait();
                    }
                    return new Dictionary<string, object>
                    {
                        { "status", reason == null ? "OK" : "REJECTED" }, { "reason", reason },
                        { "standing", new Dictionary<string, object> { { "revision", revision } } },
                    };
                }
                case "claimArenaResetTicketMail":
                {
                    // The ticket mail in the user's mailbox is marked received once, and its tickets join the user's ticket total.
                    DatabaseReference mail = FirebaseDatabase.GetInstance(app).RootReference.Child("mailV2").Child(uid).Child((string)request["mailId"] ?? "-");
                    JObject row = ArenaRead(mail);
                    if (row == null || (string)row["mailKind"] != "arenaResetTicket" || (long?)row["claimProtocolVersion"] != 3 || ((long?)row["ticketCount"] ?? 0) <= 0)
                        throw new FunctionsException(FunctionsErrorCode.FailedPrecondition, "ARENA_TICKET_MAIL_INVALID");
                    long total = (long?)ArenaRead(arena.Child("tickets").Child(uid))?["drainedTotal"] ?? 0;
                    int granted = 0;
                    if ((bool?)row["received"] != true)
                    {
                        granted = (int)(long)row["ticketCount"];
                        total += granted;
                        FirebaseDatabase.GetInstance(app).RootReference.UpdateChildrenAsync(new Dictionary<string, object>
                        {
                            { "mailV2/" + uid + "/" + (string)request["mailId"] + "/received", true },
                            { "arena/tickets/" + uid + "/drainedTotal", total },
                        }).Wait();
                    }
                    return new Dictionary<string, object> { { "ok", true }, { "granted", granted }, { "balance", total } };
                }
                case "getArenaSeasonRewards":
                    // No reward policy is configured for the season here: a live season with no bands.
                    return new Dictionary<string, object>
                    {
                        { "schemaVersion", 1 }, { "projectId", app.Options.ProjectId }, { "seasonId", seasonId }, { "startsAt", startsAt },
                        { "endsAt", endsAt }, { "serverNow", now }, { "phase", "LIVE" }, { "configured", false }, { "revision", 0 },
                        { "policyVersion", "" }, { "enabled", false }, { "requiredMatches", 1 }, { "requiredUtcDays", 1 }, { "bands", new List<object>() },
                    };
            }
            return null;
        }

        private static JObject ArenaRead(DatabaseReference reference)
        {
            string raw = reference.GetValueAsync().Result.GetRawJsonValue();
            return raw == null ? null : JToken.Parse(raw) as JObject;
        }

        /// <summary>One side of a duel: the user's name and saved tables, as the device compiles them.</summary>
        private JObject ArenaSide(string uid)
        {
            JObject data = ArenaRead(FirebaseDatabase.GetInstance(app).RootReference.Child("users").Child(uid).Child("data")) ?? new JObject();
            var tables = new JObject();
            foreach (string table in ArenaSavedTables)
                if (data[table] != null) tables[table] = data[table];
            string name = (string)data["PlayerData"]?["nickname"];
            return new JObject
            {
                ["uid"] = uid, ["name"] = string.IsNullOrWhiteSpace(name) ? uid : name, ["savedTables"] = tables,
                ["advertisingEligibleStats"] = new JArray(),
            };
        }

        /// <summary>Up to three other users whose saved tables make a side, ranked against this user's power.</summary>
        private JObject ArenaSlate(string uid, string seasonId, long now, DatabaseReference arena)
        {
            JObject users = ArenaRead(FirebaseDatabase.GetInstance(app).RootReference.Child("users")) ?? new JObject();
            double own = (double?)users[uid]?["data"]?["PlayerData"]?["BattleScore"] ?? 0;
            JObject standings = ArenaRead(arena.Child("standings").Child(seasonId)) ?? new JObject();
            var candidates = new JArray();
            foreach (JProperty user in users.Properties().Where(u => u.Name != uid && ArenaRequiredTables.All(t => u.Value["data"]?[t] is JObject)).Take(3))
            {
                double power = (double?)user.Value["data"]["PlayerData"]["BattleScore"] ?? 0;
                double rating = (double?)standings[user.Name]?["rating"] ?? 0;
                JObject side = ArenaSide(user.Name);
                candidates.Add(new JObject
                {
                    ["candidateId"] = "c" + candidates.Count, ["uid"] = user.Name, ["nickname"] = side["name"],
                    ["rank"] = rating > 0 ? 1 + standings.Properties().Count(s => (double?)s.Value["rating"] > rating) : 0,
                    ["power"] = Math.Floor(power).ToString(CultureInfo.InvariantCulture),
                    ["difficulty"] = power < own * 0.9 ? "easy" : power > own * 1.1 ? "challenge" : "equal",
                    ["skillIds"] = new JArray(), ["source"] = side,
                });
            }
            using (var sha = SHA256.Create())
            {
                string seed = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(uid + "\0" + seasonId + "\0" + now)).Select(b => b.ToString("x2")));
                return new JObject
                {
                    ["slateId"] = "s" + seed.Substring(0, 32), ["expiresAt"] = now + 10 * 60 * 1000, ["seed"] = seed,
                    ["calculationVersion"] = "arena-client-duel-v1", ["candidates"] = candidates,
                };
            }
        }
    }
}
