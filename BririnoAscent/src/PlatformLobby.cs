/*
 * An immutable lobby handle carrying its id, owner, connect address, member limit and discovery
 * metadata.
 */
namespace Bririno.Ascent
{
    /// <summary>
    /// A sanitized presence value that contains no secret launch data.
    /// </summary>
    public readonly struct PlatformLobby
    {
        public readonly string Id;
        public readonly string OwnerId;
        public readonly string ConnectAddress;
        public readonly int MaxMembers;
        public readonly PlatformLobbyMetadata Metadata;
        /// <summary>
        /// Only the id decides validity; a blank owner or address still counts as valid.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(Id);

        public PlatformLobby(
            string id,
            string ownerId,
            string connectAddress,
            int maxMembers,
            PlatformLobbyMetadata metadata = default)
        {
            Id = id;
            OwnerId = ownerId;
            ConnectAddress = connectAddress;
            MaxMembers = maxMembers;
            Metadata = metadata;
        }

        /// <summary>
        /// Returns a copy with the other four fields unchanged, since the struct's fields are
        /// read-only.
        /// </summary>
        public PlatformLobby WithMetadata(
            PlatformLobbyMetadata metadata) =>
            new(
                Id,
                OwnerId,
                ConnectAddress,
                MaxMembers,
                metadata);
    }
}
