/*
 * Holds one guild-member contribution snapshot for the signed-in account's current week. Open
 * first tries to bring back a snapshot that Close parked, and otherwise starts a refresh. A
 * refresh asks GuildManager for guild state, then calls "getGuildMemberContributions", retrying
 * once without the appearance flag if the server rejects that flag. The identity and request
 * counters act as tokens: an account change, Close or destroy bumps them, so callbacks holding
 * older copies do nothing. Fresh re-checks age, week end and membership on each read and clears
 * the snapshot when any check fails.
 */
using System;
using System.Collections.Generic;
using Crow.Guild;
using Firebase;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>Current-week contribution ledger for guild members.</summary>
public sealed class GuildMemberContributionManager : Singleton<GuildMemberContributionManager>
{
    public string Message { get; private set; } = GuildLocalization.T("이번 주 길드원 기여를 확인해 주세요.");

    public GuildMemberContributionSnapshot Snapshot { get; private set; }

    public bool Refreshing { get; private set; }

    /// <summary>
    /// A snapshot is fresh only while all of these hold: the realtime clock has not gone back past
    /// receivedAt, the snapshot is under 30 seconds old, and the local week deadline has not
    /// passed. The guild id, membership epoch and economy read version captured at load must also
    /// still match GuildManager. Reading this has a side effect: a failed check drops Snapshot and
    /// replaces Message.
    /// </summary>
    public bool Fresh
    {
        get
        {
            if (!EnsureAccount() || Snapshot == null)
            {
                return false;
            }
            var now = clock(); var fresh = now >= receivedAt && now - receivedAt < 30 && now < weekExpiresAt &&
                MembershipCurrent(Snapshot.GuildId, Snapshot.MembershipEpoch, readVersion);
            if (!fresh)
            {
                Snapshot = null; Message = GuildLocalization.T("길드원 기여를 새로고침해 주세요.");
            }
            return fresh;
        }
    }

    public event Action Changed;

    /// <summary>
    /// Returns (null, -1) if auth or user data is missing, incomplete or mid-transition, or if the
    /// default Firebase app's project differs from FirebaseEnvironment.ProjectId; EnsureAccount
    /// treats that pair as no usable account.
    /// </summary>
    static (string uid, int generation) RuntimeAccount()
    {
        if (!FirebaseAuthManager.HasInstance || !FirebaseUserDataManager.HasInstance || !FirebaseUserDataManager.Instance.HasCompleteUserData || FirebaseUserDataManager.Instance.IsAccountTransitionInProgress)
        {
            return (null, -1);
        }
        return FirebaseApp.DefaultInstance?.Options.ProjectId == FirebaseEnvironment.ProjectId ?
            (FirebaseAuthManager.Instance.UserId, FirebaseUserDataManager.Instance.AccountDataGeneration) : (null, -1);
    }

    string uid;
    /// <summary>
    /// identity rises on account change and destroy; request rises on each refresh, Close and
    /// account change. Callbacks compare their captured copies with both. readVersion and
    /// readSequence record GuildManager's economy read version and command sequence at load.
    /// </summary>
    long identity, request, readVersion, readSequence;
    /// <summary>
    /// Snapshot parked by Close so that a reopen can show it again without a server call.
    /// </summary>
    GuildMemberContributionSnapshot retained;
    int generation = -1;
    double receivedAt = double.NegativeInfinity, weekExpiresAt = double.NegativeInfinity;
    /// <summary>
    /// Time, account, self-profile and server access all go through these replaceable delegates
    /// instead of direct calls.
    /// </summary>
    Func<double> clock = () => Time.realtimeSinceStartupAsDouble;
    Func<(string uid, int generation)> accountReader = RuntimeAccount;
    Func<string, int, GuildChatProfile> selfProfileReader = GuildChatProfile.CaptureSelf;
    Action<string, Dictionary<string, object>, Action<JObject>, Action<GuildTransportError>> transport =
        (endpoint, payload, success, failure) => FirebaseFunctionsManager.Instance.CallGuild(endpoint, payload, success, failure);

