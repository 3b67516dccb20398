/*
 * Lets a guild officer edit the guild intro, notice, join type and emblem, and sends only the
 * fields that differ from the current guild. Open captures an interaction from GuildManager and
 * increments openVersion. Save sends an update only while that interaction is current, or when the
 * manager says it can be retried. Its result callback is dropped if the popup has closed, been
 * reopened or no longer owns the interaction. StopEditing runs on Close and OnDisable and clears
 * that state, so late results are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;
using UnityEngine.Events;

public class PopupGuildSettings : Popup
{
    [SerializeField] private InputField introInput;
    [SerializeField] private InputField noticeInput;
    [SerializeField] private Button freeButton;
    [SerializeField] private Button approvalButton;
    [SerializeField] private Image freeMark;
    [SerializeField] private Image approvalMark;
    [SerializeField] private Text errorText;
    [SerializeField] private Button saveButton;
    [SerializeField] private GuildEmblemPicker emblemPicker;

    /// <summary>
    /// Holds "free" or "approval"; SelectJoinType is its only writer and keeps the two marks in
    /// step with it.
    /// </summary>
    private string joinType = "free";
    private GuildManager.Interaction draftInteraction;
    private bool opened;
    /// <summary>
    /// Incremented on every open and every StopEditing; Save captures it so a callback can tell
    /// whether the popup was closed or reopened since.
    /// </summary>
    private int openVersion;

    protected override void Init()
    {
        base.Init();
        // Both fields are capped at 60 characters in the UI; Save trims the text but applies no
        // other limit.
        introInput.characterLimit = 60;
        noticeInput.characterLimit = 60;
        freeButton.onClick.AddListener(delegate { SelectJoinType("free"); });
        approvalButton.onClick.AddListener(delegate { SelectJoinType("approval"); });
        saveButton.onClick.AddListener(Save);
    }

    public override void Open()
    {
        // The cast selects the UnityAction overload, so both entry points run the same setup.
        Open((UnityAction)null);
    }

    public override void Open(UnityAction closeCallback)
    {
        base.Open(closeCallback);
        GuildLocalization.LocalizeLabels(gameObject);
        opened = true;
        openVersion++;
        draftInteraction = Singleton<GuildManager>.Instance.CaptureInteraction();
        errorText.text = string.Empty;
        saveButton.interactable = true;
        GuildView guild = Singleton<GuildManager>.Instance.State?.Guild;
        // Without a guild or officer rights the popup closes at once, and Close resets opened to
        // false via StopEditing.
        if (guild == null || !Singleton<GuildManager>.Instance.State.IsOfficer)
        {
            Close();
            return;
        }
        introInput.text = guild.Intro;
        noticeInput.text = guild.Notice;
        if (emblemPicker != null) emblemPicker.ResetTo(guild.Emblem, guild.Level);
        // Marks start from the guild's current setting, so leaving them untouched makes
        // nextJoinType null in Save.
        SelectJoinType(guild.RequiresApproval ? "approval" : "free");
    }

    private void SelectJoinType(string value)
    {
        joinType = value;
        freeMark.enabled = value == "free";
        approvalMark.enabled = value == "approval";
    }
    private void Save()
    {
        GuildManager manager = Singleton<GuildManager>.Instance;
        // Computed before the guard so that a draft that is no longer current can still pass when
        // the manager allows retrying it.
        bool retry = manager.CanRetrySettings(draftInteraction);
        if (!opened || !GuildManager.CanShowEntry() ||
            (!manager.IsInteractionCurrent(draftInteraction) && !retry) ||
            manager.State?.IsOfficer != true)
        {
            if (errorText != null)
                errorText.text = GuildText.Error("STALE_MEMBERSHIP");
            return;
        }
        // Snapshots that HandleResult compares with the live fields, because StopEditing or a
        // reopen replaces both.
        int version = openVersion;
        var interaction = draftInteraction;
        void HandleResult(bool ok, string error)
        {
            // this == null uses Unity's destroyed-object check, so the callback does nothing after
            // the popup is destroyed.
            if (this == null || !opened || version != openVersion ||
                !manager.IsInteractionOwner(interaction)) return;
            saveButton.interactable = true;
            if (!ok)
            {
                errorText.text = error;
                // With no command pending, a fresh interaction is captured so the next Save is not
                // rejected as stale. If capture gives null, a refresh runs and captures again only
                // when its first argument is true and the same ownership checks still pass.
                if (!manager.HasUnresolvedCommand)
                {
                    var fresh = manager.CaptureInteraction();
                    if (fresh != null) draftInteraction = fresh;
                    else manager.Refresh((_, __) =>
                    {
                        if (this != null && opened && version == openVersion &&
                            _ && manager.IsInteractionOwner(interaction))
                            draftInteraction = manager.CaptureInteraction();
                    });
                }
                return;
            }
            Close();
        }
        if (retry)
        {
            // The retry path resends through RetrySettings and does not read the inputs again.
            saveButton.interactable = false;
            errorText.text = string.Empty;
            manager.RetrySettings(interaction, HandleResult);
            return;
        }
        var guild = Singleton<GuildManager>.Instance.State?.Guild;
        if (guild == null) { Close(); return; }

        string intro = introInput.text.Trim();
        string notice = noticeInput.text.Trim();
        string currentJoinType = guild.RequiresApproval ? "approval" : "free";
        // Each next value is null when unchanged: an intro of "Hello " trims to "Hello", and if
        // guild.Intro is "Hello" then nextIntro is null and the intro is not sent.
        string nextIntro = intro != guild.Intro ? intro : null;
        string nextNotice = notice != guild.Notice ? notice : null;
        string nextJoinType = joinType != currentJoinType ? joinType : null;
        int? nextEmblem = emblemPicker != null && emblemPicker.Selected != guild.Emblem
            ? (int?)emblemPicker.Selected
            : null;

        // When all four are null no request is sent and a no-change message is shown.
        if (nextIntro == null && nextNotice == null && nextJoinType == null &&
            nextEmblem == null)
        {
            errorText.text = GuildText.Get("Settings/NoChange", Array.Empty<object>());
            return;
        }

        // The button stays disabled until HandleResult re-enables it; on success the popup closes.
        saveButton.interactable = false;
        errorText.text = string.Empty;
        manager.UpdateSettings(nextIntro, nextNotice, nextJoinType, nextEmblem, HandleResult);
    }

    public override void Close()
    {
        StopEditing();
        base.Close();
    }

    private void OnDisable()
    {
        StopEditing();
    }

    private void StopEditing()
    {
        opened = false;
        openVersion++;
        draftInteraction = null;
    }
}
