/*
 * Credits Arena coins for a finished battle at most once per battle id, recording a dated marker
 * in the same fulfillment list the shop purchases use. Apply validates its inputs, asks IsCredited
 * whether any retained marker already ends with that id, and only then adds the marker and writes
 * the raised balance. StaleMarkers and PruneStaleMarkers later drop markers that are two or more
 * days older than the given UTC date. Once a battle's marker has been pruned, IsCredited no longer
 * sees it.
 */
namespace Crow.Arena
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using static Chart;

    // Grants Arena-Shop Coin at most once per battle id. The marker lives in
    // the fulfillment list: `arena2credit:<utcDate>:<battleId>`, disjoint from
    // the shop marker namespace, and retained two UTC days.
    public static class ArenaBattleCreditLocal
    {
        public const string MarkerPrefix = "arena2credit:";
        public const int RetainedDays = 2;

        public static string Marker(string utcDate, string battleId)
        {
            return MarkerPrefix + utcDate + ":" + battleId;
        }

        /// <summary>
        /// Matches on prefix and `:`+id suffix only and ignores the date, so a credit from any
        /// retained day counts. Because Apply rejects ids containing ':', the text after a marker's
        /// last colon is exactly one id, and ":7" cannot match a marker for "17". A null list or an
        /// empty id returns false.
        /// </summary>
        public static bool IsCredited(IEnumerable<string> markers, string battleId)
        {
            if (markers == null || string.IsNullOrEmpty(battleId))
            {
                return false;
            }
            string suffix = ":" + battleId;
            foreach (string marker in markers)
            {
                if (marker != null && marker.StartsWith(MarkerPrefix, StringComparison.Ordinal) && marker.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // Returns false when the battle is already credited (exactly-once no-op).
        public static bool Apply(User.CoinData coins, User.ShopData shop, string utcDate, string battleId, long amount)
        {
            if (coins == null || shop == null || shop.fulfillmentGrantIds == null)
            {
                throw new ArgumentException("Loaded Arena shop tables required.");
            }
            // Colons are refused because IsCredited matches on the colon before the id and
            // StaleMarkers splits on the first colon after the prefix.
            if (string.IsNullOrEmpty(battleId) || battleId.IndexOf(':') >= 0 || string.IsNullOrEmpty(utcDate))
            {
                throw new ArgumentException("Arena battle id and date required.");
            }
            // Accepted credits run from 1 to 100000 coins inclusive.
            if (amount <= 0 || amount > 100000)
            {
                throw new ArgumentException("Arena battle credit out of range.");
            }
            if (IsCredited(shop.fulfillmentGrantIds, battleId))
            {
                return false;
            }

            // The balance is stored as a double. It must be a finite, non-negative whole number,
            // and the sum must stay at or below 2^53−1, the largest integer a double holds
            // exactly. `replacement - current != amount` catches any rounding in the addition.
            // Example: current 250 and amount 40 give 290; 290 − 250 = 40, so the credit passes.
            double current = coins.GetValueDefine(CostType.ArenaCoin);
            double replacement = current + amount;
            if (double.IsNaN(current) || double.IsInfinity(current) || current < 0 || current != Math.Truncate(current) || replacement > 9007199254740991d || replacement - current != amount)
            {
                throw new ArgumentException("Arena battle credit does not fit the current balance.");
            }
            // Every check has already passed, so a throw above leaves both the marker list and the
            // balance untouched.
            shop.fulfillmentGrantIds.Add(Marker(utcDate, battleId));
            coins.SetValue(CostType.ArenaCoin, replacement);
            return true;
        }

        /// <summary>
        /// If the reference date does not parse as yyyy-MM-dd, nothing is reported stale. A credit
        /// marker whose date part is missing or unparsable is always reported stale. Otherwise a
        /// marker is stale at an age of two days or more. With reference date D, a marker dated D−1
        /// is one day old and kept, while one dated D−2 is removed.
        /// </summary>
        public static List<string> StaleMarkers(IEnumerable<string> markers, string utcDate)
        {
            var result = new List<string>();
            DateTime current;
            if (markers == null || !DateTime.TryParseExact(utcDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out current))
            {
                return result;
            }
            foreach (string marker in markers)
            {
                if (marker == null || !marker.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                string rest = marker.Substring(MarkerPrefix.Length);
                int separator = rest.IndexOf(':');
                DateTime day;
                if (separator <= 0
                    || !DateTime.TryParseExact(rest.Substring(0, separator), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out day)
                    || (current - day).TotalDays >= RetainedDays)
                {
                    result.Add(marker);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns how many stale entries were found. List.Remove deletes one occurrence per entry,
        /// so duplicate markers appear separately in the stale list and are each removed.
        /// </summary>
        public static int PruneStaleMarkers(User.ShopData shop, string utcDate)
        {
            if (shop == null || shop.fulfillmentGrantIds == null)
            {
                return 0;
            }
            List<string> stale = StaleMarkers(shop.fulfillmentGrantIds, utcDate);
            for (int index = 0; index < stale.Count; ++index)
            {
                shop.fulfillmentGrantIds.Remove(stale[index]);
            }
            return stale.Count;
        }
    }
}
