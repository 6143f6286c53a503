/*
 * Exposes an enemy's combat state to HUD and presentation code and runs its per-frame AI. Most
 * read properties choose between values replicated through the attached NetworkEnemyAgent and
 * local authoritative fields; the replicated values are used on a spawned enemy that is not the
 * server. Boss actions and pending attacks are turned into one NetworkEnemyAction that drives the
 * warning text, priority, shape code and progress. Static prism helpers work out safe spots and
 * escape paths around a sweep. Start sets health, poise and elite state, and Update ticks timers
 * and then hands control to the boss, pending-attack, specialist, elite, caster or melee-chase
 * logic.
 */
using UnityEngine;

namespace Bririno.Ascent {
    public partial class EnemyAgent : MonoBehaviour {
        /// <summary>
        /// True only when FormationRadius gives 1.65 for Chaser and 6.35 for RuneCaster, within
        /// Mathf.Approximately tolerance.
        /// </summary>
        public static bool FormationProfileReady {
            get {
                return Mathf.Approximately(FormationRadius(EnemyArchetype.Chaser), 1.65f)
                    && Mathf.Approximately(FormationRadius(EnemyArchetype.RuneCaster), 6.35f);
            }
        }

        public Collider Hurtbox => GetComponent<Collider>();

        /// <summary>
        /// Picks where a hit effect appears: the collider point nearest a probe 0.8 above the
        /// source. The fallback is the enemy position raised 1.45 for bosses, 1.05 for room
        /// specialists and 0.78 otherwise.
        /// </summary>
        public Vector3 GetHitVfxPosition(Vector3 source) {
            Vector3 fallback = transform.position + Vector3.up * (IsBoss ? 1.45f : IsRoomSpecialist ? 1.05f : 0.78f);
            Collider hitCollider = GetComponent<Collider>();
            if (hitCollider == null || !hitCollider.enabled) return fallback;
            Vector3 probe = source + Vector3.up * 0.8f;
            Vector3 closest = hitCollider.ClosestPoint(probe);
            // Collider.ClosestPoint gives back the probe itself when the probe is inside the
            // collider, so that case uses the fallback height.
            return closest == probe ? fallback : closest;
        }

        /// <summary>
        /// True on a network client that only mirrors a server-run enemy; the getters below then
        /// read replicated values instead of local fields that Update never advances there.
        /// </summary>
        private bool ReadsReplicatedState {
            get { return networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer; }
        }

        public int BossPhase {
            get { return ReadsReplicatedState ? networkEnemy.ReplicatedBossPhase : AuthoritativeBossPhase; }
        }

        public bool AuthoritativeWeakPointActive {
            get { return IsBoss && weakPointRemaining > 0f; }
        }

        public bool IsWeakPointExposed {
            get { return ReadsReplicatedState ? networkEnemy.ReplicatedWeakPointActive : AuthoritativeWeakPointActive; }
        }

        public float WeakPointRemaining {
            get { return ReadsReplicatedState ? networkEnemy.ReplicatedWeakPointRemaining : Mathf.Max(0f, weakPointRemaining); }
        }

        /// <summary>
        /// Local fraction is remaining over duration, clamped to 0..1; for example 3 of 6 seconds
        /// gives 0.5. A zero duration gives 0 and avoids dividing by zero.
        /// </summary>
        public float WeakPointFraction {
            get {
                if (ReadsReplicatedState) return networkEnemy.ReplicatedWeakPointFraction;
                return weakPointDuration > 0f ? Mathf.Clamp01(weakPointRemaining / weakPointDuration) : 0f;
            }
        }

        public NetworkEnemyAction AuthoritativeBossMigrationAction {
            get { return ToNetworkBossAction(bossAction); }
        }

        public Vector3 AuthoritativeBossMigrationDirection {
            // Falls back to transform.forward when the stored direction is shorter than 0.1
            // (squared length 0.01 or less), so a normalized vector is always returned.
            get { return bossPrismDirection.sqrMagnitude > 0.01f ? bossPrismDirection.normalized : transform.forward; }
        }

        public float AuthoritativeBossActionRemaining {
            get { return Mathf.Max(0f, bossActionWindup); }
        }

        public float AuthoritativeBossActionDuration {
            get { return Mathf.Max(0f, bossActionDuration); }
        }

        public float AuthoritativeBossResidualHazardRemaining {
            get { return Mathf.Max(0f, bossResidualHazardRemaining); }
        }

