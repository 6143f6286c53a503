// Stand-in for Netcode for GameObjects (Unity.Netcode): network variables that keep their value and report changes.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone
    }

    public enum NetworkVariableWritePermission
    {
        Server
    }

    /// <summary>
    /// What every network variable shares: its permissions and the behaviour that owns it (set when
    /// that behaviour's object spawns).
    /// </summary>
    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;

        internal NetworkVariableBase(NetworkVariableReadPermission readPermission, NetworkVariableWritePermission writePermission)
        {
            ReadPerm = readPermission;
            WritePerm = writePermission;
        }

        internal NetworkVariableReadPermission ReadPerm { get; }
        internal NetworkVariableWritePermission WritePerm { get; }
        internal string Name { get; set; }

        /// <summary>Once the owning object is spawned only the server writes (the one write permission used); before that anyone may set the starting value.</summary>
        internal bool CanWriteNow()
        {
            NetworkBehaviour behaviour = Behaviour;
            return behaviour == null || !behaviour.IsSpawned || behaviour.NetworkManager == null || behaviour.NetworkManager.IsServer;
        }

        internal abstract NetworkVariableBase CopyForBehaviour();
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T internalValue;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            internalValue = value;
        }

        /// <summary>
        /// Setting a value that differs (by the type's own equality) stores it and raises
        /// OnValueChanged(previous, new); an equal value changes nothing.
        /// </summary>
        public T Value
        {
            get => internalValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(internalValue, value))
                    return;
                if (!CanWriteNow())
                {
                    Debug.LogError($"[Netcode] Client is not allowed to write to NetworkVariable {Name ?? typeof(T).Name} (server write only).");
                    return;
                }
                T previous = internalValue;
                internalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        /// <summary>Sets the starting value without raising OnValueChanged; only before the object spawns.</summary>
        public void Reset(T value = default)
        {
            if (Behaviour != null && Behaviour.IsSpawned)
                return;
            internalValue = value;
        }

        internal override NetworkVariableBase CopyForBehaviour()
        {
            return new NetworkVariable<T>(internalValue, ReadPerm, WritePerm);
        }
    }
}
