/*
 * Drives a Spine-animated battle unit. It plays idle, move and attack animations on track 0,
 * applies incoming damage to an HP object, and runs a one-second dissolve on death before
 * deactivating itself and handing itself to the battle manager's PutCharacter. Init must run
 * before use: it wires Spine events and the HP callback once through Initialize, then resets
 * alpha, HP gauge, sort depth and crowd-control state for a fresh spawn or reuse. Target queries
 * read the battle manager's enemy list and project positions onto the battle plane. They keep
 * living enemies on the facing side within range and sort them by squared distance in one static
 * buffer shared by every instance. Multi-hit attacks deal their later hits from a coroutine, and
 * HPCallback turns an HP change into a gauge update and, at zero, into Dead.
 */
using System.Collections.Generic;
using System.Collections;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;

public class Character : MonoBehaviour
{
	/// <summary>
	/// Shared by all characters and refilled by each CollectAttackTargets call, so results must be
	/// copied out before another query runs; every public wrapper copies into an array or list at
	/// once. The 64 is only the starting capacity, and the list grows if more enemies qualify.
	/// </summary>
	private readonly static List<(Character target, float distanceSqr)> _targetBuffer = new List<(Character target, float distanceSqr)>(64);
	/// <summary>
	/// Caps dissolve uploads at about 30 per second: at 60 fps each frame adds about 0.0167 s, so
	/// SetAlpha runs on every second frame.
	/// </summary>
	private const float DISSOLVE_VISUAL_UPDATE_INTERVAL = 1f / 30f;

	/// <summary>
	/// Ascending order puts the nearest target first. Squared distances sort in the same order as
	/// real distances, so no square root is needed.
	/// </summary>
	private static int CompareTargetDistance((Character target, float distanceSqr) left, (Character target, float distanceSqr) right)
	{
		return left.distanceSqr.CompareTo(right.distanceSqr);
	}

    /// <summary>
    /// IDLE and MOVE are set by the Spine start event for the matching animation, while ATTACK and
    /// DEAD are set directly by Attack and Dead.
    /// </summary>
    public enum State
    {
        NONE,
        IDLE,
        MOVE,
        ATTACK,
        DEAD,
    }    

    public enum Direction
    {
        Right,
        Left
    }

    public enum Side
    {
        NONE,
        PLAYER,
        ENEMY,
    }

    public static int updateMilliSeconds = 10;
    public static float forcePerDuration = 0.1f;
    public static float skillForcePerDuration = 0.1f;

    /// <summary>
    /// Gives each character its own copy of the dissolve material, made on the first SetMaterial
    /// call, so fading one character does not fade others that share the asset.
    /// </summary>
    [System.Serializable]
    protected class SpineMaterials
    {
        public Material origin;
        public Material disolve;
        Material currentDisolve;
        
        public void SetMaterial(SkeletonAnimation ani, bool isDisolve)
        {
            // If either material is missing, nothing is overridden, the copy is never made, and
            // later SetDisolve calls do nothing.
            if (origin == null || disolve == null)
                return;

            if (currentDisolve == null && disolve != null)
                currentDisolve = new Material(disolve);

            // Clearing first keeps the override table to one entry, so repeated calls do not add
            // the same origin key twice.
            ani.CustomMaterialOverride.Clear();

            if (isDisolve)
                ani.CustomMaterialOverride.Add(origin, currentDisolve);
            else
                ani.CustomMaterialOverride.Add(origin, origin);
        }

        /// <summary>
        /// Before the first SetMaterial the copy is null and this call has no effect.
        /// </summary>
        public void SetDisolve(float fade)
        {
            if (currentDisolve != null)
                currentDisolve.SetFloat("_Fade", fade);
        }

        public void Dispose()
        {
            if (currentDisolve == null)
                return;

            // Destroy is deferred and meant for play mode; outside play mode the copy is destroyed
            // immediately instead.
            if (Application.isPlaying)
                Destroy(currentDisolve);
            else
                DestroyImmediate(currentDisolve);

            // Dropping the reference lets a later SetMaterial build a fresh copy.
            currentDisolve = null;
        }
    }

    [SerializeField] protected bool isDebug = false;
    [SerializeField] protected SkeletonAnimation skeletonAnimation = null;
    [SerializeField] protected bool defaultDirectionLeft = false;
    /// <summary>
    /// These names are compared with the starting animation in AnimationState_Start to decide the
    /// state.
    /// </summary>
    [SpineAnimation] public string spineIdleKey = null;
    [SpineAnimation] public string spineMoveKey = null;
    [SpineAnimation] public string spineDeadKey = null;
    [SerializeField] protected HPObject hp;
    [SerializeField] protected Side side;
    [SerializeField] protected CharacterMove move;
    /// <summary>
    /// Radius used by HasChaseTarget.
    /// </summary>
    [SerializeField] protected float recognizeDistance;
    /// <summary>
    /// Effect key passed to UIManager to show damage numbers when the SHOW_DAMAGE option is on; an
    /// empty value shows none.
    /// </summary>
    [SerializeField] protected string damageNumEffect;

