/*
 * Renders one shop sub-category row. A localized title is copied into every title label, then the
 * items are split into chunks of four and each chunk is handed to one nested ShopList. A
 * sub-category not matched by the switch gets an empty title.
 */
using UnityEngine;
using UnityEngine.UI;
using static Chart;

public class ShopCostListItem : ListItem<ShopCostList.Data>
{
    [SerializeField] private Text[] titleText;
    [SerializeField] private ShopList[] list;

    private const int itemCountPerList = 4;

    public override void SetData(ShopCostList.Data data)
    {
        base.SetData(data);

        string title = "";
        switch (data.subCategory)
        {
            case ShopSubCategory.Gem:
                title = TextManager.Get("Shop/Cost/Category/Name/Gem");
                break;
            case ShopSubCategory.Mileage:
                title = TextManager.Get("Shop/Cost/Category/Name/Mileage");
                break;
            case ShopSubCategory.Basic:
                title = TextManager.Get("Shop/Cost/Category/Name/Default");
                break;
            case ShopSubCategory.Friend:
                title = TextManager.Get("Shop/Cost/Category/Name/Friend_Point");
                break;
            case ShopSubCategory.KnightPartsMTL:
                title = TextManager.Get("Raid/Shop/Tab/SingleItem");
                break;
        }

        for (int i = 0; i < titleText.Length; i++)
        {
            titleText[i].text = title;
        }

        // Ceiling division: 9 items give 9 / 4 = 2, plus 1 for the remainder, so 3 chunks. The
        // last chunk holds one item and three null slots.
        int listCount = data.datas.Count / itemCountPerList;

        if (data.datas.Count % itemCountPerList > 0)
        {
            listCount++;
        }

        var itemDatas = new ShopList.Data[listCount][];
        for (int i = 0; i < listCount; i++)
        {
            itemDatas[i] = new ShopList.Data[itemCountPerList];
            for (int j = 0; j < itemCountPerList; j++)
            {
                var index = itemCountPerList * i + j;
                if (data.datas.Count <= index) break;

                itemDatas[i][j] = data.datas[index];
            }
        }
        // Chunk i goes to list i. A list with no matching chunk is not updated, and chunks beyond
        // the number of lists are not shown.
        for (int i = 0; i < list.Length; i++)
        {
            if (itemDatas.Length > i)
            {
                list[i].UpdateList(itemDatas[i]);
            }
        }
    }
}
