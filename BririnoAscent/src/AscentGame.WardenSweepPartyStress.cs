/*
 * Runs two scripted development checks of the Rift Warden boss inside the game scene. Each one
 * stages the fight, forces a specific boss action, reads state after frames have advanced, saves
 * screenshots to CombatCaptures under persistentDataPath, samples frame performance for 4 seconds,
 * logs one summary line and quits with an exit code. The presentation and audio counters are
 * static and cumulative across the session, so both checks snapshot them first and compare against
 * those snapshots. Each step relies on the previous yield having let the game update or render, so
 * the order of waits and reads matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Smoke check of the prism sweep alone. It freezes the encounter around the boss, forces
        /// the sweep, and verifies identity, telegraphs, geometry, resolution, the screenshot and
        /// the performance sample. It exits with 0 on pass and 24 on failure.
        /// </summary>
        private IEnumerator DevelopmentRunRiftWardenSmoke()
        {
            // A real-time wait, so the delay is unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            // Every living enemy is made invulnerable, and non-boss enemies are disabled so only
            // the boss acts. If several enemies report IsBoss, the last one visited is used.
            foreach (EnemyAgent enemy in Enemies)
            {
                // Destroyed entries compare equal to null under Unity's equality operator, so they
                // are skipped here.
                if (enemy == null)
                {
                    continue;
                }

                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss)
                {
                    boss = enemy;
                }
                else
                {
                    enemy.enabled = false;
                }
            }

            // A check passes only if a counter has grown past its snapshot, for example
            // SweepWindups rising from 5 to 6, so activity earlier in the session cannot satisfy
            // it.
            int windupBefore = RiftWardenAttackPresentation.SweepWindups;
            int impactBefore = RiftWardenAttackPresentation.SweepResolutions;
            int audioWindupBefore = CombatFeedback.PrismSweepWindupsPlayed;
            int audioImpactBefore = CombatFeedback.PrismSweepImpactsPlayed;
            if (boss != null)
            {
                // Moves the boss to a fixed spot before priming the sweep, so the geometry probe
                // and the screenshot see a repeatable layout.
                boss.transform.position = new Vector3(0f, 0f, 1.5f);
                boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
            }

            // One update followed by end of frame lets the primed windup start and the frame
            // finish rendering before state is read and pixels are copied.
            yield return null;
            yield return new WaitForEndOfFrame();
            // The identity check needs the archetype, the exact display name and at least 12
            // renderers. Inactive renderers are counted too, because true is passed.
            bool identityReady = boss != null && boss.Archetype == EnemyArchetype.RiftWarden &&
                boss.DisplayName == "RIFT WARDEN" &&
                boss.GetComponentsInChildren<Renderer>(true).Length >= 12;
            int centerHits = 0;
            int rayHits = 0;
            int safeHits = 0;
            // The three hit counts are only logged, and the pass decision uses the returned
            // boolean. When boss is null the short-circuit leaves all three at zero.
            bool geometryReady = boss != null && boss.DevelopmentProbePrismSweepGeometry(
                out centerHits,
                out rayHits,
                out safeHits);
            // The boss must still be in the sweep, with exactly four telegraphs active, the
            // expected warning text and shape code, and both the visual and audio windup counters
            // advanced.
            bool warningReady = boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismSweep &&
                EnemyAttackTelegraph.ActiveCount == 4 && boss.AttackWarning.Contains("프리즘 회전 · 안전한 구역으로 이동") &&
                boss.AttackShapeCode == "PRISM +" &&
                RiftWardenAttackPresentation.SweepWindups > windupBefore &&
                CombatFeedback.PrismSweepWindupsPlayed > audioWindupBefore;
            // On a null graphics device nothing is captured and the placeholder path stays, which
            // screenshotSaved later accepts as success.
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "RiftWardenPrismSweep.png");
                // ReadPixels copies from the active render target, which is why this runs after
                // WaitForEndOfFrame. The temporary texture is destroyed once its PNG is written.
                Texture2D screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            // Polls for at most 2 real seconds for the boss to leave the sweep action. On timeout
            // the loop simply ends, and the resolution checks decide the outcome instead of the
            // coroutine hanging.
            float resolutionDeadline = Time.realtimeSinceStartup + 2f;
            while (boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismSweep &&
                Time.realtimeSinceStartup < resolutionDeadline)
            {
                yield return null;
            }

            // Read after the wait so it reflects the attack that just resolved.
            NetworkEnemyAction resolvedAction = LatestHostileAttack.Action;
            // Resolution needs all four rays resolved, the sweep recorded as the latest hostile
            // attack, and both impact counters past their snapshots.
            bool resolutionReady = boss != null && boss.DevelopmentPrismSweepRaysResolved == 4 &&
                resolvedAction == NetworkEnemyAction.BossPrismSweep &&
                RiftWardenAttackPresentation.SweepResolutions > impactBefore &&
                CombatFeedback.PrismSweepImpactsPlayed > audioImpactBefore;
            if (boss != null)
            {
                // Disabling the boss stops further actions while the performance sample runs.
                boss.enabled = false;
            }

            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // Measure runs as a nested coroutine over 4 seconds and reports through the callback.
            // The loop below also waits in case the callback has not fired yet when the nested
            // coroutine returns.
            yield return FramePerformanceSampler.Measure(
                "rift-warden-prism-sweep",
                4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete)
            {
                yield return null;
            }

            // The sampler's own Passed verdict is required alongside every staged check.
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            bool passed = identityReady && warningReady && geometryReady && resolutionReady && screenshotSaved &&
                performanceReport.Passed;
            // telegraphs=4 is fixed text, not a measured value. The VFX and audio fields are
            // deltas from the snapshots.
            Debug.Log(string.Format(
                "[RiftWardenSmoke] identity={0} warning={1} impact={2} geometry={3} centerHits={4} rayHits={5} safeHits={6} telegraphs=4 rays={7} windupVfx={8} impactVfx={9} windupAudio={10} impactAudio={11} action={12} resolution={13}x{14} path={15} averageFrame={16:0.00}ms p95={17:0.00}ms vfxRejected={18} passed={19}",
                identityReady,
                warningReady,
                resolutionReady,
                geometryReady,
                centerHits,
                rayHits,
                safeHits,
                boss?.DevelopmentPrismSweepRaysResolved ?? 0,
                RiftWardenAttackPresentation.SweepWindups - windupBefore,
                RiftWardenAttackPresentation.SweepResolutions - impactBefore,
                CombatFeedback.PrismSweepWindupsPlayed - audioWindupBefore,
                CombatFeedback.PrismSweepImpactsPlayed - audioImpactBefore,
                resolvedAction,
                Screen.width,
                Screen.height,
                screenshotPath,
                performanceReport.AverageMs,
                performanceReport.P95Ms,
                performanceReport.VfxRejected,
                passed));
            yield return null;
            // A failure exits with 24, which is distinct from the 33 used by the party capture
            // below.
            Application.Quit(passed ? 0 : 24);
        }

        /// <summary>
        /// Stress capture of the boss in phase 3 with the player and two companions. It sizes the
        /// window, stages positions, previews boons, checks framing, HUD, party, sweep and cage,
        /// saves two screenshots, samples performance and exits with 0 on pass or 33 on failure.
        /// </summary>
        private IEnumerator DevelopmentRunBossPartyStressCapture()
        {
            // Each dimension is looked up by its command-line prefix, and the current screen size
            // is passed alongside it.
            int requestedWidth = DevelopmentCaptureDimension(
                "-ascentCaptureWidth=",
                Screen.width);
            int requestedHeight = DevelopmentCaptureDimension(
                "-ascentCaptureHeight=",
                Screen.height);
            // The window is switched to windowed mode at the requested size. The two real-time
            // waits that follow total 5.45 seconds before staging begins.
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.75f);
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                // Unlike the smoke check, non-boss enemies are made invulnerable but stay enabled.
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss)
                {
                    boss = enemy;
                }
            }

            if (Player != null)
            {
                // The player sits at z -3.8 facing +z and the boss at z 3.4 facing -z, so they
                // face each other 7.2 units apart.
                Player.transform.position = new Vector3(0f, 0f, -3.8f);
                Player.transform.forward = Vector3.forward;
            }

            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 3.4f);
                boss.transform.forward = Vector3.back;
                // Phase 3 is forced here, and warningReady later requires BossPhase to still be 3.
                boss.DevelopmentSetBossPhase(3);
            }

            foreach (CoopCompanion companion in Companions)
            {
                if (companion == null || companion.Role == null)
                {
                    continue;
                }

                // Bram takes the left front slot and any other role takes the right rear slot. Two
                // non-Bram companions would therefore share one spot.
                companion.transform.position = companion.Role.Id == HeroRoleId.Bram
                    ? new Vector3(-2.1f, 0f, -2.8f)
                    : new Vector3(2.3f, 0f, -4.6f);
                companion.transform.forward = Vector3.forward;
            }

            if (boss != null)
            {
                IssueFocusCommand(boss);
            }

            yield return new WaitForSecondsRealtime(0.45f);
            // Snapshots are taken just before priming, so only this sweep's windup and resolution
            // count.
            int sweepWindupsBefore = RiftWardenAttackPresentation.SweepWindups;
            int sweepResolutionsBefore = RiftWardenAttackPresentation.SweepResolutions;
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
            yield return new WaitForSecondsRealtime(0.42f);
            yield return new WaitForEndOfFrame();
            // Falls back to the first Camera found when Camera.main returns null.
            Camera camera = Camera.main != null ? Camera.main : UnityEngine.Object.FindFirstObjectByType<Camera>();
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            List<CharacterVisual> visuals = new List<CharacterVisual>();
            // Only visuals within 14 units of the player are collected, and partyReady expects
            // exactly three of them.
            foreach (CharacterVisual visual in CharacterVisual.ActiveVisuals)
            {
                if (visual != null && Player != null && Vector3.Distance(visual.transform.position, Player.transform.position) <= 14f)
                {
                    visuals.Add(visual);
                }
            }

            // Three stacks of each of three boons are packed into one build code. Every collected
            // visual gets an aura preview with it, and the last argument is true only for Lumi's
            // visual.
            Dictionary<BlessingId, int> boonCounts = new Dictionary<BlessingId, int>
            {
                { BlessingId.VitalWeave, 3 },
                { BlessingId.RiftEdge, 3 },
                { BlessingId.Windstep, 3 }
            };
            uint boonBuildCode = NetworkHeroBuildCodec.Pack(boonCounts);
            foreach (CharacterVisual visual in visuals)
            {
                SpecialistPartyBoonAura aura = visual.GetComponent<SpecialistPartyBoonAura>();
                if (aura == null)
                {
                    aura = visual.gameObject.AddComponent<SpecialistPartyBoonAura>();
                }

                aura.DevelopmentConfigurePreview(
                    visual,
                    boonBuildCode,
                    visual.RoleId == HeroRoleId.Lumi);
            }

            yield return null;
            yield return new WaitForEndOfFrame();
            int roleMask = 0;
            int framedHeroes = 0;
            int silhouetteActive = 0;
            float minimumViewportSpacing = 1f;
            List<Vector2> viewportPoints = new List<Vector2>();
            StringBuilder viewportDiagnostics = new StringBuilder();
            int boonAuraContracts = 0;
            foreach (CharacterVisual visual in visuals)
            {
                // Sets one bit per role id. roleMask reaches 7 only when ids 0, 1 and 2 are all
                // present, giving 1|2|4 = 7. Duplicate roles set the same bit again.
                roleMask |= 1 << (int)visual.RoleId;
                if (visual.CombatReadabilityActive)
                {
                    silhouetteActive++;
                }

                SpecialistPartyBoonAura aura = visual.GetComponent<SpecialistPartyBoonAura>();
                // An aura meets the contract when it reports the packed build code, a mask of 7
                // and three active renderers.
                if (aura != null && aura.ObservedBuildCode == boonBuildCode &&
                    aura.ActiveMask == 7 &&
                    aura.ActiveRendererCount == 3)
                {
                    boonAuraContracts++;
                }

                // Without a camera, party counts are still gathered but no viewport data is
                // recorded, so framingReady fails.
                if (camera == null)
                {
                    continue;
                }

                // x and y fall within 0..1 for a point on screen, and z is the depth in front of
                // the camera. The diagnostics string records all three with two or one decimal
                // places.
                Vector3 viewport = camera.WorldToViewportPoint(visual.CenterVfxPosition);
                viewportPoints.Add(new Vector2(viewport.x, viewport.y));
                if (IsDevelopmentViewportInside(viewport))
                {
                    framedHeroes++;
                }

                if (viewportDiagnostics.Length > 0)
                {
                    viewportDiagnostics.Append(',');
                }

                viewportDiagnostics.Append($"{visual.RoleId}:{viewport.x:F2}/{viewport.y:F2}/{viewport.z:F1}");
            }

            // Finds the smallest pairwise viewport distance. It starts at 1, so with fewer than
            // two points it stays 1. For example, points (0.40, 0.30) and (0.43, 0.34) are 0.05
            // apart, which clears the 0.040 threshold.
            for (int first = 0; first < viewportPoints.Count; first++)
            {
                for (int second = first + 1; second < viewportPoints.Count; second++)
                {
                    minimumViewportSpacing = Mathf.Min(
                        minimumViewportSpacing,
                        Vector2.Distance(viewportPoints[first], viewportPoints[second]));
                }
            }

            // Projects the boss's EnemyVisual center when present, otherwise a point one unit
            // above its origin. Without a camera or boss the value is Vector3.zero.
            Vector3 bossViewport = camera != null && boss != null
                ? camera.WorldToViewportPoint(boss.GetComponent<EnemyVisual>()?.CenterVfxPosition ??
                    boss.transform.position + Vector3.up)
                : Vector3.zero;
            // All three heroes must be on screen, the boss on screen in the upper half (y at least
            // 0.5), and no two heroes closer than 0.040 in viewport units.
            bool framingReady = camera != null && framedHeroes == 3 &&
                IsDevelopmentViewportInside(bossViewport) && bossViewport.y >= 0.50f &&
                minimumViewportSpacing >= 0.040f;
            bool bossHudReady = worldUi != null && worldUi.BossCombatHudReady &&
                worldUi.BossCombatHudFramed;
            int sweepPatternCount = EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Sweep);
            // Requires exactly four active sweep patterns about 0.42 seconds into the primed
            // windup.
            bool warningReady = boss != null && boss.BossPhase == 3 && sweepPatternCount == 4 &&
                RiftWardenAttackPresentation.SweepWindups > sweepWindupsBefore;
            bool partyReady = visuals.Count == 3 && roleMask == 7 &&
                silhouetteActive == 3 && Companions.Count == 2 && boonAuraContracts == 3;
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "BossPartyPhase3.png");
                Texture2D screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            // Uses the same 2-second real-time polling as the smoke check, and it ends early only
            // when the action changes.
            float sweepDeadline = Time.realtimeSinceStartup + 2f;
            while (boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismSweep &&
                Time.realtimeSinceStartup < sweepDeadline)
            {
                yield return null;
            }

            bool sweepResolved = boss != null && boss.DevelopmentPrismSweepRaysResolved == 4 &&
                RiftWardenAttackPresentation.SweepResolutions > sweepResolutionsBefore;

            // The cage is primed right after the sweep check, and exactly four cage patterns are
            // expected one frame later.
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            yield return null;
            yield return new WaitForEndOfFrame();
            int cagePatternCount = EnemyAttackTelegraph.ActiveBossPatternCount(
                BossTelegraphPattern.Cage);
            bool cagePatternReady = cagePatternCount == 4;
            string cageScreenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                // The directory was already created by the first capture in the same
                // non-null-graphics branch, so it is not created again here.
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                cageScreenshotPath = Path.Combine(captureDirectory, "BossPartyPhase3Cage.png");
                Texture2D screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(cageScreenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            yield return FramePerformanceSampler.Measure(
                "boss-party-phase3",
                4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete)
            {
                yield return null;
            }

            // With a real graphics device, both the sweep and cage screenshots must exist.
            bool screenshotSaved = nullGraphics || (File.Exists(screenshotPath) && File.Exists(cageScreenshotPath));
            // Read only for the logged adaptive field of view.
            FollowCamera followCamera = camera != null ? camera.GetComponent<FollowCamera>() : null;
            // The resolved cage wall count is only logged. Pass depends on the cage pattern count
            // instead.
            bool passed = boss != null && boss.Archetype == EnemyArchetype.RiftWarden &&
                partyReady && framingReady && bossHudReady && warningReady && sweepResolved &&
                cagePatternReady && screenshotSaved && performanceReport.Passed;
            // The peak VFX count is logged against the active quality tier's MaxActiveEffects
            // limit.
            Debug.Log(string.Format(
                "[BossPartyStressCapture] boss={0} phase={1} party={2} roles={3} companions={4} boons={5}/3 framed={6}/3 bossViewport={7:F2}/{8:F2}/{9:F1} viewport={10} minSpacing={11:F3} silhouette={12}/3 bossHud={13} patterns=sweep:{14}/cage:{15} sweepWarning={16} sweepResolved={17} cageResolved={18} adaptiveFov={19:F1} resolution={20}x{21} path={22} cagePath={23} avg={24:F2}ms p95={25:F2}ms vfxPeak={26}/{27} criticalRejected={28} passed={29}",
                boss?.Archetype,
                boss?.BossPhase ?? 0,
                visuals.Count,
                roleMask,
                Companions.Count,
                boonAuraContracts,
                framedHeroes,
                bossViewport.x,
                bossViewport.y,
                bossViewport.z,
                viewportDiagnostics,
                minimumViewportSpacing,
                silhouetteActive,
                bossHudReady,
                sweepPatternCount,
                cagePatternCount,
                warningReady,
                sweepResolved,
                boss?.DevelopmentPrismCageWallsResolved ?? 0,
                followCamera?.AdaptiveFieldOfView ?? 0f,
                Screen.width,
                Screen.height,
                screenshotPath,
                cageScreenshotPath,
                performanceReport.AverageMs,
                performanceReport.P95Ms,
                performanceReport.VfxPeak,
                CombatVfxQuality.Active.MaxActiveEffects,
                performanceReport.CriticalVfxRejected,
                passed));
            yield return null;
            // A failure exits with 33, which keeps this run's result distinct from the smoke
            // check's 24.
            Application.Quit(passed ? 0 : 33);
        }
    }
}
