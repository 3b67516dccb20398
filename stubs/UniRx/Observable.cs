// Stand-in for UniRx Observable (factories and operators), ObservableExtensions.Subscribe and UniRx.Operators (UniRx), written from the game's calls.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UniRx.Operators;
using UnityEngine;

namespace UniRx
{
    public static class Observable
    {
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe) => new CreateObservable<T>(subscribe);

        /// <summary>Counts 0, 1, 2 ... once per period of the engine's (scaled) time, on the main thread.</summary>
        public static IObservable<long> Interval(TimeSpan period) => Create<long>(observer =>
        {
            float step = (float)period.TotalSeconds;
            float elapsed = 0f;
            long count = 0;
            return ObservableTicker.Add(deltaTime =>
            {
                elapsed += deltaTime;
                while (elapsed >= step)
                {
                    elapsed -= step;
                    observer.OnNext(count++);
                    if (step <= 0f) break;
                }
            });
        });

        /// <summary>
        /// Here, as in Select, TakeWhile and CombineLatest, an exception thrown by the predicate or
        /// selector rises to whoever called OnNext; UniRx's operators catch it, send it to OnError
        /// and end the subscription.
        /// </summary>
        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate) => Create<T>(observer =>
            source.Subscribe(new AnonymousObserver<T>(x => { if (predicate(x)) observer.OnNext(x); }, observer.OnError, observer.OnCompleted)));

        public static IObservable<TR> Select<T, TR>(this IObservable<T> source, Func<T, TR> selector) => Create<TR>(observer =>
            source.Subscribe(new AnonymousObserver<T>(x => observer.OnNext(selector(x)), observer.OnError, observer.OnCompleted)));

        /// <summary>
        /// A negative count acts like zero in this stub, whereas UniRx's Skip throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static IObservable<T> Skip<T>(this IObservable<T> source, int count) => Create<T>(observer =>
        {
            int left = count;
            return source.Subscribe(new AnonymousObserver<T>(x => { if (left > 0) left--; else observer.OnNext(x); }, observer.OnError, observer.OnCompleted));
        });

        public static IObservable<T> TakeWhile<T>(this IObservable<T> source, Func<T, bool> predicate) => Create<T>(observer =>
            source.Subscribe(new AnonymousObserver<T>(x => { if (predicate(x)) observer.OnNext(x); else observer.OnCompleted(); }, observer.OnError, observer.OnCompleted)));

        public static IObservable<T> DistinctUntilChanged<T>(this IObservable<T> source) => Create<T>(observer =>
        {
            bool hasLast = false;
            T last = default(T);
            return source.Subscribe(new AnonymousObserver<T>(x =>
            {
                if (hasLast && EqualityComparer<T>.Default.Equals(last, x)) return;
                hasLast = true;
                last = x;
                observer.OnNext(x);
            }, observer.OnError, observer.OnCompleted));
        });

        public static IObservable<T> StartWith<T>(this IObservable<T> source, T value) => Create<T>(observer =>
        {
            observer.OnNext(value);
            return source.Subscribe(observer);
        });

        public static IObservable<T> Merge<T>(this IObservable<T> first, IObservable<T> second) => Create<T>(observer =>
        {
            int running = 2;
            Action done = () => { if (--running == 0) observer.OnCompleted(); };
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(first.Subscribe(new AnonymousObserver<T>(observer.OnNext, observer.OnError, done)));
            subscriptions.Add(second.Subscribe(new AnonymousObserver<T>(observer.OnNext, observer.OnError, done)));
            return subscriptions;
        });

        /// <summary>Once both sides have a value, emits the selector's result on each new value of either.</summary>
        public static IObservable<TR> CombineLatest<TL, TRight, TR>(this IObservable<TL> left, IObservable<TRight> right, Func<TL, TRight, TR> selector) => Create<TR>(observer =>
        {
            bool hasLeft = false, hasRight = false;
            TL l = default(TL);
            TRight r = default(TRight);
            int running = 2;
            Action done = () => { if (--running == 0) observer.OnCompleted(); };
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(left.Subscribe(new AnonymousObserver<TL>(x =>
            {
                l = x;
                hasLeft = true;
                if (hasRight) observer.OnNext(selector(l, r));
            }, observer.OnError, done)));
            subscriptions.Add(right.Subscribe(new AnonymousObserver<TRight>(x =>
            {
                r = x;
                hasRight = true;
                if (hasLeft) observer.OnNext(selector(l, r));
            }, observer.OnError, done)));
            return subscriptions;
        });
    }

    public static class ObservableExtensions
    {
        static readonly Action<Exception> Throw = e => ExceptionDispatchInfo.Capture(e).Throw();

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) =>
            source.Subscribe(new AnonymousObserver<T>(onNext, Throw, () => { }));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted) =>
            source.Subscribe(new AnonymousObserver<T>(onNext, Throw, onCompleted));
    }

    internal sealed class AnonymousObserver<T> : IObserver<T>
    {
        readonly Action<T> onNext;
        readonly Action<Exception> onError;
        readonly Action onCompleted;

        internal AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            this.onNext = onNext;
            this.onError = onError;
            this.onCompleted = onCompleted;
        }

        public void OnNext(T value) => onNext(value);
        public void OnError(Exception error) => onError(error);
        public void OnCompleted() => onCompleted();
    }
}

namespace UniRx.Operators
{
    /// <summary>Observable.Create: each subscriber gets a guarded observer that stops and detaches at completion or error.</summary>
    public sealed class CreateObservable<T> : IObservable<T>
    {
        readonly Func<IObserver<T>, IDisposable> subscribe;

        public CreateObservable(Func<IObserver<T>, IDisposable> subscribe)
        {
            this.subscribe = subscribe;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var detach = new AutoDetachObserver(observer);
            detach.SetResource(subscribe(detach));
            return detach;
        }

        sealed class AutoDetachObserver : IObserver<T>, IDisposable
        {
            readonly IObserver<T> observer;
            IDisposable resource;
            bool stopped;
            bool disposed;

            internal AutoDetachObserver(IObserver<T> observer)
            {
                this.observer = observer;
            }

            internal void SetResource(IDisposable value)
            {
                if (disposed) value?.Dispose();
                else resource = value;
            }

            public void OnNext(T value)
            {
                if (!stopped) observer.OnNext(value);
            }

            public void OnError(Exception error)
            {
                if (stopped) return;
                stopped = true;
                try { observer.OnError(error); } finally { Dispose(); }
            }

            public void OnCompleted()
            {
                if (stopped) return;
                stopped = true;
                try { observer.OnCompleted(); } finally { Dispose(); }
            }

            public void Dispose()
            {
                stopped = true;
                if (disposed) return;
                disposed = true;
                resource?.Dispose();
                resource = null;
            }
        }
    }

    /// <summary>Runs the per-frame work of time-based observables on a hidden object kept across scenes.</summary>
    internal sealed class ObservableTicker : MonoBehaviour
    {
        static ObservableTicker instance;
        readonly List<Action<float>> ticks = new List<Action<float>>();

        internal static IDisposable Add(Action<float> tick)
        {
            if (instance == null)
            {
                var go = new GameObject("[UniRx]");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ObservableTicker>();
            }
            ObservableTicker owner = instance;
            owner.ticks.Add(tick);
            return Disposable.Create(() => owner.ticks.Remove(tick));
        }

        void Update()
        {
            foreach (Action<float> tick in ticks.ToArray())
                if (ticks.Contains(tick)) tick(Time.deltaTime);
        }
    }
}
