/*
 * List of shop entries, each pairing a shop chart record with a purchase count.
 */
using static Chart;

public class ShopList : CustomList<ShopList.Data>
{
	public class Data
	{
		public int buyCount;
		public ShopInfo info;
	}
}
