/*
 * Runs the global in-game chat over Firebase Realtime Database. Init loads the account's block
 * list, then JoinChannels asks a server function for a channel and JoinChannelCoroutine reads the
 * latest 100 messages and subscribes to new ones through ChildAdded. Incoming messages are
 * deduplicated by push key, passed to the main thread, stored per channel and appended to
 * currentChatDatas, while player data is fetched per uid and patched into those entries when it
 * arrives. Sending and reporting go through server functions; blocks are kept locally, saved to
 * the database and mirrored to PlayerPrefs. Generation counters let Dispose and rebinding discard
 * callbacks from earlier joins or loads.
 */
using Firebase.Database;
using Firebase;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using User;
using UnityEngine;
using UnityEngine.Events;

public class BackendChatManagerV2 : Singleton<BackendChatManagerV2>
{
    // ── GM Detection ─────────────────────────────────────────────────
    [SerializeField] private string[] gmNicknames;
    [Serializable]
    private class RankColor { public int minRank; public int maxRank; public string colorCode; }
    [SerializeField] private RankColor[] rankColors;
    public bool IsGM(string nickname) =>
        gmNicknames != null && gmNicknames.Contains(nickname);

    /// <summary>랭크에 해당하는 RGB 색상 코드 반환</summary>
    public string GetRankColor(int rank)
    {
        // Same lookup as the wrapper class: inclusive ranges, overlapping rows make
        // SingleOrDefault throw, and no match gives "#ffffff".
        var info = rankColors?.SingleOrDefault(x => x.minRank <= rank && x.maxRank >= rank);
        return info?.colorCode ?? "#ffffff";
    }
    // ===============================================================
    // 1. Constants
    // ===============================================================

    private const string GlobalChannelGroupName = "global";
    /// <summary>
    /// Upper bound for _blockedUsers, enforced in Block and by the Take in SanitizeBlockedUsers.
    /// </summary>
    public const int MaxBlockCount = 50;
    /// <summary>
    /// TryNormalizeMessage rejects text above 40 text elements or 160 UTF-8 bytes after
    /// normalization, and raw input above 1024 UTF-16 units before any normalization work.
    /// </summary>
    public const int MaxMessageLength = 40;
    public const int MaxMessageUtf8Bytes = 160;
    public const int MaxRawMessageUtf16Units = 1024;
    /// <summary>
    /// Seconds between sends; also applied on every channel join, so sending is refused for 1.2 s
    /// after joining.
    /// </summary>
    public const float CoolTime = 1.2f;
    /// <summary>
    /// Delay before Update retries JoinChannels after an assignment fails or names no channel.
    /// </summary>
    private const float ChannelJoinRetryInterval = 10f;
    /// <summary>
    /// Separator of the old PlayerPrefs format, a plain nickname list, read only by
    /// LoadLocalBlockCache.
    /// </summary>
    public const string BlockSplitChar = "|";
    private const string ChatBlockDataPath = "ChatBlockData";
    /// <summary>
    /// Number of recent messages read on join and the cap on currentChatDatas; stored channel
    /// messages keep up to MaxRetainedMessages instead.
    /// </summary>
    private const int maxChat = 100;

    // ===============================================================
    // 2. Firebase DB 참조 & 채널 상태
    // ===============================================================

    private DatabaseReference dbRef;
    /// <summary>
    /// Holds the query carrying the ChildAdded subscription; DetachChannelListener must unsubscribe
    /// from this same object.
    /// </summary>
    private Query globalChatRef;

    // ── 초기화/전송 상태 ─────────────────────────────────────────────

    private bool _isInitialized;
    /// <summary>
    /// True only across the block-list load in Init; ReInitialize treats it as an initialization
    /// already in flight.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// True from the send request until either server callback; _cooltime counts down in Update.
    /// </summary>
    private bool _isSending;
    /// <summary>
    /// Prevents overlapping join requests; stays true until the assignment callback or the bind
    /// coroutine finishes.
    /// </summary>
    private bool _isJoiningChannel;
    private float _cooltime;
    private float _channelJoinRetryTimer;
    /// <summary>
    /// Incremented by Dispose and by each new channel bind; callbacks capture the value they
    /// started with and return when it no longer matches, so a late reply from an earlier join or a
    /// disposed session changes nothing.
    /// </summary>
    private int _joinGeneration;

    // ── 로딩된 메시지 키 캐시 (응답 왕복 없이 중복 방지) ────────────
    private HashSet<string> _loadedKeys = new HashSet<string>();
    /// <summary>
    /// Sequence number given to each parsed message and reset on every join; it is the key of
    /// _msgKeyMap and of the ChatList entries used for reporting.
    /// </summary>
    private ulong _nextMessageIndex;

    // 클라이언트에는 현재 채널의 최근 메시지만 유지한다.
    private const int MaxRetainedMessages = 300;
    /// <summary>
    /// Cap on remembered push keys; RememberLoadedKey forgets the oldest first, so a key older than
    /// the last 1000 would pass the duplicate check again.
    /// </summary>
    private const int MaxRetainedLoadedKeys = 1000;

    // ── 채팅 메시지 원본 키 맵 (Report 역참조용) ────────────────────
    // key: MessageInfo.Index, value: { pushKey, uid }
    private Dictionary<ulong, (string pushKey, string uid)> _msgKeyMap = new Dictionary<ulong, (string, string)>();
    /// <summary>
    /// Insertion order of _loadedKeys, used only to pick which key to evict.
    /// </summary>
    private readonly Queue<string> _loadedKeyOrder = new Queue<string>();

    // ── 채널 상태 ────────────────────────────────────────────────────
    public ChannelInfo GlobalChannelInfo;
    /// <summary>
    /// Group name to channel name to ChannelInfo; OnChatMessage resolves messages through it and
    /// drops those whose channel is not here.
    /// </summary>
    private Dictionary<string, Dictionary<string, ChannelInfo>> _channelInfoDict = new Dictionary<string, Dictionary<string, ChannelInfo>>();
    public List<ChannelInfo> ChannelInfos { get; } = new List<ChannelInfo>();

    // ── 표시 중인 채팅 데이터 ───────────────────────────────────────
    public List<ChatList.Data> currentChatDatas = new List<ChatList.Data>();

    // ===============================================================
    // 3. 로컬 필터 캐시
    // ===============================================================

    private readonly List<BlockedUser> _blockedUsers = new List<BlockedUser>();

    /// <summary>
    /// Entries with an empty uid are older records that identify the user by nickname alone.
    /// </summary>
    [Serializable]
    public class BlockedUser
    {
        public string uid;
        public string nickname;
    }

    [Serializable]
    private class BlockedUserPayload
    {
        public List<BlockedUser> users = new List<BlockedUser>();
    }

    /// <summary>
    /// Deserialized from the JSON body of a SYSTEM message and passed to
    /// PopupManager.SystemMessage.
    /// </summary>
    public struct SystemMessageData
    {
        public string frameColor;
        public string textColor;
        public int showDuration;
        public int repeatCount;
        public string textKey;
        public string textParam1;
        public string textParam2;
    }

    // ===============================================================
    // 4. UI 이벤트
    // ===============================================================

    public System.Action<MessageInfo> MessageReceived;
    public System.Action ChannelJoined;
    public System.Action BlockListChanged;

    // ===============================================================
    // 2. 초기화
    // ===============================================================

