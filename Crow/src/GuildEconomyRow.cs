/*
 * Renders a single economy entry into fixed text fields and one action button. BindMission formats
 * the guild EXP and coin rewards and picks the claimed, claiming or claimable label. It then fills
 * the optional progress bar, progress text, reward text and completed marker. Bind replaces the
 * button listener on each call, so a reused row never fires an earlier click.
 */
using Crow.Guild;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// One economy row: title, detail and action button, with optional mission progress.
/// </summary>
public sealed class GuildEconomyRow : MonoBehaviour
{
    [SerializeField] private Text titleText;
    [SerializeField] private Text detailText;
    [SerializeField] private Text actionText;
    [SerializeField] private Button actionButton;
    [SerializeField] private Image progressFill;
    [SerializeField] private Text progressText;
    [SerializeField] private Text rewardText;
    [SerializeField] private GameObject completedObject;
    [SerializeField] private Color actionEnabledColor = Color.white;
    [SerializeField] private Color actionDisabledColor = Color.gray;

    public void BindMission(string title, long progress, long target,
        long exp, long coins, bool claimed, bool enabled, UnityAction click, bool claiming = false)
    {
        // Claimed wins over claiming for the label, and the button is disabled while claiming even
        // if enabled is true.
        Bind(title,
            GuildLocalization.T("길드 EXP +{0} · 길드 코인 +{1}", exp.ToString("N0"), coins.ToString("N0")),
            claimed ? GuildLocalization.T("수령 완료") : (claiming ? GuildLocalization.T("수령 중") : GuildLocalization.T("보상 받기")),
            enabled && !claiming, click);
        if (progressFill != null)
            progressFill.fillAmount = target > 0 ? Mathf.Clamp01((float)((double)progress / target)) : 0f;
        if (progressText != null)
            progressText.text = progress.ToString("N0") + " / " + target.ToString("N0");
        if (rewardText != null)
            rewardText.text = "+" + coins.ToString("N0");
        if (completedObject != null) completedObject.SetActive(claimed);
    }

    public void Bind(string title, string detail, string action, bool enabled, UnityAction click)
    {
        // These four serialized fields are used without null checks, so they must be assigned,
        // unlike the optional mission fields.
        titleText.text = title;
        detailText.text = detail;
        actionText.text = action;
        titleText.supportRichText = detailText.supportRichText
            = actionText.supportRichText = false;
        actionButton.onClick.RemoveAllListeners();
        actionButton.interactable = enabled;
        // The label colour mirrors interactable so a disabled action also looks disabled.
        actionText.color = enabled ? actionEnabledColor : actionDisabledColor;
        if (click != null) actionButton.onClick.AddListener(click);
    }

    public void Clear()
    {
        // Removing listeners and disabling the button keeps an emptied row from triggering a stale
        // action.
        actionButton.onClick.RemoveAllListeners();
        actionButton.interactable = false;
        titleText.text = detailText.text = actionText.text = "";
    }
}
