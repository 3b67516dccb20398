/*
 * Dresses a Spine SkeletonGraphic portrait of an arena character, in the editor as well as at
 * runtime. The skin is composed either from the player's own appearance or from another player's
 * public appearance plus a costume chart, and skinNames is passed to the composer in both cases.
 * Each setter clears the other source before reapplying. After the skin is set, the listed hidden
 * slots lose their attachments.
 */
using UnityEngine;
using Spine;
using Spine.Unity;

namespace Crow.Arena
{
    [ExecuteAlways]
    public sealed class ArenaCharacterArt : MonoBehaviour
    {
        public SkeletonGraphic graphic;
        public string[] skinNames = { "default", "weapon/1100", "body/body_1000_1" };
        public string[] hiddenSlots = { "sample" };
        private ArenaOwnAppearanceSnapshot ownAppearance;
        private ArenaPublicAppearanceSnapshot publicAppearance;
        private Chart.CostumeTable publicCostumeChart;

        public void SetOwnAppearance(ArenaOwnAppearanceSnapshot appearance)
        {
            ownAppearance = appearance; publicAppearance = null; publicCostumeChart = null; Apply();
        }

        public void SetPublicAppearance(ArenaPublicAppearanceSnapshot appearance, Chart.CostumeTable costumeChart)
        {
            ownAppearance = null; publicAppearance = appearance; publicCostumeChart = costumeChart; Apply();
        }

        void OnEnable() { Apply(); }

        [ContextMenu("Apply Preview Skins")]
        public void Apply()
        {
            // Nothing happens without a graphic and skeleton data.
            if (graphic == null || graphic.skeletonDataAsset == null) return;
            graphic.Initialize(false);
            if (graphic.Skeleton == null) return;
            Skin composed = publicAppearance != null
                ? ArenaAppearanceComposer.ComposePublic(graphic.Skeleton.Data, publicAppearance, publicCostumeChart, skinNames)
                : ArenaAppearanceComposer.Compose(graphic.Skeleton.Data, ownAppearance, skinNames);
            graphic.Skeleton.SetSkin(composed);
            // Slots are reset to the setup pose before hidden slots are cleared, because the reset
            // would otherwise restore their attachments.
            graphic.Skeleton.SetSlotsToSetupPose();
            if (hiddenSlots == null) return;
            foreach (string slotName in hiddenSlots)
            {
                if (string.IsNullOrEmpty(slotName)) continue;
                Slot slot = graphic.Skeleton.FindSlot(slotName);
                if (slot != null) slot.Attachment = null;
            }
        }
    }
}
