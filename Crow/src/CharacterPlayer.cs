/*
 * Drives the player character in battle: it moves by stick input or by auto-targeting, runs basic
 * attacks and equipped skills, and tracks MP alongside the HP it inherits. A per-frame coroutine
 * started by Init checks the battle state each frame and picks between a pending random skill, the
 * first ready skill and a basic attack. Skills live in six pooled slots that SetSkill fills, and
 * each cast spends MP unless a free cast is pending. The flags isSkill, isSkillReady, mpFree and
 * randomSkillId are shared by the cast, completion and cancel paths. CompleteSkill clears isSkill
 * and starts cooldown once a skill ends.
 */
using Spine;
using System.Collections;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 플레이어 전용 캐릭터
/// </summary>
public class CharacterPlayer : Character
{
    public class SpineSlotName
    {
        /// <summary>
        /// Slot names in the Spine skeleton, kept as string constants so callers can look up slots
        /// by name.
        /// </summary>
        public const string Weapon = "weapon";
        public const string Body = "body";
        public const string Hand = "hand";
        public const string Head = "head";
        public const string Horn = "horn";
        public const string Wing = "wing";
    }
    /// <summary>
    /// When true, UsesLocalDamageBonuses is false and SetBasicAttack leaves the damage unscaled.
    /// </summary>
    public bool IsRemote = false;
    /// <summary>
    /// Set by StickMove; while true, CharacterUpdate skips auto-targeting, auto skills and basic
    /// attacks.
    /// </summary>
    private bool isStickMove = false;

    /// <summary>
    /// True while a skill is running; Idle refuses to switch state until CompleteSkill clears it.
    /// </summary>
    public bool isSkill = false;
    /// <summary>
    /// Gates both Skill and FreeSkill; CancelGuildPendingCombat sets it to false, which blocks
    /// casts until it is set again.
    /// </summary>
    public bool isSkillReady = false;

    [SerializeField]
    protected CharacterAttack attack;

    [Spine.Unity.SpineSkin]
    public string[] skins;
    /// <summary>
    /// Index into skins for ChangeSkin; it wraps to 0 after the last entry.
    /// </summary>
    int testSkinIdx = 0;

    [SerializeField]
    private HPGaugeObject mpBar;



    /// <summary>
    /// 일반 스킬이 나갈 때 설정될 다른 과녁
    /// </summary>
    public AttackObject attackObj;
    [SerializeField]
    protected HPObject mp;                                  //mp
    /// <summary>
    /// Six fixed slots once SetSkill has run; an empty slot holds null, and null before the first
    /// SetSkill call.
    /// </summary>
    protected CharacterSkill[] skills;                      //장착 스킬
    /// <summary>
    /// When true, the next successful Skill call costs no MP and clears this flag;
    /// SkillCoolDownRandom sets it.
    /// </summary>
    protected bool mpFree = false;
    /// <summary>
    /// Id of a skill picked by RandomSkill, waiting to be cast free by AutoSkill; 0 means none is
    /// pending.
    /// </summary>
    private int randomSkillId = 0;
    /// <summary>
    /// The running skill animation sequence, kept so a new Attack call or a cancel can stop it
    /// first.
    /// </summary>
    private Coroutine attackAniCoroutine = null;

    protected override void Initialize()
    {
        // InitCallback runs before MPCallback is registered, so the MP bar is driven only by this
        // callback.
        base.Initialize();
        mp.InitCallback();
        mp.SetCallback(MPCallback);
        isSkill = false;
        // Skills start enabled so AutoSkill and manual casts work from the first battle frame.
        isSkillReady = true;    //초기 스킬은 무조건 온
    }

    public void SetPosition(Vector3 position)
    {
        // Done in a coroutine because the position change is spread across frames with movement
        // stopped.
        StartCoroutine(SetPos(position));   //캐릭터 위치 설정
    }

    /// <summary>
    /// 캐릭터 위치 설정 코루틴
    /// </summary>
    /// <param name="position">변경될 위치</param>
    /// <returns></returns>
    private IEnumerator SetPos(Vector3 position)
    {
        // Movement is stopped for the frame before and the frame after the write, so the move
        // component is not running when the position is set.
        move.Stop();
        yield return null;
        transform.position = position;
        yield return null;
        move.Resume();
    }

