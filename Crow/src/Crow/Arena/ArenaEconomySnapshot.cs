/*
 * Validates a JSON economy response and turns it into a read-only snapshot of ten shop items plus
 * pending purchase receipts. Parse first checks the envelope, then checks every item row against
 * the parallel SkuIds and CostTypes tables and against the price, limit and amount values from
 * ArenaDevSession. It then checks that the UTC date and the next reset time agree, and parses the
 * receipts with the caller's uid. The small Integer, Boolean, String, Catalog and UtcDate helpers
 * throw ArgumentException on any wrong JSON type or out-of-range value, so a snapshot either
 * passes every check or is not built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Exact ordered economy manifest.
    /// </summary>
    public sealed class ArenaEconomySnapshot
    {
        /// <summary>
        /// Index 0 is null so that a valid SKU always has an index of 1 or more; CostTypes at the
        /// same index is the only cost type accepted for that SKU.
        /// </summary>
        public static readonly string[] SkuIds = { null, "gem", "equip_stone", "skill_stone", "skill_key", "coin_key", "treasure_key", "avatar_key", "equipment_key", "defense_key", "costume_key" };
        public static readonly string[] CostTypes = { null, "Gem", "EquipMTL", "SkillMTL", "SkillStageTicket", "CoinStageTicket", "TreasureStageTicket", "AvatarStageTicket", "EquipmentStageTicket", "DefenseStageTicket", "CostumeStageTicket" };
        public bool Enabled { get; private set; }
        public long SpendableCoins { get; private set; }
        public string Date { get; private set; }
        public long NextDailyResetAt { get; private set; }
        public string CatalogVersion { get; private set; }
        public IReadOnlyList<ArenaEconomyItem> Items { get; private set; }
        public IReadOnlyList<ArenaEconomyReceipt> PendingPurchases { get; private set; }
        /// <summary>
        /// An index outside 1..10 maps to a null id; parsed items never have a null SkuId, so the
        /// lookup then returns null.
        /// </summary>
        public ArenaEconomyItem Item(int sku) => Items.FirstOrDefault(item => item.SkuId == (sku >= 1 && sku < SkuIds.Length ? SkuIds[sku] : null));
        /// <summary>
        /// Returns -1 for an unknown id and 0 for null, and Parse rejects both.
        /// </summary>
        public static int ProductIndex(string sku) => Array.IndexOf(SkuIds, sku);
        /// <summary>Parses the callable/read envelope, enforcing exact ordered SKU identity.</summary>
        public static ArenaEconomySnapshot Parse(Newtonsoft.Json.Linq.JObject value, string uid)
        {
            Envelope(value);
            // Requires exactly ten rows (SkuIds.Length - 1) and at most 100 pending purchases.
            if (!(value["items"] is Newtonsoft.Json.Linq.JArray rows && rows.Count == SkuIds.Length - 1 && value["pendingPurchases"] is Newtonsoft.Json.Linq.JArray pending && pending.Count <= 100)) throw new ArgumentException("Invalid Arena economy catalog.");
            var identifiers = new HashSet<string>();
            var items = new List<ArenaEconomyItem>();
            foreach (Newtonsoft.Json.Linq.JObject row in rows)
            {
                var skuId = String(row["skuId"]);
                int sku = ProductIndex(skuId);
                // Rejects an unknown SKU, a repeated SKU, or a costType that differs from the
                // entry at the same index; with ten distinct valid rows, each SKU appears exactly
                // once, in the order the response gives.
                if (sku < 1 || !identifiers.Add(skuId) || row["costType"]?.Value<string>() != CostTypes[sku]) throw new ArgumentException("Invalid Arena economy item.");
                int price = (int)Integer(row["price"], 1, 100);
                int limit = (int)Integer(row["dailyLimit"], 1, 5);
                // purchasedToday and remaining are bounded by the row's own daily limit, e.g. 0..3
                // when dailyLimit is 3.
                int purchased = (int)Integer(row["purchasedToday"], 0, limit);
                int remaining = (int)Integer(row["remaining"], 0, limit);
                // The amount key must be present: an explicit JSON null gives a null amount, and a
                // missing key reaches Integer(null) and throws.
                long? amount = row["amount"]?.Type == Newtonsoft.Json.Linq.JTokenType.Null ? (long?)null : Integer(row["amount"], 1, 1000000);
                bool available = Boolean(row["available"]);
                // Cross-checks the row: with limit 5 and purchased 2, remaining must be 3. Amount
                // is compared with ArenaDevSession only for SKUs after the first. An available
                // item must have an amount and at least one unit left.
                if (price != ArenaDevSession.Price(sku) || limit != ArenaDevSession.Limit(sku) || remaining != limit - purchased || (sku > 1 && amount != ArenaDevSession.Amount(sku)) || (available && (amount == null || remaining == 0))) throw new ArgumentException("Invalid Arena economy limits.");
                items.Add(new ArenaEconomyItem { SkuId = skuId, CostType = CostTypes[sku], Amount = amount, Price = price, DailyLimit = limit, PurchasedToday = purchased, Remaining = remaining, Available = available });
            }
            var date = UtcDate(value["utcDate"]);
            var next = Integer(value["nextDailyResetAt"], 0, 253402214400000);
            // The reset time must be exactly the next UTC midnight, i.e. the parsed date's start
            // in epoch milliseconds plus 86,400,000.
            if (next != new DateTimeOffset(DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)).AddDays(1).ToUnixTimeMilliseconds()) throw new ArgumentException("Invalid UTC stock boundary.");
            var receipts = pending.Select(row => ArenaEconomyReceipt.Parse(row as Newtonsoft.Json.Linq.JObject, uid)).ToArray();
            // Each pending receipt must have a distinct CommandId.
            if (receipts.Select(receipt => receipt.CommandId).Distinct().Count() != receipts.Length) throw new ArgumentException("Duplicate pending Arena purchase.");
            // As with amount, catalogVersion must be present. It may be null only while the
            // catalog is disabled, which the next check enforces.
            var version = value["catalogVersion"]?.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : Catalog(value["catalogVersion"]);
            if (Boolean(value["enabled"]) && version == null) throw new ArgumentException("Enabled Arena catalog version required.");
            return new ArenaEconomySnapshot { Enabled = Boolean(value["enabled"]), SpendableCoins = Integer(value["spendableCoins"], 0, 9007199254740991), CatalogVersion = version, Date = date, NextDailyResetAt = next, Items = items.AsReadOnly(), PendingPurchases = Array.AsReadOnly(receipts) };
        }
        internal static void Envelope(Newtonsoft.Json.Linq.JObject value)
        {
            // Accepts only schemaVersion 1 and a projectId exactly equal to
            // ArenaEnvironment.ProjectId.
            if (value == null || Integer(value["schemaVersion"], 1, 1) != 1 || value["projectId"]?.Value<string>() != ArenaEnvironment.ProjectId) throw new ArgumentException("Dev Arena economy response required.");
        }
        internal static long Integer(Newtonsoft.Json.Linq.JToken token, long min, long max)
        {
            // Accepts only a JSON integer token. Values outside the long range fail TryParse and
            // are rejected like values outside min..max.
            if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Integer || !long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) || parsed < min || parsed > max) throw new ArgumentException("Invalid Arena economy integer.");
            return parsed;
        }
        internal static bool Boolean(Newtonsoft.Json.Linq.JToken token) { if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Boolean) throw new ArgumentException("Invalid Arena economy flag."); return (bool)token; }
        /// <summary>
        /// Rejects empty or whitespace-only strings and strings longer than 256 characters.
        /// </summary>
        internal static string String(Newtonsoft.Json.Linq.JToken token) { if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.String || string.IsNullOrWhiteSpace((string)token) || ((string)token).Length > 256) throw new ArgumentException("Invalid Arena economy string."); return (string)token; }
        /// <summary>
        /// The version must be the fixed prefix followed by exactly 16 lowercase hex digits.
        /// </summary>
        internal static string Catalog(Newtonsoft.Json.Linq.JToken token) { var value = String(token); if (!Regex.IsMatch(value, "^arena-economy-v1-[a-f0-9]{16}$")) throw new ArgumentException("Invalid Arena catalog version."); return value; }
        internal static string UtcDate(Newtonsoft.Json.Linq.JToken token) { var value = String(token); if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("Invalid Arena economy date."); return value; }
    }
}