    /// <summary>Firebase DB 연결 + 채널 입장</summary>
    public IEnumerator Init()
    {
        // Leaves every flag untouched when already running or finished, so repeated calls never
        // attach a second listener.
        if (_isInitializing || _isInitialized) yield break;

        // 테스트/로컬 시뮬레이터처럼 인증되지 않은 상태에서는 Firebase 리스너를 붙이지 않는다.
        // (_isInitializing이 true로 남으면 로그인 후 재초기화도 차단됨)
        if (!FirebaseAuthManager.HasInstance || !FirebaseAuthManager.Instance.IsLoggedIn) yield break;

        // The flag is raised only after the login check, so an early exit for a logged-out user
        // leaves later calls free to try again.
        _isInitializing = true;

        // Firebase DB 연결
        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
        // The block list is loaded before joining, so blocked senders are filtered from the first
        // rendered history.
        yield return LoadBlockedUsersCoroutine();

        _isInitializing = false;
        _isInitialized = true;
        Debug.Log("[BackendChatManagerV2] Initialized (Firebase)");

        // 채널 입장
        JoinChannels();
    }

    /// <summary>
    /// 로그인 재초기화. 중복 호출되어도 채팅 Firebase 리스너가 다시 붙지 않도록 막는다.
    /// </summary>
    public void ReInitialize(Action onComplete = null)
    {
        // While Init is in progress the callback runs at once and nothing restarts, so the running
        // initialization is not torn down.
        if (_isInitializing)
        {
            onComplete?.Invoke();
            return;
        }

        // Dispose must come first, because Init returns early while _isInitialized is still true.
        Dispose();
        StartCoroutine(ReInitializeCoroutine(onComplete));
    }

    private IEnumerator ReInitializeCoroutine(Action onComplete)
    {
        yield return Init();
        onComplete?.Invoke();
    }

    // ===============================================================
    // 3. 연결 상태 & Update
    // ===============================================================

    /// <summary>외부에서 참조하는 연결 상태 프로퍼티</summary>
    public bool IsConnect => _isInitialized;

    /// <summary>
    /// Cooldown counts down in scaled time, so it slows or stops with Time.timeScale; the rejoin
    /// timer uses unscaled time and only runs while initialized, not joining and without a channel.
    /// </summary>
    private void Update()
    {
        if (_isInitialized && _cooltime > 0f)
        {
            _cooltime -= Time.deltaTime;
        }

        if (!_isInitialized || _isJoiningChannel || GlobalChannelInfo != null)
        {
            return;
        }

        _channelJoinRetryTimer -= Time.unscaledDeltaTime;
        // Example: after a failed assignment the timer is 10, so at a steady 60 fps JoinChannels
        // is tried again about 600 frames later.
        if (_channelJoinRetryTimer <= 0f)
        {
            JoinChannels();
        }
    }

    // ===============================================================
    // 4. 채널 입장
    // ===============================================================

    private string MyUid => FirebaseAuthManager.Instance.UserId;
    private string MyNickname => FirebaseAuthManager.Instance.Nickname;

    /// <summary>
    /// Asks the server function for a channel; the reply either refreshes the current channel's
    /// counters or starts JoinChannelCoroutine for a different channel, and a failure schedules a
    /// retry through Update.
    /// </summary>
    public void JoinChannels()
    {
        if (!_isInitialized || _isJoiningChannel) return;

        _isJoiningChannel = true;
        int requestGeneration = _joinGeneration;
        FirebaseFunctionsManager.Instance.JoinChatChannel(
            assignment =>
            {
                // Replies arriving after Dispose or after a newer bind are ignored;
                // _isJoiningChannel was already reset by whoever changed the generation.
                if (!_isInitialized || requestGeneration != _joinGeneration) return;
                if (assignment == null || string.IsNullOrEmpty(assignment.channelId))
                {
                    _isJoiningChannel = false;
                    _channelJoinRetryTimer = ChannelJoinRetryInterval;
                    return;
                }

                // Same channel id as the one bound: only membership figures and lease change, so
                // the listener and message list stay as they are.
                if (GlobalChannelInfo != null
                    && string.Equals(GlobalChannelInfo.ChannelId, assignment.channelId, StringComparison.Ordinal))
                {
                    GlobalChannelInfo.MemberCount = assignment.memberCount;
                    GlobalChannelInfo.MaxMembers = assignment.maxMembers;
                    GlobalChannelInfo.LeaseExpiresAt = assignment.leaseExpiresAt;
                    _isJoiningChannel = false;
                    return;
                }

                // Incrementing here makes any bind coroutine still running for a previous
                // assignment stop at its generation check.
                int bindGeneration = ++_joinGeneration;
                StartCoroutine(JoinChannelCoroutine(assignment, bindGeneration));
            },
            error =>
            {
                if (!_isInitialized || requestGeneration != _joinGeneration) return;
                _isJoiningChannel = false;
                _channelJoinRetryTimer = ChannelJoinRetryInterval;
                Debug.LogWarning($"[BackendChatManagerV2] Channel assignment failed: {error}");
            });
    }

    private IEnumerator JoinChannelCoroutine(
        FirebaseFunctionsManager.ChatChannelResult assignment,
        int bindGeneration)
    {
        string channelId = assignment.channelId;
        // An empty group falls back to "global", the key used in _channelInfoDict.
        string group = string.IsNullOrEmpty(assignment.group) ? GlobalChannelGroupName : assignment.group;
        string channelName = assignment.name;
        ulong channelNumber = assignment.number;

        // The old listener goes before the state is reset, so no message from the previous channel
        // is parsed against the new counters.
        DetachChannelListener();

        // 기존 상태 초기화
        _loadedKeys.Clear();
        _loadedKeyOrder.Clear();
        _msgKeyMap.Clear();
        _nextMessageIndex = 0;

        _channelInfoDict.Clear();
        ChannelInfos.Clear();
        // With GlobalChannelInfo null, OnFirebaseChatMessage drops events until OnJoinChannel sets
        // it again.
        GlobalChannelInfo = null;

        var channelInfo = new ChannelInfo
        {
            ChannelId = channelId,
            ChannelGroup = group,
            ChannelName = channelName,
            ChannelNumber = channelNumber,
            MemberCount = assignment.memberCount,
            MaxMembers = assignment.maxMembers,
            LeaseExpiresAt = assignment.leaseExpiresAt,
        };

        // 최근 메시지를 먼저 불러온다.
        var recentTask = dbRef.Child("chat").Child(channelId)
            .OrderByChild("ts").LimitToLast(maxChat).GetValueAsync();
        // Waits on the database task without blocking the frame; the generation check then stops
        // this join if Dispose or another bind happened meanwhile.
        yield return new WaitUntil(() => recentTask.IsCompleted);
        if (!_isInitialized || bindGeneration != _joinGeneration) yield break;

        long lastTs = 0;
        // A faulted read is treated as an empty channel and the join still completes with no
        // history.
        if (!recentTask.IsFaulted && recentTask.Result.Exists)
        {
            foreach (var child in recentTask.Result.Children)
            {
                // Every key is remembered even when parsing fails, so the listener's replay of the
                // same child is skipped.
                RememberLoadedKey(child.Key);
                var msg = ParseMessage(child, group, channelName, channelNumber);
                if (msg != null)
                {
                    channelInfo.Messages.Add(msg);
                    if (msg.TimestampMs > lastTs) lastTs = msg.TimestampMs;
                }
            }
        }

        // lastTs 이후 신규 메시지만 listen (lastTs=0이면 전체)
        globalChatRef = lastTs > 0
            ? dbRef.Child("chat").Child(channelId).OrderByChild("ts").StartAt(lastTs)
            : dbRef.Child("chat").Child(channelId);

        // StartAt is inclusive, so the message stamped lastTs is delivered again and filtered by
        // _loadedKeys; when lastTs is 0 the whole channel node is listened to and each existing
        // child fires ChildAdded, filtered only by the remembered keys.
        globalChatRef.ChildAdded += OnFirebaseChatMessage;

        // OnJoinChannel publishes the channel and renders the history; clearing _isJoiningChannel
        // afterwards lets Update and JoinChannels run again.
        OnJoinChannel(channelInfo);
        _isJoiningChannel = false;
    }

