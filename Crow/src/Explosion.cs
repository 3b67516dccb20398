/*
 * Pooled area-damage effect. StartTimer arms it with attack data and plays the wait animations,
 * and after delay Explode turns on the colliders, plays the explosion animations and sound, and
 * can flash the light and shake the camera. FinishExplode then waits duration, turns the colliders
 * off and calls Complete, which returns the effect to the BattleManager pool. While the colliders
 * are on, triggers call Hit, which damages living Characters only if the guild combat generation
 * captured at StartTimer is still current. When delay is zero or less, StartTimer starts no timer,
 * so Explode has to be called from elsewhere.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Explosion : MonoBehaviour
{
    [SerializeField] protected Collider2D coll;
    [SerializeField] protected Collider coll3D;
    [SerializeField] protected float delay;
    [SerializeField] protected float duration;
    [SerializeField] protected UI2DSpriteAnimation[] waitAni;
    [SerializeField] protected UI2DSpriteAnimation[] explosionAni;
    [SerializeField] protected float explosionShakeCam;
    [SerializeField] protected string soundPath;
    public string SoundPath => soundPath;

    protected CharacterAttack.Data attackData;
    [SerializeField] protected bool explosionLight;
    private Coroutine countCoroutine;
    private Coroutine explodeCoroutine;

    /// <summary>
    /// Snapshot taken from BattleManager at StartTimer; once the generation moves on, hits are
    /// ignored, so an effect from an earlier fight does no damage.
    /// </summary>
    protected int guildAttackGeneration;

    private void OnDisable()
    {
        EndChargeAudio();
    }

    protected void BeginChargeAudio(CharacterAttack.Data sourceAttack)
    {
        // Any previous hum is ended first so that a reused instance never keeps two running.
        EndChargeAudio();
        // Only delayed effects with an SFX_Skill_* sound get a cast hum.
        if (delay <= 0f || string.IsNullOrEmpty(soundPath) ||
            !soundPath.StartsWith("SFX_Skill_", System.StringComparison.Ordinal))
            return;

        // Passes 0 as the id when there is no source attack.
        Singleton<SoundManager>.Instance.BeginSkillCastHum(this, delay,
            sourceAttack != null ? sourceAttack.id : 0);
    }

    private void EndChargeAudio()
    {
        // The HasInstance check lets this run from OnDisable even when no SoundManager exists.
        if (Singleton<SoundManager>.HasInstance)
            Singleton<SoundManager>.Instance.EndSkillCastHum(this);
    }

    protected void CaptureGuildAttackGeneration()
    {
        guildAttackGeneration = BattleManager.CurrentGuildCombatGeneration;
    }

    protected bool IsGuildAttackCurrent => BattleManager.IsGuildCombatGenerationCurrent(guildAttackGeneration);

    public virtual void StartTimer(CharacterAttack.Data attackData)
    {
        CaptureGuildAttackGeneration();
        BeginChargeAudio(attackData);
        // Colliders stay off during the wait so nothing is hit before the explosion.
        SetColliderEnabled(false);

        this.attackData = attackData;
        PrepareAnimations();

        if (delay > 0)
        {
            // On reuse, the old timer is stopped so that a single arming leads to only one
            // Explode.
            if (countCoroutine != null)
            {
                StopCoroutine(countCoroutine);
            }
            countCoroutine = StartCoroutine(CountTimer());
        }
    }

    protected void PrepareAnimations()
    {
        // Null entries are skipped, but both arrays themselves must be non-null.
        for (int i = 0; i < waitAni.Length; i++)
        {
            if (waitAni[i] != null)
            {
                waitAni[i].gameObject.SetActive(true);
                waitAni[i].Play();
            }
        }

        for (int i = 0; i < explosionAni.Length; i++)
        {
            if (explosionAni[i] != null)
            {
                explosionAni[i].gameObject.SetActive(false);
            }
        }
    }

    public virtual void Explode()
    {
        EndChargeAudio();

        if (explosionLight && Singleton<UIManager>.HasInstance)
        {
            Singleton<UIManager>.Instance.Light();
        }

        if (explosionShakeCam > 0 && Singleton<BattleManager>.HasInstance)
        {
            Singleton<BattleManager>.Instance.ShakeCam(explosionShakeCam);
        }

        PlayExplosionAnimations();
        if (!string.IsNullOrEmpty(soundPath))
        {
            Singleton<SoundManager>.Instance.PlayEffect(gameObject, soundPath, 1);
        }
        
        SetColliderEnabled(true);

        // Restarting this coroutine means only the latest explosion's duration ends the effect.
        if (explodeCoroutine != null)
        {
            StopCoroutine(explodeCoroutine);
        }
        explodeCoroutine = StartCoroutine(FinishExplode());
    }

    protected void PlayExplosionAnimations()
    {
        for (int i = 0; i < waitAni.Length; i++)
        {
            if (waitAni[i] != null)
            {
                waitAni[i].gameObject.SetActive(false);
            }
        }

        for (int i = 0; i < explosionAni.Length; i++)
        {
            if (explosionAni[i] != null)
            {
                explosionAni[i].gameObject.SetActive(true);
                explosionAni[i].Play();
            }
        }
    }

    public void Complete()
    {
        EndChargeAudio();
        // Deactivating also stops this object's coroutines and fires OnDisable before the effect
        // goes back to the pool.
        gameObject.SetActive(false);

        if (Singleton<BattleManager>.HasInstance)
        {
            Singleton<BattleManager>.Instance.PutExplosion(this);
        }
    }

    protected void SetColliderEnabled(bool isEnabled)
    {
        // Colliders not assigned in the inspector are looked up lazily; either kind may be absent.
        if (coll == null)
        {
            coll = GetComponent<Collider2D>();
        }
        if (coll3D == null)
        {
            coll3D = GetComponent<Collider>();
        }

        if (coll != null)
        {
            coll.enabled = isEnabled;
        }
        if (coll3D != null)
        {
            coll3D.enabled = isEnabled;
        }
    }

    protected virtual void Hit(GameObject targetObject)
    {
        if (!BattleManager.IsGuildCombatGenerationCurrent(guildAttackGeneration))
            return;

        Character character = targetObject.GetComponent<Character>();
        if (character == null || !character.IsAlive)
            return;

        // Without attack data a hit does no damage.
        if (attackData != null)
        {
            character.Damage(attackData, true);
        }
    }

    public virtual void OnTriggerEnter2D(Collider2D collision)
    {
        Hit(collision.gameObject);
    }
    public virtual void OnTriggerEnter(Collider collision)
    {
        Hit(collision.gameObject);
    }

    protected virtual IEnumerator CountTimer()
    {
        yield return Yielders.Get(delay);
        Explode();
        countCoroutine = null;
    }

    protected IEnumerator FinishExplode()
    {
        yield return Yielders.Get(duration);
        SetColliderEnabled(false);
        Complete();
        explodeCoroutine = null;
    }
}
