// Stand-in for UnityEngine.AudioSource, AudioClip and AudioListener (Unity engine), written from the game's calls.
// No sound is made: the source holds its state.
namespace UnityEngine
{
    public class AudioClip : Object { }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        private bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool isPlaying => playing && clip != null;

        public void Play() => playing = true;
        public void Stop() => playing = false;

        // A one-shot plays beside the clip and leaves the source's state as it is.
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
