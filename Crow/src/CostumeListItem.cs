/*
 * Renders one costume row and reacts to grade-wide focus and disable commands sent by CostumeList.
 * SetData hides the frame and effect for empty data. Grade sprites and the icon are reloaded only
 * when the bound id or grade changes, while level, count, badges and lock state are refreshed on
 * every call. In focus-skip mode the row ignores list-driven Focus and instead toggles its own
 * focus marker on click, for eligible costumes only.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class CostumeListItem : ListItem<CostumeList.Data>
{
	[SerializeField]
	private Image			frameImage;

	[SerializeField]
	private Image			iconImage;

	[SerializeField]
	private Image			gradeFrame;

	[SerializeField]
	private Text			gradeText;

	[SerializeField]
	private Image			gradeNameImage;

	[SerializeField]
	private Text			limitText;

	[SerializeField]
	private Text			levelText;

	[SerializeField]
	private Image			countBar;

	[SerializeField]
	private Text			countText;

	[SerializeField]
	private GameObject		noneObj;

	[SerializeField]
	private GameObject		equipObj;

	[SerializeField]
	private GameObject		alertObj;

	[SerializeField]
	private GameObject		newObj;

	[SerializeField]
	private GameObject		effectObj;

	[SerializeField]
	private GameObject		disableObj;

	[SerializeField]
	private bool			composeItem = false;

	[SerializeField]
	private GameObject		lockObj;

	[SerializeField]
	private Text			unlockConditionText;

	/// <summary>
	/// Cache of the last bound id and grade; -1 forces the sprite reload on the next bind.
	/// </summary>
	private int				boundCostumeId = -1;
	private int				boundGrade = -1;

	[SerializeField]
	private bool			isFocusSkip;
	[SerializeField]
	private Button			buttonObj;

	public override void SetData(CostumeList.Data data)
	{
		base.SetData(data);
		
		if( data == null || data.info == null )
		{
			boundCostumeId = -1;

			if( frameImage != null )
				frameImage.gameObject.SetActive(false);

			if( effectObj != null )
				effectObj.SetActive( false );
			return;
		}
		
		if( frameImage != null )
			frameImage.gameObject.SetActive(true);
		
		if( boundCostumeId != data.id || boundGrade != data.info.Grade )
		{
			boundCostumeId =  data.id;
			boundGrade = data.info.Grade;

			GradeInfo gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.info.Grade);
			if(frameImage != null)
				frameImage.sprite =	gradeInfo.bgSprite;	

			iconImage.sprite = BundleManager.Load<Sprite>( data.GetIconResourcePath() );

			if(gradeFrame != null)
				gradeFrame.sprite = gradeInfo.frameSprite;

			if(gradeText != null)
				gradeText.text = gradeInfo.text;

			if(gradeNameImage != null)
				gradeNameImage.sprite = gradeInfo.nameSprite;
		}

		if( limitText != null )
			limitText.text = data.limit > 0 ? "+" + data.limit.ToString() : "";

		if( levelText != null )
			 levelText.text = data.level.ToLevelString();

		// Shows progress toward equipmentComposeCount, e.g. 3 copies out of 5 gives 0.6.
		if( countBar != null )
			countBar.fillAmount = (float) data.count / (float)Singleton<DataManager>.Instance.equipmentComposeCount;	

		if( countText != null)
			countText.text = data.count.ToString() + "/" + Singleton<DataManager>.Instance.equipmentComposeCount.ToString();

		if( noneObj != null )
			noneObj.SetActive(data.level == 0);

		if( equipObj != null )
			equipObj.SetActive(data.isEquip);

		// Mirrors isAvaliableLimit, except that level must equal Max_Level rather than reach or
		// pass it.
		if( alertObj != null )
			alertObj.SetActive( data.level > 0 && data.level == data.info.Max_Level && data.limit < data.maxLimit && data.count >= data.needLimitCount );

		if( newObj != null )
			newObj.SetActive( data.level > 0 && Singleton<DataManager>.Instance.IsNewCostume( data.id, data.parts ) );

		if( effectObj != null )
			effectObj.SetActive( true );

		// In compose or focus-skip mode, unowned, empty and grade 6 costumes are greyed out.
		if( disableObj != null )
			disableObj.SetActive( (composeItem || isFocusSkip ) && ( data.level == 0 || data.count == 0 || data.info.Grade == 6)  );

		if( lockObj != null )
		{
			lockObj.SetActive( !Singleton<DataManager>.Instance.IsUnlock( data.info.Open_Type, data.info.Open_Value ) );
			// The condition text is filled only while the lock is shown.
			if( lockObj.activeSelf )
				unlockConditionText.text = Singleton<DataManager>.Instance.GetUnlockString( data.info.Open_Type, data.info.Open_Value );
		}
	}

	public override void Focus(ListItem<CostumeList.Data> focusItem)
	{
		if(isFocusSkip)
			return;

		base.Focus(focusItem);
	}

	/// <summary>
	/// Until the guide mission is complete, the button is clickable only while this row's focus
	/// marker is visible.
	/// </summary>
	public override void Focus( CostumeList.Data data )
	{
		base.Focus( data );

		if(buttonObj == null) // 예외
			return;

		if(Singleton<DataManager>.Instance.IsCompleteGuideMission()) //예외
			return;

		buttonObj.enabled = focusObj != null && focusObj.activeSelf;
	}

	/// <summary>
	/// Unowned or empty rows are always unfocused; other rows change only when their grade matches,
	/// so rows of other grades keep their state.
	/// </summary>
	public void FocusCostume(int grade, bool focus)
	{
		if(data.level == 0 || data.count == 0)
		{
			Focus(false);
			return;
		}

		if(data.info.Grade == grade)
			Focus(focus);
	}

	/// <summary>
	/// Greys out owned rows of other grades and clears the grey on the matching grade; unowned or
	/// empty rows keep their state.
	/// </summary>
	public void ActivateCostume(int grade)
	{
		if(data.level == 0 || data.count == 0)
			return;

		if(disableObj != null)
			disableObj.SetActive(!(data.info.Grade == grade));
	}

	/// <summary>
	/// Unlike ActivateCostume, this applies to every row regardless of ownership.
	/// </summary>
	public void DisableCostume(int grade)
	{
		if(disableObj != null)
			disableObj.SetActive(data.info.Grade == grade);	
	}

	public override void ClickItem()
	{
		base.ClickItem();

		// Focus-skip rows handle selection here because Focus(ListItem) returns early for them.
		if(isFocusSkip)
		{
			if(data.level == 0 || data.count == 0 || data.info.Grade == 6)
				return;

			focusObj.SetActive( !focusObj.activeSelf );
		}
	}
}
