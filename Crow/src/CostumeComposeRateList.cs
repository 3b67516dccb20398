/// <summary>
/// Empty list of costume combine infos; all behavior comes from CustomList.
/// </summary>
public class CostumeComposeRateList : CustomList<Chart.CostumeCombineInfo> {
}
