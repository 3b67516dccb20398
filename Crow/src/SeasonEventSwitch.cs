/*
 * Picks which season event id the HUD shows and which one a switch button moves to, using an
 * accessibility callback; 0 means there is no target.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Pure menu switch-target policy.
/// tails are the non-featured season events, checked in the given order.
/// </summary>
public static class SeasonEventSwitch
{
    public static int ResolveHudEvent(int featured, IReadOnlyList<int> tails,
                                      Func<int, bool> isAccessible)
    {
        if (featured != 0 && isAccessible(featured))
            return featured;
        if (tails == null)
            return 0;
        for (int i = 0; i < tails.Count; ++i)
            if (tails[i] != featured && isAccessible(tails[i]))
                return tails[i];
        return 0;
    }

    /// <summary>
    /// The result is never current: from the featured event it takes the first accessible tail;
    /// otherwise it tries the featured event first, then the first accessible tail. With current
    /// equal to featured 5 and tails {5, 7, 9} where 7 is closed, the result is 9.
    /// </summary>
    public static int ResolveSwitchTarget(int current, int featured, IReadOnlyList<int> tails,
                                          Func<int, bool> isAccessible)
    {
        if (current == featured)
        {
            if (tails == null)
                return 0;
            for (int i = 0; i < tails.Count; ++i)
                if (tails[i] != current && isAccessible(tails[i]))
                    return tails[i];
            return 0;
        }
        if (featured != 0 && featured != current && isAccessible(featured))
            return featured;
        if (tails == null)
            return 0;
        for (int i = 0; i < tails.Count; ++i)
            if (tails[i] != current && isAccessible(tails[i]))
                return tails[i];
        return 0;
    }
}
