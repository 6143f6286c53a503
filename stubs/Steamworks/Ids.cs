// Stand-in for Steamworks.NET's id types: CSteamID, AppId_t, HSteamListenSocket, HSteamNetConnection.
using System;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        // Bits 0-31 account id, 32-51 instance, 52-55 account type, 56-63 universe.
        internal uint AccountId => (uint)(m_SteamID & 0xFFFFFFFFUL);
        internal uint AccountType => (uint)((m_SteamID >> 52) & 0xFUL);
        internal uint Universe => (uint)(m_SteamID >> 56);
        internal bool IsIndividual => AccountType == 1;
        internal bool IsLobby => AccountType == 7;

        internal static CSteamID Make(uint accountId, uint instance, uint accountType)
        {
            return new CSteamID((1UL << 56) | ((ulong)accountType << 52) | ((ulong)(instance & 0xFFFFF) << 32) | accountId);
        }

        /// <summary>
        /// Checks only the universe, the account type and a nonzero account id; Steamworks.NET's
        /// IsValid also rejects an individual or clan id whose instance bits are out of range.
        /// </summary>
        public bool IsValid()
        {
            return Universe >= 1 && Universe <= 4 && AccountType >= 1 && AccountType <= 10 && AccountId != 0;
        }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    /// <summary>
    /// Lacks the Invalid value and the comparison operators that Steamworks.NET's AppId_t has.
    /// </summary>
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() => m_AppId.ToString();
    }

    public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);

        public uint m_HSteamListenSocket;

        public HSteamListenSocket(uint value)
        {
            m_HSteamListenSocket = value;
        }

        public bool Equals(HSteamListenSocket other) => m_HSteamListenSocket == other.m_HSteamListenSocket;
        public override bool Equals(object other) => other is HSteamListenSocket socket && Equals(socket);
        public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
        public override string ToString() => m_HSteamListenSocket.ToString();
        public static bool operator ==(HSteamListenSocket a, HSteamListenSocket b) => a.m_HSteamListenSocket == b.m_HSteamListenSocket;
        public static bool operator !=(HSteamListenSocket a, HSteamListenSocket b) => a.m_HSteamListenSocket != b.m_HSteamListenSocket;
    }

    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);

        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value)
        {
            m_HSteamNetConnection = value;
        }

        public bool Equals(HSteamNetConnection other) => m_HSteamNetConnection == other.m_HSteamNetConnection;
        public override bool Equals(object other) => other is HSteamNetConnection connection && Equals(connection);
        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
        public override string ToString() => m_HSteamNetConnection.ToString();
        public static bool operator ==(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection == b.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection a, HSteamNetConnection b) => a.m_HSteamNetConnection != b.m_HSteamNetConnection;
    }
}
