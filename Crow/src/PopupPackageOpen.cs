using UnityEngine;

/// <summary>
/// Announces a package product that has just become available. The product is shown as a shop
/// card, and buying it through the card closes this popup.
/// </summary>
public class PopupPackageOpen : Popup
{
    [SerializeField] private ShopListItem shopItem = null;

    public void SetData(Chart.ShopInfo info)
    {
        var data = new ShopList.Data();
        data.buyCount = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").GetBuyCount(info);
        data.info = info;
        shopItem.SetData(data);
    }
}
