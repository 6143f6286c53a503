/*
 * Runs one AI ally in the party each frame. Update counts down its timers, then takes the first of
 * these that applies: dodge a boss hazard, leave a boss floor hazard that lies across a rescue
 * path, revive a downed player or companion, finish a pending skill or attack windup, and
 * otherwise move and start a skill or basic attack. Skills and basic attacks run in two phases:
 * Use* stores a target and a windup, Update counts the windup down, and Resolve* applies the
 * effect and starts recovery. Revive state lives on the downed ally and is fed from outside
 * through ChannelRevive and BreakReviveChannel. Configure must run before Update acts, because
 * Update returns early while Role is null.
 */
using System.Linq;

using Unity.Profiling;

using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Needs Game assigned and Configure called; until then Update does nothing. Every movement
    /// step goes through Game.ClampToArena.
    /// </summary>
    public class CoopCompanion : MonoBehaviour
    {
        /// <summary>
        /// Wraps the whole Update body so profiler captures show its cost as one block.
        /// </summary>
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "CoopCompanion.Update");

        /// <summary>
        /// Set only in Configure. Gates every Development* counter increment and the Debug.Log
        /// traces, so with it off those counters stay at their initial values.
        /// </summary>
        private bool developmentObserveBossRescueDamage;

        internal float DevelopmentInitialAttackCooldown { get; private set; }
        internal float DevelopmentInitialSkillCooldown { get; private set; }
        /// <summary>
        /// Incremented only when a hit lands while a player revive channel is active and
        /// developmentObserveBossRescueDamage is set.
        /// </summary>
        public int DevelopmentPlayerRescueDamageInterruptions { get; private set; }
        public int DevelopmentPlayerRescueFloorInterruptions { get; private set; }
        public int DevelopmentRescueFloorEvasions { get; private set; }
        /// <summary>
        /// Stays -1 until the first rescue floor escape is latched with
        /// developmentObserveBossRescueDamage set.
        /// </summary>
        public int DevelopmentLastRescueFloorSequence { get; private set; } = -1;
        /// <summary>
        /// Counts frames on which a prism escape was chosen while a floor hazard was published. The
        /// retained variant below counts frames after the floor has gone.
        /// </summary>
        public int DevelopmentCombinedPrismFloorFrames { get; private set; }
        public int DevelopmentRetainedPrismAfterFloorFrames { get; private set; }
        /// <summary>
        /// True from the moment a prism sweep escape is stored until ClearPrismFloorEscape runs.
        /// </summary>
        public bool DevelopmentPrismEscapeRetained => retainedPrismBoss != null;

        public AscentGame Game { get; set; }
        public HeroRoleDefinition Role { get; private set; }

        public float Health { get; private set; }
        public float MaxHealth { get; private set; }
        /// <summary>
        /// Returns 1 when MaxHealth is not positive, as it is before Configure, so callers never
        /// divide by zero.
        /// </summary>
        public float HealthFraction => MaxHealth > 0f ? Health / MaxHealth : 1f;
        public bool IsDowned { get; private set; }
        public bool IsGuarding => guardRemaining > 0f;
        public bool IsPartyShielded => partyShieldRemaining > 0f;
        public float PartyShieldRemaining => Mathf.Max(0f, partyShieldRemaining);
        public float ReviveProgress { get; private set; } = 0f;
        /// <summary>
        /// Without a CharacterVisual the contact point is taken 0.55 units above the root.
        /// </summary>
        public Vector3 ReviveContactPosition => visual != null
            ? visual.ReviveContactPosition
            : transform.position + Vector3.up * 0.55f;
        /// <summary>
        /// Bram while guarding gives 3.2, Bram otherwise 1.7, and every other role 0.82; a null
        /// Role also falls through to 0.82.
        /// </summary>
        public float ThreatMultiplier => Role?.Id == HeroRoleId.Bram ? IsGuarding ? 3.2f : 1.7f : 0.82f;
        public int BossHazardEvasions { get; private set; }
        /// <summary>
        /// Changes only when the boss or its warning action changes, not on every frame of one
        /// dodge.
        /// </summary>
        public NetworkEnemyAction LastBossHazardEvaded { get; private set; }
        public int CompanionRescuesStarted { get; private set; }
        public int CompanionRescuesCompleted { get; private set; }
        public int CompanionRescueInterruptions { get; private set; }
        public bool IsRescuingCompanion => rescueChanneling;
        /// <summary>
        /// Channeling toward a player target; the property above is also true while channeling
        /// toward a companion.
        /// </summary>
        public bool IsRescuingPlayer => rescueChanneling && playerRescueTarget != null;
        public int PlayerRescuesStarted { get; private set; }
        public int PlayerRescuesCompleted { get; private set; }
        public int PlayerRescueInterruptions { get; private set; }

        /// <summary>
        /// Cooldowns and recoveries are decremented without a floor in Update, so they go negative.
        /// Checks use &lt;= 0 and &gt; 0, never equality.
        /// </summary>
        private float attackCooldown;
        private float attackWindupRemaining;
        private float attackRecoveryRemaining;
        private float attackStepRemaining;
        private float attackStepTimeRemaining;
        private float skillCooldown;
        private float skillWindupRemaining;
        private float skillRecoveryRemaining;
        private float guardRemaining;
        private float partyShieldRemaining;
        private float flankSign;
        /// <summary>
        /// The three command timers are also decremented without a floor. A positive value means
        /// the command is still in force.
        /// </summary>
        private float focusCommandRemaining;
        private float rallyCommandRemaining;
        private float dangerCommandRemaining;
        /// <summary>
        /// Shared by rally and danger commands; a rally or danger command replaces it.
        /// </summary>
        private Vector3 commandPosition;
        /// <summary>
        /// -10 works as "long ago". Revive decay and the BreakReviveChannel window both compare
        /// against Time.time, so this value reads as no recent channel.
        /// </summary>
        private float lastReviveChannelTime = -10f;
        private EnemyAgent focusCommandTarget;
        private EnemyAgent pendingSkillTarget;
        private EnemyAgent pendingBasicTarget;
        /// <summary>
        /// Locked when an attack starts, then turned at a limited rate during windup. It also aims
        /// a ranged shot or a whiff when the target is gone.
        /// </summary>
        private Vector3 pendingAttackDirection;
        private CharacterVisual visual;
        private EnemyAgent activeHazardBoss;
        private NetworkEnemyAction activeHazardAction;
        private CoopCompanion rescueTarget;
        private PlayerHero playerRescueTarget;
        private bool rescueChanneling;
        /// <summary>
        /// Together with rescueFloorSequence this latches one escape point for each published floor
        /// hazard; -1 means nothing is latched.
        /// </summary>
        private Vector3 rescueFloorEscape;
        private int rescueFloorSequence = -1;
        /// <summary>
        /// Reset at the start of every TryGetBossHazardPosition call. It decides whether MoveToward
        /// applies readability separation that frame.
        /// </summary>
        private bool prismFloorEscapeSelected;
        /// <summary>
        /// Snapshot taken when a prism sweep escape is first chosen. The later fields are compared
        /// against the boss each frame to decide whether the same destination may be kept.
        /// </summary>
        private EnemyAgent retainedPrismBoss;
        private int retainedPrismRevision;
        private int retainedPrismFloorSequence;
        private Vector3 retainedPrismCenter;
        private Vector3 retainedPrismDirection;
        private Vector3 retainedPrismDestination;
        private GameObject reviveRingRoot;
        /// <summary>
        /// Twelve progress segments; UpdateReviveRing shows a prefix of them in proportion to
        /// ReviveProgress.
        /// </summary>
        private GameObject[] reviveProgressSegments;

        public void Configure(HeroRoleDefinition role)
        {
            // Role must be set before anything below, because ClearPrismFloorEscape and later
            // Update paths read Role.Id.
            Role = role;
            rescueFloorSequence = -1;
            ClearPrismFloorEscape();
            // The chosen role is playable solo, but it gets a dependable sidekick
            // profile: more survivability, lighter punishment, and modest damage
            // that does not erase boss gimmicks. This keeps Co-op fun without
            // pretending a second player is optional.
            MaxHealth = role.MaxHealth * 0.78f;
            Health = MaxHealth;
            IsDowned = false;
            ReviveProgress = 0f;
            // A random start between 0.1 and 0.4 s keeps several companions from swinging on the
            // same frame.
            attackCooldown = Random.Range(0.1f, 0.4f);
            attackWindupRemaining = 0f;
            attackRecoveryRemaining = 0f;
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            pendingBasicTarget = null;
            // Example: a SkillCooldown of 8 gives a first skill between 6 and 8.4 s in.
            skillCooldown = role.SkillCooldown * Random.Range(0.75f, 1.05f);
            skillWindupRemaining = 0f;
            skillRecoveryRemaining = 0f;
            pendingSkillTarget = null;
            DevelopmentInitialAttackCooldown = attackCooldown;
            DevelopmentInitialSkillCooldown = skillCooldown;
            // True only in ManualPlayReview storage scope and when either of the two listed
            // command-line arguments is present.
            developmentObserveBossRescueDamage = DevelopmentStorageScope.ManualPlayReview
                && (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentBossRescueTimedSmoke") >= 0
                    || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentBossSweepRescueTimedSmoke") >= 0);
            // The side of the arena centre this ally stands on at configure time fixes its flank.
            // A position exactly at x = 0 counts as +1.
            flankSign = transform.position.x >= 0f ? 1f : -1f;
            visual = GetComponent<CharacterVisual>();
            // Adds a CharacterVisual when none exists, so later code only has to handle a null
            // visual if AddComponent fails.
            if (visual == null) visual = gameObject.AddComponent<CharacterVisual>();
            visual.Configure(role);
        }

        internal void SwitchRoleBetweenRooms(HeroRoleDefinition role)
        {
            // Roles need different safe distances while pursuing a fight. Room
            // switching must select that distance before autonomy runs, and old
            // commands or casts cannot leak into another archetype's routine.
            float healthFraction = HealthFraction;
            // Captured before Configure, which resets health to full and revive progress to zero.
            bool wasDowned = IsDowned;
            float savedReviveProgress = ReviveProgress;
            // Releases any rescue channel and latched floor escape while the old role's visual is
            // still in place.
            StopRescueForRunResult();
            Configure(role);
            // Health carries over as a fraction of the new MaxHealth. Example: 39 of 78 is 0.5,
            // which becomes 30 of a new MaxHealth of 60.
            RestoreCheckpoint(healthFraction, wasDowned);
            // RestoreCheckpoint zeroes ReviveProgress, so the saved value is put back after it.
            ReviveProgress = savedReviveProgress;
            gameObject.name = $"Co-op Companion {role.DisplayName}";
        }

        private void Update()
        {
            using (UpdateMarker.Auto())
            {
            // No simulation during menus, route choice, room transitions, intros, pause or once
            // the run has ended. Timers are frozen too, because the countdowns below are skipped.
            if (Game == null || Role == null || Game.ChoosingHero || Game.ChoosingRoute || Game.IsRoomTransitioning
                || Game.IsHeroIntroPlaying || Game.IsPaused || Game.IsRunOver || Game.IsRunComplete) return;
            // A downed ally only decays its revive progress and animates its ring. Other
            // companions move it toward standing again through ChannelRevive.
            if (IsDowned)
            {
                // A downed ally can no longer spend a retained route.
                ClearPrismFloorEscape();
                UpdateRevive();
                return;
            }

            // Guard and shield are floored at zero because IsGuarding, IsPartyShielded and
            // PartyShieldRemaining expose them directly.
            guardRemaining = Mathf.Max(0f, guardRemaining - Time.deltaTime);
            partyShieldRemaining = Mathf.Max(0f, partyShieldRemaining - Time.deltaTime);
            attackCooldown -= Time.deltaTime;
            attackRecoveryRemaining -= Time.deltaTime;
            skillCooldown -= Time.deltaTime;
            skillRecoveryRemaining -= Time.deltaTime;
            focusCommandRemaining -= Time.deltaTime;
            rallyCommandRemaining -= Time.deltaTime;
            dangerCommandRemaining -= Time.deltaTime;
            // Separation is applied on every standing frame before any branch, so allies are
            // pushed apart even while planted in a windup or rescuing.
            MaintainReadabilitySeparation();

            // Boss hazard avoidance comes first: it drops any rescue channel and cancels windups
            // before moving.
            if (TryGetBossHazardPosition(out Vector3 hazardSafePosition))
            {
                InterruptCompanionRescue();
                CancelCombatPlantForHazard();
                // A retained step away from a prism is learning rather than
                // committed trading. If it happens to clear the sweep floor,
                // do not continue to the recovery point: any frame still
                // outside the retained band can be caught by the same sweep.
                MoveToward(hazardSafePosition, !prismFloorEscapeSelected);
                return;
            }
            // Keep the last hostile decision only while its floor is still
            // published. Once the sweep resolves, its projectile happily
            // hidden by the finished action, and its wider
            // counterplay window opening, ordinary autonomy resumes. A fixed
            // revision alone would otherwise be a permanent evasion hook.
            activeHazardBoss = null;
            // Cleared only on frames with no boss hazard, so a new hazard with the same boss and
            // action after a gap counts as a fresh evasion.
            activeHazardAction = NetworkEnemyAction.None;

            // Second priority: a floor hazard crossing the path to a downed ally. Movement skips
            // separation so the latched point is reached exactly.
            if (TryGetRescueFloorEscape(out Vector3 rescueHazardSafePosition))
            {
                if (developmentObserveBossRescueDamage && rescueChanneling && playerRescueTarget != null && playerRescueTarget.IsDefeated)
                    DevelopmentPlayerRescueFloorInterruptions++;
                InterruptCompanionRescue();
                CancelCombatPlantForHazard();
                MoveToward(rescueHazardSafePosition, false);
                return;
            }

            // While a rescue is under way it returns true and owns the frame, so no windups or
            // attacks start.
            if (TryHandleCompanionRescue()) return;

            // Skill windup is checked before attack windup. Both plant the ally with zero movement
            // until resolved.
            if (skillWindupRemaining > 0f)
            {
                skillWindupRemaining -= Time.deltaTime;
                visual?.SetMovement(0f);
                // Only tracks the target while it lives; the skill still resolves against
                // FindClosestEnemy if the target dies.
                if (pendingSkillTarget != null && !pendingSkillTarget.IsDying)
                    TurnToward(pendingSkillTarget.transform.position - transform.position);
                if (skillWindupRemaining <= 0f) ResolveRoleSkill();
                return;
            }
            if (attackWindupRemaining > 0f)
            {
                attackWindupRemaining -= Time.deltaTime;
                visual?.SetMovement(0f);
                UpdateAttackStep();
                UpdateLockedAttackFacing();
                if (attackWindupRemaining <= 0f) ResolveBasicAttack();
                return;
            }

            // Also clears an expired or dead focus command as a side effect.
            EnemyAgent target = FindClosestEnemy();
            // Order of precedence: danger evade, then rally formation, then player formation when
            // there are no enemies, then a role combat position.
            Vector3 destination = dangerCommandRemaining > 0f
                ? GetDangerEvadePosition()
                : rallyCommandRemaining > 0f ? GetCommandFormationPosition()
                : target == null ? GetFormationPosition() : GetCombatPosition(target);
            MoveToward(destination);

            // Under a danger command the ally moves but never starts an attack or skill.
            if (dangerCommandRemaining > 0f) return;

            if (target == null) return;
            float targetDistance = Vector3.Distance(transform.position, target.transform.position);
            TurnToward(target.transform.position - transform.position);
            // The ally can still move and turn during recovery, but cannot start a new action
            // until both recoveries have run out.
            if (skillRecoveryRemaining > 0f || attackRecoveryRemaining > 0f) return;
            // The skill is checked first, so when both are ready the skill is used and the basic
            // attack waits.
            if (skillCooldown <= 0f && ShouldUseSkill(target, targetDistance))
            {
                UseRoleSkill(target);
                return;
            }
            if (attackCooldown <= 0f && targetDistance <= Role.AttackRange)
            {
                UseBasicAttack(target);
            }
            }
        }

        /// <summary>
        /// Returns the focused enemy while its command is active and it lives. Otherwise it clears
        /// the focus and returns the nearest live enemy by 3D distance, or null when none remain.
        /// </summary>
        private EnemyAgent FindClosestEnemy()
        {
            if (focusCommandRemaining > 0f && focusCommandTarget != null && !focusCommandTarget.IsDying)
                return focusCommandTarget;
            focusCommandTarget = null;
            focusCommandRemaining = 0f;
            return Game.Enemies
                .Where(enemy => enemy != null && !enemy.IsDying)
                .OrderBy(enemy => Vector3.Distance(transform.position, enemy.transform.position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns true for the first live boss, in Game.Enemies order, that publishes a prism
        /// safety position for this role; later bosses are not checked that frame. The out position
        /// is the boss's safe spot, possibly replaced by a retained or freshly chosen sweep floor
        /// escape.
        /// </summary>
        private bool TryGetBossHazardPosition(out Vector3 position)
        {
            position = default;
            // Reset every call, so a false result or a non-prism hazard always yields
            // separation-enabled movement.
            prismFloorEscapeSelected = false;
            foreach (EnemyAgent enemy in Game.Enemies)
            {
                if (enemy == null || enemy.IsDying || !enemy.IsBoss) continue;
                if (!enemy.TryGetPrismSafetyPosition(Role.Id, out position)) continue;
                // Counts a dodge once for each boss and action pair. Sixty frames of the same
                // warning add one evasion, not sixty.
                if (activeHazardBoss != enemy || activeHazardAction != enemy.CurrentWarningAction)
                {
                    activeHazardBoss = enemy;
                    activeHazardAction = enemy.CurrentWarningAction;
                    LastBossHazardEvaded = activeHazardAction;
                    BossHazardEvasions++;
                }
                bool hasFloor = Game.TryGetBossFloorHazard(out Vector3 floorCenter, out float floorRadius, out int floorSequence);
                // The stored escape is kept only for the same boss, on a host rather than a
                // network replica, when the floor is gone or still has the sequence it was chosen
                // under, and when the pure check below passes.
                bool handOffRetainedPrism = retainedPrismBoss == enemy
                    && !Game.NetworkReplicaActive && (!hasFloor || floorSequence == retainedPrismFloorSequence)
                    && CanRetainPrismFloorEscape(
                        enemy.CurrentWarningAction,
                        retainedPrismRevision,
                        enemy.CurrentBossNavigationActionRevision,
                        retainedPrismCenter,
                        enemy.CurrentPrismCenter,
                        retainedPrismDirection,
                        enemy.CurrentPrismDirection,
                        transform.position,
                        retainedPrismDestination,
                        hasFloor,
                        floorCenter,
                        floorRadius);
                if (handOffRetainedPrism)
                {
                    position = retainedPrismDestination;
                    prismFloorEscapeSelected = true;
                    if (developmentObserveBossRescueDamage && !hasFloor) DevelopmentRetainedPrismAfterFloorFrames++;
                }
                else ClearPrismFloorEscape();

                // For a survivable sweep, first select the side with the
                // longer finite floor path here. This keeps the prism arm
                // retained after the shared first-floor handoff instead of
                // replacing it with a fresh follower-specific pivot each
                // frame. The helper uses the same floor height as the hazard
                // publication, so no inertial root height can hide a strike.
                if (!handOffRetainedPrism && enemy.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep && hasFloor
                    && EnemyAgent.TrySelectPrismSweepFloorEscape(
                        enemy.CurrentPrismCenter,
                        enemy.CurrentPrismDirection,
                        position,
                        transform.position,
                        floorCenter,
                        floorRadius,
                        out Vector3 selectedPrismEscape))
                {
                    position = selectedPrismEscape;
                    prismFloorEscapeSelected = true;
                    // Stores everything CanRetainPrismFloorEscape later compares, so the same
                    // destination is kept while the boss's sweep revision, centre and direction
                    // stay the same.
                    retainedPrismBoss = enemy;
                    retainedPrismRevision = enemy.CurrentBossNavigationActionRevision;
                    retainedPrismFloorSequence = floorSequence;
                    retainedPrismCenter = enemy.CurrentPrismCenter;
                    retainedPrismDirection = enemy.CurrentPrismDirection;
                    retainedPrismDestination = position;
                }
                // Trace output only; it does not change position or the return value.
                if (developmentObserveBossRescueDamage && prismFloorEscapeSelected)
                {
                    if (hasFloor) DevelopmentCombinedPrismFloorFrames++;
                    Debug.Log($"[BossRescueCombinedEscape] frame={Time.frameCount} actor={GetInstanceID()} boss={enemy.GetInstanceID()} "
                        + $"sequence={floorSequence} position={transform.position:R} destination={position:R} "
                        + $"floorCenter={floorCenter:R} floorRadius={floorRadius:R} hasFloor={hasFloor} retained={handOffRetainedPrism} "
                        + $"revision={enemy.CurrentBossNavigationActionRevision} originalFloorSequence={retainedPrismFloorSequence} "
                        + "checkedFiniteRayPath=True placementTime=True");
                }
                return true;
            }
            // No boss published a safety position this frame, so any stored prism escape is
            // dropped.
            ClearPrismFloorEscape();
            return false;
        }

        /// <summary>
        /// Centre, direction and destination are left as they were; every reader checks
        /// retainedPrismBoss first, and the null here makes them unused.
        /// </summary>
        private void ClearPrismFloorEscape()
        {
            retainedPrismBoss = null;
            retainedPrismRevision = 0;
            retainedPrismFloorSequence = -1;
            prismFloorEscapeSelected = false;
        }

        /// <summary>
        /// A disabled ally keeps no stored escape that could be reused after it is enabled again.
        /// </summary>
        private void OnDisable() => ClearPrismFloorEscape();

        // Sweep and its due prism can share one floor hazard. The destination
        // direction is stable across floor-membership changes without also
        // retaining for every adjacent prism density change.
        public static bool CanRetainPrismFloorEscape(
            NetworkEnemyAction action,
            int storedRevision, int currentRevision,
            Vector3 storedCenter, Vector3 center, Vector3 storedDirection, Vector3 direction,
            Vector3 current, Vector3 destination, bool hasFloor, Vector3 floorCenter, float floorRadius)
        {
            // Every condition must hold: the action is still BossPrismSweep, the navigation
            // revision is unchanged, centre and direction match (Unity's approximate Vector3
            // equality), the destination lies more than floorRadius + 0.9 from a published floor
            // centre (radius 3 needs more than 3.9), and the path from current to destination
            // still passes the sweep check.
            return action == NetworkEnemyAction.BossPrismSweep && storedRevision == currentRevision
                && storedCenter == center && storedDirection == direction
                && (!hasFloor || !HostileAttackGeometry.InsideCircle(destination, floorCenter, floorRadius + 0.9f))
                && EnemyAgent.PrismSweepEscapePathClear(center, direction, current, destination);
        }

        // Destination-only checks miss chord-clipped paths, especially for a
        // predicted rescue approach. Project the complete finite route onto
        // the same horizontal disk. The 0.35m margin is a rescue path profile:
        // it allows an ally to touch while avoiding a strictly diameter approach.
        public static bool RescuePathThreatenedByFloorHazard(Vector3 from, Vector3 to, Vector3 center, float radius)
        {
            // Parameters are value copies, so flattening them to y = 0 does not affect the caller.
            center.y = to.y = from.y = 0f;
            Vector3 segment = to - from;
            // t is the clamped projection of the centre onto the segment; a near-zero segment
            // collapses to the start point.
            float t = segment.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(center - from, segment) / segment.sqrMagnitude) : 0f;
            // Example: from (0,0,0) to (10,0,0), centre (5,0,2). The closest point is (5,0,0) with
            // squared distance 4. Radius 1.5 gives a threshold of 1.85² ≈ 3.42, so the path is
            // clear; radius 1.7 gives 2.05² ≈ 4.20, so it is threatened.
            return (from + segment * t - center).sqrMagnitude <= (radius + 0.35f) * (radius + 0.35f);
        }

        // Choose the nearest side just outside the same boss-visible hazard:
        // safety always wins; stopping two metres away could leave a revive or
        // rescue action channeling beneath a laser.
        public static Vector3 RescueFloorEscapePosition(Vector3 position, Vector3 center, float radius, Vector3 fallback)
        {
            // Pushes radially out from the centre. When standing on the centre it uses the
            // flattened fallback, and when that is also zero it uses world forward.
            Vector3 away = position - center; away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) { away = fallback; away.y = 0f; }
            if (away.sqrMagnitude < 0.0001f) away = Vector3.forward;
            // Example: position (2,0,0), centre at the origin, radius 3 gives (4,0,0), one unit
            // beyond the edge, at the centre's height.
            return center + away.normalized * (radius + 1f);
        }

        private bool TryGetRescueFloorEscape(out Vector3 position)
        {
            position = default;
            // A defeated player takes precedence over a downed companion target; with neither, no
            // rescue escape applies.
            Transform rescued = playerRescueTarget != null && playerRescueTarget.IsDefeated ? playerRescueTarget.transform
                : rescueTarget != null && rescueTarget.IsDowned ? rescueTarget.transform : null;
            // With no rescue or no published floor the latch is cleared, so the next hazard is
            // evaluated fresh.
            if (rescued == null || !Game.TryGetBossFloorHazard(out var center, out var radius, out var floorSequence))
            { rescueFloorSequence = -1; return false; }
            // Latch one unavoidable hazard member per pursuit. Without this,
            // channel movement can make the target path cross on one frame and
            // clear on another, alternating between escape and rescue instead
            // of committing to either completion or a retreat.
            if (rescueFloorSequence != floorSequence)
            {
                if (!RescuePathThreatenedByFloorHazard(transform.position, GetRescuePosition(rescued.position), center, radius))
                { rescueFloorSequence = -1; return false; }
                // The escape point is clamped into the arena once, at latch time.
                rescueFloorEscape = Game.ClampToArena(RescueFloorEscapePosition(
                    transform.position, center, radius, transform.forward));
                rescueFloorSequence = floorSequence;
                if (developmentObserveBossRescueDamage)
                {
                    DevelopmentRescueFloorEvasions++;
                    DevelopmentLastRescueFloorSequence = floorSequence;
                    Debug.Log($"[BossRescueFloorEscape] frame={Time.frameCount} actor={GetInstanceID()} sequence={floorSequence} "
                        + $"position={transform.position:R} destination={rescueFloorEscape:R} center={center:R} "
                        + $"radius={radius:R} channel={IsRescuingPlayer} readOnly=True");
                }
            }
            position = rescueFloorEscape;
            return true;
        }

        /// <summary>
        /// Clears windups, step motion and pending targets, but leaves cooldowns and recoveries. A
        /// cancelled cast has already spent its cooldown in UseRoleSkill or UseBasicAttack.
        /// </summary>
        private void CancelCombatPlantForHazard()
        {
            // Checked before skillWindupRemaining is zeroed below, so skill presentation is
            // cancelled only when a cast was actually in windup.
            if (skillWindupRemaining > 0f) visual?.CancelSkillPresentation();
            attackWindupRemaining = 0f;
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            pendingBasicTarget = null;
            skillWindupRemaining = 0f;
            pendingSkillTarget = null;
            visual?.CancelAttackPlant();
        }

        /// <summary>
        /// Returns true whenever a rescue owns this frame, whether approaching or channeling. A
        /// false return hands control back to combat in Update.
        /// </summary>
        private bool TryHandleCompanionRescue()
        {
            // When the player goes down, every companion drops its companion rescue and breaks
            // that channel. Only the ally Game designates goes on to the player; the others return
            // false and fight.
            if (Game.Player != null && Game.Player.IsDefeated && playerRescueTarget == null)
            {
                // Allies downed before the player may be dispersed across
                // several pockets. Break their personal channels before engaging
                // the one designated player lane.
                if (rescueTarget != null && rescueTarget.IsDowned) rescueTarget.BreakReviveChannel();
                rescueTarget = null;
                rescueChanneling = false;
                if (!IsDesignatedPlayerRescuer()) return false;
            }
            // Picks a new target only when the current one no longer needs help: the defeated
            // player first, otherwise the nearest downed companion by squared distance. The
            // Started counters therefore count target choices.
            if ((playerRescueTarget == null || !playerRescueTarget.IsDefeated)
                && (rescueTarget == null || !rescueTarget.IsDowned))
            {
                rescueChanneling = false;
                rescueTarget = null;
                playerRescueTarget = null;
                if (Game.Player != null && Game.Player.IsDefeated)
                {
                    playerRescueTarget = Game.Player;
                    PlayerRescuesStarted++;
                }
                else
                {
                    rescueTarget = Game.Companions
                        .Where(companion => companion != null && companion != this && companion.IsDowned)
                        .OrderBy(companion => Vector3.SqrMagnitude(companion.transform.position - transform.position))
                        .FirstOrDefault();
                    if (rescueTarget != null) CompanionRescuesStarted++;
                }
                if (rescueTarget == null && playerRescueTarget == null) return false;
            }

            // Any windup is abandoned while rescuing.
            CancelCombatPlantForHazard();
            Transform rescued = playerRescueTarget != null ? playerRescueTarget.transform : rescueTarget.transform;
            // The ally walks to an offset standing spot, but the 2.35 range check below measures
            // to the downed body itself.
            Vector3 position = GetRescuePosition(rescued.position);
            MoveToward(position);
            Vector3 rescueOffset = rescued.position - transform.position;
            rescueOffset.y = 0f;
            // Out of the 2.35 horizontal range the ally keeps approaching and stops any visible
            // channel; it still returns true so combat stays suppressed.
            if (rescueOffset.magnitude > 2.35f)
            {
                if (rescueChanneling) visual?.SetReviveChannel(false, rescued.position);
                rescueChanneling = false;
                return true;
            }

            // Uses the player's CharacterVisual contact point when it has one, otherwise 0.55
            // above the player's root.
            Vector3 contact = playerRescueTarget != null
                ? playerRescueTarget.GetComponent<CharacterVisual>()?.ReviveContactPosition ?? rescued.position + Vector3.up * 0.55f
                : rescueTarget.ReviveContactPosition;
            rescueChanneling = true;
            visual?.SetMovement(0f);
            visual?.SetReviveChannel(true, contact);
            TurnToward(rescueOffset);
            if (playerRescueTarget != null)
            {
                // Completion is detected as a defeated-to-standing change across the channel call,
                // so a completion is counted only once.
                bool wasDefeated = playerRescueTarget.IsDefeated;
                playerRescueTarget.ChannelDownedRevive(Time.deltaTime);
                if (wasDefeated && !playerRescueTarget.IsDefeated)
                {
                    PlayerRescuesCompleted++;
                    visual?.SetReviveChannel(false, rescued.position);
                    playerRescueTarget = null;
                    rescueChanneling = false;
                }
            }
            else
            {
                bool wasDowned = rescueTarget.IsDowned;
                rescueTarget.ChannelRevive(Time.deltaTime);
                if (wasDowned && !rescueTarget.IsDowned)
                {
                    CompanionRescuesCompleted++;
                    visual?.SetReviveChannel(false, rescued.position);
                    rescueTarget = null;
                    rescueChanneling = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops all rescue state and the floor latch. It also resets this ally's own revive
        /// timestamp to the -10 sentinel, so its decay and break checks see no recent channel.
        /// </summary>
        internal void StopRescueForRunResult()
        {
            rescueFloorSequence = -1;
            if (rescueChanneling) visual?.SetReviveChannel(false, transform.position + transform.forward);
            rescueChanneling = false;
            rescueTarget = null;
            playerRescueTarget = null;
            lastReviveChannelTime = -10f;
        }

        private bool IsDesignatedPlayerRescuer()
        {
            return Game.Player != null && Game.Player.IsDefeated && Game.IsDesignatedPlayerRescuer(this);
        }

        /// <summary>
        /// Uses the first live boss in Game.Enemies order, or this ally's own position when no boss
        /// is alive, as the point to orient against.
        /// </summary>
        private Vector3 GetRescuePosition(Vector3 downedPosition)
        {
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Game.Enemies)
                if (enemy != null && enemy.IsBoss && !enemy.IsDying) { boss = enemy; break; }
            Vector3 awayFromBoss = boss != null ? downedPosition - boss.transform.position : downedPosition - transform.position;
            awayFromBoss.y = 0f;
            if (awayFromBoss.sqrMagnitude < 0.01f) awayFromBoss = Vector3.forward;
            // Bram can absorb a loud but shallow placement. Other allies stay
            // relatively close so the interaction does not drag them back.
            Vector3 offset = Role.Id == HeroRoleId.Bram
                ? -awayFromBoss.normalized * 1.15f
                : awayFromBoss.normalized * 0.9f;
            return downedPosition + offset;
        }

        /// <summary>
        /// Stops the channel but keeps a defeated player, or a still-downed companion, as the
        /// target, so the rescue resumes once the hazard passes. Interruptions are counted only
        /// when a channel was actually running.
        /// </summary>
        private void InterruptCompanionRescue()
        {
            bool wasChanneling = rescueChanneling;
            if (wasChanneling) visual?.SetReviveChannel(false, transform.position + transform.forward);
            rescueChanneling = false;
            if (playerRescueTarget != null && playerRescueTarget.IsDefeated)
            {
                // Commitment is separate from a running action: leaving the
                // ally cues that they were rescuable before the boss moved.
                if (wasChanneling) PlayerRescueInterruptions++;
                playerRescueTarget.BreakDownedReviveChannel();
            }
            else
            {
                // The player target is cleared only once the player is no longer defeated.
                playerRescueTarget = null;
                if (rescueTarget == null || !rescueTarget.IsDowned) { rescueTarget = null; return; }
                if (wasChanneling) CompanionRescueInterruptions++;
                rescueTarget.BreakReviveChannel();
            }
        }

        /// <summary>
        /// Offsets use world axes, not the player's facing. Example: Nox with flankSign -1 stands
        /// at commandPosition + (-1.8, 0, -1.2).
        /// </summary>
        private Vector3 GetCommandFormationPosition()
        {
            float lateral = Role.Id == HeroRoleId.Bram ? 0f : flankSign * (Role.Id == HeroRoleId.Nox ? 1.8f : 1.3f);
            float depth = Role.Id == HeroRoleId.Bram ? 1.25f : Role.Id == HeroRoleId.Nox ? -1.2f : 0f;
            return commandPosition + Vector3.right * lateral + Vector3.forward * depth;
        }

        /// <summary>
        /// Ally already 5.2 or more from the danger point stays where it is; closer allies target a
        /// point 5.4 out. Example: at (2,0,0) with the danger at the origin, the target becomes
        /// (5.4,0,0).
        /// </summary>
        private Vector3 GetDangerEvadePosition()
        {
            Vector3 away = transform.position - commandPosition;
            away.y = 0f;
            if (away.magnitude >= 5.2f) return transform.position;
            // When standing on the danger point, the direction away from the player is used; when
            // that is also zero, the ally's flank side is used.
            if (away.sqrMagnitude < 0.01f) away = transform.position - Game.Player.transform.position;
            if (away.sqrMagnitude < 0.01f) away = Vector3.right * flankSign;
            return commandPosition + away.normalized * 5.4f;
        }

        private Vector3 GetFormationPosition()
        {
            Transform playerTransform = Game.Player.transform;
            // Cross(up, forward) is the player's right vector, so flankSign +1 puts this ally on
            // the player's right.
            Vector3 side = Vector3.Cross(Vector3.up, playerTransform.forward) * flankSign;
            // Bram stands 0.7 ahead and 1.35 aside; Nox stands 2.4 behind and 2 aside; other roles
            // stand 1.45 behind and 1.75 aside.
            float depth = Role.Id == HeroRoleId.Bram ? 0.7f : Role.Id == HeroRoleId.Nox ? -2.4f : -1.45f;
            float lateral = Role.Id == HeroRoleId.Bram ? 1.35f : Role.Id == HeroRoleId.Nox ? 2f : 1.75f;
            return playerTransform.position + playerTransform.forward * depth + side * lateral;
        }

        private Vector3 GetCombatPosition(EnemyAgent target)
        {
            Vector3 targetPosition = target.transform.position;
            Vector3 playerPosition = Game.Player.transform.position;
            Vector3 toTarget = targetPosition - playerPosition;
            toTarget.y = 0f;
            // inward points from the player to the target; when the two coincide the player's
            // facing is used.
            Vector3 inward = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : Game.Player.transform.forward;
            Vector3 split = Vector3.Cross(Vector3.up, inward) * flankSign;
            if (Role.Id == HeroRoleId.Lumi)
                return targetPosition - inward * 1.7f + split * 2.15f;
            if (Role.Id == HeroRoleId.Bram)
                return playerPosition + inward * Mathf.Min(2.1f, toTarget.magnitude * 0.45f);

            Vector3 fromTarget = transform.position - targetPosition; fromTarget.y = 0f;
            Vector3 retreat = fromTarget.sqrMagnitude > 0.01f ? fromTarget.normalized : -inward;
            // Remaining roles keep their current bearing from the target at 5.4 out, shifted 2.05
            // to the flank side.
            return targetPosition + retreat * 5.4f + split * 2.05f;
        }

        private void MoveToward(Vector3 destination, bool applySeparation = true)
        {
            // The target positions above are still simulation. This fits the
            // sidekick's current state astride but not through the player's
            // hurt body; the formation can regain its preferred lane next frame.
            if (applySeparation) destination += GetReadabilitySeparation();
            // The destination is clamped here, and the resulting step is clamped again at the move
            // below.
            destination = Game.ClampToArena(destination);
            Vector3 direction = destination - transform.position;
            direction.y = 0f;
            // Within the dead zone (0.3 for Bram, 0.45 otherwise) the ally stands still and keeps
            // its facing.
            float deadZone = Role.Id == HeroRoleId.Bram ? 0.3f : 0.45f;
            bool moving = direction.magnitude > deadZone;
            // A rook duelist is deliberately committed while the two-phase
            // melee completes. Once that action is released, however, its
            // niche is speed, and holding a reduced jog after every swing
            // always looked like a different command. Keep only a modest
            // follow-through penalty; war-drum recovery remains the heavy plod.
            float movementFraction = RoleAttackTiming.RecoveryMobility(Role.Id, attackRecoveryRemaining);
            visual?.SetMovement(moving ? movementFraction : 0f, moving ? direction.normalized : transform.forward);
            if (!moving) return;
            // Far destinations get a 1.35 boost. Example: MoveSpeed 5 at full mobility with a
            // target 10 away gives 6.75 units per second.
            float speed = Role.MoveSpeed * movementFraction * (direction.magnitude > 7f ? 1.35f : 1f);
            transform.position = Game.ClampToArena(transform.position + direction.normalized * speed * Time.deltaTime);
            transform.forward = Vector3.Slerp(transform.forward, direction.normalized, Time.deltaTime * 8f);
        }

        /// <summary>
        /// Sums push-outs from the player and from standing companions that are too close, scales
        /// the sum by 1.8 and caps it at 2.2 units. Downed companions are ignored.
        /// </summary>
        private Vector3 GetReadabilitySeparation()
        {
            Vector3 correction = Vector3.zero;
            if (Game.Player != null)
                AddSeparation(Game.Player.transform.position, Role.Id == HeroRoleId.Bram ? 1.45f : 1.65f);
            foreach (CoopCompanion other in Game.Companions)
                if (other != null && other != this && !other.IsDowned)
                    AddSeparation(other.transform.position, 1.7f);
            return Vector3.ClampMagnitude(correction * 1.8f, 2.2f);

            void AddSeparation(Vector3 otherPosition, float desiredDistance)
            {
                Vector3 offset = transform.position - otherPosition; offset.y = 0f;
                float distance = offset.magnitude;
                if (distance >= desiredDistance) return;
                // When two bodies coincide there is no offset direction, so Bram pushes along its
                // facing and other roles toward their flank side.
                if (distance < 0.01f) offset = Role.Id == HeroRoleId.Bram ? transform.forward : Vector3.right * flankSign;
                // Example: a companion 1.2 away against the 1.7 desired distance adds 0.5, which
                // becomes 0.9 after scaling.
                correction += offset.normalized * (desiredDistance - distance);
            }
        }

        private void MaintainReadabilitySeparation()
        {
            Vector3 correction = GetReadabilitySeparation();
            if (correction.sqrMagnitude < 0.0001f) return;
            // Per-frame shove is capped at 0.7 × MoveSpeed × deltaTime. Example: MoveSpeed 5 at 60
            // fps moves about 0.058 units.
            float limitedDistance = Mathf.Min(correction.magnitude, Role.MoveSpeed * 0.7f * Time.deltaTime);
            transform.position = Game.ClampToArena(transform.position + correction.normalized * limitedDistance);
        }

        private void TurnToward(Vector3 direction)
        {
            direction.y = 0f;
            // Near-zero directions are ignored so the facing does not snap to an arbitrary axis.
            if (direction.sqrMagnitude > 0.01f)
                transform.forward = Vector3.Slerp(transform.forward, direction.normalized, Time.deltaTime * 10f);
        }

        private bool ShouldUseSkill(EnemyAgent target, float targetDistance)
        {
            // Nox casts at up to 9 units; Bram casts at up to 5.2 units or when the player is
            // below 55% health, with MaxHealth floored at 1.
            if (Role.Id == HeroRoleId.Nox) return targetDistance <= 9f;
            if (Role.Id == HeroRoleId.Bram)
                return targetDistance <= 5.2f || Game.Player.Health / Mathf.Max(1f, Game.Player.MaxHealth) < 0.55f;
            // Counts every non-null enemy within 3.8, whether or not it is dying, the target
            // included; two nearby or a boss target triggers the skill.
            int nearbyEnemies = Game.Enemies.Count(enemy => enemy != null && Vector3.Distance(transform.position, enemy.transform.position) <= 3.8f);
            return targetDistance <= 3.8f && (nearbyEnemies >= 2 || target.IsBoss);
        }

        private void UseRoleSkill(EnemyAgent target)
        {
            // The ally cooldown is 1.65× the role's. Example: 8 becomes 13.2, set at the start of
            // the windup.
            skillCooldown = Role.SkillCooldown * 1.65f;
            pendingSkillTarget = target;
            skillWindupRemaining = RoleSkillTiming.Windup(Role.Id);
            Vector3 facing = target != null ? target.transform.position - transform.position : transform.forward;
            RoleSkillVfx.PlayWindup(visual, transform, Role.Id, Role.AccentColor, facing, skillWindupRemaining);
            visual?.PlaySkill();
            // Bram's guard and the shared shield start at windup, not at resolve, so protection is
            // already up while the cast plants.
            if (Role.Id == HeroRoleId.Bram)
            {
                guardRemaining = 2.5f;
                visual?.ShowGuard(guardRemaining);
                SharePartyShield(3.2f);
            }
        }

        private void ResolveRoleSkill()
        {
            using NormalExpeditionMetrics.Scope metric = new NormalExpeditionMetrics.Scope(2 + (int)Role.Id);
            skillRecoveryRemaining = RoleSkillTiming.Recovery(Role.Id);
            EnemyAgent target = pendingSkillTarget != null && !pendingSkillTarget.IsDying
                ? pendingSkillTarget : FindClosestEnemy();
            pendingSkillTarget = null;
            CombatCue skillCue = Role.Id == HeroRoleId.Lumi
                ? CombatCue.LumiSkill
                : Role.Id == HeroRoleId.Bram ? CombatCue.BramSkill
                : CombatCue.NoxSkill;
            CombatFeedback.PlayAt(skillCue, transform.position);
            if (Role.Id == HeroRoleId.Lumi)
            {
                RoleSkillVfx.PlayLumi(visual, transform, Role.AccentColor, 3.8f);
                // ToArray snapshots the list, so enemies removed by the damage below do not
                // disturb the loop.
                foreach (EnemyAgent enemy in Game.Enemies.ToArray())
                {
                    if (enemy == null || Vector3.Distance(transform.position, enemy.transform.position) > 3.8f) continue;
                    // Rift mark consumption comes first, then skill damage at 0.72× base, for
                    // every enemy within 3.8.
                    enemy.ConsumeRiftMark(Role.BaseDamage * 0.58f, NetworkDamageKind.Basic);
                    enemy.TakeDamage(Role.BaseDamage * 0.72f, NetworkDamageKind.Skill, 0, transform.position);
                }
                // Each Lumi skill swaps the flank side used by the formation and combat positions.
                flankSign *= -1f;
            }
            else if (Role.Id == HeroRoleId.Bram)
            {
                RoleSkillVfx.PlayBram(visual, transform, Role.AccentColor, 4.6f);
                foreach (EnemyAgent enemy in Game.Enemies.ToArray())
                {
                    if (enemy == null || Vector3.Distance(transform.position, enemy.transform.position) > 6.5f) continue;
                    // Taunts last for whatever guard time remains after the windup, and the
                    // knockback comes from this ally's position.
                    enemy.ForceTarget(this, guardRemaining);
                    enemy.ApplyKnockback(transform.position, 1.5f);
                }
            }
            else
            {
                Vector3 hand = visual != null ? visual.GetHandVfxPosition(true) : transform.position + Vector3.up;
                // Aims 0.7 above the target's root from the hand; with no target it shoots along
                // the current facing.
                Vector3 aim = target != null ? (target.transform.position + Vector3.up * 0.7f - hand).normalized : transform.forward;
                RoleSkillVfx.PlayNoxCast(visual, transform, aim, Role.AccentColor, 1.15f);
                RuneProjectile.Spawn(Game, hand + aim * 0.6f, aim, Role.BaseDamage * 1.15f, 13f, Role.AccentColor, true);
            }
        }

        private void UseBasicAttack(EnemyAgent target)
        {
            // Cooldown is 1.35× the role's, starting at windup.
            attackCooldown = Role.AttackCooldown * 1.35f;
            pendingBasicTarget = target;
            pendingAttackDirection = (target.transform.position - transform.position).normalized;
            attackWindupRemaining = RoleAttackTiming.Windup(Role.Id);
            visual?.PlayAttack(1);
            if (visual != null)
                visual.SetAttackContactTarget(target.GetHitVfxPosition(transform.position));
            visual?.BeginAttackPlant(pendingAttackDirection, attackWindupRemaining);
            float distance = Vector3.Distance(transform.position, target.transform.position);
            // Ranged role: play the same forward read without closing the gap.
            attackStepRemaining = Role.Id == HeroRoleId.Nox ? 0f
                : Mathf.Clamp(distance - RoleAttackTiming.VisualContactDistance(Role.Id), 0f, RoleAttackTiming.MaximumCombatStep(Role.Id));
            // Steps of 0.025 or less get no duration, so UpdateAttackStep skips them.
            attackStepTimeRemaining = attackStepRemaining > 0.025f ? RoleAttackTiming.CombatStepDuration(Role.Id) : 0f;
        }

        private void UpdateAttackStep()
        {
            if (attackStepRemaining <= 0f || attackStepTimeRemaining <= 0f
                || pendingBasicTarget == null || pendingBasicTarget.IsDying)
                return;
            Vector3 direction = pendingBasicTarget.transform.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();
            // Covers the remaining distance evenly over the remaining time. Example: 1 unit over
            // 0.2 s at a 0.05 s frame moves 0.25.
            float distance = Mathf.Min(attackStepRemaining,
                attackStepRemaining / Mathf.Max(0.001f, attackStepTimeRemaining) * Time.deltaTime);
            Vector3 before = transform.position;
            transform.position = Game.ClampToArena(before + direction * distance);
            transform.forward = Vector3.Slerp(transform.forward, direction, Time.deltaTime * 24f);
            // Progress is taken from the distance actually moved, so an arena clamp leaves more
            // step remaining.
            attackStepRemaining = Mathf.Max(0f, attackStepRemaining - Vector3.Distance(before, transform.position));
            attackStepTimeRemaining -= Time.deltaTime;
        }

        // Until the plant window begins, turn the locked attack direction
        // toward a moving target at a limited rate; the body then rotates
        // toward that locked direction without being moved.
        private void UpdateLockedAttackFacing()
        {
            if (pendingBasicTarget != null && !pendingBasicTarget.IsDying
                && attackWindupRemaining > RoleAttackTiming.PlantWindow(Role.Id))
            {
                Vector3 live = pendingBasicTarget.transform.position - transform.position; live.y = 0f;
                if (live.sqrMagnitude > 0.01f)
                    pendingAttackDirection = Vector3.RotateTowards(pendingAttackDirection, live.normalized,
                        RoleAttackTiming.LockTurnSpeed(Role.Id) * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
            }
            // The body turns toward the locked direction at the same capped rate for the whole
            // windup, including the plant window.
            if (pendingAttackDirection.sqrMagnitude > 0.01f)
                transform.forward = Vector3.RotateTowards(transform.forward, pendingAttackDirection,
                    RoleAttackTiming.LockTurnSpeed(Role.Id) * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }

        private void ResolveBasicAttack()
        {
            using NormalExpeditionMetrics.Scope metric = new NormalExpeditionMetrics.Scope(2 + (int)Role.Id);
            attackRecoveryRemaining = RoleAttackTiming.Recovery(Role.Id);
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            visual?.CompleteAttackPlant();
            // A target that died during windup becomes null. Nox still fires along the locked
            // direction, and melee plays a whiff.
            EnemyAgent target = pendingBasicTarget != null && !pendingBasicTarget.IsDying ? pendingBasicTarget : null;
            pendingBasicTarget = null;
            CombatCue attackCue = Role.Id == HeroRoleId.Lumi
                ? CombatCue.LumiImpact : Role.Id == HeroRoleId.Bram
                ? CombatCue.BramImpact : CombatCue.NoxImpact;
            CombatFeedback.PlayAt(attackCue, transform.position);
            CombatFeedback.PlayRoleAttackAccent(Role.Id, transform.position);

            if (Role.Id == HeroRoleId.Nox)
            {
                Vector3 hand = visual != null ? visual.GetHandVfxPosition(true) : transform.position + Vector3.up;
                Vector3 aim = target != null ? (target.transform.position + Vector3.up * 0.7f - hand).normalized : pendingAttackDirection;
                RuneProjectile.Spawn(Game, hand + aim * 0.5f, aim, Role.BaseDamage * 0.55f, 15.5f, Role.AccentColor, false);
                NoxStaffConduit.Fire(visual, hand + aim * 0.5f, aim, Role.AccentColor, false);
                return;
            }
            // Melee connects up to AttackRange + 0.65. Example: a range of 2 still hits at 2.6 but
            // misses at 2.7.
            if (target == null || Vector3.Distance(transform.position, target.transform.position) > Role.AttackRange + 0.65f)
            {
                PlayMeleeMiss();
                return;
            }
            if (Role.Id == HeroRoleId.Lumi) target.ConsumeRiftMark(Role.BaseDamage * 0.58f, NetworkDamageKind.Basic);
            // Bram deals 0.68× base damage and Lumi 0.55×; Lumi first consumes a rift mark.
            target.TakeDamage(Role.BaseDamage * (Role.Id == HeroRoleId.Bram ? 0.68f : 0.55f), NetworkDamageKind.Basic, 0, transform.position);
            Vector3 impact = target.GetHitVfxPosition(transform.position);
            CombatFeedback.PlayRoleAttackLayer(Role.Id, impact, 1);
            CombatVfx.WeaponTrail(visual != null ? visual.GetWeaponVfxPosition(Role.Id == HeroRoleId.Lumi) : transform.position + Vector3.up,
                impact, Role.AccentColor, Role.Id == HeroRoleId.Bram ? 0.18f : 0.1f, 0.14f);
            CombatVfx.RoleImpact(Role.Id, impact, target.transform.position, target.transform.position - transform.position,
                Role.AccentColor, Role.Id == HeroRoleId.Bram ? 0.72f : 0.62f);
            if (Role.Id == HeroRoleId.Lumi) CombatVfx.Slash(impact, Role.AccentColor, 1, 1.05f, 0.13f);
            else
            {
                CombatVfx.Ring(target.transform.position, Role.AccentColor, 1.25f, 0.16f);
                RoleSkillVfx.PlayBramBasicImpact(
                    visual, transform, impact, Role.AccentColor, 0.72f);
                target.ApplyKnockback(transform.position, 1.2f);
            }
        }

        private void PlayMeleeMiss()
        {
            // Falls back to the current facing when no locked direction was stored.
            Vector3 direction = pendingAttackDirection.sqrMagnitude > 0.01f ? pendingAttackDirection.normalized : transform.forward;
            Vector3 origin = visual != null ? visual.GetWeaponVfxPosition(Role.Id == HeroRoleId.Lumi) : transform.position + Vector3.up;
            CombatVfx.Whiff(origin, direction, Role.AccentColor, RoleAttackTiming.VisualContactDistance(Role.Id),
                Role.Id == HeroRoleId.Bram ? 0.16f : 0.09f);
        }

        private void UpdateRevive()
        {
            visual?.SetMovement(0f);
            visual?.SetDowned(true);
            // Builds the ring lazily for a downed state that did not come from TakeDamage.
            if (reviveRingRoot == null) BuildReviveRing();
            // Progress decays only when no channel happened in the last 0.09 s, at 0.06 per
            // second; a full bar takes about 16.7 s to empty.
            if (Time.time - lastReviveChannelTime > 0.09f)
            {
                ReviveProgress = Mathf.MoveTowards(ReviveProgress, 0f, Time.deltaTime * 0.06f);
            }
            UpdateReviveRing();
        }

        public void ChannelRevive(float deltaTime)
        {
            // && binds tighter than ||: it returns when not downed, or when a Game exists and the
            // run has ended.
            if (!IsDowned || Game != null && (Game.IsRunOver || Game.IsRunComplete)) return;
            lastReviveChannelTime = Time.time;
            // 2.5 seconds of sustained close contact. Moving or being hit
            // pauses the interaction instead of snapping the ally back into
            // the fight; the player still has to commit to protecting them.
            ReviveProgress = Mathf.Clamp01(ReviveProgress + deltaTime / 2.5f);
            UpdateReviveRing();
            if (ReviveProgress < 1f) return;

            IsDowned = false;
            // A revived ally returns at 55% of MaxHealth with a brief 0.7 s guard visual.
            Health = MaxHealth * 0.55f;
            ReviveProgress = 0f;
            visual?.SetDowned(false);
            visual?.ShowGuard(0.7f);
            ReleaseReviveRing();
            CombatVfx.Ring(transform.position, Role.AccentColor, 1.8f, 0.3f);
            CombatVfx.Burst(transform.position, Role.AccentColor, 7, 1.5f, 0.22f);
        }

        public void BreakReviveChannel()
        {
            // Only a channel within the last 0.12 s can be broken. Resetting the timestamp makes a
            // second break in the same window do nothing.
            if (!IsDowned || Time.time - lastReviveChannelTime > 0.12f) return;
            lastReviveChannelTime = -10f;
            // Each break removes 0.14 of progress, floored at zero.
            ReviveProgress = Mathf.Max(0f, ReviveProgress - 0.14f);
            UpdateReviveRing();
            CombatVfx.Ring(transform.position, new Color(1f, 0.22f, 0.42f), 1.1f, 0.14f);
        }

        private void BuildReviveRing()
        {
            // Keep the interaction spatial even on the static body. Dark floor
            // segments mark the interaction range; glowing segments fill the
            // hold progress instead of relying only on the HUD bar.
            reviveRingRoot = new GameObject("3D Revive Interaction Ring");
            reviveRingRoot.transform.SetParent(transform, false);
            // Eighteen dark range markers at radius 2.6 are always shown; twelve accent-coloured
            // progress markers at 1.25 start hidden.
            const int segments = 18;
            for (int index = 0; index < segments; index++)
                CreateReviveSegment(reviveRingRoot.transform, index, segments, 2.6f, new Color(0.18f, 0.32f, 0.5f));
            reviveProgressSegments = new GameObject[12];
            for (int index = 0; index < reviveProgressSegments.Length; index++)
            {
                reviveProgressSegments[index] = CreateReviveSegment(
                    reviveRingRoot.transform, index, reviveProgressSegments.Length, 1.25f, Role.AccentColor);
                reviveProgressSegments[index].SetActive(false);
            }
        }

        private GameObject CreateReviveSegment(Transform parent, int index, int count, float radius, Color color)
        {
            float angle = index * Mathf.PI * 2f / count;
            GameObject segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
            segment.name = radius > 2f ? "Revive Range" : "Revive Progress";
            segment.transform.SetParent(parent, false);
            // Segments sit 0.94 below the root on a circle, each turned to follow the ring.
            segment.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, -0.94f, Mathf.Sin(angle) * radius);
            segment.transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            segment.transform.localScale = radius > 2f ? new Vector3(0.34f, 0.035f, 0.08f) : new Vector3(0.28f, 0.055f, 0.12f);
            // The primitive's collider is removed so ring segments do not block movement or hits.
            var collider = segment.GetComponent<Collider>(); if (collider != null) Destroy(collider);
            RuntimeMaterials.ApplyTint(segment.GetComponent<Renderer>(), color);
            return segment;
        }

        private void UpdateReviveRing()
        {
            if (reviveRingRoot == null || reviveProgressSegments == null) return;
            reviveRingRoot.transform.Rotate(0f, 12f * Time.deltaTime, 0f);
            // Ceiling rounding lights one segment as soon as any progress exists. Example: 0.01
            // lights 1, 0.5 lights 6, 1 lights all 12.
            int visibleSegments = Mathf.CeilToInt(ReviveProgress * reviveProgressSegments.Length);
            for (int index = 0; index < reviveProgressSegments.Length; index++)
                reviveProgressSegments[index].SetActive(index < visibleSegments);
        }

        private void ReleaseReviveRing()
        {
            if (reviveRingRoot != null) Destroy(reviveRingRoot);
            reviveRingRoot = null;
            reviveProgressSegments = null;
        }

        public void TakeDamage(float amount)
        {
            // Without a source, the hit is treated as coming from one unit behind.
            TakeDamage(amount, transform.position - transform.forward);
        }

        public void TakeDamage(float amount, Vector3 hitSource)
        {
            // Downed allies and spawn protection ignore damage entirely, including rescue
            // interruption.
            if (IsDowned || Game == null || Game.IsSpawnProtected) return;
            if (developmentObserveBossRescueDamage)
            {
                bool interruptedPlayerRescue = rescueChanneling && playerRescueTarget != null && playerRescueTarget.IsDefeated;
                if (interruptedPlayerRescue) DevelopmentPlayerRescueDamageInterruptions++;
                Debug.Log($"[BossRescueCompanionDamage] frame={Time.frameCount} actor={GetInstanceID()} role={Role.Id} "
                    + $"position={transform.position:R} source={hitSource:R} amount={amount:R} healthBefore={Health:R} "
                    + $"channel={rescueChanneling} interruptedPlayer={interruptedPlayerRescue} "
                    + $"interruptionsBefore={PlayerRescueInterruptions} damageInterruptions={DevelopmentPlayerRescueDamageInterruptions} "
                    + $"guarding={IsGuarding} partyShielded={IsPartyShielded} beforeDamage=True");
            }
            // Any landed hit breaks an active rescue channel before damage is applied.
            if (rescueChanneling) InterruptCompanionRescue();
            float defenseMultiplier = Role.Id == HeroRoleId.Bram
                ? 0.72f
                : Role.Id == HeroRoleId.Nox
                    ? 1.08f
                    : 1f;
            // Guard and party shield do not stack; guard wins. Example: Nox shielded for 20 takes
            // 20 × 1.08 × 0.65 = 14.04, and 5.96 is credited to Bram as defence.
            if (IsGuarding) defenseMultiplier *= 0.38f;
            else if (IsPartyShielded) defenseMultiplier *= 0.65f;
            bool wasProtected = IsGuarding || IsPartyShielded;
            float finalAmount = amount * defenseMultiplier;
            if (wasProtected) Game?.RecordRoleDefense(HeroRoleId.Bram, amount - finalAmount);
            Health = Mathf.Max(0f, Health - finalAmount);
            Vector3 hitCenter = visual != null ? visual.CenterVfxPosition : transform.position + Vector3.up;
            // The reaction scales with raw damage, from 0.65 to 1.15 at 24 or more. Example: 12
            // gives 0.9.
            visual?.PlayHitReaction(hitSource, Mathf.Lerp(0.65f, 1.15f, Mathf.Clamp01(amount / 24f)), wasProtected, 0f);
            CombatVfx.Impact(hitCenter, wasProtected ? new Color(1f, 0.72f, 0.25f) : new Color(1f, 0.3f, 0.48f), wasProtected ? 0.34f : 0.42f, 0.16f);
            if (wasProtected)
            {
                CombatVfx.Ring(transform.position, new Color(1f, 0.76f, 0.3f), 1.05f, 0.14f);
                CombatVfx.Burst(hitCenter, new Color(1f, 0.88f, 0.55f), 3, 1f, 0.22f);
            }
            if (Health <= 0f)
            {
                // Going down clears every timer, pending action and rescue before party defeat is
                // evaluated, so a later revive starts from a neutral state.
                IsDowned = true;
                ReviveProgress = 0f;
                guardRemaining = 0f; partyShieldRemaining = 0f;
                attackWindupRemaining = 0f;
                attackRecoveryRemaining = 0f;
                attackStepRemaining = 0f;
                attackStepTimeRemaining = 0f;
                pendingBasicTarget = null;
                skillWindupRemaining = 0f;
                skillRecoveryRemaining = 0f;
                pendingSkillTarget = null;
                rescueTarget = null;
                playerRescueTarget = null;
                rescueChanneling = false;
                lastReviveChannelTime = -10f;
                visual?.CancelAttackPlant();
                visual?.CancelSkillPresentation();
                visual?.SetDowned(true);
                BuildReviveRing();
                CombatVfx.Ring(transform.position, new Color(1f, 0.18f, 0.36f), 1.2f, 0.24f);
                Game?.EvaluatePartyDefeat();
            }
        }

        private void SharePartyShield(float duration)
        {
            // The player receives the shield regardless of distance; companions must be standing
            // and within 7. The loop does not skip this ally.
            Game.Player?.GrantPartyShield(duration);
            foreach (CoopCompanion companion in Game.Companions)
                if (companion != null && !companion.IsDowned && Vector3.Distance(transform.position, companion.transform.position) <= 7f)
                    companion.GrantPartyShield(duration);
        }

        public void GrantPartyShield(float duration)
        {
            if (IsDowned) return;
            // The longer of the current and the new duration is kept, so a shorter grant never
            // cuts protection short.
            partyShieldRemaining = Mathf.Max(partyShieldRemaining, duration);
            visual?.ShowGuard(duration);
            CombatVfx.Ring(transform.position, new Color(1f, 0.76f, 0.3f), 1.2f, 0.2f);
        }

        public void RecoverAtShrine(float fraction)
        {
            // A shrine revives a downed ally without a channel and removes its ring.
            if (IsDowned)
            {
                IsDowned = false;
                ReviveProgress = 0f;
                visual?.SetDowned(false);
                ReleaseReviveRing();
            }
            // The fraction is clamped to 0..1. Example: downed at 0 health with 0.3 and MaxHealth
            // 78 gives 23.4.
            Health = Mathf.Min(MaxHealth, Health + MaxHealth * Mathf.Clamp01(fraction));
        }

        /// <summary>
        /// Resets health, downed state and protections but leaves cooldowns, windups and commands.
        /// The ring is rebuilt only when restored as downed.
        /// </summary>
        public void RestoreCheckpoint(float healthFraction, bool downed)
        {
            IsDowned = downed;
            Health = downed ? 0f : Mathf.Clamp01(healthFraction) * MaxHealth;
            ReviveProgress = 0f;
            guardRemaining = 0f;
            partyShieldRemaining = 0f;
            attackStepRemaining = 0f;
            attackStepTimeRemaining = 0f;
            visual?.CancelAttackPlant();
            visual?.SetDowned(IsDowned);
            ReleaseReviveRing();
            if (IsDowned) BuildReviveRing();
        }
        public void ReceiveFocusCommand(EnemyAgent target, float duration)
        {
            // A focus command replaces rally and danger, so the ally resumes combat movement
            // toward that target.
            if (target == null || IsDowned) return;
            focusCommandTarget = target;
            focusCommandRemaining = duration;
            rallyCommandRemaining = 0f;
            dangerCommandRemaining = 0f;
        }

        /// <summary>
        /// A rally cancels danger but keeps any focus target.
        /// </summary>
        public void ReceiveRallyCommand(Vector3 position, float duration)
        {
            if (IsDowned) return;
            commandPosition = position;
            rallyCommandRemaining = duration;
            dangerCommandRemaining = 0f;
        }

        /// <summary>
        /// A danger command cancels rally but keeps focus. While it runs, Update moves away and
        /// skips every attack.
        /// </summary>
        public void ReceiveDangerCommand(Vector3 position, float duration)
        {
            if (IsDowned) return;
            commandPosition = position;
            dangerCommandRemaining = duration;
            rallyCommandRemaining = 0f;
        }

        private void OnDestroy()
        {
            // The ring is parented to this object, but it is released here too so the references
            // do not outlive it.
            ReleaseReviveRing();
        }
    }
}
