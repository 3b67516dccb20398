/*
 * Gives coroutines one static entry point for end-of-frame, fixed-update and timed yield
 * instructions, each obtained from WaitCache.
 */
using System.Collections.Concurrent;
using UniRx;
using UnityEngine;

public static class Yielders
{
    public static WaitForEndOfFrame EndOfFrame { get => WaitCache.EndOfFrame; }
    public static WaitForFixedUpdate FixedUpdate { get => WaitCache.FixedUpdate; }
    /// <summary>
    /// Passes the duration to WaitCache.Seconds without checking or rounding it.
    /// </summary>
    public static WaitForSeconds Get(float seconds)
    {
        return WaitCache.Seconds(seconds);
    }
}
