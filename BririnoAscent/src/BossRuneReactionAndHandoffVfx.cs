/*
 * Two pooled, line-drawn combat effects: a boss rune reaction drawn around an enemy's core in one
 * of three shapes, and a handoff that sends an arc and a travelling pulse from one target to
 * another. Both follow the same lifecycle: Spawn takes a critical slot from CombatVfxBudget,
 * reuses a pooled instance or builds one, and Play resets its state and draws the first frame.
 * LateUpdate then advances unscaled time and redraws. Release deactivates the instance, returns
 * the budget slot and pushes it back onto its pool. Static counters record ages, skips, rejections
 * and activity for diagnostics.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Draws one boss rune reaction as three view-aligned lines. It resizes them every frame so the
    /// shape keeps a target on-screen size and a minimum pixel width.
    /// </summary>
    public sealed class BossRuneBossReactionVfx : MonoBehaviour
    {
        /// <summary>
        /// Idle instances waiting for reuse. An instance whose object was destroyed can still be on
        /// the stack, and Spawn skips it.
        /// </summary>
        static readonly Stack<BossRuneBossReactionVfx> Pool = new Stack<BossRuneBossReactionVfx>();

        /// <summary>
        /// The meaning of the three lines depends on the reaction; each Update method reassigns
        /// their loop flag, point count and width.
        /// </summary>
        LineRenderer primary;
        LineRenderer secondary;
        LineRenderer tertiary;
        EnemyVisual source;
        BossRuneBossReaction reaction;
        Color roleColor;
        /// <summary>
        /// Unit vector in the horizontal plane pointing from the core toward the resolution point;
        /// shield crack and energy backflow are oriented along it.
        /// </summary>
        Vector3 resultDirection;
        float duration;
        /// <summary>
        /// Seconds since the reaction happened, not since Spawn, so a late spawn starts partway
        /// through the envelope.
        /// </summary>
        float elapsed;
        /// <summary>
        /// Multiplier on every shape size, kept between 0.9 and 3.4 by UpdateScreenLod.
        /// </summary>
        float lodScale;
        float worldPerPixel;
        /// <summary>
        /// World-space width equal to a few pixels at the current distance; every line width is
        /// raised to at least this before the envelope is applied.
        /// </summary>
        float minimumWorldLineWidth;
        Camera presentationCamera;
        /// <summary>
        /// Ensures the readability log line is written at most once per play.
        /// </summary>
        bool readabilityLogged;
        bool playing;

        public static float LastPresentationAge { get; private set; }
        public static float MaximumPresentationAge { get; private set; }
        public static int LateSpawnsSkipped { get; private set; }

        public static bool Spawn(
            EnemyVisual visual,
            BossRuneBossReaction reaction,
            Color roleColor,
            Vector3 resolutionPoint,
            float presentationAge = 0f)
        {
            // A null visual is refused before any budget slot is taken, so nothing needs
            // releasing.
            if (visual == null)
                return false;

            // Negative ages count as zero. Ages of half a second or more are dropped and counted
            // without touching the budget.
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 0.5f)
            {
                LateSpawnsSkipped++;
                return false;
            }

            // When the budget refuses, the skip is not counted in any statistic here.
            if (!CombatVfxBudget.TryAcquire(CombatVfxPriority.Critical))
                return false;

            BossRuneBossReactionVfx vfx = null;
            // A destroyed Unity object compares equal to null, so popping continues past destroyed
            // entries until a live one or an empty stack.
            while (Pool.Count > 0 && vfx == null)
                vfx = Pool.Pop();
            if (vfx == null)
                vfx = Create();
            vfx.Play(visual, reaction, roleColor, resolutionPoint, presentationAge);
            return true;
        }

        /// <summary>
        /// Builds a root object holding this component with three child lines. Play activates the
        /// root and Release deactivates it.
        /// </summary>
        static BossRuneBossReactionVfx Create()
        {
            var go = new GameObject("Pooled Boss Rune Result Reaction");
            var vfx = go.AddComponent<BossRuneBossReactionVfx>();
            vfx.primary = CreateLine(go.transform, "Primary Shape");
            vfx.secondary = CreateLine(go.transform, "Secondary Shape");
            vfx.tertiary = CreateLine(go.transform, "Tertiary Shape");
            return vfx;
        }

        /// <summary>
        /// The lines use world-space positions, so the child transforms only group them and do not
        /// move the shape.
        /// </summary>
        static LineRenderer CreateLine(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCornerVertices = 3;
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        void Play(
            EnemyVisual visual,
            BossRuneBossReaction nextReaction,
            Color nextRoleColor,
            Vector3 resolutionPoint,
            float presentationAge)
        {
            source = visual;
            reaction = nextReaction;
            roleColor = nextRoleColor;
            // Example: age 0.3 with a 1.05 s duration gives a first-frame progress of about 0.29.
            elapsed = presentationAge;
            playing = true;
            readabilityLogged = false;
            // Cached once per play; UpdateScreenLod looks a camera up again only if this one is
            // null.
            presentationCamera = Camera.main;
            duration = reaction == BossRuneBossReaction.ShieldCrack ? 1.2f : 1.05f;
            // The direction is flattened. If the resolution point lies within 0.1 units
            // horizontally (squared length under 0.01), the visual's forward is used instead,
            // which keeps Normalize away from a near-zero vector.
            resultDirection = resolutionPoint - source.CoreVfxPosition;
            resultDirection.y = 0f;
            if (resultDirection.sqrMagnitude < 0.01f)
                resultDirection = source.transform.forward;
            resultDirection.Normalize();
            gameObject.SetActive(true);
            LastPresentationAge = presentationAge;
            MaximumPresentationAge = Mathf.Max(
                MaximumPresentationAge,
                presentationAge);
            ConfigureColors();
            // Drawing immediately means the shape is correct on the frame it is activated, before
            // the first LateUpdate.
            UpdateShape(Envelope(elapsed / duration));
        }

        void ConfigureColors()
        {
            // Base colour per reaction. Any reaction other than CoreFlare and EnergyBackflow takes
            // the last colour, the same way UpdateShape sends it to the shield crack shape.
            var reactionColor = reaction == BossRuneBossReaction.CoreFlare
                ? new Color(1f, 0.20f, 0.48f)
                : reaction == BossRuneBossReaction.EnergyBackflow
                    ? new Color(0.65f, 0.25f, 1f)
                : new Color(0.24f, 1f, 0.92f);
            // "hot" is the base moved 58% toward white; "role" is the base moved 44% toward the
            // hero role colour.
            var hot = Color.Lerp(reactionColor, Color.white, 0.58f);
            var role = Color.Lerp(reactionColor, roleColor, 0.44f);
            primary.startColor = hot;
            primary.endColor = role;
            secondary.startColor = new Color(role.r, role.g, role.b, 0.78f);
            secondary.endColor = hot;
            tertiary.startColor = Color.white;
            tertiary.endColor = new Color(roleColor.r, roleColor.g, roleColor.b, 0.55f);
            RuntimeMaterials.ApplyGlow(primary, reactionColor, 4.8f);
            RuntimeMaterials.ApplyGlow(secondary, role, 3.8f);
            RuntimeMaterials.ApplyGlow(tertiary, hot, 5.2f);
        }

        void LateUpdate()
        {
            if (!playing)
                return;
            // If the enemy visual is destroyed mid-effect, the effect ends at once, because every
            // shape is anchored to it.
            if (source == null)
            {
                Release();
                return;
            }

            // Unscaled time keeps the effect running at real speed even when game time is paused
            // or slowed.
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= duration)
            {
                Release();
                return;
            }
            UpdateShape(Envelope(elapsed / duration));
        }

        /// <summary>
        /// Eases in over the first 14% of progress and out over the last 38%. It starts at 0.58
        /// rather than 0 so the shape is visible on its first frame. Example: progress 0.81 gives
        /// fade SmoothStep(0.5) = 0.5 and envelope 0.5.
        /// </summary>
        static float Envelope(float progress)
        {
            float appear = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.14f, progress));
            float fade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.62f, 1f, progress));
            return Mathf.Lerp(0.58f, 1f, appear) * (1f - fade);
        }

        void UpdateShape(float envelope)
        {
            // Must run first: the shape methods read lodScale and minimumWorldLineWidth, and the
            // pixel measurements below read the widths they set.
            UpdateScreenLod();
            if (reaction == BossRuneBossReaction.CoreFlare)
                UpdateCoreFlare(envelope);
            else if (reaction == BossRuneBossReaction.EnergyBackflow)
                UpdateEnergyBackflow(envelope);
            else
                UpdateShieldCrack(envelope);

            // Same per-reaction diameters as in UpdateScreenLod, used here to convert the drawn
            // size into pixels.
            var nominalDiameter = reaction == BossRuneBossReaction.CoreFlare
                ? 2.84f
                : reaction == BossRuneBossReaction.EnergyBackflow
                    ? 4.5f
                    : 2.56f;
            float apparentDiameter = nominalDiameter * lodScale * envelope /
                Mathf.Max(0.0001f, worldPerPixel);
            // The thinnest of the three lines, in pixels, as just set by the shape method.
            float apparentMinimumWidth = Mathf.Min(
                primary.widthMultiplier,
                Mathf.Min(secondary.widthMultiplier, tertiary.widthMultiplier)) /
                Mathf.Max(0.0001f, worldPerPixel);
            source.RecordBossRuneReactionReadability(
                reaction,
                apparentDiameter,
                apparentMinimumWidth,
                lodScale);
            // Logs once per play, on the first frame the envelope reaches 0.9, which falls near
            // full size.
            if (!readabilityLogged && envelope >= 0.9f)
            {
                readabilityLogged = true;
                Debug.Log(
                    $"[BossRuneBossReadability] reaction={reaction} diameter={apparentDiameter:F1}px width={apparentMinimumWidth:F2}px lod={lodScale:F2}");
            }
        }

        void UpdateScreenLod()
        {
            // Falls back to any camera in the scene. With none, worldPerPixel stays at 0.01 and
            // scaling still works.
            if (presentationCamera == null)
                presentationCamera = Camera.main != null ? Camera.main
                    : UnityEngine.Object.FindFirstObjectByType<Camera>();
            worldPerPixel = 0.01f;
            float nominalDiameter = reaction == BossRuneBossReaction.CoreFlare
                ? 2.84f
                : reaction == BossRuneBossReaction.EnergyBackflow
                    ? 4.5f
                    : 2.56f;
            if (presentationCamera != null)
            {
                // Depth along the camera's view axis, not straight-line distance, kept at least
                // 0.5 so a core beside or behind the camera does not collapse the scale.
                float distance = Vector3.Dot(
                    source.CoreVfxPosition - presentationCamera.transform.position,
                    presentationCamera.transform.forward);
                distance = Mathf.Max(0.5f, distance);
                // Height of the view frustum at that depth divided by the screen's pixel height.
                // Example: depth 40, 60° field of view, 1080 px gives 2·40·tan30°/1080 ≈ 0.0428.
                worldPerPixel = 2f * distance *
                    Mathf.Tan((presentationCamera.fieldOfView * 0.5f) * Mathf.Deg2Rad) /
                    Mathf.Max(1, presentationCamera.pixelHeight);
            }
            float targetPixels = Application.isMobilePlatform ? 180f : 156f;
            // Scale that makes the shape span the target pixel count. Continuing the example on
            // desktop: 0.0428·156/2.84 ≈ 2.35. At depth 10 it would be about 0.59, raised to 0.9.
            lodScale = Mathf.Clamp(worldPerPixel * targetPixels / nominalDiameter, 0.9f, 3.4f);
            minimumWorldLineWidth = worldPerPixel *
                (Application.isMobilePlatform ? 4.9f : 4.2f);
        }

        void UpdateCoreFlare(float envelope)
        {
            var c = source.CoreVfxPosition;
            var right = source.transform.right;
            var up = Vector3.up;
            // Size oscillates by ±10% about 2.9 times per second (18 rad/s) on top of envelope and
            // LOD.
            float pulse = (1f + Mathf.Sin(Time.unscaledTime * 18f) * 0.10f) * envelope * lodScale;
            primary.loop = true;
            // Fixed octagon turned 22.5°, a 12-point ring inside it spinning at 95°/s the other
            // way, and a vertical spike through the core.
            SetLoop(primary, c, right, up, 8, 1.02f * pulse, 22.5f);
            secondary.loop = true;
            SetLoop(secondary, c, right, up, 12, 0.62f * pulse, -Time.unscaledTime * 95f);
            tertiary.loop = false;
            tertiary.positionCount = 3;
            tertiary.SetPosition(0, c - up * (1.42f * pulse));
            tertiary.SetPosition(1, c);
            tertiary.SetPosition(2, c + up * (1.42f * pulse));
            // Each width is the larger of its nominal LOD width and the pixel minimum, then faded
            // by the envelope, so the floor holds only at full envelope.
            primary.widthMultiplier = Mathf.Max(
                0.075f * lodScale,
                minimumWorldLineWidth) * envelope;
            secondary.widthMultiplier = Mathf.Max(
                0.048f * lodScale,
                minimumWorldLineWidth) * envelope;
            tertiary.widthMultiplier = Mathf.Max(
                0.11f * lodScale,
                minimumWorldLineWidth) * envelope;
        }

        void UpdateEnergyBackflow(float envelope)
        {
            var center = source.CoreVfxPosition;
            // Horizontal axis perpendicular to resultDirection, used to spread the three streams
            // sideways.
            var bend = Vector3.Cross(Vector3.up, resultDirection).normalized;
            // The streams start 2.25·LOD units out along the result direction and all end at the
            // core.
            var outer = center + resultDirection * (2.25f * lodScale);
            // Phase that cycles once every 1/1.8 s; the three streams are offset by about a third
            // of a cycle so their ripples do not line up.
            float flow = Mathf.Repeat(Time.unscaledTime * 1.8f, 1f);
            UpdateBackflowLine(primary, outer + bend * (0.54f * lodScale), center,
                bend, flow, envelope, lodScale);
            UpdateBackflowLine(secondary, outer - bend * (0.54f * lodScale), center,
                -bend, Mathf.Repeat(flow + 0.34f, 1f), envelope, lodScale);
            UpdateBackflowLine(tertiary, outer + Vector3.up * (0.72f * lodScale), center,
                Vector3.up, Mathf.Repeat(flow + 0.67f, 1f), envelope, lodScale);
            primary.widthMultiplier = Mathf.Max(
                0.090f * lodScale,
                minimumWorldLineWidth) * envelope;
            secondary.widthMultiplier = Mathf.Max(
                0.075f * lodScale,
                minimumWorldLineWidth) * envelope;
            tertiary.widthMultiplier = Mathf.Max(
                0.060f * lodScale,
                minimumWorldLineWidth) * envelope;
        }

        /// <summary>
        /// Draws a seven-point stream from start to end. The sideways ripple is multiplied by (1 -
        /// t), and the upward arch by sin(t·π), so both are zero at t = 1 and the stream always
        /// lands exactly on end. Example: at t = 0.5 with flow 0 the ripple is zero and the point
        /// sits 0.25·scale above the midpoint.
        /// </summary>
        static void UpdateBackflowLine(
            LineRenderer line,
            Vector3 start,
            Vector3 end,
            Vector3 bend,
            float flow,
            float envelope,
            float scale)
        {
            line.loop = false;
            line.positionCount = 7;
            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                float ripple = Mathf.Sin((t + flow) * Mathf.PI * 2f) * 0.28f * (1f - t);
                line.SetPosition(i, Vector3.Lerp(start, end, t) +
                    bend * ripple * envelope * scale +
                    Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.25f * scale));
            }
        }

        void UpdateShieldCrack(float envelope)
        {
            // The crack is centred 0.34 units toward the result, on a plane facing that direction.
            var shieldCenter = source.CoreVfxPosition + resultDirection * 0.34f;
            var right = Vector3.Cross(Vector3.up, resultDirection).normalized;
            var up = Vector3.up;
            primary.loop = true;
            // Only the hexagon outline (turned 30°) shrinks with the envelope; the crack polylines
            // keep their LOD size and fade through width alone.
            SetLoop(primary, shieldCenter, right, up, 6, 1.28f * envelope * lodScale, 30f);
            secondary.loop = false;
            secondary.positionCount = 7;
            // Jagged crack across the shield from left to right edge.
            secondary.SetPosition(0, shieldCenter - right * (1.10f * lodScale));
            secondary.SetPosition(1, shieldCenter + (-right * 0.35f + up * 0.12f) * lodScale);
            secondary.SetPosition(2, shieldCenter + (-right * 0.08f - up * 0.38f) * lodScale);
            secondary.SetPosition(3, shieldCenter + (right * 0.12f + up * 0.08f) * lodScale);
            secondary.SetPosition(4, shieldCenter + (right * 0.38f - up * 0.50f) * lodScale);
            secondary.SetPosition(5, shieldCenter + (right * 0.30f + up * 0.24f) * lodScale);
            secondary.SetPosition(6, shieldCenter + (right * 1.08f + up * 0.52f) * lodScale);
            tertiary.loop = false;
            tertiary.positionCount = 3;
            tertiary.SetPosition(0, shieldCenter - up * (1.02f * lodScale));
            // The branch passes through the same point as the crack's fourth vertex, so the two
            // lines meet there.
            tertiary.SetPosition(1, shieldCenter + (right * 0.12f + up * 0.08f) * lodScale);
            tertiary.SetPosition(2, shieldCenter + (up * 1.08f - right * 0.42f) * lodScale);
            primary.widthMultiplier = Mathf.Max(
                0.080f * lodScale,
                minimumWorldLineWidth) * envelope;
            secondary.widthMultiplier = Mathf.Max(
                0.105f * lodScale,
                minimumWorldLineWidth) * envelope;
            tertiary.widthMultiplier = Mathf.Max(
                0.065f * lodScale,
                minimumWorldLineWidth) * envelope;
        }

        /// <summary>
        /// Places the points evenly on a circle in the plane of axisX and axisY, starting at the
        /// given angle. Example: 6 points at 30° sit at 30°, 90°, 150°, 210°, 270° and 330°.
        /// </summary>
        static void SetLoop(
            LineRenderer line,
            Vector3 center,
            Vector3 axisX,
            Vector3 axisY,
            int points,
            float radius,
            float degrees)
        {
            line.loop = true;
            line.positionCount = points;
            float radians = degrees * Mathf.Deg2Rad;
            for (int i = 0; i < points; i++)
            {
                float angle = i * Mathf.PI * 2f / points + radians;
                line.SetPosition(
                    i,
                    center + axisX * (Mathf.Cos(angle) * radius) +
                    axisY * (Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// The playing guard makes repeated calls harmless. It is cleared before SetActive(false),
        /// so the OnDisable that call triggers does not release a second time and the budget slot
        /// is returned once.
        /// </summary>
        void Release()
        {
            if (!playing)
                return;
            playing = false;
            source = null;
            presentationCamera = null;
            // Zero point counts clear the drawn lines, so a reused instance never shows stale
            // geometry.
            primary.positionCount = 0;
            secondary.positionCount = 0;
            tertiary.positionCount = 0;
            gameObject.SetActive(false);
            CombatVfxBudget.Release();
            Pool.Push(this);
        }

        /// <summary>
        /// Covers the object being disabled or destroyed from outside while playing, so its budget
        /// slot is still returned.
        /// </summary>
        void OnDisable()
        {
            if (playing)
                Release();
        }
    }

    /// <summary>Pooled role-rune transfer.</summary>
    public sealed class BossRuneHandoffVfx : MonoBehaviour
    {
        /// <summary>
        /// Idle handoff instances; as with the reaction pool, destroyed entries are skipped on pop.
        /// </summary>
        static readonly Stack<BossRuneHandoffVfx> Pool = new Stack<BossRuneHandoffVfx>();

        /// <summary>
        /// An arc between the two anchors, a short bright segment riding along it, and a sphere at
        /// the segment's head.
        /// </summary>
        LineRenderer trail;
        LineRenderer pulse;
        Renderer orb;
        /// <summary>
        /// Live targets followed every frame. When a target is null or destroyed, the fixed
        /// fallback point is used instead.
        /// </summary>
        Transform from;
        Transform to;
        Vector3 fallbackFrom;
        Vector3 fallbackTo;
        Color fromColor;
        Color toColor;
        float elapsed;
        float duration;
        bool playing;

        /// <summary>
        /// Diagnostics: total plays, plays that reached their full duration, currently and most
        /// simultaneously active instances, budget refusals and largest arc point count used.
        /// </summary>
        public static int Presentations { get; private set; }
        public static int CompletedPresentations { get; private set; }
        public static int ActiveCount { get; private set; }
        public static int PeakActiveCount { get; private set; }
        public static int BudgetRejections { get; private set; }
        public static int MaximumPointCount { get; private set; }
        /// <summary>Bit per ordered role pair.</summary>
        public static int RoleTransitionMask { get; private set; }

        /// <summary>
        /// Targets may be null since the fallback points cover them. Only a budget refusal makes
        /// Spawn return false.
        /// </summary>
        public static bool Spawn(
            Transform previousTarget,
            Transform nextTarget,
            Vector3 previousPoint,
            Vector3 nextPoint,
            HeroRoleId previousRole,
            HeroRoleId nextRole)
        {
            if (!CombatVfxBudget.TryAcquire(CombatVfxPriority.Critical))
            {
                BudgetRejections++;
                return false;
            }
            BossRuneHandoffVfx vfx = null;
            while (Pool.Count > 0 && vfx == null)
                vfx = Pool.Pop();
            if (vfx == null)
                vfx = Create();
            vfx.Play(
                previousTarget,
                nextTarget,
                previousPoint,
                nextPoint,
                previousRole,
                nextRole);
            return true;
        }

        static BossRuneHandoffVfx Create()
        {
            var go = new GameObject("Pooled Boss Rune Handoff");
            var vfx = go.AddComponent<BossRuneHandoffVfx>();
            vfx.trail = CreateLine(go.transform, "Transfer Arc");
            vfx.pulse = CreateLine(go.transform, "Moving Pulse");
            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = "Transfer Pulse";
            orb.transform.SetParent(go.transform, false);
            // The physics collider of the primitive is removed so the visual orb does not interact
            // with physics.
            var collider = orb.GetComponent<Collider>();
            if (collider != null)
                Destroy(collider);
            vfx.orb = orb.GetComponent<Renderer>();
            vfx.orb.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            vfx.orb.receiveShadows = false;
            return vfx;
        }

        static LineRenderer CreateLine(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCornerVertices = 3;
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        void Play(
            Transform previousTarget,
            Transform nextTarget,
            Vector3 previousPoint,
            Vector3 nextPoint,
            HeroRoleId previousRole,
            HeroRoleId nextRole)
        {
            from = previousTarget;
            to = nextTarget;
            fallbackFrom = previousPoint;
            fallbackTo = nextPoint;
            fromColor = HeroRoleCatalog.Get(previousRole).AccentColor;
            toColor = HeroRoleCatalog.Get(nextRole).AccentColor;
            // Shorter on mobile; unlike the reaction effect there is no presentation age, so each
            // handoff plays from the start.
            duration = Application.isMobilePlatform ? 0.36f : 0.44f;
            elapsed = 0f;
            playing = true;
            gameObject.SetActive(true);
            Presentations++;
            ActiveCount++;
            PeakActiveCount = Mathf.Max(PeakActiveCount, ActiveCount);
            int roleCount = HeroRoleCatalog.All.Count;
            // Bit index is previous·roleCount + next. Example: with 4 roles, a handoff from role 1
            // to role 2 sets bit 6.
            RoleTransitionMask |= 1 << ((int)previousRole * roleCount + (int)nextRole);
            trail.startColor = new Color(fromColor.r, fromColor.g, fromColor.b, 0.78f);
            trail.endColor = new Color(toColor.r, toColor.g, toColor.b, 0.92f);
            pulse.startColor = Color.white;
            pulse.endColor = toColor;
            RuntimeMaterials.ApplyGlow(trail, Color.Lerp(fromColor, toColor, 0.5f), 2.25f);
            RuntimeMaterials.ApplyGlow(pulse, toColor, 2.8f);
            RuntimeMaterials.ApplyGlow(orb, toColor, 2.6f);
            // Draws the first frame at progress 0, where appear, trail width and pulse length are
            // all zero.
            UpdateArc(0f);
        }

        void LateUpdate()
        {
            if (!playing)
                return;
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= duration)
            {
                // Counted only on a natural finish, not when OnDisable ends the play early.
                CompletedPresentations++;
                Release();
                return;
            }
            UpdateArc(Mathf.Clamp01(elapsed / duration));
        }

        void UpdateArc(float progress)
        {
            // Anchors are read every frame, so the arc follows moving targets.
            var start = Anchor(from, fallbackFrom);
            var end = Anchor(to, fallbackTo);
            float distance = Vector3.Distance(start, end);
            // Control point above the midpoint, height 0.70 + 0.13·distance kept within 0.8 to
            // 1.7. A quadratic curve peaks at half that height: a 5-unit span gives a control
            // height of 1.35 and a peak 0.675 above the chord midpoint.
            var control = (start + end) * 0.5f +
                Vector3.up * Mathf.Clamp(0.70f + distance * 0.13f, 0.8f, 1.7f);
            int points = Application.isMobilePlatform ? 9 : 13;
            MaximumPointCount = Mathf.Max(MaximumPointCount, points);
            trail.positionCount = points;
            // Trail width grows over the first 18% of the duration.
            float appear = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.18f, progress));
            // The eased ramp maps progress 0.7 to 1 onto 0 to 1. It returns 0 until progress 0.7,
            // so fade stays at 1 until then and drops to 0 at the end.
            float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, progress));
            trail.widthMultiplier = 0.075f * appear * fade;
            for (int i = 0; i < points; i++)
                trail.SetPosition(i, Bezier(start, control, end, i / (float)(points - 1)));
            // Eased so the pulse starts and ends slowly along the curve.
            float pulseProgress = Mathf.SmoothStep(0f, 1f, progress);
            var p = Bezier(start, control, end, pulseProgress);
            // The tail trails by 0.11 in curve parameter, clamped at the start, so the pulse has
            // zero length at progress 0.
            var behind = Bezier(start, control, end,
                Mathf.Max(0f, pulseProgress - 0.11f));
            pulse.positionCount = 2;
            pulse.SetPosition(0, behind);
            pulse.SetPosition(1, p);
            pulse.widthMultiplier = 0.16f * fade;
            orb.transform.position = p;
            // Orb grows from 0.18 to 0.26 at mid-flight and shrinks with the fade.
            orb.transform.localScale = Vector3.one *
                (0.18f + Mathf.Sin(progress * Mathf.PI) * 0.08f) * fade;
        }

        /// <summary>
        /// Lifts both ends 1.05 units above the target's origin or fallback point.
        /// </summary>
        static Vector3 Anchor(Transform target, Vector3 fallback) =>
            (target != null ? target.position : fallback) + Vector3.up * 1.05f;

        /// <summary>
        /// Standard quadratic Bezier: t = 0 gives start, t = 1 gives end, and the curve bends
        /// toward control.
        /// </summary>
        static Vector3 Bezier(Vector3 start, Vector3 control, Vector3 end, float t)
        {
            float inverse = 1f - t;
            return inverse * inverse * start +
                2f * inverse * t * control +
                t * t * end;
        }

        /// <summary>
        /// Same release order and guard as the reaction effect. ActiveCount is kept from going
        /// below zero.
        /// </summary>
        void Release()
        {
            if (!playing)
                return;
            playing = false;
            from = null;
            to = null;
            trail.positionCount = 0;
            pulse.positionCount = 0;
            // A zero scale hides the orb, which has no point count to clear.
            orb.transform.localScale = Vector3.zero;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            gameObject.SetActive(false);
            CombatVfxBudget.Release();
            Pool.Push(this);
        }

        /// <summary>
        /// Returns the budget slot and pool entry if the object is disabled or destroyed while
        /// playing.
        /// </summary>
        void OnDisable()
        {
            if (playing)
                Release();
        }
    }
}
