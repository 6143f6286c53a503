/*
 * Drives live gameplay through public game APIs and checks, frame by frame, how party commands and
 * timed revives present, logging structured results, taking screenshots and calling Fail on any
 * mismatch. PartyCommandLifecycleSmoke forces a 960x540 window, starts a seeded Standard run and
 * issues Focus, then Rally and Evade, following each until it expires; a command-line flag sends
 * it to PartyCommandMarkerSteps instead, which checks one Rally's world marker. TimedRescueSmoke
 * suspends game and enemy updates, stages the companions around the player and runs the revive
 * checks inside a routed synthetic-device scope. Each top-level coroutine saves the state it
 * changes and restores it in a finally block, and quits with exit code 0 only when it is not left
 * early by yield break; all of them add to the shared checks counter and read runtimeErrors.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Order matters here: the viewport is proved first, then the run is seeded and started,
        /// combat is awaited, and only then are commands issued, so every later frame check runs on
        /// a known surface and a live fight.
        /// </summary>
        private IEnumerator PartyCommandLifecycleSmoke(AscentRuntimeUi ui, AscentGame game)
        {
            // Commands are issued into the running game, so a networked session or a run outside
            // the manual review scope is refused before anything is changed.
            if (!DevelopmentStorageScope.ManualPlayReview ||
                (NetworkSessionLauncher.Active?.IsRunning ?? false))
            {
                Fail("Party command lifecycle requires isolated offline review.");
                yield break;
            }
            // Display, language and difficulty are captured before any change so the finally block
            // can put them back on every exit path, including early failures.
            int originalWidth = Screen.width;
            int originalHeight = Screen.height;
            FullScreenMode originalMode = Screen.fullScreenMode;
            GameLanguage originalLanguage = GameLocalization.Current;
            ExpeditionDifficultyId originalDifficulty = game.DifficultyId;
            // A frame showing the selected marker counts as selected, one showing only the warning
            // counts as warning, and any other frame counts as empty; commandFrames and
            // selectedCaptured are indexed 0 for Rally and 1 for Evade.
            int selectedFrames = 0;
            int warningFrames = 0;
            int emptyFrames = 0;
            int expiries = 0;
            var commandFrames = new int[2];
            var selectedCaptured = new bool[2];
            bool warningCaptured = false;
            try
            {
                // `no-graphics` normally starts windowed at 1280x720. The
                // transient smallest-HUD contract must therefore prove its
                // actual 960x540 surface before issuing a command. Poll long
                // enough to cover one failed transition before the first
                // realtime frame.
                const FullScreenMode windowedMode = FullScreenMode.Windowed;
                // Up to three attempts, each waiting half a real second so a stopped clock cannot
                // stall the wait; the loop leaves early once size and windowed mode both match.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    Screen.SetResolution(960, 540, windowedMode);
                    yield return new WaitForSecondsRealtime(.5f);
                    Debug.Log(string.Format(
                        "[PartyCommandLifecycleSetup] attempt={0} requested=960x540 actual={1}x{2} clock={3} mode={4} commandIssued=False",
                        attempt, Screen.width, Screen.height, Time.timeScale, Screen.fullScreenMode));
                    if (Screen.width == 960 &&
                        Screen.height == 540 &&
                        Screen.fullScreenMode == windowedMode) break;
                }
                // After the attempts only width and height decide failure; a mode that still
                // differs is logged but not rejected here.
                if (Screen.width != 960 || Screen.height != 540)
                {
                    Capture("party-lifecycle-viewport-failed");
                    Fail(string.Format(
                        "Party command lifecycle viewport invalid: {0}x{1}.",
                        Screen.width, Screen.height));
                    yield break;
                }
                game.SetRunSeed("740002");
                game.SetDifficulty(ExpeditionDifficultyId.Standard);
                game.SelectHero(HeroRoleId.Lumi);
                // Waits at most 25 real seconds for intro, spawn protection and wave countdown to
                // end; on timeout it falls through and the check below reports which condition
                // held.
                float deadline = Time.realtimeSinceStartup + 25f;
                while ((game.IsHeroIntroPlaying || game.IsSpawnProtected || game.WaveStartRemaining > 0f) &&
                       Time.realtimeSinceStartup < deadline)
                    yield return null;
                var world = FindFirstObjectByType<AscentWorldUi>();
                // The first active enemy becomes the Focus target; with none active, target is
                // null and the run fails below.
                var target = game.Enemies.FirstOrDefault(enemy => enemy.IsActive);
                if (world == null || target == null || game.Player == null ||
                    game.IsHeroIntroPlaying || game.IsSpawnProtected ||
                    game.WaveStartRemaining > 0f || Time.timeScale != 1f)
                {
                    Capture("party-lifecycle-initial-failed");
                    Fail(string.Format(
                        "Party command lifecycle initial combat missing: clock={0} intro={1} protected={2} waveStart={3}.",
                        Time.timeScale, game.IsHeroIntroPlaying, game.IsSpawnProtected,
                        game.WaveStartRemaining));
                    yield break;
                }
                bool singleCommandReview = Array.IndexOf(
                    Environment.GetCommandLineArgs(),
                    "-ascentPartyCommandMarkerSmoke") >= 0;
                if (singleCommandReview)
                {
                    // Yielding the nested enumerator runs the marker review to completion; it
                    // quits the application itself, and the yield break that follows still runs
                    // the finally block.
                    yield return PartyCommandMarkerSteps(game, world);
                    yield break;
                }
                // Each issued command is expected to advance the presentation sequence by exactly
                // one, so Focus must bring it to initialSequence + 1.
                int initialSequence = game.PartyCommandPresentationSequence;
                float playerHealth = game.Player.Health;
                // Drive the public native command API. On-screen buttons test
                // UI pointer hit-testing; this smoke must not encode a synthetic
                // display point as native UI-button coverage.
                game.IssueFocusCommand(target);
                // One frame plus end of frame gives the command time to be presented before its
                // state is read.
                yield return null;
                yield return new WaitForEndOfFrame();
                if (game.PartyCommandKind != NetworkPartyCommandKind.Focus ||
                    game.PartyCommandLabel != "FOCUS FIRE" ||
                    game.PartyCommandPresentationSequence != initialSequence + 1 ||
                    game.PartyCommandRemaining <= 0f)
                {
                    Capture("party-lifecycle-focus-failed");
                    Fail("Production focus command missing.");
                    yield break;
                }
                // checks is shared across these coroutines and counts each passed assertion for
                // the summary lines.
                checks++;
                Debug.Log(string.Format(
                    "[PartyCommandLifecycle] stage=focus language={0} target={1} remaining={2:0.000} sequence={3} publicCommandApi=True syntheticInput=True",
                    GameLocalization.Code(GameLocalization.Current), target.GetInstanceID(),
                    game.PartyCommandRemaining, game.PartyCommandPresentationSequence));

                // Index 0 issues a Rally three units to the player's right; index 1 issues a
                // danger command three units ahead, which must show up as Evade.
                for (int command = 0; command < 2; command++)
                {
                    // Alternate every foreground marker so one animated frame
                    // cannot masquerade as a complete Rally/Evade lifetime.
                    if (command == 0)
                        game.IssueRallyCommand(game.Player.transform.position +
                                               Vector3.right * 3f);
                    else game.IssueDangerCommand(game.Player.transform.position +
                                                 Vector3.forward * 3f);
                    var expectedKind = command == 0
                        ? NetworkPartyCommandKind.Rally
                        : NetworkPartyCommandKind.Evade;
                    // Focus took one step, so with initialSequence 10 the Rally must read 12 and
                    // the Evade 13.
                    int expectedSequence = initialSequence + command + 2;
                    // Each command gets its own 12 real seconds to run through its whole lifetime
                    // and expire.
                    deadline = Time.realtimeSinceStartup + 12f;
                    // Remaining time may only stay level or fall between frames; the first
                    // comparison is against the value read straight after the command was issued.
                    float previousRemaining = game.PartyCommandRemaining;
                    bool previousSelected = false;
                    bool previousWarning = false;
                    string framePayload = null;

                    while (Time.realtimeSinceStartup < deadline)
                    {
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        // The world UI reports whether its command frame is ready, which marker
                        // kinds are visible, and a diagnostic payload used in logs and failures.
                        bool commandFrameReady =
                            world.DevelopmentPartyCommandFrameReady(
                                out bool selectedVisible,
                                out bool warningVisible,
                                out framePayload);
                        // The frame only counts while the run is live: normal clock, UI enabled,
                        // no network session, no end of run, route choice, upgrade picker or
                        // downed player.
                        bool runFrameReady =
                            Time.timeScale == 1f &&
                            ui.enabled &&
                            !(NetworkSessionLauncher.Active?.IsRunning ?? false) &&
                            !game.IsRunOver && !game.IsRunComplete &&
                            !game.ChoosingRoute &&
                            !game.Player.ShowUpgradeChoices &&
                            !game.Player.IsDowned;
                        bool frameValid = commandFrameReady &&
                            runFrameReady &&
                            game.PartyCommandPresentationSequence == expectedSequence &&
                            game.PartyCommandRemaining <= previousRemaining &&
                            game.PartyCommandRemaining >= 0f;
                        // While time remains the kind must be the one just issued; once it reaches
                        // zero the command must be fully cleared to None with an empty label.
                        bool lifetimeActive = game.PartyCommandRemaining > 0f;
                        if (lifetimeActive)
                            frameValid &= game.PartyCommandKind == expectedKind;
                        else frameValid &= game.PartyCommandKind ==
                                 NetworkPartyCommandKind.None &&
                             game.PartyCommandLabel == string.Empty;
                        // Selected takes precedence, so a frame showing both markers adds to
                        // selectedFrames and commandFrames only.
                        if (selectedVisible) { selectedFrames++; commandFrames[command]++; }
                        else if (warningVisible) warningFrames++;
                        else emptyFrames++;
                        // Logging is limited to invalid frames, changes in marker visibility and
                        // the expiry frame, which keeps per-frame output short.
                        if (!frameValid || selectedVisible != previousSelected ||
                            warningVisible != previousWarning ||
                            game.PartyCommandRemaining <= 0f)
                            Debug.Log(string.Format(
                                "[PartyCommandLifecycleFrame] command={0} running={1} publicCommandApi=True syntheticInput=True actualCommandIssued=True actualCommandApiFramePassed={2} {3}",
                                expectedKind, runFrameReady, frameValid, framePayload));
                        // Screenshots go to the first selected frame of each command, the first
                        // warning frame of the whole run, every invalid frame and the expiry
                        // frame.
                        if (!frameValid ||
                            (selectedVisible && !selectedCaptured[command]) ||
                            (warningVisible && !warningCaptured) ||
                            game.PartyCommandRemaining <= 0f)
                            Capture(string.Format(
                                "party-lifecycle-{0}-frame{1}-selected{2}-warning{3}",
                                expectedKind, Time.frameCount, selectedVisible,
                                warningVisible));
                        if (selectedVisible) selectedCaptured[command] = true;
                        if (warningVisible) warningCaptured = true;
                        if (!frameValid)
                        {
                            Fail("Party command lifecycle frame invalid: " + framePayload);
                            yield break;
                        }
                        checks++;
                        previousRemaining = game.PartyCommandRemaining;
                        previousSelected = selectedVisible;
                        previousWarning = warningVisible;
                        // Reaching zero remaining is the expiry this loop waits for; it is counted
                        // and ends this command's frames.
                        if (game.PartyCommandRemaining <= 0f)
                        {
                            expiries++;
                            break;
                        }
                        // Cleared so a later frame's payload never shows stale text.
                        framePayload = null;
                    }
                    // Leaving the loop by deadline with time still remaining, or never seeing a
                    // selected marker for this command, fails the lifecycle.
                    if (game.PartyCommandRemaining > 0f ||
                        commandFrames[command] == 0)
                    {
                        Fail("Party command lifetime incomplete or no selected frames: " +
                             expectedKind);
                        yield break;
                    }
                }
                // Both commands must have expired, a warning marker must have appeared at least
                // once across them, and no runtime error may have been logged.
                if (runtimeErrors != 0 || expiries != 2 || selectedFrames == 0 ||
                    warningFrames == 0)
                {
                    Fail("Party command lifecycle coverage missing.");
                    yield break;
                }
                // healthLoss is the player's health at Focus time minus current health, recording
                // combat that went on during the commands.
                Debug.Log(string.Format(
                    "[PartyCommandLifecycleSmoke] passed=True checks={0} selectedFrames={1} warningFrames={2} emptyFrames={3} expiries={4} rallyFrames={5} evadeFrames={6} healthLoss={7:0.0} language={8} runtimeErrors=0 publicCommandApi=True actualCommandIssued=True syntheticInput=True physicalInput=False online=False forcedWarnings=False scriptedKills=False invulnerability=False frozenActors=False simulationClockChanged=False textPreview=False actualPlayerPrefsModified=False",
                    checks, selectedFrames, warningFrames, emptyFrames,
                    expiries, commandFrames[0], commandFrames[1],
                    playerHealth - game.Player.Health, GameLocalization.Code(GameLocalization.Current)));
            }
            finally
            {
                // The language is reselected without persisting, and difficulty is restored only
                // when the game is back at hero selection.
                GameLocalization.Select(originalLanguage, persist: false);
                Screen.SetResolution(originalWidth, originalHeight, originalMode);
                if (game.ChoosingHero) game.SetDifficulty(originalDifficulty);
            }
            // Only reached when the try block ran to its end; every yield break above leaves
            // without quitting.
            Application.Quit(0);
        }

        /// <summary>
        /// Single-command review: one production Rally is issued and its world marker is checked on
        /// every rendered frame until the command expires. It ends the run itself; the caller's
        /// finally block still puts the display, language and difficulty back.
        /// </summary>
        private IEnumerator PartyCommandMarkerSteps(AscentGame game, AscentWorldUi world)
        {
            // The single Rally must bring the sequence to exactly initialSequence + 1; any further
            // command during review fails the frame.
            int initialSequence = game.PartyCommandPresentationSequence;
            game.IssueRallyCommand(game.Player.transform.position + Vector3.right * 3f);
            int frames = 0;
            int markerFrames = 0;
            // The Rally lasts four seconds; the deadline leaves room for a slow frame rate and for
            // the marker to be removed after expiry.
            float deadline = Time.realtimeSinceStartup + 8f;
            // Infinity means the command has not yet been seen expired; the first expired frame
            // replaces it with a real-time cutoff.
            float clearedBy = float.PositiveInfinity;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                yield return new WaitForEndOfFrame();
                TacticalWorldPing[] pings = FindCommandPings();
                bool live = game.PartyCommandRemaining > 0f;
                bool frameReady = world.DevelopmentPartyCommandFrameReady(
                    out bool selected, out bool warning, out string detail);
                // While the command lives exactly one command marker of its kind must stand, drawn
                // as ring outlines. Once it expires the marker gets one real second to go.
                bool markerReady = live
                    ? pings.Length == 1 &&
                      pings[0].DevelopmentCommandKind == NetworkPartyCommandKind.Rally &&
                      pings[0].GroundRingsAreOutlines
                    : pings.Length == 0 || Time.realtimeSinceStartup < clearedBy;
                bool valid = frameReady && markerReady &&
                    game.PartyCommandPresentationSequence == initialSequence + 1;
                frames++;
                checks++;
                // Counts live frames that showed a single marker; the kind and outline checks are
                // enforced through valid.
                if (live && pings.Length == 1) markerFrames++;
                if (!live && float.IsPositiveInfinity(clearedBy))
                    clearedBy = Time.realtimeSinceStartup + 1f;
                // Logs the first frame, each failure and the frame on which the marker has cleared
                // after expiry.
                if (frames == 1 || !valid || (!live && pings.Length == 0))
                    Debug.Log(string.Format(
                        "[PartyCommandMarkerFrame] frame={0} live={1} markers={2} selected={3} warning={4} passed={5} {6}",
                        Time.frameCount, live, pings.Length, selected, warning, valid, detail));
                if (frames == 1 || !valid)
                    Capture("party-marker-frame" + Time.frameCount + "-live" + live);
                if (!valid)
                {
                    Fail("Party command marker invalid: " + detail);
                    yield break;
                }
                // Expired and cleared is the success state, so the loop stops there rather than
                // waiting for the deadline.
                if (!live && pings.Length == 0) break;
            }
            // Leaving by deadline with the command live, a marker still standing, no live marker
            // frames, or any runtime error fails the review.
            if (game.PartyCommandRemaining > 0f || FindCommandPings().Length != 0 || markerFrames == 0 ||
                runtimeErrors != 0)
            {
                Capture("party-marker-expiry-failed");
                Fail("Party command marker did not live and clear with its command.");
                yield break;
            }
            Capture("party-marker-cleared");
            Debug.Log(string.Format(
                "[PartyCommandMarkerSmoke] passed=True checks={0} frames={1} markerFrames={2} language={3} runtimeErrors=0 publicCommandApi=True actualCommandIssued=True syntheticInput=True physicalInput=False",
                checks, frames, markerFrames, GameLocalization.Code(GameLocalization.Current)));
            // Quitting here ends the run before the caller's finally block would otherwise be
            // followed by its own quit.
            Application.Quit(0);
        }

        /// <summary>
        /// Exercises timed partial revive progress through routed synthetic
        /// input devices without combat, physical-device input, or PlayerPrefs
        /// storage.
        /// </summary>
        private IEnumerator TimedRescueSmoke(AscentRuntimeUi ui, AscentGame game)
        {
            // The shared state object carries fixtures and results between this coroutine and
            // RunTimedRescue, which runs inside the routed-device scope.
            var runtime = new TimedRescueRun { ui = ui, probe = this };
            // This probe changes only synthetic devices, unfocused background
            // policy, actor enablement, and bounded companion placement.
            // It never changes the simulation clock or captureDeltaTime.
            if (!DevelopmentStorageScope.ManualPlayReview ||
                Time.timeScale != 1f || Time.captureDeltaTime != 0f)
            {
                // The revive checks depend on real elapsed time, so a scaled clock or a fixed
                // capture delta would invalidate them.
                Fail("Timed rescue requires isolated manual review and an unmodified live clock.");
                yield break;
            }
            // Runs on the same seed as the party command lifecycle.
            game.SetRunSeed("740002");
            // Drive production activity without combat.
            game.SelectHero(HeroRoleId.Lumi);
            // Only the hero intro is awaited; combat is suspended below, so wave timing does not
            // matter.
            runtime.deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < runtime.deadline)
                yield return null;
            runtime.world = FindFirstObjectByType<AscentWorldUi>();
            // The fixture needs exactly two companions, one for each timed rescue.
            if (game.IsHeroIntroPlaying || game.Player == null ||
                game.Companions.Count != 2 || runtime.world == null)
            {
                Fail("Timed rescue fixture missing.");
                yield break;
            }
            runtime.player = game.Player;
            runtime.first = game.Companions[0];
            runtime.second = game.Companions[1];
            // Enablement of the game, both companions and each active enemy is recorded so finally
            // can restore it exactly.
            bool gameWasEnabled = game.enabled;
            bool first = runtime.first.enabled;
            bool second = runtime.second.enabled;
            EnemyAgent[] enemies =
                game.Enemies.Where(enemy => enemy.IsActive).ToArray();
            bool[] enemyStates =
                enemies.Select(enemy => enemy.enabled).ToArray();
            var original = InputSystem.settings;
            // A copy of the input settings is edited and installed instead of the original, which
            // is reinstated and the copy destroyed in finally.
            var settings = UnityEngine.Object.Instantiate(original);
            bool runInBackground = Application.runInBackground;
            // Binding overrides are snapshotted as a string and compared after the run to prove
            // the routed devices left them unchanged.
            string bindings = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
            // Result fields are reset so the checks after the run read only this run's evidence.
            runtime.completed = false;
            runtime.firstPeak = 0f;
            runtime.releasedProgress = 0f;
            runtime.decayedProgress = 0f;
            runtime.sampledFrames = 0;
            runtime.clockStart = Time.time;
            runtime.nearCompletionFrames = 0;
            runtime.legacyEarly100Frames = 0;
            runtime.firstNearCompletion = false;
            runtime.secondNearCompletion = false;
            runtime.firstPercentCapture = false;
            runtime.secondPercentCapture = false;
            try
            {
                // EditMode `-quit` can treat temporary focus loss as a
                // termination command before this EndOfFrame batchmode probe
                // completes. Use the product setting only during isolated
                // unmodified-simulation-clock synthetic-device proof, then
                // restore it along with every actor state.
                settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                InputSystem.settings = settings;
                Application.runInBackground = true;
                // Keep both companions enabled. Suppress the game and active
                // enemy Updates so this remains rescue evidence without combat.
                game.enabled = false;
                foreach (var enemy in enemies) enemy.enabled = false;
                runtime.player.ClearTransientInput();
                // Player at the origin, first companion straight ahead at exactly the revive
                // approach distance, second 2.2 units behind, each keeping its height.
                runtime.player.transform.position = Vector3.zero;
                runtime.first.transform.position = new Vector3(
                    0f, runtime.first.transform.position.y,
                    runtime.player.ReviveApproachDistance);
                runtime.second.transform.position = new Vector3(
                    0f, runtime.second.transform.position.y, -2.2f);
                // A previous review platform may have made a safe checkpoint
                // elsewhere. Clear damage and use the current production
                // landing so this remains an actual rescue, not a waypoint hop.
                runtime.first.RestoreCheckpoint(0f, true);
                runtime.second.RestoreCheckpoint(0f, true);
                // Companions are re-enabled after their checkpoints are restored so they start
                // from the staged positions.
                runtime.second.enabled = true;
                runtime.first.enabled = true;
                // RunTimedRescue runs inside the routed-device scope and records its evidence on
                // the shared state object.
                yield return AscentInputRouter.DevelopmentWithRoutedReviveDevices(
                    runtime.RunTimedRescue);
            }
            finally
            {
                // Enemies may have been destroyed meanwhile, so each is null-checked before its
                // enabled state is restored.
                runtime.player.ClearTransientInput();
                game.enabled = gameWasEnabled;
                runtime.first.enabled = first;
                runtime.second.enabled = second;
                for (int index = 0; index < enemies.Length; index++)
                    if (enemies[index] != null)
                        enemies[index].enabled = enemyStates[index];
                InputSystem.settings = original;
                Application.runInBackground = runInBackground;
                // Destroyed only after the original settings are back in place.
                UnityEngine.Object.Destroy(settings);
            }
            // Fails when the run did not complete, any runtime error was logged, or binding
            // overrides differ from the snapshot taken before.
            bool failed = !runtime.completed || runtimeErrors != 0 ||
                bindings != AscentInputRouter.DevelopmentBindingOverridesSnapshot();
            if (failed)
            {
                Fail("Timed rescue failed or binding restoration invalid.");
                yield break;
            }
            // Both companions must have reached near completion, and no frame may have counted
            // toward legacyEarly100Frames.
            if (!runtime.firstNearCompletion ||
                !runtime.secondNearCompletion ||
                runtime.legacyEarly100Frames != 0)
            {
                Fail(string.Format(
                    "Timed rescue missed near-completion evidence: first={0} second={1} legacyEarly100Frames={2}.",
                    runtime.firstNearCompletion, runtime.secondNearCompletion,
                    runtime.legacyEarly100Frames));
                yield break;
            }
            // gameSeconds is Time.time since clockStart, game time elapsed during the rescue on
            // the unscaled clock.
            Debug.Log(string.Format(
                "[RescueTimedSmoke] passed=True language={0} frames={1} checks={2} " +
                "partial={3:F4} released={4:F4} decayed={5:F4} gameSeconds={6:F4} " +
                "nearCompletionFrames={7} legacyEarly100Frames={8} " +
                "focused={9} runtimeErrors=0 syntheticDevices=True livePlayerUpdate=True " +
                "liveClock=True naturalCompletions=2 stagedDowned=True " +
                "enemyCombat=False actualCompanionAiRescue=False physicalInput=False " +
                "actualPlayerPrefsModified=False bindingsRestored=True",
                GameLocalization.Current, runtime.sampledFrames, checks,
                runtime.firstPeak, runtime.releasedProgress, runtime.decayedProgress,
                Time.time - runtime.clockStart, runtime.nearCompletionFrames,
                runtime.legacyEarly100Frames, Application.isFocused));
            // Reached only when every check above passed.
            Application.Quit(0);
        }

        private sealed partial class TimedRescueSmokeState
        {
            public AscentRuntimeUi ui;
            public LocalizationSmokeProbe probe;
            public AscentWorldUi world;
            public PlayerHero player;
            public CoopCompanion first;
            public CoopCompanion second;
            /// <summary>
            /// Real-time cutoff set from Time.realtimeSinceStartup for the intro wait.
            /// </summary>
            public float deadline;
            /// <summary>
            /// Left false unless the rescue run completes; the caller fails on false.
            /// </summary>
            public bool completed;
            public float firstPeak;
            public float releasedProgress;
            public float decayedProgress;
            public int sampledFrames;
            /// <summary>
            /// Taken from Time.time, so the summary reports elapsed game time, not real time.
            /// </summary>
            public float clockStart;
            public int nearCompletionFrames;
            /// <summary>
            /// Must remain zero for the timed rescue to pass.
            /// </summary>
            public int legacyEarly100Frames;
            /// <summary>
            /// Each companion must set its near-completion flag, both checked after the run.
            /// </summary>
            public bool firstNearCompletion;
            public bool secondNearCompletion;
            public bool firstPercentCapture;
            public bool secondPercentCapture;
        }
    }
}
