using UnityEngine;

/// <summary>
/// WaitForSeconds 复用缓存。
///
/// 为什么需要它：
///   new WaitForSeconds(1f) 每次分配新对象，
///   在托管堆上分配并在结束后触发 GC。
///
/// 解决：
///   缓存常用的时间值，复用 WaitForSeconds 实例。
///   WaitForSeconds 是无状态的 YieldInstruction，
///   所有协程等待相同时间时复用同一实例是安全的。
///
/// 使用：
///   替换 `new WaitForSeconds(x)` 为 `WaitCache.Seconds(x)`
/// </summary>
public static class WaitCache
{
    /// <summary>
    /// Each cached instance is shared by every coroutine that asks for the same duration.
    /// </summary>
    static readonly WaitForSeconds WaitPointOne = new WaitForSeconds(0.1f);
    static readonly WaitForSeconds WaitPointFive = new WaitForSeconds(0.5f);
    static readonly WaitForSeconds WaitPointSix = new WaitForSeconds(0.6f);
    static readonly WaitForSeconds WaitPointEight = new WaitForSeconds(0.8f);
    static readonly WaitForSeconds WaitOne = new WaitForSeconds(1f);
    static readonly WaitForSeconds WaitFive = new WaitForSeconds(5f);
    static readonly WaitForSeconds WaitTen = new WaitForSeconds(10f);

    /// <summary>
    /// 返回缓存的 WaitForSeconds 实例。
    /// 常用值（0.1, 0.5, 0.6, 0.8, 1, 5, 10）复用缓存对象。
    /// 其他值创建新实例。
    /// </summary>
    public static WaitForSeconds Seconds(float seconds)
    {
        // Exact float match. 0.1f hits the cache, but a computed value such as 0.3f - 0.2f does
        // not and allocates.
        switch (seconds)
        {
            case 0.1f: return WaitPointOne;
            case 0.5f: return WaitPointFive;
            case 0.6f: return WaitPointSix;
            case 0.8f: return WaitPointEight;
            case 1f: return WaitOne;
            case 5f: return WaitFive;
            case 10f: return WaitTen;
            default: return new WaitForSeconds(seconds);
        }
    }

    // ─── 通用等待指令缓存 ───
    // 缓存实例，避免 yield return new WaitForEndOfFrame() / new WaitForFixedUpdate()
    public static readonly WaitForEndOfFrame EndOfFrame = new WaitForEndOfFrame();
    /// <summary>
    /// Shared instances for yield return, so yielding them does not allocate.
    /// </summary>
    public static readonly WaitForFixedUpdate FixedUpdate = new WaitForFixedUpdate();
}
