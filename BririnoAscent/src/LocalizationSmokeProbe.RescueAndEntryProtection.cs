/*
 * Runs two scripted smoke checks as coroutines for the probe: a companion AI rescue of a downed
 * player, and the natural spawn protection that follows the hero intro. Each check is a
 * hand-rolled enumerator. Its integer state picks the step that MoveNext resumes at, step helpers
 * set the yielded value and the next state through YieldNext, and returning false ends the
 * coroutine. The rescue run stages positions, damage, disabled enemies and unfocused-input
 * settings, and Cleanup undoes them. The entry run forces a windowed 16:9 viewport and checks
 * every protected frame until expiry, and RestoreDisplay undoes its display and difficulty
 * changes. Both report through the probe's Fail, Capture and checks, and quit with exit code 0
 * when they pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Builds the rescue enumerator at state 0, so no step runs until the first MoveNext.
        /// </summary>
        private IEnumerator CompanionRescueTimedSteps(AscentRuntimeUi ui, AscentGame game)
        {
            return new CompanionRescueTimedRun(0) { ui = ui, game = game, probe = this };
        }

        /// <summary>
        /// Builds the entry-protection enumerator at state 0, so no step runs until the first
        /// MoveNext.
        /// </summary>
        private IEnumerator EntryProtectionSteps(AscentRuntimeUi ui, AscentGame game)
        {
            return new EntryProtectionRun(0) { ui = ui, game = game, probe = this };
        }

        private sealed partial class CompanionRescueTimedRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 starts the run and 1 repeats the hero-intro wait. 2 to 11 are resume points after
            /// the fixture is staged. -3 marks a step that runs with staged changes in place, and
            /// -1 means finished or nothing staged; any other value makes Advance return false.
            /// </summary>
            private int state;

            /// <summary>
            /// The value handed back to the coroutine runner: null resumes next frame, and
            /// WaitForEndOfFrame resumes after rendering so frame checks see the drawn UI.
            /// </summary>
            private object current;

            public AscentRuntimeUi ui;

            public AscentGame game;

            public LocalizationSmokeProbe probe;

            /// <summary>
            /// Shared fixture references and frame counters. It is passed by ref to
            /// CheckAiRescueFrame, and the counters reset in WaitForHeroIntro are read back in
            /// Complete.
            /// </summary>
            private LocalizationSmokeProbe.AiRescueState rescue;

            /// <summary>
            /// Real-time limit for the current wait phase: 25 s for the intro, 6 s for the partial
            /// rescue, 9 s for the resumed rescue.
            /// </summary>
            private float deadline;

            private bool gameWasEnabled;

            /// <summary>
            /// Holds just the enemies that were enabled when the fixture was staged, so enemies
            /// that were already disabled stay disabled after Cleanup.
            /// </summary>
            private EnemyAgent[] disabledEnemies;

            /// <summary>
            /// Parallel to disabledEnemies. Every entry is true because the source array was
            /// filtered on enabled.
            /// </summary>
            private bool[] enemiesEnabled;

            private InputSettings previousInputSettings;

            /// <summary>
            /// Clone of the active input settings, edited in place of the shared asset and
            /// destroyed in Cleanup.
            /// </summary>
            private InputSettings probeInputSettings;

            private bool previousRunInBackground;

            /// <summary>
            /// Binding-override snapshot taken before staging and compared again after Cleanup to
            /// prove overrides were restored.
            /// </summary>
            private string bindingsBefore;

            private bool completed;

            /// <summary>
            /// Scaled game time at staging; Complete requires Time.time to have moved past it,
            /// which proves the game clock ran.
            /// </summary>
            private float startedAt;

            /// <summary>
            /// Downed timer right after the knock-down; Complete requires it to be larger than
            /// downedTimerLast, which proves the timer counted down.
            /// </summary>
            private float downedTimerStart;

            private float partialProgress;

            /// <summary>
            /// Revive progress measured right after the hit and reposition that break Bram's
            /// channel. Case 9 compares later progress against it to detect decay and resumption.
            /// </summary>
            private float interruptedProgress;

            private bool interruptionValid;

            private bool resumeCaptured;

            private bool nearCompletionCaptured;

            private bool decayObserved;

            /// <summary>
            /// Last downed-timer value seen while the player was still downed, so it holds the
            /// pre-completion reading.
            /// </summary>
            private float downedTimerLast;

            /// <summary>
            /// Loop cursor kept in fields so the enemy scan state lives on the enumerator object.
            /// </summary>
            private EnemyAgent[] enemyScan;

            private int enemyScanIndex;

            private EnemyAgent scannedEnemy;

            private int restoreIndex;

            [DebuggerHidden]
            public CompanionRescueTimedRun(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // State -3 and states 2 to 11 come after WaitForHeroIntro has changed the input
                // settings, enemies and game component, so only those states clean up.
                if (state == -3 || (state >= 2 && state <= 11))
                {
                    Cleanup();
                }
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    return Advance();
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Each case first sets state to -1 or -3, so a throw inside the step lets Dispose
            /// decide whether cleanup is needed. The step helpers then overwrite state with the
            /// next resume point.
            /// </summary>
            private bool Advance()
            {
                switch (state)
                {
                    case 0:
                    {
                        // Nothing is staged yet, so a throw in this step leaves nothing for
                        // Dispose to restore.
                        state = -1;
                        rescue.ui = ui;
                        rescue.game = game;
                        rescue.probe = probe;
                        bool isolated = false;
                        // Isolation needs manual play review, no running network session (a null
                        // launcher counts as not running), timeScale 1 and captureDeltaTime 0, so
                        // Time.time follows real time.
                        if (DevelopmentStorageScope.ManualPlayReview)
                        {
                            NetworkSessionLauncher active = NetworkSessionLauncher.Active;
                            bool sessionRunning = active?.IsRunning ?? false;
                            isolated = !sessionRunning && Time.timeScale == 1f && Time.captureDeltaTime == 0f;
                        }
                        if (!isolated)
                        {
                            probe.Fail("AI rescue requires isolated offline review and a live clock.");
                            return false;
                        }
                        // Fixed seed string and hero selection, then up to 25 real seconds for the
                        // intro to finish.
                        rescue.game.SetRunSeed("740002");
                        rescue.game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                        deadline = Time.realtimeSinceStartup + 25f;
                        return WaitForHeroIntro();
                    }
                    // Resumed after a null yield while the intro was still playing.
                    case 1:
                        state = -1;
                        return WaitForHeroIntro();
                    // Resumed one frame after the knock-down; waits for the end of frame before
                    // the first UI check.
                    case 2:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 3);
                    case 3:
                        state = -3;
                        // The staged 999-point hit must have downed the player and the "approach"
                        // frame check must pass; otherwise Abort restores everything.
                        if (!rescue.player.IsDowned || !probe.CheckAiRescueFrame("approach", ref rescue))
                        {
                            return Abort();
                        }
                        probe.Capture("ai-rescue-approach");
                        // Bram gets 6 real seconds to reach 35% revive progress.
                        deadline = Time.realtimeSinceStartup + 6f;
                        return WaitForPartialRescue();
                    case 4:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 5);
                    case 5:
                        state = -3;
                        // Per-frame "channel" check while progress climbs. It passes back into
                        // WaitForPartialRescue, which keeps yielding through cases 4 and 5.
                        if (!probe.CheckAiRescueFrame("channel", ref rescue))
                        {
                            return Abort();
                        }
                        return WaitForPartialRescue();
                    case 6:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 7);
                    case 7:
                        state = -3;
                        // After the interruption the UI must pass the "interrupted" check and the
                        // player must not be under revive.
                        if (!probe.CheckAiRescueFrame("interrupted", ref rescue) || rescue.player.IsBeingRevived)
                        {
                            probe.Fail("Interrupted AI rescue did not show waiting guidance.");
                            return Abort();
                        }
                        probe.Capture("ai-rescue-interrupted");
                        deadline = Time.realtimeSinceStartup + 9f;
                        resumeCaptured = false;
                        nearCompletionCaptured = false;
                        decayObserved = false;
                        // Resets the coverage flags and timer baseline for the 9-second
                        // resumed-rescue window.
                        downedTimerLast = rescue.player.DownedTimeRemaining;
                        return WaitForRescueEnd();
                    case 8:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 9);
                    case 9:
                        state = -3;
                        if (!probe.CheckAiRescueFrame("resume", ref rescue))
                        {
                            return Abort();
                        }
                        // While downed, progress below interruptedProgress with Bram not
                        // channeling counts as decay. For example, interrupted at 0.30 and later
                        // 0.27 sets decayObserved.
                        if (rescue.player.IsDowned)
                        {
                            downedTimerLast = rescue.player.DownedTimeRemaining;
                            if (!rescue.bram.IsRescuingPlayer && rescue.player.DownedReviveProgress < interruptedProgress)
                            {
                                decayObserved = true;
                            }
                        }
                        // Captured once, on the first frame Bram channels again and progress
                        // passes the interrupted value.
                        if (rescue.player.IsDowned && rescue.bram.IsRescuingPlayer && rescue.player.DownedReviveProgress > interruptedProgress && !resumeCaptured)
                        {
                            probe.Capture("ai-rescue-resumed");
                            resumeCaptured = true;
                        }
                        // Captured once, when progress reaches 0.99 while the player is still
                        // downed.
                        if (rescue.player.IsDowned && rescue.player.DownedReviveProgress >= 0.99f && !nearCompletionCaptured)
                        {
                            probe.Capture("ai-rescue-near-completion");
                            nearCompletionCaptured = true;
                        }
                        return WaitForRescueEnd();
                    case 10:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 11);
                    // Reached either when the player left the downed state or when the 9-second
                    // window ran out; Complete tells these apart.
                    case 11:
                        state = -3;
                        return Complete();
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Returning true makes the runner wait on value and then call MoveNext, which resumes
            /// at nextState.
            /// </summary>
            private bool YieldNext(object value, int nextState)
            {
                current = value;
                state = nextState;
                return true;
            }

            /// <summary>
            /// Restores staged changes and ends the coroutine.
            /// </summary>
            private bool Abort()
            {
                Cleanup();
                return false;
            }

            /// <summary>
            /// Polls each frame until the intro ends or 25 s pass, then looks up the world UI and
            /// the two companions by role. Any missing piece fails before anything is changed.
            /// Originals are recorded before state becomes -3.
            /// </summary>
            private bool WaitForHeroIntro()
            {
                if (rescue.game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
                {
                    return YieldNext(null, 1);
                }
                rescue.world = Object.FindFirstObjectByType<AscentWorldUi>();
                // FirstOrDefault yields null when no companion has that role, and the check below
                // turns that into a fixture failure.
                rescue.bram = rescue.game.Companions.FirstOrDefault((CoopCompanion companion) => companion.Role.Id == HeroRoleId.Bram);
                rescue.nox = rescue.game.Companions.FirstOrDefault((CoopCompanion companion) => companion.Role.Id == HeroRoleId.Nox);
                if (rescue.game.IsHeroIntroPlaying || rescue.game.Player == null || rescue.world == null || rescue.bram == null || rescue.nox == null)
                {
                    probe.Fail("AI rescue fixture missing.");
                    return false;
                }
                rescue.player = rescue.game.Player;
                gameWasEnabled = rescue.game.enabled;
                disabledEnemies = rescue.game.Enemies.Where((EnemyAgent enemy) => enemy.enabled).ToArray();
                enemiesEnabled = disabledEnemies.Select((EnemyAgent enemy) => enemy.enabled).ToArray();
                previousInputSettings = InputSystem.settings;
                // Uses a clone so the shared settings asset is untouched. IgnoreFocus and
                // runInBackground keep input and frames running when the window loses focus.
                probeInputSettings = Object.Instantiate(previousInputSettings);
                previousRunInBackground = Application.runInBackground;
                bindingsBefore = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
                rescue.frames = 0;
                rescue.waitingFrames = 0;
                rescue.channelFrames = 0;
                rescue.resumedFrames = 0;
                rescue.nearFrames = 0;
                completed = false;
                startedAt = Time.time;
                downedTimerStart = 0f;
                // Set before the first change, so from here on an exception reaches Cleanup
                // through Dispose.
                state = -3;
                probeInputSettings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                InputSystem.settings = probeInputSettings;
                Application.runInBackground = true;
                // A disabled behaviour receives no Unity update calls, so the game component and
                // enemy AI stop acting during the test.
                rescue.game.enabled = false;
                enemyScan = disabledEnemies;
                enemyScanIndex = 0;
                while (enemyScanIndex < enemyScan.Length)
                {
                    scannedEnemy = enemyScan[enemyScanIndex];
                    scannedEnemy.enabled = false;
                    scannedEnemy = null;
                    enemyScanIndex++;
                }
                enemyScan = null;
                rescue.player.ClearTransientInput();
                // Player at the origin, Bram 3.5 units back on z and Nox 8 units back.
                rescue.player.transform.position = Vector3.zero;
                rescue.bram.transform.position = new Vector3(0f, 0f, -3.5f);
                rescue.nox.transform.position = new Vector3(0f, 0f, -8f);
                // Spawn protection is ended before the 999-point hit. Case 3 aborts if the player
                // did not end up downed.
                rescue.game.DevelopmentEndSpawnProtection();
                rescue.player.TakeDamage(999f, Vector3.forward);
                downedTimerStart = rescue.player.DownedTimeRemaining;
                return YieldNext(null, 2);
            }

            /// <summary>
            /// Keeps yielding through cases 4 and 5 while the player is downed, progress is under
            /// 0.35 and time remains. After that, the player must still be downed with Bram
            /// channeling and progress at least 0.35.
            /// </summary>
            private bool WaitForPartialRescue()
            {
                if (rescue.player.IsDowned && rescue.player.DownedReviveProgress < 0.35f && Time.realtimeSinceStartup < deadline)
                {
                    return YieldNext(null, 4);
                }
                if (!rescue.player.IsDowned || !rescue.bram.IsRescuingPlayer || rescue.player.DownedReviveProgress < 0.35f)
                {
                    probe.Fail("Actual AI did not start a partial player rescue.");
                    return Abort();
                }
                probe.Capture("ai-rescue-partial");
                partialProgress = rescue.player.DownedReviveProgress;
                // A 1-point hit plus moving Bram to z=-6, 2.5 units farther out, must break the
                // channel.
                rescue.bram.TakeDamage(1f, Vector3.forward);
                rescue.bram.transform.position = new Vector3(0f, 0f, -6f);
                interruptedProgress = rescue.player.DownedReviveProgress;
                // Requires exactly one interruption, no active revive, and Bram still up. Progress
                // must drop by at least 0.1 yet stay above zero: from 0.40 it must land in (0,
                // 0.30].
                interruptionValid = rescue.bram.PlayerRescueInterruptions == 1 && !rescue.bram.IsRescuingPlayer && !rescue.player.IsBeingRevived && interruptedProgress <= partialProgress - 0.1f && interruptedProgress > 0f && !rescue.bram.IsDowned;
                if (!interruptionValid)
                {
                    probe.Fail("Actual hit interruption did not break the AI channel.");
                    return Abort();
                }
                // Case 6 waits for the end of frame, then case 7 checks the interrupted UI.
                return YieldNext(null, 6);
            }

            /// <summary>
            /// Loops through cases 8 and 9 while the player is downed and time remains, otherwise
            /// moves to the final check at 10 and 11.
            /// </summary>
            private bool WaitForRescueEnd()
            {
                if (rescue.player.IsDowned && Time.realtimeSinceStartup < deadline)
                {
                    return YieldNext(null, 8);
                }
                return YieldNext(null, 10);
            }

            private bool Complete()
            {
                // Health must be 55% of max within 0.001; with MaxHealth 100 that is 54.9 to 55.1.
                // Bram must show one start, one interruption and one completion. It also needs
                // coverage counters above zero, a captured resume, observed decay, advanced game
                // time and a downed timer that fell but stayed positive.
                if (!probe.CheckAiRescueFrame("completed", ref rescue) || rescue.player.IsDowned || Mathf.Abs(rescue.player.Health / rescue.player.MaxHealth - 0.55f) > 0.001f || rescue.game.PlayerRescueAssignee != null || rescue.bram.IsRescuingPlayer || rescue.bram.PlayerRescuesStarted != 1 || rescue.bram.PlayerRescueInterruptions != 1 || rescue.bram.PlayerRescuesCompleted != 1 || rescue.resumedFrames == 0 || rescue.waitingFrames == 0 || rescue.nearFrames == 0 || !resumeCaptured || !decayObserved || Time.time <= startedAt || downedTimerLast <= 0f || downedTimerStart <= downedTimerLast)
                {
                    probe.Fail("AI natural completion, boundary coverage or cleanup failed.");
                    return Abort();
                }
                probe.Capture("ai-rescue-completed");
                completed = true;
                Debug.Log($"[CompanionRescueTimedLifecycle] partial={partialProgress:R} interrupted={interruptedProgress:R} " + $"lifecycle={rescue.bram.PlayerRescuesStarted}/{rescue.bram.PlayerRescueInterruptions}/{rescue.bram.PlayerRescuesCompleted} " + $"coverStarts={rescue.nox.PlayerRescuesStarted} timerStart={downedTimerStart:R} timerBeforeCompletion={downedTimerLast:R} " + $"decayObserved={decayObserved} playerHealth={rescue.player.Health:R}/{rescue.player.MaxHealth:R}");
                // Cleanup runs before the binding snapshot is compared, so the comparison sees the
                // restored state.
                Cleanup();
                if (!completed || probe.runtimeErrors != 0 || bindingsBefore != AscentInputRouter.DevelopmentBindingOverridesSnapshot())
                {
                    probe.Fail("AI rescue completion, runtime errors or binding restoration failed.");
                    return false;
                }
                Debug.Log($"[CompanionRescueTimedSmoke] passed=True language={GameLocalization.Current} frames={rescue.frames} checks={probe.checks} " + $"waitingFrames={rescue.waitingFrames} channelFrames={rescue.channelFrames} resumedFrames={rescue.resumedFrames} nearFrames={rescue.nearFrames} " + $"display={Screen.width}x{Screen.height} focused={Application.isFocused} gameSeconds={Time.time - startedAt:R} " + "runtimeErrors=0 actualCompanionAiRescue=True livePlayerUpdate=True liveClock=True naturalCompletions=1 stagedDamage=True stagedRescuerReposition=True enemyAi=False companionCombat=True bossHazard=False physicalInput=False bindingsRestored=True");
                Application.Quit(0);
                return false;
            }

            /// <summary>
            /// State goes to -1 first so a later Dispose does not restore twice. Enemies destroyed
            /// meanwhile compare equal to null and are skipped.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                rescue.player.ClearTransientInput();
                rescue.game.enabled = gameWasEnabled;
                for (restoreIndex = 0; restoreIndex < disabledEnemies.Length; restoreIndex++)
                {
                    if (disabledEnemies[restoreIndex] != null)
                    {
                        disabledEnemies[restoreIndex].enabled = enemiesEnabled[restoreIndex];
                    }
                }
                InputSystem.settings = previousInputSettings;
                Application.runInBackground = previousRunInBackground;
                // The clone is destroyed after the previous settings are active again.
                Object.Destroy(probeInputSettings);
            }

            object IEnumerator<object>.Current => current;

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => current;
        }

        private sealed partial class EntryProtectionRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 starts, 1 follows a viewport wait, 2 repeats the intro wait, and 3 to 6 form the
            /// per-frame loop. -3 marks a step after the originals were recorded, and -1 means
            /// finished.
            /// </summary>
            private int state;

            private object current;

            public AscentRuntimeUi ui;

            public AscentGame game;

            public LocalizationSmokeProbe probe;

            private string sizeArgument;

            private string[] sizeParts;

            private int requestedWidth;

            private int requestedHeight;

            private int originalWidth;

            private int originalHeight;

            private FullScreenMode originalMode;

            /// <summary>
            /// Difficulty before the run forces Standard; RestoreDisplay puts it back.
            /// </summary>
            private ExpeditionDifficultyId originalDifficulty;

            /// <summary>
            /// Frames where the UI reported the protection as selected. CheckExpiry fails if none
            /// were seen.
            /// </summary>
            private int selectedFrames;

            /// <summary>
            /// Counted and logged, but not required.
            /// </summary>
            private int warningFrames;

            private float deadline;

            private AscentWorldUi world;

            /// <summary>
            /// Protection time from the previous valid frame; the remaining time must never rise
            /// between frames.
            /// </summary>
            private float lastRemaining;

            /// <summary>
            /// Together with lastSelected, limits logging and captures to the first frame and
            /// frames where the selected flag flips.
            /// </summary>
            private bool firstFrame;

            private bool lastSelected;

            private bool expiryPassed;

            private string partyCommandDetail;

            /// <summary>
            /// Number of resolution requests already made; RequestViewport stops after three.
            /// </summary>
            private int attempt;

            private bool running;

            private bool frameValid;

            private bool selected;

            private bool warning;

            private string frameDetail;

            [DebuggerHidden]
            public EntryProtectionRun(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // State -3 and states 1 to 6 occur after the original resolution, mode and
                // difficulty are stored, so only they restore the display.
                if (state == -3 || (state >= 1 && state <= 6))
                {
                    RestoreDisplay();
                }
            }

            /// <summary>
            /// Any exception runs Dispose, which restores the display when state shows the
            /// originals were stored, and is then rethrown.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                try
                {
                    return Advance();
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            private bool Advance()
            {
                switch (state)
                {
                    case 0:
                        return Begin();
                    // Resumed after the 0.5 s real-time wait; starts the run once the viewport
                    // matches, or asks again.
                    case 1:
                        state = -3;
                        Debug.Log($"[EntryProtectionSetup] attempt={attempt} requested={requestedWidth}x{requestedHeight} actual={Screen.width}x{Screen.height} clock={Time.timeScale} mode={Screen.fullScreenMode} heroSelected=False");
                        if (ViewportMatches())
                        {
                            return BeginRun();
                        }
                        attempt++;
                        return RequestViewport();
                    case 2:
                        state = -3;
                        return WaitForHeroIntro();
                    case 3:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 4);
                    case 4:
                        state = -3;
                        return CheckProtectionFrame();
                    case 5:
                        state = -3;
                        return YieldNext(new WaitForEndOfFrame(), 6);
                    case 6:
                        state = -3;
                        return CheckExpiry();
                    default:
                        return false;
                }
            }

            private bool YieldNext(object value, int nextState)
            {
                current = value;
                state = nextState;
                return true;
            }

            private bool Begin()
            {
                state = -1;
                // Blocked unless manual play review is on and no network session is running; a
                // null launcher counts as not running.
                bool blocked = true;
                if (DevelopmentStorageScope.ManualPlayReview)
                {
                    NetworkSessionLauncher active = NetworkSessionLauncher.Active;
                    blocked = active?.IsRunning ?? false;
                }
                if (blocked)
                {
                    probe.Fail("Entry protection requires isolated offline review.");
                    return false;
                }
                // Reads "-ascentLocalizationSize=WxH" and derives the height as width*9/16 (1280
                // gives 720). Without the argument the size is 960x540. A non-numeric width makes
                // int.Parse throw while state is still -1, so Dispose restores nothing.
                sizeArgument = Environment.GetCommandLineArgs().FirstOrDefault((string arg) => arg.StartsWith("-ascentLocalizationSize=", StringComparison.Ordinal));
                sizeParts = sizeArgument?.Substring("-ascentLocalizationSize=".Length).Split('x');
                requestedWidth = ((sizeParts != null) ? int.Parse(sizeParts[0]) : 960);
                requestedHeight = requestedWidth * 9 / 16;
                bool supported = requestedWidth == 960 || requestedWidth == 1280 || requestedWidth == 1920;
                // Only the three listed widths are accepted, and a given height must equal the
                // derived one.
                if (!supported || (sizeParts != null && int.Parse(sizeParts[1]) != requestedHeight))
                {
                    probe.Fail("Entry protection requires 960x540, 1280x720 or 1920x1080.");
                    return false;
                }
                // Originals are stored before state becomes -3 so that every later exit can
                // restore them.
                originalWidth = Screen.width;
                originalHeight = Screen.height;
                originalMode = Screen.fullScreenMode;
                originalDifficulty = game.DifficultyId;
                selectedFrames = 0;
                warningFrames = 0;
                state = -3;
                attempt = 0;
                return RequestViewport();
            }

            private bool ViewportMatches()
            {
                return Screen.width == requestedWidth && Screen.height == requestedHeight && Screen.fullScreenMode == FullScreenMode.Windowed;
            }

            /// <summary>
            /// Requests a windowed resolution and waits 0.5 real seconds, at most three times.
            /// Attempts 0, 1 and 2 request, and attempt 3 goes straight to BeginRun, which fails if
            /// the viewport still does not match.
            /// </summary>
            private bool RequestViewport()
            {
                if (attempt < 3)
                {
                    Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
                    return YieldNext(new WaitForSecondsRealtime(0.5f), 1);
                }
                return BeginRun();
            }

            /// <summary>
            /// Seeds the run, forces Standard difficulty and selects the hero, with 25 real seconds
            /// for the intro.
            /// </summary>
            private bool BeginRun()
            {
                if (!ViewportMatches())
                {
                    probe.Capture("entry-protection-viewport-failed");
                    probe.Fail("Entry protection viewport invalid.");
                    RestoreDisplay();
                    return false;
                }
                game.SetRunSeed("740002");
                game.SetDifficulty(ExpeditionDifficultyId.Standard);
                game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                deadline = Time.realtimeSinceStartup + 25f;
                return WaitForHeroIntro();
            }

            /// <summary>
            /// Protection must still be active when the intro ends, since the test covers the
            /// protection the game grants by itself. The check loop then gets 8 real seconds.
            /// </summary>
            private bool WaitForHeroIntro()
            {
                if (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
                {
                    return YieldNext(null, 2);
                }
                world = Object.FindFirstObjectByType<AscentWorldUi>();
                if (world == null || game.Player == null || game.IsHeroIntroPlaying || !game.IsSpawnProtected)
                {
                    probe.Capture("entry-protection-initial-failed");
                    probe.Fail("Natural entry protection missing after hero intro.");
                    RestoreDisplay();
                    return false;
                }
                lastRemaining = game.SpawnProtectionRemaining;
                firstFrame = true;
                lastSelected = false;
                deadline = Time.realtimeSinceStartup + 8f;
                return WaitForProtectionEnd();
            }

            /// <summary>
            /// Loops through cases 3 and 4 each frame while protected; after expiry or the
            /// deadline, cases 5 and 6 check expiry.
            /// </summary>
            private bool WaitForProtectionEnd()
            {
                if (game.IsSpawnProtected && Time.realtimeSinceStartup < deadline)
                {
                    return YieldNext(null, 3);
                }
                return YieldNext(null, 5);
            }

            private bool CheckProtectionFrame()
            {
                // Protection can end between the frame wait and this check, and then the expiry
                // check follows.
                if (!game.IsSpawnProtected)
                {
                    return YieldNext(null, 5);
                }
                // The game must be in live play with no pause, menus, route choice, upgrade choice
                // or downed player, and the viewport unchanged.
                running = Time.timeScale == 1f && ui.enabled && !game.IsPaused && !game.ChoosingHero && !game.IsRunOver && !game.IsRunComplete && !game.ChoosingRoute && !game.Player.ShowUpgradeChoices && !game.Player.IsDowned && Screen.width == requestedWidth && Screen.height == requestedHeight;
                // The non-short-circuit & always runs the UI check, so selected, warning and
                // frameDetail are filled even when running is false.
                frameValid = (world.DevelopmentEntryProtectionFrameReady(out selected, out warning, out frameDetail, 1) & running) && game.SpawnProtectionRemaining <= lastRemaining;
                if (firstFrame || !frameValid || selected != lastSelected)
                {
                    Debug.Log($"[EntryProtectionFrame] running={running} publicHeroApi=True syntheticInput=True {frameDetail}");
                    probe.Capture($"entry-protection-frame{Time.frameCount}-selected{selected}");
                }
                if (!frameValid)
                {
                    probe.Fail("Natural entry protection copy, priority or geometry invalid.");
                    RestoreDisplay();
                    return false;
                }
                // Counts every valid protected frame.
                probe.checks++;
                if (selected)
                {
                    selectedFrames++;
                }
                if (warning)
                {
                    warningFrames++;
                }
                lastRemaining = game.SpawnProtectionRemaining;
                firstFrame = false;
                lastSelected = selected;
                frameDetail = null;
                return WaitForProtectionEnd();
            }

            private bool CheckExpiry()
            {
                // Expiry needs protection off with exactly 0 remaining, the wave-start countdown
                // finished, a normal clock and the party command UI ready. A deadline with
                // protection still on lands here and fails.
                expiryPassed = !game.IsSpawnProtected && game.SpawnProtectionRemaining == 0f && game.WaveStartRemaining <= 0f && Time.timeScale == 1f && world.DevelopmentPartyCommandFrameReady(out _, out _, out partyCommandDetail, 1);
                // Captured and counted before the pass decision, so the failing case is recorded
                // too.
                probe.Capture("entry-protection-expired");
                probe.checks++;
                Debug.Log($"[EntryProtectionExpiry] passed={expiryPassed} remaining={game.SpawnProtectionRemaining:0.000} waveStart={game.WaveStartRemaining:0.000}");
                if (!expiryPassed || selectedFrames == 0 || probe.runtimeErrors != 0)
                {
                    probe.Fail("Entry protection natural expiry or coverage missing.");
                    RestoreDisplay();
                    return false;
                }
                Debug.Log($"[EntryProtectionSmoke] passed=True checks={probe.checks} selectedFrames={selectedFrames} warningFrames={warningFrames} language={GameLocalization.Code(GameLocalization.Current)} " + $"actualSize={Screen.width}x{Screen.height} naturalExpiry=True runtimeErrors=0 publicHeroApi=True syntheticInput=True physicalInput=False online=False forcedWarnings=False scriptedKills=False invulnerability=False frozenActors=False simulationClockChanged=False textPreview=False actualPlayerPrefsModified=False");
                world = null;
                partyCommandDetail = null;
                RestoreDisplay();
                Application.Quit(0);
                return false;
            }

            /// <summary>
            /// State goes to -1 first so Dispose does not restore again. Difficulty is reset only
            /// while the game is back at hero choice.
            /// </summary>
            private void RestoreDisplay()
            {
                state = -1;
                Screen.SetResolution(originalWidth, originalHeight, originalMode);
                if (game.ChoosingHero)
                {
                    game.SetDifficulty(originalDifficulty);
                }
            }

            object IEnumerator<object>.Current => current;

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => current;
        }
    }
}
