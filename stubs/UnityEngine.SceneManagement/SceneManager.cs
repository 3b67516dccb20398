// Stand-in for UnityEngine.SceneManagement (Unity engine): Scene, LoadSceneMode, SceneManager, written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.Headless;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int handleValue;

        internal Scene(int handle) { handleValue = handle; }

        public int handle => handleValue;

        public string name => SceneManager.NameOf(handleValue);

        public bool isLoaded => SceneManager.IsLoaded(handleValue);

        public bool IsValid() => SceneManager.NameOf(handleValue) != null;

        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handleValue;
    }

    /// <summary>
    /// Scenes are declared by the player (Engine.DeclareScene). Loading one destroys the objects of the
    /// active scene (not those kept with DontDestroyOnLoad), creates the declared root objects and
    /// raises sceneLoaded. LoadScene/LoadSceneAsync load at the start of the next frame.
    /// </summary>
    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;

        private static readonly Dictionary<int, string> names = new Dictionary<int, string> { { DontDestroyOnLoadHandle, "DontDestroyOnLoad" } };
        private static readonly Queue<KeyValuePair<string, AsyncOperation>> pending = new Queue<KeyValuePair<string, AsyncOperation>>();
        private static int activeHandle;
        private static int nextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        internal static int ActiveHandle => activeHandle;

        internal static string NameOf(int handle) => names.TryGetValue(handle, out string name) ? name : null;

        /// <summary>
        /// Only the active scene and the DontDestroyOnLoad scene count as loaded here, because no
        /// scene is ever loaded additively.
        /// </summary>
        internal static bool IsLoaded(int handle) => handle == activeHandle || handle == DontDestroyOnLoadHandle;

        public static Scene GetActiveScene() => new Scene(activeHandle);

        /// <summary>
        /// This takes no LoadSceneMode, so every load replaces the active scene and sceneLoaded
        /// always reports Single, whereas Unity also accepts a mode and can load additively.
        /// </summary>
        public static void LoadScene(string sceneName) => Request(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName) => Request(sceneName);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Unity rejects a null or non-root object or an invalid scene with an error, while
            // this stub returns silently.
            if (go == null || !ReferenceEquals(go.transform.parent, null) || !scene.IsValid()) return;
            go.sceneHandle = scene.handle;
        }

        private static AsyncOperation Request(string sceneName)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var operation = new AsyncOperation();
            pending.Enqueue(new KeyValuePair<string, AsyncOperation>(sceneName, operation));
            return operation;
        }

        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                KeyValuePair<string, AsyncOperation> next = pending.Dequeue();
                LoadNow(next.Key);
                next.Value.Complete();
            }
        }

        internal static void LoadNow(string sceneName)
        {
            int old = activeHandle;
            int handle = nextHandle++;
            if (old != 0)
            {
                foreach (GameObject go in new List<GameObject>(Engine.SceneObjects()))
                {
                    if (!go.destroyed && ReferenceEquals(go.transform.parent, null) && go.sceneHandle == old) Engine.DestroyNow(go);
                }
                Raise(() => sceneUnloaded?.Invoke(new Scene(old)));
            }
            else
            {
                foreach (GameObject go in Engine.SceneObjects())
                {
                    if (go.sceneHandle == 0) go.sceneHandle = handle;
                }
            }
            names[handle] = sceneName;
            activeHandle = handle;
            Engine.CreateSceneRoots(sceneName);
            Raise(() => sceneLoaded?.Invoke(new Scene(handle), LoadSceneMode.Single));
        }

        private static void Raise(Action raise)
        {
            try { raise(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Reset()
        {
            pending.Clear();
            activeHandle = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}
