/*
 * Places a world-space HP/MP gauge at its target, turns the billboard to face the camera, stacks
 * the sprite sorting orders, and shrinks each bar horizontally to its ratio.
 */
using UnityEngine;

namespace Crow.Arena
{
    /// <summary>World-space actor HP and MP gauges.</summary>
    public sealed class ArenaActorGauges : MonoBehaviour
    {
        public Transform target, billboard;
        public SpriteRenderer frame, hp, mp, shadow;
        public Vector3 fullHpScale = new Vector3(.5f,.5f,1), fullMpScale = new Vector3(.5f,.5f,1);
        public void Set(float hpRatio, float mpRatio) { SetBar(hp, fullHpScale, hpRatio); SetBar(mp, fullMpScale, mpRatio); }
        /// <summary>
        /// Call with the actor's sorting order: the shadow goes one below it, then the frame, HP
        /// and MP bars at one, two and three above it.
        /// </summary>
        public void Align(Camera camera, int sortingOrder)
        {
            if (target != null) transform.position = target.position;
            if (billboard != null && camera != null) billboard.rotation = camera.transform.rotation;
            if (frame != null) frame.sortingOrder = sortingOrder + 1;
            if (hp != null) hp.sortingOrder = sortingOrder + 2;
            if (mp != null) mp.sortingOrder = sortingOrder + 3;
            if (shadow != null) shadow.sortingOrder = sortingOrder - 1;
        }
        private static void SetBar(SpriteRenderer bar, Vector3 fullScale, float ratio)
        {
            if (bar == null) return;
            // NaN or infinity counts as 0 and other values are clamped to 0–1; for example ratio
            // 0.4 with full x 0.5 gives width 0.2, while y and z stay at full.
            ratio = float.IsNaN(ratio) || float.IsInfinity(ratio) ? 0 : Mathf.Clamp01(ratio);
            bar.transform.localScale = new Vector3(fullScale.x * ratio, fullScale.y, fullScale.z);
        }
    }
}
