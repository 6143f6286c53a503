/*
 * Carries Unity Netcode traffic over Steam networking sockets, plus a provider that attaches the
 * transport component and configures it from the local Steam identity or a parsed relay endpoint.
 * ConfigureHost or ConfigureClient must set the virtual port and remote id before StartServer or
 * StartClient, which lazily register the connection status callback. The status callback accepts
 * incoming connections, records them in two mirrored maps and raises Connect and Disconnect
 * events. OnEarlyUpdate pumps Steam callbacks and drains each connection's queued messages into
 * Data events. Events are pushed straight through InvokeOnTransportEvent, so PollEvent has nothing
 * to return.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Steamworks;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent.Steamworks
{
    /// <summary>
    /// Acts as host or client, chosen by which Start method succeeds; serverMode selects the
    /// connection map on the host or the single serverConnection on a client.
    /// </summary>
    public sealed class SteamNetworkingSocketsTransport : NetworkTransport
    {
        /// <summary>
        /// Cap of 524288 bytes, applied when sending and when receiving; anything larger is dropped
        /// silently instead of raising an error.
        /// </summary>
        private const int MaximumMessageBytes = 512 * 1024;
        /// <summary>
        /// Host-side map from Netcode client id to connection; the id is the connection handle's
        /// own numeric value, set in OnConnectionStatusChanged.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, HSteamNetConnection>
            serverConnections = new();
        /// <summary>
        /// Reverse map keyed by the raw handle value; because the id equals that value, entries
        /// mirror serverConnections, and disconnect handling looks up here first.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, ulong>
            connectionIds = new();
        /// <summary>
        /// Holds up to 32 message pointers per ReceiveMessagesOnConnection call; each slot is
        /// released and zeroed after use.
        /// </summary>
        private readonly IntPtr[] receiveBuffer = new IntPtr[32];
        /// <summary>
        /// Held so the status callback stays registered; disposed and nulled in Shutdown.
        /// </summary>
        private Callback<SteamNetConnectionStatusChangedCallback_t> statusChanged;
        private HSteamListenSocket listenSocket = HSteamListenSocket.Invalid;
        private HSteamNetConnection serverConnection = HSteamNetConnection.Invalid;
        /// <summary>
        /// Zero means no host to dial, and StartClient refuses to start while it is zero.
        /// </summary>
        private ulong remoteSteamId;
        private ushort virtualPort;
        private bool initialized;
        private bool serverMode;
        private bool running;

        public override ulong ServerClientId => 0UL;
        /// <summary>
        /// True only in the editor or in Windows, Linux or macOS players.
        /// </summary>
        public override bool IsSupported
        {
            get
            {
                return Application.platform == RuntimePlatform.WindowsPlayer
                    || Application.platform == RuntimePlatform.LinuxPlayer
                    || Application.platform == RuntimePlatform.OSXPlayer
                    || Application.isEditor;
            }
        }

        /// <summary>
        /// The host dials no one, so the remote id is cleared, which also makes a later StartClient
        /// fail.
        /// </summary>
        internal void ConfigureHost(ushort targetVirtualPort)
        {
            remoteSteamId = 0UL;
            virtualPort = targetVirtualPort;
        }

        internal void ConfigureClient(ulong hostSteamId, ushort targetVirtualPort)
        {
            remoteSteamId = hostSteamId;
            virtualPort = targetVirtualPort;
        }

        /// <summary>
        /// Runs once until Shutdown resets initialized; InitRelayNetworkAccess starts relay access
        /// early so later P2P calls need not wait for it.
        /// </summary>
        public override void Initialize(NetworkManager networkManager = null)
        {
            if (initialized) return;
            statusChanged = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(
                OnConnectionStatusChanged
            );
            SteamNetworkingUtils.InitRelayNetworkAccess();
            initialized = true;
        }

        public override bool StartServer()
        {
            if (!initialized) Initialize();
            // A second start while running, or a virtual port above 999, is refused.
            if (running || virtualPort > 999) return false;
            try
            {
                listenSocket = SteamNetworkingSockets.CreateListenSocketP2P(
                    (int)virtualPort,
                    0,
                    null
                );
                // running is true only for a valid listen socket, and serverMode copies it, so a
                // failed start leaves both false.
                running = listenSocket != HSteamListenSocket.Invalid;
                serverMode = running;
                return running;
            }
            catch (Exception exception)
            {
                Debug.LogError("Steam relay server start failed: " + exception.Message);
                return false;
            }
        }

        public override bool StartClient()
        {
            if (!initialized) Initialize();
            // Needs ConfigureClient to have set a nonzero host id first.
            if (running || remoteSteamId == 0UL || virtualPort > 999) return false;
            try
            {
                SteamNetworkingIdentity identity = new();
                identity.SetSteamID64(remoteSteamId);
                serverConnection = SteamNetworkingSockets.ConnectP2P(
                    ref identity,
                    (int)virtualPort,
                    0,
                    null
                );
                // A valid handle only means the attempt began; Connect is raised later, when the
                // status callback reports Connected.
                running = serverConnection != HSteamNetConnection.Invalid;
                serverMode = false;
                return running;
            }
            catch (Exception exception)
            {
                Debug.LogError("Steam relay client start failed: " + exception.Message);
                return false;
            }
        }

        public override void Send(
            ulong clientId,
            ArraySegment<byte> payload,
            NetworkDelivery networkDelivery
        )
        {
            // Null, empty or oversized payloads are dropped without an event or log.
            if (
                !running
                || payload.Array == null
                || payload.Count <= 0
                || payload.Count > MaximumMessageBytes
            )
                return;
            // The host looks the client up by id; a client may only send to ServerClientId, so any
            // other id becomes Invalid and the send is skipped.
            var connection = serverMode
                ? serverConnections.GetValueOrDefault(clientId, HSteamNetConnection.Invalid)
                : clientId == ServerClientId
                    ? serverConnection
                    : HSteamNetConnection.Invalid;
            if (connection == HSteamNetConnection.Invalid) return;

            // The payload goes to unmanaged memory for the call only; finally frees it even if the
            // send throws.
            IntPtr native = Marshal.AllocHGlobal(payload.Count);
            try
            {
                Marshal.Copy(payload.Array, payload.Offset, native, payload.Count);
                // Steamworks send flags: 8|1 is reliable without Nagle delay, 4|1 is unreliable
                // no-delay, so the unreliable kinds may be dropped instead of queued.
                var flags = networkDelivery == NetworkDelivery.ReliableSequenced
                    || networkDelivery == NetworkDelivery.Reliable
                    || networkDelivery == NetworkDelivery.ReliableFragmentedSequenced
                    ? 8 | 1
                    : 4 | 1;
                var result = SteamNetworkingSockets.SendMessageToConnection(
                    connection,
                    native,
                    (uint)payload.Count,
                    flags,
                    out _
                );
                // Ignored counts as success; other results are only logged, with no transport
                // event.
                if (result != EResult.k_EResultOK && result != EResult.k_EResultIgnored)
                    Debug.LogWarning(
                        "Steam relay send failed: "
                        + result
                        + " ("
                        + payload.Count
                        + " bytes)"
                    );
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        /// <summary>
        /// RunCallbacks runs first so status changes are handled before receiving, and connections
        /// accepted in it are already in the map for this frame's drain.
        /// </summary>
        protected override void OnEarlyUpdate()
        {
            if (!running) return;
            try
            {
                SteamAPI.RunCallbacks();
                // A snapshot is iterated because Data handlers can call DisconnectRemoteClient,
                // and removing from the live dictionary during enumeration would throw.
                if (serverMode)
                    foreach (var entry in new System.Collections.Generic.List<
                        System.Collections.Generic.KeyValuePair<ulong, HSteamNetConnection>
                    >(serverConnections))
                        Receive(entry.Value, entry.Key);
                else if (serverConnection != HSteamNetConnection.Invalid)
                    Receive(serverConnection, ServerClientId);
            }
            catch (Exception exception)
            {
                // Any exception stops the transport and reports TransportFailure for the server
                // id.
                Debug.LogError("Steam relay receive failed: " + exception.Message);
                running = false;
                InvokeOnTransportEvent(
                    NetworkEvent.TransportFailure,
                    ServerClientId,
                    default,
                    Time.realtimeSinceStartup
                );
            }
        }

        /// <summary>
        /// Repeats batches of up to 32 until a call returns zero or a negative count, so one call
        /// empties the connection's queue.
        /// </summary>
        private void Receive(HSteamNetConnection connection, ulong clientId)
        {
            while (
                SteamNetworkingSockets.ReceiveMessagesOnConnection(
                    connection,
                    receiveBuffer,
                    receiveBuffer.Length
                ) is var count
                and > 0
            )
            for (int i = 0; i < count; i++)
            {
                var native = receiveBuffer[i];
                try
                {
                    var message = SteamNetworkingMessage_t.FromIntPtr(native);
                    // Empty or oversized messages are skipped, but finally still releases them.
                    if (message.m_cbSize <= 0 || message.m_cbSize > MaximumMessageBytes)
                        continue;
                    // Copied into a new managed array because Release frees the native buffer
                    // right after.
                    var payload = new byte[message.m_cbSize];
                    Marshal.Copy(message.m_pData, payload, 0, payload.Length);
                    InvokeOnTransportEvent(
                        NetworkEvent.Data,
                        clientId,
                        new ArraySegment<byte>(payload),
                        Time.realtimeSinceStartup
                    );
                }
                finally
                {
                    SteamNetworkingMessage_t.Release(native);
                    receiveBuffer[i] = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Callbacks that arrive while not running are ignored.
        /// </summary>
        private void OnConnectionStatusChanged(SteamNetConnectionStatusChangedCallback_t change)
        {
            if (!running) return;
            HSteamNetConnection connection = change.m_hConn;
            var state = change.m_info.m_eState;
            // The host accepts any Connecting peer on its own listen socket; if accept fails the
            // connection is closed, and Connected will follow only on success.
            if (
                state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
                && serverMode
                && change.m_info.m_hListenSocket == listenSocket
            )
            {
                if (
                    SteamNetworkingSockets.AcceptConnection(connection) != EResult.k_EResultOK
                )
                    SteamNetworkingSockets.CloseConnection(
                        connection,
                        0,
                        "ASCENT_ACCEPT_FAILED",
                        false
                    );
                return;
            }
            if (
                state
                == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
            )
            {
                if (serverMode)
                {
                    // The handle value becomes the client id, so handle 3 is reported as client 3.
                    ulong clientId = connection.m_HSteamNetConnection;
                    // A repeated Connected callback for a known handle raises no second Connect.
                    if (!serverConnections.ContainsKey(clientId))
                    {
                        serverConnections[clientId] = connection;
                        connectionIds[connection.m_HSteamNetConnection] = clientId;
                        InvokeOnTransportEvent(
                            NetworkEvent.Connect,
                            clientId,
                            default,
                            Time.realtimeSinceStartup
                        );
                    }
                }
                else if (connection == serverConnection)
                    InvokeOnTransportEvent(
                        NetworkEvent.Connect,
                        ServerClientId,
                        default,
                        Time.realtimeSinceStartup
                    );
                return;
            }
            // Other states fall through with no action.
            if (
                state
                is ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
                or ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally
            )
            {
                ulong clientId;
                if (serverMode)
                {
                    // A handle not in the map, because it never reached Connected or
                    // DisconnectRemoteClient already removed it, is closed without a Disconnect
                    // event.
                    if (!connectionIds.Remove(
                        connection.m_HSteamNetConnection,
                        out clientId
                    ))
                    {
                        SteamNetworkingSockets.CloseConnection(
                            connection,
                            0,
                            string.Empty,
                            false
                        );
                        return;
                    }
                    serverConnections.Remove(clientId);
                }
                else
                {
                    // A client ignores closures of any connection but its current server
                    // connection.
                    if (connection != serverConnection)
                        return;
                    clientId = ServerClientId;
                    serverConnection = HSteamNetConnection.Invalid;
                }
                // The reason is set before the Disconnect event so handlers can read it, and the
                // Steam end-debug text goes along as detail.
                SetDisconnectEvent(
                    state
                        == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
                        ? DisconnectEvents.ClosedByRemote
                        : DisconnectEvents.ProtocolError,
                    change.m_info.m_szEndDebug
                );
                InvokeOnTransportEvent(
                    NetworkEvent.Disconnect,
                    clientId,
                    default,
                    Time.realtimeSinceStartup
                );
                // Closing frees the handle after the peer closed it or a local problem ended it.
                SteamNetworkingSockets.CloseConnection(
                    connection,
                    0,
                    string.Empty,
                    false
                );
            }
        }

        /// <summary>
        /// Host side: both map entries go first, so the later ClosedByPeer callback finds nothing
        /// and raises no second Disconnect; linger lets queued reliable data flush.
        /// </summary>
        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (!serverConnections.Remove(
                clientId,
                out var connection
            ))
                return;
            connectionIds.Remove(
                connection.m_HSteamNetConnection
            );
            SteamNetworkingSockets.CloseConnection(
                connection,
                0,
                "ASCENT_SERVER_DISCONNECT",
                true
            );
        }

        /// <summary>
        /// Client side: the handle is closed with linger and cleared, so Shutdown will not close it
        /// again.
        /// </summary>
        public override void DisconnectLocalClient()
        {
            if (serverConnection == HSteamNetConnection.Invalid)
                return;
            SteamNetworkingSockets.CloseConnection(
                serverConnection,
                0,
                "ASCENT_CLIENT_DISCONNECT",
                true
            );
            serverConnection = HSteamNetConnection.Invalid;
        }

        /// <summary>
        /// On a client every id maps to the server connection; on the host an unknown id gives 0.
        /// </summary>
        public override ulong GetCurrentRtt(ulong clientId)
        {
            var connection = serverMode
                ? serverConnections.GetValueOrDefault(
                    clientId,
                    HSteamNetConnection.Invalid
                )
                : serverConnection;
            if (connection == HSteamNetConnection.Invalid)
                return 0UL;
            SteamNetConnectionRealTimeStatus_t status = new();
            SteamNetConnectionRealTimeLaneStatus_t laneStatus = new();
            // Reads lane count 0 and returns ping in milliseconds, clamping a negative value to 0;
            // any non-OK result also gives 0.
            return SteamNetworkingSockets.GetConnectionRealTimeStatus(
                connection,
                ref status,
                0,
                ref laneStatus
            ) == EResult.k_EResultOK
                ? (ulong)Mathf.Max(0, status.m_nPing)
                : 0UL;
        }

        /// <summary>
        /// Always Nothing, since events are raised directly from callbacks and OnEarlyUpdate.
        /// </summary>
        public override NetworkEvent PollEvent(
            out ulong clientId,
            out ArraySegment<byte> payload,
            out float receiveTime
        )
        {
            clientId = 0UL;
            payload = default;
            receiveTime = 0f;
            return NetworkEvent.Nothing;
        }

        /// <summary>
        /// Closes every connection without linger, clears both maps and the listen socket, and
        /// disposes the callback; resetting initialized makes the next start register it again.
        /// </summary>
        public override void Shutdown()
        {
            if (serverConnection != HSteamNetConnection.Invalid)
                SteamNetworkingSockets.CloseConnection(
                    serverConnection,
                    0,
                    "ASCENT_SHUTDOWN",
                    false
                );
            foreach (var connection in serverConnections.Values)
                SteamNetworkingSockets.CloseConnection(
                    connection,
                    0,
                    "ASCENT_SHUTDOWN",
                    false
                );
            serverConnections.Clear();
            connectionIds.Clear();
            serverConnection = HSteamNetConnection.Invalid;
            if (listenSocket != HSteamListenSocket.Invalid)
                SteamNetworkingSockets.CloseListenSocket(listenSocket);
            listenSocket = HSteamListenSocket.Invalid;
            running = false;
            serverMode = false;
            statusChanged?.Dispose();
            statusChanged = null;
            initialized = false;
        }

        /// <summary>
        /// Unity calls this when the component is destroyed, so connections and the callback are
        /// freed if a start or Initialize ran.
        /// </summary>
        private void OnDestroy()
        {
            if (running || initialized)
                Shutdown();
        }
    }

    /// <summary>
    /// Preserve keeps the class from being stripped from builds.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class SteamNetworkingSocketsTransportProvider
        : IAscentNetworkTransportProvider
    {
        /// <summary>
        /// The host always advertises and listens on virtual port 0, whatever port is passed in.
        /// </summary>
        private const ushort DefaultVirtualPort = 0;
        public string ProviderName => "STEAM DATAGRAM RELAY";
        public bool IsAvailable =>
            SteamPlatformBridgeRegistry.Current?.IsAvailable == true;
        public bool SupportsInternetRelay => true;
        public string AdvertisedAddress { get; private set; } = string.Empty;

        /// <summary>
        /// Reuses an existing transport component on the object instead of adding another.
        /// </summary>
        public NetworkTransport Attach(GameObject sessionObject) =>
            sessionObject.TryGetComponent(out SteamNetworkingSocketsTransport existing)
                ? existing : sessionObject.AddComponent<SteamNetworkingSocketsTransport>();

        public bool ConfigureHost(NetworkTransport transport, ushort port, out string error)
        {
            if (transport is not SteamNetworkingSocketsTransport
                steamTransport)
            {
                error = "STEAM_TRANSPORT_COMPONENT_MISMATCH";
                return false;
            }
            try
            {
                // May throw when Steam is not running; the catch turns that into an error code.
                var steamId = SteamUser.GetSteamID().m_SteamID;
                AdvertisedAddress = SteamRelayEndpoint.Format(
                    steamId,
                    DefaultVirtualPort
                );
                // An empty formatted address is treated as a missing Steam identity and the
                // transport is left unconfigured.
                if (string.IsNullOrEmpty(AdvertisedAddress))
                {
                    error = "STEAM_IDENTITY_UNAVAILABLE";
                    return false;
                }
                steamTransport.ConfigureHost(DefaultVirtualPort);
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                // Only the exception's type name is kept in the error code.
                error = "STEAM_TRANSPORT_UNAVAILABLE:" + exception.GetType().Name;
                return false;
            }
        }

        public bool ConfigureClient(
            NetworkTransport transport,
            string endpoint,
            out string error
        )
        {
            if (transport is not SteamNetworkingSocketsTransport
                steamTransport)
            {
                error = "STEAM_TRANSPORT_COMPONENT_MISMATCH";
                return false;
            }
            // On a parse failure the transport keeps its previous settings.
            if (!SteamRelayEndpoint.TryParse(
                endpoint,
                out var hostSteamId,
                out var virtualPort
            ))
            {
                error = "STEAM_RELAY_ENDPOINT_INVALID";
                return false;
            }
            steamTransport.ConfigureClient(hostSteamId, virtualPort);
            error = string.Empty;
            return true;
        }
    }
}
