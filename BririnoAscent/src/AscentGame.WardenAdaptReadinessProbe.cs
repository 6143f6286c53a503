/*
 * Runs a scripted self-check of the boss's rune-adapt, recovery-pacing and prism-sweep
 * presentations, then quits the application with exit code 0 on success or 38 on failure. It first
 * waits for the arrival presentations to end, then freezes the enemies and companions at fixed
 * positions. Next it runs several self-contained probe methods and drives each scene presentation
 * through development hooks. After each hook it yields a frame and then waits for end of frame
 * before reading HUD, marker, VFX and feedback state. Global counters are recorded before each
 * step and compared as differences, so earlier activity in the session does not affect the result.
 * The steps build on each other: resumes, handoffs and marker completions are counted across the
 * whole run, and every check is folded into one pass flag that is logged and turned into the exit
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;

namespace Bririno.Ascent
{
public partial class AscentGame : MonoBehaviour
{
/// <summary>
/// Coroutine whose two exit paths both call Application.Quit, so the process exit code carries the
/// outcome. It reads many static counters that it never resets, which is why each check compares
/// against a value captured just before the step it measures.
/// </summary>
private IEnumerator RunWardenAdaptReadinessProbe()
{
    // Real-time waits ignore Time.timeScale, so slow motion or a pause during the intro does not
    // stretch or shrink the probe's timing.
    yield return new WaitForSecondsRealtime(2.95f);
    // Hard deadline 20 s of real time after the initial 2.95 s delay. For example, a start at t=10
    // gives an end by about t=32.95 whether or not the presentations finish.
    var overall = Time.realtimeSinceStartup + 20f;
    // Polls once per frame until the intro, boss presentation, room transition, warden arrival and
    // pending-arrival flags are all clear, or the deadline passes.
    while ((IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning || IsRiftWardenArrivalActive || bossArrivalPresentationPending)
        && Time.realtimeSinceStartup < overall)
        yield return null;
    // The loop above can end by the flags clearing or by timeout. Repeating the same five
    // conditions separates the two cases, and only a timeout with a flag still set reaches the
    // body.
    if (IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning || IsRiftWardenArrivalActive || bossArrivalPresentationPending)
    {
        Debug.LogError("[WardenAdaptReadiness] boss arrival did not finish");
        // Uses the same exit code as a failed final check, so an external runner sees one failure
        // code whether arrival stalled or a later assertion failed.
        Application.Quit(38);
        yield break;
    }
    // If several enemies report IsBoss, the last one seen in Enemies becomes the probe's boss.
    // With none, boss stays null and the final pass is false.
    EnemyAgent boss = null;
    foreach (var enemy in Enemies)
    {
        if (enemy == null) continue;
        // Each non-null enemy is made invulnerable, held for timing probes and disabled. Its own
        // behaviour then cannot move it or change its state while the probe measures positions and
        // counters.
        enemy.DevelopmentSetInvulnerable();
        enemy.DevelopmentHoldTimingProbe();
        enemy.enabled = false;
        if (enemy.IsBoss) boss = enemy;
    }
    // Fixed positions make the later screen-space and distance checks repeatable: the boss stands
    // at z=1.6 and the player at z=-4.15, 5.75 units in front of it along z.
    if (boss != null) boss.transform.position = new Vector3(0f, 0f, 1.6f);
    if (Player != null) Player.transform.position = new Vector3(0f, 1f, -4.15f);
    // slot counts placed companions. The first goes to x=-3.05 and every later one to x=3.05, so
    // more than two would overlap, and the final pass requires exactly two.
    var slot = 0;
    // Keeps the first non-null companion; it is the one handed to the boss's recovery-detection
    // probe further down.
    CoopCompanion safeCompanion = null;
    foreach (var companion in Companions)
    {
        if (companion == null) continue;
        if (safeCompanion == null) safeCompanion = companion;
        companion.enabled = false;
        companion.transform.position = new Vector3(slot == 0 ? -3.05f : 3.05f, 1f, -3.2f);
        slot++;
    }
    // The HUD may be missing. Every later HUD check tests for null and then counts as failed
    // rather than throwing.
    var hud = FindFirstObjectByType<AscentWorldUi>();
    // Waits at most 4 s of real time for the phase banner to clear before the announcements are
    // measured.
    var phaseTimeout = Time.realtimeSinceStartup + 4f;
    while (hud != null && hud.BossPhaseBannerActive && Time.realtimeSinceStartup < phaseTimeout)
        yield return null;
    // The reasons, actions, directValues and fileNames arrays are read with the same index. Reason
    // i must produce action i, exact announcement text i and screenshot file i, so all four must
    // keep the same order and length.
    var reasons = new[] { BossRuneAdaptReason.Hit, BossRuneAdaptReason.DirectDodge, BossRuneAdaptReason.AllyIntercept };
    // Static self-tests that run without the scene's live objects. Each returns a pass flag, and
    // its out values are used only in the summary logs.
    var comboFairness = EnemyAgent.DevelopmentProbeRiftWardenComboFairness(
        out var comboSubstitutions, out var comboMinimumReaction, out var comboDirectRepeats);
    var sweepGuidance = EnemyAgent.DevelopmentProbePrismSweepGuidance(
        out var sweepGuidanceSamples, out var sweepGuidanceUnsafe,
        out var sweepGuidanceNonNearest, out var sweepGuidanceCoverage);
    var sweepArrivalHysteresis = BossPrismSweepSafeMarker.DevelopmentProbeArrivalHysteresis(
        out var sweepArrivalConfirmations, out var sweepArrivalHeldFrames, out var sweepArrivalReleases);
    var sweepSafetyLostLayout = AscentWorldUi.DevelopmentProbeSafetyLostHudResponsiveLayout(
        out var sweepLayoutViewportWidth, out var sweepLayoutCenteredMargin,
        out var sweepLayoutCompact);
    var recoveryPacing = EnemyAgent.DevelopmentProbeRiftWardenPartyRecoveryPacing(
        out var recoverySubstitutions, out var recoveryMajor, out var recoveryQueuedPreserved);
    var recoveryDowned = false;
    var recoveryRestored = false;
    // Instance probes need the boss. When it is null the && skips the call, the flag is false, and
    // the out variables keep the defaults assigned just above for the log.
    var recoveryDetectionOk = boss != null && boss.DevelopmentProbeRiftWardenPartyRecoveryDetection(
        safeCompanion, out recoveryDowned, out recoveryRestored);
    var recoveryGrace = 0f;
    var recoveryResume = 0f;
    var recoveryQueued = false;
    var recoveryResumeOk = boss != null && boss.DevelopmentProbeRiftWardenRecoveryResumeGrace(
        out recoveryGrace, out recoveryResume, out recoveryQueued);
    // Expected mapping, index by index: Hit gives BossPulse, DirectDodge gives BossPrismCage, and
    // AllyIntercept gives BossPrismSweep.
    var actions = new[] { NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossPrismCage, NetworkEnemyAction.BossPrismSweep };
    // Compared with == against the HUD's announcement text, so any change in wording or spacing in
    // the presenter must be mirrored here.
    var directValues = new[]
    {
        "보스 후속 공격 · NOX 룬 피격 → 균열 파동",
        "보스 후속 공격 · NOX 룬 회피 → 프리즘 감옥",
        "보스 후속 공격 · BRAM+NOX 동료가 룬 차단 → 프리즘 회전"
    };
    var fileNames = new[] { "WardenAdaptWound.png", "WardenAdaptDodge.png", "WardenAdaptIntercept.png" };
    // Captures go under persistentDataPath/CombatCaptures/WardenAdapt. CreateDirectory does
    // nothing if the folder already exists, and files from earlier runs are overwritten.
    var captureDir = Path.Combine(Application.persistentDataPath, "CombatCaptures", "WardenAdapt");
    // With the Null graphics device, as in a run without graphics, there is no frame to read back.
    // Capture is skipped and each screenshot step counts as passed.
    var nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
    if (!nullGraphics) Directory.CreateDirectory(captureDir);
    // Baselines for the global presentation counters. For example, duplicateActions later equals
    // the current count minus presentationStart and must be exactly 4: the three reasons plus the
    // offscreen presentation.
    var presentationStart = NetworkEnemyAgent.DevelopmentBossRuneAdaptPresentations;
    var worldStart = BossRuneAdaptWorldIndicator.Presentations;
    var worldCompleteStart = BossRuneAdaptWorldIndicator.CompletedPresentations;
    var cueStart = CombatFeedback.BossRuneAdaptOffscreenSignalsPlayed;
    // Per-reason tallies, each of which must reach 3. A reason that fails one check lowers only
    // that tally, so the summary log shows which kind of check failed.
    var reasonAction = 0;
    var reasonWorld = 0;
    var reasonLabel = 0;
    var reasonDirection = 0;
    var reasonCapture = 0;
    var captureFiles = new string[fileNames.Length];
    for (var reasonIndex = 0; reasonIndex < reasons.Length; reasonIndex++)
    {
        // Presents the adapt for one reason. One frame lets the HUD react, and waiting for end of
        // frame makes sure rendering has finished before text is read and pixels are copied.
        var action = NetworkEnemyAgent.DevelopmentPresentBossRuneAdapt(boss, reasons[reasonIndex]);
        yield return null;
        yield return new WaitForEndOfFrame();
        // Both the returned action and the exact announcement text must match for this reason to
        // count.
        if (action == actions[reasonIndex] && hud != null
            && hud.WardenAdaptAnnouncementText == directValues[reasonIndex])
            reasonAction++;
        if (hud != null && hud.WardenAdaptAnnouncementFits) reasonWorld++;
        if (hud != null && hud.WardenAdaptAnnouncementFramed) reasonLabel++;
        // The last presented color counts as correct when the squared RGBA distance to the
        // expected action color is below 0.0001, that is, within a distance of 0.01.
        var expectedColor = NetworkEnemyAgent.BossRuneAdaptColor(actions[reasonIndex]);
        if (((Vector4)(NetworkEnemyAgent.DevelopmentLastBossRuneAdaptColor - expectedColor)).sqrMagnitude < 0.0001f)
            reasonDirection++;
        // In a Null graphics run the path slot holds a marker string instead of a file path, so
        // the array stays fully filled.
        captureFiles[reasonIndex] = nullGraphics
            ? "not-captured-null-graphics"
            : Path.Combine(captureDir, fileNames[reasonIndex]);
        if (!nullGraphics)
        {
            // Native HUD screenshots read the back buffer. Freeze only this
            // single already-rendered frame for the probe capture.
            var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            // ReadPixels runs after WaitForEndOfFrame, when the finished frame is available. The
            // texture matches the screen size, so the whole view is copied from the origin.
            texture.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
            texture.Apply(false, false);
            File.WriteAllBytes(captureFiles[reasonIndex], texture.EncodeToPNG());
            // Destroy releases the texture's native memory. Without it, each of the three captures
            // would keep a screen-sized texture alive.
            Destroy(texture);
            // A capture counts only if the file exists after writing.
            if (File.Exists(captureFiles[reasonIndex])) reasonCapture++;
        }
        else reasonCapture++;
        // Spaces consecutive reasons by 0.42 s of real time before the next presentation starts.
        yield return new WaitForSecondsRealtime(0.42f);
    }
    // The boss is moved 22 units along x before a fourth DirectDodge presentation. The loop below
    // then waits up to 1 s for the HUD's offscreen adapt marker to become active.
    if (boss != null) boss.transform.position = new Vector3(22f, 0f, 1.6f);
    NetworkEnemyAgent.DevelopmentPresentBossRuneAdapt(boss, BossRuneAdaptReason.DirectDodge, 4);
    var markerTimeout = Time.realtimeSinceStartup + 1f;
    while (hud != null && !hud.BossRuneAdaptOffscreenActive
        && Time.realtimeSinceStartup < markerTimeout) yield return null;
    yield return new WaitForEndOfFrame();
    var reasonOffscreen = hud != null && hud.BossRuneAdaptOffscreenActive;
    var reasonOffscreenFramed = hud != null && hud.BossRuneAdaptOffscreenFramed;
    // The offscreen text must contain both expected fragments for the dodge-to-cage case. Exactly
    // one new offscreen cue must have played, it must be BossPrismCageWindup, and its spatial
    // blend must be 0.94 within 0.001.
    var reasonOffscreenKorean = hud != null && hud.BossRuneAdaptOffscreenText.Contains("NOX 룬 회피")
        && hud.BossRuneAdaptOffscreenText.Contains("프리즘 감옥 · 중앙 유지");
    var reasonOffscreenUnique = hud != null && hud.BossRuneAdaptOffscreenPresentations == 1;
    var reasonOffscreenCue = CombatFeedback.BossRuneAdaptOffscreenSignalsPlayed - cueStart == 1
        && CombatFeedback.LastBossRuneAdaptOffscreenCue == CombatCue.BossPrismCageWindup
        && Mathf.Abs(CombatFeedback.LastBossRuneAdaptOffscreenSpatialBlend - 0.94f) < 0.001f;
    // Folds the offscreen checks and the HUD's own Korean-fit check into one flag. Any single
    // failure clears it.
    var reasonSynchronized = reasonOffscreen && reasonOffscreenFramed
        && reasonOffscreenKorean && reasonOffscreenUnique && reasonOffscreenCue;
    reasonSynchronized &= hud != null && hud.DevelopmentRuneAdaptKoreanFits();
    // This capture is for visual inspection only. Its returned path is not checked here, unlike
    // the safety-lost capture further down.
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenAdaptOffscreenKorean.png");
    // Without a HUD the layout counts fall back to 0, 0 and -1, so the log can tell a missing HUD
    // apart from a layout with no overlaps.
    var edgeGuidanceLayout = hud != null && hud.DevelopmentProbeEdgeGuidanceCollisionLayout();
    var edgeGuidanceActive = hud?.EdgeGuidanceLayoutActiveCount ?? 0;
    var edgeGuidanceResolutions = hud?.EdgeGuidanceOverlapResolutions ?? 0;
    var edgeGuidanceResidual = hud?.EdgeGuidanceResidualOverlaps ?? -1;
    // Returns the boss to the centre before the recovery-pacing steps.
    if (boss != null) boss.transform.position = new Vector3(0f, 0f, 1.6f);

    // Baselines for the reassess signal and the pacing presentations. Each must rise by exactly 1
    // for recoveryPaced.
    var recoveryWardenStart = CombatFeedback.WardenReassessSignalsPlayed;
    var recoveryPatternStart = NetworkEnemyAgent.DevelopmentBossRecoveryPacingPresentations;
    var recoveryResponded = NetworkEnemyAgent.DevelopmentPresentBossRecoveryPacing(boss, true);
    yield return null;
    yield return new WaitForEndOfFrame();
    // The boss's EnemyVisual is read right after the response and again 2.8 s later. It also backs
    // the resume checks, so its absence fails both.
    var recoveryPairAfterResponse = boss != null ? boss.GetComponent<EnemyVisual>() : null;
    var recoveryKoreanResponse = hud != null && hud.WardenRecoveryAnnouncementActive
        && hud.WardenRecoveryAnnouncementText.Contains("후속 공격 보류")
        && hud.WardenRecoveryAnnouncementFits && hud.WardenRecoveryAnnouncementFramed;
    // After 2.8 s of real time the pacing and its announcement must still be active, so a
    // presentation that ends sooner fails sustainedRecoveryResponse.
    yield return new WaitForSecondsRealtime(2.8f);
    yield return new WaitForEndOfFrame();
    var sustainedRecoveryResponse = recoveryPairAfterResponse != null
        && recoveryPairAfterResponse.BossRecoveryPacingActive
        && hud != null && hud.WardenRecoveryAnnouncementActive;
    recoveryKoreanResponse &= hud != null && hud.DevelopmentRecoveryKoreanFits();
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenRecoveryKorean.png");
    // Baselines for the first resume: one resume signal, one resume count and one world indicator
    // presentation are expected.
    var resumeWardenStart = CombatFeedback.WardenResumeSignalsPlayed;
    var resumeMarkerStart = NetworkEnemyAgent.DevelopmentBossRecoveryPacingResumes;
    var resumeMarkerPresentationStart = BossRecoveryResumeWorldIndicator.Presentations;
    var resumeMarkerCompleteStart = BossRecoveryResumeWorldIndicator.CompletedPresentations;
    // The boss is placed 18 units along x for the resume, and the resume offscreen marker must
    // then be active.
    if (boss != null) boss.transform.position = new Vector3(18f, 0f, 1.6f);
    // Puts the player through a downed restore and a revive so revive protection is active when
    // the resume is presented. resumeProtected later requires IsReviveProtected to still be true.
    Player.RestoreCheckpointDowned(24f, 0.25f);
    Player.Revive();
    // Resume with no queued action. This is the first of three resumes, and the universal release
    // check later expects exactly three world indicator presentations.
    var resumed = NetworkEnemyAgent.DevelopmentPresentBossRecoveryResume(boss,
        NetworkEnemyAction.None);
    yield return null;
    yield return new WaitForEndOfFrame();
    // Size floors depend on the platform: 180 px diameter and 3 px lines on mobile, 150 px and 2.4
    // px elsewhere.
    var resumeWorldOk = BossRecoveryResumeWorldIndicator.Presentations == resumeMarkerPresentationStart + 1
        && BossRecoveryResumeWorldIndicator.ActiveCount == 1
        && BossRecoveryResumeWorldIndicator.MinimumScreenDiameter >= (Application.isMobilePlatform ? 180f : 150f)
        && BossRecoveryResumeWorldIndicator.MinimumLineWidth >= (Application.isMobilePlatform ? 3f : 2.4f);
    var resumeOffscreenOk = hud != null && hud.BossRecoveryResumeOffscreenActive
        && hud.BossRecoveryResumeOffscreenPresentations == 1
        && hud.BossRecoveryResumeOffscreenText.Contains("보스 공격 재개")
        && hud.BossRecoveryResumeOffscreenText.Contains("공격까지")
        && hud.BossRecoveryResumeOffscreenFramed
        && hud.BossRecoveryResumeLayoutCollisionFree;
    // Just after the resume more than 0.8 s of grace must remain. Exactly one new resume signal
    // with spatial blend 0.86 is required, and the pacing visual must have ended with exactly one
    // resume.
    var resumeOk = resumed && recoveryPairAfterResponse != null
        && !recoveryPairAfterResponse.BossRecoveryPacingActive
        && recoveryPairAfterResponse.BossRecoveryPacingResumes == 1
        && NetworkEnemyAgent.DevelopmentBossRecoveryPacingResumes == resumeMarkerStart + 1
        && NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > 0.8f
        && hud != null && hud.WardenResumeAnnouncementActive
        && hud.WardenResumeAnnouncementText.Contains("공격까지")
        && hud.WardenResumeAnnouncementFits
        && hud.WardenResumeAnnouncementFramed
        && CombatFeedback.WardenResumeSignalsPlayed == resumeWardenStart + 1
        && Mathf.Abs(CombatFeedback.LastWardenResumeSpatialBlend - 0.86f) < 0.001f
        && resumeWorldOk && resumeOffscreenOk;
    // recoveryPaced includes resumeOk and later resumeProtected, so a resume failure also shows up
    // as a pacing failure in the log.
    var recoveryPaced = recoveryResponded && recoveryPairAfterResponse != null
        && recoveryPairAfterResponse.BossRecoveryPacingPrismResponses > 0
        && NetworkEnemyAgent.DevelopmentBossRecoveryPacingPresentations == recoveryPatternStart + 1
        && CombatFeedback.WardenReassessSignalsPlayed == recoveryWardenStart + 1
        && Mathf.Abs(CombatFeedback.LastWardenReassessSpatialBlend - 0.86f) < 0.001f
        && recoveryKoreanResponse && sustainedRecoveryResponse
        && resumeOk;
    var resumeProtected = Player.IsReviveProtected
        && hud != null && hud.DevelopmentRecoveryKoreanFits();
    recoveryPaced &= resumeProtected;
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenResumeProtectedKorean.png");
    // The resume event resets transient presentation, so verify the readable
    // countdown before any expired protection can play the delayed warning.
    while (NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > 0.01f) yield return null;
    // Once grace is at or below 0.01 s, priming the cage timing should start a pending attack. The
    // handoff must then be its first presentation, within 1 px of the resume marker, and with no
    // duplicate offscreen threat indicators.
    boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
    yield return null;
    yield return new WaitForEndOfFrame();
    var resumeHandoffOk = hud != null && hud.BossRecoveryResumeHandoffActive
        && hud.BossRecoveryResumeHandoffPresentations == 1
        && hud.BossRecoveryResumeHandoffText.Contains("프리즘 감옥")
        && hud.BossRecoveryResumeHandoffText.Contains("중앙 유지")
        && hud.BossRecoveryResumeHandoffPositionDelta <= 1f
        && hud.BossRecoveryResumeLayoutCollisionFree
        && hud.OffscreenThreatIndicatorsVisible == 0;
    // By this point revive protection must have ended, and the attack warning must be shown while
    // the resume announcement is gone.
    var resumeAttackWindowVisible = !Player.IsReviveProtected && hud != null
        && hud.DevelopmentRecoveryKoreanFits()
        && hud.BossAttackWarningActive && !hud.WardenResumeAnnouncementActive;
    resumeHandoffOk &= resumeAttackWindowVisible;
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenResumeCageKorean.png");
    Debug.Log($"[WardenRecoveryKoreanProbe] protectedAtResume={resumeProtected} protectionExpiredAtAttack={resumeAttackWindowVisible} checkpointFixture=True");
    // Resolving the pending cage must release both the handoff and the resume offscreen marker.
    boss?.DevelopmentResolvePendingBossRuneAction(NetworkEnemyAction.BossPrismCage);
    yield return null;
    yield return new WaitForEndOfFrame();
    var resumeHandoffReleased = hud != null && !hud.BossRecoveryResumeHandoffActive
        && !hud.BossRecoveryResumeOffscreenActive;

    // The handoff must cover the pending sweep's hidden arming, not merely the
    // moment its identity is revealed behind the recovery marker.
    var sweepPresentationStart = BossPrismSweepSafeMarker.Presentations;
    // Baselines for the sweep marker, arrival feedback and departure feedback. Arrival feedback
    // must later rise by 1 and then by 2 in total, and departure feedback by 1.
    var sweepCompleteStart = BossPrismSweepSafeMarker.CompletedPresentations;
    var sweepUpdatesStart = BossPrismSweepSafeMarker.TargetUpdates;
    var sweepRouteUpdatesStart = BossPrismSweepSafeMarker.RouteReadabilityUpdates;
    var arrivalVfxStart = CombatVfx.PrismSweepSafeArrivalPresentations;
    var arrivalSignalStart = CombatFeedback.PrismSweepSafeArrivalSignalsPlayed;
    var arrivalHapticStart = CombatFeedback.PrismSweepSafeArrivalHapticRequests;
    var departureVfxStart = CombatVfx.PrismSweepSafetyLostPresentations;
    var departureSignalStart = CombatFeedback.PrismSweepSafetyLostSignalsPlayed;
    var departureHapticStart = CombatFeedback.PrismSweepSafetyLostHapticRequests;
    var sweepHudStart = hud?.BossPrismSweepSafetyLostHudPresentations ?? 0;
    var sweepHudReleaseStart = hud?.BossPrismSweepSafetyLostHudReleases ?? 0;
    // Second resume, now with a sweep queued. After the whole grace plus 0.32 s, and before the
    // sweep is primed, the handoff must still be pending and the offscreen text must already name
    // the sweep.
    var sweepResumed = NetworkEnemyAgent.DevelopmentPresentBossRecoveryResume(boss,
        NetworkEnemyAction.BossPrismSweep);
    yield return null;
    yield return new WaitForEndOfFrame();
    while (NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > 0.01f) yield return null;
    yield return new WaitForSecondsRealtime(0.32f);
    yield return new WaitForEndOfFrame();
    var sweepHandoffOk = sweepResumed && hud != null
        && hud.BossRecoveryResumeHandoffPending
        && hud.BossRecoveryResumeOffscreenText.Contains("공격 임박")
        && hud.BossRecoveryResumeOffscreenText.Contains("프리즘 회전")
        && hud.BossRecoveryResumeHandoffPositionDelta <= 1f
        && hud.OffscreenThreatIndicatorsVisible == 0;
    sweepHandoffOk &= hud != null && hud.DevelopmentRecoveryKoreanFits();
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenResumePendingKorean.png");
    // After priming the sweep, the expected safe point and quadrant come from
    // NearestPrismSweepSafePosition using the boss's current prism centre, prism direction and the
    // player's position. The HUD guidance must equal CombatHudText.SweepMove for that quadrant.
    boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
    yield return null;
    yield return new WaitForEndOfFrame();
    var sweepExpectedQuadrant = string.Empty;
    var sweepExpectedSafe = Vector3.zero;
    if (boss != null && Player != null)
        sweepExpectedSafe = EnemyAgent.NearestPrismSweepSafePosition(
            boss.CurrentPrismCenter, boss.CurrentPrismDirection,
            Player.transform.position, out sweepExpectedQuadrant);
    var sweepHandoffGuidance = hud?.BossRecoveryResumeSweepGuidance ?? string.Empty;
    // The handoff count must now be 2, the cage handoff plus this sweep handoff.
    var sweepHandoffGuidanceOk = hud != null && hud.BossRecoveryResumeHandoffActive
        && hud.BossRecoveryResumeHandoffPresentations == 2
        && hud.BossRecoveryResumeHandoffText.Contains("프리즘 회전")
        && hud.BossRecoveryResumeHandoffText.Contains(CombatHudText.SweepMove(sweepExpectedQuadrant))
        && sweepHandoffGuidance == CombatHudText.SweepMove(sweepExpectedQuadrant)
        && hud.BossRecoveryResumeHandoffPositionDelta <= 1f
        && hud.OffscreenThreatIndicatorsVisible == 0;
    sweepHandoffGuidanceOk &= hud != null && hud.DevelopmentRecoveryKoreanFits();
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenResumeSweepKorean.png");
    // The marker must be this run's first sweep presentation, sit within 0.01 units of the
    // expected safe point, and draw 8 prism, 2 shaft and 3 arrow points.
    var sweepMarkerOk = BossPrismSweepSafeMarker.Presentations
            == sweepPresentationStart + 1
        && BossPrismSweepSafeMarker.ActiveCount == 1
        && BossPrismSweepSafeMarker.LastQuadrant == sweepExpectedQuadrant
        && Vector3.Distance(BossPrismSweepSafeMarker.LastSafePosition,
            sweepExpectedSafe) <= 0.01f
        && BossPrismSweepSafeMarker.LastPrismPointCount == 8
        && BossPrismSweepSafeMarker.LastShaftPointCount == 2
        && BossPrismSweepSafeMarker.LastArrowPointCount == 3
        && BossPrismSweepSafeMarker.MinimumWorldDiameter >= 1.8f
        && BossPrismSweepSafeMarker.MinimumWorldLineWidth >= 0.1f
        && BossPrismSweepSafeMarker.TargetUpdates > sweepUpdatesStart;
    // The chevron cap is 4 on mobile and 6 elsewhere. The route must be longer than 10 units, show
    // exactly the cap, and hold three points per chevron, for example 6 × 3 = 18 points on desktop
    // and 12 on mobile.
    var sweepGuidanceChevronCap = Application.isMobilePlatform ? 4 : 6;
    var sweepGuidanceMinimumLineWidth = Application.isMobilePlatform ? 3.1f : 2.5f;
    var sweepGuidanceMaximumWorldLine = Application.isMobilePlatform ? 0.281f : 0.241f;
    var sweepGuidanceMinimumLine = BossPrismSweepSafeMarker.LastRouteMinimumScreenLineWidth;
    var firstGuidanceChevron = BossPrismSweepSafeMarker.LastFirstRouteChevronViewport;
    var firstGuidanceChevronInside = BossPrismSweepSafeMarker
        .LastFirstRouteChevronInsideViewport;
    var sweepGuidanceMaxWorldLine = BossPrismSweepSafeMarker.MaximumRouteWorldLineWidth;
    var sweepGuidanceLayoutOk = BossPrismSweepSafeMarker.LastRouteChevronCount == sweepGuidanceChevronCap
        && BossPrismSweepSafeMarker.LastRoutePointCount
            == sweepGuidanceChevronCap * 3
        && BossPrismSweepSafeMarker.MaximumRouteChevronCount <= sweepGuidanceChevronCap
        && BossPrismSweepSafeMarker.LastRouteDistance > 10f
        && BossPrismSweepSafeMarker.LastRouteSpan > 5f
        && firstGuidanceChevronInside
        && sweepGuidanceMinimumLine >= sweepGuidanceMinimumLineWidth
        && sweepGuidanceMaxWorldLine <= sweepGuidanceMaximumWorldLine
        && BossPrismSweepSafeMarker.RouteReadabilityUpdates > sweepRouteUpdatesStart;
    // Resolving the sweep must clear the handoff and the marker and add exactly one completed
    // marker presentation.
    boss?.DevelopmentResolvePendingBossRuneAction(NetworkEnemyAction.BossPrismSweep);
    yield return null;
    yield return new WaitForEndOfFrame();
    var sweepHandoffReleased = hud != null && !hud.BossRecoveryResumeHandoffActive
        && !hud.BossRecoveryResumeOffscreenActive
        && BossPrismSweepSafeMarker.ActiveCount == 0
        && BossPrismSweepSafeMarker.CompletedPresentations == sweepCompleteStart + 1;

    // Third resume with a sweep queued but never primed. After the grace plus 0.72 s the handoff
    // must have timed out exactly once, its count must stay at 2, and no new sweep marker may have
    // been presented.
    var normalResumed = NetworkEnemyAgent.DevelopmentPresentBossRecoveryResume(boss,
        NetworkEnemyAction.BossPrismSweep);
    yield return null;
    yield return new WaitForEndOfFrame();
    while (NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > 0.01f) yield return null;
    yield return new WaitForSecondsRealtime(0.72f);
    yield return new WaitForEndOfFrame();
    var normalDone = normalResumed && hud != null
        && hud.BossRecoveryResumeHandoffTimeouts == 1
        && !hud.BossRecoveryResumeHandoffPending
        && !hud.BossRecoveryResumeHandoffActive
        && !hud.BossRecoveryResumeOffscreenActive
        && hud.BossRecoveryResumeHandoffPresentations == 2
        && BossPrismSweepSafeMarker.Presentations == sweepPresentationStart + 1
        && BossPrismSweepSafeMarker.ActiveCount == 0;
    // A sweep primed directly, without a resume. It must become the second marker presentation and
    // must not raise the resume handoff.
    if (boss != null) boss.transform.position = new Vector3(0f, 0f, 1.6f);
    var arrivalTargetUpdatesStart = BossPrismSweepSafeMarker.TargetUpdates;
    boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
    yield return null;
    yield return new WaitForEndOfFrame();
    var arrivalQuadrant = string.Empty;
    var arrivalSafe = Vector3.zero;
    if (boss != null && Player != null)
        arrivalSafe = EnemyAgent.NearestPrismSweepSafePosition(
            boss.CurrentPrismCenter, boss.CurrentPrismDirection,
            Player.transform.position, out arrivalQuadrant);
    // Marker geometry depends on arrival. When arrival is confirmed the shaft and arrow have 0
    // points, otherwise 2 and 3, so the check holds whichever state the player starts in.
    var sweepArrivalMarkerOk = BossPrismSweepSafeMarker.LastPrismPointCount == 8
        && (BossPrismSweepSafeMarker.LastArrivalConfirmed
            ? BossPrismSweepSafeMarker.LastShaftPointCount == 0
                && BossPrismSweepSafeMarker.LastArrowPointCount == 0
            : BossPrismSweepSafeMarker.LastShaftPointCount == 2
                && BossPrismSweepSafeMarker.LastArrowPointCount == 3);
    var sweepArrivalCue = hud != null && hud.BossPrismSweepWorldGuidanceActive
        && hud.BossPrismSweepWorldGuidanceQuadrant == arrivalQuadrant
        && !hud.BossRecoveryResumeHandoffActive
        && !hud.BossRecoveryResumeOffscreenActive
        && BossPrismSweepSafeMarker.Presentations == sweepPresentationStart + 2
        && BossPrismSweepSafeMarker.ActiveCount == 1
        && BossPrismSweepSafeMarker.LastQuadrant == arrivalQuadrant
        && Vector3.Distance(BossPrismSweepSafeMarker.LastSafePosition,
            arrivalSafe) <= 0.01f
        && sweepArrivalMarkerOk
        && BossPrismSweepSafeMarker.TargetUpdates > arrivalTargetUpdatesStart;
    // Arrival needs the route shorter than 1.85 units with no chevrons or points drawn. The
    // highest chevron count seen must still stay within the cap.
    var sweepArrivalVisual = BossPrismSweepSafeMarker.LastRouteDistance < 1.85f
        && BossPrismSweepSafeMarker.LastRouteChevronCount == 0
        && BossPrismSweepSafeMarker.LastRoutePointCount == 0
        && BossPrismSweepSafeMarker.MaximumRouteChevronCount
            <= sweepGuidanceChevronCap;
    // Arrival must give exactly one VFX, one audio signal and one haptic request. Both recorded
    // positions must be within 0.01 of the safe point, with spatial blend 0.86.
    var sweepArrivalFeedback = BossPrismSweepSafeMarker.LastArrivalConfirmed
        && CombatVfx.PrismSweepSafeArrivalPresentations == arrivalVfxStart + 1
        && CombatFeedback.PrismSweepSafeArrivalSignalsPlayed == arrivalSignalStart + 1
        && CombatFeedback.PrismSweepSafeArrivalHapticRequests == arrivalHapticStart + 1
        && Vector3.Distance(CombatVfx.LastPrismSweepSafeArrivalPosition,
            arrivalSafe) <= 0.01f
        && Vector3.Distance(CombatFeedback.LastPrismSweepSafeArrivalPosition,
            arrivalSafe) <= 0.01f
        && Mathf.Abs(CombatFeedback.LastPrismSweepSafeArrivalSpatialBlend - 0.86f) < 0.001f;
    sweepArrivalFeedback &= hud != null
        && hud.DevelopmentSweepGuidanceReady(arrived: true)
        && hud.DevelopmentSweepAttackInstructionReady(arrived: true);
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenSweepArrivalKorean.png");
    // Another downed restore and revive, then the player is moved 1.5 units from the safe point,
    // away from it along the flat line toward the player. For example, a safe point at (3,0,-2)
    // and the player at (0,1,-4.15) give the direction (-3,0,-2.15) and a new position of about
    // (1.78,1,-1.13).
    Player.RestoreCheckpointDowned(24f, 0.25f);
    Player.Revive();
    var coverDepartureDirection = Vector3.forward;
    if (Player != null)
    {
        coverDepartureDirection = Player.transform.position - arrivalSafe;
        coverDepartureDirection.y = 0f;
        // If the player stands within 0.1 units of the safe point horizontally, normalizing would
        // be unstable, so world forward is used instead.
        if (coverDepartureDirection.sqrMagnitude < 0.01f)
            coverDepartureDirection = Vector3.forward;
        var insideCover = arrivalSafe + coverDepartureDirection.normalized * 1.5f;
        insideCover.y = Player.transform.position.y;
        Player.transform.position = insideCover;
    }
    yield return null;
    yield return new WaitForEndOfFrame();
    // Distance is measured on the x–z plane only, and must be at least 1.35 for the 1.5-unit
    // displacement.
    var departureFeedbackSafeDelta = Vector2.Distance(
        new Vector2(BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition.x,
            BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition.z),
        new Vector2(BossPrismSweepSafeMarker.LastDepartureFeedbackPlayerPosition.x,
            BossPrismSweepSafeMarker.LastDepartureFeedbackPlayerPosition.z));
    var sweepDepartureFeedback = !BossPrismSweepSafeMarker.LastArrivalConfirmed
        && CombatVfx.PrismSweepSafetyLostPresentations == departureVfxStart + 1
        && CombatFeedback.PrismSweepSafetyLostSignalsPlayed == departureSignalStart + 1
        && CombatFeedback.PrismSweepSafetyLostHapticRequests == departureHapticStart + 1
        && Vector3.Distance(CombatVfx.LastPrismSweepSafetyLostPosition,
            arrivalSafe) <= 0.01f
        && Vector3.Distance(CombatFeedback.LastPrismSweepSafetyLostPosition,
            arrivalSafe) <= 0.01f
        && Mathf.Abs(CombatFeedback.LastPrismSweepSafetyLostSpatialBlend - 0.86f) < 0.001f
        && departureFeedbackSafeDelta >= 1.35f
        && BossPrismSweepSafeMarker.LastShaftPointCount == 2
        && BossPrismSweepSafeMarker.LastArrowPointCount == 3;
    var sweepDepartureHudDistance = hud?.BossPrismSweepSafetyLostHudDistance ?? -1f;
    var sweepDepartureHudRemaining = hud?.BossPrismSweepSafetyLostHudRemaining ?? -1f;
    var sweepDepartureHudUpdates = hud?.BossPrismSweepSafetyLostHudUpdates ?? 0;
    // The HUD text must start with the safety-lost prefix naming the arrival quadrant and show the
    // 1.5 m distance. Exactly one new HUD presentation is allowed.
    var sweepDepartureHudOk = hud != null
        && hud.BossPrismSweepSafetyLostHudActive
        && hud.BossPrismSweepSafetyLostHudText.StartsWith("안전 구역 이탈 · " + arrivalQuadrant + " 복귀")
        && hud.BossPrismSweepSafetyLostHudText.Contains("1.5m ·")
        && sweepDepartureHudRemaining > 0f
        && hud.BossPrismSweepSafetyLostHudPresentations == sweepHudStart + 1
        && hud.BossPrismSweepSafetyLostHudFits
        && hud.BossPrismSweepSafetyLostHudFramed;

    // The player is moved to 2 units out and the sweep timing is advanced by 0.25 s. The HUD
    // distance must rise by more than 0.4, from about 1.5 to at least 1.99, and the remaining time
    // must fall by at least 0.24.
    if (Player != null)
    {
        var insideMovement = arrivalSafe + coverDepartureDirection.normalized * 2f;
        insideMovement.y = Player.transform.position.y;
        Player.transform.position = insideMovement;
    }
    var insideMovementOk = boss != null
        && boss.DevelopmentAdvanceBossActionTimingProbe(
            NetworkEnemyAction.BossPrismSweep, 0.25f);
    yield return null;
    yield return new WaitForEndOfFrame();
    var sweepInsideMovementHud = insideMovementOk && hud != null
        && hud.BossPrismSweepSafetyLostHudActive
        && hud.BossPrismSweepSafetyLostHudDistance >= 1.99f
        && hud.BossPrismSweepSafetyLostHudDistance
            > sweepDepartureHudDistance + 0.4f
        && hud.BossPrismSweepSafetyLostHudRemaining
            <= sweepDepartureHudRemaining - 0.24f
        && hud.BossPrismSweepSafetyLostHudUpdates > sweepDepartureHudUpdates
        && hud.BossPrismSweepSafetyLostHudText.Contains("2.0m ·")
        && hud.BossPrismSweepSafetyLostHudFits
        && hud.BossPrismSweepSafetyLostHudFramed;
    // Unlike the other captures, this one's path is checked for existence unless graphics are
    // Null.
    var sweepDepartureCapture = DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenSweepSafetyLost.png");
    var sweepDepartureCaptureOk = nullGraphics || File.Exists(sweepDepartureCapture);
    var sweepDepartureOk = sweepDepartureHudOk
        && sweepInsideMovementHud
        && sweepDepartureCaptureOk;
    sweepDepartureOk &= hud != null
        && hud.DevelopmentSweepGuidanceReady(arrived: false)
        && hud.DevelopmentSweepAttackInstructionReady(arrived: false);
    // Putting the player back on the safe point must reconfirm arrival and release the safety-lost
    // HUD once. Arrival feedback is then two of each since its baseline.
    if (Player != null)
    {
        var returnDirection = arrivalSafe;
        returnDirection.y = Player.transform.position.y;
        Player.transform.position = returnDirection;
    }
    yield return null;
    yield return new WaitForEndOfFrame();
    var sweepArrivalReleased = BossPrismSweepSafeMarker.LastArrivalConfirmed
        && hud != null && !hud.BossPrismSweepSafetyLostHudActive
        && hud.BossPrismSweepSafetyLostHudReleases == sweepHudReleaseStart + 1
        && CombatVfx.PrismSweepSafeArrivalPresentations == arrivalVfxStart + 2
        && CombatFeedback.PrismSweepSafeArrivalSignalsPlayed == arrivalSignalStart + 2
        && CombatFeedback.PrismSweepSafeArrivalHapticRequests == arrivalHapticStart + 2;
    sweepArrivalReleased &= hud != null
        && hud.DevelopmentSweepGuidanceReady(arrived: true)
        && hud.DevelopmentSweepAttackInstructionReady(arrived: true);
    // The target HUD avoidance probe and label readability must also pass, and they are folded
    // into the re-entry result.
    var targetHudCases = 0;
    var targetHudAvoidanceOk = hud != null
        && hud.DevelopmentProbeTargetHudAvoidance(out targetHudCases)
        && hud.DevelopmentTargetLabelReadable(out _, out _);
    sweepArrivalReleased &= targetHudAvoidanceOk;
    Debug.Log($"[TargetHudAvoidanceProbe] cases={targetHudCases} projectedPositionFixtures=True passed={targetHudAvoidanceOk}");
    DevelopmentCaptureWardenImpactFrame(nullGraphics,
        captureDir, "WardenSweepReentryKorean.png");
    // The final resolve must release all sweep guidance and bring completed marker presentations
    // to two since the baseline.
    boss?.DevelopmentResolvePendingBossRuneAction(NetworkEnemyAction.BossPrismSweep);
    yield return null;
    yield return new WaitForEndOfFrame();
    var sweepFinalMarkersReleased = hud != null
        && !hud.BossPrismSweepWorldGuidanceActive
        && !hud.BossPrismSweepSafetyLostHudActive
        && BossPrismSweepSafeMarker.ActiveCount == 0
        && BossPrismSweepSafeMarker.CompletedPresentations == sweepCompleteStart + 2;
    sweepFinalMarkersReleased &= hud != null
        && !hud.BossPrismSweepArrivalHudActive;
    var performanceComplete = false;
    FramePerformanceSampler.Report performanceReport = default;
    // Measure runs as a nested coroutine and reports through the callback. The loop waits until
    // the callback has set the flag before the report is read.
    yield return FramePerformanceSampler.Measure("warden-adapt-visual", 3.2f,
        value => { performanceComplete = true; performanceReport = value; });
    while (!performanceComplete) yield return null;

    // The three resumes each presented a world indicator, so exactly three presentations and three
    // completions are expected, with none left active.
    var universalTransientMarkersReleased = BossRecoveryResumeWorldIndicator.Presentations
            == resumeMarkerPresentationStart + 3
        && BossRecoveryResumeWorldIndicator.CompletedPresentations
            == resumeMarkerCompleteStart + 3
        && BossRecoveryResumeWorldIndicator.ActiveCount == 0
        && hud != null
        && !hud.BossRecoveryResumeOffscreenActive;
    var duplicateActions = NetworkEnemyAgent.DevelopmentBossRuneAdaptPresentations - presentationStart;
    var worldShown = BossRuneAdaptWorldIndicator.Presentations - worldStart;
    var worldComplete = BossRuneAdaptWorldIndicator.CompletedPresentations - worldCompleteStart;
    // Exactly four adapt world indicators must have been shown, with at least one completed and
    // none active. Role mask bits 1 and 2 must both be set. The size floors are 118 px and 3.1 px
    // on mobile, 102 px and 2.5 px elsewhere, and the LOD scale may be at most 3.21.
    var worldOk = worldShown == 4 && worldComplete >= 1
        && BossRuneAdaptWorldIndicator.ActiveCount == 0
        && (BossRuneAdaptWorldIndicator.ReducedRoleMask & 0b0110) == 0b0110
        && BossRuneAdaptWorldIndicator.MinimumScreenDiameter >= (Application.isMobilePlatform ? 118f : 102f)
        && BossRuneAdaptWorldIndicator.MinimumLineWidth >= (Application.isMobilePlatform ? 3.1f : 2.5f)
        && BossRuneAdaptWorldIndicator.MaximumLodScale <= 3.21f;
    // These diagnostic logs only report values. None of them changes the pass result.
    Debug.Log($"[WardenSweepGuidance] samples={sweepGuidanceSamples} unsafe={sweepGuidanceUnsafe} nonNearest={sweepGuidanceNonNearest} quadrants=0x{sweepGuidanceCoverage:X} expected={sweepExpectedQuadrant} shown={sweepHandoffGuidance}/{sweepGuidance}");
    Debug.Log($"[WardenSweepSafeMarker] present={BossPrismSweepSafeMarker.Presentations - sweepPresentationStart}/complete={BossPrismSweepSafeMarker.CompletedPresentations - sweepCompleteStart}/active={BossPrismSweepSafeMarker.ActiveCount}/updates={BossPrismSweepSafeMarker.TargetUpdates - sweepUpdatesStart}/quadrant={BossPrismSweepSafeMarker.LastQuadrant}/positionError={Vector3.Distance(BossPrismSweepSafeMarker.LastSafePosition, arrivalSafe):0.000}m/geometry={BossPrismSweepSafeMarker.LastPrismPointCount}+{BossPrismSweepSafeMarker.LastShaftPointCount}+{BossPrismSweepSafeMarker.LastArrowPointCount}/route:{BossPrismSweepSafeMarker.LastRouteChevronCount}:{BossPrismSweepSafeMarker.LastRoutePointCount}@{BossPrismSweepSafeMarker.LastRouteDistance:0.00}m/max:{BossPrismSweepSafeMarker.MaximumRouteChevronCount}/{sweepGuidanceChevronCap}/world={BossPrismSweepSafeMarker.MinimumWorldDiameter:0.00}m/{BossPrismSweepSafeMarker.MinimumWorldLineWidth:0.000}m/delayed:{sweepMarkerOk}/{sweepGuidanceLayoutOk}/normal:{sweepArrivalCue}/{sweepArrivalVisual}/released:{sweepFinalMarkersReleased}");
    Debug.Log($"[WardenSweepGlobalMarker] onscreen={sweepArrivalCue}/released={sweepFinalMarkersReleased}/presentations={BossPrismSweepSafeMarker.Presentations - sweepPresentationStart}/completions={BossPrismSweepSafeMarker.CompletedPresentations - sweepCompleteStart}/updates={BossPrismSweepSafeMarker.TargetUpdates - arrivalTargetUpdatesStart}");
    Debug.Log($"[WardenSweepRoute] delayed={sweepGuidanceLayoutOk}/normal={sweepArrivalVisual}/chevrons={BossPrismSweepSafeMarker.LastRouteChevronCount}/points={BossPrismSweepSafeMarker.LastRoutePointCount}/distance={BossPrismSweepSafeMarker.LastRouteDistance:0.00}m/span={BossPrismSweepSafeMarker.LastRouteSpan:0.00}m/budget={BossPrismSweepSafeMarker.MaximumRouteChevronCount}/{sweepGuidanceChevronCap}/readability={sweepGuidanceMinimumLine:0.00}px/{BossPrismSweepSafeMarker.MinimumRouteScreenLineWidth:0.00}px/world:{sweepGuidanceMaxWorldLine:0.000}m/first:{firstGuidanceChevron.x:0.00},{firstGuidanceChevron.y:0.00}/{firstGuidanceChevronInside}/updates:{BossPrismSweepSafeMarker.RouteReadabilityUpdates - sweepRouteUpdatesStart}");
    Debug.Log($"[WardenSweepArrival] confirmations={sweepArrivalConfirmations}/1 held={sweepArrivalHeldFrames}/3 releases={sweepArrivalReleases}/1 runtime={BossPrismSweepSafeMarker.LastArrivalDistance:0.00}m/{BossPrismSweepSafeMarker.LastArrivalConfirmed} passed={sweepArrivalHysteresis}");
    Debug.Log($"[WardenSweepArrivalFeedback] vfx={CombatVfx.PrismSweepSafeArrivalPresentations - arrivalVfxStart}/2 audio={CombatFeedback.PrismSweepSafeArrivalSignalsPlayed - arrivalSignalStart}/2 haptic={CombatFeedback.PrismSweepSafeArrivalHapticRequests - arrivalHapticStart}/2 positionError={Vector3.Distance(CombatVfx.LastPrismSweepSafeArrivalPosition, arrivalSafe):0.000}m spatial={CombatFeedback.LastPrismSweepSafeArrivalSpatialBlend:0.00} first={sweepArrivalFeedback} reentry={sweepArrivalReleased}");
    Debug.Log($"[WardenSweepDepartureFeedback] vfx={CombatVfx.PrismSweepSafetyLostPresentations - departureVfxStart}/1 audio={CombatFeedback.PrismSweepSafetyLostSignalsPlayed - departureSignalStart}/1 haptic={CombatFeedback.PrismSweepSafetyLostHapticRequests - departureHapticStart}/1 distance={departureFeedbackSafeDelta:0.00}m positionError={Vector3.Distance(CombatVfx.LastPrismSweepSafetyLostPosition, arrivalSafe):0.000}m spatial={CombatFeedback.LastPrismSweepSafetyLostSpatialBlend:0.00} passed={sweepDepartureFeedback}");
    Debug.Log($"[WardenSweepSafetyLostHud] present={(hud == null ? -1 : hud.BossPrismSweepSafetyLostHudPresentations - sweepHudStart)}/1 release={(hud == null ? -1 : hud.BossPrismSweepSafetyLostHudReleases - sweepHudReleaseStart)}/1 active={hud?.BossPrismSweepSafetyLostHudActive} distance={sweepDepartureHudDistance:0.00}->{hud?.BossPrismSweepSafetyLostHudDistance ?? -1f:0.00}m remaining={sweepDepartureHudRemaining:0.00}->{hud?.BossPrismSweepSafetyLostHudRemaining ?? -1f:0.00}s updates={(hud == null ? -1 : hud.BossPrismSweepSafetyLostHudUpdates - sweepDepartureHudUpdates)} text='{hud?.LastBossPrismSweepSafetyLostHudText}' fits={hud?.BossPrismSweepSafetyLostHudFits} framed={hud?.BossPrismSweepSafetyLostHudFramed} screenshot={sweepDepartureCaptureOk}:{sweepDepartureCapture} initial={sweepDepartureHudOk} dynamic={sweepInsideMovementHud} reentry={sweepArrivalReleased}");
    Debug.Log($"[WardenSweepSafetyLostResponsive] width={sweepLayoutViewportWidth:0.0}/360 margin={sweepLayoutCenteredMargin:0.0}px compact={sweepLayoutCompact} passed={sweepSafetyLostLayout}");
    // Every probe flag must hold, together with exactly two placed companions, four adapt
    // presentations, three of each per-reason tally and a passing performance report.
    var pass = boss != null && slot == 2 && duplicateActions == 4
        && reasonAction == 3 && reasonWorld == 3 && reasonLabel == 3
        && reasonDirection == 3 && reasonCapture == 3
        && worldOk
        && reasonSynchronized
        && edgeGuidanceLayout
        && comboFairness && sweepGuidance && sweepArrivalHysteresis && sweepSafetyLostLayout
        && recoveryPacing && recoveryDetectionOk && recoveryResumeOk
        && recoveryPaced
        && universalTransientMarkersReleased
        && resumeHandoffOk
        && resumeHandoffReleased
        && sweepHandoffOk
        && sweepHandoffGuidanceOk
        && sweepMarkerOk
        && sweepGuidanceLayoutOk
        && sweepHandoffReleased
        && normalDone
        && sweepArrivalCue
        && sweepArrivalVisual
        && sweepArrivalFeedback
        && sweepDepartureFeedback
        && sweepDepartureOk
        && sweepArrivalReleased
        && sweepFinalMarkersReleased
        && performanceReport.Passed;
    Debug.Log($"[WardenAdaptVisualCapture] presentations={duplicateActions}/4 text={reasonAction}/3 fit={reasonWorld}/3 framed={reasonLabel}/3 colors={reasonDirection}/3 screenshots={reasonCapture}/3 world=present:{BossRuneAdaptWorldIndicator.Presentations - worldStart}/complete:{BossRuneAdaptWorldIndicator.CompletedPresentations - worldCompleteStart}/active:{BossRuneAdaptWorldIndicator.ActiveCount}/roles:0x{BossRuneAdaptWorldIndicator.ReducedRoleMask:X}/diameter:{BossRuneAdaptWorldIndicator.MinimumScreenDiameter:0.0}px/line:{BossRuneAdaptWorldIndicator.MinimumLineWidth:0.0}px/lod:{BossRuneAdaptWorldIndicator.MaximumLodScale:0.00}/{worldOk} offscreen=present:{hud?.BossRuneAdaptOffscreenPresentations ?? 0}/{reasonOffscreenUnique}/active:{hud?.BossRuneAdaptOffscreenActive ?? false}/{reasonOffscreen}/framed:{hud?.BossRuneAdaptOffscreenFramed ?? false}/{reasonOffscreenFramed}/text:{hud?.BossRuneAdaptOffscreenText}/{reasonOffscreenKorean}/audio:{CombatFeedback.BossRuneAdaptOffscreenSignalsPlayed - cueStart}/{CombatFeedback.LastBossRuneAdaptOffscreenCue}@{CombatFeedback.LastBossRuneAdaptOffscreenSpatialBlend:0.00}/{reasonOffscreenCue}/{reasonSynchronized} collisionLayout=active:{edgeGuidanceActive}/resolved:{edgeGuidanceResolutions}/residual:{edgeGuidanceResidual}/{edgeGuidanceLayout} comboFairness=substitutions:{comboSubstitutions}/directRepeats:{comboDirectRepeats}/minReaction:{comboMinimumReaction:0.00}s/{comboFairness} recoveryPacing=substitutions:{recoverySubstitutions}/major:{recoveryMajor}/queuedPreserved:{recoveryQueuedPreserved}/{recoveryPacing} recoveryDetection=downed:{recoveryDowned}/restored:{recoveryRestored}/{recoveryDetectionOk} resumeGrace={recoveryGrace:0.00}s/pattern:{recoveryResume:0.00}s/queued:{recoveryQueued}/{recoveryResumeOk} recoveryPresentation=start:{recoveryResponded}/sustained:{sustainedRecoveryResponse}/resume:{resumeOk}/prisms:{recoveryPairAfterResponse?.BossRecoveryPacingPrismResponses ?? 0}/hud:{recoveryKoreanResponse}/audio:{CombatFeedback.WardenReassessSignalsPlayed - recoveryWardenStart}+{CombatFeedback.WardenResumeSignalsPlayed - resumeWardenStart}@{CombatFeedback.LastWardenResumeSpatialBlend:0.00}/{recoveryPaced} recoveryHandoff=present:{hud?.BossRecoveryResumeHandoffPresentations ?? 0}/delta:{hud?.BossRecoveryResumeHandoffPositionDelta ?? -1f:0.0}px/duplicates:{hud?.OffscreenThreatIndicatorsVisible ?? -1}/released:{resumeHandoffReleased}/{resumeHandoffOk} delayedSweep=pending:{sweepHandoffOk}/handoff:{sweepHandoffGuidanceOk}/released:{sweepHandoffReleased}/timeouts:{hud?.BossRecoveryResumeHandoffTimeouts ?? -1}/{normalDone} normalSweep=active:{sweepArrivalCue}/released:{sweepFinalMarkersReleased} resolution={Screen.width}x{Screen.height} directory={captureDir} averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms performance={performanceReport.Passed} passed={pass}");
    yield return null;
    // The exit code reports the result, 0 for a full pass and 38 otherwise.
    Application.Quit(pass ? 0 : 38);
}
}
}
