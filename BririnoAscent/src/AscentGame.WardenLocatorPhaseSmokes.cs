/*
 * Four development smoke coroutines each drive a boss encounter into a fixed state, check
 * world-UI, HUD, visual and environment flags, save a screenshot under CombatCaptures in the
 * persistent data folder, log one summary line and quit with exit code 0 on pass or a nonzero code
 * specific to that smoke. Each one first waits in real time, makes every enemy invulnerable, keeps
 * the last IsBoss enemy from Enemies as the boss and disables every other enemy. The hero-locator
 * routine moves the player around the boss with time frozen until the boss hides the player, then
 * samples three boss actions frame by frame. The three RiftWarden routines also run
 * FramePerformanceSampler.Measure for 4 seconds, need its report to pass, and skip the screenshot
 * when there is no graphics device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Runs in three modes. With no flags it checks the hero locator. traceCompanionStatus adds
        /// checks that exactly two companion statuses show each frame. moveCamera drives the player
        /// diagonally and checks that the world UI's projection camera stays within 0.02 m of the
        /// main camera. A run passes only if setup is ready, a hidden start spot is found and all
        /// three boss actions pass.
        /// </summary>
        private IEnumerator DevelopmentRunWardenHeroLocatorActions(bool traceCompanionStatus, bool moveCamera)
        {
            // The capture size is read by DevelopmentCaptureDimension with the current screen size
            // as the fallback; ready later needs Screen to match both values, so a resize that
            // does not apply fails the run.
            var requestedWidth = DevelopmentCaptureDimension("-ascentCaptureWidth=", Screen.width);
            var requestedHeight = DevelopmentCaptureDimension("-ascentCaptureHeight=", Screen.height);
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            // These real-time waits, 5.3 s in all, let the windowed resize and the scene settle
            // before enemies are gathered.
            yield return new WaitForSecondsRealtime(0.75f);
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            // If several enemies are bosses, the last one wins. Disabling the rest and making all
            // invulnerable stops other enemies from acting and stops anything dying during the
            // probe.
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss) boss = enemy;
                else enemy.enabled = false;
            }
            var camera = Camera.main;
            var visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            var worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            var locatorHud = UnityEngine.Object.FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            if (traceCompanionStatus)
            {
                // Null entries are skipped; the companion count is checked against 2 only after
                // this restore.
                foreach (var companion in Companions) companion?.RestoreCheckpoint(0.55f, false);
            }
            // The boss must already be in phase 3; this routine never sets the phase itself.
            var ready = boss != null && Player != null && camera != null && visual != null && worldUi != null && locatorHud != null &&
                boss.BossPhase == 3 && Screen.width == requestedWidth && Screen.height == requestedHeight &&
                (!traceCompanionStatus || Companions.Count == 2);
            var candidateCount = 0;
            var hiddenStart = false;
            if (ready)
            {
                // Freezing time stops the boss from acting while spots are tried;
                // WaitForSecondsRealtime still elapses at timeScale 0, and the finally block puts
                // the saved scale back when the search ends.
                var savedTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                try
                {
                    // Offsets are (x, z) around the boss: three at +4 z spread 1.5 apart in x, one
                    // at -4 z, and one at each side. For example, a boss at (10, 0, 5) puts the
                    // first try at (10, playerY, 9).
                    var offsets = new[] { new Vector2(0f, 4f), new Vector2(-1.5f, 4f), new Vector2(1.5f, 4f), new Vector2(0f, -4f), new Vector2(-4f, 0f), new Vector2(4f, 0f) };
                    for (var offsetIndex = 0; offsetIndex < offsets.Length; offsetIndex++)
                    {
                        var offset = offsets[offsetIndex];
                        var position = boss.transform.position + new Vector3(offset.x, 0f, offset.y);
                        // Keeping the player's own height moves the player only across the floor
                        // plane, never up or down.
                        position.y = Player.transform.position.y;
                        Player.transform.position = position;
                        // The real-time pause and end-of-frame wait let the camera follow and the
                        // frame render before the focus point is projected.
                        yield return new WaitForSecondsRealtime(0.25f);
                        yield return new WaitForEndOfFrame();
                        candidateCount++;
                        var focus = Player.transform.position + Vector3.up;
                        var viewport = camera.WorldToViewportPoint(focus);
                        // z above the near plane keeps the focus in front of the camera, and the
                        // 0.05 to 0.95 bounds keep it inside the central 90% of the view, away
                        // from the screen edges; the boss visual must also block the line from
                        // camera to focus.
                        hiddenStart = viewport.z > camera.nearClipPlane && viewport.x > 0.05f && viewport.x < 0.95f &&
                            viewport.y > 0.05f && viewport.y < 0.95f && visual.DevelopmentOccludesFocus(camera.transform.position, focus);
                        // Without a match, hiddenStart keeps the last try's false value and the
                        // player stays at the last offset; candidateCount ends between 1 and 6.
                        if (hiddenStart) break;
                    }
                }
                finally { Time.timeScale = savedTimeScale; }
            }

            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // it.
            var captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
            Directory.CreateDirectory(captureDirectory);
            var results = new List<string>();
            var passed = ready && hiddenStart;
            if (passed)
            {
                // Each action is probed in turn and ANDed into passed; the actions are skipped
                // entirely when there is no hidden start.
                var actions = new[] { NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossFissure, NetworkEnemyAction.BossPrismCage };
                for (var actionIndex = 0; actionIndex < actions.Length; actionIndex++)
                {
                    var action = actions[actionIndex];
                    // badFrames later counts any frame where boss.CurrentWarningAction is not this
                    // action.
                    boss.DevelopmentPrimeBossActionTimingProbe(action);
                    var startPlayer = Player.transform.position;
                    var startCamera = camera.transform.position;
                    // The same diagonal input is used for every action and cleared after the
                    // sampling window, so travel is measured per action.
                    if (moveCamera) Player.SetVirtualMove(new Vector2(0.7f, 0.7f));
                    var frames = 0;
                    var hiddenFrames = 0;
                    var locatorNeededFrames = 0;
                    var locatorFrames = 0;
                    var targetedFrames = 0;
                    var targetedReadableFrames = 0;
                    var badFrames = 0;
                    var screenshotSaved = false;
                    var companionStatusFrames = 0;
                    var companionStatusTotal = 0;
                    var companionStatusLayoutBad = 0;
                    var overflowFrames = 0;
                    var overflowLabels = 0;
                    var maxOverflow = 0;
                    var mergedStatusFrames = 0;
                    var overheadStatusFrames = 0;
                    var cameraSampleFrames = 0;
                    var maximumCameraLag = 0f;
                    // The file name depends on the mode and the action, so each mode and action
                    // writes its own PNG and a rerun overwrites it.
                    var screenshotPath = Path.Combine(captureDirectory, string.Format("{0}{1}.png", moveCamera ? "WardenCompanionMotion" : (traceCompanionStatus ? "WardenCompanionStatus" : "WardenHeroLocator"), action));
                    // The window closes after 0.38 s real time or 40 frames, whichever comes
                    // first.
                    var until = Time.realtimeSinceStartup + 0.38f;
                    while (Time.realtimeSinceStartup < until && frames < 40)
                    {
                        yield return new WaitForEndOfFrame();
                        frames++;
                        // A camera sample counts only on frames where the world UI recorded its
                        // projection camera during this same frame; lag is how far that recorded
                        // position is from the main camera.
                        if (moveCamera && worldUi.DevelopmentProjectionCameraFrame == Time.frameCount)
                        {
                            cameraSampleFrames++;
                            maximumCameraLag = Mathf.Max(maximumCameraLag, Vector3.Distance(worldUi.DevelopmentProjectionCameraPosition, camera.transform.position));
                        }
                        var focus = Player.transform.position + Vector3.up;
                        var hidden = visual.DevelopmentOccludesFocus(camera.transform.position, focus);
                        if (hidden) hiddenFrames++;
                        var targeted = BossFissureTargetIndicator.IsTargeting(Player.transform);
                        if (targeted) targetedFrames++;
                        if (targeted && locatorHud.LocalPlayerVisible && locatorHud.MergedTargetCount > 0 && locatorHud.DevelopmentLocalTargetReadable) targetedReadableFrames++;
                        // The locator is needed when the boss hides the player and the fissure
                        // indicator is not targeting them; locatorFrames are the needed frames
                        // where it was actually shown.
                        if (hidden && !targeted) locatorNeededFrames++;
                        if (hidden && !targeted && worldUi.LocalHeroOcclusionLocatorActive) locatorFrames++;
                        if (traceCompanionStatus)
                        {
                            var visibleStatuses = worldUi.DevelopmentVisibleCompanionStatusCount;
                            var statusCount = visibleStatuses + locatorHud.MergedStatusCount;
                            if (visibleStatuses > 0) overheadStatusFrames++;
                            if (locatorHud.MergedStatusCount > 0) mergedStatusFrames++;
                            if (statusCount == 2) companionStatusFrames++;
                            companionStatusTotal += statusCount;
                            // A status frame is bad if overhead and merged statuses do not add up
                            // to exactly 2, or if contrast, merged readability, label separation
                            // or edge-guidance checks fail.
                            if (statusCount != 2 || !worldUi.DevelopmentCompanionStatusContrastReady || !locatorHud.DevelopmentMergedStatusReadable ||
                                !worldUi.DevelopmentCompanionLabelsSeparated(visibleStatuses, out _) || !worldUi.DevelopmentCompanionLabelsAvoidEdgeGuidance(out _)) companionStatusLayoutBad++;
                            var overflow = worldUi.DevelopmentOverheadStatusOverflowCount;
                            if (overflow > 0) overflowFrames++;
                            overflowLabels += overflow;
                            maxOverflow = Mathf.Max(maxOverflow, overflow);
                        }
                        // A frame is bad if the boss warning changed, or if the locator shows
                        // while not needed, is not ready, or the local badge is not suppressed.
                        if (boss.CurrentWarningAction != action || (worldUi.LocalHeroOcclusionLocatorActive && (!(hidden && !targeted) || !worldUi.DevelopmentLocalHeroOcclusionLocatorReady || !locatorHud.DevelopmentLocalBadgeSuppressed))) badFrames++;
                        // At most one screenshot is taken per action: on the first frame that is
                        // hidden, or in motion-and-status mode once a full status frame has been
                        // seen, while the locator, the combat HUD in motion mode, or a readable
                        // targeted HUD is showing. ReadPixels after WaitForEndOfFrame reads the
                        // finished frame.
                        if (((moveCamera && traceCompanionStatus && companionStatusFrames > 0) || hidden) && (worldUi.DevelopmentLocalHeroOcclusionLocatorReady || (moveCamera && worldUi.BossCombatHudReady) || (targeted && locatorHud.LocalPlayerVisible && locatorHud.MergedTargetCount > 0)) && !screenshotSaved)
                        {
                            var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                            screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                            screenshot.Apply(false, false);
                            File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                            Destroy(screenshot);
                            // Only the file's existence marks the capture as saved.
                            screenshotSaved = File.Exists(screenshotPath);
                        }
                    }
                    if (moveCamera) Player.SetVirtualMove(Vector2.zero);
                    var playerTravel = Vector3.Distance(startPlayer, Player.transform.position);
                    var cameraTravel = Vector3.Distance(startCamera, camera.transform.position);
                    // Both branches allow a 2-frame shortfall. For example, with 10 needed frames,
                    // 8 locator frames pass and 7 fail. Without motion the branch also needs at
                    // least 2 hidden frames and either at least 2 needed frames, or at least 2
                    // targeted frames that are nearly all readable.
                    var locatorPassed = moveCamera
                        ? (locatorFrames >= locatorNeededFrames - 2 && !(targetedReadableFrames < targetedFrames - 2))
                        : hiddenFrames >= 2 && locatorFrames >= locatorNeededFrames - 2 && (locatorNeededFrames >= 2 || (targetedFrames >= 2 && !(targetedReadableFrames < targetedFrames - 2)));
                    // Every action needs at least 3 frames, no bad frames, a saved capture and a
                    // ready combat HUD. Status mode adds full statuses on all but at most 2
                    // frames, with no layout faults and no overflow. Motion mode needs more than
                    // 0.3 m of player travel, more than 0.1 m of camera travel, samples on all but
                    // 2 frames and lag of at most 0.02 m.
                    var actionPassed = frames >= 3 && locatorPassed && badFrames == 0 && screenshotSaved && worldUi.BossCombatHudReady &&
                        (!traceCompanionStatus || (companionStatusFrames >= frames - 2 && companionStatusLayoutBad == 0 && overflowFrames == 0)) &&
                        (!moveCamera || (playerTravel > 0.3f && cameraTravel > 0.1f && cameraSampleFrames >= frames - 2 && maximumCameraLag <= 0.02f));
                    passed &= actionPassed;
                    results.Add(string.Format("{0}:frames={1}/hidden={2}/locator={3}/{4}/target={5}/{6}/status={7}:{8}/merged={9}/overhead={10}/statusLayoutBad={11}/overflow={12}:{13}:peak{14}/travel={15:0.00}m:camera{16:0.00}m/cameraSample={17}:lag{18:0.000}m/bad={19}/capture={20}/hud={21}/passed={22}/path={23}", action, frames, hiddenFrames, locatorFrames, locatorNeededFrames, targetedReadableFrames, targetedFrames, companionStatusFrames, companionStatusTotal, mergedStatusFrames, overheadStatusFrames, companionStatusLayoutBad, overflowFrames, overflowLabels, maxOverflow, playerTravel, cameraTravel, cameraSampleFrames, maximumCameraLag, badFrames, screenshotSaved, worldUi.BossCombatHudReady, actionPassed, screenshotPath));
                    // The probe is held after each action, and one frame passes before the next
                    // action is primed.
                    boss.DevelopmentHoldTimingProbe();
                    yield return null;
                }
            }
            // moveCamera takes precedence over traceCompanionStatus when choosing the log tag, as
            // it does for the screenshot name.
            Debug.Log(string.Format("[{0}] ready={1} selected={2} candidates={3} results={4} resolution={5}x{6} passed={7}", moveCamera ? "WardenCompanionStatusMotion" : (traceCompanionStatus ? "WardenCompanionStatusTrace" : "WardenHeroLocatorActions"), ready, hiddenStart, candidateCount, string.Join(" | ", results), Screen.width, Screen.height, passed));
            yield return null;
            // A failure exits with 66; any failure inside the sampling loop only lowers passed and
            // never stops the run early.
            Application.Quit(passed ? 0 : 66);
        }

        /// <summary>
        /// Forces phase 2 and checks it: at least 6 phase visual parts and a temple environment
        /// showing RiftWarden phase 2. It then forces phase 3 and checks the state mid-transition
        /// about 0.36 s later: reveal strictly between 0.1 and 0.98, transition active, fracture
        /// presentation, phase banner and the Prism Sanctum room names. It finally waits for the
        /// environment to settle and the performance sample to finish.
        /// </summary>
        private IEnumerator DevelopmentRunRiftWardenPhaseSmoke()
        {
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss) boss = enemy;
                else enemy.enabled = false;
            }
            var visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            // The templeState field is used when set; otherwise the scene is searched.
            var temple = templeState != null ? templeState : UnityEngine.Object.FindFirstObjectByType<RiftTempleStateController>();
            // Null-conditional calls let a missing boss fall through to a failed check instead of
            // throwing.
            boss?.DevelopmentSetBossPhase(2);
            boss?.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(0.82f);
            var phaseTwoReady = boss != null && boss.BossPhase == 2 && visual != null && visual.RiftWardenPhaseVisualParts >= 6 &&
                temple != null && temple.BossEnvironmentArchetype == EnemyArchetype.RiftWarden && temple.BossEnvironmentPhase == 2;

            FramePerformanceSampler.Report performanceReport = default;
            var performanceComplete = false;
            // The sampler is started as its own coroutine, not yielded, so its 4 s window overlaps
            // the phase-3 switch below; the callback stores the report and sets the completion
            // flag that is polled later.
            StartCoroutine(FramePerformanceSampler.Measure("rift-warden-phase-transform", 4f, report => { performanceReport = report; performanceComplete = true; }));
            boss?.DevelopmentSetBossPhase(3);
            boss?.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(0.36f);
            yield return new WaitForEndOfFrame();
            var worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            // A missing visual gives a reveal of 0, which fails the 0.1 lower bound.
            var reveal = visual?.RiftWardenPhaseThreeReveal ?? 0f;
            var fractureReady = temple != null && temple.BossFracturePresentationActive;
            var bannerReady = worldUi != null && worldUi.BossPhaseBannerActive;
            // Both the arena's display name and the current room name must match their exact
            // strings, including case.
            var sanctumReady = roomEnvironment != null && roomEnvironment.PrismSanctumReady &&
                roomEnvironment.BossArenaArchetype == EnemyArchetype.RiftWarden &&
                roomEnvironment.BossArenaDisplayName == "PRISM SANCTUM" &&
                CurrentRoomDisplayName == "Prism Sanctum";
            var phaseThreeReady = boss != null && boss.BossPhase == 3 && visual != null &&
                visual.RiftWardenPhaseTransformationReady && visual.RiftWardenPhaseTransitionActive && reveal > 0.1f && reveal < 0.98f &&
                temple != null && temple.RiftWardenEnvironmentReady && temple.BossEnvironmentPhase == 3 && fractureReady && bannerReady &&
                sanctumReady;
            // With the Null graphics device there is no frame to read back, so capture is skipped,
            // the path holds a marker text, and screenshotSaved treats that case as saved.
            var nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            var screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                var captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "RiftWardenPhaseThree.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            // Settling gets at most 3 s; the wait for the sampler after it has no deadline and
            // ends only when the callback runs.
            var settleDeadline = Time.realtimeSinceStartup + 3f;
            while (temple != null && !temple.BossEnvironmentPresentationSettled && Time.realtimeSinceStartup < settleDeadline) yield return null;
            while (!performanceComplete) yield return null;
            var settled = temple != null && temple.BossEnvironmentPresentationSettled;
            var screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            // An environment that does not settle within the 3 s deadline fails the run, even
            // though the loop stops waiting.
            var passed = phaseTwoReady && phaseThreeReady && settled && screenshotSaved && performanceReport.Passed;
            Debug.Log(string.Format("[RiftWardenPhaseSmoke] phase2={0} phase3={1} parts={2} reveal={3:0.00} environment={4} envPhase={5} sanctum={6} sanctumParts={7} room={8} fracture={9} banner={10} settled={11} resolution={12}x{13} path={14} averageFrame={15:0.00}ms p95={16:0.00}ms vfxRejected={17} passed={18}", phaseTwoReady, phaseThreeReady, visual?.RiftWardenPhaseVisualParts ?? 0, reveal, temple?.BossEnvironmentArchetype, temple?.BossEnvironmentPhase ?? 0, sanctumReady, roomEnvironment?.BossArenaVisualParts ?? 0, CurrentRoomDisplayName, fractureReady, bannerReady, settled, Screen.width, Screen.height, screenshotPath, performanceReport.AverageMs, performanceReport.P95Ms, performanceReport.VfxRejected, passed));
            yield return null;
            Application.Quit(passed ? 0 : 27);
        }

        /// <summary>
        /// Plays the boss victory presentation and defeat, then after about 1.06 s checks the
        /// RiftWarden identity, the reward name, the announcement label and a reward of at least 9
        /// visual parts with its fragments. It then waits up to 2 s for the reward to be collected
        /// and for the 4 s performance sample.
        /// </summary>
        private IEnumerator DevelopmentRunRiftWardenRewardSmoke()
        {
            yield return new WaitForSecondsRealtime(2.95f);
            EnemyAgent boss = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss) boss = enemy;
                else enemy.enabled = false;
            }
            // The boss is disabled before defeat so it stops acting while the reward plays.
            if (boss != null) boss.enabled = false;
            FramePerformanceSampler.Report performanceReport = default;
            var performanceComplete = false;
            // Sampling starts before the presentation so its window covers the victory effects.
            StartCoroutine(FramePerformanceSampler.Measure("rift-warden-reward", 4f, report => { performanceReport = report; performanceComplete = true; }));
            if (boss != null)
            {
                // The presentation is placed 1.2 units above the boss's position.
                PlayBossVictoryPresentation(boss.transform.position + Vector3.up * 1.2f, boss.Archetype);
                boss.BeginDefeat();
            }
            yield return new WaitForSecondsRealtime(1.06f);
            yield return new WaitForEndOfFrame();
            var identityReady = boss != null && boss.Archetype == EnemyArchetype.RiftWarden && BossRewardDisplayName == "WARDEN PRISM";
            var worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            var rewardLabelReady = worldUi != null && worldUi.WardenPrismAnnouncementActive;
            var presentationReady = bossVictoryPresentation != null &&
                bossVictoryPresentation.PresentationReady &&
                bossVictoryPresentation.RiftWardenRewardReady &&
                bossVictoryPresentation.RiftWardenFragmentsReady &&
                bossVictoryPresentation.RewardVisible &&
                bossVictoryPresentation.RewardVisualParts >= 9 &&
                rewardLabelReady;
            var nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            var screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                var captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "RiftWardenReward.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            // A reward that is not collected within 2 s fails the run through rewardCollected
            // below.
            var rewardDeadline = Time.realtimeSinceStartup + 2f;
            while (bossVictoryPresentation != null && !bossVictoryPresentation.RewardCollected && Time.realtimeSinceStartup < rewardDeadline) yield return null;
            while (!performanceComplete) yield return null;
            var rewardCollected = bossVictoryPresentation != null && bossVictoryPresentation.RewardCollected;
            var screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            var passed = identityReady && presentationReady && rewardCollected && screenshotSaved && performanceReport.Passed;
            Debug.Log(string.Format("[RiftWardenRewardSmoke] identity={0} presentation={1} label={2} parts={3} fragments={4} visible={5} collected={6} name={7} resolution={8}x{9} path={10} averageFrame={11:0.00}ms p95={12:0.00}ms vfxRejected={13} passed={14}", identityReady, presentationReady, rewardLabelReady, bossVictoryPresentation?.RewardVisualParts ?? 0, bossVictoryPresentation?.RiftWardenFragmentsReady ?? false, bossVictoryPresentation?.RewardVisible ?? false, rewardCollected, BossRewardDisplayName, Screen.width, Screen.height, screenshotPath, performanceReport.AverageMs, performanceReport.P95Ms, performanceReport.VfxRejected, passed));
            yield return null;
            Application.Quit(passed ? 0 : 26);
        }

        /// <summary>
        /// Places the boss at (0, 0, 1.5) and primes the prism cage action. After about 0.42 s it
        /// checks the warning, telegraph count, shape code, geometry probe and windup VFX and
        /// audio. It then waits up to 2 s for the action to end and needs 4 resolved walls, a
        /// recorded cage hit and new impact VFX and audio, followed by a 4 s performance sample.
        /// </summary>
        private IEnumerator DevelopmentRunRiftWardenCageSmoke()
        {
            yield return new WaitForSecondsRealtime(4.55f);
            EnemyAgent boss = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss) boss = enemy;
                else enemy.enabled = false;
            }
            // These counters are read on their types and hold running totals, so their values are
            // snapshot here and only increases after this point count for this run.
            var windupBefore = RiftWardenAttackPresentation.CageWindups;
            var impactBefore = RiftWardenAttackPresentation.CageResolutions;
            var audioWindupBefore = CombatFeedback.PrismCageWindupsPlayed;
            var audioImpactBefore = CombatFeedback.PrismCageImpactsPlayed;
            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 1.5f);
                boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            }
            yield return new WaitForSecondsRealtime(0.42f);
            yield return new WaitForEndOfFrame();

            // These start at 0 because the geometry probe only runs with a boss; without one the
            // && skips it and the log shows zeros.
            var centerHits = 0;
            var wallHits = 0;
            var cornerHits = 0;
            var identityReady = boss != null && boss.Archetype == EnemyArchetype.RiftWarden && boss.BossPhase == 3;
            var geometryReady = boss != null && boss.DevelopmentProbePrismCageGeometry(out centerHits, out wallHits, out cornerHits);
            // Exactly 4 active telegraphs are required, the warning text must contain the expected
            // phrase and the shape code must match exactly.
            var warningReady = boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismCage &&
                EnemyAttackTelegraph.ActiveCount == 4 && boss.AttackWarning.Contains("프리즘 감옥 · 중앙 유지") &&
                boss.AttackShapeCode == "CAGE O" && RiftWardenAttackPresentation.CageWindups > windupBefore &&
                CombatFeedback.PrismCageWindupsPlayed > audioWindupBefore;
            var nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            var screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                var captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "RiftWardenPrismCage.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                Destroy(screenshot);
            }
            var resolutionDeadline = Time.realtimeSinceStartup + 2f;
            while (boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismCage && Time.realtimeSinceStartup < resolutionDeadline) yield return null;
            var resolvedAction = LatestHostileAttack.Action;
            var resolutionReady = boss != null && boss.DevelopmentPrismCageWallsResolved == 4 && resolvedAction == NetworkEnemyAction.BossPrismCage &&
                RiftWardenAttackPresentation.CageResolutions > impactBefore && CombatFeedback.PrismCageImpactsPlayed > audioImpactBefore;
            // The boss is disabled after the cage resolves, so it stops acting before the
            // performance sample.
            if (boss != null) boss.enabled = false;
            FramePerformanceSampler.Report performanceReport = default;
            var performanceComplete = false;
            // Unlike the other smokes, the sampler is yielded here, so it runs after the cage has
            // resolved and the completion loop below normally finds it already done.
            yield return FramePerformanceSampler.Measure("rift-warden-prism-cage", 4f, report => { performanceReport = report; performanceComplete = true; });
            while (!performanceComplete) yield return null;
            var screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            var passed = identityReady && warningReady && geometryReady && resolutionReady && screenshotSaved && performanceReport.Passed;
            // The telegraph count in the log is fixed text; the measured count was only used in
            // warningReady.
            Debug.Log(string.Format("[RiftWardenCageSmoke] identity={0} warning={1} impact={2} geometry={3} centerHits={4} wallHits={5} cornerHits={6} telegraphs=4 walls={7} windupVfx={8} impactVfx={9} windupAudio={10} impactAudio={11} action={12} resolution={13}x{14} path={15} averageFrame={16:0.00}ms p95={17:0.00}ms vfxRejected={18} passed={19}", identityReady, warningReady, resolutionReady, geometryReady, centerHits, wallHits, cornerHits, boss?.DevelopmentPrismCageWallsResolved ?? 0, RiftWardenAttackPresentation.CageWindups - windupBefore, RiftWardenAttackPresentation.CageResolutions - impactBefore, CombatFeedback.PrismCageWindupsPlayed - audioWindupBefore, CombatFeedback.PrismCageImpactsPlayed - audioImpactBefore, resolvedAction, Screen.width, Screen.height, screenshotPath, performanceReport.AverageMs, performanceReport.P95Ms, performanceReport.VfxRejected, passed));
            yield return null;
            Application.Quit(passed ? 0 : 25);
        }
    }
}
