/*
 * Runs a development timing probe as a coroutine on the game component. It repeatedly spawns a
 * melee Chaser next to a RuneCaster distractor, injects synthetic main-thread stalls, and checks
 * that the Chaser's animation-timed impact and its authoritative attack origin stay inside fixed
 * timing and distance bounds. Command-line flags pick one of four nested modes, each adding checks
 * and log lines, and also pick the screenshot folder. Each case spawns, waits, stalls, starts the
 * attack, scores it, captures a frame, then destroys both enemies. Counters kept across cases
 * decide the exit code, and a finally block restores frame pacing, player control and paused
 * enemies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Each path that runs to its end calls Application.Quit, with 0 on success and 98, 101 or
        /// 102 on failure, so the process exit code carries the verdict of the whole probe.
        /// </summary>
        private IEnumerator DevelopmentPairedSpawnTimingProbe()
        {
            // The flags nest: contact-pose or baked-contact turns on mid-attack, and mid-attack
            // turns on natural-AI. Passing only -bakedContactTimingProbe therefore also enables
            // the mid-attack and natural-AI branches below. With no flag, the plain paired-spawn
            // mode runs.
            var contactPoseTimingProbe = Array.Exists(Environment.GetCommandLineArgs(),
                arg => arg == "-contactPoseTimingProbe");
            var bakedContactTimingProbe = Array.Exists(Environment.GetCommandLineArgs(),
                arg => arg == "-bakedContactTimingProbe");
            var midAttackTimingProbe = contactPoseTimingProbe || bakedContactTimingProbe ||
                Array.Exists(Environment.GetCommandLineArgs(),
                    arg => arg == "-midAttackTimingProbe");
            var naturalAiTimingProbe = midAttackTimingProbe ||
                Array.Exists(Environment.GetCommandLineArgs(),
                    arg => arg == "-naturalAiTimingProbe");

            // The wait uses real time, so Time.timeScale does not affect it. Afterwards the probe
            // only proceeds with a player present, the hero intro finished, RunSeed equal to
            // 740002 and no running network session; otherwise it logs and quits with 98.
            yield return new WaitForSecondsRealtime(2.55f);
            if (Player == null || IsHeroIntroPlaying || RunSeed != 740002 ||
                NetworkSessionLauncher.Active?.IsRunning == true)
            {
                Debug.LogError("[PairedSpawnTiming] invalid start.");
                Application.Quit(98);
                yield break;
            }

            // Every enabled enemy already in the scene is held and disabled, so only the two
            // enemies spawned per case act. The list records exactly which ones the finally block
            // must re-enable.
            var pausedReactiveEnemies = new List<EnemyAgent>();
            foreach (var active in Enemies)
            {
                if (active != null && active.enabled)
                {
                    active.DevelopmentHoldTimingProbe();
                    active.enabled = false;
                    pausedReactiveEnemies.Add(active);
                }
            }

            // The player stays disabled for the whole probe, and its starting position becomes the
            // fixed origin that every spawn offset and every per-case reset use.
            var playerWasEnabled = Player.enabled;
            var root = Player.transform.position;
            Player.enabled = false;

            // Frame rate and vsync are saved here because the try block overrides both and the
            // finally block puts them back.
            var originalTarget = Application.targetFrameRate;
            var originalVSync = QualitySettings.vSyncCount;
            // The folder name follows the widest mode: contact-pose and baked-contact runs also
            // land under MidAttackTiming. A UTC timestamp subfolder keeps repeated runs apart.
            var outputRoot = Path.Combine(
                DevelopmentStorageScope.PersistentPath,
                midAttackTimingProbe
                    ? "MidAttackTiming"
                    : naturalAiTimingProbe
                        ? "NaturalAiTiming"
                        : "PairedSpawnTiming",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            // The violations counter counts cases failing the live bounds check. The presentation
            // counters move only in baked or contact-pose mode. baselineViolations counts only
            // contact-pose A cases. lifecyclePassed stays true unless the natural-AI lifecycle
            // check runs and fails.
            var completed = 0;
            var violations = 0;
            var runtimeErrors = 0;
            var presentationCompleted = 0;
            var presentationViolations = 0;
            var baselineViolations = 0;
            var lifecyclePassed = true;
            EnemyAgent actor = null;
            EnemyAgent distractor = null;
            // Any exception, and any error whose text contains "Bririno.Ascent", counts as a
            // runtime error. A nonzero count fails every exit-code decision at the end.
            Application.LogCallback callback = (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception ||
                    (type == LogType.Error && condition.Contains("Bririno.Ascent")))
                    runtimeErrors++;
            };
            Application.logMessageReceived += callback;

            try
            {
                // With vSyncCount at zero, Unity honours targetFrameRate, so frames are paced at
                // 120 per second. The quarter second lets that pacing take effect before the first
                // case.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 120;
                yield return new WaitForSecondsRealtime(0.25f);

                // Contact-pose mode runs every case twice: first as A without the contact offset,
                // then as B with it. Cases total offsets × 3 stalls × 2 phases, which is 6
                // normally and 12 in contact-pose mode, matching the summary denominators.
                var offsets = contactPoseTimingProbe
                    ? new[] { false, true }
                    : new[] { false };
                for (var offsetIndex = 0; offsetIndex < offsets.Length; offsetIndex++)
                {
                    var presentWithContactOffset = offsets[offsetIndex];
                    var stallValues = new[] { 0, 100, 300 };
                    for (var stallIndex = 0; stallIndex < stallValues.Length; stallIndex++)
                    {
                        var stallMilliseconds = stallValues[stallIndex];
                        var timingValues = new[] { false, true };
                        for (var timingIndex = 0; timingIndex < timingValues.Length; timingIndex++)
                        {
                            // The meaning of laterPhase depends on the mode. In mid-attack mode it
                            // selects the 0.24 arrival phase over 0.1. In natural-AI mode it waits
                            // for arrival to settle. In plain mode it primes at end of frame.
                            var laterPhase = timingValues[timingIndex];
                            Player.transform.position = root;
                            var spawnStarted = Time.realtimeSinceStartup;
                            // Both enemies are made invulnerable and held at once after spawning,
                            // so neither acts until this coroutine arms or primes the actor.
                            actor = SpawnEnemy(root + new Vector3(1.6f, 0f, 1.1f),
                                EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                            distractor = SpawnEnemy(root + new Vector3(3.5f, 0f, 1.5f),
                                EnemyArchetype.RuneCaster, false, 0f, EliteModifier.None);
                            actor.DevelopmentSetInvulnerable();
                            actor.DevelopmentHoldTimingProbe();
                            distractor.DevelopmentSetInvulnerable();
                            distractor.DevelopmentHoldTimingProbe();

                            // The measured time covers SpawnEnemy for both enemies plus the four
                            // setup calls, since the stopwatch starts before the first spawn.
                            var spawnCallMilliseconds =
                                (Time.realtimeSinceStartup - spawnStarted) * 1000f;
                            // prePauseElapsed stays -1 unless mid-attack mode measures it.
                            // beforeImpact defaults to true outside mid-attack mode, so the later
                            // checks that use it do not fail there.
                            var prePauseElapsed = -1f;
                            var beforeImpact = !midAttackTimingProbe;
                            var entryFrame = 0;
                            if (naturalAiTimingProbe)
                            {
                                // One frame passes between spawning and reading EnemyVisual.
                                yield return null;
                                var visual = actor.GetComponent<EnemyVisual>();
                                // The plain natural-AI arriving case skips this wait so the AI
                                // starts while the actor is still arriving. The deadline caps the
                                // wait at two real seconds, and a missing visual skips the wait.
                                if (laterPhase || midAttackTimingProbe)
                                {
                                    var settlementDeadline = Time.realtimeSinceStartup + 2f;
                                    while (visual != null && !visual.DevelopmentArrivalSettled &&
                                           Time.realtimeSinceStartup < settlementDeadline)
                                        yield return null;
                                }
                                yield return new WaitForEndOfFrame();
                                if (contactPoseTimingProbe)
                                {
                                    // A missing visual counts as a failed preparation, which quits
                                    // with 101 before any case is scored.
                                    var prepared = visual != null &&
                                        visual.DevelopmentPrepareContactPose();
                                    if (!prepared)
                                    {
                                        Debug.LogError("[ContactPoseTiming] isolated contact pose preparation failed.");
                                        Application.Quit(101);
                                        yield break;
                                    }
                                    visual.DevelopmentUseContactPosePresentation = presentWithContactOffset;
                                    visual.DevelopmentLegacyContactPresentation = true;
                                    Debug.Log($"[ContactPosePrepared] candidatePresentation={presentWithContactOffset} time={visual.DevelopmentContactPoseTime:F6} motion={visual.DevelopmentContactPoseMotion:F3} liveUnchanged={visual.DevelopmentContactPoseLiveUnchanged} isolatedRig=True samplerEvents=False");
                                }
                                // Despite its name, entryFrame stores the authored contact event
                                // count before the attack. Later checks subtract it, so 4 events
                                // before and 5 after gives the required difference of 1.
                                entryFrame = visual != null ? visual.AuthoredAttackContactEvents : 0;
                                // Natural-AI modes let the ordinary AI update start the attack. A
                                // failed arm quits with 98.
                                if (!actor.DevelopmentArmNaturalAiTimingProbe())
                                {
                                    Debug.LogError("[NaturalAiTiming] arm failed.");
                                    Application.Quit(98);
                                    yield break;
                                }
                            }

                            if (midAttackTimingProbe)
                            {
                                // The probe waits, within one real second in total, first for the
                                // AI to start the attack, then for its elapsed time to reach the
                                // chosen phase.
                                var naturalArrivalPhase = laterPhase ? 0.24f : 0.1f;
                                var invocationDeadline = Time.realtimeSinceStartup + 1f;
                                while (!actor.DevelopmentNaturalAiTimingStarted &&
                                       Time.realtimeSinceStartup < invocationDeadline)
                                    yield return null;
                                while (actor.DevelopmentNaturalAiTimingStarted &&
                                       actor.DevelopmentTimingProbeElapsed < naturalArrivalPhase &&
                                       Time.realtimeSinceStartup < invocationDeadline)
                                    yield return null;
                                yield return new WaitForEndOfFrame();
                                prePauseElapsed = actor.DevelopmentTimingProbeElapsed;
                                // The stall must land after the chosen phase but before impact,
                                // with elapsed below 0.29. For example, phase 0.24 with elapsed
                                // 0.2513 gives true, while elapsed 0.2902 or an already observed
                                // impact gives false.
                                beforeImpact = actor.DevelopmentNaturalAiTimingStarted &&
                                    !actor.DevelopmentTimingImpactObserved &&
                                    prePauseElapsed >= naturalArrivalPhase &&
                                    prePauseElapsed < 0.29f;
                                Debug.Log($"[MidAttackStall] phase={naturalArrivalPhase:F2} syntheticStallMs={stallMilliseconds} elapsed={prePauseElapsed:F4} beforeImpact={beforeImpact} {actor.GetComponent<EnemyVisual>()?.DevelopmentTimingSnapshot()}");
                            }
                            // Thread.Sleep blocks the main thread, so the next frame's delta times
                            // absorb the stall; at 300 ms the unscaled delta read below is at
                            // least 0.3.
                            if (stallMilliseconds > 0)
                                System.Threading.Thread.Sleep(stallMilliseconds);
                            yield return null;

                            var resumeDeltaTime = Time.deltaTime;
                            var resumeUnscaledDeltaTime = Time.unscaledDeltaTime;
                            var visualAfterResume = actor.GetComponent<EnemyVisual>();
                            // The name combines the stall and the phase. For example, a 100 ms
                            // stall at the later phase in mid-attack mode gives "100-mid-024",
                            // which becomes "B-100-mid-024" for a contact-offset pass.
                            var caseName = stallMilliseconds + "-" +
                                (midAttackTimingProbe
                                    ? (laterPhase ? "mid-024" : "mid-010")
                                    : naturalAiTimingProbe
                                        ? (laterPhase ? "ai-settled" : "ai-arriving")
                                        : (laterPhase ? "end-of-frame" : "coroutine"));
                            if (contactPoseTimingProbe)
                                caseName = (presentWithContactOffset ? "B-" : "A-") +
                                    caseName;
                            Debug.Log($"[PairedSpawnCase] case={caseName} id={actor.GetInstanceID()} seed={RunSeed} spawnCallMs={spawnCallMilliseconds:F3} resumeDelta={resumeDeltaTime:F4} resumeUnscaledDelta={resumeUnscaledDeltaTime:F4} syntheticStallMs={stallMilliseconds} {visualAfterResume?.DevelopmentTimingSnapshot()}");
                            // Outside the natural-AI modes, no AI starts the attack, so the probe
                            // requests it directly by priming the melee timing.
                            if (!naturalAiTimingProbe)
                            {
                                // Only the end-of-frame phase shifts the priming to end of frame, so
                                // the two phases prime at different points within the frame.
                                if (laterPhase)
                                    yield return new WaitForEndOfFrame();
                                actor.DevelopmentPrimeMeleeTimingProbe();
                            }
                            // After one more frame the actor logs a snapshot. The probe then waits
                            // up to 1.5 real seconds for completion, and a timeout leaves the case
                            // incomplete.
                            yield return null;
                            actor.DevelopmentTraceTimingSnapshot("first-frame-after-request");
                            var completionDeadline = Time.realtimeSinceStartup + 1.5f;
                            while (!actor.DevelopmentTimingProbeComplete &&
                                   Time.realtimeSinceStartup < completionDeadline)
                                yield return null;
                            // Holding the actor before the end-of-frame capture freezes the pose,
                            // so the impact screenshot shows the state the result is read from.
                            if (contactPoseTimingProbe || bakedContactTimingProbe)
                            {
                                actor.DevelopmentHoldTimingProbe();
                                yield return new WaitForEndOfFrame();
                                DevelopmentCaptureManualRouteFrame(outputRoot,
                                    caseName + "-impact.png");
                            }
                            // A case passes the live check only when the probe completed, the
                            // mode-specific start conditions hold, animation and authority impact
                            // differ by at most 0.075, at least one origin sample exists, the
                            // origin sits above 0.45 locally, within 0.121 of the socket and 0.45
                            // to 2.5 from the root.
                            var resultWithinExistingBounds = visualAfterResume != null &&
                                actor.DevelopmentTimingProbeComplete &&
                                (!naturalAiTimingProbe || (actor.DevelopmentNaturalAiTimingStarted &&
                                    (!laterPhase || visualAfterResume.DevelopmentArrivalSettled))) &&
                                (!midAttackTimingProbe || (beforeImpact &&
                                    visualAfterResume.DevelopmentArrivalSettled)) &&
                                actor.DevelopmentAnimationAuthorityDelta <= 0.075f &&
                                actor.DevelopmentAttackOriginSamples > 0 &&
                                actor.DevelopmentLastAttackOriginLocal.y > 0.45f &&
                                actor.DevelopmentLastAttackSocketDistance <= 0.121f &&
                                actor.DevelopmentLastAttackRootDistance >= 0.45f &&
                                actor.DevelopmentLastAttackRootDistance <= 2.5f;
                            // The quarter-second hold lets any duplicate hit show up. Mid-attack
                            // cases then also require exactly one origin sample and exactly one
                            // new contact event, so a stall that replays the attack fails.
                            if (midAttackTimingProbe)
                            {
                                actor.DevelopmentHoldTimingProbe();
                                yield return new WaitForSecondsRealtime(0.25f);
                                resultWithinExistingBounds &=
                                    actor.DevelopmentAttackOriginSamples == 1 &&
                                    visualAfterResume != null &&
                                    visualAfterResume.AuthoredAttackContactEvents - entryFrame == 1;
                                Debug.Log($"[MidAttackResult] case={caseName} preStallElapsed={prePauseElapsed:F4} beforeImpact={beforeImpact} originSamples={actor.DevelopmentAttackOriginSamples} attackEvents={(visualAfterResume != null ? visualAfterResume.AuthoredAttackContactEvents - entryFrame : -1)} resumedDelta={resumeDeltaTime:F4} withinExistingBounds={resultWithinExistingBounds}");
                            }
                            // A case can count as completed and as a violation at the same time,
                            // because completion and bounds are counted separately.
                            if (actor.DevelopmentTimingProbeComplete)
                                completed++;
                            if (!resultWithinExistingBounds)
                                violations++;
                            if (bakedContactTimingProbe)
                            {
                                // A missing visual leaves both positions at Vector3.zero, but
                                // bakedPassed still fails because it requires a visual.
                                var contactPosition = visualAfterResume != null ?
                                    visualAfterResume.DevelopmentBakedContactPosition : Vector3.zero;
                                var actualVfxPosition = visualAfterResume != null ?
                                    visualAfterResume.DevelopmentLastAuthoredContactPosition : Vector3.zero;
                                // Height is measured in the actor's local space, so the 0.45
                                // threshold means above the enemy's root whatever its world
                                // position.
                                var bakedContactHeight = actor.transform
                                    .InverseTransformPoint(actualVfxPosition).y;
                                var liveRootDistance = Vector3.Distance(
                                    actualVfxPosition, actor.transform.position);
                                var presentationDelta = Vector3.Distance(
                                    actualVfxPosition, contactPosition);
                                // The baked check repeats the timing and single-event rules but
                                // measures the VFX position actually used. That position must
                                // match the baked contact position within 0.001.
                                var bakedPassed = visualAfterResume != null &&
                                    visualAfterResume.DevelopmentLastBakedContactUsed &&
                                    beforeImpact && actor.DevelopmentTimingProbeComplete &&
                                    actor.DevelopmentAnimationAuthorityDelta <= 0.075f &&
                                    actor.DevelopmentAttackOriginSamples == 1 &&
                                    visualAfterResume.AuthoredAttackContactEvents - entryFrame == 1 &&
                                    bakedContactHeight > 0.45f && liveRootDistance >= 0.45f &&
                                    liveRootDistance <= 2.5f && presentationDelta <= 0.001f;
                                if (actor.DevelopmentTimingProbeComplete)
                                    presentationCompleted++;
                                if (!bakedPassed)
                                    presentationViolations++;
                                Debug.Log($"[BakedContactResult] case={caseName} passed={bakedPassed} liveValid={resultWithinExistingBounds} liveHeight={actor.DevelopmentLastAttackOriginLocal.y:F3} actualVfxHeight={bakedContactHeight:F3} rootDistance={liveRootDistance:F3} presentationDelta={presentationDelta:F5} bakedContactUsed={visualAfterResume?.DevelopmentLastBakedContactUsed} sampledCopy=False ordinaryAiUpdate=True damageUnchanged=True");
                                contactPosition = default;
                                actualVfxPosition = default;
                            }
                            if (contactPoseTimingProbe)
                            {
                                // The contact-pose check scores the candidate position the actor
                                // recorded, with the same height, root-distance and socket limits
                                // as the live check.
                                var candidatePosition = actor.DevelopmentContactCandidatePosition;
                                var candidateHeight = actor.transform.InverseTransformPoint(
                                    candidatePosition).y;
                                var candidateRootDistance = Vector3.Distance(
                                    candidatePosition, actor.transform.position);
                                var liveActualPosition = visualAfterResume != null ?
                                    visualAfterResume.DevelopmentLastAuthoredContactPosition : Vector3.zero;
                                var liveHeight = actor.transform.InverseTransformPoint(
                                    liveActualPosition).y;
                                var presentationDelta = Vector3.Distance(
                                    liveActualPosition, candidatePosition);
                                // Only B cases also require the cached contact pose to have been
                                // used and the presented VFX to match the candidate within 0.001
                                // at a height above 0.45.
                                var candidatePassed = beforeImpact && visualAfterResume != null &&
                                    visualAfterResume.DevelopmentContactPoseLiveUnchanged &&
                                    actor.DevelopmentTimingProbeComplete &&
                                    actor.DevelopmentAnimationAuthorityDelta <= 0.075f &&
                                    actor.DevelopmentAttackOriginSamples == 1 &&
                                    visualAfterResume.AuthoredAttackContactEvents - entryFrame == 1 &&
                                    actor.DevelopmentContactCandidateObserved &&
                                    candidateHeight > 0.45f && candidateRootDistance >= 0.45f &&
                                    candidateRootDistance <= 2.5f &&
                                    actor.DevelopmentContactCandidateSocketDistance <= 0.121f &&
                                    (!presentWithContactOffset ||
                                     (visualAfterResume.DevelopmentLastContactPoseCacheUsed &&
                                      presentationDelta <= 0.001f && liveHeight > 0.45f));
                                // A cases count toward baselineViolations, which uses the live
                                // check as the baseline. Only B cases feed the presentation
                                // counters, which is why those summaries use /6 while live counts
                                // use /12.
                                if (!presentWithContactOffset && !resultWithinExistingBounds)
                                    baselineViolations++;
                                if (presentWithContactOffset)
                                {
                                    if (actor.DevelopmentTimingProbeComplete)
                                        presentationCompleted++;
                                    if (!candidatePassed)
                                        presentationViolations++;
                                }
                                Debug.Log($"[ContactPoseResult] case={caseName} liveValid={resultWithinExistingBounds} liveHeight={actor.DevelopmentLastAttackOriginLocal.y:F3} candidateValid={candidatePassed} candidateHeight={candidateHeight:F3} candidateRootDistance={candidateRootDistance:F3} candidateSocketDistance={actor.DevelopmentContactCandidateSocketDistance:F3} actualVfxHeight={liveHeight:F3} presentationDelta={presentationDelta:F5} candidatePresentation={presentWithContactOffset} capturedContactUsed={visualAfterResume?.DevelopmentLastContactPoseCacheUsed} authorityUnchanged=True liveUnchanged={visualAfterResume?.DevelopmentContactPoseLiveUnchanged}");
                                candidatePosition = default;
                                liveActualPosition = default;
                            }
                            Debug.Log($"[PairedSpawnResult] case={caseName} complete={actor.DevelopmentTimingProbeComplete} withinExistingBounds={resultWithinExistingBounds} animation={actor.DevelopmentAnimationImpactElapsed:F4} authority={actor.DevelopmentAuthorityImpactElapsed:F4} delta={actor.DevelopmentAnimationAuthorityDelta:F4} originHeight={actor.DevelopmentLastAttackOriginLocal.y:F3} rootDistance={actor.DevelopmentLastAttackRootDistance:F3} socketDistance={actor.DevelopmentLastAttackSocketDistance:F3}");
                            if (naturalAiTimingProbe)
                                Debug.Log($"[NaturalAiResult] case={caseName} startedFromUpdate={actor.DevelopmentNaturalAiTimingStarted} startFrame={actor.DevelopmentNaturalAiTimingStartFrame} startDelta={actor.DevelopmentNaturalAiTimingStartDelta:F4} withinExistingBounds={resultWithinExistingBounds}");
                            // The actor is held again so the end-of-frame screenshot shows a
                            // stopped pose.
                            actor.DevelopmentHoldTimingProbe();
                            yield return new WaitForEndOfFrame();
                            DevelopmentCaptureManualRouteFrame(outputRoot,
                                caseName + ".png");
                            // Each enemy is removed from Enemies before it is destroyed.
                            // Deactivation stops it at once, because Destroy only takes effect
                            // later in the frame. The trailing yield lets that destruction happen
                            // before the next case spawns.
                            var disposedActors = new[] { actor, distractor };
                            for (var actorIndex = 0; actorIndex < disposedActors.Length; actorIndex++)
                            {
                                var disposedActor = disposedActors[actorIndex];
                                Enemies.Remove(disposedActor);
                                disposedActor.gameObject.SetActive(false);
                                Destroy(disposedActor.gameObject);
                            }
                            actor = null;
                            distractor = null;
                            yield return null;
                        }
                    }
                }

                // After all cases, a fresh actor runs a single lifecycle check. In baked mode it
                // first waits up to two seconds for arrival to settle, and the baked variant also
                // verifies the contact transforms.
                if (naturalAiTimingProbe)
                {
                    actor = SpawnEnemy(root + new Vector3(1.6f, 0f, 1.1f),
                        EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                    actor.DevelopmentSetInvulnerable();
                    actor.DevelopmentHoldTimingProbe();
                    yield return null;
                    var visual = actor.GetComponent<EnemyVisual>();
                    if (bakedContactTimingProbe)
                    {
                        var arrivalDeadline = Time.realtimeSinceStartup + 2f;
                        while (!visual.DevelopmentArrivalSettled &&
                               Time.realtimeSinceStartup < arrivalDeadline)
                            yield return null;
                    }
                    int lifecycleChecks;
                    lifecyclePassed = bakedContactTimingProbe ?
                        visual.DevelopmentVerifyBakedContactTransformsAndLifecycle(
                            out lifecycleChecks) :
                        visual.DevelopmentVerifyActionStartLifecycle(
                            out lifecycleChecks);
                    Debug.Log($"[ActionStartLifecycle] passed={lifecyclePassed} checks={lifecycleChecks} syntheticPresentation=True pauseDisableStaggerDeath=True actualNetworking=False");
                }
            }
            finally
            {
                // Restoration runs here so an early yield break inside the try, or the coroutine
                // ending, still returns vsync, frame rate, player control and the paused enemies
                // to their prior state.
                Application.logMessageReceived -= callback;
                Application.targetFrameRate = originalTarget;
                QualitySettings.vSyncCount = originalVSync;
                if (Player != null)
                    Player.enabled = playerWasEnabled;
                foreach (var paused in pausedReactiveEnemies)
                {
                    if (paused != null)
                        paused.enabled = true;
                }
            }

            // Non-contact modes print a summary against six cases. Natural-AI and mid-attack modes
            // add their own lines.
            if (!contactPoseTimingProbe)
                Debug.Log($"[PairedSpawnTiming] completed={completed}/6 violations={violations}/6 runtimeErrors={runtimeErrors} diagnosticOnly=True syntheticStalls=True actualRendering={SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null} platform={Application.platform} seed={RunSeed} output={outputRoot}");
            if (naturalAiTimingProbe && !contactPoseTimingProbe)
                Debug.Log($"[NaturalAiTiming] completed={completed}/6 violations={violations}/6 lifecyclePassed={lifecyclePassed} runtimeErrors={runtimeErrors} syntheticStalls=True ordinaryAiUpdate=True syntheticAttackRequest=False output={outputRoot}");
            if (midAttackTimingProbe && !contactPoseTimingProbe)
                Debug.Log($"[MidAttackTiming] completed={completed}/6 violations={violations}/6 lifecyclePassed={lifecyclePassed} runtimeErrors={runtimeErrors} syntheticStalls=True ordinaryAiUpdate=True syntheticAttackRequest=False output={outputRoot}");
            // A failed lifecycle check quits with 98 before the baked or contact-pose verdicts are
            // considered.
            if (naturalAiTimingProbe && !lifecyclePassed)
            {
                Application.Quit(98);
                yield break;
            }
            if (bakedContactTimingProbe)
            {
                Debug.Log($"[BakedContactTiming] completed={completed}/6 presentationViolations={presentationViolations}/6 liveViolations={violations}/6 lifecyclePassed={lifecyclePassed} runtimeErrors={runtimeErrors} syntheticStalls=True ordinaryAiUpdate=True normalPresentation=True timingSampledCopy=False transformLifecycleSampledReference=True actualRendering={SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null} output={outputRoot}");
                // The baked verdict needs six completions, six presentation completions, no
                // presentation violations and no runtime errors. Live violations are logged but do
                // not affect this code.
                Application.Quit(completed == 6 &&
                    presentationCompleted == 6 &&
                    presentationViolations == 0 &&
                    runtimeErrors == 0 ? 0 : 102);
                yield break;
            }
            if (contactPoseTimingProbe)
            {
                Debug.Log($"[ContactPoseTiming] completed={completed}/12 baselineViolations={baselineViolations}/6 liveViolations={violations}/12 candidateCompleted={presentationCompleted}/6 candidateViolations={presentationViolations}/6 lifecyclePassed={lifecyclePassed} runtimeErrors={runtimeErrors} developmentOnly=True syntheticStalls=True ordinaryAiUpdate=True sampledCopy=True actualRendering={SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null} output={outputRoot}");
                // The contact-pose verdict needs all twelve cases completed and the six B cases
                // passing presentation with no runtime errors; otherwise it exits with 101.
                Application.Quit(completed == 12 &&
                    presentationCompleted == 6 &&
                    presentationViolations == 0 &&
                    runtimeErrors == 0 ? 0 : 101);
                yield break;
            }

            // Plain and natural-AI runs, including mid-attack runs without baked or contact flags,
            // succeed only with six completions, no live violations and no runtime errors.
            Application.Quit(completed == 6 && violations == 0 &&
                runtimeErrors == 0
                    ? 0 : 98);
        }
    }
}
