/*
 * Describes one hot-time reward buff for a currency type: the constructor reads its current rate
 * from DataManager, marks it active when that rate is above zero, and picks a localized
 * description for the types it knows.
 */
using UnityEngine;
using static Chart;

public class HottimeList : CustomList<HottimeList.Data>
{
	public class Data
	{
		public CostType type;
		public bool active;
		public float rate;
		public string desc;

		public Data(CostType costType)
		{
			type = costType;

			rate = Singleton<DataManager>.Instance.GetHottimeVal(costType);
			// A rate of exactly zero or below counts as inactive.
			active = rate > 0f;

			switch (costType)
			{
				case CostType.Exp:
					desc = TextManager.Get("HotTime/Reward_Buff/Desc/01");
					break;

				case CostType.Gold:
					desc = TextManager.Get("HotTime/Reward_Buff/Desc/02");
					break;

				case CostType.EquipMTL:
					desc = TextManager.Get("HotTime/Reward_Buff/Desc/03");
					break;

				case CostType.SkillMTL:
					desc = TextManager.Get("HotTime/Reward_Buff/Desc/04");
					break;

				case CostType.AvatarMTL:
					desc = TextManager.Get("HotTime/Reward_Buff/Desc/05");
					break;

				// FlameMTL, like any type not listed, leaves desc null.
				case CostType.FlameMTL:
					break;

			}


		}
	}
}
