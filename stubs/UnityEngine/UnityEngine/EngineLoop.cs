// Stand-in for the Unity engine's player loop: the player (stubs/UnityPlayer) and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Unity.Profiling;

namespace UnityEngine
{
    /// <summary>
    /// Runs the engine's frames: each call to RunFrame advances Time by one step and runs Start,
    /// FixedUpdate, Update, coroutines and delayed calls, LateUpdate, end-of-frame coroutines and the
    /// pending destroys on the live scripts. Quit state lives here (Application.Quit sets it).
    /// </summary>
    public static class EngineLoop
    {
        private sealed class Entry
        {
            public MonoBehaviour Behaviour;
            public Action Call;
            public int Order;
        }

        private sealed class DelayedCall
        {
            public MonoBehaviour Owner;
            public string MethodName;
            public double Due;
        }

        private static readonly List<Entry> updates = new List<Entry>();
        private static readonly List<Entry> lateUpdates = new List<Entry>();
        private static readonly List<Entry> fixedUpdates = new List<Entry>();
        private static readonly List<MonoBehaviour> awake = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<DelayedCall> delayedCalls = new List<DelayedCall>();
        private static readonly List<(Object target, double due)> pendingDestroys = new List<(Object, double)>();
        private static bool inFrame;
        private static bool quitHandled;
        private static double fixedAccumulator;
        private static int awakeCompactAt = 1024;

        /// <summary>Runs at the start of each frame, before FixedUpdate and Update (input devices update here).</summary>
        internal static event Action BeforeUpdate;

        /// <summary>Runs before each fixed step's FixedUpdate calls.</summary>
        internal static event Action BeforeFixedUpdate;

        /// <summary>Runs after the Update calls, before coroutines and LateUpdate (network ticks may use it).</summary>
        internal static event Action AfterUpdate;

        /// <summary>Runs after the LateUpdate calls, before the end-of-frame coroutines.</summary>
        internal static event Action AfterLateUpdate;

        public static bool QuitRequested { get; private set; }

        public static int ExitCode { get; private set; }

        /// <summary>True while RunFrame is running.</summary>
        public static bool InFrame => inFrame;

        // ---- the frame ----

        public static void RunFrame()
        {
            if (inFrame)
            {
                throw new InvalidOperationException("RunFrame is already running.");
            }
            inFrame = true;
            var frameStart = Stopwatch.GetTimestamp();
            try
            {
                Time.BeginFrame();
                Debug.DeliverOtherThreadLogs();
                Raise(BeforeUpdate);
                RunStarts();
                var fixedStart = Stopwatch.GetTimestamp();
                RunFixedSteps();
                ProfilerStats.AddTicks("FixedBehaviourUpdate", Stopwatch.GetTimestamp() - fixedStart);
                RunStarts();
                var updateStart = Stopwatch.GetTimestamp();
                RunEntries(updates);
                ProfilerStats.AddTicks("BehaviourUpdate", Stopwatch.GetTimestamp() - updateStart);
                Raise(AfterUpdate);
                var delayedStart = Stopwatch.GetTimestamp();
                RunDelayedCalls();
                ResumeCoroutines(Coroutine.Wait.NextFrame);
                ProfilerStats.AddTicks("CoroutinesDelayedCalls", Stopwatch.GetTimestamp() - delayedStart);
                var lateStart = Stopwatch.GetTimestamp();
                RunEntries(lateUpdates);
                ProfilerStats.AddTicks("PreLateUpdate.ScriptRunBehaviourLateUpdate", Stopwatch.GetTimestamp() - lateStart);
                Raise(AfterLateUpdate);
                ResumeCoroutines(Coroutine.Wait.EndOfFrame);
                // Pending destroys run only here, after the end-of-frame coroutines. In Unity, an
                // Object.Destroy without a delay takes effect after the current Update loop and
                // before rendering, so before any WaitForEndOfFrame coroutine resumes.
                RunPendingDestroys();
                if (awake.Count > awakeCompactAt)
                {
                    awake.RemoveAll(b => b.isDestroyed);
                    awakeCompactAt = Math.Max(1024, awake.Count * 2);
                }
            }
            finally
            {
                ProfilerStats.AddTicks("PlayerLoop", Stopwatch.GetTimestamp() - frameStart);
                ProfilerStats.EndFrame();
                inFrame = false;
            }
            if (QuitRequested && !quitHandled)
            {
                HandleQuit();
            }
        }

