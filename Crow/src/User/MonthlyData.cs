/*
 * Holds a date string and an index, read from the "date" and "idx" fields of a JSON object.
 */
using static Chart;
using LitJson;
using UnityEngine;

namespace User
{
	public class MonthlyData
	{
		public string date;
		public int idx;

		public MonthlyData() { }
		public MonthlyData(JsonData json)
		{
			date = Util.JS(Util.JField(json, "date"));
			idx = Util.JInt(Util.JField(json, "idx"), 0);
		}
	}
}
