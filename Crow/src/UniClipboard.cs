#nullable enable
using System;
using System.Reflection;

using UnityEngine;

public class UniClipboard
{
    private static IBoard? _board;

    private static IBoard board
    {
        get
        {
            // Created on first access and reused afterwards.
            if (_board == null)
            {
                _board = new IOSBoard();
            }
            return _board;
        }
    }

    public static void SetText(string str)
    {
        board.SetText(str);
    }

    // Returns true only when the text actually reached the system pasteboard.
    // UI copy buttons should call this (not SetText) so a platform failure is
    // never shown to the player as a completed "copied".
    public static bool TrySetText(string? str)
    {
        return TrySetText(str, SetText);
    }

    private static bool TrySetText(string? str, Action<string> write)
    {
        // Null, empty or whitespace-only text returns false without touching the clipboard.
        if (string.IsNullOrWhiteSpace(str)) return false;

        try
        {
            write.Invoke(str!);
            return true;
        }
        catch (Exception e)
        {
            // Only the exception type name is logged, so neither the message nor the text ends up
            // in the log.
            Debug.LogWarning("[Clipboard] Copy failed (" + e.GetType().Name + ").");
            return false;
        }
    }

    public static string GetText()
    {
        return board.GetText();
    }
}

internal class StandardBoard : IBoard
{
    private static PropertyInfo? m_systemCopyBufferProperty;

    private static PropertyInfo GetSystemCopyBufferProperty()
    {
        // Resolved once and cached. The public lookup is tried first, then the non-public one. If
        // neither is found, every read and write throws.
        if (m_systemCopyBufferProperty == null)
        {
            // This bit of code is a precaution just incase 'systemCopyBuffer' were to change or vanish from the UnityEngine.GUIUtility class.
            Type T = typeof(GUIUtility);
            m_systemCopyBufferProperty = T.GetProperty("systemCopyBuffer", BindingFlags.Static | BindingFlags.Public);
            if (m_systemCopyBufferProperty == null)
            {
                m_systemCopyBufferProperty = T.GetProperty("systemCopyBuffer", BindingFlags.Static | BindingFlags.NonPublic);
            }
            if (m_systemCopyBufferProperty == null)
            {
                throw new Exception("Can't access internal member 'GUIUtility.systemCopyBuffer' it may have been removed / renamed");
            }
        }
        return m_systemCopyBufferProperty;
    }

    public void SetText(string str)
    {
        GetSystemCopyBufferProperty().SetValue(null, str, null);
    }

    public string GetText()
    {
        return (string)GetSystemCopyBufferProperty().GetValue(null, null);
    }
}

internal class IOSBoard : IBoard
{
    public void SetText(string str)
    {
        // Null is written as an empty string, and GetText never returns null.
        UnityEngine.GUIUtility.systemCopyBuffer = str ?? string.Empty;
    }

    public string GetText()
    {
        return UnityEngine.GUIUtility.systemCopyBuffer ?? string.Empty;
    }
}
