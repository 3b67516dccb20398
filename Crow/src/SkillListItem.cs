/*
 * Draws one skill slot: either an empty, locked placeholder or the skill's grade art, level with
 * status bonus, limit count, icon, equip and new markers, and alert. During battle it binds the
 * live CharacterSkill to a button and turns on Update, which polls the skill's state and shows
 * matching text. SetData resets the cached state so the text is rewritten for new data. CheckLock
 * lets the owning list re-run the slot's content lock.
 */
using System.Text;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class SkillListItem : ListItem<SkillList.Data>
{
	[SerializeField]
	private Image frameImage;

	[SerializeField]
	private Image bgImage;

	[SerializeField]
	private Image gradeImage;

	[SerializeField]
	private Text gradeText;

	[SerializeField]
	private Image attributeImage;

	[SerializeField]
	private Text limitText;

	[SerializeField]
	private Text levelText;

	[SerializeField]
	private Image countImage;

	[SerializeField]
	private Text countText;

	[SerializeField]
	private Image icon;

	[SerializeField]
	private GameObject noneObj;

	[SerializeField]
	private Text unlockConditionText;

	[SerializeField]
	private GameObject equipEnableArrow;

	[SerializeField]
	private GameObject noHasObj;

	[SerializeField]
	private SkillButton skillButton;

	[SerializeField]
	private GameObject skillObj;

	[SerializeField]
	private Text stateText;

	[SerializeField]
	private GameObject alert;

	[SerializeField]
	private GameObject newObj;

	[SerializeField]
	private ChartContentsLock contentsLock;

	private const string subCategoryFormat = "Slot_{0}";

	[SerializeField]
	private ChartContentsLock mainLock;

	[SerializeField]
	private GameObject equipObj;

	private CharacterSkill currentSkill;

	/// <summary>
	/// The last state written to stateText. Together with hasDisplayedState it lets Update skip
	/// frames where nothing changed.
	/// </summary>
	private CharacterSkill.State displayedState;

	private bool hasDisplayedState;

	public override void SetData(SkillList.Data data)
	{
		base.SetData(data);
		currentSkill = null;
		hasDisplayedState = false;
		if (contentsLock != null)
		{
			StringBuilder subCategoryBuilder = new StringBuilder();
			// Slot indices are zero-based but lock categories start at 1, so idx 0 becomes
			// "Slot_1" before parsing into ContentsSubCategory.
			subCategoryBuilder.AppendFormat(subCategoryFormat, data.idx + 1);
			ContentsSubCategory sub_category = Util.EnumParse<ContentsSubCategory>(subCategoryBuilder.ToString());
			contentsLock.SetSubCategory(sub_category);
		}
		if (equipEnableArrow != null)
		{
			equipEnableArrow.SetActive(!contentsLock.isLock);
		}
		// A slot counts as empty when unlevelled and it has no chart row, or a row with table id
		// 0.
		if (data.level == 0 && (data.limitInfo == null || data.limitInfo.SkillTable_Id == 0))
		{
			if (noneObj != null)
			{
				noneObj.SetActive(true);
			}
			if (frameImage != null)
			{
				frameImage.gameObject.SetActive(false);
			}
			if (icon != null)
			{
				icon.gameObject.SetActive(false);
			}
			if (attributeImage != null)
			{
				attributeImage.gameObject.SetActive(false);
			}
			if (skillButton != null)
			{
				skillButton.gameObject.SetActive(false);
			}
			if (skillObj != null)
			{
				skillObj.SetActive(false);
			}
			currentSkill = null;
			// Disabling the component stops Update, so an empty slot never polls a skill.
			base.enabled = false;
			if (stateText != null)
			{
				stateText.text = "";
			}
			if (alert != null)
			{
				alert.SetActive(false);
			}
			if (mainLock != null)
			{
				mainLock.gameObject.SetActive(true);
				mainLock.CheckLock();
			}
		}
		else
		{
			if (mainLock != null)
			{
				mainLock.gameObject.SetActive(false);
			}
			if (noneObj != null)
			{
				noneObj.SetActive(false);
			}
			SkillGradeInfo skillGradeInfo = Singleton<GameManager>.Instance.GetSkillGradeInfo(data.limitInfo.Grade);
			if (frameImage != null)
			{
				frameImage.gameObject.SetActive(true);
				frameImage.sprite = skillGradeInfo.frameSprite;
			}
			if (bgImage != null)
			{
				bgImage.sprite = skillGradeInfo.bgSprite;
			}
			if (gradeImage != null)
			{
				gradeImage.sprite = skillGradeInfo.nameSprite;
				gradeImage.SetNativeSize();
			}
			if (gradeText != null)
			{
				gradeText.text = skillGradeInfo.text;
			}
			if (attributeImage != null)
			{
				SkillAttributeInfo skillAttributeInfo = Singleton<GameManager>.Instance.GetSkillAttributeInfo(data.limitInfo.Skill_Property);
				if (skillAttributeInfo == null)
				{
					attributeImage.gameObject.SetActive(value: false);
				}
				else
				{
					attributeImage.gameObject.SetActive(value: true);
					attributeImage.sprite = skillAttributeInfo.sprite;
				}
			}
			if (limitText != null)
			{
				limitText.text = "+" + data.limitInfo.Limit;
			}
			if (levelText != null)
			{
				StringBuilder levelBuilder = new StringBuilder();
				levelBuilder.Append(data.level.ToLevelString());
				// A status-granted bonus is shown in green after the level, such as "Lv.3(+2)"
				// style, only when it is above 0.
				int skillLevelUp = Singleton<StatusManager>.Instance.GetSkillLevelUp(data.limitInfo.Skill_Property, data.limitInfo.Grade);
				if (skillLevelUp > 0)
				{
					levelBuilder.AppendFormat("<color=#00ff00>(+{0})</color>", skillLevelUp);
				}
				levelText.text = levelBuilder.ToString();
			}
			if (countImage != null)
			{
				// Progress toward the next limit is clamped at 1, so 7 of 5 shows a full bar.
				float num = (float)data.count / (float)data.needLimitCount;
				if (num > 1f)
				{
					num = 1f;
				}
				countImage.fillAmount = num;
			}
			if (countText != null)
			{
				countText.text = data.count + "/" + data.needLimitCount;
			}
			icon.gameObject.SetActive(true);
			icon.sprite = BundleManager.Load<Sprite>("Graphic/Skill/" + data.limitInfo.Skill_Icon);
			// Level 0 means not owned: the icon goes grey and the not-owned marker shows.
			if (data.level == 0)
			{
				icon.material = Resources.Load<Material>("Material/grayscale");
				if (noHasObj != null)
				{
					noHasObj.SetActive(true);
				}
			}
			else
			{
				icon.material = null;
				if (noHasObj != null)
				{
					noHasObj.SetActive(false);
				}
			}
			if (skillButton != null)
			{
				// A live skill exists only while a BattleManager instance is present. Otherwise
				// the button and skill object are hidden.
				currentSkill = (Singleton<BattleManager>.HasInstance ? Singleton<BattleManager>.Instance.GetPlayerSkill(data.id) : null);
				if (currentSkill != null)
				{
					skillButton.gameObject.SetActive(true);
					skillButton.SetData(currentSkill);
					skillObj.SetActive(true);
				}
				else
				{
					skillButton.gameObject.SetActive(false);
					skillObj.SetActive(false);
				}
			}
			// Update runs only when a live skill is bound.
			base.enabled = currentSkill != null;
			if (alert != null)
			{
				// The alert needs the skill to be owned. It also needs either max level, enough
				// count and a limit below maxLimit, or an unseen unlockable potential step.
				alert.SetActive(data.level > 0 && ((data.level == data.limitInfo.Max_Level && (double)data.count >= data.needLimitCount && data.limitInfo.Limit < data.maxLimit) || data.isAvailableUnlockPotential()));
			}
			if (equipObj != null)
			{
				equipObj.SetActive(Singleton<DataManager>.Instance.IsEquipSkill(data.id));
			}
			if (newObj != null)
			{
				// The new marker is suppressed when the equip marker is active.
				newObj.SetActive(!equipObj.activeSelf && data.level > 0 && Singleton<DataManager>.Instance.IsNewSkill(data.id));
			}
		}
	}

	private void Update()
	{
		// Text is rewritten only on the first frame after SetData or when the state differs,
		// avoiding a text lookup every frame.
		if (currentSkill != null && (!hasDisplayedState || displayedState != currentSkill.state))
		{
			hasDisplayedState = true;
			displayedState = currentSkill.state;
			switch (currentSkill.state)
			{
			case CharacterSkill.State.Active:
				stateText.text = TextManager.Get("Main/Skill_Slot/Desc/Skill_Using");
				break;
			case CharacterSkill.State.NoneTarget:
				stateText.text = TextManager.Get("Main/Skill_Slot/Desc/Enemy_Far_Away");
				break;
			case CharacterSkill.State.OverMP:
				stateText.text = TextManager.Get("Main/Skill_Slot/Desc/Mp_Empty");
				break;
			default:
				stateText.text = "";
				break;
			}
		}
	}

	public void CheckLock()
	{
		if (contentsLock != null)
		{
			contentsLock.CheckLock();
		}
	}
}
