/*
 * Three coroutines drive a networked smoke run of the specialist relic vote and the party boon,
 * and each ends the process through Application.Quit with 0 on success or a failure code. The trio
 * client waits for three players and switches to its role. It lets an auto-vote coroutine settle
 * three relic votes, then compares boss phases, enemy deaths, masks and shard gains against
 * baselines taken beforehand. The host resolves one vote with two players, then waits for the
 * player "specialist-late-late" and checks that every spawned build has one VitalWeave stack. The
 * late-join client acts as either the early second player or the late joiner. Each wait polls
 * against a real-time deadline, and running out of time falls through to the final checks instead
 * of aborting.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        IEnumerator RunSpecialistTrioRelicClient()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            // Deadlines use realtimeSinceStartup, so changes to Time.timeScale do not stretch or
            // shrink the waits.
            float deadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < deadline && ConnectedPlayers < 3) yield return null;
            HeroRoleId role = SmokeClientRole();
            // The role change is requested only with three players connected; otherwise the next
            // loop simply runs its 2 seconds out and joined ends false.
            if (ConnectedPlayers >= 3) RequestLocalRoleChange(role);
            float roleDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < roleDeadline)
            {
                CoopNetworkPlayer local = FindLocalNetworkPlayer();
                if (local != null && local.RoleId == role) break;
                yield return null;
            }
            // The lookup result is stored in ascentGame, so later calls reuse it.
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            float sessionDeadline = Time.realtimeSinceStartup + 2f;
            // Waiting for at least one remote snapshot means the shard and defeated baselines
            // below come from host data rather than a default snapshot.
            while (Time.realtimeSinceStartup < sessionDeadline &&
                   (NetworkExpeditionState.Active == null ||
                    NetworkExpeditionState.Active.RemoteSnapshotsReceived <= 0)) yield return null;
            bool joined = ConnectedPlayers >= 3 && game != null && NetworkExpeditionState.Active != null;
            joined = joined && FindLocalNetworkPlayer()?.RoleId == role;
            // Static counters may already hold earlier events, so baselines are captured here and
            // only the differences are judged.
            int clientDeaths = NetworkEnemyAgent.RemoteDeathsReceived;
            int clientBossPhaseTransitions = NetworkEnemyAgent.RemoteBossPhaseTransitions;
            int initialRelicSequence = SpecialistRelicPresentation.PresentationSequence;
            // Three votes are expected; the coroutine is stopped after the wave wait.
            Coroutine autoVote = StartCoroutine(DevelopmentAutoVoteSpecialistRelics(3));
            int initialShards = NetworkExpeditionState.Active?.Snapshot.Shards ?? 0;
            int initialDefeated = NetworkExpeditionState.Active?.Snapshot.Defeated ?? 0;
            float waveDeadline = Time.realtimeSinceStartup + 52f;
            while (Time.realtimeSinceStartup < waveDeadline)
            {
                ExpeditionNetworkSnapshot snapshot = NetworkExpeditionState.Active?.Snapshot ?? default;
                // Leaves early once every target is reached. A mask of 7 needs bits 0, 1 and 2 all
                // set. If Active is null, the lifted comparison on ResolvedCount is false rather
                // than throwing.
                if (NetworkEnemyAgent.RemoteBossPhaseTransitions - clientBossPhaseTransitions >= 3 &&
                    NetworkEnemyAgent.RemoteDeathsReceived - clientDeaths >= 3 &&
                    game.SpecialistPhasePresentationMask == 7 &&
                    game.SpecialistPurificationMask == 7 &&
                    NetworkExpeditionState.Active?.SpecialistRelicVote.ResolvedCount >= 3 &&
                    snapshot.Shards - initialShards >= 54 &&
                    snapshot.Defeated - initialDefeated >= 3) break;
                yield return null;
            }
            ExpeditionNetworkSnapshot finalState = NetworkExpeditionState.Active?.Snapshot ?? default;
            // Deltas from the baselines: shards going from 10 to 64 give reward 54.
            int phases = NetworkEnemyAgent.RemoteBossPhaseTransitions - clientBossPhaseTransitions;
            int deaths = NetworkEnemyAgent.RemoteDeathsReceived - clientDeaths;
            int reward = finalState.Shards - initialShards;
            int defeatedGain = finalState.Defeated - initialDefeated;
            if (autoVote != null) StopCoroutine(autoVote);
            NetworkSpecialistRelicVoteState clientVote = NetworkExpeditionState.Active?.SpecialistRelicVote ?? default;
            int newRelicPresentation = SpecialistRelicPresentation.PresentationSequence - initialRelicSequence;
            // Passing needs exact counts, not the minimums the loop used, so a fourth boss phase
            // or 55 shards still fails the run.
            bool passed = joined && phases == 3 && deaths == 3 &&
                game.SpecialistPhasePresentationMask == 7 &&
                game.SpecialistPurificationMask == 7 &&
                newRelicPresentation == 3 &&
                SpecialistRelicPresentation.PresentationMask == 7 &&
                clientVote.ResolvedCount == 3 &&
                NetworkExpeditionState.Active.RemoteSpecialistRelicVoteResolutions == 3 &&
                clientVote.AppliedPlayers == 3 &&
                reward == 54 && defeatedGain == 3;
            Debug.Log($"[NetworkSpecialistTrioClientSmoke] role={role} joined={joined} phases={phases}/mask:{game?.SpecialistPhasePresentationMask ?? 0} deaths={deaths}/{defeatedGain} purifications={game?.SpecialistPurificationMask ?? 0} relics={newRelicPresentation}/mask:{SpecialistRelicPresentation.PresentationMask} votes={clientVote.ResolvedCount}/{NetworkExpeditionState.Active?.RemoteSpecialistRelicVoteResolutions ?? 0}/applied:{clientVote.AppliedPlayers} reward={reward} snapshots={NetworkExpeditionState.Active?.RemoteSnapshotsReceived ?? 0} passed={passed}");
            yield return null;
            // Exit code 66 marks failure of the trio client.
            Application.Quit(passed ? 0 : 66);
        }

        IEnumerator RunLateSpecialistJoinClient()
        {
            // The identity "late", compared case-insensitively, makes this process the late joiner
            // expecting three players; any other identity plays the early second player expecting
            // two.
            bool specialistMission = string.Equals(SmokeClientIdentity(), "late", StringComparison.OrdinalIgnoreCase);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            int expectedPlayers = specialistMission ? 3 : 2;
            float deadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < deadline && ConnectedPlayers < expectedPlayers) yield return null;
            float stateDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < stateDeadline && NetworkExpeditionState.Active == null)
                yield return null;
            NetworkExpeditionState state = NetworkExpeditionState.Active;
            // The early client casts vote 0 once the host's vote is active. Together with the
            // host's own vote, this lets the vote resolve for two players.
            if (!specialistMission)
            {
                float voteDeadline = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < voteDeadline && (state == null || !state.SpecialistRelicVote.Active))
                    yield return null;
                if (state?.SpecialistRelicVote.Active == true) state.SubmitSpecialistRelicVote(0);
            }
            CoopNetworkPlayer localPlayer = null;
            // Waits up to 8 seconds until both the shared party boon code and the local build show
            // exactly one VitalWeave stack.
            float buildDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < buildDeadline)
            {
                localPlayer = FindLocalNetworkPlayer();
                if (state != null && NetworkHeroBuildCodec.GetStacks(state.SpecialistPartyBoonCode, BlessingId.VitalWeave) == 1 &&
                    localPlayer != null && NetworkHeroBuildCodec.GetStacks(localPlayer.BuildCode, BlessingId.VitalWeave) == 1) break;
                yield return null;
            }
            CoopNetworkPlayer latePlayer = null;
            // Only the early client watches the late player appear and carry one VitalWeave stack
            // in its build.
            if (!specialistMission)
            {
                float playerDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
                while (Time.realtimeSinceStartup < playerDeadline)
                {
                    latePlayer = FindPlayerByUserId("specialist-late-late");
                    if (latePlayer != null && latePlayer.IsSpawned &&
                        NetworkHeroBuildCodec.GetStacks(latePlayer.BuildCode, BlessingId.VitalWeave) == 1) break;
                    yield return null;
                }
            }
            AscentRuntimeUi directHud = FindFirstObjectByType<AscentRuntimeUi>();
            bool directHudObserved = directHud != null && directHud.DevelopmentObservePartyBoonHud(4);
            // && binds tighter than ||, so the early client skips this check. The late joiner
            // passes it only when no relic boon presentation or sensory signal was counted.
            bool specialistPresentationAbsent = !specialistMission ||
                SpecialistRelicBoonPresentation.Presentations == 0 &&
                SpecialistRelicBoonPresentation.SensorySignals == 0;
            // The late joiner counts as joined by headcount alone; the early client needs the late
            // player object found and spawned.
            bool specialistJoined = specialistMission ? ConnectedPlayers >= 3 : latePlayer != null && latePlayer.IsSpawned;
            bool specialistHeadcountObserved = specialistJoined &&
                state != null && localPlayer != null &&
                NetworkHeroBuildCodec.GetStacks(state.SpecialistPartyBoonCode, BlessingId.VitalWeave) == 1 &&
                NetworkHeroBuildCodec.GetStacks(localPlayer.BuildCode, BlessingId.VitalWeave) == 1 &&
                directHudObserved && specialistPresentationAbsent;
            // Builds and codes print as eight hex digits, and a missing object prints 0 through
            // the ?? fallback.
            Debug.Log($"[NetworkSpecialistLateJoinClientSmoke] late={specialistMission} joined={ConnectedPlayers}/{expectedPlayers} observedLate={latePlayer?.UserId}/build:0x{latePlayer?.BuildCode ?? 0u:X8} ledger=0x{state?.SpecialistPartyBoonCode ?? 0u:X8} build=0x{localPlayer?.BuildCode ?? 0u:X8} hud={directHud?.PartyBoonHudObservedMask ?? 0}/match:{directHud?.PartyBoonHudLocalBuildMatchObserved}/framed:{directHud?.PartyBoonHudFramingObserved}/overlap:{directHud?.PartyBoonHudOverlapFreeObserved} sensory={SpecialistRelicBoonPresentation.Presentations}/{SpecialistRelicBoonPresentation.SensorySignals} passed={specialistHeadcountObserved}");
            // The late joiner quits after 0.5 seconds and the early client after 3 seconds.
            yield return new WaitForSecondsRealtime(specialistMission ? 0.5f : 3f);
            // Failure exit codes tell the two roles apart: 77 for the late joiner, 76 for the
            // early client.
            Application.Quit(specialistHeadcountObserved ? 0 : specialistMission ? 77 : 76);
        }

        IEnumerator RunSpecialistLateJoinHost()
        {
            StartHost();
            float connectionDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < connectionDeadline && ConnectedPlayers < 2) yield return null;
            NetworkExpeditionState state = NetworkExpeditionState.Active;
            // Needs exactly two players; a third one already present makes pair false and skips
            // the vote.
            bool pair = ConnectedPlayers == 2 && state != null;
            // The host opens the vote for MoonwellCorruptor and submits option 0 itself only if
            // the vote actually began.
            bool began = pair && state.BeginSpecialistRelicVote(EnemyArchetype.MoonwellCorruptor);
            if (began) state.SubmitSpecialistRelicVote(0);
            float resolutionDeadline = Time.realtimeSinceStartup + 5f;
            // "!= true" treats a null state as unresolved, so a missing state waits out the full 5
            // seconds.
            while (Time.realtimeSinceStartup < resolutionDeadline && state?.SpecialistRelicVote.Resolved != true)
                yield return null;
            NetworkSpecialistRelicVoteState vote = state?.SpecialistRelicVote ?? default;
            uint code = state?.SpecialistPartyBoonCode ?? 0u;
            // Counts spawned players with exactly one VitalWeave stack; before the late join this
            // should be the two voters.
            int originalBuilds = 0;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned &&
                    NetworkHeroBuildCodec.GetStacks(player.BuildCode, BlessingId.VitalWeave) == 1) originalBuilds++;
            // The original pair is ready when the vote resolved, was applied to two players, and
            // both the ledger code and the two builds hold one stack.
            bool original = vote.Resolved && vote.AppliedPlayers == 2 &&
                NetworkHeroBuildCodec.GetStacks(code, BlessingId.VitalWeave) == 1 && originalBuilds == 2;
            Debug.Log($"[NetworkSpecialistLateJoinReady] pair={pair} vote={began}/{vote.Resolved} applied={vote.AppliedPlayers} code=0x{code:X8} builds={originalBuilds}/2 ready={original}");
            // Waits for the third connection after the readiness log, whatever the readiness
            // result.
            float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3) yield return null;
            CoopNetworkPlayer late = null;
            float lateDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < lateDeadline)
            {
                // Polls for up to 5 seconds until the late player is spawned with one VitalWeave
                // stack in its build.
                late = FindPlayerByUserId("specialist-late-late");
                if (late != null && late.IsSpawned &&
                    NetworkHeroBuildCodec.GetStacks(late.BuildCode, BlessingId.VitalWeave) == 1) break;
                yield return null;
            }
            // The recount must reach 3, so the late player, who never voted, must also carry the
            // stack.
            int finalBuilds = 0;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned &&
                    NetworkHeroBuildCodec.GetStacks(player.BuildCode, BlessingId.VitalWeave) == 1) finalBuilds++;
            AscentRuntimeUi hud = FindFirstObjectByType<AscentRuntimeUi>();
            bool hudObserved = hud != null && hud.DevelopmentObservePartyBoonHud(4);
            // AppliedPlayers is still required to be 2, so the late player must get the boon
            // without being counted as applied by the vote.
            bool passed = original && ConnectedPlayers == 3 && late != null && finalBuilds == 3 && hudObserved &&
                vote.AppliedPlayers == 2;
            Debug.Log($"[NetworkSpecialistLateJoinHostSmoke] joined={ConnectedPlayers} late={late?.UserId}/build:0x{late?.BuildCode ?? 0u:X8} allBuilds={finalBuilds}/3 ledger=0x{state?.SpecialistPartyBoonCode ?? 0u:X8} originalApplied={vote.AppliedPlayers} hud={hud?.PartyBoonHudObservedMask ?? 0}/match:{hud?.PartyBoonHudLocalBuildMatchObserved}/framed:{hud?.PartyBoonHudFramingObserved}/overlap:{hud?.PartyBoonHudOverlapFreeObserved} passed={passed}");
            yield return new WaitForSecondsRealtime(2f);
            // Waits 2 seconds before quitting with 0, or 75 on failure.
            Application.Quit(passed ? 0 : 75);
        }
    }
}
