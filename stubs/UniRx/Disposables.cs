// Stand-in for UniRx Disposable, CompositeDisposable and DisposableExtensions.AddTo (UniRx), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UniRx
{
    public static class Disposable
    {
        public static readonly IDisposable Empty = new AnonymousDisposable(null);

        /// <summary>Runs the action on the first Dispose only.</summary>
        public static IDisposable Create(Action disposeAction) => new AnonymousDisposable(disposeAction);

        sealed class AnonymousDisposable : IDisposable
        {
            Action action;

            /// <summary>
            /// A null action is accepted here and Dispose then does nothing, whereas UniRx's
            /// Disposable.Create throws ArgumentNullException for a null action.
            /// </summary>
            internal AnonymousDisposable(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                Action a = action;
                action = null;
                a?.Invoke();
            }
        }
    }

    /// <summary>A group of disposables; Clear disposes and forgets them, Dispose also disposes any added later.</summary>
    public sealed class CompositeDisposable : ICollection<IDisposable>, IDisposable
    {
        readonly List<IDisposable> items = new List<IDisposable>();
        bool disposed;

        public void Add(IDisposable item)
        {
            // A null item is skipped in this stub, whereas UniRx's CompositeDisposable.Add throws
            // ArgumentNullException.
            if (item == null) return;
            if (disposed) item.Dispose();
            else items.Add(item);
        }

        public void Clear()
        {
            IDisposable[] all = items.ToArray();
            items.Clear();
            foreach (IDisposable item in all) item.Dispose();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Clear();
        }

        public int Count => items.Count;
        public bool IsReadOnly => false;
        public bool Contains(IDisposable item) => items.Contains(item);
        public void CopyTo(IDisposable[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        public bool Remove(IDisposable item)
        {
            if (!items.Remove(item)) return false;
            item.Dispose();
            return true;
        }

        public IEnumerator<IDisposable> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public static class DisposableExtensions
    {
        public static T AddTo<T>(this T disposable, ICollection<IDisposable> container) where T : IDisposable
        {
            container.Add(disposable);
            return disposable;
        }
    }
}
