/*
 * Calls Firebase callable functions for a Unity client and turns their outcomes into callbacks. It
 * covers arena ranking, season rewards, battles, economy, battle history, hit logs, registration
 * and the season window, plus sessions, purchases, maintenance access, chat, rankings, nicknames,
 * account cleanup and guild commands. Public methods check their inputs, capture the signed-in uid
 * and account data generation, and start a coroutine. The coroutine issues the call, waits through
 * MailOperationWait.Until with a timeout, checks the captured identity again, maps failures to
 * localized text or code strings, and parses task.Result.Data. The generic CallAsync<T> path
 * shares the lazily created functions field through Fn, while the arena and guild routines look up
 * the default FirebaseApp on each call and compare its project id first.
 */
using Firebase;
using Firebase.Functions;
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BackendCustom;
using UnityEngine.SceneManagement;
using Crow.Arena;
using Crow.Guild;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;

/// <summary>
/// Firebase Functions를 호출하는 매니저 클래스
/// 서버의 API 함수와 연동하여 클라이언트에서 백엔드 기능 사용
/// </summary>
public class FirebaseFunctionsManager : Singleton<FirebaseFunctionsManager>
{
    /// <summary>
    /// Region for the arena client endpoints: ranking, season rewards, registration, season window,
    /// local arena calls and the client battle endpoints chosen in RequestArenaAccountRoutine. It
    /// holds the same string as FunctionsRegion, so the region choice there resolves to the same
    /// region either way.
    /// </summary>
    private const string ArenaClientFunctionsRegion = "asia-southeast1";

    /// <summary>
    /// One of the only two endpoint names RequestArenaLocal accepts; any other name fails with
    /// Api/InvalidRequest before a coroutine starts.
    /// </summary>
    public const string ArenaLocalHome = "getArenaHome";
    public const string ArenaLocalPublish = "publishArenaResult";
    /// <summary>
    /// RequestArenaLocalRoutine puts this in front of server rejection codes. A failure string that
    /// begins with it is a machine code, and one without it is localized text.
    /// </summary>
    public const string ArenaLocalCodePrefix = "ARENA_CODE:";

    /// <summary>
    /// Used only by the generic CallAsync&lt;T&gt; path through Fn, which creates it on first use
    /// if Initialize has not run yet. The arena and guild routines build their own
    /// FirebaseFunctions instance on every call.
    /// </summary>
    private FirebaseFunctions functions;
    private const string FunctionsRegion = "asia-southeast1";

