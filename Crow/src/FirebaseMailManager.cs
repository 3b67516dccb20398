/*
 * Reads, watches and claims a signed-in player's mail stored under two Realtime Database nodes,
 * "mail" and "mailV2", and runs a background loop that delivers pending guild shop purchases.
 * WatchMailbox subscribes to both nodes, keeps the newest snapshot of each, and after a one-second
 * debounce parses them, rebuilds the cached guild shop deliveries and reports whether any visible
 * mail exists. GetMailList, ReceiveMail and ReceiveAllMail run as coroutines that capture the uid
 * and account data generation at start and stop silently, without callbacks, once IsAccountCurrent
 * no longer matches them. Claims branch on claimProtocolVersion into guild ranking, guild boss,
 * guild shop, arena ticket or purchase recovery flows, and otherwise set the mail's "received"
 * flag. pendingClaims counts running claims so that Update holds off shop delivery while any claim
 * is in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using Crow.Guild;

public class FirebaseMailManager : Singleton<FirebaseMailManager>
{
    /// <summary>
    /// Flat record built by ParseSingleMail from one mailbox child. The Is* properties classify a
    /// mail by isV2, claimProtocolVersion and mailKind together, so a mail read from the "mail"
    /// node (isV2 false) never matches any of them.
    /// </summary>
    public class MailItem
    {
        /// <summary>
        /// For mails read from "mailV2" this is "v2:" plus the storage key; ReceiveMail relies on
        /// that prefix to choose the mailbox and strips it before touching the database.
        /// </summary>
        public string mailId;
        /// <summary>
        /// Holds the titleKey field when present, otherwise localized or plain legacy text chosen
        /// by ResolveLegacyLocalizedText; content follows the same rule.
        /// </summary>
        public string title;
        public string content;
        public bool received;
        /// <summary>
        /// Compared ordinally when sorting lists newest-first; empty when the snapshot has no
        /// "date" child.
        /// </summary>
        public string date;
        public bool isRank;
        public int rank;
        public string rankType;
        public string seasonId;
        /// <summary>
        /// 0 means the field was absent and the mail never expires by time; -1 means it was present
        /// but unparsable or not positive. Because the expiry checks test expiresAt != 0 &amp;&amp;
        /// expiresAt &lt;= now, a -1 value counts as already expired.
        /// </summary>
        public long expiresAt;
        public string mailKind;
        public string lifecycleState;
        public long fulfilledAt;
        public bool isV2;
        public int claimProtocolVersion;
        public string grantId;
        public string fulfillmentStatus;
        public string guildGrantHash;
        public JObject guildPurchase;
        public GuildShopMailGrant guildShopGrant;
        public JObject guildBossReward;
        /// <summary>
        /// True only when the "grants" child is a JSON string that parses to an empty array; any
        /// other content, or a missing child, leaves it false.
        /// </summary>
        public bool guildBossEmptyGrantsValidated;
        public JObject guildRankingReward;
        public bool guildRankingEmptyGrantsValidated;
        /// <summary>
        /// Stays 0 unless a parsable "ticketCount" child exists, and IsArenaResetTicketMail
        /// requires it to be above 0.
        /// </summary>
        public int ticketCount;
        public bool IsGuildShopMail
        {
            get { return isV2 && claimProtocolVersion == 4 && mailKind == "guildShop"; }
        }

        public bool IsGuildBossMail
        {
            get { return isV2 && claimProtocolVersion == 5 && mailKind == "guildBossReward"; }
        }

        public bool IsGuildRankingMail
        {
            get
            {
                return isV2 && claimProtocolVersion == 6 && mailKind == "guildRankingReward";
            }
        }
        
        public bool IsGuildGiftMail
        {
            get
            {
                return isV2 && claimProtocolVersion == 2 && mailKind == "guildGift";
            }
        }
        
        public bool IsEventDailyRankMail
        {
            get
            {
                return isV2 && claimProtocolVersion == 2 && mailKind == "eventDailyRank";
            }
        }

        /// <summary>
        /// Covers both protocol-2 coin kinds; IsMailExpired applies a separate, purely time-based
        /// expiry rule to them.
        /// </summary>
        public bool IsDurableCoinMail
        {
            get
            {
                return IsGuildGiftMail || IsEventDailyRankMail;
            }
        }

        /// <summary>
        /// Matches any protocol-2 mail that carries a grantId, so a guildGift or eventDailyRank
        /// mail with a grantId also takes the purchase recovery path in ReceiveMailCoroutine.
        /// </summary>
        public bool RequiresDurablePurchaseFulfillment
        {
            get
            {
                return isV2 && claimProtocolVersion == 2 && !string.IsNullOrEmpty(grantId);
            }
        }

        public bool IsArenaResetTicketMail
        {
            get
            {
                return isV2 && claimProtocolVersion == 3 && mailKind == "arenaResetTicket" && ticketCount > 0;
            }
        }
        /// <summary>
        /// Filled only for mails from "mail"; grants is filled only for mails from "mailV2".
        /// </summary>
        public List<RewardItem> items = new List<RewardItem>();
        public List<GrantItem> grants = new List<GrantItem>();
        /// <summary>
        /// Never read from the database; set during a claim to the persisted attempt id sent to the
        /// server.
        /// </summary>
        public string fulfillmentAttemptId;
    }

    /// <summary>
    /// One entry of the legacy "items" JSON array; each missing field defaults to 0.
    /// </summary>
    public class RewardItem
    {
        public int type;
        public int id;
        public long count;
    }

    /// <summary>
    /// One entry of the v2 "grants" JSON array; kind "shop" is what IsPurchaseHistoryMail and
    /// IsPurchaseReceiptRepresented look for.
    /// </summary>
    public class GrantItem
    {
        public string kind;
        public int coinTableId;
        public int shopTableId;
        public long count;
        public bool purchaseRecovery;
    }

    /// <summary>
    /// Root reference, null until Initialize runs and reset to null by ResetForAccountSwitch;
    /// public entry points call Initialize lazily when it is null.
    /// </summary>
    private DatabaseReference dbRef;
    /// <summary>
    /// In-flight GetMailList coroutines keyed by id, so ResetForAccountSwitch can stop them;
    /// TrackListRead removes an entry when its routine ends.
    /// </summary>
    private readonly Dictionary<int, Coroutine> listReads = new Dictionary<int, Coroutine>();
    private int nextListReadId;
    /// <summary>
    /// Incremented before every claim coroutine starts and decremented by TrackClaim's finally
    /// block, so HasPendingClaim stays true for the whole claim.
    /// </summary>
    private int pendingClaims;
    private const float MailboxRefreshDelaySeconds = 1f;
    private bool isWatchingMailbox;
    private string watchedUid;
    /// <summary>
    /// Bumped on every watch start and stop; change handlers and the refresh coroutine carry the
    /// value they were created with and drop their work once it no longer matches.
    /// </summary>
    private int mailboxWatchGeneration;
    private EventHandler<ValueChangedEventArgs> mailChangedHandler;
    private EventHandler<ValueChangedEventArgs> mailV2ChangedHandler;
    private Coroutine mailboxRefresh;
    /// <summary>
    /// Latest snapshot per mailbox; the refresh only parses once both are non-null, so the first
    /// report waits until each listener has fired at least once.
    /// </summary>
    private DataSnapshot latestMailSnapshot;
    private DataSnapshot latestMailV2Snapshot;
    private const string MailV2Prefix = "v2:";
    /// <summary>
    /// -1 means Update is not bound to any account identity.
    /// </summary>
    private int shopDeliveryGeneration = -1;
    /// <summary>
    /// Save hook used by the guild shop attempt-id code in place of a direct PlayerPrefs.Save call.
    /// </summary>
    private static Action saveShopPreferences = PlayerPrefs.Save;
    public bool HasPendingClaim { get { return pendingClaims > 0; } }

    /// <summary>
    /// True only while the same uid is logged in, the account data generation is unchanged and no
    /// account transition is running. Coroutines call it after every wait and end without invoking
    /// any callback when it is false.
    /// </summary>
    private bool IsAccountCurrent(string uid, int generation)
    {
        return Singleton<FirebaseAuthManager>.HasInstance && Singleton<FirebaseAuthManager>.Instance.IsLoggedIn
            && Uid == uid && Singleton<FirebaseUserDataManager>.HasInstance
            && Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration == generation
            && !Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress;
    }

    /// <summary>
    /// Only one watch runs at a time; later calls are ignored until StopWatchingMailbox runs, which
    /// here happens from OnDestroy and ResetForAccountSwitch. A null onHasMail, a signed-out user
    /// or an empty uid returns without calling either callback.
    /// </summary>
    public void WatchMailbox(UnityAction<bool> onHasMail, UnityAction onUnknown)
    {
        if (isWatchingMailbox || onHasMail == null) return;
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn) return;
        string uid = Uid; if (string.IsNullOrEmpty(uid)) return;
        if (dbRef == null) Initialize();
        int generation = ++mailboxWatchGeneration;
        latestMailSnapshot = null; latestMailV2Snapshot = null;
        // The delegates are kept in fields so StopWatchingMailbox can unsubscribe exactly these
        // instances; each lambda captures this watch's generation and uid.
        mailChangedHandler = (sender, args) => OnMailboxChanged(args, false, generation, uid, onHasMail, onUnknown);
        mailV2ChangedHandler = (sender, args) => OnMailboxChanged(args, true, generation, uid, onHasMail, onUnknown);
        dbRef.Child("mail").Child(uid).ValueChanged += mailChangedHandler;
        dbRef.Child("mailV2").Child(uid).ValueChanged += mailV2ChangedHandler;
        watchedUid = uid; isWatchingMailbox = true;
    }

    /// <summary>
    /// Ignores events with a database error, from an older watch generation, or arriving after the
    /// signed-in uid changed. The snapshot is stored even when a refresh is already scheduled, so a
    /// burst of changes collapses into one refresh that reads the newest pair.
    /// </summary>
    private void OnMailboxChanged(ValueChangedEventArgs args, bool isV2, int generation, string uid, UnityAction<bool> onHasMail, UnityAction onUnknown)
    {
        if (args.DatabaseError != null || generation != mailboxWatchGeneration || Uid != uid) return;
        if (isV2) latestMailV2Snapshot = args.Snapshot; else latestMailSnapshot = args.Snapshot;
        if (mailboxRefresh != null) return;
        mailboxRefresh = StartCoroutine(RefreshMailboxAfterDelay(generation, uid, onHasMail, onUnknown));
    }

    private IEnumerator RefreshMailboxAfterDelay(int generation, string uid, UnityAction<bool> onHasMail, UnityAction onUnknown)
    {
        // Realtime wait, so the one-second debounce is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(MailboxRefreshDelaySeconds);
        // Cleared before the staleness checks so the next change event can schedule a new refresh
        // even if this one exits early.
        mailboxRefresh = null;
        if (generation != mailboxWatchGeneration || Uid != uid) yield break;
        if (latestMailSnapshot == null || latestMailV2Snapshot == null) yield break;
        bool hasMail;
        try
        {
            List<MailItem> mails = new List<MailItem>();
            if (latestMailSnapshot.Exists)
            {
                foreach (DataSnapshot mailSnapshot in latestMailSnapshot.Children)
                {
                    // Rank mail in the legacy node is left out of the indicator; isRank counts
                    // only when it is stored as a boolean true.
                    bool isRank = mailSnapshot.HasChild("isRank") && mailSnapshot.Child("isRank").Value is bool && (bool)mailSnapshot.Child("isRank").Value;
                    if (!isRank) mails.Add(ParseSingleMail(mailSnapshot.Key, mailSnapshot, false));
                }
            }
            if (latestMailV2Snapshot.Exists) mails.AddRange(ParseMailSnapshot(latestMailV2Snapshot, true));
            // The shop delivery cache is rebuilt on every successful parse, before visibility is
            // evaluated.
            CacheGuildShopDeliveries(uid, mails);
            hasMail = ContainsUnreceivedMail(mails);
        }
        catch (Exception ex) { GuildMailLog("phase=watch_parse_fail error=" + ex.GetType().Name); onUnknown?.Invoke(); yield break; }
        // Invoked outside the try, so an exception thrown by the callback is not reported as a
        // parse failure.
        onHasMail(hasMail);
    }

    private static void GuildMailLog(string message)
    {
        Debug.LogWarning("[MAILDBG] " + message);
    }

    /// <summary>
    /// Replaces the cache with one delivery per mail for which GuildShopDelivery.FromUnreceivedMail
    /// returns non-null. Bumping shopDiscoveryRevision makes Update copy the new set into
    /// GuildShopDeliveryPending once.
    /// </summary>
    private void CacheGuildShopDeliveries(string uid, List<MailItem> mails)
    {
        cachedShopDeliveryUid = uid;
        cachedShopDeliveries.Clear();
        ++shopDiscoveryRevision;
        foreach (MailItem mail in mails)
        {
            GuildShopDelivery delivery = GuildShopDelivery.FromUnreceivedMail(mail, uid);
            if (delivery != null) cachedShopDeliveries.Add(delivery);
        }
    }

    /// <summary>
    /// Bumping the generation first invalidates any handler call or refresh already in flight.
    /// Listeners are removed only when a watch was registered; the shop delivery cache is also
    /// emptied and its revision bumped.
    /// </summary>
    private void StopWatchingMailbox()
    {
        ++mailboxWatchGeneration;
        if (mailboxRefresh != null) { StopCoroutine(mailboxRefresh); mailboxRefresh = null; }
        if (isWatchingMailbox && dbRef != null && !string.IsNullOrEmpty(watchedUid))
        {
            dbRef.Child("mail").Child(watchedUid).ValueChanged -= mailChangedHandler;
            dbRef.Child("mailV2").Child(watchedUid).ValueChanged -= mailV2ChangedHandler;
        }
        mailChangedHandler = null; mailV2ChangedHandler = null;
        latestMailSnapshot = null; latestMailV2Snapshot = null;
        watchedUid = null; isWatchingMailbox = false;
        cachedShopDeliveryUid = null;
        cachedShopDeliveries.Clear();
        ++shopDiscoveryRevision;
    }

    protected override void OnDestroy() { StopWatchingMailbox(); base.OnDestroy(); }

    /// <summary>
    /// Stops the watch and every tracked list read, iterating over a copy of the values and then
    /// clearing the dictionary. Claim coroutines are not stopped here; their own IsAccountCurrent
    /// checks end them. Clearing dbRef makes the next call re-run Initialize.
    /// </summary>
    public void ResetForAccountSwitch()
    {
        StopWatchingMailbox();
        foreach (Coroutine routine in new List<Coroutine>(listReads.Values))
            if (routine != null) StopCoroutine(routine);
        listReads.Clear();
        dbRef = null;
    }

    /// <summary>
    /// The finally removes the entry whether the inner routine finishes or throws.
    /// </summary>
    private IEnumerator TrackListRead(int id, IEnumerator routine)
    {
        try { yield return routine; }
        finally { listReads.Remove(id); }
    }

    /// <summary>
    /// Wraps every claim coroutine so pendingClaims drops when the claim ends for any reason.
    /// </summary>
    private IEnumerator TrackClaim(IEnumerator routine)
    {
        try { yield return routine; }
        finally { --pendingClaims; }
    }

    protected override void Awake()
    {
        base.Awake();
    }

    public void Initialize()
    {
        dbRef = FirebaseDatabase.DefaultInstance.RootReference;
    }

    /// <summary>
    /// Read fresh on every access; coroutines compare it with the uid they captured at start.
    /// </summary>
    string Uid
    {
        get
        {
            return Singleton<FirebaseAuthManager>.Instance.UserId;
        }
    }

    /// <summary>
    /// Resolved at access time for whichever uid is signed in at that moment.
    /// </summary>
    private DatabaseReference MailRef
    {
        get
        {
            return dbRef.Child("mail").Child(this.Uid);
        }
    }

    private DatabaseReference MailV2Ref
    {
        get
        {
            return dbRef.Child("mailV2").Child(Uid);
        }
    }

    /// <summary>
    /// Fails at once when the account is not current; the generation passed in is the current one,
    /// so this check covers login, uid and transition state. Both generation reads happen in the
    /// same frame, so the coroutine captures the generation that was just checked.
    /// </summary>
    public void GetMailList(bool isRank, UnityAction<List<MailItem>> callback, UnityAction onFail = null)
    {
        if (dbRef == null) Initialize();
        string uid = Uid;
        if (!IsAccountCurrent(uid, Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration))
        {
            onFail?.Invoke();
            return;
        }
        int id = ++nextListReadId;
        listReads[id] = StartCoroutine(TrackListRead(id, GetMailListCoroutine(isRank, callback, uid, Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration, onFail)));
    }

    /// <summary>
    /// A rank list reads only the legacy node filtered by isRank; a non-rank list reads legacy
    /// non-rank mail plus the whole "mailV2" node. A start failure, a wait that ends without
    /// completion, a faulted read or a parse error calls onFail once and the callback never runs.
    /// </summary>
    private IEnumerator GetMailListCoroutine(bool isRank, UnityAction<List<MailItem>> callback, string uid, int generation, UnityAction onFail)
    {
        List<MailItem> mails = new List<MailItem>();
        Task<DataSnapshot> task = StartMailRead(() => dbRef.Child("mail").Child(uid).OrderByChild("isRank").EqualTo(isRank).GetValueAsync(), onFail);
        if (task == null) yield break;
        bool completed = false;
        // The setter reports into completed, and a false value is treated as a failure below; the
        // account check runs first, so a switched account ends the read without either callback.
        yield return MailOperationWait.Until(() => task.IsCompleted, value => completed = value, 20f);
        if (!IsAccountCurrent(uid, generation)) yield break;
        if (!completed || task.IsFaulted || task.IsCanceled)
        {
            Debug.LogWarning("[MAILDBG] phase=list_read_fail uid=" + uid + " mailbox=mail completed=" + completed);
            onFail?.Invoke(); yield break;
        }
        if (task.Result.Exists && !TryAppendMailSnapshot(task.Result, false, mails, onFail)) yield break;
        if (!isRank)
        {
            Task<DataSnapshot> v2Task = StartMailRead(() => dbRef.Child("mailV2").Child(uid).GetValueAsync(), onFail);
            if (v2Task == null) yield break;
            completed = false;
            yield return MailOperationWait.Until(() => v2Task.IsCompleted, value => completed = value, 20f);
            if (!IsAccountCurrent(uid, generation)) yield break;
            if (!completed || v2Task.IsFaulted || v2Task.IsCanceled)
            {
                Debug.LogWarning("[MAILDBG] phase=list_read_fail uid=" + uid + " mailbox=mailV2 completed=" + completed);
                onFail?.Invoke();
                yield break;
            }
            if (v2Task.Result.Exists && !TryAppendMailSnapshot(v2Task.Result, true, mails, onFail)) yield break;
        }
        // Descending ordinal order on the date strings, so with the "yyyy-MM-dd HH:mm:ss" form
        // later timestamps come first and empty dates go last.
        mails.Sort((left, right) => string.CompareOrdinal(right.date, left.date));
        callback?.Invoke(mails);
    }

    /// <summary>
    /// A synchronous throw while building the query becomes onFail plus a null task, which callers
    /// treat as already reported.
    /// </summary>
    private static Task<DataSnapshot> StartMailRead(Func<Task<DataSnapshot>> start, UnityAction onFail)
    {
        try { return start(); }
        catch (Exception ex) { Debug.LogWarning("[MAILDBG] phase=read_start_fail error=" + ex.GetType().Name); onFail?.Invoke(); return null; }
    }

    /// <summary>
    /// ParseMailSnapshot builds the whole list before AddRange, so on an exception nothing from
    /// this snapshot is appended.
    /// </summary>
    private bool TryAppendMailSnapshot(DataSnapshot snapshot, bool isV2, List<MailItem> mails, UnityAction onFail)
    {
        try { mails.AddRange(ParseMailSnapshot(snapshot, isV2)); return true; }
        catch (Exception ex) { Debug.LogWarning("[MAILDBG] phase=list_parse_fail error=" + ex.GetType().Name); onFail?.Invoke(); return false; }
    }

    /// <summary>
    /// A null list yields false; one timestamp is shared by every mail checked.
    /// </summary>
    public static bool ContainsUnreceivedMail(List<MailItem> list)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return list != null && list.Exists(mail => IsMailboxVisible(mail, now));
    }

    /// <summary>
    /// Excludes rank mail, durable coin mail and protocols 4, 5 and 6, then accepts mailKind
    /// "purchaseHistory", a non-empty grantId, or any grant of kind "shop".
    /// </summary>
    public static bool IsPurchaseHistoryMail(MailItem mail)
    { return mail != null && !mail.isRank && !mail.IsDurableCoinMail
        && mail.claimProtocolVersion != 4 && mail.claimProtocolVersion != 5 && mail.claimProtocolVersion != 6
        && (mail.mailKind == "purchaseHistory" || mail.RequiresDurablePurchaseFulfillment
            || !string.IsNullOrEmpty(mail.grantId) || (mail.grants != null && mail.grants.Exists(grant => grant.kind == "shop"))); }

    /// <summary>
    /// Durable coin mail expires by time only, and never while fulfillmentStatus is "claiming".
    /// Other mail expires when lifecycleState is "expired", or by time unless it is
    /// purchase-fulfillment, guild shop, boss or ranking mail. With now 1000, expiresAt 1000 is
    /// expired, while 0 never expires by time.
    /// </summary>
    public static bool IsMailExpired(MailItem mail, long now)
    {
        if (mail == null) return false;
        if (mail.IsDurableCoinMail)
        {
            return mail.fulfillmentStatus != "claiming" && mail.expiresAt != 0 && mail.expiresAt <= now;
        }
        return mail.lifecycleState == "expired" || (!mail.RequiresDurablePurchaseFulfillment && !mail.IsGuildShopMail && !mail.IsGuildBossMail && !mail.IsGuildRankingMail && mail.expiresAt != 0 && mail.expiresAt <= now);
    }

    /// <summary>
    /// Every grant must be a shop grant found among the rendered ids. For grantId "g1" and
    /// shopTableId 7 the exact key is "g1_7"; a mail with a single grant also accepts the bare
    /// "g1". No grantId or no grants returns false.
    /// </summary>
    public static bool IsPurchaseReceiptRepresented(MailItem mail, ISet<string> renderedGrantIds)
    {
        if (mail == null || renderedGrantIds == null || string.IsNullOrEmpty(mail.grantId) || mail.grants == null || mail.grants.Count == 0) return false;
        foreach (GrantItem grant in mail.grants)
        {
            if (grant.kind != "shop") return false;
            bool exactPresent = renderedGrantIds.Contains(mail.grantId + "_" + grant.shopTableId);
            bool tolerantSingle = mail.grants.Count == 1 && renderedGrantIds.Contains(mail.grantId);
            if (!exactPresent && !tolerantSingle) return false;
        }
        return true;
    }

    /// <summary>
    /// Visible means not received, not in the "claimed" lifecycle state and not expired under
    /// IsMailExpired.
    /// </summary>
    public static bool IsMailboxVisible(MailItem mail, long now)
    { return mail != null && !mail.received && mail.lifecycleState != "claimed" && !IsMailExpired(mail, now); }

    /// <summary>
    /// Applies only to rank mail; -1 from ParseMailExpiresAt also passes the != 0 test.
    /// </summary>
    public static bool IsRankMailExpired(MailItem mail, long now)
    {
        return mail != null && mail.isRank && mail.expiresAt != 0L && mail.expiresAt <= now;
    }

    /// <summary>
    /// A missing field gives 0, "5000" gives 5000, while "abc", "0" or "-3" give -1.
    /// </summary>
    public static long ParseMailExpiresAt(bool present, string raw)
    {
        if (!present) return 0L;
        long value;
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0L) return -1L;
        return value;
    }

    /// <summary>
    /// No onFail is passed on, so a failed read invokes nothing at all.
    /// </summary>
    public void HasUnreceivedMail(bool isRank, UnityAction<bool> callback)
    {
        GetMailList(isRank, list => callback?.Invoke(ContainsUnreceivedMail(list)));
    }

    /// <summary>
    /// Deliveries discovered by the mailbox watch, valid only for cachedShopDeliveryUid.
    /// </summary>
    readonly List<GuildShopDelivery> cachedShopDeliveries = new List<GuildShopDelivery>();
    /// <summary>
    /// shopDeliveryUid is the identity Update is currently bound to, paired with
    /// shopDeliveryGeneration.
    /// </summary>
    string cachedShopDeliveryUid, shopDeliveryUid;
    /// <summary>
    /// Token bumped for every attempt and on identity change; a delivery callback acts only if it
    /// still holds the latest value.
    /// </summary>
    long shopDeliveryOperation;
    /// <summary>
    /// Realtime second of the next delivery tick; WakeGuildShopDelivery sets it to 0 to force a
    /// tick on the next frame.
    /// </summary>
    double nextShopDelivery;
    bool shopDeliveryBusy;
    /// <summary>
    /// Advanced after a failed delivery so one failing entry does not block the others; used modulo
    /// the pending count.
    /// </summary>
    int shopDeliveryCursor;
    /// <summary>
    /// Bumped whenever the cache changes; appliedShopDiscoveryRevision records the last revision
    /// copied into the pending store, with -1 meaning none.
    /// </summary>
    long shopDiscoveryRevision;
    long appliedShopDiscoveryRevision = -1;

    /// <summary>
    /// Runs its body at most every 2 realtime seconds unless a delivery callback or
    /// WakeGuildShopDelivery moves the next tick. Each tick binds to the current identity, copies
    /// newly discovered deliveries into the pending store, then tries one pending delivery through
    /// BackendManager.
    /// </summary>
    void Update()
    {
        double now = Time.realtimeSinceStartupAsDouble;
        if (now < nextShopDelivery) return;
        nextShopDelivery = now + 2;
        string uid; int generation;
        if (!TryShopDeliveryIdentity(out uid, out generation))
        {
            // Losing the identity unbinds and bumps the operation token, so any callback still in
            // flight is ignored.
            if (shopDeliveryUid != null) { shopDeliveryUid = null; shopDeliveryGeneration = -1; ++shopDeliveryOperation; shopDeliveryBusy = false; }
            return;
        }
        // A new uid or generation resets binding, cursor and applied revision, so the cached
        // deliveries are copied again for this identity.
        if (shopDeliveryUid != uid || shopDeliveryGeneration != generation)
        {
            shopDeliveryUid = uid; shopDeliveryGeneration = generation; ++shopDeliveryOperation; shopDeliveryBusy = false;
            appliedShopDiscoveryRevision = -1; shopDeliveryCursor = 0;
        }
        // Copies the cache into persistent storage once per revision; if any Add fails the
        // revision stays unapplied and the copy is retried on the next tick.
        if (cachedShopDeliveryUid == uid && appliedShopDiscoveryRevision != shopDiscoveryRevision)
        {
            bool saved = true;
            foreach (GuildShopDelivery cached in cachedShopDeliveries)
                if (!GuildShopDeliveryPending.Add(uid, cached)) { saved = false; break; }
            if (saved) appliedShopDiscoveryRevision = shopDiscoveryRevision;
        }
        // Waits while a delivery is in flight or any mail claim is running.
        if (shopDeliveryBusy || HasPendingClaim || !Singleton<BackendManager>.HasInstance) return;
        bool recoveryDegraded;
        List<GuildShopDelivery> pending = GuildShopDeliveryPending.Load(uid, out recoveryDegraded);
        // When Load reports recoveryDegraded, no delivery is attempted this tick.
        if (recoveryDegraded) return;
        if (pending.Count == 0) return;
        // The cursor wraps over the current list; for example cursor 5 with 3 pending picks index
        // 2.
        GuildShopDelivery delivery = pending[shopDeliveryCursor % pending.Count];
        long operation = ++shopDeliveryOperation; shopDeliveryBusy = true;
        // If the backend refuses to start, the busy flag is released at once. A stale callback is
        // ignored; success removes the entry and retries after 1 second, failure advances the
        // cursor and backs off 10 seconds.
        if (!Singleton<BackendManager>.Instance.TryReceiveGuildShopDelivery(delivery, ok =>
        {
            if (!OwnsShopDelivery(uid, generation, operation)) return;
            shopDeliveryBusy = false;
            if (ok) GuildShopDeliveryPending.Remove(uid, delivery); else ++shopDeliveryCursor;
            nextShopDelivery = Time.realtimeSinceStartupAsDouble + (ok ? 1.0 : 10.0);
        })) shopDeliveryBusy = false;
    }

    /// <summary>
    /// Requires every singleton involved, complete user data, no account transition, a Firebase
    /// project id equal to FirebaseEnvironment.ProjectId, a non-empty uid, and GuildChatProfile
    /// reporting that identity as loaded. Any exception yields false with the outputs reset.
    /// </summary>
    static bool TryShopDeliveryIdentity(out string uid, out int generation)
    {
        uid = null; generation = -1;
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance
            || !Singleton<DataManager>.HasInstance || !Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData
            || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress) return false;
        try
        {
            if (Firebase.FirebaseApp.DefaultInstance.Options.ProjectId != FirebaseEnvironment.ProjectId) return false;
            uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
            return !string.IsNullOrEmpty(uid) && GuildChatProfile.IsLoadedIdentity(uid, generation);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// this != null uses Unity's object equality, so a callback arriving after the manager is
    /// destroyed is dropped; the identity must also be unchanged and the operation the latest.
    /// </summary>
    bool OwnsShopDelivery(string uid, int generation, long operation)
    {
        string currentUid; int currentGeneration;
        return this != null && operation == shopDeliveryOperation && TryShopDeliveryIdentity(out currentUid, out currentGeneration)
            && uid == currentUid && generation == currentGeneration;
    }

    /// <summary>
    /// Forces Update to run its delivery tick on the next frame.
    /// </summary>
    public void WakeGuildShopDelivery() { nextShopDelivery = 0; }

    /// <summary>
    /// Claims the "mailV2" mail named by the delivery through ReceiveMailCoroutine with the
    /// delivery attached, which skips the visibility check but requires the mail's grant to match
    /// the delivery. If StartCoroutine throws, the claim counter is restored and failure is called.
    /// </summary>
    public void ReceiveGuildShopDelivery(GuildShopDelivery delivery, UnityAction<MailItem> success, UnityAction failure)
    {
        string uid; int generation;
        if (delivery == null || !TryShopDeliveryIdentity(out uid, out generation)) { failure?.Invoke(); return; }
        try { if (dbRef == null) Initialize(); } catch (Exception) { failure?.Invoke(); return; }
        ++pendingClaims;
        try { StartCoroutine(TrackClaim(ReceiveMailCoroutine(MailV2Prefix + delivery.MailId, mail =>
        {
            GuildShopMailGrant grant;
            return GuildShopMailProtocol.TryReadMail(mail, uid, out grant) && delivery.Matches(grant);
        }, success, failure, uid, generation, delivery))); }
        catch (Exception) { --pendingClaims; failure?.Invoke(); }
    }

    /// <summary>
    /// Reads the prepared grant from the mail, obtains a persisted attempt id, calls
    /// beginGuildShopMailFulfillment and waits up to 21 seconds. Success requires completion and a
    /// begin response accepted by TryReadBegin; the resulting grant is stored on the mail before
    /// success runs.
    /// </summary>
    private IEnumerator BeginGuildShopClaim(MailItem mail, string mailId, string uid, int generation, UnityAction<MailItem> success, UnityAction failure)
    {
        GuildShopMailGrant prepared;
        if (!GuildShopMailProtocol.TryReadMail(mail, uid, out prepared)) { failure?.Invoke(); yield break; }
        string attempt;
        if (!TryGetGuildShopAttemptId(uid, mailId, out attempt)) { failure?.Invoke(); yield break; }
        mail.fulfillmentAttemptId = attempt;
        bool finished = false;
        JObject response = null;
        bool started = true;
        try
        {
            Singleton<FirebaseFunctionsManager>.Instance.CallGuild("beginGuildShopMailFulfillment",
                new Dictionary<string, object> { { "mailId", mailId }, { "attemptId", mail.fulfillmentAttemptId } },
                result =>
                {
                    // Only the first result is kept; an error just finishes the wait with response
                    // left null.
                    if (!finished) { response = result; finished = true; }
                },
                error => { finished = true; });
        }
        catch (Exception) { started = false; }
        if (!started) { failure?.Invoke(); yield break; }
        bool completed = false;
        yield return MailOperationWait.Until(() => finished, value => completed = value, 21f);
        if (!IsAccountCurrent(uid, generation)) yield break;
        GuildShopMailGrant grant;
        if (!completed || !GuildShopMailProtocol.TryReadBegin(mail, uid, response, out grant)) { failure?.Invoke(); yield break; }
        mail.guildShopGrant = grant;
        success?.Invoke(mail);
    }

    private static string GuildShopAttemptKey(string uid, string mailId)
    {
        return "Crow.GuildShopMailAttempt." + uid + "." + mailId;
    }

    /// <summary>
    /// Reuses a stored attempt id when it parses as a "N"-format Guid (32 hex digits), otherwise
    /// generates and stores a new one, so retries for the same uid and mail send the same id.
    /// Returns true only when the value read back after saving equals the attempt; any exception
    /// returns false.
    /// </summary>
    private static bool TryGetGuildShopAttemptId(string uid, string mailId, out string attempt)
    {
        attempt = null;
        try
        {
            string key = GuildShopAttemptKey(uid, mailId);
            attempt = PlayerPrefs.GetString(key, "");
            Guid parsed;
            if (!Guid.TryParseExact(attempt, "N", out parsed))
            {
                attempt = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(key, attempt);
            }
            saveShopPreferences();
            return PlayerPrefs.GetString(key) == attempt;
        }
        catch (Exception) { attempt = null; return false; }
    }

    /// <summary>
    /// Exceptions from PlayerPrefs are swallowed, so clearing never reports failure.
    /// </summary>
    public void ClearGuildShopAttempt(string uid, string mailId)
    {
        try
        {
            PlayerPrefs.DeleteKey(GuildShopAttemptKey(uid, mailId));
            saveShopPreferences();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A mailId starting with "v2:" targets "mailV2"; any other id targets the legacy node. The uid
    /// and generation captured here bound every later account check.
    /// </summary>
    public void ReceiveMail(string mailId, Func<MailItem, bool> validator, UnityAction<MailItem> onSuccess, UnityAction onFail)
    {
        if (!Singleton<FirebaseUserDataManager>.HasInstance || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress || string.IsNullOrEmpty(Uid)) { onFail?.Invoke(); return; }
        if (dbRef == null) Initialize();
        ++pendingClaims;
        StartCoroutine(TrackClaim(ReceiveMailCoroutine(mailId, validator, onSuccess, onFail, Uid, Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration)));
    }

    /// <summary>
    /// Reads the single mail, parses and validates it, then claims by protocol: 6 and 5 go to the
    /// guild ranking and boss managers, 4 to BeginGuildShopClaim, arena tickets and purchase
    /// recovery to Cloud Functions, and everything else by writing received = true. Each wait is
    /// followed by an account check that ends the routine silently.
    /// </summary>
    private IEnumerator ReceiveMailCoroutine(string mailId, Func<MailItem, bool> validator, UnityAction<MailItem> onSuccess, UnityAction onFail, string uid, int generation, GuildShopDelivery delivery = null)
    {
        bool isV2 = mailId.StartsWith(MailV2Prefix, StringComparison.Ordinal);
        string storageMailId = isV2 ? mailId.Substring(MailV2Prefix.Length) : mailId;
        DatabaseReference mailboxRef = isV2 ? dbRef.Child("mailV2").Child(uid) : dbRef.Child("mail").Child(uid);
        string mailboxName = isV2 ? "mailV2" : "mail";
        Debug.Log("[MAILDBG] phase=read_start uid=" + Uid + " mailbox=" + mailboxName + " mailId=" + storageMailId);

        Task<DataSnapshot> readTask = StartMailRead(() => mailboxRef.Child(storageMailId).GetValueAsync(), onFail);
        if (readTask == null) yield break;
        bool readCompleted = false;
        yield return MailOperationWait.Until(() => readTask.IsCompleted, value => readCompleted = value, 20f);
        // The account check runs before the timeout check, so a switched account ends the claim
        // without any callback.
        if (!IsAccountCurrent(uid, generation)) yield break;
        if (!readCompleted)
        {
            Debug.LogWarning("[MAILDBG] phase=read_timeout uid=" + uid + " mailbox=" + mailboxName + " mailId=" + storageMailId);
            onFail?.Invoke();
            yield break;
        }
        if (readTask.IsFaulted || readTask.IsCanceled || !readTask.Result.Exists)
        {
            // The exists value is only read from Result when the task neither faulted nor was
            // cancelled, since Result throws in those states.
            Debug.LogError($"[MAILDBG] phase=read_fail uid={Uid} mailbox={mailboxName} mailId={storageMailId} " +
                $"faulted={readTask.IsFaulted} canceled={readTask.IsCanceled} exists={(!readTask.IsFaulted && !readTask.IsCanceled && readTask.Result.Exists)} " +
                $"ex={readTask.Exception}");
            onFail?.Invoke();
            yield break;
        }
        MailItem mail;
        bool validationPassed;
        try
        {
            mail = ParseSingleMail(storageMailId, readTask.Result, isV2);
            // The validator runs now but its outcome is acted on only after the delivery and
            // visibility checks below.
            validationPassed = validator == null || validator(mail);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MAILDBG] phase=validate_exception uid=" + uid + " mailId=" + storageMailId + " error=" + ex.GetType().Name);
            onFail?.Invoke();
            yield break;
        }
        Debug.Log($"[MAILDBG] phase=read_ok uid={Uid} mailbox={mailboxName} mailId={storageMailId} " +
            $"received={mail.received} legacyItems={mail.items.Count} grants={mail.grants.Count}");
        GuildShopMailGrant deliveredGrant;
        // The delivery path must find a guild shop grant in the mail that matches the requested
        // delivery.
        if (delivery != null && (!GuildShopMailProtocol.TryReadMail(mail, uid, out deliveredGrant) || !delivery.Matches(deliveredGrant)))
        {
            onFail?.Invoke();
            yield break;
        }
        // The ordinary path refuses mail that is already received, claimed or expired.
        if (delivery == null && !IsMailboxVisible(mail, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
        {
            Debug.LogWarning($"[MAILDBG] phase=already_received uid={Uid} mailbox={mailboxName} mailId={storageMailId}");
            onFail?.Invoke();
            yield break;
        }
        if (!validationPassed)
        {
            Debug.LogWarning($"[MAILDBG] phase=validate_fail uid={Uid} mailbox={mailboxName} mailId={storageMailId}");
            onFail?.Invoke();
            yield break;
        }
        Debug.Log($"[MAILDBG] phase=validate_ok uid={Uid} mailbox={mailboxName} mailId={storageMailId}");
        // Ranking rewards are claimed by settlement id; completion is polled each frame for up to
        // 40 seconds, and reaching the deadline leaves claimed false, which reports onFail.
        if (mail.claimProtocolVersion == 6)
        {
            GuildRankingReward ranking;
            if (!GuildRankingMailProtocol.TryRead(mail, uid, out ranking)) { onFail?.Invoke(); yield break; }
            bool completed = false; bool claimed = false;
            Singleton<GuildRankingManager>.Instance.Claim(ranking.SettlementId, (ok, _) => { claimed = ok; completed = true; }, false);
            float deadline = Time.realtimeSinceStartup + 40f;
            while (!completed && Time.realtimeSinceStartup < deadline)
            {
                if (!IsAccountCurrent(uid, generation)) yield break; yield return null;
            }
            if (!IsAccountCurrent(uid, generation)) yield break;
            if (claimed) onSuccess?.Invoke(mail); else onFail?.Invoke();
            yield break;
        }
        // Boss rewards are claimed by week id and stage mask with the same 40-second polled
        // deadline as ranking rewards.
        if (mail.claimProtocolVersion == 5)
        {
            GuildBossMailReward reward;
            if (!GuildBossMailProtocol.TryRead(mail, uid, out reward)) { onFail?.Invoke(); yield break; }
            bool completed = false;
            bool claimed = false;
            Singleton<GuildBossManager>.Instance.Claim(reward.WeekId, reward.StageMask, (ok, _) =>
            {
                claimed = ok; completed = true;
            }, false);
            float deadline = Time.realtimeSinceStartup + 40f;
            while (!completed && Time.realtimeSinceStartup < deadline)
            {
                if (!IsAccountCurrent(uid, generation)) yield break;
                yield return null;
            }
            if (!IsAccountCurrent(uid, generation)) yield break;
            if (claimed) onSuccess?.Invoke(mail); else onFail?.Invoke();
            yield break;
        }
        // BeginGuildShopClaim reports success or failure itself; nothing further happens here.
        if (mail.claimProtocolVersion == 4)
        {
            yield return BeginGuildShopClaim(mail, storageMailId, uid, generation, onSuccess, onFail);
            yield break;
        }
        // Waits with no time limit until either Cloud Function callback fires.
        if (mail.IsArenaResetTicketMail)
        {
            bool claimCompleted = false;
            bool claimed = false;
            Singleton<FirebaseFunctionsManager>.Instance.ClaimArenaResetTicketMail(
                storageMailId,
                () =>
                {
                    claimed = true;
                    claimCompleted = true;
                },
                error =>
                {
                    claimCompleted = true;
                });
            yield return new WaitUntil(() => claimCompleted);
            if (!IsAccountCurrent(uid, generation))
                yield break;
            if (claimed)
                onSuccess?.Invoke(mail);
            else
                onFail?.Invoke();
            yield break;
        }

        // Sends a persisted attempt id so repeated attempts reuse one id. Success requires a begin
        // result that needs a grant and echoes this mail's grantId; the mail's received flag is
        // not written on this path.
        if (mail.RequiresDurablePurchaseFulfillment)
        {
            bool beginCompleted = false;
            FirebaseFunctionsManager.FulfillmentResult beginResult = null;
            mail.fulfillmentAttemptId = GetOrCreatePurchaseRecoveryAttemptId(storageMailId);
            Singleton<FirebaseFunctionsManager>.Instance.BeginPurchaseRecoveryMailFulfillment(
                storageMailId,
                mail.fulfillmentAttemptId,
                result =>
                {
                    beginResult = result;
                    beginCompleted = true;
                },
                error =>
                {
                    beginCompleted = true;
                });
            yield return new WaitUntil(() => beginCompleted);
            if (!IsAccountCurrent(uid, generation))
                yield break;
            if (beginResult == null || !beginResult.grantRequired || beginResult.grantId != mail.grantId)
            {
                Debug.LogWarning("[MAILDBG] phase=begin_fulfillment_fail uid=" + Uid + " mailId=" + storageMailId);
                onFail?.Invoke();
                yield break;
            }
            Debug.Log("[MAILDBG] phase=begin_fulfillment_ok uid=" + Uid + " mailId=" + storageMailId);
            onSuccess?.Invoke(mail);
            yield break;
        }
        // Default path: the claim is the database write of received = true.
        Debug.Log($"[MAILDBG] phase=claim_start uid={Uid} mailbox={mailboxName} mailId={storageMailId}");
        Task markTask = mailboxRef.Child(storageMailId).Child("received").SetValueAsync(true);
        yield return new WaitUntil(() => markTask.IsCompleted);
        if (!IsAccountCurrent(uid, generation)) yield break;
        if (markTask.IsFaulted || markTask.IsCanceled)
        {
            Debug.LogWarning($"[MAILDBG] phase=claim_fail uid={Uid} mailbox={mailboxName} mailId={storageMailId} " +
                $"faulted={markTask.IsFaulted} canceled={markTask.IsCanceled} ex={markTask.Exception}");
            onFail?.Invoke();
        }
        else
        {
            Debug.Log($"[MAILDBG] phase=claim_ok uid={Uid} mailbox={mailboxName} mailId={storageMailId}");
            onSuccess?.Invoke(mail);
        }
    }

    /// <summary>
    /// The key includes the uid signed in at call time.
    /// </summary>
    public void ClearPurchaseRecoveryAttemptId(string storageMailId)
    {
        PlayerPrefs.DeleteKey(GetPurchaseRecoveryAttemptKey(storageMailId));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Any non-empty stored value is reused as is; a new one is "attempt_" plus a 32-hex Guid,
    /// saved immediately.
    /// </summary>
    private string GetOrCreatePurchaseRecoveryAttemptId(string storageMailId)
    {
        string key = GetPurchaseRecoveryAttemptKey(storageMailId);
        string existing = PlayerPrefs.GetString(key, "");
        if (!string.IsNullOrEmpty(existing)) return existing;
        string attempt = "attempt_" + Guid.NewGuid().ToString("N");
        PlayerPrefs.SetString(key, attempt);
        PlayerPrefs.Save();
        return attempt;
    }

    private string GetPurchaseRecoveryAttemptKey(string storageMailId)
    {
        // Built from the uid signed in at call time, so ids are kept separately per account and
        // mail.
        return "Crow.MailRecoveryAttempt." + Uid + "." + storageMailId;
    }

    /// <summary>
    /// Same entry checks as ReceiveMail; the whole batch counts as one pending claim.
    /// </summary>
    public void ReceiveAllMail(bool isRank, Func<MailItem, bool> validator, UnityAction<List<MailItem>> onSuccess, UnityAction onFail)
    {
        if (!Singleton<FirebaseUserDataManager>.HasInstance || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress || string.IsNullOrEmpty(Uid)) { onFail?.Invoke(); return; }
        if (dbRef == null) Initialize();
        ++pendingClaims;
        StartCoroutine(TrackClaim(ReceiveAllCoroutine(isRank, validator, onSuccess, onFail, Uid, Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration)));
    }

    /// <summary>
    /// Read failures are not reported: a faulted or empty mailbox just contributes no mail, and
    /// onFail is never called after start. Visible mail is then claimed one at a time, skipping
    /// purchase recovery, protocol 4 and arena mail. With 5 unread, 1 arena mail and 1 validator
    /// rejection, 3 successful writes give claimed = 3.
    /// </summary>
    private IEnumerator ReceiveAllCoroutine(bool isRank, Func<MailItem, bool> validator, UnityAction<List<MailItem>> onSuccess, UnityAction onFail, string uid, int generation)
    {
        Debug.Log($"[MAILDBG] phase=claim_all_start uid={Uid} isRank={isRank}");
        List<MailItem> unread = new List<MailItem>();
        Task<DataSnapshot> task = dbRef.Child("mail").Child(uid).OrderByChild("isRank").EqualTo(isRank).GetValueAsync();
        yield return new WaitUntil(() => task.IsCompleted);
        if (!IsAccountCurrent(uid, generation)) yield break;
        if (!task.IsFaulted && !task.IsCanceled && task.Result.Exists)
        {
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            unread.AddRange(ParseMailSnapshot(task.Result, false).FindAll(m => IsMailboxVisible(m, now)));
        }

        if (!isRank)
        {
            Task<DataSnapshot> v2Task = dbRef.Child("mailV2").Child(uid).GetValueAsync();
            yield return new WaitUntil(() => v2Task.IsCompleted);
            if (!IsAccountCurrent(uid, generation)) yield break;
            if (!v2Task.IsFaulted && !v2Task.IsCanceled && v2Task.Result.Exists)
            {
                unread.AddRange(ParseMailSnapshot(v2Task.Result, true).FindAll(m => IsMailboxVisible(m, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
            }
        }
        Debug.Log($"[MAILDBG] phase=claim_all_read_ok uid={Uid} isRank={isRank} unread={unread.Count}");
        if (unread.Count == 0) { onSuccess?.Invoke(new List<MailItem>()); yield break; }

        List<MailItem> claimed = new List<MailItem>();
        foreach (MailItem mail in unread)
        {
            // Visibility is re-checked at each mail's turn because earlier claims can take up to
            // 40 seconds.
            if (!IsMailboxVisible(mail, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) || mail.RequiresDurablePurchaseFulfillment || mail.claimProtocolVersion == 4 || mail.IsArenaResetTicketMail) continue;
            if (validator != null && !validator(mail))
            {
                Debug.LogWarning("[MAILDBG] phase=validate_fail uid=" + Uid + " mailId=" + mail.mailId + " mode=all");
                continue;
            }
            if (mail.claimProtocolVersion == 6)
            {
                GuildRankingReward ranking;
                if (!GuildRankingMailProtocol.TryRead(mail, uid, out ranking)) continue;
                bool completed = false; bool accepted = false;
                Singleton<GuildRankingManager>.Instance.Claim(ranking.SettlementId, (ok, _) => { accepted = ok; completed = true; }, false);
                float deadline = Time.realtimeSinceStartup + 40f;
                while (!completed && Time.realtimeSinceStartup < deadline) { if (!IsAccountCurrent(uid, generation)) yield break; yield return null; }
                if (!IsAccountCurrent(uid, generation)) yield break;
                if (accepted) claimed.Add(mail);
                continue;
            }
            if (mail.claimProtocolVersion == 5)
            {
                GuildBossMailReward reward;
                if (!GuildBossMailProtocol.TryRead(mail, uid, out reward)) continue;
                bool completed = false;
                bool accepted = false;
                Singleton<GuildBossManager>.Instance.Claim(reward.WeekId, reward.StageMask, (ok, _) =>
                {
                    accepted = ok; completed = true;
                }, false);
                float deadline = Time.realtimeSinceStartup + 40f;
                while (!completed && Time.realtimeSinceStartup < deadline)
                {
                    if (!IsAccountCurrent(uid, generation)) yield break;
                    yield return null;
                }
                if (!IsAccountCurrent(uid, generation)) yield break;
                if (accepted) claimed.Add(mail);
                continue;
            }
            
            bool isV2 = mail.isV2;
            // Strips the "v2:" prefix to get the database key.
            string storageMailId = isV2 ? mail.mailId.Substring(MailV2Prefix.Length) : mail.mailId;
            DatabaseReference mailboxRef = isV2 ? dbRef.Child("mailV2").Child(uid) : dbRef.Child("mail").Child(uid);
            string mailboxName = isV2 ? "mailV2" : "mail";

            Debug.Log($"[MAILDBG] phase=claim_start uid={Uid} mailbox={mailboxName} mailId={storageMailId} mode=all");
            Task claimTask = mailboxRef.Child(storageMailId).Child("received").SetValueAsync(true);
            yield return new WaitUntil(() => claimTask.IsCompleted);
            if (!IsAccountCurrent(uid, generation)) yield break;
            if (!claimTask.IsFaulted && !claimTask.IsCanceled)
            {
                claimed.Add(mail);
                Debug.Log($"[MAILDBG] phase=claim_ok uid={Uid} mailbox={mailboxName} mailId={storageMailId} mode=all");
            }
            else
            {
                Debug.LogWarning($"[MAILDBG] phase=claim_fail uid={Uid} mailbox={mailboxName} mailId={storageMailId} mode=all " +
                    $"faulted={claimTask.IsFaulted} canceled={claimTask.IsCanceled} ex={claimTask.Exception}");
            }
        }
        Debug.Log($"[MAILDBG] phase=claim_all_done uid={Uid} isRank={isRank} claimed={claimed.Count} requested={unread.Count}");
        onSuccess?.Invoke(claimed);
    }

    /// <summary>
    /// Writes one legacy-format mail into the target's "mail" node; the callback receives true
    /// unless the write faulted.
    /// </summary>
    public void SendMail(string targetUid, MailItem mail, UnityAction<bool> callback)
    {
        if (dbRef == null) Initialize();
        StartCoroutine(SendMailCoroutine(targetUid, mail, callback));
    }

    private IEnumerator SendMailCoroutine(string targetUid, MailItem mail, UnityAction<bool> callback)
    {
        // Push().Key generates the new child key on the client before anything is written.
        string key = dbRef.Child("mail").Child(targetUid).Push().Key;
        JArray itemsJson = new JArray();
        foreach (var item in mail.items)
        {
            itemsJson.Add(new JObject
            {
                ["type"] = item.type,
                ["id"] = item.id,
                ["count"] = item.count
            });
        }

        // items is stored as a JSON string, which ParseSingleMail reads back through
        // Value.ToString() and JArray.Parse.
        var mailData = new Dictionary<string, object>
        {
            ["title"] = mail.title,
            ["content"] = mail.content,
            ["items"] = itemsJson.ToString(),
            ["received"] = false,
            ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            ["isRank"] = mail.isRank
        };

        Task task = dbRef.Child("mail").Child(targetUid).Child(key).SetValueAsync(mailData);
        yield return new WaitUntil(() => task.IsCompleted);

        callback?.Invoke(!task.IsFaulted);
    }

    /// <summary>
    /// One exception from any child aborts the whole list.
    /// </summary>
    private List<MailItem> ParseMailSnapshot(DataSnapshot snapshot, bool isV2)
    {
        List<MailItem> mails = new List<MailItem>();
        foreach (DataSnapshot child in snapshot.Children)
        {
            mails.Add(ParseSingleMail(child.Key, child, isV2));
        }
        return mails;
    }

    /// <summary>
    /// The (bool) casts on "received" and "isRank" throw when those children hold a non-boolean
    /// value; callers catch that and fail the whole read. isRank is forced false for v2 mail.
    /// </summary>
    private MailItem ParseSingleMail(string mailId, DataSnapshot snap, bool isV2)
    {
        string legacyTitle = snap.HasChild("title") ? snap.Child("title").Value?.ToString() ?? "" : "";
        string legacyContent = snap.HasChild("content") ? snap.Child("content").Value?.ToString() ?? "" : "";
        string titleKey = snap.HasChild("titleKey") ? snap.Child("titleKey").Value?.ToString() ?? "" : "";
        string contentKey = snap.HasChild("contentKey") ? snap.Child("contentKey").Value?.ToString() ?? "" : "";

        // Title and content fall back from the key field to localized legacy text, then to the
        // plain legacy field.
        if (string.IsNullOrEmpty(titleKey)) titleKey = ResolveLegacyLocalizedText(snap, "title", legacyTitle);
        if (string.IsNullOrEmpty(contentKey)) contentKey = ResolveLegacyLocalizedText(snap, "content", legacyContent);

        MailItem item = new MailItem
        {
            mailId = isV2 ? MailV2Prefix + mailId : mailId,
            title = titleKey,
            content = contentKey,
            received = snap.HasChild("received") && (bool)snap.Child("received").Value,
            date = snap.HasChild("date") ? snap.Child("date").Value.ToString() : "",
            isRank = !isV2 && snap.HasChild("isRank") && (bool)snap.Child("isRank").Value,
            isV2 = isV2
        };

        if (snap.HasChild("rank")) { int rank; if (int.TryParse(snap.Child("rank").Value?.ToString(), out rank)) item.rank = rank; }
        // The presence flag separates a missing expiresAt (0) from an unparsable one (-1).
        item.expiresAt = ParseMailExpiresAt(snap.HasChild("expiresAt"), snap.HasChild("expiresAt") ? snap.Child("expiresAt").Value?.ToString() : null);
        item.rankType = snap.HasChild("rankType") ? snap.Child("rankType").Value?.ToString() : null;
        item.seasonId = snap.HasChild("seasonId") ? snap.Child("seasonId").Value?.ToString() : null;
        // A missing child yields a null Value, so mailKind and lifecycleState become null rather
        // than throwing.
        item.mailKind = snap.Child("mailKind").Value?.ToString();
        item.lifecycleState = snap.Child("lifecycleState").Value?.ToString();
        // A missing or unparsable fulfilledAt leaves 0, since TryParse writes 0 on failure.
        long.TryParse(snap.Child("fulfilledAt").Value?.ToString(), out item.fulfilledAt);

        if (isV2)
        {
            // Convert.ToInt32 accepts the numeric types the database returns for the stored
            // number.
            item.claimProtocolVersion = snap.HasChild("claimProtocolVersion") ? Convert.ToInt32(snap.Child("claimProtocolVersion").Value) : 0;
            item.grantId = snap.HasChild("grantId") ? snap.Child("grantId").Value?.ToString() ?? "" : "";
            item.fulfillmentStatus = snap.HasChild("fulfillmentStatus") ? snap.Child("fulfillmentStatus").Value?.ToString() ?? "" : "";
            if (item.claimProtocolVersion == 4)
            {
                item.guildGrantHash = snap.Child("grantHash").Value?.ToString();
                try
                {
                    // A missing child is replaced by "null", and a missing or non-object value
                    // ends in the catch with the field null.
                    string preparedRaw = snap.Child("guildPurchase").GetRawJsonValue() ?? "null";
                    item.guildPurchase = JObject.Parse(preparedRaw);
                }
                catch (Exception) { item.guildPurchase = null; }
            }
            if (item.claimProtocolVersion == 5)
            {
                item.guildGrantHash = snap.Child("grantHash").Value?.ToString();
                try
                {
                    string rewardRaw = snap.Child("guildBossReward").GetRawJsonValue() ?? "null";
                    item.guildBossReward = JObject.Parse(rewardRaw);
                }
                catch (Exception) { item.guildBossReward = null; }
                try
                {
                    // Reads grants as a JSON string; "[]" sets the flag, while a missing child
                    // ("null") or other text throws and leaves it false.
                    string itemsRaw = snap.Child("grants").Value?.ToString() ?? "null";
                    item.guildBossEmptyGrantsValidated = JArray.Parse(itemsRaw).Count == 0;
                }
                catch (Exception) { item.guildBossEmptyGrantsValidated = false; }
            }
            if (item.claimProtocolVersion == 6)
            {
                item.guildGrantHash = snap.Child("grantHash").Value?.ToString();
                try
                {
                    string rewardRaw = snap.Child("guildRankingReward").GetRawJsonValue() ?? "null";
                    item.guildRankingReward = JObject.Parse(rewardRaw);
                }
                catch (Exception) { item.guildRankingReward = null; }
                try
                {
                    string itemsRaw = snap.Child("grants").Value?.ToString() ?? "null";
                    item.guildRankingEmptyGrantsValidated = JArray.Parse(itemsRaw).Count == 0;
                }
                catch (Exception) { item.guildRankingEmptyGrantsValidated = false; }
            }
            if (snap.HasChild("ticketCount")) int.TryParse(snap.Child("ticketCount").Value?.ToString(), out item.ticketCount);
        }
        
        // Any malformed entry, including a non-object element, clears the whole grants list.
        if (isV2 && snap.HasChild("grants"))
        {
            string grantsRaw = snap.Child("grants").Value?.ToString();
            try
            {
                JArray grantsArr = JArray.Parse(grantsRaw);
                foreach (JObject obj in grantsArr)
                {
                    GrantItem gi = new GrantItem
                    {
                        kind = obj["kind"]?.Value<string>() ?? "",
                        coinTableId = obj["coinTableId"]?.Value<int>() ?? 0,
                        shopTableId = obj["shopTableId"]?.Value<int>() ?? 0,
                        count = obj["count"]?.Value<long>() ?? 0,
                        purchaseRecovery = obj["purchaseRecovery"]?.Value<bool>() ?? false
                    };
                    item.grants.Add(gi);
                }
            }
            catch (Exception ex) 
            {
                Debug.LogError("[MAILDBG] grants parse EX: " + ex.Message + " raw=" + grantsRaw);
                item.grants.Clear();
            }
        }

        if (!isV2 && snap.HasChild("items"))
        {
            string itemsRaw = snap.Child("items").Value?.ToString();
            try
            {
                JArray arr = JArray.Parse(itemsRaw);
                foreach (JObject obj in arr)
                {
                    RewardItem ri = new RewardItem
                    {
                        type = obj["type"]?.Value<int>() ?? 0,
                        id = obj["id"]?.Value<int>() ?? 0,
                        count = obj["count"]?.Value<long>() ?? 0
                    };
                    item.items.Add(ri);
                }
            }
            catch (Exception ex) { Debug.LogError("[MAILDBG] items parse EX: " + ex.Message + " raw=" + itemsRaw); }
        }
        else if (!isV2)
        {
            Debug.LogWarning("[MAILDBG] snap has NO 'items' child");
        }

        return item;
    }

    /// <summary>
    /// Tries the current locale's entry under "localizedText", then "en", then the given fallback;
    /// each empty value moves to the next choice.
    /// </summary>
    private static string ResolveLegacyLocalizedText(DataSnapshot snap, string field, string fallback)
    {
        if (!snap.HasChild("localizedText")) return fallback;
        DataSnapshot localized = snap.Child("localizedText");
        string locale = GetCurrentMailLocale();
        string localizedValue = localized.Child(locale).Child(field).Value?.ToString() ?? "";
        if (!string.IsNullOrEmpty(localizedValue)) return localizedValue;
        string englishValue = localized.Child("en").Child(field).Value?.ToString() ?? "";
        return string.IsNullOrEmpty(englishValue) ? fallback : englishValue;
    }

    /// <summary>
    /// Maps the game locale to mailbox locale keys; any locale not listed, or no TextManager, gives
    /// "en".
    /// </summary>
    private static string GetCurrentMailLocale()
    {
        if (!Singleton<TextManager>.HasInstance) return "en";
        switch (Singleton<TextManager>.Instance.locale)
        {
            case Locale.KOR: return "ko";
            case Locale.JP: return "ja";
            case Locale.TW: return "zh-TW";
            case Locale.PT: return "pt";
            default: return "en";
        }
    }
}
