// Stand-in for Unity Transport (Unity.Netcode.Transports.UTP): an in-process network; a client reaches only a server listening in this same process.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// A server registers its port; a client connecting to a loopback address (or the server's
    /// own listen address) on that port is linked to it and both sides get Connect. Payloads are
    /// copied into the other side's queue. With nothing listening the connection is refused after
    /// a few polls: the client gets Disconnect with a refused-connection reason.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        internal struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        private struct QueuedEvent
        {
            public NetworkEvent Type;
            public ulong ClientId;
            public byte[] Payload;
        }

        private const int ConnectPollsBeforeRefusal = 3;
        private static readonly Dictionary<ushort, UnityTransport> listeners = new Dictionary<ushort, UnityTransport>();

        internal ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = "127.0.0.1" };
        public int DisconnectTimeoutMS = 30000;

        private readonly Queue<QueuedEvent> events = new Queue<QueuedEvent>();
        private readonly Dictionary<ulong, UnityTransport> peers = new Dictionary<ulong, UnityTransport>();
        [NonSerialized] private ulong nextPeerId = 1;
        [NonSerialized] private bool listening;
        [NonSerialized] private bool connecting;
        [NonSerialized] private int connectPolls;
        [NonSerialized] private UnityTransport server;
        [NonSerialized] private ulong idAtServer;

        public override ulong ServerClientId => 0UL;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData
            {
                Address = ipv4Address,
                Port = port,
                ServerListenAddress = string.IsNullOrEmpty(listenAddress) ? ipv4Address : listenAddress
            };
        }

        public override void Initialize(NetworkManager networkManager = null)
        {
        }

        public override bool StartServer()
        {
            if (listening || connecting || server != null)
                return false;
            lock (listeners)
            {
                if (listeners.TryGetValue(ConnectionData.Port, out UnityTransport other) && other != null && other.listening)
                {
                    Debug.LogError($"[UnityTransport] Port {ConnectionData.Port} is already in use.");
                    return false;
                }
                listeners[ConnectionData.Port] = this;
            }
            listening = true;
            return true;
        }

        public override bool StartClient()
        {
            if (listening || connecting || server != null || string.IsNullOrWhiteSpace(ConnectionData.Address))
                return false;
            connecting = true;
            connectPolls = 0;
            return true;
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            byte[] copy = new byte[payload.Count];
            if (payload.Count > 0)
                Array.Copy(payload.Array, payload.Offset, copy, 0, payload.Count);
            if (listening)
            {
                if (peers.TryGetValue(clientId, out UnityTransport peer))
                    peer.Enqueue(NetworkEvent.Data, ServerClientId, copy);
            }
            else
                server?.Enqueue(NetworkEvent.Data, idAtServer, copy);
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            receiveTime = Time.realtimeSinceStartup;
            if (connecting)
                TryConnect();
            if (events.Count == 0)
            {
                clientId = 0UL;
                payload = default;
                return NetworkEvent.Nothing;
            }
            QueuedEvent next = events.Dequeue();
            clientId = next.ClientId;
            payload = next.Payload != null ? new ArraySegment<byte>(next.Payload) : default;
            return next.Type;
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (listening && peers.Remove(clientId, out UnityTransport peer))
                peer.ServerClosed("The server closed the connection.");
        }

        public override void DisconnectLocalClient()
        {
            connecting = false;
            if (server == null)
                return;
            UnityTransport host = server;
            server = null;
            if (host.peers.Remove(idAtServer))
                host.Enqueue(NetworkEvent.Disconnect, idAtServer, null);
        }

        public override ulong GetCurrentRtt(ulong clientId)
        {
            return 0UL;
        }

        public override void Shutdown()
        {
            if (listening)
            {
                lock (listeners)
                {
                    if (listeners.TryGetValue(ConnectionData.Port, out UnityTransport registered) && ReferenceEquals(registered, this))
                        listeners.Remove(ConnectionData.Port);
                }
                foreach (UnityTransport peer in new List<UnityTransport>(peers.Values))
                    peer.ServerClosed("The server shut down.");
                peers.Clear();
                listening = false;
            }
            DisconnectLocalClient();
            events.Clear();
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void Enqueue(NetworkEvent type, ulong clientId, byte[] payload)
        {
            events.Enqueue(new QueuedEvent { Type = type, ClientId = clientId, Payload = payload });
        }

        private void ServerClosed(string message)
        {
            server = null;
            SetDisconnectEvent(DisconnectEvents.ClosedByRemote, message);
            Enqueue(NetworkEvent.Disconnect, ServerClientId, null);
        }

        /// <summary>Links to a server in this process listening on the target port, or refuses after a few polls.</summary>
        private void TryConnect()
        {
            UnityTransport host;
            lock (listeners)
                listeners.TryGetValue(ConnectionData.Port, out host);
            if (host != null && host != this && host.listening && host.Accepts(ConnectionData.Address))
            {
                connecting = false;
                server = host;
                idAtServer = host.nextPeerId++;
                host.peers[idAtServer] = this;
                host.Enqueue(NetworkEvent.Connect, idAtServer, null);
                Enqueue(NetworkEvent.Connect, ServerClientId, null);
                return;
            }
            if (++connectPolls < ConnectPollsBeforeRefusal)
                return;
            connecting = false;
            SetDisconnectEvent(DisconnectEvents.ProtocolError,
                $"Connection refused: no server is listening at {ConnectionData.Address}:{ConnectionData.Port}.");
            Enqueue(NetworkEvent.Disconnect, ServerClientId, null);
        }

        private bool Accepts(string address)
        {
            string bound = ConnectionData.ServerListenAddress ?? ConnectionData.Address;
            if (string.Equals(bound, address, StringComparison.OrdinalIgnoreCase))
                return true;
            // Only this machine's loopback reaches a server bound to all interfaces or to loopback.
            return IsLoopback(address) && (bound == "0.0.0.0" || bound == "::" || IsLoopback(bound));
        }

        private static bool IsLoopback(string address)
        {
            return address == "127.0.0.1" || address == "::1" || string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase);
        }
    }
}
