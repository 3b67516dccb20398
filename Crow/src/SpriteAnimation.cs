/*
 * Steps through a Sprite array on a SpriteRenderer, a UI Image, or both, also while in edit mode.
 * Play runs from Start and from every OnEnable; with a delay, it hides the renderers until a
 * coroutine shows them again. Update advances one frame whenever Time.time passes mUpdate, which
 * UpdateSprite sets one frame interval ahead. A negative framerate plays backward. Without
 * looping, the component disables itself at the end and invokes the registered completion
 * callback.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class SpriteAnimation : MonoBehaviour
{
    /// <summary>
    /// The sign of framerate sets the direction and zero holds the current frame; the interval in
    /// seconds is 1 / |framerate × speed|.
    /// </summary>
    [SerializeField] protected int framerate = 20;
    public int frameIndex = 0;
    public float speed = 1.0f;
    public bool loop = true;
	// Animation frames.
    [SerializeField] Sprite[] frames;
    // Set a delay before starting Animation.
    [SerializeField] float delay = 0f;
    [SerializeField] SpriteRenderer mUnitySprite;
    [SerializeField] Image mImage;
    /// <summary>
    /// Time.time at which the next frame is due.
    /// </summary>
    float mUpdate = 0f;
    /// <summary>
    /// While true, Update returns at once, so no frames advance during the start delay.
    /// </summary>
    bool mDelaying = false;
    [SerializeField] bool pixelPerfect = false;

    /// <summary>
    /// Playing means only that the component is enabled; Pause and the end of a non-looping run
    /// both clear it.
    /// </summary>
    public bool isPlaying { get { return enabled; } }

    public int framesPerSecond { get { return framerate; } set { framerate = value; } }

	// Play the animation from the start.
    public void Play()
    {
        // Play always restarts at frame 0, even for a backward framerate, unlike ResetToBeginning.
        frameIndex = 0;

        if(delay > 0f)
        {
            UpdateSprite();
            if (mImage != null) mImage.enabled = false;
            if (mUnitySprite != null) mUnitySprite.enabled = false;                        
            mDelaying = true;
            // The renderers stay hidden until the coroutine finishes, and then it enables them and
            // the component.
            StartCoroutine(CheckDelay());
        }
        else
        {
            if (frames != null && frames.Length > 0)
            {
                enabled = true;
                UpdateSprite();
            }
        } 
    }

    IEnumerator CheckDelay()
    {
        // Counts the delay down by each frame's deltaTime, yielding once per frame; a 0.5 second
        // delay at 60 fps waits about 30 frames.
        for (float time = delay; time > 0f; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }
        mDelaying = false;

        if (frames != null && frames.Length > 0)
        {
            if (mImage != null) mImage.enabled = true;
            if (mUnitySprite != null) mUnitySprite.enabled = true;
            enabled = true;
            UpdateSprite();
        }

    }

    public void Pause()
    {
        enabled = false;
    }

	// Reset the animation to the first frame.
    public void ResetToBeginning()
    {
        // Backward playback starts at the last frame.
        frameIndex = ((framerate < 0) ? frames.Length - 1 : 0);
        UpdateSprite();
    }

    void Start()
    {
        Play();
    }

    /// <summary>
    /// One callback slot; each CompleteAction call replaces it, and it fires only when a
    /// non-looping animation runs past either end.
    /// </summary>
    UnityEngine.Events.UnityAction completeAction = null;
    public void CompleteAction(UnityEngine.Events.UnityAction completeAction)
    {
        this.completeAction = completeAction;        
    }

    void OnGUI()
    {        
        Debug.Log("OnGUI");

    }

	// Update the animation.
	void Update()
	{
        Debug.Log("Update " + framerate.ToString());

        if (mDelaying) return;

        // With no frames, the component turns itself off instead of indexing an empty array.
        if (frames == null || frames.Length == 0)
        {
            enabled = false;
        }
        else if (framerate != 0)
        {
            float time = Time.time;

            // If the time has passed, it's time to update the sprite
            if (mUpdate < time)
            {
                // Increment the frame
                mUpdate = time;
                // Next index in the playback direction, before any wrap-around.
                int val = (framerate > 0) ? frameIndex + 1 : frameIndex - 1;

                // Loop if the end of the frames has been reached
                if (!loop && (val < 0 || val >= frames.Length))
                {
                    // The last frame shown stays visible; only frame advancing stops.
                    enabled = false;

                    if(completeAction != null)
                    {
                        completeAction.Invoke();
                    }

                    return;
                }
                // Looping wraps from past the end to 0, and from below 0 to the last frame.
                frameIndex = (val >= frames.Length) ? 0 : (val < 0 ? frames.Length - 1 : val);
                UpdateSprite();
            }
        }
	}

    void OnEnable()
    {
        Play();
    }

	void UpdateSprite()
	{
        float time = Time.time;

        if (framerate != 0)
        {
            // Example: framerate 20 at speed 1 gives 0.05 seconds, and at speed 0.5 gives 0.1
            // seconds. Speed 0 gives an infinite interval, so the frame holds.
            mUpdate = time + Mathf.Abs(1 / (framerate * speed));
        }

        Debug.Log("UpdateSprite   framerate : " + framerate.ToString() + " | mUpdate : " + mUpdate.ToString() + " | time : " + time.ToString() + " | frameIndex : " + frameIndex.ToString());

        if (mUnitySprite != null)
        {
            mUnitySprite.sprite = frames[frameIndex];
        }
        // Set the sprite if there is something to set it to
        if (mImage != null)
        {
            // A null slot in frames hides the Image instead of showing an empty sprite.
            mImage.enabled = (frames[frameIndex] != null) ? true : false;
            mImage.sprite = frames[frameIndex];
            if (pixelPerfect) mImage.SetNativeSize();
        }       
	}
}
