/*
 * Plays a visual effect from an explicit elapsed time instead of Unity's running clock. Sprite
 * frame tracks, particle systems and trail renderers each play inside a phase window that must end
 * within the clip duration. Validate checks that the child hierarchy holds only tracked renderers
 * and systems plus a few allowed components, and that timing values are finite and in range.
 * Sample rebuilds each track's visible state from a time and a seed, forward or backward.
 * ResetVisual hides and clears everything. Directional billboards are driven separately through
 * SampleBillboards with a camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Crow.Arena {
public sealed class ArenaVfxClip : MonoBehaviour {
    [SerializeField] float duration = 1f;
    public SpriteTrack[] sprites = Array.Empty<SpriteTrack>();
    public ParticleTrack[] particles = Array.Empty<ParticleTrack>();
    public TrailTrack[] trails = Array.Empty<TrailTrack>();

    [Serializable]
    public sealed class SpriteTrack {
        public SpriteRenderer renderer;
        public Sprite[] frames = Array.Empty<Sprite>();
        public bool[] blankFrames = Array.Empty<bool>();
        public float fps = 20;
        /// <summary>
        /// The frame clock starts at phaseStart plus delay, but the active window still ends at
        /// phaseEnd.
        /// </summary>
        public float phaseStart, phaseEnd = 1, delay;
        public bool loop;
        public Vector3 baseScale = Vector3.one;
        /// <summary>
        /// Shrinking applies only when shrinkEnd is greater than shrinkStart and shrinkStart is at
        /// least 0, so the default -1 leaves the scale unchanged.
        /// </summary>
        public float shrinkStart = -1, shrinkEnd = -1;
    }

    [Serializable]
    public sealed class ParticleTrack {
        public ParticleSystem system;
        public float phaseStart, phaseEnd = 1;
    }

    [Serializable]
    public sealed class TrailTrack {
        public TrailRenderer renderer;
        public float phaseStart, phaseEnd = 1;
        public float lifetime = .2f;
        /// <summary>
        /// Sample fills these runtime buffers of recorded trail positions and their times. They are
        /// not saved with the asset.
        /// </summary>
        [NonSerialized] internal List<Vector3> points;
        [NonSerialized] internal List<float> times;
    }

    public float Duration { get { return duration; } }
    public void SetDuration(float seconds) { duration = seconds; }
    public DirectionalEffectBillboard[] billboards = Array.Empty<DirectionalEffectBillboard>();

    /// <summary>
    /// Bounds: duration in (0, 30], at most 128 sprite tracks, 64 particle tracks and 16 trail
    /// tracks, and at least one track in total.
    /// </summary>
    public bool Validate(out string error) {
        error = null;
        if (!Finite(duration) || duration <= 0 || duration > 30 || this.sprites == null || this.particles == null || this.trails == null || billboards == null || this.sprites.Length > 128 ||
            this.particles.Length > 64 || this.trails.Length > 16 || this.sprites.Length + this.particles.Length + this.trails.Length == 0) return Fail("Invalid VFX clip bounds.", out error);
        var pivots = new HashSet<DirectionalEffectBillboard>();
        if (billboards.Length > 16) return Fail("Too many directional visual pivots.", out error);
        // Pivots must be disabled, because they are sampled by hand. Each must be a unique strict
        // descendant of this object.
        foreach (var pivot in billboards) {
            if (pivot == null || pivot.enabled || pivot.transform == transform || !pivot.transform.IsChildOf(transform) || !pivots.Add(pivot)) return Fail("Invalid manual billboard reference.", out error);
        }
        // Inactive children are included, so a disabled component of any type not listed still
        // fails.
        foreach (var component in GetComponentsInChildren<Component>(true)) {
            if (component != null && (component is Transform || component is SpriteRenderer || component is ParticleSystem || component is ParticleSystemRenderer || component is TrailRenderer || component == this ||
                (component is DirectionalEffectBillboard owned && pivots.Contains(owned)))) continue;
            return Fail("Unexpected VFX component.", out error);
        }
        foreach (var renderer in GetComponentsInChildren<Renderer>(true)) {
            if (renderer.sharedMaterials.Length == 0 || Array.Exists(renderer.sharedMaterials, material => material == null)) return Fail("Missing VFX material.", out error);
        }
        // Each sprite track needs a unique descendant renderer, 1 to 4096 frames, a nonzero fps, a
        // valid phase, a non-negative delay and finite scale and shrink values.
        var sprites = new HashSet<SpriteRenderer>();
        foreach (var track in this.sprites) {
            if (track == null || track.renderer == null || !track.renderer.transform.IsChildOf(transform) || !sprites.Add(track.renderer) || track.frames == null || track.frames.Length == 0 || track.frames.Length > 4096 ||
                !Finite(track.fps) || track.fps == 0 || !ValidPhase(track.phaseStart, track.phaseEnd) || !Finite(track.delay) || track.delay < 0 || !Finite(track.baseScale.x) || !Finite(track.baseScale.y) || !Finite(track.baseScale.z) ||
                !Finite(track.shrinkStart) || !Finite(track.shrinkEnd) || !ValidFrames(track)) return Fail("Invalid sprite timeline.", out error);
        }
        // Renderers are unique and all descendants, so equal counts mean every SpriteRenderer in
        // the hierarchy belongs to exactly one track.
        if (sprites.Count != GetComponentsInChildren<SpriteRenderer>(true).Length) return Fail("Untracked sprite.", out error);
        var particles = new HashSet<ParticleSystem>();
        foreach (var track in this.particles) {
            // Particle systems must not play on awake, collide, trigger, use sub-emitters or run a
            // stop action, because Sample controls them only by simulating and pausing.
            if (track == null || track.system == null || !track.system.transform.IsChildOf(transform) || !particles.Add(track.system) || !ValidPhase(track.phaseStart, track.phaseEnd) || track.system.main.playOnAwake ||
                track.system.collision.enabled || track.system.trigger.enabled || track.system.subEmitters.enabled || track.system.main.stopAction != ParticleSystemStopAction.None) return Fail("Invalid particle timeline.", out error);
        }
        if (particles.Count != GetComponentsInChildren<ParticleSystem>(true).Length) return Fail("Untracked particle.", out error);
        var trails = new HashSet<TrailRenderer>();
        foreach (var track in this.trails) if (track == null || track.renderer == null || !track.renderer.transform.IsChildOf(transform) || !trails.Add(track.renderer) || !Finite(track.lifetime) || track.lifetime <= 0f || track.lifetime > 5f || !ValidPhase(track.phaseStart, track.phaseEnd)) return Fail("Invalid trail timeline.", out error);
        return trails.Count == GetComponentsInChildren<TrailRenderer>(true).Length || Fail("Untracked trail.", out error);
    }

    /// <summary>
    /// The phase must be finite, start at 0 or later, and end after its start but no later than
    /// duration.
    /// </summary>
    bool ValidPhase(float start, float end) { return Finite(start) && Finite(end) && start >= 0 && end > start && end <= duration; }
    public void SampleBillboards(Camera camera) { foreach (var billboard in billboards) billboard.Sample(camera); }

    static bool ValidFrames(SpriteTrack track) {
        // blankFrames is either empty (no blanks) or holds one flag per frame. A frame is null
        // exactly when it is flagged blank, and at least one frame must be real. For example,
        // frames [A, null] with flags [false, true] pass.
        if (track.blankFrames == null || (track.blankFrames.Length != 0 && track.blankFrames.Length != track.frames.Length)) return false;
        var nonBlank = false;
        for (var i = 0; i < track.frames.Length; i++) {
            var blank = track.blankFrames.Length != 0 && track.blankFrames[i];
            if ((track.frames[i] == null) != blank) return false;
            nonBlank |= !blank;
        }
        return nonBlank;
    }
    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    static bool Fail(string value, out string error) { error = value; return false; }

    public void Sample(float elapsedSeconds, int seed) {
        if (!Finite(elapsedSeconds)) throw new ArgumentOutOfRangeException("elapsedSeconds");
        foreach (var sprite in sprites) {
            // With phaseStart 0.1, delay 0.05, fps 20 and elapsed 0.3, raw is 0.15 and index is 3.
            // Before raw reaches 0, index is clamped to 0.
            var raw = elapsedSeconds - sprite.phaseStart - sprite.delay;
            var active = raw >= 0 && elapsedSeconds < sprite.phaseEnd && elapsedSeconds < duration;
            var count = sprite.frames.Length;
            var index = Mathf.Max(0, Mathf.FloorToInt(raw * Mathf.Abs(sprite.fps)));
            sprite.renderer.enabled = active;
            if (count > 0) {
                // A looping track wraps the index, and a non-looping track holds its last frame.
                // With 2 frames and index 3, that gives frame 1 or frame 1. Negative fps plays the
                // frames in reverse.
                var frame = sprite.loop ? index % count : Mathf.Min(index, count - 1);
                if (sprite.fps < 0) frame = count - 1 - frame;
                sprite.renderer.sprite = sprite.frames[frame];
            }
            // With shrinkStart 0.5, shrinkEnd 1.0 and elapsed 0.75, the scale factor is 0.5. It
            // stays at 0 after shrinkEnd.
            var shrink = sprite.shrinkEnd > sprite.shrinkStart && sprite.shrinkStart >= 0
                ? 1 - Mathf.Clamp01((elapsedSeconds - sprite.shrinkStart) / (sprite.shrinkEnd - sprite.shrinkStart))
                : 1;
            sprite.renderer.transform.localScale = sprite.baseScale * shrink;
        }
        for (var i = 0; i < particles.Length; i++) {
            var track = particles[i];
            var raw = elapsedSeconds - track.phaseStart;
            var system = track.system;
            // Every system is stopped and cleared first, so each Sample rebuilds particles from
            // scratch for this time and does not depend on earlier calls.
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (raw < 0 || elapsedSeconds >= track.phaseEnd || elapsedSeconds >= duration) continue;
            system.useAutoRandomSeed = false;
            // The seed depends on the caller's seed and the track index, so identical inputs
            // replay identical particles. For example, seed 2 on track 0 gives 795. unchecked lets
            // the arithmetic wrap on overflow.
            system.randomSeed = unchecked((uint)(seed * 397 + i + 1));
            // Simulation restarts from zero for raw seconds with a fixed time step. Pausing
            // afterwards stops Unity from advancing the system past the sampled time.
            system.Simulate(raw, false, true, true);
            system.Pause(false);
        }
        // Trails keep their own position history. A point is added only when time moves strictly
        // forward inside the phase, and moving backward erases the history.
        foreach (var track in trails) {
            if (track.points == null) { track.points = new List<Vector3>(128); track.times = new List<float>(128); }
            var trail = track.renderer;
            trail.emitting = false;
            if (track.times.Count > 0 && elapsedSeconds < track.times[track.times.Count - 1]) { track.points.Clear(); track.times.Clear(); }
            if (elapsedSeconds >= track.phaseStart && elapsedSeconds < track.phaseEnd && elapsedSeconds < duration && (track.times.Count == 0 || elapsedSeconds > track.times[track.times.Count - 1])) {
                track.points.Add(trail.transform.position);
                track.times.Add(elapsedSeconds);
            }
            // Points older than lifetime are dropped from the front, and so are points beyond 128.
            // With lifetime 0.2 at elapsed 1.0, points recorded before 0.8 go.
            while (track.times.Count > 0 && (track.times[0] < elapsedSeconds - track.lifetime || track.times.Count > 128)) { track.points.RemoveAt(0); track.times.RemoveAt(0); }
            // Emission stays off, so the trail shows exactly the recorded points. It needs at
            // least two points to be visible.
            trail.Clear();
            trail.enabled = track.points.Count > 1 && elapsedSeconds < duration;
            if (track.points.Count > 1) for (var i = 0; i < track.points.Count; i++) trail.AddPosition(track.points[i]);
        }
    }

    /// <summary>
    /// Tolerates null tracks and null references, and clears the recorded trail history so the next
    /// Sample starts fresh.
    /// </summary>
    public void ResetVisual() {
        foreach (var billboard in billboards) if (billboard != null) billboard.ResetVisual();
        foreach (var track in sprites) if (track?.renderer != null) { track.renderer.enabled = false; track.renderer.transform.localScale = track.baseScale; }
        foreach (var track in particles) if (track?.system != null) track.system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var track in trails) if (track?.renderer != null) { track.renderer.emitting = false; track.renderer.Clear(); track.renderer.enabled = false; track.points?.Clear(); track.times?.Clear(); }
    }
}
}
