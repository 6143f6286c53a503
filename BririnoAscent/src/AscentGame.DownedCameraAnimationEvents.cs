/*
 * Two development coroutines each stage a scripted scene, measure what happens, log one summary
 * line and quit the application with an exit code that reports pass or fail. The downed-camera
 * check places the boss, the player and two companions, knocks the player down, then checks camera
 * framing, input lockout, a screenshot, frame timing and the later recovery. The animation-event
 * check pauses the boss AI unless "--aichaos" is passed. It then drives the boss visual through
 * attack, skill, phase and weak-point cues and counts the authored events each cue adds. If the
 * expected actors are missing, both checks fail rather than throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Exits with 0 on pass and 41 on any failed condition; every wait uses real time, so
        /// time-scale changes do not stretch the schedule.
        /// </summary>
        System.Collections.IEnumerator RunDevelopmentDownedCameraCapture()
        {
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent boss = null;
            CoopCompanion bram = null;
            CoopCompanion nox = null;
            foreach (var enemy in Enemies)
            {
                if (enemy != null)
                {
                    // Every live enemy is made invulnerable so the staged scene cannot end through
                    // combat; if several bosses exist, the last one found is used.
                    enemy.DevelopmentSetInvulnerable();
                    if (enemy.IsBoss) boss = enemy;
                }
            }
            foreach (var companion in Companions)
            {
                // Null-conditional comparisons skip companions with no role, and a later match
                // replaces an earlier one.
                if (companion?.Role?.Id == HeroRoleId.Bram) bram = companion;
                else if (companion?.Role?.Id == HeroRoleId.Nox) nox = companion;
            }
            if (boss != null)
            {
                // The boss stands at z=2 facing back toward the group, with the player and Bram on
                // the left (x=-3.4) and Nox on the right (x=3.4).
                boss.transform.position = new Vector3(0f, 0f, 2f);
                boss.transform.forward = Vector3.back;
                boss.DevelopmentSetBossPhase(3);
                boss.DevelopmentHoldTimingProbe();
            }
            if (Player != null) Player.transform.position = new Vector3(-3.4f, 0f, -1.2f);
            if (bram != null) bram.transform.position = new Vector3(-3.4f, 0f, -4.4f);
            if (nox != null) nox.transform.position = new Vector3(3.4f, 0f, -4f);
            // Difficulty is fixed and spawn protection is ended just before the hit that is meant
            // to down the player.
            DifficultyId = ExpeditionDifficultyId.Standard;
            DevelopmentEndSpawnProtection();
            // The damage source is the boss position, or Vector3.forward when there is no boss.
            Player?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward);
            yield return null;
            yield return null;
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // The sampler runs alongside this coroutine for 4 seconds; its report is only trusted
            // after the flag set in the callback is seen.
            StartCoroutine(FramePerformanceSampler.Measure("downed-camera", 4f, report =>
            {
                performanceReport = report;
                performanceComplete = true;
            }));
            // Waits until revive progress reaches 0.30, the player is no longer downed, or 6 real
            // seconds pass, whichever comes first.
            float reanimationDeadline = Time.realtimeSinceStartup + 6f;
            while (Player != null && Player.IsDowned && Player.DownedReviveProgress < 0.30f && Time.realtimeSinceStartup < reanimationDeadline) yield return null;
            yield return new WaitForSecondsRealtime(0.45f);
            // ReadPixels below must run after rendering completes, or it would read an unfinished
            // frame.
            yield return new WaitForEndOfFrame();
            var camera = Camera.main;
            var follow = camera != null ? camera.GetComponent<FollowCamera>() : null;
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            // The point sampled is one unit above the feet; the zero fallback has z=0, so a
            // missing camera or actor fails containment.
            var playerViewport = camera != null && Player != null ? camera.WorldToViewportPoint(Player.transform.position + Vector3.up) : Vector3.zero;
            var rescuerViewport = camera != null && bram != null ? camera.WorldToViewportPoint(bram.transform.position + Vector3.up) : Vector3.zero;
            // Both points must lie in front of the camera and inside the central band 0.12–0.88 on
            // each axis, so a player at x=0.90 fails.
            bool viewportContained = playerViewport.z > 0f && playerViewport.x > 0.12f && playerViewport.x < 0.88f && playerViewport.y > 0.12f && playerViewport.y < 0.88f &&
                rescuerViewport.z > 0f && rescuerViewport.x > 0.12f && rescuerViewport.x < 0.88f && rescuerViewport.y > 0.12f && rescuerViewport.y < 0.88f;
            // The rescuer is compared by the string "Bram"; the field of view must be at least
            // 51.5 and the offset length above 0.35.
            bool cameraFramed = follow != null && follow.DownedFramingActive && follow.DownedFramingRescuer == "Bram" && follow.AdaptiveFieldOfView >= 51.5f && follow.CompositionOffset.magnitude > 0.35f && viewportContained;
            bool inputsDisabled = ui != null && ui.DownedCombatInputsDisabled;
            // On the Null graphics device no screenshot is taken and the path keeps its
            // placeholder, which captureAvailable then counts as available.
            bool capturedOnGpu = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            string path = "not-captured-null-graphics";
            if (capturedOnGpu)
            {
                var captures = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captures);
                path = Path.Combine(captures, "DownedCamera.png");
                // Unity objects are not freed by garbage collection, so the texture is destroyed
                // explicitly once the PNG is written.
                var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                shot.Apply(false, false);
                File.WriteAllBytes(path, shot.EncodeToPNG());
                Destroy(shot);
            }
            // Allows up to 8 more seconds for the revive to finish, then a short pause before
            // recovery is judged.
            float downedWaitDeadline = Time.realtimeSinceStartup + 8f;
            while (Player != null && Player.IsDowned && Time.realtimeSinceStartup < downedWaitDeadline) yield return null;
            yield return new WaitForSecondsRealtime(.25f);
            while (!performanceComplete) yield return null;
            // Recovery needs the player up, the run still going, the camera back out of downed
            // framing and combat inputs re-enabled.
            bool recovered = Player != null && !Player.IsDowned && !IsRunOver && follow != null && !follow.DownedFramingActive && ui != null && !ui.DownedCombatInputsDisabled;
            bool captureAvailable = !capturedOnGpu || File.Exists(path);
            bool passed = boss != null && bram != null && nox != null && cameraFramed && inputsDisabled && recovered && captureAvailable && performanceReport.Passed;
            // Placeholders 0–19 match the values array by position, so a field must be added to
            // both at the same index.
            string eventName = "[DownedCameraCapture] framing={0} rescuer={1} offset={2:F2} fov={3:F1} subjects={4} viewport={5:F2},{6:F2}/{7:F2},{8:F2} inputs={9} restored={10} resolution={11}x{12} path={13} avg={14:F2}ms p95={15:F2}ms vfxPeak={16}/{17} criticalRejected={18} passed={19}";
            object[] values =
            {
                cameraFramed, follow?.DownedFramingRescuer, follow?.CompositionOffset.magnitude ?? 0f, follow?.AdaptiveFieldOfView ?? 0f, viewportContained,
                playerViewport.x, playerViewport.y, rescuerViewport.x, rescuerViewport.y, inputsDisabled, recovered, Screen.width, Screen.height, path,
                performanceReport.AverageMs, performanceReport.P95Ms, performanceReport.VfxPeak, CombatVfxQuality.Active.MaxActiveEffects, performanceReport.CriticalVfxRejected, passed
            };
            Debug.Log(string.Format(eventName, values));
            yield return null;
            Application.Quit(passed ? 0 : 41);
        }

        /// <summary>
        /// Exit code 18 covers both a failed check and a refused start.
        /// </summary>
        System.Collections.IEnumerator RunDevelopmentEnemyAnimationEventSmoke()
        {
            yield return new WaitForSecondsRealtime(2.55f);
            EnemyAgent boss = null;
            foreach (var enemy in Enemies)
                if (enemy != null && enemy.IsBoss) { boss = enemy; break; }
            var visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            // Runs only offline and only when a boss with an EnemyVisual exists.
            if (visual == null || NetworkSessionLauncher.Active?.IsRunning == true)
            {
                Debug.LogError("[EnemyAnimationEventSmoke] offline bossVisual required passed=False");
                Application.Quit(18);
                yield break;
            }
            // The AI is held unless one argument is exactly "--aichaos".
            bool aiHeld = !System.Array.Exists(Environment.GetCommandLineArgs(), argument => argument == "--aichaos");
            bool wasEnabled = boss.enabled;
            bool passed = false;
            try
            {
                if (aiHeld)
                {
                    boss.DevelopmentHoldTimingProbe();
                    boss.enabled = false;
                }
                // Short-circuit evaluation means the bridge test only runs when the bridge reports
                // ready.
                bool bridgeReady = visual.AnimationEventBridgeReady && visual.DevelopmentTestAnimationEventBridge();
                // The event counters are cumulative, so each stage records a before value and
                // takes the difference; for example, 3 before and 4 after gives 1.
                int attackBefore = visual.AuthoredAttackContactEvents;
                // Each cue starts from combat idle and gets a fixed real-time window to raise its
                // event.
                visual.DevelopmentEnterCombatIdle();
                visual.PlayAttack(0.30f, 0.18f, 0f);
                Debug.Log($"[EnemyAnimationEventState] stage=attack-request aiHeld={aiHeld} seed={RunSeed} {visual.DevelopmentTimingSnapshot()}");
                yield return new WaitForSecondsRealtime(0.75f);
                int attackEvents = visual.AuthoredAttackContactEvents - attackBefore;
                Debug.Log($"[EnemyAnimationEventState] stage=attack-check aiHeld={aiHeld} attackEvents={attackEvents} action={boss.CurrentWarningAction} {visual.DevelopmentTimingSnapshot()}");
                int skillBefore = visual.AuthoredSkillReleaseEvents;
                visual.DevelopmentEnterCombatIdle();
                visual.PlaySkill(0.72f, 0.22f, 0f);
                yield return new WaitForSecondsRealtime(0.90f);
                int skillEvents = visual.AuthoredSkillReleaseEvents - skillBefore;
                int phaseBefore = visual.AuthoredBossPhaseEvents;
                visual.DevelopmentEnterCombatIdle();
                visual.SetBossPhase(2, true);
                yield return new WaitForSecondsRealtime(0.72f);
                int phaseEvents = visual.AuthoredBossPhaseEvents - phaseBefore;
                int weakPointBefore = visual.AuthoredBossWeakPointEvents;
                visual.DevelopmentEnterCombatIdle();
                visual.SetBossWeakPoint(true, 2f);
                yield return new WaitForSecondsRealtime(0.65f);
                int weakPointEvents = visual.AuthoredBossWeakPointEvents - weakPointBefore;
                // Every cue must raise at least one authored event, and the bridge must be ready,
                // for the check to pass.
                passed = bridgeReady && attackEvents >= 1 && skillEvents >= 1 &&
                         phaseEvents >= 1 && weakPointEvents >= 1;
                Debug.Log($"[EnemyAnimationEventSmoke] bridge={bridgeReady} attackEvents={attackEvents} skillEvents={skillEvents} phaseEvents={phaseEvents} weakPointEvents={weakPointEvents} aiHeld={aiHeld} seed={RunSeed} gameplayAuthority=timer/network passed={passed}");
            }
            finally
            {
                // Restores the boss's earlier enabled state when the block ends normally or
                // through an exception, so the AI is not left disabled.
                boss.enabled = wasEnabled;
            }
            yield return null;
            Application.Quit(passed ? 0 : 18);
        }
    }
}