    /// <summary>
    /// On any change of uid or generation, this wipes every cached result and bumps both tokens, so
    /// data loaded for one account is never shown for another. It returns true only for a non-empty
    /// uid and a generation of zero or more.
    /// </summary>
    bool EnsureAccount()
    {
        var account = accountReader();
        if (uid != account.uid || generation != account.generation)
        {
            uid = account.uid; generation = account.generation; identity++; request++; Refreshing = false; Snapshot = null;
            retained = null; receivedAt = double.NegativeInfinity;
            Message = GuildLocalization.T("계정의 길드원 기여를 새로 확인해 주세요.");
        }
        return !string.IsNullOrEmpty(uid) && account.generation >= 0;
    }

    /// <summary>
    /// this != null uses Unity's overloaded equality, so it is false once the component has been
    /// destroyed.
    /// </summary>
    bool Owns(long version, long ticket) => this != null && EnsureAccount() && identity == version && request == ticket;

    static bool MembershipCurrent(string guildId, long epoch, long read)
    {
        var guild = GuildManager.Instance;
        return guild.IsEconomyReadCurrent(read) && guild.HasFreshState && guild.State?.Guild?.GuildId == guildId && guild.State.MembershipEpoch == epoch;
    }

    void Notify(string message) { Message = message; Changed?.Invoke(); }
    void NotifyLoaded() => Notify(GuildLocalization.T("현재 길드원들이 이번 주 이 길드에서 기록한 피해입니다."));
    /// <summary>
    /// The flag makes the guild-state refresh use a 30-second threshold instead of 0.
    /// </summary>
    public void Open() { if (!TryReuseRetained()) Refresh(reuseRecentAuthority: true); }

    public void Close()
    {
        // Bumping request makes any in-flight load's callbacks fail Owns; the visible snapshot is
        // parked instead of dropped.
        request++; Refreshing = false;
        if (Snapshot != null)
        {
            retained = Snapshot;
        }
        Snapshot = null;
    }

    bool TryReuseRetained()
    {
        if (!EnsureAccount())
        {
            return false;
        }
        if (Refreshing || retained == null)
        {
            return false;
        }
        // retained is taken out before the checks, so a parked snapshot gets exactly one chance at
        // reuse.
        var model = retained; retained = null;
        // Any guild command sequence change since the load rejects the parked snapshot.
        if (GuildManager.Instance.CommandSequence != readSequence)
        {
            return false;
        }
        // Put back before testing Fresh, because Fresh reads Snapshot and clears it on failure.
        Snapshot = model;
        if (!Fresh)
        {
            return false;
        }
        NotifyLoaded();
        return true;
    }

    public GuildChatProfile SelfProfileFor(GuildMemberContributionEntry entry)
    {
        // Only the snapshot's own entry object itself qualifies, by reference and not by value.
        if (entry == null || !entry.IsMe || !Fresh || !ReferenceEquals(entry, Snapshot.OwnEntry))
        {
            return null;
        }
        // uid and generation are captured before the profile read and checked again afterwards. If
        // the account switched or the snapshot went stale meanwhile, null is returned rather than
        // a profile for the wrong account.
        var capturedUid = uid; var capturedGeneration = generation;
        var profile = selfProfileReader(capturedUid, capturedGeneration);
        return EnsureAccount() && uid == capturedUid && generation == capturedGeneration && Fresh && ReferenceEquals(entry, Snapshot.OwnEntry) ? profile : null;
    }

    public void Refresh() => Refresh(reuseRecentAuthority: false);

