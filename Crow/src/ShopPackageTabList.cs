/*
 * A list of shop entries that adds nothing to the base custom list.
 */
using static Chart;

public class ShopPackageTabList : CustomList<ShopInfo>
{
}
