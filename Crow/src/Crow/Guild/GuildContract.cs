/*
 * Checks and normalizes the request bodies of the four guild membership endpoints, and defines the
 * endpoint names, role and join-type values, emblem unlock rule and server result codes that those
 * requests and replies use. Membership tests a JObject body against an exact field set for each
 * endpoint, and for each op of the member command, using the private field checks below. It then
 * flattens the body into a dictionary of strings, bools and integers. Copy and Equal work on such
 * dictionaries: Copy builds a bounded, key-ordered deep copy with ints widened to long, and Equal
 * compares two payloads through that copy.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{
    public static class GuildCommandPayload
    {
        /// <summary>
        /// True for exactly the four endpoints that Membership can normalize; every other endpoint
        /// name makes Membership return null.
        /// </summary>
        public static bool IsMembership(string endpoint)
        {
            return endpoint == GuildContract.CreateGuild ||
                endpoint == GuildContract.JoinGuild ||
                endpoint == GuildContract.LeaveGuild ||
                endpoint == GuildContract.MemberCommand;
        }

        /// <summary>Canonical payload of a membership command, or null when the body is not
        /// one the server would accept verbatim.</summary>
        public static Dictionary<string, object> Membership(string endpoint, JObject body)
        {
            // A non-membership endpoint and a null body both give null, so callers only need a
            // single null check.
            if (!IsMembership(endpoint) || body == null)
                return null;
            bool valid;
            // Each branch sets valid from an exact field-set check plus value checks. Extra,
            // missing or mistyped fields all leave valid false.
            if (endpoint == GuildContract.CreateGuild)
            {
                // Name and intro only need to be strings of at most 4096 characters here; the
                // emblem must be an integer from 1 to 20.
                valid = Fields(body, "name", "intro", "emblem") &&
                    Text(body, "name") && Text(body, "intro") && Emblem(body);
            }
            else if (endpoint == GuildContract.JoinGuild)
                valid = Fields(body, "guildId") && GuildId(body);
            else if (endpoint == GuildContract.LeaveGuild)
                valid = Fields(body);
            else
            {
                // Every member command needs a string op, and the op picks the allowed field set;
                // an unknown op falls to default and returns null.
                if (!Text(body, "op"))
                    return null;
                switch ((string)body["op"])
                {
                    case "attend":
                        // Two shapes are accepted: op alone, or op plus localEconomyClient set to
                        // the JSON boolean true. A false value or a non-boolean value is rejected.
                        valid = Fields(body, "op") ||
                            (Fields(body, "op", "localEconomyClient") &&
                                body["localEconomyClient"] != null &&
                                body["localEconomyClient"].Type == JTokenType.Boolean &&
                                (bool)body["localEconomyClient"]);
                        break;
                    case "apply":
                        // Apply carries only the guild id, which must be "g" followed by 20
                        // lowercase hex digits.
                        valid = Fields(body, "op", "guildId") && GuildId(body);
                        break;
                    case "cancelApplication":
                        valid = Fields(body, "op", "guildId", "applicationId") &&
                            GuildId(body) && ApplicationId(body);
                        break;
                    case "acceptApplication":
                    case "rejectApplication":
                        // Accept and reject name both the applicant's uid and the application id,
                        // and both must be well formed.
                        valid = Fields(body, "op", "targetUid", "applicationId") &&
                            TargetUid(body) && ApplicationId(body);
                        break;
                    case "kick":
                    case "transferMaster":
                        // expectedTargetEpoch only has to pass GuildEconomyRules.Integer; its
                        // value is not range-checked here.
                        valid = Fields(body, "op", "targetUid", "expectedTargetEpoch") &&
                            TargetUid(body) && Epoch(body);
                        break;
                    case "setRole":
                        // Only member and submaster pass, so setRole can never assign the master
                        // role; master changes go through transferMaster.
                        valid = Fields(body, "op", "targetUid", "expectedTargetEpoch",
                                "role") &&
                            TargetUid(body) && Epoch(body) && Text(body, "role") &&
                            ((string)body["role"] == GuildContract.RoleMember ||
                                (string)body["role"] == GuildContract.RoleSubmaster);
                        break;
                    case "updateSettings":
                        // The count of 2 to 5 means op plus one to four settings. Since JObject
                        // property names are unique, the four allowed settings (intro, notice,
                        // emblem, joinType) can each appear at most once. Any other field name
                        // makes the delegate return false.
                        valid = body.Count >= 2 && body.Count <= 5 &&
                            System.Linq.Enumerable.All(body.Properties(), delegate (JProperty
                                field)
                            {
                                if (field.Name == "op")
                                    return true;
                                if (field.Name == "intro" || field.Name == "notice")
                                    return Text(body, field.Name);
                                if (field.Name == "emblem")
                                    return Emblem(body);
                                return field.Name == "joinType" && Text(body, "joinType") &&
                                    ((string)body["joinType"] == GuildContract.JoinFree ||
                                        (string)body["joinType"] ==
                                            GuildContract.JoinApproval);
                            });
                        break;
                    default:
                        return null;
                }
            }
            if (!valid)
                return null;
            // Normalization keeps every field of the already-checked body: strings and booleans
            // are copied as is, and any other value must be an integer. For example,
            // {"op":"kick","targetUid":"u1","expectedTargetEpoch":3} becomes op and targetUid
            // strings plus expectedTargetEpoch as the long 3.
            var normalized = new Dictionary<string, object>();
            foreach (JProperty field in body.Properties())
            {
                if (field.Value.Type == JTokenType.String)
                    normalized[field.Name] = (string)field.Value;
                else if (field.Value.Type == JTokenType.Boolean)
                    normalized[field.Name] = (bool)field.Value;
                else if (!GuildEconomyRules.Integer(field.Value, out long integerValue))
                    return null;
                else
                    normalized[field.Name] = field.Name == "emblem"
                        ? (int)integerValue
                        : (object)integerValue;
            }
            return normalized;
        }

        /// <summary>Structural copy of a payload.</summary>
        public static Dictionary<string, object> Copy(Dictionary<string, object> source)
        {
            // A null source gives null. Any field beyond the limits in CopyValue throws
            // ArgumentException instead of returning a partial copy.
            return (Dictionary<string, object>)CopyValue(source, 0);
        }

        /// <summary>Field-set + scalar equality. Dictionary.Equals is reference equality,
        /// so "same key with equal contents" must go through this instead.</summary>
        public static bool Equal(Dictionary<string, object> left,
            Dictionary<string, object> right)
        {
            try
            {
                // Both sides go through Copy first, so int and long forms of the same number
                // compare equal, and key order does not matter.
                return JToken.DeepEquals(JObject.FromObject(Copy(left)),
                    JObject.FromObject(Copy(right)));
            }
            catch (System.Exception)
            {
                // Any failure, including a payload that breaks Copy's size, depth or type limits,
                // counts as not equal rather than throwing to the caller.
                return false;
            }
        }

        private static object CopyValue(object value, int depth)
        {
            // The root dictionary is depth 0, so at most five levels of nesting are accepted; a
            // sixth level throws.
            if (depth > 4)
                throw new System.ArgumentException("Guild payload nesting");
            if (value == null || value is bool)
                return value;
            if (value is string text)
            {
                if (text.Length > 4096)
                    throw new System.ArgumentException("Guild payload text");
                return text;
            }
            // Widening int to long means a copied payload holds one integer type, which keeps
            // comparisons through Equal consistent.
            if (value is int)
                return (long)(int)value;
            if (value is long || value is double)
                return value;
            if (value is IDictionary<string, object> dictionary)
            {
                if (dictionary.Count > 32)
                    throw new System.ArgumentException("Guild payload fields");
                // Entries are copied in ordinal key order, and each value is copied recursively
                // with the depth increased by one; there is a limit of 32 entries for each
                // dictionary.
                return new Dictionary<string, object>(System.Linq.Enumerable.ToDictionary(
                    System.Linq.Enumerable.OrderBy(dictionary, delegate (
                        KeyValuePair<string, object> entry)
                        {
                            return entry.Key;
                        }, System.StringComparer.Ordinal),
                    delegate (KeyValuePair<string, object> entry)
                    {
                        return entry.Key;
                    },
                    delegate (KeyValuePair<string, object> entry)
                    {
                        return CopyValue(entry.Value, depth + 1);
                    }));
            }
            // Any IList (an array or a List) becomes an object[] of at most 32 recursively copied
            // items.
            if (value is System.Collections.IList list)
            {
                if (list.Count > 32)
                    throw new System.ArgumentException("Guild payload array");
                var copy = new object[list.Count];
                for (int i = 0; i < copy.Length; i++)
                    copy[i] = CopyValue(list[i], depth + 1);
                return copy;
            }
            // Only null, bool, string, int, long, double, string-keyed dictionaries and lists are
            // supported; any other type, such as float or decimal, is rejected.
            throw new System.ArgumentException("Unsupported guild payload");
        }

        private static bool Fields(JObject body, params string[] fields)
        {
            // The counts must match and every name must be present, and since JObject names are
            // unique this means the body has exactly these fields. With no names, the body must be
            // empty.
            return body.Count == fields.Length && System.Linq.Enumerable.All(fields,
                delegate (string name)
                {
                    return body.Property(name) != null;
                });
        }

        private static bool Text(JObject body, string name)
        {
            // A missing field or a non-string token, including JSON null, fails. Strings longer
            // than 4096 characters also fail.
            return body[name] != null && body[name].Type == JTokenType.String &&
                ((string)body[name]).Length <= 4096;
        }

        private static bool Text(JObject body, string name, string pattern)
        {
            if (!Text(body, name))
                return false;
            var value = (string)body[name];
            Match match = Regex.Match(value, pattern);
            // The length check makes the match cover the whole string. A trailing newline can
            // satisfy $ in .NET, so "g" plus 20 hex digits plus "\n" matches 21 characters of 22
            // and is rejected.
            return match.Success && match.Length == value.Length;
        }

        private static bool GuildId(JObject body)
        {
            return Text(body, "guildId", @"^g[a-f0-9]{20}$");
        }

        private static bool ApplicationId(JObject body)
        {
            return Text(body, "applicationId", @"^a[a-f0-9]{20}$");
        }

        private static bool TargetUid(JObject body)
        {
            // 1 to 128 characters from letters, digits, underscore and hyphen.
            return Text(body, "targetUid", @"^[A-Za-z0-9_-]{1,128}$");
        }

        private static bool Epoch(JObject body)
        {
            return GuildEconomyRules.Integer(body["expectedTargetEpoch"], out long _);
        }

        private static bool Emblem(JObject body)
        {
            // The emblem must be an integer from 1 to 20, which matches GuildContract.EmblemCount.
            return GuildEconomyRules.Integer(body["emblem"], out long emblem) && emblem >= 1 &&
                emblem <= 20;
        }
    }

    public static class GuildContract
    {
        /// <summary>
        /// Compared against contractVersion in every reply parsed by GuildCommandResult.Parse; any
        /// other value makes the reply unreadable.
        /// </summary>
        public const int ContractVersion = 1;
        public const string ProjectId = "your-firebase-project-id";
        public const string CatalogScope = "live-server";
        public const string FunctionsRegion = "asia-southeast1";

        /// <summary>
        /// Endpoint names; IsEndpoint accepts exactly the names listed here.
        /// </summary>
        public const string GetMyGuild = "getMyGuild";
        public const string GetGuildNicknameTags = "getGuildNicknameTags";
        public const string SearchGuilds = "searchGuilds";
        public const string CreateGuild = "createGuild";
        public const string JoinGuild = "joinGuild";
        public const string LeaveGuild = "leaveGuild";
        public const string MemberCommand = "guildMemberCommand";
        public const string GetGuildEconomy = "getGuildEconomy";
        public const string ClaimGuildMission = "claimGuildMission";
        public const string BuyGuildShopItem = "buyGuildShopItem";
        public const string BuyGuildBossTicket = "buyGuildBossTicket";
        public const string DrainGuildWallet = "drainGuildWallet";
        public const string DevGrantGuildBossTickets = "devGrantGuildBossTickets";
        public const string DevSendGuildGift = "devSendGuildGift";
        public const string BeginGuildShopMailFulfillment = "beginGuildShopMailFulfillment";
        public const string CompleteGuildShopMailFulfillment = "completeGuildShopMailFulfillment";
        public const string GetGuildBossState = "getGuildBossState";
        public const string StartGuildBossBattle = "startGuildBossBattle";
        public const string SubmitGuildBossBattle = "submitGuildBossBattle";
        public const string RecoverGuildBossBattle = "recoverGuildBossBattle";
        public const string ClaimGuildBossRewards = "claimGuildBossRewards";
        public const string GetGuildMemberContributions = "getGuildMemberContributions";
        public const string GetGuildRanking = "getGuildRanking";
        public const string ClaimGuildRankingReward = "claimGuildRankingReward";

        /// <summary>
        /// Role values, compared by GuildMember and accepted by setRole. setRole accepts only
        /// member and submaster.
        /// </summary>
        public const string RoleMaster = "master";
        public const string RoleSubmaster = "submaster";
        public const string RoleMember = "member";
        /// <summary>
        /// Join types allowed in updateSettings; approval makes GuildView.RequiresApproval true.
        /// </summary>
        public const string JoinFree = "free";
        public const string JoinApproval = "approval";

        public const int NameMin = 2;
        public const int NameMax = 12;
        public const int IntroMax = 60;
        // Emblems 1..10 open at once, then a pair every other level
        // (11↔12 at 2, 13↔14 at 4, … 19↔20 at 10).
        public const int EmblemCount = 20;
        public const int DefaultEmblem = 1;
        private const int FreeEmblems = 10;
        public const int NoticeMax = 60;

        public static int EmblemMinLevel(int emblem)
        {
            // Emblems up to 10 need level 1. Above 10, the offset is rounded up to an even number:
            // emblem 13 gives 2 * ((3 + 1) / 2) = 4, and 14 gives 2 * (5 / 2) = 4. There is no
            // lower bound check, so 0 or a negative number also yields 1.
            return emblem <= FreeEmblems
                ? 1
                : 2 * (((emblem - FreeEmblems) + 1) / 2);
        }

        public static int ClampEmblem(int? value)
        {
            // Null and any value outside 1 to 20 fall back to emblem 1; for example, 0 and 21 both
            // give 1.
            return value is int n && n >= 1 && n <= EmblemCount ? n : DefaultEmblem;
        }

        public static bool IsEndpoint(string name)
        {
            return name == GetMyGuild ||
                   name == GetGuildNicknameTags ||
                   name == SearchGuilds ||
                   name == CreateGuild ||
                   name == JoinGuild ||
                   name == LeaveGuild ||
                   name == MemberCommand ||
                   name == GetGuildEconomy ||
                   name == ClaimGuildMission ||
                   name == BuyGuildShopItem ||
                   name == BuyGuildBossTicket ||
                   name == DrainGuildWallet ||
                   name == BeginGuildShopMailFulfillment ||
                   name == CompleteGuildShopMailFulfillment ||
                   name == GetGuildBossState ||
                   name == StartGuildBossBattle ||
                   name == SubmitGuildBossBattle ||
                   name == RecoverGuildBossBattle ||
                   name == ClaimGuildBossRewards ||
                   name == GetGuildRanking ||
                   name == GetGuildMemberContributions ||
                   name == ClaimGuildRankingReward ||
                   name == DevGrantGuildBossTickets ||
                   name == DevSendGuildGift;
        }
    }

    public static class GuildCodes
    {
        public const string InvalidRequest = "INVALID_REQUEST";
        public const string InvalidName = "INVALID_NAME";
        public const string ForbiddenName = "FORBIDDEN_NAME";
        public const string NameTaken = "NAME_TAKEN";
        public const string InsufficientGems = "INSUFFICIENT_GEMS";
        public const string ServiceDisabled = "SERVICE_DISABLED";
        public const string ClientUpdateRequired = "CLIENT_UPDATE_REQUIRED";
        public const string CommunityAssignmentRequired = "COMMUNITY_ASSIGNMENT_REQUIRED";
        public const string RoutingChanged = "ROUTING_CHANGED";
        public const string AlreadyMember = "ALREADY_MEMBER";
        public const string NotMember = "NOT_MEMBER";
        public const string StaleMembership = "STALE_MEMBERSHIP";
        public const string RejoinCooldown = "REJOIN_COOLDOWN";
        public const string GuildNotFound = "GUILD_NOT_FOUND";
        public const string GuildFull = "GUILD_FULL";
        public const string MasterTransferRequired = "MASTER_TRANSFER_REQUIRED";
        public const string CommandConflict = "COMMAND_CONFLICT";
        public const string CommandSequenceConflict = "COMMAND_SEQUENCE_CONFLICT";
        public const string CommandExpired = "COMMAND_EXPIRED";
        public const string AuthorityCapacity = "AUTHORITY_CAPACITY";
        public const string AccountRetired = "ACCOUNT_RETIRED";
        public const string JoinApprovalRequired = "JOIN_APPROVAL_REQUIRED";
        public const string AlreadyApplied = "ALREADY_APPLIED";
        public const string ApplicationLimit = "APPLICATION_LIMIT";
        public const string GuildApplicationsFull = "GUILD_APPLICATIONS_FULL";
        public const string ApplicationNotFound = "APPLICATION_NOT_FOUND";
        public const string ApplicationExpired = "APPLICATION_EXPIRED";
        public const string NotAuthorized = "NOT_AUTHORIZED";
        public const string TargetNotMember = "TARGET_NOT_MEMBER";
        public const string StaleTarget = "STALE_TARGET";
        public const string SubmasterLimit = "SUBMASTER_LIMIT";
        public const string EmblemLocked = "EMBLEM_LOCKED";
        public const string AlreadyAttended = "ALREADY_ATTENDED";
        public const string GuildExpCap = "GUILD_EXP_CAP";
        public const string AttendanceDayClosed = "ATTENDANCE_DAY_CLOSED";

        /// <summary>
        /// Codes after which the client no longer belongs to the guild. NotMember and
        /// AccountRetired are also resync codes.
        /// </summary>
        public static bool EndsMembership(string code)
        {
            return code == NotMember || code == GuildNotFound || code == AccountRetired ||
                code == ServiceDisabled;
        }

        public static bool RequiresResync(string code)
        {
            // Codes meaning local membership, command sequence or target state no longer matches
            // the server's state. ServiceDisabled and GuildNotFound are not in this list.
            return code == StaleMembership ||
                code == CommandSequenceConflict || code == CommandExpired ||
                code == CommandConflict ||
                code == AlreadyMember || code == NotMember || code == AccountRetired ||
                code == StaleTarget || code == TargetNotMember || code == NotAuthorized ||
                code == ApplicationNotFound || code == ApplicationExpired ||
                code == AlreadyApplied || code == JoinApprovalRequired ||
                code == AlreadyAttended || code == GuildExpCap ||
                code == AttendanceDayClosed;
        }
    }
}
