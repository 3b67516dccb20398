/*
 * Forwards actions to the UnityMainThreadDispatcher queue through a singleton instance and offers
 * a static shortcut for callers.
 */
using System;

public class MainThreadDispatcher : Singleton<MainThreadDispatcher>
{
    protected override void Awake()
    {
        base.Awake();
    }

    public void Enqueue(Action action)
    {
        UnityMainThreadDispatcher.Enqueue(action);
    }

    public static void EnqueueToMainThread(Action action)
    {
        Instance.Enqueue(action);
    }
}
