/*
 * Drives a scripted in-game regression pass over a running AscentGame and reports the outcome
 * through log lines and the process exit code. Begin starts Run, which can first isolate physical
 * input devices, and Run then hands control to RunChecks. RunChecks either runs one check picked
 * by a command-line flag and quits, or runs the whole chain in a fixed order and then three full
 * expeditions. The check coroutines share the game, the global time scale, checkpoint storage and
 * the window size, so most of them restart the run and restore what they change in finally blocks.
 * Results come back through completion callbacks or through the three result fields.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using Debug = UnityEngine.Debug;

namespace Bririno.Ascent
{
    /// <summary>
    /// Keeps no game state of its own beyond three pass flags; every check acts on the AscentGame
    /// passed to Begin and on scene objects found by type.
    /// </summary>
    public sealed class RunLoopRegressionProbe : MonoBehaviour
    {
        /// <summary>
        /// Set once at the end of CheckPauseAndDefeat; RunChecks reads it only after yielding that
        /// coroutine, so it holds the finished pass's result.
        /// </summary>
        private bool interruptionChecksPassed;
        /// <summary>
        /// Written by CheckSealGuidance, which sets it at the start of each pass (false when no
        /// rendered player is available) and afterwards only ANDs failures into it, including from
        /// its local Expect and CheckPresentationTiming.
        /// </summary>
        private bool sealGuidancePassed;
        /// <summary>
        /// Reset to true at the start of CheckVaultRewards and ANDed with each scenario's result; a
        /// missing template checkpoint or a failed continue sets it false and ends the scenario
        /// loop.
        /// </summary>
        private bool vaultRewardPassed;

        /// <summary>
        /// Entry point. The coroutine runs on this component, so deactivating its GameObject or
        /// destroying it stops the pass partway.
        /// </summary>
        public void Begin(AscentGame game)
        {
            StartCoroutine(Run(game));
        }

        private IEnumerator Run(AscentGame game)
        {
            // Isolation needs both the validation scope flag and the
            // -ascentSyntheticInputIsolation argument; without both, the checks run with whatever
            // devices and focus policy are already in place.
            bool syntheticInputIsolation = DevelopmentStorageScope.RunLoopValidation &&
                Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSyntheticInputIsolation") >= 0;
            if (!syntheticInputIsolation)
            {
                yield return RunChecks(game);
                yield break;
            }

            // The settings object is changed in place, so the previous background behaviour is
            // kept here and written back in finally.
            InputSettings settings = InputSystem.settings;
            InputSettings.BackgroundBehavior previousBehavior = settings.backgroundBehavior;
            List<InputDevice> disabledDevices = new List<InputDevice>();
            // One handler serves both the initial sweep and later device-change events. It
            // disables only devices reported by the native runtime that are still enabled, so
            // synthetic devices added by the checks keep working. Each device is listed once, so
            // finally re-enables exactly those, even if one reconnects and is disabled again.
            Action<InputDevice, InputDeviceChange> disableReconnectedDevice =
                delegate(InputDevice device, InputDeviceChange change)
            {
                if (!device.native || !device.enabled)
                    return;
                if (!disabledDevices.Contains(device))
                    disabledDevices.Add(device);
                InputSystem.DisableDevice(device, false);
            };
            try
            {
                // IgnoreFocus keeps devices running whatever the window focus, so synthetic input
                // still reaches the game when the test window is in the background.
                settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                // Subscribed before the sweep so a device that appears after the snapshot below is
                // still caught by the event.
                InputSystem.onDeviceChange += disableReconnectedDevice;
                // The sweep walks a snapshot of the device list taken once, reusing the same
                // handler with Added as the change kind.
                InputDevice[] existingDevices = InputSystem.devices.ToArray();
                for (int i = 0; i < existingDevices.Length; i++)
                    disableReconnectedDevice(existingDevices[i], InputDeviceChange.Added);
                // The logged count covers only the initial sweep; devices disabled later by the
                // event handler join the same list after this line.
                Debug.Log("[SyntheticInputIsolation] active=True hardwareDisabled=" +
                    disabledDevices.Count + " focused=" + Application.isFocused +
                    " productionFocusPolicyUnchanged=True");
                // Nested coroutine: Run resumes only after RunChecks and everything it yields have
                // finished, and the finally block runs once the iterator completes.
                yield return RunChecks(game);
            }
            finally
            {
                // Unsubscribed first, because re-enabling a device raises a change event and the
                // handler would otherwise disable it again at once.
                InputSystem.onDeviceChange -= disableReconnectedDevice;
                // Devices no longer added to the system are skipped; only those still present are
                // re-enabled.
                foreach (InputDevice device in disabledDevices)
                    if (device.added)
                        InputSystem.EnableDevice(device);
                settings.backgroundBehavior = previousBehavior;
                Debug.Log("[SyntheticInputIsolation] active=False settingsRestored=True");
            }
        }

        /// <summary>
        /// Checks that a synthetic gamepad button reads neutral after its device is removed and
        /// re-added while the button was held, and that it still registers a fresh press and
        /// release afterwards. It runs 2 × 3 = 6 cases: South, Start and RightShoulder, each once
        /// without and once with a prior read of wasPressedThisFrame. The combined result goes to
        /// completed.
        /// </summary>
        private IEnumerator CheckNeutralReadd(Action<bool> completed)
        {
            bool passed = true;
            int cases = 0;
            foreach (bool primePressCache in new[] { false, true })
            foreach (GamepadButton id in new[]
            {
                GamepadButton.South,
                GamepadButton.Start,
                GamepadButton.RightShoulder
            })
            {
                // A new device per case keeps the cases independent; the finally block removes it
                // even when a case stops early.
                Gamepad pad = InputSystem.AddDevice<Gamepad>();
                ButtonControl button = pad[id];
                try
                {
                    // Queued state events are processed on a later input update, so two frames
                    // pass before each read.
                    InputSystem.QueueStateEvent(pad,
                        new GamepadState().WithButton(id, true));
                    yield return null;
                    yield return null;
                    // The discarded read touches the press-tracking path, so this variant removes
                    // the device while that per-frame press state has already been read.
                    if (primePressCache)
                        _ = button.wasPressedThisFrame;
                    // held needs both the control's pressed flag and the raw value to pass the
                    // press threshold.
                    bool held = button.isPressed &&
                        button.IsValueConsideredPressed(button.ReadValue());

                    // The same Gamepad instance is removed and added back, so the ButtonControl
                    // taken above is still the handle being read.
                    InputSystem.RemoveDevice(pad);
                    yield return null;
                    InputSystem.AddDevice(pad);
                    yield return null;
                    // Read before any new report arrives and only logged, so a stale held value
                    // here does not fail the case.
                    float beforeReport = button.ReadValue();
                    // A default GamepadState has no buttons set, so this is the neutral report the
                    // re-added device must reflect.
                    InputSystem.QueueStateEvent(pad, new GamepadState());
                    yield return null;
                    yield return null;
                    float value = button.ReadValue();
                    // cachedPressed is logged only; the verdict uses the raw value through
                    // IsValueConsideredPressed.
                    bool cached = button.isPressed;
                    bool neutral = !button.IsValueConsideredPressed(value);

                    InputSystem.QueueStateEvent(pad,
                        new GamepadState().WithButton(id, true));
                    yield return null;
                    yield return null;
                    bool heldAgain = button.IsValueConsideredPressed(button.ReadValue());

                    InputSystem.QueueStateEvent(pad, new GamepadState());
                    yield return null;
                    yield return null;
                    bool released = !button.IsValueConsideredPressed(button.ReadValue());

                    // A case passes only if all four phases hold: the first press, neutral after
                    // re-add, the second press and the release.
                    bool valid = held && neutral && heldAgain && released;
                    passed &= valid;
                    cases++;
                    Debug.Log("[ControllerNeutralRaw] button=" + id +
                        " explicitlyPrimed=" + primePressCache +
                        " held=" + held +
                        " beforeReport=" + beforeReport +
                        " value=" + value +
                        " cachedPressed=" + cached +
                        " neutral=" + neutral +
                        " heldAgain=" + heldAgain +
                        " released=" + released +
                        " passed=" + valid +
                        " syntheticDevice=True");
                }
                finally
                {
                    // Removes the pad only while it is still added, for example when a case
                    // stopped between RemoveDevice and AddDevice.
                    if (pad.added)
                        InputSystem.RemoveDevice(pad);
                }
            }
            Debug.Log("[ControllerNeutralRawSummary] cases=" + cases +
                " passed=" + passed +
                " uiGateExercised=False hardwareInput=False");
            completed(passed);
        }

        /// <summary>
        /// Checks that the room transition gate follows scaled time, does not add to run time,
        /// opens only together with the next spawn, spawns one group, and is cancelled by a
        /// restart. Exactly ten Check calls are expected: fixture-ready, route-ready from each of
        /// the two ClearRoom calls and the seven named checks. A coroutine that ends early
        /// therefore reports failure even if every check it reached passed.
        /// </summary>
        private IEnumerator CheckTransitionClock(AscentGame game, Action<bool> completed)
        {
            bool passed = true;
            int cases = 0;
            // Time scale is global; it is saved here and put back in finally so later checks run
            // at the original rate.
            float originalTimeScale = Time.timeScale;
            try
            {
                game.RestartRun();
                game.SetRunSeed("531294");
                game.SelectHero(HeroRoleId.Bram);
                // The 999-second protection stays for the whole fixture; enemies are removed by
                // scripted kills, not by combat.
                game.DevelopmentSetSpawnProtection(999f);
                // The limit uses real time, which keeps counting even when the time scale is zero.
                float readyDeadline = Time.realtimeSinceStartup + 10f;
                while ((game.IsHeroIntroPlaying || game.Enemies.Count == 0) &&
                    Time.realtimeSinceStartup < readyDeadline)
                    yield return null;
                Check("fixture-ready", !game.IsHeroIntroPlaying && game.Enemies.Count > 0);
                // Clearing the room and picking route 0 and blessing 0 starts the transition whose
                // clock is examined next.
                yield return ClearRoom();
                // Captured right after the transition starts; combat time must not advance while
                // the gate is closed.
                float runSecondsBeforeExit = game.RunSeconds;
                Time.timeScale = 0.2f;
                // At scale 0.2, 1.55 real seconds are about 0.31 seconds of scaled time, so the
                // gate must still be closed with more than 0.5 seconds left.
                yield return new WaitForSecondsRealtime(1.55f);
                Check("slow-clock-keeps-gate", game.IsRoomTransitioning &&
                    game.RoomTransitionRemaining > 0.5f && game.Enemies.Count == 0);
                Check("transition-does-not-count-combat",
                    Mathf.Abs(game.RunSeconds - runSecondsBeforeExit) < 0.001f);
                // With the clock stopped, the remaining time must stay within 0.001 over a quarter
                // second of real time.
                Time.timeScale = 0f;
                float heldRemaining = game.RoomTransitionRemaining;
                yield return new WaitForSecondsRealtime(0.25f);
                Check("frozen-clock-keeps-gate", game.IsRoomTransitioning &&
                    Mathf.Abs(game.RoomTransitionRemaining - heldRemaining) < 0.001f);

                // ScreenCapture is read after rendering, so the capture waits for the end of the
                // frame; a null texture just skips the file.
                yield return new WaitForEndOfFrame();
                string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "TransitionClock");
                Directory.CreateDirectory(directory);
                Texture2D heldCapture = ScreenCapture.CaptureScreenshotAsTexture();
                if (heldCapture != null)
                {
                    File.WriteAllBytes(Path.Combine(directory,
                        "held-transition.png"), heldCapture.EncodeToPNG());
                    // The texture is destroyed after encoding so captures do not pile up in
                    // memory.
                    Destroy(heldCapture);
                }

                Time.timeScale = 1f;
                float releaseDeadline = Time.realtimeSinceStartup + 5f;
                int releaseWithoutSpawnFrames = 0;
                // Loops until the gate is open and enemies exist, or 5 real seconds pass. Any
                // frame with the gate open but no enemies is counted, since release and spawn must
                // land on the same frame.
                while ((game.IsRoomTransitioning || game.Enemies.Count == 0) &&
                    Time.realtimeSinceStartup < releaseDeadline)
                {
                    if (!game.IsRoomTransitioning && game.Enemies.Count == 0)
                        releaseWithoutSpawnFrames++;
                    yield return null;
                }
                // Also requires the status to have left the room-clear text once the new room is
                // live.
                Check("spawn-and-gate-atomic", releaseWithoutSpawnFrames == 0 &&
                    !game.IsRoomTransitioning && game.Enemies.Count > 0 &&
                    !game.ObjectiveStatus.StartsWith("ROOM CLEAR"));
                // Actors are frozen before the snapshot, and the list read 0.35 s later must hold
                // the same agents in the same order.
                FreezeActors(game);
                EnemyAgent[] initial = game.Enemies.ToArray();
                yield return new WaitForSecondsRealtime(0.35f);
                Check("spawn-once", initial.SequenceEqual(game.Enemies));

                // The second clear leaves a transition running, which the restart below must
                // cancel.
                yield return ClearRoom();
                Check("cancel-fixture-active", game.IsRoomTransitioning);
                game.RestartRun();
                // At scale 1 a leftover transition would have 1.6 real seconds to reopen the gate
                // or spawn, which the check rules out.
                yield return new WaitForSecondsRealtime(1.6f);
                Check("restart-cancels-transition", game.ChoosingHero &&
                    game.Wave == 1 && !game.IsRoomTransitioning &&
                    game.Enemies.Count == 0);
            }
            finally
            {
                // Leaves the game restarted at the original time scale once the try block ends,
                // normally or by an exception.
                game.RestartRun();
                Time.timeScale = originalTimeScale;
            }

            // The summary requires cases == 10 as well as every check passing.
            Debug.Log("[TransitionClockSummary] cases=" + cases + "/10 passed=" +
                (passed && cases == 10) +
                " seed=531294 scriptedKills=True actualCombat=False");
            completed(passed && cases == 10);

            // Each call ANDs its result into passed, counts one case and logs the transition state
            // at that moment.
            void Check(string name, bool valid)
            {
                passed &= valid;
                cases++;
                Debug.Log("[TransitionClock] case=" + name + " passed=" + valid +
                    " remaining=" + game.RoomTransitionRemaining.ToString("F3") +
                    " gate=" + game.IsRoomTransitioning +
                    " enemies=" + game.Enemies.Count +
                    " wave=" + game.Wave + " status='" + game.ObjectiveStatus + "'");
            }

            // Disables and kills every enemy with a lethal hit, forces the objective done, waits
            // up to 5 real seconds for route choice, then takes the first route and blessing. It
            // counts one case itself through route-ready, which is why the total includes two
            // extra checks. The objective controller is dereferenced directly, so it must exist in
            // the scene.
            IEnumerator ClearRoom()
            {
                // The list is copied first since it can change as enemies die.
                foreach (EnemyAgent enemy in game.Enemies.ToArray())
                    if (enemy != null)
                    {
                        enemy.enabled = false;
                        enemy.TakeDamage(100000f);
                    }
                FindFirstObjectByType<EncounterObjectiveController>().DevelopmentCompleteRunLoopObjective();
                float clearDeadline = Time.realtimeSinceStartup + 5f;
                while (!game.ChoosingRoute && Time.realtimeSinceStartup < clearDeadline)
                    yield return null;
                Check("route-ready", game.ChoosingRoute);
                game.ChooseRoute(0);
                game.ChooseBlessing(0);
            }
        }

        /// <summary>
        /// Always runs the boss durability probe, then either a single check chosen by the first
        /// matching -ascent…Only flag or the full chain, and ends the application with 0 on success
        /// or a mode-specific nonzero code. passed starts from RunLoopValidation, so outside the
        /// validation scope every path reports failure.
        /// </summary>
        private IEnumerator RunChecks(AscentGame game)
        {
            // Yields one frame before any probe runs, so the scene has completed a frame first.
            yield return null;
            bool passed = DevelopmentStorageScope.RunLoopValidation;
            // The log expects 18 durability cases, but only the returned bool feeds passed; the
            // count is reported, not checked.
            bool bossDurabilityPassed = EnemyAgent.DevelopmentProbeBossDurability(out int bossDurabilityCases);
            passed &= bossDurabilityPassed;
            Debug.Log("[BossDurabilitySummary] cases=" + bossDurabilityCases + "/18 passed=" +
                bossDurabilityPassed + " isolatedState=True liveNetwork=False");
            // Flags are tested in this order, so when several are given only the first one here
            // takes effect.
            if (HasArgument("-ascentBossDurabilityOnly"))
            {
                // Application.Quit ends a player build with this exit code (the editor ignores
                // it); yield break stops the rest of the chain.
                Application.Quit(passed ? 0 : 97);
                yield break;
            }
            if (HasArgument("-ascentCombatReinforcementsOnly"))
            {
                bool reinforcementsPassed = false;
                // Callback-style checks write their result into a local through a lambda; the
                // local is read only after the nested coroutine has finished.
                yield return CheckCombatReinforcements(game, result => reinforcementsPassed = result);
                Application.Quit(passed && reinforcementsPassed ? 0 : 96);
                yield break;
            }
            if (HasArgument("-ascentTransitionClockOnly"))
            {
                bool transitionPassed = false;
                yield return CheckTransitionClock(game, result => transitionPassed = result);
                Application.Quit(passed && transitionPassed ? 0 : 92);
                yield break;
            }
            if (HasArgument("-ascentNeutralReaddOnly"))
            {
                bool neutralPassed = false;
                yield return CheckNeutralReadd(result => neutralPassed = result);
                Application.Quit(passed && neutralPassed ? 0 : 90);
                yield break;
            }
            if (HasArgument("-ascentControllerNoticeOnly"))
            {
                bool noticesPassed = false;
                yield return CheckControllerNotices(game, result => noticesPassed = result);
                Application.Quit(passed && noticesPassed ? 0 : 89);
                yield break;
            }
            if (HasArgument("-ascentRecoveryHudOnly"))
            {
                bool recoveryPassed = false;
                yield return CheckRecoveryHud(game, result => recoveryPassed = result);
                Application.Quit(passed && recoveryPassed ? 0 : 87);
                yield break;
            }
            // Uses the field-based result; exit code 86 is also returned by the seal guidance,
            // vault reward and full-chain paths.
            if (HasArgument("-ascentInterruptionOnly"))
            {
                yield return CheckPauseAndDefeat(game);
                Debug.Log("[InterruptionRegression] passed=" + (passed && interruptionChecksPassed) +
                    " focused=" + Application.isFocused + " syntheticDevices=True");
                Application.Quit(passed && interruptionChecksPassed ? 0 : 86);
                yield break;
            }
            if (HasArgument("-ascentSealGuidanceOnly"))
            {
                yield return CheckSealGuidance(game);
                Application.Quit(passed && sealGuidancePassed ? 0 : 86);
                yield break;
            }

            // The showcase input probe runs before -ascentShowcaseInputOnly and
            // -ascentVaultRewardOnly are tested, so both of those modes include it.
            bool showcaseInputPassed = false;
            yield return FindFirstObjectByType<AscentRuntimeUi>()
                .DevelopmentProbeShowcaseInputOwner(result => showcaseInputPassed = result);
            passed &= showcaseInputPassed;
            if (HasArgument("-ascentShowcaseInputOnly"))
            {
                Application.Quit(passed ? 0 : 91);
                yield break;
            }
            yield return CheckVaultRewards(game);
            passed &= vaultRewardPassed;
            if (HasArgument("-ascentVaultRewardOnly"))
            {
                Application.Quit(passed ? 0 : 86);
                yield break;
            }
            bool transitionClockPassed = false;
            yield return CheckTransitionClock(game, result => transitionClockPassed = result);
            passed &= transitionClockPassed;
            bool combatReinforcementsPassed = false;
            yield return CheckCombatReinforcements(game, result => combatReinforcementsPassed = result);
            passed &= combatReinforcementsPassed;
            // The null-conditional with ?? false turns a missing UI object into a failed probe
            // instead of an exception.
            bool reportMenuPassed = FindFirstObjectByType<AscentRuntimeUi>()?
                .DevelopmentProbeLocalReportMenu(false) ?? false;
            passed &= reportMenuPassed;
            Debug.Log("[TesterReportMenuOptOut] passed=" + reportMenuPassed + " collectorStarted=False");
            passed &= FindFirstObjectByType<AscentRuntimeUi>()?.DevelopmentProbeSettingsSaveNotice() ?? false;
            passed &= FindFirstObjectByType<AscentRuntimeUi>()?.DevelopmentProbeDisplayConfirmation() ?? false;
            passed &= DesktopGraphicsSettings.DevelopmentProbeResolutionCatalog();
            yield return CheckSealGuidance(game);
            passed &= sealGuidancePassed;
            yield return CheckPauseAndDefeat(game);
            passed &= interruptionChecksPassed;

            // Starts a boss finisher presentation and restarts the run after 0.12 s and again
            // after 0.8 s. After another 0.75 s the player must have moved less than 0.05 units on
            // the ground plane, with no cinematic playing and no victory presentation ready.
            foreach (float cancelAt in new[] { 0.12f, 0.8f })
            {
                game.PlayBossFinisherPresentation(new Vector3(5f, 0f, 4f), EnemyArchetype.RiftWarden);
                yield return new WaitForSecondsRealtime(cancelAt);
                game.RestartRun();
                Vector3 restartPosition = game.Player.transform.position;
                yield return new WaitForSecondsRealtime(0.75f);
                Vector3 settledPosition = game.Player.transform.position;
                // Only x and z are compared, so vertical settling is not drift; e.g. (1, 0, 1) and
                // (1, 2, 1.03) give 0.03.
                float drift = Vector2.Distance(new Vector2(restartPosition.x, restartPosition.z),
                    new Vector2(settledPosition.x, settledPosition.z));
                bool cancelled = !game.IsBossCinematicPlaying && drift < 0.05f &&
                    !game.GetComponent<BossVictoryPresentation>().PresentationReady;
                passed &= cancelled;
                Debug.Log("[RunLoopCancellation] cancelAt=" + cancelAt.ToString("F2") +
                    " cancelled=" + cancelled + " cinematic=" + game.IsBossCinematicPlaying +
                    " horizontalDrift=" + drift.ToString("F3"));
            }

            // Three complete expeditions, one per hero role, each with a checkpoint
            // save-and-continue test at a stage chosen by role.
            game.RestartRun();
            int cycles = 0;
            int roomClears = 0;
            foreach (HeroRoleId role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            {
                // RunRecordBook.Clears must rise by exactly one per expedition, checked after the
                // loop.
                int clearsBefore = RunRecordBook.Clears;
                bool checkpointChecked = false;
                bool downedFixture = false;
                bool rescueChecked = false;
                int lastClearedWave = 0;
                game.SetRunSeed("531294");
                game.SelectHero(role);
                game.DevelopmentSetSpawnProtection(999f);
                // Each expedition gets 100 real seconds; a timeout leaves cleared false, which
                // ends the role loop.
                float deadline = Time.realtimeSinceStartup + 100f;
                while (!game.IsRunComplete && !game.IsRunOver && Time.realtimeSinceStartup < deadline)
                {
                    // No actions during the hero intro or a room transition; the loop retries next
                    // frame.
                    if (game.IsHeroIntroPlaying || game.IsRoomTransitioning)
                    {
                        yield return null;
                        continue;
                    }

                    // Lumi tests RoomStart, Bram RouteSelection and Nox BlessingSelection. Nox
                    // waits for wave 3 and the others for wave 2, and a route-selection checkpoint
                    // is used only once route choice is actually open.
                    ExpeditionCheckpointStage stage = role == HeroRoleId.Lumi
                        ? ExpeditionCheckpointStage.RoomStart
                        : role == HeroRoleId.Bram
                            ? ExpeditionCheckpointStage.RouteSelection
                            : ExpeditionCheckpointStage.BlessingSelection;
                    if (!checkpointChecked && game.Wave == (role == HeroRoleId.Nox ? 3 : 2) &&
                        ExpeditionCheckpoint.TryLoad(out ExpeditionCheckpointData saved) &&
                        saved.stage == (int)stage &&
                        (stage != ExpeditionCheckpointStage.RouteSelection || game.ChoosingRoute))
                    {
                        // The JSON round trip yields a separate copy, so later writes to the
                        // stored checkpoint cannot alter the snapshot being compared.
                        ExpeditionCheckpointData snapshot = JsonUtility.FromJson<ExpeditionCheckpointData>(
                            JsonUtility.ToJson(saved));
                        // Route and blessing offers are recorded before the restart clears them,
                        // so the restored choice can be compared by type and id in order.
                        ExpeditionRoomType[] routeOptions = game.RouteOptions.Select(option => option.Type).ToArray();
                        BlessingId[] blessingOffers = game.BlessingOffers.Select(offer => offer.Id).ToArray();
                        // Restarting and waiting two frames first makes the continue load into a
                        // fresh run rather than on top of the live one.
                        game.RestartRun();
                        yield return null;
                        yield return null;
                        // The contract check leaves a mutated copy stored, so the clean snapshot
                        // is stored again and the cache invalidated before continuing.
                        passed &= CheckCheckpointContract(snapshot);
                        SaveGameRepository.SetCheckpoint(snapshot);
                        ExpeditionCheckpoint.InvalidateCache();
                        bool continued = game.ContinueCheckpoint();
                        // The restore must reproduce every saved counter, floats within 0.001, the
                        // route history, each blessing's stack count with no extra blessings, two
                        // companions, and an active run. Downed timer and revive progress are
                        // compared only when the snapshot was saved with the player downed.
                        bool stateRestored = continued && game.Player.Role.Id == role &&
                            game.Wave == snapshot.wave && game.RunSeed == snapshot.seed &&
                            game.Shards == snapshot.shards &&
                            game.DefeatedEnemies == snapshot.defeatedEnemies &&
                            Mathf.Abs(game.RunSeconds - snapshot.runSeconds) < 0.001f &&
                            Mathf.Abs(game.Player.Health - snapshot.playerHealth) < 0.001f &&
                            game.Player.IsDowned == snapshot.playerDowned &&
                            (!snapshot.playerDowned ||
                                (Mathf.Abs(game.Player.DownedTimeRemaining - snapshot.playerDownedSeconds) < 0.001f &&
                                Mathf.Abs(game.Player.DownedReviveProgress - snapshot.playerReviveProgress) < 0.001f)) &&
                            game.RouteHistory.Select(room => (int)room).SequenceEqual(snapshot.route) &&
                            snapshot.blessings.All(blessing =>
                                game.Player.GetBlessingStacks((BlessingId)blessing.id) == blessing.stacks) &&
                            game.Player.BlessingStacks.Count == snapshot.blessings.Length &&
                            game.Companions.Count == 2 && !game.ChoosingHero &&
                            !game.IsRunOver && !game.IsRunComplete;
                        // The selection test depends on the stage: RoomStart needs live enemies
                        // and no choice open, RouteSelection needs an empty room and the same
                        // route types in order, BlessingSelection an empty room and the same
                        // blessing ids in order.
                        bool selectionRestored = stage == ExpeditionCheckpointStage.RoomStart
                            ? game.Enemies.Count > 0 && !game.ChoosingRoute && !game.Player.ShowUpgradeChoices
                            : stage == ExpeditionCheckpointStage.RouteSelection
                                ? game.Enemies.Count == 0 && game.ChoosingRoute &&
                                    game.RouteOptions.Select(option => option.Type).SequenceEqual(routeOptions)
                                : game.Enemies.Count == 0 && game.Player.ShowUpgradeChoices &&
                                    game.BlessingOffers.Select(offer => offer.Id).SequenceEqual(blessingOffers);
                        passed &= stateRestored && selectionRestored;
                        checkpointChecked = true;
                        Debug.Log("[RunLoopCheckpoint] role=" + role + " stage=" + stage +
                            " state=" + stateRestored + " selection=" + selectionRestored +
                            " downed=" + snapshot.playerDowned +
                            " serializedRoundTrip=True diskRead=False");
                        // Set again after the continue so the continued run keeps the long
                        // protection used by the rest of the loop.
                        game.DevelopmentSetSpawnProtection(999f);
                        // A failed continue leaves no run to drive, so this role's loop stops and
                        // its cleared result fails.
                        if (!continued)
                            break;
                        // Applying VitalWeave to a downed player must add 25 max health without
                        // reviving: health stays 0 and the downed timer keeps running.
                        if (snapshot.playerDowned)
                        {
                            float maxHealthBefore = game.Player.MaxHealth;
                            game.Player.ApplyBlessing(BlessingCatalog.Get(BlessingId.VitalWeave));
                            bool noInstantRevive = game.Player.IsDowned && game.Player.Health == 0f &&
                                game.Player.HasDownedTimer &&
                                game.Player.MaxHealth == maxHealthBefore + 25f;
                            passed &= noInstantRevive;
                            Debug.Log("[RunLoopDownedVitality] noInstantRevive=" + noInstantRevive);
                        }
                    }

                    // Drives the run one action per step: route choice first, then blessing
                    // choice, otherwise a scripted room clear.
                    if (game.ChoosingRoute)
                        game.ChooseRoute(0);
                    else if (game.Player.ShowUpgradeChoices)
                        game.ChooseBlessing(0);
                    else
                    {
                        // After a downed checkpoint has been continued, enemies are frozen and the
                        // loop waits in 0.05 s steps until the player is no longer downed. A
                        // companion must then have completed a rescue, with the downed timer and
                        // revive progress cleared; if the player stays downed, the 100 s deadline
                        // ends the loop.
                        if (downedFixture && checkpointChecked && !rescueChecked)
                        {
                            foreach (EnemyAgent enemy in game.Enemies)
                                if (enemy != null)
                                    enemy.enabled = false;
                            if (game.Player.IsDowned)
                            {
                                yield return new WaitForSecondsRealtime(0.05f);
                                continue;
                            }
                            rescueChecked = true;
                            bool revived = !game.Player.HasDownedTimer &&
                                game.Player.DownedReviveProgress == 0f &&
                                game.Companions.Any(companion =>
                                    companion != null && companion.PlayerRescuesCompleted > 0);
                            passed &= revived;
                            Debug.Log("[RunLoopCheckpointRescue] role=" + role + " revived=" + revived +
                                " healthFraction=" +
                                (game.Player.Health / game.Player.MaxHealth).ToString("F2"));
                        }
                        // Bram's wave-2 fixture: with protection briefly at 0, a lethal hit downs
                        // the player, then protection returns and a 0.6 revive channel starts.
                        // downedFixture is true only if the player is downed while the run is
                        // still going, so the route-selection checkpoint later in this wave can
                        // exercise the downed restore path.
                        if (role == HeroRoleId.Bram && game.Wave == 2 && !downedFixture)
                        {
                            FreezeActors(game);
                            game.DevelopmentSetSpawnProtection(0f);
                            game.Player.TakeDamage(100000f);
                            game.DevelopmentSetSpawnProtection(999f);
                            game.Player.ChannelDownedRevive(0.6f);
                            downedFixture = game.Player.IsDowned && !game.IsRunOver;
                            Debug.Log("[RunLoopDownedCheckpoint] fixture=" + downedFixture +
                                " survivingCompanions=" + game.Companions.Count(companion =>
                                    companion != null && !companion.IsDowned));
                        }
                        // Disables then kills each enemy; the copied array shields the loop from
                        // list changes.
                        foreach (EnemyAgent enemy in game.Enemies.ToArray())
                            if (enemy != null)
                            {
                                enemy.enabled = false;
                                enemy.TakeDamage(100000f);
                            }
                        // Unlike ClearRoom, this call tolerates a missing controller through ?.
                        FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentCompleteRunLoopObjective();
                        // Counted once per wave when the room is empty. Wave 5 must read
                        // EXPEDITION CLEAR and earlier waves ROOM CLEAR, with no HOSTILES text.
                        // Three five-wave runs allow up to 15 counted clears, and at least 12 are
                        // required.
                        if (game.Enemies.Count == 0 && game.Wave != lastClearedWave)
                        {
                            lastClearedWave = game.Wave;
                            roomClears++;
                            bool clearStatus = game.ObjectiveStatus.StartsWith(
                                    game.Wave == 5 ? "EXPEDITION CLEAR" : "ROOM CLEAR") &&
                                !game.ObjectiveStatus.Contains("HOSTILES");
                            passed &= clearStatus;
                            Debug.Log("[RoomClearStatus] role=" + role + " wave=" + game.Wave +
                                " status=" + game.ObjectiveStatus + " passed=" + clearStatus);
                        }
                    }
                    // The 0.05 s real-time pace leaves time between actions for transitions and
                    // spawns to run.
                    yield return new WaitForSecondsRealtime(0.05f);
                }

                // A cleared expedition ends on wave 5 with five rooms in its route history, at
                // least one blessing, the chosen role and exactly one more recorded clear.
                bool cleared = game.IsRunComplete && !game.IsRunOver && game.Wave == 5 &&
                    game.RouteHistory.Count == 5 && game.Player.Role.Id == role &&
                    game.Player.BlessingStacks.Count > 0 &&
                    RunRecordBook.Clears == clearsBefore + 1;
                if (cleared)
                    cycles++;
                // Two frames after the restart, every run-scoped counter, timer, list, choice and
                // projectile must be back to empty; the route history is expected to hold one
                // entry.
                game.RestartRun();
                yield return null;
                yield return null;
                bool reset = game.ChoosingHero && game.Wave == 1 && game.RouteHistory.Count == 1 &&
                    game.Enemies.Count == 0 && game.Companions.Count == 0 &&
                    game.BlessingOffers.Length == 0 && game.RouteOptions.Length == 0 &&
                    game.Player.BlessingStacks.Count == 0 && !game.Player.ShowUpgradeChoices &&
                    game.Shards == 0 && game.DefeatedEnemies == 0 && game.RunSeconds == 0f &&
                    !game.HasCheckpoint && !game.IsRunComplete && !game.IsRunOver &&
                    !game.IsBossCinematicPlaying && game.BossArrivalRemaining == 0f &&
                    game.WaveStartRemaining == 0f && game.SpecialistPurificationRemaining == 0f &&
                    game.SpecialistPhaseRemaining == 0f &&
                    FindObjectsByType<RuneProjectile>(FindObjectsSortMode.None).Length == 0 &&
                    FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None).Length == 0;
                BossVictoryPresentation victory = game.GetComponent<BossVictoryPresentation>();
                // A missing BossVictoryPresentation component counts as reset.
                reset &= victory == null || !victory.PresentationReady;
                // A role passes only if it cleared, reset, tested its checkpoint and, when the
                // downed fixture ran, completed the rescue.
                passed &= cleared && reset && checkpointChecked && (!downedFixture || rescueChecked);
                Debug.Log("[RunLoopCycle] role=" + role + " cleared=" + cleared + " reset=" + reset +
                    " records=" + RunRecordBook.Clears + " victoryRootRetained=" +
                    (victory != null && victory.PresentationReady));
                // Stops at the first role that fails to clear, so cycles counts consecutive
                // successes starting from Lumi.
                if (!cleared)
                    break;
            }
            // All three roles must clear, and at least 12 room clears must have been counted.
            passed &= cycles == 3;
            passed &= roomClears >= 12;
            Debug.Log("[RunLoopRegression] cycles=" + cycles + "/3 passed=" + passed +
                " scriptedKillsAndObjectives=True persistence=InMemory actualCombatVerified=False graphics=" +
                SystemInfo.graphicsDeviceType);
            Application.Quit(passed ? 0 : 86);

            // Reads the command line on each call; names must match an argument exactly, including
            // case.
            bool HasArgument(string name)
            {
                return Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0;
            }
        }

        /// <summary>
        /// Checks the combat room's follow-up group: a six-enemy first group, a warning that pause
        /// holds, exactly one four-enemy follow-up, a single clear reward, restores from room-start
        /// and route-selection checkpoints, cancellation by restart, and that a network replica
        /// cannot spawn the group. Exactly twelve Check calls are expected. If the template
        /// checkpoint cannot be loaded the check reports false at once, with no summary line.
        /// </summary>
        private IEnumerator CheckCombatReinforcements(AscentGame game, Action<bool> completed)
        {
            bool passed = true;
            int cases = 0;
            // Taken from the game's own GameObject; its stage and remaining-time values are logged
            // with each case.
            EncounterObjectiveController objective = game.GetComponent<EncounterObjectiveController>();

            // Each call ANDs its result into passed, counts one case and logs the reinforcement
            // stage, remaining time, enemy count and status.
            void Check(string name, bool valid)
            {
                passed &= valid;
                cases++;
                Debug.Log("[CombatReinforcements] case=" + name +
                    " passed=" + valid +
                    " stage=" + objective.DevelopmentCombatReinforcementStage +
                    " remaining=" + objective.DevelopmentCombatReinforcementRemaining
                        .ToString("F3") +
                    " enemies=" + game.Enemies.Count +
                    " status='" + game.ObjectiveStatus + "'");
            }

            void ClearGroup()
            {
                foreach (EnemyAgent enemy in game.Enemies.ToArray())
                    if (enemy != null)
                    {
                        enemy.enabled = false;
                        enemy.TakeDamage(100000f);
                    }
            }

            // Restarts, stores a fresh JSON copy of data as the checkpoint, invalidates the cache
            // and continues. Storing a copy leaves the caller's snapshot untouched, so it can be
            // restored several times. Actors are then frozen and the player disabled, so only
            // scripted kills change the room.
            bool RestoreCombat(ExpeditionCheckpointData data)
            {
                game.RestartRun();
                SaveGameRepository.SetCheckpoint(JsonUtility.FromJson<ExpeditionCheckpointData>(
                    JsonUtility.ToJson(data)));
                ExpeditionCheckpoint.InvalidateCache();
                bool restored = game.ContinueCheckpoint();
                game.DevelopmentSetSpawnProtection(999f);
                FreezeActors(game);
                game.Player.enabled = false;
                return restored;
            }

            // Saved before RestoreCombat disables the player and written back in finally.
            bool playerWasEnabled = game.Player.enabled;
            try
            {
                game.RestartRun();
                game.SetDifficulty(ExpeditionDifficultyId.Standard);
                game.SetRunSeed("740002");
                game.SelectHero(HeroRoleId.Lumi);
                // Selecting a hero is expected to have saved a checkpoint; without one the check
                // fails at once, and the finally block still returns to the lobby.
                if (!ExpeditionCheckpoint.TryLoad(out ExpeditionCheckpointData source))
                {
                    completed(false);
                    yield break;
                }
                ExpeditionCheckpointData snapshot = JsonUtility.FromJson<ExpeditionCheckpointData>(
                    JsonUtility.ToJson(source));
                // The copy is rewritten to wave 2, room 0 with a two-entry route of zeros and used
                // as the room-start fixture for every later RestoreCombat(snapshot).
                snapshot.wave = 2;
                snapshot.room = 0;
                snapshot.route = new int[2];
                Check("room-start-restore", RestoreCombat(snapshot) && game.Enemies.Count == 6 &&
                    objective.DevelopmentCombatReinforcementStage == 1 && !objective.IsComplete);

                float deadline = Time.realtimeSinceStartup + 10f;
                while ((game.IsHeroIntroPlaying || game.IsRoomTransitioning) &&
                    Time.realtimeSinceStartup < deadline)
                    yield return null;
                int shardsAfterInitial = game.Shards;
                // Shard value of the visible group: 12 per elite and 5 otherwise; e.g. one elite
                // and five others give 12 + 25 = 37.
                int initialShardReward = game.Enemies.Sum(enemy => enemy.IsElite ? 12 : 5);
                ClearGroup();
                yield return null;
                // Clearing the first group must hold the room: no route choice, stage 2, the
                // group's shards credited, and the saved checkpoint still at RoomStart.
                Check("initial-clear-held", !game.ChoosingRoute && !objective.IsComplete &&
                    objective.DevelopmentCombatReinforcementStage == 2 &&
                    game.Shards == shardsAfterInitial + initialShardReward &&
                    ExpeditionCheckpoint.TryLoad(out ExpeditionCheckpointData rewardSnapshot) &&
                    rewardSnapshot.stage == (int)ExpeditionCheckpointStage.RoomStart);

                yield return new WaitForEndOfFrame();
                AscentWorldUi world = FindFirstObjectByType<AscentWorldUi>();
                Check("warning-layout", world.DevelopmentEncounterTextFits(out _) &&
                    world.DevelopmentPresentedObjectiveSource == game.ObjectiveStatus);
                string directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                    "CombatReinforcements");
                Directory.CreateDirectory(directory);
                Texture2D warningCapture = ScreenCapture.CaptureScreenshotAsTexture();
                if (warningCapture != null)
                {
                    File.WriteAllBytes(Path.Combine(directory, "warning.png"),
                        warningCapture.EncodeToPNG());
                    Destroy(warningCapture);
                }
                // While paused for 2.2 real seconds, the warning countdown must not move by 0.001
                // or more and no enemies may appear.
                game.TogglePause();
                float warningRemaining = objective.DevelopmentCombatReinforcementRemaining;
                yield return new WaitForSecondsRealtime(2.2f);
                Check("pause-holds-warning", game.IsPaused && game.Enemies.Count == 0 &&
                    Mathf.Abs(warningRemaining -
                        objective.DevelopmentCombatReinforcementRemaining) < 0.001f);
                game.TogglePause();

                float spawnDeadline = Time.realtimeSinceStartup + 4f;
                // Waits up to 4 real seconds after resuming for stage 3.
                while (objective.DevelopmentCombatReinforcementStage !=
                    3 && Time.realtimeSinceStartup < spawnDeadline)
                    yield return null;
                FreezeActors(game);
                // The follow-up must be exactly four enemies with one RuneCaster among them, and
                // the objective complete without opening route choice.
                Check("one-followup-group", game.Enemies.Count == 4 && objective.IsComplete &&
                    game.Enemies.Count(enemy => enemy.Archetype ==
                        EnemyArchetype.RuneCaster) == 1 && !game.ChoosingRoute);
                EnemyAgent[] followUp = game.Enemies.ToArray();
                yield return new WaitForSecondsRealtime(2.2f);
                Check("no-duplicate-group", followUp.SequenceEqual(game.Enemies));
                ClearGroup();
                // Read after the follow-up kills and before NotifyObjectiveCompleted, so the
                // notify must add nothing. The total must equal the post-first-group figure plus
                // 20 plus the room's CompletionShards; e.g. 100 after the first group with 15
                // completion shards requires 135.
                int shardsBeforeClear = game.Shards;
                game.NotifyObjectiveCompleted();
                bool rewardCheckpointSaved =
                    ExpeditionCheckpoint.TryLoad(out ExpeditionCheckpointData clearSnapshot) &&
                    clearSnapshot.stage == (int)ExpeditionCheckpointStage.RouteSelection;
                Check("clear-reward-once", rewardCheckpointSaved &&
                    game.ObjectiveStatus.StartsWith("ROOM CLEAR") &&
                    game.Shards == shardsBeforeClear &&
                    shardsBeforeClear == shardsAfterInitial + initialShardReward + 20 +
                        game.CurrentRoom.CompletionShards);
                // Restoring the route-selection checkpoint must reopen route choice; 2.2 s later
                // there must be no enemies and no shard change.
                Check("route-restore", rewardCheckpointSaved &&
                    RestoreCombat(clearSnapshot) &&
                    game.ChoosingRoute);
                yield return new WaitForSecondsRealtime(2.2f);
                Check("route-no-respawn", game.Enemies.Count == 0 &&
                    game.Shards == shardsBeforeClear);
                // Restoring the room-start snapshot again must bring back the six-enemy first
                // group at stage 1, so earlier restores left the snapshot intact.
                Check("fresh-room-restores-initial-group", RestoreCombat(snapshot) &&
                    game.Enemies.Count == 6 &&
                    objective.DevelopmentCombatReinforcementStage == 1);
                ClearGroup();
                yield return null;

                // Restart during the room: 2.2 s later hero selection must be open, no enemies
                // present and the reinforcement stage back to 0.
                game.RestartRun();
                yield return new WaitForSecondsRealtime(2.2f);
                Check("restart-cancels-warning", game.ChoosingHero && game.Enemies.Count == 0 &&
                    objective.DevelopmentCombatReinforcementStage == 0);

                RestoreCombat(snapshot);
                ClearGroup();
                // In replica mode SpawnCombatReinforcements must not spawn: after 2.2 s there are
                // no enemies and the stage stays at 1 from BeginRoom.
                game.EnterNetworkExpeditionReplica();
                objective.BeginRoom(ExpeditionRoomType.Combat, 2, 0);
                game.SpawnCombatReinforcements();
                yield return new WaitForSecondsRealtime(2.2f);
                Check("replica-cannot-spawn", game.Enemies.Count == 0 &&
                    objective.DevelopmentCombatReinforcementStage == 1);
            }
            finally
            {
                // Returns the game to the local lobby and restores the player's enabled state once
                // the try block ends, normally or by an exception.
                game.ReturnToLocalLobby("Regression complete");
                game.Player.enabled = playerWasEnabled;
            }

            // The summary requires cases == 12 as well as every check passing.
            Debug.Log("[CombatReinforcementsSummary] cases=" + cases + "/12 passed=" +
                (passed && cases == 12) + " scriptedKills=True serializedInMemoryRestore=True liveNetwork=False");
            completed(passed && cases == 12);
        }

        /// <summary>
        /// Runs a treasure room three ways with live objective timers and scripted positions and
        /// kills: scenario 0 kills the enemies before sealing, scenario 1 seals while enemies live,
        /// scenario 2 waits for the time bonus to expire first. Each scenario checks pause
        /// handling, the bonus, the status text, a single award, and that the cleared checkpoint
        /// saves and restores the same shard total.
        /// </summary>
        private IEnumerator CheckVaultRewards(AscentGame game)
        {
            vaultRewardPassed = true;
            // Screenshots need the capture flag and a real graphics device; the GUID in N format
            // gives each pass its own folder.
            bool capture = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentVaultRewardCapture") >= 0 &&
                SystemInfo.graphicsDeviceType !=
                    UnityEngine.Rendering.GraphicsDeviceType.Null;
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                "VaultRewardCaptures", Guid.NewGuid().ToString("N"));

            void ClearGroup()
            {
                foreach (EnemyAgent enemy in game.Enemies.ToArray())
                    if (enemy != null)
                    {
                        enemy.enabled = false;
                        enemy.TakeDamage(100000f);
                    }
            }

            for (int scenario = 0; scenario < 3; scenario++)
            {
                game.RestartRun();
                game.SelectHero(HeroRoleId.Lumi);
                // Selecting a hero supplies the checkpoint used as a template; a missing one fails
                // the check and ends the loop.
                if (!ExpeditionCheckpoint.TryLoad(out ExpeditionCheckpointData source))
                {
                    vaultRewardPassed = false;
                    break;
                }
                ExpeditionCheckpointData vault = JsonUtility.FromJson<ExpeditionCheckpointData>(
                    JsonUtility.ToJson(source));
                // The copy is rewritten to wave 2, room 3 with route {0, 3} before being stored;
                // BeginRoom below then starts the Treasure objective explicitly.
                vault.wave = 2;
                vault.room = 3;
                vault.route = new[] { 0, 3 };
                game.RestartRun();
                SaveGameRepository.SetCheckpoint(vault);
                ExpeditionCheckpoint.InvalidateCache();
                if (!game.ContinueCheckpoint())
                {
                    vaultRewardPassed = false;
                    break;
                }
                game.DevelopmentSetSpawnProtection(999f);
                FreezeActors(game);
                EncounterObjectiveController objective = FindFirstObjectByType<EncounterObjectiveController>();
                // The player's enabled state is put back per scenario in finally, followed by a
                // restart.
                bool playerWasEnabled = game.Player.enabled;
                try
                {
                    // The player is disabled and moved by script only; player and companions start
                    // at (0, 1, 0) when the treasure room begins.
                    game.Player.enabled = false;
                    game.Player.transform.position = Vector3.up;
                    foreach (CoopCompanion companion in game.Companions)
                        if (companion != null)
                            companion.transform.position = Vector3.up;
                    objective.BeginRoom(ExpeditionRoomType.Treasure, 2, 0);
                    yield return null;

                    string pausedStatus = objective.Status;
                    game.TogglePause();
                    yield return new WaitForSecondsRealtime(0.2f);
                    // Over 0.2 paused seconds the status text must not change and progress must
                    // still be 0.
                    bool pauseHeld = objective.Status == pausedStatus && objective.Progress == 0f;
                    game.TogglePause();
                    if (scenario == 2)
                    {
                        // Scenario 2 waits up to 24 real seconds for TIME BONUS LOST, and the
                        // objective must still be incomplete at that point.
                        float expiryDeadline = Time.realtimeSinceStartup + 24f;
                        while (!objective.Status.Contains("TIME BONUS LOST") &&
                            Time.realtimeSinceStartup < expiryDeadline)
                            yield return null;
                        pauseHeld &= objective.Status.Contains("TIME BONUS LOST") && !objective.IsComplete;
                    }

                    // Scenarios 0 and 2 kill the enemies before sealing; scenario 1 keeps them
                    // alive until after the seals and the first capture.
                    if (scenario != 1)
                        ClearGroup();
                    // Read after any scripted kills, so in scenarios 0 and 2 the kill rewards fall
                    // outside the differences compared below.
                    int shardsBefore = game.Shards;
                    for (int index = 0; index < 3; index++)
                    {
                        // Stands the player one unit above each seal in turn and waits up to 3
                        // real seconds for it to complete; a seal that never completes shows up in
                        // the later status and reward checks.
                        game.Player.transform.position = objective.DevelopmentSealPosition(index) +
                            Vector3.up;
                        float sealDeadline = Time.realtimeSinceStartup + 3f;
                        while (!objective.DevelopmentSealComplete(index) &&
                            Time.realtimeSinceStartup < sealDeadline)
                            yield return null;
                    }
                    // The bonus is 20 scaled by the difficulty reward multiplier, rounded, and at
                    // least 1; scenario 2 expects 0. E.g. multiplier 1.5 gives 30, while 0.01
                    // gives round(0.2) = 0, raised to 1.
                    int expectedBonus = scenario != 2
                        ? Mathf.Max(1, Mathf.RoundToInt(20f * game.Difficulty.RewardMultiplier))
                        : 0;
                    // Only scenario 1 checks the bonus here: with enemies alive, the seals alone
                    // must have paid exactly expectedBonus and the status must ask to clear
                    // hostiles.
                    bool bonusAwarded = scenario != 1 || game.Shards - shardsBefore == expectedBonus;
                    if (scenario == 1)
                        bonusAwarded &= objective.Status.Contains("CLEAR HOSTILES");
                    if (capture)
                    {
                        yield return new WaitForEndOfFrame();
                        bonusAwarded &= FindFirstObjectByType<AscentWorldUi>().DevelopmentEncounterTextFits(out _);
                        Directory.CreateDirectory(directory);
                        string path = Path.Combine(directory, "vault-" + scenario + ".png");
                        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                        try { File.WriteAllBytes(path, texture.EncodeToPNG()); }
                        finally { Destroy(texture); }
                        Debug.Log("[VaultRewardCapture] scenario=" + scenario + " path=" + path);
                    }

                    if (scenario == 1)
                        ClearGroup();
                    int shardsAfterClear = game.Shards;
                    yield return new WaitForSecondsRealtime(0.2f);
                    // Neither a further 0.2 s nor the later NotifyObjectiveCompleted may change
                    // shards from the post-clear value.
                    bool singleAward = game.Shards == shardsAfterClear;
                    bool clearStatus = objective.Status.StartsWith("ROOM CLEAR") &&
                        objective.Status.Contains("PREPARING NEXT ROUTE") &&
                        !objective.Status.Contains("HOSTILES");
                    if (capture)
                    {
                        yield return new WaitForEndOfFrame();
                        clearStatus &= FindFirstObjectByType<AscentWorldUi>().DevelopmentEncounterTextFits(out _);
                        string clearedPath = Path.Combine(directory, "vault-cleared-" + scenario + ".png");
                        Texture2D clearedTexture = ScreenCapture.CaptureScreenshotAsTexture();
                        try { File.WriteAllBytes(clearedPath, clearedTexture.EncodeToPNG()); }
                        finally { Destroy(clearedTexture); }
                        Debug.Log("[RoomClearCapture] scenario=" + scenario + " status=" +
                            objective.Status + " path=" + clearedPath);
                    }

                    game.NotifyObjectiveCompleted();
                    singleAward &= game.Shards == shardsAfterClear;
                    bool saved = ExpeditionCheckpoint.TryLoad(out ExpeditionCheckpointData cleared) &&
                        cleared.stage == (int)ExpeditionCheckpointStage.RouteSelection;
                    int savedShards = saved ? cleared.shards : -1;
                    // Completion reward is CompletionShards scaled by the multiplier, rounded, and
                    // at least 0. In scenarios 0 and 2 the gain since shardsBefore must equal it
                    // plus expectedBonus; e.g. 20 completion shards at multiplier 1.5 give 30 + 30
                    // = 60 in scenario 0.
                    int completionShards = Mathf.Max(0, Mathf.RoundToInt(
                        game.CurrentRoom.CompletionShards * game.Difficulty.RewardMultiplier));
                    bool rewardMatches = scenario != 1
                        ? shardsAfterClear - shardsBefore == completionShards + expectedBonus
                        : bonusAwarded;
                    bool complete = objective.IsComplete;
                    // The status must read BONUS EARNED in scenarios 0 and 1 and NO TIME BONUS in
                    // scenario 2.
                    bool bonusStatus = objective.Status.Contains(
                        scenario != 2 ? "BONUS EARNED" : "NO TIME BONUS");
                    int restoredShards = -1;
                    // The saved route-selection checkpoint is continued in a fresh run; its stored
                    // shards and the shards after the continue must both equal the live total
                    // after the clear. -1 marks a missing save or failed continue and fails the
                    // case.
                    if (saved)
                    {
                        ExpeditionCheckpointData restore = JsonUtility.FromJson<ExpeditionCheckpointData>(
                            JsonUtility.ToJson(cleared));
                        game.RestartRun();
                        SaveGameRepository.SetCheckpoint(restore);
                        ExpeditionCheckpoint.InvalidateCache();
                        if (game.ContinueCheckpoint())
                            restoredShards = game.Shards;
                    }
                    bool casePassed = pauseHeld && bonusAwarded && rewardMatches && bonusStatus &&
                        clearStatus && complete && singleAward &&
                        savedShards == shardsAfterClear && restoredShards == shardsAfterClear;
                    vaultRewardPassed &= casePassed;
                    Debug.Log("[VaultRewardCase] scenario=" + scenario +
                        " enemiesFirst=" + (scenario != 1) +
                        " expired=" + (scenario == 2) +
                        " earned=" + shardsAfterClear +
                        " saved=" + savedShards +
                        " restored=" + restoredShards +
                        " expectedBonus=" + expectedBonus +
                        " pause=" + pauseHeld +
                        " reward=" + rewardMatches +
                        " singleAward=" + singleAward +
                        " passed=" + casePassed);
                }
                finally
                {
                    game.Player.enabled = playerWasEnabled;
                    game.RestartRun();
                }
            }
            Debug.Log("[VaultRewardRegression] cases=3 passed=" + vaultRewardPassed +
                " actualTimers=True scriptedPositionsAndKills=True storage=InMemory serializedRestore=True");
        }

        /// <summary>
        /// Captures the connection notices at 1280×720 and 1920×1080 windowed. The UI probe calls
        /// back once per scenario, and each call saves a screenshot named by size and scenario. The
        /// check requires the requested window size to take effect, every probe result to pass and
        /// exactly 18 callbacks over both sizes.
        /// </summary>
        private IEnumerator CheckControllerNotices(AscentGame game, Action<bool> completed)
        {
            game.RestartRun();
            game.SelectHero(HeroRoleId.Bram);
            FreezeActors(game);
            // The same 2.6 real-second settle after hero selection is used by the other fixtures
            // in this class.
            yield return new WaitForSecondsRealtime(2.6f);
            AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "ControllerNoticeCaptures");
            Directory.CreateDirectory(directory);
            bool passed = true;
            int samples = 0;
            foreach (Vector2Int size in new[] { new Vector2Int(1280, 720), new Vector2Int(1920, 1080) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                // The size is compared only after 1.5 real seconds, since a resolution change is
                // applied on later frames.
                yield return new WaitForSecondsRealtime(1.5f);
                passed &= Screen.width == size.x && Screen.height == size.y;
                yield return ui.DevelopmentCaptureConnectionNotices(scenario =>
                {
                    Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                    try
                    {
                        File.WriteAllBytes(Path.Combine(directory,
                            size.x + "x" + size.y + "-" + scenario + ".png"), texture.EncodeToPNG());
                    }
                    finally { Destroy(texture); }
                    samples++;
                }, result => passed &= result);
            }
            Debug.Log("[ControllerNoticeRegression] samples=" + samples + "/18 passed=" + passed +
                " presentationFixture=True");
            completed(passed && samples == 18);
        }

        /// <summary>
        /// Steps a session through every recovery transition stage at two window sizes, checking
        /// the HUD on the first rendered frame and again after 0.3 s and capturing screenshots; 2
        /// sizes × 7 stages × 2 samples give the 28 logged. At Complete it also checks that an
        /// attack queued just before is not replayed and that fresh move and attack input works. A
        /// lifecycle pass and CheckRecoveryNoticeStack follow, and completed receives the combined
        /// result.
        /// </summary>
        private IEnumerator CheckRecoveryHud(AscentGame game, Action<bool> completed)
        {
            game.RestartRun();
            game.SelectHero(HeroRoleId.Bram);
            FreezeActors(game);
            yield return new WaitForSecondsRealtime(2.6f);
            AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
            AscentWorldUi world = FindFirstObjectByType<AscentWorldUi>();
            NetworkSessionLauncher session = NetworkSessionLauncher.Active;
            // Needs an existing session that is not running, since the stages are set directly on
            // it rather than arriving over the network.
            if (session == null || session.IsRunning)
            {
                completed(false);
                yield break;
            }
            game.Player.transform.position = Vector3.zero;
            CoopCompanion companion = game.Companions[0];
            companion.RestoreCheckpoint(0f, true);
            companion.transform.position = Vector3.forward * 1.2f;
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "RecoveryHudCaptures");
            Directory.CreateDirectory(directory);
            bool passed = true;
            int samples = 0;
            // Fixed stage order, repeated at each window size.
            HostRecoveryTransitionStage[] stages =
            {
                HostRecoveryTransitionStage.Synchronizing,
                HostRecoveryTransitionStage.WaitingForHost,
                HostRecoveryTransitionStage.BecomingHost,
                HostRecoveryTransitionStage.Reconnecting,
                HostRecoveryTransitionStage.Restoring,
                HostRecoveryTransitionStage.Complete,
                HostRecoveryTransitionStage.Failed
            };
            foreach (Vector2Int size in new[] { new Vector2Int(1280, 720), new Vector2Int(1920, 1080) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(1.5f);
                bool exactSize = Screen.width == size.x && Screen.height == size.y;
                foreach (HostRecoveryTransitionStage stage in stages)
                {
                    session.DevelopmentSetRecoveryInputStage(stage);
                    Vector3 before = game.Player.transform.position;
                    int attacksBefore = game.Player.AttacksUsed;
                    // An attack is queued just before Complete; noReplay below requires it to be
                    // dropped rather than used once input unlocks.
                    if (stage == HostRecoveryTransitionStage.Complete)
                        game.Player.QueueVirtualAttack();
                    yield return new WaitForEndOfFrame();
                    bool layout = ui.DevelopmentRecoveryLayoutReady(out string detail, false);
                    layout &= ui.DevelopmentRecoveryPresentationMatches(stage,
                        session.RecoveryTransitionSequence, out _);
                    // While input is locked, the combat world, mobile revive control and revive
                    // marker must be hidden; otherwise the combat world must be visible.
                    bool lockPresentation = session.IsRecoveryInputLocked
                        ? !world.DevelopmentCombatWorldVisible && !ui.DevelopmentMobileReviveVisible &&
                            !game.Player.ReviveSelectionMarkerVisible
                        : world.DevelopmentCombatWorldVisible;
                    // Only the Complete stage needs the complete message, compact layout and
                    // progress mesh to agree; other stages pass this term.
                    bool completeConsistent = stage != HostRecoveryTransitionStage.Complete ||
                        ui.RecoveryCompleteMessageConsistent && ui.DevelopmentRecoveryCompactReady &&
                        ui.DevelopmentRecoveryProgressMeshMatches(out _);
                    bool firstFrame = layout && lockPresentation && completeConsistent && exactSize;
                    passed &= firstFrame;
                    samples++;
                    Debug.Log("[RecoveryHudFirstFrame] stage=" + stage +
                        " size=" + Screen.width + "x" + Screen.height +
                        " exactSize=" + exactSize + " " + detail +
                        " lockPresentation=" + lockPresentation +
                        " completeConsistent=" + completeConsistent +
                        " passed=" + firstFrame + " stageFixture=True");
                    if (stage == HostRecoveryTransitionStage.Synchronizing)
                        Capture("first");
                    if (stage == HostRecoveryTransitionStage.Complete)
                    {
                        yield return null;
                        yield return null;
                        bool noReplay = game.Player.AttacksUsed == attacksBefore &&
                            Vector3.Distance(before, game.Player.transform.position) < 0.01f;
                        game.Player.SetVirtualMove(Vector2.right);
                        yield return new WaitForSecondsRealtime(0.25f);
                        game.Player.SetVirtualMove(Vector2.zero);
                        // 0.25 s of rightward virtual input must move the player more than 0.2
                        // units, and one new attack must register two frames after it is queued.
                        bool moved = Vector3.Distance(before, game.Player.transform.position) > 0.2f;
                        game.Player.QueueVirtualAttack();
                        yield return null;
                        yield return null;
                        bool attacked = game.Player.AttacksUsed == attacksBefore + 1;
                        bool compact = ui.DevelopmentRecoveryCompactReady &&
                            !session.IsRecoveryInputLocked && world.DevelopmentCombatWorldVisible;
                        bool controlPassed = noReplay && moved && attacked && compact;
                        passed &= controlPassed;
                        Debug.Log("[RecoveryCompleteControl] size=" + Screen.width + "x" + Screen.height +
                            " noReplay=" + noReplay + " moved=" + moved + " attacked=" + attacked +
                            " compact=" + compact + " passed=" + controlPassed + " virtualInput=True");
                    }
                    yield return new WaitForSecondsRealtime(0.3f);
                    yield return new WaitForEndOfFrame();
                    bool settled = ui.DevelopmentRecoveryLayoutReady(out detail, false);
                    settled &= ui.DevelopmentRecoveryPresentationMatches(stage,
                        session.RecoveryTransitionSequence, out _);
                    passed &= settled;
                    samples++;
                    Debug.Log("[RecoveryHudSettled] stage=" + stage + " " + detail + " passed=" + settled);
                    Capture(stage.ToString());
                }

                // Lifecycle: Complete must show the compact HUD, going back to Restoring must
                // relock it, and Complete again must expire within 1.55 s so neither the session
                // nor the UI still shows the transition.
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Complete);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool compactAfterComplete = ui.DevelopmentRecoveryCompactReady;
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Restoring);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool relocked = !ui.DevelopmentRecoveryCompactReady && !world.DevelopmentCombatWorldVisible &&
                    ui.DevelopmentRecoveryLayoutReady(out _, false);
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Complete);
                yield return new WaitForSecondsRealtime(1.55f);
                yield return new WaitForEndOfFrame();
                bool expired = !session.IsRecoveryTransitionVisible && !ui.RecoveryTransitionVisible &&
                    world.DevelopmentCombatWorldVisible;
                bool lifecyclePassed = compactAfterComplete && relocked && expired;
                passed &= lifecyclePassed;
                Debug.Log("[RecoveryCompleteLifecycle] compact=" + compactAfterComplete +
                    " relocked=" + relocked + " expired=" + expired + " passed=" + lifecyclePassed);
                // Clearing to None must hide the transition and show the combat world again before
                // the next size.
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.None);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool restored = !ui.RecoveryTransitionVisible && world.DevelopmentCombatWorldVisible;
                passed &= restored;
                Debug.Log("[RecoveryHudRestored] size=" + Screen.width + "x" + Screen.height +
                    " passed=" + restored);
            }
            Debug.Log("[RecoveryHudRegression] samples=" + samples + "/28 passed=" + passed +
                " stageFixture=True actualNetwork=False");
            // The notice-stack result is ANDed into passed; its eight cases are counted in its own
            // summary, not in the 28 samples.
            yield return CheckRecoveryNoticeStack(game, result => passed &= result);
            completed(passed);

            // Names files by the actual screen size, whereas the per-size loops elsewhere use the
            // requested size.
            void Capture(string label)
            {
                Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    File.WriteAllBytes(Path.Combine(directory,
                        Screen.width + "x" + Screen.height + "-" + label + ".png"), texture.EncodeToPNG());
                }
                finally { Destroy(texture); }
            }
        }

        /// <summary>
        /// Checks that right after a synthetic reconnect completes during a boss fight, the notice
        /// stack, the boss attack warning, the off-screen threat indicator and player movement all
        /// work. It runs 2 sizes × 2 boss actions × on- or off-screen = 8 cases, each captured.
        /// Virtual movement, the live notice, the recovery stage and the boss's timing probe are
        /// reset in finally.
        /// </summary>
        private IEnumerator CheckRecoveryNoticeStack(AscentGame game, Action<bool> completed)
        {
            game.RestartRun();
            game.SelectHero(HeroRoleId.Bram);
            // Fails at once if the boss host-migration fixture cannot be prepared.
            if (!game.DevelopmentPrepareBossHostMigration())
            {
                completed(false);
                yield break;
            }
            FreezeActors(game);
            float deadline = Time.realtimeSinceStartup + 20f;
            while ((game.IsHeroIntroPlaying || game.IsBossPresentationPlaying || game.IsRoomTransitioning) &&
                Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return new WaitForSecondsRealtime(2.6f);
            EnemyAgent boss = game.Enemies.FirstOrDefault(enemy => enemy != null && enemy.IsBoss);
            AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
            AscentWorldUi world = FindFirstObjectByType<AscentWorldUi>();
            NetworkSessionLauncher session = NetworkSessionLauncher.Active;
            // Returns before the try block, so finally never runs with a null boss, session or UI
            // from this path.
            if (boss == null || session == null || session.IsRunning)
            {
                completed(false);
                yield break;
            }
            bool passed = true;
            int cases = 0;
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "RecoveryHudCaptures");
            try
            {
                ui.DevelopmentSetLiveConnectionNotice(true);
                foreach (Vector2Int size in new[] { new Vector2Int(1280, 720), new Vector2Int(1920, 1080) })
                {
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(1.5f);
                    foreach (NetworkEnemyAction action in new[]
                        { NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossFissure })
                    foreach (bool offscreen in new[] { false, true })
                    {
                        // On-screen places the boss 3 units forward; off-screen uses (40, 0, 12),
                        // which must project outside the margins tested below.
                        boss.transform.position = offscreen ? new Vector3(40f, 0f, 12f) : Vector3.forward * 3f;
                        boss.DevelopmentPrimeBossActionTimingProbe(action);
                        boss.enabled = false;
                        // Restoring then Complete, each followed by a frame and the end of frame,
                        // so the first checks see the first frame after the reconnect completes.
                        session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Restoring);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.Complete);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        bool first = ui.DevelopmentRecoveryNoticeStackReady(out string detail);
                        bool warning = world.BossAttackWarningActive &&
                            world.BossAttackWarningText.Contains(CombatHudText.AttackWarning(action, false));
                        // Projects a point one unit above the boss. Outside means behind the
                        // camera or within 5% of the width or 8% of the height of an edge or
                        // beyond; e.g. viewport (0.97, 0.5, 10) is outside and (0.5, 0.5, 10)
                        // inside.
                        Vector3 viewport = Camera.main.WorldToViewportPoint(boss.transform.position + Vector3.up);
                        bool projectedOutside = viewport.z <= 0f || viewport.x < 0.05f ||
                            viewport.x > 0.95f || viewport.y < 0.08f || viewport.y > 0.92f;
                        // The projection must agree with the intended placement, and an off-screen
                        // boss must show at least one edge indicator.
                        bool edge = projectedOutside == offscreen &&
                            (!offscreen || world.OffscreenThreatIndicatorsVisible > 0);
                        Vector3 before = game.Player.transform.position;
                        game.Player.SetVirtualMove(Vector2.right);
                        yield return new WaitForSecondsRealtime(0.2f);
                        game.Player.SetVirtualMove(Vector2.zero);
                        yield return new WaitForEndOfFrame();
                        bool settled = ui.DevelopmentRecoveryNoticeStackReady(out string settledDetail);
                        bool moved = Vector3.Distance(before, game.Player.transform.position) > 0.15f;
                        bool valid = first && settled && warning && edge && moved &&
                            Screen.width == size.x && Screen.height == size.y;
                        passed &= valid;
                        cases++;
                        Debug.Log("[RecoveryNoticeStack] size=" + Screen.width + "x" + Screen.height +
                            " action=" + action + " offscreen=" + offscreen +
                            " first=" + first + " " + detail +
                            " settled=" + settled + ":" + settledDetail +
                            " warning=" + warning + " edge=" + edge + " moved=" + moved +
                            " passed=" + valid +
                            " heldBossFixture=True syntheticReconnect=True actualNetwork=False");
                        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                        try
                        {
                            File.WriteAllBytes(Path.Combine(directory,
                                size.x + "x" + size.y + "-Stack-" + action + "-" + offscreen + ".png"),
                                texture.EncodeToPNG());
                        }
                        finally { Destroy(texture); }
                        // Each case ends with the stage cleared, the boss's timing probe held and
                        // 2.2 s of settling before the next one.
                        session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.None);
                        boss.DevelopmentHoldTimingProbe();
                        yield return new WaitForSecondsRealtime(2.2f);
                    }
                }
            }
            finally
            {
                // Stops virtual movement and clears the live notice, recovery stage and boss probe
                // even when a case ended the loop early.
                game.Player.SetVirtualMove(Vector2.zero);
                ui.DevelopmentSetLiveConnectionNotice(false);
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.None);
                boss.DevelopmentHoldTimingProbe();
            }
            Debug.Log("[RecoveryNoticeStackRegression] cases=" + cases + "/8 passed=" + passed);
            completed(passed);
        }

        /// <summary>
        /// Runs the input handoff probes, then checks that pause freezes the game clock, run time
        /// and position and drops input queued while paused, even when queued and unpaused in the
        /// same frame. It also checks that a dash freezes and resumes across a pause, that restart
        /// clears pause and held input, and that party defeat is recorded once. Every result is
        /// ANDed into interruptionChecksPassed at the end.
        /// </summary>
        private IEnumerator CheckPauseAndDefeat(AscentGame game)
        {
            // Only warns: without IgnoreFocus, which isolation mode sets, input may not reach an
            // unfocused game.
            if (!Application.isFocused &&
                InputSystem.settings.backgroundBehavior !=
                    InputSettings.BackgroundBehavior.IgnoreFocus)
                Debug.LogWarning("[InputProbeFocus] App is unfocused. Activate the " +
                    "game window, or explicitly use -ascentSyntheticInputIsolation for " +
                    "a hardware-isolated synthetic test; this is not physical-device verification.");
            game.RestartRun();
            game.SelectHero(HeroRoleId.Nox);
            FreezeActors(game);
            yield return new WaitForSecondsRealtime(2.6f);
            bool ready = !game.IsHeroIntroPlaying && !game.IsRoomTransitioning &&
                !game.ChoosingHero;
            bool handoffSafe = game.Player.DevelopmentProbeCombatHandoff();
            yield return null;
            bool menuHandoffSafe = false;
            yield return FindFirstObjectByType<AscentRuntimeUi>()
                .DevelopmentProbeMenuCombatHandoff(result => menuHandoffSafe = result);
            bool recoveryInputSafe = false;
            yield return game.Player.DevelopmentProbeRecoveryInput(result =>
                recoveryInputSafe = result);
            bool reviveHandoffSafe = false;
            yield return game.Player.DevelopmentProbeReviveHandoff(result =>
                reviveHandoffSafe = result);
            bool routedReviveSafe = false;
            yield return game.Player.DevelopmentProbeRoutedRevive(result =>
                routedReviveSafe = result);
            // Routed revive folds into the revive result, and the rumble, reconnect, settings and
            // two-gamepad probes fold into the handoff result.
            reviveHandoffSafe &= routedReviveSafe;
            bool rumbleOwnershipSafe = false;
            yield return PcGamepadSupport.DevelopmentProbeRumbleOwnership(result =>
                rumbleOwnershipSafe = result);
            handoffSafe &= rumbleOwnershipSafe;
            bool reconnectResumeSafe = false;
            yield return FindFirstObjectByType<AscentRuntimeUi>()
                .DevelopmentProbeReconnectResume(result => reconnectResumeSafe = result);
            handoffSafe &= reconnectResumeSafe;
            bool settingsReconnectSafe = false;
            yield return FindFirstObjectByType<AscentRuntimeUi>()
                .DevelopmentProbeSettingsReconnect(result => settingsReconnectSafe = result);
            handoffSafe &= settingsReconnectSafe;
            bool twoGamepadsSafe = false;
            yield return FindFirstObjectByType<AscentRuntimeUi>()
                .DevelopmentProbeTwoGamepadOwnership(result =>
                    twoGamepadsSafe = result);
            handoffSafe &= twoGamepadsSafe;
            // A skill queued while paused must not fire: over 0.2 real seconds the game clock, run
            // time and position stay put, and after unpausing SkillsUsed stays 0 while run time
            // advances again.
            game.TogglePause();
            Vector3 pausedPosition = game.Player.transform.position;
            float pausedTime = Time.time;
            float pausedRunSeconds = game.RunSeconds;
            game.Player.QueueVirtualSkill();
            yield return new WaitForSecondsRealtime(0.2f);
            bool frozen = game.IsPaused && Time.timeScale == 0f &&
                Mathf.Abs(Time.time - pausedTime) < 0.001f &&
                Mathf.Abs(game.RunSeconds - pausedRunSeconds) < 0.001f &&
                Vector3.Distance(pausedPosition, game.Player.transform.position) < 0.001f;
            game.TogglePause();
            yield return new WaitForSecondsRealtime(0.2f);
            bool discarded = game.Player.SkillsUsed == 0;
            bool resumed = !game.IsPaused && Time.timeScale > 0f && game.RunSeconds > pausedRunSeconds;

            // Pause, queue and unpause within one frame; the skill must still be dropped.
            game.TogglePause();
            game.Player.QueueVirtualSkill();
            game.TogglePause();
            yield return new WaitForSecondsRealtime(0.2f);
            bool sameFrameDiscarded = game.Player.SkillsUsed == 0;
            // A skill queued after play resumes must fire once and start its cooldown.
            int skillsBeforeFreshInput = game.Player.SkillsUsed;
            game.Player.QueueVirtualSkill();
            yield return new WaitForSecondsRealtime(0.2f);
            bool freshInput = game.Player.SkillsUsed == skillsBeforeFreshInput + 1 &&
                game.Player.SkillCooldownRemaining > 0f;
            yield return new WaitForSecondsRealtime(0.5f);
            // A dash started 0.05 s before pausing must keep its position and cooldown over 0.15
            // paused seconds, then end and have moved more than 0.05 units within 0.35 s after
            // resuming.
            game.Player.QueueVirtualDash();
            yield return new WaitForSecondsRealtime(0.05f);
            bool dashStarted = game.Player.IsDashing;
            game.TogglePause();
            Vector3 dashPosition = game.Player.transform.position;
            float cooldown = game.Player.DashCooldownRemaining;
            yield return new WaitForSecondsRealtime(0.15f);
            bool dashFrozen = dashStarted && game.Player.IsDashing && game.IsPaused &&
                Vector3.Distance(dashPosition, game.Player.transform.position) < 0.001f &&
                Mathf.Abs(cooldown - game.Player.DashCooldownRemaining) < 0.001f;
            game.TogglePause();
            yield return new WaitForSecondsRealtime(0.35f);
            bool dashResumed = !game.Player.IsDashing &&
                Vector3.Distance(dashPosition, game.Player.transform.position) > 0.05f;

            // Restarts while paused with a dash queued and revive held, then checks two frames
            // later that the new run is fully reset.
            game.TogglePause();
            game.Player.QueueVirtualDash();
            game.Player.SetVirtualReviveHeld(true);
            game.RestartRun();
            yield return null;
            yield return null;
            bool pauseReset = RestartedHeroReady(game);

            Debug.Log("[RunLoopPause] ready=" + ready +
                " frozen=" + frozen + " resumed=" + resumed +
                " pausedInputDiscarded=" + discarded +
                " sameFrameDiscarded=" + sameFrameDiscarded +
                " freshSkill=" + freshInput +
                " dashFrozen=" + dashFrozen + " dashResumed=" + dashResumed +
                " restart=" + pauseReset);

            // Defeat fixture: one fresh dash must register within 0.08 s, then with protection at
            // 0 every companion and the player take a lethal hit.
            game.SelectHero(HeroRoleId.Bram);
            FreezeActors(game);
            yield return new WaitForSecondsRealtime(2.6f);
            game.Player.QueueVirtualDash();
            yield return new WaitForSecondsRealtime(0.08f);
            bool freshDash = game.Player.DashesUsed == 1;
            yield return new WaitForSecondsRealtime(0.4f);
            game.DevelopmentSetSpawnProtection(0f);
            foreach (CoopCompanion companion in game.Companions)
                if (companion != null)
                    companion.TakeDamage(100000f);
            game.Player.TakeDamage(100000f);
            game.EvaluatePartyDefeat();
            // Defeat must end the run and leave no checkpoint.
            bool defeated = game.Player.IsDefeated && game.IsRunOver && !game.HasCheckpoint;
            // The save revision is read after the first defeat; a second PlayerDefeated and
            // evaluation must leave it unchanged, so the result is written once.
            long revision = SaveGameRepository.Data.revision;
            game.PlayerDefeated();
            game.EvaluatePartyDefeat();
            bool singleResult = SaveGameRepository.Data.revision == revision;
            // Attack and skill queued after defeat must not survive the restart.
            game.Player.QueueVirtualAttack();
            game.Player.QueueVirtualSkill();
            game.RestartRun();
            yield return null;
            yield return null;
            bool defeatReset = RestartedHeroReady(game);

            Debug.Log("[RunLoopDefeat] freshDash=" + freshDash +
                " defeated=" + defeated + " singleResult=" + singleResult +
                " restart=" + defeatReset);
            interruptionChecksPassed = ready && handoffSafe && menuHandoffSafe &&
                recoveryInputSafe && reviveHandoffSafe && frozen && resumed && discarded &&
                sameFrameDiscarded && freshInput && dashFrozen && dashResumed &&
                pauseReset && freshDash && defeated && singleResult && defeatReset;
        }

        /// <summary>
        /// Disables the behaviour of each live enemy and companion so they do not disturb scripted
        /// steps; destroyed entries compare equal to null and are skipped. The objects stay in the
        /// scene and in the lists.
        /// </summary>
        private static void FreezeActors(AscentGame game)
        {
            foreach (EnemyAgent enemy in game.Enemies)
                if (enemy != null)
                    enemy.enabled = false;
            foreach (CoopCompanion companion in game.Companions)
                if (companion != null)
                    companion.enabled = false;
        }

        /// <summary>
        /// True only for a fresh run on hero selection: unpaused at scale 1, no actors, no
        /// checkpoint, zero run time, and a full-health player with no downed, dash, revive or
        /// held-input state and every use counter and cooldown at zero.
        /// </summary>
        private static bool RestartedHeroReady(AscentGame game)
        {
            return game.ChoosingHero && !game.IsPaused && !game.IsRunOver && !game.IsRunComplete &&
                Time.timeScale == 1f && game.Enemies.Count == 0 && game.Companions.Count == 0 &&
                !game.HasCheckpoint && game.RunSeconds == 0f && !game.Player.IsDefeated &&
                game.Player.Health == game.Player.MaxHealth && !game.Player.HasDownedTimer &&
                game.Player.DownedReviveProgress == 0f && !game.Player.IsDashing &&
                !game.Player.IsReviving && !game.Player.ReviveHeld &&
                game.Player.AttacksUsed == 0 && game.Player.DashesUsed == 0 &&
                game.Player.SkillsUsed == 0 && game.Player.DashCooldownRemaining == 0f &&
                game.Player.SkillCooldownRemaining == 0f;
        }

        /// <summary>
        /// Tests checkpoint validation by storing mutated copies of snapshot and asserting whether
        /// TryLoad accepts each. A non-downed snapshot must load as version 1 and as version 2; a
        /// downed one must be rejected for zero, NaN or infinite downed seconds, revive progress 1,
        /// health 1, or every companion downed at zero health. The last mutated copy stays stored,
        /// so the caller stores its clean checkpoint again.
        /// </summary>
        private static bool CheckCheckpointContract(ExpeditionCheckpointData snapshot)
        {
            int cases = 0;
            bool passed = true;
            // Each call copies snapshot through JSON so mutations never reach the caller's object,
            // and invalidates the cache so TryLoad reads the newly stored value.
            bool LoadsAs(Action<ExpeditionCheckpointData> mutate, bool expected)
            {
                ExpeditionCheckpointData data = JsonUtility.FromJson<ExpeditionCheckpointData>(JsonUtility.ToJson(snapshot));
                mutate(data);
                SaveGameRepository.SetCheckpoint(data);
                ExpeditionCheckpoint.InvalidateCache();
                cases++;
                return ExpeditionCheckpoint.TryLoad(out _) == expected;
            }
            if (!snapshot.playerDowned)
            {
                passed &= LoadsAs(data => data.version = 1, true);
                passed &= LoadsAs(data => data.version = 2, true);
            }
            else
            {
                passed &= LoadsAs(data => data.playerDownedSeconds = 0f, false);
                passed &= LoadsAs(data => data.playerDownedSeconds = float.NaN, false);
                passed &= LoadsAs(data => data.playerDownedSeconds = float.PositiveInfinity, false);
                passed &= LoadsAs(data => data.playerReviveProgress = 1f, false);
                passed &= LoadsAs(data => data.playerHealth = 1f, false);
                passed &= LoadsAs(data =>
                {
                    foreach (CheckpointCompanion companion in data.companions)
                    {
                        companion.downed = true;
                        companion.healthFraction = 0f;
                    }
                }, false);
            }
            Debug.Log("[RunLoopCheckpointContract] downed=" + snapshot.playerDowned +
                " cases=" + cases + " passed=" + passed);
            return passed;
        }

        /// <summary>
        /// Walks the seal objective through ten Expect states, idle, sealing, fading, paused,
        /// sealed, next-ring, complete, vault-reset, vault-sealed and combat-reset, checking status
        /// text, progress and the rendered HUD at the end of each frame. It also samples
        /// presentation timing during the vault room. It needs a rendered player and restores the
        /// player's enabled state and restarts the run in finally.
        /// </summary>
        private IEnumerator CheckSealGuidance(AscentGame game)
        {
            // The end-of-frame HUD checks need rendering, so batch mode or a null graphics device
            // fails the check straight away.
            if (Application.isBatchMode ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                sealGuidancePassed = false;
                Debug.LogWarning("[SealGuidanceRegression] passed=False reason=RenderedPlayerRequired endOfFrameValidation=True");
                yield break;
            }
            game.RestartRun();
            game.SelectHero(HeroRoleId.Lumi);
            game.DevelopmentSetSpawnProtection(999f);
            FreezeActors(game);
            // Waits up to 8 real seconds for the hero intro; if it is still playing, the check
            // fails.
            float deadline = Time.realtimeSinceStartup + 8f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
                yield return null;
            EncounterObjectiveController objective = FindFirstObjectByType<EncounterObjectiveController>();
            sealGuidancePassed = objective != null && !game.IsHeroIntroPlaying;
            if (!sealGuidancePassed)
                yield break;
            // Holds the player's enabled state for restoration, since the player is disabled while
            // the probe positions it.
            bool collidersWereEnabled = game.Player.enabled;
            bool capture = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentSealGuidanceCapture") >= 0 &&
                SystemInfo.graphicsDeviceType !=
                    UnityEngine.Rendering.GraphicsDeviceType.Null;
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                "SealGuidanceCaptures", Guid.NewGuid().ToString("N"));
            int states = 0;
            try
            {
                game.Player.enabled = false;
                game.Player.transform.position = Vector3.up;
                foreach (CoopCompanion companion in game.Companions)
                    if (companion != null)
                        companion.transform.position = Vector3.up;
                objective.BeginRoom(ExpeditionRoomType.Combat, 1, 0);
                yield return null;
                yield return Expect("idle", () => objective.DevelopmentSealCount == 3 &&
                    objective.Progress == 0f &&
                    objective.Status.StartsWith("ENTER AN UNSEALED RING"));
                game.Player.transform.position = objective.DevelopmentSealPosition(0) +
                    Vector3.up;
                // 0.45 s on seal 0 must show progress above 0 with SEALING status.
                yield return new WaitForSecondsRealtime(0.45f);
                yield return Expect("sealing", () => objective.Progress > 0f &&
                    objective.Status.StartsWith("SEALING"));
                float progressBeforeExit = objective.Progress;
                // Leaving the ring for 0.2 s must lower progress without reaching 0, with SEAL
                // FADING status.
                game.Player.transform.position = Vector3.up;
                yield return new WaitForSecondsRealtime(0.2f);
                yield return Expect("fading", () => objective.Progress > 0f &&
                    objective.Progress < progressBeforeExit &&
                    objective.Status.StartsWith("SEAL FADING"));
                game.TogglePause();
                float pausedProgress = objective.Progress;
                string pausedStatus = objective.Status;
                yield return new WaitForSecondsRealtime(0.15f);
                yield return Expect("paused", () => objective.Progress == pausedProgress &&
                    objective.Status == pausedStatus);
                game.TogglePause();
                game.Player.transform.position = objective.DevelopmentSealPosition(0) +
                    Vector3.up;
                yield return Seal(0);
                yield return Expect("sealed", () => objective.DevelopmentSealComplete(0) &&
                    objective.Status.StartsWith("RIFT SEALED") &&
                    objective.Status.Contains("1/3 SEALED"));
                // 1.3 s after the seal message, the status must return to the ring prompt with
                // progress at one third.
                yield return new WaitForSecondsRealtime(1.3f);
                yield return Expect("next-ring", () => objective.Status.StartsWith("ENTER AN UNSEALED RING") &&
                    Mathf.Abs(objective.Progress - 1f / 3f) < 0.001f);
                for (int index = 1; index < 3; index++)
                {
                    game.Player.transform.position = objective.DevelopmentSealPosition(index) +
                        Vector3.up;
                    yield return Seal(index);
                }
                // All three seals done: progress exactly 1, the exact combined status string,
                // enemies still present and no route choice.
                yield return Expect("complete", () => objective.IsComplete &&
                    objective.Progress == 1f &&
                    objective.Status == "ALL RIFTS SEALED // CLEAR REMAINING HOSTILES" &&
                    game.Enemies.Count > 0 && !game.ChoosingRoute);
                game.Player.transform.position = Vector3.up;
                // Restarting as a treasure room must reset progress and show the SEAL 3 LOCKS
                // prompt, which must still show after one lock and mention the bonus.
                objective.BeginRoom(ExpeditionRoomType.Treasure, 1, 0);
                yield return Expect("vault-reset", () => objective.Progress == 0f &&
                    objective.Status.StartsWith("SEAL 3 LOCKS"));
                game.Player.transform.position = objective.DevelopmentSealPosition(0) +
                    Vector3.up;
                yield return Seal(0);
                yield return Expect("vault-sealed", () => objective.DevelopmentSealComplete(0) &&
                    objective.Status.StartsWith("SEAL 3 LOCKS") &&
                    objective.Status.Contains("BONUS"));
                // Sampled while the vault room is live after its first lock.
                yield return CheckPresentationTiming();
                game.Player.transform.position = Vector3.up;
                objective.BeginRoom(ExpeditionRoomType.Combat, 1, 0);
                yield return Expect("combat-reset", () => objective.Progress == 0f &&
                    !objective.DevelopmentSealComplete(0));
            }
            finally
            {
                game.Player.enabled = collidersWereEnabled;
                game.RestartRun();
            }
            Debug.Log("[SealGuidanceRegression] states=" + states +
                " passed=" + sealGuidancePassed +
                " scriptedPositions=True aiFrozen=True directProgressWrites=False");

            // Waits up to 3 real seconds for a seal; it never fails on timeout, leaving that to
            // the next Expect.
            IEnumerator Seal(int index)
            {
                float completionDeadline = Time.realtimeSinceStartup + 3f;
                while (!objective.DevelopmentSealComplete(index) &&
                    Time.realtimeSinceStartup < completionDeadline)
                    yield return null;
            }

            // Samples each frame for up to 1.5 s until there are at least 40 samples and 3 status
            // changes, checking the first-room guide before and after end of frame. Mismatches
            // before end of frame are counted and logged but tolerated; the check fails on any
            // mismatch after end of frame, fewer than 40 samples or fewer than 3 changes.
            IEnumerator CheckPresentationTiming()
            {
                AscentWorldUi objectivePresenter = FindFirstObjectByType<AscentWorldUi>();
                if (objectivePresenter == null)
                {
                    sealGuidancePassed = false;
                    yield break;
                }
                string observationStatus = objective.Status;
                int early = 0, late = 0, changes = 0, samples = 0;
                float observationDeadline = Time.realtimeSinceStartup + 1.5f;
                while ((samples < 40 || changes < 3) &&
                    Time.realtimeSinceStartup < observationDeadline)
                {
                    yield return null;
                    string current = objective.Status;
                    string presentedBefore = objectivePresenter.DevelopmentPresentedObjectiveSource;
                    bool guideBeforePresentation = objectivePresenter
                        .DevelopmentFirstRoomGuideMatches();
                    if (!guideBeforePresentation) early++;
                    // A change is counted against the status seen on the previous sample.
                    if (current != observationStatus) changes++;
                    observationStatus = current;
                    yield return new WaitForEndOfFrame();
                    bool guideAfterPresentation = objectivePresenter.DevelopmentFirstRoomGuideMatches();
                    if (!guideAfterPresentation) late++;
                    samples++;
                    if (!guideBeforePresentation || !guideAfterPresentation)
                        Debug.Log("[SealPresentationTiming] frame=" + Time.frameCount +
                            " before=" + guideBeforePresentation + " after=" +
                            guideAfterPresentation +
                            " sourceUnchanged=" + (current == objective.Status) +
                            " source='" + current + "' presentedBefore='" + presentedBefore +
                            "' presentedAfter='" +
                            objectivePresenter.DevelopmentPresentedObjectiveSource + "'");
                }
                bool passed = samples >= 40 && changes >= 3 && late == 0;
                sealGuidancePassed &= passed;
                Debug.Log("[SealPresentationTimingSummary] samples=" + samples +
                    " earlyMismatches=" + early + " lateMismatches=" + late +
                    " sourceChanges=" + changes + " passed=" + passed +
                    " productionHudRefreshForced=False");
            }

            // Counts one state, waits until the end of the next frame, then evaluates the
            // predicate together with the seal presentation and state-specific engagement checks.
            // Layout checks apply only while unpaused, so the paused state is judged by its
            // predicate and seal presentation alone. With the capture flag it also saves a
            // screenshot named after the state.
            IEnumerator Expect(string state, Func<bool> statePredicate)
            {
                states++;
                yield return null;
                yield return new WaitForEndOfFrame();
                bool valid = statePredicate();
                bool stateMatches = valid;
                bool sealPresentation = objective.DevelopmentSealPresentationMatches();
                valid &= sealPresentation;
                // Seal 0 must be engaged while sealing and disengaged in idle, fading, sealed and
                // combat-reset; other states do not check it.
                if (state == "sealing")
                    valid &= objective.DevelopmentSealEngaged(0);
                if (state == "idle" || state == "fading" || state == "sealed" ||
                    state == "combat-reset")
                    valid &= !objective.DevelopmentSealEngaged(0);
                // The percentage is the floor of progress × 100; e.g. progress 0.347 must show
                // TOTAL 34%.
                if (state == "sealing" || state == "fading")
                    valid &= objective.Status.Contains("TOTAL " +
                        Mathf.FloorToInt(objective.Progress * 100f) + "%");
                AscentWorldUi presenter = FindFirstObjectByType<AscentWorldUi>();
                // -1 stays when there is no presenter, and an overlap count of -1 also fails the
                // == 0 test.
                int clippedEdges = -1;
                bool encounterTextFits = presenter != null &&
                    presenter.DevelopmentEncounterTextFits(out clippedEdges);
                bool guideMatchesPresentation = presenter != null &&
                    presenter.DevelopmentFirstRoomGuideMatches();
                int enemyBarOverlaps = presenter != null ?
                    presenter.DevelopmentEnemyBarEncounterOverlaps() : -1;
                if (!game.IsPaused)
                    valid &= encounterTextFits && guideMatchesPresentation && enemyBarOverlaps == 0;
                sealGuidancePassed &= valid;
                Debug.Log("[SealGuidanceState] state=" + state +
                    " progress=" + objective.Progress.ToString("F3") +
                    " status=" + objective.Status +
                    " passed=" + valid + " stateMatches=" + stateMatches +
                    " sealPresentation=" + sealPresentation +
                    " clipped=" + clippedEdges + " guide=" + guideMatchesPresentation +
                    " overlaps=" + enemyBarOverlaps +
                    " renderedSource='" + presenter?.DevelopmentPresentedObjectiveSource +
                    "' endOfFrame=True");
                if (!capture)
                    yield break;
                Directory.CreateDirectory(directory);
                Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                string destination = Path.Combine(directory, state + ".png");
                try { File.WriteAllBytes(destination, texture.EncodeToPNG()); }
                finally { Destroy(texture); }
                Debug.Log("[SealGuidanceCapture] state=" + state + " path=" + destination +
                    " scriptedPositions=True aiFrozen=True");
            }
        }
    }
}
