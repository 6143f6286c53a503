/*
 * Drives the on-screen presentation of one enemy and holds its animation, hit, death, boss-visual
 * and contact-pose state. It also answers readiness queries about the loaded model and picks
 * surface types and effect anchor points. Much of what is shown is development tooling.
 * CaptureBakedContactPose freezes a world-space contact point from the animator's contact pose. A
 * set of methods forces the animator to AlwaysAnimate while a contact pose display is shown and
 * then restores the saved culling mode. Render-order tracing hooks camera callbacks and compares
 * each socket's ancestor transforms against a baseline recorded in LateUpdate of the same frame.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Static, so one value is shared by every EnemyVisual instance.
        /// </summary>
        private static bool heroIntroEnemiesHidden;
        public const float ToonBodyRimScale = 0.5f;
        private EnemyAgent agent;
        private NetworkEnemyAgent networkAgent;
        private GameObject model;
        private GameObject contactShadow;
        private GameObject runeCharge;
        private Animator animator;
        private EnemyModelProfile modelProfile;
        private EnemyAnimationEventRelay animationEventRelay;
        /// <summary>
        /// A prototype visual is excluded from baked contact capture and never counts as using an
        /// imported skinned model.
        /// </summary>
        private bool prototype;
        private bool presentationPaused;
        private bool heroIntroHidden;
        private bool visibilityHighlighted;
        private bool targetPriorityHighlighted;
        private bool foregroundAttenuated;
        private bool nearLensSpecialistFade;
        private bool vaultWarningBodyOccludesFocus;
        private bool authoredHitReaction;
        private bool authoredDeathPlaying;
        private bool identityScaleApplied;
        private bool authoredGeometry;
        private bool clawTrailSampling;
        private float clawTrailTimer;
        private float nearLensFadeUntil;
        private Vector3 nearLensCameraPosition;
        private float movementAmount;
        private float attackRemaining;
        private float skillRemaining;
        private float hitRemaining;
        private float hitStrength;
        private float deathRemaining;
        private float deathDuration;
        private float phaseTransitionRemaining;
        private float weakPointRemaining;
        private int deathStage;
        private bool synchronizedStartHeld;
        private bool attackPresentationCancelled;
        private bool skillPresentationCancelled;
        /// <summary>
        /// Set only by a successful CaptureBakedContactPose. ClearBakedContactPose resets this flag
        /// but leaves the three vectors below untouched, so readers must check the flag first.
        /// </summary>
        private bool bakedContactCached;
        private bool contactEventPresented;
        private Vector3 bakedContactPosition;
        private Vector3 bakedContactSecondary;
        private Vector3 bakedContactDirection;
        private bool hitReactionStaggered;
        private float hitFlashRemaining;
        private float hitFlashDuration;
        private bool deathStarted;
        private bool deathUsesDither;
        private Vector3 deathStartPosition;
        private Vector3 deathStartScale;
        private Vector3 deathShadowScale;
        private Quaternion deathStartRotation;
        private Vector3 previousPrimaryAttackPosition;
        private Vector3 previousSecondaryAttackPosition;
        private bool deathReplacementActive;
        private Vector3 entityScale;
        private Vector3 modelPosition;
        private Vector3 modelScale;
        private Quaternion modelRotation;
        private Transform leftArm;
        private Transform rightArm;
        private Transform leftLeg;
        private Transform rightLeg;
        private Transform head;
        private Transform primaryAttackOrigin;
        private Transform secondaryAttackOrigin;
        private Transform bossCore;
        private Transform bossCrown;
        private Transform phaseTwoVisual;
        private Transform phaseThreeVisual;
        private Transform specialistPhaseAuraRoot;
        private Light bossCoreLight;
        private LineRenderer bossAura;
        private LineRenderer bossWeakPointRing;
        private Transform bossWeakPointProngs;
        private Transform bossWeakPointShell;
        private float bossWeakPointShellBlend;
        private float bossShellHitRemaining;
        private const float BossShellHitDuration = 0.28f;
        private int bossCoreCrackStage;
        private bool bossCoreShattered;
        private bool bossCoreReforming;
        private float bossCoreShatterAge;
        private float bossCoreReformBlend;
        private Vector3 bossCoreScale;
        private Vector3 bossCrownScale;
        private float bossRuneSurfaceRemaining;
        private float bossRuneSurfaceDuration;
        private BossRuneBossReaction bossRuneSurfaceReaction;
        private bool bossRecoveryPacingActive;
        private float bossRecoveryPacingBlend;
        private Quaternion leftArmBase;
        private Quaternion rightArmBase;
        private Quaternion leftLegBase;
        private Quaternion rightLegBase;
        private Quaternion headBase;
        /// <summary>
        /// Development switches. DevelopmentLegacyContactPresentation makes contact capture fail,
        /// DevelopmentUseContactPoseRestoration picks the restoration path in LateUpdate, and
        /// DevelopmentUseBoundedContactCulling gates the bounded culling override.
        /// </summary>
        internal bool DevelopmentUseContactPosePresentation;
        internal bool DevelopmentLegacyContactPresentation;
        internal bool DevelopmentUseLateSocketPresentation;
        internal bool DevelopmentUseEarlyContactRelocation;
        internal bool DevelopmentUseSpawnStepLimit;
        internal bool DevelopmentUseContactPoseDisplay;
        internal bool DevelopmentUseContactPoseRestoration;
        internal bool DevelopmentUseContactTrailFollow;
        internal bool DevelopmentUseBoundedContactCulling;
        internal bool DevelopmentUseContactLodSelection;
        /// <summary>
        /// Unscaled time at which the bounded override began, so the measured duration ignores
        /// time-scale changes and pauses.
        /// </summary>
        private float developmentBoundedCullingStartedAt;
        private bool developmentContactRenderTrace;
        /// <summary>
        /// True while the animator's culling mode is forced. The companion field keeps the mode
        /// that was in place before the first forcing call.
        /// </summary>
        private bool developmentContactCullingOverride;
        private AnimatorCullingMode developmentContactOriginalCulling;
        /// <summary>
        /// May be null. Every readout below uses null-conditional access with a fixed default, so
        /// callers never need their own null check.
        /// </summary>
        private DevelopmentContactPoseDisplay developmentPoseDisplay;
        /// <summary>
        /// Set while a late contact is waiting. LateUpdate flushes it as its last step, and
        /// ClearBakedContactPose drops it.
        /// </summary>
        private bool developmentLateContactPending;
        private Vector3 developmentLateContactDirection;
        private Vector3 developmentCachedContact;
        private Vector3 developmentCachedSecondary;
        private Vector3 developmentContactPrimary;
        private Vector3 developmentContactSecondary;

        /// <summary>
        /// Builds one line of space-separated key=value pairs describing the animator state and the
        /// primary attack socket. Names have spaces replaced by underscores so each value stays a
        /// single token, for example a socket named "Hand R" prints as Hand_R. Floats use the
        /// round-trip format and vectors use six decimals.
        /// </summary>
        public string DevelopmentRunePoseReadout()
        {
            // With no animator or no layers, the default struct is used, so state and normalized
            // read 0 and speed is printed as -1.
            AnimatorStateInfo state = animator != null && animator.layerCount > 0
                ? animator.GetCurrentAnimatorStateInfo(0)
                : default;
            Transform socket = primaryAttackOrigin;
            string socketName = socket != null ? socket.name.Replace(' ', '_') : "none";
            string socketParent = socket != null && socket.parent != null ? socket.parent.name.Replace(' ', '_') : "none";
            return string.Format(
                "visual={0} root={1} scale={2} animator={3} state={4} " +
                    "normalized={5:R} speed={6:R} paused={7} skillStartFrame={8} " +
                    "skillRemaining={9:R} skillWindup={10:R} synchronizedHeld={11} " +
                    "socketId={12} socketName={13} socketParent={14} socketWorld={15} " +
                    "socketLocal={16} socketParentModel={17} profileSocketSame={18} " +
                    "coreSocketSame={19} modelWorld={20} modelRotation={21} " +
                    "modelWorldScale={22} modelLocal={23} modelLocalScale={24}",
                GetInstanceID(),
                transform.position.ToString("F6"),
                transform.lossyScale.ToString("F6"),
                animator != null,
                state.fullPathHash,
                state.normalizedTime,
                animator != null ? animator.speed : -1f,
                presentationPaused,
                skillStartFrame,
                skillRemaining,
                skillWindupDuration,
                synchronizedStartHeld,
                socket != null ? socket.GetInstanceID() : 0,
                socketName,
                socketParent,
                (socket != null ? socket.position : Vector3.zero).ToString("F6"),
                (socket != null ? socket.localPosition : Vector3.zero).ToString("F6"),
                socket != null && model != null && socket.parent == model.transform,
                socket != null && modelProfile != null && socket == modelProfile.AttackOriginAnchor,
                socket != null && modelProfile != null && socket == modelProfile.BossCoreAnchor,
                (model != null ? model.transform.position : Vector3.zero).ToString("F6"),
                (model != null ? model.transform.rotation : Quaternion.identity).ToString("F6"),
                (model != null ? model.transform.lossyScale : Vector3.one).ToString("F6"),
                (model != null ? model.transform.localPosition : Vector3.zero).ToString("F6"),
                (model != null ? model.transform.localScale : Vector3.one).ToString("F6"));
        }

        internal static int DevelopmentForegroundFallbackToggles { get; private set; }

        /// <summary>
        /// Recomputed on every read by scanning ActiveVisuals and skipping null entries. Visuals
        /// whose hidden-renderer counts are 2, 0 and 1 give 2.
        /// </summary>
        internal static int DevelopmentForegroundFallbackHiddenNow
        {
            get
            {
                int count = 0;
                foreach (EnemyVisual visual in ActiveVisuals)
                    if (visual != null && visual.ForegroundFallbackHiddenRendererCount > 0) count++;
                return count;
            }
        }

        /// <summary>
        /// Clears any previous capture before testing its guards, so every failed guard leaves no
        /// cached pose. The legacy switch is checked only after TryGetContactPose has already run.
        /// Returns true only when a pose was cached.
        /// </summary>
        internal bool CaptureBakedContactPose(Vector3 direction)
        {
            ClearBakedContactPose();
            if (!isActiveAndEnabled || presentationPaused || deathStarted || attackPresentationCancelled ||
                contactEventPresented || attackStartFrame < 0 || agent == null ||
                agent.Archetype != EnemyArchetype.Chaser || prototype || modelProfile == null ||
                !modelProfile.TryGetContactPose(animator, out Vector3 primary, out Vector3 secondary))
                return false;
            if (DevelopmentLegacyContactPresentation) return false;
            // Flattens the direction onto the ground plane. A horizontal length under 0.1 (squared
            // 0.01) falls back to the actor's forward.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward;
            // The profile returns the two contact points in animator-local space, and they are
            // converted to world space here.
            Vector3 animatorPrimary = animator.transform.TransformPoint(primary);
            Vector3 animatorSecondary = animator.transform.TransformPoint(secondary);
            // The main socket is whichever point lies further along the direction. Primary at x=0,
            // secondary at x=0.3 and direction +X give a dot of 0.3, so secondary is main. A dot
            // of exactly 0 keeps primary.
            bool mainIsSecondary = Vector3.Dot(animatorSecondary - animatorPrimary, direction) > 0f;
            Vector3 main = mainIsSecondary ? animatorSecondary : animatorPrimary;
            // Pushes the contact 0.12 units past the main socket along the direction. In the
            // example above the cached position lands at x=0.42.
            bakedContactPosition = main + direction * 0.12f;
            bakedContactSecondary = mainIsSecondary ? animatorPrimary : animatorSecondary;
            bakedContactDirection = direction;
            bakedContactCached = true;
            return true;
        }

        /// <summary>
        /// Resets the cached flag, any pending late contact and the relocation effect list. The
        /// stored vectors are left unchanged.
        /// </summary>
        internal void ClearBakedContactPose()
        {
            bakedContactCached = false;
            developmentLateContactPending = false;
            developmentContactRelocationEffects.Clear();
        }
        internal float DevelopmentAttackRemaining => attackRemaining;
        internal float DevelopmentSkillRemaining => skillRemaining;
        /// <summary>
        /// Current recoil weight from HitRecoilEnvelope, using the remaining hit time and the hit
        /// duration.
        /// </summary>
        internal float DevelopmentHitEnvelope => HitRecoilEnvelope(hitRemaining, hitDuration);
        internal Vector3 DevelopmentModelPosition => model.transform.localPosition;
        internal float DevelopmentHitRemaining => hitRemaining;
        internal bool DevelopmentStaggerActive => hitReactionStaggered && hitRemaining > 0f;
        /// <summary>
        /// Fraction of the flash left, clamped to 0..1. The duration is floored at 0.01 to avoid
        /// dividing by zero, so 0.05 left of 0.2 gives 0.25.
        /// </summary>
        internal float DevelopmentHitFlash => hitFlashRemaining > 0f
            ? Mathf.Clamp01(hitFlashRemaining / Mathf.Max(0.01f, hitFlashDuration))
            : 0f;
        internal float DevelopmentDeathVisibility => deathVisibility;
        internal bool DevelopmentDeathModelActive => model != null && model.activeSelf;
        internal bool DevelopmentDeathShadowActive => contactShadow != null && contactShadow.activeSelf;
        internal float DevelopmentDeathDuration => deathDuration;
        /// <summary>
        /// Wraps the single focus point in an array to reuse the multi-point check.
        /// </summary>
        internal bool DevelopmentNearLensOccludesFocus(Vector3 cameraPosition, Vector3 focus) =>
            NearLensOccludesFocus(cameraPosition, new[] { focus });
        internal bool DevelopmentOccludesFocus(Vector3 cameraPosition, Vector3 focus) =>
            OccludesPoint(cameraPosition, focus);
        internal static bool DevelopmentLegacyNearSpecialistForegroundEnabled =>
            DevelopmentLegacyNearSpecialistForeground;

        /// <summary>
        /// A profile value other than Flesh always wins. A Flesh profile is treated as no override
        /// and falls through to the archetype table, so a Flesh-profile VaultCustodian reads Stone.
        /// With no agent the result is Rift.
        /// </summary>
        public EnemySurfaceType SurfaceType
        {
            get
            {
                if (modelProfile != null && modelProfile.SurfaceType != EnemySurfaceType.Flesh)
                    return modelProfile.SurfaceType;
                if (agent == null)
                    return EnemySurfaceType.Rift;
                switch (agent.Archetype)
                {
                    case EnemyArchetype.Chaser: return EnemySurfaceType.Flesh;
                    case EnemyArchetype.RuneCaster:
                    case EnemyArchetype.MoonwellCorruptor:
                    case EnemyArchetype.SwarmHeart:
                    case EnemyArchetype.RiftWarden:
                        return EnemySurfaceType.Rift;
                    case EnemyArchetype.VaultCustodian:
                        return EnemySurfaceType.Stone;
                    case EnemyArchetype.TrialChampion:
                        return EnemySurfaceType.Armor;
                    default: return EnemySurfaceType.Flesh;
                }
            }
        }

        /// <summary>
        /// Without a boss core, the point sits 0.32 units ahead of the root and 1.45 units above
        /// it.
        /// </summary>
        public Vector3 CoreVfxPosition => bossCore != null
            ? bossCore.position
            : transform.position + transform.forward * 0.32f + Vector3.up * 1.45f;

        /// <summary>
        /// The profile anchor is used only when it is a separate child rather than the profile's
        /// own transform. Otherwise the point is 1.35 units up for bosses and 0.9 units up for
        /// everything else.
        /// </summary>
        public Vector3 CenterVfxPosition =>
            modelProfile != null && modelProfile.CenterVfxAnchor != modelProfile.transform
                ? modelProfile.CenterVfxAnchor.position
                : transform.position + Vector3.up * (agent != null && agent.IsBoss ? 1.35f : 0.9f);

        /// <summary>
        /// The result is -1 with no agent and 15 for a boss. The boss test comes before the elite
        /// test. An elite gives 8 plus its elite enum value, so an elite value of 2 gives 10. Any
        /// other agent gives its archetype enum value.
        /// </summary>
        public int IdentityTierKey => agent == null
            ? -1
            : agent.IsBoss ? 15 : agent.IsElite ? 8 + (int)agent.Elite : (int)agent.Archetype;

        /// <summary>
        /// Needs a model, at least one collected renderer, and the identity scale already applied.
        /// </summary>
        public bool IdentityPresentationReady =>
            model != null && renderers.Count > 0 && identityScaleApplied;

        public bool UsesImportedSkinnedModel =>
            !prototype && modelProfile != null && ProductionSkinnedRendererCount > 0;

        /// <summary>
        /// Inactive children are counted too.
        /// </summary>
        public int ProductionSkinnedRendererCount => model != null
            ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length
            : 0;

        /// <summary>
        /// Reads the first LODGroup found, including inactive children, and gives 0 when there is
        /// none.
        /// </summary>
        public int ProductionLodCount =>
            model != null && model.GetComponentInChildren<LODGroup>(true) != null
                ? model.GetComponentInChildren<LODGroup>(true).lodCount
                : 0;

        /// <summary>
        /// UsesImportedSkinnedModel is tested first, so modelProfile is known to be non-null when
        /// its anchor is read. The contract also needs an animator with a controller, a separate
        /// center anchor, an attack origin and at least three LOD levels.
        /// </summary>
        public bool ProductionModelContractReady =>
            UsesImportedSkinnedModel && animator != null &&
            animator.runtimeAnimatorController != null &&
            modelProfile.CenterVfxAnchor != modelProfile.transform &&
            AttackOriginReady && ProductionLodCount >= 3;

        public int BeveledGeometryPartCount { get; private set; }
        public int SignatureGeometryPartCount { get; private set; }
        /// <summary>
        /// A boss always passes. Any other enemy needs a shadow parented directly to this transform
        /// and placed on layer 0.
        /// </summary>
        public bool ContactShadowReady => agent != null &&
            (agent.IsBoss ||
             (contactShadow != null && contactShadow.transform.parent == transform && contactShadow.layer == 0));
        /// <summary>
        /// Needs a model and a ready contact shadow, plus any one of authored geometry, beveled
        /// parts or signature parts.
        /// </summary>
        public bool GeometryDetailReady => model != null && ContactShadowReady &&
            ((authoredGeometry || BeveledGeometryPartCount > 0) || SignatureGeometryPartCount > 0);
        public bool AttackOriginReady => primaryAttackOrigin != null;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this passes for any non-RuneCaster agent. A
        /// RuneCaster, or a missing agent, passes only when runeCharge exists.
        /// </summary>
        public bool RuneChargeReady => agent != null && agent.Archetype != EnemyArchetype.RuneCaster ||
                                       runeCharge != null;
        /// <summary>
        /// Height of the primary origin in this actor's local space, or 0 when there is no origin.
        /// </summary>
        public float AttackOriginLocalHeight =>
            primaryAttackOrigin != null ? transform.InverseTransformPoint(primaryAttackOrigin.position).y : 0f;
        public int ClawTrailPresentations { get; private set; }
        internal int DevelopmentClawMotionTrails { get; private set; }
        internal float DevelopmentLastClawTrailAge { get; private set; }
        /// <summary>
        /// True only when both sockets exist and carry exactly these two names.
        /// </summary>
        internal bool DevelopmentAnimatedClawSockets =>
            primaryAttackOrigin != null && secondaryAttackOrigin != null &&
            primaryAttackOrigin.name == "Middle3.R" && secondaryAttackOrigin.name == "Middle3.L";
        internal bool DevelopmentBakedContactCached => bakedContactCached;
        internal bool DevelopmentLastBakedContactUsed { get; private set; }
        internal Vector3 DevelopmentBakedContactPosition => bakedContactPosition;
        internal Vector3 DevelopmentContactEventPrimarySocket { get; private set; }
        internal Vector3 DevelopmentContactEventSecondarySocket { get; private set; }
        internal Vector3 DevelopmentPresentedSecondaryContact { get; private set; }
        internal int DevelopmentContactLodSelectionChanges =>
            developmentPoseDisplay?.LodSelectionChanges ?? 0;
        internal int DevelopmentBoundedCullingStarts { get; private set; }
        internal int DevelopmentBoundedCullingEnds { get; private set; }
        internal float DevelopmentBoundedCullingDuration { get; private set; }
        internal bool DevelopmentContactCullingOverrideActive => developmentContactCullingOverride;
        /// <summary>
        /// Reports CullCompletely when there is no animator.
        /// </summary>
        internal AnimatorCullingMode DevelopmentContactCullingMode =>
            animator == null ? AnimatorCullingMode.CullCompletely : animator.cullingMode;
        internal int DevelopmentTrailFollowArms { get; private set; }
        internal int DevelopmentTrailFollowTicks { get; private set; }
        internal bool DevelopmentTrailFollowActive => developmentFollowingTrails.Count > 0;
        internal bool DevelopmentContactMainIsSecondary { get; private set; }
        internal bool DevelopmentContactPoseDisplayActive =>
            developmentPoseDisplay?.Active ?? false;
        internal int DevelopmentContactPoseDisplayCount =>
            developmentPoseDisplay?.Presentations ?? 0;
        internal int DevelopmentContactPoseDisplayRestoredFrame =>
            developmentPoseDisplay?.RestoredFrame ?? -1;
        internal bool DevelopmentContactPoseDisplayLiveUnchanged =>
            developmentPoseDisplay?.LiveUnchanged ?? false;
        /// <summary>
        /// With no display this reads as restored (true), while the restored frame further down
        /// reads -1.
        /// </summary>
        internal bool DevelopmentContactPoseDisplayRestored =>
            developmentPoseDisplay?.Restored ?? true;
        internal float DevelopmentContactPoseRestorationWeight =>
            developmentPoseDisplay?.RestorationWeight ?? 0f;
        internal float DevelopmentContactPoseRestorationElapsed =>
            developmentPoseDisplay?.RestorationElapsed ?? 0f;
        internal float DevelopmentContactPoseEndHandResidual =>
            developmentPoseDisplay?.EndHandResidual ?? -1f;
        internal bool DevelopmentContactPoseEndMatchesLive =>
            developmentPoseDisplay?.EndPoseMatchesLive ?? false;
        internal int DevelopmentContactRelocations { get; private set; }
        internal int DevelopmentLateContactPresentations { get; private set; }
        internal Vector3 DevelopmentEventSelectedContactPosition { get; private set; }

        /// <summary>
        /// Records whether the display was active before restoration can end it, so trail following
        /// still sees this frame's state. The first trace only logs. The second trace records the
        /// baseline that the camera callbacks compare against later in the same frame. A pending
        /// late contact is flushed last, after trails have followed.
        /// </summary>
        private void LateUpdate()
        {
            bool displayWasActive = DevelopmentContactPoseDisplayActive;
            DevelopmentTraceContactRenderOrder("late-before-restore", false);
            // With restoration enabled the pose is blended back step by step. Otherwise it is
            // restored at the end of this frame.
            if (DevelopmentUseContactPoseRestoration)
                developmentPoseDisplay?.AdvanceRestoration();
            else
                developmentPoseDisplay?.RestoreAfterFrame();
            DevelopmentFollowContactTrails(displayWasActive);
            DevelopmentTraceContactRenderOrder("late-after-follow", true);
            if (developmentLateContactPending)
                DevelopmentFlushLateContact();
        }

        /// <summary>
        /// Returns false with no animator and leaves the override flag alone. The original mode is
        /// saved only on the first call, so a repeated call cannot overwrite it with AlwaysAnimate.
        /// The return value confirms the assignment took effect.
        /// </summary>
        internal bool DevelopmentBeginContactCullingReview()
        {
            if (animator == null) return false;
            if (!developmentContactCullingOverride)
            {
                developmentContactOriginalCulling = animator.cullingMode;
                developmentContactCullingOverride = true;
            }
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return animator.cullingMode == AnimatorCullingMode.AlwaysAnimate;
        }

        /// <summary>
        /// Without an active override this does nothing and returns true, so repeated calls are
        /// harmless. The flag is cleared before the animator check, so a missing animator still
        /// drops the override but returns false. Bounded counters advance whenever the bounded
        /// switch is on, whichever path started the override.
        /// </summary>
        internal bool DevelopmentEndContactCullingReview()
        {
            if (!developmentContactCullingOverride) return true;
            developmentContactCullingOverride = false;
            if (DevelopmentUseBoundedContactCulling)
            {
                DevelopmentBoundedCullingEnds++;
                DevelopmentBoundedCullingEndFrame = Time.frameCount;
                DevelopmentBoundedCullingDuration =
                    Time.unscaledTime - developmentBoundedCullingStartedAt;
            }
            if (animator == null) return false;
            animator.cullingMode = developmentContactOriginalCulling;
            return animator.cullingMode == developmentContactOriginalCulling;
        }

        /// <summary>
        /// Starts only when both switches are on, no override is already active, and the pose
        /// display is showing. It records the start frame and the unscaled time for the duration
        /// measured on release.
        /// </summary>
        private void DevelopmentBeginBoundedContactCulling()
        {
            if (!DevelopmentUseBoundedContactCulling || !DevelopmentUseContactPoseRestoration ||
                developmentContactCullingOverride || !DevelopmentContactPoseDisplayActive)
                return;
            if (!DevelopmentBeginContactCullingReview()) return;
            DevelopmentBoundedCullingStarts++;
            DevelopmentBoundedCullingStartFrame = Time.frameCount;
            developmentBoundedCullingStartedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Releases only once the display is inactive and the current frame is past its restoration
        /// frame. AlwaysAnimate therefore holds through the frame in which restoration finished.
        /// </summary>
        private void DevelopmentReleaseBoundedContactCulling()
        {
            if (DevelopmentUseBoundedContactCulling && developmentContactCullingOverride &&
                !DevelopmentContactPoseDisplayActive && DevelopmentContactPoseDisplayRestoredFrame >= 0 &&
                Time.frameCount > DevelopmentContactPoseDisplayRestoredFrame)
                DevelopmentEndContactCullingReview();
        }

        /// <summary>
        /// Ends the override at once, whatever the display's state.
        /// </summary>
        private void DevelopmentCancelBoundedContactCulling()
        {
            if (DevelopmentUseBoundedContactCulling) DevelopmentEndContactCullingReview();
        }

        /// <summary>
        /// Walks the override through six checks, counted in checks. A first begin must force
        /// AlwaysAnimate. A second begin must keep the saved mode. An end must restore the
        /// original. A second end must do nothing. Deactivating the object must release the
        /// override. The attack contact event count must not change. Each step uses
        /// non-short-circuit &amp;=, so every step runs even after a failure. Returns false up
        /// front without an animator or while an override is already active.
        /// </summary>
        internal bool DevelopmentVerifyContactCullingLifecycle(out int checks)
        {
            checks = 0;
            if (animator == null || developmentContactCullingOverride) return false;
            AnimatorCullingMode original = animator.cullingMode;
            int attacks = AuthoredAttackContactEvents;
            try
            {
                bool ok = DevelopmentBeginContactCullingReview() &&
                          DevelopmentContactCullingMode == AnimatorCullingMode.AlwaysAnimate;
                checks++;
                ok &= DevelopmentBeginContactCullingReview();
                checks++;
                ok &= DevelopmentEndContactCullingReview() && animator.cullingMode == original;
                checks++;
                ok &= DevelopmentEndContactCullingReview() && animator.cullingMode == original;
                checks++;
                ok &= DevelopmentBeginContactCullingReview();
                // Deactivation alone is expected to clear the override and restore the mode before
                // the object is reactivated.
                gameObject.SetActive(false);
                ok &= !developmentContactCullingOverride && animator.cullingMode == original;
                gameObject.SetActive(true);
                checks++;
                ok &= AuthoredAttackContactEvents == attacks;
                checks++;
                return ok;
            }
            finally
            {
                // Ends any override still active, whether the checks passed, failed or threw.
                DevelopmentEndContactCullingReview();
            }
        }

        /// <summary>
        /// Repeated calls are ignored, so each callback is subscribed only once until
        /// DevelopmentStopContactRenderTrace removes both.
        /// </summary>
        internal void DevelopmentArmContactRenderTrace()
        {
            if (developmentContactRenderTrace) return;
            developmentContactRenderTrace = true;
            RenderPipelineManager.beginCameraRendering += DevelopmentContactCameraBegin;
            RenderPipelineManager.endCameraRendering += DevelopmentContactCameraEnd;
        }

        private void DevelopmentContactCameraBegin(
            ScriptableRenderContext context,
            Camera camera)
        {
            // Only game cameras are traced, so scene-view and preview renders add no log lines.
            if (camera != null && camera.cameraType == CameraType.Game)
                DevelopmentTraceContactRenderOrder("camera-begin", false);
        }

        private void DevelopmentContactCameraEnd(
            ScriptableRenderContext context,
            Camera camera)
        {
            if (camera != null && camera.cameraType == CameraType.Game)
                DevelopmentTraceContactRenderOrder("camera-end", false);
        }

        private void DevelopmentStopContactRenderTrace()
        {
            RenderPipelineManager.beginCameraRendering -= DevelopmentContactCameraBegin;
            RenderPipelineManager.endCameraRendering -= DevelopmentContactCameraEnd;
            developmentContactRenderTrace = false;
            // Setting -1 stops any later trace from treating the old baseline as belonging to the
            // current frame.
            developmentContactTraceFrame = -1;
            developmentContactTracePose.Clear();
        }

        /// <summary>
        /// Logs only while armed and enabled, with both sockets present, and either while the
        /// display is active or on the exact frame it was restored. When a baseline from this same
        /// frame exists, each recorded node's local transform is compared with it. Every node that
        /// moved beyond the tolerance is logged, followed by a summary line. With remember set, the
        /// baseline is rebuilt afterwards.
        /// </summary>
        internal void DevelopmentTraceContactRenderOrder(string stage, bool remember)
        {
            if (!developmentContactRenderTrace || !isActiveAndEnabled ||
                primaryAttackOrigin == null || secondaryAttackOrigin == null ||
                (!DevelopmentContactPoseDisplayActive &&
                 Time.frameCount != DevelopmentContactPoseDisplayRestoredFrame)) return;
            int changed = 0;
            float maximumPosition = 0f, maximumRotation = 0f, maximumScale = 0f;
            // A baseline from an earlier frame is not compared. The summary then shows zero deltas
            // and baselineSameFrame=False.
            if (developmentContactTraceFrame == Time.frameCount)
            {
                foreach (var snapshot in developmentContactTracePose)
                {
                    if (snapshot.Node == null) continue;
                    float positionDelta = Vector3.Distance(snapshot.Node.localPosition, snapshot.Position);
                    float rotationDelta = Quaternion.Angle(snapshot.Node.localRotation, snapshot.Rotation);
                    float scaleDelta = Vector3.Distance(snapshot.Node.localScale, snapshot.Scale);
                    maximumPosition = Mathf.Max(maximumPosition, positionDelta);
                    maximumRotation = Mathf.Max(maximumRotation, rotationDelta);
                    maximumScale = Mathf.Max(maximumScale, scaleDelta);
                    // Movement below 1e-6 in position or scale and below 0.001 degrees of rotation
                    // counts as unchanged.
                    if (positionDelta <= 0.000001f && rotationDelta <= 0.001f && scaleDelta <= 0.000001f)
                        continue;
                    changed++;
                    Debug.Log(
                        $"[ContactRenderOrderNode] stage={stage} frame={Time.frameCount} node={snapshot.Node.name} positionDelta={positionDelta:F7} rotationDeltaDeg={rotationDelta:F5} scaleDelta={scaleDelta:F7} localPosition={snapshot.Node.localPosition:F7} localRotation={snapshot.Node.localRotation:F7} localScale={snapshot.Node.localScale:F7}");
                }
            }
            Debug.Log(
                $"[ContactRenderOrder] stage={stage} frame={Time.frameCount} active={DevelopmentContactPoseDisplayActive} restoredFrame={DevelopmentContactPoseDisplayRestoredFrame} baselineSameFrame={developmentContactTraceFrame == Time.frameCount} changedNodes={changed} maxLocalPositionDelta={maximumPosition:F7} maxLocalRotationDeltaDeg={maximumRotation:F5} maxLocalScaleDelta={maximumScale:F7} livePrimary={primaryAttackOrigin.position:F7} liveSecondary={secondaryAttackOrigin.position:F7} actorPosition={transform.position:F7} actorRotation={transform.rotation:F7} animatorCull={animator?.cullingMode} {DevelopmentTimingSnapshot()} readOnly=True");
            if (!remember) return;
            developmentContactTracePose.Clear();
            developmentContactTraceFrame = Time.frameCount;
            // Walks up from each socket toward this actor. The linear search keeps ancestors
            // shared by both sockets from being recorded twice.
            foreach (Transform skeletonRoot in new[] { primaryAttackOrigin, secondaryAttackOrigin })
            {
                for (Transform node = skeletonRoot; node != null; node = node.parent)
                {
                    bool seen = false;
                    foreach (var snapshot in developmentContactTracePose)
                        if (snapshot.Node == node) { seen = true; break; }
                    if (!seen)
                        developmentContactTracePose.Add((node, node.localPosition, node.localRotation, node.localScale));
                    // Stops after recording the actor root. A socket outside this hierarchy is
                    // walked all the way to its top-level parent.
                    if (node == transform) break;
                }
            }
        }
    }
}
