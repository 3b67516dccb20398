/*
 * Explosion variant that pulls targets in during the delay and then damages them. The colliders
 * are on from the start, and during the delay Hit records each living character once instead of
 * damaging it. CountTimer moves the recorded characters toward the effect at ccSpeed per second
 * every frame, then releases and damages each one and calls Explode, after which Hit damages
 * directly. If the guild generation changes mid-pull, the effect completes at once without doing
 * damage.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class ExplosionMagnetic : Explosion
{
    [SerializeField] private float ccSpeed;
    [SerializeField] private float waitAniTweenDuration;

    List<Character> ccCharacters = new List<Character>();
    private Vector3[] defaultScale;
    private bool initScale;
    private bool isDelay;

    // Cache each waiting sprite's original localScale once, so every cast can
    // restore it before tweening the scale down again.
    private void InitWaitAniDefaultScale()
    {
        if (initScale) return;
        initScale = true;
        if (defaultScale == null) defaultScale = new Vector3[waitAni.Length];
        // Every waitAni entry must be non-null, because no null check is made here.
        for (int i = 0; i < waitAni.Length; i++) defaultScale[i] = waitAni[i].transform.localScale;
    }

    public override void StartTimer(CharacterAttack.Data attackData)
    {
        CaptureGuildAttackGeneration();
        BeginChargeAudio(attackData);
        ccCharacters.Clear();
        isDelay = true;
        InitWaitAniDefaultScale();
        SetColliderEnabled(true);
        this.attackData = attackData;

        for (int i = 0; i < waitAni.Length; i++)
        {
            waitAni[i].gameObject.SetActive(true);
            waitAni[i].Play();
            waitAni[i].transform.localScale = defaultScale[i];
            // Timed to end the shrink as the delay ends; with a delay of 2 and a tween of 0.5, the
            // shrink starts at 1.5 s.
            waitAni[i].transform.DOScale(Vector3.zero, waitAniTweenDuration).SetDelay(delay - waitAniTweenDuration);
        }

        for (int i = 0; i < explosionAni.Length; i++)
        {
            explosionAni[i].gameObject.SetActive(false);
        }

        if (delay > 0)
        {
            StartCoroutine(CountTimer());
        }
    }

    protected override IEnumerator CountTimer()
    {
        float time = delay;
        while (time > 0f)
        {
            yield return null;
            // The generation is checked after each frame's yield, before any pull is applied.
            if (!IsGuildAttackCurrent)
            {
                Complete();
                yield break;
            }
            time -= Time.deltaTime;

            for (int i = 0; i < ccCharacters.Count; i++)
            {
                ccCharacters[i]?.CrowdControl(
                    BattlePlane.ToPlane(transform.position),
                    ccSpeed * Time.deltaTime);
            }
        }

        if (!IsGuildAttackCurrent)
        {
            Complete();
            yield break;
        }

        // Each recorded character is released and damaged exactly once, and the list is then
        // cleared.
        for (int i = 0; i < ccCharacters.Count; i++)
        {
            if (!IsGuildAttackCurrent)
                yield break;
            ccCharacters[i]?.CompleteCrowdControl();
            ccCharacters[i]?.Damage(attackData, true);
        }

        // Cleared before Explode so that later triggers damage directly instead of recording.
        isDelay = false;
        ccCharacters.Clear();

        Explode();
    }

    protected override void Hit(GameObject targetObject)
    {
        if (!IsGuildAttackCurrent)
            return;
        Character character = targetObject.GetComponent<Character>();
        if (character == null || !character.IsAlive)
            return;

        if (isDelay)
        {
            if (!ccCharacters.Contains(character))
            {
                ccCharacters.Add(character);
            }
        }
        else
        {
            character.Damage(attackData, true);
        }
    }
}
