/*
 * Offers one pass for purchase. SetData fills in the description, store price and total reward
 * from a shop row, ClickBuy starts the store purchase and closes the popup, and ClickCheck saves a
 * don't-show-again flag per pass.
 */
using System.Linq;
using System.Text;
using static Chart;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class PopupPassSale : Popup
{
    [SerializeField] private Text descText;
    [SerializeField] private ButtonUtil purchaseButton;
    [SerializeField] private Text cashText;

    private ShopInfo info;

    [SerializeField] private Text rewardText;
    [SerializeField] private GameObject checkObj;

    private PassType passType;

    public void SetData(ShopInfo shopInfo) {
        info = shopInfo;

        descText.text = new StringBuilder().AppendFormat(TextManager.Get("Recommend/Pass/Desc"), TextManager.Get(info.Product_Name)).ToString();

        Product product = Singleton<IAPManager>.Instance.GetProductInfo(info.StorePurchaseCode_iOS);

        // Without store product info the popup closes, though the rest of SetData still runs.
        if (product != null) {
            cashText.text = IAPManager.GetPriceString(info, product);
        }
        else {
            Close();
        }

        passType = Singleton<DataManager>.Instance.GetChart<PassInfoTable>("PassInfo").rows.SingleOrDefault(x => x.ShopTable_Id.Contains(shopInfo.ShopTable_ID)).Pass_Type;

        // The shown reward is the sum of every purchase reward in this pass type's rows, plus the
        // shop item's Gem_Cash amount.
        double value = Singleton<DataManager>.Instance.GetChart<PassTable>("Pass").rows.Where(x => x.Pass_Type == passType).Sum(x => x.Purchase_Reward_Value);

        value += shopInfo.GetRewardDatas().SingleOrDefault(x => x.costType == CostType.Gem_Cash).amount;

        rewardText.text = value.ToCurrencyString(0);
    }

    public void ClickBuy() {
        Singleton<IAPManager>.Instance.Buy(info.StorePurchaseCode_iOS);
        Close();
    }

    public void ClickTerms() {
        Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
    }

    public void ClickCheck() {
        checkObj.SetActive(!checkObj.activeSelf);
        // Any pass type other than Access writes to the monster key.
        PlayerPrefs.SetInt(passType == PassType.Access ? "PASS_RECOMMEND_DONT_SHOW_ACCESS" : "PASS_RECOMMEND_DONT_SHOW_MONSTER", checkObj.activeSelf ? 1 : 0);
    }
}
