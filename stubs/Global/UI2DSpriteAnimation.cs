// Stand-in for UI2DSpriteAnimation (global-namespace frame-by-frame sprite animation component), written from the game's calls.
using UnityEngine;

/// <summary>
/// Steps through its sprite frames at a frame rate on unscaled time (times speed). A looping
/// animation plays until stopped; a one-shot one stops after its last frame. Nothing is drawn.
/// </summary>
public class UI2DSpriteAnimation : MonoBehaviour
{
    public int framerate = 20;
    public bool loop = true;
    public Sprite[] frames;
    public float speed = 1f;

    int index;
    float timer;
    bool playing;

    public bool isPlaying => playing && enabled;

    public void Play()
    {
        playing = true;
        enabled = true;
    }

    public void ResetToBeginning()
    {
        index = 0;
        timer = 0f;
    }

    void Update()
    {
        if (!playing) return;
        if (frames == null || frames.Length == 0 || framerate <= 0)
        {
            playing = false;
            return;
        }
        timer += Time.unscaledDeltaTime * speed;
        float frameTime = 1f / framerate;
        while (timer >= frameTime && playing)
        {
            timer -= frameTime;
            if (index + 1 < frames.Length) index++;
            else if (loop) index = 0;
            else playing = false;
        }
    }
}
