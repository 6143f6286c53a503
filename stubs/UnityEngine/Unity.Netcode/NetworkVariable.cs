// Stand-in for Netcode for GameObjects (Unity.Netcode): network variables that keep their value, report changes, and carry a server's writes to the clients.
using System;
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
    /// What every network variable shares: its permissions, the behaviour that owns it and its index
    /// among that behaviour's variables (set when that behaviour's object spawns).
    /// </summary>
    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;
        internal int Index;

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

        /// <summary>A server's write to a spawned object's variable goes to every client.</summary>
        internal void SendToClients()
        {
            NetworkBehaviour behaviour = Behaviour;
            if (behaviour != null && behaviour.IsSpawned && behaviour.NetworkManager.IsServer)
                behaviour.NetworkManager.SendVariableValue(behaviour, this);
        }

        internal abstract NetworkVariableBase CopyForBehaviour();

        internal abstract void WriteValue(FastBufferWriter writer);

        /// <summary>Takes the value the server sent; with notify, OnValueChanged(previous, new) runs.</summary>
        internal abstract void ReadValue(FastBufferReader reader, bool notify);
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
        /// Setting a value that differs (by the type's own equality) stores it, sends it to the
        /// clients once the object is spawned, and raises OnValueChanged(previous, new); an equal
        /// value changes nothing.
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
                SendToClients();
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

        internal override void WriteValue(FastBufferWriter writer)
        {
            NetworkValueCodec<T>.Write(writer, internalValue);
        }

        internal override void ReadValue(FastBufferReader reader, bool notify)
        {
            T previous = internalValue;
            internalValue = NetworkValueCodec<T>.Read(reader);
            if (!notify)
                return;
            try
            {
                OnValueChanged?.Invoke(previous, internalValue);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