    /// <summary>
    /// Keeps Initialize to one run, so Spine handlers and the HP callback are added once even when
    /// Init runs again on a reused character.
    /// </summary>
    protected bool isInitialize = false;
    private Direction _direction = Direction.Right;

    [SerializeField] protected Transform shakeTr;
    [SerializeField] protected float shakeVal;
    [SerializeField] protected float shakeDuration;
    [SerializeField] protected BoxCollider2D boxCollider;
    [SerializeField] protected BoxCollider boxCollider3D;
    /// <summary>
    /// Non-null while a shake plays; hits that land during a shake do not start another, and the
    /// tween's OnComplete clears it.
    /// </summary>
    private Tweener shakeTweener = null;
    /// <summary>
    /// At most one multi-hit sequence runs; a new one stops the old.
    /// </summary>
    private Coroutine damageCoroutine;
    private Coroutine disolveCoroutine;
    [SerializeField] protected HPGaugeObject hpGaugeObj;

    [SerializeField] private Transform damageTransform;
    [SerializeField] private SpineMaterials spineMaterials;
    [SerializeField] private SpriteRenderer shadow = null;
    /// <summary>
    /// Extra sprites that fade with the skeleton and sort above its mesh in array order.
    /// </summary>
    [SerializeField] private SpriteRenderer[] sprites;
    [SerializeField] private MeshRenderer meshRenderer;

    public float movingSpeed;
    public bool IsAuto;
    public bool IsInvincible = false;

    /// <summary>
    /// When true, CrowdControl is ignored.
    /// </summary>
    [SerializeField] protected bool isCantControl = false;
    protected bool isCC = false;

    /// <summary>
    /// When true, Damage(double) also plays the "damages" animation.
    /// </summary>
    [SerializeField] private bool damageSpine = false;
    /// <summary>
    /// Last plane depth used for sorting; UpdateDepth only re-sorts when the depth differs from
    /// this.
    /// </summary>
    private float prePositionY;

    protected Coroutine updateCoroutine;

    public HPObject GetHp()
    {
        if(hp != null)
      {
          return hp;
      }


        return null;
    }

    /// <summary>
    /// Setting goes through Right or Left to flip the skeleton. Attack also changes the facing
    /// without using this setter.
    /// </summary>
    public Direction direction
    {
        get { return _direction; }
        set
        {
            _direction = value;
            switch (_direction)
            {
                case Direction.Right:
                    Right();
                    break;

                case Direction.Left:
                    Left();
                    break;
            }
        }
    }

    /// <summary>
    /// Resets the character for a spawn or reuse. Initialize runs first so move and the colliders
    /// are resolved before the speed is set.
    /// </summary>
    public virtual void Init()
    {
        Initialize();

        gameObject.SetActive(true);

        if (move != null)
            move.SetSpeed(movingSpeed);

        if(spineMaterials != null)
            spineMaterials.SetMaterial(skeletonAnimation, false);

        SetAlpha(1);

        hp.Set(1);

        if (hpGaugeObj != null)
            hpGaugeObj.Set(1);

        if(shadow != null)
            shadow.enabled = true;

        // Sorts by the current position at once, then records that depth, so the first UpdateDepth
        // only re-sorts after the character moves.
        if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.background != null)
            SetDepth(Singleton<BattleManager>.Instance.background.GetDepth(transform.position));

        prePositionY = BattlePlane.GetDepthPosition(transform.position);

        // Clears crowd control left over from an earlier life.
        CompleteCrowdControl();

        transform.localEulerAngles = Vector3.zero;

