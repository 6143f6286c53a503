// Stand-in for Steamworks.NET (SteamMatchmaking and its lobby callbacks): lobbies, their data, search and invites kept in memory.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public byte m_bSuccess;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct LobbyInvite_t
    {
        public ulong m_ulSteamIDUser;
        public ulong m_ulSteamIDLobby;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public static class SteamMatchmaking
    {
        // Chat room enter responses (LobbyEnter_t.m_EChatRoomEnterResponse).
        private const uint EnterSuccess = 1;
        private const uint EnterDoesntExist = 2;
        private const uint EnterFull = 4;
        private const uint LobbyInstanceFlag = 0x20000;
        private const uint ChatAccountType = 7;
        private const int MaxKeyLength = 255;
        private const int MaxValueLength = 8192;

        private sealed class Lobby
        {
            public CSteamID Id;
            public ELobbyType Type;
            public int MemberLimit;
            public CSteamID Owner;
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private static readonly List<Lobby> lobbies = new List<Lobby>();
        private static readonly List<KeyValuePair<string, string>> stringFilters = new List<KeyValuePair<string, string>>();
        private static List<CSteamID> searchResults = new List<CSteamID>();
        private static int resultCount = 50;
        private static uint lastLobby;

        private static CSteamID LocalUser => new CSteamID(SteamClient.LocalSteamId);

        private static Lobby Find(CSteamID id)
        {
            return lobbies.Find(lobby => lobby.Id == id);
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            SteamClient.Require();
            if (cMaxMembers < 1 || cMaxMembers > 250)
            {
                return CallbackQueue.Result(new LobbyCreated_t { m_eResult = EResult.k_EResultInvalidParam });
            }
            var lobby = new Lobby
            {
                Id = CSteamID.Make(++lastLobby, LobbyInstanceFlag, ChatAccountType),
                Type = eLobbyType,
                MemberLimit = cMaxMembers,
                Owner = LocalUser,
            };
            lobby.Members.Add(LocalUser);
            lobbies.Add(lobby);
            var call = CallbackQueue.Result(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.Id.m_SteamID });
            CallbackQueue.Broadcast(new LobbyEnter_t { m_ulSteamIDLobby = lobby.Id.m_SteamID, m_EChatRoomEnterResponse = EnterSuccess });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamClient.Require();
            var lobby = Find(steamIDLobby);
            uint response;
            if (lobby == null)
            {
                response = EnterDoesntExist;
            }
            else if (lobby.Members.Contains(LocalUser))
            {
                response = EnterSuccess;
            }
            else if (lobby.Members.Count >= lobby.MemberLimit)
            {
                response = EnterFull;
            }
            else
            {
                lobby.Members.Add(LocalUser);
                response = EnterSuccess;
            }
            var entered = new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = response };
            var call = CallbackQueue.Result(entered);
            CallbackQueue.Broadcast(entered);
            return call;
        }

        // The last member to leave closes the lobby; otherwise ownership passes to the next member.
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            SteamClient.Require();
            var lobby = Find(steamIDLobby);
            if (lobby == null || !lobby.Members.Remove(LocalUser))
            {
                return;
            }
            if (lobby.Members.Count == 0)
            {
                lobbies.Remove(lobby);
            }
            else if (lobby.Owner == LocalUser)
            {
                lobby.Owner = lobby.Members[0];
            }
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            SteamClient.Require();
            return Find(steamIDLobby)?.Owner ?? CSteamID.Nil;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            SteamClient.Require();
            return Find(steamIDLobby)?.MemberLimit ?? 0;
        }

        // Only the owner writes lobby data; members hear of it through LobbyDataUpdate_t.
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            SteamClient.Require();
            var lobby = Find(steamIDLobby);
            if (lobby == null || lobby.Owner != LocalUser || string.IsNullOrEmpty(pchKey) || pchKey.Length > MaxKeyLength ||
                pchValue == null || pchValue.Length > MaxValueLength)
            {
                return false;
            }
            lobby.Data[pchKey] = pchValue;
            CallbackQueue.Broadcast(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_bSuccess = 1 });
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            SteamClient.Require();
            var lobby = Find(steamIDLobby);
            return lobby != null && pchKey != null && lobby.Data.TryGetValue(pchKey, out var value) ? value : string.Empty;
        }

        // Refused only for an id that is not valid; a lobby that doesn't exist answers with m_bSuccess 0.
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            SteamClient.Require();
            if (!steamIDLobby.IsValid())
            {
                return false;
            }
            var found = steamIDLobby.IsLobby && Find(steamIDLobby) != null;
            CallbackQueue.Broadcast(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_bSuccess = (byte)(found ? 1 : 0) });
            return true;
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            SteamClient.Require();
            // Keeps only an equality filter with a nonempty key and silently drops any other
            // comparison, where Steam applies it; a null value is matched as empty.
            if (!string.IsNullOrEmpty(pchKeyToMatch) && eComparisonType == ELobbyComparison.k_ELobbyComparisonEqual)
            {
                stringFilters.Add(new KeyValuePair<string, string>(pchKeyToMatch, pchValueToMatch ?? string.Empty));
            }
        }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
            SteamClient.Require();
            resultCount = Math.Max(0, cMaxResults);
        }

        // Searches public lobbies with a free slot that pass the filters added since the last request.
        public static SteamAPICall_t RequestLobbyList()
        {
            SteamClient.Require();
            var matches = new List<CSteamID>();
            // Only lobbies made in this process can match, so a search never finds another user's
            // lobby as a Steam search would.
            foreach (var lobby in lobbies)
            {
                if (matches.Count >= resultCount)
                {
                    break;
                }
                if (lobby.Type != ELobbyType.k_ELobbyTypePublic || lobby.Members.Count >= lobby.MemberLimit)
                {
                    continue;
                }
                var passes = true;
                foreach (var filter in stringFilters)
                {
                    passes &= lobby.Data.TryGetValue(filter.Key, out var value) && value == filter.Value;
                }
                if (passes)
                {
                    matches.Add(lobby.Id);
                }
            }
            stringFilters.Clear();
            resultCount = 50;
            return CallbackQueue.Result(new LobbyMatchList_t { m_nLobbiesMatching = (uint)matches.Count }, false, () => searchResults = matches);
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            SteamClient.Require();
            return iLobby >= 0 && iLobby < searchResults.Count ? searchResults[iLobby] : CSteamID.Nil;
        }

        // A member may invite any valid user; only an invite to the local user itself has someone here to receive it (LobbyInvite_t).
        public static bool InviteUserToLobby(CSteamID steamIDLobby, CSteamID steamIDInvitee)
        {
            SteamClient.Require();
            var lobby = Find(steamIDLobby);
            if (lobby == null || !lobby.Members.Contains(LocalUser) || !steamIDInvitee.IsValid() || !steamIDInvitee.IsIndividual)
            {
                return false;
            }
            if (steamIDInvitee == LocalUser)
            {
                CallbackQueue.Broadcast(new LobbyInvite_t { m_ulSteamIDUser = LocalUser.m_SteamID, m_ulSteamIDLobby = steamIDLobby.m_SteamID });
            }
            return true;
        }

        internal static CSteamID CurrentLobbyOfLocalUser()
        {
            var lobby = lobbies.FindLast(candidate => candidate.Members.Contains(LocalUser));
            return lobby?.Id ?? CSteamID.Nil;
        }

        internal static void LeaveAll()
        {
            foreach (var lobby in lobbies.ToArray())
            {
                LeaveLobby(lobby.Id);
            }
            searchResults = new List<CSteamID>();
            stringFilters.Clear();
            resultCount = 50;
        }
    }
}
