/*
 * Runs a set of observer coroutines on the probe, each waiting for the end of every frame, reading
 * development-only samples from the world UI, the locator HUD, damage numbers or enemy visuals,
 * and adding them to counters and maxima held in the probe's fields. Each loop runs until
 * `finished` is set and skips frames while the run is over or complete. Scene objects are looked
 * up lazily and reused until Unity reports them destroyed. Screenshots go through `Capture` after
 * a trace log line and are rationed by per-room (and sometimes per-category) flag arrays, so each
 * room and category gets at most one capture.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NormalExpeditionProbe : MonoBehaviour
    {
        /// <summary>
        /// Tracks natural warning labels and how the main camera moved since the previous sampled
        /// frame, counting failed checks and capturing the first failure of the run plus the first
        /// passing frame with visible labels in each room.
        /// </summary>
        IEnumerator ObserveNaturalWarnings()
        {
            var wait = new WaitForEndOfFrame();
            AscentWorldUi ui = null;
            // -2 cannot equal Time.frameCount - 1 for any non-negative frame count, so the first
            // camera sample is never treated as consecutive.
            int lastFrame = -2;
            Vector3 lastPosition = Vector3.zero;
            Quaternion lastRotation = Quaternion.identity;
            while (!finished)
            {
                // Sampling at end of frame reads UI state after rendering, so counts match what
                // was drawn; the one wait object is reused every iteration.
                yield return wait;
                // The lookup repeats only while the reference is null, which in Unity also covers
                // a destroyed object, so a replaced UI is found again.
                if (ui == null) ui = FindFirstObjectByType<AscentWorldUi>();
                if (finished || ui == null || game.IsRunOver || game.IsRunComplete) continue;
                Camera camera = Camera.main;
                if (camera == null) continue;
                // Any frame skipped earlier (no UI, no camera, run ended) breaks the chain, and
                // step and angle then read 0 instead of spanning several frames.
                bool consecutive = lastFrame == Time.frameCount - 1;
                float step = consecutive ? Vector3.Distance(lastPosition, camera.transform.position) : 0;
                float angle = consecutive ? Quaternion.Angle(lastRotation, camera.transform.rotation) : 0;
                // The camera pose is stored before the empty-sample check, so frames with no
                // warnings still serve as the baseline for the next frame's motion.
                lastFrame = Time.frameCount; lastPosition = camera.transform.position; lastRotation = camera.transform.rotation;
                int visible; int eligible; bool identity; bool readable; bool cameraMatched; string details;
                bool good = ui.DevelopmentNaturalWarningSample(out visible, out eligible, out identity, out readable, out cameraMatched, out details);
                // Frames with neither visible nor eligible warnings add nothing to any counter.
                if (visible == 0 && eligible == 0) continue;
                normalWarningFrames++; normalWarningLabels += visible;
                if (!good) normalWarningErrors++;
                if (!identity) normalWarningIdentityErrors++;
                if (!readable) normalWarningReadableErrors++;
                if (!cameraMatched) normalWarningCameraMismatches++;
                // Any motion above these small thresholds marks the frame as moving, e.g. a 0.002
                // degree turn with no translation counts.
                if (step > 0.00001f || angle > 0.001f) normalWarningMovingCameraFrames++;
                normalWarningMaxCameraStep = Mathf.Max(normalWarningMaxCameraStep, step);
                normalWarningMaxCameraAngle = Mathf.Max(normalWarningMaxCameraAngle, angle);
                // Waves outside 1..5 share the end slots: wave 0 maps to room 1 and wave 7 to room
                // 5, so later waves reuse room 5's capture flag.
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // && binds tighter than ||, so this fires either for the first failing frame of
                // the whole run or for the first passing frame in a room that shows at least one
                // label.
                if (!good && !normalWarningFailureCaptured || good && visible > 0 && !normalWarningCaptured[room])
                {
                    // A failing frame sets only the run-wide failure flag, so later failures
                    // produce no capture while passing rooms still can.
                    if (!good) normalWarningFailureCaptured = true; else normalWarningCaptured[room] = true;
                    Debug.Log($"[NormalWarningTrace] capture frame={Time.frameCount} room={room} visible={visible} eligible={eligible} identity={identity} readable={readable} cameraMatched={cameraMatched} cameraStep={step:F5} cameraAngle={angle:F5} passed={good}{details} readOnly=True normalRules=True syntheticInputs=True performanceBenchmark=False capturesAffectTiming=True");
                    Capture(good ? $"normal-warning-room{room}" : "normal-warning-first-failure");
                }
            }
        }
        /// <summary>
        /// Accumulates locator label localization counts and captures the first frame with any
        /// untranslated, incomplete or wrong-font label, then one frame per room that shows
        /// guarding labels.
        /// </summary>
        IEnumerator ObserveLocatorLocale()
        {
            var wait = new WaitForEndOfFrame();
            ProtectedCharacterLocatorHud locator = null;
            while (!finished)
            {
                yield return wait;
                if (locator == null) locator = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
                if (finished || locator == null || game.IsRunOver || game.IsRunComplete) continue;
                locator.DevelopmentLocalizationSample(out int visible, out int guarding,
                    out int untranslated, out int incomplete, out int wrongFont);
                // Frames without visible locator labels are ignored entirely, including for
                // failure capture.
                if (visible == 0) continue;
                locatorLocaleFrames++;
                locatorLocaleLabels += visible;
                locatorGuardLabels += guarding;
                locatorUntranslatedLabels += untranslated;
                locatorIncompleteLabels += incomplete;
                locatorWrongFontLabels += wrongFont;
                // This failure capture is run-wide, not per room, and logs the unclamped wave.
                if (!locatorLocaleFailureCaptured && (untranslated > 0 || incomplete > 0 || wrongFont > 0))
                {
                    locatorLocaleFailureCaptured = true;
                    Debug.Log($"[LocatorLocaleTrace] firstFailure frame={Time.frameCount} room={game.Wave} untranslated={untranslated} incomplete={incomplete} wrongFont={wrongFont} rawFailurePreserved=True");
                    Capture("locator-locale-first-failure");
                }
                // A frame can trigger both the failure capture above and this per-room guard
                // capture, giving two screenshots.
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // Only frames with at least one guarding label can claim the room's capture slot.
                if (guarding == 0 || locatorLocaleCaptured[room]) continue;
                locatorLocaleCaptured[room] = true;
                Debug.Log($"[LocatorLocaleTrace] capture room={room} frame={Time.frameCount} visible={visible} guarding={guarding} untranslated={untranslated} incomplete={incomplete} wrongFont={wrongFont} actualRendered=True screenshotsAffectTiming=True");
                Capture($"locator-guard-room{room}");
            }
        }
        /// <summary>
        /// Samples the target label's text whenever it is visible, accumulating readability, size,
        /// wrap and overlap statistics, checking the anchored layout when that mode is on, and
        /// capturing first occurrences of several states plus one single-line and one wrapped view
        /// per room.
        /// </summary>
        IEnumerator ObserveTargetText()
        {
            var wait = new WaitForEndOfFrame();
            AscentWorldUi worldUi = null;
            while (!finished)
            {
                yield return wait;
                if (worldUi == null) worldUi = FindFirstObjectByType<AscentWorldUi>();
                // Frames where the target label is hidden are skipped before any sample is taken.
                if (finished || worldUi == null || game.IsRunOver || game.IsRunComplete
                    || !worldUi.DevelopmentTargetLabelVisible) continue;
                bool readable = worldUi.DevelopmentTargetTextSample(
                    out float pixels, out int lines, out int hudOverlaps, out bool textFits);
                // Overwritten each sampled frame, so the field holds the setting seen on the last
                // sampled frame.
                targetTextSingleLine12Preview = worldUi.TargetTextSingleLine12Enabled;
                // Anchored checks run only when that mode is enabled, but the general counters
                // below still run on every sampled frame.
                if (worldUi.TargetTextAnchoredReadableEnabled)
                {
                    targetAnchoredFrames++;
                    if (worldUi.DevelopmentTargetAnchoredApplied)
                    {
                        targetAnchoredAppliedFrames++;
                        if (worldUi.DevelopmentTargetWrappedApplied) targetAnchoredWrappedFrames++;
                        // An applied anchored frame is an error when the line count differs from
                        // the expected 2 wrapped or 1 unwrapped, when it is unreadable, when
                        // wrapped text is under 14 px, or when rendering or the contract flag
                        // fails; e.g. wrapped, 2 lines, 13.5 px counts as an error.
                        if (lines != (worldUi.DevelopmentTargetWrappedApplied ? 2 : 1) || readable == false
                            || worldUi.DevelopmentTargetWrappedApplied && pixels < 14f
                            || !worldUi.DevelopmentTargetTextRenderedComplete || !worldUi.DevelopmentTargetAnchoredContract) targetAnchoredErrors++;
                    }
                }
                targetTextFrames++;
                if (!readable) targetTextReadableErrors++;
                float widthPixels = worldUi.DevelopmentTargetTextWidthPixels;
                // Width range is tracked independently of readability, so unreadable frames also
                // widen it.
                targetTextMinWidth = Mathf.Min(targetTextMinWidth, widthPixels);
                targetTextMaxWidth = Mathf.Max(targetTextMaxWidth, widthPixels);
                if (!worldUi.DevelopmentTargetTextRenderedComplete) targetTextIncompleteFrames++;
                if (worldUi.DevelopmentTargetTextHasUntranslatedCopy) targetTextUntranslatedFrames++;
                // Each one-time capture below has its own flag, so several can fire on the same
                // frame, each taking its own screenshot.
                if (!targetBackdropCorrectionCaptured && worldUi.DevelopmentTargetBackdropCorrectedThisSync)
                {
                    targetBackdropCorrectionCaptured = true;
                    Debug.Log($"[TargetBackdropCorrectionTrace] frame={Time.frameCount} room={game.Wave} readable={readable} {worldUi.DevelopmentTargetTextFailureDetails()} initialMismatchPreserved=True screenshotsAffectTiming=True");
                    Capture("target-backdrop-first-correction");
                }
                if (!targetBackdropUnchangedCaptured && worldUi.DevelopmentTargetBackdropUnchangedThisSync)
                {
                    targetBackdropUnchangedCaptured = true;
                    Debug.Log($"[TargetBackdropUnchangedTrace] frame={Time.frameCount} room={game.Wave} readable={readable} {worldUi.DevelopmentTargetTextFailureDetails()} exactNoOpOnly=True screenshotsAffectTiming=True performanceBenchmark=False");
                    Capture("target-backdrop-first-unchanged");
                }
                // Captures the first frame that shows the exposure copy, logging the rendered text
                // and its measured size.
                if (!targetExposureCaptured && worldUi.DevelopmentTargetExposureVisible)
                {
                    targetExposureCaptured = true;
                    Debug.Log($"[TargetExposureCopyTrace] frame={Time.frameCount} room={game.Wave} copy={worldUi.DevelopmentTargetRenderedCopy} widthPixels={widthPixels:F2} fontPixels={pixels:F2} lines={lines} renderedComplete={worldUi.DevelopmentTargetTextRenderedComplete} normalRules=True readOnly=True screenshotsAffectTiming=True");
                    Capture($"target-text-boss-exposure");
                }
                // Only the first unreadable frame of the run is captured; later ones only raise
                // the counters.
                if (!readable && !targetTextFailureCaptured)
                {
                    targetTextFailureCaptured = true;
                    Debug.Log($"[TargetTextTrace] firstFailure frame={Time.frameCount} room={game.Wave} fontPixels={pixels:F2} lines={lines} hudOverlaps={hudOverlaps} textFits={textFits} {worldUi.DevelopmentTargetTextFailureDetails()} screenshotsAffectTiming=True");
                    Capture("target-text-first-failure");
                }
                if (hudOverlaps > 0) targetTextHudOverlapFrames++;
                if (!textFits) targetTextClipFrames++;
                if (lines > 1) targetTextWrappedFrames++;
                targetTextMaxLines = Mathf.Max(targetTextMaxLines, lines);
                targetTextMinPixels = Mathf.Min(targetTextMinPixels, pixels);
                targetTextMaxPixels = Mathf.Max(targetTextMaxPixels, pixels);
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // Category 0 is single-line text and 1 is wrapped, so each room can capture at
                // most two target-text screenshots.
                int category = lines > 1 ? 1 : 0;
                if (targetTextCaptured[room, category]) continue;
                targetTextCaptured[room, category] = true;
                Debug.Log($"[TargetTextTrace] capture room={room} frame={Time.frameCount} fontPixels={pixels:F2} widthPixels={widthPixels:F2} fitWidth={worldUi.TargetLabelFitWidthEnabled} lines={lines} readable={readable} hudOverlaps={hudOverlaps} textFits={textFits} resized={worldUi.TargetTextReadableEnabled} singleLine12Preview={worldUi.TargetTextSingleLine12Enabled} {worldUi.DevelopmentTargetCaptionPalette} glyphPixelMinimum=False screenshotsAffectTiming=True");
                Capture($"target-text-room{room}-{category}");
            }
        }
        /// <summary>
        /// Measures how far the target label sits from its projected anchor and from its preferred
        /// spot, and how much that offset jumps between consecutive frames on the same recipient,
        /// capturing one normal, one far and one jumping example per room.
        /// </summary>
        IEnumerator ObserveTargetAssociation()
        {
            var wait = new WaitForEndOfFrame();
            AscentWorldUi worldUi = null;
            // Recipient 0 and frame -2 make the first sample non-consecutive.
            int lastRecipient = 0, lastFrame = -2;
            Vector2 lastOffset = Vector2.zero;
            while (!finished)
            {
                yield return wait;
                if (worldUi == null) worldUi = FindFirstObjectByType<AscentWorldUi>();
                // The sample call is last in the chain, so it only runs once the other checks
                // pass; a false return skips the frame without touching the previous-frame state.
                if (finished || worldUi == null || game.IsRunOver || game.IsRunComplete
                    || !worldUi.DevelopmentTargetAssociationSample(out int recipient, out Vector2 projected,
                        out Vector2 preferred, out Vector2 actual)) continue;
                // The offset is the label's actual position relative to its projected point; its
                // length is the projection distance used by the far test.
                Vector2 offset = actual - projected;
                float projectionDistance = offset.magnitude;
                float placementDistance = Vector2.Distance(actual, preferred);
                // Both the same recipient and the directly preceding frame are required, so
                // switching targets resets the offset step to 0.
                bool consecutive = recipient == lastRecipient && Time.frameCount == lastFrame + 1;
                float offsetStep = consecutive ? (offset - lastOffset).magnitude : 0;
                targetAssociationFrames++;
                if (consecutive) targetAssociationPairs++;
                // Thresholds scale with screen height: at 1080 px, far means more than 162 px and
                // a step means a jump over 86.4 px.
                bool far = projectionDistance > Screen.height * 0.15f;
                bool step = consecutive && offsetStep > Screen.height * 0.08f;
                if (far) targetAssociationFarFrames++;
                if (step) targetAssociationStepFrames++;
                targetAssociationMaxProjection = Mathf.Max(targetAssociationMaxProjection, projectionDistance);
                targetAssociationMaxPlacement = Mathf.Max(targetAssociationMaxPlacement, placementDistance);
                targetAssociationMaxStep = Mathf.Max(targetAssociationMaxStep, offsetStep);
                // Previous-frame state is updated only for frames that produced a sample.
                lastRecipient = recipient; lastFrame = Time.frameCount; lastOffset = offset;
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // A step outranks far, so a frame that is both is filed as category 2; category 0
                // is neither.
                int category = step ? 2 : far ? 1 : 0;
                if (targetAssociationCaptured[room, category]) continue;
                targetAssociationCaptured[room, category] = true;
                Debug.Log($"[TargetAssociationTrace] capture room={room} frame={Time.frameCount} recipient={recipient} projectionPx={projectionDistance:F2} placementPx={placementDistance:F2} offsetStepPx={offsetStep:F2} consecutive={consecutive} projected={projected} preferred={preferred} actual={actual} category={category} screenshotsAffectTiming=True");
                Capture($"target-association-room{room}-{category}");
            }
        }
        /// <summary>
        /// Counts frames where the target damage element is visible, then those that also have
        /// damage numbers, and captures one overlapping and one non-overlapping example per room.
        /// </summary>
        IEnumerator ObserveTargetDamage()
        {
            var wait = new WaitForEndOfFrame();
            AscentWorldUi worldUi = null;
            while (!finished)
            {
                yield return wait;
                if (worldUi == null) worldUi = FindFirstObjectByType<AscentWorldUi>();
                if (finished || worldUi == null || game.IsRunOver || game.IsRunComplete) continue;
                worldUi.DevelopmentTargetDamageSample(out bool visible, out int numbers,
                    out int overlaps, out bool reserved, out bool fallback);
                // Reserved and fallback counts include visible frames without numbers, because the
                // numbers check comes after them.
                if (!visible) continue;
                targetDamageVisibleFrames++;
                if (reserved) targetDamageReservedFrames++;
                if (fallback) targetDamageFallbackFrames++;
                if (numbers == 0) continue;
                targetDamageJointFrames++;
                if (overlaps > 0) targetDamageOverlapFrames++;
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // Collision and reference frames use separate flag arrays, so a room can yield one
                // of each.
                bool[] captures = overlaps > 0 ? targetDamageCollisionCaptured : targetDamageReferenceCaptured;
                if (captures[room]) continue;
                captures[room] = true;
                Debug.Log($"[TargetDamageTrace] capture room={room} frame={Time.frameCount} numbers={numbers} overlaps={overlaps} reserved={reserved} fallback={fallback} avoidance={worldUi.TargetDamageAvoidanceEnabled} titleSlotVsLocalFace=True glyphPixels=False screenshotsAffectTiming=True");
                Capture($"target-damage-room{room}-{(overlaps > 0 ? "collision" : "reference")}");
            }
        }
        /// <summary>
        /// Each frame finds every damage number, compares all pairs in the same recipient band for
        /// raw, face and visible-face overlaps, counts frames by the overlap kinds present, and
        /// captures visible-face collisions plus one collision or reference view per room with the
        /// geometry of the first offending pair.
        /// </summary>
        IEnumerator ObserveDamageLanes()
        {
            var wait = new WaitForEndOfFrame();
            while (!finished)
            {
                yield return wait;
                if (finished || game.IsRunOver || game.IsRunComplete) continue;
                // The search is unsorted, so which pair is "first" depends on the order Unity
                // returns.
                DamageNumber[] numbers = FindObjectsByType<DamageNumber>(FindObjectsSortMode.None);
                int pairs = 0, overlaps = 0, faceOverlaps = 0, visibleOverlaps = 0;
                DamageNumber firstRawA = null, firstRawB = null, firstVisibleA = null, firstVisibleB = null;
                // j starts at i + 1, so each unordered pair is tested once: 4 numbers give 6
                // comparisons, of which only same-band pairs are counted.
                for (int i = 0; i < numbers.Length; i++)
                    for (int j = i + 1; j < numbers.Length; j++)
                        if (numbers[i].DevelopmentSameRecipientBand(numbers[j]))
                        {
                            pairs++;
                            if (numbers[i].DevelopmentOverlaps(numbers[j]))
                            {
                                overlaps++;
                                if (firstRawA == null) { firstRawA = numbers[i]; firstRawB = numbers[j]; }
                            }
                            // The two face-overlap calls differ only in their bool argument; the
                            // call with true feeds the visible count and the visible capture.
                            if (numbers[i].DevelopmentFaceOverlaps(numbers[j], false)) faceOverlaps++;
                            if (numbers[i].DevelopmentFaceOverlaps(numbers[j], true))
                            {
                                visibleOverlaps++;
                                if (firstVisibleA == null) { firstVisibleA = numbers[i]; firstVisibleB = numbers[j]; }
                            }
                        }
                // The frame counter only counts frames that have at least one damage number.
                if (numbers.Length == 0) continue;
                damageLaneFrames++;
                // Frames with numbers but no same-band pairs are counted as lane frames but not
                // pair frames.
                if (pairs == 0) continue;
                damageLanePairFrames++;
                if (overlaps > 0) damageLaneOverlapFrames++;
                if (faceOverlaps > 0) damageLaneFaceFrames++;
                if (visibleOverlaps > 0) damageLaneVisibleFrames++;
                // Raw overlap without face overlap, and face overlap without visible overlap, are
                // tallied as separate kinds of frame.
                if (overlaps > 0 && faceOverlaps == 0) damageLaneExpandedOnlyFrames++;
                if (faceOverlaps > 0 && visibleOverlaps == 0) damageLaneOffscreenOnlyFrames++;
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // Each failure has its first exact local-rectangle pair retained first;
                // the rendered capture is only a supplementary screenshot.
                if (visibleOverlaps > 0 && !damageLaneVisibleCaptured[room])
                {
                    damageLaneVisibleCaptured[room] = true; damageLaneScreenshots++;
                    // firstVisibleA and firstVisibleB are set whenever visibleOverlaps is above
                    // zero, so these geometry calls have both numbers.
                    Debug.Log($"[DamageLaneGeometry] visible room={room} frame={Time.frameCount} rawPairs={overlaps} facePairs={faceOverlaps} visibleFacePairs={visibleOverlaps} a=[{firstVisibleA.DevelopmentGeometry()}] b=[{firstVisibleB.DevelopmentGeometry()}] rendererLocalBounds=True glyphPixels=False");
                    Capture($"damage-lane-room{room}-visible-face-collision");
                }
                bool[] captures = overlaps > 0 ? damageLaneCollisionCaptured : damageLaneReferenceCaptured;
                if (captures[room]) continue;
                captures[room] = true; damageLaneScreenshots++;
                Debug.Log($"[DamageLaneTrace] capture room={room} frame={Time.frameCount} sameRecipientBandPairs={pairs} overlaps={overlaps} screen={Screen.width}x{Screen.height} rendererBounds=True screenshotsAffectTiming=True");
                // The raw pair exists only when overlaps is above zero, hence the null test before
                // logging it.
                if (firstRawA != null) Debug.Log($"[DamageLaneGeometry] raw room={room} facePairs={faceOverlaps} visibleFacePairs={visibleOverlaps} a=[{firstRawA.DevelopmentGeometry()}] b=[{firstRawB.DevelopmentGeometry()}] rendererLocalBounds=True glyphPixels=False");
                Capture($"damage-lane-room{room}-{(overlaps > 0 ? "collision" : "reference")}");
                firstRawA = null; firstRawB = null; firstVisibleA = null; firstVisibleB = null;
            }
        }
        /// <summary>
        /// Counts frames where the detailed target title is visible and whether bars or statuses
        /// overlap it, capturing one overlapping and one clear view per room.
        /// </summary>
        IEnumerator ObserveDetailedTarget()
        {
            var wait = new WaitForEndOfFrame();
            AscentWorldUi worldUi = null;
            while (!finished)
            {
                yield return wait;
                if (worldUi == null) worldUi = FindFirstObjectByType<AscentWorldUi>();
                if (finished || worldUi == null || game.IsRunOver || game.IsRunComplete) continue;
                worldUi.DevelopmentDetailedTargetSample(out bool visible, out int bars, out int statuses);
                if (!visible) continue;
                detailedTargetFrames++;
                if (bars > 0) detailedTargetBarFrames++;
                if (statuses > 0) detailedTargetStatusFrames++;
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // Any bar or status overlap selects the collision flags; otherwise the reference
                // flags are used.
                bool[] captures = bars + statuses > 0 ? detailedTargetCollisionCaptured : detailedTargetReferenceCaptured;
                if (captures[room]) continue;
                captures[room] = true; detailedTargetScreenshots++;
                Debug.Log($"[DetailedTargetTrace] capture room={room} frame={Time.frameCount} barOverlaps={bars} statusOverlaps={statuses} avoidance={worldUi.DetailedTargetAvoidanceEnabled} screen={Screen.width}x{Screen.height} exactRects=True screenshotsAffectTiming=True");
                Capture($"target-title-room{room}-{(bars + statuses > 0 ? "collision" : "reference")}");
            }
        }
        /// <summary>
        /// Tracks the first group of enemies seen in each room during normal play, capturing it at
        /// start and again once the surviving enemies' arrival has settled or 3 seconds have
        /// passed, and counting scale-restore failures.
        /// </summary>
        IEnumerator ObserveEnemyArrival()
        {
            var wait = new WaitForEndOfFrame();
            while (!finished)
            {
                yield return wait;
                // Menus, hero choice, intros, room transitions and pause are all skipped, so
                // cohorts start and finish only during live play.
                if (finished || game.Player == null || game.ChoosingHero || game.ChoosingRoute
                    || game.Player.ShowUpgradeChoices || game.IsHeroIntroPlaying || game.IsRoomTransitioning
                    || game.IsPaused || game.IsRunOver || game.IsRunComplete) continue;
                int room = Mathf.Clamp(game.Wave, 1, 5);
                // One cohort per room slot for the whole run; once room 5 completes, later waves
                // clamped to 5 are not tracked again.
                var cohort = arrivalCohorts[room];
                if (cohort == null)
                {
                    if (game.Enemies.Count == 0) continue;
                    // ToArray takes a copy, so enemies spawned later are not added and removed
                    // ones stay in the list as destroyed references.
                    cohort = new ArrivalCohort { Enemies = game.Enemies.ToArray(), Started = Time.realtimeSinceStartup };
                    arrivalCohorts[room] = cohort;
                    arrivalStartedRooms++;
                    ReportArrival(cohort, room, "start");
                    Capture($"arrival-room{room}-start");
                    arrivalScreenshots++;
                    // The start frame only records and captures; evaluation begins on later
                    // frames.
                    continue;
                }
                if (cohort.Completed) continue;
                // Real time is used so the 0.5 s and 3 s windows ignore time scale and pauses in
                // game time.
                float elapsed = Time.realtimeSinceStartup - cohort.Started;
                if (elapsed < 0.5f) continue;
                int survivors = 0, unsettled = 0, failures = 0;
                foreach (EnemyAgent enemy in cohort.Enemies)
                {
                    // Destroyed or dying enemies are left out of the survivors.
                    if (enemy == null || enemy.IsDying) continue;
                    survivors++;
                    EnemyVisual visual = enemy.GetComponent<EnemyVisual>();
                    // A missing visual counts as unsettled, and a settled visual whose root scale
                    // is not restored counts as a failure.
                    if (visual == null || !visual.DevelopmentArrivalSettled) unsettled++;
                    else if (!visual.DevelopmentArrivalRootRestored) failures++;
                }
                // Unsettled enemies delay completion until 3 seconds have passed, after which the
                // cohort completes anyway.
                if (unsettled > 0 && elapsed < 3f) continue;
                cohort.Completed = true;
                arrivalCompletedRooms++;
                arrivalSurvivors += survivors;
                // Unsettled enemies and an empty cohort both count as failures: 4 survivors with 1
                // unsettled and 1 unrestored add 2, and 0 survivors add 1.
                arrivalScaleFailures += failures + unsettled + (survivors == 0 ? 1 : 0);
                Debug.Log($"[EnemyArrivalTrace] cohort room={room} elapsed={elapsed:F3} initial={cohort.Enemies.Length} survivors={survivors} removedOrDying={cohort.Enemies.Length - survivors} unsettled={unsettled} scaleFailures={failures} rootCheckPassed={survivors > 0 && unsettled == 0 && failures == 0} actualLodSelectionCertified=False");
                ReportArrival(cohort, room, "later");
                Capture($"arrival-room{room}-later");
                arrivalScreenshots++;
            }
        }
        /// <summary>
        /// Logs one screen line for the cohort, then one line per live enemy that has a visual,
        /// using the same skip rules as the settle check.
        /// </summary>
        void ReportArrival(ArrivalCohort cohort, int room, string stage)
        {
            Debug.Log($"[EnemyArrivalTrace] screen room={room} stage={stage} actual={Screen.width}x{Screen.height} elapsed={Time.realtimeSinceStartup - cohort.Started:F3} readOnly=True normalRules=True syntheticInputs=True capturesAffectTiming=True performanceBenchmark=False");
            foreach (EnemyAgent enemy in cohort.Enemies)
            {
                if (enemy == null || enemy.IsDying) continue;
                EnemyVisual visual = enemy.GetComponent<EnemyVisual>();
                if (visual == null) continue;
                Debug.Log($"[EnemyArrivalTrace] enemy room={room} stage={stage} id={enemy.GetInstanceID()} archetype={enemy.Archetype} boss={enemy.IsBoss} settled={visual.DevelopmentArrivalSettled} restored={visual.DevelopmentArrivalRootRestored} rootScaleRatio={visual.DevelopmentArrivalScaleRatio:F4} lodLevels={visual.ProductionLodCount} imported={visual.UsesImportedSkinnedModel} {visual.DevelopmentTimingSnapshot()}");
            }
        }
        /// <summary>
        /// Compares enemy health bars against status icons from the world UI and badges from the
        /// locator, tracking maxima and overlap frames and capturing one overlapping and one clear
        /// view per room.
        /// </summary>
        IEnumerator ObserveOverheadBars()
        {
            var wait = new WaitForEndOfFrame();
            AscentWorldUi worldUi = null;
            ProtectedCharacterLocatorHud locator = null;
            while (!finished)
            {
                yield return wait;
                if (worldUi == null) worldUi = FindFirstObjectByType<AscentWorldUi>();
                if (locator == null) locator = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
                // Both the world UI and the locator must exist before any sample is taken.
                if (finished || worldUi == null || locator == null || game.IsRunOver || game.IsRunComplete) continue;
                // Frames with no health bar geometry are not counted at all.
                if (worldUi.DevelopmentEnemyHealthBarGeometryCount == 0) continue;
                overheadFrames++;
                worldUi.DevelopmentEnemyBarStatusSample(out int statuses, out int statusOverlaps);
                locator.DevelopmentEnemyBarBadgeSample(out int badges, out int badgeOverlaps);
                // Maxima are recorded before the empty check, so frames with bars but no statuses
                // or badges still update them.
                overheadStatusMax = Mathf.Max(overheadStatusMax, statuses);
                overheadBadgeMax = Mathf.Max(overheadBadgeMax, badges);
                if (statuses + badges == 0) continue;
                overheadJointFrames++;
                // Status and badge overlaps are summed, so either kind alone makes the frame a
                // collision.
                int overlaps = statusOverlaps + badgeOverlaps;
                if (overlaps > 0) overheadOverlapFrames++;
                overheadMaxOverlaps = Mathf.Max(overheadMaxOverlaps, overlaps);
                int room = Mathf.Clamp(game.Wave, 1, 5);
                bool[] captures = overlaps > 0 ? overheadCollisionCaptured : overheadReferenceCaptured;
                if (captures[room]) continue;
                captures[room] = true;
                overheadScreenshots++;
                Debug.Log($"[OverheadBarTrace] capture room={room} frame={Time.frameCount} overlaps={overlaps} statusOverlaps={statusOverlaps} badgeOverlaps={badgeOverlaps} statuses={statuses} badges={badges} geometry={worldUi.DevelopmentEnemyHealthBarGeometryCount} avoidance={worldUi.EnemyHealthBarAvoidanceEnabled} screen={Screen.width}x{Screen.height} exactRects=True screenshotsAffectTiming=True");
                Capture($"overhead-room{room}-{(overlaps > 0 ? "collision" : "reference")}");
            }
        }
    }
}
