/*
 * Holds the version strings last passed in from the remote config and derives review mode from
 * them. SetFromAppConfig recomputes the remote flag on every call, and Disable clears only that
 * flag. The preview properties read IsEnabled together with the current version, so IsEnabled is
 * the one gate they all build on.
 */
using UnityEngine;

// Exact-match version check against server-owned reviewVersion, used by App
// Store review testing only (e.g. unlocking progression gates without grind).
public static class AppReviewMode
{
    public const string EditorForceKey = "Crow.AppReviewMode.ForceEnabled";

    public static string CurrentVersion { get; private set; } = string.Empty;
    public static string MinimumVersion { get; private set; } = string.Empty;
    public static string ReviewVersion { get; private set; } = string.Empty;

    static bool remoteEnabled = false;

    public static bool IsEnabled => EditorForceEnabled || remoteEnabled;
    public static bool UnlockProgressionGates => IsEnabled;
    public const int HalloweenPreviewEventId = 8;
    public const int ChristmasPreviewEventId = 9;

    // Visual-only special-map preview during an App Store review build.
    // Preview selection is deliberately build-specific: Halloween remains
    // isolated to 1.0.9, and Christmas is isolated to 1.1.2.
    public static bool PreviewHalloweenEvent
    {
        get
        {
            return IsEnabled
                && string.Equals(CurrentVersion, "1.0.9", System.StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Returns the Halloween id first, then the Christmas id, and otherwise 0 as the no-preview
    /// value. Both branches need review mode on and an exact ordinal match on the current version,
    /// so at most one id can apply.
    /// </summary>
    public static int SeasonPreviewEventId
    {
        get
        {
            if (PreviewHalloweenEvent) return HalloweenPreviewEventId;
            if (IsEnabled && string.Equals(CurrentVersion, "1.1.2", System.StringComparison.Ordinal))
                return ChristmasPreviewEventId;
            return 0;
        }
    }

    public static bool EditorForceEnabled
    {
        get
        {
            return false;
        }
    }

    public static void SetFromAppConfig(string currentVersion, string minimumVersion, string reviewVersion)
    {
        CurrentVersion = currentVersion ?? string.Empty;
        MinimumVersion = minimumVersion ?? string.Empty;
        ReviewVersion = reviewVersion ?? string.Empty;
        remoteEnabled = !string.IsNullOrEmpty(ReviewVersion)
            && string.Equals(CurrentVersion, ReviewVersion, System.StringComparison.Ordinal);

        Debug.Log($"[AppReviewMode] enabled={IsEnabled} (remote={remoteEnabled}, editorForce={EditorForceEnabled}), env=live, current={CurrentVersion}, review={ReviewVersion}");
    }

    /// <summary>
    /// Only the remote flag is cleared. The stored versions stay, and the next SetFromAppConfig
    /// call recomputes the flag from them.
    /// </summary>
    public static void Disable(string reason)
    {
        remoteEnabled = false;
        Debug.LogWarning($"[AppReviewMode] remote disabled: {reason} (editorForce={EditorForceEnabled})");
    }
}
