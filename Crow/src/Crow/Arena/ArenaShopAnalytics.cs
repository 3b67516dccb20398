/*
 * Builds the flat key/value field lists sent to the optional analytics sink for two events. Commit
 * describes a purchase that was applied, and Attempt describes one that Evaluate rejected. Every
 * value goes through Field, which turns null into an empty string and keeps at most the first 100
 * characters. Numbers are formatted with the invariant culture, so the output does not depend on
 * the device locale.
 */
namespace Crow.Arena
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    // Account-local event catalog for the Arena shop. Field values are capped
    // at 100 characters.
    public static class ArenaShopAnalytics
    {
        public const string CommitEvent = "arena_shop_commit";
        public const string AttemptEvent = "arena_shop_attempt";

        /// <summary>
        /// The sku_id here is recovered from the outcome's marker rather than passed in. The spend,
        /// grant and purchased_today values come from the accepted outcome, and enum values are
        /// logged by their names.
        /// </summary>
        public static List<KeyValuePair<string, string>> Commit(ArenaShopOutcome outcome, string commandId, int quantity, long balanceBefore, long balanceAfter, int dailyLimit)
        {
            return new List<KeyValuePair<string, string>>
            {
                Field("command_id", commandId),
                Field("sku_id", SkuOf(outcome)),
                Field("quantity", quantity.ToString(CultureInfo.InvariantCulture)),
                Field("spend", outcome.Spend.ToString(CultureInfo.InvariantCulture)),
                Field("grant_type", outcome.GrantType.ToString()),
                Field("grant_amount", outcome.GrantAmount.ToString(CultureInfo.InvariantCulture)),
                Field("balance_before", balanceBefore.ToString(CultureInfo.InvariantCulture)),
                Field("balance_after", balanceAfter.ToString(CultureInfo.InvariantCulture)),
                Field("purchased_today", outcome.PurchasedToday.ToString(CultureInfo.InvariantCulture)),
                Field("daily_limit", dailyLimit.ToString(CultureInfo.InvariantCulture)),
                Field("utc_date", outcome.UtcDate),
                Field("result", outcome.Result.ToString()),
            };
        }

        /// <summary>
        /// Used for rejected purchases, which carry zero spend and grant. The caller therefore
        /// passes the requested sku and balance directly.
        /// </summary>
        public static List<KeyValuePair<string, string>> Attempt(ArenaShopOutcome outcome, string commandId, string skuId, int quantity, long balance)
        {
            return new List<KeyValuePair<string, string>>
            {
                Field("command_id", commandId),
                Field("sku_id", skuId),
                Field("quantity", quantity.ToString(CultureInfo.InvariantCulture)),
                Field("balance", balance.ToString(CultureInfo.InvariantCulture)),
                Field("utc_date", outcome.UtcDate),
                Field("result", outcome.Result.ToString()),
            };
        }

        /// <summary>
        /// Parses a shop marker of the form `arena2:&lt;date&gt;:&lt;sku&gt;:&lt;command&gt;` and
        /// returns the text between the first and second colon after the prefix. For example, rest
        /// "d:gem:c1" yields "gem". A null marker, another prefix, or fewer than two colons all
        /// give an empty string.
        /// </summary>
        private static string SkuOf(ArenaShopOutcome outcome)
        {
            string marker = outcome.Marker ?? string.Empty;
            if (!marker.StartsWith(ArenaShopLocal.MarkerPrefix, StringComparison.Ordinal))
            {
                return string.Empty;
            }
            string rest = marker.Substring(ArenaShopLocal.MarkerPrefix.Length);
            int separator = rest.IndexOf(':');
            if (separator < 0)
            {
                return string.Empty;
            }
            int second = rest.IndexOf(':', separator + 1);
            return second >= 0 ? rest.Substring(separator + 1, second - separator - 1) : string.Empty;
        }

        private static KeyValuePair<string, string> Field(string key, string value)
        {
            value = value ?? string.Empty;
            return new KeyValuePair<string, string>(key, value.Length <= 100 ? value : value.Substring(0, 100));
        }
    }
}
