using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Be aware this will not prevent a non singleton constructor
///   such as `T myT = new T();`
/// To prevent that, add `protected T () {}` to your singleton class.
/// 
/// As a note, this is made as MonoBehaviour because we need Coroutines.
/// </summary>
public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            // Unity's == treats a destroyed component as null, so a destroyed instance is looked
            // up again or recreated.
            if (_instance == null)
            {
                _instance = FindFirstObjectByType<T>();
                if (_instance == null)
                {
                    // Created on demand when none is in the scene, and named after the concrete
                    // type.
                    _instance = new GameObject().AddComponent<T>();
                    _instance.gameObject.name = _instance.GetType().FullName;
                }
            }

            return _instance;
        }
    }

    public static T I => Instance;

    // Awake is called automatically after the object is actived.
    protected virtual void Awake()
    {
        if (_instance == null)
        {
            _instance = this as T;
        }
        else if (_instance != this)
        {
            // Destroys the whole duplicate GameObject, including any other components on it.
            Destroy(base.gameObject);
        }
    }

    /// <summary>
    /// Never creates an instance, unlike Instance.
    /// </summary>
    public static bool HasInstance => !IsDestroyed;

    public static bool IsDestroyed => _instance == null;

    protected virtual void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    protected virtual void OnApplicationQuit()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    protected Singleton()
    {
    }
}
