/*
 * Three coroutines on the launcher run automated network smoke checks. Each one starts a host or a
 * client, waits on real-time deadlines for peers and game state, checks the outcome, logs one
 * summary line and quits with code 0 on pass or its own nonzero code on failure. The trio host run
 * spawns three specialist enemies in turn, lands scripted hits for three hero roles on their
 * cooldowns, times each kill and the onset of phase two, and drives a relic vote after each kill.
 * The vote lifecycle pair works together: the client leaves once a vote is active, so the host
 * sees that vote resolve after a disconnect, then starts a second vote that must resolve by
 * timeout. The vault client waits for a timed vault objective to finish, saves one screenshot if
 * asked, and compares local objective state with the replicated snapshot.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private IEnumerator RunNetworkSpecialistTrioHostSmoke()
        {
            StartHost();
            // The join wait only times out; a shortfall is not failed here but shows up later as
            // joined being false.
            float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3)
                yield return null;

            // Each spawned player sets bit (1 << RoleId), so 7 means role ids 0, 1 and 2 are all
            // present. For example, roles 0, 1 and 2 give 1 | 2 | 4 = 7. Users whose id ends in
            // neither suffix keep their current role.
            int roleMask = 0;
            float roleDeadline = Time.realtimeSinceStartup + 2.5f;
            while (Time.realtimeSinceStartup < roleDeadline && roleMask != 7)
            {
                // The mask is rebuilt on every pass so it reflects only the roles held right now.
                roleMask = 0;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player == null || !player.IsSpawned) continue;
                    if (player.UserId.EndsWith("bram", StringComparison.OrdinalIgnoreCase)) player.ServerApproveRole(HeroRoleId.Bram);
                    else if (player.UserId.EndsWith("nox", StringComparison.OrdinalIgnoreCase)) player.ServerApproveRole(HeroRoleId.Nox);
                    roleMask |= 1 << (int)player.RoleId;
                }
                if (roleMask != 7)
                    yield return null;
            }

            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            game?.DevelopmentSetSpawnProtection(999f);
            yield return new WaitForSecondsRealtime(0.8f);

            // The mask is read again after the 0.8 s wait, so joined uses the roles as they stand
            // after approvals had time to apply.
            roleMask = 0;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsSpawned) roleMask |= 1 << (int)player.RoleId;
            }
            bool joined = ConnectedPlayers >= 3 && game != null && roleMask == 7;
            // Baselines are taken here so that reward, defeated count and presentations are later
            // measured as deltas over this run only.
            int startShards = game?.Shards ?? 0;
            int startDefeated = game?.DefeatedEnemies ?? 0;
            int startPresentation = SpecialistRelicPresentation.PresentationSequence;
            EnemyArchetype[] archetypes = new EnemyArchetype[] { EnemyArchetype.MoonwellCorruptor, EnemyArchetype.VaultCustodian, EnemyArchetype.TrialChampion };
            float[] timeToKill = new float[3];
            float[] phaseTwoAt = new float[3];
            HeroRoleDefinition lumi = HeroRoleCatalog.Get(HeroRoleId.Lumi);
            HeroRoleDefinition bram = HeroRoleCatalog.Get(HeroRoleId.Bram);
            HeroRoleDefinition nox = HeroRoleCatalog.Get(HeroRoleId.Nox);

            // When joined is false, no enemy is spawned and every timing stays 0, which fails the
            // range checks below.
            for (int index = 0; joined && index < archetypes.Length; index++)
            {
                EnemyAgent enemy = SpawnNetworkEnemy(new Vector3(0f, 0f, 4f), archetypes[index], false, 0f, EliteModifier.None, 1f);
                yield return null;
                yield return null;
                // A null spawn leaves this index's time-to-kill and phase time at 0, which later
                // fails both range checks.
                if (enemy == null) continue;

                enemy.DevelopmentHoldTimingProbe();
                float startedAt = Time.realtimeSinceStartup;
                // Every timer starts at 0, so each role hits on the first frame. Each timer then
                // advances by the role's AttackCooldown rather than being reset from elapsed, so a
                // long frame is followed by catch-up hits, one per role per frame.
                float nextLumiHit = 0f;
                float nextBramHit = 0f;
                float nextNoxHit = 0f;
                // The 18 s cap ends a fight that never finishes; a time-to-kill near 18 s falls
                // outside every timing window.
                while (enemy != null && !enemy.IsDying && Time.realtimeSinceStartup - startedAt < 18f)
                {
                    float elapsed = Time.realtimeSinceStartup - startedAt;
                    if (elapsed >= nextLumiHit)
                    {
                        // Damage is BaseDamage × 0.55 × 0.34; a BaseDamage of 20 gives 3.74. The
                        // third argument is elapsed milliseconds, with +1 and +2 on the other
                        // roles, so hits landing in the same frame still carry distinct values.
                        enemy.TakeDamage(lumi.BaseDamage * 0.55f * 0.34f, NetworkDamageKind.Basic, Mathf.RoundToInt(elapsed * 1000f), new Vector3(-2f, 0f, -2f));
                        nextLumiHit += lumi.AttackCooldown;
                    }
                    // The enemy is checked again because the previous hit may already have killed
                    // it.
                    if (enemy != null && !enemy.IsDying && elapsed >= nextBramHit)
                    {
                        enemy.TakeDamage(bram.BaseDamage * 0.68f * 0.34f, NetworkDamageKind.Secondary, Mathf.RoundToInt(elapsed * 1000f) + 1, new Vector3(0f, 0f, -2f));
                        nextBramHit += bram.AttackCooldown;
                    }
                    if (enemy != null && !enemy.IsDying && elapsed >= nextNoxHit)
                    {
                        enemy.TakeDamage(nox.BaseDamage * 0.55f * 0.34f, NetworkDamageKind.BasicProjectile, Mathf.RoundToInt(elapsed * 1000f) + 2, new Vector3(2f, 0f, -2f));
                        nextNoxHit += nox.AttackCooldown;
                    }
                    // Only the first frame where SpecialistPhaseTwo is seen is recorded; if it is
                    // never seen, the value stays 0.
                    if (enemy != null && phaseTwoAt[index] <= 0f && enemy.SpecialistPhaseTwo) phaseTwoAt[index] = elapsed;
                    yield return null;
                }
                timeToKill[index] = Time.realtimeSinceStartup - startedAt;

                // One 2 s deadline covers both the vote becoming active and the vote resolving.
                // index % 3 submits choices 0, 1 and 2 across the three enemies.
                float voteDeadline = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < voteDeadline && !(NetworkExpeditionState.Active?.SpecialistRelicVote.Active ?? false))
                    yield return null;
                NetworkExpeditionState.Active?.SubmitSpecialistRelicVote(index % 3);
                while (Time.realtimeSinceStartup < voteDeadline && !(NetworkExpeditionState.Active?.SpecialistRelicVote.Resolved ?? false))
                    yield return null;
                yield return new WaitForSecondsRealtime(1.15f);
            }

            yield return new WaitForSecondsRealtime(1.2f);
            // With no game the delta is 0, which fails the reward check.
            int reward = (game?.Shards ?? startShards) - startShards;
            int defeated = (game?.DefeatedEnemies ?? startDefeated) - startDefeated;
            // The allowed kill-time windows are 7–11 s, 9–14 s and 10–16 s for the three
            // archetypes in order.
            bool timingInRange = timeToKill[0] >= 7f && timeToKill[0] <= 11f && timeToKill[1] >= 9f && timeToKill[1] <= 14f && timeToKill[2] >= 10f && timeToKill[2] <= 16f;
            // Phase two must begin between 35% and 65% of the kill time; a 10 s kill needs it
            // between 3.5 s and 6.5 s. A zero kill time makes the ratio NaN, and every comparison
            // on NaN is false.
            bool phaseInRange = phaseTwoAt[0] / timeToKill[0] >= 0.35f && phaseTwoAt[0] / timeToKill[0] <= 0.65f && phaseTwoAt[1] / timeToKill[1] >= 0.35f && phaseTwoAt[1] / timeToKill[1] <= 0.65f && phaseTwoAt[2] / timeToKill[2] >= 0.35f && phaseTwoAt[2] / timeToKill[2] <= 0.65f;
            int relicPresentations = SpecialistRelicPresentation.PresentationSequence - startPresentation;
            NetworkSpecialistRelicVoteState vote = NetworkExpeditionState.Active?.SpecialistRelicVote ?? default(NetworkSpecialistRelicVoteState);
            // A pass needs three defeats, three relic presentations covering mask 7, three
            // resolved votes, three applied players and exactly 54 shards earned.
            bool passed = joined && timingInRange && phaseInRange && defeated == 3 && relicPresentations == 3 && SpecialistRelicPresentation.PresentationMask == 7 && vote.ResolvedCount == 3 && vote.AppliedPlayers == 3 && reward == 54;
            Debug.Log($"[NetworkSpecialistTrioHostSmoke] joined={joined}/roles:0x{roleMask:X} ttk={timeToKill[0]:0.0}/{timeToKill[1]:0.0}/{timeToKill[2]:0.0}s phaseAt={phaseTwoAt[0]:0.0}/{phaseTwoAt[1]:0.0}/{phaseTwoAt[2]:0.0}s defeated={defeated} relics={relicPresentations}/mask:{SpecialistRelicPresentation.PresentationMask} votes={vote.ResolvedCount}/applied:{vote.AppliedPlayers}/winner:{vote.Winner} reward={reward} passed={passed}");
            yield return new WaitForSecondsRealtime(1.5f);
            // Exit code 65 marks a failed trio run.
            Application.Quit(passed ? 0 : 65);
        }

        private IEnumerator RunNetworkSpecialistVoteLifecycleClientSmoke()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            // The client needs only two connected players: itself and the host.
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 2)
                yield return null;

            float voteDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < voteDeadline && !(NetworkExpeditionState.Active?.SpecialistRelicVote.Active ?? false))
                yield return null;

            bool joined = ConnectedPlayers >= 2;
            bool voteActive = NetworkExpeditionState.Active?.SpecialistRelicVote.Active ?? false;
            // A value of -1 in the log means no expedition state was active.
            int responses = NetworkExpeditionState.Active?.SpecialistRelicResponseCount ?? -1;
            Debug.Log($"[NetworkSpecialistVoteLifecycleClientSmoke] joined={joined} vote={voteActive} responses={responses} disconnecting=True passed={joined && voteActive}");
            // The flag is set before Shutdown, so this deliberate disconnect is not handled as a
            // connection loss to recover from.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            // Exit code 70 marks a failed client lifecycle run.
            Application.Quit(joined && voteActive ? 0 : 70);
        }

        private IEnumerator RunNetworkSpecialistVoteLifecycleHostSmoke()
        {
            StartHost();
            float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 2)
                yield return null;

            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            game?.DevelopmentSetSpawnProtection(999f);
            NetworkExpeditionState expedition = NetworkExpeditionState.Active;
            bool joined = ConnectedPlayers >= 2 && game != null && expedition != null;
            // Short-circuiting on joined keeps a null expedition from being used. The host submits
            // choice 1 and leaves the client's ballot to the disconnect.
            bool firstVoteStarted = joined && expedition.BeginSpecialistRelicVote(EnemyArchetype.MoonwellCorruptor);
            if (firstVoteStarted) expedition.SubmitSpecialistRelicVote(1);

            float disconnectDeadline = Time.realtimeSinceStartup + 6f;
            // The wait ends only once the client has left and the vote has resolved, or when 6 s
            // have passed.
            while (Time.realtimeSinceStartup < disconnectDeadline && (ConnectedPlayers >= 2 || !(expedition?.SpecialistRelicVote.Resolved ?? false)))
                yield return null;

            NetworkSpecialistRelicVoteState disconnectVote = expedition?.SpecialistRelicVote ?? default(NetworkSpecialistRelicVoteState);
            // After the disconnect, only the host's ballot should count: winner 1 matches its
            // submitted choice, with one voter and one applied player.
            bool disconnectResolved = ConnectedPlayers == 1 && disconnectVote.Resolved && disconnectVote.ResolvedCount == 1 && disconnectVote.Winner == 1 && disconnectVote.AppliedPlayers == 1 && expedition.SpecialistRelicVoterCount == 1;
            // The timer starts before the second vote begins, so elapsed covers that vote's whole
            // lifetime.
            float timeoutStartedAt = Time.realtimeSinceStartup;
            // Nobody votes in this second round, so it can resolve only by timeout. It must
            // produce winner 0, a cumulative ResolvedCount of 2, and an elapsed time of 7.8–9.5 s.
            bool secondVoteStarted = disconnectResolved && expedition.BeginSpecialistRelicVote(EnemyArchetype.VaultCustodian);

            // The 10 s cap sits above the 9.5 s limit, so a late resolution is still measured
            // rather than cut off.
            float timeoutDeadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < timeoutDeadline && !(expedition?.SpecialistRelicVote.Resolved ?? false))
                yield return null;

            float elapsed = Time.realtimeSinceStartup - timeoutStartedAt;
            NetworkSpecialistRelicVoteState timeoutVote = expedition?.SpecialistRelicVote ?? default(NetworkSpecialistRelicVoteState);
            bool timeoutResolved = secondVoteStarted && timeoutVote.Resolved && timeoutVote.ResolvedCount == 2 && timeoutVote.Winner == 0 && timeoutVote.AppliedPlayers == 1 && elapsed >= 7.8f && elapsed <= 9.5f;
            bool passed = joined && disconnectResolved && timeoutResolved && NetworkExpeditionState.DevelopmentSpecialistRelicVoteLifecycleContract();
            Debug.Log($"[NetworkSpecialistVoteLifecycleHostSmoke] joined={joined} disconnect={disconnectResolved}/winner:{disconnectVote.Winner}/voters:{expedition?.SpecialistRelicVoterCount ?? -1} timeout={timeoutResolved}/elapsed:{elapsed:0.00}s/winner:{timeoutVote.Winner} resolved={timeoutVote.ResolvedCount} applied={timeoutVote.AppliedPlayers} passed={passed}");
            yield return new WaitForSecondsRealtime(.5f);
            // Exit code 69 marks a failed host lifecycle run.
            Application.Quit(passed ? 0 : 69);
        }

        private IEnumerator RunNetworkVaultClientSmoke()
        {
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // A hero is chosen before connecting when the game is still in hero selection, using a
            // 0 s and a 0.5 s argument.
            if (game?.ChoosingHero ?? false) game.SelectHero(SmokeClientRole(), 0f, .5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            // One 25 s deadline is shared by the join wait and the completion wait below.
            float deadline = Time.realtimeSinceStartup + 25f;
            EncounterObjectiveController objective = FindFirstObjectByType<EncounterObjectiveController>();
            // The objective is looked up once before the loop. If it is null, the seal-count
            // condition never holds and the wait runs to the deadline.
            while (Time.realtimeSinceStartup < deadline && (ConnectedPlayers < 3 || !(game?.ObjectiveType == EncounterObjectiveType.TimedVault) || !(objective?.DevelopmentSealCount == 3)))
                yield return null;

            bool joined = IsClient && !IsHost && ConnectedPlayers == 3 && game.NetworkReplicaActive;
            int startShards = game?.Shards ?? -1;
            bool sawPartial = false;
            bool captured = false;
            while (Time.realtimeSinceStartup < deadline && objective?.IsComplete != true)
            {
                int sealMask = objective?.CompletedSealMask ?? 0;
                // sawPartial latches once the mask holds some but not all of the three seal bits,
                // i.e. a value from 1 to 6.
                sawPartial |= sealMask > 0 && sealMask < 7;
                foreach (string argument in Environment.GetCommandLineArgs())
                {
                    // A capture is taken only after a partial seal state has been seen, at most
                    // once, and only when the capture-directory argument is present.
                    if (!sawPartial || captured || !argument.StartsWith("-ascentVaultCaptureDirectory=", StringComparison.Ordinal)) continue;

                    // Waiting for the end of the frame ensures there is a rendered frame to
                    // capture.
                    yield return new WaitForEndOfFrame();
                    string directory = argument.Substring("-ascentVaultCaptureDirectory=".Length);
                    Directory.CreateDirectory(directory);
                    Texture2D capture = ScreenCapture.CaptureScreenshotAsTexture();
                    if (capture == null) throw new InvalidOperationException("Vault client capture requires a rendered frame.");
                    string path = Path.Combine(directory, "Vault-Client.png");
                    File.WriteAllBytes(path, capture.EncodeToPNG());
                    // The texture is destroyed once its PNG bytes have been written.
                    Destroy(capture);
                    Debug.Log("[NetworkVaultClientCapture] path=" + path);
                    captured = true;
                    break;
                }
                yield return null;
            }

            ExpeditionNetworkSnapshot snapshot = NetworkExpeditionState.Active?.Snapshot ?? default(ExpeditionNetworkSnapshot);
            int beaconCount = 0;
            // The scan counts active transforms named "Sealed Rift Beacon" anywhere in the scene;
            // three are expected.
            foreach (Transform candidate in FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (candidate != null && candidate.name == "Sealed Rift Beacon" && candidate.gameObject.activeInHierarchy) beaconCount++;
            }

            // Local objective and snapshot must agree: type 4 with seal mask 7, progress within
            // 0.001 and at least 0.999, a 20-shard bonus on both sides, and status text containing
            // "BONUS EARNED".
            bool passed = joined && sawPartial && objective?.Type == EncounterObjectiveType.TimedVault && objective.IsComplete && objective.CompletedSealMask == 7 && objective.DevelopmentSealPresentationMatches() && beaconCount == 3 && snapshot.ObjectiveType == 4 && snapshot.ObjectiveSealMask == 7 && Mathf.Abs(objective.Progress - snapshot.ObjectiveProgress) < .001f && snapshot.ObjectiveProgress >= .999f && game.Shards - startShards == 20 && snapshot.Shards - startShards == 20 && game.ObjectiveStatus.Contains("BONUS EARNED", StringComparison.Ordinal);
            Debug.Log($"[NetworkVaultClientSmoke] role={SmokeClientRole()} joined={joined} partial={sawPartial} mask={objective?.CompletedSealMask}/{snapshot.ObjectiveSealMask} markers={beaconCount} progress={(objective?.Progress ?? -1f):0.000}/{snapshot.ObjectiveProgress:0.000} bonus={(game?.Shards - startShards ?? -1)}/{snapshot.Shards - startShards} complete={objective?.IsComplete} passed={passed}");
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown();
            yield return null;
            // Exit code 83 marks a failed vault client run.
            Application.Quit(passed ? 0 : 83);
        }
    }
}