    public override void Init()
    {
        base.Init();

        // A dash hit object left active from an earlier skill is hidden on re-init.
        if (attackObj != null)
        {
            attackObj.gameObject.SetActive(false);
        }
        UpdateMoveSpeed();
        // Any earlier loop is stopped first so that only one CharacterUpdate runs per character.
        if (updateCoroutine != null)
        {
            StopCoroutine(updateCoroutine);
        }
        updateCoroutine = StartCoroutine(CharacterUpdate());
        // Max HP and MP come from StatusManager's refresh calls, with per-second and per-kill
        // recovery set in the same step.
        SetHP(Singleton<StatusManager>.Instance.RefreshMaxHp(), Singleton<StatusManager>.Instance.Hp_Recover_Per_Second, Singleton<StatusManager>.Instance.Hp_Recover_Per_Monster_Kill);
        SetMP(Singleton<StatusManager>.Instance.RefreshMaxMp(), Singleton<StatusManager>.Instance.Mp_Recover_Per_Second, Singleton<StatusManager>.Instance.Mp_Recover_Per_Monster_Kill);
        attack.Initialize();
    }

    /// <summary>
    /// 스틱 이동
    /// </summary>
    /// <param name="direction"></param>
    public void StickMove(Vector2 direction)
    {
        // Input is ignored outside an active battle, and isStickMove keeps its last value.
        if (!Singleton<BattleManager>.HasInstance || !Singleton<BattleManager>.Instance.isBattle)
        {
            return;
        }

        // A zero vector hands control back to auto-targeting in CharacterUpdate; any other input
        // is scaled by 0.1, so a full right push of (1,0) moves by (0.1,0).
        if (direction.Equals(Vector2.zero))
        {
            isStickMove = false;
        }
        else
        {
            isStickMove = true;
            move.MoveDirection(direction * 0.1f);
        }
    }

    public override void FindEnemy()
    {
        // Walks toward the spot from GetTargetPosition only when not attacking and nothing is
        // within attack range; otherwise it stays put so an attack can start.
        if (state != State.ATTACK && !HasAttackTarget(attack.GetRange()))
        {
            Vector2 target = GetTargetPosition(attack.GetRange());
            move.Move(target);
        }
    }

    /// <summary>
    /// 캐릭터 이속 변경
    /// </summary>
    public void UpdateMoveSpeed()
    {
        move.SetSpeed((float)Singleton<StatusManager>.Instance.ActualMoveSpeed);
    }

