/*
 * Guild chat popup that mirrors GuildChatManager's message list into pooled rows, sends drafts,
 * and lets the viewer report or block a message through a moderation panel. Open subscribes Render
 * to Changed and holds an observation handle from AcquireObservation until Stop disposes it. Two
 * keys guard every asynchronous callback. openingGeneration changes on each open and stop, and
 * SessionToken comes from the manager. IsCurrentCallback drops replies that belong to an earlier
 * opening or session. Sender profiles come from a GuildChatProfileCache that is begun again
 * whenever the session, opening, viewer uid or account data generation changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;

public sealed class PopupGuildChat : Popup {
    [SerializeField] Text titleText;
    [SerializeField] Text statusText;
    [SerializeField] ScrollRect historyScroll;
    [SerializeField] RectTransform messageRoot;
    [SerializeField] GuildChatRow messageTemplate;
    [SerializeField] InputField messageInput;
    [SerializeField] Button sendButton;
    [SerializeField] Button retryButton;
    [SerializeField] Button closeButton;
    [SerializeField] GameObject moderationPanel;
    [SerializeField] Text selectedText;
    [SerializeField] Button[] reasonButtons;
    [SerializeField] Button blockButton;
    [SerializeField] Button cancelButton;
    /// <summary>
    /// Message whose moderation panel is open; cleared when it can no longer be moderated.
    /// </summary>
    GuildChatMessage selected;
    bool opened;
    long openingGeneration;
    /// <summary>
    /// Non-null while this popup holds an observation, so Open does not acquire a second one.
    /// </summary>
    IDisposable chatObservation;
    GuildChatProfileCache profiles;
    /// <summary>
    /// Viewer uid the profile cache was begun for; null with a generation of -1 means no profile
    /// session.
    /// </summary>
    string profileViewer;
    int profileGeneration = -1;
    /// <summary>
    /// Report codes matched by index to reasonButtons; only the first min(buttons, 4) pairs get
    /// listeners.
    /// </summary>
    static readonly string[] Reasons = { "INAPPROPRIATE_LANGUAGE", "OFFENSIVE_NICKNAME", "SUSPECTED_ABUSE", "OTHER" };
    /// <summary>
    /// Pool that only grows; rows beyond those in use are cleared and hidden, not destroyed.
    /// </summary>
    readonly List<GuildChatRow> rows = new List<GuildChatRow>();

    protected override void Init() {
        base.Init();
        messageTemplate.gameObject.SetActive(false);
        messageInput.characterLimit = 1024;
        // Rich text is off so markup typed into messages or nicknames shows literally.
        messageInput.textComponent.supportRichText = false;
        titleText.supportRichText = false;
        selectedText.supportRichText = false;
        statusText.supportRichText = false;
        sendButton.onClick.AddListener(Send);
        closeButton.onClick.AddListener(Close);
        retryButton.onClick.AddListener(() => GuildChatManager.Instance.Retry());
        cancelButton.onClick.AddListener(ClearSelection);
        blockButton.onClick.AddListener(Block);
        for (int i = 0; i < reasonButtons.Length && i < Reasons.Length; i++) {
            // Copied per iteration so each listener captures its own reason code.
            string reason = Reasons[i];
            reasonButtons[i].onClick.AddListener(() => Report(reason));
        }
    }
    public override void Open() { Open(null); }
    public override void Open(UnityEngine.Events.UnityAction closeCallback) {
        base.Open(closeCallback);
        GuildLocalization.LocalizeLabels(gameObject);
        opened = true; openingGeneration++;
        ClearProfiles();
        // Removing before adding leaves exactly one Render handler even if Open runs twice without
        // Stop.
        GuildChatManager.Instance.Changed -= Render;
        GuildChatManager.Instance.Changed += Render;
        ClearSelection();
        if (chatObservation == null) {
            long opening = openingGeneration;
            IDisposable acquired = GuildChatManager.Instance.AcquireObservation();
            // If the popup was stopped or reopened during AcquireObservation, the handle is
            // released at once and Render is skipped.
            if (!opened || opening != openingGeneration) { acquired.Dispose(); return; }
            chatObservation = acquired;
        }
        Render();
    }
    public override void Close() {
        Stop();
        base.Close();
    }
    void OnDisable() { Stop(); }
    void OnDestroy() { Stop(); }
    void Stop() {
        if (!opened) return;
        opened = false; openingGeneration++;
        ClearProfiles();
        if (GuildChatManager.HasInstance) GuildChatManager.Instance.Changed -= Render;
        chatObservation?.Dispose();
        chatObservation = null;
        // Stop clears the draft, the pooled rows, the status and the selection, so a later Open
        // starts empty.
        messageInput.text = "";
        foreach (GuildChatRow row in rows) if (row != null) { row.Clear(); row.gameObject.SetActive(false); }
        statusText.text = "";
        ClearSelection();
    }
    public override void UpdatePopup() { Render(); }
    void Update() {
        // Send enablement follows the input text every frame, using the same rule as Render.
        if (opened) sendButton.interactable = GuildChatManager.Instance.CanSend && !string.IsNullOrWhiteSpace(messageInput.text);
    }
    /// <summary>
    /// Last SessionToken seen by Render; a change clears profiles, the draft and the selection so
    /// nothing carries across sessions.
    /// </summary>
    long observedToken = -1;
    void Render() {
        if (!opened) return;
        GuildChatManager manager = GuildChatManager.Instance;
        if (observedToken != manager.SessionToken) {
            observedToken = manager.SessionToken;
            ClearProfiles();
            messageInput.text = "";
            ClearSelection();
        }
        titleText.text = GuildLocalization.T("길드 채팅", System.Array.Empty<object>());
        statusText.text = manager.Status;
        messageInput.interactable = manager.Ready;
        sendButton.interactable = manager.CanSend && !string.IsNullOrWhiteSpace(messageInput.text);
        retryButton.gameObject.SetActive(!manager.Ready);
        if (selected != null && !manager.CanModerate(selected)) ClearSelection();

        // Sticks to the newest message only if the view was within 5% of the bottom or nothing has
        // been shown yet; otherwise the user's scroll position is kept.
        bool followLatest = historyScroll.verticalNormalizedPosition <= 0.05f || rows.Count == 0;
        bool profilesReady = EnsureProfileSession(manager);
        // The viewer's own profile is captured once per render and reused for all of the viewer's
        // messages.
        GuildChatProfile primary = profilesReady ? GuildChatProfile.CaptureSelf(profileViewer, profileGeneration) : null;
        int visible = 0;
        foreach (GuildChatMessage message in manager.Messages) {
            // Blocked messages use no row; a new row is cloned from the template only when every
            // pooled row is taken.
            if (manager.IsBlocked(message)) continue;
            if (visible == rows.Count) rows.Add(Instantiate(messageTemplate, messageRoot));
            GuildChatRow row = rows[visible++];
            row.gameObject.SetActive(true);
            GuildChatMessage captured = message;
            long opening = openingGeneration;
            long token = manager.SessionToken;
            row.Bind(message, manager.DisplayText(message), manager.ViewerUid,
                manager.CanModerate(message), () => { if (IsCurrentCallback(opening, token)) Select(captured); });
            if (profilesReady && !message.IsSystem) {
                // Other senders come from the cache, which may return null now and fire Resolved
                // later; ApplyResolvedProfile then fills in those rows.
                GuildChatProfile page = message.Uid == profileViewer ? primary : profiles.GetOrRequest(message.Uid);
                if (IsProfileOwnerCurrent(profileOpening, profileToken, profileViewer, profileGeneration)) {
                    row.TryApplyProfile(message, row.BindingVersion, page);
                }
            }
        }
        for (int i = visible; i < rows.Count; i++) { rows[i].Clear(); rows[i].gameObject.SetActive(false); }
        // Layout is rebuilt first so the content height includes new rows before snapping to the
        // bottom.
        if (followLatest) { LayoutRebuilder.ForceRebuildLayoutImmediate(messageRoot); historyScroll.verticalNormalizedPosition = 0f; }
    }

    /// <summary>
    /// Session and opening the profile cache was begun under; -1 means none.
    /// </summary>
    long profileToken = -1, profileOpening = -1;
    void ClearProfiles() {
        profileToken = profileOpening = -1;
        profileViewer = null;
        profileGeneration = -1;
        if (profiles != null) profiles.Clear();
    }
    /// <summary>
    /// Returns false until chat is ready, account data exists and the viewer's identity is loaded.
    /// The cache is created once with LoadRemoteProfile as its loader. Begin runs again only when
    /// token, opening, viewer or generation changes, and its predicate captures those four values
    /// so work for an older key reads as stale.
    /// </summary>
    bool EnsureProfileSession(GuildChatManager manager) {
        if (!manager.Ready || !FirebaseUserDataManager.HasInstance) return false;
        string viewer = manager.ViewerUid;
        int generation = FirebaseUserDataManager.Instance.AccountDataGeneration;
        if (!GuildChatProfile.IsLoadedIdentity(viewer, generation)) return false;
        if (profiles == null) {
            profiles = new GuildChatProfileCache(LoadRemoteProfile);
            profiles.Resolved += ApplyResolvedProfile;
        }
        if (profileToken != manager.SessionToken || profileOpening != openingGeneration || profileViewer != viewer || profileGeneration != generation) {
            profileToken = manager.SessionToken;
            profileOpening = openingGeneration;
            profileViewer = viewer;
            profileGeneration = generation;
            long opening = profileOpening; long token = profileToken;
            profiles.Begin(() => IsProfileOwnerCurrent(opening, token, viewer, generation));
        }
        return true;
    }
    /// <summary>
    /// Current only if the popup opening and chat session match, that identity and generation are
    /// still loaded, and the viewer uid is unchanged.
    /// </summary>
    bool IsProfileOwnerCurrent(long opening, long token, string uid, int generation) {
        return IsCurrentCallback(opening, token)
            && GuildChatProfile.IsLoadedIdentity(uid, generation)
            && GuildChatManager.Instance.ViewerUid == uid;
    }
    /// <summary>
    /// Captures the key at request time and checks it before asking the backend and again on the
    /// reply. Every rejected path still calls done(null), so the cache always gets an answer. The
    /// viewer's own uid is never fetched, since Render uses CaptureSelf for it.
    /// </summary>
    void LoadRemoteProfile(string uid, Action<GuildChatProfile> done) {
        long opening = profileOpening, token = profileToken;
        string viewer = profileViewer;
        int generation = profileGeneration;
        if (!IsProfileOwnerCurrent(opening, token, viewer, generation) || uid == viewer || !BackendManager.HasInstance) {
            done(null);
            return;
        }
        BackendManager.Instance.GetUserData(uid, player => {
            if (!IsProfileOwnerCurrent(opening, token, viewer, generation)) { done(null); return; }
            done(GuildChatProfile.FromRemote(uid, player));
        }, true);
    }
    /// <summary>
    /// Applies a late profile to each row bound to a non-system, unblocked message from that uid in
    /// the current session.
    /// </summary>
    void ApplyResolvedProfile(string uid, GuildChatProfile profile) {
        if (!IsProfileOwnerCurrent(profileOpening, profileToken, profileViewer, profileGeneration)) return;
        GuildChatManager manager = GuildChatManager.Instance;
        foreach (GuildChatRow row in rows) {
            GuildChatMessage message = row != null ? row.BoundMessage : null;
            if (message != null && !message.IsSystem && message.SessionToken == profileToken
                && message.Uid == uid && !manager.IsBlocked(message)) {
                row.TryApplyProfile(message, row.BindingVersion, profile);
            }
        }
    }
    /// <summary>
    /// Clears the input only on success and only if it still holds the sent draft, so text typed
    /// while sending is kept; a failure shows the returned message.
    /// </summary>
    void Send() {
        string draft = messageInput.text;
        long opening = openingGeneration; long token = GuildChatManager.Instance.SessionToken;
        GuildChatManager.Instance.Send(draft, (ok, message) => {
            if (!IsCurrentCallback(opening, token)) return;
            if (ok && messageInput.text == draft) messageInput.text = "";
            if (!ok) statusText.text = message;
        });
    }
    /// <summary>
    /// Ignored when the message cannot be moderated, including a stale row click.
    /// </summary>
    void Select(GuildChatMessage message) {
        if (!GuildChatManager.Instance.CanModerate(message)) return;
        selected = message;
        GuildNickname.Bind(selectedText, message.Uid, string.IsNullOrEmpty(message.Nickname) ? GuildLocalization.T("길드원", System.Array.Empty<object>()) : message.Nickname, display => display + "\n" + message.Text);
        moderationPanel.SetActive(true);
    }
    void ClearSelection() {
        selected = null;
        GuildNickname.Clear(selectedText);
        if (moderationPanel != null) moderationPanel.SetActive(false);
    }
    void Report(string reason) {
        // The target and both keys are captured before ClearSelection nulls selected; the result
        // is shown only if the same opening and session are still current.
        GuildChatMessage target = selected; long opening = openingGeneration; long token = GuildChatManager.Instance.SessionToken; ClearSelection();
        GuildChatManager.Instance.Report(target, reason, (ok, message) => { if (IsCurrentCallback(opening, token)) statusText.text = message; });
    }
    void Block() {
        GuildChatMessage target = selected; long opening = openingGeneration; long token = GuildChatManager.Instance.SessionToken; ClearSelection();
        GuildChatManager.Instance.Block(target, ok => { if (IsCurrentCallback(opening, token)) statusText.text = ok ? GuildLocalization.T("차단했습니다.", System.Array.Empty<object>()) : GuildLocalization.T("차단하지 못했습니다. 차단 목록을 확인해 주세요.", System.Array.Empty<object>()); });
    }
    /// <summary>
    /// Also false when the manager is gone or not ready, so late replies never touch a closed or
    /// reset popup.
    /// </summary>
    bool IsCurrentCallback(long opening, long token) { return opened && openingGeneration == opening && GuildChatManager.HasInstance && GuildChatManager.Instance.Ready && GuildChatManager.Instance.SessionToken == token; }
}