        public int AuthoritativeBossPatternStep {
            get { return Mathf.Max(0, bossPatternStep); }
        }

        public NetworkEnemyAction AuthoritativeQueuedBossRuneFollowUp {
            get { return ToNetworkBossAction(queuedBossRuneFollowUp); }
        }

        public int AuthoritativeQueuedBossRuneFollowUpVolleySequence {
            get { return Mathf.Max(0, queuedBossRuneFollowUpVolleySequence); }
        }

        public bool AuthoritativeTrinityRetaliationPending {
            get { return trinityRetaliationPending; }
        }

        public float AuthoritativeBossPatternCooldownRemaining {
            get { return Mathf.Max(0f, patternCooldown); }
        }

        public float AuthoritativeBossRecoveryResumeGraceRemaining {
            get { return Mathf.Max(0f, bossRecoveryResumeGraceRemaining); }
        }

        public bool AuthoritativeBossRecoveryPacingActive {
            get { return partyRecoveryPresentationActive; }
        }

        public NetworkEnemyAction AuthoritativeLastResolvedBossAction {
            get { return ToNetworkBossAction(lastResolvedBossAction); }
        }

        public float AuthoritativeLastResolvedBossActionAge {
            // Timestamps at or below -900 count as no resolved action and give an age of 0;
            // otherwise the age is seconds since resolution and is never negative.
            get { return lastBossActionResolvedAt > -900f ? Mathf.Max(0f, Time.time - lastBossActionResolvedAt) : 0f; }
        }

        /// <summary>
        /// RiftWarden uses its own blue-to-violet palette, where phase 1 and 2 have set colors and
        /// any other phase takes the default case. Other bosses defer to BossPhasePresentation.
        /// </summary>
        public Color BossPhaseColor {
            get {
                if (Archetype != EnemyArchetype.RiftWarden) return BossPhasePresentation.Primary(BossPhase);
                switch (BossPhase) {
                    case 1: return new Color(0.12f, 0.72f, 1f);
                    case 2: return new Color(0.28f, 0.48f, 1f);
                    default: return new Color(0.58f, 0.32f, 1f);
                }
            }
        }

        public Color BossPhaseSecondaryColor {
            get {
                if (Archetype != EnemyArchetype.RiftWarden) return BossPhasePresentation.Secondary(BossPhase);
                switch (BossPhase) {
                    case 1: return new Color(0.52f, 0.92f, 1f);
                    case 2: return new Color(0.28f, 1f, 0.86f);
                    default: return new Color(0.9f, 0.48f, 1f);
                }
            }
        }

        public bool IsTelegraphingPulse {
            get {
                if (UsesReplicatedAction) {
                    return networkEnemy.ActiveAction == NetworkEnemyAction.BossPulse
                        || networkEnemy.ActiveAction == NetworkEnemyAction.BossRetaliation;
                }
                // Locally, a pulse or retaliation counts as telegraphing only while its windup is
                // still counting down.
                return (bossAction == BossAction.RiftPulse || bossAction == BossAction.TrinityRetaliation) && bossActionWindup > 0f;
            }
        }

        /// <summary>
        /// Boss actions take the shared warning text without the specialist flag; every other
        /// action, None included, reads as "HUNTING".
        /// </summary>
        public string BossActionName {
            get {
                switch (ActiveWarningAction) {
                    case NetworkEnemyAction.BossPulse:
                    case NetworkEnemyAction.BossFissure:
                    case NetworkEnemyAction.BossSummon:
                    case NetworkEnemyAction.BossRetaliation:
                    case NetworkEnemyAction.BossPrismSweep:
                    case NetworkEnemyAction.BossPrismCage:
                        return CombatHudText.AttackWarning(ActiveWarningAction, false);
                    default:
                        return "HUNTING";
                }
            }
        }

        public float BossActionProgress {
            get {
                if (UsesReplicatedAction) return networkEnemy.ActionProgress;
                // Progress is 1 minus the windup share left, for example 0.5 left of 2 gives 0.75.
                // The duration is floored at 0.01 to avoid dividing by zero, and the result is not
                // clamped.
                return bossAction == BossAction.None ? 0f : 1f - bossActionWindup / Mathf.Max(0.01f, bossActionDuration);
            }
        }

        public bool IsTelegraphingAttack {
            get { return ActiveWarningAction != NetworkEnemyAction.None; }
        }

