/*
 * These coroutines drive a networked client through scripted checks and then exit the application
 * with a status code: 0 on success, or a nonzero code chosen per check on failure. Each one points
 * the client at SmokeClientAddress and starts it. It then polls once per frame against real-time
 * deadlines until a condition holds, folds what it observed into a pass flag, and logs one tagged
 * summary line. Finally it raises suppressDisconnectRecovery, shuts the manager down and quits one
 * frame later. An expired deadline never aborts a check; control falls through and the final
 * verdict fails instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Revive presentation check. It waits for the local player object and its first downed
        /// presentation, then picks another spawned player as the revive source. It watches that
        /// player's visual start and release a revive channel with hand IK, then replays the local
        /// downed presentation three times and judges the resulting sequence and stale-rejection
        /// counters.
        /// </summary>
        private IEnumerator SmokeRevivePresentationClientOrDisableMenu()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            var joinDeadline = Time.realtimeSinceStartup + 12f;
            CoopNetworkPlayer clientRemotePlayer = null;
            // The player lookup is inside the condition, so it is repeated every frame while
            // IsClient holds. If the 12 s deadline expires first, clientRemotePlayer stays null
            // and every later wait on it is skipped.
            while (Time.realtimeSinceStartup < joinDeadline &&
                   (!IsClient || (clientRemotePlayer = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>()) == null))
            {
                yield return null;
            }

            // The first downed presentation shows up as LastDownedPresentationSequence reaching 1.
            var downedDeadline = Time.realtimeSinceStartup + 5f;
            while (clientRemotePlayer != null && Time.realtimeSinceStartup < downedDeadline &&
                   clientRemotePlayer.LastDownedPresentationSequence < 1)
            {
                yield return null;
            }

            CoopNetworkPlayer source = null;
            var sourceDeadline = Time.realtimeSinceStartup + 2f;
            // A frame is yielded only when no source was found, so a source found on the first
            // pass costs no frames.
            while (source == null && Time.realtimeSinceStartup < sourceDeadline)
            {
                foreach (var active in CoopNetworkPlayer.ActivePlayers)
                {
                    // The first spawned player this client does not own is taken; which one wins
                    // depends on the enumeration order of ActivePlayers.
                    if (active != null && active.IsSpawned && !active.IsOwner)
                    {
                        source = active;
                        break;
                    }
                }

                if (source == null) yield return null;
            }

            var visualDeadline = Time.realtimeSinceStartup + 3f;
            while (source != null && Time.realtimeSinceStartup < visualDeadline &&
                   source.DevelopmentCharacterVisual?.ReviveChannelActive != true)
            {
                yield return null;
            }

            // When there is no source or visual, the hand IK and release waits below are skipped
            // and channelApplied and channelEnded come out false.
            var sourceVisual = source?.DevelopmentCharacterVisual;
            var correctionDeadline = Time.realtimeSinceStartup + 1f;
            while (sourceVisual != null && Time.realtimeSinceStartup < correctionDeadline &&
                   sourceVisual.ReviveHandIkApplications < 1)
            {
                yield return null;
            }

            // One bit per role id: for example, RoleId 2 gives mask 1 << 2 = 4, and the hand IK
            // role mask must contain that bit.
            var roleMask = source == null ? 0 : 1 << (int)source.RoleId;
            // The channel counts as applied only if all of these hold: it targets this client's
            // own network object, exactly one channel started, at least one VFX pulse fired, hand
            // IK was ready and applied, the source's role bit is set, and the largest hand reach
            // was at most 0.83.
            var channelApplied = source != null &&
                                 source.RevivePresentationTargetId == clientRemotePlayer?.NetworkObjectId &&
                                 sourceVisual?.ReviveChannelsStarted == 1 &&
                                 sourceVisual.ReviveChannelVfxPulses > 0 &&
                                 sourceVisual.ReviveHandIkReady &&
                                 sourceVisual.ReviveHandIkApplications > 0 &&
                                 (sourceVisual.ReviveHandIkRoleMask & roleMask) != 0 &&
                                 sourceVisual.MaximumReviveHandIkReach <= 0.83f;

            // The wait ends once the channel is inactive and at least one hand IK release has been
            // counted.
            var releaseDeadline = Time.realtimeSinceStartup + 3f;
            while (sourceVisual != null && Time.realtimeSinceStartup < releaseDeadline &&
                   (sourceVisual.ReviveChannelActive || sourceVisual.ReviveHandIkReleases < 1))
            {
                yield return null;
            }

            // Exactly one channel end and exactly one release are required; a second of either
            // fails the check.
            var channelEnded = sourceVisual?.ReviveChannelsEnded == 1 && sourceVisual.ReviveHandIkReleases == 1;
            // Both replays are sent before sequence 2 is acknowledged. The verdict further down
            // expects the stale rejection counter to reach exactly 3 after the third replay.
            clientRemotePlayer?.DevelopmentReplayCurrentDownedPresentation();
            clientRemotePlayer?.DevelopmentReplayCurrentDownedPresentation();

            var acknowledgementDeadline = Time.realtimeSinceStartup + 5f;
            while (clientRemotePlayer != null && Time.realtimeSinceStartup < acknowledgementDeadline &&
                   clientRemotePlayer.LastDownedPresentationSequence < 2)
            {
                yield return null;
            }

            // Replaying an already-applied downed sequence after acknowledgement must be rejected as stale
            // and must leave the local hero restored.
            clientRemotePlayer?.DevelopmentReplayCurrentDownedPresentation();
            var ascentGame = FindFirstObjectByType<AscentGame>();
            var heroRestored = clientRemotePlayer != null && channelApplied && channelEnded &&
                               clientRemotePlayer.LastDownedPresentationSequence == 2 &&
                               clientRemotePlayer.StaleDownedPresentationsRejected == 3 &&
                               ascentGame?.Player != null && !ascentGame.Player.IsDowned;
            // The hand IK target error is logged for diagnosis only and is not part of the
            // verdict.
            Debug.Log($"[NetworkDownedPresentationClientSmoke] channel={channelApplied}/{channelEnded} pulses={sourceVisual?.ReviveChannelVfxPulses ?? -1} handIk={sourceVisual?.ReviveHandIkApplications ?? -1}/{sourceVisual?.ReviveHandIkReleases ?? -1} roleMask={sourceVisual?.ReviveHandIkRoleMask ?? 0} reach={sourceVisual?.MaximumReviveHandIkReach ?? -1f:F3} error={sourceVisual?.MaximumReviveHandIkTargetError ?? -1f:F3} sequence={clientRemotePlayer?.LastDownedPresentationSequence ?? -1} stale={clientRemotePlayer?.StaleDownedPresentationsRejected ?? -1} heroDowned={ascentGame?.Player?.IsDowned} passed={heroRestored}");

            // The client stays connected for 0.65 s of real time after the verdict before it shuts
            // down.
            yield return new WaitForSecondsRealtime(0.65f);
            if (IsRunning)
            {
                // The flag is raised before Shutdown so the launcher's disconnect handling sees it
                // during this deliberate shutdown.
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }

            yield return null;
            // Exit code 58 is also used by the late-return variant of the late result check.
            Application.Quit(heroRestored ? 0 : 58);
        }

        /// <summary>
        /// Late result check. With returningLate set, the client joins the three-player session,
        /// leaves and stays away for 7.2 s, then rejoins. Either way it must then see a
        /// party-defeat result that shows one late-return member, mark itself rematch-ready, and
        /// see the rematch start with the late-return state cleared.
        /// </summary>
        private IEnumerator SmokeLateResultClientOrDisableMenu(bool returningLate)
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            var joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3) yield return null;
            // Joining means exactly three connected players and a local network player object.
            var joined = ConnectedPlayers == 3 && FindLocalNetworkPlayer() != null;
            if (returningLate && joined)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                // The flag covers only the deliberate gap and is lowered again before the
                // reconnect.
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown();
                yield return null;
                // It waits up to 3 s for the manager to stop running before the absence period
                // starts.
                var shutdownDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < shutdownDeadline && IsRunning) yield return null;
                yield return new WaitForSecondsRealtime(7.2f);
                suppressDisconnectRecovery = false;
                SetClientAddress(SmokeClientAddress());
                StartClient();
            }

            // The result wait breaks once the run is over and the player with user id
            // "late-result-client" is flagged as a late return. The UI must also report exactly
            // one late-return stage member.
            var resultDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            var ascentGame = FindFirstObjectByType<AscentGame>();
            CoopNetworkPlayer restoredPlayer = null;
            while (Time.realtimeSinceStartup < resultDeadline)
            {
                if (ascentGame == null) ascentGame = FindFirstObjectByType<AscentGame>();
                restoredPlayer = FindPlayerByUserId("late-result-client");
                if (ascentGame != null && ascentGame.IsRunOver && restoredPlayer != null && restoredPlayer.IsLateResultReturn &&
                    FindFirstObjectByType<AscentRuntimeUi>()?.ResultLateReturnStageMembers == 1) break;
                yield return null;
            }
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            // The end reason must match this literal exactly.
            var finished = ascentGame != null && ascentGame.IsRunOver && ascentGame.RunEndReason == "IXDETRA PARTY DEFEATED";
            var localRestore = FindLocalNetworkPlayer();
            // The local restore conditions apply only to the returning variant: a positive restore
            // revision, the late-return flag set, and the player not downed.
            var localLateRestore = !returningLate || (localRestore != null && localRestore.RestoreRevision > 0 && localRestore.IsLateResultReturn && !localRestore.IsDowned);
            var passed = joined && finished && restoredPlayer != null && restoredPlayer.IsLateResultReturn &&
                         ui != null && ui.ResultLateReturnStageMembers == 1 && ui.ResultPartySessionReady && localLateRestore;
            Debug.Log($"[NetworkLateResultClientSmoke] returning={returningLate} joined={joined} result={finished} late={restoredPlayer?.IsLateResultReturn ?? false} localRestore={localRestore?.RestoreRevision ?? 0} localLocked={localRestore?.IsLateResultReturn ?? false} ui={ui?.ResultLateReturnStageMembers ?? 0} partyReady={ui?.ResultPartySessionReady ?? false} reason={ascentGame?.RunEndReason} passed={passed}");
            // Rematch readiness is sent only on a pass; after a failure the rematch wait below
            // runs until its 8 s deadline.
            if (passed) SetLocalRematchReady(true);

            // It waits up to 8 s for the game to leave both the run-over and run-complete states.
            var preservedDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < preservedDeadline && ascentGame != null && (ascentGame.IsRunOver || ascentGame.IsRunComplete)) yield return null;
            localRestore = FindLocalNetworkPlayer();
            var restoredPlayerAfter = FindPlayerByUserId("late-result-client");
            // A rematch counts as clean when the new run is live, health is positive, the build
            // code is 0, and readiness and late-return flags are cleared on both players.
            var rematch = ascentGame != null && !ascentGame.IsRunOver && !ascentGame.IsRunComplete &&
                          localRestore != null && localRestore.Health > 0 && localRestore.BuildCode == 0 &&
                          !localRestore.RematchReady && !localRestore.IsLateResultReturn &&
                          restoredPlayerAfter != null && !restoredPlayerAfter.IsLateResultReturn;
            var smokePassed = passed && rematch;
            Debug.Log($"[NetworkLateResultRematchClientSmoke] returning={returningLate} health={localRestore?.Health ?? -1f:F1} build=0x{localRestore?.BuildCode ?? 0u:X8} ready={localRestore?.RematchReady ?? false} localUnlocked={localRestore?.IsLateResultReturn == false} lateUnlocked={restoredPlayerAfter?.IsLateResultReturn == false} passed={rematch}");
            yield return new WaitForSecondsRealtime(0.75f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }

            yield return null;
            // Both the result phase and the rematch phase must pass; failures exit with 58 or 59
            // depending on the variant.
            Application.Quit(smokePassed ? 0 : (returningLate ? 58 : 59));
        }

        /// <summary>
        /// Party defeat check. It samples the expedition's party-defeat phase every frame until the
        /// run ends, then compares the phases it saw and the highest sequence with the defeat
        /// signals CombatFeedback played. With reconnecting set, it drops out for 1.15 s after
        /// joining and then rejoins.
        /// </summary>
        private IEnumerator SmokePartyDefeatClientOrDisableMenu(bool reconnecting)
        {
            // The baseline makes only signals played during this check count.
            var initialSignalCount = CombatFeedback.PartyDefeatSignalsPlayed;
            var observedWaiting = false;
            var observedHudWarning = false;
            var observedRecovered = false;
            var observedExpired = false;
            var highestSequence = 0;

            SetClientAddress(SmokeClientAddress());
            StartClient();
            var joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3) yield return null;
            var joined = ConnectedPlayers == 3 && FindLocalNetworkPlayer() != null;
            if (reconnecting && joined)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown();
                yield return null;
                var shutdownDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < shutdownDeadline && IsRunning) yield return null;
                yield return new WaitForSecondsRealtime(1.15f);
                suppressDisconnectRecovery = false;
                SetClientAddress(SmokeClientAddress());
                StartClient();
            }

            // Phases are OR-accumulated because each one may hold for only a few frames. The loop
            // ends once the run is over or after 12 s.
            var authorityDeadline = Time.realtimeSinceStartup + 12f;
            var ascentGame = FindFirstObjectByType<AscentGame>();
            while (Time.realtimeSinceStartup < authorityDeadline &&
                   (ascentGame == null || !ascentGame.IsRunOver))
            {
                if (ascentGame == null) ascentGame = FindFirstObjectByType<AscentGame>();
                var expedition = NetworkExpeditionState.Active;
                if (expedition != null)
                {
                    highestSequence = Mathf.Max(highestSequence, expedition.PartyDefeatState.Sequence);
                    observedWaiting |= expedition.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Waiting;
                    observedRecovered |= expedition.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Recovered;
                    observedExpired |= expedition.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Expired;
                }
                observedHudWarning |= FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudDefeatGraceVisible == true;
                yield return null;
            }

            // One more sample is taken after the loop, because the frame that ended the run was
            // never sampled.
            var finalExpedition = NetworkExpeditionState.Active;
            if (finalExpedition != null)
            {
                highestSequence = Mathf.Max(highestSequence, finalExpedition.PartyDefeatState.Sequence);
                observedExpired |= finalExpedition.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Expired;
            }
            var restoredPlayer = FindLocalNetworkPlayer();
            var finished = ascentGame != null && ascentGame.IsRunOver &&
                           ascentGame.RunEndReason == "IXDETRA PARTY DEFEATED";
            // The reconnecting variant does not require the Waiting phase or the HUD warning. Both
            // variants require the highest sequence to be exactly 3.
            var fieldDefeatResult = reconnecting
                ? observedRecovered && observedExpired && highestSequence == 3
                : observedWaiting && observedHudWarning && observedRecovered && observedExpired && highestSequence == 3;
            // One signal is expected per distinct phase seen. For example, Waiting, Recovered and
            // Expired all observed means 1 + 1 + 1 = 3 new signals must have played.
            var newSignalCount = CombatFeedback.PartyDefeatSignalsPlayed - initialSignalCount;
            var observedSignalCount = (observedWaiting ? 1 : 0) +
                                      (observedRecovered ? 1 : 0) +
                                      (observedExpired ? 1 : 0);
            // After a reconnect, the restored local player must carry a positive restore revision
            // and be shown downed.
            var checkpointVisible = !reconnecting || (restoredPlayer != null &&
                                                         restoredPlayer.RestoreRevision > 0 &&
                                                         restoredPlayer.IsDowned);
            var passed = joined && finished && fieldDefeatResult && newSignalCount == observedSignalCount && checkpointVisible;
            Debug.Log($"[NetworkPartyDefeatClientSmoke] reconnecting={reconnecting} joined={joined} waiting={observedWaiting} waitingHud={observedHudWarning} recovered={observedRecovered} expired={observedExpired} sequence={highestSequence} signals={newSignalCount} restored={restoredPlayer?.RestoreRevision ?? 0} downed={restoredPlayer?.IsDowned ?? false} result={finished} reason={ascentGame?.RunEndReason} passed={passed}");

            // Unlike the other checks, this one shuts down right after logging, with no real-time
            // pause.
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }

            yield return null;
            Application.Quit(passed ? 0 : (reconnecting ? 55 : 56));
        }

        /// <summary>
        /// Moonwell check. It picks a hero if the game is still choosing, joins, and waits until
        /// three players are connected and the Moonwell objective is at least 25% attuned. It then
        /// confirms the client mirrors the authoritative progress and the ring's rotation, and
        /// finally waits for the objective to complete. Both waits share one 20 s deadline.
        /// </summary>
        private IEnumerator SmokeMoonwellClientOrDisableMenu()
        {
            // This assigns the launcher's ascentGame field, not a local variable.
            ascentGame ??= FindFirstObjectByType<AscentGame>();
            if (ascentGame?.ChoosingHero == true) ascentGame.SelectHero(SmokeClientRole(), 0f, 0.5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            var joinDeadline = Time.realtimeSinceStartup + 20f;
            // The objective controller is looked up once, before the wait, and is not refreshed
            // afterwards.
            var objective = FindFirstObjectByType<EncounterObjectiveController>();
            while (Time.realtimeSinceStartup < joinDeadline && (ConnectedPlayers < 3 || (ascentGame?.ObjectiveType != EncounterObjectiveType.AttuneMoonwell || ascentGame.ObjectiveProgress < 0.25f))) yield return null;

            // If there is no active expedition state, the default snapshot is used and the
            // objective-type comparison against it decides the result.
            var authoritative = NetworkExpeditionState.Active?.Snapshot ?? default;
            // The ring is found by object name, and its rotation is recorded before the settle
            // frames.
            var ring = GameObject.Find("Moonwell Attunement Zone");
            var ringRotation = ring != null ? ring.transform.rotation : Quaternion.identity;
            var observedProgress = objective?.Progress ?? -1f;

            // Give the ring a few frames to move before judging that the mirror follows it.
            for (var settle = 0; settle < 12; settle++) yield return null;
            // The ring must turn by more than 0.1 degrees across the 12 settle frames.
            var rotatedDuringProof = ring != null && Quaternion.Angle(ringRotation, ring.transform.rotation) > 0.1f;
            // Local progress must be within 0.15 of the authoritative snapshot. For example, 0.30
            // against 0.40 passes with a difference of 0.10, while 0.30 against 0.46 fails.
            var activeMirror = IsClient && !IsHost && ConnectedPlayers == 3 && ascentGame.NetworkReplicaActive &&
                               ring != null && ascentGame.ObjectiveType == EncounterObjectiveType.AttuneMoonwell &&
                               authoritative.ObjectiveType == (int)EncounterObjectiveType.AttuneMoonwell &&
                               observedProgress >= 0.25f && Mathf.Abs(observedProgress - authoritative.ObjectiveProgress) < 0.15f && rotatedDuringProof;

            while (Time.realtimeSinceStartup < joinDeadline && (objective == null || !objective.IsComplete)) yield return null;
            // A tolerance of 0.999 is used rather than exactly 1 for completed progress, on both
            // the local game and the final snapshot.
            var finalAuthoritative = NetworkExpeditionState.Active?.Snapshot ?? default;
            var completed = activeMirror && ascentGame.ObjectiveProgress >= .999f && (objective?.IsComplete ?? false) &&
                            finalAuthoritative.ObjectiveProgress >= .999f;
            Debug.Log($"[NetworkMoonwellClientSmoke] role={SmokeClientRole()} joined={ConnectedPlayers} replica={ascentGame.NetworkReplicaActive} ring={ring != null} rotated={rotatedDuringProof} progress={observedProgress:0.000}->{ascentGame.ObjectiveProgress:0.000}/{finalAuthoritative.ObjectiveProgress:0.000} complete={objective?.IsComplete} passed={completed}");
            // Exit code 79 marks a Moonwell failure.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            Application.Quit(completed ? 0 : 79);
        }
    }
}
