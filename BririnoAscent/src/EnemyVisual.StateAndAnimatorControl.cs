/*
 * Records the original material values of every renderer under an enemy model and drives its
 * Animator through setters that check for each parameter first. CaptureMaterials walks the model's
 * child renderers, inactive ones included. For each it notes which color, emission, rim and fade
 * properties the shared material exposes, their starting values, and whether the renderer belongs
 * to the boss core or weak-point shell. Action timing turns windup and recovery durations into the
 * ActionSpeed and ImpactNormalizedTime floats. PlaySynchronizedAction jumps a state to a pose
 * aligned with the contact and freezes the animator until ReleaseSynchronizedStartHold restores
 * the saved speed.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "EnemyVisual.Update");
        private static readonly List<EnemyVisual> ActiveVisuals = new List<EnemyVisual>();
        /// <summary>
        /// Read once when the type initializes; the flag counts as set if it appears anywhere in
        /// the process command line, and changing the arguments later has no effect.
        /// </summary>
        private static readonly bool DevelopmentLegacyNearSpecialistForeground =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentWardLegacyForeground") >= 0;
        /// <summary>
        /// Same command-line lookup as above, evaluated once for this separate flag.
        /// </summary>
        private static readonly bool DevelopmentLegacyForegroundSkipsHidden =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLegacyForegroundSkipsHidden") >= 0;
        /// <summary>
        /// Shader property IDs are resolved once here so material queries and property block writes
        /// avoid hashing the name strings on every call.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int RimStrengthId = Shader.PropertyToID("_RimStrength");
        private static readonly int RimPowerId = Shader.PropertyToID("_RimPower");
        private static readonly int SurfaceHighlightCompressionId = Shader.PropertyToID("_SurfaceHighlightCompression");
        private static readonly int OcclusionFadeId = Shader.PropertyToID("_OcclusionFade");
        private static readonly int NearCameraFadeStartId = Shader.PropertyToID("_NearCameraFadeStart");

        public static string DevelopmentForegroundPriorityProbeDetail { get; private set; } = "none";

        /// <summary>
        /// A snapshot of one renderer taken at capture time. The readonly fields keep the
        /// material's original values and capabilities, while the settable fields (foreground
        /// disabling, near-camera fade start, warning visibilities) hold state that changes after
        /// capture.
        /// </summary>
        private sealed class RendererState
        {
            public readonly Renderer Renderer;
            public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
            public readonly bool UsesPaletteSurface;
            public readonly bool ToonRim;
            /// <summary>
            /// CaptureMaterials stores 0 here when the material has neither _BaseColor nor _Color,
            /// and BaseColor is then white.
            /// </summary>
            public readonly int ColorProperty;
            public readonly Color BaseColor;
            public readonly bool HasEmission;
            public readonly Color BaseEmission;
            public readonly bool HasRim;
            public readonly float BaseRimStrength;
            public readonly bool HasOcclusionFade;
            public readonly bool HasNearCameraFade;
            public readonly bool NearLensPeripheral;
            public readonly bool OriginallyEnabled;
            public bool DisabledByForeground;
            public readonly ShadowCastingMode OriginalShadowCastingMode;
            public float NearCameraFadeStart;
            public readonly bool IsBossCore;
            public readonly bool IsBossShell;
            /// <summary>
            /// Instance ID of the shared material, so every renderer using the same material asset
            /// gets the same value.
            /// </summary>
            public readonly int SharedMaterialId;
            public float WarningBodyVisibility = 1f;
            public float WarningPeripheralVisibility = 1f;

            public RendererState(
                Renderer renderer,
                int colorProperty,
                Color baseColor,
                bool hasEmission,
                Color baseEmission,
                bool hasRim,
                float baseRimStrength,
                bool hasOcclusionFade,
                bool hasNearCameraFade,
                bool nearLensPeripheral,
                bool isBossCore,
                bool isBossShell,
                int sharedMaterialId)
            {
                Renderer = renderer;
                ColorProperty = colorProperty;
                BaseColor = baseColor;
                HasEmission = hasEmission;
                BaseEmission = baseEmission;
                HasRim = hasRim;
                BaseRimStrength = baseRimStrength;
                HasOcclusionFade = hasOcclusionFade;
                HasNearCameraFade = hasNearCameraFade;
                NearLensPeripheral = nearLensPeripheral;
                // The enabled flag and shadow mode are read when the state is built; a null
                // renderer counts as disabled with shadows off.
                OriginallyEnabled = renderer != null && renderer.enabled;
                OriginalShadowCastingMode = renderer != null ? renderer.shadowCastingMode : ShadowCastingMode.Off;
                IsBossCore = isBossCore;
                IsBossShell = isBossShell;
                SharedMaterialId = sharedMaterialId;
                // Exact, case-sensitive match on the shader name; a renamed or variant shader
                // fails this check.
                UsesPaletteSurface = renderer != null
                    && renderer.sharedMaterial != null
                    && renderer.sharedMaterial.shader.name == "Ascent/Enemy Palette Surface";
                // Keys off _RimPower, unlike HasRim, which checks _RimStrength, so a material can
                // have one flag set without the other.
                ToonRim = renderer != null
                    && renderer.sharedMaterial != null
                    && renderer.sharedMaterial.HasProperty(RimPowerId);
            }
        }

        /// <summary>
        /// The closed and open endpoint poses for one boss shell plate transform, kept as fixed
        /// values.
        /// </summary>
        private sealed class BossShellPlateState
        {
            public readonly Transform Transform;
            public readonly Vector3 ClosedPosition;
            public readonly Vector3 OpenPosition;
            public readonly Quaternion ClosedRotation;
            public readonly Quaternion OpenRotation;

            public BossShellPlateState(
                Transform transform,
                Vector3 closedPosition,
                Vector3 openPosition,
                Quaternion closedRotation,
                Quaternion openRotation)
            {
                Transform = transform;
                ClosedPosition = closedPosition;
                OpenPosition = openPosition;
                ClosedRotation = closedRotation;
                OpenRotation = openRotation;
            }
        }

        /// <summary>
        /// A boss core shard's transform with its direction and its original rotation and scale.
        /// </summary>
        private sealed class BossCoreShardState
        {
            public readonly Transform Transform;
            public readonly Vector3 Direction;
            public readonly Quaternion BaseRotation;
            public readonly Vector3 BaseScale;

            public BossCoreShardState(Transform transform, Vector3 direction, Quaternion baseRotation, Vector3 baseScale)
            {
                Transform = transform;
                Direction = direction;
                BaseRotation = baseRotation;
                BaseScale = baseScale;
            }
        }

        private readonly List<RendererState> renderers = new List<RendererState>();
        private float animatorResumeSpeed = 1f;
        private float foregroundVisibility = 1f;
        /// <summary>
        /// Starts equal to arrivalDuration, 0.34 s, so a new visual begins with its whole arrival
        /// period left.
        /// </summary>
        private float arrivalRemaining = 0.34f;
        private float arrivalDuration = 0.34f;
        private float attackWindupDuration = 0.3f;
        private float attackRecoveryDuration = 0.16f;
        private float skillWindupDuration = 0.72f;
        private float skillRecoveryDuration = 0.22f;
        private float hitDuration = 0.16f;
        private int bossPhase = 1;
        /// <summary>
        /// -1 marks that no attack has started; the skill and synchronized start frames below use
        /// the same convention.
        /// </summary>
        private int attackStartFrame = -1;
        private int skillStartFrame = -1;
        private int synchronizedStartFrame = -1;
        private float synchronizedResumeSpeed = 1f;

        internal int DevelopmentContactEventFrame { get; private set; } = -1;
        internal int DevelopmentBoundedCullingStartFrame { get; private set; } = -1;
        internal int DevelopmentBoundedCullingEndFrame { get; private set; } = -1;
        private int developmentContactTraceFrame = -1;
        private readonly List<(Transform Node, Vector3 Position, Quaternion Rotation, Vector3 Scale)> developmentContactTracePose =
            new List<(Transform Node, Vector3 Position, Quaternion Rotation, Vector3 Scale)>();
        private readonly List<(AuthoredCombatVfx effect, int instanceId)> developmentFollowingTrails =
            new List<(AuthoredCombatVfx effect, int instanceId)>();
        internal bool DevelopmentTrailFollowPassed { get; private set; } = true;
        private readonly List<(AuthoredCombatVfx effect, int instanceId)> developmentContactRelocationEffects =
            new List<(AuthoredCombatVfx effect, int instanceId)>();
        private int developmentLateContactQueuedFrame = -1;
        internal int DevelopmentLateContactFrame { get; private set; } = -1;
        private bool runeChargeResolved = true;
        private bool developmentNearLensCoverageEnabled = true;
        private bool developmentNearLensPeripheralFadeEnabled = true;
        private bool developmentNearCameraFadeEnabled = true;
        private bool developmentVaultWarningBodyFadeEnabled = true;
        private bool developmentVaultWarningPeripheralFadeEnabled = true;
        private float developmentWardenBodyVisibility = 1f;
        private readonly List<Transform> orbitRoots = new List<Transform>();
        private readonly List<BossShellPlateState> bossShellPlates = new List<BossShellPlateState>();
        private readonly List<LineRenderer> bossCoreCracks = new List<LineRenderer>();
        private readonly List<Renderer> bossCoreBodyRenderers = new List<Renderer>();
        private readonly List<BossCoreShardState> bossCoreShards = new List<BossCoreShardState>();
        private Vector3 localHitDirection = Vector3.back;
        private float deathVisibility = 1f;
        private Vector3 deathWorldDirection = Vector3.back;
        private Vector3 localDeathDirection = Vector3.back;
        private EnemySurfaceType deathSurface = EnemySurfaceType.Rift;
        private Vector2 bossShellHitDirection = Vector2.up;
        private readonly float[] bossRuneReactionDiameters = new float[3];
        private readonly float[] bossRuneReactionLineWidths = new float[3];
        private readonly float[] bossRuneReactionLodScales = new float[3];
        private Vector3 bossRuneSurfaceDirection = Vector3.forward;

        private void CaptureMaterials()
        {
            // Passing true includes renderers on inactive objects. Renderers without a shared
            // material are skipped, so the renderers list can be shorter than the number of child
            // renderers.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var material = renderer.sharedMaterial;
                if (material == null)
                    continue;

                // _BaseColor wins over _Color. A material exposing both records BaseColorId, and
                // one exposing neither records 0.
                var property = material.HasProperty(BaseColorId) ? BaseColorId : material.HasProperty(ColorId) ? ColorId : 0;
                var hasEmission = material.HasProperty(EmissionColorId);
                // Enabling the keyword on the shared material changes the asset itself, so every
                // renderer using that material gets emission enabled, not just this enemy.
                if (agent != null && agent.IsBoss && hasEmission)
                    material.EnableKeyword("_EMISSION");
                // A renderer counts as core or shell if it sits on that transform or on any of its
                // descendants.
                var isBossCore = bossCore != null
                    && (renderer.transform == bossCore || renderer.transform.IsChildOf(bossCore));
                var isBossShell = bossWeakPointShell != null
                    && (renderer.transform == bossWeakPointShell
                        || renderer.transform.IsChildOf(bossWeakPointShell));
                var hasRim = material.HasProperty(RimStrengthId);
                var hasOcclusionFade = material.HasProperty(OcclusionFadeId);
                // Baseline colors and rim strength are read from the shared material at this
                // moment; later changes to the material are not reflected in the stored state.
                renderers.Add(new RendererState(
                    renderer,
                    property,
                    property == 0 ? Color.white : material.GetColor(property),
                    hasEmission,
                    hasEmission ? material.GetColor(EmissionColorId) : Color.black,
                    hasRim,
                    hasRim ? material.GetFloat(RimStrengthId) : 0f,
                    hasOcclusionFade,
                    material.HasProperty(NearCameraFadeStartId),
                    modelProfile != null && modelProfile.IsNearLensPeripheral(renderer),
                    isBossCore,
                    isBossShell,
                    material.GetInstanceID()));
            }
        }

        /// <summary>
        /// With a 0.05 floor on both divisors, the ratios stay finite. Example: baseline 0.3,
        /// windup 0.3 and recovery 0.16 give ActionSpeed 1 and ImpactNormalizedTime 0.3 / 0.46 ≈
        /// 0.652. Doubling the windup to 0.6 halves ActionSpeed to 0.5.
        /// </summary>
        private void ConfigureActionTiming(float baseline, float windup, float recovery)
        {
            SetFloat("ActionSpeed", baseline / Mathf.Max(0.05f, windup));
            SetFloat("ImpactNormalizedTime", windup / Mathf.Max(0.05f, windup + recovery));
        }

        // Fixed-tick contact can interleave with the frame-rate animation step:
        // use the authored normalized impact instead of "elapsed from zero,"
        // including a same-frame contact that happens before this object's
        // Animator has first ticked.
        private void PlaySynchronizedAction(
            string state,
            float contactNormalizedTime,
            float elapsed,
            float impactDelay)
        {
            // Without an animator the fallback Trigger also finds no parameter, so the call does
            // nothing.
            if (animator == null)
            {
                Trigger(state);
                return;
            }

            // Looks up the full path on layer 0. If the controller has no such state, the action
            // falls back to an ordinary trigger.
            var hash = Animator.StringToHash("Base Layer." + state);
            if (!animator.HasState(0, hash))
            {
                Trigger(state);
                return;
            }

            // Clears a pending trigger with the same name so it cannot start the state again after
            // the direct Play.
            ResetTrigger(state);
            // Scales the authored contact time by how far through the impact delay this contact
            // arrives. Example: contact 0.6, elapsed 0.15 and delay 0.3 give 0.3; an elapsed value
            // at or past the delay clamps to the full 0.6.
            var playbackTime = contactNormalizedTime
                * Mathf.Clamp01(elapsed / Mathf.Max(0.05f, impactDelay));
            animator.Play(hash, 0, Mathf.Max(0f, playbackTime));
            // A zero-time update applies the chosen pose immediately without advancing the clip.
            animator.Update(0f);
            // The resume speed is captured only on the first hold. A second call while held would
            // otherwise save the 0 set below, and when presentation is paused the live speed is
            // already 0, so the stored resume speed is used instead.
            if (!synchronizedStartHeld)
                synchronizedResumeSpeed = presentationPaused ? animatorResumeSpeed : animator.speed;
            synchronizedStartHeld = true;
            synchronizedStartFrame = Time.frameCount;
            // Defer motion until the next ordinary presentation tick. This
            // keeps independent avatars responsive during a fixed-step catch-up
            // while still holding all of them on this snapshot's impact pose.
            animator.speed = 0f;
        }

        /// <summary>
        /// Does nothing unless a hold is active. If presentation is paused at release time the
        /// animator stays at 0 rather than resuming.
        /// </summary>
        private void ReleaseSynchronizedStartHold()
        {
            if (!synchronizedStartHeld)
                return;

            synchronizedStartHeld = false;
            if (animator != null)
                animator.speed = presentationPaused ? 0f : synchronizedResumeSpeed;
        }

        /// <summary>
        /// Returns an envelope that eases from 0 up to 1 over the windup with a sine and back down
        /// to 0 over the recovery with a cosine. Example with windup 0.3 and recovery 0.16:
        /// remaining 0.31 gives elapsed 0.15 and sin(45°) ≈ 0.707; remaining 0.08 is halfway
        /// through recovery, cos(45°) ≈ 0.707. A remaining value above the total clamps to 0.
        /// </summary>
        private static float ActionPhase(float remaining, float windup, float recovery)
        {
            if (remaining <= 0f)
                return 0f;

            var elapsed = windup + recovery - remaining;
            if (elapsed <= windup)
                return Mathf.Sin(Mathf.Clamp01(elapsed / Mathf.Max(0.01f, windup)) * Mathf.PI * 0.5f);

            return Mathf.Cos(Mathf.Clamp01((elapsed - windup) / Mathf.Max(0.01f, recovery)) * Mathf.PI * 0.5f);
        }

        /// <summary>
        /// Returns false when the animator is null or lacks a trigger of that name, so callers can
        /// tell whether anything fired.
        /// </summary>
        private bool Trigger(string parameter)
        {
            if (!HasParameter(parameter, AnimatorControllerParameterType.Trigger))
                return false;

            animator.SetTrigger(parameter);
            return true;
        }

        private void ResetTrigger(string parameter)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Trigger))
                animator.ResetTrigger(parameter);
        }

        private void SetBool(string parameter, bool value)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Bool))
                animator.SetBool(parameter, value);
        }

        private void SetFloat(string parameter, float value)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Float))
                animator.SetFloat(parameter, value);
        }

        private void SetInteger(string parameter, int value)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Int))
                animator.SetInteger(parameter, value);
        }

        /// <summary>
        /// Scans every parameter on each call and requires both the name and the type to match, so
        /// a same-named parameter of another type counts as missing.
        /// </summary>
        private bool HasParameter(string parameter, AnimatorControllerParameterType type)
        {
            if (animator == null)
                return false;

            foreach (var candidate in animator.parameters)
                if (candidate.name == parameter && candidate.type == type)
                    return true;

            return false;
        }
    }
}
