// Stand-in for the Unity engine's player loop (Unity engine): objects, messages, frames, coroutines and destroys.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.Headless
{
    /// <summary>
    /// The headless player loop. Frame order: posted actions, pending scene loads, Start for new
    /// behaviours, Update, coroutines, LateUpdate, end-of-frame coroutines, destroys.
    /// </summary>
    public static class Engine
    {
        private const double FrameSeconds = 1.0 / 60.0;

        private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> updaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> lateUpdaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> awakeQueue = new List<MonoBehaviour>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> delayedDestroy = new List<KeyValuePair<float, Object>>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly Dictionary<string, string[]> scenes = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string[]> prefabs = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, JObject> fieldValues = new Dictionary<string, JObject>(StringComparer.Ordinal);
        private static int batchDepth;
        private static bool objectsDirty;
        private static volatile bool quitRequested;
        private static CancellationTokenSource exitSource = new CancellationTokenSource();

        /// <summary>True while the end-of-frame coroutines run.</summary>
        internal static bool InEndOfFrame { get; private set; }

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        public static bool QuitRequested => quitRequested;

        internal static CancellationToken ExitToken => exitSource.Token;

        /// <summary>How many actions the main thread has posted (the player tells by it whether a tap left work for later frames).</summary>
        public static int PostedActions { get; private set; }

        /// <summary>Runs the action on the main thread at the start of the next frame. Thread-safe.</summary>
        public static void Post(Action action)
        {
            if (action == null) return;
            if (IsMainThread) PostedActions++;
            posted.Enqueue(action);
        }

        public static void Quit()
        {
            quitRequested = true;
        }

        public static void DeclareScene(string sceneName, params string[] rootComponentTypeNames)
        {
            scenes[sceneName] = rootComponentTypeNames ?? new string[0];
        }

        /// <summary>A resource path ending in '/' declares every prefab in that folder (prefabs named by data, such as ids).</summary>
        public static void DeclarePrefab(string resourcePath, params string[] componentTypeNames)
        {
            prefabs[resourcePath] = componentTypeNames ?? new string[0];
        }

        /// <summary>
        /// The serialized field values that the scenes and prefabs hold for a component type (full or simple
        /// name), or that one prefab holds for its root component (its resource path, such as
        /// "Prefabs/Battle/Skill/Skill_3000"): a JSON object of field name to value, set when a scene or prefab
        /// object of that type is created.
        /// </summary>
        public static void DeclareFieldValues(string componentTypeName, JObject values)
        {
            fieldValues[componentTypeName] = values;
        }

        internal static JObject GetFieldValues(Type type)
        {
            return fieldValues.TryGetValue(type.FullName, out JObject values) || fieldValues.TryGetValue(type.Name, out values) ? values : null;
        }

        /// <summary>The values of a prefab's root component: those declared for its resource path over those of its type.</summary>
        internal static JObject GetFieldValues(Type type, string resourcePath)
        {
            JObject values = GetFieldValues(type);
            if (!fieldValues.TryGetValue(resourcePath, out JObject own)) return values;
            values = (JObject)values?.DeepClone() ?? new JObject();
            values.Merge(own);
            return values;
        }

        internal static bool HasScene(string sceneName) => sceneName != null && scenes.ContainsKey(sceneName);

        internal static string[] GetPrefab(string resourcePath)
        {
            if (!prefabs.TryGetValue(resourcePath, out string[] names))
                prefabs.TryGetValue(resourcePath.Substring(0, resourcePath.LastIndexOf('/') + 1), out names);
            return names;
        }

        /// <summary>Loads a declared scene now instead of at the next frame (the player's first scene).</summary>
        public static void LoadScene(string sceneName)
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (!HasScene(sceneName)) throw new ArgumentException("Scene not declared: " + sceneName);
            SceneManager.LoadNow(sceneName);
        }

        internal static void CreateSceneRoots(string sceneName)
        {
            BeginBatch();
            try
            {
                var roots = new List<Component>();
                foreach (string typeName in scenes[sceneName])
                {
                    Type type = ObjectTools.FindBehaviourType(typeName);
                    if (type == null)
                    {
                        Debug.LogWarning("[Engine] Scene " + sceneName + ": component type not found: " + typeName);
                        continue;
                    }
                    // In this stub each named type becomes a root object of its own, named after
                    // the type and holding only that component and the ones it requires. A Unity
                    // scene is loaded from its saved hierarchy.
                    roots.Add(new GameObject(type.Name).AddComponent(type));
                }
                ObjectTools.FillReferences(roots);
            }
            finally
            {
                EndBatch();
            }
        }

        // ---- frames ----

        public static void RunFrame()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // As in Unity, the thread that runs the frames carries the main thread's context.
            if (!(SynchronizationContext.Current is UnitySynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new UnitySynchronizationContext());
            Time.BeginFrame();
            Input.Poll();
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out Action action); n--)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            SceneManager.ProcessPending();
            RunStarts();
            foreach (MonoBehaviour b in updaters.ToArray())
            {
                if (b.running && b.started && !b.destroyed) Call(b.updateCall);
            }
            StepCoroutines(false);
            foreach (MonoBehaviour b in lateUpdaters.ToArray())
            {
                if (b.running && b.started && !b.destroyed) Call(b.lateUpdateCall);
            }
            InEndOfFrame = true;
            try { StepCoroutines(true); }
            finally { InEndOfFrame = false; }
            ProcessDestroys();
            Compact();
        }

        /// <summary>Runs frames (about 60 a second) until done() is true, the time runs out or the program quits.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                if (done()) return true;
                if (quitRequested || clock.Elapsed.TotalSeconds >= seconds) return false;
                double frameStart = clock.Elapsed.TotalSeconds;
                RunFrame();
                int rate = Application.targetFrameRate;
                // In this stub frames follow targetFrameRate only from 1 to 59 (30 gives frames
                // about 0.033 s apart). The default -1, 0, and any value of 60 or above all give
                // 60 frames a second. In Unity a higher target is aimed for, and -1 means the
                // platform's default rate.
                double interval = rate > 0 && rate < 60 ? 1.0 / rate : FrameSeconds;
                double wait = interval - (clock.Elapsed.TotalSeconds - frameStart);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>What Unity does as the player exits: OnApplicationQuit, PlayerPrefs saved, exit token cancelled.</summary>
        public static void Shutdown()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || go.isAsset) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, "OnApplicationQuit");
                }
            }
            // No object is disabled or destroyed here, so OnDisable and OnDestroy never run at
            // exit in this stub. When Unity's player exits, it tears down the scene and sends
            // those messages after OnApplicationQuit.
            PlayerPrefs.Save();
            exitSource.Cancel();
        }

        /// <summary>For tests: destroys every object and clears the declarations, time and queues.</summary>
        public static void Reset()
        {
            // OnDestroy handlers may make new objects (a singleton's Instance made again): those go too.
            for (int pass = 0, any = 1; any > 0 && pass < 8; pass++)
            {
                any = 0;
                foreach (GameObject go in objects.ToArray())
                {
                    if (!go.destroyed && ReferenceEquals(go.transform.parent, null)) { DestroyNow(go); any++; }
                }
            }
            while (posted.TryDequeue(out _)) { }
            objects.Clear();
            updaters.Clear();
            lateUpdaters.Clear();
            pendingStart.Clear();
            awakeQueue.Clear();
            pendingDestroy.Clear();
            delayedDestroy.Clear();
            coroutines.Clear();
            scenes.Clear();
            prefabs.Clear();
            fieldValues.Clear();
            batchDepth = 0;
            quitRequested = false;
            exitSource = new CancellationTokenSource();
            SceneManager.Reset();
            Resources.Reset();
            Time.Reset();
            Input.Reset();
            Debug.Reset();
            Application.targetFrameRate = -1;
        }

        // ---- registry ----

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Register(MonoBehaviour b)
        {
            // In this stub only Update and LateUpdate are looked up, so FixedUpdate never runs.
            // Unity also calls FixedUpdate on every behaviour at each physics step.
            MethodInfo update = FindMessage(b.GetType(), "Update");
            if (update != null)
            {
                b.updateCall = MakeCall(b, update);
                updaters.Add(b);
            }
            MethodInfo lateUpdate = FindMessage(b.GetType(), "LateUpdate");
            if (lateUpdate != null)
            {
                b.lateUpdateCall = MakeCall(b, lateUpdate);
                lateUpdaters.Add(b);
            }
        }

        /// <summary>Live scene objects (not destroyed, not prefab templates), in creation order.</summary>
        internal static IEnumerable<GameObject> SceneObjects()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (!go.destroyed && !go.isAsset) yield return go;
            }
        }

        private static void Compact()
        {
            if (!objectsDirty) return;
            objectsDirty = false;
            objects.RemoveAll(go => go.destroyed);
            updaters.RemoveAll(b => b.destroyed);
            lateUpdaters.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        // ---- messages ----

        /// <summary>Within a batch (scene load, Instantiate) Awake/OnEnable wait until every object of the batch exists.</summary>
        internal static void BeginBatch() => batchDepth++;

        internal static void EndBatch()
        {
            if (--batchDepth > 0) return;
            batchDepth = 0;
            while (awakeQueue.Count > 0)
            {
                MonoBehaviour[] queued = awakeQueue.ToArray();
                awakeQueue.Clear();
                foreach (MonoBehaviour b in queued)
                {
                    b.awakeQueued = false;
                    if (!b.destroyed && b.gameObject.IsLive) DoAwaken(b);
                }
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            if (batchDepth > 0)
            {
                if (!b.awakeQueued && !b.awoken)
                {
                    b.awakeQueued = true;
                    awakeQueue.Add(b);
                }
                return;
            }
            DoAwaken(b);
        }

        private static void DoAwaken(MonoBehaviour b)
        {
            if (b.awoken || b.destroyed) return;
            b.awoken = true;
            Send(b, "Awake");
            if (!b.destroyed && b.enabled && b.gameObject.IsLive) Enable(b);
        }

        private static void Enable(MonoBehaviour b)
        {
            if (b.running) return;
            b.running = true;
            Send(b, "OnEnable");
            if (!b.started && !b.startQueued)
            {
                b.startQueued = true;
                pendingStart.Add(b);
            }
        }

        private static void Disable(MonoBehaviour b)
        {
            if (!b.running) return;
            b.running = false;
            Send(b, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.awoken || b.destroyed || !b.gameObject.IsLive) return;
            if (b.enabled) Enable(b);
            else Disable(b);
        }

        /// <summary>The object went live or stopped being live: Awake/OnEnable or OnDisable through its active children.</summary>
        internal static void ActivationChanged(GameObject go, bool live)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.destroyed) continue;
                if (live)
                {
                    if (!b.awoken) Awaken(b);
                    else if (b.enabled) Enable(b);
                }
                else
                {
                    Disable(b);
                    StopCoroutines(b, null);
                }
                if (live && !go.IsLive) return;
            }
            if (live && !go.IsLive) return;
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf && !child.destroyed) ActivationChanged(child.gameObject, live);
            }
        }

        private static void RunStarts()
        {
            if (pendingStart.Count == 0) return;
            MonoBehaviour[] list = pendingStart.ToArray();
            pendingStart.Clear();
            foreach (MonoBehaviour b in list)
            {
                if (b.destroyed || b.started) continue;
                if (!b.running)
                {
                    pendingStart.Add(b);
                    continue;
                }
                b.started = true;
                b.startQueued = false;
                Send(b, "Start");
            }
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo method = FindMessage(b.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(b, null);
                // In this stub any message that returns an IEnumerator, Awake included, is started
                // as a coroutine. Unity runs Start this way but does not run Awake as a coroutine.
                if (result is IEnumerator routine && !b.destroyed && b.gameObject.activeInHierarchy) StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static void Call(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static Action MakeCall(MonoBehaviour b, MethodInfo method)
        {
            if (method.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), b, method);
            return () => method.Invoke(b, null);
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!messageCache.TryGetValue(type, out Dictionary<string, MethodInfo> methods))
            {
                methods = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
                messageCache[type] = methods;
            }
            if (methods.TryGetValue(message, out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            methods[message] = found;
            return found;
        }

        // ---- coroutines ----

        /// <summary>How many coroutines have been started (the player tells by it whether a tap started work).</summary>
        public static int StartedCoroutines { get; private set; }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            StartedCoroutines++;
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) => co.done = true;

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines)
            {
                if (!co.done && ReferenceEquals(co.owner, owner) && (routine == null || ReferenceEquals(co.root, routine))) co.done = true;
            }
        }

        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = current;
                co.waitFrame = Time.frameCount;
                co.waitInEndOfFrame = InEndOfFrame;
                if (current is WaitForSeconds seconds) co.resumeTime = Time.time + seconds.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            object wait = co.wait;
            if (wait is WaitForEndOfFrame)
                return endOfFrame && (co.waitFrame < Time.frameCount || !co.waitInEndOfFrame);
            if (endOfFrame || co.waitFrame >= Time.frameCount) return false;
            if (wait is WaitForSeconds) return Time.time >= co.resumeTime;
            if (wait is AsyncOperation operation) return operation.isDone;
            if (wait is Coroutine other) return other.done;
            return true;
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            if (coroutines.Count == 0) return;
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.IsLive)
                {
                    co.done = true;
                    continue;
                }
                if (Ready(co, endOfFrame)) Step(co);
            }
            objectsDirty = true;
        }

        // ---- destroy ----

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            pendingDestroy.Add(obj);
        }

        internal static void DestroyLater(Object obj, float seconds)
        {
            delayedDestroy.Add(new KeyValuePair<float, Object>(Time.time + seconds, obj));
        }

        private static void ProcessDestroys()
        {
            for (int i = delayedDestroy.Count - 1; i >= 0; i--)
            {
                if (delayedDestroy[i].Key > Time.time) continue;
                Object obj = delayedDestroy[i].Value;
                delayedDestroy.RemoveAt(i);
                if (!obj.destroyed) DestroyAtEndOfFrame(obj);
            }
            while (pendingDestroy.Count > 0)
            {
                Object[] list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object obj in list) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.IsLive) ActivationChanged(go, false);
                    if (go.destroyed) return;
                    DestroyTree(go);
                    Transform parent = go.transform.parent;
                    if (!ReferenceEquals(parent, null)) parent.children.Remove(go.transform);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    if (component is MonoBehaviour b)
                    {
                        Disable(b);
                        StopCoroutines(b, null);
                        if (b.awoken) Send(b, "OnDestroy");
                    }
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    objectsDirty = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed)
                {
                    StopCoroutines(b, null);
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.destroyed = true;
            }
            go.destroyed = true;
            objectsDirty = true;
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
        }
    }
}
