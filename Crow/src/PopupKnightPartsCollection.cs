/*
 * Lists the knight parts of the three part types (helmet, armor and gauntlet) and opens a detail
 * popup when a row is clicked. Init sets each list's click handler. Each Open sets the gem cost
 * display and rebuilds all three lists. Each list row joins a chart row with the owned count from
 * the user's KnightPartsData table.
 */
using System.Linq;
using UnityEngine;

public class PopupKnightPartsCollection : Popup
{
    [SerializeField] private CostItem costItem;
    [SerializeField] private KnightPartsList listHelmet;
    [SerializeField] private KnightPartsList listArmor;
    [SerializeField] private KnightPartsList listGuntlet;

    protected override void Init()
    {
        base.Init();

        // The handler passes the clicked row to the info popup once PopupManager supplies the
        // popup instance; the other two lists use the same handler.
        listHelmet.SetEvent((x) =>
        {
            Singleton<PopupManager>.Instance.Open<PopupKnightPartsInfo>((infoPopup) =>
            {
                infoPopup.SetData(x);
            });
        });
        listArmor.SetEvent((x) =>
        {
            Singleton<PopupManager>.Instance.Open<PopupKnightPartsInfo>((infoPopup) =>
            {
                infoPopup.SetData(x);
            });
        });
        listGuntlet.SetEvent((x) =>
        {
            Singleton<PopupManager>.Instance.Open<PopupKnightPartsInfo>((infoPopup) =>
            {
                infoPopup.SetData(x);
            });
        });
    }
    public override void Open()
    {
        base.Open();

        costItem.Set(Chart.CostType.Gem);

        // The lists are rebuilt on every Open, so counts changed since the last opening show up
        // here.
        listHelmet.UpdateList(GetDatas(Chart.KnightPartsType.Helmet));
        listArmor.UpdateList(GetDatas(Chart.KnightPartsType.Armor));
        listGuntlet.UpdateList(GetDatas(Chart.KnightPartsType.Guntlet));
    }

    /// <summary>
    /// Builds rows for one part type in chart order. The count comes from the user table and the
    /// level is set to the chart's max level. The id is left at 0 for every row.
    /// </summary>
    private KnightPartsList.Data[] GetDatas(Chart.KnightPartsType type)
    {
        User.KnightPartsData data = Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData");
        Chart.KnightPartsInfo[] infos = Singleton<DataManager>.Instance.GetChart<Chart.KnightPartsTable>("KnightParts").rows.Where((x) => x.Parts_Type == type).ToArray();
        KnightPartsList.Data[] datas = new KnightPartsList.Data[infos.Length];

        for (int i = 0; i < infos.Length; i++)
        {
            datas[i] = new KnightPartsList.Data();

            // The user table's Ids and Count arrays are read as parallel arrays: the position of
            // the chart row's id in Ids selects that part's owned count.
            int dataIdx = System.Array.IndexOf(data.Ids, infos[i].KnightPartsTable_Id);
            datas[i].count = data.Count[dataIdx];
            datas[i].id = 0;
            datas[i].info = infos[i];
            datas[i].level = infos[i].Max_Level;
        }
        return datas;
    }
}
