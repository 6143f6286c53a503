/*
 * Draws Nox's staff conduit: a 17-point line from the weapon crystal that arcs up to a rune point
 * and can continue straight to a target, plus a six-point ring around that rune point. Windup and
 * Fire both go through Begin, which adds the component when needed, takes a combat VFX budget
 * lease and resets timing. LateUpdate then ages and redraws the effect each frame until its
 * lifetime ends or the source is no longer an active Nox. At that point Stop hides both lines and
 * gives the lease back. Later starts on the same character reuse the component, its lines and its
 * lease.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    /// <summary>
    /// Pooled, tactical presentation: one staff-to-crystal conduit and one cast rune ring.
    /// </summary>
    [DefaultExecutionOrder(240)]
    public sealed class NoxStaffConduit : MonoBehaviour
    {
        public const float BasicLifetime = 0.22f;
        public const float SkillLifetime = 0.34f;
        public const float SkillRuneOffset = 0.18f;

        private CharacterVisual source;
        private LineRenderer thread, rune;
        private Material threadMaterial, runeMaterial;
        private Vector3 direction, releaseRune, releaseEnd;
        private float duration, elapsed, scale;
        private bool winding, leased;
        public bool Playing => leased;
        public bool Winding => winding;
        public Vector3 CrystalPoint { get; private set; }
        public Vector3 RunePoint { get; private set; }
        public Vector3 EndPoint { get; private set; }
        public float Age => elapsed;
        public int Starts { get; private set; }

        /// <summary>
        /// Windup lifetimes below 0.16 s are raised to 0.16, intensity stays full, and the rune
        /// follows the hand every frame instead of staying at the release point.
        /// </summary>
        public static bool Windup(CharacterVisual visual, Vector3 direction, Color color, float duration,
            float age = 0f) => Begin(visual, direction, color, Mathf.Max(0.16f, duration),
            age, true, Vector3.zero, 1f, SkillRuneOffset);

        /// <summary>
        /// Basic shots last 0.22 s at 72% width with the rune at the hand; skills last 0.34 s at
        /// full width with the rune 0.18 units ahead.
        /// </summary>
        public static bool Fire(CharacterVisual visual, Vector3 endpoint, Vector3 direction, Color color,
            bool skill, float age = 0f) => Begin(visual, direction, color,
            skill ? SkillLifetime : BasicLifetime, age, false, endpoint, skill ? 1f : 0.72f,
            skill ? SkillRuneOffset : 0f);

        private static bool Begin(CharacterVisual visual, Vector3 direction, Color color, float lifetime,
            float age, bool windup, Vector3 endpoint, float intensity, float runeOffset)
        {
            if (visual == null || !visual.isActiveAndEnabled || visual.RoleId != HeroRoleId.Nox
                || !float.IsFinite(age) || !float.IsFinite(lifetime) || !float.IsFinite(endpoint.sqrMagnitude) || !float.IsFinite(direction.sqrMagnitude))
                return false;
            age = Mathf.Max(0f, age);
            // Age is how far into the effect drawing starts; for example, a basic Fire with an age
            // of 0.25 exceeds 0.22 and returns false without drawing.
            if (age >= lifetime) return false;
            NoxStaffConduit c = visual.GetComponent<NoxStaffConduit>();
            if (c == null) c = visual.gameObject.AddComponent<NoxStaffConduit>();
            if (!c.isActiveAndEnabled) return false;
            // A budget slot is requested only when none is held, so restarting a running conduit
            // never takes a second slot and Stop releases just the one.
            if (!c.leased && !CombatVfxBudget.TryAcquire(CombatVfxPriority.Standard)) return false;
            c.leased = true; c.source = visual;
            c.direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : visual.transform.forward;
            c.duration = lifetime; c.elapsed = age; c.winding = windup;
            c.scale = RoleSkillVfx.PresentationScale(visual.transform.parent != null ? visual.transform.parent : visual.transform) * intensity;
            c.releaseRune = visual.GetHandVfxPosition(true) + c.direction * runeOffset;
            c.releaseEnd = endpoint;
            if (c.thread == null) c.thread = c.CreateLine("Nox Crystal Conduit", false, 17);
            if (c.rune == null) c.rune = c.CreateLine("Nox Live Cast Rune", true, 6);
            // The thread colour is blended 18% toward white, using the SkillRuneOffset value as
            // the blend factor, and the rune colour is blended 40%.
            RuntimeMaterials.ApplyGlow(c.thread, Color.Lerp(color, Color.white, SkillRuneOffset), 1.3f);
            RuntimeMaterials.ApplyGlow(c.rune, Color.Lerp(color, Color.white, 0.4f), 1.5f);
            // The materials are kept so OnDestroy can destroy them with the component.
            c.threadMaterial = c.thread.sharedMaterial; c.runeMaterial = c.rune.sharedMaterial;
            c.thread.enabled = true;
            c.rune.enabled = true;
            c.Starts++; c.Draw();
            return true;
        }

        private LineRenderer CreateLine(string name, bool loop, int points)
        {
            GameObject o = new GameObject(name); o.transform.SetParent(transform, false); o.layer = gameObject.layer;
            LineRenderer l = o.AddComponent<LineRenderer>();
            l.useWorldSpace = true; l.loop = loop; l.positionCount = points; l.alignment = LineAlignment.View;
            l.numCornerVertices = 2; l.numCapVertices = 2;
            // The open conduit narrows to 45% width at its far end, while the looped rune keeps a
            // constant width.
            l.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, loop ? 1f : 0.45f);
            l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false;
            return l;
        }

        private void LateUpdate()
        {
            if (!leased) return;
            if (!source || !source.isActiveAndEnabled || source.RoleId != HeroRoleId.Nox) Stop();
            else
            {
                elapsed += Time.deltaTime;
                // The effect stops once elapsed reaches duration; if the source is gone, disabled
                // or no longer Nox, it stops without aging.
                if (elapsed >= duration) Stop();
                else Draw();
            }
        }

        private void Draw()
        {
            CrystalPoint = source.GetWeaponVfxPosition(true);
            RunePoint = winding ? source.GetHandVfxPosition(true) + direction * SkillRuneOffset : releaseRune;
            EndPoint = winding ? RunePoint : releaseEnd;
            float progress = Mathf.Clamp01(elapsed / duration);
            // Fade stays 1 until 60% of the lifetime and then eases to 0; at a progress of 0.8 the
            // inverse lerp gives 0.5, which smoothstep keeps at 0.5.
            float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, progress));
            // A windup pulses from 0.7 width at its start to full width at its midpoint and back;
            // a fired conduit stays at 1.
            float charge = winding ? 0.7f + 0.3f * Mathf.Sin(progress * Mathf.PI) : 1f;
            thread.widthMultiplier = 0.024f * scale * fade * charge;
            rune.widthMultiplier = 0.018f * scale * fade;
            Vector3 bend = (CrystalPoint + RunePoint) * 0.5f + Vector3.up * 0.14f;
            // Points 0 to 8 form a quadratic Bezier from the crystal through a midpoint raised
            // 0.14 units to the rune, so point 8 lands on RunePoint. Points 9 to 16 run straight
            // to EndPoint, and during a windup they all collapse onto the rune.
            for (int i = 0; i < 17; i++)
            { float t = i <= 8 ? i / 8f : (i - 8) / 8f; thread.SetPosition(i, i <= 8 ? (1 - t) * (1 - t) * CrystalPoint + 2 * (1 - t) * t * bend + t * t * RunePoint : Vector3.Lerp(RunePoint, EndPoint, t)); }
            // When direction is nearly vertical, its cross product with up vanishes, so the
            // character's right axis is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, direction); if (right.sqrMagnitude < 0.001f) right = source.transform.right;
            right.Normalize(); Vector3 up = Vector3.Cross(direction, right).normalized;
            // The rune radius grows from 0.11 to 0.16 during a windup and from 0.16 to 0.22 after
            // release, scaled by the presentation scale.
            float radius = (winding ? 0.11f + 0.05f * progress : 0.16f + 0.06f * progress) * scale;
            // Six points 60 degrees apart form a hexagon across the flight direction, and it turns
            // 0.35 radians over the lifetime.
            for (int i = 0; i < 6; i++) { float a = i * Mathf.PI / 3f + progress * 0.35f; rune.SetPosition(i, RunePoint + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * radius); }
        }

        public void CancelWindup() { if (winding) Stop(); }

        public void Stop()
        {
            // The lines are always hidden, but the budget is released only while leased, so Stop
            // can run from OnDisable, OnDestroy and LateUpdate without releasing twice.
            winding = false; if (thread) thread.enabled = false; if (rune) rune.enabled = false;
            if (!leased) return; leased = false; CombatVfxBudget.Release();
        }
        private void OnDestroy()
        {
            Stop();
            if (threadMaterial != null) Destroy(threadMaterial);
            if (runeMaterial != null) Destroy(runeMaterial);
        }
        private void OnDisable() => Stop();
    }
}
