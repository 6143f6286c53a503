/*
 * Carries everything a successor needs to take over a lobby: its id, the new owner, the address to
 * connect to, a transfer token and the member limit.
 */
namespace Bririno.Ascent
{
    public readonly struct PlatformHostMigrationTicket
    {
        public readonly string LobbyId;
        public readonly string SuccessorUserId;
        public readonly string ConnectAddress;
        public readonly string TransferToken;
        public readonly int MaximumMembers;

        /// <summary>
        /// ConnectAddress and MaximumMembers are not checked, so a default ticket is invalid only
        /// because its strings are null.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(LobbyId) &&
            !string.IsNullOrWhiteSpace(SuccessorUserId) &&
            !string.IsNullOrWhiteSpace(TransferToken);

        public PlatformHostMigrationTicket(
            string lobbyId,
            string successorUserId,
            string connectAddress,
            string transferToken,
            int maximumMembers)
        {
            LobbyId = lobbyId;
            SuccessorUserId = successorUserId;
            ConnectAddress = connectAddress;
            TransferToken = transferToken;
            MaximumMembers = maximumMembers;
        }
    }
}
