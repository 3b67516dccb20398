/*
 * Holds the per-item view model for the weapon, core and ring equipment lists, plus a list-wide
 * focus helper. The Data constructor reads the chart row for the current limit tier, picks the
 * table id by Type, and precomputes the owned, equipped, limit and set stats at the current level.
 * The GetLevelup methods repeat the same formulas at level + 1 so a view can show before and after
 * values. FocusEquipment passes a grade filter on to every list item.
 */
using System.Collections.Generic;

public class EquipmentList : CustomList<EquipmentList.Data>
{
	public enum Type
	{
		None,
		Weapon,
		Core,
		Ring
	}

	public class Data
	{
		public int id;

		public Type type;

		public Chart.EquipmentInfo limitInfo;

		public int level;

		public int limit;

		public int maxLimit;

		public double count;

		/// <summary>
		/// Number of copies that a limit break requires; IsAvailableLimit compares count against
		/// it.
		/// </summary>
		public double needLimitCount;

		public bool isEquip;

		public Chart.EquipmentInfo setInfo;

		public List<StatData> hasStat = new List<StatData>();

		public StatData equipStat;

		public List<StatData> limitStat = new List<StatData>();

		public List<StatData> setStat = new List<StatData>();

		public bool isNew;

		public Data()
		{
		}

		/// <summary>
		/// limitInfo must be the chart subclass matching type (WeaponInfo for Weapon, CoreInfo for
		/// Core, RingInfo for Ring), or the cast below throws InvalidCastException.
		/// </summary>
		public Data(Type type, Chart.EquipmentInfo limitInfo, int maxLimit, double count, int level, int limit, int needLimitCount, bool isEquip, Chart.EquipmentInfo setInfo)
		{
			this.type = type;
			// Type.None matches no case and leaves id at 0.
			switch (type)
			{
			case Type.Weapon:
				id = ((Chart.WeaponInfo)limitInfo).WeaponTable_Id;
				break;
			case Type.Core:
				id = ((Chart.CoreInfo)limitInfo).CoreTable_Id;
				break;
			case Type.Ring:
				id = ((Chart.RingInfo)limitInfo).RingTable_Id;
				break;
			}
			this.count = count;
			this.level = level;
			this.limit = limit;
			this.limitInfo = limitInfo;
			this.maxLimit = maxLimit;
			this.needLimitCount = needLimitCount;
			this.isEquip = isEquip;
			this.setInfo = setInfo;
			if (limitInfo.Possesion_Skill != null)
			{
				// The Possesion_Skill_* arrays are parallel and are read with the same index, so
				// each must be at least as long as Possesion_Skill.
				for (int i = 0; i < limitInfo.Possesion_Skill.Length; i++)
				{
					StatData item = new StatData();
					item.type = limitInfo.Possesion_Skill[i];
					item.value = Util.GetPassiveValue(limitInfo.Possesion_Skill_Rate_Type[i], limitInfo.Possesion_Skill_Value[i], limitInfo.Possesion_Skill_Rate_Value[i], level, limitInfo.Possesion_Skill_Max_Level[i]);
					hasStat.Add(item);
				}
			}
			equipStat = new StatData
			{
				type = limitInfo.Equip_Skill,
				value = Util.GetPassiveValue(limitInfo.Equip_Skill_Rate_Type, limitInfo.Equip_Skill_Value, limitInfo.Equip_Skill_Rate_Value, level, limitInfo.Equip_Skill_Max_Level)
			};
			if (limitInfo.Limit_Skill != null)
			{
				for (int j = 0; j < limitInfo.Limit_Skill.Length; j++)
				{
					StatData item2 = new StatData();
					item2.type = limitInfo.Limit_Skill[j];
					// When there is no value array, every limit stat gets 0.
					item2.value = ((limitInfo.Limit_Skill_Value != null) ? limitInfo.Limit_Skill_Value[j] : 0.0);
					limitStat.Add(item2);
				}
			}
			// Set stats are added only when setInfo exists, has a positive Set_Group_Id and lists
			// skills; otherwise setStat stays empty.
			if (setInfo != null && setInfo.Set_Group_Id > 0 && setInfo.Set_Skill != null)
			{
				for (int k = 0; k < setInfo.Set_Skill.Length; k++)
				{
					StatData item3 = new StatData();
					item3.type = setInfo.Set_Skill[k];
					item3.value = ((setInfo.Set_Skill_Value != null) ? setInfo.Set_Skill_Value[k] : 0f);
					setStat.Add(item3);
				}
			}
		}

		public StatData GetLevelupEquipStat()
		{
			return new StatData
			{
				type = limitInfo.Equip_Skill,
				value = Util.GetPassiveValue(limitInfo.Equip_Skill_Rate_Type, limitInfo.Equip_Skill_Value, limitInfo.Equip_Skill_Rate_Value, level + 1, limitInfo.Equip_Skill_Max_Level)
			};
		}

		public List<StatData> GetLevelupHasStat()
		{
			List<StatData> list = new List<StatData>();
			// Uses the same per-skill formula as the constructor's owned stats, evaluated at level
			// + 1.
			for (int i = 0; i < limitInfo.Possesion_Skill.Length; i++)
			{
				StatData item = new StatData();
				item.type = limitInfo.Possesion_Skill[i];
				item.value = Util.GetPassiveValue(limitInfo.Possesion_Skill_Rate_Type[i], limitInfo.Possesion_Skill_Value[i], limitInfo.Possesion_Skill_Rate_Value[i], level + 1, limitInfo.Possesion_Skill_Max_Level[i]);
				list.Add(item);
			}
			return list;
		}

		public List<StatData> GetLimitupStat()
		{
			// Returns null at the maximum limit or when no next-limit row exists, so callers must
			// handle null.
			if (limitInfo.Limit >= maxLimit)
			{
				return null;
			}
			// Looks up the chart row of the next limit tier by equipment type and table id.
			Chart.EquipmentInfo equipmentNextLimit = Singleton<DataManager>.Instance.GetEquipmentNextLimit(type, id);
			if (equipmentNextLimit != null)
			{
				List<StatData> list = new List<StatData>();
				for (int i = 0; i < equipmentNextLimit.Limit_Skill.Length; i++)
				{
					StatData item = new StatData();
					item.type = equipmentNextLimit.Limit_Skill[i];
					item.value = equipmentNextLimit.Limit_Skill_Value[i];
					list.Add(item);
				}
				return list;
			}
			return null;
		}

		public double GetLevelupCost()
		{
			// Levels 0 and 1 cost the base price. Higher levels cost round(price × level^rate);
			// for example, price 100, rate 1.5 and level 4 give 100 × 8 = 800.
			if (level == 0 || level == 1)
			{
				return limitInfo.Level_Up_Price;
			}
			return System.Math.Round(limitInfo.Level_Up_Price * System.Math.Pow(level, limitInfo.Level_Up_Price_Rate));
		}

		public bool IsAvailableLimit()
		{
			// A limit break is possible while the current limit is below maxLimit and enough
			// copies are owned.
			return limitInfo.Limit < maxLimit && count >= needLimitCount;
		}
	}

	public void FocusEquipment(int grade, bool focus)
	{
		// The as-cast yields null for any other item type, so every item in this list must be an
		// EquipmentListItem.
		for (int i = 0; i < listItems.Count; i++)
		{
			(listItems[i] as EquipmentListItem).FocusEquipment(grade, focus);
		}
	}
}
