/*
 * Runs the guild creation popup. It checks that the trimmed name is 2 to 12 characters long and
 * that the player has 5000 gems, unless reserved gems already cover the cost. It then asks the
 * player to confirm and sends the name, the trimmed introduction and the chosen emblem to
 * GuildManager.Create. The confirm button stays disabled until the reply arrives. On success the
 * popup closes; on failure the error text is shown in the popup.
 */
using System;
using Crow;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

public class PopupGuildCreate : Popup
{
    [SerializeField] InputField nameInput;
    [SerializeField] InputField introInput;
    [SerializeField] Text nameCountText;
    [SerializeField] Text errorText;
    [SerializeField] Button confirmButton;
    [SerializeField] GuildEmblemPicker emblemPicker;
    [SerializeField] Text costText;

    protected override void Init()
    {
        base.Init();
        // The limit of 12 must stay in step with the counter text in UpdateCount and the upper
        // bound in Submit.
        nameInput.characterLimit = 12;
        introInput.characterLimit = 60;
        // The counter refreshes on every edit and counts the trimmed text, so leading and trailing
        // spaces do not count toward the limit.
        nameInput.onValueChanged.AddListener(_ => UpdateCount());
        confirmButton.onClick.AddListener(Submit);
    }

    public override void Open() { Open(null); }

    public override void Open(UnityEngine.Events.UnityAction closeCallback)
    {
        base.Open(closeCallback);
        GuildLocalization.LocalizeLabels(gameObject);
        string cost = GuildLocalization.T(
            "창설 비용 별보석 {0}", 5000L.ToString("N0"));
        // Without a dedicated cost label, the cost is shown in the error label, and the first
        // validation error replaces it.
        if (costText != null) { costText.text = cost; errorText.text = string.Empty; }
        else errorText.text = cost;
        // The picker is reset on every open, so an emblem chosen before the popup was last closed
        // does not carry over.
        if (emblemPicker != null) emblemPicker.ResetTo(1, 1);
        UpdateCount();
        // The button is re-enabled on each open, so it does not stay locked if a previous request
        // left it disabled.
        confirmButton.interactable = true;
    }

    void UpdateCount()
    {
        // Example: the text "  Crow " gives "4/12".
        nameCountText.text = $"{nameInput.text.Trim().Length}/{12}";
    }

    void Submit()
    {
        string name = nameInput.text.Trim();
        // The length is checked after trimming, so "  A " fails as one character even though the
        // input holds four.
        if (name.Length < 2 || name.Length > 12)
        {
            errorText.text = GuildText.Error("INVALID_NAME");
            return;
        }
        User.CoinData coins = DataManager.Instance.GetTable<User.CoinData>("CoinData");
        // The gem balance is only checked when no reserved gems exist; a missing coin table counts
        // as too few gems.
        if (GuildCreateCharge.ReservedGems <= 0 &&
            (coins == null || !coins.Has(Chart.CostType.Gem, 5000d)))
        {
            errorText.text = GuildText.Error("INSUFFICIENT_GEMS");
            return;
        }
        PopupManager.Instance.Message(GuildLocalization.T(
            "별보석 {0}개를 사용해 길드를 창설하시겠습니까?",
            5000L.ToString("N0")),
            true,
            confirmed =>
            {
                // The dialog can be answered after the popup is closed or destroyed, so Unity's
                // destroyed-object check and isActiveAndEnabled guard the send; name is the value
                // captured when Submit ran.
                if (confirmed && this != null && isActiveAndEnabled) Send(name);
            });
    }

    void Send(string name)
    {
        // The button is disabled so repeated taps cannot send duplicate create requests before the
        // callback runs.
        confirmButton.interactable = false;
        errorText.text = string.Empty;
        int emblem = emblemPicker != null ? emblemPicker.Selected : 1;
        GuildManager.Instance.Create(
            name,
            introInput.text.Trim(),
            emblem,
            (ok, error) =>
            {
                // The reply can arrive after the popup object has been destroyed.
                if (this == null) return;
                confirmButton.interactable = true;
                if (!ok) { errorText.text = error; return; }
                Close();
            });
    }
}
