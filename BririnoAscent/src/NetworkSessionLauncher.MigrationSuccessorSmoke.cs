/*
 * Runs the client side of a host-migration check, in which this client is expected to be elected
 * successor, take over as host and restore the room. The coroutine connects, waits for a pending
 * migration plan, and then samples the plan's epoch and roster and the newest snapshot until the
 * client becomes host. It then runs a fixed sequence of optional scenarios, each switched on by
 * its own flag method: regular restart, boss combat, party defeat, rematch grace, party boons,
 * late result, bleedout, recovery transition, rune lifecycle, roster replacement and visual
 * capture. Each scenario logs its own verdict. Every wait is bounded by a real-time deadline, and
 * later steps reuse values captured earlier, such as the roster, the snapshot and the world found
 * after the build wait. All verdicts are combined into one flag, networking shuts down, and the
 * process exits with 0 on success or 9 on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityScene = UnityEngine.SceneManagement.Scene;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Each scenario's verdict starts as true when that scenario is off (for example
        /// `!expectPartyBoons`), so only enabled scenarios can fail the final check. A timed-out
        /// wait does not abort the coroutine: it falls through, and the check that follows records
        /// the failure.
        /// </summary>
        IEnumerator RunMigrationPlanClientSmokeTest()
        {
            // The client must start before any wait below, because every condition that follows
            // reads state that only arrives over the connection.
            SetClientAddress(SmokeClientAddress());
            StartClient();
            // This identity lists three user ids. It is compared with Equals against the plan's
            // RosterIdentity after the build wait, and against the live roster near the end.
            bool expectReplacementRoster = MigrationRosterReplacementSmoke();
            NetworkMigrationRosterIdentity expectedReplacementRoster =
                NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-host", "migration-client",
                    "migration-replacement" });
            bool expectPartyBoons = MigrationPartyBoonSmoke();
            bool expectRematchStart = MigrationResultRematchSmoke();
            // The late-result scenario only counts in the rematch variant. Without a rematch start
            // it stays false whatever its own flag returns.
            bool expectLateResult = expectRematchStart && MigrationLateResultSmoke();
            // With no rematch scenario this requirement is met from the outset. Only the rematch
            // branch below can make it false.
            bool expectImmediateRematch = !expectRematchStart;
            AscentGame localGame = FindFirstObjectByType<AscentGame>();
            // localGame is looked up once, before this branch. If no AscentGame existed at that
            // moment, the wait below runs to its deadline and the check fails.
            if (expectRematchStart)
            {
                // Waits until the run is complete and a rematch configuration with a revision
                // above zero has arrived, bounded by RematchReconnectGraceSeconds.
                float runCompleteDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
                while (Time.realtimeSinceStartup < runCompleteDeadline
                       && (localGame == null || !localGame.IsRunComplete || RematchConfigRevision <= 0))
                    yield return null;
                // The ready flag is sent only when difficulty is Ascendant and the seed equals
                // 919191. Otherwise expectImmediateRematch stays false and the final verdict
                // fails.
                expectImmediateRematch = localGame != null && localGame.IsRunComplete
                                                           && RematchDifficulty == ExpeditionDifficultyId.Ascendant
                                                           && RematchSeed == 919191;
                if (expectImmediateRematch)
                    FindLocalNetworkPlayer()?.SetRematchReady(true);
            }
            // An unexpected host loss gets 30 s to produce a pending plan, against 8 s for the
            // other cases. The loop ends as soon as cachedMigrationPlan.Pending turns true.
            float deadline = Time.realtimeSinceStartup + (MigrationUnexpectedHostLossSmoke() ? 30f : 8f);
            while (Time.realtimeSinceStartup < deadline && !cachedMigrationPlan.Pending) yield return null;
            // These values are first taken when the plan becomes pending. The build loop below may
            // refresh roster, identity, epoch and snapshot, but successor is not sampled again.
            bool successor = IsHostMigrationSuccessor;
            int roster = MigrationRosterCount;
            int revision = MigrationSnapshotRevision;
            ExpeditionNetworkSnapshot snapshot = cachedMigrationSnapshot;
            int recoveryEpoch = cachedMigrationPlan.Epoch;
            NetworkMigrationRosterIdentity recoveryIdentity = cachedMigrationPlan.RosterIdentity;
            // This is a baseline count. The party-boon check later requires the count to be
            // unchanged, so no specialist relic presentation may replay across the migration.
            int specialistPresentations = SpecialistRelicBoonPresentation.Presentations;
            float buildDeadline = Time.realtimeSinceStartup
                                 + (MigrationUnexpectedHostLossSmoke() ? 40f : 8f);
            // Refreshes recovery data until this client becomes host, or until 40 s (unexpected
            // loss) or 8 s pass. A newer epoch replaces epoch, roster and identity, and an equal
            // epoch refreshes roster and identity. An older epoch is ignored, so a stale plan
            // cannot overwrite a newer one.
            while (Time.realtimeSinceStartup < buildDeadline && !IsHost)
            {
                if (cachedMigrationPlan.Pending)
                {
                    if (cachedMigrationPlan.Epoch > recoveryEpoch)
                    {
                        recoveryEpoch = cachedMigrationPlan.Epoch;
                        roster = MigrationRosterCount;
                        recoveryIdentity = cachedMigrationPlan.RosterIdentity;
                    }
                    else if (cachedMigrationPlan.Epoch == recoveryEpoch)
                    {
                        roster = MigrationRosterCount;
                        recoveryIdentity = cachedMigrationPlan.RosterIdentity;
                    }
                    // The snapshot moves only forward or sideways. If revision 5 is held, a cached
                    // 4 is skipped while 5 or 6 is taken. Because of `>=`, an equal revision still
                    // refreshes the held struct.
                    if (cachedMigrationSnapshot.Revision >= snapshot.Revision)
                    {
                        revision = cachedMigrationSnapshot.Revision;
                        snapshot = cachedMigrationSnapshot;
                    }
                }
                yield return null;
            }
            // The replacement variant needs exactly three roster members whose identity equals the
            // expected one. The result is tightened further near the end against the live player
            // set.
            bool replacementRosterPassed = !expectReplacementRoster || (roster == 3
                                                                       && recoveryIdentity
                                                                           .Equals(expectedReplacementRoster));
            // The world captured here is reused by the boss, bleedout, party defeat and rematch
            // checks. If no AscentGame exists now, all of those checks see null.
            AscentGame rematchWorld = FindFirstObjectByType<AscentGame>();
            bool expectImmediateRegularRestart = !expectRematchStart;
            // The roster still counts the departed host, so one fewer is expected. A roster of 3
            // expects 2 connected participants and 2 reconnect restores, while a roster of 1
            // expects 1 participant and 0 restores.
            int expectedRestoredParticipants = Mathf.Max(1, roster - 1);
            int expectedRestoredPlayers = Mathf.Max(0, roster - 1);
            float connectedDeadline = Time.realtimeSinceStartup + 10f;
            // Waits up to 10 s for both thresholds. These early results are kept, and a second,
            // later wait can still satisfy them if players arrive late.
            while (Time.realtimeSinceStartup < connectedDeadline
                   && (ConnectedPlayers < expectedRestoredParticipants
                       || reconnectRestores < expectedRestoredPlayers))
                yield return null;
            bool expectedParticipantsRestored = ConnectedPlayers >= expectedRestoredParticipants;
            bool reconnectReservationsClaimed = reconnectRestores >= expectedRestoredPlayers;

            bool expectRegularRestart = MigrationRegularRestartSmoke();
            string restartEnemyConfiguration = string.Empty;
            int restartActiveEnemyCount = 0;
            if (expectRegularRestart)
            {
                // Polls for up to 4 s until the regular-enemy signature reports at least five
                // active enemies. The last signature and count are kept even if the deadline
                // passes first.
                float regularActiveDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < regularActiveDeadline)
                {
                    restartEnemyConfiguration = DevelopmentRegularEnemyConfigurationSignature(
                        true, out restartActiveEnemyCount);
                    if (restartActiveEnemyCount >= 5) break;
                    yield return null;
                }
                UnityEngine.Debug.Log("[MigrationRegularRestartSuccessor] count=" +
                                      restartActiveEnemyCount + " signature=" +
                                      restartEnemyConfiguration + " passed=" +
                                      (restartActiveEnemyCount >= 5));
            }
            // Readiness needs at least five enemies. The launcher check below is stricter and
            // needs exactly five.
            bool expectedRegularRestartReady = !expectRegularRestart
                                               || restartActiveEnemyCount >= 5;
            bool regularRestartLauncherPassed = !expectRegularRestart;
            if (expectRegularRestart)
            {
                // Waits up to 3 s while replicated objective progress is still above 0.001. The
                // `is { } startupState` pattern also ends the loop when no NetworkExpeditionState
                // is active.
                float activeStartupDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < activeStartupDeadline
                       && NetworkExpeditionState.Active is { } startupState
                       && startupState.Snapshot.ObjectiveProgress > 0.001f)
                    yield return null;
                // One extra frame passes after the wait before the objective controller and enemy
                // counts are sampled.
                yield return null;
                EncounterObjectiveController objective =
                    FindFirstObjectByType<EncounterObjectiveController>();
                int activeEnemyActors = DevelopmentActiveEnemyAgentCount();
                int activeSealRoots = DevelopmentActiveSealRootCount();
                // The -1 fallbacks make a missing objective controller or missing expedition state
                // fail the comparisons below, since -1 is never 3 and the progress checks are
                // compared with the replicated snapshot only after the sentinel.
                int requiredSeals = objective?.DevelopmentSealCount ?? -1;
                float localObjective = objective?.Progress ?? -1f;
                float replicatedObjective =
                    NetworkExpeditionState.Active?.Snapshot.ObjectiveProgress ?? -1f;
                // Passes only when the live enemy-agent count equals the polled count, that count
                // is exactly 5, there are 3 active seal roots, the objective needs 3 seals, and
                // both local and replicated progress are at or below 0.001.
                regularRestartLauncherPassed =
                    activeEnemyActors == restartActiveEnemyCount &&
                    restartActiveEnemyCount == 5 &&
                    activeSealRoots == 3 && requiredSeals == 3 &&
                    localObjective <= 0.001f && replicatedObjective <= 0.001f;
                UnityEngine.Debug.Log("[MigrationRegularRestartSuccessorWorld] enemyObjects=" +
                                      activeEnemyActors + "/" + restartActiveEnemyCount +
                                      " sealRoots=" + activeSealRoots + "/" + requiredSeals +
                                      " progress=" + localObjective.ToString("0.000") + "/" +
                                      replicatedObjective.ToString("0.000") + " passed=" +
                                      regularRestartLauncherPassed);
            }

            // The boss branch starts from true, and each step below narrows it with AND.
            bool bossCombatPassed = !MigrationBossRuneSmoke();
            if (MigrationBossRuneSmoke())
            {
                NetworkEnemyAgent restoredBoss = null;
                NetworkEnemyAgent restoredBossActor = null;
                float bossDeadline = Time.realtimeSinceStartup + 3f;
                // Searches for up to 3 s for an enemy whose combat state matches the restored
                // boss. restoredBossActor records the first restore candidate even when its combat
                // state does not match, and it is used only to report something in the log when no
                // match is found.
                while (Time.realtimeSinceStartup < bossDeadline && restoredBoss == null)
                {
                    NetworkEnemyAgent[] enemies = FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                    for (int index = 0; index < enemies.Length; index++)
                    {
                        NetworkEnemyAgent candidate = enemies[index];
                        if (MigrationBossRestoreCandidate(candidate, true) &&
                            restoredBossActor == null) restoredBossActor = candidate;
                        if (!MigrationBossCombatStateMatches(candidate, true))
                            continue;
                        restoredBoss = candidate;
                        break;
                    }
                    if (restoredBoss == null) yield return null;
                }
                bossCombatPassed = restoredBoss != null;
                EnemyAgent restoredBossAgent = restoredBoss != null
                                                   ? restoredBoss.GetComponent<EnemyAgent>()
                                                   : null;
                // Captures the local player and hero as they stand before the forced revive
                // further down. The recovery checks read them again after that revive.
                CoopNetworkPlayer bossSuccessorLocalPlayer = FindLocalNetworkPlayer();
                var bossSuccessorLocalHero = rematchWorld?.Player;
                // The downed state counts only when the player has more than 8 s of downed time
                // left and revive progress above 0.30, and the hero is downed with revive progress
                // within 0.12 of the player's. For example, 0.40 against 0.47 passes.
                bool bossSuccessorDowned = bossSuccessorLocalPlayer != null
                                           && bossSuccessorLocalPlayer.IsDowned
                                           && bossSuccessorLocalPlayer.DownedTimeRemaining > 8f
                                           && bossSuccessorLocalPlayer.ReviveProgress > 0.30f
                                           && bossSuccessorLocalHero != null
                                           && bossSuccessorLocalHero.IsDowned
                                           && Mathf.Abs(bossSuccessorLocalHero.DownedReviveProgress
                                                        - bossSuccessorLocalPlayer.ReviveProgress) < 0.12f;
                // These values are kept only for the log, recording the downed timer and revive
                // progress before anything is seeded.
                float bossSuccessorRemainingBeforeSeed = bossSuccessorLocalPlayer != null
                                                         ? bossSuccessorLocalPlayer.DownedTimeRemaining : 0f;
                float bossSuccessorReviveProgressBeforeSeed = bossSuccessorLocalPlayer != null
                                                              ? bossSuccessorLocalPlayer.ReviveProgress : 0f;
                float bossSuccessorActionDeadline = Time.realtimeSinceStartup + 8f;
                // Waits up to 8 s for the boss to finish any action in progress. Idle also needs
                // the resolved fissure-ray count to be 0 in the replacement-roster variant, and 4
                // otherwise.
                while (restoredBossAgent != null
                       && Time.realtimeSinceStartup < bossSuccessorActionDeadline
                       && restoredBossAgent.DevelopmentBossAction != NetworkEnemyAction.None)
                    yield return null;
                bool bossSuccessorActionIdle =
                    restoredBossAgent != null &&
                    restoredBossAgent.DevelopmentBossAction == NetworkEnemyAction.None &&
                    restoredBossAgent.DevelopmentBossFissureRaysResolved ==
                        (expectReplacementRoster ? 0 : 4);
                int fallbackHitsApplied = 0;
                int fallbackHitsRejected = 0;
                int fallbackFirstLanes = 0;
                int fallbackSecondLanes = 0;
                int fallbackSlotMask = 0;
                // The inspection call runs only when the boss is found and idle, because &&
                // short-circuits. It must succeed, applied plus rejected hits must total 4 (for
                // example 3 + 1), and no rune projectile may have been rejected for capacity.
                bool migratedFallbackApplied =
                    restoredBoss != null && restoredBossAgent != null && bossSuccessorActionIdle &&
                    restoredBoss.DevelopmentInspectFallbackRuneVolley(
                        restoredBossAgent.DevelopmentBossFissureVolleySequence,
                        out fallbackHitsApplied, out fallbackHitsRejected,
                        out _, out _, out _,
                        out fallbackFirstLanes, out fallbackSecondLanes,
                        out _, out fallbackSlotMask) &&
                    fallbackHitsApplied + fallbackHitsRejected == 4 &&
                    restoredBoss.ServerRuneProjectileCapacityRejections == 0;
                // With a replaced roster the volley outcome is ignored. The check instead requires
                // the restored migration action to be None and the restored fissure plan to have
                // no directions.
                if (expectReplacementRoster)
                {
                    migratedFallbackApplied =
                        bossSuccessorActionIdle &&
                        restoredBoss != null &&
                        restoredBoss.RestoredBossMigrationAction == NetworkEnemyAction.None &&
                        restoredBoss.RestoredBossMigrationFissurePlan.DirectionCount == 0 &&
                        restoredBoss.ServerRuneProjectileCapacityRejections == 0;
                    Debug.Log("[RosterReplacementBossCancelled] action=" +
                              restoredBoss?.RestoredBossMigrationAction +
                              " rays=" + (restoredBossAgent?.DevelopmentBossFissureRaysResolved ?? -1) +
                              " replacementTargeted=" +
                              (restoredBoss?.RestoredBossMigrationFissurePlan.TargetCount ?? 0) +
                              " passed=" + migratedFallbackApplied);
                }
                // Tries once to begin the pending rune action. Recovery counts as held only when
                // that attempt starts nothing and the agent reports recovery blocked.
                NetworkEnemyAction bossActionAfter = bossSuccessorActionIdle
                    ? restoredBossAgent.DevelopmentBeginPendingBossRuneAction()
                    : NetworkEnemyAction.None;
                bool expectedUnownedRecoveryBlocked = bossActionAfter == NetworkEnemyAction.None &&
                                                      restoredBossAgent != null &&
                                                      restoredBossAgent.DevelopmentBossRecoveryBlocked;
                // The local player is force-revived only when the downed check passed. The block
                // should lift after that.
                if (bossSuccessorDowned) bossSuccessorLocalPlayer.DevelopmentForceServerRevived();
                float bossRecoveryObservationDeadline = Time.realtimeSinceStartup + 8f;
                bool bossActionObservedWhileBlocked = false;
                // Watches for up to 8 s while the block holds. Any boss action seen in that time
                // sets the flag, and the flag fails the follow-up check.
                while (expectedUnownedRecoveryBlocked &&
                       Time.realtimeSinceStartup < bossRecoveryObservationDeadline &&
                       restoredBossAgent.DevelopmentBossRecoveryBlocked)
                {
                    bossActionObservedWhileBlocked |=
                        restoredBossAgent.DevelopmentBossAction != NetworkEnemyAction.None;
                    yield return null;
                }
                // Recovery is ready once the block has lifted and neither the network player nor
                // the hero is downed.
                bool expectedRecoveryReady = restoredBossAgent != null &&
                                             !restoredBossAgent.DevelopmentBossRecoveryBlocked &&
                                             bossSuccessorLocalPlayer != null &&
                                             !bossSuccessorLocalPlayer.IsDowned &&
                                             bossSuccessorLocalHero != null &&
                                             !bossSuccessorLocalHero.IsDowned;
                // If the boss has not already started an action and was idle earlier, one pending
                // rune action is begun here.
                NetworkEnemyAction bossFinalizedAction = restoredBossAgent?.DevelopmentBossAction ??
                                                         NetworkEnemyAction.None;
                if (bossFinalizedAction == NetworkEnemyAction.None && bossSuccessorActionIdle)
                    bossFinalizedAction = restoredBossAgent.DevelopmentBeginPendingBossRuneAction();
                // For a retaliation, the local player's server combat position is locked 12 units
                // forward of the boss before the action is resolved, so the outcome does not
                // depend on where the player stands.
                if (bossFinalizedAction == NetworkEnemyAction.BossRetaliation)
                    bossSuccessorLocalPlayer?.DevelopmentLockServerCombatPosition(
                        restoredBossAgent.transform.position + Vector3.forward * 12f);
                bool expectedRetaliationStarted =
                    bossFinalizedAction == NetworkEnemyAction.BossRetaliation &&
                    restoredBossAgent.DevelopmentResolvePendingBossRuneAction(bossFinalizedAction);
                // After the retaliation resolves, polls for up to 2 s for the queued follow-up to
                // begin. Only a BossPulse that then resolves counts.
                NetworkEnemyAction bossSuccessorQueuedAction = NetworkEnemyAction.None;
                float bossQueuedBeginDeadline = Time.realtimeSinceStartup + 2f;
                while (expectedRetaliationStarted &&
                       bossSuccessorQueuedAction == NetworkEnemyAction.None &&
                       Time.realtimeSinceStartup < bossQueuedBeginDeadline)
                {
                    bossSuccessorQueuedAction = restoredBossAgent.DevelopmentBeginPendingBossRuneAction();
                    if (bossSuccessorQueuedAction == NetworkEnemyAction.None) yield return null;
                }
                bool expectedQueuedFirstImpactResolved =
                    bossSuccessorQueuedAction == NetworkEnemyAction.BossPulse &&
                    restoredBossAgent.DevelopmentResolvePendingBossRuneAction(bossSuccessorQueuedAction);
                // On success the position lock is cleared and 20 s of revive protection is set.
                // The boss agent component is disabled so it starts no further actions during the
                // checks that follow.
                if (expectedQueuedFirstImpactResolved)
                {
                    bossSuccessorLocalPlayer?.DevelopmentClearServerCombatPosition();
                    bossSuccessorLocalPlayer?.DevelopmentSetServerReviveProtection(20f);
                    restoredBossAgent.enabled = false;
                }
                // Requires the whole chain of earlier steps plus the restored migration record.
                // The queued follow-up must be a BossPulse at
                // MigrationBossQueuedFollowUpVolleySequence with retaliation still pending, and
                // the last rune adaptation must be a Hit on that same volley that also leads to a
                // BossPulse.
                bool expectedFollowUpOwnerPreserved = bossSuccessorDowned &&
                                                      expectedUnownedRecoveryBlocked &&
                                                      expectedRecoveryReady &&
                                                      !bossActionObservedWhileBlocked &&
                                                      expectedRetaliationStarted &&
                                                      expectedQueuedFirstImpactResolved &&
                                                      restoredBoss.RestoredBossMigrationQueuedFollowUp ==
                                                          NetworkEnemyAction.BossPulse &&
                                                      restoredBoss.RestoredBossMigrationQueuedFollowUpVolleySequence ==
                                                          MigrationBossQueuedFollowUpVolleySequence &&
                                                      restoredBoss.RestoredBossMigrationRetaliationPending &&
                                                      restoredBoss.LastBossRuneAdaptVolleySequence ==
                                                          MigrationBossQueuedFollowUpVolleySequence &&
                                                      restoredBoss.LastBossRuneAdaptReason ==
                                                          BossRuneAdaptReason.Hit &&
                                                      restoredBoss.LastBossRuneAdaptFollowUp ==
                                                          NetworkEnemyAction.BossPulse;
                bossCombatPassed = bossCombatPassed && bossSuccessorActionIdle &&
                                   migratedFallbackApplied && expectedFollowUpOwnerPreserved;
                // The log falls back to the first restore candidate so the restored values still
                // appear when no boss matched the combat state.
                NetworkEnemyAgent reportedBoss = restoredBoss != null ? restoredBoss : restoredBossActor;
                Debug.Log("[MigrationBossCombatSuccessorSmoke] sequence=" +
                          (reportedBoss?.RestoredBossMigrationSequence ?? 0) +
                          " restored=" + (reportedBoss?.RestoredBossMigrationHealth ?? 0f).ToString("0.00") +
                          "/" + (reportedBoss?.RestoredBossMigrationPoise ?? 0f).ToString("0.00") +
                          "/P" + (reportedBoss?.RestoredBossMigrationPhase ?? 0) +
                          "/weak:" + (reportedBoss?.RestoredBossMigrationWeakPoint ?? 0f).ToString("0.00") +
                          "s live=" + (reportedBoss?.ReplicatedHealthFraction ?? 0f).ToString("0.00") +
                          "/" + (reportedBoss?.ReplicatedPoiseFraction ?? 0f).ToString("0.00") +
                          "/P" + (reportedBoss?.ReplicatedBossPhase ?? 0) +
                          " action=" + reportedBoss?.RestoredBossMigrationAction +
                          "/resolvedRays:" + (restoredBossAgent?.DevelopmentBossFissureRaysResolved ?? 0) +
                          "/projectiles:" + fallbackHitsApplied + "+" + fallbackHitsRejected +
                          "/lanes:" + fallbackFirstLanes + "+" + fallbackSecondLanes +
                          "/slots:0x" + fallbackSlotMask.ToString("X") +
                          "/rejections:" + (reportedBoss?.ServerRuneProjectileCapacityRejections ?? 0) +
                          " recovery=player:" + bossSuccessorDowned +
                          "/" + bossSuccessorRemainingBeforeSeed.ToString("0.00") +
                          "s/" + bossSuccessorReviveProgressBeforeSeed.ToString("0.00") +
                          "/early:" + bossActionAfter + "/held:" + expectedUnownedRecoveryBlocked +
                          "/complete:" + expectedRecoveryReady +
                          "/attacked:" + bossActionObservedWhileBlocked +
                          "/active:" + reportedBoss?.LastBossRecoveryPacingActive +
                          " orders=" + bossFinalizedAction + "->" + bossSuccessorQueuedAction +
                          "/" + expectedRetaliationStarted + "/" + expectedQueuedFirstImpactResolved +
                          "/remaining:" + restoredBossAgent?.DevelopmentTrinityRetaliationPending +
                          "/" + restoredBossAgent?.DevelopmentQueuedBossRuneFollowUp +
                          "/adapt:" + reportedBoss?.LastBossRuneAdaptReason +
                          "->" + reportedBoss?.LastBossRuneAdaptFollowUp +
                          "@" + (reportedBoss?.LastBossRuneAdaptVolleySequence ?? 0) +
                          " residual=" + (reportedBoss?.RestoredBossMigrationResidualHazard ?? 0f).ToString("0.00") +
                          "s/timed:" + MigrationBossTimedStateMatches(reportedBoss) +
                          " passed=" + bossCombatPassed);
            }

            bool expectPartyDefeat = MigrationPartyDefeatSmoke();
            bool partyDefeatWaitPassed = !expectPartyDefeat;
            int partyDefeatSequence = 0;
            float partyDefeatGraceRemaining = 0f;
            if (expectPartyDefeat)
            {
                // Waits up to 4 s for the replicated party-defeat phase to reach Waiting.
                float partyDefeatWaitDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < partyDefeatWaitDeadline &&
                       (NetworkExpeditionState.Active == null ||
                        NetworkExpeditionState.Active.PartyDefeatState.Phase != NetworkPartyDefeatPhase.Waiting))
                    yield return null;
                // The sequence read here is reused by the expiry check, which expects it to
                // advance by exactly one.
                partyDefeatSequence = NetworkExpeditionState.Active?.PartyDefeatState.Sequence ?? 0;
                partyDefeatGraceRemaining = NetworkExpeditionState.Active?.PartyDefeatGraceRemaining ?? 0f;
                // Passes only if this client is host, the restored sequence is at least 2, grace
                // time remains, a reconnect state is held for "migration-rescuer", and the local
                // player is downed. A missing local player counts as not downed.
                partyDefeatWaitPassed = IsHost && partyDefeatSequence >= 2 && partyDefeatGraceRemaining > 0f &&
                                        reconnectStates.ContainsKey("migration-rescuer") &&
                                        (FindLocalNetworkPlayer()?.IsDowned ?? false);
                Debug.Log("[PartyDefeatMigrationSuccessorWaitSmoke] restored=" + partyDefeatSequence +
                          " remaining=" + partyDefeatGraceRemaining.ToString("F2") +
                          "s rescuer=" + reconnectStates.ContainsKey("migration-rescuer") +
                          " downed=" + (FindLocalNetworkPlayer()?.IsDowned ?? false) +
                          " passed=" + partyDefeatWaitPassed);
            }

            if (expectRematchStart)
            {
                // Waits up to 2 s for the captured world to be a non-replica, completed run with
                // the Ascendant difficulty, seed 919191 and the local rematch ready flag set.
                float rematchReadyDeadline = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < rematchReadyDeadline &&
                       (rematchWorld == null || rematchWorld.NetworkReplicaActive ||
                        !rematchWorld.IsRunComplete ||
                        RematchDifficulty != ExpeditionDifficultyId.Ascendant ||
                        RematchSeed != 919191 || !IsLocalRematchReady))
                    yield return null;
                // This overwrites the true default set earlier. If any condition fails, the
                // grace-UI block below is skipped, and both of its verdicts stay false in the
                // rematch variant.
                expectImmediateRegularRestart = rematchWorld != null && !rematchWorld.NetworkReplicaActive &&
                                                rematchWorld.IsRunComplete &&
                                                RematchDifficulty == ExpeditionDifficultyId.Ascendant &&
                                                RematchSeed == 919191 && IsLocalRematchReady;
            }

            bool rematchGraceUiReady = !expectRematchStart;
            bool migratedRematchUnlocked = !expectRematchStart;
            if (expectRematchStart && expectImmediateRegularRestart)
            {
                // Lets the current frame's UI updates finish before the runtime UI is found and
                // its labels are read.
                yield return new WaitForEndOfFrame();
                AscentRuntimeUi rematchUi = FindFirstObjectByType<AscentRuntimeUi>();
                // Allows up to 0.5 s for the rematch roster label to contain the fixed fragment
                // and for at least one reconnect stage member to appear.
                float graceUiDeadline = Time.realtimeSinceStartup + 0.5f;
                while (Time.realtimeSinceStartup < graceUiDeadline
                       && (rematchUi == null ||
                           !rematchUi.ResultRematchRosterLabel.Contains("재접속") ||
                           rematchUi.ResultReconnectStageMembers <= 0))
                    yield return null;
                // This uses the same roster-minus-one rule as the restore counts. A roster of 3
                // expects 2 active participants.
                int expectedActiveParticipants = Mathf.Max(1, roster - 1);
                bool participantCountPreserved =
                    RematchExpectedParticipants == expectedActiveParticipants;
                bool missingParticipants = RematchMissingParticipants > 0;
                bool respawnReserved = RematchReconnectGraceRemaining > 0f;
                // ExcludeMissingRematchParticipants is called only when
                // CanExcludeMissingRematchParticipants is false, because of short-circuiting.
                // Exclusion must be both disallowed and refused while grace time remains.
                bool exclusionBlocked = !CanExcludeMissingRematchParticipants &&
                                        !ExcludeMissingRematchParticipants();
                bool missingStageRestored = rematchUi != null &&
                    rematchUi.ResultRematchRosterLabel.Contains("재접속") &&
                    rematchUi.ResultReconnectStageMembers > 0;
                rematchGraceUiReady =
                    participantCountPreserved && missingParticipants && respawnReserved &&
                    exclusionBlocked && missingStageRestored;
                Debug.Log("[MigrationRematchGraceSmoke] expected=" +
                          RematchExpectedParticipants + "/" +
                          Mathf.Max(1, roster - 1) + " missing=" +
                          RematchMissingParticipants + " grace=" +
                          RematchReconnectGraceRemaining.ToString("0.00") +
                          " blocked=" + exclusionBlocked + " stage=" +
                          rematchUi?.ResultReconnectStageMembers + " ui=" +
                          rematchUi?.ResultRematchRosterLabel + " passed=" +
                          rematchGraceUiReady);
                // The exclusion path is validated only after the grace UI has passed. Otherwise
                // migratedRematchUnlocked stays false.
                if (rematchGraceUiReady)
                    migratedRematchUnlocked = DevelopmentValidateMissingRematchExclusion();
            }

            // Second chance for the restore counts: up to 10 s for connected participants and then
            // up to 5 s for reconnect restores. Each settled flag passes if either the earlier or
            // the current reading meets its threshold.
            float settlementDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < settlementDeadline &&
                   ConnectedPlayers < expectedRestoredParticipants) yield return null;
            float restoredRunDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < restoredRunDeadline &&
                   reconnectRestores < expectedRestoredPlayers)
                yield return null;
            bool participantsSettled = expectedParticipantsRestored ||
                                       ConnectedPlayers >= expectedRestoredParticipants;
            bool reconnectsSettled = reconnectReservationsClaimed ||
                                     reconnectRestores >= expectedRestoredPlayers;
            // The 0.75 s pause happens only when at least one restore was expected and reached.
            if (reconnectRestores >= expectedRestoredPlayers && expectedRestoredPlayers > 0)
                yield return new WaitForSecondsRealtime(0.75f);

            bool migratedPartyBoonContractPassed = !expectPartyBoons;
            if (expectPartyBoons)
            {
                // These counters are reset on every poll, so they always describe a single frame
                // rather than totals across frames.
                int restoredSpecialistCount = 0;
                int restoredCombatValues = 0;
                int restoredMaxHealth = 0;
                int restoredAuras = 0;
                // Polls for up to 2.5 s and stops early once all four counts reach the expected
                // participant count. The final check then requires each count to equal that number
                // exactly.
                float specialistDeadline = Time.realtimeSinceStartup + 2.5f;
                while (Time.realtimeSinceStartup < specialistDeadline)
                {
                    restoredSpecialistCount = 0;
                    restoredCombatValues = 0;
                    restoredMaxHealth = 0;
                    restoredAuras = 0;
                    foreach (CoopNetworkPlayer specialist in CoopNetworkPlayer.ActivePlayers)
                    {
                        // Players that are null or not yet spawned are skipped, so they add to no
                        // count.
                        if (specialist == null || !specialist.IsSpawned) continue;
                        if (HasTripleSpecialistPartyBoons(specialist.BuildCode))
                            restoredSpecialistCount++;
                        // Max health must be the role's catalog maximum plus 75, within 0.01, and
                        // the player must be at full health.
                        if (Mathf.Abs(specialist.MaxHealth -
                                      (HeroRoleCatalog.Get(specialist.RoleId).MaxHealth + 75f)) < 0.01f &&
                            Mathf.Abs(specialist.Health - specialist.MaxHealth) < 0.01f)
                            restoredMaxHealth++;
                        if (SpecialistPartyBoonCombatValuesMatch(
                                specialist.RoleId, specialist.BuildCode))
                            restoredCombatValues++;
                        // The aura check needs mask 7, a build code with all three boons, exactly
                        // 3 aura renderers, and a contract reported ready.
                        if (specialist.SpecialistPartyBoonAuraMask == 7 &&
                            HasTripleSpecialistPartyBoons(
                                specialist.SpecialistPartyBoonAuraBuildCode) &&
                            specialist.SpecialistPartyBoonAuraRenderers == 3 &&
                            specialist.SpecialistPartyBoonAuraContractReady)
                            restoredAuras++;
                    }
                    if (restoredSpecialistCount >= expectedRestoredParticipants &&
                        restoredMaxHealth >= expectedRestoredParticipants &&
                        restoredCombatValues >= expectedRestoredParticipants &&
                        restoredAuras >= expectedRestoredParticipants)
                        break;
                    yield return null;
                }
                AscentRuntimeUi migratedPartyBoonUi = FindFirstObjectByType<AscentRuntimeUi>();
                // The HUD is asked to observe mask 7. A missing UI makes this false, and because
                // of short-circuiting the label reads in the final expression are then never
                // reached.
                bool migratedPartyBoonHudObserved = migratedPartyBoonUi != null &&
                    migratedPartyBoonUi.DevelopmentObservePartyBoonHud(7);
                // The first pass sums health while calling the server reconcile on each player and
                // totaling the changes it reports. The second pass sums health again. The check
                // then needs zero changes and equal totals within 0.01, so reconcile must leave
                // health alone.
                float migratedHealthAddressTotal = 0f;
                int migratedHealthReconcileChanges = 0;
                foreach (CoopNetworkPlayer living in CoopNetworkPlayer.ActivePlayers)
                {
                    if (living == null || !living.IsSpawned) continue;
                    migratedHealthAddressTotal += living.Health;
                    migratedHealthReconcileChanges +=
                        NetworkExpeditionState.Active?.ServerReconcileSpecialistPartyBoons(living) ?? 0;
                }
                float migratedHealthValueTotal = 0f;
                foreach (CoopNetworkPlayer living in CoopNetworkPlayer.ActivePlayers)
                {
                    if (living != null && living.IsSpawned)
                        migratedHealthValueTotal += living.Health;
                }

                NetworkEnemyAgent staleAllowance = null;
                // Spawns a SwarmHeart enemy at (0, 0, 4) to receive the follower's recorded combat
                // requests. Two frames pass before its NetworkEnemyAgent is read, so spawning can
                // complete first.
                var staleObject = SpawnNetworkEnemy(
                    new Vector3(0f, 0f, 4f), EnemyArchetype.SwarmHeart, true, 0f,
                    EliteModifier.None, 1f);
                yield return null;
                yield return null;
                staleAllowance = staleObject != null
                    ? staleObject.GetComponent<NetworkEnemyAgent>() : null;

                bool timedCombatAccepted = false;
                float timedObservedHealth = 0f;
                float timedFollower = 0f;
                int timedDashAuthorizations = 0;
                int timedDashCooldownRejections = 0;
                int allowedAcceptances = 0;
                int allowedRejections = 0;
                int staleRejections = 0;
                int replayRejections = 0;
                int staleSequenceRejections = 0;
                int timestampRejections = 0;
                string staleOutcome = string.Empty;
                HeroRoleId timedRole = HeroRoleId.Lumi;
                NetworkDamageKind timedKind = NetworkDamageKind.Basic;
                float timedDeadline = Time.realtimeSinceStartup + 5f;
                // Polls for up to 5 s for "migration-follower". Expected damage comes from
                // NetworkCombatRules.Damage for the follower's role and build, with 1 passed as
                // the last argument for Basic damage and 0 otherwise.
                while (Time.realtimeSinceStartup < timedDeadline && !timedCombatAccepted)
                {
                    CoopNetworkPlayer follower = FindPlayerByUserId("migration-follower");
                    if (follower != null)
                    {
                        timedRole = follower.RoleId;
                        timedKind = MigrationPartyBoonCombatDamageKind(timedRole);
                        timedFollower = NetworkCombatRules.Damage(
                            timedRole, follower.BuildCode, timedKind,
                            timedKind == NetworkDamageKind.Basic ? 1 : 0);
                        timedDashAuthorizations = follower.DevelopmentServerDashAuthorizations;
                        timedDashCooldownRejections = follower.DevelopmentServerDashCooldownRejections;
                        // If the spawned enemy is missing, its counters stay at their zero
                        // defaults and the exact-count comparison below cannot pass.
                        if (staleAllowance != null)
                        {
                            timedObservedHealth = staleAllowance.LastApprovedRemoteDamage;
                            allowedAcceptances = staleAllowance.AcceptedRewoundHits;
                            allowedRejections = staleAllowance.RejectedCombatRequests;
                            staleOutcome = staleAllowance.LastCombatRejection;
                            staleRejections = staleAllowance.DevelopmentDuplicateDamageRejections;
                            replayRejections = staleAllowance.DevelopmentReorderedCooldownRejections;
                            staleSequenceRejections = staleAllowance.DevelopmentStaleSequenceRejections;
                            timestampRejections = staleAllowance.DevelopmentTimestampRejections;
                        }
                        // Needs the last approved damage within 0.001 of the expected value. It
                        // also needs exactly one accepted rewound hit, four rejected requests, one
                        // each of duplicate, reordered, stale-sequence and timestamp rejections, a
                        // last rejection of "TIMESTAMP_OUT_OF_WINDOW", two dash authorizations and
                        // one dash cooldown rejection.
                        timedCombatAccepted = Mathf.Abs(timedObservedHealth - timedFollower) < 0.001f &&
                                              allowedAcceptances == 1 && allowedRejections == 4 &&
                                              staleRejections == 1 && replayRejections == 1 &&
                                              staleSequenceRejections == 1 &&
                                              timestampRejections == 1 &&
                                              staleOutcome == "TIMESTAMP_OUT_OF_WINDOW" &&
                                              timedDashAuthorizations == 2 && timedDashCooldownRejections == 1;
                    }
                    if (!timedCombatAccepted) yield return null;
                }

                // Triple boons must be present both in the snapshot taken before host takeover and
                // in the live expedition state, where a missing state yields 0. The presentation
                // count must also match the baseline taken earlier.
                migratedPartyBoonContractPassed =
                    HasTripleSpecialistPartyBoons(snapshot.SpecialistPartyBoonCode) &&
                    HasTripleSpecialistPartyBoons(NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0U) &&
                    restoredSpecialistCount == expectedRestoredParticipants &&
                    restoredMaxHealth == expectedRestoredParticipants &&
                    restoredCombatValues == expectedRestoredParticipants &&
                    restoredAuras == expectedRestoredParticipants &&
                    timedCombatAccepted && migratedPartyBoonHudObserved &&
                    migratedPartyBoonUi.PartyBoonHudVitalLabel.Contains("×3") &&
                    migratedPartyBoonUi.PartyBoonHudRiftLabel.Contains("×3") &&
                    migratedPartyBoonUi.PartyBoonHudWindLabel.Contains("×3") &&
                    migratedHealthReconcileChanges == 0 &&
                    Mathf.Abs(migratedHealthValueTotal - migratedHealthAddressTotal) < 0.01f &&
                    SpecialistRelicBoonPresentation.Presentations == specialistPresentations;
                Debug.Log("[MigrationPartyBoonSuccessorSmoke] snapshot=0x" +
                          snapshot.SpecialistPartyBoonCode.ToString("X8") + " ledger=0x" +
                          (NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0U).ToString("X8") +
                          " builds=" + restoredSpecialistCount + "/" + expectedRestoredParticipants +
                          " health=" + restoredMaxHealth + "/" + expectedRestoredParticipants +
                          " auras=" + restoredAuras + "/" + expectedRestoredParticipants +
                          " combat=" + restoredCombatValues + "/" + expectedRestoredParticipants +
                          "/role:" + timedRole + "/" + timedKind +
                          "/damage:" + timedObservedHealth.ToString("0.000") + "/" + timedFollower.ToString("0.000") +
                          "/hits:" + allowedAcceptances + "/1/rejections:" + allowedRejections + "/4/duplicate:" +
                          staleRejections + "/reordered:" + replayRejections + "/stale:" +
                          staleSequenceRejections +
                          "/timestamp:" + timestampRejections +
                          "/" + staleOutcome + "/dash:" + timedDashAuthorizations + "/2/reject:" +
                          timedDashCooldownRejections + "/1 hud=" +
                          (migratedPartyBoonUi?.PartyBoonHudObservedMask ?? 0) + "/" +
                          migratedPartyBoonUi?.PartyBoonHudVitalLabel + "/" +
                          migratedPartyBoonUi?.PartyBoonHudRiftLabel + "/" +
                          migratedPartyBoonUi?.PartyBoonHudWindLabel +
                          "/match:" + migratedPartyBoonUi?.PartyBoonHudLocalBuildMatchObserved +
                          " reconcile=" + migratedHealthReconcileChanges +
                          "/healthDelta:" + (migratedHealthValueTotal - migratedHealthAddressTotal).ToString("0.000") +
                          "/replay:" + (SpecialistRelicBoonPresentation.Presentations - specialistPresentations) +
                          " passed=" + migratedPartyBoonContractPassed);
            }

            bool lateResultMigrationPassed = !expectLateResult;
            if (expectLateResult)
            {
                // The late-result check reads state as it stands after the waits above, and it
                // requires that no rematch has started yet.
                CoopNetworkPlayer latecomerSuccessor = FindPlayerByUserId("migration-follower");
                AscentRuntimeUi lateResultUi = FindFirstObjectByType<AscentRuntimeUi>();
                // Needs zero rematch starts, the follower flagged as a late result return with
                // LateReturn participant state, and exactly one member in the UI's late-return
                // stage.
                lateResultMigrationPassed = RematchStarts == 0 && latecomerSuccessor != null &&
                                            latecomerSuccessor.IsLateResultReturn &&
                                            GetRematchParticipantState("migration-follower") ==
                                                RematchParticipantState.LateReturn &&
                                            lateResultUi != null &&
                                            lateResultUi.ResultLateReturnStageMembers == 1;
                Debug.Log("[LateResultMigrationSuccessorSmoke] restored=" +
                          (latecomerSuccessor?.RestoreRevision ?? 0) + " locked=" +
                          (latecomerSuccessor?.IsLateResultReturn ?? false) + " state=" +
                          GetRematchParticipantState("migration-follower") + " stage=" +
                          (lateResultUi?.ResultLateReturnStageMembers ?? 0) + " starts=" +
                          RematchStarts + " passed=" + lateResultMigrationPassed);
                latecomerSuccessor = null;
                lateResultUi = null;
            }

            bool expectBleedout = MigrationBleedoutSmoke();
            bool bleedoutPassed = !expectBleedout;
            float bleedoutRemaining = 0f;
            float bleedoutProgress = 0f;
            if (expectBleedout)
            {
                // A missing local player yields zero remaining time and zero progress, and both
                // fail the range checks below.
                CoopNetworkPlayer bleedoutPlayer = FindLocalNetworkPlayer();
                bleedoutRemaining = bleedoutPlayer?.DownedTimeRemaining ?? 0f;
                bleedoutProgress = bleedoutPlayer?.ReviveProgress ?? 0f;
                var bleedoutHero = rematchWorld?.Player;
                // Passes only when the player has been restored at least once and is downed with
                // more than 4 and less than 7.7 seconds of downed time left and revive progress
                // above 0.25. The hero must be downed too, with a timer within 0.12 s of the
                // player's.
                bleedoutPassed = bleedoutPlayer != null && bleedoutPlayer.RestoreRevision > 0 &&
                                 bleedoutPlayer.IsDowned && bleedoutRemaining > 4f &&
                                 bleedoutRemaining < 7.7f && bleedoutProgress > 0.25f &&
                                 bleedoutHero != null && bleedoutHero.IsDowned &&
                                 Mathf.Abs(bleedoutHero.DownedTimeRemaining - bleedoutRemaining) < 0.12f;
                Debug.Log("[MigrationBleedoutSuccessorSmoke] restore=" +
                          (bleedoutPlayer?.RestoreRevision ?? 0) + " remaining=" +
                          bleedoutRemaining.ToString("F2") + "s progress=" +
                          bleedoutProgress.ToString("F2") + " heroDowned=" +
                          (bleedoutHero?.IsDowned ?? false) + " restored=" + bleedoutPassed);
            }

            bool partyDefeatExpiryPassed = !expectPartyDefeat;
            if (expectPartyDefeat)
            {
                // Waits up to 8 s for the captured world to report the run is over.
                float partyDefeatExpiryDeadline = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < partyDefeatExpiryDeadline &&
                       (rematchWorld == null || !rematchWorld.IsRunOver))
                    yield return null;
                NetworkPartyDefeatState partyDefeatState =
                    NetworkExpeditionState.Active?.PartyDefeatState ?? default(NetworkPartyDefeatState);
                // Needs the exact run-end reason string, an Expired phase, one party-defeat
                // confirmation, and a sequence one higher than in the wait check, so 2 in the wait
                // check requires 3 here.
                partyDefeatExpiryPassed = rematchWorld != null && rematchWorld.IsRunOver &&
                                          rematchWorld.RunEndReason == "IXDETRA PARTY DEFEATED" &&
                                          partyDefeatState.Phase == NetworkPartyDefeatPhase.Expired &&
                                          partyDefeatState.Sequence == partyDefeatSequence + 1 &&
                                          NetworkPartyDefeatConfirmations == 1;
                Debug.Log("[PartyDefeatMigrationSuccessorExpirySmoke] phase=" + partyDefeatState.Phase +
                          " sequence=" + partyDefeatSequence + "->" + partyDefeatState.Sequence +
                          " confirmations=" + NetworkPartyDefeatConfirmations +
                          " reason=" + rematchWorld?.RunEndReason +
                          " passed=" + partyDefeatExpiryPassed);
                if (partyDefeatExpiryPassed)
                    yield return new WaitForSecondsRealtime(0.75f);
            }

            bool rematchRestartPassed = !expectRematchStart;
            if (expectRematchStart)
            {
                // Waits up to 4 s for the completed run to restart. A null world ends the wait at
                // once, and the check then fails.
                float rematchRestartDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < rematchRestartDeadline &&
                       rematchWorld != null && rematchWorld.IsRunComplete)
                    yield return null;
                // Passes only when the world is running again with the Ascendant difficulty and
                // seed 919191, after exactly one rematch start.
                rematchRestartPassed = rematchWorld != null && !rematchWorld.IsRunOver &&
                                       !rematchWorld.IsRunComplete &&
                                       rematchWorld.DifficultyId == ExpeditionDifficultyId.Ascendant &&
                                       rematchWorld.RunSeed == 919191 && RematchStarts == 1;
            }
            // Outside the rematch variant, the running world must match the last snapshot's wave,
            // room type, difficulty and seed. The enums are cast to int because the snapshot
            // stores these as integers.
            bool secondRematchPassed = expectRematchStart ||
                                       (rematchWorld != null && !rematchWorld.IsRunOver && !rematchWorld.IsRunComplete &&
                                       rematchWorld.Wave == snapshot.Wave && (int)rematchWorld.CurrentRoom.Type == snapshot.Room &&
                                       (int)rematchWorld.DifficultyId == snapshot.Difficulty && rematchWorld.RunSeed == snapshot.Seed);
            if (!expectRematchStart && MigrationUnexpectedHostLossSmoke())
                UnityEngine.Debug.Log(
                    "[UnexpectedCombatSuccessorSmoke] wave=" + rematchWorld?.Wave +
                    "/" + snapshot.Wave + " room=" +
                    (rematchWorld != null ? (int)rematchWorld.CurrentRoom.Type : 0) +
                    "/" + snapshot.Room + " seed=" + rematchWorld?.RunSeed + "/" +
                    snapshot.Seed + " restored=" + secondRematchPassed);
            // The comparison is `== false` on a nullable result, so a missing follower gives null
            // and fails. The follower must exist and be explicitly unlocked.
            bool lateResultUnlocked = !expectLateResult ||
                                      (rematchRestartPassed &&
                                       FindPlayerByUserId("migration-follower")?.IsLateResultReturn == false);
            if (expectLateResult)
                Debug.Log("[LateResultMigrationRematchSmoke] starts=" + RematchStarts + " unlocked=" +
                          lateResultUnlocked + " passed=" + (lateResultMigrationPassed && lateResultUnlocked));
            if (expectRematchStart && rematchRestartPassed)
                yield return new WaitForSecondsRealtime(0.75f);

            if (MigrationUnexpectedHostLossSmoke())
            {
                // Gives the recovery transition up to 2 s to reach Complete or Failed, then waits
                // one more frame before the UI and feedback counters are read.
                float recoveryStageDeadline = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < recoveryStageDeadline &&
                       recoveryTransitionStage != HostRecoveryTransitionStage.Complete &&
                       recoveryTransitionStage != HostRecoveryTransitionStage.Failed)
                    yield return null;
                yield return null;
            }

            AscentRuntimeUi recoveryTransitionUi = FindFirstObjectByType<AscentRuntimeUi>();
            // This mask is shared by the UI, audio, camera and visual-capture checks. Each one
            // needs every bit of the mask set, and extra bits are allowed.
            const int RecoveryTransitionStageMask = 106;
            // The audio and camera feedback must each report exactly four recovery signals, in
            // addition to covering the mask.
            bool recoveryAudioVisualComplete =
                CombatFeedback.RecoveryTransitionSignalsPlayed == 4 &&
                CombatCameraFeedback.RecoveryTransitionSequence == 4 &&
                (CombatFeedback.RecoveryTransitionSignalStageMask &
                 RecoveryTransitionStageMask) == RecoveryTransitionStageMask &&
                (CombatCameraFeedback.RecoveryTransitionStageMask &
                 RecoveryTransitionStageMask) == RecoveryTransitionStageMask;
            // This is required only in the unexpected-host-loss scenario. It needs the UI to have
            // seen the combat input lock and the camera fade, to cover the mask, and to pass the
            // audio and camera check.
            bool recoveryTransitionPassed = !MigrationUnexpectedHostLossSmoke() ||
                ((recoveryTransitionUi != null &&
                  recoveryTransitionUi.RecoveryCombatInputLockObserved &&
                  recoveryTransitionUi.RecoveryCameraFadeObserved &&
                  (recoveryTransitionUi.RecoveryTransitionObservedStageMask &
                   RecoveryTransitionStageMask) == RecoveryTransitionStageMask) &&
                 recoveryAudioVisualComplete);
            if (MigrationUnexpectedHostLossSmoke())
                UnityEngine.Debug.Log("[HostRecoverySuccessorUiSmoke] stages=0x" +
                                      (recoveryTransitionUi?.RecoveryTransitionObservedStageMask
                                           ?? 0).ToString("X") +
                                      " audio=0x" + CombatFeedback.RecoveryTransitionSignalStageMask
                                           .ToString("X") + "/" +
                                      CombatFeedback.RecoveryTransitionSignalsPlayed +
                                      " camera=0x" +
                                      CombatCameraFeedback.RecoveryTransitionStageMask.ToString("X") +
                                      "/" + CombatCameraFeedback.RecoveryTransitionSequence +
                                      " required=0x" +
                                      RecoveryTransitionStageMask.ToString("X") + " presentations=" +
                                      (recoveryTransitionUi?.RecoveryTransitionPresentations ?? 0) +
                                      " inputLock=" +
                                      (recoveryTransitionUi?.RecoveryCombatInputLockObserved
                                           ?? false) +
                                      " fade=" +
                                      (recoveryTransitionUi?.RecoveryCameraFadeObserved
                                           ?? false) +
                                      " passed=" + recoveryTransitionPassed);

            bool bossRuneSuccessorPassed = !MigrationBossRuneSmoke();
            if (MigrationBossRuneSmoke())
            {
                NetworkEnemyAgent timedWeakActor = null;
                float resolutionDeadline = Time.realtimeSinceStartup + 5f;
                // Searches for up to 5 s for a spawned, server-side boss whose independent rune
                // lifecycle for MigrationBossRuneVolleySequence inspects successfully. The first
                // match wins.
                while (Time.realtimeSinceStartup < resolutionDeadline && timedWeakActor == null)
                {
                    NetworkEnemyAgent[] enemies = FindObjectsByType<NetworkEnemyAgent>(
                        FindObjectsSortMode.None);
                    for (int index = 0; index < enemies.Length; index++)
                    {
                        NetworkEnemyAgent candidate = enemies[index];
                        if (candidate == null || !candidate.IsSpawned || !candidate.IsServer ||
                            !candidate.IsBossEnemy ||
                            !candidate.DevelopmentInspectIndependentRuneLifecycle(
                                MigrationBossRuneVolleySequence, out _, out _,
                                out _, out _, out _)) continue;
                        timedWeakActor = candidate;
                        break;
                    }
                    if (timedWeakActor == null) yield return null;
                }

                int independentResolved = 0;
                int independentHits = 0;
                int independentDodges = 0;
                int independentExpirations = 0;
                int independentSlotMask = 0;
                // Runs the inspection again on the match to collect its resolved, hit, dodge and
                // expiration counts and slot mask for the log. The verdict is whatever this second
                // call returns.
                bossRuneSuccessorPassed = timedWeakActor != null &&
                    timedWeakActor.DevelopmentInspectIndependentRuneLifecycle(
                        MigrationBossRuneVolleySequence, out independentResolved,
                        out independentHits, out independentDodges, out independentExpirations,
                        out independentSlotMask);
                UnityEngine.Debug.Log("[MigrationBossRuneSuccessorSmoke] resolved=" +
                                      independentResolved + " hits=" + independentHits +
                                      " dodges=" + independentDodges + " expirations=" +
                                      independentExpirations + " slots=0x" +
                                      independentSlotMask.ToString("X") + " passed=" +
                                      bossRuneSuccessorPassed);
                if (bossRuneSuccessorPassed)
                    yield return new WaitForSecondsRealtime(0.6f);
                timedWeakActor = null;
            }

            if (expectReplacementRoster)
            {
                // Waits up to 3 s for the replacement player to report a restore revision above
                // zero. A missing player reads as 0.
                float replacementRestoreDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < replacementRestoreDeadline
                       && (FindPlayerByUserId("migration-replacement")?.RestoreRevision ?? 0) <= 0)
                    yield return null;

                // The live roster must equal exactly the client and the replacement. The follower
                // and the former host must both be absent, and the earlier three-member plan check
                // is carried forward with AND.
                NetworkMigrationRosterIdentity activeRoster = NetworkMigrationRosterIdentity.CaptureActivePlayers();
                NetworkMigrationRosterIdentity expectedActiveRoster =
                    NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-client", "migration-replacement" });
                CoopNetworkPlayer restoredReplacement = FindPlayerByUserId("migration-replacement");
                replacementRosterPassed = replacementRosterPassed &&
                                          restoredReplacement != null &&
                                          restoredReplacement.RestoreRevision > 0 &&
                                          FindPlayerByUserId("migration-follower") == null &&
                                          FindPlayerByUserId("migration-host") == null &&
                                          activeRoster.Equals(expectedActiveRoster);
                Debug.Log("[HostRecoveryRosterReplacementSuccessorSmoke] plan=" +
                          recoveryIdentity + "/" + expectedReplacementRoster + " active=" +
                          activeRoster + "/" + expectedActiveRoster +
                          " replacementRevision=" + (restoredReplacement?.RestoreRevision ?? 0) +
                          " departedOld=" + (FindPlayerByUserId("migration-follower") == null) +
                          " departedHost=" + (FindPlayerByUserId("migration-host") == null) +
                          " passed=" + replacementRosterPassed);
                activeRoster = default;
                expectedActiveRoster = default;
                restoredReplacement = null;
            }

            // The visual verification coroutine runs to completion before the flags it fills are
            // read below.
            if (RecoveryVisualCaptureEnabled())
                yield return VerifyRecoveredVisualControl();

            // This is required only when visual capture is enabled. The capture mask must cover
            // every bit of the shared stage mask.
            bool visualEvidencePassed = !RecoveryVisualCaptureEnabled() ||
                                        (recoveryVisualControlPassed &&
                                         recoveryVisualCompleteMessagePassed &&
                                         recoveryVisualProgressMeshPassed &&
                                         recoveryVisualPresentationPassed &&
                                         (recoveryVisualCaptureMask &
                                          RecoveryTransitionStageMask) == RecoveryTransitionStageMask);
            // Every scenario verdict is combined with AND. On top of them, this client must have
            // been the successor, the roster must hold at least 2 members, the snapshot revision
            // must be above 0, and the client must be host at this point.
            bool passed = successor && roster >= 2 && revision > 0 && IsHost &&
                          participantsSettled && reconnectsSettled && replacementRosterPassed &&
                          migratedPartyBoonContractPassed && expectImmediateRematch &&
                          expectImmediateRegularRestart && rematchGraceUiReady &&
                          migratedRematchUnlocked && lateResultMigrationPassed &&
                          rematchRestartPassed && secondRematchPassed && lateResultUnlocked &&
                          bleedoutPassed && partyDefeatWaitPassed && partyDefeatExpiryPassed &&
                          recoveryTransitionPassed && bossCombatPassed && bossRuneSuccessorPassed &&
                          visualEvidencePassed && expectedRegularRestartReady &&
                          regularRestartLauncherPassed;
            Debug.Log(passed
                ? "Network migration client smoke passed: elected successor restored the room and became host."
                : "Network migration client smoke failed: successor=" + successor +
                  ", roster=" + roster + ", revision=" + revision + ", host=" + IsHost + ".");
            // The flag is set before Shutdown, so it is already in place when the shutdown
            // disconnect happens.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            // One frame is yielded after Shutdown before quitting. The exit code is 0 on pass and
            // 9 on failure.
            Application.Quit(passed ? 0 : 9);
        }
    }
}
