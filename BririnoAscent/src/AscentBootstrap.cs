/*
 * Runs once after the first scene loads to start platform services, saves, achievements and
 * graphics settings, and then, unless an AscentGame already exists, builds the demo game and the
 * objects that support it. The services start before the existing-game check, so they run even
 * when the scene already supplies a game. The game is built before the cloud save, mobile input
 * and UI objects, because each of those receives the game or its player.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class AscentBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateDemo()
        {
            PlatformServices.Initialize();
            SaveGameRepository.Initialize();
            PlatformAchievementProgress.SynchronizeEarned();
            ConfigurePlatformRuntime();
            GraphicsStateWarmup.Begin();
            MobileGraphicsQuality.StartSmokeIfRequested();
            // An AscentGame that is already present means the scene provides the game, so no
            // second set of runtime objects is created.
            if (Object.FindFirstObjectByType<AscentGame>() != null)
            {
                return;
            }

            var inputObject = new GameObject("ASCENT_INPUT");
            inputObject.AddComponent<AscentInputRouter>();

            AscentGame game = new GameObject("ASCENT_GAME").AddComponent<AscentGame>();
            // BuildDemo runs before game.Player is handed to the mobile input and before the UI
            // receives the game.
            game.BuildDemo();
            var cloudSaveObject = new GameObject("CLOUD_SAVE_SYNC");
            cloudSaveObject.AddComponent<CloudSaveSyncCoordinator>().Initialize(game);
            var combatFeedbackObject = new GameObject("COMBAT_FEEDBACK");
            combatFeedbackObject.AddComponent<CombatFeedback>();
            var launcherObject = new GameObject("NETWORK_SESSION_LAUNCHER");
            launcherObject.AddComponent<NetworkSessionLauncher>();
            var mobileInputObject = new GameObject("MOBILE_COMBAT_INPUT");
            MobileCombatInput mobileInput = mobileInputObject.AddComponent<MobileCombatInput>();
            mobileInput.Player = game.Player;
            var uiObject = new GameObject("ASCENT_UGUI");
            AscentRuntimeUi ui = uiObject.AddComponent<AscentRuntimeUi>();
            // The UI gets the same mobile input instance whose Player was just set.
            ui.Initialize(game, mobileInput);
        }

        private static void ConfigurePlatformRuntime()
        {
            if (Application.isMobilePlatform)
            {
                Application.targetFrameRate = 60;
                // Uses quality index 2, or the highest one available when there are fewer than
                // three; for example, with two quality names it uses 1.
                QualitySettings.SetQualityLevel(Mathf.Min(2, QualitySettings.names.Length - 1), true);
                // With vSync off, the targetFrameRate of 60 set above governs frame pacing.
                QualitySettings.vSyncCount = 0;
                MobileGraphicsQuality.Apply();
                Screen.orientation = ScreenOrientation.LandscapeLeft;
                Screen.autorotateToPortrait = false;
                Screen.autorotateToPortraitUpsideDown = false;
                Screen.autorotateToLandscapeLeft = true;
                Screen.autorotateToLandscapeRight = true;
            }
            else
            {
                // Only the exact wave or boss forms of the capture argument count.
                bool automatedCombatCapture = System.Array.Exists(
                    System.Environment.GetCommandLineArgs(),
                    argument => argument == "-ascentCombatGpuCapture=wave" ||
                        argument == "-ascentCombatGpuCapture=boss");
                // The flag passed in is true only when no combat capture, main visual validation,
                // sample display or probe display is requested.
                DesktopGraphicsSettings.ApplySaved(!automatedCombatCapture &&
                    !DevelopmentStorageScope.MainVisualValidation &&
                    !FramePerformanceSampler.DevelopmentSampleDisplayRequested &&
                    !NormalExpeditionProbe.DisplayRequested);
            }
        }
    }
}
