/*
 * Keeps settings reads finite and in range, and sends settings writes through a retrying queue
 * over PlayerPrefs. SettingsPersistence owns one SettingsWriteQueue whose flush is
 * PlayerPrefs.Save. Each SetInt or SetFloat wraps its store call in a delegate keyed by setting
 * name, and every write replays all pending delegates and then flushes. A failed flush leaves
 * everything pending, so the next settings change retries all of it together. While the
 * visual-validation flag is set, writes are counted and logged instead of queued.
 */
using System;

namespace Bririno.Ascent
{
    public static class SettingsValueSafety
    {
        /// <summary>
        /// NaN and either infinity return fallback as is, without clamping. Other values are
        /// clamped. For example, 7.5 with range 0..5 gives 5, while NaN with fallback 9 gives 9
        /// even though 9 is outside the range.
        /// </summary>
        public static float FiniteRange(float value, float fallback, float minimum, float maximum)
        {
            return float.IsNaN(value) || float.IsInfinity(value)
                ? fallback : UnityEngine.Mathf.Clamp(value, minimum, maximum);
        }

        /// <summary>
        /// Returns the index of the entry with the smallest |dx|+|dy| to the requested size, and
        /// ties keep the earlier index because the comparison is strict. For 1366x768 against
        /// [1280x720, 1920x1080], the distances are 134 and 866, so the result is 0. An empty list
        /// also returns 0.
        /// </summary>
        public static int ClosestResolution(
            System.Collections.Generic.IReadOnlyList<UnityEngine.Vector2Int> resolutions,
            int width, int height, UnityEngine.Vector2Int fallback)
        {
            // A non-positive dimension means no usable request, so the fallback size is used
            // instead, raised to at least 1 on each axis.
            if (width <= 0 || height <= 0)
            {
                width = UnityEngine.Mathf.Max(1, fallback.x);
                height = UnityEngine.Mathf.Max(1, fallback.y);
            }

            int selected = 0;
            long bestDistance = long.MaxValue;
            for (int index = 0; index < resolutions.Count; index++)
            {
                // Long arithmetic keeps the subtraction and the sum from overflowing int for
                // extreme sizes.
                long distance = Math.Abs((long)resolutions[index].x - width)
                    + Math.Abs((long)resolutions[index].y - height);
                if (distance < bestDistance) { bestDistance = distance; selected = index; }
            }

            return selected;
        }
    }

    /// <summary>
    /// Holds the latest write delegate per key until a full replay plus flush succeeds. A newer
    /// write for the same key replaces the older one.
    /// </summary>
    public sealed class SettingsWriteQueue
    {
        private readonly System.Action flush;
        private readonly System.Collections.Generic.Dictionary<string, System.Action> pending =
            new System.Collections.Generic.Dictionary<string, System.Action>();
        public bool HasPending => pending.Count > 0;
        public int PendingCount => pending.Count;
        /// <summary>
        /// Type name of the exception from the most recent failed attempt; empty after a success.
        /// </summary>
        public string LastErrorType { get; private set; } = string.Empty;

        public SettingsWriteQueue(System.Action flushAction)
        {
            flush = flushAction ?? throw new System.ArgumentNullException(nameof(flushAction));
        }

        /// <summary>
        /// The delegate is stored before retrying, so it stays queued if the flush fails. Returns
        /// whether everything pending was stored and flushed.
        /// </summary>
        public bool Write(string key, System.Action write)
        {
            if (string.IsNullOrEmpty(key)) throw new System.ArgumentException("Setting key required.", nameof(key));
            pending[key] = write ?? throw new System.ArgumentNullException(nameof(write));
            return Retry();
        }

        public bool Retry()
        {
            if (!HasPending) return true;
            try
            {
                // Every pending delegate is rerun on each attempt, including ones that already ran
                // before an earlier failure. A throw from any delegate or from flush skips Clear,
                // so all of them stay pending.
                foreach (System.Action write in pending.Values) write();
                flush();
                pending.Clear();
                LastErrorType = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                LastErrorType = exception.GetType().Name;
                return false;
            }
        }
    }

    public static class SettingsPersistence
    {
        /// <summary>
        /// Not readonly, because the failure probe swaps in a failing queue and then restores this
        /// one.
        /// </summary>
        private static SettingsWriteQueue queue = new SettingsWriteQueue(UnityEngine.PlayerPrefs.Save);
        public static bool HasPending => queue.HasPending;
        /// <summary>
        /// Picks one of two fixed status strings depending on whether writes are waiting.
        /// </summary>
        public static string StatusText => HasPending
            ? "저장 실패 · 설정 변경 시 재시도"
            : "변경 즉시 적용 · 로컬 저장";

        public static bool SetInt(string key, int value)
        { return Write(key, () => UnityEngine.PlayerPrefs.SetInt(key, value)); }
        public static bool SetFloat(string key, float value)
        { return Write(key, () => UnityEngine.PlayerPrefs.SetFloat(key, value)); }

