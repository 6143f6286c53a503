// Stand-in for the Unity engine (UnityEngine.CoreModule): Time; game time moves a fixed step (1/60 s) a frame, realtimeSinceStartup is the real clock.
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Game time advances by a fixed 1/60 s per BeginFrame, or by captureDeltaTime when that is
    /// set, unlike Unity, whose deltaTime is the measured length of the last frame. Fixed-step
    /// values advance only through BeginFixedStep. Between BeginFixedStep and EndFixedStep, time
    /// and deltaTime read the fixed clock.
    /// </summary>
    public static class Time
    {
        private const float DefaultStep = 1f / 60f;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double scaledTime;
        private static double unscaledTimeValue;
        private static double fixedTimeValue;
        private static double fixedUnscaledTimeValue;
        private static float deltaTimeValue;
        private static float unscaledDeltaTimeValue;
        private static float timeScaleValue = 1f;
        private static float captureDeltaTimeValue;
        private static bool inFixedStep;

        public static float time => inFixedStep ? (float)fixedTimeValue : (float)scaledTime;

        public static double timeAsDouble => inFixedStep ? fixedTimeValue : scaledTime;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaTimeValue;

        public static float unscaledTime => inFixedStep ? (float)fixedUnscaledTimeValue : (float)unscaledTimeValue;

        public static double unscaledTimeAsDouble => inFixedStep ? fixedUnscaledTimeValue : unscaledTimeValue;

        public static float unscaledDeltaTime => inFixedStep ? fixedDeltaTime : unscaledDeltaTimeValue;

        public static float fixedTime => (float)fixedTimeValue;

        public static float fixedDeltaTime { get; set; } = DefaultStep;

        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => timeScaleValue;
            set => timeScaleValue = value < 0f ? 0f : value;
        }

        /// <summary>When above zero, each frame advances unscaled time by this much instead of 1/60 s.</summary>
        public static float captureDeltaTime
        {
            get => captureDeltaTimeValue;
            set => captureDeltaTimeValue = value < 0f ? 0f : value;
        }

        public static int captureFramerate
        {
            get => captureDeltaTimeValue > 0f ? Mathf.RoundToInt(1f / captureDeltaTimeValue) : 0;
            set => captureDeltaTimeValue = value > 0 ? 1f / value : 0f;
        }

        internal static void BeginFrame()
        {
            frameCount++;
            var step = captureDeltaTimeValue > 0f ? captureDeltaTimeValue : DefaultStep;
            unscaledDeltaTimeValue = step;
            unscaledTimeValue += step;
            deltaTimeValue = System.Math.Min(step, maximumDeltaTime) * timeScaleValue;
            scaledTime += deltaTimeValue;
        }

        internal static void BeginFixedStep()
        {
            fixedTimeValue += fixedDeltaTime;
            fixedUnscaledTimeValue += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() => inFixedStep = false;

        internal static void ResetClock()
        {
            scaledTime = 0d;
            unscaledTimeValue = 0d;
            fixedTimeValue = 0d;
            fixedUnscaledTimeValue = 0d;
            deltaTimeValue = 0f;
            unscaledDeltaTimeValue = 0f;
            timeScaleValue = 1f;
            captureDeltaTimeValue = 0f;
            fixedDeltaTime = DefaultStep;
            maximumDeltaTime = 1f / 3f;
            inFixedStep = false;
            frameCount = 0;
        }
    }
}
