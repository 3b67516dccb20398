/*
 * Runs one player character's attack cycle, with every delay divided by the status manager's
 * attack speed. StartAttack waits for open guild combat, an expired cooldown and a target in
 * range. It then plays the animation and schedules a delayed hit, an effect and a completion as
 * coroutines. The completion calls Cool, and the countdown it starts gates the next StartAttack.
 * Hit gives each collected target the shared Data, whose GetCri and GetDamage roll the critical
 * tier and its damage, and it skips strikes whose stored combat generation is no longer current.
 */
using Spine.Unity;

using System.Collections;
using System.Collections.Generic;

using UniRx;
using UnityEngine;
using UnityEngine.Events;

public class CharacterAttack : MonoBehaviour {
    /// <summary>
    /// Generation stamp taken when an attack starts and checked by Hit; CancelGuildPendingCombat
    /// sets it to -1.
    /// </summary>
    private int guildAttackGeneration;

    public enum Type {
        NONE,
        NORMAL,
        SKILL,
        SKILL_DIRECTION,
        PROJECTILE
    }

    public enum CRITICAL {
        Normal,
        Critical,
        Critical_Upgrade,
        Critical_Upgrade2,
        Critical_Upgrade3,
    }

    [System.Serializable]
    public class Data {
        public Type type;
        public int id;

        public string aniKey;
        public double damage;
        public float damageRandomMin;
        public float damageRandomMax;
        public float cool;
        public float range;
        public float delayHit;
        public string damageEffectPath;
        public float camShake;
        public float camShakeDelay;
        public int attackCount;
        public float force;

        public float attackDuration;
        public string effectPath;
        public float effectDelay;
        public string soundPath;

        public float cri;
        public double criDamage;
        public float criUpgrade;
        public double criUpgradeDamage;
        public float criUpgrade2;
        public double criUpgrade2Damage;
        public float criUpgrade3;
        public double criUpgrade3Damage;
        public float attackSpeed;

        /// <summary>
        /// Rolls from the highest tier down and returns the first success, so a Critical_Upgrade3
        /// roll wins even if lower rolls would also pass; Normal comes back only when all four
        /// rolls fail.
        /// </summary>
        public CRITICAL GetCri() {
            if (Rand.Percent(criUpgrade3)) return CRITICAL.Critical_Upgrade3;
            if (Rand.Percent(criUpgrade2)) return CRITICAL.Critical_Upgrade2;
            if (Rand.Percent(criUpgrade)) return CRITICAL.Critical_Upgrade;
            if (Rand.Percent(cri)) return CRITICAL.Critical;
            return CRITICAL.Normal;
        }

        /// <summary>
        /// Scales the chosen tier's stored damage by a float from Random.Range between
        /// damageRandomMin and damageRandomMax, e.g. criDamage 200 with a roll of 1.1 gives 220; a
        /// value outside the five named tiers returns 1.
        /// </summary>
        public double GetDamage(CRITICAL cri) {
            float addDamage = Random.Range(damageRandomMin, damageRandomMax);
            switch(cri) {
                case CRITICAL.Normal:
                    return damage * addDamage;
                case CRITICAL.Critical:
                    return criDamage * addDamage;
                case CRITICAL.Critical_Upgrade:
                    return criUpgradeDamage * addDamage;
                case CRITICAL.Critical_Upgrade2:
                    return criUpgrade2Damage * addDamage;
                case CRITICAL.Critical_Upgrade3:
                    return criUpgrade3Damage * addDamage;
                default:
                    return 1;
            }
        }
    }

    [Header("Data")]
    [SerializeField] private Data data;
    public ReactiveProperty<float> currentCool;

    private Coroutine coolCoroutine;
    private Coroutine attackCoroutine;
    private Coroutine hitCoroutine;
    private Coroutine effectCoroutine;

    [SerializeField] private bool isDebug;
    [SerializeField] private CharacterPlayer character;

    /// <summary>
    /// Stops every coroutine on this component, cooldown included, and zeroes the cooldown so the
    /// next StartAttack is not held back; a Hit reached afterwards compares against -1 instead of
    /// the cancelled attack's generation.
    /// </summary>
    public void CancelGuildPendingCombat() {
        StopAllCoroutines();
        coolCoroutine = attackCoroutine = hitCoroutine = effectCoroutine = null;
        isAttack = false;
        guildAttackGeneration = -1;
        if(currentCool != null) {
            currentCool.Value = 0f;
        }
    }

    public float GetRange() {
        return data.range;
    }

    /// <summary>
    /// Restarts the countdown from data.cool, and does nothing while the character is missing or
    /// dead.
    /// </summary>
    public void Cool() {
        if(character == null || !character.IsAlive) return;
        if(coolCoroutine != null) {
            StopCoroutine(coolCoroutine);
        }
        coolCoroutine = StartCoroutine(CheckCool());
    }

    /// <summary>
    /// Lets StartAttack's cooldown check pass at once.
    /// </summary>
    public void CoolDown() {
        if (coolCoroutine != null) {
            StopCoroutine(coolCoroutine);
        }
        currentCool.Value = 0;
    }

    /// <summary>
    /// Counts data.cool down by frame time, e.g. 0.5 s at 60 frames a second takes about 30 frames;
    /// the loop also ends if the character dies, and the value is forced to 0 because the last
    /// subtraction usually lands below zero.
    /// </summary>
    private IEnumerator CheckCool() {
        currentCool.Value = data.cool;
        while(currentCool.Value > 0 && character != null && character.IsAlive) {
            yield return null;
            currentCool.Value -= Time.deltaTime;
        }

        currentCool.Value = 0;
        coolCoroutine = null;
    }

