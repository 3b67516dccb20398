/*
 * Shows the details of one skill and routes the player's actions on it. SetData stores the given
 * SkillList.Data and derives everything from it: the name, the item view, the enabled state and
 * label of each button, the effect text, the limit-stat list and two alert badges. Each click
 * handler reads that stored data, so SetData must run first. Every handler does nothing at level
 * 0. Otherwise it either forwards to the current MainPopupSkill or opens a follow-up popup that
 * gets the same data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MainPopupSkillDetail : MonoBehaviour
{
	[SerializeField] SkillListItem skillItem;
	[SerializeField] Text skillNameText;
	[SerializeField] ButtonUtil equipButton;
	[SerializeField] ButtonUtil levelupButton;
	[SerializeField] ButtonUtil breakButton;
	[SerializeField] ButtonUtil potentialButton;
	[SerializeField] Text equipEffectTextValue;
	[SerializeField] Text[] limitEffectText;
	[SerializeField] StatAbilityList limitEffectList;
	[SerializeField] Sprite buttonEnableSprite;
	[SerializeField] Sprite buttonDisableSprite;
	[SerializeField] GameObject levelupAlert;
	[SerializeField] GameObject potentialAlert;
	SkillList.Data data;

	public void SetData(SkillList.Data data)
	{
		this.data = data;
		skillNameText.text = TextManager.Get(data.limitInfo.Skill_Name);
		skillItem.SetData(data);
		// The equip button is only shown here for active skills, and both branches enable it; only
		// its label reflects the equipped state. For other skill types the button's visibility is
		// left as it was.
		if (data.limitInfo.Skill_Type == Chart.SkillType.Active)
		{
			bool isEquip = Singleton<DataManager>.Instance.IsEquipSkill(data.id);
			equipButton.gameObject.SetActive(true);
			if (isEquip)
			{
				equipButton.Enable();
				equipButton.SetText(TextManager.Get("Skill/Active/Btn/UnEquip"));
			}
			else
			{
				equipButton.Enable();
				equipButton.SetText(TextManager.Get("Skill/Active/Btn/Equip"));
			}
		}
		// This runs after the active-skill branch on purpose, so that at level 0 it hides the
		// equip button even if that branch just showed it.
		if (data.level == 0)
		{
			if (equipButton != null)
			{
				equipButton.gameObject.SetActive(false);
			}
			levelupButton.Disable();
			breakButton.Disable();
			potentialButton.Disable();
		}
		else
		{
			// Level-up is disabled only when both the limit and the level are at their caps. With
			// level == Max_Level but Limit < maxLimit it stays enabled, because ClickLevelup then
			// opens the limit popup instead.
			if (data.limitInfo.Limit >= data.maxLimit && data.level >= data.limitInfo.Max_Level)
			{
				levelupButton.Disable();
			}
			else
			{
				levelupButton.Enable();
			}
			// These are the same two conditions ClickBreak checks: at least one copy in count and
			// a grade below 5.
			if (data.count > 0 && data.limitInfo.Grade < 5)
			{
				breakButton.Enable();
			}
			else
			{
				breakButton.Disable();
			}
			potentialButton.Enable();
		}
		equipEffectTextValue.text = GetSkillEffectDescription(data);
		if (data.limitInfo.Skill_Type == Chart.SkillType.Active)
		{
			equipEffectTextValue.text += "\n\n" + string.Format(TextManager.Get("Skill/Equip_Effect/Desc/CoolDown"), data.limitInfo.Cool_Time.ToCoolTimeText());
			equipEffectTextValue.text += "\n" + string.Format(TextManager.Get("Skill/Equip_Effect/Desc/ConsumeMp"), data.GetUseMP().ToCurrencyString());
		}
		// Every non-null entry gets the same text, built from the current Limit step. Null slots
		// in the array are tolerated.
		for (int i = 0; i < limitEffectText.Length; i++)
		{
			Text t = limitEffectText[i];
			if (t == null)
			{
				continue;
			}
			t.text = string.Format(TextManager.Get("Skill/Name/Limit_Effect_Step"), data.limitInfo.Limit);
		}
		limitEffectList.UpdateList(new List<StatAbilityList.Data>() { new StatAbilityList.Data(data.limitStat) });
		// At max level the same button is relabelled to the limit action, matching the branch
		// ClickLevelup takes.
		if (data.level >= data.limitInfo.Max_Level)
		{
			levelupButton.SetText(TextManager.Get("Skill/Btn/Limit"));
		}
		else
		{
			levelupButton.SetText(TextManager.Get("Skill/Btn/Upgrade"));
		}
		if (levelupAlert != null)
		{
			// The badge lights only when the skill is owned and exactly at max level, holds at
			// least needLimitCount copies, and still has a limit step left.
			levelupAlert.SetActive(data.level > 0 && data.level == data.limitInfo.Max_Level && data.needLimitCount <= data.count && data.limitInfo.Limit < data.maxLimit);
		}
		potentialAlert.SetActive(data.isAvailableUnlockPotential());
	}

	/// <summary>
	/// When the property text is non-empty, it is put before the description in brackets on its own
	/// line, for example "[X]\ndesc". Otherwise the description is returned alone.
	/// </summary>
	private static string GetSkillEffectDescription(SkillList.Data skillData)
	{
		var skillDescription = skillData.GetSkillDesc();
		var propertyText = skillData.limitInfo.Skill_Property.ToText();
		return string.IsNullOrEmpty(propertyText)
			? skillDescription
			: $"[{propertyText}]\n{skillDescription}";
	}

	public void ClickEquip()
	{
		if (data.level == 0)
		{
			return;
		}
		// Acts as a toggle based on the saved equip table. Only the unequip path also refreshes
		// the battle character's skills from here.
		if (Singleton<DataManager>.Instance.GetTable<User.SkillData>("SkillData").IsEquip(data.id))
		{
			Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupSkill>().ClickUnEquip();
			Singleton<BattleManager>.Instance.UpdatePlayerCharacterSkill();
		}
		else
		{
			Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupSkill>().ClickEquip();
		}
	}

	public void ClickUnEquip()
	{
		if (data.level == 0)
		{
			return;
		}
		Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupSkill>().ClickUnEquip();
		Singleton<BattleManager>.Instance.UpdatePlayerCharacterSkill();
	}

	public void ClickLevelup()
	{
		if (data.level == 0)
		{
			return;
		}
		// The checks run in this order: both caps reached shows a notice, level cap alone opens
		// the limit popup, and anything else opens level-up.
		if (data.level >= data.limitInfo.Max_Level && data.limitInfo.Limit >= data.maxLimit)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Growth/Treasure/Max_Level_Achieve"));
			return;
		}
		if (data.level >= data.limitInfo.Max_Level)
		{
			Singleton<PopupManager>.Instance.Open<PopupSkillLimit>((x) =>
			{
				x.SetData(data);
			});
			return;
		}
		Singleton<PopupManager>.Instance.Open<PopupSkillLevelup>((x) =>
		{
			x.SetData(data);
		});
	}

	public void ClickLimit()
	{
		if (data.level == 0)
		{
			return;
		}
	}

	public void ClickBreak()
	{
		if (data.level == 0)
		{
			return;
		}
		// The checks run in this order: no copies, then a grade of 5 or more, each showing its own
		// notice before the break popup can open.
		if (data.count == 0)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Disassemble/Not_Enough"));
			return;
		}
		if (data.limitInfo.Grade >= 5)
		{
			Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Disassemble/Grade_Impossibility"));
			return;
		}
		Singleton<PopupManager>.Instance.Open<PopupSkillBreak>((x) =>
		{
			x.SetData(data);
		});
	}

	public void ClickPotential()
	{
		if (data.level == 0)
		{
			return;
		}
		Singleton<PopupManager>.Instance.Open<PopupSkillPotential>((x) =>
		{
			x.SetData(data);
		});
	}
}
