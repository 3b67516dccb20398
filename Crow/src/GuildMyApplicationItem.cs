/*
 * Shows the viewer's pending application with its guild name, the hours left until expiry rounded
 * up, and a cancel button whose listener is replaced on each SetData.
 */
using Crow.Guild;
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Row for the viewer's own application.</summary>
public class GuildMyApplicationItem : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text infoText;
    [SerializeField] private Button cancelButton;
    private const long HourMs = 3600000L;

    public void SetData(GuildApplication application, long nowMs, Action onCancel)
    {
        nameText.text = application.GuildName;
        // Adding HourMs - 1 rounds up: 1 ms left shows 1 hour, exactly 3600000 ms shows 1, and
        // expired applications show 0.
        long remainingHours = Math.Max(0, (application.ExpiresAt - nowMs + HourMs - 1) / HourMs);
        infoText.text = GuildText.Get("Application/Expires", remainingHours);
        cancelButton.onClick.RemoveAllListeners();
        cancelButton.onClick.AddListener(() => onCancel?.Invoke());
    }
}
