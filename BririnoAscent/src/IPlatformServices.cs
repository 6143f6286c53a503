/*
 * Defines the core IPlatformService, whose lobby, invite, achievement and cloud calls return at
 * once in Try style. It also defines the lower ISteamPlatformBridge, whose lobby and host
 * migration calls report through completion callbacks, and optional async service interfaces that
 * expose those callback forms. Every callback has the shape success flag, result, message.
 */
namespace Bririno.Ascent
{
    public interface IAsyncPlatformLobbyService
    {
        bool IsLobbyOperationPending { get; }
        void CreateLobbyAsync(int maxMembers, string connectAddress, System.Action<bool, PlatformLobby, string> completed);
        void JoinLobbyAsync(string lobbyId, System.Action<bool, PlatformLobby, string> completed);
    }

    public interface IAsyncPlatformLobbySearchService
    {
        void SearchLobbiesAsync(PlatformLobbySearchFilter filter, System.Action<bool, PlatformLobbyListing[], string> completed);
    }

    public interface IAsyncPlatformLobbyPreflightService
    {
        void RequestLobbyDetailsAsync(string lobbyId, System.Action<bool, PlatformLobby, string> completed);
    }

    public interface IAsyncPlatformHostRecoveryStandbyService
    {
        /// <summary>
        /// On success the callback hands back a PlatformHostMigrationTicket, and that ticket is the
        /// argument CancelHostRecoveryStandby takes.
        /// </summary>
        void PrepareHostRecoveryStandbyAsync(string successorUserId, string successorConnectAddress, System.Action<bool, PlatformHostMigrationTicket, string> completed);
        void CancelHostRecoveryStandby(PlatformHostMigrationTicket ticket);
    }

    public interface IPlatformService
    {
        string ProviderName { get; }
        string LocalUserId { get; }
        string LocalDisplayName { get; }
        bool IsInitialized { get; }
        /// <summary>
        /// A bitwise combination of PlatformCapability flags, so test one feature with a mask, e.g.
        /// (Capabilities &amp; PlatformCapability.Lobbies) != 0.
        /// </summary>
        PlatformCapability Capabilities { get; }
        PlatformLobby CurrentLobby { get; }

        void Initialize();
        bool UnlockAchievement(string achievementId);
        /// <summary>
        /// Unlike the bridge's CreateLobby, this returns the lobby through an out parameter instead
        /// of a callback.
        /// </summary>
        bool TryCreateLobby(int maxMembers, string connectAddress, out PlatformLobby lobby);
        bool TryJoinLobby(string lobbyId, out PlatformLobby lobby);
        void LeaveLobby();
        bool TryInvite(string userId, out string message);
        bool TryReadCloudFile(string fileName, out byte[] data);
        bool TryWriteCloudFile(string fileName, byte[] data);
    }

    public interface ISteamPlatformBridge
    {
        bool IsAvailable { get; }
        /// <summary>
        /// Takes a numeric app ID and returns a bool with failure text in error, whereas
        /// IPlatformService.Initialize returns nothing.
        /// </summary>
        bool Initialize(uint appId, out string error);
        string LocalUserId { get; }
        string LocalDisplayName { get; }
        PlatformCapability Capabilities { get; }
        event System.Action<PlatformInvite> LobbyInviteReceived;

        void CreateLobby(int maxMembers, string connectAddress, System.Action<bool, PlatformLobby, string> completed);
        void JoinLobby(string lobbyId, System.Action<bool, PlatformLobby, string> completed);
        /// <summary>
        /// Host migration is split into steps: this callback yields a ticket, CompleteHostMigration
        /// takes that ticket and yields the resulting lobby, and CancelHostMigrationPreparation
        /// takes no ticket.
        /// </summary>
        void PrepareHostMigration(string successorUserId, string successorConnectAddress, System.Action<bool, PlatformHostMigrationTicket, string> completed);
        void CancelHostMigrationPreparation();
        void CompleteHostMigration(PlatformHostMigrationTicket ticket, System.Action<bool, PlatformLobby, string> completed);
        void LeaveLobby();
        bool TryInvite(string userId, out string message);
        bool TryOpenInviteOverlay(out string message);
        bool UnlockAchievement(string achievementId);
        bool TryReadCloudFile(string fileName, out byte[] data);
        bool TryWriteCloudFile(string fileName, byte[] data);
    }
}
