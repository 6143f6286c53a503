// Stand-in for Netcode for GameObjects (Unity.Netcode): the session manager. Runs a host, server or client in this process over the configured transport, and copies the server's spawned objects to the clients.
using System;
using System.Collections.Generic;
using Unity.Netcode.Components;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// StartHost/StartServer start the configured transport as a server; a host's own client is
    /// approved and gets its player object at once. Each frame the manager pumps its transport:
    /// a remote client connects, sends a connection request, is approved (or refused with a reason),
    /// is sent the connected client ids and every object already spawned, and gets a player object;
    /// the server's OnClientConnectedCallback runs once the client reports it has copied them.
    /// The server sends each spawn (prefab, id, owner, position, rotation and variable values), each
    /// despawn, each variable write and each NetworkTransform state to the approved clients, which
    /// copy the network prefab and keep the copy in step. Every message from the server carries its
    /// clock, which a client's ServerTime follows. The transport is pumped at the start of each
    /// frame, before any Update, and Shutdown takes effect after LateUpdate.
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
        private const byte ConnectedClientsMessage = 10;
        private const byte SynchronizedMessage = 11;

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
        // Server side: approved remote clients that have not yet reported the spawned objects copied.
        private readonly HashSet<ulong> synchronizingClients = new HashSet<ulong>();
        private readonly Dictionary<ulong, ulong> clientToTransport = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, ulong> transportToClient = new Dictionary<ulong, ulong>();
        [NonSerialized] private NetworkTransport activeTransport;
        [NonSerialized] private ulong nextClientId;
        [NonSerialized] private ulong lastObjectId;
        [NonSerialized] private double clockOffset;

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

        /// <summary>Seconds since the server's session started, advancing with the frames' unscaled time; a client sets it from the clock each server message carries.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Math.Max(0d, Time.unscaledTimeAsDouble + clockOffset) : 0d);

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
            // This stub names a network prefab by its GameObject name, and clients find the prefab
            // to copy by that name. With two registered prefabs of the same name, the first one
            // wins. The library names prefabs by the NetworkObject's GlobalObjectIdHash instead.
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null)
                Debug.LogWarning($"[Netcode] Network prefab {prefab.name} has no NetworkObject component.");
            else
                networkObject.PrefabId = prefab.name;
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
            clockOffset = -Time.unscaledTimeAsDouble;
            // The player prefab is a network prefab too: clients copy it by the same name.
            AddNetworkPrefab(NetworkConfig.PlayerPrefab);
            CustomMessagingManager = new CustomMessagingManager(this);
            if (!running.Contains(this))
                running.Add(this);
            return true;
        }

        /// <summary>Asks to end the session; it ends at the end of this frame.</summary>
        public void Shutdown(bool discardBufferedMessages = false)
        {
            // The discardBufferedMessages argument is ignored in this stub, and the session always
            // ends after this frame's LateUpdate. In the library, true drops messages still queued
            // instead of handling or sending them before the shutdown.
            if (IsListening)
                ShutdownInProgress = true;
        }

        /// <summary>Server only: tells the client why, drops its connection and removes it.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer)
            {
                // In this stub a non-server caller gets only a logged error, and nothing changes.
                // The library's DisconnectClient throws NotServerException when it is called on a
                // client.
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
            try
            {
                reader.ReadValueSafe(out byte kind);
                if (!IsServer)
                {
                    reader.ReadValueSafe(out double serverTime);
                    // The client's clock takes the sender's time from the latest server message as
                    // it stands. There is no tick rate or round-trip estimate, unlike the
                    // library's NetworkTimeSystem, which derives ServerTime from ticks and
                    // measured latency.
                    clockOffset = serverTime - Time.unscaledTimeAsDouble;
                }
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
                    case SynchronizedMessage when !IsServer:
                        SendToPeer(ServerClientId, SynchronizedMessage, writer => { });
                        break;
                    case SynchronizedMessage when IsServer:
                        if (synchronizingClients.Remove(senderClientId))
                            InvokeSafely(OnClientConnectedCallback, senderClientId);
                        break;
                    case DisconnectReasonMessage when !IsServer:
                        reader.ReadValueSafe(out string reason);
                        DisconnectReason = reason;
                        break;
                    case ConnectedClientsMessage when !IsServer:
                        ReadConnectedClients(reader);
                        break;
                    case CreateObjectMessage when !IsServer:
                        CreateRemoteObject(reader);
                        break;
                    case DestroyObjectMessage when !IsServer:
                        reader.ReadValueSafe(out ulong destroyedId);
                        if (SpawnManager.SpawnedObjects.TryGetValue(destroyedId, out NetworkObject destroyed) && destroyed != null)
                            DespawnObject(destroyed, true);
                        break;
                    case VariableValueMessage when !IsServer:
                        if (ReadTargetBehaviour(reader) is NetworkBehaviour owner)
                        {
                            reader.ReadValueSafe(out ushort variableIndex);
                            if (variableIndex < owner.NetworkVariables.Count)
                                owner.NetworkVariables[variableIndex].ReadValue(reader, true);
                        }
                        break;
                    case TransformStateMessage when !IsServer:
                        if (ReadTargetBehaviour(reader) is NetworkTransform networkTransform)
                            networkTransform.ReceiveState(reader);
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

        /// <summary>The object id and behaviour index of a variable, transform or RPC message, as the behaviour they name (null if not spawned here).</summary>
        private NetworkBehaviour ReadTargetBehaviour(FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong objectId);
            reader.ReadValueSafe(out ushort behaviourIndex);
            if (!SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject networkObject) || networkObject == null)
                return null;
            List<NetworkBehaviour> behaviours = networkObject.Behaviours;
            return behaviourIndex < behaviours.Count ? behaviours[behaviourIndex] : null;
        }

        /// <summary>Client side: the server's list of connected client ids replaces this client's.</summary>
        private void ReadConnectedClients(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            var ids = new List<ulong>();
            for (int index = 0; index < count; index++)
            {
                reader.ReadValueSafe(out ulong id);
                ids.Add(id);
            }
            foreach (ulong id in connectedClientIds)
                if (!ids.Contains(id))
                    connectedClients.Remove(id);
            connectedClientIds.Clear();
            connectedClientIds.AddRange(ids);
            foreach (ulong id in ids)
                if (!connectedClients.ContainsKey(id))
                    connectedClients[id] = new NetworkClient { ClientId = id };
        }

        /// <summary>Client side: copies the network prefab the server spawned, with its id, owner, place and variable values, and spawns the copy.</summary>
        private void CreateRemoteObject(FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong objectId);
            reader.ReadValueSafe(out string prefabId);
            reader.ReadValueSafe(out ulong ownerClientId);
            reader.ReadValueSafe(out bool playerObject);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out Quaternion rotation);
            if (SpawnManager.SpawnedObjects.ContainsKey(objectId))
                return;
            GameObject prefab = NetworkConfig.Prefabs.Find(candidate => candidate != null && candidate.name == prefabId);
            if (prefab == null || prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogWarning($"[Netcode] The server spawned object {objectId} from network prefab '{prefabId}', which is not registered here.");
                return;
            }
            NetworkObject networkObject = Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            AddSpawnedObject(networkObject, objectId, ownerClientId, playerObject);
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
                foreach (NetworkVariableBase variable in behaviour.NetworkVariables)
                    variable.ReadValue(reader, false);
            RunNetworkSpawn(networkObject);
        }

        /// <summary>Server side: what a client needs to copy a spawned object.</summary>
        private static void WriteObject(FastBufferWriter writer, NetworkObject networkObject)
        {
            writer.WriteValueSafe(networkObject.NetworkObjectId);
            writer.WriteValueSafe(networkObject.PrefabId);
            writer.WriteValueSafe(networkObject.OwnerClientId);
            writer.WriteValueSafe(networkObject.IsPlayerObject);
            writer.WriteValueSafe(networkObject.transform.position);
            writer.WriteValueSafe(networkObject.transform.rotation);
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
                foreach (NetworkVariableBase variable in behaviour.NetworkVariables)
                    variable.WriteValue(writer);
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
            {
                SendToPeer(clientId, ConnectionApprovedMessage, writer => writer.WriteValueSafe(clientId));
                SendConnectedClients();
                foreach (NetworkObject spawned in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                    if (spawned != null)
                        SendToPeer(clientId, CreateObjectMessage, writer => WriteObject(writer, spawned));
            }
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                GameObject player = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                NetworkObject networkObject = player.GetComponent<NetworkObject>();
                if (networkObject == null)
                    Debug.LogError("[Netcode] The player prefab has no NetworkObject component.");
                else
                    SpawnObject(networkObject, clientId, true);
            }
            if (local)
                InvokeSafely(OnClientConnectedCallback, clientId);
            else
            {
                // Sent after every spawn, so the client's answer means it has copied them all.
                synchronizingClients.Add(clientId);
                SendToPeer(clientId, SynchronizedMessage, writer => { });
            }
            return true;
        }

        /// <summary>Server side: a client left. Its player and owned objects are despawned and destroyed.</summary>
        private void RemoveClient(ulong clientId)
        {
            pendingClients.Remove(clientId);
            pendingApprovals.RemoveAll(approval => approval.ClientId == clientId);
            synchronizingClients.Remove(clientId);
            if (!connectedClients.TryGetValue(clientId, out NetworkClient client))
                return;
            foreach (NetworkObject owned in client.OwnedObjects.ToArray())
                if (owned != null && owned.IsSpawned)
                    DespawnObject(owned, true);
            connectedClients.Remove(clientId);
            connectedClientIds.Remove(clientId);
            SendConnectedClients();
            InvokeSafely(OnClientDisconnectCallback, clientId);
        }

        private void SendConnectedClients()
        {
            SendToClients(ConnectedClientsMessage, writer =>
            {
                writer.WriteValueSafe(connectedClientIds.Count);
                foreach (ulong id in connectedClientIds)
                    writer.WriteValueSafe(id);
            });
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
                // In this stub a spawn on a client only logs an error. In the library, spawning a
                // NetworkObject from a client throws NotServerException.
                Debug.LogError($"[Netcode] Only the server can spawn {networkObject.name}.");
                return;
            }
            if (networkObject.IsSpawned)
            {
                // Spawning an object that is already spawned only logs a warning here. The library
                // throws SpawnStateException in that case.
                Debug.LogWarning($"[Netcode] {networkObject.name} is already spawned.");
                return;
            }
            AddSpawnedObject(networkObject, ++lastObjectId, ownerClientId, playerObject);
            RunNetworkSpawn(networkObject);
            if (!networkObject.IsSpawned)
                return;
            SendToClients(CreateObjectMessage, writer => WriteObject(writer, networkObject));
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
                if (behaviour is NetworkTransform networkTransform)
                    networkTransform.RememberSentState();
        }

        private void AddSpawnedObject(NetworkObject networkObject, ulong id, ulong ownerClientId, bool playerObject)
        {
            networkObject.MarkSpawned(this, id, ownerClientId, playerObject);
            SpawnManager.SpawnedObjects[id] = networkObject;
            if (connectedClients.TryGetValue(ownerClientId, out NetworkClient owner))
            {
                owner.OwnedObjects.Add(networkObject);
                if (playerObject)
                    owner.PlayerObject = networkObject;
            }
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
                behaviour.BindNetworkVariables();
        }

        private static void RunNetworkSpawn(NetworkObject networkObject)
        {
            foreach (NetworkBehaviour behaviour in networkObject.Behaviours.ToArray())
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
            if (IsServer)
                SendToClients(DestroyObjectMessage, writer => writer.WriteValueSafe(networkObject.NetworkObjectId));
            if (destroy && networkObject != null)
                Destroy(networkObject.gameObject);
        }

        /// <summary>Server side: a variable's new value, to every client.</summary>
        internal void SendVariableValue(NetworkBehaviour behaviour, NetworkVariableBase variable)
        {
            SendToClients(VariableValueMessage, writer =>
            {
                WriteTarget(writer, behaviour);
                writer.WriteValueSafe((ushort)variable.Index);
                variable.WriteValue(writer);
            });
        }

        /// <summary>Server side: a NetworkTransform's new state, to every client.</summary>
        internal void SendTransformState(NetworkTransform networkTransform, Action<FastBufferWriter> writeState, NetworkDelivery delivery)
        {
            SendToClients(TransformStateMessage, writer =>
            {
                WriteTarget(writer, networkTransform);
                writeState(writer);
            }, delivery);
        }

        private static void WriteTarget(FastBufferWriter writer, NetworkBehaviour behaviour)
        {
            NetworkObject networkObject = behaviour.NetworkObject;
            writer.WriteValueSafe(networkObject.NetworkObjectId);
            writer.WriteValueSafe((ushort)networkObject.Behaviours.IndexOf(behaviour));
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

        /// <summary>Server side: one message to every approved remote client.</summary>
        private void SendToClients(byte kind, Action<FastBufferWriter> write, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong clientId in connectedClientIds)
                SendToPeer(clientId, kind, write, delivery);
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
                if (IsServer)
                    writer.WriteValueSafe(ServerTime.Time);
                write(writer);
                activeTransport.Send(transportId, new ArraySegment<byte>(writer.ToArray()), delivery);
            }
        }

        /// <summary>
        /// Ends the session now: spawned objects (on a client, its copies) are despawned and
        /// destroyed, remote clients are dropped and the transport is shut down. DisconnectReason
        /// stays for the caller to read.
        /// </summary>
        private void ShutdownInternal()
        {
            NetworkTransport transport = activeTransport;
            foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (networkObject != null)
                    DespawnObject(networkObject, true);
            if (IsServer)
            {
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
            synchronizingClients.Clear();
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
