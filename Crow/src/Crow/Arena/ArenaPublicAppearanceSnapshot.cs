/*
 * Turns a JSON object describing another player's visible equipment into an immutable snapshot,
 * returning null rather than throwing on any shape, type or range problem. The object must have
 * exactly the eight listed keys, a string uid under the same character rules as the progress
 * source builder, and non-negative whole numbers for the rest. Integer accepts either a JSON
 * integer or an integral float, so 42.0 is read as 42 while 42.5 or "42" fails.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Deterministic, bounded snapshot of another player's public appearance.
    /// It carries published numeric equipment identities only.
    /// </summary>
    public sealed class ArenaPublicAppearanceSnapshot
    {
        public string Uid { get; }
        public int WeaponId { get; }
        public int AvatarId { get; }
        public int AvatarLimit { get; }
        public int CostumeWeaponId { get; }
        public int CostumeHeadId { get; }
        public int CostumeBodyId { get; }
        public long ObservedAt { get; }

        /// <summary>
        /// Private, so ParseOrNull is the only way to create an instance.
        /// </summary>
        private ArenaPublicAppearanceSnapshot(string uid, int weapon, int avatar,
                                              int limit, int weaponCostume,
                                              int headCostume, int bodyCostume,
                                              long observedAt)
        {
            Uid = uid;
            WeaponId = weapon;
            AvatarId = avatar;
            AvatarLimit = limit;
            CostumeWeaponId = weaponCostume;
            CostumeHeadId = headCostume;
            CostumeBodyId = bodyCostume;
            ObservedAt = observedAt;
        }

        public static ArenaPublicAppearanceSnapshot ParseOrNull(JToken token)
        {
            JObject value = token as JObject;
            if (value == null) return null;
            string[] fields = {
                "uid", "weaponId", "avatarId", "avatarLimit", "costumeWeaponId",
                "costumeHeadId", "costumeBodyId", "observedAt"
            };
            // Combining the count check with the presence check means exactly these keys and no
            // others: an extra key fails even when all eight are present. A numeric uid also fails
            // here.
            if (value.Count != fields.Length || fields.Any(key => value[key] == null) ||
                value["uid"].Type != JTokenType.String) return null;
            string uid = value["uid"].Value<string>();
            if (string.IsNullOrWhiteSpace(uid) || uid.Length > 128 ||
                uid.Any(c => c < ' ' || c == 127 || ".#$[]/".Contains(c))) return null;
            // The id fields are capped at int.MaxValue so the casts in the constructor call cannot
            // overflow; observedAt has its own larger bound and stays a long.
            if (!Integer(value["weaponId"], int.MaxValue, out long weaponId) ||
                !Integer(value["avatarId"], int.MaxValue, out long avatarId) ||
                !Integer(value["avatarLimit"], int.MaxValue, out long avatarLimit) ||
                !Integer(value["costumeWeaponId"], int.MaxValue,
                    out long weaponCostumeId) ||
                !Integer(value["costumeHeadId"], int.MaxValue, out long headCostumeId) ||
                !Integer(value["costumeBodyId"], int.MaxValue, out long bodyCostumeId) ||
                !Integer(value["observedAt"], 253402300799999L,
                    out long observedAt))
                return null;
            return new ArenaPublicAppearanceSnapshot(uid, (int)weaponId,
                (int)avatarId, (int)avatarLimit, (int)weaponCostumeId,
                (int)headCostumeId, (int)bodyCostumeId, observedAt);
        }

        /// <summary>
        /// Integer tokens are parsed back from their text as a long, so values outside the long
        /// range fail; float tokens must be finite, non-negative, within the maximum and have no
        /// fractional part. Any other token type fails.
        /// </summary>
        private static bool Integer(JToken token, long maximum, out long value)
        {
            value = 0;
            if (token.Type == JTokenType.Integer)
                return long.TryParse(token.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out value) && value >= 0 &&
                    value <= maximum;
            if (token.Type != JTokenType.Float) return false;
            double raw = token.Value<double>();
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0 ||
                raw > maximum || raw != Math.Truncate(raw)) return false;
            value = (long)raw;
            return true;
        }
    }
}
