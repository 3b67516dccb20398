/*
 * Shows a gift badge in a corner of a shop row for products that GuildManager marks as gifts. The
 * badge Image is created on first need and handed back through the ref parameter, so the caller
 * keeps one instance per row, and later calls only toggle it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Guild
{
    public static class GuildGiftBadge
    {
        public const string SpritePath = "Graphic/Guild/Icon/Guild_Gift";
        const float Inset = 8f;

        public static void Apply(RectTransform row, ref Image badge, int shopTableId, bool rightCorner, float size)
        {
            // Rows that are not gifts, or a missing GuildManager, hide any badge that already
            // exists.
            if (row == null || !Singleton<GuildManager>.HasInstance || !Singleton<GuildManager>.Instance.IsGiftProduct(shopTableId))
            {
                if (badge != null) badge.gameObject.SetActive(false);
                return;
            }
            if (badge == null)
            {
                var sprite = BundleManager.Load<Sprite>(SpritePath);
                // A missing sprite leaves badge null, so creation is tried again on the next call.
                if (sprite == null) return;
                badge = Create(row, sprite, rightCorner, size);
            }
            badge.gameObject.SetActive(true);
            // Moved to the end of its siblings so it draws above the row's other children.
            badge.transform.SetAsLastSibling();
        }

        static Image Create(RectTransform row, Sprite sprite, bool rightCorner, float size)
        {
            var go = new GameObject("guild_gift_badge", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(row, false);
            // Pivot and anchors share the chosen top corner, and the inset then moves the badge
            // inward from both edges.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(rightCorner ? 1f : 0f, 1f);
            rect.anchoredPosition = new Vector2(rightCorner ? -Inset : Inset, -Inset);
            rect.sizeDelta = new Vector2(size, size);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The badge is not a raycast target, so clicks pass through to the row beneath it.
            image.raycastTarget = false;
            return image;
        }
    }
}
