/*
 * Chooses and holds the single platform service the game talks to, creating it lazily on first
 * access. Development storage scopes force the local mock; otherwise the Steam bridge is used only
 * when configured, preferred, available and successfully initialized, and the local mock covers
 * every other case.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class PlatformServices
    {
        private static IPlatformService current;
        /// <summary>
        /// Every read runs Initialize, so callers never see null.
        /// </summary>
        public static IPlatformService Current
        {
            get
            {
                Initialize();
                return current;
            }
        }
        public static void Initialize()
        {
            if (current == null &&
                (DevelopmentStorageScope.ManualPlayReview ||
                 DevelopmentStorageScope.MainVisualValidation))
            {
                current = new LocalPlatformService();
            }

            // The Steam service is kept only if its own Initialize reports success; otherwise the
            // local mock is used.
            if (current == null)
            {
                var steamConfig = SteamPlatformConfig.Load();
                SteamPlatformBridgeRegistry.TryInstallConfigured(steamConfig);
                var bridge = SteamPlatformBridgeRegistry.Current;
                if (steamConfig != null &&
                    steamConfig.PreferSteamWhenBridgeAvailable &&
                    steamConfig.IsConfigured &&
                    bridge != null &&
                    bridge.IsAvailable)
                {
                    var steam = new SteamPlatformService(steamConfig, bridge);
                    steam.Initialize();
                    if (steam.IsInitialized)
                    {
                        current = steam;
                    }
                }

                if (current == null)
                {
                    current = new LocalPlatformService();
                }
            }

            if (!current.IsInitialized)
            {
                current.Initialize();
            }
        }
        /// <summary>
        /// The previous service leaves its lobby before replacement; a null argument throws after
        /// that leave and leaves the old service in place.
        /// </summary>
        public static void Install(IPlatformService service)
        {
            current?.LeaveLobby();
            current = service ?? throw new System.ArgumentNullException(nameof(service));
            current.Initialize();
        }
        /// <summary>
        /// Achievement progress is not recorded during in-memory or checkpoint-disk validation
        /// runs.
        /// </summary>
        public static void RecordRun(HeroRoleId role, bool cleared, ExpeditionDifficultyId difficulty)
        {
            if (!DevelopmentStorageScope.InMemoryValidation &&
                !DevelopmentStorageScope.CheckpointDiskValidation)
            {
                PlatformAchievementProgress.RecordRun(role, cleared, difficulty);
            }
        }
    }
}
