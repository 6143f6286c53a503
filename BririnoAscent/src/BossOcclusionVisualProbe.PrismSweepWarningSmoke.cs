/*
 * Two coroutines run visual smoke checks of a boss-fight HUD, and each ends the application with
 * exit code 0 on success or 71 on failure. PrismSweepWarningVisualSmoke stages boss telegraph
 * actions at two window sizes while steering the hero with virtual input, and checks the warning
 * text and sweep guidance on every rendered frame until the telegraph ends. It then checks the
 * arrival and departure guidance layouts and the clearing of a cancelled warning.
 * DashBufferedReadoutSmoke stages a buffered dash for three hero roles and checks the queue state
 * and the ability readout over three frames. Both hook FirstErrorCounter into the log, hold
 * Time.captureDeltaTime at 1/60 and restore it in finally, and pass only with 18 cases and no
 * counted errors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Each window size gives six live telegraph cases plus three staged guidance and cancel
        /// cases, so two sizes give the 18 cases the final check expects. The shared hero, boss and
        /// UI are reset at the start of each case, so the cases run one after another.
        /// </summary>
        static IEnumerator<object> PrismSweepWarningVisualSmoke(AscentGame game, EnemyAgent boss, FollowCamera rig)
        {
            var errors = new FirstErrorCounter();
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>(); var hero = game.Player;
            bool passed = true; int cases = 0;
            // The caller's capture step is saved here and restored in finally, so a failing or
            // aborted run does not leave time fixed.
            float captureDelta = Time.captureDeltaTime;
            // Context logging is on only when the process was started with this flag. The context
            // counters it feeds are only logged and never change passed.
            bool developmentContext = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossWarningSweepContext") >= 0;
            // Every log message received while the probe runs reaches errors.CountError. A non-zero
            // errors.errors fails the whole run even if every case passed.
            Application.logMessageReceived += errors.CountError;
            try
            {
                // With a fixed capture step, game time advances 1/60 s per frame whatever the real
                // frame time, so the 240-frame cap below equals four seconds of game time.
                Time.captureDeltaTime = 1f / 60f;
                if (rig) rig.enabled = true; PcGamepadSupport.SetUiCombatBlocked(false);
                var resolutions = new[] { new Vector2Int(1280, 720), new Vector2Int(960, 540) };
                for (int layout = 0; layout < resolutions.Length; layout++)
                {
                    var size = resolutions[layout]; Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    // The 0.7 s real-time wait gives the window time to resize. The layout counts
                    // as failed unless the screen reports exactly the requested size.
                    yield return new WaitForSecondsRealtime(0.7f); passed &= Screen.width == size.x && Screen.height == size.y;
                    // BossPrismSweep appears twice, so each layout has six live cases, two of them
                    // sweeps.
                    var actions = new[] { NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossPrismSweep, NetworkEnemyAction.BossPrismCage, NetworkEnemyAction.BossFissure, NetworkEnemyAction.BossRetaliation, NetworkEnemyAction.BossPrismSweep };
                    for (int caseIndex = 0; caseIndex < actions.Length; caseIndex++)
                    {
                        var action = actions[caseIndex];
                        hero.ResetRun(HeroRoleCatalog.Get(HeroRoleId.Lumi)); hero.transform.position = new Vector3(0f, 0f, -4f); hero.enabled = true;
                        // The boss sits at the origin, 4 units from the hero, and is set to phase
                        // 3. It is primed to telegraph exactly the action under test.
                        boss.transform.position = Vector3.zero; boss.DevelopmentSetBossPhase(3); boss.DevelopmentPrimeBossActionTimingProbe(action); boss.enabled = true;
                        var start = hero.transform.position; int samples = 0, arrivals = 0, departures = 0, liveArrivalTransitions = 0, contextCases = 0, contextFailures = 0, contextFloorSamples = 0; float maxProgress = 0f, maxMovement = 0f; var previous = start;
                        bool dashed = false, matched = true; bool? liveArrival = null;
                        // The hero starts moving right. The 240-frame cap only bounds the loop,
                        // because a normal case ends when the telegraph stops.
                        hero.SetVirtualMove(Vector2.right); for (int frame = 0; frame < 240; frame++)
                        {
                            // The dash is queued at frame 12 and the direction reverses at frame
                            // 30. The plannedVirtualMove value in the context log mirrors this
                            // schedule.
                            if (frame == 12) hero.QueueVirtualDash(); if (frame == 30) hero.SetVirtualMove(Vector2.left);
                            // Yielding a frame and then waiting for end of frame means each sample
                            // reads state after that frame has updated and rendered. maxMovement
                            // is the straight distance from the start point, not the path length.
                            yield return null; yield return new WaitForEndOfFrame(); maxMovement = Mathf.Max(maxMovement, Vector3.Distance(start, hero.transform.position));
                            float actualStep = Vector3.Distance(previous, hero.transform.position); previous = hero.transform.position;
                            // The dash flag is recorded before the telegraph check, so a dash on
                            // the final frame still counts. The frame where the telegraph has
                            // ended is not sampled.
                            dashed |= hero.IsDashing; if (!boss.IsTelegraphingAttack) break;
                            samples++; maxProgress = Mathf.Max(maxProgress, boss.AttackTelegraphProgress);
                            // For actions other than the sweep, the text must equal the formatted
                            // warning with the progress rounded to a whole percent: 0.634 gives
                            // "63%". The world guidance must be active only for the sweep. The
                            // sweep's own text is checked against the arrival state below.
                            bool guidedSweep = boss.CurrentWarningAction == action && (action == NetworkEnemyAction.BossPrismSweep || ui.BossAttackWarningText == string.Format("! {0} // {1:0}%", boss.AttackWarning, boss.AttackTelegraphProgress * 100f)) && ui.DevelopmentAttackAnnouncementSeparated(out _) && ui.BossPrismSweepWorldGuidanceActive == (action == NetworkEnemyAction.BossPrismSweep);
                            if (action == NetworkEnemyAction.BossPrismSweep)
                            {
                                // With no marker component, a sweep sample counts as a departure.
                                var marker = boss.GetComponent<BossPrismSweepSafeMarker>(); bool arrivalConfirmed = marker != null && marker.ArrivalConfirmed; if (arrivalConfirmed) arrivals++; else departures++;
                                // A transition counts only when the arrival state flips between
                                // consecutive sweep samples. On the first sample liveArrival is
                                // still null, so nothing is counted.
                                if (liveArrival != null && liveArrival.Value != arrivalConfirmed) liveArrivalTransitions++;
                                if (developmentContext)
                                {
                                    // liveArrival still holds the previous sample's value here,
                                    // false on the first sample, because it is updated only after
                                    // this block.
                                    bool sampleContextReady = ui.DevelopmentSweepPlayerFloorGuidanceReady(boss, liveArrival.GetValueOrDefault(), $"warning-live-{cases}-{frame}", out int targetClearance, out bool selectedInsideSweep);
                                    bool floorFound = game.TryGetBossFloorHazard(out var actualCenter, out float actualRadius, out int floorSequence); var actualTarget = BossPrismSweepSafeMarker.LastSafePosition;
                                    bool expectedFloorConflict = BossPrismSweepSafeMarker.HasFloorConflict(floorFound, actualCenter, actualRadius, actualTarget, hero.transform.position);
                                    bool actualInsideSweep = BossPrismSweepSafeMarker.IsInsideSweep(boss.CurrentPrismCenter, boss.CurrentPrismDirection, hero.transform.position);
                                    bool exactWarningCopy = AscentWorldUi.DevelopmentSweepContextWarningMatches(ui.BossAttackWarningText, boss.AttackTelegraphProgress, arrivalConfirmed, actualInsideSweep, expectedFloorConflict);
                                    // These counters only reach the BossSweepLiveContextCase log
                                    // line.
                                    contextCases++; if (!sampleContextReady || !exactWarningCopy) contextFailures++; if (expectedFloorConflict) contextFloorSamples++;
                                    var developmentContextCamera = Camera.main; Debug.Log($"[BossSweepLiveContext] frame={Time.frameCount} localFrame={frame} case={cases} size={Screen.width}x{Screen.height} " +
                                        $"actor={hero.GetInstanceID()} boss={boss.GetInstanceID()} marker={marker?.GetInstanceID()} attackSequence={boss.DevelopmentBossActionSequence} " +
                                        $"position={hero.transform.position:R} actualStep={actualStep:R} plannedVirtualMove={(frame < 30 ? Vector2.right : Vector2.left):R} " +
                                        $"dashing={hero.IsDashing} dashCooldown={hero.DashCooldownRemaining:R} health={hero.Health:R} " +
                                        $"target={actualTarget:R} distance={Vector3.Distance(actualTarget, hero.transform.position):R} clearMask={targetClearance} selectedBlocked={selectedInsideSweep} " +
                                        $"floor={floorFound} floorSequence={floorSequence} floorCenter={actualCenter:R} floorRadius={actualRadius:R} expectedFloorConflict={expectedFloorConflict} " +
                                        $"markerFloor={marker?.FloorConflict} previousArrival={liveArrival.GetValueOrDefault()} arrived={arrivalConfirmed} " +
                                        $"markerSampleFrame={marker?.DevelopmentFloorSampleFrame} markerFloorSequence={marker?.DevelopmentFloorSequence} " +
                                        $"inside={actualInsideSweep} progress={boss.AttackTelegraphProgress:R} remaining={boss.AttackTelegraphRemaining:R} " +
                                        $"cameraPosition={developmentContextCamera?.transform.position:R} playerScreen={developmentContextCamera?.WorldToScreenPoint(hero.transform.position):R} targetScreen={developmentContextCamera?.WorldToScreenPoint(actualTarget):R} " +
                                        $"contextReady={sampleContextReady} exactCopy={exactWarningCopy} canonical={ui.BossAttackWarningText} readOnly=True endOfFrame=True placementCameraSnapshot=False damageCertified=False");
                                }
                                liveArrival = arrivalConfirmed;
                                // The sweep sample passes only if all of the following hold: the
                                // marker is active and contrast-ready, the warning copy matches
                                // the arrival and inside-sweep state, the attack instruction is
                                // ready, the arrival HUD equals the arrival state, and the
                                // safety-lost HUD equals the marker's flag.
                                var fixedTarget = marker != null && marker.Active && marker.DevelopmentContrastReady && AscentWorldUi.DevelopmentLiveSweepWarningMatches(ui.BossAttackWarningText, boss.AttackTelegraphProgress, arrivalConfirmed, BossPrismSweepSafeMarker.IsInsideSweep(boss.CurrentPrismCenter, boss.CurrentPrismDirection, hero.transform.position)) &&
                                    ui.DevelopmentSweepAttackInstructionReady(arrivalConfirmed) && ui.BossPrismSweepArrivalHudActive == arrivalConfirmed && ui.BossPrismSweepSafetyLostHudActive == marker.SafetyLost;
                                guidedSweep &= fixedTarget;
                                if (ui.BossPrismSweepArrivalHudActive || ui.BossPrismSweepSafetyLostHudActive)
                                {
                                    // While matched is still true, the screenshot and details are
                                    // taken only on the first failing frame of the case. Later
                                    // failures only clear guidedSweep.
                                    bool sweepGuidanceLayout = ui.DevelopmentSweepGuidanceReady(ui.BossPrismSweepArrivalHudActive); if (matched && (!sweepGuidanceLayout || !ui.DevelopmentSweepGuidanceReadable)) { Debug.Log($"[SweepGuidanceFailure] frame={frame} layout={sweepGuidanceLayout} readable={ui.DevelopmentSweepGuidanceReadable} {ui.DevelopmentSweepGuidanceDetails}"); Capture($"SweepGuidanceFailure-{resolutions[layout].x}x{resolutions[layout].y}-{cases}-{frame}.png"); } guidedSweep &= sweepGuidanceLayout && ui.DevelopmentSweepGuidanceReadable;
                                }
                            }
                            // matched is cleared on the next line, so only the first failing frame
                            // of a case is logged.
                            if (matched && !guidedSweep) Debug.Log($"[BossWarningFrameFailure] frame={frame} action={action} actual={boss.CurrentWarningAction} text={ui.BossAttackWarningText} progress={boss.AttackTelegraphProgress} separated={ui.DevelopmentAttackAnnouncementSeparated(out _)} guidance={ui.BossPrismSweepWorldGuidanceActive}");
                            // The frame-16 screenshot falls after the dash at frame 12 and before
                            // the direction change at frame 30.
                            matched &= guidedSweep; if (frame == 16) Capture($"LiveWarning-{resolutions[layout].x}x{resolutions[layout].y}-{cases}-{action}.png");
                        }
                        hero.SetVirtualMove(Vector2.zero);
                        boss.enabled = false;
                        // Input and the boss are stopped, and one full frame is rendered before
                        // all four warning elements are required to be hidden.
                        yield return null; yield return new WaitForEndOfFrame();
                        bool cleared = !ui.BossAttackWarningActive && !ui.BossPrismSweepWorldGuidanceActive && !ui.BossPrismSweepArrivalHudActive && !ui.BossPrismSweepSafetyLostHudActive;
                        // A case passes only if all of the following hold: more than 10 samples,
                        // progress above 0.6, movement over 0.3 units, and exactly one dash. The
                        // boss must no longer be telegraphing, and the last resolved action must
                        // be the staged one. Sweeps also need both arrival and departure samples
                        // and at least one flip between them.
                        bool passedCase = matched && samples > 10 && maxProgress > 0.6f && maxMovement > 0.3f && dashed && hero.DashesUsed == 1 && !boss.IsTelegraphingAttack && boss.AuthoritativeLastResolvedBossAction == action && cleared && (action != NetworkEnemyAction.BossPrismSweep || (departures > 0 && arrivals > 0 && liveArrivalTransitions > 0));
                        passed &= passedCase; cases++;
                        Debug.Log($"[BossWarningLiveCase] size={Screen.width}x{Screen.height} action={action} samples={samples} progress={maxProgress:F3} movement={maxMovement:F2} dash={dashed} matched={matched} cleared={cleared} passed={passedCase} moveSamples={departures} holdSamples={arrivals} instructionTransitions={liveArrivalTransitions} firstFrameIncluded=True");
                        // cases was already incremented, so cases - 1 is this case's index.
                        if (developmentContext && action == NetworkEnemyAction.BossPrismSweep) Debug.Log($"[BossSweepLiveContextCase] case={cases - 1} size={Screen.width}x{Screen.height} samples={contextCases} failures={contextFailures} floorSamples={contextFloorSamples} " +
                            $"passed={contextCases > 0 && contextFailures == 0} legacyPassed={passedCase} legacyCriteriaUnchanged=True supplemental=True");
                    }
                    // A sweep is primed with the boss disabled, so its warning is up but its
                    // telegraph does not advance during the staged checks.
                    boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep); boss.enabled = false; yield return null; yield return new WaitForEndOfFrame();
                    // The 250 ms sleep blocks the main thread inside one frame. The marker's
                    // presentation is then ticked by hand, and the warning and guidance must still
                    // be shown afterwards.
                    System.Threading.Thread.Sleep(250); boss.GetComponent<BossPrismSweepSafeMarker>().DevelopmentTickPresentation();
                    var warningSurvivedSameFrameStall = ui.BossAttackWarningActive && ui.BossPrismSweepWorldGuidanceActive;
                    // The hero is disabled and placed on the marker's last safe position to force
                    // the arrival layout.
                    hero.enabled = false; hero.transform.position = BossPrismSweepSafeMarker.LastSafePosition; yield return null; yield return new WaitForEndOfFrame();
                    bool arrivalGuidanceReady = ui.DevelopmentSweepGuidanceReady(true) && ui.DevelopmentSweepGuidanceReadable && boss.GetComponent<BossPrismSweepSafeMarker>().DevelopmentContrastReady;
                    passed &= arrivalGuidanceReady; cases++; Capture($"SweepGuidance-{resolutions[layout].x}x{resolutions[layout].y}-Arrival.png");
                    // Moving 2 units right from the safe position forces the departure layout.
                    hero.transform.position += Vector3.right * 2f; yield return null; yield return new WaitForEndOfFrame();
                    bool departureGuidanceReady = ui.DevelopmentSweepGuidanceReady(false) && ui.DevelopmentSweepGuidanceReadable && boss.GetComponent<BossPrismSweepSafeMarker>().DevelopmentContrastReady;
                    passed &= departureGuidanceReady; cases++; Capture($"SweepGuidance-{resolutions[layout].x}x{resolutions[layout].y}-Departure.png");
                    Debug.Log($"[SweepGuidanceLayoutCase] size={Screen.width}x{Screen.height} arrival={arrivalGuidanceReady} departure={departureGuidanceReady} injectedPositions=True passed={arrivalGuidanceReady && departureGuidanceReady}");
                    boss.DevelopmentHoldTimingProbe(); yield return null; yield return new WaitForEndOfFrame();
                    // This check passes only if the warning survived the stall earlier and all
                    // four elements are hidden after the timing hold.
                    bool staleWarningCleared = warningSurvivedSameFrameStall && !ui.BossAttackWarningActive && !ui.BossPrismSweepWorldGuidanceActive && !ui.BossPrismSweepArrivalHudActive && !ui.BossPrismSweepSafetyLostHudActive;
                    passed &= staleWarningCleared; cases++;
                    Debug.Log($"[BossWarningCancelCase] size={Screen.width}x{Screen.height} sameFrameStallMs=250 retained={warningSurvivedSameFrameStall} injectedCancellation=True passed={staleWarningCleared}");
                }
            }
            finally
            {
                hero.SetVirtualMove(Vector2.zero); Time.captureDeltaTime = captureDelta; Application.logMessageReceived -= errors.CountError;
            }
            // The 18 expected cases are 2 layouts times 9 cases: 6 live and 3 staged.
            Debug.Log($"[BossWarningLiveProbe] cases={cases}/18 errors={errors.errors} passed={passed && cases == 18 && errors.errors == 0} productionUpdate=True virtualInput=True stagedActions=True spawnProtection=True network=False");
            Application.Quit(passed && cases == 18 && errors.errors == 0 ? 0 : 71);
        }

        /// <summary>
        /// The run covers 2 resolutions, 3 roles and 3 stages per role, which gives the 18 cases
        /// the final check expects.
        /// </summary>
        IEnumerator<object> DashBufferedReadoutSmoke(AscentGame game)
        {
            var errors = new FirstErrorCounter(); var hero = game.Player;
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            var objectives = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
            // Objectives are switched off so encounter logic does not change the hero while cases
            // are staged.
            if (objectives != null) objectives.enabled = false;
            // A missing runtime UI or an active boss floor hazard ends the run at once with exit
            // code 71, before any log hook or time change is installed.
            if (ui == null || game.TryGetBossFloorHazard(out _, out _, out _))
            {
                Debug.LogError("[DashBufferedReadoutSmoke] missing UI or active floor passed=False");
                Application.Quit(71);
                yield break;
            }
            float captureDelta = Time.captureDeltaTime; bool passed = true; int cases = 0;
            Application.logMessageReceived += errors.CountError;
            try
            {
                Time.captureDeltaTime = 1f / 60f;
                // Spawn protection is ended before staging.
                game.DevelopmentEndSpawnProtection();
                var resolutions = new[] { new Vector2Int(960, 540), new Vector2Int(1920, 1080) };
                var heroes = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
                for (int resolution = 0; resolution < resolutions.Length; resolution++)
                {
                    var size = resolutions[resolution]; Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.7f); passed &= Screen.width == size.x && Screen.height == size.y;
                    for (int role = 0; role < heroes.Length; role++)
                    {
                        // The hero is disabled after reset, so only the explicit stage, tick and
                        // clear calls below change its dash queue.
                        hero.ResetRun(HeroRoleCatalog.Get(heroes[role])); hero.enabled = false;
                        bool staged = hero.DevelopmentStageBufferedSkillReadout(); passed &= staged;
                        for (int frame = 0; frame < 3; frame++)
                        {
                            // Frame 0 shows the staged buffer, frame 1 shows it after one readout
                            // tick, and frame 2 shows it after transient input is cleared.
                            if (frame == 1) hero.DevelopmentTickBufferedSkillReadout();
                            if (frame == 2) hero.ClearTransientInput();
                            yield return new WaitForEndOfFrame();
                            // On frames 0 and 1 the dash must be queued and able to cancel an
                            // attack without yet dashing. On frame 2 the queue must be empty and
                            // the hero still not dashing.
                            bool queueState = frame < 2 ? hero.IsDashQueued && hero.CanDashCancelAttack && !hero.IsDashing : !hero.IsDashQueued && !hero.IsDashing;
                            // Carriage returns and line feeds in the failure text become '|',
                            // which keeps the case log on one line.
                            bool present = ui.DevelopmentDashAbilityReadoutReady(out var failures); failures = failures.Replace('\r', '|').Replace('\n', '|');
                            string path = Capture($"DashBufferedReadout-{size.x}x{size.y}-{heroes[role]}-{frame}.png");
                            bool passedCase = staged && queueState && present; passed &= passedCase; cases++;
                            Debug.Log($"[DashBufferedReadoutCase] stage={frame} frame={Time.frameCount} size={Screen.width}x{Screen.height} {hero.DevelopmentBufferedSkillReadoutState} prepared={staged} state={queueState} readable={present} passed={passedCase} originalUpdate=True originalUseSkill=True heldPlayerUpdate=True fixedDeltaFixture=True clearedThroughOriginalApi=True gameplayRulesChanged=False actualCombat=False physicalInput=False presentMatched=False {failures} path={path}");
                            // This yield moves to the next frame, so the next stage's end-of-frame
                            // wait does not fall in the same frame.
                            yield return null;
                        }
                    }
                }
            }
            finally
            {
                Time.captureDeltaTime = captureDelta; Application.logMessageReceived -= errors.CountError;
            }
            // restoredDelta confirms that finally put back the caller's capture step.
            Debug.Log($"[DashBufferedReadoutSmoke] cases={cases}/18 errors={errors.errors} passed={passed && cases == 18 && errors.errors == 0} restoredDelta={Time.captureDeltaTime == captureDelta} originalUpdate=True originalUseSkill=True heldPlayerUpdate=True fixedDeltaFixture=True gameplayRulesChanged=False actualCombat=False network=False");
            Application.Quit(passed && cases == 18 && errors.errors == 0 ? 0 : 71);
        }
    }
}
