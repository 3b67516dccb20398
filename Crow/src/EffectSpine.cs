/*
 * Plays one named Spine animation on track 0, looping or not, and completes after duration when
 * one is set.
 */
using UnityEngine;
using Spine.Unity;

public class EffectSpine : Effect
{
    [SerializeField]
    private SkeletonAnimation skeleton;

    [SpineAnimation("", "", true)]
    public string aniName;

    [SerializeField]
    private bool loop;

    public override void Play()
    {
        base.Play();
        skeleton.AnimationState.SetAnimation(0, aniName, loop);
        if (duration > 0)
        {
            StartCoroutine(DelayComplete());
        }
    }


    public override void SetSpeed(float speed)
    {
        base.SetSpeed(speed);
        // Speed maps to the animation state's TimeScale.
        skeleton.AnimationState.TimeScale = speed;
    }
}
