/*
 * Drives the game's Steam platform service end to end. Each test gives the service its own storage
 * folder, then StartService sets STEAM_APPID, loads the config, installs the configured bridge and
 * initializes the service. Lobby creation and lookups report back through callbacks, so the tests
 * pump the engine with RunUntil until a callback has set a local. Some tests then start the player
 * through StartGameOnSteam so that the session launcher runs over the relay transport. Achievement
 * and cloud-file results are checked against files the bridge writes under the storage folder.
 */
using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Bririno.Ascent.Tests
{
    /// <summary>The game's Steam platform service through the configured bridge, on the Steam stand-in.</summary>
    public sealed class SteamPlatformTests : EngineTest
    {
        /// <summary>
        /// Each instance gets a fresh folder, so achievements.txt written in one test cannot
        /// satisfy another test's assertions.
        /// </summary>
        private readonly string storage = Path.Combine(Path.GetTempPath(), "ascent-steam-" + Guid.NewGuid().ToString("N"));

        public SteamPlatformTests()
        {
            // This is set in the constructor so the storage path is already in place when any
            // StartService call loads the config.
            Environment.SetEnvironmentVariable("STEAM_STORAGE_PATH", storage);
        }

        /// <summary>
        /// The app id is a string because it travels through the environment. Load must run after
        /// STEAM_APPID is set so that the config picks it up. The result of Initialize is not
        /// checked here, so callers assert IsInitialized themselves.
        /// </summary>
        private static SteamPlatformService StartService(string appId)
        {
            Environment.SetEnvironmentVariable("STEAM_APPID", appId);
            var config = SteamPlatformConfig.Load();
            // Installation must succeed before Current is read, because the service is built on
            // whichever bridge the registry holds.
            Assert.True(SteamPlatformBridgeRegistry.TryInstallConfigured(config));
            var service = new SteamPlatformService(config, SteamPlatformBridgeRegistry.Current);
            service.Initialize();
            return service;
        }

        [Fact]
        public void LobbyMetadataAndAchievementsGoThroughTheInstalledBridge()
        {
            // Passes back the app id the config already resolves, so the client reports the id the
            // bridge accepts.
            var service = StartService(SteamPlatformConfig.Load().AppId.ToString());
            Assert.True(service.IsInitialized);

            PlatformLobby created = default;
            // The callback only stores the lobby, and RunUntil polls IsValid because the result
            // arrives on a later engine step.
            service.CreateLobbyAsync(3, "steam:relay", (ok, lobby, error) => created = lobby);
            RunUntil(() => created.IsValid);

            PlatformLobby read = default;
            string readError = null;
            service.RequestLobbyDetailsAsync(created.Id, (ok, lobby, error) => { read = lobby; readError = error; });
            // Completion is detected by readError becoming non-null, so the callback must pass a
            // non-null error string even when the read succeeds, as the asserts that follow
            // expect.
            RunUntil(() => readError != null);
            Assert.Equal(created.Id, read.Id);
            Assert.Equal("steam:relay", read.ConnectAddress);
            Assert.Equal(created.Metadata.State, read.Metadata.State);
            Assert.True(read.Metadata.IsValid);

            Assert.True(service.UnlockAchievement(PlatformAchievementCatalog.FirstExpedition));
            Assert.True(service.StoreAchievementChanges());
            // The id is matched together with its trailing tab, so a longer id that starts with
            // the same text cannot satisfy the check.
            Assert.Contains(PlatformAchievementCatalog.FirstExpedition + "\t", File.ReadAllText(Path.Combine(storage, "achievements.txt")));
            service.LeaveLobby();
            global::Steamworks.SteamAPI.Shutdown();
        }

        [Fact]
        public void AClientReportingAnotherAppIdIsRefused()
        {
            // With a different app id the service stays uninitialized, and achievement calls then
            // return false instead of succeeding.
            var service = StartService("999");
            Assert.False(service.IsInitialized);
            Assert.False(service.UnlockAchievement(PlatformAchievementCatalog.FirstExpedition));
        }

        private static NetworkSessionLauncher StartGameOnSteam(SteamPlatformService service)
        {
            // The service is installed globally before the player starts, so the launcher that
            // Start creates uses the Steam relay transport, as the TransportName check confirms.
            PlatformServices.Install(service);
            UnityPlayer.Player.Start(AppContext.BaseDirectory);
            var launcher = NetworkSessionLauncher.Active;
            Assert.Equal("STEAM DATAGRAM RELAY", launcher.TransportName);
            return launcher;
        }

        [Fact]
        public void HostingOnSteamPublishesALobbyThatAdvertisesTheRelayEndpoint()
        {
            var service = StartService("480");
            var launcher = StartGameOnSteam(service);

            launcher.StartHost();
            // The lobby is published asynchronously once hosting begins, so this wait gets a
            // larger limit of 60.
            RunUntil(() => service.CurrentLobby.Metadata.IsValid, 60);
            Assert.True(launcher.IsHost);
            Assert.NotNull(NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<CoopNetworkPlayer>());

            PlatformLobby read = default;
            string readError = null;
            service.RequestLobbyDetailsAsync(service.CurrentLobby.Id, (ok, lobby, error) => { read = lobby; readError = error; });
            RunUntil(() => readError != null);
            // The advertised address is the relay endpoint formatted from the host's own numeric
            // user id.
            Assert.Equal(SteamRelayEndpoint.Format(ulong.Parse(service.LocalUserId)), read.ConnectAddress);
            Assert.Equal(69, read.Metadata.ProtocolVersion);
            Assert.Equal(1, read.Metadata.MemberCount);
            Assert.Equal(PlatformLobbyState.Open, read.Metadata.State);

            // Leaving clears CurrentLobby immediately, but the launcher only stops running on a
            // later step.
            Assert.True(launcher.LeaveSession());
            Assert.False(service.CurrentLobby.IsValid);
            RunUntil(() => !launcher.IsRunning, 10);
        }

        [Fact]
        public void AnInvitedLobbyIsJoinedAndItsRelayConnectionFailsWithoutItsHost()
        {
            var service = StartService("480");
            var launcher = StartGameOnSteam(service);
            // A lobby published as a host does it, with the relay endpoint of a host that is not listening.
            string endpoint = SteamRelayEndpoint.Format(ulong.Parse(service.LocalUserId));
            PlatformLobby published = default;
            service.CreateLobbyAsync(3, endpoint, (ok, lobby, error) => published = lobby);
            RunUntil(() => published.IsValid);
            // The metadata mirrors what a host writes: the current application version, one member
            // and the Open state.
            Assert.True(service.TryUpdateLobbyMetadata(new PlatformLobbyMetadata(Application.version, 69, ExpeditionDifficultyId.Standard, 1, PlatformLobbyState.Open), out _));

            // The game's lobbies are friends-only: a public search completes without listing it.
            launcher.SearchSteamLobbies();
            // The search completes asynchronously, and the notice checked below is the launcher's
            // message for an empty result.
            RunUntil(() => !launcher.IsLobbySearchPending);
            Assert.Equal(0, launcher.LobbySearchResultCount);
            Assert.Equal("조건에 맞는 방이 없습니다", launcher.SessionNotice);

            // An invite sent to the local user comes back to this same client, where the launcher
            // exposes it as HasPendingInvite.
            Assert.True(service.TryInvite(service.LocalUserId, out _));
            RunUntil(() => launcher.HasPendingInvite);
            launcher.AcceptPendingInvite();
            // Accepting the invite joins the lobby and connects to its endpoint. Nothing is
            // listening there, so the connection ends as an unexpected disconnect and the local
            // client is cleared.
            RunUntil(() => launcher.UnexpectedDisconnectCount > 0);
            Assert.Equal(published.Id, service.CurrentLobby.Id);
            Assert.Contains("No answer from peer", launcher.LastDisconnectReason);
            Assert.Null(NetworkManager.Singleton.LocalClient);
        }

        [Fact]
        public void AchievementsEarnedWhileSteamRefusesAreUnlockedOnSteamAtTheNextStart()
        {
            // Because this service's app id is refused, RecordRun queues the earned achievements
            // instead of unlocking them, and no achievements file is written.
            PlatformServices.Install(StartService("999"));
            PlatformServices.RecordRun(HeroRoleId.Nox, true, ExpeditionDifficultyId.Ascendant);
            Assert.StartsWith("ACHIEVEMENTS PENDING", PlatformAchievementProgress.LastStatus);
            Assert.False(File.Exists(Path.Combine(storage, "achievements.txt")));

            // Starting the game with an accepted service flushes the queue, bringing the pending
            // count to zero and writing every queued id to the file.
            StartGameOnSteam(StartService("480"));
            Assert.Equal(0, PlatformAchievementProgress.LastPendingCount);
            Assert.StartsWith("ACHIEVEMENTS SYNCHRONIZED", PlatformAchievementProgress.LastStatus);
            string stored = File.ReadAllText(Path.Combine(storage, "achievements.txt"));
            // These are the four ids the single recorded run on Ascendant difficulty is expected
            // to have earned.
            foreach (string id in new[] { PlatformAchievementCatalog.FirstExpedition, PlatformAchievementCatalog.RiftPurified, PlatformAchievementCatalog.NoxClear, PlatformAchievementCatalog.AscendantClear })
            {
                Assert.Contains(id + "\t", stored);
            }
        }

        [Fact]
        public void CloudFilesRoundTripThroughTheBridgeAndPathNamesAreRefused()
        {
            var service = StartService("480");
            byte[] data = { 1, 2, 3, 250 };
            // The data includes a byte above 127, so a signed-byte mix-up would show up in the
            // comparison.
            Assert.True(service.TryWriteCloudFile("ascent-save.json", data));
            Assert.True(service.TryReadCloudFile("ascent-save.json", out byte[] read));
            Assert.Equal(data, read);

            // A name with a parent-directory segment is refused, and reading a name that was never
            // written returns false.
            Assert.False(service.TryWriteCloudFile("../ascent-save.json", data));
            Assert.False(service.TryReadCloudFile("missing.json", out _));
            global::Steamworks.SteamAPI.Shutdown();
        }
    }
}