    /// <summary>
    /// Captures uid (null when no auth manager exists) and generation (-1 when no user data manager
    /// exists), and refuses early if the identity check fails for them. The same pair goes into the
    /// coroutine so the response can be matched against the account that asked for it.
    /// </summary>
    public void GetArenaDevBattleRanking(
        Action<Crow.Arena.ArenaServerRankingSnapshot> success,
        Action<string> failure)
    {
        string uid = Singleton<FirebaseAuthManager>.HasInstance ?
            Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount"));
            return;
        }
        StartCoroutine(ReadArenaAccountRanking(uid, generation, success, failure));
    }

    /// <summary>
    /// Reads the account-scoped arena battle ranking. It invokes exactly one of failure or success,
    /// and chooses the failure text by stage: Api/RankingConnect when the call never started,
    /// Api/AccountChanged after the wait, Api/RankingRead for transport failures, and
    /// Api/RankingResponse for an unparseable body.
    /// </summary>
    private System.Collections.IEnumerator ReadArenaAccountRanking(
        string uid,
        int generation,
        Action<Crow.Arena.ArenaServerRankingSnapshot> success,
        Action<string> failure)
    {
        // Exceptions from FirebaseApp lookup or from starting the call are swallowed here. The
        // task then stays null and the caller gets the connection failure text.
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            // The call is made only when a default app exists, its project id equals
            // ArenaEnvironment.ProjectId, and the identity still holds. Otherwise task stays null
            // and no request leaves the client.
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            {
                task = FirebaseFunctions.GetInstance(app, ArenaClientFunctionsRegion)
                    .GetHttpsCallable("getArenaDevBattleRanking")
                    .CallAsync(new Dictionary<string, object>
                    {
                        { "appearanceSchemaVersion", 1 }
                    });
            }
        }
        catch (Exception)
        {
        }
        if (task == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/RankingConnect"));
            yield break;
        }
        bool complete = false;
        // Waits up to 70 seconds. The setter stores whether the task finished, and complete
        // staying false is handled below as a read failure.
        yield return MailOperationWait.Until(() => task.IsCompleted, v => complete = v, 70f);
        // The identity is checked before the task outcome is looked at. A successful response that
        // arrives after a sign-out or a generation change is reported as Api/AccountChanged and
        // never parsed.
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/AccountChanged"));
            yield break;
        }
        // Timeout, fault and cancellation all lead to the same Api/RankingRead text. No error code
        // is inspected on this path.
        if (!complete || task.IsFaulted || task.IsCanceled)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/RankingRead"));
            yield break;
        }
        Crow.Arena.ArenaServerRankingSnapshot snapshot = null;
        try
        {
            // ParseAccount receives uid and generation so the snapshot is tied to the requesting
            // account. Exceptions from JObject conversion or parsing leave snapshot null, which
            // becomes Api/RankingResponse.
            snapshot = Crow.Arena.ArenaServerRankingSnapshot.ParseAccount(
                JObject.FromObject(task.Result.Data), uid, generation);
        }
        catch (Exception)
        {
        }
        if (snapshot == null)
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/RankingResponse"));
        else
            success?.Invoke(snapshot);
    }

    /// <summary>
    /// Applies the same identity pre-check as GetArenaDevBattleRanking, with uid null and
    /// generation -1 when a manager singleton is absent, then starts the season rewards read.
    /// </summary>
    public void GetArenaSeasonRewards(
        Action<Crow.Arena.ArenaSeasonRewardsSnapshot> success,
        Action<string> failure)
    {
        string uid = Singleton<FirebaseAuthManager>.HasInstance ?
            Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount"));
            return;
        }
        StartCoroutine(ReadArenaSeasonRewards(uid, generation, success, failure));
    }

    /// <summary>
    /// Follows the same sequence as ReadArenaAccountRanking for getArenaSeasonRewards with an empty
    /// payload and the Rewards text keys. Parse here receives only uid, not generation.
    /// </summary>
    private System.Collections.IEnumerator ReadArenaSeasonRewards(
        string uid,
        int generation,
        Action<Crow.Arena.ArenaSeasonRewardsSnapshot> success,
        Action<string> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            {
                task = FirebaseFunctions.GetInstance(app, ArenaClientFunctionsRegion)
                    .GetHttpsCallable("getArenaSeasonRewards")
                    .CallAsync(new Dictionary<string, object>());
            }
        }
        catch (Exception)
        {
        }
        if (task == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/RewardsConnect"));
            yield break;
        }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => complete = v, 70f);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/AccountChanged"));
            yield break;
        }
        if (!complete || task.IsFaulted || task.IsCanceled)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/RewardsRead"));
            yield break;
        }
        Crow.Arena.ArenaSeasonRewardsSnapshot snapshot = null;
        try
        {
            snapshot = Crow.Arena.ArenaSeasonRewardsSnapshot.Parse(
                JObject.FromObject(task.Result.Data), uid);
        }
        catch (Exception)
        {
        }
        if (snapshot == null)
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/RewardsResponse"));
        else
            success?.Invoke(snapshot);
    }

    /// <summary>
    /// Stricter than the read wrappers: both manager singletons must exist, because uid and
    /// generation are read directly with no null or -1 fallback. The endpoint must also be
    /// whitelisted together with the matching operation string.
    /// </summary>
    public void RequestArenaAccount(
        string endpoint,
        Dictionary<string, object> payload,
        string operation,
        Action<Crow.Arena.ArenaAccountBattleResponse> success,
        Action<string> failure)
    {
        if (!ArenaAccountEndpoint(endpoint, operation) || payload == null ||
            !Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/InvalidRequest"));
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount"));
            return;
        }
        // The payload is copied into a new dictionary because the coroutine sends it later.
        // Changes the caller makes to its own dictionary after this call do not reach the request.
        // The copy is shallow.
        StartCoroutine(RequestArenaAccountRoutine(
            endpoint, new Dictionary<string, object>(payload), operation, uid, generation, success, failure));
    }

    /// <summary>
    /// Whitelists an endpoint together with the operation it serves. For example,
    /// ("startArenaDevBattle", "battle") passes but ("startArenaDevBattle", "state") does not.
    /// Client endpoints are accepted through ArenaClientEndpoint.
    /// </summary>
    private static bool ArenaAccountEndpoint(string name, string operation)
    {
        return (name == "getArenaDevState" && operation == "state") ||
               (name == "getArenaDevCandidates" && operation == "candidates") ||
               ((name == "startArenaDevBattle" || name == "getArenaDevBattle") && operation == "battle") ||
               ArenaClientEndpoint(name, operation);
    }

    /// <summary>
    /// Besides gating requests, this decides both the region and the parser in
    /// RequestArenaAccountRoutine. Adding an endpoint here makes its responses go through
    /// ArenaAccountBattleResponse.ParseClient.
    /// </summary>
    private static bool ArenaClientEndpoint(string name, string operation)
    {
        return (name == "getArenaClientState" && operation == "state") ||
               (name == "getArenaClientCandidates" && operation == "candidates") ||
               ((name == "startArenaClientBattle" || name == "getArenaClientBattle" ||
                 name == "submitArenaClientBattle") && operation == "battle") ||
               (name == "useArenaResetTicket" && operation == "reset");
    }

    /// <summary>
    /// Runs one arena account command. It maps FailedPrecondition rejections to either a definitive
    /// code or localized text, and drops a parsed response without any callback if the account
    /// changed while parsing.
    /// </summary>
    private System.Collections.IEnumerator RequestArenaAccountRoutine(
        string endpoint,
        Dictionary<string, object> payload,
        string operation,
        string uid,
        int generation,
        Action<Crow.Arena.ArenaAccountBattleResponse> success,
        Action<string> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            {
                // Client endpoints use ArenaClientFunctionsRegion and dev endpoints use
                // FunctionsRegion. ArenaClientEndpoint is evaluated again with the same endpoint
                // and operation that passed validation.
                task = FirebaseFunctions.GetInstance(app,
                        ArenaClientEndpoint(endpoint, operation) ?
                            ArenaClientFunctionsRegion : FunctionsRegion)
                    .GetHttpsCallable(endpoint)
                    .CallAsync(payload);
            }
        }
        catch (Exception)
        {
        }
        if (task == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/Connect"));
            yield break;
        }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => complete = v, 70f);
        // A stale response is reported as Api/ChangedResponse before its outcome is examined, so a
        // battle that did start on the server is still reported to this caller as a failure.
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/ChangedResponse"));
            yield break;
        }
        // A timed-out task has no exception yet, so error is null when complete is false and the
        // message falls through to Api/Unknown. The whole mapping sits in a try so a throwing text
        // lookup cannot break the coroutine.
        if (!complete || task.IsCanceled || task.IsFaulted)
        {
            string defined = null;
            string failureMessage = null;
            try
            {
                // GetBaseException unwraps the AggregateException the task carries down to the
                // innermost exception. Only a FunctionsException there gets its code and message
                // inspected.
                FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
                // Only completed FailedPrecondition errors are mapped, and messages must match
                // "ARENA_REJECTED:" plus the code exactly, with ordinal comparison.
                if (complete && error != null && error.ErrorCode == FunctionsErrorCode.FailedPrecondition)
                {
                    // These six codes produce an "ARENA_DEFINITIVE:" string. It wins over the
                    // localized text at the final invoke, so a caller can branch on the code
                    // instead of on display text.
                    foreach (string code in new[]
                    {
                        "OFFER_MISSING", "OFFER_CHANGED", "SEASON_CLOSED",
                        "ATTEMPTS_EXHAUSTED", "SIMULATION_REJECTED",
                        "BATTLE_CANCELLED"
                    })
                    {
                        if (string.Equals(error.Message, "ARENA_REJECTED:" + code,
                            StringComparison.Ordinal))
                            defined = "ARENA_DEFINITIVE:" + code;
                    }
                    // The localized text is chosen independently of defined. SEASON_CLOSED, for
                    // example, sets both, and which one is delivered depends on the endpoint check
                    // that follows.
                    switch (error.Message)
                    {
                        case "ARENA_REJECTED:SERVICE_DISABLED":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/Disabled");
                            break;
                        case "ARENA_REJECTED:NO_OPPONENTS":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/NoOpponents");
                            break;
                        case "ARENA_REJECTED:COMMAND_CONFLICT":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/Conflict");
                            break;
                        case "ARENA_REJECTED:BATTLE_PENDING":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/Pending");
                            break;
                        case "ARENA_REJECTED:SEASON_CLOSED":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/SeasonClosed");
                            break;
                        case "ARENA_REJECTED:ATTEMPTS_EXHAUSTED":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/Exhausted");
                            break;
                        case "ARENA_REJECTED:OFFER_MISSING":
                        case "ARENA_REJECTED:OFFER_CHANGED":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/OfferChanged");
                            break;
                        case "ARENA_REJECTED:SIMULATION_REJECTED":
                        case "ARENA_REJECTED:BATTLE_CANCELLED":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/Cancelled");
                            break;
                        case "ARENA_REJECTED:CLIENT_UPDATE_REQUIRED":
                            failureMessage = Crow.Arena.ArenaText.Get("Api/UpdateRequired");
                            break;
                        case "ARENA_REJECTED:RESET_TICKET_EMPTY":
                            failureMessage = Crow.Arena.ArenaText.Get("ResetTicket/Empty");
                            break;
                        case "ARENA_REJECTED:RESET_NOT_EXHAUSTED":
                            failureMessage = Crow.Arena.ArenaText.Get("ResetTicket/NotExhausted");
                            break;
                        case "ARENA_REJECTED:RESET_CAP":
                            failureMessage = Crow.Arena.ArenaText.Get("ResetTicket/Cap");
                            break;
                    }
                    // The definitive code is kept only for the two start endpoints. For example,
                    // "ARENA_REJECTED:OFFER_CHANGED" from startArenaClientBattle yields
                    // "ARENA_DEFINITIVE:OFFER_CHANGED", while the same rejection from
                    // getArenaClientBattle yields the Api/OfferChanged text.
                    if (endpoint != "startArenaDevBattle" && endpoint != "startArenaClientBattle")
                        defined = null;
                }
                // Rate limiting is checked after the precondition mapping and applies to any
                // endpoint. It only fills failureMessage, which a definitive code would still
                // outrank.
                if (complete && error != null && error.ErrorCode == FunctionsErrorCode.ResourceExhausted)
                    failureMessage = Crow.Arena.ArenaText.Get("Api/RateLimited");
            }
            catch (Exception)
            {
            }
            // Priority order is definitive code, then mapped localized text, then Api/Unknown. A
            // message the switch does not list therefore reaches the caller as Api/Unknown.
            failure?.Invoke(defined ?? failureMessage ?? Crow.Arena.ArenaText.Get("Api/Unknown"));
            yield break;
        }
        Crow.Arena.ArenaAccountBattleResponse response = null;
        try
        {
            // Uses the same client/dev split as region selection, so a client endpoint's response
            // is never handed to the dev Parse method.
            JObject raw = JObject.FromObject(task.Result.Data);
            response = ArenaClientEndpoint(endpoint, operation) ?
                Crow.Arena.ArenaAccountBattleResponse.ParseClient(raw, operation) :
                Crow.Arena.ArenaAccountBattleResponse.Parse(raw, operation);
        }
        catch (Exception)
        {
        }
        // Identity is checked a second time after parsing. If the account changed during that
        // step, neither callback runs and the caller hears nothing for this request.
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            yield break;
        if (response == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/InvalidResponse"));
            yield break;
        }
        success?.Invoke(response);
    }

    /// <summary>
    /// Economy endpoints are limited to five names. A name outside the list or a null payload fails
    /// with Economy/Unavailable, and a failed identity check reports Economy/Changed rather than
    /// the Api texts the other arena calls use.
    /// </summary>
    public void RequestArenaEconomy(
        string endpoint,
        Dictionary<string, object> payload,
        Action<JObject> success,
        Action<string> failure)
    {
        if (Array.IndexOf(new[]
        {
            "getArenaEconomyState", "reconcileArenaEconomyBattle",
            "purchaseArenaEconomyItem", "beginArenaEconomyFulfillment",
            "completeArenaEconomyFulfillment"
        }, endpoint) < 0 || payload == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Economy/Unavailable"));
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.HasInstance ?
            Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Economy/Changed"));
            return;
        }
        StartCoroutine(RequestArenaEconomyRoutine(
            endpoint, new Dictionary<string, object>(payload), uid, generation, success, failure));
    }

    /// <summary>
    /// Always uses FunctionsRegion and hands back the raw JObject. Any outcome whose commit status
    /// is unclear is reported as Economy/Pending instead of as a failure.
    /// </summary>
    private System.Collections.IEnumerator RequestArenaEconomyRoutine(
        string endpoint,
        Dictionary<string, object> payload,
        string uid,
        int generation,
        Action<JObject> success,
        Action<string> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            {
                task = FirebaseFunctions.GetInstance(app, FunctionsRegion)
                    .GetHttpsCallable(endpoint)
                    .CallAsync(payload);
            }
        }
        catch (Exception)
        {
        }
        if (task == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Economy/Unavailable"));
            yield break;
        }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => complete = v, 70f);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Economy/Changed"));
            yield break;
        }
        // Timeouts, cancellations and unrecognized faults all become Economy/Pending, so callers
        // treat the server state as unknown. Only a purchase rejected with FailedPrecondition that
        // ArenaEconomyController.IsNoCommitRejection accepts passes its raw message through.
        if (!complete || task.IsCanceled || task.IsFaulted)
        {
            FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
            if (complete && endpoint == "purchaseArenaEconomyItem" && error != null &&
                error.ErrorCode == FunctionsErrorCode.FailedPrecondition &&
                Crow.Arena.ArenaEconomyController.IsNoCommitRejection(error.Message))
                failure?.Invoke(error.Message);
            else
                failure?.Invoke(Crow.Arena.ArenaText.Get("Economy/Pending"));
            yield break;
        }
        JObject response = null;
        // No typed parsing happens here. Only the conversion to JObject can fail, and a failure is
        // reported as Economy/Unavailable.
        try { response = JObject.FromObject(task.Result.Data); } catch (Exception) { }
        if (response == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Economy/Unavailable"));
            yield break;
        }
        success?.Invoke(response);
    }

    /// <summary>
    /// Prefers local history when ArenaLocalHistoryRuntime.TryScope yields a scope for this uid and
    /// generation. Otherwise it goes straight to the server read.
    /// </summary>
    public void GetArenaDevBattleHistory(
        Action<Crow.Arena.ArenaBattleHistorySnapshot> success,
        Action<string> failure)
    {
        string uid = Singleton<FirebaseAuthManager>.HasInstance ?
            Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        { failure?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount")); return; }
        Crow.Arena.ArenaLocalHistoryScope localScope;
        if (Crow.Arena.ArenaLocalHistoryRuntime.TryScope(uid, generation, out localScope))
        {
            ReadLocalArenaBattleHistory(localScope, generation, success, failure);
            return;
        }
        StartCoroutine(ReadArenaBattleHistory(uid, generation, success, failure));
    }

    /// <summary>
    /// Returns local history at once when possible and may start a one-time import of server
    /// history into the local repository. The displayed flag makes sure the caller receives at most
    /// one result from either path.
    /// </summary>
    private void ReadLocalArenaBattleHistory(
        Crow.Arena.ArenaLocalHistoryScope scope, int generation,
        Action<Crow.Arena.ArenaBattleHistorySnapshot> success,
        Action<string> failure)
    {
        Crow.Arena.ArenaLocalHistoryRepository repository =
            Crow.Arena.ArenaLocalHistoryRuntime.Repository;
        bool localReadable;
        Crow.Arena.ArenaBattleHistorySnapshot local =
            repository.ReadHistory(scope, generation, out localReadable);
        // An import starts only when the local store is not readable and TryBeginImport claims the
        // scope. A readable store never triggers a server read here.
        bool mergerRunning = !localReadable &&
            Crow.Arena.ArenaLocalHistoryRuntime.TryBeginImport(scope, generation);
        // The local snapshot is shown right away unless it is unreadable, empty and an import is
        // running. For example, localReadable false, zero records and the import started gives
        // displayed false, and the caller waits for the merged result.
        bool displayed = localReadable || local.Records.Count > 0 || !mergerRunning;
        if (displayed)
            success?.Invoke(local);
        if (!mergerRunning)
            return;
        // The server read supplies the legacy records. Both callbacks below must release the
        // import claim whatever the outcome.
        StartCoroutine(ReadArenaBattleHistory(scope.Uid, generation,
            legacy =>
            {
                // The import claim is released before anything else so a later call can start a
                // new import even if this attempt then gives up.
                Crow.Arena.ArenaLocalHistoryRuntime.FinishImport(scope, generation);
                if (!Crow.Arena.ArenaLocalHistoryRuntime.IsCurrent(scope, generation))
                {
                    if (!displayed)
                        failure?.Invoke(Crow.Arena.ArenaText.Get("Api/AccountChanged"));
                    return;
                }
                Crow.Arena.ArenaBattleHistorySnapshot merged;
                try
                {
                    bool afterReadable;
                    // The local store is read again after the server round trip and merged with
                    // the legacy records. A failure to persist the import is ignored and the
                    // merged snapshot is still used.
                    merged = Crow.Arena.ArenaLocalHistoryProjector.Merge(
                        repository.ReadHistory(scope, generation, out afterReadable), legacy);
                    try { repository.ImportLegacy(scope, legacy); }
                    catch (Exception) { }
                }
                catch (Exception)
                {
                    // A merge failure is reported only when nothing was shown earlier. Otherwise
                    // the earlier local snapshot stays on screen and the error is dropped.
                    if (!displayed)
                        failure?.Invoke(Crow.Arena.ArenaText.Get("History/Failed"));
                    return;
                }
                // The merged snapshot is delivered only when the local one was held back. When
                // local data was already shown, the merge serves only to persist the import for
                // later reads.
                if (!displayed)
                    success?.Invoke(merged);
            },
            message =>
            {
                Crow.Arena.ArenaLocalHistoryRuntime.FinishImport(scope, generation);
                if (!displayed)
                    failure?.Invoke(message);
            }));
    }

    /// <summary>
    /// Server read of battle history with a 20 second timeout and nicknameTags set. Failures map by
    /// error code: NotFound gives History/Unavailable, ResourceExhausted gives Api/RateLimited, and
    /// anything else, including a timeout, gives History/Failed.
    /// </summary>
    private System.Collections.IEnumerator ReadArenaBattleHistory(
        string uid, int generation,
        Action<Crow.Arena.ArenaBattleHistorySnapshot> success,
        Action<string> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
                task = FirebaseFunctions.GetInstance(app, FunctionsRegion)
                    .GetHttpsCallable("getArenaDevBattleHistory")
                    .CallAsync(new Dictionary<string, object> { { "nicknameTags", true } });
        }
        catch (Exception) { }
        if (task == null)
        { failure?.Invoke(Crow.Arena.ArenaText.Get("History/Failed")); yield break; }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => complete = v, 20f);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        { failure?.Invoke(Crow.Arena.ArenaText.Get("Api/AccountChanged")); yield break; }
        if (!complete || task.IsFaulted || task.IsCanceled)
        {
            // A timed-out task has no exception, so error is null here and the message falls to
            // History/Failed.
            FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
            string message = error != null && error.ErrorCode == FunctionsErrorCode.NotFound
                ? "History/Unavailable"
                : error != null && error.ErrorCode == FunctionsErrorCode.ResourceExhausted
                    ? "Api/RateLimited"
                    : "History/Failed";
            failure?.Invoke(Crow.Arena.ArenaText.Get(message));
            yield break;
        }
        Crow.Arena.ArenaBattleHistorySnapshot snapshot = null;
        try
        {
            snapshot = Crow.Arena.ArenaBattleHistorySnapshot.Parse(
                JObject.FromObject(task.Result.Data), uid, generation);
        }
        catch (Exception) { }
        if (snapshot == null) failure?.Invoke(Crow.Arena.ArenaText.Get("History/Failed"));
        else success?.Invoke(snapshot);
    }

    /// <summary>
    /// Reads one page of a battle hit log from the server, starting at offset. Parse receives the
    /// request values (season, battle, offset) with the identity so the snapshot can be matched to
    /// this request.
    /// </summary>
    private System.Collections.IEnumerator ReadArenaBattleHitLog(
        string uid, int generation, string seasonId, string battleId, int offset,
        Action<Crow.Arena.ArenaBattleHitLogSnapshot> success, Action<string> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
                task = FirebaseFunctions.GetInstance(app, FunctionsRegion)
                    .GetHttpsCallable("getArenaDevBattleHitLog")
                    .CallAsync(new Dictionary<string, object>
                    {
                        { "seasonId", seasonId }, { "battleId", battleId },
                        { "offset", offset }, { "nicknameTags", true }
                    });
        }
        catch (Exception) { }
        if (task == null)
        { failure?.Invoke(Crow.Arena.ArenaText.Get("HitLog/Failed")); yield break; }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => complete = v, 20f);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        { failure?.Invoke(Crow.Arena.ArenaText.Get("Api/AccountChanged")); yield break; }
        if (!complete || task.IsFaulted || task.IsCanceled)
        {
            FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
            // NotFound splits in two: a message containing HIT_LOG_NOT_FOUND means that log is
            // missing (HitLog/Missing), and any other NotFound becomes HitLog/Unavailable.
            string message = error != null && error.ErrorCode == FunctionsErrorCode.NotFound
                ? (error.Message.Contains("HIT_LOG_NOT_FOUND")
                    ? "HitLog/Missing"
                    : "HitLog/Unavailable")
                : error != null && error.ErrorCode == FunctionsErrorCode.ResourceExhausted
                    ? "Api/RateLimited"
                    : "HitLog/Failed";
            failure?.Invoke(Crow.Arena.ArenaText.Get(message));
            yield break;
        }
        Crow.Arena.ArenaBattleHitLogSnapshot snapshot = null;
        try
        {
            snapshot = Crow.Arena.ArenaBattleHitLogSnapshot.Parse(
                JObject.FromObject(task.Result.Data), uid, generation,
                seasonId, battleId, offset);
        }
        catch (Exception) { }
        if (snapshot == null) failure?.Invoke(Crow.Arena.ArenaText.Get("HitLog/Failed"));
        else success?.Invoke(snapshot);
    }

    /// <summary>
    /// Convenience overload that allows falling back to the server, since localOnly is false.
    /// </summary>
    public void GetArenaDevBattleHitLog(
        string seasonId, string battleId, int offset,
        Action<Crow.Arena.ArenaBattleHitLogSnapshot> success,
        Action<string> failure)
    {
        GetArenaDevBattleHitLog(seasonId, battleId, offset, false, success, failure);
    }

    /// <summary>
    /// Serves the hit log from the local repository when the current local scope is for the same
    /// season and either localOnly is set or that battle was recorded locally. Otherwise it falls
    /// back to the server read, unless localOnly is set.
    /// </summary>
    public void GetArenaDevBattleHitLog(
        string seasonId, string battleId, int offset, bool localOnly,
        Action<Crow.Arena.ArenaBattleHitLogSnapshot> success,
        Action<string> failure)
    {
        string uid = Singleton<FirebaseAuthManager>.HasInstance ?
            Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        { failure?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount")); return; }
        Crow.Arena.ArenaLocalHistoryScope scope;
        if (Crow.Arena.ArenaLocalHistoryRuntime.TryScope(uid, generation, out scope) &&
            scope.SeasonId == seasonId)
        {
            Crow.Arena.ArenaLocalHistoryRepository repository = Crow.Arena.ArenaLocalHistoryRuntime.Repository;
            if (localOnly || repository.IsLocalRecording(scope, battleId))
            {
                Crow.Arena.ArenaBattleHitLogSnapshot local = null;
                // A read exception leaves local null, which is reported as HitLog/Missing rather
                // than as a transport error.
                try { local = repository.ReadHitLog(scope, generation, battleId, offset); }
                catch (Exception) { }
                // The scope is checked again after the local read so a result read under a
                // previous account or generation is not delivered.
                if (!Crow.Arena.ArenaLocalHistoryRuntime.IsCurrent(scope, generation))
                {
                    failure?.Invoke(Crow.Arena.ArenaText.Get("Api/AccountChanged"));
                    return;
                }
                if (local != null)
                    success?.Invoke(local);
                else
                    failure?.Invoke(Crow.Arena.ArenaText.Get("HitLog/Missing"));
                return;
            }
        }
        // Reached when no local scope applies to this season. With localOnly set, the method
        // reports HitLog/Missing and makes no server call.
        if (localOnly)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("HitLog/Missing"));
            return;
        }
        StartCoroutine(ReadArenaBattleHitLog(uid, generation, seasonId, battleId, offset,
            success, failure));
    }

    /// <summary>
    /// Accepts only the two local arena endpoints and needs both manager singletons, because uid
    /// and generation are read with no fallback. The payload is copied before the coroutine sends
    /// it.
    /// </summary>
    public void RequestArenaLocal(
        string endpoint,
        Dictionary<string, object> payload,
        Action<JObject> success,
        Action<string> failure)
    {
        if ((endpoint != ArenaLocalHome && endpoint != ArenaLocalPublish) || payload == null ||
            !Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/InvalidRequest"));
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount"));
            return;
        }
        StartCoroutine(RequestArenaLocalRoutine(
            endpoint, new Dictionary<string, object>(payload), uid, generation, success, failure));
    }

    /// <summary>
    /// Calls a local arena endpoint in ArenaClientFunctionsRegion and returns the raw JObject.
    /// Failures become either ArenaLocalCodePrefix codes or localized text.
    /// </summary>
    private System.Collections.IEnumerator RequestArenaLocalRoutine(
        string endpoint,
        Dictionary<string, object> payload,
        string uid,
        int generation,
        Action<JObject> success,
        Action<string> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            {
                task = FirebaseFunctions.GetInstance(app, ArenaClientFunctionsRegion)
                    .GetHttpsCallable(endpoint)
                    .CallAsync(payload);
            }
        }
        catch (Exception)
        {
        }
        if (task == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/Connect"));
            yield break;
        }

        bool completed = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, value => completed = value, 70f);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/ChangedResponse"));
            yield break;
        }
        if (!completed || task.IsCanceled || task.IsFaulted)
        {
            string code = null;
            try
            {
                FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
                if (completed && error != null && error.Message != null)
                {
                    // Both prefixes map to the same output form. For example, "ARENA_RETRY:BUSY"
                    // becomes "ARENA_CODE:BUSY", so callers cannot tell a retry code from a
                    // rejection by prefix alone.
                    foreach (string prefix in new[] { "ARENA_REJECTED:", "ARENA_RETRY:" })
                        if (error.Message.StartsWith(prefix, StringComparison.Ordinal))
                            code = ArenaLocalCodePrefix + error.Message.Substring(prefix.Length);
                    // Rate limiting replaces any prefix code with localized text, because it is
                    // checked after the prefix loop.
                    if (error.ErrorCode == FunctionsErrorCode.ResourceExhausted)
                        code = Crow.Arena.ArenaText.Get("Api/RateLimited");
                    // NotFound is used only when no prefix code was found, and it yields a fixed
                    // LOCAL_ARENA_NOT_DEPLOYED code.
                    if (code == null && error.ErrorCode == FunctionsErrorCode.NotFound)
                        code = "ARENA_CODE:LOCAL_ARENA_NOT_DEPLOYED";
                }
            }
            catch (Exception)
            {
            }
            failure?.Invoke(code ?? Crow.Arena.ArenaText.Get("Api/Unknown"));
            yield break;
        }
        JObject response = null;
        try
        {
            response = JObject.FromObject(task.Result.Data);
        }
        catch (Exception)
        {
        }
        if (response == null)
        {
            failure?.Invoke(Crow.Arena.ArenaText.Get("Api/InvalidResponse"));
            yield break;
        }
        success?.Invoke(response);
    }

    /// <summary>
    /// Builds an ArenaDevRegistrationFlow and gives it an identity predicate bound to the captured
    /// uid and generation, a ranking reader that goes through GetArenaDevRanking, a registration
    /// step that runs RegisterArenaDevPlayer, and the caller's result sinks. The order of these
    /// steps is left to the flow.
    /// </summary>
    public void EnsureArenaDevRanking(
        UnityAction<Crow.Arena.ArenaServerRankingSnapshot> success,
        UnityAction<string> failure = null)
    {
        string uid = Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance
            ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        new Crow.Arena.ArenaDevRegistrationFlow(
            uid,
            generation,
            () => Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation),
            (ok, fail) => GetArenaDevRanking(value => ok(value), message => fail(message)),
            (ok, fail) => StartCoroutine(RegisterArenaDevPlayer(uid, generation, ok, fail)),
            snapshot => success?.Invoke(snapshot),
            message => failure?.Invoke(message)).Start();
    }

    /// <summary>
    /// Calls failure and success without null checks, so the flow must always supply both. The
    /// identity is checked before the call and after the wait, and the call itself is only guarded
    /// by the project id match.
    /// </summary>
    private System.Collections.IEnumerator RegisterArenaDevPlayer(
        string uid,
        int generation,
        Action<Crow.Arena.ArenaPlayerRegistrationReceipt> success,
        Action<string> failure)
    {
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure(Crow.Arena.ArenaText.Get("Registration/IdentityChanged"));
            yield break;
        }
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId)
            {
                task = FirebaseFunctions.GetInstance(app, ArenaClientFunctionsRegion)
                    .GetHttpsCallable("registerArenaDevPlayer")
                    .CallAsync(new Dictionary<string, object>());
            }
        }
        catch (Exception)
        {
        }
        if (task == null)
        {
            failure(Crow.Arena.ArenaText.Get("Registration/Connection"));
            yield break;
        }
        bool completed = false;
        // Registration gets the longest wait in the file, 95 seconds. A timeout is reported
        // separately as Registration/Timeout rather than being folded into the fault mapping
        // below.
        yield return MailOperationWait.Until(() => task.IsCompleted, v => completed = v, 95f);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            failure(Crow.Arena.ArenaText.Get("Registration/IdentityChanged"));
            yield break;
        }
        if (!completed)
        {
            failure(Crow.Arena.ArenaText.Get("Registration/Timeout"));
            yield break;
        }
        if (task.IsCanceled || task.IsFaulted)
        {
            // Each listed FunctionsErrorCode has its own Registration text. Any other code, or a
            // non-Functions exception, keeps the generic Registration/Failed.
            FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
            string message = Crow.Arena.ArenaText.Get("Registration/Failed");
            if (error != null && error.ErrorCode == FunctionsErrorCode.NotFound)
                message = Crow.Arena.ArenaText.Get("Registration/DeployRequired");
            else if (error != null && error.ErrorCode == FunctionsErrorCode.ResourceExhausted)
                message = Crow.Arena.ArenaText.Get("Registration/RateLimited");
            else if (error != null && error.ErrorCode == FunctionsErrorCode.FailedPrecondition)
                message = Crow.Arena.ArenaText.Get("Registration/Requirements");
            else if (error != null && error.ErrorCode == FunctionsErrorCode.PermissionDenied)
                message = Crow.Arena.ArenaText.Get("Registration/Denied");
            else if (error != null && error.ErrorCode == FunctionsErrorCode.Aborted)
                message = Crow.Arena.ArenaText.Get("Registration/Changed");
            failure(message);
            yield break;
        }
        Crow.Arena.ArenaPlayerRegistrationReceipt receipt = null;
        try
        {
            // The receipt is parsed against uid only. A null receipt or a parse exception gives
            // Registration/Response.
            receipt = Crow.Arena.ArenaPlayerRegistrationReceipt.Parse(
                JObject.FromObject(task.Result.Data), uid);
        }
        catch (Exception) { }
        if (receipt == null)
        {
            failure(Crow.Arena.ArenaText.Get("Registration/Response"));
            yield break;
        }
        success(receipt);
    }

    /// <summary>
    /// Needs no signed-in account. The callback receives true only when a season clock was
    /// published.
    /// </summary>
    public void GetArenaSeasonWindow(Action<bool> done)
    {
        StartCoroutine(ReadArenaSeasonWindow(done));
    }

    /// <summary>
    /// Every failure path publishes the service as unreachable and returns false. Success publishes
    /// availability first and then publishes the clock only if an end time is valid.
    /// </summary>
    private System.Collections.IEnumerator ReadArenaSeasonWindow(Action<bool> done)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId)
            {
                task = FirebaseFunctions.GetInstance(app, ArenaClientFunctionsRegion)
                    .GetHttpsCallable("getArenaSeasonWindow")
                    .CallAsync(new Dictionary<string, object>());
            }
        }
        catch (Exception) { }
        if (task == null)
        {
            Crow.Arena.ArenaServiceAvailability.PublishUnreachable();
            done?.Invoke(false); yield break;
        }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, value => complete = value, 10f);
        if (!complete || task.IsCanceled || task.IsFaulted)
        {
            Crow.Arena.ArenaServiceAvailability.PublishUnreachable();
            done?.Invoke(false); yield break;
        }
        bool published = false;
        try
        {
            JObject raw = JObject.FromObject(task.Result.Data);
            JToken availableToken = raw["available"];
            // Availability is true only when the field exists as a JSON boolean that is true. A
            // missing field, a string or a number all publish false.
            bool available = availableToken != null &&
                availableToken.Type == JTokenType.Boolean;
            Crow.Arena.ArenaServiceAvailability.Publish(available && (bool)raw["available"]);
            long now = Instant(raw["serverNow"]);
            long start = Instant(raw["startsAt"]);
            long end = Instant(raw["endsAt"]);
            // The season clock is published only with a positive end. For example, endsAt missing
            // or fractional makes Instant return 0, so availability is published but done receives
            // false.
            if (end > 0)
            {
                Crow.Arena.ArenaSeasonClock.Publish(now, start, end, 0);
                published = true;
            }
        }
        catch (Exception) { Crow.Arena.ArenaServiceAvailability.PublishUnreachable(); }
        done?.Invoke(published);
    }

    /// <summary>
    /// Turns a JSON number into a whole non-negative long and returns 0 for anything else. For
    /// example, 1700000000000 passes through, 12.5 returns 0 because it is not whole, a numeric
    /// string returns 0 because of its token type, and values above the fixed upper bound return 0.
    /// </summary>
    private static long Instant(JToken value)
    {
        if (value == null || value.Type == JTokenType.Null)
            return 0L;
        if (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)
            return 0L;
        double raw = value.Value<double>();
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw != Math.Truncate(raw) ||
            raw < 0 || raw > 253402300799999d)
            return 0L;
        return (long)raw;
    }

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Firebase Functions 인스턴스 초기화
    /// </summary>
    public void Initialize()
    {
        // Uses FirebaseApp.DefaultInstance with no project id check, unlike the arena routines,
        // and sets the field Fn would otherwise create on first use.
        functions = FirebaseFunctions.GetInstance(FirebaseApp.DefaultInstance, FunctionsRegion);
    }

    /// <summary>
    /// Requires ArenaEnvironment to be Ready and the user to be logged in before reading the
    /// identity. The uid is read directly because the logged-in check already proved the auth
    /// manager exists.
    /// </summary>
    public void GetArenaDevRanking(
        UnityAction<Crow.Arena.ArenaServerRankingSnapshot> onSuccess,
        UnityAction<string> onFail = null)
    {
        if (Crow.Arena.ArenaEnvironment.Current != Crow.Arena.ArenaEnvironmentStatus.Ready ||
            !Singleton<FirebaseAuthManager>.HasInstance ||
            !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
        {
            onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount"));
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount"));
            return;
        }
        StartCoroutine(ReadArenaDevRanking(uid, generation, onSuccess, onFail));
    }

    /// <summary>
    /// Reads the arena ranking in at most two attempts. Every failure path reports a single text
    /// and ends the coroutine.
    /// </summary>
    private System.Collections.IEnumerator ReadArenaDevRanking(string uid, int generation,
        UnityAction<Crow.Arena.ArenaServerRankingSnapshot> onSuccess, UnityAction<string> onFail)
    {
        // 서버가 새 속성을 거부하면(InvalidArgument) 속성 없이 한 번 더 요청한다.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The identity is checked at the top of each attempt, so a retry never starts for an
            // account that changed during the first call.
            if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            { onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount")); yield break; }
            Task<HttpsCallableResult> task = null;
            try
            {
                FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
                if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                    Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
                {
                    FirebaseFunctions fn = FirebaseFunctions.GetInstance(app, ArenaClientFunctionsRegion);
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    // Only the first attempt sends appearanceSchemaVersion. The second attempt
                    // sends an empty payload.
                    if (attempt == 0) data.Add("appearanceSchemaVersion", 1);
                    task = fn.GetHttpsCallable("getArenaDevRanking").CallAsync(data);
                }
            }
            catch (Exception) { }
            if (task == null)
            {
                // When no task started, the text tells apart a lost identity (Api/CheckAccount)
                // from a connection or project problem (Api/RankingConnect).
                onFail?.Invoke(Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation) ?
                    Crow.Arena.ArenaText.Get("Api/RankingConnect") :
                    Crow.Arena.ArenaText.Get("Api/CheckAccount"));
                yield break;
            }
            bool completed = false;
            yield return MailOperationWait.Until(() => task.IsCompleted, value => completed = value, 70f);
            if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            { onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount")); yield break; }
            if (!completed)
            { onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/RankingTimeout")); yield break; }
            if (task.IsCanceled || task.IsFaulted)
            {
                // A retry happens only on attempt 0, only for a faulted task (not a cancelled
                // one), and only when IsArenaRankingLegacyRequestError finds InvalidArgument. Any
                // failure on attempt 1 ends with Api/RankingRead.
                if (attempt == 0 && task.IsFaulted && IsArenaRankingLegacyRequestError(task.Exception))
                    continue;
                onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/RankingRead"));
                yield break;
            }
            Crow.Arena.ArenaServerRankingSnapshot snapshot = null;
            try { snapshot = Crow.Arena.ArenaServerRankingSnapshot.Parse(
                JObject.FromObject(task.Result.Data), uid, generation); } catch (Exception) { }
            // Identity is checked again after parsing, so a snapshot parsed under a changed
            // account is turned into Api/CheckAccount instead of being delivered.
            if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            { onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/CheckAccount")); yield break; }
            if (snapshot == null)
            { onFail?.Invoke(Crow.Arena.ArenaText.Get("Api/RankingResponse")); yield break; }
            onSuccess?.Invoke(snapshot);
            yield break;
        }
    }

    /// <summary>
    /// Unwraps AggregateException layers that each hold exactly one inner exception, up to 8
    /// levels. For example, Aggregate(Aggregate(FunctionsException InvalidArgument)) returns true,
    /// while an aggregate with two inner exceptions returns false immediately.
    /// </summary>
    private static bool IsArenaRankingLegacyRequestError(Exception error)
    {
        for (int depth = 0; depth < 8; depth++)
        {
            AggregateException aggregate = error as AggregateException;
            if (aggregate == null)
                break;
            if (aggregate.InnerExceptions.Count != 1)
                return false;
            error = aggregate.InnerExceptions[0];
        }
        FunctionsException functionsError = error as FunctionsException;
        return functionsError != null && functionsError.ErrorCode ==
            FunctionsErrorCode.InvalidArgument;
    }

    /// <summary>
    /// Creates the shared functions field on first use, so CallAsync&lt;T&gt; works even when
    /// Initialize was never called.
    /// </summary>
    private HttpsCallableReference Fn(string name)
    {
        if (functions == null)
            functions = FirebaseFunctions.GetInstance(FirebaseApp.DefaultInstance, FunctionsRegion);
        return functions.GetHttpsCallable(name);
    }

    /// <summary>
    /// 공통 Firebase Functions 비동기 호출
    /// </summary>
    /// <typeparam name="T">응답 데이터 타입</typeparam>
    /// <param name="functionName">호출할 함수 이름</param>
    /// <param name="data">요청 데이터</param>
    /// <param name="onSuccess">성공 시 콜백</param>
    /// <param name="onFail">실패 시 콜백</param>
    /// <param name="timeoutSeconds">0 초과 시 해당 시간 내 응답이 없으면 "deadline-exceeded"로 실패 처리</param>
    private IEnumerator CallAsync<T>(string functionName, object data, UnityAction<T> onSuccess, UnityAction<string> onFail = null, float timeoutSeconds = 0f)
    {
        // Generic callable wrapper: every outcome becomes one onFail string or one onSuccess
        // value. The strings "deadline-exceeded", "cancelled" and "TypeName: message" are what
        // callers' Contains checks run against.
        Task<HttpsCallableResult> task;
        try
        {
            // Failures when starting the call, such as a missing default app, go to onFail with
            // the raw exception message and do not wait.
            task = Fn(functionName).CallAsync(data);
        }
        catch (Exception e)
        {
            Debug.LogError("[FirebaseFunctions] " + functionName + " 시작 오류: " + e.GetType().Name);
            onFail?.Invoke(e.Message);
            yield break;
        }

        if (timeoutSeconds > 0f)
        {
            bool completed = false;
            yield return MailOperationWait.Until(() => task.IsCompleted, value => completed = value, timeoutSeconds);
            if (!completed)
            {
                Debug.LogWarning("[FirebaseFunctions] " + functionName + " timeout");
                onFail?.Invoke("deadline-exceeded");
                yield break;
            }
        }
        else
        {
            // With timeoutSeconds of 0 or less, the coroutine waits for completion with no limit.
            yield return new WaitUntil(() => task.IsCompleted);
        }

        if (task.IsCanceled)
        {
            onFail?.Invoke("cancelled");
            yield break;
        }

        if (task.IsFaulted)
        {
            Exception e = task.Exception?.GetBaseException();
            // The failure string combines the base exception's type name and message, for example
            // "FunctionsException: CHAT_BAN", so server codes in the message stay searchable.
            string errorMessage = e == null ? "Unknown error" : e.GetType().Name + ": " + e.Message;
            Debug.LogError("[FirebaseFunctions] " + functionName + " 오류: " + errorMessage);
            onFail?.Invoke(errorMessage);
            yield break;
        }

        T result;
        try
        {
            // Serializing Data to JSON and deserializing into T maps the callable's dictionaries
            // and lists onto T's fields by name. A null result counts as a parse error and goes to
            // onFail.
            result = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(task.Result.Data));
            if (result == null)
                throw new JsonSerializationException("응답 데이터가 비어 있습니다.");
        }
        catch (Exception e)
        {
            Debug.LogError(string.Format("[FirebaseFunctions] {0} 파싱 오류: {1}", functionName, e));
            onFail?.Invoke(e.Message);
            yield break;
        }

        // 서버 성공 후 콜백 내부 예외는 실패 콜백으로 넘기지 않고 로그만 남긴다
        try
        {
            // An exception thrown by onSuccess is logged and never passed to onFail, so a caller
            // is never told both success and failure for one call.
            onSuccess?.Invoke(result);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            Debug.LogError("[FirebaseFunctions] " + functionName + " 응답 처리 오류 (서버 성공, 실패 콜백 미호출)");
        }
    }

    // ================================================== //
    // ---------- BackendCustom.cs (실데이터 연결) ---------- 
    // ================================================== //

    [Serializable]
    public class RewardResult
    {
        /// <summary>
        /// Field names must match the server's JSON keys because CallAsync deserializes by name
        /// through JsonConvert.
        /// </summary>
        public string rewardType;
        public int count;
    }

    /// <summary>
    /// 계정 세션 시작 결과.
    /// </summary>
    [Serializable]
    public class BeginSessionResult
    {
        public bool banned;
        public string reason;
        public string sessionId;
    }

    /// <summary>
    /// 점검 중 접근 허가를 서버가 검증한 결과.
    /// </summary>
    [Serializable]
    public class MaintenanceAccessResult
    {
        public bool authorized;
        public int maintenanceRevision;
        public long expiresAt;
    }

    /// <summary>
    /// A null device is sent as an empty string. No timeout is given, so the call waits until the
    /// server answers.
    /// </summary>
    public void BeginSession(string device, UnityAction<BeginSessionResult> onSuccess,
        UnityAction<string> onFail = null)
    {
        Dictionary<string, object> payload = new Dictionary<string, object>
        {
            { "device", device ?? string.Empty }
        };
        StartCoroutine(CallAsync<BeginSessionResult>("beginSession", payload, onSuccess, onFail));
    }

    public void VerifyMaintenanceAccess(string permit, int maintenanceRevision,
        UnityAction<MaintenanceAccessResult> onSuccess, UnityAction<string> onFail)
    {
        // Sends the permit together with the platform key, the app version and the caller's
        // maintenance revision so the server can check all of them against each other.
        Dictionary<string, object> payload = new Dictionary<string, object>
        {
            { "permit", permit ?? string.Empty },
            { "platform", AppRuntimeConfig.PlatformKey },
            { "appVersion", Application.version },
            { "maintenanceRevision", maintenanceRevision }
        };
        StartCoroutine(CallAsync<MaintenanceAccessResult>(
            "verifyMaintenanceAccess", payload, onSuccess, onFail));
    }

    [Serializable]
    public class IAPValidationResult
    {
        /// <summary>
        /// Deserialized from validateGooglePurchase or validateApplePurchase responses. The caller
        /// receives null in place of this object whenever the call fails.
        /// </summary>
        public bool isValid;
        public bool duplicate;
        public int purchaseState;
        public int status;
        public string transactionId;
        public string grantId;
        public bool grantRequired;
        public bool canConfirm;
    }
    [Serializable]
    public class FulfillmentResult
    {
        public bool success;
        public bool granted;
        public bool canConfirm;
        public string grantId;
        public bool grantRequired;
        public bool canComplete;
    }

    /// <summary>
    /// A transport or parse failure is logged as a diagnostic, and callback then receives null.
    /// Callers must treat a null result as failure, because there is no separate failure callback.
    /// </summary>
    public void ValidateGooglePurchase(string receipt, string productId, UnityAction<IAPValidationResult> callback)
    {
        StartCoroutine(CallAsync<IAPValidationResult>("validateGooglePurchase", new Dictionary<string, object>
        {
            { "receipt", receipt },
            { "productId", productId },
            { "fulfillmentProtocolVersion", 2 }
        }, result => callback?.Invoke(result), err =>
        {
            GameLog.Diagnostic("IAPTrace", "validateGooglePurchase callable failed: "
                + FormatDiagnosticError(err));
            callback?.Invoke(null);
        }));
    }

    public void ValidateApplePurchase(string receipt, string productId, string appleJws,
        UnityAction<IAPValidationResult> callback)
    {
        Dictionary<string, object> data = new Dictionary<string, object>
        {
            { "receipt", receipt },
            { "productId", productId },
            { "fulfillmentProtocolVersion", 2 }
        };
        // appleJws is added only when non-empty, so the payload carries that key only when a value
        // was supplied.
        if (!string.IsNullOrEmpty(appleJws)) data["appleJws"] = appleJws;
        StartCoroutine(CallAsync<IAPValidationResult>("validateApplePurchase", data,
            result => callback?.Invoke(result), err =>
            {
                GameLog.Diagnostic("IAPTrace", "validateApplePurchase callable failed: "
                    + FormatDiagnosticError(err));
                callback?.Invoke(null);
            }));
    }

    public void CompletePurchaseFulfillment(string grantId,
        UnityAction<FulfillmentResult> onSuccess, UnityAction<string> onFail)
    {
        // T is inferred as FulfillmentResult from onSuccess. No timeout is passed, so the call
        // waits until the server answers.
        StartCoroutine(CallAsync("completePurchaseFulfillment",
            new Dictionary<string, object> { { "grantId", grantId } }, onSuccess, onFail));
    }

    /// <summary>
    /// Not marked Serializable, which JsonConvert does not require. The server's JSON keys must
    /// match these field names.
    /// </summary>
    public class ArenaResetTicketClaimResult
    {
        public bool ok;
        public int granted;
        public int balance;
    }

    public class ArenaResetTicketGemPurchaseResult
    {
        public bool ok;
        public string purchaseId;
        public int granted;
        public bool duplicate;
        public int balance;
        public long grantedAt;
        public long serverNow;
        public string utcDate;
        public int boughtToday;
        /// <summary>
        /// Nullable so a missing or JSON null limit stays null instead of becoming 0.
        /// </summary>
        public int? dailyLimit;
    }

    /// <summary>
    /// 아레나 초기화 티켓 우편을 서버에서 수령한다. 서버가 ok를 돌려줄 때만 성공한다.
    /// </summary>
    public void ClaimArenaResetTicketMail(string mailId, UnityAction onSuccess,
        UnityAction<string> onFail)
    {
        // Succeeds only when the result reports ok. A response with ok false fails with the fixed
        // string "claim", and transport failures pass CallAsync's raw string, such as
        // "deadline-exceeded" after 30 seconds.
        StartCoroutine(CallAsync<ArenaResetTicketClaimResult>(
            "claimArenaResetTicketMail",
            new Dictionary<string, object> { { "mailId", mailId } },
            result =>
            {
                if (result != null && result.ok) onSuccess?.Invoke();
                else onFail?.Invoke("claim");
            },
            onFail, GuildRequestTimeoutSeconds));
    }

    /// <summary>
    /// 보석으로 아레나 초기화 티켓을 구매한다. 서버가 같은 purchaseId로 확정한 경우에만 성공한다.
    /// </summary>
    public void PurchaseArenaResetTicketWithGem(int shopTableId, string purchaseId,
        UnityAction<ArenaResetTicketGemPurchaseResult> onSuccess,
        UnityAction<string> onFail)
    {
        // An identity failure is reported as the code ARENA_GEM_ACCOUNT_CHANGED, not as localized
        // text. The same code is used when the account changes during the wait.
        string uid = Singleton<FirebaseAuthManager>.HasInstance ?
            Singleton<FirebaseAuthManager>.Instance.UserId : null;
        int generation = Singleton<FirebaseUserDataManager>.HasInstance ?
            Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            onFail?.Invoke("ARENA_GEM_ACCOUNT_CHANGED");
            return;
        }
        StartCoroutine(PurchaseArenaResetTicketWithGemRoutine(
            shopTableId, purchaseId, uid, generation, onSuccess, onFail));
    }

    /// <summary>
    /// Buys a reset ticket with gems. Any result other than a confirmed rejection or a matching
    /// success is reported as ARENA_GEM_PENDING, including a call that never started.
    /// </summary>
    private System.Collections.IEnumerator PurchaseArenaResetTicketWithGemRoutine(
        int shopTableId, string purchaseId, string uid, int generation,
        UnityAction<ArenaResetTicketGemPurchaseResult> onSuccess,
        UnityAction<string> onFail)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == Crow.Arena.ArenaEnvironment.ProjectId &&
                Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
            {
                // The region is written as a literal here rather than through either region
                // constant, so changing the constants does not move this call.
                task = FirebaseFunctions.GetInstance(app, "asia-southeast1")
                    .GetHttpsCallable("purchaseArenaResetTicketWithGem")
                    .CallAsync(new Dictionary<string, object>
                    {
                        { "shopTableId", shopTableId },
                        { "purchaseId", purchaseId }
                    });
            }
        }
        catch (Exception) { }
        if (task == null)
        {
            onFail?.Invoke("ARENA_GEM_PENDING");
            yield break;
        }
        bool complete = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, value => complete = value,
            GuildRequestTimeoutSeconds);
        if (!Crow.Arena.ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
        {
            onFail?.Invoke("ARENA_GEM_ACCOUNT_CHANGED");
            yield break;
        }
        if (!complete || task.IsCanceled || task.IsFaulted)
        {
            FunctionsException error = task.Exception?.GetBaseException() as FunctionsException;
            // Takes the first space-separated token of the error message as the code. For example,
            // "ARENA_GEM_X detail" becomes "ARENA_GEM_X".
            string message = error?.Message?.Split(' ')[0];
            // 확정 거절만 그 코드로 전달하고, 그 외는 보류로 처리한다.
            if (complete && error != null && error.ErrorCode == FunctionsErrorCode.FailedPrecondition &&
                Crow.Arena.ArenaResetTicketGemPurchaseFlow.IsNoCommitRejection(message))
                onFail?.Invoke(message);
            else
                onFail?.Invoke("ARENA_GEM_PENDING");
            yield break;
        }
        ArenaResetTicketGemPurchaseResult result = null;
        try
        {
            result = JsonConvert.DeserializeObject<ArenaResetTicketGemPurchaseResult>(
                JsonConvert.SerializeObject(task.Result.Data));
        }
        catch (Exception) { }
        // Success requires ok and a purchaseId identical to the one sent. A response echoing a
        // different id is treated as pending, not success.
        if (result == null || !result.ok || result.purchaseId != purchaseId)
        {
            onFail?.Invoke("ARENA_GEM_PENDING");
            yield break;
        }
        onSuccess?.Invoke(result);
    }

    /// <summary>
    /// 구매 복구 우편의 지급(fulfillment)을 서버에서 시작한다.
    /// </summary>
    public void BeginPurchaseRecoveryMailFulfillment(string mailId, string attemptId,
        UnityAction<FulfillmentResult> onSuccess, UnityAction<string> onFail)
    {
        // Uses the 30 second GuildRequestTimeoutSeconds limit, so a slow server produces
        // "deadline-exceeded" on onFail.
        StartCoroutine(CallAsync<FulfillmentResult>("beginPurchaseRecoveryMailFulfillment",
            new Dictionary<string, object> { { "mailId", mailId }, { "attemptId", attemptId } },
            onSuccess, onFail, GuildRequestTimeoutSeconds));
    }

    /// <summary>
    /// 구매 복구 우편의 지급(fulfillment)을 서버에서 완료한다.
    /// </summary>
    public void CompletePurchaseRecoveryMailFulfillment(string mailId, string attemptId,
        UnityAction<FulfillmentResult> onSuccess, UnityAction<string> onFail)
    {
        StartCoroutine(CallAsync<FulfillmentResult>("completePurchaseRecoveryMailFulfillment",
            new Dictionary<string, object> { { "mailId", mailId }, { "attemptId", attemptId } },
            onSuccess, onFail, GuildRequestTimeoutSeconds));
    }

    /// <summary>
    /// 진단 로그용으로 오류 문자열을 한 줄, 최대 300자로 줄인다.
    /// </summary>
    private static string FormatDiagnosticError(string error)
    {
        // Example: a 500-character error spread over several lines becomes one line cut to its
        // first 300 characters. Null or whitespace input becomes "unknown".
        if (string.IsNullOrWhiteSpace(error)) return "unknown";
        string single = error.Replace('\r', ' ').Replace('\n', ' ');
        return single.Length <= 300 ? single : single.Substring(0, 300);
    }

    /// <summary>
    /// Character limits that ClampReportText applies to the message and stack trace of a client
    /// error report.
    /// </summary>
    private const int ERROR_MESSAGE_MAX_LENGTH = 1000;
    private const int ERROR_STACK_MAX_LENGTH = 8000;
    /// <summary>
    /// Shared timeout for guild calls and for the reset ticket and purchase recovery mail calls in
    /// this class.
    /// </summary>
    private const float GuildRequestTimeoutSeconds = 30f;

    [Serializable]
    private class ErrorReportResult
    {
        public bool accepted;
        public bool throttled;
    }

    // 클라이언트 미처리 오류 보고. 로그인 상태가 아니면 전송하지 않음
    private static string ClampReportText(string text, int maxLength, string fallback)
    {
        // Blank text becomes the fallback. Longer text is cut to maxLength, so an 8500-character
        // stack trace is sent as its first 8000 characters.
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        return text.Length <= maxLength ? text : text.Substring(0, maxLength);
    }

    /// <summary>
    /// Returns true as soon as the report coroutine starts, not when the server accepts it. Both
    /// callbacks are empty, so the result and any error are discarded.
    /// </summary>
    public bool ReportClientError(string message, string stackTrace, LogType logType)
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseAuthManager>.Instance.IsLoggedIn)
            return false;
        StartCoroutine(CallAsync<ErrorReportResult>("reportClientError",
            new Dictionary<string, object>
            {
                { "message", ClampReportText(message, ERROR_MESSAGE_MAX_LENGTH, "unknown") },
                { "stackTrace", ClampReportText(stackTrace, ERROR_STACK_MAX_LENGTH, string.Empty) },
                { "logType", logType.ToString() },
                { "scene", SceneManager.GetActiveScene().name },
                { "appVersion", Application.version },
                { "platform", Application.platform.ToString() }
            },
            (result) => { },
            (error) => { }
            , timeoutSeconds: 0f));
        return true;
    }

    [Serializable]
    private class ProbabilityListResult
    {
        /// <summary>
        /// May be missing from the response, in which case GetProbabilityList produces an empty
        /// table.
        /// </summary>
        public ProbabilityRow[] rows;
    }

    [Serializable]
    private class ProbabilityRow
    {
        public string probabilityName_str;
        [Newtonsoft.Json.JsonProperty("selectedProbabilityFileId")]
        public BackendCustom.Data selectedProbabilityFileId;
    }

    /// <summary>
    /// Converts each server row into a ProbabilityInfo, wrapping the name string in a Data with S
    /// set. Null rows give an empty rows array, and the error text is dropped because onFail takes
    /// no argument.
    /// </summary>
    public void GetProbabilityList(UnityAction<ProbabilityTable> onSuccess, UnityAction onFail = null)
    {
        StartCoroutine(CallAsync<ProbabilityListResult>("getProbabilityList",
            new Dictionary<string, object>(),
            (result) =>
            {
                var table = new ProbabilityTable();
                var rows = new System.Collections.Generic.List<ProbabilityInfo>();
                if (result?.rows != null)
                    foreach (var r in result.rows)
                        rows.Add(new ProbabilityInfo
                        {
                            probabilityName = new Data { S = r.probabilityName_str },
                            selectedProbabilityFileId = r.selectedProbabilityFileId
                        });
                table.rows = rows.ToArray();
                onSuccess?.Invoke(table);
            },
            (err) => { onFail?.Invoke(); },
            timeoutSeconds: 0f));
    }

    public void Summon(string fileId, int count, UnityAction<SummonResultTable> onSuccess, UnityAction onFail = null)
    {
        // Passes the server result straight through. The failure text is dropped because onFail
        // takes no argument.
        StartCoroutine(CallAsync<SummonResultTable>("summon",
            new Dictionary<string, object> { { "fileId", fileId }, { "count", count } },
            (result) => { onSuccess?.Invoke(result); },
            (err) => { onFail?.Invoke(); },
            timeoutSeconds: 0f));
    }

    public void GetRankRewardList(string rankUUID, UnityAction<RankRewardListData> onSuccess, UnityAction onFail = null)
    {
        // The rank id is sent unchanged. The failure text is dropped because onFail takes no
        // argument.
        StartCoroutine(CallAsync<RankRewardListData>("getRankRewardList",
            new Dictionary<string, object> { { "rankUUID", rankUUID } },
            (result) => { onSuccess?.Invoke(result); },
            (err) => { onFail?.Invoke(); },
            timeoutSeconds: 0f));
    }

    [Serializable]
    public class SubmitRankingResult
    {
        public bool success;
        public bool projected;
        public double score;
        /// <summary>
        /// Deserialized from submitRanking. The names must match the response's JSON keys.
        /// </summary>
        public string communityServer;
    }

    [Serializable]
    public class CommunityServerResult
    {
        public string communityServer;
        public bool created;
        public string logicalServerId;
        public string rankingPoolId;
        public string chatChannelId;
        public int policyRevision;
    }

    [Serializable]
    public class ContaminatedRankingCleanupResult
    {
        public bool success;
        public string cleanedUid;
        public string[] removedRankTypes;
    }

    [Serializable] private class ChatSendResult { public bool success; }

    [Serializable] private class ChatReportResult { public bool success; }

    [Serializable] private class ChatLeaveResult { public bool success; public bool left; }

    [Serializable]
    public class ChatChannelResult
    {
        public string channelId;
        public string communityServer;
        public string group;
        public string name;
        public ulong number;
        public int memberCount;
        public int maxMembers;
        public long leaseExpiresAt;
    }

    public void ResolveCommunityServer(
        string requestedGroup,
        UnityAction<CommunityServerResult> onSuccess,
        UnityAction<string> onFail = null)
    {
        // routingContractVersion is fixed at 2. languageCode is the name of the SystemLanguage
        // enum value, for example "Korean", not an ISO code.
        var payload = new Dictionary<string, object>
        {
            { "communityServer", requestedGroup },
            { "routingContractVersion", 2 },
            { "languageCode", Application.systemLanguage.ToString() }
        };
        // countryCode is added only when DeviceCountryResolver finds one, so the server may
        // receive no country.
        if (DeviceCountryResolver.TryGetCountryCode(out string countryCode))
            payload["countryCode"] = countryCode;
        StartCoroutine(CallAsync<CommunityServerResult>(
            "resolveCommunityServer", payload, onSuccess, onFail));
    }

    public void SubmitRanking(string rankType, UnityAction<SubmitRankingResult> onSuccess, UnityAction<string> onFail = null)
    {
        // The value under the communityServer key is the router's current ranking pool id, not the
        // community server name.
        StartCoroutine(CallAsync<SubmitRankingResult>("submitRanking",
            new Dictionary<string, object>
            {
                { "rankType", rankType },
                { "communityServer", CommunityServerRouter.CurrentRankingPoolId }
            },
            (result) => { onSuccess?.Invoke(result); },
            (err) => { onFail?.Invoke(err); },
            timeoutSeconds: 0f));
    }

    /// <summary>본인의 오염된 랭킹 상태 정리를 서버에 요청한다.</summary>
    public void CleanupOwnContaminatedRankingState(
        UnityAction<ContaminatedRankingCleanupResult> onSuccess,
        UnityAction<string> onFail = null)
    {
        StartCoroutine(CallAsync<ContaminatedRankingCleanupResult>(
            "cleanupOwnContaminatedRankingState",
            new Dictionary<string, object>(),
            (result) => { onSuccess?.Invoke(result); },
            (err) => { onFail?.Invoke(err); }));
    }

    public void JoinChatChannel(UnityAction<ChatChannelResult> onSuccess, UnityAction<ERROR_MESSAGE> onFail = null)
    {
        // Here the communityServer key carries the router's current chat channel id.
        StartCoroutine(CallAsync<ChatChannelResult>("joinChatChannel",
            new Dictionary<string, object>
            {
                { "communityServer", CommunityServerRouter.CurrentChatChannelId }
            },
            (result) => { onSuccess?.Invoke(result); },
            (err) => {
                // Any error without the capacity code maps to UNKNOWN_ERROR.
                var code = err.Contains("CHAT_CHANNEL_CAPACITY_EXCEEDED") ?
                    ERROR_MESSAGE.CHANNEL_FULL : ERROR_MESSAGE.UNKNOWN_ERROR;
                onFail?.Invoke(code);
            },
            timeoutSeconds: 0f));
    }

    /// <summary>
    /// Any failure becomes UNKNOWN_ERROR, and the success callback ignores the response body.
    /// </summary>
    public void LeaveChatChannel(UnityAction onSuccess = null, UnityAction<ERROR_MESSAGE> onFail = null)
    {
        StartCoroutine(CallAsync<ChatLeaveResult>("leaveChatChannel",
            new Dictionary<string, object>(),
            (result) => { onSuccess?.Invoke(); },
            (err) => { onFail?.Invoke(ERROR_MESSAGE.UNKNOWN_ERROR); },
            timeoutSeconds: 0f));
    }

    public void SendChatMessage(string channelId, string message, string tag, UnityAction onSuccess, UnityAction<ERROR_MESSAGE> onFail = null)
    {
        // A null tag is sent as an empty string.
        StartCoroutine(CallAsync<ChatSendResult>("sendChatMessageV2",
            new Dictionary<string, object> { { "channelId", channelId }, { "message", message }, { "tag", tag ?? "" } },
            (result) => { onSuccess?.Invoke(); },
            (err) => {
                ERROR_MESSAGE code = ERROR_MESSAGE.UNKNOWN_ERROR;
                // The first matching substring wins, checked in this order. An error whose text
                // contains several codes maps to the earliest listed one, and no match gives
                // UNKNOWN_ERROR.
                if (err.Contains("CHAT_BAN")) code = ERROR_MESSAGE.CHAT_BAN;
                else if (err.Contains("MESSAGE_COOLDOWN")) code = ERROR_MESSAGE.MESSAGE_COOLDOWN;
                else if (err.Contains("MESSAGE_DUPLICATE")) code = ERROR_MESSAGE.MESSAGE_DUPLICATE;
                else if (err.Contains("MESSAGE_SPAM")) code = ERROR_MESSAGE.MESSAGE_SPAM;
                else if (err.Contains("MESSAGE_FILTER_UNAVAILABLE")) code = ERROR_MESSAGE.MESSAGE_FILTER_UNAVAILABLE;
                else if (err.Contains("MESSAGE_FILTERED")) code = ERROR_MESSAGE.MESSAGE_FILTERED;
                else if (err.Contains("MESSAGE_INVALID_CHARACTERS")) code = ERROR_MESSAGE.MESSAGE_INVALID_CHARACTERS;
                else if (err.Contains("MESSAGE_TOO_LONG")) code = ERROR_MESSAGE.MESSAGE_TOO_LONG;
                else if (err.Contains("MESSAGE_TOO_SHORT")) code = ERROR_MESSAGE.MESSAGE_TOO_SHORT;
                onFail?.Invoke(code);
            },
            timeoutSeconds: 0f));
    }

    public void ReportChatMessage(string pushKey, string channelId, string reason, UnityAction onSuccess, UnityAction<ERROR_MESSAGE> onFail = null)
    {
        StartCoroutine(CallAsync<ChatReportResult>("reportChatMessageV2",
            new Dictionary<string, object> { { "pushKey", pushKey }, { "channelId", channelId }, { "reason", reason } },
            (result) => { onSuccess?.Invoke(); },
            (err) => {
                ERROR_MESSAGE code = ERROR_MESSAGE.UNKNOWN_ERROR;
                // Only TOO_MANY_REPORT is told apart. Every other failure becomes UNKNOWN_ERROR.
                if (err.Contains("TOO_MANY_REPORT")) code = ERROR_MESSAGE.TOO_MANY_REPORT;
                onFail?.Invoke(code);
            },
            timeoutSeconds: 0f));
    }

    [Serializable] private class ChangeNicknameResult { public bool success; public string nickname; }
    public void ChangeNickname(string newNickname, UnityAction<string> onSuccess, UnityAction<string> onFail = null)
    {
        // The uid is captured before the call, so a result that arrives after an account switch is
        // dropped without calling either callback. An auth manager instance must exist.
        string requestUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        StartCoroutine(CallAsync<ChangeNicknameResult>("changeNickname",
            new Dictionary<string, object> { { "nickname", newNickname } },
            result =>
            {
                if (!string.Equals(requestUid,
                    Singleton<FirebaseAuthManager>.Instance.UserId, StringComparison.Ordinal))
                    return;
                // The nickname cache is updated only for the account that asked, and before the
                // caller is told.
                Singleton<FirebaseAuthManager>.Instance.UpdateNicknameCache(result.nickname);
                onSuccess?.Invoke(result.nickname);
            },
            err =>
            {
                if (!string.Equals(requestUid,
                    Singleton<FirebaseAuthManager>.Instance.UserId, StringComparison.Ordinal))
                    return;
                onFail?.Invoke(err);
            }));
    }

    /// <summary>
    /// 클라이언트가 이름을 보내지 않고 서버가 기본 닉네임을 확정하게 한다.
    /// </summary>
    public void EnsureDefaultNickname(UnityAction<string> onSuccess, UnityAction<string> onFail = null)
    {
        // Lets the server assign the default nickname while the write is registered with the
        // withdrawal fence. If withdrawal admission is already closed, it fails with
        // "withdrawal_pending" and sends nothing.
        string requestUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        // 계정 탈퇴 처리와 겹치지 않도록 이 쓰기를 추적한다
        Action finishWithdrawalWrite = () => { };
        FirebaseUserDataManager userData = Singleton<FirebaseUserDataManager>.Instance;
        if (userData.WithdrawalAdmissionClosed(requestUid))
        {
            onFail?.Invoke("withdrawal_pending");
            return;
        }
        // The completion source's task is what the fence tracks. It is resolved only through
        // finishWithdrawalWrite.
        TaskCompletionSource<bool> withdrawalCompletion = new TaskCompletionSource<bool>();
        DevAccountWithdrawalFence.Write withdrawalWrite =
            userData.TrackWithdrawalWrite(requestUid, withdrawalCompletion.Task);
        // Both result paths run this in a finally, so the tracked write is completed even when the
        // uid changed, the nickname is empty, or a callback throws.
        finishWithdrawalWrite = () =>
        {
            withdrawalCompletion.TrySetResult(true);
            FirebaseUserDataManager.CompleteWithdrawalWrite(withdrawalWrite);
        };
        StartCoroutine(CallAsync<ChangeNicknameResult>("ensureDefaultNickname",
            new Dictionary<string, object> { },
            (result) =>
            {
                try
                {
                    if (!string.Equals(requestUid,
                        Singleton<FirebaseAuthManager>.Instance.UserId, StringComparison.Ordinal))
                        return;
                    // An empty server nickname counts as failure with "empty-nickname", and the
                    // cache is left unchanged.
                    if (string.IsNullOrEmpty(result.nickname)) { onFail?.Invoke("empty-nickname"); return; }
                    Singleton<FirebaseAuthManager>.Instance.UpdateNicknameCache(result.nickname);
                    onSuccess?.Invoke(result.nickname);
                }
                finally { finishWithdrawalWrite(); }
            },
            (err) =>
            {
                try
                {
                    if (!string.Equals(requestUid,
                        Singleton<FirebaseAuthManager>.Instance.UserId, StringComparison.Ordinal))
                        return;
                    onFail?.Invoke(err);
                }
                finally { finishWithdrawalWrite(); }
            }));
    }

    [Serializable] private class UserCountrySyncResult
    {
        public bool success;
        public string countryCode;
        public string source;
        public long updatedAt;
    }

    /// <summary>
    /// 기기 국가 코드를 서버 계정에 동기화한다.
    /// </summary>
    public void SyncUserCountry(string countryCode)
    {
        // The PlayerPrefs key is built from project id and account owner. Without a signed-in uid
        // the key is null and no stored attempt is read or written.
        string countryOwner = Singleton<FirebaseAuthManager>.HasInstance
            ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        string countryKey = string.IsNullOrEmpty(countryOwner)
            ? null
            : UserCountrySyncPolicy.Key(FirebaseEnvironment.ProjectId, countryOwner);
        string lastAttempt = null;
        try { if (countryKey != null) lastAttempt = PlayerPrefs.GetString(countryKey, null); }
        catch (Exception) { }
        // UserCountrySyncPolicy.CanSkip decides from the stored last attempt, the country code and
        // the current UTC time whether the call can be skipped. When it can, no call is made.
        if (UserCountrySyncPolicy.CanSkip(UserCountrySyncPolicy.Enabled, lastAttempt, countryCode, DateTime.UtcNow)) return;
        // 계정 탈퇴 처리와 겹치지 않도록 이 쓰기를 추적한다
        Action finishWithdrawalWrite = () => { };
        string requestUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        FirebaseUserDataManager userData = Singleton<FirebaseUserDataManager>.Instance;
        // A closed withdrawal admission makes the sync return silently without any server call.
        if (userData.WithdrawalAdmissionClosed(requestUid)) return;
        TaskCompletionSource<bool> withdrawalCompletion = new TaskCompletionSource<bool>();
        DevAccountWithdrawalFence.Write withdrawalWrite =
            userData.TrackWithdrawalWrite(requestUid, withdrawalCompletion.Task);
        finishWithdrawalWrite = () =>
        {
            withdrawalCompletion.TrySetResult(true);
            FirebaseUserDataManager.CompleteWithdrawalWrite(withdrawalWrite);
        };
        StartCoroutine(CallAsync<UserCountrySyncResult>("syncUserCountry",
            new Dictionary<string, object> { { "countryCode", countryCode } },
            (result) =>
            {
                // The withdrawal write is finished before anything else in both callbacks, so
                // PlayerPrefs handling cannot delay the fence.
                finishWithdrawalWrite();
                // 서버가 확정한 응답만 저장한다.
                if (UserCountrySyncPolicy.Enabled && countryKey != null && result != null && result.success &&
                    string.Equals(result.countryCode, countryCode, StringComparison.Ordinal) &&
                    Singleton<FirebaseAuthManager>.HasInstance &&
                    Singleton<FirebaseAuthManager>.Instance.UserId == countryOwner)
                {
                    try
                    {
                        // Stores the encoded country and time only after the server has confirmed
                        // the same country for the same owner. A failed call writes nothing.
                        PlayerPrefs.SetString(countryKey,
                            UserCountrySyncPolicy.Encode(countryCode, DateTime.UtcNow));
                        PlayerPrefs.Save();
                    }
                    catch (Exception) { }
                }
            },
            (_) => { finishWithdrawalWrite(); },
            timeoutSeconds: 0f));
    }

    /// <summary>
    /// 계정 탈퇴 결과. 서버가 게임 데이터를 제거하고 Auth 계정을 삭제한다.
    /// </summary>
    [Serializable]
    private class AccountDeleteResult
    {
        public string status;
        public bool authDeleted;
    }

    public void DeleteOwnAccount(UnityAction onSuccess, UnityAction<string> onFail = null)
    {
        // The response body is ignored. Any successful call counts as deletion, and no timeout is
        // set.
        StartCoroutine(CallAsync<AccountDeleteResult>("deleteOwnAccount",
            new Dictionary<string, object> { },
            (_) => { onSuccess?.Invoke(); },
            (err) => { onFail?.Invoke(err); },
            timeoutSeconds: 0f));
    }

    public void CleanupAbandonedAccount(string targetUid, string proof,
        UnityAction onSuccess = null, UnityAction<string> onFail = null,
        bool keepGuestRouting = false)
    {
        // Starts the cleanup coroutine and returns at once. Results arrive only through the
        // callbacks.
        StartCoroutine(CleanupAbandonedAccountCoroutine(
            targetUid, proof, onSuccess, onFail, keepGuestRouting));
    }

    /// <summary>
    /// Tries cleanupAbandonedAccount up to three times, with 20 seconds per call and real-time
    /// pauses of 1 and then 2 seconds between tries. It stops early on success or when the
    /// signed-in uid changes.
    /// </summary>
    private IEnumerator CleanupAbandonedAccountCoroutine(string targetUid, string proof,
        UnityAction onSuccess, UnityAction<string> onFail, bool keepGuestRouting)
    {
        if (string.IsNullOrEmpty(targetUid) || string.IsNullOrEmpty(proof))
        {
            onFail?.Invoke("Missing secure cleanup proof.");
            yield break;
        }
        string ownerUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        string lastError = "Guest cleanup did not complete.";
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (Singleton<FirebaseAuthManager>.Instance.UserId != ownerUid)
            { onFail?.Invoke("Account changed during guest cleanup."); yield break; }
            bool deleted = false;
            // Yielding the CallAsync enumerator runs it as a nested coroutine to completion, so
            // deleted and lastError are set before the checks below.
            yield return CallAsync<AccountDeleteResult>(
                "cleanupAbandonedAccount",
                new Dictionary<string, object>
                {
                    { "targetUid", targetUid },
                    { "proof", proof },
                    { "keepGuestRouting", keepGuestRouting }
                },
                result => deleted = result.authDeleted &&
                    (result.status == "ok" || result.status == "already_deleted"),
                error => lastError = error,
                timeoutSeconds: 20f);
            // A uid change after the call ends the coroutine without calling either callback.
            if (Singleton<FirebaseAuthManager>.Instance.UserId != ownerUid) yield break;
            if (deleted) { onSuccess?.Invoke(); yield break; }
            if (attempt < 2) yield return new WaitForSecondsRealtime(attempt + 1);
        }
        // Reached after three failed tries. It reports the last transport error, or the default
        // text if every try returned a response that did not count as success.
        onFail?.Invoke(lastError);
    }

    public void SubmitEventDailyScore(UnityAction<EventDailySubmitResult> onSuccess, UnityAction<string> onFail = null)
    {
        // Allows 60 seconds. The result is passed through whether its success field is true or
        // false.
        StartCoroutine(CallAsync<EventDailySubmitResult>("submitEventDailyScore",
            new Dictionary<string, object> { },
            (result) => { onSuccess?.Invoke(result); },
            (err) => { onFail?.Invoke(err); },
            timeoutSeconds: 60f));
    }

    [Serializable]
    public class EventDailySubmitResult
    {
        public bool success;
        public string reason;
    }

    [Serializable]
    public class EventDailyRow
    {
        public int rank;
        public string uid;
        public double score;
        public string nickname;
        public int avatarIdx;
        public string server;
    }

    [Serializable]
    public class EventDailyGrant
    {
        public string kind;
        public int coinTableId;
        public int count;
    }

    [Serializable]
    public class EventDailyReward
    {
        public int rank;
        public int rankEnd; // 구간 끝 순위, rank보다 작으면 rank 단일 순위
        public List<EventDailyGrant> grants;
        /// <summary>
        /// Example: rank 4 with rankEnd 10 gives 10, and rankEnd 0 gives 4.
        /// </summary>
        public int LastRank => rankEnd >= rank ? rankEnd : rank;
    }

    [Serializable]
    public class EventDailyMine
    {
        public int rank;
        public double score;
    }

    [Serializable]
    public class EventDailyRanking
    {
        public bool active;
        public int eventId;
        public string day;
        public long serverNow;
        public long resetAt;
        public List<EventDailyReward> rewards;
        public List<EventDailyRow> top;
        public EventDailyMine me;
    }

    public void GetEventDailyRanking(UnityAction<EventDailyRanking> onSuccess, UnityAction<string> onFail = null)
    {
        // Allows 60 seconds and passes the ranking through unchanged, so callers handle inactive
        // events and an empty top list themselves.
        StartCoroutine(CallAsync<EventDailyRanking>("getEventDailyRanking",
            new Dictionary<string, object> { },
            (result) => { onSuccess?.Invoke(result); },
            (err) => { onFail?.Invoke(err); },
            timeoutSeconds: 60f));
    }

    // --- 서버 길드 명령 ---
    // 길드 명령은 서버가 수행하고, 클라이언트는 응답을 그대로 호출측에 넘긴다.

    /// <summary>성공 시 응답(JObject), 실패 시 오류 코드. RESPONSE=파싱 불가, TIMEOUT=응답 없음</summary>
    public void CallGuild(string endpoint, Dictionary<string, object> payload,
        Action<JObject> success, Action<GuildTransportError> failure)
    {
        // Pre-call rejections pass false to GuildTransportError.Of, while every outcome after a
        // call starts passes true. A missing uid gives NO_ACCOUNT before any request is built.
        if (!GuildContract.IsEndpoint(endpoint) || payload == null ||
            !Singleton<FirebaseAuthManager>.HasInstance ||
            !Singleton<FirebaseUserDataManager>.HasInstance)
        {
            failure?.Invoke(GuildTransportError.Of(false, "INVALID_CALL"));
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        if (string.IsNullOrEmpty(uid))
        {
            failure?.Invoke(GuildTransportError.Of(false, "NO_ACCOUNT"));
            return;
        }
        // Works on a copy so the fields added below do not change the caller's dictionary.
        Dictionary<string, object> request = new Dictionary<string, object>(payload);
        // commandId가 없는 명령에는 현재 저장소 세대를 붙인다.
        if (!request.ContainsKey("commandId") && endpoint != "getMyGuild" &&
            !request.ContainsKey("storageGeneration") &&
            Singleton<GuildManager>.HasInstance &&
            Singleton<GuildManager>.Instance.StorageGeneration != null)
        {
            request["storageGeneration"] = Singleton<GuildManager>.Instance.StorageGeneration;
        }
        // getMyGuild와 저장소 세대를 전달하는 명령에만 버전을 붙인다.
        if (endpoint == "getMyGuild" || request.ContainsKey("storageGeneration"))
        {
            // A contractVersion the caller sets is kept. storageProtocolVersion and clientVersion
            // are always overwritten. For example, a command without commandId, while the manager
            // holds a generation, gains storageGeneration and all three version fields.
            if (!request.ContainsKey("contractVersion")) request["contractVersion"] = 1;
            request["storageProtocolVersion"] = 1;
            request["clientVersion"] = Application.version;
        }
        StartCoroutine(CallGuildRoutine(endpoint, request, uid, generation, success, failure));
    }

    /// <summary>
    /// Used after the wait. It is false when either manager is gone or the uid or generation
    /// differs from those captured when the call started.
    /// </summary>
    private static bool IsSameGuildAccount(string uid, int generation)
    {
        return Singleton<FirebaseAuthManager>.HasInstance &&
               Singleton<FirebaseUserDataManager>.HasInstance &&
               Singleton<FirebaseAuthManager>.Instance.UserId == uid &&
               Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration == generation;
    }

    /// <summary>
    /// Runs one guild call in FunctionsRegion, checked against FirebaseEnvironment.ProjectId rather
    /// than the arena project. Responses are passed back as raw JObjects.
    /// </summary>
    private IEnumerator CallGuildRoutine(string endpoint, Dictionary<string, object> payload,
        string uid, int generation,
        Action<JObject> success, Action<GuildTransportError> failure)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == FirebaseEnvironment.ProjectId)
            {
                FirebaseFunctions fn = FirebaseFunctions.GetInstance(app, FunctionsRegion);
                task = fn.GetHttpsCallable(endpoint).CallAsync(payload);
            }
        }
        catch (Exception) { }
        if (task == null)
        {
            failure?.Invoke(GuildTransportError.Of(false, "NOT_AVAILABLE"));
            yield break;
        }
        bool completed = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => completed = v,
            GuildRequestTimeoutSeconds);
        if (!IsSameGuildAccount(uid, generation)) yield break;   // 전환된 세션의 낡은 응답은 폐기
        if (!completed)
        {
            failure?.Invoke(GuildTransportError.Of(true, "TIMEOUT"));
            yield break;
        }
        if (task.IsCanceled || task.IsFaulted)
        {
            FunctionsException ex = task.Exception?.GetBaseException() as FunctionsException;
            // The failure code is the FunctionsErrorCode name, or FAULTED for a non-Functions
            // exception or a cancellation without one.
            failure?.Invoke(GuildTransportError.Of(true, ex != null ? ex.ErrorCode.ToString() : "FAULTED"));
            yield break;
        }
        JObject response = null;
        try { response = JObject.FromObject(task.Result.Data); } catch (Exception) { }
        if (response == null)
        {
            failure?.Invoke(GuildTransportError.Of(true, "RESPONSE"));
            yield break;
        }
        // 보낸 저장소 세대와 응답의 세대가 다르면 실패로 처리하고 길드 정보를 다시 읽는다.
        object sentGeneration;
        // Applies only to the same kind of request that was given storageGeneration in CallGuild.
        // The sent value is compared as a string, so a non-string value never matches.
        if (!payload.ContainsKey("commandId") &&
            endpoint != "getMyGuild" &&
            payload.TryGetValue("storageGeneration", out sentGeneration))
        {
            string receivedGeneration;
            if (!GuildStorageScope.TryReadGeneration(response, out receivedGeneration) ||
                receivedGeneration != sentGeneration as string)
            {
                // The caller is told first. A refresh is then requested only if GuildManager is
                // not busy, so a running guild operation is not interrupted.
                failure?.Invoke(GuildTransportError.Of(false, "STORAGE_GENERATION_CHANGED"));
                if (Singleton<GuildManager>.HasInstance &&
                    !Singleton<GuildManager>.Instance.Busy)
                    Singleton<GuildManager>.Instance.Refresh(null);
                yield break;
            }
        }
        success?.Invoke(response);
    }

    /// <summary>길드 챗 명령(sendChatMessageV2, reportChatMessageV2)</summary>
    public void CallGuildChat(string endpoint, Dictionary<string, object> payload,
        Action<bool, string> done)
    {
        // Accepts only the two chat endpoints and reports every pre-call problem as NOT_AVAILABLE
        // through the single done callback.
        if ((endpoint != "sendChatMessageV2" && endpoint != "reportChatMessageV2") ||
            payload == null || !Singleton<FirebaseAuthManager>.HasInstance ||
            !Singleton<FirebaseUserDataManager>.HasInstance)
        {
            done?.Invoke(false, "NOT_AVAILABLE");
            return;
        }
        string uid = Singleton<FirebaseAuthManager>.Instance.UserId;
        int generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
        if (string.IsNullOrEmpty(uid))
        {
            done?.Invoke(false, "NOT_AVAILABLE");
            return;
        }
        Dictionary<string, object> request = new Dictionary<string, object>(payload);
        // Unlike CallGuild, nothing is added unless the caller supplied storageGeneration, and
        // contractVersion is always overwritten with 1.
        if (request.ContainsKey("storageGeneration"))
        {
            request["contractVersion"] = 1;
            request["storageProtocolVersion"] = 1;
            request["clientVersion"] = Application.version;
        }
        StartCoroutine(CallGuildChatRoutine(endpoint, request, uid, generation, done));
    }

    /// <summary>
    /// Reports the chat call through done(ok, code): TIMEOUT, the FunctionsErrorCode name or
    /// UNAVAILABLE on failure, RESPONSE for a body without a true success flag, and null on
    /// success. A response for a changed account is dropped without calling done.
    /// </summary>
    private IEnumerator CallGuildChatRoutine(string endpoint,
        Dictionary<string, object> payload, string uid, int generation,
        Action<bool, string> done)
    {
        Task<HttpsCallableResult> task = null;
        try
        {
            FirebaseApp app = FirebaseApp.GetInstance(FirebaseApp.DefaultName);
            if (app != null && app.Options.ProjectId == FirebaseEnvironment.ProjectId)
            {
                FirebaseFunctions fn = FirebaseFunctions.GetInstance(app, FunctionsRegion);
                task = fn.GetHttpsCallable(endpoint).CallAsync(payload);
            }
        }
        catch (Exception) { }
        if (task == null)
        {
            done?.Invoke(false, "NOT_AVAILABLE");
            yield break;
        }
        bool completed = false;
        yield return MailOperationWait.Until(() => task.IsCompleted, v => completed = v,
            GuildRequestTimeoutSeconds);
        if (!IsSameGuildAccount(uid, generation)) yield break;
        if (!completed)
        {
            done?.Invoke(false, "TIMEOUT");
            yield break;
        }
        if (task.IsCanceled || task.IsFaulted)
        {
            FunctionsException ex = task.Exception?.GetBaseException() as FunctionsException;
            done?.Invoke(false, ex != null ? ex.ErrorCode.ToString() : "UNAVAILABLE");
            yield break;
        }
        bool ok = false;
        // ok is true only when success exists as a JSON boolean that is true. A string "true", a
        // missing field or a conversion exception all give RESPONSE.
        try { ok = JObject.FromObject(task.Result.Data)["success"]?.Type == JTokenType.Boolean &&
            (bool)JObject.FromObject(task.Result.Data)["success"]; } catch (Exception) { }
        done?.Invoke(ok, ok ? null : "RESPONSE");
    }
}
