// Stand-in for UnityEngine.Video.VideoClip and VideoPlayer (Unity engine), written from the game's calls. Nothing is played.
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object { }

    public sealed class VideoPlayer : Behaviour
    {
        public VideoClip clip { get; set; }
    }
}
