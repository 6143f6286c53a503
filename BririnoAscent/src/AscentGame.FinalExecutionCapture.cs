/*
 * Runs two scripted capture probes on the game object: each one stages a fixed scene, checks HUD
 * and combat state at set moments, writes screenshots under a CombatCaptures folder, logs one
 * summary line and quits with an exit code. VisualPerformanceProbe waits for arrival presentations
 * to end and freezes all enemies. It then walks the boss's final execution through its
 * announcement, focus, late countdown, near-end, timeout and re-presentation stages. It turns the
 * boss's enabled flag on and off so that its timer runs only between checks. LocalHeroLocatorProbe
 * forces a 2560x1440 window, saves plain, warning and camera-orbit frames, and checks that only
 * the local hero shows a locator.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        private System.Collections.IEnumerator VisualPerformanceProbe()
        {
            // Deadline 20 real-time seconds ahead; the loop below stops either when every intro,
            // transition and arrival flag clears or when this time passes.
            var startedAt = Time.realtimeSinceStartup + 20f;
            while ((IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning || bossArrivalPresentationPending || BossArrivalRemaining > 0f) && Time.realtimeSinceStartup < startedAt)
                yield return null;
            // If any flag is still set, the wait timed out, and the probe quits with the same
            // failure code 24 used at the end.
            if (IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning || bossArrivalPresentationPending || BossArrivalRemaining > 0f)
            {
                Debug.LogError("[OutcomeCapture] arrival timeout");
                Application.Quit(24);
                yield break;
            }
            EnemyAgent boss = null;
            var adds = 0;
            // Every enemy has its timing held and its script disabled. The last boss found is
            // kept, and all non-boss enemies become invulnerable so stray hits cannot change the
            // outcome.
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentHoldTimingProbe();
                enemy.enabled = false;
                if (enemy.IsBoss) boss = enemy;
                else enemy.DevelopmentSetInvulnerable();
            }
            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 1.6f);
                boss.DevelopmentPrepareFinalExecutionProbe();
            }
            if (Player != null) Player.transform.position = new Vector3(0f, 1f, -4.15f);
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                // adds counts the companions placed: the first non-null one goes to x = -3.05 and
                // any later one to x = 3.05. The final check needs adds == 2.
                companion.transform.position = new Vector3(adds++ == 0 ? -3.05f : 3.05f, 1f, -3.2f);
                if (companion.Role != null) CombatVfx.Ring(companion.transform.position + Vector3.up * 0.08f, companion.Role.AccentColor, 1.45f, 1.4f, 0f);
            }
            if (Player?.Role != null) CombatVfx.Ring(Player.transform.position + Vector3.up * 0.08f, Player.Role.AccentColor, 1.45f, 1.4f, 0f);
            var outcomeUi = FindFirstObjectByType<AscentWorldUi>();
            var bannerWaitEnds = Time.realtimeSinceStartup + 4f;
            while (outcomeUi != null && outcomeUi.BossPhaseBannerActive && Time.realtimeSinceStartup < bannerWaitEnds) yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            // Requires at least 5.9 seconds left on the execution, so the check must happen within
            // the first frames of the window.
            var finalAnnounced = boss != null && boss.IsFinalExecutionActive && boss.IsWeakPointExposed && boss.FinalExecutionRemaining >= 5.9f;
            var finalUiVisible = outcomeUi != null && outcomeUi.FinalExecutionAnnouncementActive && outcomeUi.DevelopmentOutcomeAnnouncementReady("처형 기회 · 보스 집중 공격 · 남은 6.0초") && outcomeUi.DevelopmentExecutionCountdownReady(boss);
            // The focus command is issued before the UI is checked again, so the next frame's
            // focus guidance reflects it.
            IssueFocusCommand(boss);
            yield return null;
            yield return new WaitForEndOfFrame();
            var finalFocusReady = outcomeUi != null && outcomeUi.DevelopmentExecutionFocusReady(boss);
            finalFocusReady &= FindFirstObjectByType<AscentRuntimeUi>()?.DevelopmentFocusSummaryKoreanReady == true;
            finalUiVisible &= finalFocusReady;
            Debug.Log($"[ExecutionFocusGuidance] forcedOffscreenProjection=True passed={finalFocusReady}");
            var tuningReady = EnemyAgent.DevelopmentProbeFinalExecutionTuning(out var finalTriggerFraction, out var finalGateFraction, out var finalChargeSeconds, out var finalDurationSeconds, out var finalRecoverySeconds);
            // Each hero contributes bit (1 << role Id). Roles 0, 1 and 2 give 1|2|4 = 7, the value
            // the pass check demands.
            var roleMask = Player?.Role != null ? 1 << (int)Player.Role.Id : 0;
            foreach (var companion in Companions)
                if (companion?.Role != null) roleMask |= 1 << (int)companion.Role.Id;
            var nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            var captured = "not-captured-null-graphics";
            // With the Null graphics device nothing can be rendered, so the screenshot is skipped
            // and captured keeps a placeholder that the pass check excuses.
            if (!nullGraphics)
            {
                var captureDirectory = System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
                System.IO.Directory.CreateDirectory(captureDirectory);
                captured = System.IO.Path.Combine(captureDirectory, "FinalExecution.png");
                var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                // ReadPixels runs after WaitForEndOfFrame, so it copies the finished frame at full
                // screen size into an RGB24 texture without mipmaps.
                texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                texture.Apply(false, false);
                System.IO.File.WriteAllBytes(captured, texture.EncodeToPNG());
                Destroy(texture);
            }
            var visualPerformanceComplete = false;
            FramePerformanceSampler.Report visualPerformance = default;
            if (boss != null)
            {
                // The boss is made invulnerable before it is re-enabled, so its execution timer
                // runs during the 4-second sample without the boss dying.
                boss.DevelopmentSetInvulnerable();
                boss.enabled = true;
            }
            yield return FramePerformanceSampler.Measure("final-execution-visual", 4f, report => { visualPerformance = report; visualPerformanceComplete = true; });
            while (!visualPerformanceComplete) yield return null;
            yield return new WaitForEndOfFrame();
            // The late warning counts only if the remaining time is positive, is below
            // HeroIntroDuration, and the network announcement timer has already run out.
            var finalWarningActive = boss != null && boss.FinalExecutionRemaining > 0f && boss.FinalExecutionRemaining < HeroIntroDuration && NetworkEnemyAgent.FinalExecutionAnnouncementRemaining <= 0f && outcomeUi != null && outcomeUi.DevelopmentExecutionCountdownReady(boss);
            var seizedImpactDirectory = System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
            DevelopmentCaptureWardenImpactFrame(nullGraphics, seizedImpactDirectory, "FinalExecutionLateCountdown.png");
            var visualRetryUntil = Time.realtimeSinceStartup + 4f;
            // Lets the timer run for up to 4 seconds until 0.15 s or less remains. Disabling the
            // boss then freezes it in the range (0, 0.15] for the near-end check.
            while (boss != null && boss.IsFinalExecutionActive
                && boss.FinalExecutionRemaining > 0.15f && Time.realtimeSinceStartup < visualRetryUntil)
                yield return null;
            if (boss != null) boss.enabled = false;
            yield return new WaitForEndOfFrame();
            var finalExecutionZeroCountdownReady = boss != null
                && boss.FinalExecutionRemaining > 0f && boss.FinalExecutionRemaining <= 0.15f
                && outcomeUi != null && outcomeUi.DevelopmentExecutionCountdownReady(boss);
            var executionDisplayDirectory = seizedImpactDirectory;
            // Expected strings show that 0.001 s must display as 0.1 and zero as 0.0, so any
            // positive remainder rounds up to the next tenth.
            var executionCountdownDisplayExact = CombatHudText.ExecutionRemaining(0.001f) == "남은 0.1초"
                && CombatHudText.ExecutionRemaining(0f) == "남은 0.0초";
            DevelopmentCaptureWardenImpactFrame(nullGraphics, executionDisplayDirectory, "FinalExecutionNearEnd.png");
            // Health is sampled before the boss resumes so the timeout heal can be measured. For
            // example, 0.50 must reach at least 0.539.
            var bossBeforeTimeout = boss?.HealthFraction ?? 0f;
            if (boss != null) boss.enabled = true;
            var timeoutUntil = Time.realtimeSinceStartup + 2f;
            while (boss != null && boss.IsFinalExecutionActive && Time.realtimeSinceStartup < timeoutUntil) yield return null;
            if (boss != null) boss.enabled = false;
            yield return new WaitForEndOfFrame();
            // A timeout passes only if the execution ended, the weak point closed, a retaliation
            // is pending and health rose by at least 0.039.
            var timeout = boss != null
                && !boss.IsFinalExecutionActive && !boss.IsWeakPointExposed && boss.DevelopmentTrinityRetaliationPending
                && boss.HealthFraction - bossBeforeTimeout >= 0.039f;
            var timeoutAnnouncement = outcomeUi != null && outcomeUi.FinalExecutionTimeoutAnnouncementActive && outcomeUi.DevelopmentOutcomeAnnouncementReady("처형 실패 · 보스 체력 4% 회복 · 반격 주의");
            yield return new WaitForEndOfFrame();
            var timeoutDirectory = System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
            DevelopmentCaptureWardenImpactFrame(nullGraphics, timeoutDirectory, "FinalExecutionTimeoutKorean.png");
            bool hudPriorityActive = false;
            yield return DevelopmentProbeOutcomeWarningPriority(boss, active => hudPriorityActive = active);
            // The execution announcement is presented again at the boss position, or at the origin
            // without a boss. After 2.9 seconds, its timer must still run, the timeout
            // announcement must be over and the UI must have released execution state.
            NetworkEnemyAgent.PresentLocalFinalExecution(boss != null ? boss.transform.position : Vector3.zero);
            yield return new WaitForSecondsRealtime(2.9f);
            yield return new WaitForEndOfFrame();
            var finalHudDismissed = NetworkEnemyAgent.FinalExecutionAnnouncementRemaining > 0f && NetworkEnemyAgent.FinalExecutionTimeoutAnnouncementRemaining <= 0f && outcomeUi != null && outcomeUi.DevelopmentExecutionStateReleased;
            Debug.Log($"[ExecutionCountdown] realTimer=True late={finalWarningActive} nearEnd={finalExecutionZeroCountdownReady} rounding={executionCountdownDisplayExact} staleEventRejected={finalHudDismissed}");
            // Only the first screenshot path is checked for existence; under Null graphics this is
            // always true.
            var warningCaptureReady = nullGraphics || System.IO.File.Exists(captured);
            // Every stage flag, the companion count, the role mask and the performance report must
            // all hold for exit code 0.
            var passed = finalAnnounced && finalUiVisible && tuningReady && adds == 2 && roleMask == 7
                && finalWarningActive && finalExecutionZeroCountdownReady && executionCountdownDisplayExact && finalHudDismissed
                && timeout && timeoutAnnouncement && warningCaptureReady && visualPerformance.Passed;
            Debug.Log($"[FinalExecutionVisualCapture] active={finalAnnounced} announcement={finalUiVisible} roles={roleMask} companions={adds} trigger={finalTriggerFraction:0.00} gate={finalGateFraction:0.00} charge={finalChargeSeconds:0.00} duration={finalDurationSeconds:0.0}s recovery={finalRecoverySeconds:0.00} timeout={timeout} timeoutAnnouncement={timeoutAnnouncement} resolution={Screen.width}x{Screen.height} path={captured} averageFrame={visualPerformance.AverageMs:0.00}ms p95={visualPerformance.P95Ms:0.00}ms performance={visualPerformance.Passed} passed={passed}");
            yield return null;
            Application.Quit(passed ? 0 : 24);
        }

        /// <summary>
        /// Command-line switch that turns the hero locator off; it is used with Array.Exists over
        /// the process arguments.
        /// </summary>
        private static bool IsLocalHeroLocatorDisabledArgument(string argument) =>
            argument == "-ascentLocalHeroLocatorOff";

        /// <summary>
        /// Any non-null enemy counts, so the check only needs one live enemy in the list.
        /// </summary>
        private static bool IsLocatorProbeEnemy(EnemyAgent enemy) => enemy != null;

        private System.Collections.IEnumerator LocalHeroLocatorProbe(HeroRoleId role)
        {
            // The pass check compares Screen size with these values, so a failed resolution change
            // fails the probe.
            Screen.SetResolution(2560, 1440, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(3.2f);
            var camera = Camera.main;
            var followCamera = camera != null ? camera.GetComponent<FollowCamera>() : null;
            var heroVisual = Player != null ? Player.GetComponent<CharacterVisual>() : null;
            var locatorEnabled = !Array.Exists(Environment.GetCommandLineArgs(), IsLocalHeroLocatorDisabledArgument);
            // Each role and locator setting gets its own folder, so On and Off runs of the same
            // role do not overwrite each other.
            var directory = System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath, "CombatCaptures", $"LocalHeroLocator{role}{(locatorEnabled ? "On" : "Off")}");
            System.IO.Directory.CreateDirectory(directory);
            var saved = 0;
            yield return new WaitForEndOfFrame();
            SaveDashFrame(directory, "plain", ref saved);
            var playerPosition = Player != null ? Player.transform.position : Vector3.zero;
            // A 1.4-radius circle centered on the player. The overlap query with radius 0.9 at the
            // same point must find at least one disc.
            var telegraph = EnemyAttackTelegraph.ShowCircle(playerPosition, 1.4f, new Color(1f, 0.32f, 0.14f, 0.8f), "[AREA ○]", 4);
            telegraph.SetProgress(0.65f);
            var warningOverlap = EnemyAttackTelegraph.DevelopmentCountDiscOverlaps(playerPosition, 0.9f) > 0;
            yield return new WaitForEndOfFrame();
            SaveDashFrame(directory, "warning", ref saved);
            var cameraStart = camera != null ? camera.transform.position : Vector3.zero;
            // Starts a 1.2-second room transition. After 0.55 seconds, the camera must have moved
            // at least 0.1 m from its start.
            followCamera?.PlayRoomTransition(1.2f);
            yield return new WaitForSecondsRealtime(0.55f);
            telegraph.SetProgress(0.8f);
            yield return new WaitForEndOfFrame();
            SaveDashFrame(directory, "warning-orbit", ref saved);
            var cameraOrbit = camera != null ? Vector3.Distance(cameraStart, camera.transform.position) : 0f;
            var locatorReady = heroVisual?.LocalHeroLocatorReady ?? false;
            // -1 marks a missing visual. Heading error is only checked (at most 1) when the
            // locator is enabled.
            var headingError = heroVisual?.LocalHeroLocatorHeadingError ?? -1f;
            var companionsWithLocators = 0;
            // Counts companions whose visual reports a locator; the pass check needs zero, so the
            // marker must stay on the local hero only.
            foreach (var companion in Companions)
            {
                if (companion != null && companion.GetComponent<CharacterVisual>()?.LocalHeroLocatorReady == true)
                    companionsWithLocators++;
            }
            // The telegraph is released before the verdict so it does not outlive the probe.
            telegraph.Release();
            // Under Null graphics the screenshot count is ignored; otherwise all three frames must
            // have been saved.
            var passed = Player != null && Player.Role.Id == role && heroVisual != null && heroVisual.ProductionModelContractReady
                && locatorReady == locatorEnabled && (!locatorEnabled || headingError <= 1f)
                && companionsWithLocators == 0 && followCamera != null && followCamera.enabled && cameraOrbit >= 0.1f
                && warningOverlap && Enemies.Exists(IsLocatorProbeEnemy) && Companions.Count == 2
                && Screen.width == 2560 && Screen.height == 1440
                && (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || saved == 3);
            Debug.Log($"[LocalHeroLocatorCapture] role={role} passed={passed} locator={locatorReady}/{locatorEnabled} "
                + $"headingError={headingError:0.00} companionsWithLocators={companionsWithLocators} "
                + $"warningOverlap={warningOverlap} cameraOrbit={cameraOrbit:0.000}m "
                + $"resolution={Screen.width}x{Screen.height} graphics={SystemInfo.graphicsDeviceType} screenshots={saved} directory={directory}");
            yield return null;
            // Failure uses exit code 64, which sets it apart from the execution probe's 24.
            Application.Quit(passed ? 0 : 64);
        }
    }
}
