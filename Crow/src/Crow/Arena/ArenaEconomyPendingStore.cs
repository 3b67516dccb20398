/*
 * Keeps at most one pending Arena purchase per account in PlayerPrefs as compact JSON, so an
 * unfinished purchase survives a restart. Every write is round-tripped through Decode before it is
 * stored. Every read is checked against the account id, the command format, the product and its
 * quantity limit.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Security.Cryptography;
using System.Text;

namespace Crow.Arena {
    public sealed class ArenaEconomyPendingPurchase {
        public string CommandId;
        public string SkuId;
        public string CatalogVersion;
        public int Quantity;
    }
    public sealed class ArenaEconomyPlayerPrefsPendingStore : IArenaEconomyPendingStore {
        static string Key(string uid) {
            // The key ends in the lowercase hex SHA-256 of the uid, so the raw uid never appears
            // in it and each account gets its own slot.
            if (string.IsNullOrWhiteSpace(uid) || uid.Length > 128) throw new ArgumentException("Invalid purchase identity.");
            using var sha = SHA256.Create();
            return "arena.dev.purchase.v1." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uid))).Replace("-", "").ToLowerInvariant();
        }
        public static string Encode(string uid, ArenaEconomyPendingPurchase value) {
            var json = new JObject { ["schemaVersion"] = 1, ["projectId"] = ArenaEnvironment.ProjectId, ["uid"] = uid, ["commandId"] = value.CommandId, ["skuId"] = value.SkuId, ["quantity"] = value.Quantity, ["catalogVersion"] = value.CatalogVersion }.ToString(Newtonsoft.Json.Formatting.None);
            // Decoding the fresh JSON throws on any invalid value before Save writes anything.
            Decode(json, uid);
            return json;
        }
        public static ArenaEconomyPendingPurchase Decode(string json, string uid) {
            // A missing key reads as an empty string, which means there is no pending purchase.
            if (string.IsNullOrEmpty(json)) return null;
            if (json.Length > 1024) throw new ArgumentException("Invalid pending Arena purchase.");
            var row = JObject.Parse(json);
            ArenaEconomySnapshot.Envelope(row);
            var command = ArenaEconomySnapshot.String(row["commandId"]);
            var sku = ArenaEconomySnapshot.String(row["skuId"]);
            var index = ArenaEconomySnapshot.ProductIndex(sku);
            // Exactly seven properties are allowed, matching what Encode writes, and the stored
            // uid must equal the caller's.
            if (((JContainer)row).Count != 7 || row["uid"]?.Value<string>() != uid || !ArenaEconomyReceipt.ValidCommand(command) || index < 1) throw new ArgumentException("Invalid pending Arena purchase binding.");
            return new ArenaEconomyPendingPurchase { CommandId = command, SkuId = sku, CatalogVersion = ArenaEconomySnapshot.Catalog(row["catalogVersion"]), Quantity = (int)ArenaEconomySnapshot.Integer(row["quantity"], 1, ArenaDevSession.Limit(index)) };
        }
        public ArenaEconomyPendingPurchase Read(string uid) => Decode(PlayerPrefs.GetString(Key(uid), ""), uid);
        /// <summary>
        /// PlayerPrefs.Save flushes right away, so the record is persisted before the controller
        /// sends the purchase request.
        /// </summary>
        public void Save(string uid, ArenaEconomyPendingPurchase value) { PlayerPrefs.SetString(Key(uid), Encode(uid, value)); PlayerPrefs.Save(); }
        public void Clear(string uid) { PlayerPrefs.DeleteKey(Key(uid)); PlayerPrefs.Save(); }
    }
}
