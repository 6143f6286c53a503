/*
 * Chooses targets for this enemy's boss fissure attacks, lets outside systems force a target for a
 * limited time, deals this enemy's locked melee damage, and takes incoming damage. On the damage
 * side, it handles the weak point, elite shield, poise, boss phases and final execution. It also
 * restores boss state on a newly chosen network coordinator. Targeting reads the shared
 * forced-target fields and `lastBossFissureTarget`, so fissures rotate between candidates.
 * `TakeDamage` runs its steps in a fixed order: network routing, multipliers, shield, health with
 * the execution gate, metrics, poise, presentation, then phase changes and defeat. The
 * `RestoreBossHostMigration*` methods refuse to run when the agent uses replicated actions.
 */
using System;
using UnityEngine;
using Unity.Netcode;

namespace Bririno.Ascent
{
    /// <summary>
    /// Enemy gameplay agent: owns health, damage intake and state.
    /// </summary>
    public partial class EnemyAgent : MonoBehaviour
    {
        /// <summary>
        /// A valid forced target wins outright. Otherwise the local player, live companions and (on
        /// the server) remote network players are scored by weighted distance. `excluded` is never
        /// returned. The result is recorded in `lastBossFissureTarget` so the next call can rotate
        /// away from it.
        /// </summary>
        private Transform SelectBossFissureTarget(Transform excluded = null)
        {
            // The forced target holds only while its timer runs and it is not `excluded`. A forced
            // companion must not be downed, and a forced network player must be spawned with
            // health above zero. A target forced through the `PlayerHero` overload leaves both
            // references null, so only the timer and the `excluded` check gate it.
            if (forcedTargetRemaining > 0f && forcedTarget != null && forcedTarget != excluded &&
                (forcedCompanion == null || !forcedCompanion.IsDowned) &&
                (forcedNetworkPlayer == null || (forcedNetworkPlayer.IsSpawned && forcedNetworkPlayer.Health > 0f)))
            {
                lastBossFissureTarget = forcedTarget;
                return forcedTarget;
            }

            Transform best = null;
            float bestScore = float.MaxValue;
            Transform alternate = null;
            float alternateScore = float.MaxValue;
            // Computed once before scoring and captured by the local function below, so every
            // candidate is judged against the same answer.
            bool preferUnprotected = HasUnprotectedLivingTarget(excluded);

            if (Game?.Player != null && !Game.Player.IsDefeated)
            {
                // Bram's 1.85 weight divides the distance. At 9 units Bram scores about 4.86,
                // which beats an unweighted hero standing 5 units away.
                ScoreBossFissureTarget(
                    Game.Player.transform,
                    Game.Player.Role != null && Game.Player.Role.Id == HeroRoleId.Bram ? 1.85f : 1f,
                    ref best,
                    ref bestScore,
                    ref alternate,
                    ref alternateScore);
            }

            if (Game != null)
            {
                foreach (CoopCompanion companion in Game.Companions)
                {
                    if (companion == null || companion.IsDowned || companion.Role == null)
                        continue;

                    ScoreBossFissureTarget(
                        companion.transform,
                        companion.ThreatMultiplier,
                        ref best,
                        ref bestScore,
                        ref alternate,
                        ref alternateScore);
                }
            }

            // Remote players are scored only on the server. The owned player is skipped, since the
            // local player was already scored through `Game.Player` above.
            bool coordinatorTarget = networkEnemy != null && networkEnemy.IsServer;
            if (coordinatorTarget)
            {
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player == null || !player.IsSpawned || player.IsOwner || player.Health <= 0f)
                        continue;

                    bool bram = player.RoleId == HeroRoleId.Bram;
                    ScoreBossFissureTarget(
                        player.transform,
                        bram ? 1.85f : 1f,
                        ref best,
                        ref bestScore,
                        ref alternate,
                        ref alternateScore);
                }
            }

            // This prefers the nearest candidate that is not the previous target. For example, if
            // the last target was A, with A scoring 3 and B scoring 5, then `best` is A,
            // `alternate` is B, and B is returned. If A is the only valid candidate, `alternate`
            // stays null and A is returned again.
            Transform target = lastBossFissureTarget != null && alternate != null ? alternate : best;
            if (target != null)
                lastBossFissureTarget = target;
            return target;

