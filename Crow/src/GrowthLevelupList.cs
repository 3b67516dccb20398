/// <summary>
/// Row model for ordinary growth stats. The stat value is linear in level and rounded to the
/// passive's Data_Round digits, and each level's cost follows a cubic in level with chart
/// coefficients A, B and C. The IGrowthStepCost methods add up per-level costs to price a
/// multi-level purchase, or to find how many levels a budget covers.
/// </summary>
public class GrowthLevelupList : CustomList<GrowthLevelupList.Data>
{
	public class Data : IGrowthStepCost
	{
		public Chart.GrowthLevelInfo info;

		public int id;

		public int level;

		public double GetStatValue()
		{
			return System.Math.Round(info.Increase_Per_Traning * level, Singleton<DataManager>.Instance.GetPossesionInfo(info.Passive_Skill).Data_Round);
		}

		public double GetNextStatValue()
		{
			return GetNextStatValue(1);
		}

		public double GetNextStatValue(int count)
		{
			return System.Math.Round(info.Increase_Per_Traning * (level + count), Singleton<DataManager>.Instance.GetPossesionInfo(info.Passive_Skill).Data_Round);
		}

		public double GetCostAtLevel(int atLevel)
		{
			// ceil(A·L³ − B·L² + C·L). For example, with A=1, B=2, C=3 at L=2, this gives 8 − 8 +
			// 6 = 6. Results that are not positive become 0.
			double num = System.Math.Ceiling(info.Stat_Count_A * System.Math.Pow(atLevel, 3.0) - info.Stat_Count_B * System.Math.Pow(atLevel, 2.0) + info.Stat_Count_C * atLevel);
			if (!(num > 0.0))
			{
				return 0.0;
			}
			return num;
		}

		public double GetNeedCoin()
		{
			return GetNeedCoin(1);
		}

		/// <summary>
		/// Adds costs for levels level through level + count − 1. A NaN or infinite sum becomes
		/// double.MaxValue, and a total of zero or less becomes 1.
		/// </summary>
		public double GetNeedCoin(int count)
		{
			double num = 0.0;
			for (int i = 0; i < count; i++)
			{
				num += GetCostAtLevel(level + i);
			}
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
		/// Returns how many whole levels val pays for, capped at count. For example, with costs 6,
		/// 20 and 50 and val 30, the result is 2.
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
