/*
 * Fetches arena UI text from TextManager under an "Arena/" key prefix and formats it, with fixed
 * keys for difficulty labels and numbered shop products.
 */
using System.Globalization;

namespace Crow.Arena
{
    public static class ArenaText
    {
        /// <summary>
        /// Formatting happens only when arguments are passed, so braces in argument-free text stay
        /// literal. Invariant culture makes numbers render the same in every locale.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            var format = TextManager.Get("Arena/" + key);
            return args != null && args.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, format, args)
                : format;
        }

        /// <summary>
        /// Indexes 0 to 2 map to labels. Any other value returns a dash without a text lookup.
        /// </summary>
        public static string Difficulty(int index)
        {
            switch (index)
            {
                case 0: return Get("Candidates/Easy");
                case 1: return Get("Candidates/Equal");
                case 2: return Get("Candidates/Challenge");
                default: return "—";
            }
        }

        public static string ProductName(int index)
        {
            return Get("Shop/Product" + index.ToString());
        }
    }
}
