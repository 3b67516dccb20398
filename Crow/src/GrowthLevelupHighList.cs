/*
 * Row model for high-level growth stats. The stat value is linear in level and rounded to the
 * passive's Data_Round digits, and each level costs price × level^rate. The IGrowthStepCost
 * methods add up per-level costs to price a multi-level purchase, or to find how many levels a
 * budget covers.
 */
using System;

public class GrowthLevelupHighList : CustomList<GrowthLevelupHighList.Data>
{
	public class Data : IGrowthStepCost
	{
		public Chart.HighLevelInfo info;

		public int id;

		public int level;

		public double GetStatValue()
		{
			return Math.Round(info.Increase_Per_Traning * level, Singleton<DataManager>.Instance.GetPossesionInfo(info.Passive_Skill).Data_Round);
		}

		public double GetNextStatValue()
		{
			return GetNextStatValue(1);
		}

		public double GetNextStatValue(int count)
		{
			return Math.Round(info.Increase_Per_Traning * (level + count), Singleton<DataManager>.Instance.GetPossesionInfo(info.Passive_Skill).Data_Round);
		}

		/// <summary>
		/// Level 1 or below costs the base price. For example, price 50, rate 2 and level 3 give
		/// 450. A result that is NaN or not positive becomes 0.
		/// </summary>
		public double GetCostAtLevel(int atLevel)
		{
			if (atLevel <= 1)
			{
				return info.Upgrade_Price_Value;
			}
			double num = Math.Round(info.Upgrade_Price_Value * Math.Pow(atLevel, info.Upgrade_Price_Rate));
			if (!(num > 0.0))
			{
				return 0.0;
			}
			return num;
		}

		public double GetNeedCoin()
		{
			return GetCostAtLevel(level);
		}

		public double GetNeedCoin(int count)
		{
			double num = 0.0;
			for (int i = 0; i < count; i++)
			{
				num += GetCostAtLevel(level + i);
			}
			// A NaN or infinite sum becomes double.MaxValue, which no balance can cover; a total
			// of zero or less is raised to 1.
			if (double.IsNaN(num) || double.IsInfinity(num))
			{
				return double.MaxValue;
			}
			if (!(num <= 0.0))
			{
				return num;
			}
			return 1.0;
		}

		/// <summary>
		/// Returns how many whole levels val pays for, capped at count. For example, with costs 10,
		/// 20, 30 and val 25, the result is 1.
		/// </summary>
		public int GetAvailableLevel(double val, int count)
		{
			double num = 0.0;
			for (int i = 0; i < count; i++)
			{
				num += GetCostAtLevel(level + i);
				if (num > val)
				{
					return i;
				}
			}
			return count;
		}

		public string GetLockAnotherPassiveDesc() => "";
	}
}
