// Stand-in for UnityEngine coroutine types and yield instructions (Unity engine), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal bool waitInEndOfFrame;
        internal float resumeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            stack.Push(root);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>There is no physics step here: resumes on the next frame.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>Runs as a nested routine: the coroutine waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                bool waiting = Time.realtimeSinceStartupAsDouble < until;
                if (!waiting) until = -1;
                return waiting;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>
    /// An operation that finishes later. Other stand-ins finish it with Complete() (on the main thread,
    /// e.g. through Engine.Post) and may report progress with SetProgress().
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool done;
        private float progressValue;
        private Action<AsyncOperation> completedHandlers;

        public bool isDone => done;

        public float progress => done ? 1f : progressValue;

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        /// <summary>A handler added after the operation finished is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done) value?.Invoke(this);
                else completedHandlers += value;
            }
            remove { completedHandlers -= value; }
        }

        protected internal void SetProgress(float value) { progressValue = value; }

        protected internal void Complete()
        {
            if (done) return;
            progressValue = 1f;
            done = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }
}
