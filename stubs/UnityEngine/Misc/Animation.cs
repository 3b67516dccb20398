// Stand-in for UnityEngine.Animation, AnimationClip and AnimationEvent (Unity engine), written from the game's calls.
// Nothing is animated: a clip plays for its length on the game clock.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationEvent { }

    public class AnimationClip : Object
    {
        // The clip's end on its timeline, as the asset holds it (its curves are art, blank here).
        [SerializeField] private float stopTime;
        public float length { get => stopTime; internal set => stopTime = value; }
        public bool isLooping { get; internal set; }
        public AnimationEvent[] events { get; internal set; } = new AnimationEvent[0];

        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Animation : Behaviour
    {
        private readonly List<AnimationClip> clips = new List<AnimationClip>();
        // A prefab's Animation holds its clip: a blank one here, as missing art is blank.
        private AnimationClip defaultClip = new AnimationClip();
        private AnimationClip playing;
        private float startTime;

        public bool playAutomatically { get; set; } = true;

        public AnimationClip clip
        {
            get => defaultClip;
            set
            {
                defaultClip = value;
                if (value != null && !clips.Contains(value)) clips.Add(value);
            }
        }

        public bool isPlaying => playing != null && (playing.isLooping || Time.time - startTime < playing.length);

        // The prefab's clips are art, which is not here: a clip the code names is a blank one of that name, kept afterwards.
        public AnimationClip GetClip(string name)
        {
            AnimationClip found = clips.Find(c => c != null && c.name == name);
            if (found == null)
            {
                found = new AnimationClip { name = name };
                clips.Add(found);
            }
            return found;
        }

        public bool Play() => Start(defaultClip);
        public bool Play(string animation) => Start(GetClip(animation));

        public void Stop() => playing = null;

        // Applies the first frame of the default clip; no pose is kept here.
        public void Sample() { }

        private bool Start(AnimationClip c)
        {
            if (c == null) return false;
            playing = c;
            startTime = Time.time;
            return true;
        }
    }
}
