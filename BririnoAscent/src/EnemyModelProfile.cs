/*
 * Holds presentation data for an imported enemy model and makes no change to the enemy's root
 * transform. Data comes either from the serialized inspector fields or from the Configure methods
 * at creation time. ApplyPlacement copies the stored placement onto this transform, so Configure
 * must be called before it for new values to take effect. Most getters return their field
 * directly; the animator and center anchor fall back to a search and to this transform, and the
 * contact pose is exposed only after validation.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Presentation-only authored transform for an imported model.</summary>
    public sealed class EnemyModelProfile : MonoBehaviour
    {
        /// <summary>
        /// Placement relative to the parent. It is applied only by ApplyPlacement, and only
        /// Configure changes it in code.
        /// </summary>
        [SerializeField] private Vector3 localPosition;
        [SerializeField] private Vector3 localEulerAngles;
        /// <summary>
        /// Defaults to one so an unconfigured profile leaves the model at its imported size instead
        /// of collapsing it.
        /// </summary>
        [SerializeField] private Vector3 localScale = Vector3.one;
        [SerializeField] private EnemySurfaceType surfaceType = EnemySurfaceType.Automatic;
        /// <summary>
        /// May stay null; the Animator getter then searches this object and its children on every
        /// access.
        /// </summary>
        [SerializeField] private Animator animator;
        [Header("Optional presentation anchor")]
        [SerializeField] private Transform centerVfxAnchor;
        [SerializeField] private Transform attackOriginAnchor;
        [Header("Baked Chaser contact-pose presentation (Animator-local)")]
        [SerializeField] private RuntimeAnimatorController contactPoseController;
        [SerializeField] private AnimationClip contactPoseClip;
        /// <summary>
        /// The clip, controller, time, hash and both points are checked together by
        /// TryGetContactPose, and no single field is used on its own.
        /// </summary>
        [SerializeField] private float contactPoseTime;
        [SerializeField] private Vector3 contactPosePrimary;
        [SerializeField] private Vector3 contactPoseSecondary;
        [SerializeField] private string contactPoseSourceHash;
        [Header("Optional camera-near peripheral presentation")]
        [SerializeField] private Renderer[] nearLensPeripheralRenderers;
        [Header("Optional death presentation")]
        [SerializeField] private GameObject deathReplacementPrefab;
        /// <summary>
        /// The inspector keeps this at zero or more, and Configure clamps it the same way.
        /// </summary>
        [SerializeField, Min(0f)] private float deathDurationOverride;
        [Header("Optional boss phase presentation")]
        [SerializeField] private Transform bossCoreAnchor;
        [SerializeField] private Transform bossCrownAnchor;
        [SerializeField] private GameObject phaseTwoAttachmentPrefab;
        [SerializeField] private GameObject phaseThreeAttachmentPrefab;

        /// <summary>
        /// The fallback is not cached, so each access repeats the GetComponentInChildren search and
        /// can return null if no Animator exists.
        /// </summary>
        public Animator Animator => animator != null ? animator : GetComponentInChildren<Animator>();
        public EnemySurfaceType SurfaceType => surfaceType;
        /// <summary>Authored octagram/focus origin, falling back only for content without one.</summary>
        public Transform CenterVfxAnchor => centerVfxAnchor != null ? centerVfxAnchor : transform;
        /// <summary>Authored casting origin used by projectile-style telegraphs.</summary>
        public Transform AttackOriginAnchor => attackOriginAnchor;
        /// <summary>Expose only the exact clip/controller/time baked by the committed importer.</summary>
        public bool TryGetContactPose(Animator selectedAnimator, out Vector3 primary, out Vector3 secondary)
        {
            // The out values are assigned before validation, so callers receive the stored points
            // even when the method returns false.
            primary = contactPosePrimary; secondary = contactPoseSecondary;
            // All conditions must hold: the given animator runs the baked controller, the clip has
            // positive length, the hash is non-empty, and the time sits at 72% of the clip within
            // 0.001 of that ratio. For a 1.25 s clip the time must fall between 0.89875 and
            // 0.90125 s. Both points must also be finite and longer than 0.1, which is what a
            // squared magnitude above 0.01 means.
            return selectedAnimator != null && contactPoseController != null && contactPoseClip != null &&
                selectedAnimator.runtimeAnimatorController == contactPoseController && contactPoseClip.length > 0f &&
                !string.IsNullOrEmpty(contactPoseSourceHash) && Mathf.Abs(contactPoseTime / contactPoseClip.length - 0.72f) <= 0.001f &&
                IsFinite(primary) && IsFinite(secondary) && primary.sqrMagnitude > 0.01f && secondary.sqrMagnitude > 0.01f;
        }
        /// <summary>
        /// Checks each component for NaN and for infinity separately, so any bad axis makes the
        /// whole point fail.
        /// </summary>
        private static bool IsFinite(Vector3 point) => !float.IsNaN(point.x) && !float.IsInfinity(point.x) && !float.IsNaN(point.y) && !float.IsInfinity(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        /// <summary>A deliberately small, narrowly marked model-local set.</summary>
        public bool IsNearLensPeripheral(Renderer renderer)
        {
            // A null renderer or an unset array is never peripheral.
            if (renderer == null || nearLensPeripheralRenderers == null) return false;
            // Linear scan using Unity object equality, so only the listed renderer instances
            // match.
            foreach (Renderer candidate in nearLensPeripheralRenderers) if (candidate == renderer) return true;
            return false;
        }
        /// <summary>Optional defeat replacement root.</summary>
        public GameObject DeathReplacementPrefab => deathReplacementPrefab;
        /// <summary>Authored action duration when it differs from the safety transition duration.</summary>
        public float DeathDurationOverride => deathDurationOverride;
        /// <summary>Optional model-local boss anchors.</summary>
        public Transform BossCoreAnchor => bossCoreAnchor;
        public Transform BossCrownAnchor => bossCrownAnchor;
        public GameObject PhaseTwoAttachmentPrefab => phaseTwoAttachmentPrefab;
        public GameObject PhaseThreeAttachmentPrefab => phaseThreeAttachmentPrefab;

        /// <summary>
        /// Overwrites the local position, rotation and scale with the stored values; any runtime
        /// change to this transform made before the call is lost.
        /// </summary>
        public void ApplyPlacement()
        {
            transform.localPosition = localPosition;
            transform.localRotation = Quaternion.Euler(localEulerAngles);
            transform.localScale = localScale;
        }
        /// <summary>Creation-time presentation placement only; networked transform authority remains on the enemy root.</summary>
        public void Configure(Vector3 position, Vector3 eulerAngles, Vector3 scale, Animator selectedAnimator, EnemySurfaceType surface, float deathDuration = 0f)
        {
            localPosition = position;
            localEulerAngles = eulerAngles;
            localScale = scale;
            animator = selectedAnimator;
            surfaceType = surface;
            // Negative durations become 0, so -1 gives 0 and 1.5 stays 1.5.
            deathDurationOverride = Mathf.Max(0f, deathDuration);
        }
        /// <summary>
        /// The prefab parameters default to null, so a call with only the two anchors clears any
        /// phase attachments set earlier.
        /// </summary>
        public void ConfigureBoss(Transform coreAnchor, Transform crownAnchor, GameObject phaseTwoPrefab = null, GameObject phaseThreePrefab = null)
        {
            bossCoreAnchor = coreAnchor;
            bossCrownAnchor = crownAnchor;
            phaseTwoAttachmentPrefab = phaseTwoPrefab;
            phaseThreeAttachmentPrefab = phaseThreePrefab;
        }
        /// <summary>Optional model-local octagram/focus origin; omission falls back to the model pivot.</summary>
        public void ConfigurePresentationAnchor(Transform centerAnchor) => centerVfxAnchor = centerAnchor;
        /// <summary>Optional model-local casting origin.</summary>
        public void ConfigureAttackOriginAnchor(Transform attackAnchor) => attackOriginAnchor = attackAnchor;
        /// <summary>Optional presentation-only selection of narrow near-camera peripheral renderers.</summary>
        public void ConfigureNearLensPeripheralRenderers(params Renderer[] selectedRenderers) => nearLensPeripheralRenderers = selectedRenderers;
    }
}
