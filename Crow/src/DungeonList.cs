/*
 * Specialises CustomList with row data that pairs an id with a DungeonInfo entry. Each entry asks
 * DataManager whether its dungeon sub-category is unlocked and whether its entry cost type
 * currently has a positive amount.
 */
using DG.Tweening;
using UnityEngine;
using static Chart;

public class DungeonList : CustomList<DungeonList.Data>
{
    public class Data
    {
        public int id;
        public DungeonInfo info;

        public bool IsUnlock()
        {
            ContentsSubCategory refData = Util.EnumParse<ContentsSubCategory>(info.Reference_Data.ToString()); return Singleton<DataManager>.Instance.CheckUnlock(ContentsCategory.Dungeon, refData);
        }

        public bool HasCost()
        {
            CostType type = Singleton<DataManager>.Instance.GetDungeonEnterCostType(info.Reference_Data);
            return type != CostType.None && Singleton<DataManager>.Instance.GetCurrentCost(type) > 0;
        }
    }
}