        public float AttackTelegraphProgress {
            get {
                if (UsesReplicatedAction) return networkEnemy.ActionProgress;
                if (bossAction != BossAction.None) return BossActionProgress;
                // Ordinary attacks use the same fraction, with 0 when no windup duration is set.
                return attackWindupDuration <= 0f ? 0f : 1f - attackWindup / attackWindupDuration;
            }
        }

        public float AttackTelegraphRemaining {
            get {
                // Clients get no replicated remaining time, so it is estimated from the action's
                // standard windup; a 1.2 windup at progress 0.25 gives 0.9.
                if (UsesReplicatedAction) return EnemyAttackTiming.Windup(ActiveWarningAction, IsBoss) * (1f - networkEnemy.ActionProgress);
                return bossAction != BossAction.None ? Mathf.Max(0f, bossActionWindup) : Mathf.Max(0f, attackWindup);
            }
        }

        /// <summary>
        /// Ranks warnings from 5 for boss attacks down to 1 for melee, with 0 for None. BossSummon
        /// is not listed here, so it also ranks 0 even though it has warning text.
        /// </summary>
        public int AttackWarningPriority {
            get {
                switch (ActiveWarningAction) {
                    case NetworkEnemyAction.BossPulse:
                    case NetworkEnemyAction.BossFissure:
                    case NetworkEnemyAction.BossRetaliation:
                    case NetworkEnemyAction.BossPrismSweep:
                    case NetworkEnemyAction.BossPrismCage:
                        return 5;
                    case NetworkEnemyAction.CorruptPool:
                    case NetworkEnemyAction.VaultSlam:
                    case NetworkEnemyAction.ChampionCross:
                        return 4;
                    case NetworkEnemyAction.Charge:
                        return 3;
                    case NetworkEnemyAction.Rune:
                        return 2;
                    case NetworkEnemyAction.Melee:
                        return 1;
                    default:
                        return 0;
                }
            }
        }

        public string AttackWarning {
            get {
                switch (ActiveWarningAction) {
                    case NetworkEnemyAction.BossPulse:
                    case NetworkEnemyAction.BossRetaliation:
                    case NetworkEnemyAction.BossFissure:
                    case NetworkEnemyAction.BossSummon:
                    case NetworkEnemyAction.BossPrismSweep:
                    case NetworkEnemyAction.BossPrismCage:
                        // Boss warnings pass false for the phase flag, while the specialist cases
                        // below pass SpecialistPhaseTwo.
                        return CombatHudText.AttackWarning(ActiveWarningAction, false);
                    case NetworkEnemyAction.CorruptPool:
                    case NetworkEnemyAction.VaultSlam:
                    case NetworkEnemyAction.ChampionCross:
                        return CombatHudText.AttackWarning(ActiveWarningAction, SpecialistPhaseTwo);
                    case NetworkEnemyAction.Melee:
                    case NetworkEnemyAction.Rune:
                    case NetworkEnemyAction.Charge:
                        return CombatHudText.CommonAttackWarning(ActiveWarningAction);
                    default:
                        return string.Empty;
                }
            }
        }

        public string AttackShapeCode {
            get {
                switch (ActiveWarningAction) {
                    case NetworkEnemyAction.VaultSlam:
                    case NetworkEnemyAction.BossPulse:
                        return "RING O";
                    case NetworkEnemyAction.BossRetaliation:
                        return "BREAK O";
                    case NetworkEnemyAction.BossFissure:
                        return "FAN >>>";
                    case NetworkEnemyAction.BossSummon:
                        return "SUMMON +";
                    case NetworkEnemyAction.BossPrismSweep:
                        return "PRISM +";
                    case NetworkEnemyAction.BossPrismCage:
                        return "CAGE O";
                    case NetworkEnemyAction.ChampionCross:
                        return "CROSS +";
                    case NetworkEnemyAction.CorruptPool:
                        return "ZONE O";
                    case NetworkEnemyAction.Charge:
                        return "LANE >>>";
                    case NetworkEnemyAction.Rune:
                        return "LINE >>>";
                    case NetworkEnemyAction.Melee:
                        return "AREA O";
                    default:
                        // Also returned for None, so callers should check IsTelegraphingAttack
                        // before showing this code.
                        return "DANGER";
                }
            }
        }

