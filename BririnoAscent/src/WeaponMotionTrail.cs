/*
 * Spawn reserves a CombatVfxBudget slot, reuses a pooled trail or builds one, and starts it. Each
 * LateUpdate samples the weapon position at an interval while emitting, then drops the oldest
 * point every frame once emission ends. The trail releases when its linger time runs out or fewer
 * than two points remain, returning the budget slot and rejoining the static pool.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    // Pooled weapon-hand ribbon sampled from a character visual's weapon position. A released
    // trail returns to the pool inactive and without points.
    public sealed class WeaponMotionTrail : MonoBehaviour
    {
        private LineRenderer line;
        private CharacterVisual source;
        private bool right;
        private float sampleRemaining, emitRemaining, lingerRemaining, sampleInterval;
        private int maximumPoints;
        private bool playing;
        private readonly List<Vector3> points = new List<Vector3>(14);
        private static readonly Stack<WeaponMotionTrail> Pool = new Stack<WeaponMotionTrail>();

        public static bool Spawn(CharacterVisual visual, bool rightHand, Color color, float width,
            float emitDuration, CombatVfxPriority priority = CombatVfxPriority.Decorative)
        {
            // Returns false, without touching the pool, when there is no visual or the budget
            // refuses. A true return holds one budget slot, which Release later returns.
            if (visual == null || !CombatVfxBudget.TryAcquire(priority)) return false;
            WeaponMotionTrail trail = null;
            while (Pool.Count > 0 && trail == null) trail = Pool.Pop();
            if (trail == null) trail = Create();
            trail.Play(visual, rightHand, color, width, emitDuration);
            return true;
        }

        private static WeaponMotionTrail Create()
        {
            GameObject go = new GameObject("Pooled Weapon Motion Trail");
            WeaponMotionTrail trail = go.AddComponent<WeaponMotionTrail>();
            trail.line = go.AddComponent<LineRenderer>();
            trail.line.useWorldSpace = true;
            trail.line.alignment = LineAlignment.View;
            trail.line.textureMode = LineTextureMode.Stretch;
            trail.line.numCornerVertices = 2;
            trail.line.numCapVertices = 1;
            trail.line.shadowCastingMode = ShadowCastingMode.Off;
            trail.line.receiveShadows = false;
            return trail;
        }

        private void Play(CharacterVisual visual, bool rightHand, Color color, float width, float duration)
        {
            source = visual; right = rightHand; points.Clear();
            playing = true; gameObject.SetActive(true);
            maximumPoints = Application.isMobilePlatform ? 6 : 11;
            sampleInterval = Application.isMobilePlatform ? 0.026f : 0.014f;
            // Emission lasts at least 0.06 s. Lingering adds 0.055 s on mobile or 0.085 s
            // elsewhere on top of that.
            emitRemaining = Mathf.Max(0.06f, duration);
            lingerRemaining = emitRemaining + (Application.isMobilePlatform ? 0.055f : 0.085f);
            // Zero makes the first LateUpdate sample again right after the initial Sample below.
            sampleRemaining = 0f;
            line.widthMultiplier = width * CombatVfxQuality.Active.ImpactScale;
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.08f), new Keyframe(0.2f, 0.58f), new Keyframe(1f, 1f));
            line.startColor = new Color(color.r, color.g, color.b, 0.12f);
            line.endColor = Color.Lerp(color, Color.white, 0.42f);
            RuntimeMaterials.ApplyGlow(line, color, 1.8f);
            Sample();
        }

        private void LateUpdate()
        {
            if (!playing) return;
            // Unscaled time keeps the trail fading while the game is paused or slowed.
            float dt = Time.unscaledDeltaTime; emitRemaining -= dt; lingerRemaining -= dt; sampleRemaining -= dt;
            if (source == null) { Release(); return; } // Pool never keeps a character visual alive.
            if (emitRemaining > 0f && sampleRemaining <= 0f) { sampleRemaining = sampleInterval; Sample(); }
            else if (emitRemaining <= 0f && points.Count > 1) points.RemoveAt(0);
            UpdateLine();
            if (lingerRemaining <= 0f || (points.Count < 2 && emitRemaining <= 0f)) Release();
        }

        private void Sample()
        {
            Vector3 point = source.GetWeaponVfxPosition(right);
            // Points within 0.02 units (squared 0.0004) of the last point are skipped, so a still
            // weapon adds nothing.
            if (points.Count > 0 && (points[points.Count - 1] - point).sqrMagnitude < 0.0004f) return;
            points.Add(point);
            // Caps the ribbon at 6 points on mobile or 11 elsewhere by dropping the oldest point.
            if (points.Count > maximumPoints) points.RemoveAt(0);
            UpdateLine();
        }

        private void UpdateLine()
        {
            line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++) line.SetPosition(i, points[i]);
        }

        private void Release()
        {
            if (!playing) return;
            // Playing is cleared before SetActive(false), so the OnDisable that call triggers does
            // not release a second time.
            playing = false; source = null; points.Clear(); line.positionCount = 0;
            gameObject.SetActive(false); CombatVfxBudget.Release(); Pool.Push(this);
        }

        /// <summary>
        /// Covers the object being disabled from outside while it plays.
        /// </summary>
        private void OnDisable() { if (playing) Release(); }
    }
}
