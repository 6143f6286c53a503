// Stand-in for Netcode for GameObjects (Unity.Netcode): the session manager. Runs a host, server or client in this process over the configured transport.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// StartHost/StartServer start the configured transport as a server; a host's own client is
    /// approved and gets its player object at once. Each frame the manager pumps its transport:
    /// a remote client connects, sends a connection request, is approved (or refused with a reason)
    /// and gets a player object. Spawned objects live here, in this process; they are not copied
    /// to remote clients. The transport is pumped at the start of each frame, before any Update,
    /// and Shutdown takes effect after LateUpdate.
    /// </summary>
    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0UL;

        // Message kinds of this stand-in's own wire format, one byte at the front of each payload.
        private const byte ConnectionRequestMessage = 1;
        private const byte ConnectionApprovedMessage = 2;
        private const byte DisconnectReasonMessage = 3;
        private const byte NamedMessage = 4;
        private const byte CreateObjectMessage = 5;
        private const byte DestroyObjectMessage = 6;
        private const byte VariableValueMessage = 7;
        private const byte RpcMessage = 8;
        private const byte TransformStateMessage = 9;

        public sealed class ConnectionApprovalRequest
        {
            public ulong ClientNetworkId { get; internal set; }
            public byte[] Payload { get; internal set; }
        }

        public sealed class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        private sealed class PendingApproval
        {
            public ulong ClientId;
            public ConnectionApprovalResponse Response;
        }

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;

        private static readonly List<NetworkManager> running = new List<NetworkManager>();

        private readonly Dictionary<ulong, NetworkClient> connectedClients = new Dictionary<ulong, NetworkClient>();
        private readonly List<ulong> connectedClientIds = new List<ulong>();
        private readonly Dictionary<ulong, PendingClient> pendingClients = new Dictionary<ulong, PendingClient>();
        private readonly List<PendingApproval> pendingApprovals = new List<PendingApproval>();
        private readonly Dictionary<ulong, ulong> clientToTransport = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, ulong> transportToClient = new Dictionary<ulong, ulong>();
        [NonSerialized] private NetworkTransport activeTransport;
        [NonSerialized] private ulong nextClientId;
        [NonSerialized] private ulong lastObjectId;
        [NonSerialized] private double sessionStart;

        static NetworkManager()
        {
            EngineLoop.BeforeUpdate += () =>
            {
                foreach (NetworkManager manager in running.ToArray())
                    manager.PumpTransport();
            };
            EngineLoop.AfterLateUpdate += () =>
            {
                foreach (NetworkManager manager in running.ToArray())
                    if (manager.ShutdownInProgress)
                        manager.ShutdownInternal();
            };
        }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkClient LocalClient { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => connectedClients;
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientIds;
        public IReadOnlyDictionary<ulong, PendingClient> PendingClients => pendingClients;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Seconds since this session started, advancing with the frames' unscaled time.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Math.Max(0d, Time.unscaledTimeAsDouble - sessionStart) : 0d);

        private void Awake()
        {
            if (Singleton == null)
                Singleton = this;
        }

        private void OnEnable()
        {
            if (Singleton == null)
                Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening)
                ShutdownInternal();
            if (ReferenceEquals(Singleton, this))
                Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null)
                return;
            if (prefab.GetComponent<NetworkObject>() == null)
                Debug.LogWarning($"[Netcode] Network prefab {prefab.name} has no NetworkObject component.");
            if (!NetworkConfig.Prefabs.Contains(prefab))
                NetworkConfig.Prefabs.Add(prefab);
        }

        public bool StartHost()
        {
            if (!BeginSession(true, true))
                return false;
            // The host's own client: approved (or not) at once, through the same callback.
            if (!RequestApproval(ServerClientId, NetworkConfig.ConnectionData))
            {
                Debug.LogWarning("[Netcode] The host's own connection was not approved: " + DisconnectReason);
                ShutdownInternal();
                return false;
            }
            return true;
        }

        public bool StartServer()
        {
            return BeginSession(true, false);
        }

        public bool StartClient()
        {
            return BeginSession(false, true);
        }

        private bool BeginSession(bool server, bool client)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("[Netcode] Cannot start: a session is already running or shutting down.");
                return false;
            }
            NetworkTransport transport = NetworkConfig?.NetworkTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No NetworkTransport is set in NetworkConfig.");
                return false;
            }
            DisconnectReason = string.Empty;
            transport.TakeDisconnectText();
            transport.Initialize(this);
            transport.OnTransportEvent += HandleTransportEvent;
            activeTransport = transport;
            bool started;
            try
            {
                started = server ? transport.StartServer() : transport.StartClient();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                started = false;
            }
            if (!started)
            {
                transport.OnTransportEvent -= HandleTransportEvent;
                activeTransport = null;
                Debug.LogWarning($"[Netcode] The transport failed to start the {(server ? "server" : "client")}.");
                return false;
            }
            IsServer = server;
            IsClient = client;
            IsListening = true;
            IsConnectedClient = false;
            LocalClientId = ServerClientId;
            LocalClient = null;
            nextClientId = 1;
            lastObjectId = 0;
            sessionStart = Time.unscaledTimeAsDouble;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (!running.Contains(this))
                running.Add(this);
            return true;
        }

        /// <summary>Asks to end the session; it ends at the end of this frame.</summary>
        public void Shutdown(bool discardBufferedMessages = false)
        {
            if (IsListening)
                ShutdownInProgress = true;
        }

        /// <summary>Server only: tells the client why, drops its connection and removes it.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer)
            {
                Debug.LogError("[Netcode] Only the server can disconnect clients.");
                return;
            }
            if (clientId == LocalClientId)
            {
                Debug.LogError("[Netcode] The server cannot disconnect its own client.");
                return;
            }
            if (!clientToTransport.TryGetValue(clientId, out ulong transportId))
                return;
            if (!string.IsNullOrEmpty(reason))
                SendToPeer(clientId, DisconnectReasonMessage, writer => writer.WriteValueSafe(reason));
            activeTransport.DisconnectRemoteClient(transportId);
            ForgetTransportClient(clientId);
            RemoveClient(clientId);
        }

        private void PumpTransport()
        {
            if (!IsListening || activeTransport == null)
                return;
            NetworkTransport transport = activeTransport;
            try
            {
                transport.EarlyUpdate();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            // Polls until the transport reports nothing, or the session ended while handling.
            for (int guard = 0; guard < 10000 && IsListening && ReferenceEquals(activeTransport, transport); guard++)
            {
                NetworkEvent networkEvent = transport.PollEvent(out ulong transportId, out ArraySegment<byte> payload, out float receiveTime);
                if (networkEvent == NetworkEvent.Nothing)
                    break;
                HandleTransportEvent(networkEvent, transportId, payload, receiveTime);
            }
            if (IsServer && pendingApprovals.Count > 0)
                foreach (PendingApproval approval in pendingApprovals.ToArray())
                    if (!approval.Response.Pending)
                    {
                        pendingApprovals.Remove(approval);
                        FinishApproval(approval.ClientId, approval.Response);
                    }
        }

        private void HandleTransportEvent(NetworkEvent networkEvent, ulong transportId, ArraySegment<byte> payload, float receiveTime)
        {
            if (!IsListening)
                return;
            switch (networkEvent)
            {
                case NetworkEvent.Connect:
                    if (IsServer)
                    {
                        ulong clientId = nextClientId++;
                        clientToTransport[clientId] = transportId;
                        transportToClient[transportId] = clientId;
                        pendingClients[clientId] = new PendingClient { ClientId = clientId };
                    }
                    else
                    {
                        SendToPeer(ServerClientId, ConnectionRequestMessage, writer =>
                        {
                            writer.WriteValueSafe(NetworkConfig.ProtocolVersion);
                            byte[] data = NetworkConfig.ConnectionData ?? new byte[0];
                            writer.WriteValueSafe(data.Length);
                            writer.WriteBytesSafe(data);
                        });
                    }
                    break;
                case NetworkEvent.Data:
                    HandleData(transportId, payload);
                    break;
                case NetworkEvent.Disconnect:
                    if (IsServer)
                    {
                        if (!transportToClient.TryGetValue(transportId, out ulong clientId))
                            return;
                        ForgetTransportClient(clientId);
                        RemoveClient(clientId);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(DisconnectReason))
                            DisconnectReason = activeTransport?.TakeDisconnectText() ?? "Disconnected from the server.";
                        InvokeSafely(OnClientDisconnectCallback, LocalClientId);
                        ShutdownInternal();
                    }
                    break;
                case NetworkEvent.TransportFailure:
                    Debug.LogWarning("[Netcode] Transport failure; shutting the session down.");
                    if (!IsServer && string.IsNullOrEmpty(DisconnectReason))
                        DisconnectReason = "Transport failure.";
                    try
                    {
                        OnTransportFailure?.Invoke();
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                    ShutdownInternal();
                    break;
            }
        }

        private void HandleData(ulong transportId, ArraySegment<byte> payload)
        {
            if (payload.Array == null || payload.Count == 0)
                return;
            ulong senderClientId = ServerClientId;
            if (IsServer && !transportToClient.TryGetValue(transportId, out senderClientId))
                return;
            var reader = new FastBufferReader(payload);
            reader.ReadValueSafe(out byte kind);
            try
            {
                switch (kind)
                {
                    case ConnectionRequestMessage when IsServer && pendingClients.ContainsKey(senderClientId):
                        reader.ReadValueSafe(out ushort protocol);
                        reader.ReadValueSafe(out int length);
                        byte[] data = new byte[length];
                        reader.ReadBytesSafe(ref data, length);
                        if (protocol != NetworkConfig.ProtocolVersion)
                        {
                            FinishApproval(senderClientId, new ConnectionApprovalResponse { Reason = "Protocol version mismatch." });
                            return;
                        }
                        RequestApproval(senderClientId, data);
                        break;
                    case ConnectionApprovedMessage when !IsServer:
                        reader.ReadValueSafe(out ulong assignedId);
                        LocalClientId = assignedId;
                        LocalClient = new NetworkClient { ClientId = assignedId };
                        connectedClients[assignedId] = LocalClient;
                        connectedClientIds.Add(assignedId);
                        IsConnectedClient = true;
                        InvokeSafely(OnClientConnectedCallback, assignedId);
                        break;
                    case DisconnectReasonMessage when !IsServer:
                        reader.ReadValueSafe(out string reason);
                        DisconnectReason = reason;
                        break;
                    case NamedMessage:
                        reader.ReadValueSafe(out string name);
                        CustomMessagingManager?.Deliver(name, senderClientId, new ArraySegment<byte>(payload.Array, payload.Offset + reader.Position, payload.Count - reader.Position));
                        break;
                    case RpcMessage:
                        ReceiveRpc(senderClientId, reader);
                        break;
                }
            }
            catch (OverflowException)
            {
                Debug.LogWarning("[Netcode] Dropped a malformed message.");
            }
        }

        /// <summary>Runs the approval callback (or approves by default); false if refused at once.</summary>
        private bool RequestApproval(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                try
                {
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? new byte[0] }, response);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    response.Approved = false;
                    response.Pending = false;
                }
            }
            else
            {
                response.Approved = true;
                response.CreatePlayerObject = NetworkConfig.PlayerPrefab != null;
            }
            if (response.Pending)
            {
                pendingClients[clientId] = new PendingClient { ClientId = clientId };
                pendingApprovals.Add(new PendingApproval { ClientId = clientId, Response = response });
                return true;
            }
            return FinishApproval(clientId, response);
        }

        private bool FinishApproval(ulong clientId, ConnectionApprovalResponse response)
        {
            pendingClients.Remove(clientId);
            bool local = clientId == LocalClientId && IsClient;
            if (!response.Approved)
            {
                string reason = string.IsNullOrEmpty(response.Reason) ? "Connection was not approved." : response.Reason;
                if (local)
                    DisconnectReason = reason;
                else if (clientToTransport.TryGetValue(clientId, out ulong transportId))
                {
                    SendToPeer(clientId, DisconnectReasonMessage, writer => writer.WriteValueSafe(reason));
                    activeTransport.DisconnectRemoteClient(transportId);
                    ForgetTransportClient(clientId);
                }
                return false;
            }
            var client = new NetworkClient { ClientId = clientId };
            connectedClients[clientId] = client;
            connectedClientIds.Add(clientId);
            if (local)
            {
                LocalClient = client;
                IsConnectedClient = true;
            }
            else
                SendToPeer(clientId, ConnectionApprovedMessage, writer => writer.WriteValueSafe(clientId));
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                GameObject player = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                NetworkObject networkObject = player.GetComponent<NetworkObject>();
                if (networkObject == null)
                    Debug.LogError("[Netcode] The player prefab has no NetworkObject component.");
                else
                    SpawnObject(networkObject, clientId, true);
            }
            InvokeSafely(OnClientConnectedCallback, clientId);
            return true;
        }

        /// <summary>Server side: a client left. Its player and owned objects are despawned and destroyed.</summary>
        private void RemoveClient(ulong clientId)
        {
            pendingClients.Remove(clientId);
            pendingApprovals.RemoveAll(approval => approval.ClientId == clientId);
            if (!connectedClients.TryGetValue(clientId, out NetworkClient client))
                return;
            foreach (NetworkObject owned in client.OwnedObjects.ToArray())
                if (owned != null && owned.IsSpawned)
                    DespawnObject(owned, true);
            connectedClients.Remove(clientId);
            connectedClientIds.Remove(clientId);
            InvokeSafely(OnClientDisconnectCallback, clientId);
        }

        private void ForgetTransportClient(ulong clientId)
        {
            if (clientToTransport.Remove(clientId, out ulong transportId))
                transportToClient.Remove(transportId);
        }

        internal void SpawnObject(NetworkObject networkObject, ulong ownerClientId, bool playerObject)
        {
            if (!IsServer)
            {
                Debug.LogError($"[Netcode] Only the server can spawn {networkObject.name}.");
                return;
            }
            if (networkObject.IsSpawned)
            {
                Debug.LogWarning($"[Netcode] {networkObject.name} is already spawned.");
                return;
            }
            ulong id = ++lastObjectId;
            networkObject.MarkSpawned(this, id, ownerClientId, playerObject);
            SpawnManager.SpawnedObjects[id] = networkObject;
            if (connectedClients.TryGetValue(ownerClientId, out NetworkClient owner))
            {
                owner.OwnedObjects.Add(networkObject);
                if (playerObject)
                    owner.PlayerObject = networkObject;
            }
            List<NetworkBehaviour> behaviours = networkObject.Behaviours;
            foreach (NetworkBehaviour behaviour in behaviours)
                behaviour.BindNetworkVariables();
            foreach (NetworkBehaviour behaviour in behaviours.ToArray())
            {
                try
                {
                    behaviour.OnNetworkSpawn();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        internal void DespawnObject(NetworkObject networkObject, bool destroy)
        {
            if (!networkObject.IsSpawned)
                return;
            // Behaviours see the object still spawned while OnNetworkDespawn runs.
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours.ToArray())
            {
                try
                {
                    behaviour.OnNetworkDespawn();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            SpawnManager.SpawnedObjects.Remove(networkObject.NetworkObjectId);
            if (connectedClients.TryGetValue(networkObject.OwnerClientId, out NetworkClient owner))
            {
                owner.OwnedObjects.Remove(networkObject);
                if (ReferenceEquals(owner.PlayerObject, networkObject))
                    owner.PlayerObject = null;
            }
            networkObject.MarkDespawned();
            if (destroy && networkObject != null)
                Destroy(networkObject.gameObject);
        }

        /// <summary>An RPC call that arrived (RpcMessaging.cs).</summary>
        partial void ReceiveRpc(ulong senderClientId, FastBufferReader reader);

        internal void SendNamedMessage(string messageName, ulong clientId, byte[] body, NetworkDelivery delivery)
        {
            SendToPeer(clientId, NamedMessage, writer =>
            {
                writer.WriteValueSafe(messageName);
                writer.WriteBytesSafe(body);
            }, delivery);
        }

        private void SendToPeer(ulong clientId, byte kind, Action<FastBufferWriter> write, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (!IsListening || activeTransport == null)
                return;
            ulong transportId;
            if (IsServer)
            {
                if (!clientToTransport.TryGetValue(clientId, out transportId))
                    return;
            }
            else
                transportId = activeTransport.ServerClientId;
            using (var writer = new FastBufferWriter(64, default, int.MaxValue))
            {
                writer.WriteValueSafe(kind);
                write(writer);
                activeTransport.Send(transportId, new ArraySegment<byte>(writer.ToArray()), delivery);
            }
        }

        /// <summary>
        /// Ends the session now: spawned objects are despawned and destroyed, remote clients are
        /// dropped and the transport is shut down. DisconnectReason stays for the caller to read.
        /// </summary>
        private void ShutdownInternal()
        {
            NetworkTransport transport = activeTransport;
            if (IsServer)
            {
                foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                    if (networkObject != null)
                        DespawnObject(networkObject, true);
                if (transport != null)
                    foreach (ulong transportId in new List<ulong>(clientToTransport.Values))
                        transport.DisconnectRemoteClient(transportId);
            }
            else if (transport != null && IsListening)
                transport.DisconnectLocalClient();
            SpawnManager.SpawnedObjects.Clear();
            if (transport != null)
            {
                transport.OnTransportEvent -= HandleTransportEvent;
                try
                {
                    transport.Shutdown();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            activeTransport = null;
            connectedClients.Clear();
            connectedClientIds.Clear();
            pendingClients.Clear();
            pendingApprovals.Clear();
            clientToTransport.Clear();
            transportToClient.Clear();
            IsServer = false;
            IsClient = false;
            IsListening = false;
            IsConnectedClient = false;
            LocalClient = null;
            LocalClientId = ServerClientId;
            CustomMessagingManager = null;
            ShutdownInProgress = false;
            running.Remove(this);
        }

        private static void InvokeSafely(Action<ulong> callback, ulong clientId)
        {
            if (callback == null)
                return;
            try
            {
                callback(clientId);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
