/*
 * Drives a networked client through a scripted boss encounter and checks it, ending the process
 * with an exit code that reports the result. The coroutine reads command-line flags, connects as a
 * client and waits for the replicated boss. It then records when each of three boss telegraph
 * patterns shows its full marker count, with optional screenshots and checks on party HUD
 * occlusion, movement, natural enemy visibility and 120 Hz frame pacing. Results build up in local
 * bit masks, counters and flags, and all of them are combined into one verdict at the end. Player
 * settings changed along the way are restored before the session shuts down and the application
 * quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        IEnumerator RunNetworkBossHazardClientSmoke()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            // Each flag is on only if its exact argument is present. Motion, performance and 120
            // Hz review also need the occlusion review flag, and natural review needs both trio
            // and occlusion review, so those options do nothing when given alone.
            bool smokeTestRunning = Array.IndexOf(arguments, "-ascentNetworkBossArrivalSmoke") >= 0;
            bool compactPartyBossOcclusionReview = Array.IndexOf(arguments, "-ascentCompactPartyBossOcclusionReview") >= 0;
            bool compactPartyBossTrioReview = Array.IndexOf(arguments, "-ascentCompactPartyBossTrioReview") >= 0;
            bool compactPartyBossMotionReview = compactPartyBossOcclusionReview && Array.IndexOf(arguments, "-ascentCompactPartyBossMotionReview") >= 0;
            bool compactPartyBossPerformanceReview = compactPartyBossOcclusionReview && Array.IndexOf(arguments, "-ascentCompactPartyBossPerformanceReview") >= 0;
            bool compactPartyBoss120HzReview = compactPartyBossOcclusionReview && Array.IndexOf(arguments, "-ascentCompactPartyBoss120HzReview") >= 0;
            bool compactPartyEnemyNaturalReview = compactPartyBossTrioReview && compactPartyBossOcclusionReview && Array.IndexOf(arguments, "-ascentCompactPartyEnemyNaturalReview") >= 0;
            int captureWidth = SmokeArgumentInt("-ascentCaptureWidth=");
            int captureHeight = SmokeArgumentInt("-ascentCaptureHeight=");
            // The window is resized only when both capture dimensions are positive, and 0.75 s of
            // real time then passes before anything is checked. Without these arguments, the
            // occlusion check later expects a 960x540 screen.
            if (captureWidth > 0 && captureHeight > 0)
            {
                Screen.SetResolution(captureWidth, captureHeight, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.75f);
            }
            AscentGame game = ascentGame ??= FindFirstObjectByType<AscentGame>();
            // A hero is picked only while the game is still in hero selection. The large
            // spawn-protection value and the forced red-green colour mode stay in place for the
            // whole run, and the colour mode is checked near the end.
            if (game?.ChoosingHero ?? false) game.SelectHero(SmokeClientRole(), 0f, 0.5f);
            game?.DevelopmentSetSpawnProtection(999f);
            ColorVisionMode originalColorVision = AccessibilitySettings.ColorVision;
            AccessibilitySettings.SetColorVision(ColorVisionMode.RedGreenAssist);

            SetClientAddress(SmokeClientAddress());
            StartClient();
            NetworkEnemyAgent warden = null;
            // The search looks only at spawned, non-server replicas whose EnemyAgent archetype is
            // RiftWarden, so a host-side copy never matches. It gives up after 25 s of real time
            // and yields one frame after each search that finds nothing.
            float wardenDeadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < wardenDeadline && warden == null)
            {
                foreach (NetworkEnemyAgent enemy in FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
                {
                    if (enemy != null && enemy.IsSpawned && !enemy.IsServer && enemy.GetComponent<EnemyAgent>() is { Archetype: EnemyArchetype.RiftWarden })
                    {
                        warden = enemy;
                        break;
                    }
                }
                if (warden == null) yield return null;
            }

            EnemyAgent wardenBehaviour = warden != null ? warden.GetComponent<EnemyAgent>() : null;
            // The initial configuration passes only for a boss RiftWarden with no elite modifier,
            // a difficulty multiplier within 0.001 of 1 and a spawn delay within 0.001 of zero. A
            // missing warden fails this check, and the log still prints null fields.
            bool bossInitialConfigurationPassed = wardenBehaviour != null && wardenBehaviour.IsBoss
                && wardenBehaviour.Archetype == EnemyArchetype.RiftWarden && wardenBehaviour.Elite == EliteModifier.None
                && Mathf.Abs(wardenBehaviour.DifficultyMultiplier - 1f) < 0.001f
                && Mathf.Abs(wardenBehaviour.SpawnDelay) < 0.001f;
            Debug.Log($"[NetworkBossInitialConfiguration] spawned={warden != null} boss={wardenBehaviour?.IsBoss} archetype={wardenBehaviour?.Archetype} elite={wardenBehaviour?.Elite} difficulty={wardenBehaviour?.DifficultyMultiplier:F3} delay={wardenBehaviour?.SpawnDelay:F3} passed={bossInitialConfigurationPassed}");

            // Without the arrival smoke flag this check counts as passed and the wait loop is
            // skipped. With the flag, the room must report the sanctum ready with a positive
            // arrival sequence and the warden visual must show its arrival as active, all within 4
            // s.
            bool wardenArrivalPassed = !smokeTestRunning;
            float arrivalDeadline = Time.realtimeSinceStartup + 4f;
            while (smokeTestRunning && !wardenArrivalPassed && Time.realtimeSinceStartup < arrivalDeadline)
            {
                ExpeditionRoomEnvironment bossRoom = FindFirstObjectByType<ExpeditionRoomEnvironment>();
                EnemyVisual arrivalVisual = warden != null ? warden.GetComponent<EnemyVisual>() : null;
                wardenArrivalPassed = bossRoom != null && bossRoom.PrismSanctumReady
                    && bossRoom.RiftWardenArrivalSequence > 0
                    && arrivalVisual != null && arrivalVisual.RiftWardenArrivalActive;
                if (!wardenArrivalPassed) yield return null;
            }

            game = ascentGame ??= FindFirstObjectByType<AscentGame>();
            // Targets are the active character visuals within 12 units of the local player. If the
            // game or player is missing, the list stays empty, which fails the roster-size part of
            // the final verdict.
            var compactBossTargets = new List<CharacterVisual>();
            foreach (CharacterVisual target in CharacterVisual.ActiveVisuals)
            {
                if (target != null && target.gameObject.activeInHierarchy
                    && (game?.Player != null
                        && Vector3.Distance(target.transform.position, game.Player.transform.position) <= 12f))
                    compactBossTargets.Add(target);
            }
            // Three blessings, each at rank 3, are packed into one build code, and every target's
            // preview aura is configured with that code.
            uint compactBossBuildCode = NetworkHeroBuildCodec.Pack(new Dictionary<BlessingId, int>
            {
                { BlessingId.VitalWeave, 3 },
                { BlessingId.RiftEdge, 3 },
                { BlessingId.Windstep, 3 }
            });

            foreach (CharacterVisual target in compactBossTargets)
            {
                var aura = target.GetComponent<SpecialistPartyBoonAura>();
                if (aura == null) aura = target.gameObject.AddComponent<SpecialistPartyBoonAura>();
                // An aura is added when missing, so each target ends up with exactly one aura to
                // preview. The last argument is true only for the Lumi role.
                aura.DevelopmentConfigurePreview(target, compactBossBuildCode, target.RoleId == HeroRoleId.Lumi);
            }
            // One frame plus an end-of-frame wait let the new auras update before the hero intro
            // wait, which is capped at 8 s.
            yield return null;
            yield return new WaitForEndOfFrame();
            float compactBossEntranceDeadline = Time.realtimeSinceStartup + 8f;
            while (game != null && game.IsHeroIntroPlaying && Time.realtimeSinceStartup < compactBossEntranceDeadline)
                yield return null;

            // A target counts as fully covered when its aura reports mask 7 and exactly three
            // active renderers. The verdict needs every target to count, so a single partial aura
            // fails the run.
            int compactBossFullCoverageTargets = 0;
            foreach (CharacterVisual target in compactBossTargets)
            {
                var aura = target.GetComponent<SpecialistPartyBoonAura>();
                if (aura != null && aura.ActiveMask == 7 && aura.ActiveRendererCount == 3) compactBossFullCoverageTargets++;
            }
            // Index p links each pattern to its instance limit and to bit p in the pattern masks:
            // Pulse is bit 0 with limit 1, Sweep is bit 1 with limit 4 and Cage is bit 2 with
            // limit 4. Mask 0b111 means all three were seen.
            BossTelegraphPattern[] remotePatterns =
            {
                BossTelegraphPattern.Pulse, BossTelegraphPattern.Sweep, BossTelegraphPattern.Cage
            };
            int[] remoteInstanceLimits = { 1, 4, 4 };
            int remotePatternMask = 0;
            int remoteCapturedPatternMask = 0;
            int compactBossCapturedPatternMask = 0;
            bool compactPartyOcclusionContractPassed = true;
            int compactMotionFrames = 0;
            float compactMotionDistance = 0f, compactCameraDistance = 0f;
            int compactCageFrames = 0, compactCageUnsafeFrames = 0;
            string compactCageUnsafeReason = "none";
            int compactBossMotionCaptureMask = 0;
            int compactSweepHazardFrames = 0, compactSweepSafeFrames = 0;
            bool compactSweepOverlapCaptured = false;
            // This resolution count is saved before the pattern loop, and the run later needs at
            // least three more remote action resolutions than this value.
            long remoteActionResolutionAtGeometry = warden != null ? warden.RemoteActionResolutions : 0;
            bool remoteSweepRoomOcclusionObserved = false;
            // A null graphics device means headless mode. There, screenshots are skipped and every
            // capture counts as taken, so the capture masks can still reach their expected values.
            bool headlessGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            string remoteCaptureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures", "NetworkBossHazards");
            string[] captureArguments = Environment.GetCommandLineArgs();
            // The loop has no break, so when the override argument is repeated the last one wins.
            // The directory is created before any screenshot is written.
            for (int argument = 0; argument < captureArguments.Length; argument++)
            {
                string value = captureArguments[argument];
                if (value.StartsWith("-ascentBossHazardCaptureDirectory=", StringComparison.Ordinal))
                    remoteCaptureDirectory = value.Substring("-ascentBossHazardCaptureDirectory=".Length);
            }
            Directory.CreateDirectory(remoteCaptureDirectory);
            // The original vsync and frame-rate settings are saved so they can be restored after
            // the 120 Hz review changes them.
            int originalVSyncCount = QualitySettings.vSyncCount;
            int originalTargetFrameRate = Application.targetFrameRate;
            // The completion flag starts true when no pacing review runs, so the wait after the
            // pattern loop passes at once. Otherwise the sampler's callback stores the report and
            // sets the flag, and the coroutine waits for that callback.
            bool framePacingComplete = !compactPartyBoss120HzReview;
            FramePerformanceSampler.TargetReport framePacingReport = default;
            if (compactPartyBoss120HzReview)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 120;
                StartCoroutine(FramePerformanceSampler.MeasureTargetFramePacing(
                    "compact-duo-network-boss",
                    8f,
                    120,
                    r => { framePacingReport = r; framePacingComplete = true; },
                    false,
                    false,
                    false));
            }
            // The pattern search allows 18 s of real time with motion review, which adds movement
            // windows, and 14 s otherwise. It stops early once the mask reaches 7.
            float remotePatternDeadline = Time.realtimeSinceStartup + (compactPartyBossMotionReview ? 18f : 14f);
            while (Time.realtimeSinceStartup < remotePatternDeadline && remotePatternMask != 7)
            {
                for (int p = 0; p < remotePatterns.Length; p++)
                {
                    // A pattern is recorded only the first time its active marker count equals its
                    // limit exactly. For example, a Sweep showing 3 of 4 markers is skipped on
                    // that frame and checked again on a later pass.
                    if ((remotePatternMask & (1 << p)) != 0 || EnemyAttackTelegraph.ActiveBossPatternCount(remotePatterns[p]) != remoteInstanceLimits[p]) continue;
                    Debug.Log($"[NetworkWardenPatternOrder] pattern={remotePatterns[p]} previousMask=0x{remotePatternMask:X} cageMarkers={EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Cage)} action={warden?.ActiveAction}");
                    // The clean room transition holds only if Cage was already recorded (bit
                    // 0b100) and no Cage markers remain at the moment Sweep is first recorded. If
                    // Sweep comes before Cage, the check fails.
                    if (remotePatterns[p] == BossTelegraphPattern.Sweep)
                        remoteSweepRoomOcclusionObserved = (remotePatternMask & 0b100) != 0 && EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Cage) == 0;
                    remotePatternMask |= 1 << p;
                    // With occlusion review there is a 0.28 s real-time pause before the frame
                    // end. The end-of-frame wait comes first in every mode so that ReadPixels
                    // reads a fully rendered frame.
                    if (compactPartyBossOcclusionReview)
                        yield return new WaitForSecondsRealtime(0.28f);
                    yield return new WaitForEndOfFrame();
                    if (compactPartyBossOcclusionReview)
                    {
                        AscentRuntimeUi partyUi = FindFirstObjectByType<AscentRuntimeUi>();
                        string warningDetail = "party=missing";
                        // The HUD check passes only if the warning is reported safe, the pattern
                        // still shows its full marker count after the pause, the HUD shows 3
                        // members (trio) or 2, the trio role mask is 0b111, and the screen matches
                        // the capture size or 960x540.
                        bool compactReviewReady = partyUi != null
                            && partyUi.DevelopmentCompactPartyBossWarningSafe(out warningDetail)
                            && EnemyAttackTelegraph.ActiveBossPatternCount(remotePatterns[p]) == remoteInstanceLimits[p]
                            && partyUi.PartyHudVisibleMembers == (compactPartyBossTrioReview ? 3 : 2)
                            && (!compactPartyBossTrioReview || partyUi.PartyHudRoleMask == 0b111)
                            && Screen.width == (captureWidth > 0 ? captureWidth : 960)
                            && Screen.height == (captureHeight > 0 ? captureHeight : 540);
                        if (compactReviewReady) compactBossCapturedPatternMask |= 1 << p;
                        Debug.Log($"[CompactPartyBossOcclusion] pattern={remotePatterns[p]} markers={EnemyAttackTelegraph.ActiveBossPatternCount(remotePatterns[p])} roster={partyUi?.PartyHudVisibleMembers ?? 0}/{(compactPartyBossTrioReview ? 3 : 2)} roles=0x{(partyUi?.PartyHudRoleMask ?? 0):X} resolution={Screen.width}x{Screen.height} {warningDetail} passed={compactReviewReady}");
                        // The projection timing runs 128 iterations and is only logged. It does
                        // not affect the verdict.
                        if (compactPartyBossPerformanceReview)
                        {
                            double projectionUs = 0d;
                            bool projectionMeasured = partyUi != null
                                && partyUi.DevelopmentMeasurePartyWarningProjection(128, out projectionUs);
                            Debug.Log($"[CompactPartyWarningProjection] pattern={remotePatterns[p]} markers={EnemyAttackTelegraph.ActiveCount} pairUs={projectionUs:0.000} iterations=128 measured={projectionMeasured}");
                        }
                        // The enemy reveal contract is checked only for the first pattern, Pulse.
                        // Without occlusion review the result keeps its starting value of true.
                        if (p == 0)
                        {
                            string occlusionDetail = "party=missing";
                            compactPartyOcclusionContractPassed = partyUi != null
                                && partyUi.DevelopmentCompactPartyEnemyRevealContract(out occlusionDetail);
                            Debug.Log($"[CompactPartyEnemyReveal] {occlusionDetail} passed={compactPartyOcclusionContractPassed}");
                        }
                    }
                    // Files are named by pattern and resolution, so repeated runs at the same size
                    // overwrite earlier captures.
                    string capturePath = Path.Combine(
                        remoteCaptureDirectory,
                        $"Remote{remotePatterns[p]}_{Screen.width}x{Screen.height}.png");
                    // In the 120 Hz review, the next four frames are excluded from the pacing
                    // sample before each screen readback.
                    if (compactPartyBoss120HzReview) FramePerformanceSampler.ExcludeNextCaptureFrames(4);
                    if (!headlessGraphics)
                    {
                        Texture2D captureTexture = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                        captureTexture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                        captureTexture.Apply(false, false);
                        File.WriteAllBytes(capturePath, captureTexture.EncodeToPNG());
                        Destroy(captureTexture);
                    }
                    // The bit is set only when the PNG exists on disk after writing, or
                    // unconditionally in headless mode.
                    if (headlessGraphics || File.Exists(capturePath)) remoteCapturedPatternMask |= 1 << p;
                    // Movement runs after Pulse and Cage, and after Sweep only in the duo layout.
                    // This gives 2 movement passes for a trio and 3 for a duo, the count the
                    // motion check expects.
                    if (compactPartyBossMotionReview && (p == 0 || p == 2 || (!compactPartyBossTrioReview && p == 1))
                        && game?.Player != null)
                    {
                        var player = game.Player;
                        Camera mainCamera = Camera.main;
                        Vector3 playerStart = player.transform.position;
                        Vector3 cameraStart = mainCamera != null ? mainCamera.transform.position : Vector3.zero;
                        // The virtual stick pushes right for Pulse, left for Sweep and up for
                        // Cage. It is held for 0.55 s of real time and then released.
                        player.SetVirtualMove(p == 0 ? Vector2.right : (p == 1 ? Vector2.left : Vector2.up));
                        float movementStart = Time.realtimeSinceStartup;
                        float movementDeadline = movementStart + 0.55f;
                        while (Time.realtimeSinceStartup < movementDeadline)
                        {
                            yield return new WaitForEndOfFrame();
                            // Frames are counted only while this pattern still has markers and the
                            // HUD exists. The same counter adds up frames for every moving
                            // pattern, and the motion check later needs at least 10.
                            if (EnemyAttackTelegraph.ActiveBossPatternCount(remotePatterns[p]) > 0)
                            {
                                AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
                                if (ui != null)
                                {
                                    compactCageFrames++;
                                    // Only during Sweep, each frame where the unavoidable-warning
                                    // query returns true counts as a hazard frame. Any such frame
                                    // without the warning shown counts as a safe frame, and the
                                    // duo motion check needs zero of those.
                                    if (p == 1 && ui.DevelopmentCompactPartyUnavoidableWarning(out bool sweepWarning))
                                    {
                                        compactSweepHazardFrames++;
                                        if (!sweepWarning) compactSweepSafeFrames++;
                                        // Only the first Sweep frame that shows the warning is
                                        // captured. The flag comes from the file's existence, so a
                                        // failed write allows another attempt on a later frame.
                                        if (sweepWarning && !headlessGraphics && !compactSweepOverlapCaptured)
                                        {
                                            if (compactPartyBoss120HzReview) FramePerformanceSampler.ExcludeNextCaptureFrames(4);
                                            string overlapPath = Path.Combine(
                                                remoteCaptureDirectory,
                                                $"RemoteSweepOverlap_{Screen.width}x{Screen.height}.png");
                                            Texture2D overlapTexture = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                                            overlapTexture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                                            overlapTexture.Apply(false, false);
                                            File.WriteAllBytes(overlapPath, overlapTexture.EncodeToPNG());
                                            Destroy(overlapTexture);
                                            compactSweepOverlapCaptured = File.Exists(overlapPath);
                                        }
                                    }
                                    // Every frame where the HUD reports the warning unsafe is
                                    // counted, but only the first reason is kept for the log.
                                    if (!ui.DevelopmentCompactPartyBossWarningSafe(out string unsafeReason))
                                    {
                                        compactCageUnsafeFrames++;
                                        if (compactCageUnsafeReason == "none") compactCageUnsafeReason = unsafeReason;
                                    }
                                }
                            }
                            // Each pattern gets one motion screenshot, taken at least 0.25 s after
                            // movement begins. Its bit is set only if the file exists.
                            if (!headlessGraphics && (compactBossMotionCaptureMask & (1 << p)) == 0
                                && Time.realtimeSinceStartup - movementStart >= 0.25f)
                            {
                                if (compactPartyBoss120HzReview) FramePerformanceSampler.ExcludeNextCaptureFrames(4);
                                string motionPath = Path.Combine(
                                    remoteCaptureDirectory,
                                    $"Remote{remotePatterns[p]}Motion_{Screen.width}x{Screen.height}.png");
                                Texture2D motionTexture = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                                motionTexture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                                motionTexture.Apply(false, false);
                                File.WriteAllBytes(motionPath, motionTexture.EncodeToPNG());
                                Destroy(motionTexture);
                                if (File.Exists(motionPath)) compactBossMotionCaptureMask |= 1 << p;
                            }
                        }
                        // After the stick is released, a 0.2 s pause passes before the player and
                        // camera displacements are measured. The totals from all passes must reach
                        // 1.5 for the player and 0.8 for the camera.
                        player.SetVirtualMove(Vector2.zero);
                        yield return new WaitForSecondsRealtime(0.2f);
                        compactMotionDistance += Vector3.Distance(playerStart, player.transform.position);
                        if (mainCamera != null)
                            compactCameraDistance += Vector3.Distance(cameraStart, mainCamera.transform.position);
                        compactMotionFrames++;
                    }
                }
                // One frame passes on each pass of the outer search, even when no pattern matched.
                yield return null;
            }
            while (!framePacingComplete) yield return null;

            // Both natural-review results default to true when that review is off. They also stay
            // false when the review is requested in headless mode or without a player.
            bool naturalCaptured = !compactPartyEnemyNaturalReview;
            bool naturalComparisonPassed = !compactPartyEnemyNaturalReview;
            if (compactPartyEnemyNaturalReview && !headlessGraphics
                && game?.Player != null)
            {
                // The natural sample waits up to 4 s for all three boss patterns to clear. It then
                // continues even if markers remain, because each later sample checks that the
                // window is clear.
                float naturalQuietDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < naturalQuietDeadline
                    && EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Pulse)
                    + EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Cage)
                    + EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Sweep) > 0)
                    yield return null;
                AscentRuntimeUi partyUi = FindFirstObjectByType<AscentRuntimeUi>();
                float naturalPeak = 0f, naturalPeakCover = 0f;
                float naturalOpaque = 0f, naturalCover = 0f;
                float comparisonOpaque = 0f, comparisonCover = 0f;
                string naturalCapturePath = Path.Combine(
                    remoteCaptureDirectory,
                    $"RemoteEnemyNatural_{Screen.width}x{Screen.height}.png");
                string opaqueCapturePath = Path.Combine(
                    remoteCaptureDirectory,
                    $"RemoteEnemyOpaqueComparison_{Screen.width}x{Screen.height}.png");
                // The player moves left and then down for up to 1.6 s each, and the second
                // direction is skipped once a capture succeeds.
                Vector2[] presentationMotions = { Vector2.left, Vector2.down };
                for (int naturalMotion = 0; naturalMotion < presentationMotions.Length; naturalMotion++)
                {
                    Vector2 motion = presentationMotions[naturalMotion];
                    game.Player.SetVirtualMove(motion);
                    float naturalDeadline = Time.realtimeSinceStartup + 1.6f;
                    while (Time.realtimeSinceStartup < naturalDeadline && !naturalCaptured)
                    {
                        yield return new WaitForEndOfFrame();
                        float sampledCover = 0f;
                        // The sample returns an opaque value and gives a cover value through its
                        // out parameter. The highest opaque value and the cover seen with it are
                        // tracked for the log only.
                        float sampledOpaque = partyUi != null ? partyUi.DevelopmentPartyEnemyBodySample(out sampledCover) : 0f;
                        if (sampledOpaque > naturalPeak)
                        {
                            naturalPeak = sampledOpaque;
                            naturalPeakCover = sampledCover;
                        }
                        bool naturalWindowClear = EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Pulse)
                            + EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Cage)
                            + EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Sweep) == 0;
                        // A natural frame is captured only with opaque at least 0.5, cover between
                        // 0.47 and 0.49 inclusive, and no boss markers active. For example, cover
                        // 0.48 with opaque 0.55 qualifies, but cover 0.50 does not.
                        if (sampledOpaque >= 0.5f && partyUi != null
                            && sampledCover >= 0.47f && sampledCover <= 0.49f && naturalWindowClear)
                        {
                            Texture2D naturalEnvironmentFrame = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                            naturalEnvironmentFrame.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                            naturalEnvironmentFrame.Apply(false, false);
                            File.WriteAllBytes(naturalCapturePath, naturalEnvironmentFrame.EncodeToPNG());
                            Destroy(naturalEnvironmentFrame);
                            naturalCaptured = File.Exists(naturalCapturePath);
                            if (naturalCaptured)
                            {
                                naturalOpaque = sampledOpaque;
                                naturalCover = sampledCover;
                                // After a successful capture, movement stops, the opaque
                                // comparison mode is switched on for one rendered frame, sampled
                                // and captured, and then switched off. It passes with a clear
                                // window, opaque at least 0.4, cover approximately 0.86 and a
                                // saved file.
                                game.Player.SetVirtualMove(Vector2.zero);
                                partyUi.DevelopmentSetPartyOpaqueComparison(true);
                                yield return new WaitForEndOfFrame();
                                comparisonOpaque = partyUi.DevelopmentPartyEnemyBodySample(out comparisonCover);
                                bool comparisonWindowClear = EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Pulse)
                                    + EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Cage)
                                    + EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Sweep) == 0;
                                Texture2D comparisonFrame = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
                                comparisonFrame.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                                comparisonFrame.Apply(false, false);
                                File.WriteAllBytes(opaqueCapturePath, comparisonFrame.EncodeToPNG());
                                Destroy(comparisonFrame);
                                partyUi.DevelopmentSetPartyOpaqueComparison(false);
                                naturalComparisonPassed = comparisonWindowClear
                                    && comparisonOpaque >= 0.4f
                                    && Mathf.Approximately(comparisonCover, 0.86f)
                                    && File.Exists(opaqueCapturePath);
                            }
                        }
                    }
                    if (naturalCaptured) break;
                }
                // The stick is released whether or not a frame was captured, so the player does
                // not keep moving into the later checks.
                game.Player.SetVirtualMove(Vector2.zero);
                Debug.Log($"[CompactPartyEnemyNatural] captured={naturalCaptured} cover={naturalOpaque:0.00}/{naturalCover:0.00} opaque={naturalComparisonPassed}:{comparisonOpaque:0.00}/{comparisonCover:0.00} peak={naturalPeak:0.00}/{naturalPeakCover:0.00} path={naturalCapturePath} comparison={opaqueCapturePath} {partyUi?.DevelopmentPartyWorldOcclusionDetail()}");
            }

            // The colour check passes only if the forced red-green mode is still active and its
            // label reads exactly RED-GREEN.
            bool remoteColorVisionPassed = AccessibilitySettings.ColorVision == ColorVisionMode.RedGreenAssist
                && AccessibilitySettings.ColorVisionLabel == "RED-GREEN";
            // The wait lasts up to 3 s for at least three more remote action resolutions than the
            // baseline taken before the pattern loop.
            float remoteResolutionDeadline = Time.realtimeSinceStartup + 3f;
            while (warden != null && warden.RemoteActionResolutions - remoteActionResolutionAtGeometry < 3
                && Time.realtimeSinceStartup < remoteResolutionDeadline) yield return null;
            bool remoteResolutionObserved = warden != null && warden.RemoteActionResolutions - remoteActionResolutionAtGeometry >= 3;
            // With no configured action delay this passes. Otherwise the largest windup age must
            // reach half the delay in seconds, capped at 0.1. For example, 120 ms needs 0.06,
            // while 400 ms gives 0.2 and is capped to 0.1.
            bool remoteActionDelayGeometryPassed = NetworkSessionLauncher.SmokeActionDelayMilliseconds() == 0
                || RiftWardenAttackPresentation.MaximumWindupAge
                    >= Mathf.Min(0.1f, NetworkSessionLauncher.SmokeActionDelayMilliseconds() / 1000f * 0.5f);
            bool groundTimeline = false;
            // Each validation coroutine runs to completion here through yield return and reports
            // its result through the callback that sets the flag.
            yield return GroundFissureVfx.DevelopmentValidateTimeline(pass => groundTimeline = pass);
            bool compactTimeline = false;
            yield return AuthoredCombatVfx.DevelopmentValidateCompactBurstReuse(
                pass => compactTimeline = pass,
                CombatVfxSlot.Burst);
            // A Cage resolution is played 1000 units below the origin with a last argument of 2.
            // The check passes only if the expired-skip counter rises by exactly one while the
            // cage resolution counter stays unchanged.
            int staleResolutionsBefore = RiftWardenAttackPresentation.ExpiredResolutionsSkipped;
            int staleCageResolutionsBefore = RiftWardenAttackPresentation.CageResolutions;
            RiftWardenAttackPresentation.PlayResolution(
                NetworkEnemyAction.BossPrismCage,
                Vector3.down * 1000f,
                Vector3.forward,
                2f);
            bool staleResolutionDropped = RiftWardenAttackPresentation.ExpiredResolutionsSkipped == staleResolutionsBefore + 1
                && RiftWardenAttackPresentation.CageResolutions == staleCageResolutionsBefore;
            Debug.Log($"[NetworkWardenTimeline] delay={NetworkSessionLauncher.SmokeActionDelayMilliseconds()}ms windupAge={RiftWardenAttackPresentation.MaximumWindupAge:F3} cleanTransition={remoteSweepRoomOcclusionObserved} resolved={remoteResolutionObserved} ground={groundTimeline} compact={compactTimeline} expiredSkipped={staleResolutionDropped}");
            EnemyVisual wardenVisual = warden != null ? warden.GetComponent<EnemyVisual>() : null;
            // The expected boss scale is 0.132 while the arrival visual is still active and 1.65
            // otherwise. Each component of the local scale must match within a distance of 0.001.
            float expectedBossScale = wardenVisual != null && wardenVisual.RiftWardenArrivalActive ? 0.132f : 1.65f;
            bool bossPresentationScalePassed = wardenVisual != null
                && Vector3.Distance(warden.transform.localScale, Vector3.one * expectedBossScale) < 0.001f;
            Debug.Log($"[NetworkBossPresentationScale] arrival={wardenVisual?.RiftWardenArrivalActive} scale={warden?.transform.localScale} expected={expectedBossScale:F3} passed={bossPresentationScalePassed}");
            // With the arrival smoke flag, the arrival must have been observed, must have
            // finished, and must have left the boss at scale 1.65.
            bool bossArrivalCompletedPassed = !smokeTestRunning ||
                (wardenArrivalPassed && wardenVisual != null && !wardenVisual.RiftWardenArrivalActive
                && Vector3.Distance(warden.transform.localScale, Vector3.one * 1.65f) < 0.001f);
            Debug.Log($"[NetworkBossNaturalArrival] requested={smokeTestRunning} observed={wardenArrivalPassed} settled={bossArrivalCompletedPassed} room={FindFirstObjectByType<ExpeditionRoomEnvironment>()?.PrismSanctumReady} scale={warden?.transform.localScale}");
            // A trio moves on Pulse and Cage only, so it expects 2 movement passes and motion
            // capture mask 5 (0b101). A duo also moves on Sweep, so it expects 3 passes and mask 7
            // (0b111).
            int expectedRemoteCaptures = compactPartyBossTrioReview ? 2 : 3;
            int expectedVisibleBossHazards = compactPartyBossTrioReview ? 5 : 7;
            // The && operators bind tighter than ||, so without motion review the motion check
            // passes. With motion review, the pass count and both distance totals must all hold.
            bool compactPartyMotionPass = !compactPartyBossMotionReview
                || compactMotionFrames == expectedRemoteCaptures
                    && compactMotionDistance >= 1.5f && compactCameraDistance >= 0.8f;
            if (compactPartyBossMotionReview)
                compactPartyMotionPass &= compactCageFrames >= 10 && compactCageUnsafeFrames == 0
                    && (headlessGraphics || compactBossMotionCaptureMask == expectedVisibleBossHazards);
            if (compactPartyBossMotionReview && !compactPartyBossTrioReview)
            {
                compactPartyMotionPass &= compactSweepHazardFrames > 0 && compactSweepSafeFrames == 0
                    && (headlessGraphics || compactSweepOverlapCaptured);
            }
            // The verdict needs a client session, a correctly configured and scaled boss, all
            // three patterns seen and captured, enough fully covered party targets, the colour
            // mode, the motion results, the clean transition, the resolutions, the windup
            // geometry, both VFX timelines and the dropped stale resolution.
            bool remoteBossPresentationPassed = IsClient
                && bossInitialConfigurationPassed && bossPresentationScalePassed && bossArrivalCompletedPassed
                && remotePatternMask == 0b111 && remoteCapturedPatternMask == 0b111
                && compactBossTargets.Count >= (compactPartyBossTrioReview ? 3 : 2)
                && compactBossFullCoverageTargets == compactBossTargets.Count
                && remoteColorVisionPassed && compactPartyMotionPass && remoteSweepRoomOcclusionObserved
                && remoteResolutionObserved && remoteActionDelayGeometryPassed
                && groundTimeline && compactTimeline && staleResolutionDropped;
            // Occlusion review adds a full safe-capture mask of 0b111. The reveal contract and
            // both natural results are always part of the verdict, but they default to true when
            // their reviews do not run.
            remoteBossPresentationPassed &= (!compactPartyBossOcclusionReview || compactBossCapturedPatternMask == 0b111)
                && compactPartyOcclusionContractPassed
                && naturalCaptured && naturalComparisonPassed;
            // The 120 Hz review also needs a measured pacing report and the forced vsync and
            // frame-rate settings still in place, which is why it runs before they are restored.
            remoteBossPresentationPassed &= !compactPartyBoss120HzReview || framePacingReport.Measured
                && QualitySettings.vSyncCount == 0 && Application.targetFrameRate == 120;
            Debug.Log($"[NetworkBossHazardPatternClientSmoke] remoteMask=0x{remotePatternMask:X} captures=0x{remoteCapturedPatternMask:X} compactPartySafeMask=0x{compactBossCapturedPatternMask:X} motion={compactMotionFrames}:{compactMotionDistance:0.00}/{compactCameraDistance:0.00}/{compactPartyMotionPass} motionFrames={compactCageFrames}/{compactCageUnsafeFrames} sweepWarningFrames={compactSweepHazardFrames}/{compactSweepSafeFrames}/{compactSweepOverlapCaptured} motionCaptures=0x{compactBossMotionCaptureMask:X} firstUnsafe={compactCageUnsafeReason} visuals={compactBossTargets.Count} auras={compactBossFullCoverageTargets} color={AccessibilitySettings.ColorVisionLabel}/{remoteColorVisionPassed} directory={remoteCaptureDirectory} passed={remoteBossPresentationPassed}");
            // The colour mode and the frame settings are restored only after the verdict has read
            // them.
            AccessibilitySettings.SetColorVision(originalColorVision);
            if (compactPartyBoss120HzReview)
            {
                QualitySettings.vSyncCount = originalVSyncCount;
                Application.targetFrameRate = originalTargetFrameRate;
            }
            // Disconnect recovery is suppressed before the network manager shuts down, so the
            // shutdown is not handled as a lost connection.
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown(false);
            }
            // After one more frame, the application quits with exit code 0 on a pass and 68 on any
            // failure.
            yield return null;
            Application.Quit(remoteBossPresentationPassed ? 0 : 68);
        }
    }
}
