/*
 * Runs a development smoke test of the revive HUD and the revive-approach behaviour, then quits
 * the application with exit code 0 on success or 61 on failure. It first trims the companion list
 * to two companions and downs one of them far from the camera to check the off-screen direction
 * indicator. It then has the player walk up to a downed companion once per hero role, checking
 * labels, animation, camera framing, action counters and where the player stops. After that it
 * tests a manual cancel, a switch from one revive target to another, and the HUD while the player
 * is downed. A single `passed` flag gathers every result, and screenshots are saved under the
 * persistent storage path. Each phase moves the actors again and reads counter values before it
 * starts, so the phases depend on running in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Coroutine. Waits are in real time, so they still run out when the game's time scale is
        /// zero or slowed.
        /// </summary>
        private IEnumerator DevelopmentRunReviveApproachSmoke()
        {
            yield return new WaitForSecondsRealtime(2.45f);

            // Walks the list backwards, so `RemoveAt` only shifts entries that have already been
            // visited. The last non-null companion becomes `first` and the next one down becomes
            // `second`. Every other entry is removed, and its GameObject is destroyed if it is
            // non-null. For example, with [A, null, B, C] the result is first=C, second=B, the
            // null entry is dropped, and A is removed and destroyed.
            CoopCompanion first = null;
            CoopCompanion second = null;
            for (int i = Companions.Count - 1; i >= 0; i--)
            {
                CoopCompanion companion = Companions[i];
                if (first == null && companion != null)
                {
                    first = companion;
                }
                else if (second == null && companion != null)
                {
                    second = companion;
                }
                else
                {
                    Companions.RemoveAt(i);
                    if (companion != null)
                    {
                        Destroy(companion.gameObject);
                    }
                }
            }

            // With no player, or with fewer than two live companions, none of the checks can run,
            // so the test fails at once with the same exit code as a failed check.
            if (Player == null || first == null || second == null)
            {
                Debug.LogError("[ReviveApproachSmoke] playerOrTargets=missing passed=False");
                Application.Quit(61);
                yield break;
            }

            string captureFolder = Path.Combine(DevelopmentStorageScope.PersistentPath, "RescueHudCaptures");
            Directory.CreateDirectory(captureFolder);

            // Turning off the companion components stops their Unity updates, so their own logic
            // cannot move them or change their state while the test places them.
            first.enabled = false;
            second.enabled = false;
            second.RestoreCheckpoint(1f, false);
            second.transform.position = ClampToArena(new Vector3(4f, second.transform.position.y, 4f));
            second.transform.position = ClampToArena(new Vector3(0f, second.transform.position.y, -9.5f));
            // Downs `second` (arguments 0 and true, where `RestoreCheckpoint(1f, false)` above
            // brings it back standing) at z = -9.5, where it is expected to be out of view for the
            // direction-indicator check below.
            second.RestoreCheckpoint(0f, true);
            // Two frames pass so the runtime and world UI can react to the downed companion before
            // they are read.
            yield return null;
            yield return null;

            AscentRuntimeUi runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            Camera mainCamera = Camera.main;
            AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            // Projects a point 1.15 units above the companion. Viewport x and y run from 0 to 1
            // across the screen, and z <= 0 means the point is behind the camera. With no main
            // camera the point stays at zero and `offscreen` is false, which fails the HUD check.
            Vector3 viewport = mainCamera != null
                ? mainCamera.WorldToViewportPoint(second.transform.position + Vector3.up * 1.15f)
                : Vector3.zero;
            // Counts as off-screen when the point is behind the camera or within the outer 7.5%
            // margin on any side. For example, x = 0.95 is beyond 0.925, so it counts.
            bool offscreen = mainCamera != null
                && (viewport.z <= 0f || viewport.x < 0.075f || viewport.x > 0.925f || viewport.y < 0.075f || viewport.y > 0.925f);
            // The indicator must be visible, must name the downed companion's role, must contain
            // the fixed status text, and must report more than 8.5 m.
            bool hudPassed = offscreen
                && runtimeUi != null
                && runtimeUi.ReviveDirectionIndicatorVisible
                && runtimeUi.ReviveDirectionIndicatorLabel.Contains(CombatHudText.RoleName(second.Role.Id))
                && runtimeUi.ReviveDirectionIndicatorLabel.Contains("소생 필요")
                && runtimeUi.ReviveDirectionIndicatorDistance > 8.5f
                && runtimeUi.DevelopmentReviveDirectionFits
                && runtimeUi.DevelopmentProbeRescueHudText();
            // `&=` on a bool does not short-circuit, so the world-UI check and the mobile combat
            // text probe run even when earlier checks have already failed.
            hudPassed &= worldUi != null && worldUi.DevelopmentRescuePanelsReady(0);
            hudPassed &= runtimeUi.DevelopmentProbeMobileCombatText();
            Debug.Log(string.Format(
                "[ReviveDirectionSmoke] viewport=({0:0.000},{1:0.000},{2:0.000}) visible={3} label={4} distance={5:0.0}m passed={6}",
                viewport.x,
                viewport.y,
                viewport.z,
                runtimeUi?.ReviveDirectionIndicatorVisible,
                runtimeUi?.ReviveDirectionIndicatorLabel.Replace('\n', '/'),
                runtimeUi?.ReviveDirectionIndicatorDistance,
                hudPassed));
            // Waiting for the end of the frame lets rendering finish before `CaptureScreenshot` is
            // called.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(captureFolder, "01-offscreen.png"));
            yield return null;

            // Bringing `second` back up should remove the direction indicator. After two frames,
            // the indicator must be hidden, its distance must be exactly 0, and its label must be
            // empty.
            second.RestoreCheckpoint(1f, false);
            yield return null;
            yield return null;

            bool directionCleared = !runtimeUi.ReviveDirectionIndicatorVisible
                && runtimeUi.ReviveDirectionIndicatorDistance == 0f
                && runtimeUi.ReviveDirectionIndicatorLabel.Length == 0;
            hudPassed &= directionCleared;
            Debug.Log(string.Format("[ReviveDirectionClearSmoke] cleared={0} passed={1}", directionCleared, directionCleared));

            bool passed = hudPassed;
            // Bit mask of passed roles, one bit per role id. For example, roles with ids 0, 1 and
            // 2 all passing gives 1 | 2 | 4 = 7, which the final check requires.
            int passedRoles = 0;
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                // Clears any revive hold or movement input left from the previous role, and waits
                // a frame so the release is processed before the player is reconfigured.
                Player.SetVirtualReviveHeld(false);
                Player.SetVirtualMove(Vector2.zero);
                yield return null;

                Player.Configure(role);
                // Puts the player at z = -1.15 facing +z and the downed `first` at z = 1.2, a gap
                // of 2.35 along z. The approach starts from this fixed setup for every role.
                Player.transform.position = ClampToArena(new Vector3(0f, Player.transform.position.y, -1.15f));
                Player.transform.forward = Vector3.forward;
                first.transform.position = ClampToArena(new Vector3(0f, first.transform.position.y, 1.2f));
                first.RestoreCheckpoint(0f, true);
                yield return null;
                yield return null;

                // Before the player holds revive, the mobile button must show the idle label,
                // meaning the label built with both flags false. The direction indicator must stay
                // hidden because the downed companion is close.
                bool idleLabel = runtimeUi.DevelopmentMobileReviveVisible
                    && runtimeUi.DevelopmentMobileReviveLabel == RescueHudText.Mobile(CombatHudText.RoleName(first.Role.Id), false, false, 0f)
                    && runtimeUi.DevelopmentMobileReviveFits;
                idleLabel &= !runtimeUi.ReviveDirectionIndicatorVisible && worldUi.DevelopmentRescuePanelsReady(1);
                bool approachLabel = false;
                // Snapshots of the counters. Each counter must rise by exactly one approach start,
                // one completion and at least one foot lock during this role's attempt.
                int startsBefore = Player.ReviveApproachesStarted;
                int completionsBefore = Player.ReviveApproachesCompleted;
                int footLocksBefore = Player.ReviveApproachFootLocks;
                int framingBefore = cameraRig != null ? cameraRig.ReviveFramingApplications : 0;
                float approachProgress = 0f;
                float maxPhase = 0f;
                bool animationSeen = false;
                bool framingSeen = false;
                Player.SetVirtualReviveHeld(true);
                // Holds revive and waits up to 2 real seconds for the channel to begin. Samples
                // are only taken on frames where the player is still approaching.
                float deadline = Time.realtimeSinceStartup + 2f;
                while (!Player.IsReviving && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    if (Player.IsApproachingRevive)
                    {
                        // Keeps the largest revive progress seen during the approach. The check
                        // later requires it to stay at or below 0.001, so progress must not build
                        // up before the channel starts.
                        approachProgress = Mathf.Max(approachProgress, first.ReviveProgress);
                        maxPhase = Mathf.Max(maxPhase, Player.ReviveApproachPresentationPhase);
                        animationSeen |= Player.DevelopmentReviveApproachAnimationActive;
                        framingSeen |= cameraRig != null && cameraRig.ReviveFramingActive;
                        approachLabel |= runtimeUi.DevelopmentMobileReviveVisible
                            && runtimeUi.DevelopmentMobileReviveLabel == RescueHudText.Mobile(CombatHudText.RoleName(first.Role.Id), true, false, 0f)
                            && runtimeUi.DevelopmentMobileReviveFits;
                    }
                }

                // Distance is measured on the horizontal XZ plane only, so differences in height
                // do not count. It must match `ReviveApproachDistance` to within 0.09.
                float stopDistance = Vector2.Distance(
                    new Vector2(Player.transform.position.x, Player.transform.position.z),
                    new Vector2(first.transform.position.x, first.transform.position.z));
                yield return null;
                yield return null;

                // Once channelling, the label must start with the fixed channelling prefix, a
                // newline, and the target's role name. `StartsWith` is used so the rest of the
                // label, which can change, is not compared.
                bool channelLabel = runtimeUi.DevelopmentMobileReviveVisible
                    && runtimeUi.DevelopmentMobileReviveLabel.StartsWith("소생 중 · 계속 누르기\n" + CombatHudText.RoleName(first.Role.Id))
                    && runtimeUi.DevelopmentMobileReviveFits
                    && runtimeUi.DevelopmentMobileCombatMatchesPlayer();
                // Non-short-circuit `&` evaluates all three label results. A failing HUD check
                // clears `passed` but does not clear this role's bit in `passedRoles`.
                bool hudRolePassed = idleLabel & approachLabel & channelLabel;
                passed &= hudRolePassed;
                Debug.Log(string.Format(
                    "[ReviveHudRoleSmoke] role={0} idle={1} approach={2} channel={3} passed={4}",
                    role.DisplayName,
                    idleLabel,
                    approachLabel,
                    channelLabel,
                    hudRolePassed));
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(captureFolder, "02-channel-" + role.DisplayName + ".png"));

                // The player must be channelling and no longer approaching. The counters must show
                // exactly one new start and one new completion, so a repeated approach fails.
                bool countsMatch = Player.IsReviving
                    && !Player.IsApproachingRevive
                    && Player.ReviveApproachesStarted == startsBefore + 1
                    && Player.ReviveApproachesCompleted == completionsBefore + 1;
                // The camera framing offset must fall in (0.3, 1.16], the presentation phase must
                // reach at least 0.62, and the stance error must be no more than 0.09.
                bool rolePassed = countsMatch & animationSeen & framingSeen
                    && cameraRig != null
                    && cameraRig.ReviveFramingApplications > framingBefore
                    && cameraRig.MaximumReviveFramingOffset > 0.3f
                    && cameraRig.MaximumReviveFramingOffset <= 1.16f
                    && maxPhase >= 0.62f
                    && Player.ReviveApproachFootLocks > footLocksBefore
                    && approachProgress <= 0.001f
                    && Mathf.Abs(stopDistance - Player.ReviveApproachDistance) <= 0.09f
                    && Player.LastReviveApproachStanceError <= 0.09f;
                if (rolePassed)
                {
                    passedRoles |= 1 << (int)role.Id;
                }
                else
                {
                    passed = false;
                }

                Debug.Log(string.Format(
                    "[ReviveApproachRoleSmoke] role={0} starts={1} completions={2} animation={3} framing={4}:{5} maxFrameOffset={6:0.000}m phase={7:0.000} footLocks={8} distance={9:0.000}/{10:0.000}m stanceError={11:0.000}m approachProgress={12:0.000} channel={13} passed={14}",
                    role.DisplayName,
                    Player.ReviveApproachesStarted - startsBefore,
                    Player.ReviveApproachesCompleted - completionsBefore,
                    animationSeen,
                    framingSeen,
                    cameraRig?.ReviveFramingApplications - framingBefore,
                    cameraRig?.MaximumReviveFramingOffset,
                    maxPhase,
                    Player.ReviveApproachFootLocks - footLocksBefore,
                    stopDistance,
                    Player.ReviveApproachDistance,
                    Player.LastReviveApproachStanceError,
                    approachProgress,
                    Player.IsReviving,
                    rolePassed));
                // Releasing the hold and waiting 0.12 s lets the channel end before the next
                // role's setup.
                Player.SetVirtualReviveHeld(false);
                yield return new WaitForSecondsRealtime(0.12f);
            }

            Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Lumi));
            Player.transform.position = ClampToArena(new Vector3(0f, Player.transform.position.y, -1.15f));
            first.transform.position = ClampToArena(new Vector3(0f, first.transform.position.y, 1.2f));
            first.RestoreCheckpoint(0f, true);
            // Manual cancel: after two frames of holding revive, the player should be approaching.
            // One frame of movement input should then end the approach without a channel and add
            // exactly one cancel.
            int cancelsBefore = Player.ReviveApproachesCancelled;
            Player.SetVirtualReviveHeld(true);
            yield return null;
            yield return null;

            bool approachStarted = Player.IsApproachingRevive;
            Player.SetVirtualMove(Vector2.right);
            yield return null;

            bool manualCancel = approachStarted
                && !Player.IsApproachingRevive
                && !Player.IsReviving
                && Player.ReviveApproachesCancelled == cancelsBefore + 1;
            Player.SetVirtualReviveHeld(false);
            Player.SetVirtualMove(Vector2.zero);
            yield return null;

            // Retarget setup: both companions are downed close to each other in front of the
            // player, with `first` at x = -0.35 and `second` at x = 0.45.
            Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Nox));
            Player.transform.position = ClampToArena(new Vector3(0f, Player.transform.position.y, -1.25f));
            Player.transform.forward = Vector3.forward;
            first.transform.position = ClampToArena(new Vector3(-0.35f, first.transform.position.y, 1.05f));
            second.transform.position = ClampToArena(new Vector3(0.45f, second.transform.position.y, 1.1f));
            first.RestoreCheckpoint(0f, true);
            second.RestoreCheckpoint(0f, true);
            int retargetsBefore = Player.ReviveTargetRetargets;
            int retargetStartsBefore = Player.ReviveApproachesStarted;
            int retargetCancelsBefore = Player.ReviveApproachesCancelled;
            int markerTransitionsBefore = Player.ReviveSelectionMarkerTransitions;
            bool firstApproach = false;
            bool secondApproach = false;
            bool secondAnimation = false;
            bool markerShown = false;
            Player.SetVirtualReviveHeld(true);
            // Waits up to 2 s for an approach toward `first` that has reached presentation phase
            // 0.18.
            float firstDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < firstDeadline && !firstApproach)
            {
                yield return null;
                firstApproach = Player.CurrentReviveTarget == first
                    && Player.IsApproachingRevive
                    && Player.ReviveApproachPresentationPhase >= 0.18f;
            }

            // Bringing `first` back up in the middle of the approach removes it as a target. The
            // player is then expected to switch to `second`, which accounts for one retarget, one
            // marker transition, a second approach start and one cancel.
            first.RestoreCheckpoint(0.55f, false);
            float secondDeadline = Time.realtimeSinceStartup + 2.5f;
            while (Time.realtimeSinceStartup < secondDeadline && !Player.IsReviving)
            {
                yield return null;
                if (Player.CurrentReviveTarget == second && Player.IsApproachingRevive)
                {
                    secondApproach = true;
                    secondAnimation |= Player.DevelopmentReviveApproachAnimationActive;
                    // The selection marker must name `second`, sit within 0.18 of where it should
                    // be, and match the mobile label for an approach to `second`.
                    markerShown |= Player.ReviveSelectionMarkerVisible
                        && Player.ReviveSelectionLabel == CombatHudText.RoleName(second.Role.Id)
                        && Player.ReviveSelectionMarkerPositionError <= 0.18f
                        && runtimeUi.DevelopmentMobileReviveLabel == RescueHudText.Mobile(CombatHudText.RoleName(second.Role.Id), true, false, 0f);
                }
            }

            bool secondChannel = Player.CurrentReviveTarget == second && Player.IsReviving;
            float recoveryDeadline = Time.realtimeSinceStartup + 3.2f;
            // Keeps holding revive for up to 3.2 s until `second` is no longer downed, so both
            // companions are standing when the result is checked.
            while (second.IsDowned && Time.realtimeSinceStartup < recoveryDeadline)
            {
                yield return null;
            }

            Player.SetVirtualReviveHeld(false);
            yield return null;
            yield return null;

            // After the hold is released, the mobile revive button must be hidden and its label
            // empty.
            bool hudCleared = !runtimeUi.DevelopmentMobileReviveVisible && runtimeUi.DevelopmentMobileReviveLabel.Length == 0;
            bool retargetPassed = firstApproach & secondApproach & secondAnimation & markerShown & secondChannel
                && !first.IsDowned
                && !second.IsDowned
                && Player.ReviveTargetRetargets == retargetsBefore + 1
                && Player.ReviveSelectionMarkerTransitions == markerTransitionsBefore + 1
                && Player.ReviveApproachesStarted == retargetStartsBefore + 2
                && Player.ReviveApproachesCancelled == retargetCancelsBefore + 1
                && !Player.IsApproachingRevive
                && !Player.IsReviving
                && !Player.ReviveSelectionMarkerVisible;
            // Downs the player. The mobile revive UI and the direction indicator must then be
            // hidden, and the combat inputs must be shown as disabled.
            Player.RestoreCheckpointDowned(24f, 0.25f);
            yield return null;
            yield return null;

            bool downedHidden = !runtimeUi.DevelopmentMobileReviveVisible && !runtimeUi.ReviveDirectionIndicatorVisible;
            bool downedCombat = runtimeUi.DownedCombatInputsDisabled && runtimeUi.DevelopmentMobileCombatMatchesPlayer();
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(captureFolder, "03-downed-combat.png"));
            passed &= downedCombat;
            Debug.Log(string.Format("[MobileDownedCombatProbe] disabledAndLabels={0} checkpointFixture=True passed={1}", downedCombat, downedCombat));
            // `==` binds tighter than `&`, so this reads as (passedRoles == 7) & manualCancel & …,
            // and every term is evaluated.
            passed &= passedRoles == 7 & manualCancel & retargetPassed & hudCleared & downedHidden;
            Debug.Log(string.Format("[ReviveHudClearSmoke] cleared={0} downedHidden={1} passed={2}", hudCleared, downedHidden, hudCleared & downedHidden));
            Debug.Log(string.Format(
                "[ReviveRetargetSmoke] firstApproach={0} secondApproach={1} secondAnimation={2} marker={3} markerTransitions={4} secondChannel={5} retargets={6} starts={7} cancels={8} firstRecovered={9} secondRecovered={10} released={11}/{12} passed={13}",
                firstApproach,
                secondApproach,
                secondAnimation,
                markerShown,
                Player.ReviveSelectionMarkerTransitions - markerTransitionsBefore,
                secondChannel,
                Player.ReviveTargetRetargets - retargetsBefore,
                Player.ReviveApproachesStarted - retargetStartsBefore,
                Player.ReviveApproachesCancelled - retargetCancelsBefore,
                !first.IsDowned,
                !second.IsDowned,
                !Player.IsApproachingRevive && !Player.IsReviving,
                !Player.ReviveSelectionMarkerVisible,
                retargetPassed));
            Debug.Log(string.Format(
                "[ReviveApproachSmoke] roles={0} manualCancel={1} cancelled={2} retarget={3} passed={4}",
                passedRoles,
                manualCancel,
                Player.ReviveApproachesCancelled - cancelsBefore,
                retargetPassed,
                passed));

            // The range and recovery check reports through the callback, which folds its result
            // into `passed` before the exit code is chosen.
            Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Lumi));
            yield return DevelopmentCheckRescueRangeAndRecovery(first, second, captureFolder, rangePassed => passed &= rangePassed);
            yield return null;

            Application.Quit(passed ? 0 : 61);
        }
    }
}
