/*
 * Runs three development smoke tests on the game class, each of which ends the application with a
 * pass or fail exit code. The result test fakes a completed run and hand-built rewards, drives the
 * result UI, and saves a screenshot and a frame-time sample before checking presentation and
 * reward invariants. The locomotion test sweeps target frame rates, repeats and every hero role
 * through a showcased move with a reversal, then checks transition counters and foot residuals. On
 * a command-line flag it hands off to the pivot-interruption test, which stops mid-pivot, chains
 * attack, dash and hit interruptions and checks how the foot offset is released. The two
 * locomotion tests restore frame rate, vsync and capture delta in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent;
public partial class AscentGame : MonoBehaviour
{
    private System.Collections.IEnumerator DevelopmentRunResultPresentationSmoke()
    {
        var resolutionReady = false;
        // The callback stores whether the capture resolution was applied, and that flag becomes
        // one of the conditions folded into the final ready result.
        yield return DevelopmentApplyResultCaptureResolution(value => resolutionReady = value);
        yield return new WaitForSecondsRealtime(2.55f);
        // Fixed run statistics give the result screen the same numbers on every run, so
        // screenshots and checks can be compared.
        Shards = 184; DefeatedEnemies = 37; DamageDealt = 12840f; RunSeconds = 412.6f; SynergyBursts = 8;
        ApplyRoleContributions(6420f, 3710f, 2710f, 120f, 684f, 84f, 7, 19, 26);
        // With the default contributions the test expects Bram as MVP; the flag branches below
        // change one contribution so a different role must win.
        var reviewMvp = HeroRoleId.Bram;
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentResultMvpLumi") >= 0)
        {
            reviewMvp = HeroRoleId.Lumi;
            // The first contribution rises from 6420 to 20000, and total damage rises by the same
            // 13580, from 12840 to 26420.
            DamageDealt = 26420f;
            ApplyRoleContributions(20000f, 3710f, 2710f, 120f, 684f, 84f, 7, 19, 26);
        }
        else if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentResultMvpNox") >= 0)
        {
            reviewMvp = HeroRoleId.Nox;
            // Only the last contribution changes, from 26 to 80, to move the MVP to Nox.
            ApplyRoleContributions(6420f, 3710f, 2710f, 120f, 684f, 84f, 7, 19, 80);
        }
        // Vault, experience and level are read before the reward is built, so the reward shows a
        // before and after pair without touching saved progress.
        var previousVault = MetaProgression.BankedShards;
        var previousExperience = MetaProgression.GetRoleExperience(Player.Role.Id);
        var previousLevel = MetaProgression.GetRoleLevel(Player.Role.Id);
        var experience = 390;
        // The new vault is the previous vault plus 224, which equals 184 + 40, and the new level
        // is capped at 5. The later check requires MetaReward.Shards to equal that 224 delta.
        MetaReward = new MetaProgressionReward(184, 40, experience,
            previousExperience, previousExperience + experience, previousLevel,
            Mathf.Min(5, previousLevel + 1), previousVault, previousVault + 224);
        // Marking the run complete, with an end reason and a temple result, puts the game into the
        // state the result UI presents.
        IsRunComplete = true;
        RunEndReason = "ALL ENCOUNTERS COMPLETE";
        templeState?.SetResult(true);
        yield return new WaitForSecondsRealtime(1.65f);
        var ui = FindFirstObjectByType<AscentRuntimeUi>();
        yield return new WaitForEndOfFrame();
        var longNameReview = System.Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentResultLongNameReview") >= 0;
        if (longNameReview) ui?.DevelopmentUseLongResultNamesForReview();
        // The selection count is taken before selecting the next member, and detailSelectionReady
        // later requires it to have grown.
        var detailSelectionsBefore = ui?.DevelopmentResultDetailSelections ?? 0;
        ui?.DevelopmentSelectNextResultMember();
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentResultStatusReview") >= 0)
            ui?.DevelopmentSetResultStatusReview(true);
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentResultControlReview") >= 0)
            ui?.DevelopmentFocusResultSeedReview();
        yield return new WaitForEndOfFrame();
        // A null graphics device has no frame to read back, so capture is skipped and a marker
        // string is logged instead of a path.
        var nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        var screenshotPath = "not-captured-null-graphics";
        if (!nullGraphics)
        {
            var captureDirectory = Path.Combine(DevelopmentStorageScope.PersistentPath, "CombatCaptures");
            Directory.CreateDirectory(captureDirectory);
            screenshotPath = Path.Combine(captureDirectory, "RunResultParty.png");
            var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            // ReadPixels runs after a WaitForEndOfFrame, when the rendered frame is complete. The
            // texture is destroyed after encoding so repeated runs do not leak it.
            screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
            screenshot.Apply(false, false);
            File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
            UnityEngine.Object.Destroy(screenshot);
        }
        var performanceComplete = false;
        FramePerformanceSampler.Report performanceReport = default;
        // Frame times are sampled for 4 seconds under the given label. The loop below keeps
        // yielding until the callback has delivered the report.
        yield return FramePerformanceSampler.Measure("run-result-party", 4f, report =>
        {
            performanceReport = report;
            performanceComplete = true;
        });
        while (!performanceComplete) yield return null;
        var expectedMvp = ContributionMvp.Role;
        var detailSelectionReady = ui != null &&
                                   ui.ResultDetailPresentationReady &&
                                   ui.DevelopmentResultDetailSelections > detailSelectionsBefore &&
                                   ui.DevelopmentResultKoreanReady();
        // Under null graphics the screenshot counts as saved, so headless runs are not failed for
        // it.
        var screenshotSaved = nullGraphics || File.Exists(screenshotPath);
        var ready = ui != null &&
                    ui.ResultRewardPresentationReady &&
                    ui.ResultRewardPresentationVisible &&
                    ui.ResultPartyPresentationReady &&
                    detailSelectionReady &&
                    ui.ResultMvpRole == expectedMvp &&
                    expectedMvp == reviewMvp &&
                    MetaReward.RelicShards == MetaProgression.GetAscendantRelicReward(ExpeditionDifficultyId.Standard, true) &&
                    MetaProgression.GetAscendantRelicReward(ExpeditionDifficultyId.Standard, false) == 0 &&
                    MetaReward.NewVault - MetaReward.PreviousVault == MetaReward.Shards &&
                    screenshotSaved &&
                    performanceReport.Passed;
        // The `&=` operator on bool evaluates its right side even when ready is already false, so
        // these checks always run. The same holds for the focus and navigation probes below.
        ready &= DevelopmentStorageScope.ResultPresentationValidation &&
                 DevelopmentStorageScope.InMemoryValidation &&
                 resolutionReady &&
                 DevelopmentResultCaptureResolutionMatches() &&
                 ui != null &&
                 ui.DevelopmentResultControlReviewReady;
        ready &= ui != null && ui.DevelopmentProbeResultFocusRecovery();
        ready &= ui != null && ui.DevelopmentProbeResultNavigation();
        Debug.Log($"[RunResultPresentation] ready={ready} longNames={longNameReview} visible={ui != null && ui.ResultRewardPresentationVisible} party={ui != null && ui.ResultPartyPresentationReady} detailSelection={detailSelectionReady} mvp={expectedMvp} spotlight={ui != null && ui.ResultMvpRole == expectedMvp} relic={MetaReward.RelicShards} totalReward={MetaReward.Shards} vaultDelta={MetaReward.NewVault - MetaReward.PreviousVault} saveUnchanged={MetaProgression.BankedShards == previousVault} resolution={Screen.width}x{Screen.height} path={screenshotPath} averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms vfxRejected={performanceReport.VfxRejected} passed={ready && MetaProgression.BankedShards == previousVault}");
        // Exit code 17 signals failure. Passing also requires BankedShards to be unchanged,
        // meaning the shown reward was never actually banked.
        Application.Quit(ready && MetaProgression.BankedShards == previousVault ? 0 : 17);
    }
    private System.Collections.IEnumerator DevelopmentRunLocomotionTransitionSmoke()
    {
        yield return new WaitForSecondsRealtime(2.45f);
        // With the pivot flag the other test runs instead, and this one stops because that test
        // quits the application itself.
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentPivotInterruptionSmoke") >= 0)
        {
            yield return DevelopmentRunPivotInterruptionSmoke();
            yield break;
        }
        var passed = true;
        // Frame rate, vsync and capture delta are saved here and restored in the finally block.
        var frameRate = Application.targetFrameRate;
        var vsync = QualitySettings.vSyncCount;
        var phaseSweep = System.Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentLocomotionPhaseSweep") >= 0;
        var focus = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLocomotionFocus") >= 0;
        var captureDelta = Time.captureDeltaTime;
        try
        {
            // Vsync is turned off because Unity ignores targetFrameRate while vsync is on.
            QualitySettings.vSyncCount = 0;
            // By default this runs 3 frame rates × 2 repeats × every role. Phase sweep raises
            // repeats to 3, and focus alone runs only 30 fps once; phase sweep wins over focus for
            // the repeat count.
            foreach (var fps in focus ? new[] { 30 } : new[] { 30, 60, 120 })
            {
                for (var repeat = 0; repeat < (phaseSweep ? 3 : focus ? 1 : 2); repeat++)
                {
                    foreach (var role in HeroRoleCatalog.All)
                    {
                        Application.targetFrameRate = fps;
                        // In focus mode each frame advances game time by exactly 1/fps, so
                        // animation timing is the same regardless of real speed.
                        if (focus) Time.captureDeltaTime = 1f / fps;
                        Player.transform.SetPositionAndRotation(new Vector3(0f, 1f, 0f),
                            Quaternion.identity);
                        // Phase sweep moves the reversal time per repeat: 1.40, 1.70 and 2.00
                        // seconds for repeats 0 to 2. Focus uses 1.40 and the default is 1.70.
                        var reverseAt = phaseSweep ? 1.40f + repeat * 0.30f : focus ? 1.40f : 1.70f;
                        Player.DevelopmentShowcaseLocomotion(role.Id, reverseAt);
                        // This is scaled game time, so the wait covers the showcased move and its
                        // reversal.
                        yield return new WaitForSeconds(3.70f);
                        var displacement = Player.MaximumLocomotionTransitionFootDisplacement;
                        // A case passes only with exactly one start, one stop, one pivot, one foot
                        // release and three probes, at least three corrections, residual foot
                        // displacement of at most 0.35 and a maximum correction of at most 0.381.
                        var ok = Player.LocomotionStarts == 1 && Player.LocomotionStops == 1 &&
                                 Player.PivotTransitions == 1 &&
                                 Player.DirectionChangeFootReleases == 1 &&
                                 Player.LocomotionTransitionProbes == 3 &&
                                 Player.LocomotionTransitionCorrections >= 3 &&
                                 displacement <= 0.35f &&
                                 Player.MaximumLocomotionTransitionCorrection <= 0.381f;
                        passed &= ok;
                        Debug.Log($"[LocomotionTransitionCase] role={role.Id} targetFps={fps} repeat={repeat} reverseAt={reverseAt:F2} starts={Player.LocomotionStarts} stops={Player.LocomotionStops} pivots={Player.PivotTransitions} releases={Player.DirectionChangeFootReleases} probes={Player.LocomotionTransitionProbes} residual={displacement:F4} passed={ok}");
                    }
                }
            }
        }
        finally
        {
            Application.targetFrameRate = frameRate;
            QualitySettings.vSyncCount = vsync;
            Time.captureDeltaTime = captureDelta;
        }
        Debug.Log($"[LocomotionTransitionSmoke] passed={passed}");
        // Exit code 12 marks a locomotion failure.
        Application.Quit(passed ? 0 : 12);
    }
    private System.Collections.IEnumerator DevelopmentRunPivotInterruptionSmoke()
    {
        // Enemies are disabled and hidden so nothing but the scripted interruptions affects the
        // player.
        foreach (var enemy in Enemies)
            if (enemy != null) { enemy.enabled = false; enemy.gameObject.SetActive(false); }
        var frameRate = Application.targetFrameRate;
        var vsync = QualitySettings.vSyncCount;
        var captureDelta = Time.captureDeltaTime;
        // One WaitForEndOfFrame instance is reused for every frame step.
        var endOfFrame = new WaitForEndOfFrame();
        var passed = true;
        var cases = 0;
        var capture = System.Array.IndexOf(Environment.GetCommandLineArgs(),
                          "-ascentLocomotionCapture") >= 0;
        var focus = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLocomotionFocus") >= 0;
        try
        {
            QualitySettings.vSyncCount = 0;
            foreach (var fps in focus ? new[] { 30 } : new[] { 30, 60, 120 })
            {
                for (var pivotFrame = 1; pivotFrame <= 3; pivotFrame++)
                {
                    foreach (var role in HeroRoleCatalog.All)
                    {
                        Application.targetFrameRate = fps;
                        // Capture delta is always fixed here, so frame counts below map to game
                        // seconds: one frame is 1/fps.
                        Time.captureDeltaTime = 1f / fps;
                        Player.transform.SetPositionAndRotation(new Vector3(0f, 1f, 0f), Quaternion.identity);
                        Player.DevelopmentShowcaseLocomotion(role.Id, 1.70f);
                        var feet = Player.GetComponentInChildren<CharacterFootPlacement>();
                        // The pivot wait is limited to 5 seconds of game time.
                        var deadline = Time.time + 5f;
                        // The loop waits until the pivot is counted and the remaining transition
                        // frames equal 3 − pivotFrame. That gives 2 frames left for pivotFrame 1
                        // and 0 frames left for pivotFrame 3.
                        while (feet != null && (Player.PivotTransitions != 1 ||
                                                feet.DevelopmentTransitionFrames != 3 - pivotFrame) &&
                               Time.time < deadline)
                            yield return endOfFrame;
                        // A stored offset above 0.0005 is required so there is a real offset for
                        // the release to drive down.
                        var pivotReady = feet != null && Player.PivotTransitions == 1 &&
                                         feet.LocomotionTransitionProbes == 2 &&
                                         feet.DevelopmentTransitionFrames == 3 - pivotFrame &&
                                         feet.DevelopmentTransitionStoredOffset > 0.0005f;
                        if (!pivotReady)
                        {
                            passed = false;
                            // A failed setup still counts as a case, so the final case total stays
                            // comparable.
                            cases++;
                            Debug.LogError($"[PivotInterruptionCase] role={role.Id} fps={fps} pivotFrame={pivotFrame} pivotReady=False passed=False");
                            yield return new WaitForSeconds(.4f);
                            continue;
                        }

                        var previousOffset = feet.DevelopmentTransitionAppliedOffset;
                        var rootBefore = Player.transform.position;
                        Player.DevelopmentInterruptAnimationWithAttack();
                        // The attack interrupt must clear the remaining transition frames at once,
                        // which is the starting point for the release checks.
                        var releaseMonotone = feet.DevelopmentTransitionFrames == 0;
                        var previousRemaining = feet.DevelopmentTransitionReleaseRemaining;
                        var releaseBudget = previousRemaining;
                        // The number of frames per interruption stage is fps/30 rounded, with a
                        // minimum of 1: 1 at 30 fps, 2 at 60 and 4 at 120.
                        var stageFrames = Mathf.Max(1, Mathf.RoundToInt(fps / 30f));
                        var attack = false;
                        var dash = false;
                        var hit = false;
                        var expiredOnTime = false;
                        // The loop covers 0.70 seconds of frames: 21 at 30 fps, 42 at 60 and 84 at
                        // 120.
                        for (var frame = 1; frame <= Mathf.CeilToInt(0.70f * fps); frame++)
                        {
                            yield return endOfFrame;
                            if (fps == 30 && pivotFrame == 1 && role.Id == HeroRoleId.Bram && frame <= 10)
                                Debug.Log($"[PivotInterruptionTimeline] frame={frame} state={Player.DevelopmentAnimationStateDiagnostic} attack={Player.DevelopmentAttackAnimationActive} dash={Player.DevelopmentDashAnimationActive} hit={Player.DevelopmentHitAnimationActive}");
                            var remaining = feet.DevelopmentTransitionReleaseRemaining;
                            var offset = feet.DevelopmentTransitionAppliedOffset;
                            // Remaining release and applied offset may never rise by more than
                            // 0.00001 per frame. Transition frames must stay 0 and the probe count
                            // must stay 2 throughout.
                            releaseMonotone &= remaining <= previousRemaining + .00001f && offset <= previousOffset + .00001f &&
                                               feet.DevelopmentTransitionFrames == 0 &&
                                               feet.LocomotionTransitionProbes == 2;
                            previousRemaining = remaining;
                            previousOffset = offset;
                            // Expiry is checked on one frame only, one past the release budget.
                            // For example, a budget of 0.1 s at 60 fps is checked on frame 7. If
                            // that frame lies beyond the loop, expiredOnTime stays false.
                            if (frame == Mathf.CeilToInt(releaseBudget * fps) + 1)
                                expiredOnTime = remaining <= .00001f && offset <= .00001f &&
                                                feet.DevelopmentTransitionStoredOffset <= .00001f;
                            // Each stage checks that the previous animation is active and then
                            // interrupts it: attack is replaced by dash, dash by hit, and hit is
                            // only checked.
                            if (frame == stageFrames)
                            {
                                attack = Player.DevelopmentAttackAnimationActive;
                                Player.DevelopmentInterruptAnimationWithDash();
                            }
                            if (frame == stageFrames * 2)
                            {
                                dash = Player.DevelopmentDashAnimationActive;
                                Player.DevelopmentInterruptAnimationWithHit();
                            }
                            if (frame == stageFrames * 3) hit = Player.DevelopmentHitAnimationActive;
                            // With capture on, 30 fps and pivotFrame 1, one screenshot is saved at
                            // the hit stage and one on the last frame for each role.
                            if (capture && fps == 30 && pivotFrame == 1 &&
                                (frame == stageFrames * 3 || frame == Mathf.CeilToInt(0.70f * fps)))
                            {
                                var directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "PivotInterruptionCaptures");
                                Directory.CreateDirectory(directory);
                                ScreenCapture.CaptureScreenshot(Path.Combine(directory,
                                    $"{role.Id}-{(frame == stageFrames * 3 ? "hit" : "recovered")}.png"));
                            }
                        }
                        // Recovery requires the move animation to be back, exactly one phase
                        // recovery with phase error of at most 0.12, and exactly three priority
                        // interruptions.
                        var recovered = Player.DevelopmentMoveAnimationActive &&
                                        Player.LocomotionPhaseRecoveries == 1 &&
                                        Player.MaximumLocomotionRecoveryPhaseError <= .12f &&
                                        Player.AnimationPriorityInterruptions == 3;
                        // Only horizontal root travel counts, and it must exceed 0.5 so that the
                        // player kept moving through the interruptions.
                        var rootTravel = Vector3.ProjectOnPlane(Player.transform.position - rootBefore, Vector3.up).magnitude;
                        var ok = releaseMonotone && expiredOnTime && attack && dash && hit && recovered && rootTravel > .5f;
                        passed &= ok;
                        cases++;
                        Debug.Log($"[PivotInterruptionCase] role={role.Id} fps={fps} pivotFrame={pivotFrame} releaseMonotone={releaseMonotone} expired={expiredOnTime} attack={attack} dash={dash} hit={hit} recovered={recovered} interruptions={Player.AnimationPriorityInterruptions} recoveries={Player.LocomotionPhaseRecoveries} rootTravel={rootTravel:F3} passed={ok}");
                        yield return new WaitForSeconds(1.1f);
                    }
                }
            }
        }
        finally
        {
            Application.targetFrameRate = frameRate;
            QualitySettings.vSyncCount = vsync;
            Time.captureDeltaTime = captureDelta;
        }
        Debug.Log($"[PivotInterruptionSmoke] cases={cases} passed={passed}");
        // The expected totals 9 and 27 equal 1 or 3 frame rates × 3 pivot frames × three roles, so
        // any other role count or skipped case exits with 12.
        Application.Quit(passed && cases == (focus ? 9 : 27) ? 0 : 12);
    }
}
