/*
 * When opened, fills in a summary of the surprise boxes: gold and gem box counts, today's count
 * against the daily limit, the current gold reward, the gold and gem totals, and the elapsed play
 * time. All of these are read from MissionManager and the tables before
 * MissionManager.ResetSurprise runs at the end, so the popup shows the totals from just before the
 * reset.
 */
using UnityEngine;
using UnityEngine.UI;
using static Chart;
using System.Linq;
using System;
using System.Text;

/// <summary>
/// 놀라운 상자 확인 팝업
/// </summary>
public class PopupBoxCheck : Popup
{
	// 경과 시간
	[SerializeField] private Text timeText;

	// 보상 개수
	[SerializeField] private Text countText;

	// 골드 보상 상자 수
	[SerializeField] private Text goldBoxCount;

	// 다이아 보상 상자 수
	[SerializeField] private Text gemBoxCount;

	// 골드 보상 현재 획득
	[SerializeField] private Text goldAmount;

	// 다이아 보상 현재 획득
	[SerializeField] private Text gemAmount;

	// 골드 보상 현재 해금 확인 획득
	[SerializeField] private Text goldRewardAmount;

    [SerializeField] private Text historyDescription;


	/// <summary>
	/// 열기
	/// </summary>
	public override void Open()
	{
		base.Open();

		// Uses the single gold-type row; SingleOrDefault throws if more than one row matches.
		var surpriseInfo = DataManager.Instance.GetChart<SurpriseBoxTable>("SurpriseBox").rows.SingleOrDefault(x => x.Product_Type == CostType.Gold);

		// One builder is cleared and reused for each text, giving values like "x3".
		var sbStr = new System.Text.StringBuilder();

		sbStr.Append("x");
		sbStr.Append(MissionManager.Instance.surpriseGoldCount.ToString());
		goldBoxCount.text = sbStr.ToString();

		sbStr.Clear();

		sbStr.Append("x");
		sbStr.Append(MissionManager.Instance.surpriseGemCount.ToString());
		gemBoxCount.text = sbStr.ToString();

		sbStr.Clear();
		var missionData = DataManager.Instance.GetTable<User.MissionData>("MissionData");
		sbStr.AppendFormat(TextManager.Get("Popup/SurpriseBox/Reward/List/Desc/Max_Count"), missionData.GetSurpriseBoxCount(surpriseInfo.SurpriseBoxTable_Id), surpriseInfo.Daily_Limit_Count);
		countText.text = sbStr.ToString();

		var rewardInfo = surpriseInfo.GetRewardData();
		goldRewardAmount.text = string.Format(SurpriseBoxRewardText.Get("Popup/SurpriseBox/Reward/List/Amount/CurrentGold"), rewardInfo.amount.ToCurrencyString());

		var amountText = SurpriseBoxRewardText.Get("Popup/SurpriseBox/Reward/List/Amount/Total");
		goldAmount.text = string.Format(amountText, MissionManager.Instance.surpriseGoldAmount.ToCurrencyString());
		gemAmount.text = string.Format(amountText, MissionManager.Instance.surpriseGemAmount.ToCurrencyString());

		timeText.text = String.Format(SurpriseBoxRewardText.Get("Popup/SurpriseBox/Reward/List/Desc/Elapsed"), Util.GetTimeHourString(MissionManager.Instance.playTime));

        // The history text is optional and set only when the field is assigned.
        if (historyDescription != null)
        {
            historyDescription.text = SurpriseBoxRewardText.Get("Popup/SurpriseBox/Reward/List/Desc/History");
        }

		// Must stay after every read above, or the popup would show the reset values.
		MissionManager.Instance.ResetSurprise();
	}
}
