/*
 * Confirmation popup for one shop product. SetData fills in the title, price and reward list, and
 * ClickBuy starts a store purchase by the product's iOS purchase code and then closes. A cash
 * price comes from the store's product info; when that info is missing, the lock object is shown
 * instead.
 */
using UnityEngine;
using UnityEngine.UI;

public class PopupShopCheck : Popup
{
	[SerializeField] private Text titleText = null;
	[SerializeField] private Text descText = null;
	[SerializeField] private Image icon = null;
	[SerializeField] private Text costText = null;
	[SerializeField] private CostList rewardList = null;
	[SerializeField] private GameObject lockObj;

	private Chart.ShopInfo info = null;

	public void SetData(Chart.ShopInfo info)
	{
		this.info = info;
		this.titleText.text = TextManager.Get(info.Product_Name);

		if (info.Price_Type == Chart.ShopPriceType.Cash)
		{
			var pInfo = Singleton<IAPManager>.Instance.GetProductInfo(info.StorePurchaseCode_iOS);
			if (pInfo != null)
			{
				costText.text = IAPManager.GetPriceString(info, pInfo);
				lockObj.SetActive(false);
			}
			else
			{
				lockObj.SetActive(true);
			}
		}
		else
		{
			lockObj.SetActive(false);
			this.costText.text = info.Price_Value.ToString();
		}
		
		var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
		// On a first purchase the first-bonus rewards are listed in place of the regular rewards.
		if (shopData.IsFirstBonus(info))
		{
			this.rewardList.UpdateList(info.GetFirstBonusRewardDatas());
		}
		else
		{
			this.rewardList.UpdateList(info.GetRewardDatas());
		}
	}

	public void ClickBuy()
	{
		Singleton<IAPManager>.Instance.Buy(info.StorePurchaseCode_iOS);
		
		this.Close();
	}

	public void ClickTerms()
	{
		Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
	}
}
