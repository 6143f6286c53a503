/*
 * Four development coroutines each stage one combat scenario, wait unscaled real-time delays,
 * check gameplay and presentation state, save a PNG under persistentDataPath/CombatCaptures when a
 * graphics device exists, log one tagged result line, and quit with exit code 0 on pass or a
 * scenario-specific nonzero code. Each finds the boss by scanning Enemies for IsBoss, and the last
 * match wins if several qualify. The three Rift Warden scenarios keep the boss and disable the
 * other enemies; the Lumi scenario disables every enemy and hides the boss. Three of them also run
 * FramePerformanceSampler.Measure for 4 seconds and require its report to pass, while the
 * first-attack capture does not.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.UI;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Frees the arena, spawns a held Chaser in front of the player, fixes the camera, plays
        /// Lumi's showcase attack and passes only if the combo reached the target with the expected
        /// contact masks, arc counts, reach, capture and frame timing; failure exits with code 33.
        /// </summary>
        IEnumerator DevelopmentRunLumiComboVisualCapture()
        {
            // Real-time waits ignore Time.timeScale, so the scenario timing holds even if the game
            // is slowed or paused.
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            // Every enemy, the boss included, is disabled here, so only the spawned target takes
            // part afterwards.
            foreach (EnemyAgent enemy in Enemies)
                if (enemy != null)
                {
                    enemy.enabled = false;
                    if (enemy.IsBoss) boss = enemy;
                }
            if (boss != null)
            {
                // The boss is removed after the loop rather than inside it, because changing a
                // collection while foreach enumerates it throws for the standard collections.
                Enemies.Remove(boss);
                boss.gameObject.SetActive(false);
            }
            objectiveController?.ResetObjective();
            // SpawnEnemy may return null, so every use of target below is null-conditional and a
            // null target fails lockedToTarget.
            EnemyAgent target = SpawnEnemy(new Vector3(0f, 0f, 1.45f), EnemyArchetype.Chaser, false, 0f,
                EliteModifier.None);
            target?.DevelopmentSetInvulnerable();
            target?.DevelopmentHoldTimingProbe();
            if (Player != null)
            {
                // Only X and Z are reset; the player's current height is kept.
                Player.transform.position = new Vector3(0f, Player.transform.position.y, 0f);
                Player.transform.forward = Vector3.forward;
            }
            Camera captureCamera = Camera.main;
            // The rig is disabled before the camera is posed, so the fixed pose below is the one
            // used for the capture.
            if (cameraRig != null) cameraRig.enabled = false;
            if (captureCamera != null)
            {
                captureCamera.transform.position = new Vector3(2.20f, 2.75f, -4.10f);
                captureCamera.transform.LookAt(new Vector3(0f, 0.9f, 0.72f));
                captureCamera.fieldOfView = 38f;
            }
            yield return new WaitForSecondsRealtime(0.8f);
            Player?.DevelopmentPrepareShowcaseAttack(HeroRoleId.Lumi);
            // The prepare and run calls happen on separate frames, with one yielded frame between
            // them.
            yield return null;
            Player?.DevelopmentRunPreparedShowcaseAttack();
            // Target lock is sampled right after the attack starts, not after the combo finishes.
            bool lockedToTarget = Player != null && target != null && Player.CurrentTarget == target;
            // The wait ends when the mask equals 7 (the lowest three bits set) and at least 4 arcs
            // exist, or after 3 seconds, or if Player is lost; a timeout does not fail by itself,
            // because the pass test rechecks both values.
            float comboDeadline = Time.realtimeSinceStartup + 3.0f;
            while (Player != null && Time.realtimeSinceStartup < comboDeadline &&
                   (Player.LumiComboContactMask != 7 || Player.AuthoredContactArcs < 4))
                yield return null;
            // ScreenCapture.CaptureScreenshotAsTexture is meant to be called once the frame has
            // finished rendering, which this yield ensures.
            yield return new WaitForEndOfFrame();
            // A Null device type means nothing is rendered, so capture is skipped and the
            // placeholder text stays in the logged path.
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory =
                    System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
                // CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(captureDirectory);
                screenshotPath = System.IO.Path.Combine(captureDirectory, "LumiTwinBladeCombo.png");
                Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
                if (screenshot != null)
                {
                    System.IO.File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                    // The captured texture is destroyed once encoded, so the frame's image is not
                    // kept alive afterwards.
                    Destroy(screenshot);
                }
            }
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // Measure is a coroutine sampling for 4 seconds; the flag loop below still waits if
            // the callback fires later than the coroutine ends.
            yield return FramePerformanceSampler.Measure("lumi-twin-blade-combo", 4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete) yield return null;
            // Batch mode and null graphics count as saved even without a file on disk.
            bool screenshotSaved = nullGraphics || Application.isBatchMode ||
                                   System.IO.File.Exists(screenshotPath);
            // All conditions must hold: side mask 3 means the lowest two bits are set, and the
            // reach limit 2.801 accepts 2.8 m with a small tolerance.
            bool passed = Player != null && lockedToTarget && Player.ProductionModelContractReady &&
                          Player.LumiComboContactMask == 7 && Player.LumiWeaponSideMask == 3 &&
                          Player.AuthoredContactArcs >= 4 && Player.TargetedContactArcs >= 4 &&
                          Player.MaximumAuthoredContactDistance <= 2.801f &&
                          screenshotSaved && performanceReport.Passed;
            // When Player is null the fallbacks log 0, false and -1.000m instead of throwing.
            Debug.Log($"[LumiComboVisualCapture] targetLocked={lockedToTarget} " +
                      $"comboMask={Player?.LumiComboContactMask ?? 0} " +
                      $"sideMask={Player?.LumiWeaponSideMask ?? 0} arcs={Player?.AuthoredContactArcs ?? 0} " +
                      $"targeted={Player?.TargetedContactArcs ?? 0} " +
                      $"maxContact={Player?.MaximumAuthoredContactDistance ?? -1f:0.000}m " +
                      $"model={Player?.ProductionModelContractReady ?? false} " +
                      $"resolution={Screen.width}x{Screen.height} path={screenshotPath} " +
                      $"averageFrame={performanceReport.AverageMs:0.00}ms " +
                      $"p95={performanceReport.P95Ms:0.00}ms " +
                      $"criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null;
            // Exit code 33 distinguishes this scenario's failure from the other captures.
            Application.Quit(passed ? 0 : 33);
        }

        /// <summary>
        /// Drives the boss into phase 3, breaks its poise with one large hit on the open weak
        /// point, checks the 12-shard shatter and its signal, then clears the broken state and
        /// checks the reform and its signal; failure exits with code 30.
        /// </summary>
        IEnumerator DevelopmentRunRiftWardenShatterSmoke()
        {
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
                if (enemy != null)
                {
                    if (enemy.IsBoss) boss = enemy;
                    else enemy.enabled = false;
                }
            // The visual is read once from the boss and stays null when no boss exists, which
            // fails both shattered and reformed.
            EnemyVisual visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            boss?.DevelopmentSetBossPhase(3);
            boss?.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(0.78f);
            // The signal counters are read before any action, so the checks and the logged audio
            // counts cover only increments caused by this run.
            int shatterSignalBefore = CombatFeedback.WardenPrismShatterSignalsPlayed;
            int reformSignalBefore = CombatFeedback.WardenPrismReformSignalsPlayed;
            boss?.DevelopmentSetVulnerable();
            boss?.DevelopmentOpenWeakPoint();
            yield return new WaitForSecondsRealtime(0.32f);
            // The hit origin sits 3 units in front of the boss along its forward axis, or 3 units
            // along world forward with no boss.
            Vector3 hitOrigin = boss != null
                ? boss.transform.position + boss.transform.forward * 3f
                : Vector3.forward * 3f;
            boss?.TakeDamage(100f, NetworkDamageKind.Skill, 0, hitOrigin);
            // Invulnerability is set straight after the hit, so the boss state cannot change
            // further during the waits and capture.
            boss?.DevelopmentSetInvulnerable();
            yield return new WaitForSecondsRealtime(0.36f);
            yield return new WaitForEndOfFrame();

            // Poise at or below 0.001 is treated as fully broken; the shard count must be exactly
            // 12.
            bool shattered = boss != null && boss.PoiseFraction <= 0.001f && visual != null &&
                             visual.RiftWardenPrismShatterReady && visual.BossCoreShatterActive &&
                             visual.BossCoreShardCount == 12 &&
                             CombatFeedback.WardenPrismShatterSignalsPlayed > shatterSignalBefore;
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory =
                    System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
                System.IO.Directory.CreateDirectory(captureDirectory);
                screenshotPath = System.IO.Path.Combine(captureDirectory, "RiftWardenPrismShatter.png");
                // The old file is deleted first, so the later File.Exists check reflects only this
                // run's capture.
                if (System.IO.File.Exists(screenshotPath)) System.IO.File.Delete(screenshotPath);
                Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
                if (screenshot != null)
                {
                    System.IO.File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                    Destroy(screenshot);
                }
            }
            // Clearing poise-broken on the visual starts the reform; it runs after the screenshot,
            // so the image shows the shattered core.
            visual?.SetBossPoiseBroken(false);
            yield return new WaitForSecondsRealtime(0.45f);
            // Reform is checked 0.45 seconds later and must also have raised the reform signal
            // counter.
            bool reformed = visual != null && visual.BossCoreReformed &&
                            CombatFeedback.WardenPrismReformSignalsPlayed > reformSignalBefore;
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            yield return FramePerformanceSampler.Measure("rift-warden-prism-shatter", 4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete) yield return null;
            bool screenshotSaved = nullGraphics || Application.isBatchMode ||
                                   System.IO.File.Exists(screenshotPath);
            bool passed = shattered && reformed && screenshotSaved && performanceReport.Passed;
            Debug.Log($"[RiftWardenShatterSmoke] shattered={shattered} reformed={reformed} " +
                      $"shards={visual?.BossCoreShardCount ?? 0} " +
                      $"shatterAudio={CombatFeedback.WardenPrismShatterSignalsPlayed - shatterSignalBefore} " +
                      $"reformAudio={CombatFeedback.WardenPrismReformSignalsPlayed - reformSignalBefore} " +
                      $"resolution={Screen.width}x{Screen.height} path={screenshotPath} " +
                      $"averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms " +
                      $"criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null;
            // Exit code 30 marks a shatter-scenario failure.
            Application.Quit(passed ? 0 : 30);
        }

        /// <summary>
        /// Checks the phase-3 weak-point presentation and damage multiplier: it reopens the shell,
        /// lands a hit while open and one while closed, compares the damage, reopens for the
        /// capture, and exits with code 29 on failure.
        /// </summary>
        IEnumerator DevelopmentRunRiftWardenWeakPointSmoke()
        {
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
                if (enemy != null)
                {
                    if (enemy.IsBoss) boss = enemy;
                    else enemy.enabled = false;
                }
            EnemyVisual visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            boss?.DevelopmentSetBossPhase(3);
            boss?.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(0.78f);
            // Closing first makes the next open a fresh transition, so the open signal is raised
            // again inside the measured window.
            boss?.DevelopmentCloseWeakPoint();
            yield return new WaitForSecondsRealtime(0.32f);
            // The counters are snapshotted after the close, so only the reopen and the open-shell
            // hit count.
            int openSignalBefore = CombatFeedback.WardenCoreOpenSignalsPlayed;
            int hitSignalBefore = CombatFeedback.WardenCoreHitSignalsPlayed;
            boss?.DevelopmentOpenWeakPoint();
            yield return new WaitForSecondsRealtime(0.32f);
            // The open state requires the RiftWarden archetype, an exposed weak point, an open
            // presentation and exactly 8 shell plates.
            bool openReady = boss != null && boss.Archetype == EnemyArchetype.RiftWarden &&
                             boss.IsWeakPointExposed && visual != null &&
                             visual.RiftWardenWeakPointPresentationReady &&
                             visual.BossWeakPointPresentationActive && visual.BossWeakPointShellOpen &&
                             visual.BossWeakPointShellPlateCount == 8 &&
                             CombatFeedback.WardenCoreOpenSignalsPlayed > openSignalBefore;

            // Vulnerability must be set before the hit so that it deals damage to compare.
            boss?.DevelopmentSetVulnerable();
            float openHealth = boss?.HealthFraction ?? 0f;
            Vector3 hitOrigin = boss != null ? boss.transform.position + boss.transform.forward * 3f : Vector3.forward * 3f;
            boss?.TakeDamage(10f, NetworkDamageKind.Basic, 0,
                hitOrigin);
            yield return new WaitForSecondsRealtime(0.08f);
            // If the boss is gone the fallback equals openHealth, making the damage zero rather
            // than throwing.
            float weakDamage = openHealth - (boss?.HealthFraction ?? openHealth);
            // A single open-shell hit must reach crack stage 1 and raise the core-hit signal.
            bool hitReady = visual != null && visual.BossWeakPointDamagePresentationActive &&
                            visual.BossCoreCrackStage == 1 &&
                            CombatFeedback.WardenCoreHitSignalsPlayed > hitSignalBefore;

            boss?.DevelopmentCloseWeakPoint();
            yield return new WaitForSecondsRealtime(0.08f);
            // The closed-shell damage is read directly after TakeDamage with no wait, unlike the
            // 0.08-second wait after the open hit.
            float closedHealth = boss?.HealthFraction ?? 0f;
            boss?.TakeDamage(10f, NetworkDamageKind.Basic, 1, hitOrigin);
            float bodyDamage = closedHealth - (boss?.HealthFraction ?? closedHealth);
            // Example: open hit 1.000 to 0.986 gives 0.014, closed hit 0.986 to 0.976 gives 0.010,
            // ratio 1.40 passes; the bodyDamage check prevents division by zero.
            bool multiplierReady = bodyDamage > 0f && weakDamage / bodyDamage >= 1.40f;
            // Reopening before the capture makes the screenshot show the open shell; captureOpen
            // is only logged and does not affect the result.
            boss?.DevelopmentOpenWeakPoint();
            boss?.DevelopmentSetInvulnerable();
            yield return new WaitForSecondsRealtime(0.32f);
            yield return new WaitForEndOfFrame();
            bool captureOpen = visual != null && visual.BossWeakPointShellOpen;
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory =
                    System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
                System.IO.Directory.CreateDirectory(captureDirectory);
                screenshotPath = System.IO.Path.Combine(captureDirectory, "RiftWardenWeakPoint.png");
                if (System.IO.File.Exists(screenshotPath)) System.IO.File.Delete(screenshotPath);
                Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
                if (screenshot != null)
                {
                    System.IO.File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                    Destroy(screenshot);
                }
            }
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            yield return FramePerformanceSampler.Measure("rift-warden-weak-point", 4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete) yield return null;
            bool screenshotSaved = nullGraphics || Application.isBatchMode ||
                                   System.IO.File.Exists(screenshotPath);
            bool passed = openReady && hitReady && multiplierReady &&
                          screenshotSaved && performanceReport.Passed;
            // The logged multiplier divides by at least 0.0001, so a zero body damage prints a
            // large number instead of faulting.
            Debug.Log($"[RiftWardenWeakPointSmoke] open={openReady} hit={hitReady} multiplier={weakDamage / Mathf.Max(0.0001f, bodyDamage):0.00} " +
                      $"plates={visual?.BossWeakPointShellPlateCount ?? 0} " +
                      $"openAudio={CombatFeedback.WardenCoreOpenSignalsPlayed - openSignalBefore} " +
                      $"hitAudio={CombatFeedback.WardenCoreHitSignalsPlayed - hitSignalBefore} " +
                      $"capturedOpen={captureOpen} resolution={Screen.width}x{Screen.height} path={screenshotPath} " +
                      $"averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms " +
                      $"criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null;
            // Exit code 29 marks a weak-point failure.
            Application.Quit(passed ? 0 : 29);
        }

        /// <summary>
        /// Primes the boss's first pulse attack and checks the boss HUD, hidden objective panel,
        /// objective presentation rules, the warning text and one pulse telegraph, plus counts
        /// party members the boss may hide from the camera; failure exits with code 64.
        /// </summary>
        IEnumerator DevelopmentRunRiftWardenFirstAttackCapture()
        {
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
                if (enemy != null)
                {
                    // Every enemy is made invulnerable, but only non-boss enemies are disabled, so
                    // the boss can still run the primed pulse.
                    enemy.DevelopmentSetInvulnerable();
                    if (enemy.IsBoss) boss = enemy;
                    else enemy.enabled = false;
                }
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
            yield return new WaitForSecondsRealtime(0.25f);
            yield return new WaitForEndOfFrame();

            AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            Camera camera = Camera.main;
            EnemyVisual visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            bool bossHudReady = worldUi != null && worldUi.BossCombatHudReady && worldUi.BossCombatHudFramed;
            // The panel must be inactive while the objective type is HuntBoss.
            bool passiveObjectiveHidden = worldUi != null && !worldUi.DevelopmentObjectivePanelActive &&
                                          ObjectiveType == EncounterObjectiveType.HuntBoss;
            // Both static calls must return true: the floor-rupture text with the flag set, and
            // the boss-hunt text with the flag clear.
            bool floorHazardObjectivePreserved =
                AscentWorldUi.ShouldPresentObjective(EncounterObjectiveType.HuntBoss,
                    "FLOOR RUPTURE  //  EVADE 0.9s", true) &&
                AscentWorldUi.ShouldPresentObjective(EncounterObjectiveType.HuntBoss,
                    "TRACK AND DEFEAT THE RIFT WARDEN", false);
            // The warning must come from phase 1, match the HUD text for BossPulse, and exactly
            // one pulse telegraph marker must be active.
            bool warningReady = boss != null && boss.BossPhase == 1 &&
                                boss.CurrentWarningAction == NetworkEnemyAction.BossPulse &&
                                boss.AttackWarning ==
                                    CombatHudText.AttackWarning(NetworkEnemyAction.BossPulse, false) &&
                                EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Pulse) == 1;
            // Members are counted only when a camera and a boss visual exist; bossOccludedParty is
            // logged but not part of the pass test.
            int inspectedParty = 0;
            int bossOccludedParty = 0;
            if (camera != null && visual != null)
            {
                if (Player != null)
                {
                    inspectedParty++;
                    // The ray target is 1.2 units above each member's position.
                    if (visual.DevelopmentOccludesFocus(camera.transform.position,
                            Player.transform.position + Vector3.up * 1.2f))
                        bossOccludedParty++;
                }
                foreach (CoopCompanion companion in Companions)
                    if (companion != null)
                    {
                        inspectedParty++;
                        if (visual.DevelopmentOccludesFocus(camera.transform.position,
                                companion.transform.position + Vector3.up * 1.2f))
                            bossOccludedParty++;
                    }
            }

            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory =
                    System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
                System.IO.Directory.CreateDirectory(captureDirectory);
                screenshotPath = System.IO.Path.Combine(captureDirectory, "RiftWardenFirstAttack.png");
                // No yield follows the earlier end-of-frame wait, so ReadPixels reads the finished
                // frame; RGB24 without mipmaps is enough for a PNG.
                Texture2D screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                // The second false keeps the texture readable on the CPU, which EncodeToPNG needs.
                screenshot.Apply(false, false);
                System.IO.File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            // Passing needs inspectedParty exactly 3, that is the player plus two non-null
            // companions, and the file must exist unless graphics are null; batch mode gives no
            // exemption here.
            bool passed = bossHudReady && passiveObjectiveHidden && floorHazardObjectivePreserved &&
                          warningReady && inspectedParty == 3 && (nullGraphics || System.IO.File.Exists(screenshotPath));
            Debug.Log($"[RiftWardenFirstAttackCapture] phase={boss?.BossPhase ?? 0} " +
                      $"warning={warningReady} bossHud={bossHudReady} passiveObjectiveHidden={passiveObjectiveHidden} " +
                      $"hazardObjectivePreserved={floorHazardObjectivePreserved} bossOccludedParty={bossOccludedParty}/{inspectedParty} " +
                      $"pulseMarkers={EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Pulse)} " +
                      $"resolution={Screen.width}x{Screen.height} path={screenshotPath} passed={passed}");
            yield return null;
            // Exit code 64 marks a first-attack capture failure.
            Application.Quit(passed ? 0 : 64);
        }
    }
}