        // State becomes IDLE only when Spine fires the start event for the idle animation, not
        // inside Idle itself.
        Idle();
    }

    protected virtual void Initialize()
    {
        if (isInitialize)
            return;

        isInitialize = true;
        SpineBillboard.BindCharacterVisual(transform, skeletonAnimation.transform);

        skeletonAnimation.AnimationState.Event += AnimationState_Event;
        skeletonAnimation.AnimationState.Start += AnimationState_Start;
        skeletonAnimation.AnimationState.Complete += AnimationState_Complete;

        // Registers HPCallback so HP changes update the gauge and can trigger Dead.
        if (hp != null)
        {
            hp.InitCallback();
            hp.SetCallback(HPCallback);
        }

        // Falls back to components on the same GameObject when none were assigned in the
        // inspector.
        if (move == null)
        {
            move = GetComponent<CharacterMove>();
        }

        if (boxCollider == null)
        {
            boxCollider = GetComponent<BoxCollider2D>();
        }

        if (boxCollider3D == null)
        {
            boxCollider3D = GetComponent<BoxCollider>();
        }
    }

    /// <summary>
    /// GetType is compared exactly, so only an object whose runtime type is CharacterEnemy itself
    /// returns its id; all others return 0.
    /// </summary>
    public int ID
    {
        get
        {
            if (GetType() == typeof(CharacterEnemy))
            {
                return ((CharacterEnemy)this).GetId();
            }

            return 0;
        }
    }

    public State state {  get; protected set; } = State.NONE;
    
    protected virtual void AnimationState_Complete(TrackEntry trackEntry)
    {        
    }

    /// <summary>
    /// Resetting timeScale to 1 undoes the attack speed that Attack applied. Animations other than
    /// idle and move leave the state as the caller set it.
    /// </summary>
    private void AnimationState_Start(TrackEntry trackEntry)
    {
        if (trackEntry.Animation.Name == spineIdleKey)
        {
            skeletonAnimation.timeScale = 1;
            state = State.IDLE;
        }
        else if (trackEntry.Animation.Name == spineMoveKey)
        {
            skeletonAnimation.timeScale = 1;
            state = State.MOVE;
        }
    }

    private void AnimationState_Event(TrackEntry trackEntry, Spine.Event e)
    {
        if (e.String == "Hit")
        {
        }
        else if (e.String == "hit")
        {
        }
    }

    /// <summary>
    /// Returns early when already idle, so a looping idle is not restarted on every call.
    /// </summary>
    public virtual void Idle()
    {
        if (state == State.IDLE)
            return;

        skeletonAnimation.AnimationState.SetAnimation(0, spineIdleKey, true);
    }

	/// <summary>
	/// Replaces track 0 without changing state; only idle and move keys update state, through the
	/// start event.
	/// </summary>
	public void SetAnimation(string aniKey, bool loop)
	{
		skeletonAnimation.AnimationState.SetAnimation(0, aniKey, loop);
	}

	public void AddAnimation(string aniKey, bool loop, float delay)
	{
		skeletonAnimation.AnimationState.AddAnimation(0, aniKey, loop, delay);
	}

	/// <summary>
	/// An unknown key returns 0, so a caller waiting that long continues at once.
	/// </summary>
	public float GetAnimationDuration(string aniKey)
	{
		var animation = skeletonAnimation.Skeleton.Data.FindAnimation(aniKey);
		return animation != null ? animation.Duration : 0f;
	}

	/// <summary>
	/// With no mover nothing happens and the callback is not registered. The callback is added
	/// after the move has been started.
	/// </summary>
	public void Move(Vector2 target, UnityAction moveComplete = null)
    {
        move?.Move(target);

        if (moveComplete != null)
            move?.AddMovingCompleteAction(moveComplete);
    }

    /// <summary>
    /// Plays the move animation only; position changes come from Move(target).
    /// </summary>
    public void Move()
    {
        if (state == State.MOVE)
            return;

        skeletonAnimation.AnimationState.SetAnimation(0, spineMoveKey, true);
    }

    /// <summary>
    /// Faces the point from GetTargetPosition, and an equal x counts as left. timeScale scales
    /// playback: attackSpeed 2 plays a 1 s animation in 0.5 s. It goes back to 1 when idle or move
    /// starts.
    /// </summary>
    public void Attack(string aniKey, float range, float attackSpeed = 1)
    {
        state = State.ATTACK;

        var targetPos = GetTargetPosition(range);
        if (targetPos.x > transform.position.x)
            Right();
        else
            Left();

        skeletonAnimation.timeScale = attackSpeed;
        skeletonAnimation.AnimationState.SetAnimation(0, aniKey, false);
    }

    /// <summary>
    /// Simple damage path with no critical roll, passives or repeat hits. It requires a
    /// BattleManager instance whose isBattle is set.
    /// </summary>
    public virtual void Damage(double damage, string damageEffectPath = "")
    {
        if (!IsAlive || IsInvincible || !Singleton<BattleManager>.Instance.isBattle)
            return;

        if (hp != null)
            hp.Damage(damage);

        if(Singleton<OptionManager>.Instance.Get(OptionManager.Type.SHOW_DAMAGE))
        {
            if (!string.IsNullOrEmpty(damageNumEffect))
            {
                if (Singleton<UIManager>.HasInstance)
                {
                    Singleton<UIManager>.Instance.ShowEffect(damageNumEffect, transform.position, CharacterAttack.CRITICAL.Normal, damage);
                }                   
            }
        }

        if (!string.IsNullOrEmpty(damageEffectPath))
            Singleton<EffectManager>.Instance.GetEffect(damageEffectPath).Play(damageTransform.position);

        if(damageSpine)
            SpineDamage();

        // The OnComplete callback clears shakeTweener, which lets the next hit shake again.
        if (shakeTr != null)
        {
            if (shakeTweener == null)
            {
                shakeTweener = shakeTr.DOShakePosition(shakeDuration, shakeVal).OnComplete(() => shakeTweener = null);                
            }
        }
    }

    /// <summary>
    /// Full damage path. isStartDamage is true for the first hit; follow-up hits from DelayDamage
    /// pass false so they do not schedule more hits.
    /// </summary>
    public virtual void Damage(CharacterAttack.Data attackData, bool isStartDamage = true)
    {
        if (Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen)
            return;

        if (!IsAlive || IsInvincible || attackData == null)
            return;

        // In a DefenseStage, the player-side defense object is ignored by this overload.
        if (side == Side.PLAYER && Singleton<BattleManager>.HasInstance
            && Singleton<BattleManager>.Instance.type == BattleManager.Type.DefenseStage
            && Singleton<BattleManager>.Instance.GetDefenseObj() == this)
            return;


        CharacterAttack.CRITICAL criFlag = attackData.GetCri();
        double damage = attackData.GetDamage(criFlag);
        if (Singleton<PopupManager>.Instance.isMaxAttack)
        {
            damage = hp.Get();
        }

        //패시브 스킬 적용
        {
            // Normal attacks only notify the passive manager; active-skill attacks are scaled
            // instead.
            if (attackData.type == CharacterAttack.Type.NORMAL)
            {
                if (criFlag == CharacterAttack.CRITICAL.Normal)
                {
                    Singleton<PassiveSkillManager>.Instance.BasicNormalAttack();
                }
                else
                {
                    Singleton<PassiveSkillManager>.Instance.CriticaNormalAttack();

                }
            }
                
            if(attackData.type != CharacterAttack.Type.NORMAL)
            {
                if (criFlag != CharacterAttack.CRITICAL.Normal)
                {
                    // Example: a critical bonus of 50 gives ×1.5, and then an attack value of 1.2
                    // turns 1000 into 1000 × 1.5 × 1.2 = 1800.
                    damage *= 1 + (Singleton<PassiveSkillManager>.Instance.GetCriticalActiveSkillDamage() * 0.01);
                }

                damage *= Singleton<PassiveSkillManager>.Instance.GetActiveSkillAttackVal();
            }
        }

        if (side == Side.ENEMY)
        {
            // Boss enemies take a further multiplier from StatusManager.BossDamagePer.
            if(((CharacterEnemy)this)?.enemyType == Chart.EnemyType.Boss)
            {
                damage *= Singleton<StatusManager>.Instance.BossDamagePer;
            }
        }

        if (hp != null)
            hp.Damage(damage);


        if (Singleton<OptionManager>.Instance.Get(OptionManager.Type.SHOW_DAMAGE))
        {
            if (!string.IsNullOrEmpty(damageNumEffect))
            {
                if (Singleton<UIManager>.HasInstance)
                {
                    Singleton<UIManager>.Instance.ShowEffect(damageNumEffect, transform.position, criFlag, damage);
                }
            }
        }

        if (!string.IsNullOrEmpty(attackData.damageEffectPath))
        {
            var damageEffect = Singleton<EffectManager>.Instance.GetEffect(attackData.damageEffectPath);
            damageEffect.Play(damageTransform.position);

            if (direction == Direction.Right)
            {
                var scale = damageEffect.transform.localScale;
                damageEffect.transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
            }
        }


        // IsAlive is checked again because this hit may have been lethal. Starting a new sequence
        // stops the previous one, so only the latest attack's remaining hits land.
        if (IsAlive && isStartDamage && attackData.attackCount > 1)
        {
            if (damageCoroutine != null)
                StopCoroutine(damageCoroutine);
            damageCoroutine = StartCoroutine(DelayDamage(attackData));
        }
    }

    /// <summary>
    /// Stops pending hits and any running dissolve, then halts movement.
    /// </summary>
    public void CancelGuildPendingDamage()
    {
        if (damageCoroutine != null)
            StopCoroutine(damageCoroutine);
        damageCoroutine = null;

        if (disolveCoroutine != null)
            StopCoroutine(disolveCoroutine);
        disolveCoroutine = null;

        KillMoveTweenerForGuild();
    }

    private void KillMoveTweenerForGuild()
    {
        if (move != null)
            move.CancelGuildMovement();
        // DOKill(false) kills the transform's tweens without completing them, so the character
        // stays where it is.
        transform.DOKill(false);
    }

    /// <summary>
    /// Spreads the remaining attackCount − 1 hits evenly. With attackDuration 1.0 and attackCount
    /// 5, the delay is 0.25 and four more hits land at 0.25, 0.5, 0.75 and 1.0 s. The caller only
    /// starts this when attackCount &gt; 1, so the divisor is never zero.
    /// </summary>
    private IEnumerator DelayDamage(CharacterAttack.Data attackData)
    {
		var dataManager = Singleton<DataManager>.HasInstance ? Singleton<DataManager>.Instance : null;
		var skills = dataManager != null ? dataManager.GetTable<User.SkillData>("SkillData") : null;
		var delay = attackData.attackDuration / (attackData.attackCount - 1);
        for (int currentCount = 0; IsAlive && currentCount < attackData.attackCount - 1; currentCount++)
		{
			yield return Yielders.Get(delay);

            // Stops if the character died, the DataManager is gone, or the SkillData table is no
            // longer the same object as at the start; the reference check detects that the table
            // was replaced.
            if (!IsAlive || skills == null || !Singleton<DataManager>.HasInstance
                || !ReferenceEquals(skills, Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData")))
                break;

            Damage(attackData, false);
		}

        // Cleared so the next multi-hit attack sees no running sequence.
        damageCoroutine = null;
    }

    /// <summary>
    /// The dissolve material goes on before the fade starts; a second Dead call restarts the fade
    /// from 1.
    /// </summary>
    public virtual void Dead()
    {
        state = State.DEAD;

		spineMaterials.SetMaterial(skeletonAnimation, true);        

        if (disolveCoroutine != null)
            StopCoroutine(disolveCoroutine);

        disolveCoroutine = StartCoroutine(Disolve());
    }

    /// <summary>
    /// ScaleX −1 mirrors the skeleton. defaultDirectionLeft flips the mapping for art drawn facing
    /// left.
    /// </summary>
    public void Left()
    {
        skeletonAnimation.skeleton.ScaleX = defaultDirectionLeft ? 1 : -1;
        _direction = Direction.Left;
    }

    public void Right()
    {
        skeletonAnimation.skeleton.ScaleX = defaultDirectionLeft ? -1 : 1;
        _direction = Direction.Right;
    }

    /// <summary>
    /// Ignored once DEAD, so Dead is triggered only once. A maxHP of 0 shows a full gauge;
    /// otherwise, for example, 250/1000 gives 0.25. Infinite HP never reaches Dead here.
    /// </summary>
    protected void HPCallback(double maxHP, double currentHP)
    {
        if (state == State.DEAD)
            return;

        if (hpGaugeObj != null)
        {
            hpGaugeObj.Set(0 == maxHP ? 1 : (float)currentHP / (float)maxHP);
        }

        if (!hp.isInfinite && currentHP <= 0)
        {
            Dead();
        }
    }

    /// <summary>
    /// Allocates an array sized to the hits found. It returns null without a battle manager, and an
    /// empty array when no target qualifies.
    /// </summary>
    public Character[] GetAttackTarget(float range, int count = 1)
    {
        if (Singleton<BattleManager>.HasInstance)
        {
            int length = CollectAttackTargets(range, count);
            Character[] targets = new Character[length];
            for (int i = 0; i < length; i++)
                targets[i] = _targetBuffer[i].target;
            return targets;
        }

        return null;
    }

    public virtual Character[] GetAttackTarget(float range, float angle, float angleRange, int count = 1)
    {
        if (Singleton<BattleManager>.HasInstance)
        {
            int length = CollectAttackTargets(range, angle, angleRange, count);
            Character[] targets = new Character[length];
            for (int i = 0; i < length; i++)
                targets[i] = _targetBuffer[i].target;
            return targets;
        }

        return null;
    }

    /// <summary>
    /// Fills the caller's list instead of allocating and returns its count. The list is cleared
    /// even when no battle manager exists.
    /// </summary>
    public int GetAttackTargetsNonAlloc(float range, int count, List<Character> results)
    {
        results.Clear();
        if (Singleton<BattleManager>.HasInstance)
        {
            int length = CollectAttackTargets(range, count);
            for (int i = 0; i < length; i++)
                results.Add(_targetBuffer[i].target);
        }

        return results.Count;
    }

    public int GetAttackTargetsNonAlloc(float range, float angle, float angleRange, int count, List<Character> results)
    {
        results.Clear();
        if (Singleton<BattleManager>.HasInstance)
        {
            int length = CollectAttackTargets(range, angle, angleRange, count);
            for (int i = 0; i < length; i++)
                results.Add(_targetBuffer[i].target);
        }

        return results.Count;
    }

    /// <summary>
    /// One pass that keeps the closest enemy. Because of &gt;=, the first enemy found wins a tie.
    /// An enemy at exactly the same x passes the facing check in either direction.
    /// </summary>
    public bool TryGetNearestAttackTarget(float range, out Character target)
    {
        target = null;
        if (!Singleton<BattleManager>.HasInstance)
            return false;

        Vector2 origin = BattlePlane.ToPlane(transform.position);
        float rangeSqr = range * range;
        float nearestSqr = float.MaxValue;
        bool isRightSide = direction == Direction.Right;
        var enemies = Singleton<BattleManager>.Instance.GetEnemies();
        for (int i = 0; i < enemies.Count; i++)
        {
            Character enemy = enemies[i];
            if (!enemy.IsAlive)
                continue;

            Vector2 targetPosition = BattlePlane.ToPlane(enemy.transform.position);
            if (isRightSide ? targetPosition.x < origin.x : targetPosition.x > origin.x)
                continue;

            float distanceSqr = (targetPosition - origin).sqrMagnitude;
            if (distanceSqr > rangeSqr || distanceSqr >= nearestSqr)
                continue;

            nearestSqr = distanceSqr;
            target = enemy;
        }

        return target != null;
    }

    /// <summary>
    /// A count of 0 means no limit. With 5 enemies in range and count 3, the 3 nearest are kept.
    /// </summary>
    private int CollectAttackTargets(float range, int count)
    {
        Vector2 origin = BattlePlane.ToPlane(transform.position);
        float rangeSqr = range * range;
        bool isRightSide = direction == Direction.Right;
        _targetBuffer.Clear();

        var enemies = Singleton<BattleManager>.Instance.GetEnemies();
        for (int i = 0; i < enemies.Count; i++)
        {
            Character enemy = enemies[i];
            if (!enemy.IsAlive)
                continue;

            Vector2 targetPosition = BattlePlane.ToPlane(enemy.transform.position);
            // Facing right skips enemies to the left, and facing left skips enemies to the right.
            if (isRightSide ? targetPosition.x < origin.x : targetPosition.x > origin.x)
                continue;

            float distanceSqr = (targetPosition - origin).sqrMagnitude;
            if (distanceSqr <= rangeSqr)
                _targetBuffer.Add((enemy, distanceSqr));
        }

        _targetBuffer.Sort(CompareTargetDistance);
        return count == 0 ? _targetBuffer.Count : Mathf.Min(count, _targetBuffer.Count);
    }

    private int CollectAttackTargets(float range, float angle, float angleRange, int count)
    {
        Vector2 origin = BattlePlane.ToPlane(transform.position);
        float rangeSqr = range * range;
        bool isRightSide = direction == Direction.Right;
        _targetBuffer.Clear();

        var enemies = Singleton<BattleManager>.Instance.GetEnemies();
        for (int i = 0; i < enemies.Count; i++)
        {
            Character enemy = enemies[i];
            if (!enemy.IsAlive)
                continue;

            Vector2 targetPosition = BattlePlane.ToPlane(enemy.transform.position);
            if (isRightSide ? targetPosition.x < origin.x : targetPosition.x > origin.x)
                continue;

            float distanceSqr = (targetPosition - origin).sqrMagnitude;
            if (distanceSqr > rangeSqr)
                continue;

            // The cheaper distance test runs before the angle test; the angle from Util.GetAngle
            // must lie in the cone given by angle and angleRange.
            if (!BattleMeleeCone.Contains(Util.GetAngle(origin, targetPosition), angle, angleRange))
                continue;

            _targetBuffer.Add((enemy, distanceSqr));
        }

        _targetBuffer.Sort(CompareTargetDistance);
        return count == 0 ? _targetBuffer.Count : Mathf.Min(count, _targetBuffer.Count);
    }

    /// <summary>
    /// The base class reports no target; subclasses override this.
    /// </summary>
    public virtual bool HasAttackTarget()
    {
        return false;
    }

    /// <summary>
    /// Unlike the target collectors, this ignores facing and returns on the first living enemy in
    /// range.
    /// </summary>
    public virtual bool HasAttackTarget(float range)
    {
        if (Singleton<BattleManager>.HasInstance)
        {
            Vector2 origin = BattlePlane.ToPlane(transform.position);
            float rangeSqr = range * range;
            var enemies = Singleton<BattleManager>.Instance.GetEnemies();
            for (int i = 0; i < enemies.Count; i++)
            {
                Character enemy = enemies[i];
                if (!enemy.IsAlive)
                    continue;

                Vector2 targetPosition = BattlePlane.ToPlane(enemy.transform.position);
                if ((targetPosition - origin).sqrMagnitude <= rangeSqr)
                    return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Same test as HasAttackTarget(range), but uses recognizeDistance and cannot be overridden.
    /// </summary>
    public bool HasChaseTarget()
    {
        if (Singleton<BattleManager>.HasInstance)
        {
            Vector2 origin = BattlePlane.ToPlane(transform.position);
            float rangeSqr = recognizeDistance * recognizeDistance;
            var enemies = Singleton<BattleManager>.Instance.GetEnemies();
            for (int i = 0; i < enemies.Count; i++)
            {
                Character enemy = enemies[i];
                if (!enemy.IsAlive)
                    continue;

                Vector2 targetPosition = BattlePlane.ToPlane(enemy.transform.position);
                if ((targetPosition - origin).sqrMagnitude <= rangeSqr)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The player side picks the nearest living enemy regardless of range or facing, and returns
    /// its own position when none exists; it stands off at 90% of range. The enemy side aims at the
    /// defense object at full range in a DefenseStage, otherwise at the player character at 90% of
    /// range.
    /// </summary>
    public virtual Vector2 GetTargetPosition(float range)
    {
        if (Singleton<BattleManager>.HasInstance)
        {
            if (side == Side.PLAYER)
            {
                Vector2 origin = BattlePlane.ToPlane(transform.position);
                Character nearestEnemy = null;
                float nearestSqr = float.MaxValue;
                var enemies = Singleton<BattleManager>.Instance.GetEnemies();
                for (int i = 0; i < enemies.Count; i++)
                {
                    Character enemy = enemies[i];
                    if (!enemy.IsAlive)
                        continue;

                    float distanceSqr = (BattlePlane.ToPlane(enemy.transform.position) - origin).sqrMagnitude;
                    if (distanceSqr >= nearestSqr)
                        continue;

                    nearestSqr = distanceSqr;
                    nearestEnemy = enemy;
                }

                if (nearestEnemy == null)
                    return BattlePlane.ToPlane(transform.position);

                return CalculateTargetPosition(BattlePlane.ToPlane(nearestEnemy.transform.position), BattlePlane.ToPlane(transform.position), range * 0.9f);
            }
                
            if(Singleton<BattleManager>.Instance.type == BattleManager.Type.DefenseStage)
                return CalculateTargetPosition(BattlePlane.ToPlane(Singleton<BattleManager>.Instance.GetDefenseObj().transform.position), BattlePlane.ToPlane(transform.position), range);

            return CalculateTargetPosition(BattlePlane.ToPlane(Singleton<BattleManager>.Instance.GetPlayerCharacter().transform.position), BattlePlane.ToPlane(transform.position), range * 0.9f);
        }

        return Vector2.zero;
    }

    /// <summary>
    /// Steps attackDistance back from the second argument along the angle Util.GetAngle gives, in
    /// degrees, from the first to the second. Callers pass the other character first and this
    /// character second.
    /// </summary>
    protected Vector2 CalculateTargetPosition(Vector2 current, Vector2 target, float attackDistance)
    {
        var targetPosition = new Vector2(target.x - Mathf.Cos(Util.GetAngle(current, target) * Mathf.Deg2Rad) * attackDistance, target.y - Mathf.Sin(Util.GetAngle(current, target) * Mathf.Deg2Rad) * attackDistance);

        return targetPosition;
    }

    /// <summary>
    /// Unity's overloaded == makes a destroyed object compare equal to null, so it reports dead. An
    /// inactive object also counts as dead, which drops dissolved or pooled characters from every
    /// target search. A guild boss ledger overrides the HP percent.
    /// </summary>
    public bool IsAlive
    {
        get
        {
            if(this == null)
			{
                return false;
            }

            if (!gameObject.activeSelf)
                return false;

            if(hp != null)
            {
                if (hp.HasGuildBossLedger)
                    return hp.GuildBossIsAlive;

                return hp.isInfinite || hp.GetPercent() > 0f;
            }

            return true;
        }
    }

    /// <summary>
    /// Empty hook for subclasses.
    /// </summary>
    public virtual void FindEnemy()
    {
    }

    protected void UpdateDepth()
    {
        if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.background != null)
        {
            var depthPosition = BattlePlane.GetDepthPosition(transform.position);
            if (prePositionY != depthPosition)
            {
                SetDepth(Singleton<BattleManager>.Instance.background.GetDepth(depthPosition));
                prePositionY = depthPosition;
            }
        }
    }

    /// <summary>
    /// Runs once per frame at end of frame and ends when the character stops being alive.
    /// </summary>
    protected virtual IEnumerator CharacterUpdate()
    {
        while (IsAlive)
        {
            UpdateDepth();
            yield return Yielders.EndOfFrame;
        }
    }

    /// <summary>
    /// Falls back to the root position when no damage transform is set.
    /// </summary>
    public Vector3 GetDamagePosition()
    {
        if (damageTransform != null)
            return damageTransform.position;

        return transform.position;
    }

    /// <summary>
    /// Fade runs from 1 to 0 over about one second of frame time. The fade &lt;= 0 test forces a
    /// final SetAlpha(0) even between update steps. After that the object is deactivated and handed
    /// to the battle manager.
    /// </summary>
    private IEnumerator Disolve()
    {
        if (shadow != null)
            shadow.enabled = false;

        float fade = 1;
        float visualUpdateElapsed = 0f;
        spineMaterials.SetDisolve(fade);
        while (fade > 0)
        {
            // This death animation still reaches zero alpha over 1 second,
            // but only visible steps are uploaded to the spine batch mesh.
            yield return null;
            fade -= Time.deltaTime;
            if (fade < 0)
                fade = 0;

            visualUpdateElapsed += Time.deltaTime;
            if (fade <= 0f || visualUpdateElapsed >= DISSOLVE_VISUAL_UPDATE_INTERVAL)
            {
                SetAlpha(fade);
                visualUpdateElapsed = 0f;
            }
        }

        gameObject.SetActive(false);

        if (Singleton<BattleManager>.HasInstance)
        {
            Singleton<BattleManager>.Instance.PutCharacter(this);
        }

        disolveCoroutine = null;
    }

    /// <summary>
    /// Keeps each sprite's RGB and changes only its alpha, in step with the skeleton and the
    /// dissolve shader.
    /// </summary>
    private void SetAlpha(float alpha)
    {
        spineMaterials.SetDisolve(alpha);

        skeletonAnimation.skeleton.A = alpha;

        for (int i = 0; i < sprites.Length; i++)
        {
            sprites[i].color = new Color(sprites[i].color.r, sprites[i].color.g, sprites[i].color.b, alpha);
        }
    }

	/// <summary>
	/// Releases this character's copy of the dissolve material.
	/// </summary>
	private void OnDestroy()
	{
		spineMaterials?.Dispose();
	}

	/// <summary>
	/// The mesh sorts at depth and sprite i at depth + i + 1. With depth 10 and three sprites, they
	/// sort at 11, 12 and 13, above the skeleton.
	/// </summary>
	public void SetDepth(int depth)
    {
        if (meshRenderer != null)
            meshRenderer.sortingOrder = depth;

        for (int i = 0; i < sprites.Length; i++)
        {
            sprites[i].sortingOrder = depth + (i + 1);
        }
    }

    public void Force(float force, float angle)
    {
        move.Force(force, angle);
    }

    /// <summary>
    /// Ignored for characters that cannot be controlled or have no mover; isCC marks that crowd
    /// control is active until CompleteCrowdControl.
    /// </summary>
    public void CrowdControl(Vector2 target, float speed)
    {
        if (isCantControl || move == null)
            return;

        isCC = true;
        move.CrowdControl(target, speed);
    }

    public void CompleteCrowdControl()
    {
        isCC = false;
        if (move != null)
            move.CompleteCrowdControl();
    }

    public SkeletonDataAsset GetSkeletonDataAsset()
    {
        return skeletonAnimation.SkeletonDataAsset;
    }

    /// <summary>
    /// An unknown skin leaves the skeleton unchanged. Resetting slots to setup pose shows the new
    /// skin's attachments, and LateUpdate rebuilds the mesh now instead of next frame.
    /// </summary>
    public void SetSpineSkin(string skinName)
    {
        if (!skeletonAnimation.Skeleton.TrySetSkin(skinName))
            return;

        skeletonAnimation.Skeleton.SetSlotsToSetupPose();
        skeletonAnimation.LateUpdate();
    }

    /// <summary>
    /// Skips when "damages" is already playing, so rapid hits do not restart it. Clearing the
    /// tracks drops any queued entries before the damage animation plays and idle is queued to loop
    /// after a 0.4 s delay.
    /// </summary>
    public void SpineDamage()
    {
        if (skeletonAnimation.AnimationState.GetCurrent(0).Animation.Name == "damages")
            return;

        skeletonAnimation.AnimationState.ClearTracks();
        skeletonAnimation.AnimationState.SetAnimation(0, "damages", false);
        skeletonAnimation.AnimationState.AddAnimation(0, "idle", true, 0.4f);        
    }
}
