/*
 * Coroutines for recovering a networked session after its host is lost, and for returning to the
 * local lobby a frame later. RecoverAsMigratedHost waits out an arbitration delay and the old
 * session's shutdown. It then claims the lobby through the platform's async migration service and
 * restores game state from cached plan, snapshot and roster fields. Next it rebuilds the reconnect
 * and rematch tables and can restore a pending party-defeat wait before calling StartHost. Each of
 * its exit paths clears suppressDisconnectRecovery and migrationRecoveryRoutine.
 * RestoreBossRuneMigration finds the server-side boss and hands it the captured rune state,
 * adjusted for time elapsed since capture.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent {
    public partial class NetworkSessionLauncher : MonoBehaviour {
        /// <summary>
        /// Run on the successor peer; reads cachedMigrationPlan, cachedMigrationSnapshot,
        /// cachedPartyDefeatMigrationState, migrationRoster and localMigrationUserId, so these must
        /// be filled before it starts.
        /// </summary>
        private IEnumerator RecoverAsMigratedHost()
        {
            // These locals are written by the platform callback and polled each frame below,
            // because the callback does not arrive on a fixed frame.
            bool claimFinished = false;
            bool claimSucceeded = false;
            string claimError = string.Empty;
            // Held true for the whole routine; every exit path below sets it back to false.
            suppressDisconnectRecovery = true;
            // Realtime waits are unaffected by Time.timeScale, so a paused or slowed game does not
            // stretch them.
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);

            SetRecoveryTransitionStage(HostRecoveryTransitionStage.BecomingHost);
            sessionNotice = "BECOMING NEW HOST";
            // Polls for up to 4 seconds for the old session to stop running and stop connecting;
            // at the deadline the routine continues regardless.
            float shutdownDeadline = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < shutdownDeadline && (IsRunning || IsConnectionPending))
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.35f);

            // The plan's fields are converted with ToString into the ticket; an invalid ticket
            // takes the same failure path as a platform without the async migration interface.
            PlatformHostMigrationTicket ticket = new PlatformHostMigrationTicket(cachedMigrationPlan.LobbyId.ToString(), cachedMigrationPlan.SuccessorUserId.ToString(), cachedMigrationPlan.ConnectAddress.ToString(), cachedMigrationPlan.TransferToken.ToString(), cachedMigrationPlan.MaximumMembers);
            IPlatformService platformService = PlatformServices.Current;
            IAsyncPlatformHostMigrationService migrationService = platformService as IAsyncPlatformHostMigrationService;
            if (migrationService == null || !ticket.IsValid)
            {
                sessionNotice = "PLATFORM HOST MIGRATION UNAVAILABLE";
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Failed);
                // Finds and caches AscentGame on first use; if none exists the lobby return is
                // skipped, but the flags are still reset.
                AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
                game?.ReturnToLocalLobby(sessionNotice);
                suppressDisconnectRecovery = false;
                migrationRecoveryRoutine = null;
                yield break;
            }

            platformOperationPending = true;
            // The callback only records its outcome; all success handling happens in the coroutine
            // after the polling loop.
            migrationService.CompleteHostMigrationAsync(ticket, (succeeded, lobby, error) =>
            {
                platformOperationPending = false;
                claimSucceeded = succeeded;
                claimError = error;
                claimFinished = true;
            });
            // Claim timeout of 8 seconds; a callback that has not arrived by then counts as
            // failure, and claimError keeps its initial value for FormatPlatformError.
            float claimDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < claimDeadline && !claimFinished)
            {
                yield return null;
            }
            if (!claimFinished || !claimSucceeded)
            {
                sessionNotice = FormatPlatformError(claimError);
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Failed);
                AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
                game?.ReturnToLocalLobby(sessionNotice);
                suppressDisconnectRecovery = false;
                migrationRecoveryRoutine = null;
                yield break;
            }

            // Set as soon as the claim succeeds, before the restore checks below run.
            migrationLobbyClaimed = true;
            bool restoreFailed;
            // The local user's own roster entry is required; without it PrepareHostMigration is
            // never called and the restore counts as failed.
            if (migrationRoster.TryGetValue(localMigrationUserId, out NetworkReconnectState localState))
            {
                AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
                restoreFailed = !game.PrepareHostMigration(cachedMigrationSnapshot, localState);
            }
            else
            {
                restoreFailed = true;
            }
            if (restoreFailed)
            {
                sessionNotice = "HOST MIGRATION RESTORE FAILED";
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Failed);
                ascentGame?.ReturnToLocalLobby(sessionNotice);
                suppressDisconnectRecovery = false;
                migrationRecoveryRoutine = null;
                yield break;
            }

            // Both tables are rebuilt from the roster. Each entry gets a fresh SavedAt, and only
            // members not flagged as former session host are expected for a rematch; for example,
            // 4 members with 1 former host give 3 rematch entries.
            reconnectStates.Clear();
            rematchExpectedRoster.Clear();
            foreach (KeyValuePair<string, NetworkReconnectState> entry in migrationRoster)
            {
                entry.Value.SavedAt = Time.realtimeSinceStartup;
                reconnectStates[entry.Key] = entry.Value;
                if (!entry.Value.WasSessionHost)
                {
                    rematchExpectedRoster[entry.Key] = new RematchRosterIdentity(entry.Value.DisplayName, entry.Value.Role);
                }
            }

            NetworkPartyDefeatMigrationState partyDefeat = cachedPartyDefeatMigrationState;
            // Example: captured at 100s, now 102.5s, GraceRemaining 10 gives 7.5s left; a
            // migration longer than the grace clamps to 0, and a capture time of 0 or less counts
            // as no elapsed time.
            float migrationElapsed = (cachedPartyDefeatMigrationCapturedAt > 0f) ? (Time.realtimeSinceStartup - cachedPartyDefeatMigrationCapturedAt) : 0f;
            float graceRemaining = Mathf.Max(0f, partyDefeat.GraceRemaining - migrationElapsed);
            string rescuerUserId = partyDefeat.RescuerUserId.ToString();
            // Restored only while a defeat wait was active, a rescuer id is present and the build
            // code passes the structural check.
            bool restorePartyDefeat = partyDefeat.Waiting && !string.IsNullOrWhiteSpace(rescuerUserId) && NetworkHeroBuildCodec.IsStructurallyValid(partyDefeat.BuildCode);
            if (restorePartyDefeat)
            {
                // Adds a reconnect entry for the rescuer, replacing any roster entry under the
                // same id. Role is clamped into the catalog's index range (7 with 4 roles becomes
                // 3), and health is raised to at least 1.
                reconnectStates[rescuerUserId] = new NetworkReconnectState
                {
                    DisplayName = partyDefeat.RescuerName.ToString(),
                    Role = (HeroRoleId)Mathf.Clamp(partyDefeat.Role, 0, HeroRoleCatalog.All.Count - 1),
                    Health = Mathf.Max(1f, partyDefeat.Health),
                    BuildCode = partyDefeat.BuildCode,
                    Position = partyDefeat.Position,
                    Rotation = partyDefeat.Rotation,
                    BlessingSelectionToken = partyDefeat.BlessingSelectionToken,
                    PartyReady = partyDefeat.PartyReady,
                    RematchReady = partyDefeat.RematchReady,
                    ServerAttackDodges = partyDefeat.ServerAttackDodges,
                    ResolvedHostileAttackSequence = partyDefeat.ResolvedHostileAttackSequence,
                    ContributionDamage = partyDefeat.ContributionDamage,
                    ContributionDefense = partyDefeat.ContributionDefense,
                    ContributionControl = partyDefeat.ContributionControl,
                    SavedAt = Time.realtimeSinceStartup
                };
                // Stays true until the restore call after StartHost has run.
                partyDefeatMigrationRestorePending = true;
            }

            bool runEnded = cachedMigrationSnapshot.RunOver || cachedMigrationSnapshot.RunComplete;
            if (runEnded)
            {
                // One fewer than the roster, never below 1: 4 members require 3 participants, and
                // 1 member requires 1.
                rematchMinimumParticipants = Mathf.Max(1, migrationRoster.Count - 1);
            }
            SetRecoveryTransitionStage(HostRecoveryTransitionStage.Restoring);
            // The reconnect and rematch tables above are filled before hosting starts.
            StartHost();

            if (restorePartyDefeat)
            {
                // Waits up to 3 seconds for the expedition state and a downed local player to
                // exist; at the deadline the restore proceeds anyway.
                float downedDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < downedDeadline && (NetworkExpeditionState.Active == null || FindLocalNetworkPlayer() == null || !FindLocalNetworkPlayer().IsDowned))
                {
                    yield return null;
                }
                partyDefeatRescuerUserId = rescuerUserId;
                partyDefeatRescuerName = partyDefeat.RescuerName.ToString();
                partyDefeatCandidateSince = -1f;
                // The remaining grace, measured in realtime, becomes a deadline on the
                // unscaledTime clock.
                partyDefeatReconnectGraceUntil = Time.unscaledTime + graceRemaining;
                networkPartyDefeatConfirmed = false;
                // Raises the deferral count to at least 1 and keeps any higher value.
                NetworkPartyDefeatDeferrals = Mathf.Max(1, NetworkPartyDefeatDeferrals);
                // Without an active expedition state this yields false, which is logged as
                // restored=false.
                bool restored = NetworkExpeditionState.Active?.RestoreMigratedPartyDefeatWait(partyDefeat.Sequence, graceRemaining, partyDefeatRescuerName) ?? false;
                partyDefeatMigrationRestorePending = false;
                Debug.Log(string.Format("[PartyDefeatMigrationRestore] rescuer={0} sequence={1}->{2} remaining={3:F2}s restored={4}",
                    partyDefeatRescuerUserId,
                    partyDefeat.Sequence,
                    NetworkExpeditionState.Active?.PartyDefeatState.Sequence ?? 0,
                    graceRemaining,
                    restored));
            }

            // IsHost is checked after StartHost to tell whether hosting actually began.
            if (IsHost && runEnded)
            {
                rematchReconnectGraceDeadline = Time.unscaledTime + RematchReconnectGraceSeconds;
            }
            if (IsHost)
            {
                // Completion is reported only after a second arbitration wait.
                yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
                sessionNotice = "HOST MIGRATION COMPLETE";
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Complete);
            }
            else
            {
                sessionNotice = "HOST MIGRATION START FAILED";
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Failed);
                ascentGame.ReturnToLocalLobby(sessionNotice);
            }
            suppressDisconnectRecovery = false;
            migrationRecoveryRoutine = null;
        }

        /// <summary>
        /// Searches for up to 3 seconds for a spawned, server-side boss whose EnemyAgent has
        /// initialized combat state and whose archetype number equals migration.Archetype; the
        /// first match in a scan wins. If no boss is found, the restore call is skipped and active
        /// logs 0.
        /// </summary>
        private IEnumerator RestoreBossRuneMigration(NetworkBossRuneMigrationState migration, float capturedAt, NetworkMigrationRosterIdentity expectedRoster)
        {
            NetworkEnemyAgent boss = null;
            float searchDeadline = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < searchDeadline && boss == null)
            {
                foreach (NetworkEnemyAgent candidate in FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
                {
                    if (candidate != null && candidate.IsSpawned && candidate.IsServer && candidate.IsBossEnemy
                        && candidate.GetComponent<EnemyAgent>() is EnemyAgent enemy
                        && enemy.AuthoritativeCombatStateInitialized
                        && (int)enemy.Archetype == migration.Archetype)
                    {
                        boss = candidate;
                        break;
                    }
                }
                // The routine yields only when a scan finds nothing, so the scan repeats once per
                // frame.
                if (boss == null)
                {
                    yield return null;
                }
            }

            // A pending fissure with targets waits up to 3.5 seconds for
            // MigratedFissureTargetsAvailable to report the expected players ready.
            if (migration.PendingAction == NetworkEnemyAction.BossFissure && migration.PendingFissurePlan.TargetCount > 0)
            {
                float fissureDeadline = Time.realtimeSinceStartup + 3.5f;
                while (Time.realtimeSinceStartup < fissureDeadline && !MigratedFissureTargetsAvailable(migration, expectedRoster))
                {
                    yield return null;
                }
                // Subtracting 3.5 from the deadline recovers the start time, so the logged seconds
                // are the time actually spent waiting.
                Debug.Log($"[BossFissureRecoveryWait] seconds={Time.realtimeSinceStartup - (fissureDeadline - 3.5f):0.000} expected={expectedRoster} ready={MigratedFissureTargetsAvailable(migration, expectedRoster)}");
            }

            // Elapsed time since capture lets the boss age its rune state; a capture time of 0 or
            // less counts as none elapsed.
            float elapsed = (capturedAt > 0f) ? (Time.realtimeSinceStartup - capturedAt) : 0f;
            int active = boss?.RestoreBossRuneMigrationState(migration, elapsed) ?? 0;
            // In the smoke path the boss is always made invulnerable, and its agent is disabled
            // only when no action was pending.
            if (MigrationBossRuneSmoke() && boss != null)
            {
                EnemyAgent bossAgent = boss.GetComponent<EnemyAgent>();
                if (bossAgent != null)
                {
                    if (migration.PendingAction == NetworkEnemyAction.None)
                    {
                        bossAgent.enabled = false;
                    }
                    bossAgent.DevelopmentSetInvulnerable();
                }
            }
            Debug.Log($"[BossRuneHostMigrationRestore] valid={migration.Valid} sequence={migration.Sequence} elapsed={elapsed:0.000}s active={active} target={boss?.NetworkObjectId ?? 0ul}");
        }

        /// <summary>
        /// Deferred by one frame; unlike ReturnToLocalLobbyNextFrame it also clears
        /// suppressDisconnectRecovery and userLeaving.
        /// </summary>
        private IEnumerator ReturnToLocalLobbyAfterLeave()
        {
            yield return null;
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            game?.ReturnToLocalLobby(sessionNotice);
            suppressDisconnectRecovery = false;
            userLeaving = false;
        }

        /// <summary>
        /// Waits one frame, then returns to the lobby with the current sessionNotice and leaves
        /// every flag unchanged.
        /// </summary>
        private IEnumerator ReturnToLocalLobbyNextFrame()
        {
            yield return null;
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            game?.ReturnToLocalLobby(sessionNotice);
        }
    }
}
