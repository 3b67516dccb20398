/*
 * Lists reward buffs and routes a tap on each one to a level-up, a first free activation, or an
 * activation after a rewarded ad. Tap handling is registered once in Start. Open and each
 * successful action call UpdatePopup, which reloads the list from DataManager and switches the
 * purchase area between its bought and not-bought texts. The purchase button opens a shop check
 * popup for shop row 1100.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static Chart;

public class PopupBuff : Popup
{
	[SerializeField] private BuffList buffList;
	[SerializeField] private Text descText;
	[SerializeField] private ButtonUtil purchaseButton;
	[SerializeField] private Text purchaseDesc;

	private void Start()
	{
		buffList.SetEvent((x) => {
			//기본 강화중이면
			if (x.remainTime == -1) {
				if (x.currentExp >= x.needExp) {
					((BuffListItem)buffList.GetItem(x))
						.LevelupEffect();
                   if (DataManager.Instance.LevelupRewardBuff(x.statType)) {
                        UpdatePopup();
                    }
                }
			}
			else {
					// Zero experience with no time left means the first activation. It skips the
					// ad, records the menu-touch and per-buff mission counts, and returns before
					// the level-up and ad checks.
					if (x.currentExp == 0 && x.remainTime <= 0) {
						PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/RewardBuff/Ads_Free"));
                        DataManager.Instance.RewardBuffFirstOn(x.statType);
                        UpdatePopup();
                        UIManager.Instance.UpdateBuffList();

						DataManager.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 10);
						int mission_idx = 0;
						// Maps the four handled stats to mission indices 1 through 4. Any other
						// stat leaves the index at 0.
						switch(x.statType) {
							case Stat.Last_Attack_Up_Per:	mission_idx = 1; break;
							case Stat.Exp_Up_Val:			mission_idx = 2; break;
							case Stat.Gold_Up_Val:			mission_idx = 3; break;
							case Stat.EquipMTL_Percent_Up_Val:	mission_idx = 4; break;
                        }
						DataManager.Instance.UpdateMissionCount(MissionType.RewardBuff_Ads_Achievement, 1, mission_idx);
                        return;
                    }
                //경험치가 다 찼으면 레벨업
                if (x.remainTime > 0 && (x.currentExp >= x.needExp)) {
					((BuffListItem)buffList.GetItem(x))
							.LevelupEffect();
                    // Returns only when the level-up succeeds. On failure the tap falls through to
                    // the ad path below.
                    if (DataManager.Instance.LevelupRewardBuff(x.statType)) {
                        UpdatePopup();
                        return;
                    }
                }
                //사용횟수 체크
                if (DataManager.Instance.GetRewardBuffUseCount(x.statType) < DataManager.Instance.GetConstValue("RewardBuff_Limit_Count")) {
                    ADManager.Instance.ShowReward((adResult) => {
                        // Activation, mission updates and the log event all run only when the ad
                        // callback reports success.
                        if (adResult) {
							DataManager.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count, 1, 1);
							DataManager.Instance.RewardBuffOn(x.statType);
                            UpdatePopup();
                            UIManager.Instance.UpdateBuffList();

							DataManager.Instance.UpdateMissionCount(MissionType.Menu_Touch, 1, 10);
							int mission_idx = 0;
							switch(x.statType) {
								case Stat.Last_Attack_Up_Per:	mission_idx = 1; break;
								case Stat.Exp_Up_Val:			mission_idx = 2; break;
								case Stat.Gold_Up_Val:			mission_idx = 3; break;
								case Stat.EquipMTL_Percent_Up_Val:	mission_idx = 4; break;
                            }
							DataManager.Instance.UpdateMissionCount(MissionType.RewardBuff_Ads_Achievement, 1, mission_idx);
							// The type parameter reuses the mission index, so an unmapped stat is
							// logged as 0.
							FirebaseManager.Instance.Log("log_buff",
								new FirebaseManager.LogParam("buff_lv", x.level.ToString()),
								new FirebaseManager.LogParam("type", mission_idx.ToString()),
								new FirebaseManager.LogParam("skip_flag", "2")
							);
						}
                    });
                }
            }
		});
    }
	public override void Open()
	{
		base.Open();
        UpdatePopup();
	}
    public override void UpdatePopup() {
        base.UpdatePopup();
        var buff_list = DataManager.Instance.GetRewardBuffList();
		buffList.UpdateList(buff_list);
        // With ads removed, the purchase button is disabled and every text switches to its
        // completed variant.
        if(DataManager.Instance.IsRemoveAdvertise()) {
            purchaseButton.Disable();
            purchaseButton.SetText(TextManager.Get("RewardBuff/Btn/Purchase_Complete"));
            descText.text = TextManager.Get("RewardBuff/Info/Purchase_Complete");
            purchaseDesc.text = TextManager.Get("RewardBuff/Desc/Purchase/Complete");
        }
        else {
            purchaseButton.Enable();
            purchaseButton.SetText(TextManager.Get("RewardBuff/Btn/Purchase"));
            descText.text = TextManager.Get("RewardBuff/Info/Not_Purchase");
            purchaseDesc.text = TextManager.Get("RewardBuff/Desc/Purchase/Before");
        }
    }
	public void ClickTip()
	{
		PopupManager.Instance.Open<PopupTip>(
			(x) => {
				x.SetData(TextManager.Get("Popup/ToolTip/RewardBuff/Title"),TextManager.Get("Popup/ToolTip/RewardBuff/Desc"));
			});
	}
    /// <summary>
    /// Returns early if ads are already removed. A missing shop row shows a plain message, and
    /// SingleOrDefault throws if more than one row has that id.
    /// </summary>
    public void ClickPurchase() {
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
}
