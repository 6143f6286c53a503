// Stand-in for Steamworks.NET's enums (the members the bridge and this stand-in use).
namespace Steamworks
{
    /// <summary>
    /// Declares only a few of Steamworks.NET's result codes, each with its real number.
    /// </summary>
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultInvalidState = 11,
        k_EResultIgnored = 43,
    }

    public enum ELobbyType
    {
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqual = 0,
    }

    [System.Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagImmediate = 4,
    }

    public enum EFriendRelationship
    {
        k_EFriendRelationshipNone = 0,
        k_EFriendRelationshipFriend = 3,
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }
}
