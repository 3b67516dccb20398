/*
 * Holds per-costume progress records and sends grade-based focus and disable commands to the
 * costume rows of a list. Each Data pairs a chart row (info) with owned state: level, copy count,
 * limit-break step and equip flag. Charge and Levelup both rebuild stat through GetStat, so stat
 * follows the current level and its next-step preview. The broadcast methods cast every list item
 * to CostumeListItem, so the list must hold only that item type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using DG.Tweening;
using static Chart;

public class CostumeList : CustomList<CostumeList.Data>
{
	/// <summary>
	/// Grade filtering happens inside each item; this only forwards the call to every row.
	/// </summary>
	public void FocusCostume(int grade, bool focus)
	{
		for( int i = 0; i < listItems.Count; ++i )
			((CostumeListItem)listItems[i]).FocusCostume( grade, focus );
	}

	public void ActivateCostume(int grade)
	{
		for( int i = 0; i < listItems.Count; ++i )
			((CostumeListItem)listItems[i]).ActivateCostume( grade );
	}

	public void DisableCostume(int grade)
	{
		for( int i = 0; i < listItems.Count; ++i )
			((CostumeListItem)listItems[i]).DisableCostume( grade );
	}

	public class Data
	{		
		public int							id;
		public CostumeParts					parts;
		public CostumeInfo					info;
		public int							level;
		public int							count;		// 중복성장재료
		public int							limit;
		public bool							isEquip;

		public int							maxLimit;
		public int							needLimitCount;
		public List<StatAbilityList.Data>	stat;

		/// <summary>
		/// Rebuilding stat here keeps the current and next values in step with the new level.
		/// </summary>
		public void Levelup()
		{
			level++;
			stat = GetStat( level );
		}

		public void Limitup()
		{
			limit++;
		}

		/// <summary>
		/// The cast truncates toward zero, so 2.9 becomes 2.
		/// </summary>
		public void SetAmount(double amount)
		{
			count = (int) amount;
		}

		/// <summary>
		/// A first charge on an unowned costume (level 0) grants level 1 and builds its stats
		/// before the copies are added to count.
		/// </summary>
		public void Charge( double amount )
		{
			if( level == 0 )
			{
				level = 1;
				stat = GetStat( level );
			}
			
			count += (int) amount;
		}

		/// <summary>
		/// Builds one entry per possession skill, reading the Possesion_Skill arrays in parallel by
		/// index. Below Max_Level, nextValue previews level + 1; at max level, it previews the
		/// chart row with the same id at limit + 1, still at the current level; otherwise it stays
		/// unset.
		/// </summary>
		public List<StatAbilityList.Data> GetStat( int level )
		{
			List<StatAbilityList.Data> result = new List<StatAbilityList.Data>();
			
			if( info.Possesion_Skill != null )
			{
				for( int i = 0; i < info.Possesion_Skill.Length; ++i )
				{
					StatAbilityList.Data resultData = new StatAbilityList.Data();
					resultData.type = info.Possesion_Skill[i];
					resultData.value = Util.GetPassiveValue( info.Possesion_Skill_Rate_Type[i],
																	info.Possesion_Skill_Value[i],
																	info.Possesion_Skill_Rate_Value[i],
																	level,
																	info.Possesion_Skill_Max_Level[i] );

					if( info.Max_Level > level )
					{
						resultData.nextValue = Util.GetPassiveValue( info.Possesion_Skill_Rate_Type[i],
																	info.Possesion_Skill_Value[i],
																	info.Possesion_Skill_Rate_Value[i],
																	level+1,
																	info.Possesion_Skill_Max_Level[i] );
					}
					else if( limit < maxLimit )
					{
						CostumeInfo nextCostumeInfo = Singleton<DataManager>.Instance.GetChart<CostumeTable>("Costume").rows
											.SingleOrDefault( x => ( x.CostumeTable_Id == id && x.Limit == limit + 1 ) );

						resultData.nextValue = Util.GetPassiveValue( nextCostumeInfo.Possesion_Skill_Rate_Type[i],
																	nextCostumeInfo.Possesion_Skill_Value[i],
																	nextCostumeInfo.Possesion_Skill_Rate_Value[i],
																	level,
																	nextCostumeInfo.Possesion_Skill_Max_Level[i] );
					}


					result.Add( resultData );
				}
			}

			return result;
		}

		/// <summary>
		/// Scales the base price by level raised to the rate: price 100, rate 2, level 3 gives 100
		/// × 9 = 900.
		/// </summary>
		public double GetLevelupPrice()
		{
			return info.Level_Up_Price * System.Math.Pow(level, info.Level_Up_Price_Rate);
		}

		/// <summary>
		/// The {0:0000} format pads Set_Id to four digits, so 7 becomes 0007; a parts value with no
		/// case yields an empty string.
		/// </summary>
		public string GetIconResourcePath()
		{
			StringBuilder sb = new StringBuilder();
			switch( parts )
			{
				case CostumeParts.Weapon:
					return sb.AppendFormat("Graphic/Costume/Weapon/Costume_Weapon_{0:0000}", info.Set_Id ).ToString();

				case CostumeParts.Head:
					return sb.AppendFormat("Graphic/Costume/Head/Costume_Head_{0:0000}", info.Set_Id ).ToString();

				case CostumeParts.Body:
					return sb.AppendFormat("Graphic/Costume/Body/Costume_Body_{0:0000}", info.Set_Id ).ToString();
			}

			return "";
		}

		/// <summary>
		/// Limit break needs an owned costume at or above Max_Level, a remaining limit step, and at
		/// least needLimitCount copies.
		/// </summary>
		public bool isAvaliableLimit()
		{
			return ( level > 0 && limit < maxLimit && ( level >= info.Max_Level && count >= needLimitCount ) );
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("id : ");
			sb.Append(id);
			sb.AppendLine();

			sb.Append("parts : ");
			sb.Append(parts.ToString());
			sb.AppendLine();

			sb.Append("level : ");
			sb.Append(level);
			sb.AppendLine();

			sb.Append("count : ");
			sb.Append(count);
			sb.AppendLine();

			sb.Append("limit : ");
			sb.Append(limit);
			sb.AppendLine();

			sb.Append("isEquip : ");
			sb.Append(isEquip);
			sb.AppendLine();

			sb.Append("needLimitCount : ");
			sb.Append(needLimitCount);
			sb.AppendLine();

			sb.Append("maxLimit : ");
			sb.Append(maxLimit);	
			return sb.ToString();	
		}
	}
}
