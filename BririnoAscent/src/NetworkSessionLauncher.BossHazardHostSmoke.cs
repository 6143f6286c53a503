/*
 * Runs a host-side smoke test of the Rift Warden's hazard telegraphs and ends the application with
 * an exit code that reports the result. Command-line flags choose the variant: an arrival check
 * that stages the boss room, a three-player trio review, slower motion pacing, or a natural
 * review. The coroutine starts the host and waits for enough players. It then spawns one
 * invulnerable boss and forces three boss actions in turn, recording in a bit mask which telegraph
 * counts matched. After that it checks the room and arrival state, logs a one-line summary, shuts
 * the host down and quits.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private IEnumerator NetworkBossHazardPatternHostSmoke()
        {
            string[] commandLine = Environment.GetCommandLineArgs();
            bool arrivalSmoke = Array.IndexOf(commandLine, "-ascentNetworkBossArrivalSmoke") >= 0;
            bool trioReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCompactPartyBossTrioReview") >= 0;
            bool motionReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCompactPartyBossMotionReview") >= 0;
            bool naturalReview = trioReview && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCompactPartyEnemyNaturalReview") >= 0;

            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // Counts as staged whenever this is not an arrival run; in an arrival run it is false
            // if no game exists or staging fails.
            bool roomStaged = !arrivalSmoke || (game?.DevelopmentStageNetworkRiftWardenRoom() ?? false);
            if (!arrivalSmoke && (game?.ChoosingHero ?? false))
            {
                game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            }
            game?.DevelopmentSetSpawnProtection(999f);

            int requiredPlayers = trioReview ? 3 : 2;
            StartHost();

            // Uses real time, so a changed time scale cannot stretch the 25-second join window;
            // the loop also ends as soon as enough players are connected.
            float joinDeadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < requiredPlayers)
            {
                yield return null;
            }

            bool rosterReady = ConnectedPlayers >= requiredPlayers;
            // When the roster is short the boss stays null, which skips every boss step below and
            // forces a failure.
            EnemyAgent boss = rosterReady
                ? SpawnNetworkEnemy(new Vector3(0f, 0f, 2.2f), EnemyArchetype.RiftWarden, true, 0f, EliteModifier.None, 1f)
                : null;
            if (boss != null)
            {
                boss.DevelopmentSetInvulnerable();
                boss.DevelopmentHoldTimingProbe();
            }

            yield return null;
            yield return null;

            if (boss != null)
            {
                boss.DevelopmentSetBossPhase(3);
                boss.transform.forward = Vector3.back;
            }

            yield return new WaitForSecondsRealtime(MigrationBossWeakPointSeconds);

            // These three arrays are parallel and read with the same index: Pulse expects 1
            // telegraph, Cage expects 4 and Sweep expects 4.
            NetworkEnemyAction[] actions = { NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossPrismCage, NetworkEnemyAction.BossPrismSweep };
            BossTelegraphPattern[] patterns = { BossTelegraphPattern.Pulse, BossTelegraphPattern.Cage, BossTelegraphPattern.Sweep };
            int[] expectedCounts = { 1, 4, 4 };
            int localMask = 0;

            for (int i = 0; i < actions.Length && boss != null; i++)
            {
                boss.DevelopmentPrimeBossActionTimingProbe(actions[i]);

                float telegraphDeadline = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < telegraphDeadline
                       && EnemyAttackTelegraph.ActiveBossPatternCount(patterns[i]) < expectedCounts[i])
                {
                    yield return null;
                }

                // The count must match exactly, so too many telegraphs also leaves the bit clear;
                // if all three match, the mask is 1|2|4 = 7.
                if (EnemyAttackTelegraph.ActiveBossPatternCount(patterns[i]) == expectedCounts[i])
                {
                    localMask |= 1 << i;
                }

                // Waits up to 3 seconds for the forced action to finish, so the next action does
                // not overlap its telegraphs.
                float actionDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < actionDeadline && boss.DevelopmentBossAction != NetworkEnemyAction.None)
                {
                    yield return null;
                }

                yield return new WaitForSecondsRealtime(motionReview ? 1.05f : 0.25f);
            }

            if (naturalReview && boss != null)
            {
                boss.enabled = false;
            }

            yield return new WaitForSecondsRealtime(naturalReview ? 12f : 3f);

            ExpeditionRoomEnvironment room = FindFirstObjectByType<ExpeditionRoomEnvironment>();
            EnemyVisual visual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            // Outside arrival runs this passes automatically; otherwise the boss's scale must lie
            // within 0.001 of a uniform 1.65.
            bool arrivalReady = !arrivalSmoke
                || (roomStaged
                    && room != null
                    && room.PrismSanctumReady
                    && visual != null
                    && !visual.RiftWardenArrivalActive
                    && Vector3.Distance(boss.transform.localScale, Vector3.one * 1.65f) < 0.001f);
            bool passed = rosterReady && boss != null && localMask == 7 && arrivalReady;

            Debug.Log(string.Format(
                "[NetworkBossHazardPatternHostSmoke] roster={0}/{1} localMask=0x{2:X} connected={3} roomStaged={4} arrivalReady={5} scale={6} passed={7}",
                rosterReady, requiredPlayers, localMask, ConnectedPlayers, roomStaged, arrivalReady, boss?.transform.localScale, passed));

            if (IsRunning)
            {
                // Set before shutdown so that the host stopping is not handled as a lost
                // connection to recover from.
                suppressDisconnectRecovery = true;
                manager.Shutdown(false);
            }

            yield return null;

            // Exit code 0 means passed and 67 means failed; the frame yielded above lets the
            // shutdown proceed first.
            Application.Quit(passed ? 0 : 67);
        }
    }
}
