// Stand-in for Unity Transport (Unity.Netcode.Transports.UTP): carries payloads between processes over TCP on the configured address and port.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// A server listens on its listen address and port; a client connects to the address and port
    /// without holding up the frame. Each payload travels whole as one frame (a kind byte, a
    /// four-byte length, the bytes), in order and reliably whatever delivery is asked. Both sides
    /// ping each other twice a second: the answer measures the round trip, and a peer heard
    /// nothing from for DisconnectTimeoutMS is dropped. The sockets are read and written on the
    /// main thread when the NetworkManager pumps the transport each frame.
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

        private sealed class Connection
        {
            public ulong Id;
            public Socket Socket;
            public readonly MemoryStream Incoming = new MemoryStream();
            public readonly MemoryStream Outgoing = new MemoryStream();
            public long LastHeard = Stopwatch.GetTimestamp();
            public long LastPing;
            public ulong RoundTripMs;
            // Closing: dropped by this side; what is queued still goes out, then the send side shuts.
            public bool Closing;
            public bool SendShut;
        }

        private const byte DataFrame = 0;
        private const byte PingFrame = 1;
        private const byte PongFrame = 2;
        private const int HeaderSize = 5;
        private const double PingIntervalSeconds = 0.5;

        /// <summary>
        /// Internal here, where Unity's transport exposes ConnectionData as a public field.
        /// </summary>
        internal ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = "127.0.0.1" };
        public int DisconnectTimeoutMS = 30000;

        private readonly Queue<QueuedEvent> events = new Queue<QueuedEvent>();
        private readonly Dictionary<ulong, Connection> connections = new Dictionary<ulong, Connection>();
        private readonly List<Connection> closing = new List<Connection>();
        private readonly byte[] chunk = new byte[65536];
        [NonSerialized] private ulong nextPeerId = 1;
        [NonSerialized] private Socket listener;
        [NonSerialized] private Socket connectingSocket;
        [NonSerialized] private Task connectTask;
        [NonSerialized] private long connectStarted;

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
            if (listener != null || connectTask != null || connections.Count > 0)
                return false;
            string bound = ConnectionData.ServerListenAddress ?? ConnectionData.Address;
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IPAddress address = IPAddress.TryParse(bound, out IPAddress parsed)
                    ? parsed
                    : Array.Find(Dns.GetHostAddresses(bound), candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
                // On Linux the runtime's bind sets SO_REUSEADDR, so a new server takes the port while the last
                // session's connections linger in TIME_WAIT; ReuseAddress stays off (it would also let two servers share the port).
                socket.Bind(new IPEndPoint(address, ConnectionData.Port));
                socket.Listen(16);
                socket.Blocking = false;
            }
            catch (Exception exception) when (exception is SocketException || exception is ArgumentException)
            {
                socket.Dispose();
                bool inUse = exception is SocketException socketException && socketException.SocketErrorCode == SocketError.AddressAlreadyInUse;
                Debug.LogError(inUse
                    ? $"[UnityTransport] Port {ConnectionData.Port} is already in use."
                    : $"[UnityTransport] Cannot listen on {bound}:{ConnectionData.Port}: {exception.Message}");
                return false;
            }
            listener = socket;
            // Ids count from 1 each session, in accept order: the order the manager numbers its clients in.
            nextPeerId = 1;
            return true;
        }

        public override bool StartClient()
        {
            if (listener != null || connectTask != null || connections.Count > 0 || string.IsNullOrWhiteSpace(ConnectionData.Address))
                return false;
            connectingSocket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            connectTask = IPAddress.TryParse(ConnectionData.Address, out IPAddress address)
                ? connectingSocket.ConnectAsync(address, ConnectionData.Port)
                : connectingSocket.ConnectAsync(ConnectionData.Address, ConnectionData.Port);
            connectStarted = Stopwatch.GetTimestamp();
            return true;
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            if (!connections.TryGetValue(listener != null ? clientId : ServerClientId, out Connection connection))
                return;
            // The payload is framed and pushed to the socket at once, instead of waiting in a
            // per-client send queue that Unity's transport flushes once a frame, so every call
            // costs a socket send.
            WriteFrame(connection, DataFrame, payload.Array, payload.Offset, payload.Count);
            Flush(connection);
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            // Events come out of the queue one per call, filled by OnEarlyUpdate, whereas Unity's
            // transport returns Nothing from PollEvent and raises its events itself during its
            // early update.
            receiveTime = Time.realtimeSinceStartup;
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
            if (listener != null && connections.Remove(clientId, out Connection connection))
                BeginClose(connection);
        }

        public override void DisconnectLocalClient()
        {
            CancelConnect();
            if (listener == null && connections.Remove(ServerClientId, out Connection connection))
                BeginClose(connection);
        }

        /// <summary>The last measured round trip to that peer in milliseconds; 0 before the first answer.</summary>
        public override ulong GetCurrentRtt(ulong clientId)
        {
            return connections.TryGetValue(listener != null ? clientId : ServerClientId, out Connection connection) ? connection.RoundTripMs : 0UL;
        }

        public override void Shutdown()
        {
            CancelConnect();
            listener?.Dispose();
            listener = null;
            foreach (Connection connection in connections.Values)
                BeginClose(connection);
            connections.Clear();
            // What is still queued goes out now; a peer's unread bytes are drained so the close is not a reset.
            foreach (Connection connection in closing)
            {
                Flush(connection);
                ShutSend(connection);
                while (connection.Socket.Receive(chunk, 0, chunk.Length, SocketFlags.None, out SocketError error) > 0 && error == SocketError.Success)
                {
                }
                connection.Socket.Dispose();
            }
            closing.Clear();
            events.Clear();
        }

        protected override void OnEarlyUpdate()
        {
            if (connectTask != null)
                PumpConnect();
            while (listener != null && listener.Poll(0, SelectMode.SelectRead))
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (SocketException)
                {
                    break;
                }
                var connection = new Connection { Id = nextPeerId++, Socket = socket };
                socket.NoDelay = true;
                socket.Blocking = false;
                connections[connection.Id] = connection;
                Enqueue(NetworkEvent.Connect, connection.Id, null);
            }
            foreach (Connection connection in new List<Connection>(connections.Values))
                if (!Pump(connection))
                {
                    connections.Remove(connection.Id);
                    connection.Socket.Dispose();
                    if (listener == null)
                        SetDisconnectEvent(DisconnectEvents.ClosedByRemote, Silent(connection)
                            ? $"The server at {ConnectionData.Address}:{ConnectionData.Port} stopped answering."
                            : "The server closed the connection.");
                    Enqueue(NetworkEvent.Disconnect, connection.Id, null);
                }
            foreach (Connection connection in closing.ToArray())
                if (!Pump(connection))
                {
                    closing.Remove(connection);
                    connection.Socket.Dispose();
                }
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void PumpConnect()
        {
            if (!connectTask.IsCompleted)
            {
                // The connect attempt is given DisconnectTimeoutMS here, where Unity's transport
                // retries every ConnectTimeoutMS up to MaxConnectAttempts times.
                if (Seconds(connectStarted) * 1000d <= DisconnectTimeoutMS)
                    return;
                CancelConnect();
                SetDisconnectEvent(DisconnectEvents.ProtocolError, $"Connection timed out: no answer from {ConnectionData.Address}:{ConnectionData.Port}.");
                Enqueue(NetworkEvent.Disconnect, ServerClientId, null);
                return;
            }
            Task task = connectTask;
            Socket socket = connectingSocket;
            connectTask = null;
            connectingSocket = null;
            if (task.IsCompletedSuccessfully)
            {
                socket.Blocking = false;
                connections[ServerClientId] = new Connection { Id = ServerClientId, Socket = socket };
                Enqueue(NetworkEvent.Connect, ServerClientId, null);
                return;
            }
            socket.Dispose();
            Exception failure = task.Exception?.GetBaseException();
            SetDisconnectEvent(DisconnectEvents.ProtocolError,
                failure is SocketException refused && refused.SocketErrorCode == SocketError.ConnectionRefused
                    ? $"Connection refused: no server is listening at {ConnectionData.Address}:{ConnectionData.Port}."
                    : $"Cannot connect to {ConnectionData.Address}:{ConnectionData.Port}: {failure?.Message}");
            Enqueue(NetworkEvent.Disconnect, ServerClientId, null);
        }

        private void CancelConnect()
        {
            connectingSocket?.Dispose();
            connectingSocket = null;
            connectTask = null;
        }

        /// <summary>Sends what is queued, reads what arrived and handles its whole frames, pings; false once the link is over.</summary>
        private bool Pump(Connection connection)
        {
            Flush(connection);
            if (connection.Closing && connection.Outgoing.Length == 0)
                ShutSend(connection);
            bool open = true;
            while (true)
            {
                int count = connection.Socket.Receive(chunk, 0, chunk.Length, SocketFlags.None, out SocketError error);
                if (error == SocketError.WouldBlock)
                    break;
                if (error != SocketError.Success || count == 0)
                {
                    open = false;
                    break;
                }
                connection.LastHeard = Stopwatch.GetTimestamp();
                if (!connection.Closing)
                    connection.Incoming.Write(chunk, 0, count);
            }
            byte[] buffer = connection.Incoming.GetBuffer();
            int length = (int)connection.Incoming.Length;
            int offset = 0;
            while (length - offset >= HeaderSize)
            {
                int size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 1));
                if (length - offset - HeaderSize < size)
                    break;
                HandleFrame(connection, buffer[offset], buffer, offset + HeaderSize, size);
                offset += HeaderSize + size;
            }
            Shift(connection.Incoming, offset);
            if (!connection.Closing && Seconds(connection.LastPing) >= PingIntervalSeconds)
            {
                connection.LastPing = Stopwatch.GetTimestamp();
                byte[] stamp = new byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(stamp, connection.LastPing);
                WriteFrame(connection, PingFrame, stamp, 0, stamp.Length);
                Flush(connection);
            }
            return open && !Silent(connection);
        }

        private void HandleFrame(Connection connection, byte kind, byte[] buffer, int offset, int size)
        {
            if (kind == DataFrame)
            {
                byte[] payload = new byte[size];
                Buffer.BlockCopy(buffer, offset, payload, 0, size);
                Enqueue(NetworkEvent.Data, connection.Id, payload);
            }
            else if (kind == PingFrame)
                WriteFrame(connection, PongFrame, buffer, offset, size);
            else if (kind == PongFrame)
            {
                double milliseconds = Seconds(BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(offset, size))) * 1000d;
                connection.RoundTripMs = (ulong)Math.Max(1d, Math.Ceiling(milliseconds));
            }
        }

        private void BeginClose(Connection connection)
        {
            connection.Closing = true;
            Flush(connection);
            if (connection.Outgoing.Length == 0)
                ShutSend(connection);
            closing.Add(connection);
        }

        private static void ShutSend(Connection connection)
        {
            if (connection.SendShut)
                return;
            connection.SendShut = true;
            try
            {
                connection.Socket.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
            }
        }

        private static void WriteFrame(Connection connection, byte kind, byte[] bytes, int offset, int count)
        {
            byte[] header = new byte[HeaderSize];
            header[0] = kind;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), count);
            connection.Outgoing.Write(header, 0, HeaderSize);
            if (count > 0)
                connection.Outgoing.Write(bytes, offset, count);
        }

        private static void Flush(Connection connection)
        {
            int length = (int)connection.Outgoing.Length;
            if (length == 0 || connection.SendShut)
                return;
            int sent = connection.Socket.Send(connection.Outgoing.GetBuffer(), 0, length, SocketFlags.None, out SocketError error);
            // A broken link drops what is queued; the next read reports the drop.
            Shift(connection.Outgoing, error == SocketError.Success || error == SocketError.WouldBlock ? sent : length);
        }

        /// <summary>Removes the first count bytes of the stream, keeping the rest at its start.</summary>
        private static void Shift(MemoryStream stream, int count)
        {
            if (count == 0)
                return;
            byte[] buffer = stream.GetBuffer();
            int rest = (int)stream.Length - count;
            Buffer.BlockCopy(buffer, count, buffer, 0, rest);
            stream.SetLength(rest);
        }

        private bool Silent(Connection connection)
        {
            return Seconds(connection.LastHeard) * 1000d > DisconnectTimeoutMS;
        }

        private static double Seconds(long since)
        {
            return (Stopwatch.GetTimestamp() - since) / (double)Stopwatch.Frequency;
        }

        private void Enqueue(NetworkEvent type, ulong clientId, byte[] payload)
        {
            events.Enqueue(new QueuedEvent { Type = type, ClientId = clientId, Payload = payload });
        }
    }
}