    /// <summary>
    /// Does nothing when no query is bound, so Dispose and each join can call it unconditionally.
    /// </summary>
    private void DetachChannelListener()
    {
        if (globalChatRef == null) return;
        globalChatRef.ChildAdded -= OnFirebaseChatMessage;
        globalChatRef = null;
    }

    /// <summary>
    /// On resume, rejoins immediately when initialized but without a channel instead of waiting for
    /// the retry timer.
    /// </summary>
    void OnApplicationPause(bool paused)
    {
        if (paused || !_isInitialized || GlobalChannelInfo != null) return;
        _channelJoinRetryTimer = 0f;
        JoinChannels();
    }

    /// <summary>
    /// Reads each field as a string, with "" for missing ones and 0 for a missing or non-numeric
    /// ts, and records index to (push key, uid) for Report. The index is taken before anything can
    /// throw, so a failed parse still uses up a number and returns null.
    /// </summary>
    private MessageInfo ParseMessage(DataSnapshot snap, string group, string name, ulong number)
    {
        try
        {
            ulong index = _nextMessageIndex++;
            string pushKey = snap.Key;
            var msg = new MessageInfo
            {
                Index = index,
                PushKey = pushKey,
                Uid = snap.Child("uid").Value?.ToString() ?? "",
                GamerName = snap.Child("gamerName").Value?.ToString() ?? "",
                Message = snap.Child("message").Value?.ToString() ?? "",
                Tag = snap.Child("tag").Value?.ToString() ?? "",
                TimestampMs = long.TryParse(snap.Child("ts").Value?.ToString(), out long ts) ? ts : 0,
                ChannelGroup = group,
                ChannelName = name,
                ChannelNumber = number,
                MessageType = MessageType.User
            };
            _msgKeyMap[index] = (pushKey, msg.Uid);
            return msg;
        }
        catch { return null; }
    }

    // ===============================================================
    // 5. 전송 수신
    // ===============================================================

    /// <summary>Firebase ChildAdded 콜백 (백그라운드 스레드 가능 → 메인 스레드로 전달)</summary>
    private void OnFirebaseChatMessage(object sender, ChildChangedEventArgs args)
    {
        if (args.DatabaseError != null) return;
        var snap = args.Snapshot;
        // Events arriving while no channel is bound are discarded without recording their key.
        if (GlobalChannelInfo == null) return;

        // 초기 로드 중복 방지: 로드된 키 세트 체크
        if (_loadedKeys.Contains(snap.Key)) return;
        // The key is recorded before parsing, so a repeated event for the same child stops at the
        // check above.
        RememberLoadedKey(snap.Key);

        var msg = ParseMessage(snap,
            GlobalChannelInfo.ChannelGroup,
            GlobalChannelInfo.ChannelName,
            GlobalChannelInfo.ChannelNumber);
        if (msg == null) return;

        // Firebase 콜백은 백그라운드 스레드 → Unity API 호출은 메인 스레드에서
        UnityMainThreadDispatcher.Enqueue(() => OnChatMessage(msg));
    }

    /// <summary>채팅 전송 (기존 시그니처 유지)</summary>
    public bool SendChat(string message, Action onSuccess = null)
    {
        // Returns false on any rejection, with a popup for all but the not-connected case; true
        // means only that the request was sent, and onSuccess runs when the server accepts it.
        if (!_isInitialized || GlobalChannelInfo == null) return false;
        if (!TryNormalizeMessage(message, out string normalizedMessage, out var validationError))
        {
            OnError(validationError, null);
            return false;
        }

        // 클라이언트 필터는 체감 차단이 목적이다. 서버 검사와 저장을 건너뛰는
        // 보안·무결성 조건으로 사용하지 않는다.
        var msg = normalizedMessage;
        if (Singleton<ChatFilterManager>.HasInstance
            && Singleton<ChatFilterManager>.Instance.ContainsForbiddenWordForChat(msg))
        {
            OnError(ERROR_MESSAGE.MESSAGE_FILTERED, null);
            return false;
        }

        // 서버 응답 대기 중이거나 쿨타임 중에는 중복 전송을 막는다.
        if (_isSending || _cooltime > 0f)
        {
            OnError(ERROR_MESSAGE.MESSAGE_COOLDOWN, null);
            return false;
        }

        // Cooldown starts with the request, not on success, so a failed send still holds back the
        // next one for 1.2 s.
        _cooltime = CoolTime;
        _isSending = true;
        FirebaseFunctionsManager.Instance.SendChatMessage(
            GlobalChannelInfo.ChannelId,
            msg,
            "",
            () =>
            {
                _isSending = false;
                onSuccess?.Invoke();
            },
            err =>
            {
                _isSending = false;
                OnError(err, null);
            });
        return true;
    }

    /// <summary>
    /// Returns false with MESSAGE_TOO_SHORT for null or text empty after cleanup, MESSAGE_TOO_LONG
    /// past a length limit, and MESSAGE_INVALID_CHARACTERS for control, bidirectional or format
    /// characters. Example: "  hi  there  " becomes "hi there", 8 text elements and 8 bytes, while
    /// 41 Hangul syllables fail the 40-element limit although their 123 bytes fit.
    /// </summary>
    public static bool TryNormalizeMessage(string raw, out string normalized, out ERROR_MESSAGE error)
    {
        normalized = string.Empty;
        error = ERROR_MESSAGE.MESSAGE_TOO_SHORT;
        if (raw == null) return false;
        if (raw.Length > MaxRawMessageUtf16Units)
        {
            error = ERROR_MESSAGE.MESSAGE_TOO_LONG;
            return false;
        }
        // Tabs and newlines are control characters, so they are rejected here before the
        // whitespace collapse could turn them into spaces.
        if (HasInvalidCharacter(raw))
        {
            error = ERROR_MESSAGE.MESSAGE_INVALID_CHARACTERS;
            return false;
        }

        // NFKC folds compatibility forms such as full-width letters into plain ones, then each
        // whitespace run becomes one space and the ends are trimmed.
        normalized = Regex.Replace(raw.Normalize(NormalizationForm.FormKC), @"\s+", " ").Trim();
        if (string.IsNullOrEmpty(normalized)) return false;

        // Counts text elements, so a base letter with combining marks or a surrogate pair counts
        // once; the byte limit bounds stored size, e.g. 40 four-byte emoji use exactly 160 bytes
        // and pass.
        int graphemeCount = StringInfo.ParseCombiningCharacters(normalized).Length;
        int utf8Bytes = Encoding.UTF8.GetByteCount(normalized);
        if (graphemeCount > MaxMessageLength || utf8Bytes > MaxMessageUtf8Bytes)
        {
            error = ERROR_MESSAGE.MESSAGE_TOO_LONG;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks code points: a high surrogate must be followed by a low one and is consumed as a pair,
    /// and a lone low surrogate fails. Any C0 or C1 control, DEL, bidirectional embedding, override
    /// or isolate control, or any other Format-category character makes the text invalid.
    /// </summary>
    private static bool HasInvalidCharacter(string raw)
    {
        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            int codePoint;
            if (char.IsHighSurrogate(ch))
            {
                if (i + 1 >= raw.Length || !char.IsLowSurrogate(raw[i + 1])) return true;
                codePoint = char.ConvertToUtf32(ch, raw[i + 1]);
                i++;
            }
            else if (char.IsLowSurrogate(ch))
            {
                return true;
            }
            else
            {
                codePoint = ch;
            }

            if (codePoint <= 0x1F
                || (codePoint >= 0x7F && codePoint <= 0x9F)
                || (codePoint >= 0x202A && codePoint <= 0x202E)
                || (codePoint >= 0x2066 && codePoint <= 0x2069))
            {
                return true;
            }
            // Zero width joiner and the tag characters are Format characters the check below would
            // reject, so they are let through for emoji sequences that use them.
            if (codePoint == 0x200D
                || (codePoint >= 0xE0020 && codePoint <= 0xE007F)) continue;
            // ConvertFromUtf32 yields two chars above U+FFFF, and GetUnicodeCategory at index 0
            // reads the pair as one code point.
            if (CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(codePoint), 0)
                == UnicodeCategory.Format)
            {
                return true;
            }
        }

        return false;
    }

