// Stand-in for UnityEngine.UnitySynchronizationContext (Unity engine): the main thread's context; work posted to it runs at the start of the next frame.
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        // Named as in Unity: the game compares it with the calling thread to tell the main thread.
        private readonly int m_MainThreadID = Thread.CurrentThread.ManagedThreadId;

        public override void Post(SendOrPostCallback callback, object state)
        {
            Headless.Engine.Post(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_MainThreadID)
            {
                callback(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Headless.Engine.Post(() => { try { callback(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
