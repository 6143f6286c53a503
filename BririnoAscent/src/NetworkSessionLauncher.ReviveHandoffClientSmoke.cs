/*
 * Runs the client side of the networked revive smoke tests as one coroutine and ends the process
 * with an exit code that reports the result. Command-line switches pick the scenario.
 * SmokeSequence selects a hero, starts the client, waits for its own replica and a downed ally,
 * moves the local hero beside that ally and holds a virtual revive button. The primary client then
 * branches into a voluntary handoff, damage interruption or disconnect check, while the secondary
 * client checks overlap, handoff, protection, camera and boss rune presentation. Each branch logs
 * a tagged summary line, shuts the network manager down and calls Application.Quit with 0 on
 * success or its own nonzero code.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Unity.Netcode;
namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// The secondary argument selects the secondary client's checks. Every path through the
        /// coroutine ends by calling Application.Quit, so the exit code, not a return value,
        /// carries the outcome.
        /// </summary>
        IEnumerator SmokeSequence(bool secondary)
        {
            // Each switch below is read once from the command line at start and is not re-read
            // later in the run.
            bool reviveRescueSmoke = DevelopmentStorageScope.NetworkRescueValidation;
            // The long roster switch counts only when rescue validation is on, so
            // -ascentLongPartyNamesSmoke given alone has no effect.
            bool longRosterSmoke = reviveRescueSmoke && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLongPartyNamesSmoke") >= 0;
            // This is empty unless the handoff switch carries release or menu. A non-empty value
            // sends the primary client into the voluntary handoff branch further down.
            string reviveVoluntaryHandoffMode = RescueVoluntaryHandoffMode();
            bool reviveDamageInterruptSmoke = Array.IndexOf(
                Environment.GetCommandLineArgs(),
                "-ascentReviveDamageInterruptSmoke") >= 0;
            // The target lock switch makes the client leave through its own early branch before
            // any of the revive steps below run.
            bool reviveTargetLockSmoke = Array.IndexOf(
                Environment.GetCommandLineArgs(),
                "-ascentReviveTargetLockSmoke") >= 0;
            // Both downed-party variants also require the target lock switch. Without
            // -ascentReviveTargetLockSmoke they stay false even when they are given.
            bool damageDownedPartySmoke = reviveTargetLockSmoke && Array.IndexOf(
                Environment.GetCommandLineArgs(),
                "-ascentDamageDownedPartySmoke") >= 0;
            bool bossPulseDownedPartySmoke = reviveTargetLockSmoke && Array.IndexOf(
                Environment.GetCommandLineArgs(),
                "-ascentBossPulseDownedPartySmoke") >= 0;
            // With this switch on, a client playing Nox must also send a dash while the remote
            // boss rune is live, or the rune checks fail.
            bool clientDashRuneSmoke = Array.IndexOf(
                Environment.GetCommandLineArgs(), "-ascentClientDashRuneSmoke") >= 0;
            // The result capture applies only to the secondary client. Later in the run it also
            // turns on frame-time sampling and the pause menu probe.
            bool bossRuneResultCapture = secondary && Array.IndexOf(
                Environment.GetCommandLineArgs(), "-ascentNetworkBossRuneResultCapture") >= 0;
            if (bossRuneResultCapture)
            {
                // SmokeArgumentInt reads the number after the given prefix. The window is resized
                // only when both values are positive, and a 0.75 second real-time pause follows
                // before anything else runs.
                int captureWidth = SmokeArgumentInt("-ascentCaptureWidth=");
                int captureHeight = SmokeArgumentInt("-ascentCaptureHeight=");
                if (captureWidth > 0 && captureHeight > 0)
                {
                    Screen.SetResolution(captureWidth, captureHeight, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.75f);
                }
            }
            // The role comes from SmokeReviveApproachRole. It is applied only while hero selection
            // is open, and the replica loop below waits until the local player object reports this
            // same role.
            HeroRoleId reviveApproachRole = SmokeReviveApproachRole();
            // The ??= operator stores the found AscentGame in the field so later lookups reuse it.
            // If no game exists, selectingGame stays null and the selection is skipped.
            AscentGame selectingGame = ascentGame ??= FindFirstObjectByType<AscentGame>();
            if (selectingGame?.ChoosingHero ?? false) selectingGame.SelectHero(reviveApproachRole);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            CoopNetworkPlayer remote = null, downed = null;
            // Polls every frame for up to RematchReconnectGraceSeconds of real time. Each pass
            // re-reads the local player object and takes the first spawned, downed player that is
            // not that object. The loop ends early only when both exist and the role matches; on
            // timeout the last observed values are kept.
            float replicaDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < replicaDeadline)
            {
                remote = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                downed = null;
                foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                    if (candidate != null && candidate.IsSpawned && candidate != remote && candidate.IsDowned) { downed = candidate; break; }
                if (remote != null && downed != null && remote.RoleId == reviveApproachRole) break;
                yield return null;
            }
            // This is recorded once here and required by every pass condition below, so a role
            // mismatch or a missing replica fails the run even if later steps succeed.
            bool approachingPrimary = remote != null && remote.RoleId == reviveApproachRole;
            AscentGame game = ascentGame ??= FindFirstObjectByType<AscentGame>();
            // Target lock variant: the client stands on a healthy ally, waits for a single revive
            // in progress, checks its own downed state and quits with 0 or 52, without reaching
            // the revive steps below.
            if (reviveTargetLockSmoke)
            {
                // Picks the first spawned player that is not downed, which may be this client's
                // own replica, and moves the local hero onto it.
                CoopNetworkPlayer nativeDamageAlly = null;
                foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                    if (candidate != null && candidate.IsSpawned && !candidate.IsDowned) { nativeDamageAlly = candidate; break; }
                if (game?.Player != null && nativeDamageAlly != null)
                    game.Player.transform.position = nativeDamageAlly.transform.position;
                // Waits up to four seconds for exactly one downed player whose revive progress is
                // above 0.15. For example, two downed players both at 0.3 count as 2 and keep the
                // loop waiting; if the count never becomes 1, sharedTargetReady stays false.
                float damageEscortDeadline = Time.realtimeSinceStartup + 4.0f;
                bool sharedTargetReady = false;
                while (Time.realtimeSinceStartup < damageEscortDeadline)
                {
                    int ownedDowned = 0;
                    foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                        if (candidate != null && candidate.IsDowned && candidate.ReviveProgress > 0.15f)
                            ++ownedDowned;
                    if (ownedDowned == 1) { sharedTargetReady = true; break; }
                    yield return null;
                }
                // The conditional operator binds more loosely than ||, so the test applies when
                // either downed-party switch is set and is true otherwise. When it applies, it
                // needs the replica's last survival outcome to be Hit, a positive downed
                // presentation sequence, and the local hero downed.
                bool damageOwnershipPassed = damageDownedPartySmoke || bossPulseDownedPartySmoke ? remote != null
                    && remote.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit
                    && remote.LastDownedPresentationSequence > 0
                    && game?.Player?.IsDowned == true : true;
                // Because && binds tighter than ||, this is true when the boss pulse switch is
                // off; otherwise the replica's last survival action must be BossPulse.
                bool bossOwnershipPassed = !bossPulseDownedPartySmoke
                    || remote != null && remote.LastSurvivalAction == NetworkEnemyAction.BossPulse;
                // In this variant the approaching client must end up downed itself. The pass needs
                // its replica downed, one shared target, and both ownership checks.
                bool secondaryHealerPassed = approachingPrimary
                    && remote != null && remote.IsDowned && sharedTargetReady
                    && damageOwnershipPassed && bossOwnershipPassed;
                Debug.Log($"[NetworkReviveTargetLockClientSmoke] secondary={secondary} role={remote?.RoleId}/{reviveApproachRole} localDowned={remote?.IsDowned ?? false}/{game?.Player?.IsDowned == true} oneTargetOnly={sharedTargetReady} survival={remote?.LastSurvivalOutcome}/{remote?.LastSurvivalAction} downedSequence={remote?.LastDownedPresentationSequence} damageDownedReady={damageOwnershipPassed} bossPulseActionReady={bossOwnershipPassed} passed={secondaryHealerPassed}");
                // Holds 1.25 seconds of real time after logging. As on every exit path,
                // suppressDisconnectRecovery is raised before Shutdown, and one frame passes
                // before the process quits.
                yield return new WaitForSecondsRealtime(1.25f);
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown(false);
                yield return null;
                Application.Quit(secondaryHealerPassed ? 0 : 52);
                yield break;
            }
            // Moves the local hero onto the downed ally. game.Player may still be null at this
            // point, so the same move is repeated after the preparation loop.
            if (game?.Player != null && downed != null) game.Player.transform.position = downed.transform.position;
            // Prepares network input for the approach role. The loop below repeats this while hero
            // selection or the intro is still running.
            game?.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
            float rescuePreparationDeadline = Time.realtimeSinceStartup + 5.0f;
            // Waits up to five seconds while any of these is active: hero choice, intro, room
            // transition, shared decision or recovery input lock. On timeout the sequence carries
            // on regardless.
            while (game != null && Time.realtimeSinceStartup < rescuePreparationDeadline &&
                (game.ChoosingHero || game.IsHeroIntroPlaying || game.IsRoomTransitioning ||
                    game.IsSharedDecisionPending || IsRecoveryInputLocked))
            {
                if (game.ChoosingHero || game.IsHeroIntroPlaying) game.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
                yield return null;
            }
            if (game?.Player != null && downed != null) game.Player.transform.position = downed.transform.position;
            // Waits up to three seconds until the replica and the local hero are no further apart
            // than PartyDefeatArbitrationSeconds, which is used here as a distance. If either side
            // is missing, the loop ends at once.
            float reviveApproachDeadline = Time.realtimeSinceStartup + 3.0f;
            while (remote != null && game?.Player != null && Time.realtimeSinceStartup < reviveApproachDeadline &&
                Vector3.Distance(remote.transform.position, game.Player.transform.position) > PartyDefeatArbitrationSeconds)
                yield return null;
            // Rescue validation on the secondary client: before trying to revive, it waits up to
            // six seconds for the player with UserId revive-primary to own the revive. If that is
            // never seen, it quits with 55.
            if (secondary && reviveRescueSmoke)
            {
                float ownershipDeadline = Time.realtimeSinceStartup + 6.0f;
                bool primaryOwned = false;
                while (downed != null && downed.IsDowned && Time.realtimeSinceStartup < ownershipDeadline)
                {
                    // primaryOwned is overwritten for each match, so with several revive-primary
                    // entries the last one decides. The loop also stops early if the target is
                    // revived or lost.
                    foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                        if (candidate != null && candidate.IsSpawned && candidate.UserId == "revive-primary")
                            primaryOwned = downed.ReviveOwnerClientId == candidate.OwnerClientId;
                    if (primaryOwned) break;
                    yield return null;
                }
                Debug.Log($"[NetworkRescuePrimaryOwnershipGate] observed={primaryOwned} progress={downed?.ReviveProgress:F2} passed={primaryOwned}");
                if (!primaryOwned)
                {
                    suppressDisconnectRecovery = true;
                    if (IsRunning) manager.Shutdown(false);
                    yield return null;
                    Application.Quit(55);
                    yield break;
                }
            }
            else if (secondary)
            {
                // Without rescue validation, the secondary client only pauses 0.45 seconds of real
                // time. The overlap check in the main loop later looks for another client owning
                // the revive.
                yield return new WaitForSecondsRealtime(0.45f);
            }

            // Each distance is -1 when one side is missing, a value no real distance can take, so
            // the log line shows the gap plainly.
            float observedDistance = game?.Player != null && downed != null
                ? Vector3.Distance(game.Player.transform.position, downed.transform.position)
                : -1f;
            float observedMirrorDistance = game?.Player != null && remote != null
                ? Vector3.Distance(game.Player.transform.position, remote.transform.position)
                : -1f;
            // Whether a revive target was offered at this moment feeds the ownership check near
            // the end. In disconnect mode, a target seen here requires at least one ownership
            // block.
            bool observedReviveTarget = game?.Player?.HasReviveTarget == true;
            Debug.Log($"[NetworkReviveHandoffClientReady] secondary={secondary} hero={game?.Player != null} defeated={game?.Player?.IsDefeated} target={downed != null}/{downed?.IsDowned} distance={observedDistance:F3} mirror={observedMirrorDistance:F3} available={observedReviveTarget} flags=hero:{game?.ChoosingHero}/intro:{game?.IsHeroIntroPlaying}/transition:{game?.IsRoomTransitioning}/decision:{game?.IsSharedDecisionPending}/recovery:{IsRecoveryInputLocked}/runOver:{game?.IsRunOver}/complete:{game?.IsRunComplete}");

            game?.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
            // Counters and camera tallies are snapshotted before the revive starts. Later checks
            // compare against these baselines, so activity earlier in the session does not count.
            int interruptionSignalsAtStart = CombatFeedback.ReviveInterruptionSignalsPlayed;
            bool sawHitInterruptionCue = false;
            bool sawInterruptionHud = false;
            FollowCamera gameplayCamera = FindFirstObjectByType<FollowCamera>();
            int reviveFramingApplications = gameplayCamera?.ReviveFramingApplications ?? 0;
            int reviveReturnStarts = gameplayCamera?.ReviveReturnSettlesStarted ?? 0;
            int reviveReturnCompletions = gameplayCamera?.ReviveReturnSettlesCompleted ?? 0;
            int protectionEndingSignalsAtStart = CombatFeedback.ReviveProtectionEndingSignalsPlayed;
            int protectionEndingHapticsAtStart = CombatFeedback.LocalReviveProtectionEndingHapticRequests;
            // The main camera pose is saved so the rescue probe can turn the view away and restore
            // it once this client claims the revive.
            Camera observedCamera = Camera.main;
            Vector3 preparedCameraPosition = observedCamera != null ? observedCamera.transform.position : Vector3.zero;
            Quaternion preparedCameraRotation = observedCamera != null ? observedCamera.transform.rotation : Quaternion.identity;
            bool reviveGuidanceCameraEnabled = gameplayCamera != null && gameplayCamera.enabled;
            bool claimedDirectionRendered = false, sawOwnSelection = false;
            bool reviveGuidanceCameraRestored = false;
            // This starts true when the long roster switch is off, which makes the long-name gate
            // pass without any capture.
            bool longNameFramingCaptureReady = !longRosterSmoke;
            string longNameFramingCapturePath = string.Empty;
            string claimedDirectionCapturePath = string.Empty;
            // Disables the follow camera and turns the main camera to face directly away from the
            // downed ally: LookAt aims at position plus (position minus target), the mirror image
            // of the target. With the ally behind the view, the claimed-by-other direction
            // indicator is checked in the loop.
            if (reviveRescueSmoke && secondary && observedCamera != null && downed != null)
            {
                if (gameplayCamera != null) gameplayCamera.enabled = false;
                observedCamera.transform.LookAt(observedCamera.transform.position +
                    observedCamera.transform.position - downed.transform.position);
            }
            // From here the virtual revive button stays held until the branch that ends this
            // client's part releases it.
            game?.Player?.SetVirtualReviveHeld(true);
            bool claimed = false;
            bool sawOverlap = false;
            bool sawPoseReleased = false;
            bool sawDirection = false;
            bool sawFrameReleased = false;
            bool sawHandoffFrame = false;
            bool sawSelectionMarker = false;
            // This 11 second real-time budget is shared with the later loops in the damage and
            // secondary paths, so those loops only use the time left over from it.
            float sensorialDeadline = Time.realtimeSinceStartup + 11.0f;
            while (Time.realtimeSinceStartup < sensorialDeadline && downed != null && downed.IsDowned)
            {
                if (game != null && (game.ChoosingHero || game.IsHeroIntroPlaying))
                    game.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
                // Each frame ticks the revive interaction by hand and updates sticky flags with
                // |=. A state seen in any single frame counts, even if it does not last.
                game?.Player?.DevelopmentTickReviveInteraction();
                // A null replica makes the comparison false. Once claimed is set, it stays true.
                claimed |= downed.ReviveOwnerClientId == remote?.OwnerClientId;
                // Only the first interruption counts: it must have sequence 1 and reason Hit.
                sawHitInterruptionCue |= remote != null &&
                    remote.LastReviveInterruptionReason == NetworkReviveInterruptionReason.Hit &&
                    remote.LastReviveInterruptionSequence == 1;
                sawInterruptionHud |= FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveInterruptionVisible ?? false;
                // ulong.MaxValue is treated as no owner, so this branch runs only on the secondary
                // client while some other client owns the revive.
                if (secondary && downed.ReviveOwnerClientId != ulong.MaxValue &&
                    downed.ReviveOwnerClientId != remote?.OwnerClientId)
                {
                    sawOverlap = true;
                    // The long-name capture is attempted until it succeeds once, and only after
                    // revive progress passes 0.15.
                    if (longRosterSmoke && !longNameFramingCaptureReady && downed.ReviveProgress > 0.15f)
                    {
                        AscentRuntimeUi framingUi = FindFirstObjectByType<AscentRuntimeUi>();
                        CoopNetworkPlayer framingRecipient = null;
                        // Takes the last revive-primary player in the list, whether spawned or
                        // not.
                        foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                            if (candidate != null && candidate.UserId == "revive-primary") framingRecipient = candidate;
                        // Passes only when three conditions hold. The three replicated display
                        // names must equal fixed long strings. The party HUD must list both
                        // rescuers and the downed row naming the first rescuer.
                        // DevelopmentPartyKoreanFits must report that the text fits.
                        longNameFramingCaptureReady = framingUi != null && framingRecipient != null &&
                            downed.DisplayName == "긴이름의소생대상가나다라" && framingRecipient.DisplayName == "긴이름의첫구조자가나다라" &&
                            remote.DisplayName == "긴이름의다음구조자가나다라" && framingUi.DevelopmentPartyHudShowsMember(remote.DisplayName) &&
                            framingUi.DevelopmentPartyHudShowsMember(framingRecipient.DisplayName) &&
                            framingUi.DevelopmentPartyHudShowsDownedMember(downed.DisplayName, framingRecipient.DisplayName) &&
                            framingUi.DevelopmentPartyKoreanFits(out _);
                        if (longNameFramingCaptureReady)
                        {
                            // Waits for the end of the frame before capturing, so the screenshot
                            // comes from a finished frame. This yield also delays the rest of the
                            // loop by one frame.
                            yield return new WaitForEndOfFrame();
                            string framingDirectory = Path.Combine(DevelopmentStorageScope.PersistentPath, "Captures");
                            Directory.CreateDirectory(framingDirectory);
                            longNameFramingCapturePath = Path.Combine(framingDirectory, "LongPartyNames-Revive.png");
                            ScreenCapture.CaptureScreenshot(longNameFramingCapturePath);
                        }
                    }
                    // Sticky checks while another client owns the revive. The local hero must stop
                    // approaching and reviving, the revive framing must end, and the direction
                    // marker must point at this downed ally flagged ClaimedByOther.
                    sawPoseReleased |= game?.Player != null &&
                        !game.Player.IsApproachingRevive && !game.Player.IsReviving;
                    sawFrameReleased |= gameplayCamera != null && !gameplayCamera.ReviveFramingActive;
                    sawDirection |= game?.Player != null &&
                        game.Player.TryGetDownedAllyDirection(out ReviveSelectionSnapshot directionMarker) &&
                        directionMarker.NetworkId == downed.NetworkObjectId && directionMarker.ClaimedByOther;
                    // Checked until it first succeeds. The indicator must be visible and fit on
                    // screen, and its label must equal what RescueHudText.Direction builds from
                    // the name, the indicator distance and the claim flag.
                    if (reviveRescueSmoke && !claimedDirectionRendered && game?.Player != null &&
                        game.Player.TryGetDownedAllyDirection(out ReviveSelectionSnapshot directionValidation) &&
                        directionValidation.NetworkId == downed.NetworkObjectId && directionValidation.ClaimedByOther)
                    {
                        AscentRuntimeUi directionUi = FindFirstObjectByType<AscentRuntimeUi>();
                        claimedDirectionRendered = directionUi != null &&
                            directionUi.ReviveDirectionIndicatorVisible &&
                            directionUi.DevelopmentReviveDirectionFits &&
                            directionUi.ReviveDirectionIndicatorLabel ==
                                RescueHudText.Direction(downed.DisplayName, directionUi.ReviveDirectionIndicatorDistance,
                                    directionValidation.ClaimedByOther);
                        if (claimedDirectionRendered)
                        {
                            yield return new WaitForEndOfFrame();
                            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "Captures");
                            Directory.CreateDirectory(directory);
                            claimedDirectionCapturePath = Path.Combine(directory, "ClaimedByOther.png");
                            ScreenCapture.CaptureScreenshot(claimedDirectionCapturePath);
                        }
                    }
                }
                // Once this secondary client has claimed, the saved camera pose and follow camera
                // state are restored a single time. From then on, the own selection, handoff
                // framing and selection marker are looked for.
                if (secondary && claimed)
                {
                    if (reviveRescueSmoke && !reviveGuidanceCameraRestored)
                    {
                        if (observedCamera != null)
                        {
                            observedCamera.transform.position = preparedCameraPosition;
                            observedCamera.transform.rotation = preparedCameraRotation;
                        }
                        if (gameplayCamera != null) gameplayCamera.enabled = reviveGuidanceCameraEnabled;
                        reviveGuidanceCameraRestored = true;
                    }
                    // Own selection means the selection snapshot names this downed ally, is not
                    // claimed by another client, and carries the ally's display name as its label.
                    sawOwnSelection |= game?.Player != null &&
                        game.Player.TryGetReviveSelection(out ReviveSelectionSnapshot offerSelection) &&
                        offerSelection.NetworkId == downed.NetworkObjectId &&
                        !offerSelection.ClaimedByOther && offerSelection.Label == downed.DisplayName;
                    sawHandoffFrame |= gameplayCamera != null && gameplayCamera.ReviveFramingActive;
                    sawSelectionMarker |= game?.Player != null &&
                        game.Player.ReviveSelectionMarkerVisible &&
                        game.Player.ReviveSelectionLabel == downed.DisplayName;
                }
                // The primary leaves the loop once it owns the revive and progress reaches 0.6
                // under rescue validation, or 0.22 otherwise; with rescue validation, 0.58 keeps
                // looping. The secondary never breaks here and runs until the ally is revived or
                // lost, or the budget ends.
                if (!secondary && claimed && downed.ReviveProgress >= (reviveRescueSmoke ? 0.6f : 0.22f)) break;
                yield return null;
            }
            if (!secondary)
            {
                // Progress at the moment the primary stops reviving. Each primary branch below
                // compares against this value.
                float progressAtRelease = downed?.ReviveProgress ?? 0f;
                // Voluntary handoff: the primary stops either by releasing the button or by
                // opening the pause menu. It then checks that the secondary takes over and
                // finishes, and exits with 54 on failure.
                if (reviveVoluntaryHandoffMode.Length > 0)
                {
                    AscentRuntimeUi handoffUi = FindFirstObjectByType<AscentRuntimeUi>();
                    var handoffPlayer = game?.Player;
                    // Only one of the two actions is taken, so in menu mode the button stays held
                    // while the open menu blocks it.
                    if (reviveVoluntaryHandoffMode == "menu") handoffUi?.DevelopmentTogglePauseMenu();
                    else handoffPlayer?.SetVirtualReviveHeld(false);
                    // Two frames pass before the hero's state is read, so the stop can take
                    // effect.
                    yield return null;
                    yield return null;
                    bool localStopped = handoffPlayer != null && !handoffPlayer.IsReviving && !handoffPlayer.IsApproachingRevive;
                    // Both menu checks are true outright in release mode. In menu mode, the marker
                    // must be hidden, and the UI must block combat while the game itself is not
                    // paused.
                    bool markerHiddenForMenu = reviveVoluntaryHandoffMode != "menu" ||
                        handoffPlayer != null && !handoffPlayer.ReviveSelectionMarkerVisible;
                    bool menuBlockedAndSimulationLive = reviveVoluntaryHandoffMode != "menu" ||
                        handoffUi != null && PcGamepadSupport.IsUiCombatBlocked && !game.IsPaused;
                    bool transferred = false;
                    bool continued = false;
                    // Starts from the first reading and is ANDed every frame, so a single frame in
                    // which the hero resumes reviving fails the check.
                    bool stayedStopped = localStopped;
                    // Watches for up to six seconds and ends early once the ally is no longer
                    // downed.
                    float handoffDeadline = Time.realtimeSinceStartup + 6.0f;
                    while (downed != null && downed.IsDowned && Time.realtimeSinceStartup < handoffDeadline)
                    {
                        CoopNetworkPlayer secondaryPartner = null;
                        foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                            if (candidate != null && candidate.UserId == "revive-secondary")
                                secondaryPartner = candidate;
                        // transferred requires the revive owner to become the client of the
                        // revive-secondary player.
                        transferred |= secondaryPartner != null && downed.ReviveOwnerClientId == secondaryPartner.OwnerClientId;
                        // Progress must climb more than 0.05 beyond the release value. For a
                        // release at 0.60, a reading of 0.66 counts and 0.64 does not.
                        continued |= downed.ReviveProgress > progressAtRelease + 0.05f;
                        stayedStopped &= handoffPlayer != null && !handoffPlayer.IsReviving && !handoffPlayer.IsApproachingRevive;
                        markerHiddenForMenu &= reviveVoluntaryHandoffMode != "menu" ||
                            handoffPlayer != null && !handoffPlayer.ReviveSelectionMarkerVisible;
                        menuBlockedAndSimulationLive &= reviveVoluntaryHandoffMode != "menu" ||
                            PcGamepadSupport.IsUiCombatBlocked && !game.IsPaused;
                        yield return null;
                    }
                    bool finished = downed != null && !downed.IsDowned;
                    // After a 0.2 second pause, the party HUD must list the downed player as a
                    // revived member.
                    yield return new WaitForSecondsRealtime(0.2f);
                    bool rosterUpdated = handoffUi != null && downed != null &&
                        handoffUi.DevelopmentPartyHudShowsRevivedMember(downed.DisplayName);
                    // In menu mode the capture is taken with the menu still open. The menu is then
                    // closed, and 0.25 seconds pass before checking that the hero is idle and
                    // combat input is no longer blocked.
                    yield return new WaitForEndOfFrame();
                    string handoffDirectory = Path.Combine(DevelopmentStorageScope.PersistentPath, "Captures");
                    Directory.CreateDirectory(handoffDirectory);
                    string handoffCapturePath = Path.Combine(handoffDirectory, "VoluntaryHandoff-" + reviveVoluntaryHandoffMode + ".png");
                    ScreenCapture.CaptureScreenshot(handoffCapturePath);
                    if (reviveVoluntaryHandoffMode == "menu") handoffUi?.DevelopmentTogglePauseMenu();
                    yield return new WaitForSecondsRealtime(0.25f);
                    bool releasedAfterMenu = handoffPlayer != null && !handoffPlayer.IsReviving &&
                        !handoffPlayer.IsApproachingRevive && !PcGamepadSupport.IsUiCombatBlocked;
                    // Requires at least 0.55 progress at release. Under rescue validation the
                    // claim loop only breaks at 0.6, so a lower value comes from that loop ending
                    // by deadline or losing its target. The screenshot file must also exist on
                    // disk.
                    bool handoffPassed = approachingPrimary && claimed && progressAtRelease >= 0.55f &&
                        localStopped && stayedStopped && menuBlockedAndSimulationLive && markerHiddenForMenu &&
                        transferred && continued && finished && rosterUpdated && releasedAfterMenu &&
                        File.Exists(handoffCapturePath);
                    Debug.Log($"[NetworkRescueVoluntaryPrimary] mode={reviveVoluntaryHandoffMode} localStopped={localStopped} stayedStopped={stayedStopped} markerHiddenForMenu={markerHiddenForMenu} menuBlockedAndSimulationLive={menuBlockedAndSimulationLive} transferred={transferred} continued={continued} finished={finished} rosterUpdated={rosterUpdated} releasedAfterMenu={releasedAfterMenu} progressAtRelease={progressAtRelease:F2} passed={handoffPassed} capture={handoffCapturePath}");
                    suppressDisconnectRecovery = true;
                    // Waits up to seven seconds for the session to stop running on its own, then
                    // shuts it down itself if it is still running.
                    float shutdownDeadline = Time.realtimeSinceStartup + 7.0f;
                    while (IsRunning && Time.realtimeSinceStartup < shutdownDeadline)
                        yield return null;
                    if (IsRunning) manager.Shutdown(false);
                    yield return null;
                    Application.Quit(handoffPassed ? 0 : 54);
                    yield break;
                }
                // Damage interruption: the primary keeps holding until the ally is revived, then
                // releases the button. It checks the hit interruption cue and HUD, a single
                // interruption signal, its own lost health and the boss rune presentation, and
                // exits with 53 on failure.
                if (reviveDamageInterruptSmoke)
                {
                    int localRuneSequenceAtStart = CombatFeedback.LocalBossRuneResultSequence;
                    string resultCapturePath = "not-requested";
                    // On desktop the result capture and frame sampling are not used, so their
                    // flags start true. On mobile they start false and must be met.
                    bool resultCaptured = !Application.isMobilePlatform;
                    bool resultCaptureReady = !Application.isMobilePlatform;
                    bool primaryRunePerformanceComplete = !Application.isMobilePlatform;
                    FramePerformanceSampler.Report primaryRunePerformanceReport = default;
                    // Reuses the 11 second budget from the first loop, so only its remainder is
                    // spent here.
                    while (Time.realtimeSinceStartup < sensorialDeadline && downed != null && downed.IsDowned)
                    {
                        game?.Player?.DevelopmentTickReviveInteraction();
                        sawHitInterruptionCue |= remote != null &&
                            remote.LastReviveInterruptionReason == NetworkReviveInterruptionReason.Hit &&
                            remote.LastReviveInterruptionSequence == 1;
                        sawInterruptionHud |= FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveInterruptionVisible ?? false;
                        yield return null;
                    }
                    // The four-second sampler runs only on mobile. Its callback sets the report
                    // and the completion flag that the wait further down depends on.
                    if (Application.isMobilePlatform)
                        StartCoroutine(FramePerformanceSampler.Measure("network-boss-rune-result", 4f, report =>
                        {
                            primaryRunePerformanceReport = report;
                            primaryRunePerformanceComplete = true;
                        }));
                    game?.Player?.SetVirtualReviveHeld(false);
                    // This is the number of interruption signals since the revive began. The pass
                    // needs exactly 1, so both none and a repeat fail.
                    int interruptionSignals = CombatFeedback.ReviveInterruptionSignalsPlayed - interruptionSignalsAtStart;
                    bool bossRuneVisual = false;
                    float presentationDeadline = Time.realtimeSinceStartup + 1.35f;
                    // The dash counts as already sent unless the client dash switch is on and this
                    // replica plays Nox. Only then is a dash attempted each frame until
                    // TrySendClientDashForRemoteBossRune succeeds.
                    bool clientDashSent = !clientDashRuneSmoke || remote?.RoleId != HeroRoleId.Nox;
                    // Gives the remote boss rune presentation up to 1.35 seconds to appear.
                    while (Time.realtimeSinceStartup < presentationDeadline && !bossRuneVisual)
                    {
                        bossRuneVisual = ObserveRemoteBossRunePresentation();
                        if (!clientDashSent) clientDashSent = TrySendClientDashForRemoteBossRune(remote);
                        yield return null;
                    }
                    bool runeLifecycle = false;
                    int runeLifecycleFirst = 0, runeLifecycleSecond = 0, runeLifecycleThird = 0, runeLifecycleFourth = 0, runeLifecycleFifth = 0;
                    float lifecycleDeadline = Time.realtimeSinceStartup + 2.5f;
                    // Allows up to 2.5 seconds for the rune lifecycle.
                    // ObserveRemoteBossRuneLifecycle returns the five counters, which are used for
                    // the log.
                    while (Time.realtimeSinceStartup < lifecycleDeadline && !runeLifecycle)
                    {
                        if (!clientDashSent) clientDashSent = TrySendClientDashForRemoteBossRune(remote);
                        // Captures once, after the local rune result sequence moves past its
                        // starting value. It waits one frame, then for the end of the next frame,
                        // before calling CaptureMobileBossRuneResultFrame.
                        if (!resultCaptured && CombatFeedback.LocalBossRuneResultSequence > localRuneSequenceAtStart)
                        {
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            resultCapturePath = CaptureMobileBossRuneResultFrame();
                            resultCaptured = true;
                        }
                        runeLifecycle = ObserveRemoteBossRuneLifecycle(out runeLifecycleFirst, out runeLifecycleSecond,
                            out runeLifecycleThird, out runeLifecycleFourth, out runeLifecycleFifth);
                        yield return null;
                    }
                    // This wait has no deadline. On mobile it lasts until the sampler callback
                    // runs; on desktop the flag is already true.
                    while (!primaryRunePerformanceComplete)
                        yield return null;
                    resultCaptureReady = !Application.isMobilePlatform || resultCaptured && File.Exists(resultCapturePath);
                    bool performancePassed = !Application.isMobilePlatform || primaryRunePerformanceReport.Passed;
                    // progressAtRelease here is the value at the end of the first loop. The check
                    // also needs the ally revived, the replica below full health, and the last
                    // interruption reason equal to Hit.
                    bool cancelledByNativeDamage = approachingPrimary && claimed && progressAtRelease >= 0.22f &&
                        downed != null && !downed.IsDowned && remote != null && remote.Health < remote.MaxHealth &&
                        sawHitInterruptionCue && sawInterruptionHud && interruptionSignals == 1 &&
                        CombatFeedback.LastReviveInterruptionReason == NetworkReviveInterruptionReason.Hit &&
                        bossRuneVisual && runeLifecycle && clientDashSent && resultCaptureReady && performancePassed;
                    Debug.Log($"[LocalBossRuneSensorySync] audio={CombatFeedback.LocalBossRuneResultAudioSignalsPlayed}:{CombatFeedback.LastLocalBossRuneResultAudioCue}:{CombatFeedback.LastLocalBossRuneResultAudioPlaybackOffset:F3}/{CombatFeedback.MaximumLocalBossRuneResultAudioSeekError:F3}:{CombatFeedback.LocalBossRuneResultAudioLateSignalsSkipped} haptic={CombatFeedback.LocalBossRuneResultHapticRequests}:{CombatFeedback.LocalBossRuneResultHapticsPlayed}/{CombatFeedback.LocalBossRuneResultHapticsLateSkipped}:{PartyDefeatArbitrationSeconds:F2}s");
                    Debug.Log($"[NetworkReviveHandoffPrimarySmoke] mode=damage role={remote?.RoleId}/{reviveApproachRole} claimed={claimed} progress={progressAtRelease:F2} health={(remote?.Health ?? 0f):F1}/{(remote?.MaxHealth ?? 0f):F1} reason={remote?.LastReviveInterruptionReason} sequence={(remote?.LastReviveInterruptionSequence ?? 0)} hud={sawInterruptionHud} signals={interruptionSignals} completed={(downed != null && !downed.IsDowned)} bossRuneVisual={bossRuneVisual} runeLifecycle={runeLifecycleFirst}/{runeLifecycleSecond}:{runeLifecycleThird}/{runeLifecycleFourth}/{runeLifecycleFifth}:{runeLifecycle} bossReaction={lastObservedBossRuneBossReactions}:{lastObservedBossRuneCoreFlares}/{lastObservedBossRuneEnergyBackflows}/{lastObservedBossRuneShieldCracks} bossReadability={lastObservedBossRuneReadabilityMask}:{lastObservedBossRuneMinimumDiameter:F1}px/{lastObservedBossRuneMinimumLineWidth:F2}px/{lastObservedBossRuneMaximumLodScale:F2} bossSurface={lastObservedBossRuneSurfaceReactions}:{lastObservedBossRuneSurfaceMask}:{lastObservedBossRuneSurfaceCoreRenderers}/{lastObservedBossRuneSurfaceShellRenderers}:{lastObservedBossRuneSurfaceEmission:F2}/{lastObservedBossRuneSurfaceRim:F2}:{lastObservedBossRuneSurfaceMaterialsStable} bossSync={lastObservedBossRuneSynchronizedPresentations}:{lastObservedBossRunePresentationAge:F3}/{lastObservedBossRunePresentationSkew:F3}:{CombatFeedback.BossRuneBossReactionLateSignalsSkipped}/{BossRuneBossReactionVfx.LateSpawnsSkipped} playerSync={lastObservedBossRunePlayerSynchronizedPresentations}:{lastObservedBossRuneAuthoredSeekApplications}:{lastObservedBossRunePlayerPresentationSkew:F3}/{lastObservedBossRuneAuthoredSeekError:F3} localSync={lastObservedLocalBossRunePresentationAge:F3}/{lastObservedLocalBossRunePresentationSkew:F3}/{lastObservedBossRuneFramingPresentationAge:F3}:{CombatFeedback.LocalBossRuneLateResultsSkipped}/{CombatCameraFeedback.BossRuneResultLateImpulsesSkipped} localVfx={CombatVfx.LastBossRuneVfxSeekApplications}/{CombatVfx.LastBossRuneVfxSeekError:F3}:{CombatVfx.BossRuneLateResultsSkipped} bossStale={bossRuneLateProbePassed}:{bossRuneLateSurfaceRejected}/{bossRuneLateAudioRejected}/{bossRuneLateVfxRejected}:{bossRuneLateBudgetStable}/{bossRuneLateMaterialsStable} bossAudio={lastObservedBossRuneAudioSignals}:{lastObservedBossRuneCoreFlareAudio}/{lastObservedBossRuneEnergyBackflowAudio}/{lastObservedBossRuneShieldCrackAudio}:{CombatFeedback.BossRuneBossReactionCueMask}:{CombatFeedback.LastBossRuneBossReactionSpatialBlend:F2}/{CombatFeedback.LastBossRuneBossReactionMinDistance:F1}-{CombatFeedback.LastBossRuneBossReactionMaxDistance:F0}:{lastObservedBossRuneAudioCoreError:F3}m localRune={CombatFeedback.LastLocalBossRuneResultLabel} sensory={CombatVfx.BossRuneHitResults}/{CombatVfx.BossRuneDodgeResults}/{CombatVfx.BossRuneInterceptResults}:{CombatCameraFeedback.BossRuneHitImpulses}/{CombatCameraFeedback.BossRuneDodgeImpulses}/{CombatCameraFeedback.BossRuneInterceptImpulses}:{CombatFeedback.LastLocalBossRuneResultHaptic} resultCapture={resultCaptureReady}:{resultCapturePath} performance={performancePassed}:{primaryRunePerformanceReport.AverageMs:0.00}/{primaryRunePerformanceReport.P95Ms:0.00}ms actionDelay={SmokeActionDelayMilliseconds()}ms passed={cancelledByNativeDamage}");
                    // Unlike the other paths, this one raises the recovery flag only when the
                    // session is still running.
                    if (IsRunning)
                    {
                        suppressDisconnectRecovery = true;
                        manager.Shutdown(false);
                    }
                    yield return null;
                    Application.Quit(cancelledByNativeDamage ? 0 : 53);
                    yield break;
                }
                // Disconnect mode, used when neither primary switch is set: the client releases
                // the button and shuts the session down at once. Passing only needs the claim and
                // at least 0.22 progress before leaving; otherwise it exits with 49.
                game?.Player?.SetVirtualReviveHeld(false);
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown(false);
                yield return null;
                bool disconnectClaimStarted = approachingPrimary && claimed && progressAtRelease >= 0.22f;
                Debug.Log($"[NetworkReviveHandoffPrimarySmoke] mode=disconnect role={remote?.RoleId}/{reviveApproachRole} claimed={claimed} progress={progressAtRelease:F2} disconnected=True passed={disconnectClaimStarted}");
                Application.Quit(disconnectClaimStarted ? 0 : 49);
                yield break;
            }

            // From here on only the secondary client runs. This loop has the same deadline and
            // exit condition as the first loop, so it only spends budget left over from it.
            while (Time.realtimeSinceStartup < sensorialDeadline && downed != null && downed.IsDowned)
            {
                if (game != null && (game.ChoosingHero || game.IsHeroIntroPlaying))
                    game.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
                game?.Player?.DevelopmentTickReviveInteraction();
                claimed |= downed.ReviveOwnerClientId == remote?.OwnerClientId;
                if (claimed)
                {
                    sawHandoffFrame |= gameplayCamera != null && gameplayCamera.ReviveFramingActive;
                    sawSelectionMarker |= game?.Player != null &&
                        game.Player.ReviveSelectionMarkerVisible &&
                        game.Player.ReviveSelectionLabel == downed.DisplayName;
                }
                yield return null;
            }
            // Releases the button and records whether the ally was revived. The checks below
            // observe what follows the revive.
            game?.Player?.SetVirtualReviveHeld(false);
            bool completed = downed != null && !downed.IsDowned;
            bool sawProtection = false;
            bool sawProtectionHud = false;
            bool sawProtectionEnding = false;
            bool sawReturnStarted = false;
            bool sawReturnCompleted = false;
            // The boss rune checks only matter in damage mode, so in disconnect mode their flags
            // start true.
            bool secondaryBossRuneVisual = !reviveDamageInterruptSmoke;
            bool laneCaptured = false;
            string laneCapturePath = "not-requested";
            bool secondaryClientDashSent = !clientDashRuneSmoke || remote?.RoleId != HeroRoleId.Nox;
            // Frame sampling and the result capture run on mobile or when the capture switch is
            // on. Otherwise their flags start true.
            bool measureRunePerformance = Application.isMobilePlatform || bossRuneResultCapture;
            int secondaryRuneSequenceAtStart = CombatFeedback.LocalBossRuneResultSequence;
            string secondaryResultCapturePath = "not-requested";
            bool secondaryResultCaptured = !measureRunePerformance;
            bool secondaryResultCaptureReady = !measureRunePerformance;
            bool runePerformanceComplete = !measureRunePerformance;
            FramePerformanceSampler.Report runePerformanceReport = default;
            if (measureRunePerformance)
                StartCoroutine(FramePerformanceSampler.Measure("network-boss-rune-result", 4f, report =>
                {
                    runePerformanceReport = report;
                    runePerformanceComplete = true;
                }));
            // Opens a 0.9 second window after the revive to observe the protection aura, its HUD,
            // the ending warning and the camera's return settle. The wait always runs its full
            // length with no early exit.
            float protectionDeadline = Time.realtimeSinceStartup + 0.9f;
            while (Time.realtimeSinceStartup < protectionDeadline)
            {
                sawProtection |= downed != null && downed.IsReviveProtected &&
                    downed.ReviveProtectionAuraActive &&
                    downed.ReviveProtectionAuraPresentations > 0;
                sawProtectionHud |= FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveProtectionVisible ?? false;
                // The ending warning counts only if its HUD is visible, the ending signal count
                // has grown, and the local ending haptic request count is unchanged from the
                // start.
                sawProtectionEnding |= downed != null && downed.ReviveProtectionEndingWarningActive &&
                    downed.ReviveProtectionEndingWarnings > 0 &&
                    (FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveProtectionEndingVisible ?? false) &&
                    CombatFeedback.ReviveProtectionEndingSignalsPlayed > protectionEndingSignalsAtStart &&
                    CombatFeedback.LocalReviveProtectionEndingHapticRequests == protectionEndingHapticsAtStart;
                // The camera's return-settle start and completion counts must both rise above the
                // values taken before the revive.
                sawReturnStarted |= gameplayCamera != null && gameplayCamera.ReviveReturnSettlesStarted > reviveReturnStarts;
                sawReturnCompleted |= gameplayCamera != null && gameplayCamera.ReviveReturnSettlesCompleted > reviveReturnCompletions;
                secondaryBossRuneVisual |= ObserveRemoteBossRunePresentation();
                if (!secondaryClientDashSent) secondaryClientDashSent = TrySendClientDashForRemoteBossRune(remote);
                // On mobile, the secondary captures the boss rune lanes once, in the first frame
                // the presentation is seen.
                if (secondary && Application.isMobilePlatform && secondaryBossRuneVisual && !laneCaptured)
                {
                    yield return new WaitForEndOfFrame();
                    laneCapturePath = RequestMobileCombatCapture("NetworkBossRuneLanes.png");
                    laneCaptured = true;
                }
                yield return null;
            }
            bool secondaryRuneLifecycle = !reviveDamageInterruptSmoke;
            int secondaryLifecycleFirst = 0, secondaryLifecycleSecond = 0, secondaryLifecycleThird = 0, secondaryLifecycleFourth = 0, secondaryLifecycleFifth = 0;
            float secondaryLifecycleDeadline = Time.realtimeSinceStartup + 2.5f;
            // Runs only in damage mode, for up to 2.5 seconds, and repeats the primary's lifecycle
            // and result capture steps.
            while (reviveDamageInterruptSmoke && Time.realtimeSinceStartup < secondaryLifecycleDeadline && !secondaryRuneLifecycle)
            {
                if (!secondaryClientDashSent) secondaryClientDashSent = TrySendClientDashForRemoteBossRune(remote);
                if (!secondaryResultCaptured && CombatFeedback.LocalBossRuneResultSequence > secondaryRuneSequenceAtStart)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    secondaryResultCapturePath = CaptureMobileBossRuneResultFrame();
                    secondaryResultCaptured = true;
                }
                secondaryRuneLifecycle = ObserveRemoteBossRuneLifecycle(out secondaryLifecycleFirst, out secondaryLifecycleSecond,
                    out secondaryLifecycleThird, out secondaryLifecycleFourth, out secondaryLifecycleFifth);
                yield return null;
            }
            // This wait has no deadline. It lasts until the sampler callback runs when sampling
            // was started; otherwise the flag is already true.
            while (!runePerformanceComplete)
                yield return null;
            secondaryResultCaptureReady = !measureRunePerformance || secondaryResultCaptured && File.Exists(secondaryResultCapturePath);
            AscentRuntimeUi pauseUi = FindFirstObjectByType<AscentRuntimeUi>();
            // With the capture switch on, the network panel must be hidden and the pause menu
            // probe below must pass. With the switch off, both checks are true.
            bool networkPanelHidden = !bossRuneResultCapture || pauseUi != null && !pauseUi.NetworkPanelVisible;
            bool pauseLeaveReady = !bossRuneResultCapture;
            string pauseCapturePath = "not-requested";
            if (bossRuneResultCapture && pauseUi != null)
            {
                // Opens the pause menu, captures it and waits 0.25 seconds. It then requires the
                // leave action to be ready, the leave confirmation probe to succeed, the game to
                // be unpaused and the capture to exist on disk, before closing the menu again.
                pauseUi.DevelopmentTogglePauseMenu();
                yield return null;
                pauseCapturePath = RequestMobileCombatCapture("NetworkPauseMenu.png");
                yield return new WaitForSecondsRealtime(0.25f);
                pauseLeaveReady = pauseUi.NetworkPauseLeaveReady && pauseUi.DevelopmentProbeNetworkLeaveConfirmation() &&
                    game != null && !game.IsPaused && File.Exists(pauseCapturePath);
                pauseUi.DevelopmentTogglePauseMenu();
                yield return null;
            }
            // Ownership blocks are read from the local hero, or taken as 0 if there is no hero.
            int ownershipBlocks = game?.Player?.ReviveOwnershipBlocks ?? 0;
            // Overlap and its three follow-up observations are required only in disconnect mode.
            bool overlapPassed = reviveDamageInterruptSmoke || sawOverlap && sawPoseReleased && sawDirection && sawFrameReleased;
            // Ownership blocks are required only in disconnect mode, and only when a revive target
            // was available at the ready checkpoint. In damage mode, or when no target was offered
            // then, this is true with 0 blocks.
            bool ownershipPassed = !(!reviveDamageInterruptSmoke && observedReviveTarget) || ownershipBlocks > 0;
            bool laneCaptureReady = !Application.isMobilePlatform || laneCaptured && File.Exists(laneCapturePath);
            bool performanceReady = !measureRunePerformance || runePerformanceReport.Passed;
            // The pass also needs the framing applications count to have grown since the start,
            // and the largest camera return step to be no more than 0.16.
            bool passed = approachingPrimary && overlapPassed && ownershipPassed && claimed &&
                sawHandoffFrame && sawSelectionMarker && gameplayCamera != null &&
                gameplayCamera.ReviveFramingApplications > reviveFramingApplications &&
                completed && sawProtection && sawProtectionHud && sawProtectionEnding &&
                sawReturnStarted && sawReturnCompleted && gameplayCamera.MaximumReviveReturnOffsetStep <= 0.16f &&
                secondaryBossRuneVisual && secondaryRuneLifecycle && secondaryClientDashSent &&
                laneCaptureReady && secondaryResultCaptureReady && performanceReady &&
                networkPanelHidden && pauseLeaveReady;
            // Under rescue validation, the guidance must also have cleared: no downed ally
            // direction remains and the indicator is hidden. The rendered claim capture, the own
            // selection and the restored camera are required too.
            if (reviveRescueSmoke)
            {
                bool guidanceCleared = game?.Player != null &&
                    !game.Player.TryGetDownedAllyDirection(out _) &&
                    FindFirstObjectByType<AscentRuntimeUi>()?.ReviveDirectionIndicatorVisible == false;
                bool guidancePassed = claimedDirectionRendered && sawOwnSelection && reviveGuidanceCameraRestored &&
                    guidanceCleared && File.Exists(claimedDirectionCapturePath);
                passed &= guidancePassed;
                Debug.Log($"[NetworkRescueGuidanceProbe] claimedRendered={claimedDirectionRendered} ownSelection={sawOwnSelection} cameraRestored={reviveGuidanceCameraRestored} cleared={guidanceCleared} cameraFixture=True ownershipReplicated=True passed={guidancePassed} capture={claimedDirectionCapturePath}");
            }
            // Without the long roster switch this is true from its initial value. With the switch
            // on, the capture file must also exist.
            bool longNamesPassed = longNameFramingCaptureReady &&
                (!longRosterSmoke || File.Exists(longNameFramingCapturePath));
            passed &= longNamesPassed;
            if (longRosterSmoke)
                Debug.Log($"[NetworkLongPartyNamesSmoke] actualNetwork=True replicatedNamesAndDownedRoster={longNameFramingCaptureReady} capture={longNameFramingCapturePath} passed={longNamesPassed}");
            Debug.Log($"[NetworkPauseMenuSmoke] combatPanelHidden={networkPanelHidden} pauseLeaveReady={pauseLeaveReady} simulationContinued={(game != null && !game.IsPaused)} capture={pauseCapturePath} passed={(networkPanelHidden && pauseLeaveReady)}");
            Debug.Log($"[LocalBossRuneSensorySync] audio={CombatFeedback.LocalBossRuneResultAudioSignalsPlayed}:{CombatFeedback.LastLocalBossRuneResultAudioCue}:{CombatFeedback.LastLocalBossRuneResultAudioPlaybackOffset:F3}/{CombatFeedback.MaximumLocalBossRuneResultAudioSeekError:F3}:{CombatFeedback.LocalBossRuneResultAudioLateSignalsSkipped} haptic={CombatFeedback.LocalBossRuneResultHapticRequests}:{CombatFeedback.LocalBossRuneResultHapticsPlayed}/{CombatFeedback.LocalBossRuneResultHapticsLateSkipped}:{PartyDefeatArbitrationSeconds:F2}s");
            Debug.Log($"[NetworkReviveHandoffSecondarySmoke] mode={(reviveDamageInterruptSmoke ? "damage" : "disconnect")} role={remote?.RoleId}/{reviveApproachRole} clientDashRune={clientDashRuneSmoke}/{secondaryClientDashSent} delay={SmokeArgumentInt("-ascentNetworkMotionDelayMs=")}ms actionDelay={SmokeActionDelayMilliseconds()}ms overlap={sawOverlap} poseReleased={sawPoseReleased} direction={sawDirection} frameReleased={sawFrameReleased} ownershipBlocks={ownershipBlocks} claimed={claimed} handoffFrame={sawHandoffFrame}:{(gameplayCamera?.ReviveFramingApplications - reviveFramingApplications)} marker={sawSelectionMarker} protection={sawProtection}/{sawProtectionHud}/{sawProtectionEnding} networkPanelHidden={networkPanelHidden} bossRuneVisual={secondaryBossRuneVisual} runeLifecycle={secondaryLifecycleFirst}/{secondaryLifecycleSecond}:{secondaryLifecycleThird}/{secondaryLifecycleFourth}/{secondaryLifecycleFifth}:{secondaryRuneLifecycle} bossReaction={lastObservedBossRuneBossReactions}:{lastObservedBossRuneCoreFlares}/{lastObservedBossRuneEnergyBackflows}/{lastObservedBossRuneShieldCracks} bossReadability={lastObservedBossRuneReadabilityMask}:{lastObservedBossRuneMinimumDiameter:F1}px/{lastObservedBossRuneMinimumLineWidth:F2}px/{lastObservedBossRuneMaximumLodScale:F2} bossSurface={lastObservedBossRuneSurfaceReactions}:{lastObservedBossRuneSurfaceMask}:{lastObservedBossRuneSurfaceCoreRenderers}/{lastObservedBossRuneSurfaceShellRenderers}:{lastObservedBossRuneSurfaceEmission:F2}/{lastObservedBossRuneSurfaceRim:F2}:{lastObservedBossRuneSurfaceMaterialsStable} bossSync={lastObservedBossRuneSynchronizedPresentations}:{lastObservedBossRunePresentationAge:F3}/{lastObservedBossRunePresentationSkew:F3}:{CombatFeedback.BossRuneBossReactionLateSignalsSkipped}/{BossRuneBossReactionVfx.LateSpawnsSkipped} playerSync={lastObservedBossRunePlayerSynchronizedPresentations}:{lastObservedBossRuneAuthoredSeekApplications}:{lastObservedBossRunePlayerPresentationSkew:F3}/{lastObservedBossRuneAuthoredSeekError:F3} convergence={lastObservedBossRuneSocketConvergences}/{lastObservedBossRuneSocketConvergenceLateSkips}:segments:{lastObservedBossRuneSocketConvergenceSegments}/roles:0x{lastObservedBossRuneSocketConvergenceRoleMask:X}/error:{lastObservedBossRuneSocketConvergenceEndpointError:F3}m/noxClear:{EnemyProjectile.MinimumNoxBossRuneSocketConvergenceMidpointClearance:F3}m localSync={lastObservedLocalBossRunePresentationAge:F3}/{lastObservedLocalBossRunePresentationSkew:F3}/{lastObservedBossRuneFramingPresentationAge:F3}:{CombatFeedback.LocalBossRuneLateResultsSkipped}/{CombatCameraFeedback.BossRuneResultLateImpulsesSkipped} localVfx={CombatVfx.LastBossRuneVfxSeekApplications}/{CombatVfx.LastBossRuneVfxSeekError:F3}:{CombatVfx.BossRuneLateResultsSkipped} bossStale={bossRuneLateProbePassed}:{bossRuneLateSurfaceRejected}/{bossRuneLateAudioRejected}/{bossRuneLateVfxRejected}:{bossRuneLateBudgetStable}/{bossRuneLateMaterialsStable} bossAudio={lastObservedBossRuneAudioSignals}:{lastObservedBossRuneCoreFlareAudio}/{lastObservedBossRuneEnergyBackflowAudio}/{lastObservedBossRuneShieldCrackAudio}:{CombatFeedback.BossRuneBossReactionCueMask}:{CombatFeedback.LastBossRuneBossReactionSpatialBlend:F2}/{CombatFeedback.LastBossRuneBossReactionMinDistance:F1}-{CombatFeedback.LastBossRuneBossReactionMaxDistance:F0}:{lastObservedBossRuneAudioCoreError:F3}m localRune={CombatFeedback.LastLocalBossRuneResultLabel} sensory={CombatVfx.BossRuneHitResults}/{CombatVfx.BossRuneDodgeResults}/{CombatVfx.BossRuneInterceptResults}:{CombatCameraFeedback.BossRuneHitImpulses}/{CombatCameraFeedback.BossRuneDodgeImpulses}/{CombatCameraFeedback.BossRuneInterceptImpulses}:{CombatFeedback.LastLocalBossRuneResultHaptic} capture={laneCaptureReady}:{laneCapturePath} resultCapture={secondaryResultCaptureReady}:{secondaryResultCapturePath} performance={performanceReady}:{runePerformanceReport.AverageMs:0.00}/{runePerformanceReport.P95Ms:0.00}ms return={sawReturnStarted}/{sawReturnCompleted}:{gameplayCamera?.MaximumReviveReturnOffsetStep:F3}m completed={completed} passed={passed}");
            // Shuts down if the session is still running, then exits with 0 when every check
            // passed and 50 otherwise.
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown(false);
            }
            yield return null;
            Application.Quit(passed ? 0 : 50);
        }

        /// <summary>
        /// The voluntary handoff mode of the rescue smoke: "release" lets go of the revive button,
        /// "menu" opens the pause menu. The first matching argument wins, compared without regard
        /// to case; any other value, or no argument, gives an empty string and leaves the mode off.
        /// </summary>
        private static string RescueVoluntaryHandoffMode()
        {
            // Scans the command-line arguments in order. The prefix must match exactly, using
            // ordinal comparison, and only the value after it is trimmed and lowercased, so =Menu
            // gives menu.
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                if (argument == null || !argument.StartsWith("-ascentRescueVoluntaryHandoff=", StringComparison.Ordinal))
                    continue;
                string mode = argument.Substring("-ascentRescueVoluntaryHandoff=".Length).Trim().ToLowerInvariant();
                // The first argument with the prefix ends the scan, so an unrecognized earlier
                // value hides a later valid one; for example, =drop followed by =menu gives an
                // empty string.
                return mode == "release" || mode == "menu" ? mode : string.Empty;
            }
            return string.Empty;
        }
    }
}
