/*
 * Chat popup with world and guild channel tabs. World chat comes from BackendChatManagerV2's
 * current chat data and is shown in chatList; the guild tab hands drawing, sending and scrolling
 * to GuildChatChannelView, whose Rendered event keeps the send button state current. The popup
 * opens on ChatChannelPreference.Effective and listens to GuildManager.StateChanged while open,
 * falling back to world when no guild is available. Closing or destroying the popup unsubscribes
 * and closes the guild view.
 */
using static BackendChatManagerV2;
using Crow.Guild;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupChat : Popup
{
    [SerializeField] private ChatList chatList;
    [SerializeField] private ButtonUtil inputButton;
    [SerializeField] private InputField inputField;
    [SerializeField] private ScrollRect chatScroll;
    [Header("Channels")]
    [SerializeField] private TabButtonParent channelTabs;
    [SerializeField] private GameObject worldChannelRoot;
    [SerializeField] private GuildChatChannelView guildChannelView;

    private ChatChannel currentChannel = ChatChannel.World;
    private bool channelsInitialized, opened;
    /// <summary>
    /// World-tab bottom threshold, separate from the guild view's own threshold.
    /// </summary>
    private const float FollowBottomThreshold = 0.02f;
    public ChatChannel CurrentChannel => currentChannel;

    public void ChangeInputField(string str)
    {
        RefreshSendButton();
    }

    private void RefreshSendButton()
    {
        // The draft must contain non-whitespace, so "   " keeps the button disabled.
        bool hasDraft = !string.IsNullOrEmpty(inputField.text) && inputField.text.Trim().Length > 0;
        // The world channel always counts as ready; the guild channel depends on the view's
        // CanSend.
        bool channelReady = currentChannel == ChatChannel.World ||
                            (guildChannelView != null && guildChannelView.CanSend);
        if (hasDraft && channelReady) inputButton.Enable();
        else inputButton.Disable();
    }

    void Start()
    {
        inputField.onValueChanged.AddListener(ChangeInputField);
        inputField.onEndEdit.AddListener(OnEndEdit);
        inputButton.Disable();
    }

    /// <summary>
    /// Runs once. Tab 0 is world and tab 1 is guild, matching ClickChannelTab and the integer cast
    /// in ShowChannel.
    /// </summary>
    private void InitChannels()
    {
        if (channelsInitialized) return;
        channelsInitialized = true;
        if (channelTabs != null)
        {
            channelTabs.SetNames(new string[] {
                GuildLocalization.T("월드"),
                GuildLocalization.T("길드")
            });
            channelTabs.SetClickEvent(ClickChannelTab);
        }
        if (guildChannelView != null) guildChannelView.Rendered += RefreshSendButton;
    }

    /// <summary>
    /// onEndEdit also fires when focus is lost, so the key check sends only when Return or keypad
    /// Enter ended the edit.
    /// </summary>
    void OnEndEdit(string text)
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            ClickEnter();
        }
    }

    public void ClickEnter()
    {
        var msg = inputField.text.Trim();
        if (string.IsNullOrEmpty(msg)) return;
        // The guild path sends the untrimmed text and clears the input only when the send
        // succeeds; the world path sends the trimmed text.
        if (currentChannel == ChatChannel.Guild)
        {
            if (guildChannelView == null || !guildChannelView.CanSend) return;
            var draft = inputField.text;
            guildChannelView.Send(draft, ok => { if (ok) ClearInput(msg); });
        }
        else if (BackendChatManagerV2.HasInstance)
        {
            BackendChatManagerV2.Instance.SendChat(msg, () => ClearInput(msg));
        }
    }

    /// <summary>
    /// Keeps the field when the user has changed it since sending. For example, a new draft typed
    /// while waiting for the reply stays in place.
    /// </summary>
    private void ClearInput(string sentMessage)
    {
        if (!string.Equals(inputField.text.Trim(), sentMessage)) return;
        inputField.text = "";
        inputButton.Disable();
        inputField.ActivateInputField();
        GotoBottom();
    }

    public override void Open()
    {
        base.Open(); opened = true; InitChannels();
        if (GuildManager.HasInstance)
        {
            GuildManager.Instance.StateChanged -= OnGuildStateChanged;
            GuildManager.Instance.StateChanged += OnGuildStateChanged;
        }
        // The guild view's Open runs inside ShowChannel, before UpdatePopup renders.
        ShowChannel(ChatChannelPreference.Effective);
        UpdatePopup();
        GotoBottom();
    }

    public override void Close()
    {
        StopChannels();
        base.Close();
    }

    private void OnDestroy()
    {
        StopChannels();
    }

    private void StopChannels()
    {
        opened = false;
        if (GuildManager.HasInstance) GuildManager.Instance.StateChanged -= OnGuildStateChanged;
        if (guildChannelView != null) guildChannelView.Close();
    }

    private void ClickChannelTab(int id)
    {
        // Picking guild without an available guild shows a message and stores world as the
        // preference instead.
        var channel = id == 1 ? ChatChannel.Guild : ChatChannel.World;
        if (channel == ChatChannel.Guild && !ChatChannelPreference.IsGuildAvailable)
        {
            PopupManager.Instance.SimpleMessage(GuildLocalization.T("가입된 길드가 없습니다."));
            channel = ChatChannel.World;
        }
        ChatChannelPreference.Selected = channel;
        ShowChannel(channel);
        UpdatePopup();
        GotoBottom();
    }

    private void ShowChannel(ChatChannel channel)
    {
        // Without a guild view or tabs, only the world channel can be shown.
        if (guildChannelView == null || channelTabs == null) channel = ChatChannel.World;
        currentChannel = channel;
        if (channelTabs != null) channelTabs.ClickSkip((int)channel);
        if (worldChannelRoot != null) worldChannelRoot.SetActive(channel == ChatChannel.World);
        if (guildChannelView != null)
        {
            if (channel == ChatChannel.Guild) guildChannelView.Open();
            else guildChannelView.Close();
        }
        RefreshSendButton();
    }

    /// <summary>
    /// Moves off the guild tab when the guild becomes unavailable while the popup is open.
    /// </summary>
    private void OnGuildStateChanged(GuildMyState state)
    {
        if (opened && currentChannel == ChatChannel.Guild &&
            !ChatChannelPreference.IsGuildAvailable)
        {
            ShowChannel(ChatChannel.World);
            UpdatePopup();
        }
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        if (currentChannel == ChatChannel.Guild)
        {
            if (guildChannelView != null) guildChannelView.Render();
            return;
        }
        // Measured before the list update changes the content height; a missing scroll view counts
        // as being at the bottom.
        bool follow = chatScroll == null || chatScroll.verticalNormalizedPosition <= FollowBottomThreshold;
        if (BackendChatManagerV2.HasInstance)
            chatList.UpdateList(BackendChatManagerV2.Instance.currentChatDatas);
        if (follow) StartCoroutine(BottomScroll());
    }

    public void GotoBottom()
    {
        if (currentChannel == ChatChannel.Guild)
        {
            if (guildChannelView != null) guildChannelView.ScrollToBottom();
            return;
        }
        StartCoroutine(BottomScroll());
    }

    /// <summary>
    /// Waits until the end of the frame so the layout from the list update is applied before
    /// scrolling to the bottom.
    /// </summary>
    IEnumerator BottomScroll()
    {
        yield return Yielders.EndOfFrame;
        chatScroll.verticalNormalizedPosition = 0f;
    }

    public void ClickBlockList()
    {
        PopupManager.Instance.Open<PopupChatBlock>();
    }
}
