/*
 * Fills one lobby search result and keeps its weekly score from outliving the week. SetData stores
 * the summary with the real-time clock reading at receipt. Update then advances the server's clock
 * by the elapsed real time, and once that reaches the summary's week end it marks the score
 * expired and redraws it as a dash. The join button is disabled for full guilds or when the viewer
 * has already applied, and its label shows full, applied, approval-required or open join.
 */
using System;
using System.Globalization;
using Crow.Guild;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lobby row: name, emblem, member count, weekly summary and its join button.
/// </summary>
public class GuildLobbyItem : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text infoText;
    [SerializeField] private Text summaryText;
    [SerializeField] private Button joinButton;
    [SerializeField] private Text joinText;
    [SerializeField] private Image emblemImage;
    private GuildSearchSummary summary;
    private double summaryReceivedAt;
    private bool scoreExpired;

    public void SetData(GuildSearchItem guild, bool applied, Action onJoin)
    {
        nameText.text = guild.Name;
        GuildEmblem.Apply(emblemImage, guild.Emblem);
        infoText.text = GuildText.Get("Home/Members", guild.MemberCount, guild.MaxMembers);
        summary = guild.Summary;
        // Realtime since startup ignores time scale and device clock changes, so it is a steady
        // base for elapsed time.
        summaryReceivedAt = Time.realtimeSinceStartupAsDouble;
        scoreExpired = false;
        RenderSummary();
        joinButton.interactable = !guild.IsFull && !applied;
        joinText.text = guild.IsFull ? GuildText.Get("Lobby/Full")
            : applied ? GuildText.Get("Lobby/Applied")
            : guild.RequiresApproval ? GuildText.Get("Lobby/Apply")
            : GuildText.Get("Lobby/Join");
        joinButton.onClick.RemoveAllListeners();
        joinButton.onClick.AddListener(() => onJoin?.Invoke());
    }

    private void Update()
    {
        if (summary == null || scoreExpired) return;
        // Elapsed real time since receipt is added to the server time, not the device clock.
        double elapsedSeconds = Time.realtimeSinceStartupAsDouble - summaryReceivedAt;
        // Example: ServerNow 1,000,000 ms and WeekEnd 1,060,000 ms expire after 60 s of real time;
        // a negative elapsed value counts as expired.
        if (
            elapsedSeconds >= 0d
            && summary.ServerNow + elapsedSeconds * 1000d < summary.WeekEnd
        )
            return;
        // The flag stops further checks and redraws until the next SetData.
        scoreExpired = true;
        RenderSummary();
    }

    private void RenderSummary()
    {
        if (summaryText == null) return;
        // The level stays visible after expiry and only the weekly score becomes a dash; with no
        // summary both show a dash.
        summaryText.text = GuildText.Get("Lobby/Summary",
            summary == null ? "—" : summary.Level.ToString(CultureInfo.InvariantCulture),
            summary == null || scoreExpired ? "—"
                : GuildLocalization.DisplayUnits(summary.WeeklyScore));
    }
}
