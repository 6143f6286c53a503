/*
 * Drives a normal expedition run from hero choice through the result screen to a restart, and
 * checks the run along the way. It feeds synthetic movement, attack and skill input, and in pacing
 * replay it also makes the route and blessing choices. Run is the main coroutine: it can force a
 * windowed display, waits for a hero, then loops over phases keyed by wave and phase name under
 * per-phase and overall real-time deadlines, and ends with result captures and a restart check.
 * ObserveRoomEntryNotice watches the entry into room two and reads menu frame counts that Run
 * increments. The static readers parse command-line arguments strictly, and ApplyControls saves
 * Unity's random state, frame rate and vsync before changing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class NormalExpeditionProbe : MonoBehaviour
    {
        /// <summary>
        /// Watches the entry into wave two for up to 180 real seconds. It passes only at natural
        /// expiry of spawn protection, and only if every earlier stage was seen. Any failed check
        /// captures a tagged screenshot and calls Finish with false at once. The verdict also needs
        /// at least one route and one blessing menu frame, and only Run increments those counts.
        /// </summary>
        private IEnumerator ObserveRoomEntryNotice()
        {
            float deadline = Time.realtimeSinceStartup + 180f;
            bool routeObserved = false;
            bool blessingObserved = false;
            bool transitionObserved = false;
            bool transitionGuardChecked = false;
            bool paused = false;
            bool resumed = false;
            int selectedFrames = 0;
            int warningFrames = 0;
            int hiddenFrames = 0;
            int pausedFrames = 0;
            int checks = 0;
            // The first protected frame must show at most 2 remaining, and later frames must not
            // rise above the value saved on the previous frame.
            float previousProtection = 2f;
            bool lastSelected = false;
            while (!finished && Time.realtimeSinceStartup < deadline)
            {
                // Reading state at the end of the frame after the next one means each check judges
                // the frame that was just drawn.
                yield return null;
                yield return new WaitForEndOfFrame();
                if (finished) yield break;
                // Frames are skipped, not judged, until Run confirms the windowed resolution and
                // sets displayReady.
                if (!displayReady)
                {
                    continue;
                }
                AscentWorldUi world = FindFirstObjectByType<AscentWorldUi>();
                // A missing world UI, a running network session or any recorded room-entry runtime
                // error fails the observation immediately.
                if (world == null || NetworkSessionLauncher.Active?.IsRunning == true || roomEntryRuntimeErrors != 0)
                {
                    Capture("entry-room-two-setup-failed");
                    Finish(false, "room-entry-notice-runtime-or-setup");
                    yield break;
                }
                // The run must stay alive and must not get past wave two while the entry is
                // observed.
                if (game.IsRunOver || game.IsRunComplete || game.Wave > 2)
                {
                    Capture("entry-room-two-progression-failed");
                    Finish(false, "room-entry-notice-progression");
                    yield break;
                }
                // The route menu, the blessing menu and the wave-two transition each require a
                // hidden combat world and a hidden announcement. Each sets its own observed flag,
                // so the final verdict can require that all three occurred.
                bool hiddenState = game.ChoosingRoute || game.Player.ShowUpgradeChoices || game.Wave == 2 && game.IsRoomTransitioning;
                if (hiddenState)
                {
                    bool hidden = !world.DevelopmentCombatWorldVisible && world.DevelopmentAnnouncementHidden;
                    routeObserved |= game.ChoosingRoute;
                    blessingObserved |= game.Player.ShowUpgradeChoices;
                    transitionObserved |= game.Wave == 2 && game.IsRoomTransitioning;
                    if (!hidden) { Capture("entry-room-two-overlay-failed"); Finish(false, "room-entry-notice-overlay-visible"); yield break; }
                    hiddenFrames++;
                    checks++;
                    // Happens once, on the first wave-two transition frame: a pause is requested,
                    // and the guard passes only if the game stays unpaused at timeScale 1. That
                    // means a pause request during the transition must have no effect.
                    if (game.Wave == 2 && game.IsRoomTransitioning && !transitionGuardChecked)
                    {
                        game.TogglePause();
                        transitionGuardChecked = !game.IsPaused && Time.timeScale == 1f;
                        Debug.Log($"[RoomEntryPauseGuard] passed={transitionGuardChecked} transition={game.RoomTransitionRemaining:0.000} protection={game.SpawnProtectionRemaining:0.000} publicPauseApi=True");
                        if (!transitionGuardChecked) { Finish(false, "room-entry-transition-pause-guard"); yield break; }
                        Capture("entry-room-two-transition");
                        checks++;
                    }
                    continue;
                }
                // Outside the hidden states, only wave two frames after the hero intro are judged.
                if (game.Wave != 2 || game.IsHeroIntroPlaying)
                {
                    continue;
                }
                if (game.IsSpawnProtected)
                {
                    // A protected frame is valid when the entry notice frame check passes, time
                    // runs at scale 1, and protection has not risen since the last frame.
                    bool valid = world.DevelopmentEntryProtectionFrameReady(out bool selected, out bool warning, out string detail, 2) &&
                        Time.timeScale == 1f && game.SpawnProtectionRemaining <= previousProtection;
                    // Logs and captures on failure, when the selected flag changes, or on the
                    // first judged frame, so the captures mark transitions rather than every
                    // frame.
                    if (!valid || selected != lastSelected || selectedFrames + warningFrames == 0)
                    {
                        Debug.Log($"[RoomEntryNoticeFrame] wave={game.Wave} {detail}");
                        Capture($"entry-room-two-frame{Time.frameCount}-selected{selected}");
                    }
                    if (!valid) { Finish(false, "room-entry-notice-copy-priority-or-geometry"); yield break; }
                    checks++;
                    if (selected) selectedFrames++;
                    if (warning) warningFrames++;
                    lastSelected = selected;
                    previousProtection = game.SpawnProtectionRemaining;
                    // Runs once, on the first selected frame. For 0.6 real seconds every frame
                    // must show the game paused at timeScale 0, protection equal to the saved
                    // value, and the combat world hidden with the announcement suppressed.
                    if (selected && !paused)
                    {
                        game.TogglePause();
                        float pauseDeadline = Time.realtimeSinceStartup + 0.6f;
                        while (Time.realtimeSinceStartup < pauseDeadline)
                        {
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            bool frozen = game.IsPaused && Time.timeScale == 0f && game.SpawnProtectionRemaining == previousProtection &&
                                !world.DevelopmentCombatWorldVisible && world.DevelopmentAnnouncementHidden;
                            if (!frozen) { Capture("entry-room-two-pause-failed"); Finish(false, "room-entry-notice-pause-freeze"); yield break; }
                            pausedFrames++;
                            checks++;
                        }
                        Capture("entry-room-two-paused");
                        paused = true;
                        // After the second toggle and one frame, protection must be below the
                        // value saved before the pause, and the combat world must be visible
                        // again. This shows the timer stopped while paused and runs again
                        // afterwards.
                        game.TogglePause();
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        resumed = !game.IsPaused && Time.timeScale == 1f && game.IsSpawnProtected && game.SpawnProtectionRemaining < previousProtection && world.DevelopmentCombatWorldVisible;
                        Capture("entry-room-two-resumed");
                        checks++;
                        if (!resumed) { Finish(false, "room-entry-notice-resume"); yield break; }
                        // Resets the baseline, so the next protected frame is compared with the
                        // value after the resume.
                        previousProtection = game.SpawnProtectionRemaining;
                    }
                }
                else
                {
                    // The first unprotected wave-two frame ends the observation. Protection must
                    // be exactly 0, the wave start countdown must be done, and the party command
                    // frame must be ready. Warning frames are logged but the verdict does not
                    // require them.
                    bool expired = world.DevelopmentPartyCommandFrameReady(out _, out _, out string expiryDetail, 2) && game.SpawnProtectionRemaining == 0f && game.WaveStartRemaining <= 0f && Time.timeScale == 1f;
                    Capture("entry-room-two-expired");
                    checks++;
                    bool passed = expired && routeObserved && blessingObserved && transitionObserved && transitionGuardChecked && paused && resumed && pausedFrames > 0 && selectedFrames > 0 && roomEntryRuntimeErrors == 0 &&
                        roomEntryRouteMenuFrames > 0 && roomEntryBlessingMenuFrames > 0;
                    Debug.Log($"[RoomEntryMenuFrames] route={roomEntryRouteMenuFrames} blessing={roomEntryBlessingMenuFrames} publicSelectionApi=True physicalInput=False fullMenuLayoutCertified=False");
                    Debug.Log($"[RoomEntryNoticeTrace] passed={passed} checks={checks} selectedFrames={selectedFrames} warningFrames={warningFrames} hiddenFrames={hiddenFrames} pausedFrames={pausedFrames} route={routeObserved} blessing={blessingObserved} transition={transitionObserved} pauseGuard={transitionGuardChecked} paused={paused} resumed={resumed} naturalExpiry={expired} runtimeErrors={roomEntryRuntimeErrors} wave={game.Wave} room={game.CurrentRoom.Type} language={GameLocalization.Code(GameLocalization.Current)} health={game.Player.Health:0.0} partialRunOnly=True fullExpeditionCertified=False syntheticMenusMovementAttackSkill=True physicalInput=False online=False forcedObjectives=False scriptedKills=False extraInvulnerability=False simulationClockWritten=False textPreview=False {expiryDetail}");
                    Finish(passed, "room-two-entry-protection-only");
                    yield break;
                }
            }
            // Reached when the loop exits. That is either after the deadline, or after something
            // else set finished, in which case no timeout is reported.
            if (!finished) { Capture("entry-room-two-timeout"); Finish(false, "room-entry-notice-timeout"); }
        }

        /// <summary>
        /// Every failure path calls Finish with a reason and stops. Several waits are followed by a
        /// check of finished, because it can be set meanwhile, for example by LateUpdate on a
        /// display change.
        /// </summary>
        private IEnumerator Run()
        {
            // Waits one frame before reading any state.
            yield return null;
            if (displayWidth > 0)
            {
                // A display request needs a rendered, offline, non-mobile session. The windowed
                // size is then requested up to three times, half a real second apart, until width,
                // height and mode all match.
                if (NetworkSessionLauncher.Active?.IsRunning == true || Application.isMobilePlatform || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { Finish(false, "normal-display-requires-rendered-offline-desktop"); yield break; }
                bool ready = false;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    Screen.SetResolution(displayWidth, displayHeight, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.5f);
                    ready = DisplayMatches();
                    if (ready) break;
                }
                Debug.Log($"[NormalExpeditionDisplay] requested={displayWidth}x{displayHeight}/Windowed actual={Screen.width}x{Screen.height}/{Screen.fullScreenMode} ready={ready} savedDisplayUnchanged=True performanceBenchmark=False");
                if (!ready) { Finish(false, "normal-display-unavailable"); yield break; }
                displayReady = true;
            }
            // Pacing replay chooses the hero itself after 3 real seconds, on Standard difficulty
            // with a fixed run seed. Seed and frame-rate controls are applied just before the
            // selection. Otherwise the probe waits for a real hero choice.
            if (pacingReplay)
            {
                yield return new WaitForSecondsRealtime(3f);
                game.SetDifficulty(ExpeditionDifficultyId.Standard);
                game.SetRunSeed("740002");
                ApplyControls();
                game.SelectHero(replayRole, 0f, 0.5f);
            }
            EncounterObjectiveController objective = game.GetComponent<EncounterObjectiveController>();
            float deadline = Time.realtimeSinceStartup + 180f;
            Debug.Log($"[NormalExpeditionProbe] stage=hero awaitingRealUi={!pacingReplay} syntheticMenus={pacingReplay} syntheticMovementAttackSkill=True scriptedKills=False forcedObjectives=False invulnerability=False");
            while (game.ChoosingHero && Time.realtimeSinceStartup < deadline) yield return null;
            // Hero choice must finish within 180 real seconds, and the game object must carry an
            // objective controller.
            if (game.ChoosingHero || game.Player == null || objective == null) { Finish(false, "hero-selection-timeout"); yield break; }
            Debug.Log($"[NormalExpeditionProbe] selected role={game.Player.Role.Id} policy={buildPolicy} difficulty={game.DifficultyId} seed={game.RunSeed} timeScale={Time.timeScale:F2}");
            if (traceExecution)
            {
                Debug.Log($"[ExpeditionTrace] initial screen={Screen.width}x{Screen.height} targetFps={Application.targetFrameRate} vsync={QualitySettings.vSyncCount} fixedDelta={Time.fixedDeltaTime:F4} captureFramerate={Time.captureFramerate} combatRandomSeeded={combatSeed.HasValue} syntheticRescueInput=False readOnly=True");
                foreach (CoopCompanion companion in game.Companions) if (companion != null && companion.Role != null)
                {
                    // Stores each companion's starting downed state, indexed by role id, as the
                    // baseline for later trace comparisons.
                    traceDowned[(int)companion.Role.Id] = companion.IsDowned ? 1 : 0;
                    Debug.Log($"[ExpeditionTrace] initial role={companion.Role.Id} attackCooldown={companion.DevelopmentInitialAttackCooldown:F4} skillCooldown={companion.DevelopmentInitialSkillCooldown:F4} unityRandomNotReset={!combatSeed.HasValue}");
                }
                TraceParty("selected");
            }
            // 900 real seconds cover the whole run. The 180-second phase deadline restarts
            // whenever the wave-phase key changes.
            float overallDeadline = Time.realtimeSinceStartup + 900f, phaseDeadline = Time.realtimeSinceStartup + 180f;
            string phase = string.Empty;
            int visitedRooms = 0;
            float nextAttack = 0f, nextSkill = 0f, nextSample = 0f;
            while (!finished && !game.IsRunOver && !game.IsRunComplete && Time.realtimeSinceStartup < overallDeadline)
            {
                // Precedence is route, then blessing, then transition, then combat. The key joins
                // wave and phase, for example 3-blessing, so the same phase on a new wave counts
                // as a new phase.
                string nextPhase = game.ChoosingRoute ? "route" : game.Player.ShowUpgradeChoices ? "blessing" :
                    game.IsHeroIntroPlaying || game.IsRoomTransitioning ? "transition" : "combat";
                string key = game.Wave + "-" + nextPhase;
                if (key != phase)
                {
                    NormalExpeditionMetrics.Phase(nextPhase);
                    phase = key; phaseDeadline = Time.realtimeSinceStartup + 180f;
                    // Sets bit wave minus one for each wave that reaches combat. Waves 1 to 5 give
                    // 1+2+4+8+16 = 31, the mask a clear requires.
                    if (nextPhase == "combat") visitedRooms |= 1 << (game.Wave - 1);
                    Debug.Log($"[NormalExpeditionProbe] stage={phase} room={game.CurrentRoom.Type} hp={game.Player.Health:F1} objective={objective.Type} runSeconds={game.RunSeconds:F1} awaitingRealUi={!pacingReplay && (nextPhase == "route" || nextPhase == "blessing")}");
                    if (traceExecution) TraceParty(phase);
                    // Held virtual input is dropped on every phase change, so input from one phase
                    // does not leak into the next.
                    game.Player.ClearTransientInput();
                    if (pacingReplay && (nextPhase == "route" || nextPhase == "blessing")) yield return null;
                    yield return new WaitForEndOfFrame();
                    // With the room-entry trace on, each route and blessing menu must pass the UI
                    // frame check, and the readability check when that is enabled, before it is
                    // captured. Menus that pass feed the counts ObserveRoomEntryNotice needs.
                    if (roomEntryNoticeTrace && (nextPhase == "route" || nextPhase == "blessing"))
                    {
                        AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
                        string detail = "runtime UI missing";
                        bool valid = ui != null && ui.DevelopmentPacingMenuFrameReady(nextPhase, out detail);
                        Debug.Log($"[PacingMenuFrame] {detail}");
                        if (!valid) { Capture(phase + "-menu-frame-failed"); Finish(false, "pacing-menu-frame-not-ready"); yield break; }
                        if (decisionMenuReadability)
                        {
                            valid = ui.DevelopmentDecisionMenuReadabilityReady(nextPhase, out detail);
                            Debug.Log($"[DecisionMenuReadability] {detail}");
                            if (!valid) { Capture(phase + "-readability-failed"); Finish(false, "decision-menu-readability-failed"); yield break; }
                        }
                        if (nextPhase == "route") roomEntryRouteMenuFrames++; else roomEntryBlessingMenuFrames++;
                    }
                    Capture(phase);
                    if (finished) yield break;
                    // The replay shows the menu for 0.75 real seconds and then chooses. Continue
                    // skips the yield at the loop end, so the next pass reads the new phase
                    // straight away.
                    if (pacingReplay && (nextPhase == "route" || nextPhase == "blessing"))
                    {
                        yield return new WaitForSecondsRealtime(0.75f);
                        if (ReplayMenu(nextPhase)) continue;
                        Finish(false, "pacing-preset-offer-missing");
                        yield break;
                    }
                }
                // Any single wave-phase that lasts 180 real seconds fails the run.
                if (Time.realtimeSinceStartup >= phaseDeadline) { Finish(false, "phase-timeout-" + phase); yield break; }
                if (traceExecution) TraceCombat(nextPhase);
                // Input is driven only in unpaused combat with the player standing. Attacks are
                // queued at most every 0.20 and skills every 1.00 seconds of Time.time. Because
                // Time.time stops while timeScale is 0, a pause delays them.
                if (nextPhase == "combat" && !game.IsPaused && !game.Player.IsDefeated)
                {
                    // While the rune dash policy asks to yield, no new attacks or skills are
                    // queued, but DriveCombat and the dash still run.
                    bool yieldRuneAttackInputs = ShouldYieldNaturalRuneAttackInputs();
                    DriveCombat(objective);
                    if (!yieldRuneAttackInputs && Time.time >= nextAttack) { game.Player.QueueVirtualAttack(); nextAttack = Time.time + 0.20f; }
                    if (!yieldRuneAttackInputs && Time.time >= nextSkill) { game.Player.QueueVirtualSkill(); nextSkill = Time.time + 1.00f; }
                    DriveNaturalRuneDash();
                    if (yieldRuneAttackInputs) runeDashYieldFrames++;
                    // Logs only when the yield state changes, so the record shows when yielding
                    // starts and stops.
                    if (yieldRuneAttackInputs != runeDashWasYielding)
                    {
                        DevelopmentRecordRuneDash("attack-input-policy", game.Player, $"yieldNewAttacks={yieldRuneAttackInputs} until={runeDashYieldUntil:R} existingActionsUntouched=True", true);
                        runeDashWasYielding = yieldRuneAttackInputs;
                    }
                }
                else game.Player.ClearTransientInput();
                // A position, health and objective sample is logged every 10 real seconds,
                // whatever the phase.
                if (Time.realtimeSinceStartup >= nextSample)
                {
                    nextSample = Time.realtimeSinceStartup + 10f;
                    Debug.Log($"[NormalExpeditionProbe] sample stage={phase} position={game.Player.transform.position:F2} hp={game.Player.Health:F1} downed={game.Player.IsDowned} enemies={game.Enemies.Count} objective={objective.Progress:F2} complete={objective.IsComplete} runSeconds={game.RunSeconds:F1}");
                }
                yield return null;
            }
            // Releases input however the loop ended: result, finish or overall timeout.
            game.Player.ClearTransientInput();
            if (DevelopmentRuneDashRequested) Debug.Log($"[NaturalRuneDashSummary] warnings={runeDashWarnings.Count} submissions={runeDashSubmissions.Count} dashes={game.Player.DashesUsed} unsubmittedWarnings={runeDashWarnings.Count - runeDashSubmissions.Count} abilityChecks={runeDashAbilityChecks} abilityFailures={runeDashAbilityFailures} late={HasRuneDashFlag("-ascentNaturalRuneDashLate")} yieldNewAttacks={runeDashYieldAttackConfigured} yieldFrames={runeDashYieldFrames} normalRules=True forcedPhase=False injectedDamage=False safetyPassedNotAssumed=True");
            if (traceExecution) ReportTrace();
            // A clear needs run completion on wave five with all five waves seen in combat, mask
            // 31. A defeat is still terminal, so it reaches the result capture too.
            bool cleared = game.IsRunComplete && game.Wave == 5 && visitedRooms == 31;
            bool terminal = game.IsRunOver || game.IsRunComplete;
            // Its result is kept for the final verdict, not checked here.
            bool metricsValid = NormalExpeditionMetrics.Report();
            foreach (KeyValuePair<BlessingId, int> stack in game.Player.BlessingStacks) Debug.Log($"[PacingReplay] finalBlessing={stack.Key} stacks={stack.Value}");
            Debug.Log($"[NormalExpeditionProbe] resultReached={terminal} cleared={cleared} visitedMask={visitedRooms} reason={game.RunEndReason} runSeconds={game.RunSeconds:F1} kills={game.DefeatedEnemies} damageTaken={game.Player.DamageTaken:F1} attacks={game.Player.AttacksUsed} skills={game.Player.SkillsUsed} dashes={game.Player.DashesUsed} boss={game.PlannedBossArchetype}");
            // Still not terminal here means the 900-second overall deadline ran out.
            if (!terminal) { Finish(false, "overall-timeout"); yield break; }
            // Gives the result screen 3 real seconds before its capture.
            yield return new WaitForSecondsRealtime(3f);
            yield return new WaitForEndOfFrame();
            Capture(cleared ? "victory" : "defeat");
            if (finished) yield break;
            // With this argument, the result screen is checked in four languages in turn. Each
            // language must fit its statistics and is captured, and the starting language is
            // selected again afterwards.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentLocalizationResultSmoke") >= 0)
            {
                AscentRuntimeUi resultUi = FindFirstObjectByType<AscentRuntimeUi>();
                GameLanguage originalLanguage = GameLocalization.Current;
                foreach (GameLanguage language in new[] { GameLanguage.English, GameLanguage.Japanese, GameLanguage.Spanish, GameLanguage.Korean })
                {
                    GameLocalization.Select(language, false);
                    yield return new WaitForSecondsRealtime(0.2f);
                    yield return new WaitForEndOfFrame();
                    if (resultUi == null || !resultUi.DevelopmentLocalizedResultStatisticsFit())
                    { Finish(false, "localized-result-statistics-truncated-" + GameLocalization.Code(language)); yield break; }
                    Capture("result-" + GameLocalization.Code(language));
                    if (finished) yield break;
                }
                GameLocalization.Select(originalLanguage, false);
            }
            Debug.Log($"[NormalExpeditionProbe] stage=result awaitingRealRestartUi={!pacingReplay}");
            // Replay restarts by itself; otherwise a real restart is awaited for up to 180 real
            // seconds.
            if (pacingReplay) game.RestartRun();
            deadline = Time.realtimeSinceStartup + 180f;
            while (!game.ChoosingHero && Time.realtimeSinceStartup < deadline) yield return null;
            // A reset means back at hero choice on wave one with no end state, no kills and no
            // blessing stacks.
            bool reset = game.ChoosingHero && !game.IsRunComplete && !game.IsRunOver && game.Wave == 1 && game.DefeatedEnemies == 0 && game.Player.BlessingStacks.Count == 0;
            yield return new WaitForEndOfFrame();
            Capture("restart");
            if (finished) yield break;
            // Passes only with a clear, a reset and valid metrics, and the reason string lists all
            // three.
            Finish(cleared && reset && metricsValid, $"cleared={cleared} restart={reset} metrics={metricsValid}");
        }

        /// <summary>
        /// Returns false when the planned route or blessing is not among the offers, and Run turns
        /// that into a failure.
        /// </summary>
        private bool ReplayMenu(string phase)
        {
            if (phase == "route")
            {
                // The fixed route plan is Combat on wave one, Recovery on wave two, Elite on wave
                // three and Treasure after that. Without a matching offer the replay fails,
                // because it never falls back to another room.
                ExpeditionRoomType wanted = game.Wave == 1 ? ExpeditionRoomType.Combat : game.Wave == 2 ? ExpeditionRoomType.Recovery : game.Wave == 3 ? ExpeditionRoomType.Elite : ExpeditionRoomType.Treasure;
                int index = Array.FindIndex(game.RouteOptions, candidate => candidate.Type == wanted);
                if (index < 0) return false;
                Debug.Log($"[PacingReplay] route={wanted} syntheticMenu=True");
                game.ChooseRoute(index);
            }
            else
            {
                // The legacy policy takes RiftEdge up to wave three, Windstep on wave four and
                // VitalWeave after that. The other policies choose by priority list.
                BlessingId wanted = game.Wave <= 3 ? BlessingId.RiftEdge : game.Wave == 4 ? BlessingId.Windstep : BlessingId.VitalWeave;
                // Non-legacy policies walk their priority list, not the offer order, so the
                // earliest listed id that is offered wins even if it sits last among the offers.
                int index = buildPolicy == BuildPolicy.Legacy ? Array.FindIndex(game.BlessingOffers, candidate => candidate.Id == wanted) : SelectOffer(game.BlessingOffers, buildPolicy);
                if (index < 0) return false;
                Debug.Log($"[PacingReplay] policy={buildPolicy} offers={string.Join(",", Array.ConvertAll(game.BlessingOffers, candidate => candidate.Id.ToString()))} blessing={game.BlessingOffers[index].Id} syntheticMenu=True");
                game.ChooseBlessing(index);
            }
            return true;
        }

        /// <summary>
        /// Accepts only the exact forms =540, read as 960 by 540, and =1080, read as 1920 by 1080.
        /// Any other argument with this prefix, or a second one, returns false. With none at all it
        /// returns true with 0 by 0.
        /// </summary>
        internal static bool ReadDisplay(string[] args, out int width, out int height)
        {
            width = height = 0;
            bool found = false;
            foreach (string argument in args)
            {
                if (!argument.StartsWith("-ascentNormalExpeditionDisplay", StringComparison.Ordinal)) continue;
                if (found) return false;
                found = true;
                if (argument == "-ascentNormalExpeditionDisplay=540") { width = 960; height = 540; }
                else if (argument == "-ascentNormalExpeditionDisplay=1080") { width = 1920; height = 1080; }
                else return false;
            }
            return true;
        }

        /// <summary>
        /// Tests ReadDisplay against fixed cases: two valid sizes, no argument, nine malformed
        /// forms and four duplicate pairs, including the same value twice. That is 16 checks in
        /// all, and it returns false at the first wrong answer.
        /// </summary>
        internal static bool DisplayConfigurationChecks()
        {
            int checks = 0;
            foreach (int requested in new[] { 540, 1080 })
            {
                if (!ReadDisplay(new[] { "-ascentNormalExpeditionDisplay=" + requested }, out int width, out int height) || width != (requested == 540 ? 960 : 1920) || height != requested) return false;
                checks++;
            }
            if (!ReadDisplay(Array.Empty<string>(), out int neutralWidth, out int neutralHeight) || neutralWidth != 0 || neutralHeight != 0) return false;
            checks++;
            foreach (string invalid in new[] { "", "=720", "=1440", "=0540", "=1080 ", "=+1080", "=1080.0", "=abc", "Extra=1080" })
            {
                if (ReadDisplay(new[] { "-ascentNormalExpeditionDisplay" + invalid }, out _, out _)) return false;
                checks++;
            }
            foreach (int first in new[] { 540, 1080 })
            foreach (int second in new[] { 540, 1080 })
            {
                if (ReadDisplay(new[] { "-ascentNormalExpeditionDisplay=" + first, "-ascentNormalExpeditionDisplay=" + second }, out _, out _)) return false;
                checks++;
            }
            Debug.Log($"[NormalExpeditionDisplay] configurationChecks={checks} passed=True syntheticChecks=True");
            return true;
        }

        /// <summary>
        /// Mode counts as well as size, so a full-screen window of the right size still fails.
        /// </summary>
        private bool DisplayMatches() => Screen.width == displayWidth && Screen.height == displayHeight && Screen.fullScreenMode == FullScreenMode.Windowed;

        /// <summary>
        /// Runs after each frame's updates. It records a rune dash sample while that window is
        /// open. Once the display is confirmed, any later change of size or mode fails the run,
        /// even a change made elsewhere.
        /// </summary>
        private void LateUpdate()
        {
            if (!finished && DevelopmentRuneDashWindow) DevelopmentRecordRuneDash("late-update", game?.Player, "", false);
            if (finished || !displayReady || DisplayMatches()) return;
            Debug.Log($"[NormalExpeditionDisplay] changed expected={displayWidth}x{displayHeight}/Windowed actual={Screen.width}x{Screen.height}/{Screen.fullScreenMode} frame={Time.frameCount} failurePreserved=True");
            Finish(false, "normal-display-changed-during-run");
        }

        /// <summary>
        /// Defaults to Lumi and Legacy. Role and build may each appear once and must round-trip:
        /// the parsed value printed back must equal the argument. So a numeric form such as =0
        /// fails, because the enum prints its name.
        /// </summary>
        static bool ReadConfiguration(string[] args, out HeroRoleId role, out BuildPolicy policy)
        {
            role = HeroRoleId.Lumi; policy = BuildPolicy.Legacy;
            bool hasRole = false, hasBuild = false;
            foreach (string argument in args)
            {
                if (argument.StartsWith("-ascentPacingRole", StringComparison.Ordinal))
                {
                    if (hasRole || !argument.StartsWith("-ascentPacingRole=", StringComparison.Ordinal) ||
                        !Enum.TryParse(argument["-ascentPacingRole=".Length..], out role) || argument != "-ascentPacingRole=" + role ||
                        !Enum.IsDefined(typeof(HeroRoleId), role)) return false;
                    hasRole = true;
                }
                else if (argument.StartsWith("-ascentPacingBuild", StringComparison.Ordinal))
                {
                    if (hasBuild || !argument.StartsWith("-ascentPacingBuild=", StringComparison.Ordinal) ||
                        !Enum.TryParse(argument["-ascentPacingBuild=".Length..], out policy) || argument != "-ascentPacingBuild=" + policy ||
                        !Enum.IsDefined(typeof(BuildPolicy), policy)) return false;
                    hasBuild = true;
                }
            }
            // Either option requires -ascentPacingReplay, and the Legacy build is allowed only
            // with Lumi.
            return (!(hasRole || hasBuild) || Array.IndexOf(args, "-ascentPacingReplay") >= 0) && (policy != BuildPolicy.Legacy || role == HeroRoleId.Lumi);
        }

        static int SelectOffer(BlessingDefinition[] offers, BuildPolicy policy)
        {
            // Survival uses SurvivalPriority; every other policy uses OffensePriority. Returns -1
            // when no offered id is on the list.
            BlessingId[] priority = policy == BuildPolicy.Survival ? SurvivalPriority : OffensePriority;
            foreach (BlessingId id in priority)
            {
                int index = Array.FindIndex(offers, candidate => candidate.Id == id);
                if (index >= 0) return index;
            }
            return -1;
        }

        /// <summary>
        /// The seed must be a non-negative int in invariant canonical form, so =007 or =+5 fail the
        /// round-trip. The fps value must be exactly 30, 60 or 120. Each may appear once, and
        /// either one requires -ascentPacingReplay.
        /// </summary>
        static bool ReadControls(string[] args, out int? seed, out int? fps)
        {
            seed = null; fps = null;
            foreach (string argument in args)
            {
                if (argument.StartsWith("-ascentCombatSeed", StringComparison.Ordinal))
                {
                    if (seed.HasValue || !argument.StartsWith("-ascentCombatSeed=", StringComparison.Ordinal) ||
                        !int.TryParse(argument["-ascentCombatSeed=".Length..], out int parsed) || parsed < 0 ||
                        argument != "-ascentCombatSeed=" + parsed.ToString(CultureInfo.InvariantCulture)) return false;
                    seed = parsed;
                }
                else if (argument.StartsWith("-ascentPacingFps", StringComparison.Ordinal))
                {
                    if (fps.HasValue || !argument.StartsWith("-ascentPacingFps=", StringComparison.Ordinal) ||
                        !int.TryParse(argument["-ascentPacingFps=".Length..], out int parsed) || parsed is not (30 or 60 or 120) ||
                        argument != "-ascentPacingFps=" + parsed.ToString(CultureInfo.InvariantCulture)) return false;
                    fps = parsed;
                }
            }
            return (!seed.HasValue && !fps.HasValue) || Array.IndexOf(args, "-ascentPacingReplay") >= 0;
        }

        /// <summary>
        /// Does nothing unless a seed or fps was given. Otherwise it saves the random state, target
        /// frame rate and vsync count first and marks controlsApplied. Vsync is set to 0 because
        /// Unity ignores targetFrameRate while vsync is on.
        /// </summary>
        void ApplyControls()
        {
            if (!combatSeed.HasValue && !pacingFps.HasValue) return;
            originalRandomState = UnityEngine.Random.state; originalTargetFps = Application.targetFrameRate; originalVsync = QualitySettings.vSyncCount;
            controlsApplied = true;
            if (combatSeed.HasValue) UnityEngine.Random.InitState(combatSeed.Value);
            if (pacingFps.HasValue) { QualitySettings.vSyncCount = 0; Application.targetFrameRate = pacingFps.Value; }
            Debug.Log($"[PacingReplayControl] applied=True combatSeed={(combatSeed.HasValue ? combatSeed.Value.ToString() : "none")} targetFps={Application.targetFrameRate} vsync={QualitySettings.vSyncCount} originalTargetFps={originalTargetFps} originalVsync={originalVsync} actualFrameIntervalsFixed=False simulationClockChanged=False syntheticEnvironment=True");
        }
    }
}
