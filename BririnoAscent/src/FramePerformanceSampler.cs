/*
 * Measures frame pacing over a timed window as Unity coroutines and reports the results through
 * logs and a callback. Measure scores unscaled frame deltas against fixed mobile thresholds.
 * MeasureTargetFramePacing scores them against a budget derived from a target rate, and it can add
 * profiler markers, FrameTiming data, hitch windows and a completed-frame trace file. Both loops
 * share the static excludedCaptureFrames counter, which ExcludeNextCaptureFrames raises so that
 * the next few frames are skipped. Command-line options gate a SampleAttribution helper that may
 * override pacing or render scale for one sample and restores them when disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

namespace Bririno.Ascent
{
    public static class FramePerformanceSampler
    {
        /// <summary>
        /// Frames still to be dropped by whichever measuring loop is running. Each loop iteration
        /// that sees a positive count decrements it instead of recording a sample. The field is
        /// static, so a request made before a measurement starts carries into it, and a count left
        /// over when one measurement ends carries into the next.
        /// </summary>
        static int excludedCaptureFrames;
        internal const int DevelopmentSampleFixedSeed = 740002;
        /// <summary>
        /// Samples one unscaled delta per yielded frame until the real-time deadline passes, then
        /// sorts the samples and builds a Report. The VFX rejection counters are read at the start
        /// and subtracted at the end, so the report holds only the rejections made during this
        /// window. The VFX peak is taken as-is from CombatVfxBudget.
        /// </summary>
        public static IEnumerator Measure(string scenario, float duration, Action<Report> completed)
        {
            // The helper exists only when development options ask for it, and
            // CreateSampleAttribution yields null on failure. Every later use therefore goes
            // through ?. and the sample still runs. The using declaration disposes the helper,
            // restoring any overridden settings, when the enumerator finishes or is disposed.
            using var context = DevelopmentSampleContextRequested ? CreateSampleAttribution() : null;
            var initialVfxRejected = CombatVfxBudget.RejectedCount;
            var initialCriticalRejected = CombatVfxBudget.CriticalRejectedCount;
            // The capacity assumes about 65 frames per second, so a 10 s window reserves 650
            // slots. The list still grows if more frames arrive.
            var cumulativeMs = new List<float>(Mathf.CeilToInt(duration * 65f));
            // Real time is used so the window length does not depend on Time.timeScale.
            var end = Time.realtimeSinceStartup + duration;
            // end - duration is the start instant, so the context measures elapsed time from the
            // same point the loop started.
            context?.Begin(end - duration);
            while (Time.realtimeSinceStartup < end)
            {
                // Each resume follows one rendered frame, and the delta read after it belongs to
                // the frame just finished.
                yield return null;
                // The context is told about the exclusion before the counter is decremented, so
                // both sides agree on whether this frame is skipped.
                context?.Observe(excludedCaptureFrames > 0);
                if (excludedCaptureFrames > 0) excludedCaptureFrames--;
                else
                {
                    float milliseconds = Time.unscaledDeltaTime * 1000f;
                    // Zero, negative, NaN and infinite deltas are dropped, so Frames can be
                    // smaller than the number of loop iterations.
                    if (IsValidFrameTime(milliseconds)) cumulativeMs.Add(milliseconds);
                }
            }
            // Sorting in place lets Percentile index by rank and makes the last element the
            // maximum.
            cumulativeMs.Sort();
            float cumulative = 0f; int slow = 0;
            // Frames above 33.34 ms count as slow. The slow ratio is slow frames divided by
            // accepted frames.
            foreach (float value in cumulativeMs) { cumulative += value; if (value > 33.34f) slow++; }
            // With no accepted frames, the average, percentiles and maximum become 999 ms and the
            // slow ratio becomes 1, and these values fail Passed. Example: samples of 10, 20 and
            // 40 ms give an average of 23.33, a p95, p99 and max of 40, and a slow ratio of 1/3.
            var result = new Report(scenario, cumulativeMs.Count, cumulativeMs.Count > 0 ? cumulative / cumulativeMs.Count : 999f,
                Percentile(cumulativeMs, 0.95f), Percentile(cumulativeMs, 0.99f), cumulativeMs.Count > 0 ? cumulativeMs[cumulativeMs.Count - 1] : 999f,
                cumulativeMs.Count > 0 ? (float)slow / cumulativeMs.Count : 1f,
                CombatVfxBudget.PeakActiveCount, CombatVfxBudget.RejectedCount - initialVfxRejected,
                CombatVfxBudget.CriticalRejectedCount - initialCriticalRejected);
            // Log compares its iteration count with Frames plus its own excluded and invalid
            // counts, and it prints 180 as the minimum frame figure.
            context?.Log(scenario, duration, result.Frames);
            // The VFX limit printed here is read live from CombatVfxQuality.Active, the same
            // source Passed compares VfxPeak against.
            Debug.Log($"[MobilePerformance] scenario={result.Scenario} frames={result.Frames} avg={result.AverageMs:0.00}ms " +
                $"p95={result.P95Ms:0.00}ms p99={result.P99Ms:0.00}ms max={result.MaximumMs:0.00}ms " +
                $"slow33={result.SlowFrameRatio * 100f:0.00}% vfxPeak={result.VfxPeak}/" +
                $"{CombatVfxQuality.Active.MaxActiveEffects} vfxRejected={result.VfxRejected} " +
                $"criticalRejected={result.CriticalVfxRejected} resolution={Screen.width}x{Screen.height} " +
                $"passed={result.Passed}");
            // A null callback is allowed; the report has already been logged.
            completed?.Invoke(result);
        }
        /// <summary>
        /// Raises the pending exclusion count but never lowers it. With 6 pending, a call with 4
        /// leaves 6; with 2 pending it becomes 4; a negative count acts as 0.
        /// </summary>
        public static void ExcludeNextCaptureFrames(int count = 4) =>
            excludedCaptureFrames = Mathf.Max(excludedCaptureFrames, Mathf.Max(0, count));
        /// <summary>
        /// True only under manual play review, outside a running network session, on a real
        /// graphics device, and with at least one of the four sample switches present. A null
        /// Active launcher counts as not running. Every development flag below depends on this one,
        /// directly or through another flag.
        /// </summary>
        internal static bool DevelopmentSampleContextRequested =>
            DevelopmentStorageScope.ManualPlayReview &&
            NetworkSessionLauncher.Active?.IsRunning != true &&
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
            (SampleOption("-ascentPerformanceSampleContext") ||
             SampleOption("-ascentPerformanceSampleAttribution") ||
             SampleOption("-ascentPerformanceSampleRecorders") ||
             SampleOption("-ascentPerformanceSampleTiming"));
        /// <summary>
        /// Matches the whole argument exactly and with case sensitivity, so a switch that carries a
        /// suffix such as =1 does not count.
        /// </summary>
        static bool SampleOption(string option) => Array.Exists(Environment.GetCommandLineArgs(), argument => argument == option);
        /// <summary>
        /// Reads the first argument with the render-scale prefix and parses its value with
        /// invariant culture, so 1.25 parses the same on every locale. A value outside 0.5 to 2,
        /// unparsable text or a missing argument gives 0, which the constructor treats as no
        /// override.
        /// </summary>
        static float SampleRenderScale()
        {
            var argument = Array.Find(Environment.GetCommandLineArgs(),
                value => value.StartsWith("-ascentPerformanceSampleRenderScale=", StringComparison.Ordinal));
            return argument != null &&
                   float.TryParse(argument.Substring("-ascentPerformanceSampleRenderScale=".Length),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) &&
                   scale >= 0.5f && scale <= 2f
                ? scale
                : 0f;
        }
        /// <summary>
        /// Same pattern for the target rate: an integer from 30 to 240 inclusive is returned, and
        /// anything else gives 0, meaning no override. For example, 29 and 300 both give 0.
        /// </summary>
        static int SampleTargetFps()
        {
            var argument = Array.Find(Environment.GetCommandLineArgs(),
                value => value.StartsWith("-ascentPerformanceSampleTargetFps=", StringComparison.Ordinal));
            return argument != null &&
                   int.TryParse(argument.Substring("-ascentPerformanceSampleTargetFps=".Length), out var target) &&
                   target >= 30 && target <= 240
                ? target
                : 0;
        }
        /// <summary>
        /// The pacing measurement creates its context-only helper only when the plain context
        /// switch is present.
        /// </summary>
        internal static bool DevelopmentPacingContextRequested =>
            DevelopmentSampleContextRequested && SampleOption("-ascentPerformanceSampleContext");
        /// <summary>
        /// Desktop only. It needs the settle switch plus one of the two 120 Hz review switches.
        /// </summary>
        internal static bool DevelopmentPacingSettleRequested =>
            DevelopmentPacingContextRequested && !Application.isMobilePlatform &&
            SampleOption("-ascentDesktopAiPacingSettle") &&
            (SampleOption("-ascentDesktopWave120HzReview") || SampleOption("-ascentDesktopBoss120HzReview"));
        /// <summary>
        /// Needs the attack-timing smoke switch and some display argument. Whether the display
        /// value is supported is checked later in DevelopmentPrepareSampleDisplay.
        /// </summary>
        internal static bool DevelopmentSampleDisplayRequested =>
            DevelopmentSampleContextRequested && !Application.isMobilePlatform &&
            SampleOption("-ascentEnemyAttackTimingSmoke") &&
            Array.Exists(Environment.GetCommandLineArgs(),
                argument => argument.StartsWith("-ascentPerformanceSampleDisplay=", StringComparison.Ordinal));
        internal static bool DevelopmentSampleFixedSeedRequested =>
            DevelopmentSampleDisplayRequested && SampleOption("-ascentPerformanceSampleFixedSeed");
        /// <summary>
        /// Desktop only. It needs the fixed-seed switch and one of the two 120 Hz review switches,
        /// on top of the pacing context.
        /// </summary>
        internal static bool DevelopmentAiPacingFixedSeedRequested =>
            DevelopmentPacingContextRequested && !Application.isMobilePlatform &&
            SampleOption("-ascentPerformanceSampleFixedSeed") &&
            (SampleOption("-ascentDesktopWave120HzReview") || SampleOption("-ascentDesktopBoss120HzReview"));
        /// <summary>
        /// True only for the boss review without the wave review, with both the fixed-seed and the
        /// no-extra-rune switches present.
        /// </summary>
        internal static bool DevelopmentBossExtraRuneLoadOmitted =>
            DevelopmentAiPacingFixedSeedRequested && SampleOption("-ascentDesktopBoss120HzReview") &&
            !SampleOption("-ascentDesktopWave120HzReview") && SampleOption("-ascentDesktopBossNoExtraRuneLoad");
        /// <summary>
        /// Enables the wall-clock startup trace that MeasureTargetFramePacing logs as
        /// DesktopPacingStartupTrace.
        /// </summary>
        internal static bool DevelopmentAiPacingStartupTraceRequested =>
            DevelopmentAiPacingFixedSeedRequested && SampleOption("-ascentDesktopPacingStartupTrace");
        /// <summary>
        /// Gates the completed-frame trace file. MeasureTargetFramePacing also requires
        /// captureFrameTiming before it builds one.
        /// </summary>
        internal static bool DevelopmentCompletedFrameTraceRequested =>
            DevelopmentAiPacingFixedSeedRequested && SampleOption("-ascentDesktopFrameTiming") &&
            SampleOption("-ascentDesktopCompletedFrameTrace");
        /// <summary>
        /// Tries to set a fixed windowed size before a sample and reports the outcome through
        /// completed. The callback is invoked directly on every path, so it must not be null. No
        /// measurement starts here.
        /// </summary>
        internal static IEnumerator DevelopmentPrepareSampleDisplay(Action<bool> completed)
        {
            if (!DevelopmentSampleDisplayRequested) { completed(false); yield break; }
            var requests = Array.FindAll(Environment.GetCommandLineArgs(),
                argument => argument.StartsWith("-ascentPerformanceSampleDisplay=", StringComparison.Ordinal));
            // Only a single display argument is honoured; two or more collapse to an empty request
            // and take the unsupported path.
            var request = requests.Length == 1 ? requests[0] : "";
            // The value names the height: 1080 maps to 1920 by 1080 and 1440 maps to 2560 by 1440.
            // Anything else leaves width at 0.
            var width = request == "-ascentPerformanceSampleDisplay=1080" ? 1920 :
                request == "-ascentPerformanceSampleDisplay=1440" ? 2560 : 0;
            var height = width == 1920 ? 1080 : width == 2560 ? 1440 : 0;
            if (width == 0)
            {
                Debug.LogWarning("[PerformanceSampleDisplay] ready=False " +
                    "reason=unsupported-or-duplicate-request diagnosticOnly=True " +
                    "measurementStarted=False");
                completed(false); yield break;
            }
            var attempts = 0; bool ready = false;
            // Makes up to three attempts. Each one waits 0.75 s of real time after the request so
            // the window change can take effect, then compares the actual size and mode with the
            // request.
            while (attempts < 3 && !ready)
            {
                attempts++;
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
                var deadline = Time.realtimeSinceStartup + 0.75f;
                while (Time.realtimeSinceStartup < deadline) yield return null;
                ready = Screen.width == width && Screen.height == height &&
                        Screen.fullScreenMode == FullScreenMode.Windowed;
            }
            // Logged whether or not the size was reached; completed receives the final readiness.
            Debug.Log($"[PerformanceSampleDisplay] requested={width}x{height}/Windowed " +
                $"actual={Screen.width}x{Screen.height}/{Screen.fullScreenMode} " +
                $"attempts={attempts}/3 ready={ready} diagnosticOnly=True measurementStarted=False " +
                $"savedDisplayUnchanged=True vsync={QualitySettings.vSyncCount} targetFps={Application.targetFrameRate}");
            completed(ready);
        }
        /// <summary>
        /// Logs only the exception's type name. The null result makes every context?. call in the
        /// caller a no-op.
        /// </summary>
        static SampleAttribution CreateSampleAttribution()
        {
            // Diagnostics-only optional construction failure must not abort a sample.
            try { return new SampleAttribution(); }
            catch (Exception exception)
            {
                Debug.LogWarning($"[PerformanceSampleAttribution] available=False " +
                    $"reason={exception.GetType().Name}");
                return null;
            }
        }
        /// <summary>
        /// Converts a CPU clock tick difference to milliseconds, or returns -1 when either
        /// timestamp is 0, the frequency is 0, or end precedes begin. The subtraction happens in
        /// ulong before scaling, so 1000 to 1025 ticks at 1000 Hz gives 25 ms, and timestamps near
        /// ulong.MaxValue still subtract exactly.
        /// </summary>
        static double CpuClockIntervalMs(ulong begin, ulong end, ulong frequency) =>
            begin == 0UL || end == 0UL || frequency == 0UL || end < begin
                ? -1.0 : (end - begin) * 1000.0 / frequency;
        /// <summary>
        /// Checks CpuClockIntervalMs against fixed cases. It throws InvalidOperationException if
        /// any result is more than 1e-9 off, and it returns the case count when all pass.
        /// </summary>
        public static int DevelopmentCompletedFrameClockChecks()
        {
            // Each tuple holds begin, end, frequency and the expected result. The last two cover
            // the top of the range: MaxValue minus 10 to MaxValue at 1000 Hz is 10 ms, and 1 to
            // MaxValue at a frequency of MaxValue works out to 1000 ms.
            var cases = new[] {
                (0UL, 1000UL, 1000UL, -1.0),
                (1000UL, 0UL, 1000UL, -1.0),
                (1001UL, 1000UL, 1000UL, -1.0),
                (1000UL, 1025UL, 0UL, -1.0),
                (1000UL, 1000UL, 1000UL, 0.0),
                (1000UL, 1025UL, 1000UL, 25.0),
                (unchecked((ulong)-11L), ulong.MaxValue, 1000UL, 10.0),
                (1UL, ulong.MaxValue, ulong.MaxValue, 1000.0)
            };
            foreach (var check in cases)
                if (Math.Abs(CpuClockIntervalMs(check.Item1, check.Item2, check.Item3) - check.Item4) > 1e-9)
                    throw new InvalidOperationException("Completed-frame CPU clock conversion contract failed.");
            // The log marks the timestamps as synthetic, so the check covers the conversion only,
            // not alignment with real frames.
            Debug.Log($"[CompletedFrameClockControl] checks={cases.Length} passed=True " +
                "syntheticTimestamps=True actualFrameAlignment=False");
            return cases.Length;
        }
        /// <summary>
        /// Optional per-sample helper. It snapshots the pacing settings, may apply command-line
        /// overrides, counts how each iteration was classified, and may collect profiler marker and
        /// FrameTiming samples. The expected call order is Begin, one Observe per iteration, Log,
        /// then Dispose.
        /// </summary>
        sealed class SampleAttribution : IDisposable
        {
            /// <summary>
            /// Marker names paired by index with Categories. Observe relies on fixed positions: 0
            /// is the player loop, 1 the target-rate wait, and 8 the present wait on the graphics
            /// thread, used to derive main-thread work.
            /// </summary>
            static readonly string[] Names = { "PlayerLoop", "WaitForTargetFPS",
                "BehaviourUpdate", "RenderLoop", "Gfx.WaitForRenderThread",
                "EnemyAgent.Update", "EnemyVisual.Update", "AscentRuntimeUi.Update",
                "Gfx.WaitForPresentOnGfxThread" };
            static readonly ProfilerCategory[] Categories = { ProfilerCategory.Internal,
                ProfilerCategory.Internal, ProfilerCategory.Scripts,
                ProfilerCategory.Render, ProfilerCategory.Render,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Render };
            /// <summary>
            /// Fixed at construction. Uncapped mode and a target override exclude each other, and
            /// instrumented is false in context-only mode.
            /// </summary>
            readonly bool instrumented, recordersRequested, frameTimingRequested, uncapped;
            /// <summary>
            /// originalTarget and originalVsync are read before any override so Dispose can put
            /// them back. overrideTarget stays 0 when no target override was applied.
            /// </summary>
            readonly int originalTarget, originalVsync, overrideTarget;
            /// <summary>
            /// Non-null only when a render-scale override was applied to the active URP asset.
            /// Dispose writes originalRenderScale back to it.
            /// </summary>
            readonly UniversalRenderPipelineAsset scaledPipeline;
            readonly float originalRenderScale, overrideRenderScale;
            readonly ProfilerRecorder[] recorders;
            /// <summary>
            /// One sample list per marker, using the same indexes as recorders.
            /// </summary>
            readonly List<float>[] markerSamples;
            readonly bool timingEnabled;
            /// <summary>
            /// Single-slot buffer reused for FrameTimingManager.GetLatestTimings; null when timing
            /// is off.
            /// </summary>
            readonly FrameTiming[] timings;
            /// <summary>
            /// The first five lists hold valid FrameTiming values in milliseconds. mainWork is
            /// derived from recorders. Each list is sorted in Log before percentiles are read.
            /// </summary>
            readonly List<float> cpu = new List<float>(), main = new List<float>(),
                render = new List<float>(), present = new List<float>(),
                gpu = new List<float>(), mainWork = new List<float>();
            /// <summary>
            /// frameStartTimestamp of the last accepted FrameTiming; a repeat means Unity returned
            /// the same record again.
            /// </summary>
            ulong lastTimestamp;
            /// <summary>
            /// Counters kept by Observe. Iterations split into excluded, invalid and accepted
            /// frames, and focused plus unfocused equals iterations. sampleTarget and sampleVsync
            /// hold the settings captured by Begin.
            /// </summary>
            float started; int iterations, excluded, invalid, unfocused, focused,
                settingsChanges, sampleTarget, sampleVsync;
            bool disposed;
            /// <summary>
            /// Form used by Measure, which reads all diagnostics switches.
            /// </summary>
            internal SampleAttribution() : this(false) { }
            /// <summary>
            /// contextOnly turns off recorders, FrameTiming and every override, leaving only the
            /// counting in Observe and the summary line from Log.
            /// </summary>
            internal SampleAttribution(bool contextOnly)
            {
                // Captured first, so the values restored later are the ones in force before this
                // sample.
                originalTarget = Application.targetFrameRate;
                originalVsync = QualitySettings.vSyncCount;
                // The attribution switch implies both recorders and timing; the other two switches
                // each enable one of them.
                var diagnosticsRequested = SampleOption("-ascentPerformanceSampleAttribution");
                recordersRequested = diagnosticsRequested ||
                    SampleOption("-ascentPerformanceSampleRecorders");
                frameTimingRequested = diagnosticsRequested ||
                    SampleOption("-ascentPerformanceSampleTiming");
                // Unity may populate this immediately after rendering during final
                // shutdown. A non-reporting pacing sibling must not drain it.
                if (contextOnly)
                {
                    recordersRequested = false;
                    frameTimingRequested = false;
                }
                instrumented = recordersRequested || frameTimingRequested;
                uncapped = !contextOnly && SampleOption("-ascentPerformanceSampleUncapped");
                // Uncapped mode removes both vsync and the frame cap; a target rate of -1 asks
                // Unity for its platform default.
                if (uncapped)
                {
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = -1;
                }
                // A task-local diagnostic target changes only pacing, never the
                // fixed-rate simulation timestep.
                overrideTarget = !contextOnly && !uncapped ? SampleTargetFps() : 0;
                // Vsync is turned off because Unity ignores targetFrameRate while vsync is on.
                if (overrideTarget > 0)
                {
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = overrideTarget;
                }
                // Diagnostic-only scale changes never rewrite the saved quality asset.
                overrideRenderScale = contextOnly ? 0f : SampleRenderScale();
                // Applies only when a scale was parsed and the active pipeline is a URP asset.
                // Otherwise nothing is changed and originalRenderScale is never used.
                scaledPipeline = overrideRenderScale > 0f &&
                    GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset
                    ? asset : null;
                if (scaledPipeline != null)
                {
                    originalRenderScale = scaledPipeline.renderScale;
                    scaledPipeline.renderScale = overrideRenderScale;
                }
                // Without recorders or timing there is nothing else to set up.
                if (!instrumented) return;
                // A failure partway through disposes the recorders already started and restores
                // any overrides, then rethrows to CreateSampleAttribution.
                try
                {
                    if (recordersRequested)
                    {
                        recorders = new ProfilerRecorder[Names.Length];
                        markerSamples = new List<float>[Names.Length];
                        for (var index = 0; index < Names.Length; index++)
                        {
                            markerSamples[index] = new List<float>(256);
                            var options = ProfilerRecorderOptions.Default | ProfilerRecorderOptions.StartImmediately;
                            // Indexes 4 and 8 are the two graphics-thread wait markers, collected
                            // only on the thread creating the recorder.
                            if (index == 4 || index == 8)
                                options |= ProfilerRecorderOptions.CollectOnlyOnCurrentThread;
                            // A capacity of 1 keeps just the latest value, which is read through
                            // LastValue each frame.
                            recorders[index] = ProfilerRecorder.StartNew(
                                Categories[index], Names[index], 1, options);
                        }
                    }
                    // FrameTiming is used only when Unity reports the feature as enabled.
                    // Otherwise the timing lists stay empty and Log reports enabled=False.
                    timingEnabled = frameTimingRequested && FrameTimingManager.IsFeatureEnabled();
                    if (timingEnabled) timings = new FrameTiming[1];
                }
                catch { Dispose(); throw; }
            }
            /// <summary>
            /// Snapshots the start time and the pacing settings in force after any overrides.
            /// Observe counts later changes against this snapshot.
            /// </summary>
            internal void Begin(float time)
            {
                started = time;
                sampleTarget = Application.targetFrameRate;
                sampleVsync = QualitySettings.vSyncCount;
            }
            /// <summary>
            /// Called once per loop iteration with the caller's exclusion decision. The order of
            /// the early returns fixes the accounting: every iteration is counted, then sorted into
            /// excluded, then invalid. Only the remainder, which matches the caller's accepted
            /// count, can add samples.
            /// </summary>
            internal void Observe(bool skip)
            {
                iterations++;
                if (Application.isFocused) focused++; else unfocused++;
                // Counted per iteration, so a change that lasts 50 frames adds 50, not 1.
                if (Application.targetFrameRate != sampleTarget || QualitySettings.vSyncCount != sampleVsync)
                    settingsChanges++;
                if (skip) { excluded++; return; }
                if (!IsValidFrameTime(Time.unscaledDeltaTime * 1000f)) { invalid++; return; }
                if (!instrumented) return;
                if (recorders != null)
                {
                    for (var index = 0; index < recorders.Length; index++)
                        AddRecorderSample(markerSamples[index], recorders[index]);
                    // mainWork is PlayerLoop minus the target-rate wait and the present wait, with
                    // negative marker values clamped to 0, converted from nanoseconds. For
                    // example, 12,000,000 minus 3,000,000 minus 1,000,000 gives 8 ms. It is
                    // skipped unless PlayerLoop holds a positive value, and the present wait is
                    // subtracted only when its recorder is valid.
                    if (recorders[0].Valid && recorders[1].Valid && recorders[0].LastValue > 0L)
                    {
                        AddValidTiming(mainWork,
                            (recorders[0].LastValue - Math.Max(0L, recorders[1].LastValue) -
                             (recorders[8].Valid ? Math.Max(0L, recorders[8].LastValue) : 0L)) *
                            1e-6);
                    }
                }
                if (!timingEnabled) return;
                // CaptureFrameTimings refreshes the data before GetLatestTimings reads it; a zero
                // return means no record is available yet.
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, timings) == 0) return;
                var timing = timings[0];
                // Unity may retain the newest sample while frames pause. Exactly
                // one deduplicated timestamp represents one measured real pass.
                if (timing.frameStartTimestamp == 0UL || timing.frameStartTimestamp == lastTimestamp) return;
                lastTimestamp = timing.frameStartTimestamp;
                // Each field goes through AddValidTiming on its own, so the five lists can end up
                // with different counts.
                AddValidTiming(cpu, timing.cpuFrameTime);
                AddValidTiming(main, timing.cpuMainThreadFrameTime);
                AddValidTiming(render, timing.cpuRenderThreadFrameTime);
                AddValidTiming(present, timing.cpuMainThreadPresentWaitTime);
                AddValidTiming(gpu, timing.gpuFrameTime);
            }
            /// <summary>
            /// Writes the context line and, when instrumented, the marker, FrameTiming and headroom
            /// lines. minimumFrames is only printed: Measure leaves it at 180 and the pacing
            /// measurement passes 120. The stored lists are sorted in place here before percentiles
            /// are read.
            /// </summary>
            internal void Log(string scenario, float duration, int accepted,
                int minimumFrames = 180)
            {
                // Elapsed time runs from the Begin timestamp to this call, so it includes anything
                // the caller did after its loop ended.
                var elapsed = Time.realtimeSinceStartup - started;
                var panel = Screen.currentResolution;
                // accountingPassed holds when every iteration was classified as accepted, excluded
                // or invalid. A mismatch means the caller's accepted count and Observe disagreed.
                Debug.Log($"[PerformanceSampleContext] scenario={scenario} requestedSeconds={duration:F3} " +
                    $"elapsedSeconds={elapsed:F5} iterations={iterations} accepted={accepted} " +
                    $"excluded={excluded} invalid={invalid} accountingPassed={iterations == accepted + excluded + invalid} " +
                    $"samplesPerSecond={(elapsed > 0 ? accepted / elapsed : 0):F2} focused={focused} " +
                    $"unfocused={unfocused} settingsChanges={settingsChanges} targetFps={sampleTarget} " +
                    $"vsync={sampleVsync} originalTarget={originalTarget} originalVsync={originalVsync} " +
                    $"display={panel.width}x{panel.height}@{panel.refreshRateRatio.numerator}/{panel.refreshRateRatio.denominator} " +
                    $"resolution={Screen.width}x{Screen.height} runInBackground={Application.runInBackground} " +
                    $"timeScale={Time.timeScale:F3} captureDeltaTime={Time.captureDeltaTime:F5} " +
                    $"instrumented={instrumented} recordersRequested={recordersRequested} " +
                    $"frameTimingRequested={frameTimingRequested} uncappedDiagnostic={uncapped} " +
                    $"minimumFramesUnchanged={minimumFrames} diagnosticOnly=True");
                // Helpers without instrumentation stop after the summary line.
                if (!instrumented) return;
                if (recorders != null)
                {
                    for (var index = 0; index < recorders.Length; index++)
                    {
                        markerSamples[index].Sort();
                        Debug.Log($"[PerformanceSampleMarker] scenario={scenario} marker={Names[index]} " +
                            $"valid={recorders[index].Valid} positiveSamples={markerSamples[index].Count} " +
                            $"p95={TimingPercentile(markerSamples[index], 0.95f):F4}ms " +
                            $"max={TimingMaximum(markerSamples[index]):F4}ms " +
                            $"source=nearby-completed-marker-frame notDeltaAligned=True");
                    }
                }
                // Timing lines are written whenever timing was requested, even if the feature was
                // off. In that case they show enabled=False and -1 percentiles from empty lists.
                if (!frameTimingRequested) return;
                cpu.Sort(); main.Sort(); render.Sort(); present.Sort(); gpu.Sort();
                Debug.Log($"[PerformanceSampleTiming] scenario={scenario} enabled={timingEnabled} " +
                    $"cpuSamples={cpu.Count} cpuP95={TimingPercentile(cpu, 0.95f):F4}ms " +
                    $"mainSamples={main.Count} mainP95={TimingPercentile(main, 0.95f):F4}ms " +
                    $"renderSamples={render.Count} renderP95={TimingPercentile(render, 0.95f):F4}ms " +
                    $"presentSamples={present.Count} presentP95={TimingPercentile(present, 0.95f):F4}ms " +
                    $"gpuSamples={gpu.Count} gpuP95={TimingPercentile(gpu, 0.95f):F4}ms " +
                    $"source=delayed-deduplicated-FrameTiming notDeltaAligned=True noPercentileSubtraction=True");
                // The headroom line needs the recorder-derived mainWork series, so it is skipped
                // when recorders were not requested.
                if (recorders == null) return;
                mainWork.Sort();
                // The budget comes from the target captured in Begin: 60 gives 16.67 ms, while a
                // target of 0 or -1 prints -1.
                var budget = sampleTarget > 0 ? 1000f / sampleTarget : -1f;
                Debug.Log($"[PerformanceSampleHeadroom] scenario={scenario} budgetMs={budget:F2} " +
                    $"mainWorkSamples={mainWork.Count} " +
                    $"mainWorkP50={TimingPercentile(mainWork, 0.5f):F2}ms " +
                    $"mainWorkP95={TimingPercentile(mainWork, 0.95f):F2}ms " +
                    $"mainWorkMax={TimingMaximum(mainWork):F2}ms " +
                    $"renderP50={TimingPercentile(render, 0.5f):F2}ms " +
                    $"renderP95={TimingPercentile(render, 0.95f):F2}ms " +
                    $"gpuSamples={gpu.Count} gpuP50={TimingPercentile(gpu, 0.5f):F2}ms " +
                    $"gpuP95={TimingPercentile(gpu, 0.95f):F2}ms " +
                    $"gpuMax={TimingMaximum(gpu):F2}ms " +
                    $"mainWork=PlayerLoop-minus-pacing-waits " +
                    $"targetOverride={overrideTarget} " +
                    $"renderScale={(scaledPipeline != null ? scaledPipeline.renderScale : -1f):F2} " +
                    $"separateStreams=True");
            }
            /// <summary>
            /// A second call does nothing because of the disposed flag. Recorders are released and
            /// any scaled pipeline gets its original scale back. Pacing settings are written back
            /// only if this instance overrode them, so a context-only helper never touches them.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return; disposed = true;
                if (recorders != null) foreach (var recorder in recorders) recorder.Dispose();
                if (scaledPipeline != null) scaledPipeline.renderScale = originalRenderScale;
                if (!uncapped && overrideTarget <= 0) return;
                Application.targetFrameRate = originalTarget; QualitySettings.vSyncCount = originalVsync;
                Debug.Log($"[PerformanceSampleSettingsRestore] targetFps={Application.targetFrameRate} " +
                    $"vsync={QualitySettings.vSyncCount} restored={Application.targetFrameRate == originalTarget && QualitySettings.vSyncCount == originalVsync} " +
                    "savedSettingsUnchanged=True");
            }
        }
        /// <summary>
        /// Accepts any positive finite delta with no upper bound; 0, negative values, NaN and
        /// infinity are rejected.
        /// </summary>
        public static bool IsValidFrameTime(float milliseconds) =>
            milliseconds > 0f && !float.IsNaN(milliseconds) && !float.IsInfinity(milliseconds);
        /// <summary>
        /// Nearest-rank percentile over a list already sorted in ascending order: the index is
        /// ceil(n*p)-1, clamped into range. For 200 samples at 0.95 that is index 189, the 190th
        /// smallest value. An empty list yields 999, which fails every threshold.
        /// </summary>
        static float Percentile(List<float> samples, float percentile) => samples.Count == 0
            ? 999f
            : samples[Mathf.Clamp(Mathf.CeilToInt(samples.Count * percentile) - 1, 0, samples.Count - 1)];
        /// <summary>
        /// Result of Measure. It is plain data apart from the Passed rule.
        /// </summary>
        public readonly struct Report
        {
            public readonly string Scenario; public readonly int Frames;
            public readonly float AverageMs, P95Ms, P99Ms, MaximumMs, SlowFrameRatio;
            public readonly int VfxPeak;
            public readonly int VfxRejected;
            public readonly int CriticalVfxRejected;
            public Report(string scenario, int frames, float averageMs, float p95Ms, float p99Ms,
                float maximumMs, float slowFrameRatio, int vfxPeak, int vfxRejected,
                int criticalVfxRejected)
            {
                Scenario = scenario; Frames = frames; AverageMs = averageMs;
                P95Ms = p95Ms; P99Ms = p99Ms; MaximumMs = maximumMs;
                SlowFrameRatio = slowFrameRatio; VfxPeak = vfxPeak;
                VfxRejected = vfxRejected;
                CriticalVfxRejected = criticalVfxRejected;
            }
            /// <summary>
            /// An empty sample fails on the frame count alone. Ordinary VFX rejections are reported
            /// but never fail the check, while a single critical rejection does. VfxPeak is
            /// compared with the quality limit active when Passed is read, not when the sample was
            /// taken.
            /// </summary>
            public bool Passed => Frames >= 180 &&
                AverageMs <= 20.5f && P95Ms <= 26f &&
                P99Ms <= 42f && SlowFrameRatio <= 0.035f &&
                VfxPeak <= CombatVfxQuality.Active.MaxActiveEffects &&
                CriticalVfxRejected == 0;
        }
        /// <summary>
        /// Copy of one FrameTiming record whose CPU time was over the threshold. Main, render and
        /// GPU times become -1 when outside ValidTiming's range, which the paired log shows as
        /// false validity. CPU and present-wait times are stored unfiltered.
        /// </summary>
        readonly struct CompletedFrameTimingSample
        {
            public readonly ulong StartTimestamp;
            public readonly float CpuMs, MainMs, RenderMs, PresentWaitMs, GpuMs;
            public CompletedFrameTimingSample(FrameTiming timing)
            {
                StartTimestamp = timing.frameStartTimestamp;
                CpuMs = (float)timing.cpuFrameTime;
                MainMs = ValidTiming(timing.cpuMainThreadFrameTime)
                    ? (float)timing.cpuMainThreadFrameTime : -1f;
                RenderMs = ValidTiming(timing.cpuRenderThreadFrameTime)
                    ? (float)timing.cpuRenderThreadFrameTime : -1f;
                PresentWaitMs = (float)timing.cpuMainThreadPresentWaitTime;
                GpuMs = ValidTiming(timing.gpuFrameTime) ? (float)timing.gpuFrameTime : -1f;
            }
        }
        /// <summary>
        /// Collects raw FrameTiming records in arrival order during a pacing measurement. It writes
        /// them to a log file only after the measured loop ends, so no file work happens inside the
        /// window.
        /// </summary>
        sealed class CompletedFrameTrace
        {
            readonly ulong frequency;
            readonly bool timingEnabled;
            readonly int limit;
            /// <summary>
            /// Each record also keeps the Unity frame count at the moment it was retrieved.
            /// </summary>
            readonly List<(FrameTiming timing, int frame)> records;
            /// <summary>
            /// overflow counts records dropped once the list is full. nonIncreasing counts start
            /// timestamps that did not move forward from the previous observed start.
            /// </summary>
            int overflow, nonIncreasing;
            ulong previousStart;
            public CompletedFrameTrace(float seconds, int targetFps, bool enabled)
            {
                timingEnabled = enabled;
                // The frequency is only queried when FrameTiming is on. Otherwise it is 0, and
                // every interval in the export comes out as -1.
                frequency = enabled ? FrameTimingManager.GetCpuTimerFrequency() : 0UL;
                // Room for twice the expected frame count plus 32, and never fewer than 120. For
                // example, 10 s at 120 fps gives 2432, and 1 s at 30 fps gives 92, raised to 120.
                limit = Mathf.Max(120, Mathf.CeilToInt(seconds * Mathf.Max(1, targetFps) * 2f) + 32);
                records = new List<(FrameTiming timing, int frame)>(limit);
            }
            public void Observe(FrameTiming timing, int observedUnityFrame)
            {
                // The ordering check runs before the capacity check, so it keeps counting after
                // the list is full.
                if (previousStart != 0UL && timing.frameStartTimestamp <= previousStart) nonIncreasing++;
                previousStart = timing.frameStartTimestamp;
                if (records.Count == limit) { overflow++; return; }
                records.Add((timing, observedUnityFrame));
            }
            /// <summary>
            /// Writes a header and then one line per record to a new, uniquely named file under the
            /// persistent path, creating the folder if needed. Invariant culture and the R format
            /// keep the numbers round-trippable. An IO failure propagates to the caller, which logs
            /// it.
            /// </summary>
            public void Export(string scenario)
            {
                var directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "CompletedFrameTimings");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".log");
                int missingPresent = 0, missingComplete = 0, missingSubmit = 0;
                // previous starts at 0, so the first record's startGapMs is -1. After that, each
                // gap is measured from the previous record in the file, not from a frame that was
                // dropped or never retrieved.
                ulong previous = 0UL;
                using (var stream = new StreamWriter(path))
                {
                    stream.WriteLine($"schema=1 scenario={scenario} cpuTimerFrequency={frequency} " +
                        $"timingEnabled={timingEnabled} records={records.Count} overflow={overflow} " +
                        $"nonIncreasingStart={nonIncreasing} retrieval=existing-latest-one " +
                        "sameCompletedRecord=True deltaFrameMatch=False adjacencyProven=False " +
                        "clocksNotStopwatch=True noExtraCapture=True rawSamplesUnchanged=True");
                    for (var index = 0; index < records.Count; index++)
                    {
                        var record = records[index];
                        var timing = record.timing;
                        // A zero in any of these three timestamps counts as missing, and the
                        // interval that uses it comes out as -1 on that line.
                        if (timing.cpuTimePresentCalled == 0UL) missingPresent++;
                        if (timing.cpuTimeFrameComplete == 0UL) missingComplete++;
                        if (timing.firstSubmitTimestamp == 0UL) missingSubmit++;
                        stream.WriteLine(string.Format(CultureInfo.InvariantCulture,
                            "record={0} observedUnityFrame={1} start={2} " +
                            "firstSubmit={3} presentCalled={4} " +
                            "frameComplete={5} previousObservedStart={6} " +
                            "startGapMs={7:R} " +
                            "startToSubmitMs={8:R} " +
                            "startToPresentMs={9:R} " +
                            "presentToCompleteMs={10:R} " +
                            "cpuMs={11:R} mainMs={12:R} " +
                            "renderMs={13:R} presentWaitMs={14:R} " +
                            "gpuMs={15:R} syncInterval={16} " +
                            "widthScale={17:R} heightScale={18:R} " +
                            "deltaFrameMatch=False intervalsNotExclusiveCpuOrGpu=True",
                            index + 1, record.frame, timing.frameStartTimestamp,
                            timing.firstSubmitTimestamp, timing.cpuTimePresentCalled,
                            timing.cpuTimeFrameComplete, previous,
                            CpuClockIntervalMs(previous, timing.frameStartTimestamp, frequency),
                            CpuClockIntervalMs(timing.frameStartTimestamp, timing.firstSubmitTimestamp, frequency),
                            CpuClockIntervalMs(timing.frameStartTimestamp, timing.cpuTimePresentCalled, frequency),
                            CpuClockIntervalMs(timing.cpuTimePresentCalled, timing.cpuTimeFrameComplete, frequency),
                            timing.cpuFrameTime, timing.cpuMainThreadFrameTime,
                            timing.cpuRenderThreadFrameTime, timing.cpuMainThreadPresentWaitTime,
                            timing.gpuFrameTime, timing.syncInterval,
                            timing.widthScale, timing.heightScale));
                        previous = timing.frameStartTimestamp;
                    }
                }
                // The summary includes the output path, and its missing counts are totals over all
                // written records.
                Debug.Log($"[DesktopCompletedFrameTrace] scenario={scenario} records={records.Count} " +
                    $"cpuTimerFrequency={frequency} timingEnabled={timingEnabled} overflow={overflow} " +
                    $"nonIncreasingStart={nonIncreasing} missingSubmit={missingSubmit} " +
                    $"missingPresent={missingPresent} missingComplete={missingComplete} output={path} " +
                    "sameCompletedRecord=True deltaFrameMatch=False adjacencyProven=False " +
                    "noExtraCapture=True exportedAfterMeasurement=True rawSamplesUnchanged=True");
            }
        }
        /// <summary>
        /// Marker readings for one accepted frame over twice the budget. The array fields hold
        /// groups read by fixed subsystem index: six combat scripts, six AI markers, the engine
        /// probes, and five update owners.
        /// </summary>
        readonly struct HitchMarkerSample
        {
            public readonly int Frame;
            public readonly float DeltaMs, PlayerLoopMs, TargetWaitMs, BehaviourMs,
                LateUpdateMs, RenderLoopMs, UiUpdateMs, UiLateUpdateMs;
            public readonly float[] CombatScriptMs, AiMs, EngineProbeMs, UpdateOwnerMs;
            public HitchMarkerSample(int frame, float deltaMs, float playerLoopMs,
                float targetWaitMs, float behaviourMs, float lateUpdateMs, float renderLoopMs,
                float uiUpdateMs, float uiLateUpdateMs, float[] combatScriptMs,
                float[] aiMs, float[] engineProbeMs, float[] updateOwnerMs)
            {
                Frame = frame; DeltaMs = deltaMs; PlayerLoopMs = playerLoopMs;
                TargetWaitMs = targetWaitMs; BehaviourMs = behaviourMs;
                LateUpdateMs = lateUpdateMs; RenderLoopMs = renderLoopMs;
                UiUpdateMs = uiUpdateMs; UiLateUpdateMs = uiLateUpdateMs;
                CombatScriptMs = combatScriptMs; AiMs = aiMs;
                EngineProbeMs = engineProbeMs; UpdateOwnerMs = updateOwnerMs;
            }
        }
        /// <summary>
        /// One frame's marker snapshot for the window around a hitch. Frame is the accepted-sample
        /// number and UnityFrame is Time.frameCount.
        /// </summary>
        readonly struct HitchContextFrame
        {
            public readonly int Frame, UnityFrame;
            public readonly float DeltaMs, PlayerLoopMs, TargetWaitMs,
                BehaviourMs, RenderLoopMs, UiUpdateMs, EnemyAgentMs, CharacterVisualMs;
            public HitchContextFrame(int frame, int unityFrame, float deltaMs,
                float playerLoopMs, float targetWaitMs, float behaviourMs, float renderLoopMs,
                float uiUpdateMs, float enemyAgentMs, float characterVisualMs)
            {
                Frame = frame; UnityFrame = unityFrame; DeltaMs = deltaMs;
                PlayerLoopMs = playerLoopMs; TargetWaitMs = targetWaitMs;
                BehaviourMs = behaviourMs; RenderLoopMs = renderLoopMs;
                UiUpdateMs = uiUpdateMs; EnemyAgentMs = enemyAgentMs;
                CharacterVisualMs = characterVisualMs;
            }
        }
        /// <summary>
        /// Window around one hitch: up to two earlier accepted frames, the hitch frame itself, and
        /// following accepted frames while AfterRemaining is above zero. Windows near the start or
        /// end of the sample hold fewer than five frames.
        /// </summary>
        sealed class HitchContext
        {
            public readonly int PeakFrame;
            public readonly float PeakDeltaMs;
            public readonly List<HitchContextFrame> Frames = new List<HitchContextFrame>(5);
            public int AfterRemaining = 2;
            public HitchContext(int peakFrame, float peakDeltaMs)
            { PeakFrame = peakFrame; PeakDeltaMs = peakDeltaMs; }
        }
        /// <summary>
        /// Result of MeasureTargetFramePacing. Its ratios are relative to the target budget, not a
        /// fixed threshold.
        /// </summary>
        public readonly struct TargetReport
        {
            public readonly int Frames, CaptureFramesExcluded;
            public readonly float AverageMs, P95Ms, P99Ms, MaximumMs,
                OverBudgetRatio, OverTwoBudgetsRatio;
            public TargetReport(int frames, int captureFramesExcluded, float averageMs,
                float p95Ms, float p99Ms, float maximumMs, float overBudgetRatio,
                float overTwoBudgetsRatio)
            {
                Frames = frames; CaptureFramesExcluded = captureFramesExcluded;
                AverageMs = averageMs; P95Ms = p95Ms; P99Ms = p99Ms;
                MaximumMs = maximumMs; OverBudgetRatio = overBudgetRatio;
                OverTwoBudgetsRatio = overTwoBudgetsRatio;
            }
            /// <summary>
            /// A pure frame-count gate with no timing threshold: 120 or more accepted frames.
            /// </summary>
            public bool Measured => Frames >= 120;
        }
        /// <summary>
        /// Samples paced desktop frames against a budget of 1000 / targetFps ms. captureFrameTiming
        /// adds profiler recorders, FrameTiming lists and hitch marker snapshots.
        /// settleInstrumentation adds three padding frames before the window, and
        /// captureHitchContext keeps windows of nearby frames around each hitch. Only the deltas
        /// feed the TargetReport; everything else is logged.
        /// </summary>
        public static IEnumerator MeasureTargetFramePacing(string scenario, float duration,
            int targetFps, Action<TargetReport> completed, bool captureFrameTiming = false,
            bool settleInstrumentation = false, bool captureHitchContext = false)
        {
            // Stopwatch timestamps bracket setup, marker discovery and the first resume for the
            // startup trace. Values of 0 and -1 mean tracing is off.
            var startupTraceEnabled = DevelopmentAiPacingStartupTraceRequested;
            var startupEntry = startupTraceEnabled ? Stopwatch.GetTimestamp() : 0L;
            var startupSetupFrame = startupTraceEnabled ? Time.frameCount : -1;
            // Context-only, so this helper only counts; it never overrides pacing or reads
            // FrameTiming.
            using var context = DevelopmentPacingContextRequested
                ? new SampleAttribution(true) : null;
            // Boss action cost counters are reset here and logged at the end of the capture block,
            // so the log covers this call.
            if (captureFrameTiming) EnemyAgent.DevelopmentResetBossActionCosts();
            var startupMarkerStart = startupTraceEnabled ? Stopwatch.GetTimestamp() : 0L;
            // Enumerating every available marker happens before the window starts, and its cost is
            // bracketed by the two timestamps around it.
            if (captureFrameTiming) LogAvailableUpdateMarkers(scenario);
            var startupMarkerEnd = startupTraceEnabled ? Stopwatch.GetTimestamp() : 0L;
            // For example, 120 fps gives a budget of 8.33 ms: over-budget means above 8.33 ms, and
            // a hitch means above 16.67 ms. A targetFps of 0 or less is treated as 1 here.
            var budget = 1000f / Mathf.Max(1, targetFps);
            var frames = new List<float>(Mathf.CeilToInt(duration * targetFps));
            // FrameTiming work needs both the flag and the engine feature; when either is missing,
            // every FrameTiming list stays null.
            var frameTimingEnabled = captureFrameTiming && FrameTimingManager.IsFeatureEnabled();
            // The trace also needs the development trace switches. It is built even when
            // FrameTiming is off, but then nothing calls its Observe and Export writes only a
            // header.
            var completedTrace = !captureFrameTiming || !DevelopmentCompletedFrameTraceRequested
                ? null
                : new CompletedFrameTrace(duration, targetFps, frameTimingEnabled);
            var frameTimings = frameTimingEnabled ? new FrameTiming[1] : null;
            var cpuSamples = frameTimingEnabled ? new List<float>() : null;
            var mainSamples = frameTimingEnabled ? new List<float>() : null;
            var renderSamples = frameTimingEnabled ? new List<float>() : null;
            var presentWaitSamples = frameTimingEnabled ? new List<float>() : null;
            var gpuSamples = frameTimingEnabled ? new List<float>() : null;
            var completedFrames = frameTimingEnabled ? new List<CompletedFrameTimingSample>() : null;
            // When not capturing, these are default recorders and nothing reads or disposes them.
            var playerLoopRecorder = captureFrameTiming
                ? ProfilerRecorder.StartNew(ProfilerCategory.Internal, "PlayerLoop") : default;
            var waitRecorder = captureFrameTiming
                ? ProfilerRecorder.StartNew(ProfilerCategory.Internal, "WaitForTargetFPS") : default;
            var behaviourRecorder = captureFrameTiming
                ? ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "BehaviourUpdate") : default;
            var coroutineRecorder = captureFrameTiming
                ? ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "CoroutinesDelayedCalls") : default;
            // A fixed list whose positions are used below: 1 is late update, 6 the render loop, 7
            // and 8 the UI update and late update, 9 to 14 the combat scripts, 15 to 20 the AI
            // markers, and the last five the update owners starting at playerLoopIndex.
            var subsystemNames = !captureFrameTiming ? null : new[] { "FixedBehaviourUpdate",
                "PreLateUpdate.ScriptRunBehaviourLateUpdate", "Physics.Processing",
                "Animators.ProcessGraphJob", "Canvas.BuildBatch", "Gfx.PresentFrame",
                "RenderLoop", "AscentRuntimeUi.Update", "AscentRuntimeUi.LateUpdate",
                "EnemyAgent.Update", "EnemyVisual.Update", "CombatVfx.Update",
                "PlayerHero.Update", "AscentGame.Update", "FollowCamera.LateUpdate",
                "EnemyAgent.RefreshCombatTarget",
                "EnemyAgent.UpdateBossAction", "EnemyAgent.BeginBossAction",
                "EnemyAgent.ResolveBossAction", "EnemyAgent.UpdatePendingAttack",
                "EnemyAgent.UpdateSpecialistAction",
                "EnemyAgent.FissurePlan", "EnemyAgent.FissureLines",
                "EnemyAgent.FissureSafeLanes", "EnemyAgent.FissureTargets",
                "EnemyAgent.FissurePublish", "EnemyAgent.BossStartVisual",
                "EnemyAgent.BossStartFeedback", "EnemyAgent.FissureProjectiles",
                "EnemyAgent.FissureImpactVfx",
                "CharacterVisual.MaterialFeedback", "CharacterVisual.Grounding",
                "CharacterVisual.Update", "CoopCompanion.Update",
                "NetworkEnemyAgent.Update", "NetworkSessionLauncher.Update",
                "CombatGpuProbe.Update" };
            // Categories paired one to one by index with subsystemNames.
            var subsystemCategories = !captureFrameTiming ? null : new[] {
                ProfilerCategory.Scripts, ProfilerCategory.Scripts, ProfilerCategory.Physics,
                ProfilerCategory.Animation, ProfilerCategory.Gui, ProfilerCategory.Render,
                ProfilerCategory.Render, ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts,
                ProfilerCategory.Scripts, ProfilerCategory.Scripts };
            var subsystemRecorders = !captureFrameTiming ? null : new ProfilerRecorder[subsystemNames.Length];
            // With 37 names this is 32, the first of the last five entries
            // (CharacterVisual.Update). The owner snapshots and the hitch context read from there.
            var playerLoopIndex = captureFrameTiming ? subsystemNames.Length - 5 : 0;
            var subsystemSamples = !captureFrameTiming ? null : new List<float>[subsystemNames.Length];
            // Engine probes, paired by index with engineProbeCategories and always collected on
            // the current thread only.
            var engineProbeNames = !captureFrameTiming ? null : new[] {
                "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForRenderThread",
                "Semaphore.WaitForSignal", "JobHandle.Complete", "Camera.Render",
                "GC.Collect" };
            var engineProbeCategories = !captureFrameTiming ? null : new[] {
                ProfilerCategory.Render, ProfilerCategory.Render,
                ProfilerCategory.Internal, ProfilerCategory.Internal,
                ProfilerCategory.Render, ProfilerCategory.Memory };
            var engineRecorders = !captureFrameTiming ? null : new ProfilerRecorder[engineProbeNames.Length];
            var engineSamples = !captureFrameTiming ? null : new List<float>[engineProbeNames.Length];
            if (captureFrameTiming)
            {
                for (var index = 0; index < subsystemNames.Length; index++)
                {
                    var options = ProfilerRecorderOptions.Default;
                    // Indexes from 9 onward also get StartImmediately added.
                    if (index >= 9)
                        options |= ProfilerRecorderOptions.StartImmediately;
                    subsystemRecorders[index] = ProfilerRecorder.StartNew(
                        subsystemCategories[index], subsystemNames[index], 1, options);
                    subsystemSamples[index] = new List<float>();
                }
                for (var index = 0; index < engineProbeNames.Length; index++)
                {
                    engineRecorders[index] = ProfilerRecorder.StartNew(
                        engineProbeCategories[index], engineProbeNames[index], 1,
                        ProfilerRecorderOptions.Default | ProfilerRecorderOptions.StartImmediately |
                        ProfilerRecorderOptions.CollectOnlyOnCurrentThread);
                    engineSamples[index] = new List<float>();
                }
            }
            // Per-frame samples from the four core recorders, collected only while capturing.
            var playerLoopSamples = captureFrameTiming ? new List<float>() : null;
            var targetWaitSamples = captureFrameTiming ? new List<float>() : null;
            var behaviourSamples = captureFrameTiming ? new List<float>() : null;
            var coroutineSamples = captureFrameTiming ? new List<float>() : null;
            var hitchMarkers = captureFrameTiming ? new List<HitchMarkerSample>() : null;
            var hitchContextEnabled = captureFrameTiming && captureHitchContext;
            // Holds the last two accepted frames so that a new hitch window can start with them.
            var previousHitchFrames = hitchContextEnabled ? new Queue<HitchContextFrame>(2) : null;
            var hitchContexts = hitchContextEnabled ? new List<HitchContext>() : null;
            var activeHitchContexts = hitchContextEnabled ? new List<HitchContext>() : null;
            // Accepted-sample numbers and deltas of every frame over two budgets. This list is
            // kept even without captureFrameTiming.
            var hitchFrames = new List<(int frame, float delta)>();
            int accepted = 0;
            float cumulative = 0f, firstDelta = 0f;
            ulong lastFrameTiming = 0UL;
            int excludedSeen = 0;
            // Three frames are waited out before the window when both capture and settle are
            // requested; their deltas are only logged.
            var resumePadding = captureFrameTiming && settleInstrumentation ? new float[3] : null;
            var entryTimestamp = startupTraceEnabled ? Stopwatch.GetTimestamp() : 0L;
            // Padding also records the newest FrameTiming start, so the first measured frame
            // cannot accept a record left from the padding frames.
            for (var index = 0; resumePadding != null && index < resumePadding.Length; index++)
            {
                yield return null;
                resumePadding[index] = Time.unscaledDeltaTime * 1000f;
                if (frameTimingEnabled)
                {
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, frameTimings) > 0U &&
                        frameTimings[0].frameStartTimestamp != 0UL)
                        lastFrameTiming = frameTimings[0].frameStartTimestamp;
                }
            }
            // The deadline is set after padding, so padding does not shorten the measured window.
            var end = Time.realtimeSinceStartup + duration;
            context?.Begin(end - duration);
            int firstResumeFrame = -1; long firstResumeTimestamp = 0L;
            float firstResumeDelta = -1f; bool firstResumeExcluded = false;
            while (Time.realtimeSinceStartup < end)
            {
                yield return null;
                if (startupTraceEnabled && firstResumeTimestamp == 0L)
                {
                    firstResumeTimestamp = Stopwatch.GetTimestamp();
                    firstResumeFrame = Time.frameCount;
                    firstResumeDelta = Time.unscaledDeltaTime * 1000f;
                    firstResumeExcluded = excludedCaptureFrames > 0;
                }
                context?.Observe(excludedCaptureFrames > 0);
                // An excluded frame records nothing, not even FrameTiming, and is counted in
                // excludedSeen for the report.
                var changedSceneSettled = excludedCaptureFrames > 0;
                if (changedSceneSettled)
                {
                    excludedCaptureFrames--;
                    excludedSeen++;
                }
                else
                {
                    if (frameTimingEnabled)
                    {
                        FrameTimingManager.CaptureFrameTimings();
                        if (FrameTimingManager.GetLatestTimings(1, frameTimings) != 0U)
                        {
                            var timing = frameTimings[0];
                            // Zero or repeated start timestamps are skipped, so a record that
                            // Unity keeps returning while frames pause is counted once.
                            if (timing.frameStartTimestamp != 0UL &&
                                timing.frameStartTimestamp != lastFrameTiming)
                            {
                                lastFrameTiming = timing.frameStartTimestamp;
                                completedTrace?.Observe(timing, Time.frameCount);
                                AddValidTiming(cpuSamples, timing.cpuFrameTime);
                                AddValidTiming(mainSamples, timing.cpuMainThreadFrameTime);
                                AddValidTiming(renderSamples, timing.cpuRenderThreadFrameTime);
                                AddValidTiming(presentWaitSamples, timing.cpuMainThreadPresentWaitTime);
                                AddValidTiming(gpuSamples, timing.gpuFrameTime);
                                // Records whose CPU time exceeds 1.5 budgets are also kept whole
                                // for the paired log; at 60 fps that means above 25 ms.
                                if (ValidTiming(timing.cpuFrameTime) &&
                                    timing.cpuFrameTime > budget * 1.5f)
                                    completedFrames.Add(new CompletedFrameTimingSample(timing));
                            }
                        }
                    }
                    // Marker samples are taken for every non-excluded frame before the delta is
                    // validated, so marker counts can exceed Frames.
                    if (captureFrameTiming)
                    {
                        AddRecorderSample(playerLoopSamples, playerLoopRecorder);
                        AddRecorderSample(targetWaitSamples, waitRecorder);
                        AddRecorderSample(behaviourSamples, behaviourRecorder);
                        AddRecorderSample(coroutineSamples, coroutineRecorder);
                        for (var index = 0; index < subsystemRecorders.Length; index++)
                            AddRecorderSample(subsystemSamples[index], subsystemRecorders[index]);
                        for (var index = 0; index < engineRecorders.Length; index++)
                            AddRecorderSample(engineSamples[index], engineRecorders[index]);
                    }
                    // Only valid deltas count. accepted numbers the frames from 1 and serves as
                    // the frame index in the hitch logs.
                    var cumulativeDelta = Time.unscaledDeltaTime * 1000f;
                    if (IsValidFrameTime(cumulativeDelta))
                    {
                        frames.Add(cumulativeDelta);
                        accepted++;
                        if (accepted == 1) firstDelta = cumulativeDelta;
                        // A delta above two budgets counts as a hitch: at 60 fps a 40 ms frame
                        // qualifies and a 30 ms frame does not.
                        if (cumulativeDelta > budget * 2f)
                            hitchFrames.Add((accepted, cumulativeDelta));
                        if (hitchContextEnabled)
                        {
                            // Reads the render loop, UI update, EnemyAgent update and
                            // CharacterVisual update by fixed index. A marker without a positive
                            // value reads as -1.
                            var nearby = new HitchContextFrame(accepted, Time.frameCount,
                                cumulativeDelta, RecorderMilliseconds(playerLoopRecorder),
                                RecorderMilliseconds(waitRecorder),
                                RecorderMilliseconds(behaviourRecorder),
                                RecorderMilliseconds(subsystemRecorders[6]),
                                RecorderMilliseconds(subsystemRecorders[7]),
                                RecorderMilliseconds(subsystemRecorders[9]),
                                RecorderMilliseconds(subsystemRecorders[playerLoopIndex]));
                            // Open windows are fed before a new one opens, so a hitch never counts
                            // itself as one of its own after-frames. Walking backwards lets
                            // finished windows be removed in place. A frame within reach of two
                            // hitches lands in both windows.
                            for (var index = activeHitchContexts.Count - 1; index >= 0; index--)
                            {
                                var active = activeHitchContexts[index];
                                active.Frames.Add(nearby);
                                if (--active.AfterRemaining == 0)
                                    activeHitchContexts.RemoveAt(index);
                            }
                            if (cumulativeDelta > budget * 2f)
                            {
                                var centered = new HitchContext(accepted, cumulativeDelta);
                                centered.Frames.AddRange(previousHitchFrames);
                                centered.Frames.Add(nearby);
                                hitchContexts.Add(centered);
                                activeHitchContexts.Add(centered);
                            }
                            // The queue is trimmed to two after the new window has copied it, so
                            // it holds the frames that come before the next one.
                            if (previousHitchFrames.Count == 2) previousHitchFrames.Dequeue();
                            previousHitchFrames.Enqueue(nearby);
                        }
                        // These groups come from the latest recorder values, which may describe a
                        // nearby frame rather than exactly this one.
                        if (captureFrameTiming && cumulativeDelta > budget * 2f)
                        {
                            var combat = new[] { RecorderMilliseconds(subsystemRecorders[9]),
                                RecorderMilliseconds(subsystemRecorders[10]),
                                RecorderMilliseconds(subsystemRecorders[11]),
                                RecorderMilliseconds(subsystemRecorders[12]),
                                RecorderMilliseconds(subsystemRecorders[13]),
                                RecorderMilliseconds(subsystemRecorders[14]) };
                            var ai = new[] { RecorderMilliseconds(subsystemRecorders[15]),
                                RecorderMilliseconds(subsystemRecorders[16]),
                                RecorderMilliseconds(subsystemRecorders[17]),
                                RecorderMilliseconds(subsystemRecorders[18]),
                                RecorderMilliseconds(subsystemRecorders[19]),
                                RecorderMilliseconds(subsystemRecorders[20]) };
                            var owners = new[] { RecorderMilliseconds(subsystemRecorders[playerLoopIndex]),
                                RecorderMilliseconds(subsystemRecorders[playerLoopIndex + 1]),
                                RecorderMilliseconds(subsystemRecorders[playerLoopIndex + 2]),
                                RecorderMilliseconds(subsystemRecorders[playerLoopIndex + 3]),
                                RecorderMilliseconds(subsystemRecorders[playerLoopIndex + 4]) };
                            // All engine probes are unconditional; add no allocation
                            // until a measured frame is already above the cold budget.
                            var engines = new float[engineRecorders.Length];
                            for (var index = 0; index < engineRecorders.Length; index++)
                                engines[index] = RecorderMilliseconds(engineRecorders[index]);
                            hitchMarkers.Add(new HitchMarkerSample(accepted, cumulativeDelta,
                                RecorderMilliseconds(playerLoopRecorder),
                                RecorderMilliseconds(waitRecorder),
                                RecorderMilliseconds(behaviourRecorder),
                                RecorderMilliseconds(subsystemRecorders[1]),
                                RecorderMilliseconds(subsystemRecorders[6]),
                                RecorderMilliseconds(subsystemRecorders[7]),
                                RecorderMilliseconds(subsystemRecorders[8]),
                                combat, ai, engines, owners));
                        }
                    }
                }
            }
            // Sorted for percentiles and the maximum; hitchFrames keeps its own order by accepted
            // number.
            frames.Sort();
            float averageFrame = 0f;
            int over33 = 0, over66 = 0;
            foreach (var value in frames)
            {
                averageFrame += value;
                // over33 counts frames above one budget and over66 frames above two, whatever the
                // target rate. Both become ratios of captured frames.
                if (value > budget) over33++;
                if (value > budget * 2f) over66++;
            }
            var capturedFrames = frames.Count;
            // With no samples, the statistics become 999 ms, the ratios become 1, and Measured is
            // false.
            var result = new TargetReport(capturedFrames, excludedSeen,
                capturedFrames > 0 ? averageFrame / capturedFrames : 999f,
                Percentile(frames, 0.95f), Percentile(frames, 0.99f),
                capturedFrames > 0 ? frames[capturedFrames - 1] : 999f,
                capturedFrames > 0 ? (float)over33 / capturedFrames : 1f,
                capturedFrames > 0 ? (float)over66 / capturedFrames : 1f);
            // The context logs 120 as its minimum frame figure, the same threshold Measured uses.
            context?.Log(scenario, duration, result.Frames, 120);
            // Only IOException is caught, so a failed export logs an error and the report still
            // reaches the callback.
            try { completedTrace?.Export(scenario); }
            catch (IOException exception) { Debug.LogError(
                $"[DesktopCompletedFrameTrace] exported=False error={exception.Message} " +
                "measurementReportUnchanged=True"); }
            if (startupTraceEnabled)
                Debug.Log($"[DesktopPacingStartupTrace] scenario={scenario} " +
                    $"setupFrame={startupSetupFrame} firstResumeFrame={firstResumeFrame} " +
                    $"setupWallMs={StartupWallMilliseconds(startupEntry, entryTimestamp):F4} " +
                    $"markerDiscoveryWallMs={StartupWallMilliseconds(startupMarkerStart, startupMarkerEnd):F4} " +
                    $"entryToResumeWallMs={StartupWallMilliseconds(startupEntry, firstResumeTimestamp):F4} " +
                    $"firstResumeDeltaMs={firstResumeDelta:F4} " +
                    $"firstResumeExcluded={firstResumeExcluded} " +
                    $"instrumentationPrepared={(resumePadding != null)} " +
                    $"detailedTiming={captureFrameTiming} " +
                    "synchronousRegionOnly=True deltaNotSubtractable=True diagnosticOnly=True " +
                    "rawSamplesUnchanged=True");
            Debug.Log($"[DesktopFramePacing] scenario={scenario} targetFps={targetFps} " +
                $"budgetMs={budget:0.00} frames={result.Frames} captureExcluded={result.CaptureFramesExcluded} " +
                $"avg={result.AverageMs:0.00}ms p95={result.P95Ms:0.00}ms p99={result.P99Ms:0.00}ms " +
                $"max={result.MaximumMs:0.00}ms overBudget={result.OverBudgetRatio * 100f:0.00}% " +
                $"over2x={result.OverTwoBudgetsRatio * 100f:0.00}% resolution={Screen.width}x{Screen.height} " +
                $"vsync={QualitySettings.vSyncCount} actualTarget={Application.targetFrameRate} " +
                $"device={SystemInfo.graphicsDeviceName} api={SystemInfo.graphicsDeviceType} " +
                $"measured={result.Measured}");
            // Largest deltas first; up to eight are listed as accepted-number:delta pairs.
            hitchFrames.Sort((left, right) => right.delta.CompareTo(left.delta));
            var top = new List<string>();
            for (var index = 0; index < Mathf.Min(8, hitchFrames.Count); index++)
                top.Add($"{hitchFrames[index].frame}:{hitchFrames[index].delta:0.00}ms");
            // firstDelta is the first accepted delta, or 0 when no frame was accepted.
            Debug.Log($"[DesktopFrameHitches] scenario={scenario} firstSample={firstDelta:0.00}ms " +
                $"over2x={hitchFrames.Count} top={string.Join(",", top)} timingEnabled={frameTimingEnabled}");
            if (resumePadding != null)
                Debug.Log($"[DesktopInstrumentationSettle] scenario={scenario} frames={resumePadding.Length} " +
                    $"preMeasurement={string.Join(",", resumePadding)}ms measuredFrames={result.Frames} " +
                    $"timingEnabled={frameTimingEnabled} diagnostic=True");
            // Sorts each sample list in place, logs percentiles where -1 means no samples, and
            // disposes the recorders created above.
            if (captureFrameTiming)
            {
                cpuSamples?.Sort(); mainSamples?.Sort(); renderSamples?.Sort();
                presentWaitSamples?.Sort(); gpuSamples?.Sort();
                Debug.Log($"[DesktopFrameTiming] scenario={scenario} enabled={frameTimingEnabled} " +
                    $"cpuSamples={cpuSamples?.Count ?? 0} cpuP95={TimingPercentile(cpuSamples, 0.95f):0.00}ms " +
                    $"cpuP99={TimingPercentile(cpuSamples, 0.99f):0.00}ms " +
                    $"mainSamples={mainSamples?.Count ?? 0} mainP95={TimingPercentile(mainSamples, 0.95f):0.00}ms " +
                    $"mainP99={TimingPercentile(mainSamples, 0.99f):0.00}ms " +
                    $"renderSamples={renderSamples?.Count ?? 0} renderP95={TimingPercentile(renderSamples, 0.95f):0.00}ms " +
                    $"renderP99={TimingPercentile(renderSamples, 0.99f):0.00}ms " +
                    $"presentWaitSamples={presentWaitSamples?.Count ?? 0} presentWaitP95={TimingPercentile(presentWaitSamples, 0.95f):0.00}ms " +
                    $"presentWaitP99={TimingPercentile(presentWaitSamples, 0.99f):0.00}ms " +
                    $"gpuSamples={gpuSamples?.Count ?? 0} gpuP95={TimingPercentile(gpuSamples, 0.95f):0.00}ms " +
                    $"gpuP99={TimingPercentile(gpuSamples, 0.99f):0.00}ms");
                if (completedFrames != null)
                {
                    // Sorted by CPU time, largest first, with at most eight logged.
                    completedFrames.Sort((left, right) => right.CpuMs.CompareTo(left.CpuMs));
                    Debug.Log($"[DesktopPairedFrameTimings] scenario={scenario} " +
                        $"cpuThreshold={budget * 1.5f:0.00}ms count={completedFrames.Count} " +
                        $"shown={Mathf.Min(8, completedFrames.Count)} source=one-FrameTiming-record");
                    for (var index = 0; index < Mathf.Min(8, completedFrames.Count); index++)
                    {
                        var paired = completedFrames[index];
                        Debug.Log($"[DesktopPairedFrameTiming] scenario={scenario} " +
                            $"rank={index + 1} timestamp={paired.StartTimestamp} " +
                            $"cpu={paired.CpuMs:0.00}ms main={paired.MainMs:0.00}ms " +
                            $"render={paired.RenderMs:0.00}ms renderValid={(paired.RenderMs >= 0f)} " +
                            $"presentWait={paired.PresentWaitMs:0.00}ms gpu={paired.GpuMs:0.00}ms " +
                            $"gpuValid={paired.GpuMs >= 0f} source=one-FrameTiming-record");
                    }
                }
                playerLoopSamples.Sort(); targetWaitSamples.Sort();
                behaviourSamples.Sort(); coroutineSamples.Sort();
                Debug.Log($"[DesktopProfilerMarkers] scenario={scenario} " +
                    $"playerLoopValid={playerLoopRecorder.Valid} " +
                    $"playerLoopSamples={playerLoopSamples.Count} " +
                    $"playerLoopP99={TimingPercentile(playerLoopSamples, 0.99f):0.00}ms " +
                    $"playerLoopMax={TimingMaximum(playerLoopSamples):0.00}ms " +
                    $"targetWaitValid={waitRecorder.Valid} targetWaitSamples={targetWaitSamples.Count} " +
                    $"targetWaitP99={TimingPercentile(targetWaitSamples, 0.99f):0.00}ms " +
                    $"targetWaitMax={TimingMaximum(targetWaitSamples):0.00}ms " +
                    $"behaviourValid={behaviourRecorder.Valid} behaviourSamples={behaviourSamples.Count} " +
                    $"behaviourP99={TimingPercentile(behaviourSamples, 0.99f):0.00}ms " +
                    $"behaviourMax={TimingMaximum(behaviourSamples):0.00}ms " +
                    $"coroutineValid={coroutineRecorder.Valid} coroutineSamples={coroutineSamples.Count} " +
                    $"coroutineP99={TimingPercentile(coroutineSamples, 0.99f):0.00}ms " +
                    $"coroutineMax={TimingMaximum(coroutineSamples):0.00}ms");
                for (var index = 0; index < subsystemRecorders.Length; index++)
                {
                    subsystemSamples[index].Sort();
                    Debug.Log($"[DesktopSubsystemMarker] scenario={scenario} marker={subsystemNames[index]} " +
                        $"valid={subsystemRecorders[index].Valid} samples={subsystemSamples[index].Count} " +
                        $"p99={TimingPercentile(subsystemSamples[index], 0.99f):0.00}ms " +
                        $"max={TimingMaximum(subsystemSamples[index]):0.00}ms");
                    // Each subsystem recorder is disposed right after its line is written, and the
                    // engine probes below do the same.
                    subsystemRecorders[index].Dispose();
                }
                for (var index = 0; index < engineRecorders.Length; index++)
                {
                    engineSamples[index].Sort();
                    Debug.Log($"[DesktopEngineProbe] scenario={scenario} marker={engineProbeNames[index]} " +
                        $"valid={engineRecorders[index].Valid} samples={engineSamples[index].Count} " +
                        $"p99={TimingPercentile(engineSamples[index], 0.99f):0.00}ms " +
                        $"max={TimingMaximum(engineSamples[index]):0.00}ms thread=main-only");
                    engineRecorders[index].Dispose();
                }
                // Hitch markers sorted by delta, largest first. Each of the top eight is broken
                // into five log lines.
                hitchMarkers.Sort((left, right) => right.DeltaMs.CompareTo(left.DeltaMs));
                Debug.Log($"[DesktopHitchMarkers] scenario={scenario} over2x={hitchMarkers.Count} " +
                    $"shown={Mathf.Min(8, hitchMarkers.Count)} alignment=adjacent-not-guaranteed");
                for (var index = 0; index < Mathf.Min(8, hitchMarkers.Count); index++)
                {
                    var hitch = hitchMarkers[index];
                    Debug.Log($"[DesktopHitchMarker] scenario={scenario} rank={index + 1} " +
                        $"frame={hitch.Frame} delta={hitch.DeltaMs:0.00}ms " +
                        $"playerLoop={hitch.PlayerLoopMs:0.00}ms targetWait={hitch.TargetWaitMs:0.00}ms " +
                        $"behaviour={hitch.BehaviourMs:0.00}ms lateUpdate={hitch.LateUpdateMs:0.00}ms " +
                        $"renderLoop={hitch.RenderLoopMs:0.00}ms uiUpdate={hitch.UiUpdateMs:0.00}ms " +
                        $"uiLateUpdate={hitch.UiLateUpdateMs:0.00}ms " +
                        "alignment=adjacent-not-guaranteed");
                    Debug.Log($"[DesktopHitchCombatScripts] scenario={scenario} rank={index + 1} " +
                        $"enemyAgent={hitch.CombatScriptMs[0]:0.00}ms " +
                        $"enemyVisual={hitch.CombatScriptMs[1]:0.00}ms " +
                        $"combatVfx={hitch.CombatScriptMs[2]:0.00}ms " +
                        $"playerHero={hitch.CombatScriptMs[3]:0.00}ms " +
                        $"ascentGame={hitch.CombatScriptMs[4]:0.00}ms " +
                        $"followCamera={hitch.CombatScriptMs[5]:0.00}ms alignment=adjacent-not-guaranteed");
                    Debug.Log($"[DesktopHitchAiBreakdown] scenario={scenario} rank={index + 1} " +
                        $"retarget={hitch.AiMs[0]:0.00}ms bossAction={hitch.AiMs[1]:0.00}ms " +
                        $"beginBoss={hitch.AiMs[2]:0.00}ms resolveBoss={hitch.AiMs[3]:0.00}ms " +
                        $"pendingAttack={hitch.AiMs[4]:0.00}ms " +
                        $"specialistAction={hitch.AiMs[5]:0.00}ms " +
                        "nested-markers-not-additive alignment=adjacent-not-guaranteed");
                    Debug.Log($"[DesktopHitchUpdateOwners] scenario={scenario} rank={index + 1} " +
                        $"characterVisual={hitch.UpdateOwnerMs[0]:0.00}ms " +
                        $"coopCompanion={hitch.UpdateOwnerMs[1]:0.00}ms " +
                        $"networkEnemy={hitch.UpdateOwnerMs[2]:0.00}ms " +
                        $"networkSession={hitch.UpdateOwnerMs[3]:0.00}ms " +
                        $"combatProbe={hitch.UpdateOwnerMs[4]:0.00}ms " +
                        "alignment=adjacent-not-guaranteed");
                    var engineText = new string[engineProbeNames.Length];
                    for (var index2 = 0; index2 < engineText.Length; index2++)
                        engineText[index2] = $"{engineProbeNames[index2]}={hitch.EngineProbeMs[index2]:0.00}ms";
                    Debug.Log($"[DesktopHitchEngineProbes] scenario={scenario} rank={index + 1} " +
                        $"{string.Join(" ", engineText)} " +
                        "nested-markers-not-additive alignment=adjacent-not-guaranteed");
                }
                if (hitchContextEnabled)
                {
                    // Windows are ranked by their peak delta. Each frame's offset is its accepted
                    // number minus the peak's, from -2 to +2.
                    hitchContexts.Sort((left, right) => right.PeakDeltaMs.CompareTo(left.PeakDeltaMs));
                    Debug.Log($"[DesktopHitchContextSummary] scenario={scenario} " +
                        $"over2x={hitchContexts.Count} shown={Mathf.Min(8, hitchContexts.Count)} " +
                        "radius=2 alignment=frame-order-window-not-exact");
                    for (var index = 0; index < Mathf.Min(8, hitchContexts.Count); index++)
                    {
                        foreach (var nearby in hitchContexts[index].Frames)
                            Debug.Log($"[DesktopHitchContext] scenario={scenario} " +
                                $"rank={index + 1} peakFrame={hitchContexts[index].PeakFrame} " +
                                $"offset={nearby.Frame - hitchContexts[index].PeakFrame} " +
                                $"frame={nearby.Frame} unityFrame={nearby.UnityFrame} " +
                                $"delta={nearby.DeltaMs:0.00}ms playerLoop={nearby.PlayerLoopMs:0.00}ms " +
                                $"targetWait={nearby.TargetWaitMs:0.00}ms " +
                                $"behaviour={nearby.BehaviourMs:0.00}ms " +
                                $"renderLoop={nearby.RenderLoopMs:0.00}ms " +
                                $"uiUpdate={nearby.UiUpdateMs:0.00}ms " +
                                $"enemyAgent={nearby.EnemyAgentMs:0.00}ms " +
                                $"characterVisual={nearby.CharacterVisualMs:0.00}ms " +
                                "alignment=frame-order-window-not-exact");
                    }
                }
                // Pairs with the reset at the start of this method.
                EnemyAgent.DevelopmentLogBossActionCosts(scenario);
                // The four core recorders are disposed last because the marker log above reads
                // their Valid flags.
                playerLoopRecorder.Dispose(); waitRecorder.Dispose();
                behaviourRecorder.Dispose(); coroutineRecorder.Dispose();
            }
            // Invoked after all logging; a null callback is allowed.
            completed?.Invoke(result);
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds, or returns -1 when begin is 0 or end comes
        /// before begin. That happens, for example, when the loop never resumed and
        /// firstResumeTimestamp stayed 0.
        /// </summary>
        static double StartupWallMilliseconds(long begin, long end) => begin > 0L && end >= begin
            ? (end - begin) * 1000.0 / Stopwatch.Frequency : -1.0;
        /// <summary>
        /// Stricter than IsValidFrameTime: it also rejects readings of 1000 ms or more, so such
        /// values never enter the FrameTiming or marker lists.
        /// </summary>
        static bool ValidTiming(double milliseconds) => milliseconds > 0.0 &&
            milliseconds < 1000.0 && !double.IsNaN(milliseconds) && !double.IsInfinity(milliseconds);

        static void AddValidTiming(List<float> samples, double milliseconds)
        {
            if (ValidTiming(milliseconds)) samples.Add((float)milliseconds);
        }
        /// <summary>
        /// Unlike Percentile, this returns -1 for a null or empty list, so the logs can tell
        /// missing data apart from a slow result. The list must already be sorted.
        /// </summary>
        static float TimingPercentile(List<float> samples, float percentile) =>
            samples == null || samples.Count == 0 ? -1f : Percentile(samples, percentile);
        /// <summary>
        /// Last element of a sorted list, or -1 when the list is null or empty.
        /// </summary>
        static float TimingMaximum(List<float> samples) =>
            samples == null || samples.Count == 0 ? -1f : samples[samples.Count - 1];
        /// <summary>
        /// Treats LastValue as nanoseconds, so 2,500,000 becomes 2.5 ms. Invalid recorders and
        /// values of 0 or less are skipped.
        /// </summary>
        static void AddRecorderSample(List<float> samples, ProfilerRecorder recorder)
        {
            if (recorder.Valid && recorder.LastValue > 0L)
                AddValidTiming(samples, recorder.LastValue * 1e-6);
        }
        /// <summary>
        /// The same conversion for a single reading, returning -1 for an invalid recorder or a
        /// non-positive value. Hitch snapshots use it where a placeholder value is needed.
        /// </summary>
        static float RecorderMilliseconds(ProfilerRecorder recorder) =>
            recorder.Valid && recorder.LastValue > 0L ? (float)(recorder.LastValue * 1e-6) : -1f;
        /// <summary>
        /// Logs every Scripts-category marker whose name contains Update, sorted ordinally. The
        /// result is a list against which the hard-coded marker names can be checked.
        /// </summary>
        static void LogAvailableUpdateMarkers(string scenario)
        {
            var handles = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(handles);
            var names = new List<string>();
            foreach (var handle in handles)
            {
                var description = ProfilerRecorderHandle.GetDescription(handle);
                if (description.Category != ProfilerCategory.Scripts ||
                    !description.Name.Contains("Update")) continue;
                names.Add(description.Name);
            }
            names.Sort(StringComparer.Ordinal);
            Debug.Log($"[DesktopAvailableUpdateMarkers] scenario={scenario} " +
                $"count={names.Count} names={string.Join("|", names)}");
        }
    }
}
