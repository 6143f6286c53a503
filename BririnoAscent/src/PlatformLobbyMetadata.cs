/*
 * Describes a lobby's version, difficulty, size and state for discovery, and checks whether a
 * lobby can be joined by this build. `IsValid` bounds each field, and `TryValidate` reports the
 * first failing check as an error code.
 */
using System;

namespace Bririno.Ascent
{
    /// <summary>
    /// Sanitized metadata is discovery compatibility, not a launch secret.
    /// Connection details remain isolated in the platform adapter.
    /// </summary>
    public readonly struct PlatformLobbyMetadata : IEquatable<PlatformLobbyMetadata>
    {
        public readonly string GameVersion;
        public readonly ushort ProtocolVersion;
        public readonly ExpeditionDifficultyId Difficulty;
        public readonly int MemberCount;
        public readonly PlatformLobbyState State;

        /// <summary>
        /// Member count must be 1 to 3, and difficulty must index into
        /// `ExpeditionDifficultyCatalog.All`. A default-constructed value fails on its null
        /// version.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(GameVersion) &&
            ProtocolVersion > 0 &&
            Difficulty >= 0 &&
            (int)Difficulty < ExpeditionDifficultyCatalog.All.Length &&
            MemberCount >= 1 &&
            MemberCount <= 3 &&
            Enum.IsDefined(typeof(PlatformLobbyState), State);

        public PlatformLobbyMetadata(
            string gameVersion,
            ushort protocolVersion,
            ExpeditionDifficultyId difficulty,
            int memberCount,
            PlatformLobbyState state)
        {
            // Trimming here lets `TryValidate` compare its trimmed argument ordinally.
            GameVersion = gameVersion?.Trim() ?? string.Empty;
            ProtocolVersion = protocolVersion;
            Difficulty = difficulty;
            MemberCount = memberCount;
            State = state;
        }

        public bool Equals(PlatformLobbyMetadata other) =>
            StringComparer.Ordinal.Equals(GameVersion, other.GameVersion) &&
            ProtocolVersion == other.ProtocolVersion &&
            Difficulty == other.Difficulty &&
            MemberCount == other.MemberCount &&
            State == other.State;

        public override bool Equals(object obj) =>
            obj is PlatformLobbyMetadata other && Equals(other);

        /// <summary>
        /// Hashes the same five fields that `Equals` compares, so equal values always hash alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(GameVersion, ProtocolVersion, Difficulty, MemberCount, State);
    }

    public static class PlatformLobbyCompatibility
    {
        /// <summary>
        /// Checks run in order: the metadata first, then the game version (exact and case-sensitive
        /// after trimming), then the protocol. On success `error` is empty, not null.
        /// </summary>
        public static bool TryValidate(
            PlatformLobby lobby,
            string gameVersion,
            ushort protocolVersion,
            out string error)
        {
            if (!lobby.Metadata.IsValid)
            {
                error = "LOBBY_METADATA_MISSING";
                return false;
            }

            if (!StringComparer.Ordinal.Equals(
                lobby.Metadata.GameVersion, gameVersion?.Trim()))
            {
                error = "GAME_VERSION_MISMATCH";
                return false;
            }
            if (lobby.Metadata.ProtocolVersion != protocolVersion)
            {
                error = "NETWORK_PROTOCOL_MISMATCH";
                return false;
            }

            error = string.Empty;
            return true;
        }
    }
}
