// Stand-in for Netcode for GameObjects (Unity.Netcode): the component that gives a GameObject a network id, an owner and a spawned state.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private NetworkManager spawnedBy;
        [NonSerialized] private List<NetworkBehaviour> behaviours;
        [NonSerialized] private bool spawned;
        // The name of the network prefab this object was copied from: set on the prefab when it is
        // registered, copied by Instantiate, and sent with the spawn so clients copy the same prefab.
        internal string PrefabId;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        /// <summary>True while the manager that spawned this very object still lists it (a copy made by Instantiate is not spawned).</summary>
        public bool IsSpawned => spawned && spawnedBy != null && spawnedBy.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject listed) && ReferenceEquals(listed, this);
        internal bool IsPlayerObject { get; private set; }

        internal NetworkManager NetworkManager => spawnedBy != null ? spawnedBy : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>Spawns this object on the running server, owned by the server, and on every client (there is one scene, so destroyWithScene changes nothing).</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                Debug.LogError($"[Netcode] Cannot spawn {name}: the NetworkManager is not listening.");
                return;
            }
            manager.SpawnObject(this, NetworkManager.ServerClientId, false);
        }

        /// <summary>Server only: despawns this object (OnNetworkDespawn runs on its behaviours) and destroys it unless told not to; clients despawn and destroy their copies.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError($"[Netcode] Cannot despawn {name}: it is not spawned.");
                return;
            }
            if (!spawnedBy.IsServer)
            {
                Debug.LogError($"[Netcode] Only the server can despawn {name}.");
                return;
            }
            spawnedBy.DespawnObject(this, destroy);
        }

        /// <summary>The network behaviours on this object and its children that no nearer NetworkObject claims.</summary>
        internal List<NetworkBehaviour> Behaviours
        {
            get
            {
                if (behaviours != null)
                    return behaviours;
                behaviours = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (behaviour.NetworkObject == this)
                        behaviours.Add(behaviour);
                return behaviours;
            }
        }

        internal void MarkSpawned(NetworkManager manager, ulong id, ulong owner, bool playerObject)
        {
            spawnedBy = manager;
            behaviours = null;
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsPlayerObject = playerObject;
            spawned = true;
        }

        internal void MarkDespawned()
        {
            spawned = false;
        }

        private void OnDestroy()
        {
            // Destroying a spawned object despawns it first (on the server, on every client too).
            if (IsSpawned)
                spawnedBy.DespawnObject(this, false);
        }
    }
}
