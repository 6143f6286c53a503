// Stand-in for Netcode for GameObjects (Unity.Netcode): the base of networked scripts, reading its state from its NetworkObject and the running NetworkManager.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        private static readonly Dictionary<Type, FieldInfo[]> variableFields = new Dictionary<Type, FieldInfo[]>();
        [NonSerialized] private NetworkObject cachedNetworkObject;
        [NonSerialized] private List<NetworkVariableBase> networkVariables = new List<NetworkVariableBase>();

        /// <summary>The NetworkObject on this GameObject or the nearest parent that has one.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                // Only a NetworkObject on this very GameObject is cached, so a copy made by
                // Instantiate never keeps pointing at the original's.
                if (cachedNetworkObject != null && ReferenceEquals(cachedNetworkObject.gameObject, gameObject))
                    return cachedNetworkObject;
                for (Transform current = transform; current != null; current = current.parent)
                {
                    NetworkObject found = current.GetComponent<NetworkObject>();
                    if (found == null)
                        continue;
                    if (ReferenceEquals(found.gameObject, gameObject))
                        cachedNetworkObject = found;
                    return found;
                }
                return null;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.NetworkManager : NetworkManager.Singleton;
            }
        }

        public bool IsServer => NetworkManager is { } manager && manager.IsServer;
        public bool IsSpawned => NetworkObject is { } networkObject && networkObject.IsSpawned;
        public bool IsOwner => NetworkObject is { } networkObject && networkObject.IsOwner;
        public ulong OwnerClientId => NetworkObject is { } networkObject ? networkObject.OwnerClientId : 0UL;
        public ulong NetworkObjectId => NetworkObject is { } networkObject ? networkObject.NetworkObjectId : 0UL;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        public virtual void OnDestroy()
        {
        }

        /// <summary>This behaviour's network variables in field order, as bound at spawn; a variable's index here names it on the wire.</summary>
        internal List<NetworkVariableBase> NetworkVariables => networkVariables;

        /// <summary>
        /// Binds this behaviour's network variables to it before OnNetworkSpawn. A variable still
        /// bound to another behaviour (a copy shared by Instantiate) is replaced by its own copy.
        /// </summary>
        internal void BindNetworkVariables()
        {
            networkVariables = new List<NetworkVariableBase>();
            foreach (FieldInfo field in VariableFields(GetType()))
            {
                if (!(field.GetValue(this) is NetworkVariableBase variable))
                    continue;
                if (variable.Behaviour != null && !ReferenceEquals(variable.Behaviour, this))
                {
                    variable = variable.CopyForBehaviour();
                    field.SetValue(this, variable);
                }
                variable.Behaviour = this;
                variable.Name = field.Name;
                variable.Index = networkVariables.Count;
                networkVariables.Add(variable);
            }
        }

        private static FieldInfo[] VariableFields(Type type)
        {
            lock (variableFields)
            {
                if (variableFields.TryGetValue(type, out FieldInfo[] cached))
                    return cached;
                var fields = new List<FieldInfo>();
                for (Type current = type; current != null && current != typeof(NetworkBehaviour); current = current.BaseType)
                    foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(NetworkVariableBase).IsAssignableFrom(field.FieldType))
                            fields.Add(field);
                return variableFields[type] = fields.ToArray();
            }
        }
    }
}
