/*
 * Maps event-type availability onto four UI tab indices (0 Attendance, 1 Reward or Mission, 2
 * Minigame, 3 Shop). Choose picks the first open one in that order, and IsTabOpen tells whether a
 * given tab has anything open.
 */
using System;
using static Chart;

/// <summary>
/// First selectable tab for the event UI (Attendance, Reward/Mission, Minigame,
/// Shop). The injected isOpen delegate decides per event type.
/// </summary>
public static class SeasonEventTabChooser
{
    public readonly struct Choice
    {
        public readonly bool Found;
        public readonly int Tab;
        public readonly int PassTab;

        public Choice(bool found, int tab, int passTab)
        {
            Found = found;
            Tab = tab;
            PassTab = passTab;
        }
    }

    public static Choice Choose(Func<EventType, bool> isOpen)
    {
        if (isOpen == null)
            return new Choice(false, 0, 0);
        if (isOpen(EventType.Attendance))
            return new Choice(true, 0, 0);
        if (isOpen(EventType.Reward))
            return new Choice(true, 1, 0);
        // Mission shares tab 1 with Reward; PassTab 1 selects the Mission sub-view and is reached
        // only when Reward is closed.
        if (isOpen(EventType.Mission))
            return new Choice(true, 1, 1);
        if (isOpen(EventType.Minigame))
            return new Choice(true, 2, 0);
        if (isOpen(EventType.Shop))
            return new Choice(true, 3, 0);
        return new Choice(false, 0, 0);
    }

    public static bool IsTabOpen(int tab, Func<EventType, bool> isOpen)
    {
        if (isOpen == null)
            return false;
        switch (tab)
        {
            case 0: return isOpen(EventType.Attendance);
            case 1: return isOpen(EventType.Reward) || isOpen(EventType.Mission);
            case 2: return isOpen(EventType.Minigame);
            case 3: return isOpen(EventType.Shop);
            // Indices outside 0 to 3 are never open.
            default: return false;
        }
    }
}
