/*
 * Tracks whether the daily event score needs resubmitting. Gains bump a revision number, and each
 * send snapshots it, so a completed send leaves the state dirty if gains arrived mid-flight.
 * TryBegin and Complete are paired by a request token. Reset bumps that token, so completions from
 * earlier requests are ignored.
 */
using System;
using System.Globalization;

/// <summary>이벤트 일일 점수 제출의 화면 비의존 상태. 내용 버전과 전송 스냅샷으로 수렴한다.</summary>
public sealed class EventDailySubmissionState
{
    public const float SkipWindowSeconds = 300f;
    int revision, sentRevision, request; bool acceptedClean; float acceptedAt; DateTime sentUtcDay, acceptedUtcDay;
    public bool Dirty { get; private set; }
    public bool InFlight { get; private set; }
    public float NextAttempt { get; private set; }

    public static bool SkipUnchangedForcedSubmitEnabled { get { return true; } }
    public bool CanSkipForcedSubmit(bool enabled, float now, DateTime utc)
    {
        // Example: accepted cleanly at 1000; at 1200 the gap of 200 is under 300, so the skip is
        // allowed, but at 1300 it is not. The now >= acceptedAt check rejects a clock that went
        // backwards.
        return enabled && acceptedClean && !Dirty && !InFlight && now >= acceptedAt
            && now - acceptedAt < SkipWindowSeconds && utc.Date == acceptedUtcDay;
    }
    /// <summary>
    /// Covers 23:50 through 23:59 and 00:00 through 00:04 by the hour and minute of the given time.
    /// </summary>
    public static bool NearClose(DateTime utc) { return utc.Hour == 23 && utc.Minute >= 50 || utc.Hour == 0 && utc.Minute < 5; }
    public static bool CanRecover(string day, int eventId, double coin, DateTime utc)
    {
        if (eventId <= 0 || coin <= 0 || double.IsNaN(coin) || double.IsInfinity(coin)) return false;
        DateTime start;
        if (!DateTime.TryParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out start)) return false;
        // Valid from midnight of the parsed day until 00:05 of the next day inclusive.
        return utc >= start && utc <= start.AddDays(1).AddMinutes(5);
    }
    public void Reset() { request++; Dirty = InFlight = false; acceptedClean = false; revision = sentRevision = 0; NextAttempt = 0; }
    public void NoteGain(float now, DateTime utc) { Dirty = true; acceptedClean = false; revision++; AdvanceCloseDeadline(now, utc); }
    public void AdvanceCloseDeadline(float now, DateTime utc)
    {
        if (!Dirty || !NearClose(utc)) return;
        // 종료 임박 시 남은 대기를 1분 이내로 당긴다. 이미 더 이른 시도 시각은 보존한다.
        NextAttempt = Math.Min(NextAttempt, now + 60);
    }
    public bool TryBegin(float now, DateTime utc, bool force, out int token)
    {
        token = request;
        // A forced send bypasses the dirty check and the backoff, but never an in-flight request;
        // on refusal the token is the current request, not a new one.
        if (InFlight || !force && (!Dirty || now < NextAttempt)) return false;
        InFlight = true; sentRevision = revision; sentUtcDay = utc.Date;
        // Backoff before the next unforced attempt is 600 seconds, or 60 near the daily close.
        NextAttempt = now + (NearClose(utc) ? 60f : 600f);
        token = ++request;
        return true;
    }
    public bool IsCurrent(int token) { return InFlight && request == token; }
    public void Complete(int token, bool accepted, bool terminal, float now)
    {
        if (!IsCurrent(token)) return;
        InFlight = false;
        // Stays dirty if gains arrived after the send, or if it failed without being terminal.
        Dirty = revision != sentRevision || !accepted && !terminal;
        acceptedClean = accepted && !Dirty;
        if (acceptedClean) { acceptedAt = now; acceptedUtcDay = sentUtcDay; }
        // A terminal failure sets no retry time, so only a new gain or a forced send triggers
        // another attempt.
        if (!accepted && !terminal) NextAttempt = now + 60;
    }
}
