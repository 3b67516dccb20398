/*
 * Checks the guild boss ticket shop data exchanged with the server against fixed constants and the
 * local GuildEconomySnapshot. TryParseOffer accepts an offer only when its exact sixteen fields
 * match the constants and the snapshot. Payload builds the two-field buy request, and
 * ValidResponse checks a buy result against the command that was sent. The UTC day and the Monday
 * week start are derived from yyyyMMdd strings.
 */
#nullable enable
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic; using System.Globalization;

namespace Crow.Guild
{
    public static class GuildTicketShopWire
    {
        public const string SkuId = "guild_boss_ticket";
        public const int Price = 500;
        public const int WeeklyLimit = 3;
        public const int MinGuildLevel = 1;
        public const int TicketCap = 4;

        /// <summary>Rejects any missing, extra, malformed, or locally contradictory field.</summary>
        public static bool TryParseOffer(JToken? token, GuildEconomySnapshot snapshot,
            out GuildTicketShopOffer offer)
        {
            offer = null!;
            // A missing or null offer is a valid "no offer": it returns true with a null offer, so
            // callers must check for null.
            if (token == null || token.Type == JTokenType.Null) return true;
            // The sixteen named fields below are all required and the count must be exactly 16, so
            // any extra field fails. Remaining must equal 3 minus purchased; for example purchased
            // 1 needs remaining 2.
            if (token is not JObject value || value.Count != 16 ||
                !Equal(value["schemaVersion"], 1) ||
                GuildEconomyRules.String(value["skuId"]) != SkuId ||
                GuildEconomyRules.String(value["costType"]) != "GuildStageTicket" ||
                !Equal(value["count"], 1) ||
                !Equal(value["price"], Price) ||
                !Equal(value["minGuildLevel"], MinGuildLevel) ||
                GuildEconomyRules.String(value["limitPeriod"]) != "week" ||
                !Equal(value["limitCount"], WeeklyLimit) || !Equal(value["ticketCap"], TicketCap) ||
                !GuildEconomyRules.Hash(GuildEconomyRules.String(value["offerGeneration"])) ||
                GuildEconomyRules.String(value["periodId"]) != snapshot.ServerWeek ||
                !GuildEconomyRules.Int(value["purchased"], out var purchased) || purchased > WeeklyLimit ||
                !GuildEconomyRules.Int(value["remaining"], out var remaining) ||
                remaining != WeeklyLimit - purchased ||
                !GuildEconomyRules.Int(value["ticketBalance"], out var balance) || balance > TicketCap ||
                !GuildEconomyRules.Boolean(value["available"], out var available))
                return false;
            var reason = GuildEconomyRules.String(value["reason"]);
            // Besides the reasons GuildEconomyRules.Reason accepts, TICKET_CAP_REACHED is also
            // allowed.
            if (!GuildEconomyRules.Reason(reason) && reason != "TICKET_CAP_REACHED") return false;
            // The display cannot promote a server-only or expired context to purchasable.
            if (available != (reason == "AVAILABLE") || (available &&
                (!snapshot.Enabled || !snapshot.InGuild || snapshot.GuildLevel < MinGuildLevel ||
                 snapshot.GuildMTL < Price || remaining == 0 || balance >= TicketCap)))
                return false;
            offer = new GuildTicketShopOffer {
                OfferGeneration = (string)value["offerGeneration"]!, PeriodId = (string)value["periodId"]!,
                Purchased = purchased, Remaining = remaining, TicketBalance = balance,
                Available = available, Reason = reason };
            return true;
        }

        /// <summary>Exactly the two-field buy payload.</summary>
        public static Dictionary<string, object>? Payload(JObject? body)
        {
            // Returns null unless the body has exactly these two fields, a valid offerGeneration
            // and a periodId that is a Monday in yyyyMMdd form.
            if (body == null || body.Count != 2 || !GuildEconomyRules.Hash(GuildEconomyRules.String(body["offerGeneration"])) ||
                !Week(GuildEconomyRules.String(body["periodId"]))) return null;
            return new Dictionary<string, object> { ["offerGeneration"] = (string)body["offerGeneration"]!, ["periodId"] = (string)body["periodId"]! };
        }

        public static bool ValidResponse(GuildCommandLedger.Command? command, JObject? value)
        {
            if (command == null || value == null || value["ok"] is not { Type: JTokenType.Boolean }) return false;
            // A response with ok false counts as well formed and skips every other check.
            if (!(bool)value["ok"]!) return true;
            // A successful buy must not carry mail, grant or reward fields, must echo both payload
            // fields, and must give counters within the caps that agree with each other.
            if (value["mailId"] != null || value["grantId"] != null || value["rewards"] != null ||
                GuildEconomyRules.String(value["offerGeneration"]) != (string)command.Payload!["offerGeneration"]! ||
                GuildEconomyRules.String(value["periodId"]) != (string)command.Payload["periodId"]! ||
                GuildEconomyRules.String(value["skuId"]) != SkuId ||
                !GuildEconomyRules.Int(value["ticketBalance"], out var balance) || balance < 1 || balance > TicketCap ||
                !GuildEconomyRules.Int(value["purchased"], out var purchased) || purchased < 1 || purchased > WeeklyLimit ||
                !Equal(value["remaining"], WeeklyLimit - purchased) ||
                !GuildEconomyRules.Integer(value["guildMTL"], out var _) ||
                !GuildEconomyRules.Integer(value["membershipVersion"], out var _) ||
                !GuildEconomyRules.Integer(value["serverNow"], out var now) ||
                !GuildEconomyRules.Integer(value["nextRefillAt"], out var next)) return false;
            // The response day is a UTC day; the command's period must be the Monday that starts its week.
            var responseDay = GuildEconomyRules.String(value["serverDay"]);
            if (!GuildEconomyRules.ValidDay(responseDay)) return false;
            var day = System.DateTime.SpecifyKind(System.DateTime.ParseExact(responseDay,
                "yyyyMMdd", CultureInfo.InvariantCulture), System.DateTimeKind.Utc);
            var start = new System.DateTimeOffset(day).ToUnixTimeMilliseconds();
            // serverNow must fall inside the UTC day [start, start + 86400000) and nextRefillAt
            // must be exactly the next UTC midnight.
            if (now < start || now >= start + 86400000L || next != start + 86400000L)
                return false;
            var week = System.DateTime.ParseExact((string)command.Payload!["periodId"]!,
                "yyyyMMdd", CultureInfo.InvariantCulture);
            // Steps back to the Monday of the response day's week: Sunday (0) gives (0+6)%7 = 6
            // days back, Wednesday (3) gives 2 days back.
            return week == day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));
        }

        private static bool Equal(JToken? token, long expected) => GuildEconomyRules.Integer(token, out var value) && value == expected;
        /// <summary>
        /// A valid yyyyMMdd day that is a Monday, the form periodId uses as a week start.
        /// </summary>
        private static bool Week(string value) => GuildEconomyRules.ValidDay(value) &&
            System.DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture).DayOfWeek == DayOfWeek.Monday;
    }
}
