/*
 * Runs an enemy's attack cycle: wind-up, impact and target choice. Each Begin method sets
 * cooldowns and a wind-up timer, locks the current target together with a direction or point,
 * starts the animation, shows a ground telegraph and publishes the action over the network.
 * UpdatePendingAttack then runs every frame. It counts the wind-up down and drives telegraph
 * progress. When the timer crosses zero it resolves damage for whichever PendingAttack kind is
 * stored, and afterwards it clears the locked state. FireRune builds a projectile from a release
 * origin and scaled damage; a spawned server enemy spawns it through the network, and otherwise it
 * spawns locally, with optional trace logging. RefreshCombatTarget picks the lowest
 * weighted-distance target, and the Begin methods read the combatTarget and targetCompanion it
 * leaves behind.
 */
using UnityEngine;
using UnityEngine.Profiling;
using Unity.Netcode;
using Unity.Profiling;

namespace Bririno.Ascent
{
    public partial class EnemyAgent : MonoBehaviour
    {
        /// <summary>
        /// Starts a melee wind-up. The target and companion are copied into the locked fields at
        /// this instant, so a later retarget cannot change who the strike resolves against. The
        /// circle radius (2.2, or 3.2 for a boss) is the same strikeRange that UpdatePendingAttack
        /// checks at impact.
        /// </summary>
        private void BeginMeleeAttack(Vector3 direction)
        {
            attackCooldown = IsBoss ? 1.05f : 1.25f;
            attackWindupDuration = EnemyAttackTiming.Windup(NetworkEnemyAction.Melee, IsBoss);
            // attackWindup is counted down each frame and divided by attackWindupDuration to get
            // telegraph progress, so the two fields must be set together.
            attackWindup = attackWindupDuration;
            pendingAttack = PendingAttack.Melee;
            lockedAttackTarget = combatTarget;
            lockedAttackCompanion = targetCompanion;
            // FlattenedDirection drops the vertical part. A near-zero input falls back to world
            // forward, so lockedAttackDirection is never a zero vector.
            lockedAttackDirection = FlattenedDirection(direction);
            visual?.SetMoving(false);
            visual?.PlayAttack(
                attackWindupDuration,
                EnemyAttackTiming.Recovery(NetworkEnemyAction.Melee));
            // The tolerance recorded here is the strike range plus 0.2, the same slack the hit
            // check uses at impact (2.4, or 3.4 for a boss).
            if (DevelopmentDashMacClockTrace.Active)
            {
                developmentMeleeClockSequence++;
                DevelopmentRecordMeleeClock("melee-begin", direction.magnitude, (IsBoss ? 3.2f : 2.2f) + 0.2f);
            }
            TraceAttackBegin(NetworkEnemyAction.Melee, attackWindupDuration);
            CombatFeedback.PlayEnemyWarning(NetworkEnemyAction.Melee, transform.position);
            attackTelegraph = EnemyAttackTelegraph.ShowCircle(
                transform.position, IsBoss ? 3.2f : 2.2f,
                IsBoss ? new Color(1f, 0.18f, 0.42f) : new Color(1f, 0.34f, 0.62f),
                "[AREA ○]", IsBoss ? 5 : 1);
            // The target point is the enemy's own position because melee has no separate aim
            // point. ulong.MaxValue is the same value FireRune uses as its default
            // networkTargetClientId.
            PublishNetworkAction(NetworkEnemyAction.Melee, transform.position, lockedAttackDirection,
                transform.position, attackWindupDuration, ulong.MaxValue);
        }

        /// <summary>
        /// Starts a rune wind-up. The cooldown is fixed at 1.75 and Windup is called with false, so
        /// the timing does not depend on IsBoss. The rune fires along the locked direction at
        /// impact, not toward the target's later position.
        /// </summary>
        private void BeginRuneAttack(Vector3 direction)
        {
            attackCooldown = 1.75f;
            attackWindupDuration = EnemyAttackTiming.Windup(NetworkEnemyAction.Rune, false);
            attackWindup = attackWindupDuration;
            pendingAttack = PendingAttack.Rune;
            lockedAttackTarget = combatTarget;
            lockedAttackCompanion = targetCompanion;
            lockedAttackDirection = FlattenedDirection(direction);
            visual?.SetMoving(false);
            visual?.PlayAttack(
                attackWindupDuration,
                EnemyAttackTiming.Recovery(NetworkEnemyAction.Rune));
            TraceAttackBegin(NetworkEnemyAction.Rune, attackWindupDuration);
            CombatFeedback.PlayEnemyWarning(NetworkEnemyAction.Rune, transform.position);
            attackTelegraph = EnemyAttackTelegraph.ShowLine(
                transform.position, lockedAttackDirection, 8.5f, attackWindupDuration,
                new Color(1f, 0.28f, 0.72f), "[LINE >>>]", 2);
            // The published end point matches the 8.5-unit line telegraph, e.g. facing +Z from
            // (0,0,0) gives (0,0,8.5).
            PublishNetworkAction(NetworkEnemyAction.Rune, transform.position, lockedAttackDirection,
                transform.position + lockedAttackDirection * 8.5f, attackWindupDuration, ulong.MaxValue);
        }

