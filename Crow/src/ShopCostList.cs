/*
 * One list row per shop sub-category, holding that category's items and a sort index.
 */
using System.Collections.Generic;
using static Chart;

public class ShopCostList : CustomList<ShopCostList.Data>
{
    public class Data
    {
        public ShopSubCategory subCategory;
        public int sortIdx;
        public List<ShopList.Data> datas = new List<ShopList.Data>();  
    }
}