    // ===============================================================
    // 6. 조회
    // ===============================================================

    /// <summary>채널 정보 조회</summary>
    public ChannelInfo GetChannelInfo(string group, string name)
    {
        // Returns null when either the group or the name is unknown; channel numbers are not
        // compared here.
        if (_channelInfoDict.TryGetValue(group, out var groupDict)
            && groupDict.TryGetValue(name, out var info))
            return info;
        return null;
    }

    // ===============================================================
    // 7. 리소스 정리
    // ===============================================================

    public void Dispose()
    {
        // The server is told to leave only when initialized; every step below runs regardless.
        if (_isInitialized && FirebaseFunctionsManager.HasInstance)
        {
            FirebaseFunctionsManager.Instance.LeaveChatChannel();
        }

        // Raising both generations makes outstanding join and session-load callbacks return
        // without effect; pending session callbacks are cleared and never invoked.
        _joinGeneration++;
        // StopAllCoroutines stops only coroutines started on this component.
        StopAllCoroutines();
        DetachChannelListener();

        _isInitialized = false;
        _isInitializing = false;
        _isSending = false;
        _isJoiningChannel = false;
        _cooltime = 0;
        _channelJoinRetryTimer = 0f;

        _channelInfoDict.Clear();
        ChannelInfos.Clear();
        // The block list is cleared as well, so Init reloads it from the local cache and the
        // database.
        _blockedUsers.Clear();
        GlobalChannelInfo = null;

        _loadedKeys.Clear();
        _loadedKeyOrder.Clear();
        _msgKeyMap.Clear();
        _nextMessageIndex = 0;

        sessionLoadGeneration++;
        sessionList.Clear();
        sessionLoadCallbacks.Clear();
        sessionBattleScoreRefreshUids.Clear();
        currentChatDatas.Clear();
    }

    /// <summary>
    /// Example with the cap of 1000: adding key 1001 dequeues and forgets key 1, while re-adding a
    /// present key changes neither collection.
    /// </summary>
    private void RememberLoadedKey(string key)
    {
        if (!_loadedKeys.Add(key)) return;
        _loadedKeyOrder.Enqueue(key);
        while (_loadedKeyOrder.Count > MaxRetainedLoadedKeys)
        {
            _loadedKeys.Remove(_loadedKeyOrder.Dequeue());
        }
    }

    /// <summary>
    /// Any non-blank id counts as assigned; OnJoinChannel ignores channels that fail this.
    /// </summary>
    public static bool IsAssignedChatChannel(string channelId)
    {
        return !string.IsNullOrWhiteSpace(channelId);
    }

    // ===============================================================
    // 8. 채널 참여 / 퇴장 (로컬 상태)
    // ===============================================================

    /// <summary>채널 입장 처리 (로컬)</summary>
    public void OnJoinChannel(ChannelInfo channelInfo)
    {
        // Registers the channel under group and name, makes it current, starts a send cooldown,
        // and rebuilds currentChatDatas as one System log entry followed by stored messages in
        // timestamp order.
        if (channelInfo == null || !IsAssignedChatChannel(channelInfo.ChannelId)) return;

        if (_channelInfoDict.TryGetValue(channelInfo.ChannelGroup, out var groupDict))
        {
            // A channel already stored with the same name and number ends the call here, leaving
            // the chat list and GlobalChannelInfo unchanged.
            if (groupDict.ContainsKey(channelInfo.ChannelName) &&
                groupDict[channelInfo.ChannelName].ChannelNumber == channelInfo.ChannelNumber)
                return;
            groupDict[channelInfo.ChannelName] = channelInfo;
        }
        else
        {
            _channelInfoDict[channelInfo.ChannelGroup] = new Dictionary<string, ChannelInfo>
            {
                [channelInfo.ChannelName] = channelInfo
            };
        }

        if (!ChannelInfos.Any(x =>
            x.ChannelGroup == channelInfo.ChannelGroup &&
            x.ChannelName == channelInfo.ChannelName &&
            x.ChannelNumber == channelInfo.ChannelNumber))
        {
            ChannelInfos.Add(channelInfo);
        }

        GlobalChannelInfo = channelInfo;
        _cooltime = CoolTime;

        // The log entry has isLog set, so block filtering, last-message lookups and key-map
        // cleanup all skip it.
        currentChatDatas.Clear();
        currentChatDatas.Add(new ChatList.Data
        {
            isLog = true,
            nickName = "System",
            msg = TextManager.Get("Chat/Main/System/Message/Server_Enter"),
            inDateTick = ACManager.Instance.dateTime.ToTick()
        });

        // 기존 메시지 복원
        if (channelInfo.Messages.Count > 0)
        {
            foreach (var msg in channelInfo.Messages.OrderBy(x => x.TimestampMs).ToList())
            {
                // Stored SYSTEM messages go through OnChatMessage, so their popup or shutdown
                // handling runs during the replay; other messages go straight to AddChatData,
                // where blocked senders are filtered.
                if (msg.GamerName == "SYSTEM") OnChatMessage(msg);
                else AddChatData(msg.Index, msg.GamerName, msg.Uid, msg.Message, msg.Tag);
            }
        }

        // Puts the newest visible message, or the no-chat text, on the main UI before listeners
        // are notified.
        LoadChatDataComplete();
        Singleton<PopupManager>.Instance.UpdatePopup<PopupChat>();
        ChannelJoined?.Invoke();
    }

    /// <summary>채널 퇴장 처리 (로컬)</summary>
    public void OnLeaveChannel(ChannelInfo channelInfo)
    {
        // Removes by group and name without comparing numbers; clearing GlobalChannelInfo lets
        // Update start rejoining.
        if (channelInfo == null) return;

        if (_channelInfoDict.ContainsKey(channelInfo.ChannelGroup))
            _channelInfoDict[channelInfo.ChannelGroup].Remove(channelInfo.ChannelName);

        var target = ChannelInfos.Find(x =>
            x.ChannelGroup == channelInfo.ChannelGroup &&
            x.ChannelName == channelInfo.ChannelName);
        if (target == null) return;

        ChannelInfos.Remove(target);
        if (target == GlobalChannelInfo) GlobalChannelInfo = null;
    }

