/*
 * Runs a client-side automated check of the revive approach. It joins a host as a client, places
 * the local hero 2.35 units behind a remote player and waits for that player to go down. It then
 * holds a virtual revive input and records how the hero approaches, foot-locks and revives. Each
 * phase is a per-frame wait loop with its own real-time deadline, so a stalled phase falls through
 * to the next one instead of hanging. The outcome is logged in one line and sets the process exit
 * code.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private IEnumerator ReviveApproachClientSmoke()
        {
            AscentGame initialGame = ascentGame ??= FindFirstObjectByType<AscentGame>();
            // Picks the role before connecting, but only while hero selection is showing; the
            // null-conditional keeps a missing game from throwing here.
            if (initialGame?.ChoosingHero ?? false) initialGame.SelectHero(SmokeReviveApproachRole(), 0f, 0.5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float connectDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            CoopNetworkPlayer localPlayer = null;
            CoopNetworkPlayer remotePlayer = null;
            PlayerHero hero = null;
            AscentGame game = null;
            while (Time.realtimeSinceStartup < connectDeadline)
            {
                localPlayer = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                game = ascentGame ??= FindFirstObjectByType<AscentGame>();
                hero = game?.Player;
                remotePlayer = null;
                // The first spawned player this client does not own becomes the revive target;
                // with several remote players, ActivePlayers order decides which.
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player != null && player.IsSpawned && !player.IsOwner)
                    {
                        remotePlayer = player;
                        break;
                    }
                }
                // All conditions must hold on the same frame; if the deadline lapses, the
                // variables keep the last frame's values and the later checks fail.
                if (IsClient && localPlayer != null && localPlayer.PartyReady && hero != null && remotePlayer != null) break;
                yield return null;
            }
            if (localPlayer != null && hero != null && remotePlayer != null)
            {
                // Flattened opposite of the target's facing. For example, a target facing +Z puts
                // the hero 2.35 units toward -Z, turned to face the target; a near-vertical facing
                // falls back to Vector3.back.
                Vector3 anchorFacing = -remotePlayer.transform.forward;
                anchorFacing.y = 0f;
                if (anchorFacing.sqrMagnitude < 0.01f) anchorFacing = Vector3.back;
                // ClampToArena can pull the point inward, which is why anchorDistance must still
                // exceed 2 to pass.
                hero.transform.position = game.ClampToArena(
                    remotePlayer.transform.position + anchorFacing.normalized * 2.35f);
                hero.transform.forward = -anchorFacing.normalized;
            }
            float establishTimeout = Time.realtimeSinceStartup + 3f;
            // Gives the networked player object up to 3 s to follow the moved hero, using
            // PartyDefeatArbitrationSeconds as the distance threshold.
            while (localPlayer != null && hero != null && Time.realtimeSinceStartup < establishTimeout &&
                   Vector3.Distance(localPlayer.transform.position, hero.transform.position) >
                       PartyDefeatArbitrationSeconds)
                yield return null;
            // -1 marks a missing hero or target and fails the > 2 check.
            float anchorDistance = hero != null && remotePlayer != null
                ? Vector3.Distance(hero.transform.position, remotePlayer.transform.position)
                : -1f;

            float supportWaitTimeout = Time.realtimeSinceStartup + 5f;
            // Waits up to 5 s for the target to be downed with at least one down presentation;
            // passing later needs the sequence to be exactly 2.
            while (remotePlayer != null && Time.realtimeSinceStartup < supportWaitTimeout &&
                   (!remotePlayer.IsDowned || remotePlayer.LastDownedPresentationSequence < 1))
                yield return null;

            float reviveWindowTimeout = Time.realtimeSinceStartup + 5f;
            while (game != null && Time.realtimeSinceStartup < reviveWindowTimeout &&
                   (game.ChoosingHero || game.IsHeroIntroPlaying || game.IsRoomTransitioning ||
                    IsRecoveryInputLocked))
                yield return null;
            bool localWindowReady = game != null && !game.ChoosingHero &&
                !game.IsHeroIntroPlaying && !game.IsRoomTransitioning && !IsRecoveryInputLocked;
            // Baselines taken just before the hold, so the pass checks count only events from this
            // run; a null hero gives 0.
            int reviveApproachesBefore = hero?.ReviveApproachesStarted ?? 0;
            int reviveCompletionsBefore = hero?.ReviveApproachesCompleted ?? 0;
            int reviveFootLocksBefore = hero?.ReviveApproachFootLocks ?? 0;
            float wrongTargetInput = 0f;
            float completedRetargetInput = 0f;
            float minimumReleaseDistance = -1f;
            bool sawApproachStop = false;
            bool sawFootLock = false;
            // The hold is set before the loop, which ends once the target is no longer downed or
            // after 9 s.
            hero?.SetVirtualReviveHeld(true);
            float actionTimeout = Time.realtimeSinceStartup + 9f;
            while (remotePlayer != null && remotePlayer.IsDowned && Time.realtimeSinceStartup < actionTimeout)
            {
                if (hero != null && hero.IsApproachingRevive)
                {
                    sawApproachStop = true;
                    // Highest target revive progress seen while still approaching; passing
                    // requires it to stay at or below 0.001, so progress must not start before the
                    // approach ends.
                    wrongTargetInput = Mathf.Max(wrongTargetInput, remotePlayer.ReviveProgress);
                    completedRetargetInput = Mathf.Max(
                        completedRetargetInput, hero.ReviveApproachPresentationPhase);
                    sawFootLock |= hero.DevelopmentReviveApproachAnimationActive;
                }
                // The -1 sentinel makes this record the distance only on the first reviving frame.
                if (hero != null && hero.IsReviving && minimumReleaseDistance < 0f)
                    minimumReleaseDistance = Vector3.Distance(hero.transform.position, remotePlayer.transform.position);
                yield return null;
            }
            hero?.SetVirtualReviveHeld(false);
            // Waits one frame after release so the hero's state reflects the release before it is
            // sampled.
            yield return null;
            float observedApproachDistance = hero?.ReviveApproachDistance ?? 0f;
            // float.MaxValue makes the stance check fail when there is no hero.
            float observedStanceError = hero?.LastReviveApproachStanceError ?? float.MaxValue;
            bool neutralReleaseRetained = hero != null && !hero.IsApproachingRevive && !hero.IsReviving;

            // For example, a first-revive distance of 1.22 against an approach distance of 1.25
            // differs by 0.03 and passes the 0.1 tolerance.
            bool passed = localWindowReady && localPlayer != null && localPlayer.PartyReady &&
                remotePlayer != null && remotePlayer.LastDownedPresentationSequence == 2 &&
                !remotePlayer.IsDowned && hero != null &&
                sawApproachStop && sawFootLock &&
                completedRetargetInput >= 0.62f &&
                hero.ReviveApproachFootLocks > reviveFootLocksBefore &&
                hero.ReviveApproachesStarted == reviveApproachesBefore + 1 &&
                hero.ReviveApproachesCompleted == reviveCompletionsBefore + 1 &&
                wrongTargetInput <= 0.001f && anchorDistance > 2f &&
                Mathf.Abs(minimumReleaseDistance - observedApproachDistance) <= 0.1f &&
                observedStanceError <= 0.1f && neutralReleaseRetained;

            Debug.Log(string.Format(
                "[NetworkReviveApproachClientSmoke] ready={0} inputReady={1} flags=hero:{2}/intro:{3}/transition:{4}/recovery:{5}/runOver:{6}/complete:{7} role={8} stateTx={9} approachTx={10} approach={11} animation={12} phase={13:F3} footLocks={14} starts={15} completions={16} retargets={17} released={18} distance={19:F3}->{20:F3}/{21:F3} stanceError={22:F3} approachProgress={23:F3} targetDowned={24} sequence={25} passed={26}",
                localPlayer?.PartyReady,
                localWindowReady,
                game?.ChoosingHero,
                game?.IsHeroIntroPlaying,
                game?.IsRoomTransitioning,
                IsRecoveryInputLocked,
                game?.IsRunOver,
                game?.IsRunComplete,
                hero?.Role?.Id,
                localPlayer?.DevelopmentOwnerStateSubmissions ?? 0,
                localPlayer?.DevelopmentReviveApproachSubmissions ?? 0,
                sawApproachStop,
                sawFootLock,
                completedRetargetInput,
                hero?.ReviveApproachFootLocks - reviveFootLocksBefore,
                hero?.ReviveApproachesStarted - reviveApproachesBefore,
                hero?.ReviveApproachesCompleted - reviveCompletionsBefore,
                hero?.ReviveTargetRetargets ?? -1,
                neutralReleaseRetained,
                anchorDistance,
                minimumReleaseDistance,
                observedApproachDistance,
                observedStanceError,
                wrongTargetInput,
                remotePlayer?.IsDowned,
                remotePlayer?.LastDownedPresentationSequence ?? -1,
                passed));
            // Unscaled real-time wait, so a changed timeScale does not stretch it.
            yield return new WaitForSecondsRealtime(0.35f);
            if (IsRunning)
            {
                // Set before Shutdown so the flag is already in place when the disconnect occurs.
                suppressDisconnectRecovery = true;
                manager.Shutdown(false);
            }
            yield return null;
            // Exit code 0 means passed and 63 means failed, so an external runner can read the
            // result without parsing the log.
            Application.Quit(passed ? 0 : 63);
        }
    }
}
