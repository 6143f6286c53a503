/*
 * Runs one locally controlled hero. Each frame, Update first discards input whenever the game, UI,
 * network recovery or defeat blocks combat. It then ticks every timer and takes exactly one
 * branch: dash travel, revive interaction, skill windup, or normal movement followed by dash,
 * attack or skill selection. Incoming hits go through TakeDamage. That method hands the hit to a
 * server-owned network player when one exists; otherwise it resolves revive protection, dash
 * dodges, guard and shield locally, and enters the downed state at zero health. Downed timing is
 * either counted here or supplied by the ApplyAuthoritative methods, and a ring of cube segments
 * shows it. Blessing stacks adjust multiplier fields that are folded into Damage and MoveSpeed.
 * Many read-only properties forward CharacterVisual counters, and the Development methods drive
 * virtual input and Update directly to check how input is discarded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Bririno.Ascent
{
    /// <summary>
    /// Configure, or ResetRun which calls it, must run before any Update reaches the locomotion
    /// branch. That branch reads Role.Id and calls Game.ClampToArena without null checks.
    /// </summary>
    public class PlayerHero : MonoBehaviour
    {
        /// <summary>
        /// Stack count for each blessing id. ApplyBlessing and RestoreCheckpoint write it, ResetRun
        /// clears it, and BuildSummary and GetBlessingStacks read it.
        /// </summary>
        readonly Dictionary<BlessingId, int> blessingStacks = new Dictionary<BlessingId, int>();
        /// <summary>
        /// Wraps each Update through UpdateMarker.Auto, so the per-frame cost appears under the
        /// Scripts profiler category.
        /// </summary>
        static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "PlayerHero.Update");
        /// <summary>
        /// Evaluated once when the class is first used. It is true only when ManualPlayReview holds
        /// and all three command-line flags are present, and it gates the DashFirstStep log lines
        /// in Update, Dash and UpdateDashTravel.
        /// </summary>
        static readonly bool DevelopmentDashFirstStepTrace = DevelopmentStorageScope.ManualPlayReview &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentBossSweepPlayerFloorSmoke") >= 0 &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentBossSweepFollowDash") >= 0 &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentDashFirstStepTrace") >= 0;
        /// <summary>
        /// Time.time of the last ChannelDownedRevive call. The value -10 lies far enough in the
        /// past that the 0.09 s check in UpdateDownedState and the 0.12 s check in
        /// BreakDownedReviveChannel both treat it as stale.
        /// </summary>
        float lastDownedReviveChannelTime = -10f;
        /// <summary>
        /// ulong.MaxValue means no network revive target is active. It pairs with
        /// activeReviveCompanionTargetId equal to 0 in PrepareReviveApproachTarget.
        /// </summary>
        ulong activeReviveNetworkTargetId = ulong.MaxValue;
        /// <summary>
        /// Compounded by each RiftEdge stack; Damage is BaseDamage times this. For example, two
        /// stacks give 1.2 × 1.2 = 1.44.
        /// </summary>
        float powerMultiplier = 1f;

        /// <summary>
        /// Tunables that blessings modify. ResetRun writes these same default values back, so a
        /// change to a default here must also be made there.
        /// </summary>
        float globalDashCooldownMultiplier = 1f;
        float globalSkillCooldownMultiplier = 1f;
        float lumiComboBonus = 0.15f;
        float lumiComboWindow = 1.15f;
        float lumiDashCooldownMultiplier = 1f;
        float lumiSkillDamageMultiplier = 1f;
        float bramGuardDuration = 2.25f;
        float bramGuardDamageMultiplier = 0.35f;
        float bramKnockbackMultiplier = 1f;
        float noxProjectileDamageMultiplier = 2.2f;
        float noxProjectileSpeed = 13f;
        int noxSkillProjectileCount = 1;
        /// <summary>
        /// Captured in Attack and, during windup, turned toward the target by
        /// UpdateLockedAttackFacing. PlayMeleeMiss aims its whiff along it.
        /// </summary>
        Vector3 lockedAttackDirection = Vector3.forward;
        /// <summary>
        /// Last movement or aim-stick direction. It sets the dash direction, the alignment term in
        /// target scoring, the skill aim fallback and the point of the danger command.
        /// </summary>
        Vector3 aimDirection = Vector3.forward;
        Vector3 skillAimDirection = Vector3.forward;

        /// <summary>
        /// Seconds in which a skill pressed during the last 0.12 s of a dash is fired as soon as
        /// travel ends. UseSkill and ClearTransientInput zero it.
        /// </summary>
        float skillAfterDashBufferRemaining;
        float attackCooldown;
        float attackWindup;
        float attackRecoveryRemaining;
        /// <summary>
        /// Holds an attack pressed while cooldown or recovery is still running. Update sets it to
        /// at least 0.2 s, and Update fires the attack once both timers clear.
        /// </summary>
        float attackBufferRemaining;
        float attackStepRemaining;
        float attackStepTimeRemaining;
        float dashCooldown;
        /// <summary>
        /// Keeps a dash press alive for up to 0.18 s. A press made shortly before the cooldown ends
        /// therefore still dashes on the first frame the cooldown allows.
        /// </summary>
        float dashBufferRemaining;
        float dashTravelRemaining;
        float dashTravelDuration;
        float dashAfterimageTimer;
        /// <summary>
        /// Set to the travel duration plus 0.07 s. While it is positive, TakeDamage turns a hit
        /// into a perfect dodge instead of damage.
        /// </summary>
        float dashInvulnerabilityRemaining;
        float skillCooldown;
        float skillWindupRemaining;
        float skillRecoveryRemaining;
        float guardRemaining;
        float partyShieldRemaining;
        float reviveProtectionRemaining;
        float lumiComboTimer;
        /// <summary>
        /// After a hit breaks a revive channel, this keeps revive interaction ineligible for 0.7 s.
        /// </summary>
        float reviveInterruptedRemaining;
        /// <summary>
        /// Distance to the revive stance when the approach began. It is the denominator of approach
        /// progress in MoveToReviveStance.
        /// </summary>
        float reviveApproachStartDistance;
        float perfectDodgeRoleBonusRemaining;
        int lumiComboStacks;
        /// <summary>
        /// Instance id of the companion being approached; 0 means none.
        /// </summary>
        int activeReviveCompanionTargetId;
        float moveBonus;
        float vitalityBonus;
        float bramPartyShieldDurationBonus;
        float noxRangeBonus;
        CharacterVisual visual;
        ReviveTargetIndicator reviveTargetIndicator;
        EnemyAgent pendingAttackTarget;
        CoopNetworkPlayer currentNetworkReviveTarget;
        Vector3 dashStart;
        Vector3 dashEnd;
        /// <summary>
        /// Input injected through the public Queue and SetVirtual methods. Update combines it with
        /// device input, and ClearQueuedActions clears the one-shot flags at the end of each Update
        /// branch.
        /// </summary>
        Vector2 virtualMove;
        bool virtualAttackQueued;
        bool virtualDashQueued;
        bool virtualSkillQueued;
        bool virtualReviveHeld;
        bool virtualFocusQueued;
        bool virtualRallyQueued;
        bool virtualDangerQueued;
        /// <summary>
        /// Limits the perfect-dodge reward to one per dash. Only Dash sets it back to false.
        /// </summary>
        bool perfectDodgeAwardedThisDash;
        /// <summary>
        /// A perfect dodge as Nox sets this flag, and the next ResolveNoxAttack consumes it for a
        /// 1.4× projectile. It does not expire on a timer.
        /// </summary>
        bool noxPerfectDodgeRune;
        /// <summary>
        /// True when this component counts the bleedout itself, as set by EnterDownedState.
        /// </summary>
        bool localDownedLifecycle;
        /// <summary>
        /// True when ApplyAuthoritativeDownedState supplies the bleedout timing. When both
        /// lifecycle flags are false, HasDownedTimer reports no timer.
        /// </summary>
        bool authoritativeDownedLifecycle;
        /// <summary>
        /// Child object that holds the downed ring. BuildDownedReviveRing creates it and
        /// ReleaseDownedReviveRing destroys it.
        /// </summary>
        GameObject downedReviveRingRoot;
        GameObject[] downedReviveSegments;
        GameObject[] downedBleedoutSegments;
        /// <summary>
        /// Turn-rate cap used by StepMovementFacing. At 60 fps it allows 18 degrees per frame.
        /// </summary>
        internal const float MovementTurnDegreesPerSecond = 1080f;

        public HeroRoleDefinition Role { get; private set; }
        public AscentGame Game;
        public float Health { get; private set; }
        public float Damage { get; private set; }
        public float MoveSpeed { get; private set; }
        /// <summary>
        /// Role base health plus 25 per VitalWeave stack. It is 0 before Configure has set a role.
        /// </summary>
        public float MaxHealth => Role == null ? 0f : Role.MaxHealth + vitalityBonus;
        public bool IsDefeated => Health <= 0f;
        /// <summary>
        /// Downed and defeated are the same condition here: health at or below zero.
        /// </summary>
        public bool IsDowned => IsDefeated;
        public float DownedReviveProgress { get; private set; }
        public bool IsBeingRevived { get; private set; }
        public float DownedTimeRemaining { get; private set; }
        public float DownedDuration { get; private set; }
        /// <summary>
        /// For example, 6.5 s remaining of a 13 s bleedout gives 0.5. A zero duration returns 0
        /// instead of dividing.
        /// </summary>
        public float DownedTimeFraction => DownedDuration > 0f ? Mathf.Clamp01(DownedTimeRemaining / DownedDuration) : 0f;
        public bool HasDownedTimer => (localDownedLifecycle || authoritativeDownedLifecycle) && DownedDuration > 0f;
        public bool IsGuarding => guardRemaining > 0f;
        public bool IsPartyShielded => partyShieldRemaining > 0f;
        public bool IsReviveProtected => reviveProtectionRemaining > 0f;
        public bool ShowUpgradeChoices;
        /// <summary>
        /// This block and the similar ones below forward CharacterVisual counters and flags. Each
        /// returns 0, false or a fixed string when no visual component is attached.
        /// </summary>
        public int AuthoredAnimationTriggersPlayed => visual != null ? visual.AuthoredActionTriggersPlayed : 0;
        public int AnimationDownedTransitionsPlayed => visual != null ? visual.DownedTransitionsPlayed : 0;
        public bool AnimationContractReady => visual != null && visual.AnimationContractReady;
        public bool AnimationEventBridgeReady => visual != null && visual.AnimationEventBridgeReady;
        public bool HeroIntroPoseReady => visual != null && visual.HeroIntroPoseReady;
        public int HeroIntroPosePresentations => visual != null ? visual.HeroIntroPosePresentations : 0;
        public bool HeroIntroSignatureVfxReady => visual != null && visual.HeroIntroSignatureVfxReady;
        public int HeroIntroSignatureVfxPresentations => visual != null ? visual.HeroIntroSignatureVfxPresentations : 0;
        public int LastHeroIntroSignatureVfxParts => visual != null ? visual.LastHeroIntroSignatureVfxParts : 0;
        public int AuthoredAnimationEventCount => visual != null ? visual.AuthoredAnimationEventCount : 0;
        public int AuthoredAttackContactEventCount => visual != null ? visual.AuthoredAttackContactEvents : 0;
        public bool FootPlacementReady => visual != null && visual.FootPlacementReady;
        public int FootPlacementApplications => visual != null ? visual.FootPlacementApplications : 0;
        public float MaximumFootPlacementCorrection => visual != null ? visual.MaximumFootPlacementCorrection : 0f;
        public int LocomotionFootLockApplications => visual != null ? visual.LocomotionFootLockApplications : 0;
        public int LocomotionSettles => visual != null ? visual.LocomotionSettles : 0;
        public int DirectionChangeFootReleases => visual != null ? visual.DirectionChangeFootReleases : 0;
        public float MaximumLocomotionFootCorrection => visual != null ? visual.MaximumLocomotionFootCorrection : 0f;
        public int DirectionalPoseApplications => visual != null ? visual.DirectionalPoseApplications : 0;
        public float MaximumDirectionalPose => visual != null ? visual.MaximumDirectionalPose : 0f;
        public int PivotTransitions => visual != null ? visual.PivotTransitions : 0;
        public float MaximumPivotYaw => visual != null ? visual.MaximumPivotYaw : 0f;
        public int LocomotionStarts => visual != null ? visual.LocomotionStarts : 0;
        public int LocomotionStops => visual != null ? visual.LocomotionStops : 0;
        public float MaximumLocomotionBoundaryPitch => visual != null ? visual.MaximumBoundaryPitch : 0f;
        public int LocomotionPhaseSamples => visual != null ? visual.LocomotionPhaseSamples : 0;
        public int LocomotionPhaseWraps => visual != null ? visual.LocomotionPhaseWraps : 0;
        public float MaximumLocomotionPhaseStep => visual != null ? visual.MaximumLocomotionPhaseStep : 0f;
        public int LocomotionTransitionProbes => visual != null ? visual.LocomotionTransitionProbes : 0;
        public float MaximumLocomotionTransitionFootDisplacement => visual != null ? visual.MaximumLocomotionTransitionFootDisplacement : 0f;
        public int LocomotionTransitionCorrections => visual != null ? visual.LocomotionTransitionCorrections : 0;
        public float MaximumLocomotionTransitionCorrection => visual != null ? visual.MaximumLocomotionTransitionCorrection : 0f;
        public int AnimationPriorityInterruptions => visual != null ? visual.PriorityInterruptions : 0;
        public int LocomotionPhaseRecoveries => visual != null ? visual.LocomotionPhaseRecoveries : 0;
        public float MaximumLocomotionRecoveryPhaseError => visual != null ? visual.MaximumLocomotionRecoveryPhaseError : 0f;
        public int DirectionalHitPoseMask => visual != null ? visual.DirectionalHitPoseMask : 0;
        public int DirectionalHitAnimatorMask => visual != null ? visual.DirectionalHitAnimatorMask : 0;
        public int DirectionalHitAnimatorSamples => visual != null ? visual.DirectionalHitAnimatorSamples : 0;
        public float MaximumDirectionalHitAnimatorError => visual != null ? visual.MaximumDirectionalHitAnimatorError : 0f;
        public int HitStrengthPoseMask => visual != null ? visual.HitStrengthPoseMask : 0;
        public int HitStrengthAnimatorMask => visual != null ? visual.HitStrengthAnimatorMask : 0;
        public int HitStrengthAnimatorSamples => visual != null ? visual.HitStrengthAnimatorSamples : 0;
        public float MaximumHitStrengthAnimatorError => visual != null ? visual.MaximumHitStrengthAnimatorError : 0f;
        public int GuardedHitReactions => visual != null ? visual.GuardedHitReactions : 0;
        public int BaseHitTriggersPlayed => visual != null ? visual.BaseHitTriggersPlayed : 0;
        public float MaximumLightHitOffset => visual != null ? visual.MaximumLightHitOffset : 0f;
        public float MaximumHeavyHitOffset => visual != null ? visual.MaximumHeavyHitOffset : 0f;
        public int LightHitPresentations => visual != null ? visual.LightHitPresentations : 0;
        public int HeavyHitPresentations => visual != null ? visual.HeavyHitPresentations : 0;
        public int BramGuardImpactPresentations => visual != null ? visual.BramGuardImpactPresentations : 0;
        public int DirectionalDownedPoseMask => visual != null ? visual.DirectionalDownedPoseMask : 0;
        public int DirectionalDownedAnimatorMask => visual != null ? visual.DirectionalDownedAnimatorMask : 0;
        public int DirectionalDownedAnimatorSamples => visual != null ? visual.DirectionalDownedAnimatorSamples : 0;
        public float MaximumDirectionalDownedAnimatorError => visual != null ? visual.MaximumDirectionalDownedAnimatorError : 0f;
        public float MaximumDownedDirectionContinuityError => visual != null ? visual.MaximumDownedDirectionContinuityError : 0f;
        public int DownedLandingPresentations => visual != null ? visual.DownedLandingPresentations : 0;
        public int ReviveTransitionsPlayed => visual != null ? visual.ReviveTransitionsPlayed : 0;
        public int ReviveRisePresentations => visual != null ? visual.ReviveRisePresentations : 0;
        public int LumiComboContactMask => visual != null ? visual.LumiComboContactMask : 0;
        public int LumiWeaponSideMask => visual != null ? visual.LumiWeaponSideMask : 0;
        public int AuthoredContactArcs => visual != null ? visual.AuthoredContactArcs : 0;
        public int TargetedContactArcs => visual != null ? visual.TargetedContactArcs : 0;
        public float MaximumAuthoredContactDistance => visual != null ? visual.MaximumAuthoredContactDistance : 0f;
        public float MovementPresentationBlend => visual != null ? visual.MovementPresentationBlend : 0f;
        public bool AttackPresentationActive => visual != null && visual.AttackPresentationActive;
        public bool AttackPlantActive => visual != null && visual.AttackPlantActive;
        public bool DashPresentationActive => visual != null && visual.DashPresentationActive;
        public int LumiDashCancelTransitions => visual != null ? visual.LumiDashCancelTransitions : 0;
        public int BramShieldContactEvents => visual != null ? visual.BramShieldContactEvents : 0;
        public int BramTargetedShieldContacts => visual != null ? visual.BramTargetedShieldContacts : 0;
        public int BramAttackPlantCompletions => visual != null ? visual.BramAttackPlantCompletions : 0;
        public bool ReviveHandIkReady => visual != null && visual.ReviveHandIkReady;
        public int ReviveHandIkApplications => visual != null ? visual.ReviveHandIkApplications : 0;
        public int ReviveHandIkReleases => visual != null ? visual.ReviveHandIkReleases : 0;
        public int ReviveHandIkRoleMask => visual != null ? visual.ReviveHandIkRoleMask : 0;
        public float MaximumReviveHandIkReach => visual != null ? visual.MaximumReviveHandIkReach : 0f;
        public float MaximumReviveHandIkTargetError => visual != null ? visual.MaximumReviveHandIkTargetError : 0f;
        public int ReviveApproachFootLocks => visual != null ? visual.ReviveApproachFootLocks : 0;
        public string DevelopmentAnimationStateDiagnostic => visual != null ? visual.DevelopmentAnimationStateDiagnostic : "visual:null";
        public bool DevelopmentAttackAnimationActive => visual != null && visual.DevelopmentAttackAnimationActive;
        public float DevelopmentDashTravelRemaining => dashTravelRemaining;
        public bool DevelopmentDashInvulnerable => dashInvulnerabilityRemaining > 0f;
        public bool DevelopmentSkillAfterDashQueued => skillAfterDashBufferRemaining > 0f;

        /// <summary>
        /// Runs only when the component is disabled, so Unity is not also calling Update, and when
        /// no network session is running. It stages 0.5 s of attack recovery, a 1 s attack cooldown
        /// and a ready dash, queues a dash and a skill, then runs one Update.
        /// </summary>
        public bool DevelopmentStageBufferedSkillReadout()
        {
            if (!DevelopmentStorageScope.ManualPlayReview || Game == null || Role == null || NetworkSessionLauncher.Active?.IsRunning == true) return false;
            if (enabled) return false;
            ClearTransientInput();
            attackWindup = 0f;
            attackRecoveryRemaining = 0.5f;
            attackCooldown = 1f;
            dashCooldown = 0f;
            skillRecoveryRemaining = skillWindupRemaining = skillCooldown = 0f;
            // Baseline counters that the pass condition compares against after the single Update.
            int baseDashes = DashesUsed, baseSkills = SkillsUsed;
            float baseHealth = Health;
            QueueVirtualDash(); QueueVirtualSkill(); Update();
            // A pass needs the dash press buffered, with no dash fired and exactly one skill
            // started. The buffer must read exactly 0.18, which holds because it is written after
            // the per-frame decrement. The staged recovery must have blocked the dash-cancel check
            // during Update. UseSkill's clearing of attack recovery must then leave
            // CanDashCancelAttack true.
            return IsDashQueued && CanDashCancelAttack && skillWindupRemaining > 0f &&
                    dashBufferRemaining == 0.18f && !IsDashing &&
                    DashesUsed == baseDashes && SkillsUsed == baseSkills + 1 && Health == baseHealth;
        }

        /// <summary>
        /// Steps Update by hand under the same conditions, for use while the component is disabled.
        /// </summary>
        public void DevelopmentTickBufferedSkillReadout()
        {
            if (DevelopmentStorageScope.ManualPlayReview && Game != null && !enabled && NetworkSessionLauncher.Active?.IsRunning != true) Update();
        }

        /// <summary>
        /// Reads Role.Id directly, so it expects Configure to have run.
        /// </summary>
        public string DevelopmentBufferedSkillReadoutState => $"actor={GetInstanceID()} role={Role.Id} buffered={IsDashQueued} canDashCancel={CanDashCancelAttack} rawBuffer={dashBufferRemaining:R} skillWindup={skillWindupRemaining:R} dashing={IsDashing} dashes={DashesUsed} skills={SkillsUsed} health={Health:R} delta={Time.deltaTime:R}";
        public bool DevelopmentDashAnimationActive => visual != null && visual.DevelopmentDashAnimationActive;
        public bool DevelopmentMoveAnimationActive => visual != null && visual.DevelopmentMoveAnimationActive;
        public bool DevelopmentHitAnimationActive => visual != null && visual.DevelopmentHitAnimationActive;
        public bool DevelopmentDownedAnimationActive => visual != null && visual.DevelopmentDownedAnimationActive;
        public bool DevelopmentReviveAnimationActive => visual != null && visual.DevelopmentReviveAnimationActive;
        public bool DevelopmentReviveApproachAnimationActive => visual != null && visual.DevelopmentReviveApproachAnimationActive;
        public bool DevelopmentReviveChannelAnimationActive => visual != null && visual.DevelopmentReviveChannelAnimationActive;
        public bool DevelopmentGuardUpperBodyActive => visual != null && visual.DevelopmentGuardUpperBodyActive;
        public int DevelopmentDirectionalAnimatorSamples => visual != null ? visual.DevelopmentDirectionalAnimatorSamples : 0;
        public bool ProductionModelContractReady => visual != null && visual.ProductionModelContractReady;
        public string ProductionModelDiagnostic => visual != null ? visual.ProductionModelDiagnostic : "visual=missing";
        public bool DevelopmentTestAnimationEventBridge() => visual != null && visual.DevelopmentTestAnimationEventBridge();
        /// <summary>
        /// The raw timers keep decreasing past zero in Update, so the public values are clamped.
        /// </summary>
        public float PartyShieldRemaining => Mathf.Max(0f, partyShieldRemaining);
        public float ReviveProtectionRemaining => Mathf.Max(0f, reviveProtectionRemaining);
        public bool ReviveProtectionAuraActive => visual != null && visual.ReviveProtectionAuraActive;

        public int ReviveProtectionAuraPresentations => visual != null ? visual.ReviveProtectionAuraPresentations : 0;
        public int ReviveProtectionResultAuraPresentations => visual != null ? visual.ReviveProtectionResultAuraPresentations : 0;
        public int ReviveProtectionResultAuraTimelineSeeks => visual != null ? visual.ReviveProtectionResultAuraTimelineSeeks : 0;
        public int ReviveProtectionResultAuraLateSkipped => visual != null ? visual.ReviveProtectionResultAuraLateSkipped : 0;
        public bool ReviveProtectionEndingWarningActive => visual != null && visual.ReviveProtectionEndingWarningActive;
        public int ReviveProtectionEndingWarnings => visual != null ? visual.ReviveProtectionEndingWarnings : 0;
        public int ReviveProtectionEndingWarningTimelineSeeks => visual != null ? visual.ReviveProtectionEndingWarningTimelineSeeks : 0;
        public float LastReviveProtectionEndingWarningPresentationAge => visual != null ? visual.LastReviveProtectionEndingWarningPresentationAge : 0f;

        public bool IsDashing => dashTravelRemaining > 0f;
        public bool IsReviving { get; private set; }
        public bool IsApproachingRevive { get; private set; }
        public int ReviveApproachesStarted { get; private set; }
        public int ReviveApproachesCompleted { get; private set; }
        public int ReviveApproachesCancelled { get; private set; }
        public int ReviveOwnershipBlocks { get; private set; }
        public int ReviveTargetRetargets { get; private set; }
        public bool ReviveSelectionMarkerVisible => reviveTargetIndicator != null && reviveTargetIndicator.Visible;
        public int ReviveSelectionMarkerTransitions => reviveTargetIndicator != null ? reviveTargetIndicator.Transitions : 0;
        public float ReviveSelectionMarkerPositionError => reviveTargetIndicator != null ? reviveTargetIndicator.PositionError : 0f;
        /// <summary>
        /// Each read calls TryGetReviveSelection, which may scan all companions and network
        /// players.
        /// </summary>
        public string ReviveSelectionLabel => TryGetReviveSelection(out ReviveSelectionSnapshot selection) ? selection.Label : string.Empty;
        public float ReviveSelectionProgress => TryGetReviveSelection(out ReviveSelectionSnapshot selection) ? selection.Progress : 0f;
        public float LastReviveApproachStanceError { get; private set; }
        public float ReviveApproachPresentationPhase => visual != null ? visual.ReviveApproachPhase : 0f;
        /// <summary>
        /// Distance from a downed target at which the hero stands to revive it, set per role. It is
        /// 0.86 when no role is set.
        /// </summary>
        public float ReviveApproachDistance =>
                Role == null ? 0.86f : Role.Id == HeroRoleId.Lumi ? 0.78f :
                        Role.Id == HeroRoleId.Bram ? 0.92f : 1.02f;
        /// <summary>
        /// Combines the routed device hold and the virtual hold. It is false whenever
        /// RejectQueuedCombatInput holds, even if a button is down.
        /// </summary>
        public bool ReviveHeld => !RejectQueuedCombatInput && (AscentInputRouter.ReviveHeld() || virtualReviveHeld);
        public CoopCompanion CurrentReviveTarget { get; private set; }
        /// <summary>
        /// Looks within the 2.6-unit revive reach, companions first and then network players.
        /// </summary>
        public bool HasReviveTarget => FindReviveTarget() != null || HasNetworkReviveTarget();
        public EnemyAgent CurrentTarget { get; private set; }
        /// <summary>
        /// Falls back to transform.forward when aimDirection is shorter than 0.1.
        /// </summary>
        public Vector3 CameraAimDirection => aimDirection.sqrMagnitude > 0.01f ? aimDirection.normalized : transform.forward;
        /// <summary>
        /// The lock exists only during attack windup. Once ResolveBasicAttack clears
        /// pendingAttackTarget, targeting is free again.
        /// </summary>
        public bool IsAttackTargetLocked => attackWindup > 0f && pendingAttackTarget != null && !pendingAttackTarget.IsDying;
        public EnemyAgent PresentationTarget => IsAttackTargetLocked ? pendingAttackTarget : CurrentTarget;
        /// <summary>
        /// Nox is excluded because its attack is a projectile. The 0.65 slack matches the miss
        /// threshold in ResolveBasicAttack.
        /// </summary>
        public bool IsLockedTargetOutsideRange => IsAttackTargetLocked && Role.Id != HeroRoleId.Nox &&
                Vector3.Distance(transform.position, pendingAttackTarget.transform.position) >
                        EffectiveAttackRange + 0.65f;
        /// <summary>
        /// Only Nox gains range from ManaVeil, at 1.5 per stack.
        /// </summary>
        public float EffectiveAttackRange => Role == null ? 0f : Role.AttackRange + (Role.Id == HeroRoleId.Nox ? noxRangeBonus : 0f);
        public float DashCooldownRemaining => Mathf.Max(0f, dashCooldown);
        public bool IsDashQueued => dashBufferRemaining > 0f;
        public bool IsAttackQueued => attackBufferRemaining > 0f;
        /// <summary>
        /// Whether a dash may interrupt the current attack phase is decided by RoleAttackTiming
        /// from the windup and recovery remaining.
        /// </summary>
        public bool CanDashCancelAttack => Role != null &&
                RoleAttackTiming.CanDashCancel(Role.Id, attackWindup, attackRecoveryRemaining);
        public bool LastDashCancelledAttack { get; private set; }
        public float SkillCooldownRemaining => Mathf.Max(0f, skillCooldown);
        public int LumiComboStacks => lumiComboStacks;
        public float LumiComboRemaining => Mathf.Max(0f, lumiComboTimer);
        public float LumiComboDuration => Mathf.Max(0.01f, lumiComboWindow);
        public int AttacksUsed { get; private set; }
        public int DashesUsed { get; private set; }
        public int SkillsUsed { get; private set; }
        public int PerfectDodges { get; private set; }
        public int TrinityRetaliationDodges { get; private set; }
        /// <summary>
        /// Nox uses the rune flag, which has no timer. Lumi and Bram use
        /// perfectDodgeRoleBonusRemaining.
        /// </summary>
        public bool IsPerfectDodgeBonusReady => Role != null && (Role.Id == HeroRoleId.Nox ? noxPerfectDodgeRune : perfectDodgeRoleBonusRemaining > 0f);
        public string PerfectDodgeBonusLabel => Role == null ? string.Empty : Role.Id == HeroRoleId.Lumi ? "CHAIN PRESERVED" :
                Role.Id == HeroRoleId.Bram ? "IRON GUARD" : "RUNE EMPOWERED";
        /// <summary>
        /// Returns -1 for Nox while the rune is held, meaning ready with no countdown, and 0 when
        /// it is not held.
        /// </summary>
        public float PerfectDodgeBonusRemaining => Role != null && Role.Id == HeroRoleId.Nox ? noxPerfectDodgeRune ? -1f : 0f :
                Mathf.Max(0f, perfectDodgeRoleBonusRemaining);
        public int MaxLumiCombo { get; private set; }
        public float DamageTaken { get; private set; }
        public IReadOnlyDictionary<BlessingId, int> BlessingStacks => blessingStacks;
        /// <summary>
        /// Joins "name ×count" entries with " · ". Ids the catalog cannot resolve are skipped, and
        /// an empty dictionary gives "NO BLESSINGS".
        /// </summary>
        public string BuildSummary
        {
            get
            {
                if (blessingStacks.Count == 0) return "NO BLESSINGS";
                StringBuilder summary = new StringBuilder();
                foreach (KeyValuePair<BlessingId, int> stack in blessingStacks)
                {
                    BlessingDefinition blessing = BlessingCatalog.Get(stack.Key);
                    if (blessing == null) continue;
                    if (summary.Length > 0) summary.Append(" · ");
                    summary.Append(BlessingCatalog.KoreanName(blessing.Id)).Append(" ×").Append(stack.Value);
                }
                return summary.ToString();
            }
        }

        /// <summary>
        /// Applies the role's stats using the current bonus fields, so blessings survive a
        /// reconfigure. It fills health, resets per-role transient state, and finds or adds the
        /// visual, revive indicator, dodge aura and target indicator. Cooldowns and windups are not
        /// touched here; callers clear them when needed.
        /// </summary>
        public void Configure(HeroRoleDefinition role)
        {
            skillAfterDashBufferRemaining = 0f;
            Role = role;
            // Role is assigned first because MaxHealth reads Role.
            Health = MaxHealth;
            Damage = role.BaseDamage * powerMultiplier;
            MoveSpeed = role.MoveSpeed + moveBonus;
            lumiComboStacks = 0;
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            guardRemaining = 0f;
            partyShieldRemaining = 0f;
            reviveProtectionRemaining = 0f;
            perfectDodgeRoleBonusRemaining = 0f;
            noxPerfectDodgeRune = false;
            LastDashCancelledAttack = false;
            // Each helper component is looked up before being added, so repeated Configure calls
            // reuse the existing ones.
            visual = GetComponent<CharacterVisual>();
            if (visual == null) visual = gameObject.AddComponent<CharacterVisual>();
            visual.Configure(role);
            reviveTargetIndicator = GetComponent<ReviveTargetIndicator>();
            if (reviveTargetIndicator == null) reviveTargetIndicator = gameObject.AddComponent<ReviveTargetIndicator>();
            reviveTargetIndicator.Configure(this, role.AccentColor);
            if (GetComponent<PerfectDodgeRewardAura>() == null) gameObject.AddComponent<PerfectDodgeRewardAura>();
            CombatTargetIndicator targetIndicator = GetComponent<CombatTargetIndicator>();
            if (targetIndicator == null) targetIndicator = gameObject.AddComponent<CombatTargetIndicator>();
            targetIndicator.Configure(this, role.AccentColor);
        }

        /// <summary>
        /// Allowed only while upgrade choices are shown, with the hero alive, and for a different
        /// role. The health fraction carries over: 60 of 120 is 0.5, and a role with a MaxHealth of
        /// 100 then starts at 50.
        /// </summary>
        internal bool SwitchRoleBetweenRooms(HeroRoleDefinition role)
        {
            if (!ShowUpgradeChoices || IsDowned || role == null || Role == null || Role.Id == role.Id) return false;
            // Mathf.Max(1, MaxHealth) avoids dividing by zero.
            float healthFraction = Health / Mathf.Max(1f, MaxHealth);
            ClearTransientInput();
            // In-flight attack, skill and dash state is cleared before Configure, so nothing
            // resolves later with the new role's timings.
            attackWindup = attackRecoveryRemaining = 0f;
            pendingAttackTarget = null; CurrentTarget = null;
            skillWindupRemaining = skillRecoveryRemaining = 0f;
            dashTravelRemaining = dashInvulnerabilityRemaining = 0f;
            Configure(role);
            Health = MaxHealth * Mathf.Clamp01(healthFraction);
            return true;
        }

        /// <summary>
        /// Game states in which no combat input may be read or queued.
        /// </summary>
        bool GameBlocksCombatInput => ShowUpgradeChoices || (Game != null && (Game.IsPaused ||
                Game.ChoosingHero || Game.ChoosingRoute || Game.IsSharedDecisionPending ||
                Game.IsRoomTransitioning || Game.IsHeroIntroPlaying ||
                Game.IsRunOver || Game.IsRunComplete));
        /// <summary>
        /// Adds defeat, UI block, one-frame suppression and the network recovery lock. The Queue
        /// methods check this when called, and Update separately discards input under these states.
        /// </summary>
        bool RejectQueuedCombatInput => IsDefeated || GameBlocksCombatInput ||
                PcGamepadSupport.IsUiCombatBlocked || PcGamepadSupport.IsCombatSuppressed ||
                NetworkSessionLauncher.Active?.IsRecoveryInputLocked == true;
        /// <summary>
        /// Clamped to unit length; for example, (1, 1) becomes about (0.707, 0.707).
        /// </summary>
        public void SetVirtualMove(Vector2 input) => virtualMove = RejectQueuedCombatInput ? Vector2.zero : Vector2.ClampMagnitude(input, 1f);
        public Vector3 SkillPresentationDirection => skillAimDirection.sqrMagnitude > 0.01f ? skillAimDirection : transform.forward;
        public void QueueVirtualAttack() { if (!RejectQueuedCombatInput) virtualAttackQueued = true; }
        public void QueueVirtualDash() { if (!RejectQueuedCombatInput) virtualDashQueued = true; }
        public void QueueVirtualSkill() { if (!RejectQueuedCombatInput) virtualSkillQueued = true; }
        public void QueueFocusCommand() { if (!RejectQueuedCombatInput) virtualFocusQueued = true; }
        public void QueueRallyCommand() { if (!RejectQueuedCombatInput) virtualRallyQueued = true; }
        public void QueueDangerCommand() { if (!RejectQueuedCombatInput) virtualDangerQueued = true; }
        public void SetVirtualReviveHeld(bool held) => virtualReviveHeld = held && !RejectQueuedCombatInput;

        /// <summary>
        /// Drops all injected input and both action buffers and ends any revive or approach.
        /// Cooldowns, windups and dash travel are left untouched.
        /// </summary>
        public void ClearTransientInput()
        {
            virtualMove = Vector2.zero;
            virtualReviveHeld = false;
            ClearQueuedActions();
            attackBufferRemaining = 0f;
            dashBufferRemaining = 0f;
            skillAfterDashBufferRemaining = 0f;
            StopReviveInteraction();
        }

        /// <summary>
        /// Needs RunLoopValidation and at least one companion. It disables the component so only
        /// its explicit Update calls run, then runs the device cases inside AscentInputRouter's
        /// routed devices. The result is a pass only if both device cases ran and every check held.
        /// </summary>
        public IEnumerator DevelopmentProbeRoutedRevive(System.Action<bool> completed)
        {
            if (!DevelopmentStorageScope.RunLoopValidation || Game == null ||
                    Game.Companions.Count == 0) { completed(false); yield break; }
            CoopCompanion ally = Game.Companions[0];
            Vector3 basePosition = transform.position;
            Quaternion baseRotation = transform.rotation;
            Vector3 allyStart = ally.transform.position;
            float baseHealth = ally.Health / ally.MaxHealth;
            bool baseDowned = ally.IsDowned;
            bool passed = true;
            int cases = 0;
            bool wasEnabled = enabled;
            // With the component disabled, Unity stops calling Update, so each step below advances
            // exactly once per explicit call.
            enabled = false;
            try
            {
                yield return AscentInputRouter.DevelopmentWithRoutedReviveDevices(
                    (keyboard, gamepad) => RunRoutedReviveDeviceCases(keyboard, gamepad));
            }
            finally
            {
                // Because this runs in finally, the hero, the ally and the enabled state are
                // restored even if the coroutine is stopped early.
                ClearTransientInput();
                ally.RestoreCheckpoint(baseHealth, baseDowned);
                ally.transform.position = allyStart;
                transform.SetPositionAndRotation(basePosition, baseRotation);
                enabled = wasEnabled;
            }
            completed(passed && cases == 2);

            // For the keyboard and then the gamepad, checks five things: the oldBinding input is
            // ignored; the routed binding starts a revive; releasing it stops the revive; holding
            // it again revives the ally; releasing then clears state. A device-removal sequence
            // follows.
            IEnumerator RunRoutedReviveDeviceCases(Keyboard keyboard, Gamepad gamepad)
            {
                foreach (bool usesGamepad in new[] { false, true })
                {
                    ClearTransientInput();
                    ally.RestoreCheckpoint(0f, true);
                    transform.position = Vector3.zero;
                    // With the hero at the origin and the ally exactly ReviveApproachDistance
                    // ahead, the computed stance equals the hero's position. MoveToReviveStance
                    // therefore returns true at once and channelling starts without an approach.
                    ally.transform.position = Vector3.forward * ReviveApproachDistance;
                    SetRoutedReviveFallback(keyboard, gamepad, usesGamepad, true, true);
                    yield return null;
                    Update();
                    // The first Update after sending the oldBinding key must leave revive state
                    // idle with no progress on the ally.
                    bool oldIgnored = !ReviveHeld && !IsReviving && ally.ReviveProgress == 0f;
                    SetRoutedReviveFallback(keyboard, gamepad, usesGamepad, false);
                    yield return null;
                    SetRoutedReviveFallback(keyboard, gamepad, usesGamepad, true);
                    yield return null;
                    Update();
                    bool started = ReviveHeld && IsReviving && CurrentReviveTarget == ally && ally.ReviveProgress > 0f;
                    // Wall-clock time, so the 0.35 s charge does not depend on timeScale.
                    float charge = Time.realtimeSinceStartup + 0.35f;
                    while (Time.realtimeSinceStartup < charge) { yield return null; Update(); }
                    float progress = ally.ReviveProgress;
                    SetRoutedReviveFallback(keyboard, gamepad, usesGamepad, false);
                    yield return null;
                    Update();
                    // A pass expects the ally's progress to fall once channelling stops.
                    bool stopped = !ReviveHeld && !IsReviving && CurrentReviveTarget == null &&
                            ally.IsDowned && ally.ReviveProgress < progress;
                    float stoppedProgress = ally.ReviveProgress;
                    yield return null;
                    Update();
                    bool idle = ally.ReviveProgress <= stoppedProgress && !IsReviving;
                    SetRoutedReviveFallback(keyboard, gamepad, usesGamepad, true);
                    float complete = Time.realtimeSinceStartup + 4f;
                    while (ally.IsDowned && Time.realtimeSinceStartup < complete) { yield return null; Update(); }
                    // The check expects the ally to be up at 55% health.
                    bool revived = !ally.IsDowned && Mathf.Abs(ally.Health / ally.MaxHealth - 0.55f) < 0.001f;
                    SetRoutedReviveFallback(keyboard, gamepad, usesGamepad, false);
                    yield return null;
                    Update();
                    bool released = !ReviveHeld && !IsReviving && CurrentReviveTarget == null;
                    bool passedCase = oldIgnored && started && stopped && idle && revived && released;
                    passed &= passedCase;
                    cases++;
                    Debug.Log($"[RoutedReviveProbe] device={(usesGamepad ? "Gamepad RB" : "Keyboard P")} oldIgnored={oldIgnored} started={started} stopped={stopped} idle={idle} revived={revived} released={released} passed={passedCase} focused={Application.isFocused} deviceEnabled={(usesGamepad ? gamepad.enabled : keyboard.enabled)} uiBlocked={PcGamepadSupport.IsUiCombatBlocked}");
                }
                // Device-removal sequence. While the revive is held, removing the gamepad must end
                // the revive and read no attack. Re-adding it must stay neutral until a fresh
                // press. A South press after that must read as an attack. One more removal and
                // re-add must not replay that press.
                ally.RestoreCheckpoint(0f, true);
                ClearTransientInput();
                SetRoutedReviveFallback(keyboard, gamepad, true, true);
                yield return null;
                Update();
                bool revivalHeldDown = ReviveHeld && IsReviving;
                InputSystem.RemoveDevice(gamepad);
                yield return null;
                Update();
                bool releaseCleared = !ReviveHeld && !IsReviving && !AscentInputRouter.AttackPressed();
                InputSystem.AddDevice(gamepad);
                yield return null;
                Update();
                bool remainsReleased = !ReviveHeld && !IsReviving && !AscentInputRouter.AttackPressed();
                SetRoutedReviveFallback(keyboard, gamepad, true, true);
                yield return null;
                Update();
                bool reassertedHeld = ReviveHeld && IsReviving;
                SetRoutedReviveFallback(keyboard, gamepad, true, false);
                yield return null;
                Update();
                // The queued South button state must be read as an attack on the next frame; that
                // is the uiIgnored result.
                InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.South, true));
                yield return null;
                bool uiIgnored = AscentInputRouter.AttackPressed();
                InputSystem.RemoveDevice(gamepad);
                yield return null;
                Update();
                InputSystem.AddDevice(gamepad);
                yield return null;
                Update();
                // After re-plugging, neither the earlier attack press nor the revive hold may
                // reappear.
                bool freshAfterPlug = !AscentInputRouter.AttackPressed() && !ReviveHeld && !IsReviving;
                bool hotplugPassed = revivalHeldDown && releaseCleared && remainsReleased &&
                        reassertedHeld && uiIgnored && freshAfterPlug;
                passed &= hotplugPassed;
                Debug.Log($"[RoutedInputHotplug] held={revivalHeldDown} cleared={releaseCleared} neutral={remainsReleased} freshRevive={reassertedHeld} freshAttack={uiIgnored} noReplay={freshAfterPlug} passed={hotplugPassed}");
            }

            // Queues a whole device state. Held sends only the chosen button or key; released
            // sends an empty state, which lifts every button.
            void SetRoutedReviveFallback(Keyboard keyboard, Gamepad gamepad, bool gamepadActive, bool held, bool oldBinding = false)
            {
                if (gamepadActive)
                    InputSystem.QueueStateEvent(gamepad, held
                            ? new GamepadState().WithButton(oldBinding ? GamepadButton.North : GamepadButton.RightShoulder, true)
                            : new GamepadState());
                else
                    InputSystem.QueueStateEvent(keyboard, held
                            ? new KeyboardState(oldBinding ? Key.F : Key.P) : new KeyboardState());
            }
        }

        /// <summary>
        /// One revive step as if the button were held with the stick still, bypassing Update's
        /// gates.
        /// </summary>
        public bool DevelopmentTickReviveInteraction() => UpdateReviveInteraction(true, Vector2.zero);

        /// <summary>
        /// Runs each blocker (menu, pause, recovery) against both a revive approach and an in-place
        /// channel. A pass needs revive state cleared when the blocker is raised and still clear
        /// after an Update, with the hero and the ally's progress frozen. After the blocker lifts,
        /// a fresh hold must start again. The session must exist but not be running.
        /// </summary>
        public IEnumerator DevelopmentProbeReviveHandoff(System.Action<bool> completed)
        {
            NetworkSessionLauncher session = NetworkSessionLauncher.Active;
            if (!DevelopmentStorageScope.RunLoopValidation || session == null || session.IsRunning ||
                Game == null || Game.IsPaused || Game.Companions.Count == 0)
            {
                completed(false);
                yield break;
            }

            CoopCompanion ally = Game.Companions[0];
            Vector3 heroPosition = transform.position;
            Quaternion heroRotation = transform.rotation;
            Vector3 allyPosition = ally.transform.position;
            float allyHealth = ally.Health / ally.MaxHealth;
            bool allyDowned = ally.IsDowned;
            bool passed = true;
            string[] blockers = { "menu", "pause", "recovery" };
            foreach (string blocker in blockers)
            {
                foreach (bool approach in new[] { true, false })
                {
                    ClearTransientInput();
                    UpdateReviveInteraction(false, Vector2.zero);
                    ally.RestoreCheckpoint(0f, true);
                    transform.position = Vector3.zero;
                    // At 2.1 units the stance is out of reach, so the first step is an approach.
                    // At ReviveApproachDistance the channel begins at once.
                    ally.transform.position = Vector3.forward * (approach ? 2.1f : ReviveApproachDistance);
                    yield return null;

                    SetVirtualReviveHeld(true);
                    UpdateReviveInteraction(true, Vector2.zero);
                    bool primed = approach ? IsApproachingRevive && !IsReviving
                            : IsReviving && !IsApproachingRevive;
                    // Pre-charges the ally so a drop in progress can be seen once the blocker is
                    // raised.
                    if (!approach) ally.ChannelRevive(0.5f);
                    float progress = ally.ReviveProgress;

                    if (blocker == "menu") PcGamepadSupport.SetUiCombatBlocked(true);
                    else if (blocker == "pause") Game.TogglePause();
                    else session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Synchronizing);
                    // Checked before any Update, so raising the blocker must by itself clear
                    // revive state.
                    bool edge = DrainEdge();
                    bool interrupted = approach || ally.ReviveProgress < progress;
                    Vector3 stoppedAt = transform.position;
                    float stoppedProgress = ally.ReviveProgress;
                    yield return null;
                    Update();
                    bool held = DrainEdge() &&
                            Vector3.Distance(stoppedAt, transform.position) < 0.001f &&
                            ally.ReviveProgress <= stoppedProgress && ally.IsDowned;

                    if (blocker == "menu") PcGamepadSupport.SetUiCombatBlocked(false);
                    else if (blocker == "pause") Game.TogglePause();
                    else session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Complete);
                    yield return null;
                    Update();
                    bool idle = DrainEdge();
                    // If combat is suppressed on the frame the blocker lifts, the first new hold
                    // is expected to be discarded and is retried one frame later.
                    bool resumeFrameSuppressed = PcGamepadSupport.IsCombatSuppressed;
                    SetVirtualReviveHeld(true);
                    Update();
                    bool releaseFrameSafe = !resumeFrameSuppressed || DrainEdge();
                    if (resumeFrameSuppressed) { yield return null; idle &= DrainEdge(); SetVirtualReviveHeld(true); Update(); }
                    bool fresh = approach ? IsApproachingRevive : IsReviving;
                    passed &= primed && edge && interrupted && held && idle && releaseFrameSafe && fresh;
                    Debug.Log($"[ReviveHandoff] blocker={blocker} approach={approach} primed={primed} edge={edge} interrupted={interrupted} held={held} idle={idle} fresh={fresh} resumeFrameSuppressed={resumeFrameSuppressed} releaseFrameSafe={releaseFrameSafe} paused={Game.IsPaused} uiBlocked={PcGamepadSupport.IsUiCombatBlocked} suppressed={PcGamepadSupport.IsCombatSuppressed}");
                    UpdateReviveInteraction(false, Vector2.zero);
                    ClearTransientInput();
                    // Returns the recovery stage to None so the next case starts unlocked.
                    session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.None);
                }
            }
            ally.RestoreCheckpoint(allyHealth, allyDowned);
            ally.transform.position = allyPosition;
            transform.SetPositionAndRotation(heroPosition, heroRotation);
            yield return null;
            completed(passed);
        }

        /// <summary>
        /// For each transitional recovery stage, forces every input on and then sets the stage. A
        /// pass needs three results: entering the stage clears intent, an Update clears re-forced
        /// intent, and queue calls are refused while locked. For Complete and Failed, the lock must
        /// lift and entry must clear intent. Queue calls must be refused that frame because combat
        /// is suppressed, and accepted one frame later.
        /// </summary>
        public IEnumerator DevelopmentProbeRecoveryInput(System.Action<bool> completed)
        {
            NetworkSessionLauncher session = NetworkSessionLauncher.Active;
            if (!DevelopmentStorageScope.RunLoopValidation || session == null || session.IsRunning || Game == null || Game.IsPaused)
            { completed(false); yield break; }
            bool passed = true;
            // The stages that must hold the recovery input lock.
            HostRecoveryTransitionStage[] transitional = {
                HostRecoveryTransitionStage.Synchronizing,
                HostRecoveryTransitionStage.WaitingForHost,
                HostRecoveryTransitionStage.BecomingHost,
                HostRecoveryTransitionStage.Reconnecting,
                HostRecoveryTransitionStage.Restoring
            };
            foreach (HostRecoveryTransitionStage stage in transitional)
            {
                DevelopmentOverrideQueuedActions();
                bool set = session.DevelopmentSetRecoveryInputStage(stage);
                bool edge = DrainIntent();
                yield return null;
                DevelopmentOverrideQueuedActions();
                Update();
                bool tick = DrainIntent();
                ClearTransientInput();
                QueueAcceptedActions();
                bool callbacks = DrainIntent();
                passed &= set && session.IsRecoveryInputLocked && edge && tick && callbacks;
                Debug.Log($"[RecoveryInputDiscard] stage={stage} locked={session.IsRecoveryInputLocked} edge={edge} tick={tick} callbacks={callbacks}");
                ClearTransientInput();
            }
            foreach (HostRecoveryTransitionStage terminal in new[] { HostRecoveryTransitionStage.Complete, HostRecoveryTransitionStage.Failed })
            {
                // Starts from Restoring so each terminal stage is entered from a locked state.
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Restoring);
                DevelopmentOverrideQueuedActions();
                session.DevelopmentSetRecoveryInputStage(terminal);
                bool edge = DrainIntent();
                ClearTransientInput();
                QueueAcceptedActions();
                bool callbacks = DrainIntent();
                bool suppressed = PcGamepadSupport.IsCombatSuppressed;
                ClearTransientInput();
                yield return null;
                QueueVirtualAttack();
                QueueVirtualDash();
                QueueVirtualSkill();
                bool fresh = virtualAttackQueued && virtualDashQueued && virtualSkillQueued;
                passed &= !session.IsRecoveryInputLocked && edge && callbacks && suppressed && fresh;
                Debug.Log($"[RecoveryInputRelease] stage={terminal} edge={edge} callbacks={callbacks} suppressed={suppressed} fresh={fresh}");
                ClearTransientInput();
            }
            session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.None);
            yield return null;
            completed(passed);
        }

        /// <summary>
        /// Runs without yielding. It checks that a UI block and a one-frame suppression each clear
        /// forced intent both when raised and on the following Update. Queue calls made during the
        /// suppressed frame must be refused. The earlier UI block setting is restored at the end.
        /// </summary>
        public bool DevelopmentProbeCombatHandoff()
        {
            if (!DevelopmentStorageScope.RunLoopValidation || Game == null || Game.IsPaused || Game.ChoosingHero ||
                    Game.IsHeroIntroPlaying) return false;
            bool oldBlock = PcGamepadSupport.IsUiCombatBlocked;
            DrainForcedIntent();
            PcGamepadSupport.SetUiCombatBlocked(true);
            bool menuEdge = DrainForcedEdge();
            DrainForcedIntent();
            Update();
            bool menuTick = DrainForcedEdge();
            PcGamepadSupport.SetUiCombatBlocked(false);
            ClearTransientInput();
            DrainForcedIntent();
            PcGamepadSupport.SuppressCombatForCurrentFrame();
            bool suppressionEdge = DrainForcedEdge();
            DrainForcedIntent();
            Update();
            bool suppressionTick = DrainForcedEdge();
            ClearTransientInput();
            QueueVirtualAttack(); QueueVirtualDash(); QueueVirtualSkill();
            QueueFocusCommand(); QueueRallyCommand(); QueueDangerCommand();
            SetVirtualReviveHeld(true); SetVirtualMove(Vector2.one);
            bool lateCallbacks = DrainForcedEdge();
            ClearTransientInput();
            PcGamepadSupport.SetUiCombatBlocked(oldBlock);
            Debug.Log($"[CombatHandoffDiscard] menuEdge={menuEdge} menuTick={menuTick} suppressEdge={suppressionEdge} suppressTick={suppressionTick} lateCallbacks={lateCallbacks}");
            return menuEdge && menuTick && suppressionEdge && suppressionTick && lateCallbacks;
        }

        /// <summary>
        /// Writes the fields directly, skipping the RejectQueuedCombatInput check that the public
        /// Queue methods apply.
        /// </summary>
        void DevelopmentOverrideQueuedActions()
        {
            virtualAttackQueued = virtualDashQueued = virtualSkillQueued = true;
            virtualMove = Vector2.one;
            virtualReviveHeld = true;
            attackBufferRemaining = dashBufferRemaining = 0.15f;
        }

        void QueueAcceptedActions()
        {
            QueueVirtualAttack(); QueueVirtualDash(); QueueVirtualSkill();
            QueueFocusCommand(); QueueRallyCommand(); QueueDangerCommand();
            SetVirtualReviveHeld(true); SetVirtualMove(Vector2.one);
        }

        /// <summary>
        /// True only when every injected input and both action buffers are empty.
        /// </summary>
        bool DrainIntent() => !virtualAttackQueued && !virtualDashQueued && !virtualSkillQueued &&
                !virtualFocusQueued && !virtualRallyQueued && !virtualDangerQueued && !virtualReviveHeld &&
                virtualMove == Vector2.zero && attackBufferRemaining == 0f && dashBufferRemaining == 0f;
        /// <summary>
        /// True when no revive or approach is active, no target is held and ReviveHeld is false.
        /// </summary>
        bool DrainEdge() => !IsReviving && !IsApproachingRevive && CurrentReviveTarget == null &&
                currentNetworkReviveTarget == null && !ReviveHeld;

        /// <summary>
        /// Like DevelopmentOverrideQueuedActions, but leaves the focus, rally and danger flags
        /// unset.
        /// </summary>
        void DrainForcedIntent()
        {
            virtualSkillQueued = virtualDashQueued = virtualAttackQueued = true;
            virtualReviveHeld = true;
            virtualMove = Vector2.one;
            attackBufferRemaining = dashBufferRemaining = 0.15f;
        }

        bool DrainForcedEdge() => !virtualAttackQueued && !virtualDashQueued && !virtualSkillQueued &&
                !virtualFocusQueued && !virtualRallyQueued && !virtualDangerQueued && !virtualReviveHeld &&
                virtualMove == Vector2.zero && attackBufferRemaining == 0f && dashBufferRemaining == 0f;

        /// <summary>
        /// Flattens the direction and ignores a near-zero direction or a non-positive deltaTime. It
        /// slerps 14 × dt of the way to the target, then caps the turn at 1080 degrees per second.
        /// Example: facing exactly away at dt = 1/60, the slerp gives about 42 degrees and the cap
        /// allows 18.
        /// </summary>
        internal static Quaternion StepMovementFacing(Quaternion current, Vector3 direction, float deltaTime)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f || deltaTime <= 0f) return current;
            Quaternion target = Quaternion.LookRotation(direction.normalized, Vector3.up);
            Quaternion smoothed = Quaternion.Slerp(current, target, Mathf.Clamp01(deltaTime * 14f));
            return Quaternion.RotateTowards(current, smoothed, MovementTurnDegreesPerSecond * deltaTime);
        }

        void Update()
        {
            using var scope = UpdateMarker.Auto();
            // Computed before the gates, so the log shows which gate dropped a pending dash.
            bool developmentRuneDashDecision = NormalExpeditionProbe.DevelopmentRuneDashDecisionRequested && (virtualDashQueued || dashBufferRemaining > 0f);
            if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("update-entry");
            // Gate order is game block, network recovery lock, UI block, one-frame suppression,
            // then defeat. Each gate discards input. The defeat gate also advances the downed
            // countdown.
            if (GameBlocksCombatInput)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-game-block");
                ClearTransientInput();
                return;
            }
            if (NetworkSessionLauncher.Active?.IsRecoveryInputLocked == true)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-recovery-lock");
                ClearTransientInput(); visual?.SetMovement(0f); return;
            }
            if (PcGamepadSupport.IsUiCombatBlocked)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-ui-block");
                ClearTransientInput(); visual?.SetMovement(0f); return;
            }
            if (PcGamepadSupport.IsCombatSuppressed)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-suppressed");
                ClearTransientInput(); return;
            }
            if (IsDefeated)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-defeated");
                ClearTransientInput(); UpdateDownedState(); return;
            }
            // Decremented before the dash branch, so a skill buffered late in a dash can run out
            // before travel ends.
            skillAfterDashBufferRemaining = Mathf.Max(0f, skillAfterDashBufferRemaining - Time.deltaTime);

            // Filtered stick plus virtual move; the sum can exceed length 1. Locomotion uses only
            // the normalized direction, and the visual blend clamps the magnitude to 1.
            Vector2 move = PcGamepadSupport.FilterStick(AscentInputRouter.ReadMove()) + virtualMove;
            if (NormalExpeditionProbe.DevelopmentRuneDashWindow)
                NormalExpeditionProbe.DevelopmentRecordRuneDash("player-update-before-movement", this, $"virtualDashQueued={virtualDashQueued} physicalDashPressed={AscentInputRouter.DashPressed()} move={move.ToString("F6")} skillWindup={skillWindupRemaining:R} skillRecovery={skillRecoveryRemaining:R} attackWindup={attackWindup:R} canDashCancel={CanDashCancelAttack}");
            bool dashMacClockTrace = DevelopmentDashMacClockTrace.Active && (IsDashing ||
                    AscentInputRouter.DashPressed());
            if (dashMacClockTrace) DevelopmentDashMacClockTrace.Record("update-before-movement",
                    this, 0, 0, "none");
            if (DevelopmentDashFirstStepTrace && (IsDashing || AscentInputRouter.DashPressed()))
                UnityEngine.Debug.Log($"[DashFirstStepUpdate] frame={UnityEngine.Time.frameCount} actor={GetInstanceID()} role={Role.Id} " +
                        $"from={transform.position:R} input={move:R} speed={MoveSpeed:R} deltaTime={Time.deltaTime:R} " +
                        $"dashing={IsDashing} travelRemaining={dashTravelRemaining:R} cooldown={dashCooldown:R} " +
                        $"dashPressed={AscentInputRouter.DashPressed()} readOnly=True beforeMovement=True");
            // These timers drop every frame and may go negative; every check uses <= 0. The attack
            // windup, skill windup and step timers are decreased only in their own branches.
            attackCooldown -= Time.deltaTime;
            attackRecoveryRemaining -= Time.deltaTime;
            attackBufferRemaining -= Time.deltaTime;
            dashCooldown -= Time.deltaTime;
            dashBufferRemaining -= Time.deltaTime;
            dashInvulnerabilityRemaining -= Time.deltaTime;
            skillCooldown -= Time.deltaTime;
            skillRecoveryRemaining -= Time.deltaTime;
            guardRemaining -= Time.deltaTime;
            partyShieldRemaining -= Time.deltaTime;
            reviveProtectionRemaining -= Time.deltaTime;
            lumiComboTimer -= Time.deltaTime;
            reviveInterruptedRemaining -= Time.deltaTime;
            perfectDodgeRoleBonusRemaining -= Time.deltaTime;
            // The Lumi combo breaks once its window has fully elapsed.
            if (lumiComboTimer <= 0f) lumiComboStacks = 0;
            // While travelling, nothing else can start. A skill pressed with at most 0.12 s of
            // travel left is held and cast on the frame travel ends; Lumi's 0.14 s dash qualifies
            // after 0.02 s.
            if (IsDashing)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-active-dash");
                if (dashTravelRemaining <= 0.12f && skillCooldown <= 0f && (AscentInputRouter.SkillPressed() || virtualSkillQueued))
                    skillAfterDashBufferRemaining = 0.12f;
                visual?.SetMovement(0f);
                UpdateDashTravel();
                UpdateTargeting();
                // Presses made during the dash are dropped, apart from the held skill. The attack
                // and dash buffers are not cleared here.
                ClearQueuedActions();
                if (!IsDashing && skillAfterDashBufferRemaining > 0f)
                {
                    skillAfterDashBufferRemaining = 0f;
                    UseSkill();
                }
                return;
            }
            // Receives the raw hold rather than ReviveHeld; the earlier gates have already
            // returned in the blocked cases. A true result means a revive or approach used this
            // frame.
            if (UpdateReviveInteraction(AscentInputRouter.ReviveHeld() || virtualReviveHeld, move))
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-revive");
                // During an approach, MoveToReviveStance sets the movement blend itself.
                if (!IsApproachingRevive) visual?.SetMovement(0f);
                UpdateTargeting();
                ClearQueuedActions();
                return;
            }
            // The hero is rooted and turns toward skillAimDirection at a 20 × dt slerp. The skill
            // resolves on the frame windup reaches zero, and inputs are dropped.
            if (skillWindupRemaining > 0f)
            {
                if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("discard-skill-windup");
                if (NormalExpeditionProbe.DevelopmentRuneDashWindow) NormalExpeditionProbe.DevelopmentRecordRuneDash("player-skill-windup-clears-input", this, $"virtualDashQueued={virtualDashQueued} skillWindup={skillWindupRemaining:R} selectionReached=False existingRule=True");
                skillWindupRemaining -= Time.deltaTime;
                visual?.SetMovement(0f);
                UpdateTargeting();
                if (skillAimDirection.sqrMagnitude > 0.01f)
                    transform.forward = Vector3.Slerp(transform.forward, skillAimDirection, Time.deltaTime * 20f);
                if (skillWindupRemaining <= 0f) ResolveSkill();
                ClearQueuedActions();
                return;
            }

            if (dashMacClockTrace) DevelopmentDashMacClockTrace.Record("update-before-attack-step",
                    this, 0, 0, "none");
            // Mobility is 0 while stepping toward the target or inside the plant window. During
            // the rest of windup the role's windup scale applies; otherwise RoleAttackTiming
            // scales speed from the recovery remaining.
            bool movingDuringAttack = UpdateAttackStep();
            bool attackPlantActive = attackWindup > 0f &&
                    attackWindup <= RoleAttackTiming.PlantWindow(Role.Id);
            float mobility = movingDuringAttack || attackPlantActive ? 0f :
                    attackWindup > 0 ? RoleAttackTiming.WindupMobility(Role.Id) :
                    RoleAttackTiming.RecoveryMobility(Role.Id, attackRecoveryRemaining);
            if (dashMacClockTrace) DevelopmentDashMacClockTrace.Record("update-before-locomotion",
                    this, 0, 0, "none");
            // A squared length of 0.01 is a 0.1 deadzone.
            if (move.sqrMagnitude > 0.01f)
            {
                Vector3 direction = new Vector3(move.x, 0f, move.y).normalized;
                aimDirection = direction;
                // aimDirection follows the stick even when mobility is 0, so steering during
                // windup still changes the next target choice.
                transform.position = Game.ClampToArena(transform.position + direction * MoveSpeed * mobility * Time.deltaTime);
                transform.rotation = StepMovementFacing(transform.rotation, direction, Time.deltaTime);
            }
            if (dashMacClockTrace) DevelopmentDashMacClockTrace.Record("update-after-locomotion",
                    this, 0, 0, "none");
            // Read after movement, so the aim stick overrides the move direction for targeting and
            // dashing.
            Vector2 aim = PcGamepadSupport.FilterStick(AscentInputRouter.ReadAim());
            if (aim.sqrMagnitude > 0.01f)
            {
                aimDirection = new Vector3(aim.x, 0f, aim.y).normalized;
                transform.forward = Vector3.Slerp(transform.forward, aimDirection, Time.deltaTime * 16f);
            }
            Vector3 locomotionDirection = move.sqrMagnitude > 0.01f ? new Vector3(move.x, 0f, move.y).normalized : transform.forward;
            visual?.SetMovement(Mathf.Clamp01(move.magnitude) * mobility, locomotionDirection);
            UpdateTargeting();
            UpdateTacticalCommands();
            // Windup counts down after targeting. ResolveBasicAttack fires on the frame it crosses
            // zero.
            if (attackWindup > 0f)
            {
                attackWindup -= Time.deltaTime;
                UpdateLockedAttackFacing();
                if (attackWindup <= 0f) ResolveBasicAttack();
            }

            bool attackPressed = AscentInputRouter.AttackPressed() || virtualAttackQueued;
            // The buffer lasts the longest of skill recovery, attack cooldown and attack recovery,
            // plus 0.03 s, and never less than 0.2 s. Example: a 0.45 s cooldown with 0.1 s
            // recovery gives max(0.2, 0.48) = 0.48.
            if (attackPressed && (attackCooldown > 0f || attackRecoveryRemaining > 0f || skillRecoveryRemaining > 0f))
                attackBufferRemaining = Mathf.Max(0.2f,
                        Mathf.Max(skillRecoveryRemaining, Mathf.Max(attackCooldown, attackRecoveryRemaining)) + 0.03f);
            bool wantsDash = AscentInputRouter.DashPressed() || virtualDashQueued;
            if (dashMacClockTrace) DevelopmentDashMacClockTrace.Record("update-before-dash-selection",
                    this, 0, 0, "none");
            if (NormalExpeditionProbe.DevelopmentRuneDashWindow)
                NormalExpeditionProbe.DevelopmentRecordRuneDash("player-update-before-dash-selection", this,
                        $"wantsDash={wantsDash} buffered={dashBufferRemaining:R} canDashCancel={CanDashCancelAttack} attackRecovery={attackRecoveryRemaining:R} attackWindup={attackWindup:R}");
            if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("selection-before-buffer", wantsDash);
            // A press is buffered only when the cooldown is within the 0.18 s buffer window.
            if (wantsDash && dashCooldown <= 0.18f) dashBufferRemaining = 0.18f;
            if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("selection-after-buffer", wantsDash);
            // Dashing has priority and needs a finished cooldown and an allowed cancel. Otherwise
            // attack and skill may start once skill recovery is over. If both start in one frame,
            // UseSkill clears the attack windup Attack just set.
            if ((wantsDash || dashBufferRemaining > 0f) && dashCooldown <= 0f && CanDashCancelAttack)
            {
                dashBufferRemaining = 0f;
                Dash();
            }
            else if (skillRecoveryRemaining <= 0f)
            {
                if ((attackPressed || attackBufferRemaining > 0f) && attackCooldown <= 0f && attackRecoveryRemaining <= 0f)
                {
                    attackBufferRemaining = 0f;
                    Attack();
                }
                if (AscentInputRouter.SkillPressed() || virtualSkillQueued) UseSkill();
            }
            NormalExpeditionProbe.DevelopmentRecordRuneDash("player-update-after-dash-selection", this,
                    "");
            if (developmentRuneDashDecision) DevelopmentRecordRuneDashDecision("selection-after-actions", wantsDash);
            // Clears only the one-shot presses; the attack and dash buffers carry over to later
            // frames.
            ClearQueuedActions();
        }

        /// <summary>
        /// Logs the raw timers at a decision point without writing any state.
        /// </summary>
        internal void DevelopmentRecordRuneDashDecision(string phase, bool wantsDash = false)
        {
            if (!NormalExpeditionProbe.DevelopmentRuneDashDecisionRequested) return;
            NormalExpeditionProbe.DevelopmentRecordRuneDash("player-dash-decision", this,
                    $"phase={phase} virtualQueued={virtualDashQueued} wantsDash={wantsDash} rawBuffer={dashBufferRemaining:R} rawCooldown={dashCooldown:R} rawWindup={attackWindup:R} rawRecovery={attackRecoveryRemaining:R} rawSkillWindup={skillWindupRemaining:R} rawSkillRecovery={skillRecoveryRemaining:R} bufferWindow={0.18f:R} canDashCancel={CanDashCancelAttack} originalBranch=True stateWrites=False additionalInputReads=False rulesChanged=False");
        }

        /// <summary>
        /// Only one command is issued per frame, with focus before rally before danger. Focus
        /// targets the current enemy or, when there is none, the first downed companion. Danger
        /// marks the target or a point 3 units along aimDirection.
        /// </summary>
        void UpdateTacticalCommands()
        {
            bool focus = AscentInputRouter.FocusPressed() || virtualFocusQueued;
            bool rally = AscentInputRouter.RallyPressed() || virtualRallyQueued;
            bool danger = AscentInputRouter.DangerPressed() || virtualDangerQueued;
            if (focus)
            {
                if (CurrentTarget != null) Game.IssueFocusCommand(CurrentTarget);
                else
                {
                    CoopCompanion downedAlly = FindAnyDownedCompanion();
                    if (downedAlly != null) Game.IssueReviveCommand(downedAlly);
                }
            }
            else if (rally) Game.IssueRallyCommand(transform.position);
            else if (danger) Game.IssueDangerCommand(CurrentTarget != null ? CurrentTarget.transform.position : transform.position + aimDirection * 3f);
        }

        /// <summary>
        /// Returns the first downed companion in list order, not the nearest.
        /// </summary>
        CoopCompanion FindAnyDownedCompanion()
        {
            if (Game == null) return null;
            foreach (CoopCompanion companion in Game.Companions)
                if (companion != null && companion.IsDowned) return companion;
            return null;
        }

        /// <summary>
        /// Keeps the current companion while it is downed and within 2.6 units, otherwise takes the
        /// nearest downed one in reach. Network players are chosen the same way, and companions
        /// take precedence. Acting needs the hold, a near-still stick (squared length below 0.015,
        /// about 0.12) and no recent interruption. Returns true while approaching or channelling.
        /// </summary>
        bool UpdateReviveInteraction(bool held, Vector2 move)
        {
            CoopCompanion currentCompanion = CurrentReviveTarget;
            CoopNetworkPlayer currentPlayer = currentNetworkReviveTarget;
            CoopCompanion companion = currentCompanion != null && currentCompanion.IsDowned &&
                    Vector3.Distance(transform.position, currentCompanion.transform.position) <= 2.6f
                    ? currentCompanion : FindReviveTarget();
            CoopNetworkPlayer player = IsAvailableNetworkReviveTarget(currentPlayer) &&
                    Vector3.Distance(transform.position, currentPlayer.transform.position) <= 2.6f
                    ? currentPlayer : FindNetworkReviveTarget();
            bool targetChanged = currentCompanion != null && currentCompanion != companion;
            // Counts a block when the previous network target was dropped because another client
            // owns its revive.
            if (currentPlayer != null && currentPlayer != player && IsNetworkReviveOwnedByOther(currentPlayer)) ReviveOwnershipBlocks++;
            // Breaks the old companion's channel before switching, so it does not keep
            // progressing.
            if (targetChanged && IsReviving) currentCompanion.BreakReviveChannel();
            bool eligible = held && move.sqrMagnitude < 0.015f && reviveInterruptedRemaining <= 0f;
            if (companion != null && eligible)
            {
                PrepareReviveApproachTarget(companion, null);
                currentNetworkReviveTarget = null;
                CurrentReviveTarget = companion;
                // The hero walks to the stance first; channelling starts only once
                // MoveToReviveStance reports arrival.
                if (!MoveToReviveStance(companion.transform.position))
                {
                    IsReviving = false; visual?.SetReviveChannel(false, companion.ReviveContactPosition);
                    return true;
                }
                IsReviving = true;
                // Companion progress advances by this frame's deltaTime. The network branch below
                // makes no progress call and only drives stance and presentation.
                companion.ChannelRevive(Time.deltaTime);
                visual?.SetReviveChannel(true, companion.ReviveContactPosition);
                FaceReviveTarget(companion.transform.position);
                return true;
            }
            if (companion == null && player != null && eligible)
            {
                PrepareReviveApproachTarget(null, player);
                CurrentReviveTarget = null;
                currentNetworkReviveTarget = player;
                if (!MoveToReviveStance(player.transform.position))
                {
                    IsReviving = false; visual?.SetReviveChannel(false, player.ReviveContactPosition);
                    return true;
                }
                IsReviving = true;
                visual?.SetReviveChannel(true, player.ReviveContactPosition);
                FaceReviveTarget(player.transform.position);
                return true;
            }
            // Reached when nothing is eligible; it ends any revive or approach.
            StopReviveInteraction();
            return false;
        }

        /// <summary>
        /// Ends the channel, the approach presentation and target references. The companion's
        /// channel is broken only while IsReviving.
        /// </summary>
        void StopReviveInteraction()
        {
            if (IsReviving && CurrentReviveTarget != null) CurrentReviveTarget.BreakReviveChannel();
            if (IsReviving) visual?.SetReviveChannel(false, transform.position + transform.forward);
            if (IsReviving || IsApproachingRevive) visual?.SetMovement(0f);
            CancelReviveApproach();
            IsReviving = false;
            CurrentReviveTarget = null;
            currentNetworkReviveTarget = null;
        }

        /// <summary>
        /// Identifies the target by companion instance id or network object id. When a previously
        /// known target differs from the new one, counts a retarget and ends the channel and
        /// approach, so the next stance move starts a fresh approach.
        /// </summary>
        void PrepareReviveApproachTarget(CoopCompanion companion, CoopNetworkPlayer networkTarget)
        {
            int instanceId = companion != null ? companion.GetInstanceID() : 0;
            ulong networkId = networkTarget != null ? networkTarget.NetworkObjectId : ulong.MaxValue;
            bool oldTargetKnown = activeReviveCompanionTargetId != 0 ||
                    activeReviveNetworkTargetId != ulong.MaxValue;
            bool targetChanged = activeReviveCompanionTargetId != instanceId ||
                    activeReviveNetworkTargetId != networkId;
            if (oldTargetKnown && targetChanged)
            {
                ReviveTargetRetargets++;
                if (IsReviving) visual?.SetReviveChannel(false, transform.position + transform.forward);
                IsReviving = false;
                CancelReviveApproach();
            }
            activeReviveCompanionTargetId = instanceId;
            activeReviveNetworkTargetId = networkId;
        }

        /// <summary>
        /// The stance lies ReviveApproachDistance from the target on the hero's side. Within 0.08
        /// units it reports arrival. Otherwise the hero moves at MoveSpeed times a fraction that
        /// eases from 0.72 at the start down to the role minimum. Example for Lumi: starting at 2.0
        /// and now at 1.0, progress is 0.5, smoothstep gives 0.5, and lerp(0.38, 0.72, 0.5) = 0.55.
        /// </summary>
        bool MoveToReviveStance(Vector3 targetPosition)
        {
            Vector3 offset = transform.position - targetPosition;
            offset.y = 0f;
            // When the hero stands on the target, it approaches from behind its own facing. If
            // that is also degenerate, it uses world back.
            if (offset.sqrMagnitude < 0.01f) { offset = -transform.forward; offset.y = 0f; }
            if (offset.sqrMagnitude < 0.01f) offset = Vector3.back;
            Vector3 stance = targetPosition + offset.normalized * ReviveApproachDistance;
            stance.y = transform.position.y;
            stance = Game != null ? Game.ClampToArena(stance) : stance;
            Vector3 toStance = stance - transform.position;
            toStance.y = 0f;
            float stanceDistance = toStance.magnitude;
            if (stanceDistance <= 0.08f)
            {
                if (IsApproachingRevive)
                {
                    IsApproachingRevive = false;
                    ReviveApproachesCompleted++;
                    // On arrival, records how far the horizontal distance to the target differs
                    // from the intended stance distance.
                    LastReviveApproachStanceError = Mathf.Abs(HorizontalDistance(transform.position, targetPosition) - ReviveApproachDistance);
                    visual?.SetReviveApproach(false, 1f);
                }
                return true;
            }
            if (!IsApproachingRevive)
            {
                IsApproachingRevive = true;
                ReviveApproachesStarted++;
                // The 0.1 floor keeps progress from dividing by a tiny start distance.
                reviveApproachStartDistance = Mathf.Max(0.1f, stanceDistance);
            }
            float approachProgress = 1f - Mathf.Clamp01(stanceDistance / Mathf.Max(0.1f, reviveApproachStartDistance));
            float minimumSpeed = Role.Id == HeroRoleId.Lumi ? 0.38f :
                    Role.Id == HeroRoleId.Bram ? 0.28f : 0.34f;
            float speedFraction = Mathf.Lerp(minimumSpeed, 0.72f, Mathf.SmoothStep(0f, 1f, 1f - approachProgress));
            Vector3 travel = toStance.normalized;
            Vector3 from = transform.position;
            transform.position = Game != null ? Game.ClampToArena(Vector3.MoveTowards(from, stance,
                    MoveSpeed * speedFraction * Time.deltaTime)) : Vector3.MoveTowards(from, stance,
                    MoveSpeed * speedFraction * Time.deltaTime);
            Vector3 toTarget = targetPosition - transform.position;
            toTarget.y = 0f;
            aimDirection = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : travel;
            // Turning tightens from a 12 to a 20 per-second slerp as the hero nears the stance.
            transform.forward = Vector3.Slerp(transform.forward, aimDirection,
                    Time.deltaTime * Mathf.Lerp(12f, 20f, approachProgress));
            visual?.SetMovement(speedFraction, travel);
            visual?.SetReviveApproach(true, approachProgress);
            return false;
        }

        void FaceReviveTarget(Vector3 targetPosition)
        {
            Vector3 toTarget = targetPosition - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.01f)
            {
                aimDirection = toTarget.normalized;
                transform.forward = Vector3.Slerp(transform.forward, aimDirection, Time.deltaTime * 18f);
            }
        }

        /// <summary>
        /// The target ids are always cleared. A cancel is counted only if an approach was actually
        /// running.
        /// </summary>
        void CancelReviveApproach()
        {
            activeReviveCompanionTargetId = 0;
            activeReviveNetworkTargetId = ulong.MaxValue;
            if (!IsApproachingRevive) return;
            IsApproachingRevive = false;
            reviveApproachStartDistance = 0f;
            ReviveApproachesCancelled++;
            visual?.SetReviveApproach(false, 0f);
        }

        /// <summary>
        /// Distance with height ignored, by copying the second point's y into the first.
        /// </summary>
        static float HorizontalDistance(Vector3 first, Vector3 second)
        {
            first.y = second.y;
            return Vector3.Distance(first, second);
        }

        bool HasNetworkReviveTarget()
        {
            return FindNetworkReviveTarget() != null;
        }


        /// <summary>
        /// Returns the nearest available player within 2.6 units, compared as squared distances
        /// against 6.76. The comparison is strict, so the earlier of two equal candidates is kept.
        /// </summary>
        CoopNetworkPlayer FindNetworkReviveTarget()
        {
            CoopNetworkPlayer best = null;
            float bestDistance = 2.6f * 2.6f;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (!IsAvailableNetworkReviveTarget(player)) continue;
                float distance = (player.transform.position - transform.position).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = player;
            }
            return best;
        }

        /// <summary>
        /// Available means not the local owner, downed, and not claimed by another client.
        /// </summary>
        static bool IsAvailableNetworkReviveTarget(CoopNetworkPlayer player)
        {
            return player != null && !player.IsOwner && player.IsDowned &&
                    !IsNetworkReviveOwnedByOther(player);
        }

        /// <summary>
        /// ulong.MaxValue means unclaimed. Otherwise the claim is compared with the owner id of the
        /// first spawned, locally owned player. With no such player, any claim counts as another
        /// client's.
        /// </summary>
        static bool IsNetworkReviveOwnedByOther(CoopNetworkPlayer target)
        {
            if (target == null || target.ReviveOwnerClientId == ulong.MaxValue) return false;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.IsOwner)
                    return target.ReviveOwnerClientId != player.OwnerClientId;
            return true;
        }

        /// <summary>
        /// Uses the same priority as UpdateReviveInteraction: the current companion in reach, then
        /// the nearest companion, then a network player. Companion labels use the role name or the
        /// fallback string. Network labels use the display name, or the role name when it is blank.
        /// </summary>
        public bool TryGetReviveSelection(out ReviveSelectionSnapshot selection)
        {
            CoopCompanion companion = CurrentReviveTarget != null && CurrentReviveTarget.IsDowned &&
                    Vector3.Distance(transform.position, CurrentReviveTarget.transform.position) <= 2.6f
                    ? CurrentReviveTarget : FindReviveTarget();
            if (companion != null)
            {
                selection = new ReviveSelectionSnapshot(companion.transform.position,
                        companion.Role != null ? CombatHudText.RoleName(companion.Role.Id) : "동료",
                        companion.ReviveProgress, companion.GetInstanceID(), ulong.MaxValue, false);
                return true;
            }
            CoopNetworkPlayer player = IsAvailableNetworkReviveTarget(currentNetworkReviveTarget) &&
                    Vector3.Distance(transform.position, currentNetworkReviveTarget.transform.position) <= 2.6f
                    ? currentNetworkReviveTarget : FindNetworkReviveTarget();
            if (player != null)
            {
                string label = string.IsNullOrWhiteSpace(player.DisplayName) ? CombatHudText.RoleName(player.RoleId) : player.DisplayName;
                selection = new ReviveSelectionSnapshot(player.transform.position, label, player.ReviveProgress, 0, player.NetworkObjectId, false);
                return true;
            }
            selection = default;
            return false;
        }

        /// <summary>
        /// Tries the in-reach selection first. Failing that, it scans every downed companion and
        /// every downed non-local network player at any distance. It prefers unclaimed targets,
        /// then the nearest; companions always count as unclaimed.
        /// </summary>
        public bool TryGetDownedAllyDirection(out ReviveSelectionSnapshot selection)
        {
            if (TryGetReviveSelection(out selection)) return true;
            float bestDistance = float.MaxValue;
            CoopCompanion bestCompanion = null;
            CoopNetworkPlayer bestPlayer = null;
            // Starting as claimed, at float.MaxValue distance, lets any first candidate win.
            bool bestClaimed = true;
            if (Game != null)
                foreach (CoopCompanion companion in Game.Companions)
                {
                    if (companion == null || !companion.IsDowned) continue;
                    float distance = (companion.transform.position - transform.position).sqrMagnitude;
                    if (!PreferRescueDirectionCandidate(distance, false, bestDistance, bestClaimed)) continue;
                    bestDistance = distance; bestClaimed = false; bestCompanion = companion; bestPlayer = null;
                }
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || player.IsOwner || !player.IsDowned) continue;
                float distance = (player.transform.position - transform.position).sqrMagnitude;
                bool claimed = IsNetworkReviveOwnedByOther(player);
                if (!PreferRescueDirectionCandidate(distance, claimed, bestDistance, bestClaimed)) continue;
                bestDistance = distance; bestClaimed = claimed; bestCompanion = null; bestPlayer = player;
            }
            if (bestCompanion != null)
            {
                selection = new ReviveSelectionSnapshot(bestCompanion.transform.position,
                        bestCompanion.Role != null ? CombatHudText.RoleName(bestCompanion.Role.Id) : "동료",
                        bestCompanion.ReviveProgress, bestCompanion.GetInstanceID(), ulong.MaxValue, false);
                return true;
            }
            if (bestPlayer != null)
            {
                string label = string.IsNullOrWhiteSpace(bestPlayer.DisplayName) ? CombatHudText.RoleName(bestPlayer.RoleId) : bestPlayer.DisplayName;
                selection = new ReviveSelectionSnapshot(bestPlayer.transform.position, label,
                        bestPlayer.ReviveProgress, 0, bestPlayer.NetworkObjectId, IsNetworkReviveOwnedByOther(bestPlayer));
                return true;
            }
            selection = default;
            return false;
        }

        /// <summary>
        /// When claim states differ, the unclaimed candidate wins regardless of distance; otherwise
        /// the closer one wins. Example: the best so far is claimed at a squared distance of 4, and
        /// an unclaimed candidate at 100 replaces it.
        /// </summary>
        internal static bool PreferRescueDirectionCandidate(float distanceSquared, bool claimed,
                float bestDistanceSquared, bool bestClaimed)
        { return claimed != bestClaimed ? !claimed : distanceSquared < bestDistanceSquared; }

        /// <summary>
        /// Nearest downed companion within 2.6 units. Ties pass the check, so a later companion at
        /// equal distance replaces an earlier one.
        /// </summary>
        CoopCompanion FindReviveTarget()
        {
            if (Game == null) return null;
            CoopCompanion best = null;
            float bestDistance = 2.6f;
            foreach (CoopCompanion companion in Game.Companions)
            {
                if (companion == null || !companion.IsDowned) continue;
                float distance = Vector3.Distance(transform.position, companion.transform.position);
                if (distance > bestDistance) continue;
                bestDistance = distance;
                best = companion;
            }
            return best;
        }

        /// <summary>
        /// Keeps CurrentTarget only if it is in range, starts the cooldown, and faces the target.
        /// It captures the locked direction and picks Lumi's variant from combo stacks. It then
        /// aims the visual contact, starts windup and begins the closing step. Example: 2 stacks
        /// give variant 3, and 3 stacks give 3 % 3 + 1 = 1.
        /// </summary>
        void Attack()
        {
            if (attackCooldown > 0f || attackRecoveryRemaining > 0f || Game == null) return;
            float range = EffectiveAttackRange;
            EnemyAgent selectedTarget = CurrentTarget;
            if (selectedTarget != null && Vector3.Distance(transform.position, selectedTarget.transform.position) > range)
                selectedTarget = null;
            pendingAttackTarget = selectedTarget;
            attackCooldown = Role.AttackCooldown;
            AttacksUsed++;
            // Without a target, the swing goes straight ahead at the role's visual contact
            // distance.
            Vector3 attackDirection = transform.forward;
            if (selectedTarget != null)
            {
                Vector3 toTarget = selectedTarget.transform.position - transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.01f)
                {
                    attackDirection = toTarget.normalized;
                    transform.forward = attackDirection;
                }
            }
            lockedAttackDirection = attackDirection;
            int attackVariant = Role.Id == HeroRoleId.Lumi ? (lumiComboStacks % 3) + 1 : 1;
            visual?.PlayAttack(attackVariant);
            if (visual != null)
                visual.SetAttackContactTarget(selectedTarget != null ? selectedTarget.GetHitVfxPosition(transform.position) :
                        transform.position + attackDirection * RoleAttackTiming.VisualContactDistance(Role.Id) + Vector3.up * 0.8f);
            attackWindup = RoleAttackTiming.Windup(Role.Id);
            visual?.BeginAttackPlant(attackDirection, attackWindup);
            BeginAttackStep(selectedTarget);
        }

        /// <summary>
        /// Melee roles close the gap to their visual contact distance, capped at the role's maximum
        /// step. Steps of 0.025 or less get no time, so UpdateAttackStep skips them; Nox never
        /// steps.
        /// </summary>
        void BeginAttackStep(EnemyAgent target)
        {
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            if (target == null || Role.Id == HeroRoleId.Nox) return;
            float contactDistance = Vector3.Distance(transform.position, target.transform.position);
            attackStepRemaining = Mathf.Clamp(contactDistance - RoleAttackTiming.VisualContactDistance(Role.Id),
                    0f, RoleAttackTiming.MaximumCombatStep(Role.Id));
            if (attackStepRemaining > 0.025f) attackStepTimeRemaining = RoleAttackTiming.CombatStepDuration(Role.Id);
        }

        /// <summary>
        /// Moves at remaining distance divided by remaining time per second, so the step spreads
        /// evenly over its duration. Example: 0.6 units left over 0.15 s at dt = 1/60 moves 4 ×
        /// 0.0167, about 0.067. It subtracts the distance actually moved after the arena clamp.
        /// </summary>
        bool UpdateAttackStep()
        {
            if (attackStepRemaining <= 0f || attackStepTimeRemaining <= 0f || attackWindup <= 0f || pendingAttackTarget == null || pendingAttackTarget.IsDying) return false;
            Vector3 direction = pendingAttackTarget.transform.position - transform.position;
            direction.y = 0f;
            // Standing on the target ends the step, because no direction can be computed.
            if (direction.sqrMagnitude < 0.01f) { attackStepRemaining = 0f; return false; }
            direction.Normalize();
            float distance = Mathf.Min(attackStepRemaining, attackStepRemaining / Mathf.Max(0.001f, attackStepTimeRemaining) * Time.deltaTime);
            Vector3 from = transform.position;
            transform.position = Game.ClampToArena(from + direction * distance);
            transform.forward = Vector3.Slerp(transform.forward, direction, Time.deltaTime * 28f);
            attackStepRemaining = Mathf.Max(0f, attackStepRemaining - Vector3.Distance(from, transform.position));
            attackStepTimeRemaining -= Time.deltaTime;
            return true;
        }

        /// <summary>
        /// Before the plant window, the locked direction follows the target at the role's lock turn
        /// rate. Inside the window it freezes, and the body keeps turning toward it at the same
        /// rate.
        /// </summary>
        void UpdateLockedAttackFacing()
        {
            if (pendingAttackTarget != null && !pendingAttackTarget.IsDying &&
                    attackWindup > RoleAttackTiming.PlantWindow(Role.Id))
            {
                Vector3 toTarget = pendingAttackTarget.transform.position - transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.01f)
                    lockedAttackDirection = Vector3.RotateTowards(lockedAttackDirection, toTarget.normalized,
                            RoleAttackTiming.LockTurnSpeed(Role.Id) * Mathf.Deg2Rad * Time.deltaTime,
                            0f).normalized;
            }
            if (lockedAttackDirection.sqrMagnitude > 0.01f)
                transform.forward = Vector3.RotateTowards(transform.forward, lockedAttackDirection,
                        RoleAttackTiming.LockTurnSpeed(Role.Id) * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }

        void CancelAttackStep()
        {
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            visual?.CancelAttackPlant();
        }

        /// <summary>
        /// Starts recovery, ends the step and plays the role cues. Nox then always fires a
        /// projectile, even with no target. Melee misses when the target is gone or dying, or
        /// farther than range plus 0.65.
        /// </summary>
        void ResolveBasicAttack()
        {
            using var metric = new NormalExpeditionMetrics.Scope(1);
            EnemyAgent target = pendingAttackTarget;
            pendingAttackTarget = null;
            attackRecoveryRemaining = RoleAttackTiming.Recovery(Role.Id);
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            visual?.CompleteAttackPlant();
            CombatFeedback.Play(Role.Id == HeroRoleId.Lumi ? CombatCue.LumiImpact :
                    Role.Id == HeroRoleId.Bram ? CombatCue.BramImpact : CombatCue.NoxImpact);
            CombatFeedback.PlayRoleAttackAccent(Role.Id, transform.position);
            if (Game == null) return;
            if (Role.Id == HeroRoleId.Nox)
            {
                ResolveNoxAttack(target);
                return;
            }
            if (target == null || target.IsDying)
            {
                PlayMeleeMiss();
                return;
            }
            float range = EffectiveAttackRange;
            if (Vector3.Distance(transform.position, target.transform.position) > range + 0.65f)
            {
                PlayMeleeMiss();
                return;
            }
            if (Role.Id == HeroRoleId.Lumi) ResolveLumiAttack(target);
            else ResolveBramAttack(target);
        }

        /// <summary>
        /// The whiff starts at the weapon when a visual exists, and Bram's lasts longer.
        /// </summary>
        void PlayMeleeMiss()
        {
            Vector3 direction = lockedAttackDirection.sqrMagnitude > 0.01f ? lockedAttackDirection.normalized : transform.forward;
            Vector3 from = visual != null ? visual.GetWeaponVfxPosition(Role.Id == HeroRoleId.Lumi) : transform.position + Vector3.up;
            float distance = RoleAttackTiming.VisualContactDistance(Role.Id);
            CombatVfx.Whiff(from, direction, Role.AccentColor, distance, Role.Id == HeroRoleId.Bram ? 0.18f : 0.1f);
        }

        /// <summary>
        /// Combo stacks cap at 3 and the window restarts. The multiplier is 1 + (stacks − 1) ×
        /// bonus: 3 stacks at the default 0.15 give 1.3, and one TwinEdge stack (bonus 0.23) gives
        /// 1.46. The rift mark is consumed for 0.72 × Damage before the hit lands.
        /// </summary>
        void ResolveLumiAttack(EnemyAgent target)
        {
            lumiComboStacks = Mathf.Min(3, lumiComboStacks + 1);
            MaxLumiCombo = Mathf.Max(MaxLumiCombo, lumiComboStacks);
            lumiComboTimer = lumiComboWindow;
            float multiplier = 1f + (lumiComboStacks - 1) * lumiComboBonus;
            target.ConsumeRiftMark(Damage * 0.72f, NetworkDamageKind.Basic);
            Vector3 hitPosition = target.GetHitVfxPosition(transform.position);
            visual?.SetAttackContactTarget(hitPosition);
            target.TakeDamage(Damage * multiplier, NetworkDamageKind.Basic, hitOrigin: transform.position);
            CombatVfx.RoleImpact(Role.Id, hitPosition, target.transform.position,
                    target.transform.position - transform.position, Role.AccentColor, 0.82f + lumiComboStacks * 0.08f,
                    true);
            CombatFeedback.PlayRoleAttackLayer(Role.Id, hitPosition, lumiComboStacks);
            // Alternates hands by odd or even stack count.
            Vector3 hand = visual != null ? visual.GetHandVfxPosition(lumiComboStacks % 2 == 1) : transform.position + Vector3.up;
            float trailDuration = 0.1f + lumiComboStacks * 0.018f;
            CombatVfx.WeaponTrail(hand, hitPosition, Role.AccentColor, trailDuration, 0.14f);
            if (lumiComboStacks == 3 && visual != null)
                CombatVfx.WeaponTrail(visual.GetWeaponVfxPosition(Role.Id == HeroRoleId.Lumi), hitPosition, Role.AccentColor, 0.11f, 0.16f);
            CombatVfx.Slash(hitPosition, Role.AccentColor, lumiComboStacks,
                    1.2f + lumiComboStacks * 0.16f, 0.13f);
            if (lumiComboStacks == 3)
                RoleSkillVfx.PlayLumiBasicFinisher(visual, transform, hitPosition, Role.AccentColor);
            CombatImpactFeedback.HeroBasicAttack(Role.Id, lumiComboStacks);
        }

        /// <summary>
        /// Deals 1.18 × Damage to the target and 0.55 × Damage to other enemies within 1.75 units.
        /// The splash centre is the target's position taken before knockback. The loop walks a
        /// ToArray snapshot, so it is unaffected if Game.Enemies changes during the damage calls.
        /// </summary>
        void ResolveBramAttack(EnemyAgent target)
        {
            Vector3 impactPosition = target.transform.position;
            Vector3 hitPosition = target.GetHitVfxPosition(transform.position);
            visual?.SetAttackContactTarget(hitPosition);
            target.TakeDamage(Damage * 1.18f, NetworkDamageKind.Basic, hitOrigin: transform.position);
            CombatFeedback.PlayRoleAttackLayer(Role.Id, hitPosition);
            foreach (EnemyAgent enemy in Game.Enemies.ToArray())
            {
                if (enemy != null && enemy != target && Vector3.Distance(impactPosition, enemy.transform.position) <= 1.75f)
                    enemy.TakeDamage(Damage * 0.55f, NetworkDamageKind.Secondary, hitOrigin: impactPosition);
            }
            CombatVfx.WeaponTrail(visual != null ? visual.GetWeaponVfxPosition(Role.Id == HeroRoleId.Lumi) : transform.position + Vector3.up,
                    hitPosition, Role.AccentColor, 0.2f, 0.18f);
            CombatVfx.RoleImpact(Role.Id, hitPosition, impactPosition, impactPosition - transform.position,
                    Role.AccentColor, 1.08f, true);
            CombatVfx.Ring(impactPosition, Role.AccentColor, 1.8f, 0.2f);
            CombatVfx.Burst(hitPosition, Role.AccentColor, 4, 1.25f, 0.22f);
            RoleSkillVfx.PlayBramBasicImpact(visual, transform, hitPosition, Role.AccentColor);
            // Force is 2.2 times the multiplier; one ShieldBash stack gives 2.2 × 1.35 = 2.97.
            target.ApplyKnockback(transform.position, 2.2f * bramKnockbackMultiplier);
            CombatImpactFeedback.HeroBasicAttack(Role.Id, 1);
        }

        /// <summary>
        /// Aims 0.7 units above the target or straight ahead, and consumes the Nox rune. When a
        /// server-owned local network player exists, it is also told to consume its perfect-dodge
        /// damage multiplier. Speed is 15.5 + 0.12 × noxProjectileSpeed: 17.06 by default, or 17.42
        /// with one PhaseWalk stack.
        /// </summary>
        void ResolveNoxAttack(EnemyAgent target)
        {
            Vector3 castFrom = visual != null ? visual.GetHandVfxPosition(true) : transform.position + Vector3.up * 1.05f;
            Vector3 direction = target != null && !target.IsDying ? (target.transform.position + Vector3.up * 0.7f - castFrom).normalized : transform.forward;
            bool empoweredByPerfectDodge = noxPerfectDodgeRune;
            noxPerfectDodgeRune = false;
            if (empoweredByPerfectDodge)
                CoopNetworkPlayer.ActivePlayers.FirstOrDefault(player =>
                        player != null && player.IsOwner && player.IsServer)
                    ?.ConsumePerfectDodgeDamageMultiplier(NetworkDamageKind.BasicProjectile);
            CombatVfx.Ring(castFrom, empoweredByPerfectDodge ? Color.white : Role.AccentColor,
                    empoweredByPerfectDodge ? 1.05f : 0.65f, empoweredByPerfectDodge ? 0.2f : 0.12f);
            if (empoweredByPerfectDodge) CombatVfx.Burst(castFrom, Role.AccentColor, 6, 1.35f, 0.22f);
            RuneProjectile.Spawn(Game, castFrom + direction * 0.55f, direction, Damage *
                    (empoweredByPerfectDodge ? 1.4f : 1f), 15.5f + noxProjectileSpeed * 0.12f,
                    empoweredByPerfectDodge ? Color.Lerp(Role.AccentColor, Color.white, 0.3f) : Role.AccentColor,
                    false, NetworkDamageKind.BasicProjectile, target: target);
            NoxStaffConduit.Fire(visual, castFrom + direction * 0.55f, direction,
                    Role.AccentColor, false);
            CombatImpactFeedback.HeroBasicAttack(Role.Id, 1);
        }

        /// <summary>
        /// Score is distance plus (1 − alignment) times a weight; the current target gets a 0.7
        /// bonus to limit flicker. Example for melee: an enemy 2 units straight ahead scores 2, and
        /// one 1.5 units off at 90 degrees scores 2.6, so the first wins. Reach is attack range
        /// plus 1.15, or 1.6 for Nox.
        /// </summary>
        void UpdateTargeting()
        {
            if (Game == null || Role == null) { CurrentTarget = null; return; }
            if (IsAttackTargetLocked)
            {
                CurrentTarget = pendingAttackTarget;
                return;
            }
            float maximumRange = EffectiveAttackRange + (Role.Id == HeroRoleId.Nox ? 1.6f : 1.15f);
            EnemyAgent best = null;
            float bestScore = float.MaxValue;
            foreach (EnemyAgent enemy in Game.Enemies)
            {
                if (enemy == null || enemy.IsDying) continue;
                Vector3 offset = enemy.transform.position - transform.position;
                offset.y = 0f;
                float distance = offset.magnitude;
                // Enemies on top of the hero are skipped, because the next line divides by the
                // distance.
                if (distance > maximumRange || distance <= 0.01f) continue;
                float alignment = Vector3.Dot(aimDirection, offset / distance);
                float score = distance + (1f - alignment) * (Role.Id == HeroRoleId.Nox ? 1.8f : 1.1f);
                if (enemy == CurrentTarget) score -= 0.7f;
                if (score >= bestScore) continue;
                best = enemy;
                bestScore = score;
            }
            CurrentTarget = best;
        }

        /// <summary>
        /// Records whether an attack phase was cut, starts the cooldown and clears all attack
        /// state. It sets the role's travel time and an end point clamped to the arena.
        /// Invulnerability covers travel plus 0.07 s. Example cooldown multiplier for Lumi with one
        /// Windstep and one RiftStep: 0.92 × 0.86 ≈ 0.79.
        /// </summary>
        void Dash()
        {
            bool cancelledAttack = attackWindup > 0f || attackRecoveryRemaining > 0f || attackStepRemaining > 0f;
            LastDashCancelledAttack = cancelledAttack;
            dashCooldown = Role.DashCooldown * globalDashCooldownMultiplier * (Role.Id == HeroRoleId.Lumi ? lumiDashCooldownMultiplier : 1f);
            DashesUsed++;
            perfectDodgeAwardedThisDash = false;
            attackWindup = attackRecoveryRemaining = attackBufferRemaining = dashBufferRemaining = 0f;
            pendingAttackTarget = null;
            CancelAttackStep();
            dashTravelDuration = Role.Id == HeroRoleId.Lumi ? 0.14f : Role.Id == HeroRoleId.Bram ? 0.24f : 0.19f;
            dashTravelRemaining = dashTravelDuration;
            dashAfterimageTimer = 0f;
            dashStart = transform.position;
            // Dashes along aimDirection, falling back to the current facing.
            Vector3 direction = aimDirection.sqrMagnitude > 0.01f ? aimDirection.normalized : transform.forward;
            transform.forward = direction;
            dashEnd = Game.ClampToArena(dashStart + direction * Role.DashDistance);
            dashInvulnerabilityRemaining = dashTravelDuration + 0.07f;
            DevelopmentDashMacClockTrace.Record("dash-start-before-travel",
                    this, 0, 0, "none");
            if (NormalExpeditionProbe.DevelopmentRuneDashWindow)
                NormalExpeditionProbe.DevelopmentRecordRuneDash("dash-start-before-travel", this,
                        $"start={dashStart.ToString("F6")} end={dashEnd.ToString("F6")} direction={direction.ToString("F6")} duration={dashTravelDuration:R}");
            if (DevelopmentDashFirstStepTrace)
                UnityEngine.Debug.Log($"[DashFirstStepStart] frame={UnityEngine.Time.frameCount} actor={GetInstanceID()} role={Role.Id} " +
                        $"position={transform.position:R} start={dashStart:R} end={dashEnd:R} direction={direction:R} " +
                        $"duration={dashTravelDuration:R} travelRemaining={dashTravelRemaining:R} deltaTime={UnityEngine.Time.deltaTime:R} " +
                        "readOnly=True beforeTravelUpdate=True");
            visual?.PlayDash(cancelledAttack);
            CombatFeedback.Play(CombatCue.Dash, true);
            CombatVfx.Ring(dashStart, Role.AccentColor, Role.Id == HeroRoleId.Bram ? 1.55f : 1.15f, 0.16f);
            DashAfterimage.Spawn(transform.position, transform.rotation, Role);
            CombatCameraFeedback.Impulse(0.055f, 0.12f, 0.7f);
        }

        /// <summary>
        /// Eases out by 1 − (1 − p)^2.4, so halfway through time about 81% of the distance is
        /// covered. Afterimages spawn every 0.035 s, or 0.065 s on mobile. The final frame snaps
        /// exactly to dashEnd.
        /// </summary>
        void UpdateDashTravel()
        {
            Vector3 before = DevelopmentDashFirstStepTrace ? transform.position : Vector3.zero;
            dashTravelRemaining = Mathf.Max(0f, dashTravelRemaining - Time.deltaTime);
            // The 0.01 floor guards a zero duration.
            float progress = 1f - dashTravelRemaining / Mathf.Max(0.01f, dashTravelDuration);
            float eased = 1f - Mathf.Pow(1f - progress, 2.4f);
            transform.position = Vector3.LerpUnclamped(dashStart, dashEnd, eased);
            DevelopmentDashMacClockTrace.Record("travel-after-movement",
                    this, 0, 0, "none");
            if (NormalExpeditionProbe.DevelopmentRuneDashWindow)
                NormalExpeditionProbe.DevelopmentRecordRuneDash("travel-after-movement", this,
                        $"start={dashStart.ToString("F6")} end={dashEnd.ToString("F6")} progress={progress:R} eased={eased:R}");
            if (DevelopmentDashFirstStepTrace)
                UnityEngine.Debug.Log($"[DashFirstStepTravel] frame={UnityEngine.Time.frameCount} actor={GetInstanceID()} role={Role.Id} " +
                        $"from={before:R} position={transform.position:R} start={dashStart:R} end={dashEnd:R} " +
                        $"duration={dashTravelDuration:R} travelRemaining={dashTravelRemaining:R} deltaTime={UnityEngine.Time.deltaTime:R} " +
                        $"progress={progress:R} eased={eased:R} readOnly=True afterTravelUpdate=True");
            dashAfterimageTimer -= Time.deltaTime;
            if (dashAfterimageTimer <= 0f && dashTravelRemaining > 0f)
            {
                dashAfterimageTimer = Application.isMobilePlatform ? 0.065f : 0.035f;
                DashAfterimage.Spawn(transform.position, transform.rotation, Role);
            }
            if (dashTravelRemaining > 0f) return;
            transform.position = dashEnd;
            CombatVfx.Ring(dashEnd, Role.AccentColor, Role.Id == HeroRoleId.Bram ? 1.4f : 0.85f, 0.13f);
            CombatVfx.Impact(dashEnd + Vector3.up * 0.35f, Role.AccentColor, Role.Id == HeroRoleId.Bram ? 0.6f : 0.35f, 0.16f, 0f, false);
        }

        /// <summary>
        /// Clears only the one-shot presses. Move, revive hold and buffers are left as they are.
        /// </summary>
        void ClearQueuedActions()
        {
            virtualAttackQueued = false;
            virtualDashQueued = false;
            virtualSkillQueued = false;
            virtualFocusQueued = false;
            virtualRallyQueued = false;
            virtualDangerQueued = false;
        }

        /// <summary>
        /// Blocked while on cooldown, winding up or recovering. It cancels any attack and aims at
        /// CurrentTarget, or else along aimDirection. Bram raises his guard at cast time and
        /// shields nearby allies for 3.4 s plus bonus. Example cooldown with two ResonantCore
        /// stacks: 0.85² ≈ 0.72.
        /// </summary>
        void UseSkill()
        {
            if (skillCooldown > 0f || skillWindupRemaining > 0f || skillRecoveryRemaining > 0f || Game == null) return;
            skillAfterDashBufferRemaining = 0f;
            skillCooldown = Role.SkillCooldown * globalSkillCooldownMultiplier;
            SkillsUsed++;
            attackWindup = 0f;
            attackRecoveryRemaining = 0f;
            attackBufferRemaining = 0f;
            pendingAttackTarget = null;
            CancelAttackStep();
            skillAimDirection = CurrentTarget != null
                ? CurrentTarget.transform.position - transform.position
                : aimDirection;
            skillAimDirection.y = 0f;
            // A near-zero aim falls back to the current facing.
            if (skillAimDirection.sqrMagnitude < 0.01f) skillAimDirection = transform.forward;
            else skillAimDirection.Normalize();

            skillWindupRemaining = RoleSkillTiming.Windup(Role.Id);
            RoleSkillVfx.PlayWindup(visual, transform, Role.Id, Role.AccentColor, skillAimDirection, skillWindupRemaining);
            visual?.PlaySkill();
            if (Role.Id == HeroRoleId.Bram)
            {
                guardRemaining = bramGuardDuration;
                visual?.ShowGuard(guardRemaining);
                SharePartyShield(3.4f + bramPartyShieldDurationBonus);
            }
        }

        /// <summary>
        /// Starts recovery and applies each role's effect. Lumi hits everything within 5.2 for
        /// Damage × (1.45 + 0.1 × stacks) × multiplier, giving 1.75 at 3 stacks. Bram hits within
        /// 4.8 for 1.2×, knocks back, and forces enemies within 6.5 onto himself for the guard time
        /// left. Nox fires runes.
        /// </summary>
        void ResolveSkill()
        {
            using var metric = new NormalExpeditionMetrics.Scope(1);
            skillRecoveryRemaining = RoleSkillTiming.Recovery(Role.Id);
            CombatFeedback.Play(Role.Id == HeroRoleId.Lumi ? CombatCue.LumiSkill :
                    Role.Id == HeroRoleId.Bram ? CombatCue.BramSkill : CombatCue.NoxSkill);
            CombatImpactFeedback.HeroSkill(Role.Id);
            if (Role.Id == HeroRoleId.Lumi)
            {
                RoleSkillVfx.PlayLumi(visual, transform, Role.AccentColor, 5.2f);
                DamageEnemiesInRange(5.2f, Damage * (1.45f + lumiComboStacks * 0.1f) * lumiSkillDamageMultiplier, true);
            }
            if (Role.Id == HeroRoleId.Bram)
            {
                RoleSkillVfx.PlayBram(visual, transform, Role.AccentColor, 4.8f);
                DamageEnemiesInRange(4.8f, Damage * 1.2f);
                KnockBackEnemies(4.8f, 4.2f * bramKnockbackMultiplier);
                foreach (EnemyAgent enemy in Game.Enemies.ToArray())
                    if (enemy != null && Vector3.Distance(transform.position, enemy.transform.position) <= 6.5f)
                        enemy.ForceTarget(this, guardRemaining);
            }
            if (Role.Id == HeroRoleId.Nox)
                FireRune(skillAimDirection);
        }

        /// <summary>
        /// Walks a snapshot of the enemy list. With consumeMarks, each mark is consumed for 0.72 ×
        /// Damage regardless of the damage argument.
        /// </summary>
        void DamageEnemiesInRange(float range, float damage, bool consumeMarks = false)
        {
            foreach (EnemyAgent enemy in Game.Enemies.ToArray())
            {
                if (enemy == null || Vector3.Distance(transform.position, enemy.transform.position) > range) continue;
                if (consumeMarks) enemy.ConsumeRiftMark(Damage * 0.72f, NetworkDamageKind.Skill);
                enemy.TakeDamage(damage, NetworkDamageKind.Skill, hitOrigin: transform.position);
            }
        }

        void KnockBackEnemies(float range, float force)
        {
            foreach (EnemyAgent enemy in Game.Enemies.ToArray())
                if (enemy != null && Vector3.Distance(transform.position, enemy.transform.position) <= range)
                    enemy.ApplyKnockback(transform.position, force);
        }

        /// <summary>
        /// Aims at the nearest non-null enemy, or along castDirection when there is none. With 3
        /// projectiles, (index − 1) × 12 spreads them to −12, 0 and +12 degrees. Only a lone
        /// projectile receives CurrentTarget as its target.
        /// </summary>
        void FireRune(Vector3 castDirection)
        {
            EnemyAgent target = Game.Enemies
                    .Where(enemy => enemy != null)
                    .OrderBy(enemy => Vector3.Distance(transform.position, enemy.transform.position))
                    .FirstOrDefault();
            Vector3 baseDirection = target == null ? castDirection :
                    (target.transform.position - transform.position).normalized;
            Vector3 castFrom = visual != null ? visual.GetHandVfxPosition(true) : transform.position + Vector3.up;
            RoleSkillVfx.PlayNoxCast(visual, transform, baseDirection, Role.AccentColor, 1.4f);
            for (int index = 0; index < noxSkillProjectileCount; index++)
            {
                float offset = noxSkillProjectileCount == 1 ? 0f : (index - 1) * 12f;
                Vector3 direction = Quaternion.Euler(0f, offset, 0f) * baseDirection;
                RuneProjectile.Spawn(Game, castFrom + direction * 0.7f, direction,
                        Damage * noxProjectileDamageMultiplier, noxProjectileSpeed, Role.AccentColor, true,
                        NetworkDamageKind.Skill, index,
                        noxSkillProjectileCount == 1 ? CurrentTarget : null);
            }
        }
        public void PlayHeroIntroPose()
        {
            visual?.PlayHeroIntroPose();
        }

        /// <summary>
        /// Reconfigures and casts at once, ignoring any cooldown.
        /// </summary>
        public void DevelopmentShowcaseSkill(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            skillCooldown = 0f;
            skillWindupRemaining = 0f;
            skillRecoveryRemaining = 0f;
            UseSkill();
        }

        public void DevelopmentShowcaseAttack(HeroRoleId role)
        {
            DevelopmentPrepareShowcaseAttack(role);
            DevelopmentRunPreparedShowcaseAttack();
        }

        /// <summary>
        /// Reconfigures and zeroes the attack timers so the showcase attack starts from idle.
        /// </summary>
        public void DevelopmentPrepareShowcaseAttack(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            visual?.DevelopmentEnterCombatIdle();
            attackCooldown = 0f;
            attackWindup = 0f;
            attackRecoveryRemaining = 0f;
            attackBufferRemaining = 0f;
        }

        /// <summary>
        /// Attacks now and queues virtual attacks at 0.55 and 1.55 attack cooldowns, so the
        /// follow-ups go through the buffer path.
        /// </summary>
        public void DevelopmentRunPreparedShowcaseAttack()
        {
            UpdateTargeting();
            Attack();
            Invoke(nameof(DevelopmentBufferAttack), Role.AttackCooldown * 0.55f);
            Invoke(nameof(DevelopmentBufferAttack), Role.AttackCooldown * 1.55f);
        }

        public void DevelopmentShowcaseSingleAttack(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            attackCooldown = 0f;
            attackWindup = 0f;
            attackRecoveryRemaining = 0f;
            attackBufferRemaining = 0f;
            UpdateTargeting();
            Attack();
        }

        /// <summary>
        /// The virtual move keeps pushing forward, so the following Updates run the windup while
        /// moving.
        /// </summary>
        public void DevelopmentShowcaseMovingAttack(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            visual?.DevelopmentEnterCombatIdle();
            attackCooldown = 0f;
            attackWindup = 0f;
            attackRecoveryRemaining = 0f;
            attackBufferRemaining = 0f;
            virtualMove = Vector2.up;
            UpdateTargeting();
            Attack();
        }

        void DevelopmentBufferAttack() => QueueVirtualAttack();

        /// <summary>
        /// Plays a hit from the front side, goes down at 0.6 s and rises at 2.15 s. Pending invokes
        /// are cancelled first, so a repeat call restarts the sequence.
        /// </summary>
        public void DevelopmentShowcaseReaction(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            visual?.SetDowned(false);
            visual?.PlayHitReaction(transform.position + transform.forward * 2f +
                    transform.right * (role == HeroRoleId.Nox ? 1.2f : -0.8f), 1.15f, role == HeroRoleId.Bram);
            CancelInvoke(nameof(DevelopmentShowcaseDowned));
            CancelInvoke(nameof(DevelopmentShowcaseRevive));
            Invoke(nameof(DevelopmentShowcaseDowned), 0.6f);
            Invoke(nameof(DevelopmentShowcaseRevive), 2.15f);
        }

        void DevelopmentShowcaseDowned()
        {
            visual?.SetDowned(true);
        }

        void DevelopmentShowcaseRevive()
        {
            visual?.SetDowned(false);
        }

        public void DevelopmentBeginAnimationInterruptionChain(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            visual?.DevelopmentEnterCombatIdle();
            virtualMove = Vector2.up;
        }

        public void DevelopmentInterruptAnimationWithAttack()
        {
            visual?.PlayAttack(1);
        }

        public void DevelopmentInterruptAnimationWithDash()
        {
            visual?.PlayDash(true);
        }

        /// <summary>
        /// Zeroes the dash cooldown and buffer, then dashes at once.
        /// </summary>
        public void DevelopmentBeginCombatDash()
        {
            dashCooldown = 0f;
            dashBufferRemaining = 0f;
            Dash();
        }

        public void DevelopmentInterruptAnimationWithHit()
        {
            visual?.PlayHitReaction(transform.position + transform.forward * 2f, 1f, false);
        }

        /// <summary>
        /// The local source direction becomes a world point 2 units away in that direction.
        /// </summary>
        public void DevelopmentPlayDirectionalHit(Vector2 localSourceDirection, float strength = 1f,
                bool guarded = false)
        {
            Vector3 localDirection = new Vector3(localSourceDirection.x, 0f,
                    localSourceDirection.y).normalized;
            visual?.PlayHitReaction(transform.position + transform.TransformDirection(localDirection) * 2f,
                    strength, guarded);
        }

        public void DevelopmentEnterAnimationIdle()
        {
            visual?.DevelopmentEnterCombatIdle();
        }

        public void DevelopmentSetAnimationDowned(bool value)
        {
            visual?.SetDowned(value);
        }

        public void DevelopmentSetReviveChannel(bool value, Vector3 target)
        {
            visual?.SetReviveChannel(value, target);
        }

        /// <summary>
        /// Plays a strong hit from the given side and then the downed pose.
        /// </summary>
        public void DevelopmentPlayDirectionalDowned(Vector2 localSourceDirection)
        {
            visual?.DevelopmentEnterCombatIdle();
            Vector3 localDirection = new Vector3(localSourceDirection.x, 0f, localSourceDirection.y).normalized;
            visual?.PlayHitReaction(transform.position + transform.TransformDirection(localDirection) * 2f, 1.35f, false);
            visual?.SetDowned(true);
        }

        /// <summary>
        /// Dashes and takes a 24-damage hit in the same call. A pass needs unchanged health, one
        /// more perfect dodge, a Dodged outcome and a ready bonus. With a server-owned network
        /// player present, TakeDamage forwards the hit instead.
        /// </summary>
        public bool DevelopmentTestPerfectDodge(HeroRoleId role)
        {
            Configure(HeroRoleCatalog.Get(role));
            lumiComboStacks = 0; lumiComboTimer = 0f; guardRemaining = 0f; noxPerfectDodgeRune = false;
            float healthBefore = Health; int dodgesBefore = PerfectDodges; dashCooldown = 0f;
            Dash(); TakeDamage(24f, transform.position - transform.forward * 1.5f);
            return Mathf.Approximately(Health, healthBefore) && PerfectDodges == dodgesBefore + 1 &&
                    LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged && IsPerfectDodgeBonusReady;
        }

        /// <summary>
        /// Kept so a new locomotion showcase can stop the previous one.
        /// </summary>
        Coroutine developmentLocomotionRoutine;
        public void DevelopmentShowcaseLocomotion(HeroRoleId role, float reverseAt = 1.7f)
        {
            if (developmentLocomotionRoutine != null) StopCoroutine(developmentLocomotionRoutine);
            Configure(HeroRoleCatalog.Get(role));
            developmentLocomotionRoutine = StartCoroutine(DevelopmentLocomotionPattern(reverseAt));
        }

        /// <summary>
        /// Runs for 3.35 s, sweeping the move angle at a role rate and flipping it 180 degrees at
        /// reverseAt. Magnitude ramps up over 0.45 s and down over the last 0.6 s; at 3.05 s it is
        /// 0.3 / 0.6 = 0.5.
        /// </summary>
        IEnumerator DevelopmentLocomotionPattern(float reverseAt)
        {
            float elapsed = 0f;
            while (elapsed < 3.35f)
            {
                elapsed += Time.deltaTime;
                float angle = elapsed * (Role.Id == HeroRoleId.Lumi ? 165f : Role.Id == HeroRoleId.Bram ? 105f : 135f);
                if (elapsed >= reverseAt) angle += 180f;
                float magnitude = elapsed < 0.45f ? elapsed / 0.45f :
                        elapsed > 2.75f ? Mathf.Clamp01((3.35f - elapsed) / 0.6f) : 1f;
                virtualMove = new Vector2(Mathf.Sin(angle * Mathf.Deg2Rad),
                        Mathf.Cos(angle * Mathf.Deg2Rad)) * magnitude;
                yield return null;
            }
            virtualMove = Vector2.zero;
            developmentLocomotionRoutine = null;
        }

        /// <summary>
        /// Shields the hero and every standing companion within 7 units.
        /// </summary>
        void SharePartyShield(float duration)
        {
            GrantPartyShield(duration);
            foreach (CoopCompanion companion in Game.Companions)
                if (companion != null && !companion.IsDowned &&
                        Vector3.Distance(transform.position, companion.transform.position) <= 7f)
                    companion.GrantPartyShield(duration);
        }

        /// <summary>
        /// Ignored while defeated, and keeps the longer of the current and new shield times.
        /// </summary>
        public void GrantPartyShield(float duration)
        {
            if (IsDefeated) return;
            partyShieldRemaining = Mathf.Max(partyShieldRemaining, duration);
            visual?.ShowGuard(duration);
            CombatVfx.Ring(transform.position, new Color(1f, 0.76f, 0.3f), 1.25f, 0.2f);
        }

        /// <summary>
        /// With no source given, the hit comes from one unit behind.
        /// </summary>
        public void TakeDamage(float amount) => TakeDamage(amount, transform.position - transform.forward);

        public void TakeDamage(float amount, Vector3 hitSource) =>
                TakeDamage(amount, hitSource, NetworkEnemyAction.None);

        /// <summary>
        /// Checks run in this order: forward to a server-owned player, ignore while defeated or
        /// spawn-protected, revive protection, dash dodge, break any revive, then reduce the
        /// damage. Guard wins over shield. At the default 0.35, a 24 hit deals 8.4; a shield alone
        /// deals 0.65 × 24 = 15.6.
        /// </summary>
        public void TakeDamage(float amount, Vector3 hitSource, NetworkEnemyAction attackAction)
        {
            DevelopmentDashMacClockTrace.RecordDamage(this, amount, hitSource, attackAction);
            if (NormalExpeditionProbe.DevelopmentRuneDashRequested) NormalExpeditionProbe.DevelopmentRecordRuneDash("damage-request", this, $"amount={amount:R} source={hitSource.ToString("F6")} requestedAction={attackAction}", true);
            CoopNetworkPlayer player=CoopNetworkPlayer.ActivePlayers.FirstOrDefault(player=>player!=null&&player.IsOwner&&player.IsServer);
            if(player!=null){player.ApplyServerDamage(amount,hitSource);return;}
            if (IsDefeated || (Game != null && Game.IsSpawnProtected)) return;
            if (IsReviveProtected)
            {
                PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.ReviveProtected, 0f, hitSource, attackAction);
                return;
            }
            if (dashInvulnerabilityRemaining > 0f)
            {
                RegisterPerfectDodge(hitSource, attackAction, true);
                return;
            }
            if (IsReviving)
            {
                CurrentReviveTarget?.BreakReviveChannel();
                CurrentReviveTarget = null;
                IsReviving = false;
                visual?.SetReviveChannel(false, transform.position + transform.forward);
                reviveInterruptedRemaining = 0.7f;
            }

            // Despite its name, this holds the damage actually applied after guard or shield.
            float reduction = IsGuarding ? amount * bramGuardDamageMultiplier : IsPartyShielded ? amount * 0.65f : amount;
            // The amount absorbed by guard or shield is credited to Bram's defense record.
            if (IsGuarding || IsPartyShielded)
                Game?.RecordRoleDefense(HeroRoleId.Bram, amount - reduction);
            DamageTaken += reduction;
            float healthBefore = Health;
            Health = Mathf.Max(0f, Health - reduction);
            RecordSurvival(IsGuarding ? NetworkSurvivalOutcome.Guarded :
                    IsPartyShielded ? NetworkSurvivalOutcome.Shielded : NetworkSurvivalOutcome.Hit, reduction, attackAction,
                    healthLoss: healthBefore - Health);
            bool impactGuarded = IsGuarding || IsPartyShielded;
            // Reaction strength runs from 0.65 to 1.2 as the raw amount goes from 0 to 24; a hit
            // of 12 gives 0.925.
            visual?.PlayHitReaction(hitSource, Mathf.Lerp(0.65f, 1.2f, Mathf.Clamp01(amount / 24f)), impactGuarded);
            Vector3 impactMarker = visual != null ? visual.HitVfxPosition : transform.position + Vector3.up;
            CombatVfx.Impact(impactMarker, impactGuarded ? new Color(1f, 0.72f, 0.25f) : new Color(1f, 0.25f, 0.4f), impactGuarded ? 0.38f : 0.5f);
            if (impactGuarded)
            {
                CombatVfx.Ring(transform.position, new Color(1f, 0.76f, 0.3f), 1.15f, 0.16f);
                CombatVfx.Burst(impactMarker, new Color(1f, 0.88f, 0.55f), 4, 1.15f, 0.22f);
            }
            if (impactGuarded)
            {
                CombatFeedback.PlaySurvivalResult(IsGuarding
                    ? NetworkSurvivalOutcome.Guarded
                    : NetworkSurvivalOutcome.Shielded, transform.position);
                CombatImpactFeedback.PlayerSurvival(IsGuarding
                    ? NetworkSurvivalOutcome.Guarded
                    : NetworkSurvivalOutcome.Shielded);
            }
            else
            {
                CombatFeedback.Play(CombatCue.Hit);
                CombatImpactFeedback.PlayerDamage(reduction);
            }
            if (IsDefeated) EnterDownedState();
        }

        /// <summary>
        /// Clamps the health supplied by the network. Optional feedback also breaks a revive. On
        /// going down, the ring is built and local bleedout counting is dropped; on rising, all
        /// downed data is cleared.
        /// </summary>
        public void ApplyAuthoritativeHealth(float value, bool showDamageFeedback)
        {
            bool wasDefeated = IsDefeated;
            Health = Mathf.Clamp(value, 0f, MaxHealth);
            if (showDamageFeedback)
            {
                if (IsReviving)
                {
                    CurrentReviveTarget?.BreakReviveChannel();
                    CurrentReviveTarget = null;
                    IsReviving = false;
                    visual?.SetReviveChannel(false, transform.position + transform.forward);
                    reviveInterruptedRemaining = 0.7f;
                }
                visual?.FlashDamage();
                CombatVfx.Impact(visual != null ? visual.HitVfxPosition : transform.position + Vector3.up,
                        new Color(1f, 0.25f, 0.4f), 0.5f);
                CombatFeedback.Play(CombatCue.Hit);
            }
            visual?.SetDowned(IsDefeated);
            if (!wasDefeated && IsDefeated)
            {
                localDownedLifecycle = false;
                BuildDownedReviveRing();
            }
            if (wasDefeated && !IsDefeated)
            {
                authoritativeDownedLifecycle = false;
                localDownedLifecycle = false;
                DownedReviveProgress = 0f;
                DownedTimeRemaining = 0f;
                DownedDuration = 0f;
                IsBeingRevived = false;
                ReleaseDownedReviveRing();
                CombatVfx.Ring(transform.position, Role.AccentColor, 1.8f, 0.3f);
            }
        }

        /// <summary>
        /// While alive, it only clears downed data. While down, it takes timing from the caller,
        /// and the lifecycle is authoritative only when duration is positive. IsBeingRevived is
        /// true whenever progress is above zero.
        /// </summary>
        public void ApplyAuthoritativeDownedState(float reviveProgress, float remaining, float duration)
        {
            if (!IsDefeated)
            {
                authoritativeDownedLifecycle = false;
                DownedReviveProgress = 0f;
                DownedTimeRemaining = 0f;
                DownedDuration = 0f;
                IsBeingRevived = false;
                return;
            }
            localDownedLifecycle = false;
            authoritativeDownedLifecycle = duration > 0f;
            DownedDuration = Mathf.Max(0f, duration);
            DownedTimeRemaining = Mathf.Clamp(remaining, 0f, DownedDuration);
            float previousProgress = DownedReviveProgress;
            DownedReviveProgress = Mathf.Clamp01(reviveProgress);
            IsBeingRevived = DownedReviveProgress > previousProgress + 0.0001f || DownedReviveProgress > 0f;
            if (downedReviveRingRoot == null) BuildDownedReviveRing();
            UpdateDownedReviveRing();
        }

        /// <summary>
        /// Overwrites the timers rather than taking the maximum. The revive-protection visual takes
        /// precedence over the guard visual.
        /// </summary>
        public void ApplyAuthoritativeDefense(float guardSeconds, float shieldSeconds,
                float reviveProtectionSeconds = 0f)
        {
            guardRemaining = Mathf.Max(0f, guardSeconds);
            partyShieldRemaining = Mathf.Max(0f, shieldSeconds);
            reviveProtectionRemaining = Mathf.Max(0f, reviveProtectionSeconds);
            if (reviveProtectionRemaining > 0f) visual?.ShowReviveProtection(reviveProtectionRemaining);
            else if (guardRemaining > 0f || partyShieldRemaining > 0f)
                visual?.ShowGuard(Mathf.Max(guardRemaining, partyShieldRemaining));
        }

        /// <summary>
        /// Presents an outcome decided elsewhere; presentationAge lets visuals start partway
        /// through. A dodge goes to RegisterPerfectDodge without the local heal. Hit strength
        /// scales by 20 here, not the 24 used in TakeDamage.
        /// </summary>
        public void PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome outcome, float appliedDamage,
                Vector3 hitSource, NetworkEnemyAction attackAction = NetworkEnemyAction.None,
                float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            if (outcome == NetworkSurvivalOutcome.Dodged)
            {
                RegisterPerfectDodge(hitSource, attackAction, false, presentationAge);
                return;
            }
            RecordSurvival(outcome, appliedDamage, attackAction, presentationAge);
            Vector3 resultPosition = visual != null ? visual.HitVfxPosition : transform.position + Vector3.up;
            if (outcome == NetworkSurvivalOutcome.ReviveProtected)
            {
                visual?.PresentReviveProtectionResult(reviveProtectionRemaining, presentationAge);
                CombatVfx.SurvivalResult(outcome, transform.position, resultPosition,
                        Role.AccentColor, presentationAge);
                CombatFeedback.PlayReviveProtectionResult(transform.position, presentationAge);
                return;
            }
            bool guarded = outcome == NetworkSurvivalOutcome.Guarded ||
                    outcome == NetworkSurvivalOutcome.Shielded;
            visual?.PlayHitReaction(hitSource, Mathf.Lerp(0.65f, 1.2f, Mathf.Clamp01(appliedDamage / 20f)),
                guarded, presentationAge);
            CombatVfx.SurvivalResult(outcome, transform.position, resultPosition,
                    Role.AccentColor, presentationAge);
            if (guarded)
            {
                CombatFeedback.PlaySurvivalResult(outcome, transform.position, presentationAge);
                CombatImpactFeedback.PlayerSurvival(outcome, presentationAge);
            }
            else
            {
                CombatFeedback.Play(CombatCue.Hit);
                CombatImpactFeedback.PlayerDamage(appliedDamage);
            }
        }

        /// <summary>
        /// Records every dodge but rewards only once per dash. Lumi keeps at least one combo stack,
        /// Bram gets 0.9 s of guard, and Nox gets the rune. A dodged boss retaliation with a local
        /// reward heals 3% of max health; 120 max gives 3.6.
        /// </summary>
        void RegisterPerfectDodge(Vector3 hitSource, NetworkEnemyAction attackAction = NetworkEnemyAction.None,
                bool applyLocalReward = false, float presentationAge = 0f)
        {
            RecordSurvival(NetworkSurvivalOutcome.Dodged, 0f, attackAction, presentationAge);
            if (perfectDodgeAwardedThisDash) return;
            perfectDodgeAwardedThisDash = true;
            PerfectDodges++;
            Color accent = Role != null ? Role.AccentColor : new Color(0.25f, 0.9f, 1f);
            Vector3 rewardMarker = visual != null ? visual.CenterVfxPosition : transform.position + Vector3.up;
            if (Role != null && Role.Id == HeroRoleId.Lumi)
            {
                lumiComboStacks = Mathf.Max(1, lumiComboStacks);
                MaxLumiCombo = Mathf.Max(MaxLumiCombo, lumiComboStacks);
                lumiComboTimer = lumiComboWindow;
                perfectDodgeRoleBonusRemaining = lumiComboWindow;
            }
            else if (Role != null && Role.Id == HeroRoleId.Bram)
            {
                guardRemaining = Mathf.Max(guardRemaining, 0.9f);
                perfectDodgeRoleBonusRemaining = 0.9f;
                visual?.ShowGuard(guardRemaining);
            }
            else if (Role != null && Role.Id == HeroRoleId.Nox) noxPerfectDodgeRune = true;
            CombatVfx.SurvivalResult(NetworkSurvivalOutcome.Dodged, transform.position, rewardMarker,
                    accent, presentationAge);
            if (Role != null) DashAfterimage.Spawn(transform.position, transform.rotation, Role, presentationAge);
            if (attackAction == NetworkEnemyAction.BossRetaliation && Role != null)
            {
                TrinityRetaliationDodges++;
                if (applyLocalReward) Health = Mathf.Min(MaxHealth, Health + MaxHealth * 0.03f);
                CombatFeedback.PresentTrinityRetaliationDodge(Role.Id, transform.position, true);
            }
            CombatFeedback.PlaySurvivalResult(NetworkSurvivalOutcome.Dodged, transform.position, presentationAge);
            CombatImpactFeedback.PlayerSurvival(NetworkSurvivalOutcome.Dodged, presentationAge);
        }

        public NetworkSurvivalOutcome LastSurvivalOutcome { get; private set; }
        public NetworkEnemyAction LastSurvivalAction { get; private set; }
        public float LastSurvivalDamage { get; private set; }
        public bool LastSurvivalHealthLossKnown { get; private set; }
        public float LastSurvivalHealthLoss { get; private set; }
        public float LastSurvivalPresentationAge { get; private set; }
        public int SurvivalHitReactionPresentations => visual != null ? visual.SurvivalHitReactionPresentations : 0;
        public int SurvivalHitReactionSeekApplications => visual != null ? visual.SurvivalHitReactionSeekApplications : 0;
        public int SurvivalHitReactionLateSkipped => visual != null ? visual.SurvivalHitReactionLateSkipped : 0;
        public int LastSurvivalSequence { get; private set; }
        /// <summary>
        /// Health loss counts as known when it is passed in, or for Dodged and ReviveProtected,
        /// where it is zero. The sequence rises on every call, so observers can detect repeated
        /// identical events.
        /// </summary>
        void RecordSurvival(NetworkSurvivalOutcome outcome, float appliedDamage,
                NetworkEnemyAction attackAction = NetworkEnemyAction.None,
                float presentationAge = 0f, float? healthLoss = null)
        {
            LastSurvivalOutcome = outcome;
            LastSurvivalAction = attackAction;
            LastSurvivalDamage = Mathf.Max(0f, appliedDamage);
            LastSurvivalHealthLossKnown = healthLoss.HasValue || outcome ==
                    NetworkSurvivalOutcome.Dodged || outcome == NetworkSurvivalOutcome.ReviveProtected;
            LastSurvivalHealthLoss = Mathf.Max(0f, healthLoss.GetValueOrDefault());
            LastSurvivalPresentationAge = Mathf.Max(0f, presentationAge);
            LastSurvivalSequence++;
            NormalExpeditionProbe.DevelopmentRecordRuneDash("survival-recorded", this, "", true);
        }

        /// <summary>
        /// Ignored unless downed, and when the run is over or complete. A full revive takes 3 s of
        /// channelling: dt = 1/60 adds about 0.0056, and Revive runs at 1.
        /// </summary>
        public void ChannelDownedRevive(float deltaTime)
        {
            if (!IsDefeated || (Game != null && (Game.IsRunOver || Game.IsRunComplete))) return;
            IsBeingRevived = true;
            lastDownedReviveChannelTime = Time.time;
            DownedReviveProgress = Mathf.Clamp01(DownedReviveProgress + deltaTime / 3f);
            UpdateDownedReviveRing();
            if (DownedReviveProgress >= 1f) Revive();
        }

        /// <summary>
        /// Acts only if a channel happened within the last 0.12 s, and takes 0.14 off the progress.
        /// </summary>
        public void BreakDownedReviveChannel()
        {
            if (!IsDefeated || Time.time - lastDownedReviveChannelTime > 0.12f) return;
            IsBeingRevived = false;
            lastDownedReviveChannelTime = -10f;
            DownedReviveProgress = Mathf.Max(0f, DownedReviveProgress - 0.14f);
            UpdateDownedReviveRing();
            CombatVfx.Ring(transform.position, new Color(1f, 0.22f, 0.42f), 1.1f, 0.14f);
        }

        /// <summary>
        /// Restores 55% health with 1 s of guard and 0.7 s of revive protection, clears all downed
        /// data and removes the ring.
        /// </summary>
        public void Revive()
        {
            if (!IsDefeated || (Game != null && (Game.IsRunOver || Game.IsRunComplete))) return;
            ClearTransientInput();
            Health = MaxHealth * 0.55f;
            guardRemaining = 1f;
            DownedReviveProgress = 0f;
            DownedTimeRemaining = 0f;
            DownedDuration = 0f;
            IsBeingRevived = false;
            localDownedLifecycle = false;
            authoritativeDownedLifecycle = false;
            lastDownedReviveChannelTime = -10f;
            visual?.SetDowned(false);
            visual?.ShowGuard(1f);
            ReleaseDownedReviveRing();
            reviveProtectionRemaining = 0.7f;
            visual?.ShowReviveProtection(reviveProtectionRemaining);
            Game?.PlayerRevived();
            CombatVfx.Ring(transform.position, Role.AccentColor, 1.8f, 0.3f);
            CombatVfx.Burst(transform.position, Role.AccentColor, 7, 1.5f, 0.22f);
        }

        /// <summary>
        /// Ends any rescue in progress and resets revive progress while leaving the hero downed.
        /// </summary>
        internal void StopRescueForRunResult()
        {
            ClearTransientInput();
            IsBeingRevived = false;
            DownedReviveProgress = 0f;
            lastDownedReviveChannelTime = -10f;
            UpdateDownedReviveRing();
        }

        /// <summary>
        /// Clears every action in flight and sets the bleedout from the run's difficulty, falling
        /// back to Standard without a game. It then marks the lifecycle as locally counted, builds
        /// the ring and notifies the game.
        /// </summary>
        void EnterDownedState()
        {
            ClearTransientInput();
            attackWindup = attackRecoveryRemaining = attackStepRemaining = attackStepTimeRemaining = 0f;
            dashTravelRemaining = 0f;
            skillWindupRemaining = skillRecoveryRemaining = 0f;
            pendingAttackTarget = null;
            CurrentTarget = null;
            IsReviving = false;
            CurrentReviveTarget = null;
            DownedReviveProgress = 0f;
            DownedDuration = DownedDurationFor(Game != null ? Game.DifficultyId : ExpeditionDifficultyId.Standard);
            DownedTimeRemaining = DownedDuration;
            IsBeingRevived = false;
            localDownedLifecycle = true;
            lastDownedReviveChannelTime = -10f;
            visual?.CancelAttackPlant();
            visual?.CancelSkillPresentation();
            visual?.SetMovement(0f);
            visual?.SetDowned(true);
            BuildDownedReviveRing();
            CombatVfx.Ring(transform.position, new Color(1f, 0.18f, 0.36f), 1.3f, 0.25f);
            Game?.PlayerDowned();
        }

        /// <summary>
        /// Called by Update on every frame while defeated. A local bleedout that reaches zero
        /// notifies the game and returns. Without authoritative timing, progress decays at 0.04 per
        /// second once no channel has arrived for 0.09 s, so 0.5 takes 12.5 s to reach zero.
        /// </summary>
        void UpdateDownedState()
        {
            visual?.SetMovement(0f);
            visual?.SetDowned(true);
            if (downedReviveRingRoot == null) BuildDownedReviveRing();
            if (localDownedLifecycle)
            {
                DownedTimeRemaining = Mathf.Max(0f, DownedTimeRemaining - Time.deltaTime);
                if (DownedTimeRemaining <= 0f)
                {
                    IsBeingRevived = false;
                    Game?.PlayerBleedoutExpired();
                    UpdateDownedReviveRing();
                    return;
                }
            }
            if (!authoritativeDownedLifecycle)
            {
                if (Time.time - lastDownedReviveChannelTime > 0.09f)
                {
                    IsBeingRevived = false;
                    DownedReviveProgress = Mathf.MoveTowards(DownedReviveProgress, 0f, Time.deltaTime * 0.04f);
                }
            }
            UpdateDownedReviveRing();
        }

        /// <summary>
        /// Story allows 16 s, Ascendant 10 s, and every other difficulty 13 s.
        /// </summary>
        public static float DownedDurationFor(ExpeditionDifficultyId difficulty) => difficulty switch
        {
            ExpeditionDifficultyId.Story => 16f,
            ExpeditionDifficultyId.Ascendant => 10f,
            _ => 13f
        };

        /// <summary>
        /// Acts only on a locally counted bleedout, clamping the value to the duration.
        /// </summary>
        public void DevelopmentSetDownedTimeRemaining(float seconds)
        {
            if (IsDefeated && localDownedLifecycle)
                DownedTimeRemaining = Mathf.Clamp(seconds, 0f,
                        Mathf.Max(0.01f, DownedDuration));
        }

        /// <summary>
        /// Builds the ring only if none exists. It makes 18 bleedout segments at radius 2.6, the
        /// same reach revivers use, and 12 progress segments at radius 1.25 that start hidden.
        /// </summary>
        void BuildDownedReviveRing()
        {
            if (downedReviveRingRoot != null) return;
            downedReviveRingRoot = new GameObject("3D Player Revive Interaction Ring");
            downedReviveRingRoot.transform.SetParent(transform, false);
            downedBleedoutSegments = new GameObject[18];
            for (int index = 0; index < downedBleedoutSegments.Length; index++)
                downedBleedoutSegments[index] = CreateDownedReviveSegment(index,
                        downedBleedoutSegments.Length, 2.6f, new Color(1f, 0.22f, 0.38f));
            downedReviveSegments = new GameObject[12];
            for (int index = 0; index < downedReviveSegments.Length; index++)
            {
                downedReviveSegments[index] = CreateDownedReviveSegment(index, downedReviveSegments.Length,
                        1.25f, Role.AccentColor);
                downedReviveSegments[index].SetActive(false);
            }
        }

        /// <summary>
        /// Places each segment at equal angular steps around the hero, 0.94 below its origin, and
        /// turns it along the circle. Its collider is removed so it takes no part in collisions.
        /// The name and size are chosen by whether the radius exceeds 2.
        /// </summary>
        GameObject CreateDownedReviveSegment(int index, int count, float radius, Color color)
        {
            float angle = index * Mathf.PI * 2f / count;
            GameObject segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
            segment.name = radius > 2f ? "Player Revive Range" : "Player Revive Progress";
            segment.transform.SetParent(downedReviveRingRoot.transform, false);
            segment.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, -0.94f, Mathf.Sin(angle) * radius);
            segment.transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            segment.transform.localScale = radius > 2f
                    ? new Vector3(0.34f, 0.035f, 0.08f)
                    : new Vector3(0.28f, 0.055f, 0.12f);
            Collider collider = segment.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            RuntimeMaterials.ApplyTint(segment.GetComponent<Renderer>(), color);
            return segment;
        }

        /// <summary>
        /// Spins the ring at 12 degrees per second. A local bleedout shows ceil(fraction × 18)
        /// segments, so half time left shows 9; otherwise all 18 stay lit. Revive progress shows
        /// ceil(progress × 12), so 0.3 shows 4.
        /// </summary>
        void UpdateDownedReviveRing()
        {
            if (downedReviveRingRoot == null || downedReviveSegments == null) return;
            downedReviveRingRoot.transform.Rotate(0f, 12f * Time.deltaTime, 0f);
            if (downedBleedoutSegments != null)
            {
                int activeBleedoutSegments = localDownedLifecycle
                        ? Mathf.CeilToInt(DownedTimeFraction * downedBleedoutSegments.Length)
                        : downedBleedoutSegments.Length;
                for (int index = 0; index < downedBleedoutSegments.Length; index++)
                    downedBleedoutSegments[index].SetActive(index < activeBleedoutSegments);
            }
            int activeSegments = Mathf.CeilToInt(DownedReviveProgress * downedReviveSegments.Length);
            for (int index = 0; index < downedReviveSegments.Length; index++)
                downedReviveSegments[index].SetActive(index < activeSegments);
        }

        void ReleaseDownedReviveRing()
        {
            if (downedReviveRingRoot != null) Destroy(downedReviveRingRoot);
            downedReviveRingRoot = null;
            downedReviveSegments = null;
            downedBleedoutSegments = null;
        }

        /// <summary>
        /// Forwards to a server-owned player when one exists. Otherwise it heals a 0–1 fraction of
        /// max health, and not at all while downed.
        /// </summary>
        public void RestoreHealth(float fraction)
        {
            CoopNetworkPlayer player = CoopNetworkPlayer.ActivePlayers.FirstOrDefault(player =>
                    player != null && player.IsOwner && player.IsServer);
            if (player != null) player.ApplyServerHealing(fraction);
            else if (!IsDefeated) Health = Mathf.Min(MaxHealth, Health + MaxHealth * Mathf.Clamp01(fraction));
        }

        /// <summary>
        /// Returns every timer, bonus, blessing, counter and input to its starting value. It places
        /// the hero at (0, 1, 0) facing forward, then Configure recomputes stats from the defaults.
        /// </summary>
        public void ResetRun(HeroRoleDefinition role)
        {
            ReleaseDownedReviveRing();
            DownedReviveProgress = 0f;
            DownedTimeRemaining = 0f;
            DownedDuration = 0f;
            IsBeingRevived = false;
            localDownedLifecycle = false;
            authoritativeDownedLifecycle = false;
            lastDownedReviveChannelTime = -10f;
            attackCooldown = 0f;
            attackWindup = 0f;
            attackRecoveryRemaining = 0f;
            attackBufferRemaining = 0f;
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            pendingAttackTarget = null;
            CurrentTarget = null;
            CurrentReviveTarget = null;
            IsReviving = false;
            aimDirection = Vector3.forward;
            skillAimDirection = Vector3.forward;
            dashCooldown = 0f;
            dashBufferRemaining = 0f;
            dashTravelRemaining = 0f;
            dashInvulnerabilityRemaining = 0f;
            skillCooldown = 0f;
            skillWindupRemaining = 0f;
            skillRecoveryRemaining = 0f;
            guardRemaining = 0f;
            partyShieldRemaining = 0f;
            reviveProtectionRemaining = 0f;
            lumiComboTimer = 0f;
            reviveInterruptedRemaining = 0f;
            perfectDodgeRoleBonusRemaining = 0f;
            lumiComboStacks = 0;
            blessingStacks.Clear();
            powerMultiplier = 1f;
            moveBonus = 0f;
            vitalityBonus = 0f;
            globalDashCooldownMultiplier = 1f;
            globalSkillCooldownMultiplier = 1f;
            lumiComboBonus = 0.15f;
            lumiComboWindow = 1.15f;
            lumiDashCooldownMultiplier = 1f;
            lumiSkillDamageMultiplier = 1f;
            bramGuardDuration = 2.25f;
            bramGuardDamageMultiplier = 0.35f;
            bramKnockbackMultiplier = 1f;
            bramPartyShieldDurationBonus = 0f;
            noxProjectileDamageMultiplier = 2.2f;
            noxProjectileSpeed = 13f;
            noxRangeBonus = 0f;
            noxSkillProjectileCount = 1;
            noxPerfectDodgeRune = false;
            virtualMove = Vector2.zero;
            virtualAttackQueued = virtualDashQueued = virtualSkillQueued = false;
            virtualReviveHeld = false;
            virtualFocusQueued = virtualRallyQueued = virtualDangerQueued = false;
            ShowUpgradeChoices = false;
            AttacksUsed = DashesUsed = SkillsUsed = 0;
            PerfectDodges = 0;
            TrinityRetaliationDodges = 0;
            MaxLumiCombo = 0;
            DamageTaken = 0f;
            perfectDodgeAwardedThisDash = false;
            transform.position = new Vector3(0f, 1f, 0f);
            transform.rotation = Quaternion.identity;
            Configure(role);
        }

        /// <summary>
        /// Returns 0 for a blessing that has no stacks.
        /// </summary>
        public int GetBlessingStacks(BlessingId id) => blessingStacks.TryGetValue(id, out int stacks) ? stacks : 0;

        /// <summary>
        /// Ignores a null blessing, one incompatible with the current role, or one already at max
        /// stacks. Otherwise it adds one stack and applies that stack with feedback.
        /// </summary>
        public void ApplyBlessing(BlessingDefinition blessing)
        {
            if (blessing == null || !blessing.IsCompatible(Role.Id)) return;
            int stacks = GetBlessingStacks(blessing.Id);
            if (stacks >= blessing.MaxStacks) return;
            blessingStacks[blessing.Id] = stacks + 1;
            ApplyBlessingEffect(blessing, true);
        }

        /// <summary>
        /// Resets the run, then replays each saved stack without feedback, with counts clamped to 0
        /// through MaxStacks. Health is clamped to at least 1 so the hero comes back up. Damage and
        /// MoveSpeed are recomputed from the replayed bonuses.
        /// </summary>
        public void RestoreCheckpoint(HeroRoleDefinition role, CheckpointBlessing[] savedBlessings, float savedHealth)
        {
            ResetRun(role);
            if (savedBlessings != null)
                foreach (CheckpointBlessing saved in savedBlessings)
                {
                    // Saved ids are cast to BlessingId, and ids the catalog cannot resolve are
                    // skipped.
                    BlessingDefinition blessing = saved == null ? null : BlessingCatalog.Get((BlessingId)saved.id);
                    if (blessing==null) continue;
                    int stacks=Mathf.Clamp(saved.stacks,0,blessing.MaxStacks);
                    blessingStacks[blessing.Id]=stacks;
                    for(int index=0;index<stacks;index++)ApplyBlessingEffect(blessing,false);
                }
            // This overwrites the health VitalWeave added during replay.
            Health = Mathf.Clamp(savedHealth, 1f, MaxHealth);
            Damage = Role.BaseDamage * powerMultiplier;
            MoveSpeed = Role.MoveSpeed + moveBonus;
        }
        /// <summary>
        /// Enters a fresh downed state, which also notifies the game, then overrides the timer and
        /// progress. The 0.01 floor keeps the restored bleedout from being already expired.
        /// </summary>
        public void RestoreCheckpointDowned(float remainingSeconds, float reviveProgress)
        {
            Health = 0f;EnterDownedState();
            DownedTimeRemaining=Mathf.Clamp(remainingSeconds,0.01f,DownedDuration);
            DownedReviveProgress=Mathf.Clamp01(reviveProgress);UpdateDownedReviveRing();
        }
        /// <summary>
        /// Applies one stack. Most effects add or multiply, so stacks compound. Fortify subtracts
        /// 0.08 down to a floor of 0.12: 0.35, 0.27, 0.19, then 0.12. VoidScript sets three
        /// projectiles however many stacks there are. Damage and MoveSpeed are refreshed after
        /// every case.
        /// </summary>
        void ApplyBlessingEffect(BlessingDefinition blessing, bool showFeedback)
        {
            switch (blessing.Id)
            {
                case BlessingId.RiftEdge:
                    powerMultiplier *= 1.2f;
                    break;
                case BlessingId.Windstep:
                    moveBonus += 0.8f;
                    globalDashCooldownMultiplier *= 0.92f;
                    break;
                case BlessingId.VitalWeave:
                    // A downed hero keeps zero health, so the blessing does not lift it out of the
                    // downed state.
                    bool restoredDowned = IsDowned;
                    vitalityBonus += 25f;
                    if (!restoredDowned) Health += 25f;
                    break;
                case BlessingId.ResonantCore:
                    globalSkillCooldownMultiplier *= 0.85f;
                    break;
                case BlessingId.TwinEdge:
                    lumiComboBonus += 0.08f;
                    break;
                case BlessingId.MoonVeil:
                    lumiComboWindow += 0.35f;
                    break;
                case BlessingId.RiftStep:
                    lumiDashCooldownMultiplier *= 0.86f;
                    break;
                case BlessingId.MoonfallCrown:
                    lumiSkillDamageMultiplier *= 1.3f;
                    break;
                case BlessingId.ShieldBash:
                    bramKnockbackMultiplier += 0.35f;
                    break;
                case BlessingId.IronMarch:
                    bramGuardDuration += 0.5f;
                    break;
                case BlessingId.Fortify:
                    bramGuardDamageMultiplier = Mathf.Max(0.12f, bramGuardDamageMultiplier - 0.08f);
                    break;
                case BlessingId.AegisCovenant:
                    bramPartyShieldDurationBonus += 1.2f;
                    break;
                case BlessingId.RuneFocus:
                    noxProjectileDamageMultiplier += 0.3f;
                    break;
                case BlessingId.PhaseWalk:
                    noxProjectileSpeed += 3f;
                    break;
                case BlessingId.ManaVeil:
                    noxRangeBonus += 1.5f;
                    break;
                case BlessingId.VoidScript:
                    noxSkillProjectileCount = 3;
                    break;
            }
            Damage = Role.BaseDamage * powerMultiplier;
            MoveSpeed = Role.MoveSpeed + moveBonus;
            if (showFeedback)
            {
                // Epic blessings get a wider ring and more burst particles.
                CombatVfx.Ring(transform.position, blessing.RarityColor,
                    blessing.Rarity == BlessingRarity.Epic ? 3f : 2.1f, 0.35f);
                CombatVfx.Burst(transform.position, blessing.RarityColor,
                    blessing.Rarity == BlessingRarity.Epic ? 9 : 6, 1.8f, 0.22f);
            }
        }
    }
}
