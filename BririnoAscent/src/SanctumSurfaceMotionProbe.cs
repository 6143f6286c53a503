/*
 * Measures whole-player frame intervals and takes stills while the camera sweeps the sanctum with
 * the simulation paused. It freezes time, turns off vsync and the frame-rate cap, then runs four
 * six-second passes that switch relief off, on, on and off. Each pass sets every material's
 * _SurfaceRelief to its recorded value or to zero. Afterwards it restores relief, takes 16
 * screenshots along the same camera path, writes the pass statistics as JSON beside the last
 * capture and reports coverage through the completed callback. Timescale, vsync, the frame-rate
 * target, the camera pose and relief are restored in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
public static class SanctumSurfaceMotionProbe
{
    /// <summary>Measures only Unity's unscaled whole-player frame interval while the requested timescale is paused; GPU execution/vsync are not represented.</summary>
    [Serializable]
    private sealed class Pass
    {
        public bool relief;
        /// <summary>
        /// Counts only the frame intervals kept after filtering; the other counters and statistics
        /// come from the same kept samples.
        /// </summary>
        public int frames;
        public int unfocusedFrames;
        public int framesOver100ms;
        /// <summary>
        /// Average, p95 and maximum are in milliseconds, and all are 0 when no sample was kept.
        /// </summary>
        public float averageMs;
        public float p95Ms;
        public float maximumMs;
    }

    /// <summary>Camera motion creates the only visual sampling; the JSON therefore reports neither GPU duration nor manufactures a temporal pass for post-process shimmer.</summary>
    [Serializable]
    private sealed class Observation
    {
        public string device;
        public string api;
        public int width;
        public int height;
        /// <summary>
        /// True only when all four passes exist, each has at least 120 samples and no unfocused
        /// samples, and the screen size still matches the start.
        /// </summary>
        public bool coveragePassed;
        public string measurement = "Whole-player unscaled frame interval; paused simulation, moving camera, VSync off. Not GPU duration or full combat.";
        public string temporalVerdict = "Sampled camera-motion stills only; absence of shimmer is not automatically certified.";
        public List<Pass> passes = new List<Pass>();
    }

    public static IEnumerator Run(Camera camera, Dictionary<Material, float> materials, Func<string, string> capture, Action<bool> completed)
    {
        Observation observation = new Observation
        {
            device = SystemInfo.graphicsDeviceName,
            api = SystemInfo.graphicsDeviceType.ToString(),
            width = Screen.width,
            height = Screen.height
        };
        float originalTimeScale = Time.timeScale;
        int originalVSyncCount = QualitySettings.vSyncCount;
        int originalTargetFrameRate = Application.targetFrameRate;
        Vector3 originalPosition = camera.transform.position;
        Quaternion originalRotation = camera.transform.rotation;
        try
        {
            Time.timeScale = 0f;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Two-second realtime warm-up after the settings change; realtime because the
            // timescale is zero.
            yield return new WaitForSecondsRealtime(2f);
            // This order puts each relief setting once in the first half and once in the second
            // half of the run.
            bool[] reliefVariants = new bool[] { false, true, true, false };
            for (int pass = 0; pass < reliefVariants.Length; pass++)
            {
                bool relief = reliefVariants[pass];
                foreach (KeyValuePair<Material, float> surface in materials)
                    surface.Key.SetFloat("_SurfaceRelief", relief ? surface.Value : 0f);
                SetPose(camera, 0f);
                // One-second realtime settle at the start pose before sampling begins.
                yield return new WaitForSecondsRealtime(1f);
                Pass captured = new Pass { relief = relief };
                // 3000 is only an initial capacity; the list grows past it.
                List<float> frameTimes = new List<float>(3000);
                double passStart = Time.realtimeSinceStartupAsDouble;
                while (Time.realtimeSinceStartupAsDouble - passStart < 6d)
                {
                    // Progress is wall-clock time over six seconds, so every pass walks the same
                    // path at the same pace whatever the frame rate.
                    SetPose(camera, (float)((Time.realtimeSinceStartupAsDouble - passStart) / 6d));
                    yield return null;
                    // Read after the yield, so it measures the frame that just finished; the
                    // unscaled value ignores the zero timescale.
                    float millisecond = Time.unscaledDeltaTime * 1000f;
                    // Zero, negative or non-finite intervals are dropped from both the counters
                    // and the statistics.
                    if (float.IsNaN(millisecond) || float.IsInfinity(millisecond) || millisecond <= 0f) continue;
                    frameTimes.Add(millisecond);
                    if (!Application.isFocused) captured.unfocusedFrames++;
                    if (millisecond > 100f) captured.framesOver100ms++;
                }
                frameTimes.Sort();
                captured.frames = frameTimes.Count;
                foreach (float millisecond in frameTimes) captured.averageMs += millisecond;
                captured.averageMs = frameTimes.Count > 0 ? captured.averageMs / frameTimes.Count : 0f;
                // Nearest-rank 95th percentile on the sorted list: with 200 samples,
                // CeilToInt(190) - 1 = index 189, the 190th smallest value; with 1 sample it is
                // index 0.
                captured.p95Ms = frameTimes.Count > 0 ? frameTimes[Mathf.CeilToInt(frameTimes.Count * 0.95f) - 1] : 0f;
                captured.maximumMs = frameTimes.Count > 0 ? frameTimes[frameTimes.Count - 1] : 0f;
                observation.passes.Add(captured);
                Debug.Log(string.Format("[SanctumMotionPass] relief={0} frames={1} avg={2:F3}ms p95={3:F3}ms max={4:F3}ms over100={5} unfocused={6}", relief, captured.frames, captured.averageMs, captured.p95Ms, captured.maximumMs, captured.framesOver100ms, captured.unfocusedFrames));
            }
            // Full relief is back on for the stills.
            foreach (KeyValuePair<Material, float> surface in materials) surface.Key.SetFloat("_SurfaceRelief", surface.Value);
            const int captureCount = 16;
            string lastCapture = null;
            for (int index = 0; index < captureCount; index++)
            {
                // index / 15 gives progress 0, 1/15, …, 1, so the 16 stills cover the whole path
                // including both ends.
                SetPose(camera, index / 15f);
                yield return null;
                // Waits for rendering to finish so the screenshot reads the completed frame.
                yield return new WaitForEndOfFrame();
                lastCapture = capture(string.Format("Motion-{0:D2}.png", index));
            }
            observation.coveragePassed = observation.passes.Count == 4;
            foreach (Pass pass in observation.passes)
                observation.coveragePassed &= pass.frames >= 120 && pass.unfocusedFrames == 0 && Screen.width == observation.width && Screen.height == observation.height;
            // The JSON is written into the directory of the final screenshot, so it sits next to
            // the stills.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(lastCapture), "surface-motion.json"), JsonUtility.ToJson(observation, true));
            Debug.Log(string.Format("[SanctumMotionProbe] coveragePassed={0} size={1}x{2} passes=4 captures=16 GPUTimeMeasured=False temporalCertified=False", observation.coveragePassed, observation.width, observation.height));
        }
        finally
        {
            Restore();
        }
        // Reached only after a normal finish; an exception in the try skips the callback after the
        // restore.
        completed(observation.coveragePassed);

        // Null checks cover materials or a camera destroyed during the run.
        void Restore()
        {
            foreach (KeyValuePair<Material, float> surface in materials)
                if (surface.Key != null) surface.Key.SetFloat("_SurfaceRelief", surface.Value);
            Time.timeScale = originalTimeScale;
            QualitySettings.vSyncCount = originalVSyncCount;
            Application.targetFrameRate = originalTargetFrameRate;
            if (camera != null) camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
        }
    }

    private static void SetPose(Camera camera, float progress)
    {
        // Angle sweeps linearly from -0.4 to 0.65 radians as progress goes from 0 to 1.
        float angle = Mathf.Lerp(-.4f, .65f, progress);
        // Radius follows a cosine from 7 up to 25 at progress 0.5 and back to 7.
        float radius = Mathf.Lerp(7f, 25f, .5f - .5f * Mathf.Cos(progress * Mathf.PI * 2f));
        // Height is 0.58 of the radius. At progress 0: sin(-0.4)*7 ≈ -2.73, 7*0.58 = 4.06,
        // -cos(-0.4)*7 ≈ -6.45.
        camera.transform.position = new Vector3(Mathf.Sin(angle) * radius, radius * .58f, -Mathf.Cos(angle) * radius);
        camera.transform.LookAt(new Vector3(0, .4f, 1));
    }
}
}
