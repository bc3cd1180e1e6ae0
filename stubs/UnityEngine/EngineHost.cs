// Stand-in for the Unity engine: the frame loop the host (example, tests) drives, and coroutines.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Game time added by each frame, in seconds.</summary>
        public const float FixedStep = 1f / 30f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        internal static readonly List<IPending> pendingWeb = new List<IPending>();

        internal static int frame;          // index of the running (or next) frame
        internal static bool inFrame;
        internal static bool inEndOfFrame;

        public static event Action<bool> FocusChanged;
        public static event Action<bool> PauseChanged;

        /// <summary>Runs an action at the start of the next frame (any thread may post).</summary>
        internal static void Post(Action action) { posted.Enqueue(action); }

        /// <summary>
        /// One frame: finished web requests, posted actions and UnitySendMessage deliveries, Start for
        /// new behaviours, Update, coroutines, end-of-frame waits, deferred Destroy; then Time advances.
        /// </summary>
        public static void Frame()
        {
            inFrame = true;
            try
            {
                PollWeb();
                int n = posted.Count;
                for (int i = 0; i < n && posted.TryDequeue(out Action a); i++) Guard(a);
                AndroidDevice.Deliver();

                foreach (var b in behaviours.ToArray())
                    if (!b.started && !b.destroyed && b.gameObject.activeInHierarchy) RunStart(b);
                // Only Update is sent each frame. Unlike Unity, no FixedUpdate, LateUpdate or
                // rendering callbacks run, so behaviours that rely on them never get those calls.
                foreach (var b in behaviours.ToArray())
                    if (b.started && !b.destroyed && b.gameObject.activeInHierarchy) Message(b, "Update");

                foreach (var c in coroutines.ToArray()) c.Tick(false);
                inEndOfFrame = true;
                foreach (var c in coroutines.ToArray()) c.Tick(true);
                inEndOfFrame = false;
                coroutines.RemoveAll(c => c.done);

                while (destroyQueue.Count > 0)
                {
                    var list = destroyQueue.ToArray();
                    destroyQueue.Clear();
                    foreach (var o in list) DestroyNow(o);
                }
            }
            finally
            {
                inFrame = false;
                inEndOfFrame = false;
                frame++;
                // Unlike Unity, where Time.time follows the real clock, game time here is the
                // frame count times FixedStep, however long each frame took in wall time. After 30
                // frames, Time.time is 1.
                Time.timeAsDouble = frame * (double)FixedStep;
            }
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs frames until done() holds or wallSeconds of real time pass; returns done().</summary>
        public static bool RunUntil(Func<bool> done, double wallSeconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > wallSeconds) return done();
                Frame();
                if (HasPendingWeb()) Thread.Sleep(1);
            }
            return true;
        }

        public static void Pause(bool paused)
        {
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.gameObject.activeInHierarchy) Message(b, "OnApplicationPause", paused);
            PauseChanged?.Invoke(paused);
        }

        public static void Focus(bool focus)
        {
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.gameObject.activeInHierarchy) Message(b, "OnApplicationFocus", focus);
            FocusChanged?.Invoke(focus);
        }

        /// <summary>
        /// Destroys every object (OnDestroy runs), drops coroutines, queues and pending web
        /// requests, clears PlayerPrefs (memory and file), the loaded scene name and device records,
        /// and sets Time back to 0. Settings (HostMap, Application fields) stay.
        /// </summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) DestroyNow(g);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            while (posted.TryDequeue(out _)) { }
            lock (pendingWeb) pendingWeb.Clear();
            AndroidDevice.Clear();
            PlayerPrefs.Clear();
            Application.loadedLevelName = string.Empty;
            frame = 0;
            Time.timeAsDouble = 0;
        }

        // ---- behaviours ----

        internal static void Register(MonoBehaviour b)
        {
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Awake(b);
        }

        /// <summary>Awake runs once, when the behaviour is first in an active object.</summary>
        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Message(b, "Awake");
        }

        private static void RunStart(MonoBehaviour b)
        {
            b.started = true;
            MethodInfo m = FindMethod(b.GetType(), "Start", 0);
            if (m == null) return;
            if (typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                IEnumerator routine;
                try { routine = (IEnumerator)m.Invoke(b, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return; }
                if (routine != null) b.StartCoroutine(routine);
            }
            else Message(b, "Start");
        }

        /// <summary>Calls a Unity message (any access) if the behaviour's type has it; logs exceptions.</summary>
        internal static void Message(MonoBehaviour b, string name, params object[] args)
        {
            MethodInfo m = FindMethod(b.GetType(), name, args.Length);
            if (m == null && args.Length == 1) m = FindMethod(b.GetType(), name, 0);
            if (m == null) return;
            try { m.Invoke(b, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == paramCount) return m;
            return null;
        }

        /// <summary>SendMessage's receiver: a one-parameter method taking the value, else a parameterless one.</summary>
        internal static MethodInfo FindMessage(Type type, string name, object value)
        {
            MethodInfo one = FindMethod(type, name, 1);
            if (one != null && (value == null ? !one.GetParameters()[0].ParameterType.IsValueType : one.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
                return one;
            return FindMethod(type, name, 0);
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var c in g.components.ToArray()) DestroyComponent(c);
                g.destroyed = true;
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b);
                if (b.awoken) Message(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- coroutines ----

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.ToArray())
                if (ReferenceEquals(c.owner, owner)) c.Stop();
        }

        // ---- web requests finished on the frame loop ----

        internal interface IPending
        {
            bool Ready { get; }
            void Complete();
        }

        internal static void AddPending(IPending p) { lock (pendingWeb) pendingWeb.Add(p); }

        internal static bool HasPendingWeb() { lock (pendingWeb) return pendingWeb.Count > 0; }

        private static void PollWeb()
        {
            List<IPending> ready = new List<IPending>();
            lock (pendingWeb)
            {
                foreach (var p in pendingWeb) if (p.Ready) ready.Add(p);
                foreach (var p in ready) pendingWeb.Remove(p);
            }
            foreach (var p in ready) Guard(p.Complete);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private object wait;
        private int resumeFrame;
        private double resumeTime;
        private bool endOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop() { done = true; stack.Clear(); }

        internal void Tick(bool endPhase)
        {
            if (done) return;
            if (!Object.Alive(owner) || !owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (endOfFrame != endPhase || EngineHost.frame < resumeFrame) return;
            if (Time.timeAsDouble + 1e-9 < resumeTime) return;
            if (wait is Coroutine other && !other.done) return;
            if (wait is AsyncOperation op && !op.isDone) return;
            Advance();
        }

        internal void Advance()
        {
            wait = null;
            resumeTime = 0;
            endOfFrame = false;
            while (stack.Count > 0 && !done)
            {
                IEnumerator e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is Coroutine c && c.done) continue;
                int next = EngineHost.inFrame ? EngineHost.frame + 1 : EngineHost.frame;
                if (y is WaitForEndOfFrame)
                {
                    endOfFrame = true;
                    resumeFrame = EngineHost.inEndOfFrame ? EngineHost.frame + 1 : EngineHost.frame;
                }
                else if (y is Coroutine || y is AsyncOperation)
                {
                    wait = y;
                    resumeFrame = EngineHost.frame;
                }
                else
                {
                    resumeFrame = next;
                    // The wait is measured in that frame-counted game time. Example:
                    // WaitForSeconds(0.1f) yielded during frame 0 at time 0 sets resumeFrame 1 and
                    // resumeTime 0.1. The times 1/30 and 2/30 seen in frames 1 and 2 are still
                    // short. During frame 3 the time is 3 × FixedStep, which reaches resumeTime,
                    // so the coroutine resumes on the fourth frame whatever the wall clock shows.
                    if (y is WaitForSeconds s) resumeTime = Time.timeAsDouble + s.seconds;
                }
                return;
            }
            done = true;
            // A coroutine waiting on this one goes on at once, as in Unity.
            if (!EngineHost.inEndOfFrame)
                foreach (var c in EngineHost.coroutines.ToArray())
                    if (ReferenceEquals(c.wait, this) && !c.done) c.Advance();
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame { }

    /// <summary>Runs as a nested routine: one frame per MoveNext until the predicate holds.</summary>
    public sealed class WaitUntil : IEnumerator
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public object Current { get { return null; } }
        public bool MoveNext() { return !predicate(); }
        public void Reset() { }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        internal static double timeAsDouble;
        /// <summary>Game time: FixedStep per frame run.</summary>
        public static float time { get { return (float)timeAsDouble; } }
    }
}