        /// <summary>
        /// Precedence is the replicated action on clients, then a local boss action, then the
        /// pending attack. Every warning property reads from this single source.
        /// </summary>
        private NetworkEnemyAction ActiveWarningAction {
            get {
                if (UsesReplicatedAction) return networkEnemy.ActiveAction;
                if (bossAction != BossAction.None) return ToNetworkBossAction(bossAction);
                switch (pendingAttack) {
                    case PendingAttack.Melee: return NetworkEnemyAction.Melee;
                    case PendingAttack.Rune: return NetworkEnemyAction.Rune;
                    case PendingAttack.Charge: return NetworkEnemyAction.Charge;
                    case PendingAttack.CorruptPool: return NetworkEnemyAction.CorruptPool;
                    case PendingAttack.VaultSlam: return NetworkEnemyAction.VaultSlam;
                    case PendingAttack.ChampionCross: return NetworkEnemyAction.ChampionCross;
                    default: return NetworkEnemyAction.None;
                }
            }
        }

        public NetworkEnemyAction CurrentWarningAction {
            get { return ActiveWarningAction; }
        }

        public int CurrentBossNavigationActionRevision {
            get { return bossNavigationActionRevision; }
        }

        public int CurrentWarningPresentationRevision {
            // Clients use the replicated action sequence and the host uses its local navigation
            // revision, so a change in this value shows that a new warning began.
            get { return UsesReplicatedAction ? networkEnemy.ActiveActionSequence : bossNavigationActionRevision; }
        }

        public Vector3 CurrentPrismCenter {
            get { return UsesReplicatedAction ? networkEnemy.ActiveActionOrigin : transform.position; }
        }

        public Vector3 CurrentPrismDirection {
            get {
                // The direction is flattened onto the ground plane before its length is checked,
                // so vertical tilt cannot skew the prism arms.
                Vector3 direction = UsesReplicatedAction ? networkEnemy.ActiveActionDirection : bossPrismDirection;
                direction.y = 0f;
                return direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward;
            }
        }

