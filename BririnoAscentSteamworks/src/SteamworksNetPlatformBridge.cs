/*
 * Wraps Steamworks.NET behind the platform bridge interfaces, turning Steam lobby, invite,
 * achievement and cloud-file calls into string ids, completion delegates and string error codes.
 * Initialize must succeed before anything else works: it checks the running client's app id,
 * registers the Steam call results and callbacks, and hands its shutdown routine to the callback
 * pump. Each asynchronous lobby request stores its completion delegate in a field or in
 * pendingDetails. The matching Steam handler then decodes the lobby through ReadLobby and the
 * metadata codec and answers that delegate. The lobby the user created or joined is kept in
 * currentLobby, which gates metadata writes, invites and leaving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;
using UnityEngine;
using UnityEngine.Scripting;

namespace Bririno.Ascent.Steamworks
{
    /// <summary>
    /// Production isolation boundary for the Steamworks.NET dependency.
    /// </summary>
    [Preserve]
    public sealed class SteamworksNetPlatformBridge : ISteamPlatformBridge, ISteamAchievementStoreBridge, ISteamLobbyMetadataBridge, ISteamLobbyPreflightBridge, ISteamLobbySearchBridge
    {
        /// <summary>
        /// Works without Initialize: it only asks whether the Steam client is running, and a
        /// missing native library or any other exception from that check yields false.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                try { return SteamAPI.IsSteamRunning(); }
                catch (DllNotFoundException) { return false; }
                catch (Exception) { return false; }
            }
        }
        /// <summary>
        /// These read live from Steam only after initialization. Before that they return empty
        /// strings and PlatformCapability.None, so callers can read them without guarding.
        /// </summary>
        public string LocalUserId => initialized ? SteamUser.GetSteamID().m_SteamID.ToString(CultureInfo.InvariantCulture) : string.Empty;
        public string LocalDisplayName => initialized ? SteamFriends.GetPersonaName() : string.Empty;
        public PlatformCapability Capabilities => initialized ? PlatformCapability.Identity | PlatformCapability.Achievements | PlatformCapability.Invites | PlatformCapability.Lobbies : PlatformCapability.None;
        /// <summary>
        /// Raised both for join requests from the Steam friends UI and for direct lobby invites.
        /// Each becomes a decimal lobby id string and the sending friend's persona name.
        /// </summary>
        public event Action<PlatformInvite> LobbyInviteReceived;

        /// <summary>
        /// Returns true at once if already initialized. The client must be running before
        /// SteamAPI.Init, and the app id the client reports must equal the expected one; on
        /// mismatch the API is shut down again, so expected 1000 with a reported 2000 gives
        /// "STEAM_APP_ID_MISMATCH:2000". Exceptions are reported by type name only.
        /// </summary>
        public bool Initialize(uint appId, out string error)
        {
            if (initialized) { error = string.Empty; return true; }
            if (appId == 0) { error = "STEAM_APP_ID_MISSING"; return false; }
            try
            {
                if (!SteamAPI.IsSteamRunning()) { error = "STEAM_CLIENT_NOT_RUNNING"; return false; }
                if (!SteamAPI.Init()) { error = "STEAM_API_INIT_FAILED"; return false; }
                var clientAppId = SteamUtils.GetAppID().m_AppId;
                if (clientAppId != appId) { SteamAPI.Shutdown(); error = "STEAM_APP_ID_MISMATCH:" + clientAppId; return false; }
                // The three call results each answer one API call handle. The three callbacks
                // receive broadcast events for as long as they stay registered.
                createResult = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
                joinResult = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
                searchResult = CallResult<LobbyMatchList_t>.Create(OnLobbySearchCompleted);
                lobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
                joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
                lobbyInvite = Callback<LobbyInvite_t>.Create(OnLobbyInvite);
                initialized = true;
                // Passing Shutdown to the pump is the only place in this class that references the
                // private Shutdown method.
                SteamworksCallbackPump.Install(Shutdown);
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = "STEAM_API_EXCEPTION:" + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Only one create may be in flight; a second call while the call result is active fails at
        /// once and keeps the stored callback. The lobby is friends-only and its size is clamped to
        /// 1..3, so 0 becomes 1 and 8 becomes 3. The trimmed connect address waits in a field until
        /// OnLobbyCreated publishes it.
        /// </summary>
        public void CreateLobby(int maxMembers, string connectAddress, Action<bool, PlatformLobby, string> completed)
        {
            if (!Ready(completed)) return;
            if (createResult.IsActive())
            {
                completed?.Invoke(false, default, "STEAM_LOBBY_OPERATION_PENDING");
                return;
            }
            createCompleted = completed;
            pendingConnectAddress = connectAddress?.Trim() ?? string.Empty;
            createResult.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, Mathf.Clamp(maxMembers, 1, 3)));
        }

        /// <summary>
        /// The id must parse under TryLobbyId's digits-only rules and form a valid Steam id. The
        /// answer arrives in OnLobbyEntered.
        /// </summary>
        public void JoinLobby(string lobbyId, Action<bool, PlatformLobby, string> completed)
        {
            if (!Ready(completed)) return;
            if (!TryLobbyId(lobbyId, out var steamId))
            {
                completed?.Invoke(false, default, "STEAM_LOBBY_ID_INVALID");
                return;
            }
            if (joinResult.IsActive())
            {
                completed?.Invoke(false, default, "STEAM_LOBBY_OPERATION_PENDING");
                return;
            }
            joinCompleted = completed;
            joinResult.Set(SteamMatchmaking.JoinLobby(steamId));
        }

        /// <summary>
        /// Writes only to the lobby held in currentLobby, and only when the local user owns it;
        /// both refusals share one error code. Fields are written in enumeration order, and the
        /// first rejected key stops the loop with earlier keys already written.
        /// </summary>
        public bool TrySetLobbyMetadata(PlatformLobby lobby, IReadOnlyDictionary<string, string> fields, out string error)
        {
            if (!initialized || !TryLobbyId(lobby.Id, out var steamId) || steamId != currentLobby)
            { error = "STEAM_LOBBY_NOT_OWNED"; return false; }
            if (SteamMatchmaking.GetLobbyOwner(steamId) != SteamUser.GetSteamID())
            { error = "STEAM_LOBBY_NOT_OWNED"; return false; }
            foreach (var entry in fields)
                if (!SteamMatchmaking.SetLobbyData(steamId, entry.Key, entry.Value))
                { error = "STEAM_LOBBY_DATA_WRITE_FAILED:" + entry.Key; return false; }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Pending requests are keyed by the raw lobby id, so a second request for the same lobby
        /// fails until OnLobbyDataUpdated removes the entry. The entry is added before
        /// RequestLobbyData and removed again if Steam refuses the request, so no stale entry
        /// blocks later requests.
        /// </summary>
        public void RequestLobbyDetails(string lobbyId, Action<bool, PlatformLobby, string> completed)
        {
            if (!Ready(completed)) return;
            if (!TryLobbyId(lobbyId, out var steamId))
            {
                completed?.Invoke(false, default, "STEAM_LOBBY_ID_INVALID");
                return;
            }
            if (pendingDetails.ContainsKey(steamId.m_SteamID))
            {
                completed?.Invoke(false, default, "STEAM_LOBBY_DETAILS_PENDING");
                return;
            }
            pendingDetails[steamId.m_SteamID] = completed;
            if (!SteamMatchmaking.RequestLobbyData(steamId))
            {
                pendingDetails.Remove(steamId.m_SteamID);
                completed?.Invoke(false, default, "STEAM_LOBBY_DATA_REQUEST_FAILED");
            }
        }

        /// <summary>
        /// The searchResult busy check applies to both paths, but only the public path below sets
        /// searchResult. That path returns lobbies whose ascent_schema equals "1", at most 50 of
        /// them, and is answered in OnLobbySearchCompleted.
        /// </summary>
        public void SearchLobbies(bool friendsOnly, Action<bool, PlatformLobbyListing[], string> completed)
        {
            if (!initialized) { completed?.Invoke(false, Array.Empty<PlatformLobbyListing>(), "STEAM_NOT_INITIALIZED"); return; }
            if (searchResult.IsActive())
            { completed?.Invoke(false, Array.Empty<PlatformLobbyListing>(), "STEAM_LOBBY_OPERATION_PENDING"); return; }
            if (friendsOnly) { SearchFriendLobbies(completed); return; }
            searchCompleted = completed;
            // Steam applies these filters to the RequestLobbyList call that follows, so they are
            // added immediately before it.
            SteamMatchmaking.AddRequestLobbyListStringFilter("ascent_schema", "1", ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(50);
            searchResult.Set(SteamMatchmaking.RequestLobbyList());
        }

        /// <summary>
        /// Does nothing when no lobby is held. Otherwise it leaves the lobby and resets
        /// currentLobby, so later invites and metadata writes fail.
        /// </summary>
        public void LeaveLobby()
        {
            if (!initialized || !currentLobby.IsValid()) return;
            SteamMatchmaking.LeaveLobby(currentLobby);
            currentLobby = CSteamID.Nil;
        }
        /// <summary>
        /// TryLobbyId is reused only to parse the user id as a Steam id, with the same numeric
        /// rules. A held lobby is required first.
        /// </summary>
        public bool TryInvite(string userId, out string message)
        {
            if (!initialized || !currentLobby.IsValid()) { message = "STEAM_LOBBY_NOT_JOINED"; return false; }
            if (!TryLobbyId(userId, out var steamId)) { message = "STEAM_USER_ID_INVALID"; return false; }
            var accepted = SteamMatchmaking.InviteUserToLobby(currentLobby, steamId);
            message = accepted ? string.Empty : "STEAM_INVITE_FAILED";
            return accepted;
        }
        /// <summary>
        /// Opening the overlay returns no result, so true here only means a lobby was held.
        /// </summary>
        public bool TryOpenInviteOverlay(out string message)
        {
            if (!initialized || !currentLobby.IsValid()) { message = "STEAM_LOBBY_NOT_JOINED"; return false; }
            SteamFriends.ActivateGameOverlayInviteDialog(currentLobby);
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// The id is trimmed before it is set. SetAchievement changes local stats state, which
        /// StoreAchievementChanges then uploads through StoreStats.
        /// </summary>
        public bool UnlockAchievement(string achievementId) =>
            initialized && !string.IsNullOrWhiteSpace(achievementId) && SteamUserStats.SetAchievement(achievementId.Trim());
        public bool StoreAchievementChanges() => initialized && SteamUserStats.StoreStats();

        /// <summary>
        /// Rejects names that are not bare file names, missing files, and sizes outside 0 to 16 *
        /// 1024 * 1024 = 16,777,216 bytes. Success requires the read to return exactly the reported
        /// size. The array is assigned before the read, so data can be non-null even when false is
        /// returned.
        /// </summary>
        public bool TryReadCloudFile(string fileName, out byte[] data)
        {
            data = null;
            if (!initialized || !SafeFileName(fileName) || !SteamRemoteStorage.FileExists(fileName))
                return false;
            var size = SteamRemoteStorage.GetFileSize(fileName);
            if (size < 0 || size > 16 * 1024 * 1024)
                return false;
            data = new byte[size];
            return SteamRemoteStorage.FileRead(fileName, data, size) == size;
        }

        /// <summary>
        /// Writes use the same name check and the same 16 MiB limit as reads, and a null array is
        /// refused before Steam is called.
        /// </summary>
        public bool TryWriteCloudFile(string fileName, byte[] data) =>
            initialized && SafeFileName(fileName) && data != null && data.Length <= 16 * 1024 * 1024 &&
            SteamRemoteStorage.FileWrite(fileName, data, data.Length);

        /// <summary>
        /// Both host migration steps answer at once with the transport-required error, and
        /// cancelling has no state to reset.
        /// </summary>
        public void PrepareHostMigration(string successorUserId, string successorConnectAddress, Action<bool, PlatformHostMigrationTicket, string> completed)
        {
            completed?.Invoke(false, default, "STEAM_HOST_MIGRATION_TRANSPORT_REQUIRED");
        }
        public void CancelHostMigrationPreparation() { }
        public void CompleteHostMigration(PlatformHostMigrationTicket ticket, Action<bool, PlatformLobby, string> completed)
        {
            completed?.Invoke(false, default, "STEAM_HOST_MIGRATION_TRANSPORT_REQUIRED");
        }

        /// <summary>
        /// The stored callback is taken and cleared first, so it fires at most once per creation.
        /// On success the new lobby becomes currentLobby, and its metadata is serialized and
        /// written. If either step fails, the lobby is left, currentLobby is reset and the error is
        /// passed on.
        /// </summary>
        private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            var completed = createCompleted;
            createCompleted = null;
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
            { completed?.Invoke(false, default, ioFailure ? "STEAM_IO_FAILURE" : "STEAM_LOBBY_CREATE_FAILED:" + result.m_eResult); return; }

            currentLobby = new CSteamID(result.m_ulSteamIDLobby);
            // A fresh lobby is published as open, with one member and the running
            // application version.
            var metadata = new PlatformLobbyMetadata(Application.version, 69, ExpeditionDifficultyId.Standard, 1, PlatformLobbyState.Open);
            var lobby = new PlatformLobby(currentLobby.m_SteamID.ToString(CultureInfo.InvariantCulture), LocalUserId, pendingConnectAddress,
                Mathf.Clamp(SteamMatchmaking.GetLobbyMemberLimit(currentLobby), 1, 3), metadata);
            // TrySetLobbyMetadata passes its ownership checks here because currentLobby was just
            // assigned and the creator owns the new lobby.
            if (!SteamLobbyMetadataCodec.TrySerialize(lobby, out var fields, out var error) || !TrySetLobbyMetadata(lobby, fields, out error))
            { SteamMatchmaking.LeaveLobby(currentLobby); currentLobby = CSteamID.Nil; completed?.Invoke(false, default, error); return; }
            // If the assembled lobby fails its own validity check, the callback gets false with
            // STEAM_LOBBY_DATA_INVALID even though the metadata was written, and currentLobby
            // stays set.
            completed?.Invoke(lobby.IsValid, lobby, lobby.IsValid ? string.Empty : "STEAM_LOBBY_DATA_INVALID");
        }

        /// <summary>
        /// Only an enter response equal to 1 counts as success; any other value is appended to the
        /// join error code.
        /// </summary>
        private void OnLobbyEntered(LobbyEnter_t result, bool ioFailure)
        {
            var completed = joinCompleted;
            joinCompleted = null;
            // With no stored callback the result is dropped before currentLobby is updated.
            if (completed == null) return;
            if (ioFailure || result.m_EChatRoomEnterResponse != 1)
            { completed(false, default, ioFailure ? "STEAM_IO_FAILURE" : "STEAM_LOBBY_JOIN_FAILED:" + result.m_EChatRoomEnterResponse); return; }
            // ReadLobby gets no fallback address here, so the connect address comes only from the
            // lobby data.
            currentLobby = new CSteamID(result.m_ulSteamIDLobby);
            var lobby = ReadLobby(currentLobby);
            completed(lobby.IsValid, lobby, lobby.IsValid ? string.Empty : "STEAM_LOBBY_DATA_INVALID");
        }

        /// <summary>
        /// Remove both finds and clears the pending entry, so updates for lobbies nobody asked
        /// about are ignored and each request is answered once.
        /// </summary>
        private void OnLobbyDataUpdated(LobbyDataUpdate_t update)
        {
            if (!pendingDetails.Remove(update.m_ulSteamIDLobby, out var completed)) return;
            if (update.m_bSuccess == 0) { completed(false, default, "STEAM_LOBBY_DATA_REQUEST_FAILED"); return; }
            var lobby = ReadLobby(new CSteamID(update.m_ulSteamIDLobby));
            completed(lobby.IsValid, lobby, lobby.IsValid ? string.Empty : "STEAM_LOBBY_DATA_INVALID");
        }
        /// <summary>
        /// Lobbies are read by index from the result set just delivered. Lobbies whose metadata
        /// does not decode are skipped, so the array can be shorter than m_nLobbiesMatching. Each
        /// listing carries the owner's persona name and whether the owner is a friend.
        /// </summary>
        private void OnLobbySearchCompleted(LobbyMatchList_t result, bool ioFailure)
        {
            var completed = searchCompleted;
            searchCompleted = null;
            if (completed == null) return;
            if (ioFailure) { completed(false, Array.Empty<PlatformLobbyListing>(), "STEAM_IO_FAILURE"); return; }
            var listings = new List<PlatformLobbyListing>((int)result.m_nLobbiesMatching);
            for (var index = 0; index < result.m_nLobbiesMatching; index++)
            {
                var steamLobby = SteamMatchmaking.GetLobbyByIndex(index);
                var lobby = ReadLobby(steamLobby);
                if (!lobby.IsValid) continue;
                var owner = SteamMatchmaking.GetLobbyOwner(steamLobby);
                listings.Add(new PlatformLobbyListing(lobby, SteamFriends.GetFriendPersonaName(owner), IsFriend(owner)));
            }
            completed(true, listings.ToArray(), string.Empty);
        }

        /// <summary>
        /// Collects the lobbies that immediate friends are currently in and deduplicates them by
        /// lobby id. For example, friends A and B in lobby 7 plus C in lobby 9 give two entries.
        /// With no lobbies found, the callback fires at once with an empty array.
        /// </summary>
        private void SearchFriendLobbies(Action<bool, PlatformLobbyListing[], string> completed)
        {
            var lobbies = new List<(CSteamID lobby, CSteamID owner)>();
            var seen = new HashSet<ulong>();
            const EFriendFlags flags = EFriendFlags.k_EFriendFlagImmediate;
            var count = SteamFriends.GetFriendCount(flags);
            for (var index = 0; index < count; index++)
            {
                var friend = SteamFriends.GetFriendByIndex(index, flags);
                if (!SteamFriends.GetFriendGamePlayed(friend, out var game) || !game.m_steamIDLobby.IsValid() || !seen.Add(game.m_steamIDLobby.m_SteamID))
                    continue;
                lobbies.Add((game.m_steamIDLobby, friend));
            }
            if (lobbies.Count == 0)
            {
                completed?.Invoke(true, Array.Empty<PlatformLobbyListing>(), string.Empty);
                return;
            }
            var listings = new List<PlatformLobbyListing>(lobbies.Count);
            var remaining = lobbies.Count;
            foreach (var item in lobbies)
            {
                var friend = item.owner;
                // Every answer decrements the shared counter, whether or not it succeeded, and the
                // completion fires when the counter hits zero. A request that fails at once
                // (invalid id, already pending or refused) calls back synchronously and still
                // counts. The listing names the friend found in the lobby, which is stored in the
                // tuple's owner slot.
                RequestLobbyDetails(item.lobby.m_SteamID.ToString(CultureInfo.InvariantCulture), (success, metadata, _) =>
                {
                    if (success) listings.Add(new PlatformLobbyListing(metadata, SteamFriends.GetFriendPersonaName(friend), true));
                    remaining--;
                    if (remaining == 0) completed?.Invoke(true, listings.ToArray(), string.Empty);
                });
            }
        }

        private void OnJoinRequested(GameLobbyJoinRequested_t request)
        {
            LobbyInviteReceived?.Invoke(new PlatformInvite(request.m_steamIDLobby.m_SteamID.ToString(CultureInfo.InvariantCulture), SteamFriends.GetFriendPersonaName(request.m_steamIDFriend)));
        }

        private void OnLobbyInvite(LobbyInvite_t invite)
        {
            var sender = new CSteamID(invite.m_ulSteamIDUser);
            LobbyInviteReceived?.Invoke(new PlatformInvite(invite.m_ulSteamIDLobby.ToString(CultureInfo.InvariantCulture),
                SteamFriends.GetFriendPersonaName(sender)));
        }

        /// <summary>
        /// Reads all seven keys and uses the fallback address only when the stored connect value is
        /// blank. Owner and member limit come from Steam; a limit of 0 or below becomes 3, and
        /// anything else is clamped to 1..3. A decode failure returns default, and callers judge
        /// the result through IsValid.
        /// </summary>
        private PlatformLobby ReadLobby(CSteamID steamLobby, string fallbackConnectAddress = "")
        {
            var fields = new Dictionary<string, string>(7, StringComparer.Ordinal);
            foreach (var key in MetadataKeys) fields[key] = SteamMatchmaking.GetLobbyData(steamLobby, key);
            if (string.IsNullOrWhiteSpace(fields["ascent_connect"]) && !string.IsNullOrWhiteSpace(fallbackConnectAddress))
                fields["ascent_connect"] = fallbackConnectAddress;
            var owner = SteamMatchmaking.GetLobbyOwner(steamLobby);
            var ownerId = owner.m_SteamID.ToString(CultureInfo.InvariantCulture);
            var metadataCapacity = SteamMatchmaking.GetLobbyMemberLimit(steamLobby);
            var maxMembers = metadataCapacity > 0 ? Mathf.Clamp(metadataCapacity, 1, 3) : 3;
            return SteamLobbyMetadataCodec.TryDeserialize(steamLobby.m_SteamID.ToString(CultureInfo.InvariantCulture), ownerId, maxMembers, fields, out var lobby, out _) ? lobby : default;
        }
        /// <summary>
        /// ReadLobby indexes fields["ascent_connect"] directly, which works only because this list
        /// contains that key.
        /// </summary>
        private static readonly string[] MetadataKeys = { "ascent_schema", "ascent_game_version", "ascent_protocol",
            "ascent_difficulty", "ascent_members", "ascent_state", "ascent_connect" };

        /// <summary>
        /// Shared guard for the lobby methods: it reports STEAM_NOT_INITIALIZED through the
        /// callback and tells the caller to stop.
        /// </summary>
        private bool Ready(Action<bool, PlatformLobby, string> completed)
        {
            if (initialized) return true;
            completed?.Invoke(false, default, "STEAM_NOT_INITIALIZED");
            return false;
        }

        /// <summary>
        /// With NumberStyles.None only digits are accepted after trimming, so " 123 " parses but
        /// "-1", "+5" or "1,000" fail. The parsed value must also form a valid Steam id.
        /// </summary>
        private static bool TryLobbyId(string value, out CSteamID steamId)
        {
            steamId = CSteamID.Nil;
            if (!ulong.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var rawId))
                return false;
            steamId = new CSteamID(rawId);
            return steamId.IsValid();
        }

        /// <summary>
        /// Allows at most 128 characters. A name with a directory part fails because GetFileName
        /// strips that part and the comparison no longer matches. Any invalid file-name character
        /// is also refused.
        /// </summary>
        private static bool SafeFileName(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && value == System.IO.Path.GetFileName(value) &&
            value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;

        private static bool IsFriend(CSteamID user) =>
            SteamFriends.GetFriendRelationship(user) == EFriendRelationship.k_EFriendRelationshipFriend;

        /// <summary>
        /// Clears the flag first, so a repeated call returns at once. It then disposes every
        /// registration, drops pending detail callbacks without invoking them, and shuts the API
        /// down.
        /// </summary>
        private void Shutdown()
        {
            if (!initialized) return;
            initialized = false;
            createResult?.Dispose(); joinResult?.Dispose(); searchResult?.Dispose(); lobbyDataUpdate?.Dispose(); joinRequested?.Dispose(); lobbyInvite?.Dispose();
            pendingDetails.Clear();
            SteamAPI.Shutdown();
        }

        /// <summary>
        /// Pending lobby-detail callbacks keyed by raw 64-bit lobby id, at most one per lobby.
        /// </summary>
        private readonly Dictionary<ulong, Action<bool, PlatformLobby, string>> pendingDetails = new Dictionary<ulong, Action<bool, PlatformLobby, string>>();
        private CallResult<LobbyCreated_t> createResult;
        private CallResult<LobbyEnter_t> joinResult;
        private CallResult<LobbyMatchList_t> searchResult;
        private Callback<LobbyDataUpdate_t> lobbyDataUpdate;
        private Callback<GameLobbyJoinRequested_t> joinRequested;
        private Callback<LobbyInvite_t> lobbyInvite;
        /// <summary>
        /// Completion delegates for the single in-flight create, join and search; each handler
        /// clears its delegate before invoking it.
        /// </summary>
        private Action<bool, PlatformLobby, string> createCompleted, joinCompleted;
        private Action<bool, PlatformLobbyListing[], string> searchCompleted;
        /// <summary>
        /// The lobby this bridge created or joined, or Nil when none is held.
        /// </summary>
        private CSteamID currentLobby = CSteamID.Nil;
        private string pendingConnectAddress = string.Empty;
        private bool initialized;
    }
}
