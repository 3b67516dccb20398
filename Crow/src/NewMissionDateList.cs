/// <summary>
/// One day tab per row. isLock shows the lock overlay and alert the badge.
/// </summary>
public class NewMissionDateList : CustomList<NewMissionDateList.Data>
{
    public class Data
    {
        public int date;
        public bool isLock;
        public bool alert;
    }
}
