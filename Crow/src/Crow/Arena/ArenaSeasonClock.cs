/*
 * Projects server time forward from one published sample, using local realtime since startup, to
 * report the arena season phase and countdowns. Publish stores the server time together with the
 * local realtime at that moment. Now adds the elapsed realtime in milliseconds to it, and Phase
 * and the Remaining values are all derived from Now. Clear drops the season bounds but keeps the
 * last time sample.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Crow.Arena
{
    public static class ArenaSeasonClock
    {
        private static long seasonStartsAt;
        private static long seasonEndsAt;
        private static long nextSeasonStartsAt;
        private static long observedServerNow;
        private static double observedRealtime;
        private static bool published;

        /// <summary>
        /// Five minutes, 300000 ms.
        /// </summary>
        private const long ClosedTrustWindowMs = 5L * 60L * 1000L;

        public static bool IsPublished => published;
        public static ArenaSeasonPhase Phase
            => !published ? ArenaSeasonPhase.Unknown
            : Now() < seasonStartsAt ? ArenaSeasonPhase.Scheduled
            : Now() >= seasonEndsAt ? ArenaSeasonPhase.Ended
            : ArenaSeasonPhase.InProgress;

        public static bool HasNextSeasonStart => published && nextSeasonStartsAt > 0L;
        /// <summary>
        /// An ended season counts as confirmed only within five minutes of projected time after the
        /// last sample. A sample taken at T confirms closure until T + 5 min.
        /// </summary>
        public static bool IsClosedConfirmed => Phase == ArenaSeasonPhase.Ended && Now() - observedServerNow < ClosedTrustWindowMs;
        public static bool IsBeforeStart => Phase == ArenaSeasonPhase.Scheduled;
        public static TimeSpan RemainingToStart => Remaining(seasonStartsAt);
        public static TimeSpan RemainingToEnd => Remaining(seasonEndsAt);
        public static TimeSpan RemainingToNextSeason => Remaining(nextSeasonStartsAt);

        public static void Publish(long serverNow, long startsAt, long endsAt, long nextStartsAt)
        {
            // A non-positive end time is ignored, and previously published data is kept.
            if (endsAt <= 0L) return;
            // Falls back to the device UTC clock when the server time is missing.
            observedServerNow = serverNow > 0L ? serverNow : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            observedRealtime = Time.realtimeSinceStartupAsDouble;
            seasonStartsAt = startsAt > 0L ? startsAt : 0L;
            seasonEndsAt = endsAt;
            nextSeasonStartsAt = nextStartsAt > 0L ? nextStartsAt : 0L;
            published = true;
        }

        public static void Clear()
        {
            published = false;
            seasonStartsAt = 0L;
            seasonEndsAt = 0L;
            nextSeasonStartsAt = 0L;
        }

        private static long Now()
        {
            // For example, a sample of 1,000,000 ms taken at realtime 10.0 s projects to 1,002,500
            // ms at 12.5 s.
            return observedServerNow + (long)((Time.realtimeSinceStartupAsDouble - observedRealtime) * 1000d);
        }

        private static TimeSpan Remaining(long instant)
        {
            // Zero when nothing is published or the instant is unset; past instants are clamped to
            // zero too.
            if (!published || instant <= 0L) return TimeSpan.Zero;
            long remaining = instant - Now();
            return remaining > 0L ? TimeSpan.FromMilliseconds(remaining) : TimeSpan.Zero;
        }

        public static string Format(TimeSpan remaining)
        {
            if (remaining <= TimeSpan.Zero) return "00:00:00";
            // Spans of 24 hours or more use the days-and-hours text. Shorter ones become hh:mm:ss,
            // for example 5 h 3 m 7 s gives "05:03:07".
            if (remaining.TotalHours >= 24d) return ArenaText.Get("Season/RemainDays", remaining.Days, remaining.Hours);
            return ((int)remaining.TotalHours).ToString("00", CultureInfo.InvariantCulture)
                + ":" + remaining.Minutes.ToString("00", CultureInfo.InvariantCulture)
                + ":" + remaining.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
