/*
 * Shows pooled ground warnings for enemy attacks, as circles or lines, each drawn as a flat unit
 * quad that shares one material and keeps its own property block. The static Show methods take a
 * marker from the stack for its shape, or create one if the stack is empty, add it to the active
 * list and set its scale, color and priority. Callers then call SetProgress as the attack winds up
 * and Release when it ends, which returns the marker to its stack. SetProgress checks the other
 * active markers and dims low-priority warnings that sit under or beside stronger ones. Static
 * queries walk the active list to count boss rune lanes, disc overlaps and how much of the
 * warnings the HUD covers on screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed class EnemyAttackTelegraph : MonoBehaviour
    {
        /// <summary>
        /// Free markers for each shape. The circle flag never changes after creation, so Release
        /// can always push a marker back onto the stack for its own shape.
        /// </summary>
        private static readonly Stack<EnemyAttackTelegraph> CirclePool = new();
        private static readonly Stack<EnemyAttackTelegraph> LinePool = new();
        /// <summary>
        /// Markers that are currently shown. Every overlap, crowding and count query walks this
        /// list.
        /// </summary>
        private static readonly List<EnemyAttackTelegraph> ActiveMarkers = new();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int ShapeModeId = Shader.PropertyToID("_ShapeMode");
        private static readonly int DetailId = Shader.PropertyToID("_Detail");
        private static readonly int HazardPatternId = Shader.PropertyToID("_HazardPattern");
        private static readonly int BoundaryContrastId = Shader.PropertyToID("_BoundaryContrast");
        /// <summary>
        /// The mesh and material are created on first use and shared by all markers, so per-marker
        /// colors and progress must go through the property block.
        /// </summary>
        private static Mesh groundQuad;
        private static Material telegraphMaterial;
        private Renderer cachedRenderer;
        private MaterialPropertyBlock properties;
        private bool circle;
        /// <summary>
        /// Unscaled size from Configure. SetProgress restores it each call, and glyph scales divide
        /// by it so that child glyphs keep a fixed world size.
        /// </summary>
        private Vector3 baseScale;
        private bool active;
        private float progress;
        private int priority;
        private Color baseColor;
        /// <summary>
        /// The transform sits at the middle of a line, so the start point and flattened direction
        /// are kept here for coverage sampling and lane snapshots.
        /// </summary>
        private Vector3 lineOrigin;
        private Vector3 lineDirection;
        private BossRuneLaneKind bossRuneLaneKind;
        private HeroRoleId bossRuneRole;
        private bool overlapSuppressed;
        private bool crowdAttenuated;
        private BossTelegraphPattern bossPattern;
        private readonly List<Transform> bossRuneGlyphs = new();

        /// <summary>
        /// Goes up only in Create, so it counts how often the pools had no free marker.
        /// </summary>
        internal static int DevelopmentCreatedCount { get; private set; }
        public static int ActiveCount => ActiveMarkers.Count;
        public static int SuppressedActiveCount { get { int result = 0; foreach (EnemyAttackTelegraph marker in ActiveMarkers) if (marker != null && marker.overlapSuppressed) result++; return result; } }
        public static int CrowdAttenuatedActiveCount { get { int count = 0; foreach (EnemyAttackTelegraph marker in ActiveMarkers) if (marker != null && marker.crowdAttenuated) count++; return count; } }
        /// <summary>
        /// Goes up each time a marker switches from normal to crowd-attenuated, and nothing in this
        /// code resets it.
        /// </summary>
        public static int DominantThreatAttenuations { get; private set; }
        /// <summary>
        /// Returns false when a suppressed marker no longer overlaps a higher-priority one, which
        /// means its flag has not been refreshed by SetProgress since the markers moved or were
        /// released.
        /// </summary>
        public static bool PriorityPresentationReady { get { foreach (EnemyAttackTelegraph marker in ActiveMarkers) if (marker != null && marker.overlapSuppressed && !marker.HasOverlappingHigherPriority()) return false; return true; } }
        public bool OverlapSuppressed => overlapSuppressed;
        public static float ScreenOcclusionScore(Camera camera, Rect hud) => ScreenCoverage(camera, hud, out _, out _, out _);
        public static float ScreenOcclusionScore(Camera camera, Rect hud, out int highPriorityCovered) => ScreenCoverage(camera, hud, out _, out _, out highPriorityCovered);
        /// <summary>
        /// Each visible marker adds weight times the share of its on-screen samples that fall
        /// inside the HUD rect. For example, a priority 4 circle with 10 visible samples, 4 of them
        /// under the HUD, adds 6 * 4 / 10 = 2.4, or 0.96 if it is suppressed.
        /// </summary>
        private static float ScreenCoverage(Camera camera, Rect hud, out int covered, out int visible, out int highPriorityCovered)
        {
            covered = 0; visible = 0; highPriorityCovered = 0; if (camera == null) return 0f;
            int markerCovered = 0, markerVisible = 0, coveredCount = 0, visibleCount = 0, highPriorityCount = 0; float score = 0f;
            // Declared outside the loop so that the local Sample function can read the current
            // marker's priority.
            EnemyAttackTelegraph marker = null;
            foreach (EnemyAttackTelegraph activeMarker in ActiveMarkers)
            {
                marker = activeMarker;
                if (marker == null || !marker.active || marker.cachedRenderer == null || !marker.cachedRenderer.enabled) continue;
                markerCovered = 0; markerVisible = 0;
                if (marker.circle)
                {
                    // The quad is one unit wide, so half the lossy scale gives the radius on each
                    // axis.
                    float rx = Mathf.Abs(marker.transform.lossyScale.x) * .5f, rz = Mathf.Abs(marker.transform.lossyScale.z) * .5f;
                    // A circle is sampled at its center plus 16 points on its rim, 17 samples in
                    // all.
                    Sample(marker.transform.position);
                    for (int i = 0; i < 16; i++) { float a = i * Mathf.PI * 2f / 16f; Sample(marker.transform.position + new Vector3(Mathf.Cos(a) * rx, 0f, Mathf.Sin(a) * rz)); }
                }
                else
                {
                    // Half-width offset lying flat on the ground, at right angles to the line.
                    Vector3 side = Vector3.Cross(Vector3.up, marker.lineDirection).normalized * Mathf.Abs(marker.transform.lossyScale.x) * .5f;
                    float length = Mathf.Abs(marker.transform.lossyScale.z);
                    // Five stations from the start to the end of the line, each sampled at the
                    // left edge, the center and the right edge, 15 samples in all.
                    for (int i = 0; i <= 4; i++) { Vector3 p = marker.lineOrigin + marker.lineDirection * (length * i / 4f); Sample(p - side); Sample(p); Sample(p + side); }
                }
                // A marker with no samples on screen adds nothing, which also avoids a division by
                // zero.
                if (markerVisible > 0) { float weight = marker.priority >= 4 ? 6f : 3.5f; if (marker.overlapSuppressed) weight *= .4f; else if (marker.crowdAttenuated) weight *= .65f; score += weight * markerCovered / markerVisible; }
            }
            covered = coveredCount; visible = visibleCount; highPriorityCovered = highPriorityCount; return score;

            void Sample(Vector3 point)
            {
                Vector3 screen = camera.WorldToScreenPoint(point);
                // Points behind the camera or outside the screen do not count as visible.
                if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) return;
                visibleCount++; markerVisible++;
                if (!hud.Contains(new Vector2(screen.x, screen.y))) return;
                coveredCount++; markerCovered++; if (marker.priority >= 4) highPriorityCount++;
            }
        }
        public static void DevelopmentScreenCoverage(Camera camera, Rect hud, out int covered, out int visible, out int highPriorityCovered) => ScreenCoverage(camera, hud, out covered, out visible, out highPriorityCovered);
        public static int DevelopmentCountDiscOverlaps(Vector3 center, float radius)
        {
            int count = 0;
            foreach (EnemyAttackTelegraph marker in ActiveMarkers)
            {
                if (marker == null || !marker.active || marker.cachedRenderer == null || !marker.cachedRenderer.enabled) continue;
                Vector3 local = Quaternion.Inverse(marker.transform.rotation) * (center - marker.transform.position), scale = marker.transform.lossyScale;
                if (marker.circle)
                {
                    float limit = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) * .5f + radius;
                    if (local.x * local.x + local.z * local.z <= limit * limit) count++;
                }
                else
                {
                    float x = Mathf.Max(0f, Mathf.Abs(local.x) - Mathf.Abs(scale.x) * .5f), z = Mathf.Max(0f, Mathf.Abs(local.z) - Mathf.Abs(scale.z) * .5f);
                    if (x * x + z * z <= radius * radius) count++;
                }
            }
            return count;
        }
        public bool CrowdAttenuated => crowdAttenuated;
        public BossTelegraphPattern BossPattern => bossPattern;
        public static int ActiveBossPatternCount(BossTelegraphPattern pattern) { int count = 0; foreach (EnemyAttackTelegraph marker in ActiveMarkers) if (marker != null && marker.active && marker.bossPattern == pattern) count++; return count; }

        /// <summary>
        /// The quad is one unit across, so the scale is twice the radius. The height is .045 plus
        /// .002 per priority level, from .047 to .055, which lifts stronger warnings above weaker
        /// ones that overlap them.
        /// </summary>
        public static EnemyAttackTelegraph ShowCircle(Vector3 position, float radius, Color color, string code = "[AREA ○]", int priority = 1)
        {
            var marker = Get(true, CirclePool);
            marker.name = "Enemy Melee Warning";
            marker.transform.SetPositionAndRotation(new Vector3(position.x, .045f + Mathf.Clamp(priority, 1, 5) * .002f, position.z), Quaternion.identity);
            marker.Configure(new Vector3(radius * 2f, 1f, radius * 2f), color, code, priority);
            return marker;
        }

        /// <summary>
        /// The direction is flattened onto the ground, and a near-zero direction falls back to
        /// world forward. LookRotation turns local z along the line, so scale z is the length and
        /// the center is placed half a length past the origin.
        /// </summary>
        public static EnemyAttackTelegraph ShowLine(Vector3 origin, Vector3 direction, float length, float width, Color color, string code = "[LINE >>>]", int priority = 2)
        {
            direction.y = 0f;
            direction = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward;
            var marker = Get(false, LinePool);
            marker.name = "Enemy Rune Cast Warning";
            marker.lineOrigin = origin;
            marker.lineDirection = direction;
            marker.transform.SetPositionAndRotation(origin + direction * (length * .5f) + Vector3.up * (.045f + Mathf.Clamp(priority, 1, 5) * .002f), Quaternion.LookRotation(direction));
            marker.Configure(new Vector3(width, 1f, length), color, code, priority);
            return marker;
        }

        /// <summary>
        /// A small circle at the top priority of 5, so it is never suppressed by an overlapping
        /// warning.
        /// </summary>
        public static EnemyAttackTelegraph ShowBossRuneAim(Vector3 lockedAimPoint, Color color)
        {
            var marker = ShowCircle(lockedAimPoint, .22f, color, "[+]", 5);
            marker.name = "Boss Rune Locked Aim Point";
            return marker;
        }

        /// <summary>
        /// Must follow a Show call, because it relies on baseScale and the property block set by
        /// Configure. It replaces baseColor, so later SetProgress calls fade the lane color. Target
        /// lanes use the role's accent color moved 16% toward white, and pressure lanes use a fixed
        /// orange.
        /// </summary>
        public EnemyAttackTelegraph ConfigureBossRuneLane(BossRuneLaneKind kind, HeroRoleId role = HeroRoleId.Lumi)
        {
            bossRuneLaneKind = kind; bossRuneRole = role;
            Color baseColor = kind == BossRuneLaneKind.Target ? Color.Lerp(HeroRoleCatalog.Get(role).AccentColor, Color.white, .16f) : new Color(1f, .38f, .08f);
            this.baseColor = baseColor;
            cachedRenderer.GetPropertyBlock(properties);
            properties.SetColor(ColorId, baseColor);
            cachedRenderer.SetPropertyBlock(properties);
            int marks = 4; EnsureBossRuneGlyphs(marks);
            for (int i = 0; i < bossRuneGlyphs.Count; i++)
            {
                var mark = bossRuneGlyphs[i]; bool active = i < marks; mark.gameObject.SetActive(active); if (!active) continue;
                mark.name = kind == BossRuneLaneKind.Target ? $"{role} TARGET Rune Diamond" : "PRESSURE Rune Block";
                // i / 3 gives 0, 1/3, 2/3 and 1, which places the four glyphs at local z of -.28,
                // -.093, .093 and .28 along the lane.
                float z = i / 3f;
                mark.localPosition = new Vector3(0f, .006f, Mathf.Lerp(-.28f, .28f, z));
                mark.localRotation = kind == BossRuneLaneKind.Target ? Quaternion.Euler(0f, 45f, 0f) : Quaternion.identity;
                // Dividing by the marker's own scale cancels it. For example, a lane .8 wide gives
                // a local x of .35, which is .28 in world units.
                mark.localScale = kind == BossRuneLaneKind.Target ? new Vector3(.28f / Mathf.Max(.01f, baseScale.x), .02f, .28f / Mathf.Max(.01f, baseScale.z)) : new Vector3(.82f / Mathf.Max(.01f, baseScale.x), .02f, .075f / Mathf.Max(.01f, baseScale.z));
                RuntimeMaterials.ApplyGlow(mark.GetComponent<Renderer>(), baseColor, kind == BossRuneLaneKind.Target ? 1.8f : 2.1f);
            }
            return this;
        }

        /// <summary>
        /// Changes baseColor for accessibility and sets the shader's pattern value. If
        /// ConfigureBossRuneLane runs afterwards, it overwrites this color but leaves the pattern
        /// value in place.
        /// </summary>
        public EnemyAttackTelegraph ConfigureBossPattern(BossTelegraphPattern pattern)
        {
            bossPattern = pattern;
            baseColor = AccessibilitySettings.AdaptBossHazardColor(baseColor, pattern);
            cachedRenderer.GetPropertyBlock(properties);
            properties.SetFloat(HazardPatternId, (float)pattern);
            properties.SetColor(ColorId, baseColor);
            cachedRenderer.SetPropertyBlock(properties);
            return this;
        }

        /// <summary>
        /// Only adds glyphs and never removes them. Glyphs stay as children of the marker while it
        /// is pooled, and Release hides them.
        /// </summary>
        private void EnsureBossRuneGlyphs(int count)
        {
            while (bossRuneGlyphs.Count < count)
            {
                GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Cube);
                mark.transform.SetParent(transform, false);
                Collider collider = mark.GetComponent<Collider>();
                // The glyph cubes are visual only, so their default collider is removed.
                if (collider != null) Destroy(collider);
                Renderer renderer = mark.GetComponent<Renderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                bossRuneGlyphs.Add(mark.transform);
            }
        }

        /// <summary>
        /// Clears and refills the caller's list with lanes that are active and have a kind. The
        /// instance ID tells lanes apart, and the result is the number of lanes copied.
        /// </summary>
        public static int CopyActiveBossRuneLanes(List<BossRuneLaneSnapshot> output)
        {
            output.Clear();
            foreach (EnemyAttackTelegraph marker in ActiveMarkers)
                if (marker != null && marker.active && marker.bossRuneLaneKind != BossRuneLaneKind.None)
                    output.Add(new BossRuneLaneSnapshot(marker.lineOrigin, marker.lineDirection, marker.bossRuneLaneKind, marker.bossRuneRole, marker.GetInstanceID()));
            return output.Count;
        }
        public static int ActiveBossRuneTargetLaneCount { get { int count = 0; foreach (EnemyAttackTelegraph marker in ActiveMarkers) if (marker != null && marker.active && marker.bossRuneLaneKind == BossRuneLaneKind.Target) count++; return count; } }
        public static int ActiveBossRunePressureLaneCount { get { int count = 0; foreach (EnemyAttackTelegraph marker in ActiveMarkers) if (marker != null && marker.active && marker.bossRuneLaneKind == BossRuneLaneKind.Pressure) count++; return count; } }

        /// <summary>
        /// Unity's == reports destroyed objects as null, so any destroyed entries left on the stack
        /// are popped and thrown away. The Contains check stops a marker from being added to the
        /// active list twice.
        /// </summary>
        private static EnemyAttackTelegraph Get(bool circleMarker, Stack<EnemyAttackTelegraph> pool)
        {
            EnemyAttackTelegraph marker = null;
            while (pool.Count > 0 && marker == null) marker = pool.Pop();
            if (marker == null) marker = Create(circleMarker);
            marker.gameObject.SetActive(true); marker.active = true; marker.progress = 0f; marker.overlapSuppressed = false; marker.bossPattern = BossTelegraphPattern.Default; if (!ActiveMarkers.Contains(marker)) ActiveMarkers.Add(marker); return marker;
        }

        /// <summary>
        /// The new marker has no material yet. Configure assigns one before the marker is drawn.
        /// </summary>
        private static EnemyAttackTelegraph Create(bool circleMarker)
        {
            DevelopmentCreatedCount++;
            var go = new GameObject(circleMarker ? "Enemy Area Warning" : "Enemy Line Warning");
            var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = GroundQuad;
            var marker = go.AddComponent<EnemyAttackTelegraph>(); marker.circle = circleMarker;
            marker.cachedRenderer = go.AddComponent<MeshRenderer>(); marker.cachedRenderer.shadowCastingMode = ShadowCastingMode.Off; marker.cachedRenderer.receiveShadows = false;
            return marker;
        }

        /// <summary>
        /// Adds at most one inactive line per call, with its glyphs already built, so callers
        /// repeat the call until it returns true. Setting the lane kind back to None keeps the
        /// prewarmed marker out of the lane counts. The marker never goes through Get, so it does
        /// not join the active list.
        /// </summary>
        public static bool PrewarmBossRuneLine(int requiredAvailable)
        {
            if (LinePool.Count >= requiredAvailable) return true;
            var pressure = Create(false);
            pressure.Configure(new Vector3(.8f, 1f, 9f), Color.white, "[PRESSURE >>>]", 5);
            pressure.ConfigureBossRuneLane(BossRuneLaneKind.Pressure, HeroRoleId.Lumi);
            foreach (Transform glyph in pressure.bossRuneGlyphs) if (glyph != null) glyph.gameObject.SetActive(false);
            pressure.bossRuneLaneKind = BossRuneLaneKind.None;
            pressure.gameObject.SetActive(false); LinePool.Push(pressure);
            return LinePool.Count >= requiredAvailable;
        }

        /// <summary>
        /// Resets progress and the hazard pattern, so a reused marker does not carry over its
        /// earlier boss pattern. If the material resource fails to load, it falls back to a runtime
        /// glow material. Mobile platforms get a lower detail value.
        /// </summary>
        private void Configure(Vector3 scale, Color color, string code = "", int warningPriority = 1)
        {
            baseScale = scale; transform.localScale = scale; baseColor = color; priority = Mathf.Clamp(warningPriority, 1, 5);
            if (properties == null) properties = new MaterialPropertyBlock();
            if (telegraphMaterial == null) telegraphMaterial = Resources.Load<Material>("Materials/AscentTelegraph");
            if (telegraphMaterial != null) cachedRenderer.sharedMaterial = telegraphMaterial;
            else RuntimeMaterials.ApplyGlow(cachedRenderer, color, 1.5f);
            cachedRenderer.GetPropertyBlock(properties);
            properties.SetColor(ColorId, color); properties.SetFloat(ProgressId, 0f); properties.SetFloat(ShapeModeId, circle ? 0f : 1f); properties.SetFloat(DetailId, Application.isMobilePlatform ? 5f : 9f); properties.SetFloat(HazardPatternId, 0f); properties.SetFloat(BoundaryContrastId, 1f); cachedRenderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Suppression is decided first, because crowd attenuation applies only to markers that are
        /// not suppressed. Attenuation happens when at least three markers are active, counting
        /// this one, and this one has priority 2 or lower, or when a marker of priority 4 or higher
        /// is active. At a progress of .5, a suppressed marker has alpha .31 and an attenuated one
        /// .58.
        /// </summary>
        public void SetProgress(float normalizedProgress)
        {
            if (!active) return;
            progress = Mathf.Clamp01(normalizedProgress);
            overlapSuppressed = HasOverlappingHigherPriority();
            bool wasAttenuated = crowdAttenuated;
            crowdAttenuated = !overlapSuppressed && (ActiveMarkers.Count >= 3 && priority <= 2 || HasDominantHigherPriority());
            if (crowdAttenuated && !wasAttenuated) DominantThreatAttenuations++;
            float alpha = overlapSuppressed ? Mathf.Lerp(.22f, .40f, progress) : crowdAttenuated ? Mathf.Lerp(.48f, .68f, progress) : 1f;
            Color c = overlapSuppressed ? Color.Lerp(baseColor, new Color(.28f, .30f, .38f), .42f) : crowdAttenuated ? Color.Lerp(baseColor, new Color(.30f, .32f, .40f), .28f) : baseColor;
            c.a = baseColor.a * alpha;
            cachedRenderer.GetPropertyBlock(properties);
            properties.SetFloat(ProgressId, progress);
            properties.SetColor(ColorId, c);
            cachedRenderer.SetPropertyBlock(properties);
            transform.localScale = baseScale;
        }

        /// <summary>
        /// Circles ignore this. The height uses the clamped priority, as in ShowLine.
        /// </summary>
        public void SetLinePose(Vector3 origin, Vector3 direction)
        {
            if (!active || circle) return;
            direction.y = 0f;
            direction = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward;
            lineOrigin = origin; lineDirection = direction;
            transform.SetPositionAndRotation(origin + direction * (baseScale.z * .5f) + Vector3.up * (.045f + priority * .002f), Quaternion.LookRotation(direction));
        }

        /// <summary>
        /// Compares the world bounds on x and z, so a rotated line is tested by its axis-aligned
        /// box, and edges that only touch still count. Only markers with a strictly higher priority
        /// can suppress this one.
        /// </summary>
        private bool HasOverlappingHigherPriority()
        {
            if (!active) return false;
            Bounds bounds = cachedRenderer != null ? cachedRenderer.bounds : new Bounds(transform.position, baseScale);
            foreach (EnemyAttackTelegraph other in ActiveMarkers)
            {
                if (other == null || other == this || !other.active || other.priority <= priority || other.cachedRenderer == null) continue;
                Bounds otherBounds = other.cachedRenderer.bounds;
                if (bounds.max.x >= otherBounds.min.x && bounds.min.x <= otherBounds.max.x && bounds.max.z >= otherBounds.min.z && bounds.min.z <= otherBounds.max.z) return true;
            }
            return false;
        }

        private bool HasDominantHigherPriority()
        {
            // Low-priority warnings are attenuated while any high-priority warning is active.
            foreach (EnemyAttackTelegraph other in ActiveMarkers)
                if (other != null && other != this && other.active && other.priority >= 4 && priority <= 2) return true;
            return false;
        }

        /// <summary>
        /// The active check keeps a second Release call from pushing the marker onto its stack
        /// twice. The property block is left as it is, because Configure rewrites it when the
        /// marker is reused.
        /// </summary>
        public void Release()
        {
            if (!active) return; active = false; overlapSuppressed = false; crowdAttenuated = false; bossRuneLaneKind = BossRuneLaneKind.None; bossPattern = BossTelegraphPattern.Default;
            foreach (Transform glyph in bossRuneGlyphs) if (glyph != null) glyph.gameObject.SetActive(false);
            ActiveMarkers.Remove(this); gameObject.SetActive(false); (circle ? CirclePool : LinePool).Push(this);
        }
        /// <summary>
        /// A destroyed marker may still sit on a pool stack. Get skips it there.
        /// </summary>
        private void OnDestroy()
        {
            // Keep the active list free of destroyed markers.
            active = false;
            ActiveMarkers.Remove(this);
        }

        /// <summary>
        /// A one-unit quad on the XZ plane, centered on the origin, so the transform's x and z
        /// scale equal the marker's size in world units.
        /// </summary>
        private static Mesh GroundQuad
        {
            get
            {
                if (groundQuad != null) return groundQuad;
                groundQuad = new Mesh { name = "ASCENT Telegraph Ground Quad" };
                groundQuad.vertices = new[] { new Vector3(-.5f, 0f, -.5f), new Vector3(.5f, 0f, -.5f), new Vector3(.5f, 0f, .5f), new Vector3(-.5f, 0f, .5f) };
                groundQuad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                groundQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                // Bounds are computed here because renderer bounds drive the culling and the
                // overlap test in HasOverlappingHigherPriority.
                groundQuad.RecalculateBounds();
                return groundQuad;
            }
        }
    }
}
