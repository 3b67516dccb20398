/*
 * Supplies guild UI text and the client view of the guild dungeon ticket currency. GuildText
 * resolves keys in the game's text table under a Guild/ prefix and falls back to built-in source
 * texts passed through GuildLocalization. GuildTicketCurrency reads immutable
 * GuildTicketCurrencyState snapshots from the GuildBossManager singleton and pushes them to UniRx
 * subscribers when they change. While the currency is watched but unavailable, it also asks the
 * manager for a throttled refresh. GuildTicketPresentation formats those snapshots into names,
 * balances and refill countdowns.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Crow.Guild {
    public static class GuildText {
        /// <summary>
        /// Built-in source texts keyed without the Guild/ prefix; Get uses them when the text table
        /// has no entry, and Error and BuffName accept only codes and stats listed here.
        /// </summary>
        static readonly Dictionary<string, string> Fallback = new() {
            ["Title"] = "길드", ["Lobby/Empty"] = "아직 길드가 없어요", ["Lobby/EmptyDesc"] = "기사단에 들어가 함께 성장하세요",
            ["Lobby/Create"] = "길드 만들기", ["Lobby/Search"] = "검색", ["Lobby/SearchHint"] = "길드 이름 검색", ["Lobby/Join"] = "가입", ["Lobby/Full"] = "정원 초과", ["Lobby/Apply"] = "가입 신청", ["Lobby/MyApplications"] = "내 가입 신청 {0}", ["Lobby/CancelApplication"] = "신청 취소", ["Lobby/Applied"] = "신청 중",
            ["Lobby/AppliedNotice"] = "가입 신청을 보냈습니다. 24시간 안에 승인되지 않으면 취소됩니다.", ["Lobby/NoResult"] = "검색 결과가 없습니다.", ["Lobby/Searching"] = "길드 정보를 조회 중입니다...", ["Lobby/Summary"] = "Lv.{0} · 이번 주 점수 {1}",
            ["Create/Title"] = "길드 만들기", ["Create/NameHint"] = "2~12자", ["Create/IntroHint"] = "0~60자", ["Create/Confirm"] = "만들기",
            ["Home/Members"] = "길드원 {0}/{1}", ["Home/Leave"] = "길드 탈퇴", ["Home/Dissolve"] = "길드 해산", ["Home/LeaveConfirm"] = "길드를 탈퇴하면 12시간 동안 가입하거나 만들 수 없습니다. 탈퇴할까요?", ["Home/DissolveConfirm"] = "길드를 해산합니다. 길드 이름도 해제됩니다. 계속할까요?", ["Home/MembersTitle"] = "길드원", ["Home/Applications"] = "가입 신청 {0}", ["Home/NoApplications"] = "대기 중인 가입 신청이 없습니다.", ["Home/NoNotice"] = "등록된 공지가 없습니다.", ["Home/AutoTransfer"] = "길드장이 7일 이상 접속하지 않아 {0}님에게 자동 위임되었습니다.", ["Home/Settings"] = "설정",
            ["Growth/Level"] = "Lv.{0} · {1} 등급", ["Growth/Exp"] = "누적 EXP {0} / {1}", ["Growth/MaxExp"] = "최고 레벨 · 누적 EXP {0}", ["Growth/ExpUnknown"] = "누적 EXP —", ["Growth/Coins"] = "길드 코인 {0}", ["Growth/DailyExp"] = "오늘 획득 EXP {0} / {1}", ["Growth/DailyExpPending"] = "오늘 EXP 상한은 첫 획득 시 정해집니다.", ["Growth/Unavailable"] = "길드 성장 정보를 불러올 수 없습니다.", ["Growth/NoBuffs"] = "표시할 길드 버프가 없습니다.", ["Growth/Buff"] = "{0} {1}%",
            ["Buff/Last_Attack_Up_Per"] = "최종 공격력 증가", ["Buff/Gold_Up_Val"] = "골드 획득량 증가", ["Buff/CostumeMTL_Percent_Up_Val"] = "코스튬 소환석 획득량 증가",
            ["Attendance/Attend"] = "출석하기", ["Attendance/Done"] = "출석 완료", ["Attendance/Retry"] = "출석 재확인", ["Attendance/Reward"] = "출석 보상: 길드 EXP +5 · 길드 코인 +50", ["Attendance/Ready"] = "하루 한 번 출석할 수 있습니다. (UTC 0시 초기화)", ["Attendance/Complete"] = "오늘 출석을 완료했습니다. (UTC 0시 초기화)", ["Attendance/Busy"] = "길드 요청을 처리하고 있습니다.", ["Attendance/RetryHint"] = "출석 결과를 다시 확인해 주세요. 확인 전까지 길드 버프가 중지됩니다.",
            ["Attendance/Stale"] = "정보 갱신이 필요합니다. 갱신 전까지 길드 버프가 적용되지 않습니다.",
            ["Member/Kick"] = "추방", ["Member/Promote"] = "부길드장 임명", ["Member/Demote"] = "부길드장 해임", ["Member/Transfer"] = "위임", ["Member/KickConfirm"] = "{0}님을 추방할까요? 추방된 길드원은 12시간 동안 길드에 가입할 수 없습니다.", ["Member/TransferConfirm"] = "{0}님에게 길드장을 위임할까요? 위임 후에는 일반 길드원이 됩니다.",
            ["Application/Accept"] = "승인", ["Application/Reject"] = "거절", ["Application/Expires"] = "{0}시간 후 만료",
            ["Settings/Title"] = "길드 설정", ["Settings/Intro"] = "길드 소개", ["Settings/Notice"] = "공지", ["Settings/JoinType"] = "가입 방식", ["Settings/Free"] = "자유 가입", ["Settings/Approval"] = "승인 후 가입", ["Settings/Save"] = "저장", ["Settings/NoChange"] = "변경된 내용이 없습니다.", ["Emblem/Unlock"] = "Lv.{0} 해금",
            ["Role/master"] = "길드장", ["Role/submaster"] = "부길드장", ["Role/member"] = "길드원",
            ["Error/INVALID_NAME"] = "길드 이름은 2~12자의 한글, 영문, 숫자만 사용할 수 있습니다.",
            ["Error/FORBIDDEN_NAME"] = "사용할 수 없는 단어가 포함되어 있습니다.",
            ["Error/NAME_TAKEN"] = "이미 사용 중인 길드 이름입니다.",
            ["Error/INSUFFICIENT_GEMS"] = "별보석이 부족합니다.",
            ["Error/SERVICE_DISABLED"] = "길드 기능을 준비 중입니다.",
            ["Error/CLIENT_UPDATE_REQUIRED"] = "앱을 최신 버전으로 업데이트해 주세요.",
            ["Error/COMMUNITY_ASSIGNMENT_REQUIRED"] = "서버 정보를 확인할 수 없습니다. 잠시 후 다시 시도해 주세요.",
            ["Error/ROUTING_CHANGED"] = "서버가 변경되어 길드에 가입할 수 없습니다.",
            ["Error/ALREADY_MEMBER"] = "이미 길드에 가입되어 있습니다.",
            ["Error/NOT_MEMBER"] = "가입된 길드가 없습니다.",
            ["Error/STALE_MEMBERSHIP"] = "길드 정보가 변경되었습니다. 다시 확인해 주세요.",
            ["Error/REJOIN_COOLDOWN"] = "탈퇴 후 12시간 동안은 길드에 가입하거나 만들 수 없습니다.",
            ["Error/GUILD_NOT_FOUND"] = "길드를 찾을 수 없습니다.",
            ["Error/GUILD_FULL"] = "길드 정원이 가득 찼습니다.",
            ["Error/MASTER_TRANSFER_REQUIRED"] = "길드원이 있는 동안에는 길드장이 탈퇴할 수 없습니다.",
            ["Error/AUTHORITY_CAPACITY"] = "길드 처리가 지연되고 있습니다. 잠시 후 다시 시도해 주세요.",
            ["Error/ACCOUNT_RETIRED"] = "이 계정은 길드를 이용할 수 없습니다.",
            ["Error/JOIN_APPROVAL_REQUIRED"] = "승인 후 가입할 수 있는 길드입니다. 가입 신청을 보내 주세요.",
            ["Error/ALREADY_APPLIED"] = "이미 가입 신청한 길드입니다.",
            ["Error/APPLICATION_LIMIT"] = "가입 신청은 최대 3곳까지 할 수 있습니다.",
            ["Error/GUILD_APPLICATIONS_FULL"] = "이 길드의 가입 신청이 가득 찼습니다.",
            ["Error/APPLICATION_NOT_FOUND"] = "가입 신청을 찾을 수 없습니다. 이미 처리되었을 수 있습니다.",
            ["Error/APPLICATION_EXPIRED"] = "가입 신청이 만료되었습니다.",
            ["Error/NOT_AUTHORIZED"] = "권한이 없습니다.",
            ["Error/TARGET_NOT_MEMBER"] = "길드원이 아닙니다.",
            ["Error/STALE_TARGET"] = "길드원 정보가 변경되었습니다. 다시 확인해 주세요.",
            ["Error/SUBMASTER_LIMIT"] = "부길드장은 최대 2명까지 임명할 수 있습니다.",
            ["Error/EMBLEM_LOCKED"] = "길드 레벨이 부족해 아직 고를 수 없는 엠블럼입니다.",
            ["Error/ALREADY_ATTENDED"] = "오늘은 이미 출석했습니다.",
            ["Error/GUILD_EXP_CAP"] = "오늘 길드 EXP 상한에 도달했습니다. 출석 보상은 지급되지 않았습니다.",
            ["Error/ATTENDANCE_DAY_CLOSED"] = "출석 날짜가 변경되었습니다. 길드 정보를 갱신한 뒤 다시 시도해 주세요.",
            ["Error/Busy"] = "이전 요청을 처리하고 있습니다.", ["Error/Connection"] = "길드 서버에 연결할 수 없습니다. 같은 요청을 다시 시도해 주세요.",
            ["Error/Unknown"] = "길드 요청을 처리하지 못했습니다."
        };
        public static string Get(string key, params object[] args) {
            string storageKey = "Guild/" + key, value = TextManager.Get(storageKey);
            // A TextManager.Get result equal to the storage key counts as a missing entry;
            // Get("Home/Members", 12, 30) with no table entry formats the built-in template with
            // 12 and 30 through GuildLocalization.T.
            if (value == storageKey && Fallback.TryGetValue(key, out string source)) return GuildLocalization.T(source, args);
            // Table texts are formatted with the invariant culture only when arguments are given,
            // so a template read without arguments keeps its placeholders; a key missing from both
            // sources comes back as Guild/<key>.
            return args == null || args.Length == 0 ? value : string.Format(CultureInfo.InvariantCulture, value, args);
        }
        public static string FromFallback(string source) {
            // This is a reverse lookup by exact source text over every entry. A match is resolved
            // again through Get without arguments, so a table translation wins, and unknown text
            // goes straight to GuildLocalization.T.
            foreach (var pair in Fallback) if (pair.Value == source) return Get(pair.Key);
            return GuildLocalization.T(source);
        }
        /// <summary>
        /// Codes without a built-in entry show the generic unknown-error text.
        /// </summary>
        public static string Error(string code) => Fallback.ContainsKey("Error/" + code) ? Get("Error/" + code) : Get("Error/Unknown");
        /// <summary>
        /// Null gives an empty string, and a stat without a Buff/ entry is shown as its raw name.
        /// </summary>
        public static string BuffName(string stat) => string.IsNullOrEmpty(stat) || !Fallback.ContainsKey("Buff/" + stat) ? stat ?? string.Empty : Get("Buff/" + stat);
    }

    public sealed class GuildTicketCurrencyState
    {
        /// <summary>
        /// Shared snapshot with every value zero, returned whenever no GuildBossManager instance
        /// exists.
        /// </summary>
        public static readonly GuildTicketCurrencyState Unavailable = new(false);
        public bool Available { get; }
        public long Balance { get; }
        /// <summary>
        /// RefillClock reads NextRefillAt and ServerNow as milliseconds on the same server clock.
        /// </summary>
        public long NextRefillAt { get; }
        public long ServerNow { get; }

        public GuildTicketCurrencyState(
            bool available,
            long balance = 0,
            long nextRefillAt = 0,
            long serverNow = 0)
        {
            Available = available;
            Balance = balance;
            NextRefillAt = nextRefillAt;
            ServerNow = serverNow;
        }
    }

    public static class GuildTicketCurrency
    {
        public const int Capacity = 4;
        public const int DailyRefill = 2;

        /// <summary>
        /// Count of live Observe subscriptions; Update asks for a refresh only while this is above
        /// zero.
        /// </summary>
        static int observers;
        /// <summary>
        /// Earliest realtimeSinceStartup time for the next refresh request; NotifyChanged resets it
        /// to zero when the manager or its identity changes.
        /// </summary>
        static double nextRequestAt;
        /// <summary>
        /// lastOwner, lastIdentity and last hold what NotifyChanged saw last, so it fires only on a
        /// real change.
        /// </summary>
        static GuildBossManager lastOwner;
        static long lastIdentity = -1;
        static GuildTicketCurrencyState last = GuildTicketCurrencyState.Unavailable;
        static event Action Changed;

        public static GuildTicketCurrencyState Current =>
            Singleton<GuildBossManager>.HasInstance
                ? Singleton<GuildBossManager>.Instance.ReadTicketCurrency()
                : GuildTicketCurrencyState.Unavailable;

        public static bool TryGetBalance(out long balance)
        {
            var state = Current;
            balance = state.Balance;
            return state.Available;
        }

        public static IObservable<GuildTicketCurrencyState> Observe()
        {
            return UniRx.Observable.Create<GuildTicketCurrencyState>(observer =>
            {
                // Each subscription pins itself to the first manager and identity it sees with
                // identity zero or above; until then it keeps emitting Current.
                GuildBossManager owner = null;
                long identity = -1;
                Action emit = () =>
                {
                    var manager = Singleton<GuildBossManager>.HasInstance
                        ? Singleton<GuildBossManager>.Instance : null;
                    long managerIdentity = manager != null ? manager.TicketCurrencyIdentity : -1;
                    // Once pinned, a different manager instance or identity ends the stream with
                    // one Unavailable value, so a subscriber never sees balances from a replaced
                    // manager or account.
                    if (identity >= 0 && (
                        owner != manager || identity != managerIdentity)) {
                        observer.OnNext(GuildTicketCurrencyState.Unavailable);
                        observer.OnCompleted();
                        return;
                    }
                    if (managerIdentity >= 0) {
                        owner = manager;
                        identity = managerIdentity;
                    }
                    observer.OnNext(Current);
                };
                observers++;
                Changed += emit;
                // The first value goes out at subscribe time, before any change notification.
                emit();
                // Disposing unhooks the handler and lowers the count that keeps Update refreshing.
                return UniRx.Disposable.Create(() =>
                {
                    Changed -= emit;
                    observers--;
                });
            });
        }

        public static void RequestRefresh()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            var state = Current;
            // One probe at most every five seconds while displayed and unavailable.
            if (state.Available || now < nextRequestAt ||
                !GuildBossManager.CanReadTicketCurrency) return;
            var manager = Singleton<GuildBossManager>.Instance;
            // A call skipped while the manager is refreshing or the guild manager is busy does not
            // start the five-second window, so the next call can try again.
            if (manager.Refreshing || (Singleton<GuildManager>.HasInstance && Singleton<GuildManager>.Instance.Busy)) return;
            nextRequestAt = now + 5;
            manager.Refresh(null);
        }

        static internal void Update()
        {
            NotifyChanged();
            // Refill is a server-time property. Do not depend solely on another
            // persistence event to produce the first client-visible invalidation.
            if (observers > 0 && !Current.Available) RequestRefresh();
        }

        static internal void NotifyChanged()
        {
            var state = Current;
            var manager = Singleton<GuildBossManager>.HasInstance
                ? Singleton<GuildBossManager>.Instance : null;
            long identity = manager != null ? manager.TicketCurrencyIdentity : -1;
            // ServerNow is not part of the comparison, so a snapshot that only moved the server
            // clock notifies no one.
            if (manager == lastOwner && identity == lastIdentity &&
                state.Available == last.Available && state.Balance == last.Balance &&
                state.NextRefillAt == last.NextRefillAt) return;
            // Identity and durable balance are distinct. A durability transition
            // or stable replacement must receive the first later refresh.
            if (manager != lastOwner || identity != lastIdentity) {
                nextRequestAt = 0;
            }
            // The snapshot is saved before handlers run, so a handler that calls NotifyChanged
            // again sees no change and returns early.
            lastOwner = manager; lastIdentity = identity; last = state;
            if (Changed == null) return;
            // Each handler runs on its own and its exceptions are logged, so one failing
            // subscriber cannot keep the rest from receiving the change.
            foreach (Action observer in Changed.GetInvocationList()) {
                try { observer(); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }
    }

    public static class GuildTicketPresentation
    {
        public const string IconPath = "Graphic/Cost/GuildStageTicket";

        public static string Name => GuildLocalization.T("길드 던전 입장권");

        /// <summary>
        /// The two numbers are literals filled into the localized template, so this text does not
        /// follow GuildTicketShopOffer or any server value.
        /// </summary>
        public static string Description =>
            GuildLocalization.T("길드 협동 던전에 입장할 때 1장을 사용합니다.") + "\n" +
            GuildLocalization.T("길드 상점: 1장 {0}코인 · 계정당 주 {1}회",
                500,
                3);

        public static string RefillDescription =>
            GuildLocalization.T("매일 UTC 00:00에 {0}장 충전 · 최대 {1}장 보유",
                GuildTicketCurrency.DailyRefill,
                GuildTicketCurrency.Capacity);

        public static string Amount(GuildTicketCurrencyState state)
        {
            // Available balances use grouped invariant formatting, so 1234 gives 1,234; an
            // unavailable state shows a dash.
            return state.Available
                ? state.Balance.ToString("N0", CultureInfo.InvariantCulture)
                : "—";
        }

        public static string Owned(GuildTicketCurrencyState state)
        {
            return GuildLocalization.T("보유 {0} / {1}",
                Amount(state), GuildTicketCurrency.Capacity);
        }

        public static string AcquisitionSummary(GuildTicketCurrencyState state)
        {
            return Name + " · " + Owned(state);
        }

        public static string RefillClock(GuildTicketCurrencyState state)
        {
            if (!state.Available) return "—";
            // The millisecond gap rounds up to whole seconds: 1500 ms gives (1500 + 999) / 1000 =
            // 2, shown as 00:00:02, and a refill time already reached clamps to 0 and shows a
            // dash.
            long seconds = Math.Max(
                0L,
                (state.NextRefillAt - state.ServerNow + 999L) / 1000L);
            // The countdown comes from the snapshot's own ServerNow, not the local clock, so it
            // moves only when a newer snapshot is read.
            return seconds <= 0
                ? "—"
                : TimeSpan.FromSeconds(seconds).ToString(
                    @"hh\:mm\:ss", CultureInfo.InvariantCulture);
        }

        public static string RefillTime(GuildTicketCurrencyState state)
        {
            var clock = RefillClock(state);
            // A dash from RefillClock, whether from an unavailable state or a zero gap, selects
            // the still-checking message.
            return clock != "—"
                ? GuildLocalization.T("다음 충전까지 {0}", clock)
                : GuildLocalization.T("입장권 정보를 확인하고 있습니다.");
        }
    }

    /// <summary>
    /// Plain data for a guild ticket shop offer, with public mutable fields and no checks.
    /// </summary>
    public sealed class GuildTicketShopOffer
    {
        public string OfferGeneration;
        public string PeriodId;
        public string Reason;
        public int Purchased;
        public int Remaining;
        public int TicketBalance;
        public bool Available;
    }
}
