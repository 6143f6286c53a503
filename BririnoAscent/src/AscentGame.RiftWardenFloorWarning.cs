/*
 * Drives one scripted capture of the Rift Warden boss's floor-rupture and prism-sweep warning as a
 * coroutine, writing PNG screenshots to a CombatCaptures folder under the persistent data path and
 * checking HUD, objective and camera state at each stage. It waits for the fight to reach the
 * floor phase, makes every enemy invulnerable and disables the non-boss ones, then takes a floor
 * capture and a mid and late sample. When the matching flags are set it also runs camera distance
 * and yaw A/B shots, a 24-step orbit, foreground body visibility steps and a follow-camera motion
 * run. Each stage folds into its own pass flag, and all flags are ANDed, logged on one line and
 * turned into the process exit code. A shared CaptureScope carries the boss visual, the world UI
 * and a running locator check that each occlusion description updates as a side effect.
 */
using System;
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
        /// State the floor-warning capture shares with its occlusion description.
        /// </summary>
        private sealed class CaptureScope
        {
            /// <summary>
            /// Owning game, read for its Player on every occlusion description; it is set right
            /// after the scope is built, before the first yield.
            /// </summary>
            public AscentGame game;
            /// <summary>
            /// World UI found once the opening waits are over; if the scene has none it stays null
            /// and every description reports unavailable.
            /// </summary>
            public AscentWorldUi worldUi;
            /// <summary>
            /// The boss's EnemyVisual. It is null when no enemy reported IsBoss or the boss has no
            /// such component, and in both cases occlusion stays unavailable.
            /// </summary>
            public EnemyVisual bossVisual;
            /// <summary>
            /// Running AND of every locator check made by DescribeOcclusion. The coroutine sets it
            /// to true just before the first description, and only DescribeOcclusion can clear it,
            /// so one bad sample anywhere fails the whole run.
            /// </summary>
            public bool locatorMatchedOcclusion;

            /// <summary>
            /// Builds one "hero=hidden|visible locator=True|False" sample and, as a side effect,
            /// folds one locator check into locatorMatchedOcclusion, so every caller that logs a
            /// description also adds a check. The early "unavailable" return leaves the flag
            /// untouched.
            /// </summary>
            internal string DescribeOcclusion()
            {
                var camera = Camera.main;
                if (camera == null || game.Player == null || bossVisual == null || worldUi == null)
                {
                    return "unavailable";
                }
                // The hero focus, viewport margin and occlusion test are the ones the follow
                // camera occlusion samples use.
                var heroFocus = game.Player.transform.position + Vector3.up;
                // The hero counts as on screen only in front of the near clip plane and inside a
                // 5% margin on each viewport edge; a hero at x=0.97 is treated as off screen and
                // so is never reported hidden.
                var hero = camera.WorldToViewportPoint(heroFocus);
                var heroInside = hero.z > camera.nearClipPlane && hero.x > 0.05f && hero.x < 0.95f &&
                    hero.y > 0.05f && hero.y < 0.95f;
                // The short-circuit skips the boss occlusion test for an off-screen hero, which is
                // then always reported visible.
                var heroOccluded = heroInside &&
                    bossVisual.DevelopmentOccludesFocus(camera.transform.position, heroFocus);
                // Cases for the check below: locator off keeps the flag; locator on with the hero
                // hidden and the locator ready keeps it; locator on with the hero visible, or
                // hidden but not yet ready, clears it, and the &= keeps it cleared for the rest of
                // the run.
                var locator = worldUi.LocalHeroOcclusionLocatorActive;
                // The locator may show only while the boss hides the hero, and then it must be
                // ready.
                locatorMatchedOcclusion &= !locator ||
                    (heroOccluded && worldUi.DevelopmentLocalHeroOcclusionLocatorReady);
                // Bool arguments print as True or False, so a typical result is "hero=hidden
                // locator=True".
                return string.Format("hero={0} locator={1}", heroOccluded ? "hidden" : "visible", locator);
            }
        }

        /// <summary>
        /// Six flags choose the optional stages. partyCommandOverlap primes an evade command and
        /// probes ping direction priority. cameraDistanceAb pulls the camera back and yaws it by
        /// ±12°. cameraOrbitSweep orbits the camera. foregroundAb steps the boss body visibility.
        /// followCameraMotion or followOcclusionMotion drives the hero during a sweep. The
        /// coroutine ends in Application.Quit, so it has to be the last work in the process.
        /// </summary>
        private IEnumerator CaptureRiftWardenFloorWarning(
            bool partyCommandOverlap,
            bool cameraDistanceAb,
            bool cameraOrbitSweep,
            bool foregroundAb,
            bool followCameraMotion,
            bool followOcclusionMotion)
        {
            // The scope is created first so its game reference exists before any description; the
            // UI and visual fields are filled once the scene has settled.
            var scope = new CaptureScope();
            scope.game = this;
            var args = Environment.GetCommandLineArgs();
            // The development flag is set only by an exact, case-sensitive match of the whole
            // argument. It adds a 350 ms main-thread block after the floor, mid and late captures,
            // and it is logged as slowCapture.
            var development = Array.Exists(args, argument => string.Equals(
                argument,
                "-ascentFloorWarningRenderCapture",
                StringComparison.Ordinal));
            // Both dimensions default to 0; any value above 0 counts as a request for a capture
            // resolution.
            var captureWidth = DevelopmentCaptureDimension("-ascentCaptureWidth=", 0);
            var captureHeight = DevelopmentCaptureDimension("-ascentCaptureHeight=", 0);
            var captureResolutionRequested = captureWidth > 0 || captureHeight > 0;
            // The resolution is applied only when both sizes are positive. With width=1920 and
            // height=0 the run counts as requested, SetResolution is skipped and resolutionReady
            // later comes out false, so the run fails instead of capturing at the wrong size.
            if (captureResolutionRequested && captureWidth > 0 && captureHeight > 0)
            {
                Screen.SetResolution(captureWidth, captureHeight, FullScreenMode.Windowed);
            }

            // Let the start event, opening objective, and first attack project through the
            // real combat HUD.
            yield return new WaitForSecondsRealtime(3.2f);

            // Read after the 3.2 s wait so the windowed resize has had frames to take effect; the
            // actual screen size must match the request exactly.
            var resolutionReady = !captureResolutionRequested ||
                (captureWidth > 0 && captureHeight > 0 &&
                Screen.width == captureWidth && Screen.height == captureHeight);
            // If several enemies report IsBoss, the last one in enumeration order becomes the
            // boss.
            EnemyAgent boss = null;
            foreach (var current in Enemies)
            {
                if (current == null)
                {
                    continue;
                }
                // Every non-null enemy, the boss included, is made invulnerable; only the non-boss
                // enemies are disabled, so the boss is the only enemy left running.
                current.DevelopmentSetInvulnerable();
                if (current.IsBoss)
                {
                    boss = current;
                }
                else
                {
                    current.enabled = false;
                }
            }
            // With no boss the hold is skipped, and attackReady and most later stages then fail on
            // the null check.
            boss?.DevelopmentHoldTimingProbe();
            // Polls once per frame for up to 8 real seconds, unaffected by timeScale, until the
            // objective text starts with "FLOOR RUPTURE".
            var floorWaitUntil = Time.realtimeSinceStartup + 8f;
            while (!ObjectiveStatus.StartsWith(
                "FLOOR RUPTURE",
                StringComparison.Ordinal) &&
                Time.realtimeSinceStartup < floorWaitUntil)
            {
                yield return null;
            }
            // Re-read after the loop because the loop also ends on timeout; a false result fails
            // the run, but the later stages still run so the log line stays complete.
            var floorStarted = ObjectiveStatus.StartsWith(
                "FLOOR RUPTURE",
                StringComparison.Ordinal);
            if (floorStarted)
            {
                // The sweep timing is primed only once the floor phase has been seen.
                boss?.DevelopmentPrimeBossActionTimingProbe(
                    NetworkEnemyAction.BossPrismSweep);
            }
            // A short real-time pause, then an end-of-frame point, so the readiness checks and the
            // floor capture below see a fully rendered frame.
            yield return new WaitForSecondsRealtime(0.18f);
            yield return new WaitForEndOfFrame();

            if (partyCommandOverlap && Player != null)
            {
                // Primes an Evade command for the local player's role, aimed at the last sweep
                // safe-marker position. The trailing false and 5f go through unchanged.
                DevelopmentPrimePartyCommandHud(
                    NetworkPartyCommandKind.Evade,
                    Player.Role.Id,
                    BossPrismSweepSafeMarker.LastSafePosition,
                    false,
                    5f);
                // One frame for the HUD to take the command, then end of frame; nothing yields
                // between here and the floor ReadPixels, so the capture reads this frame.
                yield return null;
                yield return new WaitForEndOfFrame();
            }

            // FindFirstObjectByType returns null when no object exists, which is why every later
            // use of worldUi and runtimeUi is null-checked.
            scope.worldUi = FindFirstObjectByType<AscentWorldUi>();
            var runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            // Grouping alone is not enough: the combat status text must also fit, and the fit
            // diagnostic is discarded.
            var waveGrouped = runtimeUi != null && runtimeUi.DevelopmentWardenWaveReadoutGrouped &&
                runtimeUi.DevelopmentCombatStatusTextFits(out _);
            var waveLayout = runtimeUi?.DevelopmentWaveReadoutLayout;
            var coreStatusReadable = runtimeUi != null && runtimeUi.DevelopmentCoreStatusReadable;
            var guideReadable = runtimeUi != null && runtimeUi.DevelopmentCombatGuideReadable;
            // The diagnostic keeps "ui-missing" only when runtimeUi is null, because the &&
            // short-circuit then skips the out call; otherwise the call overwrites it.
            var guideProfileDiagnostic = "ui-missing";
            var guideProfilesReadable = runtimeUi != null &&
                runtimeUi.DevelopmentCompactCombatGuideProfilesReadable(out guideProfileDiagnostic);
            var ping = FindFirstObjectByType<TacticalWorldPing>();
            // Passes trivially without the overlap flag. Otherwise the command must still have
            // time left, the evade HUD must be grouped and fit, the encounter HUD must be
            // separated, and a ping must exist with outline ground rings and its direction
            // suppressed for the sweep safe marker.
            var partyCommandReady = !partyCommandOverlap ||
                (PartyCommandRemaining > 0f && runtimeUi != null &&
                runtimeUi.DevelopmentEvadeCommandGrouped &&
                runtimeUi.DevelopmentCombatStatusTextFits(out _) &&
                scope.worldUi != null &&
                scope.worldUi.DevelopmentEncounterHudSeparated(out _) &&
                ping != null && ping.GroundRingsAreOutlines &&
                ping.DirectionSuppressedForSweepSafeMarker);
            // The objective panel must show the very text in ObjectiveStatus (string == compares
            // by value), that text must still be in the floor phase, and the Korean layout must be
            // ready.
            var objectiveReady = scope.worldUi != null &&
                scope.worldUi.DevelopmentObjectivePanelActive &&
                scope.worldUi.DevelopmentPresentedObjectiveSource ==
                    ObjectiveStatus &&
                ObjectiveStatus.StartsWith(
                    "FLOOR RUPTURE",
                    StringComparison.Ordinal) &&
                scope.worldUi.DevelopmentObjectiveKoreanLayoutReady(out _);
            // Needs the boss in phase 2 warning of a prism sweep, the boss HUD, attack warning and
            // world guidance active, a separated announcement, and at least five active attack
            // telegraphs.
            var attackReady =
                boss != null &&
                boss.BossPhase == 2 &&
                boss.CurrentWarningAction ==
                    NetworkEnemyAction.BossPrismSweep &&
                scope.worldUi != null &&
                scope.worldUi.BossCombatHudReady &&
                scope.worldUi.BossAttackWarningActive &&
                scope.worldUi.BossPrismSweepWorldGuidanceActive &&
                scope.worldUi.DevelopmentAttackAnnouncementSeparated(out _) &&
                EnemyAttackTelegraph.ActiveCount >= 5;
            scope.bossVisual = boss == null ? null : boss.GetComponent<EnemyVisual>();
            // Reset immediately before the first description call so that only checks from here on
            // count.
            scope.locatorMatchedOcclusion = true;
            // A method-group delegate bound to the scope, so each call reads the scope's current
            // fields rather than values copied now.
            Func<string> occlusion = scope.DescribeOcclusion;
            // Without a graphics device no pixels can be read, so every capture is skipped, its
            // path holds the text not-captured-null-graphics and the file-exists checks are
            // bypassed through nullGraphics.
            var nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            var floorCapturePath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                var previousTimeScale = Time.timeScale;
                // Scaled time is frozen during the capture; realtime waits still run. The finally
                // block puts the old value back when the block is left, including by exception.
                Time.timeScale = 0f;
                try
                {
                    var directory = Path.Combine(
                        Application.persistentDataPath,
                        "CombatCaptures");
                    // CreateDirectory does nothing when the folder exists; the later captures rely
                    // on this call having created it, and they run under the same graphics
                    // condition.
                    Directory.CreateDirectory(directory);
                    floorCapturePath = Path.Combine(
                        directory,
                        "RiftWardenFloorAndSweepWarning.png");
                    // A full-screen RGB24 texture without mipmaps, sized to the current screen so
                    // the read rectangle matches it exactly.
                    var capture = new Texture2D(
                        Screen.width,
                        Screen.height,
                        TextureFormat.RGB24,
                        false);
                    // ReadPixels copies from the active render target; it runs in the end-of-frame
                    // step reached by the last WaitForEndOfFrame, because nothing has yielded
                    // since.
                    capture.ReadPixels(
                        new Rect(0f, 0f, Screen.width, Screen.height),
                        0,
                        0,
                        false);
                    // Uploads the read pixels and keeps the texture readable for PNG encoding.
                    capture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    // The fixed file name means each run overwrites the previous floor capture.
                    File.WriteAllBytes(floorCapturePath, capture.EncodeToPNG());
                    // Each capture allocates a full-screen texture, so it is destroyed right after
                    // encoding; the same pattern is repeated for every capture below.
                    Destroy(capture);
                    if (development)
                    {
                        // Blocks the main thread for 350 ms, only in development mode, which adds
                        // wall-clock time between frames while scaled time is frozen.
                        System.Threading.Thread.Sleep(350);
                    }
                    // Yields inside the try, so timeScale stays at 0 until one more end-of-frame
                    // has passed.
                    yield return new WaitForEndOfFrame();
                }
                finally
                {
                    Time.timeScale = previousTimeScale;
                }
            }

            // Without overlap this passes; with overlap it starts true only if a ping exists and
            // at least one safe marker is active, and the probe below can then clear it.
            var directionPriorityStable = !partyCommandOverlap ||
                (ping != null && BossPrismSweepSafeMarker.ActiveCount > 0);
            // Moves the ping along +x from the last safe position, keeping its height: suppressed
            // at 1.48, not at 1.82, suppressed again at 1.2. The check passes only if the
            // suppression edge lies between 1.48 and 1.82 units on that axis.
            if (partyCommandOverlap && ping != null &&
                BossPrismSweepSafeMarker.ActiveCount > 0)
            {
                var pingPosition = ping.transform.position;
                var safePosition = BossPrismSweepSafeMarker.LastSafePosition;
                ping.transform.position =
                    new Vector3(safePosition.x + 1.48f, pingPosition.y, safePosition.z);
                // One frame for the ping to re-evaluate its suppression at the new position.
                yield return null;
                directionPriorityStable &= ping.DirectionSuppressedForSweepSafeMarker;
                ping.transform.position =
                    new Vector3(safePosition.x + 1.82f, pingPosition.y, safePosition.z);
                yield return null;
                directionPriorityStable &= !ping.DirectionSuppressedForSweepSafeMarker;
                ping.transform.position =
                    new Vector3(safePosition.x + 1.2f, pingPosition.y, safePosition.z);
                yield return null;
                directionPriorityStable &= ping.DirectionSuppressedForSweepSafeMarker;
                // The original position is restored, and suppression must still hold there at end
                // of frame.
                ping.transform.position = pingPosition;
                yield return new WaitForEndOfFrame();
                directionPriorityStable &= ping.DirectionSuppressedForSweepSafeMarker;
            }
            // Without the overlap stage an end-of-frame wait is taken here; with it, the probe
            // above ends on one whenever it runs.
            if (!partyCommandOverlap)
            {
                yield return new WaitForEndOfFrame();
            }

            // Baseline status and occlusion for the log; the occlusion call also adds one locator
            // check.
            var statusBefore = ObjectiveStatus;
            var occlusionBefore = occlusion();
            var midLatePassed = true;
            // Index 0 holds the mid sample and index 1 the late sample in all three arrays.
            var statuses = new string[2];
            var capturePaths = new string[2];
            var occlusions = new string[2];
            for (var sample = 0; sample < 2; sample++)
            {
                // Waits 0.33 real seconds before the mid sample and 0.22 before the late one, plus
                // an end-of-frame point each time for the capture.
                yield return new WaitForSecondsRealtime(sample == 0 ? 0.33f : 0.22f);
                yield return new WaitForEndOfFrame();

                if (sample == 1)
                {
                    // The late sample waits up to 0.35 real seconds more for the objective to
                    // leave the floor phase.
                    var objectiveWaitUntil = Time.realtimeSinceStartup + 0.35f;
                    while (ObjectiveStatus.StartsWith(
                        "FLOOR RUPTURE",
                        StringComparison.Ordinal) &&
                        Time.realtimeSinceStartup < objectiveWaitUntil)
                    {
                        yield return null;
                    }
                    yield return new WaitForEndOfFrame();
                }

                statuses[sample] = ObjectiveStatus;
                occlusions[sample] = occlusion();
                // The mid sample expects the floor objective panel as for objectiveReady. The late
                // sample expects the panel hidden and the status moved on to "TRACK AND DEFEAT".
                var objectiveSampleReady =
                    sample == 0
                        ? scope.worldUi != null &&
                        scope.worldUi.DevelopmentObjectivePanelActive &&
                        scope.worldUi.DevelopmentPresentedObjectiveSource ==
                            ObjectiveStatus &&
                        ObjectiveStatus.StartsWith(
                            "FLOOR RUPTURE",
                            StringComparison.Ordinal) &&
                        scope.worldUi.DevelopmentObjectiveKoreanLayoutReady(out _)
                        : scope.worldUi != null &&
                        !scope.worldUi.DevelopmentObjectivePanelActive &&
                        ObjectiveStatus.StartsWith(
                            "TRACK AND DEFEAT",
                            StringComparison.Ordinal);
                // The telegraph count must be exactly 5 at mid and exactly 4 at late; a stray or
                // missing telegraph fails the sample.
                var attackSampleReady =
                    boss != null &&
                    boss.CurrentWarningAction ==
                        NetworkEnemyAction.BossPrismSweep &&
                    scope.worldUi != null &&
                    scope.worldUi.BossAttackWarningActive &&
                    scope.worldUi.BossPrismSweepWorldGuidanceActive &&
                    scope.worldUi.DevelopmentAttackAnnouncementSeparated(out _) &&
                    EnemyAttackTelegraph.ActiveCount ==
                        (sample == 0 ? 5 : 4);
                capturePaths[sample] = "not-captured-null-graphics";
                if (!nullGraphics)
                {
                    var previousTimeScale = Time.timeScale;
                    Time.timeScale = 0f;
                    try
                    {
                        // Writes into the folder created by the floor capture, with fixed Mid and
                        // Late file names.
                        capturePaths[sample] = Path.Combine(
                            Application.persistentDataPath,
                            "CombatCaptures",
                            sample == 0
                                ? "RiftWardenFloorAndSweepWarningMid.png"
                                : "RiftWardenFloorAndSweepWarningLate.png");
                        var capture = new Texture2D(
                            Screen.width,
                            Screen.height,
                            TextureFormat.RGB24,
                            false);
                        capture.ReadPixels(
                            new Rect(0f, 0f, Screen.width, Screen.height),
                            0,
                            0,
                            false);
                        capture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                        File.WriteAllBytes(capturePaths[sample], capture.EncodeToPNG());
                        Destroy(capture);
                        if (development)
                        {
                            System.Threading.Thread.Sleep(350);
                        }
                        yield return new WaitForEndOfFrame();
                    }
                    finally
                    {
                        Time.timeScale = previousTimeScale;
                    }
                }

                // A sample fails if either check fails or, with graphics present, its PNG is
                // missing.
                midLatePassed &= objectiveSampleReady && attackSampleReady &&
                    (nullGraphics || File.Exists(capturePaths[sample]));
            }

            var directionPriorityRestored = true;
            if (partyCommandOverlap)
            {
                // Waits up to 2.5 real seconds for every sweep safe marker to disappear, then one
                // more frame so the ping can drop its suppression, which must then be off.
                var markerWaitUntil = Time.realtimeSinceStartup + 2.5f;
                while (BossPrismSweepSafeMarker.ActiveCount > 0 &&
                    Time.realtimeSinceStartup < markerWaitUntil)
                {
                    yield return null;
                }
                yield return null;
                directionPriorityRestored = BossPrismSweepSafeMarker.ActiveCount == 0 &&
                    ping != null && !ping.DirectionSuppressedForSweepSafeMarker;
            }

            var cameraAbPassed = true;
            // Stays "not-requested" when the stage is skipped, including when it was requested but
            // graphics are null.
            var cameraAbSamples = "not-requested";
            if (cameraDistanceAb && !nullGraphics)
            {
                var camera = Camera.main;
                var followCamera = camera == null ? null : camera.GetComponent<FollowCamera>();
                // A missing camera, FollowCamera or player fails the stage at once without taking
                // any samples.
                cameraAbPassed = camera != null && followCamera != null && Player != null;
                if (cameraAbPassed)
                {
                    // The pose is saved and FollowCamera disabled so the manual placement is not
                    // overridden; both, and timeScale, are put back after the yaw loop, not in a
                    // finally.
                    var basePosition = camera.transform.position;
                    var baseRotation = camera.transform.rotation;
                    var previousTimeScale = Time.timeScale;
                    followCamera.enabled = false;
                    Time.timeScale = 0f;
                    var samples = new string[4];
                    for (var distanceIndex = 0; distanceIndex < 2; distanceIndex++)
                    {
                        // Moves the camera back along its own forward axis by 2 and then 4 units.
                        // With identity rotation and a base at (0,5,-8), back=4 gives (0,5,-12).
                        var back = distanceIndex == 0 ? 2f : 4f;
                        camera.transform.SetPositionAndRotation(
                            basePosition - baseRotation * Vector3.forward * back,
                            baseRotation);
                        // The occlusion visibility helper is given the new camera position before
                        // the frame is rendered.
                        CameraOcclusionVisibility.Refresh(camera.transform.position);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        // Both the safe point, raised 0.12, and the hero at 1.2 must be in front
                        // of the camera and inside the 5% margin for the shot to count as framed.
                        var safe = camera.WorldToViewportPoint(
                            BossPrismSweepSafeMarker.LastSafePosition +
                            Vector3.up * 0.12f);
                        var hero = camera.WorldToViewportPoint(
                            Player.transform.position + Vector3.up * 1.2f);
                        var framed =
                            safe.z > 0f &&
                            safe.x > 0.05f && safe.x < 0.95f &&
                            safe.y > 0.05f && safe.y < 0.95f &&
                            hero.z > 0f &&
                            hero.x > 0.05f && hero.x < 0.95f &&
                            hero.y > 0.05f && hero.y < 0.95f;
                        // The "0" format gives RiftWardenSweepCameraBack2.png and
                        // RiftWardenSweepCameraBack4.png.
                        var path = Path.Combine(
                            Application.persistentDataPath,
                            "CombatCaptures",
                            string.Format("RiftWardenSweepCameraBack{0:0}.png", back));
                        var capture = new Texture2D(
                            Screen.width,
                            Screen.height,
                            TextureFormat.RGB24,
                            false);
                        capture.ReadPixels(
                            new Rect(0f, 0f, Screen.width, Screen.height),
                            0,
                            0,
                            false);
                        capture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                        File.WriteAllBytes(path, capture.EncodeToPNG());
                        Destroy(capture);
                        // Samples 0 and 1 hold the distance shots; each occlusion() call here also
                        // adds a locator check.
                        samples[distanceIndex] = string.Format(
                            "back={0:0}m framed={1} safe={2:0.00}/{3:0.00} hero={4:0.00}/{5:0.00} occlusion={6} path={7}",
                            back,
                            framed,
                            safe.x,
                            safe.y,
                            hero.x,
                            hero.y,
                            occlusion(),
                            path);
                        cameraAbPassed &= framed && File.Exists(path);
                    }
                    for (var yawIndex = 0; yawIndex < 2; yawIndex++)
                    {
                        // Rotating both the offset from the pivot and the camera rotation by the
                        // same yaw orbits the camera around a point 0.8 above the hero, keeping
                        // the pivot at the same place in view.
                        var yaw = yawIndex == 0 ? -12f : 12f;
                        var orbital = Quaternion.Euler(0f, yaw, 0f);
                        var pivot = Player.transform.position + Vector3.up * 0.8f;
                        camera.transform.SetPositionAndRotation(
                            pivot + orbital * (basePosition - pivot),
                            orbital * baseRotation);
                        CameraOcclusionVisibility.Refresh(camera.transform.position);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var safe = camera.WorldToViewportPoint(
                            BossPrismSweepSafeMarker.LastSafePosition +
                            Vector3.up * 0.12f);
                        var hero = camera.WorldToViewportPoint(
                            Player.transform.position + Vector3.up * 1.2f);
                        var framed =
                            safe.z > 0f &&
                            safe.x > 0.05f && safe.x < 0.95f &&
                            safe.y > 0.05f && safe.y < 0.95f &&
                            hero.z > 0f &&
                            hero.x > 0.05f && hero.x < 0.95f &&
                            hero.y > 0.05f && hero.y < 0.95f;
                        // The "+0;-0" format gives RiftWardenSweepCameraYaw-12.png and
                        // RiftWardenSweepCameraYaw+12.png.
                        var path = Path.Combine(
                            Application.persistentDataPath,
                            "CombatCaptures",
                            string.Format("RiftWardenSweepCameraYaw{0:+0;-0}.png", yaw));
                        var capture = new Texture2D(
                            Screen.width,
                            Screen.height,
                            TextureFormat.RGB24,
                            false);
                        capture.ReadPixels(
                            new Rect(0f, 0f, Screen.width, Screen.height),
                            0,
                            0,
                            false);
                        capture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                        File.WriteAllBytes(path, capture.EncodeToPNG());
                        Destroy(capture);
                        // Yaw samples go into slots 2 and 3 after the two distance samples.
                        samples[yawIndex + 2] = string.Format(
                            "yaw={0:+0;-0}deg framed={1} safe={2:0.00}/{3:0.00} hero={4:0.00}/{5:0.00} occlusion={6} path={7}",
                            yaw,
                            framed,
                            safe.x,
                            safe.y,
                            hero.x,
                            hero.y,
                            occlusion(),
                            path);
                        cameraAbPassed &= framed && File.Exists(path);
                    }
                    // Restores the saved pose, FollowCamera and timeScale before the next stage
                    // reads the camera.
                    camera.transform.SetPositionAndRotation(basePosition, baseRotation);
                    followCamera.enabled = true;
                    Time.timeScale = previousTimeScale;
                    cameraAbSamples = string.Join(" | ", samples);
                }
            }

            var foregroundPassed = true;
            var foregroundSamples = "not-requested";
            var orbitPassed = true;
            var orbitSamples = "not-requested";
            if (cameraOrbitSweep && !nullGraphics)
            {
                var camera = Camera.main;
                var followCamera = camera == null ? null : camera.GetComponent<FollowCamera>();
                // The orbit also needs the sweep world guidance active at the start; without it no
                // orbit is run and the stage fails.
                orbitPassed =
                    camera != null && followCamera != null && Player != null &&
                    scope.bossVisual != null && scope.worldUi != null &&
                    scope.worldUi.BossPrismSweepWorldGuidanceActive;
                if (orbitPassed)
                {
                    var basePosition = camera.transform.position;
                    var baseRotation = camera.transform.rotation;
                    var previousTimeScale = Time.timeScale;
                    followCamera.enabled = false;
                    Time.timeScale = 0f;
                    // The pivot is computed once; with timeScale at 0 the hero stays put for the
                    // whole orbit.
                    var pivot = Player.transform.position + Vector3.up * 0.8f;
                    var samples = new List<string>();
                    var framedCount = 0;
                    var blockedCount = 0;
                    var captureCount = 0;
                    // int.MinValue marks "not seen yet" for both transition yaws.
                    var firstBlockedYaw = int.MinValue;
                    var firstClearYaw = int.MinValue;
                    // Steps from -180 to 165 in 15° steps, which gives the 24 positions reported
                    // as "/24" in the summary.
                    for (var yaw = -180; yaw < 180; yaw += 15)
                    {
                        var orbital = Quaternion.Euler(0f, yaw, 0f);
                        camera.transform.SetPositionAndRotation(
                            pivot + orbital * (basePosition - pivot),
                            orbital * baseRotation);
                        CameraOcclusionVisibility.Refresh(camera.transform.position);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var safeFocus =
                            BossPrismSweepSafeMarker.LastSafePosition +
                            Vector3.up * 0.12f;
                        var safe = camera.WorldToViewportPoint(safeFocus);
                        var inside =
                            safe.z > 0f &&
                            safe.x > 0.05f &&
                            safe.x < 0.95f &&
                            safe.y > 0.05f &&
                            safe.y < 0.95f;
                        // Blocked is tested only for a safe point inside the view, so an
                        // off-screen safe point is never counted as blocked.
                        var blocked =
                            inside &&
                            scope.bossVisual.DevelopmentOccludesFocus(
                                camera.transform.position,
                                safeFocus);
                        // The hint counts as shown when the warning text contains the safe-point
                        // direction prefix.
                        var hint = scope.worldUi.BossAttackWarningText.Contains("안전 지점 방향:");
                        var layoutSeparated =
                            scope.worldUi.DevelopmentAttackAnnouncementSeparated(out var layoutOverlap);
                        // Each yaw must either see the safe point unblocked or show the hint, and
                        // it must keep the announcement layout separated; one yaw with the point
                        // off screen and no hint fails the orbit.
                        orbitPassed &= ((inside && !blocked) || hint) && layoutSeparated;
                        if (inside)
                        {
                            framedCount++;
                        }
                        if (blocked)
                        {
                            blockedCount++;
                            if (firstBlockedYaw == int.MinValue)
                            {
                                firstBlockedYaw = yaw;
                            }
                        }
                        else if (inside &&
                            (firstBlockedYaw == int.MinValue || firstClearYaw == int.MinValue))
                        {
                            firstClearYaw = yaw;
                        }
                        var capturePath = string.Empty;
                        // At most five blocked yaws are captured, named with a signed three-digit
                        // yaw such as RiftWardenSweepOrbit-150.png or
                        // RiftWardenSweepOrbit+015.png.
                        if (blocked && captureCount < 5)
                        {
                            capturePath = Path.Combine(
                                Application.persistentDataPath,
                                "CombatCaptures",
                                string.Format("RiftWardenSweepOrbit{0:+000;-000}.png", yaw));
                            var capture = new Texture2D(
                                Screen.width,
                                Screen.height,
                                TextureFormat.RGB24,
                                false);
                            capture.ReadPixels(
                                new Rect(0f, 0f, Screen.width, Screen.height),
                                0,
                                0,
                                false);
                            capture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                            File.WriteAllBytes(capturePath, capture.EncodeToPNG());
                            Destroy(capture);
                            captureCount++;
                            orbitPassed &= File.Exists(capturePath);
                        }
                        // Per-yaw entry: yaw, inside, blocked, hint, layout result and overlap,
                        // safe viewport position, and the capture path, which is empty when
                        // nothing was captured.
                        samples.Add(string.Format(
                            "{0:+0;-0}:{1}/{2}/hint={3}/layout={4},{5}@{6:0.00},{7:0.00}:{8}",
                            yaw,
                            inside,
                            blocked,
                            hint,
                            layoutSeparated,
                            layoutOverlap,
                            safe.x,
                            safe.y,
                            capturePath));
                    }
                    // Needs both a blocked and a clear yaw; an orbit that never blocks or never
                    // clears fails the transition.
                    var transitionPassed =
                        firstBlockedYaw != int.MinValue &&
                        firstClearYaw != int.MinValue;
                    var transitions = new List<string>();
                    if (transitionPassed)
                    {
                        // Eight probes alternate between the blocked yaw (even) and the clear yaw
                        // (odd), one rendered frame each; the hint must stay shown and the layout
                        // separated on every probe, even at the clear yaw.
                        for (var probe = 0; probe < 8; probe++)
                        {
                            var probeYaw = probe % 2 == 0 ? firstBlockedYaw : firstClearYaw;
                            var orbital = Quaternion.Euler(0f, probeYaw, 0f);
                            camera.transform.SetPositionAndRotation(
                                pivot + orbital * (basePosition - pivot),
                                orbital * baseRotation);
                            CameraOcclusionVisibility.Refresh(camera.transform.position);
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            var hint = scope.worldUi.BossAttackWarningText.Contains("안전 지점 방향:");
                            var separated = scope.worldUi.DevelopmentAttackAnnouncementSeparated(out _);
                            transitionPassed &= hint && separated;
                            transitions.Add(string.Format(
                                "{0:+0;-0}:{1}/{2}",
                                probeYaw,
                                hint,
                                separated));
                        }
                        // Parks the camera at the clear yaw for 0.22 real seconds; by then the
                        // hint must be gone and the layout still separated.
                        var recovered = Quaternion.Euler(0f, firstClearYaw, 0f);
                        camera.transform.SetPositionAndRotation(
                            pivot + recovered * (basePosition - pivot),
                            recovered * baseRotation);
                        CameraOcclusionVisibility.Refresh(camera.transform.position);
                        yield return new WaitForSecondsRealtime(0.22f);
                        yield return new WaitForEndOfFrame();
                        var released =
                            !scope.worldUi.BossAttackWarningText.Contains("안전 지점 방향:");
                        transitionPassed &= released &&
                            scope.worldUi.DevelopmentAttackAnnouncementSeparated(out _);
                        transitions.Add(string.Format("released={0}", released));
                    }
                    camera.transform.SetPositionAndRotation(basePosition, baseRotation);
                    followCamera.enabled = true;
                    Time.timeScale = previousTimeScale;
                    // At least one yaw must have framed the safe point, on top of the transition
                    // result.
                    orbitPassed &= framedCount > 0 && transitionPassed;
                    // Summary of framed and blocked counts, captures, transition probes and every
                    // per-yaw sample.
                    orbitSamples = string.Format(
                        "framed={0}/24 blocked={1} captures={2} transition={3}:{4} samples={5}",
                        framedCount,
                        blockedCount,
                        captureCount,
                        transitionPassed,
                        string.Join(",", transitions),
                        string.Join("|", samples));
                }
            }

            // Runs after the orbit stage has restored the camera pose and FollowCamera.
            if (foregroundAb && !nullGraphics)
            {
                var camera = Camera.main;
                var followCamera = camera == null ? null : camera.GetComponent<FollowCamera>();
                foregroundPassed = camera != null && followCamera != null && scope.bossVisual != null;
                if (foregroundPassed)
                {
                    var previousTimeScale = Time.timeScale;
                    followCamera.enabled = false;
                    Time.timeScale = 0f;
                    var bodySamples = new string[3];
                    for (var body = 0; body < bodySamples.Length; body++)
                    {
                        // Body visibility steps through 1, 0.65 and 0.35; each step needs an
                        // opaque core shell and an active attack cue.
                        var visibility = body == 0 ? 1f : body == 1 ? 0.65f : 0.35f;
                        // Returns whether the core shell stays opaque at this visibility; the
                        // surface count comes back for the log only.
                        var coreShellOpaque =
                            scope.bossVisual.DevelopmentSetWardenForegroundBodyVisibility(
                                visibility,
                                out var surfaces);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var attackCue =
                            scope.worldUi != null &&
                            scope.worldUi.BossAttackWarningActive &&
                            scope.worldUi.BossPrismSweepWorldGuidanceActive;
                        var path = Path.Combine(
                            Application.persistentDataPath,
                            "CombatCaptures",
                            string.Format("RiftWardenSweepForeground{0:0.00}.png", visibility));
                        var capture = new Texture2D(
                            Screen.width,
                            Screen.height,
                            TextureFormat.RGB24,
                            false);
                        capture.ReadPixels(
                            new Rect(0f, 0f, Screen.width, Screen.height),
                            0,
                            0,
                            false);
                        capture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                        File.WriteAllBytes(path, capture.EncodeToPNG());
                        Destroy(capture);
                        bodySamples[body] = string.Format(
                            "body={0:0.00} surfaces={1} coreShellOpaque={2} attackCue={3} occlusion={4} path={5}",
                            visibility,
                            surfaces,
                            coreShellOpaque,
                            attackCue,
                            occlusion(),
                            path);
                        foregroundPassed &=
                            coreShellOpaque &&
                            attackCue &&
                            File.Exists(path);
                    }
                    // Body visibility goes back to 1 after the loop; the returned flag is not
                    // used.
                    scope.bossVisual.DevelopmentSetWardenForegroundBodyVisibility(1f, out _);
                    followCamera.enabled = true;
                    Time.timeScale = previousTimeScale;
                    foregroundSamples = string.Join(" | ", bodySamples);
                }
            }

            var followMotionPassed = true;
            var followMotionSamples = "not-requested";
            if ((followCameraMotion || followOcclusionMotion) && !nullGraphics)
            {
                var camera = Camera.main;
                var followCamera = camera == null ? null : camera.GetComponent<FollowCamera>();
                // Also requires FollowCamera to be enabled, so an earlier stage that failed to
                // re-enable it fails this one.
                followMotionPassed =
                    boss != null &&
                    scope.bossVisual != null &&
                    Player != null &&
                    scope.worldUi != null &&
                    camera != null &&
                    followCamera != null &&
                    followCamera.enabled;
                if (followMotionPassed)
                {
                    // Re-primes the sweep so the motion run starts from a fresh sweep warning.
                    boss.DevelopmentPrimeBossActionTimingProbe(
                        NetworkEnemyAction.BossPrismSweep);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Without occlusion mode there is nothing to prove, so this starts true.
                    var sweepLockProven = !followOcclusionMotion;
                    var orbitChecks = 0;
                    var candidates = "not-requested";
                    if (followOcclusionMotion)
                    {
                        var previousTimeScale = Time.timeScale;
                        Time.timeScale = 0f;
                        // Hero offsets on the XZ plane from the prism center: (0,4), (±1.5,4),
                        // (±4,0) and (0,-4), tried in order.
                        var forwardPassingGeometries = new[]
                        {
                            new Vector2(0f, 4f),
                            new Vector2(-1.5f, 4f),
                            new Vector2(1.5f, 4f),
                            new Vector2(-4f, 0f),
                            new Vector2(4f, 0f),
                            new Vector2(0f, -4f)
                        };
                        var candidateSamples = new List<string>();
                        try
                        {
                            foreach (var forward in forwardPassingGeometries)
                            {
                                var heroPosition = boss.CurrentPrismCenter +
                                    new Vector3(forward.x, 0f, forward.y);
                                // Keeps the hero's current height and moves only on the XZ plane.
                                heroPosition.y = Player.transform.position.y;
                                Player.transform.position = heroPosition;
                                // Scaled time is frozen, but the real-time wait still gives 0.32 s
                                // of frames for the marker and HUD to follow the new hero
                                // position.
                                yield return new WaitForSecondsRealtime(0.32f);
                                yield return new WaitForEndOfFrame();
                                orbitChecks++;
                                var safeFocus =
                                    BossPrismSweepSafeMarker.LastSafePosition +
                                    Vector3.up * 0.12f;
                                var safe = camera.WorldToViewportPoint(safeFocus);
                                var inside =
                                    safe.z > camera.nearClipPlane &&
                                    safe.x > 0.05f &&
                                    safe.x < 0.95f &&
                                    safe.y > 0.05f &&
                                    safe.y < 0.95f;
                                var hidden =
                                    inside &&
                                    scope.bossVisual.DevelopmentOccludesFocus(
                                        camera.transform.position,
                                        safeFocus);
                                var hint =
                                    scope.worldUi.BossAttackWarningText.Contains(
                                        "안전 지점 방향:");
                                candidateSamples.Add(string.Format(
                                    "{0:0.0},{1:0.0}:inside={2}/hidden={3}/hint={4}/warning={5}/action={6}/distance={7:0.0}",
                                    forward.x,
                                    forward.y,
                                    inside,
                                    hidden,
                                    hint,
                                    scope.worldUi.BossAttackWarningActive,
                                    boss.CurrentWarningAction,
                                    BossPrismSweepSafeMarker.LastArrivalDistance));
                                // Stops at the first offset where the safe point is hidden by the
                                // boss and the arrival distance is above 1.4; if none qualifies,
                                // the proof fails.
                                if (hidden &&
                                    BossPrismSweepSafeMarker.LastArrivalDistance > 1.4f)
                                {
                                    sweepLockProven = true;
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            Time.timeScale = previousTimeScale;
                        }
                        candidates = string.Join("|", candidateSamples);
                        // Holds and then re-primes the sweep so a fresh safe marker is placed from
                        // the chosen hero position; that fresh point must be hidden and show the
                        // hint. Unlike the candidate loop, it is not first checked for being in
                        // view.
                        boss.DevelopmentHoldTimingProbe();
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        boss.DevelopmentPrimeBossActionTimingProbe(
                            NetworkEnemyAction.BossPrismSweep);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var fresh =
                            BossPrismSweepSafeMarker.LastSafePosition +
                            Vector3.up * 0.12f;
                        var freshHidden =
                            scope.bossVisual.DevelopmentOccludesFocus(
                                camera.transform.position,
                                fresh);
                        var freshHint =
                            scope.worldUi.BossAttackWarningText.Contains(
                                "안전 지점 방향:");
                        candidates += string.Format(
                            "|fresh:hidden={0}/hint={1}/arrival={2}/lost={3}/distance={4:0.0}",
                            freshHidden,
                            freshHint,
                            scope.worldUi.BossPrismSweepArrivalHudActive,
                            scope.worldUi.BossPrismSweepSafetyLostHudActive,
                            BossPrismSweepSafeMarker.LastArrivalDistance);
                        sweepLockProven =
                            sweepLockProven && freshHidden && freshHint;
                    }

                    var playerBefore = Player.transform.position;
                    var cameraBefore = camera.transform.position;
                    // Direction from the hero to the safe point on the XZ plane. If they are under
                    // 0.5 apart (squared length below 0.25), +x is used; e.g. 0.3 apart gives
                    // 0.09, so Vector3.right.
                    var sweepDirection = BossPrismSweepSafeMarker.LastSafePosition - playerBefore;
                    sweepDirection.y = 0f;
                    if (sweepDirection.sqrMagnitude < 0.25f)
                    {
                        sweepDirection = Vector3.right;
                    }
                    sweepDirection.Normalize();
                    var frames = 0;
                    var warningFrames = 0;
                    var safeHidden = 0;
                    var safeHiddenBeforeArrival = 0;
                    var hintFrames = 0;
                    var arrivalFrames = 0;
                    var layoutFailures = 0;
                    var instructionFailures = 0;
                    var heroHidden = 0;
                    var locatorFrames = 0;
                    var preArrivalHeroHidden = 0;
                    var preArrivalHeroLocated = 0;
                    var locatorFailures = 0;
                    // This argument switches off the pre-arrival locator, which reverses the
                    // locator failure rule and renames the hidden-motion capture.
                    var preArrivalLocatorDisabled = Array.IndexOf(
                        Environment.GetCommandLineArgs(),
                        "-ascentLocalHeroOcclusionLocatorOff") >= 0;
                    var maximumProjectionLag = 0f;
                    var projectionSamples = 0;
                    var capturedHiddenAttackMotion = false;
                    var hiddenMotionCapture =
                        Path.Combine(
                            Application.persistentDataPath,
                            "CombatCaptures",
                            preArrivalLocatorDisabled
                                ? "RiftWardenFollowCameraOccludedLocatorOff.png"
                                : "RiftWardenFollowCameraOccluded.png");
                    // Input is the normalized XZ direction; the finally block always zeroes it,
                    // even if the coroutine is left early.
                    Player.SetVirtualMove(new Vector2(sweepDirection.x, sweepDirection.z));
                    // Runs for at most 0.45 real seconds or 60 frames, whichever comes first, with
                    // timeScale back at its earlier value so the hero moves.
                    var motionUntil = Time.realtimeSinceStartup + 0.45f;
                    try
                    {
                        while (Time.realtimeSinceStartup < motionUntil && frames < 60)
                        {
                            yield return new WaitForEndOfFrame();
                            frames++;
                            // A projection sample counts only when the UI projected in this very
                            // frame; the lag is the gap between the camera position the UI used
                            // and the actual camera position.
                            if (scope.worldUi.DevelopmentProjectionCameraFrame ==
                                Time.frameCount)
                            {
                                projectionSamples++;
                                maximumProjectionLag = Mathf.Max(
                                    maximumProjectionLag,
                                    Vector3.Distance(
                                        scope.worldUi.DevelopmentProjectionCameraPosition,
                                        camera.transform.position));
                            }
                            // Frames without an attack warning still count toward frames and
                            // projection samples but skip the other checks.
                            if (!scope.worldUi.BossAttackWarningActive)
                            {
                                continue;
                            }
                            warningFrames++;
                            if (!scope.worldUi.DevelopmentAttackAnnouncementSeparated(
                                out _))
                            {
                                layoutFailures++;
                            }
                            var arrival =
                                scope.worldUi.BossPrismSweepArrivalHudActive;
                            if (arrival)
                            {
                                arrivalFrames++;
                                // Frames that show the arrival HUD also need the sweep guidance
                                // ready, and a failure counts as a layout failure.
                                if (!scope.worldUi.DevelopmentSweepGuidanceReady(true))
                                {
                                    layoutFailures++;
                                }
                            }
                            // The instruction must be ready for the current arrival state on every
                            // warning frame; false and null go through unchanged.
                            if (!scope.worldUi.DevelopmentSweepAttackInstructionReady(
                                arrival,
                                false,
                                null))
                            {
                                instructionFailures++;
                            }
                            // Same hero focus and 5% margin as DescribeOcclusion, but counted here
                            // instead of folded into the scope flag.
                            var heroFocus =
                                Player.transform.position + Vector3.up;
                            var hero = camera.WorldToViewportPoint(heroFocus);
                            var heroInside =
                                hero.z > camera.nearClipPlane &&
                                hero.x > 0.05f &&
                                hero.x < 0.95f &&
                                hero.y > 0.05f &&
                                hero.y < 0.95f;
                            var heroOccluded =
                                heroInside &&
                                scope.bossVisual.DevelopmentOccludesFocus(
                                    camera.transform.position,
                                    heroFocus);
                            if (heroOccluded)
                            {
                                heroHidden++;
                            }
                            if (scope.worldUi.LocalHeroOcclusionLocatorActive)
                            {
                                locatorFrames++;
                            }
                            // Pre-arrival hidden frames are the base for the locator coverage
                            // ratio in the final check.
                            if (heroOccluded && !arrival)
                            {
                                preArrivalHeroHidden++;
                                if (scope.worldUi.LocalHeroOcclusionLocatorActive)
                                {
                                    preArrivalHeroLocated++;
                                }
                            }
                            // Only in occlusion mode. With the locator turned off, any locator
                            // display is a failure; otherwise showing it while the hero is
                            // visible, or while it is not ready, is a failure. Not showing it
                            // while hidden is handled by the coverage ratio instead.
                            if (followOcclusionMotion &&
                                (preArrivalLocatorDisabled
                                    ? scope.worldUi.LocalHeroOcclusionLocatorActive
                                    : scope.worldUi.LocalHeroOcclusionLocatorActive &&
                                    (!heroOccluded ||
                                    !scope.worldUi.DevelopmentLocalHeroOcclusionLocatorReady)))
                            {
                                locatorFailures++;
                            }
                            var safeFocus =
                                BossPrismSweepSafeMarker.LastSafePosition +
                                Vector3.up * 0.12f;
                            // This test has no in-view gate, unlike the hero test above.
                            if (scope.bossVisual.DevelopmentOccludesFocus(
                                camera.transform.position,
                                safeFocus))
                            {
                                safeHidden++;
                                if (!arrival)
                                {
                                    safeHiddenBeforeArrival++;
                                }
                                // Only the first pre-arrival hidden frame in occlusion mode is
                                // captured; the read happens right after WaitForEndOfFrame.
                                if (followOcclusionMotion && !arrival &&
                                    !capturedHiddenAttackMotion)
                                {
                                    var capture = new Texture2D(
                                        Screen.width,
                                        Screen.height,
                                        TextureFormat.RGB24,
                                        false);
                                    capture.ReadPixels(
                                        new Rect(0f, 0f, Screen.width, Screen.height),
                                        0,
                                        0,
                                        false);
                                    capture.Apply(
                                        updateMipmaps: false,
                                        makeNoLongerReadable: false);
                                    File.WriteAllBytes(
                                        hiddenMotionCapture,
                                        capture.EncodeToPNG());
                                    Destroy(capture);
                                    // Set from the file's existence, so if the write left no file
                                    // the next hidden frame tries again.
                                    capturedHiddenAttackMotion =
                                        File.Exists(hiddenMotionCapture);
                                }
                            }
                            var hintShown =
                                scope.worldUi.BossAttackWarningText.Contains(
                                    "안전 지점 방향:");
                            if (hintShown)
                            {
                                hintFrames++;
                            }
                            // Showing the direction hint while the arrival HUD is up counts as an
                            // instruction failure.
                            if (arrival && hintShown)
                            {
                                instructionFailures++;
                            }
                        }
                    }
                    finally
                    {
                        Player.SetVirtualMove(Vector2.zero);
                    }
                    // One more end-of-frame so the distances and the final capture reflect the
                    // stopped movement.
                    yield return new WaitForEndOfFrame();

                    var playerMovement =
                        Vector3.Distance(playerBefore, Player.transform.position);
                    var cameraMovement =
                        Vector3.Distance(cameraBefore, camera.transform.position);
                    var motionCapture =
                        Path.Combine(
                            Application.persistentDataPath,
                            "CombatCaptures",
                            "RiftWardenFollowCameraMotion.png");
                    var motionFrame = new Texture2D(
                        Screen.width,
                        Screen.height,
                        TextureFormat.RGB24,
                        false);
                    motionFrame.ReadPixels(
                        new Rect(0f, 0f, Screen.width, Screen.height),
                        0,
                        0,
                        false);
                    motionFrame.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    File.WriteAllBytes(motionCapture, motionFrame.EncodeToPNG());
                    Destroy(motionFrame);
                    // Every frame must have a projection sample with at most 0.02 lag, and the
                    // hero and camera must move over 0.45 and 0.15. Locator coverage allows max(2,
                    // ceil(10%)) misses: 30 hidden frames need 27 located, 10 need 8.
                    followMotionPassed =
                        sweepLockProven &&
                        frames >= 3 &&
                        projectionSamples == frames &&
                        warningFrames >= 2 &&
                        layoutFailures == 0 &&
                        instructionFailures == 0 &&
                        (followOcclusionMotion
                            ? safeHiddenBeforeArrival >= 2 &&
                                hintFrames >= safeHiddenBeforeArrival &&
                                capturedHiddenAttackMotion
                            : arrivalFrames >= 2) &&
                        (!followOcclusionMotion ||
                            locatorFailures == 0 &&
                            (preArrivalLocatorDisabled ||
                                preArrivalHeroHidden >= 2 &&
                                preArrivalHeroLocated >=
                                    preArrivalHeroHidden -
                                    Mathf.Max(
                                        2,
                                        Mathf.CeilToInt(preArrivalHeroHidden * 0.1f)))) &&
                        playerMovement > 0.45f &&
                        cameraMovement > 0.15f &&
                        maximumProjectionLag <= 0.02f &&
                        File.Exists(motionCapture);
                    // Summary of every counter, the candidate trace and both capture paths for
                    // this stage.
                    followMotionSamples = string.Format(
                        "occlusionMode={0} selected={1} candidates={2}:{3} frames={4} warning={5} arrival={6} hidden={7}/{8} hint={9} heroHidden={10} locator={11} preArrivalHero={12}/{13} locatorDisabled={14} locatorFailures={15} layoutFailures={16} instructionFailures={17} player={18:0.00}m camera={19:0.00}m projectionLag={20:0.000}m cameraSamples={21}/{22} hiddenCapture={23}:{24} path={25}",
                        followOcclusionMotion,
                        sweepLockProven,
                        orbitChecks,
                        candidates,
                        frames,
                        warningFrames,
                        arrivalFrames,
                        safeHidden,
                        safeHiddenBeforeArrival,
                        hintFrames,
                        heroHidden,
                        locatorFrames,
                        preArrivalHeroLocated,
                        preArrivalHeroHidden,
                        preArrivalLocatorDisabled,
                        locatorFailures,
                        layoutFailures,
                        instructionFailures,
                        playerMovement,
                        cameraMovement,
                        maximumProjectionLag,
                        projectionSamples,
                        frames,
                        capturedHiddenAttackMotion,
                        hiddenMotionCapture,
                        motionCapture);
                }
            }

            // The run passes only if every stage flag holds and, with graphics present, the floor
            // capture exists.
            var passed =
                resolutionReady && floorStarted && objectiveReady && attackReady &&
                waveGrouped && coreStatusReadable && guideReadable && guideProfilesReadable &&
                partyCommandReady && directionPriorityStable && directionPriorityRestored &&
                midLatePassed && scope.locatorMatchedOcclusion && cameraAbPassed &&
                orbitPassed && foregroundPassed && followMotionPassed &&
                (nullGraphics || File.Exists(floorCapturePath));

            // A single log line with every flag, diagnostic, sample string and path, so one line
            // is enough to judge the run.
            UnityEngine.Debug.Log(string.Format(
                "[RiftWardenFloorWarningCapture] resolutionReady={0} floorStarted={1} objective={2} attack={3} waveGrouped={4}:{5} coreStatusReadable={6} statusPixels={7} guideReadable={8} guideProfiles={9}:{10} guide={11} partyCommand={12} directionPriorityStable={13} directionPriorityRestored={14} midLate={15} slowCapture={16} locatorMatched={17} cameraAb={18} orbitSweep={19}:{20} foregroundAb={21} followMotion={22}:{23} statuses={24} | {25} | {26} occlusion={27} | {28} | {29} cameraSamples={30} foregroundSamples={31} markers={32} resolution={33}x{34} paths={35} | {36} | {37} passed={38}",
                resolutionReady,
                floorStarted,
                objectiveReady,
                attackReady,
                waveGrouped,
                waveLayout,
                coreStatusReadable,
                runtimeUi?.DevelopmentCoreStatusPixelSizes,
                guideReadable,
                guideProfilesReadable,
                guideProfileDiagnostic,
                runtimeUi?.DevelopmentCombatGuideDiagnostic,
                partyCommandReady,
                directionPriorityStable,
                directionPriorityRestored,
                midLatePassed,
                development,
                scope.locatorMatchedOcclusion,
                cameraAbPassed,
                orbitPassed,
                orbitSamples,
                foregroundPassed,
                followMotionPassed,
                followMotionSamples,
                statusBefore,
                statuses[0],
                statuses[1],
                occlusionBefore,
                occlusions[0],
                occlusions[1],
                cameraAbSamples,
                foregroundSamples,
                EnemyAttackTelegraph.ActiveCount,
                Screen.width,
                Screen.height,
                floorCapturePath,
                capturePaths[0],
                capturePaths[1],
                passed));
            // One frame passes after logging before the quit call.
            yield return null;

            // Exits with 0 on pass and 65 otherwise; in the Unity editor Application.Quit is
            // ignored.
            Application.Quit(passed ? 0 : 65);
        }
    }
}
