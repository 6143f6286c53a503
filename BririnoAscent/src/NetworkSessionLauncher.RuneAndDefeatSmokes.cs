/*
 * Host-side scripted checks that each start a network session, drive one scenario through
 * development hooks, and wait on player counts, reconnect states and other flags with real-time
 * deadlines. Each check logs one tagged summary line and quits the application with exit code 0 on
 * pass or its own nonzero code on failure. Two checks cover a boss rune projectile volley: one
 * across a client disconnect and reconnect, one across capturing and restoring migration state.
 * Two cover party defeat while a client is away: one where a late client returns to the result
 * lobby and a rematch follows, one covering the grace, recovery and expiry phases. They share the
 * cached ascentGame, the reconnectStates map keyed by user id, the network manager and the
 * suppressDisconnectRecovery flag, and they depend on other clients joining and leaving under
 * fixed user ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using ModelVector3 = UnityEngine.Vector3;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Checks that a four-projectile rune volley keeps each projectile's own lifecycle when its
        /// one client drops and rejoins. One projectile is resolved before the disconnect, two
        /// after the reconnect, and the fourth is left to finish by itself.
        /// </summary>
        System.Collections.IEnumerator RunNetworkRuneReconnectHostSmokeTest()
        {
            // Stores the found game in the field, so later checks reuse it instead of searching
            // the scene again.
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // Picks a hero if the hero choice is still open, then gives the host a very long spawn
            // protection so the scripted boss cannot end the run early.
            if (game != null && game.ChoosingHero)
                game.SelectHero(HeroRoleId.Lumi, 0f, 0.50f);
            if (game != null) game.DevelopmentSetSpawnProtection(999f);
            StartHost();
            // The loop stops waiting as soon as a second player is connected, or when the
            // reconnect grace window runs out.
            var joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 2) yield return null;
            // The enemy is spawned only when the client joined. Otherwise it stays null, every
            // later enemy step is skipped through the null checks, and the check fails.
            var initiallyJoined = ConnectedPlayers >= 2;
            var enemy = initiallyJoined ? SpawnNetworkEnemy(new ModelVector3(0f, 0f, 3f), EnemyArchetype.RiftWarden, true, 0f, EliteModifier.None, 1f) : null;
            // Waits two frames after spawning before reading components and calling development
            // hooks on the new enemy.
            yield return null;
            yield return null;
            var networkEnemy = enemy != null ? enemy.GetComponent<NetworkEnemyAgent>() : null;
            if (enemy != null)
            {
                // Disabling the component stops Unity from calling its update methods, so the boss
                // does not act by itself. It is also made invulnerable and set to boss phase 3.
                enemy.enabled = false;
                enemy.DevelopmentSetInvulnerable();
                enemy.DevelopmentSetBossPhase(3);
            }

            // Holds the spawn sequence of each slot's projectile, so particular projectiles can be
            // resolved later by sequence.
            var sequences = new int[4];
            for (byte slot = 0; slot < 4 && networkEnemy != null; slot++)
            {
                // Spawns four projectiles that share one volley sequence, each 0.75 further along
                // x: slot 0 at -8, slot 1 at -7.25, slot 2 at -6.5 and slot 3 at -5.75.
                networkEnemy.SpawnRuneProjectile(game, new ModelVector3(-8f + slot * 0.75f, 1.2f, -8f),
                    ModelVector3.left, 0f, 1f, 4f, ulong.MaxValue, null, slot,
                    MigrationBossRuneVolleySequence);
                sequences[slot] = networkEnemy.DevelopmentLastRuneProjectileSpawnSequence;
            }
            // Slot 0 is resolved before the disconnect, which leaves three active, as the log line
            // reports.
            networkEnemy?.ResolveRuneProjectile(sequences[0], new ModelVector3(-8f, 1.2f, -8f),
                false, false, ulong.MaxValue, null);
            Debug.Log(string.Format("[NetworkRuneReconnectReady] joined={0} volley={1} active=3 resolvedBeforeDisconnect=1",
                initiallyJoined, MigrationBossRuneVolleySequence));
            // Keeps waiting until both conditions hold: fewer than two players are connected and a
            // saved reconnect state exists for the client. Three seconds is the limit.
            var disconnectDeadline = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < disconnectDeadline &&
                   (ConnectedPlayers >= 2 || !reconnectStates.ContainsKey("rune-reconnect-client"))) yield return null;
            var disconnected = ConnectedPlayers < 2 && reconnectStates.ContainsKey("rune-reconnect-client");

            // A player counts as restored only when two are connected again and the player's
            // RestoreRevision is above zero.
            var reconnectDeadline = Time.realtimeSinceStartup + 6f;
            CoopNetworkPlayer restoredPlayer = null;
            while (Time.realtimeSinceStartup < reconnectDeadline)
            {
                restoredPlayer = FindPlayerByUserId("rune-reconnect-client");
                if (ConnectedPlayers >= 2 && restoredPlayer != null &&
                    restoredPlayer.RestoreRevision > 0)
                {
                    break;
                }
                yield return null;
            }
            var reconnected = ConnectedPlayers >= 2 && restoredPlayer != null &&
                              restoredPlayer.RestoreRevision > 0;
            // Slots 1 and 2 are resolved with different flag pairs only after a confirmed
            // reconnect. Slot 3 is never resolved here.
            if (reconnected && networkEnemy != null)
            {
                networkEnemy.ResolveRuneProjectile(sequences[1], new ModelVector3(-7.25f, 1.2f, -8f),
                    true, false, ulong.MaxValue, null);
                networkEnemy.ResolveRuneProjectile(sequences[2], new ModelVector3(-6.5f, 1.2f, -8f),
                    false, true, ulong.MaxValue, null);
            }
            // Waits until the enemy's last resolution sequence reaches 4, or five seconds pass.
            // The loop ends at once when there is no enemy.
            var resolutionDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < resolutionDeadline && networkEnemy != null &&
                   networkEnemy.LastRuneProjectileResolutionSequence < 4) yield return null;
            // These start at zero because the short-circuit in the next statement can skip the
            // call that fills them. The log then prints zeros.
            int resolved = 0;
            int hits = 0;
            int dodges = 0;
            int expirations = 0;
            int slotMask = 0;
            bool lifecycle = networkEnemy != null && networkEnemy.DevelopmentInspectIndependentRuneLifecycle(
                MigrationBossRuneVolleySequence, out resolved, out hits, out dodges, out expirations, out slotMask);
            // All four stages must hold. The lifecycle inspection alone is not enough.
            var passed = initiallyJoined && disconnected && reconnected && lifecycle;
            Debug.Log(string.Format("[NetworkRuneReconnectHostSmoke] initial={0} disconnected={1} reconnected={2} restore={3} resolved={4} hits={5} dodges={6} expirations={7} slots=0x{8:X} passed={9}",
                initiallyJoined, disconnected, reconnected, restoredPlayer?.RestoreRevision ?? 0, resolved, hits,
                dodges, expirations, slotMask, passed));
            // Waits two real-time seconds after logging, before shutting down.
            yield return new WaitForSecondsRealtime(2f);
            // The flag is raised before Shutdown in every check here, so it is already set when
            // the shutdown disconnects are handled.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            // Exit code 0 means passed. Any failed stage gives the nonzero code.
            Application.Quit(passed ? 0 : 73);
            yield break;
        }

        /// <summary>
        /// Checks that a boss rune volley survives capture, despawn and respawn on a host with no
        /// clients. Two resolved projectiles must stay resolved and two active ones must be
        /// restored.
        /// </summary>
        IEnumerator RunNetworkRuneMigrationStateHostSmokeTest()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null && game.ChoosingHero)
                game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            if (game != null) game.DevelopmentSetSpawnProtection(999f);
            StartHost();
            var hostDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < hostDeadline && (!IsHost || manager.LocalClient?.PlayerObject == null)) yield return null;
            var sourceEnemy = IsHost ? SpawnNetworkEnemy(new ModelVector3(0f, 0f, 3f), EnemyArchetype.RiftWarden, true, 0f, EliteModifier.None, 1f) : null;
            yield return null;
            yield return null;
            var source = sourceEnemy != null ? sourceEnemy.GetComponent<NetworkEnemyAgent>() : null;
            if (sourceEnemy != null)
            {
                sourceEnemy.enabled = false;
                sourceEnemy.DevelopmentSetInvulnerable();
            }
            var sequences = new int[4];
            for (byte slot = 0; slot < 4 && source != null; slot++)
            {
                source.SpawnRuneProjectile(game, new ModelVector3(-8f + slot * 0.75f, 1.2f, -8f),
                    ModelVector3.left, 0f, 1f, 1.5f, ulong.MaxValue, null, slot,
                    MigrationBossRuneVolleySequence);
                sequences[slot] = source.DevelopmentLastRuneProjectileSpawnSequence;
            }
            // Resolves slots 0 and 1 with opposite flag pairs before the capture. Slots 2 and 3
            // stay active, which is why the pass check expects exactly 2 restored.
            source?.ResolveRuneProjectile(sequences[0], new ModelVector3(-8f, 1.2f, -8f),
                true, false, ulong.MaxValue, null);
            source?.ResolveRuneProjectile(sequences[1], new ModelVector3(-7.25f, 1.2f, -8f),
                false, true, ulong.MaxValue, null);
            yield return new WaitForSecondsRealtime(0.2f);
            // When there is no source enemy, the default state is used, so the pass check rests on
            // its Valid value.
            var migration = source?.CaptureBossRuneMigrationState() ?? default(NetworkBossRuneMigrationState);
            var sourceObject = source?.NetworkObject;
            // Despawns the source and destroys every enemy projectile in the scene, so any
            // projectile left afterwards was created by the restore.
            if (sourceObject != null && sourceObject.IsSpawned) sourceObject.Despawn();
            foreach (var projectile in FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None))
                Destroy(projectile.gameObject);
            yield return null;
            yield return new WaitForSecondsRealtime(0.25f);
            // The replacement boss uses the captured position and archetype. The archetype is cast
            // back from its stored value.
            var restoredEnemy = SpawnNetworkEnemy(migration.EnemyPosition, (EnemyArchetype)migration.Archetype, true, 0f, EliteModifier.None, 1f);
            yield return null;
            yield return null;
            var restored = restoredEnemy != null ? restoredEnemy.GetComponent<NetworkEnemyAgent>() : null;
            if (restoredEnemy != null)
            {
                restoredEnemy.enabled = false;
                restoredEnemy.DevelopmentSetInvulnerable();
            }
            // Gives the number of projectiles the restore made active, or 0 when the replacement
            // enemy is missing.
            int activeRestored = restored?.RestoreBossRuneMigrationState(migration, 0.25f) ?? 0;
            var resolutionDeadline = Time.realtimeSinceStartup + 2f;
            // Waits up to two seconds for the restored enemy's resolution sequence to reach 4.
            while (Time.realtimeSinceStartup < resolutionDeadline && restored != null &&
                   restored.LastRuneProjectileResolutionSequence < 4) yield return null;
            int resolved = 0;
            int hits = 0;
            int dodges = 0;
            int expirations = 0;
            int slotMask = 0;
            var lifecycle = restored != null && restored.DevelopmentInspectIndependentRuneLifecycle(
                MigrationBossRuneVolleySequence, out resolved, out hits, out dodges, out expirations, out slotMask);
            // Passes only if the captured state is valid, exactly two projectiles came back
            // active, and the lifecycle inspection succeeds.
            var passed = migration.Valid && activeRestored == 2 && lifecycle;
            Debug.Log(string.Format("[NetworkRuneMigrationStateHostSmoke] valid={0} sequence={1} activeRestored={2}/2 resolved={3} hits={4} dodges={5} expirations={6} slots=0x{7:X} passed={8}",
                migration.Valid, migration.Sequence, activeRestored, resolved, hits, dodges, expirations, slotMask,
                passed));
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            Application.Quit(passed ? 0 : 75);
        }

        /// <summary>
        /// Submits one specialist relic vote per vote round, for up to 58 seconds, and stops once
        /// three votes are resolved.
        /// </summary>
        IEnumerator DevelopmentAutoVoteSpecialistRelics(int expectedPlayers)
        {
            // The sequence is stored only after a successful submission. A rejected submission is
            // therefore tried again next frame, and each round is voted on at most once.
            var submittedSequence = 0;
            var deadline = Time.realtimeSinceStartup + 58f;
            while (Time.realtimeSinceStartup < deadline)
            {
                var expedition = NetworkExpeditionState.Active;
                var vote = expedition != null ? expedition.SpecialistRelicVote : default(NetworkSpecialistRelicVoteState);
                if (expedition != null && vote.Active && vote.Sequence > submittedSequence)
                {
                    // Rotates the choice by vote sequence. With three or more players, sequence 1
                    // gives 1 and sequence 2 gives 2. With fewer players, sequence 1 gives 0 and
                    // sequence 2 gives 1.
                    var choice = expectedPlayers >= 3 ? vote.Sequence % 3 : (vote.Sequence - 1) % 3;
                    if (expedition.SubmitSpecialistRelicVote(choice)) submittedSequence = vote.Sequence;
                }
                if (vote.ResolvedCount >= 3) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// Checks party defeat while one of three players is disconnected and alive. Then checks
        /// that the returning player is held in the result lobby, cannot send combat events,
        /// appears in the roster and UI, and is unlocked by the rematch.
        /// </summary>
        IEnumerator RunNetworkLateResultHostSmokeTest()
        {
            StartHost();
            var joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3) yield return null;
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null) game.DevelopmentEndSpawnProtection();
            // Waits for the client to drop. Both conditions must hold: fewer than three connected
            // and a saved state stored under its user id.
            var disconnectDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < disconnectDeadline &&
                   (ConnectedPlayers >= 3 || !reconnectStates.ContainsKey("late-result-client"))) yield return null;
            NetworkReconnectState saved;
            // The capture counts only with exactly two players left and a saved state that was not
            // downed and still had health.
            bool captured = ConnectedPlayers == 2 && reconnectStates.TryGetValue("late-result-client", out saved) &&
                            !saved.WasDowned && saved.Health > 0f;
            // On the host, each spawned player's local instance reports IsServer, so every
            // connected player is downed with a 12-second bleedout.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.IsServer)
                {
                    player.DevelopmentForceServerDowned();
                    player.DevelopmentSetServerBleedoutRemaining(12f);
                }
            var resultDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < resultDeadline && game != null && !game.IsRunOver) yield return null;
            // Defeat must end the run with the party-defeat reason and exactly one confirmation.
            bool defeated = captured && game != null && game.IsRunOver &&
                            game.RunEndReason == "IXDETRA PARTY DEFEATED" && NetworkPartyDefeatConfirmations == 1;
            var returnDeadline = Time.realtimeSinceStartup + 6f;
            CoopNetworkPlayer latePlayer = null;
            // Waits for the returning client to be spawned, restored and flagged as a late result
            // return.
            while (Time.realtimeSinceStartup < returnDeadline)
            {
                latePlayer = FindPlayerByUserId("late-result-client");
                if (latePlayer != null && latePlayer.IsSpawned && latePlayer.RestoreRevision > 0 &&
                    latePlayer.IsLateResultReturn) break;
                yield return null;
            }
            // Waits 0.35 real-time seconds before probing the returned player.
            yield return new WaitForSecondsRealtime(0.35f);
            string rejection = string.Empty;
            // Passes only if the combat event is refused and the refusal reason is
            // RESULT_LOBBY_ONLY. The reason starts empty, so the log shows nothing when no player
            // was found.
            bool combatRejected = latePlayer != null &&
                                  !latePlayer.TryAuthorizeCombatEvent(NetworkDamageKind.Basic, 991, manager.ServerTime.Time, out _, out rejection) &&
                                  rejection == "RESULT_LOBBY_ONLY";
            var members = game == null ? null : game.GetResultPartyMembers();
            // The result roster must list all three players, with the late client present and not
            // downed.
            bool rosterRestored = members != null && members.Length == 3;
            bool lateMemberFound = false;
            if (members != null)
                foreach (var member in members)
                    if (member.ParticipantId == "late-result-client" && !member.IsDowned)
                    {
                        lateMemberFound = true;
                        break;
                    }
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            // The UI must show exactly one late-return stage member and a ready party session.
            bool lateUi = ui != null && ui.ResultLateReturnStageMembers == 1 && ui.ResultPartySessionReady;
            // Locking also requires exactly one late return in total and the LateReturn rematch
            // state for this client.
            bool lateLocked = latePlayer != null && latePlayer.IsLateResultReturn && !latePlayer.IsDowned &&
                              LateResultReturns == 1 &&
                              GetRematchParticipantState("late-result-client") == RematchParticipantState.LateReturn;
            bool resultPassed = defeated && lateLocked && combatRejected && rosterRestored &&
                                lateMemberFound && lateUi && game.IsRunOver && NetworkPartyDefeatConfirmations == 1;
            Debug.Log(string.Format("[NetworkLateResultHostSmoke] captured={0} defeated={1} restored={2} locked={3} combatRejected={4}/{5} roster={6} member={7} ui={8} confirmations={9} passed={10}",
                captured, defeated, latePlayer?.RestoreRevision ?? 0, lateLocked, combatRejected, rejection,
                members?.Length ?? 0, lateMemberFound, ui?.ResultLateReturnStageMembers ?? 0,
                NetworkPartyDefeatConfirmations, resultPassed));
            // The host marks itself ready only after the result stage passed. Otherwise the wait
            // below runs until a rematch starts some other way or eight seconds pass.
            if (resultPassed) SetLocalRematchReady(true);
            var rematchDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < rematchDeadline && RematchStarts <= 0) yield return null;
            // A player counts as reset when alive, with BuildCode 0 and not marked ready, and as
            // unlocked when no longer a late return. All three must be both.
            int resetPlayers = 0;
            int unlockedPlayers = 0;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned) continue;
                if (player.Health > 0f && player.BuildCode == 0u && !player.RematchReady) resetPlayers++;
                if (!player.IsLateResultReturn) unlockedPlayers++;
            }
            bool rematchPassed = RematchStarts == 1 && game != null && !game.IsRunOver && !game.IsRunComplete &&
                                 resetPlayers == 3 && unlockedPlayers == 3 && latePlayer != null &&
                                 !latePlayer.IsLateResultReturn;
            // Both stages must pass for exit code 0.
            bool passed = resultPassed && rematchPassed;
            Debug.Log(string.Format("[NetworkLateResultRematchHostSmoke] starts={0} reset={1}/3 unlocked={2}/3 lateUnlocked={3} passed={4}",
                RematchStarts, resetPlayers, unlockedPlayers, latePlayer?.IsLateResultReturn == false, rematchPassed));
            yield return new WaitForSecondsRealtime(0.75f);
            // Shuts down only if the session is still running, with the flag raised just before.
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            Application.Quit(passed ? 0 : 57);
        }

        /// <summary>
        /// Checks the party defeat phases in order: waiting with grace while a living client is
        /// away, recovered when it returns, and expired once everyone is downed again. Each phase
        /// must fire exactly one feedback signal.
        /// </summary>
        private System.Collections.IEnumerator RunNetworkPartyDefeatHostSmokeTest()
        {
            // The signal count at the start is a baseline, so every check below compares only
            // signals played during this check.
            var signalsBefore = CombatFeedback.PartyDefeatSignalsPlayed;
            StartHost();
            var joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3) yield return null;
            var game = ascentGame ?? (ascentGame = UnityEngine.Object.FindFirstObjectByType<AscentGame>());
            if (game != null) game.DevelopmentEndSpawnProtection();
            var disconnectDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < disconnectDeadline &&
                   (ConnectedPlayers >= 3 || !reconnectStates.ContainsKey("party-defeat-reconnect"))) yield return null;
            NetworkReconnectState disconnectedState;
            bool disconnectedAliveCaptured = ConnectedPlayers == 2 && reconnectStates.TryGetValue("party-defeat-reconnect", out disconnectedState) &&
                                             !disconnectedState.WasDowned && disconnectedState.Health > 0f;
            // Downs every connected player with an 8-second bleedout while the third client is
            // away.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.IsServer)
                {
                    player.DevelopmentForceServerDowned();
                    player.DevelopmentSetServerBleedoutRemaining(8f);
                }
            yield return new WaitForSecondsRealtime(0.32f);
            var defeatState = NetworkExpeditionState.Active;
            // After 0.32 seconds the defeat must be in the Waiting phase at sequence 1, with more
            // than 5 seconds of grace left and exactly one new signal.
            bool waiting = defeatState != null && defeatState.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Waiting &&
                           defeatState.PartyDefeatState.Sequence == 1 && defeatState.PartyDefeatGraceRemaining > 5f &&
                           CombatFeedback.PartyDefeatSignalsPlayed - signalsBefore == 1 &&
                           CombatFeedback.LastPartyDefeatPhase == NetworkPartyDefeatPhase.Waiting;
            bool waitingHud = FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudDefeatGraceVisible == true;
            // Deferral also needs the grace HUD, a run still going, exactly one deferral and no
            // confirmation yet.
            bool deferred = disconnectedAliveCaptured && waiting && waitingHud &&
                            game != null && !game.IsRunOver && NetworkPartyDefeatDeferrals == 1 &&
                            NetworkPartyDefeatGraceRemaining > 5f && NetworkPartyDefeatConfirmations == 0;
            var reconnectDeadline = Time.realtimeSinceStartup + 5f;
            CoopNetworkPlayer restored = null;
            while (Time.realtimeSinceStartup < reconnectDeadline)
            {
                restored = FindPlayerByUserId("party-defeat-reconnect");
                // Restoration needs all three players connected and the returning player spawned,
                // not downed and with a RestoreRevision above zero.
                if (ConnectedPlayers == 3 && restored != null && restored.IsSpawned && !restored.IsDowned &&
                    restored.RestoreRevision > 0) break;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.12f);
            defeatState = NetworkExpeditionState.Active;
            // Reconnect must move the phase to Recovered at sequence 2, and the signal count must
            // reach two.
            bool recoveredSignal = defeatState != null && defeatState.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Recovered &&
                                   defeatState.PartyDefeatState.Sequence == 2 &&
                                   CombatFeedback.PartyDefeatSignalsPlayed - signalsBefore == 2 &&
                                   CombatFeedback.LastPartyDefeatPhase == NetworkPartyDefeatPhase.Recovered;
            // Recovery must also clear the grace timer to zero or below and count exactly one
            // reconnect recovery.
            bool recovered = restored != null && !restored.IsDowned && !game.IsRunOver && NetworkPartyDefeatReconnectRecoveries == 1 &&
                             NetworkPartyDefeatGraceRemaining <= 0f && recoveredSignal;
            // Downs the restored player again, so that no player is left standing and the defeat
            // can expire.
            if (restored != null) { restored.DevelopmentForceServerDowned(); restored.DevelopmentSetServerBleedoutRemaining(8f); }
            var defeatDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < defeatDeadline && game != null && !game.IsRunOver) yield return null;
            // Waits one more frame after the run ends before reading the expired phase and the
            // HUD.
            yield return null;
            defeatState = NetworkExpeditionState.Active;
            // Expiry must be at sequence 3 with exactly three signals, and the defeat feedback
            // must be visible.
            bool expiredSignal = defeatState != null && defeatState.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Expired &&
                                 defeatState.PartyDefeatState.Sequence == 3 &&
                                 CombatFeedback.PartyDefeatSignalsPlayed - signalsBefore == 3 &&
                                 CombatFeedback.LastPartyDefeatPhase == NetworkPartyDefeatPhase.Expired;
            bool expiredHud = FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudDefeatFeedbackVisible == true;
            bool confirmed = game != null && game.IsRunOver && game.RunEndReason == "IXDETRA PARTY DEFEATED" &&
                             NetworkPartyDefeatConfirmations == 1 && expiredSignal && expiredHud;
            // After a further 0.35 seconds, confirmations and signals are checked again, so a late
            // duplicate still fails the check.
            yield return new WaitForSecondsRealtime(0.35f);
            bool singleConfirmation = NetworkPartyDefeatConfirmations == 1;
            bool exactlyOnce = CombatFeedback.PartyDefeatSignalsPlayed - signalsBefore == 3;
            bool passed = disconnectedAliveCaptured && deferred && recovered && confirmed &&
                          singleConfirmation && exactlyOnce;
            Debug.Log(string.Format("[NetworkPartyDefeatHostSmoke] captured={0} waiting={1} waitingHud={2} deferred={3} grace={4:F2}s recovered={5} expired={6} expiredHud={7} signals={8} deferrals={9} recoveries={10} confirmed={11} confirmations={12} reason={13} passed={14}",
                disconnectedAliveCaptured, waiting, waitingHud, deferred, NetworkPartyDefeatGraceRemaining,
                recovered, expiredSignal, expiredHud, CombatFeedback.PartyDefeatSignalsPlayed - signalsBefore,
                NetworkPartyDefeatDeferrals, NetworkPartyDefeatReconnectRecoveries, confirmed,
                NetworkPartyDefeatConfirmations, game?.RunEndReason, passed));
            yield return new WaitForSecondsRealtime(0.4f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            // Exit code 0 means every phase passed. Any failure gives the nonzero code.
            Application.Quit(passed ? 0 : 54);
        }
    }
}
