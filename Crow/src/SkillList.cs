/*
 * Holds the per-skill values that skill list rows display and derives the figures shown from a
 * skill's chart row. These are proc chance, coefficient, MP use, level-up price, the description
 * text and potential-slot availability. The coefficient adds the level bonus from StatusManager,
 * and potential checks read the SkillPotential chart and the user's SkillData table. The list
 * itself only forwards lock checks to its rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Chart;
using UnityEngine;

public class SkillList : CustomList<SkillList.Data>
{
	public class Data
	{
		public int id;

		public SkillInfo limitInfo;

		public SkillInfo nextLimitInfo;

		public int level;

		public double count;

		public double needLimitCount;

		public int maxLimit;

		public StatData equipStat;

		public StatData limitStat;

		public List<User.SkillPotentialData> potentialStat;

		public StatData passiveStat;

		public int idx;

		public int stackCount;

		public float currentPassiveCool;

		public Data()
		{
		}

		/// <summary>
		/// Builds the limit stat from the chart row. The passive stat's value is taken from the
		/// coefficient at construction, including any StatusManager level bonus at that moment.
		/// </summary>
		public Data(SkillInfo limitInfo, SkillInfo nextLimitInfo, int level, double count, double needLimitCount, int maxLimit, List<User.SkillPotentialData> potentialStat)
		{
			id = limitInfo.Skill_Id;
			this.limitInfo = limitInfo;
			this.nextLimitInfo = nextLimitInfo;
			this.level = level;
			this.count = count;
			this.needLimitCount = needLimitCount;
			this.maxLimit = maxLimit;
			this.potentialStat = potentialStat;
			limitStat = new StatData();
			limitStat.type = limitInfo.Limit_Skill;
			limitStat.value = limitInfo.Limit_Skill_Value;
			passiveStat = new StatData();
			passiveStat.type = limitInfo.Passive_Stat_Type;
			passiveStat.value = GetCurrentSkillCoefficientViewValue();
		}

		public float GetCurrentSkillProcChance()
		{
			return GetSkillProcChance(level);
		}

		public float GetSkillProcChance(int level)
		{
			// Proc chance is linear in level. For example, Skill_Percent 5 with rate 0.5 at level
			// 4 gives 7.
			float num = (float)level * limitInfo.Skill_Percent_Rate;
			return limitInfo.Skill_Percent + num;
		}

		public double GetCurrentSkillCoefficientViewValue()
		{
			return GetSkillCoefficientViewValue(level);
		}

		public double GetSkillCoefficientViewValue(int level)
		{
			// The status-granted level bonus is added before any case below is chosen, so the
			// max-level test compares the boosted level.
			level += Singleton<StatusManager>.Instance.GetSkillLevelUp(limitInfo.Skill_Property, limitInfo.Grade);
			if (level == 0 || level == 1)
			{
				return limitInfo.Skill_Coefficient_Value;
			}
			if (level == limitInfo.Max_Level)
			{
				// Only at exactly Max_Level is the value rounded up. For example, base 100 with
				// rate 12.5 at level 4 gives 137.5, or 138 when 4 is the max.
				return Math.Ceiling(limitInfo.Skill_Coefficient_Value + (double)(level - 1) * limitInfo.Skill_Coefficient_Rate_Value);
			}
			return limitInfo.Skill_Coefficient_Value + (double)(level - 1) * limitInfo.Skill_Coefficient_Rate_Value;
		}

		public string GetSkillDesc()
		{
			// The string array lists chart field names in the order the description's format
			// placeholders expect. Each name is turned into display text here, and an unrecognised
			// name leaves its slot null.
			string[] stringArray = Singleton<DataManager>.Instance.GetStringArray(limitInfo.StringArray_Id);
			string[] array = new string[stringArray.Length];
			for (int i = 0; i < stringArray.Length; i++)
			{
				switch (stringArray[i])
				{
				case "Skill_Coefficient_Type":
					array[i] = TextManager.Get(limitInfo.Skill_Coefficient_Type.ToString());
					break;
				case "Skill_Coefficient_Value":
					array[i] = GetCurrentSkillCoefficientViewValue().ToCurrencyString();
					break;
				case "Duration_Time":
					// Duration_Time is multiplied by 0.001 before ToCoolTimeText, so 2500 becomes
					// 2.5.
					array[i] = ((float)limitInfo.Duration_Time * 0.001f).ToCoolTimeText();
					break;
				case "Attack_Count":
					array[i] = limitInfo.Attack_Count.ToString();
					break;
				case "Skill_Percent":
					array[i] = GetCurrentSkillProcChance().ToString() + "%";
					break;
				case "Cool_Time":
					array[i] = limitInfo.Cool_Time.ToString();
					break;
				case "Skill_Count_Stack":
					array[i] = limitInfo.Skill_Count_Stack.ToString();
					break;
				}
			}
			return string.Format(TextManager.Get(limitInfo.Skill_Desc), array);
		}

		public double GetUseMP()
		{
			// Level 1 costs Consume_Mp, and each level above adds Consume_Mp_Rate.
			return limitInfo.Consume_Mp + (double)(level - 1) * limitInfo.Consume_Mp_Rate;
		}

		public double GetLevelupPrice()
		{
			// Price follows a power curve: Level_Up_Price · level^rate. For example, 100 with rate
			// 2 at level 3 gives 900.
			return limitInfo.Level_Up_Price * Math.Pow(level, limitInfo.Level_Up_Price_Rate);
		}

		public double GetLevelupPriceFixPreVersion(int level)
		{
			// This is a linear variant that takes an explicit level: base + (level − 1) · rate.
			return limitInfo.Level_Up_Price + (double)(level - 1) * limitInfo.Level_Up_Price_Rate;
		}

		public int GetAvailableUnlockPotentialStep()
		{
			// Chart rows for this skill are matched to potentialStat entries by position, so row i
			// is judged against slot i.
			SkillPotentialInfo[] array = (from x in Singleton<DataManager>.Instance.GetChart<SkillPotentialTable>("SkillPotential").rows
				where x.Skill_Id == id
				select x).ToArray();
			int num = 0;
			for (int i = 0; i < array.Length; i++)
			{
				// A row counts when the skill's limit reaches its requirement and its slot is
				// absent or still at grade 0. The highest such Potential_Step is returned, and 0
				// when none qualifies.
				if (array[i].Potential_Skill_Limit_Value <= limitInfo.Limit && (potentialStat == null || potentialStat.Count <= i || potentialStat[i] == null || potentialStat[i].grade == 0))
				{
					num = Mathf.Max(num, array[i].Potential_Step);
				}
			}
			return num;
		}

		public bool isAvailableUnlockPotential()
		{
			int availableUnlockPotentialStep = GetAvailableUnlockPotentialStep();
			// With no open step the alert table is not queried.
			if (availableUnlockPotentialStep <= 0)
			{
				return false;
			}
			return Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").IsPotentialAlertUnseen(id, availableUnlockPotentialStep);
		}

		public bool MarkAvailablePotentialAsSeen()
		{
			int availableUnlockPotentialStep = GetAvailableUnlockPotentialStep();
			if (availableUnlockPotentialStep <= 0)
			{
				return false;
			}
			return Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").MarkPotentialAlertSeen(id, availableUnlockPotentialStep, true);
		}
	}

	public void CheckContentsLock()
	{
		// Every row is cast to SkillListItem, so the list must hold only that type.
		for (int i = 0; i < listItems.Count; i++)
		{
			((SkillListItem)(object)listItems[i]).CheckLock();
		}
	}
}
