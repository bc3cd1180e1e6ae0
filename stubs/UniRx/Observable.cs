// Stand-in for UniRx: the Observable operators the game uses, and the main-thread scheduler, which runs
// on the engine stand-in's frame loop through a hidden MainThreadDispatcher behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UniRx
{
    public static class Observable
    {
        internal static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe)
        {
            return new AnonymousObservable<T>(subscribe);
        }

        /// <summary>Calls the factory on each subscription.</summary>
        public static IObservable<T> Defer<T>(Func<IObservable<T>> observableFactory)
        {
            return Create<T>(observer =>
            {
                IObservable<T> source;
                try
                {
                    source = observableFactory();
                }
                catch (Exception ex)
                {
                    observer.OnError(ex);
                    return Disposable.Empty;
                }
                return source.Subscribe(observer);
            });
        }

        /// <summary>Hides the source's identity (a subject can no longer be cast back).</summary>
        public static IObservable<T> AsObservable<T>(this IObservable<T> source)
        {
            return Create<T>(observer => source.Subscribe(observer));
        }

        /// <summary>Runs onCompleted before the completion is passed on; an exception from it becomes OnError.</summary>
        public static IObservable<T> DoOnCompleted<T>(this IObservable<T> source, Action onCompleted)
        {
            return Create<T>(observer => source.Subscribe(new AnonymousObserver<T>(observer.OnNext, observer.OnError, () =>
            {
                try
                {
                    onCompleted();
                }
                catch (Exception ex)
                {
                    observer.OnError(ex);
                    return;
                }
                observer.OnCompleted();
            })));
        }

        /// <summary>Each notification is delivered on a later frame of the engine loop, in order.</summary>
        public static IObservable<T> ObserveOnMainThread<T>(this IObservable<T> source)
        {
            return Create<T>(observer =>
            {
                bool disposed = false;
                var subscription = source.Subscribe(new AnonymousObserver<T>(
                    x => MainThreadDispatcher.Post(() => { if (!disposed) observer.OnNext(x); }),
                    ex => MainThreadDispatcher.Post(() => { if (!disposed) observer.OnError(ex); }),
                    () => MainThreadDispatcher.Post(() => { if (!disposed) observer.OnCompleted(); })));
                return Disposable.Create(() =>
                {
                    disposed = true;
                    subscription.Dispose();
                });
            });
        }

        /// <summary>The application's focus changes, from the engine's EngineHost.FocusChanged event.</summary>
        public static IObservable<bool> EveryApplicationFocus()
        {
            return Create<bool>(observer =>
            {
                // Tied to the dispatcher's life: after the engine destroys it (EngineHost.Reset) the
                // subscription lets go of the event and stays silent.
                var owner = MainThreadDispatcher.Instance;
                Action<bool> handler = null;
                handler = focus =>
                {
                    if (owner == null)
                        EngineHost.FocusChanged -= handler;
                    else
                        observer.OnNext(focus);
                };
                EngineHost.FocusChanged += handler;
                return Disposable.Create(() => EngineHost.FocusChanged -= handler);
            });
        }

        /// <summary>
        /// Runs the coroutine on the engine when subscribed; emits one Unit and completes when it ends.
        /// An exception thrown by the coroutine becomes OnError. Disposing stops it.
        /// </summary>
        public static IObservable<Unit> ToObservable(this IEnumerator coroutine)
        {
            return Create<Unit>(observer =>
            {
                var cancel = new bool[1];
                MainThreadDispatcher.Instance.StartCoroutine(Run(coroutine, observer, cancel));
                return Disposable.Create(() => cancel[0] = true);
            });
        }

        private static IEnumerator Run(IEnumerator coroutine, IObserver<Unit> observer, bool[] cancel)
        {
            while (true)
            {
                if (cancel[0]) yield break;
                object current;
                try
                {
                    if (!coroutine.MoveNext()) break;
                    current = coroutine.Current;
                }
                catch (Exception ex)
                {
                    observer.OnError(ex);
                    yield break;
                }
                yield return current;
            }
            if (cancel[0]) yield break;
            observer.OnNext(Unit.Default);
            observer.OnCompleted();
        }

        private sealed class AnonymousObservable<T> : IObservable<T>
        {
            private readonly Func<IObserver<T>, IDisposable> subscribe;

            public AnonymousObservable(Func<IObserver<T>, IDisposable> subscribe)
            {
                this.subscribe = subscribe;
            }

            public IDisposable Subscribe(IObserver<T> observer)
            {
                return subscribe(observer) ?? Disposable.Empty;
            }
        }
    }

    public static class Scheduler
    {
        private static readonly MainThreadScheduler mainThread = new MainThreadScheduler();

        public static MainThreadScheduler MainThread
        {
            get { return mainThread; }
        }
    }

    public sealed class MainThreadScheduler
    {
        /// <summary>Queues the action for the next frame; disposing before then cancels it.</summary>
        public IDisposable Schedule(Action action)
        {
            bool cancelled = false;
            MainThreadDispatcher.Post(() => { if (!cancelled) action(); });
            return Disposable.Create(() => cancelled = true);
        }
    }

    /// <summary>
    /// The hidden behaviour that runs posted actions in its Update, hosts the coroutines started by
    /// ToObservable and bounds the life of EveryApplicationFocus subscriptions. Created on first use;
    /// made again after the engine destroys it (EngineHost.Reset), which also drops anything queued.
    /// </summary>
    internal sealed class MainThreadDispatcher : MonoBehaviour
    {
        private static MainThreadDispatcher instance;
        private static readonly object instanceGate = new object();
        private readonly List<Action> queue = new List<Action>();

        internal static MainThreadDispatcher Instance
        {
            get
            {
                lock (instanceGate)
                {
                    if (instance == null)
                    {
                        var go = new GameObject("MainThreadDispatcher");
                        DontDestroyOnLoad(go);
                        instance = go.AddComponent<MainThreadDispatcher>();
                    }
                    return instance;
                }
            }
        }

        public static void Post(Action action)
        {
            var dispatcher = Instance;
            lock (dispatcher.queue) dispatcher.queue.Add(action);
        }

        private void Update()
        {
            Action[] work;
            lock (queue)
            {
                work = queue.ToArray();
                queue.Clear();
            }
            foreach (var action in work)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }
}
