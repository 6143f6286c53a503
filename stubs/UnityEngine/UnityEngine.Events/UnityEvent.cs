// Stand-in for the Unity engine (UnityEngine.Events): UnityEvent and UnityAction; listeners added in code are kept and invoked in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Listeners added at run time are not serialized: an Instantiate copy starts without them.
        [NonSerialized]
        private List<Delegate> listeners = new List<Delegate>();

        internal void Add(Delegate listener)
        {
            if (listener != null)
            {
                (listeners ??= new List<Delegate>()).Add(listener);
            }
        }

        internal void Remove(Delegate listener)
        {
            if (listeners == null || listener == null)
            {
                return;
            }
            // Only the last matching entry goes, so a listener added twice needs two removals;
            // Unity's RemoveListener drops every entry for that target and method.
            var index = listeners.FindLastIndex(d => d.Equals(listener));
            if (index >= 0)
            {
                listeners.RemoveAt(index);
            }
        }

        internal Delegate[] Snapshot() => listeners == null ? Array.Empty<Delegate>() : listeners.ToArray();

        public void RemoveAllListeners() => listeners?.Clear();

        /// <summary>
        /// Always 0 in this stub, which keeps no Inspector-set listeners; in Unity it counts the
        /// persistent listeners.
        /// </summary>
        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in Snapshot())
            {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Snapshot())
            {
                call(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> call in Snapshot())
            {
                call(arg0, arg1);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);

        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (UnityAction<T0, T1, T2> call in Snapshot())
            {
                call(arg0, arg1, arg2);
            }
        }
    }
}
