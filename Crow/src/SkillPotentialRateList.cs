/// <summary>
/// Lists per-grade potential entries, each holding its grade, roll rate, value range and stat.
/// </summary>
public class SkillPotentialRateList : CustomList<SkillPotentialRateList.Data>
{
    public SkillPotentialRateList()
    {
    }

    #region Data
    public class Data
    {
        public int grade;
        public float rate;
        public double minVal;
        public double maxVal;
        public Chart.Stat stat;
    }

    #endregion
}
