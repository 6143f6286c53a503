/*
 * Holds an enemy's combat state and tuning constants, and exposes read-only views that choose
 * between local authoritative values and values replicated by the networked enemy when running as
 * a spawned non-server client. It also carries development probes. The natural rune trace works in
 * a fixed order: DevelopmentBeginNaturalRunePlan clears the recorded lanes and bumps a revision,
 * DevelopmentObserveNaturalRuneLane records and logs each planned lane, and
 * DevelopmentTraceNaturalRuneLaneRelease matches a released rune back to its lane to log whether
 * its finite path crosses the planned and the current target centres. Static per-action cost
 * tables can be cleared and then summarised per boss action.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class EnemyAgent : MonoBehaviour
    {
        private bool developmentImmediateRuneRelease;
        private BossRuneVolleyPlan developmentPreparedRunePlan;
        private bool developmentPreparedRuneWindup;
        /// <summary>
        /// Static, so one counter is shared by every enemy instance rather than kept per enemy.
        /// </summary>
        private static int developmentNaturalRuneReleaseSequence;
        private double developmentFissureBeginTime;
        private int developmentNaturalRunePlanRevision;
        private string developmentNaturalRunePlanKind = string.Empty;
        /// <summary>
        /// Recomputed on every read: it is true only inside the ManualPlayReview scope, with both
        /// command-line flags present, and while no network session is running. A null Active
        /// launcher counts as not running.
        /// </summary>
        internal static bool DevelopmentNaturalRuneTraceEnabled
        {
            get
            {
                return DevelopmentStorageScope.ManualPlayReview
                    && Array.IndexOf(
                        Environment.GetCommandLineArgs(),
                        "-ascentNormalExpeditionProbe") >= 0
                    && Array.IndexOf(
                        Environment.GetCommandLineArgs(),
                        "-ascentNaturalRuneOriginTrace") >= 0
                    && !(NetworkSessionLauncher.Active?.IsRunning ?? false);
            }
        }
        /// <summary>
        /// Lets an outside observer match logged lanes and releases to the plan they came from,
        /// since each begin increments it.
        /// </summary>
        internal int DevelopmentNaturalRunePlanRevision => developmentNaturalRunePlanRevision;

        /// <summary>
        /// Does nothing when tracing is off, so the lane list and revision stay untouched in normal
        /// play. Clearing before the revision bump means a later release can only match lanes from
        /// the latest plan.
        /// </summary>
        private void DevelopmentBeginNaturalRunePlan(string kind)
        {
            if (!DevelopmentNaturalRuneTraceEnabled)
            {
                return;
            }
            developmentNaturalRuneLanes.Clear();
            developmentNaturalRunePlanRevision++;
            developmentNaturalRunePlanKind = kind;
        }

        /// <summary>
        /// Stores the lane with the current frame and the enemy root as its origin. The handoff
        /// flag is only logged, not stored. Nothing here changes aim; the log reads the locked aim
        /// for this slot only when the launch plan has more than slot entries, and otherwise prints
        /// zero.
        /// </summary>
        private void DevelopmentObserveNaturalRuneLane(
            int slot,
            Vector3 direction,
            Transform target,
            Vector3 point,
            bool pressure,
            bool handoff)
        {
            if (!DevelopmentNaturalRuneTraceEnabled)
            {
                return;
            }
            developmentNaturalRuneLanes.Add(
                new DevelopmentNaturalRuneLane
                {
                    Slot = slot,
                    Frame = Time.frameCount,
                    Direction = direction,
                    Target = target,
                    Point = point,
                    Origin = transform.position,
                    Pressure = pressure
                });
            Debug.Log(
                $"[NaturalRuneLanePlan] pid={Process.GetCurrentProcess().Id} " +
                $"frame={Time.frameCount} enemy={GetInstanceID()} " +
                $"revision={developmentNaturalRunePlanRevision} kind={developmentNaturalRunePlanKind} " +
                $"phase={BossPhase} slot={slot} pressure={pressure} handoff={handoff} " +
                $"actor={(target != null ? target.GetInstanceID() : 0)} targetExists={target != null} " +
                $"point={point:F6} root={transform.position:F6} direction={direction:F6} " +
                $"lockedAim={(bossFissureLaunchPlan.Count > slot ? bossFissureLaunchPlan.GetAimPoint(slot) : Vector3.zero):F6} " +
                $"readOnly=True aimChanged={bossFissureLaunchPlan.Count > 0}");
        }

        /// <summary>
        /// Finds the first recorded lane whose slot equals developmentNaturalRuneReleaseSlot and
        /// whose direction equals the warning direction under Unity's approximate vector equality.
        /// The match happens only while the current action is FissureVolley. It logs that lane and
        /// returns; when nothing matches, a short planObserved=False line is logged instead.
        /// </summary>
        private void DevelopmentTraceNaturalRuneLaneRelease(
            int release,
            Vector3 warningDirection,
            Vector3 direction,
            Vector3 origin,
            float speed,
            float lifetime,
            bool lockedAim,
            Vector3 aimPoint)
        {
            foreach (var lane in developmentNaturalRuneLanes)
            {
                // The boss action test does not depend on the lane, so outside FissureVolley every
                // lane is skipped and the fallback line is logged.
                if (bossAction != BossAction.FissureVolley
                    || lane.Slot != developmentNaturalRuneReleaseSlot
                    || lane.Direction != warningDirection)
                {
                    continue;
                }

                var hasTarget = lane.Target != null;
                var currentTarget = hasTarget ? lane.Target.position : Vector3.zero;
                // End of the straight flight path. For example, speed 12 and lifetime 0.5 put it 6
                // units along the normalized direction from the origin.
                var travel = origin + direction.normalized * speed * lifetime;
                // Both centres are lifted 0.45 above the ground point before the 0.85-radius
                // segment test, as the log's centerDerived flag records.
                var plannedCenter = lane.Point + Vector3.up * 0.45f;
                var currentCenter = currentTarget + Vector3.up * 0.45f;
                // Pressure lanes and lanes without a target skip the geometry call and log false.
                // Only the hit result is used; the progress output is discarded.
                var plannedFinite = !lane.Pressure && hasTarget
                    && HostileAttackGeometry.SegmentHitProgress(
                        origin,
                        travel,
                        plannedCenter,
                        0.85f,
                        out _);
                // Same test against where the target stands now. Comparing it with the planned
                // result shows whether target movement since planning carried it off the segment.
                // Movement is logged as -1 when there is no target.
                var currentFinite = !lane.Pressure && hasTarget
                    && HostileAttackGeometry.SegmentHitProgress(
                        origin,
                        travel,
                        currentCenter,
                        0.85f,
                        out _);
                Debug.Log(
                    $"[NaturalRuneLaneRelease] pid={Process.GetCurrentProcess().Id} " +
                    $"frame={Time.frameCount} enemy={GetInstanceID()} release={release} " +
                    $"revision={developmentNaturalRunePlanRevision} kind={developmentNaturalRunePlanKind} " +
                    $"planObserved=True planFrame={lane.Frame} slot={lane.Slot} pressure={lane.Pressure} " +
                    $"actor={(hasTarget ? lane.Target.GetInstanceID() : 0)} targetExists={hasTarget} " +
                    $"plannedPoint={lane.Point:F6} currentPoint={currentTarget:F6} " +
                    $"plannedRoot={lane.Origin:F6} warningDirection={warningDirection:F6} direction={direction:F6} " +
                    $"lockedAim={aimPoint:F6} origin={origin:F6} plannedCenter={plannedCenter:F6} currentCenter={currentCenter:F6} " +
                    $"movement={(hasTarget ? Vector3.Distance(lane.Point, currentTarget) : -1f):R} " +
                    $"plannedFiniteIntersects={plannedFinite} currentFiniteIntersects={currentFinite} " +
                    "radius=0.85 centerDerived=True actualCollision=False readOnly=True " +
                    $"aimChanged={lockedAim}");
                return;
            }
            Debug.Log(
                $"[NaturalRuneLaneRelease] pid={Process.GetCurrentProcess().Id} " +
                $"frame={Time.frameCount} enemy={GetInstanceID()} release={release} " +
                $"planObserved=False readOnly=True aimChanged={lockedAim}");
        }

        /// <summary>
        /// Clears every slot of both static tables, including index 0, which the log method never
        /// prints.
        /// </summary>
        internal static void DevelopmentResetBossActionCosts()
        {
            Array.Clear(BeginBossCosts, 0, BeginBossCosts.Length);
            Array.Clear(ResolveBossCosts, 0, ResolveBossCosts.Length);
        }

        /// <summary>
        /// Starts at index 1 and casts the index to BossAction so the log shows the action name. It
        /// reads ResolveBossCosts at the same index, so that table must be at least as long as
        /// BeginBossCosts. Actions with neither begin nor resolve samples are skipped.
        /// </summary>
        internal static void DevelopmentLogBossActionCosts(string scenario)
        {
            for (var index = 1; index < BeginBossCosts.Length; index++)
            {
                var begin = BeginBossCosts[index];
                var resolve = ResolveBossCosts[index];
                if (begin.Count == 0 && resolve.Count == 0)
                {
                    continue;
                }
                Debug.Log(
                    $"[DesktopBossActionCost] scenario={scenario} " +
                    $"action={(BossAction)index} beginCount={begin.Count} " +
                    $"beginFirst={begin.FirstMs:0.00}ms beginLast={begin.LastMs:0.00}ms " +
                    $"beginMax={begin.MaximumMs:0.00}ms " +
                    $"firstCreated={begin.FirstTelegraphs}/{begin.FirstSafeLanes}/" +
                    $"{begin.FirstTargets}/{begin.FirstProjectiles} " +
                    $"lastCreated={begin.LastTelegraphs}/{begin.LastSafeLanes}/" +
                    $"{begin.LastTargets}/{begin.LastProjectiles} " +
                    $"resolveCount={resolve.Count} resolveFirst={resolve.FirstMs:0.00}ms " +
                    $"resolveLast={resolve.LastMs:0.00}ms resolveMax={resolve.MaximumMs:0.00}ms " +
                    $"resolveFirstCreatedProjectiles={resolve.FirstProjectiles} " +
                    $"resolveLastCreatedProjectiles={resolve.LastProjectiles} " +
                    "createdOrder=telegraph/safeLane/target/projectile " +
                    "clock=Stopwatch nested-not-additive");
            }
        }

        public bool DevelopmentNaturalAiTimingStarted { get; private set; }

        public int DevelopmentNaturalAiTimingStartFrame { get; private set; }

        public float DevelopmentNaturalAiTimingStartDelta { get; private set; }

        /// <summary>
        /// Uses realtimeSinceStartup, so the elapsed time ignores time scale and pauses.
        /// </summary>
        public float DevelopmentTimingProbeElapsed
            => Time.realtimeSinceStartup - developmentActionStartedAt;

        public bool DevelopmentTimingImpactObserved
            => developmentAnimationImpactObserved || developmentAuthorityImpactObserved;

        /// <summary>
        /// Returns -1 as a sentinel until the animation impact has been seen; the authority variant
        /// below works the same way.
        /// </summary>
        public float DevelopmentAnimationImpactElapsed
            => developmentAnimationImpactObserved
                ? developmentAnimationImpactAt - developmentActionStartedAt
                : -1f;

        public float DevelopmentAuthorityImpactElapsed
            => developmentAuthorityImpactObserved
                ? developmentAuthorityImpactAt - developmentActionStartedAt
                : -1f;

        public bool DevelopmentTimingProbeComplete
            => developmentAnimationImpactObserved
                && developmentAuthorityImpactObserved;

        /// <summary>
        /// Stays infinite until both impacts are observed, so any threshold comparison fails before
        /// the probe is complete. For example, impacts at 2.10 and 2.05 give 0.05.
        /// </summary>
        public float DevelopmentAnimationAuthorityDelta
            => DevelopmentTimingProbeComplete
                ? Mathf.Abs(
                    developmentAnimationImpactAt
                    - developmentAuthorityImpactAt)
                : Mathf.Infinity;

        public Vector3 DevelopmentLastAttackOrigin { get; private set; }

        public Vector3 DevelopmentLastAttackOriginLocal { get; private set; }

        public float DevelopmentLastAttackRootDistance { get; private set; }

        public int DevelopmentAttackOriginSamples { get; private set; }

        internal bool DevelopmentContactCandidateObserved { get; private set; }
        internal Vector3 DevelopmentContactCandidatePosition { get; private set; }
        internal float DevelopmentContactCandidateSocketDistance { get; private set; }

        public float DevelopmentRuneReleaseAxisError { get; private set; }

        public float DevelopmentBossResidualHazardRemaining
            => bossResidualHazardRemaining;

        public int DevelopmentBossActionSequence
            => developmentBossActionSequence;

        public int DevelopmentBossFissureTargetHandoffs { get; private set; }

        public float DevelopmentBossActionWindup => bossActionWindup;

        /// <summary>
        /// The ternary's condition is the whole &amp;&amp; expression. From phase 3 on, with volley
        /// targets present, it checks list membership; otherwise it compares against the single
        /// fissure target.
        /// </summary>
        public bool DevelopmentBossFissureContainsTarget(Transform target)
            => BossPhase >= 3 && bossFissureVolleyTargets.Count > 0
                ? bossFissureVolleyTargets.Contains(target)
                : bossFissureTarget == target;

        /// <summary>
        /// Locates the lane's telegraph by instance id, and that index selects the matching
        /// direction and volley target. planIndex is reported even when the method returns false,
        /// but actor is set only when a target exists at that index.
        /// </summary>
        public bool DevelopmentBossRuneLaneOwnerReady(
            BossRuneLaneSnapshot lane,
            out int actor,
            out int planIndex)
        {
            actor = 0;
            planIndex = -1;
            for (var index = 0; index < bossTelegraphs.Count; index++)
            {
                if (bossTelegraphs[index] != null
                    && bossTelegraphs[index].GetInstanceID()
                        == lane.DevelopmentMarkerId)
                {
                    planIndex = index;
                    break;
                }
            }
            // Rejects lanes before phase 3, outside a FissureVolley, with no matching telegraph,
            // or with an index past the recorded directions.
            if (BossPhase < 3
                || bossAction != BossAction.FissureVolley
                || planIndex < 0
                || planIndex >= fissureDirections.Count)
            {
                return false;
            }
            var hasTarget = planIndex < bossFissureVolleyTargets.Count;
            // A squared-distance limit of 0.000001 means the lane origin must lie within 0.001
            // units of the enemy root. The same tolerance applies to the direction check.
            var pinnedOrigin = (lane.Origin - transform.position)
                .sqrMagnitude < .000001f;
            var pressureRune = pinnedOrigin
                && (lane.Direction - fissureDirections[planIndex]).sqrMagnitude
                    < .000001f;
            // An index past the target list marks an untargeted slot, which is only valid as a
            // Pressure lane.
            if (!hasTarget)
            {
                return pressureRune
                    && lane.Kind == BossRuneLaneKind.Pressure;
            }
            var target = bossFissureVolleyTargets[planIndex];
            actor = target != null ? target.GetInstanceID() : 0;
            // A targeted lane needs the Target kind, a live target whose role matches,
            // availability, and an indicator that is currently targeting it.
            return pressureRune
                && lane.Kind == BossRuneLaneKind.Target
                && target != null
                && lane.Role == ResolveBossFissureTargetRole(target)
                && IsBossFissureTargetAvailable(target)
                && BossFissureTargetIndicator.IsTargeting(target);
        }

        public int DevelopmentBossRuneFallbackPressureConversions
        { get; private set; }

        public int DevelopmentPrismSweepRaysResolved { get; private set; }

        public int DevelopmentPlayerSweepRaySamples { get; private set; }

        public int DevelopmentPlayerSweepRayHits { get; private set; }

        public int DevelopmentPrismCageWallsResolved { get; private set; }

        public int DevelopmentPrismSweepRescueActor { get; private set; }

        public int DevelopmentPrismSweepRescueImpactFrame { get; private set; }

        public int DevelopmentPrismSweepRescueRayHits { get; private set; }

        public float DevelopmentPrismSweepRescueClearance { get; private set; }

        public float DevelopmentPrismSweepRescueFiniteClearance
        { get; private set; }

        public int DevelopmentPrismCageRescueActor { get; private set; }

        public int DevelopmentPrismCageRescueImpactFrame { get; private set; }

        public int DevelopmentPrismCageRescueWallHits { get; private set; }

        public float DevelopmentPrismCageRescueClearance { get; private set; }

        public int DevelopmentBossFissureRaysResolved { get; private set; }

        public int DevelopmentBossFissureVolleySequence => bossFissureVolleySequence;

        public int DevelopmentBossPatternFairnessDeferrals { get; private set; }

        public int DevelopmentBossPatternRepeatSubstitutions { get; private set; }

        public int DevelopmentBossPartyRecoveryDeferrals { get; private set; }

        public int DevelopmentBossPartyRecoverySubstitutions { get; private set; }

        public float DevelopmentBossRecoveryResumeGraceRemaining
            => bossRecoveryResumeGraceRemaining;

        public float DevelopmentBossRecoveryMigrationHoldRemaining
            => bossRecoveryMigrationHoldRemaining;

        public bool DevelopmentBossRecoveryPacingActive
            => partyRecoveryPresentationActive;

        public bool DevelopmentBossRecoveryBlocked
            => IsBossPartyRecoveryActive()
                || bossRecoveryResumeGraceRemaining > 0f;

        public NetworkEnemyAction DevelopmentBossAction
            => ToNetworkBossAction(bossAction);

        public NetworkEnemyAction DevelopmentQueuedBossRuneFollowUp
            => ToNetworkBossAction(queuedBossRuneFollowUp);

        public int DevelopmentQueuedBossRuneFollowUpVolleySequence
            => queuedBossRuneFollowUpVolleySequence;

        public bool DevelopmentTrinityRetaliationPending
            => trinityRetaliationPending;

        public Transform DevelopmentCombatTarget => combatTarget;

        /// <summary>
        /// Drops all forced overrides and their timer first, so no earlier forced target remains
        /// when RefreshCombatTarget runs.
        /// </summary>
        public void DevelopmentRefreshCombatTarget()
        {
            forcedTarget = null;
            forcedCompanion = null;
            forcedNetworkPlayer = null;
            forcedTargetRemaining = 0f;
            RefreshCombatTarget();
        }

        /// <summary>
        /// Also counts as targeting when the player is the local owner and the combat target is the
        /// local game player's transform.
        /// </summary>
        public bool DevelopmentTargetsNetworkPlayer(
            CoopNetworkPlayer player)
            => player != null && (combatTarget == player.transform
                || player.IsOwner && combatTarget == Game?.Player?.transform);

        public const float TrinityBreakHealingFraction = .03f;
        public const float TrinityBreakNextPatternDelay = .65f;
        public const float TrinityBreakMinimumReactionWindow = 1.3f;
        public const float TrinityRetaliationRadius = 6.4f;
        public const float TrinityRetaliationDamage = 20f;
        public const float RiftWardenSweepLength = 8.8f;
        public const float RiftWardenSweepHalfWidth = .58f;
        public const float RiftWardenSweepInnerRadius = 1.35f;
        /// <summary>
        /// Sweep length measured beyond the inner radius: 8.8 - 1.35 = 7.45.
        /// </summary>
        private const float ArchetypeSweepLength = RiftWardenSweepLength - RiftWardenSweepInnerRadius;
        public const float RiftWardenCageHalfExtent = 3.7f;
        public const float RiftWardenCageWallWidth = .5f;
        public const float RiftWardenCageRotationDegrees = 48f;
        public const float FinalExecutionTriggerHealthFraction = .25f;
        public const float FinalExecutionHealthGateFraction = .12f;
        public const float FinalExecutionChargeFraction = .06f;
        public const float FinalExecutionDuration = 6f;
        public const float FinalExecutionDamageMultiplier = 1.35f;
        public const float FinalExecutionTimeoutRecoveryFraction = .04f;
        public const float MoonwellCorruptorBaseHealth = 300f;
        public const float VaultCustodianBaseHealth = 420f;
        public const float TrialChampionBaseHealth = 480f;
        public const float SwarmHeartBaseHealth = 1140f;

        /// <summary>
        /// Public fields on a MonoBehaviour are serialized by Unity and settable from outside.
        /// IsActive stays false while SpawnDelay is above zero.
        /// </summary>
        public AscentGame Game;
        public bool IsBoss;
        public EnemyArchetype Archetype;
        public EliteModifier Elite;
        public float SpawnDelay;

        /// <summary>
        /// The rune trace reads Count and GetAimPoint from this plan to log locked aims.
        /// </summary>
        BossRuneLaunchPlan bossFissureLaunchPlan;

        float health;
        float maxHealth;
        float poise;
        float maxPoise;
        float poiseRecoveryDelay;
        bool poiseExhausted;
        float eliteShield;
        float eliteShieldMax;
        float eliteActionCooldown;
        float specialistActionCooldown;
        float attackCooldown;
        float patternCooldown;
        float bossActionWindup;
        float bossActionDuration;
        float bossResidualHazardRemaining;
        float bossRecoveryResumeGraceRemaining;
        float bossRecoveryMigrationHoldRemaining;
        float weakPointRemaining;
        float weakPointDuration;
        float stunRemaining;
        float attackWindup;
        float attackWindupDuration;
        float retargetCooldown;
        float forcedTargetRemaining;
        float riftMarkRemaining;
        float finalExecutionCharge;
        float finalExecutionRemaining;
        int bossPatternStep;
        int bossFissureVolleySequence;
        int queuedBossRuneFollowUpVolleySequence;
        BossAction bossAction;
        BossAction queuedBossRuneFollowUp;
        BossAction lastResolvedBossAction;
        BossAction previousResolvedBossAction;
        bool trinityRetaliationPending;
        bool finalExecutionActive;
        bool partyRecoveryPresentationActive;
        Vector3 knockbackVelocity;
        Vector3 lockedAttackDirection;
        Vector3 lockedAttackPoint;
        Vector3 bossPrismDirection;
        Vector3 lastHitContact;
        Transform combatTarget;
        Transform lockedAttackTarget;
        Transform forcedTarget;
        Transform lastBossFissureTarget;
        Transform bossFissureTarget;
        CoopCompanion targetCompanion;
        CoopCompanion lockedAttackCompanion;
        CoopCompanion forcedCompanion;
        CoopNetworkPlayer forcedNetworkPlayer;
        EnemyVisual visual;
        NetworkEnemyAgent networkEnemy;
        EnemyAttackTelegraph attackTelegraph;
        EnemyAttackTelegraph secondaryAttackTelegraph;
        RiftMarkWorldIndicator riftMarkVisual;
        PendingAttack pendingAttack;
        int riftMarkRevision;
        int bossNavigationActionRevision;
        /// <summary>
        /// Reset to false by DevelopmentPrepareDamageTarget.
        /// </summary>
        bool developmentInvulnerable;
        bool developmentHoldAfterKnockback;
        bool developmentAnimationImpactObserved;
        bool developmentAuthorityImpactObserved;
        float developmentActionStartedAt;
        float developmentAnimationImpactAt;
        float developmentAuthorityImpactAt;
        NetworkEnemyAction developmentTracedAction;
        int developmentBossActionSequence;
        /// <summary>
        /// Static flags, so toggling them affects every enemy at once.
        /// </summary>
        public static bool DevelopmentTraceAttackTiming;
        public static bool DevelopmentDetailedAttackTiming;
        int developmentMeleeClockSequence;
        bool developmentNaturalAiTimingArmed;
        bool developmentObserveCageRescue;
        bool developmentObserveSweepRescue;
        bool developmentDamageTarget;

        public bool IsDying { get; private set; }
        /// <summary>
        /// An enemy in the fight: enabled, not dying and past its spawn delay.
        /// </summary>
        public bool IsActive => isActiveAndEnabled && !IsDying && SpawnDelay <= 0f;

        public int DevelopmentBasicDamageHits { get; private set; }
        public int DevelopmentSkillDamageHits { get; private set; }
        public int DevelopmentTotalDamageHits { get; private set; }
        public int DevelopmentSecondaryDamageHits { get; private set; }
        public float DevelopmentSecondaryDamage { get; private set; }
        public float DevelopmentBasicDamage { get; private set; }
        public float DevelopmentSkillDamage { get; private set; }
        public float DevelopmentDamageHealth => health;
        /// <summary>
        /// Reports the remaining windup only while a melee attack is pending, and zero otherwise.
        /// </summary>
        public float DevelopmentMeleeWindup
            => pendingAttack == PendingAttack.Melee ? attackWindup : 0f;
        public int DevelopmentPlayerDamageAttempts { get; private set; }
        public int DevelopmentPlayerDashBlocks { get; private set; }
        public int DevelopmentPlayerReviveBlocks { get; private set; }
        public float DevelopmentPlayerDamageApplied { get; private set; }
        public int DevelopmentFirstDashBlockFrame { get; private set; }

        /// <summary>
        /// Throws unless it runs under main combat validation on an ordinary non-boss, non-elite
        /// enemy. It then sets 1000 health, removes the shield, clears invulnerability and resets
        /// every damage and player-interaction counter. Poise and cooldowns are left as they are.
        /// </summary>
        public void DevelopmentPrepareDamageTarget(bool stationary = true)
        {
            if (!DevelopmentStorageScope.MainCombatValidation || IsBoss
                || Elite != EliteModifier.None)
            {
                throw new InvalidOperationException(
                    "Ordinary isolated combat target required");
            }
            // A stationary target disables the component, so Unity stops calling its update
            // methods. It also makes IsActive false, because that property reads
            // isActiveAndEnabled.
            enabled = !stationary;
            maxHealth = 1000f;
            health = 1000f;
            eliteShield = 0f;
            developmentInvulnerable = false;
            developmentDamageTarget = true;
            DevelopmentTotalDamageHits = 0;
            DevelopmentSkillDamageHits = 0;
            DevelopmentBasicDamageHits = 0;
            DevelopmentSkillDamage = 0f;
            DevelopmentBasicDamage = 0f;
            DevelopmentSecondaryDamageHits = 0;
            DevelopmentSecondaryDamage = 0f;
            DevelopmentFirstDashBlockFrame = 0;
            DevelopmentPlayerDashBlocks = 0;
            DevelopmentPlayerDamageAttempts = 0;
            DevelopmentPlayerDamageApplied = 0f;
            DevelopmentPlayerReviveBlocks = 0;
        }

        public bool AuthoritativeFinalExecutionActive => finalExecutionActive;
        /// <summary>
        /// A spawned non-server client reads the replicated flag; a server or unspawned enemy reads
        /// local state.
        /// </summary>
        public bool IsFinalExecutionActive => networkEnemy != null
            && networkEnemy.IsSpawned
            && !networkEnemy.IsServer
                ? networkEnemy.ReplicatedFinalExecutionActive
                : finalExecutionActive;
        /// <summary>
        /// Only the local value is clamped at zero; the replicated remaining time is passed through
        /// unchanged.
        /// </summary>
        public float FinalExecutionRemaining => networkEnemy != null
            && networkEnemy.IsSpawned
            && !networkEnemy.IsServer
                ? networkEnemy.ReplicatedFinalExecutionRemaining
                : Mathf.Max(0f, finalExecutionRemaining);
        public bool IsElite => Elite != EliteModifier.None;
        /// <summary>
        /// Exactly these three archetypes count as room specialists; SpecialistPhaseName returns an
        /// empty string for every other archetype.
        /// </summary>
        public bool IsRoomSpecialist => Archetype == EnemyArchetype.MoonwellCorruptor
            || Archetype == EnemyArchetype.VaultCustodian
            || Archetype == EnemyArchetype.TrialChampion;
        public bool SpecialistPhaseTwo => IsRoomSpecialist
            && BossPhase >= 2;
        public string SpecialistPhaseName => Archetype switch
        {
            EnemyArchetype.MoonwellCorruptor => "OVERFLOW",
            EnemyArchetype.VaultCustodian => "FORTRESS RAGE",
            EnemyArchetype.TrialChampion => "ASCENDANT TEMPO",
            _ => string.Empty
        };
        /// <summary>
        /// Defers only when both hold. A protected candidate with no unprotected living alternative
        /// is not deferred, so it can still be targeted.
        /// </summary>
        public static bool ShouldDeferReviveProtectedTarget(
            bool candidateProtected,
            bool hasUnprotectedLivingTarget)
            => candidateProtected && hasUnprotectedLivingTarget;

        public string DisplayName => Archetype switch
        {
            EnemyArchetype.MoonwellCorruptor => "MOONWELL CORRUPTOR",
            EnemyArchetype.VaultCustodian => "VAULT CUSTODIAN",
            EnemyArchetype.TrialChampion => "ASCENDANT CHAMPION",
            EnemyArchetype.RuneCaster => "RIFTLING RUNESMITH",
            EnemyArchetype.SwarmHeart => "SWARM HEART",
            EnemyArchetype.RiftWarden => "RIFT WARDEN",
            _ => "RIFTLING CHASER"
        };
        public string EliteName => Elite switch
        {
            EliteModifier.Charger => "RUSHBOUND",
            EliteModifier.Bulwark => "AEGIS-BORN",
            EliteModifier.Volatile => "RIFT-BLOATED",
            _ => string.Empty
        };
        /// <summary>
        /// Guards against a zero maximum: the shield reads 0 when there is no shield, while health
        /// and poise read full (1).
        /// </summary>
        public float AuthoritativeShieldFraction => eliteShieldMax > 0f
            ? eliteShield / eliteShieldMax : 0f;
        public float AuthoritativeHealthFraction => maxHealth > 0f
            ? health / maxHealth : 1f;
        public float AuthoritativePoiseFraction => maxPoise > 0f
            ? poise / maxPoise : 1f;
        /// <summary>
        /// True only after both health and poise maxima have been set above zero.
        /// </summary>
        public bool AuthoritativeCombatStateInitialized => maxHealth > 0f
            && maxPoise > 0f;
        public float ShieldFraction => networkEnemy != null
            && networkEnemy.IsSpawned && !networkEnemy.IsServer
                ? networkEnemy.ReplicatedShieldFraction
                : AuthoritativeShieldFraction;
        /// <summary>
        /// A client estimates the value from replicated fractions, weighting the shield by 0.35 and
        /// clamping: health 0.8 with a full shield gives 1.15, which clamps to 1. Locally, health
        /// and shield are pooled: 300 of 400 health plus 50 of 100 shield gives 350/500 = 0.7.
        /// </summary>
        public float CombatDurabilityFraction => networkEnemy != null
            && networkEnemy.IsSpawned && !networkEnemy.IsServer
                ? Mathf.Clamp01(
                    networkEnemy.ReplicatedHealthFraction
                    + networkEnemy.ReplicatedShieldFraction * .35f)
                : maxHealth + eliteShieldMax > 0f
                    ? (health + eliteShield) / (maxHealth + eliteShieldMax)
                    : 1f;
        /// <summary>
        /// Same client test used inline by the other replicated properties.
        /// </summary>
        bool UsesReplicatedAction =>
            networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer;
        /// <summary>
        /// The local path also requires windup time left, while the replicated path only checks the
        /// active action.
        /// </summary>
        public bool IsTelegraphingCharge => UsesReplicatedAction
            ? networkEnemy.ActiveAction == NetworkEnemyAction.Charge
            : pendingAttack == PendingAttack.Charge && attackWindup > 0f;
        public bool IsTelegraphingSpecial => UsesReplicatedAction
            ? networkEnemy.ActiveAction == NetworkEnemyAction.CorruptPool
                || networkEnemy.ActiveAction == NetworkEnemyAction.VaultSlam
                || networkEnemy.ActiveAction == NetworkEnemyAction.ChampionCross
            : (pendingAttack == PendingAttack.CorruptPool
                || pendingAttack == PendingAttack.VaultSlam
                || pendingAttack == PendingAttack.ChampionCross) && attackWindup > 0f;
        /// <summary>
        /// Unlike IsTelegraphingSpecial, the local switch here does not check the windup, only the
        /// pending attack.
        /// </summary>
        public string SpecialActionWarning
        {
            get
            {
                if (UsesReplicatedAction)
                {
                    return networkEnemy.ActiveAction switch
                    {
                        NetworkEnemyAction.CorruptPool => "CORRUPTED MOON // LEAVE CIRCLE",
                        NetworkEnemyAction.VaultSlam => "VAULT SLAM // DISENGAGE",
                        NetworkEnemyAction.ChampionCross => "TWIN CLEAVE // SIDESTEP",
                        _ => string.Empty
                    };
                }
                return pendingAttack switch
                {
                    PendingAttack.CorruptPool => "CORRUPTED MOON // LEAVE CIRCLE",
                    PendingAttack.VaultSlam => "VAULT SLAM // DISENGAGE",
                    PendingAttack.ChampionCross => "TWIN CLEAVE // SIDESTEP",
                    _ => string.Empty
                };
            }
        }
        public bool AuthoritativeRiftMarked => riftMarkRemaining > 0f;
        public bool IsRiftMarked
            => networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer
                ? networkEnemy.ReplicatedRiftMarked
                : AuthoritativeRiftMarked;
        /// <summary>
        /// Clamped at zero, and always read from local state with no replicated path.
        /// </summary>
        public float RiftMarkRemaining => Mathf.Max(0f, riftMarkRemaining);
        public int AuthoritativeRiftMarkRevision => riftMarkRevision;
        public bool HasRiftMarkVisual => riftMarkVisual != null
            && riftMarkVisual.Active;
        public RiftMarkWorldIndicator RiftMarkIndicator => riftMarkVisual;
        public float HealthFraction
            => networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer
                ? networkEnemy.ReplicatedHealthFraction
                : AuthoritativeHealthFraction;
        public float PoiseFraction
            => networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer
                ? networkEnemy.ReplicatedPoiseFraction
                : AuthoritativePoiseFraction;
        public int KnockbackApplications { get; private set; }
        public float LastKnockbackForce { get; private set; }
        public int SeparationCorrections { get; private set; }
        public int FormationSteeringApplications { get; private set; }
        /// <summary>
        /// Checks that SeparationRadius gives 1.05 for Chaser and 1.28 for RuneCaster, within
        /// Mathf.Approximately's tolerance.
        /// </summary>
        public static bool SeparationProfileReady => Mathf.Approximately(
                SeparationRadius(EnemyArchetype.Chaser), 1.05f)
            && Mathf.Approximately(SeparationRadius(EnemyArchetype.RuneCaster), 1.28f);
    }
}
