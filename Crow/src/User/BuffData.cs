/*
 * Holds timed stat buffs as TimeBuff entries whose finish time is kept as a string. Loading drops
 * entries already finished by ACManager's clock. GetStat adds up the live values for one stat and
 * removes expired entries in the same pass. AddBuff only appends and does not save.
 */
using System;
using System.Collections.Generic;
using static Chart;
using LitJson;

namespace User
{
	public class TimeBuff
	{
		public Stat Stat;
		public string FinishDate;
		public double Val;
		public ContentsCategory Contents;

		public TimeBuff(JsonData json)
		{
			// Stat and Contents are set only when their keys are present; otherwise they keep
			// their enum defaults, while Val falls back to 0.
			if (Util.JField(json, "Stat") is JsonData stat)
				Stat = Util.EnumParse<Stat>(Util.JS(stat));

			FinishDate = Util.JS(Util.JField(json, "FinishDate"));
			Val = Util.JDouble(Util.JField(json, "Val"), 0);

			if (Util.JField(json, "Contents") is JsonData contents)
				Contents = Util.EnumParse<ContentsCategory>(Util.JS(contents));
		}

		public TimeBuff(Stat stat, DateTime finishTime, double val, ContentsCategory contents)
		{
			this.Stat = stat;
			this.FinishDate = finishTime.ToString();
			this.Val = val;
			this.Contents = contents;
		}
	}

	public class BuffData : UserData
	{
		public List<TimeBuff> buffList;

		public override UserData Create(string name)
		{
			tableName = name;

			return this;
		}

		public BuffData()
		{
			buffList = new List<TimeBuff>();
		}

		public BuffData(JsonData json)
		{
			buffList = new List<TimeBuff>();

			if (Util.JList(Util.JField(json, "buffList")) is JsonData buffJson)
			{
				for (int i = 0; i < buffJson.Count; i++)
				{
					TimeBuff buff = new TimeBuff(Util.JMap(buffJson[i]));
					// An entry is kept only if FinishDate is non-empty and its tick is strictly
					// after now, so a buff ending exactly at the current tick is dropped.
					if (!string.IsNullOrEmpty(buff.FinishDate) && buff.FinishDate.ToDateTime().ToTick() > Singleton<ACManager>.Instance.dateTime.ToTick())
						this.buffList.Add(buff);
				}
			}
		}

		public override Param GetParam()
		{
			Param param = new Param();
			param.Add("buffList", buffList);
			return param;
		}

		public double GetStat(Stat stat)
		{
			long currentTick = Singleton<ACManager>.Instance.dateTime.ToTick();
			double result = 0;

			for (int i = 0; i < buffList.Count; i++)
			{
				var wd = buffList[i];
				// RemoveAt(i--) steps back so the element shifted into slot i is checked next;
				// with [expired, A], index 0 is removed, A moves to 0, and the loop examines index
				// 0 again.
				if (wd.FinishDate.ToDateTime().ToTick() <= currentTick)
					buffList.RemoveAt(i--);
				else if (wd.Stat == stat)
					result += wd.Val;
			}

			return result;
		}

		public void AddBuff(Stat stat, DateTime finishTime, double val, ContentsCategory contents)
		{
			buffList.Add(new TimeBuff(stat, finishTime, val, contents));
		}
	}
}
