// Stand-in for the Unity engine (UnityEngine.CoreModule): frame timings taken from the engine loop's real frame clock; there is no GPU or present step headless.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public ulong firstSubmitTimestamp;
        public ulong cpuTimePresentCalled;
        public ulong cpuTimeFrameComplete;
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public uint syncInterval;
        public float widthScale;
        public float heightScale;
    }

    /// <summary>
    /// Each frame's start and end are read from the Stopwatch clock: cpuFrameTime is the time
    /// from the previous frame's start, cpuMainThreadFrameTime the main thread's work. No frame is
    /// submitted, presented or drawn on a GPU, so those times and timestamps are 0.
    /// </summary>
    public static class FrameTimingManager
    {
        private static long frameStart, previousStart;
        private static FrameTiming completed;
        private static bool haveCompleted;
        private static FrameTiming captured;
        private static bool haveCaptured;

        static FrameTimingManager()
        {
            EngineLoop.BeforeUpdate += () =>
            {
                previousStart = frameStart;
                frameStart = Stopwatch.GetTimestamp();
            };
            EngineLoop.AfterLateUpdate += () =>
            {
                if (frameStart == 0) return;
                long end = Stopwatch.GetTimestamp();
                completed = new FrameTiming
                {
                    frameStartTimestamp = (ulong)frameStart,
                    cpuFrameTime = previousStart != 0 ? Milliseconds(frameStart - previousStart) : Milliseconds(end - frameStart),
                    cpuMainThreadFrameTime = Milliseconds(end - frameStart),
                    widthScale = 1f,
                    heightScale = 1f,
                };
                haveCompleted = true;
            };
        }

        public static bool IsFeatureEnabled() => true;

        public static ulong GetCpuTimerFrequency() => (ulong)Stopwatch.Frequency;

        /// <summary>Takes the last completed frame's timing for GetLatestTimings.</summary>
        public static void CaptureFrameTimings()
        {
            captured = completed;
            haveCaptured = haveCompleted;
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (!haveCaptured || numFrames == 0 || timings == null || timings.Length == 0) return 0;
            timings[0] = captured;
            return 1;
        }

        private static double Milliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>Dynamic resolution: the buffers are always full size headless.</summary>
    public static class ScalableBufferManager
    {
        public static float widthScaleFactor { get; private set; } = 1f;
        public static float heightScaleFactor { get; private set; } = 1f;

        public static void ResizeBuffers(float widthScale, float heightScale)
        {
            widthScaleFactor = Mathf.Clamp(widthScale, 0.05f, 1f);
            heightScaleFactor = Mathf.Clamp(heightScale, 0.05f, 1f);
        }
    }
}
