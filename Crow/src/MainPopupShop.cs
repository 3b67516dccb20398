/*
 * Builds the shop popup's item list for the selected tab. Open wires the tab buttons and cost
 * items on the first call and picks a starting tab; the tab click handler stores the tab and calls
 * Refresh. Refresh maps the tab to a shop category and has BuildCategoryInfos filter, sort and
 * package-group that category's rows. It then drops hidden, locked and fully bought entries, and
 * sends the rest to a flat ShopList or, for the cost category, to a ShopCostList grouped by sub
 * category. The category and package collections are reused fields rewritten on each Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
///  130_UI_메인(가방_상단)_상점
/// </summary>
public class MainPopupShop : MainPopup
{
    [SerializeField]
    TabButtonParent tab;
    [SerializeField]
    ShopList packageList;

    [SerializeField]
    ShopCostList costList;

    [SerializeField]
    GameObject alert;

    [SerializeField]
    CostItem gemCostItem;

    [SerializeField]
    CostItem mileageCostItem;
    
    [SerializeField]
    CostItem friendPointCostItem;

    [SerializeField]
    GameObject noItemObj;

    /// <summary>
    /// Tab index 0–3, which Refresh maps to Limit, Reset, Chapter and Cost; any other value falls
    /// back to Reset.
    /// </summary>
    int currentTab;

    /// <summary>
    /// Set by ClickTab and read once by the next Open, which then clears it; while it is null, Open
    /// reopens currentTab.
    /// </summary>
    int? requestedTab = null;

    /// <summary>
    /// Limits the handler and cost-item wiring in Open to the first open.
    /// </summary>
    bool initDefault = false;

    /// <summary>
    /// Cached so the delegate for CompareCategoryOrder is created once rather than on every sort.
    /// </summary>
    Comparison<int> categorySortComparison;
    readonly List<Chart.ShopInfo> categoryScratch = new List<Chart.ShopInfo>();
    readonly List<Chart.ShopInfo> categoryInfos = new List<Chart.ShopInfo>();
    readonly List<int> categoryOrder = new List<int>();
    /// <summary>
    /// Maps each positive PackageId to the current category's rows carrying it, in sorted order.
    /// Lists are cleared between builds, not removed, so keys from earlier categories remain with
    /// empty lists.
    /// </summary>
    readonly Dictionary<int, List<Chart.ShopInfo>> packageGroups = new Dictionary<int, List<Chart.ShopInfo>>();
    readonly HashSet<int> shownPackageIds = new HashSet<int>();
    readonly HashSet<int> purchasedPackageIds = new HashSet<int>();

    /// <summary>
    /// Sorting goes through an index list so that ties keep chart order. Rows at scratch positions
    /// 0 and 2 that both have Sort_Index 5 end up as 0, then 2.
    /// </summary>
    void BuildCategoryInfos(Chart.ShopInfo[] shopInfos, Chart.ShopCategory category)
    {
        categoryScratch.Clear();
        for (int i = 0; i < shopInfos.Length; i++)
        {
            if (shopInfos[i].Product_Category == category)
                categoryScratch.Add(shopInfos[i]);
        }

        categoryOrder.Clear();
        for (int i = 0; i < categoryScratch.Count; i++)
            categoryOrder.Add(i);
        categorySortComparison = categorySortComparison ?? CompareCategoryOrder;
        categoryOrder.Sort(categorySortComparison);

        categoryInfos.Clear();
        foreach (var group in packageGroups.Values)
            group.Clear();
        for (int i = 0; i < categoryOrder.Count; i++)
        {
            var info = categoryScratch[categoryOrder[i]];
            categoryInfos.Add(info);
            // Rows with PackageId 0 or less are standalone and join no group.
            if (info.PackageId <= 0) continue;

            if (!packageGroups.TryGetValue(info.PackageId, out var group))
            {
                group = new List<Chart.ShopInfo>();
                packageGroups[info.PackageId] = group;
            }
            group.Add(info);
        }
    }

    private int CompareCategoryOrder(int a, int b)
    {
        int c = categoryScratch[a].Sort_Index.CompareTo(categoryScratch[b].Sort_Index);
        // Equal Sort_Index falls back to the original position, so the unstable List.Sort still
        // gives a fixed order.
        return c == 0 ? a.CompareTo(b) : c;
    }

    /// <summary>
    /// Only records the tab; it takes effect on the next Open.
    /// </summary>
    public void ClickTab(int idx) => requestedTab = idx;

    public override void Open()
    {
        base.Open();
        Singleton<FirebaseManager>.Instance.Log("log_shop_enter");
        if (initDefault == false)
        {
            initDefault = true;
            tab.SetClickEvent((x) =>
            {
                currentTab = x;
                Refresh();
                Singleton<FirebaseManager>.Instance.Log("log_shop_browse", new FirebaseManager.LogParam("type", x.ToString()));
            });

            gemCostItem.Set(Chart.CostType.Gem);
            mileageCostItem.Set(Chart.CostType.Mileage);
            friendPointCostItem.Set(Chart.CostType.FriendPoint);

            // Uses the Shop row of the ContentsLock chart flagged Default; SingleOrDefault throws
            // if several rows are flagged. A sub category not listed here leaves currentTab
            // unchanged.
            switch (Singleton<DataManager>.Instance.GetChart<Chart.ContentsLockTable>("ContentsLock").rows.Where(x => x.Category == Chart.ContentsCategory.Shop).SingleOrDefault(x => x.Default).Sub_Category)
            {
                case Chart.ContentsSubCategory.Shop_Limit:
                    currentTab = 0;
                    break;

                case Chart.ContentsSubCategory.Shop_Reset:
                    currentTab = 1;
                    break;

                case Chart.ContentsSubCategory.Shop_Chapter:
                    currentTab = 2;
                    break;

                case Chart.ContentsSubCategory.Coin:
                    currentTab = 3;
                    break;
            }
        }

        int idx = requestedTab ?? currentTab;
        requestedTab = null;
        // Open does not call Refresh itself; the list is rebuilt by the tab click handler
        // registered above.
        tab.Click(idx);

        if (GuildManager.CanShowEntry())
            Singleton<GuildManager>.Instance.Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();

        var shopInfos = Singleton<DataManager>.Instance.GetShopDatas();
        Chart.ShopCategory category = Chart.ShopCategory.Reset;

        switch (currentTab)
        {
            case 0:
                category = Chart.ShopCategory.Limit;
                break;

            case 1:
                category = Chart.ShopCategory.Reset;
                break;

            case 2:
                category = Chart.ShopCategory.Chapter;
                break;

            case 3:
                category = Chart.ShopCategory.Cost;
                break;
        }

        BuildCategoryInfos(shopInfos, category);

        var packageList = new List<ShopList.Data>();
        var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");
        shopData.CheckDate();

        shownPackageIds.Clear();
        purchasedPackageIds.Clear();

        // categoryInfos is already in Sort_Index order, so a package is shown by its first visible
        // row, and its later rows are skipped.
        for (int i = 0; i < categoryInfos.Count; i++)
        {
            var info = categoryInfos[i];
            if (IAPManager.IsHiddenFromShopList(info)) continue;
            if (Singleton<PopupManager>.Instance.isContentsLock && shopData.IsShowShopList(info) == false) continue;

            if (info.PackageId > 0)
            {
                // Each package is decided once: it is either already shown or already known to be
                // fully bought.
                if (shownPackageIds.Contains(info.PackageId) || purchasedPackageIds.Contains(info.PackageId))
                    continue;

                var group = packageGroups[info.PackageId];
                // A package is hidden only when every member row has reached its
                // Purchase_Limit_Count. For example, two rows with limit 1, bought 1 and 0 times,
                // keep the package visible.
                bool allPurchased = true;
                for (int j = 0; j < group.Count; j++)
                {
                    if (shopData.GetBuyCount(group[j]) < group[j].Purchase_Limit_Count)
                    {
                        allPurchased = false;
                        break;
                    }
                }

                if (allPurchased)
                {
                    purchasedPackageIds.Add(info.PackageId);
                    continue;
                }

                shownPackageIds.Add(info.PackageId);
            }

            var data = new ShopList.Data();
            data.buyCount = shopData.GetBuyCount(info);
            data.info = info;
            packageList.Add(data);
        }

        // CATEGORY별 분기 처리 진행
        if (category != Chart.ShopCategory.Cost)
        {
            costList.gameObject.SetActive(false);
            // An empty non-cost list hides the ShopList and shows the no-item placeholder.
            if (packageList.Count > 0)
            {
                this.packageList.gameObject.SetActive(true);
                this.packageList.UpdateList(packageList);
                noItemObj.SetActive(false);
            }
            else
            {
                this.packageList.gameObject.SetActive(false);
                noItemObj.SetActive(true);
            }
        }
        else
        {
            noItemObj.SetActive(false);
            // Cost items are grouped by Product_Sub_Category; the Dictionary has no defined order,
            // so the groups are sorted by sortIdx below.
            var groupDic = new Dictionary<Chart.ShopSubCategory, List<ShopList.Data>>();

            for (int i = 0; i < packageList.Count; i++)
            {
                if (groupDic.ContainsKey(packageList[i].info.Product_Sub_Category))
                    groupDic[packageList[i].info.Product_Sub_Category].Add(packageList[i]);
                else
                    groupDic.Add(packageList[i].info.Product_Sub_Category, new List<ShopList.Data>() { packageList[i] });
            }

            var listGroup = new List<ShopCostList.Data>();
            foreach (var group in groupDic)
            {
                var data = new ShopCostList.Data();
                data.subCategory = group.Key;
                data.datas = group.Value;
                // A group's position comes from its first row's Category_Sort_Index. That row has
                // the lowest Sort_Index in the group because packageList follows categoryInfos
                // order.
                data.sortIdx = data.datas[0].info.Category_Sort_Index;
                data.datas = data.datas.OrderBy(x => x.info.Sort_Index).ToList();
                listGroup.Add(data);
            }
            listGroup = listGroup.OrderBy(x => x.sortIdx).ToList();

            this.packageList.gameObject.SetActive(false);
            this.costList.gameObject.SetActive(true);
            this.costList.UpdateList(listGroup);
        }

        alert.SetActive(Singleton<AlertManager>.Instance.IsShopAlert());
    }

    public void ClickTerms()
    {
        Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
    }
}
