/*
 * Binds one potential slot of a skill to a row, showing its step label, grade color and text, cost
 * button, rolled stat, and lock or alert state. A click routes to SkillPotentialList.Data.Set
 * according to the stored grade. A first roll refreshes the surrounding popups, a mid-grade reroll
 * rebinds the row, and grade 5 or higher waits for a confirmation popup. Set stores only first
 * rolls, so a reroll is kept through Complete, which ClickComplte calls before
 * DataManager.CompleteLevelup.
 */
using static Chart;
using UnityEngine;
using UnityEngine.UI;

public class SkillPotentialListItem : ListItem<SkillPotentialList.Data>
{
	[SerializeField]
	private Text idxText;

	[SerializeField]
	private GameObject lockObj;

	[SerializeField]
	private Text unlockText;

	[SerializeField]
	private Text typeText;

	[SerializeField]
	private Text valueText;

	[SerializeField]
	private Image gradeFrameImage;

	[SerializeField]
	private Text gradeText;

	[SerializeField]
	private ButtonUtil button;

	[SerializeField]
	private GameObject alertObj;

	public override void SetData(SkillPotentialList.Data data)
	{
		base.SetData(data);
		// idx is zero-based, so slot 0 shows as step 1.
		idxText.text = string.Format(TextManager.Get("Skill/Potential/Name/Step_Number"), data.idx + 1);
		// GetCost reads the stored potential's grade: 0 or below picks the unlock price, and
		// anything else picks the reset price.
		CostItem.Data cost = data.GetCost();
		// Set reassigns data.data from the table before Apply writes the new grade, so a rebind
		// after a roll shows the new grade.
		if (data.data.grade > 0)
		{
			GradeInfo gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.data.grade);
			gradeText.gameObject.SetActive(true);
			gradeText.text = gradeInfo.text;
			button.SetText(TextManager.Get("Skill/Potential/Btn/Repect_Change"));
			gradeFrameImage.color = gradeInfo.color;
			valueText.color = gradeInfo.color;
		}
		else
		{
			gradeText.gameObject.SetActive(false);
			gradeFrameImage.color = Color.white;
			valueText.color = Color.white;
			button.SetText(TextManager.Get("Skill/Potential/Btn/First_Change"));
		}
		button.SetCost(cost);
		// The button reflects affordability only. ClickItem still checks the lock and change
		// rules.
		if (Singleton<DataManager>.Instance.HasCost(cost.costType, cost.amount))
		{
			button.Enable();
		}
		else
		{
			button.Disable();
		}
		typeText.text = TextManager.Get(data.info.Potential_Passive_Skill_Type.ToString());
		valueText.text = data.data.value.ToStatString(data.info.Potential_Passive_Skill_Type);
		if (!data.IsUnlocked)
		{
			lockObj.SetActive(true);
			// Steps needing a limit above 5 show coming-soon text instead of the requirement.
			if (data.info.Potential_Skill_Limit_Value > 5)
			{
				unlockText.text = TextManager.Get("Skill/Potential/Desc/Unlock/Coming_Soon");
			}
			else
			{
				unlockText.text = string.Format(TextManager.Get("Skill/Potential/Desc/Slot/Step_Unlock/Limit_Level"), data.info.Potential_Skill_Limit_Value);
			}
			alertObj.SetActive(false);
		}
		else
		{
			alertObj.SetActive(data.showAlert);
			lockObj.SetActive(false);
		}
	}

	public override void ClickItem()
	{
		base.ClickItem();
		// A locked slot ignores the click silently, while an unlocked slot that cannot change
		// explains why in a message.
		if (!data.IsUnlocked)
		{
			return;
		}
		if (!data.CanChange)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill/Potential/First_Change/Before/Step_Unlock"));
			return;
		}
		// The branch depends on the grade stored in the table, not on the row's copy.
		User.SkillPotentialData potential = Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").GetPotential(data.skillId, data.idx);
		// Grade 5 and above asks for confirmation before a reroll can replace it.
		if (potential.grade >= 5)
		{
			// Captured because the row may be rebound to another slot before the popup answers. In
			// that case the roll is saved directly instead of redrawn.
			SkillPotentialList.Data target = data;
			Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/Job_Possesion/OptionChange/Desc/Grade_Check"), showButton: true, delegate(bool isConfirm)
			{
				if (isConfirm && target.Set())
				{
					if (data == target)
					{
						SetData(target);
					}
					else
					{
						target.Complete();
					}
				}
			});
		}
		else if (potential.grade == 0)
		{
			// A first roll is already stored by Set, so this path refreshes the potential popup,
			// the skill popup and the skill alerts instead of calling SetData.
			if (data.Set())
			{
				Singleton<PopupManager>.Instance.UpdatePopup<PopupSkillPotential>();
				Singleton<UIManager>.Instance.RefreshPopup<MainPopupSkill>();
				Singleton<UIManager>.Instance.UpdateAlertSkill();
			}
		}
		else if (data.Set())
		{
			// A reroll below grade 5 is applied without confirmation and stays unstored until
			// Complete runs.
			SetData(data);
		}
	}

	public void ClickComplte()
	{
		data.Complete();
		Singleton<DataManager>.Instance.CompleteLevelup();
	}

	public void ClickRate()
	{
		Singleton<PopupManager>.Instance.Open(delegate(PopupSkillPotentialRate x)
		{
			x.SetData(data);
		});
	}
}