        /// <summary>Runs the quit sequence (quitting, OnApplicationQuit, teardown) unless a frame already did; the player calls it when its loop ends.</summary>
        public static void Shutdown()
        {
            if (!quitHandled)
            {
                HandleQuit();
            }
        }

        /// <summary>For tests: destroys every object and resets Time, the scene, the screen and the quit state.</summary>
        public static void Reset()
        {
            foreach (var go in ObjectRegistry.GameObjects())
            {
                if (!go.isDestroyed && (object)go.transform.parent == null)
                {
                    try
                    {
                        go.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            ObjectRegistry.Clear();
            updates.Clear();
            lateUpdates.Clear();
            fixedUpdates.Clear();
            awake.Clear();
            startQueue.Clear();
            coroutines.Clear();
            delayedCalls.Clear();
            pendingDestroys.Clear();
            fixedAccumulator = 0d;
            inFrame = false;
            QuitRequested = false;
            quitHandled = false;
            ExitCode = 0;
            Time.ResetClock();
            Debug.ForgetMainThread();
            Screen.ResetDisplay();
            SceneManagement.SceneManager.ResetScenes();
        }

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested)
            {
                return;
            }
            QuitRequested = true;
            ExitCode = exitCode;
        }

        private static void HandleQuit()
        {
            quitHandled = true;
            Application.RaiseQuitting();
            foreach (var behaviour in awake.ToArray())
            {
                if (!behaviour.isDestroyed)
                {
                    Send(behaviour, LifecycleMethods.For(behaviour.GetType()).OnApplicationQuit);
                }
            }
            PlayerPrefs.Save();
            foreach (var go in ObjectRegistry.GameObjects())
            {
                if (!go.isDestroyed && (object)go.transform.parent == null)
                {
                    try
                    {
                        go.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        private static void Raise(Action hook)
        {
            if (hook == null)
            {
                return;
            }
            foreach (Action handler in hook.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---- scripts ----

        /// <summary>Files a script that has had its Awake with the per-frame lists, in execution order.</summary>
        internal static void Register(MonoBehaviour behaviour)
        {
            var methods = LifecycleMethods.For(behaviour.GetType());
            awake.Add(behaviour);
            Insert(updates, behaviour, methods.Update, methods.Order);
            Insert(lateUpdates, behaviour, methods.LateUpdate, methods.Order);
            Insert(fixedUpdates, behaviour, methods.FixedUpdate, methods.Order);
        }

        private static void Insert(List<Entry> list, MonoBehaviour behaviour, MethodInfo method, int order)
        {
            if (method == null)
            {
                return;
            }
            var entry = new Entry { Behaviour = behaviour, Call = MakeCall(behaviour, method), Order = order };
            var low = 0;
            var high = list.Count;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (list[middle].Order <= order)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            list.Insert(low, entry);
        }

        private static Action MakeCall(MonoBehaviour behaviour, MethodInfo method)
        {
            if (method.ReturnType == typeof(void))
            {
                return (Action)Delegate.CreateDelegate(typeof(Action), behaviour, method);
            }
            return () => method.Invoke(behaviour, null);
        }

        internal static void QueueStart(MonoBehaviour behaviour) => startQueue.Add(behaviour);

        /// <summary>Calls a lifecycle method (found by reflection) and logs what it throws; returns its result.</summary>
        internal static object Send(MonoBehaviour behaviour, MethodInfo method)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Debug.LogException(e.InnerException, behaviour);
            }
            catch (Exception e)
            {
                Debug.LogException(e, behaviour);
            }
            return null;
        }

        private static void RunStarts()
        {
            for (var round = 0; round < 16 && startQueue.Count > 0; round++)
            {
                var batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (var behaviour in batch)
                {
                    behaviour.startQueued = false;
                    if (behaviour.isDestroyed || behaviour.started || !behaviour.enabledState)
                    {
                        continue;
                    }
                    behaviour.started = true;
                    var result = Send(behaviour, LifecycleMethods.For(behaviour.GetType()).Start);
                    if (result is IEnumerator routine && !behaviour.isDestroyed && behaviour.gameObject.activeInHierarchy)
                    {
                        behaviour.StartCoroutine(routine);
                    }
                }
            }
        }

        private static void RunEntries(List<Entry> list)
        {
            var batch = list.ToArray();
            var sawDestroyed = false;
            foreach (var entry in batch)
            {
                var behaviour = entry.Behaviour;
                if (behaviour.isDestroyed)
                {
                    sawDestroyed = true;
                    continue;
                }
                if (!behaviour.started || !behaviour.enabledState)
                {
                    continue;
                }
                try
                {
                    entry.Call();
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    Debug.LogException(e.InnerException, behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, behaviour);
                }
            }
            if (sawDestroyed)
            {
                list.RemoveAll(e => e.Behaviour.isDestroyed);
            }
        }

        private static void RunFixedSteps()
        {
            var step = (double)Time.fixedDeltaTime;
            if (step <= 0d)
            {
                return;
            }
            fixedAccumulator += Time.deltaTime;
            var maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / step));
            var steps = 0;
            while (fixedAccumulator + 1e-7 >= step && steps < maxSteps)
            {
                fixedAccumulator -= step;
                steps++;
                Time.BeginFixedStep();
                try
                {
                    Raise(BeforeFixedUpdate);
                    RunEntries(fixedUpdates);
                    ResumeCoroutines(Coroutine.Wait.FixedUpdate);
                }
                finally
                {
                    Time.EndFixedStep();
                }
            }
            if (steps == maxSteps && fixedAccumulator > step)
            {
                fixedAccumulator = 0d;
            }
        }

        // ---- coroutines ----

        internal static void StartCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
            Step(coroutine);
        }

        private static void ResumeCoroutines(Coroutine.Wait phase)
        {
            if (coroutines.Count == 0)
            {
                return;
            }
            var frame = Time.frameCount;
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.done)
                {
                    continue;
                }
                if (coroutine.owner.isDestroyed)
                {
                    coroutine.Stop();
                    continue;
                }
                bool ready;
                switch (coroutine.wait)
                {
                    case Coroutine.Wait.NextFrame:
                        ready = phase == Coroutine.Wait.NextFrame && coroutine.yieldedFrame < frame;
                        break;
                    case Coroutine.Wait.Seconds:
                        ready = phase == Coroutine.Wait.NextFrame && coroutine.yieldedFrame < frame && Time.timeAsDouble >= coroutine.resumeAt;
                        break;
                    case Coroutine.Wait.Routine:
                        ready = phase == Coroutine.Wait.NextFrame && coroutine.waitingFor.done;
                        break;
                    default:
                        ready = coroutine.wait == phase;
                        break;
                }
                if (ready)
                {
                    Step(coroutine);
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Step(Coroutine coroutine)
        {
            coroutine.wait = Coroutine.Wait.None;
            while (!coroutine.done)
            {
                if (coroutine.stack.Count == 0)
                {
                    coroutine.Stop();
                    return;
                }
                var top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, coroutine.owner);
                    coroutine.Stop();
                    return;
                }
                if (coroutine.done)
                {
                    return;
                }
                if (!moved)
                {
                    coroutine.stack.Pop();
                    continue;
                }
                var yielded = top.Current;
                switch (yielded)
                {
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.done || ReferenceEquals(other, coroutine))
                        {
                            continue;
                        }
                        coroutine.wait = Coroutine.Wait.Routine;
                        coroutine.waitingFor = other;
                        return;
                    case WaitForSeconds seconds:
                        coroutine.wait = Coroutine.Wait.Seconds;
                        coroutine.resumeAt = Time.timeAsDouble + seconds.seconds;
                        coroutine.yieldedFrame = Time.frameCount;
                        return;
                    case WaitForEndOfFrame _:
                        coroutine.wait = Coroutine.Wait.EndOfFrame;
                        coroutine.yieldedFrame = Time.frameCount;
                        return;
                    case WaitForFixedUpdate _:
                        coroutine.wait = Coroutine.Wait.FixedUpdate;
                        coroutine.yieldedFrame = Time.frameCount;
                        return;
                    default:
                        coroutine.wait = Coroutine.Wait.NextFrame;
                        coroutine.yieldedFrame = Time.frameCount;
                        return;
                }
            }
        }

