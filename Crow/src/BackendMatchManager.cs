/*
 * Runs a small co-op raid session on Firebase Realtime Database. It covers a waiting room under
 * matchRooms/{roomId} with a players list and a state field, invitations written under
 * presence/{uid}/invitations, and matchmaking through a Cloud Functions helper that falls back to
 * a listener on matchResults/{uid}. Control runs from Initialize or JoinMatchServer, through
 * CreateRoom or an accepted invitation, to StartGameRoom, which seeds the player slots and loads
 * the raid scene. JoinGameRoom then attaches the relay and chat listeners, and the host broadcasts
 * the slot order. Database listeners are kept in reference fields so each Unsubscribe method can
 * detach them, and most callbacks move their work onto the main thread through
 * UnityMainThreadDispatcher before touching waitingRoomUsers, raidPlayerDatas or the chat buffer.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Reached elsewhere through Singleton&lt;BackendMatchManager&gt;.Instance; all room, matchmaking
/// and relay state lives in this one object.
/// </summary>
public class BackendMatchManager : Singleton<BackendMatchManager>
{
    /// <summary>
    /// Identifies a human participant in a game room. m_isSuperGamer marks the host, the only
    /// client that sends initialization data and promotes Ready to Battle; m_sessionId holds the
    /// uid for this client and is empty for an opponent added from matchmaking.
    /// </summary>
    public class MatchUserGameRecord
    {
        public string m_nickname;
        public bool m_isSuperGamer;
        public string m_sessionId;
    }

    public class MatchCardData
    {
        public BackendCustom.Data inDate;
        public BackendCustom.Data matchTitle;
        public BackendCustom.Data enable_sandbox;
        public BackendCustom.Data matchType;
        public BackendCustom.Data matchModeType;
        public BackendCustom.Data matchHeadCount;
        public BackendCustom.Data enable_battle_royale;
        public BackendCustom.Data math_timeout_m;
        public BackendCustom.Data match_increment_time_s;
        public BackendCustom.Data maxMatchRange;
        public BackendCustom.Data increaseAndDecrease;
        public BackendCustom.Data initializeCycle;
        public BackendCustom.Data defaultPoint;
        public BackendCustom.Data version;
        public BackendCustom.Data result_processing_type;
        public BackendCustom.Data savingPoint;
    }

    /// <summary>
    /// An AI fill-in carried inside InitializeData; idx is the raidPlayerDatas slot it takes, and
    /// hp is passed to RaidBattleManager.SetHPData when received.
    /// </summary>
    public class AIData
    {
        public int idx;
        public int level;
        public string nickname;
        public int costumeIdWeapon;
        public int costumeIdHead;
        public int costumeIdBody;
        public int[] skillIds;
        public HPInfo hp;
    }

    /// <summary>
    /// Pairs a slot index with a nickname so every client can arrange raidPlayerDatas in the host's
    /// order.
    /// </summary>
    public class OrderData
    {
        public int idx;
        public string nickname;

        public OrderData(int idx, string nickname)
        {
            this.idx = idx;
            this.nickname = nickname;
        }
    }

    /// <summary>
    /// A per-player stat snapshot that each client broadcasts once on entering the game room,
    /// filled from StatusManager.
    /// </summary>
    public class HPInfo
    {
        /// <summary>
        /// Tells receivers which player these values belong to.
        /// </summary>
        public string nickname;

        // Defense
        public double totalHP;
        public double recoverTimeHP;
        public double recoverKillHP;

        // Attack
        public double totalMP;
        public double recoverTimeMP;
        public double recoverKillMP;
    }

    public class InitializeData
    {
        public OrderData[] orderData;
        public AIData[] aiDatas;
    }

    public class DamageData
    {
        public int idx;
        public double damage;
    }

    /// <summary>
    /// The single envelope that every relay message is serialized into. Only one payload is meant
    /// to be set, and ProcessRelayData tests them in a fixed order: initData, damage,
    /// bossAttackType, gameState, hpData, and otherwise the attack. A bossAttackType other than
    /// None therefore sends the message to BossAttack even if other fields are set.
    /// </summary>
    public class ProtocolData
    {
        public CharacterAttack.RaidData attackData;
        public Chart.RaidBossAttackType bossAttackType;
        public RaidBattleManager.GameState gameState;
        public HPInfo hpData;
        public DamageData damage;
        public InitializeData initData;

        public ProtocolData()
        {
            // Newtonsoft uses this parameterless constructor when deserializing, so bossAttackType
            // starts at None and is overwritten only if the JSON carries it.
            bossAttackType = Chart.RaidBossAttackType.None;
        }

        public ProtocolData(CharacterAttack.RaidData attack)
        {
            attackData = attack;
            initData = null;
            bossAttackType = Chart.RaidBossAttackType.None;
        }

        public ProtocolData(Chart.RaidBossAttackType bossAttack)
        {
            bossAttackType = bossAttack;
            attackData = null;
            initData = null;
        }

        public ProtocolData(RaidBattleManager.GameState state)
        {
            bossAttackType = Chart.RaidBossAttackType.None;
            attackData = null;
            initData = null;

            gameState = state;
        }

        public ProtocolData(HPInfo hp)
        {
            bossAttackType = Chart.RaidBossAttackType.None;
            attackData = null;
            initData = null;

            // Explicitly None so that an HP message passes the gameState test and reaches the
            // hpData branch.
            gameState = RaidBattleManager.GameState.None;

            hpData = hp;
        }

        public ProtocolData(InitializeData initData)
        {
            this.initData = initData;
        }

        /// <summary>
        /// idx is the player slot the damage belongs to and is handed to
        /// RaidBattleManager.ReceivePlayerDamage on the receiving side.
        /// </summary>
        public ProtocolData(int idx, double damage)
        {
            this.damage = new DamageData()
            {
                idx = idx,
                damage = damage,
            };
        }
    }

    // 레이드 플레이어 전투 정보를 관리하기 위한 객체
    public class RaidPlayerData
    {
        /// <summary>
        /// Set only by AddAIPlayerData, which also clears record, so AI slots never count as humans
        /// in the Ready count, SendInitializeData or MatchResult.
        /// </summary>
        public bool isAI;
        public MatchUserGameRecord record;
        public User.PlayerData playerData;
    }

    public bool isConnect { get; private set; }
    public bool isJoinWaitingRoom { get; private set; }
    /// <summary>
    /// True on the game room host. It decides who calls SendInitializeData in JoinGameRoom and who
    /// sends Battle once enough Ready messages arrive.
    /// </summary>
    public bool isSuperGamer { get; private set; }
    /// <summary>
    /// Cleared in JoinGameRoom and set when the host's InitializeData has been applied to
    /// raidPlayerDatas.
    /// </summary>
    public bool IsReceiveInitData { get; private set; }

    /// <summary>
    /// Number of waiting room seats, including the host, and the length of waitingRoomUsers.
    /// </summary>
    public const int maxUserCount =  3;

    private Firebase.Database.DatabaseReference dbRef;

    /// <summary>
    /// Makes Initialize run its body once; later calls return at once.
    /// </summary>
    private bool isInit = false;
    public bool isWaitingRoomHost = false;
    private bool isAcceptInvite = false;
    /// <summary>
    /// Six slots created by InitializeMatchUserDatas, shared by humans and AI and indexed by the
    /// slot numbers in OrderData and AIData.
    /// </summary>
    private RaidPlayerData[] raidPlayerDatas;

    // Firebase wating room
    private string currentRoomId;
    /// <summary>
    /// A slot's idx equals its array index, and an empty nickName marks a free seat;
    /// InitializeRoomUserDatas and AddWaitRoomUser keep both rules.
    /// </summary>
    private RaidUserList.Data[] waitingRoomUsers = new RaidUserList.Data[maxUserCount];
    private bool isConnectGameServer = false; // 클리어 후 로비로 이동시 처리하기 위함.
    /// <summary>
    /// Counts Ready messages seen on the relay since the last non-Ready state or the last
    /// JoinGameRoom.
    /// </summary>
    private int receiveReadyCount = 0;         // Firebase relay receive count
    private Firebase.Database.DatabaseReference waitingPlayersRef;
    private Firebase.Database.DatabaseReference waitingStateRef;

    // 닉네임 / UID 헬퍼
    private string MyNickname => Singleton<FirebaseAuthManager>.Instance.Nickname;
    /// <summary>
    /// Used as the key for this client's players entry and its matchResults node.
    /// </summary>
    private string MyUid => Singleton<FirebaseAuthManager>.Instance.UserId;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Must run before any method that uses dbRef, since it is the only place the root reference is
    /// captured.
    /// </summary>
    public void Initialize()
    {
        if (isInit)
            return;

        isInit = true;

        dbRef = Firebase.Database.FirebaseDatabase.DefaultInstance.RootReference;

        InitializeRoomUserDatas();

        isConnect = true;
        Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
        Debug.Log("[BackendMatchManager] Initialized (Firebase)");
    }

    /// <summary>
    /// Replaces the whole array rather than clearing it, so an array obtained earlier from
    /// GetWaitingRoomUsers no longer reflects later changes.
    /// </summary>
    private void InitializeRoomUserDatas()
    {
        waitingRoomUsers = new RaidUserList.Data[maxUserCount];
        for (int i = 0; i < waitingRoomUsers.Length; i++)
        {
            waitingRoomUsers[i] = new RaidUserList.Data()
            {
                idx = i,
            };
        }
    }

    /// <summary>
    /// Marks the client connected and resets the seats, but does not set dbRef, so Initialize is
    /// still required before rooms are used.
    /// </summary>
    public void JoinMatchServer()
    {
        if (string.IsNullOrEmpty(MyNickname))
            return;

        Singleton<PopupManager>.Instance.Loading2("", false, 2f);

        isConnect = true;

        InitializeRoomUserDatas();
        Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
        Singleton<PopupManager>.Instance.CloseLoading();
    }

    /// <summary>
    /// Clears only the local flags and the match result listener; the database entries for a room
    /// are removed by LeaveMatchRoom.
    /// </summary>
    public void LeaveMatchServer()
    {
        UnsubscribeMatchResult();

        isConnect = false;

        isJoinWaitingRoom = false;
        Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
    }

    /// <summary>
    /// After this, PushRelayData and SendChat return early because isConnectGameServer is false.
    /// </summary>
    public void LeaveGameServer()
    {
        UnsubscribeRelayListener();
        UnsubscribeMatchResult();
        isConnectGameServer = false;
    }

    #region Firebase Wating Room

    /// <summary>
    /// Requires isConnect, which Initialize or JoinMatchServer sets.
    /// </summary>
    public void CreateRoom()
    {
        if (!isConnect)
            return;

        Singleton<PopupManager>.Instance.Loading2("Joining Waiting Room");

        // The "N" format is 32 hex digits without hyphens, and the first 12 become the room id.
        currentRoomId = Guid.NewGuid().ToString("N").Substring(0, 12);

        // ServerValue.Timestamp is a placeholder that the database replaces with its own time when
        // it stores the value.
        var roomData = new System.Collections.Generic.Dictionary<string, object>
        {
            { "state", "waiting" },
            { "host",     MyNickname },
            { "hostUid",  MyUid },
            { "createdAt", Firebase.Database.ServerValue.Timestamp },
        };

        // The host is not written under players. It is added only to the local seats, and the
        // continuation runs whatever the write's outcome is.
        dbRef.Child("matchRooms").Child(currentRoomId).SetValueAsync(roomData)
        .ContinueWith(_ =>
        {
            // ContinueWith runs off the main thread, so state and UI changes are queued to the
            // main thread.
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                isJoinWaitingRoom = true;
                isWaitingRoomHost = true;

                var hostUserData = new RaidUserList.Data()
                {
                    nickName = MyNickname,
                    isMine = true,
                };
                AddWaitRoomUser(hostUserData);

                // Starts listening only after the room node has been written, so guest entries
                // land under an existing room.
                ListenWaitingRoomPlayers();

                Singleton<PopupManager>.Instance.CloseLoading();
                Singleton<UIManager>.Instance.UpdateGuideMission();
            });
        });
    }

    /// <summary>
    /// Calls UnsubscribeWaitingRoomListeners first, so a second call does not attach the handlers
    /// twice.
    /// </summary>
    private void ListenWaitingRoomPlayers()
    {
        if (string.IsNullOrEmpty(currentRoomId))
            return;

        UnsubscribeWaitingRoomListeners();

        var playersRef = dbRef.Child("matchRooms").Child(currentRoomId).Child("players");

        // ChildAdded also fires once for each player already present when the listener is
        // attached, so the seats fill with existing guests.
        playersRef.ChildAdded += OnWaitingRoomPlayerJoined;
        playersRef.ChildRemoved += OnWaitingRoomPlayerLeft;
        waitingPlayersRef = playersRef;

        // ValueChanged fires with the current state on subscribe and again on each change; only
        // "playing" leads to action.
        waitingStateRef = dbRef.Child("matchRooms").Child(currentRoomId).Child("state");
        waitingStateRef.ValueChanged += OnRoomStateChanged;
    }

    private void UnsubscribeWaitingRoomListeners()
    {
        if (waitingPlayersRef != null)
        {
            waitingPlayersRef.ChildAdded -= OnWaitingRoomPlayerJoined;
            waitingPlayersRef.ChildRemoved -= OnWaitingRoomPlayerLeft;
            waitingPlayersRef = null;
        }
        if (waitingStateRef != null)
        {
            waitingStateRef.ValueChanged -= OnRoomStateChanged;
            waitingStateRef = null;
        }
    }

    private void OnWaitingRoomPlayerJoined(object sender, Firebase.Database.ChildChangedEventArgs args)
    {
        if (args.DatabaseError != null) return;

        // Player entries are keyed by uid, which becomes the seat's sessionId.
        var uid = args.Snapshot.Key;
        var nickname = args.Snapshot.Child("nickname").Value?.ToString() ?? "";
        // This client's own entry is skipped; only other players are added from the database.
        if (nickname == MyNickname) return;

        UnityMainThreadDispatcher.Enqueue(() =>
        {
            var user = new RaidUserList.Data()
            {
                sessionId = uid,
                nickName = nickname,
            };
            AddWaitRoomUser(user);
        });
    }

    private void OnWaitingRoomPlayerLeft(object sender, Firebase.Database.ChildChangedEventArgs args)
    {
        if (args.DatabaseError != null) return;

        var nickname = args.Snapshot.Child("nickname").Value?.ToString() ?? "";

        UnityMainThreadDispatcher.Enqueue(() =>
        {
            // Removal of this client's own entry, for example after KickUser by the host, is
            // treated as being sent out of the room, and all seats are reset.
            if (nickname == MyNickname)
            {
                isJoinWaitingRoom = false;
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/RaidKnight/LeaveWaitRoom"));

                InitializeRoomUserDatas();
                Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
            }
            else
            {
                RemoveWaitRoomUser(nickname);
                // Another player's departure uses the same text key, formatted with that player's
                // nickname.
                Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("Popup/RaidKnight/LeaveWaitRoom"), nickname));
            }
        });
    }

    /// <summary>
    /// When the state node reads "playing", every client still listening to the room starts the
    /// game through StartGameFromRoom.
    /// </summary>
    private void OnRoomStateChanged(object sender, Firebase.Database.ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null) return;
        var state = args.Snapshot.Value?.ToString() ?? "";
        if (state == "playing")
        {
            UnityMainThreadDispatcher.Enqueue(() => StartGameFromRoom());
        }
    }
    #endregion

    #region Invite and Kick
    /// <summary>
    /// The invite coroutine's failure branches read this field, not their own argument, so they act
    /// on the name from the most recent InviteUser call.
    /// </summary>
    private string inviteNickname = "";
    /// <summary>
    /// Holds the whole chat log. It is cleared in StartGameRoom, and the full text is passed to the
    /// UI after each line.
    /// </summary>
    private StringBuilder chatStringBuilder = new StringBuilder();
    public void InviteUser(string nickname)
    {
        if (!isJoinWaitingRoom)
            return;

        inviteNickname = nickname;
        StartCoroutine(InviteUserCoroutine(nickname));
    }

    /// <summary>
    /// Resolves the nickname to a uid through nicknames/{nickname}, then writes the invitation to
    /// presence/{uid}/invitations/{roomId}, so repeated invites to the same room overwrite one
    /// entry.
    /// </summary>
    private IEnumerator InviteUserCoroutine(string nickname)
    {
        var task = dbRef.Child("nicknames").Child(nickname).GetValueAsync();
        yield return new WaitUntil(() => task.IsCompleted);

        // A failed read and a nickname with no entry both lead to the "not found" message.
        if (task.IsFaulted || task.IsCanceled || !task.Result.Exists)
        {
            RemoveWaitRoomUser(inviteNickname);
            Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("RaidKnight/Invite/NotFoundGamer"), inviteNickname));
            yield break;
        }

        var targetUid = task.Result.Value?.ToString();
        if (string.IsNullOrEmpty(targetUid))
        {
            RemoveWaitRoomUser(inviteNickname);
            Singleton<PopupManager>.Instance.SimpleMessage(string.Format(TextManager.Get("RaidKnight/Invite/NotFoundGamer"), inviteNickname));
            yield break;
        }

        // roomToken carries the same value as roomId.
        var inviteData = new System.Collections.Generic.Dictionary<string, object>
        {
            { "senderNick", MyNickname },
            { "roomId",     currentRoomId },
            { "roomToken",  currentRoomId },
            { "ts",         Firebase.Database.ServerValue.Timestamp },
        };
        var writeTask = dbRef.Child("presence").Child(targetUid)
            .Child("invitations").Child(currentRoomId)
            .SetValueAsync(inviteData);
        // Waits for the write to finish, but its outcome is not examined.
        yield return new WaitUntil(() => writeTask.IsCompleted);
    }

    public void KickUser(string nickname)
    {
        if (!isJoinWaitingRoom || string.IsNullOrEmpty(currentRoomId))
            return;

        StartCoroutine(KickUserCoroutine(nickname));
    }

    /// <summary>
    /// Deleting players/{uid} raises ChildRemoved on every listening client, including the removed
    /// one, whose handler resets its seats.
    /// </summary>
    private IEnumerator KickUserCoroutine(string nickname)
    {
        var task = dbRef.Child("nicknames").Child(nickname).GetValueAsync();
        yield return new WaitUntil(() => task.IsCompleted);

        // Stops quietly if the read failed or the nickname has no uid entry.
        if (task.IsFaulted || !task.Result.Exists)
            yield break;

        var targetUid = task.Result.Value?.ToString();
        if (string.IsNullOrEmpty(targetUid))
            yield break;

        // 방의 players에서 해당 유저 제거
        dbRef.Child("matchRooms").Child(currentRoomId)
             .Child("players").Child(targetUid).RemoveValueAsync();
    }

    /// <summary>
    /// Host and guest clean up differently: the host deletes the whole room, while a guest deletes
    /// only its players entry.
    /// </summary>
    public void LeaveMatchRoom()
    {
        if (!isJoinWaitingRoom)
            return;

        isJoinWaitingRoom = false;
        // Detaching listeners before the delete keeps this client's own removal from reaching
        // OnWaitingRoomPlayerLeft.
        UnsubscribeWaitingRoomListeners();

        if (!string.IsNullOrEmpty(currentRoomId))
        {
            // Deleting the whole room also removes every guest's players entry.
            if (isWaitingRoomHost)
                // 방장이면 방 전체 삭제
                dbRef.Child("matchRooms").Child(currentRoomId).RemoveValueAsync();
            else
                // 게스트면 자신의 slot만 제거
                dbRef.Child("matchRooms").Child(currentRoomId)
                     .Child("players").Child(MyUid).RemoveValueAsync();
        }

        InitializeRoomUserDatas();
        Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
    }

    /// <summary>
    /// Ignored when the raid invite option is off or raid content is locked. A sleep mode popup is
    /// closed so the invite message can show.
    /// </summary>
    public void OnReceiveInvitation(string senderNick, string roomId, string roomToken, Firebase.Database.DatabaseReference inviteRef)
    {
        if (!Singleton<OptionManager>.Instance.Get(OptionManager.Type.RAID_INVITE))
            return;

        if (!Singleton<DataManager>.Instance.IsUnlockContents(Chart.ContentsCategory.Raid, Chart.ContentsSubCategory.Main))
            return;

        if (Singleton<PopupManager>.Instance.GetCurrentPopup<PopupSleepmode>() != null)
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupSleepmode>().Close();

        var localizedText = string.Format(TextManager.Get("Popup/RaidKnight/InviteMessage"), senderNick);
        Singleton<PopupManager>.Instance.Message(localizedText, true, isConfirm =>
        {
            // The invitation node is deleted on either answer so the same invite is not handled
            // again.
            inviteRef.RemoveValueAsync();

            if (isConfirm)
            {
                // Joining needs at least one RaidKnightStageTicket; the ticket is spent later in
                // JoinGameRoom, not here.
                if (!Singleton<DataManager>.Instance.HasCost(Chart.CostType.RaidKnightStageTicket, 1d))
                {
                    Singleton<PopupManager>.Instance.Open<PopupCostClaim>(x =>
                    {
                        x.SetData(Chart.CostType.RaidKnightStageTicket, 1d);
                    });

                    isAcceptInvite = false;
                    return;
                }

                isAcceptInvite = true;
                currentRoomId = roomId;
                // currentRoomId is set before the join write finishes, so later calls already
                // target the new room.
                JoinWaitingRoom(roomId);
            }
            else
            {
                isAcceptInvite = false;
            }
        });
    }

    /// <summary>
    /// Writing players/{uid} with the nickname is what raises ChildAdded on the host and the other
    /// guests.
    /// </summary>
    private void JoinWaitingRoom(string roomId)
    {
        var playerData = new System.Collections.Generic.Dictionary<string, object>
        {
            { "nickname", MyNickname },
        };

        // The continuation marks the client joined whether or not the write succeeded.
        dbRef.Child("matchRooms").Child(roomId).Child("players").Child(MyUid)
            .SetValueAsync(playerData)
            .ContinueWith(_ =>
            {
                UnityMainThreadDispatcher.Enqueue(() =>
                {
                    isJoinWaitingRoom = true;
                    isWaitingRoomHost = false;
                    ListenWaitingRoomPlayers();
                });
            });
    }
    #endregion

    #region Firebase WaitingRoom Functions Matchmaking

    /// <summary>
    /// Kept so CancelMatchMaking leaves the same queue that RequestMatchMaking joined.
    /// </summary>
    private string currentMatchCardIndate;

    /// <summary>
    /// Firebase Functions joinMatchmaking 호출 → 매칭 결과 대기
    /// 즉시 매칭 시 Cloud Function 응답으로 바로 결과 수신
    /// 미매칭 시 matchResults/{uid} 감시로 대기
    /// </summary>
    public void RequestMatchMaking()
    {
        // The match card id comes from the server info of the currently selected server.
        currentMatchCardIndate = Singleton<BackendManager>.Instance.GetServerInfo(Singleton<DataManager>.Instance.CurrentServer()).matchCardIndate;

        // The loading popup's cancel callback is CancelMatchMaking, which drops the listener and
        // leaves the queue.
        Singleton<PopupManager>.Instance.Loading2(TextManager.Get("RaidKnight/Loading/Matching"), true, 15, CancelMatchMaking);

        // An empty room id is sent when the client is not in a waiting room.
        Singleton<FirebaseFunctionsManager>.Instance.RequestMatchmaking(
            currentMatchCardIndate,
            MyNickname,
            currentRoomId ?? "",
            result =>
            {
                // 즉시 매칭된 경우
                if (result.matched)
                {
                    StartGameRoom(result.roomId, result.opponentNick, result.isHost);
                }
                // 대기열에 등록됨 — 결과 감시 시작
                else
                {
                    ListenForMatchResult();
                }
            },
            err =>
            {
                Singleton<PopupManager>.Instance.CloseLoading();
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("RaidKnight/Loading/CancelMatching"));
            }
        );
    }

    // 매칭 결과 ValueChanged 핸들러 참조 (중복 구독 방지 + SetValue 대신 RemoveValue로 정리)
    private Firebase.Database.DatabaseReference _matchResultRef;

    /// <summary>
    /// 대기열에 등록 후 Cloud Function이 매칭했을 때 결과를 수신한다.
    /// /matchResults/{myUid} 에 write되면 자동 트리거됨.
    /// </summary>
    private void ListenForMatchResult()
    {
        // Any earlier listener is removed first, so only one OnMatchResultReceived is attached at
        // a time.
        UnsubscribeMatchResult();

        _matchResultRef = dbRef.Child("matchResults").Child(MyUid);
        _matchResultRef.ValueChanged += OnMatchResultReceived;
    }

    /// <summary>
    /// Reads roomId, isHost and opponentNick from matchResults/{uid}, deletes the node and detaches
    /// the listener, then starts the game on the main thread.
    /// </summary>
    private void OnMatchResultReceived(object sender, Firebase.Database.ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null) return;
        // 초기 연결 시점에 exists=false 이벤트가 오는 경우가 있음 — 무시
        if (!args.Snapshot.Exists) return;

        var roomId       = args.Snapshot.Child("roomId").Value?.ToString() ?? "";
        // A stored boolean comes back as a bool whose ToString is "True"; a stored string "true"
        // would read as false.
        var isHost       = args.Snapshot.Child("isHost").Value?.ToString() == "True";
        var opponentNick = args.Snapshot.Child("opponentNick").Value?.ToString() ?? "";

        // 매칭 결과 수신 후 즉시 노드 삭제
        _matchResultRef?.RemoveValueAsync();
        // The node is deleted and the listener detached before dispatching, so a later value on
        // this node does not start a second game.
        UnsubscribeMatchResult();

        UnityMainThreadDispatcher.Enqueue(() =>
        {
            StartGameRoom(roomId, opponentNick, isHost);
        });
    }

    private void UnsubscribeMatchResult()
    {
        if (_matchResultRef != null)
        {
            _matchResultRef.ValueChanged -= OnMatchResultReceived;
            _matchResultRef = null;
        }
    }

    /// <summary>
    /// Safe to call without a pending match: unsubscribing with no listener does nothing, and the
    /// queue cancel is skipped when no card id was recorded.
    /// </summary>
    public void CancelMatchMaking()
    {
        UnsubscribeMatchResult();

        // Firebase Functions 대기열에서도 취소
        if (!string.IsNullOrEmpty(currentMatchCardIndate))
            Singleton<FirebaseFunctionsManager>.Instance.CancelMatchmaking(currentMatchCardIndate);

        Singleton<PopupManager>.Instance.CloseLoading();
    }
    #endregion

    #region Firebase WaitingRoom Functions StartGame

    /// <summary>
    /// Only the waiting room host can start. Nothing is done on success here; clients start through
    /// OnRoomStateChanged when the room state becomes "playing".
    /// </summary>
    public void StartGame()
    {
        if (!isWaitingRoomHost || string.IsNullOrEmpty(currentRoomId))
            return;

        // On failure the error text from the functions helper is shown directly as a popup
        // message.
        Singleton<FirebaseFunctionsManager>.Instance.StartRaidGame(
            currentRoomId,
            () => { },
            err => Singleton<PopupManager>.Instance.SimpleMessage(err)
        );
    }

    private void StartGameFromRoom()
    {
        StartCoroutine(StartGameFromRoomCoroutine());
    }

    /// <summary>
    /// Reads the room to learn the host's nickname, then enters a game room named after the waiting
    /// room.
    /// </summary>
    private IEnumerator StartGameFromRoomCoroutine()
    {
        var task = dbRef.Child("matchRooms").Child(currentRoomId).GetValueAsync();
        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsFaulted)
            yield break;

        var host = task.Result.Child("host").Value?.ToString() ?? "";
        var amHost = host == MyNickname;
        // For example, waiting room "a1b2c3d4e5f6" leads to game room "game_a1b2c3d4e5f6".
        var gameRoomId = "game_" + currentRoomId;

        // The host passes an empty opponent, so only its own record is added; a guest passes the
        // host's nickname as its one opponent.
        StartGameRoom(gameRoomId, amHost ? "" : host, amHost);
    }
    /// <summary>
    /// Shared entry point for the waiting room start and both matchmaking paths.
    /// </summary>
    private void StartGameRoom(string gameRoomId, string opponentNick, bool isHost)
    {
        Singleton<PopupManager>.Instance.CloseAll();
        Singleton<PopupManager>.Instance.CloseLoading();

        // Waiting room listeners are detached before currentRoomId is replaced, so they stop
        // tracking the old room.
        UnsubscribeWaitingRoomListeners();
        currentRoomId = gameRoomId;
        isConnectGameServer = true;
        isSuperGamer = isHost;

        chatStringBuilder.Clear();

        // Slots are rebuilt before records are added, so this client's record always takes slot 0.
        InitializeMatchUserDatas();

        var mine = new MatchUserGameRecord()
        {
            m_nickname = MyNickname,
            m_isSuperGamer = isHost,
            m_sessionId = MyUid,
        };
        // AddRaidPlayerData also sets isSuperGamer from the record.
        AddRaidPlayerData(mine);

        // At most one other human is added here; further players are not added to raidPlayerDatas
        // by this method.
        if (!string.IsNullOrEmpty(opponentNick))
        {
            var opponent = new MatchUserGameRecord()
            {
                m_nickname = opponentNick,
                m_isSuperGamer = !isHost,
                m_sessionId = "",
            };
            AddRaidPlayerData(opponent);
        }

        // JoinGameRoom is handed to GoScene to run with the change to the raid scene.
        Singleton<CustomSceneManager>.Instance.GoScene(CustomSceneManager.Scene.Raid, null, JoinGameRoom);
    }

    /// <summary>
    /// ChildAdded fires for relay and chat entries already in the room as well as new ones.
    /// Messages this client pushes also come back through its own listener, because nothing filters
    /// by sender.
    /// </summary>
    private void JoinGameRoom()
    {
        relayRef = dbRef.Child("matchRooms").Child(currentRoomId).Child("relay");
        relayRef.ChildAdded += OnRelayDataReceived;

        chatRef = dbRef.Child("matchRooms").Child(currentRoomId).Child("chat");
        chatRef.ChildAdded += OnChatDataReceived;

        // The ticket checked when the invitation was accepted is spent here, and the coin data is
        // saved.
        Singleton<DataManager>.Instance.UseCost(Chart.CostType.RaidKnightStageTicket, 1);
        Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData").SaveData(false, true);

        Singleton<FirebaseManager>.Instance.Log("log_dg_enter",
            new FirebaseManager.LogParam("idx", "RaidKnightStage"),
            new FirebaseManager.LogParam("type", Singleton<GameManager>.Instance.CurrentSelectRaidChapter.ToString()),
            new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(Chart.CostType.RaidKnightStageTicket).ToString()),
            new FirebaseManager.LogParam("used_quan", "1"),
            new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.RaidKnightStageTicket).ToString()));

        // Both are reset before any relay message for this room can be processed.
        IsReceiveInitData = false;
        receiveReadyCount = 0;
        Singleton<RaidBattleManager>.Instance.SetState(RaidBattleManager.GameState.Init);
        Singleton<RaidBattleManager>.Instance.InitializeCharacters();

        // The host pushes the slot order before its HP snapshot, so it sits earlier in the relay.
        if (isSuperGamer)
            SendInitializeData();

        HPInfo tHpInfo = new HPInfo()
        {
            nickname = MyNickname,
            totalHP = Singleton<StatusManager>.Instance.Hp,
            recoverKillHP = Singleton<StatusManager>.Instance.Hp_Recover_Per_Monster_Kill,
            recoverTimeHP = Singleton<StatusManager>.Instance.Hp_Recover_Per_Second,
            totalMP = Singleton<StatusManager>.Instance.Mp,
            recoverKillMP = Singleton<StatusManager>.Instance.Mp_Recover_Per_Monster_Kill,
            recoverTimeMP = Singleton<StatusManager>.Instance.Mp_Recover_Per_Second,
        };
        // Every client, host or not, broadcasts its own HP and MP values.
        SendData(tHpInfo);
    }

    /// <summary>
    /// Detaches both the relay and chat handlers and clears their references, so calling it again
    /// does nothing.
    /// </summary>
    private void UnsubscribeRelayListener()
    {
        if (relayRef != null)
        {
            relayRef.ChildAdded -= OnRelayDataReceived;
            relayRef = null;
        }
        if (chatRef != null)
        {
            chatRef.ChildAdded -= OnChatDataReceived;
            chatRef = null;
        }
    }
    #endregion

    #region User Datas

    /// <summary>
    /// Six slots, matching the six that SendInitializeData fills with humans and AI.
    /// </summary>
    private void InitializeMatchUserDatas()
    {
        raidPlayerDatas = new RaidPlayerData[6];
        for (int i = 0; i < raidPlayerDatas.Length; i++)
        {
            raidPlayerDatas[i] = new RaidPlayerData();
        }
    }

    /// <summary>
    /// Takes the first slot with no record; First throws if all six are taken.
    /// </summary>
    private void AddRaidPlayerData(MatchUserGameRecord record)
    {
        var pd = raidPlayerDatas.First(x => x.record == null);
        if (record.m_nickname == MyNickname)
        {
            isSuperGamer = record.m_isSuperGamer;
            pd.record = record;
            // This client's data comes from the local PlayerData table, with no wait.
            pd.playerData = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");

            return;
        }

        pd.record = record;
        // Other players' data is fetched by nickname, so their playerData stays null until the
        // callback runs.
        Singleton<BackendManager>.Instance.GetUserDataByNickname(record.m_nickname, (playerData) =>
        {
            pd.playerData = playerData;
        }, true);
    }

    /// <summary>
    /// Rejects a null entry or an idx outside 0..5; otherwise the slot becomes an AI with a
    /// PlayerData built from aiData.
    /// </summary>
    private void AddAIPlayerData(AIData aiData)
    {
        if (aiData == null || aiData.idx < 0 || aiData.idx >= raidPlayerDatas.Length)
            return;

        raidPlayerDatas[aiData.idx].record = null;
        raidPlayerDatas[aiData.idx].isAI = true;
        raidPlayerDatas[aiData.idx].playerData = new User.PlayerData(aiData);

        // Passes the AI's HP to the battle manager, which is the route human HP takes through the
        // hpData relay message.
        Singleton<RaidBattleManager>.Instance.SetHPData(aiData.hp);
    }

    /// <summary>
    /// Clears only record, so that player drops out of the Ready count and MatchResult while its
    /// playerData stays in the slot.
    /// </summary>
    private void DeleteRecord(string nickname)
    {
        for (int i = 0; i < raidPlayerDatas.Length; i++)
        {
            if (raidPlayerDatas[i].record?.m_nickname == nickname)
                raidPlayerDatas[i].record = null;
        }
    }

    /// <summary>
    /// Returns the live array, so callers see later changes to the slots.
    /// </summary>
    public RaidPlayerData[] GetRaidPlayerDatas()
    {
        return raidPlayerDatas;
    }

    public RaidUserList.Data[] GetWaitingRoomUsers()
    {
        return waitingRoomUsers;
    }

    /// <summary>
    /// A nickname already seated is updated in place; otherwise the user takes the lowest free
    /// seat.
    /// </summary>
    public void AddWaitRoomUser(RaidUserList.Data user)
    {
        if (waitingRoomUsers.Any(x => x.nickName == user.nickName))
        {
            // The seat's idx doubles as its array index, which InitializeRoomUserDatas guarantees.
            var i = waitingRoomUsers.SingleOrDefault(x => x.nickName == user.nickName).idx;
            waitingRoomUsers[i].nickName = user.nickName;
            waitingRoomUsers[i].inDate = user.inDate;
            waitingRoomUsers[i].isMine = user.nickName == MyNickname;
            waitingRoomUsers[i].sessionId = user.sessionId;
            waitingRoomUsers[i].isWaiting = false;
        }
        else
        {
            // Free seats are those with an empty nickName; when all seats are full the user is
            // ignored.
            var list = waitingRoomUsers.Where(x => string.IsNullOrEmpty(x.nickName)).ToList();
            if (list.Count == 0)
                return;

            // For example, with seat 0 taken and seats 1 and 2 free, the user gets seat 1.
            var min = list.Min(x => x.idx);

            user.idx = min;
            waitingRoomUsers[min] = user;
            waitingRoomUsers[min].isWaiting = false;
        }

        // Opens the raid popup if it is not open, otherwise refreshes it.
        if (Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRaid>() == null)
            Singleton<PopupManager>.Instance.Open<PopupRaid>();
        else
            Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
    }

    /// <summary>
    /// Writes straight to user.idx, so the caller must give an idx from 0 to maxUserCount - 1.
    /// </summary>
    public void AddWaitRoomInvited(RaidUserList.Data user)
    {
        waitingRoomUsers[user.idx] = user;
    }

    /// <summary>
    /// Frees the seat in place and keeps its idx, so AddWaitRoomUser can reuse it.
    /// </summary>
    public void RemoveWaitRoomUser(string nickname)
    {
        if (!waitingRoomUsers.Any(x => x.nickName == nickname))
            return;

        var i = waitingRoomUsers.SingleOrDefault(x => x.nickName == nickname).idx;
        // Clearing nickName to empty is what marks the seat free for the next join.
        waitingRoomUsers[i].sessionId = null;
        waitingRoomUsers[i].nickName = string.Empty;
        waitingRoomUsers[i].isWaiting = false;

        Singleton<PopupManager>.Instance.UpdatePopup<PopupRaid>();
    }

    /// <summary>
    /// Returns null when no friend list is available; otherwise it returns online friends not
    /// already seated.
    /// </summary>
    public FriendList.Data[] GetInviteList()
    {
        var friends = Singleton<BackendManager>.Instance.GetOnlineFriends();
        if (friends == null)
            return null;

        return friends.Where(x => !waitingRoomUsers.Any(u => u.nickName == x.nickname.S)).ToArray();
    }

    /// <summary>
    /// Humans, sorted by nickname, take indices 0 to n - 1 and AI fill the remaining slots up to
    /// six. For example, humans "b" and "a" become a→0 and b→1, and four AI take idx 2 to 5.
    /// </summary>
    public void SendInitializeData()
    {
        // Sorting by nickname gives the same order whichever slots the humans took locally.
        var raidUser = raidPlayerDatas.Where(x => x.record != null).OrderBy(x => x.record.m_nickname).ToArray();
        InitializeData tInitData = new InitializeData();
        tInitData.orderData = new OrderData[raidUser.Length];

        for (int i = 0; i < raidUser.Length; i++)
        {
            tInitData.orderData[i] = new OrderData(i, raidUser[i].playerData.nickname);
        }

        // With six humans no AI array is sent, and receivers skip AI setup because aiDatas is
        // null.
        if (tInitData.orderData.Length < 6)
        {
            tInitData.aiDatas = new AIData[6 - tInitData.orderData.Length];
            for (int i = 0; i < tInitData.aiDatas.Length; i++)
            {
                tInitData.aiDatas[i] = Singleton<DataManager>.Instance.GetRaidAIData();
                tInitData.aiDatas[i].idx = i + tInitData.orderData.Length;
            }
        }

        // The host receives this through its own relay listener too, so it reorders its slots in
        // the same way as the guests.
        SendData(tInitData);
    }
    #endregion

    #region Firebase Realtime DB Relay (Send)
    // Relay 경로: matchRooms/{gameRoomId}/relay
    private Firebase.Database.DatabaseReference relayRef;
    private Firebase.Database.DatabaseReference chatRef;

    /// <summary>
    /// Push creates a unique key that sorts by creation time. The message carries the JSON text, a
    /// server timestamp and the sender's uid.
    /// </summary>
    private void PushRelayData(string json)
    {
        if (!isConnectGameServer || string.IsNullOrEmpty(currentRoomId))
            return;

        var data = new System.Collections.Generic.Dictionary<string, object>
        {
            { "data",    json },
            { "ts",      Firebase.Database.ServerValue.Timestamp },
            { "sender",  MyUid },
        };

        // The write is not awaited, so a failed push is not reported.
        dbRef.Child("matchRooms").Child(currentRoomId).Child("relay").Push().SetValueAsync(data);
    }

    /// <summary>
    /// Each overload wraps one payload in ProtocolData and pushes it as JSON.
    /// </summary>
    public void SendData(CharacterAttack.RaidData data)
    {
        if (!isConnectGameServer)
            return;

        PushRelayData(JsonConvert.SerializeObject(new ProtocolData(data)));
    }

    public void SendData(Chart.RaidBossAttackType bossAttack)
    {
        if (!isConnectGameServer)
            return;

        PushRelayData(JsonConvert.SerializeObject(new ProtocolData(bossAttack)));
    }

    public void SendData(RaidBattleManager.GameState state)
    {
        if (!isConnectGameServer)
            return;

        PushRelayData(JsonConvert.SerializeObject(new ProtocolData(state)));
    }

    public void SendData(HPInfo hpInfo)
    {
        if (!isConnectGameServer)
            return;

        PushRelayData(JsonConvert.SerializeObject(new ProtocolData(hpInfo)));
    }

    public void SendData(InitializeData initData)
    {
        if (!isConnectGameServer)
            return;

        PushRelayData(JsonConvert.SerializeObject(new ProtocolData(initData)));
    }

    /// <summary>
    /// idx is the slot the damage refers to.
    /// </summary>
    public void SendData(int idx, double damage)
    {
        if (!isConnectGameServer)
            return;

        PushRelayData(JsonConvert.SerializeObject(new ProtocolData(idx, damage)));
    }
    #endregion

    #region Firebase Realtime DB Relay (Receive)

    // Firebase Realtime DB Relay 수신 경로
    private void OnRelayDataReceived(object sender, Firebase.Database.ChildChangedEventArgs args)
    {
        // Entries without a data field are skipped, and processing moves to the main thread.
        if (args.DatabaseError != null) return;

        var json = args.Snapshot.Child("data").Value?.ToString();
        if (string.IsNullOrEmpty(json)) return;

        UnityMainThreadDispatcher.Enqueue(() => ProcessRelayData(json));
    }

    /// <summary>
    /// Processes synchronously on the caller's thread, without the main thread dispatch.
    /// </summary>
    public void OnMatchRelay(string json)
    {
        ProcessRelayData(json);
    }

    /// <summary>
    /// Does nothing when no RaidBattleManager exists; deserialization or handling errors are logged
    /// and that message is dropped.
    /// </summary>
    private void ProcessRelayData(string json)
    {
        if (!Singleton<RaidBattleManager>.HasInstance)
            return;

        try
        {
            ProtocolData data = JsonConvert.DeserializeObject<ProtocolData>(json);

            // Initialization moves each named human to the host's slot index and places the AI.
            if (data.initData != null)
            {
                // Copies the current records first, because the loop overwrites slots whose old
                // contents it may still need. For example, with local "b" in slot 0 and "a" in
                // slot 1, the order a→0 and b→1 still finds b's data after slot 0 has been
                // overwritten.
                var oldData = raidPlayerDatas.Where(x => x.record != null).Select(x => new { x.record, x.playerData }).ToArray();
                for (int i = 0; i < data.initData.orderData.Length; ++i)
                {
                    var order = data.initData.orderData[i];
                    if (order == null || order.idx < 0 || order.idx >= raidPlayerDatas.Length)
                        continue;

                    // A nickname not found locally leaves that slot with a null record and null
                    // playerData.
                    var match = oldData.SingleOrDefault(x => x.record.m_nickname == order.nickname);
                    raidPlayerDatas[order.idx].playerData = match?.playerData;
                    raidPlayerDatas[order.idx].record = match?.record;
                }

                // AI placement runs after the humans, so AI indices decide the final contents of
                // the slots they name.
                if (data.initData.aiDatas != null && data.initData.aiDatas.Length > 0)
                {
                    for (int i = 0; i < data.initData.aiDatas.Length; i++)
                    {
                        AddAIPlayerData(data.initData.aiDatas[i]);
                    }
                }

                IsReceiveInitData = true;
            }
            else if (data.damage != null)
            {
                Singleton<RaidBattleManager>.Instance.ReceivePlayerDamage(data.damage.idx, data.damage.damage);
            }
            else if (data.bossAttackType != Chart.RaidBossAttackType.None)
            {
                Singleton<RaidBattleManager>.Instance.BossAttack(data.bossAttackType);
            }
            else if (data.gameState != RaidBattleManager.GameState.None)
            {
                // Ready messages are counted, including ones this client pushed. The host sends
                // Battle once the count reaches the number of human records; with two humans, the
                // second Ready triggers it.
                if (data.gameState == RaidBattleManager.GameState.Ready)
                {
                    receiveReadyCount++;

                    if (isSuperGamer)
                    {
                        // The test uses >=, so a Ready arriving after the threshold sends Battle
                        // again.
                        if (receiveReadyCount >= raidPlayerDatas.Where(x => x.record != null).Count())
                        {
                            SendData(RaidBattleManager.GameState.Battle);
                        }
                    }
                }
                else
                {
                    // Any other state restarts the Ready count.
                    receiveReadyCount = 0;
                }

                Singleton<RaidBattleManager>.Instance.SetState(data.gameState);
            }
            else if (data.hpData != null)
            {
                Singleton<RaidBattleManager>.Instance.SetHPData(data.hpData);
            }
            else
            {
                // Anything not matched above is treated as an attack, including a message whose
                // fields are all at their defaults.
                Singleton<RaidBattleManager>.Instance.Attack(data);
            }
        }
        catch (Exception e)
        {
            // Only the exception message is logged, and the relay message is not retried.
            Debug.Log("ProcessRelayData error: " + e.Message);
        }
    }
    #endregion

    /// <summary>
    /// Splits human records by slot order: indices below half the count go to first, the rest to
    /// second. With three records, indices 0 and 1 (below 1.5) go to first and index 2 to second;
    /// with one record, second is empty.
    /// </summary>
    public void MatchResult()
    {
        if (string.IsNullOrEmpty(currentRoomId))
            return;

        // AI slots are excluded because they carry no record.
        var records = raidPlayerDatas.Where(x => x.record != null).ToArray();
        var first  = new System.Collections.Generic.List<string>();
        var second = new System.Collections.Generic.List<string>();
        for (int i = 0; i < records.Length; i++)
        {
            if (i < (records.Length * 0.5f))
                first.Add(records[i].record.m_nickname);
            else
                second.Add(records[i].record.m_nickname);
        }

        // Points are applied by the functions helper; a failure is only logged.
        Singleton<FirebaseFunctionsManager>.Instance.SubmitMatchResult(
            currentRoomId,
            first.ToArray(),
            second.ToArray(),
            () => { /* 서버에서 포인트 반영 완료, 클라이언트는 별도 갱신 불필요 */ },
            err => Debug.LogWarning("[BackendMatchManager] SubmitMatchResult failed: " + err)
        );
    }

    /// <summary>
    /// Shows the result screen only when a raid battle manager exists.
    /// </summary>
    public void OnMatchResult(object args)
    {
        if (!Singleton<RaidBattleManager>.HasInstance)
            return;

        Singleton<RaidBattleManager>.Instance.Result();
    }

    /// <summary>
    /// Posts a system line, then drops the player's record, so they no longer count for Ready or
    /// results.
    /// </summary>
    public void OnSessionOffline(string nickname)
    {
        SystemMessage(string.Format(TextManager.Get("RaidKnight/LeaveGameServerUser"), nickname));
        DeleteRecord(nickname);
    }

    /// <summary>
    /// Stops further sends, but the relay and chat listeners stay attached until LeaveGameServer.
    /// </summary>
    public void OnLeaveInGameServer(object args)
    {
        isConnectGameServer = false;
    }

    #region Firebase Realtime DB Chat

    /// <summary>
    /// Each new chat entry appends a line to the shared log on the main thread and pushes the whole
    /// log to the raid UI.
    /// </summary>
    private void OnChatDataReceived(object sender, Firebase.Database.ChildChangedEventArgs args)
    {
        if (args.DatabaseError != null) return;

        var nickname = args.Snapshot.Child("nickname").Value?.ToString() ?? "";
        var message  = args.Snapshot.Child("message").Value?.ToString() ?? "";

        UnityMainThreadDispatcher.Enqueue(() =>
        {
            chatStringBuilder.AppendLine();
            const string chatFormatOthers = "<color=#ffffff>{0} : {1}</color>";
            const string chatFormatMine   = "<color=#58CAFF>{0}</color> : {1}";
            // This client's own lines use the format that colours only the nickname; other
            // players' lines colour the whole line.
            chatStringBuilder.AppendFormat(nickname == MyNickname ? chatFormatMine : chatFormatOthers, nickname, message);

            if (Singleton<RaidUIManager>.HasInstance)
                Singleton<RaidUIManager>.Instance.UpdateChat(chatStringBuilder.ToString());
        });
    }

    /// <summary>
    /// Writes to the same buffer as chat, so system lines interleave with player messages in
    /// arrival order.
    /// </summary>
    public void SystemMessage(string message)
    {
        chatStringBuilder.AppendLine();
        const string chatFormatSystem = "<color=#00ff00>{0}</color>";
        chatStringBuilder.AppendFormat(chatFormatSystem, message);

        if (Singleton<RaidUIManager>.HasInstance)
            Singleton<RaidUIManager>.Instance.UpdateChat(chatStringBuilder.ToString());
    }

    /// <summary>
    /// Sends nothing outside an active game room.
    /// </summary>
    public void SendChat(string message)
    {
        if (!isConnectGameServer || string.IsNullOrEmpty(currentRoomId))
            return;

        var data = new System.Collections.Generic.Dictionary<string, object>
        {
            { "nickname", MyNickname },
            { "message",  message },
            { "ts",       Firebase.Database.ServerValue.Timestamp },
        };
        // The message reaches this client's own chat through the same ChildAdded listener as
        // everyone else's.
        dbRef.Child("matchRooms").Child(currentRoomId).Child("chat").Push().SetValueAsync(data);
    }
    #endregion
}
