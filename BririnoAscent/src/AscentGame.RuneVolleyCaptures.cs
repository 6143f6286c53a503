/*
 * Two development-only coroutines on the partial AscentGame class stage fixed combat scenes, check
 * the live presentation against exact expected counts, save PNG captures and then quit the
 * application with an exit code that reports the result. Both follow the same order: freeze every
 * enemy and companion, place them at fixed positions, wait for the scene to settle, count active
 * indicators or projectile visuals, capture the frame, run a four-second FramePerformanceSampler
 * pass, recheck that the visuals are still active, and log one summary line. The rune saturation
 * run compares EnemyProjectile and CombatVfxBudget counters as differences from snapshots taken
 * before its own actions, so counts left over from earlier activity do not affect the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Stages a boss rune volley with exactly two companions and checks the telegraphs, safe
        /// lanes, target indicators, lane guidance and companion labels. Quits with 0 on success
        /// and 20 on any failure.
        /// </summary>
        IEnumerator DevelopmentRunBossRuneVolleyVisualCapture()
        {
            // This real-time delay runs before anything is frozen, so the scene keeps running
            // normally for its first 2.95 seconds.
            yield return new WaitForSecondsRealtime(2.95f);
            EnemyAgent boss = null;
            int companionIndex = 0;
            // Each enemy is made invulnerable and disabled so nothing moves or dies during the
            // capture. If more than one enemy reports IsBoss, the last one in Enemies becomes the
            // boss.
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                enemy.enabled = false;
                if (enemy.IsBoss) boss = enemy;
            }
            if (boss != null) boss.transform.position = new Vector3(0f, 0f, 1.6f);
            if (Player != null) Player.transform.position = new Vector3(0f, 1f, -3.15f);
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                // companionIndex counts only non-null companions. The first is placed on the left
                // at x = -2.75 and every later one on the right at x = 2.75. The pass check needs
                // the count to end at exactly 2.
                companion.transform.position = new Vector3(companionIndex == 0 ? -2.75f : 2.75f, 1f, -2.7f);
                // Only the second companion gets RestoreCheckpoint(0f, true).
                if (companionIndex == 1) companion.RestoreCheckpoint(0f, true);
                companionIndex++;
            }
            // The boss is primed for BossFissure while disabled from the loop above. Disabling it
            // again afterwards keeps it disabled once the probe call returns.
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossFissure);
            if (boss != null) boss.enabled = false;

            yield return null;
            // Waiting one frame and then to end of frame lets the indicators spawn and render
            // before they are counted. ReadPixels below also needs the finished frame.
            yield return new WaitForEndOfFrame();
            var camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            int roleMask = 0, labelsFramed = 0;
            float minimumLabelHeight = 1f, maximumLabelHeight = 0f;
            // Only labels whose text contains the boss target marker are checked. Role bits are
            // Lumi = 1, Bram = 2 and Nox = 4. The pass check needs roleMask == 0b11, so Lumi and
            // Bram labels must appear and no Nox label may.
            foreach (var textMesh in FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            {
                if (textMesh == null || !textMesh.text.Contains("보스 표적")) continue;
                if (textMesh.text.Contains(CombatHudText.RoleName(HeroRoleId.Lumi))) roleMask |= 1;
                else if (textMesh.text.Contains(CombatHudText.RoleName(HeroRoleId.Bram))) roleMask |= 2;
                else if (textMesh.text.Contains(CombatHudText.RoleName(HeroRoleId.Nox))) roleMask |= 4;
                var viewport = camera != null ? camera.WorldToViewportPoint(textMesh.transform.position) : Vector3.zero;
                // A label counts as framed when it is in front of the camera (z > 0) and inside a
                // margin of 6% on each side and 8% at top and bottom. For example, viewport (0.5,
                // 0.95) fails because y is above 0.92.
                if (viewport.z > 0f && viewport.x >= 0.06f && viewport.x <= 0.94f && viewport.y >= 0.08f && viewport.y <= 0.92f) labelsFramed++;
                if (camera != null && textMesh.TryGetComponent(out Renderer labelRenderer))
                {
                    // Height is measured in viewport units by projecting the top and bottom of the
                    // renderer bounds through the camera. Min starts at 1 and max at 0, so if no
                    // label has a Renderer both height limits still pass.
                    var top = camera.WorldToViewportPoint(labelRenderer.bounds.center + Vector3.up * labelRenderer.bounds.extents.y);
                    var bottom = camera.WorldToViewportPoint(labelRenderer.bounds.center - Vector3.up * labelRenderer.bounds.extents.y);
                    float height = Mathf.Abs(top.y - bottom.y);
                    minimumLabelHeight = Mathf.Min(minimumLabelHeight, height);
                    maximumLabelHeight = Mathf.Max(maximumLabelHeight, height);
                }
            }
            var worldUi = FindFirstObjectByType<AscentWorldUi>();
            // The rune check needs two target lanes and two pressure lanes in the telegraph
            // statics. The world UI must show four lane guides, which is the two target guides
            // plus the two pressure guides.
            bool runeLaneReady = EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount == 2 && EnemyAttackTelegraph.ActiveBossRunePressureLaneCount == 2;
            bool edgeGuidanceReady = worldUi != null &&
                worldUi.BossRuneLaneGuidanceActiveCount == 4 &&
                worldUi.BossRuneTargetGuidanceActiveCount == 2 &&
                worldUi.BossRunePressureGuidanceActiveCount == 2;
            // This is the snapshot taken before sampling. Four attack telegraphs, two safe lanes
            // and two fissure targets must all be active at the same time as the label and
            // guidance checks pass.
            bool presentationReady =
                boss != null && companionIndex == 2 &&
                EnemyAttackTelegraph.ActiveCount == 4 && BossSafeLaneIndicator.ActiveCount == 2 &&
                BossFissureTargetIndicator.ActiveCount == 2 && roleMask == 0b11 && labelsFramed == 2 &&
                minimumLabelHeight >= 0.018f &&
                maximumLabelHeight <= 0.18f &&
                runeLaneReady && edgeGuidanceReady;

            // With the Null graphics device nothing can be rendered, so the capture is skipped.
            // The placeholder path stands in, and screenshotSaved treats the missing file as
            // acceptable.
            bool nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "BossRuneVolley.png");
                // The RGB24 texture matches the screen size, so ReadPixels copies the whole back
                // buffer from origin (0, 0). The texture is destroyed after encoding so it does
                // not stay in memory.
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }

            bool performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            // The callback stores the report and sets the flag. The loop below keeps yielding
            // until the callback has run, so the report is read only after it is filled in.
            yield return FramePerformanceSampler.Measure("boss-rune-volley-visual", 4f, report =>
            {
                performanceReport = report;
                performanceComplete = true;
            });
            while (!performanceComplete) yield return null;
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            // The same counts are read again after the four-second sample to confirm the
            // telegraphs stayed up for the whole measurement window.
            bool held = EnemyAttackTelegraph.ActiveCount == 4 &&
                BossSafeLaneIndicator.ActiveCount == 2 &&
                BossFissureTargetIndicator.ActiveCount == 2 &&
                EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount == 2 &&
                EnemyAttackTelegraph.ActiveBossRunePressureLaneCount == 2;
            bool passed = presentationReady && screenshotSaved && held && performanceReport.Passed;
            Debug.Log($"[BossRuneVolleyVisualCapture] lines={EnemyAttackTelegraph.ActiveCount} targetLanes={EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount} pressureLanes={EnemyAttackTelegraph.ActiveBossRunePressureLaneCount} edgeGuidance={worldUi?.BossRuneLaneGuidanceActiveCount ?? 0}/{worldUi?.BossRuneTargetGuidanceActiveCount ?? 0}/{worldUi?.BossRunePressureGuidanceActiveCount ?? 0} safeLanes={BossSafeLaneIndicator.ActiveCount} targets={BossFissureTargetIndicator.ActiveCount} roles={roleMask} labelsFramed={labelsFramed}/2 labelHeight={minimumLabelHeight:0.000}-{maximumLabelHeight:0.000} held={held} resolution={Screen.width}x{Screen.height} path={screenshotPath} averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms performance={performanceReport.Passed} passed={passed}");
            // One more frame passes after the log line before Quit runs.
            yield return null;
            Application.Quit(passed ? 0 : 20);
        }

        /// <summary>
        /// Fires four replicated rune projectile visuals at the player area, checks that they
        /// spawn, stay framed and stay within the VFX budget, then resolves them as hit, dodge and
        /// expiry. Quits with 0 on success and 19 on any failure.
        /// </summary>
        IEnumerator DevelopmentRunRuneSaturationVisualCapture()
        {
            EnemyAgent boss = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                enemy.enabled = false;
                if (enemy.IsBoss) boss = enemy;
            }
            if (boss != null) boss.transform.position = new Vector3(0f, 0f, 1.5f);
            if (Player != null) Player.transform.position = new Vector3(0f, 1f, -3.5f);
            int companionIndex = 0;
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                companion.transform.position = new Vector3(companionIndex++ == 0 ? -2.6f : 2.6f, 1f, -3.25f);
            }
            // Unlike the boss capture, here the 3.7-second settle wait comes after everything is
            // frozen and placed.
            yield return new WaitForSecondsRealtime(3.7f);

            // The four origins are mirrored across x = 0, with two wide points at x = ±4.5 and two
            // near points at x = ±1.5, all at y = 1.05.
            var origins = new[]
            {
                new Vector3(-4.5f, 1.05f, 0.4f), new Vector3(-1.5f, 1.05f, 1.6f),
                new Vector3(1.5f, 1.05f, 1.6f), new Vector3(4.5f, 1.05f, 0.4f)
            };
            var directions = new Vector3[origins.Length];
            // These counters are snapshots. Every check below compares later values against them,
            // so projectiles already active or counted before this point are ignored.
            int glyphsBefore = EnemyProjectile.ReplicatedGlyphsPresented;
            int directionalGlyphsBefore = EnemyProjectile.ReplicatedDirectionalGlyphsPresented;
            int cuesBefore = EnemyProjectile.ReplicatedLaunchCues;
            int activeBefore = EnemyProjectile.ActiveReplicatedVisualCount;
            int criticalRejectedBefore = CombatVfxBudget.CriticalRejectedCount;
            for (int index = 0; index < origins.Length; index++)
            {
                // Each direction aims at (0, 1.05, -2.8). For origin (-4.5, 1.05, 0.4) the offset
                // is (4.5, 0, -3.2) with length about 5.52, which normalizes to about (0.815, 0,
                // -0.580). The ids run from 27001 to 27004 in origin order.
                directions[index] = (new Vector3(0f, 1.05f, -2.8f) - origins[index]).normalized;
                EnemyProjectile.SpawnReplicatedVisual(
                    origins[index], directions[index], 0.35f, 0f,
                    5.4f, 0xFFFF_FFFF_FFFF_FFE4UL, 27001 + index);
            }
            yield return new WaitForSecondsRealtime(0.25f);
            yield return new WaitForEndOfFrame();

            var camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            int framed = 0;
            var viewportDiagnostics = new StringBuilder();
            foreach (var origin in origins)
            {
                var viewport = camera != null ? camera.WorldToViewportPoint(origin) : Vector3.zero;
                // Uses the same margins as the boss label framing. Each origin adds x/y/z to the
                // diagnostics string for the log.
                if (viewport.z > 0f && viewport.x >= 0.06f && viewport.x <= 0.94f && viewport.y >= 0.08f && viewport.y <= 0.92f) framed++;
                if (viewportDiagnostics.Length > 0) viewportDiagnostics.Append(',');
                viewportDiagnostics.Append($"{viewport.x:F2}/{viewport.y:F2}/{viewport.z:F1}");
            }
            // Each of the four counters must rise by exactly the number of origins, and the peak
            // must reach the baseline plus four, so all four visuals were active together.
            bool spawned = EnemyProjectile.ActiveReplicatedVisualCount - activeBefore == origins.Length &&
                EnemyProjectile.ReplicatedGlyphsPresented - glyphsBefore == origins.Length &&
                EnemyProjectile.ReplicatedDirectionalGlyphsPresented - directionalGlyphsBefore == origins.Length &&
                EnemyProjectile.ReplicatedLaunchCues - cuesBefore == origins.Length;
            bool presentationReady = spawned && framed == origins.Length && EnemyProjectile.ReplicatedVisualPeak >= activeBefore + origins.Length;
            bool nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "RuneSaturation.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            bool performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            yield return FramePerformanceSampler.Measure("rune-saturation-visual", 4f, report =>
            {
                performanceReport = report;
                performanceComplete = true;
            });
            while (!performanceComplete) yield return null;
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            bool heldDuringSample = EnemyProjectile.ActiveReplicatedVisualCount - activeBefore == origins.Length;
            // Both the global critical rejection counter and the sampler's own critical count must
            // show no rejected critical effects during the run.
            bool criticalVfxPreserved = CombatVfxBudget.CriticalRejectedCount == criticalRejectedBefore && performanceReport.CriticalVfxRejected == 0;

            int hitPresentationsBefore = EnemyProjectile.ReplicatedHitResolutionPresentations;
            int dodgePresentationsBefore = EnemyProjectile.ReplicatedDodgeResolutionPresentations;
            int expiryPresentationsBefore = EnemyProjectile.ReplicatedExpiryResolutionPresentations;
            int autoExpirationsBefore = EnemyProjectile.ReplicatedVisualAutoExpirations;
            int duplicateExpirySuppressionsBefore = EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed;
            int resolutionReleasesBefore = EnemyProjectile.ReplicatedVisualResolutionReleases;
            int resolutionRejectedBefore = CombatVfxBudget.RejectedCount;
            var resolutionPoints = new Vector3[origins.Length];
            for (int index = 0; index < origins.Length; index++)
                resolutionPoints[index] = origins[index] + directions[index] * 0.35f * 4.3f;

            // The three explicit resolutions run one frame apart, with flags (true, false),
            // (false, true) and (false, false). The pass check expects exactly one hit
            // presentation and one dodge presentation from them.
            EnemyProjectile.ResolveReplicatedVisual(0xFFFF_FFFF_FFFF_FFE4UL, 27001, resolutionPoints[0], true, false);
            yield return null;
            EnemyProjectile.ResolveReplicatedVisual(0xFFFF_FFFF_FFFF_FFE4UL, 27002, resolutionPoints[1], false, true);
            yield return null;
            EnemyProjectile.ResolveReplicatedVisual(0xFFFF_FFFF_FFFF_FFE4UL, 27003, resolutionPoints[2], false, false);
            yield return new WaitForEndOfFrame();
            string resolutionScreenshotPath = "not-captured-null-graphics";
            // The CombatCaptures directory was already created by the first capture in the same
            // non-null branch, so it is not created again here.
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                resolutionScreenshotPath = Path.Combine(captureDirectory, "RuneResolutions.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(resolutionScreenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            bool resolutionScreenshotSaved = nullGraphics || File.Exists(resolutionScreenshotPath);

            // This loop waits up to 1.6 real seconds and exits early once the active count is back
            // to the baseline. Visual 27004 is never resolved before it, and the pass check
            // expects exactly one auto expiration.
            float autoExpiryDeadline = Time.realtimeSinceStartup + 1.6f;
            while (Time.realtimeSinceStartup < autoExpiryDeadline && EnemyProjectile.ActiveReplicatedVisualCount > activeBefore)
                yield return null;
            // This late resolve of 27004 is part of the expected counts: two expiry presentations
            // and three explicit releases in total, plus exactly one suppressed duplicate expiry.
            EnemyProjectile.ResolveReplicatedVisual(0xFFFF_FFFF_FFFF_FFE4UL, 27004, resolutionPoints[3], false, false);
            yield return null;
            // Cleanup passes only when every visual spawned by this run has been released and the
            // active count equals the snapshot again.
            bool cleanupReady = EnemyProjectile.ActiveReplicatedVisualCount == activeBefore;
            bool resolutionPresentationsReady =
                EnemyProjectile.ReplicatedHitResolutionPresentations - hitPresentationsBefore == 1 &&
                EnemyProjectile.ReplicatedDodgeResolutionPresentations - dodgePresentationsBefore == 1 &&
                EnemyProjectile.ReplicatedExpiryResolutionPresentations - expiryPresentationsBefore == 2 &&
                EnemyProjectile.ReplicatedVisualResolutionReleases - resolutionReleasesBefore == 3 &&
                EnemyProjectile.ReplicatedVisualAutoExpirations - autoExpirationsBefore == 1 &&
                EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed - duplicateExpirySuppressionsBefore == 1;
            bool resolutionVfxPreserved = CombatVfxBudget.RejectedCount == resolutionRejectedBefore;
            bool passed = presentationReady && screenshotSaved && heldDuringSample && criticalVfxPreserved && performanceReport.Passed &&
                resolutionPresentationsReady && resolutionVfxPreserved && resolutionScreenshotSaved && cleanupReady;
            Debug.Log($"[RuneSaturationVisualCapture] activeSpawned={spawned} framed={framed}/{origins.Length} viewport={viewportDiagnostics} glyphs={EnemyProjectile.ReplicatedGlyphsPresented - glyphsBefore} directionalGlyphs={EnemyProjectile.ReplicatedDirectionalGlyphsPresented - directionalGlyphsBefore} cues={EnemyProjectile.ReplicatedLaunchCues - cuesBefore} peak={EnemyProjectile.ReplicatedVisualPeak} held={heldDuringSample} cleanup={cleanupReady} vfxPeak={performanceReport.VfxPeak}/{CombatVfxQuality.Active.MaxActiveEffects} vfxRejected={performanceReport.VfxRejected} criticalRejected={performanceReport.CriticalVfxRejected} resolution={Screen.width}x{Screen.height} path={screenshotPath} performance={performanceReport.Passed} passed={passed}");
            // The second log line reports only the resolution stage, and its passed field combines
            // just that stage's checks.
            Debug.Log($"[RuneResolutionVisualCapture] hit={EnemyProjectile.ReplicatedHitResolutionPresentations - hitPresentationsBefore} dodge={EnemyProjectile.ReplicatedDodgeResolutionPresentations - dodgePresentationsBefore} expiry={EnemyProjectile.ReplicatedExpiryResolutionPresentations - expiryPresentationsBefore} explicitReleases={EnemyProjectile.ReplicatedVisualResolutionReleases - resolutionReleasesBefore} autoExpirations={EnemyProjectile.ReplicatedVisualAutoExpirations - autoExpirationsBefore} duplicateExpirySuppressed={EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed - duplicateExpirySuppressionsBefore} vfxRejected={CombatVfxBudget.RejectedCount - resolutionRejectedBefore} active={EnemyProjectile.ActiveReplicatedVisualCount - activeBefore} resolution={Screen.width}x{Screen.height} path={resolutionScreenshotPath} passed={resolutionPresentationsReady && resolutionVfxPreserved && resolutionScreenshotSaved && cleanupReady}");
            yield return null;
            Application.Quit(passed ? 0 : 19);
        }
    }
}
