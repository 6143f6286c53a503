/*
 * Declares narrow interfaces for one platform feature at a time, in pairs: a Steam bridge and a
 * matching platform service. The features are declared capabilities, batched achievement storage,
 * lobby metadata writes, lobby detail lookup, lobby search, the invite overlay and cloud file
 * change events.
 */
namespace Bririno.Ascent
{
    public interface ISteamDeclaredCapabilities
    {
        PlatformCapability DeclaredCapabilities { get; }
    }

    public interface ISteamAchievementStoreBridge
    {
        bool StoreAchievementChanges();
    }

    public interface IPlatformAchievementBatchService
    {
        bool StoreAchievementChanges();
    }

    public interface ISteamLobbyMetadataBridge
    {
        /// <summary>
        /// Follows the Try pattern: the bool reports whether the write of the key/value fields to
        /// the given lobby succeeded, and error carries the message.
        /// </summary>
        bool TrySetLobbyMetadata(
            PlatformLobby lobby,
            System.Collections.Generic.IReadOnlyDictionary<string, string> fields,
            out string error);
    }

    public interface ISteamLobbyPreflightBridge
    {
        /// <summary>
        /// The completion callback receives a success flag, the looked-up lobby and a message
        /// string, the same shape as the lobby callbacks in the core platform interfaces.
        /// </summary>
        void RequestLobbyDetails(string lobbyId, System.Action<bool, PlatformLobby, string> completed);
    }

    public interface IPlatformLobbyMetadataService
    {
        bool TryUpdateLobbyMetadata(PlatformLobbyMetadata metadata, out string error);
    }

    public interface ISteamLobbySearchBridge
    {
        void SearchLobbies(bool friendsOnly, System.Action<bool, PlatformLobbyListing[], string> completed);
    }

    public interface IPlatformInviteService
    {
        /// <summary>
        /// Holds the invite waiting to be acted on; ClearPendingInvite is the member declared to
        /// reset it.
        /// </summary>
        PlatformInvite PendingInvite { get; }
        bool TryOpenInviteOverlay(out string message);
        void ClearPendingInvite();
    }

    public interface ISteamCloudChangeBridge
    {
        event System.Action<string> CloudFileChanged;
    }

    public interface IPlatformCloudChangeService
    {
        event System.Action<string> CloudFileChanged;
    }
}
