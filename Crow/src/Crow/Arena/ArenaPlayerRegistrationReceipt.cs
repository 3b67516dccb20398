/*
 * Validates a registration response JSON object and turns it into a receipt, throwing the same
 * ArgumentException for any deviation. Fields first requires exactly the seven listed keys, no
 * more and no fewer. Text and Integer then check each value's JSON type and range.
 */
using System;
using System.Globalization;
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
        /// Reads the registration response: schema 1, this project, a yyyy-MM-dd season, the
        /// caller's own uid, a status of 1 to 32 characters, and a season window whose end is after
        /// its start.
        /// </summary>
        public static ArenaPlayerRegistrationReceipt Parse(JObject value, string expectedUid)
        {
            // A blank expected uid is rejected before the body is inspected, so a receipt cannot
            // be matched against an empty owner.
            if (string.IsNullOrWhiteSpace(expectedUid)) throw Invalid();
            Fields(value, "schemaVersion", "projectId", "seasonId", "uid", "status", "startsAt", "endsAt");
            // Integer with bounds 1 to 1 already throws for any other schema version.
            if (Integer(value["schemaVersion"], 1, 1) != 1 ||
                Text(value["projectId"]) != ArenaEnvironment.ProjectId ||
                Text(value["uid"]) != expectedUid)
                throw Invalid();
            string seasonId = Text(value["seasonId"]);
            DateTime ignored;
            // The parsed date is discarded; only the exact yyyy-MM-dd shape under the invariant
            // culture is checked, so a single-digit month or day fails.
            if (!DateTime.TryParseExact(seasonId, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored))
                throw Invalid();
            string status = Text(value["status"]);
            if (status.Length == 0 || status.Length > 32) throw Invalid();
            // endsAt is bounded below by startsAt + 1, so an end equal to or before the start
            // throws; for example, startsAt 1000 requires endsAt of at least 1001.
            long startsAt = Integer(value["startsAt"], 0, 253402300799999L);
            return new ArenaPlayerRegistrationReceipt
            {
                SeasonId = seasonId,
                Uid = expectedUid,
                Status = status,
                StartsAt = startsAt,
                EndsAt = Integer(value["endsAt"], startsAt + 1, 253402300799999L)
            };
        }

        private static void Fields(JObject value, params string[] fields)
        {
            // Requiring Count to equal the field count, with every field present, rejects any
            // extra key. A JSON null value is a JValue rather than a C# null, so it passes this
            // check and then fails in Text or Integer.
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
            // Float tokens are accepted only when they are whole numbers, so 5.0 passes as 5 and
            // 5.5 throws. The range check runs on a double, so very large values are compared
            // after rounding to double precision.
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
