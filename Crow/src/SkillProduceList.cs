/*
 * Wraps a skill-produce chart row as list data, copying its table id and grade into fields.
 */
using static Chart;

public class SkillProduceList : CustomList<SkillProduceList.Data>
{
	public class Data
	{
		public int idx;

		public int id;

		public int grade;

		public SkillProduceInfo info;

		public Data(SkillProduceInfo info)
		{
			id = info.SkillProduceTable_Id;
			grade = info.Grade;
			this.info = info;
		}
	}
}
