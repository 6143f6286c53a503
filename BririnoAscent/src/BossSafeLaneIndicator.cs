using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    /// <summary>
    /// Indicators are pooled rather than destroyed: Show reuses an instance from Pool or builds a
    /// new one, and Release hides it and pushes it back for the next Show.
    /// </summary>
    public sealed class BossSafeLaneIndicator : MonoBehaviour
    {
        /// <summary>
        /// Holds released and prewarmed indicators; entries whose GameObjects were destroyed still
        /// sit here and compare equal to null under Unity's overloaded equality.
        /// </summary>
        private static readonly Stack<BossSafeLaneIndicator> Pool = new Stack<BossSafeLaneIndicator>();
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Filled in step with chevronRenderers by EnsureChevrons, so index i names the same cube
        /// in both lists.
        /// </summary>
        private readonly List<Transform> chevrons = new List<Transform>();
        private readonly List<Renderer> chevronRenderers = new List<Renderer>();
        /// <summary>
        /// Created lazily on the first SetProgress and reused for every renderer on each call.
        /// </summary>
        private MaterialPropertyBlock emissionProperties;
        private Color baseEmission;
        private Vector3 baseScale;
        private bool active;
        private float progress;

        internal static int DevelopmentCreatedCount { get; private set; }
        public static int Presentations { get; private set; }
        /// <summary>
        /// Rises once per Show and falls when an active indicator is released or destroyed, never
        /// below zero.
        /// </summary>
        public static int ActiveCount { get; private set; }

        public static BossSafeLaneIndicator Show(Vector3 origin, Vector3 direction, float length, int phase)
        {
            BossSafeLaneIndicator indicator = null;
            while (Pool.Count > 0 && indicator == null) indicator = Pool.Pop();
            if (indicator == null)
            {
                DevelopmentCreatedCount++;
                indicator = new GameObject("Boss Fissure Safe Lane").AddComponent<BossSafeLaneIndicator>();
            }
            indicator.Configure(origin, direction, length, phase);
            Presentations++;
            ActiveCount++;
            return indicator;
        }

        /// <summary>
        /// Adds at most one indicator per call, so callers loop until it returns true; with 1
        /// pooled and 3 required, the first call returns false at 2 and the second returns true at
        /// 3.
        /// </summary>
        public static bool Prewarm(int requiredAvailable)
        {
            if (Pool.Count >= requiredAvailable) return true;
            DevelopmentCreatedCount++;
            BossSafeLaneIndicator indicator = new GameObject("Boss Fissure Safe Lane").AddComponent<BossSafeLaneIndicator>();
            // Configuring with phase 3 builds the full chevron set now, so a later Show of this
            // instance creates no cubes.
            indicator.Configure(Vector3.zero, Vector3.forward, 9f, 3);
            // Configure leaves the indicator active, so resetting it here keeps ActiveCount
            // untouched by a later Release or OnDestroy.
            indicator.active = false;
            indicator.gameObject.SetActive(false);
            Pool.Push(indicator);
            return Pool.Count >= requiredAvailable;
        }

        private void Configure(Vector3 origin, Vector3 direction, float length, int phase)
        {
            direction.y = 0;
            // A direction whose flattened length is 0.1 or less falls back to world forward so
            // LookRotation gets a usable vector.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            transform.SetPositionAndRotation(origin + Vector3.up * 0.071f, Quaternion.LookRotation(direction));
            // Each row is a left and right chevron pair, giving 4 chevrons on mobile and 6
            // elsewhere.
            int rows = Application.isMobilePlatform ? 2 : 3;
            // Only grows the set; cubes left over from a larger earlier count are hidden by the
            // visible test below.
            EnsureChevrons(rows * 2);
            Color color = phase >= 3 ? new Color(0.18f, 1f, 0.78f) : new Color(0.28f, 1f, 0.58f);
            baseEmission = color * (phase >= 3 ? 1.65f : 1.35f);
            for (int i = 0; i < chevrons.Count; i++)
            {
                bool visible = i < rows * 2;
                int row = i / 2;
                float side = i % 2 == 0 ? -1f : 1f;
                Transform chevron = chevrons[i];
                chevron.gameObject.SetActive(visible);
                if (!visible) continue;
                // Rows are spread evenly from 30% to 82% of the lane; with length 10 and 3 rows
                // they sit at z 3, 5.6 and 8.2.
                float z = Mathf.Lerp(length * 0.3f, length * 0.82f, rows <= 1 ? 0f : (float)row / (rows - 1));
                chevron.localPosition = new Vector3(side * 0.2f, 0.0f, z);
                chevron.localRotation = Quaternion.Euler(0.0f, side * 28.0f, 0.0f);
                chevron.localScale = new Vector3(0.12f, 0.018f, 0.56f);
                RuntimeMaterials.ApplyGlow(chevron.GetComponent<Renderer>(), color, phase >= 3 ? 1.65f : 1.35f);
            }
            baseScale = Vector3.one;
            transform.localScale = baseScale;
            progress = 0.0f;
            active = true;
            gameObject.SetActive(true);
            // Must come after active is set, because SetProgress ignores inactive indicators; this
            // writes the first emission value.
            SetProgress(0.0f);
        }

        private void EnsureChevrons(int count)
        {
            while (chevrons.Count < count)
            {
                GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                piece.name = "SAFE LANE Chevron";
                piece.transform.SetParent(transform, false);
                Collider collider = piece.GetComponent<Collider>();
                if (collider != null) Destroy(collider);
                Renderer renderer = piece.GetComponent<Renderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                chevrons.Add(piece.transform);
                chevronRenderers.Add(renderer);
            }
        }

        public void SetProgress(float normalizedProgress)
        {
            if (!active) return;
            progress = Mathf.Clamp01(normalizedProgress);
            float multiplier = PresentationPulse(progress, AccessibilitySettings.MotionLevel, Time.unscaledTime);
            // Restores the scale that DevelopmentApplyLegacyGeometry may have changed.
            transform.localScale = baseScale;
            if (emissionProperties == null) emissionProperties = new MaterialPropertyBlock();
            foreach (Renderer renderer in chevronRenderers)
            {
                // Skips chevrons hidden by Configure.
                if (!renderer.gameObject.activeSelf) continue;
                // Reads the existing block first so only the emission colour is replaced and other
                // per-renderer values stay.
                renderer.GetPropertyBlock(emissionProperties);
                emissionProperties.SetColor(EmissionId, baseEmission * multiplier);
                renderer.SetPropertyBlock(emissionProperties);
            }
        }

        /// <summary>
        /// Full motion wobbles ±8% over time and progress (at time 0.25 and progress 0, sin(1.5π)
        /// gives 0.92); Reduced ramps from 0.96 to 1.04 with progress alone; any other level stays
        /// at 1.
        /// </summary>
        private static float PresentationPulse(float value, MotionFeedbackLevel motion, float unscaledTime)
        {
            return motion == MotionFeedbackLevel.Full
                ? 1.0f + Mathf.Sin((unscaledTime * 6.0f + value * 3.0f) * Mathf.PI) * 0.08f
                : motion == MotionFeedbackLevel.Reduced ? Mathf.Lerp(0.96f, 1.04f, value) : 1.0f;
        }

        internal float DevelopmentApplyLegacyGeometry(float normalizedProgress)
        {
            if (!DevelopmentStorageScope.MainVisualValidation) throw new System.InvalidOperationException("Legacy guide geometry requires protected visual scope");
            float multiplier = PresentationPulse(Mathf.Clamp01(normalizedProgress), AccessibilitySettings.MotionLevel, Time.unscaledTime);
            // Pulses by scaling the whole lane and clearing the property blocks; the next
            // SetProgress undoes both.
            transform.localScale = baseScale * multiplier;
            foreach (Renderer renderer in chevronRenderers) renderer.SetPropertyBlock(null);
            return multiplier;
        }

        public void Release()
        {
            // Makes repeat calls no-ops so an instance is pushed onto the pool once.
            if (!active) return;
            active = false;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            gameObject.SetActive(false);
            Pool.Push(this);
        }

        private void OnDestroy()
        {
            // A pooled instance destroyed here stays in Pool and is skipped by Show's null check.
            if (active) ActiveCount = Mathf.Max(0, ActiveCount - 1);
            active = false;
        }
    }
}
