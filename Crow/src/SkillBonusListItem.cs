/*
 * Shows one skill-attribute bonus row: its name, icons, level, summed attack bonus and an
 * experience gauge. SetData fills the row and subscribes to the data's observable experience, so
 * later changes redraw only the gauge and the level-up button. The subscription is replaced on
 * each SetData and released when the object is disabled. Clicking level-up plays an effect, asks
 * DataManager for the levelled data, rebinds to it, refreshes the skill popup and the alerts, and
 * logs the new level.
 */
using System;
using static Chart;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public class SkillBonusListItem : ListItem<SkillBonusList.Data>
{
	[SerializeField]
	private Text nameText;

	[SerializeField]
	private Image iconGaugeImage;

	[SerializeField]
	private Image iconImage;

	[SerializeField]
	private Text levelText;

	[SerializeField]
	private Text statTypeText;

	[SerializeField]
	private Text statValueText;

	[SerializeField]
	private Text statText;

	[SerializeField]
	private ButtonUtil levelupButton;

	[SerializeField]
	private string levelupEffectPath;

	[SerializeField]
	private Vector2 levelupEffectScale;

	private const string statFormat = "Skill/SkillBonus/{0}_Level_Sum_Attack_Up_Per";

	private IDisposable disposable;

	public override void SetData(SkillBonusList.Data data)
	{
		base.SetData(data);
		nameText.text = data.info.Skill_Property.ToText();
		SkillAttributeInfo skillAttributeInfo = Singleton<GameManager>.Instance.GetSkillAttributeInfo(data.info.Skill_Property);
		iconGaugeImage.sprite = skillAttributeInfo.sprite;
		iconImage.sprite = skillAttributeInfo.spriteGray;
		iconImage.SetNativeSize();
		levelText.text = data.level.ToLevelString();
		statTypeText.text = TextManager.Get($"Skill/SkillBonus/{data.info.Skill_Property}_Level_Sum_Attack_Up_Per");
		// The bonus is linear in level. For example, 0.5 per level at level 4 shows "2%",
		// formatted by ToCurrencyString.
		statValueText.text = (data.info.Increase_Per_BonusLevel * (double)data.level).ToCurrencyString() + "%";
		// Gauge fill is exp / need, clamped at 1. For example, 150 of 100 shows a full gauge, and
		// the button below then enables.
		float value = (float)(double)data.exp.Value / (float)data.GetNeedExp();
		if (value > 1f)
		{
			value = 1f;
		}
		iconGaugeImage.fillAmount = value;
		if ((long)data.exp.Value < (long)data.GetNeedExp())
		{
			levelupButton.Disable();
		}
		else
		{
			levelupButton.Enable();
		}
		// The previous subscription is dropped first, so only the data bound now drives the gauge
		// and a rebind does not stack handlers.
		disposable?.Dispose();
		// DistinctUntilChanged skips repeats of the same experience value. Subscribing also pushes
		// the current value straight away, so UpdateExp redraws at once.
		disposable = data.exp.DistinctUntilChanged().Subscribe(UpdateExp);
	}

	private void OnDisable()
	{
		// Ends the subscription while hidden. SetData must run again to resume live updates.
		disposable?.Dispose();
	}

	private void UpdateExp(int exp)
	{
		// Reads the stored data, not the argument, for the requirement. It uses the same clamp and
		// button rule as SetData.
		float value = (float)exp / (float)data.GetNeedExp();
		if (value > 1f)
		{
			value = 1f;
		}
		iconGaugeImage.fillAmount = value;
		if (exp < data.GetNeedExp())
		{
			levelupButton.Disable();
		}
		else
		{
			levelupButton.Enable();
		}
	}

	public void ClickLevelup()
	{
		LevelupEffect();
		// The level-up goes through DataManager using the current requirement. The returned data
		// replaces this row's binding before the popup and alert refresh, so the log below reads
		// the new level.
		SkillBonusList.Data data = Singleton<DataManager>.Instance.LevelupSkillBonus(this.data.info.Skill_Property, this.data.GetNeedExp());
		SetData(data);
		Singleton<UIManager>.Instance.RefreshPopup<MainPopupSkill>();
		Singleton<UIManager>.Instance.UpdateAlertSkill();
		Singleton<FirebaseManager>.Instance.Log("log_skill_master", new FirebaseManager.LogParam("type", ((int)this.data.info.Skill_Property).ToString()), new FirebaseManager.LogParam("after_lv", data.level.ToString()));
	}

	public void LevelupEffect()
	{
		// No effect plays when the path is empty.
		if (!string.IsNullOrEmpty(levelupEffectPath))
		{
			Singleton<EffectManager>.Instance.GetEffect(levelupEffectPath).Play(base.transform, iconImage.transform.position, 1f);
		}
	}

	public void ClickLevelupDisable()
	{
		Singleton<PopupManager>.Instance.SimpleMessage("need more exp");
	}
}
