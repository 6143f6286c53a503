/*
 * Handles the boss's and the rune caster's attacks. It picks the boss's next action by phase. It
 * then resolves that action into party damage, projectiles, minion spawns and visual and camera
 * feedback. Afterwards it rotates the action history, sets the pattern cooldown and may open a
 * weak-point window. In phase three the choice follows a four-step rotation that swaps major
 * attacks for lighter ones when they repeat or while a party recovery window is active. Recovery
 * is detected from the local player, the companions and, on the server, the remote players.
 * Movement for non-boss enemies blends direct pursuit with a twelve-slot formation ring and a
 * neighbour separation push, then clamps the result into the arena.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class EnemyAgent
    {
        /// <summary>
        /// Presents a change of fissure target by spawning the handoff effect between the two
        /// transforms and posing each one toward the other's position. The outgoing target is posed
        /// as released and the incoming one as acquired. The position reads happen before the pose
        /// helper's null check, so both transforms must be non-null here.
        /// </summary>
        void PresentBossFissureTargetHandoff(Transform previous, Transform next)
        {
            BossRuneHandoffVfx.Spawn(
                previous,
                next,
                previous.position,
                next.position,
                ResolveBossFissureTargetRole(previous),
                ResolveBossFissureTargetRole(next));
            PresentBossFissureTargetPose(previous, false, next.position);
            PresentBossFissureTargetPose(next, true, previous.position);
        }

        /// <summary>
        /// Sends the pose to the CoopNetworkPlayer when the transform has one, and otherwise to its
        /// CharacterVisual if present. A null target, or a transform with neither component, does
        /// nothing.
        /// </summary>
        static void PresentBossFissureTargetPose(
            Transform target,
            bool acquired,
            Vector3 counterpartPosition)
        {
            if (target == null)
                return;
            CoopNetworkPlayer networkPlayer = target.GetComponent<CoopNetworkPlayer>();
            if (networkPlayer != null)
                networkPlayer.PresentBossRuneTargetHandoffPose(acquired, counterpartPosition);
            else
                target.GetComponent<CharacterVisual>()?.PlayBossRuneTargetHandoffPose(
                    acquired,
                    counterpartPosition);
        }

        /// <summary>
        /// Availability is decided by the first component found. A network player must be spawned
        /// with health above zero. A companion must not be downed. Anything else qualifies only
        /// when it is the local player's transform and that player is not defeated. A null target
        /// returns false.
        /// </summary>
        bool IsBossFissureTargetAvailable(Transform target)
        {
            if (target == null)
                return false;
            CoopNetworkPlayer networkPlayer = target.GetComponent<CoopNetworkPlayer>();
            if (networkPlayer != null)
                return networkPlayer.IsSpawned && networkPlayer.Health > 0f;
            CoopCompanion companion = target.GetComponent<CoopCompanion>();
            if (companion != null)
                return !companion.IsDowned;
            // When Game or Player is null the null-conditional chain yields null, which a non-null
            // target never equals, so the comparison fails before Game.Player is dereferenced.
            return target == Game?.Player?.transform && Game.Player != null && !Game.Player.IsDefeated;
        }

        /// <summary>
        /// The single bossFissureTarget is the only one checked before phase three, or when no
        /// volley targets were recorded. In phase three with volley targets, every target must be
        /// available and not deferred for revive protection, and a single failure makes the whole
        /// set unavailable. HasUnprotectedLivingTarget is read once, so every deferral check
        /// compares against the same answer.
        /// </summary>
        bool AreBossFissureTargetsAvailable()
        {
            bool unprotectedAvailable = HasUnprotectedLivingTarget();
            if (BossPhase < 3
                || bossFissureVolleyTargets.Count == 0)
                return IsBossFissureTargetAvailable(bossFissureTarget)
                    && !ShouldDeferReviveProtectedTarget(
                        IsReviveProtectedTarget(bossFissureTarget), unprotectedAvailable);

            foreach (Transform candidate in bossFissureVolleyTargets)
            {
                if (!IsBossFissureTargetAvailable(candidate)
                    || ShouldDeferReviveProtectedTarget(
                        IsReviveProtectedTarget(candidate), unprotectedAvailable))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the queued bossAction, with each branch dealing its own damage and playing its
        /// own effects. Shared bookkeeping then rotates the last two resolved actions, releases
        /// telegraphs, clears the queue, sets the cooldown and may open a weak point. An action
        /// with no branch, such as None, still runs that bookkeeping. The using declarations
        /// dispose the profiler marker and cost sample on exit.
        /// </summary>
        void ResolveBossAction()
        {
            using var resolveProfile = ResolveBossActionMarker.Auto();
            using var costSample = new BossActionCostSample(bossAction, false);
            // resolved keeps the action after bossAction is reset to None at the end, and both the
            // history and the weak-point choice read it.
            EnemyAgent.BossAction resolved = bossAction;
            NetworkEnemyAction networkAction = ToNetworkBossAction(resolved);
            TraceAttackImpact(networkAction);
            if (bossAction == BossAction.RiftPulse)
            {
                // Phase three widens and strengthens the pulse to radius 7 and base damage 18,
                // against 6.2 and 12 in other phases. The damage is then scaled by
                // DifficultyMultiplier, so 18 at a multiplier of 1.5 deals 27.
                float pulseRadius = BossPhase == 3 ? 7f : 6.2f;
                float pulseDamage = BossPhase == 3 ? 18f : 12f;
                Game.DamagePartyInRadius(
                    transform.position,
                    pulseRadius,
                    pulseDamage * DifficultyMultiplier,
                    NetworkEnemyAction.BossPulse);
                // The pulse visual is drawn at the same radius used for the damage.
                CreateBossPulse(BossPhaseColor, 0.30f, pulseRadius);
            }
            else if (bossAction == BossAction.TrinityRetaliation)
            {
                Game.DamagePartyInRadius(
                    transform.position,
                    TrinityRetaliationRadius,
                    TrinityRetaliationDamage * DifficultyMultiplier,
                    NetworkEnemyAction.BossRetaliation);
                // The retaliation visual reuses the damage radius, with a longer 0.42 duration
                // than the rift pulse.
                CreateBossPulse(
                    TrinityRetaliationColor,
                    0.42f,
                    TrinityRetaliationRadius);
                CombatVfx.Burst(transform.position + Vector3.up * 1.1f,
                    new Color(1f, 0.28f, 0.08f), 10, 3.2f, 0.22f);
                CombatCameraFeedback.Impulse(0.24f, 0.26f, 2.4f);
            }
            else if (bossAction == BossAction.FissureVolley)
            {
                // The current phase's fissure profile supplies the damage, speed and lifetime
                // shared by every ray in the volley.
                BossFissureProfile fissure =
                    EnemyAttackTiming.BossFissure(BossPhase);
                for (int i = 0; i < fissureDirections.Count; i++)
                {
                    Vector3 direction = fissureDirections[i];
                    // Rays beyond the number of recorded volley targets fire untargeted, with a
                    // null target, no role and ulong.MaxValue as the owner client id.
                    Transform volleyTarget = i < bossFissureVolleyTargets.Count
                        ? bossFissureVolleyTargets[i] : null;
                    CoopNetworkPlayer networkTarget =
                        ResolveBossFissureNetworkTarget(volleyTarget);
                    HeroRoleId? targetRole =
                        volleyTarget == null
                            ? null
                            : ResolveBossFissureTargetRole(volleyTarget);
                    // The field holds the index of the ray being fired while FireRune runs for it.
                    developmentNaturalRuneReleaseSlot = i;
                    // From the phase-three threshold on, the ray index is passed as a byte slot;
                    // earlier phases pass byte.MaxValue. All rays of one volley share the same
                    // volley sequence and launch plan.
                    using (FissureProjectilesMarker.Auto())
                        FireRune(
                            direction,
                            fissure.BaseDamage,
                            fissure.ProjectileSpeed,
                            fissure.ProjectileLifetime,
                            networkTarget?.OwnerClientId ?? ulong.MaxValue,
                            targetRole,
                            BossPhase >= EnemyAttackTiming.PhaseThreeThreshold
                                ? (byte)i : byte.MaxValue,
                            bossFissureVolleySequence,
                            bossFissureLaunchPlan,
                            i);
                    using (FissureImpactVfxMarker.Auto())
                    {
                        // The fissure visual is 9 long, and its width grows from 0.62 to 0.72 at
                        // the phase-three threshold.
                        CombatVfx.BossFissure(
                            transform.position,
                            direction,
                            9f,
                            BossPhase >= EnemyAttackTiming.PhaseThreeThreshold
                                ? 0.72f : 0.62f,
                            BossPhaseColor);
                    }
                    DevelopmentBossFissureRaysResolved++;
                }
                // The residual hazard timer covers the projectile lifetime plus a phase-dependent
                // gap; for example, a lifetime of 2 and a gap of 0.5 give 2.5.
                bossResidualHazardRemaining = fissure.ProjectileLifetime
                    + EnemyAttackTiming.BossResidualHazardGap(BossPhase);
                CombatCameraFeedback.Impulse(0.20f, 0.24f, 2.2f);
            }
            else if (bossAction == BossAction.PrismSweep)
            {
                Vector3 sweepDirection = bossPrismDirection;
                // Before difficulty scaling, sweep damage is TrinityRetaliationDamage from the
                // phase-three threshold up, 17 in phase two and 14 otherwise.
                float damage =
                    (BossPhase >= EnemyAttackTiming.PhaseThreeThreshold
                        ? TrinityRetaliationDamage
                        : BossPhase == 2 ? 17f : 14f)
                    * DifficultyMultiplier;
                Color sweepColor = new Color(0.18f, 0.84f, 1f);
                // Read-only observation of Bram's position against each ray,
                // taken before the sweep's damage is applied.
                CoopCompanion sweepRescueCompanion = null;
                // With observation on, the first non-null companion whose role id is
                // HeroRoleId.Bram is remembered and the per-impact stats are reset. Hits go to
                // zero, and both clearances go to positive infinity so the first Mathf.Min takes
                // the first ray's value. An actor id of 0 means no companion matched.
                if (developmentObserveSweepRescue)
                {
                    foreach (CoopCompanion candidate in Game.Companions)
                    {
                        if (candidate != null && candidate.Role != null
                            && candidate.Role.Id == HeroRoleId.Bram)
                        {
                            sweepRescueCompanion = candidate;
                            break;
                        }
                    }
                    DevelopmentPrismSweepRescueActor =
                        sweepRescueCompanion != null
                            ? sweepRescueCompanion.GetInstanceID() : 0;
                    DevelopmentPrismSweepRescueImpactFrame = Time.frameCount;
                    DevelopmentPrismSweepRescueRayHits = 0;
                    DevelopmentPrismSweepRescueClearance = float.PositiveInfinity;
                    DevelopmentPrismSweepRescueFiniteClearance = float.PositiveInfinity;
                }
                // Four rays fan out at 90-degree steps from the sweep direction, each starting
                // 1.35 units from the boss. For example, a sweep direction of +Z gives rays along
                // +Z, +X, -Z and -X.
                for (int i = 0; i < 4; i++)
                {
                    Vector3 origin = Quaternion.Euler(0f, i * 90f, 0f) * sweepDirection;
                    Vector3 sourcePosition = transform.position + origin * 1.35f;
                    if (sweepRescueCompanion != null)
                    {
                        Vector3 rescuePosition = sweepRescueCompanion.transform.position;
                        if (HostileAttackGeometry.InsideLine(
                            rescuePosition,
                            sourcePosition,
                            origin,
                            ArchetypeSweepLength,
                            RiftWardenSweepHalfWidth))
                            DevelopmentPrismSweepRescueRayHits++;
                        // Track both the perpendicular corridor clearance and
                        // the signed clearance of the finite ray rectangle.
                        Vector3 lateralOffset = rescuePosition - sourcePosition;
                        // Zeroing y keeps any height difference out of the lateral distance.
                        lateralOffset.y = 0f;
                        // Projecting onto the ray rotated 90 degrees gives the sideways distance
                        // to the ray's infinite line. Subtracting the half-width makes negative
                        // values mean inside the corridor. Ray length is ignored here, unlike the
                        // finite clearance that follows.
                        float perpendicularDistance = Mathf.Abs(Vector3.Dot(
                            lateralOffset,
                            Quaternion.Euler(0f, 90f, 0f) * origin));
                        DevelopmentPrismSweepRescueClearance = Mathf.Min(
                            DevelopmentPrismSweepRescueClearance,
                            perpendicularDistance - RiftWardenSweepHalfWidth);
                        DevelopmentPrismSweepRescueFiniteClearance = Mathf.Min(
                            DevelopmentPrismSweepRescueFiniteClearance,
                            HostileAttackGeometry.SignedFiniteLineClearance(
                                rescuePosition,
                                sourcePosition,
                                origin,
                                ArchetypeSweepLength,
                                RiftWardenSweepHalfWidth));
                        UnityEngine.Debug.Log(
                            $"[BossRescueSweepRay] frame={Time.frameCount} "
                            + $"actor={sweepRescueCompanion.GetInstanceID()} ray={i} "
                            + $"position={rescuePosition:R} origin={sourcePosition:R} "
                            + $"direction={origin:R} length={ArchetypeSweepLength:R} "
                            + $"halfWidth={RiftWardenSweepHalfWidth:R} "
                            + $"cumulativeHits={DevelopmentPrismSweepRescueRayHits} "
                            + $"minClearance={DevelopmentPrismSweepRescueClearance:R} "
                            + $"minFiniteClearance="
                            + $"{DevelopmentPrismSweepRescueFiniteClearance:R} "
                            + $"guarding={sweepRescueCompanion.IsGuarding} "
                            + $"partyShielded={sweepRescueCompanion.IsPartyShielded} "
                            + "readOnly=True beforeDamage=True");
                    }
                    // Player floor sampling runs only under ManualPlayReview, with a player
                    // present and the matching command-line flag; the arguments are scanned again
                    // for every ray. It tests the same ray geometry as the damage but does not
                    // change it.
                    if (DevelopmentStorageScope.ManualPlayReview
                        && Game.Player != null
                        && Array.IndexOf(Environment.GetCommandLineArgs(),
                            "-ascentBossSweepPlayerFloorSmoke") >= 0)
                    {
                        Vector3 playerSweepPosition = Game.Player.transform.position;
                        bool playerRayHit = HostileAttackGeometry.InsideLine(
                            playerSweepPosition,
                            sourcePosition,
                            origin,
                            ArchetypeSweepLength,
                            RiftWardenSweepHalfWidth);
                        DevelopmentPlayerSweepRaySamples++;
                        if (playerRayHit)
                            DevelopmentPlayerSweepRayHits++;
                        UnityEngine.Debug.Log(
                            $"[PlayerSweepRayImpact] frame={Time.frameCount} "
                            + $"actor={Game.Player.GetInstanceID()} ray={i} "
                            + $"position={playerSweepPosition:R} origin={sourcePosition:R} "
                            + $"direction={origin:R} hit={playerRayHit} "
                            + $"finiteClearance="
                            + $"{HostileAttackGeometry.SignedFiniteLineClearance(playerSweepPosition, sourcePosition, origin, ArchetypeSweepLength, RiftWardenSweepHalfWidth):R} "
                            + $"health={Game.Player.Health:R} "
                            + $"attackSequence={developmentBossActionSequence} "
                            + "readOnly=True beforeDamage=True");
                        // The dash-context log is written only when the second flag is also on the
                        // command line.
                        if (Array.IndexOf(Environment.GetCommandLineArgs(),
                            "-ascentBossSweepFollowDash") >= 0)
                            UnityEngine.Debug.Log(
                                $"[PlayerSweepDashRayContext] frame={Time.frameCount} "
                                + $"actor={Game.Player.GetInstanceID()} boss={GetInstanceID()} "
                                + $"attackSequence={developmentBossActionSequence} ray={i} "
                                + $"hit={playerRayHit} dashing={Game.Player.IsDashing} "
                                + $"dashProtected={Game.Player.DevelopmentDashInvulnerable} "
                                + $"spawnProtected={Game.IsSpawnProtected} "
                                + $"travelRemaining={Game.Player.DevelopmentDashTravelRemaining:R} "
                                + $"deltaTime={Time.deltaTime:R} "
                                + $"cooldown={Game.Player.DashCooldownRemaining:R} "
                                + $"health={Game.Player.Health:R} "
                                + "readOnly=True beforeDamage=True");
                    }
                    // Damage is applied once per ray inside the loop. It comes after that ray's
                    // before-damage logs and before its after-damage log.
                    Game.DamagePartyInLine(
                        sourcePosition,
                        origin,
                        ArchetypeSweepLength,
                        RiftWardenSweepHalfWidth,
                        damage,
                        NetworkEnemyAction.BossPrismSweep);
                    // Logs the player's state after this ray's damage, so it can be paired with
                    // the before-damage line for the same ray index.
                    if (DevelopmentStorageScope.ManualPlayReview
                        && Game.Player != null
                        && Array.IndexOf(Environment.GetCommandLineArgs(),
                            "-ascentBossSweepPlayerFloorSmoke") >= 0)
                        UnityEngine.Debug.Log(
                            $"[PlayerSweepRayDamage] frame={Time.frameCount} "
                            + $"actor={Game.Player.GetInstanceID()} ray={i} "
                            + $"position={Game.Player.transform.position:R} "
                            + $"health={Game.Player.Health:R} downed={Game.Player.IsDowned} "
                            + $"attackSequence={developmentBossActionSequence} "
                            + "readOnly=True afterDamage=True");
                    CombatVfx.BossFissure(
                        sourcePosition,
                        origin,
                        ArchetypeSweepLength,
                        0.42f,
                        sweepColor,
                        true);
                    DevelopmentPrismSweepRaysResolved++;
                }
                // The resolution presentation and the camera impulse play once, after all four
                // rays.
                RiftWardenAttackPresentation.PlayResolution(
                    NetworkEnemyAction.BossPrismSweep,
                    transform.position,
                    sweepDirection);
                CombatCameraFeedback.Impulse(0.22f, 0.22f, 2.35f);
            }
            else if (bossAction == BossAction.PrismCage)
            {
                // Every cage wall deals TrinityRetaliationDamage scaled by difficulty, whatever
                // the phase.
                float damage = TrinityRetaliationDamage * DifficultyMultiplier;
                Color cageColor = new Color(0.9f, 0.26f, 1f);
                // Same read-only observation as the sweep, checked against
                // each cage wall before its damage is applied.
                CoopCompanion cageRescueCompanion = null;
                // Runs the same observation as the sweep, but resets only the hit count and the
                // single clearance, because walls track no finite clearance.
                if (developmentObserveCageRescue)
                {
                    foreach (CoopCompanion candidate in Game.Companions)
                    {
                        if (candidate != null && candidate.Role != null
                            && candidate.Role.Id == HeroRoleId.Bram)
                        {
                            cageRescueCompanion = candidate;
                            break;
                        }
                    }
                    DevelopmentPrismCageRescueActor =
                        cageRescueCompanion != null
                            ? cageRescueCompanion.GetInstanceID() : 0;
                    DevelopmentPrismCageRescueImpactFrame = Time.frameCount;
                    DevelopmentPrismCageRescueWallHits = 0;
                    DevelopmentPrismCageRescueClearance = float.PositiveInfinity;
                }
                // Each wall comes from PrismCageWall at progress 1, its fully rotated pose. A
                // fixed half-width of 0.5 is used for the hit test, the clearance and the damage.
                for (int i = 0; i < 4; i++)
                {
                    PrismCageWall(
                        transform.position,
                        bossPrismDirection,
                        i,
                        1f,
                        out Vector3 origin,
                        out Vector3 direction,
                        out float length);
                    if (cageRescueCompanion != null)
                    {
                        Vector3 rescuePosition = cageRescueCompanion.transform.position;
                        if (HostileAttackGeometry.InsideLine(
                            rescuePosition,
                            origin,
                            direction,
                            length,
                            0.5f))
                            DevelopmentPrismCageRescueWallHits++;
                        // Computes the same lateral clearance as the sweep, measured against the
                        // wall's 0.5 half-width.
                        Vector3 lateralOffset = rescuePosition - origin;
                        lateralOffset.y = 0f;
                        float perpendicularDistance = Mathf.Abs(Vector3.Dot(
                            lateralOffset,
                            Quaternion.Euler(0f, 90f, 0f) * direction));
                        DevelopmentPrismCageRescueClearance = Mathf.Min(
                            DevelopmentPrismCageRescueClearance,
                            perpendicularDistance - 0.5f);
                        UnityEngine.Debug.Log(
                            $"[BossRescueCageWall] frame={Time.frameCount} "
                            + $"actor={cageRescueCompanion.GetInstanceID()} wall={i} "
                            + $"position={rescuePosition:R} origin={origin:R} "
                            + $"direction={direction:R} length={length:R} "
                            + $"halfWidth={0.5f:R} "
                            + $"cumulativeHits={DevelopmentPrismCageRescueWallHits} "
                            + $"minClearance={DevelopmentPrismCageRescueClearance:R} "
                            + $"guarding={cageRescueCompanion.IsGuarding} "
                            + $"partyShielded={cageRescueCompanion.IsPartyShielded} "
                            + "readOnly=True beforeDamage=True");
                    }
                    Game.DamagePartyInLine(
                        origin,
                        direction,
                        length,
                        0.5f,
                        damage,
                        NetworkEnemyAction.BossPrismCage);
                    CombatVfx.BossFissure(
                        origin,
                        direction,
                        length,
                        0.58f,
                        cageColor,
                        true);
                    DevelopmentPrismCageWallsResolved++;
                }
                RiftWardenAttackPresentation.PlayResolution(
                    NetworkEnemyAction.BossPrismCage,
                    transform.position,
                    bossPrismDirection);
                // After the four walls, a single ring of radius 3.05 and the camera impulse mark
                // the cage.
                CombatVfx.Ring(transform.position,
                    new Color(0.28f, 1f, 0.86f), 3.05f, 0.24f);
                CombatCameraFeedback.Impulse(0.28f, 0.26f, 2.5f);
            }
            else if (bossAction == BossAction.Summon)
            {
                // Phase three spawns three minions; other phases spawn two.
                Game.SpawnBossMinions(transform.position,
                    BossPhase == 3 ? 3 : 2);
                CombatVfx.Ring(transform.position, BossPhaseSecondaryColor,
                    3.4f, 0.32f);
            }

            // Shifts the history so the phase-three selector can compare a candidate with the two
            // most recent resolved actions.
            previousResolvedBossAction = lastResolvedBossAction;
            lastResolvedBossAction = resolved;
            lastBossActionResolvedAt = Time.time;
            ReleaseBossTelegraphs(false);
            bossAction = BossAction.None;
            // The cooldown is looked up by the network form of the resolved action, so an unmapped
            // action uses NetworkEnemyAction.None.
            patternCooldown = EnemyAttackTiming.BossPatternCooldown(
                BossPhase,
                networkAction);
            // Phase two opens a weak point of 2.2 only after a fissure volley. Phase three opens
            // one after any action but Trinity Retaliation: 1.5 after a pulse, 1.8 after a volley
            // and 2 otherwise. Phase one opens none here.
            if (BossPhase == 2 && resolved == EnemyAgent.BossAction.FissureVolley)
                OpenWeakPoint(2.2f);
            else if (BossPhase == 3 && resolved != EnemyAgent.BossAction.TrinityRetaliation)
                OpenWeakPoint(resolved == EnemyAgent.BossAction.RiftPulse
                    ? 1.5f
                    : resolved == EnemyAgent.BossAction.FissureVolley ? 1.8f : 2f);
        }

        /// <summary>
        /// Phases one and two alternate Summon with RiftPulse or FissureVolley by the parity of
        /// bossPatternStep, giving Summon on an even step. Every call advances the step. Any other
        /// phase uses the fair phase-three selector and records which kind of substitution it made.
        /// </summary>
        BossAction SelectRiftWardenAction(bool partyRecoveryActive)
        {
            bool substituted;
            bool recoverySubstituted;
            if (BossPhase == 1)
                return bossPatternStep++ % 2 == 0
                    ? BossAction.Summon
                    : BossAction.RiftPulse;
            if (BossPhase == 2)
                return bossPatternStep++ % 2 == 0
                    ? BossAction.Summon
                    : BossAction.FissureVolley;

            EnemyAgent.BossAction selected = SelectFairPhaseThreeAction(
                ref bossPatternStep,
                lastResolvedBossAction,
                previousResolvedBossAction,
                partyRecoveryActive,
                out substituted,
                out recoverySubstituted);
            if (substituted)
                DevelopmentRecordBossPatternRepeatSubstitution();
            if (recoverySubstituted)
                DevelopmentRecordBossPartyRecoverySubstitution();
            return selected;
        }

        /// <summary>
        /// The volley, sweep and cage are the major actions that substitution can replace; Summon
        /// never is.
        /// </summary>
        static bool IsMajorBossAction(EnemyAgent.BossAction action)
        {
            return action == EnemyAgent.BossAction.FissureVolley
                || action == EnemyAgent.BossAction.PrismSweep
                || action == EnemyAgent.BossAction.PrismCage;
        }

        /// <summary>
        /// Advances step and reads a four-step rotation: sweep, volley, cage, summon. During party
        /// recovery, a major pick becomes Trinity Retaliation. Otherwise a major pick equal to
        /// either of the last two resolved actions becomes RiftPulse when the already incremented
        /// step is even, and Trinity Retaliation when it is odd. For example, step 4 gives phase 0
        /// and a sweep, the step becomes 5, and a sweep that was last resolved turns into Trinity
        /// Retaliation. The two out flags are never both true.
        /// </summary>
        static EnemyAgent.BossAction SelectFairPhaseThreeAction(
            ref int step,
            EnemyAgent.BossAction last,
            EnemyAgent.BossAction previous,
            bool partyRecoveryActive,
            out bool substituted,
            out bool recoverySubstituted)
        {
            EnemyAgent.BossAction selected;
            int phase = step++ % 4;
            switch (phase)
            {
                case 0: selected = EnemyAgent.BossAction.PrismSweep; break;
                case 1: selected = EnemyAgent.BossAction.FissureVolley; break;
                case 2: selected = EnemyAgent.BossAction.PrismCage; break;
                default: selected = EnemyAgent.BossAction.Summon; break;
            }

            recoverySubstituted =
                partyRecoveryActive && IsMajorBossAction(selected);
            substituted =
                !recoverySubstituted
                    && IsMajorBossAction(selected)
                    && (selected == last || selected == previous);
            return recoverySubstituted
                ? EnemyAgent.BossAction.TrinityRetaliation
                : substituted
                    ? (step % 2 == 0
                        ? EnemyAgent.BossAction.RiftPulse
                        : EnemyAgent.BossAction.TrinityRetaliation)
                    : selected;
        }

        /// <summary>
        /// Returns true only when recovery is active and the action is major, the same test the
        /// selector uses for recovery substitution.
        /// </summary>
        static bool ShouldDeferMajorForPartyRecovery(
            bool partyRecoveryActive,
            EnemyAgent.BossAction action)
        {
            return partyRecoveryActive && IsMajorBossAction(action);
        }

        /// <summary>
        /// Returns true at the first sign of recovery, checked in three groups. The local player
        /// counts if downed, being revived, reviving or revive-protected. A companion counts if
        /// downed, rescuing, or with revive progress above 0.001. On the server, a spawned remote
        /// player counts if downed, revive-protected, or with revive progress above 0.001. A null
        /// Game skips the first two groups.
        /// </summary>
        bool IsPartyRecoveryWindowActive()
        {
            var player = Game?.Player;
            if (player != null
                && (player.IsDowned || player.IsBeingRevived
                    || player.IsReviving || player.IsReviveProtected))
            {
                return true;
            }
            if (Game != null)
            {
                foreach (CoopCompanion companion in Game.Companions)
                {
                    if (companion != null
                        && (companion.IsDowned
                            || companion.ReviveProgress > 0.001f
                            || companion.IsRescuingCompanion
                            || companion.IsRescuingPlayer))
                    {
                        return true;
                    }
                }
            }
            // Remote players are only checked on the server.
            if (networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (CoopNetworkPlayer remote in CoopNetworkPlayer.ActivePlayers)
                {
                    if (remote != null && remote.IsSpawned
                        && (remote.IsDowned
                            || remote.ReviveProgress > 0.001f
                            || remote.IsReviveProtected))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A positive migration hold keeps recovery active even when no one is currently down.
        /// </summary>
        bool IsBossPartyRecoveryActive()
        {
            return bossRecoveryMigrationHoldRemaining > 0f
                || IsPartyRecoveryWindowActive();
        }

        /// <summary>
        /// Only a Rift Warden in phase three or later can show recovery pacing, and nothing happens
        /// while the state is unchanged. When recovery ends, a 1.1 resume grace starts and
        /// patternCooldown is raised to at least that. For example, 0.4 becomes 1.1 while 2.0 stays
        /// 2.0.
        /// </summary>
        void UpdateBossPartyRecoveryPresentation()
        {
            bool active =
                Archetype == EnemyArchetype.RiftWarden
                && BossPhase >= 3
                && IsBossPartyRecoveryActive();
            if (active == partyRecoveryPresentationActive)
                return;

            partyRecoveryPresentationActive = active;
            if (!active)
            {
                bossRecoveryResumeGraceRemaining = 1.1f;
                patternCooldown = Mathf.Max(
                    patternCooldown,
                    bossRecoveryResumeGraceRemaining);
            }
            PresentBossPartyRecoveryPacing(
                active,
                queuedBossRuneFollowUp != BossAction.None);
        }

        /// <summary>
        /// A spawned server enemy publishes the pacing over the network. Otherwise, when there is
        /// no network enemy, it is not spawned, or this is a client, the pacing is presented
        /// locally only.
        /// </summary>
        void PresentBossPartyRecoveryPacing(
            bool active,
            bool queuedFollowUpPreserved)
        {
            if (networkEnemy != null && networkEnemy.IsSpawned
                && networkEnemy.IsServer)
            {
                networkEnemy.PublishBossRecoveryPacing(
                    active,
                    queuedFollowUpPreserved);
            }
            else
            {
                NetworkEnemyAgent.PresentBossRecoveryPacingLocal(
                    this,
                    active,
                    queuedFollowUpPreserved);
            }
        }

        /// <summary>
        /// Each recorder adds one to its development counter; the phase-three selection calls the
        /// two substitution recorders.
        /// </summary>
        void DevelopmentRecordBossPatternFairnessDeferral()
        {
            DevelopmentBossPatternFairnessDeferrals++;
        }

        void DevelopmentRecordBossPatternRepeatSubstitution()
        {
            DevelopmentBossPatternRepeatSubstitutions++;
        }

        void DevelopmentRecordBossPartyRecoveryDeferral()
        {
            DevelopmentBossPartyRecoveryDeferrals++;
        }

        void DevelopmentRecordBossPartyRecoverySubstitution()
        {
            DevelopmentBossPartyRecoverySubstitutions++;
        }

        /// <summary>
        /// Turns the flattened facing by 22.5 degrees, plus 11.25 per phase above one, plus 17 per
        /// pattern step. For example, phase 3 at step 2 gives 22.5 + 22.5 + 34 = 79 degrees. A
        /// facing that is nearly vertical falls back to world forward.
        /// </summary>
        Vector3 PrismSweepDirection()
        {
            Vector3 baseDirection = transform.forward;
            baseDirection.y = 0f;
            if (baseDirection.sqrMagnitude < 0.01f) baseDirection = Vector3.forward;
            float yaw = 22.5f + (BossPhase - 1) * 11.25f + bossPatternStep * 17f;
            return Quaternion.Euler(0f, yaw, 0f) * baseDirection.normalized;
        }

        /// <summary>
        /// Builds one side of a square cage. edge is the side's outward direction, rotated by the
        /// clamped progress times RiftWardenCageRotationDegrees, and direction runs along the side
        /// at 90 degrees to edge. The wall is 6.6 long and centred RiftWardenCageHalfExtent out
        /// along edge. For example, base +Z, index 0 and progress 0 give a wall along +X from -3.3
        /// to +3.3 at that distance in +Z.
        /// </summary>
        public static void PrismCageWall(
            Vector3 center,
            Vector3 baseDirection,
            int index,
            float progress,
            out Vector3 origin,
            out Vector3 direction,
            out float length)
        {
            baseDirection.y = 0f;
            baseDirection = baseDirection.sqrMagnitude > 0.01f ? baseDirection.normalized : Vector3.forward;
            Vector3 edge = Quaternion.Euler(
                0f,
                index * 90f
                    + Mathf.Clamp01(progress) * RiftWardenCageRotationDegrees,
                0f) * baseDirection;
            direction = Quaternion.Euler(0f, 90f, 0f) * edge;
            float halfExtent = 3.3f;
            length = halfExtent * 2f;
            origin = center + edge * RiftWardenCageHalfExtent - direction * halfExtent;
        }

        /// <summary>
        /// Maps the six boss actions to their network codes, with any other value becoming None;
        /// FromNetworkBossAction is its inverse for those six pairs.
        /// </summary>
        static NetworkEnemyAction ToNetworkBossAction(BossAction action)
        {
            switch (action)
            {
                case BossAction.RiftPulse: return NetworkEnemyAction.BossPulse;
                case BossAction.FissureVolley: return NetworkEnemyAction.BossFissure;
                case BossAction.Summon: return NetworkEnemyAction.BossSummon;
                case BossAction.TrinityRetaliation: return NetworkEnemyAction.BossRetaliation;
                case BossAction.PrismSweep: return NetworkEnemyAction.BossPrismSweep;
                case BossAction.PrismCage: return NetworkEnemyAction.BossPrismCage;
                default: return NetworkEnemyAction.None;
            }
        }

        static BossAction FromNetworkBossAction(NetworkEnemyAction action)
        {
            switch (action)
            {
                case NetworkEnemyAction.BossPulse: return BossAction.RiftPulse;
                case NetworkEnemyAction.BossFissure: return BossAction.FissureVolley;
                case NetworkEnemyAction.BossSummon: return BossAction.Summon;
                case NetworkEnemyAction.BossRetaliation: return BossAction.TrinityRetaliation;
                case NetworkEnemyAction.BossPrismSweep: return BossAction.PrismSweep;
                case NetworkEnemyAction.BossPrismCage: return BossAction.PrismCage;
                default: return BossAction.None;
            }
        }

        /// <summary>
        /// Rune casters turn toward the target, walk at 1.35 only while farther than 6.2, and
        /// attack within 8.5 when off cooldown, so between 6.2 and 8.5 they attack while standing.
        /// The timing arm is one-shot: the first attack after arming records the frame and delta,
        /// then disarms.
        /// </summary>
        void UpdateRuneCaster(Vector3 delta, float distance)
        {
            TurnToward(delta);
            bool shouldMove = distance > 6.2f;
            visual?.SetMoving(shouldMove);
            if (shouldMove)
                MoveToward(delta, 1.35f);
            if (distance <= 8.5f && attackCooldown <= 0f)
            {
                if (developmentNaturalAiTimingArmed)
                {
                    developmentNaturalAiTimingArmed = false;
                    DevelopmentNaturalAiTimingStarted = true;
                    DevelopmentNaturalAiTimingStartFrame = Time.frameCount;
                    DevelopmentNaturalAiTimingStartDelta = Time.deltaTime;
                }
                BeginRuneAttack(delta);
            }
        }

        /// <summary>
        /// Drops the vertical part and skips moves shorter than 0.01 (squared 0.0001). The
        /// direction comes from formation steering. Non-bosses then add a push from each nearby
        /// live non-boss enemy, and the final step is clamped into the arena.
        /// </summary>
        void MoveToward(Vector3 desiredDelta, float speed)
        {
            desiredDelta.y = 0f;
            if (desiredDelta.sqrMagnitude < 0.0001f)
                return;

            desiredDelta = FormationSteeredDelta(desiredDelta);
            Vector3 desiredDirection = desiredDelta.normalized;
            if (!IsBoss && Game?.Enemies != null)
            {
                // Separation is a local correction on top of the pursuit
                // direction.
                Vector3 separation = Vector3.zero;
                float privateRadius = SeparationRadius(Archetype);
                foreach (EnemyAgent other in Game.Enemies)
                {
                    if (other == null || other == this || other.IsBoss || other.IsDying)
                        continue;
                    Vector3 away = transform.position - other.transform.position;
                    away.y = 0f;
                    float distanceToOther = away.magnitude;
                    // Using the larger radius of the pair gives both enemies the same push reach.
                    float neighborRadius = Mathf.Max(privateRadius, SeparationRadius(other.Archetype));
                    if (distanceToOther >= neighborRadius)
                        continue;
                    // Enemies at the same spot are pushed sideways in opposite directions by
                    // comparing instance ids. Setting the distance to 1 gives a weight of 1 -
                    // 1/radius, about 0.05 at radius 1.05.
                    if (distanceToOther < 0.001f)
                    {
                        // A coincident pair is pushed to opposite sides,
                        // decided by comparing instance IDs.
                        float sign = GetInstanceID() < other.GetInstanceID() ? -1f : 1f;
                        away = transform.right * sign;
                        distanceToOther = 1f;
                    }
                    // The push weight falls linearly from 1 at contact to 0 at the radius; for
                    // example, radius 1.4 and distance 0.7 add a unit vector scaled by 0.5.
                    separation += (away / distanceToOther) * (1f - distanceToOther / neighborRadius);
                }
                if (separation.sqrMagnitude > 0.0001f)
                {
                    // The separation is scaled by 0.92 and the sum is renormalised, so the move
                    // speed stays constant.
                    desiredDirection = (desiredDirection + separation * 0.92f).normalized;
                    SeparationCorrections++;
                }
            }
            transform.position = Game.ClampToArena(transform.position
                + desiredDirection * speed * Time.deltaTime);
        }

        /// <summary>
        /// Bosses, enemies without a target, and those within the formation radius plus 0.35 keep
        /// the plain delta.
        /// </summary>
        Vector3 FormationSteeredDelta(Vector3 fallback)
        {
            if (IsBoss || combatTarget == null)
                return fallback;
            Vector3 fromTarget = transform.position - combatTarget.position;
            fromTarget.y = 0f;
            float formationRadius = FormationRadius(Archetype);
            if (fromTarget.magnitude <= formationRadius + 0.35f)
                return fallback;

            // A stable twelve-slot ring spreads enemies around the shared
            // target; the blend keeps part of the direct pursuit direction.
            int slot = Mathf.Abs(GetInstanceID()) % 12;
            float slotAngle = slot * 30f + (Archetype == EnemyArchetype.RuneCaster ? 15f : 0f);
            // A slot's angle is its number times 30 degrees, plus 15 for rune casters. For
            // example, an id of -29 gives slot 5 and 150 degrees, or 165 for a rune caster.
            Vector3 slotDirection = Quaternion.Euler(0f, slotAngle, 0f) * Vector3.forward;
            Vector3 slotPosition = combatTarget.position + slotDirection * formationRadius;
            Vector3 toSlot = slotPosition - transform.position;
            toSlot.y = 0f;
            if (toSlot.sqrMagnitude < 0.01f)
                return fallback;
            FormationSteeringApplications++;
            // Rune casters lean 0.72 toward the slot and others 0.48. The lerp of two unit vectors
            // is not unit length, and MoveToward normalises it afterwards.
            return Vector3.Lerp(
                fallback.normalized,
                toSlot.normalized,
                Archetype == EnemyArchetype.RuneCaster ? 0.72f : 0.48f);
        }

        /// <summary>
        /// The radius is 1.28 for rune casters, 1.4 for the corruptor, custodian and champion, and
        /// 1.05 for everything else.
        /// </summary>
        static float SeparationRadius(EnemyArchetype archetype)
        {
            return (archetype == EnemyArchetype.RuneCaster ? 1.28f
                : (archetype == EnemyArchetype.MoonwellCorruptor
                    || archetype == EnemyArchetype.VaultCustodian
                    || archetype == EnemyArchetype.TrialChampion)
                    ? 1.4f : 1.05f);
        }

        /// <summary>
        /// Ring radius per archetype: rune casters and corruptors hold far out, custodians and
        /// champions at 2.35, and all others at 1.65.
        /// </summary>
        static float FormationRadius(EnemyArchetype archetype)
        {
            switch (archetype)
            {
                case EnemyArchetype.RuneCaster: return 6.35f;
                case EnemyArchetype.MoonwellCorruptor: return 6.8f;
                case EnemyArchetype.VaultCustodian:
                case EnemyArchetype.TrialChampion: return 2.35f;
                default: return 1.65f;
            }
        }
    }
}
