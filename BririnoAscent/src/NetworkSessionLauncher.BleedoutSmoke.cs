/*
 * Runs four smoke checks of the downed bleedout timer across a host and a client session. Each
 * check polls every frame against real-time deadlines, logs one summary line and quits with exit
 * code 0 on pass or its own nonzero code on failure. In the timer check, the host downs the remote
 * player through development hooks and sets its timer and revive progress, while the client
 * compares its networked player with its local hero and UI. In the reconnect check, the host downs
 * the player with a partial revive and the client disconnects. The `-ascentBleedoutAbandonSmoke`
 * argument then makes the client quit and the host expect the run to end; without it, the client
 * rejoins and both sides check the restored state. The checks share the `manager`,
 * `suppressDisconnectRecovery` and `ascentGame` members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Collections;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Client side of the timer check: it joins, waits to be downed, then checks the timer,
        /// countdown and revive progress against the local hero and waits for the run to end.
        /// </summary>
        private IEnumerator RunClientDuringBossBleedoutSmoke()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            // Waits up to 12 real seconds for the client to connect and for its player object to
            // carry a `CoopNetworkPlayer`. The assignment inside the condition keeps the last
            // component found, so `localPlayer` stays null if the deadline passes first.
            var deadline = Time.realtimeSinceStartup + 12f;
            CoopNetworkPlayer localPlayer = null;
            while (Time.realtimeSinceStartup < deadline
                   && (!IsClient
                       || (localPlayer = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>())
                           == null))
                yield return null;
            // Waits up to 6 seconds for the host to down this player. The loop ends early once
            // `IsDowned` is true or the player is null.
            var stableUntil = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < stableUntil
                   && localPlayer != null
                   && !localPlayer.IsDowned)
                yield return null;
            var localHero = FindFirstObjectByType<AscentGame>()?.Player;
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            // Gives the local hero up to 2 seconds to be downed and to own a downed timer, since
            // the `mirrored` test below needs both.
            var heroDownedBy = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < heroDownedBy
                   && localHero != null
                   && (!localHero.IsDowned || !localHero.HasDownedTimer))
                yield return null;
            var bossRemaining = localPlayer?.DownedTimeRemaining ?? 0f;
            var bossDuration = localPlayer?.DownedDuration ?? 0f;
            // This is the gap between the hero's and the networked player's remaining time.
            // Example: 29.95 against 30.02 gives 0.07, under the 0.12 tolerance. With no hero,
            // `float.MaxValue` makes the tolerance test fail.
            var startError = localHero == null
                ? float.MaxValue
                : Mathf.Abs(localHero.DownedTimeRemaining - bossRemaining);
            // The mirror holds only if both sides are downed with a positive duration and
            // remaining time, the start times agree within 0.12 s, and the UI reports combat
            // inputs disabled.
            var mirrored = localPlayer != null
                           && localPlayer.IsDowned
                           && bossDuration > 0f
                           && bossRemaining > 0f
                           && localHero != null
                           && localHero.IsDowned
                           && localHero.HasDownedTimer
                           && startError < 0.12f
                           && ui != null
                           && ui.DownedCombatInputsDisabled;
            // After 0.3 real seconds the remaining time must have fallen by more than 0.15 s.
            // Example: 30.00 to 29.70 passes, 30.00 to 29.90 fails. This also requires `mirrored`.
            yield return new WaitForSecondsRealtime(0.3f);
            var bossAfterOneTick = localPlayer?.DownedTimeRemaining ?? 0f;
            var independentCountdown = mirrored
                                        && bossAfterOneTick < bossRemaining - 0.15f;
            // Waits up to 2 seconds until both revive progress values reach 0.25; the host sets
            // 0.35 on its side.
            var progressDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < progressDeadline
                   && (localPlayer == null || localPlayer.ReviveProgress < 0.25f
                       || localHero == null || localHero.DownedReviveProgress < 0.25f))
                yield return null;
            var bossProgress = localPlayer?.ReviveProgress ?? 0f;
            var heroProgress = localHero?.DownedReviveProgress ?? 0f;
            // Both values must be at least 0.25 and differ by less than 0.11. Example: 0.35 and
            // 0.30 differ by 0.05, so the check passes.
            var independentProgress = bossProgress >= 0.25f && heroProgress >= 0.25f
                && Mathf.Abs(heroProgress - bossProgress) < 0.11f;
            // Waits up to 4 seconds for the run to end. `expired` also needs the run end reason to
            // match exactly.
            var expiredGame = FindFirstObjectByType<AscentGame>();
            var expiredDeadline = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < expiredDeadline
                   && expiredGame != null && !expiredGame.IsRunOver)
                yield return null;
            var expired = expiredGame != null
                          && expiredGame.IsRunOver
                          && expiredGame.RunEndReason == "IXDETRA LOST TO THE RIFT";
            var passed = mirrored
                         && independentCountdown
                         && independentProgress
                         && expired;
            // The delay is read from the same argument the host uses to size its wait before
            // reading progress back.
            Debug.Log($"[NetworkBleedoutClientSmoke] "
                      + $"delay={SmokeArgumentInt("-ascentNetworkBleedoutMirrorDelayMs=")}ms "
                      + $"mirror={mirrored} error={startError:F3}s "
                      + $"duration={bossDuration:F1} "
                      + $"remaining={bossRemaining:F2}->{bossAfterOneTick:F2} "
                      + $"countdown={independentCountdown} "
                      + $"progress={bossProgress:F2}/{heroProgress:F2}/{independentProgress} "
                      + $"result={expired} reason={expiredGame?.RunEndReason} passed={passed}");
            // The suppress flag is set before every deliberate shutdown in these checks.
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown(discardBufferedMessages: false);
            }

            // Yields one frame between shutdown and quitting. This client check fails with code
            // 43.
            yield return null;
            Application.Quit(passed ? 0 : 43);
        }

        /// <summary>
        /// Host side of the timer check. It downs the first remote player and checks the server
        /// timer, countdown, progress and expiry.
        /// </summary>
        private IEnumerator RunHostDuringBossBleedoutSmoke()
        {
            // Waits up to 12 seconds for two connected players and for the host's own player
            // object.
            StartHost();
            var joinDeadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < joinDeadline
                   && (ConnectedPlayers < 2
                       || manager.LocalClient?.PlayerObject == null))
                yield return null;

            // The target is the first spawned active player that the host does not own, searched
            // again each frame for up to 3 seconds.
            CoopNetworkPlayer boss = null;
            var targetDeadline = Time.realtimeSinceStartup + 3f;
            while (boss == null && Time.realtimeSinceStartup < targetDeadline)
            {
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player != null && player.IsSpawned && !player.IsOwner)
                    {
                        boss = player;
                        break;
                    }
                }

                if (boss == null)
                    yield return null;
            }

            // Waits up to 3 seconds for the target's user id to be set and its health to be
            // positive before acting on it.
            var nameDeadline = Time.realtimeSinceStartup + 3f;
            while (boss != null && Time.realtimeSinceStartup < nameDeadline
                   && (string.IsNullOrWhiteSpace(boss.UserId) || boss.Health <= 0f))
                yield return null;

            var joined = boss != null && ConnectedPlayers >= 2;
            var game = FindFirstObjectByType<AscentGame>();
            // Spawn protection is ended before forcing the downed state.
            game?.DevelopmentEndSpawnProtection();
            boss?.DevelopmentForceServerDowned();
            yield return new WaitForSecondsRealtime(0.25f);
            var startRemaining = boss?.DownedTimeRemaining ?? 0f;
            var startDuration = boss?.DownedDuration ?? 0f;
            // The timer counts as started when the target is downed and its duration equals
            // `PlayerHero.DownedDurationFor` the game's difficulty (Standard with no game). After
            // the 0.25 s wait, the remaining time must also be within 1 s of that duration.
            var timerStarted = boss != null && boss.IsDowned
                               && Mathf.Approximately(
                                   startDuration,
                                   PlayerHero.DownedDurationFor(
                                       game?.DifficultyId
                                       ?? ExpeditionDifficultyId.Standard))
                               && startRemaining > startDuration - 1f;

            // After 0.35 s more, the remaining time must fall by more than 0.2 s and still be
            // positive.
            yield return new WaitForSecondsRealtime(0.35f);
            var afterWallClockSecond = boss?.DownedTimeRemaining ?? 0f;
            var independentCountdown = timerStarted
                && afterWallClockSecond < startRemaining - 0.2f
                && afterWallClockSecond > 0f;

            // Sets progress to 0.35, then waits the client's mirror delay plus 0.25 s, at least
            // 0.2 s. Example: a 500 ms delay gives 0.75 s, and no delay gives 0.25 s.
            boss?.DevelopmentSetServerReviveProgress(0.35f);
            yield return new WaitForSecondsRealtime(
                Mathf.Max(0.2f,
                    SmokeArgumentInt("-ascentNetworkBleedoutMirrorDelayMs=")
                    / 1000f + 0.25f));
            var preservedProgress = boss?.ReviveProgress ?? 0f;
            // Progress must stay in (0.3, 0.35], so it has neither been reset nor grown past the
            // value set.
            var progressPreserved = preservedProgress > 0.3f
                                    && preservedProgress <= 0.35f;

            // With 0.65 s of bleedout left, the run gets up to 3 seconds to end with the expected
            // reason.
            boss?.DevelopmentSetServerBleedoutRemaining(0.65f);
            var expiredDeadline = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < expiredDeadline
                   && game != null && !game.IsRunOver)
                yield return null;
            var expired = game != null && game.IsRunOver
                          && game.RunEndReason == "IXDETRA LOST TO THE RIFT";
            // Waits 0.65 real seconds after the expiry check before logging and shutting down.
            yield return new WaitForSecondsRealtime(0.65f);
            var passed = joined && timerStarted && independentCountdown
                         && progressPreserved && expired;
            Debug.Log($"[NetworkBleedoutHostSmoke] joined={joined} timer={timerStarted} "
                      + $"duration={startDuration:F1} "
                      + $"remaining={startRemaining:F2}->{afterWallClockSecond:F2} "
                      + $"countdown={independentCountdown} "
                      + $"progress={preservedProgress:F2}/{progressPreserved} "
                      + $"expired={expired} reason={game?.RunEndReason} passed={passed}");
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown(discardBufferedMessages: false);
            }
            yield return null;
            // This host check fails with code 42.
            Application.Quit(passed ? 0 : 42);
        }

        /// <summary>
        /// Client side of the reconnect check. It waits until it is downed with partial progress,
        /// disconnects, then either quits (abandon mode) or rejoins and checks the restored timer.
        /// </summary>
        private IEnumerator RunClientDuringBleedoutAbandonSmoke()
        {
            // Abandon mode is on when the argument appears anywhere on the command line.
            var abandonMode = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBleedoutAbandonSmoke") >= 0;
            SetClientAddress(SmokeClientAddress());
            StartClient();
            CoopNetworkPlayer boss = null;
            var joinDeadline = Time.realtimeSinceStartup + 12f;
            // Polls up to 12 seconds for its own player to be downed with time left and progress
            // above 0.3, matching the 0.35 the host sets.
            while (Time.realtimeSinceStartup < joinDeadline)
            {
                boss = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                if (boss != null && boss.IsDowned
                    && boss.DownedTimeRemaining > 0f
                    && boss.ReviveProgress > 0.3f)
                    break;
                yield return null;
            }
            var beforeDisconnect = boss?.DownedTimeRemaining ?? 0f;
            var revivedBefore = boss?.ReviveProgress ?? 0f;
            // Disconnects deliberately, then waits one frame and 0.85 s before either quitting or
            // rejoining.
            suppressDisconnectRecovery = true;
            if (IsRunning)
                manager.Shutdown(discardBufferedMessages: false);
            yield return null;
            yield return new WaitForSecondsRealtime(0.85f);
            if (abandonMode)
            {
                // In abandon mode the host set 1.2 s of bleedout, so more than 0.7 s must have
                // remained at disconnect. This path quits with 47 without rejoining.
                var passed = beforeDisconnect > 0.7f && revivedBefore > 0.3f;
                Application.Quit(passed ? 0 : 47);
                yield break;
            }
            // Rejoins, then polls up to 8 seconds for a downed player whose `RestoreRevision` is
            // above zero.
            RejoinLastSession();
            var restoreDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < restoreDeadline)
            {
                boss = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                if (IsClient && boss != null && boss.RestoreRevision > 0
                    && boss.IsDowned)
                    break;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.15f);
            var hero = FindFirstObjectByType<AscentGame>()?.Player;
            var restored = boss?.DownedTimeRemaining ?? 0f;
            var restoredProgress = boss?.ReviveProgress ?? 0f;
            // Restored time must exceed 3 s but be at least 0.5 s below the pre-disconnect value.
            // Example: 5.9 before and 4.6 after passes, since 4.6 < 5.4. The hero must also be
            // downed within 0.12 s of the restored time.
            var passedReconnect = beforeDisconnect > MigrationBossWeakPointSeconds
                && revivedBefore > 0.3f
                && restored > 3f && restored < beforeDisconnect - 0.5f
                && restoredProgress > 0.25f
                && boss != null && boss.RestoreRevision > 0 && boss.IsDowned
                && hero != null && hero.IsDowned
                && Mathf.Abs(hero.DownedTimeRemaining - restored) < 0.12f;
            Debug.Log($"[NetworkBleedoutReconnectClientSmoke] "
                      + $"initial={beforeDisconnect:F2}s/{revivedBefore:F2} "
                      + $"restored={restored:F2}s/{restoredProgress:F2} "
                      + $"revision={boss?.RestoreRevision ?? 0} "
                      + $"heroDowned={hero?.IsDowned ?? false} "
                      + $"error={(hero == null ? -1f : Mathf.Abs(hero.DownedTimeRemaining - restored)):F3}s "
                      + $"passed={passedReconnect}");
            suppressDisconnectRecovery = true;
            if (IsRunning)
                manager.Shutdown(discardBufferedMessages: false);
            yield return null;
            // The reconnect client check fails with code 45.
            Application.Quit(passedReconnect ? 0 : 45);
        }

        /// <summary>
        /// Host side of the reconnect check. It downs the remote player with partial progress,
        /// waits for it to leave, then expects either run failure or a restored downed state.
        /// </summary>
        private IEnumerator RunHostDuringBleedoutAbandonSmoke()
        {
            var abandonObjectiveLoss = Array.IndexOf(
                Environment.GetCommandLineArgs(),
                "-ascentBleedoutAbandonSmoke") >= 0;
            StartHost();
            var joinDeadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < joinDeadline
                   && ConnectedPlayers < 2)
                yield return null;
            // Unlike the timer check, this requires positive health and a non-empty user id before
            // choosing a target.
            CoopNetworkPlayer boss = null;
            var targetDeadline = Time.realtimeSinceStartup + 3f;
            while (boss == null && Time.realtimeSinceStartup < targetDeadline)
            {
                foreach (var candidate in CoopNetworkPlayer.ActivePlayers)
                {
                    if (candidate != null && candidate.IsSpawned && !candidate.IsOwner
                        && candidate.Health > 0f
                        && !string.IsNullOrWhiteSpace(candidate.UserId))
                    {
                        boss = candidate;
                        break;
                    }
                }
                if (boss == null)
                    yield return null;
            }
            // The user id is kept so the same player can be found again after it reconnects. The
            // game reference is cached in the shared `ascentGame` member on first use.
            var userId = boss?.UserId ?? string.Empty;
            (ascentGame ??= FindFirstObjectByType<AscentGame>())
                ?.DevelopmentEndSpawnProtection();
            boss?.DevelopmentForceServerDowned();
            yield return new WaitForSecondsRealtime(0.15f);
            // Sets 1.2 s of bleedout in abandon mode, otherwise 6 s. `prepared` then requires more
            // than 0.9 s or 5.7 s left and progress above 0.3.
            boss?.DevelopmentSetServerBleedoutRemaining(
                abandonObjectiveLoss ? 1.2f : 6f);
            boss?.DevelopmentSetServerReviveProgress(0.35f);
            var prepared = boss != null && boss.IsDowned
                && boss.DownedTimeRemaining > (
                    abandonObjectiveLoss ? 0.9f : 5.7f)
                && boss.ReviveProgress > 0.3f;
            // Waits up to 5 seconds for the connected count to drop below two, showing that the
            // client has left.
            var disconnectDeadline = Time.realtimeSinceStartup + 5f;
            var disconnected = false;
            while (Time.realtimeSinceStartup < disconnectDeadline && !disconnected)
            {
                disconnected = ConnectedPlayers < 2;
                if (!disconnected)
                    yield return null;
            }

            // In abandon mode the run must end within 3 seconds with the expected reason. This
            // path fails with code 46.
            if (abandonObjectiveLoss)
            {
                var failureDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < failureDeadline
                       && ascentGame != null && !ascentGame.IsRunOver)
                    yield return null;
                var failed = ascentGame != null && ascentGame.IsRunOver
                    && ascentGame.RunEndReason == "IXDETRA LOST TO THE RIFT";
                var abandonPassed = prepared && disconnected && failed;
                Debug.Log("[NetworkBleedoutAbandonHostSmoke] "
                          + $"prepared={prepared} disconnected={disconnected} "
                          + $"expired={failed} reason={ascentGame?.RunEndReason} "
                          + $"passed={abandonPassed}");
                if (IsRunning)
                {
                    suppressDisconnectRecovery = true;
                    manager.Shutdown(discardBufferedMessages: false);
                }
                yield return null;
                Application.Quit(abandonPassed ? 0 : 46);
                yield break;
            }
            // Otherwise, polls up to 8 seconds for two players and for the target, looked up by
            // user id, to have a `RestoreRevision` above zero.
            var restoreDeadline = Time.realtimeSinceStartup + 8f;
            CoopNetworkPlayer restored = null;
            while (Time.realtimeSinceStartup < restoreDeadline)
            {
                restored = FindPlayerByUserId(userId);
                if (ConnectedPlayers >= 2 && restored != null
                    && restored.RestoreRevision > 0)
                    break;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.15f);
            var restoredRemaining = restored?.DownedTimeRemaining ?? 0f;
            var restoredProgress = restored?.ReviveProgress ?? 0f;
            // The restored player must still be downed with remaining time between 3 s and
            // `MigrationBossWeakPointSeconds`, progress in (0.25, 0.36], and the run not over.
            var failedAttemptPreserved = restored != null && restored.IsDowned
                && restoredRemaining > 3f && restoredRemaining < MigrationBossWeakPointSeconds
                && restoredProgress > 0.25f && restoredProgress <= 0.36f
                && !ascentGame.IsRunOver;
            var passed = prepared && disconnected && failedAttemptPreserved;
            Debug.Log("[NetworkBleedoutReconnectHostSmoke] "
                      + $"prepared={prepared} disconnected={disconnected} "
                      + $"restore={restored?.RestoreRevision ?? 0} "
                      + $"remaining={restoredRemaining:F2}s "
                      + $"progress={restoredProgress:F2} "
                      + $"downed={restored?.IsDowned ?? false} passed={passed}");
            // Waits 1.25 s before shutting down. This host check fails with code 44.
            yield return new WaitForSecondsRealtime(1.25f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown(discardBufferedMessages: false);
            }
            yield return null;
            Application.Quit(passed ? 0 : 44);
        }
    }
}