    // ===============================================================
    // 9. 채팅 메시지 수신 & 표시
    // ===============================================================

    /// <summary>채팅 메시지 수신 (메인 스레드에서 호출됨)</summary>
    public void OnChatMessage(MessageInfo messageInfo)
    {
        // A sender named "SYSTEM" is a control message: "UPDATE" calls GameManager.DelayKillGame,
        // any other body is parsed as SystemMessageData and shown as a popup, and nothing enters
        // the chat list. Its key-map entry is dropped so it cannot be reported.
        if (messageInfo.GamerName.Equals("SYSTEM"))
        {
            if (messageInfo.Message.Equals("UPDATE"))
                Singleton<GameManager>.Instance.DelayKillGame();
            else
            {
                try
                {
                    var systemNoticeInfo = JsonConvert.DeserializeObject<SystemMessageData>(messageInfo.Message);
                    Singleton<PopupManager>.Instance.SystemMessage(systemNoticeInfo);
                }
                catch (Exception) { /* 비JSON 시스템 메시지 무시 */ }
            }
            _msgKeyMap.Remove(messageInfo.Index);
            return;
        }

        // Messages for a channel not in _channelInfoDict or from a blocked sender are dropped with
        // their report key.
        var channelInfo = GetChannelInfo(messageInfo.ChannelGroup, messageInfo.ChannelName);
        if (channelInfo == null || IsBlocked(messageInfo.Uid, messageInfo.GamerName))
        {
            _msgKeyMap.Remove(messageInfo.Index);
            return;
        }
        channelInfo.Messages.Add(messageInfo);
        // Example: at 301 stored messages RemoveRange(0, 1) drops the oldest; ChannelInfo keeps up
        // to 300 while currentChatDatas keeps only 100.
        if (channelInfo.Messages.Count > MaxRetainedMessages)
        {
            channelInfo.Messages.RemoveRange(0, channelInfo.Messages.Count - MaxRetainedMessages);
        }

        MessageReceived?.Invoke(messageInfo);
        AddChatData(messageInfo.Index, messageInfo.GamerName, messageInfo.Uid, messageInfo.Message, messageInfo.Tag);

        Singleton<PopupManager>.Instance.UpdatePopup<PopupChat>();
        if (Singleton<UIManager>.HasInstance && !IsBlocked(messageInfo.Uid, messageInfo.GamerName))
        {
            Singleton<UIManager>.Instance.UpdateChatText(
                messageInfo.Uid,
                messageInfo.GamerName,
                messageInfo.Message);
        }
    }

    // ===============================================================
    // 10. 세션 플레이어 캐시 (BackendManager API 위임)
    // ===============================================================

    private Dictionary<string, PlayerData> sessionList = new Dictionary<string, PlayerData>();
    /// <summary>
    /// Callbacks waiting on each uid's in-flight load; an entry exists while a request for that uid
    /// is outstanding, which merges concurrent requests into one.
    /// </summary>
    private readonly Dictionary<string, List<UnityAction<PlayerData>>> sessionLoadCallbacks =
        new Dictionary<string, List<UnityAction<PlayerData>>>();
    /// <summary>
    /// Uids whose next completed load must also fetch the battle score from the ranking service.
    /// </summary>
    private readonly HashSet<string> sessionBattleScoreRefreshUids = new HashSet<string>();
    /// <summary>
    /// Captured by each load and raised by Dispose; completions carrying an older value are
    /// discarded.
    /// </summary>
    private int sessionLoadGeneration;

    /// <summary>UID로 플레이어 정보 조회 (캐시 → BackendManager 비동기 요청)</summary>
    public PlayerData GetSessionData(string uid)
    {
        if (string.IsNullOrEmpty(uid)) return null;
        if (uid == MyUid) return DataManager.Instance.GetTable<PlayerData>();
        if (sessionList.TryGetValue(uid, out var data) && data != null) return data;

        // BackendManager API 요청 (Firebase DB에서 조회)
        LoadSessionData(uid, null, false);
        return null;
    }

    /// <summary>캐시와 관계없이 서버에서 표시 대상의 기본 데이터와 최고점을 조합해 즉시 새로고침한다.</summary>
    public void RefreshSessionData(string uid, UnityAction<PlayerData> callback)
    {
        LoadSessionData(uid, callback, force: true);
    }

    /// <summary>
    /// Empty and own uids answer at once; force flags the uid for a battle-score refresh before the
    /// cache check, which it then skips; a load already in flight only gains the callback, and
    /// picks up that flag too; otherwise a new request is registered and sent.
    /// </summary>
    private void LoadSessionData(string uid, UnityAction<PlayerData> callback, bool force)
    {
        if (string.IsNullOrEmpty(uid))
        {
            callback?.Invoke(null);
            return;
        }

        if (uid == MyUid)
        {
            callback?.Invoke(DataManager.Instance.GetTable<PlayerData>());
            return;
        }

        if (force)
        {
            sessionBattleScoreRefreshUids.Add(uid);
        }

        if (!force && sessionList.TryGetValue(uid, out var cachedData) && cachedData != null)
        {
            callback?.Invoke(cachedData);
            return;
        }

        if (sessionLoadCallbacks.TryGetValue(uid, out var pendingCallbacks))
        {
            if (callback != null) pendingCallbacks.Add(callback);
            return;
        }

        pendingCallbacks = new List<UnityAction<PlayerData>>();
        if (callback != null) pendingCallbacks.Add(callback);
        sessionLoadCallbacks.Add(uid, pendingCallbacks);
        int loadGeneration = sessionLoadGeneration;

        // BackendManager.GetUserData 사용 → 캐시 조회 → Firebase 요청
        Singleton<BackendManager>.Instance.GetUserData(uid, sessionData =>
        {
            CompleteSessionPlayerDataLoad(uid, sessionData, loadGeneration);
        }, force);
    }

    private void CompleteSessionPlayerDataLoad(string uid, PlayerData sessionData, int loadGeneration)
    {
        // Remove is true only for a uid flagged by a forced load and clears the flag in the same
        // step; unflagged or null results complete straight away.
        if (!sessionBattleScoreRefreshUids.Remove(uid) || sessionData == null)
        {
            CompleteSessionDataLoad(uid, sessionData, loadGeneration);
            return;
        }

        Singleton<FirebaseRankingManager>.Instance.GetUserScore(
            FirebaseRankingManager.RankType.BattleScore,
            uid,
            rankEntry =>
            {
                sessionBattleScoreRefreshUids.Remove(uid);
                if (rankEntry != null)
                {
                    // With no ranking entry the score that came with the player data is kept.
                    sessionData.BattleScore = rankEntry.score;
                }
                CompleteSessionDataLoad(uid, sessionData, loadGeneration);
            });
    }

