/*
 * Holds lobby search results and search settings as immutable values, cleaning text inputs as they
 * are constructed.
 */
using System;

namespace Bririno.Ascent
{
    public readonly struct PlatformLobbyListing
    {
        public readonly PlatformLobby Lobby;
        public readonly string HostDisplayName;
        public readonly bool IsFriendLobby;
        /// <summary>
        /// A listing is valid exactly when its lobby has a non-blank id.
        /// </summary>
        public bool IsValid => Lobby.IsValid;

        public PlatformLobbyListing(
            PlatformLobby lobby,
            string hostDisplayName,
            bool isFriendLobby)
        {
            Lobby = lobby;
            // The host name is cleaned once, here, so every reader of a listing sees the sanitised
            // text.
            HostDisplayName = DisplayNameText.Sanitize(hostDisplayName);
            IsFriendLobby = isFriendLobby;
        }
    }

    public readonly struct PlatformLobbySearchFilter
    {
        public readonly bool FriendsOnly;
        public readonly bool CompatibleOnly;
        public readonly bool IncludeInProgress;
        public readonly bool IncludeFull;
        public readonly bool HasDifficulty;
        public readonly ExpeditionDifficultyId Difficulty;
        public readonly string GameVersion;
        public readonly ushort ProtocolVersion;

        public PlatformLobbySearchFilter(
            bool friendsOnly,
            bool compatibleOnly,
            bool includeInProgress,
            bool includeFull,
            bool hasDifficulty,
            ExpeditionDifficultyId difficulty,
            string gameVersion,
            ushort protocolVersion)
        {
            FriendsOnly = friendsOnly;
            CompatibleOnly = compatibleOnly;
            IncludeInProgress = includeInProgress;
            IncludeFull = includeFull;
            HasDifficulty = hasDifficulty;
            Difficulty = difficulty;
            // Trimming here matches the trimming applied to lobby metadata versions, so ` 1.2 `
            // and `1.2` compare equal.
            GameVersion = gameVersion?.Trim() ?? string.Empty;
            ProtocolVersion = protocolVersion;
        }
    }
}