    /// <summary>
    /// Aborts a running attack-completion coroutine, clears isAttack and starts a full cooldown, so
    /// the first attack waits data.cool.
    /// </summary>
    public void Initialize() {
        if(attackCoroutine != null) {
            StopCoroutine(attackCoroutine);
        }
        isAttack = false;
        Cool();
    }

    /// <summary>
    /// Critical damages compound: each tier is the base times every multiplier up to that tier, so
    /// damage 100 with multipliers 2, 1.5 and 2 stores 200, 300 and 600.
    /// </summary>
    public void SetBasicDamage(float criRate, float criUpgradeRate, float criUpgrade2Rate, float criUpgrade3Rate, double damage, double criDamage, double criUpgradeDamage, double criUpgrade2Damage, double criUpgrade3Damage, float randomMin, float randomMax) {
        data.damage = damage;

        data.cri = criRate;
        data.criDamage = damage * criDamage;
        data.criUpgrade = criUpgradeRate;
        data.criUpgradeDamage = damage * criDamage * criUpgradeDamage;
        data.criUpgrade2 = criUpgrade2Rate;
        data.criUpgrade2Damage = damage * criDamage * criUpgradeDamage * criUpgrade2Damage;
        data.criUpgrade3 = criUpgrade3Rate;
        data.criUpgrade3Damage = damage * criDamage * criUpgradeDamage * criUpgrade2Damage * criUpgrade3Damage;
        data.damageRandomMin = randomMin;
        data.damageRandomMax = randomMax;
    }

    [SerializeField][Range(0, 1)] private float soundVolume = 1;
    public bool isAttack { get; private set; }

    public void StartAttack() {
        if(Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen) {
            return;
        }

        if(currentCool.Value > 0) {
            return;
        }

        if(!character.HasAttackTarget(data.range)) {
            return;
        }

        // The generation is captured only once the attack starts, so a rejected call keeps the
        // one of the pending hit, and Hit later compares against it.
        guildAttackGeneration = BattleManager.CurrentGuildCombatGeneration;
        isAttack = true;

        // Speed divides the hit delay and the duration, e.g. speed 2 turns a 0.4 s delayHit into
        // 0.2 s; the effect delay is not divided, only its play speed uses this value.
        float attackSpeed = (float)Singleton<StatusManager>.Instance.ActualAttackSpeed;

        character.Attack(data.aniKey, data.range, attackSpeed);

        if(data.delayHit > 0) {
            if(hitCoroutine != null) {
                StopCoroutine(hitCoroutine);
            }
            hitCoroutine = StartCoroutine(DelayHit(data.delayHit / attackSpeed));
        }

        if(!string.IsNullOrEmpty(data.effectPath)) {
            if(effectCoroutine != null) {
                StopCoroutine(effectCoroutine);
            }
            effectCoroutine = StartCoroutine(DelayEffect(attackSpeed));
        }

        // The cooldown becomes one second over attack speed (speed 2 gives 0.5 s) and starts
        // counting only when the attack completes.
        data.cool = 1 / attackSpeed;

        if (!string.IsNullOrEmpty(data.soundPath)) {
            Singleton<SoundManager>.Instance.PlayEffect(gameObject, data.soundPath, soundVolume);
        }

        if (attackCoroutine != null) {
            StopCoroutine(attackCoroutine);
        }

        attackCoroutine = StartCoroutine(CheckAttackComplete(data.attackDuration / attackSpeed));
    }

    /// <summary>
    /// Starts the cooldown after the scaled duration and goes idle only when no skill is active.
    /// </summary>
    IEnumerator CheckAttackComplete(float complete) {
        yield return Yielders.Get(complete);

        Cool();
        isAttack = false;

        if (!character.IsActiveSkill()) {
            character.Idle();
        }

        attackCoroutine = null;
    }

    IEnumerator DelayEffect(float attackSpeed) {
        yield return Yielders.Get(data.effectDelay);

        EffectSprite effect = (EffectSprite)Singleton<EffectManager>.Instance.GetEffect(data.effectPath);
        // Direction 0 plays the effect as is; any other direction mirrors it on x.
        effect.SetSpeedPlay(character.transform.position, (int)character.direction == 0 ? Vector3.one : new Vector3(-1, 1, 1), attackSpeed);

        effectCoroutine = null;
    }

    IEnumerator DelayHit(float delay) {
        yield return Yielders.Get(delay);

        // isAttack is cleared when the attack completes or is cancelled, so a hit whose delay
        // outlasts the attack is dropped.
        if(isAttack) {
            Hit();
        }

        hitCoroutine = null;
    }

    /// <summary>
    /// Reused by every Hit rather than allocating a new list.
    /// </summary>
    private readonly List<Character> attackTargets = new List<Character>(64);

    public void Hit() {  
        if(!BattleManager.IsGuildCombatGenerationCurrent(guildAttackGeneration)) {
            return;
        }
        if (data.camShake > 0 && Singleton<BattleManager>.HasInstance) {
            Singleton<BattleManager>.Instance.ShakeCam(data.camShake);
        }

        // A basic attack count of 0 still strikes one target.
        int limit = Singleton<StatusManager>.Instance.BasicAttackCount;
        if(limit == 0) {
            limit = 1;
        }
        character.GetAttackTargetsNonAlloc(data.range, limit, attackTargets);

        for(int i = 0; i < attackTargets.Count; i++) {
            Character attackCharacter = attackTargets[i];
            if (data.force > 0) {
                // Pushes each target along the angle from the attacker to it, converted from
                // degrees to radians.
                attackCharacter.Force(data.force, Util.GetAngle(transform.position , attackCharacter.transform.position) * Mathf.Deg2Rad);
            }

            attackCharacter.Damage(data, true);
        }
    }
}
