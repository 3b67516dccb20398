/*
 * Turns the server's guild JSON replies into client view objects: the player's own guild state, a
 * page of directory search results with optional weekly previews, and a transport-failure record.
 * GuildMyState.Parse checks the reply envelope and reads the membership, storage and charge
 * fields. It then reads the guild row with its members and applications, and finally passes the
 * same object to GuildGrowthContract.ReadSafely, which fills level, exp and buff fields on the
 * guild row already built. Envelope or shape errors make a whole parse return null, while a bad
 * growth block only clears the growth fields.
 */
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{

    public sealed class GuildMyState
    {
        public bool Enabled;
        public string StorageGeneration;
        public bool HasCreateChargeProtocol;
        public GuildCreateChargeState PendingCreateCharge;
        public long MembershipEpoch;
        public long MembershipVersion;
        public long LastCommandSeq;
        /// <summary>
        /// Zero when absent; the parser copies it without comparing it to any clock.
        /// </summary>
        public long RejoinAvailableAt;
        public string Role;
        public GuildView Guild;
        public readonly System.Collections.Generic.HashSet<int> GiftShopIds
            = new System.Collections.Generic.HashSet<int>();
        public bool AttendedToday;
        public long GuildMTL;
        public string ServerDay;
        public long ResetAt;
        public bool HasGrowthState;
        /// <summary>
        /// Stays true unless the reply carries a storage generation, in which case the required
        /// boolean "ready" overwrites it.
        /// </summary>
        public bool Ready = true;
        public bool InGuild
        {
            get { return Guild != null; }
        }
        public bool IsMaster
        {
            get { return Role == "master"; }
        }
        public bool IsOfficer
        {
            // Masters count as officers too, so an officer check admits both "master" and
            // "submaster".
            get { return Role == "master" || Role == "submaster"; }
        }
        public System.Collections.Generic.List<GuildApplication> MyApplications
            = new System.Collections.Generic.List<GuildApplication>();

        /// <summary>Returns null on contract drift instead of fabricating defaults.</summary>
        public static GuildMyState Parse(JObject json)
        {
            // The explicit JToken casts in ParseState throw these exception types when a field
            // holds the wrong token type or an out-of-range number; each becomes a null result, so
            // callers see one failure value for any malformed reply.
            try
            {
                return ParseState(json);
            }
            catch (System.ArgumentException)
            {
                return null;
            }
            catch (System.InvalidCastException)
            {
                return null;
            }
            catch (System.FormatException)
            {
                return null;
            }
            catch (System.OverflowException)
            {
                return null;
            }
        }
        private static GuildMyState ParseState(JObject json)
        {
            // Envelope gate: contractVersion must be exactly 1 and ok must be a real boolean true;
            // a string "true" or a missing key both yield null.
            if (json == null || (int?)json["contractVersion"] != 1) return null;
            JToken ok = json["ok"];
            if (ok == null || ok.Type != JTokenType.Boolean || !(bool)json["ok"]) return null;
            var state = new GuildMyState
            {
                Enabled = (bool?)json["enabled"] ?? false,
                MembershipEpoch = (long?)json["membershipEpoch"] ?? 0,
                MembershipVersion = (long?)json["membershipVersion"] ?? 0,
                LastCommandSeq = (long?)json["lastCommandSeq"] ?? 0,
                RejoinAvailableAt = (long?)json["rejoinAvailableAt"] ?? 0,
                Role = (string)json["role"],
            };
            // A failed generation read rejects the whole reply; on success StorageGeneration may
            // still be null, which selects the branch below.
            if (!GuildStorageScope.TryReadGeneration(json, out state.StorageGeneration)) return null;
            // With a generation, "ready" is required and must be boolean; without one, "ready"
            // must be absent and Ready keeps its default of true. Any other combination rejects
            // the reply.
            if (state.StorageGeneration != null)
            {
                JToken ready = json["ready"];
                if (ready == null || ready.Type != JTokenType.Boolean) return null;
                state.Ready = (bool)json["ready"];
            }
            else if (json["ready"] != null) return null;
            // The charge protocol block is read only when a generation exists and both keys are
            // present; pendingCreateCharge may hold JSON null, meaning no charge is pending, while
            // an object that fails to parse rejects the reply.
            if (state.StorageGeneration != null
                && json["createChargeProtocol"] != null
                && json.Property("pendingCreateCharge") != null)
            {
                if (!GuildEconomyRules.Integer(json["createChargeProtocol"], out long protocol)
                    || protocol != 1L) return null;
                state.HasCreateChargeProtocol = true;
                if (json["pendingCreateCharge"].Type != JTokenType.Null)
                {
                    state.PendingCreateCharge
                        = GuildCreateChargeState.Parse(json["pendingCreateCharge"]);
                    if (state.PendingCreateCharge == null) return null;
                }
            }
            // Non-integer entries are skipped and the set drops duplicates, so [3, 3, "x"] yields
            // {3}; an integer too large for int throws OverflowException, which Parse turns into
            // null.
            var gifts = json["giftShopIds"] as JArray;
            if (gifts != null)
                foreach (JToken g in gifts)
                    if (g.Type == JTokenType.Integer) state.GiftShopIds.Add((int)g);
            var g2 = json["guild"] as JObject;
            if (g2 != null)
            {
                // Missing text fields fall back to empty strings and joinType to "free"; counts
                // and revision default to 0.
                var guild = new GuildView
                {
                    GuildId = (string)g2["guildId"],
                    Name = (string)g2["name"] ?? string.Empty,
                    Intro = (string)g2["intro"] ?? string.Empty,
                    Notice = (string)g2["notice"] ?? string.Empty,
                    JoinType = (string)g2["joinType"] ?? "free",
                    Emblem = GuildContract.ClampEmblem((int?)g2["emblem"]),
                    MemberCount = (int?)g2["memberCount"] ?? 0,
                    MaxMembers = (int?)g2["maxMembers"] ?? 0,
                    MasterUid = (string)g2["masterUid"],
                    Revision = (long?)g2["revision"] ?? 0,
                };
                // A guild object without an id rejects the whole state instead of producing a
                // guild the client cannot address.
                if (string.IsNullOrEmpty(guild.GuildId)) return null;
                var recentTransfer = g2["lastAutoTransfer"] as JObject;
                if (recentTransfer != null)
                {
                    guild.AutoTransferFrom = (string)recentTransfer["from"];
                    guild.AutoTransferTo = (string)recentTransfer["to"];
                    guild.AutoTransferAt = (long?)recentTransfer["at"] ?? 0;
                }
                var members = g2["members"] as JArray;
                // Members lacking a uid are dropped; online and lastSeen tolerate a wrong type by
                // defaulting to false and 0 instead of failing the parse.
                if (members != null)
                    foreach (JToken m in members)
                    {
                        var mo = m as JObject;
                        if (mo == null || string.IsNullOrEmpty((string)mo["uid"])) continue;
                        guild.Members.Add(new GuildMember
                        {
                            Uid = (string)mo["uid"],
                            Role = (string)mo["role"],
                            JoinedAt = (long?)mo["joinedAt"] ?? 0,
                            Epoch = (long?)mo["epoch"] ?? 0,
                            Nickname = (string)mo["nickname"],
                            Online = mo["online"] != null && mo["online"].Type == JTokenType.Boolean && (bool)mo["online"],
                            LastSeen = mo["lastSeen"] != null && mo["lastSeen"].Type == JTokenType.Integer ? (long)mo["lastSeen"] : 0,
                        });
                    }
                var apps = g2["applications"] as JArray;
                // Incoming applications are kept only when they parse and name an applicant uid.
                if (apps != null)
                    foreach (JToken a in apps)
                    {
                        GuildApplication app = GuildApplication.Parse(a);
                        if (app != null && !string.IsNullOrEmpty(app.Uid))
                            guild.Applications.Add(app);
                    }
                state.Guild = guild;
            }
            var mine = json["myApplications"] as JArray;
            // The player's own outgoing applications are kept only when they name a target guild.
            if (mine != null)
                foreach (JToken a in mine)
                {
                    GuildApplication app = GuildApplication.Parse(a);
                    if (app != null && !string.IsNullOrEmpty(app.GuildId))
                        state.MyApplications.Add(app);
                }
            // Runs last because the growth reader writes into state.Guild, which must already be
            // assigned; its failures are contained and never make Parse return null.
            GuildGrowthContract.ReadSafely(json, state);
            return state;
        }
    }

    internal static class GuildGrowthContract
    {
        /// <summary>
        /// 2^53 - 1, the largest integer a JSON double holds exactly; Integer accepts only 0 up to
        /// this value.
        /// </summary>
        private const long MaxSafeInteger = 9007199254740991L;
        public const double MaxBuffValue = 1000000000d;
        /// <summary>
        /// Presence of any one of these keys means the growth block was sent, and then every
        /// required field of that block must be valid.
        /// </summary>
        static readonly string[] UserFields =
        { "attendedToday", "guildMTL", "serverDay", "resetAt" };
        static readonly string[] GuildFields =
        { "level", "grade", "exp", "nextLevelExp", "levelsGeneration", "buffs", "dailyExpUsed", "dailyExpCap" };

        public static void ReadSafely(JObject json, GuildMyState state)
        {
            bool ok;
            // Read writes into state through out parameters and adds buffs as it goes, so a
            // failure midway can leave partial values; the reset below clears them.
            try { ok = Read(json, state); }
            catch (System.ArgumentException) { ok = false; }
            catch (System.InvalidCastException) { ok = false; }
            catch (System.FormatException) { ok = false; }
            catch (System.OverflowException) { ok = false; }
            if (ok) return;
            // Reset only the growth surface on malformed input; the rest of the guild state
            // remains intact.
            state.HasGrowthState = false;
            state.AttendedToday = false;
            state.GuildMTL = state.ResetAt = 0;
            state.ServerDay = null;
            // Player-level fields are already cleared; the row fields exist only when the player
            // has a guild.
            if (state.Guild == null) return;
            state.Guild.Level = 0;
            state.Guild.Grade = state.Guild.LevelsGeneration = null;
            state.Guild.Exp = state.Guild.DailyExpUsed = 0;
            state.Guild.NextLevelExp = state.Guild.DailyExpCap = null;
            state.Guild.Buffs.Clear();
        }

        static bool Read(JObject json, GuildMyState state)
        {
            bool hasUser = HasAny(json, UserFields);
            var guild = json["guild"] as JObject;
            bool hasRow = guild != null && HasAny(guild, GuildFields);
            // Neither block present is a valid reply without growth data, so HasGrowthState stays
            // false.
            if (!hasUser && !hasRow) return true;
            if (!(json["attendedToday"] is JValue attended)
                || attended.Type != JTokenType.Boolean
                || !Integer(json["guildMTL"], out state.GuildMTL)
                || !Integer(json["resetAt"], out state.ResetAt)
                || !(json["serverDay"] is JValue serverDay)
                || serverDay.Type != JTokenType.String) return false;
            state.AttendedToday = (bool)json["attendedToday"];
            state.ServerDay = (string)json["serverDay"];
            // serverDay must be a yyyyMMdd day read as UTC, and resetAt must equal the Unix
            // milliseconds of the following midnight, that is the day's start plus 86,400,000; any
            // other resetAt is rejected.
            if (!System.DateTime.TryParseExact(state.ServerDay, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                        | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out System.DateTime day)
                || new System.DateTimeOffset(day.AddDays(1)).ToUnixTimeMilliseconds() != state.ResetAt)
                return false;
            // User fields without a guild object form a complete growth state for a player outside
            // a guild.
            if (guild == null) { state.HasGrowthState = true; return true; }
            var row = state.Guild;
            // Level must lie in 1..100; nextLevelExp and dailyExpCap must be present but may be
            // null, while exp and dailyExpUsed are required integers. More than 64 buffs rejects
            // the row.
            if (row == null || !Integer(guild["level"], out long level) || level < 1 || level > 100
                || !(guild["grade"] is JValue grade) || grade.Type != JTokenType.String
                || !(guild["levelsGeneration"] is JValue generation)
                || generation.Type != JTokenType.String
                || !Integer(guild["exp"], out row.Exp)
                || !OptionalInteger(guild, "nextLevelExp", out row.NextLevelExp)
                || !Integer(guild["dailyExpUsed"], out row.DailyExpUsed)
                || !OptionalInteger(guild, "dailyExpCap", out row.DailyExpCap)
                || !(guild["buffs"] is JArray buffs) || buffs.Count > 64) return false;
            row.Level = (int)level;
            row.Grade = (string)guild["grade"];
            row.LevelsGeneration = (string)guild["levelsGeneration"];
            if (row.Grade.Length > 32) return false;
            // Exp must stay below the next-level threshold and daily use within the cap: exp 500
            // with nextLevelExp 500 fails, as does dailyExpUsed 120 with dailyExpCap 100.
            if ((row.NextLevelExp.HasValue && row.NextLevelExp.Value <= row.Exp)
                || (row.DailyExpCap.HasValue && row.DailyExpUsed > row.DailyExpCap.Value))
                return false;
            // Running totals per stat, keyed by ordinal string comparison, so the sum of all
            // entries for a stat is capped, not just each entry.
            var totals = new System.Collections.Generic.Dictionary<string, double>(
                System.StringComparer.Ordinal);
            foreach (JToken token in buffs)
            {
                var item = token as JObject;
                if (item == null || !(item["stat"] is JValue stat)
                    || stat.Type != JTokenType.String || !(item["value"] is JValue value)
                    || (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)) return false;
                string statName = (string)stat;
                double amount = (double)value;
                // "None" and "Max" pass the name rule but are rejected explicitly.
                if (!StatName(statName) || statName == "None" || statName == "Max"
                    || double.IsNaN(amount) || double.IsInfinity(amount)
                    || amount < 0d || amount > MaxBuffValue) return false;
                totals.TryGetValue(statName, out double previous);
                // Example: two "Atk" entries of 600000000 each sum to 1.2e9, above MaxBuffValue,
                // so the second entry fails the whole read.
                if (previous + amount > MaxBuffValue) return false;
                totals[statName] = previous + amount;
                row.Buffs.Add(new GuildBuff { Stat = statName, Value = amount });
            }
            // An empty levelsGeneration marks a row without level data, which is valid only if it
            // also has no buffs, an empty grade and MaxMembers of 0.
            if (row.LevelsGeneration.Length == 0)
                return row.Buffs.Count == 0 && row.Grade.Length == 0 && row.MaxMembers == 0;
            // Otherwise the generation must be exactly 64 lowercase hex digits and the grade
            // non-empty; an uppercase hex letter fails the loop below.
            if (row.LevelsGeneration.Length != 64 || row.Grade.Length == 0) return false;
            foreach (char c in row.LevelsGeneration)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            state.HasGrowthState = true;
            return true;
        }
        static bool HasAny(JObject json, string[] names)
        {
            foreach (string name in names)
                if (json.Property(name) != null) return true;
            return false;
        }
        static bool Integer(JToken value, out long result)
        {
            result = 0;
            // Floats, strings and negatives fail, so 3.0 and "3" are both rejected although they
            // denote an integer.
            if (!(value is JValue number) || number.Type != JTokenType.Integer) return false;
            result = (long)number;
            return result >= 0 && result <= MaxSafeInteger;
        }
        static bool OptionalInteger(JObject json, string name, out long? result)
        {
            // Unlike Integer, this separates an absent key from an explicit null, which is the
            // only way to express "no limit".
            result = null;
            JToken token = json[name];
            if (token == null) return false;                      // field is REQUIRED
            if (token.Type == JTokenType.Null) return true;       // explicit null
            if (!Integer(token, out long value)) return false;    // non-integer is drift
            result = value;
            return true;
        }
        static bool StatName(string name)
        {
            // Names are 1 to 64 characters of ASCII letters, underscores, and digits after the
            // first character: "hp_2" passes, "2hp" and "hp-2" fail.
            if (string.IsNullOrEmpty(name) || name.Length > 64) return false;
            for (int index = 0; index < name.Length; index++)
            {
                char c = name[index];
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || c == '_' || (index > 0 && c >= '0' && c <= '9'))) return false;
            }
            return true;
        }
    }

    /// <summary>One guild in the public directory.</summary>
    public sealed class GuildSearchItem
    {
        public string GuildId;
        public string Name;
        public string Intro;
        public int    MemberCount;
        public int    MaxMembers;
        /// <summary>"free" admits without review; "approval" files an application.</summary>
        public string JoinType;
        /// <summary>Optional preview. Null when absent or malformed.</summary>
        public GuildSearchSummary Summary;
        public int    Emblem = 1;

        /// <summary>
        /// A MaxMembers of 0 means no known limit, so 0 of 0 is not full, while 30 of 30 is.
        /// </summary>
        public bool IsFull { get { return MaxMembers > 0 && MemberCount >= MaxMembers; } }
        public bool RequiresApproval { get { return JoinType == "approval"; } }
    }

    /// <summary>
    /// Weekly preview attached to a directory row, kept only while the server clock lies inside the
    /// reported week.
    /// </summary>
    public sealed class GuildSearchSummary
    {
        public int Level;
        public string WeeklyScore;
        public string WeekId;
        public long ServerNow;
        public long WeekEnd;
        public static GuildSearchSummary Parse(JToken token, JToken serverNow)
        {
            // Any exception from the GuildBossWire helpers or from parsing the week string yields
            // null, so a bad summary only removes the preview.
            try
            {
                var object_ = token as JObject;
                if (object_ == null) return null;
                int level = (int)GuildBossWire.Number(object_["level"], 100, 1);
                long now = GuildBossWire.Number(serverNow, 9007199254740991L, 1);
                string week = GuildBossWire.Week(object_["weekId"]);
                long start = new System.DateTimeOffset(System.DateTime.ParseExact(
                    week, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                        | System.Globalization.DateTimeStyles.AdjustToUniversal))
                        .ToUnixTimeMilliseconds();
                // The week spans seven days in milliseconds from its UTC start; a now equal to end
                // already falls outside and gives null.
                long end = start + 604800000L;
                if (now < start || now >= end) return null;
                return new GuildSearchSummary
                {
                    Level = level,
                    WeeklyScore = GuildBossWire.Units(object_["weeklyScore"], false),
                    WeekId = week,
                    ServerNow = now,
                    WeekEnd = end
                };
            }
            catch (System.Exception) { return null; }
        }
    }

    public sealed class GuildSearchPage
    {
        public System.Collections.Generic.List<GuildSearchItem> Items
            = new System.Collections.Generic.List<GuildSearchItem>();
        /// <summary>Next page token, or null.</summary>
        public string NextCursor;

        public static GuildSearchPage Parse(JObject json)
        {
            // Same envelope rule as GuildMyState: contractVersion 1 and boolean ok true; a missing
            // guilds array also rejects the page.
            if (json == null || (int?)json["contractVersion"] != 1) return null;
            JToken ok = json["ok"];
            if (ok == null || ok.Type != JTokenType.Boolean || !(bool)json["ok"]) return null;
            var arr = json["guilds"] as JArray;
            if (arr == null) return null;
            var page = new GuildSearchPage { NextCursor = (string)json["nextCursor"] };
            // Every row's summary is checked against the one summaryServerNow value taken from the
            // envelope.
            foreach (JToken t in arr)
            {
                var j = t as JObject;
                // Rows that are not objects or lack a guildId are skipped, so a page can hold
                // fewer items than the array.
                if (j == null || string.IsNullOrEmpty((string)j["guildId"])) continue;
                page.Items.Add(new GuildSearchItem
                {
                    GuildId     = (string)j["guildId"],
                    Name        = (string)j["name"] ?? string.Empty,
                    Intro       = (string)j["intro"] ?? string.Empty,
                    MemberCount = (int?)j["memberCount"] ?? 0,
                    MaxMembers  = (int?)j["maxMembers"] ?? 0,
                    JoinType    = (string)j["joinType"] ?? "free",
                    Emblem      = GuildContract.ClampEmblem((int?)j["emblem"]),
                    // A malformed summary leaves the row without a preview.
                    Summary     = GuildSearchSummary.Parse(j["summary"],
                        json["summaryServerNow"])
                });
            }
            return page;
        }
    }

    /// <summary>A transport-level failure as distinct from a server result code.</summary>
    public sealed class GuildTransportError
    {
        public bool Ambiguous;              // did the server receive it?
        public string Reason;

        public static GuildTransportError Of(bool ambiguous, string reason)
        {
            return new GuildTransportError { Ambiguous = ambiguous, Reason = reason };
        }
    }
}
