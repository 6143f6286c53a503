/*
 * Three development coroutines stage a combat scene, check that a boss-target marker or the
 * specialist boon effects are shown as expected, save PNG screenshots under the persistent data
 * path, run a frame performance sample, log one result line per check and quit the application.
 * Each coroutine exits with 0 when every check passes and with its own nonzero code otherwise. The
 * boss-target and persistent-aura coroutines skip screenshots when the graphics device is Null and
 * count them as saved; the specialist-boon coroutine checks that case per capture. Small static
 * helpers test viewport positions, bounds framing and command-line capture sizes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Runs two checks in sequence: a phase-two check that the boss's fissure lock on Bram is
        /// readable over Bram's head or through the locator HUD, then a phase-three check that the
        /// edge indicator takes over once Bram leaves the screen. The run passes only if both
        /// checks pass, both screenshots are saved and both performance samples pass.
        /// </summary>
        private IEnumerator DevelopmentRunBossTargetVisualCapture()
        {
            // Realtime wait, so it is unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(2.95f);
            EnemyAgent boss = null;
            CoopCompanion bram = null;
            // Takes the first non-null boss in Enemies; the loop below likewise takes the first
            // non-null companion whose role is Bram.
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null && enemy.IsBoss)
                {
                    boss = enemy;
                    break;
                }
            }
            foreach (CoopCompanion companion in Companions)
            {
                if (companion != null && companion.Role?.Id == HeroRoleId.Bram)
                {
                    bram = companion;
                    break;
                }
            }
            // If either is missing, nothing is staged and targetPresentation later evaluates
            // false, so the run fails instead of throwing.
            if (boss != null && bram != null)
            {
                // Pin the boss, Bram and the player in place and freeze the boss
                // on its fissure lock against Bram.
                boss.transform.position = new Vector3(0f, 0f, 1.5f);
                bram.transform.position = new Vector3(2.7f, 1f, -3.5f);
                // Disabling the companion component stops its own updates from moving it away from
                // the staged spot.
                bram.enabled = false;
                if (Player != null) Player.transform.position = new Vector3(-3.2f, 1f, -2.4f);
                // ForceTarget and the timing probe run before the boss component is disabled, so
                // the lock is set up while the component is still enabled.
                boss.ForceTarget(bram, 8f);
                boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossFissure);
                boss.enabled = false;
            }
            // One frame lets the staged state produce its indicators, then waiting for end of
            // frame means rendering has finished before the screen is measured and read.
            yield return null;
            yield return new WaitForEndOfFrame();

            // Falls back to any camera in the scene when none is tagged main.
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            BossFissureTargetIndicator bramMarker = null;
            if (bram != null)
            {
                // The marker counted is an active fissure indicator whose follow target is exactly
                // Bram's transform.
                BossFissureTargetIndicator[] markers = FindObjectsByType<BossFissureTargetIndicator>(FindObjectsSortMode.None);
                for (int index = 0; index < markers.Length; index++)
                {
                    if (markers[index].DevelopmentActive &&
                        markers[index].DevelopmentFollowTarget == bram.transform)
                    {
                        bramMarker = markers[index];
                        break;
                    }
                }
            }
            // Decides which presentation is judged: the overhead label when the marker reports it
            // visible, otherwise the merged locator HUD.
            bool overheadVisible = bramMarker != null && bramMarker.DevelopmentOverheadVisible;
            ProtectedCharacterLocatorHud locatorHud = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            TextMesh targetLabel = null;
            if (overheadVisible)
            {
                // Looks for a world-space TextMesh whose text contains both Bram's role name and
                // the fixed target phrase; the first match wins.
                TextMesh[] labels = FindObjectsByType<TextMesh>(FindObjectsSortMode.None);
                for (int index = 0; index < labels.Length; index++)
                {
                    TextMesh candidate = labels[index];
                    if (candidate != null &&
                        candidate.text.Contains(CombatHudText.RoleName(HeroRoleId.Bram)) &&
                        candidate.text.Contains("보스 표적"))
                    {
                        targetLabel = candidate;
                        break;
                    }
                }
            }
            // Without a camera or label the viewport stays zero, and its z of 0 fails the z > 0
            // test below.
            Vector3 viewport = camera != null && targetLabel != null
                ? camera.WorldToViewportPoint(targetLabel.transform.position)
                : Vector3.zero;
            float labelHeight = 0f;
            if (camera != null && targetLabel != null &&
                targetLabel.TryGetComponent(out Renderer labelRenderer))
            {
                // Label height is measured in viewport units between the top and bottom of the
                // renderer bounds; for example a top y of 0.55 and bottom y of 0.52 gives 0.03,
                // inside the 0.018 to 0.18 window.
                Vector3 top = camera.WorldToViewportPoint(labelRenderer.bounds.center +
                    (Vector3.up * labelRenderer.bounds.extents.y));
                Vector3 bottom = camera.WorldToViewportPoint(labelRenderer.bounds.center -
                    (Vector3.up * labelRenderer.bounds.extents.y));
                labelHeight = Mathf.Abs(top.y - bottom.y);
            }
            // Readable means in front of the camera, within 0.08 of the left and right edges,
            // within 0.10 of the top and bottom, and neither too small nor too large on screen.
            bool overheadReadable = targetLabel != null &&
                viewport.z > 0f &&
                viewport.x >= 0.08f && viewport.x <= 0.92f &&
                viewport.y >= 0.10f && viewport.y <= 0.90f &&
                labelHeight >= 0.018f &&
                labelHeight <= 0.18f;
            // The locator path counts only when there is no overhead marker and the HUD reports at
            // least one merged target.
            bool mergedReadable = !overheadVisible && locatorHud != null &&
                locatorHud.MergedTargetCount > 0;
            bool targetPresentation = boss != null &&
                bram != null &&
                bramMarker != null &&
                bramMarker.DevelopmentRole == HeroRoleId.Bram &&
                (overheadVisible ? overheadReadable : mergedReadable);

            // Under a Null graphics device no pixels can be read, so the path keeps a placeholder
            // value and the saved check below treats the capture as done.
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                // The directory is created here and reused by the phase-three capture, which runs
                // under the same condition.
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "BossFissureTarget.png");
                // Reads the whole screen into a temporary RGB24 texture with no mipmaps, writes it
                // as PNG and destroys the texture so it does not leak.
                Texture2D screenshot = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            bool performanceComplete = false;
            bool performancePassed = false;
            // The sampler runs for the given duration and reports through the callback; the loop
            // below keeps the coroutine waiting until that callback has set the flag.
            yield return FramePerformanceSampler.Measure("boss-target-lock", 4f,
                report =>
                {
                    performanceComplete = true;
                    performancePassed = report.Passed;
                });
            while (!performanceComplete) yield return null;
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);

            // Enter phase three and move the targeted ally off-screen so the
            // edge indicator has to take over from the overhead marker.
            if (boss != null && bram != null)
            {
                // Phase three is set before Bram is moved, then the lock is forced and primed
                // again and the boss disabled again, so the boss stays frozen on the new
                // situation.
                boss.DevelopmentSetBossPhase(3);
                bram.transform.position = new Vector3(16f, 1f, -3.5f);
                boss.ForceTarget(bram, 8f);
                boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossFissure);
                boss.enabled = false;
            }
            // A short realtime pause gives the world UI time to switch to the edge indicator
            // before it is inspected.
            yield return new WaitForSecondsRealtime(0.20f);
            yield return new WaitForEndOfFrame();
            // Projects a point 2.35 units above Bram; with Bram moved to x = 16 it is expected to
            // land outside the viewport check.
            Vector3 offscreenTarget = bram != null
                ? bram.transform.position + (Vector3.up * 2.35f)
                : Vector3.zero;
            Vector3 offscreenViewport = camera != null
                ? camera.WorldToViewportPoint(offscreenTarget)
                : Vector3.zero;
            AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            // Falls back to the enum default when there is no world UI or its indicator is
            // inactive.
            HeroRoleId offscreenRole = worldUi != null && worldUi.BossTargetIndicatorActive
                ? worldUi.BossTargetIndicatorRole
                : default;
            // The off-screen check needs the fissure indicator still targeting Bram, the edge
            // indicator active for Bram, the head point outside the inner viewport, and at least
            // one recorded off-screen presentation.
            bool offscreenPresentation = bram != null &&
                BossFissureTargetIndicator.IsTargeting(bram.transform) &&
                offscreenRole == HeroRoleId.Bram &&
                !IsDevelopmentViewportInside(offscreenViewport) &&
                worldUi != null && worldUi.BossTargetIndicatorActive &&
                worldUi.BossTargetOffscreenPresentations > 0;
            string offscreenScreenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                offscreenScreenshotPath = Path.Combine(captureDirectory,
                    "BossFissureTargetOffscreen.png");
                Texture2D screenshot = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(offscreenScreenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            bool offscreenPerformanceComplete = false;
            bool offscreenPerformancePassed = false;
            yield return FramePerformanceSampler.Measure("boss-target-offscreen", 4f,
                report =>
                {
                    offscreenPerformanceComplete = true;
                    offscreenPerformancePassed = report.Passed;
                });
            while (!offscreenPerformanceComplete) yield return null;
            bool offscreenScreenshotSaved = nullGraphics || File.Exists(offscreenScreenshotPath);
            // Overall result combines the presentation, screenshot and performance flags of both
            // phases.
            bool passed = targetPresentation && screenshotSaved && performancePassed &&
                offscreenPresentation && offscreenScreenshotSaved && offscreenPerformancePassed;
            // Phase-two log; identity names the path that was judged, or missing when neither the
            // overhead nor the locator path held. The last field repeats the phase-two pass alone.
            Debug.Log(string.Format(
                "[BossTargetVisualCapture] phase=2 role={0} follows={1} active={2} identity={3} " +
                "viewport={4:0.000}/{5:0.000}/{6:0.0} labelHeight={7:0.000} " +
                "resolution={8}x{9} path={10} performance={11} passed={12}",
                bramMarker != null ? bramMarker.DevelopmentRole.ToString() : "none",
                bramMarker != null,
                BossFissureTargetIndicator.ActiveCount,
                overheadVisible ? "overhead" : mergedReadable ? "locator" : "missing",
                viewport.x, viewport.y, viewport.z, labelHeight,
                Screen.width, Screen.height, screenshotPath,
                performancePassed, targetPresentation && screenshotSaved && performancePassed));
            // Phase-three log; the presentations count falls back to 0 when no world UI exists.
            Debug.Log(string.Format(
                "[BossTargetOffscreenCapture] phase=3 role={0} viewport={1:0.000}/{2:0.000}/{3:0.0} " +
                "edgeActive={4} presentations={5} resolution={6}x{7} path={8} " +
                "performance={9} passed={10}",
                offscreenRole, offscreenViewport.x, offscreenViewport.y, offscreenViewport.z,
                worldUi != null && worldUi.BossTargetIndicatorActive,
                worldUi?.BossTargetOffscreenPresentations ?? 0,
                Screen.width, Screen.height, offscreenScreenshotPath,
                offscreenPerformancePassed,
                offscreenPresentation && offscreenScreenshotSaved && offscreenPerformancePassed));
            yield return null;
            // Exit code 0 on a full pass, 18 on any failure.
            Application.Quit(passed ? 0 : 18);
        }

        /// <summary>
        /// True when the point is in front of the camera and inside a margin of 0.05 horizontally
        /// and 0.08 vertically; for example (0.50, 0.50, 10) is inside, while (0.97, 0.50, 10) or
        /// any point with z ≤ 0 is not.
        /// </summary>
        private static bool IsDevelopmentViewportInside(Vector3 viewport) =>
            viewport.z > 0f &&
            viewport.x >= 0.05f && viewport.x <= 0.95f &&
            viewport.y >= 0.08f && viewport.y <= 0.92f;

        /// <summary>
        /// Presents each of three blessings to the nearby party in turn, captures one screenshot
        /// per blessing and fails if the party, framing, ceremonies, captures or VFX budget are
        /// off.
        /// </summary>
        private IEnumerator DevelopmentRunSpecialistBoonVisualCapture()
        {
            // Hide the enemies so only the party's blessing ceremonies are in frame.
            foreach (EnemyAgent enemy in Enemies)
            {
                // Deactivating the enemy objects keeps them out of frame and out of the capture.
                if (enemy != null) enemy.gameObject.SetActive(false);
            }
            yield return new WaitForSecondsRealtime(5.6000004f);

            // The party is every active character visual within 12 units of the player; with no
            // Player the list stays empty and the run fails.
            var visuals = new List<CharacterVisual>();
            foreach (CharacterVisual visual in CharacterVisual.ActiveVisuals)
            {
                if (visual != null && Player != null &&
                    Vector3.Distance(visual.transform.position, Player.transform.position) <= 12f)
                {
                    visuals.Add(visual);
                }
            }
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            int roleMask = 0;
            int framed = 0;
            foreach (CharacterVisual visual in visuals)
            {
                // Each role id sets one bit, so three visuals with role ids 0, 1 and 2 give a mask
                // of 7; duplicate roles set the same bit and leave it lower.
                roleMask |= 1 << (int)visual.RoleId;
                if (camera != null && IsDevelopmentViewportInside(
                    camera.WorldToViewportPoint(visual.CenterVfxPosition))) framed++;
            }

            string captureDirectory = Path.Combine(Application.persistentDataPath,
                "CombatCaptures", "SpecialistBoons");
            Directory.CreateDirectory(captureDirectory);
            // Array index selects the bit in presentationMask and captureMask, so 7 means all
            // three blessings succeeded.
            BlessingId[] blessings = {
                BlessingId.VitalWeave, BlessingId.RiftEdge, BlessingId.Windstep
            };
            int captureMask = 0;
            int presentationMask = 0;
            // Snapshot of critical rejections, so only rejections caused by these ceremonies are
            // counted.
            int criticalBefore = CombatVfxBudget.CriticalRejectedCount;
            for (int index = 0; index < blessings.Length; index++)
            {
                // A ceremony counts only when the call reports exactly 3, matching the
                // three-member party required below.
                if (SpecialistRelicBoonPresentation.DevelopmentPresentParty(visuals,
                        blessings[index]) == 3)
                {
                    presentationMask |= 1 << index;
                }
                // Give the ceremony a moment to develop before capturing it.
                yield return new WaitForSecondsRealtime(0.12f);
                yield return new WaitForEndOfFrame();
                // One PNG per blessing, named after the blessing value.
                string path = Path.Combine(captureDirectory, $"{blessings[index]}.png");
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    Texture2D screenshot = new(Screen.width, Screen.height,
                        TextureFormat.RGB24, false);
                    screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                    screenshot.Apply(false, false);
                    File.WriteAllBytes(path, screenshot.EncodeToPNG());
                    Destroy(screenshot);
                }
                // Under a Null graphics device the capture bit is set without a file.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || File.Exists(path))
                {
                    captureMask |= 1 << index;
                }
                // Let the ceremony finish before the next blessing is presented.
                yield return new WaitForSecondsRealtime(1.05f);
            }
            // Framing is only required with a real graphics device, and the VFX peak must stay
            // within the active quality cap.
            bool passed = visuals.Count == 3 && roleMask == 7 &&
                (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || framed == 3) &&
                presentationMask == 7 && captureMask == 7 &&
                CombatVfxBudget.CriticalRejectedCount == criticalBefore &&
                CombatVfxBudget.PeakActiveCount <= CombatVfxQuality.Active.MaxActiveEffects;
            Debug.Log($"[SpecialistBoonVisualCapture] party={visuals.Count} roles={roleMask} " +
                $"framed={framed}/3 presentations={presentationMask} captures={captureMask} " +
                $"vfxPeak={CombatVfxBudget.PeakActiveCount}/{CombatVfxQuality.Active.MaxActiveEffects} " +
                $"criticalRejected={CombatVfxBudget.CriticalRejectedCount - criticalBefore} " +
                $"directory={captureDirectory} passed={passed}");
            yield return null;
            // Exit code 0 on pass, 65 on failure.
            Application.Quit(passed ? 0 : 65);
        }

        /// <summary>
        /// Sets the requested window size, clears the scene of enemies and transient UI, gives
        /// every party member the same preview boon aura, then checks the auras' framing and
        /// contracts, captures a normal and a stressed screenshot and samples performance.
        /// </summary>
        private IEnumerator DevelopmentRunPersistentPartyBoonAuraCapture()
        {
            // Apply the capture resolution requested on the command line, if any.
            int requestedWidth = DevelopmentCaptureDimension("-ascentCaptureWidth=", Screen.width);
            int requestedHeight = DevelopmentCaptureDimension("-ascentCaptureHeight=", Screen.height);
            // Windowed mode with a short realtime wait so the new size is in effect before later
            // captures and the aspect check.
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.75f);
            // Hide the enemies so only the party is in frame.
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null) enemy.gameObject.SetActive(false);
            }
            // Wait, then hide any enemies that appeared in the meantime as well.
            yield return new WaitForSecondsRealtime(5.6000004f);
            // Enemies present after the wait are hidden as well.
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null) enemy.gameObject.SetActive(false);
            }
            // Hide objective and transient combat UI so they don't cover the party.
            FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentHidePresentation();
            FindFirstObjectByType<AscentWorldUi>()?.DevelopmentHideTransientCombatChrome();
            // Hide any floating damage numbers still on screen.
            var capturedDamageNumbers = FindObjectsByType<DamageNumber>(FindObjectsSortMode.None);
            for (int index = 0; index < capturedDamageNumbers.Length; index++)
            {
                if (capturedDamageNumbers[index] != null)
                    capturedDamageNumbers[index].gameObject.SetActive(false);
            }
            yield return new WaitForEndOfFrame();

            var visuals = new List<CharacterVisual>();
            foreach (CharacterVisual visual in CharacterVisual.ActiveVisuals)
            {
                if (visual != null && Player != null &&
                    Vector3.Distance(visual.transform.position, Player.transform.position) <= 12f)
                {
                    visuals.Add(visual);
                }
            }
            // Every blessing at 3 stacks; the packed code must equal 63 for the run to pass.
            var stacks = new Dictionary<BlessingId, int> {
                [BlessingId.VitalWeave] = 3,
                [BlessingId.RiftEdge] = 3,
                [BlessingId.Windstep] = 3
            };
            uint buildCode = NetworkHeroBuildCodec.Pack(stacks);
            foreach (CharacterVisual visual in visuals)
            {
                var aura = visual.GetComponent<SpecialistPartyBoonAura>();
                // Reuses an existing aura component and adds one only when the visual has none.
                if (aura == null) aura = visual.gameObject.AddComponent<SpecialistPartyBoonAura>();
                // Apply the same preview build to every party member.
                aura.DevelopmentConfigurePreview(visual, buildCode,
                    visual.RoleId == HeroRoleId.Lumi);
            }
            // Let the aura effects register and render a couple of frames.
            yield return null;
            yield return new WaitForEndOfFrame();
            yield return null;
            yield return new WaitForEndOfFrame();

            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            int roleMask = 0;
            int auraMask = 0;
            int activeRenderers = 0;
            int contracts = 0;
            int framed = 0;
            float minimumViewportSpacing = 1f;
            var viewportCenters = new List<Vector2>();
            // Role bits are recorded even for visuals without an aura, but such visuals add
            // nothing to the aura counts.
            foreach (CharacterVisual visual in visuals)
            {
                roleMask |= 1 << (int)visual.RoleId;
                var aura = visual.GetComponent<SpecialistPartyBoonAura>();
                if (aura == null) continue;
                auraMask |= aura.ActiveMask;
                activeRenderers += aura.ActiveRendererCount;
                // A contract counts only when the aura saw this exact build code and all three
                // readiness flags hold.
                if (aura.ObservedBuildCode == buildCode &&
                    aura.ModelIndependentAnchorsReady &&
                    aura.MobileRendererCapReady &&
                    aura.ActiveBoundsReady)
                {
                    contracts++;
                }
                // Framing is judged on the aura's active world bounds with a 0.045 viewport
                // margin.
                if (camera != null && DevelopmentBoundsInsideViewport(
                    camera, aura.ActiveWorldBounds, margin: 0.045f)) framed++;
                // Aura bounds may overlap, so check the spacing of the projected
                // character centers instead.
                if (camera != null)
                {
                    Vector3 viewport = camera.WorldToViewportPoint(visual.CenterVfxPosition);
                    viewportCenters.Add(new Vector2(viewport.x, viewport.y));
                }
            }
            // Minimum pairwise distance of the projected centers; for centers at (0.3, 0.5), (0.5,
            // 0.5) and (0.7, 0.5) it is 0.2. With fewer than two centers it stays at 1.
            for (int first = 0; first < viewportCenters.Count; first++)
            {
                for (int second = first + 1; second < viewportCenters.Count; second++)
                {
                    minimumViewportSpacing = Mathf.Min(minimumViewportSpacing,
                        Vector2.Distance(viewportCenters[first], viewportCenters[second]));
                }
            }

            string captureDirectory = Path.Combine(Application.persistentDataPath,
                "CombatCaptures", "PersistentPartyBoons");
            Directory.CreateDirectory(captureDirectory);
            string screenshotPath = "not-captured-null-graphics";
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (!nullGraphics)
            {
                screenshotPath = Path.Combine(captureDirectory,
                    $"PersistentPartyBoons_{Screen.width}x{Screen.height}.png");
                // Waits for a fresh end of frame so the pixels read are those of a finished
                // render.
                yield return new WaitForEndOfFrame();
                Texture2D screenshot = new(Screen.width, Screen.height,
                    TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            // Emit two rounds of bursts and rings around each party member.
            for (int burst = 0; burst < 2; burst++)
            {
                foreach (CharacterVisual visual in visuals)
                {
                    Color color = HeroRoleCatalog.Get(visual.RoleId).AccentColor;
                    CombatVfx.Burst(visual.CenterVfxPosition + Vector3.up * (burst * 0.12f),
                        color, Application.isMobilePlatform ? 4 : 7, 1.65f, 0.38f,
                        0f, false, 1f, 1f, 1f);
                    CombatVfx.Ring(visual.GroundVfxPosition + Vector3.up * 0.04f,
                        color, 1.35f + (burst * 0.22f), 0.38f, 0f, false, 1f, 1f, 1f);
                }
            }
            // Fill the shared VFX budget to about 45% of its cap with ordinary rings
            // so the auras' adaptive scaling can be observed under load.
            int stressTarget = Mathf.CeilToInt(CombatVfxQuality.Active.MaxActiveEffects * 0.45f);
            int stressFillAttempts = 0;
            while (visuals.Count > 0 && CombatVfxBudget.ActiveCount < stressTarget &&
                stressFillAttempts++ < 24)
            {
                // The post-increment makes the first index 1, so rings rotate across the party;
                // each attempt raises height and radius slightly so rings do not coincide.
                CharacterVisual visual = visuals[stressFillAttempts % visuals.Count];
                CombatVfx.Ring(visual.GroundVfxPosition + Vector3.up *
                    (0.05f + (stressFillAttempts * 0.004f)),
                    HeroRoleCatalog.Get(visual.RoleId).AccentColor,
                    1.1f + (stressFillAttempts * 0.025f), 0.5f, 0f, false, 1f, 1f, 1f);
            }
            yield return null;
            yield return new WaitForEndOfFrame();
            int adaptiveLocal = 0;
            int adaptiveRemote = 0;
            int loadAttenuated = 0;
            int distanceAttenuated = 0;
            int offscreenCulled = 0;
            float minimumScale = 1f;
            int maximumRemoteSegments = 0;
            int localSegments = 0;
            foreach (CharacterVisual visual in visuals)
            {
                var aura = visual.GetComponent<SpecialistPartyBoonAura>();
                if (aura == null) continue;
                // A local-priority aura at full scale counts as local and records its segments; a
                // remote aura scaled below 0.999 counts as remote and contributes its segment
                // count to the maximum.
                if (aura.LocalPriority && Mathf.Approximately(aura.PresentationScale, 1f))
                {
                    adaptiveLocal++;
                    localSegments = aura.CurrentSegmentCount;
                }
                else if (!aura.LocalPriority && aura.PresentationScale < 0.999f)
                {
                    adaptiveRemote++;
                    maximumRemoteSegments =
                        Mathf.Max(maximumRemoteSegments, aura.CurrentSegmentCount);
                }
                if (aura.LoadAttenuated) loadAttenuated++;
                if (aura.DistanceAttenuated) distanceAttenuated++;
                if (aura.CulledOffscreen) offscreenCulled++;
                // Minimum presentation scale over all auras, starting from 1.
                minimumScale = Mathf.Min(minimumScale, aura.PresentationScale);
            }
            // Active VFX count taken after the stress fill, for the log.
            int stressVfxActive = CombatVfxBudget.ActiveCount;
            string stressScreenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                stressScreenshotPath = Path.Combine(captureDirectory,
                    $"PersistentPartyBoonsStress_{Screen.width}x{Screen.height}.png");
                Texture2D screenshot = new(Screen.width, Screen.height,
                    TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(stressScreenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // The whole report is kept, since pass state, timings and critical rejections are all
            // used below.
            yield return FramePerformanceSampler.Measure("persistent-party-boon-auras", 4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete) yield return null;
            // Aspect is 0 when the height is 0, which fails the range check; 1920x1080 gives 1.778
            // and passes, 1280x1024 gives 1.25 and fails.
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 0f;
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            bool stressScreenshotSaved = nullGraphics || File.Exists(stressScreenshotPath);
            // Full segment count expected for the local aura: 18 on mobile, 32 elsewhere.
            int maximumSegments = Application.isMobilePlatform ? 18 : 32;
            // Adaptive scaling is judged ready with one full-scale local aura at full segments,
            // two scaled remote auras with fewer segments, two load-attenuated auras, none culled,
            // and a minimum scale of at least 0.68 but below 1.
            bool adaptiveReady = adaptiveLocal == 1 && adaptiveRemote == 2 &&
                loadAttenuated == 2 && offscreenCulled == 0 &&
                localSegments == maximumSegments &&
                maximumRemoteSegments < maximumSegments &&
                minimumScale >= 0.68f && minimumScale < 1f;
            // Besides the adaptive checks, the run needs three visuals, all three role and aura
            // bits, exactly 9 active renderers, three met contracts, framing and spacing on real
            // graphics, both screenshots and a clean performance report.
            bool passed = visuals.Count == 3 && roleMask == 7 && auraMask == 7 &&
                buildCode == 63u && activeRenderers == 9 && contracts == 3 &&
                (nullGraphics || (framed == 3 && minimumViewportSpacing >= 0.04f)) &&
                aspect >= 1.7f && aspect <= 2.25f && screenshotSaved &&
                stressScreenshotSaved && adaptiveReady && performanceReport.Passed &&
                performanceReport.CriticalVfxRejected == 0;
            Debug.Log($"[PersistentPartyBoonAuraCapture] party={visuals.Count} roles={roleMask} " +
                $"auraMask={auraMask} build=0x{buildCode:X8} renderers={activeRenderers}/9 " +
                $"contracts={contracts}/3 framed={framed}/3 spacing={minimumViewportSpacing:F3} " +
                $"adaptive=local:{adaptiveLocal}/remote:{adaptiveRemote}/load:{loadAttenuated}/" +
                $"distance:{distanceAttenuated}/culled:{offscreenCulled}/scale:{minimumScale:F2}/" +
                $"segments:{localSegments}:{maximumRemoteSegments}/" +
                $"vfx:{stressVfxActive}/{CombatVfxQuality.Active.MaxActiveEffects}/{adaptiveReady} " +
                $"aspect={aspect:F3} avg={performanceReport.AverageMs:F2}ms p95={performanceReport.P95Ms:F2}ms " +
                $"criticalRejected={performanceReport.CriticalVfxRejected} resolution={Screen.width}x{Screen.height} " +
                $"path={screenshotPath} stress={stressScreenshotPath} passed={passed}");
            yield return null;
            // Exit code 0 on pass, 66 on failure.
            Application.Quit(passed ? 0 : 66);
        }

        /// <summary>
        /// Tests all eight corners of the bounds: bits 1, 2 and 4 of the corner index choose the
        /// sign on x, y and z, so corner 0 is (-,-,-) and corner 7 is (+,+,+). Any corner behind
        /// the camera or within the margin of an edge fails, and a null camera fails at once.
        /// </summary>
        private static bool DevelopmentBoundsInsideViewport(Camera camera,
            Bounds bounds, float margin)
        {
            if (camera == null) return false;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                Vector3 viewport = camera.WorldToViewportPoint(point);
                if (viewport.z <= 0f || viewport.x < margin ||
                    viewport.x > 1f - margin || viewport.y < margin ||
                    viewport.y > 1f - margin) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first command-line argument that starts with the prefix, compared
        /// case-insensitively, and whose remainder parses as an integer, clamped to 480–4096. For
        /// example "-ascentCaptureWidth=8000" gives 4096, an unparsable value is skipped and the
        /// search goes on, and with no match the fallback is returned.
        /// </summary>
        private static int DevelopmentCaptureDimension(string prefix, int fallback)
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            for (int index = 0; index < arguments.Length; index++)
            {
                string argument = arguments[index];
                if (argument != null && argument.StartsWith(prefix,
                        System.StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(argument.Substring(prefix.Length), out int value))
                {
                    return Mathf.Clamp(value, 480, 4096);
                }
            }
            return fallback;
        }
    }
}
