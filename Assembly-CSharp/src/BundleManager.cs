/*
 * Loads assets from AssetBundles. AddPrefabBundle indexes every asset name of a bundle, plus that
 * name without its extension, in _assetToBundle, and registers any sprite atlases the bundle
 * holds. The LoadAsync and LoadGameObjectAsync coroutines look in a per-type cache first. Next
 * they try the bundle the index gives, then each prefab bundle in the order it was added, and
 * finally Resources. Each non-null result is cached under the caller's path. AddGraphicBundleAsync
 * loads only atlases, and it records the bundle by name only when it finds at least one. All state
 * is static and is cleared at SubsystemRegistration, and OnAtlasRequested answers Unity's atlas
 * requests from the tag map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;

/// <summary>
/// AssetBundle 管理器（例程级）
///
/// 所有逻辑代码已进入热更（CrowHotUpdate），只有资源需要通过 AssetBundle 加载，
/// 例程不再有业务代码加载需求，只保留资源加载 API。
///
/// ## 支持加载的资源类型
///   prefab / sprite / image / spriteatlas / material / audio / json / textfile
///
/// ## API 总览（无论 IL2CPP 还是 HybridCLR 都保持一致）
///
///   加载：
///     LoadAsync<T>(path, onComplete)              — 从 AB 加载资源（异步）
///     LoadGameObjectAsync(path, onComplete)       — 便捷方法（GameObject 专用）
///     LoadSceneAsync(sceneName)                   — 场景加载（异步）
///     LoadScene(sceneName)                        — 场景加载（同步）
///     Load(path) / Load&lt;T&gt;(path)                — 同步加载
///
///   Bundle 管理：
///     SetPrefabBundle(bundle)                     — 加载游戏 prefab bundle（必须调用）
///     GetBundle(name)                             — 获取已加载的 Bundle
///     LoadedBundleCount                           — 已加载 Bundle 数量
///
/// ## 集成步骤（接入方案文档）
///
///   1. 从资源管理 repo 构建所有 AB（`python scripts/build_all.py`）
///   2. 将 AB 产物拷贝到例程的 `bundle/` 目录（或通过 DownloadManager 下载）
///   3. 在游戏启动时加载游戏 prefab bundle：
///        _prefabBundle = await LoadBundle("bundle/core_startup_res");
///        BundleManager.SetPrefabBundle(_prefabBundle);
///   4. 业务代码直接使用 AB.LoadAsset / DownloadManager.LoadAssetAsync 加载资源
/// </summary>
public static partial class BundleManager
{
    //
    // ── 缓存 ─────────────────────────────────────────────────
    //

    static readonly List<AssetBundle> _prefabBundles = new List<AssetBundle>();
    /// <summary>
    /// Keyed by bundle.name with the default case-sensitive comparer. A later bundle with the same
    /// name replaces the earlier entry. GetBundle reads it.
    /// </summary>
    static readonly Dictionary<string, AssetBundle> _bundleMap = new Dictionary<string, AssetBundle>();
    /// <summary>
    /// Maps each full asset name, and its extension-less form, to the first bundle that registered
    /// it. The comparison is ordinal, so keys are case-sensitive.
    /// </summary>
    static readonly Dictionary<string, AssetBundle> _assetToBundle = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);
    /// <summary>
    /// Two levels: the requested type T, then the caller's original resource path compared
    /// case-insensitively. The same path loaded as Sprite and as Texture2D produces two separate
    /// entries.
    /// </summary>
    static readonly Dictionary<Type, Dictionary<string, UnityEngine.Object>> _assetCache =
        new Dictionary<Type, Dictionary<string, UnityEngine.Object>>();
    /// <summary>
    /// Keyed by the bundle name after "graphic_" or else the atlas name after "Runtime_"; see
    /// RegisterGraphicAtlas.
    /// </summary>
    static readonly Dictionary<string, SpriteAtlas> _graphicAtlases =
        new Dictionary<string, SpriteAtlas>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each atlas is stored under both its name and its tag, and OnAtlasRequested looks requests up
    /// here.
    /// </summary>
    static readonly Dictionary<string, SpriteAtlas> _graphicAtlasesByTag =
        new Dictionary<string, SpriteAtlas>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Sprite> _graphicSpriteCache =
        new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
    const string GRAPHIC_RESOURCE_PREFIX = "Graphic/";
    const string GRAPHIC_BUNDLE_PREFIX = "graphic_";
    /// <summary>
    /// Bundles with this prefix are still indexed by AddPrefabBundle, but their atlases are not
    /// registered there.
    /// </summary>
    const string STANDALONE_ATLAS_BUNDLE_PREFIX = "sharedatlas_";
    /// <summary>
    /// Makes EnsureAtlasCallbackRegistered attach the handler once per play session.
    /// </summary>
    static bool _atlasCallbackRegistered;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStaticState()
    {
        // Domain Reload 已被禁用时，static 缓存会跨 PlayMode 会话存活并与上一次 run 残留的
        // 已 Unload 的 AssetBundle 句柄相冲突（报 "An AssetBundle with this name has already
        // been loaded"），导致第 2+ 次进入 play 模式时所有 AssetBundle.LoadFromFile 失败、
        // 游戏无法显示。在 SubsystemRegistration 阶段（AB 加载之前）统一清空，以此恢复
        // 逐次 play 模式的干净状态；同时取消观察者的 atlasRequested 挂接，防止残留回调。
        SpriteAtlasManager.atlasRequested -= OnAtlasRequested;
        // The flag is cleared after detaching, so the BeforeSceneLoad hook attaches a fresh
        // handler.
        _atlasCallbackRegistered = false;
        _prefabBundles.Clear();
        _bundleMap.Clear();
        _assetToBundle.Clear();
        _assetCache.Clear();
        _graphicAtlases.Clear();
        _graphicAtlasesByTag.Clear();
        _graphicSpriteCache.Clear();
    }

    /// <summary>
    /// BeforeSceneLoad runs after SubsystemRegistration, so the handler is attached again after the
    /// reset and before the first scene can request atlases.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void RegisterAtlasCallbackBeforeSceneLoad()
    {
        EnsureAtlasCallbackRegistered();
    }

    //
    // ── Bundle 管理 ──────────────────────────────────────────
    //

    /// <summary>添加一个游戏 prefab AssetBundle 到加载栈</summary>
    public static void AddPrefabBundle(AssetBundle bundle)
    {
        // A null bundle is ignored without logging, and LoadedBundleCount does not change.
        if (bundle == null) return;

        // There is no duplicate check. Adding the same bundle twice puts it twice in the search
        // order and counts it twice.
        _prefabBundles.Add(bundle);
        _bundleMap[bundle.name] = bundle;

        string[] assetNames = bundle.GetAllAssetNames();
        for (int i = 0; i < assetNames.Length; i++)
        {
            string assetName = assetNames[i];
            // The first registration wins. A different bundle holding the same asset name logs an
            // error and keeps the old mapping, while re-adding the same bundle is silent.
            if (_assetToBundle.TryGetValue(assetName, out AssetBundle existingBundle))
            {
                if (existingBundle != bundle)
                {
                    GameLog.LogError($"[BundleManager] Duplicate asset across bundles: {assetName} ({existingBundle.name} vs {bundle.name})");
                }
            }
            else
            {
                _assetToBundle[assetName] = bundle;
            }

            // Example: "assets/ui/panel.prefab" is also indexed as "assets/ui/panel". A name with
            // no '.' or a leading '.' gets no alias.
            int extensionIndex = assetName.LastIndexOf('.');
            if (extensionIndex > 0)
            {
                string pathWithoutExtension = assetName.Substring(0, extensionIndex);
                // The alias check logs nothing on a clash. Two assets differing only in extension,
                // such as "x.png" and "x.prefab", share one alias, held by whichever was
                // registered first.
                if (!_assetToBundle.ContainsKey(pathWithoutExtension))
                {
                    _assetToBundle[pathWithoutExtension] = bundle;
                }
            }
        }

        // The ContainsSpriteAtlas pre-check avoids a synchronous LoadAllAssets call on bundles
        // that hold no atlas.
        if (!bundle.name.StartsWith(STANDALONE_ATLAS_BUNDLE_PREFIX, StringComparison.Ordinal)
            && ContainsSpriteAtlas(assetNames))
        {
            SpriteAtlas[] atlases = bundle.LoadAllAssets<SpriteAtlas>();
            for (int i = 0; i < atlases.Length; i++)
            {
                RegisterGraphicAtlas(bundle.name, atlases[i]);
            }
        }
    }

    static bool ContainsSpriteAtlas(string[] assetNames)
    {
        for (int i = 0; i < assetNames.Length; i++)
        {
            string assetName = assetNames[i];
            // Atlases are detected by file extension only, compared case-insensitively.
            if (assetName.EndsWith(".spriteatlas", StringComparison.OrdinalIgnoreCase)
                || assetName.EndsWith(".spriteatlasv2", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports false for a null bundle or one with no SpriteAtlas. Even on success the bundle is
    /// not added to _prefabBundles, so LoadAsync never searches it and LoadedBundleCount ignores
    /// it.
    /// </summary>
    public static IEnumerator AddGraphicBundleAsync(AssetBundle bundle, Action<bool> onComplete)
    {
        if (bundle == null)
        {
            onComplete?.Invoke(false);
            yield break;
        }

        // Attaches the handler before any atlas from this bundle is registered, so requests for
        // those tags can be answered.
        EnsureAtlasCallbackRegistered();

        AssetBundleRequest request = bundle.LoadAllAssetsAsync<SpriteAtlas>();
        yield return request;

        int loaded = 0;
        // Entries that are not SpriteAtlas are skipped. Atlases are registered one by one as they
        // are found.
        foreach (UnityEngine.Object asset in request.allAssets)
        {
            SpriteAtlas atlas = asset as SpriteAtlas;
            if (atlas == null)
            {
                continue;
            }

            RegisterGraphicAtlas(bundle.name, atlas);
            loaded++;
        }

        if (loaded == 0)
        {
            GameLog.LogError($"[BundleManager] Graphic bundle has no SpriteAtlas: {bundle.name}");
            onComplete?.Invoke(false);
            yield break;
        }

        // The bundle becomes reachable through GetBundle only after at least one atlas was
        // registered.
        _bundleMap[bundle.name] = bundle;
        onComplete?.Invoke(true);
    }

    /// <summary>
    /// 加载游戏 prefab bundle。
    /// </summary>
    public static void SetPrefabBundle(AssetBundle bundle)
    {
        AddPrefabBundle(bundle);
    }

    /// <summary>按名称获取已加载的 Bundle</summary>
    public static AssetBundle GetBundle(string name)
    {
        // Returns null for an unknown name. A null name throws from Dictionary.TryGetValue.
        _bundleMap.TryGetValue(name, out AssetBundle bundle);
        return bundle;
    }

    /// <summary>已加载的 Bundle 数量</summary>
    public static int LoadedBundleCount => _prefabBundles.Count;

    //
    // ── 场景加载 ─────────────────────────────────────────────
    //

    /// <summary>
    /// 加载场景（同步）。
    /// 场景在游戏启动 bundle（core_startup_res）中，需先加载好。
    /// </summary>
    public static void LoadScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }

    /// <summary>
    /// 加载场景（异步）。
    /// 场景在游戏启动 bundle（core_startup_res）中，需先加载好。
    /// </summary>
    public static AsyncOperation LoadSceneAsync(string sceneName)
    {
        return SceneManager.LoadSceneAsync(sceneName);
    }

    //
    // ── 资源加载 ─────────────────────────────────────────────
    //

    /// <summary>
    /// 从 resources 路径同步加载资源。
    /// </summary>
    public static UnityEngine.Object Load(string resourcePath)
    {
        return Load<UnityEngine.Object>(resourcePath);
    }

    /// <summary>
    /// 从 resources 路径异步加载资源。
    /// 兼容游戏 prefab bundle 和 UI prefab bundle。
    /// </summary>
    public static IEnumerator LoadAsync<T>(string resourcePath, Action<T> onComplete)
        where T : UnityEngine.Object
    {
        // The cache is keyed by the caller's unnormalized path and by T, so a hit skips all bundle
        // work.
        if (TryGetCachedAsset(resourcePath, out T cached))
        {
            onComplete?.Invoke(cached);
            yield break;
        }

        // Example: "\UI\Icon.png" becomes "UI/Icon", or "UI/Icon.prefab" when T is GameObject. No
        // lower-casing or folder prefix is added, so the index only matches paths given in the
        // form the bundle stores.
        string bundlePath = NormalizeResourcePath(resourcePath);
        if (typeof(T) == typeof(GameObject) && !bundlePath.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
        {
            bundlePath += ".prefab";
        }

        // Unity's overloaded null check also skips a mapped bundle that has since been unloaded.
        if (_assetToBundle.TryGetValue(bundlePath, out AssetBundle indexedBundle)
            && indexedBundle != null)
        {
            AssetBundleRequest indexedRequest = indexedBundle.LoadAssetAsync<T>(bundlePath);
            yield return indexedRequest;
            // If the indexed bundle holds no T at that path, the code falls through to the linear
            // scan instead of failing.
            if (indexedRequest.asset is T indexedAsset)
            {
                onComplete?.Invoke(CacheAsset(resourcePath, indexedAsset));
                yield break;
            }
        }

        // 尝试从已加载的 AB 中逐个查找
        for (int i = 0; i < _prefabBundles.Count; i++)
        {
            AssetBundle bundle = _prefabBundles[i];
            if (bundle == null) continue;
            AssetBundleRequest request = bundle.LoadAssetAsync<T>(bundlePath);
            yield return request;

            if (request.asset is T asset)
            {
                onComplete?.Invoke(CacheAsset(resourcePath, asset));
                yield break;
            }
        }

        // fallback：直接使用 Resources.LoadAsync
        ResourceRequest fallback = Resources.LoadAsync<T>(resourcePath);
        yield return fallback;
        onComplete?.Invoke(CacheAsset(resourcePath, fallback.asset as T));
    }

    /// <summary>
    /// 从 resources 路径异步加载 GameObject（prefab）。
    /// 专用便捷方法，避免调用方需要指定类型。
    /// </summary>
    public static IEnumerator LoadGameObjectAsync(string resourcePath, Action<GameObject> onComplete)
    {
        if (TryGetCachedAsset(resourcePath, out GameObject cached))
        {
            onComplete?.Invoke(cached);
            yield break;
        }

        // Example: "UI/MainPanel" becomes "assets/bundleassets/ui/mainpanel.prefab". Backslashes
        // and a leading '/' are not normalized here.
        string bundlePath = "assets/bundleassets/" + resourcePath.ToLowerInvariant() + ".prefab";

        if (_assetToBundle.TryGetValue(bundlePath, out AssetBundle indexedBundle))
        {
            AssetBundleRequest indexedRequest = indexedBundle.LoadAssetAsync<GameObject>(bundlePath);
            yield return indexedRequest;
            if (indexedRequest.asset is GameObject indexedPrefab)
            {
                onComplete?.Invoke(CacheAsset(resourcePath, indexedPrefab));
                yield break;
            }
        }

        for (int i = 0; i < _prefabBundles.Count; i++)
        {
            AssetBundle bundle = _prefabBundles[i];
            if (bundle == null) continue;
            AssetBundleRequest request = bundle.LoadAssetAsync<GameObject>(bundlePath);
            yield return request;

            if (request.asset is GameObject prefab)
            {
                onComplete?.Invoke(CacheAsset(resourcePath, prefab));
                yield break;
            }
        }

        // Same fallback as LoadAsync: it uses the raw path, and a null result is not cached.
        ResourceRequest fallback = Resources.LoadAsync<GameObject>(resourcePath);
        yield return fallback;
        onComplete?.Invoke(CacheAsset(resourcePath, fallback.asset as GameObject));
    }

    /// <summary>
    /// Returns the asset unchanged, so callers can wrap the result. Null assets and empty paths are
    /// not stored, and a later load of the same type and path overwrites the entry.
    /// </summary>
    static T CacheAsset<T>(string resourcePath, T asset) where T : UnityEngine.Object
    {
        if (asset == null || string.IsNullOrEmpty(resourcePath))
        {
            return asset;
        }

        if (!_assetCache.TryGetValue(typeof(T), out Dictionary<string, UnityEngine.Object> typedCache))
        {
            typedCache = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
            _assetCache.Add(typeof(T), typedCache);
        }

        typedCache[resourcePath] = asset;
        return asset;
    }

    static string NormalizeResourcePath(string resourcePath)
    {
        // Only a trailing ".png" is stripped. Other extensions, such as ".jpg", are kept.
        string normalized = resourcePath.Replace('\\', '/').TrimStart('/');
        if (normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(0, normalized.Length - ".png".Length);
        }

        return normalized;
    }

    /// <summary>
    /// Example: bundle "graphic_battle" gives the name "battle". Without that prefix, atlas
    /// "Runtime_Hero" gives "Hero", so the bundle prefix takes priority. Later atlases overwrite
    /// earlier ones under the same name or tag.
    /// </summary>
    static void RegisterGraphicAtlas(string bundleName, SpriteAtlas atlas)
    {
        if (atlas == null)
        {
            return;
        }

        EnsureAtlasCallbackRegistered();

        string atlasName = null;
        if (!string.IsNullOrEmpty(bundleName) && bundleName.StartsWith(GRAPHIC_BUNDLE_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            atlasName = bundleName.Substring(GRAPHIC_BUNDLE_PREFIX.Length);
        }

        if (string.IsNullOrEmpty(atlasName)
            && !string.IsNullOrEmpty(atlas.name)
            && atlas.name.StartsWith("Runtime_", StringComparison.OrdinalIgnoreCase))
        {
            atlasName = atlas.name.Substring("Runtime_".Length);
        }

        if (!string.IsNullOrEmpty(atlasName))
        {
            _graphicAtlases[atlasName] = atlas;
        }

        if (!string.IsNullOrEmpty(atlas.name))
        {
            _graphicAtlasesByTag[atlas.name] = atlas;
        }

        if (!string.IsNullOrEmpty(atlas.tag))
        {
            _graphicAtlasesByTag[atlas.tag] = atlas;
        }
    }

    static void EnsureAtlasCallbackRegistered()
    {
        if (_atlasCallbackRegistered)
        {
            return;
        }

        // Removing the handler before adding it keeps at most one subscription even if the flag
        // and the event disagree. Removing a handler that is not attached does nothing.
        SpriteAtlasManager.atlasRequested -= OnAtlasRequested;
        SpriteAtlasManager.atlasRequested += OnAtlasRequested;
        _atlasCallbackRegistered = true;
    }

    static void OnAtlasRequested(string tag, Action<SpriteAtlas> callback)
    {
        // For an empty or unknown tag the callback is never invoked by this handler.
        if (!string.IsNullOrEmpty(tag)
            && _graphicAtlasesByTag.TryGetValue(tag, out SpriteAtlas atlas)
            && atlas != null)
        {
            callback(atlas);
        }
    }
}
