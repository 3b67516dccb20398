/*
 * Presents one guild chat message, either by handing header, body, self flag and moderation
 * callback to a reusable list item in external-presentation mode, or by writing its own header,
 * message text and actions button. Bind and Clear both raise BindingVersion and wipe the previous
 * content, and OnDisable calls Clear, so a pooled row never keeps an old message. A caller that
 * resolves a profile asynchronously keeps the message and version it bound and passes them to
 * TryApplyProfile. That call drops the result unless the row is still active and bound to that
 * same message instance and version.
 */
using Crow.Guild;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Chat row that presents a message through its reusable item, or through its own text fields.
/// A binding version guards late profile results from writing a recycled row.
/// </summary>
public sealed class GuildChatRow : MonoBehaviour
{
    /// <summary>
    /// When present and in external-presentation mode, this item renders the whole row, and the
    /// header, message and actions fields below are left cleared.
    /// </summary>
    [SerializeField] private ChatListItem reusableItem;
    [SerializeField] private Text headerText;
    [SerializeField] private Text messageText;
    [SerializeField] private Button actionsButton;

    public Crow.Guild.GuildChatMessage BoundMessage { get; private set; }
    /// <summary>
    /// Raised by every Bind and Clear; a caller captures it at bind time and compares it in
    /// TryApplyProfile.
    /// </summary>
    public long BindingVersion { get; private set; }

    // Only the supplied profile is applied to the existing reusable message item.
    public bool TryApplyProfile(Crow.Guild.GuildChatMessage message, long version,
                                Crow.Guild.GuildChatProfile profile)
    {
        // Rejected cases are an inactive row, a rebind since the version was captured, a different
        // message object (compared by reference, not Uid), a system message, and a row rendering
        // through its own text fields instead of the reusable item.
        if (!gameObject.activeInHierarchy || BindingVersion != version
            || !ReferenceEquals(BoundMessage, message) || message == null || message.IsSystem
            || reusableItem == null || !reusableItem.ExternalPresentation) return false;
        reusableItem.SetExternalProfile(profile);
        return true;
    }

    public void Clear()
    {
        // Incrementing first invalidates any profile result still pending for the previous
        // binding.
        BindingVersion++;
        BoundMessage = null;
        if (reusableItem != null) reusableItem.ClearExternal();
        GuildNickname.Clear(headerText);
        if (messageText != null) messageText.text = "";
        if (actionsButton != null)
        {
            actionsButton.onClick.RemoveAllListeners();
            actionsButton.gameObject.SetActive(false);
        }
    }

    public void Bind(Crow.Guild.GuildChatMessage message, string text, bool canModerate,
                     UnityEngine.Events.UnityAction select)
    {
        Bind(message, text, null, canModerate, select);
    }

    public void Bind(Crow.Guild.GuildChatMessage message, string text, string viewerUid,
                     bool canModerate, UnityEngine.Events.UnityAction select)
    {
        // Compared by Uid, SessionToken and ChannelId rather than by reference, so rebinding an
        // equivalent message keeps the item's external state; message is dereferenced here and
        // below, so it must not be null.
        if (BoundMessage != null &&
            (BoundMessage.Uid != message.Uid ||
             BoundMessage.SessionToken != message.SessionToken ||
             BoundMessage.ChannelId != message.ChannelId))
        {
            // Never carry a Member State into a recycled row's different message.
            reusableItem?.ClearExternal();
        }
        BindingVersion++;
        BoundMessage = message;
        GuildNickname.Clear(headerText);
        if (messageText != null) messageText.text = "";
        if (actionsButton != null)
        {
            actionsButton.onClick.RemoveAllListeners();
            actionsButton.gameObject.SetActive(false);
        }

        // The header time is the Unix-millisecond Timestamp converted to the device's local time
        // zone and shown as 24-hour HH:mm.
        var sent = DateTimeOffset.FromUnixTimeMilliseconds(message.Timestamp).ToLocalTime();
        string time = sent.ToString("HH:mm");
        // An empty or null nickname falls back to a localized generic member label.
        string name = string.IsNullOrEmpty(message.Nickname)
            ? GuildLocalization.T("길드원") : message.Nickname;
        string header = message.IsSystem
            ? GuildLocalization.T("길드 알림 · ") + time
            : name + " · " + time;

        if (reusableItem != null && reusableItem.ExternalPresentation)
        {
            // Self is only detected when a viewer UID is supplied; the four-argument Bind passes
            // null, so those rows never count as the viewer's own.
            bool self = !string.IsNullOrEmpty(viewerUid) && message.Uid == viewerUid;
            // The moderation callback is offered only for other members' non-system messages when
            // canModerate is set and select exists; otherwise null is passed.
            reusableItem.BindExternal(header, text, self, message.IsSystem,
                canModerate && !self && !message.IsSystem && select != null
                    ? new System.Action(() => select()) : null);
            if (!message.IsSystem)
                reusableItem.BindExternalNickname(
                    message.Uid, name, display => display + " · " + time);
            return;
        }

        if (headerText != null)
        {
            // Rich text is turned off so markup typed into names or messages displays literally.
            headerText.supportRichText = false;
            if (message.IsSystem) headerText.text = header;
            else GuildNickname.Bind(headerText, message.Uid, name,
                display => display + " · " + time);
        }
        if (messageText != null)
        {
            messageText.supportRichText = false;
            messageText.text = text;
        }
        if (actionsButton != null)
        {
            // Unlike the reusable path, this button shows whenever canModerate is true, even for
            // system or own messages, and gets a listener only if select is non-null.
            actionsButton.gameObject.SetActive(canModerate);
            if (canModerate && select != null) actionsButton.onClick.AddListener(select);
        }
    }

    private void OnDisable()
    {
        Clear();
    }
}
