// Stand-in for UniRx (the old API with its own IObservable/IObserver): the core types the game uses —
// Subject, Unit, CompositeDisposable, the Subscribe overloads called and AddTo.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace UniRx
{
    public interface IObservable<out T>
    {
        IDisposable Subscribe(IObserver<T> observer);
    }

    public interface IObserver<in T>
    {
        void OnCompleted();
        void OnError(Exception error);
        void OnNext(T value);
    }

    public struct Unit
    {
        public static readonly Unit Default = new Unit();
    }

    public sealed class Subject<T> : IObserver<T>, IObservable<T>
    {
        private readonly object gate = new object();
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();
        private bool isStopped;
        private Exception lastError;

        public void OnNext(T value)
        {
            IObserver<T>[] current;
            lock (gate)
            {
                if (isStopped) return;
                current = observers.ToArray();
            }
            foreach (var o in current) o.OnNext(value);
        }

        public void OnError(Exception error)
        {
            if (error == null) throw new ArgumentNullException("error");
            IObserver<T>[] current;
            lock (gate)
            {
                if (isStopped) return;
                isStopped = true;
                lastError = error;
                current = observers.ToArray();
                observers.Clear();
            }
            foreach (var o in current) o.OnError(error);
        }

        public void OnCompleted()
        {
            IObserver<T>[] current;
            lock (gate)
            {
                if (isStopped) return;
                isStopped = true;
                current = observers.ToArray();
                observers.Clear();
            }
            foreach (var o in current) o.OnCompleted();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null) throw new ArgumentNullException("observer");
            Exception ex;
            lock (gate)
            {
                if (!isStopped)
                {
                    observers.Add(observer);
                    return Disposable.Create(() => { lock (gate) observers.Remove(observer); });
                }
                ex = lastError;
            }
            // A finished subject replays its end to late subscribers.
            if (ex != null) observer.OnError(ex);
            else observer.OnCompleted();
            return Disposable.Empty;
        }
    }

    internal static class Disposable
    {
        public static readonly IDisposable Empty = new AnonymousDisposable(null);

        public static IDisposable Create(Action dispose)
        {
            return new AnonymousDisposable(dispose);
        }

        private sealed class AnonymousDisposable : IDisposable
        {
            private Action dispose;

            public AnonymousDisposable(Action dispose)
            {
                this.dispose = dispose;
            }

            public void Dispose()
            {
                var d = System.Threading.Interlocked.Exchange(ref dispose, null);
                if (d != null) d();
            }
        }
    }

    public sealed class CompositeDisposable : IDisposable
    {
        private readonly object gate = new object();
        private List<IDisposable> disposables = new List<IDisposable>();

        /// <summary>Adding to a disposed group disposes the item at once.</summary>
        public void Add(IDisposable item)
        {
            if (item == null) throw new ArgumentNullException("item");
            lock (gate)
            {
                if (disposables != null)
                {
                    disposables.Add(item);
                    return;
                }
            }
            item.Dispose();
        }

        public void Dispose()
        {
            List<IDisposable> current;
            lock (gate)
            {
                current = disposables;
                disposables = null;
            }
            if (current == null) return;
            foreach (var d in current) d.Dispose();
        }
    }

    public static class DisposableExtensions
    {
        public static T AddTo<T>(this T disposable, CompositeDisposable container) where T : IDisposable
        {
            // A null container gives a NullReferenceException here, where UniRx throws
            // ArgumentNullException.
            container.Add(disposable);
            return disposable;
        }
    }

    public static class ObservableExtensions
    {
        // As UniRx: an error with no onError handler is rethrown.
        private static readonly Action<Exception> Throw = ex => ExceptionDispatchInfo.Capture(ex).Throw();
        private static readonly Action Nop = () => { };

        public static IDisposable Subscribe<T>(this IObservable<T> source)
        {
            return source.Subscribe(new AnonymousObserver<T>(_ => { }, Throw, Nop));
        }

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
        {
            return source.Subscribe(new AnonymousObserver<T>(onNext, Throw, Nop));
        }

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError)
        {
            return source.Subscribe(new AnonymousObserver<T>(onNext, onError, Nop));
        }

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted)
        {
            return source.Subscribe(new AnonymousObserver<T>(onNext, Throw, onCompleted));
        }
    }

    /// <summary>Observer from delegates; stops after the first OnError/OnCompleted.</summary>
    internal sealed class AnonymousObserver<T> : IObserver<T>
    {
        private readonly Action<T> onNext;
        private readonly Action<Exception> onError;
        private readonly Action onCompleted;
        private int isStopped;

        public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            this.onNext = onNext;
            this.onError = onError;
            this.onCompleted = onCompleted;
        }

        public void OnNext(T value)
        {
            if (isStopped == 0) onNext(value);
        }

        public void OnError(Exception error)
        {
            if (System.Threading.Interlocked.Exchange(ref isStopped, 1) == 0) onError(error);
        }

        public void OnCompleted()
        {
            if (System.Threading.Interlocked.Exchange(ref isStopped, 1) == 0) onCompleted();
        }
    }
}
