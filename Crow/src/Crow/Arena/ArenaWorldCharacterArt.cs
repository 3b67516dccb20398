/*
 * Drives a Spine skeleton that shows one arena fighter, both in the editor and at runtime. Setting
 * the viewer's own appearance, or a public appearance with its costume table, clears the other and
 * rebuilds the skin through Apply. Apply composes the skins, hides the listed slots, mirrors the
 * skeleton and starts the idle loop. For replays, PrepareForReplay disables the SkeletonAnimation
 * so Unity stops advancing it; the caller then moves time with Tick and picks motions with Play.
 * PresentBattleEnd sets the final pose, and once defeat is shown, Play ignores every request.
 */
using System;
using Crow.Arena;
using static Chart;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Crow.Arena
{
    [ExecuteAlways]
    public sealed class ArenaWorldCharacterArt : MonoBehaviour
    {
        public SkeletonAnimation animation;
        public string[] skinNames = { "default", "weapon/1100", "body/body_1000_1" };
        public string[] hiddenSlots = { "sample" };
        public string idleAnimation = "idle";
        public bool faceLeft;
        ArenaOwnAppearanceSnapshot ownAppearance;
        ArenaPublicAppearanceSnapshot publicAppearance;
        CostumeTable publicCostumeChart;
        /// <summary>
        /// Set by PresentBattleEnd(true). While it is true, Play returns early and a second defeat
        /// is skipped, until PrepareForReplay resets it.
        /// </summary>
        bool defeatPresented;

        public void SetOwnAppearance(ArenaOwnAppearanceSnapshot appearance)
        {
            ownAppearance = appearance;
            publicAppearance = null;
            publicCostumeChart = null;
            Apply();
        }

        public void SetPublicAppearance(ArenaPublicAppearanceSnapshot appearance, CostumeTable costumeChart)
        {
            ownAppearance = null;
            publicAppearance = appearance;
            publicCostumeChart = costumeChart;
            Apply();
        }

        void OnEnable()
        {
            Apply();
        }

        [ContextMenu("Apply Arena Preview Skins")]
        public void Apply()
        {
            if (animation == null || animation.skeletonDataAsset == null) return;
            animation.Initialize(false);
            if (animation.Skeleton == null) return;
            // The public composition builds on the skin composed from skinNames, so those base
            // skins still apply when only a public appearance is set.
            var skin = ArenaAppearanceComposer.Compose(animation.Skeleton.Data, ownAppearance, skinNames);
            if (publicAppearance != null)
                skin = ArenaAppearanceComposer.ComposePublic(
                    animation.Skeleton.Data, publicAppearance, publicCostumeChart, skin);
            animation.Skeleton.SetSkin(skin);
            // Resetting slots after the skin change makes their attachments come from the new skin
            // before the hidden slots are cleared.
            animation.Skeleton.SetSlotsToSetupPose();
            foreach (var slotName in hiddenSlots ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(slotName)) continue;
                var slot = animation.Skeleton.FindSlot(slotName);
                if (slot != null) slot.Attachment = null;
            }
            // A ScaleX of -1 mirrors the whole skeleton horizontally.
            animation.Skeleton.ScaleX = faceLeft ? -1f : 1f;
            Play(idleAnimation, true);
            // A zero-time update and LateUpdate pose the skeleton at once, so the new skin shows
            // without waiting for a frame.
            animation.Update(0f);
            animation.LateUpdate();
        }

        public bool PrepareForReplay()
        {
            defeatPresented = false;
            // Clearing tracks first matters because Play skips a loop whose name is already on
            // track 0, so Apply would otherwise keep the old idle running instead of restarting
            // it.
            if (animation != null && animation.AnimationState != null)
                animation.AnimationState.ClearTracks();
            if (animation != null && animation.Skeleton != null)
                animation.Skeleton.SetToSetupPose();
            Apply();
            // Returns false when there is no skeleton or animation state for the caller to drive.
            if (animation == null || animation.Skeleton == null || animation.AnimationState == null)
                return false;
            animation.clearStateOnDisable = false;
            animation.enabled = false;
            animation.timeScale = 1f;
            return true;
        }

        public void PresentBattleEnd(bool defeated)
        {
            if (animation == null || animation.Skeleton == null
                || animation.AnimationState == null || (defeated && defeatPresented))
            {
                return;
            }
            var name = defeated ? "sleep" : idleAnimation;
            if (animation.Skeleton.Data.FindAnimation(name) == null) return;
            animation.AnimationState.ClearTracks();
            // Defeat plays "sleep" once and holds it, while a win loops idle. Tick(0) then applies
            // the first frame immediately.
            animation.AnimationState.SetAnimation(0, name, !defeated).TimeScale = 1f;
            defeatPresented = defeated;
            Tick(0f);
        }

        public void Tick(float seconds)
        {
            if (animation == null || animation.Skeleton == null) return;
            // Negative deltas are clamped to zero, so time never runs backward.
            animation.Update(Mathf.Max(0f, seconds));
            animation.LateUpdate();
        }

        public void Play(string name, bool loop, float animationSpeed = 1f)
        {
            if (defeatPresented || animation == null || animation.Skeleton == null
                || string.IsNullOrEmpty(name)
                || animation.Skeleton.Data.FindAnimation(name) == null)
            {
                return;
            }
            var current = animation.AnimationState.GetCurrent(0);
            // A "move" request does not cut off a one-shot animation that is still playing.
            if (name == "move" && current != null && !current.Loop && !current.IsComplete) return;
            if (loop && current != null && current.Animation.Name == name) return;
            animation.AnimationState.SetAnimation(0, name, loop).TimeScale =
                Mathf.Max(0.01f, animationSpeed);
            // After any one-shot except "sleep", idle is queued to loop once the one-shot ends;
            // "sleep" stays as the final pose.
            if (!loop && name != "sleep"
                && animation.Skeleton.Data.FindAnimation(idleAnimation) != null)
                animation.AnimationState.AddAnimation(0, idleAnimation, true, 0f);
        }
    }
}