    void Refresh(bool reuseRecentAuthority)
    {
        if (!EnsureAccount() || Refreshing)
        {
            return;
        }
        // Cleared before the pending-command check, so a blocked refresh also leaves nothing
        // shown.
        Snapshot = null; retained = null; receivedAt = double.NegativeInfinity;
        var guild = GuildManager.Instance;
        if (guild.HasUnresolvedCommand || guild.EconomyRecoveryCorrupt)
        {
            Notify(GuildLocalization.T("진행 중인 길드 요청을 먼저 확인해 주세요.")); return;
        }
        Refreshing = true;
        // Every callback below is ignored unless both captured values still match. Close, a newer
        // refresh or an account switch therefore silently cancels this one.
        var version = identity; var ticket = ++request;
        Notify(GuildLocalization.T("길드원 기여를 불러오고 있습니다."));
        guild.RefreshIfOlderThan(reuseRecentAuthority ? 30 : 0, (ok, _) =>
        {
            if (!Owns(version, ticket)) return;
            if (!ok) { Fail(GuildLocalization.T("길드 정보를 확인하지 못했습니다. 새로고침해 주세요.")); return; }
            var state = guild.State;
            // An epoch below 1 is treated as not being in a guild.
            if (state?.Guild == null || state.MembershipEpoch < 1)
            {
                Fail(GuildLocalization.T("길드 가입 후 확인할 수 있습니다.")); return;
            }
            // These three are pinned here; the response and later membership checks must match
            // them.
            var guildId = state.Guild.GuildId; var epoch = state.MembershipEpoch; var read = guild.EconomyReadVersion;
            // Each Send bumps attempt and keeps its own copy; a callback acts only while they are
            // equal, and settling bumps attempt again. Example: the first send sets 1; an
            // INVALID_REQUEST reply calls Send(false), setting 2, so any later callback of the
            // first send sees 2 ≠ 1.
            int attempt = 0;
            bool CurrentMembership()
            {
                if (MembershipCurrent(guildId, epoch, read))
                {
                    return true;
                }
                // Bumped on failure too, so the other callback of the same send cannot act
                // afterwards.
                attempt++;
                Fail(GuildLocalization.T("길드 정보가 변경되었습니다. 새로고침해 주세요."));
                return false;
            }
            void Send(bool includeAppearance)
            {
                // sentAt is read before the call, so the week deadline below is measured from send
                // time and errs early.
                int activeAttempt = ++attempt; var sentAt = clock();
                var payload = new Dictionary<string, object> { ["contractVersion"] = 1, ["expectedMembershipEpoch"] = epoch };
                if (includeAppearance)
                {
                    payload["includeAppearance"] = true;
                }
                transport("getGuildMemberContributions", payload,
                    json =>
                    {
                        if (!Owns(version, ticket) || attempt != activeAttempt)
                        {
                            return;
                        }
                        if (!CurrentMembership())
                        {
                            return;
                        }
                        // Only a well-formed ok:false reply with code INVALID_REQUEST triggers the
                        // retry, and only while includeAppearance is set. The retry passes false,
                        // so it cannot loop.
                        if (includeAppearance && json != null && json["ok"]?.Type == JTokenType.Boolean && !(bool)json["ok"] &&
                            json["code"]?.Type == JTokenType.String && (string)json["code"] == "INVALID_REQUEST")
                        {
                            Send(false);
                            return;
                        }
                        attempt++;
                        var model = GuildMemberContributionSnapshot.Parse(json);
                        if (model == null || !GuildStorageScope.IsReadyResponse(json, GuildManager.Instance.StorageGeneration) ||
                            model.GuildId != guildId || model.MembershipEpoch != epoch)
                        {
                            Fail(GuildLocalization.T("기여 정보를 확인하지 못했습니다. 새로고침해 주세요.")); return;
                        }
                        Snapshot = model; receivedAt = clock(); readVersion = read; readSequence = guild.CommandSequence;
                        Refreshing = false;
                        // EndsAt and ServerNow are milliseconds, and the remaining span is added
                        // in seconds to local sentAt. Example: EndsAt − ServerNow = 90,000 ms and
                        // sentAt = 500 s gives 590 s.
                        weekExpiresAt = sentAt + ((model.EndsAt - model.ServerNow) / 1000.0);
                        NotifyLoaded();
                    },
                    error =>
                    {
                        if (!Owns(version, ticket) || attempt != activeAttempt)
                        {
                            return;
                        }
                        if (!CurrentMembership())
                        {
                            return;
                        }
                        // The same single retry without appearance applies to transport errors
                        // with reason INVALID_REQUEST or InvalidArgument.
                        if (includeAppearance && (error?.Reason == "INVALID_REQUEST" || error?.Reason == "InvalidArgument"))
                        {
                            Send(false);
                            return;
                        }
                        attempt++;
                        Fail(GuildLocalization.T("기여 정보를 불러오지 못했습니다. 새로고침해 주세요."));
                    });
            }
            Send(true);
        });
    }

    void Fail(string message)
    {
        Refreshing = false; Snapshot = null; receivedAt = double.NegativeInfinity; Notify(message);
    }

    /// <summary>
    /// Bumping both tokens makes pending callbacks find Owns false.
    /// </summary>
    protected override void OnDestroy()
    {
        identity++; request++; base.OnDestroy();
    }
}