        /// <summary>
        /// Starts an aimed charge. It also sets eliteActionCooldown to 4.8, which gates this action
        /// apart from the ordinary attackCooldown. It plays the skill animation rather than the
        /// attack one.
        /// </summary>
        private void BeginChargeAttack(Vector3 direction)
        {
            eliteActionCooldown = 4.8f;
            attackCooldown = 1.4f;
            attackWindupDuration = EnemyAttackTiming.Windup(NetworkEnemyAction.Charge, false);
            attackWindup = attackWindupDuration;
            pendingAttack = PendingAttack.Charge;
            lockedAttackTarget = combatTarget;
            lockedAttackCompanion = targetCompanion;
            lockedAttackDirection = FlattenedDirection(direction);
            visual?.SetMoving(false);
            visual?.PlaySkill(
                attackWindupDuration,
                EnemyAttackTiming.Recovery(NetworkEnemyAction.Charge));
            TraceAttackBegin(NetworkEnemyAction.Charge, attackWindupDuration);
            CombatFeedback.PlayEnemyWarning(NetworkEnemyAction.Charge, transform.position);
            // The 7.5-unit lane shown here is the same length the enemy dashes and damages along
            // in UpdatePendingAttack.
            attackTelegraph = EnemyAttackTelegraph.ShowLine(
                transform.position, lockedAttackDirection, 7.5f, attackWindupDuration,
                new Color(1f, 0.52f, 0.12f), "[LANE >>>]", 3);
            PublishNetworkAction(NetworkEnemyAction.Charge, transform.position, lockedAttackDirection,
                transform.position + lockedAttackDirection * 7.5f, attackWindupDuration, ulong.MaxValue);
        }

        /// <summary>
        /// Starts a ground pool aimed at a point rather than a direction. combatTarget is
        /// dereferenced here, so it must be set before this is called.
        /// </summary>
        private void BeginCorruptPool()
        {
            // Phase two shortens the specialist cooldown from 4.4 to 3.35 and widens the pool from
            // 2.8 to 3.25.
            specialistActionCooldown = SpecialistPhaseTwo ? 3.35f : 4.4f;
            attackCooldown = 1.6f;
            attackWindupDuration = EnemyAttackTiming.Windup(NetworkEnemyAction.CorruptPool, false);
            attackWindup = attackWindupDuration;
            pendingAttack = PendingAttack.CorruptPool;
            lockedAttackTarget = combatTarget;
            lockedAttackCompanion = targetCompanion;
            // The point is fixed when the wind-up begins and is clamped into the arena. A target
            // that walks away during the wind-up leaves the pool behind.
            lockedAttackPoint = Game.ClampToArena(combatTarget.position);
            visual?.SetMoving(false);
            visual?.PlaySkill(
                attackWindupDuration,
                EnemyAttackTiming.Recovery(NetworkEnemyAction.CorruptPool));
            TraceAttackBegin(NetworkEnemyAction.CorruptPool, attackWindupDuration);
            CombatFeedback.PlayEnemyWarning(
                NetworkEnemyAction.CorruptPool,
                transform.position,
                SpecialistPhaseTwo);
            attackTelegraph = EnemyAttackTelegraph.ShowCircle(
                lockedAttackPoint,
                SpecialistPhaseTwo ? 3.25f : 2.8f,
                new Color(FinalExecutionHealthGateFraction, 1f, 0.55f),
                SpecialistPhaseTwo ? "[OVERFLOW ○]" : "[ZONE ○]",
                4);
            PublishNetworkAction(
                NetworkEnemyAction.CorruptPool,
                transform.position,
                lockedAttackDirection,
                lockedAttackPoint,
                attackWindupDuration,
                ulong.MaxValue);
        }

