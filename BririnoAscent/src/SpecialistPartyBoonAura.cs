/*
 * Shows one line shape per boon that has stacks in a hero's build code: a ground ring, a spinning
 * upright diamond at body centre, and a rising spiral. Configure binds a networked player, and
 * DevelopmentConfigurePreview instead supplies a fixed build code; both create the lines on first
 * use and hide them. Each LateUpdate reads the build code and recomputes culling and attenuation
 * from camera distance and combat effect load. It then redraws each active line with the resulting
 * segment count, width and alpha. Public flags and bounds expose this per-frame state for checks.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// Draws a hero's earned boons with three persistent lines placed on the
    /// model-independent VFX anchors each frame.
    public sealed class SpecialistPartyBoonAura : MonoBehaviour
    {
        /// <summary>
        /// These match the boon colours in the relic presentation, and are used both for the glow
        /// material and for the line colour.
        /// </summary>
        private static readonly Color VitalColor = new Color(0.28f, 1f, 0.58f);
        private static readonly Color RiftColor = new Color(0.92f, 0.3f, 1f);
        private static readonly Color WindColor = new Color(0.25f, 0.88f, 1f);

        private CoopNetworkPlayer owner;
        private CharacterVisual visual;
        private LineRenderer vitalRing, riftDiamond, windSpiral;
        private Camera cachedCamera;
        /// <summary>
        /// maximumSegments is the platform cap set at configure time. currentSegments is recomputed
        /// every frame between the platform minimum and that cap.
        /// </summary>
        private int maximumSegments, currentSegments;
        private uint previewBuildCode;
        private bool previewActive, previewLocalPriority;

        /// <summary>
        /// Bits set this frame are 4 for the vital ring, 1 for the rift diamond and 2 for the wind
        /// spiral; the value is 0 when hidden or culled.
        /// </summary>
        public int ActiveMask { get; private set; }
        public uint ObservedBuildCode { get; private set; }
        public int ActiveRendererCount { get; private set; }
        public int RendererCount => 3;
        public int CurrentSegmentCount => currentSegments;
        public bool LocalPriority { get; private set; }
        public bool LoadAttenuated { get; private set; }
        public bool DistanceAttenuated { get; private set; }
        public bool CulledOffscreen { get; private set; }
        public float PresentationScale { get; private set; } = 1f;
        /// <summary>
        /// True when both anchors are finite and the centre sits more than 0.35 above the ground
        /// anchor.
        /// </summary>
        public bool ModelIndependentAnchorsReady => visual != null && IsFinite(visual.GroundVfxPosition) && IsFinite(visual.CenterVfxPosition) && visual.CenterVfxPosition.y > visual.GroundVfxPosition.y + 0.35f;
        /// <summary>
        /// The configured caps of 18 on mobile and 32 on desktop stay below the checked limits of
        /// 20 and 36.
        /// </summary>
        public bool MobileRendererCapReady => RendererCount <= 3 && maximumSegments <= (Application.isMobilePlatform ? 20 : 36) && currentSegments <= maximumSegments;
        /// <summary>
        /// Requires all three lines active, each shape above a minimum extent, and the combined
        /// bounds under 4 units on every axis. It reads the renderers directly, so it only has
        /// meaning after configuration.
        /// </summary>
        public bool ActiveBoundsReady => ActiveRendererCount == 3 && vitalRing.bounds.size.x > 1f && vitalRing.bounds.size.z > 1f && riftDiamond.bounds.size.x > 0.6f && riftDiamond.bounds.size.y > 0.8f && windSpiral.bounds.size.y > 0.8f && ActiveWorldBounds.size.x < 4f && ActiveWorldBounds.size.y < 4f && ActiveWorldBounds.size.z < 4f;
        /// <summary>
        /// Starts from the vital ring's bounds even when that ring is hidden, then adds only the
        /// diamond and spiral whose objects are active.
        /// </summary>
        public Bounds ActiveWorldBounds
        {
            get
            {
                if (vitalRing == null) return new Bounds();
                Bounds bounds = vitalRing.bounds;
                if (riftDiamond != null && riftDiamond.gameObject.activeSelf) bounds.Encapsulate(riftDiamond.bounds);
                if (windSpiral != null && windSpiral.gameObject.activeSelf) bounds.Encapsulate(windSpiral.bounds);
                return bounds;
            }
        }

        public void Configure(CoopNetworkPlayer networkOwner, CharacterVisual characterVisual)
        {
            owner = networkOwner;
            previewActive = false;
            ConfigureVisual(characterVisual);
        }

        /// <summary>
        /// Clears the owner, so LateUpdate takes the build code and priority from the stored
        /// preview values instead of network state.
        /// </summary>
        public void DevelopmentConfigurePreview(CharacterVisual characterVisual, uint buildCode, bool localPriority = false)
        {
            owner = null;
            previewActive = true;
            previewBuildCode = buildCode;
            previewLocalPriority = localPriority;
            ConfigureVisual(characterVisual);
        }

        /// <summary>
        /// Lines are created once and reused on reconfiguration, while glow, segment cap and hidden
        /// state are reset on every call.
        /// </summary>
        private void ConfigureVisual(CharacterVisual characterVisual)
        {
            visual = characterVisual;
            maximumSegments = Application.isMobilePlatform ? 18 : 32;
            currentSegments = maximumSegments;
            if (vitalRing == null) vitalRing = CreateLine("Persistent Vital Weave", true);
            if (riftDiamond == null) riftDiamond = CreateLine("Persistent Rift Edge", true);
            if (windSpiral == null) windSpiral = CreateLine("Persistent Windstep", false);
            RuntimeMaterials.ApplyGlow(vitalRing, VitalColor, 1.6f);
            RuntimeMaterials.ApplyGlow(riftDiamond, RiftColor, 1.75f);
            RuntimeMaterials.ApplyGlow(windSpiral, WindColor, 1.5f);
            SetVisible(vitalRing, false);
            SetVisible(riftDiamond, false);
            SetVisible(windSpiral, false);
        }

        private void LateUpdate()
        {
            // With no visual, or outside preview with no spawned, standing owner, every line is
            // hidden and the mask cleared.
            if (visual == null || (!previewActive && (owner == null || !owner.IsSpawned || owner.IsDowned)))
            {
                ActiveMask = 0;
                ActiveRendererCount = 0;
                SetVisible(vitalRing, false);
                SetVisible(riftDiamond, false);
                SetVisible(windSpiral, false);
                return;
            }

            // The adaptive profile runs before drawing so culling, segment count and scale all
            // reflect this frame.
            ObservedBuildCode = previewActive ? previewBuildCode : owner.BuildCode;
            UpdateAdaptiveProfile();
            if (CulledOffscreen)
            {
                ActiveMask = 0;
                ActiveRendererCount = 0;
                SetVisible(vitalRing, false);
                SetVisible(riftDiamond, false);
                SetVisible(windSpiral, false);
                return;
            }
            int vital = NetworkHeroBuildCodec.GetStacks(ObservedBuildCode, BlessingId.VitalWeave);
            int rift = NetworkHeroBuildCodec.GetStacks(ObservedBuildCode, BlessingId.RiftEdge);
            int wind = NetworkHeroBuildCodec.GetStacks(ObservedBuildCode, BlessingId.Windstep);
            // The draw calls below rebuild these values: each active draw ORs in its bit and adds
            // one to the count.
            ActiveMask = 0;
            ActiveRendererCount = 0;
            DrawVital(vital);
            DrawRift(rift);
            DrawWind(wind);
        }

        /// <summary>
        /// Radius is 0.72 plus 0.08 per stack, pulsing by up to 2.5% times the motion scale; for
        /// example, 2 stacks gives 0.88 before the pulse. The ring's phase advances 9 degrees per
        /// second of unscaled time, independent of motion scale.
        /// </summary>
        private void DrawVital(int stacks)
        {
            bool active = stacks > 0;
            SetVisible(vitalRing, active);
            if (!active) return;
            ActiveMask |= 4;
            ActiveRendererCount++;
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 2.2f) * 0.025f * AccessibilitySettings.MotionScale;
            DrawCircle(vitalRing, visual.GroundVfxPosition + Vector3.up * 0.055f, (0.72f + stacks * 0.08f) * pulse, currentSegments, Time.unscaledTime * 9f);
            ApplyStyle(vitalRing, VitalColor, stacks, 0.024f, 0.16f, PresentationScale);
        }

        /// <summary>
        /// Four points form a diamond 1.25 times taller than wide, with half-width 0.44 plus 0.055
        /// per stack. It turns about the vertical at 22 degrees per second times the motion scale,
        /// and the line's loop flag closes it.
        /// </summary>
        private void DrawRift(int stacks)
        {
            bool active = stacks > 0;
            SetVisible(riftDiamond, active);
            if (!active) return;
            ActiveMask |= 1;
            ActiveRendererCount++;
            Vector3 center = visual.CenterVfxPosition;
            float scale = 0.44f + stacks * 0.055f;
            Quaternion spin = Quaternion.Euler(0f, Time.unscaledTime * 22f * AccessibilitySettings.MotionScale, 0f);
            riftDiamond.positionCount = 4;
            riftDiamond.SetPosition(0, center + spin * new Vector3(0f, scale * 1.25f, 0f));
            riftDiamond.SetPosition(1, center + spin * new Vector3(scale, 0f, 0f));
            riftDiamond.SetPosition(2, center + spin * new Vector3(0f, -scale * 1.25f, 0f));
            riftDiamond.SetPosition(3, center + spin * new Vector3(-scale, 0f, 0f));
            ApplyStyle(riftDiamond, RiftColor, stacks, 0.021f, 0.14f, PresentationScale);
        }

        /// <summary>
        /// Rises from 0.12 above the ground anchor through a height of at least 0.8, turning 520
        /// degrees from bottom to top. The line was created without loop, so its ends stay open.
        /// </summary>
        private void DrawWind(int stacks)
        {
            bool active = stacks > 0;
            SetVisible(windSpiral, active);
            if (!active) return;
            ActiveMask |= 2;
            ActiveRendererCount++;
            Vector3 ground = visual.GroundVfxPosition;
            Vector3 center = visual.CenterVfxPosition;
            float height = Mathf.Max(0.8f, center.y - ground.y + 0.42f);
            float radius = 0.54f + stacks * 0.045f;
            windSpiral.positionCount = currentSegments;
            float phase = Time.unscaledTime * 28f * AccessibilitySettings.MotionScale;
            for (int index = 0; index < currentSegments; index++)
            {
                // t runs from 0 to 1 across the points. currentSegments never drops below 10, so
                // the divisor is at least 9.
                float t = index / (float)(currentSegments - 1);
                float angle = (phase + t * 520f) * Mathf.Deg2Rad;
                windSpiral.SetPosition(index, ground + Vector3.up * (0.12f + height * t) + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            ApplyStyle(windSpiral, WindColor, stacks, 0.018f, 0.12f, PresentationScale);
        }

        /// <summary>
        /// Sets the priority, culling, attenuation, presentation scale and segment count that this
        /// frame's draws use.
        /// </summary>
        private void UpdateAdaptiveProfile()
        {
            LocalPriority = previewActive ? previewLocalPriority : owner != null && owner.IsOwner;
            // The camera is looked up again only when missing or inactive, preferring Camera.main.
            if (cachedCamera == null || !cachedCamera.isActiveAndEnabled)
                cachedCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            float distance = cachedCamera != null
                ? Vector3.Distance(cachedCamera.transform.position, visual.CenterVfxPosition) : 0f;
            Vector3 viewport = cachedCamera != null
                ? cachedCamera.WorldToViewportPoint(visual.CenterVfxPosition)
                : new Vector3(0.5f, 0.5f, 1f);
            // With the null graphics device or no camera, culling is off and the lines keep
            // updating.
            bool cullingAvailable = SystemInfo.graphicsDeviceType
                != UnityEngine.Rendering.GraphicsDeviceType.Null && cachedCamera != null;
            // A 0.15 viewport margin on each side keeps lines near the screen edge drawn; z <= 0
            // means the point is behind the camera.
            CulledOffscreen = cullingAvailable && (viewport.z <= 0f
                || viewport.x < -0.15f || viewport.x > 1.15f
                || viewport.y < -0.15f || viewport.y > 1.15f);

            // Load is active combat effects divided by the quality cap, and a zero cap counts as
            // no load.
            float load = CombatVfxQuality.Active.MaxActiveEffects > 0
                ? CombatVfxBudget.ActiveCount / (float)CombatVfxQuality.Active.MaxActiveEffects : 0f;
            // The locally owned hero, or a preview marked local, is never attenuated.
            DistanceAttenuated = !LocalPriority && distance > 12f;
            LoadAttenuated = !LocalPriority && load > 0.4f;
            // Beyond 12 units the scale falls linearly to 0.68 at 25; for example, 18.5 units
            // gives 0.84. Load above 0.4 starts at 0.88 and falls to 0.7 at full load, and the
            // smaller of the two scales wins.
            float distanceScale = DistanceAttenuated
                ? Mathf.Lerp(1f, 0.68f, Mathf.InverseLerp(12f, 25f, distance)) : 1f;
            float loadScale = LoadAttenuated
                ? Mathf.Lerp(0.88f, 0.7f, Mathf.InverseLerp(0.4f, 1f, load)) : 1f;
            PresentationScale = LocalPriority ? 1f : Mathf.Min(distanceScale, loadScale);
            int minimumSegments = Application.isMobilePlatform ? 10 : 16;
            // Segments run from 62% to 100% of the cap with presentation scale, then are clamped
            // to the platform minimum. For example, a desktop cap of 32 at scale 0.68 gives
            // round(32 × 0.8784) = 28.
            currentSegments = LocalPriority ? maximumSegments
                : Mathf.Clamp(Mathf.RoundToInt(maximumSegments * Mathf.Lerp(0.62f, 1f, PresentationScale)), minimumSegments, maximumSegments);
        }

        /// <summary>
        /// Each line is a child of this object in world space, so positions come straight from the
        /// anchors. Mobile drops cap and corner vertices.
        /// </summary>
        private LineRenderer CreateLine(string lineName, bool loop)
        {
            GameObject go = new GameObject(lineName);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.numCapVertices = Application.isMobilePlatform ? 0 : 2;
            line.numCornerVertices = Application.isMobilePlatform ? 0 : 1;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            return line;
        }

        /// <summary>
        /// Places count points evenly around a horizontal circle, starting at phaseDegrees; the
        /// ring's loop flag closes the last gap.
        /// </summary>
        private static void DrawCircle(LineRenderer line, Vector3 center, float radius, int count, float phaseDegrees)
        {
            line.positionCount = count;
            for (int index = 0; index < count; index++)
            {
                float angle = (phaseDegrees + index * 360f / count) * Mathf.Deg2Rad;
                line.SetPosition(index, center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Width and alpha both grow per stack and shrink with presentation scale, with width
        /// bottoming out at 78%. For example, vital at 2 stacks and scale 1 gives width 0.036 and
        /// alpha 0.29.
        /// </summary>
        private static void ApplyStyle(LineRenderer line, Color color, int stacks, float baseWidth, float baseAlpha, float presentationScale)
        {
            line.widthMultiplier = (baseWidth + stacks * 0.006f) * Mathf.Lerp(0.78f, 1f, presentationScale);
            float alpha = Mathf.Clamp01((baseAlpha + stacks * 0.065f) * presentationScale);
            Color c = new Color(color.r, color.g, color.b, alpha);
            line.startColor = c;
            line.endColor = c;
        }

        /// <summary>
        /// Calls SetActive only when the state changes, and ignores lines that were never created.
        /// </summary>
        private static void SetVisible(LineRenderer line, bool visible)
        {
            if (line != null && line.gameObject.activeSelf != visible) line.gameObject.SetActive(visible);
        }

        private static bool IsFinite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }
}
