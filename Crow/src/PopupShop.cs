/*
 * Shows the shop products for the tab the player picked. It takes every shop row from DataManager
 * and keeps those whose category equals the tab index. It drops rows linked to another store
 * purchase the player has not made yet, then pairs each kept row with its buy count. Package and
 * Pass tabs feed the flat package list. Every other tab groups the rows by sub-category and feeds
 * the cost list, and only one of the two lists is active at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using static Chart;


public class PopupShop : Popup
{
	[SerializeField] private TabButtonParent tab = null;
	[SerializeField] private ShopList packageList = null;
	[SerializeField] private ShopCostList costList = null;
	
	/// <summary>
	/// Tab index, cast straight to ShopCategory in UpdatePopup, so the tab order must follow the
	/// enum order; 0 selects the enum's zero value.
	/// </summary>
	private int currentTab = 0;

	private void Start()
	{
		tab.SetClickEvent((x) => 
		{ 
			currentTab = x;
			UpdatePopup();
		});
	}

	public override void Open()
	{
		base.Open();
	}

	public override void UpdatePopup()
	{
		base.UpdatePopup();
		var shopInfos = Singleton<DataManager>.Instance.GetShopDatas();

		var category = (ShopCategory)currentTab;
		var categoryInfos = shopInfos.Where(x => x.Product_Category == category).ToArray();
		
		var datas = new List<ShopList.Data>();
		Debug.Log("UpdatePopup  " + categoryInfos.Length + " | " + category.ToString());
		for (int i = 0; i < categoryInfos.Length; i++)
		{
			// A positive link code hides the product until a purchase whose storeId, parsed as an
			// int, equals that code is in the player's purchased list.
			if (categoryInfos[i].Product_Link_StorePurchaseCode > 0)
			{
				var isPurchasedLink = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData").purchasedDatas.Exists(x => int.Parse(x.storeId) == categoryInfos[i].Product_Link_StorePurchaseCode);
				Debug.Log("isPurchasedLink : " + isPurchasedLink);
				if(!isPurchasedLink) 
					continue;
			}
			var data = new ShopList.Data();
			data.buyCount = Singleton<DataManager>.Instance.GetShopBuyCount(categoryInfos[i]);
			data.info = categoryInfos[i];
			datas.Add(data);
		}

		if (category == ShopCategory.Package || category == ShopCategory.Pass)
		{
			packageList.gameObject.SetActive(true);
			costList.gameObject.SetActive(false);

			packageList.UpdateList(datas);
		}
		else
		{
			// Each sub-category list keeps the rows in their filtered order.
			var subDic = new Dictionary<ShopSubCategory, List<ShopList.Data>>();
			for (int i = 0; i < datas.Count; i++)
			{
				if (subDic.ContainsKey(datas[i].info.Product_Sub_Category))
				{
					subDic[datas[i].info.Product_Sub_Category].Add(datas[i]);
				}
				else
				{
					subDic.Add(datas[i].info.Product_Sub_Category, new List<ShopList.Data>() { datas[i] });
				}
			}

			var costList = new List<ShopCostList.Data>();
			foreach (var sub in subDic)
			{
				var costData = new ShopCostList.Data();
				costData.subCategory = sub.Key;
				costData.datas = sub.Value;
				costList.Add(costData);
			}
	
			packageList.gameObject.SetActive(false);
			this.costList.gameObject.SetActive(true);

			this.costList.UpdateList(costList);
		}
	}
}
