/*
 * Turns a guild emblem number into a bundled sprite and shows it on a UI Image, hiding the image
 * when no sprite loads.
 */
namespace Crow.Guild
{
    using UnityEngine;
    using UnityEngine.UI;

    public static class GuildEmblem
    {
        /// <summary>
        /// The number is clamped and then padded to two digits, so a clamped value of 3 gives
        /// "Guild_Emblem_03".
        /// </summary>
        public static string Path(int emblem) { return string.Format("Graphic/Guild/Emblem/Guild_Emblem_{0:00}", GuildContract.ClampEmblem(emblem)); }
        public static Sprite Load(int emblem) { return BundleManager.Load<Sprite>(Path(emblem)); }
        public static void Apply(Image image, int emblem)
        {
            if (image == null)
                return;
            var sprite = Load(emblem);
            image.sprite = sprite;
            image.preserveAspect = true;
            image.enabled = sprite != null;
        }
    }
}
