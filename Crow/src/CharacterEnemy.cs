/*
 * Runs one enemy's battle behaviour. SetData copies chart values into health, damage, range and
 * attack speed. Init then starts the per-frame update loop at once for priority enemies, while
 * others start it on their first Damage. Each frame the loop calls FindEnemy, which attacks or
 * approaches the chase target, or passes a newly seen player to the battle group. An attack starts
 * its cooldown only after its duration, and its delayed Hit lands if the enemy is still attacking
 * and the target still in range; Dead shows drops and routes rewards by enemy and battle type.
 */
using Spine.Unity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class CharacterEnemy : Character {
    [SpineAnimation] public string attackAniKey;
    [SerializeField] protected double damage;
    [SerializeField] protected float attackCool;
    [SerializeField] protected float attackRange;
    [SerializeField] protected float attackDelayHit;
    [SerializeField] protected string attackDamageEffectPath;
    [SerializeField] protected float attackForce;

    [SerializeField] protected float attackDuration;
    [SerializeField] protected string attackEffectPath;
    [SerializeField] protected float attackEffectDelay;
    [SerializeField] protected string attackSoundPath;
    [SerializeField] protected float attackCamShake;

    bool isPatrol = false;
    [SerializeField] private float patrolDelay = 1;
    [SerializeField] private float damageShowDuration = 0.2f;
    /// <summary>
    /// Generation stamp taken at StartAttack and checked in Hit; -1 after CancelGuildPendingCombat.
    /// </summary>
    private int guildAttackGeneration;
    Chart.EnemyData enemyData;
    BattleGroup group;
    float attackSpeed;
    private const string fieldCoinResourceName = "field_coin";

    Character chaseCharacter;

    Vector2 patrolStartPosition;

    Coroutine patrolCoroutine;
    /// <summary>
    /// True once the update loop has been started, so Damage starts it only once for enemies Init
    /// left passive.
    /// </summary>
    private bool isAttackCoroutine;
    /// <summary>
    /// Reused across deaths: rewardBuffer holds a non-boss enemy's rewards, expensiveRewards the
    /// subset whose type the analytics manager lists as expensive.
    /// </summary>
    private readonly List<CostItem.Data> expensiveRewards = new List<CostItem.Data>(4);
    private readonly List<CostItem.Data> rewardBuffer = new List<CostItem.Data>(8);

    /// <summary>
    /// Stops only the hit, effect and attack-completion coroutines; cooldown, patrol and damage
    /// flash keep running. The generation is reset before the base class drops its pending damage.
    /// </summary>
    public void CancelGuildPendingCombat() {
        if(hitCoroutine != null) {
            StopCoroutine(hitCoroutine);
        }
        if(effectCoroutine != null) {
            StopCoroutine(effectCoroutine);
        }
        if(attackCoroutine != null) {
            StopCoroutine(attackCoroutine);
        }
        hitCoroutine = effectCoroutine = attackCoroutine = null;
        guildAttackGeneration = -1;
        CancelGuildPendingDamage();
    }

    /// <summary>
    /// Both a 2D and a 3D body become dynamic when IsEnemyDynamicRigidbody is set and kinematic
    /// otherwise; without a battle manager the prefab's setting stays.
    /// </summary>
    private void Awake() {
        Rigidbody2D body = GetComponent<Rigidbody2D>();
        Rigidbody enemyBody = GetComponent<Rigidbody>();
        if (Singleton<BattleManager>.HasInstance && body != null) {
            body.bodyType = Singleton<BattleManager>.Instance.IsEnemyDynamicRigidbody ? RigidbodyType2D.Dynamic : RigidbodyType2D.Kinematic;
        }
        if(Singleton<BattleManager>.HasInstance && enemyBody != null) {
            enemyBody.isKinematic = !Singleton<BattleManager>.Instance.IsEnemyDynamicRigidbody;
        }
    }

    /// <summary>
    /// Falls back to None before SetData, so Dead's boss checks treat an enemy without data as
    /// non-boss.
    /// </summary>
    public Chart.EnemyType enemyType {
        get {
            if(enemyData != null && enemyData.info != null) {
                return enemyData.info.Enemy_Type;
            }
            return Chart.EnemyType.None;
        }
    }

    public int GetId() {
        if(enemyData != null) {
            return enemyData.enemyId;
        }
        return 0;
    }

    /// <summary>
    /// data.info must not be null. Normal enemies get hp scaled by EnemyHpDownPer, every other type
    /// by BossHpDownPer.
    /// </summary>
    public void SetData(Chart.EnemyData data, BattleGroup group = null) {
        enemyData = data;
        if (data.info.Enemy_Type == Chart.EnemyType.Normal) {
            hp.Set(data.hp * Singleton<StatusManager>.Instance.EnemyHpDownPer);

        } else {
            hp.Set(data.hp * Singleton<StatusManager>.Instance.BossHpDownPer);
        }
        this.group = group;
        // A non-positive chart attack speed falls back to 1, so later divisions by attackSpeed
        // never divide by zero.
        attackSpeed = data.info.Attack_Speed > 0 ? data.info.Attack_Speed : 1;

        damage = data.damage;
        attackRange = data.info.Attack_Range;
        // isCantControl is the negation of the chart's CrowdControl_Type flag.
        isCantControl = data.info.CrowdControl_Type ? false : true;
        recognizeDistance = data.info.Chase_Range;

        // IdleRankStage battles keep the prefab scale instead of the chart scale.
        if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.type != BattleManager.Type.IdleRankStage) {
            transform.localScale = new Vector3(data.info.Enemy_Scale, data.info.Enemy_Scale, 1);
        }

    }

    /// <summary>
    /// Resets to idle with no target and starts a full cooldown, so the first attack after Init
    /// waits attackCool / attackSpeed.
    /// </summary>
    public override void Init() {
        base.Init();
        if (updateCoroutine != null) {
            StopCoroutine(updateCoroutine);

        }
        // Priority enemies look for targets at once; others stay passive until Damage starts the
        // loop.
        if (enemyData != null && enemyData.info.Priority_Type) {
            isAttackCoroutine = true;
            updateCoroutine = StartCoroutine(CharacterUpdate());
        } else {
            isAttackCoroutine = false;
        }
        chaseCharacter = null;

        state = State.IDLE;

        Cool();
    }

    public List<CostItem.Data> GetRewards() {
        return enemyData.GetRewardDatas();
    }

    /// <summary>
    /// A guild boss preview death handled by the battle manager skips all reward handling.
    /// </summary>
    public override void Dead() {
        base.Dead();
        if (!Singleton<BattleManager>.HasInstance) return;
        if (Singleton<BattleManager>.Instance.HandleGuildBossPreviewDeath(this)) return;

        List<CostItem.Data> rewards;
        // Bosses use GetRewardDatas; others fill the shared rewardBuffer, so the list handed on
        // below is the same object on every death.
        if (this.enemyType == Chart.EnemyType.Boss) {
            rewards = enemyData.GetRewardDatas();
        } else {
            enemyData.FillRewardDatas(rewardBuffer);
            rewards = rewardBuffer;
        }
        // Drop effects appear only with SHOW_REWARD on and skip any cost type in the battle
        // manager's skipDrop set.
        if(Singleton<OptionManager>.Instance.Get(OptionManager.Type.SHOW_REWARD)) {
            for(int i = 0; i < rewards.Count; i++) {
                if(!Singleton<BattleManager>.Instance.skipDrop.Contains(rewards[i].costType)) {
                    EffectCoinDrop effect = (EffectCoinDrop)Singleton<EffectManager>.Instance.GetEffect(fieldCoinResourceName);
                    effect.SetDataPlay(rewards[i], transform.position);
                }
            }
        }

        if (group != null) {
            group.Dead(this);
        }

        Singleton<BattleManager>.Instance.EnemyKill(this);

        // Bosses hand the whole list to BossKill; in Normal battles rewards are queued through the
        // battle manager, and in any other battle type they are charged directly.
        if(enemyType == Chart.EnemyType.Boss) {
            Singleton<BattleManager>.Instance.BossKill(rewards);

        } else {
            if(Singleton<BattleManager>.Instance.type == BattleManager.Type.Normal) {
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewards, 6);
                expensiveRewards.Clear();
                for(int i = 0; i < rewards.Count; i++) {
                    if(Singleton<FirebaseManager>.Instance.expensiveType.Contains(rewards[i].costType)) {
                        expensiveRewards.Add(rewards[i]);
                    }
                }

                // If any expensive reward dropped, one analytics event records those rewards and
                // only the rest are queued; with none, every reward is queued.
                if(expensiveRewards.Count > 0) {
                    FirebaseManager.RewardLog log = Util.GetFBRewardLog(expensiveRewards);
                    Singleton<FirebaseManager>.Instance.Log("log_map_drop_sp", new FirebaseManager.LogParam("idx", Singleton<BattleManager>.Instance.currentStage.ToString()), new FirebaseManager.LogParam("reward_type", log.types), new FirebaseManager.LogParam("before_quan", log.before), new FirebaseManager.LogParam("reward_quan", log.amount), new FirebaseManager.LogParam("after_quan", log.after));

                    for(int i = 0; i < rewards.Count; i++) {
                        if(!Singleton<FirebaseManager>.Instance.expensiveType.Contains(rewards[i].costType)) {
                            Singleton<BattleManager>.Instance.QueueEnemyReward(rewards[i]);
                        }
                    }

                }else {

                    for (int i = 0; i < rewards.Count; i++) {
                        Singleton<BattleManager>.Instance.QueueEnemyReward(rewards[i]);
                    }
                }

                expensiveRewards.Clear();
            }else {
                Singleton<FirebaseManager>.Instance.CheckFirstGetEquipment(rewards, 3);
                Singleton<DataManager>.Instance.ChargeCost(rewards);
            }
        }
    }

    /// <summary>
    /// Clearing isPatrol makes a pending DelayPatrol and any PatrolComplete callback do nothing;
    /// the target is set only when a battle manager exists.
    /// </summary>
    public void ChasePlayer(Character target) {
        isPatrol = false;
        move.Stop();
        if(Singleton<BattleManager>.HasInstance == true)
            chaseCharacter = target;
    }

    /// <summary>
    /// After a random wait up to patrolDelay, DelayPatrol moves to a random point within a tenth of
    /// Chase_Range around the spot recorded here, and PatrolComplete repeats this while isPatrol
    /// holds; Chase_Range 20 keeps each step within 2 units.
    /// </summary>
    public void Patrol() {
        isPatrol = true;
        patrolStartPosition = BattlePlane.ToPlane(transform.position);
        if (patrolCoroutine != null) {
            StopCoroutine(patrolCoroutine);
        }
        patrolCoroutine = StartCoroutine(DelayPatrol());
    }

    private void PatrolComplete() {

        if (!isPatrol) {
            return;
        }

        if (patrolCoroutine != null) {
            StopCoroutine(patrolCoroutine);
        }
        patrolCoroutine = StartCoroutine(DelayPatrol());
    }

    /// <summary>
    /// With a chase target it does nothing mid-attack, tries StartAttack within attackRange on the
    /// battle plane (which may still refuse on cooldown or CC), and otherwise moves toward
    /// GetTargetPosition. Without one, a target within recognizeDistance goes to the group, if the
    /// enemy has one.
    /// </summary>
    public override void FindEnemy() {
        if(isDebug) Debug.Log("FindEnemy   " + (chaseCharacter) + " | " + recognizeDistance);
        if (chaseCharacter != null) {
            if(state == State.ATTACK) {
                return;
            }

            if(BattlePlane.Distance(transform.position, chaseCharacter.transform.position) <= attackRange) {
                StartAttack();

            }else {
                move.Move(GetTargetPosition(attackRange));
            }

        } else {

            if(GetTarget(recognizeDistance) != null && group != null) {
                group.AddChaseTarget(GetTarget(recognizeDistance));
            }

        }
    }

    /// <summary>
    /// Holds the full cooldown until it ends and then drops to 0; it is not counted down frame by
    /// frame.
    /// </summary>
    float currentCool;
    Coroutine coolCoroutine;
    public void Cool() {
        if (coolCoroutine != null) {
            StopCoroutine(coolCoroutine);
        }
        coolCoroutine = StartCoroutine(CheckCool());
    }

    Coroutine hitCoroutine;
    Coroutine effectCoroutine;
    Coroutine attackCoroutine;
    public void StartAttack() {
        if(Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen) {
            return;
        }
        // Crowd control blocks starting a new attack.
        if(isCC) {
            return;
        }

        if (currentCool > 0) {
            return;
        }

        if(!HasAttackTarget(attackRange)) {
            return;
        }

        // The generation is captured only once the attack starts, so a rejected call keeps the
        // one of the pending hit.
        guildAttackGeneration = BattleManager.CurrentGuildCombatGeneration;
        Attack(attackAniKey, attackRange, attackSpeed);
        
        if(attackDelayHit > 0) {
            if(hitCoroutine != null) {
                StopCoroutine(hitCoroutine);
            }
            // Hit delay, effect delay and duration are all divided by attackSpeed, e.g.
            // attackDelayHit 0.6 at speed 1.5 fires after 0.4 s.
            hitCoroutine = StartCoroutine(DelayHit(attackDelayHit / attackSpeed));
        }

        if(!string.IsNullOrEmpty(attackEffectPath)) {
            if(effectCoroutine != null) {
                StopCoroutine(effectCoroutine);
            }
            effectCoroutine = StartCoroutine(DelayEffect(attackSpeed));
        }

        if (!string.IsNullOrEmpty(attackSoundPath)) {
            Singleton<SoundManager>.Instance.PlayEffect(gameObject, attackSoundPath, 1f);
        }

        if (attackCoroutine != null) {
            StopCoroutine(attackCoroutine);
        }
        attackCoroutine = StartCoroutine(CheckAttackComplete(attackDuration / attackSpeed));
    }

    public void Hit() {
        if(!BattleManager.IsGuildCombatGenerationCurrent(guildAttackGeneration)) {
            return;
        }
        if(!IsAlive) {
            return;
        }
        if(attackCamShake > 0 && Singleton<BattleManager>.HasInstance) {
            Singleton<BattleManager>.Instance.ShakeCam(attackCamShake);
        }

        // Range is checked again at hit time, so a target that left during the wind-up takes no
        // damage. The push angle runs from this enemy toward the battle manager's player
        // character.
        if(chaseCharacter != null && BattlePlane.Distance(chaseCharacter.transform.position, transform.position) <= attackRange) {
            if(attackForce > 0) {
                chaseCharacter.Force(attackForce, Util.GetAngle(transform.position, Singleton<BattleManager>.Instance.GetPlayerCharacter().transform.position) * Mathf.Deg2Rad);
            }

            chaseCharacter.Damage(damage, attackDamageEffectPath);
        }
    }

    protected override IEnumerator CharacterUpdate() {
        if(isDebug) Debug.Log("CharacterUpdate  " + IsAlive);
        // Depth updates every frame until death, but FindEnemy runs only while the battle manager
        // reports a battle and the enemy is in auto mode.
        while(IsAlive) {
            UpdateDepth();
            if(Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.isBattle && IsAuto) { 
                FindEnemy();
            }
            yield return null;
        }

        updateCoroutine = null;
    }

    public override bool HasAttackTarget() {
        return HasAttackTarget(attackRange);
    }

    public override bool HasAttackTarget(float range) {
        // The target must exist, be alive and lie within range measured on the battle plane.
        return chaseCharacter != null && chaseCharacter.IsAlive && BattlePlane.Distance(transform.position, chaseCharacter.transform.position) <= range;
    }

    /// <summary>
    /// DefenseStage battles return the defense object at any distance; elsewhere the player is
    /// returned only within range, and null when absent or without a battle manager.
    /// </summary>
    public Character GetTarget(float range) {
        if(Singleton<BattleManager>.HasInstance) {
            if(Singleton<BattleManager>.Instance.type == BattleManager.Type.DefenseStage) {
                return Singleton<BattleManager>.Instance.GetDefenseObj();
            }
            if(Singleton<BattleManager>.Instance.GetPlayerCharacter() != null && BattlePlane.Distance(Singleton<BattleManager>.Instance.GetPlayerCharacter().transform.position, transform.position) <= range) {
                return Singleton<BattleManager>.Instance.GetPlayerCharacter();
            }
        }
        return null;
    }

    IEnumerator CheckCool() {
        // E.g. attackCool 2 at attack speed 1.25 blocks attacks for 1.6 s.
        currentCool = attackCool / attackSpeed;
        yield return Yielders.Get(currentCool);
        currentCool = 0;
        coolCoroutine = null;
    }

    IEnumerator DelayPatrol() {
        float delay = Random.Range(0, patrolDelay);
        yield return Yielders.Get(delay);
        if(isPatrol) {
            move.AddMovingCompleteAction(PatrolComplete);
            Vector2 target = patrolStartPosition + (Random.insideUnitCircle * enemyData.info.Chase_Range * 0.1f);
            move.Move(target);
        }

        patrolCoroutine = null;
    }

    IEnumerator CheckAttackComplete(float complete) {
        yield return Yielders.Get(complete);

        // Because the cooldown starts only now, attacks are spaced by attackDuration / attackSpeed
        // plus attackCool / attackSpeed.
        Cool();
        Idle();

        attackCoroutine = null;
    }

    IEnumerator DelayEffect(float attackSpeed) {
        yield return Yielders.Get(attackEffectDelay / attackSpeed);

        EffectSprite effect = (EffectSprite)Singleton<EffectManager>.Instance.GetEffect(attackEffectPath);
        // Direction 0 plays the effect as is; other directions mirror it on x.
        effect.SetSpeedPlay(transform.position, (int)direction == 0 ? Vector3.one : new Vector3(-1, 1, 1), attackSpeed);

        effectCoroutine = null;
    }

    IEnumerator DelayHit(float delay) {
        yield return Yielders.Get(delay);

        // The hit lands only if the enemy is still in the ATTACK state when the delay ends, so an
        // attack left for another state deals no damage.
        if(state == State.ATTACK) {
            Hit();
        }

        hitCoroutine = null;
    }

    [SerializeField] private Character.SpineMaterials hitMaterials;
    Coroutine damageCoroutine;
    public override void Damage(CharacterAttack.Data attackData, bool isStartDamage = true) {
        // Non-priority enemies begin their update loop on the first hit, so they start looking for
        // targets once attacked.
        if(!isAttackCoroutine) {
            isAttackCoroutine = true;
            StartCoroutine(CharacterUpdate());
        }
        base.Damage(attackData, isStartDamage);

        if(damageShowDuration > 0) {
            if(damageCoroutine != null) {
                StopCoroutine(damageCoroutine);
            }
            damageCoroutine = StartCoroutine(ShowDamageObj());
        }
        
    }

    /// <summary>
    /// Calls SetMaterial with false, then with true after the end of the frame, and with false
    /// again after damageShowDuration; a new hit stops the old coroutine, so the flash restarts
    /// from the false call.
    /// </summary>
    IEnumerator ShowDamageObj() {

        hitMaterials.SetMaterial(skeletonAnimation, false);

        yield return Yielders.EndOfFrame;

        hitMaterials.SetMaterial(skeletonAnimation, true);

        yield return Yielders.Get(damageShowDuration);

        hitMaterials.SetMaterial(skeletonAnimation, false);

        damageCoroutine = null;
    }
}
