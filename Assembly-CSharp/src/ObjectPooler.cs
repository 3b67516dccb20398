/*
 * Pools components of type T in per-key queues of inactive instances, with a cache of prefabs
 * loaded through BundleManager under the same key. A key is prePath plus the requested name, and
 * every instance is renamed to its key because Put files objects by gameObject.name. The Get
 * variants dequeue an idle instance or instantiate one from the cached or freshly loaded prefab;
 * the coroutine variants load asynchronously and spread instantiation over frames. A set of queued
 * objects makes a repeated Put of the same object a no-op. Most methods take _threadLocker; nested
 * locking through Put works because C# locks are reentrant.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;


public sealed class ObjectPooler<T> where T : MonoBehaviour, new()
{
    private readonly object _threadLocker;
    	
    /// <summary>
    /// Queues of idle instances keyed by the prefixed name, which also equals each instance's
    /// gameObject.name.
    /// </summary>
    private Dictionary<string, Queue<T>> _poolManager;
    /// <summary>
    /// Prefab cache using the same keys; Clear does not empty it, so prefabs stay loaded.
    /// </summary>
    Dictionary<string, GameObject> resources;
    /// <summary>
    /// Every object currently sitting in a queue; each dequeue removes it and Put refuses objects
    /// already present.
    /// </summary>
    private HashSet<T> pooledObjects;
    
    private Transform parent;
    /// <summary>
    /// Null with the parameterless constructor; string concatenation treats null as empty, so keys
    /// are then the bare names.
    /// </summary>
    private string prePath;
    
    public ObjectPooler()
    {
        _poolManager = new Dictionary<string, Queue<T>>();
        resources = new Dictionary<string, GameObject>();
        pooledObjects = new HashSet<T>();
        _threadLocker = new object();
    }
   
    public ObjectPooler(string prePath)
    {
        _poolManager = new Dictionary<string, Queue<T>>();
        resources = new Dictionary<string, GameObject>();
        pooledObjects = new HashSet<T>();
        _threadLocker = new object();
        this.prePath = prePath;
    }

    /// <summary>
    /// Always adds num new instances regardless of what is queued. Example: two calls with num 5
    /// leave 10 idle objects.
    /// </summary>
    public void PreLoad(string name, int num, Transform parent)
    {
        this.parent = parent;
        
        lock (_threadLocker)
        {
            name = prePath + name;

            if (!resources.ContainsKey(name))
            {
                GameObject go = BundleManager.Load(name) as GameObject;
                resources.Add(name, go);
            }

            for (int i = 0; i < num; i++)
            {
                GameObject go = Object.Instantiate(resources[name], parent);
                // Renaming to the key makes Put file the instance under the same queue that Get
                // reads.
                go.name = name;
                go.SetActive(false);
                // Put locks _threadLocker again while it is already held, which works because
                // Monitor locks are reentrant.
                Put(go.GetComponent<T>());
            }
        }
    }

    /// <summary>
    /// Tops the queue up to targetCount instead of adding a fixed number, creating one instance per
    /// frame.
    /// </summary>
    public IEnumerator PreLoadAsync(string name, int targetCount, Transform parent)
    {
        // An empty name or a count of zero or less creates nothing.
        if (string.IsNullOrEmpty(name) || targetCount <= 0)
            yield break;

        this.parent = parent;
        var resourceName = prePath + name;
        GameObject prefab = null;
        lock (_threadLocker)
        {
            resources.TryGetValue(resourceName, out prefab);
        }

        if (prefab == null)
        {
            // The callback assigns the loaded prefab; the coroutine resumes only after the load
            // finishes.
            yield return BundleManager.LoadGameObjectAsync(resourceName, asset => prefab = asset);
            if (prefab == null)
            {
                Debug.LogError("[ObjectPooler] Prefab not found while preloading: " + resourceName);
                yield break;
            }

            lock (_threadLocker)
            {
                // Another coroutine may have cached this key during the yield; the cached prefab
                // is kept so each key maps to one prefab.
                if (resources.TryGetValue(resourceName, out var cachedPrefab))
                    prefab = cachedPrefab;
                else
                    resources.Add(resourceName, prefab);
            }
        }

        int existingCount;
        lock (_threadLocker)
        {
            // Counts only idle queued instances, not ones handed out. Example: 3 queued and target
            // 5 creates 2.
            existingCount = _poolManager.TryGetValue(resourceName, out var queue) ? queue.Count : 0;
        }

        // existingCount is read once, so objects queued or taken by others during the yields are
        // not re-checked.
        for (var index = existingCount; index < targetCount; index++)
        {
            var instance = Object.Instantiate(prefab, parent);
            var pooledObject = instance.GetComponent<T>();
            // A prefab without T destroys this instance and stops; instances created in earlier
            // iterations stay pooled.
            if (pooledObject == null)
            {
                Debug.LogError("[ObjectPooler] Component " + typeof(T).Name + " not found on prefab: " + resourceName);
                Object.Destroy(instance);
                yield break;
            }

            instance.name = resourceName;
            instance.SetActive(false);
            Put(pooledObject);
            yield return null;
        }
    }

    /// <summary>
    /// Destroys only queued instances; objects handed out earlier survive and a later Put for them
    /// starts a new queue. Runs without the lock.
    /// </summary>
    public void Clear()
    {
        foreach (KeyValuePair<string, Queue<T>> kvp in _poolManager)
        {
            foreach (T item in kvp.Value)
            {
                // Unity's overloaded null check also skips instances already destroyed elsewhere.
                if (item != null)
                    Object.Destroy(item.gameObject);
            }
        }

        _poolManager.Clear();
        pooledObjects.Clear();
    }
    
    //check has resource
    public bool Has(string name)
    {
        // True once a queue exists for the key, even if it is empty, because Get keeps emptied
        // queues.
        return _poolManager.ContainsKey(prePath + name);
    }

    public T Get(string name)
    {
        // Uses no parent, unit scale and world position zero.
        return Get(name, null, Vector3.one, Vector3.zero, false);
    }

    /// <summary>
    /// Leaves scale and position as they were when the instance was pooled or instantiated.
    /// </summary>
    public T Get(string name, Transform parent)
    {
        name = prePath + name;

        lock (_threadLocker)
        {
            T obj = default(T);

            if (_poolManager.TryGetValue(name, out Queue<T> queue) && queue.Count > 0)
            {
                obj = queue.Dequeue();
                pooledObjects.Remove(obj);
            }
        
            // An empty or missing queue falls through to instantiating from the prefab, loading
            // and caching it first if needed.
            if (obj == null)//no resources then create resources
            {
                if (!resources.TryGetValue(name, out GameObject go))
                {
                    go = BundleManager.Load(name) as GameObject;
                    resources.Add(name, go);
                }

                obj = Object.Instantiate(go, parent).GetComponent<T>();
            }
            
            obj.gameObject.name = name;
            obj.gameObject.SetActive(true);
            // Pooled instances may sit under another parent, so reparenting is needed even though
            // new ones were instantiated under parent.
            obj.transform.SetParent(parent);

            return obj;
        }
        
    }

    /// <summary>
    /// Only hands out idle instances; it never loads or instantiates, returning false when the
    /// queue is empty or missing.
    /// </summary>
    public bool TryGet(string name, Transform parent, out T returnValue)
    {
        var key = prePath + name;
        returnValue = default;

        lock (_threadLocker)
        {
            if (_poolManager.TryGetValue(key, out var queue) && queue.Count > 0)
            {
                returnValue = queue.Dequeue();
                pooledObjects.Remove(returnValue);
            }
        }

        if (returnValue == null)
            return false;

        returnValue.gameObject.name = key;
        // Reparents before activating, the reverse of Get's order.
        returnValue.transform.SetParent(parent);
        returnValue.gameObject.SetActive(true);
        return true;
    }

    public T Get(string name, Transform parent, Vector3 scale, Vector3 position, bool relativeLocal = false)
    {
        name = prePath + name;
        lock (_threadLocker)
        {
            T obj = default(T);

            if (_poolManager.TryGetValue(name, out Queue<T> queue) && queue.Count > 0)
            {
                obj = queue.Dequeue();
                pooledObjects.Remove(obj);
            }

            if (obj == null)//no resources then create resources
            {
                if (!resources.TryGetValue(name, out GameObject go))
                {
                    go = BundleManager.Load(name) as GameObject;
                    resources.Add(name, go);
                }

                obj = Object.Instantiate(go, parent).GetComponent<T>();
            }

            obj.gameObject.name = name;
            obj.gameObject.SetActive(true);
            obj.transform.SetParent(parent);
            // Scale is applied as local scale; the position is world or local depending on
            // relativeLocal.
            obj.transform.localScale = scale;
            
            if (relativeLocal)
                obj.transform.localPosition = position;
            else
                obj.transform.position = position;

            return obj;
        }
    }

    /// <summary>
    /// Coroutine version of the full Get; the result reaches the callback, which gets default(T)
    /// when loading fails or T is missing.
    /// </summary>
    public IEnumerator GetASync(string name, Transform parent, Vector3 scale, Vector3 position, bool relativeLocal,
        UnityAction<T> callback)
    {
        name = prePath + name;
        
        var obj = default(T);
        
        lock (_threadLocker)
        {
            if (_poolManager.TryGetValue(name, out var queue) && queue.Count > 0)
            {
                obj = queue.Dequeue();
                pooledObjects.Remove(obj);
            }
        }

        if (obj == null)//no resources then create resources
        {
            // Checked outside the lock; a concurrent load of the same key is resolved by the
            // re-check after the yield.
            if (!resources.ContainsKey(name))//no keep find or load from bundle and cache
            {
                GameObject go = null;
                yield return BundleManager.LoadGameObjectAsync(name, asset => go = asset);
                if (go == null)
                {
                    Debug.LogError("[ObjectPooler] Prefab not found: " + name);
                    callback?.Invoke(default(T));
                    yield break;
                }

                lock (_threadLocker)
                {
                    // Another coroutine may have cached the key meanwhile; the first cached prefab
                    // stays, while this call still instantiates from the one it loaded.
                    if (!resources.ContainsKey(name))
                        resources.Add(name, go);
                }

                obj = Object.Instantiate(go, parent).GetComponent<T>();
            }
            else
            {
                obj = Object.Instantiate(resources[name], parent).GetComponent<T>();
            }
        }

        // GetComponent returns null when the prefab lacks T, which is reported here before any
        // property access.
        if (obj == null)
        {
            Debug.LogError("[ObjectPooler] Component " + typeof(T).Name + " not found on prefab: " + name);
            callback?.Invoke(default(T));
            yield break;
        }

        obj.gameObject.name = name;
        obj.gameObject.SetActive(true);
        obj.transform.SetParent(parent);
        obj.transform.localScale = scale;
            
        if (relativeLocal)
            obj.transform.localPosition = position;
        else
            obj.transform.position = position;

        callback?.Invoke(obj);//finish
    }
    
    /// <summary>
    /// Number of distinct keys, not of pooled instances.
    /// </summary>
    public int Count()
    {
        return _poolManager.Count;
    }
    
    /// <summary>
    /// Does not deactivate or reparent the object; the preload paths deactivate before calling it.
    /// </summary>
    public void Put(T obj)
    {
        if (obj == null)
            return;

        lock (_threadLocker)
        {
            // A second Put of an object already queued is ignored, so it cannot be handed out
            // twice.
            if (!pooledObjects.Add(obj))
                return;

            // Filed under the current gameObject.name, so an object renamed after Get goes to a
            // different queue.
            if (_poolManager.TryGetValue(obj.gameObject.name, out Queue<T> queue))
            {
                queue.Enqueue(obj);
            }
            else
            {
                var newQueue = new Queue<T>();
                newQueue.Enqueue(obj);
                _poolManager.Add(obj.gameObject.name, newQueue);
            }
        }
    }

    //Get Object with key and remove object from queue
    public T GetRemove(string key)
    {
        var obj = default(T);
        if (_poolManager.TryGetValue(key, out Queue<T> queue))
        {
            if (queue.Count > 0)
            {
                obj = queue.Dequeue();
                pooledObjects.Remove(obj);
            }

            // Removes the queue once it is empty, including when it was already empty, so Has then
            // returns false.
            if (queue.Count == 0)
            {
                _poolManager.Remove(key);
            }
        }

        return obj;
    }
}