        // ---- delayed calls (Invoke) ----

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time)
        {
            delayedCalls.Add(new DelayedCall
            {
                Owner = owner,
                MethodName = methodName,
                Due = Time.timeAsDouble + Math.Max(0f, time),
            });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string methodName)
        {
            delayedCalls.RemoveAll(c => ReferenceEquals(c.Owner, owner) && (methodName == null || c.MethodName == methodName));
        }

        private static void RunDelayedCalls()
        {
            if (delayedCalls.Count == 0)
            {
                return;
            }
            var now = Time.timeAsDouble;
            foreach (var call in delayedCalls.ToArray())
            {
                if (call.Owner.isDestroyed)
                {
                    delayedCalls.Remove(call);
                    continue;
                }
                if (now < call.Due || !delayedCalls.Contains(call))
                {
                    continue;
                }
                delayedCalls.Remove(call);
                var method = LifecycleMethods.Find(call.Owner.GetType(), call.MethodName);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + call.Owner.GetType().Name + "." + call.MethodName + " couldn't be called.");
                    continue;
                }
                Send(call.Owner, method);
            }
        }

        // ---- destroys ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            var due = delay <= 0f ? double.NegativeInfinity : Time.timeAsDouble + delay;
            pendingDestroys.Add((target, due));
        }

        private static void RunPendingDestroys()
        {
            for (var round = 0; round < 16 && pendingDestroys.Count > 0; round++)
            {
                var now = Time.timeAsDouble;
                var due = new List<Object>();
                pendingDestroys.RemoveAll(p =>
                {
                    if (p.target.isDestroyed)
                    {
                        return true;
                    }
                    if (p.due <= now)
                    {
                        due.Add(p.target);
                        return true;
                    }
                    return false;
                });
                if (due.Count == 0)
                {
                    return;
                }
                foreach (var target in due)
                {
                    if (target.isDestroyed)
                    {
                        continue;
                    }
                    try
                    {
                        target.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    /// <summary>The Unity messages a script type answers, found by reflection (private ones too), and its execution order.</summary>
    internal sealed class LifecycleMethods
    {
        private static readonly Dictionary<Type, LifecycleMethods> cache = new Dictionary<Type, LifecycleMethods>();
        private static readonly Dictionary<(Type, string), MethodInfo> named = new Dictionary<(Type, string), MethodInfo>();

        public MethodInfo Awake;
        public MethodInfo OnEnable;
        public MethodInfo Start;
        public MethodInfo Update;
        public MethodInfo LateUpdate;
        public MethodInfo FixedUpdate;
        public MethodInfo OnDisable;
        public MethodInfo OnDestroy;
        public MethodInfo OnApplicationQuit;
        public int Order;

        public static LifecycleMethods For(Type type)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(type, out var methods))
                {
                    methods = new LifecycleMethods
                    {
                        Awake = Find(type, "Awake"),
                        OnEnable = Find(type, "OnEnable"),
                        Start = Find(type, "Start"),
                        Update = Find(type, "Update"),
                        LateUpdate = Find(type, "LateUpdate"),
                        FixedUpdate = Find(type, "FixedUpdate"),
                        OnDisable = Find(type, "OnDisable"),
                        OnDestroy = Find(type, "OnDestroy"),
                        OnApplicationQuit = Find(type, "OnApplicationQuit"),
                    };
                    var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                    methods.Order = order != null ? order.order : 0;
                    cache.Add(type, methods);
                }
                return methods;
            }
        }

        /// <summary>The most derived parameterless instance method of that name below MonoBehaviour.</summary>
        public static MethodInfo Find(Type type, string name)
        {
            lock (named)
            {
                if (named.TryGetValue((type, name), out var found))
                {
                    return found;
                }
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                    if (found != null && !found.IsGenericMethodDefinition)
                    {
                        break;
                    }
                    found = null;
                }
                named.Add((type, name), found);
                return found;
            }
        }
    }
}