        /// <summary>
        /// Starts a slam centered on the enemy's own position at the start of the wind-up. Phase
        /// two raises the radius from 3.65 to 4.1 and cuts the cooldown from 4.8 to 3.75.
        /// </summary>
        private void BeginVaultSlam()
        {
            specialistActionCooldown = SpecialistPhaseTwo ? 3.75f : 4.8f;
            attackCooldown = 1.5f;
            attackWindupDuration = EnemyAttackTiming.Windup(NetworkEnemyAction.VaultSlam, false);
            attackWindup = attackWindupDuration;
            pendingAttack = PendingAttack.VaultSlam;
            lockedAttackTarget = combatTarget;
            lockedAttackCompanion = targetCompanion;
            // Storing the point now, rather than reading transform.position at impact, keeps the
            // damage circle on the telegraph drawn below.
            lockedAttackPoint = transform.position;
            visual?.SetMoving(false);
            visual?.PlaySkill(
                attackWindupDuration,
                EnemyAttackTiming.Recovery(NetworkEnemyAction.VaultSlam));
            TraceAttackBegin(NetworkEnemyAction.VaultSlam, attackWindupDuration);
            CombatFeedback.PlayEnemyWarning(
                NetworkEnemyAction.VaultSlam,
                transform.position,
                SpecialistPhaseTwo);
            attackTelegraph = EnemyAttackTelegraph.ShowCircle(
                transform.position,
                SpecialistPhaseTwo ? 4.1f : 3.65f,
                new Color(1f, 0.7f, 0.16f),
                SpecialistPhaseTwo ? "[FORTRESS ○]" : "[RING ○]",
                4);
            PublishNetworkAction(
                NetworkEnemyAction.VaultSlam,
                transform.position,
                lockedAttackDirection,
                lockedAttackPoint,
                attackWindupDuration,
                ulong.MaxValue);
        }

        /// <summary>
        /// Starts a cross attack made of two lanes from the enemy: a main lane along the locked
        /// direction and a shorter one turned 90 degrees about the vertical axis. The impact code
        /// rebuilds the same perpendicular, so the telegraph and the damage lanes line up.
        /// </summary>
        private void BeginChampionCross(Vector3 direction)
        {
            specialistActionCooldown = SpecialistPhaseTwo ? 3.1f : 4.1f;
            attackCooldown = 1.4f;
            attackWindupDuration = EnemyAttackTiming.Windup(NetworkEnemyAction.ChampionCross, false);
            attackWindup = attackWindupDuration;
            pendingAttack = PendingAttack.ChampionCross;
            lockedAttackTarget = combatTarget;
            lockedAttackCompanion = targetCompanion;
            lockedAttackDirection = FlattenedDirection(direction);
            visual?.SetMoving(false);
            visual?.PlaySkill(
                attackWindupDuration,
                EnemyAttackTiming.Recovery(NetworkEnemyAction.ChampionCross));
            TraceAttackBegin(NetworkEnemyAction.ChampionCross, attackWindupDuration);
            CombatFeedback.PlayEnemyWarning(
                NetworkEnemyAction.ChampionCross,
                transform.position,
                SpecialistPhaseTwo);
            attackTelegraph = EnemyAttackTelegraph.ShowLine(
                transform.position,
                lockedAttackDirection,
                SpecialistPhaseTwo ? 9.2f : 8.5f,
                0.72f,
                new Color(1f, 0.3f, FinalExecutionHealthGateFraction),
                SpecialistPhaseTwo ? "[TEMPO +]" : "[CROSS +]",
                4);
            // Rotating by 90 degrees of yaw turns forward (0,0,1) into right (1,0,0). This second
            // telegraph is stored separately so that both get progress updates and are released at
            // impact.
            secondaryAttackTelegraph = EnemyAttackTelegraph.ShowLine(
                transform.position,
                Quaternion.Euler(0f, 90f, 0f) * lockedAttackDirection,
                SpecialistPhaseTwo ? 6.8f : 6f,
                0.72f,
                new Color(1f, 0.48f, 0.16f),
                SpecialistPhaseTwo ? "[TEMPO +]" : "[CROSS +]",
                4);
            PublishNetworkAction(
                NetworkEnemyAction.ChampionCross,
                transform.position,
                lockedAttackDirection,
                transform.position,
                attackWindupDuration,
                ulong.MaxValue);
        }

