/*
 * Development-only probes and staging helpers for the boss rune (fissure) volley, driven from
 * outside the normal boss loop. Probes snapshot target-selection fields, call
 * SelectBossFissureTarget, BuildDistributedBossRunePlan or PresentBossFissureTarget, then restore
 * or clear what they touched and report a bool verdict plus out values. Arming helpers lock
 * network players to computed spots along the presented lanes, so they expect fissureDirections
 * and bossFissureVolleyTargets to be filled by an earlier presentation. bossFissureVolleySequence
 * carries the published volley number from presentation to firing. Handoff probes are split into a
 * begin step and a complete step that must run in that order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class EnemyAgent : MonoBehaviour
    {
        /// <summary>
        /// Counts live selection candidates, clears the rotation memory, selects twice and passes
        /// when the two picks differ. With fewer than two candidates, rotation cannot be shown, so
        /// it passes by default. Example: three candidates with picks A then A returns false, and
        /// picks A then B returns true.
        /// </summary>
        public bool DevelopmentProbeBossFissureTargetRotation(out int candidates)
        {
            // Stays zero when there is no Game and this enemy is not the network server.
            candidates = 0;
            // Snapshot every mutable rotation input so this offline probe proves movement without
            // perturbing the retained main target or any pending target timer.
            var previousLastTarget = lastBossFissureTarget;
            var previousMainTarget = combatTarget;
            var previousForcedTargetRemaining = forcedTargetRemaining;
            // Zeroing the timer while the probe runs keeps a pending forced target from deciding
            // both picks. The snapshot above puts the timer back at the end.
            forcedTargetRemaining = 0f;

            // The local hero counts only while not defeated; a downed companion or one without a
            // role is skipped below.
            if (Game?.Player != null && !Game.Player.IsDefeated) candidates++;
            if (Game != null)
            {
                foreach (var companion in Game.Companions)
                    if (companion != null && !companion.IsDowned && companion.Role != null) candidates++;
            }
            // Remote players are counted only on the server. The owned network player is skipped
            // because its hero was already counted through Game.Player.
            if (networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && !player.IsOwner && player.Health > 0f) candidates++;
            }

            // With the memory cleared, the first pick is free, and the second pick is judged
            // against whatever the first one left behind.
            lastBossFissureTarget = null;
            var first = SelectBossFissureTarget();
            var second = SelectBossFissureTarget();
            // A null pick fails the check even when the picks differ.
            bool moved = candidates < 2 || (first != null && second != null && first != second);

            // Restores all three snapshots, so the probe leaves the retained main target and the
            // forced-target timer as they were.
            lastBossFissureTarget = previousLastTarget;
            combatTarget = previousMainTarget;
            forcedTargetRemaining = previousForcedTargetRemaining;
            return moved;
        }

        /// <summary>
        /// Builds a distributed plan for the current pick and passes when it has four directions,
        /// one or two targets, and pressure lanes separated by at least the
        /// TrinityRetaliationDamage threshold.
        /// </summary>
        public bool DevelopmentProbeDistributedBossRuneVolley(
            out int directions, out int targets, out int roleMask, out float minimumSeparation)
        {
            var plan = BuildDistributedBossRunePlan(SelectBossFissureTarget());
            directions = plan.DirectionCount;
            targets = plan.TargetCount;
            roleMask = 0;
            // Sets one bit per target role by its enum value. Example: roles with values 1 and 3
            // give 0b1010, which is 10.
            for (int i = 0; i < plan.TargetCount; i++) roleMask |= 1 << (int)plan.GetTargetRole(i);
            minimumSeparation = BossRuneVolleyGeometry.PressureLaneSeparation(plan);
            // Plan building fills these lists, so they are emptied to leave no staged targets
            // behind.
            bossFissureVolleyTargets.Clear();
            bossFissureCandidates.Clear();
            return directions == 4 && targets > 0 && targets <= 2 &&
                   minimumSeparation >= TrinityRetaliationDamage;
        }

        /// <summary>
        /// Passes only if a revive-protected player is absent from every target lane and no target
        /// appears twice. The plan is built and then discarded.
        /// </summary>
        public bool DevelopmentProbeProtectedBossRuneVolley(
            CoopNetworkPlayer protectedPlayer, out int directions, out int targets,
            out bool protectedExcluded, out bool uniqueTargets)
        {
            directions = 0; targets = 0; protectedExcluded = false; uniqueTargets = false;
            // A player who is not currently protected cannot prove exclusion, so the probe fails
            // early.
            if (protectedPlayer == null || !protectedPlayer.IsReviveProtected) return false;

            var plan = BuildDistributedBossRunePlan(SelectBossFissureTarget());
            directions = plan.DirectionCount;
            targets = plan.TargetCount;
            // Starts true and is cleared on the first target matching the protected player.
            protectedExcluded = true;
            var seen = new HashSet<Transform>();
            foreach (var target in bossFissureVolleyTargets)
            {
                // For the owning client, the hero is matched through the local player transform as
                // well as the network transform.
                if (target == protectedPlayer.transform ||
                    (protectedPlayer.IsOwner && target == Game?.Player?.transform)) protectedExcluded = false;
                seen.Add(target);
            }
            // Equal counts mean no duplicates. Example: targets [A, A] give a set of 1 against a
            // list of 2, so the result is false.
            uniqueTargets = seen.Count == bossFissureVolleyTargets.Count;
            bossFissureVolleyTargets.Clear();
            bossFissureCandidates.Clear();
            return directions == 4 && targets > 0 && protectedExcluded && uniqueTargets;
        }
        /// <summary>
        /// Same exclusion check as the probe above, but the volley is actually presented and left
        /// showing, for phase-three bosses on the server only.
        /// </summary>
        public bool DevelopmentPresentProtectedBossRuneVolley(
            CoopNetworkPlayer protectedPlayer, float duration,
            out int directions, out int targets, out bool protectedExcluded, out bool uniqueTargets)
        {
            directions = 0; targets = 0; protectedExcluded = false; uniqueTargets = false;
            if (!IsBoss || BossPhase < 3 || protectedPlayer == null || !protectedPlayer.IsReviveProtected ||
                networkEnemy == null || !networkEnemy.IsServer) return false;

            var target = SelectBossFissureTarget();
            // Releasing first makes the presentation below replace any telegraphs already shown
            // instead of adding to them.
            ReleaseBossTelegraphs();
            // The duration is clamped to 0.55..2 seconds. Example: 3 becomes 2 and 0.1 becomes
            // 0.55.
            PresentBossFissureTarget(target, Mathf.Clamp(duration, 0.55f, 2f), false);
            directions = fissureDirections.Count;
            targets = bossFissureVolleyTargets.Count;
            protectedExcluded = true;
            var seen = new HashSet<Transform>();
            foreach (var presentedTarget in bossFissureVolleyTargets)
            {
                if (presentedTarget == protectedPlayer.transform ||
                    (protectedPlayer.IsOwner && presentedTarget == Game?.Player?.transform)) protectedExcluded = false;
                seen.Add(presentedTarget);
            }
            uniqueTargets = seen.Count == bossFissureVolleyTargets.Count;
            return directions == 4 && targets > 0 && protectedExcluded && uniqueTargets;
        }
        /// <summary>
        /// Walks one player through three presentations: unprotected and included, protected and
        /// handed off, then unprotected again and re-included. Every stage must publish a newer
        /// volley sequence.
        /// </summary>
        public bool DevelopmentProbeBossRuneProtectionTransition(
            CoopNetworkPlayer player, out int initialSequence, out int handoffSequence,
            out int reentrySequence, out bool initialIncluded, out bool handoffExcluded,
            out bool reentryIncluded)
        {
            initialSequence = 0; handoffSequence = 0; reentrySequence = 0;
            initialIncluded = handoffExcluded = reentryIncluded = false;
            // The player must start unprotected so that the first presentation can include them.
            if (!IsBoss || BossPhase < 3 || player == null || player.IsReviveProtected ||
                networkEnemy == null || !networkEnemy.IsServer) return false;

            ReleaseBossTelegraphs();
            PresentBossFissureTarget(player.transform, 0.72f, false);
            initialSequence = bossFissureVolleySequence;
            initialIncluded = IncludesPlayer(player);

            player.DevelopmentSetServerReviveProtection(0.7f);
            // The 0.7-second protection applied just above is what should make the presented
            // targets unavailable; if they stay available, the probe fails.
            bool unavailable = !AreBossFissureTargetsAvailable();
            // The handoff is attempted only when targets became unavailable.
            bool handedOff = unavailable && TryHandoffBossFissureTarget();
            handoffSequence = bossFissureVolleySequence;
            // Exclusion also requires the network enemy to report that it published the handoff.
            handoffExcluded = handedOff && !IncludesPlayer(player) &&
                              networkEnemy.DevelopmentPublishedTargetHandoff;

            // Protection is cleared before re-presenting so that the player is eligible again.
            player.DevelopmentSetServerReviveProtection(0f);
            ReleaseBossTelegraphs();
            PresentBossFissureTarget(player.transform, 0.72f, false);
            reentrySequence = bossFissureVolleySequence;
            reentryIncluded = IncludesPlayer(player);

            // Return the probe to an absent rune state instead of leaving a fresh publication
            // that could interrupt a later boss pattern.
            ReleaseBossTelegraphs();
            // Also cancels the network publication that the re-entry presentation made.
            networkEnemy.CancelPublishedAction();
            // The sequences must strictly increase. Example: 5, 6, 7 passes; 5, 5, 7 fails.
            return initialIncluded && unavailable && handoffExcluded && reentryIncluded &&
                   initialSequence > 0 && handoffSequence > initialSequence && reentrySequence > handoffSequence;

            // Reads bossFissureVolleyTargets at call time, so each call reflects the latest
            // presentation.
            bool IncludesPlayer(CoopNetworkPlayer candidate)
            {
                // The owner's hero is targeted through the local player transform rather than the
                // network player's own transform.
                foreach (var presentedTarget in bossFissureVolleyTargets)
                    if (presentedTarget == candidate.transform ||
                        (candidate.IsOwner && presentedTarget == Game?.Player?.transform)) return true;
                return false;
            }
        }
        /// <summary>
        /// Stages positions for the protected-exclusion check. Exactly two other live, spawned
        /// players are required; any other count fails before anyone is moved.
        /// </summary>
        public bool DevelopmentSeparateProtectedBossRuneTargets(CoopNetworkPlayer protectedPlayer)
        {
            if (!IsBoss || protectedPlayer == null || networkEnemy == null || !networkEnemy.IsServer)
                return false;
            var others = new List<CoopNetworkPlayer>();
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player != protectedPlayer && player.Health > 0f)
                    others.Add(player);
            if (others.Count != 2) return false;

            // Two unprotected players stand on opposite planar sides to become distinct primaries.
            // The protected player is deliberately closer, so exclusion is proven through unique
            // lanes rather than by distance.
            var outward = FlattenedDirection(-transform.position);
            // A near-zero direction (length below 0.1, for example with the boss at the origin)
            // falls back to the boss's rear.
            if (outward.sqrMagnitude < 0.01f) outward = -transform.forward;
            // At ±28° and 6.2 units, the two players are 56° apart, about 2 × 6.2 × sin 28° ≈ 5.8
            // units from each other.
            others[0].DevelopmentLockServerCombatPosition(transform.position +
                Quaternion.Euler(0f, -28f, 0f) * outward * 6.2f);
            others[1].DevelopmentLockServerCombatPosition(transform.position +
                Quaternion.Euler(0f, 28f, 0f) * outward * 6.2f);
            // Straight outward at 2 units, nearer than either of the other players.
            protectedPlayer.DevelopmentLockServerCombatPosition(transform.position + outward * 2f);
            return true;
        }
        /// <summary>
        /// Arms an interception on an already presented two-target, four-lane volley. The protected
        /// player stands on the second target's lane, between the boss and that target, and gets a
        /// 1.6-second dodge window. ulong.MaxValue is used as the "no client" value in every out
        /// parameter.
        /// </summary>
        public bool DevelopmentArmPresentedBossRuneInterception(
            CoopNetworkPlayer protectedPlayer, out ulong intendedHitTarget,
            out ulong interceptedTarget, out ulong interceptor)
        {
            intendedHitTarget = ulong.MaxValue; interceptedTarget = ulong.MaxValue;
            interceptor = ulong.MaxValue;
            if (protectedPlayer == null || fissureDirections.Count != 4 ||
                bossFissureVolleyTargets.Count != 2 || networkEnemy == null || !networkEnemy.IsServer)
                return false;
            var actualTarget = ResolveBossFissureNetworkTarget(bossFissureVolleyTargets[0]);
            var intercepted = ResolveBossFissureNetworkTarget(bossFissureVolleyTargets[1]);
            // Both targets must resolve to distinct network players, and neither may be the
            // protected player.
            if (actualTarget == null || intercepted == null || actualTarget == protectedPlayer ||
                intercepted == protectedPlayer || actualTarget == intercepted) return false;

            // Target 0 is placed at 5 units on lane 0 and target 1 at 7 units on lane 1; the
            // protected player at 3.2 units on lane 1 is nearer to the boss than target 1.
            actualTarget.DevelopmentLockServerCombatPosition(transform.position + fissureDirections[0] * 5f);
            intercepted.DevelopmentLockServerCombatPosition(transform.position + fissureDirections[1] * 7f);
            protectedPlayer.DevelopmentLockServerCombatPosition(transform.position + fissureDirections[1] * 3.2f);
            protectedPlayer.DevelopmentGrantServerDodgeWindow(1.6f);
            intendedHitTarget = actualTarget.OwnerClientId;
            interceptedTarget = intercepted.OwnerClientId;
            interceptor = protectedPlayer.OwnerClientId;
            return true;
        }

        /// <summary>
        /// Same preconditions as the interception arming, but the protected player ends up off
        /// every target lane, and no dodge window is granted here.
        /// </summary>
        public bool DevelopmentArmPresentedBossRuneTargetDodge(
            CoopNetworkPlayer protectedPlayer, out ulong intendedHitTarget, out ulong dodgeTarget)
        {
            intendedHitTarget = ulong.MaxValue; dodgeTarget = ulong.MaxValue;
            if (protectedPlayer == null || fissureDirections.Count != 4 ||
                bossFissureVolleyTargets.Count != 2 || networkEnemy == null || !networkEnemy.IsServer)
                return false;
            var firstTarget = ResolveBossFissureNetworkTarget(bossFissureVolleyTargets[0]);
            var secondTarget = ResolveBossFissureNetworkTarget(bossFissureVolleyTargets[1]);
            if (firstTarget == null || secondTarget == null || firstTarget == protectedPlayer ||
                secondTarget == protectedPlayer || firstTarget == secondTarget) return false;

            // Put two non-overlapping primaries at different distances along distinct lanes so
            // their body radii cannot both select the same rune. The protected player stands
            // opposite the first lane, so this is a target dodge, not a pressure-lane interception.
            firstTarget.DevelopmentLockServerCombatPosition(transform.position + fissureDirections[0] * 5f);
            secondTarget.DevelopmentLockServerCombatPosition(transform.position + fissureDirections[1] * 7f);
            // Placed 2 units behind the boss relative to lane 0.
            protectedPlayer.DevelopmentLockServerCombatPosition(
                transform.position - fissureDirections[0] * 2f);
            intendedHitTarget = firstTarget.OwnerClientId;
            dodgeTarget = secondTarget.OwnerClientId;
            return true;
        }

        /// <summary>
        /// Presents a prepared plan through the normal presentation outputs: target transforms,
        /// telegraph lines, safe lanes, target indicators and a network publication. Direction i
        /// pairs with target i for i below TargetCount; the remaining directions become pressure
        /// lanes.
        /// </summary>
        private void DevelopmentPresentPreparedRunePlan()
        {
            var plan = developmentPreparedRunePlan;
            for (int i = 0; i < plan.TargetCount; i++)
                bossFissureVolleyTargets.Add(
                    FindBossMigrationPlayer(plan.GetTargetUserId(i)).transform);
            // Indexes the first target, so the plan needs at least one.
            bossFissureTarget = bossFissureVolleyTargets[0];
            combatTarget = bossFissureTarget;
            for (int i = 0; i < plan.DirectionCount; i++)
            {
                bool target = i < plan.TargetCount;
                var direction = plan.GetDirection(i);
                fissureDirections.Add(direction);
                // Target lanes are labelled by role in upper case. Example: HeroRoleId.Lumi yields
                // "[LUMI >>>]".
                bossTelegraphs.Add(EnemyAttackTelegraph.ShowLine(
                    transform.position, direction, 9f, bossActionWindup, BossPhaseColor,
                    target ? "[" + plan.GetTargetRole(i).ToString().ToUpperInvariant() + " >>>]"
                           : "[PRESSURE >>>]", 5)
                    .ConfigureBossRuneLane(target ? BossRuneLaneKind.Target : BossRuneLaneKind.Pressure,
                        target ? plan.GetTargetRole(i) : default(HeroRoleId)));
            }

            // Both safe directions come from the plan geometry and are shown as separate 9-unit
            // indicators.
            BossRuneVolleyGeometry.FindSafeDirections(plan, out var firstSafe, out var secondSafe);
            bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, firstSafe, 9f, BossPhase));
            bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, secondSafe, 9f, BossPhase));
            for (int i = 0; i < plan.TargetCount; i++)
            {
                var target = bossFissureVolleyTargets[i];
                bossTargetIndicators.Add(BossFissureTargetIndicator.Show(
                    target.position, BossPhase, target, plan.GetTargetRole(i),
                    target == Game?.Player?.transform, false));
            }
            // The returned sequence is what the firing and interception checks later compare
            // against.
            bossFissureVolleySequence = networkEnemy.PublishBossFissureAction(
                transform.position, bossActionDuration, plan, false);
        }

        /// <summary>
        /// True while the boss's current action is the fissure volley, whether it was started by
        /// the prepared windup or otherwise.
        /// </summary>
        public bool DevelopmentPreparedRunePending => bossAction == BossAction.FissureVolley;

        /// <summary>
        /// Stages a locked volley for visual review on a disabled, non-networked boss and returns
        /// the launch plan produced by presentation. It throws unless both validation scopes are
        /// active.
        /// </summary>
        internal BossRuneLaunchPlan DevelopmentPresentLockedRuneReview(
            AscentGame game, int phase, bool handoff)
        {
            if (!DevelopmentStorageScope.MainVisualValidation || !DevelopmentStorageScope.ManualPlayReview ||
                enabled || !IsBoss || networkEnemy?.IsSpawned == true)
                throw new InvalidOperationException("Disabled offline boss in protected visual review required");

            Game = game;
            visual = GetComponent<EnemyVisual>();
            // Sets the boss phase used for the timing lookup below.
            AuthoritativeBossPhase = phase;
            ReleaseBossTelegraphs();
            bossAction = BossAction.FissureVolley;
            // Windup and total duration share the phase's fissure windup value.
            bossActionWindup = bossActionDuration = EnemyAttackTiming.BossFissure(phase).Windup;
            PresentBossFissureTarget(game.Player.transform, bossActionWindup, handoff);
            return bossFissureLaunchPlan;
        }

        /// <summary>
        /// Checks that each aim marker is active and sits on its plan aim point within 1e-4 units
        /// horizontally, where a squared distance of 1e-8 gives 1e-4. Height is ignored, but the
        /// stored plan's aim points must match exactly.
        /// </summary>
        internal bool DevelopmentLockedRuneMarkersMatch(BossRuneLaunchPlan plan)
        {
            // A count mismatch on either list fails before any index is read.
            if (bossRuneAimMarkers.Count != plan.Count || bossFissureLaunchPlan.Count != plan.Count)
                return false;
            for (int i = 0; i < plan.Count; i++)
            {
                var aimPoint = plan.GetAimPoint(i);
                var marker = bossRuneAimMarkers[i];
                if (marker == null || !marker.gameObject.activeInHierarchy ||
                    bossFissureLaunchPlan.GetAimPoint(i) != aimPoint ||
                    new Vector2(marker.transform.position.x - aimPoint.x,
                                marker.transform.position.z - aimPoint.z).sqrMagnitude > 1e-08f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves the staged review volley through ResolveBossAction; it throws if no review
        /// volley is staged.
        /// </summary>
        internal void DevelopmentResolveLockedRuneReview()
        {
            if (!DevelopmentStorageScope.MainVisualValidation || !DevelopmentStorageScope.ManualPlayReview ||
                enabled || bossAction != BossAction.FissureVolley ||
                bossFissureLaunchPlan.Count != fissureDirections.Count ||
                networkEnemy?.IsSpawned == true)
                throw new InvalidOperationException("Protected staged locked volley required");
            var previousGame = Game;
            Game = null;
            // Game is cleared only for the resolve call, and the finally block puts it back even
            // if the call throws.
            try { ResolveBossAction(); } finally { Game = previousGame; }
        }

        /// <summary>
        /// Released once both the launch plan and the aim markers are empty.
        /// </summary>
        internal bool DevelopmentLockedRuneReviewReleased =>
            bossFissureLaunchPlan.Count == 0 && bossRuneAimMarkers.Count == 0;

        /// <summary>
        /// Builds a fixed two-target plan on the server. Lumi is on the true lane, Nox is on the
        /// intercept lane, and Bram guards in front of Nox. With originalWindup the plan goes
        /// through the boss's normal windup; without it the plan is published and fired at once.
        /// </summary>
        public bool DevelopmentArmBramBossRuneInterception(
            out int volleySequence, out ulong hitTargetClientId,
            out ulong protectedTargetClientId, out ulong interceptorClientId,
            bool originalWindup = false)
        {
            volleySequence = 0;
            hitTargetClientId = interceptorClientId = ulong.MaxValue;
            protectedTargetClientId = ulong.MaxValue;
            if (!IsBoss || BossPhase < 3 || networkEnemy == null || !networkEnemy.IsServer) return false;

            CoopNetworkPlayer lumi = null;
            CoopNetworkPlayer bram = null;
            CoopNetworkPlayer nox = null;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                // If several live players share a role, the last one in ActivePlayers wins.
                if (player == null || !player.IsSpawned || player.Health <= 0f) continue;
                if (player.RoleId == HeroRoleId.Lumi) lumi = player;
                else if (player.RoleId == HeroRoleId.Bram) bram = player;
                else if (player.RoleId == HeroRoleId.Nox) nox = player;
            }
            if (lumi == null || bram == null || nox == null) return false;
            // Original-windup review must not reposition a still-drafting boss.
            if (originalWindup && (visual == null || visual.DevelopmentPresentationPaused ||
                !visual.DevelopmentArrivalSettled || !visual.DevelopmentArrivalRootRestored ||
                Game == null || Game.IsPaused || Game.IsHeroIntroPlaying || Game.IsRunOver))
                return false;

            // Replace only stale authority telegraphs.
            ReleaseBossTelegraphs();
            var outward = FlattenedDirection(-transform.position);
            if (outward.sqrMagnitude < 0.01f) outward = -transform.forward;
            // The lanes sit at -72°, -24°, 24° and 72° from outward, so neighbouring lanes are 48°
            // apart.
            var trueDirection = Quaternion.Euler(0f, -24f, 0f) * outward;
            var interceptDirection = Quaternion.Euler(0f, 24f, 0f) * outward;
            // The two-target plan has four distinct directions; the interceptor stands on the
            // second target's lane, ahead of that target.
            BossRuneVolleyPlan plan = default(BossRuneVolleyPlan);
            plan.DirectionCount = 4; plan.TargetCount = 2;
            plan.SetDirection(0, trueDirection);
            plan.SetDirection(1, interceptDirection);
            plan.SetDirection(2, Quaternion.Euler(0f, -72f, 0f) * outward);
            plan.SetDirection(3, Quaternion.Euler(0f, 72f, 0f) * outward);
            lumi.DevelopmentLockServerCombatPosition(transform.position + trueDirection * 5f);
            nox.DevelopmentLockServerCombatPosition(transform.position + interceptDirection * 7f);
            bram.DevelopmentLockServerCombatPosition(transform.position + interceptDirection * 3.2f);
            // Bram gets a 2-second guard window rather than a dodge window.
            bram.DevelopmentGrantServerGuardWindow(2f);
            // Only the original-windup plan identifies each target by its UserId.
            plan.SetTarget(0, lumi.transform.position, lumi.OwnerClientId, HeroRoleId.Lumi,
                originalWindup ? lumi.UserId : null);
            plan.SetTarget(1, nox.transform.position, nox.OwnerClientId, HeroRoleId.Nox,
                originalWindup ? nox.UserId : null);

            hitTargetClientId = lumi.OwnerClientId;
            protectedTargetClientId = nox.OwnerClientId;
            interceptorClientId = bram.OwnerClientId;
            if (originalWindup)
            {
                // The plan is stored for the windup path to pick up. The flag is raised only for
                // the BeginBossAction call and is reset in finally.
                developmentPreparedRunePlan = plan;
                developmentPreparedRuneWindup = true;
                try { BeginBossAction(BossAction.FissureVolley); }
                finally { developmentPreparedRuneWindup = false; }
                volleySequence = bossFissureVolleySequence;
                // Success here depends only on a publication having been made during the windup.
                return volleySequence > 0;
            }
            // The order of additions matches plan target indices 0 and 1, so Lumi and Nox each
            // pair with their own lane.
            bossFissureVolleyTargets.Add(lumi.transform);
            bossFissureVolleyTargets.Add(nox.transform);
            for (int i = 0; i < plan.DirectionCount; i++)
                fissureDirections.Add(plan.GetDirection(i));
            // Published with a 0.2-second duration, then fired immediately below.
            bossFissureVolleySequence = networkEnemy.PublishBossFissureAction(
                transform.position, 0.2f, plan, false);
            volleySequence = bossFissureVolleySequence;

            // Fire the presented volley through the production rune path.
            return volleySequence > 0 &&
                   DevelopmentFirePresentedBossRuneVolley(out var firedSequence, out var projectiles) &&
                   firedSequence == volleySequence && projectiles == 4;
        }

        /// <summary>
        /// Fires all four lanes of the presented volley at once with the phase's damage, speed and
        /// lifetime, then releases the telegraphs. Example: with two targets, lanes 0 and 1 carry
        /// target ids and roles, and lanes 2 and 3 fire as pressure with no target.
        /// </summary>
        public bool DevelopmentFirePresentedBossRuneVolley(out int volleySequence, out int projectiles)
        {
            volleySequence = bossFissureVolleySequence;
            projectiles = 0;
            if (!IsBoss || BossPhase < 3 || fissureDirections.Count != 4 ||
                bossFissureVolleyTargets.Count is < 1 or > 2 || networkEnemy == null ||
                !networkEnemy.IsServer || volleySequence <= 0) return false;
            var profile = EnemyAttackTiming.BossFissure(BossPhase);
            bool priorImmediateRelease = developmentImmediateRuneRelease;
            // The immediate-release flag is saved and restored in finally, so an exception cannot
            // leave it raised.
            developmentImmediateRuneRelease = true;
            try
            {
                // Fire each lane immediately, skipping only the windup delay.
                for (int i = 0; i < fissureDirections.Count; i++)
                {
                    var target = i < bossFissureVolleyTargets.Count ? bossFissureVolleyTargets[i] : null;
                    // Pressure lanes pass a null target; the owner id then falls back to
                    // ulong.MaxValue and the role to null.
                    var network = ResolveBossFissureNetworkTarget(target);
                    FireRune(fissureDirections[i], profile.BaseDamage, profile.ProjectileSpeed,
                        profile.ProjectileLifetime, network?.OwnerClientId ?? ulong.MaxValue,
                        target == null ? (HeroRoleId?)null : ResolveBossFissureTargetRole(target),
                        (byte)i, volleySequence);
                    projectiles++;
                }
                ReleaseBossTelegraphs();
                return projectiles == 4;
            }
            finally { developmentImmediateRuneRelease = priorImmediateRelease; }
        }

        /// <summary>
        /// Arms a single-target volley: the target stands 4.6 units along lane 0 with a 0.85-second
        /// dodge window, and every other live player waits behind the boss. It passes only if
        /// exactly two other players were placed.
        /// </summary>
        public bool DevelopmentArmFallbackBossRuneVolley(out ulong targetClientId)
        {
            targetClientId = ulong.MaxValue;
            // Requires a presented single-target volley with four lanes.
            if (!IsBoss || BossPhase < 3 || fissureDirections.Count != 4 ||
                bossFissureVolleyTargets.Count != 1 || networkEnemy == null || !networkEnemy.IsServer)
            {
                return false;
            }

            var target = ResolveBossFissureNetworkTarget(bossFissureVolleyTargets[0]);
            if (target == null) return false;
            targetClientId = target.OwnerClientId;

            // Place the target on the first lane and grant it a short dodge window.
            target.DevelopmentLockServerCombatPosition(transform.position + fissureDirections[0] * 4.6f);
            target.DevelopmentGrantServerDodgeWindow(0.85f);

            int lane = 0;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned || player.Health <= 0f || player == target) continue;
                // Other players stand behind the boss, offset to either side of the first lane.
                float lateral = lane++ == 0 ? -1f : 1f;
                // Lane 0 yawed by 90° about the vertical axis, which points to its right.
                var rightward = Quaternion.Euler(0f, 90f, 0f) * fissureDirections[0];
                player.DevelopmentLockServerCombatPosition(
                    transform.position - fissureDirections[0] * 5.6f + rightward * lateral * 1.4f);
            }
            return lane == 2;
        }

        /// <summary>
        /// Forces the player for one second, selects, and passes if the selection is that player.
        /// All six targeting fields are snapshotted first and restored afterwards.
        /// </summary>
        public bool DevelopmentProbeBossFissureForcedTarget(CoopNetworkPlayer player)
        {
            if (player == null) return false;
            var lastSnapshot = lastBossFissureTarget;
            var combatSnapshot = combatTarget;
            var forcedTargetSnapshot = forcedTarget;
            var forcedCompanionSnapshot = forcedCompanion;
            var forcedPlayerSnapshot = forcedNetworkPlayer;
            var forcedRemainingSnapshot = forcedTargetRemaining;
            ForceTarget(player, 1f);
            var selected = SelectBossFissureTarget();
            bool forced = selected == player.transform;
            lastBossFissureTarget = lastSnapshot;
            combatTarget = combatSnapshot;
            forcedTarget = forcedTargetSnapshot;
            forcedCompanion = forcedCompanionSnapshot;
            forcedNetworkPlayer = forcedPlayerSnapshot;
            forcedTargetRemaining = forcedRemainingSnapshot;
            return forced;
        }

        /// <summary>
        /// Checks that selection honours a forced target already in effect. It fails unless this
        /// player is the forced network player with time remaining; only the two fields the
        /// selection may change are restored.
        /// </summary>
        public bool DevelopmentProbeCurrentBossFissureTarget(CoopNetworkPlayer player)
        {
            if (player == null || forcedNetworkPlayer != player || forcedTargetRemaining <= 0f) return false;
            var lastSnapshot = lastBossFissureTarget;
            var combatSnapshot = combatTarget;
            var selected = SelectBossFissureTarget();
            lastBossFissureTarget = lastSnapshot;
            combatTarget = combatSnapshot;
            return selected == player.transform;
        }

        /// <summary>
        /// Starts a fissure volley on a 2-second forced target. The action is reset to None first
        /// so that BeginBossAction starts fresh, and patternCooldown stays at 999 after the call.
        /// It passes if the volley's target is that player.
        /// </summary>
        public bool DevelopmentBeginBossFissureHandoffProbe(CoopNetworkPlayer initialTarget)
        {
            if (!IsBoss || initialTarget == null || !initialTarget.IsSpawned ||
                initialTarget.Health <= 0f || networkEnemy == null || !networkEnemy.IsServer) return false;
            ForceTarget(initialTarget, 2f);
            ReleaseBossTelegraphs();
            bossAction = BossAction.None;
            patternCooldown = 999f;
            BeginBossAction(BossAction.FissureVolley);
            return bossAction == BossAction.FissureVolley && bossFissureTarget == initialTarget.transform;
        }

        /// <summary>
        /// Completes the handoff started above. The current target gets a 0.7-second protection
        /// only around the handoff call, and a different, available target must result.
        /// </summary>
        public bool DevelopmentCompleteBossFissureHandoffProbe(
            CoopNetworkPlayer unavailableTarget, out ulong replacementClientId)
        {
            replacementClientId = ulong.MaxValue;
            // Requires the volley begun by the probe above to still be aimed at this player.
            if (bossAction != BossAction.FissureVolley || bossFissureTarget != unavailableTarget?.transform)
                return false;

            // Briefly protect the current target so the handoff must pick a replacement.
            unavailableTarget.DevelopmentSetServerReviveProtection(0.7f);
            bool resolved = TryHandoffBossFissureTarget();
            unavailableTarget.DevelopmentSetServerReviveProtection(0f);
            if (!resolved) return false;

            var replacement = ResolveBossFissureNetworkTarget(bossFissureTarget);
            replacementClientId = replacement?.OwnerClientId ?? ulong.MaxValue;
            return bossFissureTarget != null && bossFissureTarget != unavailableTarget.transform &&
                   IsBossFissureTargetAvailable(bossFissureTarget);
        }
        /// <summary>
        /// Protects both the current target and the host's own live player, then expects exactly
        /// one target lane, three pressure lanes and one fallback pressure conversion.
        /// </summary>
        public bool DevelopmentCompleteBossFissureDualHandoffProbe(
            CoopNetworkPlayer unavailableTarget, out ulong replacementClientId,
            out int targetLanes, out int pressureLanes)
        {
            replacementClientId = ulong.MaxValue; targetLanes = 0; pressureLanes = 0;
            if (bossAction != BossAction.FissureVolley ||
                bossFissureTarget != unavailableTarget?.transform) return false;

            CoopNetworkPlayer protectedOwner = null;
            // The first player that is both server and owner is taken as the host's player.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsServer && player.IsOwner && player.Health > 0f)
                { protectedOwner = player; break; }
            if (protectedOwner == null || protectedOwner == unavailableTarget) return false;

            // Protect the current target and the host's own player at once. The handoff must move
            // to a remaining player, leaving one target lane and three pressure lanes.
            unavailableTarget.DevelopmentSetServerReviveProtection(0.7f);
            protectedOwner.DevelopmentSetServerReviveProtection(0.7f);
            bool resolved = TryHandoffBossFissureTarget();
            unavailableTarget.DevelopmentSetServerReviveProtection(0f);
            protectedOwner.DevelopmentSetServerReviveProtection(0f);

            targetLanes = bossFissureVolleyTargets.Count;
            // Clamped at zero. Example: 4 directions and 1 target give 3 pressure lanes.
            pressureLanes = Mathf.Max(0, fissureDirections.Count - targetLanes);
            var replacement = ResolveBossFissureNetworkTarget(bossFissureTarget);
            replacementClientId = replacement?.OwnerClientId ?? ulong.MaxValue;
            return resolved && targetLanes == 1 && pressureLanes == 3 &&
                   replacement != null && replacement != unavailableTarget && replacement != protectedOwner &&
                   DevelopmentBossRuneFallbackPressureConversions == 1;
        }

        /// <summary>
        /// Jumps an authority-side boss straight to a phase, clamped to 1..3 (5 becomes 3, 0
        /// becomes 1). It clears the pattern, action, telegraphs and pending attack, refreshes the
        /// visuals and opens the weak point for 4 seconds.
        /// </summary>
        public void DevelopmentSetBossPhase(int phase)
        {
            if (!IsBoss || IsDying || UsesReplicatedAction) return;
            phase = Mathf.Clamp(phase, 1, 3);
            AuthoritativeBossPhase = phase;
            bossPatternStep = 0;
            bossAction = BossAction.None;
            ReleaseBossTelegraphs();
            CancelPendingAttack("explicit-reset");
            // A 0.2-second cooldown before the pattern resumes.
            patternCooldown = 0.2f;
            visual?.PlaySkill(0f, 0f, 0f);
            visual?.SetBossPhase(phase, true);
            OpenWeakPoint(4f);
        }

        public bool DevelopmentRestoreBossHealthForPhaseSmoke()
        {
            // Authority-only reset of health and poise to their maximums while in phase one.
            if (!IsBoss || IsDying || UsesReplicatedAction || AuthoritativeBossPhase != 1) return false;
            health = maxHealth; poise = maxPoise; poiseExhausted = false;
            visual?.SetBossPoiseBroken(false);
            // Right after the assignment this comparison holds, so a false result comes only from
            // the guard above.
            return Mathf.Approximately(health, maxHealth);
        }
    }
}
