/*
 * Fades or hides scene geometry that stands between the camera and characters.
 * CameraOcclusionVisibility.Refresh casts a ray from the camera to each active character and to
 * the player's enemy target, tests it against the expanded bounds of every registered
 * CameraOccluder, and asks each one hit to fade for 0.09 seconds. Refresh must run again before
 * that window ends to keep the fade on. Each occluder's Update eases its visibility toward 0.2
 * while a fade is requested and toward 1 otherwise. It writes that value to _OcclusionFade through
 * a property block, or turns the renderer off below 0.55 when its materials lack the property.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Applies the authored per-renderer dither mask without instantiating
    /// material variants. Attachment skips low or flat renderers unless the
    /// caller ignores bounds.
    /// </summary>
    public sealed class CameraOccluder : MonoBehaviour
    {
        /// <summary>
        /// Registry read by CameraOcclusionVisibility. Entries join in OnEnable and leave on
        /// disable or destroy, and destroyed entries are also pruned during ray tests.
        /// </summary>
        public static readonly List<CameraOccluder> Active = new List<CameraOccluder>();
        private static readonly int OcclusionFadeId = Shader.PropertyToID("_OcclusionFade");
        private Renderer targetRenderer;
        private MaterialPropertyBlock propertyBlock;
        private float visibility = 1f;
        private float requestedUntil;
        private bool supportsFade;
        /// <summary>
        /// True while this component has switched the renderer off, so that only its own change is
        /// undone.
        /// </summary>
        private bool disabledByOcclusion;
        /// <summary>
        /// Renderer enabled state captured in Awake; occlusion never enables a renderer that
        /// started disabled.
        /// </summary>
        private bool originallyEnabled;
        /// <summary>
        /// Bounds snapshot taken just before hiding, so ray tests keep using the last visible
        /// extents while the renderer is off.
        /// </summary>
        private Bounds hiddenBounds;
        public Bounds Bounds => targetRenderer == null ? default
            : disabledByOcclusion ? hiddenBounds : targetRenderer.bounds;
        public bool CanOcclude => targetRenderer != null && originallyEnabled && gameObject.activeInHierarchy;
        public float CurrentVisibility => visibility;
        public bool IsFading => Time.realtimeSinceStartup < requestedUntil;
        public bool SupportsDitherFade => supportsFade;
        public string MaterialDiagnostic => targetRenderer == null ? "renderer:null"
            : targetRenderer.sharedMaterial == null ? "material:null"
            : $"{targetRenderer.sharedMaterial.shader.name}:{targetRenderer.sharedMaterial.HasProperty(OcclusionFadeId)}";

        /// <summary>
        /// Includes inactive children, so renderers that are enabled later are already covered.
        /// </summary>
        public static void RegisterHierarchy(GameObject root)
        {
            if (root == null) return;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                TryAttach(renderer);
        }

        /// <summary>
        /// Attaches occlusion from conservative world bounds.
        /// </summary>
        public static CameraOccluder TryAttach(Renderer renderer,
            bool ignoreBounds = false)
        {
            // Particle and trail renderers are never attached. An existing occluder is returned as
            // is, so repeated registration is harmless.
            if (renderer == null || renderer is ParticleSystemRenderer
                || renderer is TrailRenderer) return null;
            var existing = renderer.GetComponent<CameraOccluder>();
            if (existing != null) return existing;
            var bounds = renderer.bounds;
            // Unless ignoreBounds is set, renderers whose top is below 1.05 or whose height is
            // under 0.32 are skipped; for example, a box spanning y 0.2 to 0.9 is rejected by its
            // top.
            if (!ignoreBounds
                && (bounds.max.y < 1.05f || bounds.size.y < 0.32f)) return null;
            return renderer.gameObject.AddComponent<CameraOccluder>();
        }

        private void Awake()
        {
            targetRenderer = GetComponent<Renderer>();
            propertyBlock = new MaterialPropertyBlock();
            if (targetRenderer != null) originallyEnabled = targetRenderer.enabled;
            RefreshMaterialSupport();
        }

        /// <summary>
        /// Fade support requires at least one material, with every material non-null and exposing
        /// _OcclusionFade. A single missing property sends the whole renderer down the
        /// enable/disable path.
        /// </summary>
        public void RefreshMaterialSupport()
        {
            if (targetRenderer == null) targetRenderer = GetComponent<Renderer>();
            supportsFade = targetRenderer != null
                && targetRenderer.sharedMaterials.Length > 0;
            if (!supportsFade) return;
            foreach (var material in targetRenderer.sharedMaterials)
                if (material == null || !material.HasProperty(OcclusionFadeId))
                { supportsFade = false; break; }
        }

        private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
        /// <summary>
        /// Each request extends the fade window to 0.09 seconds from now. Support is rechecked
        /// here, so materials swapped after Awake can switch to fading.
        /// </summary>
        public void RequestFade()
        {
            if (!supportsFade) RefreshMaterialSupport();
            requestedUntil = Time.realtimeSinceStartup + 0.09f;
        }

        private void Update()
        {
            if (targetRenderer == null) return;
            // At 5.5 per second, a full fade from 1 to 0.2 takes about 0.15 seconds, and recovery
            // at 3.8 per second takes about 0.21; reduced motion snaps straight to the target.
            float target = Time.realtimeSinceStartup < requestedUntil ? 0.2f : 1f;
            visibility = AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced
                ? target
                : Mathf.MoveTowards(visibility, target, Time.unscaledDeltaTime * (target < visibility ? 5.5f : 3.8f));
            if (supportsFade)
            {
                // If the materials gained fade support while the renderer was hidden, it is
                // switched back on before fading takes over.
                if (disabledByOcclusion)
                {
                    targetRenderer.enabled = originallyEnabled;
                    disabledByOcclusion = false;
                }
                propertyBlock ??= new MaterialPropertyBlock();
                // Reading the existing block first keeps any other per-renderer properties already
                // set on it.
                targetRenderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetFloat(OcclusionFadeId, visibility);
                targetRenderer.SetPropertyBlock(propertyBlock);
            }
            else
            {
                // Hiding starts once visibility drops below 0.55, about 0.08 seconds into a fade
                // at the 5.5 rate.
                bool hidden = visibility < 0.55f;
                bool desired = originallyEnabled && !hidden;
                if (!desired && targetRenderer.enabled) hiddenBounds = targetRenderer.bounds;
                if (targetRenderer.enabled != desired) targetRenderer.enabled = desired;
                disabledByOcclusion = hidden && originallyEnabled;
            }
        }

        /// <summary>
        /// Returns the renderer to its unfaded state: re-enabled if this component hid it, and the
        /// fade property reset to 1.
        /// </summary>
        private void Restore()
        {
            if (targetRenderer == null) return;
            if (disabledByOcclusion) targetRenderer.enabled = originallyEnabled;
            if (supportsFade)
            {
                propertyBlock ??= new MaterialPropertyBlock();
                targetRenderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetFloat(OcclusionFadeId, 1f);
                targetRenderer.SetPropertyBlock(propertyBlock);
            }
            disabledByOcclusion = false;
            visibility = 1f;
        }

        private void OnDisable() { Active.Remove(this); Restore(); }
        private void OnDestroy() { Active.Remove(this); }
    }

    public static class CameraOcclusionVisibility
    {
        private static readonly HashSet<CameraOccluder> frameFades = new HashSet<CameraOccluder>();
        private static readonly List<Vector3> protectedCharacterFocuses = new List<Vector3>();
        private static AscentGame game;
        private static EnemyVisual highlightedEnemy;
        public static int LastOccludedCharacters { get; private set; }
        public static int LastFadedOccluders { get; private set; }
        public static bool LastTargetOccluded { get; private set; }

        /// <summary>
        /// Once per camera rig: fade registered structure between camera and hero.
        /// </summary>
        public static void Refresh(Vector3 cameraPosition)
        {
            // Per-frame results are cleared first. frameFades is a set, so an occluder that blocks
            // several characters is counted once in LastFadedOccluders.
            frameFades.Clear();
            protectedCharacterFocuses.Clear();
            LastOccludedCharacters = 0;
            // Walks backwards so that removing destroyed visuals does not skip the next entry.
            for (int i = CharacterVisual.ActiveVisuals.Count - 1; i >= 0; i--)
            {
                var visual = CharacterVisual.ActiveVisuals[i];
                if (visual == null) { CharacterVisual.ActiveVisuals.RemoveAt(i); continue; }
                protectedCharacterFocuses.Add(visual.CenterVfxPosition);
                bool occluded = RefreshFocus(cameraPosition, visual.CenterVfxPosition);
                visual.SetVisibilityHighlight(occluded);
                if (occluded) LastOccludedCharacters++;
            }
            // The game is looked up once and cached, and looked up again only if the cached
            // reference becomes null.
            if (game == null) game = Object.FindFirstObjectByType<AscentGame>();
            EnemyAgent target = game != null && game.Player != null
                ? game.Player.PresentationTarget : null;
            var targetVisual = target != null && !target.IsDying
                ? target.GetComponent<EnemyVisual>() : null;
            // When the target changes, the previous enemy's highlight is cleared before the new
            // one is tested.
            if (highlightedEnemy != null && highlightedEnemy != targetVisual)
                highlightedEnemy.SetVisibilityHighlight(false);
            highlightedEnemy = targetVisual;
            LastTargetOccluded = highlightedEnemy != null
                && RefreshFocus(cameraPosition, highlightedEnemy.CenterVfxPosition);
            if (highlightedEnemy != null)
                highlightedEnemy.SetVisibilityHighlight(LastTargetOccluded);
            // Hands over the character focus points collected above along with the current
            // highlighted target.
            EnemyVisual.RefreshForegroundPriority(cameraPosition,
                protectedCharacterFocuses, highlightedEnemy);
            LastFadedOccluders = frameFades.Count;
        }

        /// <summary>
        /// Returns true when any occluder's box lies on the sight line and begins well short of the
        /// focus.
        /// </summary>
        private static bool RefreshFocus(Vector3 cameraPosition, Vector3 focus)
        {
            Vector3 toCharacter = focus - cameraPosition;
            float distance = toCharacter.magnitude;
            // Foci within 0.4 of the camera never count as occluded.
            if (distance <= 0.4f) return false;
            Ray ray = new Ray(cameraPosition, toCharacter / distance);
            bool occluded = false;
            for (int o = CameraOccluder.Active.Count - 1; o >= 0; o--)
            {
                var occluder = CameraOccluder.Active[o];
                if (occluder == null) { CameraOccluder.Active.RemoveAt(o); continue; }
                if (!occluder.CanOcclude) continue;
                var bounds = occluder.Bounds;
                // Expand grows the box size by 0.12, that is 0.06 per side, so near misses still
                // count.
                bounds.Expand(0.12f);
                // Boxes entered within 0.25 of the focus are ignored, so geometry at the character
                // itself is not faded. For example, at a distance of 10, an entry at 9.8 is
                // skipped and an entry at 9.7 fades.
                if (!bounds.IntersectRay(ray, out float enter) || enter >= distance - 0.25f)
                    continue;
                occluder.RequestFade();
                frameFades.Add(occluder);
                occluded = true;
            }
            return occluded;
        }
    }
}
