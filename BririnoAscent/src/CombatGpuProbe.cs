/*
 * Runs a scripted combat diagnostic on a real graphics device and reports one pass or fail result
 * through a callback. Run is a coroutine that checks preconditions, forces a windowed resolution
 * and starts a boss or wave scenario. It then sets driving, which lets Update queue synthetic
 * attack, skill and dash input and record telegraphing enemies into warnings and warningFrames.
 * After that it measures frame pacing, runs a damage-number grouping fixture and samples HUD and
 * world-UI readability once per rendered frame while saving screenshots of warning telegraphs.
 * Finally it can run the seal-combat check, combines every gate into the callback and writes
 * tagged log lines along the way.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Update and the Run coroutine share this state. Run sets game and driving, and Update reads
    /// them and adds to warnings and warningFrames, which Run clears before measuring and reads
    /// afterwards.
    /// </summary>
    public sealed class CombatGpuProbe : MonoBehaviour
    {
        /// <summary>
        /// Assigned only inside Run by FindFirstObjectByType. Update does nothing while it is null.
        /// </summary>
        AscentGame game;
        /// <summary>
        /// Distinct warning actions seen on any driven frame. Being a set, a telegraph that lasts
        /// many frames counts once here, while warningFrames counts every frame.
        /// </summary>
        readonly HashSet<NetworkEnemyAction> warnings = new HashSet<NetworkEnemyAction>();
        /// <summary>
        /// Gates Update. Run turns it on once intros have finished and turns it off after the
        /// sampling loop, before the player's transient input is cleared.
        /// </summary>
        bool driving;
        /// <summary>
        /// Next firing times in scaled Time.time seconds. They start at zero, so the first driven
        /// frame queues an attack, a skill and a dash together.
        /// </summary>
        float nextAttack;
        float nextSkill;
        float nextDash;
        /// <summary>
        /// Counts enemy-frames, not frames: two enemies telegraphing on the same frame add 2.
        /// </summary>
        int warningFrames;
        /// <summary>
        /// Static, so every instance reports under one profiler sample name. It times only the
        /// main-thread work of Update.
        /// </summary>
        static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "CombatGpuProbe.Update");

        /// <summary>
        /// Fires virtual input on fixed cadences of 0.4 s, 3 s and 4 s, so about 20 s of driving
        /// queues roughly 50 attacks, 6 skills and 5 dashes. Each next time is set from the current
        /// Time.time rather than the previous deadline, so a late frame shifts later inputs instead
        /// of bunching them.
        /// </summary>
        void Update()
        {
            using ProfilerMarker.AutoScope mainThreadContribution = UpdateMarker.Auto();
            // Pausing stops both the input cadence and the warning sampling. Because Time.time
            // does not advance while timeScale is zero, the cadences resume where they left off.
            if (!driving || game == null || game.IsPaused) return;
            PlayerHero player = game.Player;
            if (Time.time >= nextAttack)
            {
                player.QueueVirtualAttack();
                nextAttack = Time.time + 0.4f;
            }
            if (Time.time >= nextSkill)
            {
                player.QueueVirtualSkill();
                nextSkill = Time.time + 3f;
            }
            if (Time.time >= nextDash)
            {
                player.QueueVirtualDash();
                nextDash = Time.time + 4f;
            }
            // Null checks skip destroyed enemies still listed in the collection. A destroyed Unity
            // object compares equal to null.
            foreach (EnemyAgent enemy in game.Enemies)
            {
                if (enemy == null || !enemy.IsTelegraphingAttack) continue;
                warnings.Add(enemy.CurrentWarningAction);
                warningFrames++;
            }
        }

        /// <summary>
        /// Reports its verdict only through completed. Each return path shown invokes it exactly
        /// once, with false on the two early exits, and the caller should treat the result as ready
        /// only once the callback has run.
        /// </summary>
        public IEnumerator Run(bool boss, System.Action<bool> completed)
        {
            // ChoosingHero must be true because the scenario is started from hero selection
            // further down, by SelectHero or BeginBossPlaytest.
            game = FindFirstObjectByType<AscentGame>();
            // A Null graphics device type means nothing is rendered, so screenshots and GPU frame
            // timing could not be taken.
            if (!DevelopmentStorageScope.DiagnosticSmokeValidation || game == null || !game.ChoosingHero || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Debug.LogError("[CombatGpuProbe] requires isolated diagnostics and a real graphics device");
                completed.Invoke(false);
                yield break;
            }
            // The developer console's visibility is saved here and restored once the sampling loop
            // and the optional seal check have finished.
            bool console = Debug.developerConsoleVisible;
            Debug.developerConsoleVisible = false;
            // Precedence of the size switches: the 540 flag wins over 4:3, which wins over 1080,
            // and the default is 2560x1440. For example, passing both -ascentCombatGpu1080 and
            // -ascentCombatGpu540 gives 960x540.
            bool fullHd = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpu1080") >= 0;
            bool fourThree = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpu4x3") >= 0;
            bool compactResolution = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpu540") >= 0;
            int width = compactResolution ? 960 : fourThree ? 1280 : fullHd ? 1920 : 2560;
            int height = compactResolution ? 540 : fourThree ? 960 : fullHd ? 1080 : 1440;
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            // Realtime waits are used so the settle time does not depend on timeScale.
            yield return new WaitForSecondsRealtime(2f);
            int resolutionRetries = 0;
            // Requests again up to three times, 0.5 s apart. Together with the first 2 s wait,
            // that means at most 3.5 s before giving up.
            while ((Screen.width != width || Screen.height != height || Screen.fullScreenMode != FullScreenMode.Windowed) && resolutionRetries < 3)
            {
                resolutionRetries++;
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Rechecked after the loop because the loop can end by running out of retries rather
            // than by succeeding.
            bool resolutionReady = Screen.width == width && Screen.height == height && Screen.fullScreenMode == FullScreenMode.Windowed;
            Debug.Log($"[CombatGpuResolution] requested={width}x{height}/Windowed actual={Screen.width}x{Screen.height}/{Screen.fullScreenMode} retries={resolutionRetries} ready={resolutionReady}");
            if (!resolutionReady)
            {
                Debug.LogError("[CombatGpuProbe] requested resolution unavailable before measurement");
                completed.Invoke(false);
                yield break;
            }
            // The boss path starts the boss playtest directly in phase 3. The wave path selects
            // the Nox hero with the arguments shown.
            if (boss)
            {
                game.BeginBossPlaytest();
                game.DevelopmentSetBossPhase(3);
            }
            else game.SelectHero(HeroRoleId.Nox, 0, .5f);
            // The run counts as exercised only if it is neither over nor complete at the end, so
            // the player has to survive the whole probe.
            game.DevelopmentSetSpawnProtection(999);
            // Waits at most 20 realtime seconds for the hero intro, boss presentation and room
            // transition. After the deadline it continues even if one of them is still playing.
            float deadline = Time.realtimeSinceStartup + 20;
            while ((game.IsHeroIntroPlaying || game.IsBossPresentationPlaying || game.IsRoomTransitioning) && Time.realtimeSinceStartup < deadline) yield return null;
            // Only the enemies present at this moment are made invulnerable.
            foreach (EnemyAgent enemy in game.Enemies) if (enemy != null) enemy.DevelopmentSetInvulnerable();
            // Driving begins with a 3 s warm-up. The warning counters are cleared only after the
            // warm-up, so telegraphs seen during it are not counted.
            driving = true;
            yield return new WaitForSecondsRealtime(3);
            warnings.Clear();
            warningFrames = 0;
            // Baseline for the attack count, which is subtracted once the performance measurement
            // ends.
            int attacksBefore = game.Player.AttacksUsed;
            // When the connection-notice fixture is on, one frame is yielded after showing the
            // notice so that sampling starts on a later frame.
            bool noticeEnabled = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatConnectionNotice") >= 0;
            AscentRuntimeUi runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            if (noticeEnabled)
            {
                runtimeUi.DevelopmentSetLiveConnectionNotice(true);
                yield return null;
            }
            // This scenario label prefixes every performance measurement name and is repeated in
            // the summary log.
            string scenario = boss ? "mac-gpu-boss-ai" : "mac-gpu-wave-ai";
            Resolution display = Screen.currentResolution;
            Debug.Log($"[CombatGpuEnvironment] scenario={scenario} device={SystemInfo.graphicsDeviceName} api={SystemInfo.graphicsDeviceType} quality={QualitySettings.names[QualitySettings.GetQualityLevel()]} display={display.width}x{display.height}@{display.refreshRateRatio.numerator}/{display.refreshRateRatio.denominator} targetFps={Application.targetFrameRate} vsync={QualitySettings.vSyncCount} duration=20s invulnerable=True syntheticInput=True injectedProjectiles=False");
            // The flags depend on each other. 120 Hz is honoured only at 1920x1080, uncapped and
            // cap-settle only inside 120 Hz, cap-settle only when not uncapped, and native pacing
            // only at 1080 without 120 Hz. So at most one of the special performance branches
            // below runs.
            bool target120Hz = width == 1920 && height == 1080
                && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpu120Hz") >= 0;
            bool uncappedDiagnostic = target120Hz
                && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpuUncapped") >= 0;
            bool capSettleDiagnostic = target120Hz && !uncappedDiagnostic
                && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpuCapSettle") >= 0;
            bool nativePacingDiagnostic = width == 1920 && height == 1080 && !target120Hz
                && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpuNativePacing") >= 0;
            // Set by exactly one of the three branches below.
            bool performancePassed;
            if (target120Hz)
            {
                // The quality and frame-rate settings are saved and restored after the
                // measurement. Vsync is set to zero because Unity ignores targetFrameRate while
                // vSyncCount is nonzero, and a targetFrameRate of -1 removes the 120 cap.
                int previousVsync = QualitySettings.vSyncCount;
                int previousTargetFrameRate = Application.targetFrameRate;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = uncappedDiagnostic ? -1 : 120;
                // Cap-settle records three frame times in milliseconds right after the cap
                // changes, before measurement starts; at a steady 120 fps each would read about
                // 8.33.
                float[] settleFrames = capSettleDiagnostic ? new float[3] : null;
                if (capSettleDiagnostic)
                {
                    for (int index = 0; index < settleFrames.Length; index++)
                    {
                        yield return null;
                        settleFrames[index] = Time.unscaledDeltaTime * 1000f;
                    }
                }
                // If the measurement never calls back, this default stays in place and its
                // Measured flag leaves performancePassed false.
                FramePerformanceSampler.TargetReport targetReport = default;
                bool frameTiming = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpu120HzTiming") >= 0;
                bool hitchContext = frameTiming && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpuHitchContext") >= 0;
                // Yielding the sampler's IEnumerator runs it as a nested coroutine, and its report
                // arrives through the lambda. The name gains suffixes for the uncapped and
                // cap-settle variants.
                yield return FramePerformanceSampler.MeasureTargetFramePacing(
                    scenario + "-synthetic-input" + (uncappedDiagnostic ? "-uncapped" : "")
                    + (capSettleDiagnostic ? "-cap-settle" : ""),
                    20f, 120, value => targetReport = value, frameTiming,
                    capSettleDiagnostic && frameTiming, hitchContext);
                if (capSettleDiagnostic)
                    Debug.Log($"[CombatGpuCapSettle] frames={settleFrames.Length} preMeasurement={string.Join(",", settleFrames)}ms measuredFrames={targetReport.Frames} diagnostic=True");
                Application.targetFrameRate = previousTargetFrameRate;
                QualitySettings.vSyncCount = previousVsync;
                // This branch passes on Measured alone, which the summary log calls the
                // sample-only performance gate.
                performancePassed = targetReport.Measured;
            }
            else if (nativePacingDiagnostic)
            {
                // Display refresh rate rounded to whole hertz and clamped to 30–240, with 60 used
                // when the denominator is zero. For example, 59940/1000 gives 60, 144000/1000
                // gives 144, and a 360 Hz display is clamped to 240.
                int displayHz = display.refreshRateRatio.denominator == 0 ? 60 : Mathf.Clamp(Mathf.RoundToInt((float)display.refreshRateRatio.numerator / display.refreshRateRatio.denominator), 30, 240);
                FramePerformanceSampler.TargetReport targetReport = default;
                bool frameTiming = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatGpu120HzTiming") >= 0;
                yield return FramePerformanceSampler.MeasureTargetFramePacing(
                    scenario + "-native-display-synthetic-input", 20f, displayHz, value => targetReport = value, frameTiming);
                performancePassed = targetReport.Measured;
                // This branch leaves vsync and the target frame rate as they are, and the log
                // records their actual values.
                Debug.Log($"[CombatGpuNativePacing] displayHz={displayHz} vsync={QualitySettings.vSyncCount} actualTarget={Application.targetFrameRate} measuredFrames={targetReport.Frames} settingsUnchanged=True");
            }
            else
            {
                FramePerformanceSampler.Report report = default;
                // In the default branch the sampler's own Passed verdict decides the result, which
                // the summary calls the mobile-threshold gate.
                yield return FramePerformanceSampler.Measure(scenario, 20f, value => report = value);
                performancePassed = report.Passed;
            }
            // Snapshots are taken right after measurement. Update is still driving, so warnings
            // and warningFrames keep changing during the later steps, but those later changes do
            // not affect these values.
            int attacks = game.Player.AttacksUsed - attacksBefore;
            int measuredWarnings = warningFrames;
            string measuredTypes = string.Join(",", warnings);
            bool groupingPassed = false;
            // A failure in the grouping fixture fails the whole probe through groupingPassed. The
            // readability stress burst below can also clear it.
            yield return CheckDamageNumberGrouping(value => groupingPassed = value);
            // Each run writes into a new folder named by a GUID in "N" format, which is 32 hex
            // digits without hyphens, so captures from different runs never mix.
            string directory = System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath,
                "CombatGpuCaptures", System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            // Warning actions that already have a screenshot, kept apart from warnings so that
            // each action is captured at most once.
            HashSet<NetworkEnemyAction> captured = new HashSet<NetworkEnemyAction>();
            AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            bool readabilityStress = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentCombatReadabilityStress") >= 0;
            int rewardFrames = 0, rewardErrors = 0, damageSamples = 0, damageSizeErrors = 0;
            bool stressCaptured = false;
            DamageNumber burstNormal = null, burstEmphasized = null;
            int burstPairFrames = 0, burstPairOverlaps = 0;
            // The stress screenshot is taken on the first end-of-frame at least 0.2 realtime
            // seconds after this point.
            float stressCaptureAt = Time.realtimeSinceStartup + 0.2f;
            if (readabilityStress)
            {
                // Only the first non-boss enemy gets a reward notice. If there is none,
                // rewardFrames stays at zero and the stress readability gate, which needs 10
                // frames, fails.
                foreach (EnemyAgent enemy in game.Enemies)
                {
                    if (enemy == null || enemy.IsBoss) continue;
                    worldUi.DevelopmentShowRewardNotice(enemy, 999999);
                    break;
                }
                // Twelve hits on the player alternate between emphasized labels with the BREAK
                // callout on even indices and plain labels on odd ones. They are expected to merge
                // into exactly two labels of six hits each. The damage runs from 30 to 41: the
                // even hits sum to 210, the odd hits to 216, and the total is 426.
                HashSet<DamageNumber> burstGroups = new HashSet<DamageNumber>();
                for (int index = 0; index < 12; index++)
                    burstGroups.Add(DamageNumber.Spawn(
                        game.Player.transform.position + Vector3.up * 2.7f
                        + Vector3.right * (index % 3) * 0.3f,
                        30 + index, Color.cyan, index % 2 == 0,
                        index % 2 == 0 ? "BREAK" : null, game.Player.transform));
                float burstTotal = 0f;
                bool burstPassed = burstGroups.Count == 2;
                foreach (DamageNumber group in burstGroups)
                {
                    burstTotal += group.DevelopmentDisplayedDamage;
                    burstPassed &= group.DevelopmentHitCount == 6;
                    // The emphasized and plain labels are remembered so the sampling loop can
                    // check them for overlap on every frame.
                    if (group.DevelopmentText.StartsWith("BREAK")) burstEmphasized = group;
                    else burstNormal = group;
                }
                burstPassed &= Mathf.Abs(burstTotal - 426f) < .001f;
                groupingPassed &= burstPassed;
                Debug.Log($"[DamageBurstGrouping] inputs=12 labels={burstGroups.Count} sum={burstTotal} passed={burstPassed} syntheticTextOnly=True");
            }
            // All counters from here to the loop are filled once per iteration of the sampling
            // loop below.
            int layoutFrames = 0;
            int hudOverlapFrames = 0;
            int encounterFrames = 0;
            int encounterOverlapFrames = 0;
            int guideFrames = 0, guideErrorFrames = 0, enemyBarHudOverlapFrames = 0;
            int subtitleFrames = 0, subtitleReadabilityErrors = 0;
            int noticeFrames = 0;
            int noticeOverlapFrames = 0;
            int targetFrames = 0;
            int targetOverlapFrames = 0;
            int targetClippedFrames = 0;
            int locatorTargetOverlapFrames = 0;
            int targetDamageFrames = 0, targetDamageOverlapFrames = 0, targetDamageFallbackFrames = 0,
                targetTextFrames = 0, targetTextSizeErrors = 0;
            // The minimum starts at positive infinity, so it is logged as 0 when no target-label
            // frame was seen.
            float targetTextMinPixels = float.PositiveInfinity, targetTextMaxPixels = 0f;
            // These two static checks run once, are not tied to frames, and feed straight into the
            // final verdict.
            bool targetTextSizingPassed = AscentWorldUi.DevelopmentTargetTextSizingChecks();
            bool targetLabelWidthPassed = AscentWorldUi.DevelopmentTargetLabelWidthChecks();
            ProtectedCharacterLocatorHud locatorHud = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            int compactTargetFrames = 0;
            int captionErrorFrames = 0;
            int vitalErrorFrames = 0;
            bool checkWorldFill = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentWorldFillGeometry") >= 0;
            int objectiveMeshFrames = 0, objectiveMeshErrors = 0;
            deadline = Time.realtimeSinceStartup + (boss ? 20f : 12f);
            // Stops at the deadline (20 s for the boss, 12 s otherwise) or once three warning
            // types are captured. The boss run also needs BossFissure and 30 edge-layout frames
            // before it can stop early.
            while (Time.realtimeSinceStartup < deadline && (captured.Count < 3 || (boss && (!captured.Contains(NetworkEnemyAction.BossFissure) || layoutFrames < 30))))
            {
                // WaitForEndOfFrame resumes after all cameras and GUI have rendered, which is when
                // ScreenCapture can read the finished frame and on-screen layout is final.
                yield return new WaitForEndOfFrame();
                // A frame counts toward the pair check only while both burst labels are active and
                // still belong to the player's transform. Merging or reassignment that changes the
                // recipient stops the count.
                if (burstNormal != null && burstEmphasized != null
                    && burstNormal.gameObject.activeInHierarchy
                    && burstEmphasized.gameObject.activeInHierarchy
                    && burstNormal.DevelopmentRecipientId == game.Player.transform.GetInstanceID()
                    && burstEmphasized.DevelopmentRecipientId == game.Player.transform.GetInstanceID())
                {
                    burstPairFrames++;
                    if (burstNormal.DevelopmentOverlaps(burstEmphasized)) burstPairOverlaps++;
                }
                if (worldUi != null && worldUi.DevelopmentRewardNoticeVisible)
                {
                    rewardFrames++;
                    if (!worldUi.DevelopmentRewardNoticeReadable()) rewardErrors++;
                }
                // Every active DamageNumber is counted on every frame, so damageSamples counts
                // label-frames: three labels over ten frames add 30.
                foreach (DamageNumber number in FindObjectsByType<DamageNumber>(FindObjectsSortMode.None))
                {
                    damageSamples++;
                    if (!number.DevelopmentScreenSizeFits()) damageSizeErrors++;
                }
                // Capture after the impact has expanded and settled.
                if (readabilityStress && !stressCaptured && Time.realtimeSinceStartup >= stressCaptureAt)
                {
                    stressCaptured = true;
                    // The texture is destroyed in finally so it is released even if encoding or
                    // writing the file throws.
                    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                    string file = System.IO.Path.Combine(directory, "ReadabilityStress.png");
                    try { System.IO.File.WriteAllBytes(file, shot.EncodeToPNG()); }
                    finally { Destroy(shot); }
                    Debug.Log("[CombatReadabilityCapture] path=" + file + " syntheticRewardAndDamageText=True");
                }
                // Increases on every loop iteration, so it equals the number of frames sampled. A
                // missing world UI counts as an error frame for both the guide and enemy-bar
                // checks.
                guideFrames++;
                if (worldUi == null || !worldUi.DevelopmentFirstRoomGuideMatches() || !worldUi.DevelopmentEncounterTextFits(out _)) guideErrorFrames++;
                if (worldUi == null || worldUi.DevelopmentEnemyBarEncounterOverlaps() != 0) enemyBarHudOverlapFrames++;
                if (worldUi != null && worldUi.DevelopmentAudioSubtitleVisible)
                {
                    subtitleFrames++;
                    if (!worldUi.DevelopmentAudioSubtitleReadable) subtitleReadabilityErrors++;
                }
                if (checkWorldFill)
                {
                    objectiveMeshFrames++;
                    if (worldUi == null || !worldUi.DevelopmentObjectiveProgressMeshMatches(out _)) objectiveMeshErrors++;
                }
                // Checked on every frame. A missing runtime UI counts as an error.
                if (runtimeUi == null || !runtimeUi.DevelopmentVitalReadoutUnambiguous) vitalErrorFrames++;
                if (worldUi != null && worldUi.DevelopmentTargetPresentationVisible)
                {
                    targetFrames++;
                    // Also returns whether the compact caption is showing. Compact frames are
                    // reported, and detail frames are worked out as targetFrames minus
                    // compactTargetFrames.
                    if (!worldUi.DevelopmentTargetCaptionState(out bool compactTarget)) captionErrorFrames++;
                    if (compactTarget) compactTargetFrames++;
                    worldUi.DevelopmentTargetLabelReadable(out int targetOverlaps, out bool targetTextFits);
                    if (targetOverlaps > 0) targetOverlapFrames++;
                    if (!targetTextFits) targetClippedFrames++;
                    if (locatorHud != null && locatorHud.DevelopmentTargetLabelOverlaps() > 0) locatorTargetOverlapFrames++;
                }
                if (worldUi != null)
                {
                    if (worldUi.DevelopmentTargetLabelVisible)
                    {
                        // Only the font size is used here; the other outputs are discarded.
                        worldUi.DevelopmentTargetTextSample(out float targetFontPixels, out _, out _, out _);
                        targetTextFrames++;
                        targetTextMinPixels = Mathf.Min(targetTextMinPixels, targetFontPixels);
                        targetTextMaxPixels = Mathf.Max(targetTextMaxPixels, targetFontPixels);
                        // Gate the preview size only. Horizontal size is measurement-gated separately.
                        if (worldUi.TargetTextReadableEnabled && targetFontPixels < 13.9f) targetTextSizeErrors++;
                    }
                    // Counted only when the title is visible with at least one damage number.
                    // These counters are only logged and are not part of the verdict.
                    worldUi.DevelopmentTargetDamageSample(out bool titleVisible, out int titleNumbers, out int titleDamageOverlaps, out _, out bool titleFallback);
                    if (titleVisible && titleNumbers > 0)
                    {
                        targetDamageFrames++;
                        if (titleDamageOverlaps > 0) targetDamageOverlapFrames++;
                        if (titleFallback) targetDamageFallbackFrames++;
                    }
                }
                // The connection-notice checks assume worldUi and runtimeUi exist whenever the
                // fixture flag is set.
                if (noticeEnabled)
                {
                    noticeFrames++;
                    int hudOverlaps = worldUi.DevelopmentConnectionNoticeOverlaps(runtimeUi.DevelopmentConnectionNoticeRect);
                    int edgeOverlaps = worldUi.DevelopmentNoticeEdgeOverlaps(runtimeUi.DevelopmentConnectionNoticeRect);
                    if (hudOverlaps != 0 || edgeOverlaps != 0)
                    {
                        noticeOverlapFrames++;
                        // Only the first overlapping frame is logged, so a lasting overlap does
                        // not produce one warning per frame.
                        if (noticeOverlapFrames == 1)
                            Debug.LogWarning($"[CombatNoticeOverlap] frame={noticeFrames} hud={hudOverlaps} edges={edgeOverlaps}");
                    }
                }
                if (worldUi != null && worldUi.BossCombatHudActive)
                {
                    encounterFrames++;
                    // One frame counts as a single failure when any of the four separation or fit
                    // checks fails, or when the runtime UI is missing.
                    if (!worldUi.DevelopmentEncounterHudSeparated(out _)
                        || !worldUi.DevelopmentEncounterTextFits(out _)
                        || !worldUi.DevelopmentAttackAnnouncementSeparated(out _)
                        || runtimeUi == null || !runtimeUi.DevelopmentCombatStatusTextFits(out _))
                        encounterOverlapFrames++;
                }
                // Layout frames count only while at least one edge-guidance layout is active. The
                // boss run needs 30 of them both to stop early and to pass.
                if (worldUi != null && worldUi.EdgeGuidanceLayoutActiveCount > 0)
                {
                    layoutFrames++;
                    if (worldUi.DevelopmentCountEdgeHudOverlaps() > 0) hudOverlapFrames++;
                }
                // Captured.Add inside the condition skips actions already photographed, and the
                // break limits it to one new screenshot per frame.
                foreach (EnemyAgent enemy in game.Enemies)
                {
                    if (enemy == null || !enemy.IsTelegraphingAttack || !captured.Add(enemy.CurrentWarningAction)) continue;
                    string path = System.IO.Path.Combine(directory,
                        enemy.CurrentWarningAction + ".png");
                    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                    try { System.IO.File.WriteAllBytes(path, shot.EncodeToPNG()); }
                    finally { Destroy(shot); }
                    Debug.Log($"[CombatGpuCapture] action={enemy.CurrentWarningAction} mergedTargets={locatorHud?.MergedTargetCount ?? 0} mergedStatuses={locatorHud?.MergedStatusCount ?? 0} activeTargets={BossFissureTargetIndicator.ActiveCount} path={path}");
                    break;
                }
            }
            // Driving is turned off before input is cleared so that Update cannot queue another
            // virtual input afterwards.
            driving = false;
            game.Player.ClearTransientInput();
            bool sealCombatPassed = true;
            // The seal check runs only for non-boss runs with its flag set; otherwise it counts as
            // passed.
            if (!boss && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentSealCombatCapture") >= 0)
                yield return CheckSealCombat(directory, result => sealCombatPassed = result);
            Debug.developerConsoleVisible = console;
            // Confirms that the scenario really ran: input fired, warnings were seen and captured,
            // the resolution held, and the run neither ended nor finished.
            bool exercised = attacks > 0 && measuredWarnings > 0 && captured.Count > 0
                && Screen.width == width && Screen.height == height
                && !game.IsRunOver && !game.IsRunComplete;
            // Boss runs must also have seen enough edge layout and a BossFissure capture.
            // Otherwise the layout check could pass without being exercised.
            bool layoutPassed = hudOverlapFrames == 0 && (!boss || (layoutFrames >= 30 && captured.Contains(NetworkEnemyAction.BossFissure)));
            // Encounter HUD frames come only from the boss combat HUD, so the 30-frame minimum
            // applies only to boss runs.
            layoutPassed &= encounterOverlapFrames == 0 && (!boss || encounterFrames >= 30);
            // guideFrames equals the number of loop iterations, so a loop that ends early after
            // fewer than 30 frames fails this gate.
            bool guidePassed = guideFrames >= 30 && guideErrorFrames == 0 && enemyBarHudOverlapFrames == 0;
            layoutPassed &= guidePassed;
            // The subtitle gate needs 30 frames with a subtitle visible, so a run in which no
            // subtitle appears fails.
            bool subtitlePassed = subtitleFrames >= 30 && subtitleReadabilityErrors == 0;
            layoutPassed &= subtitlePassed;
            // The minimum sample counts apply only under stress; in normal runs only the error
            // counts matter.
            bool readabilityPassed = rewardErrors == 0 && damageSizeErrors == 0 && (!readabilityStress || (rewardFrames >= 10 && damageSamples >= 30));
            if (readabilityStress)
            {
                bool pairPassed = burstPairFrames >= 10 && burstPairOverlaps == 0;
                readabilityPassed &= pairPassed;
                Debug.Log($"[DamageBurstSpacing] frames={burstPairFrames} overlaps={burstPairOverlaps} passed={pairPassed} syntheticSameRecipient=True");
            }
            layoutPassed &= readabilityPassed;
            Debug.Log($"[CombatReadability] rewardFrames={rewardFrames} rewardErrors={rewardErrors} damageSamples={damageSamples} damageSizeErrors={damageSizeErrors} stress={readabilityStress} passed={readabilityPassed}");
            Debug.Log($"[CombatGpuFirstRoomGuide] frames={guideFrames} textErrors={guideErrorFrames} enemyBarHudOverlapFrames={enemyBarHudOverlapFrames} passed={guidePassed}");
            Debug.Log($"[CombatGpuAudioSubtitle] frames={subtitleFrames} readabilityErrors={subtitleReadabilityErrors} minimumDesktopPixels=14 passed={subtitlePassed}");
            // The target gate needs 30 target-visible frames and no overlap, clipping, locator,
            // caption or vital errors. Vital errors are checked on every frame, not just on target
            // frames.
            bool targetPassed = targetFrames >= 30 && targetOverlapFrames == 0 && targetClippedFrames == 0
                && locatorTargetOverlapFrames == 0 && captionErrorFrames == 0 && vitalErrorFrames == 0;
            layoutPassed &= targetPassed;
            Debug.Log($"[CombatGpuTargetLabel] frames={targetFrames} overlapFrames={targetOverlapFrames} clippedFrames={targetClippedFrames} passed={targetPassed}");
            Debug.Log($"[CombatGpuLocatorTargetLabel] frames={targetFrames} overlapFrames={locatorTargetOverlapFrames} passed={locatorTargetOverlapFrames == 0}");
            Debug.Log($"[CombatGpuCompactHud] compactTargetFrames={compactTargetFrames} detailFrames={targetFrames - compactTargetFrames} captionErrorFrames={captionErrorFrames} vitalErrorFrames={vitalErrorFrames} passed={targetPassed}");
            if (checkWorldFill)
            {
                // The world-fill gate needs 30 mesh frames with no errors, plus one geometry probe
                // made after the loop.
                bool geometryPassed = worldUi != null && worldUi.DevelopmentProbeWorldFillGeometry();
                bool fillPassed = objectiveMeshFrames >= 30 && objectiveMeshErrors == 0 && geometryPassed;
                layoutPassed &= fillPassed;
                Debug.Log($"[CombatGpuObjectiveMesh] frames={objectiveMeshFrames} errorFrames={objectiveMeshErrors} geometryPassed={geometryPassed} passed={fillPassed}");
            }
            if (noticeEnabled)
            {
                // The reservation probe is run before the notice is switched off, and the notice
                // is hidden again here whether or not the check passed.
                bool geometryPassed = worldUi.DevelopmentProbeNoticeReservation(runtimeUi.DevelopmentConnectionNoticeRect);
                bool noticePassed = noticeFrames >= 30 && noticeOverlapFrames == 0 && geometryPassed;
                layoutPassed &= noticePassed;
                runtimeUi.DevelopmentSetLiveConnectionNotice(false);
                Debug.Log($"[CombatGpuConnectionNotice] frames={noticeFrames} overlapFrames={noticeOverlapFrames} geometryPassed={geometryPassed} passed={noticePassed} noticeFixture=True");
            }
            Debug.Log($"[CombatGpuEncounterHud] frames={encounterFrames} overlapFrames={encounterOverlapFrames} passed={encounterOverlapFrames == 0 && (!boss || encounterFrames >= 30)}");
            Debug.Log($"[CombatGpuHudLayout] frames={layoutFrames} overlapFrames={hudOverlapFrames} resolution={Screen.width}x{Screen.height} passed={layoutPassed}");
            // Applied after the HUD layout log line, so that line's passed value does not include
            // the blocked-edge fallback probe.
            layoutPassed &= worldUi != null && worldUi.DevelopmentProbeBlockedEdgeFallback();
            Debug.Log($"[CombatGpuProbe] scenario={scenario} exercised={exercised} performancePassed={performancePassed} target120Hz={target120Hz && !uncappedDiagnostic} uncappedDiagnostic={uncappedDiagnostic} capSettleDiagnostic={capSettleDiagnostic} nativePacingDiagnostic={nativePacingDiagnostic} performanceGate={(target120Hz || nativePacingDiagnostic ? "sample-only" : "mobile-threshold")} attacks={attacks} warningSamples={measuredWarnings} warningTypes={measuredTypes} captures={captured.Count} aiEnabled=True saveInMemory={DevelopmentStorageScope.InMemoryValidation}");
            Debug.Log($"[CombatGpuTargetDamage] jointFrames={targetDamageFrames} overlapFrames={targetDamageOverlapFrames} fallbackFrames={targetDamageFallbackFrames} exercised={targetDamageFrames > 0} selectedRecipientOnly=True titleSlotVsLocalFace=True glyphPixels=False observationOnly=True");
            // The minimum is reported as 0 when no target-label frame was sampled, to avoid
            // printing infinity.
            Debug.Log($"[CombatGpuTargetText] frames={targetTextFrames} minFontPixels={(targetTextFrames > 0 ? targetTextMinPixels : 0f):F2} maxFontPixels={targetTextMaxPixels:F2} sizeErrors={targetTextSizeErrors} exercised={targetTextFrames > 0} preview={worldUi?.TargetTextReadableEnabled} glyphPixelMinimum=False supportedViewportAtLeast540=True previewSizeGateOnly=True");
            // Every gate must hold together. targetTextSizeErrors is checked here on its own and
            // is not part of layoutPassed.
            completed.Invoke(exercised && performancePassed && layoutPassed && sealCombatPassed && groupingPassed && targetTextSizingPassed && targetLabelWidthPassed && targetTextSizeErrors == 0);
        }
        /// <summary>
        /// Spawns damage labels against three empty GameObjects used as recipients and checks
        /// grouping, lane and sizing rules. Each label it makes is recorded in owned and destroyed
        /// in finally along with the recipients. The result is passed to completed only after
        /// cleanup has finished.
        /// </summary>
        IEnumerator CheckDamageNumberGrouping(System.Action<bool> completed)
        {
            GameObject enemyA = new GameObject("Damage Group Test A");
            GameObject enemyB = new GameObject("Damage Group Test B");
            GameObject movingHit = new GameObject("Damage Moving Hit Origin Test");
            HashSet<DamageNumber> owned = new HashSet<DamageNumber>();
            bool passed = true;
            int checks = 0;
            try
            {
                // Registers a spawned label for cleanup and returns it unchanged, so spawns can be
                // wrapped inline.
                DamageNumber Own(DamageNumber number)
                {
                    owned.Add(number);
                    return number;
                }
                // Every label from this helper uses the same offset and colour, so only the
                // recipient, emphasis and callout decide whether labels merge.
                DamageNumber Spawn(Transform target, float damage, bool emphasis = false, string callout = null)
                {
                    return Own(DamageNumber.Spawn(Vector3.up * 2f, damage, Color.white, emphasis, callout, target));
                }
                // Each case adds to the check count and ANDs into passed, so later cases still run
                // after a failure and every failing case is logged by name.
                void Expect(string name, bool valid)
                {
                    checks++;
                    passed &= valid;
                    if (!valid) Debug.LogError("[DamageNumberGroupingFailure] case=" + name);
                }

                // Sequential hits on one recipient display one stable total and count.
                DamageNumber first = Spawn(enemyA.transform, 10.4f);
                DamageNumber merged = Spawn(enemyA.transform, 20.4f);
                // The totals are 10.4 + 20.4 = 30.8, which displays as "31 x2": the rounded sum
                // followed by the hit count.
                Expect("sum-and-count", first == merged && first.DevelopmentHitCount == 2
                    && Mathf.Abs(first.DevelopmentDisplayedDamage - 30.8f) < .001f
                    && first.DevelopmentText == "31 x2");
                Expect("different-recipient", Spawn(enemyB.transform, 7f) != first);
                DamageNumber emphasized = Spawn(enemyA.transform, 3f, true, "BREAK");
                DamageNumber seal = Spawn(enemyA.transform, 4f, true, "WEAK");
                // An emphasized label without a callout must also stay apart from the plain group.
                Expect("callout-and-emphasis", emphasized != first && seal != emphasized
                    && Spawn(enemyA.transform, 5f, true) != first);
                Expect("callout-lanes", emphasized.DevelopmentPresentationLane != seal.DevelopmentPresentationLane);
                DamageNumber colored = Own(DamageNumber.Spawn(Vector3.up * 2f, 5f, Color.red, false, null, enemyA.transform));
                Expect("color", colored != first);
                // Labels spawned without a recipient never merge, even with identical damage.
                Expect("unscoped", Spawn(null, 1f) != Spawn(null, 1f));

                Rect viewport = new Rect(0f, 0f, 100f, 100f);
                // Here the rectangles intersect over x 5–20 and y 15–30, which lies inside the
                // 100x100 viewport, so the overlap counts.
                Expect("viewport-intersection-visible", DamageNumber.DevelopmentOverlapWithinViewport(
                    new Rect(-10f, 10f, 30f, 20f), new Rect(5f, 15f, 20f, 20f), viewport));
                // These rectangles intersect over x 105–120, which lies entirely outside the
                // viewport, so the overlap does not count.
                Expect("viewport-intersection-outside", !DamageNumber.DevelopmentOverlapWithinViewport(
                    new Rect(90f, 10f, 30f, 20f), new Rect(105f, 15f, 20f, 20f), viewport));
                // Rectangles that only touch at the viewport edge share no area.
                Expect("viewport-edge-no-area", !DamageNumber.DevelopmentOverlapWithinViewport(
                    new Rect(90f, 10f, 10f, 20f), new Rect(100f, 15f, 20f, 20f), viewport));
                // Label scale follows screen height relative to 1080. On desktop it never drops
                // below 0.625, so a 540-pixel screen gives 0.625 rather than 0.5, while mobile
                // uses the plain ratio.
                float damageGroupScale = Application.isMobilePlatform
                    ? Screen.height / 1080f : Mathf.Max(.625f, Screen.height / 1080f);
                // At scale 1 the caps are 96x24 pixels for plain labels and 160x32 for emphasized
                // ones. At 1440 pixels high the scale is about 1.333, which gives caps of 128x32
                // and about 213x43.
                Expect("desktop-damage-size-cap", Mathf.Abs(first.DevelopmentPresentationScale - damageGroupScale) < .0001f
                    && Vector2.Distance(first.DevelopmentScreenSizeLimit, new Vector2(96f, 24f) * damageGroupScale) < .001f
                    && Vector2.Distance(emphasized.DevelopmentScreenSizeLimit, new Vector2(160f, 32f) * damageGroupScale) < .001f);
                Debug.Log($"[DamageNumberSizeCaps] screen={Screen.width}x{Screen.height} scale={first.DevelopmentPresentationScale:F4} ordinary={first.DevelopmentScreenSizeLimit} emphasized={emphasized.DevelopmentScreenSizeLimit} glyphMinimum=False mobileUnchanged=True");
                // Pure calls to the lane-conflict helper with fixed inputs. At these origins lane
                // 1 against lane 0 must conflict while lane 2 against lane 0 must not, and the
                // same-origin case must not conflict.
                Expect("moving-origin-adjacent-conflict", DamageNumber.DevelopmentProjectedLaneConflict(364.51f, 1, 374.33f, 0, 46f, .625f));
                Expect("moving-origin-next-lane-clear", !DamageNumber.DevelopmentProjectedLaneConflict(364.51f, 2, 374.33f, 0, 46f, .625f));
                Expect("same-origin-pitch-clear", !DamageNumber.DevelopmentProjectedLaneConflict(300f, 1, 300f, 0, -38f, 1f));

                // Falls back to any camera when there is no main camera. The code assumes at least
                // one camera exists.
                Camera hitCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
                // Screen centre, 15 world units in front of the camera.
                Vector3 hitPoint = new Vector3(Screen.width * .5f, Screen.height * .5f, 15f);
                DamageNumber primary = Own(DamageNumber.Spawn(hitCamera.ScreenToWorldPoint(hitPoint), 10f, Color.yellow, true, "A", movingHit.transform));
                // The second hit lands 10 scaled pixels lower: 10 pixels at scale 1, or 6.25 at
                // the 0.625 desktop minimum.
                hitPoint.y -= 10f * damageGroupScale;
                DamageNumber secondary = Own(DamageNumber.Spawn(hitCamera.ScreenToWorldPoint(hitPoint), 11f, Color.yellow, true, "B", movingHit.transform));
                Debug.Log($"[DamageNumberHitOriginFixture] phase=spawn camera={hitCamera.name} a=[{primary.DevelopmentGeometry()}] b=[{secondary.DevelopmentGeometry()}] syntheticDisplayOnly=True");
                // The first label must take lane 0. The second must skip to lane 2 on desktop but
                // only lane 1 on mobile.
                Expect("moving-origin-stable-reservation", primary.DevelopmentPresentationLane == 0
                    && secondary.DevelopmentPresentationLane == (Application.isMobilePlatform ? 1 : 2));
                // Labels with NaN, infinite or negative damage must not spawn. Since they return
                // null, they are not added to owned.
                Expect("invalid", DamageNumber.Spawn(Vector3.zero, float.NaN, Color.white, false, null, null) == null
                    && DamageNumber.Spawn(Vector3.zero, float.PositiveInfinity, Color.white, false, null, null) == null
                    && DamageNumber.Spawn(Vector3.zero, -1f, Color.white, false, null, null) == null);
                // The short wait and end-of-frame let both labels render, so the second geometry
                // log and the spacing check use rendered positions.
                yield return new WaitForSeconds(.08f);
                yield return new WaitForEndOfFrame();
                Debug.Log($"[DamageNumberHitOriginFixture] phase=rendered camera={hitCamera.name} a=[{primary.DevelopmentGeometry()}] b=[{secondary.DevelopmentGeometry()}] syntheticDisplayOnly=True");
                Expect("moving-origin-rendered-spacing", !primary.DevelopmentFaceOverlaps(secondary, true)
                    && primary.DevelopmentPresentationLane == 0);

                // This is the third hit in the first group, after 10.4 and 20.4.
                Expect("within-window", Spawn(enemyA.transform, 1f) == first && first.DevelopmentHitCount == 3);
                // The first group started at least 0.21 s ago, which is more than the 0.18 s
                // window logged below. Only 0.13 s have passed since the hit at 478, so this check
                // passes only if the window is measured from the group's first hit, not extended
                // by later hits.
                yield return new WaitForSeconds(.13f);
                DamageNumber afterWindow = Spawn(enemyA.transform, 9f);
                Expect("fixed-window", afterWindow != first && afterWindow.DevelopmentHitCount == 1
                    && first.DevelopmentHitCount == 3);
                int firstLane = first.DevelopmentPresentationLane;
                // Overlap rejection is intentionally evaluated at rendered pixels, not authored points.
                yield return new WaitForEndOfFrame();
                // The new group must take a different lane without overlapping, and the old group
                // must keep its lane.
                Expect("next-window-spacing", afterWindow.DevelopmentPresentationLane != firstLane
                    && !first.DevelopmentOverlaps(afterWindow) && first.DevelopmentPresentationLane == firstLane);

                first.gameObject.SetActive(false);
                // Disabling the old group must leave the newer one open to merges: 9 + 3 = 12,
                // shown as "12 x2".
                Expect("old-disable-keeps-new", Spawn(enemyA.transform, 3f) == afterWindow
                    && afterWindow.DevelopmentText == "12 x2");
                afterWindow.gameObject.SetActive(false);
                DamageNumber fresh = Spawn(enemyA.transform, 4f);
                // The lane released at 489 when the first group was disabled must be handed to the
                // next new group.
                Expect("released-lane-reused", fresh.DevelopmentPresentationLane == firstLane);
                Expect("disabled-group-detached", fresh != afterWindow && fresh.DevelopmentHitCount == 1);
                // Configure must reset the label to a single hit showing the new amount and take
                // it out of grouping, so the next spawn on the same recipient starts a separate
                // label.
                fresh.Configure(6f, Color.white, false, null);
                Expect("configure-reset", fresh.DevelopmentText == "6" && fresh.DevelopmentHitCount == 1
                    && Spawn(enemyA.transform, 2f) != fresh);
            }
            finally
            {
                // Labels destroyed earlier compare equal to null and are skipped.
                foreach (DamageNumber number in owned)
                    if (number != null) Destroy(number.gameObject);
                Destroy(enemyA);
                Destroy(enemyB);
                Destroy(movingHit);
            }
            // The 0.18 window in this line is a fixed literal.
            Debug.Log($"[DamageNumberGrouping] checks={checks} passed={passed} actualDamageApplied=False fixedWindow={0.18f}");
            completed.Invoke(passed);
        }
        /// <summary>
        /// Starts a combat room with the encounter objective and moves the player onto each of
        /// three seals for 6 realtime seconds, 18 s in all, sampling after each rendered frame. It
        /// counts telegraph discs within 1.7 units of the seal and within 0.65 of its centre. It
        /// saves one screenshot for each distinct state, which means at most four: sealed or
        /// charging, combined with centre or edge.
        /// </summary>
        IEnumerator CheckSealCombat(string directory, System.Action<bool> completed)
        {
            EncounterObjectiveController objective = FindFirstObjectByType<EncounterObjectiveController>();
            // With no objective in the scene the check fails at once.
            if (objective == null) { completed.Invoke(false); yield break; }
            objective.BeginRoom(ExpeditionRoomType.Combat, 1, 0);
            int frames = 0, overlaps = 0, centerOverlaps = 0, presentationErrors = 0, aiErrors = 0;
            HashSet<string> capturedStates = new HashSet<string>();
            for (int index = 0; index < 3; index++)
            {
                // Input is cleared before each teleport. The player is placed one unit above the
                // seal position.
                game.Player.ClearTransientInput();
                game.Player.transform.position = objective.DevelopmentSealPosition(index) + Vector3.up;
                float deadline = Time.realtimeSinceStartup + 6f;
                while (Time.realtimeSinceStartup < deadline)
                {
                    yield return new WaitForEndOfFrame();
                    frames++;
                    if (!objective.DevelopmentSealPresentationMatches()) presentationErrors++;
                    foreach (EnemyAgent enemy in game.Enemies)
                        if (enemy != null && !enemy.IsDying && !enemy.enabled) aiErrors++;
                    int count = EnemyAttackTelegraph.DevelopmentCountDiscOverlaps(
                        objective.DevelopmentSealPosition(index), 1.7f);
                    // Frames without a nearby disc still count toward frames but add no overlap
                    // and take no screenshot.
                    if (count == 0) continue;
                    overlaps++;
                    bool centerCovered = EnemyAttackTelegraph.DevelopmentCountDiscOverlaps(
                        objective.DevelopmentSealPosition(index), 0.65f) > 0;
                    if (centerCovered) centerOverlaps++;
                    string state = (objective.DevelopmentSealComplete(index) ? "sealed" : "charging") + (centerCovered ? "-center" : "-edge");
                    // Only the first frame of each state is captured.
                    if (!capturedStates.Add(state)) continue;
                    string path = System.IO.Path.Combine(directory, "seal-combat-" + state + ".png");
                    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                    try { System.IO.File.WriteAllBytes(path, shot.EncodeToPNG()); }
                    finally { Destroy(shot); }
                    Debug.Log($"[SealCombatCapture] state={state} overlaps={count} path={path} aiEnabled=True scriptedPositions=True injectedWarnings=False");
                }
            }
            // Passing needs at least 10 edge and 10 centre overlap frames, a capture taken while
            // sealed with the centre covered, and a completed objective once all three seals have
            // been visited.
            bool passed = frames >= 30 && overlaps >= 10 && centerOverlaps >= 10 && capturedStates.Contains("sealed-center") && objective.IsComplete
                && presentationErrors == 0 && aiErrors == 0;
            Debug.Log($"[SealCombatRegression] frames={frames} overlapFrames={overlaps} centerOverlapFrames={centerOverlaps} presentationErrors={presentationErrors} aiErrors={aiErrors} sealed={objective.IsComplete} captures={capturedStates.Count} passed={passed} footprintOnly=True readabilityRequiresImageReview=True");
            completed.Invoke(passed);
        }
    }
}