            void ScoreBossFissureTarget(
                Transform candidate,
                float weight,
                ref Transform bestTarget,
                ref float bestTargetScore,
                ref Transform alternateTarget,
                ref float alternateTargetScore)
            {
                // Candidates are skipped if null or excluded, or if
                // `ShouldDeferReviveProtectedTarget` returns true for this candidate's revive
                // protection combined with `preferUnprotected`.
                if (candidate == null || candidate == excluded ||
                    ShouldDeferReviveProtectedTarget(IsReviveProtectedTarget(candidate), preferUnprotected))
                    return;
                // A higher weight shortens the scored distance, so a weighted role is chosen from
                // farther away than an unweighted one.
                float score = Vector3.Distance(transform.position, candidate.position) / Mathf.Max(0.01f, weight);
                // The best slot and the alternate slot are tracked independently, so one candidate
                // can fill both unless it was the previous target.
                if (score < bestTargetScore)
                {
                    bestTarget = candidate;
                    bestTargetScore = score;
                }
                if (candidate != lastBossFissureTarget && score < alternateTargetScore)
                {
                    alternateTarget = candidate;
                    alternateTargetScore = score;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any living, non-excluded target lacks revive protection.
        /// Companions count whenever they are not downed, with no protection or role check. Remote
        /// network players are considered only on the server.
        /// </summary>
        private bool HasUnprotectedLivingTarget(Transform excluded = null)
        {
            if (Game?.Player != null && !Game.Player.IsDefeated &&
                Game.Player.transform != excluded && !IsLocalPlayerReviveProtected())
            {
                return true;
            }

            if (Game != null)
            {
                foreach (CoopCompanion companion in Game.Companions)
                {
                    if (companion != null && !companion.IsDowned && companion.transform != excluded)
                        return true;
                }
            }

            if (networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player != null && player.IsSpawned && !player.IsOwner &&
                        player.Health > 0f && player.transform != excluded &&
                        !player.IsReviveProtected)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsReviveProtectedTarget(Transform target)
        {
            if (target == null)
                return false;

            // The local player's protection flag is resolved separately because it may live on the
            // owned network player rather than on `Game.Player`.
            if (target == Game?.Player?.transform)
                return IsLocalPlayerReviveProtected();

            // Any other transform counts as protected only if it carries a `CoopNetworkPlayer`
            // with `IsReviveProtected` set. Companions therefore always read as unprotected here.
            CoopNetworkPlayer player = target.GetComponent<CoopNetworkPlayer>();
            return player != null && player.IsReviveProtected;
        }

        /// <summary>
        /// On the server the owned network player's flag is authoritative. Elsewhere, or when no
        /// owned player is spawned, it falls back to `Game.Player`, and the `== true` comparison
        /// turns a missing player into false.
        /// </summary>
        private bool IsLocalPlayerReviveProtected()
        {
            if (networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player != null && player.IsSpawned && player.IsOwner)
                        return player.IsReviveProtected;
                }
            }

            return Game?.Player?.IsReviveProtected == true;
        }

        /// <summary>
        /// The lookup order is network player component, then companion role, then the local
        /// player's role. Lumi is returned for null, unknown transforms and a role-less local
        /// player.
        /// </summary>
        private HeroRoleId ResolveBossFissureTargetRole(Transform target)
        {
            if (target == null)
                return HeroRoleId.Lumi;

            CoopNetworkPlayer networkPlayer = target.GetComponent<CoopNetworkPlayer>();
            if (networkPlayer != null)
                return networkPlayer.RoleId;

            CoopCompanion companion = target.GetComponent<CoopCompanion>();
            if (companion?.Role != null)
                return companion.Role.Id;

            return target == Game?.Player?.transform
                ? Game.Player.Role != null ? Game.Player.Role.Id : HeroRoleId.Lumi
                : HeroRoleId.Lumi;
        }

        /// <summary>
        /// Maps a target to the network player that should receive fissure effects. A transform
        /// with its own `CoopNetworkPlayer` maps to that component. The local player's transform
        /// maps to the first owned active player. Anything else yields null.
        /// </summary>
        private CoopNetworkPlayer ResolveBossFissureNetworkTarget(Transform target)
        {
            if (target == null)
                return null;

            CoopNetworkPlayer networkPlayer = target.GetComponent<CoopNetworkPlayer>();
            if (networkPlayer != null)
                return networkPlayer;

            if (target != Game?.Player?.transform)
                return null;

            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsOwner)
                    return player;
            }

