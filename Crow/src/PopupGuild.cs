/*
 * Drives the guild home popup: it renders the current GuildMyState from GuildManager into header,
 * growth, attendance, application and member rows, and sends row actions (accept, reject, kick,
 * role, transfer, leave, attend) back to GuildManager. Every render destroys and re-creates all
 * rows, then rebuilds two profile scopes, one for members and one for pending applications. Each
 * scope snapshots viewer identity, account generation, interaction owner, guild id, membership
 * epoch and roster. Each profile load, cache resolution and profile-window open rechecks its scope
 * against fresh state before touching a row, so results that land after a close, re-open, account
 * change or roster change are dropped. openVersion is bumped on every open and teardown, and async
 * callbacks compare a captured copy against it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Crow.Guild;
using Firebase.Database;
using UnityEngine;
using UnityEngine.UI;
using User;

/// <summary>
/// Init wires the buttons once, Open subscribes to StateChanged and renders, and StopObserving
/// undoes the subscription and clears all row and profile state.
/// </summary>
public class PopupGuild : Popup
{
    /// <summary>
    /// Identity of one queued application. A row or application matches only when
    /// uid, application id, applied time and expiry time all agree.
    /// </summary>
    private sealed class ApplicantIdentity
    {
        public readonly string Uid;
        public readonly string ApplicationId;
        public readonly long AppliedAt;
        public readonly long ExpiresAt;
        /// <summary>
        /// Copies the four values out of the application, so later matches compare against what was
        /// queued when the scope was built.
        /// </summary>
        public ApplicantIdentity(GuildApplication application)
        {
            Uid = application.Uid; ApplicationId = application.ApplicationId;
            AppliedAt = application.AppliedAt; ExpiresAt = application.ExpiresAt;
        }
        /// <summary>
        /// All four values must be equal, so an applicant who re-applies with a new id or new times
        /// no longer matches the old entry.
        /// </summary>
        public bool Matches(GuildApplication application) => application != null
            && Uid == application.Uid && ApplicationId == application.ApplicationId
            && AppliedAt == application.AppliedAt && ExpiresAt == application.ExpiresAt;
        /// <summary>
        /// The row must also be active; DestroyRows deactivates rows before destroying them, so an
        /// old row fails here during the rest of the frame before Unity removes it.
        /// </summary>
        public bool Matches(GuildApplicationItem row) => row != null && row.isActiveAndEnabled
            && Uid == row.BoundUid && ApplicationId == row.BoundApplicationId
            && AppliedAt == row.BoundAppliedAt && ExpiresAt == row.BoundExpiresAt;
    }

    /// <summary>
    /// Same-session moderator lifetime. Exact roster, authored application time/id
    /// and the local expiry determine whether a transport result may still attach.
    /// </summary>
    private sealed class ApplicantProfileScope
    {
        /// <summary>
        /// Opening holds openVersion, and Viewer and Generation hold the signed-in identity, each
        /// taken when the scope was built.
        /// </summary>
        public int Opening; public string Viewer; public int Generation;
        /// <summary>
        /// The interaction token that was rendered at build time; the scope dies once GuildManager
        /// no longer reports it as owned.
        /// </summary>
        public GuildManager.Interaction Interaction;
        /// <summary>
        /// Guild id and MembershipEpoch at build time; a change in either makes
        /// IsApplicantProfileCurrent fail.
        /// </summary>
        public string GuildId; public long Epoch;
        /// <summary>
        /// One entry per applicant uid with ordinal comparison; RefreshApplicantProfiles gives up
        /// on a duplicate uid instead of overwriting.
        /// </summary>
        public readonly Dictionary<string, ApplicantIdentity> Roster =
            new Dictionary<string, ApplicantIdentity>(StringComparer.Ordinal);
        /// <summary>
        /// Filled only by LoadApplicantProfile when a remote profile was built, and applied to the
        /// row after the profile itself.
        /// </summary>
        public readonly Dictionary<string, string> Nicknames =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch set reused by each IsApplicantProfileCurrent call to catch a uid listed twice in
        /// the fresh application list.
        /// </summary>
        public readonly HashSet<string> SeenUids = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The live applicant scope, or null when none is built; replacing or clearing it makes every
    /// closure bound to the old instance fail its reference check.
    /// </summary>
    private ApplicantProfileScope applicantProfileScope;
    /// <summary>
    /// Incremented for each new profile-window request and each invalidation; a callback may only
    /// finish its request while its captured number still equals this value.
    /// </summary>
    private int applicantProfileRequestVersion;
    /// <summary>
    /// While true, a second click on the same uid and application id is ignored.
    /// </summary>
    private bool applicantProfileRequestPending;
    private string requestedApplicantUid, requestedApplicationId;
    /// <summary>
    /// Absolute time in applicantNowMs units after which the pending window request counts as
    /// abandoned.
    /// </summary>
    private long applicantProfileRequestDeadline;
    /// <summary>
    /// 30000 ms, or 30 seconds; after it passes, Update invalidates the pending request and its
    /// current() check also returns false.
    /// </summary>
    private const long ApplicantProfileRequestTimeoutMs = 30000;
    /// <summary>
    /// Keyed by ApplicationId and filled only while rendering for officers; an application with an
    /// empty id is shown but never stored here, so it gets no profile.
    /// </summary>
    private readonly Dictionary<string, GuildApplicationItem> applicationRows =
        new Dictionary<string, GuildApplicationItem>(StringComparer.Ordinal);
    /// <summary>
    /// Every applicant expiry and deadline comparison reads this delegate, so ExpiresAt values are
    /// compared as Unix milliseconds.
    /// </summary>
    private Func<long> applicantNowMs = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Receives the fetched player, a liveness check and a completion callback that must run
    /// exactly when the open attempt ends.
    /// </summary>
    private Action<User.PlayerData, Func<bool>, Action> applicantProfileOpener = OpenApplicantProfileWindow;

    /// <summary>
    /// Created lazily with the first applicant scope and kept across clears, so its loader and
    /// Resolved handler are wired only once.
    /// </summary>
    private GuildChatProfileCache applicantProfiles;
    /// <summary>
    /// Checks in order of cost: the scope's own fields, then identity and interaction ownership,
    /// then the fresh state. The scope reference and openVersion are tested again after the
    /// delegate calls, so the result reflects state after they ran. The applicant list must match
    /// the roster exactly: same count, no repeated uid, and each entry equal in all four identity
    /// values. For example, a roster of two where one applicant's ExpiresAt changed returns false,
    /// and the next Update clears and rebuilds. Time is not checked here; expiry is handled by
    /// callers.
    /// </summary>
    private bool IsApplicantProfileCurrent(ApplicantProfileScope scope)
    {
        if (scope == null || scope != applicantProfileScope || !opened || scope.Opening != openVersion) return false;
        (string viewer, int generation) = profileIdentityReader();
        if (viewer != scope.Viewer || generation != scope.Generation || !ownsInteraction(scope.Interaction)) return false;
        GuildMyState state = freshProfileState();
        if (!ReferenceEquals(scope, applicantProfileScope) || !opened || scope.Opening != openVersion
            || state?.InGuild != true || !state.IsOfficer || state.Guild.GuildId != scope.GuildId
            || state.MembershipEpoch != scope.Epoch || state.Guild.Applications == null
            || state.Guild.Applications.Count != scope.Roster.Count) return false;
        // Cleared on each call because the set is shared between calls on this scope.
        scope.SeenUids.Clear();
        foreach (GuildApplication application in state.Guild.Applications)
        {
            // With equal counts and no repeated uid, finding each uid in the roster means both
            // hold the same applicants.
            if (application == null || string.IsNullOrEmpty(application.Uid)
                || !scope.SeenUids.Add(application.Uid)
                || !scope.Roster.TryGetValue(application.Uid, out ApplicantIdentity expected)
                || !expected.Matches(application)) return false;
        }
        return true;
    }
    /// <summary>
    /// Drops the scope, empties the cache and cancels any pending window request, but keeps the
    /// rows in applicationRows and only resets their profile display.
    /// </summary>
    private void ClearApplicantProfiles()
    {
        applicantProfileScope = null; applicantProfiles?.Clear(); InvalidateApplicantProfileRequest();
        foreach (GuildApplicationItem item in applicationRows.Values)
            if (item != null) item.ResetProfile();
    }
    /// <summary>
    /// Cancels the pending request, clears each row's profile and forgets the rows; the scope is
    /// left as is, which DestroyRows relies on before new rows are created.
    /// </summary>
    private void ClearApplicantRows()
    {
        InvalidateApplicantProfileRequest();
        foreach (GuildApplicationItem item in applicationRows.Values)
            if (item != null) item.ClearProfile();
        applicationRows.Clear();
    }
    /// <summary>
    /// Runs every frame from Update. A pending window request past its deadline is cancelled first.
    /// A still-current scope only has newly expired or self rows reset. Otherwise the stale scope
    /// is cleared and, once fresh state and rows exist, rebuilt.
    /// </summary>
    private void RefreshApplicantProfilesIfNeeded()
    {
        if (applicantProfileRequestPending && applicantNowMs() >= applicantProfileRequestDeadline)
            InvalidateApplicantProfileRequest();
        // IsApplicantProfileCurrent ignores time, so a row that expires while the popup stays open
        // is handled here without rebuilding the scope.
        if (applicantProfileScope != null && IsApplicantProfileCurrent(applicantProfileScope))
        { DisableExpiredApplicantRows(applicantProfileScope); return; }
        if (applicantProfileScope != null) ClearApplicantProfiles();
        GuildMyState state = freshProfileState();
        // freshProfileState is null whenever GuildManager lacks fresh state, so no rebuild happens
        // until state is fresh again.
        if (state != null && applicationRows.Count > 0) RefreshApplicantProfiles(state);
    }
    /// <summary>
    /// Builds a scope when none exists, then updates each roster entry that has a matching live
    /// row: it marks whether a profile may be shown and applies any cached profile. A stale
    /// existing scope is cleared first so building starts clean.
    /// </summary>
    private void RefreshApplicantProfiles(GuildMyState state)
    {
        if (applicantProfileScope != null && !IsApplicantProfileCurrent(applicantProfileScope))
            ClearApplicantProfiles();
        if (applicantProfileScope == null)
        {
            (string viewer, int generation) = profileIdentityReader();
            // The passed state must be the very instance freshProfileState returns, so a state
            // object that is not the manager's fresh one builds nothing.
            if (!opened || string.IsNullOrEmpty(viewer) || generation < 0 || state?.InGuild != true
                || !state.IsOfficer || state.Guild.Applications == null
                || !ReferenceEquals(state, freshProfileState())
                || !ownsInteraction(renderedInteraction)) return;
            ApplicantProfileScope scope = new ApplicantProfileScope {
                Opening = openVersion, Viewer = viewer, Generation = generation,
                Interaction = renderedInteraction, GuildId = state.Guild.GuildId,
                Epoch = state.MembershipEpoch
            };
            // Tracks application ids while the roster tracks uids; either repeating aborts the
            // build.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (GuildApplication application in state.Guild.Applications)
            {
                // Returning here leaves applicantProfileScope null because it is assigned only
                // after the loop, so a malformed list loads no profiles and the next Update tries
                // again.
                if (application == null || string.IsNullOrEmpty(application.Uid)
                    || string.IsNullOrEmpty(application.ApplicationId)
                    || scope.Roster.ContainsKey(application.Uid)
                    || !ids.Add(application.ApplicationId)) return;
                scope.Roster.Add(application.Uid, new ApplicantIdentity(application));
            }
            applicantProfileScope = scope;
            if (applicantProfiles == null)
            {
                applicantProfiles = new GuildChatProfileCache(LoadApplicantProfile);
                applicantProfiles.Resolved += ApplyResolvedApplicantProfile;
            }
            // Begin gets a predicate bound to this exact scope object, so anything it holds stops
            // counting as current once the scope is replaced.
            applicantProfiles.Begin(() => IsApplicantProfileCurrent(scope));
        }
        ApplicantProfileScope active = applicantProfileScope;
        if (!IsApplicantProfileCurrent(active)) return;
        // Only roster entries whose application id maps to a row carrying the same identity are
        // touched; other entries are skipped.
        foreach (ApplicantIdentity expected in active.Roster.Values)
        {
            // Checked on each entry so the loop stops as soon as the scope is no longer current.
            if (!IsApplicantProfileCurrent(active)) break;
            if (!applicationRows.TryGetValue(expected.ApplicationId, out GuildApplicationItem row)
                || !expected.Matches(row)) continue;
            // The viewer's own application and expired applications get no profile; with ExpiresAt
            // 1000 and now 1000 the row is not eligible because the test is strictly greater.
            bool profileEligible = expected.Uid != active.Viewer
                && expected.ExpiresAt > applicantNowMs();
            row.SetProfileAvailable(profileEligible);
            if (profileEligible)
                ApplyResolvedApplicantProfile(expected.Uid, applicantProfiles.GetOrRequest(expected.Uid));
            else if (row.CurrentProfile != null) row.ResetProfile();
        }
    }
    /// <summary>
    /// Resets a row only if it still shows something (available flag or a profile), so repeated
    /// calls each frame do no extra work on rows already reset.
    /// </summary>
    private void DisableExpiredApplicantRows(ApplicantProfileScope scope)
    {
        long now = applicantNowMs();
        foreach (ApplicantIdentity expected in scope.Roster.Values)
            if (expected.ExpiresAt <= now || expected.Uid == scope.Viewer)
                if (applicationRows.TryGetValue(expected.ApplicationId, out GuildApplicationItem row)
                    && expected.Matches(row) && (row.ProfileAvailable || row.CurrentProfile != null)) row.ResetProfile();
    }
    /// <summary>
    /// Loader given to the applicant cache. The scope is captured at call time; stale scope,
    /// viewer's own uid, unknown uid or expiry answer null at once. The transport callback checks
    /// scope and expiry again before building a profile, so a late reply for an expired or replaced
    /// scope resolves to null.
    /// </summary>
    private void LoadApplicantProfile(string uid, Action<GuildChatProfile> done)
    {
        ApplicantProfileScope scope = applicantProfileScope;
        if (!IsApplicantProfileCurrent(scope) || uid == scope.Viewer
            || !scope.Roster.TryGetValue(uid, out ApplicantIdentity application)
            || application.ExpiresAt <= applicantNowMs()) { done(null); return; }
        profileTransport(uid, player =>
        {
            if (!IsApplicantProfileCurrent(scope) || application.ExpiresAt <= applicantNowMs())
            { done(null); return; }
            GuildChatProfile profile = GuildChatProfile.FromRemote(uid, player);
            // The nickname is kept only when a profile was built, and
            // ApplyResolvedApplicantProfile applies it after the profile.
            if (profile != null) scope.Nicknames[uid] = player.nickname;
            done(profile);
        });
    }
    /// <summary>
    /// Also the cache's Resolved handler. Null profiles, stale scopes, expired applications and
    /// rows that no longer carry the identity are ignored. BindingVersion is read once and passed
    /// to both apply calls, so the profile and nickname target the same binding of the row.
    /// </summary>
    private void ApplyResolvedApplicantProfile(string uid, GuildChatProfile profile)
    {
        ApplicantProfileScope scope = applicantProfileScope;
        if (profile == null || !IsApplicantProfileCurrent(scope)
            || !scope.Roster.TryGetValue(uid, out ApplicantIdentity application)
            || application.ExpiresAt <= applicantNowMs()
            || !applicationRows.TryGetValue(application.ApplicationId, out GuildApplicationItem row)
            || !application.Matches(row)) return;
        int binding = row.BindingVersion;
        row.TryApplyProfile(uid, application.ApplicationId, binding, profile);
        if (scope.Nicknames.TryGetValue(uid, out string nickname))
            row.TryApplyNickname(uid, application.ApplicationId, binding, nickname);
    }
    /// <summary>
    /// Full check for a clicked row: scope current, row bound to a non-viewer uid in the roster,
    /// application not expired, identity equal, and applicationRows still holding this exact row
    /// instance, so a row from an earlier render fails even with equal values.
    /// </summary>
    private bool IsApplicantRowCurrent(ApplicantProfileScope scope, GuildApplicationItem item)
    {
        return IsApplicantProfileCurrent(scope) && item != null && !string.IsNullOrEmpty(item.BoundUid)
            && item.BoundUid != scope.Viewer
            && scope.Roster.TryGetValue(item.BoundUid, out ApplicantIdentity application)
            && application.ExpiresAt > applicantNowMs()
            && application.Matches(item)
            && applicationRows.TryGetValue(application.ApplicationId, out GuildApplicationItem row)
            && ReferenceEquals(row, item);
    }
    /// <summary>
    /// Opens the profile window for an applicant row. Profile scopes are refreshed first so a stale
    /// scope is cleared or rebuilt before the row check. A request number, deadline and current()
    /// closure are created; current() combines request number, pending flag, deadline, row binding
    /// and row currency. The completed flag makes the transport callback act once, and the outer
    /// catch reports failure only if the callback had not already handled it.
    /// </summary>
    private void OpenApplicantProfile(GuildApplicationItem item)
    {
        RefreshApplicantProfilesIfNeeded();
        ApplicantProfileScope scope = applicantProfileScope;
        if (!IsApplicantRowCurrent(scope, item)) return;
        // Repeated clicks on the same application while its request is pending do nothing.
        if (applicantProfileRequestPending && requestedApplicantUid == item.BoundUid
            && requestedApplicationId == item.BoundApplicationId) return;
        // Example: with version 4 this request becomes 5; an accept, reject or clear moves it to
        // 6, after which current() is false and FinishApplicantProfileRequest(5) changes nothing.
        int request = ++applicantProfileRequestVersion; int binding = item.BindingVersion;
        string uid = item.BoundUid;
        requestedApplicantUid = uid; requestedApplicationId = item.BoundApplicationId;
        applicantProfileRequestPending = true;
        // Deadline is now plus 30000 ms.
        applicantProfileRequestDeadline = applicantNowMs() + ApplicantProfileRequestTimeoutMs;
        Func<bool> current = () => request == applicantProfileRequestVersion
            && applicantProfileRequestPending
            && applicantNowMs() < applicantProfileRequestDeadline
            && item != null && item.BindingVersion == binding
            && IsApplicantRowCurrent(scope, item);
        bool completed = false;
        try
        {
            profileTransport(uid, player =>
            {
                // A second call of the same callback is ignored.
                if (completed) return; completed = true;
                // A stale reply only releases the pending flag and shows nothing.
                if (!current()) { FinishApplicantProfileRequest(request); return; }
                // The returned player must carry the requested uid in inDate; anything else is
                // reported as an account that does not exist.
                if (player == null || player.inDate != uid)
                {
                    FinishApplicantProfileRequest(request);
                    ShowApplicantProfileUnavailable();
                    return;
                }
                try
                {
                    // The opener gets current() so it can recheck after the window opens
                    // asynchronously, and the finish action releases the pending flag.
                    applicantProfileOpener(player, current, () => FinishApplicantProfileRequest(request));
                }
                catch (Exception) { FinishApplicantProfileRequest(request); ShowApplicantProfileUnavailable(); }
            });
        }
        catch (Exception) { if (!completed && current()) { FinishApplicantProfileRequest(request); ShowApplicantProfileUnavailable(); } }
    }

    /// <summary>
    /// Bumping the version makes every outstanding current() false and every older finish a no-op;
    /// clearing the ids lets the next click start a new request.
    /// </summary>
    void InvalidateApplicantProfileRequest()
    {
        applicantProfileRequestVersion++;
        applicantProfileRequestPending = false;
        requestedApplicantUid = null;
        requestedApplicationId = null;
    }
    /// <summary>
    /// Only the latest request may clear the pending flag, so an older reply cannot release a newer
    /// request.
    /// </summary>
    void FinishApplicantProfileRequest(int request)
    {
        if (request == applicantProfileRequestVersion) applicantProfileRequestPending = false;
    }

    /// <summary>
    /// Default opener. Without a PopupManager the request ends at once. If the request went stale
    /// while the window was opening, the new window is closed instead of filled, and finally
    /// ensures finished runs even when SetData throws.
    /// </summary>
    static void OpenApplicantProfileWindow(
        User.PlayerData player, Func<bool> current, Action finished)
    {
        if (!Singleton<PopupManager>.HasInstance) { finished(); return; }
        Singleton<PopupManager>.Instance.Open<PopupChatProfile>(popup =>
        {
            try
            {
                if (current()) popup.SetData(player);
                else popup.Close();
            }
            finally { finished(); }
        });
    }

    /// <summary>
    /// Does nothing when no PopupManager exists.
    /// </summary>
    static void ShowApplicantProfileUnavailable()
    {
        if (Singleton<PopupManager>.HasInstance)
            Singleton<PopupManager>.Instance.SimpleMessage(
                TextManager.Get("Popup/Notice/Chat/User_Info/Account/Not_Exist"));
    }

    [SerializeField] Text nameText;
    [SerializeField] Image emblemImage;
    [SerializeField] Text introText;
    [SerializeField] Text noticeText;
    [SerializeField] Text joinTypeText;
    [SerializeField] Text memberCountText;
    [SerializeField] Button settingsButton;
    [SerializeField] Transform memberRoot;
    [SerializeField] GuildMemberItem memberTemplate;
    [SerializeField] Text applicationsHeader;
    [SerializeField] GuildApplicationItem applicationTemplate;
    [SerializeField] Text applicationsEmptyText;
    [SerializeField] Text membersHeader;
    [SerializeField] Button leaveButton;
    [SerializeField] Text leaveText;
    /// <summary>
    /// Hidden in Init and never shown by this class.
    /// </summary>
    [SerializeField] GameObject[] laterSprintObjects;
    [SerializeField] Text levelText;
    [SerializeField] Text expText;
    /// <summary>
    /// Its anchorMax.x is set to the experience ratio in RenderGrowth.
    /// </summary>
    [SerializeField] RectTransform expFill;
    [SerializeField] Text buffsText;
    [SerializeField] Text guildMTLText;
    /// <summary>
    /// Given the wallet balance only when the rendered state is the manager's fresh state;
    /// otherwise its balance is cleared.
    /// </summary>
    [SerializeField] CostItem guildCoinItem;
    [SerializeField] Text dailyExpText;
    [SerializeField] Text attendanceStatusText;
    [SerializeField] Text attendanceRewardText;
    [SerializeField] Button attendanceButton;
    [SerializeField] Text attendanceText;

    /// <summary>
    /// Hidden in Init.
    /// </summary>
    [SerializeField] Button guildChatButton;
    [SerializeField] Button guildEconomyButton;
    [SerializeField] Button guildShopButton;
    [SerializeField] Text chatPreviewText;
    [SerializeField] Button guildBossButton;
    [SerializeField] Button guildRankingButton;

    GuildChatProfileCache memberProfiles;
    MemberProfileScope memberProfileScope;
    /// <summary>
    /// Same lifetime rules as the applicant scope, without the officer requirement; the roster maps
    /// each member uid to that member's Epoch.
    /// </summary>
    private sealed class MemberProfileScope
    {
        public int Opening;
        public string Viewer;
        public int Generation;
        public GuildManager.Interaction Interaction;
        public string GuildId;
        public long Epoch;
        public readonly Dictionary<string, long> Roster = new Dictionary<string, long>(StringComparer.Ordinal);
    }
    /// <summary>
    /// Seconds between authority refresh attempts while the popup is open.
    /// </summary>
    const float RefreshIntervalSeconds = 60f;
    /// <summary>
    /// 604800000 ms is 7 × 24 × 3600 × 1000, seven days; the auto-transfer notice shows only within
    /// that window after AutoTransferAt.
    /// </summary>
    const long AutoTransferNoticeMs = 604800000L;
    float nextRefresh;
    float nextAttendanceRefresh;
    bool opened;
    /// <summary>
    /// Incremented by Open and by each StopObserving; async callbacks capture it and bail out if it
    /// moved.
    /// </summary>
    int openVersion;
    IDisposable chatObservation;
    /// <summary>
    /// The economy callback reads this field rather than its own argument, so if both economy
    /// buttons are clicked before the popup opens, the last click picks the tab.
    /// </summary>
    bool latestRequestedShop;
    /// <summary>
    /// Every instantiated row object, destroyed and emptied on each render.
    /// </summary>
    readonly List<GameObject> rows = new List<GameObject>();
    /// <summary>
    /// Interaction token captured during render; null after teardown or once ownership is lost, and
    /// command helpers refuse to act without a current one.
    /// </summary>
    GuildManager.Interaction renderedInteraction;
    /// <summary>
    /// Reset in Open, so KeepFresh is called at most once per opening after fresh in-guild state
    /// appears.
    /// </summary>
    bool bossPrefetched;

    /// <summary>
    /// Keyed by member uid; a uid listed twice keeps only the last row.
    /// </summary>
    private readonly Dictionary<string, GuildMemberItem> memberRows =
        new Dictionary<string, GuildMemberItem>(StringComparer.Ordinal);
    /// <summary>
    /// All profile checks read identity, fresh state, self profile, transport and ownership through
    /// these delegates.
    /// </summary>
    private Func<(string Viewer, int Generation)> profileIdentityReader = ReadProfileIdentity;
    /// <summary>
    /// Yields null unless GuildManager exists and reports fresh state.
    /// </summary>
    private Func<GuildMyState> freshProfileState = () =>
        Singleton<GuildManager>.HasInstance && Singleton<GuildManager>.Instance.HasFreshState
            ? Singleton<GuildManager>.Instance.State : null;
    /// <summary>
    /// The viewer's own row is filled from this local capture instead of the transport.
    /// </summary>
    private Func<string, int, GuildChatProfile> selfProfileReader = GuildChatProfile.CaptureSelf;

    /// <summary>
    /// Shared by member loads, applicant loads and applicant window opens.
    /// </summary>
    private Action<string, Action<User.PlayerData>> profileTransport = ReadRemoteProfile;

    private Action<UnityEngine.Events.UnityAction<PopupGuildEconomy>> economyOpener =
        callback => Singleton<PopupManager>.Instance.OpenUnique(callback);
    /// <summary>
    /// False when no GuildManager instance exists.
    /// </summary>
    private Func<GuildManager.Interaction, bool> ownsInteraction =
        interaction => Singleton<GuildManager>.HasInstance && Singleton<GuildManager>.Instance.IsInteractionOwner(interaction);
    /// <summary>
    /// Shows the message and passes the user's choice to the callback.
    /// </summary>
    private Action<string, PopupMessage.MessageCallback> confirmationPrompt =
        (message, callback) => Singleton<PopupManager>.Instance.Message(message, true, callback);

    /// <summary>
    /// Returns (null, -1) when either manager is missing or the identity is not loaded; callers
    /// treat an empty viewer or a negative generation as no identity.
    /// </summary>
    private static (string Viewer, int Generation) ReadProfileIdentity()
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance)
            return (null, -1);
        string viewer = Singleton<FirebaseAuthManager>.Instance.UserId; int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        if (!GuildChatProfile.IsLoadedIdentity(viewer, generation)) return (null, -1);
        return (viewer, generation);
    }

    /// <summary>
    /// Answers null at once when no BackendManager exists.
    /// </summary>
    private static void ReadRemoteProfile(string uid, Action<User.PlayerData> done)
    {
        if (!Singleton<BackendManager>.HasInstance) { done(null); return; }
        Singleton<BackendManager>.Instance.GetUserData(uid, player => done(player));
    }

    /// <summary>
    /// Same order as the applicant check: own fields, identity and ownership, then fresh state,
    /// with the scope and openVersion tested again after the delegate calls.
    /// </summary>
    bool IsMemberProfileCurrent(MemberProfileScope scope)
    {
        if (scope == null || scope != memberProfileScope || !opened || scope.Opening != openVersion) return false;
        (string activeViewer, int activeGeneration) = profileIdentityReader();
        if (activeViewer != scope.Viewer || activeGeneration != scope.Generation || !ownsInteraction(scope.Interaction)) return false;
        GuildMyState state = freshProfileState();
        return ReferenceEquals(scope, memberProfileScope) && opened && scope.Opening == openVersion
            && state?.InGuild == true && state.Guild.GuildId == scope.GuildId
            && state.MembershipEpoch == scope.Epoch && SameProfileRoster(scope, state);
    }
    /// <summary>
    /// Counts must match and each member must be in the roster with the same Epoch; a member whose
    /// Epoch changed, for example after leaving and rejoining, fails the check.
    /// </summary>
    static bool SameProfileRoster(MemberProfileScope scope, GuildMyState state)
    {
        List<GuildMember> members = state?.Guild?.Members;
        if (members == null || members.Count != scope.Roster.Count) return false;
        foreach (GuildMember member in members)
        {
            if (member == null || string.IsNullOrEmpty(member.Uid) || !scope.Roster.TryGetValue(member.Uid, out long epoch)
                || epoch != member.Epoch) return false;
        }
        return true;
    }
    /// <summary>
    /// Keeps the rows and only resets their profile display.
    /// </summary>
    void ClearMemberProfiles()
    {
        memberProfileScope = null;
        memberProfiles?.Clear();
        foreach (GuildMemberItem row in memberRows.Values) if (row != null) row.ResetProfile();
    }
    /// <summary>
    /// Runs every frame; a current scope is left alone, and a stale one is cleared and rebuilt once
    /// fresh state and rows exist.
    /// </summary>
    void RefreshMemberProfilesIfNeeded()
    {
        if (memberProfileScope != null && IsMemberProfileCurrent(memberProfileScope)) return;
        if (memberProfileScope != null) ClearMemberProfiles();
        GuildMyState state = freshProfileState();
        if (state != null && memberRows.Count > 0) RefreshMemberProfiles(state);
    }
    /// <summary>
    /// Builds a member scope when none exists, aborting with no scope on a null member, empty uid
    /// or repeated uid. Then every member row gets a profile: the viewer's from selfProfileReader,
    /// others from the cache. The loop stops as soon as the scope stops being current.
    /// </summary>
    void RefreshMemberProfiles(GuildMyState state)
    {
        if (memberProfileScope != null && !IsMemberProfileCurrent(memberProfileScope)) ClearMemberProfiles();
        if (memberProfileScope == null)
        {
            (string activeViewer, int activeGeneration) = profileIdentityReader();
            if (!opened || string.IsNullOrEmpty(activeViewer) || activeGeneration < 0 || state?.InGuild != true
                || !ReferenceEquals(state, freshProfileState()) || !ownsInteraction(renderedInteraction)) return;
            MemberProfileScope scope = new MemberProfileScope {
                Opening = openVersion, Viewer = activeViewer,
                Generation = activeGeneration, Interaction = renderedInteraction,
                GuildId = state.Guild.GuildId, Epoch = state.MembershipEpoch
            };
            foreach (GuildMember member in state.Guild.Members)
            {
                if (member == null || string.IsNullOrEmpty(member.Uid)
                    || scope.Roster.ContainsKey(member.Uid)) return;
                scope.Roster.Add(member.Uid, member.Epoch);
            }
            memberProfileScope = scope;
            if (memberProfiles == null)
            {
                memberProfiles = new GuildChatProfileCache(LoadMemberProfile);
                memberProfiles.Resolved += ApplyResolvedMemberProfile;
            }
            memberProfiles.Begin(() => IsMemberProfileCurrent(scope));
        }
        MemberProfileScope active = memberProfileScope;
        if (!IsMemberProfileCurrent(active)) return;
        GuildChatProfile self = selfProfileReader(active.Viewer, active.Generation);
        foreach (GuildMember member in state.Guild.Members)
        {
            if (!IsMemberProfileCurrent(active)) return;
            GuildChatProfile profile = member.Uid == active.Viewer
                ? self : memberProfiles.GetOrRequest(member.Uid);
            ApplyResolvedMemberProfile(member.Uid, profile);
        }
    }
    /// <summary>
    /// Loader given to the member cache; stale scope, the viewer's own uid or an unknown uid answer
    /// null, and the reply is rechecked before a profile is built.
    /// </summary>
    void LoadMemberProfile(string uid, Action<GuildChatProfile> done)
    {
        MemberProfileScope scope = memberProfileScope;
        if (!IsMemberProfileCurrent(scope) || uid == scope.Viewer || !scope.Roster.ContainsKey(uid))
        { done(null); return; }
        profileTransport(uid, player =>
        {
            if (!IsMemberProfileCurrent(scope)) { done(null); return; }
            done(GuildChatProfile.FromRemote(uid, player));
        });
    }
    /// <summary>
    /// The row must still be bound to the same uid and roster Epoch, so a row reused for a rejoined
    /// member does not receive the old profile.
    /// </summary>
    void ApplyResolvedMemberProfile(string uid, GuildChatProfile profile)
    {
        MemberProfileScope scope = memberProfileScope;
        if (profile == null || !IsMemberProfileCurrent(scope) || !scope.Roster.TryGetValue(uid, out long epoch))
            return;
        if (!memberRows.TryGetValue(uid, out GuildMemberItem row) || row == null
            || row.BoundUid != uid || row.BoundEpoch != epoch) return;
        row.TryApplyProfile(uid, row.BindingVersion, profile);
    }

    /// <summary>
    /// Templates are hidden so only their clones show; listeners are added once here, not on each
    /// Open. Optional buttons are null-checked while leave and settings are required.
    /// </summary>
    protected override void Init()
    {
        base.Init();
        memberTemplate.gameObject.SetActive(false);
        applicationTemplate.gameObject.SetActive(false);
        leaveButton.onClick.AddListener(ConfirmLeave);
        settingsButton.onClick.AddListener(() => Singleton<PopupManager>.Instance.OpenUnique<PopupGuildSettings>());
        if (attendanceButton != null) attendanceButton.onClick.AddListener(Attend);
        if (guildChatButton != null) guildChatButton.gameObject.SetActive(false);
        if (guildEconomyButton != null) guildEconomyButton.onClick.AddListener(() => OpenEconomyTab(false));
        if (guildShopButton != null) guildShopButton.onClick.AddListener(() => OpenEconomyTab(true));
        if (guildBossButton != null) guildBossButton.onClick.AddListener(() =>
            Singleton<PopupManager>.Instance.OpenUnique<PopupGuildBoss>());
        if (guildRankingButton != null) guildRankingButton.onClick.AddListener(() =>
            Singleton<PopupManager>.Instance.OpenUnique<PopupGuildRanking>());
        foreach (GameObject item in laterSprintObjects)
            if (item != null) { item.SetActive(false); }
    }

    public override void Open()
    {
        Open(null);
    }

    /// <summary>
    /// opened and openVersion are set before rendering so callbacks started during Render see the
    /// new opening. Removing Render before adding it keeps one subscription across repeated opens.
    /// </summary>
    public override void Open(UnityEngine.Events.UnityAction closeCallback)
    {
        base.Open(closeCallback);
        GuildLocalization.LocalizeLabels(gameObject);
        opened = true;
        bossPrefetched = false;
        openVersion++;
        Singleton<GuildManager>.Instance.StateChanged -= Render;
        Singleton<GuildManager>.Instance.StateChanged += Render;
        Render(Singleton<GuildManager>.Instance.State);
        // Render can close the popup (null or no guild), which runs StopObserving and clears
        // opened, so no refresh is started then.
        if (!opened) return;
        RefreshAuthority();
    }

    void Update()
    {
        if (!opened) return;
        // Boss data is kept fresh once per opening, only after fresh in-guild state exists.
        if (!bossPrefetched && Singleton<GuildManager>.Instance.HasFreshState
            && Singleton<GuildManager>.Instance.State?.InGuild == true)
        {
            bossPrefetched = true;
            Singleton<GuildBossManager>.Instance.KeepFresh();
        }
        RefreshMemberProfilesIfNeeded();
        RefreshApplicantProfilesIfNeeded();
        // Economy and shop stay clickable while an economy command is pending, even if state is
        // not fresh.
        if (guildEconomyButton != null)
            guildEconomyButton.interactable = Singleton<GuildManager>.Instance.HasPendingEconomyCommand
                || (Singleton<GuildManager>.Instance.HasFreshState
                && Singleton<GuildManager>.Instance.State?.InGuild == true);
        if (guildShopButton != null)
            guildShopButton.interactable = Singleton<GuildManager>.Instance.HasPendingEconomyCommand
                || (Singleton<GuildManager>.Instance.HasFreshState
                && Singleton<GuildManager>.Instance.State?.InGuild == true);
        // Attendance is re-rendered once per unscaled second so wallet readiness and attendance
        // flags changed elsewhere show within about a second.
        if (Time.unscaledTime >= nextAttendanceRefresh)
        {
            nextAttendanceRefresh = Time.unscaledTime + 1f;
            RenderAttendance(Singleton<GuildManager>.Instance.State);
        }
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshIntervalSeconds;
        // When busy the attempt is skipped, and since nextRefresh was already moved 60 seconds
        // ahead, the next try waits a full interval.
        if (Singleton<GuildManager>.Instance.Busy) return;
        RefreshAuthority();
    }

    /// <summary>
    /// Pushes nextRefresh 60 seconds ahead and asks GuildManager to refresh if its data is older
    /// than that. On success, for the same opening, a positive delay from the manager replaces that
    /// time; otherwise the 60-second schedule stays.
    /// </summary>
    void RefreshAuthority()
    {
        int opening = openVersion;
        nextRefresh = Time.unscaledTime + RefreshIntervalSeconds;
        Singleton<GuildManager>.Instance.RefreshIfOlderThan(
            RefreshIntervalSeconds, (ok, _) =>
            {
                if (!ok || !opened || opening != openVersion) return;
                double delay = Singleton<GuildManager>.Instance.GetAuthoritativeRefreshDelay(RefreshIntervalSeconds);
                if (delay > 0d) nextRefresh = Time.unscaledTime + (float)delay;
            });
    }

    /// <summary>
    /// Teardown runs before the base close.
    /// </summary>
    public override void Close()
    {
        StopObserving();
        base.Close();
    }

    /// <summary>
    /// StopObserving may run several times (Close then OnDisable); each run bumps openVersion
    /// again, which only invalidates more callbacks.
    /// </summary>
    void OnDisable()
    {
        StopObserving();
    }

    void OnDestroy()
    {
        StopObserving();
    }

    /// <summary>
    /// opened and openVersion change first so callbacks fail from here on. Applicant profiles are
    /// cleared before their rows so rows are reset while still tracked; member rows get
    /// ClearProfile before being forgotten.
    /// </summary>
    void StopObserving()
    {
        opened = false;
        openVersion++;
        renderedInteraction = null;
        ClearMemberProfiles();
        ClearApplicantProfiles();
        ClearApplicantRows();
        foreach (GuildMemberItem row in memberRows.Values) if (row != null) row.ClearProfile();
        memberRows.Clear();
        if (Singleton<GuildManager>.HasInstance) Singleton<GuildManager>.Instance.StateChanged -= Render;
        if (Singleton<GuildChatManager>.HasInstance) Singleton<GuildChatManager>.Instance.Changed -= RenderChatPreview;
        chatObservation?.Dispose(); chatObservation = null;
        GuildNickname.Clear(chatPreviewText);
        if (guildCoinItem != null) guildCoinItem.ClearExternalBalance();
    }
    /// <summary>
    /// Rich text is turned off so message contents show as plain text; when no preview is bound, a
    /// fallback text chosen by chat readiness is shown.
    /// </summary>
    void RenderChatPreview()
    {
        if (!opened || chatPreviewText == null) return;
        chatPreviewText.supportRichText = false;
        if (!Singleton<GuildChatManager>.HasInstance)
        {
            GuildNickname.Clear(chatPreviewText);
            return;
        }
        GuildChatManager chat = Singleton<GuildChatManager>.Instance;
        if (!chat.BindLatestPreview(chatPreviewText))
            chatPreviewText.text = chat.Ready ? GuildLocalization.T("길드원에게 첫 인사를 건네보세요.") : GuildLocalization.T("길드 채팅");
    }

    /// <summary>
    /// The callback applies the tab only if the same opening is still live and the interaction
    /// captured at click time is still owned.
    /// </summary>
    void OpenEconomyTab(bool shop)
    {
        latestRequestedShop = shop;
        int opening = openVersion; var interaction = renderedInteraction;
        economyOpener(popup => { if (opened && opening == openVersion && ownsInteraction(interaction)) popup.SelectShop(latestRequestedShop); });
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        Render(Singleton<GuildManager>.Instance.State);
    }

    /// <summary>
    /// Rebuilds the whole view from state. A null state clears profiles and balance and closes the
    /// popup only if an earlier render had captured an interaction. A state outside a guild swaps
    /// to the lobby popup.
    /// </summary>
    void Render(GuildMyState state)
    {
        if (state == null)
        {
            ClearMemberProfiles();
            ClearApplicantProfiles();
            if (guildCoinItem != null) guildCoinItem.ClearExternalBalance();
            bool wasOpened = renderedInteraction != null;
            renderedInteraction = null;
            if (opened && wasOpened) Close();
            return;
        }
        // A newly captured interaction replaces the old one; otherwise the old one is kept only
        // while still owned.
        var owned = Singleton<GuildManager>.Instance.CaptureInteraction();
        if (owned != null) renderedInteraction = owned;
        else if (!Singleton<GuildManager>.Instance.IsInteractionOwner(renderedInteraction)) renderedInteraction = null;
        if (!state.InGuild)
        {
            Close();
            Singleton<PopupManager>.Instance.OpenUnique<PopupGuildLobby>();
            return;
        }
        GuildView guild = state.Guild;
        nameText.text = guild.Name;
        GuildEmblem.Apply(emblemImage, guild.Emblem);
        introText.text = guild.Intro;
        string notice = string.IsNullOrEmpty(guild.Notice)
            ? GuildText.Get("Home/NoNotice") : guild.Notice;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: AutoTransferAt three days ago shows the notice; eight days ago does not.
        if (!string.IsNullOrEmpty(guild.AutoTransferTo)
            && now - guild.AutoTransferAt < AutoTransferNoticeMs)
        {
            GuildMember incoming = guild.Members.Find(
                member => member.Uid == guild.AutoTransferTo);
            // If the new master is not found among members, the name falls back to DisplayName
            // without a nickname and is not formatted with the guild name.
            string target = GuildMemberItem.DisplayName(
                guild.AutoTransferTo, incoming?.Nickname);
            notice = GuildText.Get("Home/AutoTransfer",
                incoming == null ? target : GuildNickname.Format(target, guild.Name)) + "\n" + notice;
        }
        noticeText.text = notice;
        joinTypeText.text = GuildText.Get(guild.RequiresApproval ? "Settings/Approval" : "Settings/Free");
        memberCountText.text = GuildText.Get("Home/Members", guild.MemberCount, guild.MaxMembers);
        // A master who is the only member sees dissolve instead of leave.
        leaveText.text = state.IsMaster && guild.MemberCount <= 1
            ? GuildText.Get("Home/Dissolve") : GuildText.Get("Home/Leave");
        settingsButton.gameObject.SetActive(state.IsOfficer);
        RenderGrowth(state);
        // All old rows go before new ones are made, which also empties applicationRows and
        // memberRows.
        DestroyRows();
        applicationsHeader.gameObject.SetActive(state.IsOfficer);
        applicationsEmptyText.gameObject.SetActive(state.IsOfficer && guild.Applications.Count == 0);
        if (state.IsOfficer)
        {
            applicationsHeader.text = GuildText.Get("Home/Applications", guild.Applications.Count);
            // Applications go right after the empty-text sibling in list order; member rows are
            // appended at the end.
            int firstApplicationIndex = applicationsEmptyText.transform.GetSiblingIndex() + 1;
            foreach (GuildApplication application in guild.Applications)
            {
                GuildApplicationItem row = Instantiate(applicationTemplate, memberRoot);
                row.gameObject.SetActive(true);
                row.transform.SetSiblingIndex(firstApplicationIndex++);
                GuildApplication captured = application;
                row.SetData(captured, now,
                    () =>
                    {
                        // Accept and reject cancel any pending profile request first, so a profile
                        // window for the same row does not open afterwards.
                        InvalidateApplicantProfileRequest();
                        Run(send => Singleton<GuildManager>.Instance.AcceptApplication(captured, send));
                    },
                    () =>
                    {
                        InvalidateApplicantProfileRequest();
                        Run(send => Singleton<GuildManager>.Instance.RejectApplication(captured, send));
                    },
                    () => OpenApplicantProfile(row));
                rows.Add(row.gameObject);
                if (!string.IsNullOrEmpty(captured.ApplicationId))
                    applicationRows[captured.ApplicationId] = row;
            }
        }
        membersHeader.text = GuildText.Get("Home/MembersTitle");
        string current = Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        foreach (GuildMember member in guild.Members)
        {
            GuildMemberItem row = Instantiate(memberTemplate, memberRoot);
            row.gameObject.SetActive(true);
            row.transform.SetAsLastSibling();
            GuildMember captured = member;
            row.SetData(captured, state, current, new GuildMemberItem.Actions
            {
                Kick = () => Confirm(GuildText.Get("Member/KickConfirm",
                        GuildNickname.Format(GuildMemberItem.DisplayName(captured.Uid, captured.Nickname), guild.Name)),
                    send => Singleton<GuildManager>.Instance.Kick(captured, send)),
                ToggleRole = () => Run(send => Singleton<GuildManager>.Instance.SetRole(captured, captured.IsSubmaster ? "member" : "submaster", send)),
                Transfer = () => Confirm(GuildText.Get("Member/TransferConfirm",
                        GuildNickname.Format(GuildMemberItem.DisplayName(captured.Uid, captured.Nickname), guild.Name)),
                    send => Singleton<GuildManager>.Instance.TransferMaster(captured, send)),
                OpenProfile = () => OpenMemberProfile(captured.Uid)
            });
            rows.Add(row.gameObject);
            memberRows[captured.Uid] = row;
        }
        // Profile scopes are refreshed only after the rows exist, since they apply profiles only
        // to rows in the two dictionaries.
        RefreshMemberProfiles(state);
        RefreshApplicantProfiles(state);
    }

    /// <summary>
    /// Only the latest member profile request may open a window.
    /// </summary>
    private int profileOpenGeneration;

    /// <summary>
    /// The viewer's own uid opens straight from the local PlayerData table. Other uids show loading
    /// and fetch remotely; loading is closed for every reply, but the window opens only for the
    /// latest request while the popup is active and the reply's inDate equals the uid.
    /// </summary>
    void OpenMemberProfile(string uid)
    {
        if (string.IsNullOrEmpty(uid)) return;
        int generation = ++profileOpenGeneration;
        if (Singleton<FirebaseAuthManager>.HasInstance
            && uid == Singleton<FirebaseAuthManager>.Instance.UserId)
        {
            PlayerData mine = Singleton<DataManager>.Instance.GetTable<PlayerData>("PlayerData");
            if (mine != null)
                Singleton<PopupManager>.Instance.Open<PopupChatProfile>(popup => popup.SetData(mine));
            return;
        }
        Singleton<PopupManager>.Instance.Loading("", false);
        Singleton<BackendManager>.Instance.GetUserData(
            uid, playerData => {
                Singleton<PopupManager>.Instance.CloseLoading();
                if (generation != profileOpenGeneration || !isActiveAndEnabled) return;
                if (playerData == null || playerData.inDate != uid)
                {
                    Singleton<PopupManager>.Instance.SimpleMessage(
                        TextManager.Get("Popup/Notice/Chat/User_Info/Account/Not_Exist"));
                    return;
                }
                Singleton<PopupManager>.Instance.Open<PopupChatProfile>(popup => popup.SetData(playerData));
            });
    }

    /// <summary>
    /// Each row is deactivated before Destroy, so identity checks that require an active row fail
    /// immediately; member rows get ClearProfile found through GetComponent.
    /// </summary>
    void DestroyRows()
    {
        memberRows.Clear();
        ClearApplicantRows();
        foreach (GameObject row in rows)
        {
            if (row == null) continue;
            GuildMemberItem member = row.GetComponent<GuildMemberItem>();
            if (member != null) member.ClearProfile();
            row.SetActive(false);
            Destroy(row);
        }
        rows.Clear();
    }

    /// <summary>
    /// Without growth state every value shows its unavailable text. expFill gets a 0..1 ratio. The
    /// coin badge gets the wallet only for the fresh current state.
    /// </summary>
    void RenderGrowth(GuildMyState state)
    {
        GuildView guild = state != null ? state.Guild : null;
        bool known = state != null && state.HasGrowthState && guild != null;
        if (levelText != null)
            levelText.text = known ? GuildText.Get("Growth/Level", guild.Level, guild.Grade)
                : GuildText.Get("Growth/Unavailable");
        if (expText != null)
            expText.text = !known ? GuildText.Get("Growth/ExpUnknown")
                : guild.NextLevelExp.HasValue
                ? GuildText.Get("Growth/Exp", Number(guild.Exp), Number(guild.NextLevelExp.Value))
                : GuildText.Get("Growth/MaxExp", Number(guild.Exp));
        if (expFill != null)
        {
            // Example: Exp 250 of 1000 gives 0.25; no next level gives 1; a next level of 0 or
            // less gives 0 so there is no division by zero; 1200 of 1000 is clamped to 1.
            float ratio = !known ? 0f
                : !guild.NextLevelExp.HasValue ? 1f
                : guild.NextLevelExp.Value <= 0 ? 0f
                : Mathf.Clamp01((float)((double)guild.Exp / guild.NextLevelExp.Value));
            Vector2 anchor = expFill.anchorMax;
            anchor.x = ratio;
            expFill.anchorMax = anchor;
        }
        if (guildMTLText != null)
            guildMTLText.text = GuildText.Get("Growth/Coins", known
                ? Number(Singleton<GuildEconomyManager>.Instance.Wallet) : "—");
        // default(long?) is null, so the badge gets no balance unless the rendered state is the
        // manager's current fresh state.
        bool walletFresh = known && Singleton<GuildManager>.HasInstance
            && Singleton<GuildManager>.Instance.HasFreshState
            && ReferenceEquals(state, Singleton<GuildManager>.Instance.State);
        if (guildCoinItem != null)
            guildCoinItem.SetExternalBalance(Chart.CostType.GuildMTL,
                walletFresh ? Singleton<GuildEconomyManager>.Instance.Wallet : default(long?));
        if (dailyExpText != null)
            dailyExpText.text = known && guild.DailyExpCap.HasValue
                ? GuildText.Get("Growth/DailyExp", Number(guild.DailyExpUsed), Number(guild.DailyExpCap.Value))
                : GuildText.Get("Growth/DailyExpPending");
        if (buffsText != null)
        {
            StringBuilder buffText = new StringBuilder();
            if (known)
                foreach (GuildBuff buff in guild.Buffs)
                {
                    if (buffText.Length > 0) buffText.Append('\n');
                    // The format gives 1.5 as "+1.5", -0.25 as "-0.25" and zero as "0", always
                    // with a dot.
                    string value = buff.Value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
                    buffText.Append(GuildText.Get("Growth/Buff", GuildText.BuffName(buff.Stat), value));
                }
            buffsText.text = buffText.Length == 0
                ? GuildText.Get("Growth/NoBuffs") : buffText.ToString();
        }
        if (attendanceRewardText != null) attendanceRewardText.text = GuildText.Get("Attendance/Reward");
        RenderAttendance(state);
    }

    /// <summary>
    /// Status text follows a priority: no growth state, service disabled, retry, stale, already
    /// attended, busy, then ready. For example retry true with stale state shows the retry hint.
    /// </summary>
    void RenderAttendance(GuildMyState state)
    {
        GuildManager guild = Singleton<GuildManager>.Instance;
        bool retry = guild.CanRetryAttendance;
        bool fresh = guild.HasFreshState;
        GuildEconomyManager wallet = Singleton<GuildEconomyManager>.Instance;
        bool busy = !wallet.Ready;
        bool attended = wallet.AttendedToday;
        if (attendanceButton != null)
            attendanceButton.interactable = CanSubmitAttendance(state, fresh, busy, retry, attended);
        string status = state == null || !state.HasGrowthState ? "Growth/Unavailable"
            : !state.Enabled ? "Error/SERVICE_DISABLED"
            : retry ? "Attendance/RetryHint"
            : !fresh ? "Attendance/Stale" : attended ? "Attendance/Complete" : busy ? "Attendance/Busy" : "Attendance/Ready";
        if (attendanceStatusText != null) attendanceStatusText.text = GuildText.Get(status);
        if (attendanceText != null)
            attendanceText.text = GuildText.Get(retry ? "Attendance/Retry"
                : state != null && attended ? "Attendance/Done" : "Attendance/Attend");
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a retry alone allows submitting; otherwise state must
    /// be fresh, not yet attended and the wallet ready.
    /// </summary>
    static bool CanSubmitAttendance(GuildMyState state, bool fresh, bool busy, bool retry, bool attended) =>
        state != null && state.InGuild && state.Enabled && state.HasGrowthState && (retry || fresh && !attended && !busy);

    /// <summary>
    /// Ownership is always required; the current-interaction and entry checks are skipped only on a
    /// retry. The attendance view is redrawn right after sending, and the callback redraws growth
    /// only if the popup, opening and owner are unchanged; this == null is Unity's destroyed-object
    /// test.
    /// </summary>
    void Attend()
    {
        GuildManager guild = Singleton<GuildManager>.Instance;
        if (!opened || !guild.IsInteractionOwner(renderedInteraction)) return;
        if (!guild.CanRetryAttendance && (!GuildManager.CanShowEntry() || !guild.IsInteractionCurrent(renderedInteraction))) return;
        int opening = openVersion; var owner = renderedInteraction;
        GuildEconomyManager wallet = Singleton<GuildEconomyManager>.Instance;
        if (!CanSubmitAttendance(guild.State, guild.HasFreshState, !wallet.Ready,
            guild.CanRetryAttendance, wallet.AttendedToday)) return;
        guild.Attend((ok, error) =>
        {
            if (this == null || !opened || opening != openVersion
                || !guild.IsInteractionOwner(owner)) return;
            RenderGrowth(guild.State);
            if (!ok) Singleton<PopupManager>.Instance.SimpleMessage(error);
        });
        RenderAttendance(guild.State);
    }

    /// <summary>
    /// Example: 1234567 becomes "1,234,567".
    /// </summary>
    static string Number(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sends only while the rendered interaction is current. Only a failure is reported, and only
    /// if the popup, opening and interaction owner are unchanged when the reply arrives.
    /// </summary>
    void Run(Action<Action<bool, string>> send)
    {
        if (!opened || !GuildManager.CanShowEntry() || !Singleton<GuildManager>.Instance.IsInteractionCurrent(renderedInteraction)) return;
        int opening = openVersion; var interaction = renderedInteraction;
        send((ok, error) =>
        {
            if (this != null && opened && opening == openVersion && Singleton<GuildManager>.Instance.IsInteractionOwner(interaction) && !ok)
                Singleton<PopupManager>.Instance.SimpleMessage(error);
        });
    }

    /// <summary>
    /// Asks first, then calls Run if the user confirmed and the opening and interaction are still
    /// current; Run repeats its own checks.
    /// </summary>
    void Confirm(string message, Action<Action<bool, string>> send)
    {
        if (!opened || !GuildManager.CanShowEntry() || !Singleton<GuildManager>.Instance.IsInteractionCurrent(renderedInteraction)) return;
        int opening = openVersion; var interaction = renderedInteraction;
        confirmationPrompt(message, confirm =>
        {
            if (this != null && opened && opening == openVersion && confirm && Singleton<GuildManager>.Instance.IsInteractionCurrent(interaction))
                Run(send);
        });
    }

    /// <summary>
    /// A master with other members must transfer first and gets an error; a master alone is asked
    /// to dissolve and others are asked to leave.
    /// </summary>
    void ConfirmLeave()
    {
        GuildMyState state = Singleton<GuildManager>.Instance.State;
        if (state == null || !state.InGuild) return;
        if (state.IsMaster && state.Guild.MemberCount > 1)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(
                GuildText.Error("MASTER_TRANSFER_REQUIRED"));
            return;
        }
        string message = state.IsMaster
            ? GuildText.Get("Home/DissolveConfirm") : GuildText.Get("Home/LeaveConfirm");
        Confirm(message, send =>
            Singleton<GuildManager>.Instance.Leave(send));
    }
}
