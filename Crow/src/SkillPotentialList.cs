/*
 * Models one potential slot of a skill and performs its paid roll. Set checks the slot can change,
 * prices it, rolls a grade by weighted chance, charges the cost and writes a random value inside
 * that grade's band. It logs the result to Firebase and invalidates status. A slot's first roll is
 * saved to the SkillData table through Complete. GetGradeRange is static so other code can compute
 * the same value band for a grade.
 */
using System;
using static Chart;
using UnityEngine;

public class SkillPotentialList : CustomList<SkillPotentialList.Data>
{
	public class Data
	{
		public int skillId;

		public int idx;

		public SkillPotentialInfo info;

		public User.SkillPotentialData data;

		public bool showAlert;

		public bool IsUnlocked
		{
			get
			{
				if (info == null)
				{
					return false;
				}
				return Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").IsPotentialAvailable(skillId, idx, info.Potential_Skill_Limit_Value);
			}
		}

		public bool CanChange
		{
			get
			{
				if (info == null)
				{
					return false;
				}
				return Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").CanChangePotential(skillId, idx, info.Potential_Skill_Limit_Value);
			}
		}

		public CostItem.Data GetCost()
		{
			// Unlock price applies while the slot has never been rolled (grade ≤ 0), and reset
			// price applies afterwards.
			User.SkillPotentialData potential = Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").GetPotential(skillId, idx);
			return new CostItem.Data
			{
				type = CostItem.Type.COST,
				costType = info.Potential_Price_Type,
				amount = ((potential.grade <= 0) ? info.Potential_Unlock_Price_Value : info.Potential_Reset_Price_Value)
			};
		}

		public bool Set()
		{
			User.SkillData table = Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData");
			if (info == null)
			{
				return false;
			}
			if (!table.CanChangePotential(skillId, idx, info.Potential_Skill_Limit_Value))
			{
				return false;
			}
			data = table.GetPotential(skillId, idx);
			CostItem.Data cost = GetCost();
			// The current currency and old value are captured before anything changes, for the log
			// written in Apply.
			double currentCost = Singleton<DataManager>.Instance.GetCurrentCost(cost.costType);
			double value = data.value;
			int grade = RollGrade();
			PossesionListInfo possesionInfo = Singleton<DataManager>.Instance.GetPossesionInfo(info.Potential_Passive_Skill_Type);
			// These failures return before UseCost, so nothing is charged when no grade is rolled
			// or the stat lookup fails.
			if (grade <= 0 || possesionInfo == null)
			{
				return false;
			}
			if (!Singleton<DataManager>.Instance.UseCost(cost.costType, cost.amount))
			{
				return false;
			}
			// This is read before Apply, which overwrites grade.
			bool isFirstRoll = data.grade == 0;
			Apply(grade, possesionInfo, currentCost, value, cost.costType, cost.amount);
			if (isFirstRoll)
			{
				Complete();
			}
			return true;
		}

		private int RollGrade()
		{
			// Each rate times 1000 is a weight out of 100000. For example, rates [60, 30, 10] give
			// 60000/30000/10000, and roll 75000 passes the first weight, leaving 15000 < 30000, so
			// grade 2. If the weights sum below 100000, high rolls yield 0.
			int roll = UnityEngine.Random.Range(0, 100000);
			for (int i = 0; i < info.Potential_Passive_Skill_Rate.Length; i++)
			{
				int weight = Mathf.FloorToInt(info.Potential_Passive_Skill_Rate[i] * 1000f);
				if (roll < weight)
				{
					return i + 1;
				}
				roll -= weight;
			}
			return 0;
		}

		public static void GetGradeRange(SkillPotentialInfo info, int grade, int dataRound, out int minUnits, out int maxUnitsInclusive, out float pow)
		{
			// Values are scaled to integers by 10^Data_Round and split into equal bands, one per
			// grade. For example, min 1, max 10, round 1 and 3 grades give 10..100, width 30, and
			// grade 2 covers 40..69. Integer division drops any remainder, so the top band can end
			// below max.
			pow = Mathf.Pow(10f, dataRound);
			int maxScaled = (int)(info.Potential_Passive_Skill_Max_Value * pow);
			int minScaled = (int)(info.Potential_Passive_Skill_Min_Value * pow);
			int gradeWidth = (maxScaled - minScaled) / info.Potential_Passive_Skill_Rate.Length;
			minUnits = minScaled + gradeWidth * (grade - 1);
			// A zero width collapses the band to its start value.
			maxUnitsInclusive = ((gradeWidth > 0) ? (minUnits + gradeWidth - 1) : minUnits);
		}

		private void Apply(int grade, PossesionListInfo possesionInfo, double beforeCost, double beforeVal, CostType costType, double costAmount)
		{
			GetGradeRange(info, grade, possesionInfo.Data_Round, out var minUnits, out var maxUnitsInclusive, out var pow);
			data.type = info.Potential_Passive_Skill_Type;
			// Range's upper bound is exclusive, hence the +1. For example, 40..69 over 10 yields
			// 4.0 to 6.9.
			data.value = (float)UnityEngine.Random.Range(minUnits, maxUnitsInclusive + 1) / pow;
			// grade is still the old one here, so this tells a first roll (log_skill_re) from a
			// reroll, which also logs the before and after values.
			if (data.grade == 0)
			{
				Singleton<FirebaseManager>.Instance.Log("log_skill_re", new FirebaseManager.LogParam("idx", skillId.ToString()), new FirebaseManager.LogParam("slot", (idx + 1).ToString()), new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(costType).ToString()), new FirebaseManager.LogParam("former_quan", beforeCost.ToString()), new FirebaseManager.LogParam("used_quan", costAmount.ToString()), new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costType).ToString()), new FirebaseManager.LogParam("before_abil_idx", possesionInfo.PossesionList_Id.ToString()), new FirebaseManager.LogParam("before_abil_val", data.value.ToString()));
			}
			else
			{
				Singleton<FirebaseManager>.Instance.Log("log_skill_re_roll", new FirebaseManager.LogParam("idx", skillId.ToString()), new FirebaseManager.LogParam("slot", (idx + 1).ToString()), new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(costType).ToString()), new FirebaseManager.LogParam("former_quan", beforeCost.ToString()), new FirebaseManager.LogParam("used_quan", costAmount.ToString()), new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(costType).ToString()), new FirebaseManager.LogParam("before_abil_idx", possesionInfo.PossesionList_Id.ToString()), new FirebaseManager.LogParam("before_abil_val", beforeVal.ToString()), new FirebaseManager.LogParam("after_abil_idx", possesionInfo.PossesionList_Id.ToString()), new FirebaseManager.LogParam("after_abil_val", data.value.ToString()));
			}
			data.grade = grade;
			StatusManager.InvalidateIfPresent();
		}

		public void Complete()
		{
			// A zero value is not written to the table.
			if (data.value != 0.0)
			{
				Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").SetPotential(skillId, idx, data);
			}
		}
	}
}
