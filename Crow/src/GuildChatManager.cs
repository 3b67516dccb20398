/*
 * Keeps one guild chat connection alive for as long as any caller holds an observation lease. It
 * refreshes guild membership, binds the session identity (uid, account generation, guild id,
 * membership epoch, storage generation), and subscribes a Realtime Database query for the newest
 * 200 messages ordered by "ts". Snapshots are posted to the Unity main thread dispatcher and
 * stored in the session. Each async callback is checked against openSerial or the session token,
 * and the identity is checked again on reads, in Update and on guild state changes. A mismatch
 * disconnects and may schedule a bounded backoff reconnect. Send, report and block requests pass
 * the same token check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Firebase;
using Firebase.Database;
using Firebase.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using static Chart;
using Crow.Guild;

/// <summary>
/// Drives the connection from Update, so reconnect attempts and periodic membership checks only
/// advance while this component is updated.
/// </summary>
public sealed class GuildChatManager : Singleton<GuildChatManager>
{
    /// <summary>
    /// Raised after status, message, flag or block-list changes so views can redraw; subscribers
    /// are never removed here.
    /// </summary>
    public event Action Changed;
    /// <summary>
    /// Unsubscribe closure for the currently attached query listener; null whenever no listener is
    /// attached.
    /// </summary>
    private Action detachListener;
    /// <summary>
    /// Single session object reused across connections: Bind issues a new token, Clear empties it,
    /// and every stale-result check compares against its Token.
    /// </summary>
    private readonly Crow.Guild.GuildChatSession session = new Crow.Guild.GuildChatSession();
    /// <summary>
    /// opened spans BeginObserving to EndObserving; received becomes true on the first accepted
    /// snapshot; sending and reporting each allow one request in flight.
    /// </summary>
    private bool opened, received, sending, reporting;
    /// <summary>
    /// Realtime-since-startup seconds before which CanSend is false; each send sets it 1.2 seconds
    /// ahead, and DetachAndClear resets it to 0.
    /// </summary>
    private double nextSend;
    private double nextMembershipRefresh;
    /// <summary>
    /// Incremented by Retry, Disconnect and EndObserving; membership callbacks that captured an
    /// older value return without effect.
    /// </summary>
    private long openSerial;
    private ObservationLeases observations;
    /// <summary>
    /// Lease held by OpenChat and released by CloseChat, so those two calls count as a single
    /// observer.
    /// </summary>
    private IDisposable legacyObservation;
    /// <summary>
    /// With backoff Math.Min(8, 1&lt;&lt;attempts), the waits before attempts 1 to 6 are 1, 2, 4,
    /// 8, 8 and 8 seconds; after that the reconnect is cancelled.
    /// </summary>
    private const int MaxReconnectAttempts = 6;
    /// <summary>
    /// Copy of the identity taken at disconnect time; when non-null, a reconnect is pending and
    /// UpdateReconnect will try to rebind to exactly this identity.
    /// </summary>
    private Crow.Guild.GuildChatSession reconnectIdentity;
    private int reconnectAttempts;
    private double nextReconnect;
    private bool reconnectRefreshing;
    /// <summary>
    /// Injectable readers and clock; the defaults read the singletons and Unity's realtime clock.
    /// </summary>
    private Func<Tuple<string, int, string, long>> identityReader = ReadIdentity;
    private Func<Tuple<string, int, string>> connectionScopeReader = ReadConnectionScope;
    private Func<double> reconnectClock = () => Time.realtimeSinceStartupAsDouble;
    private Func<bool> commandPending = () => Singleton<GuildManager>.HasInstance && Singleton<GuildManager>.Instance.HasPendingGuildCommand;
    /// <summary>
    /// Null by default; when set, membershipRefresh replaces the GuildManager refresh and
    /// subscribeOverride replaces the database subscription.
    /// </summary>
    private Action<Action<bool, string>> membershipRefresh;
    private Action<long> subscribeOverride;

    public string Status { get; private set; } = "";
    /// <summary>
    /// Validation runs first and can disconnect as a side effect, so reading Messages may change
    /// Status and raise Changed.
    /// </summary>
    public IReadOnlyList<GuildChatMessage> Messages { get { ValidateCurrentSession(); return session.Messages; } }
    public bool Ready { get { return ValidateCurrentSession() && received; } }
    public bool CanSend { get { return Ready && !sending && Time.realtimeSinceStartupAsDouble>=nextSend; } }
    /// <summary>
    /// Returns the token without validation, unlike the other session getters.
    /// </summary>
    public long SessionToken { get { return session.Token; } }
    public string ViewerUid { get { ValidateCurrentSession(); return session.Uid; } }

    /// <summary>
    /// Reference-counts observers: begin runs when the count goes from 0 to 1, and end runs when it
    /// returns to 0 or when DisposeAll is called.
    /// </summary>
    public sealed class ObservationLeases
    {
        public ObservationLeases(Action begin,Action end){this.begin=begin;this.end=end;}
        public int Count{get{return leases.Count;}}
        public IDisposable Acquire()
        {
            Lease lease=new Lease(this);
            leases.Add(lease);
            // If begin throws, disposing the lease removes it again; because it was the only
            // lease, Release also invokes end before the exception propagates.
            try{if(leases.Count==1)begin();}
            catch{lease.Dispose();throw;}
            return lease;
        }
        /// <summary>Detaches every live handle from this owning lifetime without firing its stale Dispose.</summary>
        public void DisposeAll()
        {
            // Returning early on an empty set keeps end from firing when nothing is being
            // observed.
            if(leases.Count==0)
                return;
            // With Owner cleared, any Dispose call on these handles afterward does nothing, so end
            // is not fired a second time.
            foreach(var lease in leases)
                lease.Owner=null;
            leases.Clear();
            end();
        }
        private void Release(Lease lease)
        {
            // Remove returns false for a lease that is already gone, so end runs only on the real
            // transition to zero.
            if(leases.Remove(lease)&&leases.Count==0)
                end();
        }
        private sealed class Lease:IDisposable
        {
            internal ObservationLeases Owner;
            internal Lease(ObservationLeases owner){Owner=owner;}
            public void Dispose()
            {
                // Owner is swapped to null before Release, so a second Dispose on the same handle
                // is a no-op.
                var owner=Owner;
                Owner=null;
                if(owner==null)return;
                owner.Release(this);
            }
        }
        private readonly Action begin,end;
        private readonly HashSet<Lease> leases=new HashSet<Lease>();
    }

    /// <summary>
    /// Each caller gets its own handle; only the first live handle starts observing, and disposing
    /// the last one stops it.
    /// </summary>
    public IDisposable AcquireObservation()
    {
        if(observations==null)
            observations=new ObservationLeases(BeginObserving,EndObserving);
        return observations.Acquire();
    }

    public void OpenChat()
    {
        // Calling OpenChat repeatedly holds at most one lease.
        if(legacyObservation==null)
            legacyObservation=AcquireObservation();
    }
    public void CloseChat()
    {
        legacyObservation?.Dispose();
        legacyObservation=null;
    }
    private void BeginObserving()
    {
        // opened must be set before Retry, which returns immediately while it is false.
        opened=true;
        Singleton<GuildManager>.Instance.StateChanged+=OnGuildChanged;
        Singleton<BackendChatManagerV2>.Instance.BlockListChanged+=OnBlocksChanged;
        // true allows reusing guild state refreshed within the last 30 seconds instead of forcing
        // a new read.
        Retry(true);
    }

    public void PauseForGuildCommand()
    {
        // With nothing open or no active session, only a leftover listener is dropped and no
        // reconnect is scheduled.
        if(!opened||!session.Active)
        {
            if(detachListener!=null)
                DetachAndClear();
            return;
        }
        // Disconnecting with reconnect=true stores the identity; UpdateReconnect then waits while
        // a guild command is pending and rebinds afterward.
        Disconnect(Crow.Guild.GuildLocalization.T("길드 채팅을 연결하고 있습니다."),true);
    }

    public void Retry()
    {
        Retry(false);
    }

    private void ReadMembership(bool reuseRecent,Action<bool,string> done)
    {
        // The test hook takes precedence and ignores reuseRecent.
        if(membershipRefresh!=null)
        {
            membershipRefresh(done);
            return;
        }
        if(reuseRecent)
            Singleton<GuildManager>.Instance.RefreshIfOlderThan(30d,done);
        else
            Singleton<GuildManager>.Instance.Refresh(done);
    }

    private double MembershipRefreshDelay()
    {
        // A non-positive authoritative delay falls back to 30 seconds; for example, 0 or -5 gives
        // 30.
        double delay=membershipRefresh!=null
            ? 30d
            : Singleton<GuildManager>.Instance.GetAuthoritativeRefreshDelay(30d);
        return delay>0d ? delay : 30d;
    }

    private void Retry(bool reuseRecent)
    {
        if(!opened)
            return;
        // Cancels any pending reconnect and drops the old listener and session before bumping the
        // serial, so any late snapshot or membership result is ignored.
        CancelReconnect();
        DetachAndClear();
        long serial=++openSerial;
        Status=Crow.Guild.GuildLocalization.T("길드 채팅을 연결하고 있습니다.");
        Changed?.Invoke();
        ReadMembership(reuseRecent,(bool ok,string code) =>
        {
            // Serial mismatch means another Retry, a Disconnect or EndObserving ran while
            // membership was loading.
            if(!opened||serial!=openSerial)
                return;
            string uid,storage;
            int generation;
            string guildId;
            long epoch;
            if(!ok||!TryReadConnectionIdentity(out uid,out generation,out guildId,out epoch,out storage))
            {
                Status=Crow.Guild.GuildLocalization.T("길드 정보를 확인할 수 없습니다. 다시 연결해 주세요.");
                Changed?.Invoke();
                return;
            }
            // Bind returns the new session token, which Subscribe and the listener keep for their
            // stale-result checks.
            Subscribe(session.Bind(uid,generation,guildId,epoch,storage));
        });
    }

    private void Subscribe(long token)
    {
        // The scope is read again because the account or storage generation can change between
        // binding and subscribing; any mismatch ends without reconnect.
        var scope=connectionScopeReader();
        if(!session.Active||!IsCurrent(token)
            ||scope.Item1!=session.Uid||scope.Item2!=session.AccountGeneration
            ||scope.Item3!=session.StorageGeneration)
        {
            Disconnect(Crow.Guild.GuildLocalization.T("길드 정보가 변경되었습니다. 다시 연결해 주세요."),false);
            return;
        }
        // Schedules the first periodic membership check that Update performs.
        nextMembershipRefresh=Time.realtimeSinceStartupAsDouble+MembershipRefreshDelay();
        try
        {
            // Removing the previous listener first keeps at most one query listener attached.
            RemoveListener();
            if(subscribeOverride!=null)
            {
                subscribeOverride(token);
                return;
            }
            var app=FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            // A missing default app or a different project id is turned into an exception, which
            // the catch below reports as a disconnect without reconnect.
            if(app==null || app.Options.ProjectId!="your-firebase-project-id")
                throw new InvalidOperationException();
            var database=FirebaseDatabase.GetInstance(app,"https://guild-chat-db.example");
            // A null storage generation selects the "chat"/ChannelId path; otherwise the path is
            // "guildChat"/storage generation/guild id.
            DatabaseReference reference=session.StorageGeneration==null
                ? database.GetReference("chat").Child(session.ChannelId)
                : database.GetReference("guildChat").Child(session.StorageGeneration).Child(session.GuildId);
            var query=reference.OrderByChild("ts").LimitToLast(200);
            EventHandler<ValueChangedEventArgs> listener=(sender,args)=>
            {
                // Receive is queued on the main thread with the token captured here, so snapshots
                // for a replaced session are dropped.
                UnityMainThreadDispatcher.Enqueue(()=>Receive(token,args));
            };
            // The closure captures this exact query and delegate so RemoveListener detaches the
            // same handler.
            detachListener=()=>query.ValueChanged-=listener;
            query.ValueChanged+=listener;
        }
        catch(Exception)
        {
            Disconnect(Crow.Guild.GuildLocalization.T("길드 채팅을 연결할 수 없습니다. 다시 연결해 주세요."),false);
        }
    }
    private void EndObserving()
    {
        opened=false;
        // Bumping the serial makes any in-flight membership callback return without effect after
        // observation ends.
        openSerial++;
        CancelReconnect();
        // Only unsubscribes from singletons that still have an instance, since teardown can run
        // after they are gone.
        if(Singleton<GuildManager>.HasInstance)
            Singleton<GuildManager>.Instance.StateChanged-=OnGuildChanged;
        if(Singleton<BackendChatManagerV2>.HasInstance)
            Singleton<BackendChatManagerV2>.Instance.BlockListChanged-=OnBlocksChanged;
        DetachAndClear();
        Status="";
        Changed?.Invoke();
    }
    private void DetachAndClear()
    {
        session.Clear();
        // Reset together with the session so a new connection never inherits an in-flight send,
        // report or cooldown.
        received=sending=reporting=false;
        nextSend=0d;
        RemoveListener();
    }
    private void RemoveListener()
    {
        detachListener?.Invoke();
        detachListener=null;
    }
    private void Disconnect(string message,bool reconnect=false)
    {
        // The identity is copied only when none is stored yet; a failed reconnect keeps the
        // original identity and its attempt count.
        if(reconnect&&opened&&reconnectIdentity==null&&session.Active)
        {
            reconnectIdentity=new Crow.Guild.GuildChatSession();
            reconnectIdentity.Bind(session.Uid,session.AccountGeneration,session.GuildId,
                session.Epoch,session.StorageGeneration);
        }
        // A disconnect that does not request reconnect also abandons any pending one.
        if(!reconnect)
            CancelReconnect();
        openSerial++;
        DetachAndClear();
        reconnectRefreshing=false;
        if(reconnectIdentity!=null)
        {
            // A changed account scope or the attempt limit ends reconnecting; otherwise the wait
            // is min(8, 2^attempts) seconds, for example 4 seconds after the second failed
            // attempt.
            if(!MatchesReconnectScope()||reconnectAttempts>=MaxReconnectAttempts)
                CancelReconnect();
            else
                nextReconnect=reconnectClock()+Math.Min(8,1<<reconnectAttempts);
        }
        Status=message;
        Changed?.Invoke();
    }
    private void CancelReconnect()
    {
        reconnectIdentity=null;
        reconnectAttempts=0;
        reconnectRefreshing=false;
    }
    private bool MatchesReconnectScope()
    {
        // Only uid, account generation and storage generation are compared here; guild id and
        // epoch are checked after the membership refresh.
        if(reconnectIdentity==null)
            return false;
        var scope=connectionScopeReader();
        return scope.Item1==reconnectIdentity.Uid
            && scope.Item2==reconnectIdentity.AccountGeneration
            && scope.Item3==reconnectIdentity.StorageGeneration;
    }
    private void UpdateReconnect()
    {
        // Runs every frame from Update; only acts while observation is open and a reconnect is
        // pending.
        if(!opened||reconnectIdentity==null)
            return;
        if(!MatchesReconnectScope())
        {
            CancelReconnect();
            return;
        }
        if(commandPending())
            return;
        // Waits while a session is already active, while a refresh is in flight, or until the
        // backoff time has passed.
        if(session.Active||reconnectRefreshing||reconnectClock()<nextReconnect)
            return;
        reconnectAttempts++;
        reconnectRefreshing=true;
        // Captures the serial without incrementing it, so a Retry or Disconnect in the meantime
        // invalidates this attempt.
        long serial=openSerial;
        ReadMembership(false,(bool ok,string code)=>
        {
            // reconnectIdentity may have been cleared by a successful Receive or a cancel while
            // the refresh ran.
            if(!opened||serial!=openSerial||reconnectIdentity==null)
                return;
            reconnectRefreshing=false;
            if(!MatchesReconnectScope())
            {
                CancelReconnect();
                return;
            }
            if(!ok)
            {
                // A failed refresh counts as a failed attempt: reconnect=true keeps the stored
                // identity and schedules the next, longer wait.
                Disconnect(Crow.Guild.GuildLocalization.T("길드 정보를 확인할 수 없습니다. 다시 연결해 주세요."),true);
                return;
            }
            string uid,storage;
            int generation;
            string guildId;
            long epoch;
            // Passing the stored identity's own token compares against the identity captured at
            // disconnect; a different guild or membership epoch cancels reconnecting.
            if(!TryReadConnectionIdentity(out uid,out generation,out guildId,out epoch,out storage)
                || !reconnectIdentity.Matches(reconnectIdentity.Token,uid,generation,guildId,epoch,storage))
            {
                CancelReconnect();
                return;
            }
            // Rebinds with the storage generation captured at disconnect.
            Subscribe(session.Bind(uid,generation,guildId,epoch,reconnectIdentity.StorageGeneration));
        });
    }

    private void Update()
    {
        // Reconnect bookkeeping runs before the early return, because it is needed exactly when no
        // session is active.
        UpdateReconnect();
        if(!opened||!session.Active)return;
        if(!IsCurrent(session.Token))
        {
            Disconnect(Crow.Guild.GuildLocalization.T("길드 정보가 변경되었습니다. 다시 연결해 주세요."),true);
            return;
        }
        // The next check is set 30 seconds ahead before the request, so no duplicate request
        // starts while one is outstanding.
        if(Time.realtimeSinceStartupAsDouble<nextMembershipRefresh)return;
        nextMembershipRefresh=Time.realtimeSinceStartupAsDouble+30d;
        long token=session.Token;
        ReadMembership(true,(bool ok,string code)=>
        {
            // A token change means the session was rebound or cleared while the refresh ran.
            if(!opened||token!=session.Token)return;
            if(!ok||!IsCurrent(token))
            {
                Disconnect(Crow.Guild.GuildLocalization.T("길드 정보를 확인할 수 없습니다. 다시 연결해 주세요."),true);
                return;
            }
            // On success the authoritative delay replaces the provisional 30 seconds.
            nextMembershipRefresh=Time.realtimeSinceStartupAsDouble+MembershipRefreshDelay();
        });
    }
    private void OnGuildChanged(GuildMyState state)
    {
        // Reacts to guild state changes at once instead of waiting for the next Update validation.
        if(session.Active&&!IsCurrent(session.Token))
            Disconnect(Crow.Guild.GuildLocalization.T("길드 정보가 변경되었습니다. 다시 연결해 주세요."),true);
    }
    private void OnBlocksChanged()
    {
        Changed?.Invoke();
    }

    private void Shutdown()
    {
        // The legacy handle is dropped without disposing it; DisposeAll below detaches it instead.
        legacyObservation = null;
        // Without a lease set, EndObserving runs directly; otherwise DisposeAll detaches every
        // handle and fires end once.
        if(observations==null)
            EndObserving();
        else
            observations.DisposeAll();
    }

    protected override void OnDestroy()
    {
        Shutdown();
        base.OnDestroy();
    }

    protected override void OnApplicationQuit()
    {
        Shutdown();
        base.OnApplicationQuit();
    }

    private static Tuple<string,int,string,long> ReadIdentity()
    {
        // Returns the null/-1 tuple while a singleton is missing, user data is incomplete, an
        // account transition is in progress, guild state is not fresh, or a guild command is
        // pending.
        if(!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance
            || !Singleton<GuildManager>.HasInstance || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress
            || !Singleton<GuildManager>.Instance.HasFreshState
            || Singleton<GuildManager>.Instance.HasPendingGuildCommand)
            return new Tuple<string,int,string,long>(null,-1,null,-1L);
        var state=Singleton<GuildManager>.Instance.State;
        // Also returns the null/-1 tuple when guild features are disabled or the player has no
        // guild; TryReadIdentity rejects that tuple.
        if(state==null || !state.Enabled || !state.InGuild)
            return new Tuple<string,int,string,long>(null,-1,null,-1L);
        return new Tuple<string,int,string,long>(Singleton<FirebaseAuthManager>.Instance.UserId,
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration,
            state.Guild.GuildId,state.MembershipEpoch);
    }

    private static Tuple<string,int,string> ReadConnectionScope()
    {
        // Requires fewer conditions than ReadIdentity; the storage generation it returns may be
        // null, which selects the "chat" path in Subscribe.
        if(!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance
            || !Singleton<GuildManager>.HasInstance || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress)
            return new Tuple<string,int,string>(null,-1,null);
        return new Tuple<string,int,string>(Singleton<FirebaseAuthManager>.Instance.UserId,
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration,
            Singleton<GuildManager>.Instance.StorageGeneration);
    }

    private bool TryReadIdentity(out string uid,out int generation,out string guildId,out long epoch)
    {
        // A pending guild command makes identity unreadable, so IsCurrent is false during
        // commands.
        if(commandPending())
        {
            uid=guildId=null;
            generation=-1;
            epoch=-1L;
            return false;
        }
        var values=identityReader();
        uid=values.Item1; generation=values.Item2; guildId=values.Item3; epoch=values.Item4;
        // A valid identity needs non-empty uid and guild id, generation >= 0 and epoch > 0; an
        // epoch of 0 is rejected.
        return !string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(guildId) && generation>=0 && epoch>0L;
    }
    private bool TryReadConnectionIdentity(out string uid,out int generation,out string guildId,
        out long epoch,out string storageGeneration)
    {
        bool identity=TryReadIdentity(out uid,out generation,out guildId,out epoch);
        var scope=connectionScopeReader();
        // storageGeneration is set from the scope even when the method returns false.
        storageGeneration=scope.Item3;
        // The scope must report the same uid and account generation as the guild identity.
        return identity && scope.Item1==uid && scope.Item2==generation;
    }
    private bool IsCurrent(long token)
    {
        string uid,guildId;
        int generation;
        long epoch;
        // Used by every callback: false once closed, while the identity is unreadable, or when any
        // bound field or the token differs.
        return opened && TryReadIdentity(out uid,out generation,out guildId,out epoch)
            && session.Matches(token,uid,generation,guildId,epoch,connectionScopeReader().Item3);
    }

    private bool ValidateCurrentSession()
    {
        if(!opened || !session.Active)
            return false;
        if(IsCurrent(session.Token))
            return true;
        // Getters call this, so reading Ready or Messages can disconnect and schedule a reconnect.
        Disconnect(Crow.Guild.GuildLocalization.T("길드 정보가 변경되었습니다. 다시 연결해 주세요."),true);
        return false;
    }

    public string LatestPreview
    {
        get
        {
            // Empty whenever no snapshot has been accepted for the current session.
            return Ready ? BuildLatestPreview(session.Messages,IsBlocked,DisplayText) : "";
        }
    }

    public bool BindLatestPreview(Text label)
    {
        // The label is cleared first so a previous nickname binding does not stay visible when no
        // preview is found.
        Crow.Guild.GuildNickname.Clear(label);
        if(label==null || !Ready)
            return false;

        for(int index=session.Messages.Count-1;index>=0;index--)
        {
            GuildChatMessage message=session.Messages[index];
            if(IsBlocked(message))
                continue;

            // Whitespace runs collapse to one space and ends are trimmed, for example "hi\n  there
            // " becomes "hi there"; blank results are skipped.
            string body=Regex.Replace(DisplayText(message)??"",@"\s+"," ").Trim();
            if(body.Length==0)
                continue;
            if(message.IsSystem)
            {
                label.text=body;
            }
            else
            {
                string nickname=Regex.Replace(message.Nickname??"",@"\s+"," ").Trim();
                if(nickname.Length==0)
                    nickname=Crow.Guild.GuildLocalization.T("길드원");
                // The formatter prefixes the resolved display name, giving "name: body" like
                // BuildLatestPreview.
                Crow.Guild.GuildNickname.Bind(label,message.Uid,nickname,display=>display+": "+body);
            }
            return true;
        }
        return false;
    }

    public static string BuildLatestPreview(IReadOnlyList<GuildChatMessage> messages,
        Func<GuildChatMessage,bool> blocked,Func<GuildChatMessage,string> display)
    {
        // Scans newest to oldest and returns the first message that is neither blocked nor blank;
        // an empty list gives "".
        for(int index=messages.Count-1;index>=0;index--)
        {
            GuildChatMessage message=messages[index];
            if(blocked(message))
                continue;

            string body=Regex.Replace(display(message)??"",@"\s+"," ").Trim();
            if(body.Length==0)
                continue;
            // System messages show only their text, with no name prefix.
            if(message.IsSystem)
                return body;
            string nickname=Regex.Replace(message.Nickname??"",@"\s+"," ").Trim();
            if(nickname.Length==0)
                nickname=Crow.Guild.GuildLocalization.T("길드원");
            return nickname+": "+body;
        }
        return "";
    }

    private void Receive(long token,ValueChangedEventArgs args)
    {
        // Snapshots for an older token or arriving after observation ended are dropped.
        if(!opened||token!=session.Token)return;
        if(args.DatabaseError!=null)
        {
            // Database errors go straight to disconnect handling before the identity check.
            HandleDatabaseError(args.DatabaseError.Code);
            return;
        }
        if(!IsCurrent(token))
        {
            Disconnect(Crow.Guild.GuildLocalization.T("길드 정보가 변경되었습니다. 다시 연결해 주세요."),true);
            return;
        }
        List<KeyValuePair<string,JObject>> pairs=new List<KeyValuePair<string,JObject>>();
        try
        {
            if(args.Snapshot!=null)
                foreach(DataSnapshot child in args.Snapshot.Children)
                {
                    // The "_meta" child is excluded from messages.
                    if(child.Key=="_meta")
                        continue;
                    // A child whose JSON fails to parse is skipped on its own; the rest of the
                    // snapshot is still used.
                    try { pairs.Add(new KeyValuePair<string,JObject>(child.Key,JObject.Parse(child.GetRawJsonValue()))); }
                    catch(Exception) { }
                }

            // Replace returning false leaves state and Status unchanged.
            if(!session.Replace(token,pairs))
                return;
            // An accepted snapshot ends any reconnect and resets the attempt count.
            CancelReconnect();
            received=true;
            // An empty snapshot shows an empty-chat hint instead of a blank status.
            Status=pairs.Count==0?Crow.Guild.GuildLocalization.T("길드원에게 첫 인사를 건네보세요."):"";
            Changed?.Invoke();
        }
        catch(Exception)
        {
            // Failures outside per-child parsing disconnect without reconnect.
            Disconnect(Crow.Guild.GuildLocalization.T("채팅 기록을 읽을 수 없습니다. 다시 연결해 주세요."),false);
        }
    }

    private void HandleDatabaseError(int code)
    {
        // Only PermissionDenied, Disconnected and Unavailable schedule a reconnect; any other code
        // disconnects for good.
        Disconnect(Crow.Guild.GuildLocalization.T("길드 채팅 권한을 확인할 수 없습니다. 다시 연결해 주세요."),
            code==(int)DatabaseError.PermissionDenied
            ||code==(int)DatabaseError.Disconnected
            ||code==(int)DatabaseError.Unavailable);
    }

    public bool Send(string raw,Action<bool,string> done)
    {
        // Fails at once through done when not ready, already sending, cooling down, or no longer
        // current.
        if(!CanSend || !IsCurrent(session.Token))
        {
            done?.Invoke(false,Crow.Guild.GuildLocalization.T("연결 상태를 확인한 뒤 다시 시도해 주세요."));
            return false;
        }
        string message,text; ERROR_MESSAGE error;
        // Normalization is delegated to BackendChatManagerV2; any failure reports the length rule
        // message whatever the error value.
        if(!BackendChatManagerV2.TryNormalizeMessage(raw,out text,out error))
        {
            done?.Invoke(false,Crow.Guild.GuildLocalization.T("메시지는 1~40자, 최대 160바이트로 입력해 주세요."));
            return false;
        }
        message=text;
        if(Singleton<ChatFilterManager>.HasInstance && Singleton<ChatFilterManager>.Instance.ContainsForbiddenWordForChat(message))
        {
            done?.Invoke(false,Crow.Guild.GuildLocalization.T("사용할 수 없는 표현이 포함되어 있습니다."));
            return false;
        }
        long token=session.Token;
        // Sending and the 1.2 second cooldown are set before the call, so CanSend is false until
        // the result arrives.
        sending=true;
        nextSend=Time.realtimeSinceStartupAsDouble+1.2d;
        Changed?.Invoke();
        // expectedMembershipEpoch and the optional storageGeneration let the server check the
        // sender's bound membership.
        var data=new Dictionary<string,object>{{"channelId",session.ChannelId},{"message",message},{"expectedMembershipEpoch",session.Epoch}};
        if(session.StorageGeneration!=null)data["storageGeneration"]=session.StorageGeneration;
        Singleton<FirebaseFunctionsManager>.Instance.CallGuildChat("sendChatMessageV2",data,
            (bool ok,string code)=>
            {
                // Results for a replaced session are ignored entirely, done included;
                // DetachAndClear already reset sending for the new session.
                if(!IsCurrent(token))return;
                sending=false;
                // Access errors disconnect; PermissionDenied and FailedPrecondition schedule a
                // reconnect, while Unauthenticated does not.
                if(!ok && IsAccessError(code))
                    Disconnect(Crow.Guild.GuildLocalization.T("길드 채팅 권한이 변경되었습니다. 다시 연결해 주세요."),
                        code=="PermissionDenied" || code=="FailedPrecondition");
                else
                    Changed?.Invoke();
                done?.Invoke(ok,ok?"":ErrorText(code));
            });
        // true only means the request was dispatched, not that it was delivered.
        return true;
    }

    public bool CanModerate(GuildChatMessage message)
    {
        // Requires a ready session that owns the message, and excludes system messages and the
        // viewer's own messages.
        return Ready && session.Owns(message) && !message.IsSystem && message.Uid!=session.Uid;
    }
    public bool IsBlocked(GuildChatMessage message)
    {
        // System messages are never blocked, and nothing is blocked when no block-list manager
        // exists.
        return !message.IsSystem && Singleton<BackendChatManagerV2>.HasInstance
            && Singleton<BackendChatManagerV2>.Instance.IsBlocked(message.Uid,message.Nickname);
    }

    public void Report(GuildChatMessage message,string reason,Action<bool,string> done)
    {
        Dictionary<string,object> data;
        // Allows one report at a time; TryReport both checks eligibility and builds the payload.
        if(reporting || !Ready || !IsCurrent(session.Token) || !session.TryReport(message,reason,out data))
        {
            done?.Invoke(false,Crow.Guild.GuildLocalization.T("이 메시지는 더 이상 신고할 수 없습니다."));
            return;
        }
        long token=session.Token;
        reporting=true;
        if(session.StorageGeneration!=null)data["storageGeneration"]=session.StorageGeneration;
        Singleton<FirebaseFunctionsManager>.Instance.CallGuildChat("reportChatMessageV2",data,(bool ok,string code)=>
        {
            // Results for a replaced session are dropped without calling done.
            if(!IsCurrent(token))return;
            reporting=false;
            if(!ok && IsAccessError(code))
                Disconnect(Crow.Guild.GuildLocalization.T("길드 채팅 권한이 변경되었습니다. 다시 연결해 주세요."),
                    code=="PermissionDenied" || code=="FailedPrecondition");
            done?.Invoke(ok,ok?Crow.Guild.GuildLocalization.T("신고를 접수했습니다."):ErrorText(code));
        });
    }

    public void Block(GuildChatMessage message,Action<bool> done)
    {
        if(!CanModerate(message) || !IsCurrent(session.Token))
        {
            done?.Invoke(false);
            return;
        }
        long token=session.Token;
        Singleton<BackendChatManagerV2>.Instance.Block(message.Uid,message.Nickname,(bool ok)=>
        {
            // done is invoked only while the session that started the block is still current.
            if(IsCurrent(token))
            {
                Changed?.Invoke();
                done?.Invoke(ok);
            }
        });
    }

    private static bool IsAccessError(string code)
    {
        // These three codes mean access was lost; Send and Report disconnect on them.
        return code=="PermissionDenied" || code=="Unauthenticated" || code=="FailedPrecondition";
    }

    private static string ErrorText(string code)
    {
        // Codes where the outcome is unknown ask the user to check the chat history first;
        // ResourceExhausted asks to wait; any other code gets a generic failure text.
        return code=="TIMEOUT"||code=="UNAVAILABLE"||code=="RESPONSE"||
            code=="Unavailable"||code=="Internal"||code=="Unknown"||
            code=="DeadlineExceeded"||code=="Cancelled"
            ? Crow.Guild.GuildLocalization.T("결과를 확인하지 못했습니다. 채팅 기록을 확인한 뒤 다시 시도해 주세요.")
            : code=="ResourceExhausted" ? Crow.Guild.GuildLocalization.T("잠시 후 다시 시도해 주세요.") : Crow.Guild.GuildLocalization.T("요청을 처리하지 못했습니다. 다시 확인해 주세요.");
    }

    public string DisplayText(GuildChatMessage message)
    {
        // User messages are returned as stored; system events are mapped to localized templates.
        if(!message.IsSystem)return message.Text;
        string member=MemberName(message.MemberUid),target=MemberName(message.ToUid);
        switch(message.EventType)
        {
            case "created":return Crow.Guild.GuildLocalization.T("길드가 창설되었습니다.");
            case "joined":return Crow.Guild.GuildLocalization.T("{0}님이 가입했습니다.",member);
            case "left":return Crow.Guild.GuildLocalization.T("{0}님이 탈퇴했습니다.",member);
            case "kicked":return Crow.Guild.GuildLocalization.T("{0}님이 추방되었습니다.",member);
            case "roleChanged":return Crow.Guild.GuildLocalization.T("{0}님의 직책이 변경되었습니다.",member);
            case "masterTransferred":return Crow.Guild.GuildLocalization.T("{0}님에게 길드장을 위임했습니다.",target);
            case "autoTransferred":return Crow.Guild.GuildLocalization.T("{0}님에게 길드장이 자동 위임되었습니다.",target);
            case "dissolved":return Crow.Guild.GuildLocalization.T("길드가 해산되었습니다.");
            case "levelUp":return Crow.Guild.GuildLocalization.T("길드가 Lv.{0}로 성장했습니다.",message.Level);
            case "giftSent":return Crow.Guild.GuildLocalization.T("{0}님이 {1}을(를) 구매해 길드원에게 우편으로 선물을 보냈습니다.",member,ShopName(message.ShopTableId));
            // Unknown event types give "", which both preview builders skip as blank.
            default:return "";
        }
    }

    private static string ShopName(int shopTableId)
    {
        // Falls back to a generic localized product label when the chart or the row is missing.
        var shopTable=Singleton<DataManager>.HasInstance ? Singleton<DataManager>.Instance.GetChart<ShopTable>("Shop") : null;
        var content=shopTable?.rows.FirstOrDefault(row=>row.ShopTable_ID==shopTableId);
        return content==null ? Crow.Guild.GuildLocalization.T("상품") : TextManager.Get(content.Product_Name);
    }
    private static string MemberName(string uid)
    {
        // Names come from the current guild roster; a member not found or without a nickname gets
        // the localized member label.
        var guild=Singleton<GuildManager>.HasInstance ? Singleton<GuildManager>.Instance.State?.Guild : null;
        var member=guild?.Members.Find(row=>row.Uid==uid);
        if(!string.IsNullOrEmpty(member?.Nickname))
            return Crow.Guild.GuildNickname.Format(member.Nickname,guild.Name);
        return Crow.Guild.GuildLocalization.T("길드원");
    }
}
