/*
 * Plays a set of particle systems and completes after the fixed duration or, with no duration,
 * once none of them has a live particle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// 파티클 이펙트
public class EffectParticle : Effect
{
    [SerializeField]
    private ParticleSystem[] particles;

    public override void Play()
    {
        // base.Play is not called; resetting isComplete and stopping a pending completion
        // coroutine makes a replay restart the wait.
        isComplete = false;
        if (completeCoroutine != null)
            StopCoroutine(completeCoroutine);
        for (int i = 0; i < particles.Length; i++)
            particles[i].Play();

        if (duration > 0)
            completeCoroutine = StartCoroutine(DelayComplete());
        else
            completeCoroutine = StartCoroutine(CheckCompleteParticle());
    }

    protected IEnumerator CheckCompleteParticle()
    {
        bool isStop = false;
        while (!isStop)
        {
            yield return Yielders.EndOfFrame;

            // 파티클 IsPlaying() 사용시 모든 파티클을 수집해서 확인해야함.

            if (particles == null)
                break;

            isStop = true;
            for (int i = 0; i < particles.Length; i++)
            {
                // IsAlive(true) includes child systems; null entries count as finished.
                if (particles[i] != null && particles[i].IsAlive(true))
                {
                    isStop = false;
                    break;
                }
            }
        }

        Complete();
        completeCoroutine = null;
    }

    public override void SetSpeed(float speed)
    {
        base.SetSpeed(speed);
        for (int i = 0; i < particles.Length; i++)
        {
            // The main module is a handle whose setters write through to the system, so the local
            // copy needs no assignment back.
            var mainModule = particles[i].main;
            mainModule.simulationSpeed = speed;
        }
    }

    public void SetSpeedPlay(Vector3 position, Vector3 scale, float speed)
    {
        // Speed is set before Play so the effect starts at that speed.
        SetSpeed(speed);
        transform.position = position;
        transform.localScale = scale;
        Play();
    }
}
