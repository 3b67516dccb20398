/*
 * Shows one shop entry as a tab, labelling it with the entry's category sort index after the base
 * list item stores the data.
 */
using static Chart;

public class ShopPackageTabItem : ListItem<ShopInfo>
{
	[UnityEngine.SerializeField]
	private UnityEngine.UI.Text nameText;

	public override void SetData(ShopInfo data)
	{
		base.SetData(data);
		nameText.text = data.Category_Sort_Index.ToString();
	}
}
