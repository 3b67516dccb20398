/*
 * Tracks proc-based passive skills for the player in battle and accumulates their stat bonuses.
 * BasicNormalAttack, CriticaNormalAttack and ActiveSkill filter DataManager's skill list by
 * trigger condition and pass matches to AddPassiveStat. AddPassiveStat rolls the proc chance, adds
 * the coefficient into currentPassiveStat, lists the skill in activePassiveSkill for the UI and
 * asks BattleManager to refresh the player's stats. Procs from cool-time-zero skills also feed a
 * one-shot active skill multiplier, which GetActiveSkillAttackVal consumes and resets. A coroutine
 * started once in Start periodically fires a free random active skill based on counts from
 * StatusManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PassiveSkillManager : Singleton<PassiveSkillManager>
{
    /// <summary>
    /// AddPassiveStat handles this id specially: it cannot proc while its own entry is in the
    /// active list, and each proc also calls SkillCoolDownRandom on the player character.
    /// </summary>
    private const int OppressionSkillId = 59000;

    /// <summary>
    /// Counts critical normal attacks toward the next cooldown reduction. It resets when the
    /// reduction fires or when the threshold is zero.
    /// </summary>
    private int currentNormalAttackCount = 0;

    /// <summary>
    /// Attribute and threshold are picked on each in-battle tick of CheckRandomActiveSkill;
    /// currentFreeRandomCount counts ticks toward that threshold.
    /// </summary>
    private Chart.SkillAttribute freeRandomSkillAttribute;
    private int freeRandomActiveSkillCount = 0;
    private int currentFreeRandomCount = 0;

    /// <summary>
    /// Holds the summed coefficient per stat across all procs. RemoveSkill zeroes a stat's entry
    /// rather than subtracting a single skill's share.
    /// </summary>
    public Dictionary<Chart.Stat, double> currentPassiveStat = new Dictionary<Chart.Stat, double>();

    /// <summary>
    /// Sum of coefficients from cool-time-zero procs since the last GetActiveSkillAttackVal call,
    /// treated there as percent points.
    /// </summary>
    private double currentActiveSkillAttackVal = 0;


    /// <summary>
    /// Skills currently shown as active; lookups by Skill_Id and by id are linear scans over this
    /// list.
    /// </summary>
    private List<SkillList.Data> activePassiveSkill = new List<SkillList.Data>();


    private void Start()
    {
        StartCoroutine(CheckRandomActiveSkill());
    }


    System.Collections.IEnumerator CheckRandomActiveSkill()
    {
        // Waits until no scene change is under way (state None). Start runs once, so this loop is
        // never restarted after the next scene change leaves None.
        while (Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            yield return null;

        // A tick outside battle does nothing and leaves currentFreeRandomCount as it is.
        while (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
        {
            yield return Yielders.Get(1);

            if (BattleManager.HasInstance && BattleManager.Instance.isBattle)
            {
                // Priority is Battle, then Blast, then Spirit: the first nonzero count sets both
                // the threshold and the attribute. Example: Battle 0 and Blast 3 give threshold 3
                // with Blast.
                freeRandomActiveSkillCount = Singleton<StatusManager>.Instance.Random_ActiveSkill_Battle;
                if (freeRandomActiveSkillCount > 0)
                {
                    freeRandomSkillAttribute = Chart.SkillAttribute.Battle;
                }
                else
                {
                    freeRandomActiveSkillCount = Singleton<StatusManager>.Instance.Random_ActiveSkill_Blast;
                    if (freeRandomActiveSkillCount > 0)
                    {
                        freeRandomSkillAttribute = Chart.SkillAttribute.Blast;
                    }
                    else
                    {
                        freeRandomActiveSkillCount = Singleton<StatusManager>.Instance.Random_ActiveSkill_Spirit;
                        if (freeRandomActiveSkillCount > 0)
                            freeRandomSkillAttribute = Chart.SkillAttribute.Spirit;
                    }
                }

                // Example: threshold 3 calls RandomSkill on every third in-battle tick and resets
                // to 0. When all three counts are zero, the counter resets and the stale attribute
                // is not used.
                currentFreeRandomCount++;
                if (freeRandomActiveSkillCount <= 0)
                    currentFreeRandomCount = 0;
                else if (currentFreeRandomCount >= freeRandomActiveSkillCount)
                {
                    BattleManager.Instance.GetPlayerCharacter().RandomSkill(freeRandomSkillAttribute);
                    currentFreeRandomCount = 0;
                }
            }
        }
    }


    public void BasicNormalAttack()
    {
        // Fires Basic_Attack passives whose second condition is unset or Normal; Critical ones are
        // handled by CriticaNormalAttack.
        List<SkillList.Data> passiveSkills = Singleton<DataManager>.Instance.GetSkillListDatas();

        for (int i = 0; i < passiveSkills.Count; i++)
        {
            SkillList.Data skill = passiveSkills[i];
            // Skills at level 0 are skipped.
            if (skill.level > 0)
            {
                if (skill.limitInfo.Condition_Type_1 == Chart.SkillPassiveConditionType1.Basic_Attack)
                {
                    if (skill.limitInfo.Condition_Type_2 == 0 || skill.limitInfo.Condition_Type_2 == Chart.SkillPassiveConditionType2.Normal)
                    {
                        AddPassiveStat(skill);
                    }
                }
            }
        }
    }

    private void CheckNormalAttackSkillCoolDown()
    {
        // Only CriticaNormalAttack calls this, so a threshold of 4 reduces the player's skill
        // cooldowns by 1 on every fourth critical normal attack. A threshold of 0 keeps the
        // counter at 0.
        if (Singleton<StatusManager>.Instance.Active_CoolDown_Basic_Attack_Count > 0)
        {
            currentNormalAttackCount++;
            if (currentNormalAttackCount >= Singleton<StatusManager>.Instance.Active_CoolDown_Basic_Attack_Count)
            {
                currentNormalAttackCount = 0;

                // The counter resets even without a BattleManager, so that reduction is lost
                // rather than deferred.
                if (BattleManager.HasInstance)
                    BattleManager.Instance.GetPlayerCharacter().SkillCoolDown(1);
            }
        }
        else
            currentNormalAttackCount = 0;
    }

    public void CriticaNormalAttack()
    {
        List<SkillList.Data> passiveSkills = Singleton<DataManager>.Instance.GetSkillListDatas();

        for (int i = 0; i < passiveSkills.Count; i++)
        {
            SkillList.Data skill = passiveSkills[i];
            if (skill.level > 0)
            {
                if (skill.limitInfo.Condition_Type_1 == Chart.SkillPassiveConditionType1.Basic_Attack)
                {
                    if (skill.limitInfo.Condition_Type_2 == Chart.SkillPassiveConditionType2.Critical)
                    {
                        AddPassiveStat(skill);
                    }
                }
            }
        }

        // Runs whether or not any passive procced.
        CheckNormalAttackSkillCoolDown();

    }

    public void ActiveSkill(Chart.SkillAttribute attribute)
    {
        List<SkillList.Data> passiveSkills = Singleton<DataManager>.Instance.GetSkillListDatas();

        for (int i = 0; i < passiveSkills.Count; i++)
        {
            SkillList.Data skill = passiveSkills[i];
            if (skill.level > 0)
            {
                if (skill.limitInfo.Condition_Type_1 == Chart.SkillPassiveConditionType1.Active_Skill)
                {
                    // An unset second condition matches any attribute; otherwise it must
                    // correspond to the cast skill's attribute through MatchesPassiveAttribute.
                    if (skill.limitInfo.Condition_Type_2 == 0 ||
                        MatchesPassiveAttribute(skill.limitInfo.Condition_Type_2, attribute))
                    {
                        AddPassiveStat(skill);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rolls the critical active-skill passives in list order and returns the coefficient of the
    /// first one that procs, or 0 when none does, so at most one applies per call.
    /// </summary>
    public double GetCriticalActiveSkillDamage()
    {
        List<SkillList.Data> passiveSkills = Singleton<DataManager>.Instance.GetSkillListDatas();
        for (int i = 0; i < passiveSkills.Count; i++)
        {
            SkillList.Data skill = passiveSkills[i];
            if (skill.level > 0)
            {
                // A skill whose Skill_Id is already in activePassiveSkill is skipped, so it cannot
                // proc again until it is removed from that list.
                if (skill.limitInfo.Condition_Type_1 == Chart.SkillPassiveConditionType1.Active_Skill &&
                    skill.limitInfo.Condition_Type_2 == Chart.SkillPassiveConditionType2.Critical &&
                    !ContainsActiveSkillId(skill.limitInfo.Skill_Id))
                {
                    if (Rand.Percent(skill.GetCurrentSkillProcChance()))
                    {
                        // Unlike AddPassiveStat, this path leaves currentPassiveStat and
                        // stackCount unchanged; the caller uses the returned value directly.
                        activePassiveSkill.Add(skill);
                        if (UIManager.HasInstance)
                            UIManager.Instance.UpdatePassiveSkill(activePassiveSkill);

                        skill.currentPassiveCool = skill.limitInfo.Cool_Time;
                        return skill.GetCurrentSkillCoefficientViewValue();
                    }
                }
            }
        }
        return 0;
    }

    private void AddPassiveStat(SkillList.Data skill)
    {
        // The special skill is blocked by its own id while listed; other skills are deduplicated
        // only by Skill_Id when they are listed below.
        if (skill.id == OppressionSkillId)
        {
            if (ContainsActiveDataId(OppressionSkillId))
                return;
        }
        
        // Procs are allowed below a positive stack limit, or when both the limit and stackCount
        // are 0. Example: limit 3 lets a skill stack three times until RemoveSkill resets
        // stackCount, while limit 0 keeps stackCount at 0, so the skill can proc on every
        // qualifying event.
        if ((skill.limitInfo.Skill_Count_Stack > 0 && skill.stackCount < skill.limitInfo.Skill_Count_Stack) ||
            (skill.stackCount == 0 && skill.limitInfo.Skill_Count_Stack == 0))
        {
            if (Rand.Percent(skill.GetCurrentSkillProcChance()))
            {
                // The same coefficient is added on every stack, so three stacks of 5 give 15.
                double value = skill.GetCurrentSkillCoefficientViewValue();
                if (skill.limitInfo.Skill_Count_Stack == 0)
                    skill.stackCount = 0;
                else
                    skill.stackCount++;

                if (currentPassiveStat.ContainsKey(skill.limitInfo.Passive_Stat_Type) == false)
                    currentPassiveStat.Add(skill.limitInfo.Passive_Stat_Type, value);
                else
                    currentPassiveStat[skill.limitInfo.Passive_Stat_Type] += value;

                // Cool-time-zero skills also add to the active skill multiplier that
                // GetActiveSkillAttackVal consumes.
                if (skill.limitInfo.Cool_Time == 0)
                    currentActiveSkillAttackVal += skill.GetCurrentSkillCoefficientViewValue();

                skill.currentPassiveCool = skill.limitInfo.Cool_Time;
                // A second skill sharing an already listed Skill_Id still adds its stat but is not
                // listed again.
                if (!ContainsActiveSkillId(skill.limitInfo.Skill_Id))
                    activePassiveSkill.Add(skill);


                if (skill.id == OppressionSkillId)
                {
                    if (BattleManager.HasInstance)
                        BattleManager.Instance.GetPlayerCharacter().SkillCoolDownRandom();
                }

                if (UIManager.HasInstance)
                    UIManager.Instance.UpdatePassiveSkill(activePassiveSkill);

                // The player's stats are refreshed after every successful proc.
                if (BattleManager.HasInstance)
                    BattleManager.Instance.UpdatePlayerCharacterStat();
            }
        }
    }

    public void RemoveSkill(SkillList.Data data)
    {
        data.stackCount = 0;

        if (currentPassiveStat.ContainsKey(data.limitInfo.Passive_Stat_Type))
        {
            // The entry for this stat type is set to 0 as a whole, including any amount other
            // skills of the same type added.
            currentPassiveStat[data.limitInfo.Passive_Stat_Type] = 0;
        }

        if (activePassiveSkill.Contains(data))
            activePassiveSkill.Remove(data);

        if (UIManager.HasInstance)
            UIManager.Instance.UpdatePassiveSkill(activePassiveSkill);
    }

    public double GetPassiveValue(Chart.Stat stat)
    {
        if (currentPassiveStat.TryGetValue(stat, out var value))
        {
            return value;
        }
        return 0;
    }

    public double GetActiveSkillAttackVal()
    {
        // Consumes the accumulated value once: drops cool-time-zero skills from the active list,
        // refreshes the UI and returns the multiplier. Example: procs of 10 and 15 give 1 + 25 *
        // 0.01 = 1.25, and the next call returns 1 until more procs accrue.
        if (currentActiveSkillAttackVal > 0)
        {
            for (int i = activePassiveSkill.Count - 1; i >= 0; i--)
            {
                if (activePassiveSkill[i].limitInfo.Cool_Time == 0)
                    activePassiveSkill.RemoveAt(i);
            }

            if (UIManager.HasInstance)
                UIManager.Instance.UpdatePassiveSkill(activePassiveSkill);

            double value = 1 + (currentActiveSkillAttackVal * 0.01);
            currentActiveSkillAttackVal = 0;

            return value;
        }

        return 1;
    }

    /// <summary>
    /// Only the three attributes map to a condition; any other attribute matches nothing here,
    /// though ActiveSkill still accepts an unset condition for it.
    /// </summary>
    public static bool MatchesPassiveAttribute(Chart.SkillPassiveConditionType2 condition, Chart.SkillAttribute attribute)
    {
        switch (attribute)
        {
            case Chart.SkillAttribute.Battle:
                return condition == Chart.SkillPassiveConditionType2.Battle;
            case Chart.SkillAttribute.Spirit:
                return condition == Chart.SkillPassiveConditionType2.Spirit;
            case Chart.SkillAttribute.Blast:
                return condition == Chart.SkillPassiveConditionType2.Blast;
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches on limitInfo.Skill_Id; ContainsActiveDataId below matches on the data's own id
    /// instead.
    /// </summary>
    bool ContainsActiveSkillId(int skillId)
    {
        for (int i = 0; i < activePassiveSkill.Count; i++)
        {
            if (activePassiveSkill[i].limitInfo.Skill_Id == skillId)
                return true;
        }
        return false;
    }

    bool ContainsActiveDataId(int skillId)
    {
        for (int i = 0; i < activePassiveSkill.Count; i++)
        {
            if (activePassiveSkill[i].id == skillId)
                return true;
        }
        return false;
    }
}
