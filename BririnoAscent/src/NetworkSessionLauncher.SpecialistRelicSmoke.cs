/*
 * Three development smoke coroutines drive a live networked session, poll scene objects and static
 * counters until targets are met or real-time deadlines pass, write one summary log line, then
 * quit the application with exit code 0 on pass or a per-test failure code (74, 64, 63). The rune
 * reconnect check runs as a client: it records rune projectile counts on the remote boss, shuts
 * the connection down with disconnect recovery suppressed, reconnects and checks what the restored
 * boss reports. The specialist relic host check spawns three leader bosses, forces phase two,
 * kills each and votes. The client check auto-votes and counts the replicated deaths, phases,
 * votes, shards and boon presentation, expecting the same totals the host expects. All deadlines
 * use Time.realtimeSinceStartup or WaitForSecondsRealtime, so they run on wall-clock time
 * regardless of time scale.
 */
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Runs in three timed stages: observe the client-side boss before a drop, reconnect and
        /// observe the restored boss, then wait for live resolutions and drained visuals before
        /// judging the run.
        /// </summary>
        private IEnumerator DevelopmentVerifyBossRuneReconnectOnClient()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            NetworkEnemyAgent boss = null;
            // Each frame rescans the scene and keeps the first agent that is spawned, client-side
            // (not IsServer) and a boss. The loop ends early once that boss has seen at least 4
            // spawned rune projectiles and at least 1 resolution, otherwise at the grace deadline.
            float bossDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < bossDeadline)
            {
                NetworkEnemyAgent[] remoteAgents = FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                for (int i = 0; i < remoteAgents.Length; i++)
                {
                    NetworkEnemyAgent candidate = remoteAgents[i];
                    if (candidate == null || !candidate.IsSpawned || candidate.IsServer ||
                        !candidate.IsBossEnemy)
                        continue;
                    boss = candidate;
                    break;
                }
                if (boss != null && boss.RemoteRuneProjectilesSpawned >= 4 &&
                    boss.RemoteRuneProjectileResolutions >= 1)
                    break;
                yield return null;
            }
            // Exact equality, not the loop's >= test, so overshooting (for example 5 spawned)
            // fails this stage even though polling stopped.
            bool preReconnectComplete = boss != null &&
                                        boss.RemoteRuneProjectilesSpawned == 4 &&
                                        boss.RemoteRuneProjectileResolutions == 1;
            // ReplicatedVisualDisconnectReleases is a static running total, so only the difference
            // from this baseline is compared later.
            int disconnectReleasesBeforeRestore = EnemyProjectile.ReplicatedVisualDisconnectReleases;

            // The flag is raised for this deliberate shutdown and lowered only after the network
            // reports stopped (or 2 s pass) plus a 0.35 s pause, so it covers the whole teardown
            // before the second StartClient.
            suppressDisconnectRecovery = true;
            if (IsRunning)
                manager.Shutdown(false);
            // One frame is yielded before polling IsRunning; if it is still running after 2 s the
            // test carries on without recording anything.
            yield return null;
            float shutdownDeadline = Time.realtimeSinceStartup + 2.0f;
            while (Time.realtimeSinceStartup < shutdownDeadline && IsRunning)
                yield return null;
            yield return new WaitForSecondsRealtime(0.35f);
            suppressDisconnectRecovery = false;
            SetClientAddress(SmokeClientAddress());
            StartClient();

            // Excluding the pre-drop agent via candidate == boss means only a freshly spawned
            // agent can count as the restored boss.
            NetworkEnemyAgent restoredBoss = null;
            CoopNetworkPlayer localPlayer = null;
            float playerDeadline = Time.realtimeSinceStartup + 6.0f;
            while (Time.realtimeSinceStartup < playerDeadline)
            {
                localPlayer = FindLocalNetworkPlayer();
                NetworkEnemyAgent[] remoteAgents = FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                for (int i = 0; i < remoteAgents.Length; i++)
                {
                    NetworkEnemyAgent candidate = remoteAgents[i];
                    if (candidate == null || !candidate.IsSpawned || candidate.IsServer ||
                        !candidate.IsBossEnemy || candidate == boss)
                        continue;
                    restoredBoss = candidate;
                    break;
                }
                // With no local player the lifted comparison null > 0 is false, so the loop keeps
                // waiting instead of throwing.
                if (localPlayer?.RestoreRevision > 0 &&
                    restoredBoss != null &&
                    restoredBoss.RemoteRuneProjectilesSpawned >= 3)
                    break;
                yield return null;
            }

            bool restore = localPlayer?.RestoreRevision > 0;
            // The expected 3 equals the 4 spawned minus the 1 resolved before the drop, and
            // exactly 1 historical resolution must have been suppressed rather than replayed.
            bool historicalReplaySuppressed = restoredBoss != null &&
                restoredBoss.RemoteRuneProjectilesSpawned == 3 &&
                restoredBoss.RemoteHistoricalRuneResolutionsSuppressed == 1;
            // Delta since the baseline must be exactly 3; more or fewer releases during the
            // reconnect both fail.
            bool historicalProjectilesReleased = EnemyProjectile.ReplicatedVisualDisconnectReleases -
                                                 disconnectReleasesBeforeRestore == 3;
            // Waits up to 6 s for the restored boss to reach 3 live resolutions; skipped at once
            // when no restored boss was found.
            float liveDeadline = Time.realtimeSinceStartup + 6.0f;
            while (Time.realtimeSinceStartup < liveDeadline && restoredBoss != null &&
                   restoredBoss.RemoteRuneProjectileResolutions < 3)
                yield return null;
            // These out targets start at zero so the log line still prints numbers when
            // restoredBoss is null and the inspection call never runs.
            int lifecycleBossId = 0;
            int lifecycleSequence = 0;
            int lifecycleSpawnPhase = 0;
            int lifecycleTransitionMask = 0;
            int lifecycleTransitionBossId = 0;
            int lifecycleTransitionSequence = 0;
            int lifecycleTransitionResolvePhase = 0;
            int lifecycleTransitionStateMask = 0;
            int lifecycleTransitionRevision = 0;
            bool lifecycleTransitionDeferred = false;
            // The ?. call yields bool?, and comparing with true turns a missing boss into false;
            // the last four outputs are discarded.
            bool lifecycleOk = restoredBoss?.DevelopmentInspectRemoteRuneLifecycle(
                MigrationBossRuneVolleySequence, out lifecycleBossId, out lifecycleSequence,
                out lifecycleSpawnPhase, out lifecycleTransitionMask, out lifecycleTransitionBossId,
                out lifecycleTransitionSequence, out lifecycleTransitionResolvePhase,
                out lifecycleTransitionStateMask, out lifecycleTransitionRevision,
                out lifecycleTransitionDeferred, out _, out _, out _, out _) == true;
            // Gives replicated projectile visuals up to 1.5 s to drain; the pass check below still
            // requires the count to be zero.
            float visualIdleDeadline = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < visualIdleDeadline && EnemyProjectile.ActiveReplicatedVisualCount > 0)
                yield return null;
            // restoredBoss is dereferenced without a null check, but the && chain reaches it only
            // after lifecycleOk is true, which already required a non-null boss.
            bool disconnectRecoveryPassed = preReconnectComplete && restore && historicalReplaySuppressed &&
                historicalProjectilesReleased && lifecycleOk && restoredBoss.RemoteRuneProjectileResolutions == 3 &&
                EnemyProjectile.ActiveReplicatedVisualCount == 0;
            // Logged counts use ?? 0 fallbacks so the line prints even when the player or boss was
            // never found; targets are shown as value/expected.
            Debug.Log($"[NetworkRuneReconnectClientSmoke] initial={preReconnectComplete} restore={localPlayer?.RestoreRevision ?? 0} " +
                      $"active={restoredBoss?.RemoteRuneProjectilesSpawned ?? 0}/3" +
                      $" historicalSuppressed={restoredBoss?.RemoteHistoricalRuneResolutionsSuppressed ?? 0}" +
                      $" disconnectReleased={EnemyProjectile.ReplicatedVisualDisconnectReleases - disconnectReleasesBeforeRestore}/3" +
                      $" liveResolutions={restoredBoss?.RemoteRuneProjectileResolutions ?? 0}/3 activeVisuals={EnemyProjectile.ActiveReplicatedVisualCount}" +
                      $" lifecycle={lifecycleBossId}/{lifecycleTransitionMask}:{lifecycleTransitionBossId}/{lifecycleTransitionSequence}" +
                      $"/{lifecycleTransitionResolvePhase}:0x{lifecycleTransitionStateMask:X}/0x{lifecycleTransitionRevision:X}:{lifecycleTransitionDeferred} passed={disconnectRecoveryPassed}");
            // The network is shut down again with recovery suppressed, and a frame is yielded
            // before Application.Quit; a failed run exits with 74.
            suppressDisconnectRecovery = true;
            if (IsRunning)
                manager.Shutdown(false);
            yield return null;
            Application.Quit(disconnectRecoveryPassed ? 0 : 74);
        }

        /// <summary>
        /// Client side of the specialist relic run: joins, baselines counters, lets an auto-vote
        /// coroutine answer relic votes, waits for all targets, then judges and exits with 64 on
        /// failure.
        /// </summary>
        private IEnumerator DevelopmentVerifySpecialistRelicReconnectOnClient()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float connectDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            // Requires two connected players, host and this client, or gives up at the grace
            // deadline; joined below records which.
            while (Time.realtimeSinceStartup < connectDeadline && ConnectedPlayers < 2)
                yield return null;
            // ??= both returns the cached AscentGame and stores a found one back into the field
            // for later callers.
            AscentGame game = ascentGame ??= FindFirstObjectByType<AscentGame>();
            float snapshotDeadline = Time.realtimeSinceStartup + 2.0f;
            // Waits up to 2 s for a non-null expedition state that has received at least one
            // remote snapshot, so the shard and defeat baselines come from replicated data.
            while (Time.realtimeSinceStartup < snapshotDeadline && (NetworkExpeditionState.Active == null ||
                   NetworkExpeditionState.Active.RemoteSnapshotsReceived <= 0))
                yield return null;

            bool joined = ConnectedPlayers >= 2 && game != null && NetworkExpeditionState.Active != null;
            // Remote deaths, phase transitions and presentation sequence are static totals, so
            // baselines are taken before anything spawns and only differences are judged.
            int initialDeaths = NetworkEnemyAgent.RemoteDeathsReceived;
            int initialPhases = NetworkEnemyAgent.RemoteBossPhaseTransitions;
            int initialPresentations = SpecialistRelicPresentation.PresentationSequence;
            // The auto-vote coroutine runs alongside the wait loop below and is stopped once the
            // loop ends, whether or not targets were met.
            Coroutine autoVote = StartCoroutine(DevelopmentAutoVoteSpecialistRelics(2));
            // Baselines fall back to 0 without an expedition state, which makes the later deltas
            // the raw snapshot totals.
            int shardsBefore = NetworkExpeditionState.Active != null ? NetworkExpeditionState.Active.Snapshot.Shards : 0;
            int defeatedBefore = NetworkExpeditionState.Active != null ? NetworkExpeditionState.Active.Snapshot.Defeated : 0;
            float deadline = Time.realtimeSinceStartup + 12.0f;
            // Loop exits early only when every target holds at once: 3 new phase transitions and
            // deaths, both game masks at 7 (bits 0–2, one per leader), 3 resolved votes, at least
            // 54 new shards and 3 new defeats. The null-conditional vote test short-circuits the
            // later Active dereferences when no state exists.
            while (Time.realtimeSinceStartup < deadline &&
                   !(NetworkEnemyAgent.RemoteBossPhaseTransitions - initialPhases >= 3 &&
                     NetworkEnemyAgent.RemoteDeathsReceived - initialDeaths >= 3 &&
                     game.SpecialistPhasePresentationMask == 7 &&
                     game.SpecialistPurificationMask == 7 &&
                     NetworkExpeditionState.Active?.SpecialistRelicVote.ResolvedCount >= 3 &&
                     (NetworkExpeditionState.Active.Snapshot.Shards - shardsBefore) >= 54 &&
                     (NetworkExpeditionState.Active.Snapshot.Defeated - defeatedBefore) >= 3))
                yield return null;

            // A default snapshot stands in when the state is gone, so the shared deltas become 0
            // minus the baselines.
            ExpeditionNetworkSnapshot finalSnapshot = NetworkExpeditionState.Active != null
                ? NetworkExpeditionState.Active.Snapshot
                : default;
            int phaseDelta = NetworkEnemyAgent.RemoteBossPhaseTransitions - initialPhases;
            int defeatDelta = NetworkEnemyAgent.RemoteDeathsReceived - initialDeaths;
            int sharedShards = finalSnapshot.Shards - shardsBefore;
            int sharedDefeats = finalSnapshot.Defeated - defeatedBefore;
            if (autoVote != null)
                StopCoroutine(autoVote);
            NetworkSpecialistRelicVoteState voteState = NetworkExpeditionState.Active != null
                ? NetworkExpeditionState.Active.SpecialistRelicVote
                : default;
            // Presentation replays count only sequences since the baseline; the expected 3 is one
            // per leader.
            int presentationReplays = SpecialistRelicPresentation.PresentationSequence - initialPresentations;
            bool networkAudioCueContract = SpecialistRelicBoonPresentation.DevelopmentDedicatedAudioCueContract();
            // Each sensory and audio mask must be 7, all three low bits set, with exactly 3
            // signals and 3 haptic requests. HapticsPlayed is only logged, not required.
            bool networkSensoryOk = SpecialistRelicBoonPresentation.SensorySignals == 3 &&
                                    SpecialistRelicBoonPresentation.SensoryBlessingMask == 7 &&
                                    SpecialistRelicBoonPresentation.DedicatedAudioCueMask == 7 &&
                                    SpecialistRelicBoonPresentation.HapticRequests == 3;
            // CharactersPresented must be 6, twice the 3 presentations, and the boon check also
            // folds in the audio-cue contract and the sensory result.
            bool networkBoonOk = SpecialistRelicBoonPresentation.Presentations == 3 &&
                                 SpecialistRelicBoonPresentation.CharactersPresented == 6 &&
                                 SpecialistRelicBoonPresentation.BlessingMask == 7 &&
                                 networkAudioCueContract && networkSensoryOk;
            AscentRuntimeUi observedHud = FindFirstObjectByType<AscentRuntimeUi>();
            uint observedPartyBoon = NetworkExpeditionState.Active != null
                ? NetworkExpeditionState.Active.SpecialistPartyBoonCode
                : 0;
            // The party boon code must decode to exactly one stack each of VitalWeave, RiftEdge
            // and Windstep, and the HUD must confirm observation for mask 7; a missing state gives
            // code 0, which fails the stack tests.
            bool partyBoonHudOk = NetworkHeroBuildCodec.GetStacks(observedPartyBoon, BlessingId.VitalWeave) == 1 &&
                                  NetworkHeroBuildCodec.GetStacks(observedPartyBoon, BlessingId.RiftEdge) == 1 &&
                                  NetworkHeroBuildCodec.GetStacks(observedPartyBoon, BlessingId.Windstep) == 1 &&
                                  observedHud != null &&
                                  observedHud.DevelopmentObservePartyBoonHud(7);
            int initialConfigurationMask = NetworkEnemyAgent.RemoteSpecialistInitialConfigurationMask;
            // Every total is compared with ==, so extra phases, deaths, votes or shards fail just
            // as missing ones do; applied players must be exactly 2.
            bool ok = joined && networkBoonOk && partyBoonHudOk &&
                      initialConfigurationMask == 7 &&
                      phaseDelta == 3 &&
                      defeatDelta == 3 &&
                      game.SpecialistPhasePresentationMask == 7 &&
                      game.SpecialistPurificationMask == 7 &&
                      presentationReplays == 3 &&
                      SpecialistRelicPresentation.PresentationMask == 7 &&
                      voteState.ResolvedCount == 3 &&
                      NetworkExpeditionState.Active.RemoteSpecialistRelicVoteResolutions == 3 &&
                      voteState.AppliedPlayers == 2 &&
                      sharedShards == 54 &&
                      sharedDefeats == 3;
            // The HUD owned code falls back to 0xffffffff when no HUD exists, and the nullable
            // bools print empty, so a missing HUD shows up plainly in the log.
            Debug.Log($"[NetworkSpecialistClientSmoke] joined={joined} initialConfig=0x{initialConfigurationMask:X} " +
                      $"phases={phaseDelta}/mask:{game?.SpecialistPhasePresentationMask ?? 0} " +
                      $"deaths={defeatDelta}/{sharedDefeats} purifications={game?.SpecialistPurificationMask ?? 0} " +
                      $"relics={presentationReplays}/mask:{SpecialistRelicPresentation.PresentationMask} " +
                      $"votes={voteState.ResolvedCount}/{NetworkExpeditionState.Active?.RemoteSpecialistRelicVoteResolutions ?? 0}/applied:{voteState.AppliedPlayers} " +
                      $"boon={SpecialistRelicBoonPresentation.Presentations}/{SpecialistRelicBoonPresentation.CharactersPresented}/mask:{SpecialistRelicBoonPresentation.BlessingMask} " +
                      $"sensory={SpecialistRelicBoonPresentation.SensorySignals}/mask:{SpecialistRelicBoonPresentation.SensoryBlessingMask}/audio:{SpecialistRelicBoonPresentation.DedicatedAudioCueMask}/contract:{networkAudioCueContract}/haptic:{SpecialistRelicBoonPresentation.HapticsPlayed}/{SpecialistRelicBoonPresentation.HapticRequests} " +
                      $"hud={observedHud?.PartyBoonHudObservedMask ?? 0}/code:0x{observedPartyBoon:X8}/owned:0x{observedHud?.PartyBoonHudOwnedBuildCode ?? 0xffffffffU:X8}/match:{observedHud?.PartyBoonHudLocalBuildMatchObserved}/framed:{observedHud?.PartyBoonHudFramingObserved}/overlap:{observedHud?.PartyBoonHudOverlapFreeObserved}/layout:{observedHud?.PartyBoonHudLayoutDiagnostic} " +
                      $"reward={sharedShards} snapshots={NetworkExpeditionState.Active?.RemoteSnapshotsReceived ?? 0} passed={ok}");
            yield return null;
            // One frame is yielded after logging; a failed run exits with 64.
            Application.Quit(ok ? 0 : 64);
        }

        /// <summary>
        /// Host side of the specialist relic run: starts hosting, waits for the client, then runs
        /// each leader through phase two, death and relic vote in turn before judging and exiting
        /// with 63 on failure.
        /// </summary>
        private IEnumerator DevelopmentVerifySpecialistRelicHostOnHost()
        {
            StartHost();
            float hostDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < hostDeadline && ConnectedPlayers < 2)
                yield return null;
            AscentGame game = ascentGame ??= FindFirstObjectByType<AscentGame>();
            // Called with 999 seconds on the game, if found, before any boss is spawned; the 1.2 s
            // real-time pause follows before baselines are read.
            game?.DevelopmentSetSpawnProtection(999.0f);
            yield return new WaitForSecondsRealtime(1.2f);
            bool joined = ConnectedPlayers >= 2 && game != null;
            int shardsBefore = game != null ? game.Shards : 0;
            int defeatedBefore = game != null ? game.DefeatedEnemies : 0;
            int phasesBefore = game != null ? game.SpecialistPhasePresentationSequence : 0;
            int purificationsBefore = game != null ? game.SpecialistPurificationSequence : 0;
            // Bit i is set when leader i passes a step, so all three leaders give 0b111 = 7.
            int anyPhaseMask = 0;
            int anyDefeatMask = 0;
            // Order matters: the index i picks the mask bit, is passed to TakeDamage and chooses
            // the vote option i % 3.
            EnemyArchetype[] leaders = {
                EnemyArchetype.MoonwellCorruptor,
                EnemyArchetype.VaultCustodian,
                EnemyArchetype.TrialChampion
            };
            int presentationBefore = SpecialistRelicPresentation.PresentationSequence;
            // When the join failed the loop does not run at all, leaving both masks at 0 and
            // failing the run.
            for (int i = 0; joined && i < leaders.Length; i++)
            {
                // Each leader spawns at (0, 0, 4); the two frame yields come before the timing
                // probe and phase change are applied.
                EnemyAgent boss = SpawnNetworkEnemy(new Vector3(0.0f, 0.0f, 4.0f), leaders[i], false, 0.0f, EliteModifier.None, 1.0f);
                yield return null;
                yield return null;
                if (boss != null)
                {
                    boss.DevelopmentHoldTimingProbe();
                    // The phase bit is set only when the call reports success; a false return
                    // leaves a hole in the mask, for example 0b101 = 5.
                    if (boss.DevelopmentSetSpecialistPhaseTwo())
                        anyPhaseMask |= 1 << i;
                    yield return new WaitForSecondsRealtime(0.55f);
                    // 9999 Skill damage from a hit point at (0, 0, -2), with i as the third
                    // argument, then a 0.2 s pause before the vote stage.
                    boss.TakeDamage(9999.0f, NetworkDamageKind.Skill, i, new Vector3(0.0f, 0.0f, -2.0f));
                    yield return new WaitForSecondsRealtime(0.2f);
                    // One 2 s deadline is shared by both waits, first for the vote to open and
                    // then for it to resolve, so a slow opening leaves less time to resolve.
                    float specialistVoteDeadline = Time.realtimeSinceStartup + 2.0f;
                    while (Time.realtimeSinceStartup < specialistVoteDeadline &&
                           !(NetworkExpeditionState.Active?.SpecialistRelicVote.Active ?? false))
                        yield return null;
                    // The host submits option i % 3, giving 0, 1 and 2 across the three leaders;
                    // with no active state nothing is submitted.
                    NetworkExpeditionState.Active?.SubmitSpecialistRelicVote(i % 3);
                    while (Time.realtimeSinceStartup < specialistVoteDeadline &&
                           !(NetworkExpeditionState.Active?.SpecialistRelicVote.Resolved ?? false))
                        yield return null;
                    yield return new WaitForSecondsRealtime(0.95f);
                    // Unity's overloaded == treats a destroyed boss as null, so either destruction
                    // or IsDying within the 0.95 s wait marks the defeat bit.
                    if (boss == null || boss.IsDying) anyDefeatMask |= 1 << i;
                    boss = null;
                }
            }
            yield return new WaitForSecondsRealtime(1.2f);
            // Each delta falls back to the before value when the game is missing, giving 0 rather
            // than throwing.
            int reward = (game != null ? game.Shards : shardsBefore) - shardsBefore;
            int defeated = (game != null ? game.DefeatedEnemies : defeatedBefore) - defeatedBefore;
            int phaseMarks = (game != null ? game.SpecialistPhasePresentationSequence : phasesBefore) - phasesBefore;
            int purifications = (game != null
                ? game.SpecialistPurificationSequence
                : purificationsBefore) - purificationsBefore;
            // Static winner resolution is checked with fixed inputs: (0, 1, 2, 2) must give 2 and
            // (1, 2, -1, 1) must give 1.
            bool storm = NetworkExpeditionState.ResolveSpecialistRelicVoteWinner(0, 1, 2, 2) == 2 &&
                         NetworkExpeditionState.ResolveSpecialistRelicVoteWinner(1, 2, -1, 1) == 1;
            bool voteLifecycleOk = NetworkExpeditionState.DevelopmentSpecialistRelicVoteLifecycleContract();
            bool lateBoonOk = SpecialistRelicBoonPresentation.DevelopmentProbeLateSkip();
            bool networkAudioCueContract = SpecialistRelicBoonPresentation.DevelopmentDedicatedAudioCueContract();
            // Presentation delta is measured from just before the first spawn, so the expected 3
            // is one per leader.
            int presentationReplays = SpecialistRelicPresentation.PresentationSequence - presentationBefore;
            NetworkSpecialistRelicVoteState voteState = NetworkExpeditionState.Active != null
                ? NetworkExpeditionState.Active.SpecialistRelicVote
                : default;
            bool networkSensoryOk = SpecialistRelicBoonPresentation.SensorySignals == 3 &&
                                    SpecialistRelicBoonPresentation.SensoryBlessingMask == 7 &&
                                    SpecialistRelicBoonPresentation.DedicatedAudioCueMask == 7 &&
                                    SpecialistRelicBoonPresentation.HapticRequests == 3;
            // The host boon check adds the late-skip probe to the same counts the client requires,
            // so both sides are held to identical presentation totals.
            bool networkBoonOk = SpecialistRelicBoonPresentation.Presentations == 3 &&
                                 SpecialistRelicBoonPresentation.CharactersPresented == 6 &&
                                 SpecialistRelicBoonPresentation.BlessingMask == 7 &&
                                 lateBoonOk && networkAudioCueContract && networkSensoryOk;
            AscentRuntimeUi observedHud = FindFirstObjectByType<AscentRuntimeUi>();
            uint observedPartyBoon = NetworkExpeditionState.Active != null
                ? NetworkExpeditionState.Active.SpecialistPartyBoonCode
                : 0;
            bool partyBoonHudOk = NetworkHeroBuildCodec.GetStacks(observedPartyBoon, BlessingId.VitalWeave) == 1 &&
                                  NetworkHeroBuildCodec.GetStacks(observedPartyBoon, BlessingId.RiftEdge) == 1 &&
                                  NetworkHeroBuildCodec.GetStacks(observedPartyBoon, BlessingId.Windstep) == 1 &&
                                  observedHud != null &&
                                  observedHud.DevelopmentObservePartyBoonHud(7);
            // Reward must be exactly 54 and defeats exactly 3; both masks must be full and both
            // sequence deltas exactly 3.
            bool ok = joined && storm && voteLifecycleOk && networkBoonOk && partyBoonHudOk &&
                      anyPhaseMask == 7 &&
                      anyDefeatMask == 7 && phaseMarks == 3 && purifications == 3 &&
                      presentationReplays == 3 && SpecialistRelicPresentation.PresentationMask == 7 &&
                      voteState.ResolvedCount == 3 && voteState.AppliedPlayers == 2 &&
                      reward == 54 &&
                      defeated == 3;
            Debug.Log($"[NetworkSpecialistHostSmoke] joined={joined} phases={anyPhaseMask}/{phaseMarks} " +
                      $"defeats={anyDefeatMask}/{defeated} purifications={purifications} relics={presentationReplays}/mask:{SpecialistRelicPresentation.PresentationMask} " +
                      $"votes={voteState.ResolvedCount}/applied:{voteState.AppliedPlayers}/winner:{voteState.Winner}/tie:{storm}/lifecycle:{voteLifecycleOk} " +
                      $"boon={SpecialistRelicBoonPresentation.Presentations}/{SpecialistRelicBoonPresentation.CharactersPresented}/mask:{SpecialistRelicBoonPresentation.BlessingMask}/late:{lateBoonOk} " +
                      $"sensory={SpecialistRelicBoonPresentation.SensorySignals}/mask:{SpecialistRelicBoonPresentation.SensoryBlessingMask}/audio:{SpecialistRelicBoonPresentation.DedicatedAudioCueMask}/contract:{networkAudioCueContract}/haptic:{SpecialistRelicBoonPresentation.HapticsPlayed}/{SpecialistRelicBoonPresentation.HapticRequests} " +
                      $"hud={observedHud?.PartyBoonHudObservedMask ?? 0}/code:0x{observedPartyBoon:X8}/owned:0x{observedHud?.PartyBoonHudOwnedBuildCode ?? 0xffffffffU:X8}/match:{observedHud?.PartyBoonHudLocalBuildMatchObserved}/framed:{observedHud?.PartyBoonHudFramingObserved}/overlap:{observedHud?.PartyBoonHudOverlapFreeObserved}/layout:{observedHud?.PartyBoonHudLayoutDiagnostic} " +
                      $"reward={reward} passed={ok}");
            // Waits 1.5 s of real time after logging before quitting; a failed run exits with 63.
            yield return new WaitForSecondsRealtime(1.5f);
            Application.Quit(ok ? 0 : 63);
        }
    }
}
