/*
 * Runs paired host and client smoke tests as coroutines in separate processes, covering late
 * joining, reconnection, replication of network-spawned enemies, the moonwell objective and a boss
 * rune volley. Each host test starts a host and stages its state, either before or after the
 * client joins. It then polls with real-time deadlines, checks its conditions and logs a tagged
 * line ending in passed. Every test then shuts the manager down if it is running, with
 * suppressDisconnectRecovery set, and quits with 0 on success or a per-family nonzero code. Client
 * tests connect to SmokeClientAddress, some after a fixed or argument-configured delay so the host
 * has staged first.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Stages the moonwell room and waits up to 20s for three players. Then every 0.2s it pins
        /// each server-side player at (0,0,6.5) until objective progress reaches 1 or 9s pass. A
        /// pass needs all of these: staging, exactly three players, three pins on the last pass,
        /// starting progress under 0.1, a complete AttuneMoonwell objective at 0.99 or more, and
        /// the replicated snapshot agreeing at 0.9 or more.
        /// </summary>
        IEnumerator RunNetworkMoonwellHostSmokeTest()
        {
            // Caches the found AscentGame in ascentGame so later tests in the same run skip the
            // scene search.
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // Comparing with true turns a missing game into false instead of a null result.
            bool staged = game?.DevelopmentStageNetworkMoonwellRoom() == true;
            StartHost();
            float joinDeadline = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3) yield return null;
            // Requires exactly three, so a fourth connection fails the test as surely as a missing
            // one.
            bool joined = IsHost && ConnectedPlayers == 3;
            var objective = FindFirstObjectByType<EncounterObjectiveController>();
            // Uses -1 when there is no game; staged is already false then, so the pass check still
            // fails.
            float startProgress = game?.ObjectiveProgress ?? -1f;
            float deadline = Time.realtimeSinceStartup + 9f;
            int serverPositions = 0;
            while (joined && Time.realtimeSinceStartup < deadline && game.ObjectiveProgress < 1f)
            {
                // Reset on every pass so the final value counts only the last iteration; if the
                // loop never runs, it stays 0 and the test fails.
                serverPositions = 0;
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                {
                    // Only spawned, server-side instances are pinned; stale or client copies in
                    // ActivePlayers are skipped.
                    if (player == null || !player.IsServer || !player.IsSpawned) continue;
                    player.DevelopmentLockServerCombatPosition(new Vector3(0f, 0f, 6.5f));
                    serverPositions++;
                }
                yield return new WaitForSecondsRealtime(0.2f);
            }
            yield return new WaitForSecondsRealtime(0.25f);
            // Falls back to the default snapshot when no NetworkExpeditionState is active.
            var snapshot = NetworkExpeditionState.Active?.Snapshot ?? default;
            bool passed = staged && joined && serverPositions == 3 && startProgress < 0.1f &&
                          objective?.Type == EncounterObjectiveType.AttuneMoonwell &&
                          game.ObjectiveProgress >= 0.99f && objective.IsComplete &&
                          snapshot.ObjectiveType == (int)EncounterObjectiveType.AttuneMoonwell &&
                          snapshot.ObjectiveProgress >= 0.9f;
            Debug.Log($"[NetworkMoonwellHostSmoke] staged={staged} joined={joined} connectedAtReport={ConnectedPlayers} " +
                      $"positions={serverPositions} progress={startProgress:0.000}->{game?.ObjectiveProgress ?? -1f:0.000}/{snapshot.ObjectiveProgress:0.000} " +
                      $"complete={objective?.IsComplete} passed={passed}");
            // Holds the session open for 1s after reporting before shutting it down.
            yield return new WaitForSecondsRealtime(1f);
            // Set before Shutdown so the disconnect this test causes runs with recovery flagged
            // off.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            // Exit code 78 identifies the moonwell host; the other families use 67, 68, 71 and 72.
            Application.Quit(passed ? 0 : 78);
        }

        /// <summary>
        /// Spawns two enemies while only the host is connected. It then waits for the client
        /// "enemy-reconnect-client" to join, to drop (seen through its reconnectStates entry) and
        /// to return with RestoreRevision above 0. It passes if every phase happened and both
        /// enemies are still spawned and not dying.
        /// </summary>
        IEnumerator RunNetworkEnemyReconnectHostSmokeTest()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // Selecting a hero at once skips the pending chooser; the 999 spawn protection lasts
            // the whole run.
            if (game != null && game.ChoosingHero) game.SelectHero(HeroRoleId.Lumi, 0f);
            game?.DevelopmentSetSpawnProtection(999f);
            StartHost();
            // Allow the local player to spawn before creating server-owned enemies.
            yield return new WaitForSecondsRealtime(0.5f);
            // Enemies are spawned only while the host is alone, so the client receives them as
            // objects that already exist when it joins.
            bool spawnedBeforeJoin = IsHost && ConnectedPlayers == 1;
            // Chaser at (-3,0,5) and RuneCaster at (3,0,5); the reconnect client finds their
            // replicas by these positions within 0.1 units.
            var chaser = spawnedBeforeJoin ? SpawnNetworkEnemy(new Vector3(-3f, 0f, 5f), EnemyArchetype.Chaser, false, 2.5f, EliteModifier.Charger, 1.35f) : null;
            var caster = spawnedBeforeJoin ? SpawnNetworkEnemy(new Vector3(3f, 0f, 5f), EnemyArchetype.RuneCaster, false, 3.5f, EliteModifier.Bulwark, .75f) : null;
            chaser?.DevelopmentHoldTimingProbe();
            caster?.DevelopmentHoldTimingProbe();
            float joinDeadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 2) yield return null;
            bool firstJoined = ConnectedPlayers == 2;
            float disconnectDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < disconnectDeadline && (ConnectedPlayers >= 2 || !reconnectStates.ContainsKey("enemy-reconnect-client"))) yield return null;
            bool disconnected = ConnectedPlayers == 1 && reconnectStates.ContainsKey("enemy-reconnect-client");
            float rejoinDeadline = Time.realtimeSinceStartup + 10f;
            CoopNetworkPlayer restored = null;
            while (Time.realtimeSinceStartup < rejoinDeadline)
            {
                // Re-queried every frame; the loop ends only when two players are connected and
                // the found player has RestoreRevision above 0.
                restored = FindPlayerByUserId("enemy-reconnect-client");
                if (ConnectedPlayers == 2 && restored != null && restored.RestoreRevision > 0) break;
                yield return null;
            }
            bool rejoined = ConnectedPlayers == 2 && restored != null && restored.RestoreRevision > 0;
            // A missing NetworkEnemyAgent yields null, which the comparison with true treats as
            // not spawned.
            bool enemiesStable = chaser != null && caster != null && chaser.GetComponent<NetworkEnemyAgent>()?.IsSpawned == true &&
                                 caster.GetComponent<NetworkEnemyAgent>()?.IsSpawned == true && !chaser.IsDying && !caster.IsDying;
            bool passed = spawnedBeforeJoin && firstJoined && disconnected && rejoined && enemiesStable;
            UnityEngine.Debug.Log($"[NetworkEnemyReconnectHostSmoke] staged={spawnedBeforeJoin} first={firstJoined} disconnected={disconnected} " +
                                  $"rejoined={rejoined} restore={(restored != null ? restored.RestoreRevision : 0)} enemiesStable={enemiesStable} passed={passed}");
            yield return new WaitForSecondsRealtime(1f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            Application.Quit(passed ? 0 : 67);
        }
        /// <summary>
        /// Waits 5s so the host stages its enemies, then connects and waits for two players and
        /// mask value 3. It records the replicas at the two staging positions, then shuts down and
        /// resets the probe. It reconnects after 0.35s and checks that the restored replicas are
        /// different objects from the first ones.
        /// </summary>
        IEnumerator RunNetworkEnemyReconnectClientSmokeTest()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null && game.ChoosingHero) game.SelectHero(HeroRoleId.Nox, 0f);
            game?.DevelopmentSetSpawnProtection(999f);
            yield return new WaitForSecondsRealtime(5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float firstDeadline = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < firstDeadline && (ConnectedPlayers < 2 || NetworkEnemyAgent.RemoteRegularInitialConfigurationMask != 3)) yield return null;
            bool firstPassed = ConnectedPlayers == 2 && NetworkEnemyAgent.RemoteRegularInitialConfigurationMask == 3;
            NetworkEnemyAgent firstChaser = null;
            NetworkEnemyAgent firstCaster = null;
            foreach (var candidate in FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
            {
                // Server instances are skipped so only client replicas are matched.
                if (candidate == null || !candidate.IsSpawned || candidate.IsServer) continue;
                // x+3 near 0 means x is about -3, the chaser's spawn point; x-3 near 0 means the
                // caster at x=3. Matching assumes the enemies are still within 0.1 of their spawn
                // points.
                if (Mathf.Abs(candidate.transform.position.x + 3f) < .1f && Mathf.Abs(candidate.transform.position.z - 5f) < .1f) firstChaser = candidate;
                if (Mathf.Abs(candidate.transform.position.x - 3f) < .1f && Mathf.Abs(candidate.transform.position.z - 5f) < .1f) firstCaster = candidate;
            }
            // Set before this deliberate shutdown so recovery is flagged off while the client
            // disconnects.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            // Gives IsRunning up to 2s to turn false before the second StartClient.
            float shutdownDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < shutdownDeadline && IsRunning) yield return null;
            // Clearing the probe means a mask of 3 after reconnecting comes from the new session,
            // not the first one.
            NetworkEnemyAgent.DevelopmentResetRegularInitialConfigurationProbe();
            yield return new WaitForSecondsRealtime(.35f);
            // Cleared so the second connection runs with recovery flagged on again.
            suppressDisconnectRecovery = false;
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float restoreDeadline = Time.realtimeSinceStartup + 10f;
            CoopNetworkPlayer restoredPlayer = null;
            while (Time.realtimeSinceStartup < restoreDeadline)
            {
                // Polls until the local player has RestoreRevision above 0 and the mask is back to
                // 3.
                restoredPlayer = FindLocalNetworkPlayer();
                if (restoredPlayer != null && restoredPlayer.RestoreRevision > 0 && NetworkEnemyAgent.RemoteRegularInitialConfigurationMask == 3) break;
                yield return null;
            }
            NetworkEnemyAgent restoredChaser = null;
            NetworkEnemyAgent restoredCaster = null;
            foreach (var candidate in FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
            {
                if (candidate == null || !candidate.IsSpawned || candidate.IsServer) continue;
                if (Mathf.Abs(candidate.transform.position.x + 3f) < .1f && Mathf.Abs(candidate.transform.position.z - 5f) < .1f) restoredChaser = candidate;
                if (Mathf.Abs(candidate.transform.position.x - 3f) < .1f && Mathf.Abs(candidate.transform.position.z - 5f) < .1f) restoredCaster = candidate;
            }
            // The first replicas were destroyed by the shutdown. Unity's overloaded != therefore
            // reports them unequal to any live replica, so this holds only when both restored
            // replicas were found.
            bool newReplicas = restoredChaser != null && restoredCaster != null && restoredChaser != firstChaser && restoredCaster != firstCaster;
            // The is not null pattern skips Unity's destroyed-object check, so replicas destroyed
            // by the shutdown still count as found in the first phase.
            bool passed = firstPassed && firstChaser is not null && firstCaster is not null && IsClient &&
                          restoredPlayer != null && restoredPlayer.RestoreRevision > 0 &&
                          NetworkEnemyAgent.RemoteRegularInitialConfigurationMask == 3 && newReplicas;
            UnityEngine.Debug.Log($"[NetworkEnemyReconnectClientSmoke] first={firstPassed} old={firstChaser is not null}/{firstCaster is not null} " +
                                  $"restore={(restoredPlayer != null ? restoredPlayer.RestoreRevision : 0)} initialConfig=0x{NetworkEnemyAgent.RemoteRegularInitialConfigurationMask:X} " +
                                  $"newReplicas={newReplicas} passed={passed}");
            yield return new WaitForSecondsRealtime(1f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            Application.Quit(passed ? 0 : 68);
        }
        /// <summary>
        /// Spawns the two enemies with only the host present and waits up to 25s for a second
        /// player. After 1s more it passes if both enemies exist and are not dying. The client side
        /// is the initial-config client run with lateJoin, which logs under the late-join tag.
        /// </summary>
        IEnumerator RunNetworkEnemyLateJoinHostSmokeTest()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null && game.ChoosingHero) game.SelectHero(HeroRoleId.Lumi, 0f);
            game?.DevelopmentSetSpawnProtection(999f);
            StartHost();
            yield return new WaitForSecondsRealtime(.5f);
            bool spawnedBeforeJoin = IsHost && ConnectedPlayers == 1;
            var chaser = spawnedBeforeJoin ? SpawnNetworkEnemy(new Vector3(-3f, 0f, 5f), EnemyArchetype.Chaser, false, 2.5f, EliteModifier.Charger, 1.35f) : null;
            var caster = spawnedBeforeJoin ? SpawnNetworkEnemy(new Vector3(3f, 0f, 5f), EnemyArchetype.RuneCaster, false, 3.5f, EliteModifier.Bulwark, .75f) : null;
            chaser?.DevelopmentHoldTimingProbe();
            caster?.DevelopmentHoldTimingProbe();
            // Logged before waiting, so a staging failure is visible even if the join times out.
            Debug.Log($"[NetworkEnemyLateJoinStaged] beforeJoin={spawnedBeforeJoin} chaser={chaser != null} caster={caster != null}");
            float deadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < deadline && ConnectedPlayers < 2) yield return null;
            bool joined = ConnectedPlayers == 2;
            yield return new WaitForSecondsRealtime(1f);
            bool passed = spawnedBeforeJoin && joined && chaser != null && caster != null && !chaser.IsDying && !caster.IsDying;
            Debug.Log($"[NetworkEnemyLateJoinHostSmoke] beforeJoin={spawnedBeforeJoin} joined={joined} currentPlayers={ConnectedPlayers} chaser={chaser != null} caster={caster != null} passed={passed}");
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            Application.Quit(passed ? 0 : 67);
        }

        /// <summary>
        /// Unlike the late-join host, this waits for the client first and spawns afterwards, so the
        /// enemies arrive as new spawns in an established session.
        /// </summary>
        IEnumerator RunNetworkEnemyInitialConfigHostSmokeTest()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null && game.ChoosingHero) game.SelectHero(HeroRoleId.Lumi, 0f);
            game?.DevelopmentSetSpawnProtection(999f);
            StartHost();
            float joinDeadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 2) yield return null;
            // Uses at least two here, not exactly two, unlike the late-join host.
            bool joined = ConnectedPlayers >= 2;
            EnemyAgent chaser = joined ? SpawnNetworkEnemy(new Vector3(-3f, 0f, 5f), EnemyArchetype.Chaser, false, 2.5f, EliteModifier.Charger, 1.35f) : null;
            EnemyAgent caster = joined ? SpawnNetworkEnemy(new Vector3(3f, 0f, 5f), EnemyArchetype.RuneCaster, false, 3.5f, EliteModifier.Bulwark, .75f) : null;
            // One frame passes between spawning and the timing probe hold, whereas the other host
            // tests call it immediately.
            yield return null;
            chaser?.DevelopmentHoldTimingProbe();
            caster?.DevelopmentHoldTimingProbe();
            // Keeps the host up for 3s so the client can observe the enemies before the check and
            // shutdown.
            yield return new WaitForSecondsRealtime(3f);
            bool passed = joined && chaser != null && caster != null && !chaser.IsDying && !caster.IsDying;
            Debug.Log($"[NetworkEnemyInitialConfigHostSmoke] joined={joined} chaser={chaser != null} caster={caster != null} passed={passed}");
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            Application.Quit(passed ? 0 : 67);
        }
        /// <summary>
        /// With lateJoin it first waits 5s so the host has spawned its enemies. It waits up to 25s
        /// for two players and mask 3, then looks for client replicas of a Chaser and a RuneCaster
        /// by archetype rather than by position.
        /// </summary>
        IEnumerator RunNetworkEnemyInitialConfigClientSmokeTest(bool lateJoin = false)
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null && game.ChoosingHero) game.SelectHero(HeroRoleId.Nox, 0f);
            game?.DevelopmentSetSpawnProtection(999f);
            if (lateJoin) yield return new WaitForSecondsRealtime(5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float deadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < deadline && (ConnectedPlayers < 2 || NetworkEnemyAgent.RemoteRegularInitialConfigurationMask != 3)) yield return null;
            bool chaser = false;
            bool caster = false;
            foreach (var candidate in FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
            {
                if (candidate == null || !candidate.IsSpawned || candidate.IsServer) continue;
                var enemy = candidate.GetComponent<EnemyAgent>();
                // The |= operator accumulates over all candidates, so any one matching replica
                // sets the flag.
                chaser |= enemy != null && enemy.Archetype == EnemyArchetype.Chaser;
                caster |= enemy != null && enemy.Archetype == EnemyArchetype.RuneCaster;
            }
            bool passed = IsClient && ConnectedPlayers >= 2 && chaser && caster && NetworkEnemyAgent.RemoteRegularInitialConfigurationMask == 3;
            Debug.Log($"[{(lateJoin ? "NetworkEnemyLateJoinClientSmoke" : "NetworkEnemyInitialConfigClientSmoke")}] joined={ConnectedPlayers} initialConfig=0x{NetworkEnemyAgent.RemoteRegularInitialConfigurationMask:X} chaser={chaser} caster={caster} passed={passed}");
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            Application.Quit(passed ? 0 : 68);
        }

        /// <summary>
        /// Waits up to 8s for the host player object, then for the arm delay. It spawns a disabled,
        /// invulnerable phase-3 RiftWarden boss and fires four rune projectiles in slots 0–3 under
        /// MigrationBossRuneVolleySequence, resolving slot 0 before any client joins. After the
        /// join it resolves slots 1 and 2 with different flag pairs, then waits for the resolution
        /// sequence to reach 4.
        /// </summary>
        IEnumerator RunNetworkRuneLateJoinHostSmokeTest()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (game != null && game.ChoosingHero) game.SelectHero(HeroRoleId.Lumi, 0f);
            game?.DevelopmentSetSpawnProtection(999f);
            StartHost();
            float hostDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < hostDeadline && (!IsHost ||
                   manager.LocalClient?.PlayerObject == null)) yield return null;
            int configuredArmDelay = SmokeArgumentInt("-ascentRuneLateJoinArmDelayMs=");
            // Milliseconds to seconds, e.g. 2500 gives 2.5s; a value of 0 or less falls back to
            // 6s, which is shorter than the client's default 7s connect delay.
            float armDelay = configuredArmDelay > 0 ? configuredArmDelay / 1000f : 6f;
            UnityEngine.Debug.Log($"[NetworkRuneLateJoinArm] delay={armDelay:0.000}s connected={ConnectedPlayers}");
            yield return new WaitForSecondsRealtime(armDelay);
            var enemy = IsHost ? SpawnNetworkEnemy(new Vector3(0f, 0f, 3f), EnemyArchetype.RiftWarden, true, 0f, EliteModifier.None, 1f) : null;
            // Two frames pass between spawning and reading the enemy's components.
            yield return null; yield return null;
            var networkEnemy = enemy != null ? enemy.GetComponent<NetworkEnemyAgent>() : null;
            // Disabling the EnemyAgent stops its Unity update callbacks, leaving the volley driven
            // by the calls below.
            if (enemy != null) { enemy.enabled = false; enemy.DevelopmentSetInvulnerable(); enemy.DevelopmentSetBossPhase(3); }
            var sequences = new int[4];
            for (byte slot = 0; slot < 4 && networkEnemy != null; slot++)
            {
                // x = -8 + slot*0.75 places slots at -8, -7.25, -6.5 and -5.75; the resolve calls
                // reuse the first three positions.
                networkEnemy.SpawnRuneProjectile(game, new Vector3(-8f + slot * .75f, 1.2f, -8f), Vector3.left, 0f, 1f, 4f, ulong.MaxValue,
                    null, slot, MigrationBossRuneVolleySequence, false);
                // Each spawn's sequence is read immediately, because the next spawn would replace
                // DevelopmentLastRuneProjectileSpawnSequence.
                sequences[slot] = networkEnemy.DevelopmentLastRuneProjectileSpawnSequence;
            }
            if (networkEnemy != null)
                networkEnemy.ResolveRuneProjectile(sequences[0], new Vector3(-8f, 1.2f, -8f), false, false, ulong.MaxValue, null);
            yield return new WaitForSecondsRealtime(.3f);
            UnityEngine.Debug.Log($"[NetworkRuneLateJoinReady] host={IsHost} connected={ConnectedPlayers} " +
                                  $"volley={MigrationBossRuneVolleySequence} active=3 resolvedBeforeJoin=1");
            float joinDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 2) yield return null;
            bool lateJoined = ConnectedPlayers >= 2;
            // Waits 0.4s after the join before resolving, so the client sees the three projectiles
            // restored as active first.
            yield return new WaitForSecondsRealtime(.4f);
            if (lateJoined && networkEnemy != null)
            {
                networkEnemy.ResolveRuneProjectile(sequences[1], new Vector3(-7.25f, 1.2f, -8f), true, false, ulong.MaxValue, null);
                networkEnemy.ResolveRuneProjectile(sequences[2], new Vector3(-6.5f, 1.2f, -8f), false, true, ulong.MaxValue, null);
            }
            float resolutionDeadline = Time.realtimeSinceStartup + 5f;
            // Stops early once LastRuneProjectileResolutionSequence reaches 4, otherwise after 5s.
            while (Time.realtimeSinceStartup < resolutionDeadline && networkEnemy != null &&
                   networkEnemy.LastRuneProjectileResolutionSequence < 4) yield return null;
            int resolved = 0, hits = 0, dodges = 0, expirations = 0, slotMask = 0;
            bool inspected = networkEnemy != null && networkEnemy.DevelopmentInspectIndependentRuneLifecycle(MigrationBossRuneVolleySequence,
                out resolved, out hits, out dodges, out expirations, out slotMask);
            // The host pass rests only on the join and on the inspection call returning true; the
            // counts are only logged.
            bool passed = lateJoined && inspected;
            UnityEngine.Debug.Log($"[NetworkRuneLateJoinHostSmoke] joined={lateJoined} resolved={resolved} hits={hits} " +
                                  $"dodges={dodges} expirations={expirations} slots=0x{slotMask:X} passed={passed}");
            // Stays connected 2s longer so the client can collect its live resolutions.
            yield return new WaitForSecondsRealtime(2f);
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            Application.Quit(passed ? 0 : 71);
        }
        /// <summary>
        /// Waits the connect delay, then connects and takes the first spawned client-side boss
        /// replica found within 12s. It expects exactly three projectiles restored within 2s, with
        /// the last one's elapsed time in [0.2, 4). It then waits up to 6s for three live
        /// resolutions.
        /// </summary>
        IEnumerator RunNetworkRuneLateJoinClientSmokeTest()
        {
            int configuredConnectDelay = SmokeArgumentInt("-ascentRuneLateJoinConnectDelayMs=");
            // Default 7s, one second past the host's default 6s arm delay, so the volley exists
            // before the client joins.
            float connectDelay = configuredConnectDelay > 0 ? configuredConnectDelay / 1000f : 7f;
            UnityEngine.Debug.Log($"[NetworkRuneLateJoinConnectDelay] delay={connectDelay:0.000}s");
            yield return new WaitForSecondsRealtime(connectDelay);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            NetworkEnemyAgent networkEnemy = null;
            float spawnDeadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < spawnDeadline && networkEnemy == null)
            {
                // The break leaves only the foreach; the while then ends because networkEnemy is
                // set.
                foreach (var candidate in FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
                    if (candidate != null && candidate.IsSpawned && !candidate.IsServer && candidate.IsBossEnemy)
                    { networkEnemy = candidate; break; }
                // Yields only when nothing was found, so the loop ends in the frame the boss
                // appears.
                if (networkEnemy == null) yield return null;
            }
            float restoreDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < restoreDeadline && networkEnemy != null &&
                   networkEnemy.RemoteRuneProjectilesSpawned < 3) yield return null;
            bool restoredActive = networkEnemy != null && networkEnemy.RemoteRuneProjectilesSpawned == 3;
            // The [0.2, 4) window requires the restored projectile to start partway into its life
            // rather than at zero.
            bool restoredWithElapsedSeek = restoredActive && networkEnemy.LastRemoteRuneProjectileElapsed is >= .2f and < 4f;
            float resolutionDeadline = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < resolutionDeadline && networkEnemy != null &&
                   networkEnemy.RemoteRuneProjectileResolutions < 3) yield return null;
            int spawns = 0, presented = 0, lateSkipped = 0, resolved = 0, hits = 0, dodges = 0, expirations = 0,
                spawnMask = 0, resolutionMask = 0;
            bool sequencesMatched = false;
            // Uses is not null to avoid Unity's destroyed-object check; the four discarded outs
            // play no part in the result.
            bool inspected = networkEnemy is not null && networkEnemy.DevelopmentInspectRemoteRuneLifecycle(MigrationBossRuneVolleySequence,
                out spawns, out presented, out lateSkipped, out resolved, out hits, out dodges, out expirations,
                out spawnMask, out resolutionMask, out sequencesMatched, out _, out _, out _, out _);
            // Presented 3 and late-skipped 1 reflect the host's three active projectiles and one
            // resolved before the join. Exactly one historical resolution must be suppressed while
            // three live ones arrive.
            bool passed = IsClient && restoredActive && restoredWithElapsedSeek && inspected &&
                          presented == 3 && lateSkipped == 1 && networkEnemy != null &&
                          networkEnemy.RemoteRuneProjectileResolutions == 3 &&
                          networkEnemy.RemoteHistoricalRuneResolutionsSuppressed == 1;
            UnityEngine.Debug.Log($"[NetworkRuneLateJoinClientSmoke] restored={networkEnemy?.RemoteRuneProjectilesSpawned ?? 0}/3 " +
                                  $"elapsed={networkEnemy?.LastRemoteRuneProjectileElapsed ?? -1f:0.000}s liveResolutions={networkEnemy?.RemoteRuneProjectileResolutions ?? 0} " +
                                  $"historicalSuppressed={networkEnemy?.RemoteHistoricalRuneResolutionsSuppressed ?? 0} spawns={spawns} presented={presented} " +
                                  $"lateSkipped={lateSkipped} resolved={resolved} hits={hits} dodges={dodges} expirations={expirations} " +
                                  $"masks=0x{spawnMask:X}/0x{resolutionMask:X} sequencesMatched={sequencesMatched} passed={passed}");
            // The client shuts down right after reporting, with no hold, since the host keeps its
            // own 2s wait.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            Application.Quit(passed ? 0 : 72);
        }
    }
}
