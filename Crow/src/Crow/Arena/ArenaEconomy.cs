/*
 * Turns a server purchase reply into a receipt and rejects it unless every field is well formed
 * and agrees with the price and limit for its product. ArenaEconomySnapshot helpers check the
 * envelope shape, strings, integers, catalog version and date. The resulting Marker is the value
 * fulfillment records so that it does not grant the same receipt twice.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Text.RegularExpressions;

namespace Crow.Arena {
    /// <summary>
    /// One catalog line; the setters are internal, so only code in this assembly fills it.
    /// </summary>
    public sealed class ArenaEconomyItem {
        public string SkuId { get; internal set; }
        public string CostType { get; internal set; }
        public long? Amount { get; internal set; }
        public int Price { get; internal set; }
        public int DailyLimit { get; internal set; }
        public int PurchasedToday { get; internal set; }
        public int Remaining { get; internal set; }
        public bool Available { get; internal set; }
    }
    public sealed class ArenaEconomyReceipt {
        public string Uid { get; private set; }
        public string CommandId { get; private set; }
        public string SkuId { get; private set; }
        public string CostType { get; private set; }
        public string ReceiptHash { get; private set; }
        public string CatalogVersion { get; private set; }
        /// <summary>
        /// Joins the command id and receipt hash, for example arena:arena-buy-&lt;32 hex&gt;:&lt;64
        /// hex&gt;. Fulfillment treats the arena:&lt;command&gt;: prefix as belonging to one
        /// command's grant.
        /// </summary>
        public string Marker => "arena:" + CommandId + ":" + ReceiptHash;
        public long Amount { get; private set; }
        public int Quantity { get; private set; }
        public string FulfillmentState { get; private set; }
        public long SpendableCoins { get; private set; }
        public static ArenaEconomyReceipt Parse(JObject envelope, string uid) {
            ArenaEconomySnapshot.Envelope(envelope);
            var receipt = envelope["receipt"] as JObject; ArenaEconomySnapshot.Envelope(receipt);
            var command = ArenaEconomySnapshot.String(receipt["commandId"]); var sku = ArenaEconomySnapshot.String(receipt["skuId"]); var index = ArenaEconomySnapshot.ProductIndex(sku); var hash = ArenaEconomySnapshot.String(receipt["receiptHash"]); var requestHash = ArenaEconomySnapshot.String(receipt["requestHash"]); var state = ArenaEconomySnapshot.String(envelope["fulfillmentState"]);
            // The per-product limit from ArenaDevSession caps the quantity, while the unit and
            // grant amounts have fixed bounds.
            var quantity = ArenaEconomySnapshot.Integer(receipt["quantity"], 1, ArenaDevSession.Limit(index)); var unit = ArenaEconomySnapshot.Integer(receipt["unitAmount"], 1L, 1000000L); var amount = ArenaEconomySnapshot.Integer(receipt["grantAmount"], 1L, 5000000L);
            // Cross-checks the receipt: with unit price 5 and quantity 2, totalPrice must be 10,
            // and with unitAmount 100 the grantAmount must be 200. Products with an index above 1
            // must grant one unit each.
            if (receipt["uid"]?.Value<string>() != uid || !ValidCommand(command) || index < 1 || !Regex.IsMatch(hash, "^[a-f0-9]{64}$") || !Regex.IsMatch(requestHash, "^[a-f0-9]{64}$")
                || receipt["costType"]?.Value<string>() != ArenaEconomySnapshot.CostTypes[index] || ArenaEconomySnapshot.Integer(receipt["unitPrice"], 1L, 100L) != ArenaDevSession.Price(index)
                || ArenaEconomySnapshot.Integer(receipt["totalPrice"], 1L, 500L) != quantity * ArenaDevSession.Price(index) || amount != unit * quantity || (index > 1 && unit != 1) || (state != "PENDING" && state != "APPLYING" && state != "COMPLETE")) throw new ArgumentException("Invalid Arena purchase receipt.");
            // utcDate and createdAt are only validated; neither is stored on the receipt.
            var catalog = ArenaEconomySnapshot.Catalog(receipt["catalogVersion"]); ArenaEconomySnapshot.UtcDate(receipt["utcDate"]); ArenaEconomySnapshot.Integer(receipt["createdAt"], 0L, 253402214400000L);
            var result = new ArenaEconomyReceipt { Uid = uid, CommandId = command, SkuId = sku, CostType = ArenaEconomySnapshot.CostTypes[index], ReceiptHash = hash, Quantity = (int)quantity, Amount = amount, FulfillmentState = state, CatalogVersion = catalog, SpendableCoins = ArenaEconomySnapshot.Integer(envelope["spendableCoins"], 0L, 9007199254740991L) };
            // The envelope's grantMarker must equal the marker built from this receipt, which ties
            // the reply to its own hash.
            if (envelope["grantMarker"]?.Value<string>() != result.Marker) throw new ArgumentException("Receipt marker mismatch.");
            return result;
        }
        /// <summary>
        /// Accepts arena-buy followed by 32 lowercase hex digits, the shape Guid.ToString("N")
        /// produces in Purchase.
        /// </summary>
        public static bool ValidCommand(string value) => value != null && Regex.IsMatch(value, "^arena-buy-[a-f0-9]{32}$");
    }
}
