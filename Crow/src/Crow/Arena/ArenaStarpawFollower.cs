/*
 * Keeps a cosmetic sprite trailing an actor during a replay. ResetTo snaps the follower to an
 * offset beside the actor. Tick eases it toward that spot by an amount driven by the replay's
 * delta time, snapping on the first call. SetReplayStarpaws decides whether the sprite is shown at
 * all. Non-finite positions or deltas are ignored, leaving the follower where it was.
 */
namespace Crow.Arena
{
    using UnityEngine;

    // Replay-local cosmetic shell around an authored starpaw sprite.
    public sealed class ArenaStarpawFollower : MonoBehaviour
    {
        public SpriteRenderer visual;
        /// <summary>
        /// The offset used when the actor faces left. The right offset mirrors it on x.
        /// </summary>
        public Vector3 leftOffset = new Vector3(0.8f, 0.6f, 0f);
        public Vector3 rightOffset = new Vector3(-0.8f, 0.6f, 0f);
        public float followSpeed = 1.5f;
        /// <summary>
        /// Captured the first time SetReplayStarpaws runs, so hiding the sprite by setting it to
        /// null does not lose the original.
        /// </summary>
        private Sprite authoredSprite;
        private bool authoredSpriteCaptured;

        public bool HasPosition { get; private set; }
        public Vector3 Position { get { return transform.position; } }

        // Shows the authored sprite only when the roster holds a valid
        // starpaw id; otherwise the visual is hidden.
        public void SetReplayStarpaws(int[] starpawIds)
        {
            if (visual == null)
            {
                return;
            }
            if (!authoredSpriteCaptured)
            {
                authoredSprite = visual.sprite;
                authoredSpriteCaptured = true;
            }
            bool valid = false;
            // At most 13 ids are accepted. An id counts when it is a multiple of 100 from 30100 to
            // 31300 inclusive, and one such id is enough.
            if (starpawIds != null && starpawIds.Length <= 13)
            {
                foreach (int id in starpawIds) { if (id >= 30100 && id <= 31300 && id % 100 == 0) { valid = true; break; } }
            }
            visual.sprite = valid ? authoredSprite : null;
            // The renderer stays off if no sprite was authored, even for a valid roster.
            visual.enabled = valid && authoredSprite != null;
        }

        public void ResetTo(Vector3 actorWorldPosition, bool facingLeft)
        {
            if (!Finite(actorWorldPosition))
            {
                return;
            }
            // The sprite is flipped to match the actor's facing.
            transform.position = actorWorldPosition + (facingLeft ? leftOffset : rightOffset);
            HasPosition = true;
            if (visual != null)
            {
                visual.flipX = facingLeft;
            }
        }

        public void Tick(float replayDeltaSeconds, Vector3 actorWorldPosition, bool facingLeft)
        {
            if (!Finite(actorWorldPosition) || float.IsNaN(replayDeltaSeconds) || float.IsInfinity(replayDeltaSeconds) || replayDeltaSeconds < 0)
            {
                return;
            }
            // The first valid tick snaps into place instead of easing in from wherever the
            // transform started.
            if (!HasPosition)
            {
                ResetTo(actorWorldPosition, facingLeft);
                return;
            }

            Vector3 target = actorWorldPosition + (facingLeft ? leftOffset : rightOffset);
            Vector3 oldPosition = transform.position;
            // A NaN or infinite speed falls back to 1.5. A negative speed becomes 0, which keeps
            // the follower still.
            float speed = float.IsNaN(followSpeed) || float.IsInfinity(followSpeed) ? 1.5f : Mathf.Max(0, followSpeed);
            // The fraction 1 − e^(−speed·dt) makes the easing independent of frame rate. With
            // speed 1.5 and dt 0.5, the follower covers about 53% of the remaining distance.
            transform.position = Vector3.LerpUnclamped(oldPosition, target, 1f - Mathf.Exp(-speed * replayDeltaSeconds));
            float deltaX = transform.position.x - oldPosition.x;
            if (visual != null)
            {
                // While moving more than 0.001 units on x, the sprite faces its direction of
                // travel. When nearly still, it takes the actor's facing.
                visual.flipX = Mathf.Abs(deltaX) > 0.001f ? deltaX < 0f : facingLeft;
            }
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
