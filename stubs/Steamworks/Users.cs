// Stand-in for Steamworks.NET (SteamUser, SteamFriends, SteamUtils): the one local user, no friends online, no overlay.
namespace Steamworks
{
    public struct FriendGameInfo_t
    {
        public CSteamID m_steamIDLobby;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            SteamClient.Require();
            return new CSteamID(SteamClient.LocalSteamId);
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            SteamClient.Require();
            return new AppId_t(SteamClient.AppId);
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            SteamClient.Require();
            return SteamClient.PersonaName;
        }

        // Only the local user is known to this client; anyone else reads as an empty name.
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            SteamClient.Require();
            return steamIDFriend.m_SteamID == SteamClient.LocalSteamId ? SteamClient.PersonaName : string.Empty;
        }

        // The local user has no friends list here.
        public static int GetFriendCount(EFriendFlags iFriendFlags)
        {
            SteamClient.Require();
            return 0;
        }

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
        {
            SteamClient.Require();
            return CSteamID.Nil;
        }

        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
        {
            SteamClient.Require();
            return EFriendRelationship.k_EFriendRelationshipNone;
        }

        // Known only for the local user: the game is running, in the lobby it is in (if any).
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            SteamClient.Require();
            pFriendGameInfo = default;
            if (steamIDFriend.m_SteamID != SteamClient.LocalSteamId)
            {
                return false;
            }
            pFriendGameInfo.m_steamIDLobby = SteamMatchmaking.CurrentLobbyOfLocalUser();
            return true;
        }

        // There is no overlay in a headless process: the request is accepted and nothing is shown.
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            SteamClient.Require();
        }
    }
}
