/*
 * Routes Log, LogWarning, LogError and LogException to UnityEngine.Debug, each with an optional
 * context object. Diagnostic skips Unity's log and writes "[tag] message" to standard output.
 * Under Conditional, removed calls also skip evaluating their arguments, so interpolated messages
 * cost nothing when DEVELOPMENT_BUILD is undefined.
 */
using System;
using System.Diagnostics;

/// <summary>
/// 日志封装
///
///   Log / LogWarning 标记为 [Conditional("DEVELOPMENT_BUILD")]，未定义该符号时
///   调用在编译期被剥离；LogError / LogException 始终输出；
///   Diagnostic 直接写入标准输出。
/// </summary>
public static class GameLog
{
    // ── 普通/警告日志：封装 Debug.Log（仅当 DEVELOPMENT_BUILD 定义时保留调用）
    [Conditional("DEVELOPMENT_BUILD")]
    public static void Log(object msg)
    {
        UnityEngine.Debug.Log(msg);
    }

    [Conditional("DEVELOPMENT_BUILD")]
    public static void Log(object msg, UnityEngine.Object context)
    {
        UnityEngine.Debug.Log(msg, context);
    }

    [Conditional("DEVELOPMENT_BUILD")]
    public static void LogWarning(object msg)
    {
        UnityEngine.Debug.LogWarning(msg);
    }

    [Conditional("DEVELOPMENT_BUILD")]
    public static void LogWarning(object msg, UnityEngine.Object context)
    {
        UnityEngine.Debug.LogWarning(msg, context);
    }

    // ── 错误日志：使用原生 UnityEngine.Debug（始终生效，错误需在 Release 也可见）
    public static void LogError(object msg)
    {
        UnityEngine.Debug.LogError(msg);
    }

    public static void LogError(object msg, UnityEngine.Object context)
    {
        UnityEngine.Debug.LogError(msg, context);
    }

    public static void LogException(Exception e)
    {
        UnityEngine.Debug.LogException(e);
    }

    public static void LogException(Exception e, UnityEngine.Object context)
    {
        UnityEngine.Debug.LogException(e, context);
    }

    public static void Diagnostic(string tag, object msg)
    {
        // A null or empty tag becomes "GameDiagnostic", and a null msg or a null ToString becomes
        // "null". Example: Diagnostic(null, null) prints "[GameDiagnostic] null".
        string safeTag = string.IsNullOrEmpty(tag) ? "GameDiagnostic" : tag;
        string safeMsg = msg?.ToString() ?? "null";
        System.Console.WriteLine($"[{safeTag}] {safeMsg}");
    }
}
