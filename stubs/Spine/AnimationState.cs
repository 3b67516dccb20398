// Stand-in for spine-csharp AnimationState and TrackEntry (Spine), written from the game's calls.
using System;
using System.Collections.Generic;

namespace Spine
{
    /// <summary>One animation playing (or queued) on a track.</summary>
    public class TrackEntry
    {
        internal TrackEntry next;
        internal bool completedOnce;

        internal TrackEntry(Animation animation, bool loop)
        {
            Animation = animation;
            Loop = loop;
        }

        public Animation Animation { get; }
        public bool Loop { get; set; }
        public float TimeScale { get; set; } = 1f;
        public float TrackTime { get; set; }

        /// <summary>While current: time still to wait before TrackTime advances. While queued: the previous entry's TrackTime at which this one starts.</summary>
        internal float Delay { get; set; }

        public bool IsComplete => TrackTime >= Animation.Duration;

        /// <summary>The track time at which the animation (or, when looping, the current loop) ends.</summary>
        public float TrackComplete
        {
            get
            {
                float duration = Animation.Duration;
                if (duration != 0)
                {
                    if (Loop) return duration * (1 + (int)(TrackTime / duration));
                    if (TrackTime < duration) return duration;
                }
                return TrackTime;
            }
        }

        public override string ToString() => Animation == null ? "<none>" : Animation.Name;
    }

    /// <summary>
    /// Plays animations on tracks. Nothing is drawn: Update advances the track times, starts queued
    /// entries and raises Start, End and Complete (at the end of a non-looping animation, and at each
    /// loop end of a looping one).
    /// </summary>
    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);
        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        public event TrackEntryDelegate Start;
        public event TrackEntryDelegate End;
        public event TrackEntryDelegate Complete;
        public event TrackEntryEventDelegate Event;

        readonly SkeletonData data;
        readonly List<TrackEntry> tracks = new List<TrackEntry>();

        public AnimationState(SkeletonData data)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public float TimeScale { get; set; } = 1f;

        public TrackEntry GetCurrent(int trackIndex) => trackIndex < tracks.Count ? tracks[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop) =>
            SetAnimation(trackIndex, Find(animationName), loop);

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            EndTrack(trackIndex);
            var entry = new TrackEntry(animation, loop);
            while (tracks.Count <= trackIndex) tracks.Add(null);
            tracks[trackIndex] = entry;
            Start?.Invoke(entry);
            return entry;
        }

        /// <summary>
        /// Queues an animation after the last one on the track. A delay &lt;= 0 counts from the end of
        /// the previous entry, a delay &gt; 0 from its start. On an empty track it plays at once.
        /// </summary>
        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            Animation animation = Find(animationName);
            TrackEntry last = GetCurrent(trackIndex);
            if (last == null)
            {
                TrackEntry first = SetAnimation(trackIndex, animation, loop);
                first.Delay = Math.Max(0f, delay);
                return first;
            }
            while (last.next != null) last = last.next;
            var entry = new TrackEntry(animation, loop);
            if (delay <= 0) delay += last.TrackComplete;
            entry.Delay = delay;
            last.next = entry;
            return entry;
        }

        public void ClearTracks()
        {
            for (int i = 0; i < tracks.Count; i++) EndTrack(i);
            tracks.Clear();
        }

        public void Update(float delta)
        {
            delta *= TimeScale;
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackEntry entry = tracks[i];
                if (entry == null) continue;
                float step = delta * entry.TimeScale;
                if (entry.Delay > 0f)
                {
                    entry.Delay -= step;
                    if (entry.Delay > 0f) continue;
                    step = -entry.Delay;
                    entry.Delay = 0f;
                }
                float before = entry.TrackTime;
                entry.TrackTime += step;
                float duration = entry.Animation.Duration;
                bool complete = entry.Loop
                    ? duration > 0f && (int)(entry.TrackTime / duration) > (int)(before / duration)
                    : !entry.completedOnce && entry.TrackTime >= duration;
                if (complete)
                {
                    entry.completedOnce = true;
                    Complete?.Invoke(entry);
                }
                if (i >= tracks.Count || tracks[i] != entry) continue;
                TrackEntry next = entry.next;
                if (next != null && entry.TrackTime >= next.Delay)
                {
                    next.TrackTime = (entry.TrackTime - next.Delay) / Math.Max(entry.TimeScale, 1e-6f) * next.TimeScale;
                    next.Delay = 0f;
                    entry.next = null;
                    End?.Invoke(entry);
                    if (i >= tracks.Count || tracks[i] != entry) continue;
                    tracks[i] = next;
                    Start?.Invoke(next);
                }
            }
        }

        /// <summary>Poses the skeleton; nothing is drawn here, so it only reports whether any track plays.</summary>
        public bool Apply(Skeleton skeleton)
        {
            if (skeleton == null) throw new ArgumentNullException(nameof(skeleton));
            foreach (TrackEntry entry in tracks)
                if (entry != null) return true;
            return false;
        }

        Animation Find(string animationName) =>
            data.FindAnimation(animationName) ?? throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));

        void EndTrack(int trackIndex)
        {
            TrackEntry current = GetCurrent(trackIndex);
            if (current == null) return;
            tracks[trackIndex] = null;
            current.next = null;
            End?.Invoke(current);
        }
    }
}
