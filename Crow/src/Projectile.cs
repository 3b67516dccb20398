/*
 * Drives one projectile from launch to completion. Shoot resets its state, starts any Unity, Spine
 * or sprite animation, computes a per-second flight vector from the angle and speed, places the
 * object on the battle plane and starts the Fly coroutine. Fly waits out the init duration and a
 * random delay, enables the colliders, plays the launch sound and moves the projectile until
 * lifeTime ends, while trigger contacts deal damage through Hit. Complete can be reached from
 * lifetime expiry, animation or sprite end, or the battle ending; per shot only its first call
 * hides the object and hands it to BattleManager.PutProjectile.
 */
using System.Collections;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    [SerializeField] protected Collider2D coll;
    [SerializeField] protected Collider coll3D;
    [SerializeField] protected float speed;
    /// <summary>
    /// Damage payload for Hit; when it is null, contacts deal no damage but still spawn the hit
    /// effect.
    /// </summary>
    protected CharacterAttack.Data attackData;
    [SerializeField] protected float lifeTime;
    /// <summary>
    /// Velocity in plane units per second, set by Shoot and added each frame scaled by
    /// Time.deltaTime.
    /// </summary>
    protected Vector2 flyMove;
    /// <summary>
    /// Stops Complete from running twice; Shoot resets it so the object can be shot again.
    /// </summary>
    protected bool complete;

    [SpineAnimation] public string initAnimationName;
    [SerializeField] float initDuration;
    /// <summary>
    /// When set, the object is rotated to the shot angle at launch; otherwise it stays unrotated
    /// until Fly starts moving it.
    /// </summary>
    [SerializeField] bool initRotate;

    [SerializeField] protected float flyCamShake;
    [SpineAnimation] public string flyAnimationName;
    [SerializeField] protected bool flyAnimationLoop;
    [SpineAnimation] public string completeAnimationName;
    [SerializeField] SkeletonAnimation skeletonAnimation;
    /// <summary>
    /// Keeps the Spine callbacks from being subscribed more than once across repeated shots.
    /// </summary>
    protected bool initSpine;
    /// <summary>
    /// Shoot sets this when a Unity Animation exists; it ends the Fly loop early and lets the Spine
    /// Complete callback finish the projectile.
    /// </summary>
    protected bool readyComplete = false;

    [SerializeField] UI2DSpriteAnimation spriteAni;
    /// <summary>
    /// Captured on the first ApplyVisualFlip call, so flips are applied relative to the authored
    /// flip states instead of accumulating.
    /// </summary>
    private SpriteRenderer[] visualSpriteRenderers;
    private bool[] visualBaseFlipX;
    private bool[] visualBaseFlipY;
    private Skeleton visualSkeleton;
    private float visualSkeletonBaseScaleX;
    private float visualSkeletonBaseScaleY;

    [SerializeField] private float randomDelay;
    public float randomAngle;
    [SerializeField] private string hitEffectPath;
    [SerializeField] private string shootSound;
    private bool launchAudioPlayed;

    /// <summary>
    /// Guild combat generation captured at Shoot; Hit ignores contacts once BattleManager reports
    /// that it is no longer current.
    /// </summary>
    int guildAttackGeneration;
    /// <summary>
    /// Shot angle in degrees after random spread, reused by Fly to rotate projectiles that do not
    /// rotate at launch.
    /// </summary>
    private float currentAngle;

    void InitSpine()
    {
        if (initSpine)
            return;
        initSpine = true;
        skeletonAnimation.AnimationState.Event +=
            new Spine.AnimationState.TrackEntryEventDelegate(AnimationState_Event);
        skeletonAnimation.AnimationState.Complete +=
            new Spine.AnimationState.TrackEntryDelegate(AnimationState_Complete);

    }

    private void AnimationState_Complete(TrackEntry trackEntry)
    {
        // Finishes only when readyComplete is set and the named animation ends; SetAnimation
        // changes which name counts.
        if (readyComplete)
        {
            if (trackEntry.Animation.Name == completeAnimationName)
            {
                Complete();
            }
        }
    }

    void AnimationState_Event(TrackEntry trackEntry, Spine.Event e)
    {
    }

    void AnimationState_End(TrackEntry trackEntry)
    {
        if (trackEntry.Animation.Name == completeAnimationName)
            Complete();
    }

    private void ResetLaunchAudio()
    {
        // Ends any cast hum started for this projectile and re-arms the launch sound for the next
        // shot.
        if (Singleton<SoundManager>.HasInstance)
            Singleton<SoundManager>.Instance.EndSkillCastHum(this);

        launchAudioPlayed = false;
    }

    private void OnDisable()
    {
        ResetLaunchAudio();
    }

    protected void PlayLaunchAudio()
    {
        // The hum ends even when the launch sound has already played; launchAudioPlayed limits
        // shootSound to once per shot.
        if (Singleton<SoundManager>.HasInstance)
            Singleton<SoundManager>.Instance.EndSkillCastHum(this);

        if (launchAudioPlayed)
            return;

        launchAudioPlayed = true;

        if (!string.IsNullOrEmpty(shootSound))
            Singleton<SoundManager>.Instance.PlayEffect(shootSound);
    }

    public void SetAnimation(string animationName)
    {
        skeletonAnimation.AnimationState.SetAnimation(0, animationName, false);
        // Also makes this animation the one whose completion ends the projectile.
        completeAnimationName = animationName;
    }

    public void Shoot(Vector2 from, Vector2 target, CharacterAttack.Data attack)
    {
        // Every Shoot overload funnels into the Vector2 version, and the Vector3 ones convert the
        // start point with BattlePlane.ToPlane.
        Shoot(from, Util.GetAngle(from, target), attack);

    }

    public void Shoot(Vector3 from, Vector3 target, CharacterAttack.Data attack)
    {
        Shoot(BattlePlane.ToPlane(from), Util.GetAngle(from, target), attack);
    }

    public void Shoot(Vector3 from, float angle, CharacterAttack.Data attack)
    {
        Shoot(BattlePlane.ToPlane(from), angle, attack);
    }

    public void Shoot(Vector2 from, float angle, CharacterAttack.Data attack)
    {
        guildAttackGeneration = BattleManager.CurrentGuildCombatGeneration;
        ResetLaunchAudio();
        // The cast hum covers the init delay and starts only when there are both a sound and a
        // delay; ResetLaunchAudio above ends any earlier hum first.
        if (!string.IsNullOrEmpty(shootSound) && initDuration > 0)
        {
            Singleton<SoundManager>.Instance.BeginSkillCastHum(
                this,
                initDuration,
                attack != null ? attack.id : 0);
        }

        // Colliders stay off until Fly finishes the init and random delays, so no hits land before
        // launch.
        SetColliderEnabled(false);
        readyComplete = false;
        complete = false;


        if (unityAnimation != null)
        {
            readyComplete = true;
            unityAnimation.Play();
        }

        if (skeletonAnimation != null)
        {
            InitSpine();

            if (!string.IsNullOrEmpty(initAnimationName))
                skeletonAnimation.AnimationState.SetAnimation(0, initAnimationName, false);
        }

        if (spriteAni != null)
        {
            spriteAni.ResetToBeginning();
            spriteAni.Play();
            // With a sprite animation, the projectile completes as soon as the animation stops
            // playing, whatever lifeTime is.
            StartCoroutine(CheckCompleteSpriteAni());
        }

        this.attackData = attack;

        // Example: randomAngle 10 spreads a 30 degree shot anywhere from 20 to 40 degrees.
        if (randomAngle > 0)
            angle += Random.Range(-randomAngle, randomAngle);

        currentAngle = angle;
        SetWorldZRotation(initRotate ? angle : 0f);


        angle *= Mathf.Deg2Rad;

        // Example: angle 90 with speed 5 gives flyMove (0, 5); angle 180 gives about (-5, 0),
        // which flips the visuals horizontally when initRotate is off.
        flyMove.x = Mathf.Cos(angle) * speed;
        flyMove.y = Mathf.Sin(angle) * speed;

        ApplyVisualFlip(flyMove.x < 0 && !initRotate, false);

        // Keeps the current world y and maps the plane point into world space.
        transform.position = BattlePlane.ToWorldPosition(from, transform.position.y);

        StartCoroutine(Fly());
    }

    private void Update()
    {
        // Any active projectile completes on the first frame after the battle ends.
        if (BattleManager.HasInstance)
        {
            if (!BattleManager.Instance.isBattle)
            {
                Complete();
            }
        }
    }

    protected void SetColliderEnabled(bool isEnabled)
    {
        // Colliders are looked up only when not assigned, and either one may be missing.
        if (coll == null)
            coll = GetComponent<Collider2D>();
        if (coll3D == null)
            coll3D = GetComponent<Collider>();

        if (coll != null)
            coll.enabled = isEnabled;
        if (coll3D != null)
            coll3D.enabled = isEnabled;
    }


    protected void SetWorldZRotation(float angle)
    {
        transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
    }

    private void ApplyVisualFlip(bool flipX, bool flipY)
    {
        // Resetting the scale means flipping goes only through renderer flags and skeleton scale.
        transform.localScale = Vector3.one;

        if (visualSpriteRenderers == null)
        {
            visualSpriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            visualBaseFlipX = new bool[visualSpriteRenderers.Length];
            visualBaseFlipY = new bool[visualSpriteRenderers.Length];
            for (int i = 0; i < visualSpriteRenderers.Length; i++)
            {
                visualBaseFlipX[i] = visualSpriteRenderers[i].flipX;
                visualBaseFlipY[i] = visualSpriteRenderers[i].flipY;
            }
        }

        for (int i = 0; i < visualSpriteRenderers.Length; i++)
        {
            var spriteRenderer = visualSpriteRenderers[i];
            if (spriteRenderer == null)
                continue;

            // XOR keeps authored flips: a sprite authored flipped and asked to flip again ends up
            // unflipped.
            spriteRenderer.flipX = visualBaseFlipX[i] ^ flipX;
            spriteRenderer.flipY = visualBaseFlipY[i] ^ flipY;
        }

        var sourceSkeleton = skeletonAnimation?.Skeleton;
        if (sourceSkeleton == null)
            return;

        // The base scale is captured again whenever the skeleton instance changes, so flipping
        // stays relative to its authored scale.
        if (!ReferenceEquals(visualSkeleton, sourceSkeleton))
        {
            visualSkeleton = sourceSkeleton;
            visualSkeletonBaseScaleX = sourceSkeleton.ScaleX;
            visualSkeletonBaseScaleY = sourceSkeleton.ScaleY;
        }

        // Flip the spine skeleton instead of transform.localScale.
        sourceSkeleton.ScaleX = flipX ? -visualSkeletonBaseScaleX : visualSkeletonBaseScaleX;
        sourceSkeleton.ScaleY = flipY ? -visualSkeletonBaseScaleY : visualSkeletonBaseScaleY;
    }

    private void Hit(GameObject targetObject)
    {
        // Contacts from a shot fired in an earlier guild combat generation are ignored.
        if (!BattleManager.IsGuildCombatGenerationCurrent(guildAttackGeneration))
            return;

        Character character = targetObject.GetComponent<Character>();
        // Dead or non-character objects are ignored. Hit never calls Complete, so the projectile
        // keeps flying and can hit further targets.
        if (character == null || !character.IsAlive)
            return;

        if (attackData != null)
        {
            character.Damage(attackData, true);
        }

        if (!string.IsNullOrEmpty(hitEffectPath))
            Singleton<EffectManager>.Instance.GetEffect(hitEffectPath).Play(transform.position, 1, 0);
    }

    public void OnTriggerEnter2D(Collider2D collision)
    {
        Hit(collision.gameObject);
    }

    public void OnTriggerEnter(Collider collision)
    {
        Hit(collision.gameObject);
    }


    public void Complete()
    {
        // Audio resets even on repeated calls; everything after the guard runs once per shot.
        ResetLaunchAudio();

        if (complete)
            return;
        complete = true;
        // Flips are cleared before the object is handed back.
        ApplyVisualFlip(false, false);

        gameObject.SetActive(false);

        if (BattleManager.HasInstance)
            BattleManager.Instance.PutProjectile(this);

    }

    IEnumerator CheckCompleteSpriteAni()
    {
        if (spriteAni != null)
        {
            while (spriteAni.isPlaying)
                yield return null;
        }

        Complete();
    }

    [SerializeField] private UnityEngine.Animation unityAnimation;

    protected virtual IEnumerator Fly()
    {
        // Waits for the init animation; a Complete during this wait skips the flight through the
        // complete check below.
        if (initDuration > 0)
            yield return Yielders.Get(initDuration);


        float delay = Random.Range(0, randomDelay);
        yield return Yielders.Get(delay);

        if (!complete)
        {
            SetColliderEnabled(true);
            PlayLaunchAudio();

            if (skeletonAnimation != null)
                skeletonAnimation.AnimationState.SetAnimation(0, flyAnimationName, flyAnimationLoop);
            if (!initRotate)
                SetWorldZRotation(currentAngle);
            // In flight, leftward shots flip vertically because the body is rotated to the shot
            // angle: a 180 degree rotation leaves the sprite upside down, which flipY corrects.
            ApplyVisualFlip(false, flyMove.x < 0f);


            if (flyCamShake > 0 && BattleManager.HasInstance)
            {
                BattleManager.Instance.ShakeCam(flyCamShake);
            }

            float time = 0;
            // Stops early on completion or when readyComplete is set, in which case the animation
            // callback finishes the projectile.
            while (!complete && time < lifeTime && !readyComplete)
            {
                transform.position += BattlePlane.ToWorldDelta(flyMove) * Time.deltaTime;
                time += Time.deltaTime;

                yield return null;
            }
            yield return null;

            // Only a natural lifetime expiry completes the projectile here.
            if (!complete && time >= lifeTime && !readyComplete)
                Complete();
        }
    }
}
