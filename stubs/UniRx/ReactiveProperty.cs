// Stand-in for UniRx ReactiveProperty<T> and its int/long/double forms (UniRx), written from the game's calls.
using System;
using System.Collections.Generic;

namespace UniRx
{
    /// <summary>A value that pushes itself to each new subscriber, then every change. Unity serializes its value.</summary>
    [Serializable]
    public class ReactiveProperty<T> : IObservable<T>, IDisposable
    {
        readonly ObserverList<T> observers = new ObserverList<T>();
        [UnityEngine.SerializeField] T value;
        bool disposed;

        public ReactiveProperty() : this(default(T)) { }

        public ReactiveProperty(T initialValue)
        {
            value = initialValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (!disposed) observers.OnNext(value);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (disposed)
            {
                observer.OnCompleted();
                return Disposable.Empty;
            }
            IDisposable subscription = observers.Add(observer);
            observer.OnNext(value);
            return subscription;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            observers.OnCompleted();
        }

        public override string ToString() => value == null ? "null" : value.ToString();
    }

    [Serializable]
    public class IntReactiveProperty : ReactiveProperty<int>
    {
        public IntReactiveProperty() { }
        public IntReactiveProperty(int initialValue) : base(initialValue) { }
    }

    [Serializable]
    public class LongReactiveProperty : ReactiveProperty<long>
    {
        public LongReactiveProperty() { }
        public LongReactiveProperty(long initialValue) : base(initialValue) { }
    }

    [Serializable]
    public class DoubleReactiveProperty : ReactiveProperty<double>
    {
        public DoubleReactiveProperty() { }
        public DoubleReactiveProperty(double initialValue) : base(initialValue) { }
    }

    /// <summary>The observers of a source; notifications go to a snapshot so handlers may (un)subscribe.</summary>
    internal sealed class ObserverList<T>
    {
        readonly List<IObserver<T>> list = new List<IObserver<T>>();

        internal IDisposable Add(IObserver<T> observer)
        {
            list.Add(observer);
            return Disposable.Create(() => list.Remove(observer));
        }

        internal void OnNext(T value)
        {
            foreach (IObserver<T> observer in list.ToArray()) observer.OnNext(value);
        }

        internal void OnCompleted()
        {
            IObserver<T>[] all = list.ToArray();
            list.Clear();
            foreach (IObserver<T> observer in all) observer.OnCompleted();
        }
    }
}
