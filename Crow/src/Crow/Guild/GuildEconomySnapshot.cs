/*
 * Turns the server's guild economy JSON into a GuildEconomySnapshot of guild state, missions and
 * shop offers, checking every field and returning null for any response that breaks a rule. Parse
 * wraps ParseChecked, so a failing cast or malformed value also yields null. Cross-field rules tie
 * offers to the snapshot: period ids must match the server week or month, unlocked must follow
 * from guild membership and level, and available must agree with the enabled flag, remaining
 * count, guild MTL and reason. Missions and offers come back sorted by SortIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Crow.Guild
{
    /// <summary>
    /// In a parsed snapshot MissionId always equals the id GuildEconomyRules assigns to EventType,
    /// and Target, GuildExp and GuildMTL are positive.
    /// </summary>
    public sealed class GuildEconomyMission
    {
        public int MissionId, SortIndex; public Chart.MissionType EventType;
        public long Target, GuildExp, GuildMTL; public bool Claimed;
    }

    /// <summary>
    /// In a parsed snapshot Remaining equals max(0, LimitCount - Purchased), and PeriodId equals
    /// the snapshot's ServerWeek or ServerMonth according to LimitPeriod.
    /// </summary>
    public sealed class GuildEconomyOffer
    {
        public string SkuId, LimitPeriod, PeriodId, Reason;
        public Chart.CostType CostType; public int CoinTableId, MinGuildLevel, LimitCount, SortIndex;
        public int Purchased, Remaining; public long Count, Price;
        public bool Unlocked, Available;
    }

    public sealed class GuildEconomySnapshot
    {
        public bool Enabled; public string CatalogGeneration, GuildId;
        public string ServerDay, ServerWeek, ServerMonth;
        public long MembershipEpoch, MembershipVersion, LastCommandSeq, GuildMTL;
        public long ResetAt, WeekResetAt, MonthResetAt;
        public long DailyExpUsed, DailyExpCap;
        public int GuildLevel;
        public List<GuildEconomyMission> Missions = new List<GuildEconomyMission>();
        public List<GuildEconomyOffer> Shop = new List<GuildEconomyOffer>();
        public GuildTicketShopOffer GuildTicketOffer;
        public bool InGuild { get { return !string.IsNullOrEmpty(GuildId); } }

        public static GuildEconomySnapshot Parse(JObject value)
        {
            try { return ParseChecked(value); } catch (Exception) { return null; }
        }
        static GuildEconomySnapshot ParseChecked(JObject v)
        {
            // Only contractVersion 1 with ok set to true and a boolean enabled flag is accepted.
            if (v == null || !GuildEconomyRules.Integer(v["contractVersion"], out long version) ||
                version != 1 || v["ok"]?.Type != JTokenType.Boolean || !(bool)v["ok"] ||
                !GuildEconomyRules.Boolean(v["enabled"], out bool enabled)) return null;
            var result = new GuildEconomySnapshot { Enabled = enabled };
            result.CatalogGeneration = GuildEconomyRules.String(v["catalogGeneration"]);
            result.ServerDay = GuildEconomyRules.String(v["serverDay"]);
            result.ServerWeek = GuildEconomyRules.String(v["serverWeek"]);
            result.ServerMonth = GuildEconomyRules.String(v["serverMonth"]);
            // Reset times must be positive, daily exp used cannot exceed the cap, and a level
            // above 10 is rejected.
            if (!GuildEconomyRules.ValidDay(result.ServerDay) ||
                !GuildEconomyRules.ValidDay(result.ServerWeek) ||
                !GuildEconomyRules.ValidMonth(result.ServerMonth) ||
                !GuildEconomyRules.Integer(v["membershipEpoch"], out result.MembershipEpoch) ||
                !GuildEconomyRules.Integer(v["membershipVersion"], out result.MembershipVersion) ||
                !GuildEconomyRules.Integer(v["lastCommandSeq"], out result.LastCommandSeq) ||
                !GuildEconomyRules.Integer(v["guildMTL"], out result.GuildMTL) ||
                !GuildEconomyRules.Integer(v["resetAt"], out result.ResetAt) || result.ResetAt <= 0 ||
                !GuildEconomyRules.Integer(v["weekResetAt"], out result.WeekResetAt) || result.WeekResetAt <= 0 ||
                !GuildEconomyRules.Integer(v["monthResetAt"], out result.MonthResetAt) || result.MonthResetAt <= 0 ||
                !GuildEconomyRules.Integer(v["dailyExpUsed"], out result.DailyExpUsed) ||
                !GuildEconomyRules.Integer(v["dailyExpCap"], out result.DailyExpCap) ||
                result.DailyExpUsed > result.DailyExpCap ||
                !GuildEconomyRules.Integer(v["guildLevel"], out long level) || level > 10)
                return null;
            result.GuildLevel = (int)level;
            // In a guild the id is g plus 20 lowercase hex digits, with level and membership epoch
            // at least 1. Outside one, guildId must be present as JSON null with level 0; a
            // missing key is rejected.
            if (v["guildId"]?.Type == JTokenType.String)
            {
                result.GuildId = (string)v["guildId"];
                if (!Regex.IsMatch(result.GuildId, "^g[0-9a-f]{20}$") ||
                    result.GuildLevel < 1 || result.MembershipEpoch < 1) return null;
            }
            else if (v["guildId"]?.Type != JTokenType.Null || result.GuildLevel != 0) return null;
            // Runs after the guild and period fields are filled, so the result passed in already
            // holds them.
            if (!GuildTicketShopWire.TryParseOffer(v["guildTicketOffer"], result,
                    out result.GuildTicketOffer)) return null;
            if (!(v["missions"] is JArray missions) || !(v["shop"] is JArray shop)) return null;
            // A disabled snapshot with an empty catalog generation and both lists empty is
            // returned without mission or shop checks.
            if (result.CatalogGeneration == "" && !result.Enabled &&
                missions.Count == 0 && shop.Count == 0) return result;
            // Otherwise the catalog generation must pass the hash check, with exactly 7 missions
            // and 12 offers.
            if (!GuildEconomyRules.Hash(result.CatalogGeneration) || missions.Count != 7 ||
                shop.Count != 12) return null;
            var missionIds = new HashSet<int>(); var missionOrder = new HashSet<int>();
            foreach (var item in missions)
            {
                // Mission ids and sort indexes must be unique and at least 1, and every reward
                // value must be positive.
                if (!(item is JObject row) ||
                    !GuildEconomyRules.Int(row["missionId"], out int id) || !missionIds.Add(id) ||
                    !GuildEconomyRules.Int(row["sortIndex"], out int order) || order < 1 ||
                    !missionOrder.Add(order) ||
                    !GuildEconomyRules.Enum<Chart.MissionType>(row["eventType"], out var type) ||
                    GuildEconomyRules.MissionIdForEvent(type) != id ||
                    !GuildEconomyRules.Positive(row["target"], out long target) ||
                    !GuildEconomyRules.Positive(row["guildExp"], out long exp) ||
                    !GuildEconomyRules.Positive(row["guildMTL"], out long mtl) ||
                    !GuildEconomyRules.Boolean(row["claimed"], out bool claimed)) return null;
                result.Missions.Add(new GuildEconomyMission { MissionId = id, EventType = type,
                    Target = target, GuildExp = exp, GuildMTL = mtl, SortIndex = order, Claimed = claimed });
            }
            // The sort-index set is cleared and reused, so shop indexes must be unique among
            // offers but may repeat mission indexes.
            var skus = new HashSet<string>(); missionOrder.Clear();
            foreach (var item in shop)
            {
                if (!(item is JObject row)) return null;
                string sku = GuildEconomyRules.String(row["skuId"]);
                string period = GuildEconomyRules.String(row["limitPeriod"]);
                string pid = GuildEconomyRules.String(row["periodId"]);
                string reason = GuildEconomyRules.String(row["reason"]);
                // Example: limitCount 3 with purchased 5 must report remaining 0, and an offer
                // marked available needs enabled, unlocked, remaining above 0, guild MTL of at
                // least its price and reason AVAILABLE.
                if (!GuildEconomyRules.KnownSku(sku) || !skus.Add(sku) ||
                    !GuildEconomyRules.Enum<Chart.CostType>(row["costType"], out var cost) ||
                    !GuildEconomyRules.Int(row["coinTableId"], out int coinId) ||
                    !GuildEconomyRules.RewardMatches(sku, cost, coinId) ||
                    !GuildEconomyRules.Positive(row["count"], out long count) ||
                    !GuildEconomyRules.Positive(row["price"], out long price) ||
                    !GuildEconomyRules.Int(row["minGuildLevel"], out int min) || min < 1 || min > 10 ||
                    !GuildEconomyRules.Int(row["limitCount"], out int limit) || limit < 1 ||
                    !GuildEconomyRules.Int(row["sortIndex"], out int order) || order < 1 ||
                    !missionOrder.Add(order) ||
                    !GuildEconomyRules.Int(row["purchased"], out int purchased) ||
                    !GuildEconomyRules.Int(row["remaining"], out int remaining) ||
                    remaining != Math.Max(0, limit - purchased) ||
                    !GuildEconomyRules.Boolean(row["unlocked"], out bool unlocked) ||
                    !GuildEconomyRules.Boolean(row["available"], out bool available) ||
                    (period != "week" && period != "month" ||
                    pid != (period == "week" ? result.ServerWeek : result.ServerMonth) ||
                    !GuildEconomyRules.Reason(reason) ||
                    unlocked != (result.InGuild && result.GuildLevel >= min) ||
                    (available && (!result.Enabled || !unlocked || remaining == 0 ||
                    result.GuildMTL < price || reason != "AVAILABLE")))) return null;
                result.Shop.Add(new GuildEconomyOffer { SkuId = sku, CostType = cost,
                    CoinTableId = coinId, Count = count, Price = price, MinGuildLevel = min,
                    LimitPeriod = period, LimitCount = limit, SortIndex = order, PeriodId = pid,
                    Purchased = purchased, Remaining = remaining, Unlocked = unlocked,
                    Available = available, Reason = reason });
            }
            // Sorting by SortIndex gives display order regardless of array order in the response.
            result.Missions = result.Missions.OrderBy(row => row.SortIndex).ToList();
            result.Shop = result.Shop.OrderBy(row => row.SortIndex).ToList();
            return result;
        }
    }
}
