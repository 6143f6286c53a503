using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Bririno.Ascent.Tests
{
    /// <summary>The game's Steam platform service through the configured bridge, on the Steam stand-in.</summary>
    public sealed class SteamPlatformTests : EngineTest
    {
        private readonly string storage = Path.Combine(Path.GetTempPath(), "ascent-steam-" + Guid.NewGuid().ToString("N"));

        public SteamPlatformTests()
        {
            Environment.SetEnvironmentVariable("STEAM_STORAGE_PATH", storage);
        }

        private static SteamPlatformService StartService(string appId)
        {
            Environment.SetEnvironmentVariable("STEAM_APPID", appId);
            var config = SteamPlatformConfig.Load();
            Assert.True(SteamPlatformBridgeRegistry.TryInstallConfigured(config));
            var service = new SteamPlatformService(config, SteamPlatformBridgeRegistry.Current);
            service.Initialize();
            return service;
        }

        [Fact]
        public void LobbyMetadataAndAchievementsGoThroughTheInstalledBridge()
        {
            var service = StartService(SteamPlatformConfig.Load().AppId.ToString());
            Assert.True(service.IsInitialized);

            PlatformLobby created = default;
            service.CreateLobbyAsync(3, "steam:relay", (ok, lobby, error) => created = lobby);
            RunUntil(() => created.IsValid);

            PlatformLobby read = default;
            string readError = null;
            service.RequestLobbyDetailsAsync(created.Id, (ok, lobby, error) => { read = lobby; readError = error; });
            RunUntil(() => readError != null);
            Assert.Equal(created.Id, read.Id);
            Assert.Equal("steam:relay", read.ConnectAddress);
            Assert.Equal(created.Metadata.State, read.Metadata.State);
            Assert.True(read.Metadata.IsValid);

            Assert.True(service.UnlockAchievement(PlatformAchievementCatalog.FirstExpedition));
            Assert.True(service.StoreAchievementChanges());
            Assert.Contains(PlatformAchievementCatalog.FirstExpedition + "\t", File.ReadAllText(Path.Combine(storage, "achievements.txt")));
            service.LeaveLobby();
            global::Steamworks.SteamAPI.Shutdown();
        }

        [Fact]
        public void AClientReportingAnotherAppIdIsRefused()
        {
            var service = StartService("999");
            Assert.False(service.IsInitialized);
            Assert.False(service.UnlockAchievement(PlatformAchievementCatalog.FirstExpedition));
        }
    }
}
