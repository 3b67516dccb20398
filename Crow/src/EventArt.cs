using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Resolves event artwork from the Addressables bundle and falls back safely.
///
/// Event 8 keeps its artwork in its own folder (Graphic/Event/{id}/...); every other
/// event uses the flat Graphic/Event/{id}_{name} addresses.
/// </summary>
public static class EventArt
{
    /// <summary>The event whose artwork lives in its own folder.</summary>
    public const int LegacyFolderEventId = 8;

    /// <summary>All artwork an event may provide. Missing files fall back to the current UI art.</summary>
    public const string TopBanner = "top_banner";

    public const string PurchaseHeader = "purchase_header";
    public const string RewardIcon = "reward_icon";
    public const string HudIcon = "hud_icon";
    public const string MinigameIllust = "minigame_illust";
    public const string MinigameDeco = "minigame_deco";

    /// <summary>Loads an event sprite, or null when the bundle does not provide it (safe fallback).</summary>
    public static Sprite Find(int eventId, string name)
    {
        return BundleManager.Load<Sprite>(Path(eventId, name));
    }

    /// <summary>
    /// Event 8 with "hud_icon" gives "Graphic/Event/8/hud_icon"; event 12 gives
    /// "Graphic/Event/12_hud_icon".
    /// </summary>
    public static string Path(int eventId, string name)
    {
        // Event 8 uses its own folder (Graphic/Event/{id}/{name}); all other events use
        // the flat Graphic/Event/{id}_{name} addresses.
        if (eventId == LegacyFolderEventId)
        {
            return $"Graphic/Event/{eventId}/{name}";
        }

        return $"Graphic/Event/{eventId}_{name}";
    }

    /// <summary>
    /// Switches an image to event artwork, or keeps the already-assigned fallback sprite when the
    /// bundle does not provide it. Missing art is reported once per asset, never per call.
    /// </summary>
    public static bool TryApply(Image image, int eventId, string name)
    {
        // A null image returns false without loading or warning.
        if (image == null)
        {
            return false;
        }

        string path = Path(eventId, name);
        Sprite sprite = BundleManager.Load<Sprite>(path);
        if (sprite == null)
        {
            // WarnedPaths is static and never cleared, so each path warns at most once while the
            // type stays loaded.
            if (WarnedPaths.Add(path))
            {
                Debug.LogWarning($"[EventArt] No sprite at '{path}'; keeping the current image.");
            }

            return false;
        }

        image.sprite = sprite;
        return true;
    }

    private static readonly HashSet<string> WarnedPaths = new HashSet<string>();
}
