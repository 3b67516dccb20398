using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// BundleManager 的同步加载部分：Load&lt;T&gt;(path) 与缓存查找。
/// 查找顺序与 LoadAsync 相同：缓存 → graphic 图集 → 已加载的 AB → Resources。
/// </summary>
public static partial class BundleManager
{
    /// <summary>
    /// 从 resources 路径同步加载资源。
    /// "Graphic/&lt;Atlas&gt;/&lt;Name&gt;" 的 Sprite 从 graphic_ 图集中取得。
    /// </summary>
    public static T Load<T>(string resourcePath) where T : UnityEngine.Object
    {
        // An empty path finds nothing; Resources.Load would throw on null.
        if (string.IsNullOrEmpty(resourcePath))
        {
            return null;
        }

        // The cache is checked with the raw path, as in LoadAsync.
        if (TryGetCachedAsset(resourcePath, out T cached))
        {
            return cached;
        }

        // Sprites under "Graphic/" live in the graphic_ atlases, which are never indexed by
        // asset name, so they are looked up there first.
        if (typeof(T).IsAssignableFrom(typeof(Sprite))
            && TryGetGraphicSprite(resourcePath, out Sprite sprite)
            && sprite is T graphicAsset)
        {
            return CacheAsset(resourcePath, graphicAsset);
        }

        string bundlePath = NormalizeResourcePath(resourcePath);
        // Only GameObject gets ".prefab" appended, as in LoadAsync.
        if (typeof(T) == typeof(GameObject) && !bundlePath.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
        {
            bundlePath += ".prefab";
        }

        // The indexed bundle is tried first; if it holds no T the full scan still runs.
        if (_assetToBundle.TryGetValue(bundlePath, out AssetBundle indexedBundle)
            && indexedBundle != null)
        {
            T indexedAsset = indexedBundle.LoadAsset<T>(bundlePath);
            if (indexedAsset != null)
            {
                return CacheAsset(resourcePath, indexedAsset);
            }
        }

        for (int i = 0; i < _prefabBundles.Count; i++)
        {
            AssetBundle bundle = _prefabBundles[i];
            if (bundle == null) continue;
            T asset = bundle.LoadAsset<T>(bundlePath);
            if (asset != null)
            {
                return CacheAsset(resourcePath, asset);
            }
        }

        // fallback：Resources 使用原始路径。找不到时返回 null，且不缓存。
        return CacheAsset(resourcePath, Resources.Load<T>(resourcePath));
    }

    /// <summary>
    /// Looks up a loaded asset by T and the caller's raw path. An entry whose object has been
    /// destroyed is dropped and counts as a miss.
    /// </summary>
    static bool TryGetCachedAsset<T>(string resourcePath, out T asset) where T : UnityEngine.Object
    {
        asset = null;
        if (string.IsNullOrEmpty(resourcePath)
            || !_assetCache.TryGetValue(typeof(T), out Dictionary<string, UnityEngine.Object> typedCache)
            || !typedCache.TryGetValue(resourcePath, out UnityEngine.Object cached))
        {
            return false;
        }

        asset = cached as T;
        if (asset == null)
        {
            typedCache.Remove(resourcePath);
            return false;
        }

        return true;
    }

    /// <summary>
    /// "Graphic/Cost/Gold" is looked up as sprite "Gold" in the atlas registered as "Cost"
    /// (bundle graphic_cost). Sprites taken from an atlas are kept in _graphicSpriteCache,
    /// because SpriteAtlas.GetSprite returns a new copy on every call.
    /// </summary>
    static bool TryGetGraphicSprite(string resourcePath, out Sprite sprite)
    {
        sprite = null;
        string path = NormalizeResourcePath(resourcePath);
        if (!path.StartsWith(GRAPHIC_RESOURCE_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (_graphicSpriteCache.TryGetValue(path, out sprite) && sprite != null)
        {
            return true;
        }

        string rest = path.Substring(GRAPHIC_RESOURCE_PREFIX.Length);
        int atlasEnd = rest.IndexOf('/');
        if (atlasEnd <= 0 || atlasEnd == rest.Length - 1)
        {
            return false;
        }

        string atlasName = rest.Substring(0, atlasEnd);
        // Only the last path segment is the sprite name: "Graphic/Skill/Icon/Fire" gives "Fire".
        string spriteName = rest.Substring(rest.LastIndexOf('/') + 1);
        if (!_graphicAtlases.TryGetValue(atlasName, out SpriteAtlas atlas) || atlas == null)
        {
            return false;
        }

        sprite = atlas.GetSprite(spriteName);
        if (sprite == null)
        {
            return false;
        }

        _graphicSpriteCache[path] = sprite;
        return true;
    }
}
