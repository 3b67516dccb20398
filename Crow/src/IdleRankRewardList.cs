/*
 * A list of server rank reward entries with no behavior of its own beyond the base list.
 */
using UnityEngine;
using static Chart;

public class IdleRankRewardList : CustomList<BackendCustom.RankRewardData>
{
}
