/*
 * Two development coroutines each stage a scripted combat scenario, log what they measure and quit
 * the application with an exit code that is zero only on a pass. The chaser check freezes the
 * player and the enemies already present, then runs sixteen cases: two frame rates, four repeats,
 * and an immediate or settled start. In each case it spawns one invulnerable chaser probe, checks
 * its melee timing and attack origin against fixed bounds, saves a frame and destroys the probe.
 * Its finally block restores the frame rate, vsync, the player and the paused enemies. The
 * companion check sets up the boss's prism sweep and then its prism cage, and requires both
 * companions to lose no health and to record an evasion each time, along with a screenshot and a
 * passing frame-performance report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Exits with 0 only if all sixteen cases complete within bounds and no runtime error is
        /// counted, otherwise with 97.
        /// </summary>
        private IEnumerator DevelopmentChaserTimingIsolation()
        {
            // Counts runtime errors through the log callback added below, so errors logged by any
            // code during the cases still fail the run.
            var logCounter = new ContactTrailFollowReview();
            // Waits in real time, so the delay does not depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(2.55f);
            // Requires a player, no hero intro, the fixed seed 740002 and no running network
            // session; any other start exits with 97 at once.
            if (Player == null || IsHeroIntroPlaying || RunSeed != 740002 || NetworkSessionLauncher.Active?.IsRunning == true)
            {
                Debug.LogError("[ChaserTimingIsolation] invalid start.");
                Application.Quit(97);
                yield break;
            }

            // Only the enemies disabled here are listed, so the finally block re-enables exactly
            // those and leaves already disabled enemies alone.
            var pausedEnemies = new List<EnemyAgent>();
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null && enemy.enabled)
                {
                    // Each enemy's timing probe is held before its agent is disabled.
                    enemy.DevelopmentHoldTimingProbe();
                    enemy.enabled = false;
                    pausedEnemies.Add(enemy);
                }
            }

            // The player's enabled flag, frame rate and vsync are saved here and restored in the
            // finally block.
            bool playerWasEnabled = Player.enabled;
            Vector3 origin = Player.transform.position;
            Player.enabled = false;
            int previousFrameRate = Application.targetFrameRate;
            int previousVSync = QualitySettings.vSyncCount;
            // The subfolder name comes from the UTC time to the second, so two runs started in the
            // same second write into the same folder.
            string outputDirectory = Path.Combine(DevelopmentStorageScope.PersistentPath, "ChaserTimingIsolation", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            // Case totals: 2 frame rates × 4 repeats × 2 start modes give 16 completions, and each
            // failure counter has 8 cases.
            int completed = 0, immediateFailures = 0, settledFailures = 0;
            logCounter.runtimeErrors = 0;
            EnemyAgent probe = null;
            Application.LogCallback logHandler = logCounter.CountRuntimeError;
            // The handler is removed in the finally block so it does not keep counting after the
            // run.
            Application.logMessageReceived += logHandler;
            try
            {
                // Application.targetFrameRate is ignored while vSyncCount is nonzero, so vsync is
                // turned off for the 30 and 120 fps cases.
                QualitySettings.vSyncCount = 0;
                foreach (int frameRate in new[] { 30, 120 })
                {
                    Application.targetFrameRate = frameRate;
                    // Gives the new frame rate a quarter second of real time to take hold before
                    // the first case.
                    yield return new WaitForSecondsRealtime(0.25f);
                    for (int repeat = 0; repeat < 4; ++repeat)
                    {
                        foreach (bool waitForArrival in new[] { false, true })
                        {
                            // Moving the player back to the origin keeps the spawn offset of (1.6,
                            // 0, 1.1), about 1.94 units, the same in every case.
                            Player.transform.position = origin;
                            probe = SpawnEnemy(origin + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                            probe.DevelopmentSetInvulnerable();
                            probe.DevelopmentHoldTimingProbe();
                            // One frame passes before the visual is read and the probe is primed.
                            yield return null;

                            EnemyVisual visual = probe.GetComponent<EnemyVisual>();
                            // Settled cases wait up to 2 s for the visual to report arrival.
                            // Immediate cases go straight on, which tests an attack made before
                            // arrival.
                            if (waitForArrival)
                            {
                                float arrivalDeadline = Time.realtimeSinceStartup + 2f;
                                while (visual != null && !visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < arrivalDeadline)
                                    yield return null;
                            }

                            // For example, "120-3-settled" is the fourth repeat at 120 fps with
                            // the wait for arrival.
                            string caseName = frameRate + "-" + repeat + "-" + (waitForArrival ? "settled" : "immediate");
                            Debug.Log(string.Format("[ChaserTimingCase] case={0} id={1} seed={2} ready={3} {4}", caseName, probe.GetInstanceID(), RunSeed, visual?.DevelopmentArrivalSettled, visual?.DevelopmentTimingSnapshot()));

                            probe.DevelopmentPrimeMeleeTimingProbe();
                            // A probe that has not finished after 1.5 s stays incomplete and so
                            // fails the bounds check below.
                            float probeDeadline = Time.realtimeSinceStartup + 1.5f;
                            while (!probe.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < probeDeadline)
                                yield return null;

                            // Pass bounds: an animation–authority gap of at most 0.075, at least
                            // one attack-origin sample, a local origin height above 0.45, a socket
                            // distance of at most 0.121 and a root distance from 0.45 to 2.5.
                            // Settled cases must also have arrived.
                            bool withinBounds = visual != null
                                && (!waitForArrival || visual.DevelopmentArrivalSettled)
                                && probe.DevelopmentTimingProbeComplete
                                && probe.DevelopmentAnimationAuthorityDelta <= 0.075f
                                && probe.DevelopmentAttackOriginSamples > 0
                                && probe.DevelopmentLastAttackOriginLocal.y > 0.45f
                                && probe.DevelopmentLastAttackSocketDistance <= 0.121f
                                && probe.DevelopmentLastAttackRootDistance >= 0.45f
                                && probe.DevelopmentLastAttackRootDistance <= 2.5f;

                            // Completion is counted apart from the bounds, so a case can complete
                            // and still count as a failure.
                            if (probe.DevelopmentTimingProbeComplete)
                                ++completed;
                            if (!withinBounds)
                            {
                                if (waitForArrival)
                                    ++settledFailures;
                                else
                                    ++immediateFailures;
                            }

                            Debug.Log(string.Format("[ChaserTimingResult] case={0} complete={1} withinExistingBounds={2} animation={3:F4} authority={4:F4} delta={5:F4} originHeight={6:F3} rootDistance={7:F3} socketDistance={8:F3}", caseName, probe.DevelopmentTimingProbeComplete, withinBounds, probe.DevelopmentAnimationImpactElapsed, probe.DevelopmentAuthorityImpactElapsed, probe.DevelopmentAnimationAuthorityDelta, probe.DevelopmentLastAttackOriginLocal.y, probe.DevelopmentLastAttackRootDistance, probe.DevelopmentLastAttackSocketDistance));

                            // The probe is held before the frame is saved, and WaitForEndOfFrame
                            // lets the capture read the finished frame.
                            probe.DevelopmentHoldTimingProbe();
                            yield return new WaitForEndOfFrame();
                            DevelopmentCaptureManualRouteFrame(outputDirectory, caseName + ".png");
                            // The probe is removed from Enemies before it is destroyed so the list
                            // keeps no destroyed entry. SetActive(false) hides it at once because
                            // Destroy takes effect at the end of the frame.
                            Enemies.Remove(probe);
                            probe.gameObject.SetActive(false);
                            UnityEngine.Object.Destroy(probe.gameObject);
                            // Clearing the reference stops the finally block from destroying the
                            // same probe again.
                            probe = null;
                            yield return null;
                        }
                    }
                }
            }
            finally
            {
                Application.logMessageReceived -= logHandler;
                // A probe is still set here only if the loop left in the middle of a case.
                if (probe != null)
                {
                    probe.DevelopmentHoldTimingProbe();
                    Enemies.Remove(probe);
                    probe.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(probe.gameObject);
                }
                Player.enabled = playerWasEnabled;
                Application.targetFrameRate = previousFrameRate;
                QualitySettings.vSyncCount = previousVSync;
                foreach (EnemyAgent enemy in pausedEnemies)
                {
                    // Skips enemies destroyed while they were paused.
                    if (enemy != null)
                        enemy.enabled = true;
                }
            }

            // actualRendering is false on the Null graphics device, where the saved frames have no
            // rendered content.
            Debug.Log(string.Format("[ChaserTimingIsolation] completed={0}/16 immediateFailures={1}/8 settledFailures={2}/8 runtimeErrors={3} diagnosticOnly=True actualRendering={4} platform={5} syntheticStart=True seed={6} output={7}", completed, immediateFailures, settledFailures, logCounter.runtimeErrors, SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null, Application.platform, RunSeed, outputDirectory));
            Application.Quit(completed == 16 && logCounter.runtimeErrors == 0 && immediateFailures == 0 && settledFailures == 0 ? 0 : 97);
        }

        /// <summary>
        /// Exits with 0 if both companions evade the prism sweep and the prism cage unhurt, all
        /// four rays and walls resolve, the capture exists and the performance report passes;
        /// otherwise exits with 34.
        /// </summary>
        private IEnumerator DevelopmentCompanionBossEvadeCapture()
        {
            // Receives the performance report through a callback and sets performanceComplete when
            // the sampler finishes.
            var performance = new ProbeCallbackResults();
            yield return new WaitForSecondsRealtime(4.7f);

            EnemyAgent boss = null;
            CoopCompanion bram = null;
            CoopCompanion nox = null;
            // Every enemy becomes invulnerable. If several are bosses, the last one listed is
            // used.
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null)
                {
                    enemy.DevelopmentSetInvulnerable();
                    if (enemy.IsBoss)
                        boss = enemy;
                }
            }
            // Companions are found by role id. If a role is missing, its variable stays null and
            // the run fails.
            foreach (CoopCompanion companion in Companions)
            {
                if (companion?.Role?.Id == HeroRoleId.Bram)
                    bram = companion;
                else if (companion?.Role?.Id == HeroRoleId.Nox)
                    nox = companion;
            }

            // The player is placed 8.7 units behind the boss, which faces back along -z toward the
            // player.
            if (Player != null)
                Player.transform.position = new Vector3(0f, 0f, -7.2f);
            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 1.5f);
                boss.transform.forward = Vector3.back;
                boss.DevelopmentSetBossPhase(3);
            }
            DevelopmentEndSpawnProtection();

            // The sweep is primed first, so the prism center and direction read next belong to
            // this sweep.
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
            if (boss != null)
            {
                Vector3 sweepDirection = boss.CurrentPrismDirection;
                // The companions stand 4.35 units on opposite sides of the prism center along the
                // sweep direction.
                if (bram != null)
                    bram.transform.position = boss.CurrentPrismCenter + sweepDirection * 4.35f;
                if (nox != null)
                    nox.transform.position = boss.CurrentPrismCenter - sweepDirection * 4.35f;
            }

            // Health is recorded before the hazard. A missing companion reads 0 but fails the pass
            // check anyway.
            float bramBeforeSweep = bram?.Health ?? 0f;
            float noxBeforeSweep = nox?.Health ?? 0f;
            float sweepDeadline = Time.realtimeSinceStartup + 2.5f;
            // Waits while the boss is still sweeping, for at most 2.5 s.
            while (boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismSweep && Time.realtimeSinceStartup < sweepDeadline)
                yield return null;

            bool sweepHealthHeld = bram != null && nox != null && Mathf.Approximately(bram.Health, bramBeforeSweep) && Mathf.Approximately(nox.Health, noxBeforeSweep);
            // An evasion counts only if it was recorded and the last hazard evaded was the sweep.
            bool sweepEvaded = bram != null && nox != null && bram.BossHazardEvasions >= 1 && nox.BossHazardEvasions >= 1 && bram.LastBossHazardEvaded == NetworkEnemyAction.BossPrismSweep && nox.LastBossHazardEvaded == NetworkEnemyAction.BossPrismSweep;

            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            if (boss != null)
            {
                // Walls 0 and 2 of the cage are computed, and each companion is placed at the
                // middle of one of them; for example, a wall 6 long puts the companion 3 units
                // from its start.
                EnemyAgent.PrismCageWall(boss.CurrentPrismCenter, boss.CurrentPrismDirection, 0, 1f, out Vector3 firstWallStart, out Vector3 firstWallDirection, out float firstWallLength);
                EnemyAgent.PrismCageWall(boss.CurrentPrismCenter, boss.CurrentPrismDirection, 2, 1f, out Vector3 thirdWallStart, out Vector3 thirdWallDirection, out float thirdWallLength);
                if (bram != null)
                    bram.transform.position = firstWallStart + firstWallDirection * (firstWallLength * 0.5f);
                if (nox != null)
                    nox.transform.position = thirdWallStart + thirdWallDirection * (thirdWallLength * 0.5f);
            }

            float bramBeforeCage = bram?.Health ?? 0f;
            float noxBeforeCage = nox?.Health ?? 0f;
            // The report is reset before the sampler starts, because the wait further down depends
            // on performanceComplete being set again.
            performance.performanceComplete = false;
            performance.performanceReport = default(FramePerformanceSampler.Report);
            // The sampler runs for 4 s alongside the cage phase and the screenshot.
            StartCoroutine(FramePerformanceSampler.Measure("companion-boss-evade", 4f, performance.OnPerformanceReport));
            yield return new WaitForSecondsRealtime(0.38f);
            yield return new WaitForEndOfFrame();

            // With no graphics device, no screenshot is taken, the path holds a placeholder and
            // captureReady passes.
            bool nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            string capturePath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                capturePath = Path.Combine(captureDirectory, "CompanionBossEvade.png");
                // Copies the whole screen to an RGB24 texture, writes it to a fixed file name that
                // each run overwrites, and frees the texture afterwards.
                Texture2D capture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                capture.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                capture.Apply(false, false);
                File.WriteAllBytes(capturePath, capture.EncodeToPNG());
                UnityEngine.Object.Destroy(capture);
            }

            float cageDeadline = Time.realtimeSinceStartup + 2.5f;
            while (boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismCage && Time.realtimeSinceStartup < cageDeadline)
                yield return null;

            float bramAfterCage = bram?.Health ?? 0f;
            float noxAfterCage = nox?.Health ?? 0f;
            bool cageHealthHeld = bram != null && nox != null && Mathf.Approximately(bramAfterCage, bramBeforeCage) && Mathf.Approximately(noxAfterCage, noxBeforeCage);
            // Evasion counts add up across both hazards, so passing needs at least two evasions
            // each: one for the sweep and one for the cage.
            bool cageEvaded = bram != null && nox != null && bram.BossHazardEvasions >= 2 && nox.BossHazardEvasions >= 2 && bram.LastBossHazardEvaded == NetworkEnemyAction.BossPrismCage && nox.LastBossHazardEvaded == NetworkEnemyAction.BossPrismCage;

            boss?.DevelopmentHoldTimingProbe();
            // Waits with no deadline until the sampler's callback marks the report complete.
            while (!performance.performanceComplete)
                yield return null;

            bool captureReady = nullGraphics || File.Exists(capturePath);
            bool passed = boss != null && bram != null && nox != null
                && sweepHealthHeld && sweepEvaded && cageHealthHeld && cageEvaded
                && boss.DevelopmentPrismSweepRaysResolved == 4
                && boss.DevelopmentPrismCageWallsResolved == 4
                && captureReady
                && performance.performanceReport.Passed;

            Debug.Log(string.Format("[CompanionBossEvadeCapture] spawnProtected={0} sweepHealth={1:F1}/{2:F1},{3:F1}/{4:F1} sweepAi={5} cageHealth={6:F1}/{7:F1},{8:F1}/{9:F1} cageAi={10} evasions={11}/{12} sweepResolved={13} cageResolved={14} resolution={15}x{16} path={17} avg={18:F2}ms p95={19:F2}ms vfxPeak={20}/{21} criticalRejected={22} passed={23}",
                IsSpawnProtected, bramBeforeSweep, bramBeforeCage, noxBeforeSweep, noxBeforeCage, sweepEvaded, bramBeforeCage, bramAfterCage, noxBeforeCage, noxAfterCage, cageEvaded,
                bram?.BossHazardEvasions ?? 0, nox?.BossHazardEvasions ?? 0, boss?.DevelopmentPrismSweepRaysResolved ?? 0, boss?.DevelopmentPrismCageWallsResolved ?? 0,
                Screen.width, Screen.height, capturePath, performance.performanceReport.AverageMs, performance.performanceReport.P95Ms, performance.performanceReport.VfxPeak,
                CombatVfxQuality.Active.MaxActiveEffects, performance.performanceReport.CriticalVfxRejected, passed));
            yield return null;
            // Exits with 0 on a pass and 34 otherwise, one frame after the summary log.
            Application.Quit(passed ? 0 : 34);
        }
    }
}
