/*
 * Shows pooled floating damage numbers on a UI canvas by projecting world hit positions into
 * canvas space and driving each label with one animation clip, sampled against a millisecond clock
 * the caller supplies. Prepare validates the setup and clones the inactive template into a fixed
 * pool. Present formats a digit string and takes a free slot, or steals the oldest one when all
 * are busy. Advance moves the clock forward, resamples live slots and hides those whose clip time
 * has run out. Clear resets the clock and the sequence filter but keeps the pool, and Dispose also
 * destroys the clones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Arena
{
    /// <summary>Animation-driven numeric pool; it never changes damage and owns no hp logic.</summary>
    public sealed class ArenaFloatingDamageView : MonoBehaviour
    {
        /// <summary>
        /// Look for one tier. Prepare requires exactly five of these, each with a finite scale
        /// above zero and at most 10, and Present picks one by critical tier.
        /// </summary>
        [Serializable]
        public struct Style
        {
            public Color color;
            public Sprite icon;
            public float scale;
        }

        /// <summary>
        /// One pooled label. bornAt and sequence decide which slot is stolen when the pool is full,
        /// and anchor is reapplied after every animation sample.
        /// </summary>
        private sealed class Slot
        {
            public RectTransform root;
            public Text text;
            public Image icon;
            public bool active;
            /// <summary>
            /// Clip start time in the same milliseconds that Present and Advance use; elapsed clip
            /// time is derived from it.
            /// </summary>
            public int bornAt;
            public int sequence;
            public Vector2 anchor;
        }

        public RectTransform template;
        public AnimationClip animationClip;
        public Camera worldCamera;
        public RectTransform canvasRect;
        /// <summary>
        /// Index 0 is also the fallback for blocked hits and for tiers out of range.
        /// </summary>
        public Style[] styles = new Style[5];
        public int poolSize = 32;
        public Vector3 worldOffset = new Vector3(0f, 2f, 0f);
        public Vector2 screenOffset = Vector2.zero;
        /// <summary>
        /// Largest horizontal and vertical offset in canvas units; Jitter scales each axis by a
        /// value between -1 and 1.
        /// </summary>
        public Vector2 jitterRange = new Vector2(40f, 20f);

        private readonly List<Slot> slots = new List<Slot>();
        private Camera uiCamera;
        /// <summary>
        /// Clock from the last Advance; it never decreases until Clear sets it back to 0.
        /// </summary>
        private int currentTime;
        /// <summary>
        /// Highest sequence Present has accepted; a later call with an equal or lower number is
        /// ignored.
        /// </summary>
        private int lastSequence = -1;

        public int Capacity { get { return slots.Count; } }
        /// <summary>
        /// Counts slots marked active; stealing a busy slot leaves this unchanged.
        /// </summary>
        public int ActiveCount { get; private set; }

        public void Prepare()
        {
            // Runs only once, because a built pool makes later calls return early, which lets
            // Present call it every time.
            if (slots.Count > 0) return;
            // The template must be inactive so that each clone stays hidden until Present shows
            // it.
            if (template == null || animationClip == null || worldCamera == null || canvasRect == null || template.gameObject.activeSelf
                || poolSize < 1 || poolSize > 64 || styles == null || styles.Length != 5
                || animationClip.length <= 0f || animationClip.length > 5f || animationClip.events.Length != 0)
                throw new InvalidOperationException("Arena damage visuals require a bounded, inactive visual template and event-free clip.");
            foreach (var style in styles)
                if (float.IsNaN(style.scale) || float.IsInfinity(style.scale) || style.scale <= 0f || style.scale > 10f)
                    throw new InvalidOperationException("Invalid Arena damage style scale.");
            // The type checks are exact, so a subclass of an allowed component is rejected like
            // any other script.
            foreach (var component in template.GetComponentsInChildren<Component>(true))
            {
                if (component == null) throw new InvalidOperationException("Missing component in Arena damage template.");
                var type = component.GetType();
                if (type != typeof(Transform) && type != typeof(RectTransform) && type != typeof(CanvasRenderer)
                    && type != typeof(Text) && type != typeof(Image) && type != typeof(Outline) && type != typeof(Shadow))
                    throw new InvalidOperationException("Arena damage template must contain visual UI components only.");
            }
            var canvas = canvasRect.GetComponentInParent<Canvas>();
            if (canvas == null) throw new InvalidOperationException("Arena damage canvas is missing.");
            // Overlay canvases convert screen points without a camera, so null is passed to the
            // conversion; other render modes need the canvas camera.
            uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && uiCamera == null)
                throw new InvalidOperationException("Arena damage UI camera is missing.");
            try
            {
                for (var index = 0; index < poolSize; index += 1)
                {
                    var root = Instantiate(template, canvasRect, false);
                    var slot = new Slot { root = root };
                    slots.Add(slot);
                    root.name = "Arena Damage " + index;
                    // Anchoring at the canvas pivot makes anchoredPosition match the
                    // pivot-relative local point that ScreenPointToLocalPointInRectangle returns.
                    root.anchorMin = root.anchorMax = canvasRect.pivot;
                    root.pivot = new Vector2(0.5f, 0.5f);
                    slot.text = root.Find("num/Text")?.GetComponent<Text>();
                    slot.icon = root.Find("num/Image")?.GetComponent<Image>();
                    if (slot.text == null || slot.icon == null)
                        throw new InvalidOperationException("Arena damage text/icon paths are missing.");
                    foreach (var graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                    // Rich text is off so the formatted number is drawn literally.
                    slot.text.supportRichText = false;
                    slot.text.horizontalOverflow = HorizontalWrapMode.Overflow;
                    slot.text.verticalOverflow = VerticalWrapMode.Overflow;
                }
            }
            catch
            {
                // Do not retain a half-created view.
                Dispose();
                // Dispose destroys the clones already made and empties the list, so a later
                // Prepare starts over instead of stopping early on a partial pool.
                throw;
            }
        }

        public void Present(string value, int criticalTier, Vector3 worldPosition, int sequence, int timeMs)
        {
            // Formatting runs before any state changes, so a malformed value throws without
            // touching the pool.
            var display = FormatValue(value);
            if (sequence < 0 || timeMs < 0) throw new ArgumentOutOfRangeException("sequence");
            Prepare();
            // Repeated and out-of-order events are dropped. The sequence is recorded even when the
            // checks below skip the hit for age or position.
            if (sequence <= lastSequence) return;
            lastSequence = sequence;
            // Skips an event whose whole clip would already be over. For example, with a 1 s clip,
            // currentTime 5000 and timeMs 3900, 1.1 s have passed, so nothing is shown.
            if (timeMs <= currentTime && (currentTime - (long)timeMs) / 1000f >= animationClip.length) return;
            if (!Finite(worldPosition)) return;
            var screen = worldCamera.WorldToScreenPoint(worldPosition + worldOffset);
            // Points behind the camera (z at or below zero) and points the conversion rejects are
            // not shown.
            if (!Finite(screen) || screen.z <= 0f ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, uiCamera, out var anchor))
                return;
            Slot selected = null;
            foreach (var candidate in slots) if (!candidate.active) { selected = candidate; break; }
            // When every slot is busy, the slot born earliest is reused, with ties going to the
            // lower sequence; ActiveCount stays the same because a live slot is replaced.
            if (selected == null)
            {
                selected = slots[0];
                foreach (var candidate in slots)
                    if (candidate.bornAt < selected.bornAt || candidate.bornAt == selected.bornAt && candidate.sequence < selected.sequence)
                        selected = candidate;
            }
            else ActiveCount += 1;
            // Blocked hits and out-of-range tiers use the base style.
            var tier = value == "0" || criticalTier < 0 || criticalTier >= styles.Length ? 0 : criticalTier;
            var style = styles[tier];
            selected.active = true; selected.bornAt = timeMs; selected.sequence = sequence;
            selected.anchor = anchor + screenOffset + new Vector2(Jitter(sequence, 0) * jitterRange.x, Jitter(sequence, 1) * jitterRange.y);
            selected.root.anchoredPosition = selected.anchor;
            selected.root.localRotation = Quaternion.identity;
            selected.root.localScale = new Vector3(style.scale, style.scale, 1f);
            selected.text.text = display;
            selected.text.color = style.color;
            selected.icon.sprite = style.icon;
            selected.icon.color = Color.white;
            // Blocked hits show text only; the icon is also hidden when the style has no sprite.
            selected.icon.gameObject.SetActive(value != "0" && style.icon != null);
            selected.root.gameObject.SetActive(true);
            selected.root.SetAsLastSibling();
            // A late event starts partway into the clip: with currentTime 2000 and timeMs 1500 it
            // is sampled at 0.5 s, while a timeMs ahead of the clock samples at 0.
            Sample(selected, Mathf.Max(currentTime, timeMs));
        }

        public void Advance(int timeMs)
        {
            // The clock must not go backwards; Clear is the only way to restart it.
            if (timeMs < currentTime) throw new ArgumentOutOfRangeException("timeMs", "Arena damage clock cannot rewind before Clear.");
            currentTime = timeMs;
            foreach (var slot in slots)
            {
                if (!slot.active) continue;
                // The long cast keeps the subtraction from overflowing int. A slot expires once
                // its elapsed seconds reach the clip length.
                if ((timeMs - (long)slot.bornAt) / 1000f >= animationClip.length)
                {
                    slot.active = false;
                    slot.root.gameObject.SetActive(false);
                    ActiveCount -= 1;
                }
                else Sample(slot, timeMs);
            }
        }

        private void Sample(Slot slot, int timeMs)
        {
            // Elapsed time is clamped to the clip, so times before the start or after the end
            // sample the first or last frame.
            animationClip.SampleAnimation(slot.root.gameObject, Mathf.Clamp((timeMs - (long)slot.bornAt) / 1000f, 0f, animationClip.length));
            // Sampling may overwrite transform state. The owner-assigned anchor remains authoritative.
            slot.root.anchoredPosition = slot.anchor;
        }

        /// <summary>
        /// Hides every label and resets the clock and the sequence filter, but keeps the pool for
        /// reuse.
        /// </summary>
        public void Clear()
        {
            foreach (var slot in slots)
            {
                slot.active = false;
                if (slot.root != null) slot.root.gameObject.SetActive(false);
            }
            ActiveCount = 0; currentTime = 0; lastSequence = -1;
        }

        /// <summary>
        /// In play mode Destroy removes the clones at the end of the frame; outside play mode
        /// DestroyImmediate is used instead.
        /// </summary>
        public void Dispose()
        {
            Clear();
            foreach (var slot in slots)
                if (slot.root != null)
                {
                    if (Application.isPlaying) Destroy(slot.root.gameObject);
                    else DestroyImmediate(slot.root.gameObject);
                }
            // Emptying the list lets a later Prepare build a fresh pool.
            slots.Clear(); uiCamera = null;
        }

        private void OnDestroy() { Dispose(); }

        /// <summary>
        /// Turns a canonical non-negative decimal digit string into display text. "0" becomes
        /// BLOCK, and up to six digits get comma grouping, so "123456" gives "123,456". Longer
        /// values keep four significant digits, rounded up when the fifth digit is 5 or more, plus
        /// a letter suffix for each thousand group. For "1234567": groups 2, remainder 1, mantissa
        /// 1234 rounded to 1235 by the '5' at index 4, suffix A, giving "1.235A".
        /// </summary>
        public static string FormatValue(string value)
        {
            // Empty values, values over 512 characters and values with leading zeros are rejected,
            // so each accepted number has exactly one spelling.
            if (string.IsNullOrEmpty(value) || value.Length > 512 || (value.Length > 1 && value[0] == '0'))
                throw new ArgumentException("Invalid Arena damage number.", "value");
            foreach (var c in value) if (c < '0' || c > '9') throw new ArgumentException("Invalid Arena damage number.", "value");
            if (value == "0") return "BLOCK";
            // Six digits always fit in int.
            if (value.Length <= 6)
                return int.Parse(value, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.InvariantCulture);
            var groups = (value.Length - 1) / 3;
            var remainder = value.Length - groups * 3;
            var mantissa = int.Parse(value.Substring(0, remainder + 3), CultureInfo.InvariantCulture);
            if (value.Length > remainder + 3 && value[remainder + 3] >= '5') mantissa += 1;
            // Suffix index 1 is A, 2 is B ... 27 is AA.
            var suffix = "";
            // Builds a bijective base-26 suffix from groups minus one, adding letters to the front
            // from the least significant letter upward.
            for (var group = groups - 1; group > 0; group = (group - 1) / 26)
                suffix = (char)('A' + ((group - 1) % 26)) + suffix;
            return ((decimal)mantissa / 1000m).ToString("0.000", CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>
        /// Deterministic offset in [-1, 1] derived from the sequence and axis, so an event always
        /// lands in the same place; axis 0 and axis 1 hash differently for x and y.
        /// </summary>
        private static float Jitter(int sequence, uint axis)
        {
            unchecked
            {
                var hash = (int)((uint)sequence * 747796405u + axis * 2891336453u + 277803737u);
                return (((uint)(hash ^ (int)((uint)hash >> 16)) * 2246822519u) & 0xffffu) / 32767.5f - 1f;
            }
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
