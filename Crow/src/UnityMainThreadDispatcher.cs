#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Thread-safe queue for executing Unity API calls on the main thread.
/// Use this when accessing Unity APIs from background threads.
///
/// Uses a LOCAL drain buffer: Update() moves _executionQueue into a buffer under lock, then iterates
/// it WITHOUT the lock held. This has two properties:
///   1. Enqueue() callers never block for the duration of callback execution (minimizes lock contention)
///   2. Exceptions in one callback don't destroy the rest of the queue (each callback is individually try/caught)
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> _executionQueue = new Queue<Action>();
    /// <summary>
    /// Reused every frame to avoid allocating. It is touched only from Update on the main thread,
    /// so it needs no lock.
    /// </summary>
    private static readonly List<Action> _drainBuffer = new List<Action>(32);
    private static readonly object _lock = new object();
    private static UnityMainThreadDispatcher? _instance;

    public static UnityMainThreadDispatcher Instance
    {
        get
        {
            if (_instance == null)
            {
                EnsureExists();
            }
            return _instance!;
        }
    }

    /// <summary>
    /// Auto-spawn the dispatcher on game launch so callers never hit a null
    /// Instance before any other script has touched it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void EnsureExists()
    {
        // Skips creation when a dispatcher already exists, for example one placed in a scene whose
        // Awake has run.
        if (_instance != null) return;

        var go = new GameObject("[UnityMainThreadDispatcher]");
        // AddComponent runs Awake immediately, which already assigns _instance to this same
        // component.
        _instance = go.AddComponent<UnityMainThreadDispatcher>();
        DontDestroyOnLoad(go);
    }

    private void Awake()
    {
        // Only the first instance survives; any later copy, such as one in a reloaded scene,
        // destroys itself.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        // Drain the queue atomically: move pending items into the local buffer, then execute without the lock held.
        // New Enqueue() calls can proceed immediately without waiting for our callbacks to finish.
        lock (_lock)
        {
            // Actions enqueued after the lock is released wait for the next frame. That includes
            // actions enqueued by the callbacks run below.
            while (_executionQueue.Count > 0)
                _drainBuffer.Add(_executionQueue.Dequeue());
        }

        // Execute outside the lock — each callback is isolated so an exception in one doesn't kill the rest
        for (int i = 0; i < _drainBuffer.Count; i++)
        {
            try
            {
                _drainBuffer[i]?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        // Always reached because every callback's exception is caught, so nothing runs twice.
        _drainBuffer.Clear();
    }

    /// <summary>
    /// Queue an action to execute on the main thread during the next Update() call.
    /// Safe to call from any background thread.
    /// </summary>
    public static void Enqueue(Action? action)
    {
        if (action == null) return;
        lock (_lock)
        {
            _executionQueue.Enqueue(action);
        }
    }

    /// <summary>
    /// Queue a coroutine to execute on the main thread. Convenience for callers that need Unity's
    /// StartCoroutine API (WaitForSeconds, WaitUntil, etc.) from a background thread.
    /// Safe to call from any background thread.
    /// </summary>
    public static void EnqueueCoroutine(IEnumerator coroutine)
    {
        // The coroutine starts on the next Update, not at call time. It runs on the persistent
        // dispatcher object, so it outlives scene loads.
        Enqueue(() => { Instance.StartCoroutine(coroutine); });
    }
}
