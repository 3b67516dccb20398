/*
 * Resolves guild names for on-screen nickname labels by sending uids to the getGuildNicknameTags
 * cloud function and caching the answers per signed-in account. Labels register and unregister
 * themselves. Update runs at most every quarter second: it drops inactive labels and re-renders
 * the rest, and when no request is in flight it gathers up to 50 uncached uids into one request.
 * Complete validates the response, then stores names for 60 seconds or defers uids with a backoff,
 * while ObserveState seeds entries for the player's own guild from GuildManager. A revision
 * counter and a request serial make results from an earlier account, storage scope or timed-out
 * request drop silently.
 */
using Firebase;
using Firebase.Auth;
using Firebase.Functions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Crow.Guild
{
    /// <summary>Application-lifetime live guild-name cache shared by every
    /// guild nickname presentation. Only uids are transmitted; a 60-second
    /// account-scoped cache coalesces all visible labels into one 50-uid
    /// request. An identity change clears the cache synchronously.</summary>
    public sealed class GuildNicknameResolver : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Until-times are in seconds of the injected clock. A resolved name is refetched after
        /// CacheSeconds, and a pending or generically failed uid after RetrySeconds. The other two
        /// are longer backoffs handed out by FailureBackoffSeconds.
        /// </summary>
        const double CacheSeconds = 60, RetrySeconds = 10;
        const double EndpointBlockedSeconds = 600, RateLimitedSeconds = 60;
        /// <summary>
        /// The single live resolver: EnsureRunning creates it, OnDestroy clears it, and the static
        /// Register and Unregister act on it.
        /// </summary>
        static GuildNicknameResolver instance;
        /// <summary>
        /// Every label currently asking for a name; Update prunes destroyed or disabled ones.
        /// </summary>
        readonly HashSet<GuildNicknameLabel> labels =
            new HashSet<GuildNicknameLabel>();
        /// <summary>
        /// Per-uid cache keyed by exact uid text and bounded by Capacity; it is wiped whenever the
        /// identity or storage scope changes.
        /// </summary>
        readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Uids whose entries were written from local guild state, so ObserveState can remove
        /// exactly those when the state changes.
        /// </summary>
        readonly HashSet<string> localMembers =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch list reused by Update and AddWanted to collect the uids for the next request.
        /// </summary>
        readonly List<string> batch = new List<string>();
        string account;
        /// <summary>
        /// Starts at -1, the value ReadIdentity returns for no identity, so a first RefreshIdentity
        /// with nobody signed in and no GuildManager counts as unchanged.
        /// </summary>
        int accountGeneration = -1;
        string storageGeneration;
        /// <summary>
        /// revision invalidates answers to earlier requests; requestSerial numbers each request;
        /// activeRequest holds the serial in flight, with 0 meaning none.
        /// </summary>
        long revision, requestSerial, activeRequest;
        /// <summary>
        /// MaxBatch caps the uids per request; Capacity caps cache entries, and past it new uids
        /// are not stored.
        /// </summary>
        const int MaxBatch = 50, Capacity = 512;
        /// <summary>
        /// A name stays displayable this long past its ShowUntil, so a name fetched at time t stays
        /// on screen until t+120 even if every refresh fails.
        /// </summary>
        const double StaleGraceSeconds = 60;
        /// <summary>
        /// deadline is when the in-flight request is treated as lost, nextRequest the earliest time
        /// for another request, and nextTick the next Update pass.
        /// </summary>
        double deadline, nextRequest, nextTick;
        /// <summary>
        /// GuildManager whose StateChanged event is subscribed; it is picked up lazily in Update
        /// and unsubscribed in OnDestroy.
        /// </summary>
        GuildManager observedManager;
        /// <summary>
        /// Last state seen by ObserveState, compared by reference so a repeated notification with
        /// the same object does nothing.
        /// </summary>
        GuildMyState observedState;
        /// <summary>
        /// Every method reads time, identity and the network call through these delegates; the
        /// default clock is real time since startup, so timeScale does not slow expiry.
        /// </summary>
        Func<double> clock = () => UnityEngine.Time.realtimeSinceStartupAsDouble;
        Func<(string Id, int Generation)> identityReader = ReadIdentity;
        /// <summary>
        /// Sends the payload and reports either the JSON result or a failure reason; a null error
        /// gives a null reason, which Update's callback turns into FAULTED.
        /// </summary>
        Action<Dictionary<string, object>, Action<JObject>, Action<string>>
            transport = (payload, success, failure) =>
        {
            Singleton<FirebaseFunctionsManager>.Instance.CallGuild(
                "getGuildNicknameTags", payload, success,
                error => failure(error != null ? error.Reason : null));
        };

        /// <summary>
        /// Creates the resolver at most once, on a GameObject kept across scene loads; does nothing
        /// outside play mode or while the application is quitting.
        /// </summary>
        internal static void EnsureRunning()
        {
            if (instance != null || !UnityEngine.Application.isPlaying ||
                UnityEngine.Application.exitCancellationToken
                    .IsCancellationRequested) return;
            var host = new UnityEngine.GameObject("GuildNicknameResolver");
            instance = host.AddComponent<GuildNicknameResolver>();
            UnityEngine.Object.DontDestroyOnLoad(host);
        }

        /// <summary>
        /// RefreshIdentity runs before the first render so that cache entries from a previous
        /// account are never shown; calls before EnsureRunning are ignored.
        /// </summary>
        internal static void Register(GuildNicknameLabel label)
        {
            if (!UnityEngine.Application.isPlaying || instance == null) return;
            instance.labels.Add(label);
            instance.RefreshIdentity();
            instance.Render(label);
        }

        internal static void Unregister(GuildNicknameLabel label)
        {
            if (instance != null) instance.labels.Remove(label);
        }

        /// <summary>
        /// Returns (null, -1) when either manager is missing, when GuildChatProfile reports the uid
        /// and generation as not loaded, when the default Firebase app's project id differs from
        /// the expected one, or when reading the options throws. A null account turns off all name
        /// display in Render.
        /// </summary>
        static (string Id, int Generation) ReadIdentity()
        {
            if (!Singleton<FirebaseAuthManager>.HasInstance ||
                !Singleton<FirebaseUserDataManager>.HasInstance)
                return (null, -1);
            var id = Singleton<FirebaseAuthManager>.Instance.UserId;
            var generation = Singleton<FirebaseUserDataManager>
                .Instance.AccountDataGeneration;
            if (!GuildChatProfile.IsLoadedIdentity(id, generation))
                return (null, -1);
            try
            {
                var options = FirebaseApp.GetInstance(
                    FirebaseApp.DefaultName).Options;
                if (options == null || options.ProjectId != "example-project-id")
                    return (null, -1);
            }
            catch (Exception) { return (null, -1); }
            return (id, generation);
        }

        /// <summary>
        /// Any change in account, account generation or GuildManager storage generation bumps
        /// revision and abandons the in-flight request. It also holds the next request off for 0.15
        /// s and wipes the cache, local members and observed state, so nothing from the old scope
        /// survives, and then blanks every label.
        /// </summary>
        void RefreshIdentity()
        {
            var current = identityReader();
            var scopeGeneration = Singleton<GuildManager>.HasInstance
                ? Singleton<GuildManager>.Instance.StorageGeneration : null;
            if (account == current.Id &&
                accountGeneration == current.Generation &&
                storageGeneration == scopeGeneration) return;
            account = current.Id;
            accountGeneration = current.Generation;
            storageGeneration = scopeGeneration;
            ++revision;
            activeRequest = 0;
            nextRequest = clock() + .15;
            entries.Clear();
            localMembers.Clear();
            observedState = null;
            foreach (var label in labels)
                if (label != null) label.Render(null, null);
        }

        void Update()
        {
            var now = clock();
            // Throttles the whole pass to once per 0.25 s, about one frame in fifteen at 60 fps.
            if (now < nextTick) return;
            nextTick = now + .25;
            RefreshIdentity();
            if (observedManager == null && Singleton<GuildManager>.HasInstance)
            {
                observedManager = Singleton<GuildManager>.Instance;
                observedManager.StateChanged += ObserveState;
            }
            labels.RemoveWhere(label => label == null || !label.isActiveAndEnabled);
            foreach (var label in labels) Render(label);
            // Without an account or any label there is nothing to fetch.
            if (string.IsNullOrEmpty(account) || labels.Count == 0) return;
            // A request past its 35 s deadline is abandoned: clearing activeRequest lets a new
            // request go out and makes any late callback fail the serial check in Complete.
            if (activeRequest != 0 && now >= deadline)
            {
                ++revision;
                activeRequest = 0;
            }
            if (activeRequest != 0 || now < nextRequest) return;
            batch.Clear();
            // Deduplicates uids across labels, including a uid shown both as one label's primary
            // and another's second.
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var label in labels)
            {
                AddWanted(label.Uid, wanted, now);
                AddWanted(label.SecondUid, wanted, now);
                // Stops once 50 uids are collected; the remaining labels wait for a later request,
                // at least 3.1 s on.
                if (batch.Count == MaxBatch) break;
            }
            if (batch.Count == 0) return;
            // When the cache is full, entries for uids that no label shows are evicted before
            // sending, to make room for the answers.
            if (entries.Count >= Capacity)
            {
                var visible = new HashSet<string>(StringComparer.Ordinal);
                foreach (var label in labels)
                {
                    if (!string.IsNullOrEmpty(label.Uid))
                        visible.Add(label.Uid);
                    if (!string.IsNullOrEmpty(label.SecondUid))
                        visible.Add(label.SecondUid);
                }
                var stale = new List<string>();
                foreach (var pair in entries)
                    if (!visible.Contains(pair.Key)) stale.Add(pair.Key);
                foreach (var uid in stale) entries.Remove(uid);
            }
            // Copies the batch, because batch is reused by later passes while the callbacks still
            // need this request's uids.
            var requested = batch.ToArray();
            // The callbacks capture the serial and the revision so that Complete can reject
            // answers that are late or belong to an older scope.
            var request = ++requestSerial;
            var version = revision;
            activeRequest = request;
            deadline = now + 35;
            nextRequest = now + 3.1;
            // A transport that throws synchronously is treated as a failed request and gets the
            // same backoff.
            try
            {
                transport(
                    new Dictionary<string, object>{["uids"] = requested},
                    json => Complete(request, version, requested, json, null),
                    reason => Complete(request, version, requested,
                        null, reason ?? "FAULTED"));
            }
            catch (Exception) { Complete(request, version, requested,
                null, "FAULTED"); }
        }

        /// <summary>
        /// Skips a uid when the batch is full, when the uid is invalid or already considered this
        /// pass, or when its entry's Until is still ahead. Deferred entries carry an Until too, so
        /// a backed-off uid waits for its retry time.
        /// </summary>
        void AddWanted(string uid, HashSet<string> wanted, double now)
        {
            if (batch.Count >= MaxBatch || !ValidUid(uid) || !wanted.Add(uid))
                return;
            if (entries.TryGetValue(uid, out var cached) && now < cached.Until)
                return;
            batch.Add(uid);
        }

        /// <summary>
        /// Accepts 1 to 128 characters of ASCII letters, digits, underscore and hyphen, and rejects
        /// the names constructor, prototype and __proto__.
        /// </summary>
        static bool ValidUid(string uid)
        {
            if (string.IsNullOrEmpty(uid) || uid.Length > 128 ||
                uid == "constructor" || uid == "prototype" || uid == "__proto__")
                return false;
            foreach (var c in uid)
            {
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') &&
                    (c < '0' || c > '9') && c != '_' && c != '-') return false;
            }
            return true;
        }

        void Complete(long request, long version, string[] requested,
            JObject json, string failureReason)
        {
            // Unity's overloaded comparison makes a destroyed resolver equal null, so a callback
            // arriving after destruction does nothing.
            if (this == null) return;
            // Runs first so that an identity change since sending bumps revision, and the version
            // check below then drops this result.
            RefreshIdentity();
            // Only the request still in flight may complete; a timed-out or superseded one is
            // ignored.
            if (activeRequest != request) return;
            activeRequest = 0;
            if (version != revision || string.IsNullOrEmpty(account)) return;
            var now = clock();
            // Names are parsed only when GuildStorageScope accepts the response for the current
            // storage generation; any rejection is handled as a failure.
            Dictionary<string, string> names =
                GuildStorageScope.IsReadyResponse(json, storageGeneration) ?
                Parse(json, requested) : null;
            var pending = names != null ? ParsePending(json, requested) : null;
            if (names == null)
            {
                // With no transport reason, a string code in the response body picks the backoff.
                // For example, code RATE_LIMIT holds nextRequest and every requested uid off for
                // 60 s, while an unknown code gives 10 s.
                if (failureReason == null && json != null &&
                    json["code"]?.Type == Newtonsoft.Json.Linq.JTokenType.String)
                    failureReason = (string)json["code"];
                var backoff = FailureBackoffSeconds(failureReason);
                // Math.Max keeps a longer wait that is already set.
                nextRequest = Math.Max(nextRequest, now + backoff);
                foreach (var uid in requested) Defer(uid, now + backoff);
            }
            else
            {
                // Uids the server marks pending are retried after 10 s, and all others are cached
                // for 60 s, with null meaning no guild. names[uid] cannot miss, because Parse
                // succeeded only if it covers every requested uid.
                foreach (var uid in requested)
                {
                    if (pending != null && pending.Contains(uid))
                        Defer(uid, now + RetrySeconds);
                    else Remember(uid, names[uid], now + CacheSeconds);
                }
            }
            foreach (var label in labels)
                if (label != null) Render(label);
        }

        /// <summary>
        /// Sets both freshness and display time to until; a new uid is dropped when the cache is at
        /// Capacity, while an existing one is always overwritten.
        /// </summary>
        void Remember(string uid, string name, double until)
        {
            if (entries.Count >= Capacity && !entries.ContainsKey(uid)) return;
            entries[uid] = new Entry {
                Name = name, Until = until, ShowUntil = until
            };
        }

        /// <summary>
        /// Moves only the retry time of an existing entry, keeping its name and ShowUntil so the
        /// old name stays visible within the grace period. A new entry is created with no name and
        /// a ShowUntil of 0.
        /// </summary>
        void Defer(string uid, double retryAt)
        {
            if (entries.TryGetValue(uid, out var cached)) cached.Until = retryAt;
            else if (entries.Count < Capacity) entries[uid] = new Entry
                { Name = null, Until = retryAt, ShowUntil = 0 };
        }

        /// <summary>Maps a failure reason to a backoff: reasons that make the
        /// endpoint unavailable block for ten minutes, rate limits for one
        /// minute, and every other failure retries after ten seconds.</summary>
        public static double FailureBackoffSeconds(string reason)
        {
            switch (reason)
            {
                case "NotFound": case "Unimplemented":
                case "FailedPrecondition": case "PermissionDenied":
                case "Unauthenticated":
                case "NOT_AVAILABLE":
                case "INVALID_CALL":
                case "NO_ACCOUNT":
                case "SERVICE_DISABLED":
                case "ACCOUNT_RETIRED":
                    return EndpointBlockedSeconds;
                case "ResourceExhausted": case "RATE_LIMIT":
                    return RateLimitedSeconds;
                default: return RetrySeconds;
            }
        }

        public static HashSet<string> ParsePending(JObject json, string[] requested)
        {
            // Returns null when there is no tags array or nothing is pending. Malformed rows are
            // skipped here because Complete calls this only after Parse has accepted the same
            // response.
            if (!(json?["tags"] is JArray tags) || requested == null) return null;
            var wanted = new HashSet<string>(requested, StringComparer.Ordinal);
            HashSet<string> pending = null;
            foreach (var raw in tags)
            {
                if (!(raw is JObject tag) || tag["uid"]?.Type !=
                        Newtonsoft.Json.Linq.JTokenType.String) continue;
                if (tag["pending"] is JToken flag && flag.Type ==
                        Newtonsoft.Json.Linq.JTokenType.Boolean &&
                        (bool)flag && wanted.Contains((string)tag["uid"]))
                    (pending ?? (pending = new HashSet<string>(
                        StringComparer.Ordinal))).Add((string)tag["uid"]);
            }
            return pending;
        }

        /// <summary>Validates one getGuildNicknameTags response. A present
        /// name is the guild name; null is silently not in a guild. The
        /// result includes every requested uid exactly once.</summary>
        public static Dictionary<string, string> Parse(
            JObject json, string[] requested)
        {
            // Rejects the whole response unless the tags array has one row per requested uid and
            // the request holds 1 to 50 distinct, valid uids.
            if (!(json?["tags"] is JArray tags) || requested == null ||
                requested.Length == 0 || requested.Length > MaxBatch ||
                tags.Count != requested.Length) return null;
            var wanted = new HashSet<string>(requested, StringComparer.Ordinal);
            if (wanted.Count != requested.Length) return null;
            foreach (var uid in requested)
                if (!ValidUid(uid)) return null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var raw in tags)
            {
                if (!(raw is JObject tag) || tag["uid"]?.Type !=
                        Newtonsoft.Json.Linq.JTokenType.String) return null;
                var uid = (string)tag["uid"];
                var name = tag["guildName"];
                // Each tag's uid must be requested and not yet seen, and guildName must be present
                // as a string or JSON null. With equal counts and duplicates refused, this is what
                // guarantees that the request is fully covered.
                if (!wanted.Contains(uid) || result.ContainsKey(uid) ||
                    name == null || (name.Type != Newtonsoft.Json.Linq.JTokenType.String &&
                        name.Type != Newtonsoft.Json.Linq.JTokenType.Null))
                    return null;
                string value = name.Type ==
                    Newtonsoft.Json.Linq.JTokenType.String ? (string)name : null;
                // A name must be non-blank, at most 64 characters and free of control characters;
                // one bad name rejects the batch.
                if (value != null && (string.IsNullOrWhiteSpace(value) ||
                    value.Length > 64)) return null;
                if (value != null)
                    foreach (var c in value)
                        if (char.IsControl(c)) return null;
                result.Add(uid, value);
            }
            return result;
        }

        /// <summary>
        /// Replaces the entries seeded from the previous guild state with new ones valid for 60 s.
        /// The account gets its guild name, or null when it is not in a guild, and each member of
        /// that guild gets the guild name. Nothing is seeded without an account, a state, or fresh
        /// manager data. The revision bump makes the answer to any request in flight be dropped.
        /// </summary>
        void ObserveState(GuildMyState state)
        {
            RefreshIdentity();
            if (ReferenceEquals(state, observedState)) return;
            observedState = state;
            ++revision;
            foreach (var uid in localMembers) entries.Remove(uid);
            localMembers.Clear();
            if (string.IsNullOrEmpty(account) || state == null ||
                observedManager == null || !observedManager.HasFreshState) return;
            var until = clock() + CacheSeconds;
            localMembers.Add(account);
            entries[account] = new Entry { Name = state.InGuild ?
                state.Guild.Name : null, Until = until,
                ShowUntil = until };
            if (!state.InGuild) return;
            foreach (var member in state.Guild.Members)
            {
                localMembers.Add(member.Uid);
                entries[member.Uid] = new Entry { Name = state.Guild.Name,
                    Until = until, ShowUntil = until };
            }
        }

        /// <summary>
        /// The primary name comes from a displayable cache entry for Uid; failing that, it comes
        /// from the player's own fresh guild state when the label's GuildId matches it. The second
        /// name comes only from the cache, and both stay null without an account.
        /// </summary>
        void Render(GuildNicknameLabel label)
        {
            string name = null;
            if (!string.IsNullOrEmpty(account))
            {
                if (!string.IsNullOrEmpty(label.Uid) &&
                    entries.TryGetValue(label.Uid, out var resolved) &&
                    clock() < resolved.ShowUntil + StaleGraceSeconds)
                    name = resolved.Name;
                else if (!string.IsNullOrEmpty(label.GuildId) &&
                    observedManager != null && observedManager.HasFreshState &&
                    observedManager.State?.InGuild == true &&
                    observedManager.State.Guild.GuildId == label.GuildId)
                    name = observedManager.State.Guild.Name;
            }
            string teammate = null;
            if (!string.IsNullOrEmpty(account) &&
                !string.IsNullOrEmpty(label.SecondUid) &&
                entries.TryGetValue(label.SecondUid, out var secondEntry) &&
                clock() < secondEntry.ShowUntil + StaleGraceSeconds)
                teammate = secondEntry.Name;
            label.Render(name, teammate);
        }

        void OnDestroy()
        {
            // Unsubscribes from the manager, and releases the static slot only if it still points
            // at this instance.
            if (observedManager != null) observedManager.StateChanged -=
                ObserveState;
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Until decides when the uid is fetched again; ShowUntil plus the grace period decides how
        /// long Name may be displayed.
        /// </summary>
        sealed class Entry { public string Name; public double Until;
            public double ShowUntil; }
    }
}