            return null;
        }

        /// <summary>
        /// External bodies (e.g. RiftbreakSwarmEncounter) may force this enemy
        /// to prioritize a specific companion for a bounded duration. While
        /// forcedTargetRemaining > 0, the enemy uses forcedTarget regardless
        /// of normal target lock/retarget windows, and new lock-ins are
        /// suppressed until the window expires. Safe to call repeatedly —
        /// it extends the window rather than restarting it.
        /// </summary>
        public void ForceTarget(CoopCompanion companion, float duration)
        {
            // Setting all three forced fields together keeps the validity check in
            // `SelectBossFissureTarget` aimed at the right kind of target. `combatTarget` is
            // switched immediately, and the retarget cooldown is zeroed.
            if (companion == null || companion.IsDowned || IsDying)
                return;

            forcedTarget = companion.transform;
            forcedCompanion = companion;
            forcedNetworkPlayer = null;
            // `Mathf.Max` keeps the longer window. If 2 seconds remain and a call asks for 1.5, 2
            // seconds remain.
            forcedTargetRemaining = Mathf.Max(forcedTargetRemaining, duration);

            combatTarget = forcedTarget;
            targetCompanion = companion;
            retargetCooldown = 0f;
        }

        public void ForceTarget(PlayerHero hero, float duration)
        {
            if (hero == null || hero.IsDefeated || IsDying)
                return;

            forcedTarget = hero.transform;
            forcedCompanion = null;
            forcedNetworkPlayer = null;
            forcedTargetRemaining = Mathf.Max(forcedTargetRemaining, duration);
            combatTarget = forcedTarget;
            targetCompanion = null;
            retargetCooldown = 0f;
        }

        public void ForceTarget(CoopNetworkPlayer player, float duration)
        {
            // `networkEnemy` is fetched lazily here because this overload only works on the
            // server, and the check below needs it.
            if (networkEnemy == null)
                networkEnemy = GetComponent<NetworkEnemyAgent>();

            if (player == null || player.Health <= 0f || IsDying ||
                networkEnemy == null || !networkEnemy.IsServer)
                return;

            forcedTarget = player.transform;
            forcedCompanion = null;
            forcedNetworkPlayer = player;
            forcedTargetRemaining = Mathf.Max(forcedTargetRemaining, duration);
            combatTarget = forcedTarget;
            targetCompanion = null;
            retargetCooldown = 0f;
        }

        private void DamageLockedTarget(float damage)
        {
            // A live locked companion takes the hit first. Otherwise, if the locked transform is
            // the local player, damage goes through `PlayerHero`. Any other transform is treated
            // as a remote network player.
            if (lockedAttackCompanion != null && !lockedAttackCompanion.IsDowned)
            {
                lockedAttackCompanion.TakeDamage(damage, transform.position);
            }
            else if (lockedAttackTarget == Game.Player?.transform)
            {
                // The development counters below measure the damage actually applied by diffing
                // `DamageTaken` around the call. A zero result while revive protection or dash
                // invulnerability was active counts as a block of that kind.
                bool validateWhiteboxDamage = developmentDamageTarget &&
                                              DevelopmentStorageScope.MainCombatValidation;
                float damageBeforeAttempt = validateWhiteboxDamage
                    ? Game.Player.DamageTaken
                    : 0f;
                bool dashInvulnerable = validateWhiteboxDamage &&
                                        Game.Player.DevelopmentDashInvulnerable;
                bool reviveProtected = validateWhiteboxDamage &&
                                       Game.Player.IsReviveProtected;
                Game.Player.TakeDamage(damage, transform.position,
                    NetworkEnemyAction.Melee);
                if (validateWhiteboxDamage)
                {
                    DevelopmentPlayerDamageAttempts++;
                    float appliedDamage = Game.Player.DamageTaken - damageBeforeAttempt;
                    DevelopmentPlayerDamageApplied += appliedDamage;
                    if (reviveProtected && Mathf.Approximately(appliedDamage, 0f))
                        DevelopmentPlayerReviveBlocks++;
                    if (dashInvulnerable && Mathf.Approximately(appliedDamage, 0f))
                    {
                        // The frame of the first dash block is recorded only once, while the
                        // counter is still zero.
                        if (DevelopmentPlayerDashBlocks == 0)
                        {
                            DevelopmentFirstDashBlockFrame = Time.frameCount;
                        }

                        DevelopmentPlayerDashBlocks++;
                    }
                }
            }
            else
            {
                // Silently does nothing if there is no locked target or it carries no
                // `CoopNetworkPlayer`.
                lockedAttackTarget?.GetComponent<CoopNetworkPlayer>()
                    ?.ApplyServerDamage(damage, transform.position);
            }
        }

        /// <summary>
        /// Records melee timing only while the trace is active and the attack is aimed at the local
        /// player rather than a live locked companion. The damage value it reports is
        /// `TrinityRetaliationDamage` for bosses and 8 otherwise, scaled by `DifficultyMultiplier`.
        /// </summary>
        private void DevelopmentRecordMeleeClock(string phase, float decisionDistance,
            float decisionRange)
        {
            if (!DevelopmentDashMacClockTrace.Active || Game?.Player == null ||
                (lockedAttackCompanion != null && !lockedAttackCompanion.IsDowned) ||
                lockedAttackTarget != Game.Player.transform)
            {
                return;
            }

            DevelopmentDashMacClockTrace.RecordMelee(phase, Game.Player, GetInstanceID(),
                developmentMeleeClockSequence, developmentBossActionSequence,
                transform.position, decisionDistance, decisionRange, attackWindup,
                (IsBoss ? TrinityRetaliationDamage : 8f) *
                DifficultyMultiplier);
        }

        /// <summary>
        /// Spawns a flat cylinder disc as a ground pulse. Its name is chosen by lifetime: warnings
        /// last over 0.5 seconds. The collider is removed so the disc has no physics presence, and
        /// the object is destroyed after `lifetime`.
        /// </summary>
        private void CreateBossPulse(Color color, float lifetime, float radius)
        {
            GameObject pulse = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pulse.name = lifetime > 0.5f ? "Swarm Heart Pulse Warning" : "Swarm Heart Rift Pulse";
            pulse.transform.position = transform.position + Vector3.up * 0.05f;
            pulse.transform.localScale = new Vector3(12.4f, FinalExecutionTimeoutRecoveryFraction, 12.4f);
            RuntimeMaterials.ApplyTint(pulse.GetComponent<Renderer>(), color);
            // Unity's cylinder primitive is one unit across, so a scale of `radius * 2` gives the
            // requested radius. This scale replaces the one set above.
            pulse.transform.localScale = new Vector3(radius * 2f, FinalExecutionTimeoutRecoveryFraction, radius * 2f);
            Collider collider = pulse.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.Destroy(collider);
            UnityEngine.Object.Destroy(pulse, lifetime);
        }

        /// <summary>
        /// Applies a hit in a fixed order. First come network routing and the local skill-hit
        /// registration, both ahead of the invulnerability check. Then the weak point multipliers,
        /// shield soak, and health loss limited by the execution gate. Every later step uses
        /// `absorbed` (shield plus health lost) or `requested`.
        /// </summary>
        public void TakeDamage(float damage, NetworkDamageKind damageKind = NetworkDamageKind.Basic,
            int hitIndex = 0, Vector3 hitOrigin = default)
        {
            if (IsDying)
                return;
            if (networkEnemy == null)
                networkEnemy = GetComponent<NetworkEnemyAgent>();
            // When `RouteDamage` returns true, this agent does nothing more with the hit.
            if (networkEnemy != null && networkEnemy.RouteDamage(damage, damageKind, hitIndex, hitOrigin))
                return;
            networkEnemy?.RegisterLocalAuthoritativeSkillHit(damageKind);
            if (developmentInvulnerable)
            {
                return;
            }

            // A default `hitOrigin` is taken to mean the local player's position, which also
            // drives weak point and direction checks.
            if (hitOrigin == default && Game?.Player != null)
                hitOrigin = Game.Player.transform.position;
            bool weakPointHit = IsAuthoritativeWeakPointHit(hitOrigin);
            // A weak point hit multiplies damage by 1.42 in phase 3 and 1.28 in phase 2. Final
            // execution multiplies it by a further 1.35. For example, 100 damage on a phase 3 weak
            // point during execution becomes about 191.7. Poise damage gets its own 2× or 1.65×
            // weak point multiplier.
            float weakPointMultiplier = weakPointHit
                ? AuthoritativeBossPhase >= 3 ? 1.42f : 1.28f
                : 1f;
            if (finalExecutionActive)
                weakPointMultiplier *= 1.35f;
            float poiseMultiplier = weakPointHit
                ? AuthoritativeBossPhase >= 3 ? 2f : 1.65f
                : 1f;
            damage *= weakPointMultiplier;
            float requested = damage;
            float absorbed = 0f;
            bool shieldAbsorbedHit = false;
            // The shield soaks first. With a shield of 30 and a hit of 50, the shield drops to 0,
            // 20 reaches health, 30 counts as absorbed, and the break ring and burst play.
            if (eliteShield > 0f)
            {
                float soaked = Mathf.Min(eliteShield, requested);
                eliteShield -= soaked;
                requested -= soaked;
                absorbed += soaked;
                shieldAbsorbedHit = soaked > 0f;
                if (eliteShield <= 0f)
                {
                    CombatVfx.Ring(transform.position, new Color(0.24f, 0.78f, 1f), 2.5f, 0.32f,
                        0f);
                    CombatVfx.Burst(transform.position, Color.white, 6, 1.8f, 0.22f, 0f);
                }
            }
            float before = health;
            // Health loss is capped at the current health, so health never goes below zero.
            health -= Mathf.Min(health, requested);
            // Before final execution begins, a phase 3 boss cannot fall below the gate fraction of
            // max health, and never below 1. If health was already under the gate, this can raise
            // it.
            if (IsBoss && AuthoritativeBossPhase >= 3 && !finalExecutionActive &&
                health < maxHealth * FinalExecutionHealthGateFraction)
            {
                health = Mathf.Max(1f, maxHealth * FinalExecutionHealthGateFraction);
            }
            // Clamped at zero so that a gate which raises health does not count as negative
            // damage.
            float applied = Mathf.Max(0f, before - health);
            absorbed += applied;
            Game?.RecordDamage(absorbed, damageKind, hitOrigin);
            NormalExpeditionMetrics.Damage(this, absorbed);
            // Development counters only count hits that removed health. Basic and BasicProjectile
            // share one bucket, and Skill and SkillProjectile share another.
            if (developmentDamageTarget && applied > 0f)
            {
                DevelopmentTotalDamageHits++;
                if (damageKind == NetworkDamageKind.Basic ||
                    damageKind == NetworkDamageKind.BasicProjectile)
                {
                    DevelopmentBasicDamageHits++;
                    DevelopmentBasicDamage += applied;
                }

                if (damageKind == NetworkDamageKind.Skill ||
                    damageKind == NetworkDamageKind.SkillProjectile)
                {
                    DevelopmentSkillDamageHits++;
                    DevelopmentSkillDamage += applied;
                }

                if (damageKind == NetworkDamageKind.Secondary)
                {
                    DevelopmentSecondaryDamageHits++;
                    DevelopmentSecondaryDamage += applied;
                }
            }
            Vector3 hitDirection = ResolveHitDirection(hitOrigin);
            bool poiseBroken = ApplyPoiseDamage(absorbed * poiseMultiplier, damageKind);
            // A poise break gives full reaction strength, and bosses always use 0.28. Other
            // enemies scale with the share of max health lost: 10 of 100 gives 0.24, which is
            // clamped up to 0.35.
            float hitAmount = poiseBroken
                ? 1f
                : IsBoss ? 0.28f : Mathf.Clamp(absorbed / Mathf.Max(1f, maxHealth) * 2.4f, 0.35f, 0.82f);
            Vector3 authoredHitContact = weakPointHit && visual != null
                ? visual.CoreVfxPosition
                : GetHitVfxPosition(hitOrigin);
            // The body surface is cached for later effects. A hit the shield touched is presented
            // on the shield surface instead.
            lastBodySurface = visual != null ? visual.SurfaceType : EnemySurfaceType.Rift;
            EnemySurfaceType hitSurface = shieldAbsorbedHit
                ? EnemySurfaceType.Shield
                : lastBodySurface;
            lastHitDirection = hitDirection;
            lastHitContact = authoredHitContact;
            PlayHitPresentation(hitDirection, hitAmount, poiseBroken, authoredHitContact, hitSurface);
            networkEnemy?.PublishHitReaction(hitDirection, hitAmount, poiseBroken, authoredHitContact, hitSurface);
            // A skill projectile that leaves the enemy alive applies a 5-second rift mark.
            if (damageKind == NetworkDamageKind.SkillProjectile && health > 0f)
                ApplyRiftMark(5f);
            networkEnemy?.PublishLocalAuthoritativeRoleSkillHit(
                damageKind, authoredHitContact, hitDirection, hitIndex);
            if (weakPointHit)
            {
                visual?.PlayBossWeakPointHit(authoredHitContact);
                networkEnemy?.PublishWeakPointHit(authoredHitContact);
            }
            // The execution charge only builds from weak point hits on a phase 3 boss below the
            // trigger fraction. `Max(absorbed, requested)` still counts damage the health gate
            // held back. At the gate, a 40-point hit that removes no health adds 40.
            if (IsBoss && AuthoritativeBossPhase >= 3 && !finalExecutionActive &&
                HealthFraction <= FinalExecutionTriggerHealthFraction && weakPointHit)
            {
                finalExecutionCharge += Mathf.Max(absorbed, requested);
                if (finalExecutionCharge >= maxHealth * FinalExecutionChargeFraction)
                    BeginFinalExecution();
            }

            Color hitColor = DamagePresentationColor(damageKind, hitOrigin, weakPointHit,
                shieldAbsorbedHit);
            // A hit counts as major if it was a weak point hit, broke poise, or absorbed at least
            // 16% of max health. The label "WEAK" takes priority over "BREAK".
            bool major = weakPointHit || poiseBroken || absorbed >= maxHealth * 0.16f;
            DamageNumber.Spawn(transform.position + Vector3.up * (IsBoss ? 2.7f : 1.6f),
                absorbed, hitColor, major, weakPointHit ? "WEAK" : poiseBroken ? "BREAK" : null,
                transform);

            if (IsBoss && health > 0f)
            {
                // The phase comes from health thresholds at 66% and 33%, and only moves upward.
                // `AuthoritativeBossPhase` is set before `OpenWeakPoint`, because that method
                // rejects phases below 2.
                int nextPhase = HealthFraction <= 0.33f ? 3 : HealthFraction <= 0.66f ? 2 : 1;
                if (nextPhase > BossPhase)
                {
                    TraceBossCancellation("phase-transition");
                    AuthoritativeBossPhase = nextPhase;
                    bossPatternStep = 0;
                    bossAction = BossAction.None;
                    ReleaseBossTelegraphs(false);
                    CancelPendingAttack("phase-transition");
                    // A Rift Warden entering phase 3 waits 2.1 seconds. Every other transition
                    // uses `FinalExecutionTriggerHealthFraction` as its cooldown.
                    patternCooldown = Archetype == EnemyArchetype.RiftWarden && nextPhase >= 3
                        ? 2.1f
                        : FinalExecutionTriggerHealthFraction;
                    visual?.PlaySkill(0f, 0f, 0f);
                    visual?.SetBossPhase(nextPhase, true);
                    OpenWeakPoint(nextPhase == 2 ? 2.6f : 2.2f);
                }
            }

            // Fires once, at half health, because `BeginSpecialistPhaseTwo` sets the phase to 2,
            // which fails this check afterward.
            if (IsRoomSpecialist && health > 0f && AuthoritativeBossPhase < 2 &&
                HealthFraction <= 0.5f)
            {
                BeginSpecialistPhaseTwo();
            }

            // Defeat is reported only after all presentation and phase handling for this hit has
            // run.
            if (health <= 0f)
                Game.Defeat(this);
        }

        private void BeginSpecialistPhaseTwo()
        {
            AuthoritativeBossPhase = 2;
            CancelPendingAttack("explicit-reset");
            specialistActionCooldown = 0.9f;
            attackCooldown = 0.55f;
            // The stun is held for at least 0.42 seconds, the same figure passed to `PlaySkill`
            // below.
            stunRemaining = Mathf.Max(stunRemaining, 0.42f);
            visual?.PlaySkill(0.42f, 0.18f, 0f);
            visual?.SetSpecialistPhase(2, true);
            Game?.PlaySpecialistPhaseTransition(this);
        }

        /// <summary>
        /// Chooses a color in priority order: weak point, then shield, then projectile (Nox
        /// accent), then secondary (Bram accent). Failing those, it uses the accent of the nearest
        /// hero within 2.4 units of `hitOrigin`. If no hero is that close, bosses get a tinted
        /// color and other enemies get white.
        /// </summary>
        private Color DamagePresentationColor(NetworkDamageKind damageKind, Vector3 hitOrigin,
            bool weakPointHit, bool shieldAbsorbed)
        {
            if (weakPointHit)
                return new Color(1f, 0.9f, 0.32f);
            if (shieldAbsorbed)
                return new Color(0.28f, 0.86f, 1f);
            if (damageKind == NetworkDamageKind.BasicProjectile ||
                damageKind == NetworkDamageKind.SkillProjectile)
            {
                return Color.Lerp(HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor, Color.white, 0.2f);
            }

            if (damageKind == NetworkDamageKind.Secondary)
            {
                return Color.Lerp(HeroRoleCatalog.Get(HeroRoleId.Bram).AccentColor, Color.white, 0.15f);
            }

            HeroRoleDefinition hitRole = null;
            float closest = 2.4f;
            if (Game?.Player?.Role != null)
            {
                float distance = Vector3.Distance(hitOrigin, Game.Player.transform.position);
                // The player wins ties at exactly the limit (`<=`). Later candidates must be
                // strictly closer, so on a tie the earlier one keeps the color.
                if (distance <= closest)
                {
                    closest = distance;
                    hitRole = Game.Player.Role;
                }
            }

            if (Game != null)
            {
                foreach (CoopCompanion companion in Game.Companions)
                {
                    if (companion == null || companion.Role == null)
                        continue;
                    float distance = Vector3.Distance(hitOrigin, companion.transform.position);
                    if (distance >= closest)
                        continue;
                    closest = distance;
                    hitRole = companion.Role;
                }
            }

            // Remote players are checked here whether or not this instance is the server.
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null)
                    continue;
                float distance = Vector3.Distance(hitOrigin, player.transform.position);
                if (distance >= closest)
                    continue;
                closest = distance;
                hitRole = HeroRoleCatalog.Get(player.RoleId);
            }

            return hitRole != null
                ? Color.Lerp(hitRole.AccentColor, Color.white, 0.18f)
                : IsBoss ? new Color(1f, TrinityBreakNextPatternDelay, 0.8f) : Color.white;
        }

        /// <summary>
        /// Returns the flat horizontal direction from the hit toward this enemy. If the origin lies
        /// within 0.1 units horizontally, it uses the enemy's backward direction.
        /// </summary>
        private Vector3 ResolveHitDirection(Vector3 hitOrigin)
        {
            if (hitOrigin == default && Game?.Player != null)
                hitOrigin = Game.Player.transform.position;
            Vector3 away = transform.position - hitOrigin;
            away.y = 0f;
            return away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
        }

        private bool ApplyPoiseDamage(float appliedDamage, NetworkDamageKind damageKind)
        {
            // Skills wear poise fastest, at 1.35. For example, 20 skill damage removes 27 poise,
            // while 20 basic projectile damage removes 14.4.
            float poiseMultiplier = damageKind switch
            {
                NetworkDamageKind.Skill => 1.35f,
                NetworkDamageKind.Secondary => 0.82f,
                NetworkDamageKind.SkillProjectile => 1.05f,
                NetworkDamageKind.BasicProjectile => 0.72f,
                _ => 1f
            };
            poise = Mathf.Max(0f, poise - appliedDamage * poiseMultiplier);
            // Each hit resets the recovery delay, so continuous pressure keeps poise from
            // recovering.
            poiseRecoveryDelay = IsBoss ? 2.8f : 1.7f;

            // Poise can break only once while `poiseExhausted` stays set. Hits that do not break
            // it give non-bosses a 0.08-second flinch.
            if (poise > 0f || poiseExhausted)
            {
                if (!IsBoss)
                    stunRemaining = Mathf.Max(stunRemaining, 0.08f);
                return false;
            }

            poiseExhausted = true;
            stunRemaining = Mathf.Max(stunRemaining, IsBoss ? 0.72f : 0.36f);
            visual?.SetBossPoiseBroken(true);
            InterruptForStagger();
            CombatVfx.Ring(transform.position, new Color(1f, 0.72f, 0.24f),
                IsBoss ? 4.2f : 1.8f, 0.28f, 0f);
            CombatVfx.Burst(transform.position + Vector3.up, Color.white, IsBoss ? 10 : 5,
                IsBoss ? 3f : 1.5f, 0.22f, 0f);
            CombatCameraFeedback.Impulse(IsBoss ? 0.20f : 0.09f, 0.22f,
                IsBoss ? 2f : 1f,
                IsBoss ? 0.05f : 0.02f);
            return true;
        }

        private bool IsAuthoritativeWeakPointHit(Vector3 hitOrigin)
        {
            // A hit counts only during an open window in phase 2 or later, and only with a real
            // origin. The origin must also be more than 0.1 units away horizontally.
            if (!AuthoritativeWeakPointActive || AuthoritativeBossPhase < 2 || hitOrigin == default)
                return false;
            Vector3 toHit = hitOrigin - transform.position;
            toHit.y = 0f;
            if (toHit.sqrMagnitude < 0.01f) return false;
            // Final phase widens the accepted weak point arc.
            float requiredFacing = AuthoritativeBossPhase >= 3
                ? -0.15f
                : 0.3f;
            // The dot product measures the hit's angle from facing. A threshold of 0.3 accepts
            // roughly 72.5° either side of forward, and −0.15 accepts roughly 98.6°.
            return Vector3.Dot(transform.forward, toHit.normalized) >= requiredFacing;
        }

        private void OpenWeakPoint(float duration)
        {
            if (!IsBoss || AuthoritativeBossPhase < 2 || IsDying) return;
            // The window lasts at least 0.1 seconds. The same duration is sent to the visual and
            // to the network copy.
            weakPointDuration = Mathf.Max(0.1f, duration);
            weakPointRemaining = weakPointDuration;
            visual?.SetBossWeakPoint(true, weakPointDuration);
            networkEnemy?.PublishWeakPointWindow(weakPointDuration);
        }

        public void ExtendBossWeakPoint(float bonus)
        {
            if (!IsBoss || AuthoritativeBossPhase < 2 || IsDying || bonus <= 0f) return;
            // Reopens the window from what is left plus the bonus. With 1.2 seconds remaining and
            // a bonus of 0.5, it becomes 1.7. An expired window reopens for just the bonus.
            OpenWeakPoint(Mathf.Max(0f, weakPointRemaining) + bonus);
        }

        /// <summary>
        /// Replication recovery seeds a newly selected coordinator with the
        /// boss's health, poise, phase and weak point state.
        /// </summary>
        public bool RestoreBossHostMigrationState(float healthFraction, float poiseFraction, int phase,
            float restoredWeakPointRemaining)
        {
            if (!IsBoss || IsDying || UsesReplicatedAction || maxHealth <= 0f || maxPoise <= 0f)
            {
                return false;
            }

            // Health is restored to at least 1% of max, so a migrated boss is never revived dead.
            // A poise of 0.001 or less restores as broken.
            health = Mathf.Clamp(healthFraction, 0.01f, 1f) * maxHealth;
            poise = Mathf.Clamp01(poiseFraction) * maxPoise;
            poiseRecoveryDelay = 0f;
            poiseExhausted = poise <= 0.001f;
            AuthoritativeBossPhase = Mathf.Clamp(phase, 1, 3);
            // The pattern step, action, telegraphs and pending attack are all reset, so the new
            // coordinator starts from a clean pattern after a short 0.35-second cooldown.
            bossPatternStep = 0;
            bossAction = BossAction.None;
            ReleaseBossTelegraphs(false);
            CancelPendingAttack("explicit-reset");
            patternCooldown = 0.35f;
            visual?.SetBossPhase(AuthoritativeBossPhase, true);
            visual?.SetBossPoiseBroken(poiseExhausted);
            // A weak point is reopened only with more than 0.02 seconds left and in phase 2 or
            // later. Otherwise it is closed locally and on the network.
            if (restoredWeakPointRemaining > 0.02f && AuthoritativeBossPhase >= 2)
            {
                OpenWeakPoint(restoredWeakPointRemaining);
            }
            else
            {
                weakPointRemaining = 0f;
                weakPointDuration = 0f;
                visual?.SetBossWeakPoint(false, 0f);
                networkEnemy?.CloseWeakPoint();
            }

            return true;
        }

        /// <summary>
        /// Restores only an already committed authoritative boss action.
        /// </summary>
        public bool RestoreBossHostMigrationAction(NetworkEnemyAction action, Vector3 direction,
            float originalDuration, float remainingWindup, float residualHazardRemaining, int patternStep,
            BossRuneVolleyPlan fissurePlan)
        {
            if (!IsBoss || IsDying || UsesReplicatedAction || maxHealth <= 0f)
            {
                return false;
            }

            // The pattern step and residual hazard are applied even when there is no action to
            // resume.
            bossPatternStep = Mathf.Max(0, patternStep);
            bossResidualHazardRemaining = Mathf.Max(0f, residualHazardRemaining);
            BossAction restoredAction = FromNetworkBossAction(action);
            // With no action, or a windup of 0.02 seconds or less, the boss simply waits at least
            // 0.35 seconds. The method reports success only if the sender's action was `None`.
            if (restoredAction == BossAction.None || remainingWindup <= 0.02f)
            {
                patternCooldown = Mathf.Max(patternCooldown, 0.35f);
                return action == NetworkEnemyAction.None;
            }

            if (restoredAction == BossAction.FissureVolley && !CanRestoreBossFissurePlan(fissurePlan))
            {
                patternCooldown = Mathf.Max(patternCooldown, TrinityBreakNextPatternDelay);
                return false;
            }

            // The duration is raised to at least the remaining windup, so the resumed action's
            // duration is never shorter than its windup.
            BeginBossAction(restoredAction, direction, Mathf.Max(originalDuration, remainingWindup),
                remainingWindup, fissurePlan);
            return true;
        }

        /// <summary>
        /// Restores committed Phase-3 pattern control: the queued follow-up,
        /// pending retaliation, cooldown and last resolved action.
        /// </summary>
        public bool RestoreBossHostMigrationPendingOrders(NetworkEnemyAction queuedFollowUp,
            int volleySequence, bool retaliationPending, float cooldownRemaining,
            NetworkEnemyAction lastResolvedAction, float lastResolvedAge)
        {
            if (!IsBoss || Archetype != EnemyArchetype.RiftWarden || AuthoritativeBossPhase < 3 ||
                IsDying || UsesReplicatedAction)
            {
                return false;
            }

            // Only pulse, prism sweep and prism cage are accepted as queued follow-ups. Anything
            // else clears the queue.
            BossAction followUp = FromNetworkBossAction(queuedFollowUp);
            if (followUp != BossAction.RiftPulse && followUp != BossAction.PrismSweep &&
                followUp != BossAction.PrismCage)
            {
                followUp = BossAction.None;
            }

            BossAction resolved = FromNetworkBossAction(lastResolvedAction);
            queuedBossRuneFollowUp = followUp;
            // A queued follow-up keeps a sequence of at least 1, and a cleared queue resets it to
            // 0. `QueueBossRuneFollowUp` then accepts any positive sequence.
            queuedBossRuneFollowUpVolleySequence = followUp == BossAction.None
                ? 0
                : Mathf.Max(1, volleySequence);
            trinityRetaliationPending = retaliationPending;
            patternCooldown = Mathf.Max(patternCooldown, Mathf.Max(0f, cooldownRemaining));
            lastResolvedBossAction = resolved;
            // The resolve time is back-dated by its age on the new coordinator. −999 marks that no
            // action was resolved.
            lastBossActionResolvedAt = resolved == BossAction.None
                ? -999f
                : Time.time - Mathf.Max(0f, lastResolvedAge);

            return queuedBossRuneFollowUp != BossAction.None || trinityRetaliationPending;
        }

        /// <summary>
        /// Restores the recovery hold while a party recovery is active, or a
        /// short resume grace before the boss may choose its next action.
        /// </summary>
        public bool RestoreBossHostMigrationRecovery(bool active, float resumeGraceRemaining)
        {
            if (!IsBoss || Archetype != EnemyArchetype.RiftWarden || AuthoritativeBossPhase < 3 ||
                IsDying || UsesReplicatedAction)
            {
                return false;
            }

            partyRecoveryPresentationActive = active;
            // An active recovery holds the boss for 3.5 seconds with a cooldown of at least 0.75.
            // An inactive one keeps only the remaining grace, which also serves as its minimum
            // cooldown.
            bossRecoveryMigrationHoldRemaining = active ? 3.5f : 0f;
            bossRecoveryResumeGraceRemaining = active
                ? 0f
                : Mathf.Max(0f, resumeGraceRemaining);
            patternCooldown = Mathf.Max(
                patternCooldown,
                active ? 0.75f : bossRecoveryResumeGraceRemaining);
            return active || bossRecoveryResumeGraceRemaining > 0f;
        }

        public float ApplyTrinityBreakRecovery(float healingFraction, float nextPatternDelay)
        {
            if (!IsBoss || AuthoritativeBossPhase < 3 || IsDying || finalExecutionActive)
                return 0f;
            float before = health;
            // Healing is limited to 10% of max health and to max health overall. With max 1000 and
            // a request of 0.25, health rises by 100 at most.
            health = Mathf.Min(maxHealth, health + maxHealth *
                Mathf.Clamp(healingFraction, 0f, 0.1f));
            weakPointRemaining = 0f;
            weakPointDuration = 0f;
            visual?.SetBossWeakPoint(false, 0f);
            networkEnemy?.CloseWeakPoint();
            trinityRetaliationPending = true;
            // `Mathf.Min` can only shorten the current cooldown, down to the clamped delay of
            // 0.35–1.5 seconds.
            patternCooldown = Mathf.Min(patternCooldown, Mathf.Clamp(nextPatternDelay, 0.35f, 1.5f));
            visual?.PlaySkill(0f, 0f, 0f);
            // Returns the fraction of max health actually healed, after capping.
            return maxHealth > 0f ? (health - before) / maxHealth : 0f;
        }

        public bool QueueBossRuneFollowUp(NetworkEnemyAction action, int volleySequence)
        {
            // A follow-up is accepted only with a volley sequence strictly newer than the queued
            // one, so repeated or stale volleys are ignored.
            if (!IsBoss || Archetype != EnemyArchetype.RiftWarden || AuthoritativeBossPhase < 3 ||
                IsDying || finalExecutionActive ||
                volleySequence <= queuedBossRuneFollowUpVolleySequence)
            {
                return false;
            }

            BossAction followUp = action switch
            {
                NetworkEnemyAction.BossPulse => BossAction.RiftPulse,
                NetworkEnemyAction.BossPrismSweep => BossAction.PrismSweep,
                NetworkEnemyAction.BossPrismCage => BossAction.PrismCage,
                _ => BossAction.None
            };
            // Unsupported actions return false without touching the queued follow-up or its
            // sequence.
            if (followUp == BossAction.None) return false;
            queuedBossRuneFollowUp = followUp;
            queuedBossRuneFollowUpVolleySequence = volleySequence;
            return true;
        }
    }
}
