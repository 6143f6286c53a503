// Stand-in for Steamworks.NET (SteamNetworkingSockets, SteamNetworkingUtils, their structs): P2P sockets that fail when no peer answers; loopback to the local user's own listen socket.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public struct SteamNetworkingIdentity
    {
        private ulong steamId64;

        public void SetSteamID64(ulong steamID)
        {
            steamId64 = steamID;
        }

        internal ulong SteamId64 => steamId64;
    }

    public struct SteamNetworkingConfigValue_t
    {
    }

    public struct SteamNetConnectionInfo_t
    {
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public string m_szEndDebug;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    // A received message in native memory: read with FromIntPtr, free with Release.
    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        /// <summary>
        /// Only the data pointer and size exist here; Steamworks.NET's message also carries the
        /// connection, sender, message number and other fields, and is freed through Steam rather
        /// than with FreeHGlobal.
        /// </summary>
        public IntPtr m_pData;
        public int m_cbSize;

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr pointer)
        {
            return Marshal.PtrToStructure<SteamNetworkingMessage_t>(pointer);
        }

        public static void Release(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
            {
                return;
            }
            var message = FromIntPtr(pointer);
            if (message.m_pData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(message.m_pData);
            }
            Marshal.FreeHGlobal(pointer);
        }

        internal static IntPtr Allocate(byte[] payload)
        {
            var message = new SteamNetworkingMessage_t { m_pData = Marshal.AllocHGlobal(Math.Max(1, payload.Length)), m_cbSize = payload.Length };
            Marshal.Copy(payload, 0, message.m_pData, payload.Length);
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
            Marshal.StructureToPtr(message, pointer, false);
            return pointer;
        }
    }

    public static class SteamNetworkingUtils
    {
        // The relay network is reachable at once; there is nothing to warm up here.
        public static void InitRelayNetworkAccess()
        {
            SteamClient.Require();
        }
    }

    public static class SteamNetworkingSockets
    {
        private const int MaxMessageBytes = 512 * 1024;
        private const string NoAnswer = "No answer from peer";

        private sealed class Connection
        {
            public HSteamNetConnection Handle;
            public HSteamListenSocket ListenSocket = HSteamListenSocket.Invalid;
            public ESteamNetworkingConnectionState State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting;
            public string EndDebug = string.Empty;
            public Connection Peer;
            public readonly Queue<byte[]> Inbox = new Queue<byte[]>();
        }

        private static readonly Dictionary<uint, int> listenSockets = new Dictionary<uint, int>();
        private static readonly Dictionary<uint, Connection> connections = new Dictionary<uint, Connection>();
        private static uint lastHandle;
        private static long lastMessage;

        private static bool IsOpen(Connection connection) =>
            connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting ||
            connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;

        private static void Notify(Connection connection)
        {
            CallbackQueue.Broadcast(new SteamNetConnectionStatusChangedCallback_t
            {
                m_hConn = connection.Handle,
                m_info = new SteamNetConnectionInfo_t { m_hListenSocket = connection.ListenSocket, m_eState = connection.State, m_szEndDebug = connection.EndDebug },
            });
        }

        private static Connection Open()
        {
            var connection = new Connection { Handle = new HSteamNetConnection(++lastHandle) };
            connections[connection.Handle.m_HSteamNetConnection] = connection;
            return connection;
        }

        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            // nOptions and pOptions are ignored here and in ConnectP2P, while Steam applies each
            // config value given.
            SteamClient.Require();
            if (nLocalVirtualPort < 0 || listenSockets.ContainsValue(nLocalVirtualPort))
            {
                return HSteamListenSocket.Invalid;
            }
            var socket = new HSteamListenSocket(++lastHandle);
            listenSockets[socket.m_HSteamListenSocket] = nLocalVirtualPort;
            return socket;
        }

        // Reaches a listen socket only when it is the local user's own, in this process; otherwise
        // the attempt ends with ProblemDetectedLocally, as when the peer never answers.
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            SteamClient.Require();
            var remote = new CSteamID(identityRemote.SteamId64);
            if (!remote.IsValid() || nRemoteVirtualPort < 0)
            {
                return HSteamNetConnection.Invalid;
            }
            var client = Open();
            Notify(client);
            var listener = HSteamListenSocket.Invalid;
            if (remote.m_SteamID == SteamClient.LocalSteamId)
            {
                foreach (var socket in listenSockets)
                {
                    if (socket.Value == nRemoteVirtualPort)
                    {
                        listener = new HSteamListenSocket(socket.Key);
                    }
                }
            }
            // The failure is queued within this call, where Steam reports an unanswered peer only
            // after its connect timeout.
            if (listener == HSteamListenSocket.Invalid)
            {
                client.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally;
                client.EndDebug = NoAnswer;
                Notify(client);
                return client.Handle;
            }
            var server = Open();
            server.ListenSocket = listener;
            server.Peer = client;
            client.Peer = server;
            Notify(server);
            return client.Handle;
        }

        // Accepts an incoming connection still waiting on a listen socket; both ends become Connected.
        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            SteamClient.Require();
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out var connection) || connection.ListenSocket == HSteamListenSocket.Invalid)
            {
                return EResult.k_EResultInvalidParam;
            }
            if (connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
            {
                return EResult.k_EResultInvalidState;
            }
            connection.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
            Notify(connection);
            if (connection.Peer != null && connection.Peer.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
            {
                // The client end goes straight from Connecting to Connected, skipping the
                // FindingRoute state that Steam passes through.
                connection.Peer.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
                Notify(connection.Peer);
            }
            return EResult.k_EResultOK;
        }

        // Frees the handle; an open peer sees ClosedByPeer with the debug text.
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            SteamClient.Require();
            // nReason and bEnableLinger are ignored, and the peer's info carries no end reason,
            // unlike Steam's.
            if (!connections.Remove(hPeer.m_HSteamNetConnection, out var connection))
            {
                return false;
            }
            var peer = connection.Peer;
            connection.Peer = null;
            if (peer != null && IsOpen(peer))
            {
                peer.Peer = null;
                peer.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
                peer.EndDebug = pszDebug ?? string.Empty;
                Notify(peer);
            }
            return true;
        }

        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            SteamClient.Require();
            if (!listenSockets.Remove(hSocket.m_HSteamListenSocket))
            {
                return false;
            }
            foreach (var connection in new List<Connection>(connections.Values))
            {
                if (connection.ListenSocket == hSocket)
                {
                    CloseConnection(connection.Handle, 0, string.Empty, false);
                }
            }
            return true;
        }

        // Copies the data out of pData; on a loopback connection it lands in the other end's inbox.
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            SteamClient.Require();
            pOutMessageNumber = 0;
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out var connection) || cbData > MaxMessageBytes || (pData == IntPtr.Zero && cbData > 0))
            {
                return EResult.k_EResultInvalidParam;
            }
            if (!IsOpen(connection))
            {
                return EResult.k_EResultNoConnection;
            }
            // nSendFlags is ignored: every message arrives whole and in order, even one that Steam
            // would send unreliably.
            var payload = new byte[cbData];
            if (cbData > 0)
            {
                Marshal.Copy(pData, payload, 0, (int)cbData);
            }
            connection.Peer?.Inbox.Enqueue(payload);
            pOutMessageNumber = ++lastMessage;
            return EResult.k_EResultOK;
        }

        // Fills ppOutMessages with up to nMaxMessages native messages; -1 for an unknown handle.
        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            SteamClient.Require();
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out var connection) || ppOutMessages == null)
            {
                return -1;
            }
            var count = 0;
            var limit = Math.Min(nMaxMessages, ppOutMessages.Length);
            while (count < limit && connection.Inbox.Count > 0)
            {
                ppOutMessages[count++] = SteamNetworkingMessage_t.Allocate(connection.Inbox.Dequeue());
            }
            return count;
        }

        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            SteamClient.Require();
            // Fills in only the ping; nLanes and pLanes are ignored, while Steam also reports
            // quality, queue and rate figures.
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out var connection))
            {
                return EResult.k_EResultNoConnection;
            }
            // Both ends are in this process, so the ping is nil.
            pStatus.m_nPing = 0;
            return EResult.k_EResultOK;
        }

        internal static void CloseAll()
        {
            connections.Clear();
            listenSockets.Clear();
        }
    }
}
