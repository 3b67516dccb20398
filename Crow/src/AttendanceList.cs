
/// <summary>
/// Row data for the attendance list. Each Data holds one day's number, its DateType relative to
/// today, both reward claim flags and both reward items, and Data7 adds a continuation day, its
/// type and its reward.
/// </summary>
public class AttendanceList : CustomList<AttendanceList.Data>
{
    public enum DateType
    {
        Fast, Current, Future,
    }

    // =========================
    // 🚩 Data
    // =========================
    public class Data
    {
        public int date;
        public DateType dateType;
        public bool isRewardFree;
        public bool isRewardAds;
        public CostItem.Data rewardFree;
        public CostItem.Data rewardAds;
    }

    public class Data7 : Data
    {
        public int continueDate;
        public DateType continueDateType;
        public CostItem.Data rewardContinue;
    }
}
