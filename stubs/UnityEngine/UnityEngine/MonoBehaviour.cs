// Stand-in for the Unity engine (UnityEngine.CoreModule): MonoBehaviour, a script component: lifecycle messages, coroutines and delayed calls (run by EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's MonoBehaviour also has StartCoroutine by method name, InvokeRepeating and
    /// IsInvoking. This stub has none of them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awakened;
        internal bool enabledState;
        internal bool started;
        internal bool startQueued;
        internal List<Coroutine> coroutines;

        /// <summary>
        /// Brings the script's lifecycle in line with its GameObject's activity and its enabled flag:
        /// Awake the first time the object is active, then OnEnable/OnDisable as the pair changes.
        /// </summary>
        internal void RefreshLifecycle()
        {
            if (isDestroyed || (object)owner == null)
            {
                return;
            }
            if (!awakened)
            {
                if (!owner.activeInHierarchy)
                {
                    return;
                }
                awakened = true;
                EngineLoop.Register(this);
                EngineLoop.Send(this, LifecycleMethods.For(GetType()).Awake);
                if (isDestroyed)
                {
                    return;
                }
            }
            var active = owner.activeInHierarchy;
            var shouldBeEnabled = active && enabled;
            if (shouldBeEnabled && !enabledState)
            {
                enabledState = true;
                if (!started && !startQueued)
                {
                    startQueued = true;
                    EngineLoop.QueueStart(this);
                }
                EngineLoop.Send(this, LifecycleMethods.For(GetType()).OnEnable);
            }
            else if (!shouldBeEnabled && enabledState)
            {
                enabledState = false;
                EngineLoop.Send(this, LifecycleMethods.For(GetType()).OnDisable);
            }
            if (!owner.activeInHierarchy)
            {
                StopAllCoroutines();
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: the routine is null.");
                return null;
            }
            if (isDestroyed || (object)owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutines ??= new List<Coroutine>();
            coroutines.Add(coroutine);
            EngineLoop.StartCoroutine(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || routine.owner != this)
            {
                return;
            }
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null || coroutines == null)
            {
                return;
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.Root == routine)
                {
                    coroutine.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            if (coroutines == null || coroutines.Count == 0)
            {
                return;
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                coroutine.Stop();
            }
            coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time);

        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
    }
}
