/*
 * Decides whether a purchase fell inside an event's Shop window by asking the schedule with a
 * purchase instant. A UTC stamp in the exact form yyyy-MM-dd HH:mm:ss, trimmed, wins; only when
 * that is blank or fails to parse does purchaseTime, converted by ToDateTime, stand in, and with
 * neither the answer is false.
 */
using System;

/// <summary>
/// Shared local Shop-window check.
/// </summary>
public static class EventPurchaseWindow
{
    private const string UtcStampFormat = "yyyy-MM-dd HH:mm:ss";

    public static bool TryParseUtcStamp(string purchaseDateUtc, out DateTime utc)
    {
        utc = default(DateTime);
        if (string.IsNullOrWhiteSpace(purchaseDateUtc))
            return false;
        // A stamp with a T separator or fractional seconds fails this exact-format parse and falls
        // through to purchaseTime.
        return DateTime.TryParseExact(purchaseDateUtc.Trim(), UtcStampFormat,
                                      System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.None,
                                      out utc);
    }

    public static bool IsInShopWindow(SeasonEventSchedule schedule, int eventId,
                                      string purchaseDateUtc, string purchaseTime)
    {
        if (schedule == null)
            return false;
        DateTime utc;
        if (TryParseUtcStamp(purchaseDateUtc, out utc))
            return schedule.IsOpen(eventId, Chart.EventType.Shop, utc);
        if (string.IsNullOrEmpty(purchaseTime))
            return false;
        return schedule.IsOpen(eventId, Chart.EventType.Shop, purchaseTime.ToDateTime());
    }
}
