/*
 * Flies a boomerang projectile outward along the shot direction for targetDuration, then homes
 * back onto characterTr and completes once it is within 0.2 plane units of it.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class ProjectileBoomerang : Projectile
{
    [SerializeField] private float targetDuration;
    public UnityEngine.Transform characterTr;

    protected override IEnumerator Fly()
    {
        float time = 0;

        if (flyCamShake > 0 && BattleManager.HasInstance)
        {
            BattleManager.Instance.ShakeCam(flyCamShake);
        }

        // Unlike the base Fly, there is no init or random delay, and colliders turn on at once.
        SetColliderEnabled(true);
        PlayLaunchAudio();
        while (time < targetDuration)
        {
            transform.position += BattlePlane.ToWorldDelta(flyMove) * Time.deltaTime;
            time += Time.deltaTime;
            yield return null;
        }

        time = 0;

        var currentFrom = transform.position;
        while (BattlePlane.Distance(transform.position, characterTr.position) > 0.2f)
        {
            // time rises by deltaTime / targetDuration each frame, and each step jumps to the lerp
            // point between the turn-around position and the character's current position, so the
            // return takes about targetDuration.
            time += Time.deltaTime / targetDuration;
            var direction = Vector3.Lerp(currentFrom, characterTr.position, time) - transform.position;
            float angle = Util.GetAngle(transform.position, transform.position + direction);
            SetWorldZRotation(angle);
            transform.position += direction;
            yield return null;
        }

        yield return null;

        if (!complete)
            Complete();
    }
}
