/*
 * Explosion variant whose wait phase also plays a one-shot Spine animation on track 0 at aniSpeed.
 * It otherwise follows the base timing, and its Explode adds nothing to the base.
 */
using Spine.Unity;
using UnityEngine;

public class ExplosionSpine : Explosion
{
    [SerializeField] private SkeletonAnimation skeleton;
    [SpineAnimation] public string skeletonAnimationName;
    [SerializeField] private float aniSpeed;

    public override void StartTimer(CharacterAttack.Data attackData)
    {
        CaptureGuildAttackGeneration();
        BeginChargeAudio(attackData);
        SetColliderEnabled(false);

        this.attackData = attackData;
        // The skeleton is optional; without one, only the sprite animations play.
        if (skeleton != null)
        {
            skeleton.timeScale = aniSpeed;
            skeleton.AnimationState.SetAnimation(0, skeletonAnimationName, false);
        }

        PrepareAnimations();

        if (delay > 0)
        {
            StartCoroutine(CountTimer());
        }
    }

    public override void Explode()
    {
        base.Explode();
    }
}
