/*
 * Drives a user character in a raid: the local user, a bot, or another user. SetPlayerData chooses
 * the role. The local user gets full stats from StatusManager. A bot, while the match manager's
 * isSuperGamer flag is set, gets those stats scaled by one random factor. Every other character
 * only receives its skill set and has its update loop stopped. During battle, the loop tries an
 * automatic skill first and otherwise a normal attack. Skill use is built into a RaidData and sent
 * through the match manager. Attack(RaidData) applies such data to the animation, the damage
 * totals, or the matching skill.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 자신을 포함한 유저 캐릭터.
/// </summary>
public class CharacterRaidPlayer : CharacterPlayer
{
    /// <summary>
    /// Copied into each outgoing RaidData. Attack passes it to AddEnemyDamage to record whose
    /// damage this is.
    /// </summary>
    public int idx;
    public bool isSuperGamer { get; private set;}
    
    public bool isMine { get; private set;}
    public string sessionId { get; private set;}
    public User.PlayerData playerData { get; private set;}

    /// <summary>
    /// Chooses between the AI and player normal-attack paths in CharacterUpdate.
    /// </summary>
    public bool isAI;

    /// <summary>
    /// Captured on the first Init and restored by later Init calls and after every completed skill.
    /// </summary>
    Vector3 initializePosition;
    
    public override void Init()
    {
        base.Init();
        // A zero vector counts as unset, so a character that starts exactly at the origin has its
        // position recaptured on every Init instead of restored.
        if(initializePosition.Equals(Vector3.zero))
            initializePosition = transform.position;
        else
            transform.position = initializePosition;
        sessionId = "";
        playerData = null;
        // The character stays hidden until SetPlayerData turns it back on.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Resets through the base Init, then either resets every skill cooldown or continues them,
    /// depending on the battle manager's IsSkillCoolReset flag.
    /// </summary>
    public void RaidInit()
    {
        base.Init();
        if (Singleton<RaidBattleManager>.Instance.IsSkillCoolReset)
        {
            SkillCoolAll();
        }
        else
        {
            SkillCoolAllContinue();
        }
    }

    /// <summary>
    /// 바디 정보만 가진 플레이어.
    /// </summary>
    public void SetPlayerData(BackendMatchManager.RaidPlayerData rpd)
    {
        gameObject.SetActive(true);
        // With no record, isSuperGamer is false, and sessionId keeps whatever Init or an earlier
        // call left.
        isSuperGamer = rpd.record != null && rpd.record. m_isSuperGamer;

        if(rpd.record != null)
            sessionId = rpd.record.m_sessionId;
        playerData = rpd.playerData;
        // The local user is identified only by a nickname match with the signed-in user.
        isMine = Singleton<FirebaseAuthManager>.Instance.Nickname == playerData.nickname;
        isAI = rpd.isAI;
        skeletonAnimation.SetSkin(playerData);
        
        if (isMine)
        {
            //자신 이면 모든 스텟 갱신.
            UpdateStat();
            Singleton<RaidUIManager>.Instance.UpdateSkillList();
            base.Init();//HP MP 풀회복
        }
        else if (isAI)
        {
            //AI인 경우. (다른 플레이어가 없었을 때 추가되는 봇)
            if (Singleton<BackendMatchManager>.Instance.isSuperGamer)
            {
                //AI이고 슈퍼 게이머인 경우 랜덤으로 스텟 적용.
                UpdateRandomStat();
                base.Init();//HP MP 풀회복.
            }
            else
            {
                SetSkill(Singleton<DataManager>.Instance.GetSkillDatasByPlayerData(playerData));
                // A bot in this branch stops its own update loop, like a remote user, so it acts
                // only when Attack is called with data.
                if (updateCoroutine != null)
                    StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }
        }
        else
        {
            //자신도, AI도 아닌경우.
            //스킬 세팅만...
            SetSkill(Singleton<DataManager>.Instance.GetSkillDatasByPlayerData(playerData));
            // Remote characters run no local attack loop; their actions arrive only through Attack
            // and the skills.
            if(updateCoroutine != null)
                StopCoroutine(updateCoroutine);
            updateCoroutine = null;
        }
    }

    /// <summary>
    /// Copies recovery, move speed, critical and attack values from StatusManager, then the skills
    /// currently equipped for the raid stage type. UpdateRandomStat mirrors this method with a
    /// scaling factor.
    /// </summary>
    public void UpdateStat()
    {
        SetRecoverHP(Singleton<StatusManager>.Instance.Hp_Recover_Per_Second,
            Singleton<StatusManager>.Instance.Hp_Recover_Per_Monster_Kill);
        SetRecoverMP(Singleton<StatusManager>.Instance.Mp_Recover_Per_Second,
            Singleton<StatusManager>.Instance.Mp_Recover_Per_Monster_Kill);

        UpdateMoveSpeed();

        SetBasicAttack(Singleton<StatusManager>.Instance.Critical_Chance_Val, 
            Singleton<StatusManager>.Instance.Upgrade_Critical_Chance_Val,
            Singleton<StatusManager>.Instance.Upgrade2_Critical_Chance_Val,
            Singleton<StatusManager>.Instance.Upgrade3_Critical_Chance_Val,
            Singleton<StatusManager>.Instance.ActualAttack, 
            Singleton<StatusManager>.Instance.CriticalDamage,
            Singleton<StatusManager>.Instance.UpgradeCriticalDamage,
            Singleton<StatusManager>.Instance.Upgrade2CriticalDamage,
            Singleton<StatusManager>.Instance.Upgrade3CriticalDamage,
            Singleton<StatusManager>.Instance.BaseDamagePerAttackMin,
            Singleton<StatusManager>.Instance.BaseDamagePerAttackMax);
        SetSkill(Singleton<DataManager>.Instance.GetCurrentSkillDatas(BattleManager.Type.RaidStage));
    }

    //레이드에서만 사용할 함수
    public override void SetSkill(List<SkillList.Data> datas)
    {
        // The array is created once with six slots; later calls reuse the same slots.
        if (skills == null)
        {
            skills = new CharacterSkill[6];
        }
        
        // Slot i is filled when datas has an entry at i with an id above zero; otherwise any skill
        // in the slot is returned to the pool and cleared. For example, ids [3, 0, 7] with slots
        // [3, 5, empty] refresh slot 0, release slot 1, fetch "Skill_7" into slot 2, and clear
        // slots 3 to 5.
        for (int i = 0; i < skills.Length; i++)
        {
            if (datas.Count > i && datas[i].id > 0)
            {
                //같은 스킬id가 아니라면 pool에서 찾아옴..
                if (skills[i] != null)
                {
                    //이미 스킬이 있는 경우.
                    if (skills[i].attackData.id == datas[i].id)
                    {
                        //같은 스킬 -> 그대로...
                        skills[i].SetAttackData(datas[i]);
                    }
                    else
                    {
                        // When both managers exist, the skill is swapped in both pools, and the
                        // object taken from the raid pool ends up in the slot.
                        if (Singleton<BattleManager>.HasInstance)
                        {
                            Singleton<BattleManager>.Instance.skillPooler.Put(skills[i]);
                            skills[i] = Singleton<BattleManager>.Instance.skillPooler.Get($"Skill_{datas[i].id}", transform);
                        }
                        if (Singleton<RaidBattleManager>.HasInstance)
                        {
                            Singleton<RaidBattleManager>.Instance.skillPooler.Put(skills[i]);
                            skills[i] = Singleton<RaidBattleManager>.Instance.skillPooler.Get($"Skill_{datas[i].id}", transform);
                        }
                        skills[i].gameObject.SetActive(true);
                        skills[i].SetAttackData(datas[i]);
                        skills[i].SetCharacter(this);
                    }
                }
                else
                {
                    if(Singleton<BattleManager>.HasInstance)
                        skills[i] = Singleton<BattleManager>.Instance.skillPooler.Get($"Skill_{datas[i].id}", transform);
                    if(Singleton<RaidBattleManager>.HasInstance)
                        skills[i] = Singleton<RaidBattleManager>.Instance.skillPooler.Get($"Skill_{datas[i].id}", transform);
                    skills[i].gameObject.SetActive(true);
                    skills[i].SetAttackData(datas[i]);
                    skills[i].SetCharacter(this);
                }
            }
            else if(skills[i] != null)
            {
                // The skill is handed back to whichever pools exist before the slot is emptied.
                if(Singleton<BattleManager>.HasInstance)
                    Singleton<BattleManager>.Instance.skillPooler.Put(skills[i]);
                if(Singleton<RaidBattleManager>.HasInstance)
                    Singleton<RaidBattleManager>.Instance.skillPooler.Put(skills[i]);
                skills[i] = null;
            }
        }
    }

    public void UpdateRandomStat()
    {
        // One factor between 0.8 and 1 scales every stat equally. At 0.9, an ActualAttack of 1000
        // becomes 900.
        var randomVal = UnityEngine.Random.Range(0.8f, 1f);
        SetRecoverHP(Singleton<StatusManager>.Instance.Hp_Recover_Per_Second * randomVal,
            Singleton<StatusManager>.Instance.Hp_Recover_Per_Monster_Kill * randomVal);
        SetRecoverMP(Singleton<StatusManager>.Instance.Mp_Recover_Per_Second * randomVal,
            Singleton<StatusManager>.Instance.Mp_Recover_Per_Monster_Kill * randomVal);

        UpdateMoveSpeed();

        SetBasicAttack(Singleton<StatusManager>.Instance.Critical_Chance_Val * randomVal, 
            Singleton<StatusManager>.Instance.Upgrade_Critical_Chance_Val * randomVal,
            Singleton<StatusManager>.Instance.Upgrade2_Critical_Chance_Val * randomVal,
            Singleton<StatusManager>.Instance.Upgrade3_Critical_Chance_Val * randomVal,
            Singleton<StatusManager>.Instance.ActualAttack * randomVal, 
            Singleton<StatusManager>.Instance.CriticalDamage * randomVal,
            Singleton<StatusManager>.Instance.UpgradeCriticalDamage * randomVal,
            Singleton<StatusManager>.Instance.Upgrade2CriticalDamage * randomVal,
            Singleton<StatusManager>.Instance.Upgrade3CriticalDamage * randomVal,
            Singleton<StatusManager>.Instance.BaseDamagePerAttackMin * randomVal,
            Singleton<StatusManager>.Instance.BaseDamagePerAttackMax * randomVal);
        // The same factor also scales the attack speed, and the attack is reinitialized
        // afterwards.
        attack.RandomSpeed(randomVal);
        attack.Initialize();
        // Skills come from this character's own player data, not from the local user's current
        // raid loadout.
        SetSkill(Singleton<DataManager>.Instance.GetSkillDatasByPlayerData(playerData));
    }

    protected override IEnumerator CharacterUpdate()
    {
        while (IsAlive)
        {
            if (Singleton<RaidBattleManager>.HasInstance && Singleton<RaidBattleManager>.Instance.state == RaidBattleManager.GameState.Battle)
            {
                // A normal attack is tried only when no automatic skill was used this frame, the
                // character is idle or moving, and no skill is in progress.
                if (!isSkillReady || skills == null || !RaidAutoSkill())
                {
                    if (state == State.IDLE || state == State.MOVE)
                    {
                        if (!isSkill)
                        {
                            if (isAI)
                            {
                                attack.RaidAIAttack();
                            }
                            else
                            {
                                attack.RaidPlayerAttack();
                            }
                        }
                    }
                }
            }
            yield return Yielders.EndOfFrame;
        }

        // Cleared when the character dies, so a later start can see that no loop is running.
        updateCoroutine = null;
    }

    /// <summary>
    /// Uses the first Ready slot in index order and returns true as soon as it has called Skill,
    /// whether or not Skill passed its MP check. Returns false only when no slot is ready.
    /// </summary>
    public bool RaidAutoSkill()
    {
        if (skills == null) return false;
        for(int i = 0; i < skills.Length; i++)
        {
            var skill = skills[i];
            if (skill == null || skill.state != CharacterSkill.State.Ready) continue;
            var targetTransform = Singleton<RaidBattleManager>.Instance.GetEnemy().transform;
            // A skill marked distanceMax always uses its full maxRange; any other skill uses the
            // current distance to the enemy.
            float maxDistance = skill.distanceMax ? skill.maxRange : BattlePlane.Distance(transform.position, targetTransform.position);
            Skill(skill, Util.GetAngle(transform.position, targetTransform.position), maxDistance);
            return true;
        }



        return false;
    }

    protected override void Skill(CharacterSkill skill, float angle, float distance)
    {
        // isSkillReady is cleared below, so no second skill can start until it is set again.
        if (!isSkillReady) return;
        // The cheat flag or a pending free cast skips the MP cost; otherwise the MP must be
        // consumed successfully.
        if (CharacterSkill.IsSkillCheatEnabled || mpFree || ConsumeMp(skill.consumeMp))
        {
            // A free cast covers only this one skill.
            mpFree = false;
            
            isSkill = true;
            isSkillReady = false;//스킬 중첩 방지용도
        
            var data = new CharacterAttack.RaidData();
            data.aniKey = skill.attackData.aniKey;
            data.type = skill.attackData.type;
            data.critical = skill.attackData.GetCri();
            data.realDamage = skill.attackData.GetDamage(data.critical);
            data.delayHit = skill.attackData.delayHit;
            data.soundPath = skill.attackData.soundPath;
            data.attackDuration = skill.attackData.attackDuration;

            // Damage is built in order: the base value for the rolled critical, the boss damage
            // multiplier, the property adjustment from the battle manager, the critical bonus if
            // any, and then the active skill multiplier.
            data.realDamage *= Singleton<StatusManager>.Instance.BossDamagePer;
            data.realDamage = Singleton<RaidBattleManager>.Instance.GetSkillRealDamage(data.realDamage, skill.property);

            // A skill with no attack count still counts as one hit.
            data.damageCount = skill.attackData.attackCount > 0 ? skill.attackData.attackCount : 1;
            
            // The type is forced to SKILL, overwriting the value copied above, so Attack routes
            // this data to the skill instead of the normal path.
            data.type = CharacterAttack.Type.SKILL;
            data.skillId = skill.attackData.id;
            data.idx = idx;

            // The bonus is a percentage. A value of 50 multiplies the damage by 1.5.
            if (data.critical != CharacterAttack.Critical.None)
                data.realDamage *= (1 + (Singleton<PassiveSkillManager>.Instance.GetCriticalActiveSkillDamage() * 0.01));

            data.realDamage *= Singleton<PassiveSkillManager>.Instance.GetActiveSkillAttackVal();

            // Nothing is applied locally here; the data only takes effect when it reaches Attack.
            Singleton<BackendMatchManager>.Instance.SendData(data);
        }
    }
    
    
    /// <summary>
    /// 로컬, 타유저 전부 판단될 수 있는 준비된 Attack Data이다. 
    /// 이걸 가지고 공격을 판단하도록한다.
    /// </summary>
    /// <param name="data"></param>
    public void Attack(CharacterAttack.RaidData data)
    {
        // Data for a dead character is dropped.
        if (!IsAlive) return;
        if (data.type == CharacterAttack.Type.NORMAL)
        {
            //일반 어택
            state = State.ATTACK;
            Right();
            skeletonAnimation.timeScale = data.attackSpeed;
            skeletonAnimation.AnimationState.SetAnimation(0, data.aniKey, false);
            attack.RaidAttack(data);

            // Passive triggers for normal attacks fire only on the local user's own character,
            // split by whether the hit was critical.
            if (isMine)
            {
                if (data.critical == CharacterAttack.Critical.None)
                {
                    Singleton<PassiveSkillManager>.Instance.BasicNormalAttack();
                }
                else
                {
                    Singleton<PassiveSkillManager>.Instance.CriticaNormalAttack();
                }
            }
            
            // Records the full damage of a multi-hit attack at once. For example, 500 realDamage
            // with damageCount 3 adds 1500 for this idx.
            Singleton<RaidBattleManager>.Instance.AddEnemyDamage(data.idx, data.realDamage * data.damageCount);
        }
        else
        {
            //스킬이냐.
            var skill = GetSkill(data.skillId);
            // If no equipped skill matches the id, the data is ignored.
            skill?.DoRaidSkill(data);
        }
    }

    public override void CompleteSkill(int id, bool isFree = false)
    {
        base.CompleteSkill(id, isFree);
        // After a skill finishes, the character snaps back to its stored start position.
        transform.position = initializePosition;
    }

    public void Damage(double damage)
    {
        hp.Damage(damage);
    }


    /// <summary>
    /// After the base death handling, the battle manager is told which player died.
    /// </summary>
    public override void Dead()
    {
        base.Dead();
        Singleton<RaidBattleManager>.Instance.DeadPlayer(this);
    }
}
