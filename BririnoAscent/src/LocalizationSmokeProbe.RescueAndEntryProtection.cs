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
        private IEnumerator CompanionRescueTimedSteps(AscentRuntimeUi ui, AscentGame game)
        {
            return new vc(0) { ui = ui, game = game, kyh = this };
        }

        private IEnumerator EntryProtectionSteps(AscentRuntimeUi ui, AscentGame game)
        {
            return new vd(0) { ui = ui, game = game, kzi = this };
        }

        private sealed partial class vc : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int kyf;

            private object kyg;

            public AscentRuntimeUi ui;

            public AscentGame game;

            public LocalizationSmokeProbe kyh;

            private LocalizationSmokeProbe.uh kyi;

            private float kyj;

            private bool kyk;

            private EnemyAgent[] kyl;

            private bool[] kym;

            private InputSettings kyn;

            private InputSettings kyo;

            private bool kyp;

            private string kyq;

            private bool kyr;

            private float kys;

            private float kyt;

            private float kyu;

            private float kyv;

            private bool kyw;

            private bool kyx;

            private bool kyy;

            private bool kyz;

            private float kza;

            private EnemyAgent[] kzb;

            private int kzc;

            private EnemyAgent kzd;

            private int kze;

            [DebuggerHidden]
            public vc(int initialState)
            {
                kyf = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // State -3 and states 2 to 11 come after WaitForHeroIntro has changed the input
                // settings, enemies and game component, so only those states clean up.
                if (kyf == -3 || (kyf >= 2 && kyf <= 11))
                {
                    Cleanup();
                }
            }

            /// <summary>
            /// On any exception, the enumerator disposes itself before rethrowing. This puts back
            /// whatever it had changed.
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
                switch (kyf)
                {
                    case 0:
                    {
                        // The state stays -1 while this step runs, so an exception or early return
                        // leaves a finished enumerator.
                        kyf = -1;
                        kyi.ui = ui;
                        kyi.game = game;
                        kyi.kqi = kyh;
                        bool isolated = false;
                        if (DevelopmentStorageScope.ManualPlayReview)
                        {
                            NetworkSessionLauncher active = NetworkSessionLauncher.Active;
                            bool sessionRunning = active?.IsRunning ?? false;
                            // Isolation requires no running network session, a time scale of 1 and
                            // no fixed capture step. A capture step would decouple game time from
                            // real time, and the checks below depend on both clocks.
                            isolated = !sessionRunning && Time.timeScale == 1f && Time.captureDeltaTime == 0f;
                        }
                        if (!isolated)
                        {
                            kyh.Fail("AI rescue requires isolated offline review and a live clock.");
                            return false;
                        }
                        kyi.game.SetRunSeed("740002");
                        kyi.game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                        // This is a 25 s real-time limit for the hero intro to finish.
                        kyj = Time.realtimeSinceStartup + 25f;
                        return WaitForHeroIntro();
                    }
                    case 1:
                        kyf = -1;
                        return WaitForHeroIntro();
                    case 2:
                        // The state is -3 from the setup onward. It marks that input settings,
                        // enemies and the game component must be restored.
                        kyf = -3;
                        return YieldNext(new WaitForEndOfFrame(), 3);
                    case 3:
                        kyf = -3;
                        // The player must already be downed by the 999 damage dealt during setup.
                        if (!kyi.player.IsDowned || !kyh.CheckAiRescueFrame("approach", ref kyi))
                        {
                            return Abort();
                        }
                        kyh.Capture("ai-rescue-approach");
                        kyj = Time.realtimeSinceStartup + 6f;
                        return WaitForPartialRescue();
                    case 4:
                        kyf = -3;
                        return YieldNext(new WaitForEndOfFrame(), 5);
                    case 5:
                        kyf = -3;
                        if (!kyh.CheckAiRescueFrame("channel", ref kyi))
                        {
                            return Abort();
                        }
                        return WaitForPartialRescue();
                    case 6:
                        kyf = -3;
                        return YieldNext(new WaitForEndOfFrame(), 7);
                    case 7:
                        kyf = -3;
                        if (!kyh.CheckAiRescueFrame("interrupted", ref kyi) || kyi.player.IsBeingRevived)
                        {
                            kyh.Fail("Interrupted AI rescue did not show waiting guidance.");
                            return Abort();
                        }
                        kyh.Capture("ai-rescue-interrupted");
                        kyj = Time.realtimeSinceStartup + 9f;
                        kyx = false;
                        kyy = false;
                        kyz = false;
                        // This snapshot of the downed timer is refreshed each frame while the
                        // player stays downed. Complete compares it with the value at the start.
                        kza = kyi.player.DownedTimeRemaining;
                        return WaitForRescueEnd();
                    case 8:
                        kyf = -3;
                        return YieldNext(new WaitForEndOfFrame(), 9);
                    case 9:
                        kyf = -3;
                        if (!kyh.CheckAiRescueFrame("resume", ref kyi))
                        {
                            return Abort();
                        }
                        if (kyi.player.IsDowned)
                        {
                            kza = kyi.player.DownedTimeRemaining;
                            // Decay is counted when nobody is channelling and progress has fallen
                            // below the value right after the interruption.
                            if (!kyi.bram.IsRescuingPlayer && kyi.player.DownedReviveProgress < kyv)
                            {
                                kyz = true;
                            }
                        }
                        // Resumption counts only once progress climbs above the interrupted value
                        // while the rescue is active again.
                        if (kyi.player.IsDowned && kyi.bram.IsRescuingPlayer && kyi.player.DownedReviveProgress > kyv && !kyx)
                        {
                            kyh.Capture("ai-rescue-resumed");
                            kyx = true;
                        }
                        // 0.99 marks the frame just before the rescue completes.
                        if (kyi.player.IsDowned && kyi.player.DownedReviveProgress >= 0.99f && !kyy)
                        {
                            kyh.Capture("ai-rescue-near-completion");
                            kyy = true;
                        }
                        return WaitForRescueEnd();
                    case 10:
                        kyf = -3;
                        return YieldNext(new WaitForEndOfFrame(), 11);
                    case 11:
                        kyf = -3;
                        return Complete();
                    default:
                        return false;
                }
            }

            private bool YieldNext(object value, int nextState)
            {
                kyg = value;
                kyf = nextState;
                return true;
            }

            private bool Abort()
            {
                Cleanup();
                return false;
            }

            private bool WaitForHeroIntro()
            {
                if (kyi.game.IsHeroIntroPlaying && Time.realtimeSinceStartup < kyj)
                {
                    return YieldNext(null, 1);
                }
                kyi.world = Object.FindFirstObjectByType<AscentWorldUi>();
                kyi.bram = kyi.game.Companions.FirstOrDefault((CoopCompanion companion) => companion.Role.Id == HeroRoleId.Bram);
                kyi.nox = kyi.game.Companions.FirstOrDefault((CoopCompanion companion) => companion.Role.Id == HeroRoleId.Nox);
                if (kyi.game.IsHeroIntroPlaying || kyi.game.Player == null || kyi.world == null || kyi.bram == null || kyi.nox == null)
                {
                    kyh.Fail("AI rescue fixture missing.");
                    return false;
                }
                kyi.player = kyi.game.Player;
                kyk = kyi.game.enabled;
                // Only enemies that were enabled are recorded. Their flags are kept in the same
                // order so Cleanup can restore each one.
                kyl = kyi.game.Enemies.Where((EnemyAgent enemy) => enemy.enabled).ToArray();
                kym = kyl.Select((EnemyAgent enemy) => enemy.enabled).ToArray();
                kyn = InputSystem.settings;
                // The input settings are copied so the original asset can be put back unchanged in
                // Cleanup, which destroys the copy.
                kyo = Object.Instantiate(kyn);
                kyp = Application.runInBackground;
                kyq = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
                kyi.frames = 0;
                kyi.waitingFrames = 0;
                kyi.channelFrames = 0;
                kyi.resumedFrames = 0;
                kyi.nearFrames = 0;
                kyr = false;
                kys = Time.time;
                kyt = 0f;
                kyf = -3;
                // IgnoreFocus together with runInBackground keeps input and updates running when
                // the window is not focused.
                kyo.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                InputSystem.settings = kyo;
                Application.runInBackground = true;
                kyi.game.enabled = false;
                kzb = kyl;
                kzc = 0;
                // All recorded enemies are disabled so that enemy AI cannot affect the rescue.
                while (kzc < kzb.Length)
                {
                    kzd = kzb[kzc];
                    kzd.enabled = false;
                    kzd = null;
                    kzc++;
                }
                kzb = null;
                kyi.player.ClearTransientInput();
                kyi.player.transform.position = Vector3.zero;
                // The rescuer is placed 3.5 units from the player and the other companion 8 units
                // away. The distances are fixed so every run starts the same way.
                kyi.bram.transform.position = new Vector3(0f, 0f, -3.5f);
                kyi.nox.transform.position = new Vector3(0f, 0f, -8f);
                kyi.game.DevelopmentEndSpawnProtection();
                // 999 damage is far above any health pool used here, so the player is always
                // downed.
                kyi.player.TakeDamage(999f, Vector3.forward);
                // Complete requires this starting value to be greater than the last snapshot. That
                // shows the downed timer actually ran.
                kyt = kyi.player.DownedTimeRemaining;
                return YieldNext(null, 2);
            }

            private bool WaitForPartialRescue()
            {
                // The probe waits up to 6 s real time for revive progress to reach 0.35.
                if (kyi.player.IsDowned && kyi.player.DownedReviveProgress < 0.35f && Time.realtimeSinceStartup < kyj)
                {
                    return YieldNext(null, 4);
                }
                if (!kyi.player.IsDowned || !kyi.bram.IsRescuingPlayer || kyi.player.DownedReviveProgress < 0.35f)
                {
                    kyh.Fail("Actual AI did not start a partial player rescue.");
                    return Abort();
                }
                kyh.Capture("ai-rescue-partial");
                kyu = kyi.player.DownedReviveProgress;
                // One point of damage plus moving the rescuer away stages the interruption.
                kyi.bram.TakeDamage(1f, Vector3.forward);
                kyi.bram.transform.position = new Vector3(0f, 0f, -6f);
                kyv = kyi.player.DownedReviveProgress;
                // The interruption must drop progress by at least 0.1 without reaching zero. For
                // example, 0.40 must fall to 0.30 or less but stay above 0. Exactly one
                // interruption must be recorded, and the rescuer must not be downed.
                kyw = kyi.bram.PlayerRescueInterruptions == 1 && !kyi.bram.IsRescuingPlayer && !kyi.player.IsBeingRevived && kyv <= kyu - 0.1f && kyv > 0f && !kyi.bram.IsDowned;
                if (!kyw)
                {
                    kyh.Fail("Actual hit interruption did not break the AI channel.");
                    return Abort();
                }
                return YieldNext(null, 6);
            }

            private bool WaitForRescueEnd()
            {
                // This waits up to 9 s real time for the natural completion.
                if (kyi.player.IsDowned && Time.realtimeSinceStartup < kyj)
                {
                    return YieldNext(null, 8);
                }
                return YieldNext(null, 10);
            }

            private bool Complete()
            {
                // A completed rescue must leave the player at 55% health, within 0.001. For
                // example, 55 out of 100 passes. The rescuer must have exactly one start, one
                // interruption and one completion.
                if (!kyh.CheckAiRescueFrame("completed", ref kyi) || kyi.player.IsDowned || Mathf.Abs(kyi.player.Health / kyi.player.MaxHealth - 0.55f) > 0.001f || kyi.game.PlayerRescueAssignee != null || kyi.bram.IsRescuingPlayer || kyi.bram.PlayerRescuesStarted != 1 || kyi.bram.PlayerRescueInterruptions != 1 || kyi.bram.PlayerRescuesCompleted != 1 || kyi.resumedFrames == 0 || kyi.waitingFrames == 0 || kyi.nearFrames == 0 || !kyx || !kyz || Time.time <= kys || kza <= 0f || kyt <= kza)
                {
                    kyh.Fail("AI natural completion, boundary coverage or cleanup failed.");
                    return Abort();
                }
                kyh.Capture("ai-rescue-completed");
                kyr = true;
                Debug.Log($"[CompanionRescueTimedLifecycle] partial={kyu:R} interrupted={kyv:R} " + $"lifecycle={kyi.bram.PlayerRescuesStarted}/{kyi.bram.PlayerRescueInterruptions}/{kyi.bram.PlayerRescuesCompleted} " + $"coverStarts={kyi.nox.PlayerRescuesStarted} timerStart={kyt:R} timerBeforeCompletion={kza:R} " + $"decayObserved={kyz} playerHealth={kyi.player.Health:R}/{kyi.player.MaxHealth:R}");
                // Cleanup runs before the bindings are compared, so the comparison sees the
                // restored state.
                Cleanup();
                if (!kyr || kyh.runtimeErrors != 0 || kyq != AscentInputRouter.DevelopmentBindingOverridesSnapshot())
                {
                    kyh.Fail("AI rescue completion, runtime errors or binding restoration failed.");
                    return false;
                }
                Debug.Log($"[CompanionRescueTimedSmoke] passed=True language={GameLocalization.Current} frames={kyi.frames} checks={kyh.checks} " + $"waitingFrames={kyi.waitingFrames} channelFrames={kyi.channelFrames} resumedFrames={kyi.resumedFrames} nearFrames={kyi.nearFrames} " + $"display={Screen.width}x{Screen.height} focused={Application.isFocused} gameSeconds={Time.time - kys:R} " + "runtimeErrors=0 actualCompanionAiRescue=True livePlayerUpdate=True liveClock=True naturalCompletions=1 stagedDamage=True stagedRescuerReposition=True enemyAi=False companionCombat=True bossHazard=False physicalInput=False bindingsRestored=True");
                Application.Quit(0);
                // Application.Quit does not stop the current frame, so false still ends the
                // enumerator.
                return false;
            }

            private void Cleanup()
            {
                kyf = -1;
                kyi.player.ClearTransientInput();
                kyi.game.enabled = kyk;
                for (kze = 0; kze < kyl.Length; kze++)
                {
                    // Enemies destroyed during the run compare equal to null and are skipped.
                    if (kyl[kze] != null)
                    {
                        kyl[kze].enabled = kym[kze];
                    }
                }
                InputSystem.settings = kyn;
                Application.runInBackground = kyp;
                Object.Destroy(kyo);
            }

            object IEnumerator<object>.Current => kyg;

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // These enumerators cannot be rewound. A new instance must be created to run the
                // check again.
                throw new NotSupportedException();
            }

            object IEnumerator.Current => kyg;
        }

        private sealed partial class vd : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object kzh;

            public AscentRuntimeUi ui;

            public AscentGame game;

            public LocalizationSmokeProbe kzi;

            private string sizeArgument;

            private string[] sizeParts;

            private int requestedWidth;

            private int requestedHeight;

            private int originalWidth;

            private int originalHeight;

            private FullScreenMode originalMode;

            private ExpeditionDifficultyId originalDifficulty;

            private int selectedFrames;

            private int warningFrames;

            private float deadline;

            private AscentWorldUi world;

            private float lastRemaining;

            private bool firstFrame;

            private bool lastSelected;

            private bool expiryPassed;

            private string partyCommandDetail;

            private int attempt;

            private bool running;

            private bool frameValid;

            private bool selected;

            private bool warning;

            private string frameDetail;

            [DebuggerHidden]
            public vd(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only state -3 and states 1 to 6 come after Begin has recorded the original
                // screen size and mode. In state 0 nothing is recorded yet, and in state -1 the
                // display was already restored, so Dispose leaves the screen alone there.
                if (state == -3 || (state >= 1 && state <= 6))
                {
                    RestoreDisplay();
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

            private bool Advance()
            {
                switch (state)
                {
                    case 0:
                        return Begin();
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
                kzh = value;
                state = nextState;
                return true;
            }

            private bool Begin()
            {
                // Set to -1 before any check so that an early failure ends the enumerator. A
                // Dispose at this point does not call SetResolution with sizes that were never
                // recorded.
                state = -1;
                bool blocked = true;
                if (DevelopmentStorageScope.ManualPlayReview)
                {
                    NetworkSessionLauncher active = NetworkSessionLauncher.Active;
                    blocked = active?.IsRunning ?? false;
                }
                if (blocked)
                {
                    kzi.Fail("Entry protection requires isolated offline review.");
                    return false;
                }
                sizeArgument = Environment.GetCommandLineArgs().FirstOrDefault((string arg) => arg.StartsWith("-ascentLocalizationSize=", StringComparison.Ordinal));
                sizeParts = sizeArgument?.Substring("-ascentLocalizationSize=".Length).Split('x');
                requestedWidth = ((sizeParts != null) ? int.Parse(sizeParts[0]) : 960);
                // The height is always derived as 16:9 from the width. For example, 960 gives 540,
                // 1280 gives 720 and 1920 gives 1080.
                requestedHeight = requestedWidth * 9 / 16;
                bool supported = requestedWidth == 960 || requestedWidth == 1280 || requestedWidth == 1920;
                // An explicit height must equal the derived one. A non-numeric part, or an
                // argument without an "x" part, makes int.Parse or the index throw. That happens
                // while the state is still -1, so nothing needs restoring.
                if (!supported || (sizeParts != null && int.Parse(sizeParts[1]) != requestedHeight))
                {
                    kzi.Fail("Entry protection requires 960x540, 1280x720 or 1920x1080.");
                    return false;
                }
                originalWidth = Screen.width;
                originalHeight = Screen.height;
                originalMode = Screen.fullScreenMode;
                originalDifficulty = game.DifficultyId;
                selectedFrames = 0;
                warningFrames = 0;
                // Move to -3 only after the originals are stored. From here on, Dispose or a
                // thrown exception restores the display.
                state = -3;
                attempt = 0;
                return RequestViewport();
            }

            private bool ViewportMatches()
            {
                return Screen.width == requestedWidth && Screen.height == requestedHeight && Screen.fullScreenMode == FullScreenMode.Windowed;
            }

            private bool RequestViewport()
            {
                // At most three resolution requests are made, each followed by a 0.5 s real-time
                // wait. After the third one, BeginRun checks the size once more and fails if it
                // still differs.
                if (attempt < 3)
                {
                    Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
                    // A real-time wait is used so the delay does not depend on Time.timeScale.
                    return YieldNext(new WaitForSecondsRealtime(0.5f), 1);
                }
                return BeginRun();
            }

            private bool BeginRun()
            {
                if (!ViewportMatches())
                {
                    kzi.Capture("entry-protection-viewport-failed");
                    kzi.Fail("Entry protection viewport invalid.");
                    RestoreDisplay();
                    return false;
                }
                game.SetRunSeed("740002");
                game.SetDifficulty(ExpeditionDifficultyId.Standard);
                game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                deadline = Time.realtimeSinceStartup + 25f;
                return WaitForHeroIntro();
            }

            private bool WaitForHeroIntro()
            {
                if (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
                {
                    return YieldNext(null, 2);
                }
                world = Object.FindFirstObjectByType<AscentWorldUi>();
                if (world == null || game.Player == null || game.IsHeroIntroPlaying || !game.IsSpawnProtected)
                {
                    kzi.Capture("entry-protection-initial-failed");
                    kzi.Fail("Natural entry protection missing after hero intro.");
                    RestoreDisplay();
                    return false;
                }
                lastRemaining = game.SpawnProtectionRemaining;
                firstFrame = true;
                lastSelected = false;
                deadline = Time.realtimeSinceStartup + 8f;
                return WaitForProtectionEnd();
            }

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
                if (!game.IsSpawnProtected)
                {
                    return YieldNext(null, 5);
                }
                running = Time.timeScale == 1f && ui.enabled && !game.IsPaused && !game.ChoosingHero && !game.IsRunOver && !game.IsRunComplete && !game.ChoosingRoute && !game.Player.ShowUpgradeChoices && !game.Player.IsDowned && Screen.width == requestedWidth && Screen.height == requestedHeight;
                // The single & makes the frame check always run and fill selected, warning and
                // frameDetail, even on frames where the game is not running. The remaining
                // protection time must never go up between frames.
                frameValid = (world.DevelopmentEntryProtectionFrameReady(out selected, out warning, out frameDetail, 1) & running) && game.SpawnProtectionRemaining <= lastRemaining;
                // Logging and capture happen only on the first frame, on a failed frame, or when
                // the selected state flips. This keeps the output to a few entries.
                if (firstFrame || !frameValid || selected != lastSelected)
                {
                    Debug.Log($"[EntryProtectionFrame] running={running} publicHeroApi=True syntheticInput=True {frameDetail}");
                    kzi.Capture($"entry-protection-frame{Time.frameCount}-selected{selected}");
                }
                if (!frameValid)
                {
                    kzi.Fail("Natural entry protection copy, priority or geometry invalid.");
                    RestoreDisplay();
                    return false;
                }
                kzi.checks++;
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
                // Expiry counts only when the remaining time is exactly 0 and the wave-start
                // countdown is over. The party-command frame must also be ready.
                expiryPassed = !game.IsSpawnProtected && game.SpawnProtectionRemaining == 0f && game.WaveStartRemaining <= 0f && Time.timeScale == 1f && world.DevelopmentPartyCommandFrameReady(out _, out _, out partyCommandDetail, 1);
                kzi.Capture("entry-protection-expired");
                kzi.checks++;
                Debug.Log($"[EntryProtectionExpiry] passed={expiryPassed} remaining={game.SpawnProtectionRemaining:0.000} waveStart={game.WaveStartRemaining:0.000}");
                // The warning state is logged but never required. At least one selected frame is
                // required.
                if (!expiryPassed || selectedFrames == 0 || kzi.runtimeErrors != 0)
                {
                    kzi.Fail("Entry protection natural expiry or coverage missing.");
                    RestoreDisplay();
                    return false;
                }
                Debug.Log($"[EntryProtectionSmoke] passed=True checks={kzi.checks} selectedFrames={selectedFrames} warningFrames={warningFrames} language={GameLocalization.Code(GameLocalization.Current)} " + $"actualSize={Screen.width}x{Screen.height} naturalExpiry=True runtimeErrors=0 publicHeroApi=True syntheticInput=True physicalInput=False online=False forcedWarnings=False scriptedKills=False invulnerability=False frozenActors=False simulationClockChanged=False textPreview=False actualPlayerPrefsModified=False");
                world = null;
                partyCommandDetail = null;
                RestoreDisplay();
                Application.Quit(0);
                return false;
            }

            private void RestoreDisplay()
            {
                state = -1;
                Screen.SetResolution(originalWidth, originalHeight, originalMode);
                // The difficulty is put back only when the game is back at hero choice, so a run
                // in progress keeps Standard.
                if (game.ChoosingHero)
                {
                    game.SetDifficulty(originalDifficulty);
                }
            }

            object IEnumerator<object>.Current => kzh;

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => kzh;
        }
    }
}
