/*
 * Row for CostClaimListItem: an index, a cost type and a claim content.
 */
using static Chart;

public class CostClaimList : CustomList<CostClaimList.Data>
{
    public class Data
    {
        public int idx;
        public CostType costType;
        public ClaimContents claimType;
    }
}
