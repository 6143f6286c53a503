using System;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Bririno.Ascent.Tests
{
    /// <summary>Co-op sessions through the game's own launcher, built by the player's start in this process.</summary>
    public sealed class CoopSessionTests : EngineTest
    {
        private static NetworkSessionLauncher StartGame()
        {
            Environment.SetEnvironmentVariable("STEAM_APPID", null);
            PlatformServices.Install(new LocalPlatformService());
            UnityPlayer.Player.Start(AppContext.BaseDirectory);
            Assert.NotNull(NetworkSessionLauncher.Active);
            return NetworkSessionLauncher.Active;
        }

        [Fact]
        public void HostingSpawnsTheHostsPlayerFromThePrefab()
        {
            var launcher = StartGame();
            Assert.True(launcher.PlayerPrefabReady);

            launcher.StartHost();
            RunUntil(() => NetworkManager.Singleton.LocalClient?.PlayerObject != null, 60);

            var player = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<CoopNetworkPlayer>();
            Assert.True(launcher.IsHost);
            Assert.Equal(1, launcher.ConnectedPlayers);
            Assert.True(player.IsSpawned && player.IsOwner);
            Assert.Contains(player, CoopNetworkPlayer.ActivePlayers);
            Assert.NotNull(player.PresentationVisual);
            // The prefab itself stays out of the scene: the spawned copy is the only player there.
            Assert.Single(UnityEngine.Object.FindObjectsByType<CoopNetworkPlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Assert.True(NetworkExpeditionState.Active != null && NetworkExpeditionState.Active.IsSpawned);
            Assert.True(PlatformServices.Current.CurrentLobby.IsValid);
        }

        [Fact]
        public void JoiningAnAddressWhereNoHostListensIsRefusedAndRetriedUntilTheUserLeaves()
        {
            var launcher = StartGame();
            launcher.SetClientAddress("127.0.0.1:7777");
            launcher.StartClient();
            RunUntil(() => launcher.UnexpectedDisconnectCount > 0, 60);
            Assert.Equal("Connection refused: no server is listening at 127.0.0.1:7777.", launcher.LastDisconnectReason);
            Assert.False(launcher.IsRunning);
            Assert.True(launcher.IsReconnecting);
            Assert.Null(NetworkManager.Singleton.LocalClient);

            // The first retry goes to the same address after its wait, and is refused the same way.
            RunUntil(() => launcher.UnexpectedDisconnectCount == 2, 120);
            Assert.Equal("Connection refused: no server is listening at 127.0.0.1:7777.", launcher.LastDisconnectReason);

            Assert.True(launcher.LeaveSession());
            Assert.False(launcher.IsReconnecting);
            RunUntil(() => UnityEngine.Object.FindFirstObjectByType<AscentGame>().LastRoomEffect == "LEFT NETWORK SESSION", 10);
            Assert.Equal(2, launcher.UnexpectedDisconnectCount);
        }

        [Fact]
        public void JoiningByLobbyCodeUsesTheLobbysAddressOnlyWhenTheLobbyIsCompatible()
        {
            var launcher = StartGame();
            // Another session on this device publishes its lobby; the local platform shares it through the preferences.
            var other = new LocalPlatformService();
            Assert.True(other.TryCreateLobby(3, "127.0.0.1:7788", out PlatformLobby lobby));
            Assert.True(other.TryUpdateLobbyMetadata(new PlatformLobbyMetadata(Application.version, 68, ExpeditionDifficultyId.Standard, 1, PlatformLobbyState.Open), out _));

            launcher.SetClientAddress(lobby.Id.ToLowerInvariant());
            launcher.StartClient();
            Assert.False(launcher.IsRunning);
            Assert.Equal("NETWORK PROTOCOL DOES NOT MATCH", launcher.SessionNotice);
            Assert.False(PlatformServices.Current.CurrentLobby.IsValid);

            Assert.True(other.TryUpdateLobbyMetadata(new PlatformLobbyMetadata(Application.version, 69, ExpeditionDifficultyId.Standard, 1, PlatformLobbyState.Open), out _));
            launcher.StartClient();
            Assert.True(launcher.IsClient);
            Assert.Equal(lobby.Id, PlatformServices.Current.CurrentLobby.Id);
            RunUntil(() => launcher.UnexpectedDisconnectCount > 0, 60);
            Assert.Equal("Connection refused: no server is listening at 127.0.0.1:7788.", launcher.LastDisconnectReason);
        }
    }
}