        /// <summary>
        /// A stored NaN or infinity yields fallback, and finite values are clamped. A PlayerPrefs
        /// exception is logged and replaced by fallback, leaving the stored value untouched.
        /// </summary>
        public static float ReadFloat(string key, float fallback, float minimum, float maximum)
        {
            try
            {
                return SettingsValueSafety.FiniteRange(
                    UnityEngine.PlayerPrefs.GetFloat(key, fallback), fallback, minimum, maximum);
            }
            catch (Exception exception) { ReportReadFailure(exception); return fallback; }
        }

        /// <summary>
        /// Unlike ReadFloat, the integer is returned without any range check.
        /// </summary>
        public static int ReadInt(string key, int fallback)
        {
            try { return UnityEngine.PlayerPrefs.GetInt(key, fallback); }
            catch (Exception exception) { ReportReadFailure(exception); return fallback; }
        }

        private static void ReportReadFailure(Exception exception)
        {
            UnityEngine.Debug.LogWarning("Settings read failed (" + exception.GetType().Name
                + "); default applied without overwriting stored data.");
        }

        public static bool Write(string key, System.Action write)
        {
            // Under visual validation the queue's argument checks still run, but the delegate is
            // never invoked and nothing is queued. The call still reports success.
            if (DevelopmentStorageScope.MainVisualValidation)
            {
                if (string.IsNullOrEmpty(key))
                    throw new System.ArgumentException("Setting key required.", nameof(key));
                if (write == null) throw new System.ArgumentNullException(nameof(write));
                DevelopmentVisualWritesBlocked++;
                UnityEngine.Debug.Log($"[VisualSettingsWriteBlocked] " +
                    $"sequence={DevelopmentVisualWritesBlocked} key={key} " +
                    $"frame={UnityEngine.Time.frameCount} " +
                    $"stopwatch={System.Diagnostics.Stopwatch.GetTimestamp()} " +
                    $"caller={System.Environment.StackTrace}");
                return true;
            }
            // Captured before queueing so the warning appears only when a failure starts a pending
            // period, not on each later failed retry.
            bool wasPending = HasPending;
            bool flushed = queue.Write(key, write);
            if (!flushed && !wasPending)
                UnityEngine.Debug.LogWarning("Settings not saved (" + queue.LastErrorType
                    + "). Changes apply to this session; pending writes will retry on the next settings change.");
            return flushed;
        }

        public static int DevelopmentVisualWritesBlocked { get; private set; }

        /// <summary>
        /// Throws unless visual validation is active. Checks that a blocked write returns true,
        /// skips its delegate, raises the counter by exactly one and leaves nothing pending. Then
        /// checks that an empty key and a null delegate still throw.
        /// </summary>
        public static void DevelopmentValidateVisualWriteIsolation(System.Action<bool, string> check)
        {
            if (!DevelopmentStorageScope.MainVisualValidation)
                throw new System.InvalidOperationException("Visual scope required");
            bool invoked = false;
            int before = DevelopmentVisualWritesBlocked;
            check(Write("visual-isolation-fixture", () => invoked = true)
                && !invoked && DevelopmentVisualWritesBlocked == before + 1 && !HasPending,
                "Visual settings write skips delegate and queue without pending flush");
            bool invalidKey = false;
            bool invalidDelegate = false;
            // Argument checks throw before the counter increments, so the count must still equal
            // before + 1 afterwards.
            try { Write(string.Empty, () => invoked = true); }
            catch (System.ArgumentException) { invalidKey = true; }
            try { Write("visual-isolation-fixture", null); }
            catch (System.ArgumentNullException) { invalidDelegate = true; }
            check(invalidKey && invalidDelegate && !invoked
                && DevelopmentVisualWritesBlocked == before + 1,
                "Visual settings isolation retains key and delegate validation");
        }

        /// <summary>
        /// Does nothing unless run-loop validation is active. Swaps in a queue whose flush throws
        /// while reject is true: the first write must fail and stay pending, and the second must
        /// succeed and drain it. The finally block restores the real queue even if a step throws.
        /// </summary>
        public static bool DevelopmentProbeFailureAndRetry(System.Action<bool> observe)
        {
            if (!DevelopmentStorageScope.RunLoopValidation) return false;
            SettingsWriteQueue original = queue;
            try
            {
                bool reject = true;
                queue = new SettingsWriteQueue(() =>
                { if (reject) throw new System.IO.IOException("simulated settings flush failure"); });
                bool failed = !Write("fixture", () => {});
                observe?.Invoke(HasPending);
                reject = false;
                // The same key replaces the queued delegate, so recovery drains a single entry.
                bool recovered = Write("fixture", () => {});
                observe?.Invoke(HasPending);
                return failed && recovered && !HasPending;
            }
            finally { queue = original; }
        }
    }
}