    private void CompleteSessionDataLoad(string uid, PlayerData sessionData, int loadGeneration)
    {
        // A result from before the last Dispose is dropped entirely, callbacks included, which
        // Dispose already cleared.
        if (loadGeneration != sessionLoadGeneration) return;

        if (sessionData != null)
        {
            // Every visible entry whose inDate equals the uid receives the data, filling entries
            // created while the load was pending.
            sessionList[uid] = sessionData;

            var updateTargets = currentChatDatas
                .Where(x => x.inDate == uid)
                .ToArray();
            foreach (var chatData in updateTargets)
            {
                chatData.SetPlayerData(sessionData);
            }
        }

        if (!sessionLoadCallbacks.TryGetValue(uid, out var pendingCallbacks)) return;

        // The list is removed before callbacks run, so one that asks for the same uid starts a
        // fresh load, and a throwing callback is logged without stopping the rest.
        sessionLoadCallbacks.Remove(uid);
        foreach (var callback in pendingCallbacks)
        {
            try
            {
                callback?.Invoke(sessionData);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }

    // ===============================================================
    // 11. UI 업데이트 헬퍼
    // ===============================================================

    /// <summary>채팅 로드 완료 후 UI 갱신</summary>
    private void LoadChatDataComplete()
    {
        // Uses the last non-log entry; if its sender is blocked nothing is shown, while no entry
        // at all shows the no-chat text.
        var chatData = currentChatDatas.LastOrDefault(x => !x.isLog);
        if (chatData != null)
        {
            if (!IsBlocked(chatData.inDate, chatData.nickName))
                Singleton<UIManager>.Instance.UpdateChatText(
                    chatData.inDate,
                    chatData.nickName, 
                    chatData.msg);
        }
        else
        {
            Singleton<UIManager>.Instance.UpdateChatText(TextManager.Get("Chat/Main/None_Chatting"));
        }
    }

    /// <summary>채팅 데이터 추가 및 UI 갱신</summary>
    private void AddChatData(ulong idx, string nickname, string uid, string message, string tag)
    {
        // Session data may be null here; CompleteSessionDataLoad fills it in later by matching the
        // uid.
        var sessionData = GetSessionData(uid);
        var chatData = new ChatList.Data(idx, sessionData, nickname, message, uid, tag);
        AddChat(chatData);
    }

    /// <summary>
    /// Blocked entries are not added and lose their report key. Past 100 entries the oldest is
    /// removed and, unless it is a log entry, its report key too, so messages scrolled out of this
    /// list can no longer be reported.
    /// </summary>
    private void AddChat(ChatList.Data data)
    {
        if (IsBlocked(data.inDate, data.nickName))
        {
            if (!data.isLog) _msgKeyMap.Remove(data.idx);
            return;
        }
        currentChatDatas.Add(data);
        if (currentChatDatas.Count > maxChat)
        {
            var removedData = currentChatDatas[0];
            currentChatDatas.RemoveAt(0);
            if (removedData != null && !removedData.isLog) _msgKeyMap.Remove(removedData.idx);
        }
    }

    /// <summary>
    /// An entry with a uid matches only that uid; an entry without one matches by nickname.
    /// Example: {uid "", nickname "Alpha"} blocks any sender named Alpha, but {uid "u1", nickname
    /// "Alpha"} does not block sender "u2" also named Alpha.
    /// </summary>
    public bool IsBlocked(string uid, string nickname)
    {
        return _blockedUsers.Any(blocked =>
            (!string.IsNullOrEmpty(blocked.uid)
                && !string.IsNullOrEmpty(uid)
                && string.Equals(blocked.uid, uid, StringComparison.Ordinal))
            // Legacy entries have no UID and must not match different users with the same nickname.
            || (string.IsNullOrEmpty(blocked.uid)
                && !string.IsNullOrEmpty(blocked.nickname)
                && string.Equals(blocked.nickname, nickname, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Matches nickname against every entry, with or without a uid, unlike IsBlocked.
    /// </summary>
    public bool isBlock(string nickname) =>
        _blockedUsers.Any(x => string.Equals(x.nickname, nickname, StringComparison.Ordinal));

    /// <summary>
    /// Returns copies, so editing them leaves the block list unchanged.
    /// </summary>
    public IReadOnlyList<BlockedUser> GetBlockedUsers() =>
        _blockedUsers.Select(x => new BlockedUser { uid = x.uid, nickname = x.nickname }).ToList();

    /// <summary>차단 UI 호환용 표시 닉네임 목록</summary>
    public string[] GetBlockList() =>
        _blockedUsers.Where(x => !string.IsNullOrEmpty(x.nickname)).Select(x => x.nickname).ToArray();

    public void Block(string uid, string nickname, UnityAction<bool> callback)
    {
        // Both values are trimmed before any check; blank values, the player's own uid or
        // nickname, and already-blocked users are refused with false and no popup.
        uid = uid?.Trim() ?? string.Empty;
        nickname = nickname?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(uid)
            || string.IsNullOrEmpty(nickname)
            || string.Equals(uid, MyUid, StringComparison.Ordinal)
            || string.Equals(nickname, MyNickname, StringComparison.Ordinal)
            || IsBlocked(uid, nickname))
        {
            callback?.Invoke(false);
            return;
        }
        if (_blockedUsers.Count >= MaxBlockCount)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(
                TextManager.Get("Popup/Notice/Chat/Block/Max_Count"));
            callback?.Invoke(false);
            return;
        }

        var blockedUser = new BlockedUser { uid = uid, nickname = nickname };
        // Added before saving so IsBlocked applies at once, and removed again if the database
        // write fails.
        _blockedUsers.Add(blockedUser);
        StartCoroutine(PersistBlockedUsersCoroutine(success =>
        {
            if (!success) _blockedUsers.Remove(blockedUser);
            if (!success)
            {
                callback?.Invoke(false);
                ShowBlockSaveFailure();
                return;
            }
            // Only after a successful save are PlayerPrefs updated and the user's messages taken
            // out of the visible list.
            UpdateLocalBlockCache();
            RemoveBlockedMessagesFromVisibleList();
            callback?.Invoke(true);
        }));
    }

    public void Block(string nickname, UnityAction<bool> callback)
    {
        // The uid comes from the newest visible message with that nickname; with none, uid is null
        // and the other overload refuses the block.
        var uid = currentChatDatas.LastOrDefault(x =>
                string.Equals(x.nickName, nickname, StringComparison.Ordinal))
            ?.inDate;
        Block(uid, nickname, callback);
    }

    public void UnBlock(string uid, string nickname, UnityAction<bool> callback)
    {
        // Matches by uid when one is given, or a nickname-only entry by nickname; an entry
        // carrying a uid is not found by nickname alone.
        var blockedUser = _blockedUsers.FirstOrDefault(x =>
            (!string.IsNullOrEmpty(uid) && string.Equals(x.uid, uid, StringComparison.Ordinal))
            || (string.IsNullOrEmpty(x.uid)
                && string.Equals(x.nickname, nickname, StringComparison.Ordinal)));
        if (blockedUser == null)
        {
            callback?.Invoke(false);
            return;
        }
        // The position is kept so a failed save can put the entry back; Clamp keeps the index
        // valid if the list shrank meanwhile.
        int removedIndex = _blockedUsers.IndexOf(blockedUser);
        _blockedUsers.RemoveAt(removedIndex);
        StartCoroutine(PersistBlockedUsersCoroutine(success =>
        {
            if (!success)
                _blockedUsers.Insert(Mathf.Clamp(removedIndex, 0, _blockedUsers.Count), blockedUser);
            if (!success)
            {
                callback?.Invoke(false);
                ShowBlockSaveFailure();
                return;
            }
            UpdateLocalBlockCache();
            BlockListChanged?.Invoke();
            Singleton<PopupManager>.Instance.UpdatePopup<PopupChat>();
            callback?.Invoke(true);
        }));
    }

    /// <summary>
    /// Takes the uid from the first entry with this nickname, so entries carrying a uid can still
    /// be removed by nickname here.
    /// </summary>
    public void UnBlock(string nickname, UnityAction<bool> callback)
    {
        var blockedUser = _blockedUsers.FirstOrDefault(x =>
            string.Equals(x.nickname, nickname, StringComparison.Ordinal));
        UnBlock(blockedUser?.uid, nickname, callback);
    }

    /// <summary>
    /// The local cache loads first so a failed database read still leaves a usable list; a readable
    /// database copy then replaces it and rewrites the cache, and when the database has none, a
    /// non-empty local list is uploaded once.
    /// </summary>
    private IEnumerator LoadBlockedUsersCoroutine()
    {
        _blockedUsers.Clear();
        LoadLocalBlockCache();

        var task = dbRef.Child("users").Child(MyUid).Child("data")
            .Child(ChatBlockDataPath).GetValueAsync();
        yield return new WaitUntil(() => task.IsCompleted);
        if (task.IsFaulted || task.IsCanceled)
        {
            Debug.LogWarning("[BackendChatManagerV2] Failed to load chat block list; using local cache.");
            yield break;
        }

        if (task.Result.Exists)
        {
            try
            {
                // Deserialization runs before Clear, so a malformed database value leaves the
                // local-cache list in place.
                var payload = JsonConvert.DeserializeObject<BlockedUserPayload>(
                    task.Result.GetRawJsonValue());
                _blockedUsers.Clear();
                if (payload?.users != null) _blockedUsers.AddRange(payload.users);
                SanitizeBlockedUsers();
                UpdateLocalBlockCache();
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[BackendChatManagerV2] Invalid chat block data; using local cache. " +
                    exception.Message);
            }
            yield break;
        }

        // 이전 로컬 배열을 계정 단위 Firebase 데이터로 마이그레이션한다.
        if (_blockedUsers.Count > 0)
        {
            bool saved = false;
            // The save runs inline and is awaited; PlayerPrefs are rewritten only after the upload
            // succeeded.
            yield return PersistBlockedUsersCoroutine(success => saved = success);
            if (saved) UpdateLocalBlockCache();
        }
    }

    /// <summary>
    /// Reads the "CHAT_BLOCKED" preference as JSON; text that fails to parse is taken as the old
    /// format, nicknames separated by "|", each with an empty uid. Example: "a|b||c" yields a, b
    /// and c.
    /// </summary>
    private void LoadLocalBlockCache()
    {
        if (!PlayerPrefs.HasKey("CHAT_BLOCKED")) return;
        string rawBlockList = PlayerPrefs.GetString("CHAT_BLOCKED", string.Empty);
        if (string.IsNullOrEmpty(rawBlockList)) return;
        try
        {
            var payload = JsonConvert.DeserializeObject<BlockedUserPayload>(rawBlockList);
            if (payload?.users != null) _blockedUsers.AddRange(payload.users);
        }
        catch
        {
            // 이전 닉네임 배열/단일 문자열 형식
            foreach (var legacy in rawBlockList.Split(new[] { BlockSplitChar }, StringSplitOptions.RemoveEmptyEntries))
                _blockedUsers.Add(new BlockedUser { uid = string.Empty, nickname = legacy.Trim() });
        }
        SanitizeBlockedUsers();
    }

    /// <summary>
    /// Drops null or blank-nickname entries, trims both fields, removes the player's own uid or
    /// nickname, keeps the first entry per uid, or per nickname when uid is empty, and keeps at
    /// most 50. Example: {u1,A}, {u1,B}, {"",A} become {u1,A}, {"",A}.
    /// </summary>
    private void SanitizeBlockedUsers()
    {
        var sanitized = _blockedUsers
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.nickname))
            .Select(x => new BlockedUser
            {
                uid = x.uid?.Trim() ?? string.Empty,
                nickname = x.nickname.Trim()
            })
            .Where(x => !string.Equals(x.uid, MyUid, StringComparison.Ordinal)
                && !string.Equals(x.nickname, MyNickname, StringComparison.Ordinal))
            .GroupBy(x => !string.IsNullOrEmpty(x.uid) ? "uid:" + x.uid : "nick:" + x.nickname)
            .Select(x => x.First())
            .Take(MaxBlockCount)
            .ToList();
        _blockedUsers.Clear();
        _blockedUsers.AddRange(sanitized);
    }

    private IEnumerator PersistBlockedUsersCoroutine(Action<bool> callback)
    {
        // Serializes a copy of the list as it is at the call and replaces the whole database node
        // with it.
        string rawBlockList = JsonConvert.SerializeObject(new BlockedUserPayload
        {
            users = _blockedUsers
                .Select(x => new BlockedUser { uid = x.uid, nickname = x.nickname })
                .ToList()
        });
        var task = dbRef.Child("users").Child(MyUid).Child("data")
            .Child(ChatBlockDataPath).SetRawJsonValueAsync(rawBlockList);
        yield return new WaitUntil(() => task.IsCompleted);
        // Success means the task neither faulted nor was cancelled; the callback receives that
        // result.
        bool success = !task.IsFaulted && !task.IsCanceled;
        if (!success)
            Debug.LogWarning("[BackendChatManagerV2] Failed to save chat block list: " + task.Exception);
        callback?.Invoke(success);
    }

    /// <summary>
    /// Same JSON payload as the database copy, so LoadLocalBlockCache reads it back through its
    /// JSON path.
    /// </summary>
    private void UpdateLocalBlockCache()
    {
        string rawBlockList = JsonConvert.SerializeObject(new BlockedUserPayload
        {
            users = _blockedUsers
                .Select(x => new BlockedUser { uid = x.uid, nickname = x.nickname })
                .ToList()
        });
        PlayerPrefs.SetString("CHAT_BLOCKED", rawBlockList);
        PlayerPrefs.Save();
    }

    private void RemoveBlockedMessagesFromVisibleList()
    {
        // Log entries are kept, so the System entry survives a block.
        currentChatDatas.RemoveAll(x => !x.isLog && IsBlocked(x.inDate, x.nickName));
        if (Singleton<UIManager>.HasInstance)
        {
            var lastMessage = currentChatDatas.LastOrDefault(x => !x.isLog);
            if (lastMessage == null)
                Singleton<UIManager>.Instance.UpdateChatText(TextManager.Get("Chat/Main/None_Chatting"));
            else
                Singleton<UIManager>.Instance.UpdateChatText(
                    lastMessage.inDate,
                    lastMessage.nickName,
                    lastMessage.msg);
        }
        BlockListChanged?.Invoke();
        Singleton<PopupManager>.Instance.UpdatePopup<PopupChat>();
    }

    private static void ShowBlockSaveFailure()
    {
        Singleton<PopupManager>.Instance.SimpleMessage(
            TextManager.Get("Popup/SystemMsg/Network_Error/Desc"));
    }

    /// <summary>닉네임으로 채팅 데이터 조회</summary>
    public ChatList.Data[] GetChatDatas(string nickname)
    {
        return GetChatDatas(string.Empty, nickname);
    }

    /// <summary>표시 대상을 확정할 수 있으면 UID 우선, 오래된 표시 데이터는 닉네임으로 조회.</summary>
    public ChatList.Data[] GetChatDatas(string uid, string nickname)
    {
        // A non-empty uid restricts results to entries with that inDate; otherwise every entry
        // with the nickname is returned, which can include different users sharing it.
        if (!string.IsNullOrEmpty(uid))
        {
            return currentChatDatas.Where(x => string.Equals(x.inDate, uid, StringComparison.Ordinal)).ToArray();
        }

        return currentChatDatas.Where(x => string.Equals(x.nickName, nickname, StringComparison.Ordinal)).ToArray();
    }

    /// <summary>채팅 신고 (Firebase)</summary>
    /// <param name="idx">MessageInfo.Index</param>
    /// <param name="reasonCode">신고 사유 코드</param>
    public void Report(ulong idx, string reasonCode)
    {
        // The index must still be in _msgKeyMap; entries leave it when the message is blocked,
        // scrolled out of currentChatDatas, is a SYSTEM message, or the channel is rejoined, and
        // then only the failure popup appears.
        if (!_msgKeyMap.TryGetValue(idx, out var msgInfo))
        {
            Debug.LogWarning("[BackendChatManagerV2] Report: 메시지 키를 찾을 수 없습니다.");
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/User_Info/Report/Fail"));
            return;
        }

        // The report names the current channel; with no channel bound an empty id is sent.
        FirebaseFunctionsManager.Instance.ReportChatMessage(
            pushKey: msgInfo.pushKey,
            channelId: GlobalChannelInfo?.ChannelId ?? string.Empty,
            reason: reasonCode,
            onSuccess: () =>
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/User_Info/Report/Success"));
            },
            onFail: err =>
            {
                if (err == ERROR_MESSAGE.TOO_MANY_REPORT)
                    OnError(ERROR_MESSAGE.TOO_MANY_REPORT, null);
                else
                    Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/User_Info/Report/Fail"));
            });
    }

