/// <summary>
/// Row model for one stat line: current and next values, stat type, optional name, decimal, percent
/// and currency overrides, set number, event data, and preview, new and unlock flags.
/// </summary>
public class StatAbilityList : CustomList<StatAbilityList.Data>
{
    public class Data
    {
        public int idx;             // 단계
        public bool isPreview;
        public Chart.Stat type;
        public double value;
        public double nextValue;
        public bool isNew;
        public string displayName;
        public int? displayDecimals;
        public bool? displayPercent;
        public bool displayCurrency;
        public int setNum;
        public int eventId;
        public Chart.CostType eventCoin;
        public bool isUnlock;

        public Data()
        {

        }

        public Data(StatData statData)
        {
            type = statData.type;
            value = statData.value;
        }
    }
}
