/*
 * Defines read-only models of a guild ranking week and turns one server JSON response into a
 * GuildRankingSnapshot, returning null rather than a partial snapshot whenever a check fails.
 * Parse reads scalars through the GuildBossWire and GuildRankingWire helpers and then checks the
 * values against each other. These checks cover the week's start and length, the status set, the
 * row count and order, the own entry against the page, and the settlement and reward against the
 * week. Any exception thrown along the way, by the helpers or by date parsing, also yields null.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Crow.Guild
{
    /// <summary>Public guild ranking row. Damage is text on purpose: it can
    /// exceed every assumed uint64 display envelope.</summary>
    public sealed class GuildRankingEntry
    {
        public int Rank { get; internal set; }
        public string GuildId { get; internal set; }
        public string Name { get; internal set; }
        public int Level { get; internal set; }
        /// <summary>
        /// Starts at 1 until a value is assigned.
        /// </summary>
        public int Emblem { get; internal set; } = 1;
        public string Grade { get; internal set; }
        public int MemberCount { get; internal set; }
        public string DamageUnits { get; internal set; }
        public long ReachedAt { get; internal set; }
    }

    /// <summary>
    /// The player's guild reward for a settled week; Parse accepts it only when its settlement,
    /// week, logical server and catalog generation match the snapshot's.
    /// </summary>
    public sealed class GuildRankingReward
    {
        public string SettlementId { get; internal set; }
        public string WeekId { get; internal set; }
        public string LogicalServerId { get; internal set; }
        public string GuildId { get; internal set; }
        public string CatalogGeneration { get; internal set; }
        public int Rank { get; internal set; }
        public long GuildMTL { get; internal set; }
        public bool Claimed { get; internal set; }
        public string MailId { get; internal set; }
    }

    /// <summary>
    /// Reward band with a rank range and its GuildMTL amount, read by GuildRankingWire.ReadTiers.
    /// </summary>
    public sealed class GuildRankingTier
    {
        public int FromRank { get; internal set; }
        public int ToRank { get; internal set; }
        public long GuildMTL { get; internal set; }
    }

    /// <summary>
    /// Private setters mean a snapshot is filled only by Parse.
    /// </summary>
    public sealed class GuildRankingSnapshot
    {
        public bool Enabled { get; private set; }
        public long ServerNow { get; private set; }
        public string ServerWeek { get; private set; }
        public string WeekId { get; private set; }
        public long StartsAt { get; private set; }
        public long EndsAt { get; private set; }
        public string Status { get; private set; }
        public string LogicalServerId { get; private set; }
        public string CatalogGeneration { get; private set; }
        public string FirstWeek { get; private set; }
        /// <summary>
        /// Derived from Status; Parse requires a settlement id exactly when this is true.
        /// </summary>
        public bool Completed { get { return Status == "completed"; } }
        public int MinGuilds { get; private set; }
        public int TotalGuilds { get; private set; }
        public int QualifyingGuilds { get; private set; }
        public IReadOnlyList<GuildRankingTier> RewardTiers { get; private set; }
        public IReadOnlyList<GuildRankingEntry> Entries { get; private set; }
        public GuildRankingEntry OwnEntry { get; private set; }
        public string SettlementId { get; private set; }
        public GuildRankingReward OwnReward { get; private set; }

        public static GuildRankingSnapshot Parse(JObject data)
        {
            try
            {
                // Rejects payloads longer than 131072 characters of serialized JSON, any
                // contractVersion other than 1, and responses whose ok flag does not read as true.
                if (data == null ||
                    data.ToString().Length > 131072 ||
                    GuildRankingWire.Number(data["contractVersion"], 1, 1) != 1 ||
                    !GuildBossWire.Bool(data["ok"])) return null;
                var result = new GuildRankingSnapshot {
                    Enabled = GuildBossWire.Bool(data["enabled"]),
                    ServerNow = GuildRankingWire.Number(
                        data["serverNow"], 9007199254740991L, 1L),
                    ServerWeek = GuildBossWire.Week(data["serverWeek"]),
                    WeekId = GuildBossWire.Week(data["weekId"]),
                    StartsAt = GuildRankingWire.Number(
                        data["startsAt"], 9007199254740991L, 1L),
                    EndsAt = GuildRankingWire.Number(
                        data["endsAt"], 9007199254740991L, 1L),
                    Status = GuildBossWire.Text(data["status"], 16),
                    LogicalServerId = GuildRankingWire.Server(data["logicalServerId"]),
                    CatalogGeneration = GuildBossWire.Hash(data["catalogGeneration"]),
                    FirstWeek = GuildBossWire.Week(data["firstWeek"]),
                    MinGuilds = (int)GuildRankingWire.Number(
                        data["minGuilds"], 10L, 10L),
                    TotalGuilds = (int)GuildRankingWire.Number(
                        data["totalGuilds"], int.MaxValue, 0),
                    QualifyingGuilds = (int)GuildRankingWire.Number(
                        data["qualifyingGuilds"], int.MaxValue, 0)};
                // The start must be UTC midnight of the date written in WeekId, in Unix
                // milliseconds; a WeekId that is not a yyyyMMdd date makes ParseExact throw, and
                // the catch returns null.
                long expectedStart = new DateTimeOffset(
                    DateTime.ParseExact(result.WeekId, "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal |
                        DateTimeStyles.AdjustToUniversal)).ToUnixTimeMilliseconds();
                // The week must last exactly 604800000 ms, that is 7 × 24 × 3600 × 1000.
                // Qualifying guilds cannot exceed the total, and the status must be one of the
                // four known values.
                if (result.StartsAt != expectedStart ||
                    result.EndsAt - result.StartsAt != 604800000L ||
                    result.QualifyingGuilds > result.TotalGuilds ||
                    (result.Status != "preseason" && result.Status != "open" &&
                     result.Status != "sealing" && result.Status != "completed"))
                    return null;
                result.RewardTiers = System.Array.AsReadOnly(
                    GuildRankingWire.ReadTiers(data["rewardTiers"]));
                // The page holds the qualifying guilds up to 100: 37 qualifying guilds means 37
                // rows, and 250 means 100.
                if (!(data["entries"] is JArray rows) ||
                    rows.Count != Math.Min(100, result.QualifyingGuilds))
                    return null;
                var entries = new GuildRankingEntry[rows.Count];
                var ids = new HashSet<string>(StringComparer.Ordinal);
                // Row i must have rank i+1 and a guild id not seen before, so ranks run 1, 2, 3
                // with no gaps or repeats.
                for (int index = 0; index < entries.Length; ++index)
                {
                    entries[index] = GuildRankingWire.ReadEntry(
                        rows[index], result.QualifyingGuilds);
                    if (entries[index].Rank != index + 1 ||
                        !ids.Add(entries[index].GuildId)) return null;
                }
                result.Entries = System.Array.AsReadOnly(entries);
                // A JSON null ownEntry means the player's guild has no entry.
                result.OwnEntry = data["ownEntry"]?.Type ==
                    JTokenType.Null ? null : GuildRankingWire.ReadEntry(
                        data["ownEntry"], result.QualifyingGuilds);
                if (result.OwnEntry != null)
                {
                    var page = System.Linq.Enumerable.FirstOrDefault(
                        entries, x => x.GuildId == result.OwnEntry.GuildId);
                    // The own entry must agree with the page row for the same guild. If its rank
                    // falls within the page, it must also agree with the row at that rank, so rank
                    // 5 is compared with entries[4].
                    if ((page != null && !GuildRankingWire.Same(page,
                        result.OwnEntry)) || (result.OwnEntry.Rank <= entries.Length &&
                        !GuildRankingWire.Same(entries[result.OwnEntry.Rank - 1],
                            result.OwnEntry))) return null;
                }
                result.SettlementId = data["settlementId"]?.Type ==
                    JTokenType.Null ? null : GuildRankingWire.Settlement(
                        data["settlementId"]);
                // A settlement id is present exactly when the status is completed.
                if (result.Completed != (result.SettlementId != null)) return null;
                result.OwnReward = data["ownReward"]?.Type ==
                    JTokenType.Null ? null : GuildRankingWire.ReadReward(
                        data["ownReward"]);
                // A reward is accepted only for a completed week with at least MinGuilds
                // qualifying guilds, and it must name this snapshot's settlement, week, logical
                // server and catalog generation.
                if (result.OwnReward != null && (!result.Completed ||
                    result.OwnReward.SettlementId != result.SettlementId ||
                    result.OwnReward.WeekId != result.WeekId ||
                    result.OwnReward.LogicalServerId != result.LogicalServerId ||
                    result.OwnReward.CatalogGeneration != result.CatalogGeneration ||
                    result.QualifyingGuilds < result.MinGuilds)) return null;
                return result;
            }
            catch (Exception) { return null; }
        }
    }
}
