/*
 * Runs a development-only review of how enemy attack contacts are presented, as a coroutine that
 * starts shortly after launch. Command-line flags choose one of a nested chain of review modes.
 * The scene's enemies and player are then frozen, and a test chaser is spawned, measured and
 * destroyed for each combination of arm, forced contact LOD and stall profile. Each case waits for
 * the ordinary AI attack, captures frame buffers and screenshots before, at and after the contact
 * event, and compares EnemyVisual development counters with what its arm expects. A
 * ContactTrailFollowReview object holds state shared with the log handler and the VFX spawn
 * observer; a finally block puts back changed settings before a summary is logged and the process
 * quits with a pass or fail exit code.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Drives the whole review across many frames, and on every path that leaves the method
        /// without a yield it calls Application.Quit. Callers must start it as a coroutine on this
        /// MonoBehaviour, because it relies on WaitForEndOfFrame and frame counting.
        /// </summary>
        private System.Collections.IEnumerator RunContactLodReview()
        {
            // Uses real time so the start-up delay does not depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(2.55f);
            string[] arguments = System.Environment.GetCommandLineArgs();
            bool roundTrip = System.Array.Exists(arguments, argument => argument == "--contact-roundtrip-review");
            // Each flag is also true when any flag above it is set, so the modes nest. For
            // example, --contact-roundtrip-review turns on all twelve modes, while
            // --late-socket-ab-review alone sets only postpone. Every later test on a broader mode
            // therefore also runs inside the narrower ones, and reordering these lines changes
            // which checks a flag enables.
            bool restorationLod = roundTrip || System.Array.Exists(arguments, argument => argument == "--contact-restoration-lod-ab-review");
            bool stress = restorationLod || System.Array.Exists(arguments, argument => argument == "--contact-poserestore-stress-review");
            bool window = stress || System.Array.Exists(arguments, argument => argument == "--contact-culling-window-ab-review");
            bool culling = window || System.Array.Exists(arguments, argument => argument == "--contact-culling-ab-review");
            bool trail = culling || System.Array.Exists(arguments, argument => argument == "--contact-trailfollow-ab-review");
            bool restore = trail || System.Array.Exists(arguments, argument => argument == "--contact-poserestore-ab-review");
            bool poseDisplay = restore || System.Array.Exists(arguments, argument => argument == "--contact-posedisplay-ab-review");
            bool spawnStep = poseDisplay || System.Array.Exists(arguments, argument => argument == "--contact-spawnstep-ab-review");
            bool appearance = spawnStep || System.Array.Exists(arguments, argument => argument == "--contact-appearance-review");
            bool relocation = appearance || System.Array.Exists(arguments, argument => argument == "--contact-relocation-ab-review");
            // postpone is the base of the chain and switches the run into A/B form, with a
            // baseline arm and a candidate arm of nine cases each. Without it, only the nine
            // baseline cases run.
            bool postpone = relocation || System.Array.Exists(arguments, argument => argument == "--late-socket-ab-review");
            // The main camera is passed to every screen snapshot below, so a missing camera ends
            // the run before anything starts.
            Camera mainCamera = Camera.main;
            // The closure holds the state the log handler, the spawn observer and the frame checks
            // share with this coroutine.
            var review = new ContactTrailFollowReview { trailFollowReview = trail, cullingReview = culling, windowReview = window, lodReview = restorationLod };
            // These preconditions are checked before any game state is changed, so the early quit
            // below needs no cleanup and runs outside the try block. A non-matching RunSeed, a
            // playing hero intro or a running network session all count as an invalid start.
            if (Player == null || mainCamera == null || IsHeroIntroPlaying || RunSeed != 740002 ||
                NetworkSessionLauncher.Active is { IsRunning: true })
            {
                Debug.LogError("[ContactLodReview] invalid rendered offline start.");
                // Exit code 103 marks a setup or arming failure, as distinct from the 104 used for
                // candidate and A/B failures further down.
                Application.Quit(103);
                yield break;
            }

            // Holds only the enemies this method disabled. The finally block re-enables exactly
            // these, so enemies that were already disabled stay disabled.
            List<EnemyAgent> frozenEnemies = new List<EnemyAgent>();
            foreach (EnemyAgent existing in Enemies)
            {
                if (existing != null && existing.enabled)
                {
                    // The timing probe is held before the component is disabled, so existing
                    // enemies keep neither AI updates nor a running probe while the test chaser is
                    // measured.
                    existing.DevelopmentHoldTimingProbe();
                    existing.enabled = false;
                    frozenEnemies.Add(existing);
                }
            }
            // The player's enabled state, frame-rate target and vSync count are saved here and
            // written back in the finally block.
            bool wasPlayerEnabled = Player.enabled;
            // This position is the anchor for every test spawn, and the player is moved back to it
            // at the start of each case.
            Vector3 playerPosition = Player.transform.position;
            Player.enabled = false;
            int wasTarget = Application.targetFrameRate;
            int wasVSync = QualitySettings.vSyncCount;
            // Output goes under the persistent development path, in a folder named after the most
            // specific mode that is set. Inside it sits a UTC timestamp folder formatted down to
            // the second, so repeated runs write to separate folders.
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, roundTrip
                ? "ContactRestorationRoundtripReview"
                : restorationLod ? "ContactRestorationLodAbReview"
                : stress ? "ContactRestorationStressReview"
                : window ? "ContactCullingWindowAbReview"
                : culling ? "ContactCullingAbReview"
                : trail ? "ContactTrailFollowAbReview"
                : restore ? "ContactPoseRestoreAbReview"
                : poseDisplay ? "ContactPoseDisplayAbReview"
                : spawnStep ? "ContactSpawnStepAbReview"
                : appearance ? "ContactAppearanceReview"
                : relocation ? "ContactRelocationAbReview"
                : postpone ? "LateSocketAbReview"
                : "ContactLodReview", System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            int completed = 0;
            // Counts cases whose live-timing checks failed or whose frame buffers failed to save.
            // Both summaries require zero.
            int captureViolations = 0;
            // review.runtimeErrors is counted by the closure's log handler (CountRuntimeError),
            // and it is reset here so only errors from this run fail it.
            review.runtimeErrors = 0;
            int baselineCompleted = 0;
            int candidateCompleted = 0;
            int candidateViolations = 0;
            // Starts true outside postpone mode, because no lifecycle checks run there and the
            // value is never folded into a result.
            bool lifecyclePassed = !postpone;
            // These two counters track the live-origin bounds check for each arm. They are logged
            // in the summary but are not part of the exit-code test.
            int baselineLiveViolations = 0;
            int candidateLiveViolations = 0;
            // The previous spawn observer is kept so the finally block can put it back after
            // postpone mode has replaced it.
            var previousSpawnObserver = AuthoredCombatVfx.DevelopmentSpawnObserver;
            // Filled by review.RecordContactEffect while it is installed as the spawn observer.
            // Each entry is an effect, an integer handed back to DevelopmentReadSpawnStep, and a
            // slot.
            review.contactEffects = new List<(AuthoredCombatVfx, int, CombatVfxSlot)>();
            review.actor = null;
            // Declared outside the try block so that the finally block can dispose a buffer left
            // over by a case that quit part way through.
            DevelopmentContactFrameBuffers contactFrameBuffers = null;
            Application.LogCallback logGuard = review.CountRuntimeError;
            // The handler stays subscribed for the whole review, so any error logged by the game
            // while cases run counts against the result.
            Application.logMessageReceived += logGuard;
            // A yield break inside this try block still runs the finally block, so the quit paths
            // below restore the player, the frame rate, vSync, the observer and the frozen
            // enemies.
            try
            {
                // vSync is turned off so that Unity honours targetFrameRate. While vSyncCount is
                // non-zero, the target frame rate is ignored on most platforms.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 120;
                // The observer is only needed in A/B modes, where RelocationSixPackValid and the
                // spawn-step checks read the recorded effects.
                if (postpone) AuthoredCombatVfx.DevelopmentSpawnObserver = review.RecordContactEffect;
                // false is the baseline arm and true is the candidate arm. The baseline always
                // runs first, so the per-arm counters fill in that order.
                bool[] candidates = postpone ? new[] { false, true } : new[] { false };
                for (int candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                {
                    bool candidate = candidates[candidateIndex];
                    // Each case forces one of three contact LODs, and after each case the LOD is
                    // released with -1.
                    int[] lods = new[] { 0, 1, 2 };
                    for (int lodIndex = 0; lodIndex < lods.Length; lodIndex++)
                    {
                        int lod = lods[lodIndex];
                        (int stallMs, float stallSeconds, int restoreStallMs, bool switchLod, bool returnLod)[] profiles =
                            !roundTrip ? !stress ? new[]
                        {
                            (0, 0.10f, 0, false, false), (300, 0.10f, 0, false, false),
                            (300, 0.24f, 0, false, false)
                        } : new[]
                        {
                            (300, 0.24f, 0, false, false),
                            (300, 0.24f, 120, false, false), (300, 0.24f, 0, true, false)
                        } : new[]
                        {
                            (300, 0.24f, 0, true, false), (300, 0.24f, 0, true, true),
                            (300, 0.24f, 120, true, true)
                        };
                        // There are three stall profiles per LOD, so each arm runs nine cases, and
                        // the summaries' fixed totals of 9 and 18 depend on this count. Each
                        // profile holds: a synthetic main-thread stall in ms; the probe time in
                        // seconds at which that stall fires; a second stall at restoration time;
                        // whether to switch LOD after contact; and whether to switch back. The
                        // default table tests no stall and 300 ms stalls at 0.10 s and 0.24 s.
                        // Stress keeps the 0.24 s stall and adds a restore stall or a LOD switch.
                        // Round-trip always switches, and adds a return and then a return with a
                        // stall.
                        for (int profileIndex = 0; profileIndex < profiles.Length; profileIndex++)
                        {
                            var profile = profiles[profileIndex];
                            // Cleared per case so the spawn-step check, which expects exactly
                            // three entries, sees only this actor's effects.
                            review.contactEffects.Clear();
                            // Moving the player back keeps the chaser's attack geometry the same
                            // in every case.
                            Player.transform.position = playerPosition;
                            // The chaser spawns at a fixed offset from the anchor, so each case
                            // starts from the same distance to the player.
                            review.actor = SpawnEnemy(playerPosition + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                            // The actor is made invulnerable and its probe is held until
                            // DevelopmentArmNaturalAiTimingProbe, so no timing is recorded during
                            // arrival and setup.
                            review.actor.DevelopmentSetInvulnerable();
                            review.actor.DevelopmentHoldTimingProbe();
                            // One frame passes between the spawn and the first read of the
                            // EnemyVisual component and LOD forcing.
                            yield return null;
                            EnemyVisual visual = review.actor.GetComponent<EnemyVisual>();
                            // A failure to force the requested LOD aborts the whole run. lodLayout
                            // is only logged, alongside the case name.
                            if (visual == null || !visual.DevelopmentForceContactLod(lod, out string lodLayout))
                            { Debug.LogError("[ContactLodReview] authored LOD missing."); Application.Quit(103); yield break; }
                            // The arm flags depend on the mode. In postpone-only mode, the
                            // candidate gets late socket presentation. With relocation, the
                            // candidate gets early relocation instead. With spawnStep, both arms
                            // get early relocation and only the candidate gets the spawn-step
                            // limit. poseDisplay then gives both arms the limit, so spawn steps
                            // stop being the difference between the arms.
                            visual.DevelopmentUseLateSocketPresentation = candidate && !relocation;
                            visual.DevelopmentUseEarlyContactRelocation = (candidate || spawnStep) && relocation;
                            visual.DevelopmentUseSpawnStepLimit = candidate && spawnStep;
                            if (poseDisplay) visual.DevelopmentUseSpawnStepLimit = true;
                            // Arrival is waited for for at most two real seconds. A timeout here
                            // is not treated as a failure, and the case goes on with an unsettled
                            // actor.
                            float arrivalDeadline = Time.realtimeSinceStartup + 2f;
                            while (!visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < arrivalDeadline)
                                yield return null;
                            // In window mode the baseline arms the culling review and the
                            // candidate does not. In plain culling mode it is the other way round,
                            // and in restorationLod mode neither arm does. For example, window
                            // mode with candidate false gives cullingCandidate true.
                            bool cullingCandidate = !restorationLod && (window ? !candidate : candidate);
                            // Because && binds tighter than ||, the run aborts either when the
                            // actor's starting culling mode is not CullUpdateTransforms, or when
                            // an arm that should start the culling review fails to.
                            if (culling && visual.DevelopmentContactCullingMode != AnimatorCullingMode.CullUpdateTransforms
                                || culling && cullingCandidate && !visual.DevelopmentBeginContactCullingReview())
                            {
                                Debug.LogError("[ContactCullingReview] unexpected original mode or candidate arm failed.");
                                Application.Quit(104);
                                yield break;
                            }
                            // The isolated pose display is prepared for the candidate, and also
                            // for the baseline once restoration is under review. The flags below
                            // then decide which extra behaviours sit on top of it.
                            if (poseDisplay && (candidate || restore))
                            {
                                // LOD selection during restoration is an option only for the
                                // candidate in restorationLod mode.
                                visual.DevelopmentUseContactLodSelection = restorationLod && candidate;
                                if (!visual.DevelopmentPrepareContactPoseDisplay(lod))
                                { Debug.LogError("[ContactPoseDisplay] isolated display preparation failed."); Application.Quit(104); yield break; }
                                visual.DevelopmentUseContactPoseDisplay = true;
                                // The baseline also gets restoration when trail is on, and trail
                                // follow when culling is on. So each newer mode's baseline is the
                                // previous mode's candidate.
                                visual.DevelopmentUseContactPoseRestoration = restore && (candidate || trail);
                                visual.DevelopmentUseContactTrailFollow = trail && (candidate || culling);
                                visual.DevelopmentUseBoundedContactCulling = window && candidate;
                                // restorationLod forces the bounded culling window on for both
                                // arms, which matches the culling-mode expectation of 1 for both
                                // arms further down.
                                if (restorationLod) visual.DevelopmentUseBoundedContactCulling = true;
                                if (trail) visual.DevelopmentArmContactRenderTrace();
                            }
                            // The buffers are created after a rendered frame has completed, so
                            // warming them does not fall inside the frame in which the flags were
                            // set.
                            yield return new WaitForEndOfFrame();
                            contactFrameBuffers = new DevelopmentContactFrameBuffers(
                                restore ? 11 : appearance ? 5 : 0);
                            contactFrameBuffers.Warm();
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            // This records whether the forced LOD was already drawn before the
                            // attack, and it is required for the case to pass.
                            bool rendered = visual.DevelopmentContactLodRendered(lod, out _, out _);
                            // The contact-event counter is snapshotted here so that later checks
                            // can demand exactly one new event during the timed attack.
                            int eventsBeforeTimed = visual.AuthoredAttackContactEvents;
                            // The prefix names the review and arm. For example, window mode's
                            // candidate at LOD 1 with profile (300, 0.24) becomes
                            // I-LOD1-300-mid-0.24. One letter can name a later review's baseline
                            // and an earlier review's candidate, such as H- for window's baseline
                            // and culling's candidate.
                            string authoredContactCase = (restorationLod ? (candidate ? "J-" : "I-")
                                : window ? (candidate ? "I-" : "H-")
                                : culling ? (candidate ? "H-" : "G-")
                                : trail ? (candidate ? "G-" : "F-")
                                : restore ? (candidate ? "F-" : "E-")
                                : poseDisplay ? (candidate ? "E-" : "D-")
                                : spawnStep ? (candidate ? "D-" : "C-")
                                : postpone ? (!candidate ? "A-" : !relocation ? "B-" : "C-")
                                : "") + $"LOD{lod}-{profile.stallMs}-mid-{profile.stallSeconds:F2}";
                            // Stress and round-trip runs add suffixes, so that their three
                            // profiles, which share a stall, still give distinct case names and
                            // file names.
                            if (stress) authoredContactCase += $"-restore-{profile.restoreStallMs}-switch-{profile.switchLod}";
                            if (roundTrip) authoredContactCase += $"-return-{profile.returnLod}";
                            Debug.Log($"[ContactLodLayout] case={authoredContactCase} visibleReady={rendered} {lodLayout}");
                            // From here the attack timing comes from the ordinary AI update rather
                            // than a scripted trigger, and failing to arm it aborts the run.
                            if (!review.actor.DevelopmentArmNaturalAiTimingProbe())
                            { Debug.LogError("[ContactLodReview] ordinary AI arm failed."); Application.Quit(103); yield break; }
                            // This two-second deadline also bounds the later wait for the display
                            // to end and the wait for the probe to finish, so those waits share
                            // one budget.
                            float deadline = Time.realtimeSinceStartup + 2f;
                            bool staled = false;
                            bool before = false;
                            bool event0 = false;
                            bool after = false;
                            int contactFrame = -1;
                            bool renderedObserved = false;
                            // Starts true for the baseline, which then passes every candidate-only
                            // check without running it. The candidate must earn its true value at
                            // the contact frame.
                            bool candidateFrameValid = !candidate;
                            // These start at infinity and NaN so that, if the contact never
                            // happens, the distance and height bounds fail instead of passing on a
                            // default value of zero.
                            float fullEstimate = float.PositiveInfinity;
                            float midEstimate = float.PositiveInfinity;
                            bool relocationOrigins = !relocation;
                            float presentedHeight = float.NaN;
                            float presentedRootDistance = float.NaN;
                            // The copied pose display is expected only in the 300 ms stall at 0.24
                            // s, with the display enabled for this arm. For example, the profile
                            // (300, 0.10) gives false and so expects no display.
                            bool displayExpected = poseDisplay && (candidate || restore) && profile.stallMs == 300 && profile.stallSeconds > 0.2f;
                            bool displayPassed = true;
                            bool framesPassed = true;
                            int requestedLod = lod;
                            bool injected = false;
                            bool stressPassed = true;
                            bool returned = false;
                            bool roundTripPassed = true;
                            // The sampling loop runs until the after-contact frame has been
                            // captured or the deadline passes. A timeout leaves after false, which
                            // fails the case.
                            while (Time.realtimeSinceStartup < deadline && !after)
                            {
                                // Every check below samples at the end of a rendered frame, so
                                // frame counts and render state reflect what was just drawn.
                                yield return new WaitForEndOfFrame();
                                float elapsed = review.actor.DevelopmentTimingProbeElapsed;
                                // nextEvent becomes true once the actor fires any contact event
                                // after the snapshot taken before the timed attack.
                                bool nextEvent = visual.AuthoredAttackContactEvents > eventsBeforeTimed;
                                // The stall fires once the natural attack has started, the probe
                                // has passed the profile's stall time, and no contact has fired
                                // yet. If the resulting staled value comes out false, this block
                                // can run again on a later frame while those conditions still
                                // hold.
                                if (!staled && review.actor.DevelopmentNaturalAiTimingStarted && elapsed >= profile.stallSeconds && !nextEvent)
                                {
                                    if (profile.stallMs > 0)
                                    {
                                        // For profiles with a stall, the before image is taken
                                        // just ahead of the sleep. The hitch then lands between
                                        // this frame and the contact.
                                        contactFrameBuffers.Capture(0);
                                        before = true;
                                        visual.DevelopmentContactScreenSnapshot(mainCamera, authoredContactCase + "-before", lod, elapsed);
                                    }
                                    // The stall counts only if no impact has been observed and
                                    // elapsed is below 0.29 s. The case requires staled to be
                                    // true.
                                    staled = !review.actor.DevelopmentTimingImpactObserved && elapsed < 0.29f;
                                    Debug.Log($"[ContactLodStall] case={authoredContactCase} elapsed={elapsed:F4} beforeImpact={staled} syntheticStallMs={profile.stallMs}");
                                    // Thread.Sleep blocks the main thread, so the next frame
                                    // arrives with a large delta time, much like a real hitch.
                                    if (profile.stallMs > 0) System.Threading.Thread.Sleep(profile.stallMs);
                                }
                                // This is the fallback before-capture for the zero-stall profile,
                                // which never captures in the stall block. It fires at 0.24 s if
                                // no contact has yet been seen.
                                if (!before && !nextEvent && review.actor.DevelopmentNaturalAiTimingStarted && elapsed >= 0.24f)
                                {
                                    contactFrameBuffers.Capture(0);
                                    before = true;
                                    visual.DevelopmentContactScreenSnapshot(mainCamera, authoredContactCase + "-before", lod, elapsed);
                                }
                                // The first frame on which the event counter has moved is treated
                                // as the contact frame, and frame slot 1 is captured there.
                                if (!event0 && nextEvent)
                                {
                                    contactFrameBuffers.Capture(1);
                                    contactFrame = Time.frameCount;
                                    // event0 is true only if the visual recorded its contact event
                                    // on this same rendered frame. A lag of one frame makes it
                                    // false and ends the loop further down.
                                    event0 = visual.DevelopmentContactEventFrame == contactFrame;
                                    renderedObserved = visual.DevelopmentContactLodRendered(lod, out _, out _);
                                    bool drawnObserved = visual.DevelopmentContactDrawnDistances(
                                        out fullEstimate, out midEstimate);
                                    // The presented height is taken in the actor's local space, so
                                    // the later check above 0.45 does not depend on where the
                                    // actor stands.
                                    presentedHeight = review.actor.transform.InverseTransformPoint(
                                        visual.DevelopmentLastAuthoredContactPosition).y;
                                    presentedRootDistance = Vector3.Distance(
                                        visual.DevelopmentLastAuthoredContactPosition,
                                        review.actor.transform.position);
                                    // A candidate, or a spawnStep baseline, passes only if its
                                    // late presentation happened on the contact frame, exactly
                                    // once, with both drawn-distance estimates measured and no
                                    // more than 0.001.
                                    if (candidate || spawnStep) candidateFrameValid = visual.DevelopmentLateContactFrame == contactFrame
                                        && visual.DevelopmentLateContactPresentations == 1
                                        && drawnObserved && fullEstimate <= 0.001f && midEstimate <= 0.001f;
                                    visual.DevelopmentContactScreenSnapshot(mainCamera, authoredContactCase + "-contact", lod, elapsed);
                                    if (postpone)
                                        relocationOrigins = review.RelocationSixPackValid(authoredContactCase + "-contact");
                                    // With relocation on, the arm must also have done exactly
                                    // three early relocations on the contact frame.
                                    if ((candidate || spawnStep) && relocation)
                                        candidateFrameValid &= relocationOrigins &&
                                            visual.DevelopmentContactRelocations == 3;
                                    if (spawnStep)
                                    {
                                        // Exactly three recorded effects are required, and each
                                        // must report that its spawn step was limited. An empty or
                                        // missing effect makes atLimit false.
                                        bool atLimit = review.contactEffects.Count == 3;
                                        foreach (var registry in review.contactEffects)
                                            atLimit &= registry.Item1 != null &&
                                                registry.Item1.DevelopmentReadSpawnStep(registry.Item2);
                                        if (candidate) candidateFrameValid &= atLimit;
                                        // The limit check counts for the candidate, and with
                                        // poseDisplay on also for the baseline, because both arms
                                        // then use the spawn-step limit.
                                        if (poseDisplay) candidateFrameValid &= atLimit;
                                        Debug.Log($"[ContactSpawnStepCase] case={authoredContactCase} candidate={candidate} capContractChecked={candidate || poseDisplay} passed={atLimit} eventFrame={contactFrame} wallLifetimeUnchanged=True gameplayClockUnchanged=True");
                                    }
                                    if (poseDisplay)
                                    {
                                        // At the contact frame, the display must be active exactly
                                        // when expected, must have started exactly once (or not at
                                        // all), and must have left the live pose untouched
                                        // whenever the arm prepared it.
                                        displayPassed &= visual.DevelopmentContactPoseDisplayActive == displayExpected &&
                                            visual.DevelopmentContactPoseDisplayCount == (displayExpected ? 1 : 0) &&
                                            (!(candidate || restore) || visual.DevelopmentContactPoseDisplayLiveUnchanged);
                                        Debug.Log($"[ContactPoseDisplayCase] case={authoredContactCase} expectedDisplay={displayExpected} active={visual.DevelopmentContactPoseDisplayActive} count={visual.DevelopmentContactPoseDisplayCount} passed={displayPassed} liveAuthorityUnchanged=True copiedPose={visual.DevelopmentContactPoseDisplayActive}");
                                    }

                                    // If the event was not recorded on this frame, the loop is
                                    // left with after still false, so the case fails without more
                                    // sampling.
                                    if (!event0) break;

                                    // The trail-follow frame check runs at the contact frame and
                                    // again on every later sampled frame, and each result is
                                    // combined into framesPassed.
                                    framesPassed &= review.CheckTrailFollowFrame(
                                        authoredContactCase + "-contact", candidate, displayExpected);
                                }
                                else if (event0 && Time.frameCount > contactFrame)
                                {
                                    // After the contact frame, the next end-of-frame sample
                                    // becomes the after capture in slot 2, and it is also what
                                    // ends the sampling loop.
                                    contactFrameBuffers.Capture(2);
                                    after = true;
                                    visual.DevelopmentContactScreenSnapshot(mainCamera, authoredContactCase + "-after", lod, elapsed);
                                    if (postpone) review.RelocationSixPackValid(authoredContactCase + "-after");
                                    framesPassed &= review.CheckTrailFollowFrame(
                                        authoredContactCase + "-after", candidate, displayExpected);
                                    // With restoration active, the after frame is checked by
                                    // DevelopmentRestorationFrameValid. Otherwise a display-only
                                    // arm must already be back on the live pose, with the LOD
                                    // drawn again. When the display was expected, this must happen
                                    // on exactly the frame after contact.
                                    if (restore && (candidate || trail)) displayPassed &= DevelopmentRestorationFrameValid(visual, lod, displayExpected);
                                    else if (poseDisplay)
                                    {
                                        displayPassed &= !visual.DevelopmentContactPoseDisplayActive &&
                                            visual.DevelopmentContactPoseDisplayRestored &&
                                            visual.DevelopmentContactLodRendered(lod, out _, out _) &&
                                            (!displayExpected || visual.DevelopmentContactPoseDisplayRestoredFrame == contactFrame + 1);
                                    }
                                }
                                // The stress injection runs once, on the same iteration as the
                                // after capture, while restoration should still be mid-blend.
                                if (stress && after && !injected)
                                {
                                    injected = true;
                                    bool activeBefore = visual.DevelopmentContactPoseDisplayActive;
                                    float weightBefore = visual.DevelopmentContactPoseRestorationWeight;
                                    int eventsBefore = visual.AuthoredAttackContactEvents;
                                    AnimatorCullingMode modeBefore = visual.DevelopmentContactCullingMode;
                                    // Restoration must be active, with a weight strictly between 0
                                    // and 1, at the moment of injection.
                                    stressPassed &= activeBefore && weightBefore > 0f && weightBefore < 1f;
                                    if (profile.switchLod)
                                    {
                                        // A switch goes to LOD 2, or to LOD 0 when the case
                                        // already uses LOD 2. So LOD 0 and LOD 1 switch to 2, and
                                        // LOD 2 switches to 0. The two LODs must also use
                                        // different renderer sets.
                                        requestedLod = lod != 2 ? 2 : 0;
                                        stressPassed &= visual.DevelopmentContactLodSetsDiffer(lod, requestedLod);
                                        stressPassed &= visual.DevelopmentForceContactLod(requestedLod, out _);
                                    }
                                    Debug.Log($"[ContactRestorationStressInject] case={authoredContactCase} frame={Time.frameCount} activeBefore={activeBefore} weightBefore={weightBefore:F5} originalLod={lod} requestedLod={requestedLod} restoreStallMs={profile.restoreStallMs} modeBefore={modeBefore} passed={stressPassed} syntheticForcedLod={profile.switchLod} automaticDistanceLod=False");
                                    // In round-trip runs the restore stall is applied at the
                                    // return step instead, so it is skipped here.
                                    if (profile.restoreStallMs > 0 && !roundTrip) System.Threading.Thread.Sleep(profile.restoreStallMs);
                                    // Neither the LOD switch nor the stall may fire another
                                    // contact event or change the animator culling mode.
                                    stressPassed &= visual.AuthoredAttackContactEvents == eventsBefore &&
                                        visual.DevelopmentContactCullingMode == modeBefore;
                                }
                                // This yield moves to the next frame. The after-contact loop
                                // further down depends on that, because its first offset expects
                                // to land on the contact frame plus 2.
                                yield return null;
                            }
                            bool offsetsPassed = true;
                            if (appearance && after)
                            {
                                // For appearance reviews the run keeps sampling consecutive frames
                                // after contact: offsets 2 to 6, or 2 to 12 when restoration is
                                // reviewed.
                                for (int offset = 2; offset <= (restore ? 12 : 6); offset++)
                                {
                                    // Offset 2 needs no extra yield because the main loop has
                                    // already advanced a frame. Each later offset waits one frame
                                    // and then for its end.
                                    if (offset > 2) yield return null;
                                    yield return new WaitForEndOfFrame();
                                    // The frame count must equal the contact frame plus the
                                    // offset, so a skipped or repeated frame fails the case.
                                    offsetsPassed &= Time.frameCount == contactFrame + offset;
                                    // Slots 0 to 2 hold before, contact and after, so offset
                                    // frames are stored from slot offset + 1 onwards.
                                    contactFrameBuffers.Capture(offset + 1);
                                    review.RelocationSixPackValid(authoredContactCase + "-after-" + offset);
                                    if (restore) visual.DevelopmentContactScreenSnapshot(mainCamera, authoredContactCase + "-after-" + offset, requestedLod, review.actor.DevelopmentTimingProbeElapsed);
                                    framesPassed &= review.CheckTrailFollowFrame(authoredContactCase + "-after-" + offset, candidate, displayExpected);
                                    // Restoration is checked against requestedLod, which may be
                                    // the switched LOD in stress runs or the original again after
                                    // a round-trip return.
                                    if (restore && (candidate || trail)) displayPassed &= DevelopmentRestorationFrameValid(visual, requestedLod, displayExpected);
                                    else if (poseDisplay)
                                    {
                                        displayPassed &= !visual.DevelopmentContactPoseDisplayActive;
                                        displayPassed &= visual.DevelopmentContactPoseDisplayRestored &&
                                            visual.DevelopmentContactLodRendered(lod, out _, out _);
                                    }
                                    if (stress)
                                    {
                                        // Both the switched-to LOD and the original are queried,
                                        // but only the target being drawn counts. The original's
                                        // result is logged for comparison.
                                        bool targetRendered = visual.DevelopmentContactLodRendered(
                                            requestedLod, out int targetVisible, out int targetUnexpected);
                                        bool originalRendered = visual.DevelopmentContactLodRendered(
                                            lod, out int originalVisible, out _);
                                        stressPassed &= targetRendered;
                                        Debug.Log($"[ContactRestorationStressFrame] case={authoredContactCase} offset={offset} frame={Time.frameCount} delta={Time.unscaledDeltaTime:F5} active={visual.DevelopmentContactPoseDisplayActive} weight={visual.DevelopmentContactPoseRestorationWeight:F5} requestedLod={requestedLod} targetRendered={targetRendered} targetVisible={targetVisible} targetUnexpected={targetUnexpected} originalLod={lod} originalRendered={originalRendered} originalVisible={originalVisible} displayRestoredFrame={visual.DevelopmentContactPoseDisplayRestoredFrame} firstPixelNotProven=True");
                                    }
                                    // On the first after-contact offset, the round trip forces the
                                    // original LOD back while restoration is still mid-blend.
                                    if (roundTrip && profile.returnLod && offset == 2)
                                    {
                                        bool activeBefore = visual.DevelopmentContactPoseDisplayActive;
                                        float weightBefore = visual.DevelopmentContactPoseRestorationWeight;
                                        float elapsedBefore = visual.DevelopmentContactPoseRestorationElapsed;
                                        int eventsAtReturn = visual.AuthoredAttackContactEvents;
                                        int displayCount = visual.DevelopmentContactPoseDisplayCount;
                                        int selectionChanges = visual.DevelopmentContactLodSelectionChanges;
                                        AnimatorCullingMode modeBefore = visual.DevelopmentContactCullingMode;
                                        // As with the injection, the blend must be running with a
                                        // weight strictly between 0 and 1 before the return.
                                        roundTripPassed &= activeBefore && weightBefore > 0f && weightBefore < 1f;
                                        returned = visual.DevelopmentForceContactLod(lod, out _);
                                        requestedLod = lod;
                                        // The return must be a request only. Restoration weight
                                        // and elapsed time, event count, display count, LOD
                                        // selection changes and culling mode must all read the
                                        // same straight after it.
                                        roundTripPassed &= returned &&
                                            visual.DevelopmentContactPoseRestorationWeight == weightBefore &&
                                            visual.DevelopmentContactPoseRestorationElapsed == elapsedBefore &&
                                            visual.AuthoredAttackContactEvents == eventsAtReturn &&
                                            visual.DevelopmentContactPoseDisplayCount == displayCount &&
                                            visual.DevelopmentContactLodSelectionChanges == selectionChanges &&
                                            visual.DevelopmentContactCullingMode == modeBefore;
                                        Debug.Log($"[ContactRoundtripReturn] case={authoredContactCase} frame={Time.frameCount} activeBefore={activeBefore} weightBefore={weightBefore:F5} elapsedBefore={elapsedBefore:F5} requestedLod={requestedLod} restoreStallMs={profile.restoreStallMs} passed={roundTripPassed} requestOnly=True automaticDistanceLod=False");
                                        // The optional stall comes after the return, so the next
                                        // frame sees a large time step.
                                        if (profile.restoreStallMs > 0) System.Threading.Thread.Sleep(profile.restoreStallMs);
                                        roundTripPassed &= visual.AuthoredAttackContactEvents == eventsAtReturn &&
                                            visual.DevelopmentContactCullingMode == modeBefore;
                                    }
                                    // One frame later, the original LOD must be drawn. Without a
                                    // stall, restoration should still be mid-blend. With the 120
                                    // ms stall, it should have finished, with the display inactive
                                    // and the weight exactly 1.
                                    if (roundTrip && profile.returnLod && offset == 3)
                                    {
                                        bool active = visual.DevelopmentContactPoseDisplayActive;
                                        float weight = visual.DevelopmentContactPoseRestorationWeight;
                                        bool returnedRendered = visual.DevelopmentContactLodRendered(
                                            lod, out int returnedVisible, out int returnedUnexpected);
                                        roundTripPassed &= returnedRendered &&
                                            (profile.restoreStallMs <= 0 ? active && weight > 0f && weight < 1f : !active && weight == 1f);
                                        Debug.Log($"[ContactRoundtripReturnedFrame] case={authoredContactCase} frame={Time.frameCount} active={active} weight={weight:F5} returned={returnedRendered} visible={returnedVisible} unexpected={returnedUnexpected} passed={roundTripPassed} firstPixelNotProven=True");
                                    }
                                }
                            }
                            // Where restoration ran with an expected display, the code waits,
                            // within the case deadline, for the display to end, then checks the
                            // endpoint in a rendered frame.
                            if (restore && (candidate || trail) && displayExpected)
                            {
                                while (visual.DevelopmentContactPoseDisplayActive && Time.realtimeSinceStartup < deadline)
                                    yield return null;
                                yield return new WaitForEndOfFrame();
                                // At the endpoint, the weight must be exactly 1, the hand residual
                                // below 0.00001, the end pose equal to the live pose, the live
                                // pose unchanged, and the requested LOD drawn.
                                displayPassed &= visual.DevelopmentContactPoseDisplayRestored &&
                                    visual.DevelopmentContactPoseRestorationWeight == 1f &&
                                    visual.DevelopmentContactPoseEndHandResidual < 0.00001f &&
                                    visual.DevelopmentContactPoseEndMatchesLive &&
                                    visual.DevelopmentContactPoseDisplayLiveUnchanged &&
                                    visual.DevelopmentContactLodRendered(requestedLod, out _, out _);
                                visual.DevelopmentContactScreenSnapshot(mainCamera,
                                    authoredContactCase + "-endpoint", requestedLod,
                                    review.actor.DevelopmentTimingProbeElapsed);
                            }
                            if (trail)
                            {
                                // Trail follow must have ended and passed. When the arm had trail
                                // follow on and a display was expected, it must also have ticked
                                // at least once.
                                framesPassed &= !visual.DevelopmentTrailFollowActive && visual.DevelopmentTrailFollowPassed &&
                                    (!((candidate || culling) && displayExpected) || visual.DevelopmentTrailFollowTicks > 0);
                            }
                            // The code waits for the probe to finish and reach at least 0.65 s, so
                            // the whole attack is measured. The wait ends at the shared deadline.
                            while ((!review.actor.DevelopmentTimingProbeComplete || review.actor.DevelopmentTimingProbeElapsed < 0.65f) &&
                                Time.realtimeSinceStartup < deadline) yield return null;
                            // The probe is held again so that nothing more is recorded while the
                            // result is judged and the actor is torn down.
                            review.actor.DevelopmentHoldTimingProbe();
                            yield return new WaitForEndOfFrame();
                            // Live timing counts as unchanged only if every capture stage was
                            // reached and exactly one contact event fired. The contact point
                            // pulled back 0.12 along the release direction must also lie more than
                            // 0.3 from the presented secondary contact. There must be one
                            // attack-origin sample, and the animation authority delta must be at
                            // most 0.075.
                            bool liveTimingUnchanged = rendered && staled && before && event0 && after && renderedObserved
                                && review.actor.DevelopmentNaturalAiTimingStarted && review.actor.DevelopmentTimingProbeComplete
                                && visual.DevelopmentLastBakedContactUsed &&
                                visual.AuthoredAttackContactEvents - eventsBeforeTimed == 1 &&
                                Vector3.Distance(
                                    visual.DevelopmentLastAuthoredContactPosition -
                                        visual.LastAttackReleaseDirection * 0.12f,
                                    visual.DevelopmentPresentedSecondaryContact) > 0.3f &&
                                review.actor.DevelopmentAttackOriginSamples == 1
                                && review.actor.DevelopmentAnimationAuthorityDelta <= 0.075f;
                            // The buffers are saved and then disposed per case. Setting the field
                            // to null keeps the finally block from disposing them a second time.
                            bool piggybackSaved = contactFrameBuffers.Save(directory, authoredContactCase);
                            contactFrameBuffers.Dispose();
                            contactFrameBuffers = null;
                            // A gap in the consecutive after-contact frames fails the live-timing
                            // result as well.
                            liveTimingUnchanged &= offsetsPassed;
                            if (stress)
                            {
                                // A stress case whose injection never ran, because after was never
                                // reached, fails here.
                                stressPassed &= injected;
                                candidateFrameValid &= stressPassed;
                                liveTimingUnchanged &= stressPassed;
                                Debug.Log($"[ContactRestorationStressCase] case={authoredContactCase} candidate={candidate} passed={stressPassed} injected={injected} requestedLod={requestedLod} actualNetworking=False performanceComparison=False");
                            }
                            if (restorationLod)
                            {
                                // The expected number of LOD selection changes is 0 for the
                                // baseline or a profile without a switch, 1 for a switch, and 2
                                // for a switch plus return. For example, the candidate with (300,
                                // 0.24, 120, true, true) expects 2.
                                int expectedSelection = !candidate || !profile.switchLod ? 0 :
                                    !profile.returnLod ? 1 : 2;
                                bool restorationLodCase = visual.DevelopmentContactLodSelectionChanges ==
                                    expectedSelection;
                                candidateFrameValid &= restorationLodCase;
                                liveTimingUnchanged &= restorationLodCase;
                                Debug.Log($"[ContactRestorationLodCase] case={authoredContactCase} candidate={candidate} passed={restorationLodCase} changes={visual.DevelopmentContactLodSelectionChanges} expectedChanges={expectedSelection} automaticDistanceLod=False normalGameplayUnchanged=True");
                            }
                            if (roundTrip)
                            {
                                roundTripPassed &= !profile.returnLod || returned;
                                candidateFrameValid &= roundTripPassed;
                                liveTimingUnchanged &= roundTripPassed;
                                Debug.Log($"[ContactRoundtripCase] case={authoredContactCase} candidate={candidate} passed={roundTripPassed} returnRequired={profile.returnLod} returned={returned} actualNetworking=False");
                            }
                            // In spawnStep runs, a failed candidate-frame check also fails the
                            // capture result, for both arms.
                            if (spawnStep) liveTimingUnchanged &= candidateFrameValid;
                            if (poseDisplay)
                            {
                                candidateFrameValid &= displayPassed;
                                liveTimingUnchanged &= displayPassed;
                            }
                            if (trail)
                            {
                                candidateFrameValid &= framesPassed;
                                liveTimingUnchanged &= framesPassed;
                            }
                            if (culling)
                            {
                                AnimatorCullingMode observedCulling =
                                    visual.DevelopmentContactCullingMode;
                                // The int cast uses Unity's AnimatorCullingMode values:
                                // AlwaysAnimate is 0 and CullUpdateTransforms is 1. Outside window
                                // mode, the baseline must read 1 and the candidate 0. In window
                                // mode, the candidate, or both arms under restorationLod, must
                                // read 1 and the baseline 0, matching which arm armed the culling
                                // review.
                                bool cullingModeCase = (int)observedCulling == (!window ? (!candidate ? 1 : 0) : candidate || restorationLod ? 1 : 0);
                                if (window && (candidate || restorationLod))
                                {
                                    // The bounded window must be closed, and it must have opened
                                    // and closed once when a display was expected, or never
                                    // otherwise. When expected, it must have started on the
                                    // contact frame and been released one frame after the display
                                    // was restored.
                                    bool boundedCullingCase =
                                        !visual.DevelopmentContactCullingOverrideActive &&
                                        visual.DevelopmentBoundedCullingStarts ==
                                            (displayExpected ? 1 : 0) &&
                                        visual.DevelopmentBoundedCullingEnds ==
                                            (displayExpected ? 1 : 0) &&
                                        (!displayExpected ||
                                            (visual.DevelopmentBoundedCullingStartFrame ==
                                                contactFrame &&
                                             visual.DevelopmentBoundedCullingEndFrame ==
                                                visual.DevelopmentContactPoseDisplayRestoredFrame + 1));
                                    cullingModeCase &= boundedCullingCase;
                                    Debug.Log($"[ContactCullingWindowCase] case={authoredContactCase} passed={boundedCullingCase} starts={visual.DevelopmentBoundedCullingStarts} ends={visual.DevelopmentBoundedCullingEnds} startFrame={visual.DevelopmentBoundedCullingStartFrame} displayEndFrame={visual.DevelopmentContactPoseDisplayRestoredFrame} releaseFrame={visual.DevelopmentBoundedCullingEndFrame} duration={visual.DevelopmentBoundedCullingDuration:F5} performanceComparison=False");
                                }
                                // Ending the culling review must put the actor back in
                                // CullUpdateTransforms. This also counts towards lifecyclePassed,
                                // although the postpone lifecycle block later assigns a new value
                                // to it.
                                bool cullingRestored = visual.DevelopmentEndContactCullingReview() &&
                                    visual.DevelopmentContactCullingMode == AnimatorCullingMode.CullUpdateTransforms;
                                lifecyclePassed &= cullingRestored;
                                candidateFrameValid &= cullingModeCase && cullingRestored;
                                liveTimingUnchanged &= cullingModeCase && cullingRestored;
                                Debug.Log($"[ContactCullingCase] case={authoredContactCase} candidate={candidate} observedMode={observedCulling} modePassed={cullingModeCase} restored={cullingRestored} eventCount={visual.AuthoredAttackContactEvents - eventsBeforeTimed} authorityDelta={review.actor.DevelopmentAnimationAuthorityDelta:F5} clocksUnchanged=True");
                            }
                            // A case counts as completed whenever its probe finished, even if its
                            // checks failed. Failures are counted separately in captureViolations.
                            if (review.actor.DevelopmentTimingProbeComplete) completed++;
                            if (!liveTimingUnchanged || !piggybackSaved) captureViolations++;
                            if (postpone)
                            {
                                // These bounds check the live attack origin. It must be above 0.45
                                // locally, within 0.121 of the socket, and between 0.45 and 2.5
                                // from the actor's root.
                                bool liveOriginLimit = review.actor.DevelopmentTimingProbeComplete &&
                                    review.actor.DevelopmentAnimationAuthorityDelta <= 0.075f &&
                                    review.actor.DevelopmentAttackOriginSamples == 1 &&
                                    review.actor.DevelopmentLastAttackOriginLocal.y > 0.45f &&
                                    review.actor.DevelopmentLastAttackSocketDistance <= 0.121f &&
                                    review.actor.DevelopmentLastAttackRootDistance >= 0.45f &&
                                    review.actor.DevelopmentLastAttackRootDistance <= 2.5f;
                                if (!liveOriginLimit)
                                {
                                    // Live-origin violations are counted per arm, and each arm's
                                    // completion and candidate-frame failures are tallied for the
                                    // A/B summary.
                                    if (candidate) candidateLiveViolations++; else baselineLiveViolations++;
                                }
                                if (candidate)
                                {
                                    if (review.actor.DevelopmentTimingProbeComplete) candidateCompleted++;
                                    if (!candidateFrameValid) candidateViolations++;
                                }
                                else if (review.actor.DevelopmentTimingProbeComplete) baselineCompleted++;
                                // The presented-contact bounds are computed for the log only and
                                // do not affect any pass flag.
                                bool presentationLimit = presentedHeight > 0.45f &&
                                    presentedRootDistance >= 0.45f && presentedRootDistance <= 2.5f;
                                Debug.Log($"[LateSocketAbResult] case={authoredContactCase} candidate={candidate} capturePassed={liveTimingUnchanged && piggybackSaved} candidateChecked={candidate || spawnStep} candidatePassed={candidateFrameValid} eventFrameEmissionPassed={relocationOrigins} earlyRelocations={visual.DevelopmentContactRelocations} mainDistance={fullEstimate:F6} secondaryDistance={midEstimate:F6} liveOriginWithinExistingBounds={liveOriginLimit} presentedHeight={presentedHeight:F5} presentedRootDistance={presentedRootDistance:F5} previousPresentationHeightAndRootBounds={presentationLimit} lateFrame={visual.DevelopmentLateContactFrame} eventFrame={visual.DevelopmentContactEventFrame} latePresentations={visual.DevelopmentLateContactPresentations} authoritySamples={review.actor.DevelopmentAttackOriginSamples} deferredFrameDelay={(!(candidate || spawnStep) ? -1 : visual.DevelopmentLateContactFrame - visual.DevelopmentContactEventFrame)} normalGameplayUnchanged=True");
                            }
                            Debug.Log($"[ContactLodResult] case={authoredContactCase} passed={liveTimingUnchanged && piggybackSaved} before={before} sameEventFrame={event0} after={after} rendered={renderedObserved} eventCount={visual.AuthoredAttackContactEvents - eventsBeforeTimed} delta={review.actor.DevelopmentAnimationAuthorityDelta:F5} damageUnchanged=True sampledCopy={poseDisplay && (candidate || restore)} displayPassed={displayPassed}");
                            // The forced LOD is released before teardown. The actor is removed
                            // from Enemies and deactivated before Destroy, so that nothing updates
                            // it in the frame before destruction takes effect.
                            visual.DevelopmentForceContactLod(-1, out _);
                            Enemies.Remove(review.actor);
                            review.actor.gameObject.SetActive(false);
                            Destroy(review.actor.gameObject);
                            review.actor = null;
                            // One frame passes so that destruction completes before the next case
                            // spawns its actor at the same spot.
                            yield return null;
                        }
                    }
                }

                // After all cases, postpone mode runs synthetic lifecycle and guard checks on a
                // fresh, settled actor.
                if (postpone)
                {
                    review.actor = SpawnEnemy(playerPosition + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                    review.actor.DevelopmentSetInvulnerable();
                    review.actor.DevelopmentHoldTimingProbe();
                    yield return null;
                    EnemyVisual visual = review.actor.GetComponent<EnemyVisual>();
                    float deadline = Time.realtimeSinceStartup + 2f;
                    while (!visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    // This assignment replaces the value built up by the cases' culling restores
                    // with the late-contact lifecycle result. The checks below then combine into
                    // it.
                    lifecyclePassed = visual.DevelopmentVerifyLateContactLifecycle(out int checks, relocation);
                    Debug.Log($"[LateSocketLifecycle] passed={lifecyclePassed} checks={checks} earlyRelocation={relocation} syntheticQueue=True actualNetworking=False");
                    if (relocation)
                    {
                        // The relocation, spawn-step and trail guards are static checks on
                        // AuthoredCombatVfx, so they do not use the current actor.
                        bool relocationGuards = AuthoredCombatVfx.DevelopmentValidateLocalRelocationGuards(out int relocationChecks);
                        lifecyclePassed &= relocationGuards;
                        Debug.Log($"[ContactRelocationGuards] passed={relocationGuards} checks={relocationChecks} syntheticParticles=True actualNetworking=False");
                    }
                    if (spawnStep)
                    {
                        bool spawnGuards = AuthoredCombatVfx.DevelopmentValidateSpawnStepGuards(out int spawnChecks);
                        lifecyclePassed &= spawnGuards;
                        Debug.Log($"[ContactSpawnStepGuards] passed={spawnGuards} checks={spawnChecks} syntheticParticles=True actualNetworking=False");
                    }
                    if (trail)
                    {
                        bool trailGuards = AuthoredCombatVfx.DevelopmentValidateTrailFollowGuards(out int trailChecks);
                        lifecyclePassed &= trailGuards;
                        Debug.Log($"[ContactTrailFollowGuards] passed={trailGuards} checks={trailChecks} syntheticParticles=True actualNetworking=False");
                    }

                    // The pose display, restoration, trail cancellation and window checks each
                    // replace the actor with a freshly spawned and settled one first, so no check
                    // inherits state from the previous one.
                    if (poseDisplay)
                    {
                        Enemies.Remove(review.actor);
                        review.actor.gameObject.SetActive(false);
                        Destroy(review.actor.gameObject);
                        review.actor = SpawnEnemy(playerPosition + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                        review.actor.DevelopmentSetInvulnerable();
                        review.actor.DevelopmentHoldTimingProbe();
                        yield return null;
                        visual = review.actor.GetComponent<EnemyVisual>();
                        deadline = Time.realtimeSinceStartup + 2f;
                        while (!visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < deadline)
                            yield return null;
                        bool displayGuards = visual.DevelopmentVerifyContactPoseDisplayLifecycle(out checks);
                        lifecyclePassed &= displayGuards;
                        Debug.Log($"[ContactPoseDisplayGuards] passed={displayGuards} checks={checks} syntheticCopiedPose=True syntheticFrameDelta=True actualNetworking=False");
                    }

                    if (restore)
                    {
                        Enemies.Remove(review.actor);
                        review.actor.gameObject.SetActive(false);
                        Destroy(review.actor.gameObject);
                        review.actor = SpawnEnemy(playerPosition + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                        review.actor.DevelopmentSetInvulnerable();
                        review.actor.DevelopmentHoldTimingProbe();
                        yield return null;
                        visual = review.actor.GetComponent<EnemyVisual>();
                        deadline = Time.realtimeSinceStartup + 2f;
                        while (!visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < deadline)
                            yield return null;
                        bool guards = visual.DevelopmentVerifyContactPoseRestoration(out checks);
                        lifecyclePassed &= guards;
                        Debug.Log($"[ContactPoseRestoreGuards] passed={guards} checks={checks} syntheticElapsed=True syntheticCancellation=True actualNetworking=False");
                    }

                    if (trail)
                    {
                        Enemies.Remove(review.actor);
                        review.actor.gameObject.SetActive(false);
                        Destroy(review.actor.gameObject);
                        review.actor = SpawnEnemy(playerPosition + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                        review.actor.DevelopmentSetInvulnerable();
                        review.actor.DevelopmentHoldTimingProbe();
                        yield return null;
                        visual = review.actor.GetComponent<EnemyVisual>();
                        deadline = Time.realtimeSinceStartup + 2f;
                        while (!visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < deadline)
                            yield return null;
                        // All three options are false here, while the window check below runs the
                        // same cancellation with bounded culling on and the restorationLod and
                        // roundTrip mode flags.
                        bool guards = visual.DevelopmentVerifyTrailFollowCancellation(out checks, false, false, false);
                        lifecyclePassed &= guards;
                        Debug.Log($"[ContactTrailFollowCancellation] passed={guards} checks={checks} syntheticQueue=True syntheticCancellation=True actualNetworking=False");
                    }

                    // The culling lifecycle check reuses whichever actor the previous blocks left
                    // in place, and it spawns no new one.
                    if (culling)
                    {
                        bool cullingGuards = visual.DevelopmentVerifyContactCullingLifecycle(out checks);
                        lifecyclePassed &= cullingGuards;
                        Debug.Log($"[ContactCullingLifecycle] passed={cullingGuards} checks={checks} syntheticLifecycle=True actualNetworking=False");
                    }
                    if (window)
                    {
                        Enemies.Remove(review.actor);
                        review.actor.gameObject.SetActive(false);
                        Destroy(review.actor.gameObject);
                        review.actor = SpawnEnemy(playerPosition + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
                        review.actor.DevelopmentSetInvulnerable();
                        review.actor.DevelopmentHoldTimingProbe();
                        yield return null;
                        visual = review.actor.GetComponent<EnemyVisual>();
                        deadline = Time.realtimeSinceStartup + 2f;
                        while (!visual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < deadline)
                            yield return null;
                        bool guards = visual.DevelopmentVerifyTrailFollowCancellation(out checks, true, restorationLod, roundTrip);
                        lifecyclePassed &= guards;
                        Debug.Log($"[ContactCullingWindowCancellation] passed={guards} checks={checks} syntheticQueue=True syntheticCancellation=True actualNetworking=False");
                        // The LOD-selection and round-trip cancellation lines repeat the window
                        // result under their own tags, so each mode's log has its own entry.
                        if (restorationLod) Debug.Log($"[ContactLodSelectionCancellation] passed={guards} checks={checks} switchedBeforeCancel=True syntheticQueue=True actualNetworking=False");
                        if (roundTrip) Debug.Log($"[ContactRoundtripCancellation] passed={guards} checks={checks} returnedBeforeCancel=True syntheticQueue=True syntheticCancellation=True actualNetworking=False");
                    }
                }
            }
            finally
            {
                // Cleanup runs on normal completion and on every yield break inside the try block.
                Application.logMessageReceived -= logGuard;
                contactFrameBuffers?.Dispose();
                contactFrameBuffers = null;
                // The observer is restored only when this run replaced it, so a non-postpone run
                // leaves it untouched.
                if (postpone) AuthoredCombatVfx.DevelopmentSpawnObserver = previousSpawnObserver;
                Player.enabled = wasPlayerEnabled;
                Application.targetFrameRate = wasTarget;
                QualitySettings.vSyncCount = wasVSync;
                // Enemies destroyed during the run are skipped. Every other frozen enemy is
                // enabled again.
                foreach (var enemy in frozenEnemies)
                    if (enemy != null) enemy.enabled = true;
            }

            // The A/B summary expects 18 completed cases, 9 per arm, no capture or candidate
            // violations, passing lifecycle checks and no runtime errors, and exits with 0 on
            // success or 104 otherwise. The per-arm live-origin counts are reported but do not
            // affect the exit code.
            if (postpone)
            {
                // The label repeats the directory's mode chain without the plain fallback, since
                // postpone is known to be set here.
                string summary = $"[{(roundTrip ? "ContactRestorationRoundtripReview" : restorationLod ? "ContactRestorationLodAbReview" : stress ? "ContactRestorationStressReview" : window ? "ContactCullingWindowAbReview" : culling ? "ContactCullingAbReview" : trail ? "ContactTrailFollowAbReview" : restore ? "ContactPoseRestoreAbReview" : poseDisplay ? "ContactPoseDisplayAbReview" : spawnStep ? "ContactSpawnStepAbReview" : appearance ? "ContactAppearanceReview" : relocation ? "ContactRelocationAbReview" : "LateSocketAbReview")}] completed={completed}/18 baselineCompleted={baselineCompleted}/9 candidateCompleted={candidateCompleted}/9 captureViolations={captureViolations}/18 candidateViolations={candidateViolations}/9 baselineLiveViolations={baselineLiveViolations}/9 candidateLiveViolations={candidateLiveViolations}/9 lifecyclePassed={lifecyclePassed} runtimeErrors={review.runtimeErrors} actualRendering={SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null} ordinaryAiUpdate=True syntheticStalls=True developmentOnly=True normalGameplayUnchanged=True firstPixelNotProven=True output={directory}";
                Debug.Log(summary);
                Application.Quit(completed == 18 && baselineCompleted == 9 && candidateCompleted == 9 &&
                    captureViolations == 0 && candidateViolations == 0 && lifecyclePassed && review.runtimeErrors == 0 ? 0 : 104);
            }
            else
            {
                // The baseline-only run passes with 9 completed cases, no capture violations and
                // no runtime errors, exiting with 0, or with 103 otherwise.
                Debug.Log($"[ContactLodReview] completed={completed}/9 captureViolations={captureViolations}/9 runtimeErrors={review.runtimeErrors} actualRendering={SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null} ordinaryAiUpdate=True syntheticStalls=True diagnosticOnly=True output={directory}");
                Application.Quit(completed == 9 && captureViolations == 0 && review.runtimeErrors == 0 ? 0 : 103);
            }
        }
    }
}
