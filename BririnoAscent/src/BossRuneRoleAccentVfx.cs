/*
 * Draws a short-lived role glyph beside a character using two pooled line renderers. Spawn gates
 * each request on its presentation age and on a shared combat VFX budget slot, then reuses a
 * pooled root or builds one. Play sets colors, widths and glow for the role. LateUpdate then
 * advances unscaled time and redraws through UpdateGlyph, which sizes the glyph from the camera's
 * pixel footprint and dispatches to the shape method for the role. Release gives back the budget
 * slot and pushes the root onto the static pool, so each successful Spawn must end in Release.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Small role glyph drawn beside a rune target. Each glyph is two
    /// world-space line children under a pooled root, so this adds no particle systems.
    /// </summary>
    public sealed class BossRuneRoleAccentVfx : MonoBehaviour
    {
        /// <summary>
        /// Shared by all glyphs. It holds inactive roots waiting for reuse.
        /// </summary>
        private static readonly Stack<BossRuneRoleAccentVfx> Pool = new();
        private LineRenderer primary, secondary;
        private CharacterVisual source;
        private HeroRoleId role;
        private Color color;
        /// <summary>
        /// elapsed runs in unscaled seconds toward duration. baseWidth is the role's minimum line
        /// width in world units.
        /// </summary>
        private float duration, elapsed, baseWidth;
        private Camera presentationCamera;
        private bool playing;
        /// <summary>
        /// Diagnostics fed by Play. The maximum only ever grows in this code.
        /// </summary>
        public static float LastPresentationAge { get; private set; }
        public static float MaximumPresentationAge { get; private set; }
        /// <summary>
        /// Counts requests rejected for arriving 0.5 seconds or more late.
        /// </summary>
        public static int LateSpawnsSkipped { get; private set; }

        /// <summary>
        /// Returns false for a null visual, a late request or a refused budget. A negative age
        /// counts as 0. The budget slot is taken only after the cheap checks, so a rejected request
        /// never holds one, and it is kept until Release.
        /// </summary>
        public static bool Spawn(CharacterVisual visual, HeroRoleId role, Color color, float duration, float presentationAge = 0f)
        {
            if (visual == null) return false;
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 0.5f) { LateSpawnsSkipped++; return false; }
            if (!CombatVfxBudget.TryAcquire(CombatVfxPriority.Critical)) return false;
            // Pops until a live glyph appears and drops entries that compare equal to null, as a
            // destroyed Unity object does. An empty pool falls through to Create.
            BossRuneRoleAccentVfx glyph = null;
            while (Pool.Count > 0 && glyph == null) glyph = Pool.Pop();
            if (glyph == null) glyph = Create();
            glyph.Play(visual, role, color, duration, presentationAge);
            return true;
        }

        private static BossRuneRoleAccentVfx Create()
        {
            // The root carries this component and both lines are its children, so SetActive on the
            // root shows or hides the whole glyph.
            var root = new GameObject("Pooled Boss Rune Role Accent");
            var result = root.AddComponent<BossRuneRoleAccentVfx>();
            result.primary = CreateLine(root.transform, "Primary Glyph");
            result.secondary = CreateLine(root.transform, "Secondary Glyph");
            return result;
        }

        private static LineRenderer CreateLine(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            // World-space positions let the strokes follow the character without being parented to
            // it. View alignment keeps them facing the camera.
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCornerVertices = 3;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void Play(CharacterVisual visual, HeroRoleId nextRole, Color nextColor, float nextDuration, float presentationAge)
        {
            // Durations below 0.3 s are raised to 0.3 s, which also keeps elapsed / duration away
            // from zero division.
            source = visual; role = nextRole; color = nextColor; duration = Mathf.Max(0.3f, nextDuration);
            // A late glyph enters part-way through its envelope. For example, age 0.2 with
            // duration 1 starts at progress 0.2, already past the attack.
            elapsed = presentationAge; presentationCamera = Camera.main; playing = true; gameObject.SetActive(true);
            LastPresentationAge = presentationAge; MaximumPresentationAge = Mathf.Max(MaximumPresentationAge, presentationAge);
            baseWidth = role == HeroRoleId.Bram ? 0.09f : role == HeroRoleId.Nox ? 0.07f : 0.075f;
            // Only Lumi's primary stays an open segment. SetLoop forces loop on for the Bram and
            // Nox shapes.
            primary.loop = role != HeroRoleId.Lumi; secondary.loop = role == HeroRoleId.Bram;
            primary.startColor = new Color(color.r, color.g, color.b, 0.28f); primary.endColor = Color.Lerp(color, Color.white, 0.62f);
            secondary.startColor = new Color(color.r, color.g, color.b, 0.18f); secondary.endColor = Color.Lerp(color, Color.white, 0.82f);
            RuntimeMaterials.ApplyGlow(primary, color, 2.25f); RuntimeMaterials.ApplyGlow(secondary, Color.Lerp(color, Color.white, 0.35f), 1.8f);
            // Draws once immediately so the first visible frame already has positions.
            UpdateGlyph(Envelope(elapsed / duration));
        }

        private void LateUpdate()
        {
            if (!playing) return;
            // If the character is destroyed mid-play, the glyph is released instead of drawn from
            // a missing source.
            if (source == null) { Release(); return; }
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= duration) Release(); else UpdateGlyph(Envelope(elapsed / duration));
        }

        /// <summary>
        /// Maps progress 0..1 to a width factor that starts at 0.65, reaches 1 by 0.1, holds until
        /// 0.7, then eases to 0 at 1. Example: progress 0.85 gives release 0.5, so the factor is
        /// 0.5.
        /// </summary>
        private static float Envelope(float progress)
        {
            // Smooth in/out without a per-glyph AnimationCurve allocation; the
            // held middle keeps the directional recognition readable.
            float attack = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.1f, progress));
            float release = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, progress));
            return Mathf.Lerp(0.65f, 1f, attack) * (1f - release);
        }

        private void UpdateGlyph(float envelope)
        {
            // Re-resolved whenever the camera is lost. Falls back to any camera when none is
            // tagged main.
            if (presentationCamera == null) presentationCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            float readableRendererCeiling = role == HeroRoleId.Lumi ? 0.52f : role == HeroRoleId.Bram ? 0.64f : 0.54f;
            var lodScale = 1f; float readabilityMetric = 0.01f;
            if (presentationCamera != null)
            {
                // Depth along the camera's forward axis, floored at 0.5 so a target level with or
                // behind the camera cannot give zero or negative size.
                float depth = Mathf.Max(0.5f, Vector3.Dot(source.CenterVfxPosition - presentationCamera.transform.position, presentationCamera.transform.forward));
                // World height of one screen pixel at that depth. Example: depth 10, 60 degree
                // FOV, 1080 px gives 2 * 10 * tan 30° / 1080 ≈ 0.0107.
                readabilityMetric = 2f * depth * Mathf.Tan(presentationCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, presentationCamera.pixelHeight);
                float targetReadableSpan = Application.isMobilePlatform ? 30f : 28f;
                // Scales the glyph so its ceiling span covers about 28 px (30 on mobile). With the
                // example metric, 0.0107 * 28 / 0.54 ≈ 0.55, which is clamped up to 0.85.
                lodScale = Mathf.Clamp(readabilityMetric * targetReadableSpan / readableRendererCeiling, 0.85f, 2.8f);
            }
            // Keeps lines a couple of pixels wide when far away. At metric 0.0107 the pixel floor
            // is 0.0235, so baseWidth wins.
            float width = Mathf.Max(baseWidth, readabilityMetric * (Application.isMobilePlatform ? 2.6f : 2.2f));
            primary.widthMultiplier = width * envelope; secondary.widthMultiplier = width * 0.68f * envelope;
            if (role == HeroRoleId.Lumi) UpdateLumi(envelope, lodScale); else if (role == HeroRoleId.Bram) UpdateBram(envelope, lodScale); else UpdateNox(envelope, lodScale);
            // Reported only while the envelope is at least 0.62, which covers the attack, the hold
            // and the start of the release. The values are span and width in pixels plus the scale
            // used.
            if (envelope >= 0.62f) source.RecordBossRuneRoleGlyphReadability(readableRendererCeiling * lodScale * 2f / Mathf.Max(0.0001f, readabilityMetric), width / Mathf.Max(0.0001f, readabilityMetric), lodScale);
        }

        private void UpdateLumi(float envelope, float lodScale)
        {
            // Lumi draws an X midway between the two weapon points, pushed 0.04 forward, from two
            // crossing diagonals.
            var center = Vector3.Lerp(source.GetWeaponVfxPosition(false), source.GetWeaponVfxPosition(true), 0.5f) + source.transform.forward * 0.04f;
            var across = source.transform.right * ((0.42f + .1f * envelope) * lodScale);
            var height = Vector3.up * ((0.3f + .08f * envelope) * lodScale);
            primary.positionCount = 2; primary.SetPosition(0, center - across - height); primary.SetPosition(1, center + across + height);
            secondary.positionCount = 2; secondary.SetPosition(0, center + across - height); secondary.SetPosition(1, center - across + height);
        }

        private void UpdateBram(float envelope, float lodScale)
        {
            // Bram draws two hexagons. The outer one is fixed at 30 degrees; the inner one is 62%
            // of its size and spins 85 degrees per real second.
            var center = source.GetWeaponVfxPosition(false) + source.transform.forward * 0.035f;
            float radius = Mathf.Lerp(0.34f, 0.64f, envelope) * lodScale;
            SetLoop(primary, center, source.transform.right, Vector3.up, 6, radius, 30f);
            SetLoop(secondary, center, source.transform.right, Vector3.up, 6, radius * .62f, Time.unscaledTime * 85f);
        }

        private void UpdateNox(float envelope, float lodScale)
        {
            var center = Vector3.Lerp(source.GetHandVfxPosition(true), source.GetWeaponVfxPosition(true), .55f) + source.transform.forward * 0.035f;
            // Nox's outer 12-point ring turns 180 degrees per real second.
            float now = Time.unscaledTime * 180f; float radius = Mathf.Lerp(0.25f, 0.54f, envelope) * lodScale;
            SetLoop(primary, center, source.transform.right, Vector3.up, 12, radius, now);
            secondary.loop = false; secondary.positionCount = 7;
            for (int i = 0; i < 7; i++)
            {
                // i * 4 % 6 yields slots 0, 4, 2, 0, 4, 2, 0, i.e. 0, 240 and 120 degrees
                // repeated. The result is a triangle traced twice and closed by the seventh point,
                // so loop stays off.
                float phase = (i * 4 % 6) * Mathf.PI * 2f / 6f + now * Mathf.Deg2Rad;
                secondary.SetPosition(i, center + source.transform.right * (Mathf.Cos(phase) * radius * .7f) + Vector3.up * (Mathf.Sin(phase) * radius * .7f));
            }
        }

        /// <summary>
        /// Spaces points evenly on a circle in the axisX/axisY plane starting at angleDegrees. For
        /// example, 6 points at 30 degrees sit at 30, 90, 150 and so on. Loop is forced on so the
        /// last point joins the first.
        /// </summary>
        private static void SetLoop(LineRenderer line, Vector3 center, Vector3 axisX, Vector3 axisY, int points, float radius, float angleDegrees)
        {
            line.loop = true; line.positionCount = points; float angle = angleDegrees * Mathf.Deg2Rad;
            for (int i = 0; i < points; i++)
            {
                float phase = i * Mathf.PI * 2f / points + angle;
                line.SetPosition(i, center + axisX * (Mathf.Cos(phase) * radius) + axisY * (Mathf.Sin(phase) * radius));
            }
        }

        private void Release()
        {
            // Stops a second call from releasing the budget twice or pushing the same glyph onto
            // the pool twice.
            if (!playing) return;
            // playing is cleared before SetActive(false), so the OnDisable that call fires returns
            // at once.
            playing = false; source = null; presentationCamera = null; primary.positionCount = 0; secondary.positionCount = 0;
            gameObject.SetActive(false); CombatVfxBudget.Release(); Pool.Push(this);
        }

        /// <summary>
        /// Returns the budget slot and pool entry when the root is disabled or destroyed from
        /// outside while playing.
        /// </summary>
        private void OnDisable() { if (playing) Release(); }
    }
}
