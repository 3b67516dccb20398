// Stand-in for UnityEngine.GameObject (Unity engine), written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.Headless;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        /// <summary>A prefab template (Resources, bundles): not in any scene, gets no messages.</summary>
        internal bool isAsset;
        private readonly Transform ownTransform;
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            Engine.BeginBatch();
            try
            {
                foreach (Type type in components) AddComponent(type);
            }
            finally
            {
                Engine.EndBatch();
            }
        }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            // In this stub every object gets a RectTransform. In Unity a new GameObject gets a
            // plain Transform, and a RectTransform comes only with UI components.
            ownTransform = new RectTransform();
            ownTransform.gameObject = this;
            this.components.Add(ownTransform);
            if (!asset)
            {
                sceneHandle = SceneManager.ActiveHandle;
                Engine.Register(this);
            }
        }

        public Transform transform => ownTransform;

        public GameObject gameObject => this;

        /// <summary>
        /// In this stub any int is accepted. Unity's layer setter allows only 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (!active || destroyed) return false;
                Transform parent = ownTransform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>In a scene and active in the hierarchy: the state in which components get their messages.</summary>
        internal bool IsLive => !isAsset && activeInHierarchy;

        public Scene scene => new Scene(ownTransform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool wasLive = IsLive;
            active = value;
            bool nowLive = IsLive;
            if (wasLive != nowLive) Engine.ActivationChanged(this, nowLive);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0)
                {
                    if (go.name == name) return go;
                }
                else if (ReferenceEquals(go.transform.parent, null))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (slash < 0)
                    {
                        if (go.name == path) return go;
                        continue;
                    }
                    if (path.Substring(0, slash) != go.name) continue;
                    Transform found = go.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
            }
            return null;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ownTransform;
            if (componentType.IsAbstract)
            {
                Debug.LogError("Cannot add component of abstract type " + componentType.Name);
                return null;
            }
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type requiredType in required.Types)
                {
                    if (GetComponent(requiredType) == null) AddComponent(requiredType);
                }
            }
            // DisallowMultipleComponent is not checked in this stub, so a second copy of such a
            // type is added. Unity refuses to add it and logs an error.
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            return component;
        }

        /// <summary>Puts a new component on this object and gives it Awake/OnEnable if the object is live.</summary>
        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Register(behaviour);
                if (IsLive) Engine.Awaken(behaviour);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(ownTransform, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(ownTransform, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            T[] found = GetComponentsInParent<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = ownTransform; !ReferenceEquals(t, null); t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components)
                {
                    if (!c.destroyed && c is T match) found.Add(match);
                }
            }
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
            {
                if (!c.destroyed && c is T match)
                {
                    found.Add(match);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in t.children)
            {
                Collect(child, includeInactive, found, firstOnly);
                if (firstOnly && found.Count > 0) return;
            }
        }
    }
}
