/*
 * Plays a set of sprite animations and completes after duration or, with none, once no animation
 * is playing. SetSpeedPlay can also scale the effect by its speed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// 스프라이트 에니메이션 이펙트
public class EffectSprite : Effect
{
    [SerializeField]
    private UI2DSpriteAnimation[] spriteAni;

    [SerializeField]
    private float minScale;

    [SerializeField]
    private float maxScale;

    [SerializeField]
    private float minSpeed;

    [SerializeField]
    private float maxSpeed;

    public override void Play()
    {
        isComplete = false;
        if (completeCoroutine != null)
            StopCoroutine(completeCoroutine);
        for (int i = 0; i < spriteAni.Length; i++)
            spriteAni[i].Play();

        if (duration > 0)
            completeCoroutine = StartCoroutine(DelayComplete());
        else
            completeCoroutine = StartCoroutine(CheckCompleteSprite());
    }

    protected IEnumerator CheckCompleteSprite()
    {
        bool isStop = false;
        while (!isStop)
        {
            yield return Yielders.EndOfFrame;

            if (spriteAni == null)
                break;

            // Polled at each frame end until no animation reports isPlaying.
            isStop = !spriteAni.Any(x => x.isPlaying);
        }

        Complete();
        completeCoroutine = null;
    }

    public override void SetSpeed(float speed)
    {
        base.SetSpeed(speed);
        for (int i = 0; i < spriteAni.Length; i++)
            spriteAni[i].speed = speed;
    }

    public void SetSpeedPlay(Vector3 position, Vector3 scale, float speed)
    {
        SetSpeed(speed);
        transform.position = position;
        // Speed-based scaling applies only when both scale limits are positive; otherwise the
        // scale is used as given.
        if (minScale > 0 && maxScale > 0)
        {
            if (maxSpeed < speed)
            {
                transform.localScale = maxScale * scale;
            }
            else if (minSpeed > speed)
            {
                transform.localScale = minScale * scale;
            }
            else
            {
                // Linear between the speed bounds: minScale 0.8, maxScale 1.2, minSpeed 1,
                // maxSpeed 2 and speed 1.5 give 0.8 + 0.4 × 0.5 = 1.0 times scale; above maxSpeed
                // it is maxScale, below minSpeed minScale.
                transform.localScale = (minScale + (maxScale - minScale) * ((speed - minSpeed) / (maxSpeed - minSpeed))) * scale;
            }
        }
        else
        {
            transform.localScale = scale;
        }

        Play();
    }
}
