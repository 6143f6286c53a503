/*
 * Stores the chosen display size and mode, builds and compares the resolution catalog, and runs
 * the preview transaction. A preview applies a candidate resolution and mode at once, reverts on
 * cancel or after 15 seconds on the injected clock, and saves only when confirmed in time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class DisplayPreferenceStorage
    {
        /// <summary>
        /// x and y are the stored width and height, falling back to the given size. z is the
        /// display mode, default 1, clamped to 0 to 2.
        /// </summary>
        public static Vector3Int Read(string prefix, Vector2Int fallback)
        => new Vector3Int(SettingsPersistence.ReadInt(prefix + "width", fallback.x), SettingsPersistence.ReadInt(prefix + "height", fallback.y), Mathf.Clamp(SettingsPersistence.ReadInt(prefix + "display", 1), 0, 2));
        public static bool Save(string prefix, Vector2Int size, int mode)
        => SettingsPersistence.Write(prefix + "display", () =>
        {
            PlayerPrefs.SetInt(prefix + "width", size.x);
            PlayerPrefs.SetInt(prefix + "height", size.y);
            PlayerPrefs.SetInt(prefix + "display", mode);
        });
    }

    public static class DisplayResolutionCatalog
    {
        public static List<Vector2Int> Build(IEnumerable<Vector2Int> reported, Vector2Int fallback)
        {
            var result = new List<Vector2Int>();
            // Non-positive and repeated sizes are dropped, keeping the first of each.
            foreach (var size in reported) if (size.x > 0 && size.y > 0 && !result.Contains(size)) result.Add(size);
            // The list is never empty, and the fallback side is raised to at least 1.
            if (result.Count == 0) result.Add(new Vector2Int(Mathf.Max(1, fallback.x), Mathf.Max(1, fallback.y)));
            // Sorted by width, then height, both descending: 1920 × 1200, 1920 × 1080, 1280 × 720.
            result.Sort((left, right) => left.x != right.x ? right.x.CompareTo(left.x) : right.y.CompareTo(left.y));
            return result;
        }

        public static bool Same(IReadOnlyList<Vector2Int> left, IReadOnlyList<Vector2Int> right)
        {
            if (left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++) if (left[index] != right[index]) return false;
            return true;
        }
    }

    public sealed class DisplayPreviewTransaction
    {
        public const double ConfirmationSeconds = 15.0;
        readonly Func<double> now;
        readonly Action<int, int> apply;
        readonly Action<int, int> save;
        int originalResolution, originalMode, candidateResolution, candidateMode;
        double deadline;
        public bool Pending { get; private set; }
        public double SecondsLeft => Pending ? Math.Max(0.0, deadline - now()) : 0.0;
        public DisplayPreviewTransaction(Func<double> clock, Action<int, int> applyDisplay, Action<int, int> persist)
        { now = clock; apply = applyDisplay; save = persist; }
        public bool Begin(int resolution, int mode, int nextResolution, int nextMode)
        {
            // A second preview while one is pending is refused, and so is a change to the same
            // values.
            if (Pending || (resolution == nextResolution && mode == nextMode)) return false;
            originalResolution = resolution; originalMode = mode;
            candidateResolution = nextResolution; candidateMode = nextMode;
            deadline = now() + ConfirmationSeconds; Pending = true;
            apply(candidateResolution, candidateMode);
            return true;
        }
        /// <summary>
        /// Reaching the deadline reverts the preview as if it had been cancelled.
        /// </summary>
        public void Tick() { if (Pending && now() >= deadline) Cancel(); }
        public bool Confirm()
        { Tick(); if (!Pending) return false; Pending = false; save(candidateResolution, candidateMode); return true; }
        /// <summary>
        /// Reapplies the original resolution and mode. It does nothing when no preview is pending.
        /// </summary>
        public void Cancel() { if (!Pending) return; Pending = false; apply(originalResolution, originalMode); }
    }
}
