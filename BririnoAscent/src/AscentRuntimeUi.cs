/*
 * Drives a screenshot presentation sequence as a coroutine once the game has left its Boot state.
 * It chooses and prepares a capture label, then presents the viewport: level sync, camera
 * reconfigure and snap, then analytics. Next it polls for a presentation controller. If none can
 * be created within about 0.18 s, it gives up. Otherwise it animates a 0.55 s camera transition,
 * applies the controller, and emits a diagnostic naming the source and target labels.
 */
using System.Collections;
using System.Collections.Generic;
using Bririno.Ascent.Native;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentRuntimeUi : AscentApplicationBehaviour
    {
        private IEnumerator RunScreenshotCycle(AscentGame game)
        {
            while (game.RunState == AscentGame.GameRunState.Boot)
            {
                yield return null;
            }

            // The label is "clean" when capture labels are enabled or an active screenshot asks
            // for a clean viewport. Otherwise it is "level-three" under a viewport override.
            // Failing both, it is the requested label, or "level-three" when that label is empty.
            var initialLabel = game.DevelopmentCaptureLabelsEnabled || (AscentScreenshotMode.HasActiveScreenshot && AscentScreenshotMode.RequestedCleanViewport)
                ? "clean"
                : (AscentScreenshotMode.ViewportOverrideActive
                    ? "level-three"
                    : (AscentScreenshotMode.RequestedPresentationLabel.Length > 0
                        ? AscentScreenshotMode.RequestedPresentationLabel
                        : "level-three"));
            AscentScreenshotMode.PrepareNextCaptureFromRuntime(initialLabel);
            const float ViewportPresentationSeconds = 0.18f;
            // The stopwatch starts before PresentViewportState runs, so the 0.18 s budget also
            // covers the time that call takes.
            var transitionWatch = System.Diagnostics.Stopwatch.StartNew();

            void PresentViewportState()
            {
                game.SyncLevelFromDepth(!AscentScreenshotMode.HasActiveScreenshot);
                game.Camera.ReconfigureFromLevelRewardAfterViewportChange();
                game.Camera.SnapToTargetAfterViewportPresentationChange();
                SyncViewportAnalytics(game);
            }

            void SyncViewportAnalytics(AscentGame currentGame)
            {
                // Only an override starting at exactly 400 m takes the audit path. Every other
                // case feeds the native journey summary into the session.
                if (AscentScreenshotMode.ViewportOverrideActive && AscentScreenshotMode.StartDepthMetres == 400f)
                {
                    currentGame._initialJourneySession.OverrideViewportForPresentationAudit();
                    return;
                }

                currentGame._initialJourneySession.ObserveRunSummary(AscentNativeApiServiceLocator.Service.JourneySummary(default));
            }

            PresentViewportState();

            AscentRunPresentationController targetPresentation;
            while (!AscentRunPresentationController.TryCreate(AscentScreenshotMode.RequestedPresentationLabel, out targetPresentation))
            {
                // When the budget runs out, the coroutine waits one more frame and ends. The
                // presentation is never applied and no diagnostic is emitted.
                if (transitionWatch.Elapsed.TotalSeconds >= ViewportPresentationSeconds)
                {
                    yield return null;
                    yield break;
                }
                yield return null;
            }

            const float transitionDurationSeconds = 0.55f;
            if (transitionDurationSeconds > 0f)
            {
                // Real time is used rather than scaled time, so the transition runs at the same
                // pace even if the time scale changes.
                var transitionStart = Time.realtimeSinceStartup;
                var transitionEnd = transitionStart + transitionDurationSeconds;
                _complementaryPresentationTransitionEndTimestamp = transitionEnd;
                while (Time.realtimeSinceStartup < transitionEnd)
                {
                    // Progress is the elapsed fraction clamped to 0 to 1. For example, 0.275 s in
                    // gives 0.5. The loop exits before a value of exactly 1 is applied.
                    var progress = Mathf.Clamp01((Time.realtimeSinceStartup - transitionStart) / transitionDurationSeconds);
                    game.Camera.ApplyComplementaryPresentationTransition(progress);
                    yield return null;
                }

                // The end timestamp is set only while the transition runs. Resetting it to
                // negative infinity marks that no transition is in progress.
                _complementaryPresentationTransitionEndTimestamp = float.NegativeInfinity;
                game.Camera.ReconfigureFromLevelRewardAfterViewportChange();
            }

            targetPresentation.Apply();
            game.Camera.ReconfigureFromLevelRewardAfterViewportChange();

            // This label is read after Apply, and "fallback" appears in the diagnostic only when
            // the requested label is empty.
            var finalPresentation = AscentScreenshotMode.RequestedPresentationLabel.Length > 0
                ? AscentScreenshotMode.RequestedPresentationLabel
                : "fallback";
            AscentScreenshotMode.EmitDiagnostic(
                "COMPLEMENTARY_PRESENTATION_TRANSITION",
                $"IDEMPOTENT_TRANSITION_FINISHED;FROM={targetPresentation.SourceLabel};TO={finalPresentation}");
        }
    }
}