        /// <summary>
        /// Advances the pending attack by one frame. It must run only after a Begin method has set
        /// pendingAttack, the locked fields and a non-zero attackWindupDuration. The attack
        /// resolves once, on the frame the timer reaches zero or below, and then every kind ends in
        /// the same reset.
        /// </summary>
        private void UpdatePendingAttack()
        {
            using var pendingAttackScope = PendingAttackMarker.Auto();
            // Unity's overloaded null check also catches a destroyed target Transform. A downed
            // companion cancels the attack too, so no damage is dealt to it.
            if (lockedAttackTarget == null
                || (lockedAttackCompanion != null && lockedAttackCompanion.IsDowned))
            {
                CancelPendingAttack("target-unavailable");
                return;
            }

            // The distance is measured from current positions every frame, and at impact the melee
            // branch tests this live value.
            var toTarget = lockedAttackTarget.position - transform.position;
            var distance = toTarget.magnitude;

            visual?.SetMoving(false);
            // Directional attacks face their locked aim so the body matches the telegraph. Melee
            // and point attacks keep tracking the live target.
            TurnToward(pendingAttack is PendingAttack.Rune or PendingAttack.Charge or PendingAttack.ChampionCross
                ? lockedAttackDirection
                : toTarget);

            attackWindup -= Time.deltaTime;
            // With a duration of 0.8 and 0.2 left, progress is 0.75. On the final frame
            // attackWindup can be slightly negative, so the value may overshoot 1 (e.g. -0.05
            // gives 1.0625).
            var warningProgress = 1f - attackWindup / attackWindupDuration;
            attackTelegraph?.SetProgress(warningProgress);
            secondaryAttackTelegraph?.SetProgress(warningProgress);
            if (attackWindup > 0f)
            {
                return;
            }

            TraceAttackImpact(ActiveWarningAction);
            // Both telegraphs are released and nulled before resolution, so a later Begin starts
            // with empty slots.
            attackTelegraph?.Release();
            attackTelegraph = null;
            secondaryAttackTelegraph?.Release();
            secondaryAttackTelegraph = null;

            if (pendingAttack == PendingAttack.Melee)
            {
                // The strike range equals the begin-time circle radius, and the hit test below
                // adds 0.2 of slack.
                var strikeRange = IsBoss ? 3.2f : 2.2f;
                visual?.CaptureBakedContactPose(lockedAttackDirection);
                DevelopmentRecordAttackOrigin(lockedAttackDirection);
                CombatVfx.Ring(transform.position, IsBoss
                    ? new Color(1f, 0.14f, 0.4f)
                    : new Color(1f, 0.3f, 0.62f), strikeRange, 0.18f);
                // Recheck at the strike instant: enemies keep moving while the
                // legible wind-up plays and the hit should not teleport toward
                // where the player *was*.
                if (distance <= strikeRange + 0.2f)
                {
                    // A regular enemy deals 8 times DifficultyMultiplier, e.g. 12 at a multiplier
                    // of 1.5. A boss uses TrinityRetaliationDamage as its base.
                    var meleeDamage = (IsBoss ? TrinityRetaliationDamage : 8f) * DifficultyMultiplier;
                    DevelopmentRecordMeleeClock("melee-before-damage", distance, strikeRange + 0.2f);
                    DamageLockedTarget(meleeDamage);
                    DevelopmentRecordMeleeClock("melee-after-damage", distance, strikeRange + 0.2f);
                }
            }
            else if (pendingAttack == PendingAttack.Rune)
            {
                FireRune(lockedAttackDirection);
            }
            else if (pendingAttack == PendingAttack.Charge)
            {
                // The anticipation warning above telegraphs the dash for a beat; this
                // burst then carries the enemy along while it damages everyone on the
                // lane, so the aimed-charge cycle stops being a second, weaker melee.
                var from = transform.position;
                // Damage is applied along the lane from the starting position before the enemy
                // moves. The arguments are 7.5 length, 0.9 half-width and 16 scaled damage.
                Game.DamagePartyInLine(from, lockedAttackDirection, 7.5f, 0.9f, 16f * DifficultyMultiplier, NetworkEnemyAction.Charge);
                // The dash is a single position jump, not an interpolated move. Clamping keeps the
                // end inside the arena even when the 7.5-unit lane runs past its edge.
                transform.position = Game.ClampToArena(from + lockedAttackDirection * 7.5f);
                CombatVfx.Burst(transform.position, new Color(1f, 0.48f, 0.12f), 7, 2.2f, 0.22f);
                CombatVfx.Ring(transform.position, new Color(1f, 0.62f, 0.18f), 2.2f, 0.25f);
                CombatCameraFeedback.Impulse(0.16f, 0.22f, 1.8f, 0.04f);
            }
            else if (pendingAttack == PendingAttack.CorruptPool)
            {
                // This direction runs from the enemy's current position to the locked pool point
                // and is used only to orient the impact presentation.
                var resolutionDirection = lockedAttackPoint - transform.position;
                visual?.PresentSpecialistSkillImpact(
                    NetworkEnemyAction.CorruptPool,
                    lockedAttackPoint,
                    resolutionDirection);

                // This radius repeats the begin-time telegraph radius. Damage is 13, or 15 in
                // phase two, times DifficultyMultiplier.
                var radius = SpecialistPhaseTwo ? 3.25f : 2.8f;
                Game.DamagePartyInRadius(
                    lockedAttackPoint,
                    radius,
                    (SpecialistPhaseTwo ? 15f : 13f) * DifficultyMultiplier,
                    NetworkEnemyAction.CorruptPool);
                CombatVfx.Ring(
                    lockedAttackPoint,
                    new Color(FinalExecutionHealthGateFraction, 1f, 0.48f),
                    radius,
                    0.3f);
                CombatVfx.Burst(
                    lockedAttackPoint,
                    new Color(0.44f, 0.1f, 0.72f),
                    SpecialistPhaseTwo ? 11 : 8,
                    2.4f,
                    0.22f);
            }
            else if (pendingAttack == PendingAttack.VaultSlam)
            {
                visual?.PresentSpecialistSkillImpact(
                    NetworkEnemyAction.VaultSlam,
                    lockedAttackPoint,
                    transform.forward);

                // This radius repeats the begin-time ring. Phase one damage is 18 times
                // DifficultyMultiplier, and phase two uses TrinityRetaliationDamage instead.
                var radius = SpecialistPhaseTwo ? 4.1f : 3.65f;
                Game.DamagePartyInRadius(
                    lockedAttackPoint,
                    radius,
                    (SpecialistPhaseTwo ? TrinityRetaliationDamage : 18f) * DifficultyMultiplier,
                    NetworkEnemyAction.VaultSlam);
                CombatVfx.Ring(
                    lockedAttackPoint,
                    new Color(1f, 0.72f, 0.18f),
                    radius,
                    0.32f);
                CombatVfx.Burst(
                    lockedAttackPoint,
                    Color.white,
                    SpecialistPhaseTwo ? 13 : 10,
                    3f,
                    0.22f);
                CombatCameraFeedback.Impulse(0.18f, 0.24f, 1.8f, 0.045f);
            }
            else if (pendingAttack == PendingAttack.ChampionCross)
            {
                // The same 90-degree yaw used for the secondary telegraph. Both lanes start from
                // where the enemy stands at impact.
                var perpendicular = Quaternion.Euler(0f, 90f, 0f) * lockedAttackDirection;
                var halfWidth = SpecialistPhaseTwo ? 0.84f : 0.72f;
                // Both lanes get the same half-width and damage. A party member standing where the
                // lanes overlap, near the enemy, is covered by both DamagePartyInLine calls.
                var damage = (SpecialistPhaseTwo ? 19f : 17f) * DifficultyMultiplier;
                Game.DamagePartyInLine(
                    transform.position,
                    lockedAttackDirection,
                    SpecialistPhaseTwo ? 9.2f : 8.5f,
                    halfWidth,
                    damage,
                    NetworkEnemyAction.ChampionCross);
                Game.DamagePartyInLine(
                    transform.position,
                    perpendicular,
                    SpecialistPhaseTwo ? 6.8f : 6f,
                    halfWidth,
                    damage,
                    NetworkEnemyAction.ChampionCross);
                visual?.PresentSpecialistSkillImpact(
                    NetworkEnemyAction.ChampionCross,
                    transform.position,
                    lockedAttackDirection);
                // The bursts sit partway down each lane: 4 units along the main lane and 3 along
                // the perpendicular one.
                CombatVfx.Burst(
                    transform.position + lockedAttackDirection * 4f,
                    new Color(1f, 0.28f, 0.1f),
                    7,
                    2.8f,
                    0.22f);
                CombatVfx.Burst(
                    transform.position + perpendicular * 3f,
                    new Color(1f, 0.52f, 0.16f),
                    6,
                    2.4f,
                    0.22f);
                CombatCameraFeedback.Impulse(0.15f, 0.2f, 1.7f, 0.035f);
            }

            // Resetting here ends the pending state for every kind. The cooldowns set at begin
            // keep running separately.
            pendingAttack = PendingAttack.None;
            lockedAttackTarget = null;
            lockedAttackCompanion = null;
        }

