using System;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>Canonical, strictly validated registration success body.</summary>
    public sealed class ArenaPlayerRegistrationReceipt
    {
        public string SeasonId { get; private set; }
        public string Uid { get; private set; }
        public string Status { get; private set; }
        public long StartsAt { get; private set; }
        public long EndsAt { get; private set; }

        /// <summary>
        /// The key count must equal the field list exactly. Extra or missing keys are rejected.
        /// </summary>
        private static void Fields(JObject value, params string[] fields)
        {
            if (value == null || value.Count != fields.Length ||
                Array.Exists(fields, key => value[key] == null))
                throw Invalid();
        }
        private static string Text(JToken value)
        {
            if (value == null || value.Type != JTokenType.String) throw Invalid();
            return value.Value<string>();
        }
        private static long Integer(JToken value, long min, long max)
        {
            // JSON floats are accepted only when whole: 5.0 becomes 5, while 5.5 throws. Both
            // bounds are inclusive.
            if (value == null || (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)) throw Invalid();
            double number = value.Value<double>();
            if (double.IsNaN(number) || double.IsInfinity(number) || number < min || number > max ||
                Math.Truncate(number) != number) throw Invalid();
            return (long)number;
        }
        private static ArgumentException Invalid()
        {
            return new ArgumentException("Invalid Dev Arena registration response.");
        }
    }
}
