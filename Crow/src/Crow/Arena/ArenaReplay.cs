/*
 * Loads and checks recorded arena duels, then steps through them for playback.
 * ArenaDevCandidateSet.Parse reads a strict JSON fixture of three candidates and passes each
 * replay to ArenaReplayValidation. The validator picks a rule set by mode, then replays every
 * event on an ArenaReplayCursor to prove the stream reproduces the declared final actors and
 * result. Health, mana and event values travel as unbounded decimal digit strings, so comparison,
 * ratio and display helpers work on the text instead of parsing it into a numeric type. The same
 * cursor type later drives presentation, applying events in time order as playback advances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    /// <summary>
    /// Summary of a finished duel. Its HP fields are digit strings in the format IsNumber accepts,
    /// and durationMs must equal the replay's own duration.
    /// </summary>
    [Serializable]
    public sealed class ArenaReplayResult
    {
        public string outcome;
        public string reason;
        public string attackerHp;
        public string defenderHp;
        public int durationMs;
    }

    /// <summary>
    /// A whole recorded duel: actors hold the starting state, finalActors the state after the last
    /// event, and events the ordered changes between them. Each nullable flag must be present and
    /// match the exact value its validator requires, so a missing flag fails.
    /// </summary>
    [Serializable]
    public sealed class ArenaReplayData
    {
        public int schemaVersion;
        public int durationMs;
        public int tickMs;
        public string rulesVersion;
        public string battleId;
        public string mode;
        public string winner;
        public bool? realAccounts;
        public bool? rewards;
        public bool? productionReady;
        public bool? sourceParityVerified;
        public ArenaReplayActor[] actors;
        public ArenaReplayActor[] finalActors;
        public ArenaReplayEvent[] events;
        public ArenaReplayResult result;
    }

    [Serializable]
    public sealed class ArenaDevCandidate
    {
        public string id;
        public string name;
        public string power;
        public int rank;
        public ArenaReplayData replay;
    }

    [Serializable]
    public sealed class ArenaDevCandidateSet
    {
        public int schemaVersion;
        public ArenaDevCandidate[] candidates;

        /// <summary>
        /// Throws ArgumentException on any problem instead of returning null, so callers get either
        /// a fully validated set or nothing.
        /// </summary>
        public static ArenaDevCandidateSet Parse(string json)
        {
            // Caps input at twelve million characters before any parsing work is done.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 12 * 1000 * 1000)
                throw new ArgumentException("아레나 검증 파일이 비어 있거나 너무 큽니다.");
            var settings = new JsonSerializerSettings
            {
                MaxDepth = 24,
                TypeNameHandling = TypeNameHandling.None,
            };
            ArenaDevCandidateSet set;
            // Depth is limited on both the reader and the serializer, so deep nesting is refused
            // while loading the tree and again while binding it.
            using (var reader = new JsonTextReader(new StringReader(json)) { MaxDepth = 24 })
            {
                // Repeated property names throw here rather than letting a later value silently
                // replace an earlier one.
                var root = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // JObject.Load stops after the root object, so any further token means extra
                // content followed it, and that is refused.
                if (reader.Read())
                    throw new ArgumentException("Trailing data after arena fixture.");
                set = root.ToObject<ArenaDevCandidateSet>(JsonSerializer.Create(settings));
            }
            // Exactly three candidates are accepted; two or four fail just like a wrong schema
            // version.
            if (set == null || set.schemaVersion != 1 || set.candidates == null || set.candidates.Length != 3)
                throw new ArgumentException("지원하지 않는 아레나 후보 파일입니다. 후보 3명이 필요합니다.");
            var identifiers = new HashSet<string>();
            foreach (var candidate in set.candidates)
            {
                // HashSet.Add returns false for a repeated id, so duplicate candidate ids fail in
                // the same check as empty or overlong ones.
                if (candidate == null || string.IsNullOrEmpty(candidate.id) || candidate.id.Length > 100
                    || string.IsNullOrEmpty(candidate.name) || candidate.name.Length > 64
                    || !identifiers.Add(candidate.id))
                    throw new ArgumentException("아레나 후보 정보가 올바르지 않습니다.");
                // Candidate replays must follow the offline fixed-loadout rules, not the account
                // or client variants.
                ArenaReplayValidation.Validate(candidate.replay);
            }
            return set;
        }
    }

    public static class ArenaReplayValidation
    {
        /// <summary>
        /// Any event type outside this set is refused during validation.
        /// </summary>
        private static readonly HashSet<string> EventTypes = new HashSet<string>
        {
            "start", "move", "cast", "projectile", "hit", "heal", "status", "statusEnd", "death", "end"
        };

        public static void Validate(ArenaReplayData replay)
        {
            Require(replay != null && replay.schemaVersion == 1
                && (replay.rulesVersion == "arena-fixed-duel-v1"
                    || replay.rulesVersion == "arena-fixed-duel-v2")
                && replay.mode == "offline-fixed-loadout", "지원하지 않는 전투 재생 형식입니다.");
            // Comparing nullable booleans with == false means a missing flag (null) fails, as does
            // a true one.
            Require(replay.realAccounts == false && replay.rewards == false
                && replay.productionReady == false && replay.sourceParityVerified == false,
                "오프라인 검증 전용 전투 파일이 필요합니다.");
            ValidateFrames(replay, 64);
        }

        /// <summary>
        /// Differs from the offline rules in mode and rules versions, in requiring realAccounts to
        /// be true, and in allowing names of up to 100 characters instead of 64.
        /// </summary>
        public static void ValidateAccount(ArenaReplayData replay)
        {
            Require(replay != null && replay.schemaVersion == 1
                && (replay.rulesVersion == "arena-account-duel-v1"
                    || replay.rulesVersion == "arena-account-duel-v2")
                && replay.mode == "dev-account-loadout"
                && replay.realAccounts == true && replay.rewards == false
                && replay.productionReady == false && replay.sourceParityVerified == false,
                "Dev 계정 전투 재생 형식 오류");
            ValidateFrames(replay, 100);
        }

        /// <summary>
        /// Chooses the rule set from mode. A null replay or an unrecognised mode falls through to
        /// Validate, which then throws.
        /// </summary>
        public static void ValidatePresentation(ArenaReplayData replay)
        {
            if (replay != null && replay.mode == "dev-account-loadout")
                ValidateAccount(replay);
            else if (replay != null && replay.mode == "dev-client-loadout")
                ValidateClient(replay);
            else
                Validate(replay);
        }

        public static void ValidateClient(ArenaReplayData replay)
        {
            Require(replay != null && replay.schemaVersion == 1
                && (replay.rulesVersion == "arena-client-duel-v1"
                    || replay.rulesVersion == "arena-client-duel-v2"
                    || replay.rulesVersion == "arena-client-duel-v3")
                && replay.mode == "dev-client-loadout" && replay.realAccounts == true
                && replay.rewards == false && replay.productionReady == false
                && replay.sourceParityVerified == false, "Dev client battle replay format mismatch");
            ValidateFrames(replay, 100);
        }

        /// <summary>
        /// Shared structural check. After the static limits, it replays every event on a scratch
        /// cursor and requires the outcome to match finalActors and the result block.
        /// </summary>
        private static void ValidateFrames(ArenaReplayData replay, int maximumName)
        {
            Require(!string.IsNullOrEmpty(replay.battleId) && replay.battleId.Length <= 128, "전투 ID 오류");
            // With tickMs fixed at 50 and a duration of at most 45000 ms, a battle spans at most
            // 900 ticks.
            Require(replay.durationMs >= 0 && replay.durationMs <= 45000 && replay.tickMs == 50, "전투 시간 오류");
            // Starting actors must pass before the cursor below is built, because the cursor looks
            // them up with Actor, which assumes two distinct valid ids.
            ValidateActors(replay.actors, maximumName);
            ValidateActors(replay.finalActors, maximumName);
            // A minimum of two events leaves room for the required start and end.
            Require(replay.events != null && replay.events.Length >= 2 && replay.events.Length <= 40000,
                "전투 이벤트 수 오류");
            // validate is false because validating here would call ValidatePresentation, which
            // leads back into this method without end.
            var cursor = new ArenaReplayCursor(replay, validate: false);
            var previousTime = -1;
            var previousSequence = -1;
            var starts = 0;
            var ends = 0;
            foreach (var item in replay.events)
            {
                Require(item != null && EventTypes.Contains(item.type), "지원하지 않는 전투 이벤트입니다.");
                // Sequence must strictly increase while time may repeat, so several events can
                // share one millisecond but never reorder.
                Require(item.sequence > previousSequence && item.timeMs >= previousTime
                    && item.timeMs <= replay.durationMs && item.timeMs >= 0,
                    "전투 이벤트 순서 오류");
                Require(IsActor(item.actorId) && IsActor(item.targetId), "전투 대상 오류");
                Require(IsNumber(item.hp) && IsNumber(item.mp) && IsNumber(item.value), "전투 수치 오류");
                Require(IsPosition(item.x) && IsPosition(item.z), "전투 위치 오류");
                Require(item.status == null || item.status.Length <= 100, "상태 문자열 오류");
                if (item.type == "start") starts++;
                if (item.type == "end") ends++;
                // A hit changes its target, and every other event type changes its actor. This
                // mirrors ArenaReplayCursor.Apply, so the check reads the HP that the event will
                // overwrite.
                var affectedHp = (item.type == "hit" ? item.targetId : item.actorId) == "attacker"
                    ? cursor.Attacker.hp : cursor.Defender.hp;
                // Once the affected side is at "0", every later event on it must keep "0". For
                // example, a heal that sets hp to "10" after a death is refused.
                Require(affectedHp != "0" || item.hp == "0", "사망 후 부활 이벤트는 지원하지 않습니다.");
                Require(item.type != "death" || item.hp == "0", "사망 HP 오류");
                cursor.Apply(item);
                // Rechecked after each event, so no intermediate state can exceed max HP/MP or
                // leave the position range.
                ValidateActor(cursor.Attacker, maximumName);
                ValidateActor(cursor.Defender, maximumName);
                previousTime = item.timeMs;
                previousSequence = item.sequence;
            }
            // previousTime holds the last event's time, so the end event must land exactly on
            // durationMs. With durationMs 30000, a final end at 29950 fails.
            Require(replay.events[0].type == "start" && replay.events[0].timeMs == 0
                && replay.events[replay.events.Length - 1].type == "end" && previousTime == replay.durationMs
                && starts == 1 && ends == 1, "전투 시작/종료 오류");
            Require(replay.result != null && replay.result.durationMs == replay.durationMs, "전투 결과 시간 오류");
            // Any winner other than attacker or defender maps to draw here, so the next check also
            // limits winner to the three allowed values.
            var expectedOutcome = replay.winner == "attacker" ? "win" : replay.winner == "defender" ? "loss" : "draw";
            Require((replay.winner == "attacker" || replay.winner == "defender" || replay.winner == "draw")
                && replay.result.outcome == expectedOutcome, "전투 승패 오류");
            var finalAttacker = Actor(replay.finalActors, "attacker");
            var finalDefender = Actor(replay.finalActors, "defender");
            Require(finalAttacker.hp == replay.result.attackerHp && finalDefender.hp == replay.result.defenderHp,
                "최종 HP 결과 불일치");
            // Positions may differ by less than 0.001 to allow for float rounding; HP and MP
            // strings must match exactly.
            Require(SameState(cursor.Attacker, finalAttacker) && SameState(cursor.Defender, finalDefender),
                "이벤트와 최종 상태가 일치하지 않습니다.");
            Require(finalAttacker.maxHp == Actor(replay.actors, "attacker").maxHp
                && finalDefender.maxHp == Actor(replay.actors, "defender").maxHp
                && finalAttacker.maxMp == Actor(replay.actors, "attacker").maxMp
                && finalDefender.maxMp == Actor(replay.actors, "defender").maxMp,
                "최대 HP/MP 변경은 지원하지 않습니다.");
        }

        /// <summary>
        /// hp and mp are compared as strings, which is exact because IsNumber forbids leading
        /// zeros.
        /// </summary>
        private static bool SameState(ArenaReplayActor a, ArenaReplayActor b)
        {
            return a.hp == b.hp && a.mp == b.mp && Math.Abs(a.x - b.x) < 0.001f && Math.Abs(a.z - b.z) < 0.001f;
        }

        private static bool IsActor(string id) { return id == "attacker" || id == "defender"; }
        private static bool IsPosition(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 10000f;
        }
        private static void Require(bool valid, string message) { if (!valid) throw new ArgumentException(message); }

        /// <summary>
        /// Requires exactly one attacker and one defender, in either order.
        /// </summary>
        private static void ValidateActors(ArenaReplayActor[] actors, int maximumName)
        {
            Require(actors != null && actors.Length == 2 && actors[0] != null && actors[1] != null
                && IsActor(actors[0].id) && IsActor(actors[1].id) && actors[0].id != actors[1].id, "전투 편성 오류");
            foreach (var actor in actors) ValidateActor(actor, maximumName);
        }

        private static void ValidateActor(ArenaReplayActor actor, int maximumName)
        {
            Require(!string.IsNullOrEmpty(actor.name) && actor.name.Length <= maximumName
                && actor.skillIds != null && actor.skillIds.Length <= 32
                && actor.starpawIds != null && actor.starpawIds.Length <= 13, "캐릭터 이름/편성 오류");
            Require(IsNumber(actor.hp) && IsNumber(actor.maxHp) && actor.maxHp != "0"
                && IsNumber(actor.mp) && IsNumber(actor.maxMp), "캐릭터 HP/MP 오류");
            // Compare works on digit strings, so values beyond the range of long still compare
            // correctly.
            Require(Compare(actor.hp, actor.maxHp) <= 0 && Compare(actor.mp, actor.maxMp) <= 0, "최대 HP/MP 초과");
            Require(IsPosition(actor.x) && IsPosition(actor.z), "캐릭터 위치 오류");
        }

        /// <summary>
        /// Returns actors[1] whenever actors[0] does not match, without checking actors[1]. It
        /// relies on ValidateActors having already ensured one actor of each id.
        /// </summary>
        public static ArenaReplayActor Actor(ArenaReplayActor[] actors, string id)
        {
            return actors[0].id == id ? actors[0] : actors[1];
        }

        /// <summary>
        /// Accepts only a non-negative integer of up to 512 ASCII digits, with no sign, separators
        /// or leading zeros; "0" is valid, "007" is not.
        /// </summary>
        public static bool IsNumber(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 512) return false;
            if (value.Length > 1 && value[0] == '0') return false;
            foreach (var character in value)
                if (character < '0' || character > '9') return false;
            return true;
        }

        public static int Compare(string a, string b)
        {
            // Valid digit strings have no leading zeros, so the longer string is the larger
            // number, and equal lengths compare character by character: "99" < "100" by length,
            // "120" < "130" ordinally.
            return a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Returns current/maximum clamped to 0..1, and 0 for invalid input or a zero maximum.
        /// </summary>
        public static float Ratio(string current, string maximum)
        {
            if (!IsNumber(current) || !IsNumber(maximum) || maximum == "0") return 0;
            // Only the first 12 digits are parsed, then the ratio is scaled by ten to the
            // difference in dropped digits. For current "25000000000000" (14 digits) and maximum
            // "100000000000000" (15 digits): 250000000000/100000000000 = 2.5, times 10^(2-3) =
            // 0.25.
            var currentLeading = double.Parse(current.Substring(0, Math.Min(12, current.Length)), CultureInfo.InvariantCulture);
            var maximumLeading = double.Parse(maximum.Substring(0, Math.Min(12, maximum.Length)), CultureInfo.InvariantCulture);
            var ratio = currentLeading / maximumLeading
                * Math.Pow(10d, Math.Max(0, current.Length - 12) - Math.Max(0, maximum.Length - 12));
            return (float)Math.Max(0, Math.Min(1, ratio));
        }

        public static string Display(string value)
        {
            // Values of up to eight characters are shown as they are. Longer ones go through the
            // "Number/Digits" text with their first four digits and their total length.
            if (value == null || value.Length <= 8) return value;
            return ArenaText.Get("Number/Digits", value.Substring(0, 4), value.Length);
        }
    }

    /// <summary>
    /// Holds a working copy of both actors and moves forward through the events; Complete turns
    /// true once every event has been applied.
    /// </summary>
    public sealed class ArenaReplayCursor
    {
        public ArenaReplayData Replay { get; }
        public ArenaReplayActor Attacker { get; private set; }
        public ArenaReplayActor Defender { get; private set; }
        public int EventIndex { get; private set; }
        public int TimeMs { get; private set; }
        public bool Complete { get { return EventIndex == Replay.events.Length; } }

        public ArenaReplayCursor(ArenaReplayData replay, bool validate = true)
        {
            // Validation is skipped only for the scratch cursor built during validation itself.
            if (validate) ArenaReplayValidation.ValidatePresentation(replay);
            Replay = replay;
            // Copy keeps the replay's starting actors untouched while this cursor changes its own.
            Attacker = ArenaReplayValidation.Actor(replay.actors, "attacker").Copy();
            Defender = ArenaReplayValidation.Actor(replay.actors, "defender").Copy();
        }

        /// <summary>
        /// Applies, in order, every event timed at or before the new time, and calls present for
        /// each one after its state change. Times beyond the duration are clamped.
        /// </summary>
        public void Advance(int timeMs, Action<ArenaReplayEvent> present = null)
        {
            // The comparison uses the stored time, which is clamped, so once the end is reached
            // any request at or beyond the end is still allowed.
            if (timeMs < TimeMs) throw new ArgumentException("재생 시간은 되돌릴 수 없습니다.");
            TimeMs = Math.Min(timeMs, Replay.durationMs);
            while (EventIndex < Replay.events.Length && Replay.events[EventIndex].timeMs <= TimeMs)
            {
                var item = Replay.events[EventIndex++];
                Apply(item);
                if (present != null) present(item);
            }
        }

        /// <summary>
        /// Jumps to the end, applying every remaining event.
        /// </summary>
        public void Skip() { Advance(Replay.durationMs); }

        /// <summary>
        /// Overwrites one actor's hp, mp and position with the event's values; events carry
        /// absolute state, not deltas.
        /// </summary>
        internal void Apply(ArenaReplayEvent item)
        {
            var subject = (item.type == "hit" ? item.targetId : item.actorId) == "attacker"
                ? Attacker : Defender;
            subject.hp = item.hp; subject.mp = item.mp; subject.x = item.x; subject.z = item.z;
        }
    }
}
