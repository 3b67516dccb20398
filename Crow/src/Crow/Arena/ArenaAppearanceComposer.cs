/*
 * Builds Spine skins for arena podium characters by combining skins looked up by name in a
 * SkeletonData. Own and public appearance snapshots are first reduced to a CosmeticParts value;
 * for public snapshots, costume ids are mapped to set ids through the costume chart. For each of
 * weapon, head and body, ComposeParts picks a costume set skin, else the equipped or avatar skin,
 * else a matching authored skin, else a fixed default. ComposeAgainstSkin starts instead from a
 * given authored skin, strips every equipment attachment from it, and lays the composed parts on
 * top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Spine;

namespace Crow.Arena
{
    public static class ArenaAppearanceComposer
    {
        /// <summary>
        /// Normalized appearance shared by both snapshot kinds; the costume fields are set ids,
        /// ready to be formatted into skin names.
        /// </summary>
        private readonly struct CosmeticParts
        {
            public readonly int WeaponId;
            public readonly int AvatarId;
            public readonly int AvatarLimit;
            public readonly int CostumeWeaponSetId;
            public readonly int CostumeHeadSetId;
            public readonly int CostumeBodySetId;
            public CosmeticParts(
                int weapon,
                int avatar,
                int limit,
                int weaponSet,
                int headSet,
                int bodySet)
            {
                WeaponId = weapon;
                AvatarId = avatar;
                AvatarLimit = limit;
                CostumeWeaponSetId = weaponSet;
                CostumeHeadSetId = headSet;
                CostumeBodySetId = bodySet;
            }
        }

        /// <summary>
        /// Own snapshots already carry costume set ids, so no chart lookup is needed.
        /// </summary>
        public static Skin Compose(SkeletonData data, ArenaOwnAppearanceSnapshot appearance, Skin authoredSkin)
        {
            return ComposeAgainstSkin(data, OwnParts(appearance), authoredSkin, "arena-own-podium-appearance");
        }

        public static Skin ComposePublic(
            SkeletonData data,
            ArenaPublicAppearanceSnapshot appearance,
            Chart.CostumeTable costumeChart,
            Skin authoredSkin)
        {
            return ComposeAgainstSkin(
                data,
                PublicParts(appearance, costumeChart),
                authoredSkin,
                "arena-public-podium-appearance");
        }

        public static Skin ComposePublic(
            SkeletonData data,
            ArenaPublicAppearanceSnapshot appearance,
            Chart.CostumeTable costumeChart,
            IReadOnlyList<string> authoredSkinNames)
        {
            return ComposeParts(data, PublicParts(appearance, costumeChart), authoredSkinNames);
        }

        private static CosmeticParts? PublicParts(
            ArenaPublicAppearanceSnapshot appearance,
            Chart.CostumeTable costumeChart)
        {
            return appearance == null ? (CosmeticParts?)null :
                new CosmeticParts(
                    appearance.WeaponId,
                    appearance.AvatarId,
                    appearance.AvatarLimit,
                    ResolvePublicCostumeSetId(
                        appearance.CostumeWeaponId,
                        Chart.CostumeParts.Weapon,
                        costumeChart != null ? costumeChart.rows : null),
                    ResolvePublicCostumeSetId(
                        appearance.CostumeHeadId,
                        Chart.CostumeParts.Head,
                        costumeChart != null ? costumeChart.rows : null),
                    ResolvePublicCostumeSetId(
                        appearance.CostumeBodyId,
                        Chart.CostumeParts.Body,
                        costumeChart != null ? costumeChart.rows : null));
        }

        /// <summary>
        /// Returns the single positive set id shared by every chart row whose CostumeTable_Id
        /// equals costumeId, or 0. It returns 0 for a non-positive id, a null table, an expected
        /// part other than Weapon, Head or Body, no matching row, any matching row of another part
        /// or with a non-positive set id, or matching rows that disagree. For example, two Head
        /// rows for id 12, both with set 5, give 5 when Head is expected and 0 when Weapon is
        /// expected. A 0 makes Costume return null, so the caller falls back to the non-costume
        /// skin.
        /// </summary>
        public static int ResolvePublicCostumeSetId(
            int costumeId,
            Chart.CostumeParts expectedPart,
            IEnumerable<Chart.CostumeInfo> rows)
        {
            if (costumeId <= 0 || rows == null || expectedPart != Chart.CostumeParts.Weapon &&
                expectedPart != Chart.CostumeParts.Head && expectedPart != Chart.CostumeParts.Body) return 0;
            int setId = 0;
            foreach (var row in rows)
            {
                if (row == null || row.CostumeTable_Id != costumeId) continue;
                if (row.Costume_Type != expectedPart || row.Set_Id <= 0) return 0;
                if (setId != 0 && row.Set_Id != setId) return 0;
                setId = row.Set_Id;
            }
            return setId;
        }

        /// <summary>
        /// When appearance is missing, the authored skin is kept as it is, and the hard defaults
        /// are used only if there is no authored skin either.
        /// </summary>
        private static Skin ComposeAgainstSkin(
            SkeletonData data,
            CosmeticParts? appearance,
            Skin authoredSkin,
            string name)
        {
            if (data == null) throw new ArgumentNullException("data");
            var composed = new Skin(name);
            if (authoredSkin != null) composed.AddSkin(authoredSkin);
            if (!appearance.HasValue)
            {
                if (authoredSkin == null) AddDefaults(composed, data);
                return composed;
            }
            // Removes from the copied authored skin every slot and attachment name that any
            // equipment-named skin in data defines, so authored weapon, head or body pieces do not
            // remain beside the composed ones.
            foreach (var candidate in data.Skins)
            {
                if (candidate == null || !IsEquipment(candidate.Name)) continue;
                foreach (Skin.SkinEntry entry in candidate.Attachments)
                    composed.RemoveAttachment(entry.SlotIndex, entry.Name);
            }
            // No authored names are passed, so the authored fallback finds nothing: the weapon and
            // body chains end at their fixed defaults, and the head may stay empty.
            composed.AddSkin(ComposeParts(data, appearance, Array.Empty<string>()));
            return composed;
        }

        public static Skin Compose(
            SkeletonData data,
            ArenaOwnAppearanceSnapshot appearance,
            IReadOnlyList<string> authoredSkinNames)
        {
            return ComposeParts(data, OwnParts(appearance), authoredSkinNames);
        }

        private static Skin ComposeParts(
            SkeletonData data,
            CosmeticParts? nullableParts,
            IReadOnlyList<string> authoredSkinNames)
        {
            if (data == null) throw new ArgumentNullException("data");
            var composed = new Skin("arena-own-appearance");
            if (!nullableParts.HasValue)
            {
                bool added = false;
                // Without parts, every authored name that resolves is added; the defaults are used
                // only if none resolved.
                foreach (var name in authoredSkinNames ?? Array.Empty<string>()) added |= Add(composed, data, name);
                if (!added) AddDefaults(composed, data);
                return composed;
            }
            var parts = nullableParts.Value;
            // With parts, non-equipment authored skins are layered on top of "default", while
            // equipment ones serve only as fallbacks below.
            Add(composed, data, "default");
            foreach (var name in authoredSkinNames ?? Array.Empty<string>())
                if (!IsEquipment(name)) Add(composed, data, name);
            // Weapon order is: the costume set skin (for example "weapon_cos/w_cos_0012" for set
            // 12), then "weapon/" plus the weapon id, then any authored weapon or weapon costume
            // skin, then "weapon/1100". Each step runs only if the previous one found no skin.
            if (!Add(composed, data, Costume("weapon_cos/w_cos_", parts.CostumeWeaponSetId)) &&
                !Add(composed, data, parts.WeaponId > 0 ? "weapon/" + Number(parts.WeaponId) : null) &&
                !AddAuthored(composed, data, authoredSkinNames, "weapon/", "weapon_cos/"))
                Add(composed, data, "weapon/1100");
            if (!Add(composed, data, Costume("head_cos/head_cos_", parts.CostumeHeadSetId)))
            {
                // Head and horn are both tried. The authored fallback runs only when neither
                // exists, and there is no fixed head default.
                bool head = Add(composed, data, Avatar("head", parts));
                bool horn = Add(composed, data, Avatar("horn", parts));
                if (!head && !horn) AddAuthored(composed, data, authoredSkinNames, "head/", "horn/", "head_cos/");
            }
            // Body follows the weapon pattern and ends at "body/body_1000_1".
            if (!Add(composed, data, Costume("body_cos/body_cos_", parts.CostumeBodySetId)) &&
                !Add(composed, data, Avatar("body", parts)) &&
                !AddAuthored(composed, data, authoredSkinNames, "body/", "body_cos/"))
                Add(composed, data, "body/body_1000_1");
            return composed;
        }

        private static bool Add(Skin target, SkeletonData data, string name)
        {
            // Null, empty or unknown names return false without changing target, which is what
            // lets the fallback chains move on.
            if (string.IsNullOrEmpty(name)) return false;
            var skin = data.FindSkin(name);
            if (skin == null) return false;
            target.AddSkin(skin);
            return true;
        }

        /// <summary>
        /// Only the first matching prefix is tried for each name; the result is true if at least
        /// one name resolved to a skin.
        /// </summary>
        private static bool AddAuthored(Skin target, SkeletonData data, IReadOnlyList<string> names, params string[] prefixes)
        {
            bool added = false;
            foreach (var name in names ?? Array.Empty<string>())
                foreach (var prefix in prefixes)
                    if (name != null && name.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        added |= Add(target, data, name);
                        break;
                    }
            return added;
        }

        /// <summary>
        /// Any default skin that data lacks is skipped silently.
        /// </summary>
        private static void AddDefaults(Skin skin, SkeletonData data)
        {
            Add(skin, data, "default");
            Add(skin, data, "weapon/1100");
            Add(skin, data, "body/body_1000_1");
        }

        private static bool IsEquipment(string name)
        {
            return name != null && (name.StartsWith("weapon/", StringComparison.Ordinal) ||
                name.StartsWith("weapon_cos/", StringComparison.Ordinal) ||
                name.StartsWith("head/", StringComparison.Ordinal) ||
                name.StartsWith("head_cos/", StringComparison.Ordinal) ||
                name.StartsWith("horn/", StringComparison.Ordinal) ||
                name.StartsWith("body/", StringComparison.Ordinal) ||
                name.StartsWith("body_cos/", StringComparison.Ordinal));
        }
        private static string Costume(string prefix, int id)
        {
            // Set ids are zero-padded to four digits: 7 gives "0007", while 12345 keeps all five
            // digits.
            return id <= 0 ? null : prefix + id.ToString("0000", CultureInfo.InvariantCulture);
        }

        private static string Avatar(string part, CosmeticParts value)
        {
            // AvatarId 3 and AvatarLimit 2 give "head/head_3_2" for the head part. Either value at
            // or below 0 gives null, which skips the avatar step.
            if (value.AvatarId <= 0 || value.AvatarLimit <= 0) return null;
            return part + "/" + part + "_" + Number(value.AvatarId) + "_" + Number(value.AvatarLimit);
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static CosmeticParts? OwnParts(ArenaOwnAppearanceSnapshot value)
        {
            return value == null ? (CosmeticParts?)null : new CosmeticParts(
                value.WeaponId, value.AvatarId, value.AvatarLimit,
                value.CostumeWeaponSetId, value.CostumeHeadSetId, value.CostumeBodySetId);
        }
    }
}
