/*
 * Slides a UI element's anchored position in a straight line from where it sits when Initialize
 * runs to the given destination over the given seconds, then destroys its GameObject.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Crow.Arena {
    public sealed class ArenaDevReplayEffect : MonoBehaviour {
        Vector2 start;
        Vector2 end;
        float duration;
        float elapsed;
        public void Initialize(Vector2 destination, float seconds) {
            start = ((RectTransform)transform).anchoredPosition;
            end = destination;
            duration = seconds;
        }
        void Update() {
            // Unscaled time keeps the slide moving while Time.timeScale is zero, and Lerp clamps
            // the ratio, so the last frame lands exactly on the destination.
            elapsed += Time.unscaledDeltaTime;
            ((RectTransform)transform).anchoredPosition = Vector2.Lerp(start, end, elapsed / duration);
            if (elapsed >= duration) Destroy(gameObject);
        }
    }
}
