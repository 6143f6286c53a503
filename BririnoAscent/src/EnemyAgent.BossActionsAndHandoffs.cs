/*
 * Runs the boss's attack pattern each frame. It picks when and which boss action to start, counts
 * down that action's windup while keeping every telegraph in step with its progress, and resolves
 * the action once the windup reaches zero. Starting an action clears the previous telegraphs, then
 * builds new telegraphs, visuals and a published network action. Fissure volleys aim rune lanes
 * either as a three-lane fan at one target or, from phase 3, at up to two targets padded with
 * pressure lanes to four. A volley can be rebuilt from a captured plan after migration, or handed
 * to new targets mid-windup when a target drops out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class EnemyAgent : MonoBehaviour
    {
        /// <summary>
        /// Returns false only when no action, grace, hazard or deferral applies and the pattern
        /// cooldown is still running. Every other path returns true, including frames that start a
        /// new action.
        /// </summary>
        private bool UpdateBossAction()
        {
            using (BossActionMarker.Auto())
            {
                // An action in progress takes precedence over the recovery grace, residual hazard
                // and cooldown checks below.
                if (bossAction != BossAction.None)
                {
                    // Handoff is only attempted once the current fissure targets are unavailable.
                    // The volley is cancelled only if no replacement can be found.
                    if (bossAction == BossAction.FissureVolley && !AreBossFissureTargetsAvailable() && !TryHandoffBossFissureTarget())
                    {
                        TraceBossCancellation("target-unavailable");
                        bossAction = BossAction.None;
                        ReleaseBossTelegraphs(false);
                        networkEnemy?.CancelPublishedAction();
                        // Cancelling does not resolve anything, so the next pattern is pushed back
                        // by a fixed break delay rather than starting immediately.
                        patternCooldown = TrinityBreakNextPatternDelay;
                        return true;
                    }
                    visual?.SetMoving(false);
                    // Windup counts down by frame time. The progress values pushed below are read
                    // after this step, so telegraphs advance in the same frame.
                    bossActionWindup -= Time.deltaTime;
                    // Prism cage walls move as progress grows, so their line poses are updated
                    // before the generic progress pass.
                    if (bossAction == BossAction.PrismCage) UpdatePrismCageTelegraphs(BossActionProgress);
                    foreach (EnemyAttackTelegraph telegraph in bossTelegraphs) telegraph?.SetProgress(BossActionProgress);
                    foreach (EnemyAttackTelegraph aimMarker in bossRuneAimMarkers) aimMarker?.SetProgress(BossActionProgress);
                    foreach (BossSafeLaneIndicator safeLane in bossSafeLanes) safeLane?.SetProgress(BossActionProgress);
                    foreach (BossFissureTargetIndicator indicator in bossTargetIndicators) indicator?.SetProgress(BossActionProgress);
                    if (bossActionWindup <= 0f) ResolveBossAction();
                    return true;
                }
                if (bossRecoveryResumeGraceRemaining > 0f)
                {
                    visual?.SetMoving(false);
                    return true;
                }
                if (bossResidualHazardRemaining > 0f)
                {
                    visual?.SetMoving(false);
                    return true;
                }
                if (patternCooldown > 0f) return false;

                // Party recovery only applies to the Rift Warden archetype from phase 3 onward.
                bool partyRecovery = Archetype == EnemyArchetype.RiftWarden && BossPhase >= 3 && IsBossPartyRecoveryActive();
                // During party recovery, a pending retaliation or queued rune follow-up is
                // postponed in 0.75 second steps instead of being fired.
                if (partyRecovery && (trinityRetaliationPending || queuedBossRuneFollowUp != BossAction.None))
                {
                    patternCooldown = 0.75f;
                    DevelopmentRecordBossPartyRecoveryDeferral();
                    visual?.SetMoving(false);
                    return true;
                }
                if (ShouldDeferMajorForPartyRecovery(partyRecovery, queuedBossRuneFollowUp))
                {
                    patternCooldown = 0.75f;
                    DevelopmentRecordBossPartyRecoveryDeferral();
                    visual?.SetMoving(false);
                    return true;
                }
                if (queuedBossRuneFollowUp != BossAction.None)
                {
                    // Requires a gap between the last resolved action and the queued follow-up,
                    // based on the time since that resolution. Any positive remainder becomes the
                    // cooldown, and the check runs again when it expires.
                    float deferral = EnemyAttackTiming.RiftWardenRequiredDeferral(ToNetworkBossAction(lastResolvedBossAction), ToNetworkBossAction(queuedBossRuneFollowUp), Time.time - lastBossActionResolvedAt);
                    if (deferral > 0f)
                    {
                        patternCooldown = deferral;
                        DevelopmentRecordBossPatternFairnessDeferral();
                        return true;
                    }
                }

                BossAction next;
                // Selection order: retaliation, then queued follow-up, then the Rift Warden
                // selector, then the phase cycles. The Rift Warden ignores the phase cycles below.
                if (trinityRetaliationPending) next = BossAction.TrinityRetaliation;
                else if (queuedBossRuneFollowUp != BossAction.None) next = queuedBossRuneFollowUp;
                else if (Archetype == EnemyArchetype.RiftWarden) next = SelectRiftWardenAction(partyRecovery);
                else if (BossPhase == 1) next = BossAction.RiftPulse;
                else if (BossPhase == 2) next = bossPatternStep++ % 2 == 0 ? BossAction.FissureVolley : BossAction.RiftPulse;
                else
                {
                    // Phase 3 and above cycle through three actions: step 0 gives Summon, 1 gives
                    // FissureVolley and 2 gives RiftPulse. Step 4 lands on FissureVolley again.
                    next = (bossPatternStep++ % 3) switch
                    {
                        0 => BossAction.Summon,
                        1 => BossAction.FissureVolley,
                        _ => BossAction.RiftPulse,
                    };
                }

                // Clears whichever pending source was consumed. When retaliation wins, a queued
                // follow-up stays queued for a later pass.
                if (next == BossAction.TrinityRetaliation) trinityRetaliationPending = false;
                else if (next == queuedBossRuneFollowUp) queuedBossRuneFollowUp = BossAction.None;
                BeginBossAction(next);
                return true;
            }
        }

        /// <summary>
        /// Starts an action fresh, or resumes it when restoredRemaining is above 0.02 seconds.
        /// Smaller remainders are treated as a fresh start with the full windup.
        /// </summary>
        private void BeginBossAction(BossAction action, Vector3 restoredDirection = default, float restoredDuration = 0f, float restoredRemaining = 0f, BossRuneVolleyPlan restoredFissurePlan = default)
        {
            using (BeginBossActionMarker.Auto())
            using (new BossActionCostSample(action, true))
            {
                developmentBossActionSequence++;
                bossNavigationActionRevision++;
                NetworkEnemyAction networkAction = ToNetworkBossAction(action);
                BossFissureProfile fissureProfile = EnemyAttackTiming.BossFissure(BossPhase);
                float windup = action == BossAction.FissureVolley ? fissureProfile.Windup : EnemyAttackTiming.Windup(networkAction, true);
                // The restored flag selects the captured timing, direction and fissure plan.
                // Without it, every restored argument is ignored.
                bool restored = restoredRemaining > 0.02f;
                // Any pending regular attack and the previous boss telegraphs are cleared before
                // the new action owns the telegraph lists.
                CancelPendingAttack("pattern-preemption");
                ReleaseBossTelegraphs(false);
                bossAction = action;
                // Restored example: a duration of 2 and a remaining time of 0.5 give a duration of
                // 2, a windup of 0.5 and an elapsed time of 1.5. With restoredDuration left at 0,
                // both duration and windup become 0.5.
                bossActionDuration = restored ? Mathf.Max(restoredRemaining, restoredDuration) : windup;
                bossActionWindup = restored ? Mathf.Min(restoredRemaining, bossActionDuration) : bossActionDuration;
                // Elapsed time is passed to the visuals and the network so that replicas resume
                // partway through the windup instead of restarting it.
                float replicationElapsed = restored ? bossActionDuration - bossActionWindup : 0f;
                if (action == BossAction.FissureVolley && (NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled || DevelopmentNaturalRuneTraceEnabled))
                {
                    developmentFissureBeginFrame = Time.frameCount;
                    developmentFissureBeginTime = Time.timeAsDouble;
                    Debug.Log($"[OriginalRuneReleaseTiming] frame={Time.frameCount} stage=begin enemy={networkEnemy?.NetworkObjectId} restored={restored} duration={bossActionDuration:R} remaining={bossActionWindup:R} {visual?.DevelopmentRunePoseReadout()} readOnly=True");
                }
                using (BossStartVisualMarker.Auto())
                {
                    visual?.PlaySkill(bossActionDuration, EnemyAttackTiming.Recovery(networkAction), replicationElapsed);
                }
                TraceAttackBegin(networkAction, bossActionWindup);
                using (BossStartFeedbackMarker.Auto())
                {
                    CombatFeedback.PlayEnemyWarning(networkAction, transform.position, false, this);
                }

                if (action == BossAction.RiftPulse)
                {
                    // The pulse ring uses a radius of 7 in phase 3 and 6.2 otherwise.
                    bossTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(transform.position, BossPhase == 3 ? 7f : 6.2f, BossPhaseColor, "[RING ○]", 5).ConfigureBossPattern(BossTelegraphPattern.Pulse));
                    // ulong.MaxValue is used as the target client id here, matching the fissure
                    // fallback when no network player is targeted.
                    PublishNetworkAction(NetworkEnemyAction.BossPulse, transform.position, transform.forward, transform.position, bossActionDuration, ulong.MaxValue, HeroRoleId.Lumi, replicationElapsed);
                }
                else if (action == BossAction.TrinityRetaliation)
                {
                    bossTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(transform.position, TrinityRetaliationRadius, TrinityRetaliationColor, "[BREAK ○]", 5));
                    CombatVfx.Ring(transform.position + Vector3.up * 0.08f, new Color(1f, 0.34f, FinalExecutionHealthGateFraction), 2.4f, 0.38f, 0f, false, 1f, 1f, 1f);
                    PublishNetworkAction(NetworkEnemyAction.BossRetaliation, transform.position, transform.forward, transform.position, bossActionDuration, ulong.MaxValue, HeroRoleId.Lumi, replicationElapsed);
                }
                else if (action == BossAction.Summon)
                {
                    bossTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(transform.position, 3.4f, BossPhaseSecondaryColor, "[SUMMON +]", 5));
                    PublishNetworkAction(NetworkEnemyAction.BossSummon, transform.position, transform.forward, transform.position, bossActionDuration, ulong.MaxValue, HeroRoleId.Lumi, replicationElapsed);
                }
                else if (action == BossAction.PrismSweep)
                {
                    // The restored direction is flattened to the horizontal plane. It is reused
                    // only if it is still longer than 0.1 after flattening; otherwise a fresh
                    // sweep direction is chosen.
                    restoredDirection.y = 0f;
                    bossPrismDirection = restored && restoredDirection.sqrMagnitude > 0.01f ? restoredDirection.normalized : PrismSweepDirection();
                    Color sweepColor = new Color(0.2f, 0.82f, 1f);
                    // Four sweep arms are placed 90 degrees apart, each starting 1.35 units out
                    // from the boss.
                    for (int index = 0; index < 4; index++)
                    {
                        Vector3 armDirection = Quaternion.Euler(0f, index * 90f, 0f) * bossPrismDirection;
                        bossTelegraphs.Add(EnemyAttackTelegraph.ShowLine(transform.position + armDirection * 1.35f, armDirection, 7.4500003f, bossActionWindup, sweepColor, "[PRISM +]", 5).ConfigureBossPattern(BossTelegraphPattern.Sweep));
                    }
                    RiftWardenAttackPresentation.PlayWindup(NetworkEnemyAction.BossPrismSweep, transform.position, bossPrismDirection, 0f);
                    PublishNetworkAction(NetworkEnemyAction.BossPrismSweep, transform.position, bossPrismDirection, transform.position, bossActionDuration, ulong.MaxValue, HeroRoleId.Lumi, replicationElapsed);
                }
                else if (action == BossAction.PrismCage)
                {
                    restoredDirection.y = 0f;
                    bossPrismDirection = restored && restoredDirection.sqrMagnitude > 0.01f ? restoredDirection.normalized : PrismSweepDirection();
                    Color cageColor = new Color(0.88f, 0.3f, 1f);
                    // Cage walls are laid out at progress 0 here. UpdatePrismCageTelegraphs moves
                    // them as the windup advances.
                    for (int index = 0; index < 4; index++)
                    {
                        PrismCageWall(transform.position, bossPrismDirection, index, 0f, out Vector3 wallStart, out Vector3 wallDirection, out float wallLength);
                        bossTelegraphs.Add(EnemyAttackTelegraph.ShowLine(wallStart, wallDirection, wallLength, 0.5f, cageColor, "[CAGE □]", 5).ConfigureBossPattern(BossTelegraphPattern.Cage));
                    }
                    RiftWardenAttackPresentation.PlayWindup(NetworkEnemyAction.BossPrismCage, transform.position, bossPrismDirection, 0f);
                    PublishNetworkAction(NetworkEnemyAction.BossPrismCage, transform.position, bossPrismDirection, transform.position, bossActionDuration, ulong.MaxValue, HeroRoleId.Lumi, replicationElapsed);
                }
                else
                {
                    // Any action not matched above is presented as a fissure volley. A prepared
                    // development plan comes first, then a restored plan that has targets, then
                    // fresh target selection.
                    if (developmentPreparedRuneWindup) DevelopmentPresentPreparedRunePlan();
                    else if (restored && restoredFissurePlan.TargetCount > 0) PresentRestoredBossFissurePlan(restoredFissurePlan, bossActionWindup);
                    else
                    {
                        Transform target = SelectBossFissureTarget(null);
                        // The combat target is only replaced when a fissure target was found. A
                        // null target still presents lanes along the fallback aim.
                        if (target != null) combatTarget = target;
                        PresentBossFissureTarget(target, bossActionWindup, false);
                    }
                }

                if (restored)
                {
                    // Restored actions snap their telegraphs to the current progress at once.
                    // Example: a windup of 0.5 out of a duration of 2 gives a progress of 0.75.
                    float progress = 1f - bossActionWindup / Mathf.Max(0.01f, bossActionDuration);
                    if (action == BossAction.PrismCage) UpdatePrismCageTelegraphs(progress);
                    foreach (EnemyAttackTelegraph telegraph in bossTelegraphs) telegraph?.SetProgress(progress);
                    foreach (EnemyAttackTelegraph aimMarker in bossRuneAimMarkers) aimMarker?.SetProgress(progress);
                }
            }
        }

        /// <summary>
        /// Assumes the first four entries of bossTelegraphs are the cage walls, in the order
        /// BeginBossAction added them. The loop stops early if fewer exist.
        /// </summary>
        private void UpdatePrismCageTelegraphs(float progress)
        {
            for (int index = 0; index < bossTelegraphs.Count && index < 4; index++)
            {
                PrismCageWall(transform.position, bossPrismDirection, index, progress, out Vector3 wallStart, out Vector3 wallDirection, out _);
                bossTelegraphs[index]?.SetLinePose(wallStart, wallDirection);
            }
        }

        /// <summary>
        /// Builds the volley's lanes, safe lanes, target markers and network message for the given
        /// target and remaining windup. The handoff flag is passed through so every marker and the
        /// published action can show that the target changed.
        /// </summary>
        private void PresentBossFissureTarget(Transform target, float remainingWindup, bool handoff)
        {
            DevelopmentBeginNaturalRunePlan(BossPhase >= 3 ? "distributed" : "fan");
            bossFissureTarget = target;
            // The aim falls back from the target, to the current combat target, to the boss's
            // facing. It is then flattened, and a near-zero result falls back to facing again.
            Vector3 aim = target != null ? target.position - transform.position : combatTarget != null ? combatTarget.position - transform.position : transform.forward;
            aim.y = 0f;
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : transform.forward;
            BossFissureProfile profile = EnemyAttackTiming.BossFissure(BossPhase);

            if (BossPhase >= 3)
            {
                BossRuneVolleyPlan plan;
                using (FissurePlanMarker.Auto())
                {
                    plan = BuildDistributedBossRunePlan(target);
                    // The first volley target becomes the single tracked fissure target. If the
                    // distributed plan found no targets, the passed target is kept.
                    bossFissureTarget = bossFissureVolleyTargets.Count > 0 ? bossFissureVolleyTargets[0] : target;
                }
                SetBossRuneLaunchPlan(BossRuneLaunchPlan.Distributed(transform.position, plan, 9f));
                using (FissureLinesMarker.Auto())
                {
                    for (int index = 0; index < plan.DirectionCount; index++)
                    {
                        Vector3 direction = plan.GetDirection(index);
                        // The plan stores target lanes first. Indices at or past TargetCount are
                        // pressure lanes with no target.
                        bool targeted = index < plan.TargetCount;
                        DevelopmentObserveNaturalRuneLane(index, direction, targeted ? bossFissureVolleyTargets[index] : null, targeted ? plan.GetTargetPoint(index) : Vector3.zero, !targeted, handoff);
                        fissureDirections.Add(direction);
                        bossTelegraphs.Add(EnemyAttackTelegraph.ShowLine(transform.position, direction, 9f, remainingWindup, BossPhaseColor, targeted ? "[" + plan.GetTargetRole(index).ToString().ToUpperInvariant() + " >>>]" : "[PRESSURE >>>]", 5).ConfigureBossRuneLane(targeted ? BossRuneLaneKind.Target : BossRuneLaneKind.Pressure, targeted ? plan.GetTargetRole(index) : default));
                    }
                }
                using (FissureSafeLanesMarker.Auto())
                {
                    // Two safe lanes are derived from the finished plan's directions, so they must
                    // be computed after all lanes are final.
                    BossRuneVolleyGeometry.FindSafeDirections(plan, out Vector3 firstSafe, out Vector3 secondSafe);
                    bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, firstSafe, 9f, BossPhase));
                    bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, secondSafe, 9f, BossPhase));
                }
                using (FissureTargetsMarker.Auto())
                {
                    for (int index = 0; index < bossFissureVolleyTargets.Count; index++)
                    {
                        Transform volleyTarget = bossFissureVolleyTargets[index];
                        bossTargetIndicators.Add(BossFissureTargetIndicator.Show(volleyTarget.position, BossPhase, volleyTarget, plan.GetTargetRole(index), volleyTarget == Game?.Player?.transform, handoff));
                    }
                }
                using (FissurePublishMarker.Auto())
                {
                    // The returned volley sequence is kept for handoff feedback. It becomes 0 when
                    // there is no network enemy.
                    bossFissureVolleySequence = networkEnemy?.PublishBossFissureAction(transform.position, remainingWindup, plan, handoff, 0f) ?? 0;
                }
            }
            else
            {
                // Without a target, the fan aims at a point 6 units ahead along the aim direction.
                Vector3 aimPoint = target != null ? target.position : transform.position + aim * 6f;
                BossRuneLaunchPlan.TryFan(transform.position, aimPoint, aim, profile.SpreadDegrees, out BossRuneLaunchPlan fanPlan);
                SetBossRuneLaunchPlan(fanPlan);
                // Three lanes are placed at minus one spread, zero and plus one spread. With a
                // spread of 20 degrees, that gives -20, 0 and 20.
                for (int lane = -1; lane <= 1; lane++)
                {
                    Vector3 direction = Quaternion.Euler(0f, lane * profile.SpreadDegrees, 0f) * aim;
                    DevelopmentObserveNaturalRuneLane(lane + 1, direction, target, aimPoint, false, handoff);
                    fissureDirections.Add(direction);
                    bossTelegraphs.Add(EnemyAttackTelegraph.ShowLine(transform.position, direction, 9f, remainingWindup, BossPhaseColor, BossPhase >= 3 ? "[FAN III >>>]" : "[FAN II >>>]", 5));
                }
                // Safe lanes sit halfway between fan lanes, at plus and minus half a spread. With
                // a spread of 20 degrees, that gives -10 and 10.
                for (int side = -1; side <= 1; side += 2)
                    bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, Quaternion.Euler(0f, side * profile.SpreadDegrees * 0.5f, 0f) * aim, 9f, BossPhase));
                HeroRoleId role = ResolveBossFissureTargetRole(target);
                CoopNetworkPlayer networkTarget = ResolveBossFissureNetworkTarget(target);
                bossTargetIndicators.Add(BossFissureTargetIndicator.Show(aimPoint, BossPhase, target, role, target == Game?.Player?.transform, handoff));
                networkEnemy?.PublishAction(NetworkEnemyAction.BossFissure, transform.position, aim, aimPoint, remainingWindup, networkTarget?.OwnerClientId ?? ulong.MaxValue, role, handoff, 0f);
            }
        }

        /// <summary>
        /// Replaces the launch plan. It releases and clears the old aim markers first, so markers
        /// never outlive the plan they were built for.
        /// </summary>
        private void SetBossRuneLaunchPlan(BossRuneLaunchPlan plan)
        {
            foreach (EnemyAttackTelegraph aimMarker in bossRuneAimMarkers) aimMarker?.Release();
            bossRuneAimMarkers.Clear();
            bossFissureLaunchPlan = plan;
            for (int index = 0; index < plan.Count; index++)
                bossRuneAimMarkers.Add(EnemyAttackTelegraph.ShowBossRuneAim(plan.GetAimPoint(index), BossPhaseColor));
        }

        /// <summary>
        /// Checks whether a captured plan can be rebuilt. Targets with a blank id or no matching
        /// player are skipped, and any matched player at zero health rejects the whole plan.
        /// Example: of two targets, one has left and the other is alive, so the plan can be
        /// restored. If one is found dead, it cannot.
        /// </summary>
        private bool CanRestoreBossFissurePlan(BossRuneVolleyPlan plan)
        {
            // A plan with no targets, or with fewer directions than targets, cannot be restored.
            if (plan.TargetCount <= 0 || plan.DirectionCount < plan.TargetCount) return false;
            int restorable = 0;
            for (int index = 0; index < plan.TargetCount; index++)
            {
                string userId = plan.GetTargetUserId(index);
                CoopNetworkPlayer player = FindBossMigrationPlayer(userId);
                if (string.IsNullOrWhiteSpace(userId) || player == null) continue;
                if (player.Health <= 0f) return false;
                restorable++;
            }
            return restorable > 0;
        }

        /// <summary>
        /// Matches by stable user id among spawned active players, so a player can be found again
        /// after network ids change. A blank id always returns null.
        /// </summary>
        private CoopNetworkPlayer FindBossMigrationPlayer(string stableUserId)
        {
            if (string.IsNullOrWhiteSpace(stableUserId)) return null;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.UserId == stableUserId) return player;
            return null;
        }

        /// <summary>
        /// Rebuilds a captured volley against players who can still be found. Missing players are
        /// compacted out, so a captured second target becomes slot 0 if the first is gone.
        /// </summary>
        private void PresentRestoredBossFissurePlan(BossRuneVolleyPlan captured, float remainingWindup)
        {
            DevelopmentBeginNaturalRunePlan("restored");
            BossRuneVolleyPlan plan = default;
            Vector3 center = Vector3.zero;
            for (int index = 0; index < captured.TargetCount; index++)
            {
                CoopNetworkPlayer player = FindBossMigrationPlayer(captured.GetTargetUserId(index));
                if (player == null) continue;
                // For the locally owned player, the game's player transform is targeted instead of
                // the network player's own transform.
                Transform targetTransform = player.IsOwner && Game?.Player != null ? Game.Player.transform : player.transform;
                byte slot = plan.TargetCount;
                bossFissureVolleyTargets.Add(targetTransform);
                Vector3 direction = FlattenedDirection(targetTransform.position - transform.position);
                plan.SetDirection(slot, direction);
                plan.SetTarget(slot, targetTransform.position, player.OwnerClientId, player.RoleId, player.UserId);
                plan.TargetCount++;
                center += targetTransform.position;
            }
            // Max(1, ...) keeps the division defined when no captured target resolves.
            center /= Mathf.Max(1, (int)plan.TargetCount);
            plan.DirectionCount = plan.TargetCount;
            // Pressure lanes pad the plan to four directions. Each one is chosen against the
            // directions already in the plan.
            while (plan.DirectionCount < 4)
            {
                Vector3 pressure = BossRuneVolleyGeometry.SelectPressureDirection(transform.position, center, plan);
                plan.SetDirection(plan.DirectionCount, pressure);
                plan.DirectionCount++;
            }
            SetBossRuneLaunchPlan(BossRuneLaunchPlan.Distributed(transform.position, plan, 9f));
            bossFissureTarget = bossFissureVolleyTargets[0];
            combatTarget = bossFissureTarget;
            for (int index = 0; index < plan.DirectionCount; index++)
            {
                bool targeted = index < plan.TargetCount;
                DevelopmentObserveNaturalRuneLane(index, plan.GetDirection(index), targeted ? bossFissureVolleyTargets[index] : null, targeted ? plan.GetTargetPoint(index) : Vector3.zero, !targeted, true);
                fissureDirections.Add(plan.GetDirection(index));
                bossTelegraphs.Add(EnemyAttackTelegraph.ShowLine(transform.position, plan.GetDirection(index), 9f, remainingWindup, BossPhaseColor, targeted ? "[" + plan.GetTargetRole(index).ToString().ToUpperInvariant() + " >>>]" : "[PRESSURE >>>]", 5).ConfigureBossRuneLane(targeted ? BossRuneLaneKind.Target : BossRuneLaneKind.Pressure, targeted ? plan.GetTargetRole(index) : default));
            }
            BossRuneVolleyGeometry.FindSafeDirections(plan, out Vector3 firstSafe, out Vector3 secondSafe);
            bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, firstSafe, 9f, BossPhase));
            bossSafeLanes.Add(BossSafeLaneIndicator.Show(transform.position, secondSafe, 9f, BossPhase));
            for (int index = 0; index < bossFissureVolleyTargets.Count; index++)
            {
                Transform volleyTarget = bossFissureVolleyTargets[index];
                bossTargetIndicators.Add(BossFissureTargetIndicator.Show(volleyTarget.position, BossPhase, volleyTarget, plan.GetTargetRole(index), volleyTarget == Game?.Player?.transform, true));
            }
            // Unlike a fresh volley, this publishes the full duration plus the elapsed time, so
            // receivers resume at the same point.
            bossFissureVolleySequence = networkEnemy?.PublishBossFissureAction(transform.position, bossActionDuration, plan, true, bossActionDuration - remainingWindup) ?? 0;
        }

        /// <summary>
        /// Picks up to two volley targets and returns a four-direction plan. It rebuilds
        /// bossFissureVolleyTargets and bossFissureCandidates from scratch on every call.
        /// </summary>
        private BossRuneVolleyPlan BuildDistributedBossRunePlan(Transform primary)
        {
            bossFissureVolleyTargets.Clear();
            bossFissureCandidates.Clear();
            // When some living target is not revive-protected, revive-protected targets may be
            // deferred out of the candidate pool.
            bool preferUnprotected = HasUnprotectedLivingTarget(null);

            // Candidates are kept in insertion order, without duplicates, and only while they are
            // available and not deferred.
            void AddCandidate(Transform candidate)
            {
                if (candidate == null || bossFissureCandidates.Contains(candidate)) return;
                if (!IsBossFissureTargetAvailable(candidate) || ShouldDeferReviveProtectedTarget(IsReviveProtectedTarget(candidate), preferUnprotected)) return;
                bossFissureCandidates.Add(candidate);
            }

            // Candidate order is the local player, then companions, then (on the server only)
            // spawned, living, non-owned remote players, then the primary.
            AddCandidate(Game?.Player?.transform);
            if (Game != null)
            {
                foreach (CoopCompanion companion in Game.Companions) AddCandidate(companion?.transform);
            }
            if (networkEnemy != null && networkEnemy.IsServer)
            {
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && !player.IsOwner && player.Health > 0f) AddCandidate(player.transform);
            }
            AddCandidate(primary);
            // An eligible primary always takes the first volley slot, whatever its position among
            // the candidates.
            if (IsBossFissureTargetAvailable(primary) && !ShouldDeferReviveProtectedTarget(IsReviveProtectedTarget(primary), preferUnprotected))
                bossFissureVolleyTargets.Add(primary);

            // Fills slots by role in catalog order, taking at most one new candidate per role,
            // until two targets are held. Example: a role-1 primary plus role-0 candidates B and C
            // selects the primary and B.
            for (int role = 0; role < HeroRoleCatalog.All.Count && bossFissureVolleyTargets.Count < 2; role++)
            {
                foreach (Transform candidate in bossFissureCandidates)
                {
                    if (!bossFissureVolleyTargets.Contains(candidate) && (int)ResolveBossFissureTargetRole(candidate) == role)
                    {
                        bossFissureVolleyTargets.Add(candidate);
                        break;
                    }
                }
            }
            // If roles could not fill both slots, the remaining candidates fill them in pool
            // order.
            foreach (Transform candidate in bossFissureCandidates)
                if (bossFissureVolleyTargets.Count < 2 && !bossFissureVolleyTargets.Contains(candidate)) bossFissureVolleyTargets.Add(candidate);

            BossRuneVolleyPlan plan = new BossRuneVolleyPlan { TargetCount = (byte)bossFissureVolleyTargets.Count };
            Vector3 center = Vector3.zero;
            for (int index = 0; index < bossFissureVolleyTargets.Count; index++)
            {
                Transform volleyTarget = bossFissureVolleyTargets[index];
                Vector3 direction = FlattenedDirection(volleyTarget.position - transform.position);
                plan.SetDirection(index, direction);
                center += volleyTarget.position;
                CoopNetworkPlayer networkTarget = ResolveBossFissureNetworkTarget(volleyTarget);
                // Targets that are not network players are recorded with ulong.MaxValue and a null
                // user id.
                plan.SetTarget(index, volleyTarget.position, networkTarget?.OwnerClientId ?? ulong.MaxValue, ResolveBossFissureTargetRole(volleyTarget), networkTarget?.UserId);
            }
            if (bossFissureVolleyTargets.Count > 0) center /= bossFissureVolleyTargets.Count;
            else center = transform.position + transform.forward * 6f;
            plan.DirectionCount = plan.TargetCount;
            while (plan.DirectionCount < 4)
            {
                Vector3 pressure = BossRuneVolleyGeometry.SelectPressureDirection(transform.position, center, plan);
                plan.SetDirection(plan.DirectionCount, pressure);
                plan.DirectionCount++;
            }
            return plan;
        }

        /// <summary>
        /// Finds a new target for an in-flight volley. Returns false when no replacement exists,
        /// and the caller then cancels the action.
        /// </summary>
        private bool TryHandoffBossFissureTarget()
        {
            // Phase 3 volleys with tracked targets take the multi-target handoff path.
            if (BossPhase >= 3 && bossFissureVolleyTargets.Count > 0) return TryHandoffDistributedBossFissureTargets();
            // Unity's equality check turns a destroyed transform into a plain null here.
            Transform previous = bossFissureTarget != null ? bossFissureTarget : null;
            Transform next = SelectBossFissureTarget(previous);
            if (next == null) return false;
            bool previousWasLocal = previous == Game?.Player?.transform;
            bool nextIsLocal = next == Game?.Player?.transform;
            HeroRoleId previousRole = ResolveBossFissureTargetRole(previous);
            HeroRoleId nextRole = ResolveBossFissureTargetRole(next);
            Vector3 previousPosition = previous != null ? previous.position : transform.position;
            if (previous != null) BossRuneHandoffVfx.Spawn(previous, next, previousPosition, next.position, previousRole, nextRole);
            // Networked players play a replicated handoff pose. Other characters fall back to
            // their local CharacterVisual. The losing side faces the new target, and the gaining
            // side faces the old position.
            CoopNetworkPlayer previousPlayer = previous != null ? previous.GetComponent<CoopNetworkPlayer>() : null;
            CoopNetworkPlayer nextPlayer = next.GetComponent<CoopNetworkPlayer>();
            if (previousPlayer != null) previousPlayer.PresentBossRuneTargetHandoffPose(false, next.position);
            else if (previous != null) previous.GetComponent<CharacterVisual>()?.PlayBossRuneTargetHandoffPose(false, next.position);
            if (nextPlayer != null) nextPlayer.PresentBossRuneTargetHandoffPose(true, previousPosition);
            else next.GetComponent<CharacterVisual>()?.PlayBossRuneTargetHandoffPose(true, previousPosition);
            // Old telegraphs are released before the re-presentation adds new ones to the same
            // lists.
            ReleaseBossTelegraphs(true);
            combatTarget = next;
            // At least 0.05 seconds of windup is kept, so a handoff near the end still shows its
            // lanes.
            PresentBossFissureTarget(next, Mathf.Max(0.05f, bossActionWindup), true);
            // Local feedback plays only when the local player's targeted status changes across the
            // handoff.
            if (previousWasLocal != nextIsLocal)
            {
                HeroRoleId localRole = ResolveBossFissureTargetRole(nextIsLocal ? next : previous);
                Vector3 localPosition = Game?.Player != null ? Game.Player.transform.position : next.position;
                CombatFeedback.PlayLocalBossTargetHandoff(nextIsLocal, localRole, localPosition, bossFissureVolleySequence);
            }
            DevelopmentBossFissureTargetHandoffs++;
            DevelopmentBossFissureHandoffFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Re-plans a multi-target volley once any current target is lost or deferred, using a
        /// replacement as the new primary.
        /// </summary>
        private bool TryHandoffDistributedBossFissureTargets()
        {
            // The previous targets are copied because presenting the new target rebuilds
            // bossFissureVolleyTargets.
            List<Transform> previousTargets = new List<Transform>(bossFissureVolleyTargets);
            Transform lost = null;
            bool preferUnprotected = HasUnprotectedLivingTarget(null);
            foreach (Transform previous in previousTargets)
            {
                if (!IsBossFissureTargetAvailable(previous) || ShouldDeferReviveProtectedTarget(IsReviveProtectedTarget(previous), preferUnprotected))
                {
                    lost = previous;
                    break;
                }
            }
            // Only the first lost target triggers the re-plan. The rebuilt plan then re-evaluates
            // all targets.
            if (lost == null) return false;
            Transform replacement = SelectBossFissureTarget(lost);
            if (replacement == null) return false;

            ReleaseBossTelegraphs(true);
            combatTarget = replacement;
            PresentBossFissureTarget(replacement, Mathf.Max(0.05f, bossActionWindup), true);
            List<Transform> released = new List<Transform>();
            List<Transform> acquired = new List<Transform>();
            foreach (Transform previous in previousTargets)
                if (previous != null && !bossFissureVolleyTargets.Contains(previous)) released.Add(previous);
            foreach (Transform current in bossFissureVolleyTargets)
                if (current != null && !previousTargets.Contains(current)) acquired.Add(current);
            // Released and acquired targets are paired in order for handoff visuals. Unpaired ones
            // pose toward the boss's position.
            int paired = Mathf.Min(released.Count, acquired.Count);
            for (int index = 0; index < paired; index++) PresentBossFissureTargetHandoff(released[index], acquired[index]);
            for (int index = paired; index < released.Count; index++) PresentBossFissureTargetPose(released[index], false, transform.position);
            for (int index = paired; index < acquired.Count; index++) PresentBossFissureTargetPose(acquired[index], true, transform.position);
            bool wasLocalTarget = previousTargets.Contains(Game?.Player?.transform);
            bool isLocalTarget = bossFissureVolleyTargets.Contains(Game?.Player?.transform);
            if (wasLocalTarget != isLocalTarget)
            {
                Transform localPlayer = Game.Player.transform;
                CombatFeedback.PlayLocalBossTargetHandoff(isLocalTarget, ResolveBossFissureTargetRole(localPlayer), localPlayer.position, bossFissureVolleySequence);
            }
            DevelopmentBossFissureTargetHandoffs += Mathf.Max(1, released.Count);
            DevelopmentBossFissureHandoffFrame = Time.frameCount;
            // Each released target without a paired replacement is counted as a lane that became a
            // pressure lane.
            DevelopmentBossRuneFallbackPressureConversions += Mathf.Max(0, released.Count - acquired.Count);
            // If the rebuilt plan kept every previous target, this reports failure, and
            // UpdateBossAction cancels the volley.
            return released.Count > 0;
        }
    }
}
