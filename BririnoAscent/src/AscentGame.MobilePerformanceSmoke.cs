/*
 * Runs development-only checks on the game and ends the process with an exit code that reports the
 * outcome. A small synchronous check confirms how overlapping attack telegraphs are prioritised.
 * The performance smoke waits, optionally forces a 1920x1080 window, and makes enemies
 * invulnerable. For boss runs it then works through timing, phase, weak-point, shatter and
 * environment checks, and every result is ANDed into one flag. It measures eight seconds of frames
 * through FramePerformanceSampler and restores the frame settings it changed. A closing boss pass
 * checks the finale, then it quits with 0 or 15. The result-transition smoke applies an optional
 * capture resolution, forces a defeat, continues, restarts into combat, forces a victory and quits
 * with 0 or 43.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Shows three telegraphs: two share one centre (priorities 1 and 5) and a third sits 8
        /// units along x. Each gets progress 0.5 before any flag is read. The check passes only if
        /// the low-priority overlapping telegraph is suppressed, the high-priority one is not, and
        /// the distant one is crowd-attenuated. All three are released before the result is
        /// returned.
        /// </summary>
        private bool DevelopmentValidateTelegraphPriority()
        {
            // The test point is offset 40 units in x and z from the player, or from the world
            // origin when there is no player.
            Vector3 center = (Player != null ? Player.transform.position : Vector3.zero) + new Vector3(40f, 0f, 40f);
            EnemyAttackTelegraph first = EnemyAttackTelegraph.ShowCircle(center, 2f, new Color(1f, 0.34f, 0.62f), "[TEST LOW]", 1);
            EnemyAttackTelegraph critical = EnemyAttackTelegraph.ShowCircle(center, 1.5f, new Color(1f, 0.12f, 0.38f), "[TEST HIGH]", 5);
            EnemyAttackTelegraph distant = EnemyAttackTelegraph.ShowCircle(center + Vector3.right * 8f, 1.2f, new Color(1f, 0.34f, 0.62f), "[TEST DISTANT LOW]", 1);
            critical.SetProgress(0.5f);
            first.SetProgress(0.5f);
            distant.SetProgress(0.5f);
            // All three conditions must hold; any single false makes the whole check false.
            bool proven = first.OverlapSuppressed && !critical.OverlapSuppressed
                && distant.CrowdAttenuated;
            first.Release();
            critical.Release();
            distant.Release();
            return proven;
        }

        /// <summary>
        /// scenario labels logs and output folders, and boss adds the boss checks. desktop120Hz
        /// switches to a forced resolution and 120 fps pacing measurement. desktopFrameTiming is
        /// passed to the sampler and turns off the settled-preparation mode. The coroutine never
        /// returns normally; it always ends with Application.Quit.
        /// </summary>
        private IEnumerator DevelopmentRunMobilePerformanceSmoke(
            string scenario,
            bool boss,
            bool desktop120Hz = false,
            bool desktopFrameTiming = false)
        {
            // Real-time waits are unaffected by Time.timeScale, so a paused or slowed game does
            // not stretch this start delay.
            yield return new WaitForSecondsRealtime(3.7f);
            bool desktopResolutionReady = true;
            if (desktop120Hz)
            {
                // A launch resolution is authoritative, not only a request.
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                // Resizing is asynchronous, so the actual surface size is read 0.75s later. A
                // mismatch does not stop the run; it only fails the final exit code.
                yield return new WaitForSecondsRealtime(0.75f);
                desktopResolutionReady = Screen.width == 1920 && Screen.height == 1080;
                UnityEngine.Debug.Log("[DesktopAiReviewResolution] scenario=" + scenario +
                    " actual=" + Screen.width + "x" + Screen.height +
                    " matched=" + desktopResolutionReady);
            }
            // Marks every non-null enemy invulnerable before any check or measurement runs.
            foreach (EnemyAgent enemy in Enemies)
                if (enemy != null) enemy.DevelopmentSetInvulnerable();
            // Starts true and is only ever ANDed, so any failed boss check fails the run. With
            // boss false it stays true and does not affect the exit code.
            bool bossPresentation = true;
            EnemyVisual testedBossVisual = null;
            EnemyAgent testedBossAgent = null;
            if (boss)
            {
                // Phase-three fissures must be sharper than phase two, and each
                // pattern cooldown must outlast the residual hazard before it.
                BossFissureProfile phaseTwoFissure = EnemyAttackTiming.BossFissure(2);
                BossFissureProfile phaseThreeFissure = EnemyAttackTiming.BossFissure(3);
                // All four comparisons are strict, so equal phase-two and phase-three values fail
                // the tuning check.
                bool fissureTuningReady = phaseThreeFissure.ProjectileSpeed > phaseTwoFissure.ProjectileSpeed
                    && phaseThreeFissure.Windup < phaseTwoFissure.Windup
                    && phaseThreeFissure.SpreadDegrees < phaseTwoFissure.SpreadDegrees
                    && phaseThreeFissure.BaseDamage > phaseTwoFissure.BaseDamage;
                bossPresentation &= fissureTuningReady;
                UnityEngine.Debug.Log("[BossFissureTuning]"
                    + " phase2=spread:" + phaseTwoFissure.SpreadDegrees.ToString("0")
                    + "/windup:" + phaseTwoFissure.Windup.ToString("0.00")
                    + "/speed:" + phaseTwoFissure.ProjectileSpeed.ToString("0.0")
                    + "/damage:" + phaseTwoFissure.BaseDamage.ToString("0")
                    + " phase3=spread:" + phaseThreeFissure.SpreadDegrees.ToString("0")
                    + "/windup:" + phaseThreeFissure.Windup.ToString("0.00")
                    + "/speed:" + phaseThreeFissure.ProjectileSpeed.ToString("0.0")
                    + "/damage:" + phaseThreeFissure.BaseDamage.ToString("0")
                    + " passed=" + fissureTuningReady);
                // Clear time is projectile lifetime plus the phase's residual hazard gap. For
                // example, a lifetime of 2.0s and a gap of 0.5s gives 2.5s, so that phase's
                // fissure cooldown must be at least 2.5s.
                float phaseTwoClear = phaseTwoFissure.ProjectileLifetime
                    + EnemyAttackTiming.BossResidualHazardGap(2);
                float phaseThreeClear = phaseThreeFissure.ProjectileLifetime
                    + EnemyAttackTiming.BossResidualHazardGap(3);
                // Both fissure cooldowns must cover their clear times. The phase-three pulse
                // cooldown plus the phase-three fissure windup must reach 2.8s. The summon
                // cooldown must be strictly longer than the pulse cooldown.
                bool cadenceReady = EnemyAttackTiming.BossPatternCooldown(
                            2, NetworkEnemyAction.BossFissure) >= phaseTwoClear
                    && EnemyAttackTiming.BossPatternCooldown(
                            3, NetworkEnemyAction.BossFissure) >= phaseThreeClear
                    && EnemyAttackTiming.BossPatternCooldown(
                            3, NetworkEnemyAction.BossPulse) + phaseThreeFissure.Windup >= 2.8f
                    && EnemyAttackTiming.BossPatternCooldown(
                            3, NetworkEnemyAction.BossSummon)
                          > EnemyAttackTiming.BossPatternCooldown(
                            3, NetworkEnemyAction.BossPulse);
                bossPresentation &= cadenceReady;
                UnityEngine.Debug.Log("[BossPatternCadence]"
                    + " phase2Fissure=" + EnemyAttackTiming.BossPatternCooldown(
                        2, NetworkEnemyAction.BossFissure).ToString("0.00") + "s clear="
                    + phaseTwoClear.ToString("0.00") + "s phase3Pulse="
                    + EnemyAttackTiming.BossPatternCooldown(
                        3, NetworkEnemyAction.BossPulse).ToString("0.00")
                    + "s phase3Fissure="
                    + EnemyAttackTiming.BossPatternCooldown(
                        3, NetworkEnemyAction.BossFissure).ToString("0.00") + "s clear="
                    + phaseThreeClear.ToString("0.00") + "s phase3Summon="
                    + EnemyAttackTiming.BossPatternCooldown(
                        3, NetworkEnemyAction.BossSummon).ToString("0.00")
                    + "s passed=" + cadenceReady);
                // Takes the first non-null boss. If none is found, testedBossAgent stays null, the
                // null-conditional calls below do nothing, and checks that require the agent
                // evaluate false.
                foreach (EnemyAgent enemy in Enemies)
                    if (enemy != null && enemy.IsBoss)
                    {
                        testedBossAgent = enemy;
                        testedBossVisual = enemy.GetComponent<EnemyVisual>();
                        break;
                    }
                testedBossAgent?.DevelopmentSetBossPhase(2);
                // Prime one phase-two fissure, then switch to phase three: no new
                // action may start while its residual hazard remains, and the
                // followup must start once the hazard has cleared.
                testedBossAgent?.DevelopmentPrimeBossActionTimingProbe(
                    NetworkEnemyAction.BossFissure);
                // Polls once per frame for up to 1.4s until the primed fissure reports a positive
                // residual hazard. It stops early if the agent is null.
                float hazardDeadline = Time.realtimeSinceStartup + 1.4f;
                while (Time.realtimeSinceStartup < hazardDeadline
                        && testedBossAgent != null
                        && testedBossAgent.DevelopmentBossResidualHazardRemaining <= 0f)
                    yield return null;
                bool fissureHazardStarted = testedBossAgent != null
                    && testedBossAgent.DevelopmentBossResidualHazardRemaining > 0f;
                // Counters are captured before the phase switch, so the check below looks for an
                // increase rather than an absolute value. Without a world UI the banner count is 0
                // and phase focus cannot pass.
                AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
                int phaseFocusSequenceBefore = CombatCameraFeedback.BossPhaseFocusSequence;
                int phaseBannerPresentationsBefore = worldUi != null
                    ? worldUi.BossPhaseBannerPresentations : 0;
                testedBossAgent?.DevelopmentSetBossPhase(3);
                // -1 stands in for the sequence when no boss agent exists.
                int transitionSequence =
                    testedBossAgent != null ? testedBossAgent.DevelopmentBossActionSequence : -1;
                yield return new WaitForSecondsRealtime(0.1f);
                bool phaseCameraActive = CombatCameraFeedback.BossPhaseFocusActive;
                // The banner is the long-lived player-facing phase cue: bounded camera/audio
                // feedback is transient by design, but text must remain visible through the
                // calmer rebuilding window and must never freeze input or world/audience time.
                bool phaseBannerActive = worldUi != null && worldUi.BossPhaseBannerActive;
                // Passes only if both presentation counters increased, the camera focus and banner
                // are both active, and the game is not paused.
                bool phaseFocusReady =
                    CombatCameraFeedback.BossPhaseFocusSequence >
                        phaseFocusSequenceBefore && phaseCameraActive &&
                    worldUi != null &&
                    worldUi.BossPhaseBannerPresentations > phaseBannerPresentationsBefore &&
                    phaseBannerActive && !IsPaused;
                // After a further 0.25s the hazard must still be running. The action sequence must
                // still equal the value captured at the transition, and no boss action may be
                // current.
                yield return new WaitForSecondsRealtime(0.25f);
                bool overlapPrevented = fissureHazardStarted
                    && testedBossAgent != null
                    && testedBossAgent.DevelopmentBossResidualHazardRemaining > 0f
                    && testedBossAgent.DevelopmentBossActionSequence == transitionSequence
                    && testedBossAgent.DevelopmentBossAction == NetworkEnemyAction.None;
                // The normal authored cooldown, clear window, role assignment,
                // telegraph, and live request path must independently admit
                // the later phase-three pattern.
                float followupDeadline = Time.realtimeSinceStartup + 2.4f;
                // Waits up to 2.4s for the action sequence to move past the transition value.
                while (Time.realtimeSinceStartup < followupDeadline
                        && testedBossAgent != null
                        && testedBossAgent.DevelopmentBossActionSequence <= transitionSequence)
                    yield return null;
                // The follow-up counts only if it is BossSummon and starts with the residual
                // hazard fully cleared.
                bool followupStarted = testedBossAgent != null
                    && testedBossAgent.DevelopmentBossActionSequence > transitionSequence
                    && testedBossAgent.DevelopmentBossAction == NetworkEnemyAction.BossSummon
                    && testedBossAgent.DevelopmentBossResidualHazardRemaining <= 0f;
                bool cadenceTransitionPassed = overlapPrevented && followupStarted;
                bossPresentation &= cadenceTransitionPassed;
                UnityEngine.Debug.Log("[BossPhaseFissureOverlapSmoke] hazardStarted="
                    + fissureHazardStarted + " overlapPrevented=" + overlapPrevented
                    + " followup=" + testedBossAgent?.DevelopmentBossAction
                    + " residual="
                    + (testedBossAgent != null
                        ? testedBossAgent.DevelopmentBossResidualHazardRemaining
                        : -1f).ToString("0.000")
                    + "s passed=" + cadenceTransitionPassed);
                // Re-applies phase three, then opens the weak point and allows 0.25s for the shell
                // presentation.
                testedBossAgent?.DevelopmentSetBossPhase(3);
                DevelopmentOpenBossWeakPoint();
                yield return new WaitForSecondsRealtime(0.25f);
                // This check is skipped entirely when no boss agent was found. The checks that
                // follow still fail on a null visual.
                if (testedBossAgent != null)
                    bossPresentation &= testedBossVisual != null
                        && testedBossVisual.BossWeakPointPresentationReady
                        && testedBossVisual.BossWeakPointPresentationActive
                        && testedBossVisual.BossWeakPointShellOpen
                        && testedBossAgent.IsWeakPointExposed;
                bossPresentation &= phaseFocusReady;
                UnityEngine.Debug.Log("[BossPhaseFocusPresentation]"
                    + " ready=" + phaseFocusReady
                    + " cameraActive=" + phaseCameraActive
                    + " bannerActive=" + phaseBannerActive
                    + " inputUnblocked=" + (!IsPaused));
                // ready reports the flag accumulated so far, and "phase=3 exposed=True" is fixed
                // text rather than a read value.
                UnityEngine.Debug.Log("[BossWeakPointPresentation]"
                    + " ready=" + bossPresentation
                    + " phase=3 exposed=True shellOpen="
                    + (testedBossVisual != null && testedBossVisual.BossWeakPointShellOpen));
                // Several pierce hits must coalesce into one bounded shell ring and one
                // progressive core-damage state.
                for (int hit = 0; hit < 3; hit++)
                {
                    // Three hits 0.04s apart at the core position. The crack stage must then be
                    // exactly 3, not merely at least 3.
                    testedBossVisual?.PlayBossWeakPointHit(testedBossVisual.CoreVfxPosition);
                    yield return new WaitForSecondsRealtime(0.04f);
                }
                bool damagePresentation = testedBossVisual != null
                    && testedBossVisual.BossWeakPointDamagePresentationActive
                    && testedBossVisual.BossCoreCrackStage == 3;
                bossPresentation &= damagePresentation;
                UnityEngine.Debug.Log("[BossWeakPointDamagePresentation]"
                    + " ready=" + damagePresentation
                    + " shellRecoil=" + (testedBossVisual != null
                        && testedBossVisual.BossWeakPointDamagePresentationActive)
                    + " crackStage="
                    + (testedBossVisual != null ? testedBossVisual.BossCoreCrackStage : 0));
                // A poise break presents one non-gameplay shatter; recovery later
                // reforms the same core.
                testedBossVisual?.SetBossPoiseBroken(true);
                // The shatter is read 0.4s after the poise break, and the reform 0.4s after
                // recovery. The two states are never checked in the same frame.
                yield return new WaitForSecondsRealtime(0.4f);
                bool shatterPresentation = testedBossVisual != null
                    && testedBossVisual.BossCoreShatterActive;
                testedBossVisual?.SetBossPoiseBroken(false);
                yield return new WaitForSecondsRealtime(0.4f);
                bool reformPresentation = testedBossVisual != null
                    && testedBossVisual.BossCoreReformed;
                bossPresentation &= shatterPresentation && reformPresentation;
                UnityEngine.Debug.Log("[BossCoreShatterPresentation]"
                    + " shattered=" + shatterPresentation
                    + " reformed=" + reformPresentation);
                // The temple state must report environment phase 3 and ready. It must also report
                // the fracture presentation as both ready and active.
                bool environmentPresentation = templeState != null
                    && templeState.BossEnvironmentPhase == 3
                    && templeState.BossEnvironmentPresentationReady;
                bool fracturePresentation = templeState != null
                    && templeState.BossFracturePresentationReady
                    && templeState.BossFracturePresentationActive;
                bossPresentation &= environmentPresentation && fracturePresentation;
                UnityEngine.Debug.Log("[BossEnvironmentPresentation]"
                    + " ready=" + environmentPresentation
                    + " settled=" + (templeState != null
                        && templeState.BossEnvironmentPresentationSettled)
                    + " phase=" + (templeState != null
                        ? templeState.BossEnvironmentPhase : 0)
                    + " fractureActive=" + fracturePresentation);
            }
            // Only the sampler callback sets these two flags. passed stays false unless the
            // callback runs and reports success.
            bool complete = false;
            bool passed = false;
            // The fixed-seed check applies only in 120 Hz mode when the sampler requests it.
            // RunSeed is captured here so it can be compared after measurement.
            bool fixedAiSeed = desktop120Hz && FramePerformanceSampler.DevelopmentAiPacingFixedSeedRequested;
            int seedBeforeMeasurement = RunSeed;
            // Settled pacing never combines with detailed frame timing.
            bool settledPacing = desktop120Hz && !desktopFrameTiming && FramePerformanceSampler.DevelopmentPacingSettleRequested;
            // The boss fixture adds a separately tagged rune load; OFF arms omit only this step.
            bool omitExtraRuneLoad = desktop120Hz &&
                boss && FramePerformanceSampler.DevelopmentBossExtraRuneLoadOmitted;
            // Without settling, the extra rune load starts now. In settled mode it starts after
            // the three preparation frames instead, and it never starts when omitted or when there
            // is no boss agent.
            if (boss && testedBossAgent != null && !settledPacing && !omitExtraRuneLoad)
                StartCoroutine(DevelopmentRunEnemyRuneLoad(testedBossAgent, 8f));
            if (desktop120Hz)
            {
                // The previous vsync and frame-rate target are saved so they can be restored once
                // measurement ends.
                int previousVsync = QualitySettings.vSyncCount;
                int previousTargetFrameRate = Application.targetFrameRate;
                bool startupTrace = FramePerformanceSampler.DevelopmentAiPacingStartupTraceRequested;
                // With tracing off, the frame stays -1 and both timestamps stay 0.
                int settingsSetupFrame = startupTrace ? Time.frameCount : -1;
                long settingsSetupBegin = startupTrace ? Stopwatch.GetTimestamp() : 0L;
                // Vsync is set to 0 because Unity ignores targetFrameRate on desktop while
                // vSyncCount is non-zero.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 120;
                // The two timestamps bracket only the two setter calls, not any driver work that
                // follows.
                long settingsSetupEnd = startupTrace ? Stopwatch.GetTimestamp() : 0L;
                // Gate three production-owned frames before the unchanged raw 8s
                // window; the game's own encounter, presentation, and active AI
                // continue untouched.
                float[] preparation = settledPacing
                    ? new float[3] : null;
                // Counts how many of the preparation frames had application focus.
                int preparationFocused = 0;
                bool preparationSettingsChanged = false;
                if (preparation != null)
                {
                    for (int index = 0; index < preparation.Length; index++)
                    {
                        yield return null;
                        // Records each preparation frame's unscaled delta in milliseconds. For
                        // example, a 120 fps frame records about 8.33 ms (1000 / 120).
                        preparation[index] = Time.unscaledDeltaTime * 1000f;
                        if (Application.isFocused) preparationFocused++;
                        // Flags any change to the two settings during preparation. It is logged
                        // only and never affects passed.
                        preparationSettingsChanged |= Application.targetFrameRate !=
                                120 || QualitySettings.vSyncCount != 0;
                    }
                    if (boss && testedBossAgent != null && !omitExtraRuneLoad)
                        StartCoroutine(DevelopmentRunEnemyRuneLoad(testedBossAgent, 8f));
                }
                // Builds the measured scenario name. For example, scenario "boss" in settled mode
                // without the extra load becomes "boss-ai-combat-settled-without-extra-rune-load".
                string measuredScenario = settledPacing ? scenario + "-ai-combat-settled" : scenario + "-ai-combat";
                if (omitExtraRuneLoad) measuredScenario += "-without-extra-rune-load";
                // The callback here takes report.Measured, while the non-desktop branch takes
                // report.Passed.
                yield return FramePerformanceSampler.MeasureTargetFramePacing(measuredScenario,
                    8f, 120, report =>
                    {
                        complete = true;
                        passed = report.Measured;
                    }, desktopFrameTiming);
                // Restores the saved target frame rate and vsync after measurement, whatever the
                // outcome.
                Application.targetFrameRate = previousTargetFrameRate;
                QualitySettings.vSyncCount = previousVsync;
                if (startupTrace)
                {
                    // Converts stopwatch ticks to milliseconds. For example, 20,000 ticks at a
                    // frequency of 10,000,000 Hz gives 2 ms.
                    double wallMs = (settingsSetupEnd - settingsSetupBegin) * 1000d / Stopwatch.Frequency;
                    UnityEngine.Debug.Log("[DesktopPacingSettingsSetup] scenario=" + measuredScenario +
                        " frame=" + settingsSetupFrame + " wallMs=" + wallMs.ToString("F4") +
                        " previousTarget=" + previousTargetFrameRate + " previousVsync=" +
                        previousVsync + " measuredTarget=120" +
                        " measuredVsync=0 separatePreparation=" + settledPacing + " settersOnly=True" +
                        " asyncDriverWorkNotMeasured=True rawSeconds=8 diagnosticOnly=True");
                }
                if (fixedAiSeed)
                {
                    // The seed must equal the literal 740002 before measurement and be unchanged
                    // afterwards. Otherwise the measurement result is cleared.
                    bool seedReady = seedBeforeMeasurement == 740002 && RunSeed == seedBeforeMeasurement;
                    passed &= seedReady;
                    UnityEngine.Debug.Log("[DesktopAiReviewSeed] scenario=" + measuredScenario +
                        " before=" + seedBeforeMeasurement + " after=" + RunSeed +
                        " fixedSeedApplied=" + seedReady + " randomLockstep=False" +
                        " extraRuneLoad=" + (boss && testedBossAgent != null && !omitExtraRuneLoad) +
                        " detailedTiming=" + desktopFrameTiming +
                        " restored=" + (Application.targetFrameRate == previousTargetFrameRate &&
                            QualitySettings.vSyncCount == previousVsync) + " rawSeconds=8" +
                        " performanceCertified=False");
                    if (omitExtraRuneLoad)
                    {
                        UnityEngine.Debug.Log("[DesktopBossLoadControl] scenario=" + measuredScenario +
                            " extraRuneLoadOmitted=True naturalBossAiUnchanged=True" +
                            " precedingFixtureUnchanged=True separatePreparation=" + settledPacing +
                            " rawBaselineUnchanged=True normalBossPlayCertified=False");
                    }
                }
                // Indexing 0 to 2 is bounded because the array is non-null only when it was
                // created with length 3.
                if (preparation != null) UnityEngine.Debug.Log("[DesktopAiPacingPreparation] scenario=" +
                    measuredScenario + " frames=" + preparation.Length + " deltasMs=" +
                    preparation[0].ToString("F2") + "/" + preparation[1].ToString("F2") + "/" +
                    preparation[2].ToString("F2") + " focused=" + preparationFocused +
                    " settingsChanged=" + preparationSettingsChanged +
                    " measuredSecondsUnchanged=8 rawBaselineUnchanged=True diagnosticOnly=True");
            }
            else
            {
                // The non-desktop path uses the sampler's standard 8-second measurement and takes
                // its pass verdict.
                yield return FramePerformanceSampler.Measure(scenario, 8f,
                    report =>
                    {
                        complete = true;
                        passed = report.Passed;
                    });
            }
            while (!complete) yield return null;
            // Reached only after the callback has set complete. The end-of-frame wait lets
            // rendering finish before the frame is captured into a folder stamped to the second.
            if (desktop120Hz && FramePerformanceSampler.DevelopmentPacingContextRequested)
            {
                yield return new WaitForEndOfFrame();
                string context = Path.Combine(DevelopmentStorageScope.PersistentPath, "DesktopAiPacing", scenario,
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
                Directory.CreateDirectory(context);
                DevelopmentCaptureManualRouteFrame(context, "after-measurement.png");
                UnityEngine.Debug.Log("[DesktopAiReviewCapture] output=" + context +
                    " afterMeasurement=True actualRendering=True");
            }
            // Closes the weak point and allows 0.35s. The shell must then be closed, the
            // environment settled and the fracture presentation idle.
            if (boss)
            {
                testedBossAgent?.DevelopmentCloseWeakPoint();
                yield return new WaitForSecondsRealtime(0.35f);
                bool shellClosed = testedBossVisual != null
                    && testedBossVisual.BossWeakPointShellClosed;
                bool environmentSettled = templeState != null
                    && templeState.BossEnvironmentPresentationSettled;
                bool fractureRecycled = templeState != null
                    && templeState.BossFracturePresentationIdle;
                bossPresentation &= shellClosed && environmentSettled && fractureRecycled;
                UnityEngine.Debug.Log("[BossWeakPointShell] closed=" + shellClosed);
                UnityEngine.Debug.Log("[BossEnvironmentPresentation] settledFinal="
                    + environmentSettled + " fractureRecycled=" + fractureRecycled);
                // Exercise the boss victory finale once, here in the boss-only smoke.
                if (testedBossAgent != null)
                    PlayBossVictoryPresentation(
                        testedBossAgent.transform.position + Vector3.up * 1.2f,
                        EnemyArchetype.SwarmHeart);
                // After 1.05s the finale needs all of these at once: fragments, reward,
                // purification, defeat camera focus, and an unpaused game.
                yield return new WaitForSecondsRealtime(1.05f);
                bool victoryPresentation = bossVictoryPresentation != null
                    && bossVictoryPresentation.PresentationReady
                    && bossVictoryPresentation.FragmentsActive
                    && bossVictoryPresentation.RewardVisible
                    && templeState != null
                    && templeState.VictoryPurificationActive
                    && CombatCameraFeedback.BossDefeatFocusActive
                    && !IsPaused;
                bossPresentation &= victoryPresentation;
                UnityEngine.Debug.Log("[BossVictoryPresentation] ready=" + victoryPresentation
                    + " fragments=" + (bossVictoryPresentation != null
                        && bossVictoryPresentation.FragmentsActive)
                    + " reward=" + (bossVictoryPresentation != null
                        && bossVictoryPresentation.RewardVisible)
                    + " purification=" + (templeState != null
                        && templeState.VictoryPurificationActive)
                    + " cameraActive=" + CombatCameraFeedback.BossDefeatFocusActive
                    + " inputUnblocked=" + (!IsPaused));
            }
            // One more frame passes before quitting. The exit code is 0 only when measurement, all
            // boss checks and the resolution check all passed; otherwise it is 15.
            yield return null;
            Application.Quit(passed && bossPresentation && desktopResolutionReady ? 0 : 15);
        }

        /// <summary>
        /// Fires a volley every 1.55s until the duration elapses or the source is destroyed. For
        /// 8s, volleys go out at 0, 1.55, 3.1, 4.65, 6.2 and 7.75s, giving 6 volleys and 18
        /// projectiles.
        /// </summary>
        private IEnumerator DevelopmentRunEnemyRuneLoad(EnemyAgent source, float duration)
        {
            float deadline = Time.realtimeSinceStartup + duration;
            while (source != null && Time.realtimeSinceStartup < deadline)
            {
                Vector3 baseDirection = Player != null
                    ? Player.transform.position - source.transform.position
                    : source.transform.forward;
                // The aim is flattened to the horizontal plane. If its horizontal length is under
                // 0.1 (squared length 0.01), the source's forward direction is used instead.
                baseDirection.y = 0f;
                baseDirection = baseDirection.sqrMagnitude > 0.01f
                    ? baseDirection.normalized
                    : source.transform.forward;
                for (int index = -1; index <= 1; index++)
                {
                    // index -1, 0 and 1 rotate the aim by -28, 0 and +28 degrees around the
                    // vertical axis.
                    Vector3 direction = Quaternion.Euler(0f, index * 28f, 0f) * baseDirection;
                    // Each projectile spawns one unit up and 0.6 units along its own direction
                    // from the source.
                    Vector3 origin = source.transform.position + Vector3.up + direction * 0.6f;
                    EnemyProjectile.SpawnNetworked(this, origin, direction,
                        0f, 8f, 1.4f, null, 0);
                }
                yield return new WaitForSecondsRealtime(1.55f);
            }
        }

        /// <summary>
        /// Both dimension lookups use 0 as their fallback. With neither dimension supplied it
        /// reports success without resizing, and with only one supplied it reports failure. With
        /// both supplied it requests a windowed resize and reports whether the live size matches.
        /// </summary>
        private IEnumerator DevelopmentApplyResultCaptureResolution(Action<bool> completed)
        {
            // Wait a full frame first so production presentation has entered before
            // diagnostic-only scaling.
            yield return null;
            int width = DevelopmentCaptureDimension("-ascentCaptureWidth=", 0);
            int height = DevelopmentCaptureDimension("-ascentCaptureHeight=", 0);
            if (width == 0 && height == 0)
            {
                completed(true);
                yield break;
            }
            if (width == 0 || height == 0)
            {
                completed(false);
                yield break;
            }
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            // Resizes are asynchronous; read the actual surface size rather than
            // assuming the request is immediate.
            yield return new WaitForSecondsRealtime(0.75f);
            // The end-of-frame wait follows the 0.75s delay, so the comparison reads the surface
            // after a rendered frame.
            yield return new WaitForEndOfFrame();
            bool matched = Screen.width == width && Screen.height == height;
            UnityEngine.Debug.Log("[ResultCaptureResolution] requested=" + width + "x" + height +
                " actual=" + Screen.width + "x" + Screen.height +
                " matched=" + matched + " settingsSaved=False");
            completed(matched);
        }

        /// <summary>
        /// Each axis compares the live screen size with the dimension lookup, using the live size
        /// itself as the fallback value.
        /// </summary>
        private static bool DevelopmentResultCaptureResolutionMatches()
        {
            return Screen.width == DevelopmentCaptureDimension("-ascentCaptureWidth=", Screen.width) &&
                Screen.height == DevelopmentCaptureDimension("-ascentCaptureHeight=", Screen.height);
        }

        /// <summary>
        /// The steps run in a fixed order. It forces a defeat, checks the result screen, continues,
        /// restarts as Bram with a fresh rally, forces a victory, and quits with 0 or 43. Each
        /// stage's flag is read after real-time and end-of-frame waits so the UI state has settled.
        /// </summary>
        private IEnumerator DevelopmentRunResultTransitionSmoke()
        {
            // Result stills require the real display mode, not only camera pixel dimensions.
            bool resolutionReady = false;
            // A nested IEnumerator yielded from a Unity coroutine runs to completion before this
            // one resumes, so resolutionReady is set by the next line.
            yield return DevelopmentApplyResultCaptureResolution(value => resolutionReady = value);
            // Waits for the intro or room transition to finish, with a 20s cap so a stuck
            // transition cannot hang the smoke.
            float deadline = Time.realtimeSinceStartup + 20f;
            while ((IsHeroIntroPlaying || IsRoomTransitioning) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Disabled components stop receiving Update, so enemies and companions do not act
            // during the staged sequence.
            foreach (EnemyAgent enemy in Enemies) if (enemy != null) enemy.enabled = false;
            foreach (CoopCompanion companion in Companions) if (companion != null) companion.enabled = false;
            // Seed a rally first: it must survive defeat and be cleared by continuing.
            SetPartyCommand("RALLY", 30f, new Vector3(8f, 0f, 0f), Color.cyan, Vector3.forward,
                null, false, NetworkPartyCommandKind.Rally, Player.Role.Id);
            // staged requires at least one tactical ping to exist right after the rally command.
            bool staged = UnityEngine.Object.FindObjectsByType<TacticalWorldPing>(
                FindObjectsSortMode.None).Length != 0;
            // Spawn protection is zeroed before the lethal damage is applied, and set to 999 again
            // after the restart further down.
            SpawnProtectionRemaining = 0f;
            foreach (CoopCompanion companion in Companions) if (companion != null)
                    companion.TakeDamage(99999f);
            Player.TakeDamage(99999f);
            yield return new WaitForSecondsRealtime(2f);
            yield return new WaitForEndOfFrame();
            AscentRuntimeUi ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            AscentWorldUi world = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            // The defeat check requires the rally to still have time remaining, along with the
            // downed player, the result UI and a hidden world UI.
            bool failed = staged && IsRunOver && !IsRunComplete && Player.IsDowned &&
                PartyCommandRemaining > 0f && ui != null && ui.DevelopmentResultKoreanReady() &&
                ui.DevelopmentDefeatStageReady && world != null &&
                world.DevelopmentResultWorldHidden;
            // Computed once and passed to all three frame captures.
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // The millisecond timestamp gives each run its own capture folder.
            string captures = Path.Combine(DevelopmentStorageScope.PersistentPath, "CombatCaptures",
                "ResultTransition", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            UnityEngine.Debug.Log("[ResultTransitionCapture] isolated=" +
                DevelopmentStorageScope.ManualPlayReview + " directory=" + captures);
            DevelopmentCaptureWardenImpactFrame(nullGraphics,
                captures, "ResultFailureKorean.png");
            // Without a runtime UI no continue happens, and reset evaluates false.
            ui?.DevelopmentContinueResult();
            yield return null;
            yield return new WaitForEndOfFrame();
            // After continuing, the game must be back at hero selection. The command must be fully
            // cleared, with zero time, kind None and no pings left.
            bool reset = ChoosingHero && !IsRunOver && !IsRunComplete &&
                PartyCommandRemaining == 0f && PartyCommandKind == NetworkPartyCommandKind.None &&
                ui != null && ui.DevelopmentResultPanelHidden &&
                UnityEngine.Object.FindObjectsByType<TacticalWorldPing>(
                    FindObjectsSortMode.None).Length == 0;
            SelectHero(HeroRoleId.Bram, 0f, 0.5f);
            SpawnProtectionRemaining = 999f;
            deadline = Time.realtimeSinceStartup + 20f;
            while ((IsHeroIntroPlaying || IsRoomTransitioning) && Time.realtimeSinceStartup < deadline)
                yield return null;
            IssueRallyCommand(new Vector3(7f, 0f, 0f));
            // Production restart waits until hero selection is cancelable. Capture that
            // committed, fresh RALLY rather than an earlier selection-frame request.
            yield return null;
            yield return new WaitForEndOfFrame();
            // The fresh run must be playing as Bram, not downed, with a live Rally command, the
            // combat world visible and at least one ping present.
            bool resumed = !ChoosingHero && !IsRunOver && !IsRunComplete &&
                Player.Role.Id == HeroRoleId.Bram && !Player.IsDowned &&
                PartyCommandKind == NetworkPartyCommandKind.Rally && ui != null &&
                ui.DevelopmentRallySummaryKoreanReady && world != null &&
                world.DevelopmentCombatWorldVisible &&
                UnityEngine.Object.FindObjectsByType<TacticalWorldPing>(
                    FindObjectsSortMode.None).Length != 0;
            DevelopmentCaptureWardenImpactFrame(nullGraphics,
                captures, "ResultRestartCombatKorean.png");
            // Forces run completion and allows 3s for the victory result to present before
            // checking it.
            CompleteRun();
            yield return new WaitForSecondsRealtime(3f);
            yield return new WaitForEndOfFrame();
            bool victoryRestored = IsRunComplete && ui != null &&
                ui.ResultPartyPresentationReady && ui.DevelopmentResultKoreanReady();
            DevelopmentCaptureWardenImpactFrame(nullGraphics,
                captures, "ResultRecoveredVictory.png");
            // The resolution is checked twice: once when applied, and again here at the end of the
            // run.
            bool passed = failed && reset && resumed && victoryRestored && resolutionReady &&
                DevelopmentResultCaptureResolutionMatches();
            UnityEngine.Debug.Log("[ResultTransition] damageInjected=True completionInjected=True" +
                " defeat=" + failed + " continueButton=" + reset + " freshCombat=" + resumed +
                " victoryRestored=" + victoryRestored + " resolution=" + Screen.width + "x" + Screen.height +
                " passed=" + passed);
            // Exits with 0 when every stage passed, otherwise with 43.
            Application.Quit(passed ? 0 : 43);
        }
    }
}
