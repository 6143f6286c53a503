/*
 * Exposes read-only foreground-fade, boss weak-point, core-shatter and Rift Warden phase state for
 * this enemy visual, and runs the per-visual occlusion tests that decide which enemies are
 * attenuated. OnEnable and OnDisable keep the static ActiveVisuals registry current, and OnDisable
 * also resets every renderer that foreground handling changed. RefreshForegroundPriority walks
 * that registry, sets near-lens and warning flags per visual, and ends in SetForegroundAttenuated,
 * which counts off-to-on transitions. The boss rune and recovery methods validate their input,
 * start timed presentations and update counters. The development setters and the probe drive the
 * same fade state through ApplyFlash and report what they observe.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// True only when a model exists, has at least one renderer (inactive children included),
        /// and every one of those renderers sits on layer 29; a model without renderers counts as
        /// not ready.
        /// </summary>
        public bool CombatLightingLayerReady
        {
            get
            {
                if (model == null)
                    return false;
                Renderer[] parts = model.GetComponentsInChildren<Renderer>(true);
                if (parts.Length == 0)
                    return false;
                foreach (Renderer part in parts)
                {
                    if (part.gameObject.layer != 29)
                        return false;
                }
                return true;
            }
        }

        public static bool HeroIntroEnemiesHidden
        {
            get { return heroIntroEnemiesHidden; }
        }

        /// <summary>
        /// Counts registered visuals whose own heroIntroHidden flag is set and skips null registry
        /// entries, so it can differ from the static flag while visuals are still catching up.
        /// </summary>
        public static int HeroIntroHiddenVisualCount
        {
            get
            {
                int hidden = 0;
                foreach (EnemyVisual visual in ActiveVisuals)
                    if (visual != null && visual.heroIntroHidden)
                        hidden++;
                return hidden;
            }
        }

        public bool TargetPriorityHighlighted
        {
            get { return targetPriorityHighlighted; }
        }

        public bool ForegroundAttenuated
        {
            get { return foregroundAttenuated; }
        }

        public float ForegroundVisibility
        {
            get { return foregroundVisibility; }
        }

        /// <summary>
        /// Renderers that were enabled when recorded; OccludesAny returns false when this is zero,
        /// and the development probe skips such visuals.
        /// </summary>
        public int ForegroundPriorityRendererCount
        {
            get
            {
                int priorityRenderers = 0;
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.OriginallyEnabled)
                        priorityRenderers++;
                return priorityRenderers;
            }
        }

        /// <summary>
        /// Renderers that foreground handling has switched off outright, as opposed to ones that
        /// can be faded through a property block.
        /// </summary>
        public int ForegroundFallbackHiddenRendererCount
        {
            get
            {
                int hidden = 0;
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.DisabledByForeground)
                        hidden++;
                return hidden;
            }
        }

        /// <summary>
        /// Renderers that carry an occlusion fade property, whether or not they are faded right
        /// now.
        /// </summary>
        public int ForegroundDitherRendererCount
        {
            get
            {
                int fading = 0;
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.HasOcclusionFade)
                        fading++;
                return fading;
            }
        }

        /// <summary>
        /// Counted only while nearLensSpecialistFade is set; it tests the camera position stored by
        /// the last RefreshForegroundPriority against each fadeable renderer's world bounds.
        /// </summary>
        public int ForegroundCameraInsideRendererCount
        {
            get
            {
                int inside = 0;
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.HasOcclusionFade && nearLensSpecialistFade &&
                        state.Renderer.bounds.Contains(nearLensCameraPosition))
                        inside++;
                return inside;
            }
        }

        /// <summary>
        /// Each development setter stores its flag and then calls ApplyFlash straight away; none of
        /// them does anything else.
        /// </summary>
        public void DevelopmentSetNearLensCoverage(bool enabled)
        {
            developmentNearLensCoverageEnabled = enabled;
            ApplyFlash();
        }

        public void DevelopmentSetNearLensPeripheralFade(bool enabled)
        {
            developmentNearLensPeripheralFadeEnabled = enabled;
            ApplyFlash();
        }

        public void DevelopmentSetNearCameraFade(bool enabled)
        {
            developmentNearCameraFadeEnabled = enabled;
            ApplyFlash();
        }

        public void DevelopmentSetVaultWarningBodyFade(bool enabled)
        {
            developmentVaultWarningBodyFadeEnabled = enabled;
            ApplyFlash();
        }

        public void DevelopmentSetVaultWarningPeripheralFade(bool enabled)
        {
            developmentVaultWarningPeripheralFadeEnabled = enabled;
            ApplyFlash();
        }

        /// <summary>
        /// Boss core and shell renderers, and renderers without occlusion fade, are rejected first,
        /// so a core renderer carrying one of these names is never counted as body.
        /// </summary>
        static bool IsWardenForegroundBody(RendererState state)
        {
            if (state.Renderer == null || state.IsBossCore || state.IsBossShell ||
                !state.HasOcclusionFade)
                return false;
            string name = state.Renderer.name;
            return name == "Warden Mantle" || name == "Warden Torso" ||
                   name == "Warden Breastplate" || name == "Warden Split Mantle";
        }

        /// <summary>
        /// Rift Warden only. The visibility is clamped to 0..1 (1.4 becomes 1), stored, and
        /// ApplyFlash runs. Each warden body surface must then hold that value in its OcclusionFade
        /// property and each boss core or shell surface must hold 1, both within 0.001. On an early
        /// false, surfaceCount holds only the surfaces counted so far.
        /// </summary>
        public bool DevelopmentSetWardenForegroundBodyVisibility(float visibility,
            out int surfaceCount)
        {
            surfaceCount = 0;
            if (agent == null || agent.Archetype != EnemyArchetype.RiftWarden)
                return false;
            developmentWardenBodyVisibility = Mathf.Clamp01(visibility);
            ApplyFlash();
            int bossSurfaceCount = 0;
            foreach (RendererState state in renderers)
            {
                if (IsWardenForegroundBody(state))
                {
                    surfaceCount++;
                    if (Mathf.Abs(state.Block.GetFloat(OcclusionFadeId) -
                                  developmentWardenBodyVisibility) > 0.001f)
                        return false;
                }
                // Boss core and shell surfaces must stay fully visible, and must have occlusion
                // fade at all, while the body is faded.
                if (!state.IsBossCore && !state.IsBossShell)
                    continue;
                bossSurfaceCount++;
                if (!state.HasOcclusionFade ||
                    Mathf.Abs(state.Block.GetFloat(OcclusionFadeId) - 1f) > 0.001f)
                    return false;
            }
            // Exactly six body surfaces are required; with only four accepted names, some names
            // must repeat across renderers.
            return surfaceCount == 6 && bossSurfaceCount > 0;
        }

        /// <summary>
        /// Reads the first renderer named "Demon"; -1 means no such renderer is tracked.
        /// </summary>
        public float DevelopmentVaultWarningBodyVisibility
        {
            get
            {
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.Renderer.name == "Demon")
                        return state.WarningBodyVisibility;
                return -1f;
            }
        }

        /// <summary>
        /// Reads the first renderer flagged NearLensPeripheral; -1 means none is tracked.
        /// </summary>
        public float DevelopmentVaultWarningPeripheralVisibility
        {
            get
            {
                foreach (RendererState state in renderers)
                    if (state.NearLensPeripheral)
                        return state.WarningPeripheralVisibility;
                return -1f;
            }
        }

        /// <summary>
        /// Includes fadeable renderers whose shadows were already off in their recorded original
        /// mode.
        /// </summary>
        public int ForegroundShadowDisabledRendererCount
        {
            get
            {
                int disabled = 0;
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.HasOcclusionFade &&
                        state.Renderer.shadowCastingMode == ShadowCastingMode.Off)
                        disabled++;
                return disabled;
            }
        }

        /// <summary>
        /// Narrower than the count above: only fadeable renderers whose recorded original mode cast
        /// shadows but whose current mode is off.
        /// </summary>
        public int ForegroundShadowSuppressedRendererCount
        {
            get
            {
                int suppressed = 0;
                foreach (RendererState state in renderers)
                    if (state.Renderer != null && state.HasOcclusionFade &&
                        state.OriginalShadowCastingMode != ShadowCastingMode.Off &&
                        state.Renderer.shadowCastingMode == ShadowCastingMode.Off)
                        suppressed++;
                return suppressed;
            }
        }

        /// <summary>
        /// Static counter raised only by SetForegroundAttenuated on a false-to-true change; nothing
        /// here resets it.
        /// </summary>
        public static int ForegroundPriorityApplications { get; private set; }

        public static int ForegroundPriorityActiveCount
        {
            get
            {
                int active = 0;
                foreach (EnemyVisual visual in ActiveVisuals)
                    if (visual != null && visual.foregroundAttenuated)
                        active++;
                return active;
            }
        }

        /// <summary>
        /// Every other weak-point and shatter property builds on this one, so a missing ring,
        /// prongs, shell or core, fewer than 6 shell plates or fewer than 3 cracks makes them all
        /// false.
        /// </summary>
        public bool BossWeakPointPresentationReady
        {
            get
            {
                return agent != null && agent.IsBoss && bossCore != null &&
                       bossWeakPointRing != null && bossWeakPointProngs != null &&
                       bossWeakPointShell != null && bossShellPlates.Count >= 6 &&
                       bossCoreCracks.Count >= 3;
            }
        }

        public bool BossWeakPointPresentationActive
        {
            get
            {
                return BossWeakPointPresentationReady && weakPointRemaining > 0f &&
                       bossWeakPointRing.gameObject.activeSelf && bossWeakPointProngs.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// Open needs a shell blend of at least 0.75 and closed at most 0.05, so a blend such as
        /// 0.4 reports neither.
        /// </summary>
        public bool BossWeakPointShellOpen
        {
            get
            {
                return BossWeakPointPresentationReady && weakPointRemaining > 0f &&
                       bossWeakPointShellBlend >= 0.75f;
            }
        }

        public bool BossWeakPointShellClosed
        {
            get
            {
                return BossWeakPointPresentationReady && weakPointRemaining <= 0f &&
                       bossWeakPointShellBlend <= 0.05f;
            }
        }

        /// <summary>
        /// Indexing crack 0 is in range because this is reached only after the shell-open check,
        /// which requires the presentation to be ready and therefore at least 3 cracks.
        /// </summary>
        public bool BossWeakPointDamagePresentationActive
        {
            get
            {
                return BossWeakPointShellOpen && bossShellHitRemaining > 0f &&
                       bossCoreCrackStage > 0 && bossCoreCracks[0].gameObject.activeSelf;
            }
        }

        public int BossCoreCrackStage
        {
            get { return bossCoreCrackStage; }
        }

        /// <summary>
        /// At least 8 shards and one core body renderer are required, which is what makes the [0]
        /// lookups in the two properties below safe; &amp;&amp; stops before indexing when this is
        /// false.
        /// </summary>
        public bool BossCoreShatterReady
        {
            get { return BossWeakPointPresentationReady && bossCoreBodyRenderers.Count > 0 && bossCoreShards.Count >= 8; }
        }

        public bool BossCoreShatterActive
        {
            get { return BossCoreShatterReady && bossCoreShattered && !bossCoreReforming && bossCoreShards[0].Transform.gameObject.activeSelf; }
        }

        /// <summary>
        /// Reformed means neither shattered nor reforming, the first core body renderer enabled and
        /// the first shard hidden.
        /// </summary>
        public bool BossCoreReformed
        {
            get { return BossCoreShatterReady && !bossCoreShattered && !bossCoreReforming && bossCoreBodyRenderers[0].enabled && !bossCoreShards[0].Transform.gameObject.activeSelf; }
        }

        /// <summary>
        /// Sums renderers, inactive ones included, under the phase two and phase three visuals; a
        /// missing visual adds 0.
        /// </summary>
        public int RiftWardenPhaseVisualParts
        {
            get
            {
                return (phaseTwoVisual == null ? 0 : phaseTwoVisual.GetComponentsInChildren<Renderer>(true).Length) +
                       (phaseThreeVisual == null ? 0 : phaseThreeVisual.GetComponentsInChildren<Renderer>(true).Length);
            }
        }

        /// <summary>
        /// Requires the warden to be in boss phase 3 with both phase visuals present and at least
        /// 14 renderers between them.
        /// </summary>
        public bool RiftWardenPhaseTransformationReady
        {
            get
            {
                return agent != null && agent.Archetype == EnemyArchetype.RiftWarden && bossPhase == 3 &&
                       phaseTwoVisual != null && phaseThreeVisual != null && RiftWardenPhaseVisualParts >= 14;
            }
        }

        public bool RiftWardenPhaseTransitionActive
        {
            get
            {
                return agent != null && agent.Archetype == EnemyArchetype.RiftWarden &&
                       phaseTransitionRemaining > 0f;
            }
        }

        /// <summary>
        /// The phase three visual's local x scale is read directly as its reveal amount; 0 when the
        /// visual is absent.
        /// </summary>
        public float RiftWardenPhaseThreeReveal
        {
            get
            {
                return phaseThreeVisual != null ? phaseThreeVisual.localScale.x : 0f;
            }
        }

        public bool RiftWardenArrivalActive
        {
            get
            {
                return agent != null && agent.IsBoss && agent.Archetype == EnemyArchetype.RiftWarden &&
                       arrivalRemaining > 0f;
            }
        }

        /// <summary>
        /// Outside arrival this is 1. During arrival, progress runs 0 to 1 as arrivalRemaining
        /// falls, the reveal stays 0 until progress 0.38 and then eases to 1. Example: remaining
        /// 0.31 of duration 1 gives progress 0.69, InverseLerp gives (0.69-0.38)/0.62 = 0.5, and
        /// SmoothStep of 0.5 is 0.5.
        /// </summary>
        public float RiftWardenArrivalReveal
        {
            get
            {
                if (!RiftWardenArrivalActive)
                    return 1f;
                float progress = 1f - arrivalRemaining / arrivalDuration;
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, progress));
            }
        }

        /// <summary>
        /// The warden variant needs 8 shell plates, stricter than the 6 in the base check.
        /// </summary>
        public bool RiftWardenWeakPointPresentationReady
        {
            get
            {
                return agent != null && agent.Archetype == EnemyArchetype.RiftWarden &&
                       BossWeakPointPresentationReady && bossShellPlates.Count >= 8;
            }
        }

        public int BossWeakPointShellPlateCount
        {
            get { return bossShellPlates.Count; }
        }

        /// <summary>
        /// The warden prism shatter needs 12 shards, stricter than the 8 in the base check.
        /// </summary>
        public bool RiftWardenPrismShatterReady
        {
            get
            {
                return agent != null && agent.Archetype == EnemyArchetype.RiftWarden &&
                       BossCoreShatterReady && bossCoreShards.Count >= 12;
            }
        }

        public int BossCoreShardCount
        {
            get { return bossCoreShards.Count; }
        }

        /// <summary>
        /// Bit i is set when reaction slot i has recorded a positive diameter; diameters {12, 0, 5}
        /// give 0b101 = 5.
        /// </summary>
        public int BossRuneReactionReadabilityMask
        {
            get
            {
                int mask = 0;
                for (int i = 0; i < bossRuneReactionDiameters.Length; i++)
                    if (bossRuneReactionDiameters[i] > 0f)
                        mask |= 1 << i;
                return mask;
            }
        }

        /// <summary>
        /// Smallest recorded positive value across reactions, or 0 when nothing has been recorded.
        /// </summary>
        public float MinimumBossRuneReactionScreenDiameter
        {
            get { return MinimumPositive(bossRuneReactionDiameters); }
        }

        public float MinimumBossRuneReactionLineWidth
        {
            get { return MinimumPositive(bossRuneReactionLineWidths); }
        }

        /// <summary>
        /// Only slots 0 to 2 are read; any later slot in the array is ignored.
        /// </summary>
        public float MaximumBossRuneReactionLodScale
        {
            get
            {
                return Mathf.Max(bossRuneReactionLodScales[0],
                    Mathf.Max(bossRuneReactionLodScales[1], bossRuneReactionLodScales[2]));
            }
        }

        /// <summary>
        /// These counters and maxima are written by PresentBossRuneSurfaceReaction and are not
        /// reset in this part of the class.
        /// </summary>
        public int BossRuneSurfacePresentations { get; private set; }

        public int BossRuneSurfaceReactionMask { get; private set; }

        public int BossRuneSurfaceCoreRendererResponses { get; private set; }

        public int BossRuneSurfaceShellRendererResponses { get; private set; }

        public float MaximumBossRuneSurfaceEmissionBoost { get; private set; }

        public float MaximumBossRuneSurfaceRimBoost { get; private set; }

        public float LastBossRuneSurfacePresentationAge { get; private set; }

        public float MaximumBossRuneSurfacePresentationAge { get; private set; }

        /// <summary>
        /// Renderers that are gone are skipped, but any live renderer whose shared material is null
        /// or has an instance ID other than the recorded SharedMaterialId makes this false.
        /// </summary>
        public bool BossRuneSurfaceSharedMaterialsStable
        {
            get
            {
                foreach (RendererState state in renderers)
                {
                    if (state.Renderer == null)
                        continue;
                    Material material = state.Renderer.sharedMaterial;
                    if (material == null || material.GetInstanceID() != state.SharedMaterialId)
                        return false;
                }
                return true;
            }
        }

        public bool BossRecoveryPacingActive
        {
            get { return bossRecoveryPacingActive; }
        }

        /// <summary>
        /// Written by PresentBossRecoveryPacing: pause and resume calls are counted apart, and the
        /// prism figure keeps the largest responsive renderer count seen.
        /// </summary>
        public int BossRecoveryPacingPresentations { get; private set; }

        public int BossRecoveryPacingResumes { get; private set; }

        public int BossRecoveryPacingPrismResponses { get; private set; }

        public bool AnimationEventBridgeReady
        {
            get { return animationEventRelay != null && animationEventRelay.Ready; }
        }

        public int AuthoredAttackContactEvents { get; private set; }

        public int AuthoredSkillReleaseEvents { get; private set; }

        public int AuthoredBossPhaseEvents { get; private set; }

        public int AuthoredBossWeakPointEvents { get; private set; }

        /// <summary>
        /// The Contains check keeps a visual from being registered twice when it is enabled again.
        /// </summary>
        void OnEnable()
        {
            if (!ActiveVisuals.Contains(this))
                ActiveVisuals.Add(this);
        }

        /// <summary>
        /// Clears every development presentation mode, releases pose display, rune charge, pause
        /// and start hold, and unregisters before resetting foreground state, so a later enable
        /// starts unattenuated and fully visible.
        /// </summary>
        void OnDisable()
        {
            ClearBakedContactPose();
            DevelopmentUseContactPosePresentation = false;
            DevelopmentLegacyContactPresentation = false;
            DevelopmentUseLateSocketPresentation = false;
            DevelopmentUseEarlyContactRelocation = false;
            DevelopmentUseSpawnStepLimit = false;
            DevelopmentUseContactPoseDisplay = false;
            DevelopmentUseContactPoseRestoration = false;
            DevelopmentUseContactTrailFollow = false;
            DevelopmentEndContactCullingReview();
            DevelopmentUseBoundedContactCulling = false;
            DevelopmentUseContactLodSelection = false;
            DevelopmentStopContactRenderTrace();
            developmentFollowingTrails.Clear();
            developmentPoseDisplay?.Dispose();
            developmentPoseDisplay = null;
            DevelopmentContactPoseCached = false;
            StopRuneCharge();
            SetPresentationPaused(false);
            ReleaseSynchronizedStartHold();
            ActiveVisuals.Remove(this);
            foregroundAttenuated = false;
            nearLensSpecialistFade = false;
            vaultWarningBodyOccludesFocus = false;
            foregroundVisibility = 1f;
            // Renderers hidden by foreground fallback get their recorded enabled state back;
            // fadeable ones get their original shadow mode, full fade, cleared near-camera fade
            // and full warning visibility.
            foreach (RendererState state in renderers)
            {
                if (state.Renderer == null)
                    continue;
                if (state.DisabledByForeground)
                {
                    state.Renderer.enabled = state.OriginallyEnabled;
                    state.DisabledByForeground = false;
                }
                if (!state.HasOcclusionFade)
                    continue;
                state.Renderer.shadowCastingMode = state.OriginalShadowCastingMode;
                state.Block.SetFloat(OcclusionFadeId, 1f);
                if (state.HasNearCameraFade)
                {
                    state.NearCameraFadeStart = 0f;
                    state.WarningBodyVisibility = 1f;
                    state.Block.SetFloat(NearCameraFadeStartId, 0f);
                }
                state.WarningPeripheralVisibility = 1f;
                // Property block values reach the renderer only through SetPropertyBlock, so this
                // call must follow all the writes above.
                state.Renderer.SetPropertyBlock(state.Block);
            }
        }

        /// <summary>
        /// The enum value is clamped into the array range, so an out-of-range reaction folds into
        /// the first or last slot; each metric keeps the largest value seen, never a smaller one.
        /// </summary>
        public void RecordBossRuneReactionReadability(BossRuneBossReaction reaction,
            float diameterPixels, float lineWidthPixels, float lodScale)
        {
            int index = Mathf.Clamp((int)reaction, 0, bossRuneReactionDiameters.Length - 1);
            bossRuneReactionDiameters[index] = Mathf.Max(bossRuneReactionDiameters[index], diameterPixels);
            bossRuneReactionLineWidths[index] = Mathf.Max(bossRuneReactionLineWidths[index], lineWidthPixels);
            bossRuneReactionLodScales[index] = Mathf.Max(bossRuneReactionLodScales[index], lodScale);
        }

        /// <summary>
        /// Rejects non-bosses, a missing core, ages of 0.5 or more (negative ages count as 0) and
        /// reactions with no matching renderers. ShieldCrack targets shell renderers for 0.62 s and
        /// the other reactions target core renderers for 0.52 s. For example, ShieldCrack at age
        /// 0.2 leaves 0.42 s remaining.
        /// </summary>
        public bool PresentBossRuneSurfaceReaction(BossRuneBossReaction reaction,
            Vector3 resolutionPoint, float presentationAge = 0f)
        {
            if (agent == null || !agent.IsBoss || bossCore == null)
                return false;
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 0.5f)
                return false;
            // A renderer flagged as both core and shell is counted in both totals.
            int coreRenderers = 0;
            int shellRenderers = 0;
            foreach (RendererState state in renderers)
            {
                if (state.Renderer == null)
                    continue;
                if (state.IsBossCore)
                    coreRenderers++;
                if (state.IsBossShell)
                    shellRenderers++;
            }
            int expectedRenderers = reaction == BossRuneBossReaction.ShieldCrack
                ? shellRenderers : coreRenderers;
            if (expectedRenderers <= 0)
                return false;
            bossRuneSurfaceReaction = reaction;
            bossRuneSurfaceDuration = reaction == BossRuneBossReaction.ShieldCrack ? 0.62f : 0.52f;
            if (presentationAge >= bossRuneSurfaceDuration)
                return false;
            // The current playback position, not the maximum duration, defines the next
            // budget.
            bossRuneSurfaceRemaining = bossRuneSurfaceDuration - presentationAge;
            LastBossRuneSurfacePresentationAge = presentationAge;
            MaximumBossRuneSurfacePresentationAge = Mathf.Max(MaximumBossRuneSurfacePresentationAge,
                presentationAge);
            // Direction from the core to the resolution point on the ground plane; a point
            // too close to the core falls back to the forward axis.
            bossRuneSurfaceDirection = resolutionPoint - CoreVfxPosition;
            bossRuneSurfaceDirection.y = 0f;
            // A squared horizontal length below 0.01 means the point lies within 0.1 units of the
            // core.
            if (bossRuneSurfaceDirection.sqrMagnitude < 0.01f)
                bossRuneSurfaceDirection = transform.forward;
            else
                bossRuneSurfaceDirection.Normalize();
            BossRuneSurfacePresentations++;
            // Bit positions follow the enum's integer values, so a reaction with value 2 sets bit
            // 4.
            BossRuneSurfaceReactionMask |= 1 << (int)reaction;
            if (reaction == BossRuneBossReaction.ShieldCrack)
                BossRuneSurfaceShellRendererResponses += shellRenderers;
            else
                BossRuneSurfaceCoreRendererResponses += coreRenderers;
            return true;
        }

        /// <summary>
        /// Rift Warden only, and it needs at least one live core or shell renderer. Durations below
        /// 0.1 are raised to 0.1 and negative ages become 0. State and counters update on every
        /// accepted call, but the particle burst fires only while the age is still under the
        /// duration, so a late call changes state without a burst. The burst uses 4 particles on
        /// mobile and 6 elsewhere.
        /// </summary>
        public bool PresentBossRecoveryPacing(bool active, float duration,
            float presentationAge = 0f)
        {
            if (agent == null || agent.Archetype != EnemyArchetype.RiftWarden ||
                bossCore == null)
                return false;
            duration = Mathf.Max(0.1f, duration);
            presentationAge = Mathf.Max(0f, presentationAge);
            int responsiveRenderers = 0;
            foreach (RendererState state in renderers)
            {
                if (state.Renderer != null && (state.IsBossCore || state.IsBossShell))
                    responsiveRenderers++;
            }
            if (responsiveRenderers <= 0) return false;
            bossRecoveryPacingActive = active;
            if (active)
                BossRecoveryPacingPresentations++;
            else
                BossRecoveryPacingResumes++;
            BossRecoveryPacingPrismResponses = Mathf.Max(BossRecoveryPacingPrismResponses,
                responsiveRenderers);
            if (presentationAge < duration)
                CombatVfx.Burst(CoreVfxPosition, active
                    ? new Color(0.24f, 0.48f, 0.72f)
                    : new Color(0.42f, 1f, 0.86f), Application.isMobilePlatform ? 4 : 6,
                    active ? 1.35f : 1.7f, 0.22f, 0f, false, 1f, 1f, 1f);
            return true;
        }

        /// <summary>
        /// float.MaxValue serves as the no-value marker, so zeros and negatives are ignored and an
        /// all-zero array yields 0; {0, 3, 1.5} yields 1.5.
        /// </summary>
        static float MinimumPositive(float[] values)
        {
            float minimum = float.MaxValue;
            for (int i = 0; i < values.Length; i++)
                if (values[i] > 0f)
                    minimum = Mathf.Min(minimum, values[i]);
            return minimum == float.MaxValue ? 0f : minimum;
        }

        /// <summary>
        /// Walking from the end means that removing the current entry during the call does not skip
        /// the next one.
        /// </summary>
        public static void SetCombatPresentationPaused(bool value)
        {
            for (int i = ActiveVisuals.Count - 1; i >= 0; i--)
                if (ActiveVisuals[i] != null)
                    ActiveVisuals[i].SetPresentationPaused(value);
        }

        public static void SetHeroIntroEnemiesHidden(bool value)
        {
            // The static flag is set before the loop, so a visual that reads
            // HeroIntroEnemiesHidden inside SetHeroIntroHidden already sees the new value.
            heroIntroEnemiesHidden = value;
            for (int i = ActiveVisuals.Count - 1; i >= 0; i--)
                if (ActiveVisuals[i] != null)
                    ActiveVisuals[i].SetHeroIntroHidden(value);
        }

        /// <summary>
        /// Ordinary enemies (not the protected target, a boss, a room specialist, dying or
        /// telegraphing) are attenuated when their renderers block the ray to any focus. Idle room
        /// specialists use the near-lens test instead, and a vault custodian that is telegraphing
        /// gets a separate warning-body flag.
        /// </summary>
        public static void RefreshForegroundPriority(Vector3 cameraPosition,
            IReadOnlyList<Vector3> protectedFocuses, EnemyVisual protectedTarget)
        {
            foreach (EnemyVisual visual in ActiveVisuals)
            {
                if (visual == null)
                    continue;
                bool eligible = visual != protectedTarget && visual.agent != null &&
                    !visual.agent.IsBoss && !visual.agent.IsRoomSpecialist &&
                    !visual.agent.IsDying && !visual.agent.IsTelegraphingAttack;
                bool specialist = visual.agent != null && visual.agent.IsRoomSpecialist &&
                    !visual.agent.IsBoss && !visual.agent.IsDying &&
                    !visual.agent.IsTelegraphingAttack &&
                    visual.attackRemaining <= 0f && visual.skillRemaining <= 0f;
                // Only a positive test refreshes the hold. A specialist that tests positive at
                // real time 10.00 keeps nearLens until 10.22 even if the tests in between are
                // negative; non-specialists lose the hold at once.
                if (!specialist)
                    visual.nearLensFadeUntil = 0f;
                else if (visual.NearLensOccludesFocus(cameraPosition, protectedFocuses))
                    visual.nearLensFadeUntil = Time.realtimeSinceStartup + 0.22f;
                bool nearLens = specialist && Time.realtimeSinceStartup < visual.nearLensFadeUntil;
                if (DevelopmentLegacyNearSpecialistForeground)
                    nearLens = false;
                visual.nearLensSpecialistFade = nearLens;
                // Stored for ForegroundCameraInsideRendererCount, which tests renderer bounds
                // against it later.
                visual.nearLensCameraPosition = cameraPosition;
                visual.vaultWarningBodyOccludesFocus = visual.agent != null &&
                    visual.agent.Archetype == EnemyArchetype.VaultCustodian &&
                    visual.agent.IsTelegraphingAttack &&
                    visual.VaultBodyNearLensOccludesFocus(cameraPosition, protectedFocuses);
                // Near-lens fading attenuates a specialist even though eligible is always false
                // for specialists.
                visual.SetForegroundAttenuated((eligible &&
                    visual.OccludesAny(cameraPosition, protectedFocuses)) || nearLens);
            }
        }

        /// <summary>
        /// Focuses within 0.5 of the camera are skipped. Only renderers whose bounds, grown by
        /// 0.08, lie within 0.65 of the camera can occlude, and the ray must enter them more than
        /// 0.3 before the focus. For a focus 5 units away, an entry at 4.8 fails 4.8 &lt; 4.7, so a
        /// hit right at the target is ignored.
        /// </summary>
        bool NearLensOccludesFocus(Vector3 cameraPosition, IReadOnlyList<Vector3> focuses)
        {
            if (focuses == null)
                return false;
            foreach (Vector3 focus in focuses)
            {
                Vector3 path = focus - cameraPosition;
                float distance = path.magnitude;
                if (distance <= 0.5f)
                    continue;
                Ray ray = new Ray(cameraPosition, path / distance);
                foreach (RendererState state in renderers)
                {
                    // Renderers hidden by foreground fallback still count, so a specialist hidden
                    // for occluding keeps testing as occluding.
                    if (state.Renderer == null || (!state.Renderer.enabled &&
                            !state.DisabledByForeground) || !state.Renderer.gameObject.activeInHierarchy)
                        continue;
                    Bounds bounds = state.Renderer.bounds;
                    bounds.Expand(0.08f);
                    if ((bounds.ClosestPoint(cameraPosition) - cameraPosition).sqrMagnitude >
                        0.65f * 0.65f)
                        continue;
                    float entry;
                    if (bounds.IntersectRay(ray, out entry) && entry < distance - 0.3f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only an enabled, active skinned renderer named "Demon" takes part. Its raw bounds must
        /// lie within 2.5 of the camera, and only then are the bounds grown by 0.08 for the same
        /// ray test as the other occlusion checks.
        /// </summary>
        bool VaultBodyNearLensOccludesFocus(Vector3 cameraPosition,
            IReadOnlyList<Vector3> focuses)
        {
            if (focuses == null)
                return false;
            foreach (RendererState state in renderers)
            {
                if (!(state.Renderer is SkinnedMeshRenderer) ||
                    state.Renderer.name != "Demon" || !state.Renderer.enabled ||
                    !state.Renderer.gameObject.activeInHierarchy)
                    continue;
                Bounds bounds = state.Renderer.bounds;
                if ((bounds.ClosestPoint(cameraPosition) - cameraPosition).sqrMagnitude >
                    2.5f * 2.5f)
                    continue;
                bounds.Expand(0.08f);
                foreach (Vector3 focus in focuses)
                {
                    Vector3 path = focus - cameraPosition;
                    float distance = path.magnitude;
                    float entry;
                    if (distance > 0.5f && bounds.IntersectRay(new Ray(cameraPosition,
                            path / distance), out entry) && entry < distance - 0.3f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true at the first focus that is occluded; null focuses, or no renderer that was
        /// enabled when recorded, give false.
        /// </summary>
        bool OccludesAny(Vector3 cameraPosition, IReadOnlyList<Vector3> focuses)
        {
            if (focuses == null || ForegroundPriorityRendererCount == 0)
                return false;
            foreach (Vector3 focus in focuses)
                if (OccludesPoint(cameraPosition, focus))
                    return true;
            return false;
        }

        /// <summary>
        /// Like the near-lens test but with no distance limit around the camera. Renderers hidden
        /// by fallback still occlude unless the legacy development flag is set, so a visual hidden
        /// for blocking the view keeps testing true instead of flipping back.
        /// </summary>
        bool OccludesPoint(Vector3 cameraPosition, Vector3 focus)
        {
            Vector3 path = focus - cameraPosition;
            float distance = path.magnitude;
            if (distance <= 0.5f)
                return false;
            Ray ray = new Ray(cameraPosition, path / distance);
            foreach (RendererState state in renderers)
            {
                bool fallback = state.DisabledByForeground && !DevelopmentLegacyForegroundSkipsHidden;
                if (state.Renderer == null || (!state.Renderer.enabled && !fallback) ||
                    !state.Renderer.gameObject.activeInHierarchy)
                    continue;
                Bounds bounds = state.Renderer.bounds;
                bounds.Expand(0.08f);
                float entry;
                if (bounds.IntersectRay(ray, out entry) && entry < distance - 0.3f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks only non-dying visuals that the ordinary occlusion path in
        /// RefreshForegroundPriority never attenuates: the protected target, bosses, room
        /// specialists and telegraphing enemies.
        /// </summary>
        public static bool ProtectedEnemyOccludes(Vector3 cameraPosition, Vector3 focus,
            EnemyVisual protectedTarget = null)
        {
            foreach (EnemyVisual visual in ActiveVisuals)
                if (visual != null && visual.agent != null && !visual.agent.IsDying &&
                    (visual == protectedTarget || visual.agent.IsBoss ||
                     visual.agent.IsRoomSpecialist || visual.agent.IsTelegraphingAttack) &&
                    visual.OccludesPoint(cameraPosition, focus))
                    return true;
            return false;
        }

        void SetForegroundAttenuated(bool value)
        {
            // Repeated calls with the same value return here, so ForegroundPriorityApplications
            // counts transitions, not calls.
            if (foregroundAttenuated == value)
                return;
            foregroundAttenuated = value;
            if (value)
                ForegroundPriorityApplications++;
        }

        /// <summary>
        /// Probes only the first registered visual that is alive, neither boss nor specialist, has
        /// priority renderers and has its center at least 0.5 from the camera; unlike the refresh,
        /// telegraphing enemies are not skipped. It forces attenuation at visibility 0.42, checks
        /// the result, then restores visibility 1 and writes a detail string. It returns true only
        /// when all four checks pass.
        /// </summary>
        public static bool DevelopmentProbeForegroundPriority(Vector3 cameraPosition)
        {
            int skipped = 0;
            foreach (EnemyVisual visual in ActiveVisuals)
            {
                if (visual == null || visual.agent == null ||
                    visual.agent.IsBoss || visual.agent.IsRoomSpecialist ||
                    visual.agent.IsDying || visual.ForegroundPriorityRendererCount == 0)
                {
                    skipped++;
                    continue;
                }
                Vector3 focus = visual.CenterVfxPosition;
                Vector3 path = focus - cameraPosition;
                if (path.sqrMagnitude < 0.25f)
                {
                    skipped++;
                    continue;
                }
                path.Normalize();
                // The focus lies 2 units beyond the enemy center along the camera line, so the
                // enemy sits between them; a camera at the origin and a center at (0,0,4) give a
                // focus at (0,0,6).
                Vector3[] focuses = { focus + path * 2f };
                string observation = string.Format(
                    "attenuatedBefore:{0}/visibility:{1:F2}/fallbackHidden:{2}/dither:{3}/renderers:{4}/enabled:{5}/introHidden:{6}",
                    visual.foregroundAttenuated, visual.foregroundVisibility,
                    visual.ForegroundFallbackHiddenRendererCount,
                    visual.ForegroundDitherRendererCount,
                    visual.ForegroundPriorityRendererCount,
                    visual.DevelopmentEnabledRendererCount(), visual.heroIntroHidden);
                bool intersects = visual.OccludesAny(cameraPosition, focuses);
                visual.SetForegroundAttenuated(intersects);
                // Development sample: prove that the renderers, not merely the boolean,
                // reduce during the authorized presentation pass.
                visual.foregroundVisibility = 0.42f;
                visual.ApplyFlash();
                // The dither branch checks only that some renderer can fade, not that any fade
                // value actually changed.
                bool applied = visual.foregroundAttenuated &&
                    (visual.ForegroundFallbackHiddenRendererCount > 0 || visual.HasForegroundDitherRenderer());
                // The second test runs while renderers may be hidden, and it can still hit because
                // OccludesPoint counts fallback-hidden renderers.
                bool repeatedIntersection = visual.OccludesAny(cameraPosition, focuses);
                visual.SetForegroundAttenuated(false);
                visual.foregroundVisibility = 1f;
                visual.ApplyFlash();
                // Restored requires that ApplyFlash has re-enabled every renderer hidden by
                // fallback once visibility is back to 1.
                bool restored = !visual.foregroundAttenuated &&
                    visual.ForegroundFallbackHiddenRendererCount == 0;
                DevelopmentForegroundPriorityProbeDetail = string.Format(
                    "enemy:{0}/skipped:{1} {2} intersected:{3} applied:{4} held:{5} restored:{6} distance:{7:F2}",
                    visual.agent.Archetype, skipped, observation, intersects, applied,
                    repeatedIntersection, restored, Vector3.Distance(cameraPosition, focus));
                return intersects && applied && repeatedIntersection && restored;
            }
            DevelopmentForegroundPriorityProbeDetail = string.Format(
                "noEligible/active:{0}/skipped:{1}", ActiveVisuals.Count, skipped);
            return false;
        }

        /// <summary>
        /// Counts live renderers that are enabled and active in the hierarchy; used only in the
        /// probe's observation string.
        /// </summary>
        int DevelopmentEnabledRendererCount()
        {
            int count = 0;
            foreach (RendererState state in renderers)
                if (state.Renderer != null && state.Renderer.enabled &&
                    state.Renderer.gameObject.activeInHierarchy)
                    count++;
            return count;
        }

        /// <summary>
        /// True as soon as any live renderer carries an occlusion fade property.
        /// </summary>
        bool HasForegroundDitherRenderer()
        {
            foreach (RendererState state in renderers)
                if (state.Renderer != null && state.HasOcclusionFade)
                    return true;
            return false;
        }
    }
}