        /// <summary>
        /// The 0.01 squared threshold means a flattened length of 0.1. For example, (0.05, 2, 0.05)
        /// flattens to a squared length of 0.005 and becomes Vector3.forward.
        /// </summary>
        private static Vector3 FlattenedDirection(Vector3 direction)
        {
            direction.y = 0f;
            return direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
        }

        /// <summary>
        /// Eases the rotation toward the flattened direction by a fraction of Time.deltaTime times
        /// 9 each frame, about 0.15 at 60 fps. Horizontal lengths of 0.1 or less leave the rotation
        /// unchanged.
        /// </summary>
        private void TurnToward(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 9f);
            }
        }

        /// <summary>
        /// The default rune uses base damage 11, speed 8 and lifetime 1.4 through the overloads
        /// below, so it travels 11.2 units before expiring.
        /// </summary>
        private void FireRune(Vector3 direction)
        {
            FireRune(direction, 11f);
        }

        private void FireRune(Vector3 direction, float baseDamage)
        {
            FireRune(direction, baseDamage, 8f, 1.4f);
        }

        private void FireRune(
            Vector3 direction,
            float baseDamage,
            float speed,
            float lifetimeSeconds,
            ulong networkTargetClientId = ulong.MaxValue,
            HeroRoleId? targetRole = null,
            byte volleySlot = 255,
            int volleySequence = 0,
            BossRuneLaunchPlan launchPlan = default,
            int launchSlot = -1)
        {
            visual?.StopRuneCharge();
            // Without a visual, the origin is 1 unit above the root and 0.6 along the direction.
            var origin = visual != null
                ? visual.GetAttackReleasePosition(direction)
                : transform.position + Vector3.up + direction * 0.6f;
            // Difficulty scaling happens once here, e.g. 11 base at a multiplier of 1.2 gives
            // 13.2. Neither spawn path below scales it again.
            var damage = baseDamage * DifficultyMultiplier;
            // warningDirection keeps the caller's direction before any launch plan replaces it. It
            // is used for the axis-error angle and the traces.
            var warningDirection = direction;
            // A plan with a positive Count replaces the direction with one computed from its slot
            // and this release origin. Otherwise the caller's direction is kept.
            var hasLaunchPlan = launchPlan.Count > 0;
            if (hasLaunchPlan)
            {
                direction = launchPlan.DirectionFrom(launchSlot, origin);
            }
            DevelopmentCaptureAttackOrigin(origin);
            // Records the angle in degrees between the warned direction and the visual's last
            // release direction, but only when that release direction is longer than 0.1.
            if (visual != null && visual.LastAttackReleaseDirection.sqrMagnitude > 0.01f)
            {
                DevelopmentRuneReleaseAxisError = Vector3.Angle(
                    warningDirection,
                    visual.LastAttackReleaseDirection);
            }
            if (hasLaunchPlan)
            {
                // Logged only for launch-plan releases, with the plan's aim point next to the
                // warned and final directions.
                Debug.Log(string.Format(
                    "[LockedBossRuneRelease] frame={0} enemy={1} phase={2} slot={3} aim={4} origin={5} " +
                    "warningDirection={6} direction={7} preserveLockedPitch=True singleSocket=True " +
                    "currentTargetReaim=False",
                    Time.frameCount,
                    GetInstanceID(),
                    BossPhase,
                    launchSlot,
                    launchPlan.GetAimPoint(launchSlot).ToString("F6"),
                    origin.ToString("F6"),
                    warningDirection.ToString("F6"),
                    direction.ToString("F6")));
            }
            // Only writes a log line; nothing used by the spawn below is changed.
            if (NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
            {
                Debug.Log(string.Format(
                    "[OriginalRuneReleaseTiming] pid={0} frame={1} stamp={2} frequency={3} " +
                    "stage=release enemy={4} volley={5} slot={6} path={7} action={8} " +
                    "beginFrame={9} beginObserved={10} beginElapsed={11:R} duration={12:R} " +
                    "remaining={13:R} timeScale={14:R} delta={15:R} agentScale={16} " +
                    "origin={17} localOrigin={18} {19} readOnly=True collisionChanged=False",
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    Time.frameCount,
                    System.Diagnostics.Stopwatch.GetTimestamp(),
                    System.Diagnostics.Stopwatch.Frequency,
                    networkEnemy?.NetworkObjectId,
                    volleySequence,
                    volleySlot,
                    developmentImmediateRuneRelease
                        ? "staged-immediate"
                        : bossAction == BossAction.FissureVolley ? "boss-resolve" : "ordinary-rune",
                    bossAction,
                    developmentFissureBeginFrame,
                    developmentFissureBeginFrame >= 0,
                    developmentFissureBeginFrame >= 0
                        ? Time.timeAsDouble - developmentFissureBeginTime
                        : -1d,
                    bossActionDuration,
                    bossActionWindup,
                    Time.timeScale,
                    Time.deltaTime,
                    transform.lossyScale.ToString("F6"),
                    origin.ToString("F6"),
                    transform.InverseTransformPoint(origin).ToString("F6"),
                    visual?.DevelopmentRunePoseReadout()));
            }
            // On the server, for each active co-op player that reports IsServer, this samples the
            // player's position at the current server time and raises it 0.45. It then tests
            // whether the rune's finite path touches a 0.85 radius around that point. With speed 8
            // and lifetime 1.4 the tested segment is 11.2 units long. The result is only logged.
            if (NetworkEnemyAgent.DevelopmentOriginalRuneCallbackSmoke
                && networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (var coopPlayer in CoopNetworkPlayer.ActivePlayers)
                {
                    if (coopPlayer == null || !coopPlayer.IsServer) continue;
                    var sampled = coopPlayer.TrySampleServerCombatPosition(
                        networkEnemy.NetworkManager.ServerTime.Time,
                        out var reconstructionSample);
                    var reconstructed = reconstructionSample + Vector3.up * 0.45f;
                    var end = origin + direction.normalized * speed * lifetimeSeconds;
                    var horizontalIntersects = sampled
                        && HostileAttackGeometry.SegmentHitProgress(
                            origin, end, reconstructed, 0.85f, out _);
                    Debug.Log(string.Format(
                        "[OriginalRuneReleaseGeometry] frame={0} volley={1} slot={2} origin={3} " +
                        "direction={4} speed={5:R} lifetime={6:R} radius=0.85 player={7}/{8} " +
                        "actor={9} sampled={10} sample={11} center={12} verticalGap={13:R} " +
                        "finiteSegmentIntersects={14} readOnly=True stagedPositions=True " +
                        "naturalCombat=False",
                        Time.frameCount, volleySequence, volleySlot,
                        origin.ToString("F6"), direction.ToString("F6"), speed, lifetimeSeconds,
                        coopPlayer.OwnerClientId, coopPlayer.RoleId,
                        coopPlayer.transform.GetInstanceID(), sampled,
                        reconstructionSample.ToString("F6"), reconstructed.ToString("F6"),
                        Mathf.Abs(origin.y - reconstructed.y), horizontalIntersects));
                }
            }
            // A spawned server enemy creates the networked projectile and returns, so the local
            // SpawnTuned calls below never run for it.
            if (networkEnemy != null && networkEnemy.IsSpawned && networkEnemy.IsServer)
            {
                networkEnemy.SpawnRuneProjectile(
                    Game,
                    origin,
                    direction,
                    damage,
                    speed,
                    lifetimeSeconds,
                    networkTargetClientId,
                    targetRole,
                    volleySlot,
                    volleySequence,
                    hasLaunchPlan);
                return;
            }
            // Preserve the ordinary natural rune: these presentation-only markers
            // observe its actual arguments and spawn function, but do not supply or
            // alter any of them.
            if (IsBoss && DevelopmentNaturalRuneTraceEnabled)
            {
                // Pre-increment, so the first traced release is numbered 1.
                var releaseSequence = ++developmentNaturalRuneReleaseSequence;
                Debug.Log(string.Format(
                    "[NaturalRuneOrigin] pid={0} frame={1} stamp={2} frequency={3} enemy={4} release={5} " +
                    "archetype={6} phase={7} wave={8} healthFraction={9:R} beginFrame={10} " +
                    "beginElapsed={11:R} duration={12:R} remaining={13:R} delay={14:R} origin={15} " +
                    "direction={16} speed={17:R} lifetime={18:R} damage={19:R} {20} readOnly=True " +
                    "fixedPositions=False forcedPhase=False syntheticInput=True presentMatch=False",
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    Time.frameCount,
                    System.Diagnostics.Stopwatch.GetTimestamp(),
                    System.Diagnostics.Stopwatch.Frequency,
                    GetInstanceID(),
                    releaseSequence,
                    Archetype,
                    BossPhase,
                    Game?.Wave,
                    HealthFraction,
                    developmentFissureBeginFrame,
                    developmentFissureBeginFrame >= 0
                        ? Time.timeAsDouble - developmentFissureBeginTime
                        : -1d,
                    bossActionDuration,
                    bossActionWindup,
                    SpawnDelay,
                    origin.ToString("F6"),
                    direction.ToString("F6"),
                    speed,
                    lifetimeSeconds,
                    damage,
                    visual?.DevelopmentRunePoseReadout()));
                DevelopmentTraceNaturalRuneLaneRelease(releaseSequence, warningDirection, direction, origin,
                    speed, lifetimeSeconds, hasLaunchPlan,
                    hasLaunchPlan ? launchPlan.GetAimPoint(launchSlot) : Vector3.zero);
                // Temporarily wraps the spawn observer so the projectile from this release is
                // tagged with this enemy's instance id and release number. Any earlier observer is
                // still invoked, and the finally block restores it even if SpawnTuned throws.
                System.Action<EnemyProjectile> previousObserver = EnemyProjectile.DevelopmentSpawnObserver;
                EnemyProjectile.DevelopmentSpawnObserver = projectile =>
                {
                    projectile.DevelopmentObserveNaturalRuneSource(GetInstanceID(), releaseSequence);
                    previousObserver?.Invoke(projectile);
                };
                try
                {
                    EnemyProjectile.SpawnTuned(Game, origin, direction, damage, speed, lifetimeSeconds);
                }
                finally
                {
                    EnemyProjectile.DevelopmentSpawnObserver = previousObserver;
                }
                return;
            }
            // The untraced local path uses the same arguments as the traced call above.
            EnemyProjectile.SpawnTuned(Game, origin, direction, damage, speed, lifetimeSeconds);
        }

        /// <summary>
        /// Without a visual, the origin is 0.9 up and 0.42 along the normalized direction.
        /// </summary>
        private void DevelopmentRecordAttackOrigin(Vector3 direction)
        {
            var origin = visual != null
                ? visual.GetAttackReleasePosition(direction)
                : transform.position + Vector3.up * 0.9f + direction.normalized * 0.42f;
            DevelopmentCaptureAttackOrigin(origin);
            // The flag is cleared before each capture, so a contact from an earlier attack is
            // never reported for this one.
            DevelopmentContactCandidateObserved = false;
            if (visual != null
                && visual.DevelopmentCaptureContactPose(
                    direction,
                    out var contactPosition,
                    out var contactGap))
            {
                DevelopmentContactCandidateObserved = true;
                DevelopmentContactCandidatePosition = contactPosition;
                DevelopmentContactCandidateSocketDistance = contactGap;
            }
        }

        /// <summary>
        /// Stores the origin in world and local space and its distance from the root. The socket
        /// distance is positive infinity when there is no visual. Each call also increments the
        /// sample count.
        /// </summary>
        private void DevelopmentCaptureAttackOrigin(Vector3 origin)
        {
            DevelopmentLastAttackOrigin = origin;
            DevelopmentLastAttackOriginLocal = transform.InverseTransformPoint(origin);
            DevelopmentLastAttackRootDistance = Vector3.Distance(origin, transform.position);
            DevelopmentLastAttackSocketDistance = visual != null
                ? visual.DevelopmentAttackSocketDistance(origin)
                : float.PositiveInfinity;
            DevelopmentAttackOriginSamples++;
            DevelopmentTraceTimingSnapshot("origin");
        }

        /// <summary>
        /// Rebuilds combatTarget and targetCompanion from scratch and resets the 0.28 retarget
        /// delay. Both stay null when no candidate qualifies. Each candidate's distance is divided
        /// by a weight, and the lowest result wins. For example, a Bram player 9 units away scores
        /// about 4.86 and beats a companion 6 units away with threat multiplier 1.
        /// </summary>
        private void RefreshCombatTarget()
        {
            using var retargetScope = RetargetMarker.Auto();
            retargetCooldown = 0.28f;
            combatTarget = null;
            targetCompanion = null;
            var best = float.MaxValue;
            // Computed once before the loops and passed to ShouldDeferReviveProtectedTarget for
            // every candidate, so all candidates are judged against the same availability.
            bool reviveProtectedPlayerAvailable =
                HasUnprotectedLivingTarget(null);

            // While its timer runs, a forced target overrides weighting, as long as its companion
            // is not downed and its network player still has health.
            if (forcedTargetRemaining > 0f
                && forcedTarget != null
                && (forcedCompanion == null || !forcedCompanion.IsDowned)
                && (forcedNetworkPlayer == null || forcedNetworkPlayer.Health > 0f))
            {
                combatTarget = forcedTarget;
                targetCompanion = forcedCompanion;
                return;
            }
            // Clears the forced state once it lapses or becomes invalid, so it cannot be picked up
            // again on a later refresh.
            forcedTarget = null;
            forcedCompanion = null;
            forcedNetworkPlayer = null;
            forcedTargetRemaining = 0f;

            if (Game.Player != null && !Game.Player.IsDefeated
                && !ShouldDeferReviveProtectedTarget(
                    IsLocalPlayerReviveProtected(),
                    reviveProtectedPlayerAvailable))
            {
                var playerWeight = Game.Player.Role != null && Game.Player.Role.Id == HeroRoleId.Bram
                    ? 1.85f
                    : 1f;
                // Guarding replaces the weight with 2.7 instead of multiplying it, so a guarding
                // Bram also gets 2.7.
                if (Game.Player.IsGuarding) playerWeight = 2.7f;
                best = Vector3.Distance(transform.position, Game.Player.transform.position) / playerWeight;
                combatTarget = Game.Player.transform;
            }

            foreach (var companion in Game.Companions)
            {
                if (companion == null || companion.IsDowned || companion.Role == null) continue;
                var weightedDistance = Vector3.Distance(transform.position, companion.transform.position) / companion.ThreatMultiplier;
                // Skipping on equal scores means an earlier candidate keeps a tie, so the local
                // player wins over an equally scored companion.
                if (weightedDistance >= best) continue;
                best = weightedDistance;
                combatTarget = companion.transform;
                targetCompanion = companion;
            }

            if (networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (var coopPlayer in CoopNetworkPlayer.ActivePlayers)
                {
                    // Skips null entries, players owned by this instance and players with no
                    // health. Revive-protected players are deferred according to the availability
                    // computed above.
                    if (coopPlayer == null || coopPlayer.IsOwner || coopPlayer.Health <= 0f) continue;
                    if (ShouldDeferReviveProtectedTarget(
                        coopPlayer.IsReviveProtected,
                        reviveProtectedPlayerAvailable)) continue;
                    var weight = coopPlayer.RoleId == HeroRoleId.Bram ? 1.85f : 1f;
                    var weightedDistance = Vector3.Distance(transform.position, coopPlayer.transform.position) / weight;
                    if (weightedDistance >= best) continue;
                    best = weightedDistance;
                    combatTarget = coopPlayer.transform;
                    // A co-op player is not a companion, so the companion link is cleared. This
                    // stops a companion from an earlier pick being locked in alongside this
                    // transform.
                    targetCompanion = null;
                }
            }
        }
    }
}
