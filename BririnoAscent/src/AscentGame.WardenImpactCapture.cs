/*
 * Runs scripted boss-fight capture checks as coroutines and quits the application with a pass or
 * fail exit code. Each of the two Development entry methods returns a small hand-written iterator.
 * The adapt iterator forwards the items of game.RunWardenAdaptReadinessProbe. The impact iterator
 * forwards its own RunWardenImpactCapture sequence, which waits for a stable scene, freezes
 * enemies and companions, and stages the player against the pulse, prism cage and prism sweep
 * actions. It counts warnings, HUD results, impacts and screenshots, then runs VFX and performance
 * probes that report through a ProbeCallbackResults object before deciding pass or fail.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        private sealed partial class WardenAdaptCaptureIterator : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public AscentGame game;
            /// <summary>
            /// Inner enumerator whose items are passed through one by one as current; it is cleared
            /// once it runs out.
            /// </summary>
            private System.Collections.IEnumerator steps;

            /// <summary>
            /// Callers pass 0 so the first MoveNext starts the run. With any other value MoveNext
            /// returns false at once: 1 finds steps still null, and every other value fails the
            /// state check.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public WardenAdaptCaptureIterator(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Dispose neither advances nor disposes the inner enumerator, so stopping the
            /// coroutine early just drops it.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                // State 0 starts the warden adapt capture on the first MoveNext and state 1
                // forwards it. Once it is exhausted the iterator settles at -1 and never restarts.
                if (state == 0)
                {
                    state = 1;
                    steps = game.RunWardenAdaptReadinessProbe();
                }
                // One check covers three endings: a state other than 1, a null inner enumerator
                // and an exhausted one. Each of them moves the iterator to the final state -1.
                if (state != 1 || steps == null || !steps.MoveNext())
                {
                    state = -1;
                    steps = null;
                    return false;
                }
                // The inner item, such as null or a WaitForEndOfFrame, is handed on unchanged, so
                // whoever steps this iterator sees the same yield instructions as the inner one.
                current = steps.Current;
                return true;
            }

            /// <summary>
            /// Both Current properties return the same field. It is null before the first MoveNext
            /// and keeps the last item after the run ends.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get => current;
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // Reset is not supported. A finished run cannot be replayed, so a new iterator has
                // to be taken from the Development entry method.
                throw new System.NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get => current;
            }
        }

        /// <summary>
        /// Nothing runs here; the iterator starts at state 0 with game set, and the probe only
        /// begins on the first MoveNext.
        /// </summary>
        private System.Collections.IEnumerator DevelopmentRunWardenAdaptVisualCapture()
        {
            return new WardenAdaptCaptureIterator(0) { game = this };
        }

        /// <summary>
        /// Same pattern as the adapt capture: a fresh impact iterator whose capture sequence starts
        /// on the first MoveNext.
        /// </summary>
        private System.Collections.IEnumerator DevelopmentRunWardenImpactVisualCapture()
        {
            return new WardenImpactCaptureIterator(0) { game = this };
        }

        /// <summary>
        /// Collects the results the compact VFX and performance probes of the warden impact
        /// capture report through their callbacks.
        /// </summary>
        private sealed class ProbeCallbackResults
        {
            /// <summary>
            /// Written only by OnCompactVfxReadable; the capture clears it before the VFX probe
            /// starts.
            /// </summary>
            public bool compactVfxReadable;
            public bool performanceComplete;
            /// <summary>
            /// Meaningful only after performanceComplete has become true; until then it holds the
            /// default report.
            /// </summary>
            public FramePerformanceSampler.Report performanceReport;

            internal void OnCompactVfxReadable(bool readable)
            {
                compactVfxReadable = readable;
            }

            /// <summary>
            /// The report is stored before the completion flag is set, so the waiting loop never
            /// sees the flag without a report.
            /// </summary>
            internal void OnPerformanceReport(FramePerformanceSampler.Report report)
            {
                performanceReport = report;
                performanceComplete = true;
            }
        }

        /// <summary>
        /// Caches the command-line predicate of the warden impact capture. The single instance
        /// and the cached delegate are created once and reused on later runs.
        /// </summary>
        private sealed class WardenImpactArgumentPredicate
        {
            /// <summary>
            /// Shared by every run. CachedPredicate stays null until the first capture creates the
            /// delegate from this instance.
            /// </summary>
            public static readonly WardenImpactArgumentPredicate Instance = new WardenImpactArgumentPredicate();
            public static System.Predicate<string> CachedPredicate;

            /// <summary>
            /// Exact ordinal comparison, so a different case or an attached value such as "=1" does
            /// not match.
            /// </summary>
            internal bool IsTimeoutTestArgument(string argument)
            {
                return argument == "-ascentWardenImpactReadinessTimeoutTest";
            }
        }

        /// <summary>
        /// Same state machine as the adapt iterator, but the inner sequence is this class's own
        /// RunWardenImpactCapture.
        /// </summary>
        private sealed class WardenImpactCaptureIterator : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private int state;

            private object current;

            public AscentGame game;

            private IEnumerator<object> steps;

            [System.Diagnostics.DebuggerHidden]
            public WardenImpactCaptureIterator(int state)
            {
                this.state = state;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Same transitions as the adapt iterator: 0 creates the sequence and moves to 1, and
            /// an exhausted or missing sequence settles at -1.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                if (state == 0)
                {
                    state = 1;
                    steps = RunWardenImpactCapture();
                }
                if (state != 1 || steps == null || !steps.MoveNext())
                {
                    state = -1;
                    steps = null;
                    return false;
                }
                current = steps.Current;
                return true;
            }

            /// <summary>
            /// Runs the whole capture as one coroutine sequence. Local counters carry results
            /// across yields, and the probe object collects callback results. The sequence ends by
            /// quitting the application with exit code 0 on pass or 39 on any failure.
            /// </summary>
            private IEnumerator<object> RunWardenImpactCapture()
            {
                ProbeCallbackResults probe = new ProbeCallbackResults();
                // realtimeSinceStartup is not scaled by Time.timeScale, so the waiting deadline
                // and the logged wait time are in wall-clock seconds.
                float startTime = Time.realtimeSinceStartup;
                // The flag is true when any command-line argument matches the predicate cached in
                // WardenImpactArgumentPredicate.CachedPredicate. That predicate is created once and
                // then reused on later runs.
                bool timeoutTest = System.Array.Exists(System.Environment.GetCommandLineArgs(), AscentGame.WardenImpactArgumentPredicate.CachedPredicate ?? (AscentGame.WardenImpactArgumentPredicate.CachedPredicate = AscentGame.WardenImpactArgumentPredicate.Instance.IsTimeoutTestArgument));
                // The deadline is 18 s normally and 1 s in the timeout test. In the timeout test
                // every frame counts as unstable, so the loop runs until the deadline and the
                // failure path below is exercised.
                float deadline = startTime + (timeoutTest ? 1f : 18f);
                int stableFrames = 0;
                AscentWorldUi worldUi = null;
                AscentRuntimeUi runtimeUi = null;
                // Two stable frames in a row are needed; any unstable frame resets the count. For
                // stable, unstable, stable, stable the count goes 1, 0, 1, 2 and the loop exits.
                while (stableFrames < 2 && Time.realtimeSinceStartup < deadline)
                {
                    // The first yield comes before any check, so every lookup happens at least one
                    // frame after the coroutine starts.
                    yield return null;
                    // Both UI objects are looked up again every frame because they may appear
                    // late. The ones found on the last pass are used for the rest of the capture.
                    worldUi = Object.FindFirstObjectByType<AscentWorldUi>();
                    runtimeUi = Object.FindFirstObjectByType<AscentRuntimeUi>();
                    bool stable = !timeoutTest && !game.bossArrivalPresentationPending && !game.IsHeroIntroPlaying && !game.IsBossPresentationPlaying && !game.IsRoomTransitioning && worldUi != null && runtimeUi != null && !worldUi.BossPhaseBannerActive;
                    stableFrames = (stable ? (stableFrames + 1) : 0);
                }
                bool nullGraphics = SystemInfo.graphicsDeviceType == Rendering.GraphicsDeviceType.Null;
                // Readiness fails if stability was never reached, the graphics device is Null or
                // there is no main camera; the log lists every blocking flag.
                if (stableFrames < 2 || nullGraphics || Camera.main == null)
                {
                    Debug.LogError($"[WardenImpactReadiness] ready=False waited={Time.realtimeSinceStartup - startTime:F2}s pending={game.bossArrivalPresentationPending} heroIntro={game.IsHeroIntroPlaying} bossPresentation={game.IsBossPresentationPlaying} roomTransition={game.IsRoomTransitioning} phaseBanner={worldUi != null && worldUi.BossPhaseBannerActive} nullGraphics={nullGraphics} timeoutTest={timeoutTest}");
                    Application.Quit(39);
                    // yield break ends the sequence here, so none of the staging below runs after
                    // a failed readiness check.
                    yield break;
                }
                Debug.Log($"[WardenImpactReadiness] ready=True stableFrames={stableFrames} waited={Time.realtimeSinceStartup - startTime:F2}s");
                EnemyAgent warden = null;
                // Every non-null enemy is made invulnerable and its component disabled, so no
                // enemy acts during the staged checks. If several are bosses, the last one becomes
                // the warden.
                foreach (EnemyAgent enemy in game.Enemies)
                {
                    if (enemy != null)
                    {
                        enemy.DevelopmentSetInvulnerable();
                        enemy.enabled = false;
                        if (enemy.IsBoss)
                        {
                            warden = enemy;
                        }
                    }
                }
                if (warden != null)
                {
                    // The warden faces -Z from (0, 0, 1.6), so the player position derived later
                    // lands in front of it toward the cameras' side of the arena.
                    warden.transform.position = new Vector3(0f, 0f, 1.6f);
                    warden.transform.forward = Vector3.back;
                }
                CoopCompanion bram = null;
                CoopCompanion nox = null;
                // Companions are picked by role id; a later companion with the same role replaces
                // an earlier one.
                foreach (CoopCompanion companion in game.Companions)
                {
                    if (companion != null)
                    {
                        if (companion.Role.Id == HeroRoleId.Bram)
                        {
                            bram = companion;
                        }
                        else if (companion.Role.Id == HeroRoleId.Nox)
                        {
                            nox = companion;
                        }
                    }
                }
                // Bram and Nox are disabled and placed symmetrically at x = -2.7 and x = 2.7, z =
                // -2.7, one unit up. Both must exist for the run to pass.
                if (bram != null)
                {
                    bram.enabled = false;
                    bram.transform.position = new Vector3(-2.7f, 1f, -2.7f);
                }
                if (nox != null)
                {
                    nox.enabled = false;
                    nox.transform.position = new Vector3(2.7f, 1f, -2.7f);
                }
                // The default folder lies under persistentDataPath. A matching argument replaces
                // it with everything after '=', and the last matching argument wins, e.g.
                // "-ascentWardenImpactCaptureDirectory=out/caps" gives "out/caps".
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures", "WardenImpacts");
                foreach (string argument in System.Environment.GetCommandLineArgs())
                {
                    if (argument.StartsWith("-ascentWardenImpactCaptureDirectory=", System.StringComparison.Ordinal))
                    {
                        captureDirectory = argument.Substring("-ascentWardenImpactCaptureDirectory=".Length);
                    }
                }
                // Each of the three staged actions can add one to warnings, warningFits, impacts
                // and hudResults and two to screenshots; a pass needs 3, 3, 3, 3 and 6.
                int screenshots = 0;
                int warnings = 0;
                int warningFits = 0;
                int impacts = 0;
                int hudResults = 0;
                // One slot per captured frame, filled in the order the file names are numbered.
                string[] capturePaths = new string[6];
                game.DevelopmentEndSpawnProtection();
                // Evaluated once, before staging; it is false when there is no warden or it has no
                // EnemyVisual.
                bool orbitReadable = warden != null && warden.GetComponent<EnemyVisual>() != null && warden.GetComponent<EnemyVisual>().DevelopmentValidateWardenOrbitReadability();
                // All staging needs both a warden and a player. Without them every counter stays 0
                // and the run fails.
                if (warden != null && game.Player != null)
                {
                    // The player is placed 3 units along the warden's forward and one unit up,
                    // e.g. warden (0, 0, 1.6) facing (0, 0, -1) gives (0, 1, -1.4).
                    game.Player.transform.position = warden.transform.position + warden.transform.forward * 3f + Vector3.up;
                    game.Player.transform.forward = warden.transform.forward;
                    // Health and the survival sequence number are baselines; after resolution they
                    // show whether this action produced a new dodge or hit.
                    float health = game.Player.Health;
                    int survivalSequence = game.Player.LastSurvivalSequence;
                    warden.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
                    // One update lets the telegraphs and warning UI appear. WaitForEndOfFrame then
                    // waits until rendering is done, so the checks and the capture see the
                    // finished frame.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    int pulseMarkers = EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Pulse);
                    Debug.Log($"[WardenImpactMarkers] action=Pulse pattern={pulseMarkers}/1 total={EnemyAttackTelegraph.ActiveCount} warning={worldUi.BossAttackWarningText}");
                    // The pulse warning counts only with exactly one pulse telegraph, a matching
                    // warning action and the expected label text.
                    if (pulseMarkers == 1 && warden.CurrentWarningAction == NetworkEnemyAction.BossPulse && worldUi.BossAttackWarningText.Contains("균열 파동 · 원 밖으로 대시"))
                    {
                        warnings++;
                    }
                    // Fit and framing are counted separately, so a correct warning that overflows
                    // its frame still fails the run.
                    if (worldUi != null && worldUi.BossAttackWarningFits && worldUi.BossAttackWarningFramed)
                    {
                        warningFits++;
                    }
                    // A frame counts when its file exists after capture. With null graphics it
                    // counts without a file.
                    capturePaths[0] = game.DevelopmentCaptureWardenImpactFrame(nullGraphics, captureDirectory, "01_Pulse_Windup.png");
                    if (nullGraphics || File.Exists(capturePaths[0]))
                    {
                        screenshots++;
                    }
                    // The dash starts before the pulse resolves. A pass needs health unchanged
                    // within float tolerance, a newer survival sequence and a Dodged outcome for
                    // BossPulse.
                    game.Player.DevelopmentBeginCombatDash();
                    bool resolved = warden.DevelopmentResolvePendingBossRuneAction(NetworkEnemyAction.BossPulse);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (resolved && Mathf.Approximately(game.Player.Health, health) && game.Player.LastSurvivalSequence > survivalSequence && game.Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged && game.Player.LastSurvivalAction == NetworkEnemyAction.BossPulse)
                    {
                        impacts++;
                    }
                    // The HUD result needs both labels, a banner alpha of at least 0.75, and the
                    // event and banner to fit and be framed.
                    if (runtimeUi != null && runtimeUi.CombatEventLabel.Contains("완벽 회피") && runtimeUi.CombatEventFits && runtimeUi.SurvivalResultBannerLabel.Contains("완벽 회피 · 균열 파동") && runtimeUi.SurvivalResultBannerAlpha >= 0.75f && runtimeUi.SurvivalResultBannerFits && runtimeUi.SurvivalResultBannerFramed)
                    {
                        hudResults++;
                    }
                    capturePaths[1] = game.DevelopmentCaptureWardenImpactFrame(nullGraphics, captureDirectory, "02_Pulse_PerfectDodge.png");
                    if (nullGraphics || File.Exists(capturePaths[1]))
                    {
                        screenshots++;
                    }
                    // Real-time wait, unaffected by timeScale, between the pulse result and the
                    // next action.
                    yield return new WaitForSecondsRealtime(0.28f);
                    // Health is restored before each later action, so a hit shows as a drop below
                    // the new baseline.
                    game.Player.RestoreHealth(1f);
                    warden.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
                    Vector3 wallStart;
                    Vector3 wallDirection;
                    float wallLength;
                    // The player is placed at the midpoint of cage wall 0, one unit up: start +
                    // direction × (length × 0.5). A wall of length 6 puts the player 3 units from
                    // its start.
                    EnemyAgent.PrismCageWall(warden.CurrentPrismCenter, warden.CurrentPrismDirection, 0, 1f, out wallStart, out wallDirection, out wallLength);
                    game.Player.transform.position = wallStart + wallDirection * (wallLength * 0.5f) + Vector3.up;
                    health = game.Player.Health;
                    survivalSequence = game.Player.LastSurvivalSequence;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    int cageMarkers = EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Cage);
                    Debug.Log($"[WardenImpactMarkers] action=Cage pattern={cageMarkers}/4 total={EnemyAttackTelegraph.ActiveCount} warning={worldUi.BossAttackWarningText}");
                    // The cage needs four telegraph markers, against one for the pulse.
                    if (cageMarkers == 4 && warden.CurrentWarningAction == NetworkEnemyAction.BossPrismCage && worldUi.BossAttackWarningText.Contains("프리즘 감옥 · 중앙 유지"))
                    {
                        warnings++;
                    }
                    if (worldUi != null && worldUi.BossAttackWarningFits && worldUi.BossAttackWarningFramed)
                    {
                        warningFits++;
                    }
                    capturePaths[2] = game.DevelopmentCaptureWardenImpactFrame(nullGraphics, captureDirectory, "03_Cage_Windup.png");
                    if (nullGraphics || File.Exists(capturePaths[2]))
                    {
                        screenshots++;
                    }
                    resolved = warden.DevelopmentResolvePendingBossRuneAction(NetworkEnemyAction.BossPrismCage);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // The cage counts as an impact only on a Hit outcome with health lost and all
                    // four walls resolved.
                    if (resolved && game.Player.Health < health && game.Player.LastSurvivalSequence > survivalSequence && game.Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit && game.Player.LastSurvivalAction == NetworkEnemyAction.BossPrismCage && warden.DevelopmentPrismCageWallsResolved == 4)
                    {
                        impacts++;
                    }
                    if (runtimeUi != null && runtimeUi.CombatEventLabel.Contains("피격") && runtimeUi.CombatEventLabel.Contains("프리즘 감옥") && runtimeUi.CombatEventFits && runtimeUi.SurvivalResultBannerLabel.Contains("피격 · 프리즘 감옥") && runtimeUi.SurvivalResultBannerAlpha >= 0.75f && runtimeUi.SurvivalResultBannerFits && runtimeUi.SurvivalResultBannerFramed)
                    {
                        hudResults++;
                    }
                    capturePaths[3] = game.DevelopmentCaptureWardenImpactFrame(nullGraphics, captureDirectory, "04_Cage_Impact.png");
                    if (nullGraphics || File.Exists(capturePaths[3]))
                    {
                        screenshots++;
                    }
                    game.Player.RestoreHealth(1f);
                    warden.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
                    Vector3 sweepDirection = warden.CurrentPrismDirection;
                    // The player is placed 4.2 units from the prism centre along the sweep
                    // direction, one unit up.
                    game.Player.transform.position = warden.CurrentPrismCenter + sweepDirection * 4.2f + Vector3.up;
                    health = game.Player.Health;
                    survivalSequence = game.Player.LastSurvivalSequence;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    int sweepMarkers = EnemyAttackTelegraph.ActiveBossPatternCount(BossTelegraphPattern.Sweep);
                    Debug.Log($"[WardenImpactMarkers] action=Sweep pattern={sweepMarkers}/4 total={EnemyAttackTelegraph.ActiveCount} warning={worldUi.BossAttackWarningText}");
                    if (sweepMarkers == 4 && warden.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep && worldUi.BossAttackWarningText.Contains("프리즘 회전 · 공격 범위 안 · 즉시 회피"))
                    {
                        warnings++;
                    }
                    if (worldUi != null && worldUi.BossAttackWarningFits && worldUi.BossAttackWarningFramed)
                    {
                        warningFits++;
                    }
                    capturePaths[4] = game.DevelopmentCaptureWardenImpactFrame(nullGraphics, captureDirectory, "05_Sweep_Windup.png");
                    if (nullGraphics || File.Exists(capturePaths[4]))
                    {
                        screenshots++;
                    }
                    resolved = warden.DevelopmentResolvePendingBossRuneAction(NetworkEnemyAction.BossPrismSweep);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Same Hit rule as the cage, but here all four sweep rays must be resolved.
                    if (resolved && game.Player.Health < health && game.Player.LastSurvivalSequence > survivalSequence && game.Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit && game.Player.LastSurvivalAction == NetworkEnemyAction.BossPrismSweep && warden.DevelopmentPrismSweepRaysResolved == 4)
                    {
                        impacts++;
                    }
                    if (runtimeUi != null && runtimeUi.CombatEventLabel.Contains("피격") && runtimeUi.CombatEventLabel.Contains("프리즘 회전") && runtimeUi.CombatEventFits && runtimeUi.SurvivalResultBannerLabel.Contains("피격 · 프리즘 회전") && runtimeUi.SurvivalResultBannerAlpha >= 0.75f && runtimeUi.SurvivalResultBannerFits && runtimeUi.SurvivalResultBannerFramed)
                    {
                        hudResults++;
                    }
                    capturePaths[5] = game.DevelopmentCaptureWardenImpactFrame(nullGraphics, captureDirectory, "06_Sweep_Impact.png");
                    if (nullGraphics || File.Exists(capturePaths[5]))
                    {
                        screenshots++;
                    }
                }
                // Checked after staging; it is false when there is no warden.
                bool exposureValid = warden != null && warden.GetComponent<EnemyVisual>().DevelopmentValidateWardenExposure();
                probe.compactVfxReadable = false;
                // The VFX and performance probes report through callbacks on the
                // ProbeCallbackResults object. Their flags are reset first so that results left
                // from an earlier run cannot count.
                yield return AuthoredCombatVfx.DevelopmentValidateCompactBurstReuse(probe.OnCompactVfxReadable, CombatVfxSlot.Burst);
                probe.performanceComplete = false;
                probe.performanceReport = default(FramePerformanceSampler.Report);
                // The sampler runs for 3.2 under the given label. The loop below still polls each
                // frame until the callback has run, so the pass check never reads the default
                // report.
                yield return FramePerformanceSampler.Measure("warden-impact-visual", 3.2f, probe.OnPerformanceReport);
                while (!probe.performanceComplete)
                {
                    yield return null;
                }
                // A missing runtime UI gives mask 0. Every bit of the expected mask must be set
                // and extra bits are allowed, e.g. 0x1881 passes but 0x1080 fails.
                int actionMask = runtimeUi?.SurvivalCombatEventActionMask ?? 0;
                int expectedMask = 6272;
                // Pass requires every staged count at its maximum, both companions, the action
                // mask, the performance report and all three visual checks.
                bool passed = warden != null && bram != null && nox != null && warnings == 3 && warningFits == 3 && impacts == 3 && hudResults == 3 && screenshots == 6 && (actionMask & expectedMask) == expectedMask && probe.performanceReport.Passed && orbitReadable && exposureValid && probe.compactVfxReadable;
                Debug.Log($"[WardenImpactVisualCapture] warnings={warnings}/3 warningFit={warningFits}/3 impacts={impacts}/3 hud={hudResults}/3 screenshots={screenshots}/6 actionMask=0x{actionMask:X} expected=0x{expectedMask:X} resolution={Screen.width}x{Screen.height} directory={captureDirectory} averageFrame={probe.performanceReport.AverageMs:0.00}ms p95={probe.performanceReport.P95Ms:0.00}ms performance={probe.performanceReport.Passed} passed={passed}");
                // One more frame passes between the summary log and the quit request.
                yield return null;
                // Failure uses exit code 39, the same code as a failed readiness check, so the
                // exit code alone does not tell the two apart.
                Application.Quit(passed ? 0 : 39);
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // Reset is not supported here either; a new run needs a new iterator.
                throw new System.NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Holds a directory string and an int named saved. Auto layout lets the runtime choose the
        /// field order, so the struct has no fixed memory layout.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct o
        {
            public string directory;

            public int saved;
        }

        /// <summary>
        /// Same two fields and auto layout as o, as a separate type.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct aa
        {
            public string directory;

            public int saved;
        }
    }
}
