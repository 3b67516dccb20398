// Stand-in for Firebase.Extensions.TaskExtension (Firebase Unity SDK), written from the game's calls.
using System;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        /// <summary>Runs the continuation on the engine's main thread once the task ends; the returned task ends after it.</summary>
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            var done = new TaskCompletionSource<bool>();
            task.ContinueWith(finished => UnityEngine.Headless.Engine.Post(() =>
            {
                try
                {
                    continuation(finished);
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }));
            return done.Task;
        }
    }
}
