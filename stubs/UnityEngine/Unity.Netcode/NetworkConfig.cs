// Stand-in for Netcode for GameObjects (Unity.Netcode): the session settings and the small records a NetworkManager keeps (clients, spawned objects, time).
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public ushort ProtocolVersion;
        public uint TickRate = 30;
        public bool EnableSceneManagement = true;
        internal readonly List<GameObject> Prefabs = new List<GameObject>();
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
        internal List<NetworkObject> OwnedObjects { get; } = new List<NetworkObject>();
    }

    /// <summary>A client whose transport connected but whose connection is not yet approved.</summary>
    public class PendingClient
    {
        public ulong ClientId { get; internal set; }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public struct NetworkTime
    {
        public NetworkTime(double timeSec)
        {
            Time = timeSec;
        }

        /// <summary>Seconds since the server's session started.</summary>
        public double Time { get; }
    }
}