    /// <summary>구형 신고 코드 변환 (하위 호환)</summary>
    public void Report(ulong idx, string tag, string keyword, string reason)
    {
        // Only keyword is used: three known codes pass through and any other value, null included,
        // becomes INAPPROPRIATE_LANGUAGE.
        string reasonCode = keyword switch
        {
            "OFFENSIVE_NICKNAME" => "OFFENSIVE_NICKNAME",
            "SUSPECTED_ABUSE"   => "SUSPECTED_ABUSE",
            "OTHER"             => "OTHER",
            _                   => "INAPPROPRIATE_LANGUAGE"
        };
        Report(idx, reasonCode);
    }

    /// <summary>채팅 메시지 삭제 (로컬 캐시에서 제거)</summary>
    public void OnDeleteMessage(MessageInfo messageInfo)
    {
        // Finds the channel by group, name and number, then removes the first stored message with
        // the same text rather than the same index; currentChatDatas is not touched.
        if (!_channelInfoDict.ContainsKey(messageInfo.ChannelGroup)) return;
        if (!_channelInfoDict[messageInfo.ChannelGroup].ContainsKey(messageInfo.ChannelName)) return;
        var ch = _channelInfoDict[messageInfo.ChannelGroup][messageInfo.ChannelName];
        if (ch.ChannelNumber != messageInfo.ChannelNumber) return;

        var message = ch.Messages.FirstOrDefault(x => x.Message.Equals(messageInfo.Message));
        if (message == null) return;
        ch.Messages.Remove(message);
    }

