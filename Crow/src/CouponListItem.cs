/*
 * Shows one coupon chart row: its translated title, end date text and first reward. When the
 * coupon is not yet unlocked, a lock overlay with the unlock condition is shown as well.
 */
using UnityEngine;
using UnityEngine.UI;

public class CouponListItem : ListItem<Chart.CouponInfo>
{
	[SerializeField]
	private Text				titleText;
	[SerializeField]
	private Text				endDateText;
	[SerializeField]
	private CostItem			rewardItem;
	[SerializeField]
	private GameObject			lockObj;
	[SerializeField]
	private Text				unlockText;

	public override void SetData( Chart.CouponInfo data )
	{
		base.SetData( data );
		
		titleText.text = TextManager.Get( data.Coupon_Text );
		endDateText.text = data.Coupon_End_Date;

		var rewards = data.GetRewardData();
		// Only the first reward is displayed.
		rewardItem.SetData( rewards[0] );

		if( Singleton<DataManager>.Instance.IsUnlock( data.Open_Type, data.Open_Value ) )
		{
			lockObj.SetActive( false );
		}
		else
		{
			lockObj.SetActive( true );
			unlockText.text = Singleton<DataManager>.Instance.GetUnlockString( data.Open_Type, data.Open_Value );
		}
	}
}
