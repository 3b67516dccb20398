/*
 * Runs one active skill of a player character. SetAttackData fills attackData from the skill row
 * and StatusManager stats, the state getter reports whether the skill can fire, and DoSkill
 * applies its effect by type (melee hits, projectiles, explosions or scripted moves) and starts
 * the effect, sound and completion coroutines. A skillGeneration counter changes on each cast, on
 * completion and on cancellation, and each delayed callback or coroutine that captured an older
 * value stops itself, so leftovers of one cast never act on the next. Cool or ContinueCool starts
 * a coroutine that drives currentCool to zero frame by frame. SetCharacter must run before DoSkill
 * and before state is read during a battle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CharacterSkill : MonoBehaviour
{
    /// <summary>
    /// Animation steps passed to the character on cast; their summed durations set how long the
    /// cast lasts, the default sound-repeat window and the cast hum length.
    /// </summary>
    [SerializeField] private CharacterSkill.AnimationData[] animationDatas;
    /// <summary>
    /// When zero or less, RepeatSkillSound spreads the repeats over the summed animation duration
    /// instead.
    /// </summary>
    [SerializeField] private float soundRepeatDuration = 0f;
    /// <summary>
    /// Total plays of the cast sound, including the first one in DoSkill; values below 1 are
    /// treated as 1.
    /// </summary>
    [SerializeField] private int soundRepeatCount = 1;
    [SerializeField] private string finishSoundPath;
    /// <summary>
    /// When set, DoSkill skips the cast sound and hum, and the four-shot DelayProjectile holds the
    /// hum until the first projectile leaves.
    /// </summary>
    [SerializeField] private bool soundOnProjectileLaunch;
    /// <summary>
    /// Seconds of cooldown left; observers of the reactive property see every per-frame decrement
    /// from CheckCool.
    /// </summary>
    public UniRx.ReactiveProperty<float> currentCool = new UniRx.ReactiveProperty<float>();
    public CharacterAttack.Data attackData;
    [SerializeField] private bool isDebug;
    public enum DragType 
    {
        None = 0,
        Direction = 1,
        Angle = 2,
        Point = 3,

    }
    public CharacterSkill.DragType dragType;
    public enum Type
    {
        Melee = 0,
        MeleeShoot = 1,
        Shoot = 2,
        Move = 3,
        Summon = 4,
        Target_Move_Continue,
    }

    public CharacterSkill.Type type;

    private CharacterPlayer character;
    [SerializeField] private string projectilePath;
    [SerializeField] private int projectileCount;
    [SerializeField] private float projectileDelay;
    [SerializeField] private string explosionPath;
    [SerializeField] private bool spawnPositionFrom;
    [SerializeField] private bool rotateToTarget;
    public enum ExplosionRotationAxis
    {
        ZAxis = 0,
        YAxis = 1,
    }
    [SerializeField] private CharacterSkill.ExplosionRotationAxis explosionRotationAxis;
    public enum State
    {
        None = 0,
        Cool = 1,
        NoneTarget = 2,
        Ready = 3,
        Active = 4,
        OverMP = 5
    }
    /// <summary>
    /// The cheat bypasses the cooldown and MP checks in state, makes Cool clear the cooldown at
    /// once, and skips the post-cast wait in CheckComplete.
    /// </summary>
    public static bool IsSkillCheatEnabled =>
        Singleton<PopupManager>.HasInstance && Singleton<PopupManager>.Instance.isSkillCheat;
    /// <summary>
    /// Checks run in priority order, so a skill that is both cooling and short on MP reports Cool;
    /// with the cheat on, a cooling skill can still report Active, NoneTarget or Ready. The target
    /// check runs only while a BattleManager exists and reads the character field, so SetCharacter
    /// must have run.
    /// </summary>
    public CharacterSkill.State state
    {
        get
        {
            if (this.isDebug)
            {
                Debug.Log(this.attackData?.ToString() + " | " + this.currentCool.Value.ToString() + " | " + this.isActive.ToString() + " | " + Singleton<BattleManager>.HasInstance.ToString());
            }
           
            if (this.attackData == null)
            {
                return CharacterSkill.State.None;
            }
         
            if (!CharacterSkill.IsSkillCheatEnabled && this.currentCool.Value > 0f)
            {
                return CharacterSkill.State.Cool;
            }
           
            if (this.isActive)
            {
               
                return CharacterSkill.State.Active;
            }
            
            if (Singleton<BattleManager>.HasInstance && !this.character.HasAttackTarget(this.attackData.range))
            {
                return CharacterSkill.State.NoneTarget;
            }

            if (!CharacterSkill.IsSkillCheatEnabled && (double)this.consumeMp > (double)this.character.GetMP())
            {
                return CharacterSkill.State.OverMP;
            }
            return CharacterSkill.State.Ready;
        }
    }
    public bool distanceMax;
    /// <summary>
    /// MP cost compared against the character's MP in state; set from the skill data in
    /// SetAttackData.
    /// </summary>
    public double consumeMp;
    /// <summary>
    /// Seconds CheckComplete waits after a cast finishes before marking the character ready for
    /// another skill.
    /// </summary>
    private float nextSkillCool;
    public void SetCharacter(CharacterPlayer character)
    {
        this.character = character;
    }
    /// <summary>
    /// Stays true from the end of DoSkill through the post-cast wait in CheckComplete, which clears
    /// the handle only at its very end.
    /// </summary>
    public bool IsCompleting => this.skillCoroutine != null;
    public bool isActive { get; private set; }
    public Chart.SkillAttribute property { get; private set; }
    public string PreloadEffectPath => attackData?.effectPath;
    public string PreloadSoundPath => attackData?.soundPath;
    public string PreloadFinishSoundPath => finishSoundPath;
    public string PreloadProjectilePath => projectilePath;
    public string PreloadExplosionPath => explosionPath;
    /// <summary>
    /// Count to preload for the projectile path. Skill id 13000 reports 4, the count its Shoot path
    /// passes to DelayProjectile. Other skills are forced into the range 2 to 4: projectileCount 1
    /// gives 2, 3 gives 3, and 6 gives 4.
    /// </summary>
    public int PreloadProjectileCount
    {
        get
        {
            if (string.IsNullOrEmpty(projectilePath))
            {
                return 0;
            }

            if (attackData != null && attackData.id == 13000)
            {
                return 4;
            }

            return Mathf.Clamp(Mathf.Max(projectileCount, 2), 2, 4);
        }
    }
    [SerializeField] private GameObject trailObj;
    private TrailRenderer trailRenderer; // 캐싱용

    /// <summary>
    /// Clearing the trail before enabling it drops points left from where the object was last
    /// shown, so no streak is drawn across the jump; the renderer is looked up once and cached.
    /// </summary>
    private void ShowTrail()
    {
        if (trailObj == null) return;
        if (trailRenderer == null) trailRenderer = trailObj.GetComponent<TrailRenderer>();
        if (trailRenderer != null) trailRenderer.Clear();
        trailObj.SetActive(true);
    }

    /// <summary>
    /// Clearing here as well keeps stale points from reappearing on the next show.
    /// </summary>
    private void HideTrail()
    {
        if (trailObj == null) return;
        if (trailRenderer == null) trailRenderer = trailObj.GetComponent<TrailRenderer>();
        if (trailRenderer != null) trailRenderer.Clear();
        trailObj.SetActive(false);
    }
    /// <summary>
    /// Ends any cast hum tied to this skill so it cannot keep playing after the object is turned
    /// off.
    /// </summary>
    private void OnDisable()
    {
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.EndSkillCastHum(this);
        }
    }
    /// <summary>
    /// The closure captures the generation when the leg starts. If a new cast, a cancellation or a
    /// completion changes skillGeneration, a leg that finishes late is ignored by
    /// CompleteTargetMove.
    /// </summary>
    private UnityEngine.Events.UnityAction NextLegCallback()
    {
        int generation = this.skillGeneration;
        return () => this.CompleteTargetMove(generation);
    }

    /// <summary>
    /// Returns the explosion's local Euler angles: none without rotation, a turn around Z for
    /// ZAxis, or around Y with the sign flipped for YAxis; angle 30 gives (0, 0, 30) or (0, -30,
    /// 0).
    /// </summary>
    public static Vector3 ResolveExplosionEulerAngles(bool shouldRotate, CharacterSkill.ExplosionRotationAxis rotationAxis, float angle)
    {
        if (!shouldRotate)
        {
            return Vector3.zero;
        }
        if (rotationAxis != CharacterSkill.ExplosionRotationAxis.YAxis)
        {
            return new Vector3(0f, 0f, angle);
        }
        return new Vector3(0f, -angle, 0f);
    }

    /// <summary>
    /// Starts the full cooldown in CheckCool and restarts any running one. The activeInHierarchy
    /// check is needed because Unity cannot start a coroutine on an inactive object; in that case
    /// the cooldown is left unchanged.
    /// </summary>
    public void Cool()
    {
        HideTrail();
        if (IsSkillCheatEnabled)
        {
            this.CoolDown();
        }
        else
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            if (this.coolCoroutine != null)
            {
                base.StopCoroutine(this.coolCoroutine);
            }
            this.coolCoroutine = base.StartCoroutine(this.CheckCool(false));
        }
    }
    /// <summary>
    /// Like Cool, but resumes from the current currentCool value instead of reloading the full
    /// cooldown.
    /// </summary>
    public void ContinueCool()
    {
        HideTrail();
        if (IsSkillCheatEnabled)
        {
            this.CoolDown();
        }
        else
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            if (this.coolCoroutine != null)
            {
                base.StopCoroutine(this.coolCoroutine);
            }
            this.coolCoroutine = base.StartCoroutine(this.CheckCool(true));
        }
    }
    /// <summary>
    /// Ends the cooldown at once and forgets the coroutine handle, so a later Cool does not try to
    /// stop it again.
    /// </summary>
    public void CoolDown()
    {
        HideTrail();
        if (this.coolCoroutine != null)
        {
            base.StopCoroutine(this.coolCoroutine);
        }
        this.coolCoroutine = null;
        this.currentCool.Value = 0f;
    }
    /// <summary>
    /// Shortens the remaining cooldown by val seconds. It is clamped and the coroutine stopped only
    /// when the value drops below zero; landing exactly on zero leaves CheckCool to finish on its
    /// next loop check.
    /// </summary>
    public void CoolDown(float val)
    {
        this.currentCool.Value -= val;
        if (this.currentCool.Value < 0f)
        {
            this.currentCool.Value = 0f;
            HideTrail();

            if (this.coolCoroutine != null)
            {
                base.StopCoroutine(this.coolCoroutine);
            }
            this.coolCoroutine = null;
        }
    }
     /// <summary>
     /// Rebuilds attackData from the skill row and current stats. attackData must already exist,
     /// because it is written into, not created. Damage is ActualAttack × LastActivateSkillDamage ×
     /// coefficient / 100, so 1000 × 1.2 × (250 × 0.01) gives 3000, before any per-attribute bonus.
     /// Each critical tier multiplies the previous tier's damage, so the tiers stack rather than
     /// each scaling base damage.
     /// </summary>
     public void SetAttackData(SkillList.Data data)
     {
         this.property = data.limitInfo.Skill_Property;
         this.consumeMp = data.GetUseMP();
         this.attackData.cool = data.limitInfo.Cool_Time;
         this.attackData.attackCount = data.limitInfo.Attack_Count;
         this.attackData.attackDuration = data.limitInfo.Duration_Time;
         this.nextSkillCool = data.limitInfo.Next_Skill_Cool_Time;
         double x = data.GetCurrentSkillCoefficientViewValue() * 0.01f;
         this.attackData.damage = Singleton<StatusManager>.Instance.ActualAttack * Singleton<StatusManager>.Instance.LastActivateSkillDamage * x;
         // Only the Battle, Blast and Spirit attributes get a bonus; any other attribute keeps the
         // base damage.
         if (character != null && character.UsesLocalDamageBonuses)
         {
             if (this.property == Chart.SkillAttribute.Battle)
             {
                 this.attackData.damage *= Singleton<StatusManager>.Instance.Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Battle).GetApplyPercentMultiplication(MultiplicationType.OneHundredPercent_Down);
             }
             else if (this.property == Chart.SkillAttribute.Blast)
             {
                 this.attackData.damage *= Singleton<StatusManager>.Instance.Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Blast).GetApplyPercentMultiplication(MultiplicationType.OneHundredPercent_Down);
             }
             else if (this.property == Chart.SkillAttribute.Spirit)
             {
                 this.attackData.damage *= Singleton<StatusManager>.Instance.Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Spirit).GetApplyPercentMultiplication(MultiplicationType.OneHundredPercent_Down);
             }
         }
         this.attackData.cri = Singleton<StatusManager>.Instance.Critical_Chance_Val;
         this.attackData.criDamage = this.attackData.damage * Singleton<StatusManager>.Instance.CriticalDamage;
         this.attackData.criUpgrade = Singleton<StatusManager>.Instance.Upgrade_Critical_Chance_Val;
         this.attackData.criUpgradeDamage = this.attackData.criDamage * Singleton<StatusManager>.Instance.UpgradeCriticalDamage;
         this.attackData.criUpgrade2 = Singleton<StatusManager>.Instance.Upgrade2_Critical_Chance_Val;
         this.attackData.criUpgrade2Damage = this.attackData.criUpgradeDamage * Singleton<StatusManager>.Instance.Upgrade2CriticalDamage;
         this.attackData.criUpgrade3 = Singleton<StatusManager>.Instance.Upgrade3_Critical_Chance_Val;
         this.attackData.criUpgrade3Damage = this.attackData.criUpgrade2Damage * Singleton<StatusManager>.Instance.Upgrade3CriticalDamage;
         this.attackData.damageRandomMin = Singleton<StatusManager>.Instance.BaseDamagePerAttackMin;
         this.attackData.damageRandomMax = Singleton<StatusManager>.Instance.BaseDamagePerAttackMax;
         // Range is scaled globally; the scaled value is what state uses for its target check.
         this.attackData.range = data.limitInfo.Attack_Range * Singleton<GameManager>.Instance.skillRangeRate;
         // Clears any leftover active flag so state can report Ready after the data is refreshed.
         this.isActive = false;
     }
     /// <summary>
     /// Cone width passed to melee target gathering; half of it becomes a projectile's random
     /// spread for Angle drag skills.
     /// </summary>
     public float angleRange = 80f;
     /// <summary>
     /// Reach passed when gathering melee targets.
     /// </summary>
     public float maxRange = 4f;
     /// <summary>
     /// Aborts everything in flight. The generation change makes pending leg callbacks and sound
     /// repeats quit, and StopAllCoroutines halts the rest, including any cooldown, which leaves
     /// currentCool at its current value. The handles are nulled so later StopCoroutine calls never
     /// receive stale ones.
     /// </summary>
     public void CancelGuildPendingCombat()
     {
         skillGeneration++;
         StopAllCoroutines();
         coolCoroutine = effectCoroutine = projectileCoroutine = skillCoroutine = null;
         isActive = false;
         HideTrail();
         if (Singleton<SoundManager>.HasInstance) Singleton<SoundManager>.Instance.EndSkillCastHum(this);
     }
     /// <summary>
     /// Fires the skill at angle (degrees) and distance. The guild combat generation is captured
     /// first, so that if a call below ends or restarts that combat, the method returns before
     /// scheduling completion. isFree is only forwarded to the character when the cast completes.
     /// </summary>
     public void DoSkill(float angle, float distance, bool isFree = false)
     {

         if (this.character == null) return;
         if (!this.character.IsAlive)
         {
             return;
         }
        if (Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen) return;
        int snapshotGeneration = BattleManager.CurrentGuildCombatGeneration;
         // Invalidates callbacks and coroutines still running from a previous cast of this skill.
         skillGeneration++;
         transform.localPosition = localPosition;
         if (!Singleton<BattleManager>.HasInstance || !Singleton<BattleManager>.Instance.IsGuildBossPreviewMode)
         {
             // Begin and End bracket the mission and exp updates; finally ensures End runs even if
             // an update throws.
             ContentLockManager.BeginBackgroundSaves();
             try
             {
                 Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Skill_Use, 1.0, this.attackData.id, true);
                 Singleton<DataManager>.Instance.ChargeSkillExp(this.property);
             }
             finally { ContentLockManager.EndBackgroundSaves(); }
         }
         Singleton<PassiveSkillManager>.Instance.ActiveSkill(this.property);
         this.isActive = true;
         this.character.isSkill = true;
         this.character.isSkillReady = false;
         this.character.Attack(this.animationDatas);
         ShowTrail();
         if (attackData.camShake > 0 && Singleton<BattleManager>.HasInstance)
         {
             Singleton<BattleManager>.Instance.ShakeCam(attackData.camShake);
         }
         if (!string.IsNullOrEmpty(this.attackData.effectPath))
         {
             if (this.effectCoroutine != null)
             {
                 base.StopCoroutine(this.effectCoroutine);
             }
             this.effectCoroutine = base.StartCoroutine(this.DelayEffect(angle));
         }
         // With soundOnProjectileLaunch, the hum belongs to DelayProjectile instead. The extra
         // coroutine is only needed for repeats or a finish sound.
         if (!soundOnProjectileLaunch && !string.IsNullOrEmpty(this.attackData.soundPath))
         {
             Singleton<SoundManager>.Instance.BeginSkillCastHum(this, GetCastAnimationDuration(), attackData.id);
             Singleton<SoundManager>.Instance.PlayEffect(this.attackData.soundPath);
             if (soundRepeatCount > 1 || !string.IsNullOrEmpty(finishSoundPath))
             {
                 StartCoroutine(RepeatSkillSound(skillGeneration));
             }
         }
         switch (this.type)
         {
             case CharacterSkill.Type.Melee:
                 {
                     // Fills the reused attackTargets list through the character using maxRange,
                     // angle and angleRange, then damages every character it returns.
                     this.character.GetAttackTargetsNonAlloc(this.maxRange, angle, this.angleRange, 0, this.attackTargets);
                     for (int i = 0; i < this.attackTargets.Count; i++)
                     {
                         this.attackTargets[i].Damage(this.attackData, true);
                     }
                     break;
                 }
             // Hits like Melee, then fires one projectile after projectileDelay seconds.
             case CharacterSkill.Type.MeleeShoot:
                 {
                     this.character.GetAttackTargetsNonAlloc(this.maxRange, angle, this.angleRange, 0, this.attackTargets);
                     for (int j = 0; j < this.attackTargets.Count; j++)
                     {
                         this.attackTargets[j].Damage(this.attackData, true);
                     }
                     if (this.projectileCoroutine != null)
                     {
                        base.StopCoroutine(this.projectileCoroutine);
                     }
                     this.projectileCoroutine = base.StartCoroutine(this.DelayProjectile(this.projectileDelay, angle));
                     break;
                 }
             case CharacterSkill.Type.Shoot:
                 {
                     if (!string.IsNullOrEmpty(this.projectilePath))
                     {
                         // This id spreads four projectiles over duration through DelayProjectile;
                         // other Shoot skills fire projectileCount at once from the character's
                         // position.
                         if (this.attackData.id == 13000)
                         {
                             if (this.projectileCoroutine != null)
                             {
                                 base.StopCoroutine(this.projectileCoroutine);
                             }
                             this.projectileCoroutine = base.StartCoroutine(this.DelayProjectile(4, angle, this.duration));
                         }
                         else
                         {
                             for (int k = 0; k < this.projectileCount; k++)
                             {
                                 Projectile projectile = Singleton<BattleManager>.Instance.GetProjectile(this.projectilePath);
                                 if (this.dragType == CharacterSkill.DragType.Angle)
                                 {
                                     projectile.randomAngle = this.angleRange * 0.5f;
                                 }
                                 projectile.Shoot(this.character.transform.position, angle, this.attackData);
                             }
                         }
                     }
                     // spawnPositionFrom places the explosion on the character; otherwise it lands
                     // distance away along angle.
                     if (!string.IsNullOrEmpty(this.explosionPath))
                     {
                         Explosion explosion = Singleton<BattleManager>.Instance.GetExplosion(this.explosionPath);
                         explosion.transform.localEulerAngles = ResolveExplosionEulerAngles(rotateToTarget, explosionRotationAxis, angle);
                         if (this.spawnPositionFrom)
                         {
                             explosion.transform.position = this.character.transform.position;
                         }
                         else
                         {
                             explosion.transform.position = this.character.transform.position + BattlePlane.AngleToWorldDelta(angle, distance);
                         }
                         explosion.StartTimer(this.attackData);
                     }
                     break;
                 }
             case CharacterSkill.Type.Move:
                 this.startPos = BattlePlane.ToPlane(transform.position);
                 this.character.SkillMove(this.attackData, angle, distance);
                 break;
            // The target point is the start plus distance along angle, so angle 90 and distance 3
            // gives about start + (0, 3). Whether the target lies right of the start picks the
            // right or left offset table. The character walks to target + offset[0], and each
            // arrival calls CompleteTargetMove for the next leg.
            case CharacterSkill.Type.Target_Move_Continue:
                this.startPos = BattlePlane.ToPlane(transform.position);
                 angle *= Mathf.Deg2Rad;
                 this.currentTargetMove = BattlePlane.ToPlane(transform.position) + new UnityEngine.Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance);
                 this.currentTargetMoveIdx = 0;
                 targetMoveRight = this.startPos.x < this.currentTargetMove.x;
                 this.character.SkillMove(this.attackData, this.targetMoveRight ? (this.currentTargetMove + this.targetMoveOffsetRight[0]) : (this.currentTargetMove + this.targetMoveOffsetLeft[0]), NextLegCallback());
                 ForwardTrail(Util.GetAngle(Vector2.zero, targetMoveRight ? targetMoveOffsetRight[0] : targetMoveOffsetLeft[0]));
                 break;
         }
         // If the guild combat changed while this cast ran, completion is not scheduled.
         if (!BattleManager.IsGuildCombatGenerationCurrent(snapshotGeneration)) return;
         if (this.skillCoroutine != null)
         {
             base.StopCoroutine(this.skillCoroutine);
         }
         this.skillCoroutine = base.StartCoroutine(this.CheckComplete(isFree));
     }

     [SerializeField] private float trailForward = 1f;
     /// <summary>
     /// Places the trail object trailForward units from the skill's origin along angle degrees; 90
     /// with trailForward 1 gives about (0, 1, 0).
     /// </summary>
     public void ForwardTrail(float angle)
     {
         if (trailObj != null)
         {
             angle *= Mathf.Deg2Rad;
             trailObj.transform.localPosition = new Vector3(Mathf.Cos(angle) * trailForward, Mathf.Sin(angle) * trailForward);
         }
     }

     /// <summary>
     /// Runs when a leg of a Target_Move_Continue cast arrives; stale generations and calls outside
     /// battle are ignored. The index is bounded by the length of targetMoveOffsetRight, so the
     /// left table must be at least as long. With three offsets the character visits target +
     /// offset[0], [1] and [2], then returns to startPos with no callback, which ends the chain.
     /// </summary>
     private void CompleteTargetMove(int generation)
     {
         if (generation != this.skillGeneration) return;
         if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.isBattle)
         {
             this.currentTargetMoveIdx += 1;
             if (this.currentTargetMoveIdx >= targetMoveOffsetRight.Length)
             {
                 this.character.SkillMove(this.attackData, this.startPos, null);
                 ForwardTrail(Util.GetAngle(BattlePlane.ToPlane(transform.position), startPos));
             }
             else
             {
                 ForwardTrail(Util.GetAngle(Vector2.zero, targetMoveRight ? targetMoveOffsetRight[currentTargetMoveIdx] : targetMoveOffsetLeft[currentTargetMoveIdx]));
                 this.character.SkillMove(this.attackData, this.targetMoveRight ? (this.currentTargetMove + this.targetMoveOffsetRight[this.currentTargetMoveIdx]) : (this.currentTargetMove + this.targetMoveOffsetLeft[this.currentTargetMoveIdx]), NextLegCallback());
             }
         }
     }
     /// <summary>
     /// A fresh cooldown is cool × CoolDown × ActiveCoolDown(property), so 10 × 0.8 × 0.9 gives 7.2
     /// seconds. Each frame yields before subtracting deltaTime. The loop also ends when the
     /// character is gone or dead or the cheat turns on, and the value is forced to 0 on exit in
     /// every case.
     /// </summary>
     private IEnumerator CheckCool(bool isContinue = false)
     {
         if (!isContinue)
         {
             this.currentCool.Value = this.attackData.cool * Singleton<StatusManager>.Instance.CoolDown * Singleton<StatusManager>.Instance.ActiveCoolDown(property);
         }
         while (this.character != null && this.currentCool.Value > 0f && this.character.IsAlive && !IsSkillCheatEnabled)
         {
             yield return null;
             this.currentCool.Value -= Time.deltaTime;
         }
         this.currentCool.Value = 0f;
         this.coolCoroutine = null;
     }
     /// <summary>
     /// Waits effectDelay, then plays the effect at the character; with rotateToTarget it is turned
     /// by angle and mirrored on X while the character faces left.
     /// </summary>
     private IEnumerator DelayEffect(float angle)
     {
         yield return Yielders.Get(this.attackData.effectDelay);
         if (rotateToTarget)
         {
             Singleton<EffectManager>.Instance.GetEffect(this.attackData.effectPath).Play(this.character.transform.position, (this.character.direction == Character.Direction.Left) ? new Vector3(-1f, 1f, 1f) : Vector3.one, angle);
         }
         else
         {
             Singleton<EffectManager>.Instance.GetEffect(this.attackData.effectPath).Play(this.character.transform.position, Vector3.one, 0f);
         }
         this.effectCoroutine = null;
     }

     /// <summary>
     /// Plays the cast sound soundRepeatCount − 1 more times, evenly spaced, then optionally the
     /// finish sound one interval later. With 1.2 s and 3 plays the interval is 0.4, so repeats
     /// come at 0.4 and 0.8 and the finish at 1.2. A zero interval plays nothing more, and a
     /// changed generation cuts the sequence short.
     /// </summary>
     private IEnumerator RepeatSkillSound(int generation)
     {
         float repeatDuration = soundRepeatDuration;
         if (repeatDuration <= 0f)
         {
             for (int i = 0; i < animationDatas.Length; i++)
             {
                 repeatDuration += animationDatas[i].duration;
             }
         }

         int repeatCount = Mathf.Max(1, soundRepeatCount);
         float interval = repeatDuration / repeatCount;
         if (interval <= 0f)
         {
             yield break;
         }

         for (int i = 1; i < repeatCount; i++)
         {
             yield return Yielders.Get(interval);
             if (generation != skillGeneration)
             {
                 yield break;
             }
             Singleton<SoundManager>.Instance.PlayEffect(attackData.soundPath);
         }

         if (string.IsNullOrEmpty(finishSoundPath))
         {
             yield break;
         }

         yield return Yielders.Get(interval);
         if (generation != skillGeneration)
         {
             yield break;
         }
         Singleton<SoundManager>.Instance.PlayEffect(finishSoundPath);
     }

     /// <summary>
     /// Total of all animation step durations; an empty array gives 0.
     /// </summary>
     private float GetCastAnimationDuration()
     {
         float duration = 0f;
         for (int i = 0; i < animationDatas.Length; i++)
         {
             duration += animationDatas[i].duration;
         }
         return duration;
     }

     /// <summary>
     /// Waits the summed animation duration while fading the background over the same time, then
     /// closes the cast unless a newer cast or a cancellation has changed the generation. Changing
     /// the generation here stops this cast's sound repeats and leg callbacks. Only when the
     /// character is alive in battle does it notify the character and wait nextSkillCool before
     /// setting isSkillReady.
     /// </summary>
     private IEnumerator CheckComplete(bool isFree = false)
     {
         int generation = this.skillGeneration;
         float skillDuration = GetCastAnimationDuration();
         if (Singleton<BattleManager>.HasInstance)
         {
             Singleton<BattleManager>.Instance.FadeBG(skillDuration);
         }
         yield return Yielders.Get(skillDuration);
         if (generation != this.skillGeneration) yield break;
         if (Singleton<SoundManager>.HasInstance)
         {
             Singleton<SoundManager>.Instance.EndSkillCastHum(this);
         }
         this.skillGeneration++;
         if (this.type == CharacterSkill.Type.Target_Move_Continue && this.character != null)
         {
             this.character.CancelSkillMove();
         }

         HideTrail();
         this.isActive = false;
         if (Singleton<BattleManager>.HasInstance)
         {
             Singleton<BattleManager>.Instance.CompleteSkill();
             if (this.character != null && this.character.IsAlive && Singleton<BattleManager>.Instance.isBattle)
             {
                 HideTrail();
                 this.isActive = false;
                 this.character.CompleteSkill(this.attackData.id, isFree);

                 if (!IsSkillCheatEnabled)
                 {
                     yield return Yielders.Get(this.nextSkillCool);
                 }
                 this.character.isSkillReady = true;
             }
         }
         this.skillCoroutine = null;
     }
     /// <summary>
     /// Fires count projectiles spaced duration / (count − 1) apart, the first after one delay;
     /// count 4 with duration 0.9 gives shots near 0.3, 0.6, 0.9 and 1.2 s. Stops early if the
     /// character dies.
     /// </summary>
     private IEnumerator DelayProjectile(int count, float angle, float duration)
     {
         float time = 0f;
         float delay = duration / (count - 1);
         int currentCount = 0;
         // The hum covers the wait until the first shot; the check after the loop ends it when no
         // shot was fired.
         if (soundOnProjectileLaunch && delay > 0f)
         {
             Singleton<SoundManager>.Instance.BeginSkillCastHum(this, delay, attackData.id);
         }
         while (this.character != null && this.character.IsAlive && currentCount < count)
         {
             yield return null;
             time += Time.deltaTime;
             if (time >= delay)
             {
                 if (soundOnProjectileLaunch && currentCount == 0 && Singleton<SoundManager>.HasInstance)
                 {
                     Singleton<SoundManager>.Instance.EndSkillCastHum(this);
                 }
                 if (attackData.camShake > 0 && Singleton<BattleManager>.HasInstance)
                 {
                     Singleton<BattleManager>.Instance.ShakeCam(attackData.camShake);
                 }
                 Projectile p = Singleton<BattleManager>.Instance.GetProjectile(this.projectilePath);
                 // Exact type check: only a ProjectileBoomerang itself, not a subclass, is given
                 // the character's transform.
                 if (p.GetType() == typeof(ProjectileBoomerang))
                 {
                     ((ProjectileBoomerang)p).characterTr = this.character.transform;
                 }
                 p.Shoot(this.character.transform.position, angle, this.attackData);
                 currentCount++;
                 time = 0f;
             }
         }
         if (currentCount == 0 && soundOnProjectileLaunch && Singleton<SoundManager>.HasInstance)
         {
             Singleton<SoundManager>.Instance.EndSkillCastHum(this);
         }
         this.projectileCoroutine = null;
     }
     /// <summary>
     /// Single shot after delay, skipped if the character is gone or dead.
     /// </summary>
     private IEnumerator DelayProjectile(float delay, float angle)
     {
         yield return Yielders.Get(delay);
         if (this.character != null && this.character.IsAlive)
         {
             if (attackData.camShake > 0 && Singleton<BattleManager>.HasInstance)
             {
                 Singleton<BattleManager>.Instance.ShakeCam(attackData.camShake);
             }
             Singleton<BattleManager>.Instance.GetProjectile(this.projectilePath).Shoot(this.character.transform.position, angle, this.attackData);
         }
         this.projectileCoroutine = null;
     }
    /// <summary>
    /// Reused for every melee query, so gathering targets allocates no new list.
    /// </summary>
    private readonly List<Character> attackTargets = new List<Character>(64);
    /// <summary>
    /// Coroutines and callbacks compare this against the value they captured; any change marks them
    /// stale.
    /// </summary>
    private int skillGeneration;
    private Coroutine coolCoroutine;
    private Coroutine effectCoroutine;
    private Coroutine projectileCoroutine;
    private Coroutine skillCoroutine;
    /// <summary>
    /// Applied to the transform at the start of each cast.
    /// </summary>
    [SerializeField] private UnityEngine.Vector3 localPosition;
    /// <summary>
    /// Time over which skill id 13000 spreads its four projectiles.
    /// </summary>
    [SerializeField] private float duration;
    /// <summary>
    /// Per-leg offsets from the target point, used when the target lies right of the start; the
    /// left table is used otherwise.
    /// </summary>
    [SerializeField] private UnityEngine.Vector2[] targetMoveOffsetRight;
    [SerializeField] private UnityEngine.Vector2[] targetMoveOffsetLeft;
    private bool targetMoveRight;
    private int currentTargetMoveIdx;
    private UnityEngine.Vector2 currentTargetMove;
    /// <summary>
    /// Plane position at cast start; Target_Move_Continue returns here after its last leg.
    /// </summary>
    private UnityEngine.Vector2 startPos;
    /// <summary>
    /// One animation step handed to the character; its duration is what the cast timing sums.
    /// </summary>
    [System.Serializable]
     public class AnimationData
     {
         public string ani;
         public float timeScale;
         public float duration;
         public bool loop;
     }
}
