/*
 * Surprise box popup. SetData shows the box's name, description, image and reward, and logs the
 * tap. ClickReawrd requests a rewarded ad. Only if the ad callback reports success does it count
 * an ad-watch mission, open the reward popup, record the box in the mission data and log the
 * opening. In both logs, skip_flag is "1" when ads are removed and "2" otherwise.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class PopupFly : Popup
{
	[SerializeField]
	private Text nameText;

	[SerializeField]
	private Text descText;

	[SerializeField]
	private Image boxImage;

	[SerializeField]
	private CostItem rewardItem;

	private Chart.SurpriseBoxInfo info;

	// Select click to adjust popup content
	public void SetData(Chart.SurpriseBoxInfo info)
	{
		this.info = info;
		nameText.text = TextManager.Get(info.SurpriseBox_Name);
		descText.text = TextManager.Get(info.SurpriseBox_Desc);
		// The box image is loaded from the bundle by the row's resource name.
		boxImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + info.Res_Name);
		CostItem.Data reward = info.GetRewardData();
		rewardItem.SetData(reward);
		// Surprise-box popup tap
		Singleton<FirebaseManager>.Instance.Log("log_popbox_tap",
			new FirebaseManager.LogParam("reward_type", Singleton<DataManager>.Instance.GetCostIdx(reward.costType).ToString()),
			new FirebaseManager.LogParam("reward_quan", reward.amount.ToString()),
			new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"));
	}

	public void ClickReawrd()
	{
		// AD 보기 확인
		Singleton<ADManager>.Instance.ShowReward((x) =>
		{
			// If the ad reports failure, nothing is counted, shown or recorded.
			if (x)
			{
				Singleton<DataManager>.Instance.UpdateMissionCount(MissionType.Ads_Watch_Count, 1.0, 11);
				var reward = info.GetRewardData();
				Singleton<PopupManager>.Instance.Open<PopupReward>((a) =>
				{
					a.SetData(reward);
				});
				// Records this box id in the player's mission data.
				Singleton<DataManager>.Instance.GetTable<User.MissionData>("MissionData").AddSurpriseBox(info.SurpriseBoxTable_Id);
				// Surprise-box open (AD view + earned reward)
				FirebaseManager.RewardLog rl = Util.GetFBRewardLog(new System.Collections.Generic.List<CostItem.Data> { reward });
				Singleton<FirebaseManager>.Instance.Log("log_popbox",
					new FirebaseManager.LogParam("reward_type", rl.types),
					new FirebaseManager.LogParam("before_quan", rl.before),
					new FirebaseManager.LogParam("reward_quan", rl.amount),
					new FirebaseManager.LogParam("after_quan", rl.after),
					new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"));
			}
		});
		// Runs right after the ad is requested, before its callback; the callback still uses the
		// info field set by SetData.
		Close();
	}
}
