/*
 * Drives the on-screen presentation of one hero. `Configure` builds a model, either an
 * instantiated prefab or a primitive blockout. It then wires up the animator, animation-event
 * relay, foot placement, equipment slots, material snapshots and the ground indicators. Public
 * `Play`/`Set` methods start countdown timers and fire animator triggers. A `presentationAge`
 * argument lets late network events skip, or seek part-way into, their timeline. `Update` counts
 * the timers down and sets animator parameters. It also layers procedural offsets and tilts onto
 * the model's rest transform, keeps the model on raycast ground, and tints materials through
 * property blocks. Many read-only properties expose counters and running maxima used to check that
 * each presentation actually happened.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    /// <summary>
    /// Nothing is presented until `Configure` runs, because `Update` returns while `materialStates`
    /// is null. Per-instance counters and maxima are zeroed by every `Configure` call. The static
    /// role masks and pose counters accumulate across all instances for the life of the process.
    /// </summary>
    public class CharacterVisual : MonoBehaviour
    {
        /// <summary>
        /// Three profiler markers split the per-frame cost into the whole `Update`, the material
        /// property-block loop and the grounding raycast, so each shows up as its own sample.
        /// </summary>
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "CharacterVisual.Update");
        private static readonly ProfilerMarker MaterialFeedbackMarker = new ProfilerMarker(ProfilerCategory.Scripts, "CharacterVisual.MaterialFeedback");
        private static readonly ProfilerMarker GroundingMarker = new ProfilerMarker(ProfilerCategory.Scripts, "CharacterVisual.Grounding");
        /// <summary>
        /// Registry of enabled instances, shared by every instance. `OnEnable` adds once, and
        /// `OnDisable`/`OnDestroy` remove. `SetCombatPresentationPaused` walks it to pause or
        /// resume all of them together.
        /// </summary>
        public static readonly List<CharacterVisual> ActiveVisuals = new List<CharacterVisual>();
        /// <summary>
        /// Shader property IDs are resolved once. `CaptureMaterials` prefers `_BaseColor` over
        /// `_Color` and records 0 when a material has neither.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int RimStrengthId = Shader.PropertyToID("_RimStrength");
        /// <summary>
        /// Read once at type initialisation from the process command line. When the switch is
        /// present, `GroundVfxPosition` returns the stored `sampledGroundPoint` with the x/z it had
        /// at sampling time, instead of the root's current x/z at the sampled height.
        /// </summary>
        private static readonly bool DevelopmentLegacyGroundVfxSample = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentLegacyGroundVfxSample") >= 0;
        /// <summary>
        /// Cache of controller parameter name to type used by `HasParameter`. It is rebuilt
        /// whenever the animator or its runtime controller differs from the pair recorded in the
        /// two fields below.
        /// </summary>
        private readonly Dictionary<string, AnimatorControllerParameterType> animatorParameterTypes = new Dictionary<string, AnimatorControllerParameterType>();
        private Animator parameterCacheAnimator;
        private RuntimeAnimatorController parameterCacheController;

        /// <summary>
        /// Model instance owned by this component. Each `Configure` deactivates and destroys the
        /// previous one before creating the next.
        /// </summary>
        private GameObject spawnedModel;
        private CharacterModelProfile modelProfile;
        private CharacterEquipmentSlots equipmentSlots;
        private CharacterAnimationEventRelay animationEventRelay;
        private CharacterFootPlacement footPlacement;
        private ReviveProtectionAura reviveProtectionAura;
        /// <summary>
        /// One entry per renderer found under the spawned model when `CaptureMaterials` ran.
        /// Renderers added later (the mastery aura, and the footprint and marker that live under
        /// the root) are not in it.
        /// </summary>
        private RendererMaterialState[] materialStates;
        /// <summary>
        /// Rest transform of the spawned model, captured after the profile's placement is applied.
        /// `Update` rebuilds the model's local position, rotation and scale from these every frame,
        /// so procedural offsets never accumulate.
        /// </summary>
        private Vector3 baseScale;
        private Vector3 basePosition;
        private Quaternion baseRotation;
        /// <summary>
        /// `movementAmount` is the smoothed speed actually presented. It chases `movementTarget`,
        /// which `SetMovement` writes, at the role's acceleration or deceleration rate.
        /// </summary>
        private float movementAmount;
        private float movementTarget;
        private float turnAmount;
        private float turnTarget;
        /// <summary>
        /// Pivot countdown. Its duration comes from the locomotion profile and `pivotDirection` (+1
        /// or -1) picks which way the yaw swings.
        /// </summary>
        private float pivotRemaining;
        private float pivotDuration;
        private float pivotDirection = 1f;
        private float maximumPivotYaw;
        /// <summary>
        /// Countdowns for the start and stop lean played when input locomotion begins or ends.
        /// `PrepareAnimationInterruption` zeroes both.
        /// </summary>
        private float locomotionStartRemaining;
        private float locomotionStopRemaining;
        private float maximumBoundaryPitch;
        private float locomotionPhase;
        /// <summary>
        /// Length in seconds of one locomotion cycle. `Configure` replaces the 0.8 default with the
        /// length of a clip named "Move", floored at 0.1.
        /// </summary>
        private float locomotionCycleDuration = 0.8f;
        private float maximumLocomotionPhaseStep;
        private float maximumLocomotionRecoveryPhaseError;
        private float maximumDirectionalHitAnimatorError;
        private float maximumHitStrengthAnimatorError;
        private float footstepPhase;
        /// <summary>
        /// Vertical correction applied to the model so its ground anchor meets the raycast ground.
        /// `UpdateGrounding` smooths it with `SmoothDamp`, using `groundingVelocity` as its
        /// velocity state.
        /// </summary>
        private float groundingOffset;
        private float groundingVelocity;
        /// <summary>
        /// Attack plant window. While `attackPlantRemaining` is positive, `Update` applies the
        /// bracing tilt toward `localAttackDirection` and foot placement is told the feet are
        /// planted.
        /// </summary>
        private float attackPlantRemaining;
        private float attackPlantDuration;
        /// <summary>
        /// While positive, `SetMovement` forces the target speed to zero so a network-directed
        /// action is not overridden by input locomotion.
        /// </summary>
        private float networkActionMovementLockRemaining;
        /// <summary>
        /// All `*Remaining` timers are reduced by `Time.deltaTime` in `Update` and may go negative.
        /// Every reader tests `&gt; 0`, so a negative value simply means inactive.
        /// </summary>
        private float pulseRemaining;
        private float flashRemaining;
        private float guardRemaining;
        private float guardLayerWeight;
        private float attackRemaining;
        private float attackDuration;
        private float dashRemaining;
        private float skillRemaining;
        private float hitRemaining;
        private float hitDuration;
        private float hitStrength;
        private float actionRemaining;
        private float actionDuration;
        /// <summary>
        /// Playback rate sent as `ActionSpeed`. `BeginAction` clamps it to 0.65–1.4.
        /// </summary>
        private float actionSpeed = 1f;
        private float downedBlend;
        private float maximumAuthoredContactDistance;
        private float maximumDirectionalPose;
        /// <summary>
        /// Starts at -10 so the first authored footstep always clears the 0.055 s debounce in
        /// `OnAuthoredFootstep`.
        /// </summary>
        private float lastAuthoredFootstepTime = -10f;
        private Vector2 directionalPose;
        /// <summary>
        /// Directions stored in this transform's local space. They follow the hero's rotation until
        /// the next event rewrites them.
        /// </summary>
        private Vector3 localMoveDirection = Vector3.forward;
        private Vector3 localAttackDirection = Vector3.forward;
        private Vector3 localHitDirection;
        private Vector3 localDownedDirection;
        private Vector3 sampledGroundPoint;
        private Vector3 attackContactTarget;
        private Animator animator;
        private HeroRoleId roleId;
        private IxdetraCosmeticId cosmeticId;
        /// <summary>
        /// Attack variant 1–3, clamped in `PlayAttack`. It selects the trigger, trail side and
        /// contact arcs.
        /// </summary>
        private int attackVariant;
        /// <summary>
        /// Bit masks filled by authored contacts. The combo mask sets bit `variant-1`. The
        /// weapon-side mask sets 0b01 for a left-weapon arc and 0b10 for a right-weapon arc.
        /// </summary>
        private int lumiComboContactMask;
        private int lumiWeaponSideMask;
        private int authoredContactArcs;
        private int targetedContactArcs;
        private int bramShieldContactEvents;
        private int bramTargetedShieldContacts;
        private int bramAttackPlantCompletions;
        private int directionalPoseApplications;
        private int directionalAnimatorSamples;
        private int directionalHitPoseMask;
        private int directionalHitAnimatorMask;
        private int directionalHitAnimatorSamples;
        private int hitStrengthPoseMask;
        private int hitStrengthAnimatorMask;
        private int hitStrengthAnimatorSamples;
        private int guardedHitReactions;
        private int baseHitTriggersPlayed;
        private int pivotTransitions;
        private int locomotionStarts;
        private int locomotionStops;
        private int locomotionPhaseSamples;
        private int locomotionPhaseWraps;
        private int priorityInterruptions;
        private int locomotionPhaseRecoveries;
        /// <summary>
        /// Index of the "Guard Upper Body" layer, or -1 when the controller has none. It is only
        /// set non-negative when an animator exists, which `Update` relies on when it calls
        /// `SetLayerWeight` without a null check.
        /// </summary>
        private int guardLayerIndex = -1;
        private bool inputLocomoting;
        private bool rightFootstep;
        private bool attackContactTargetValid;
        /// <summary>
        /// Set when an interruption or directional action breaks locomotion while input still wants
        /// to move. `UpdateLocomotionRecovery` clears it once the animator's phase agrees with
        /// `locomotionPhase`.
        /// </summary>
        private bool awaitingLocomotionRecovery;
        private float maximumLightHitOffset;
        private float maximumHeavyHitOffset;
        private float bossRuneReactionRemaining;
        private float bossRuneReactionDuration;
        private float bossRuneHandoffRemaining;
        private float bossRuneHandoffDuration;
        private float bossRuneReadabilityRemaining;
        private float bossRuneReadabilityDuration;
        /// <summary>
        /// Retry state for a boss-rune authored seek that could not find its animator state on the
        /// frame it was requested. `UpdatePendingBossRuneAuthoredSeek` retries it until the
        /// remaining window runs out.
        /// </summary>
        private float bossRuneAuthoredSeekPendingAge;
        private float bossRuneAuthoredSeekPendingDuration;
        private float bossRuneAuthoredSeekPendingRemaining;
        private Vector3 localBossRuneDirection;
        private Vector3 localBossRuneHandoffDirection;
        private Vector3 localBossRuneReadabilityOffset;
        private BossRuneCharacterReaction bossRuneReaction;
        private BossRuneCharacterReaction bossRuneAuthoredSeekPendingReaction;
        private bool bossRuneAuthoredSeekPending;
        private bool bossRuneHandoffAcquired;
        private int lightHitPresentations;
        private int heavyHitPresentations;
        private int bramGuardImpactPresentations;
        private int productionLodTransitionProbes;
        private float maximumDirectionalDownedAnimatorError;
        private float maximumDownedDirectionContinuityError;
        private int directionalDownedPoseMask;
        private int directionalDownedAnimatorMask;
        private int directionalDownedAnimatorSamples;
        private bool downedLandingPlayed;
        private Transform leftArm;
        private Transform rightArm;
        private Transform leftLeg;
        private Transform rightLeg;
        private Transform masteryAura;
        private Transform readabilityFootprint;
        private Transform localHeroLocator;
        private GameObject visibilityMarker;
        private bool resultPortrait;
        private NoxCastingArm noxCastingArm;
        private Vector3 lastWorldMoveDirection;
        private Vector2 locomotionBlendDirection;
        private bool resultPortraitSubdued;
        private Quaternion leftArmBase;
        private Quaternion rightArmBase;
        private Quaternion leftLegBase;
        private Quaternion rightLegBase;
        private bool usePrototypeRig;
        private bool downed;
        private bool reviveApproaching;
        private bool reviveChanneling;
        private bool visibilityHighlighted;
        private bool presentationPaused;
        /// <summary>
        /// Realtime instant before which `UpdateFootsteps` emits no procedural footsteps. Each
        /// authored footstep pushes it 0.42 s ahead so the two sources never double up.
        /// </summary>
        private float authoredFootstepSuppressUntil;
        /// <summary>
        /// 0–1 fade for the combat readability tint, rim and footprint growth.
        /// `CombatReadabilityActive` reports it as on from 0.5 upward.
        /// </summary>
        private float combatReadabilityBlend;
        private float reviveApproachPhase;
        private float reviveChannelPulseRemaining;
        private Vector3 reviveChannelTarget;
        private Color visibilityColor;
        /// <summary>
        /// Fixed buffer for `RaycastNonAlloc`. At most eight hits are considered per frame and any
        /// further hits are dropped.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[8];
        private bool groundIndicatorsVisible = true;
        private bool visibilityMarkerAllowed = true;
        /// <summary>
        /// Animator speed saved when presentation pauses, restored on resume (1 if the saved value
        /// was not positive).
        /// </summary>
        private float animatorResumeSpeed = 1f;
        /// <summary>
        /// Shared hit-stop state for network attack hit stops and boss-rune impact holds.
        /// `networkAttackHitStopRestoreSpeed` is captured only when a stop begins from the inactive
        /// state.
        /// </summary>
        private float networkAttackHitStopRemaining;
        private float networkAttackHitStopRestoreSpeed = 1f;
        private bool networkAttackHitStopActive;

        /// <summary>
        /// Static counters and role masks shared by every instance. Masks set bit `1 &lt;&lt;
        /// (int)roleId` and are never cleared by `Configure`.
        /// </summary>
        public static int BossRuneTargetAcquirePoses { get; private set; }
        public static int BossRuneTargetReleasePoses { get; private set; }
        public static int BossRuneTargetAcquireRoleMask { get; private set; }
        public static int BossRuneTargetReleaseRoleMask { get; private set; }
        public static int HeroIntroPoseRoleMask { get; private set; }
        public static int HeroIntroCompanionIdleRoleMask { get; private set; }
        public static int HeroIntroSignatureVfxRoleMask { get; private set; }
        public static int LineupSelectionPoseRoleMask { get; private set; }
        public static int LineupCompanionIdleRoleMask { get; private set; }
        /// <summary>
        /// True only when no downed state, revive approach or channel, attack, dash, hit, boss-rune
        /// reaction or target handoff is active, and no result portrait is showing.
        /// </summary>
        internal bool NoxCastingArmAllowed => !resultPortrait && !downed && downedBlend <= 0f
                                              && !reviveChanneling && !reviveApproaching
                                              && attackRemaining <= 0f && dashRemaining <= 0f
                                              && hitRemaining <= 0f
                                              && bossRuneReactionRemaining <= 0f
                                              && bossRuneHandoffRemaining <= 0f;
        /// <summary>
        /// Stance holds while a skill is running, or when both presented and target speeds are
        /// below 0.1.
        /// </summary>
        internal bool NoxCastingArmStance => skillRemaining > 0f
                                             || (movementAmount < 0.1f && movementTarget < 0.1f);
        /// <summary>
        /// Seconds since the skill began, recovered from the countdown. If windup plus recovery is
        /// 0.8 s and 0.3 s remain, the age is 0.5 s. It is -1 when no skill is running.
        /// </summary>
        internal float NoxCastingArmAge => skillRemaining > 0f
            ? RoleSkillTiming.Windup(HeroRoleId.Nox)
              + RoleSkillTiming.Recovery(HeroRoleId.Nox)
              - skillRemaining
            : -1f;

        /// <summary>
        /// Checks that `SetResultPortrait` left the frozen state it builds for this subdued flag.
        /// That means: animator disabled with events off, layer 0 in Idle, ground indicators and
        /// mastery aura hidden, and the arms out of a straight, level pose.
        /// </summary>
        public bool ResultPortraitReady(bool subdued)
        {
            return resultPortrait
                   && resultPortraitSubdued == subdued
                   && animator != null
                   && !animator.enabled
                   && !animator.fireEvents
                   && animator.GetCurrentAnimatorStateInfo(0).IsName("Idle")
                   && GroundIndicatorsHidden
                   && (masteryAura == null || !masteryAura.gameObject.activeSelf)
                   && ResultPortraitArmsReady();
        }

        /// <summary>
        /// Needs a humanoid animator and all six arm bones, otherwise false. For non-Nox roles it
        /// passes if either hand hangs more than 8% of `PresentationHeight` below its upper arm, or
        /// either elbow bends more than 20°. At a height of 1.8 that drop is 0.144.
        /// </summary>
        private bool ResultPortraitArmsReady()
        {
            if (animator == null || !animator.isHuman) return false;
            Transform leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            Transform leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            Transform rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            Transform leftLower = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            Transform rightLower = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            if (leftUpper == null || rightUpper == null || leftHand == null
                || rightHand == null || leftLower == null || rightLower == null)
                return false;

            float requiredLift = PresentationHeight * 0.08f;
            // The Nox check matches `ApplyNoxResultArmPose`. The left hand must sit more than 18%
            // of height below the left upper arm and more than 12% of height out along the
            // horizontal shoulder line. At 1.8 those thresholds are 0.324 and 0.216.
            if (roleId == HeroRoleId.Nox)
            {
                // `shoulder` is the midpoint of the upper arms. `blade` is the horizontal unit
                // direction from the right upper arm to the left, flattened against this
                // transform's up.
                Vector3 shoulder = (leftUpper.position + rightUpper.position) * 0.5f;
                Vector3 blade = Vector3.ProjectOnPlane(
                    leftUpper.position - rightUpper.position,
                    transform.up).normalized;
                float guardHeight = leftUpper.position.y - leftHand.position.y;
                float guardBehind = Vector3.Dot(leftHand.position - shoulder, blade);
                return guardHeight > PresentationHeight * 0.18f
                       && guardBehind > PresentationHeight * 0.12f;
            }
            return leftUpper.position.y - leftHand.position.y > requiredLift
                   || rightUpper.position.y - rightHand.position.y > requiredLift
                   || Vector3.Angle(leftLower.position - leftUpper.position,
                       leftHand.position - leftLower.position) > 20f
                   || Vector3.Angle(rightLower.position - rightUpper.position,
                       rightHand.position - rightLower.position) > 20f;
        }

        /// <summary>
        /// Development readout of each term `ResultPortraitReady` uses. The two trailing "drops"
        /// are upper-arm height minus hand height for the left and right arm.
        /// </summary>
        public string DevelopmentResultPortraitDiagnostic
        {
            get
            {
                if (animator == null || !animator.isHuman) return "humanoid animator unavailable";
                Transform leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                Transform rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                Transform leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                Transform rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                if (leftUpper == null || rightUpper == null || leftHand == null || rightHand == null)
                    return "portrait arm bones unavailable";
                return string.Format(
                    "portrait={0} subdued={1} enabled={2} events={3} idle={4} state={5} ground={6} aura={7} arms={8} height={9} drops={10}/{11}",
                    resultPortrait, resultPortraitSubdued, animator.enabled, animator.fireEvents,
                    animator.GetCurrentAnimatorStateInfo(0).IsName("Idle"),
                    animator.GetCurrentAnimatorStateInfo(0).shortNameHash,
                    GroundIndicatorsHidden,
                    masteryAura != null && masteryAura.gameObject.activeSelf,
                    ResultPortraitArmsReady(), PresentationHeight,
                    leftUpper.position.y - leftHand.position.y,
                    rightUpper.position.y - rightHand.position.y);
            }
        }

        public bool GroundIndicatorsVisible { get { return groundIndicatorsVisible; } }
        /// <summary>
        /// Hidden means the flag is off and both the footprint and the occlusion marker are
        /// inactive or were never built.
        /// </summary>
        public bool GroundIndicatorsHidden {
            get {
                return !groundIndicatorsVisible
                    && (readabilityFootprint == null || !readabilityFootprint.gameObject.activeSelf)
                    && (visibilityMarker == null || !visibilityMarker.activeSelf);
            }
        }
        public int AuthoredTriggersPlayed { get; private set; }
        public int AuthoredActionTriggersPlayed { get; private set; }
        public int DownedTransitionsPlayed { get; private set; }
        public int AuthoredFootstepEvents { get; private set; }
        public int AuthoredAttackContactEvents { get; private set; }
        public int AuthoredSkillReleaseEvents { get; private set; }
        public int NetworkDirectionalActionPresentations { get; private set; }
        public float MinimumNetworkActionDirectionAlignment { get; private set; } = 1f;
        public int NetworkActionLocomotionInterruptions { get; private set; }
        public int AuthoredAnimationEventCount =>
            AuthoredFootstepEvents + AuthoredAttackContactEvents + AuthoredSkillReleaseEvents;
        public HeroRoleId RoleId { get { return roleId; } }
        public IxdetraCosmeticId CosmeticId { get { return cosmeticId; } }
        /// <summary>
        /// Blockout models carry no `CharacterModelProfile`, so this is true only for a profiled
        /// model that contains a skinned mesh, inactive children included.
        /// </summary>
        public bool UsesImportedSkinnedModel
        {
            get
            {
                return modelProfile != null
                       && spawnedModel != null
                       && spawnedModel.GetComponentInChildren<SkinnedMeshRenderer>(true) != null;
            }
        }

        public bool ProductionAttachmentContractReady
        {
            get { return modelProfile != null && modelProfile.ProductionAttachmentContractReady; }
        }

        public bool ProductionBindingOwnershipReady
        {
            get { return modelProfile != null && modelProfile.BindingOwnershipContractReady; }
        }

        public bool ProductionEquipmentContractReady
        {
            get { return equipmentSlots != null && equipmentSlots.ContractReady; }
        }

        /// <summary>
        /// Zero for prototype-rig and unprofiled models, because `Configure` only attaches
        /// equipment slots to non-prototype profiled models.
        /// </summary>
        public int ExternalEquipmentCount
        {
            get { return equipmentSlots?.ExternalEquipmentCount ?? 0; }
        }

        public int BramUpperArmCoverCount { get; private set; }
        public int BramUpperArmCoverLodRegistrations { get; private set; }
        public bool BramUpperArmCoverRequired { get; private set; }

        /// <summary>
        /// Trivially ready when no cover was needed. Otherwise both covers must exist and at least
        /// four LOD registrations must be recorded. Two covers added to the two non-final LODs of a
        /// three-LOD group gives 2 × 2 = 4.
        /// </summary>
        public bool BramUpperArmCoverReady
        {
            get {
                return !BramUpperArmCoverRequired
                       || (BramUpperArmCoverCount == 2
                           && BramUpperArmCoverLodRegistrations >= 4);
            }
        }

        public int HeroIntroPosePresentations { get; private set; }
        public int HeroIntroCompanionIdlePresentations { get; private set; }
        public int HeroIntroSignatureVfxPresentations { get; private set; }
        public int LastHeroIntroSignatureVfxParts { get; private set; }
        public int LineupSelectionPosePresentations { get; private set; }
        public int LineupCompanionIdlePresentations { get; private set; }
        public HeroRoleId LastHeroIntroPoseRole { get; private set; }
        public HeroRoleId LastLineupSelectionPoseRole { get; private set; }
        /// <summary>
        /// The intro and lineup ready checks compare the last role presented by this instance with
        /// its own role. The signature check also needs this role's bit in the static mask.
        /// </summary>
        public bool HeroIntroPoseReady => HeroIntroPosePresentations > 0 &&
                                          LastHeroIntroPoseRole == roleId;
        /// <summary>
        /// Every branch of `PresentHeroIntroSignatureVfx` records four parts, so the three-part
        /// floor holds whenever it has run.
        /// </summary>
        public bool HeroIntroSignatureVfxReady =>
            HeroIntroSignatureVfxPresentations > 0 &&
            LastHeroIntroSignatureVfxParts >= 3 &&
            (HeroIntroSignatureVfxRoleMask & (1 << (int)roleId)) != 0;
        public bool LineupSelectionPoseReady => LineupSelectionPosePresentations > 0 &&
                                                LastLineupSelectionPoseRole == roleId;
        public bool LineupCompanionIdleReady => LineupCompanionIdlePresentations > 0;
        /// <summary>
        /// Reports the first `LODGroup` under the model, inactive ones included, or 0 without a
        /// model or group.
        /// </summary>
        public int ProductionLodCount
        {
            get
            {
                return spawnedModel != null && spawnedModel.GetComponentInChildren<LODGroup>(true) != null
                    ? spawnedModel.GetComponentInChildren<LODGroup>(true).lodCount
                    : 0;
            }
        }

        /// <summary>
        /// Hit anchor must sit inside the body. With the ground at 0 and the head at 1.8, the
        /// anchor's height must lie in 0.63–1.476 and within 0.65 horizontally of the ground
        /// anchor. Bodies shorter than 0.8 fail.
        /// </summary>
        public bool ProductionHitAnchorContractReady
        {
            get
            {
                if (modelProfile == null || !ProductionAttachmentContractReady) return false;
                Vector3 ground = modelProfile.GroundAnchor.position;
                Vector3 hit = modelProfile.HitVfxAnchor.position;
                Vector3 head = modelProfile.HeadAnchor.position;
                float bodyHeight = head.y - ground.y;
                Vector3 hitOffset = hit - ground;
                hitOffset.y = 0f;
                return bodyHeight >= 0.8f
                       && hit.y >= ground.y + bodyHeight * 0.35f
                       && hit.y <= ground.y + bodyHeight * 0.82f
                       && hitOffset.magnitude <= 0.65f;
            }
        }

        /// <summary>
        /// Needs at least three LODs, each with at least one renderer, and strictly falling
        /// transition heights. The last LOD must hold fewer renderers than the first. Bram arm
        /// covers are added to every LOD but the last, which widens that gap rather than closing
        /// it.
        /// </summary>
        public bool ProductionLodTransitionContractReady
        {
            get
            {
                LODGroup group = spawnedModel != null ? spawnedModel.GetComponentInChildren<LODGroup>(true) : null;
                if (group == null) return false;
                LOD[] lods = group.GetLODs();
                if (lods.Length < 3) return false;
                for (int i = 0; i < lods.Length; i++)
                {
                    if (lods[i].renderers == null || lods[i].renderers.Length == 0)
                        return false;
                    if (i > 0 && lods[i].screenRelativeTransitionHeight >= lods[i - 1].screenRelativeTransitionHeight)
                        return false;
                }
                return lods[lods.Length - 1].renderers.Length < lods[0].renderers.Length;
            }
        }
        public int ProductionLodTransitionProbes => productionLodTransitionProbes;

        /// <summary>
        /// `Configure` turns root motion off on every animator it finds, so a humanoid avatar is
        /// normally the deciding term.
        /// </summary>
        public bool ProductionHumanoidReady
        {
            get
            {
                return animator != null
                       && animator.avatar != null
                       && animator.avatar.isHuman
                       && !animator.applyRootMotion;
            }
        }

        public bool ProductionMaterialContractReady
        {
            get
            {
                return ValidateProductionMaterials();
            }
        }

        /// <summary>
        /// Every production sub-contract must hold. `&amp;&amp;` stops at the first failing term,
        /// so later, more expensive checks are skipped.
        /// </summary>
        public bool ProductionModelContractReady
        {
            get
            {
                return UsesImportedSkinnedModel
                       && ProductionAttachmentContractReady
                       && ProductionHitAnchorContractReady
                       && ProductionBindingOwnershipReady
                       && ProductionEquipmentContractReady
                       && ProductionHumanoidReady
                       && AnimationContractReady
                       && ProductionLodCount >= 3
                       && ProductionLodTransitionContractReady
                       && ProductionMaterialContractReady;
            }
        }

        public string ProductionModelDiagnostic
        {
            get
            {
                return string.Format(
                    "skinned={0} humanoid={1} animation={2} sockets={3} hitAnchor={4} ownership={5} equipment={6} externalEquipment={7} lods={8}/transitions={9} materials={10}",
                    UsesImportedSkinnedModel,
                    ProductionHumanoidReady,
                    AnimationContractReady,
                    ProductionAttachmentContractReady,
                    ProductionHitAnchorContractReady,
                    ProductionBindingOwnershipReady,
                    ProductionEquipmentContractReady,
                    ExternalEquipmentCount,
                    ProductionLodCount,
                    ProductionLodTransitionContractReady,
                    ProductionMaterialContractReady);
            }
        }

        public bool VisibilityHighlighted { get { return visibilityHighlighted; } }
        public bool VisibilityMarkerAllowed { get { return visibilityMarkerAllowed; } }

        /// <summary>
        /// Threshold on the readability fade rather than the inputs that drive it, so it lags the
        /// conditions checked in `Update`.
        /// </summary>
        public bool CombatReadabilityActive { get { return combatReadabilityBlend >= 0.5f; } }

        /// <summary>
        /// Counts material slots able to show rim or emission feedback. Slots whose material was
        /// null keep the default state and count as neither.
        /// </summary>
        public int CombatReadabilityMaterialCount
        {
            get
            {
                int count = 0;
                if (materialStates == null) return count;
                foreach (RendererMaterialState state in materialStates)
                    foreach (MaterialSlotState slot in state.Slots)
                        if (slot.HasRim || slot.HasEmission) count++;
                return count;
            }
        }

        /// <summary>
        /// Five children means the contact shadow plus at least four runes (Bram builds four, the
        /// others more). A local hero locator adds one more child.
        /// </summary>
        public bool ReadabilityFootprintReady
        {
            get { return readabilityFootprint != null && readabilityFootprint.childCount >= 5; }
        }

        public bool LocalHeroLocatorReady
        {
            get
            {
                return localHeroLocator != null
                       && localHeroLocator.Find("Left") != null
                       && localHeroLocator.Find("Right") != null;
            }
        }

        /// <summary>
        /// Angle between the locator and the hero in degrees, or -1 without a locator. `Update`
        /// counter-rotates the locator against the footprint spin so this stays near zero.
        /// </summary>
        public float LocalHeroLocatorHeadingError
        {
            get
            {
                return localHeroLocator != null
                    ? Quaternion.Angle(localHeroLocator.rotation, transform.rotation)
                    : -1f;
            }
        }

        /// <summary>
        /// Requires the footprint's "Contact Shadow" child to render with the exact shader name
        /// "Ascent/Contact Shadow".
        /// </summary>
        public bool ContactShadowReady
        {
            get
            {
                var shadow = readabilityFootprint != null
                    ? readabilityFootprint.Find("Contact Shadow")
                    : null;
                var renderer = shadow != null ? shadow.GetComponent<Renderer>() : null;
                return renderer != null
                       && renderer.sharedMaterial != null
                       && renderer.sharedMaterial.shader != null
                       && renderer.sharedMaterial.shader.name == "Ascent/Contact Shadow";
            }
        }

        /// <summary>
        /// `HasParameter` matches both name and type, so a parameter with the right name but wrong
        /// type fails this contract.
        /// </summary>
        public bool AnimationContractReady
        {
            get
            {
                // The role-specific controller may add clips and parameters, but it must
                // keep the shared primitive presentation contract consumed by combat code.
                return animator != null
                       && HasParameter("ActionPhase", AnimatorControllerParameterType.Float)
                       && HasParameter("ActionSpeed", AnimatorControllerParameterType.Float)
                       && HasParameter("IsActing", AnimatorControllerParameterType.Bool);
            }
        }

        /// <summary>
        /// The footprint, foot-placement and revive properties below report 0, false or 0f when the
        /// component they forward to was never attached.
        /// </summary>
        public bool AnimationEventBridgeReady => animationEventRelay != null
                                                 && animationEventRelay.Ready;

        public bool FootPlacementReady
        {
            get { return footPlacement != null && footPlacement.Ready; }
        }

        public int FootPlacementApplications
        {
            get { return footPlacement != null ? footPlacement.Applications : 0; }
        }

        public float MaximumFootPlacementCorrection
        {
            get { return footPlacement != null ? footPlacement.MaximumCorrection : 0f; }
        }

        public int LocomotionFootLockApplications
        {
            get { return footPlacement != null ? footPlacement.LocomotionLockApplications : 0; }
        }

        public int LocomotionSettles
        {
            get { return footPlacement != null ? footPlacement.LocomotionSettles : 0; }
        }

        public int DirectionChangeFootReleases
        {
            get { return footPlacement != null ? footPlacement.DirectionChangeReleases : 0; }
        }

        public float MaximumLocomotionFootCorrection
        {
            get { return footPlacement != null ? footPlacement.MaximumLocomotionCorrection : 0f; }
        }

        public int DirectionalPoseApplications { get { return directionalPoseApplications; } }
        public float MaximumDirectionalPose { get { return maximumDirectionalPose; } }
        public int PivotTransitions { get { return pivotTransitions; } }
        public float MaximumPivotYaw { get { return maximumPivotYaw; } }
        public int LocomotionStarts { get { return locomotionStarts; } }
        public int LocomotionStops { get { return locomotionStops; } }
        public float MaximumBoundaryPitch { get { return maximumBoundaryPitch; } }
        public int LocomotionPhaseSamples { get { return locomotionPhaseSamples; } }
        public int LocomotionPhaseWraps { get { return locomotionPhaseWraps; } }
        public float MaximumLocomotionPhaseStep { get { return maximumLocomotionPhaseStep; } }
        public int LocomotionTransitionProbes
        {
            get { return footPlacement != null ? footPlacement.LocomotionTransitionProbes : 0; }
        }
        public float MaximumLocomotionTransitionFootDisplacement
        {
            get { return footPlacement != null ? footPlacement.MaximumLocomotionTransitionFootDisplacement : 0f; }
        }
        public int LocomotionTransitionCorrections
        {
            get { return footPlacement != null ? footPlacement.LocomotionTransitionCorrections : 0; }
        }
        public float MaximumLocomotionTransitionCorrection
        {
            get { return footPlacement != null ? footPlacement.MaximumLocomotionTransitionCorrection : 0f; }
        }
        public int PriorityInterruptions { get { return priorityInterruptions; } }
        public int LocomotionPhaseRecoveries { get { return locomotionPhaseRecoveries; } }
        public float MaximumLocomotionRecoveryPhaseError { get { return maximumLocomotionRecoveryPhaseError; } }
        public int DirectionalHitPoseMask { get { return directionalHitPoseMask; } }
        public int DirectionalHitAnimatorMask { get { return directionalHitAnimatorMask; } }
        public int DirectionalHitAnimatorSamples { get { return directionalHitAnimatorSamples; } }
        public float MaximumDirectionalHitAnimatorError { get { return maximumDirectionalHitAnimatorError; } }
        public int HitStrengthPoseMask { get { return hitStrengthPoseMask; } }
        public int HitStrengthAnimatorMask { get { return hitStrengthAnimatorMask; } }
        public int HitStrengthAnimatorSamples { get { return hitStrengthAnimatorSamples; } }
        public float MaximumHitStrengthAnimatorError { get { return maximumHitStrengthAnimatorError; } }
        public int GuardedHitReactions { get { return guardedHitReactions; } }
        public int BaseHitTriggersPlayed { get { return baseHitTriggersPlayed; } }
        public float MaximumLightHitOffset { get { return maximumLightHitOffset; } }
        public float MaximumHeavyHitOffset { get { return maximumHeavyHitOffset; } }
        public int LightHitPresentations { get { return lightHitPresentations; } }
        public int HeavyHitPresentations { get { return heavyHitPresentations; } }
        public int BramGuardImpactPresentations { get { return bramGuardImpactPresentations; } }
        public int SurvivalHitReactionPresentations { get; private set; }
        public int SurvivalHitReactionSeekApplications { get; private set; }
        public int SurvivalHitReactionLateSkipped { get; private set; }
        public float LastSurvivalHitReactionPresentationAge { get; private set; }
        public int BossRuneHitStaggerPresentations { get; private set; }
        public int BossRuneDodgeRecoveryPresentations { get; private set; }
        public int BossRuneInterceptGuardPresentations { get; private set; }
        public int BossRuneAuthoredReactionTriggersPlayed { get; private set; }
        /// <summary>
        /// `bossRuneReaction` keeps its last value after the timer expires. This property reports
        /// `None` once the countdown has run out.
        /// </summary>
        public BossRuneCharacterReaction ActiveBossRuneReaction =>
            bossRuneReactionRemaining > 0f ? bossRuneReaction : BossRuneCharacterReaction.None;
        /// <summary>
        /// All three boss-rune triggers must exist. Missing ones make the `Play` methods fall back
        /// to generic triggers, or to none.
        /// </summary>
        public bool BossRuneAuthoredReactionContractReady =>
            HasParameter("BossRuneHit", AnimatorControllerParameterType.Trigger)
            && HasParameter("BossRuneDodge", AnimatorControllerParameterType.Trigger)
            && HasParameter("BossRuneIntercept", AnimatorControllerParameterType.Trigger);
        public int BossRuneReadabilityPresentations { get; private set; }
        public float MaximumBossRuneReadabilityOffset { get; private set; }
        public int BossRuneSocketAccentPresentations { get; private set; }
        public int BossRuneSocketTrailPresentations { get; private set; }
        public int BossRuneContactSocketPresentations { get; private set; }
        public int BossRuneContactSocketMask { get; private set; }
        public int BossRuneDodgeAfterimagePresentations { get; private set; }
        public Vector3 LastBossRuneContactPosition { get; private set; }
        public BossRuneContactSocket LastBossRuneContactSocket { get; private set; }
        /// <summary>
        /// Uses layer 0 state when the animator has layers, else a default struct. Speed reads -1
        /// without an animator. Round-trip formatting keeps exact float values comparable between
        /// readouts.
        /// </summary>
        public string DevelopmentRunePoseReadout()
        {
            var state = animator != null && animator.layerCount > 0
                ? animator.GetCurrentAnimatorStateInfo(0)
                : default(AnimatorStateInfo);
            return string.Format(
                "visual={0} root={1} scale={2} animator={3} state={4} normalized={5:R} speed={6:R} paused={7} hold={8}/{9:R}",
                GetInstanceID(), transform.position.ToString("F6"), transform.lossyScale.ToString("F6"),
                animator != null, state.fullPathHash, state.normalizedTime,
                animator != null ? animator.speed : -1f,
                presentationPaused, networkAttackHitStopActive, networkAttackHitStopRemaining);
        }
        /// <summary>
        /// Stamped only by `PlayBossRuneContactSocket` when rune delivery tracing is enabled. They
        /// stay -1 and 0 otherwise.
        /// </summary>
        int developmentRuneContactFrame = -1;
        long developmentRuneContactStamp;
        /// <summary>
        /// Compares the contact position snapshotted when the socket last fired with the position
        /// the same socket resolves to now, to show how far the pose has moved since.
        /// </summary>
        public string DevelopmentRuneContactReadout(BossRuneCharacterReaction reaction)
        {
            Vector3 live = GetBossRuneContactPosition(reaction);
            return string.Format(
                "contactFrame={0} contactStamp={1} contactIndex={2} socket={3} snapshot={4} live={5} snapshotToLive={6:R} {7}",
                developmentRuneContactFrame, developmentRuneContactStamp,
                BossRuneContactSocketPresentations, LastBossRuneContactSocket,
                LastBossRuneContactPosition.ToString("F6"), live.ToString("F6"),
                Vector3.Distance(LastBossRuneContactPosition, live), DevelopmentRunePoseReadout());
        }
        public int BossRuneRoleGlyphPresentations { get; private set; }
        public float MaximumBossRuneRoleGlyphScreenDiameter { get; private set; }
        public float MaximumBossRuneRoleGlyphLineWidth { get; private set; }
        public float MaximumBossRuneRoleGlyphLodScale { get; private set; }
        public float LastBossRunePresentationAge { get; private set; }
        public float MaximumBossRunePresentationAge { get; private set; }
        public float LastBossRuneRoleGlyphPresentationAge { get; private set; }
        public int BossRuneAuthoredReactionSeekApplications { get; private set; }
        public float MaximumBossRuneAuthoredReactionSeekError { get; private set; }
        public int BossRuneLatePresentationsSkipped { get; private set; }
        public int BossRuneTargetAcquirePosePresentations { get; private set; }
        public int BossRuneTargetReleasePosePresentations { get; private set; }
        public float MaximumBossRuneTargetHandoffPose { get; private set; }
        public bool ReviveProtectionAuraActive => reviveProtectionAura != null
                                                  && reviveProtectionAura.Active;
        public int ReviveProtectionAuraPresentations => reviveProtectionAura != null
                                                        ? reviveProtectionAura.Presentations
                                                        : 0;
        public bool ReviveProtectionEndingWarningActive =>
            reviveProtectionAura != null && reviveProtectionAura.EndingWarningActive;
        public int ReviveProtectionEndingWarnings =>
            reviveProtectionAura != null ? reviveProtectionAura.EndingWarnings : 0;
        public int ReviveProtectionEndingWarningTimelineSeeks =>
            reviveProtectionAura != null ? reviveProtectionAura.EndingWarningTimelineSeeks : 0;
        public float LastReviveProtectionEndingWarningPresentationAge =>
            reviveProtectionAura != null
                ? reviveProtectionAura.LastEndingWarningPresentationAge : 0f;
        public float ReviveProtectionAuraFraction => reviveProtectionAura != null
                                                     ? reviveProtectionAura.Fraction
                                                     : 0f;
        public int ReviveProtectionResultAuraPresentations { get; private set; }
        public int ReviveProtectionResultAuraTimelineSeeks { get; private set; }
        public int ReviveProtectionResultAuraLateSkipped { get; private set; }
        public float LastReviveProtectionResultAuraPresentationAge { get; private set; }
        public int DirectionalDownedPoseMask { get { return directionalDownedPoseMask; } }
        public int DirectionalDownedAnimatorMask { get { return directionalDownedAnimatorMask; } }
        public int DirectionalDownedAnimatorSamples { get { return directionalDownedAnimatorSamples; } }
        public float MaximumDirectionalDownedAnimatorError { get { return maximumDirectionalDownedAnimatorError; } }
        public float MaximumDownedDirectionContinuityError { get { return maximumDownedDirectionContinuityError; } }
        public int DownedLandingPresentations { get; private set; }
        public int ReviveTransitionsPlayed { get; private set; }
        public int ReviveRisePresentations { get; private set; }
        public bool ReviveApproachActive { get { return reviveApproaching; } }
        public float ReviveApproachPhase { get { return reviveApproachPhase; } }
        public int ReviveApproachesStarted { get; private set; }
        public int ReviveApproachesEnded { get; private set; }
        public bool ReviveChannelActive { get { return reviveChanneling; } }
        public int ReviveChannelsStarted { get; private set; }
        public int ReviveChannelsEnded { get; private set; }
        public int ReviveChannelVfxPulses { get; private set; }
        public float ReviveChannelTargetDistance
        {
            get { return reviveChanneling ? Vector3.Distance(transform.position, reviveChannelTarget) : 0f; }
        }
        public bool ReviveHandIkReady { get { return footPlacement != null && footPlacement.ReviveHandIkReady; } }
        public int ReviveHandIkApplications { get { return footPlacement != null ? footPlacement.ReviveIkApplications : 0; } }
        public int ReviveHandIkReleases { get { return footPlacement != null ? footPlacement.ReviveIkReleases : 0; } }
        public int ReviveHandIkRoleMask { get { return footPlacement != null ? footPlacement.ReviveIkRoleMask : 0; } }
        public float MaximumReviveHandIkReach { get { return footPlacement != null ? footPlacement.MaximumReviveIkReach : 0f; } }
        public float MaximumReviveHandIkTargetError { get { return footPlacement != null ? footPlacement.MaximumReviveIkTargetError : 0f; } }
        public int ReviveApproachFootLocks { get { return footPlacement != null ? footPlacement.ReviveApproachFootLocks : 0; } }
        public int DevelopmentDirectionalAnimatorSamples => directionalAnimatorSamples;
        public int LumiComboContactMask { get { return lumiComboContactMask; } }
        public int LumiWeaponSideMask { get { return lumiWeaponSideMask; } }
        public int AuthoredContactArcs { get { return authoredContactArcs; } }
        public int TargetedContactArcs { get { return targetedContactArcs; } }
        public float MaximumAuthoredContactDistance { get { return maximumAuthoredContactDistance; } }
        public float MovementPresentationBlend => movementAmount;
        public bool AttackPresentationActive => attackRemaining > 0f;
        public bool AttackPlantActive => attackPlantRemaining > 0f;
        public bool DashPresentationActive => dashRemaining > 0f;
        public int LumiDashCancelTransitions { get; private set; }
        public int NetworkDashPresentations { get; private set; }
        public int NetworkDashTimelineSeeks { get; private set; }
        public int NetworkDashLateSkips { get; private set; }
        public int NetworkAttackPresentations { get; private set; }
        public int NetworkAttackTimelineSeeks { get; private set; }
        public int NetworkAttackLateSkips { get; private set; }
        public int NetworkAttackHitStops { get; private set; }
        public int NetworkAttackHitStopLateSkips { get; private set; }
        public int BossRuneImpactHolds { get; private set; }
        public int BossRuneImpactHoldLateSkips { get; private set; }
        public float LastBossRuneImpactHoldDuration { get; private set; }
        public int BramShieldContactEvents { get { return bramShieldContactEvents; } }
        public int BramTargetedShieldContacts { get { return bramTargetedShieldContacts; } }
        public int BramAttackPlantCompletions { get { return bramAttackPlantCompletions; } }

        /// <summary>
        /// `Configure` puts the whole model hierarchy on layer 30 both before and after adding
        /// covers and the aura. Any renderer on another layer, or a model with no renderers, fails.
        /// </summary>
        public bool CombatLightingLayerReady
        {
            get
            {
                if (spawnedModel == null) return false;
                Renderer[] renderers = spawnedModel.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length == 0) return false;
                foreach (Renderer renderer in renderers)
                    if (renderer.gameObject.layer != 30) return false;
                return true;
            }
        }

        /// <summary>
        /// Every material slot of every renderer under the model must be non-null with a shader.
        /// Each must also carry a `RenderPipeline` tag of "UniversalPipeline" or use a shader under
        /// "Universal Render Pipeline/". A model with no renderers fails.
        /// </summary>
        private bool ValidateProductionMaterials()
        {
            if (spawnedModel == null) return false;
            Renderer[] renderers = spawnedModel.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return false;
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null) return false;
                    string shaderName = material.shader.name;
                    string renderPipeline = material.GetTag("RenderPipeline", false, string.Empty);
                    if (renderPipeline != "UniversalPipeline" && !shaderName.StartsWith("Universal Render Pipeline/", System.StringComparison.Ordinal))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Guarded so re-enabling never adds a duplicate.
        /// </summary>
        private void OnEnable()
        {
            if (!ActiveVisuals.Contains(this)) ActiveVisuals.Add(this);
        }
        /// <summary>
        /// Ends any hit stop first while not paused, so the animator gets its pre-stop speed back.
        /// The unpause then restores the speed saved at pause time. The instance leaves the
        /// registry only after both.
        /// </summary>
        private void OnDisable()
        {
            EndNetworkAttackHitStop();
            SetPresentationPaused(false);
            ActiveVisuals.Remove(this);
        }

        /// <summary>
        /// Iterates the shared registry from the end. Destroyed components compare equal to null in
        /// Unity and are skipped.
        /// </summary>
        public static void SetCombatPresentationPaused(bool value)
        {
            for (int i = ActiveVisuals.Count - 1; i >= 0; i--)
                if (ActiveVisuals[i] != null) ActiveVisuals[i].SetPresentationPaused(value);
        }

        /// <summary>
        /// Can be called repeatedly. Each call tears down the previous model and returns every
        /// timer and per-instance counter to its starting value. It then builds the new model,
        /// picks its animator, attaches helper components and rebuilds the ground indicators. The
        /// override, when given, wins over the equipped cosmetic.
        /// </summary>
        public void Configure(HeroRoleDefinition role, IxdetraCosmeticId? cosmeticOverride = null)
        {
            noxCastingArm = null;
            lastWorldMoveDirection = transform.forward;
            locomotionBlendDirection = Vector2.zero;
            resultPortrait = false;
            if (spawnedModel != null)
            {
                // `Destroy` is deferred to the end of the frame, so deactivating first keeps the
                // old model from rendering or animating alongside the new one.
                spawnedModel.SetActive(false);
                Destroy(spawnedModel);
            }
            // Resetting every timer here ensures no action, hit or reaction from the previous
            // model bleeds into the new one's first `Update`.
            attackRemaining = 0f; attackDuration = 0f; dashRemaining = 0f; skillRemaining = 0f;
            pulseRemaining = 0f; flashRemaining = 0f; hitDuration = 0f; hitStrength = 0f; animator = null;
            modelProfile = null;
            equipmentSlots = null;
            animationEventRelay = null;
            footPlacement = null;
            guardLayerIndex = -1;
            guardLayerWeight = 0f;
            usePrototypeRig = false;
            presentationPaused = false;
            animatorResumeSpeed = 1f;
            networkAttackHitStopRemaining = 0f;
            networkAttackHitStopRestoreSpeed = 1f;
            networkAttackHitStopActive = false;
            NetworkAttackHitStops = 0;
            NetworkAttackHitStopLateSkips = 0;
            BossRuneImpactHolds = 0;
            BossRuneImpactHoldLateSkips = 0;
            LastBossRuneImpactHoldDuration = 0f;
            downed = false; reviveApproaching = false; reviveApproachPhase = 0f;
            reviveChanneling = false; reviveChannelPulseRemaining = 0f;
            downedBlend = 0f; guardRemaining = 0f; hitRemaining = 0f; actionRemaining = 0f; actionDuration = 0f; actionSpeed = 1f;
            AuthoredTriggersPlayed = 0;
            AuthoredActionTriggersPlayed = 0;
            DownedTransitionsPlayed = 0;
            ReviveApproachesStarted = ReviveApproachesEnded = 0;
            ReviveChannelsStarted = ReviveChannelsEnded = ReviveChannelVfxPulses = 0;
            AuthoredFootstepEvents = 0;
            AuthoredAttackContactEvents = 0;
            AuthoredSkillReleaseEvents = 0;
            NetworkDirectionalActionPresentations = 0;
            NetworkActionLocomotionInterruptions = 0;
            MinimumNetworkActionDirectionAlignment = 1f;
            LumiDashCancelTransitions = 0;
            NetworkDashPresentations = 0;
            NetworkDashTimelineSeeks = 0;
            NetworkDashLateSkips = 0;
            NetworkAttackPresentations = 0;
            NetworkAttackTimelineSeeks = 0;
            NetworkAttackLateSkips = 0;
            authoredFootstepSuppressUntil = 0f;
            lastAuthoredFootstepTime = -10f;
            movementAmount = 0f; movementTarget = 0f; turnAmount = 0f; turnTarget = 0f;
            pivotRemaining = 0f; pivotDuration = 0f; pivotDirection = 1f; pivotTransitions = 0; maximumPivotYaw = 0f;
            locomotionStartRemaining = 0f; locomotionStopRemaining = 0f; locomotionStarts = 0; locomotionStops = 0;
            maximumBoundaryPitch = 0f; locomotionPhase = 0f; locomotionCycleDuration = 0.8f;
            maximumLocomotionPhaseStep = 0f; locomotionPhaseSamples = 0; locomotionPhaseWraps = 0;
            priorityInterruptions = 0; locomotionPhaseRecoveries = 0; maximumLocomotionRecoveryPhaseError = 0f;
            directionalHitPoseMask = directionalHitAnimatorMask = 0; directionalHitAnimatorSamples = 0;
            maximumDirectionalHitAnimatorError = 0f; awaitingLocomotionRecovery = false; inputLocomoting = false;
            directionalPose = Vector2.zero; directionalPoseApplications = 0; directionalAnimatorSamples = 0;
            maximumDirectionalPose = 0f;
            footstepPhase = 0f; groundingOffset = 0f; groundingVelocity = 0f;
            attackPlantRemaining = 0f; attackPlantDuration = 0f;
            networkActionMovementLockRemaining = 0f;
            // Placeholder ground point one unit below the root until `UpdateGrounding` finds real
            // ground. The contact target is invalid until a network attack supplies one.
            sampledGroundPoint = transform.position + Vector3.down;
            attackContactTarget = transform.position + transform.forward; attackContactTargetValid = false;
            lumiComboContactMask = lumiWeaponSideMask = 0; authoredContactArcs = targetedContactArcs = 0;
            bramShieldContactEvents = bramTargetedShieldContacts = bramAttackPlantCompletions = 0;
            maximumAuthoredContactDistance = 0f;
            localMoveDirection = Vector3.forward;
            localAttackDirection = Vector3.forward;
            localHitDirection = Vector3.back;
            localDownedDirection = Vector3.back;
            hitStrengthPoseMask = hitStrengthAnimatorMask = hitStrengthAnimatorSamples = 0;
            maximumHitStrengthAnimatorError = 0f;
            guardedHitReactions = baseHitTriggersPlayed = 0;
            maximumLightHitOffset = maximumHeavyHitOffset = 0f;
            lightHitPresentations = heavyHitPresentations = bramGuardImpactPresentations = 0;
            productionLodTransitionProbes = 0;
            SurvivalHitReactionPresentations = 0;
            SurvivalHitReactionSeekApplications = 0;
            SurvivalHitReactionLateSkipped = 0;
            LastSurvivalHitReactionPresentationAge = 0f;
            ReviveProtectionResultAuraPresentations = 0;
            ReviveProtectionResultAuraTimelineSeeks = 0;
            ReviveProtectionResultAuraLateSkipped = 0;
            LastReviveProtectionResultAuraPresentationAge = 0f;
            bossRuneReactionRemaining = 0f;
            bossRuneReactionDuration = 0f;
            bossRuneHandoffRemaining = 0f;
            bossRuneHandoffDuration = 0f;
            bossRuneHandoffAcquired = false;
            bossRuneReadabilityRemaining = 0f;
            bossRuneReadabilityDuration = 0f;
            bossRuneReaction = BossRuneCharacterReaction.None;
            localBossRuneDirection = Vector3.forward;
            localBossRuneHandoffDirection = Vector3.forward;
            localBossRuneReadabilityOffset = Vector3.zero;
            BossRuneHitStaggerPresentations = 0;
            BossRuneDodgeRecoveryPresentations = 0;
            BossRuneInterceptGuardPresentations = 0;
            BossRuneAuthoredReactionTriggersPlayed = 0;
            BossRuneTargetAcquirePosePresentations = 0;
            BossRuneTargetReleasePosePresentations = 0;
            MaximumBossRuneTargetHandoffPose = 0f;
            BossRuneReadabilityPresentations = 0;
            MaximumBossRuneReadabilityOffset = 0f;
            BossRuneSocketAccentPresentations = 0;
            BossRuneSocketTrailPresentations = 0;
            BossRuneRoleGlyphPresentations = 0;
            MaximumBossRuneRoleGlyphScreenDiameter = 0f;
            MaximumBossRuneRoleGlyphLineWidth = 0f;
            MaximumBossRuneRoleGlyphLodScale = 0f;
            LastBossRunePresentationAge = 0f;
            MaximumBossRunePresentationAge = 0f;
            LastBossRuneRoleGlyphPresentationAge = 0f;
            BossRuneAuthoredReactionSeekApplications = 0;
            MaximumBossRuneAuthoredReactionSeekError = 0f;
            BossRuneLatePresentationsSkipped = 0;
            directionalDownedPoseMask = directionalDownedAnimatorMask = directionalDownedAnimatorSamples = 0;
            maximumDirectionalDownedAnimatorError = maximumDownedDirectionContinuityError = 0f;
            downedLandingPlayed = false;
            DownedLandingPresentations = ReviveTransitionsPlayed = ReviveRisePresentations = 0;
            bossRuneAuthoredSeekPending = false;
            bossRuneAuthoredSeekPendingReaction = BossRuneCharacterReaction.None;
            bossRuneAuthoredSeekPendingAge = bossRuneAuthoredSeekPendingDuration = bossRuneAuthoredSeekPendingRemaining = 0f;
            BossRuneContactSocketPresentations = 0;
            BossRuneContactSocketMask = 0;
            BossRuneDodgeAfterimagePresentations = 0;
            LastBossRuneContactPosition = Vector3.zero;
            LastBossRuneContactSocket = BossRuneContactSocket.None;
            BramUpperArmCoverCount = 0;
            BramUpperArmCoverLodRegistrations = 0;
            BramUpperArmCoverRequired = false;
            roleId = role.Id;
            cosmeticId = cosmeticOverride ?? MetaProgression.GetEquippedCosmetic(role.Id);
            developmentRuneContactFrame = -1;
            developmentRuneContactStamp = 0;
            visibilityColor = role.AccentColor;
            // Reuses an existing aura component on this object, or adds one.
            reviveProtectionAura = GetComponent<ReviveProtectionAura>();
            if (reviveProtectionAura == null)
                reviveProtectionAura = gameObject.AddComponent<ReviveProtectionAura>();
            reviveProtectionAura.Configure(this, role.AccentColor);

            // The root's own renderer, if any, is hidden in both branches so only the spawned
            // model shows.
            Renderer primitive = GetComponent<Renderer>();
            if (role.CharacterModelPrefab == null)
            {
                if (primitive != null) primitive.enabled = false;
                spawnedModel = BuildBlockout(role);
            }
            else
            {
                if (primitive != null) primitive.enabled = false;
                spawnedModel = Instantiate(role.CharacterModelPrefab, transform);
                spawnedModel.name = role.DisplayName + " Model";
                spawnedModel.transform.localPosition = Vector3.zero;
                spawnedModel.transform.localRotation = Quaternion.identity;
            }
            // The layer is applied now so rest values and the profile see the final layer. It is
            // applied again at the end to cover parts created afterwards.
            SetLayerRecursively(spawnedModel.transform, 30);
            baseScale = spawnedModel.transform.localScale;
            basePosition = spawnedModel.transform.localPosition;
            baseRotation = spawnedModel.transform.localRotation;
            modelProfile = spawnedModel.GetComponent<CharacterModelProfile>();
            // `ApplyPlacement` can move, rotate or scale the model, so the rest transform is
            // captured again afterwards.
            if (modelProfile != null)
            {
                modelProfile.ApplyPlacement();
                baseScale = spawnedModel.transform.localScale;
                basePosition = spawnedModel.transform.localPosition;
                baseRotation = spawnedModel.transform.localRotation;
                animator = modelProfile.Animator;
                if (animator != null) animator.applyRootMotion = false;
                // Prototype-tinted profiles colour each renderer by name through `PrototypeColor`.
                // They also use the procedural arm/leg rig instead of equipment slots.
                if (modelProfile.UsePrototypeTint)
                    foreach (Renderer renderer in spawnedModel.GetComponentsInChildren<Renderer>(true))
                        RuntimeMaterials.ApplyTint(renderer, PrototypeColor(role, renderer.name));
                usePrototypeRig = modelProfile.UsePrototypeTint;
                // Equipment slots are reused if present on the model, otherwise added, and
                // configured only for production (non-prototype) profiles.
                if (!usePrototypeRig)
                {
                    equipmentSlots = spawnedModel.GetComponent<CharacterEquipmentSlots>();
                    if (equipmentSlots == null) equipmentSlots = spawnedModel.AddComponent<CharacterEquipmentSlots>();
                    equipmentSlots.Configure(role, modelProfile);
                }
            }
            else
            {
                animator = spawnedModel.GetComponentInChildren<Animator>();
                if (animator != null) animator.applyRootMotion = false;
                usePrototypeRig = false;
            }

            // The first clip named "Move" sets the locomotion cycle, so `LocomotionPhase` tracks
            // that clip's length.
            if (animator != null)
            {
                foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                {
                    if (clip != null && clip.name == "Move")
                    {
                        locomotionCycleDuration = Mathf.Max(0.1f, clip.length);
                        break;
                    }
                }
                // Events must fire so authored footsteps, contacts and releases reach the relay.
                // `SetResultPortrait` turns them off again.
                animator.fireEvents = true;
                animationEventRelay = animator.GetComponent<CharacterAnimationEventRelay>();
                if (animationEventRelay == null)
                    animationEventRelay = animator.gameObject.AddComponent<CharacterAnimationEventRelay>();
                animationEventRelay.Initialize(this);
                footPlacement = animator.GetComponent<CharacterFootPlacement>();
                if (footPlacement == null) footPlacement = animator.gameObject.AddComponent<CharacterFootPlacement>();
                footPlacement.Initialize(this, modelProfile);
                // The guard layer starts at zero weight. `Update` then eases it for Bram only.
                guardLayerIndex = animator.GetLayerIndex("Guard Upper Body");
                if (guardLayerIndex >= 0) animator.SetLayerWeight(guardLayerIndex, 0f);
            }
            // The casting-arm helper is attached only to a humanoid Nox whose model contains a
            // `NoxStaffGrip`. Otherwise `noxCastingArm` stays null and every `?.` call on it is
            // skipped.
            if (role.Id == HeroRoleId.Nox && animator != null && animator.isHuman
                && spawnedModel.GetComponentInChildren<NoxStaffGrip>() != null)
            {
                noxCastingArm = spawnedModel.GetComponent<NoxCastingArm>();
                if (noxCastingArm == null)
                    noxCastingArm = spawnedModel.AddComponent<NoxCastingArm>();
                noxCastingArm.Initialize(this, animator);
            }
            // Order matters. Covers are built before `CaptureMaterials` so their materials are
            // snapshotted. The footprint exists before `SetGroundIndicatorsVisible` toggles it.
            // The aura is built after the material capture, so its glow is not overridden by the
            // feedback loop.
            BuildBramUpperArmCovers(role);
            CachePrototypeRig();
            CaptureMaterials(role);
            BuildReadabilityFootprint(role);
            BuildVisibilityMarker(role);
            SetGroundIndicatorsVisible(groundIndicatorsVisible);
            BuildMasteryCosmetic(role);
            SetLayerRecursively(spawnedModel.transform, 30);
            // "Spawn" counts toward `AuthoredTriggersPlayed` but is excluded from the
            // action-trigger count.
            Trigger("Spawn");
        }


        /// <summary>
        /// Only for a humanoid Bram whose model has a renderer whose name contains
        /// "Male_Ranger_Arms" without "Bracer" (case-insensitive). The shared material is loaded
        /// from Resources. If it fails to load, each cylinder keeps its default material.
        /// </summary>
        private void BuildBramUpperArmCovers(HeroRoleDefinition role)
        {
            if (role.Id != HeroRoleId.Bram || animator == null || !animator.isHuman || spawnedModel == null)
                return;
            foreach (Renderer renderer in spawnedModel.GetComponentsInChildren<Renderer>(true))
                if (renderer.name.Contains("Male_Ranger_Arms", System.StringComparison.OrdinalIgnoreCase)
                    && !renderer.name.Contains("Bracer", System.StringComparison.OrdinalIgnoreCase))
                { BramUpperArmCoverRequired = true; break; }
            if (!BramUpperArmCoverRequired) return;

            var aegisMaterial = UnityEngine.Resources.Load<Material>(
                "Characters/ProductionMaterials/Bram_Equipment");
            var covers = new List<Renderer>();
            BuildBramUpperArmCover(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                "Aegis Upper Arm Cover L", aegisMaterial, covers);
            BuildBramUpperArmCover(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
                "Aegis Upper Arm Cover R", aegisMaterial, covers);

            // Register the covers with every LOD except the last one.
            LODGroup group = spawnedModel != null ? spawnedModel.GetComponentInChildren<LODGroup>(true) : null;
            if (group != null && covers.Count > 0)
            {
                LOD[] lods = group.GetLODs();
                // Skips the last (lowest-detail) LOD. With three LODs, LOD0 and LOD1 each gain the
                // covers, and two covers give four registrations.
                for (int i = 0; i < lods.Length - 1; i++)
                {
                    // `GetLODs` returns copies, so the renderer arrays are rebuilt and written
                    // back with `SetLODs`, followed by a bounds recalculation.
                    var registered = new List<Renderer>(lods[i].renderers);
                    registered.AddRange(covers);
                    lods[i].renderers = registered.ToArray();
                    BramUpperArmCoverLodRegistrations += covers.Count;
                }
                group.SetLODs(lods);
                group.RecalculateBounds();
            }
        }

        /// <summary>
        /// Parents a cylinder to the upper-arm bone, 43% of the way toward the elbow, rotated so
        /// the cylinder's axis runs along the bone. It is skipped if either bone is missing or the
        /// elbow lies within 0.1 units of the shoulder joint. The collider is destroyed so the
        /// cover has no physics presence.
        /// </summary>
        private void BuildBramUpperArmCover(HumanBodyBones upperBone, HumanBodyBones lowerBone,
            string partName, UnityEngine.Material material, List<Renderer> renderers)
        {
            Transform upper = animator.GetBoneTransform(upperBone);
            Transform lower = animator.GetBoneTransform(lowerBone);
            if (upper == null || lower == null) return;
            Vector3 axis = upper.InverseTransformPoint(lower.position);
            if (axis.sqrMagnitude < 0.01f) return;

            GameObject cover = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cover.name = partName;
            cover.transform.SetParent(upper, false);
            cover.transform.localPosition = axis * 0.43f;
            cover.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis.normalized);
            cover.transform.localScale = new Vector3(0.145f, 0.105f, 0.145f);
            Collider collider = cover.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            Renderer renderer = cover.GetComponent<Renderer>();
            if (material != null) renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderers.Add(renderer);
            BramUpperArmCoverCount++;
        }

        /// <summary>
        /// Ground point used by VFX. By default it is the root's current x/z at the last sampled
        /// ground height.
        /// </summary>
        public Vector3 GroundVfxPosition
        {
            get {
                if (DevelopmentLegacyGroundVfxSample)
                    return sampledGroundPoint;
                return new Vector3(transform.position.x, sampledGroundPoint.y, transform.position.z);
            }
        }

        /// <summary>
        /// Fall back to the root and root + 1.45 up when there is no profile, making the fallback
        /// height 1.45.
        /// </summary>
        public Vector3 PresentationGroundPosition
        {
            get { return modelProfile != null ? modelProfile.GroundAnchor.position : transform.position; }
        }

        public Vector3 PresentationHeadPosition
        {
            get { return modelProfile != null ? modelProfile.HeadAnchor.position : transform.position + Vector3.up * 1.45f; }
        }

        /// <summary>
        /// Floored at 0.8 so the ratio thresholds in the portrait and arm checks never collapse on
        /// a degenerate rig.
        /// </summary>
        public float PresentationHeight
        {
            get { return Mathf.Max(0.8f, PresentationHeadPosition.y - PresentationGroundPosition.y); }
        }

        /// <summary>
        /// Moves the model in world space. `Update` rewrites the model's local position from
        /// `basePosition` every frame, so this offset lasts only until the next `Update` and never
        /// accumulates.
        /// </summary>
        public void ApplyFootPlacementOffset(Vector3 worldOffset)
        {
            if (spawnedModel != null) spawnedModel.transform.position += worldOffset;
        }

        /// <summary>
        /// An anchor equal to the profile's own transform counts as unset, so the root + 0.9 up
        /// fallback is used instead.
        /// </summary>
        public Vector3 CenterVfxPosition
        {
            get {
                return modelProfile != null && modelProfile.CenterVfxAnchor != modelProfile.transform
                    ? modelProfile.CenterVfxAnchor.position
                    : transform.position + Vector3.up * 0.9f;
            }
        }

        public Vector3 HitVfxPosition
        {
            get {
                return modelProfile != null && modelProfile.HitVfxAnchor != modelProfile.transform
                    ? modelProfile.HitVfxAnchor.position
                    : CenterVfxPosition;
            }
        }

        /// <summary>
        /// 62% of the way from the ground VFX point to the body centre.
        /// </summary>
        public Vector3 ReviveContactPosition
        {
            get { return Vector3.Lerp(GroundVfxPosition, CenterVfxPosition, 0.62f); }
        }

        public Vector3 HeadVfxPosition
        {
            get {
                return modelProfile != null && modelProfile.HeadAnchor != modelProfile.transform
                    ? modelProfile.HeadAnchor.position
                    : transform.position + Vector3.up * 1.45f;
            }
        }

        /// <summary>
        /// Falls through the profile hand socket, then a point 0.42 below and 0.08 ahead of a
        /// prototype arm, then a fixed local offset ±0.46 to the side at 0.82 height.
        /// </summary>
        public Vector3 GetHandVfxPosition(bool right)
        {
            Transform anchor = modelProfile == null ? null : right ? modelProfile.RightHandSocket : modelProfile.LeftHandSocket;
            if (anchor != null) return anchor.position;
            Transform arm = right ? rightArm : leftArm;
            if (arm != null) return arm.TransformPoint(Vector3.down * 0.42f + Vector3.forward * 0.08f);
            return transform.TransformPoint(new Vector3(right ? 0.46f : -0.46f, 0.82f, 0.24f));
        }

        /// <summary>
        /// Weapon tip falls back to a role-specific reach down the prototype arm (0.88 Lumi, 0.7
        /// Bram, 1.02 otherwise), then to the hand position.
        /// </summary>
        public Vector3 GetWeaponVfxPosition(bool right)
        {
            Transform anchor = modelProfile == null ? null : right ? modelProfile.RightWeaponTip : modelProfile.LeftWeaponTip;
            if (anchor != null) return anchor.position;
            Transform arm = right ? rightArm : leftArm;
            if (arm != null)
            {
                float length = roleId == HeroRoleId.Lumi ? 0.88f : roleId == HeroRoleId.Bram ? 0.7f : 1.02f;
                return arm.TransformPoint(Vector3.down * length + Vector3.forward * 0.1f);
            }
            return GetHandVfxPosition(right);
        }

        /// <summary>
        /// `presentationAge` is how far into the attack the event already is. At or past the full
        /// windup-plus-recovery it is skipped, and counted as late only when the age is positive.
        /// Otherwise only the remainder plays: with a 0.6 s total and age 0.15, the timers run 0.45
        /// s and the clip is seeked to 0.25.
        /// </summary>
        public void PlayAttack(int variant = 1, float presentationAge = 0f)
        {
            float totalDuration = RoleAttackTiming.Windup(roleId) + RoleAttackTiming.Recovery(roleId);
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= totalDuration)
            {
                if (presentationAge > 0f)
                    NetworkAttackLateSkips++;
                return;
            }

            // Priority 2 clears only locomotion pivots and boundaries, so an earlier attack's
            // timers are overwritten rather than cancelled.
            PrepareAnimationInterruption(2);
            attackVariant = Mathf.Clamp(variant, 1, 3);
            attackContactTargetValid = false;
            attackDuration = totalDuration - presentationAge;
            BeginAction(attackDuration, roleId == HeroRoleId.Lumi ? 1.18f : roleId == HeroRoleId.Bram ? 0.88f : 1f);
            pulseRemaining = attackDuration;
            attackRemaining = attackDuration;
            // Falls back to a generic "Attack" trigger when the controller lacks the numbered
            // variant.
            if (!Trigger("Attack" + attackVariant)) Trigger("Attack");
            // Seeks only for ages above 1 ms and only if layer 0 has a state named like the
            // variant. The target is clamped to 0.95 so the clip never starts at its exit.
            // `Update(0)` applies the seek immediately.
            if (presentationAge > 0.001f)
            {
                NetworkAttackTimelineSeeks++;
                if (animator != null)
                {
                    int hash = Animator.StringToHash("Attack" + attackVariant);
                    if (animator.HasState(0, hash))
                    {
                        animator.Play(hash, 0, Mathf.Clamp(
                            presentationAge / totalDuration, 0f, 0.95f));
                        animator.Update(0f);
                    }
                }
            }
            // Trail on the right weapon except for Bram and Lumi's second variant. Lumi's third
            // variant adds a left trail as well. Trails outlast the attack by 0.04 s.
            float trailWidth = roleId == HeroRoleId.Bram ? 0.24f : roleId == HeroRoleId.Nox ? 0.13f : 0.105f;
            bool rightWeapon = roleId != HeroRoleId.Bram && !(roleId == HeroRoleId.Lumi && attackVariant == 2);
            WeaponMotionTrail.Spawn(this, rightWeapon, visibilityColor, trailWidth, attackDuration + 0.04f,
                CombatVfxPriority.Decorative);
            if (roleId == HeroRoleId.Lumi && attackVariant == 3)
                WeaponMotionTrail.Spawn(this, false, visibilityColor, trailWidth, attackDuration + 0.04f,
                    CombatVfxPriority.Decorative);
        }

        /// <summary>
        /// Always counts the presentation. A late event is handed to `PlayAttack`, which records
        /// the skip. On time, the directional plant runs for the rest of the windup (at least 0.05
        /// s) before the attack starts. The contact target is set last because `PlayAttack` clears
        /// it.
        /// </summary>
        public bool PlayNetworkAttack(int variant, Vector3 worldDirection,
            Vector3 contactPoint, float presentationAge)
        {
            float totalDuration = RoleAttackTiming.Windup(roleId) + RoleAttackTiming.Recovery(roleId);
            NetworkAttackPresentations++;
            if (presentationAge >= totalDuration)
            {
                // PlayAttack records the late skip. No directional plant is reachable.
                PlayAttack(variant, presentationAge);
                return false;
            }

            BeginNetworkDirectionalAction(worldDirection,
                Mathf.Max(0.05f, RoleAttackTiming.Windup(roleId) - presentationAge));
            PlayAttack(variant, presentationAge);
            SetAttackContactTarget(contactPoint);
            return true;
        }

        /// <summary>
        /// Freezes the animator for what is left of the stop: with a 0.1 s stop and age 0.04, 0.06
        /// s. It refuses when nothing is left, there is no animator or presentation is paused.
        /// Overlapping stops keep the longer remainder and the speed captured before the first one,
        /// never zero.
        /// </summary>
        public bool PlayNetworkAttackHitStop(float presentationAge, float fullDuration)
        {
            float remainingPresentation = Mathf.Max(0f, fullDuration - Mathf.Max(0f, presentationAge));
            if (remainingPresentation <= 0f || animator == null || presentationPaused)
            {
                NetworkAttackHitStopLateSkips++;
                return false;
            }
            if (!networkAttackHitStopActive)
                networkAttackHitStopRestoreSpeed = animator.speed > 0f ? animator.speed : 1f;

            networkAttackHitStopActive = true;
            networkAttackHitStopRemaining = Mathf.Max(networkAttackHitStopRemaining, remainingPresentation);
            animator.speed = 0f;
            NetworkAttackHitStops++;
            return true;
        }

        /// <summary>
        /// Hold length depends on the reaction and role: HitStagger 0.052 s for Lumi and 0.046
        /// otherwise, InterceptGuard 0.042 Bram and 0.034 otherwise, DodgeRecovery 0.018 Nox and
        /// 0.014 otherwise. The full length is recorded even when skipped. It shares the hit-stop
        /// timer and restore speed with `PlayNetworkAttackHitStop`.
        /// </summary>
        public bool PlayBossRuneImpactHold(BossRuneCharacterReaction reaction,
            float presentationAge)
        {
            float fullHold = reaction == BossRuneCharacterReaction.HitStagger
                ? (roleId == HeroRoleId.Lumi ? 0.052f : 0.046f)
                : reaction == BossRuneCharacterReaction.InterceptGuard
                    ? (roleId == HeroRoleId.Bram ? 0.042f : 0.034f)
                    : (roleId == HeroRoleId.Nox ? 0.018f : 0.014f);
            LastBossRuneImpactHoldDuration = fullHold;
            float remainingPresentation = Mathf.Max(0f, fullHold - Mathf.Max(0f, presentationAge));
            if (remainingPresentation <= 0f || animator == null || presentationPaused)
            {
                BossRuneImpactHoldLateSkips++;
                return false;
            }
            if (!networkAttackHitStopActive)
                networkAttackHitStopRestoreSpeed = animator.speed > 0f
                    ? animator.speed
                    : 1f;

            networkAttackHitStopActive = true;
            networkAttackHitStopRemaining = Mathf.Max(networkAttackHitStopRemaining,
                remainingPresentation);
            animator.speed = 0f;
            BossRuneImpactHolds++;
            return true;
        }

        public void SetAttackContactTarget(Vector3 worldPosition)
        {
            attackContactTarget = worldPosition;
            attackContactTargetValid = true;
        }

        /// <summary>
        /// Flattens the direction, falling back to forward when it is near zero, and stores it
        /// locally. The duration is floored at 0.05 s. Resetting `footstepPhase` delays the next
        /// procedural footstep.
        /// </summary>
        public void BeginAttackPlant(Vector3 worldDirection, float duration)
        {
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude < 0.01f) worldDirection = transform.forward;
            localAttackDirection = transform.InverseTransformDirection(worldDirection.normalized);
            localAttackDirection.y = 0f;
            attackPlantDuration = Mathf.Max(0.05f, duration);
            attackPlantRemaining = attackPlantDuration;
            footstepPhase = 0f;
        }

        /// <summary>
        /// Plants toward the requested direction and records the worst dot product between the
        /// direction presented and the one requested (1 means identical). It also counts an
        /// interruption if the hero was locomoting. Movement is locked for at least the duration
        /// (never under 0.05 s), and movement and turn targets are zeroed. Locomotion recovery is
        /// then flagged so it is measured once input resumes.
        /// </summary>
        public void BeginNetworkDirectionalAction(Vector3 worldDirection, float duration)
        {
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude < 0.01f) worldDirection = transform.forward;
            worldDirection.Normalize();
            BeginAttackPlant(worldDirection, duration);

            Vector3 presentedDirection = transform.TransformDirection(localAttackDirection);
            presentedDirection.y = 0f;
            presentedDirection.Normalize();
            MinimumNetworkActionDirectionAlignment = Mathf.Min(MinimumNetworkActionDirectionAlignment,
                Vector3.Dot(presentedDirection, worldDirection));
            NetworkDirectionalActionPresentations++;

            if (inputLocomoting || movementTarget > 0.16f || movementAmount > 0.16f)
                NetworkActionLocomotionInterruptions++;
            networkActionMovementLockRemaining = Mathf.Max(
                networkActionMovementLockRemaining,
                Mathf.Max(0.05f, duration));
            movementTarget = 0f;
            turnTarget = 0f;
            inputLocomoting = false;
            awaitingLocomotionRecovery = true;
        }

        /// <summary>
        /// Forces a fully moving state, then issues a 0.25 s action along forward-right. True only
        /// if both counters rose by one, alignment stayed above 0.999 and movement was zeroed, with
        /// lock and plant each at least 0.25 s. The state it leaves behind is real.
        /// </summary>
        public bool DevelopmentProbeNetworkDirectionalAction()
        {
            int before = NetworkDirectionalActionPresentations;
            int interruptionsBefore = NetworkActionLocomotionInterruptions;
            movementAmount = 1f;
            movementTarget = 1f;
            inputLocomoting = true;
            Vector3 directionalDelta = transform.forward + transform.right * 0.65f;
            BeginNetworkDirectionalAction(directionalDelta.normalized, 0.25f);
            return NetworkDirectionalActionPresentations == before + 1
                && NetworkActionLocomotionInterruptions == interruptionsBefore + 1
                && MinimumNetworkActionDirectionAlignment > 0.999f
                && movementTarget == 0f && networkActionMovementLockRemaining >= 0.25f
                && attackPlantRemaining >= 0.25f;
        }

        /// <summary>
        /// Does nothing unless a plant is still recorded. Bram raises dust under both feet at 1.15×
        /// the profile size. Other roles raise dust under the left foot only, at 0.72×.
        /// </summary>
        public void CompleteAttackPlant()
        {
            if (attackPlantDuration <= 0f) return;
            if (roleId == HeroRoleId.Bram) bramAttackPlantCompletions++;
            attackPlantRemaining = 0f;
            attackPlantDuration = 0f;
            var profile = LocomotionProfile.For(roleId);
            float dustSize = profile.DustSize * (roleId == HeroRoleId.Bram ? 1.15f : 0.72f);
            CombatVfx.Footstep(FootPosition(false), transform.forward, visibilityColor, dustSize);
            if (roleId == HeroRoleId.Bram)
                CombatVfx.Footstep(FootPosition(true), transform.forward, visibilityColor, dustSize);
        }

        public void CancelAttackPlant()
        {
            attackPlantRemaining = 0f;
            attackPlantDuration = 0f;
        }

        /// <summary>
        /// Ignored while paused or downed, and debounced to one per 0.055 s of real time. Each
        /// accepted step suppresses procedural footsteps for 0.42 s and resets their phase, so the
        /// two sources do not overlap.
        /// </summary>
        public void OnAuthoredFootstep(bool right)
        {
            if (presentationPaused || downed) return;
            if (Time.realtimeSinceStartup - lastAuthoredFootstepTime < 0.055f) return;
            lastAuthoredFootstepTime = Time.realtimeSinceStartup;
            AuthoredFootstepEvents++;
            authoredFootstepSuppressUntil = Time.realtimeSinceStartup + 0.42f;
            footstepPhase = 0f;
            LocomotionProfile profile = LocomotionProfile.For(roleId);
            Vector3 footPosition = FootPosition(right);
            CombatCue cue = roleId == HeroRoleId.Lumi ? CombatCue.LumiFootstep : roleId == HeroRoleId.Bram ? CombatCue.BramFootstep : CombatCue.NoxFootstep;
            CombatFeedback.PlayAt(cue, footPosition, false);
            CombatVfx.Footstep(footPosition, transform.TransformDirection(localMoveDirection), visibilityColor, profile.DustSize);
        }

        /// <summary>
        /// For Lumi the variant sets its bit in the combo mask. Variant 2 strikes with the left
        /// weapon and the others with the right. Variant 3 emits a second, left arc offset 0.1 the
        /// other way. Other roles emit one arc, from the left weapon for Bram and the right
        /// otherwise.
        /// </summary>
        public void OnAuthoredAttackContact()
        {
            if (presentationPaused || downed) return;
            AuthoredAttackContactEvents++;
            if (roleId == HeroRoleId.Lumi)
            {
                lumiComboContactMask |= 1 << (attackVariant - 1);
                EmitAuthoredContact(attackVariant != 2, attackVariant == 3 ? -0.1f : 0f);
                if (attackVariant == 3) EmitAuthoredContact(false, 0.1f);
            }
            else EmitAuthoredContact(roleId != HeroRoleId.Bram, 0f);
        }

        /// <summary>
        /// Aims at the network contact point, shifted sideways, when one is valid. Otherwise it
        /// aims 0.48 ahead of the weapon tip. The arc is capped at 2.8 units, so a target 4 units
        /// away is pulled in to 2.8 along the same line.
        /// </summary>
        private void EmitAuthoredContact(bool right, float lateralOffset)
        {
            Vector3 start = GetWeaponVfxPosition(right);
            Vector3 target = attackContactTargetValid
                ? attackContactTarget + transform.right * lateralOffset
                : start + transform.forward * 0.48f;

            Vector3 delta = target - start;
            if (delta.sqrMagnitude > 2.8f * 2.8f) target = start + delta.normalized * 2.8f;
            authoredContactArcs++;
            if (attackContactTargetValid) targetedContactArcs++;
            maximumAuthoredContactDistance = Mathf.Max(maximumAuthoredContactDistance,
                Vector3.Distance(start, target));
            if (roleId == HeroRoleId.Lumi) lumiWeaponSideMask |= right ? 0b10 : 0b01;
            if (roleId == HeroRoleId.Bram)
            {
                bramShieldContactEvents++;
                if (attackContactTargetValid) bramTargetedShieldContacts++;
            }
            CombatVfx.WeaponTrail(start - transform.forward * 0.08f, target, visibilityColor,
                roleId == HeroRoleId.Bram ? 0.16f : 0.085f,
                attackVariant == 3 ? 0.16f : 0.12f);
            CombatFeedback.PlayRoleAttackAccent(roleId, target);
        }

        /// <summary>
        /// Every release is counted, but only non-Nox roles draw the ring.
        /// </summary>
        public void OnAuthoredSkillRelease()
        {
            if (presentationPaused || downed) return;
            AuthoredSkillReleaseEvents++;
            if (roleId == HeroRoleId.Nox) return;
            CombatVfx.Ring(CenterVfxPosition,
                Color.Lerp(visibilityColor, Color.white, 0.28f),
                roleId == HeroRoleId.Bram ? 1.1f : 0.78f, 0.14f,
                0f, false, 1f, 1f, 1f);
        }

        /// <summary>
        /// Looser version of `ProductionHitAnchorContractReady`. The hit anchor may sit 30–90% of
        /// body height up and 0.8 horizontally from the ground anchor.
        /// </summary>
        public bool DevelopmentReactionHitAnchorReady
        {
            get
            {
                if (modelProfile == null || !ProductionAttachmentContractReady) return false;
                Vector3 ground = modelProfile.GroundAnchor.position;
                Vector3 hit = modelProfile.HitVfxAnchor.position;
                Vector3 head = modelProfile.HeadAnchor.position;
                float bodyHeight = head.y - ground.y;
                Vector3 hitOffset = hit - ground;
                hitOffset.y = 0f;
                return bodyHeight >= 0.8f
                       && hit.y >= ground.y + bodyHeight * 0.3f
                       && hit.y <= ground.y + bodyHeight * 0.9f
                       && hitOffset.magnitude <= 0.8f;
            }
        }

        public string DevelopmentHitAnchorGeometryDiagnostic
        {
            get
            {
                if (modelProfile == null) return "profile missing";
                Vector3 ground = modelProfile.GroundAnchor.position;
                Vector3 hit = modelProfile.HitVfxAnchor.position;
                Vector3 head = modelProfile.HeadAnchor.position;
                Vector3 hitOffset = hit - ground;
                hitOffset.y = 0f;
                return string.Format("height={0:F3} hitAboveGround={1:F3} horizontal={2:F3}",
                    head.y - ground.y, hit.y - ground.y, hitOffset.magnitude);
            }
        }

        public bool DevelopmentAttackAnimationActive =>
            DevelopmentStateActive("Attack1") || DevelopmentStateActive("Attack2") ||
            DevelopmentStateActive("Attack3") || DevelopmentStateActive("Attack");
        public bool DevelopmentSkillAnimationActive =>
            DevelopmentStateActive(CharacterAnimationContract.SkillState(roleId));
        public string DevelopmentActionStateDescription => animator == null ? "no animator"
            : string.Format("current={0}/{1:F3},next={2},transition={3},speed={4:F2},culling={5}",
                animator.GetCurrentAnimatorStateInfo(0).shortNameHash,
                animator.GetCurrentAnimatorStateInfo(0).normalizedTime,
                animator.GetNextAnimatorStateInfo(0).shortNameHash, animator.IsInTransition(0),
                animator.speed, animator.cullingMode);
        public bool DevelopmentDashAnimationActive
        {
            get
            {
                if (animator == null) return false;
                if (animator.GetCurrentAnimatorStateInfo(0).IsName("Dash")) return true;
                return animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).IsName("Dash");
            }
        }
        public bool DevelopmentMoveAnimationActive
        {
            get
            {
                if (animator == null) return false;
                if (animator.GetCurrentAnimatorStateInfo(0).IsName("Move")) return true;
                return animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).IsName("Move");
            }
        }
        public bool DevelopmentHitAnimationActive => DevelopmentStateActive("Hit");
        public bool DevelopmentDownedAnimationActive => DevelopmentStateActive("Downed");
        public bool DevelopmentReviveAnimationActive => DevelopmentStateActive("Revive");
        public bool DevelopmentReviveApproachAnimationActive => DevelopmentStateActive("Revive Approach");
        public bool DevelopmentReviveChannelAnimationActive => DevelopmentStateActive("Revive Channel");

        /// <summary>
        /// True when layer 0 is in the named state, or transitioning into it.
        /// </summary>
        private bool DevelopmentStateActive(string state) =>
            animator != null && (animator.GetCurrentAnimatorStateInfo(0).IsName(state) ||
                (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).IsName(state)));

        /// <summary>
        /// Requires the guard layer to exist and weigh at least 0.5 before its own state is
        /// inspected.
        /// </summary>
        public bool DevelopmentGuardUpperBodyActive
        {
            get
            {
                if (animator == null || guardLayerIndex < 0 ||
                    animator.GetLayerWeight(guardLayerIndex) < 0.5f) return false;
                if (animator.GetCurrentAnimatorStateInfo(guardLayerIndex).IsName("Guard")) return true;
                return animator.IsInTransition(guardLayerIndex) &&
                       animator.GetNextAnimatorStateInfo(guardLayerIndex).IsName("Guard");
            }
        }

        public string DevelopmentAnimationStateDiagnostic
        {
            get
            {
                if (animator == null) return "animator:null";
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
                string state = info.IsName("Attack1") ? "Attack1" :
                               info.IsName("Attack2") ? "Attack2" :
                               info.IsName("Attack3") ? "Attack3" :
                               info.IsName("Attack") ? "Attack" :
                               info.IsName("Move") ? "Move" :
                               info.IsName("Idle") ? "Idle" :
                               info.IsName("Spawn") ? "Spawn" :
                               info.IsName("Dash") ? "Dash" :
                               info.IsName("Hit") ? "Hit" :
                               info.IsName("Downed") ? "Downed" :
                               info.IsName("Guard") ? "Guard" :
                               info.IsName("Void Script") ? "Void Script" :
                               string.Format("hash:{0}", info.shortNameHash);
                return string.Format("{0}@{1:F2}/transition={2}", state, info.normalizedTime,
                    animator.IsInTransition(0));
            }
        }

        public void DevelopmentEnterCombatIdle()
        {
            PlayIdle();
        }

        /// <summary>
        /// One call to the relay's contract trigger must raise each of the three event counters by
        /// exactly one. The handlers return early while paused or downed, and the footstep is
        /// debounced, so the test fails in those states.
        /// </summary>
        public bool DevelopmentTestAnimationEventBridge()
        {
            if (!AnimationEventBridgeReady) return false;
            int footsteps = AuthoredFootstepEvents;
            int contacts = AuthoredAttackContactEvents;
            int releases = AuthoredSkillReleaseEvents;
            animationEventRelay.DevelopmentTriggerContract();
            return AuthoredFootstepEvents == footsteps + 1 &&
                   AuthoredAttackContactEvents == contacts + 1 &&
                   AuthoredSkillReleaseEvents == releases + 1;
        }

        /// <summary>
        /// Forces each LOD in turn, counting each. `ForceLOD(-1)` then hands selection back to the
        /// automatic screen-size logic.
        /// </summary>
        public bool DevelopmentProbeProductionLodTransitions()
        {
            if (!ProductionLodTransitionContractReady || spawnedModel == null) return false;
            LODGroup group = spawnedModel.GetComponentInChildren<LODGroup>(true);
            if (group == null) return false;
            for (int i = 0; i < group.lodCount; i++)
            {
                group.ForceLOD(i);
                productionLodTransitionProbes++;
            }
            group.ForceLOD(-1);
            return true;
        }

        /// <summary>
        /// The Nox arm is restored even without an animator. Clears every action trigger and timer,
        /// including a pending attack plant, and marks the action finished. It then restarts Idle
        /// from time 0 if layer 0 has that state. Guard, flash, boss-rune and downed state are left
        /// as they are.
        /// </summary>
        public void PlayIdle()
        {
            noxCastingArm?.RestorePose();
            if (animator == null) return;
            ResetTrigger("Spawn");
            ResetTrigger("Attack");
            ResetTrigger("Attack1");
            ResetTrigger("Attack2");
            ResetTrigger("Attack3");
            ResetTrigger("Dash");
            ResetTrigger("Skill");
            ResetTrigger("Hit");
            attackRemaining = 0f; attackDuration = 0f; dashRemaining = 0f; skillRemaining = 0f; hitRemaining = 0f; pulseRemaining = 0f;
            actionRemaining = 0f; actionDuration = 0f;
            attackContactTargetValid = false; CancelAttackPlant();
            SetBool("IsActing", false);
            SetFloat("ActionPhase", 1f);
            int idle = Animator.StringToHash("Idle");
            if (animator.HasState(0, idle))
            {
                animator.Play(idle, 0, 0f);
                animator.Update(0f);
            }
        }

        /// <summary>
        /// Restores the Nox arm first, then returns early when already in this mode. Otherwise it
        /// hides indicators and aura and rebuilds a clean pose. The animator is enabled, events
        /// off, always animating, rebound, every parameter zeroed and upper layers weighted to
        /// zero. Rest transform, Idle and one 1/60 s step follow. Bone tweaks go on top and the
        /// animator is disabled to freeze the result. `Update` skips portraits entirely, and only
        /// `Configure` leaves this mode.
        /// </summary>
        public void SetResultPortrait(bool subdued)
        {
            noxCastingArm?.RestorePose();
            if (resultPortrait && resultPortraitSubdued == subdued) return;
            resultPortrait = true;
            resultPortraitSubdued = subdued;
            SetGroundIndicatorsVisible(false);
            if (masteryAura != null) masteryAura.gameObject.SetActive(false);
            if (animator == null || spawnedModel == null) return;

            animator.enabled = true;
            animator.fireEvents = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.Rebind();
            animator.Update(0f);
            if (footPlacement != null) footPlacement.enabled = false;
            foreach (var parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger) animator.ResetTrigger(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(parameter.nameHash, false);
                else if (parameter.type == AnimatorControllerParameterType.Float) animator.SetFloat(parameter.nameHash, 0f);
            }
            // Starts at 1 so the base layer keeps its weight.
            for (int i = 1; i < animator.layerCount; i++) animator.SetLayerWeight(i, 0f);
            spawnedModel.transform.localPosition = basePosition;
            spawnedModel.transform.localRotation = baseRotation;
            spawnedModel.transform.localScale = baseScale;

            PlayIdle();
            animator.Update(1f / 60f);
            if (animator.isHuman)
            {
                Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
                // Extra local pitch on chest and head: 8° and 18° when subdued, -2° and -3°
                // otherwise. They are applied after the animator step, and survive because the
                // animator is disabled before it can evaluate again.
                if (chest != null) chest.localRotation *= Quaternion.Euler(subdued ? 8f : -2f, 0f, 0f);
                if (head != null) head.localRotation *= Quaternion.Euler(subdued ? 18f : -3f, 0f, 0f);
                if (roleId == HeroRoleId.Nox) ApplyNoxResultArmPose(subdued);
            }
            animator.enabled = false;
        }

        /// <summary>
        /// Swings the left upper arm so the elbow points down and out along the shoulder line. The
        /// forearm is then swung so the hand points down, slightly out and forward. Subdued uses a
        /// smaller outward and forward reach (0.18/0.14 against 0.28/0.38). This is the geometry
        /// `ResultPortraitArmsReady` checks for Nox.
        /// </summary>
        private void ApplyNoxResultArmPose(bool subdued)
        {
            Transform leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform leftLower = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            Transform leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            Transform rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (leftUpper == null || leftLower == null || leftHand == null
                || rightUpper == null) return;
            Vector3 blade = Vector3.ProjectOnPlane(leftUpper.position - rightUpper.position,
                transform.up).normalized;
            Vector3 guardTarget = -transform.up
                                  + blade * (subdued ? 0.18f : 0.28f);
            leftUpper.rotation = Quaternion.FromToRotation(
                leftLower.position - leftUpper.position, guardTarget)
                                 * leftUpper.rotation;
            Vector3 handTarget = -transform.up + blade * 0.12f
                                 + transform.forward * (subdued ? 0.14f : 0.38f);
            leftLower.rotation = Quaternion.FromToRotation(
                leftHand.position - leftLower.position, handTarget) * leftLower.rotation;
        }

        /// <summary>
        /// Dash length is 0.24 s for Lumi, 0.38 s for Bram and 0.3 s otherwise. Skipping and
        /// seeking work as in `PlayAttack`: Bram at age 0.1 runs 0.28 s from normalized 0.263.
        /// Priority 3 also cancels a running attack or skill, and a cancelled attack additionally
        /// clears its triggers and footstep phase.
        /// </summary>
        public void PlayDash(bool cancelledAttack = false, float presentationAge = 0f)
        {
            float recordedDuration = roleId == HeroRoleId.Lumi ? 0.24f :
                roleId == HeroRoleId.Bram ? 0.38f : 0.3f;
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= recordedDuration)
            {
                if (presentationAge > 0f)
                    NetworkDashLateSkips++;
                return;
            }

            PrepareAnimationInterruption(3);
            if (cancelledAttack)
            {
                attackRemaining = 0f; attackDuration = 0f;
                attackContactTargetValid = false; CancelAttackPlant(); footstepPhase = 0f;
                if (roleId == HeroRoleId.Lumi) LumiDashCancelTransitions++;
                ResetTrigger("Attack");
                ResetTrigger("Attack1"); ResetTrigger("Attack2"); ResetTrigger("Attack3");
            }
            float duration = recordedDuration - presentationAge;
            BeginAction(duration, roleId == HeroRoleId.Lumi ? 1.2f : roleId == HeroRoleId.Bram ? 0.9f : 1.05f);
            pulseRemaining = duration; dashRemaining = duration;
            Trigger("Dash");
            if (presentationAge > 0.001f)
            {
                NetworkDashTimelineSeeks++;
                if (animator != null)
                {
                    int hash = Animator.StringToHash("Dash");
                    if (animator.HasState(0, hash))
                    {
                        animator.Play(hash, 0, Mathf.Clamp(
                            presentationAge / recordedDuration, 0f, 0.95f));
                        animator.Update(0f);
                    }
                }
            }
        }

        /// <summary>
        /// The directional lock lasts at most 0.16 s of the remaining dash, floored at 0.05 inside
        /// the callee. `PlayDash`'s priority-3 interruption then clears the attack plant started
        /// here. The movement lock and zeroed targets remain.
        /// </summary>
        public bool PlayNetworkDash(Vector3 worldDirection, bool cancelledAttack,
            float presentationAge)
        {
            float recordedDuration = roleId == HeroRoleId.Lumi ? 0.24f :
                roleId == HeroRoleId.Bram ? 0.38f : 0.3f;
            NetworkDashPresentations++;
            if (presentationAge >= recordedDuration)
            {
                PlayDash(cancelledAttack, presentationAge);
                return false;
            }

            BeginNetworkDirectionalAction(worldDirection,
                Mathf.Min(0.16f, recordedDuration - presentationAge));
            PlayDash(cancelledAttack, presentationAge);
            return true;
        }

        /// <summary>
        /// Returns false for a late skill without counting it, or when the "Skill" trigger is
        /// missing. Timers still run in the second case. The seek only happens if the trigger
        /// fired, targeting the role's skill state name.
        /// </summary>
        public bool PlaySkill(float presentationAge = 0f)
        {
            noxCastingArm?.RestorePose();
            float recordedDuration = RoleSkillTiming.Windup(roleId) +
                RoleSkillTiming.Recovery(roleId);
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= recordedDuration) return false;

            PrepareAnimationInterruption(2);
            float duration = recordedDuration - presentationAge;
            BeginAction(duration, roleId == HeroRoleId.Lumi ? 1.1f :
                roleId == HeroRoleId.Bram ? 0.86f : 0.94f);
            pulseRemaining = duration; skillRemaining = duration;
            bool played = Trigger("Skill");
            if (played && presentationAge > 0.001f && animator != null)
            {
                int state = Animator.StringToHash(CharacterAnimationContract.SkillState(roleId));
                if (animator.HasState(0, state))
                {
                    animator.Play(state, 0, Mathf.Clamp(
                        presentationAge / recordedDuration, 0f, 0.95f));
                    animator.Update(0f);
                }
            }
            return played;
        }

        /// <summary>
        /// Also cancels any staff-conduit windup on this object. Locks and plants are cleared, but
        /// the skill trigger's state may already be playing.
        /// </summary>
        public void CancelSkillPresentation()
        {
            GetComponent<NoxStaffConduit>()?.CancelWindup();
            ResetTrigger("Skill");
            skillRemaining = 0f;
            pulseRemaining = 0f;
            actionRemaining = 0f;
            networkActionMovementLockRemaining = 0f;
            CancelAttackPlant();
        }

        /// <summary>
        /// Starts from Idle, then plays a role-defining action: dash for Lumi, skill for Bram,
        /// third attack for the others. The signature VFX follow and both per-instance and static
        /// counters are updated.
        /// </summary>
        public void PlayHeroIntroPose()
        {
            PlayIdle();
            switch (roleId)
            {
                case HeroRoleId.Lumi:
                    PlayDash();
                    break;
                case HeroRoleId.Bram:
                    PlaySkill();
                    break;
                default:
                    PlayAttack(3);
                    break;
            }
            PresentHeroIntroSignatureVfx();
            LastHeroIntroPoseRole = roleId;
            HeroIntroPosePresentations++;
            HeroIntroPoseRoleMask |= 1 << (int)roleId;
        }

        /// <summary>
        /// Each branch spawns four effects. Burst particle count drops from 5 to 3 on mobile.
        /// </summary>
        private void PresentHeroIntroSignatureVfx()
        {
            Vector3 ground = GroundVfxPosition + Vector3.up * 0.035f;
            Vector3 center = CenterVfxPosition;
            Color accent = Color.Lerp(visibilityColor, Color.white, 0.18f);
            int burstCount = Application.isMobilePlatform ? 3 : 5;
            int spawned = 0;
            switch (roleId)
            {
                case HeroRoleId.Lumi:
                    Vector3 start = center - transform.forward * 0.72f;
                    CombatVfx.WeaponTrail(start - transform.right * 0.24f,
                        center + transform.right * 0.18f, accent, 0.085f, 0.72f);
                    spawned++;
                    CombatVfx.WeaponTrail(start + transform.right * 0.24f,
                        center - transform.right * 0.18f, visibilityColor, 0.065f, 0.62f);
                    spawned++;
                    CombatVfx.Ring(ground, accent, 0.92f, 0.68f);
                    spawned++;
                    CombatVfx.Burst(center - transform.forward * 0.18f, visibilityColor,
                        burstCount, 0.72f, 0.62f);
                    spawned++;
                    break;

                case HeroRoleId.Bram:
                    Vector3 attack = GetWeaponVfxPosition(false);
                    Color shieldAccent = Color.Lerp(accent, new Color(1f, 0.72f, 0.2f), 0.35f);
                    CombatVfx.Impact(attack, shieldAccent, 0.72f, 0.68f);
                    spawned++;
                    CombatVfx.Ring(ground, visibilityColor, 1.38f, 0.78f);
                    spawned++;
                    CombatVfx.Ring(ground + Vector3.up * 0.055f, Color.white, 0.72f, 0.62f);
                    spawned++;
                    CombatVfx.Burst(attack, accent, burstCount, 0.88f, 0.66f);
                    spawned++;
                    break;

                default:
                    Vector3 forward = center + transform.forward * 0.28f;
                    CombatVfx.Ring(ground, visibilityColor, 1.08f, 0.88f);
                    spawned++;
                    CombatVfx.Ring(ground + Vector3.up * 0.075f, accent, 0.58f, 0.76f);
                    spawned++;
                    CombatVfx.WeaponTrail(forward - transform.right * 0.48f,
                        forward + transform.right * 0.48f, accent, 0.07f, 0.78f);
                    spawned++;
                    CombatVfx.Burst(forward, visibilityColor, burstCount, 0.82f, 0.72f);
                    spawned++;
                    break;
            }
            LastHeroIntroSignatureVfxParts = spawned;
            HeroIntroSignatureVfxPresentations++;
            HeroIntroSignatureVfxRoleMask |= 1 << (int)roleId;
        }

        public void PlayHeroIntroCompanionIdle()
        {
            PlayIdle();
            HeroIntroCompanionIdlePresentations++;
            HeroIntroCompanionIdleRoleMask |= 1 << (int)roleId;
        }

        /// <summary>
        /// Like the intro pose, except that Bram raises a 0.62 s guard before the skill and no
        /// signature VFX is played.
        /// </summary>
        public void PlayLineupSelectionPose()
        {
            PlayIdle();
            switch (roleId)
            {
                case HeroRoleId.Lumi:
                    PlayDash();
                    break;
                case HeroRoleId.Bram:
                    ShowGuard(0.62f);
                    PlaySkill();
                    break;
                default:
                    PlayAttack(3);
                    break;
            }
            LastLineupSelectionPoseRole = roleId;
            LineupSelectionPosePresentations++;
            LineupSelectionPoseRoleMask |= 1 << (int)roleId;
        }

        public void PlayLineupCompanionIdle()
        {
            PlayIdle();
            LineupCompanionIdlePresentations++;
            LineupCompanionIdleRoleMask |= 1 << (int)roleId;
        }

        /// <summary>
        /// Overwrites the timer, so it can shorten an active guard. `ShowReviveProtection` takes
        /// the longer of the two instead.
        /// </summary>
        public void ShowGuard(float duration) { guardRemaining = duration; }
        public void ShowReviveProtection(float duration)
        {
            guardRemaining = Mathf.Max(guardRemaining, duration);
            reviveProtectionAura?.SetRemaining(duration, 0.7f);
        }

        /// <summary>
        /// `protectionRemaining` already reflects lateness. The age is recorded and only decides
        /// whether a timeline seek is counted. Anything at or below 1 ms of protection is skipped
        /// as late.
        /// </summary>
        public bool PresentReviveProtectionResult(float protectionRemaining,
            float presentationAge)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            protectionRemaining = Mathf.Max(0f, protectionRemaining);
            LastReviveProtectionResultAuraPresentationAge = presentationAge;
            if (protectionRemaining <= 0.001f)
            {
                ReviveProtectionResultAuraLateSkipped++;
                return false;
            }

            ShowReviveProtection(protectionRemaining);
            ReviveProtectionResultAuraPresentations++;
            if (presentationAge > 0.001f)
                ReviveProtectionResultAuraTimelineSeeks++;
            return true;
        }
        /// <summary>
        /// Source placed one unit behind, so the hero is pushed along its own forward at full
        /// strength, unguarded.
        /// </summary>
        public void FlashDamage()
        {
            PlayHitReaction(transform.position - transform.forward, 1f, false);
        }

        /// <summary>
        /// Direction is computed before the lateness check, so even a skipped hit updates
        /// `localHitDirection`, which `SetDowned` later reuses. A late guarded Bram hit still plays
        /// the guard-impact VFX, handing it the age. On time, the hit interrupts at priority 4 and
        /// both hit and action timers are shortened by the age. Strength is clamped to 0.35–1.35,
        /// scaled by the role, and ×0.48 when guarded.
        /// </summary>
        public void PlayHitReaction(Vector3 sourcePosition, float strength, bool guarded,
            float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            LastSurvivalHitReactionPresentationAge = presentationAge;
            HitReactionProfile profile = HitReactionProfile.For(roleId);
            float duration = guarded ? profile.GuardedDuration : profile.Duration;
            Vector3 awayFromSource = transform.position - sourcePosition;
            awayFromSource.y = 0f;
            if (awayFromSource.sqrMagnitude < 0.001f) awayFromSource = -transform.forward;
            localHitDirection = transform.InverseTransformDirection(awayFromSource.normalized);

            if (presentationAge >= duration)
            {
                SurvivalHitReactionLateSkipped++;
                if (guarded && roleId == HeroRoleId.Bram)
                {
                    bramGuardImpactPresentations++;
                    RoleSkillVfx.PlayBramGuardImpact(this,
                        transform,
                        transform.TransformDirection(localHitDirection),
                        visibilityColor,
                        Mathf.Clamp(strength, 0.35f, 1.35f)
                        * profile.StrengthScale * 0.48f,
                        presentationAge);
                }
                return;
            }

            PrepareAnimationInterruption(4);
            SurvivalHitReactionPresentations++;
            directionalHitPoseMask |= DirectionMask(localHitDirection);
            hitDuration = duration;
            // With a 0.3 s hit and age 0.1, 0.2 s remain. `BeginAction` uses the full duration and
            // the age is subtracted next, so `ActionPhase` starts one third through.
            hitRemaining = Mathf.Max(0f, hitDuration - presentationAge);
            BeginAction(hitDuration, roleId == HeroRoleId.Bram ? 0.86f : 1f);
            actionRemaining = Mathf.Max(0f, actionRemaining - presentationAge);
            SetFloat("ActionPhase", Mathf.Clamp01(presentationAge / hitDuration));
            if (presentationAge > 0.001f) SurvivalHitReactionSeekApplications++;
            // Bram unguarded at strength 1 gives 0.72 and counts as light (below 0.8). Lumi at
            // strength 1 gives 1.08 and counts as heavy.
            hitStrength = Mathf.Clamp(strength, 0.35f, 1.35f)
                          * profile.StrengthScale * (guarded ? 0.48f : 1f);
            hitStrengthPoseMask |= HitStrengthBand(hitStrength);
            if (hitStrength < 0.8f) lightHitPresentations++;
            else heavyHitPresentations++;
            SetFloat("HitDirectionX", localHitDirection.x);
            SetFloat("HitDirectionZ", localHitDirection.z);
            SetFloat("HitStrength", hitStrength);
            // Guarded hits raise guard for at least 0.3 s minus the age and fire no "Hit" trigger.
            // Unguarded hits flash white for 0.14 s minus the age and seek the authored Hit clip.
            if (guarded)
            {
                guardedHitReactions++;
                guardRemaining = Mathf.Max(guardRemaining,
                    Mathf.Max(0f, 0.3f - presentationAge));
                if (roleId == HeroRoleId.Bram)
                {
                    bramGuardImpactPresentations++;
                    RoleSkillVfx.PlayBramGuardImpact(this, transform,
                        transform.TransformDirection(localHitDirection),
                        visibilityColor, hitStrength, presentationAge);
                }
            }
            else
            {
                flashRemaining = Mathf.Max(0f, 0.14f - presentationAge);
                if (Trigger("Hit"))
                {
                    baseHitTriggersPlayed++;
                    SeekHitAuthoredState(presentationAge, hitDuration);
                }
            }
        }

        /// <summary>
        /// Seeks to age / duration, with the duration floored at 0.05 and the result capped at
        /// 0.95, only when the age is above 1 ms and layer 0 has a "Hit" state.
        /// </summary>
        private void SeekHitAuthoredState(float presentationAge, float duration)
        {
            if (animator == null || presentationAge <= 0.001f) return;
            float normalized = Mathf.Clamp(presentationAge / Mathf.Max(0.05f, duration),
                0f, 0.95f);
            int state = Animator.StringToHash("Hit");
            if (!animator.HasState(0, state)) return;
            animator.Play(state, 0, normalized);
            animator.Update(0f);
        }

        /// <summary>
        /// Rejected when downed or 0.5 s or more late. The generic hit reaction runs with age 0 and
        /// its countdown is shortened by the age here, so the stagger strength is fixed (1.28 Bram,
        /// 1.05 otherwise). The impact hold comes last, freezing whichever clip the triggers
        /// selected.
        /// </summary>
        public bool PlayBossRuneHitStagger(Vector3 sourcePosition, float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            if (downed || presentationAge >= 0.5f)
            {
                BossRuneLatePresentationsSkipped++;
                return false;
            }
            float duration = roleId == HeroRoleId.Bram ? 0.62f : 0.48f;
            RecordBossRunePresentationAge(presentationAge);
            BossRuneHitStaggerPresentations++;
            SetBossRuneReaction(BossRuneCharacterReaction.HitStagger, sourcePosition,
                duration, presentationAge);
            PlayBossRuneSocketAccent(BossRuneCharacterReaction.HitStagger, presentationAge);
            PlayBossRuneContactSocket(BossRuneCharacterReaction.HitStagger, sourcePosition, presentationAge);
            PlayHitReaction(sourcePosition, roleId == HeroRoleId.Bram ? 1.28f : 1.05f, false);
            hitRemaining = Mathf.Max(0f, hitRemaining - presentationAge);
            if (HasParameter("BossRuneHit", AnimatorControllerParameterType.Trigger))
                {
                    // A low-priority Hit cannot consume the stronger row's edge.
                    ResetTrigger("Hit");
                    if (Trigger("BossRuneHit"))
                    {
                        BossRuneAuthoredReactionTriggersPlayed++;
                        SeekBossRuneAuthoredState(BossRuneCharacterReaction.HitStagger, presentationAge, duration);
                    }
                }
            PlayBossRuneImpactHold(BossRuneCharacterReaction.HitStagger,
                presentationAge);
            return true;
        }

        /// <summary>
        /// The fake source is one unit against the threat direction, so the stored reaction
        /// direction points along the threat. The action lasts the reaction's remainder. Without an
        /// authored dodge trigger it falls back to "Dash", and no seek is attempted.
        /// </summary>
        public bool PlayBossRuneDodgeRecovery(Vector3 threatDirection,
            float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            if (downed || presentationAge >= 0.5f)
            {
                BossRuneLatePresentationsSkipped++;
                return false;
            }
            float duration = roleId == HeroRoleId.Nox ? 0.48f : 0.38f;
            RecordBossRunePresentationAge(presentationAge);
            BossRuneDodgeRecoveryPresentations++;
            Vector3 safeSource = transform.position - (threatDirection.sqrMagnitude > 0.001f ?
                threatDirection.normalized : transform.forward);
            SetBossRuneReaction(BossRuneCharacterReaction.DodgeRecovery, safeSource, duration,
                presentationAge);
            PlayBossRuneSocketAccent(BossRuneCharacterReaction.DodgeRecovery, presentationAge);
            PlayBossRuneContactSocket(BossRuneCharacterReaction.DodgeRecovery, safeSource, presentationAge);
            PrepareAnimationInterruption(3);
            BeginAction(Mathf.Max(0.05f, bossRuneReactionRemaining),
                roleId == HeroRoleId.Nox ? 1.18f : 1.05f);
            if (Trigger("BossRuneDodge"))
            {
                BossRuneAuthoredReactionTriggersPlayed++;
                SeekBossRuneAuthoredState(BossRuneCharacterReaction.DodgeRecovery, presentationAge, duration);
            }
            else Trigger("Dash");
            PlayBossRuneImpactHold(BossRuneCharacterReaction.DodgeRecovery,
                presentationAge);
            return true;
        }

        /// <summary>
        /// The contact socket fires before the trigger when the agent's development ordering flag
        /// is set, and after it otherwise. Guard is extended to cover the whole reaction.
        /// </summary>
        public bool PlayBossRuneInterceptGuard(Vector3 sourcePosition,
            float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            if (downed || presentationAge >= 0.5f)
            {
                BossRuneLatePresentationsSkipped++;
                return false;
            }
            float duration = roleId == HeroRoleId.Lumi ? 0.58f : 0.46f;
            RecordBossRunePresentationAge(presentationAge);
            BossRuneInterceptGuardPresentations++;
            SetBossRuneReaction(BossRuneCharacterReaction.InterceptGuard, sourcePosition,
                duration, presentationAge);
            PlayBossRuneSocketAccent(BossRuneCharacterReaction.InterceptGuard, presentationAge);
            // The flag is read once so exactly one of the two socket calls below runs.
            bool lateImpact = NetworkEnemyAgent.DevelopmentLegacyRuneGuardContactOrder;
            if (lateImpact) PlayBossRuneContactSocket(
                BossRuneCharacterReaction.InterceptGuard, sourcePosition, presentationAge);
            PrepareAnimationInterruption(3);
            BeginAction(Mathf.Max(0.05f, bossRuneReactionRemaining),
                roleId == HeroRoleId.Lumi ? 1.12f : 1f);
            guardRemaining = Mathf.Max(guardRemaining, bossRuneReactionRemaining);
            if (Trigger("BossRuneIntercept"))
            {
                BossRuneAuthoredReactionTriggersPlayed++;
                SeekBossRuneAuthoredState(BossRuneCharacterReaction.InterceptGuard, presentationAge, duration);
            }
            if (!lateImpact) PlayBossRuneContactSocket(
                BossRuneCharacterReaction.InterceptGuard, sourcePosition, presentationAge);
            PlayBossRuneImpactHold(BossRuneCharacterReaction.InterceptGuard,
                presentationAge);
            return true;
        }

        /// <summary>
        /// Rejected only while downed, with no lateness check. The stored direction points toward
        /// the counterpart, flattened, falling back to forward when the two overlap. Acquiring
        /// lasts 0.46 s for Bram and 0.38 s otherwise. Releasing lasts 0.30 s.
        /// </summary>
        public bool PlayBossRuneTargetHandoffPose(bool acquired,
            Vector3 counterpartPosition)
        {
            if (downed) return false;
            Vector3 awayFromCounterpart = counterpartPosition - transform.position;
            awayFromCounterpart.y = 0f;
            if (awayFromCounterpart.sqrMagnitude < 0.001f)
                awayFromCounterpart = transform.forward;
            localBossRuneHandoffDirection = transform
                .InverseTransformDirection(awayFromCounterpart.normalized);
            localBossRuneHandoffDirection.y = 0f;
            bossRuneHandoffAcquired = acquired;
            bossRuneHandoffDuration = acquired
                ? (roleId == HeroRoleId.Bram ? 0.46f : 0.38f)
                : 0.30f;
            bossRuneHandoffRemaining = bossRuneHandoffDuration;
            if (acquired)
            {
                BossRuneTargetAcquirePosePresentations++;
                BossRuneTargetAcquirePoses++;
                BossRuneTargetAcquireRoleMask |= 1 << (int)roleId;
            }
            else
            {
                BossRuneTargetReleasePosePresentations++;
                BossRuneTargetReleasePoses++;
                BossRuneTargetReleaseRoleMask |= 1 << (int)roleId;
            }
            return true;
        }

        private void RecordBossRunePresentationAge(float presentationAge)
        {
            LastBossRunePresentationAge = presentationAge;
            MaximumBossRunePresentationAge = Mathf.Max(MaximumBossRunePresentationAge,
                presentationAge);
        }

        /// <summary>
        /// Duration is floored at 0.1 s and the remaining time shortened by the age. With 0.48 s
        /// and age 0.1, 0.38 s remain, and `Update`'s envelope starts about 21% through.
        /// </summary>
        private void SetBossRuneReaction(BossRuneCharacterReaction reaction, Vector3 sourcePosition,
            float duration, float presentationAge)
        {
            Vector3 awayFromSource = transform.position - sourcePosition;
            awayFromSource.y = 0f;
            if (awayFromSource.sqrMagnitude < 0.001f) awayFromSource = -transform.forward;
            localBossRuneDirection = transform.InverseTransformDirection(awayFromSource.normalized);
            localBossRuneDirection.y = 0f;
            bossRuneReaction = reaction;
            bossRuneReactionDuration = Mathf.Max(0.1f, duration);
            bossRuneReactionRemaining = Mathf.Max(0f, bossRuneReactionDuration - presentationAge);
        }

        /// <summary>
        /// Tint depends on the outcome: red-orange for a stagger, cyan for a dodge, gold for an
        /// intercept. Lumi gets trails on both weapons plus an arc between the tips. Nox uses the
        /// right arm and Bram the left, each with a hand-to-tip arc and an impact at the tip.
        /// </summary>
        private void PlayBossRuneSocketAccent(BossRuneCharacterReaction reaction, float presentationAge)
        {
            BossRuneSocketAccentPresentations++;
            Color outcomeAccent = reaction == BossRuneCharacterReaction.HitStagger
                ? Color.Lerp(visibilityColor, new Color(1f, 0.2f, 0.06f), 0.42f)
                : reaction == BossRuneCharacterReaction.DodgeRecovery
                    ? Color.Lerp(visibilityColor, new Color(0.18f, 0.9f, 1f), 0.52f)
                    : Color.Lerp(visibilityColor, new Color(1f, 0.78f, 0.18f), 0.34f);
            float drawDuration = roleId == HeroRoleId.Bram ? 0.48f : 0.4f;
            float trailWidth = roleId == HeroRoleId.Bram ? 0.2f
                : roleId == HeroRoleId.Nox ? 0.14f
                : 0.12f;
            if (BossRuneRoleAccentVfx.Spawn(this, roleId, outcomeAccent,
                    roleId == HeroRoleId.Bram ? 1.15f : 1.05f, presentationAge))
            {
                BossRuneRoleGlyphPresentations++;
                LastBossRuneRoleGlyphPresentationAge = presentationAge;
            }

            if (roleId == HeroRoleId.Lumi)
            {
                if (WeaponMotionTrail.Spawn(this, true, outcomeAccent, trailWidth,
                        drawDuration, CombatVfxPriority.Critical)) BossRuneSocketTrailPresentations++;
                if (WeaponMotionTrail.Spawn(this, false,
                        Color.Lerp(outcomeAccent, Color.white, 0.28f), trailWidth,
                        drawDuration, CombatVfxPriority.Critical)) BossRuneSocketTrailPresentations++;
                CombatVfx.WeaponTrail(GetWeaponVfxPosition(false), GetWeaponVfxPosition(true),
                    outcomeAccent, 0.065f, 0.18f);
            }
            else
            {
                bool rightArm = roleId == HeroRoleId.Nox;
                if (WeaponMotionTrail.Spawn(this, rightArm, outcomeAccent, trailWidth,
                        drawDuration, CombatVfxPriority.Critical)) BossRuneSocketTrailPresentations++;
                Vector3 hand = GetHandVfxPosition(rightArm);
                Vector3 blade = GetWeaponVfxPosition(rightArm);
                CombatVfx.WeaponTrail(hand, blade, outcomeAccent,
                    roleId == HeroRoleId.Bram ? 0.13f : 0.085f, 0.2f);
                CombatVfx.Impact(blade, outcomeAccent, roleId == HeroRoleId.Bram ? 0.34f : 0.26f, 0.16f,
                    0f, false);
            }
        }
        /// <summary>
        /// Stagger lands on the hit anchor. Intercept lands on Bram's left weapon tip or the
        /// guarding hand (right for Nox, left otherwise). Dodge uses the ground anchor.
        /// </summary>
        public Vector3 GetBossRuneContactPosition(BossRuneCharacterReaction reaction)
        {
            if (reaction == BossRuneCharacterReaction.HitStagger)
                return HitVfxPosition;
            if (reaction == BossRuneCharacterReaction.InterceptGuard)
                return roleId == HeroRoleId.Bram
                    ? GetWeaponVfxPosition(false)
                    : GetHandVfxPosition(roleId == HeroRoleId.Nox);
            return reaction == BossRuneCharacterReaction.DodgeRecovery
                ? PresentationGroundPosition : CenterVfxPosition;
        }

        /// <summary>
        /// Records socket, position and a mask bit (`1 &lt;&lt; socket`), optionally logging a
        /// frame-stamped trace. The direction from source to contact, flattened, orients the guard
        /// effect and, for dodges, the sideways streak. Nox dodges also spawn an afterimage at the
        /// root.
        /// </summary>
        private void PlayBossRuneContactSocket(BossRuneCharacterReaction reaction,
            Vector3 sourcePosition, float presentationAge)
        {
            BossRuneContactSocket socket = reaction == BossRuneCharacterReaction.HitStagger
                ? BossRuneContactSocket.Body
                : reaction == BossRuneCharacterReaction.InterceptGuard
                    ? BossRuneContactSocket.Guard
                    : BossRuneContactSocket.DodgeEcho;
            Vector3 contact = GetBossRuneContactPosition(reaction);
            Color accent = HeroRoleCatalog.Get(roleId).AccentColor;
            LastBossRuneContactSocket = socket;
            LastBossRuneContactPosition = contact;
            BossRuneContactSocketPresentations++;
            BossRuneContactSocketMask |= 1 << (byte)socket;
            if (NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
            {
                developmentRuneContactFrame = Time.frameCount;
                developmentRuneContactStamp = System.Diagnostics.Stopwatch.GetTimestamp();
                Debug.Log(string.Format(
                    "[OriginalRuneContactCapture] frame={0} stamp={1} frequency={2} role={3} reaction={4} age={5:R} {6} readOnly=True originalCallSite=True presentMatch=False",
                    Time.frameCount, developmentRuneContactStamp,
                    System.Diagnostics.Stopwatch.Frequency, roleId, reaction, presentationAge,
                    DevelopmentRuneContactReadout(reaction)));
            }
            Vector3 awayFromSource = contact - sourcePosition;
            awayFromSource.y = 0f;
            if (awayFromSource.sqrMagnitude < 0.001f) awayFromSource = transform.forward;
            else awayFromSource.Normalize();

            if (socket == BossRuneContactSocket.Body)
            {
                CombatVfx.Impact(contact, Color.Lerp(accent, new Color(1f, 0.2f, 0.06f), 0.48f),
                    roleId == HeroRoleId.Bram ? 0.46f : 0.36f,
                    0.18f, presentationAge);
            }
            else if (socket == BossRuneContactSocket.Guard)
            {
                if (roleId == HeroRoleId.Bram)
                {
                    bramGuardImpactPresentations++;
                    RoleSkillVfx.PlayBramGuardImpact(this, transform,
                        awayFromSource, accent, 1f, presentationAge);
                }
                else
                {
                    CombatVfx.Impact(contact, Color.Lerp(accent, Color.white, 0.58f),
                        0.34f, 0.16f, presentationAge);
                    CombatVfx.WeaponTrail(contact - transform.right * 0.3f,
                        contact + transform.right * 0.3f, accent, 0.07f, 0.16f,
                        presentationAge);
                }
            }
            else
            {
                Vector3 side = Vector3.Cross(Vector3.up, awayFromSource).normalized;
                CombatVfx.WeaponTrail(contact - side * 0.42f + Vector3.up * 0.08f,
                    contact + side * 0.42f + Vector3.up * 0.08f,
                    Color.Lerp(accent, new Color(0.18f, 0.9f, 1f), 0.5f), 0.065f,
                    0.18f, presentationAge);
                if (roleId == HeroRoleId.Nox
                    && DashAfterimage.Spawn(transform.position, transform.rotation,
                        HeroRoleCatalog.Get(roleId), presentationAge))
                    BossRuneDodgeAfterimagePresentations++;
            }
        }

        /// <summary>
        /// No seek is needed for on-time reactions. If the state cannot be found yet, the request
        /// is queued with its original age and retried for up to 0.18 s of unscaled time.
        /// </summary>
        private void SeekBossRuneAuthoredState(BossRuneCharacterReaction reaction,
            float presentationAge, float duration)
        {
            if (animator == null || presentationAge <= 0.001f) return;
            if (TrySeekBossRuneAuthoredState(reaction, presentationAge, duration)) return;
            bossRuneAuthoredSeekPending = true;
            bossRuneAuthoredSeekPendingReaction = reaction;
            bossRuneAuthoredSeekPendingAge = presentationAge;
            bossRuneAuthoredSeekPendingDuration = duration;
            bossRuneAuthoredSeekPendingRemaining = 0.18f;
        }

        /// <summary>
        /// `Update(0)` lets a just-set trigger start its transition. If the named state is still
        /// not current or next, a 0.0001 s step is tried. Failing that, it jumps straight to the
        /// short-name state if it exists. The final seek uses the full path hash. Error is reported
        /// in seconds: duration 0.48, requested 0.25, applied 0.26 gives 0.0048.
        /// </summary>
        private bool TrySeekBossRuneAuthoredState(BossRuneCharacterReaction reaction,
            float presentationAge, float duration)
        {
            string stateName = reaction == BossRuneCharacterReaction.HitStagger
                ? "Boss Rune Hit"
                : reaction == BossRuneCharacterReaction.DodgeRecovery
                    ? "Boss Rune Dodge"
                    : "Boss Rune Intercept";
            int state = Animator.StringToHash(stateName);
            animator.Update(0f);
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            AnimatorStateInfo next = animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0)
                : default(AnimatorStateInfo);
            if (current.shortNameHash != state && next.shortNameHash != state)
            {
                animator.Update(0.0001f);
                current = animator.GetCurrentAnimatorStateInfo(0);
                next = animator.IsInTransition(0)
                    ? animator.GetNextAnimatorStateInfo(0)
                    : default(AnimatorStateInfo);
            }
            int fullState = current.shortNameHash == state ? current.fullPathHash
                : next.shortNameHash == state ? next.fullPathHash : 0;
            float normalized = Mathf.Clamp(presentationAge / Mathf.Max(0.05f, duration),
                0f, 0.95f);
            if (fullState == 0)
            {
                if (!animator.HasState(0, state)) return false;
                animator.Play(state, 0, normalized);
                animator.Update(0f);
                current = animator.GetCurrentAnimatorStateInfo(0);
                if (current.shortNameHash != state) return false;
                fullState = current.fullPathHash;
            }
            animator.Play(fullState, 0, normalized);
            animator.Update(0f);
            AnimatorStateInfo after = animator.GetCurrentAnimatorStateInfo(0);
            // `Repeat` folds a looping state's normalized time back into 0–1 before comparing it
            // with the request.
            float appliedNormalized = Mathf.Repeat(after.normalizedTime, 1f);
            BossRuneAuthoredReactionSeekApplications++;
            MaximumBossRuneAuthoredReactionSeekError = Mathf.Max(
                MaximumBossRuneAuthoredReactionSeekError,
                Mathf.Abs(appliedNormalized - normalized) * duration);
            bossRuneAuthoredSeekPending = false;
            return true;
        }

        /// <summary>
        /// Retries each frame with the age stored at request time, so the seek target does not
        /// advance while waiting. It gives up once the 0.18 s window runs out.
        /// </summary>
        private void UpdatePendingBossRuneAuthoredSeek()
        {
            if (!bossRuneAuthoredSeekPending || animator == null) return;
            bossRuneAuthoredSeekPendingRemaining -= Time.unscaledDeltaTime;
            if (TrySeekBossRuneAuthoredState(bossRuneAuthoredSeekPendingReaction,
                    bossRuneAuthoredSeekPendingAge, bossRuneAuthoredSeekPendingDuration)) return;
            if (bossRuneAuthoredSeekPendingRemaining <= 0f) bossRuneAuthoredSeekPending = false;
        }
        /// <summary>
        /// Logs only the first report, while the stored diameter maximum is still zero, then keeps
        /// running maxima of each measure.
        /// </summary>
        public void RecordBossRuneRoleGlyphReadability(float screenDiameter,
            float lineWidth, float lodScale)
        {
            if (MaximumBossRuneRoleGlyphScreenDiameter <= 0f)
                Debug.Log(string.Format(
                    "[BossRuneGlyphReadability] role={0} diameter={1:F1}px width={2:F2}px lod={3:F2}",
                    roleId, screenDiameter, lineWidth, lodScale));
            MaximumBossRuneRoleGlyphScreenDiameter = Mathf.Max(
                MaximumBossRuneRoleGlyphScreenDiameter, screenDiameter);
            MaximumBossRuneRoleGlyphLineWidth = Mathf.Max(
                MaximumBossRuneRoleGlyphLineWidth, lineWidth);
            MaximumBossRuneRoleGlyphLodScale = Mathf.Max(
                MaximumBossRuneRoleGlyphLodScale, lodScale);
        }

        /// <summary>
        /// Offset is horizontal, capped at 0.92 units, stored locally and lasts at least 0.2 s.
        /// `Update` fades it in over the first 4% and out between 62% and 100%.
        /// </summary>
        public void ShowBossRuneReadabilityOffset(Vector3 worldOffset, float duration)
        {
            worldOffset.y = 0f;
            worldOffset = Vector3.ClampMagnitude(worldOffset, 0.92f);
            localBossRuneReadabilityOffset = transform.InverseTransformDirection(worldOffset);
            bossRuneReadabilityDuration = Mathf.Max(0.2f, duration);
            bossRuneReadabilityRemaining = bossRuneReadabilityDuration;
            BossRuneReadabilityPresentations++;
            MaximumBossRuneReadabilityOffset = Mathf.Max(
                MaximumBossRuneReadabilityOffset, worldOffset.magnitude);
        }
        /// <summary>
        /// Entering the downed state first ends any revive approach or channel. It then interrupts
        /// everything at priority 5 and reuses the last hit direction, or straight back if there is
        /// none. Attack, dash, skill and movement are zeroed. Leaving it plays the revive ring,
        /// burst and sound. `DownedTransitionsPlayed` counts only real changes.
        /// </summary>
        public void SetDowned(bool value)
        {
            if (value && reviveApproaching) SetReviveApproach(false, 0f);
            if (value && reviveChanneling) SetReviveChannel(false, transform.position + transform.forward);
            if (value && !downed)
            {
                GetComponent<NoxStaffConduit>()?.CancelWindup();

                PrepareAnimationInterruption(5);
                localDownedDirection = localHitDirection.sqrMagnitude > 0.01f
                    ? localHitDirection.normalized
                    : Vector3.back;
                maximumDownedDirectionContinuityError = Mathf.Max(
                    maximumDownedDirectionContinuityError,
                    Vector3.Angle(localDownedDirection,
                        localHitDirection.sqrMagnitude > 0.01f
                            ? localHitDirection.normalized
                            : Vector3.back));
                directionalDownedPoseMask |= DirectionMask(localDownedDirection);
                SetFloat("HitDirectionX", localDownedDirection.x);
                SetFloat("HitDirectionZ", localDownedDirection.z);
                attackRemaining = 0f;
                dashRemaining = 0f;
                skillRemaining = 0f;
                movementAmount = 0f;
                downedLandingPlayed = false;
            }
            else if (!value && downed)
            {
                ReviveTransitionsPlayed++;
                ReviveRisePresentations++;
                Vector3 contact = GroundVfxPosition;
                CombatVfx.Ring(contact,
                    Color.Lerp(visibilityColor, Color.white, 0.48f),
                    roleId == HeroRoleId.Bram ? 1.45f : 1.15f, 0.22f,
                    0f, false, 1f, 1f, 1f);
                CombatVfx.Burst(contact + Vector3.up * 0.45f, visibilityColor,
                    Application.isMobilePlatform ? 3 : 5, 1f, 0.22f,
                    0f, false, 1f, 1f, 1f);
                CombatFeedback.PlayAt(CombatCue.ReviveRise, contact, false);
            }
            if (value != downed) DownedTransitionsPlayed++;
            downed = value;
            SetBool("Downed", value);
        }

        /// <summary>
        /// Derives the hit direction from the source before entering the downed state. When
        /// reviving, the source is ignored.
        /// </summary>
        public void SetDowned(bool value, Vector3 sourcePosition)
        {
            if (value)
            {
                Vector3 awayFromSource = transform.position - sourcePosition;
                awayFromSource.y = 0f;
                if (awayFromSource.sqrMagnitude < 0.001f) awayFromSource = -transform.forward;
                localHitDirection = transform.InverseTransformDirection(awayFromSource.normalized);
            }
            SetDowned(value);
        }

        /// <summary>
        /// Starting a channel ends any approach at phase 1. Target and foot placement are updated
        /// on every call, even when the state is unchanged. A new channel zeroes movement and fires
        /// its first pulse on the next `Update`.
        /// </summary>
        public void SetReviveChannel(bool value, Vector3 targetPosition)
        {
            if (value && reviveApproaching) SetReviveApproach(false, 1f);
            reviveChannelTarget = targetPosition;
            footPlacement?.SetReviveChannel(value, targetPosition, roleId);
            if (value == reviveChanneling) return;
            reviveChanneling = value;
            if (value)
            {
                ReviveChannelsStarted++;
                reviveChannelPulseRemaining = 0f;
                movementTarget = 0f;
                PrepareAnimationInterruption(2);
            }
            else ReviveChannelsEnded++;
            SetBool("ReviveChannel", value);
        }

        /// <summary>
        /// Phase is clamped and always written. On a new approach it crossfades into "Revive
        /// Approach", trying the full path first and then the short name, over 0.12 s for Bram and
        /// 0.08 s otherwise.
        /// </summary>
        public void SetReviveApproach(bool value, float phase)
        {
            phase = Mathf.Clamp01(phase);
            reviveApproachPhase = phase;
            footPlacement?.SetReviveApproach(value, phase, roleId);
            if (value != reviveApproaching)
            {
                reviveApproaching = value;
                if (value)
                {
                    ReviveApproachesStarted++;
                    int fullHash = Animator.StringToHash("Base Layer.Revive Approach");
                    int shortHash = Animator.StringToHash("Revive Approach");
                    if (animator != null)
                    {
                        int target = animator.HasState(0, fullHash) ? fullHash
                            : animator.HasState(0, shortHash) ? shortHash : 0;
                        if (target != 0)
                            animator.CrossFadeInFixedTime(target,
                                roleId == HeroRoleId.Bram ? 0.12f : 0.08f, 0);
                    }
                }
                else ReviveApproachesEnded++;
                SetBool("ReviveApproach", value);
            }
            SetFloat("ReviveApproachPhase", phase);
        }

        /// <summary>
        /// The highlight can only be on while the marker is allowed and the ground indicators are
        /// visible. Hiding either forces it off.
        /// </summary>
        public void SetVisibilityHighlight(bool value)
        {
            visibilityHighlighted = value && visibilityMarkerAllowed && groundIndicatorsVisible;
            if (visibilityMarker != null) visibilityMarker.SetActive(visibilityHighlighted);
        }

        public void SetVisibilityMarkerAllowed(bool value)
        {
            visibilityMarkerAllowed = value;
            if (!value) SetVisibilityHighlight(false);
        }

        public void SetGroundIndicatorsVisible(bool visible)
        {
            groundIndicatorsVisible = visible;
            if (readabilityFootprint != null) readabilityFootprint.gameObject.SetActive(visible);
            if (!visible) SetVisibilityHighlight(false);
        }

        public void SetMovement(float normalizedSpeed)
        {
            SetMovement(normalizedSpeed, transform.forward);
        }

        /// <summary>
        /// A network movement lock forces speed 0. Hysteresis starts locomotion above 0.16 and
        /// stops it below 0.08, playing boundary leans only when no action, dash, skill or downed
        /// state holds priority. A reversal sharper than a dot of -0.34 (about 110°) at speed
        /// triggers a pivot. Moving along +x then -x gives -1.
        /// </summary>
        public void SetMovement(float normalizedSpeed, Vector3 worldDirection)
        {
            float targetSpeed = networkActionMovementLockRemaining > 0f
                ? 0f : Mathf.Clamp01(normalizedSpeed);
            // Without the Guard Upper Body layer, moving clears the full-body guard.
            if (guardLayerIndex < 0 && targetSpeed > 0.01f)
                SetBool("Guard", false);
            bool boundaryPriority = actionRemaining <= 0f && dashRemaining <= 0f && skillRemaining <= 0f && !downed;
            if (!inputLocomoting && targetSpeed > 0.16f)
            {
                inputLocomoting = true;
                if (boundaryPriority) BeginLocomotionBoundary(true);
            }
            else if (inputLocomoting && targetSpeed < 0.08f)
            {
                inputLocomoting = false;
                if (boundaryPriority) BeginLocomotionBoundary(false);
            }
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude > 0.001f)
            {
                Vector3 localDirection = transform.InverseTransformDirection(worldDirection.normalized);
                localDirection.y = 0f;
                localDirection.Normalize();
                // The previous world direction is converted into current local space before being
                // compared with the new one.
                if (movementTarget > 0.16f && targetSpeed > 0.16f
                    && Vector3.Dot(lastWorldMoveDirection, worldDirection.normalized) < -0.34f
                    && actionRemaining <= 0f && dashRemaining <= 0f && skillRemaining <= 0f && !downed)
                    BeginPivot(transform.InverseTransformDirection(lastWorldMoveDirection), localDirection);
                lastWorldMoveDirection = worldDirection.normalized;
                localMoveDirection = localDirection;
                turnTarget = Mathf.Clamp(localMoveDirection.x, -1f, 1f);
            }
            else turnTarget = 0f;
            movementTarget = targetSpeed;
        }

        /// <summary>
        /// Each boundary cancels the other. The lean timer runs even if the controller lacks the
        /// trigger, but counts and the foot-transition probe happen only when it fires.
        /// </summary>
        private void BeginLocomotionBoundary(bool starting)
        {
            LocomotionProfile profile = LocomotionProfile.For(roleId);
            if (starting)
            {
                locomotionStartRemaining = profile.StartDuration;
                locomotionStopRemaining = 0f;
                if (Trigger("LocomotionStart"))
                {
                    locomotionStarts++;
                    footPlacement?.ProbeLocomotionTransition();
                }
            }
            else
            {
                locomotionStopRemaining = profile.StopDuration;
                locomotionStartRemaining = 0f;
                if (Trigger("LocomotionStop"))
                {
                    locomotionStops++;
                    footPlacement?.ProbeLocomotionTransition();
                }
            }
        }

        /// <summary>
        /// Swing direction comes from the sign of the turn's cross product. When nearly straight
        /// back it uses the current turn, and failing that a role default (-1 for Nox).
        /// </summary>
        private void BeginPivot(Vector3 previousDirection, Vector3 nextDirection)
        {
            float cross = Vector3.Cross(previousDirection, nextDirection).y;
            pivotDirection = Mathf.Abs(cross) > 0.05f ? Mathf.Sign(cross)
                : Mathf.Abs(turnAmount) > 0.05f ? Mathf.Sign(turnAmount)
                : roleId == HeroRoleId.Nox ? -1f : 1f;
            LocomotionProfile profile = LocomotionProfile.For(roleId);
            pivotDuration = profile.PivotDuration;
            pivotRemaining = pivotDuration;
            SetFloat("PivotDirection", pivotDirection);
            if (Trigger("Pivot"))
            {
                pivotTransitions++;
                footPlacement?.ProbeLocomotionTransition();
            }
        }

        /// <summary>
        /// Per-frame flow: advance hit stop, count timers down, ease blends, write animator
        /// parameters, sample ground and footsteps, then compose the model transform and material
        /// feedback. Nothing runs for portraits, before `Configure`, or without a model. Pause
        /// stops everything after the hit-stop step.
        /// </summary>
        private void Update()
        {
            using var updateSample = UpdateMarker.Auto();
            if (resultPortrait || spawnedModel == null || materialStates == null) return;
            // Runs before the pause check on unscaled time, so a hit stop started just before a
            // pause still ends.
            UpdateNetworkAttackHitStop();
            if (presentationPaused) return;
            UpdatePendingBossRuneAuthoredSeek();
            // Timers use scaled time, so they freeze with the time scale. Hit stops and seek
            // retries use unscaled time.
            pulseRemaining -= Time.deltaTime;
            flashRemaining -= Time.deltaTime;
            guardRemaining -= Time.deltaTime;
            attackRemaining -= Time.deltaTime;
            attackPlantRemaining -= Time.deltaTime;
            networkActionMovementLockRemaining -= Time.deltaTime;
            dashRemaining -= Time.deltaTime;
            skillRemaining -= Time.deltaTime;
            hitRemaining -= Time.deltaTime;
            bossRuneReactionRemaining -= Time.deltaTime;
            bossRuneHandoffRemaining -= Time.deltaTime;
            bossRuneReadabilityRemaining -= Time.deltaTime;
            actionRemaining -= Time.deltaTime;
            pivotRemaining -= Time.deltaTime;
            locomotionStartRemaining -= Time.deltaTime;
            locomotionStopRemaining -= Time.deltaTime;
            // While channelling, movement is held at zero. A pulse fires every 0.28 s (0.36 on
            // mobile): trails from each hand to a point up to 3 units from chest height toward the
            // target, with the second trail omitted for Nox.
            if (reviveChanneling)
            {
                movementTarget = 0f;
                reviveChannelPulseRemaining -= Time.deltaTime;
                if (reviveChannelPulseRemaining <= 0f)
                {
                    reviveChannelPulseRemaining = Application.isMobilePlatform ? 0.36f : 0.28f;
                    ReviveChannelVfxPulses++;
                    Vector3 contactFrom = Vector3.MoveTowards(transform.position + Vector3.up * 0.75f,
                        reviveChannelTarget, 3f);
                    Vector3 leftRune = GetHandVfxPosition(true);
                    Vector3 rightRune = GetHandVfxPosition(false);
                    CombatVfx.WeaponTrail(leftRune, contactFrom, visibilityColor,
                        roleId == HeroRoleId.Bram ? 0.13f : 0.075f, 0.16f);
                    if (roleId != HeroRoleId.Nox)
                        CombatVfx.WeaponTrail(rightRune, contactFrom,
                            Color.Lerp(visibilityColor, Color.white, 0.35f),
                            roleId == HeroRoleId.Bram ? 0.13f : 0.065f, 0.16f);
                    CombatVfx.Burst(contactFrom,
                        Color.Lerp(visibilityColor, Color.white, 0.42f),
                        Application.isMobilePlatform ? 2 : 3, 0.55f, 0.22f,
                        0f, false, 1f, 1f, 1f);
                }
            }

            // Readability fades in at 6 per second (about 0.17 s) and out at 3.5 per second (about
            // 0.29 s). It is allowed only while not downed, under the VFX budget (12 mobile, 28
            // otherwise) and with fewer than two enemy telegraphs active.
            int combatVfxLimit = Application.isMobilePlatform ? 12 : 28;
            bool allowCombatReadability = !downed
                                          && CombatVfxBudget.ActiveCount < combatVfxLimit
                                          && EnemyAttackTelegraph.ActiveCount < 2;
            combatReadabilityBlend = Mathf.MoveTowards(combatReadabilityBlend,
                allowCombatReadability ? 1f : 0f,
                Time.unscaledDeltaTime * (allowCombatReadability ? 6f : 3.5f));
            HitReactionProfile profile = HitReactionProfile.For(roleId);
            LocomotionProfile locomotionProfile = LocomotionProfile.For(roleId);
            movementAmount = Mathf.MoveTowards(movementAmount, movementTarget,
                Time.deltaTime * (movementTarget > movementAmount
                    ? locomotionProfile.Acceleration : locomotionProfile.Deceleration));
            turnAmount = Mathf.MoveTowards(turnAmount, turnTarget,
                Time.deltaTime * locomotionProfile.TurnResponse);
            // Forward needs no lean; retreat and both lateral arcs are continuous.
            Vector2 targetPose = new Vector2(localMoveDirection.x,
                Mathf.Min(0f, localMoveDirection.z)) * movementAmount;
            // Strafe and retreat lean target, eased at the role's directional response. Forward
            // motion leaves its y at zero.
            directionalPose = Vector2.MoveTowards(directionalPose, targetPose,
                Time.deltaTime * locomotionProfile.DirectionalResponse);
            // Unlike `directionalPose`, the blend keeps the forward component and feeds the
            // `MoveDirectionX`/`MoveDirectionZ` blend tree.
            locomotionBlendDirection = Vector2.MoveTowards(locomotionBlendDirection,
                new Vector2(localMoveDirection.x, localMoveDirection.z) * movementAmount,
                Time.deltaTime * locomotionProfile.DirectionalResponse);
            if (movementAmount > 0.16f
                && (Mathf.Abs(directionalPose.x) > 0.12f || directionalPose.y < -0.12f))
            {
                directionalPoseApplications++;
                maximumDirectionalPose = Mathf.Max(maximumDirectionalPose, directionalPose.magnitude);
            }
            // Clip rate runs from 0.28 up to the role's rate with speed. Lumi at half speed gives
            // 0.28 + 0.5 × 0.92 = 0.74. Idle plays at 1.
            bool moving = movementAmount > 0.035f;
            float animationRate = moving ? Mathf.Lerp(0.28f, locomotionProfile.ClipRate, movementAmount) : 1f;
            // Phase advances while moving or during a pivot, start or stop. With a 0.8 s cycle,
            // rate 1 and 1/60 s frames, each step is 0.0208. Steps are measured around the circle
            // so a wrap does not read as a jump, and a drop of more than half a cycle counts as a
            // wrap.
            if (moving || pivotRemaining > 0f || locomotionStartRemaining > 0f || locomotionStopRemaining > 0f)
            {
                float previousPhase = locomotionPhase;
                locomotionPhase = Mathf.Repeat(locomotionPhase + Time.deltaTime * animationRate
                                                             / locomotionCycleDuration, 1f);
                float phaseStep = Mathf.Abs(Mathf.DeltaAngle(previousPhase * 360f, locomotionPhase * 360f)) / 360f;
                maximumLocomotionPhaseStep = Mathf.Max(maximumLocomotionPhaseStep, phaseStep);
                locomotionPhaseSamples++;
                if (locomotionPhase < previousPhase && previousPhase - locomotionPhase > 0.5f)
                    locomotionPhaseWraps++;
            }
            SetFloat("Speed", movementAmount);
            SetBool("IsMoving", moving);
            SetFloat("MoveDirectionX", locomotionBlendDirection.x);
            SetFloat("MoveDirectionZ", locomotionBlendDirection.y);
            SetFloat("TurnRate", turnAmount);
            SetFloat("LocomotionRate", animationRate);
            SetFloat("LocomotionPhase", locomotionPhase);
            UpdateLocomotionRecovery(moving);
            // Counts frames where the animator's blend parameters match the computed blend within
            // 0.02 while strafing or retreating in Move.
            if (animator != null && moving
                && (Mathf.Abs(localMoveDirection.x) > 0.12f || localMoveDirection.z < -0.12f)
                && (animator.GetCurrentAnimatorStateInfo(0).IsName("Move")
                    || (animator.IsInTransition(0)
                        && animator.GetNextAnimatorStateInfo(0).IsName("Move"))))
            {
                Vector2 actualBlend = new Vector2(
                    animator.GetFloat("MoveDirectionX"), animator.GetFloat("MoveDirectionZ"));
                if (Vector2.Distance(actualBlend, locomotionBlendDirection) < 0.02f)
                    directionalAnimatorSamples++;
            }
            // While a hit plays, compares the animator's direction and strength parameters with
            // the intended ones. It tracks worst error, and counts samples and mask bits within
            // 0.02.
            if (animator != null && hitRemaining > 0f
                && DevelopmentStateActive("Hit"))
            {
                Vector2 expected = new Vector2(localHitDirection.x, localHitDirection.z);
                Vector2 actual = new Vector2(
                    animator.GetFloat("HitDirectionX"), animator.GetFloat("HitDirectionZ"));
                float distance = Vector2.Distance(actual, expected);
                maximumDirectionalHitAnimatorError = Mathf.Max(maximumDirectionalHitAnimatorError, distance);
                if (distance <= 0.02f)
                {
                    directionalHitAnimatorSamples++;
                    directionalHitAnimatorMask |= DirectionMask(localHitDirection);
                }
                float actualStrength = animator.GetFloat("HitStrength");
                float strengthError = Mathf.Abs(actualStrength - hitStrength);
                maximumHitStrengthAnimatorError = Mathf.Max(
                    maximumHitStrengthAnimatorError, strengthError);
                if (strengthError <= 0.02f)
                {
                    hitStrengthAnimatorSamples++;
                    hitStrengthAnimatorMask |= HitStrengthBand(hitStrength);
                }
            }
            // Same check for the downed direction while the Downed state is active.
            if (animator != null && downed
                && DevelopmentStateActive("Downed"))
            {
                Vector2 expected = new Vector2(localDownedDirection.x, localDownedDirection.z);
                Vector2 actual = new Vector2(
                    animator.GetFloat("HitDirectionX"), animator.GetFloat("HitDirectionZ"));
                float distance = Vector2.Distance(actual, expected);
                maximumDirectionalDownedAnimatorError = Mathf.Max(
                    maximumDirectionalDownedAnimatorError, distance);
                if (distance <= 0.02f)
                {
                    directionalDownedAnimatorSamples++;
                    directionalDownedAnimatorMask |= DirectionMask(localDownedDirection);
                }
            }
            // Action progress runs from 0 to 1. With no action recorded it stays at 1.
            SetFloat("ActionPhase", actionDuration <= 0f ? 1f : 1f - Mathf.Clamp01(actionRemaining / actionDuration));
            SetFloat("ActionSpeed", actionSpeed);
            SetBool("IsActing", actionRemaining > 0f && !downed);
            // Foot placement gets speed, direction, plant and action flags every frame, before
            // grounding adjusts the model height.
            footPlacement?.SetPresentationState(movementAmount, localMoveDirection,
                attackPlantRemaining > 0f,
                actionRemaining > 0f || dashRemaining > 0f || skillRemaining > 0f, downed);
            UpdateGrounding();
            UpdateFootsteps(locomotionProfile, moving);

            // Falling into the downed state takes the role's `DownedDuration`. Rising back takes
            // 0.5 s for Bram, 0.38 s for Lumi and 0.42 s otherwise.
            float deathDuration = roleId == HeroRoleId.Bram ? 0.5f : roleId == HeroRoleId.Lumi ? 0.38f : 0.42f;
            downedBlend = Mathf.MoveTowards(downedBlend, downed ? 1f : 0f, Time.deltaTime / (downed ? profile.DownedDuration : deathDuration));
            // The landing impact, ring and sound fire once per fall, when the blend passes 0.68.
            // `SetDowned` re-arms it.
            if (downed && !downedLandingPlayed && downedBlend >= 0.68f)
            {
                downedLandingPlayed = true;
                DownedLandingPresentations++;
                Vector3 landingContact = GroundVfxPosition;
                CombatVfx.Impact(landingContact + Vector3.up * 0.08f,
                    Color.Lerp(visibilityColor, new Color(0.35f, 0.22f, 0.18f), 0.62f),
                    roleId == HeroRoleId.Bram ? 0.72f : 0.52f, 0.16f,
                    0f, false);
                CombatVfx.Ring(landingContact, visibilityColor,
                    roleId == HeroRoleId.Bram ? 1.3f : 1f,
                    0.18f, 0f, false, 1f, 1f, 1f);
                CombatFeedback.PlayAt(CombatCue.DownedImpact, landingContact,
                    false);
            }
            if (masteryAura != null)
                masteryAura.Rotate(Vector3.up, 42f * Time.deltaTime, Space.Self);
            // The footprint swells by up to 0.13 at mid-hit, 0.045 while guarding, plus up to
            // 0.045 from readability. It spins 18°/s for Nox, -9°/s for Lumi and 5°/s otherwise.
            // The locator takes the inverse rotation so it stays fixed relative to the hero.
            if (readabilityFootprint != null)
            {
                float hitReadability = hitRemaining > 0f
                    ? Mathf.Sin((1f - hitRemaining / Mathf.Max(0.01f, hitDuration)) * Mathf.PI) * 0.13f
                    : guardRemaining > 0f ? 0.045f : 0f;
                readabilityFootprint.localScale = Vector3.one
                                                  * (1f + hitReadability
                                                     + combatReadabilityBlend * 0.045f);
                readabilityFootprint.Rotate(Vector3.up,
                    (roleId == HeroRoleId.Nox ? 18f : roleId == HeroRoleId.Lumi ? -9f : 5f)
                    * Time.deltaTime, Space.Self);
                if (localHeroLocator != null)
                    localHeroLocator.localRotation = Quaternion.Inverse(readabilityFootprint.localRotation);
            }
            // With the upper-body layer, guard shows whenever the timer runs. Without it, guard
            // shows only when no action is running and the hero is standing still.
            SetBool("Guard",
                guardRemaining > 0f && !downed
                && (guardLayerIndex >= 0 || (actionRemaining <= 0f && movementTarget <= 0.01f && movementAmount <= 0.01f)));
            // The layer weight is raised only for Bram, with guard active, skill at or under 0.16
            // s left and not downed. It rises at 7 per second and falls at 10.
            if (guardLayerIndex >= 0)
            {
                float guardLayerTarget = roleId == HeroRoleId.Bram
                                         && guardRemaining > 0f
                                         && skillRemaining <= 0.16f
                                         && !downed ? 1f : 0f;
                guardLayerWeight = Mathf.MoveTowards(guardLayerWeight, guardLayerTarget,
                    Time.deltaTime * (guardLayerTarget > guardLayerWeight ? 7f : 10f));
                animator.SetLayerWeight(guardLayerIndex, guardLayerWeight);
            }
            // Scale pulses 8% larger for the whole attack, dash or skill.
            spawnedModel.transform.localScale = baseScale * (pulseRemaining > 0f ? 1.08f : 1f);
            // The hit envelope is a half-sine decaying to 70% at the end. Heavy hits add a
            // second-harmonic wobble that grows as strength goes from 0.8 to 1.3. At mid-hit a
            // light hit yields 0.85 × strength.
            float hitProgress = hitRemaining > 0f ? 1f - hitRemaining / Mathf.Max(0.01f, hitDuration) : 1f;
            float heavyHit = Mathf.InverseLerp(0.8f, 1.3f, hitStrength);
            float localPulse = hitRemaining > 0f && !downed
                ? Mathf.Sin(hitProgress * Mathf.PI) * (1f - hitProgress * 0.3f)
                  + Mathf.Sin(hitProgress * Mathf.PI * 2f) * 0.11f * heavyHit
                : 0f;
            localPulse *= hitStrength;
            Vector3 hitTravel = localHitDirection * (profile.Travel * localPulse);
            if (hitRemaining > 0f && !downed)
            {
                if (hitStrength < 0.8f)
                    maximumLightHitOffset = Mathf.Max(maximumLightHitOffset, hitTravel.magnitude);
                else maximumHeavyHitOffset = Mathf.Max(maximumHeavyHitOffset, hitTravel.magnitude);
            }
            Quaternion hitTilt = Quaternion.Euler(-localHitDirection.z * profile.Pitch * localPulse,
                localHitDirection.x * profile.Twist * localPulse,
                -localHitDirection.x * profile.Roll * localPulse);
            // Smoothstep of the downed blend. Animated models take only 30% of the travel and
            // 20–35% of the tilt, because their clips already carry most of the fall.
            float downedProgress = downedBlend * downedBlend * (3f - 2f * downedBlend);
            float downedMotionScale = animator == null ? 1f : 0.3f;
            Vector3 downedTravel = (localDownedDirection * profile.DownedTravel + Vector3.down * profile.DownedDrop)
                                   * downedProgress * downedMotionScale;
            Quaternion downedTilt = Quaternion.Euler(
                -localDownedDirection.z * profile.DownedTilt * downedProgress
                * (animator == null ? 1f : 0.2f),
                profile.DownedTwist * downedProgress * (animator == null ? 1f : 0.35f),
                -localDownedDirection.x * profile.DownedTilt * downedProgress
                * (animator == null ? 1f : 0.2f));
            // Locomotion lean drops to 28% during actions and fades out as the hero goes down.
            float actionBlend = (1f - downedBlend) * (actionRemaining > 0f ? 0.28f : 1f);
            float forward = Mathf.Max(0f, localMoveDirection.z) * movementAmount;
            Quaternion leanTilt = Quaternion.Euler(
                (-forward * locomotionProfile.ForwardLean - directionalPose.y
                 * locomotionProfile.BackwardLean) * actionBlend,
                directionalPose.x * locomotionProfile.StrafeYaw * actionBlend,
                (-turnAmount * locomotionProfile.TurnLean * movementAmount
                 - directionalPose.x * locomotionProfile.StrafeLean) * actionBlend);
            // Pivot yaw follows a half-sine over the pivot and is cancelled by the downed blend.
            float pivotProgress = pivotRemaining > 0f
                ? 1f - pivotRemaining / Mathf.Max(0.01f, pivotDuration) : 1f;
            float pivotYaw = pivotRemaining > 0f
                ? pivotDirection * Mathf.Sin(pivotProgress * Mathf.PI) * locomotionProfile.PivotYaw : 0f;
            maximumPivotYaw = Mathf.Max(maximumPivotYaw, Mathf.Abs(pivotYaw));
            Quaternion pivotOrientation = Quaternion.Euler(0f, pivotYaw * (1f - downedBlend), 0f);
            float startProgress = locomotionStartRemaining > 0f
                ? 1f - locomotionStartRemaining / Mathf.Max(0.01f, locomotionProfile.StartDuration) : 1f;
            float stopProgress = locomotionStopRemaining > 0f
                ? 1f - locomotionStopRemaining / Mathf.Max(0.01f, locomotionProfile.StopDuration) : 1f;
            // Start leans one way and stop the other, each as a half-sine over its own profile
            // duration.
            float boundaryPitch = locomotionStartRemaining > 0f
                ? -Mathf.Sin(startProgress * Mathf.PI) * locomotionProfile.StartLean
                : locomotionStopRemaining > 0f
                    ? Mathf.Sin(stopProgress * Mathf.PI) * locomotionProfile.StopLean : 0f;
            maximumBoundaryPitch = Mathf.Max(maximumBoundaryPitch, Mathf.Abs(boundaryPitch));
            Quaternion boundaryOrientation = Quaternion.Euler(boundaryPitch * (1f - downedBlend), 0f, 0f);
            // Bracing ramps fully in by about 45% of the plant (progress × 2.2) and holds until
            // the plant ends.
            float uniquePlantProgress = attackPlantRemaining > 0f
                ? 1f - attackPlantRemaining / Mathf.Max(0.01f, attackPlantDuration) : 1f;
            float uniquePlant = attackPlantRemaining > 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(uniquePlantProgress * 2.2f)) : 0f;
            Quaternion attackBracing = Quaternion.Euler(
                -localAttackDirection.z * (roleId == HeroRoleId.Bram ? 5f : 8f) * uniquePlant,
                localAttackDirection.x * 5f * uniquePlant,
                -localAttackDirection.x * (roleId == HeroRoleId.Lumi ? 10f : roleId == HeroRoleId.Nox ? 6f : 4f)
                * uniquePlant);

            // Boss-rune reactions share one half-sine envelope. Each kind shapes its own offset
            // and tilt from `localBossRuneDirection`, and heavier roles get the full scale.
            float boundaryReaction = bossRuneReactionRemaining > 0f
                ? 1f - bossRuneReactionRemaining / Mathf.Max(0.01f, bossRuneReactionDuration)
                : 1f;
            float reactionEnvelope = bossRuneReactionRemaining > 0f && !downed
                ? Mathf.Sin(boundaryReaction * Mathf.PI) : 0f;
            Vector3 runeReactionOffset = Vector3.zero;
            Quaternion runeReactionTilt = Quaternion.identity;
            if (bossRuneReaction == BossRuneCharacterReaction.HitStagger)
            {
                float heavyScale = roleId == HeroRoleId.Bram ? 1f : 0.72f;
                runeReactionOffset = localBossRuneDirection * (0.075f * reactionEnvelope * heavyScale);
                runeReactionTilt = Quaternion.Euler(-localBossRuneDirection.z * 7f
                        * reactionEnvelope * heavyScale,
                    0f, -localBossRuneDirection.x * 10f * reactionEnvelope * heavyScale);
            }
            else if (bossRuneReaction == BossRuneCharacterReaction.DodgeRecovery)
            {
                // Side comes from the threat's lateral sign, or a role default when nearly
                // head-on.
                float side = Mathf.Abs(localBossRuneDirection.x) > 0.15f
                    ? Mathf.Sign(localBossRuneDirection.x)
                    : roleId == HeroRoleId.Nox ? -1f : 1f;
                float recoilScale = roleId == HeroRoleId.Nox ? 1f : 0.72f;
                runeReactionOffset = new Vector3(side * 0.11f, -0.06f, -0.035f)
                                     * reactionEnvelope * recoilScale;
                runeReactionTilt = Quaternion.Euler(8f * reactionEnvelope * recoilScale,
                    side * 13f * reactionEnvelope * recoilScale,
                    -side * 14f * reactionEnvelope * recoilScale);
            }
            else if (bossRuneReaction == BossRuneCharacterReaction.InterceptGuard)
            {
                float guardScale = roleId == HeroRoleId.Lumi ? 1f : 0.75f;
                runeReactionOffset = (localBossRuneDirection * 0.055f + Vector3.down * 0.045f)
                                     * reactionEnvelope * guardScale;
                runeReactionTilt = Quaternion.Euler(localBossRuneDirection.z * 9f
                        * reactionEnvelope * guardScale,
                    -localBossRuneDirection.x * 8f * reactionEnvelope * guardScale,
                    localBossRuneDirection.x * 7f * reactionEnvelope * guardScale);
            }

            // Acquiring dips and leans away from the counterpart. Releasing shifts slightly toward
            // it, at 55% strength.
            float handoffProgress = bossRuneHandoffRemaining > 0f
                ? 1f - bossRuneHandoffRemaining / Mathf.Max(0.01f, bossRuneHandoffDuration)
                : 1f;
            float handoffEnvelope = bossRuneHandoffRemaining > 0f && !downed
                ? Mathf.Sin(handoffProgress * Mathf.PI) : 0f;
            float handoffSigned = bossRuneHandoffAcquired ? 1f : 0.55f;
            float handoffSideScale = roleId == HeroRoleId.Bram ? 1.12f
                : roleId == HeroRoleId.Nox ? 0.88f : 1f;
            Vector3 handoffOffset = (bossRuneHandoffAcquired
                    ? Vector3.down * 0.045f - localBossRuneHandoffDirection * 0.035f
                    : localBossRuneHandoffDirection * 0.025f)
                                    * handoffEnvelope * handoffSigned * handoffSideScale;
            Quaternion handoffTilt = Quaternion.Euler(
                (bossRuneHandoffAcquired ? -6f : 3f) * handoffEnvelope * handoffSideScale,
                localBossRuneHandoffDirection.x * (bossRuneHandoffAcquired ? 9f : -5f)
                    * handoffEnvelope,
                -localBossRuneHandoffDirection.x * 8f * handoffEnvelope * handoffSigned);
            MaximumBossRuneTargetHandoffPose = Mathf.Max(
                MaximumBossRuneTargetHandoffPose, handoffOffset.magnitude);
            // Envelope ramps in over the first 4% of the readability window and out between 62%
            // and the end.
            float aimProgress = bossRuneReadabilityRemaining > 0f
                ? 1f - bossRuneReadabilityRemaining / Mathf.Max(0.01f, bossRuneReadabilityDuration) : 1f;
            float aimEnvelope = bossRuneReadabilityRemaining > 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.04f, aimProgress))
                  * (1f - Mathf.SmoothStep(0.62f, 1f, aimProgress)) : 0f;
            Vector3 aimOffset = localBossRuneReadabilityOffset * aimEnvelope;
            // The blockout path adds an idle or running bob and a coarse swing, dash or lean
            // rotation, then animates the primitive limbs. Rotations compose in a fixed order onto
            // the rest rotation.
            if (animator == null)
            {
                float bounce = Mathf.Sin(Time.time * (movementAmount > 0.01f ? 11f : 2.6f))
                               * (movementAmount > 0.01f ? 0.055f : 0.025f);
                spawnedModel.transform.localPosition = basePosition
                    + Vector3.up * (bounce * (1f - downedBlend) + groundingOffset) + hitTravel + downedTravel
                    + runeReactionOffset + handoffOffset + aimOffset;
                Quaternion action = !usePrototypeRig && attackRemaining > 0f
                    ? Quaternion.Euler(0f, Mathf.Lerp(110f, -30f,
                        1f - attackRemaining / Mathf.Max(0.01f, attackDuration)), 0f)
                    : dashRemaining > 0f
                        ? Quaternion.Euler(0f, 0f, -14f)
                        : Quaternion.Euler(movementAmount * -9f, 0f, 0f);
                spawnedModel.transform.localRotation = baseRotation * action * leanTilt
                    * pivotOrientation * boundaryOrientation * attackBracing * hitTilt
                    * runeReactionTilt * handoffTilt * downedTilt;
                AnimatePrototypeRig();
            }
            else
            {
                // Animated models get the same procedural layers without bob or coarse action
                // rotation, because their clips supply those.
                spawnedModel.transform.localPosition = basePosition + Vector3.up * groundingOffset
                    + hitTravel + downedTravel + runeReactionOffset + handoffOffset + aimOffset;
                spawnedModel.transform.localRotation = baseRotation * leanTilt
                    * pivotOrientation * boundaryOrientation * attackBracing * hitTilt
                    * runeReactionTilt * handoffTilt * downedTilt;
            }

            // Flash (white at 0.8) overrides guard (amber at 0.45), which overrides highlight
            // (0.28). Otherwise the tint is 10% of readability. Alpha always stays the material's
            // own.
            using var materialFeedbackSample = MaterialFeedbackMarker.Auto();
            Color feedbackColor = flashRemaining > 0f ? Color.white
                : guardRemaining > 0f ? new Color(0.95f, 0.72f, 0.25f) : visibilityColor;
            float colorBlend = flashRemaining > 0f ? 0.8f : guardRemaining > 0f
                ? 0.45f : visibilityHighlighted ? 0.28f : combatReadabilityBlend * 0.1f;
            // Feedback goes through per-slot property blocks, fetched first so properties set by
            // others survive, so shared materials are never edited. Slots with no captured
            // material only have their block read and written back.
            for (int i = 0; i < materialStates.Length; i++)
            {
                RendererMaterialState state = materialStates[i];
                if (state.Renderer == null) continue;
                for (int slot = 0; slot < state.Slots.Length; slot++)
                {
                    MaterialSlotState material = state.Slots[slot];
                    state.Renderer.GetPropertyBlock(state.PropertyBlock, slot);
                    if (material.ColorProperty != 0)
                    {
                        Color color = Color.Lerp(material.BaseColor, feedbackColor, colorBlend);
                        color.a = material.BaseColor.a;
                        state.PropertyBlock.SetColor(material.ColorProperty, color);
                    }
                    // Rim is at least 0.72 when highlighted, otherwise at least 0.24–0.58 with
                    // readability. It is never below the material's own strength.
                    if (material.HasRim && material.BaseRimStrength > 0f)
                        state.PropertyBlock.SetFloat(RimStrengthId, visibilityHighlighted
                            ? Mathf.Max(0.72f, material.BaseRimStrength)
                            : Mathf.Max(Mathf.Lerp(0.24f, 0.58f, combatReadabilityBlend),
                                material.BaseRimStrength));
                    if (material.HasEmission)
                        state.PropertyBlock.SetColor(EmissionColorId,
                            material.BaseEmission + visibilityColor * (visibilityHighlighted
                                ? 0.22f : Mathf.Lerp(0.045f, 0.12f, combatReadabilityBlend)));
                    state.Renderer.SetPropertyBlock(state.PropertyBlock, slot);
                }
            }
        }

        /// <summary>
        /// No-op when unchanged. Pausing ends any hit stop first so its restore cannot unfreeze the
        /// animator. Resuming restores the saved speed, or 1 if the saved speed was not positive.
        /// </summary>
        private void SetPresentationPaused(bool value)
        {
            if (presentationPaused == value) return;
            if (value) EndNetworkAttackHitStop();
            presentationPaused = value;
            if (animator == null) return;
            if (value)
            {
                animatorResumeSpeed = animator.speed;
                animator.speed = 0f;
            }
            else animator.speed = animatorResumeSpeed <= 0f ? 1f : animatorResumeSpeed;
        }

        /// <summary>
        /// Counts down in unscaled time and restores speed when it expires.
        /// </summary>
        private void UpdateNetworkAttackHitStop()
        {
            if (!networkAttackHitStopActive) return;
            networkAttackHitStopRemaining -= Time.unscaledDeltaTime;
            if (networkAttackHitStopRemaining <= 0f) EndNetworkAttackHitStop();
        }

        /// <summary>
        /// Speed is restored only when not paused. A paused animator gets its speed back from
        /// `SetPresentationPaused` on resume.
        /// </summary>
        private void EndNetworkAttackHitStop()
        {
            if (!networkAttackHitStopActive) return;
            networkAttackHitStopActive = false;
            networkAttackHitStopRemaining = 0f;
            if (animator != null && !presentationPaused)
                animator.speed = networkAttackHitStopRestoreSpeed <= 0f
                    ? 1f : networkAttackHitStopRestoreSpeed;
        }

        /// <summary>
        /// Duration is floored at 0.05 s and speed clamped to 0.65–1.4. Without an upper-body guard
        /// layer, any action drops the full-body guard.
        /// </summary>
        private void BeginAction(float duration, float speed)
        {
            actionDuration = Mathf.Max(0.05f, duration);
            actionRemaining = actionDuration;
            actionSpeed = Mathf.Clamp(speed, 0.65f, 1.4f);
            if (guardLayerIndex < 0) SetBool("Guard", false);
            SetFloat("ActionPhase", 0f);
            SetFloat("ActionSpeed", actionSpeed);
            SetBool("IsActing", true);
        }

        /// <summary>
        /// Casts 3.4 units down from 0.8 above the root, ignoring triggers and this hierarchy. It
        /// keeps the highest hit no more than 0.45 above the root. With no hit, the previous sample
        /// stands. The correction is clamped to -1.5..0.45 and smoothed over 0.075 s at up to 8
        /// units per second.
        /// </summary>
        private void UpdateGrounding()
        {
            using var groundingSample = GroundingMarker.Auto();
            Vector3 focus = transform.position + Vector3.up * 0.8f;
            int hitCount = Physics.RaycastNonAlloc(focus, Vector3.down, groundHits, 3.4f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            bool found = false;
            float bestY = float.NegativeInfinity;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = groundHits[i];
                if (hit.collider == null || hit.collider.transform == transform || hit.collider.transform.IsChildOf(transform))
                    continue;
                if (hit.point.y > transform.position.y + 0.45f || hit.point.y <= bestY) continue;
                bestY = hit.point.y; found = true;
            }
            if (!found) return;
            sampledGroundPoint = new Vector3(transform.position.x, bestY + 0.018f,
                transform.position.z);
            if (visibilityMarker != null)
            {
                Vector3 marker = visibilityMarker.transform.position;
                marker.y = sampledGroundPoint.y + 0.012f;
                visibilityMarker.transform.position = marker;
            }
            // The foot height is read after last frame's offset was applied, so adding
            // `groundingOffset` turns the difference into an absolute target. A foot 0.1 above the
            // ground with offset 0.2 targets 0.1.
            float currentFoot = modelProfile != null && modelProfile.GroundAnchor != modelProfile.transform
                ? modelProfile.GroundAnchor.position.y : spawnedModel.transform.position.y;
            float targetOffset = Mathf.Clamp(groundingOffset + sampledGroundPoint.y - currentFoot, -1.5f, 0.45f);
            groundingOffset = Mathf.SmoothDamp(groundingOffset, targetOffset,
                ref groundingVelocity, 0.075f, 8f, Time.deltaTime);
        }

        /// <summary>
        /// While not stepping, phase is capped at 0.35 so the next step needs at least 0.65 of a
        /// cycle. Steps are suppressed just after authored footsteps. The rate is 72–112% of the
        /// profile's: Lumi at full speed steps 2.856 times per second, alternating feet.
        /// </summary>
        private void UpdateFootsteps(LocomotionProfile profile, bool moving)
        {
            if (!moving || downed || attackRemaining > 0f || movementAmount < 0.22f)
            {
                footstepPhase = Mathf.Min(footstepPhase, 0.35f);
                return;
            }
            if (Time.realtimeSinceStartup < authoredFootstepSuppressUntil) return;
            footstepPhase += Time.deltaTime * profile.StepRate * Mathf.Lerp(0.72f, 1.12f, movementAmount);
            if (footstepPhase < 1f) return;
            footstepPhase -= 1f;
            rightFootstep = !rightFootstep;
            Vector3 footPosition = FootPosition(rightFootstep);
            CombatCue cue = roleId == HeroRoleId.Lumi ? CombatCue.LumiFootstep : roleId == HeroRoleId.Bram ? CombatCue.BramFootstep : CombatCue.NoxFootstep;
            CombatFeedback.PlayAt(cue, footPosition, false);
            CombatVfx.Footstep(footPosition, transform.TransformDirection(localMoveDirection), visibilityColor, profile.DustSize);
        }

        /// <summary>
        /// Uses the foot socket or a fixed local fallback, then snaps the height to 0.02 above the
        /// sampled ground.
        /// </summary>
        private Vector3 FootPosition(bool right)
        {
            Transform anchor = modelProfile == null ? null : right ? modelProfile.RightFootSocket : modelProfile.LeftFootSocket;
            Vector3 position = anchor != null ? anchor.position : transform.TransformPoint(new Vector3(right ? 0.18f : -0.18f, -1f, 0.06f));
            position.y = sampledGroundPoint.y + 0.02f;
            return position;
        }

        /// <summary>
        /// Snapshots each slot's colour property (tinted by role and cosmetic), rim strength and
        /// emission from shared materials. The feedback loop always blends from these values rather
        /// than the current look. Null materials leave a default slot.
        /// </summary>
        private void CaptureMaterials(HeroRoleDefinition role)
        {
            Renderer[] renderers = spawnedModel.GetComponentsInChildren<Renderer>(true);
            materialStates = new RendererMaterialState[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                MaterialSlotState[] slots = new MaterialSlotState[materials.Length];
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null) continue;
                    int colorProperty = material.HasProperty(BaseColorId) ? BaseColorId : material.HasProperty(ColorId) ? ColorId : 0;
                    Color original = colorProperty == 0 ? Color.white : material.GetColor(colorProperty);
                    bool hasRim = material.HasProperty(RimStrengthId);
                    bool hasEmission = material.HasProperty(EmissionColorId);

                    slots[j] = new MaterialSlotState(colorProperty,
                        IxdetraCosmeticCatalog.Tint(original, role, cosmeticId), hasRim,
                        hasRim ? material.GetFloat(RimStrengthId) : 0f, hasEmission,
                        hasEmission ? material.GetColor(EmissionColorId) : Color.black);
                }
                materialStates[i] = new RendererMaterialState(renderers[i], slots);
            }
        }

        /// <summary>
        /// Limb transforms are looked up only for prototype rigs, and their rest rotations captured
        /// for `AnimatePrototypeRig`.
        /// </summary>
        private void CachePrototypeRig()
        {
            leftArm = usePrototypeRig ? FindChild("Arm L") : null;
            rightArm = usePrototypeRig ? FindChild("Arm R") : null;
            leftLeg = usePrototypeRig ? FindChild("Leg L") : null;
            rightLeg = usePrototypeRig ? FindChild("Leg R") : null;
            if (leftArm != null) leftArmBase = leftArm.localRotation;
            if (rightArm != null) rightArmBase = rightArm.localRotation;
            if (leftLeg != null) leftLegBase = leftLeg.localRotation;
            if (rightLeg != null) rightLegBase = rightLeg.localRotation;
        }

        /// <summary>
        /// Returns the first transform with the exact name under the model, inactive ones included,
        /// or null.
        /// </summary>
        private Transform FindChild(string target)
        {
            foreach (Transform child in spawnedModel.GetComponentsInChildren<Transform>(true))
                if (child.name == target) return child;
            return null;
        }

        /// <summary>
        /// `GetComponentsInChildren` includes the root itself, so the root is relayered too.
        /// </summary>
        private static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null) return;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = layer;
        }

        /// <summary>
        /// Arm poses are chosen in priority order: downed, channel, approach, attack, skill, guard,
        /// else stride and breathing. Legs always stride with speed.
        /// </summary>
        private void AnimatePrototypeRig()
        {
            if (!usePrototypeRig) return;
            float movementStride = Mathf.Sin(Time.time * 10f) * movementAmount * 32f;
            float idleBreath = Mathf.Sin(Time.time * 2.4f) * 3f;
            Quaternion leftTarget = Quaternion.Euler(-movementStride + idleBreath, 0f, 0f);
            Quaternion rightTarget = Quaternion.Euler(movementStride - idleBreath, 0f, 0f);
            if (downedBlend > 0f)
            {
                float progress = downedBlend;
                float sideLift = roleId == HeroRoleId.Bram ? 24f : roleId == HeroRoleId.Lumi ? 58f : 42f;
                leftTarget = Quaternion.Euler(-18f * progress, 0f, sideLift * progress);
                rightTarget = Quaternion.Euler(-18f * progress, 0f, -sideLift * progress);
            }
            else if (reviveChanneling)
            {
                float lift = roleId == HeroRoleId.Lumi ? -58f : roleId == HeroRoleId.Bram ? -42f : -66f;
                leftTarget = Quaternion.Euler(lift, roleId == HeroRoleId.Nox ? 8f : -6f,
                    roleId == HeroRoleId.Bram ? 18f : 28f);
                rightTarget = Quaternion.Euler(lift - 8f,
                    roleId == HeroRoleId.Nox ? -14f : 6f,
                    roleId == HeroRoleId.Bram ? -12f : -28f);
            }
            else if (reviveApproaching)
            {
                float progress = Mathf.SmoothStep(0f, 1f, reviveApproachPhase);
                float reach = roleId == HeroRoleId.Lumi ? -18f : roleId == HeroRoleId.Bram ? -11f : -24f;
                leftTarget = Quaternion.Euler(reach * progress, 0f,
                    (roleId == HeroRoleId.Bram ? 10f : 16f) * progress);
                rightTarget = Quaternion.Euler((reach - 7f) * progress, 0f,
                    -(roleId == HeroRoleId.Bram ? 8f : 16f) * progress);
            }
            else if (attackRemaining > 0f)
            {
                float swing = Mathf.Sin((1f - attackRemaining / Mathf.Max(0.01f, attackDuration)) * Mathf.PI);
                if (roleId == HeroRoleId.Lumi && attackVariant == 1)
                {
                    rightTarget = Quaternion.Euler(-swing * 112f, -18f, -22f);
                    leftTarget = Quaternion.Euler(swing * 38f, 12f, 12f);
                }
                else if (roleId == HeroRoleId.Lumi && attackVariant == 2)
                {
                    leftTarget = Quaternion.Euler(-swing * 112f, 18f, 22f);
                    rightTarget = Quaternion.Euler(swing * 38f, -12f, -12f);
                }
                else if (roleId == HeroRoleId.Lumi)
                {
                    leftTarget = Quaternion.Euler(-swing * 118f, 28f, 32f);
                    rightTarget = Quaternion.Euler(-swing * 118f, -28f, -32f);
                }
                else if (roleId == HeroRoleId.Bram)
                {
                    leftTarget = Quaternion.Euler(-swing * 72f, 0f, 18f);
                    rightTarget = Quaternion.Euler(-swing * 98f, 0f, -16f);
                }
                else
                {
                    rightTarget = Quaternion.Euler(-swing * 86f, 0f, -24f);
                    leftTarget = Quaternion.Euler(-swing * 28f, 0f, 18f);
                }
            }
            else if (skillRemaining > 0f)
            {
                // The skill raise uses a fixed 0.32 s span.
                float raise = Mathf.Sin((1f - skillRemaining / 0.32f) * Mathf.PI) * 78f;
                leftTarget = Quaternion.Euler(-raise, 0f, 28f);
                rightTarget = Quaternion.Euler(-raise, 0f, -28f);
            }
            else if (guardRemaining > 0f)
            {
                leftTarget = Quaternion.Euler(-28f, 0f, 18f);
                rightTarget = Quaternion.Euler(12f, 0f, -10f);
            }

            if (leftArm != null) leftArm.localRotation = leftArmBase * leftTarget;
            if (rightArm != null) rightArm.localRotation = rightArmBase * rightTarget;
            if (leftLeg != null) leftLeg.localRotation = leftLegBase * Quaternion.Euler(movementStride, 0f, 0f);
            if (rightLeg != null) rightLeg.localRotation = rightLegBase * Quaternion.Euler(-movementStride, 0f, 0f);
        }

        /// <summary>
        /// Priority 2 clears only pivots and start/stop boundaries. Priority 3 also cancels attack,
        /// skill, plant and the action timer. Priority 4 adds dash, and priority 5 adds hit.
        /// Callers: attack, skill and channel use 2, dash/dodge/intercept use 3, hits 4 and the
        /// downed state 5. Locomotion recovery is flagged if input still wants to move.
        /// </summary>
        private void PrepareAnimationInterruption(int priority)
        {
            bool interrupted = pivotRemaining > 0f || locomotionStartRemaining > 0f || locomotionStopRemaining > 0f;
            ResetTrigger("Pivot");
            ResetTrigger("LocomotionStart");
            ResetTrigger("LocomotionStop");
            pivotRemaining = 0f; locomotionStartRemaining = 0f; locomotionStopRemaining = 0f;
            footPlacement?.CancelLocomotionTransition();
            if (priority >= 3)
            {
                interrupted |= attackRemaining > 0f || skillRemaining > 0f;
                ResetTrigger("Attack"); ResetTrigger("Attack1"); ResetTrigger("Attack2");
                ResetTrigger("Attack3"); ResetTrigger("Skill");
                attackRemaining = 0f; attackDuration = 0f; skillRemaining = 0f;
                attackContactTargetValid = false;
                CancelAttackPlant();
            }
            if (priority >= 4) { interrupted |= dashRemaining > 0f; ResetTrigger("Dash"); dashRemaining = 0f; }
            if (priority >= 5) { interrupted |= hitRemaining > 0f; ResetTrigger("Hit"); hitRemaining = 0f; }
            if (priority >= 3) actionRemaining = 0f;
            if (interrupted) priorityInterruptions++;
            if (inputLocomoting || movementTarget > 0.16f) awaitingLocomotionRecovery = true;
        }

        /// <summary>
        /// Dominant-axis bit: forward 0b0001, right 0b0010, back 0b0100, left 0b1000. Ties go to
        /// the z axis.
        /// </summary>
        private static int DirectionMask(Vector3 direction)
        {
            if (Mathf.Abs(direction.x) > Mathf.Abs(direction.z)) return direction.x >= 0f ? 0b0010 : 0b1000;
            return direction.z >= 0f ? 0b0001 : 0b0100;
        }

        /// <summary>
        /// Light below 0.8 sets 0b01, otherwise 0b10, matching the light/heavy presentation
        /// counters.
        /// </summary>
        private static int HitStrengthBand(float strength) => strength < 0.8f ? 0b01 : 0b10;

        /// <summary>
        /// Waits until locomotion has resumed in Move with no action or downed state. Recovery is
        /// complete once the animator's phase is within 0.12 of a cycle of the computed phase,
        /// measured around the circle.
        /// </summary>
        private void UpdateLocomotionRecovery(bool moving)
        {
            if (!awaitingLocomotionRecovery || animator == null || !moving || downed || actionRemaining > 0f) return;
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            bool transitioning = animator.IsInTransition(0);
            AnimatorStateInfo next = transitioning ? animator.GetNextAnimatorStateInfo(0) : default(AnimatorStateInfo);
            bool locomoting = current.IsName("Move")
                              || (transitioning && next.IsName("Move"));
            if (!locomoting) return;
            float actualPhase = Mathf.Repeat(animator.GetFloat("LocomotionPhase"), 1f);
            float error = Mathf.Abs(Mathf.DeltaAngle(actualPhase * 360f, locomotionPhase * 360f)) / 360f;
            maximumLocomotionRecoveryPhaseError = Mathf.Max(maximumLocomotionRecoveryPhaseError, error);
            if (error > 0.12f) return;
            locomotionPhaseRecoveries++;
            awaitingLocomotionRecovery = false;
        }

        /// <summary>
        /// Missing triggers are skipped silently and return false, which lets callers fall back to
        /// other triggers.
        /// </summary>
        private bool Trigger(string parameter)
        {
            if (!HasParameter(parameter, AnimatorControllerParameterType.Trigger)) return false;
            animator.SetTrigger(parameter);
            AuthoredTriggersPlayed++;
            if (parameter != "Spawn") AuthoredActionTriggersPlayed++;
            return true;
        }

        private void ResetTrigger(string parameter)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Trigger)) animator.ResetTrigger(parameter);
        }

        private void SetBool(string parameter, bool value)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Bool)) animator.SetBool(parameter, value);
        }

        private void SetFloat(string parameter, float value)
        {
            if (HasParameter(parameter, AnimatorControllerParameterType.Float)) animator.SetFloat(parameter, value);
        }

        /// <summary>
        /// Lookup is by name and type. A same-named parameter of another type counts as missing.
        /// </summary>
        private bool HasParameter(string parameter, AnimatorControllerParameterType type)
        {
            if (animator == null) return false;
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (parameterCacheAnimator != animator || parameterCacheController != controller)
            {
                animatorParameterTypes.Clear();
                foreach (AnimatorControllerParameter existingParameter in animator.parameters)
                    animatorParameterTypes[existingParameter.name] = existingParameter.type;
                parameterCacheAnimator = animator;
                parameterCacheController = controller;
            }
            return animatorParameterTypes.TryGetValue(parameter, out AnimatorControllerParameterType storedType)
                   && storedType == type;
        }

        /// <summary>
        /// Primitive blockout for roles without a prefab: body, mask and visor plus role props. It
        /// has no profile, so the unprofiled animator lookup and fallback anchors apply.
        /// </summary>
        private GameObject BuildBlockout(HeroRoleDefinition role)
        {
            GameObject model = new GameObject(role.DisplayName + " 3D Blockout");
            model.transform.SetParent(transform, false);
            CreatePart(model.transform, PrimitiveType.Capsule, "Body", new Vector3(0f, 0.1f, 0f), new Vector3(0.72f, 0.95f, 0.72f), role.AccentColor);
            CreatePart(model.transform, PrimitiveType.Sphere, "Mask", new Vector3(0f, 0.92f, 0.05f), Vector3.one * 0.62f, Color.white);
            CreatePart(model.transform, PrimitiveType.Cube, "Mask Visor", new Vector3(0f, 0.94f, 0.33f), new Vector3(0.42f, 0.16f, 0.08f), role.AccentColor);
            if (role.Id == HeroRoleId.Lumi)
            {
                CreatePart(model.transform, PrimitiveType.Cube, "Twin Blade L", new Vector3(-0.5f, 0.38f, 0.18f), new Vector3(0.1f, 0.78f, 0.12f), new Color(0.7f, 0.96f, 1f), new Vector3(0f, 0f, 35f));
                CreatePart(model.transform, PrimitiveType.Cube, "Twin Blade R", new Vector3(0.5f, 0.38f, 0.18f), new Vector3(0.1f, 0.78f, 0.12f), new Color(0.7f, 0.96f, 1f), new Vector3(0f, 0f, -35f));
                CreatePart(model.transform, PrimitiveType.Sphere, "Moon Crest", new Vector3(0f, 1.25f, -0.05f), Vector3.one * 0.18f, role.AccentColor);
            }
            if (role.Id == HeroRoleId.Bram)
            {
                CreatePart(model.transform, PrimitiveType.Cylinder, "Shield", new Vector3(0f, 0.45f, 0.5f), new Vector3(0.65f, 0.15f, 0.65f), new Color(0.32f, 0.18f, 0.08f), new Vector3(90f, 0f, 0f));
                CreatePart(model.transform, PrimitiveType.Cube, "Shield Boss", new Vector3(0f, 0.45f, 0.64f), new Vector3(0.18f, 0.5f, 0.1f), role.AccentColor);
                CreatePart(model.transform, PrimitiveType.Cube, "Shoulder Guard", new Vector3(-0.48f, 0.68f, 0f), new Vector3(0.26f, 0.18f, 0.42f), new Color(0.4f, 0.22f, 0.08f));
            }
            if (role.Id == HeroRoleId.Nox)
            {
                CreatePart(model.transform, PrimitiveType.Cube, "Rune Staff", new Vector3(0.48f, 0.42f, 0.05f), new Vector3(0.08f, 0.96f, 0.08f), new Color(0.28f, 0.08f, 0.42f), new Vector3(0f, 0f, -18f));
                CreatePart(model.transform, PrimitiveType.Sphere, "Rune Orb", new Vector3(0.64f, 0.91f, 0.05f), Vector3.one * 0.22f, role.AccentColor);
                CreatePart(model.transform, PrimitiveType.Cylinder, "Rune Mantle", new Vector3(0f, 0.16f, -0.1f), new Vector3(0.78f, 0.72f, 0.4f), new Color(0.18f, 0.05f, 0.3f));
            }

            return model;
        }

        /// <summary>
        /// Built only when mastery is unlocked. It is parented to the model so it is destroyed with
        /// it, and `Update` spins it at 42°/s.
        /// </summary>
        private void BuildMasteryCosmetic(HeroRoleDefinition role)
        {
            masteryAura = null;
            if (!MetaProgression.HasMasteryAura(role.Id)) return;
            GameObject aura = new GameObject("Mastery Aura");
            aura.transform.SetParent(spawnedModel.transform, false);
            aura.transform.localPosition = Vector3.up * 0.18f;
            masteryAura = aura.transform;

            // A compact crystalline corona; alternating pitch and height gives depth
            // without introducing particles, lights or per-frame random state.
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI * 2f / 6f;
                GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                shard.name = "Mastery Crystal Shard";
                shard.transform.SetParent(aura.transform, false);
                shard.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.64f,
                    i % 2 == 0 ? 0.08f : -0.01f, Mathf.Sin(angle) * 0.64f);
                shard.transform.localRotation = Quaternion.Euler(18f, -angle * Mathf.Rad2Deg, 45f);
                shard.transform.localScale = new Vector3(0.035f, 0.13f, 0.03f);
                Collider collider = shard.GetComponent<Collider>();
                if (collider != null) Destroy(collider);
                RuntimeMaterials.ApplyGlow(shard.GetComponent<Renderer>(),
                    Color.Lerp(IxdetraCosmeticCatalog.Accent(role, cosmeticId), Color.white, 0.22f),
                    0.42f);
            }
        }

        /// <summary>
        /// The footprint and marker live under the root, not the model, so they survive
        /// `Destroy(spawnedModel)` and each builder removes its predecessor. Height comes from the
        /// ground anchor, or -0.9. Runes count 4 for Bram, 6 for Nox and 8 otherwise.
        /// </summary>
        private void BuildReadabilityFootprint(HeroRoleDefinition role)
        {
            if (readabilityFootprint != null) Destroy(readabilityFootprint.gameObject);
            GameObject footprint = new GameObject(role.DisplayName + " Readability Footprint");
            footprint.transform.SetParent(transform, false);
            readabilityFootprint = footprint.transform;
            localHeroLocator = null;
            float groundHeight = modelProfile != null && modelProfile.GroundAnchor != modelProfile.transform
                ? transform.InverseTransformPoint(modelProfile.GroundAnchor.position).y : -0.9f;
            readabilityFootprint.localPosition = new Vector3(0f, groundHeight + 0.018f, 0f);

            GameObject shadowObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            shadowObject.name = "Contact Shadow";
            shadowObject.transform.SetParent(readabilityFootprint, false);
            shadowObject.transform.localPosition = Vector3.zero;
            shadowObject.transform.localScale = new Vector3(0.48f, 0.006f, 0.48f);
            Collider shadowCollider = shadowObject.GetComponent<Collider>();
            if (shadowCollider != null) Destroy(shadowCollider);
            RuntimeMaterials.ApplyContactShadow(shadowObject.GetComponent<Renderer>());

            int runeCount = role.Id == HeroRoleId.Bram ? 4 : role.Id == HeroRoleId.Nox ? 6 : 8;
            float radius = role.Id == HeroRoleId.Bram ? 0.69f : 0.62f;
            Color runeColor = Color.Lerp(role.AccentColor, Color.white, 0.18f);
            for (int i = 0; i < runeCount; i++)
            {
                float angle = i * Mathf.PI * 2f / runeCount;
                GameObject rune = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rune.name = string.Format("{0} Ground Rune {1}", role.DisplayName, i + 1);
                rune.transform.SetParent(readabilityFootprint, false);
                rune.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.012f,
                    Mathf.Sin(angle) * radius);
                rune.transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
                rune.transform.localScale = role.Id == HeroRoleId.Bram ? new Vector3(0.22f, 0.012f, 0.075f)
                    : role.Id == HeroRoleId.Nox ? new Vector3(0.12f, 0.012f, 0.055f)
                    : new Vector3(0.16f, 0.012f, 0.045f);
                Collider collider = rune.GetComponent<Collider>();
                if (collider != null) Destroy(collider);
                RuntimeMaterials.ApplyGlow(rune.GetComponent<Renderer>(), runeColor,
                    role.Id == HeroRoleId.Nox ? 0.75f : 0.58f);
            }
            // The locator is only built for a player-owned hero.
            bool localOwner = GetComponent<PlayerHero>() != null;
            // Development command-line option: remove the locator.
            localOwner &= System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-ascentLocalHeroLocatorOff") < 0;
            // Two glowing bars 0.86 behind the centre, angled ±42°, named "Left" and "Right" for
            // `LocalHeroLocatorReady`.
            if (localOwner)
            {
                localHeroLocator = new GameObject("Local Hero Locator").transform;
                localHeroLocator.SetParent(readabilityFootprint, false);
                Color locatorColor = Color.Lerp(role.AccentColor, Color.white, 0.62f);
                for (int visibleSide = -1; visibleSide <= 1; visibleSide += 2)
                {
                    GameObject locatorPart = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    locatorPart.name = visibleSide < 0 ? "Left" : "Right";
                    locatorPart.transform.SetParent(localHeroLocator, false);
                    locatorPart.transform.localPosition = new Vector3(
                        visibleSide * 0.13f, 0.014f, -0.86f);
                    locatorPart.transform.localRotation = Quaternion.Euler(0f,
                        visibleSide * 42f, 0f);
                    locatorPart.transform.localScale = new Vector3(0.055f, 0.012f, 0.38f);
                    Collider locatorCollider = locatorPart.GetComponent<Collider>();
                    if (locatorCollider != null) Destroy(locatorCollider);
                    RuntimeMaterials.ApplyGlow(locatorPart.GetComponent<Renderer>(),
                        locatorColor, 0.7f);
                }
            }
        }

        /// <summary>
        /// Built inactive. `SetVisibilityHighlight` shows it, and `UpdateGrounding` keeps it 0.012
        /// above the sampled ground.
        /// </summary>
        private void BuildVisibilityMarker(HeroRoleDefinition role)
        {
            if (visibilityMarker != null) Destroy(visibilityMarker);
            visibilityMarker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            visibilityMarker.name = "Occlusion Locator";
            visibilityMarker.transform.SetParent(transform, false);
            float groundHeight = modelProfile != null && modelProfile.GroundAnchor != modelProfile.transform
                    ? transform.InverseTransformPoint(modelProfile.GroundAnchor.position).y : -0.9f;
            visibilityMarker.transform.localPosition = new Vector3(0f, groundHeight + 0.02f, 0f);
            visibilityMarker.transform.localScale = new Vector3(0.82f, 0.012f, 0.82f);
            Collider markerCollider = visibilityMarker.GetComponent<Collider>();
            if (markerCollider != null) Destroy(markerCollider);
            RuntimeMaterials.ApplyGlow(visibilityMarker.GetComponent<Renderer>(), role.AccentColor, 1.5f);
            visibilityMarker.SetActive(false);
        }

        /// <summary>
        /// Colliders are destroyed so cosmetic primitives never enter physics queries or the
        /// grounding raycast.
        /// </summary>
        private static void CreatePart(Transform parent, PrimitiveType type, string partName, Vector3 localPosition, Vector3 localScale, Color color, Vector3 localEuler = default(Vector3))
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = partName;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            part.transform.localEulerAngles = localEuler;
            Collider collider = part.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            RuntimeMaterials.ApplyTint(part.GetComponent<Renderer>(), color);
        }

        /// <summary>
        /// The first matching substring wins, so order matters. "blade" is checked after legs, and
        /// a "tower" shield is brown while other shields take the accent.
        /// </summary>
        private static Color PrototypeColor(HeroRoleDefinition role, string partName)
        {
            string name = partName.ToLowerInvariant();
            if (name.Contains("mask head") || name.Contains("mask face")) return new Color(0.88f, 0.91f, 0.96f);
            if (name.Contains("visor") || name.Contains("crest") || name.Contains("orb")) return role.AccentColor;
            if (name.Contains("leg") || name.Contains("boot")) return new Color(0.08f, 0.1f, 0.17f);
            if (name.Contains("blade")) return new Color(0.64f, 0.94f, 1f);
            if (name.Contains("shield")) return name.Contains("tower") ? new Color(0.24f, 0.15f, 0.08f) : role.AccentColor;
            if (name.Contains("staff")) return new Color(0.18f, 0.06f, 0.3f);
            if (name.Contains("cloak")) return new Color(0.13f, 0.04f, 0.23f);
            if (name.Contains("gauntlet") || name.Contains("shoulder")) return Color.Lerp(new Color(0.16f, 0.12f, 0.1f), role.AccentColor, 0.5f);
            return Color.Lerp(new Color(0.12f, 0.15f, 0.24f), role.AccentColor, 0.72f);
        }

        /// <summary>
        /// Per-role hit and downed tuning. The constructor order is duration, guarded duration,
        /// strength scale, travel, pitch, twist, roll, then downed duration, travel, drop, tilt and
        /// twist. Bram: 0.3 s hit, 0.2 s guarded, strength ×0.72.
        /// </summary>
        private readonly struct HitReactionProfile
        {
            public readonly float Duration;
            public readonly float GuardedDuration;
            public readonly float StrengthScale;
            public readonly float Travel;
            public readonly float Pitch;
            public readonly float Twist;
            public readonly float Roll;
            public readonly float DownedDuration;
            public readonly float DownedTravel;
            public readonly float DownedDrop;
            public readonly float DownedTilt;
            public readonly float DownedTwist;

            private HitReactionProfile(float duration, float guardedDuration, float strengthScale,
                float travel, float pitch, float twist, float roll, float downedDuration,
                float downedTravel, float downedDrop, float downedTilt, float downedTwist)
            {
                Duration = duration; GuardedDuration = guardedDuration; StrengthScale = strengthScale;
                Travel = travel; Pitch = pitch; Twist = twist; Roll = roll;
                DownedDuration = downedDuration; DownedTravel = downedTravel; DownedDrop = downedDrop;
                DownedTilt = downedTilt; DownedTwist = downedTwist;
            }

            public static HitReactionProfile For(HeroRoleId role)
            {
                switch (role)
                {
                    case HeroRoleId.Lumi:
                        return new HitReactionProfile(0.2f, 0.14f, 1.08f, 0.19f, 13f, 8f, 18f,
                            0.32f, 0.34f, 0.46f, 82f, 8f);
                    case HeroRoleId.Bram:
                        return new HitReactionProfile(0.3f, 0.2f, 0.72f, 0.09f, 7f, 3f, 9f,
                            0.5f, 0.13f, 0.48f, 38f, -5f);
                    case HeroRoleId.Nox:
                        return new HitReactionProfile(0.27f, 0.17f, 0.94f, 0.15f, 16f, 12f, 20f,
                            0.42f, 0.24f, 0.5f, 68f, 28f);
                    default:
                        return new HitReactionProfile(0.25f, 0.17f, 1f, 0.14f, 10f, 6f, 12f,
                            0.4f, 0.22f, 0.46f, 72f, 0f);
                }
            }
        }


        /// <summary>
        /// Per-role locomotion tuning. The constructor order matches the field order. Bram
        /// accelerates at 3.8/s where Lumi accelerates at 8.5/s, and Lumi steps 2.55 times per
        /// second against Bram's 1.75.
        /// </summary>
        private readonly struct LocomotionProfile
        {
            public readonly float Acceleration;
            public readonly float Deceleration;
            public readonly float TurnResponse;
            public readonly float DirectionalResponse;
            public readonly float ForwardLean;
            public readonly float BackwardLean;
            public readonly float TurnLean;
            public readonly float StrafeLean;
            public readonly float StrafeYaw;
            public readonly float PivotDuration;
            public readonly float PivotYaw;
            public readonly float StartDuration;
            public readonly float StopDuration;
            public readonly float StartLean;
            public readonly float StopLean;
            public readonly float ClipRate;
            public readonly float StepRate;
            public readonly float DustSize;

            private LocomotionProfile(float acceleration, float deceleration, float turnResponse,
                float directionalResponse, float forwardLean, float backwardLean, float turnLean,
                float strafeLean, float strafeYaw, float pivotDuration, float pivotYaw,
                float startDuration, float stopDuration, float startLean, float stopLean,
                float clipRate, float stepRate, float dustSize)
            {
                Acceleration = acceleration; Deceleration = deceleration; TurnResponse = turnResponse;
                DirectionalResponse = directionalResponse;
                ForwardLean = forwardLean; BackwardLean = backwardLean; TurnLean = turnLean;
                StrafeLean = strafeLean; StrafeYaw = strafeYaw;
                PivotDuration = pivotDuration; PivotYaw = pivotYaw;
                StartDuration = startDuration; StopDuration = stopDuration;
                StartLean = startLean; StopLean = stopLean;
                ClipRate = clipRate; StepRate = stepRate; DustSize = dustSize;
            }

            public static LocomotionProfile For(HeroRoleId role)
            {
                switch (role)
                {
                    case HeroRoleId.Lumi:
                        return new LocomotionProfile(8.5f, 11f, 10f, 9f, 10f, 5f, 16f, 7f, 10f,
                            0.2f, 18f, 0.16f, 0.18f, 6f, 5f, 1.2f, 2.55f, 0.2f);
                    case HeroRoleId.Bram:
                        return new LocomotionProfile(3.8f, 5.2f, 5.5f, 5f, 5f, 3f, 8f,
                            4f, 6f, 0.32f, 12f, 0.26f, 0.3f, 3.5f, 4f, 0.9f, 1.75f, 0.3f);
                    case HeroRoleId.Nox:
                        return new LocomotionProfile(5.8f, 7.5f, 7.5f, 7f, 7f, 7f, 12f,
                            5.5f, 14f, 0.26f, 22f, 0.2f, 0.22f, 5f, 5.5f, 1.04f, 2.1f, 0.23f);
                    default:
                        return new LocomotionProfile(6f, 8f, 8f, 7f, 7f, 4f, 11f,
                            5f, 9f, 0.25f, 16f, 0.2f, 0.22f, 5f, 5f, 1f, 2f, 0.22f);
                }
            }
        }

        /// <summary>
        /// Immutable snapshot of one material slot. `ColorProperty` 0 means no colour is written.
        /// </summary>
        private readonly struct MaterialSlotState
        {
            public readonly int ColorProperty;
            public readonly Color BaseColor;
            public readonly bool HasRim;
            public readonly float BaseRimStrength;
            public readonly bool HasEmission;
            public readonly Color BaseEmission;

            public MaterialSlotState(int colorProperty, Color baseColor, bool hasRim,
                float baseRimStrength, bool hasEmission, Color baseEmission)
            {
                ColorProperty = colorProperty;
                BaseColor = baseColor;
                HasRim = hasRim;
                BaseRimStrength = baseRimStrength;
                HasEmission = hasEmission;
                BaseEmission = baseEmission;
            }
        }

        /// <summary>
        /// Pairs a renderer with its slot snapshots and a reusable property block, so the per-frame
        /// loop allocates nothing.
        /// </summary>
        private sealed class RendererMaterialState
        {
            public readonly Renderer Renderer;
            public readonly MaterialSlotState[] Slots;
            public readonly MaterialPropertyBlock PropertyBlock = new MaterialPropertyBlock();

            public RendererMaterialState(Renderer renderer, MaterialSlotState[] slots)
            {
                Renderer = renderer;
                Slots = slots;
            }
        }

        /// <summary>
        /// Removes destroyed instances from the registry even if they were never disabled first.
        /// </summary>
        private void OnDestroy() { ActiveVisuals.Remove(this); }
    }
}