        /// <summary>
        /// Tries the four diagonals between the sweep arms at 45, 135, 225 and 315 degrees off the
        /// sweep direction, all at the player's flat distance clamped to 3.6..4.8. It returns the
        /// candidate nearest the player, so the player can stay roughly at the same radius.
        /// </summary>
        public static Vector3 NearestPrismSweepSafePosition(Vector3 center, Vector3 sweepDirection, Vector3 playerPosition, out string quadrant) {
            sweepDirection.y = 0f;
            sweepDirection = sweepDirection.sqrMagnitude > 0.01f ? sweepDirection.normalized : Vector3.forward;
            Vector3 offset = playerPosition - center;
            offset.y = 0f;
            float radius = Mathf.Clamp(offset.magnitude, 3.6f, 4.8f);
            Vector3 best = center + Quaternion.Euler(0f, 45f, 0f) * sweepDirection * radius;
            float bestDistance = (best - playerPosition).sqrMagnitude;
            for (int i = 1; i < 4; i++) {
                // Example: sweep along +Z, player 2 units from center. The radius clamps to 3.6,
                // the first candidate sits at (2.55, 0, 2.55), and it is labelled NE if it is the
                // nearest.
                Vector3 candidate = center + Quaternion.Euler(0f, 45f + i * 90f, 0f) * sweepDirection * radius;
                float distance = (candidate - playerPosition).sqrMagnitude;
                if (distance < bestDistance) {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            Vector3 fromCenter = best - center;
            // The quadrant label comes from world x and z signs of the chosen point, not from its
            // place relative to the sweep direction.
            quadrant = fromCenter.x >= 0f ? (fromCenter.z >= 0f ? "NE" : "SE") : (fromCenter.z >= 0f ? "NW" : "SW");
            return best;
        }

        /// <summary>
        /// Gives each hero role a fixed slot only while a prism sweep or cage is being warned.
        /// Sweep slots sit 4.35 out on diagonals: Bram at +45, Nox at -45 and all other roles at
        /// 135 degrees. With +Z as direction, Bram's slot is about (3.08, 0, 3.08).
        /// </summary>
        public bool TryGetPrismSafetyPosition(HeroRoleId role, out Vector3 safetyPosition) {
            safetyPosition = default(Vector3);
            NetworkEnemyAction action = ActiveWarningAction;
            if (action != NetworkEnemyAction.BossPrismSweep && action != NetworkEnemyAction.BossPrismCage) return false;
            Vector3 center = CurrentPrismCenter;
            Vector3 direction = CurrentPrismDirection;
            if (action == NetworkEnemyAction.BossPrismSweep) {
                float angle = role == HeroRoleId.Bram ? 45f : role == HeroRoleId.Nox ? -45f : 135f;
                safetyPosition = center + Quaternion.Euler(0f, angle, 0f) * direction * 4.35f;
            } else {
                // For the cage, slots huddle near the center: Bram 0.75 to one side and 0.25 back,
                // Nox 0.75 to the other side and 0.25 forward, and the rest straight 0.25 forward.
                Vector3 lateral = Quaternion.Euler(0f, 90f, 0f) * direction;
                float lateralOffset = role == HeroRoleId.Bram ? -0.75f : role == HeroRoleId.Nox ? 0.75f : 0f;
                float forwardOffset = role == HeroRoleId.Bram ? -0.25f : 0.25f;
                safetyPosition = center + lateral * lateralOffset + direction * forwardOffset;
            }
            return true;
        }

        /// <summary>
        /// Leaves destination set to preferred whenever it returns false. Callers get a new point
        /// only when a candidate passes both tests below.
        /// </summary>
        public static bool TrySelectPrismSweepFloorEscape(Vector3 center, Vector3 direction, Vector3 preferred, Vector3 current, Vector3 floorCenter, float floorRadius, out Vector3 destination) {
            destination = preferred;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return false;
            direction.Normalize();
            // A preferred point that fails the InsideCircle test against the floor radius plus a
            // 0.9 margin ends the search at once.
            if (!HostileAttackGeometry.InsideCircle(preferred, floorCenter, floorRadius + 0.9f)) return false;
            Vector3 outward = preferred - center;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.0001f) return false;
            for (int attempt = 0; attempt < 2; attempt++) {
                // The first attempt is 0.55 out from center toward the preferred point, and the
                // second is the center itself. Each must fail the widened InsideCircle test and
                // have a clear path.
                Vector3 candidate = center + outward.normalized * (attempt == 0 ? 0.55f : 0f);
                if (!HostileAttackGeometry.InsideCircle(candidate, floorCenter, floorRadius + 0.9f)
                    && PrismSweepEscapePathClear(center, direction, current, candidate)) {
                    destination = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// False when the move from current to candidate crosses any of the four sweep arms, or
        /// when the candidate lies more than 9.5 from the world origin.
        /// </summary>
        public static bool PrismSweepEscapePathClear(Vector3 center, Vector3 direction, Vector3 current, Vector3 candidate) {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return false;
            direction.Normalize();
            if (candidate.magnitude > 9.5f) return false;
            for (int arm = 0; arm < 4; arm++) {
                Vector3 armDirection = Quaternion.Euler(0f, arm * 90f, 0f) * direction;
                // Each arm starts 1.35 out from the center and is tested with length 7.4500003 and
                // RiftWardenSweepHalfWidth as its half width.
                Vector3 armStart = center + armDirection * 1.35f;
                if (HostileAttackGeometry.SegmentIntersectsLine(current, candidate, armStart, armDirection, 7.4500003f, RiftWardenSweepHalfWidth, 0.35f)) return false;
            }
            return true;
        }

        private void Start() {
            string[] commandLine = System.Environment.GetCommandLineArgs();
            // These observation flags are set only when ManualPlayReview is on and the matching
            // command-line flag is present.
            developmentObserveCageRescue = DevelopmentStorageScope.ManualPlayReview && System.Array.IndexOf(commandLine, "-ascentBossRescueTimedSmoke") >= 0;
            developmentObserveSweepRescue = DevelopmentStorageScope.ManualPlayReview && System.Array.IndexOf(commandLine, "-ascentBossSweepRescueTimedSmoke") >= 0;
            networkEnemy = GetComponent<NetworkEnemyAgent>();
            float baseHealth;
            if (IsBoss) {
                baseHealth = Archetype == EnemyArchetype.SwarmHeart ? SwarmHeartBaseHealth : 760f;
            } else {
                switch (Archetype) {
                    case EnemyArchetype.RuneCaster: baseHealth = 42f; break;
                    case EnemyArchetype.MoonwellCorruptor: baseHealth = MoonwellCorruptorBaseHealth; break;
                    case EnemyArchetype.VaultCustodian: baseHealth = VaultCustodianBaseHealth; break;
                    case EnemyArchetype.TrialChampion: baseHealth = TrialChampionBaseHealth; break;
                    default: baseHealth = 55f; break;
                }
            }
            // Base health is scaled by difficulty and by 1.22 for elites. For example, an elite
            // RuneCaster at multiplier 1.5 gets 42 × 1.5 × 1.22 = 76.86.
            maxHealth = baseHealth * DifficultyMultiplier * (IsElite ? 1.22f : 1f);
            health = maxHealth;
            visual = GetComponent<EnemyVisual>();
            float basePoise;
            if (IsBoss) {
                basePoise = 180f;
            } else {
                switch (Archetype) {
                    case EnemyArchetype.VaultCustodian: basePoise = 105f; break;
                    case EnemyArchetype.TrialChampion: basePoise = 92f; break;
                    case EnemyArchetype.MoonwellCorruptor: basePoise = 78f; break;
                    default: basePoise = IsElite ? 56f : 36f; break;
                }
            }
            // Poise does not scale with difficulty; elites change it only in the default archetype
            // case, 56 against 36.
            maxPoise = basePoise;
            poise = maxPoise;
            if (Elite == EliteModifier.Bulwark) {
                // A Bulwark shield is sized from the already scaled health, so it tracks
                // difficulty too.
                eliteShieldMax = maxHealth * 0.55f;
                eliteShield = eliteShieldMax;
            }
            if (IsElite) {
                // The randomized first cooldown keeps elites spawned together from acting on the
                // same frame.
                eliteActionCooldown = Random.Range(1.2f, 2.1f);
                gameObject.AddComponent<EliteEnemyAdornment>().Configure(Elite);
            }
            // Specialists wait 1.35 seconds before their first special action.
            if (IsRoomSpecialist) specialistActionCooldown = 1.35f;
        }

        private void Update() {
            using (UpdateMarker.Auto()) {
                if (IsDying) return;
                // Replicated clients run no AI, which keeps the server the single writer of the
                // state read above.
                if (networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer) return;
                if (Game == null) return;
                bool remotePlayerAlive = false;
                // Only the server counts living remote players; offline, only the local party
                // keeps the enemy active.
                if (networkEnemy != null && networkEnemy.IsServer) {
                    foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers) {
                        if (player != null && !player.IsOwner && player.Health > 0f) {
                            remotePlayerAlive = true;
                            break;
                        }
                    }
                }
                if (!Game.HasLivingLocalPartyMember && !remotePlayerAlive) return;
                if (Game.IsPaused || Game.IsHeroIntroPlaying || Game.IsRunOver || Game.IsRunComplete) return;
                UpdateRiftMark();
                UpdatePoise();
                UpdateWeakPoint();
                // Rift mark, poise and weak point keep ticking before a final execution can take
                // over the frame, but the timers below are skipped that frame.
                if (UpdateFinalExecution()) return;
                if (IsBoss) UpdateBossPartyRecoveryPresentation();
                bossResidualHazardRemaining = Mathf.Max(0f, bossResidualHazardRemaining - Time.deltaTime);
                if (SpawnDelay > 0f) {
                    SpawnDelay -= Time.deltaTime;
                    visual?.SetMoving(false);
                    return;
                }
                if (stunRemaining > 0f) {
                    stunRemaining -= Time.deltaTime;
                    visual?.SetMoving(false);
                    // While stunned, the enemy drifts on its knockback clamped to the arena, and
                    // the velocity eases toward zero at a rate of deltaTime × 8.
                    transform.position = Game.ClampToArena(transform.position + knockbackVelocity * Time.deltaTime);
                    knockbackVelocity = Vector3.Lerp(knockbackVelocity, Vector3.zero, Time.deltaTime * 8f);
                    return;
                }
                if (developmentHoldAfterKnockback) {
                    visual?.SetMoving(false);
                    return;
                }
                retargetCooldown -= Time.deltaTime;
                if (forcedTargetRemaining > 0f) {
                    forcedTargetRemaining -= Time.deltaTime;
                    // When a forced target expires, the retarget cooldown is zeroed so the next
                    // check picks a new target at once.
                    if (forcedTargetRemaining <= 0f) retargetCooldown = 0f;
                }
                if (retargetCooldown <= 0f || combatTarget == null || (targetCompanion != null && targetCompanion.IsDowned)) RefreshCombatTarget();
                if (combatTarget == null) return;
                Vector3 delta = combatTarget.position - transform.position;
                float distance = delta.magnitude;
                // Attack, pattern, elite and specialist cooldowns run down only after a target
                // exists, so they pause during spawn delay, stun or while no target is found.
                attackCooldown -= Time.deltaTime;
                patternCooldown -= Time.deltaTime;
                bossRecoveryResumeGraceRemaining = Mathf.Max(0f, bossRecoveryResumeGraceRemaining - Time.deltaTime);
                bossRecoveryMigrationHoldRemaining = Mathf.Max(0f, bossRecoveryMigrationHoldRemaining - Time.deltaTime);
                eliteActionCooldown -= Time.deltaTime;
                specialistActionCooldown -= Time.deltaTime;
                // Dispatch order matters: an active boss action, then a pending attack, then
                // specialist logic, then a Charger elite dash within 3 to 8.5 units, then the
                // RuneCaster. Only enemies that none of these claim fall through to the plain
                // chase.
                if (IsBoss && UpdateBossAction()) return;
                if (pendingAttack != PendingAttack.None) {
                    UpdatePendingAttack();
                    return;
                }
                if (UpdateSpecialistAction(delta, distance)) return;
                if (Elite == EliteModifier.Charger && eliteActionCooldown <= 0f && distance >= 3f && distance <= 8.5f) {
                    BeginChargeAttack(delta);
                    return;
                }
                if (Archetype == EnemyArchetype.RuneCaster) {
                    UpdateRuneCaster(delta, distance);
                    return;
                }
                TurnToward(delta);
                // Bosses stop at 3.2 units and move at 1.25, others at 2.2 units and 1.7. A melee
                // attack starts only when in range and off cooldown.
                bool moving = distance > (IsBoss ? 3.2f : 2.2f);
                visual?.SetMoving(moving);
                if (moving) MoveToward(delta, IsBoss ? 1.25f : 1.7f);
                if (!moving && attackCooldown <= 0f) {
                    // The timing flag disarms itself, so only the first natural melee start
                    // records frame and delta values.
                    if (developmentNaturalAiTimingArmed) {
                        developmentNaturalAiTimingArmed = false;
                        DevelopmentNaturalAiTimingStarted = true;
                        DevelopmentNaturalAiTimingStartFrame = Time.frameCount;
                        DevelopmentNaturalAiTimingStartDelta = Time.deltaTime;
                    }
                    BeginMeleeAttack(delta);
                }
            }
        }

        /// <summary>
        /// Returns false only for enemies that are not room specialists. For specialists it returns
        /// true every frame, so Update never reaches the Charger, RuneCaster or generic chase code.
        /// </summary>
        private bool UpdateSpecialistAction(Vector3 delta, float distance) {
            using (SpecialistActionMarker.Auto()) {
                if (!IsRoomSpecialist) return false;
                // A special fires only when off cooldown and within range: 9 for Moonwell, 4.2 for
                // Vault, 8 for Champion. Out of range, movement below runs instead.
                if (specialistActionCooldown <= 0f) {
                    if (Archetype == EnemyArchetype.MoonwellCorruptor && distance <= 9f) {
                        BeginCorruptPool();
                        return true;
                    }
                    if (Archetype == EnemyArchetype.VaultCustodian && distance <= 4.2f) {
                        BeginVaultSlam();
                        return true;
                    }
                    if (Archetype == EnemyArchetype.TrialChampion && distance <= 8f) {
                        BeginChampionCross(delta);
                        return true;
                    }
                }
                if (Archetype == EnemyArchetype.MoonwellCorruptor) {
                    TurnToward(delta);
                    // The Moonwell Corruptor only closes to 7 units and never starts a melee
                    // attack here.
                    bool approaching = distance > 7f;
                    visual?.SetMoving(approaching);
                    if (approaching) MoveToward(delta, 1.05f);
                    return true;
                }
                TurnToward(delta);
                float engageRange = Archetype == EnemyArchetype.VaultCustodian ? 2.65f : 2.8f;
                // In phase two speed rises by 1.18, so a Vault Custodian moves at 1.15 × 1.18 ≈
                // 1.36.
                float speed = (Archetype == EnemyArchetype.VaultCustodian ? 1.15f : 1.5f) * (SpecialistPhaseTwo ? 1.18f : 1f);
                bool moving = distance > engageRange;
                visual?.SetMoving(moving);
                if (moving) MoveToward(delta, speed);
                else if (attackCooldown <= 0f) BeginMeleeAttack(delta);
                return true;
            }
        }
    }
}
