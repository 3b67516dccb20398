/*
 * Renders the guild chat channel in Unity UI. Open subscribes to GuildChatManager.Changed and
 * holds an observation handle, Render reuses pooled rows for each non-blocked message and adds
 * sender profiles, and Stop undoes all of this. Each asynchronous callback captures the opening
 * generation and the manager's session token, and IsCurrentCallback drops it once the view was
 * closed or reopened or the session changed. Profiles come from a GuildChatProfileCache that loads
 * other users through BackendManager and pushes results back through ApplyResolvedProfile.
 * Selecting a row opens a moderation panel whose reason and block buttons report or block the
 * selected message.
 */
using System;
using System.Collections.Generic;
using Crow.Guild;
using User;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed class GuildChatChannelView : MonoBehaviour
{
    [SerializeField] private Text statusText;
    [SerializeField] private ScrollRect historyScroll;
    [SerializeField] private RectTransform messageRoot;
    [SerializeField] private GuildChatRow messageTemplate;
    [SerializeField] private Button retryButton;
    [SerializeField] private GameObject moderationPanel;
    [SerializeField] private Text selectedText;
    [SerializeField] private Button[] reasonButtons;
    [SerializeField] private Button blockButton;
    [SerializeField] private Button cancelButton;
    /// <summary>
    /// Normalized scroll position at or below which the history counts as being at the bottom,
    /// where 0 is the bottom of a ScrollRect, so new messages keep it pinned there.
    /// </summary>
    private const float FollowBottomThreshold = 0.05f;
    /// <summary>
    /// Pool of row instances: index i shows the i-th visible message, and rows past the visible
    /// count are hidden and reused, never destroyed.
    /// </summary>
    private readonly List<GuildChatRow> rows = new List<GuildChatRow>();
    private GuildChatMessage selected;
    /// <summary>
    /// openingGeneration grows on every Open and every effective Stop, so a callback captured in an
    /// earlier opening fails the equality test in IsCurrentCallback.
    /// </summary>
    private bool initialized, opened; private long openingGeneration = 0;
    /// <summary>
    /// Session token last seen by Render; the initial -1 makes the first Render reset profiles and
    /// selection.
    /// </summary>
    private long observedToken = -1;
    private System.IDisposable chatObservation;
    private GuildChatProfileCache profiles;
    /// <summary>
    /// Identity the profile cache was last begun for; the -1 and null values mean none, so the next
    /// EnsureProfileSession restarts the cache.
    /// </summary>
    private long profileToken = -1, profileOpening = -1;
    private string profileViewer;
    private int profileGeneration = -1;
    /// <summary>
    /// Matched to reasonButtons by index; buttons beyond this array's length get no listener.
    /// </summary>
    private static readonly string[] Reasons = { "INAPPROPRIATE_LANGUAGE", "OFFENSIVE_NICKNAME", "SUSPECTED_ABUSE", "OTHER" };
    public event Action Rendered;
    public bool IsOpen { get { return opened; } }
    public bool Ready { get { return opened && GuildChatManager.HasInstance && GuildChatManager.Instance.Ready; } }
    public bool CanSend { get { return opened && GuildChatManager.HasInstance && GuildChatManager.Instance.CanSend; } }

    /// <summary>
    /// Runs once. The template is hidden so only its clones show, and rich text is off so markup
    /// tags typed in chat appear literally.
    /// </summary>
    private void Init()
    {
        if (initialized) return; initialized = true; messageTemplate.gameObject.SetActive(false);
        statusText.supportRichText = false; selectedText.supportRichText = false;
        retryButton.onClick.AddListener(() => GuildChatManager.Instance.Retry());
        cancelButton.onClick.AddListener(ClearSelection);
        blockButton.onClick.AddListener(Block);
        // reason is copied into a loop-local variable so each listener captures its own value
        // rather than the last one.
        for (int i = 0; i < reasonButtons.Length && i < Reasons.Length; i++) { string reason = Reasons[i]; reasonButtons[i].onClick.AddListener(() => Report(reason)); }
    }
    public void Open()
    {
        Init(); gameObject.SetActive(true); GuildLocalization.LocalizeLabels(gameObject);
        opened = true; openingGeneration++;
        ClearProfiles();
        // Removing before adding keeps repeated Open calls from subscribing Render more than once.
        GuildChatManager.Instance.Changed -= Render; GuildChatManager.Instance.Changed += Render; ClearSelection();
        if (chatObservation == null)
        {
            // The opening is rechecked after AcquireObservation returns. If the view was stopped
            // or reopened in the meantime, the handle is disposed at once instead of being kept by
            // a stale opening.
            long opening = openingGeneration;
            var acquired = GuildChatManager.Instance.AcquireObservation();
            if (!opened || opening != openingGeneration) { acquired.Dispose(); return; }
            else chatObservation = acquired;
        }
        Render(); ScrollToBottom();
    }
    public void Close() { Stop(); gameObject.SetActive(false); }
    private void OnDisable() { Stop(); }
    private void OnDestroy() { Stop(); }
    /// <summary>
    /// The opened flag makes Stop idempotent, so Close followed by OnDisable and OnDestroy tears
    /// down only once.
    /// </summary>
    private void Stop()
    {
        if (!opened) return; opened = false; openingGeneration++;
        ClearProfiles();
        if (GuildChatManager.HasInstance)
            GuildChatManager.Instance.Changed -= Render;
        if (chatObservation != null) { chatObservation.Dispose(); chatObservation = null; }
        // Rows are cleared and hidden but kept in the pool for the next Render.
        foreach (var row in rows) if (row != null) { row.Clear(); row.gameObject.SetActive(false); }
        statusText.text = ""; ClearSelection();
    }
    /// <summary>
    /// Rebinds every pooled row to the manager's current messages, skipping blocked ones, then
    /// hides the remaining rows and raises Rendered.
    /// </summary>
    public void Render()
    {
        if (!opened) return;
        var manager = GuildChatManager.Instance; statusText.text = manager.Status;
        // A new session token means profiles and selection belong to the old session, so both are
        // dropped.
        if (observedToken != manager.SessionToken) { observedToken = manager.SessionToken; ClearProfiles(); ClearSelection(); }
        retryButton.gameObject.SetActive(!manager.Ready);
        if (selected != null && !manager.CanModerate(selected)) ClearSelection();
        // Measured before rebinding changes the content height. An empty pool counts as being at
        // the bottom, so the first fill scrolls down.
        bool follow = historyScroll.verticalNormalizedPosition <= FollowBottomThreshold || rows.Count == 0;
        bool profilesCurrent = EnsureProfileSession(manager);
        var selfProfile = profilesCurrent
            ? GuildChatProfile.CaptureSelf(profileViewer, profileGeneration)
            : null;
        int active = 0;
        foreach (var message in manager.Messages)
        {
            if (manager.IsBlocked(message)) continue;
            // The pool grows only when needed; with 3 rows and 5 visible messages, two clones are
            // added.
            if (active == rows.Count) rows.Add(Instantiate(messageTemplate, messageRoot));
            rows[active++].gameObject.SetActive(true); var row = rows[active - 1];
            // Per-iteration copies make each click handler select its own message, and only within
            // the same opening and session.
            var selectedMessage = message; long opening = openingGeneration; long token = manager.SessionToken;
            row.Bind(message, manager.DisplayText(message), manager.ViewerUid, manager.CanModerate(message),
                () => { if (IsCurrentCallback(opening, token)) Select(selectedMessage); });
            if (profilesCurrent && !message.IsSystem)
            {
                // The viewer's own profile comes from a local capture; other users come from the
                // cache, which may start a remote load.
                var profile = message.Uid == profileViewer
                    ? selfProfile
                    : profiles.GetOrRequest(message.Uid);
                // Ownership is checked again after the lookup, since the lookup can start a load.
                // The profile is applied against the row's current binding version.
                if (IsProfileOwnerCurrent(profileOpening, profileToken, profileViewer, profileGeneration))
                    row.TryApplyProfile(message, row.BindingVersion, profile);
            }
        }
        for (int i = active; i < rows.Count; i++) { rows[i].Clear(); rows[i].gameObject.SetActive(false); }
        if (follow) ScrollToBottom(); Rendered?.Invoke();
    }
    /// <summary>
    /// Forcing a layout rebuild first makes the content height include newly bound rows before the
    /// position is set.
    /// </summary>
    public void ScrollToBottom() { LayoutRebuilder.ForceRebuildLayoutImmediate(messageRoot); historyScroll.verticalNormalizedPosition = 0; }
    /// <summary>
    /// done is not called when the view is closed or the reply is stale. On failure the manager's
    /// message replaces the status text.
    /// </summary>
    public void Send(string draft, Action<bool> done)
    {
        if (!opened) return; long opening = openingGeneration;
        long token = GuildChatManager.Instance.SessionToken;
        GuildChatManager.Instance.Send(draft, (ok, message) =>
        {
            if (!IsCurrentCallback(opening, token)) return;
            if (!ok) statusText.text = message; else ScrollToBottom(); done?.Invoke(ok);
        });
    }

    private void ClearProfiles()
    {
        profileToken = -1;
        profileOpening = -1;
        profileViewer = null;
        profileGeneration = -1;
        if (profiles != null) profiles.Clear();
    }

    /// <summary>
    /// Returns false when the chat is not ready, user data is unavailable or the viewer identity is
    /// not loaded. The cache is created lazily. If the session, opening, viewer or account
    /// generation differs from the stored keys, the cache is restarted with a predicate that
    /// captures those four values.
    /// </summary>
    private bool EnsureProfileSession(GuildChatManager manager)
    {
        if (!manager.Ready || !FirebaseUserDataManager.HasInstance) return false;
        var uid = manager.ViewerUid;
        var generation = FirebaseUserDataManager.Instance.AccountDataGeneration;
        if (!GuildChatProfile.IsLoadedIdentity(uid, generation)) return false;
        if (profiles == null)
        {
            profiles = new GuildChatProfileCache(LoadRemoteProfile);
            profiles.Resolved += ApplyResolvedProfile;
        }
        if (profileToken != manager.SessionToken || profileOpening != openingGeneration ||
            profileViewer != uid || profileGeneration != generation)
        {
            profileToken = manager.SessionToken;
            profileOpening = openingGeneration;
            profileViewer = uid;
            profileGeneration = generation;
            long opening = profileOpening, token = profileToken;
            profiles.Begin(() =>
                IsProfileOwnerCurrent(opening, token, uid, generation));
        }
        return true;
    }

    /// <summary>
    /// Requires the callback to still be current, the identity to still be loaded, and the
    /// manager's viewer to still be the same uid.
    /// </summary>
    private bool IsProfileOwnerCurrent(
        long opening, long token, string uid, int generation)
    {
        return IsCurrentCallback(opening, token) &&
               GuildChatProfile.IsLoadedIdentity(uid, generation) &&
               GuildChatManager.Instance.ViewerUid == uid;
    }

    /// <summary>
    /// Snapshots the owner keys before the request so the reply is checked against the keys at
    /// request time. It answers null for the viewer's own uid, a stale owner or a missing backend.
    /// </summary>
    private void LoadRemoteProfile(string uid, Action<GuildChatProfile> done)
    {
        long opening = profileOpening, token = profileToken;
        string viewer = profileViewer;
        int generation = profileGeneration;
        if (!IsProfileOwnerCurrent(opening, token, viewer, generation) ||
            uid == viewer || !BackendManager.HasInstance)
        {
            done(null);
            return;
        }
        BackendManager.Instance.GetUserData(uid, (PlayerData player) =>
        {
            if (!IsProfileOwnerCurrent(opening, token, viewer, generation))
            { done(null); return; }
            done(GuildChatProfile.FromRemote(uid, player, null));
        }, true);
    }

    /// <summary>
    /// Applies only to rows whose bound message is a non-system, non-blocked message from this uid
    /// in the current profile session.
    /// </summary>
    private void ApplyResolvedProfile(string uid, GuildChatProfile profile)
    {
        if (!IsProfileOwnerCurrent(
                profileOpening, profileToken, profileViewer, profileGeneration))
            return;
        var manager = GuildChatManager.Instance;
        foreach (var row in rows)
        {
            var message = row != null ? row.BoundMessage : null;
            if (message == null || message.IsSystem ||
                message.SessionToken != profileToken || message.Uid != uid ||
                manager.IsBlocked(message))
                continue;
            row.TryApplyProfile(message, row.BindingVersion, profile);
        }
    }

    /// <summary>
    /// Ignores messages the manager will not let the viewer moderate. When the nickname is empty a
    /// localized fallback label is used, and the message text goes on the line below the display
    /// name.
    /// </summary>
    private void Select(GuildChatMessage message)
    {
        if (!GuildChatManager.Instance.CanModerate(message)) return;
        selected = message;
        GuildNickname.Bind(selectedText, message.Uid,
            string.IsNullOrEmpty(message.Nickname)
                ? GuildLocalization.T("길드원")
                : message.Nickname,
            display => display + "\n" + message.Text);
        moderationPanel.SetActive(true);
    }

    /// <summary>
    /// The null checks let this run during teardown, when Stop is reached from OnDestroy.
    /// </summary>
    private void ClearSelection()
    {
        selected = null;
        if (selectedText != null) GuildNickname.Clear(selectedText);
        if (moderationPanel != null) moderationPanel.SetActive(false);
    }

    /// <summary>
    /// The selection is captured before ClearSelection nulls it. The result text is shown only if
    /// the same opening and session are still current.
    /// </summary>
    private void Report(string reason)
    {
        var message = selected; long opening = openingGeneration;
        long token = GuildChatManager.Instance.SessionToken;
        ClearSelection();
        GuildChatManager.Instance.Report(message, reason, (ok, result) =>
        { if (IsCurrentCallback(opening, token)) statusText.text = result; });
    }

    private void Block()
    {
        var message = selected; long opening = openingGeneration;
        long token = GuildChatManager.Instance.SessionToken;
        ClearSelection();
        GuildChatManager.Instance.Block(message, ok =>
        {
            if (IsCurrentCallback(opening, token)) statusText.text = ok
                ? GuildLocalization.T("차단했습니다.")
                : GuildLocalization.T("차단하지 못했습니다. 차단 목록을 확인해 주세요.");
        });
    }

    /// <summary>
    /// Also fails when the manager is gone or not ready, so late replies after a disconnect are
    /// ignored.
    /// </summary>
    private bool IsCurrentCallback(long opening, long token)
    {
        return opened && openingGeneration == opening && GuildChatManager.HasInstance &&
               GuildChatManager.Instance.Ready && GuildChatManager.Instance.SessionToken == token;
    }
}
