/*
 * Runs the follower side of a scripted host-migration smoke test as a coroutine. The client joins,
 * waits for a pending migration plan, and then waits until its local player reports a restore. It
 * then runs whichever optional checks the smoke flags enable: regular restart, boss state and
 * runes, party boons, rematch and late result, party defeat, recovery UI, roster replacement and
 * pause review. Each check starts as passed when its flag is off, so only enabled checks can fail
 * the run. The results are combined into one verdict that is logged, and the network manager is
 * shut down before the application quits with exit code 0 on success.
 */
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private IEnumerator MigrationFollowerSmokeRoutine()
        {
            // The capture resolution is applied only when both width and height arguments parse to
            // positive values. The real-time wait gives the window time to resize before the log
            // compares the requested size with the actual one.
            if (MigrationObjectiveVisualCaptureEnabled())
            {
                int captureWidth = SmokeArgumentInt("-ascentCaptureWidth=");
                int captureHeight = SmokeArgumentInt("-ascentCaptureHeight=");
                if (captureWidth > 0 && captureHeight > 0)
                {
                    Screen.SetResolution(captureWidth, captureHeight, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.75f);
                    Debug.Log($"[MigrationVisualResolution] requested={captureWidth}x{captureHeight} actual={Screen.width}x{Screen.height} passed={Screen.width == captureWidth && Screen.height == captureHeight}");
                }
            }

            var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            // Party-boon smokes pick their configured combat role and every other run picks Bram.
            // The rematch-start check below expects Bram after the restart.
            game?.SelectHero(MigrationPartyBoonSmoke() ? MigrationPartyBoonCombatRole() : HeroRoleId.Bram, 0f, 0.5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            bool replacementFollower = MigrationReplacementFollowerSmoke();
            // The plan roster must name these three user ids, matched through
            // NetworkMigrationRosterIdentity equality rather than by count alone.
            var expectedRoster = NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-host", "migration-client", "migration-replacement" });
            bool rematchSmoke = MigrationResultRematchSmoke();
            // The late-result check is nested under the rematch smoke, so it never runs without
            // it.
            bool lateResultSmoke = rematchSmoke && MigrationLateResultSmoke();
            // Each stage result starts as "not applicable = passed", which lets the final
            // conjunction ignore stages whose flag is off.
            bool rematchStagePassed = !rematchSmoke;
            if (rematchSmoke)
            {
                // The wait is bounded by RematchReconnectGraceSeconds. It ends early once the run
                // is complete and a rematch config revision greater than zero has arrived.
                var rematchDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
                while (Time.realtimeSinceStartup < rematchDeadline && !(game != null && game.IsRunComplete && RematchConfigRevision > 0))
                    yield return null;
                rematchStagePassed = game != null && game.IsRunComplete && RematchDifficulty == ExpeditionDifficultyId.Ascendant && RematchSeed == 919191 && !IsLocalRematchReady;
            }

            // Unexpected host loss gets 30 seconds and every other run gets 8. The loop is bounded
            // by time, so a plan that never arrives only fails later checks.
            float planDeadline = Time.realtimeSinceStartup + (MigrationUnexpectedHostLossSmoke() ? 30f : 8f);
            // Because && binds tighter than ||, the loop keeps waiting while no plan is pending.
            // For replacement followers it also keeps waiting while the plan roster differs from
            // expectedRoster or the cached roster count is not 3.
            while (Time.realtimeSinceStartup < planDeadline && (!cachedMigrationPlan.Pending || replacementFollower && (!cachedMigrationPlan.RosterIdentity.Equals(expectedRoster) || MigrationRosterCount != 3)))
                yield return null;

            bool initialObjectivePassed = !MigrationRegularRestartSmoke();
            if (MigrationRegularRestartSmoke())
            {
                var initialObjective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
                // The fallbacks of -1 make a missing expedition state or a missing objective fail
                // the equality and threshold checks below instead of throwing.
                var snapshotSealProgress = NetworkExpeditionState.Active?.Snapshot.ObjectiveSeal0 ?? -1f;
                var localSealProgress = initialObjective?.SealProgress(0) ?? -1f;
                var snapshotSealMask = NetworkExpeditionState.Active?.Snapshot.ObjectiveSealMask ?? -1;
                var localSealMask = initialObjective?.CompletedSealMask ?? -1;
                var initialSealRoots = DevelopmentActiveSealRootCount();
                // Both the snapshot mask and the local mask must equal this value: 6 when the
                // double-seal variant is enabled and 2 otherwise.
                int expectedSealMask = MigrationDoubleSealSmoke() ? 6 : 2;
                // The ?. comparison with 3 is false when there is no objective, so the later
                // direct call on initialObjective only runs when it exists. Progress must exceed
                // 0.3, and local progress may differ from the snapshot by at most 0.1. For
                // example, a snapshot of 0.45 with local 0.52 gives a difference of 0.07, which
                // passes.
                initialObjectivePassed = initialObjective?.DevelopmentSealCount == 3 && initialSealRoots == 3 && snapshotSealMask == expectedSealMask && localSealMask == expectedSealMask && initialObjective.DevelopmentSealPresentationMatches() && snapshotSealProgress > 0.3f && Mathf.Abs(localSealProgress - snapshotSealProgress) <= 0.1f;
                Debug.Log($"[MigrationRegularRestartFollowerInitialObjective] roots={initialSealRoots} mask={localSealMask}/{snapshotSealMask} progress={localSealProgress:0.000}/{snapshotSealProgress:0.000} passed={initialObjectivePassed}");
                if (initialObjectivePassed && MigrationObjectiveVisualCaptureEnabled())
                {
                    // The legacy seal completion is switched on for one captured frame and then
                    // back off. Each WaitForEndOfFrame lets the changed state render before
                    // CaptureMigrationObjectiveFrame reads the screen.
                    initialObjective.DevelopmentSetLegacySealCompletion(true);
                    yield return new WaitForEndOfFrame();
                    Debug.Log($"[MigrationObjectiveVisualCapture] stage=BeforeLegacy path={CaptureMigrationObjectiveFrame("BeforeLegacy.png")}");
                    initialObjective.DevelopmentSetLegacySealCompletion(false);
                    yield return new WaitForEndOfFrame();
                    if (MigrationPartyWorldOcclusionReview()) Debug.Log("[MigrationPartyWorldOcclusion] stage=Before " + UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>()?.DevelopmentPartyWorldOcclusionDetail());
                    Debug.Log($"[MigrationObjectiveVisualCapture] stage=Before path={CaptureMigrationObjectiveFrame("Before.png")}");
                }
            }

            // The departure variant ends here. It waits up to 4 seconds for the plan to list 3
            // players, shuts the client down, and quits with 0 only if the roster was full and
            // networking stopped, otherwise with 61.
            if (MigrationRosterDepartureSmoke())
            {
                float departureDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < departureDeadline && cachedMigrationPlan.RosterCount < 3)
                    yield return null;
                bool fullRoster = cachedMigrationPlan.RosterCount == 3 && MigrationRosterCount == 3;
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown(false);
                float stopDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < stopDeadline && IsRunning)
                    yield return null;
                Debug.Log($"[HostRecoveryStandbyDepartingFollowerSmoke] fullRoster={fullRoster} stopped={!IsRunning} passed={fullRoster && !IsRunning}");
                Application.Quit(fullRoster && !IsRunning ? 0 : 61);
                yield break;
            }

            // Epoch and payload revision are taken from the plan before the restore wait, so the
            // later replacement log reports the plan the follower acted on.
            var planEpoch = cachedMigrationPlan.Epoch;
            var planPayload = cachedMigrationPlan.PayloadRevision;
            // Same precedence as the wait above: non-replacement runs pass outright, and
            // replacement runs need a pending plan with the expected roster and a cached count of
            // 3.
            bool replacementPlanPassed = !replacementFollower || cachedMigrationPlan.Pending && cachedMigrationPlan.RosterIdentity.Equals(expectedRoster) && MigrationRosterCount == 3;
            if (replacementFollower) Debug.Log($"[HostRecoveryRosterReplacementFollowerPlanSmoke] epoch={planEpoch} payload={planPayload} roster={cachedMigrationPlan.RosterIdentity} cached={MigrationRosterCount} passed={replacementPlanPassed}");
            // A follower counts as planned only if a plan is pending and this client is not the
            // chosen successor.
            bool followerPlanned = cachedMigrationPlan.Pending && !IsHostMigrationSuccessor;
            var rosterCount = MigrationRosterCount;
            var snapshot = cachedMigrationSnapshot;
            bool partyBoonSmoke = MigrationPartyBoonSmoke();
            var boonPresentations = SpecialistRelicBoonPresentation.Presentations;
            // The restore wait allows 40 seconds for unexpected host loss and 10 seconds
            // otherwise.
            float restoreDeadline = Time.realtimeSinceStartup + (MigrationUnexpectedHostLossSmoke() ? 40f : 10f);
            var localPlayer = FindLocalNetworkPlayer();
            while (Time.realtimeSinceStartup < restoreDeadline)
            {
                // While the plan is pending, rosterCount keeps the largest count seen. The
                // snapshot is replaced only by one with an equal or newer revision, so a stale
                // cache entry never overwrites a newer snapshot.
                if (cachedMigrationPlan.Pending)
                {
                    rosterCount = Mathf.Max(rosterCount, MigrationRosterCount);
                    if (cachedMigrationSnapshot.Revision >= snapshot.Revision) snapshot = cachedMigrationSnapshot;
                }
                localPlayer = FindLocalNetworkPlayer();
                // The loop ends early once this process is a pure client whose local player has
                // RestoreRevision above zero, which is the same condition the final verdict
                // requires.
                if (IsClient && !IsHost && localPlayer != null && localPlayer.RestoreRevision > 0) break;
                yield return null;
            }

            bool regularRestart = MigrationRegularRestartSmoke();
            string enemySignature = string.Empty;
            int enemyCount = 0;
            if (regularRestart)
            {
                float signatureDeadline = Time.realtimeSinceStartup + 4f;
                // The signature is sampled every frame for up to 4 seconds and accepted as soon as
                // at least five enemies are counted. If time runs out, the last sample is kept.
                while (Time.realtimeSinceStartup < signatureDeadline)
                {
                    enemySignature = DevelopmentRegularEnemyConfigurationSignature(false, out enemyCount);
                    if (enemyCount >= 5) break;
                    yield return null;
                }
                Debug.Log($"[MigrationRegularRestartFollower] count={enemyCount} signature={enemySignature} passed={enemyCount >= 5}");
            }
            bool enemyConfigurationPassed = !regularRestart || enemyCount >= 5;
            bool restartWorldPassed = !regularRestart;
            if (regularRestart)
            {
                float resetDeadline = Time.realtimeSinceStartup + 3f;
                // This waits up to 3 seconds for snapshot objective progress to drop to near zero.
                // With no active expedition state the lifted comparison is false, so the loop
                // exits at once.
                while (Time.realtimeSinceStartup < resetDeadline && NetworkExpeditionState.Active?.Snapshot.ObjectiveProgress > 0.001f)
                    yield return null;
                // One extra frame lets local objects catch up with the reset snapshot before they
                // are counted.
                yield return null;
                var enemyObjects = DevelopmentActiveEnemyAgentCount();
                var restartSealRoots = DevelopmentActiveSealRootCount();
                var restartObjective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
                var restartSealCount = restartObjective?.DevelopmentSealCount ?? -1;
                var localProgress = restartObjective?.Progress ?? -1f;
                var snapshotProgress = NetworkExpeditionState.Active?.Snapshot.ObjectiveProgress ?? -1f;
                // The signature loop accepts five or more enemies, but this check needs exactly 5,
                // matching live enemy agents, 3 seal roots, 3 seals, and both progress values at
                // or below 0.001.
                restartWorldPassed = enemyObjects == enemyCount && enemyCount == 5 && restartSealRoots == 3 && restartSealCount == 3 && localProgress <= 0.001f && snapshotProgress <= 0.001f;
                Debug.Log($"[MigrationRegularRestartFollowerWorld] enemyObjects={enemyObjects}/{enemyCount} sealRoots={restartSealRoots}/{restartSealCount} progress={localProgress:0.000}/{snapshotProgress:0.000} passed={restartWorldPassed}");
                if (restartWorldPassed && MigrationObjectiveVisualCaptureEnabled())
                {
                    yield return new WaitForEndOfFrame();
                    Debug.Log($"[MigrationObjectiveVisualCapture] stage=Transition path={CaptureMigrationObjectiveFrame("Transition.png")}");
                }
            }

            bool bossCombatPassed = !MigrationBossRuneSmoke();
            if (MigrationBossRuneSmoke())
            {
                NetworkEnemyAgent matchedBoss = null;
                NetworkEnemyAgent restoredBoss = null;
                float bossDeadline = Time.realtimeSinceStartup + 3f;
                // Every enemy agent is scanned each frame for up to 3 seconds. The first agent
                // that passes the restore-candidate test is remembered, and the search stops on
                // the first one whose combat state matches.
                while (Time.realtimeSinceStartup < bossDeadline && matchedBoss == null)
                {
                    var bossCandidates = UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                    for (int bossIndex = 0; bossIndex < bossCandidates.Length; ++bossIndex)
                    {
                        var bossCandidate = bossCandidates[bossIndex];
                        if (MigrationBossRestoreCandidate(bossCandidate, false) && restoredBoss == null) restoredBoss = bossCandidate;
                        if (MigrationBossCombatStateMatches(bossCandidate, false))
                        {
                            matchedBoss = bossCandidate;
                            break;
                        }
                    }
                    if (matchedBoss == null) yield return null;
                }
                bossCombatPassed = matchedBoss != null;
                // If no boss matched, the log still reports the restored candidate's values, so a
                // failure shows what was restored.
                var reportedBoss = matchedBoss != null ? matchedBoss : restoredBoss;
                Debug.Log($"[MigrationBossCombatFollowerSmoke] sequence={reportedBoss?.RestoredBossMigrationSequence ?? 0} restored={reportedBoss?.RestoredBossMigrationHealth ?? 0f:0.00}/{reportedBoss?.RestoredBossMigrationPoise ?? 0f:0.00}/P{reportedBoss?.RestoredBossMigrationPhase ?? 0}/weak:{reportedBoss?.RestoredBossMigrationWeakPoint ?? 0f:0.00}s action={reportedBoss?.RestoredBossMigrationAction} residual={reportedBoss?.RestoredBossMigrationResidualHazard ?? 0f:0.00}s/timed:{MigrationBossTimedStateMatches(reportedBoss)} passed={bossCombatPassed}");
            }

            // This reads RematchReady on the local player object, while the earlier stage read
            // IsLocalRematchReady. When rematchSmoke is on, a true result here also guarantees
            // localPlayer is not null.
            bool rematchReadyPassed = !rematchSmoke || (game != null && game.IsRunComplete && RematchDifficulty == ExpeditionDifficultyId.Ascendant && RematchSeed == 919191 && localPlayer != null && !localPlayer.RematchReady);
            bool partyBoonPassed = !partyBoonSmoke;
            if (partyBoonSmoke)
            {
                var boonUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
                bool boonHudObserved = boonUi != null && boonUi.DevelopmentObservePartyBoonHud(7);
                // Max health must equal the role's catalog value plus 75, and health must be full.
                // For example, a catalog value of 300 needs a MaxHealth within 0.01 of 375.
                bool boonHealthMatches = localPlayer != null && Mathf.Abs(localPlayer.MaxHealth - (HeroRoleCatalog.Get(localPlayer.RoleId).MaxHealth + 75f)) < 0.01f && Mathf.Abs(localPlayer.Health - localPlayer.MaxHealth) < 0.01f;
                bool boonCombatValuesMatch = localPlayer != null && SpecialistPartyBoonCombatValuesMatch(localPlayer.RoleId, localPlayer.BuildCode);
                bool packetsAccepted = false;
                NetworkEnemyAgent boonTarget = null;
                float boonDeadline = Time.realtimeSinceStartup + 2f;
                // The loop waits up to 2 seconds until both a boss agent, identified by its
                // EnemyAgent component, and the local game player exist.
                while (Time.realtimeSinceStartup < boonDeadline && (boonTarget == null || game?.Player == null))
                {
                    var targetCandidates = UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                    for (int targetIndex = 0; targetIndex < targetCandidates.Length; ++targetIndex)
                    {
                        var targetCandidate = targetCandidates[targetIndex];
                        if (targetCandidate != null && targetCandidate.GetComponent<EnemyAgent>()?.IsBoss == true)
                        {
                            boonTarget = targetCandidate;
                            break;
                        }
                    }
                    yield return null;
                }
                if (boonTarget != null && game?.Player != null && localPlayer != null)
                {
                    // The approach points from the boss toward the world origin in the horizontal
                    // plane, and the player is placed 1.5 units from the boss along it. If the
                    // boss is within 0.1 units of the origin, Vector3.back is used instead. The
                    // height is then fixed at 1.
                    Vector3 approach = -boonTarget.transform.position;
                    approach.y = 0f;
                    if (approach.sqrMagnitude < 0.01f) approach = Vector3.back;
                    game.Player.transform.position = boonTarget.transform.position + approach.normalized * 1.5f;
                    game.Player.transform.position = new Vector3(game.Player.transform.position.x, 1f, game.Player.transform.position.z);
                    yield return new WaitForSecondsRealtime(0.7f);
                    NetworkDamageKind damageKind = MigrationPartyBoonCombatDamageKind(localPlayer.RoleId);
                    var damage = NetworkCombatRules.Damage(localPlayer.RoleId, localPlayer.BuildCode, damageKind, damageKind == 0 ? 1 : 0);
                    // Five packets with the same damage are routed with different values in the
                    // third argument and, for some, a fourth. packetsAccepted stays true only if
                    // every call returns true, and each result is also logged separately.
                    packetsAccepted = boonTarget.DevelopmentRouteDamagePacket(damage, damageKind, 40, 0d);
                    yield return new WaitForSecondsRealtime(0.05f);
                    bool duplicatePacket = boonTarget.DevelopmentRouteDamagePacket(damage, damageKind, 40, 0d);
                    packetsAccepted &= duplicatePacket;
                    yield return new WaitForSecondsRealtime(0.05f);
                    bool reorderedPacket = boonTarget.DevelopmentRouteDamagePacket(damage, damageKind, 39);
                    packetsAccepted &= reorderedPacket;
                    yield return new WaitForSecondsRealtime(0.05f);
                    bool stalePacket = boonTarget.DevelopmentRouteDamagePacket(damage, damageKind, 20);
                    packetsAccepted &= stalePacket;
                    yield return new WaitForSecondsRealtime(0.05f);
                    bool delayedPacket = boonTarget.DevelopmentRouteDamagePacket(damage, damageKind, 41, -2d);
                    packetsAccepted &= delayedPacket;
                    // Two dashes are sent 0.08 seconds apart. The third is sent after 72% of the
                    // dash cooldown plus 0.12 seconds. For example, a 2-second cooldown gives a
                    // gate of 1.44 seconds and a wait of 1.56 seconds.
                    localPlayer.SendDashValidationSmokeAction(false);
                    yield return new WaitForSecondsRealtime(0.08f);
                    localPlayer.SendDashValidationSmokeAction(false);
                    var dashGate = NetworkCombatRules.DashCooldown(localPlayer.RoleId, localPlayer.BuildCode) * 0.72f;
                    yield return new WaitForSecondsRealtime(dashGate + 0.12f);
                    localPlayer.SendDashValidationSmokeAction(false);
                    Debug.Log($"[MigrationPartyBoonFollowerCombatSmoke] role={localPlayer.RoleId} kind={damageKind} target={boonTarget.NetworkObjectId} damage={damage:0.000} packets=initial:{packetsAccepted}/duplicate:{duplicatePacket}/reordered:{reorderedPacket}/stale:{stalePacket}/delayed:{delayedPacket} dashGate={dashGate:0.000}s");
                }
                // The aura check needs aura mask 7, a triple-boon aura build code, exactly 3
                // renderers, and a ready aura contract.
                bool boonAuraReady = localPlayer != null && localPlayer.SpecialistPartyBoonAuraMask == 7 && HasTripleSpecialistPartyBoons(localPlayer.SpecialistPartyBoonAuraBuildCode) && localPlayer.SpecialistPartyBoonAuraRenderers == 3 && localPlayer.SpecialistPartyBoonAuraContractReady;
                partyBoonPassed = HasTripleSpecialistPartyBoons(snapshot.SpecialistPartyBoonCode) && HasTripleSpecialistPartyBoons(NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0u) && localPlayer != null && HasTripleSpecialistPartyBoons(localPlayer.BuildCode) && boonHealthMatches && boonCombatValuesMatch && boonAuraReady && packetsAccepted && boonHudObserved && boonUi.PartyBoonHudVitalLabel.Contains("×3") && boonUi.PartyBoonHudRiftLabel.Contains("×3") && boonUi.PartyBoonHudWindLabel.Contains("×3") && SpecialistRelicBoonPresentation.Presentations == boonPresentations;
                Debug.Log($"[MigrationPartyBoonFollowerSmoke] snapshot=0x{snapshot.SpecialistPartyBoonCode:X8} ledger=0x{NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0u:X8} build=0x{localPlayer?.BuildCode ?? 0u:X8} health={localPlayer?.Health ?? 0f:0}/{localPlayer?.MaxHealth ?? 0f:0} combat={boonCombatValuesMatch}/{packetsAccepted} aura={localPlayer?.SpecialistPartyBoonAuraMask ?? 0}/0x{localPlayer?.SpecialistPartyBoonAuraBuildCode ?? 0u:X8}/{localPlayer?.SpecialistPartyBoonAuraRenderers ?? 0}/{localPlayer?.SpecialistPartyBoonAuraContractReady ?? false} hud={boonUi?.PartyBoonHudObservedMask ?? 0}/{boonUi?.PartyBoonHudVitalLabel}/{boonUi?.PartyBoonHudRiftLabel}/{boonUi?.PartyBoonHudWindLabel}/match:{boonUi?.PartyBoonHudLocalBuildMatchObserved}/replay:{SpecialistRelicBoonPresentation.Presentations - boonPresentations} passed={partyBoonPassed}");
            }

            bool lateResultPassed = !lateResultSmoke;
            if (lateResultSmoke)
            {
                // Waiting for the end of the frame lets the result UI render its late-return stage
                // before it is read. Exactly one late-return member is required.
                yield return new WaitForEndOfFrame();
                var resultUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
                lateResultPassed = localPlayer != null && localPlayer.IsLateResultReturn && GetRematchParticipantState(localPlayer.UserId) == RematchParticipantState.LateReturn && resultUi != null && resultUi.ResultLateReturnStageMembers == 1;
                Debug.Log($"[LateResultMigrationFollowerSmoke] restore={localPlayer?.RestoreRevision ?? 0} locked={localPlayer?.IsLateResultReturn ?? false} stage={resultUi?.ResultLateReturnStageMembers ?? 0} passed={lateResultPassed}");
            }

            bool rematchStartPassed = !rematchSmoke;
            if (rematchSmoke)
            {
                // After a passing late result, the client waits 1.25 seconds before marking itself
                // ready.
                if (lateResultSmoke && lateResultPassed)
                    yield return new WaitForSecondsRealtime(1.25f);
                if (rematchReadyPassed) localPlayer.SetRematchReady(true);
                float rematchStartDeadline = Time.realtimeSinceStartup + 4f;
                // The client waits up to 4 seconds for the completed run to leave its complete
                // state. The new run must then be live on Ascendant with the expected seed and the
                // Bram role.
                while (Time.realtimeSinceStartup < rematchStartDeadline && game != null && game.IsRunComplete)
                    yield return null;
                rematchStartPassed = game != null && !game.IsRunOver && !game.IsRunComplete && game.DifficultyId == ExpeditionDifficultyId.Ascendant && game.RunSeed == 919191 && localPlayer != null && localPlayer.RoleId == HeroRoleId.Bram;
            }

            bool lateReturnReleased = !lateResultSmoke || rematchStartPassed && localPlayer != null && !localPlayer.IsLateResultReturn;
            // Rematch runs skip this comparison because the rematch replaces the run. Otherwise
            // wave, room type, difficulty and seed must equal the migrated snapshot.
            bool runRestored = rematchSmoke || (game != null && !game.IsRunOver && !game.IsRunComplete && game.Wave == snapshot.Wave && (int)game.CurrentRoom.Type == snapshot.Room && (int)game.DifficultyId == snapshot.Difficulty && game.RunSeed == snapshot.Seed);
            if (!rematchSmoke && MigrationUnexpectedHostLossSmoke()) Debug.Log($"[UnexpectedCombatFollowerSmoke] wave={game?.Wave}/{snapshot.Wave} room={(int?)game?.CurrentRoom.Type ?? 0}/{snapshot.Room} seed={game?.RunSeed}/{snapshot.Seed} restored={runRestored}");

            bool partyDefeatSmoke = MigrationPartyDefeatSmoke();
            bool partyDefeatPassed = !partyDefeatSmoke;
            if (partyDefeatSmoke)
            {
                NetworkPartyDefeatState initialDefeat = NetworkExpeditionState.Active?.PartyDefeatState ?? default;
                // Waiting is sampled once before the defeat timer runs. It needs sequence 2 or
                // higher and some grace time left.
                bool defeatWaiting = initialDefeat.Phase == NetworkPartyDefeatPhase.Waiting && initialDefeat.Sequence >= 2 && NetworkExpeditionState.Active.PartyDefeatGraceRemaining > 0f;
                float defeatDeadline = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < defeatDeadline && (game == null || !game.IsRunOver))
                    yield return null;
                NetworkPartyDefeatState finalDefeat = NetworkExpeditionState.Active?.PartyDefeatState ?? default;
                // After up to 8 seconds the run must be over with the given end reason, the phase
                // must be Expired, and the sequence must be exactly one higher than the sample.
                // Three defeat signals must have played.
                partyDefeatPassed = defeatWaiting && game != null && game.IsRunOver && game.RunEndReason == "IXDETRA PARTY DEFEATED" && finalDefeat.Phase == NetworkPartyDefeatPhase.Expired && finalDefeat.Sequence == initialDefeat.Sequence + 1 && CombatFeedback.LastPartyDefeatPhase == NetworkPartyDefeatPhase.Expired && CombatFeedback.PartyDefeatSignalsPlayed == 3;
                Debug.Log($"[PartyDefeatMigrationFollowerSmoke] waiting={defeatWaiting} sequence={initialDefeat.Sequence}->{finalDefeat.Sequence} signals={CombatFeedback.PartyDefeatSignalsPlayed} reason={game?.RunEndReason} passed={partyDefeatPassed}");
            }

            if (MigrationUnexpectedHostLossSmoke())
            {
                float recoveryDeadline = Time.realtimeSinceStartup + 2f;
                // The client waits up to 2 seconds for the recovery transition to reach Complete
                // or Failed, then one more frame so the final stage can present.
                while (Time.realtimeSinceStartup < recoveryDeadline && recoveryTransitionStage != HostRecoveryTransitionStage.Complete && recoveryTransitionStage != HostRecoveryTransitionStage.Failed)
                    yield return null;
                yield return null;
            }

            var recoveryUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            int requiredStages = 118;
            // The bitwise AND with requiredStages requires every bit of that mask to be set, while
            // extra stage bits are allowed. The signal count and the camera sequence must both be
            // exactly 5.
            bool recoveryFeedbackPassed = CombatFeedback.RecoveryTransitionSignalsPlayed == 5 && CombatCameraFeedback.RecoveryTransitionSequence == 5 && (CombatFeedback.RecoveryTransitionSignalStageMask & requiredStages) == requiredStages && (CombatCameraFeedback.RecoveryTransitionStageMask & requiredStages) == requiredStages;
            // Without unexpected host loss this check passes outright, so the feedback counters
            // only matter in that mode.
            bool recoveryUiPassed = !MigrationUnexpectedHostLossSmoke() || recoveryUi != null && recoveryUi.RecoveryCombatInputLockObserved && recoveryUi.RecoveryCameraFadeObserved && (recoveryUi.RecoveryTransitionObservedStageMask & requiredStages) == requiredStages && recoveryFeedbackPassed;
            if (MigrationUnexpectedHostLossSmoke()) Debug.Log($"[HostRecoveryFollowerUiSmoke] stages=0x{recoveryUi?.RecoveryTransitionObservedStageMask ?? 0:X} audio=0x{CombatFeedback.RecoveryTransitionSignalStageMask:X}/{CombatFeedback.RecoveryTransitionSignalsPlayed} camera=0x{CombatCameraFeedback.RecoveryTransitionStageMask:X}/{CombatCameraFeedback.RecoveryTransitionSequence} required=0x{requiredStages:X} presentations={recoveryUi?.RecoveryTransitionPresentations ?? 0} inputLock={recoveryUi?.RecoveryCombatInputLockObserved ?? false} fade={recoveryUi?.RecoveryCameraFadeObserved ?? false} passed={recoveryUiPassed}");

            bool bossRunePassed = !MigrationBossRuneSmoke();
            if (MigrationBossRuneSmoke())
            {
                NetworkEnemyAgent runeBoss = null;
                float runeDeadline = Time.realtimeSinceStartup + 5f;
                int spawns = 0;
                int presented = 0;
                int late = 0;
                int resolved = 0;
                int hits = 0;
                int dodges = 0;
                int expirations = 0;
                int spawnSlots = 0;
                int resolvedSlots = 0;
                bool matched = false;
                int beforeSpawn = 0;
                int duplicateSpawns = 0;
                int duplicateResolutions = 0;
                int duplicateExpirations = 0;
                while (Time.realtimeSinceStartup < runeDeadline)
                {
                    var runeCandidates = UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                    for (int runeIndex = 0; runeIndex < runeCandidates.Length; ++runeIndex)
                    {
                        var runeCandidate = runeCandidates[runeIndex];
                        // The out counters are written by every inspection call. If no boss
                        // qualifies before the 5-second limit, the log shows the values from the
                        // last candidate inspected.
                        if (runeCandidate != null && runeCandidate.IsSpawned && !runeCandidate.IsServer && runeCandidate.IsBossEnemy && runeCandidate.DevelopmentInspectRemoteRuneLifecycle(MigrationBossRuneVolleySequence, out spawns, out presented, out late, out resolved, out hits, out dodges, out expirations, out spawnSlots, out resolvedSlots, out matched, out beforeSpawn, out duplicateSpawns, out duplicateResolutions, out duplicateExpirations))
                        {
                            runeBoss = runeCandidate;
                            break;
                        }
                    }
                    if (runeBoss != null) break;
                    yield return null;
                }
                bossRunePassed = runeBoss != null;
                Debug.Log($"[MigrationBossRuneFollowerSmoke] spawns={spawns} presented={presented} late={late} resolved={resolved} hits={hits} dodges={dodges} expirations={expirations} slots=0x{spawnSlots:X}/0x{resolvedSlots:X} matched={matched} beforeSpawn={beforeSpawn} duplicates={duplicateSpawns}/{duplicateResolutions}/{duplicateExpirations} passed={bossRunePassed}");
            }

            bool replacementPassed = !replacementFollower;
            if (replacementFollower)
            {
                var activeRoster = NetworkMigrationRosterIdentity.CaptureActivePlayers();
                var expectedActiveRoster = NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-client", "migration-replacement" });
                // The local player must be the replacement with a restore revision. Neither the
                // host nor a "migration-follower" player may be present, and the active roster
                // must be exactly the client and the replacement.
                replacementPassed = replacementPlanPassed && localPlayer?.UserId == "migration-replacement" && localPlayer.RestoreRevision > 0 && FindPlayerByUserId("migration-follower") == null && FindPlayerByUserId("migration-host") == null && activeRoster.Equals(expectedActiveRoster);
                Debug.Log($"[HostRecoveryRosterReplacementFollowerSmoke] plan={expectedRoster} epoch={planEpoch} payload={planPayload} local={localPlayer?.UserId}/{localPlayer?.RestoreRevision ?? 0} active={activeRoster}/{expectedActiveRoster} passed={replacementPassed}");
            }

            // overlayCleared stays true unless the visual-capture restart path runs. It also gates
            // the pause review below.
            bool overlayCleared = true;
            if (regularRestart && MigrationObjectiveVisualCaptureEnabled())
            {
                float overlayDeadline = Time.realtimeSinceStartup + 6f;
                // The final "After" capture is taken only once the recovery overlay is hidden,
                // waiting up to 6 seconds. If it stays visible, the run fails.
                while (IsRecoveryTransitionVisible && Time.realtimeSinceStartup < overlayDeadline)
                    yield return null;
                overlayCleared = !IsRecoveryTransitionVisible;
                if (overlayCleared)
                {
                    yield return new WaitForEndOfFrame();
                    if (MigrationPartyWorldOcclusionReview()) Debug.Log("[MigrationPartyWorldOcclusion] stage=After " + UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>()?.DevelopmentPartyWorldOcclusionDetail());
                    Debug.Log($"[MigrationObjectiveVisualCapture] stage=After path={CaptureMigrationObjectiveFrame("After.png")}");
                }
                else Debug.LogError("[MigrationObjectiveVisualCapture] recovery overlay did not clear before the final capture.");
            }

            bool partyPausePassed = !MigrationPartyPauseReview();
            // If the overlay did not clear, the pause review is skipped but partyPausePassed stays
            // false, which fails the run.
            if (MigrationPartyPauseReview() && overlayCleared)
            {
                var pauseUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
                // The pause menu is opened, checked after 0.2 seconds, captured, closed, and
                // checked again. Both the open layout and the restored state must pass.
                pauseUi?.DevelopmentTogglePauseMenu();
                yield return new WaitForSecondsRealtime(0.2f);
                string openDetail = string.Empty;
                bool pauseOpen = pauseUi != null && pauseUi.DevelopmentPartyPauseNavigationFits(out openDetail);
                yield return new WaitForEndOfFrame();
                string pauseCapture = CaptureMigrationObjectiveFrame("PartyMenu.png");
                pauseUi?.DevelopmentTogglePauseMenu();
                yield return new WaitForSecondsRealtime(0.2f);
                string restoredDetail = string.Empty;
                bool pauseRestored = pauseUi != null && pauseUi.DevelopmentPartyPauseRestored(out restoredDetail);
                partyPausePassed = pauseOpen && pauseRestored;
                Debug.Log($"[MigrationPartyPauseReview] open={pauseOpen} restored={pauseRestored} members={pauseUi?.PartyHudVisibleMembers ?? -1} {openDetail} {restoredDetail} capture={pauseCapture} passed={partyPausePassed}");
            }

            // Every stage flag takes part in this conjunction, along with the plan, a roster count
            // of 3, pure-client status and a restored local player.
            bool passed = followerPlanned && rosterCount == 3 && IsClient && !IsHost && localPlayer != null && localPlayer.RestoreRevision > 0 && replacementPassed && partyBoonPassed && rematchStagePassed && rematchReadyPassed && lateResultPassed && rematchStartPassed && runRestored && lateReturnReleased && partyDefeatPassed && recoveryUiPassed && bossCombatPassed && bossRunePassed && enemyConfigurationPassed && restartWorldPassed && initialObjectivePassed && overlayCleared && partyPausePassed;
            // The failure message reports only the plan, roster, client, revision and replacement
            // values. The other stage results appear in their own log lines above.
            Debug.Log(passed ? replacementFollower ? "Network migration replacement follower smoke passed: replacement player reconnected to the successor with exact restored identity." : "Network migration follower smoke passed: third player reconnected to the successor with restored state." : $"Network migration follower smoke failed: follower={followerPlanned}, roster={rosterCount}, client={IsClient}, revision={localPlayer?.RestoreRevision ?? 0}, replacement={replacementPassed}.");
            // On success the extra waits add up when several modes are on. For example, a
            // replacement boss-rune run waits 3 seconds plus 20 seconds before shutting down.
            if (partyBoonSmoke && passed)
                yield return new WaitForSecondsRealtime(1.5f);
            if (MigrationBossRuneSmoke() && passed)
                yield return new WaitForSecondsRealtime(3f);
            if (RecoveryVisualCaptureEnabled() && passed)
                yield return new WaitForSecondsRealtime(10f);
            if (replacementFollower && passed)
                yield return new WaitForSecondsRealtime(MigrationBossRuneSmoke() ? 20f : 3f);
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown(false);
            yield return null;
            // Exit code 0 means passed and 10 means failed. The departure branch uses 61 for its
            // failure.
            Application.Quit(passed ? 0 : 10);
        }
    }
}
