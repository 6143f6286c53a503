/*
 * Runs one networked revive-interrupt smoke test as two coroutines, one per process: the host
 * downs its own player, and the client walks its hero behind that player and holds a virtual
 * revive. Neither side sends messages to the other. Each reads replicated player state such as
 * ReviveProgress, RevivePresentationTargetId, LastReviveInterruptionReason and
 * LastDownedPresentationSequence to move through the same stages. Those stages are approach,
 * cancel (a plain release, or a pause menu when -ascentReviveMenuCancelSmoke is passed), a
 * re-down, a hit that interrupts the revive, and a final revive. Each side logs one tagged result
 * line and quits with 0 on success, or 64 (host) or 65 (client) on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private IEnumerator HostReviveStartupSmoke()
        {
            // Hero selection must happen before StartHost, and only while the game is still on the
            // hero-choice screen.
            ascentGame = ascentGame ?? FindFirstObjectByType<AscentGame>();
            if (ascentGame?.ChoosingHero == true)
                ascentGame.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            StartHost();
            float readyTimeout = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            CoopNetworkPlayer ownerPlayer = null;
            CoopNetworkPlayer remotePlayer = null;
            while (Time.realtimeSinceStartup < readyTimeout)
            {
                // The owned player is the host's own downed target. Any other spawned player
                // counts as the reviver; with more than two players, the last non-owner enumerated
                // wins.
                foreach (CoopNetworkPlayer activePlayer in CoopNetworkPlayer.ActivePlayers)
                {
                    if (activePlayer == null || !activePlayer.IsSpawned) continue;
                    if (activePlayer.IsOwner) ownerPlayer = activePlayer; else remotePlayer = activePlayer;
                }
                // Breaks only once the client's player reports PartyReady. If the grace period
                // runs out instead, the later null checks let the run continue to a failed result.
                if (ConnectedPlayers >= 2 && ownerPlayer != null && remotePlayer?.PartyReady == true) break;
                yield return null;
            }
            ascentGame = ascentGame ?? FindFirstObjectByType<AscentGame>();
            // A very long spawn protection keeps stray damage out of the test. It is lifted only
            // around the deliberate hit below.
            ascentGame?.DevelopmentSetSpawnProtection(999f);
            float positionTimeout = Time.realtimeSinceStartup + 4f;
            // Stays at -1 when either player is missing. The loop below is then skipped, and the
            // distance > 2 check in passed fails.
            float distance = ownerPlayer != null && remotePlayer != null
                ? Vector3.Distance(ownerPlayer.transform.position, remotePlayer.transform.position) : -1f;
            // Waits up to four seconds for the client's hero to settle 2.05 to 2.6 units away. The
            // client places it 2.35 units behind this player, which falls in that band.
            while (ownerPlayer != null && remotePlayer != null && Time.realtimeSinceStartup < positionTimeout
                && (distance < 2.05f || distance > 2.6f))
            {
                distance = Vector3.Distance(ownerPlayer.transform.position, remotePlayer.transform.position);
                yield return null;
            }
            bool ready = ConnectedPlayers >= 2 && ownerPlayer != null && remotePlayer != null && remotePlayer.PartyReady;
            // The first forced down. Along with the forced revive and the second down/revive pair
            // below, it gives the four presentation events that passed expects (sequence == 4).
            ownerPlayer?.DevelopmentForceServerDowned();
            ownerPlayer?.DevelopmentSetServerBleedoutRemaining(20f);
            float approachingPeak = 0f;
            float arrivalTimeout = Time.realtimeSinceStartup + 10f;
            // Records the highest revive progress, then waits for it to drop back near zero after
            // passing 0.16. The client holds until 0.2 before cancelling. ulong.MaxValue as the
            // presentation target means the reviver no longer shows a revive target.
            while (ownerPlayer != null && Time.realtimeSinceStartup < arrivalTimeout)
            {
                approachingPeak = Mathf.Max(approachingPeak, ownerPlayer.ReviveProgress);
                if (approachingPeak >= 0.16f && ownerPlayer.ReviveProgress <= 0.02f
                    && remotePlayer?.RevivePresentationTargetId == ulong.MaxValue) break;
                yield return null;
            }
            bool cancelObserved = ownerPlayer != null && ownerPlayer.IsDowned
                && approachingPeak >= 0.16f && ownerPlayer.ReviveProgress <= 0.02f
                && remotePlayer?.RevivePresentationTargetId == ulong.MaxValue;
            ownerPlayer?.DevelopmentForceServerRevived();
            yield return new WaitForSecondsRealtime(0.5f);

            // Baselines taken before the hit, so the check can demand exactly one new interruption
            // and a lower health.
            int hitInterruptions = remotePlayer?.ServerReviveInterruptions ?? 0;
            float hitHealth = remotePlayer?.Health ?? 0f;
            ownerPlayer?.DevelopmentForceServerDowned();
            ownerPlayer?.DevelopmentSetServerBleedoutRemaining(20f);
            float hitTimeout = Time.realtimeSinceStartup + 8f;
            // The hit must land mid-revive. The loop waits until progress reaches 0.16, or until
            // eight seconds pass.
            while (ownerPlayer != null && Time.realtimeSinceStartup < hitTimeout && ownerPlayer.ReviveProgress < 0.16f)
                yield return null;
            float hitProgress = ownerPlayer?.ReviveProgress ?? 0f;
            // Protection is dropped just for the damage call and restored right after, so only
            // this 12-point hit can interrupt the revive.
            ascentGame?.DevelopmentEndSpawnProtection();
            remotePlayer?.ApplyServerDamage(12f, ownerPlayer != null
                ? ownerPlayer.transform.position : Vector3.zero);
            ascentGame?.DevelopmentSetSpawnProtection(999f);
            yield return new WaitForSecondsRealtime(0.35f);
            bool hitConfirmed = ownerPlayer != null && ownerPlayer.IsDowned && hitProgress >= 0.16f
                && remotePlayer != null
                && remotePlayer.Health < hitHealth
                && remotePlayer.LastReviveInterruptionReason == NetworkReviveInterruptionReason.Hit
                && remotePlayer.ServerReviveInterruptions == hitInterruptions + 1
                && remotePlayer.RevivePresentationTargetId == ulong.MaxValue;
            ownerPlayer?.DevelopmentForceServerRevived();
            yield return new WaitForSecondsRealtime(0.35f);

            // Distance here uses a looser lower bound of 2 than the 2.05 the positioning loop
            // waits for.
            bool passed = ready && distance > 2f && distance <= 2.6f
                && cancelObserved && hitConfirmed
                && ownerPlayer != null && ownerPlayer.LastDownedPresentationSequence == 4;
            Debug.Log($"[NetworkReviveInterruptHostSmoke] ready={ready} role={remotePlayer?.RoleId} "
                + $"delay={SmokeArgumentInt("-ascentNetworkMotionDelayMs=")}ms "
                + $"distance={distance:F3} cancelPeak={approachingPeak:F3} cancelReleased={cancelObserved} "
                + $"hitProgress={hitProgress:F3} health={hitHealth:F1}->{remotePlayer?.Health ?? -1f:F1} "
                + $"reason={remotePlayer?.LastReviveInterruptionReason} "
                + $"interruptions={remotePlayer?.ServerReviveInterruptions - hitInterruptions} "
                + $"sequence={ownerPlayer?.LastDownedPresentationSequence ?? -1} passed={passed}");
            yield return new WaitForSecondsRealtime(0.65f);
            // Suppressing disconnect recovery before Shutdown keeps the launcher's recovery path
            // from reacting to this planned shutdown.
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            // The yield gives Shutdown a frame before quitting. Exit code 64 tells a host failure
            // apart from the client's 65.
            Application.Quit(passed ? 0 : 64);
        }

        private IEnumerator ClientReviveStartupSmoke()
        {
            // Selects the variant where opening the pause menu, not releasing the revive input,
            // must cancel the revive.
            bool cancelMenuSmoke = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentReviveMenuCancelSmoke") >= 0;
            ascentGame = ascentGame ?? FindFirstObjectByType<AscentGame>();
            if (ascentGame?.ChoosingHero == true)
                ascentGame.SelectHero(SmokeReviveApproachRole(), 0f, 0.5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float spawnTimeout = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            CoopNetworkPlayer ownerPlayer = null;
            CoopNetworkPlayer approachTarget = null;
            PlayerHero approachingHero = null;
            while (Time.realtimeSinceStartup < spawnTimeout)
            {
                // The local client's player object is this client's hero on the network. The first
                // non-owned spawned player is taken as the host's player to revive.
                ownerPlayer = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                ascentGame = ascentGame ?? FindFirstObjectByType<AscentGame>();
                approachingHero = ascentGame?.Player;
                approachTarget = null;
                foreach (CoopNetworkPlayer activePlayer in CoopNetworkPlayer.ActivePlayers)
                {
                    if (activePlayer != null && activePlayer.IsSpawned && !activePlayer.IsOwner)
                    {
                        approachTarget = activePlayer;
                        break;
                    }
                }
                if (IsClient && ownerPlayer?.PartyReady == true && approachingHero != null && approachTarget != null) break;
                yield return null;
            }

            if (ownerPlayer != null && approachingHero != null && approachTarget != null)
            {
                // Takes the direction behind the target, flattened to the ground. If it is nearly
                // vertical (horizontal length under 0.1), it falls back to world back. For
                // example, with a target facing +Z the hero lands 2.35 units at -Z and faces +Z
                // toward it. ClampToArena can shorten this near walls.
                Vector3 approachDirection = -approachTarget.transform.forward;
                approachDirection.y = 0f;
                if (approachDirection.sqrMagnitude < 0.01f) approachDirection = Vector3.back;
                approachingHero.transform.position = ascentGame.ClampToArena(
                    approachTarget.transform.position + approachDirection.normalized * 2.35f);
                approachingHero.transform.forward = -approachDirection.normalized;
            }
            if (cancelMenuSmoke) ascentGame?.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());

            float proximityTimeout = Time.realtimeSinceStartup + 4f;
            // Waits up to four seconds for the owned network player to follow the moved hero. The
            // distance is compared against PartyDefeatArbitrationSeconds.
            while (ownerPlayer != null && approachingHero != null && Time.realtimeSinceStartup < proximityTimeout
                && Vector3.Distance(ownerPlayer.transform.position, approachingHero.transform.position)
                    > PartyDefeatArbitrationSeconds)
                yield return null;
            bool ready = ownerPlayer?.PartyReady == true;

            float downedTimeout = Time.realtimeSinceStartup + 5f;
            // Sequence 1 marks the host's first forced down. Reviving starts only after it is
            // seen, or after five seconds.
            while (approachTarget != null && Time.realtimeSinceStartup < downedTimeout
                && approachTarget.LastDownedPresentationSequence < 1)
                yield return null;
            // In menu mode the hero is placed again after the down, along world axes, 2.35 units
            // behind and facing forward. One extra frame passes before the diagnostic line, so it
            // shows the state gameplay flags see.
            if (cancelMenuSmoke)
            {
                ascentGame?.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
                if (approachingHero != null && approachTarget != null)
                {
                    approachingHero.transform.position = ascentGame.ClampToArena(
                        approachTarget.transform.position + Vector3.back * 2.35f);
                    approachingHero.transform.forward = Vector3.forward;
                }
                float lingerTimeout = Time.realtimeSinceStartup + 3f;
                while (approachingHero != null && ownerPlayer != null && Time.realtimeSinceStartup < lingerTimeout
                    && Vector3.Distance(approachingHero.transform.position, ownerPlayer.transform.position)
                        > PartyDefeatArbitrationSeconds)
                    yield return null;
                yield return null;
                Debug.Log($"[NetworkReviveMenuReady] downed={approachTarget?.IsDowned} "
                    + $"distance={(approachingHero != null && approachTarget != null ? Vector3.Distance(approachingHero.transform.position, approachTarget.transform.position) : -1f):F3} "
                    + $"target={approachingHero?.HasReviveTarget}"
                    + $" flags=hero:{ascentGame?.ChoosingHero}/intro:{ascentGame?.IsHeroIntroPlaying}"
                    + $"/room:{ascentGame?.IsRoomTransitioning}/decision:{ascentGame?.IsSharedDecisionPending}"
                    + $"/pause:{ascentGame?.IsPaused}/over:{ascentGame?.IsRunOver}/complete:{ascentGame?.IsRunComplete}"
                    + $" ui={PcGamepadSupport.IsUiCombatBlocked} suppressed={PcGamepadSupport.IsCombatSuppressed}"
                    + $" recovery={IsRecoveryInputLocked}");
            }
            // Baseline for hand-IK releases. The cancel must add at least one, and cancel plus hit
            // at least two.
            int initialHandIkReleases = approachingHero?.ReviveHandIkReleases ?? 0;
            bool approaching = false;
            approachingHero?.SetVirtualReviveHeld(true);
            float approachingTimeout = Time.realtimeSinceStartup + 8f;
            while (approachTarget != null && Time.realtimeSinceStartup < approachingTimeout
                && approachTarget.ReviveProgress < 0.2f)
            {
                // Ored every frame, so a single frame of approach animation is enough to satisfy
                // the approach condition.
                approaching |= approachingHero?.IsApproachingRevive == true;
                yield return null;
            }
            float cancelPeak = approachTarget?.ReviveProgress ?? 0f;
            AscentRuntimeUi runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            // Menu mode leaves the virtual revive held and opens the pause menu, so only the UI
            // block can stop the revive. The plain mode simply releases.
            if (cancelMenuSmoke) runtimeUi?.DevelopmentTogglePauseMenu();
            else approachingHero?.SetVirtualReviveHeld(false);
            // Always true outside menu mode. In menu mode the UI must block combat, and the hero
            // must be neither reviving nor approaching right after the menu opens.
            bool localStopped = !cancelMenuSmoke
                || PcGamepadSupport.IsUiCombatBlocked && approachingHero != null
                    && !approachingHero.IsReviving && !approachingHero.IsApproachingRevive;
            float suppressionTimeout = Time.realtimeSinceStartup + 6f;
            while (approachTarget != null && Time.realtimeSinceStartup < suppressionTimeout
                && (approachTarget.ReviveProgress > 0.02f || approachingHero?.IsReviving == true))
                yield return null;

            // With a null graphics device, as in headless runs, hand IK is not presented. The
            // release-count checks are then skipped.
            bool revivingHandPresented = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            bool brieflyAcceptedMenuCancel = approachTarget != null && cancelPeak >= 0.16f
                && approachTarget.ReviveProgress <= 0.02f && approachingHero?.IsReviving == false
                && (!revivingHandPresented || approachingHero?.ReviveHandIkReleases > initialHandIkReleases);
            if (cancelMenuSmoke)
            {
                Debug.Log($"[NetworkReviveMenuCancel] localStopped={localStopped} "
                    + $"serverReleased={brieflyAcceptedMenuCancel} "
                    + $"blocked={PcGamepadSupport.IsUiCombatBlocked} "
                    + $"delayMs={SmokeArgumentInt("-ascentNetworkMotionDelayMs=")}");
                // The log above shows the raw server-side result first. The pass flag also
                // requires the local stop, and the menu still blocking combat, before the menu is
                // closed again.
                brieflyAcceptedMenuCancel &= localStopped && PcGamepadSupport.IsUiCombatBlocked;
                runtimeUi?.DevelopmentTogglePauseMenu();
                yield return null;
            }

            // Sequences 2 and 3 follow the host's forced revive and second forced down. The second
            // revive attempt waits for that re-down.
            float pulseTimeout = Time.realtimeSinceStartup + 3f;
            while (approachTarget != null && Time.realtimeSinceStartup < pulseTimeout
                && approachTarget.LastDownedPresentationSequence < 2)
                yield return null;
            float progressTimeout = Time.realtimeSinceStartup + 4f;
            while (approachTarget != null && Time.realtimeSinceStartup < progressTimeout
                && approachTarget.LastDownedPresentationSequence < 3)
                yield return null;

            float healthBeforeHit = approachingHero?.Health ?? 0f;
            approachingHero?.SetVirtualReviveHeld(true);
            float hitReleaseTimeout = Time.realtimeSinceStartup + 8f;
            // This client's player is the one the host damages. The loop ends when its
            // interruption reason turns to Hit, or after eight seconds, and the input is then
            // released.
            while (ownerPlayer != null && Time.realtimeSinceStartup < hitReleaseTimeout
                && ownerPlayer.LastReviveInterruptionReason != NetworkReviveInterruptionReason.Hit)
                yield return null;
            approachingHero?.SetVirtualReviveHeld(false);
            yield return new WaitForSecondsRealtime(0.25f);
            // Requires real damage against the health read before holding, and no revive still
            // running. With graphics, the count must be at least two IK releases over the
            // baseline.
            bool hitReleased = ownerPlayer != null
                && ownerPlayer.LastReviveInterruptionReason == NetworkReviveInterruptionReason.Hit
                && ownerPlayer.LastReviveInterruptionSequence > 0
                && approachingHero != null && approachingHero.Health < healthBeforeHit
                && !approachingHero.IsReviving
                && (!revivingHandPresented || approachingHero.ReviveHandIkReleases >= initialHandIkReleases + 2);

            float finalTimeout = Time.realtimeSinceStartup + 3f;
            while (approachTarget != null && Time.realtimeSinceStartup < finalTimeout
                && approachTarget.LastDownedPresentationSequence < 4)
                yield return null;
            // Sequence 4 with the target no longer downed marks the host's final forced revive. It
            // must be seen within three seconds.
            bool passed = ready && approaching && approachTarget != null && approachTarget.LastDownedPresentationSequence == 4
                && !approachTarget.IsDowned && approachingHero != null && brieflyAcceptedMenuCancel
                && hitReleased;
            Debug.Log($"[NetworkReviveInterruptClientSmoke] ready={ownerPlayer?.PartyReady} role={approachingHero?.Role?.Id} "
                + $"delay={SmokeArgumentInt("-ascentNetworkMotionDelayMs=")}ms approach={approaching} "
                + $"cancelPeak={cancelPeak:F3} cancelReleased={brieflyAcceptedMenuCancel} "
                + $"hitReleased={hitReleased} reason={ownerPlayer?.LastReviveInterruptionReason} "
                + $"handIkReleases={approachingHero?.ReviveHandIkReleases - initialHandIkReleases} "
                + $"health={healthBeforeHit:F1}->{approachingHero?.Health ?? -1f:F1} "
                + $"sequence={approachTarget?.LastDownedPresentationSequence ?? -1} passed={passed}");
            yield return new WaitForSecondsRealtime(0.35f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            // Exit code 65 marks a client-side failure, apart from the host's 64.
            Application.Quit(passed ? 0 : 65);
        }
    }
}