    /// <summary>
    /// 플레이어 사거리 리턴
    /// </summary>
    /// <returns></returns>
    public float GetAttackRange()
    {
        return attack.GetRange();
    }
    protected override IEnumerator CharacterUpdate()
    {
        // Runs once per frame until the character dies, then clears updateCoroutine so Init can
        // start a new loop.
        while (IsAlive)
        {
            if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.isBattle)
            {
                UpdateDepth();
                if (!isStickMove)
                {
                    FindEnemy();
                    // A successful AutoSkill uses up the frame's action, and the empty branch is
                    // intended. Auto skills are tried only when auto mode is on, skills are
                    // enabled and slots exist.
                    if (IsAuto && isSkillReady && skills != null && AutoSkill())
                    {
                    }
                    else
                    {
                        // Basic attacks start only from IDLE or MOVE, never during ATTACK or while
                        // a skill runs.
                        if (state == State.IDLE || state == State.MOVE)
                        {
                            if (!isSkill && HasAttackTarget(attack.GetRange()))
                            {
                                // When the skill tutorial mission is active outside guild boss
                                // preview, the first attack chance instead calls CoolDown on every
                                // skill and pauses the battle.
                                if (!Singleton<BattleManager>.Instance.IsGuildBossPreviewMode && Singleton<MissionManager>.Instance.IsSkillGuide())
                                {
                                    SkillCoolDownAll();
                                    Singleton<BattleManager>.Instance.PauseBattle(true);
                                }
                                else
                                {
                                    attack.StartAttack();
                                }
                            }
                        }

                    }
                }
            }

            yield return null;
        }
        updateCoroutine = null;
    }

    public override void Dead()
    {
        // Skill cast hums are stopped before base.Dead runs.
        if (Singleton<SoundManager>.HasInstance)
        {
            Singleton<SoundManager>.Instance.StopAllSkillCastHum(false);
        }
        base.Dead();
        isSkill = false;
        if (Singleton<BattleManager>.HasInstance)
        {
            // Lets BattleManager react when the player dies in guild boss preview mode.
            Singleton<BattleManager>.Instance.HandleGuildBossPreviewPlayerDeath();
        }
    }

    public void CancelGuildPendingCombat()
    {
        // Searches children, inactive ones included, because pooled skills are parented under this
        // transform by SetSkill.
        CharacterSkill[] cachedSkills = GetComponentsInChildren<CharacterSkill>(true);
        for (int i = 0; i < cachedSkills.Length; i++)
        {
            if (cachedSkills[i] != null)
            {
                cachedSkills[i].CancelGuildPendingCombat();
            }
        }

        if (attack != null)
        {
            attack.CancelGuildPendingCombat();
        }

        if (attackAniCoroutine != null)
        {
            StopCoroutine(attackAniCoroutine);
        }
        attackAniCoroutine = null;

        if (attackObj != null)
        {
            attackObj.gameObject.SetActive(false);
        }

        // Both flags drop to false, so Skill, FreeSkill and AutoSkill do nothing until
        // isSkillReady is set true again; a pending random skill is dropped too.
        isSkill = isSkillReady = false;
        randomSkillId = 0;
        CancelGuildPendingDamage();
    }

    public void ChangeSkin()
    {
        // Cycles through skins; with three skins, index 2 wraps back to 0.
        testSkinIdx++;
        if (testSkinIdx >= skins.Length)
        {
            testSkinIdx = 0;
        }
        skeletonAnimation.skeleton.TrySetSkin(skins[testSkinIdx]);
        // Slots are reset to setup pose and LateUpdate is forced so the new skin shows at once,
        // not on the next frame.
        skeletonAnimation.skeleton.SetSlotsToSetupPose();
        skeletonAnimation.LateUpdate();
    }

    public void SetSkin(string skinName)
    {
        // An unknown skin name leaves the current skin and pose untouched.
        if(!skeletonAnimation.skeleton.TrySetSkin(skinName))
        {
            return;
        }
        skeletonAnimation.skeleton.SetSlotsToSetupPose();
        skeletonAnimation.LateUpdate();
    }

    public bool UsesLocalDamageBonuses
    {
        get
        {
            // Remote players get no bonuses from this client's StatusManager.
            return !IsRemote;
        }
    }

    /// <summary>
    /// 기본 공격 세팅 ( 수령은 이 함수에서 세팅 되어야하며 첫째로 기본 수령 보너스가 셋팅되어야한다 )
    /// </summary>
    /// <param name="criRate">치명타율</param>
    /// <param name="criUpgradeRate">치명타율 추가 강화</param>
    /// <param name="criDamage">치명타 배율</param>
    /// <param name="criUpgradeDamage">치명타 배율 추가 강화</param>
    /// <param name="damage">기본 배율</param>
    /// <param name="randomMin">공격력 랜덤 데미지 최소</param>
    /// <param name="randomMax">공격력 랜덤 데미지 최대</param>
    public void SetBasicAttack(float criRate, float criUpgradeRate, float criUpgrade2Rate, float criUpgrade3Rate, double damage, double criDamage, double criUpgradeDamage, double criUpgrade2Damage, double criUpgrade3Damage, float randomMin, float randomMax)
    {
        // Only local players scale damage: with damage 100 and Basic_Attack_Up_Per 1.2, the attack
        // gets 120; a remote player passes 100 unchanged.
        if (UsesLocalDamageBonuses)
        {
            damage *= Singleton<StatusManager>.Instance.Basic_Attack_Up_Per;
        }

        attack.SetBasicDamage(criRate, criUpgradeRate, criUpgrade2Rate, criUpgrade3Rate, damage, criDamage, criUpgradeDamage, criUpgrade2Damage, criUpgrade3Damage, randomMin, randomMax);
    }


    /// <summary>
    /// 스킨을 idx를 통해 변경
    /// </summary>
    public void UpdateSkin()
    {
        skeletonAnimation.SetSkin();
    }

    /// <summary>
    /// HP 최대 수치와 초당 회복, 처치 당 회복 추가 세팅
    /// </summary>
    /// <param name="maxHp">최대 hp</param>
    /// <param name="recoverSecond">초당 회복 수치</param>
    /// <param name="recoverMonster">처지당 회복 수치</param>
    public void SetHP(double maxHp, double recoverSecond, double recoverMonster)
    {
        // Sets the maximum first, then the recovery rates, which keep their own values.
        hp.Set(maxHp);
        hp.SetRecoverData(recoverSecond, recoverMonster);
    }

    /// <summary>
    /// HP 회복치만 새로고침
    /// </summary>
    /// <param name="recoverSecond">초당 회복 수치</param>
    /// <param name="recoverMonster">처지당 회복 수치</param>
    public void SetRecoverHP(double recoverSecond, double recoverMonster)
    {
        hp.SetRecoverData(recoverSecond, recoverMonster);
    }

    /// <summary>
    /// 최대 HP를 그대로 유지한채 hp량 충전
    /// </summary>
    /// <param name="hp">충전할 HP양</param>
    public void ChargeHP(double hp)
    {
        // Delegates to ChargeMaxHP on the HP object; the current maximum is kept.
        this.hp.ChargeMaxHP(hp);
    }

    /// <summary>
    /// MP 회복치만 새로고침
    /// </summary>
    /// <param name="recoverSecond">초당 회복 수치</param>
    /// <param name="recoverMonster">처지당 회복 수치</param>
    public void SetRecoverMP(double recoverSecond, double recoverMonster)
    {
        mp.SetRecoverData(recoverSecond, recoverMonster);
    }

    /// <summary>
    /// 최대 MP를 그대로 유지한 채 mp 충전
    /// </summary>
    /// <param name="hp">충전할 MP양</param>
    public void ChargeMP(double hp)
    {
        // The MP object is the same HPObject type, so MP charging reuses ChargeMaxHP.
        mp.ChargeMaxHP(hp);
    }

    /// <summary>
    /// MP 최대 수치와 초당 회복, 처치당 회복 추가 세팅
    /// </summary>
    /// <param name="maxMp">최대 mp</param>
    /// <param name="recoverSecond">초당 회복 수치</param>
    /// <param name="recoverMonster">처지당 회복 수치</param>
    public void SetMP(double maxMp, double recoverSecond, double recoverMonster)
    {
        mp.Set(maxMp);
        mp.SetRecoverData(recoverSecond, recoverMonster);
    }

    /// <summary>
    /// MP Hp 바 콜벡
    /// </summary>
    /// <param name="max"></param>
    /// <param name="current"></param>
    public void MPCallback(double max, double current)
    {
        // Updates after death are ignored so the bar does not change once the character is dead.
        if (this.state == State.DEAD)
        {
            return;
        }
        // Shows the fill ratio, so 30 MP out of 120 sets the bar to 0.25.
        mpBar.Set((float)(current / max));
    }

    /// <summary>
    /// 스킬 사용을 통해 MP 감소
    /// </summary>
    /// <param name="consume"></param>
    public bool ConsumeMp(double consume)
    {
        // MP is spent only when enough is left: with 20 MP, a 25 cost returns false and takes
        // nothing, while a cost of exactly 20 succeeds.
        if (mp.Get() >= consume)
        {
            mp.Damage(consume);
            return true;

        }
        return false;
    }

    /// <summary>
    /// 몬스터를 잡음 → HP 및 MP 회복
    /// </summary>
    public void EnemyKill()
    {
        EnemyKill(1);
    }

    /// <summary>
    /// 몬스터를 잡음 → HP 및 MP 회복 ( 한번에 여러 마리가 죽으면 죽은 수만큼 인자를 보내줌 )
    /// </summary>
    /// <param name="killCount">처치한 몬스터 수</param>
    public void EnemyKill(int killCount)
    {
        // Zero or negative counts are ignored; otherwise HP and MP both recover once for the given
        // number of kills.
        if (killCount <= 0)
        {
            return;
        }

        hp.RecoverMonsterKill(killCount);
        mp.RecoverMonsterKill(killCount);
    }

    /// <summary>
    /// ID에 해당하는 스킬을 리턴
    /// </summary>
    /// <param name="skillId"></param>
    /// <returns></returns>
    public CharacterSkill GetSkill(int skillId)
    {
        // Returns the first slot whose attack data id matches, or null when there are no slots or
        // no match.
        if (skills == null)
            return null;

        for (int i = 0; i < skills.Length; i++)
        {
            CharacterSkill skill = skills[i];
            if (skill != null && skill.attackData.id == skillId)
            {
                return skill;
            }
        }

        return null;
    }

    /// <summary>
    /// 모든 스킬 쿨다운 즉시변경
    /// </summary>
    public void SkillCoolAll()
    {
        // Calls Cool on each filled slot; skills must already be set up, because this loop has no
        // null check on the array itself.
        for (int i = 0; i < skills.Length; i++)
        {
            skills[i]?.Cool();
        }
    }

    public void SkillCoolAllContinue()
    {
        for (int i = 0; i < skills.Length; i++)
        {
            skills[i]?.ContinueCool();
        }
    }

    public void SkillCoolDownAll()
    {
        for (int i = 0; i < skills.Length; i++)
        {
            skills[i]?.CoolDown();
        }
    }

    public double GetMP()
    {
        return mp.Get();
    }

    /// <summary>
    /// Compares slot by slot with empty entries counted as id 0, so the list must have the same
    /// length as skills, which is six after SetSkill.
    /// </summary>
    public bool HasSameSkillIds(List<SkillList.Data> datas)
    {
        if (skills == null || datas == null || skills.Length != datas.Count)
        {
            return false;
        }

        for (int i = 0; i < skills.Length; i++)
        {
            int currentSkillId = skills[i] == null ? 0 : skills[i].attackData.id;
            int targetSkillId = datas[i] == null ? 0 : datas[i].id;
            if (currentSkillId != targetSkillId)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 스킬 장착
    /// </summary>
    /// <param name="datas"></param>
    public virtual void SetSkill(List<SkillList.Data> datas)
    {
        // The six slots are created on first use, and slots past the end of datas are cleared.
        if (skills == null)
        {
            skills = new CharacterSkill[6];
        }
        for (int i = 0; i < skills.Length; i++)
        {
            // An id of 0 or less, or a missing entry, counts as an empty slot.
            if (datas.Count > i && datas[i].id > 0)
            {
                if (skills[i] != null)
                {
                    // Same skill in the same slot: it is rebound and its data refreshed without
                    // calling Cool, so its cooldown state is kept.
                    if (skills[i].attackData.id == datas[i].id)
                    {
                        skills[i].SetCharacter(this);
                        skills[i].SetAttackData(datas[i]);
                    }
                    else
                    {
                        if (Singleton<BattleManager>.HasInstance)
                        {
                            // A different skill: the old instance goes back to the pool, and a new
                            // one is fetched by the key "Skill_" plus the id, then activated,
                            // bound and cooled.
                            ReleaseSkill(skills[i]);
                            skills[i] = Singleton<BattleManager>.Instance.skillPooler.Get("Skill_" + datas[i].id, transform);
                        }
                        skills[i].gameObject.SetActive(true);
                        skills[i].SetCharacter(this);
                        skills[i].SetAttackData(datas[i]);
                        skills[i].Cool();
                    }
                }
                else
                {
                    if (Singleton<BattleManager>.HasInstance)
                    {
                        skills[i] = Singleton<BattleManager>.Instance.skillPooler.Get("Skill_" + datas[i].id, transform);
                    }
                    skills[i].gameObject.SetActive(true);
                    skills[i].SetCharacter(this);
                    skills[i].SetAttackData(datas[i]);
                    skills[i].Cool();
                }
            }
            else if (skills[i] != null)
            {
                // The slot is emptied; when BattleManager exists, its old skill is returned to the
                // pool.
                if (Singleton<BattleManager>.HasInstance)
                {
                    ReleaseSkill(skills[i]);
                }
                skills[i] = null;
            }
        }
    }

    private static void ReleaseSkill(CharacterSkill skill)
    {
        if (skill == null)
        {
            return;
        }

        // A skill that is still active or completing keeps its GameObject on while it goes back to
        // the pool. Callers must make sure BattleManager exists, since this reads its pooler
        // directly.
        if (!skill.isActive && !skill.IsCompleting)
        {
            skill.gameObject.SetActive(false);
        }

        Singleton<BattleManager>.Instance.skillPooler.Put(skill);
    }

    public CharacterSkill[] GetSkillsForPreload()
    {
        if (skills == null)
        {
            return System.Array.Empty<CharacterSkill>();
        }

        // Two passes, count then fill, pack the filled slots in slot order, so slots [A, null, B,
        // null, null, null] give [A, B].
        int count = 0;
        for (int i = 0; i < skills.Length; i++)
        {
            if (skills[i] != null)
            {
                count++;
            }
        }

        CharacterSkill[] result = new CharacterSkill[count];
        int index = 0;
        for (int i = 0; i < skills.Length; i++)
        {
            if (skills[i] != null)
            {
                result[index++] = skills[i];
            }
        }

        return result;
    }

    /// <summary>
    /// 스킬 사용 중이신가
    /// </summary>
    /// <returns></returns>
    public bool IsActiveSkill()
    {
        // True as soon as any equipped skill reports isActive, and false when no slots exist.
        bool bActive = false;
        if (skills != null)
        {
            for (int i = 0; i < skills.Length; i++)
            {
                if (skills[i] == null)
                {
                    continue;
                }
                if (skills[i].isActive)
                {
                    bActive = true;
                    break;
                }
            }
        }

        if (isDebug)
            Debug.Log("isActiveSkill   " + bActive);
        return bActive;
    }

    public void SkillMove(CharacterAttack.Data attackData, float angle, float distance)
    {
        // Turns on the hit object with the skill's data while move runs the dash along the given
        // angle and distance.
        attackObj.SetAttackData(attackData);
        attackObj.gameObject.SetActive(true);
        this.move.Skill(angle, distance);
    }

    /// <summary>
    /// 특정 위치로 강제 이동 시킬 때 
    /// </summary>
    /// <param name="attackData"></param>
    /// <param name="target"></param>
    /// <param name="callback"></param>
    public void SkillMove(CharacterAttack.Data attackData, Vector2 target, UnityAction callback)
    {
        // Same as the angle form, but move drives toward a fixed point and calls callback when it
        // finishes.
        attackObj.SetAttackData(attackData);
        attackObj.gameObject.SetActive(true);
        move.Skill(target, callback);
    }

    /// <summary>
    /// 이동 중단
    /// </summary>
    public void CancelSkillMove()
    {
        // Each part is null-checked so a cancel is safe mid-setup; it stops the dash and hides the
        // hit object.
        if (this.move != null)
        {
            this.move.CancelSkillMove();
        }

        if (attackObj != null)
        {
            attackObj.gameObject.SetActive(false);
        }
    }

    public bool AutoSkill()
    {
        if (skills == null)
        {
            return false;
        }

        // A skill picked by RandomSkill goes first and is cast free. The pending id is cleared
        // only when a target is in range; otherwise it stays for a later frame and the ready scan
        // below runs.
        if (randomSkillId > 0)
        {
            CharacterSkill skill = GetSkill(randomSkillId);
            if (skill != null && TryGetNearestAttackTarget(skill.maxRange, out Character target))
            {
                if (skill.distanceMax)
                {
                    FreeSkill(skill, Util.GetAngle(transform.position, target.transform.position), skill.maxRange);
                }
                else
                {
                    FreeSkill(skill, Util.GetAngle(transform.position, target.transform.position), BattlePlane.Distance(transform.position, target.transform.position));
                }
                randomSkillId = 0;
                return true;
            }
        }

        // Falls back to the first Ready skill in slot order that has a target within its maxRange.
        // It returns true after calling Skill even if Skill then lacks MP, so the frame's basic
        // attack is skipped.
        for (int i = 0; i < skills.Length; i++)
        {
            var skill = skills[i];
            if (skill == null)
            {
                continue;
            }

            if (skill.state != CharacterSkill.State.Ready || !TryGetNearestAttackTarget(skill.maxRange, out Character target))
            {
                continue;
            }

            // Distance-max skills always travel their full range, and others stop at the target:
            // with a target 3 away and maxRange 5, the distance is 5 or 3.
            float distance = skill.distanceMax
                ? skill.maxRange
                : BattlePlane.Distance(transform.position, target.transform.position);
            Skill(skill, Util.GetAngle(transform.position, target.transform.position), distance);
            return true;
        }

        return false;
    }

    /// <summary>
    /// ID에 해당하는 스킬 사용
    /// </summary>
    /// <param name="id"></param>
    public void Skill(int id)
    {
        // Manual casts are dropped only when BattleManager exists and guild combat is not open;
        // without a BattleManager they go ahead.
        if (Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen)
        {
            return;
        }

        CharacterSkill skill = GetSkill(id);
        // Aims at the nearest target within the skill's maxRange, and nothing happens if there is
        // none.
        if (skill != null && TryGetNearestAttackTarget(skill.maxRange, out Character target))
        {
            if (skill.distanceMax)
            {
                Skill(skill, Util.GetAngle(transform.position, target.transform.position), skill.maxRange);
            }
            else
            {
                Skill(skill, Util.GetAngle(transform.position, target.transform.position), BattlePlane.Distance(transform.position, target.transform.position));
            }
        }
    }


    /// <summary>
    /// ID에 해당하는 스킬 즉시 진행 및 완료
    /// </summary>
    /// <param name="id"></param>
    public void FreeSkill(int id)
    {
        if (Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen)
        {
            return;
        }

        CharacterSkill skill = GetSkill(id);
        if (skill != null && TryGetNearestAttackTarget(skill.maxRange, out Character target))
        {
            if (skill.distanceMax)
            {
                Skill(skill, Util.GetAngle(transform.position, target.transform.position), skill.maxRange);
            }
            else
            {
                Skill(skill, Util.GetAngle(transform.position, target.transform.position), BattlePlane.Distance(transform.position, target.transform.position));
            }
        }
    }

    public float GetEnemyAngle()
    {
        // Searches a fixed radius of 10 and returns angle 0 when no target is found.
        if (TryGetNearestAttackTarget(10, out Character target))
        {
            return Util.GetAngle(transform.position, target.transform.position);
        }
        return 0;
    }
    /// <summary>
    /// 방향 지정가능 스킬, 대쉬 직접입력시 사용
    /// </summary>
    /// <param name="id"></param>
    /// <param name="angle"></param>
    /// <param name="distance"></param>
    public void Skill(int id, float angle, float distance)
    {
        // Uses the caller's angle and distance as given, with no target search, for directed
        // skills and manual dashes.
        if (Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen)
        {
            return;
        }

        var skill = GetSkill(id);
        if (skill != null)
        {
            Skill(skill, angle, distance);
        }
    }


    /// <summary>
    /// 스킬 공격 명령
    /// </summary>
    /// <param name="skill">스킬 정보</param>
    /// <param name="angle">스킬이 나가는 각도</param>
    /// <param name="distance">스킬이 나아갈 거리</param>
    protected virtual void Skill(CharacterSkill skill, float angle, float distance)
    {
        if (isSkillReady)
        {
            // The cheat flag or a pending free cast skips ConsumeMp by short-circuit, so no MP is
            // taken. mpFree is cleared only when the cast goes through.
            if (CharacterSkill.IsSkillCheatEnabled || mpFree || ConsumeMp(skill.consumeMp))
            {
                mpFree = false;
                skill.DoSkill(angle, distance, false);
            }
        }
    }

    /// <summary>
    /// 스킬 공격 명령
    /// </summary>
    /// <param name="skill">스킬 정보</param>
    /// <param name="angle">스킬이 나가는 각도</param>
    /// <param name="distance">스킬이 나아갈 거리</param>
    protected virtual void FreeSkill(CharacterSkill skill, float angle, float distance)
    {
        if (isSkillReady)
        {
            // Passes true to DoSkill as the free-cast flag; no MP is checked or spent here.
            skill.DoSkill(angle, distance, true);
        }
    }

    public override void Idle()
    {
        if (isSkill)
        {
            //휴식 금지
            return;
        }
        base.Idle();
    }

    public virtual void CompleteSkill(int id, bool isFree = false)
    {
        // A skill finishing after death changes nothing.
        if(!IsAlive)
        {
            return;
        }

        if (attackObj != null)
        {
            attackObj.gameObject.SetActive(false);
        }

        // Free casts skip Cool, so a skill cast through randomSkillId does not start its cooldown.
        if (!isFree)
        {
            var skill = GetSkill(id);
            if (skill != null)
            {
                skill.Cool();
            }
        }

        // isSkill must be cleared before Idle, or the isSkill check in Idle would block the switch
        // back to idle.
        isSkill = false;
        Idle();
    }

    /// <summary>
    /// 스킬 리스트 리턴
    /// </summary>
    /// <returns></returns>
    public List<CharacterAttack.Data> GetSkillList()
    {
        // Returns a new list of attack data from the filled slots in slot order, empty when no
        // slots exist.
        List<CharacterAttack.Data> datas = new List<CharacterAttack.Data>(skills == null ? 0 : skills.Length);
        if (skills == null)
        {
            return datas;
        }

        for (int i = 0; i < skills.Length; i++)
        {
            if (skills[i] != null)
            {
                datas.Add(skills[i].attackData);
            }
        }
        return datas;
    }

    /// <summary>
    /// 쿨다운 중인 스킬 중 하나를 랜덤으로 전부 초기화
    /// </summary>
    public void SkillCoolDownRandom()
    {
        // The next cast is made free even when no skill is cooling down.
        mpFree = true;
        if (skills == null)
            return;
        int count = 0;
        for (int i = 0; i < skills.Length; i++)
        {
            if (skills[i] != null && skills[i].currentCool.Value > 0)
            {
                count++;
            }
        }

        if (count == 0)
        {
            return;
        }

        // A uniform pick among cooling skills: with three cooling and rand 1, the countdown
        // reaches 0 on the second cooling skill in slot order, and only that one gets CoolDown.
        int rand = UnityEngine.Random.Range(0, count);
        for (int i = 0; i < skills.Length; i++)
        {
            var skill = skills[i];
            if (skill == null || skill.currentCool.Value <= 0)
            {
                continue;
            }
            if (rand-- == 0)
            {
                skill.CoolDown();
                break;
            }
        }
    }

    public void SkillCoolDown(float val)
    {
        if (skills == null)
            return;

        for (int i = 0; i < skills.Length; i++)
        {
            CharacterSkill skill = skills[i];
            // Skills with no cooldown left are skipped, so only those still cooling receive
            // CoolDown with val.
            if (skill != null && skill.currentCool.Value > 0)
            {
                skill.CoolDown(val);
            }
        }
    }
    /// <summary>
    /// 특정 속성 스킬 중 하나를 무작위로 추첨
    /// </summary>
    /// <param name="skillAttribute"></param>
    public void RandomSkill(Chart.SkillAttribute skillAttribute)
    {
        // Follows the same guild combat gate as the manual casts.
        if (Singleton<BattleManager>.HasInstance && !Singleton<BattleManager>.Instance.IsGuildCombatOpen)
        {
            return;
        }

        if (skills == null)
            return;
        int count = 0;
        for (int i = 0; i < skills.Length; i++)
        {
            if (skills[i] != null && skills[i].property == skillAttribute)
            {
                count++;
            }
        }

        if (count == 0)
        {
            return;
        }


        // Picks one skill of the given property uniformly and only stores its id; AutoSkill casts
        // it free on a later frame, and only while auto mode is on.
        int rand = UnityEngine.Random.Range(0, count);
        for (int i = 0; i < skills.Length; i++)
        {
            var skill = skills[i];
            if (skill != null && skill.property == skillAttribute)
            {
                if (rand-- == 0)
                {
                    randomSkillId = skill.attackData.id;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// 장착 스킬 중 스킬 쿨타임이 끝난 스킬을 리턴
    /// </summary>
    /// <returns>스킬 쿨타임 다 찬 스킬</returns>
    public CharacterSkill GetReadySkill()
    {
        if (skills == null)
        {
            return null;
        }

        for (int i = 0; i < skills.Length; i++)
        {
            CharacterSkill skill = skills[i];
            // Returns the first Ready skill in slot order, or null.
            if (skill != null && skill.state == CharacterSkill.State.Ready)
            {
                return skill;
            }
        }

        return null;
    }

    /// <summary>
    /// 스킬 애니메이션 실행
    /// </summary>
    /// <param name="ani"></param>
    public void Attack(CharacterSkill.AnimationData[] ani)
    {
        // Any running sequence is stopped first so that only one skill animation drives the
        // skeleton.
        state = State.ATTACK;
        if (attackAniCoroutine != null)
        {
            StopCoroutine(attackAniCoroutine);
        }
        attackAniCoroutine = StartCoroutine(StartAttackAnimation(ani));
    }

    /// <summary>
    /// 스킬 애니 진행
    /// </summary>
    /// <param name="ani"></param>
    /// <returns></returns>
    private IEnumerator StartAttackAnimation(CharacterSkill.AnimationData[] ani)
    {
        // The array must not be empty, since step 0 is played before the loop checks the length.
        int currentIdx = 0;
        float currentDuration = 0;
        skeletonAnimation.AnimationState.ClearTracks();
        skeletonAnimation.timeScale = ani[currentIdx].timeScale;
        skeletonAnimation.AnimationState.SetAnimation(0, ani[currentIdx].ani, ani[currentIdx].loop);

        while (currentIdx < ani.Length)
        {
            yield return null;
            currentDuration += Time.deltaTime;

            // Moves to the next step once the time in the current step reaches its duration,
            // clearing tracks and applying that step's timeScale and clip on track 0.
            if (currentDuration >= ani[currentIdx].duration)
            {
                // The counter restarts at duration minus elapsed, which is zero or below: with
                // duration 0.5 and 0.52 elapsed, it restarts at -0.02.
                currentDuration = ani[currentIdx].duration - currentDuration;
                currentIdx++;

                if (currentIdx < ani.Length)
                {
                    skeletonAnimation.AnimationState.ClearTracks();
                    skeletonAnimation.timeScale = ani[currentIdx].timeScale;
                    skeletonAnimation.AnimationState.SetAnimation(0, ani[currentIdx].ani, ani[currentIdx].loop);
                }
            }
        }
        attackAniCoroutine = null;
    }

    public enum SpineSlot
    {
        weapon,
        body,
        body_cos,
        head,
        head_cos,
        horn,
        weapon_cos,
        /// <summary>
        /// Max equals the number of slot entries before it, seven here.
        /// </summary>
        Max,
    }

    public enum CostumeSlot
    {
        body_cos,
        head_cos,
        weapon_cos,
        /// <summary>
        /// Max equals the number of costume slots, three here.
        /// </summary>
        Max,
    }

    public class Data
    {

    }
}
