/*
 * Combines the lock states of the main, theme and tab layers into one open decision, and maps
 * event types and theme names onto ContentsSubCategory values. A Missing row never closes
 * anything; only an explicit Locked does.
 */
using System;
using static Chart;

/// <summary>
/// Single source for schedule-lock and subcategory mapping.
/// IsOpen returns false when any timed layer is explicitly locked.
/// </summary>
public static class SeasonEventGatePolicy
{
    public enum LockRow
    {
        Missing,
        Locked,
        Open
    }

    public static bool IsOpen(LockRow main, LockRow theme, LockRow tab)
    {
        return main != LockRow.Locked && theme != LockRow.Locked && tab != LockRow.Locked;
    }

    // Theme check without a tab layer.
    public static bool IsThemeOpen(LockRow main, LockRow theme)
    {
        return IsOpen(main, theme, LockRow.Missing);
    }

    /// <summary>
    /// Mission and Minigame share the Mission subcategory; any other type returns false with Main
    /// as a placeholder.
    /// </summary>
    public static bool TryGetTabSubCategory(EventType type, out ContentsSubCategory sub)
    {
        switch (type)
        {
            case EventType.Attendance: sub = ContentsSubCategory.Attendance; return true;
            case EventType.Reward: sub = ContentsSubCategory.Reward; return true;
            case EventType.Mission:
            case EventType.Minigame: sub = ContentsSubCategory.Mission; return true;
            case EventType.Shop: sub = ContentsSubCategory.Shop; return true;
            default: sub = ContentsSubCategory.Main; return false;
        }
    }

    public static bool TryGetThemeSubCategory(string themeName, out ContentsSubCategory sub)
    {
        sub = ContentsSubCategory.Main;
        if (string.IsNullOrEmpty(themeName))
            return false;
        ContentsSubCategory parsed;
        // Parsing is case-sensitive, and the round-trip comparison below rejects any input whose
        // parsed value prints differently, such as the numeric string of a defined member.
        if (!Enum.TryParse(themeName, false, out parsed))
            return false;
        if (!string.Equals(parsed.ToString(), themeName, StringComparison.Ordinal))
            return false;
        sub = parsed;
        return true;
    }
}
