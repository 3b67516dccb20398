/*
 * Turns a raw notice string into display text by splitting it on '|'. "textId|value" fills one
 * slot, while "textId|HH:mm|HH:mm" treats the two times as UTC on the current day and shows them
 * in the device's time zone. The text id is resolved through the caller's textResolver. Malformed
 * input, a missing template or a formatting failure returns the raw message unchanged. The short
 * overload uses the current UTC time and the local time zone, while the longer one lets both be
 * supplied.
 */
using System;
using System.Globalization;

public static class SystemNoticeMessageFormatter
{
    /// <summary>
    /// Used both to parse the incoming UTC times and to print the converted local times, so input
    /// and output share the same 24-hour layout.
    /// </summary>
    private const string UtcTimeFormat = "HH:mm";
    private const char ParameterSeparator = '|';

    public static string Format(string rawMessage, Func<string, string> textResolver)
    {
        return Format(rawMessage, textResolver, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
    }

    public static string Format(
        string rawMessage,
        Func<string, string> textResolver,
        DateTimeOffset utcNow,
        TimeZoneInfo deviceTimeZone)
    {
        if (string.IsNullOrWhiteSpace(rawMessage) || textResolver == null || deviceTimeZone == null)
        {
            return rawMessage;
        }

        // Two parts take the single-value path and three the time-range path. Any other count,
        // including a message with no separator, is returned as is.
        string[] parts = rawMessage.Split(ParameterSeparator);
        if (parts.Length == 2)
        {
            return FormatSingleValue(rawMessage, parts, textResolver);
        }

        if (parts.Length != 3)
        {
            return rawMessage;
        }

        string textId = parts[0].Trim();
        string startIdentifier = parts[1].Trim();
        string endIdentifier = parts[2].Trim();
        // Both times must match HH:mm exactly, so "9:00" fails while "09:00" passes.
        if (string.IsNullOrEmpty(textId)
            || !TryCreateUtcTime(utcNow, startIdentifier, out DateTimeOffset startTime)
            || !TryCreateUtcTime(utcNow, endIdentifier, out DateTimeOffset endTime))
        {
            return rawMessage;
        }

        string template = textResolver(textId);
        // A resolver that echoes the id back counts as having no text, and the template must
        // contain both the {0} and {1} slots.
        if (string.IsNullOrWhiteSpace(template)
            || string.Equals(template, textId, StringComparison.Ordinal)
            || !template.Contains("{0}") || !template.Contains("{1}"))
        {
            return rawMessage;
        }

        // Example: "id|20:00|21:30" on a UTC+9 device gives 05:00 and 06:30; only the clock time
        // is printed, so the change of day is not shown. Exceptions from the conversion or from
        // string.Format, such as a template referencing {2}, fall back to the raw message.
        try
        {
            string localStart = TimeZoneInfo.ConvertTime(startTime, deviceTimeZone)
                .ToString(UtcTimeFormat, CultureInfo.InvariantCulture);
            string localEnd = TimeZoneInfo.ConvertTime(endTime, deviceTimeZone)
                .ToString(UtcTimeFormat, CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, template, localStart, localEnd);
        }
        catch (ArgumentException)
        {
            return rawMessage;
        }
        catch (FormatException)
        {
            return rawMessage;
        }
        catch (InvalidTimeZoneException)
        {
            return rawMessage;
        }
    }

    private static string FormatSingleValue(string rawMessage, string[] parts, Func<string, string> textResolver)
    {
        string textId = parts[0].Trim();
        string value = parts[1].Trim();
        if (string.IsNullOrEmpty(textId) || string.IsNullOrEmpty(value))
        {
            return rawMessage;
        }

        string template = textResolver(textId);
        // Needs {0} and must not contain {1}, because only one argument is supplied.
        if (string.IsNullOrWhiteSpace(template)
            || string.Equals(template, textId, StringComparison.Ordinal)
            || !template.Contains("{0}") || template.Contains("{1}"))
        {
            return rawMessage;
        }

        try
        {
            return string.Format(CultureInfo.InvariantCulture, template, value);
        }
        catch (FormatException)
        {
            return rawMessage;
        }
    }

    private static bool TryCreateUtcTime(DateTimeOffset utcNow, string timeText, out DateTimeOffset utcTime)
    {
        utcTime = default;
        if (!DateTime.TryParseExact(
            timeText,
            UtcTimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime parsedTime))
        {
            return false;
        }

        // Anchors the parsed clock time to the UTC date of utcNow with zero seconds, so a given
        // HH:mm maps to one instant within that UTC day.
        DateTime today = utcNow.UtcDateTime.Date;
        utcTime = new DateTimeOffset(
            today.Year,
            today.Month,
            today.Day,
            parsedTime.Hour,
            parsedTime.Minute,
            0,
            TimeSpan.Zero);
        return true;
    }
}
