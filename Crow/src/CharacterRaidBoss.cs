/*
 * Runs a raid boss. SetData loads one stage's values into three attack slots and the boss HP.
 * StartAttackCoroutine starts a per-frame loop that, during battle, rolls an attack type and sends
 * it through the match manager. Attack plays the matching slot's animation and sound, then damages
 * all players after a delay. Incoming hits flash the hit materials for damageShowDuration seconds.
 * SetData has to run before the loop starts, because both the roll and the attack slots read the
 * stage info it stores.
 */
using System.Collections;
using Spine.Unity;
using UnityEngine;

public class CharacterRaidBoss : Character
{
    /// <summary>
    /// How long, in seconds, the hit materials stay on after a hit; at zero or below, hits do not
    /// flash at all.
    /// </summary>
    [SerializeField] private float damageShowDuration = 0.2f;

    private Chart.RaidStageInfo currentStageInfo;
    
    /// <summary>
    /// These three slots map to indices 0, 1 and 2 of the stage's speed and damage arrays in
    /// SetData.
    /// </summary>
    [SerializeField] private CharacterAttack.Data attackNormal;
    [SerializeField] private CharacterAttack.Data attackSkill1;
    [SerializeField] private CharacterAttack.Data attackSkill2;
    [SerializeField] SpineMaterials hitMaterials;

    private Coroutine coolCoroutine;
    
    /// <summary>
    /// Idle is called whenever any animation track completes, so the end of an attack animation
    /// returns the boss to idle.
    /// </summary>
    protected override void AnimationState_Complete(Spine.TrackEntry trackEntry)
    {
        base.AnimationState_Complete(trackEntry);
        //이런 방식으로 공격종료되는 느낌으로...
        Idle();
    }

    /// <summary>
    /// Indices are checked from the last one down, and the first roll that passes wins. So later
    /// entries get first chance. With percents [100, 30], index 1 is picked 30% of the time, and
    /// otherwise index 0 is always picked.
    /// </summary>
    void RaidBossAttack()
    {
        //여기서 레이드 보스 levelData의 값을 통해서 공격. + 패턴 등등.v
        for (int i = currentStageInfo.Enemy_Attack_Percent.Length - 1; i >= 0; i--)
        {
            // If no roll passes, nothing is sent and the state stays unchanged, so the loop rolls
            // again on the next frame.
            if (Rand.Percent(currentStageInfo.Enemy_Attack_Percent[i]))
            {
                state = State.ATTACK;
            
                //이거 타입을 보내줌..
                Singleton<BackendMatchManager>.Instance.SendData(currentStageInfo.Enemy_Attack_Type[i]);
                // Only the type is sent here. Animation and damage happen in Attack(type).
                break;
            }
        }
    }
    

    /// <summary>
    /// Rolls at most once per frame, and only during the Battle state while the boss is not already
    /// attacking. This keeps a new roll from starting during an attack.
    /// </summary>
    protected override IEnumerator CharacterUpdate()
    {
        while (IsAlive)
        {
            if (Singleton<RaidBattleManager>.Instance.state == RaidBattleManager.GameState.Battle 
                     && state != State.ATTACK)
            {
                RaidBossAttack();
            }
            yield return Yielders.EndOfFrame;
        }
    }

    protected override void Initialize()
    {
        // Repeated calls are ignored once isInitialize is set.
        if (isInitialize) return;
        base.Initialize();
    }

    public void StartAttackCoroutine()
    {
        // Stopping the old loop first keeps exactly one roll loop running.
        if(updateCoroutine != null)
            StopCoroutine(updateCoroutine);
        updateCoroutine = StartCoroutine(CharacterUpdate());
    }

    /// <summary>
    /// Each of Enemy_Attack_Speed and Enemy_Attack_Damage must have at least three entries.
    /// </summary>
    public void SetData(Chart.RaidStageInfo info)
    {
        currentStageInfo = info;
        attackNormal.attackSpeed = info.Enemy_Attack_Speed[0];
        // Attack damage is a percentage of the base damage. For example, Enemy_Damage 1000 with
        // Enemy_Attack_Damage[0] of 150 gives 1000 × 150 × 0.01 = 1500.
        attackNormal.damage = info.Enemy_Damage*info.Enemy_Attack_Damage[0] * 0.01f;
        attackSkill1.attackSpeed = info.Enemy_Attack_Speed[1];
        attackSkill1.damage = info.Enemy_Damage*info.Enemy_Attack_Damage[1] * 0.01f;
        attackSkill2.attackSpeed = info.Enemy_Attack_Speed[2];
        attackSkill2.damage = info.Enemy_Damage*info.Enemy_Attack_Damage[2] * 0.01f;
        hp.Set(info.Enemy_Hp);
    }
    
    
    public void Attack(Chart.RaidBossAttackType type)
    {
        state = State.ATTACK;
        CharacterAttack.Data atkData = null;
        // A type outside the three cases leaves atkData null.
        switch (type)
        {
            case Chart.RaidBossAttackType.Normal:
                atkData = attackNormal;
                break;
            case Chart.RaidBossAttackType.Skill1:
                atkData = attackSkill1;
                break;
            case Chart.RaidBossAttackType.Skill2:
                atkData = attackSkill2;
                break;
        }
        
        // The animation speed is set from attackSpeed, and the same value scales the hit delay in
        // DelayDamage.
        skeletonAnimation.timeScale = atkData.attackSpeed;
        skeletonAnimation.AnimationState.SetAnimation(0, atkData.aniKey, false);
        if (!string.IsNullOrEmpty(atkData.soundPath))
        {
            Singleton<SoundManager>.Instance.PlayEffect(atkData.soundPath);
        }
        

        // Damage is not applied now; it lands when the animation reaches its hit point.
        StartCoroutine(DelayDamage(atkData));
    }

    IEnumerator DelayDamage(CharacterAttack.Data data)
    {
        // The wait shrinks as speed grows. A delayHit of 0.6 at attackSpeed 2 waits 0.3 seconds.
        yield return Yielders.Get(data.delayHit / data.attackSpeed);
        Singleton<RaidBattleManager>.Instance.DamagePlayers(data.damage);
        if(data.camShake > 0f)
        {
            Singleton<RaidBattleManager>.Instance.ShakeCam(data.camShake);
        }
    }


    Coroutine damageCoroutine;
    public override void Damage(CharacterAttack.Data attackData, bool isStartDamage = true)
    {
        base.Damage(attackData, isStartDamage);
        if(damageShowDuration > 0f)
        {
            // A new hit restarts the flash instead of stacking a second one, so rapid hits keep it
            // on until damageShowDuration after the last hit.
            if (damageCoroutine != null) StopCoroutine(damageCoroutine);

            damageCoroutine = StartCoroutine(ShowDamageObj());
        }
        
    }

    IEnumerator ShowDamageObj()
    {
        // Forces the false state first and waits one frame, so a flash that was interrupted is
        // reset before being shown again.
        hitMaterials.SetMaterial(skeletonAnimation, false); 
        yield return Yielders.EndOfFrame;

        hitMaterials.SetMaterial(skeletonAnimation, true);

        yield return Yielders.Get(damageShowDuration);

        hitMaterials.SetMaterial(skeletonAnimation, false);
        damageCoroutine = null;
    }
}
