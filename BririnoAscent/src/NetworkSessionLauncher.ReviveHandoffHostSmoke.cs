/*
 * Starts a network host, waits for two remote clients with fixed user ids and roles, then drives
 * server-side revive scenarios chosen by command-line flags and exits the application with a pass
 * or fail code. The target-lock branch downs both remote players and checks that the host's revive
 * pulses hold one target while the other stays untouched, with optional menu-input, long-name,
 * damage and boss-pulse checks. The default branch downs the host's own player and checks that the
 * "revive-primary" client's revive survives a handoff, a disconnect or a damage interruption,
 * followed by post-revive protection and boss rune checks. Both branches share localPlayer,
 * ConnectedPlayers and the cached ascentGame. Each branch ends in the same order: write tagged
 * Debug.Log result lines, wait, shut down the network manager with suppressDisconnectRecovery
 * raised, then quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that never finishes on its own: each path ends in Application.Quit with 0 on
        /// pass and a nonzero code on failure. Waits use realtime, so slowing the game's time scale
        /// does not stretch the timeouts.
        /// </summary>
        IEnumerator RunNetworkReviveHandoffHostSmokeTest()
        {
            // A non-empty result switches the disconnect-cadence rule near the end: the run must
            // then see no drop in connections instead of requiring one.
            var voluntaryHandoffMode = RescueVoluntaryHandoffMode();
            // Each flag is true only when the exact argument appears anywhere in the command line;
            // order and duplicates do not matter.
            var reviveInterruptSmoke = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentReviveDamageInterruptSmoke") >= 0;
            var clientDashRuneSmoke = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentClientDashRuneSmoke") >= 0;
            var reviveTargetLockSmoke = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentReviveTargetLockSmoke") >= 0;
            // The three two-downed variants take effect only together with
            // -ascentReviveTargetLockSmoke; on their own they stay false.
            var twoDownedDamageSmoke = reviveTargetLockSmoke && Array.IndexOf(
                Environment.GetCommandLineArgs(), "-ascentDamageDownedPartySmoke") >= 0;
            var twoDownedBossPulseSmoke = reviveTargetLockSmoke && Array.IndexOf(
                Environment.GetCommandLineArgs(), "-ascentBossPulseDownedPartySmoke") >= 0;
            var twoDownedMenuInputSmoke = reviveTargetLockSmoke && Array.IndexOf(
                Environment.GetCommandLineArgs(), "-ascentTwoDownedMenuInputSmoke") >= 0;
            var retargetReasonSmoke = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentReviveFeedbackReasonSmoke") >= 0;
            // If the 25-second deadline passes without everyone joining, the code carries on
            // anyway, and the later ConnectedPlayers == 3 and role checks make the run fail.
            StartHost();
            var deadline = Time.realtimeSinceStartup + 25f;
            CoopNetworkPlayer localPlayer = null;
            var remotePlayersReady = 0;
            var roleAssignmentsVisible = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Re-fetched each frame because the host's own player may spawn a few frames after
                // StartHost.
                localPlayer = FindLocalNetworkPlayer();
                // Counts and role flags are reset each frame, so they describe only the current
                // frame's roster.
                remotePlayersReady = 0;
                var revivePrimaryReady = false;
                var reviveSecondaryReady = false;
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                {
                    // Only spawned players owned by other clients count, and only once they report
                    // PartyReady with a non-blank UserId.
                    if (player == null || !player.IsSpawned || player.IsOwner || !player.PartyReady ||
                        string.IsNullOrWhiteSpace(player.UserId))
                        continue;
                    ++remotePlayersReady;
                    // The host must be Lumi, "revive-primary" must be Bram and "revive-secondary"
                    // must be Nox. A wrong role keeps roleAssignmentsVisible false, so the loop
                    // waits out the deadline.
                    if (player.UserId == "revive-primary")
                        revivePrimaryReady = player.RoleId == HeroRoleId.Bram;
                    else if (player.UserId == "revive-secondary")
                        reviveSecondaryReady = player.RoleId == HeroRoleId.Nox;
                }
                roleAssignmentsVisible = localPlayer != null && localPlayer.RoleId == HeroRoleId.Lumi &&
                                         revivePrimaryReady && reviveSecondaryReady;
                // Leaves early only when three connections, a spawned local player, two ready
                // remotes and the expected roles are all seen in the same frame.
                if (ConnectedPlayers >= 3 && localPlayer != null && localPlayer.IsSpawned &&
                    remotePlayersReady >= 2 && roleAssignmentsVisible)
                    break;
                yield return null;
            }
            // The AscentGame lookup is cached in ascentGame; a missing game makes the following
            // setup calls no-ops through the null-conditional.
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            game?.DevelopmentPrepareNetworkInput(SmokeReviveApproachRole());
            // A 999-second spawn protection keeps the host out of damage for the whole run, except
            // for the windows where it is lifted on purpose below.
            game?.DevelopmentSetSpawnProtection(999f);

            // Target-lock branch: it quits and then yield breaks, so the handoff steps after it
            // run only when this flag is off.
            if (reviveTargetLockSmoke)
            {
                // Let clients finish source-chunk loading and their locomotion blend before the
                // downed-member probe establishes its completely stationary authoritative baseline.
                yield return new WaitForSecondsRealtime(0.65f);
                // downedPartyMembers holds every spawned remote player. validCandidates keeps only
                // those that end up actually downed.
                var validCandidates = new List<CoopNetworkPlayer>();
                var downedPartyMembers = new List<CoopNetworkPlayer>();
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && !player.IsOwner)
                        downedPartyMembers.Add(player);

                // Both boss flags default to true when the boss-pulse variant is off, so they
                // cannot fail other variants.
                var bossSeparationReady = !twoDownedBossPulseSmoke;
                var bossRuneActionReady = !twoDownedBossPulseSmoke;
                // Protection is lifted only for the variants that down players through real server
                // damage, and it is restored once downing is done.
                if (twoDownedDamageSmoke || twoDownedBossPulseSmoke) game?.DevelopmentEndSpawnProtection();
                // The boss setup needs exactly two remote players, so a third or a missing client
                // skips it and the run fails later on the candidate count.
                if (twoDownedBossPulseSmoke && downedPartyMembers.Count == 2 && localPlayer != null)
                {
                    // The boss is placed 1.1 units ahead of the host. Each remote is locked 0.45
                    // units left or right of that point, so the two stand 0.9 apart.
                    var separatedNetworkPlacementPosition = localPlayer.transform.position + Vector3.forward * 1.1f;
                    var roleSmokeEnemy = SpawnNetworkEnemy(separatedNetworkPlacementPosition,
                        EnemyArchetype.RiftWarden, true, 0f, EliteModifier.None, 1f);
                    // Two frames let the spawned enemy initialise before its development hooks are
                    // called.
                    yield return null;
                    yield return null;
                    if (roleSmokeEnemy != null)
                    {
                        roleSmokeEnemy.DevelopmentSetInvulnerable();
                        roleSmokeEnemy.DevelopmentSetBossPhase(3);
                        for (var i = 0; i < downedPartyMembers.Count; ++i)
                        {
                            var player = downedPartyMembers[i];
                            player.DevelopmentLockServerCombatPosition(separatedNetworkPlacementPosition
                                + Vector3.right * (i == 0 ? -0.45f : 0.45f));
                            // Each requested hit is capped at Health - 12, so the loop asks for
                            // damage that stops at 12 HP. At 100 HP the first request is 80; at 20
                            // HP the next is 8. It stops once Health is 12 or less, or after six
                            // attempts.
                            for (var attempt = 0; attempt < 6 && player.Health > 12f; ++attempt)
                                player.ApplyServerDamage(Mathf.Min(80f, player.Health - 12f),
                                    separatedNetworkPlacementPosition);
                        }
                        // The enemy is disabled after priming so its own behaviour cannot act
                        // while the probe resolves the pending pulse by hand.
                        roleSmokeEnemy.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
                        roleSmokeEnemy.enabled = false;
                        // Separation counts as shown if at least one pulse telegraph is active
                        // right after priming.
                        bossSeparationReady = EnemyAttackTelegraph.ActiveBossPatternCount(
                            BossTelegraphPattern.Pulse) > 0;
                        // Waits the pulse's windup time so the pending action is due when it is
                        // resolved below.
                        yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(
                            NetworkEnemyAction.BossPulse, true));
                        // Keep both placement locks live while the pending boss action resolves.
                        for (var i = 0; i < downedPartyMembers.Count; ++i)
                            downedPartyMembers[i].DevelopmentLockServerCombatPosition(
                                separatedNetworkPlacementPosition + Vector3.right * (i == 0 ? -0.45f : 0.45f));
                        // In this variant the pulse itself must down both players; nothing else
                        // downs them in the loop that follows.
                        bossRuneActionReady = roleSmokeEnemy.DevelopmentResolvePendingBossRuneAction(
                            NetworkEnemyAction.BossPulse);
                    }
                }
                foreach (var downedPartyMember in downedPartyMembers)
                {
                    // Damage variant: up to three 80-point hits, stopping as soon as the member is
                    // downed. The plain target-lock variant forces the downed state instead, and
                    // the boss-pulse variant applies nothing here.
                    if (twoDownedDamageSmoke && !twoDownedBossPulseSmoke)
                    {
                        // Force this network fixture through the ordinary bounded server-damage path.
                        for (var attempt = 0; attempt < 3 && !downedPartyMember.IsDowned; ++attempt)
                            downedPartyMember.ApplyServerDamage(80f, localPlayer != null
                                ? localPlayer.transform.position : Vector3.zero);
                    }
                    else if (!twoDownedBossPulseSmoke) downedPartyMember.DevelopmentForceServerDowned();
                    // Only members that really are downed become candidates, each with its
                    // bleedout reset to 10 seconds so none expires during the pulses.
                    if (downedPartyMember.IsDowned)
                    {
                        downedPartyMember.DevelopmentSetServerBleedoutRemaining(10f);
                        validCandidates.Add(downedPartyMember);
                    }
                }
                if (twoDownedDamageSmoke || twoDownedBossPulseSmoke) game?.DevelopmentSetSpawnProtection(999f);
                // Sorting by NetworkObjectId gives the candidate list a fixed order in every run.
                validCandidates.Sort((left, right) =>
                    left.NetworkObjectId.CompareTo(right.NetworkObjectId));
                yield return new WaitForSecondsRealtime(0.75f);
                // Revive pulses every 0.07 s: 12 pulses take about 0.84 s, and the 16 in the boss
                // variant take about 1.12 s.
                for (int pulse = 0; pulse < (twoDownedBossPulseSmoke ? 16 : 12); ++pulse)
                {
                    localPlayer?.DevelopmentPulseServerRevive();
                    yield return new WaitForSecondsRealtime(0.07f);
                }

                // The candidate matching the host's server revive target is the retained one. Any
                // other candidate becomes idleCandidate, the last one winning if there are more.
                CoopNetworkPlayer retainedSelection = null;
                CoopNetworkPlayer idleCandidate = null;
                foreach (var candidate in validCandidates)
                {
                    if (localPlayer != null && candidate.NetworkObjectId == localPlayer.ServerReviveTargetNetworkObjectId)
                        retainedSelection = candidate;
                    else idleCandidate = candidate;
                }
                // ulong.MaxValue stands for no target, and also covers a missing local player.
                var selectedTargetId = localPlayer?.ServerReviveTargetNetworkObjectId ?? ulong.MaxValue;
                // Passes only with exactly two candidates, the retained one above 0.2 progress and
                // claimed by the host's client, and the other at or below 0.001.
                var twoDownedTargetSelectionReady = validCandidates.Count == 2 && localPlayer != null &&
                    retainedSelection != null && retainedSelection.ReviveProgress > 0.2f &&
                    idleCandidate != null && idleCandidate.ReviveProgress <= 0.001f &&
                    retainedSelection.ReviveOwnerClientId == localPlayer.OwnerClientId;
                // Defaults to true when the menu-input variant is off, so it only gates that
                // variant.
                var twoDownedClaimKeptAfterActions = !twoDownedMenuInputSmoke;
                if (twoDownedMenuInputSmoke && twoDownedTargetSelectionReady)
                {
                    // Action counters are snapshotted before any input. A missing controller
                    // leaves -1, but the later checks also require a non-null controller.
                    var twoDownedController = game?.Player;
                    var twoDownedHud = FindFirstObjectByType<AscentRuntimeUi>();
                    var twoDownedIdleAttacks = twoDownedController?.AttacksUsed ?? -1;
                    var twoDownedIdleDashes = twoDownedController?.DashesUsed ?? -1;
                    var twoDownedIdleSkills = twoDownedController?.SkillsUsed ?? -1;
                    // The menu is toggled only from an unblocked, unpaused state, so the toggle is
                    // known to open it rather than close it.
                    var openedTwoDownedMenu = twoDownedController != null && twoDownedHud != null &&
                        !PcGamepadSupport.IsUiCombatBlocked && !game.IsPaused;
                    if (openedTwoDownedMenu) twoDownedHud.DevelopmentTogglePauseMenu();
                    // Opening the menu must block combat input without pausing the game.
                    var twoDownedBlockedByMenu = openedTwoDownedMenu &&
                        PcGamepadSupport.IsUiCombatBlocked && !game.IsPaused;
                    // Queue every real action while the menu is open.
                    twoDownedController?.QueueVirtualAttack();
                    twoDownedController?.QueueVirtualDash();
                    twoDownedController?.QueueVirtualSkill();
                    twoDownedController?.SetVirtualReviveHeld(true);
                    // Two frames give the controller time to consume the queued attack, dash,
                    // skill and revive hold.
                    yield return null;
                    yield return null;
                    // While the menu is open, every counter must match its snapshot, no revive may
                    // be held, running or approaching, the server target must be unchanged and the
                    // idle candidate must still be at zero progress.
                    var twoDownedSelectionUnchanged = twoDownedBlockedByMenu &&
                        twoDownedController != null &&
                        twoDownedController.AttacksUsed == twoDownedIdleAttacks &&
                        twoDownedController.DashesUsed == twoDownedIdleDashes &&
                        twoDownedController.SkillsUsed == twoDownedIdleSkills &&
                        !twoDownedController.ReviveHeld && !twoDownedController.IsReviving &&
                        !twoDownedController.IsApproachingRevive &&
                        localPlayer.ServerReviveTargetNetworkObjectId == selectedTargetId &&
                        idleCandidate.ReviveProgress <= 0.001f;
                    var twoDownedMenuCapture = string.Empty;
                    // The screenshot is skipped under the Null graphics device. The path then
                    // stays empty, which the final check below accepts as passing.
                    if (twoDownedBlockedByMenu && SystemInfo.graphicsDeviceType !=
                        GraphicsDeviceType.Null)
                    {
                        var capturesDirectory = System.IO.Path.Combine(
                            DevelopmentStorageScope.PersistentPath, "Captures");
                        System.IO.Directory.CreateDirectory(capturesDirectory);
                        twoDownedMenuCapture = System.IO.Path.Combine(capturesDirectory,
                            "TwoDowned-MenuInput.png");
                        // Waiting for end of frame makes the capture include the fully rendered
                        // menu.
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(twoDownedMenuCapture);
                    }
                    // After closing, the UI block must be lifted while combat stays suppressed.
                    if (twoDownedBlockedByMenu) twoDownedHud.DevelopmentTogglePauseMenu();
                    var twoDownedResumedAsCombatFocus = twoDownedBlockedByMenu &&
                        !PcGamepadSupport.IsUiCombatBlocked &&
                        PcGamepadSupport.IsCombatSuppressed;
                    // The same four inputs are queued again after the menu closes; the counters
                    // must still match the snapshot, so the suppression has to swallow them too.
                    twoDownedController?.QueueVirtualAttack();
                    twoDownedController?.QueueVirtualDash();
                    twoDownedController?.QueueVirtualSkill();
                    twoDownedController?.SetVirtualReviveHeld(true);
                    yield return null;
                    yield return null;
                    // Combines both phases. A capture that was attempted must exist on disk by
                    // now.
                    twoDownedClaimKeptAfterActions =
                        twoDownedSelectionUnchanged && twoDownedResumedAsCombatFocus &&
                        twoDownedController != null &&
                        twoDownedController.AttacksUsed == twoDownedIdleAttacks &&
                        twoDownedController.DashesUsed == twoDownedIdleDashes &&
                        twoDownedController.SkillsUsed == twoDownedIdleSkills &&
                        !twoDownedController.IsReviving &&
                        !twoDownedController.IsApproachingRevive &&
                        (twoDownedMenuCapture.Length == 0 ||
                         System.IO.File.Exists(twoDownedMenuCapture));
                    Debug.Log($"[NetworkTwoDownedMenuInputSmoke] opened={twoDownedBlockedByMenu} blocked={twoDownedSelectionUnchanged} closeSuppressed={twoDownedResumedAsCombatFocus} selected={localPlayer?.ServerReviveTargetNetworkObjectId}/{selectedTargetId} otherProgress={idleCandidate?.ReviveProgress:F3} actions={twoDownedController?.AttacksUsed - twoDownedIdleAttacks}/{twoDownedController?.DashesUsed - twoDownedIdleDashes}/{twoDownedController?.SkillsUsed - twoDownedIdleSkills} capture={twoDownedMenuCapture} passed={twoDownedClaimKeptAfterActions}");
                }

                // Long-name checks need both the rescue-validation scope and the argument; when
                // they are off, the HUD result defaults to true.
                var longNamePartyPresentationValidation = DevelopmentStorageScope.NetworkRescueValidation &&
                    Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLongPartyNamesSmoke") >= 0;
                var twoDownedPartyNamesFitNativeHud = !longNamePartyPresentationValidation;
                var twoDownedPartyCapture = string.Empty;
                if (longNamePartyPresentationValidation && twoDownedTargetSelectionReady)
                {
                    // Waiting for end of frame lets the HUD lay out the current names before it is
                    // queried.
                    yield return new WaitForEndOfFrame();
                    var longNameHud = FindFirstObjectByType<AscentRuntimeUi>();
                    var firstRescuerSurvived = false;
                    var secondRescuerOccupiesRosterSlot = false;
                    foreach (var candidate in validCandidates)
                    {
                        // Accumulated with |= across candidates: each remote must carry its exact
                        // fixed display name under its own user id.
                        firstRescuerSurvived |=
                            candidate.UserId == "revive-primary" &&
                            candidate.DisplayName == "긴이름의첫구조자가나다라";
                        secondRescuerOccupiesRosterSlot |=
                            candidate.UserId == "revive-secondary" &&
                            candidate.DisplayName == "긴이름의다음구조자가나다라";
                    }
                    // The host's fixed name must show as a party member, the retained candidate as
                    // downed and claimed by the host, the idle one as downed and unclaimed, and
                    // the Korean text must fit.
                    twoDownedPartyNamesFitNativeHud = longNameHud != null &&
                        localPlayer.DisplayName == "긴이름의소생대상가나다라" &&
                        firstRescuerSurvived && secondRescuerOccupiesRosterSlot &&
                        longNameHud.DevelopmentPartyHudShowsMember(localPlayer.DisplayName) &&
                        longNameHud.DevelopmentPartyHudShowsDownedMember(
                            retainedSelection.DisplayName, localPlayer.DisplayName) &&
                        longNameHud.DevelopmentPartyHudShowsUnclaimedDownedMember(idleCandidate.DisplayName) &&
                        longNameHud.DevelopmentPartyKoreanFits(out _);
                    // The capture is taken only when every HUD check passed; whether the file
                    // exists is checked after a short wait below.
                    if (twoDownedPartyNamesFitNativeHud)
                    {
                        var capturesDirectory = System.IO.Path.Combine(
                            DevelopmentStorageScope.PersistentPath, "Captures");
                        System.IO.Directory.CreateDirectory(capturesDirectory);
                        twoDownedPartyCapture = System.IO.Path.Combine(
                            capturesDirectory, "LongPartyNames-TwoDowned.png");
                        ScreenCapture.CaptureScreenshot(twoDownedPartyCapture);
                    }
                }

                // The signal count is snapshotted so only interruptions raised from here on are
                // counted.
                var reviveInterruptionSignalsStart =
                    CombatFeedback.ReviveInterruptionSignalsPlayed;
                var retargetFeedbackReady = !retargetReasonSmoke;
                var manualHandoffHudVisible = 0;
                // Three interruptions, with reasons Moved, Action and Hit, each with a pulse
                // between them to claim the target again. After each wait the party HUD must show
                // the interruption, so the counter must reach 3.
                if (retargetReasonSmoke && localPlayer != null)
                {
                    localPlayer.DevelopmentInterruptServerRevive(
                        NetworkReviveInterruptionReason.Moved);
                    yield return new WaitForSecondsRealtime(0.22f);
                    if (FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveInterruptionVisible ??
                        false) ++manualHandoffHudVisible;
                    localPlayer.DevelopmentPulseServerRevive();
                    yield return null;
                    localPlayer.DevelopmentInterruptServerRevive(NetworkReviveInterruptionReason.Action);
                    yield return new WaitForSecondsRealtime(0.44f);
                    if (FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveInterruptionVisible ??
                        false) ++manualHandoffHudVisible;
                    localPlayer.DevelopmentPulseServerRevive();
                    yield return null;
                    localPlayer.DevelopmentInterruptServerRevive(NetworkReviveInterruptionReason.Hit);
                    yield return new WaitForSecondsRealtime(0.15f);
                    if (FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveInterruptionVisible ??
                        false) ++manualHandoffHudVisible;
                    // Passes only if the last reason is Hit, the host's interruption sequence is
                    // exactly 3, exactly three feedback signals played, and all three HUD checks
                    // saw the indicator.
                    retargetFeedbackReady =
                        localPlayer.LastReviveInterruptionReason == NetworkReviveInterruptionReason.Hit &&
                        localPlayer.LastReviveInterruptionSequence == 3 &&
                        CombatFeedback.ReviveInterruptionSignalsPlayed -
                            reviveInterruptionSignalsStart == 3 &&
                        CombatFeedback.LastReviveInterruptionReason ==
                            NetworkReviveInterruptionReason.Hit &&
                        manualHandoffHudVisible == 3;
                }
                else localPlayer?.DevelopmentCancelServerRevive();
                // One frame after the Hit interruption or the cancel, the retained candidate must
                // have no revive owner (ulong.MaxValue).
                yield return null;
                var onePlayerReleaseReady =
                    retainedSelection != null && retainedSelection.ReviveOwnerClientId == ulong.MaxValue;
                // The extra 0.15 s gives the screenshot file time to appear before its existence
                // is checked.
                if (longNamePartyPresentationValidation)
                    yield return new WaitForSecondsRealtime(0.15f);
                var twoDownedLongNamePartyReady = twoDownedPartyNamesFitNativeHud &&
                    (!longNamePartyPresentationValidation || System.IO.File.Exists(twoDownedPartyCapture));
                // Damage variant: both candidates' last survival outcome must be ReviveProtected.
                var twoDownedDamageProtectionReady = !twoDownedDamageSmoke ||
                    (validCandidates.Count == 2 && validCandidates.TrueForAll(candidate =>
                        candidate.LastSurvivalOutcome == NetworkSurvivalOutcome.ReviveProtected));
                // Boss variant: the telegraph and resolve flags must be set, and both candidates
                // must have Hit as their last outcome.
                var twoDownedBossPulseReady = !twoDownedBossPulseSmoke ||
                    (bossSeparationReady && bossRuneActionReady && validCandidates.Count == 2 &&
                     validCandidates.TrueForAll(candidate =>
                        candidate.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit));
                // Exactly three connections are required at this point, so a client dropping
                // during the run fails it.
                var twoDownedHostSmokePassed = ConnectedPlayers == 3 && twoDownedTargetSelectionReady &&
                    twoDownedClaimKeptAfterActions && onePlayerReleaseReady && retargetFeedbackReady &&
                    twoDownedLongNamePartyReady && twoDownedDamageProtectionReady && twoDownedBossPulseReady;
                if (twoDownedDamageSmoke)
                    Debug.Log($"[NetworkDamageTwoDownedSmoke] serverDamage=True downed={validCandidates.Count} survivalAndPresentation={twoDownedDamageProtectionReady} passed={twoDownedDamageProtectionReady}");
                if (twoDownedBossPulseSmoke)
                    Debug.Log($"[NetworkBossPulseTwoDownedSmoke] warning={bossSeparationReady} resolved={bossRuneActionReady} downed={validCandidates.Count} hostileAction={twoDownedBossPulseReady} passed={twoDownedBossPulseReady}");
                if (longNamePartyPresentationValidation)
                    Debug.Log($"[NetworkLongPartyTwoDownedSmoke] actualNetwork=True selectedAndIdleDownedRoster={twoDownedPartyNamesFitNativeHud} capture={twoDownedPartyCapture} passed={twoDownedLongNamePartyReady}");
                Debug.Log($"[NetworkReviveTargetLockHostSmoke] feedback={retargetReasonSmoke} candidates={validCandidates.Count} selected={retainedSelection?.NetworkObjectId}/{selectedTargetId} progress={(retainedSelection?.ReviveProgress ?? 0f):F2}/{(idleCandidate?.ReviveProgress ?? 0f):F2} reason={localPlayer?.LastReviveInterruptionReason} sequence={localPlayer?.LastReviveInterruptionSequence ?? 0} hud={manualHandoffHudVisible} signals={CombatFeedback.ReviveInterruptionSignalsPlayed - reviveInterruptionSignalsStart} released={onePlayerReleaseReady} passed={twoDownedHostSmokePassed}");
                // Waits 2.5 s after a boss-pulse run and 0.6 s otherwise before shutting down.
                yield return new WaitForSecondsRealtime(twoDownedBossPulseSmoke ? 2.5f : 0.6f);
                if (IsRunning)
                {
                    // suppressDisconnectRecovery is raised before Shutdown, so it is already set
                    // when the connections drop.
                    suppressDisconnectRecovery = true;
                    manager.Shutdown(false);
                }
                yield return null;
                // Exit code 0 on pass, 51 on failure. yield break keeps the code from falling
                // through into the handoff steps.
                Application.Quit(twoDownedHostSmokePassed ? 0 : 51);
                yield break;
            }

            // Handoff branch: the host's player is downed with 14 s of bleedout.
            // remoteCoopContractReady later requires more than 13.5 s left, so at most about half
            // a second may pass before that check.
            localPlayer?.DevelopmentForceServerDowned();
            localPlayer?.DevelopmentSetServerBleedoutRemaining(14f);
            yield return null;
            // A boss enemy 10 units ahead is spawned only for the damage-interrupt mode; after two
            // setup frames it is disabled and set to boss phase 3.
            var reviveInterruptEnemy = reviveInterruptSmoke && localPlayer != null
                ? SpawnNetworkEnemy(localPlayer.transform.position + Vector3.forward * 10f,
                    EnemyArchetype.RiftWarden, true, 0f, EliteModifier.None, 1f)
                : null;
            if (reviveInterruptEnemy != null)
            {
                yield return null;
                yield return null;
                reviveInterruptEnemy.enabled = false;
                reviveInterruptEnemy.DevelopmentSetBossPhase(3);
            }

            var remoteCoopContractReady = ConnectedPlayers == 3 && remotePlayersReady >= 2 &&
                roleAssignmentsVisible &&
                localPlayer != null && localPlayer.IsDowned && localPlayer.DownedTimeRemaining > 13.5f;
            // Waits 8 s in the rescue-validation scope and 4 s otherwise for "revive-primary" to
            // own the host's revive with at least 0.2 progress. That client's id is looked up
            // every frame in case it joins late.
            var ownerContactTimeout = Time.realtimeSinceStartup +
                (DevelopmentStorageScope.NetworkRescueValidation ? 8f : 4f);
            ulong ownerClientId = ulong.MaxValue;
            while (Time.realtimeSinceStartup < ownerContactTimeout && localPlayer != null)
            {
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.UserId == "revive-primary")
                        ownerClientId = player.OwnerClientId;
                if (ownerClientId != ulong.MaxValue && localPlayer.ReviveOwnerClientId == ownerClientId &&
                    localPlayer.ReviveProgress >= 0.2f) break;
                yield return null;
            }
            // Re-read after the loop, because the loop may have ended on its timeout rather than
            // on success.
            var ownerProgress = localPlayer?.ReviveProgress ?? 0f;
            var ownerContactAccepted = localPlayer != null &&
                localPlayer.ReviveOwnerClientId == ownerClientId && ownerProgress >= 0.2f;
            // The reviver is the player owned by the found client. It stays null if the client id
            // was never found.
            CoopNetworkPlayer ownerAttacker = null;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.OwnerClientId == ownerClientId) { ownerAttacker = player; break; }
            // Damage mode lifts spawn protection (it is not restored in this branch) and deals 8
            // damage to the reviver to interrupt the revive.
            if (reviveInterruptSmoke && ownerContactAccepted)
            {
                game?.DevelopmentEndSpawnProtection();
                ownerAttacker?.ApplyServerDamage(8f, localPlayer != null
                    ? localPlayer.transform.position : Vector3.zero);
                yield return null;
            }

            // Watches for up to 10 s while the host stays downed. Any frame with fewer than three
            // connections sets ownerLocomotionMoved. The lowest revive progress seen is also
            // tracked.
            var reviveInterruptedAt = Time.realtimeSinceStartup + 10f;
            var ownerLocomotionMoved = false;
            var minimumOwnerProgress = ownerProgress;
            while (Time.realtimeSinceStartup < reviveInterruptedAt && localPlayer != null && localPlayer.IsDowned)
            {
                if (ConnectedPlayers < 3) ownerLocomotionMoved = true;
                minimumOwnerProgress = Mathf.Min(minimumOwnerProgress, localPlayer.ReviveProgress);
                yield return null;
            }
            // The revive must have completed, leaving the host at 54% or more of max health.
            var ownerLaneContinuityMaintained = localPlayer != null && !localPlayer.IsDowned &&
                localPlayer.Health >= localPlayer.MaxHealth * 0.54f;
            var ownerInterruptions = ownerAttacker?.ServerReviveInterruptions ?? 0;
            var ownerInterruptReason = ownerAttacker?.LastReviveInterruptionReason ?? NetworkReviveInterruptionReason.None;
            var ownerInterruptSequence = ownerAttacker?.LastReviveInterruptionSequence ?? 0;
            // True when the reviver is below max health, which means the 8 damage above took
            // effect.
            var ownerHpGainedDuringReassembly =
                ownerAttacker != null && ownerAttacker.Health < ownerAttacker.MaxHealth;
            // Three modes: voluntary handoff needs no connection drop and all three players
            // present; disconnect mode needs a drop; damage mode needs at least one interruption,
            // a damaged reviver, reason Hit and interruption sequence 1.
            var ownerDeferredCadenceProven = voluntaryHandoffMode.Length > 0
                ? !ownerLocomotionMoved && ConnectedPlayers == 3
                : !reviveInterruptSmoke
                    ? ownerLocomotionMoved
                    : ownerInterruptions > 0 && ownerHpGainedDuringReassembly &&
                      ownerInterruptReason == NetworkReviveInterruptionReason.Hit &&
                      ownerInterruptSequence == 1;

            // All start true outside damage mode and start false in it, where only the protection
            // block below can set them true.
            var protectionWindowContractReady = !reviveInterruptSmoke;
            var protectedOwnerHitRejected = !reviveInterruptSmoke;
            var protectedMidWindowHitRejected = !reviveInterruptSmoke;
            var protectionHudVisible = !reviveInterruptSmoke;
            var protectionEndingWarningPresented = !reviveInterruptSmoke;
            var survivalPresentationSynchronized = !reviveInterruptSmoke;
            var lateProtectionEndingAudioSkipped = !reviveInterruptSmoke;
            var protectedThreatRetargeted = !reviveInterruptSmoke;
            var protectedThreatTargetingReady = !reviveInterruptSmoke;
            var protectedBossRuneSeparationReady = !reviveInterruptSmoke;
            var bossRuneLaneGuidanceReady = !reviveInterruptSmoke;
            var presentedRuneVolleyFired = !reviveInterruptSmoke;
            var presentedRuneProjectilesHit = !reviveInterruptSmoke;
            var presentedRuneAssignmentReady = !reviveInterruptSmoke;
            var bossRuneTransitionReady = !reviveInterruptSmoke;
            var postProtectionHitAccepted = !reviveInterruptSmoke;
            // ulong.MaxValue marks the rune ids as unset in the final log.
            ulong presentedDashRuneVolleyId = ulong.MaxValue;
            ulong presentedDashRuneOtherId = ulong.MaxValue;
            ulong presentedDashRuneResolvedId = ulong.MaxValue;
            CoopNetworkPlayer presentedDashRunePlayer = null;
            var presentedDashRuneDodgeCount = 0;
            var presentedDashRuneActionReady = !clientDashRuneSmoke;
            var bossRuneTransitionSent = 0;
            var bossRuneTransitionChanged = 0;
            var bossRuneTransitionGuarded = 0;
            var bossRuneTransitionCovered = false;
            var bossRuneTransitionActive = false;
            var bossRuneTransitionRestored = false;
            // Protection checks run only in damage mode and only after the host's revive
            // completed.
            if (reviveInterruptSmoke && ownerLaneContinuityMaintained && localPlayer != null)
            {
                // Feedback counters are snapshotted so the ending warning must raise new signals
                // and haptic requests during this block.
                var protectionEndingSignalsStart = CombatFeedback.ReviveProtectionEndingSignalsPlayed;
                var protectionEndingHapticRequestsStart = CombatFeedback.LocalReviveProtectionEndingHapticRequests;
                var healthBeforeProtectedHits = localPlayer.Health;
                var protectionFrom = localPlayer.ReviveProtectionFromServerTime;
                var protectionUntil = localPlayer.ReviveProtectionUntilServerTime;
                // The protection window must have started (from above zero), last at least 0.69 s
                // and still have more than 0.4 s left.
                protectionWindowContractReady = protectionFrom > 0.0 &&
                    protectionUntil - protectionFrom >= 0.69 &&
                    localPlayer.ReviveProtectionRemaining > 0.4f;
                // A Chaser 7 units ahead is disabled after two setup frames, then made to refresh
                // its target. It must pick a target that is not the protected host.
                var protectionOwnerAttacker = SpawnNetworkEnemy(localPlayer.transform.position
                    + Vector3.forward * 7f, EnemyArchetype.Chaser, false, 0f, EliteModifier.None, 1f);
                yield return null;
                yield return null;
                if (protectionOwnerAttacker != null)
                {
                    protectionOwnerAttacker.enabled = false;
                    protectionOwnerAttacker.DevelopmentRefreshCombatTarget();
                    protectedThreatRetargeted = protectionOwnerAttacker.DevelopmentCombatTarget != null &&
                        !protectionOwnerAttacker.DevelopmentTargetsNetworkPlayer(localPlayer);
                }
                // The static deferral rule must return false for these arguments.
                protectedThreatTargetingReady =
                    !EnemyAgent.ShouldDeferReviveProtectedTarget(true, false);
                if (reviveInterruptEnemy != null)
                {
                    // The volley must schedule 4 runes with 2 at runtime, and both assignment
                    // flags must hold.
                    var scheduledRuneTargets = reviveInterruptEnemy.DevelopmentSeparateProtectedBossRuneTargets(localPlayer);
                    protectedBossRuneSeparationReady = scheduledRuneTargets && reviveInterruptEnemy
                        .DevelopmentPresentProtectedBossRuneVolley(localPlayer, 0.72f,
                            out var scheduledRuneCount, out var scheduledRuntimeCount,
                            out var runeSameAssignment, out var runeLaneAssignment) &&
                        scheduledRuneCount == 4 && scheduledRuntimeCount == 2 &&
                        runeSameAssignment && runeLaneAssignment;
                    // Dash mode arms a dodge and finds the other player by OwnerClientId, so the
                    // returned other id is a client id. That player must be Nox, and its dodge
                    // count is snapshotted for the +1 check later.
                    if (clientDashRuneSmoke)
                    {
                        protectedBossRuneSeparationReady &=
                            reviveInterruptEnemy.DevelopmentArmPresentedBossRuneTargetDodge(
                                localPlayer, out presentedDashRuneVolleyId, out presentedDashRuneOtherId) &&
                            presentedDashRuneVolleyId != presentedDashRuneOtherId;
                        foreach (var candidate in CoopNetworkPlayer.ActivePlayers)
                        {
                            if (candidate == null || candidate.OwnerClientId != presentedDashRuneOtherId)
                                continue;
                            presentedDashRunePlayer = candidate;
                            presentedDashRuneDodgeCount = candidate.ServerAttackDodges;
                            break;
                        }
                        protectedBossRuneSeparationReady &=
                            presentedDashRunePlayer != null &&
                            presentedDashRunePlayer.RoleId == HeroRoleId.Nox;
                    }
                    else
                    {
                        // Interception mode needs three distinct ids: volley, other and resolved.
                        protectedBossRuneSeparationReady &=
                            reviveInterruptEnemy.DevelopmentArmPresentedBossRuneInterception(
                                localPlayer, out presentedDashRuneVolleyId, out presentedDashRuneOtherId,
                                out presentedDashRuneResolvedId) &&
                            presentedDashRuneVolleyId != presentedDashRuneOtherId &&
                            presentedDashRuneVolleyId != presentedDashRuneResolvedId &&
                            presentedDashRuneOtherId != presentedDashRuneResolvedId;
                    }
                    // One frame lets telegraphs and indicators appear. The world UI's 4 lane
                    // guides are the 2 target lanes plus the 2 pressure lanes.
                    yield return null;
                    var bossWorldUi = FindFirstObjectByType<AscentWorldUi>();
                    bossRuneLaneGuidanceReady = EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount == 2 &&
                        EnemyAttackTelegraph.ActiveBossRunePressureLaneCount == 2 &&
                        BossSafeLaneIndicator.ActiveCount == 2 &&
                        BossFissureTargetIndicator.ActiveCount == 2 &&
                        bossWorldUi != null && bossWorldUi.BossRuneLaneGuidanceActiveCount == 4 &&
                        bossWorldUi.BossRuneTargetGuidanceActiveCount == 2 &&
                        bossWorldUi.BossRunePressureGuidanceActiveCount == 2;
                }
                // After 0.12 s the party HUD must show the protection indicator.
                yield return new WaitForSecondsRealtime(0.12f);
                protectionHudVisible =
                    FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveProtectionVisible ?? false;
                // The hit stamped 0.05 s before the window and the hit at its midpoint must both
                // be rejected with health unchanged. For a window from 10.0 to 10.7 the midpoint
                // is 10.35. These two rejects are what the stale and protection reject counts of 1
                // below expect.
                protectedOwnerHitRejected = !localPlayer.ApplyServerDamage(9f, protectionFrom - 0.05,
                        localPlayer.transform.position - Vector3.forward) &&
                    Mathf.Approximately(localPlayer.Health, healthBeforeProtectedHits);
                protectedMidWindowHitRejected = !localPlayer.ApplyServerDamage(9f,
                        (protectionFrom + protectionUntil) * 0.5,
                        localPlayer.transform.position - Vector3.forward) &&
                    Mathf.Approximately(localPlayer.Health, healthBeforeProtectedHits) &&
                    localPlayer.LastSurvivalOutcome == NetworkSurvivalOutcome.ReviveProtected;
                // Polls for up to 1.2 s while protection lasts. The warning counts once any frame
                // shows the flag, a warning count, the HUD indicator, a new signal and a new
                // haptic request together.
                var protectionCheckUntil = Time.realtimeSinceStartup + 1.2f;
                while (Time.realtimeSinceStartup < protectionCheckUntil &&
                       localPlayer.ReviveProtectionRemaining > 0f)
                {
                    protectionEndingWarningPresented |=
                        localPlayer.ReviveProtectionEndingWarningActive &&
                        localPlayer.ReviveProtectionEndingWarnings > 0 &&
                        (FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudReviveProtectionEndingVisible ?? false) &&
                        CombatFeedback.ReviveProtectionEndingSignalsPlayed > protectionEndingSignalsStart &&
                        CombatFeedback.LocalReviveProtectionEndingHapticRequests >
                            protectionEndingHapticRequestsStart;
                    yield return null;
                }
                // A positive delay argument turns on the delayed-presentation checks. For 800 ms
                // the wait lasts up to 1.3 s and the age threshold is 0.76 s.
                var requestedDelayMs = SmokeArgumentInt("-ascentNetworkSurvivalDelayMs=");
                if (requestedDelayMs > 0)
                {
                    var delaySeconds = requestedDelayMs / 1000f;
                    var survivalWaitUntil = Time.realtimeSinceStartup + delaySeconds + 0.5f;
                    // Waits until the outcome mask has the bit with value 32 set and the
                    // presentation age has reached the threshold, or until the timeout.
                    var expectedSurvivalMask = 32;
                    while (Time.realtimeSinceStartup < survivalWaitUntil &&
                           ((localPlayer.OwnerSurvivalOutcomeMask & expectedSurvivalMask) == 0 ||
                            localPlayer.MaximumSurvivalPresentationAge < delaySeconds - 0.04f))
                        yield return null;
                    yield return null;
                    var survivalCamera = FindFirstObjectByType<AscentRuntimeUi>();
                    // At 0.7 s or more of delay the aura must have been skipped as late. Shorter
                    // delays must show the aura and seek its timeline.
                    var triggeredCombatEvents = delaySeconds >= 0.7f;
                    var delayedOwnerAura = localPlayer.LastOwnerReviveProtectionAuraSynchronized &&
                        (triggeredCombatEvents ?
                            localPlayer.OwnerReviveProtectionAuraLateSkipped > 0 :
                            localPlayer.OwnerReviveProtectionAuraPresentations > 0 &&
                            localPlayer.OwnerReviveProtectionAuraTimelineSeeks > 0);
                    // Delayed survival feedback must skip the late audio, keep VFX, animation and
                    // aura in sync, and have the runtime UI seek its combat-event timeline by at
                    // least the threshold age.
                    survivalPresentationSynchronized =
                        (localPlayer.OwnerSurvivalOutcomeMask & expectedSurvivalMask) != 0 &&
                        localPlayer.MaximumSurvivalPresentationAge >= delaySeconds - 0.04f &&
                        localPlayer.LastOwnerSurvivalAudioLateSkipped &&
                        !localPlayer.LastOwnerSurvivalAudioPlayed &&
                        localPlayer.LastOwnerSurvivalVfxSynchronized &&
                        localPlayer.LastOwnerSurvivalAnimationSynchronized && delayedOwnerAura &&
                        survivalCamera != null &&
                        survivalCamera.SurvivalCombatEventTimelineSeeks > 0 &&
                        survivalCamera.MaximumSurvivalCombatEventPresentationAge >= delaySeconds - 0.04f;
                    // Counters are snapshotted so the late call below can be checked to add
                    // exactly one audio skip and one haptic skip.
                    var endingSignalsBeforeMenuLifecycle =
                        CombatFeedback.ReviveProtectionEndingSignalsPlayed;
                    var endingAudioSkipsBeforeMenuLifecycle =
                        CombatFeedback.ReviveProtectionEndingAudioLateSignalsSkipped;
                    var endingHapticsBeforeMenuLifecycle =
                        CombatFeedback.LocalReviveProtectionEndingHapticsPlayed;
                    var endingHapticSkipsBeforeMenuLifecycle =
                        CombatFeedback.LocalReviveProtectionEndingHapticsLateSkipped;
                    // Presenting the ending with the full delay must return false. The loop then
                    // waits up to 0.2 s for the HUD ending indicator to clear.
                    var lateLifecyclePresented = CombatFeedback.PresentReviveProtectionEnding(
                        localPlayer.transform.position + Vector3.up, true, delaySeconds);
                    var lateLifecycleUiWait = Time.realtimeSinceStartup + 0.2f;
                    while (survivalCamera != null && survivalCamera.PartyHudReviveProtectionEndingVisible &&
                           Time.realtimeSinceStartup < lateLifecycleUiWait)
                        yield return null;
                    lateProtectionEndingAudioSkipped = !lateLifecyclePresented &&
                        CombatFeedback.ReviveProtectionEndingSignalsPlayed ==
                            endingSignalsBeforeMenuLifecycle &&
                        CombatFeedback.ReviveProtectionEndingAudioLateSignalsSkipped ==
                            endingAudioSkipsBeforeMenuLifecycle + 1 &&
                        CombatFeedback.LocalReviveProtectionEndingHapticsPlayed ==
                            endingHapticsBeforeMenuLifecycle &&
                        CombatFeedback.LocalReviveProtectionEndingHapticsLateSkipped ==
                            endingHapticSkipsBeforeMenuLifecycle + 1 &&
                        localPlayer.ReviveProtectionRemaining <= 0f &&
                        !localPlayer.ReviveProtectionEndingWarningActive &&
                        survivalCamera != null &&
                        !survivalCamera.PartyHudReviveProtectionEndingVisible;
                }
                // The boss agent component must exist and the presented volley must fire before
                // its results are inspected.
                var bossRuneAgent = reviveInterruptEnemy != null
                    ? reviveInterruptEnemy.GetComponent<NetworkEnemyAgent>() : null;
                if (reviveInterruptEnemy != null && bossRuneAgent != null &&
                    reviveInterruptEnemy.DevelopmentFirePresentedBossRuneVolley(
                        out var presentedRuneId, out var presentedRuneCandidateCount))
                {
                    yield return null;
                    // The fired volley must have 4 candidates and 4 pending runes, 2 same and 2
                    // lane assignments, separation set and a mask of 15, with no projectile
                    // capacity rejections or slot reuses.
                    presentedRuneVolleyFired = presentedRuneCandidateCount == 4 &&
                        bossRuneAgent.DevelopmentInspectRuneVolley(
                            presentedRuneId, out var firedPending, out _, out _, out _, out _,
                            out var firedSameAssignments, out var firedLaneAssignments,
                            out var firedSeparation, out var firedMask) &&
                        firedPending == 4 && firedSameAssignments == 2 && firedLaneAssignments == 2 &&
                        firedSeparation && firedMask == 15 &&
                        bossRuneAgent.ServerRuneProjectileCapacityRejections == 0 &&
                        bossRuneAgent.ServerRuneProjectileSlotReuses == 0;
                    // Polls for up to 2 s until no runes are pending and all 4 are prepared. If
                    // that never happens, the hit, assignment and dash flags keep their false
                    // starting values.
                    var projectileFlightDeadline = Time.realtimeSinceStartup + 2f;
                    while (Time.realtimeSinceStartup < projectileFlightDeadline)
                    {
                        bossRuneAgent.DevelopmentInspectRuneVolley(
                            presentedRuneId, out var pending, out var prepared, out var hit,
                            out var dodged, out var missed, out _, out _, out _, out _);
                        if (pending == 0 && prepared == 4)
                        {
                            // Expected split of the four runes: 1 hit, 1 dodged, 2 missed.
                            presentedRuneProjectilesHit = hit == 1 && dodged == 1 && missed == 2;
                            // Dash mode needs 1 selected party target, 1 dodged party and 2
                            // eligible. Otherwise the assignment counts must be 1, 0, 1 and 2.
                            presentedRuneAssignmentReady = clientDashRuneSmoke
                                ? bossRuneAgent.DevelopmentInspectRuneVolleyTargetDodge(
                                    presentedRuneId, out var selectedParty, out var dodgedParty,
                                    out var eligible) &&
                                  selectedParty == 1 && dodgedParty == 1 && eligible == 2
                                : bossRuneAgent.DevelopmentInspectRuneVolleyAssignments(
                                    presentedRuneId, out var partyStarts, out var selectedStarts,
                                    out var partyAssignments, out var hazardAssignments) &&
                                  partyStarts == 1 && selectedStarts == 0 &&
                                  partyAssignments == 1 && hazardAssignments == 2;
                            // The Nox player's last action must be Dash, and its dodge count must
                            // be exactly one above the armed snapshot.
                            presentedDashRuneActionReady = !clientDashRuneSmoke ||
                                (presentedDashRunePlayer != null &&
                                 presentedDashRunePlayer.LastAction == NetworkCombatAction.Dash &&
                                 presentedDashRunePlayer.ServerAttackDodges ==
                                    presentedDashRuneDodgeCount + 1);
                            break;
                        }
                        yield return null;
                    }
                }
                // The probe's out values are kept only for the final log; readiness comes from its
                // return value.
                bossRuneTransitionReady = reviveInterruptEnemy != null &&
                    reviveInterruptEnemy.DevelopmentProbeBossRuneProtectionTransition(localPlayer,
                        out bossRuneTransitionSent, out bossRuneTransitionChanged,
                        out bossRuneTransitionGuarded, out bossRuneTransitionCovered,
                        out bossRuneTransitionActive, out bossRuneTransitionRestored);
                // A hit stamped with the current server time must be accepted, lower health and
                // leave the host standing.
                postProtectionHitAccepted =
                    localPlayer.ApplyServerDamage(9f, localPlayer.CurrentServerTime,
                        localPlayer.transform.position - Vector3.forward) &&
                    localPlayer.Health < healthBeforeProtectedHits &&
                    !localPlayer.IsDowned;
            }
            // Progress may not drop more than 0.08 below its value at contact: from 0.30 it must
            // stay above 0.22.
            var handoffRecorded = localPlayer != null && localPlayer.ServerReviveHandoffs >= 1;
            var handoffFloorPreserved = ownerProgress >= 0.2f &&
                minimumOwnerProgress > ownerProgress - 0.08f;
            // The host's revive owner must be cleared after the revive completes.
            var brief35Assembled = localPlayer != null &&
                localPlayer.ReviveOwnerClientId == ulong.MaxValue;
            var protectionSmokeReady = protectionWindowContractReady && protectedOwnerHitRejected &&
                protectedMidWindowHitRejected && protectionHudVisible &&
                protectionEndingWarningPresented && survivalPresentationSynchronized &&
                lateProtectionEndingAudioSkipped && protectedThreatRetargeted &&
                protectedThreatTargetingReady && protectedBossRuneSeparationReady &&
                bossRuneLaneGuidanceReady && presentedRuneVolleyFired && presentedRuneProjectilesHit &&
                presentedRuneAssignmentReady && presentedDashRuneActionReady &&
                bossRuneTransitionReady && postProtectionHitAccepted &&
                (localPlayer?.ServerStalePreReviveAttackRejects ?? 0) == (reviveInterruptSmoke ? 1 : 0) &&
                (localPlayer?.ServerReviveProtectionRejects ?? 0) == (reviveInterruptSmoke ? 1 : 0);
            // Every stage must pass, including the protection aggregate, which is all true outside
            // damage mode.
            var ownerGraceAndHandoffReady = remoteCoopContractReady && ownerContactAccepted &&
                ownerDeferredCadenceProven && handoffRecorded && handoffFloorPreserved &&
                ownerLaneContinuityMaintained && brief35Assembled && protectionSmokeReady;

            if (voluntaryHandoffMode.Length > 0) Debug.Log(
                $"[NetworkRescueVoluntaryHost] mode={voluntaryHandoffMode} connected={ConnectedPlayers} noDisconnect={!ownerLocomotionMoved} handoffs={localPlayer?.ServerReviveHandoffs ?? 0} preserved={handoffFloorPreserved} completed={ownerLaneContinuityMaintained} ownerCleared={brief35Assembled} passed={ownerGraceAndHandoffReady}");
            Debug.Log($"[NetworkReviveHandoffHostSmoke] mode={(reviveInterruptSmoke ? "damage" : "disconnect")} clientDashRune={clientDashRuneSmoke} prepared={remoteCoopContractReady} primary={ownerClientId}/{ownerContactAccepted} progress={ownerProgress:F2} floor={minimumOwnerProgress:F2} disconnected={ownerLocomotionMoved} interruptions={ownerInterruptions} reason={ownerInterruptReason} sequence={ownerInterruptSequence} handoffs={localPlayer?.ServerReviveHandoffs ?? 0} concurrentRejected={localPlayer?.ServerConcurrentRevivesRejected ?? 0} completed={ownerLaneContinuityMaintained} ownerCleared={brief35Assembled} protection={protectionWindowContractReady}/{protectionHudVisible}/{protectionEndingWarningPresented}/sync:{survivalPresentationSynchronized}/lateEnding:{lateProtectionEndingAudioSkipped} protectionResult=age:{(localPlayer?.MaximumSurvivalPresentationAge ?? -1f):F3}/audio:{localPlayer?.OwnerSurvivalAudioSignalsPlayed ?? 0}/{localPlayer?.OwnerSurvivalAudioLateSignalsSkipped ?? 0}/aura:{localPlayer?.OwnerReviveProtectionAuraPresentations ?? 0}/seek:{localPlayer?.OwnerReviveProtectionAuraTimelineSeeks ?? 0}/skip:{localPlayer?.OwnerReviveProtectionAuraLateSkipped ?? 0} ending=age:{CombatFeedback.LastReviveProtectionEndingPresentationAge:F3}/audio:{CombatFeedback.ReviveProtectionEndingSignalsPlayed}/{CombatFeedback.ReviveProtectionEndingAudioLateSignalsSkipped}/haptic:{CombatFeedback.LocalReviveProtectionEndingHapticsPlayed}/{CombatFeedback.LocalReviveProtectionEndingHapticsLateSkipped} threat={protectedThreatRetargeted}/{protectedThreatTargetingReady} bossVolley={protectedBossRuneSeparationReady}/{bossRuneLaneGuidanceReady}/{presentedRuneVolleyFired}/{presentedRuneProjectilesHit}/{presentedRuneAssignmentReady} assignment={presentedDashRuneVolleyId}/{presentedDashRuneOtherId}->{presentedDashRuneResolvedId} retarget={bossRuneTransitionReady}:{bossRuneTransitionSent}->{bossRuneTransitionChanged}->{bossRuneTransitionGuarded}:{bossRuneTransitionCovered}/{bossRuneTransitionActive}/{bossRuneTransitionRestored} clientDash={presentedDashRunePlayer?.LastAction}:{presentedDashRuneDodgeCount}->{presentedDashRunePlayer?.ServerAttackDodges}:{presentedDashRuneActionReady} staleRejected={localPlayer?.ServerStalePreReviveAttackRejects ?? 0} protectedRejected={localPlayer?.ServerReviveProtectionRejects ?? 0} postAccepted={postProtectionHitAccepted} passed={ownerGraceAndHandoffReady}");
            // Waits 5 s before shutting down, then exits with 48 on failure.
            yield return new WaitForSecondsRealtime(5f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown(false);
            }
            yield return null;
            Application.Quit(ownerGraceAndHandoffReady ? 0 : 48);
        }
    }
}
