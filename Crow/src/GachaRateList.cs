/// <summary>
/// List of gacha rate rows, each holding a grade, a tier and a rate.
/// </summary>
public class GachaRateList : CustomList<GachaRateList.Data>
{
    public class Data 
    {
        public int grade;
        public int tier;
        public float rate;
    }
}
