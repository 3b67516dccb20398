/*
 * Offers the ad-removal shop item (row 1100). Opening the popup records the current UTC date, and
 * closing it opens PopupBuff.
 */
using System.Linq;
using UnityEngine;
using LitJson;
using UnityEngine.UI;
using static Chart;

public class PopupBuffFinish : Popup
{
    public override void Open() {
        base.Open();
        // Overwrites the OPEN_BUFF_FINISH PlayerPrefs entry with the current UTC date on each
        // open.
        PlayerPrefs.SetString("OPEN_BUFF_FINISH", ACManager.Instance.dateTimeUtc.ToDate());
    }

	public void ClickPurchaseButton() {
        if(DataManager.Instance.IsRemoveAdvertise()) return;
		var shopTable = DataManager.Instance.GetChart<ShopTable>("Shop");
        var removeInfo = shopTable.rows.SingleOrDefault(x => x.ShopTable_ID == 1100);//광고제거
        if(removeInfo != null) {
			PopupManager.Instance.Open<PopupShopCheck>((x) => {
				x.SetData(removeInfo);
			});
        }
        else PopupManager.Instance.SimpleMessage("No Shop Item");
    }

	public override void Close()
	{
		// The base close runs first, then PopupBuff is opened in its place.
		base.Close();
        PopupManager.Instance.Open<PopupBuff>();
	}
}
