/*
 * A list item for cost data whose icon and amount label are assigned in the editor.
 */
using UnityEngine.UI;

public class ShopRewardListItem : ListItem<CostItem.Data>
{
	[UnityEngine.SerializeField]
	private Image iconImage;

	[UnityEngine.SerializeField]
	private Text amountText;
}