    /// <summary>연결 상태에 따른 채팅창 상태 텍스트 갱신</summary>
    public void UpdateStateText()
    {
        // Before initialization only the main-screen line changes, to the connection-failure text;
        // afterwards the System entry text is refreshed and the newest unblocked message is shown.
        if (!_isInitialized)
        {
            if (Singleton<UIManager>.HasInstance)
                Singleton<UIManager>.Instance.UpdateChatText(TextManager.Get("Popup/Notice/Chat/Server/Enter_Fail"));
        }
        else
        {
            var system = currentChatDatas.FirstOrDefault(x => x.isLog);
            if (system != null) system.msg = TextManager.Get("Chat/Main/System/Message/Server_Enter");

            var lastChatData = currentChatDatas.LastOrDefault(x => !x.isLog);
            if (lastChatData != null && !IsBlocked(lastChatData.inDate, lastChatData.nickName))
                Singleton<UIManager>.Instance.UpdateChatText(lastChatData.inDate,
                    lastChatData.nickName,
                    lastChatData.msg);
        }
    }

    // ===============================================================
    // 8. 성공 / 에러 핸들러
    // ===============================================================

    /// <summary>서버 처리 성공 응답</summary>
    public void OnSuccess(SUCCESS_MESSAGE success, object param)
    {
        Debug.Log($"[Chat] Success {success} : {param}");
    }

    /// <summary>서버에서 에러 응답 수신</summary>
    public void OnError(ERROR_MESSAGE error, object param)
    {
        // Channel errors call JoinChannels, which does nothing while a join is running or before
        // initialization; ALREADY_JOIN_CHANNEL is silent, listed message and report errors show a
        // popup, and every error, unlisted ones too, is logged.
        switch (error)
        {
            case ERROR_MESSAGE.ALREADY_JOIN_CHANNEL:
                break;
            case ERROR_MESSAGE.DISABLED_CHANNEL:
            case ERROR_MESSAGE.NOT_JOIN_CHANNEL:
                JoinChannels();
                break;
            case ERROR_MESSAGE.CHAT_BAN:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/Ban"));
                break;
            case ERROR_MESSAGE.MESSAGE_SPAM:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/Spam"));
                break;
            case ERROR_MESSAGE.MESSAGE_COOLDOWN:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/Cooldown"));
                break;
            case ERROR_MESSAGE.MESSAGE_DUPLICATE:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/Duplicate"));
                break;
            case ERROR_MESSAGE.MESSAGE_FILTERED:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Chat/Ban_Process"));
                break;
            case ERROR_MESSAGE.MESSAGE_FILTER_UNAVAILABLE:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/Filter_Unavailable"));
                break;
            case ERROR_MESSAGE.MESSAGE_INVALID_CHARACTERS:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/Invalid_Characters"));
                break;
            case ERROR_MESSAGE.MESSAGE_TOO_LONG:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Chat_Length_Warning"));
                break;
            case ERROR_MESSAGE.TOO_MANY_REPORT:
            case ERROR_MESSAGE.NOT_MY_REPORT:
            case ERROR_MESSAGE.LIMIT_REPORT_MESSAGE_DAYS:
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/User_Info/Report/Fail"));
                break;
        }
        Debug.Log($"[Chat] Error {error} {param}");
    }

    // ===============================================================
    // 9. Unity 생명주기
    // ===============================================================

    protected override void OnDestroy()
    {
        // Disposing here and on quit detaches the database listener and, when initialized, tells
        // the server to leave the channel.
        base.OnDestroy();
        Dispose();
    }

    void OnApplicationQuit()
    {
        Dispose();
    }

    // ===============================================================
    // 10. 미구현 스텁 (호환성 유지)
    // ===============================================================

    public void OnJoinChannelPlayer(string channelGroup, string channelName,
        ulong channelNumber, PlayerInfo player) { }

    /// <summary>
    /// These handlers have empty bodies; calling them changes no state.
    /// </summary>
    public void OnLeaveChannelPlayer(string channelGroup, string channelName,
        ulong channelNumber, PlayerInfo player) { }

    public void OnUpdatePlayerInfo(string channelGroup, string channelName,
        ulong channelNumber, PlayerInfo player) { }

    public void OnChangeGamerName(string oldGamerName, string newGamerName) { }

    public void OnWhisperMessage(MessageInfo messageInfo) { }

    public void OnTranslateMessage(List<MessageInfo> messages) { }

    public void OnHideMessage(MessageInfo messageInfo) { }
}
