// Stand-in for UnityEngine.Resources, ResourceRequest, AssetBundle and its requests (Unity engine), written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Headless;
using UnityEngine.U2D;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>
    /// Prefabs: a path declared with Engine.DeclarePrefab gives a template with those components (the
    /// first takes the field values declared for the path, over its type's); any
    /// other path whose last segment names a MonoBehaviour type gives a blank placeholder carrying
    /// it. TextAssets are files in the resources folder (setting "resourcesPath"). Other asset types
    /// are blank objects: the art is not here.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Object> blanks = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                GameObject template = GetTemplate(path);
                if (template == null) return null;
                return type == typeof(GameObject) ? template : template.GetComponent(type);
            }
            if (type == typeof(Object)) return (Object)GetTemplate(path) ?? LoadText(path);
            if (typeof(TextAsset).IsAssignableFrom(type)) return LoadText(path);
            string key = type.FullName + ":" + path;
            if (!blanks.TryGetValue(key, out Object blank) || blank == null)
            {
                blank = ObjectTools.CreateBlank(type, LastSegment(path));
                blanks[key] = blank;
            }
            return blank;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest { asset = Load(path, typeof(T)) };
            // The request is already complete when it is returned, with its asset set, whereas
            // Unity finishes a ResourceRequest on a later frame.
            request.Complete();
            return request;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        internal static void Reset()
        {
            templates.Clear();
            blanks.Clear();
        }

        private static string LastSegment(string path)
        {
            string trimmed = path.Replace('\\', '/').TrimEnd('/');
            return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
        }

        private static GameObject GetTemplate(string path)
        {
            if (templates.TryGetValue(path, out GameObject template) && template != null) return template;
            string name = LastSegment(path);
            string[] declared = Engine.GetPrefab(path);
            if (declared != null)
            {
                template = new GameObject(name, true);
                var components = new List<Component>();
                for (int i = 0; i < declared.Length; i++)
                {
                    Type type = ObjectTools.FindBehaviourType(declared[i]);
                    if (type == null)
                    {
                        Debug.LogWarning("[Resources] Prefab " + path + ": component type not found: " + declared[i]);
                        continue;
                    }
                    GameObject host = template;
                    if (i > 0)
                    {
                        host = new GameObject(type.Name, true);
                        host.transform.SetParent(template.transform, false);
                    }
                    components.Add(host.AddComponent(type));
                }
                ObjectTools.FillReferences(components, path);
            }
            else
            {
                Type type = ObjectTools.FindBehaviourType(name);
                if (type == null) return null;
                template = new GameObject(name, true);
                ObjectTools.FillReferences(template.AddComponent(type), 0);
            }
            templates[path] = template;
            return template;
        }

        private static TextAsset LoadText(string path)
        {
            string folder = Settings.GetPath("resourcesPath", "Resources");
            string file = Path.Combine(folder, path);
            if (!File.Exists(file))
            {
                string directory = Path.GetDirectoryName(file);
                if (!Directory.Exists(directory)) return null;
                file = null;
                foreach (string candidate in Directory.GetFiles(directory, Path.GetFileName(path) + ".*"))
                {
                    if (Path.GetFileNameWithoutExtension(candidate) == Path.GetFileName(path))
                    {
                        file = candidate;
                        break;
                    }
                }
                if (file == null) return null;
            }
            return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
        public Object[] allAssets { get; internal set; } = new Object[0];
    }

    /// <summary>A bundle file's content is not read: the bundle holds one blank SpriteAtlas named and tagged after the file.</summary>
    public class AssetBundle : Object
    {
        private readonly SpriteAtlas atlas;

        private AssetBundle(string path)
        {
            name = Path.GetFileName(path);
            atlas = new SpriteAtlas { name = name, tag = name };
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            if (File.Exists(path)) request.assetBundle = new AssetBundle(path);
            // As with LoadAsync, the request is complete on return, whereas Unity finishes it on a
            // later frame.
            request.Complete();
            return request;
        }

        public string[] GetAllAssetNames() => new[] { "assets/" + name + ".spriteatlas" };

        public string[] GetAllScenePaths() => new string[0];

        public T[] LoadAllAssets<T>() where T : Object => atlas is T found ? new[] { found } : new T[0];

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object
        {
            T[] all = LoadAllAssets<T>();
            var request = new AssetBundleRequest { allAssets = all, asset = all.Length > 0 ? all[0] : null };
            request.Complete();
            return request;
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            if (atlas is T found) return found;
            // Any type the atlas does not match gives a new blank of that type named after the
            // asset, so a name the bundle lacks still yields an object here, whereas Unity's
            // LoadAsset returns null for it.
            return ObjectTools.CreateBlank(typeof(T), Path.GetFileNameWithoutExtension(assetName)) as T;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string assetName) where T : Object
        {
            var request = new AssetBundleRequest { asset = LoadAsset<T>(assetName) };
            request.allAssets = request.asset == null ? new Object[0] : new[] { request.asset };
            request.Complete();
            return request;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) atlas.destroyed = true;
            destroyed = true;
        }
    }
}
