/*
 * Describes one skill-attribute bonus track: its level, its chart row and its experience, which
 * list items observe. GetNeedExp gives the experience this level needs before the next one.
 */
using System;
using static Chart;
using UniRx;
using UnityEngine;

public class SkillBonusList : CustomList<SkillBonusList.Data>
{
	public class Data
	{
		public int id;

		public SkillBonusInfo info;

		public IntReactiveProperty exp = new IntReactiveProperty();

		public int level;

		public int GetNeedExp()
		{
			if (level == 0)
			{
				return (int)info.Level_Exp;
			}
			// Level 0 uses the base value. Higher levels grow by a power curve that is rounded to
			// an int. For example, Level_Exp 100 with rate 2 at level 3 gives 100·3² = 900.
			return (int)Math.Round((double)(info.Level_Exp * Mathf.Pow(level, info.Level_Exp_Rate)));
		}
	}
}
