/*
 * Holds one mission row: the mission id, its progress value, flags for a normal and an ad-based
 * reward receipt, and its MissionInfo chart entry.
 */
using static Chart;

public class MissionList : CustomList<MissionList.Data>
{
	public class Data
	{
		public int id;
		public double current;
		public bool receive;
        public bool receiveAds;
		public MissionInfo info;
	}
}
