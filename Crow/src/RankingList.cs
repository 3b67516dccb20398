
/// <summary>
/// Ranking list of rank data rows, with list virtualization switched on.
/// </summary>
public class RankingList : CustomList<BackendCustom.RankData>
{
    protected override bool VirtualizationRequested => true;
}
