/*
 * Keeps the player's combat stats, derives the battle score from them, and decides when cached
 * stat values must be rebuilt. Each stat is the sum of about twenty sources, combined in
 * ComputeAllPassiveValue and read through GetAllPassiveValue. That sum is answered first from the
 * calculation scope, then from a per-stat array cache, and otherwise computed fresh. The cache is
 * tied to StatVersion, which InvalidateStats raises whenever saved data, the clock, or a timed
 * buff can change a stat. UpdateBattleScore invalidates, computes inside the scope, publishes the
 * result to BattleScore, and asks the backend to sync it when the score changed.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UniRx;
using User;

/// <summary>
/// One instance drives every stat read; the properties below pull from DataManager and other
/// singletons on each access unless a cache answers first.
/// </summary>
public class StatusManager : Singleton<StatusManager>
{
    /// <summary>
    /// Scope object that GetAllPassiveValue asks before any cache and writes each result into;
    /// InvalidateStats clears its values.
    /// </summary>
    private readonly PassiveValueCalculationScope passiveValueCalculationScope = new PassiveValueCalculationScope();
    // --------------------------------------------------------------------------------------------------

    #region Basic Stats

    public IDisposable BeginPassiveValueScope()
    {
        // The returned handle ends the scope when disposed; UpdateBattleScore wraps its whole
        // calculation in one using block.
        return passiveValueCalculationScope.Enter();
    }

    protected override void Awake()
    {
        // The base singleton setup must run first so that other code can reach this instance
        // through Singleton<StatusManager>.
        base.Awake();
        // The manager lives across scene loads, so cached stats and the last observed values stay
        // in place until something invalidates them.
        DontDestroyOnLoad(this);
        // Caching is only turned on in play mode; in edit mode every GetAllPassiveValue call
        // computes the sum fresh.
        statCacheEnabled = Application.isPlaying;
    }

    // --------------------------------------------------------------------------------------------------

    private double currentHp = 0;
    /// <summary>
    /// currentHp and currentMp hold the max HP and MP last handed to BattleManager, not the live
    /// pool; RefreshMaxHp and RefreshMaxMp charge the difference against them.
    /// </summary>
    private double currentMp = 0;

    // --------------------------------------------------------------------------------------------------

    // 데미지
    public double Attack_Up_Val { get { return (float)Singleton<DataManager>.Instance.GetConstValue("Char_Attack") + GetAllPassiveValue(Chart.Stat.Attack_Up_Val); } }
    /// <summary>
    /// Percent sum for attack: passive Attack_Up_Per plus four equipment grade/tier bonuses. Each
    /// bonus is that tier's passive value times the owned weapon, core and ring count in the range.
    /// </summary>
    public double Attack_Up_Per 
    { 
        get 
        { 
            // The grade/tier argument sets here must match the four combinations that
            // Attack_Up_Per_Equipment_Grade_Tier maps directly; any other set takes the slower
            // enum parse.
            return GetAllPassiveValue(Chart.Stat.Attack_Up_Per) +
                Attack_Up_Per_Equipment_Grade_Tier(3, 1, 5) +
                Attack_Up_Per_Equipment_Grade_Tier(4, 1, 3) +
                Attack_Up_Per_Equipment_Grade_Tier(5, 3, 5) +
                Attack_Up_Per_Equipment_Grade_Tier(6, 5, 5);
        } 
    }

    // 데미지(공격력)
    public double Attack
    {
        get
        {
            // Flat attack times the combined percent factor (attack percent plus skill-level-sum
            // percent) times the final-attack factor. EquipmentSwapScorer.Score repeats this same
            // formula with snapshot values.
            return Attack_Up_Val *
                ExtensionMethods.GetApplyPercentMultiplication(Attack_Up_Per + All_Skill_Level_Sum_Attack_Up_Per, MultiplicationType.OneHundredPercent_Down) *
                Last_Attack;
        }
    }

    public double ActualAttack
    {
        get 
        { 
            // Same as Attack, but PassiveSkillManager's Attack_Up_Val is added to the flat value
            // first; that source is not part of GetAllPassiveValue's sum.
            return (Attack_Up_Val + Singleton<PassiveSkillManager>.Instance.GetPassiveValue(Chart.Stat.Attack_Up_Val)) *
                ExtensionMethods.GetApplyPercentMultiplication(Attack_Up_Per + All_Skill_Level_Sum_Attack_Up_Per, MultiplicationType.OneHundredPercent_Down) * 
                Last_Attack; 
        }
    }

    // 데미지(공격력)
    // % 증가
    public double Last_Attack_Up_Per
    {
        get
        {
            // Stage bonus scales a configured constant. Example: a stage bonus of 3 and a constant
            // of 2 add 6 to the passive percent.
            return GetAllPassiveValue(Chart.Stat.Last_Attack_Up_Per) +
                Singleton<DataManager>.Instance.GetPlayerStageBonus() * Singleton<DataManager>.Instance.GetConstValue("StageBonus_Last_Attack_Up_Per_Value");
        }
    }

    public double Last_Attack
    {
        get
        {
            // Final-attack factor used by Attack, ActualAttack and the swap scorer; it depends
            // only on Last_Attack_Up_Per.
            return ExtensionMethods.GetApplyPercentMultiplication(Last_Attack_Up_Per, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // -----------------------------

    // 체력
    public double Hp_Up_Val { get { return Singleton<DataManager>.Instance.GetConstValue("Char_HP") + GetAllPassiveValue(Chart.Stat.Hp_Up_Val); } }

    // 퍼센트
    public float Hp_Up_Per { get { return (float)GetAllPassiveValue(Chart.Stat.Hp_Up_Per); } }

    // 체력(퍼센트)
    public double Hp
    {
        get
        {
            // Flat HP is scaled by the percent factor, and then the fraction is dropped with
            // Math.Truncate, so max HP is always a whole number.
            return (float)System.Math.Truncate(Hp_Up_Val * ExtensionMethods.GetApplyPercentMultiplication(Hp_Up_Per, MultiplicationType.OneHundredPercent_Down));
        }
    }

    /// <summary>
    /// Recomputes max HP and sends only the change to the live character. Example: a stored 1000
    /// and a new max of 1200 charge +200; a drop to 900 charges -100; an unchanged max charges
    /// nothing.
    /// </summary>
    public double RefreshMaxHp()
    {
        var maxhp = Hp;
        // After ResetForAccountSwitch the stored value is 0, so the first refresh charges the full
        // max HP.
        if(maxhp != currentHp)
        {
            if(Singleton<BattleManager>.HasInstance)
            {
                // When there is no BattleManager, the stored value is still updated, so the
                // skipped difference is not charged on a later call.
                Singleton<BattleManager>.Instance.ChargePlayerCharacterHP(maxhp - currentHp);
            }

            // Recording the new max keeps the next refresh from charging the same difference
            // twice.
            currentHp = maxhp;
        }

        return maxhp;
    }

    /// <summary>
    /// Clears per-account state so the next account's first refresh charges full HP and MP. It also
    /// drops cached stats and shows a zero score until UpdateBattleScore runs again.
    /// </summary>
    public void ResetForAccountSwitch()
    {
        currentHp = 0;
        currentMp = 0;
        currentActiveCooldownBasicCount = 0;
        // Raising the version discards every cached stat from the previous account before any stat
        // is read again.
        InvalidateStats();
        BattleScore.Value = 0;
    }

    // 마나
    public double Mp_Up_Val { get { return Singleton<DataManager>.Instance.GetConstValue("Char_MP") + GetAllPassiveValue(Chart.Stat.Mp_Up_Val); } }
    /// <summary>
    /// MP mirrors HP: a flat value, a float percent, and a truncated product in Mp.
    /// </summary>
    public float Mp_Up_Per { get { return (float)GetAllPassiveValue(Chart.Stat.Mp_Up_Per); } }
    public double Mp
    {
        get
        {
            return (float)System.Math.Truncate(Mp_Up_Val * ExtensionMethods.GetApplyPercentMultiplication(Mp_Up_Per, MultiplicationType.OneHundredPercent_Down));
        }
    }

    /// <summary>
    /// Same diff-and-charge rule as RefreshMaxHp, applied to MP through ChargePlayerCharacterMP.
    /// </summary>
    public double RefreshMaxMp()
    {
        var maxmp = Mp;
        if(maxmp != currentMp)
        {
            if(Singleton<BattleManager>.HasInstance)
            {
                Singleton<BattleManager>.Instance.ChargePlayerCharacterMP(maxmp - currentMp);
            }

            currentMp = maxmp;
        }

        return maxmp;
    }

    // 치명타 확률
    public float Critical_Chance_Val { get { return (float)(Singleton<DataManager>.Instance.GetConstValue("Char_Critical_Chance") + GetAllPassiveValue(Chart.Stat.Critical_Chance_Val)); } }
    /// <summary>
    /// The critical chance stays a percent here; CaptureCriticalChain multiplies it by 0.01, so 25
    /// becomes a 0.25 chance.
    /// </summary>
    public double Critical_Damage_Val { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Critical_Damage") + GetAllPassiveValue(Chart.Stat.Critical_Damage_Val); } }

    // 치명타 데미지(퍼센트)
    public double CriticalDamage
    {
        get
        {
            // The damage values, unlike the chance values, go through
            // GetApplyPercentMultiplication rather than a plain 0.01 scale.
            return ExtensionMethods.GetApplyPercentMultiplication(Critical_Damage_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    public float Upgrade_Critical_Chance_Val { get { return (float)GetAllPassiveValue(Chart.Stat.Upgrade_Critical_Chance_Val); } }
    public double Upgrade_Critical_Damage_Val { get { return GetAllPassiveValue(Chart.Stat.Upgrade_Critical_Damage_Val); } }

    public double UpgradeCriticalDamage
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Upgrade_Critical_Damage_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    public float Upgrade2_Critical_Chance_Val { get { return (float)GetAllPassiveValue(Chart.Stat.Upgrade2_Critical_Chance_Val); } }
    public double Upgrade2_Critical_Damage_Val { get { return GetAllPassiveValue(Chart.Stat.Upgrade2_Critical_Damage_Val); } }

    public double Upgrade2CriticalDamage
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Upgrade2_Critical_Damage_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    public float Upgrade3_Critical_Chance_Val { get { return (float)GetAllPassiveValue(Chart.Stat.Upgrade3_Critical_Chance_Val); } }
    public double Upgrade3_Critical_Damage_Val { get { return GetAllPassiveValue(Chart.Stat.Upgrade3_Critical_Damage_Val); } }

    public double Upgrade3CriticalDamage
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Upgrade3_Critical_Damage_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    /// <summary>
    /// Percent that feeds both LastActivateSkillDamage and the battle score bonus.
    /// </summary>
    public float Last_ActiveSkill_Up_Per { get { return (float)GetAllPassiveValue(Chart.Stat.Last_ActiveSkill_Up_Per); } }

    public double LastActivateSkillDamage
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Last_ActiveSkill_Up_Per, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // 전투력
    public UniRx.DoubleReactiveProperty BattleScore = new UniRx.DoubleReactiveProperty();

    // 공격속도
    public double Attack_Speed_Val { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Attack_Speed") + GetGuideAttackSpeed() + GetAllPassiveValue(Chart.Stat.Attack_Speed_Val); } }

    /// <summary>
    /// Adds PassiveSkillManager's attack speed on top of the summed value. Like AttackSpeed, the
    /// total is scaled by 0.001, so 1500 becomes 1.5.
    /// </summary>
    public double ActualAttackSpeed { get { return (Attack_Speed_Val + Singleton<PassiveSkillManager>.Instance.GetPassiveValue(Chart.Stat.Attack_Speed_Val)) * 0.001f; } }
    /// <summary>
    /// The configured value, the guide-mission bonus and the passive sum are scaled by 0.001.
    /// Example: a sum of 1200 gives 1.2.
    /// </summary>
    public double AttackSpeed { get { return Attack_Speed_Val * 0.001f; } }

    // 이동속도
    public double Move_Speed_Val { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Move_Speed") + GetGuideMoveSpeed() + GetAllPassiveValue(Chart.Stat.Move_Speed_Val); } }

    public double ActualMoveSpeed { get { return (Move_Speed_Val + Singleton<PassiveSkillManager>.Instance.GetPassiveValue(Chart.Stat.Move_Speed_Val)) * 0.001f; } }
    public double MoveSpeed { get { return Move_Speed_Val * 0.001f; } }

    /// <summary>
    /// The cooldown reduction is stored as a whole percent.
    /// </summary>
    public float CoolDown_Down_Val { get { return (float)GetAllPassiveValue(Chart.Stat.Active_CoolDown_Down_Val); } }

    public float CoolDown
    {
        get
        {
            // Percent reduction turned into a multiplier. Example: 20 gives 0.8; 0 gives 1.
            return 1 - (CoolDown_Down_Val * 0.01f);
        }
    }


    // 체력 초당 회복
    public double Hp_Recover_Per_Second { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Hp_Recover_Per_Second") + GetAllPassiveValue(Chart.Stat.Hp_Recover_Per_Second); } }

    // 마나 초당 회복
    public double Mp_Recover_Per_Second { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Mp_Recover_Per_Second") + GetAllPassiveValue(Chart.Stat.Mp_Recover_Per_Second); } }

    // 적 사냥당 체력 회복
    public double Hp_Recover_Per_Monster_Kill { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Hp_Recover_Per_Monster_Kill") + GetAllPassiveValue(Chart.Stat.Hp_Recover_Per_Monster_Kill); } }
    // 적 사냥당 마나 회복
    public double Mp_Recover_Per_Monster_Kill { get { return Singleton<DataManager>.Instance.GetConstValue("Char_Mp_Recover_Per_Monster_Kill") + GetAllPassiveValue(Chart.Stat.Mp_Recover_Per_Monster_Kill); } }

    // 보스에 주는 피해
    public float Boss_Damage_Per { get { return (float)GetAllPassiveValue(Chart.Stat.Boss_Damage_Per); } }

    public float BossDamagePer
    {
        get
        {
            // Boss damage uses the same increase conversion as the other percent stats, while the
            // HP-down stats below use the decrease variant.
            return ExtensionMethods.GetApplyPercentMultiplication(Boss_Damage_Per, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // 적 체력 감소%
    public float Enemy_Hp_Down_Per { get { return (float)GetAllPassiveValue(Chart.Stat.Enemy_Hp_Down_Per); } }

    public float EnemyHpDownPer
    {
        get
        {
            // Uses OneHundredPercentDecrease, unlike the increase stats that use
            // OneHundredPercent_Down.
            return ExtensionMethods.GetApplyPercentMultiplication(Enemy_Hp_Down_Per, MultiplicationType.OneHundredPercentDecrease);
        }
    }

    // 보스 체력 감소%
    public float Boss_Hp_Down_Per { get { return (float)GetAllPassiveValue(Chart.Stat.Boss_Hp_Down_Per); } }
    public float BossHpDownPer
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Boss_Hp_Down_Per, MultiplicationType.OneHundredPercentDecrease);
        }
    }

    // 평타 공격력
    public float Damage_Per_Attack_Min { get { return (float)GetAllPassiveValue(Chart.Stat.Damage_Per_Attack_Min); } }
    public float Damage_Per_Attack_Max { get { return (float)GetAllPassiveValue(Chart.Stat.Damage_Per_Attack_Max); } }

    private float baseDamagePerAttackMin = 0f;
    private float baseDamagePerAttackMax = 0f;

    /// <summary>
    /// The configured minimum is scaled by 0.01 and cached; the passive part is added unscaled on
    /// every read. Example: a configured 80 gives 0.8, and a passive 0.1 makes 0.9.
    /// </summary>
    public float BaseDamagePerAttackMin
    {
        get
        {
            // 0 marks "not loaded", so a configured value of 0 is looked up again on every read.
            if (baseDamagePerAttackMin == 0)
            {
                baseDamagePerAttackMin = (float)Singleton<DataManager>.Instance.GetConstValue("Damage_Per_Attack_Min") * 0.01f;
            }
            return baseDamagePerAttackMin + Damage_Per_Attack_Min;
        }
    }

    public float BaseDamagePerAttackMax
    {
        get
        {
            if (baseDamagePerAttackMax == 0)
            {
                baseDamagePerAttackMax = (float)Singleton<DataManager>.Instance.GetConstValue("Damage_Per_Attack_Max") * 0.01f;
            }
            return baseDamagePerAttackMax + Damage_Per_Attack_Max;
        }
    }

    private float enemyDamagePerAttackMin = 0f;
    private float enemyDamagePerAttackMax = 0f;

    /// <summary>
    /// The enemy per-attack values are the raw configured numbers, with no 0.01 scale and no
    /// passive bonus, cached lazily on the same 0 rule.
    /// </summary>
    public float EnemyDamagePerAttackMin
    {
        get
        {
            if(enemyDamagePerAttackMin == 0)
            {
                enemyDamagePerAttackMin = (float)Singleton<DataManager>.Instance.GetConstValue("Enemy_Damage_Per_Attack_Min");
            }
            return enemyDamagePerAttackMin;
        }
    }

    public float EnemyDamagePerAttackMax
    {
        get
        {
            if(enemyDamagePerAttackMax == 0)
            {
                enemyDamagePerAttackMax = (float)Singleton<DataManager>.Instance.GetConstValue("Enemy_Damage_Per_Attack_Max");
            }
            return enemyDamagePerAttackMax;
        }
    }

    // 평타 피해 증가
    public float Basic_Attack_Up_Per_Origin { get { return (float)GetAllPassiveValue(Chart.Stat.Basic_Attack_Up_Per); } }
    /// <summary>
    /// The Origin properties keep the raw percent for the battle score bonus; these versions apply
    /// the percent conversion for use in combat.
    /// </summary>
    public float Basic_Attack_Up_Per { get { return (float)ExtensionMethods.GetApplyPercentMultiplication(Basic_Attack_Up_Per_Origin, MultiplicationType.OneHundredPercent_Down); } }
    public float PVP_Basic_Attack_Up_Per_Origin { get { return (float)GetAllPassiveValue(Chart.Stat.PVP_Basic_Attack_Up_Per); } }
    public float PVP_Basic_Attack_Up_Per { get { return (float)ExtensionMethods.GetApplyPercentMultiplication(PVP_Basic_Attack_Up_Per_Origin, MultiplicationType.OneHundredPercent_Down); } }



    // 골드 획득률 증가
    public float Gold_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.Gold_Up_Val); } }
	/// <summary>
	/// Gold and EXP rates are the percent conversion of their passive sums.
	/// </summary>
	public float GoldRate
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Gold_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }
    public float Exp_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.Exp_Up_Val); } }
    public float ExpRate
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(Exp_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // 장비 재료 획득량 퍼센트
    public float EquipMTL_Percent_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.EquipMTL_Percent_Up_Val); } }  // % 단위
    public float EquipMTL_Percent_Up
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(EquipMTL_Percent_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // 스킬 재료 획득량 퍼센트
    public float SkillMTL_Percent_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.SkillMTL_Percent_Up_Val); } }  // % 단위
    public float SkillMTL_Percent_Up
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(SkillMTL_Percent_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // 외형 재료 획득량 퍼센트
    public float AvatarMTL_Percent_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.AvatarMTL_Percent_Up_Val); } }  // % 단위
    public float AvatarMTL_Percent_Up
    {
        get
        {
            return ExtensionMethods.GetApplyPercentMultiplication(AvatarMTL_Percent_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    // 코인 획득량 퍼센트
    public float EventCoin_Percent_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.EventCoin_Percent_Up_Val); } }  // % 단위
    public float EventCoin_Percent_Up
    {
        get
        {
            ExtensionMethods.GetApplyPercentMultiplication(EventCoin_Percent_Up_Val, MultiplicationType.OneHundredPercent_Down);
            return ExtensionMethods.GetApplyPercentMultiplication(EventCoin_Percent_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    /// <summary>
    /// Event coin uses two separate stats: a percent gain and a flat-named one, each converted the
    /// same way.
    /// </summary>
    public float EventCoin_Up_Val { get { return (float)GetAllPassiveValue(Chart.Stat.EventCoin_Up_Val); } }
    public float EventCoin_Up
    {
        get
        {
            ExtensionMethods.GetApplyPercentMultiplication(EventCoin_Up_Val, MultiplicationType.OneHundredPercent_Down);
            return ExtensionMethods.GetApplyPercentMultiplication(EventCoin_Up_Val, MultiplicationType.OneHundredPercent_Down);
        }
    }

    #endregion

    // --------------------------------------------------------------------------------------------------

    #region Etc Stats

    // 등급 티어별 공격력 증가
    public double Attack_Up_Per_Equipment_Grade_Tier(int grade, int tierMin, int tierMax)
    {
        // Picks the Chart.Stat entry that holds this grade/tier range's per-item bonus.
        Chart.Stat stat;

        // The four ranges that Attack_Up_Per asks for are mapped directly, so the common path
        // skips string formatting and enum parsing.
        if (grade == 3 && tierMin == 1 && tierMax == 5)
        {
            stat = Chart.Stat.Attack_Up_Per_Equipment_Grade_3_Tier_1_5;
        }
        else if (grade == 4 && tierMin == 1 && tierMax == 3)
        {
            stat = Chart.Stat.Attack_Up_Per_Equipment_Grade_4_Tier_1_3;
        }
        else if (grade == 5 && tierMin == 3 && tierMax == 5)
        {
            stat = Chart.Stat.Attack_Up_Per_Equipment_Grade_5_Tier_3_5;
        }
        else if (grade == 6 && tierMin == 5 && tierMax == 5)
        {
            stat = Chart.Stat.Attack_Up_Per_Equipment_Grade_6_Tier_5_5;
        }
        else
        {
            // Any other range builds the enum name from its numbers. Example: grade 2, tiers 1–4
            // gives "Attack_Up_Per_Equipment_Grade_2_Tier_1_4", which has to exist in Chart.Stat
            // for the parse to succeed.
            stat = Util.EnumParse<Chart.Stat>(string.Format("Attack_Up_Per_Equipment_Grade_{0}_Tier_{1}_{2}", grade, tierMin, tierMax));
        }

        // The per-item bonus comes from the same summed sources as every other stat.
        var allPassiveValue = GetAllPassiveValue(stat);

        // 타입마다 (개수 * 누적 증가량) 만큼 추가
        var totalCount = GetEquipmentLimitCountAllTypes(grade, tierMin, tierMax);
        // Example: a per-item bonus of 2 with 4 matching weapons, cores and rings gives 8.
        return allPassiveValue * totalCount;
    }

    // 보유 스킬 레벨 합계만큼 공격력 증가
    public double All_Skill_Level_Sum_Attack_Up_Per
    {
        get
        {
            // Each skill attribute's per-level percent is multiplied by the level count for that
            // attribute.
            double battleValue = GetAllPassiveValue(Chart.Stat.Battle_Level_Sum_Attack_Up_Per);
            double spiritValue = GetAllPassiveValue(Chart.Stat.Spirit_Level_Sum_Attack_Up_Per);
            double blastValue  = GetAllPassiveValue(Chart.Stat.Blast_Level_Sum_Attack_Up_Per);

            // The level counts go through the derived-value cache and are reused until StatVersion
            // changes or five seconds pass.
            double battleCount = GetSkillAttributeLevelCount(Chart.SkillAttribute.Battle);
            double spiritCount = GetSkillAttributeLevelCount(Chart.SkillAttribute.Spirit);
            double blastCount  = GetSkillAttributeLevelCount(Chart.SkillAttribute.Blast);

            // Example: Battle 0.5 × 10 levels + Spirit 0.2 × 5 + Blast 0 × 8 gives 6.
            return battleValue * battleCount + spiritValue * spiritCount + blastValue * blastCount;
        }
    }

    // 보유 스킬 레벨 합계만큼 공격력 증가 (속성별)
    public double Skill_Level_Sum_Attack_Up_Per(Chart.SkillAttribute skillAttribute)
    {
        // Returns only the per-level percent for one attribute, without multiplying by the level
        // count as All_Skill_Level_Sum_Attack_Up_Per does.
        switch (skillAttribute)
        {
            case Chart.SkillAttribute.Battle:
                return GetAllPassiveValue(Chart.Stat.Battle_Level_Sum_Attack_Up_Per);
            case Chart.SkillAttribute.Spirit:
                return GetAllPassiveValue(Chart.Stat.Spirit_Level_Sum_Attack_Up_Per);
            case Chart.SkillAttribute.Blast:
                return GetAllPassiveValue(Chart.Stat.Blast_Level_Sum_Attack_Up_Per);
        }

        // Any attribute other than the three listed yields 1.
        return 1;

    }

    // 모든 스킬 속성 액티브 스킬 데미지 증가
    public double All_Multiply_Last_Damage_Up_Per
    {
        get
        {
            return Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Battle) + Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Spirit) + Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Blast);
        }
    }

    // 스킬 속성 액티브 스킬 데미지 증가
    public float Multiply_Last_Damage_Up_Per(Chart.SkillAttribute skillAttribute)
    {
        // Each attribute reads its own active-skill final-damage stat; the value stays a percent.
        switch(skillAttribute)
        {
            case Chart.SkillAttribute.Battle:
                var battleValue = GetAllPassiveValue(Chart.Stat.Active_Battle_Multiply_Last_Damage_Per);
                return (float)battleValue;
            case Chart.SkillAttribute.Spirit:
                var spiritValue = GetAllPassiveValue(Chart.Stat.Active_Spirit_Multiply_Last_Damage_Per);
                return (float)spiritValue;
            case Chart.SkillAttribute.Blast:
                var blastValue = GetAllPassiveValue(Chart.Stat.Active_Blast_Multiply_Last_Damage_Per);
                return (float)blastValue;
        }

        // An attribute outside Battle, Spirit and Blast yields 1.
        return 1;
    }

    // 스킬 속성 최종 데미지 
    public double Multiply_Last_Damage_Up_Per_RealValue(Chart.SkillAttribute skillAttribute)
    {
        // Percent turned into a fraction. Example: 30 gives 0.3.
        return Multiply_Last_Damage_Up_Per(skillAttribute) * 0.01f;
    }


    /// <summary>
    /// Last value read by Active_CoolDown_Basic_Attack_Count; ResetForAccountSwitch clears it.
    /// </summary>
    int currentActiveCooldownBasicCount = 0;

    // 지정 개수의 평타마다 액티브 스킬 쿨감
    public int Active_CoolDown_Basic_Attack_Count 
    { 
        get
        {
            // Each read overwrites the stored count with the current passive sum.
            currentActiveCooldownBasicCount = (int)GetAllPassiveValue(Chart.Stat.Active_CoolDown_Down_Val_Per_Basic_Attack);
            return currentActiveCooldownBasicCount;
        }
    }

    public int BasicAttackCount
    {
        get 
        { 
            // Adds the PassiveSkillManager value to the summed one; both are truncated to int
            // separately before the addition.
            return (int)GetAllPassiveValue(Chart.Stat.Basic_Attack_Count) + (int)Singleton<PassiveSkillManager>.Instance.GetPassiveValue(Chart.Stat.Basic_Attack_Count); 
        }
    }

    // 스킬 랜덤 확률 증가
    public int Random_ActiveSkill_Battle { get { return (int)GetAllPassiveValue(Chart.Stat.Random_Active_Skill_Battle); } }
    public int Random_ActiveSkill_Blast { get { return (int)GetAllPassiveValue(Chart.Stat.Random_Active_Skill_Blast); } }
    public int Random_ActiveSkill_Spirit { get { return (int)GetAllPassiveValue(Chart.Stat.Random_Active_Skill_Spirit); } }

    /// <summary>
    /// Attribute-specific cooldown multiplier. Example: a 15 percent reduction gives 0.85; an
    /// attribute with no case gives 1.
    /// </summary>
    public float ActiveCoolDown(Chart.SkillAttribute attribute)
    {
        double attributeCoolDown = 0;

        switch (attribute)
        {
            case Chart.SkillAttribute.Battle:
                attributeCoolDown = GetAllPassiveValue(Chart.Stat.Active_CoolDown_Down_Val_Battle);
                break;
            case Chart.SkillAttribute.Blast:
                attributeCoolDown = GetAllPassiveValue(Chart.Stat.Active_CoolDown_Down_Val_Blast);
                break;
            case Chart.SkillAttribute.Spirit:
                attributeCoolDown = GetAllPassiveValue(Chart.Stat.Active_CoolDown_Down_Val_Spirit);
                break;
        }

        // Same 1 − percent × 0.01 rule as CoolDown, but taken from the attribute's own stat.
        return 1 - ((float)attributeCoolDown * 0.01f);
    }

    /// <summary>
    /// Bonus skill levels from knight parts only, read straight from that table and outside
    /// GetAllPassiveValue and its caches. The attribute bonus and the grade bonus are added
    /// together.
    /// </summary>
    public int GetSkillLevelUp(Chart.SkillAttribute attribute, int grade)
    {
        int levelUp = 0;
        switch (attribute)
        {
            case Chart.SkillAttribute.Battle:
                levelUp = (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Battle);
                break;
            case Chart.SkillAttribute.Blast:
                levelUp = (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Blast);
                break;
            case Chart.SkillAttribute.Spirit:
                levelUp = (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Spirit);
                break;
        }

        // Grades outside 1–5 add nothing, so the result is the attribute bonus alone.
        switch (grade)
        {
            case 1:
                levelUp += (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Grade_1);
                break;
            case 2:
                levelUp += (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Grade_2);
                break;
            case 3:
                levelUp += (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Grade_3);
                break;
            case 4:
                levelUp += (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Grade_4);
                break;
            case 5:
                levelUp += (int)GetKnightPartsStat(Chart.Stat.Skill_Level_Up_Per_Grade_5);
                break;

        }

        return levelUp;
    }

    #endregion

    // --------------------------------------------------------------------------------------------------

    #region 전체 스탯

    public double GetAllPassiveValue(Chart.Stat stat)
    {
        // The guild manager gets to refresh its own data before any lookup, so a guild change can
        // be seen before the cached value is reused.
        if (Singleton<GuildManager>.HasInstance)
        {
            Singleton<GuildManager>.Instance.EnsureFreshness();
        }

        // A value already stored in the active scope wins over both the stat cache and a fresh
        // computation.
        if (passiveValueCalculationScope.TryGetValue(stat, out double scopedValue))
        {
            return scopedValue;
        }

        // With caching on, the value goes through the versioned per-stat cache; with it off, it is
        // summed fresh on every call.
        var value = statCacheEnabled ? GetCachedAllPassiveValue(stat) : ComputeAllPassiveValue(stat);
        // The result is written into the scope, so later reads of the same stat return it from
        // there until InvalidateStats clears the scope.
        passiveValueCalculationScope.Store(stat, value);
        return value;
    }

    /// <summary>
    /// Profiler marker that times each full recomputation, which happens on a cache miss or when
    /// caching is off.
    /// </summary>
    private static readonly ProfilerMarker AggregateMissMarker = new ProfilerMarker("Stats.GetAllPassiveValue.Miss");

    /// <summary>
    /// Sums every stat source for one stat. Twenty sources are added with equal weight;
    /// PassiveSkillManager is not one of them, and the Actual* properties add it separately.
    /// </summary>
    private double ComputeAllPassiveValue(Chart.Stat stat)
    {
        using var _ = AggregateMissMarker.Auto();

        var growthLevelValue = GetGrowthLevelStat(stat);
        var growthUpgradeValue = GetGrowthUpgradeStat(stat);
        var growthRuneValue = GetGrowthRuneStat(stat);
        var growthOptionValue = GetGrowthOptionStat(stat);
        var equipmentValue = GetEquipmentStat(stat);
        var growthHighValue = GetGrowthHighStat(stat);
        var skillValue = GetSkillStat(stat);
        var skillBonusValue = GetSkillBonusStat(stat);
        var avatarValue = GetAvatarStat(stat);
        var rewardBuffValue = GetRewardBuffStat(stat);
        var flameValue = GetFlameStat(stat);
        var guildValue = GetGuildPassiveStat(stat);
        var skillPotentialValue = GetSkillPotentialStat(stat);
        var offlineValue = GetOfflinePassiveStat(stat);
        var guideValue = GetGuideStat(stat);
        var costumeValue = GetCostumeStat(stat);
        var costumeSetValue = GetCostumeSetStat(stat);
        var buffValue = GetBuffStat(stat);
        var artifactValue = GetArtifactStat(stat);
        var knightPartsValue = GetKnightPartsStat(stat);

        // Plain addition, so a source that does not provide this stat is expected to contribute 0
        // to the total.
        var totalPassiveValue =
            growthLevelValue +
            growthUpgradeValue +
            growthRuneValue +
            growthOptionValue +
            equipmentValue +
            growthHighValue +
            skillValue +
            skillBonusValue +
            avatarValue +
            rewardBuffValue +
            flameValue +
            guildValue +
            skillPotentialValue +
            offlineValue +
            guideValue +
            costumeValue +
            costumeSetValue +
            buffValue +
            artifactValue +
            knightPartsValue;

        return totalPassiveValue;
    }

    public double GetArtifactStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetArtifactStat(stat);
    }

    public double GetBuffStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetBuffStat(stat);
    }

    public double GetGrowthLevelStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetGrowthLevelStat(stat);
    }

    public double GetGrowthHighStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetGrowthHighStat(stat);
    }

    public double GetGrowthUpgradeStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetGrowthUpgradeStat(stat);
    }

    public double GetGrowthRuneStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetGrowthRuneStat(stat);
    }

    public double GetGrowthOptionStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetGrowthOptionStat(stat);
    }

    // 무기/코어/반지
    public double GetEquipmentStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetEquipmentStat(stat);
    }

    // 아바타
    public double GetAvatarStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetAvatarStat(stat);
    }

    public double GetSkillStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetSkillStat(stat);
    }

    public double GetSkillBonusStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetSkillBonusStat(stat);
    }

    // 스킬 보너스 능력치
    public double GetSkillPotentialStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetTable<User.SkillData>(User.TableName.Skill).GetPotentialStat(stat);
    }

    #region 초월 보상 버프 적용

    public double GetRewardBuffStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetRewardBuffStat(stat);
    }
    #endregion

    #region 정령 속성 버프 적용

    // 펫(정령)
    public double GetFlameStat(Chart.Stat stat)
    {
        // Pets ("flame") add their passive skill value only when their passive skill matches the
        // requested stat.
        var petData = Singleton<DataManager>.Instance.GetPetListDatas();

        double value = 0f;
        for(int i = 0; i < petData.Count; i++)
        {
            var data = petData[i];
            // Pets at level 0 are skipped, so an unleveled pet contributes nothing.
            if(data.level > 0)
            {
                if(data.info.Passive_Skill == stat)
                {
                    value += data.GetSkillValue();
                }
            }
        }

        return value;
    }

    #endregion

    // 해당 스킬 속성의 레벨 개수 (최대 레벨 데이터 확인)
    public double GetSkillAttributeLevelCount(Chart.SkillAttribute skillAttribute)
    {
        // Goes through the derived-value cache keyed by attribute.
        return GetCachedSkillAttributeLevelCount(skillAttribute);
    }

    // 코스튬
    public double GetCostumeStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetCostumeStat(stat);
    }

    // 코스튬 세트
    public double GetCostumeSetStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetCostumeSetStat(stat);
    }

    #region 가신단 효과

    public double GetGuildPassiveStat(Chart.Stat stat)
    {
        // Without a guild manager the guild source counts as 0.
        if (!Singleton<GuildManager>.HasInstance)
            return 0;

        return Singleton<GuildManager>.Instance.GetPassiveStat(stat);
    }

    #endregion

    #region 가이드 미션

    private double GetGuideStat(Chart.Stat stat)
    {
        // Looks up the guide reward for the current raw guide index; NotifyUserDataSaved
        // invalidates when MissionData's GuideIdx changes.
        return Singleton<DataManager>.Instance.GetGuideRewardStat(Singleton<DataManager>.Instance.GetRawGuideIdx(), stat);
    }

    private float GetGuideAttackSpeed()
    {
        // The configured speed bonus applies only once the guide completion bonus is present;
        // otherwise it adds 0.
        if (Singleton<DataManager>.Instance.HasGuideCompletionBonusRaw())
        {
            return (float)Singleton<DataManager>.Instance.GetConstValue("RewardBuff_GuideMission_Attack_Speed");
        }

        return 0;
    }

    private float GetGuideMoveSpeed()
    {
        if (Singleton<DataManager>.Instance.HasGuideCompletionBonusRaw())
        {
            return (float)Singleton<DataManager>.Instance.GetConstValue("RewardBuff_GuideMission_Move_Speed");
        }

        return 0;
    }

    public double GetOfflinePassiveStat(Chart.Stat stat)
    {
        return Singleton<DataManager>.Instance.GetOfflineStat(stat);
    }


    #endregion

    /// <summary>
    /// Exposes PassiveSkillManager's value with a presence check; ComputeAllPassiveValue does not
    /// call it.
    /// </summary>
    public double GetSkillPassiveStat(Chart.Stat stat)
    {
        if(Singleton<PassiveSkillManager>.HasInstance)
        {
            return Singleton<PassiveSkillManager>.Instance.GetPassiveValue(stat);
        }
        else
        {
            return 0;
        }
    }

    #endregion

    #region 전투력 계산 비율

    // 공격속도
    float attackSpeedRate = 0;
    /// <summary>
    /// Each battle score rate below is a configured weight loaded on first read and then kept.
    /// InvalidateStats does not reset these weights, and a configured 0 is fetched again on every
    /// read because 0 also means "not loaded".
    /// </summary>
    public float Attack_Speed_Rate
    {
        get
        {
            if(attackSpeedRate == 0)
            {
                attackSpeedRate = (float)Singleton<DataManager>.Instance.GetConstValue("Attack_Speed_Rate");
            }

            return attackSpeedRate;
        }
    }

    // 이동속도
    float moveSpeedRate = 0;
    public float Move_Speed_Rate
    {
        get
        {
            if(moveSpeedRate == 0)
            {
                moveSpeedRate = (float)Singleton<DataManager>.Instance.GetConstValue("Move_Speed_Rate");
            }

            return moveSpeedRate;
        }
    }

    // 전투 스킬 증가
    float battleSkillRate = 0;
    public float Battle_Skill_Rate 
    { 
        get
        {
            if(battleSkillRate == 0)
            {
                battleSkillRate = (float)Singleton<DataManager>.Instance.GetConstValue("Battle_Skill_Rate");
            }

            return battleSkillRate;
        }
    }
    // 정령 스킬 증가
    float spiritSkillRate = 0;
    public float Spirit_Skill_Rate 
    { 
        get
        {
            if(spiritSkillRate == 0)
            {
                spiritSkillRate = (float)Singleton<DataManager>.Instance.GetConstValue("Spirit_Skill_Rate");
            }

            return spiritSkillRate;
        }
    }
    // 폭발 스킬 증가
    float blastSkillRate = 0;
    public float Blast_Skill_Rate 
    { 
        get
        {
            if(blastSkillRate == 0)
            {
                blastSkillRate = (float)Singleton<DataManager>.Instance.GetConstValue("Blast_Skill_Rate");
            }

            return blastSkillRate;
        }
    }

    // 체력
    float hpRate = 0;
    public float Hp_Rate 
    { 
        get
        {
            if(hpRate == 0)
            {
                hpRate = (float)Singleton<DataManager>.Instance.GetConstValue("Hp_Rate");
            }

            return hpRate;
        }
    }
    
    // 마나
    float mpRate = 0;
    public float Mp_Rate 
    { 
        get
        {
            if(mpRate == 0)
            {
                mpRate = (float)Singleton<DataManager>.Instance.GetConstValue("Mp_Rate");
            }

            return mpRate;
        }
    }

    // 초당 체력 회복
    float hpSecRate = 0;
    public float Hp_Sec_Rate 
    { 
        get
        {
            if(hpSecRate == 0)
            {
                hpSecRate = (float)Singleton<DataManager>.Instance.GetConstValue("Hp_Sec_Rate");
            }

            return hpSecRate;
        }
    }

    // 초당 마나 회복
    float mpSecRate = 0;
    public float Mp_Sec_Rate 
    { 
        get 
        { 
            if(mpSecRate == 0)
            {
                mpSecRate = (float)Singleton<DataManager>.Instance.GetConstValue("Mp_Sec_Rate");
            }

            return mpSecRate;
        }
    }

    // 적 처치로 인한 체력 회복
    float hpKillRate = 0;
    public float Hp_Kill_Rate 
    { 
        get
        {
            if(hpKillRate == 0)
            {
                hpKillRate = (float)Singleton<DataManager>.Instance.GetConstValue("Hp_Kill_Rate");
            }

            return hpKillRate;
        }
    }

    // 적 처치로 인한 마나 회복
    float mpKillRate = 0;
    public float Mp_Kill_Rate 
    { 
        get 
        { 
            if(mpKillRate == 0)
            {
                mpKillRate = (float)Singleton<DataManager>.Instance.GetConstValue("Mp_Kill_Rate");
            }

            return mpKillRate;
        }
    }

    // 보스에 주는 피해
    float bossDamageRate = 0;
    public float Boss_Damage_Rate 
    { 
        get
        {
            if(bossDamageRate == 0)
            {
                bossDamageRate = (float)Singleton<DataManager>.Instance.GetConstValue("Boss_Damage_Rate");
            }

            return bossDamageRate;
        }
    }

    // 적 생명력 감소
    float enemyHpDownRate = 0;
    public float Enemy_Hp_Down_Rate
    {
        get
        {
            if(enemyHpDownRate == 0)
            {
                enemyHpDownRate = (float)Singleton<DataManager>.Instance.GetConstValue("Enemy_Hp_Down_Rate");
            }

            return enemyHpDownRate;
        }
    }
    
    // 보스 생명력 감소
    float bossHpDownRate = 0;
    public float Boss_Hp_Down_Rate
    {
        get
        {
            if(bossHpDownRate == 0)
            {
                bossHpDownRate = (float)Singleton<DataManager>.Instance.GetConstValue("Boss_Hp_Down_Rate");
            }

            return bossHpDownRate;
        }
    }

    // 기본 공격력 최소값
    float attackMinRate = 0;
    public float Attack_Min_Rate {
        get
        {
            if(attackMinRate == 0)
            {
                attackMinRate = (float)Singleton<DataManager>.Instance.GetConstValue("Attack_Min_Rate");
            }

            return attackMinRate;
        }
    }

    // 기본 공격력 최대값
    float attackMaxRate = 0;
    public float Attack_Max_Rate 
    { 
        get
        {
            if(attackMaxRate == 0)
            {
                attackMaxRate = (float)Singleton<DataManager>.Instance.GetConstValue("Attack_Max_Rate");
            }

            return attackMaxRate;
        }
    }

    // 발동 스킬 데미지 증가
    float lastActiveSkillRate = 0;
    public float Last_ActiveSkill_Rate 
    { 
        get
        {
            if(lastActiveSkillRate == 0)
            {
                lastActiveSkillRate = (float)Singleton<DataManager>.Instance.GetConstValue("Last_ActiveSkill_Rate");
            }

            return lastActiveSkillRate;
        }
    }

    // 평타 피해 증가
    float basicAttackRate = 0;
    public float Basic_Attack_Rate 
    { 
        get
        {
            if(basicAttackRate == 0)
            {
                basicAttackRate = (float)Singleton<DataManager>.Instance.GetConstValue("Basic_Attack_Rate");
            }

            return basicAttackRate;
        }
    }
    
    // 콜로세움 평타 피해 증가
    float pvpBasicAttackRate = 0;
    public float PVP_Basic_Attack_Rate 
    { 
        get
        {
            if(pvpBasicAttackRate == 0)
            {
                pvpBasicAttackRate = (float)Singleton<DataManager>.Instance.GetConstValue("PVP_Basic_Attack_Rate");
            }

            return pvpBasicAttackRate;
        }
    }

    #endregion

    #region KnightParts

    /// <summary>
    /// Reads the knight parts table directly; used as a source in ComputeAllPassiveValue and on its
    /// own by GetSkillLevelUp.
    /// </summary>
    public double GetKnightPartsStat(Chart.Stat stat)
    {
        KnightPartsData knightPartsData = Singleton<DataManager>.Instance.GetTable<KnightPartsData>(User.TableName.KnightParts);
        return knightPartsData.GetStat(stat);
    }
    #endregion

    #region 재화 획득 증가

    // 장비 재료 획득량 퍼센트 증가
    public float EquipMTL_Up_Val 
    {
        get
        {
            // A whole percent turned into a multiplier. Example: 25 gives 1.25.
            return 1 + ((float)GetAllPassiveValue(Chart.Stat.EquipMTL_Up_Val) * 0.01f);
        }
    }

   

    // 스킬 재료 획득량 퍼센트 증가
    public float SkillMTL_Up_Val
    {
        get
        {
            return 1 + ((float)GetAllPassiveValue(Chart.Stat.SkillMTL_Up_Val) * 0.01f);
        }
    }

    // 코스튬 재료 획득량 퍼센트 증가
    public double CostumeMTL_Percent_Up_Val
    {
        get
        {
            // Returned as the raw percent, unlike the other material stats, which are returned as
            // 1 + percent × 0.01.
            return GetAllPassiveValue(Chart.Stat.CostumeMTL_Percent_Up_Val);
        }
    }

    // 외형 재료 획득량 퍼센트 증가
    public float AvatarMTL_Up_Val
    {
        get
        {
            return 1 + ((float)GetAllPassiveValue(Chart.Stat.AvatarMTL_Up_Val) * 0.01f);
        }
    }

    #endregion

    #region 전투력 산식

    /// <summary>
    /// Profiler marker that times a full battle score update.
    /// </summary>
    private static readonly ProfilerMarker UpdateBattleScoreMarker = new ProfilerMarker("Stats.UpdateBattleScore");

    /// <summary>
    /// Recomputes the battle score, publishes it to BattleScore, and asks the backend to sync when
    /// it changed. RefreshMaxHp and RefreshMaxMp run inside it, so calling it also charges any max
    /// HP or MP change to the live character.
    /// </summary>
    public double UpdateBattleScore()
    {
        using var _ = UpdateBattleScoreMarker.Auto();

        // Invalidating first forces every stat in the calculation to be recomputed instead of
        // reused from the cache.
        InvalidateStats();
        // The previous score is kept so the sync request below fires only when the value actually
        // changed.
        var prevBattleScore = BattleScore.Value;

        double resultBattleScore;
        // Inside the scope, each stat read during this calculation is stored in the scope after
        // its first computation.
        using (BeginPassiveValueScope())
        {
            resultBattleScore = CalculateBattleScore();
        }

        // Invalidating again clears the scope's stored values and raises the version, so later
        // stat reads are computed fresh.
        InvalidateStats();
        BattleScore.Value = resultBattleScore;
        // The value is read back from the property so that the comparison and the sync request use
        // exactly what was published.
        var battleScore = BattleScore.Value;

        // Server battle score sync must run after the local score has been recalculated.
        if (prevBattleScore != battleScore && 
            Singleton<BackendManager>.HasInstance && 
            Singleton<BattleManager>.HasInstance)
        {
            Singleton<BackendManager>.Instance.RequestBattleScoreSync(battleScore);
        }

        // Returns the published score whether or not a sync request was sent.
        return battleScore;
    }

    /// <summary>
    /// Scores equipment swaps against a snapshot of the current stats: the attack
    /// inputs, critical chain and score bonus are captured once, and only the
    /// Attack_Up_Per / Last_Attack_Up_Per entries of the swapped items are applied
    /// per candidate.
    /// </summary>
    public readonly struct EquipmentSwapScorer
    {
        /// <summary>
        /// Snapshot fields filled once by the constructor; the struct is readonly, so scoring never
        /// changes them.
        /// </summary>
        private readonly double attackUpVal;
        private readonly double attackUpPer;
        private readonly double skillLevelSumAttackUpPer;
        private readonly double lastAttackUpPer;
        private readonly CriticalChain criticalChain;
        private readonly float bonus;

        /// <summary>
        /// Reading these properties goes through GetAllPassiveValue as usual, so the snapshot
        /// reflects the current cache and scope state.
        /// </summary>
        internal EquipmentSwapScorer(StatusManager status)
        {
            attackUpVal = status.Attack_Up_Val;
            attackUpPer = status.Attack_Up_Per;
            skillLevelSumAttackUpPer = status.All_Skill_Level_Sum_Attack_Up_Per;
            lastAttackUpPer = status.Last_Attack_Up_Per;
            // The critical factors are captured once and do not depend on the item being scored.
            criticalChain = status.CaptureCriticalChain();
            // Uses Hp and Mp instead of RefreshMaxHp and RefreshMaxMp, so building a scorer never
            // charges HP or MP to the live character.
            bonus = status.CalculateBattleScoreBonus(status.Hp, status.Mp);
        }

        /// <summary>Score of the captured state (no edits).</summary>
        public double CurrentScore { get { return Score(null, null); } }

        /// <summary>Battle score with `removed` taken off and `added` put on; with
        /// both null it is the CurrentScore total (same formula, no edits).</summary>
        public double Score(StatData removed, StatData added)
        {
            // Starts each candidate from the captured percents, so scoring one candidate never
            // changes the next one's starting point.
            double attackPer = attackUpPer;
            double lastAttackPer = lastAttackUpPer;
            // Removal comes first with sign −1. Example: base Attack_Up_Per 50, removing an item
            // with 10 and adding one with 15 gives 55.
            ApplyEquipStat(removed, -1, ref attackPer, ref lastAttackPer);
            ApplyEquipStat(added, 1, ref attackPer, ref lastAttackPer);

            // Same formula as the Attack property, with the two edited percents in place of the
            // live ones.
            double attack = attackUpVal *
                ExtensionMethods.GetApplyPercentMultiplication(attackPer + skillLevelSumAttackUpPer, MultiplicationType.OneHundredPercent_Down) *
                ExtensionMethods.GetApplyPercentMultiplication(lastAttackPer, MultiplicationType.OneHundredPercent_Down);

            // Uses the same chain and bonus multiplication as CalculateBattleScore, so the score
            // without edits matches the live battle score for the captured state.
            return criticalChain.ApplyTo(attack) * bonus;
        }

        /// <summary>
        /// Only Attack_Up_Per and Last_Attack_Up_Per entries move the score; any other stat type on
        /// an item is ignored.
        /// </summary>
        private static void ApplyEquipStat(StatData stat, int sign, ref double attackPer, ref double lastAttackPer)
        {
            // A null entry means no item on that side, which is how CurrentScore scores without
            // edits.
            if (stat == null)
                return;
            switch (stat.type)
            {
                case Chart.Stat.Attack_Up_Per:
                    attackPer += sign * stat.value;
                    return;
                case Chart.Stat.Last_Attack_Up_Per:
                    lastAttackPer += sign * stat.value;
                    return;
            }
        }
    }

    // Critical chance/damage factors applied on top of the attack value.
    private struct CriticalChain
    {
        /// <summary>
        /// Chance fields hold fractions (percent × 0.01); damage fields hold the converted
        /// multipliers from GetApplyPercentMultiplication.
        /// </summary>
        public double rate, damage;
        public double upgradeRate, upgradeDamage;
        public double upgrade2Rate, upgrade2Damage;
        public double upgrade3Rate, upgrade3Damage;

        /// <summary>
        /// Each further tier multiplies in all the factors before it, so a zero rate at any tier
        /// removes that tier and every later one.
        /// </summary>
        public double ApplyTo(double attack)
        {
            // Example: attack 100, rate 0.5, damage 2 and all upgrade rates 0 give 100 + 100 × 0.5
            // × 2 = 200.
            return attack +
                attack * rate * damage +
                attack * rate * upgradeRate * damage * upgradeDamage +
                attack * rate * upgradeRate * damage * upgradeDamage * upgrade2Rate * upgrade2Damage +
                attack * rate * upgradeRate * damage * upgradeDamage * upgrade2Rate * upgrade2Damage * upgrade3Rate * upgrade3Damage;
        }
    }

    /// <summary>
    /// Live version of the score: the critical chain is applied to Attack, then multiplied by the
    /// bonus built from refreshed max HP and MP.
    /// </summary>
    private double CalculateBattleScore()
    {
        // RefreshMaxHp and RefreshMaxMp run here, so computing the score also pushes any max HP or
        // MP change to BattleManager.
        return CaptureCriticalChain().ApplyTo(Attack) *
            CalculateBattleScoreBonus(RefreshMaxHp(), RefreshMaxMp());
    }

    /// <summary>
    /// Reads the eight critical inputs at one moment, so the chain stays consistent for both live
    /// scoring and swap scoring.
    /// </summary>
    private CriticalChain CaptureCriticalChain()
    {
        return new CriticalChain
        {
            rate = Critical_Chance_Val * 0.01f,
            damage = CriticalDamage,
            upgradeRate = Upgrade_Critical_Chance_Val * 0.01f,
            upgradeDamage = UpgradeCriticalDamage,
            upgrade2Rate = Upgrade2_Critical_Chance_Val * 0.01f,
            upgrade2Damage = Upgrade2CriticalDamage,
            upgrade3Rate = Upgrade3_Critical_Chance_Val * 0.01f,
            upgrade3Damage = Upgrade3CriticalDamage
        };
    }

    /// <summary>
    /// Adds 1 to the sum of every secondary stat scaled by its configured weight and by 0.01. The
    /// result multiplies the attack-based score.
    /// </summary>
    private float CalculateBattleScoreBonus(double maxHp, double maxMp)
    {
        // Example: Attack_Speed_Val 1200 with a weight of 0.5 adds 1200 × 0.5 × 0.01 = 6.
        float attack_speed_val_rate = (float)Attack_Speed_Val * Attack_Speed_Rate * 0.01f;
        float move_speed_val_rate = (float)Move_Speed_Val * Move_Speed_Rate * 0.01f;
        float multiply_last_damage_battle = Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Battle) * Battle_Skill_Rate * 0.01f;
        float multiply_last_damage_spirit = Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Spirit) * Spirit_Skill_Rate * 0.01f;
        float multiply_last_damage_blast = Multiply_Last_Damage_Up_Per(Chart.SkillAttribute.Blast) * Blast_Skill_Rate * 0.01f;
        float last_active_skill_val_rate = (float)Last_ActiveSkill_Up_Per * Last_ActiveSkill_Rate * 0.01f;

        // Max HP and MP are passed in so that live scoring can use refreshed values and the swap
        // scorer can use unrefreshed ones.
        float hp_val_rate = (float)maxHp * Hp_Rate * 0.01f;
        float mp_val_rate = (float)maxMp * Mp_Rate * 0.01f;
        float hp_sec_val_rate = (float)Hp_Recover_Per_Second * Hp_Sec_Rate * 0.01f;
        float mp_sec_val_rate = (float)Mp_Recover_Per_Second * Mp_Sec_Rate * 0.01f;
        float hp_kill_val_rate = (float)Hp_Recover_Per_Monster_Kill * Hp_Kill_Rate * 0.01f;
        float mp_kill_val_rate = (float)Mp_Recover_Per_Monster_Kill * Mp_Kill_Rate * 0.01f;
        float boss_damage_val_rate = (float)Boss_Damage_Per * Boss_Damage_Rate * 0.01f;
        float enemy_hp_down_val_rate = (float)Enemy_Hp_Down_Per * Enemy_Hp_Down_Rate * 0.01f;
        float boss_hp_down_val_rate = (float)Boss_Hp_Down_Per * Boss_Hp_Down_Rate * 0.01f;

        // BaseDamagePerAttackMin is already a fraction, so × 100 × 0.01 cancels out. Example: 0.9
        // with a weight of 5 adds 4.5.
        float damage_per_attack_min_val_rate = BaseDamagePerAttackMin * 100 * Attack_Min_Rate * 0.01f;
        float damage_per_attack_max_val_rate = BaseDamagePerAttackMax * 100 * Attack_Max_Rate * 0.01f;
        // Uses the raw percent from the Origin properties, not the converted multiplier.
        float basic_attack_val_rate = (float)Basic_Attack_Up_Per_Origin * 0.01f * Basic_Attack_Rate;
        float pvp_basic_attack_val_rate = (float)PVP_Basic_Attack_Up_Per_Origin * 0.01f * PVP_Basic_Attack_Rate;

        // The sum starts at 1, so with every stat at 0 the bonus leaves the score unchanged.
        return 1 +
            attack_speed_val_rate +
            move_speed_val_rate +
            multiply_last_damage_battle +
            multiply_last_damage_spirit +
            multiply_last_damage_blast +
            hp_val_rate +
            mp_val_rate +
            hp_sec_val_rate +
            mp_sec_val_rate +
            hp_kill_val_rate +
            mp_kill_val_rate +
            boss_damage_val_rate +
            enemy_hp_down_val_rate +
            boss_hp_down_val_rate +
            damage_per_attack_min_val_rate +
            damage_per_attack_max_val_rate +
            last_active_skill_val_rate +
            basic_attack_val_rate +
            pvp_basic_attack_val_rate;
    }

    /// <summary>
    /// Takes a snapshot of the current stats; it has to be built again after stats change to score
    /// against the new state.
    /// </summary>
    public EquipmentSwapScorer CreateEquipmentSwapScorer()
    {
        return new EquipmentSwapScorer(this);
    }
    
    #endregion
    // --------------------------------------------------------------------------------------------------

    #region Stat Cache Generation

    private const long UnixEpochTicks = 621355968000000000L;
    /// <summary>
    /// The epoch tick count and ticks per second turn a seconds-since-epoch value into DateTime
    /// ticks in CollectStatExpiry.
    /// </summary>
    private const long TicksPerSecond = 10000000L;

    /// <summary>
    /// Each cached entry records the version it was filled under; any increment makes every older
    /// entry a miss.
    /// </summary>
    public int StatVersion { get; private set; }

    /// <summary>
    /// Central invalidation: every cached stat, the scope values and the expiry schedule are
    /// dropped at once.
    /// </summary>
    public void InvalidateStats()
    {
        // Both the per-stat array entries and the derived entries compare against this version, so
        // one increment stales them all.
        StatVersion++;
        // Makes the next EnsureStatTimeFreshness recompute the next expiry time, since buffs may
        // have changed.
        expiryScheduleDirty = true;
        // Clears the scope's values even while a scope is open, so reads later in that scope
        // compute again.
        passiveValueCalculationScope.ClearValues();
        // With caching off, no invalidation time or observed fields are recorded.
        if (!statCacheEnabled)
        {
            return;
        }

        // The invalidation time lets ConsiderExpiry ignore buffs that had already ended before
        // this point; without ACManager it is 0.
        invalidatedAtTicks = Singleton<ACManager>.HasInstance ? Singleton<ACManager>.Instance.dateTime.Ticks : 0;
        // Snapshots the fields NotifyUserDataSaved compares against, so the next save only
        // invalidates when one of them differs.
        CaptureObservedFields();
    }

    // Captures the values that NotifyUserDataSaved compares against.
    private void CaptureObservedFields()
    {
        // Every field is reset to the sentinel first, so a table that is missing now cannot keep
        // an old value.
        lastObservedGuideIdx = int.MinValue;
        lastObservedStageBonus = int.MinValue;
        lastObservedJobStage = int.MinValue;
        lastObservedPeriodSignature = int.MinValue;

        // Without DataManager every field stays at the sentinel.
        if (!Singleton<DataManager>.HasInstance)
        {
            return;
        }

        var dataManager = Singleton<DataManager>.Instance;
        var mission = dataManager.GetTable<MissionData>(User.TableName.Mission);
        if (mission != null)
        {
            lastObservedGuideIdx = mission.GuideIdx;
        }

        var player = dataManager.GetTable<PlayerData>(User.TableName.Player);
        if (player != null)
        {
            lastObservedStageBonus = player.StageBonus;
        }

        if (dataManager.GetTable<StageData>(User.TableName.Stage) != null)
        {
            lastObservedJobStage = dataManager.GetStageIdx(BattleManager.Type.JobStage);
        }

        var period = dataManager.GetTable<PeriodData>(User.TableName.PeriodData);
        if (period != null)
        {
            lastObservedPeriodSignature = PeriodStatSignature(period);
        }
    }

    // Hash of the period data members that affect stats.
    private static int PeriodStatSignature(PeriodData period)
    {
        // Hash of the PeriodData members that affect stats, used to see whether a saved PeriodData
        // changed anything relevant.
        int hash = 17;
        hash = hash * 31 + (period.IsRemoveAdvertise ? 1 : 0);
        hash = hash * 31 + period.OfflineLevel;
        // A null finish time contributes 0 to the hash.
        hash = hash * 31 + (period.FreeAdvertiseFinishTime?.GetHashCode() ?? 0);

        var rewardBuffs = period.RewardBuff;
        if (rewardBuffs != null)
        {
            // Entries are hashed in array order, so the same buffs in a different order give a
            // different signature.
            for (int i = 0; i < rewardBuffs.Length; i++)
            {
                var rewardBuff = rewardBuffs[i];
                if (rewardBuff == null)
                {
                    // A null entry still shifts the hash, so a null slot is not treated the same
                    // as a missing one.
                    hash *= 31;
                    continue;
                }

                hash = hash * 31 + (int)rewardBuff.stat;
                hash = hash * 31 + rewardBuff.level;
                hash = hash * 31 + (rewardBuff.endTime?.GetHashCode() ?? 0);
            }
        }
        // The length is mixed in, with −1 for a null array, so a null array and an empty array
        // give different signatures.
        hash = hash * 31 + (rewardBuffs?.Length ?? -1);

        if (period.SkillBonus != null)
        {
            for (int i = 0; i < period.SkillBonus.Length; i++)
            {
                var bonus = period.SkillBonus[i];
                if (bonus == null)
                {
                    hash *= 31;
                    continue;
                }

                hash = hash * 31 + bonus.id;
                hash = hash * 31 + (int)bonus.attribute;
                hash = hash * 31 + bonus.level;
            }
        }

        // The skill bonus array follows the same rules: entries in order, null slots shift the
        // hash, and the length (−1 for null) comes last.
        return hash * 31 + (period.SkillBonus?.Length ?? -1);
    }

    /// <summary>
    /// Lets other code invalidate without first checking that the manager exists.
    /// </summary>
    public static void InvalidateIfPresent()
    {
        if (Singleton<StatusManager>.HasInstance)
        {
            Singleton<StatusManager>.Instance.InvalidateStats();
        }
    }

    // Invalidates the stat cache only when the saved table can affect stats.
    public static void NotifyUserDataSaved(UserData table)
    {
        // A null table, or no manager instance, changes nothing.
        if (table == null || !Singleton<StatusManager>.HasInstance)
        {
            return;
        }

        var status = Singleton<StatusManager>.Instance;
        // With caching off there is nothing to invalidate, since every read computes fresh.
        if (!status.statCacheEnabled)
        {
            return;
        }

        // The four table types matched here are compared field by field; every other table is
        // judged by name in AffectsStats.
        switch (table)
        {
            // Each typed case returns whether or not it invalidated, so these tables never reach
            // the name check below.
            case MissionData mission:
                // Only the guide mission affects stats.
                if (mission.GuideIdx != status.lastObservedGuideIdx)
                {
                    status.InvalidateStats();
                }
                return;
            // Player data counts only through its stage bonus, which feeds Last_Attack_Up_Per.
            case PlayerData player:
                if (player.StageBonus != status.lastObservedStageBonus)
                {
                    status.InvalidateStats();
                }
                return;
            // Period data is compared through its signature, which covers the ad-removal flag,
            // offline level, reward buffs and skill bonuses.
            case PeriodData period:
                if (PeriodStatSignature(period) != status.lastObservedPeriodSignature)
                {
                    status.InvalidateStats();
                }
                return;
            // The stage table itself is not read; the job stage index comes from DataManager and
            // is compared with the snapshot.
            case StageData _:
                // Without DataManager a saved stage table never invalidates.
                if (Singleton<DataManager>.HasInstance &&
                    Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.JobStage) != status.lastObservedJobStage)
                {
                    status.InvalidateStats();
                }
                return;
        }

        // Any other table invalidates on every save whenever its name is one of the stat-bearing
        // tables.
        if (AffectsStats(table.tableName))
        {
            status.InvalidateStats();
        }
    }

    /// <summary>
    /// Tables whose every save may change a stat. A name missing from this list never invalidates
    /// through NotifyUserDataSaved.
    /// </summary>
    private static bool AffectsStats(string tableName)
    {
        switch (tableName)
        {
            case User.TableName.Growth:
            case User.TableName.GrowthUpgrade:
            case User.TableName.GrowthRune:
            case User.TableName.GrowthOption:
            case User.TableName.GrowthHigh:
            case User.TableName.Weapon:
            case User.TableName.Core:
            case User.TableName.Ring:
            case User.TableName.Skill:
            case User.TableName.Pet:
            case User.TableName.Avatar:
            case User.TableName.Costume:
            case User.TableName.BuffData:
            case User.TableName.Artifact:
            case User.TableName.KnightParts:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs every frame so that timed buff expiry and clock changes invalidate stats even when no
    /// stat is being read.
    /// </summary>
    private void Update()
    {
        if (!statCacheEnabled)
        {
            return;
        }

        EnsureStatTimeFreshness();
    }

    /// <summary>
    /// On resume the clock may have moved past buff ends, so all cached stats are dropped.
    /// </summary>
    private void OnApplicationPause(bool paused)
    {
        if (!paused)
        {
            InvalidateStats();
        }
    }

    /// <summary>
    /// Starts dirty so the first freshness check builds an expiry schedule.
    /// </summary>
    private bool expiryScheduleDirty = true;
    /// <summary>
    /// long.MaxValue means there is no upcoming expiry, so only an invalidation or a clock change
    /// triggers a rebuild.
    /// </summary>
    private long nextStatExpiryTicks = long.MaxValue;

    // int.MinValue marks "not captured".
    private int lastObservedGuideIdx = int.MinValue;
    /// <summary>
    /// Snapshot fields compared by NotifyUserDataSaved; CaptureObservedFields fills them on each
    /// invalidation.
    /// </summary>
    private int lastObservedStageBonus = int.MinValue;
    private int lastObservedJobStage = int.MinValue;
    private int lastObservedPeriodSignature = int.MinValue;

    /// <summary>
    /// Called before cached reads and every frame. It invalidates when the game clock runs backward
    /// or when the earliest known buff expiry is reached.
    /// </summary>
    private void EnsureStatTimeFreshness()
    {
        // The guild manager refreshes its own data first, matching what GetAllPassiveValue does.
        if (Singleton<GuildManager>.HasInstance)
        {
            Singleton<GuildManager>.Instance.EnsureFreshness();
        }

        if (!Singleton<ACManager>.HasInstance)
        {
            return;
        }

        // Time comes from ACManager's clock, not from the system clock; without ACManager no
        // time-based invalidation happens.
        var now = Singleton<ACManager>.Instance.dateTime;
        // A clock that moves backward makes past expiry decisions unreliable, so everything is
        // invalidated.
        if (hasObservedTime && now < lastObservedTime)
        {
            InvalidateStats();
        }
        lastObservedTime = now;
        hasObservedTime = true;

        // The schedule is rebuilt only after an invalidation has marked it dirty, not on every
        // frame.
        if (expiryScheduleDirty)
        {
            ScheduleNextStatExpiry(now);
        }

        // Before the earliest expiry nothing changes, so the common path ends here.
        if (now.Ticks < nextStatExpiryTicks)
        {
            return;
        }

        // An expiry was reached: stats are dropped and the next expiry is looked up from the new
        // time.
        InvalidateStats();
        ScheduleNextStatExpiry(now);
    }

    // Earliest upcoming expiry across the buff entries and the reward buff entries.
    private void ScheduleNextStatExpiry(DateTime now)
    {
        // Sets nextStatExpiryTicks to the earliest future buff or reward buff end and clears the
        // dirty flag.
        long next;
        // The first pass can find an expiry that has passed but came after the last invalidation.
        bool triggerNow = CollectStatExpiry(now.Ticks, out next);
        // Invalidating moves invalidatedAtTicks to now, so the second pass treats every past
        // expiry as handled and only collects future ones.
        if (triggerNow)
        {
            InvalidateStats();
            CollectStatExpiry(now.Ticks, out next);
        }
        // With no future expiry, next stays long.MaxValue and the per-frame check never fires on
        // its own.
        nextStatExpiryTicks = next;
        expiryScheduleDirty = false;
    }

    /// <summary>
    /// Walks the buff list and the reward buffs. It returns true when any buff has ended since the
    /// last invalidation, and outputs the earliest future end.
    /// </summary>
    private bool CollectStatExpiry(long nowTicks, out long next)
    {
        next = long.MaxValue;
        bool triggerNow = false;

        // Without DataManager there is nothing to schedule, and next stays long.MaxValue.
        if (!Singleton<DataManager>.HasInstance)
        {
            return false;
        }

        var dataManager = Singleton<DataManager>.Instance;
        // Buffs with no finish date are skipped, since they have no end to schedule.
        var buffData = dataManager.GetTable<BuffData>(User.TableName.BuffData);
        if (buffData != null && buffData.buffList != null)
        {
            for (int i = 0; i < buffData.buffList.Count; i++)
            {
                var buff = buffData.buffList[i];
                if (buff == null || string.IsNullOrEmpty(buff.FinishDate))
                {
                    continue;
                }

                // FinishDate's ToTick value is treated as seconds since the Unix epoch and turned
                // into DateTime ticks. Example: 60 seconds gives the epoch ticks plus 600,000,000.
                long expiryTicks = UnixEpochTicks +
                    buff.FinishDate.ToDateTime().ToTick() * TicksPerSecond;
                triggerNow |= ConsiderExpiry(expiryTicks, nowTicks, ref next);
            }
        }

        var periodData = dataManager.GetTable<PeriodData>(User.TableName.PeriodData);
        // Reward buffs are considered only while IsRemoveAdvertise is false.
        if (periodData != null && !periodData.IsRemoveAdvertise && periodData.RewardBuff != null)
        {
            for (int i = 0; i < periodData.RewardBuff.Length; i++)
            {
                var rewardBuff = periodData.RewardBuff[i];
                if (rewardBuff == null || string.IsNullOrEmpty(rewardBuff.endTime))
                {
                    continue;
                }

                // Reward buff end times are taken directly as DateTime ticks, unlike the buff
                // finish dates above.
                long expiryTicks = rewardBuff.endTime.ToDateTime().Ticks;
                // One tick is added so the buff counts as ended only strictly after its end time;
                // long.MaxValue is left alone so the addition cannot overflow.
                if (expiryTicks < long.MaxValue)
                {
                    expiryTicks += 1;
                }
                triggerNow |= ConsiderExpiry(expiryTicks, nowTicks, ref next);
            }
        }

        return triggerNow;
    }

    /// <summary>
    /// A future expiry lowers next when it is earlier than the current earliest; a past one reports
    /// whether it still needs an invalidation.
    /// </summary>
    private bool ConsiderExpiry(long expiryTicks, long nowTicks, ref long next)
    {
        // Example: now at 100, expiries at 150 and 120 leave next at 120.
        if (expiryTicks > nowTicks)
        {
            if (expiryTicks < next)
            {
                next = expiryTicks;
            }
            return false;
        }

        // Already expired: trigger only if it expired after the last invalidation.
        return expiryTicks > invalidatedAtTicks;
    }

    #endregion

    // --------------------------------------------------------------------------------------------------

    #region Per-Status Dependency Cache

    // Per-stat values are reused until the stat version changes or StatCacheTtlSeconds pass.
    private bool statCacheEnabled = false;

    /// <summary>
    /// lastObservedTime lets EnsureStatTimeFreshness see the clock move backward; hasObservedTime
    /// skips that check on the first frame.
    /// </summary>
    private DateTime lastObservedTime;
    private bool hasObservedTime;
    private long invalidatedAtTicks;

    /// <summary>
    /// Stats whose enum value is from 0 to 77 get an array slot; any other value bypasses the array
    /// and is computed each time.
    /// </summary>
    private static readonly int StatCacheSize = 78;
    /// <summary>
    /// Even with no invalidation, a cached value is reused for at most five seconds of unscaled
    /// time.
    /// </summary>
    private const float StatCacheTtlSeconds = 5f;
    /// <summary>
    /// Derived cache keys start at separate bases, so equipment counts and skill level counts never
    /// share a key.
    /// </summary>
    private const int EquipmentLimitCountKeyBase = 1_000_000;
    private const int SkillLevelCountKeyBase = 2_000_000;

    /// <summary>
    /// Parallel arrays indexed by the stat enum value: value, fill version, fill time and a filled
    /// flag.
    /// </summary>
    private readonly double[] statCacheValues = new double[StatCacheSize];
    private readonly int[] statCacheVersions = new int[StatCacheSize];
    private readonly float[] statCacheFilledAt = new float[StatCacheSize];
    private readonly bool[] statCacheFilled = new bool[StatCacheSize];
    /// <summary>
    /// Cache for values derived outside the per-stat sums, keyed by the encoded keys built below.
    /// </summary>
    private readonly Dictionary<int, DerivedCacheEntry> derivedStatCache = new Dictionary<int, DerivedCacheEntry>();

    public bool IsStatCacheEnabled
    {
        get { return statCacheEnabled; }
    }

    /// <summary>
    /// Turning the cache on or off always invalidates, so no value from before the switch is
    /// reused.
    /// </summary>
    public void SetStatCacheEnabled(bool enabled)
    {
        statCacheEnabled = enabled;
        InvalidateStats();
    }

    /// <summary>
    /// A hit needs a filled slot, the current version, and an age within the TTL.
    /// </summary>
    private bool TryGetCachedStat(int index, out double value)
    {
        value = 0;
        if (!statCacheFilled[index] || statCacheVersions[index] != StatVersion)
        {
            return false;
        }

        // Unscaled time is used so that time-scale changes such as pausing do not stretch the TTL;
        // a negative age counts as a miss.
        float age = Time.unscaledTime - statCacheFilledAt[index];
        if (age < 0f || age >= StatCacheTtlSeconds)
        {
            return false;
        }

        value = statCacheValues[index];
        return true;
    }

    private void StoreCachedStat(int index, double value)
    {
        statCacheValues[index] = value;
        statCacheVersions[index] = StatVersion;
        statCacheFilledAt[index] = Time.unscaledTime;
        statCacheFilled[index] = true;
    }

    /// <summary>
    /// Reads one stat through the array cache. The freshness check runs first, so an expired buff
    /// raises the version before the lookup.
    /// </summary>
    private double GetCachedAllPassiveValue(Chart.Stat stat)
    {
        EnsureStatTimeFreshness();

        // The enum value is the array index.
        int statIndex = (int)stat;
        if (statIndex < 0 || statIndex >= StatCacheSize)
        {
            return ComputeAllPassiveValue(stat);
        }

        // A hit skips the full twenty-source sum.
        if (TryGetCachedStat(statIndex, out double cachedValue))
        {
            return cachedValue;
        }

        // The version is recorded before computing, to detect an invalidation that happens while
        // the sum is being built.
        int fillVersion = StatVersion;
        double value = ComputeAllPassiveValue(stat);
        // When a source invalidated during the sum, the value is computed once more under the new
        // version.
        if (fillVersion != StatVersion)
        {
            // The version changed during calculation; recompute once under the new version.
            fillVersion = StatVersion;
            value = ComputeAllPassiveValue(stat);
        }

        // The value is stored only if the version held through the last computation; otherwise it
        // is returned without caching.
        if (fillVersion == StatVersion)
        {
            StoreCachedStat(statIndex, value);
        }

        return value;
    }

    /// <summary>
    /// Entry in the derived-value cache: the version and time it was filled, plus the value.
    /// </summary>
    private struct DerivedCacheEntry
    {
        public int version;
        public float filledAt;
        public double value;
    }

    /// <summary>
    /// Same hit rules as TryGetCachedStat: matching version and age within the TTL.
    /// </summary>
    private bool TryGetDerivedValue(int key, out double value)
    {
        value = 0;
        // With caching off, every derived value is recomputed.
        if (!statCacheEnabled)
        {
            return false;
        }

        // The freshness check can raise the version, turning an entry that looked current into a
        // miss.
        EnsureStatTimeFreshness();
        if (!derivedStatCache.TryGetValue(key, out DerivedCacheEntry entry) || entry.version != StatVersion)
        {
            return false;
        }

        // Unscaled time is used, so a negative age counts as a miss.
        float age = Time.unscaledTime - entry.filledAt;
        if (age < 0f || age >= StatCacheTtlSeconds)
        {
            return false;
        }

        value = entry.value;
        return true;
    }

    /// <summary>
    /// The version passed in is the one recorded before computing.
    /// </summary>
    private void StoreDerivedValue(int key, int version, double value)
    {
        // Nothing is stored when caching is off or when an invalidation happened while the value
        // was being computed.
        if (!statCacheEnabled || version != StatVersion)
        {
            return;
        }

        derivedStatCache[key] = new DerivedCacheEntry
        {
            version = version,
            filledAt = Time.unscaledTime,
            value = value
        };
    }

    /// <summary>
    /// Total weapon, core and ring count within a grade/tier range, cached under an encoded key.
    /// </summary>
    private int GetEquipmentLimitCountAllTypes(int grade, int tierMin, int tierMax)
    {
        // Example: grade 3, tiers 1–5 gives 1,000,000 + 30,000 + 100 + 5 = 1,030,105. Keys stay
        // distinct while tierMax is below 100 and tierMin is below 100.
        int key = EquipmentLimitCountKeyBase + grade * 10000 + tierMin * 100 + tierMax;
        if (TryGetDerivedValue(key, out double cachedValue))
        {
            return (int)cachedValue;
        }

        // The version is recorded before the three DataManager calls, so a mid-count invalidation
        // blocks the store.
        int fillVersion = StatVersion;
        int count = Singleton<DataManager>.Instance.GetEquipmentLimitCount(EquipmentList.Type.Weapon, grade, tierMin, tierMax);
        count += Singleton<DataManager>.Instance.GetEquipmentLimitCount(EquipmentList.Type.Core, grade, tierMin, tierMax);
        count += Singleton<DataManager>.Instance.GetEquipmentLimitCount(EquipmentList.Type.Ring, grade, tierMin, tierMax);

        StoreDerivedValue(key, fillVersion, count);
        return count;
    }

    /// <summary>
    /// Skill level count for one attribute, cached under the skill base plus the attribute's enum
    /// value.
    /// </summary>
    private double GetCachedSkillAttributeLevelCount(Chart.SkillAttribute skillAttribute)
    {
        // Example: an attribute with enum value 2 gives key 2,000,002.
        int key = SkillLevelCountKeyBase + (int)skillAttribute;
        if (TryGetDerivedValue(key, out double cachedValue))
        {
            return cachedValue;
        }

        int fillVersion = StatVersion;
        double count = Singleton<DataManager>.Instance.GetAllSkillLevelCount(skillAttribute);
        StoreDerivedValue(key, fillVersion, count);
        return count;
    }

    #endregion
}
