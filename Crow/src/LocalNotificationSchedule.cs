/*
 * Pure time calculations for notifications. They cover the next local noon, the seconds left until
 * the offline reward caps, and a night window from 21:00 to 08:00. Times inside that window move
 * to 08:00 unless night push is allowed. ScoutReturnTime applies this rule to a patrol's ready
 * timestamp and returns null when no notice should be sent.
 */
using System;

public static class LocalNotificationSchedule
{
    private const int ReturnNotificationHour = 12;
    private const int NightNotificationStartHour = 21;
    private const int NightNotificationEndHour = 8;

    public static DateTime? ScoutReturnTime(User.FirstScoutData patrol, bool day, bool night, DateTime localNow)
    {
        // 253402300799999 ms is the largest value FromUnixTimeMilliseconds accepts; anything
        // larger would throw.
        if (!day || patrol == null || patrol.IsIdle || patrol.BattleAt != 0L || patrol.ReadyAt <= 0L || patrol.ReadyAt > 253402300799999L)
            return null;

        DateTime raw = DateTimeOffset.FromUnixTimeMilliseconds(patrol.ReadyAt).LocalDateTime;
        // On the last representable day, moving the time to the next day's 08:00 would overflow,
        // so null is returned instead.
        if (raw.Date == DateTime.MaxValue.Date)
            return null;

        DateTime adjusted = AdjustForNightConsent(raw, night);
        return adjusted.ToUniversalTime() > localNow.ToUniversalTime() ? adjusted : (DateTime?)null;
    }

    public static DateTime CalculateNextLocalNoon(DateTime localNow)
    {
        // For example, 09:30 gives 12:00 tomorrow, even though noon today has not passed yet.
        return localNow.Date.AddDays(1).AddHours(ReturnNotificationHour);
    }

    public static int CalculateOfflineRewardSecondsUntilFull(int currentDuration, int maxDuration)
    {
        if (maxDuration <= 0)
            return 0;

        long current = Math.Max(0L, currentDuration);
        // A negative duration counts as 0. For example, a maximum of 100 and a current value of
        // 120 give 0.
        return (int)Math.Max(0L, maxDuration - current);
    }

    public static bool IsNightNotificationTime(DateTime localTime)
    {
        return localTime.Hour >= NightNotificationStartHour ||
               localTime.Hour < NightNotificationEndHour;
    }

    public static DateTime AdjustForNightConsent(DateTime localTime, bool nightPushAllowed)
    {
        if (nightPushAllowed || !IsNightNotificationTime(localTime))
            return localTime;

        // For example, 23:00 becomes 08:00 the next day, and 03:00 becomes 08:00 the same day.
        return localTime.Hour < NightNotificationEndHour
            ? localTime.Date.AddHours(NightNotificationEndHour)
            : localTime.Date.AddDays(1).AddHours(NightNotificationEndHour);
    }
}
