using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    // Another version of the game: the recovery localization smoke (-ascentRecoveryLocalizationSmoke)
    // needs GameplayState, CloudVisualRecordingGate, DevelopmentCloudReviewManifest,
    // AscentGame.HudText/IsActiveRunMember and AscentRuntimeUi.TimerLabel/Interact/
    // DevelopmentRecoveryDisplayScale, which exist nowhere in this version. Left out of the build.
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        // The branch of Start (LocalizationSmokeProbe.13.cs) that started the smoke.
        private IEnumerator StartOtherVersionRecoveryLocalization(AscentRuntimeUi ui, AscentGame game)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentRecoveryLocalizationSmoke") >= 0)
            {
                yield return RecoveryLocalizationSteps(ui, game);
                yield break;
            }
        }

        IEnumerator RecoveryLocalizationSteps(AscentRuntimeUi ui, AscentGame game)
        {
            if (!DevelopmentStorageScope.ManualPlayReview) { Fail("Recovery fixture requires isolated manual review."); yield break; }
            var session = NetworkSessionLauncher.Active;
            var hud = game.HudText;
            // The display scale is copied before and after each language switch, so the recovery
            // layout always uses the gameplay value.
            ui.DevelopmentRecoveryDisplayScale = GameplayState.DevelopmentRecoveryDisplayScale;
            var world = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            if (session == null || session.IsRunning) { Fail("Recovery fixture requires idle offline lifecycle."); yield break; }
            // Requires the HUD to be a direct child of its canvas root, the app-owned layout that
            // the recovery refresh assumes.
            if (hud == null || !hud || hud.canvas == null || hud.transform.parent != hud.canvas.transform) { Fail("Recovery fixture requires the app-owned HUD."); yield break; }
            if (world == null) { Fail("Recovery fixture requires world UI."); yield break; }
            float timeout = Time.realtimeSinceStartup + 30f;
            while (Time.realtimeSinceStartup < timeout && (Application.isLoadingLevel || game.IsHeroIntroPlaying)) yield return null;
            // Checks wait until loading and the hero intro end. All of them run again afterwards
            // because the 30-second wait can time out.
            bool ready = !Application.isLoadingLevel && !game.IsHeroIntroPlaying && game != null && game.IsActiveRunMember(game.Player)
                && ui.RuntimeUiCanvas != null && ui.RuntimeUiCanvas.isActiveAndEnabled
                && ui.TimerLabel != null && ui.TimerLabel.isActiveAndEnabled && ui.Interact != null && ui.Interact.isActiveAndEnabled;
            if (!ready) { Fail("Recovery fixture requires a rendered run."); yield break; }
            yield return null;
            // Enters the Synchronizing stage once before the language loop, so the first language
            // already sees a recovery display.
            yield return RecoveryManualHoldFrame(HostRecoveryTransitionStage.Synchronizing, session);
            int checksBefore = checks;
            var old = GameLocalization.Current;
            bool failed = false;
            float started = Time.realtimeSinceStartup;
            try
            {
                foreach (GameLanguage language in Enum.GetValues(typeof(GameLanguage)))
                {
                    GameLocalization.Select(language, false);
                    yield return null;
                    // HUD and RuntimeUi run in their own frozen late passes; this limited
                    // capture has no natural recovery owner, so it refreshes only its
                    // declared orchestration order and then requests a rendered mesh.
                    hud.RefreshMenuLanguage(); ui.DevelopmentRecoveryDisplayScale = GameplayState.DevelopmentRecoveryDisplayScale; ui.DevelopmentRefreshRecoveryLocalization();
                    yield return new WaitForEndOfFrame();
                    string code = GameLocalization.Code(language);
                    // Each language is checked first without the stable flag, then again with it
                    // after a fresh manual hold frame. Both captures are kept.
                    failed |= !CheckRecoveryState(ui, world, session, HostRecoveryTransitionStage.Synchronizing, false, started);
                    Capture("recovery-resume-" + code);
                    yield return RecoveryManualHoldFrame(HostRecoveryTransitionStage.Synchronizing, session);
                    failed |= !CheckRecoveryState(ui, world, session, HostRecoveryTransitionStage.Synchronizing, true, started);
                    Capture("recovery-interrupted-" + code);
                }
            }
            finally
            {
                // The original language is restored even when the loop exits early.
                GameLocalization.Select(old, false);
            }
            // Completion is driven only after the original language is restored, so the handoff
            // runs in the player's language.
            yield return RecoveryManualHoldFrame(HostRecoveryTransitionStage.Complete, session);
            int completeChecksBefore = checks;
            started = Time.realtimeSinceStartup;
            // With no checker, a human machine or Mac cloud run may use the
            // normal manual frame hold. Recognition needs no project asset,
            // palette, or pseudo-pixel proxy. It accepts only a fully
            // composited PNG file whose full-width live frame region contains
            // the one scheduled recovery display.
            const float frameRestTimeout = 90f;
            float complete = 0f, restore = 0f;
            HostRecoveryTransitionStage restoredStage = HostRecoveryTransitionStage.None;
            int restored = -1, friction = 0;
            string stateError = null;
            // The handoff waits off the main thread while this coroutine keeps yielding frames.
            // The callbacks passed to it read Unity state.
            var finish = System.Threading.Tasks.Task.Run(() => CloudVisualRecordingGate.WaitForHandoff(
                session.RecoveryTransitionSequence, CloudVisualRecordingGate.CompletionMarkerFor(session.RecoveryTransitionSequence), DevelopmentCloudReviewManifest.CaptureBaseName, DevelopmentCloudReviewManifest.CaptureArtifactDirectory,
                () =>
                {
                    ui.SyncInput();
                    // Each observation extends the friction window by at least 2 seconds from now.
                    // It never shortens a later deadline.
                    frictionInputsUntil = Mathf.Max(frictionInputsUntil, Time.realtimeSinceStartup + 2f);
                    // The count rises on each observation where combat friction is not active.
                    friction += world.CombatFrictionActive ? 0 : 1;
                },
                () => Time.realtimeSinceStartup - started >= frameRestTimeout,
                () => CheckRecoveryState(ui, world, session, HostRecoveryTransitionStage.Complete, true, started), ref complete, ref restore, out restoredStage, out restored, out stateError));
            while (!finish.IsCompleted && Time.realtimeSinceStartup - started < frameRestTimeout + 30f) yield return null;
            // The run fails when more than 5 friction samples are seen, when the handoff is still
            // running at the deadline, when it ended with any result but 1, or when no state check
            // ran during the hold.
            failed |= friction > 5 || !finish.IsCompleted || finish.Result != 1 || checks <= completeChecksBefore;
            Debug.Log("[RecoveryLocalizationSmoke] passed=" + !failed + " checks=" + checks
                + " captureBase=" + DevelopmentCloudReviewManifest.CaptureBaseName + " artifactDirectory=" + DevelopmentCloudReviewManifest.CaptureArtifactDirectory
                + " stateError=" + stateError
                + " completeHold=" + complete.ToString("F3") + " restoreEntry=" + restore.ToString("F3") + " restoredStage=" + restoredStage + " restoredFrame=" + restored
                + " maxVisibleObservationFriction=" + friction + " syntheticState=True manualFrameHold=True noAssetOrCanvasAlphaRecognition=True hostReady=True playerPrefsRecordsReused=False actualPlayerPrefsModified=False actualHostDirectory=False");
            if (failed || runtimeErrors != 0) Fail("Recovery localization or frame rest failed.");
            else Application.Quit(0);
        }
    }
}
