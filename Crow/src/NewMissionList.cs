/// <summary>
/// Row data for one mission: its id, current progress, whether its reward was claimed, and its
/// chart info.
/// </summary>
public class NewMissionList : CustomList<NewMissionList.Data>
{
    public class Data
    {
        public int id;                   // id
        public double current;           // 미션 현재치
        public bool receive;             // 미션 받았는지  
        public Chart.NewMissionInfo info;
    }
}
