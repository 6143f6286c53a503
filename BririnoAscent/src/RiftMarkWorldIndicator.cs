/*
 * Shows a world-space countdown mark above an EnemyAgent. Configure builds a hidden glyph of three
 * LineRenderers once. Present starts or renews a timer on the real-time clock and shows the glyph.
 * LateUpdate then hides it when the agent is gone or dying or when time runs out, and otherwise
 * redraws it. UpdatePresentation turns the glyph to face the camera, spins and pulses it, and
 * shortens the countdown arc while shifting its color toward a warning red. Public counters record
 * how each showing began and ended.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class RiftMarkWorldIndicator : MonoBehaviour
    {
        /// <summary>
        /// Parent of every glyph part; its activeSelf is what Active reports, so each way of ending
        /// a mark comes down to hiding this object.
        /// </summary>
        private Transform root;
        private Transform spinningGlyph;
        private LineRenderer outerHex;
        private LineRenderer innerDiamond;
        private LineRenderer countdownArc;
        private EnemyAgent source;
        /// <summary>
        /// Clamped length of the current mark in seconds; Remaining is divided by it to get the arc
        /// fraction.
        /// </summary>
        private float duration;
        /// <summary>
        /// Absolute end time on Time.realtimeSinceStartup, so the countdown keeps running while
        /// Time.timeScale is zero.
        /// </summary>
        private float endsAt;
        public int Presentations { get; private set; }
        public int TimelineSeeks { get; private set; }
        public int LateJoinRestores { get; private set; }
        public int Renewals { get; private set; }
        public int Expirations { get; private set; }
        public int Cancellations { get; private set; }
        public bool Active => root != null && root.gameObject.activeSelf;
        public float Remaining => Active ? Mathf.Max(0, endsAt - Time.realtimeSinceStartup) : 0;
        public int GlyphRendererCount => (outerHex != null ? 1 : 0) + (innerDiamond != null ? 1 : 0) + (countdownArc != null ? 1 : 0);

        // Builds a hex/diamond and arc directly in world space. No RectTransform is involved.
        public void Configure(EnemyAgent target)
        {
            // The target is replaced on every call, but the glyph below is built only once, so
            // later calls only retarget it.
            source = target;
            if (root != null) return;
            root = new GameObject("Nox Rift Mark 3D Glyph").transform;
            root.SetParent(transform, false);
            spinningGlyph = new GameObject("Rotating Rune").transform;
            spinningGlyph.SetParent(root, false);
            // The hex and diamond hang under spinningGlyph so they rotate together, while the arc
            // hangs from root and does not spin.
            outerHex = CreateLine(spinningGlyph, "Outer Hex", true, 0.055f);
            innerDiamond = CreateLine(spinningGlyph, "Inner Diamond", true, 0.042f);
            countdownArc = CreateLine(root, "Duration Arc", false, 0.075f);
            // The static shapes are drawn once: a hexagon of radius 0.48 with a vertex at the top,
            // and a four-point shape of radius 0.27 with corners at 45, 135, 225 and 315 degrees.
            DrawPolygon(outerHex, 6, 0.48f, Mathf.PI * 0.5f);
            DrawPolygon(innerDiamond, 4, 0.27f, Mathf.PI * 0.25f);
            // Built hidden; only Present makes the glyph visible.
            root.gameObject.SetActive(false);
        }

        public bool Present(float markDuration, float presentationAge = 0)
        {
            // Builds the glyph lazily, falling back to an EnemyAgent on the same object when none
            // was configured.
            if (root == null) Configure(source ?? GetComponent<EnemyAgent>());
            // Durations are held between 0.05 and 8 seconds. presentationAge is how long the mark
            // has already run. For example, duration 3 and age 1 leaves 2 seconds, counts a
            // timeline seek and, because the age is at least 0.5, a late-join restore.
            markDuration = Mathf.Clamp(markDuration, 0.05f, 8);
            presentationAge = Mathf.Max(0, presentationAge);
            // Example: age 3.2 with duration 3 hides any visible mark, counts an expiration and
            // returns false, so the caller learns that nothing was shown.
            if (presentationAge >= markDuration)
            {
                // The authoritative authored timer already expired before this object entered the timeline.
                Complete(true);
                return false;
            }
            // Read before SetActive, so a call while the mark is visible counts as a renewal and
            // restarts the timer rather than counting a new presentation.
            bool wasActive = Active;
            duration = markDuration;
            endsAt = Time.realtimeSinceStartup + markDuration - presentationAge;
            if (wasActive) Renewals++; else Presentations++;
            if (presentationAge > 0.001f) TimelineSeeks++;
            if (presentationAge >= 0.5f) LateJoinRestores++;
            root.gameObject.SetActive(true);
            // Drawn at once so the first visible frame already has this showing's position and
            // arc.
            UpdatePresentation();
            return true;
        }

        public void Cancel()
        {
            // Cancelling a hidden mark does nothing and is not counted.
            if (!Active) return;
            Cancellations++;
            root.gameObject.SetActive(false);
        }

        // Countdown, renewal, orientation and defeat-cancel are render-only.
        private void LateUpdate()
        {
            if (!Active) return;
            // Checked before the timer, so a mark on a dying enemy ends as a cancellation, not an
            // expiration.
            if (source == null || source.IsDying) { Cancel(); return; }
            if (Time.realtimeSinceStartup >= endsAt) { Complete(true); return; }
            UpdatePresentation();
        }

        private void UpdatePresentation()
        {
            if (!Active || source == null) return;
            // Recomputed every frame so the glyph follows the agent: 2.9 units up for bosses, 1.78
            // otherwise.
            root.position = transform.position + Vector3.up * (source.IsBoss ? 2.9f : 1.78f);
            var camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            // Copying the camera's rotation keeps the glyph plane parallel to the view; when no
            // camera is tagged main, the first one found is used.
            if (camera != null) root.rotation = camera.transform.rotation;
            // Unscaled time keeps the rune spinning at 125 degrees per second even while the game
            // is paused.
            spinningGlyph.localRotation = Quaternion.Euler(0, 0, Time.unscaledTime * 125);
            // Goes from 1 at the start to 0 at the end; with 2 of 3 seconds left it is about
            // 0.667.
            float fraction = duration > 0 ? Mathf.Clamp01(Remaining / duration) : 0;
            // Scale swings within plus or minus 7% at 8 radians per second, about 1.27 cycles a
            // second, then is multiplied by 1.35 for bosses.
            float pulse = 1 + Mathf.Sin(Time.unscaledTime * 8) * 0.07f;
            root.localScale = Vector3.one * pulse * (source.IsBoss ? 1.35f : 1);
            DrawArc(countdownArc, fraction, 0.62f);
            var accent = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
            var critical = new Color(1, 0.22f, 0.42f);
            // The arc's end color is the role accent at full time and moves toward the red
            // critical color as the fraction falls.
            var color = Color.Lerp(critical, accent, fraction);
            outerHex.startColor = outerHex.endColor = Color.Lerp(accent, Color.white, 0.2f);
            innerDiamond.startColor = innerDiamond.endColor = new Color(0.72f, 0.94f, 1, 0.92f);
            countdownArc.startColor = Color.white;
            countdownArc.endColor = color;
            RuntimeMaterials.ApplyGlow(outerHex, accent, 2.2f);
            RuntimeMaterials.ApplyGlow(innerDiamond, Color.white, 2.8f);
            RuntimeMaterials.ApplyGlow(countdownArc, color, 2.4f);
        }

        private LineRenderer CreateLine(Transform parent, string label, bool loop, float width)
        {
            var child = new GameObject(label);
            child.transform.SetParent(parent, false);
            var line = child.AddComponent<LineRenderer>();
            // Local-space points follow the parent's position, spin and scale, and view alignment
            // keeps the line's width facing the camera.
            line.useWorldSpace = false; line.loop = loop; line.widthMultiplier = width;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Mobile builds use no cap or corner vertices, which keeps vertex counts down.
            line.numCapVertices = line.numCornerVertices = Application.isMobilePlatform ? 0 : 2;
            line.sortingOrder = 8;
            return line;
        }

        private static void DrawPolygon(LineRenderer line, int sides, float radius, float offset)
        {
            line.positionCount = sides;
            for (int i = 0; i < sides; i++)
            {
                // Vertex i sits at equal angular steps from offset; for the hexagon these are 90,
                // 150, 210 degrees and so on.
                float angle = offset + i * Mathf.PI * 2 / sides;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0));
            }
        }

        private static void DrawArc(LineRenderer line, float fraction, float radius)
        {
            // Point count scales with the fraction and is at least two; for example, on desktop a
            // fraction of 0.25 gives CeilToInt(7) = 7 points.
            int maximum = Application.isMobilePlatform ? 18 : 28, count = Mathf.Max(2, Mathf.CeilToInt(maximum * fraction));
            // The line is closed only when nearly full, so a partial arc's two ends at the top are
            // not joined.
            line.loop = fraction >= 0.999f;
            line.positionCount = count;
            for (int i = 0; i < count; i++)
            {
                // Starts at the top and steps clockwise by decreasing the angle; 7 points at 0.25
                // run from 90 to 0 degrees in 15-degree steps.
                float angle = Mathf.PI * 0.5f - Mathf.PI * 2 * fraction * i / Mathf.Max(1, count - 1);
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0));
            }
        }

        private void Complete(bool expired)
        {
            // An expiration is counted even when the mark is already hidden, for example when
            // Present gets an age past the duration on a mark that was never shown.
            if (!Active) { if (expired) Expirations++; return; }
            root.gameObject.SetActive(false);
            if (expired) Expirations++;
        }

        /// <summary>
        /// Hiding root on disable means re-enabling does not resume a mark; a new Present call is
        /// needed.
        /// </summary>
        private void OnDisable() { if (root != null) root.gameObject.SetActive(false); }
    }
}
