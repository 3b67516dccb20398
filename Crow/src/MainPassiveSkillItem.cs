/*
 * Shows one active passive skill with a draining cooldown fill and a stack count. While the
 * cooldown is positive, Update counts it down on the data object itself. When it runs out, the
 * skill is removed from PassiveSkillManager and the component stops updating. Pressing the icon
 * opens a skill tooltip at its screen position, and releasing it or disabling the row closes the
 * tooltip.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainPassiveSkillItem : ListItem<SkillList.Data>
{
    [SerializeField] private Image icon;
    [SerializeField] private Image progressImage;
    [SerializeField] private Text stackCountText;
    /// <summary>
    /// Last stack count written to the text. int.MinValue means none has been written, so the next
    /// UpdateStackCount always writes.
    /// </summary>
    private int displayedStackCount = int.MinValue;
    /// <summary>
    /// One tooltip payload reused for every press; its typeId is set from the current data just
    /// before each use.
    /// </summary>
    private readonly CostItem.Data tooltipData = new CostItem.Data { type = CostItem.Type.SKILL };

    public override void SetData(SkillList.Data data)
	{
		base.SetData(data);
		
		icon.sprite = BundleManager.Load<Sprite>("Graphic/Skill/" + data.limitInfo.Skill_Icon);
        progressImage.fillAmount = data.currentPassiveCool / data.limitInfo.Cool_Time;
        // Resetting the shown count makes new data always refresh the stack text, even when the
        // count matches the previous skill's.
        displayedStackCount = int.MinValue;
        UpdateStackCount();

        // Update only runs while enabled, so a skill with no cooldown left is never ticked.
        enabled = data.currentPassiveCool > 0;
    }


    private void Update()
    {
        if (data == null)
            return;

        data.currentPassiveCool -= Time.deltaTime;
        // The fill is floored at zero, and a cool time of zero or below gives 0 rather than
        // dividing by zero.
        float progress = data.limitInfo.Cool_Time > 0f
            ? Mathf.Max(0f, data.currentPassiveCool) / data.limitInfo.Cool_Time
            : 0f;
        // Assigns the fill only when it actually changed, to avoid redundant UI writes every
        // frame.
        if (!Mathf.Approximately(progressImage.fillAmount, progress))
            progressImage.fillAmount = progress;
        UpdateStackCount();

        // The frame that crosses below zero resets the cooldown to 0, removes the skill and stops
        // the updates.
        if (data.currentPassiveCool < 0)
        {
            data.currentPassiveCool = 0;
            Singleton<PassiveSkillManager>.Instance.RemoveSkill(data);            
            enabled = false;
        }
    }

    private void UpdateStackCount()
    {
        if (data == null || displayedStackCount == data.stackCount)
            return;

        displayedStackCount = data.stackCount;
        // A stack count of zero or below shows no number.
        stackCountText.text = displayedStackCount > 0 ? displayedStackCount.ToString() : string.Empty;
    }

    public void Press()
    {
        tooltipData.typeId = data.id;

        // Items under a UIManager hierarchy project through the UI camera; all others use the
        // popup camera.
        if (transform.GetComponentInParent<UIManager>() != null)
        {
            Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<UIManager>.Instance.GetCamera(), transform.position), tooltipData);
        }
        else
        {
            Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<PopupManager>.Instance.GetCamera(), transform.position), tooltipData);
        }
    }

    public void PressExit()
    {
        // Closes the tooltip only when a PopupManager instance exists.
        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.CloseCostTooltip(null);
	}

	private void OnDisable()
	{
        if (data == null)
            return;

        // Closes only the tooltip for this skill, passing its own payload rather than null as
        // PressExit does.
        tooltipData.typeId = data.id;
        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.CloseCostTooltip(tooltipData);
	}
}
