/*
 * Samples companion overlay behaviour once per rendered frame during a run and folds it into
 * running counters, maxima and histograms held in fields of this partial class.
 * ObserveCompanionAudio is the coroutine that drives the sampling. Each frame it calls
 * ObserveCompanionPlacement, then reads the leader and audio-subtitle samples from AscentWorldUi.
 * ObserveCompanionPlacement walks the placement list and, when the hidden trace is on, hands each
 * sample to ObserveCompanionHidden. Consecutive frames of the same actor are paired through the
 * companionPlacementPrevious dictionary, so the per-frame order of reads and updates matters.
 * Capture-once flags, per-room arrays and hash sets keep the log lines and screenshots to the
 * first or worst occurrence of each condition.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
public sealed partial class NormalExpeditionProbe : MonoBehaviour
{
    /// <summary>
    /// Runs until finished is set, doing one pass per rendered frame. Frames are skipped while the
    /// world UI is missing or the run is over or complete, so no counter moves in those frames.
    /// </summary>
    private IEnumerator ObserveCompanionAudio()
    {
        // A single instance is reused for every yield so the loop allocates nothing per frame.
        // Resuming after rendering means the UI has already laid out and drawn the frame being
        // sampled.
        WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        AscentWorldUi ui = null;
        while (!finished)
        {
            yield return endOfFrame;
            // The lookup is retried each frame until a UI exists and is then cached. Unity's null
            // comparison turns a destroyed UI back into null, which restarts the lookup.
            if (ui == null) ui = FindFirstObjectByType<AscentWorldUi>();
            // finished is checked again because it can change while the coroutine is suspended at
            // the yield. The loop uses continue rather than break, so it keeps waiting across
            // run-over screens until finished is set.
            if (finished || ui == null || game.IsRunOver ||
                game.IsRunComplete) continue;
            // Placement is observed before the leader samples. The leader error totals therefore
            // include the placement pass for the same frame.
            ObserveCompanionPlacement(ui);
            // All leader accounting in this block is skipped unless the leader trace is enabled.
            // The audio sampling below runs either way.
            if (companionLeaderTrace)
            {
                companionLeaderErrors +=
                    ui.DevelopmentObserveRoutedCompanionLeaders();
                // The UI records the frame on which it wants a context screenshot. Comparing it
                // with Time.frameCount captures only on that exact frame, and the frame number in
                // the name keeps each file distinct.
                if (ui.DevelopmentCompanionRoutedCaptureFrame == Time.frameCount)
                    Capture("companion-routed-leader-context-frame" +
                        Time.frameCount);
                // The final-route check reports its error count through an out parameter instead
                // of a return value. That count is added to the same leader error total as the
                // routed check above.
                int finalRouteErrors;
                ui.DevelopmentObserveCompanionRouteFinal(
                    out finalRouteErrors);
                companionLeaderErrors += finalRouteErrors;
                if (ui.DevelopmentCompanionRouteFinalCaptureFrame ==
                    Time.frameCount)
                    Capture("companion-route-final-context-frame" +
                        Time.frameCount);
                int leaders;
                int errors;
                float anchorDelta;
                // A sample with no leaders still adds its errors and anchor delta. It just does
                // not count as a leader frame.
                ui.DevelopmentCompanionLeaderSample(
                    out leaders, out errors, out anchorDelta);
                if (leaders > 0) companionLeaderFrames++;
                companionLeaderSamples += leaders;
                companionLeaderErrors += errors;
                // Only the largest anchor delta seen in the run is kept, not an average.
                companionLeaderMaxAnchorDelta = Mathf.Max(
                    companionLeaderMaxAnchorDelta, anchorDelta);
                if (ui.DevelopmentCompanionRouteCaptureFrame ==
                    Time.frameCount)
                    Capture("companion-route-candidate-context-frame" +
                        Time.frameCount);
                // The wave is clamped to 1..5, so wave 0 maps to room 1 and wave 8 maps to room 5.
                // companionLeaderCaptured must cover indices 1 through 5.
                int leaderRoom = Mathf.Clamp(game.Wave, 1, 5);
                // Two capture rules apply. The first frame with any leader error is captured once
                // for the whole run. The first error-free frame that has leaders is captured once
                // per room.
                if ((errors > 0 && !companionLeaderFailureCaptured) ||
                    (errors == 0 && leaders > 0 &&
                        !companionLeaderCaptured[leaderRoom]))
                {
                    // The flag is set before Capture so a later frame with the same condition
                    // cannot take a second screenshot.
                    if (errors > 0) companionLeaderFailureCaptured = true;
                    else companionLeaderCaptured[leaderRoom] = true;
                    Debug.Log(
                        "[CompanionLeaderTrace] capture room=" +
                        leaderRoom + " leaders=" + leaders +
                        " errors=" + errors +
                        " anchorDeltaPixels=" +
                        anchorDelta.ToString("F3") +
                        " layoutAnchorNotEndOfFrameProjection=True");
                    Capture(errors > 0
                        ? "companion-leader-first-failure"
                        : "companion-leader-room" + leaderRoom);
                }
            }
            // The audio sample is read on every frame that reaches this point, whatever the leader
            // trace setting. good is the overall pass result, and details is appended verbatim to
            // the log line.
            bool good = ui.DevelopmentCompanionAudioSample(
                out int statuses, out bool joint, out int overlaps,
                out bool readable, out string details);
            // The three subtitle context captures are checked before the statuses test. They can
            // fire on frames that carry no audio status.
            if (ui.DevelopmentAudioSubtitleFitCaptureFrame == Time.frameCount)
                Capture("audio-subtitle-blank-space-context-frame" +
                    Time.frameCount);
            if (ui.DevelopmentAudioSubtitleContrastCaptureFrame ==
                Time.frameCount)
                Capture("audio-subtitle-contrast-context-frame" +
                    Time.frameCount);
            if (ui.DevelopmentAudioSubtitleContrastFadeCaptureFrame ==
                Time.frameCount)
                Capture("audio-subtitle-contrast-fade-frame" +
                    Time.frameCount);
            // With no status on screen the frame adds nothing to the audio counters and cannot
            // trigger an audio capture.
            if (statuses == 0) continue;
            companionAudioFrames++;
            companionAudioStatuses += statuses;
            if (joint) companionAudioJointFrames++;
            if (overlaps > 0) companionAudioOverlapFrames++;
            // Readability is counted per frame, not per status. A frame with several unreadable
            // statuses adds one.
            if (!readable) companionAudioReadableErrors++;
            // The same clamp as the leader block, so audio captures share the 1..5 room numbering
            // and companionAudioCaptured must cover index 5.
            int room = Mathf.Clamp(game.Wave, 1, 5);
            // The first failing frame is captured once per run. Passing frames are captured only
            // when joint is true, once per room. A passing frame without joint never captures.
            if ((!good && !companionAudioFailureCaptured) ||
                (good && joint && !companionAudioCaptured[room]))
            {
                // The flag is set before Capture so the same condition cannot produce a second
                // screenshot.
                if (!good) companionAudioFailureCaptured = true;
                else companionAudioCaptured[room] = true;
                Debug.Log(
                    "[CompanionAudioTrace] capture frame=" + Time.frameCount +
                    " room=" + room + " statuses=" + statuses +
                    " joint=" + joint + " overlaps=" + overlaps +
                    " readable=" + readable + " passed=" + good + details +
                    " readOnly=True normalRules=True syntheticInputs=True " +
                    "glyphPixels=False performanceBenchmark=False");
                Capture(!good ? "companion-audio-first-failure"
                    : "companion-audio-room" + room);
            }
        }
    }

    /// <summary>
    /// Reads this frame's companion placements into the reused companionPlacementSamples list. It
    /// first updates the leader geometry counters. It then checks and pairs every sample against
    /// the same actor's previous snapshot. Finally it adds frame-level totals and captures the
    /// first frame with hidden companions.
    /// </summary>
    private void ObserveCompanionPlacement(AscentWorldUi ui)
    {
        // A false return skips the whole frame, including the leader geometry counters and the
        // frame totals below.
        if (!ui.DevelopmentReadCompanionPlacements(companionPlacementSamples))
            return;
        // The per-frame geometry figures from the UI are summed into run totals.
        // companionLeaderGeometryFrames counts the frames summed, so a per-frame average can be
        // derived from it.
        if (companionLeaderTrace)
        {
            companionLeaderActivationChanges +=
                ui.DevelopmentCompanionLeaderActivationChanges;
            companionLeaderForcedResets +=
                ui.DevelopmentCompanionLeaderForcedResets;
            companionLeaderGeometryFrames++;
            companionLeaderGeometryRequests +=
                ui.DevelopmentCompanionLeaderGeometryRequests;
            companionLeaderGeometryWrites +=
                ui.DevelopmentCompanionLeaderGeometryWrites;
            // The backdrop and status-size figures are only summed on frames where the backdrop
            // sample reports success. companionBackdropFrames counts just those frames.
            if (ui.DevelopmentCompanionBackdropGeometrySample(
                out int backdropSamples, out int backdropErrors))
            {
                companionBackdropFrames++;
                companionBackdropRequests +=
                    ui.DevelopmentCompanionBackdropGeometryRequests;
                companionBackdropWrites +=
                    ui.DevelopmentCompanionBackdropGeometryWrites;
                companionBackdropSamples += backdropSamples;
                companionBackdropErrors += backdropErrors;
                companionStatusSizeResetRequests +=
                    ui.DevelopmentCompanionStatusSizeResetRequests;
                companionStatusSizeResetsAvoided +=
                    ui.DevelopmentCompanionStatusSizeResetsAvoided;
            }
        }
        // The same 1..5 room clamp used by the coroutine, for log text and per-room keys.
        int room = Mathf.Clamp(game.Wave, 1, 5);
        // Counts samples that are not visible. It feeds companionPlacementHiddenSamples and the
        // first-hidden capture, not a visible total.
        int visible = 0;
        int retained = 0;
        foreach (AscentWorldUi.DevelopmentCompanionPlacement raw in
            companionPlacementSamples)
        {
            AscentWorldUi.DevelopmentCompanionPlacement sample = raw;
            // Origin pair captures need a fresh decision. One sample can produce both a selected
            // and a follow capture.
            if (companionOriginPairCapture && sample.DecisionFresh)
            {
                if (sample.OriginFineSelected)
                    CaptureOriginPair(ui, sample, "selected");
                if (sample.OriginFineFollow)
                    CaptureOriginPair(ui, sample, "follow");
            }
            // When the hidden trace is on, every sample is passed in, visible or not.
            // ObserveCompanionHidden does its own classification.
            if (companionHiddenTrace)
                ObserveCompanionHidden(sample, room);
            if (companionLeaderTrace)
            {
                companionLeaderContextSamples++;
                // A reservation failure is counted on its own and also folded into contextValid.
                // companionLeaderContextErrors therefore includes every reservation error.
                bool contextValid = CompanionLeaderContextValid(sample);
                bool reservationValid =
                    CompanionLeaderReservationsValid(sample);
                if (!reservationValid) companionLeaderReservationErrors++;
                contextValid &= reservationValid;
                if (!contextValid)
                {
                    companionLeaderContextErrors++;
                    // Only the first invalid context in the run is logged and captured. Later ones
                    // just add to the counter.
                    if (!companionLeaderContextFailureCaptured)
                    {
                        companionLeaderContextFailureCaptured = true;
                        Debug.Log(
                            "[CompanionLeaderContextTrace] firstFailure " +
                            "frame=" + Time.frameCount +
                            " actor=" + sample.Actor + " slot=" + sample.Slot +
                            " fresh=" + sample.LeaderFresh +
                            " visible=" + sample.LeaderVisible +
                            " state=" + sample.LeaderState +
                            " blocks=" + sample.LeaderBlocks +
                            " checked=" + sample.LeaderClearanceChecked +
                            " classifierMatched=" +
                            sample.LeaderClassifierMatched);
                        Capture("companion-leader-context-first-failure");
                    }
                }
                // Builds a histogram keyed by leader state and blocks. TryGetValue leaves states
                // at 0 for a new key, so the first sighting stores 1 and the second stores 2.
                string state = sample.LeaderState + "/" +
                    sample.LeaderBlocks;
                companionLeaderStates.TryGetValue(state, out int states);
                companionLeaderStates[state] = states + 1;
            }
            if (companionDecisionTrace)
            {
                companionDecisionSamples++;
                // A stale decision counts as a fresh error and skips every other decision check.
                // All the decision counters below describe fresh samples only.
                if (!sample.DecisionFresh)
                {
                    companionDecisionFreshErrors++;
                }
                else
                {
                    if (!sample.ClassifierMatched)
                        companionDecisionClassifierErrors++;
                    if (!FineObservationValid(sample)) companionFineErrors++;
                    if (sample.FineChecked) companionFineChecked++;
                    if (sample.FineApplied) companionFineApplied++;
                    // A retained decision counts toward fine retention only if it kept a nonzero
                    // vertical layout offset. The first such sample is logged with its side
                    // details and captured.
                    if (sample.DecisionRetained &&
                        sample.LayoutVertical != 0f)
                    {
                        companionFineRetained++;
                        if (companionFineRetained == 1)
                        {
                            Debug.Log("[CompanionFineRetainedTrace] first frame=" +
                                Time.frameCount + " actor=" + sample.Actor +
                                " slot=" + sample.Slot +
                                " visible=" + sample.Visible +
                                " previousFrame=" + sample.PreviousFrame +
                                " historyBreak=" + sample.HistoryBreak +
                                " layoutPosition=" + sample.LayoutPosition +
                                " layoutProjected=" + sample.LayoutProjected +
                                " copy=[" + sample.Copy + "]" +
                                SideDetails(sample));
                            Capture("companion-fine-retained-first-frame" +
                                Time.frameCount);
                        }
                    }
                    if (sample.FineCloser)
                    {
                        companionFineCloser++;
                        if (sample.Visible) companionFineVisible++;
                        // Gain is how much closer the fine candidate is than the baseline. With
                        // baseline 30 and candidate 12 the gain is 18. newMaximum is computed
                        // before the max is updated, so it compares against the previous best.
                        float gain = sample.FineBaselineDistance -
                            sample.FineDistance;
                        bool newMaximum =
                            gain > companionFineMaxGain;
                        companionFineMaxGain =
                            Mathf.Max(companionFineMaxGain, gain);
                        // Logs the first closer candidate and then every new best gain. How often
                        // this fires depends on the initial value of companionFineMaxGain.
                        if (companionFineCloser == 1 || newMaximum)
                        {
                            Debug.Log("[CompanionFineCandidateTrace] " +
                                (companionFineCloser == 1
                                    ? "first" : "newMaximum") +
                                " frame=" + Time.frameCount + " room=" + room +
                                " actor=" + sample.Actor + " slot=" + sample.Slot +
                                " visible=" + sample.Visible +
                                " previousFrame=" + sample.PreviousFrame +
                                " previousLane=" + sample.PreviousLane +
                                " selectedLane=" + sample.DecisionLane +
                                " copy=[" + sample.Copy + "]" +
                                " preferredBlocks=" + sample.PreferredBlocks +
                                " layoutPosition=" + sample.LayoutPosition +
                                " layoutProjected=" + sample.LayoutProjected +
                                " layoutSize=" + sample.LayoutSize +
                                " horizontalCanvas=" +
                                sample.LayoutHorizontal.ToString("F3") +
                                " baselineDistanceCanvas=" +
                                sample.FineBaselineDistance.ToString("F3") +
                                " candidateDistanceCanvas=" +
                                sample.FineDistance.ToString("F3") +
                                " candidateScreen=" + sample.FinePosition +
                                " candidateBlocks=" + sample.FineBlocks +
                                " candidateNotDrawn=" + !sample.FineApplied +
                                " productionPlacementChanged=" +
                                sample.FineApplied +
                                " verticalOffsetCanvas=" +
                                sample.LayoutVertical.ToString("F3") +
                                " sameFrameAtLayout=True " +
                                "capturesAffectTiming=True");
                            Capture("companion-fine-candidate-frame" +
                                Time.frameCount);
                        }
                    }
                    // Side validity is checked for every fresh sample, whether or not a side
                    // candidate was checked or selected.
                    if (!SideObservationValid(sample)) companionSideErrors++;
                    if (sample.SideChecked) companionSideChecked++;
                    if (sample.SideSelected)
                    {
                        companionSideSelected++;
                        if (sample.Visible) companionSideVisible++;
                        // Side gain is the vertical distance minus the nearest distance. With
                        // vertical 50 and nearest 20 the gain is 30. Only the run maximum is kept.
                        companionSideMaxGain = Mathf.Max(
                            companionSideMaxGain,
                            sample.VerticalDistance - sample.NearestDistance);
                        if (companionSideSelected == 1)
                        {
                            Debug.Log("[CompanionSideEscapeTrace] first frame=" +
                                Time.frameCount + " room=" + room +
                                " actor=" + sample.Actor +
                                " slot=" + sample.Slot +
                                " visible=" + sample.Visible +
                                " previousFrame=" + sample.PreviousFrame +
                                " previousLane=" + sample.PreviousLane +
                                " selectedLane=" + sample.DecisionLane +
                                " layoutPosition=" + sample.LayoutPosition +
                                " layoutProjected=" + sample.LayoutProjected +
                                " layoutSize=" + sample.LayoutSize +
                                " nearestDistanceCanvas=" +
                                sample.NearestDistance.ToString("F3") +
                                " copy=[" + sample.Copy + "]" +
                                SideDetails(sample));
                            Capture("companion-side-escape-first-frame" +
                                Time.frameCount);
                        }
                    }
                    // The side counterpart of the fine retention check. A retained decision counts
                    // here only if its horizontal layout offset is nonzero, and only the first one
                    // is logged.
                    if (sample.DecisionRetained &&
                        sample.LayoutHorizontal != 0f)
                    {
                        companionSideRetained++;
                        if (companionSideRetained == 1)
                        {
                            Debug.Log("[CompanionSideEscapeTrace] firstRetained " +
                                "frame=" + Time.frameCount +
                                " room=" + room +
                                " actor=" + sample.Actor +
                                " slot=" + sample.Slot +
                                " visible=" + sample.Visible +
                                " previousFrame=" + sample.PreviousFrame +
                                " previousLane=" + sample.PreviousLane +
                                " selectedLane=" + sample.DecisionLane +
                                " layoutPosition=" + sample.LayoutPosition +
                                " layoutProjected=" + sample.LayoutProjected +
                                " layoutSize=" + sample.LayoutSize +
                                " copy=[" + sample.Copy + "]" + SideDetails(sample));
                            Capture("companion-side-retained-first-frame" +
                                Time.frameCount);
                        }
                    }
                    // Origin-released validity is checked for every fresh sample. The lane
                    // counters below only move when a lane check was done.
                    if (!OriginReleasedObservationValid(sample))
                        companionOriginReleasedErrors++;
                    if (sample.OriginReleasedLaneChecked)
                    {
                        companionOriginReleasedSamples++;
                        if (sample.OriginReleasedLaneClear)
                            companionOriginReleasedClear++;
                        else
                            companionOriginReleasedBlocked++;
                        // Counts lane-checked samples whose companion ended up not visible.
                        if (!sample.Visible) companionOriginReleasedHidden++;
                        companionOriginReleasedMaxTravel = Mathf.Max(
                            companionOriginReleasedMaxTravel,
                            sample.OriginTravel);
                    }
                    // For a handoff, a nonzero previous vertical offset counts as a fine handoff
                    // and a nonzero previous horizontal offset counts as a side handoff. One
                    // sample can be both. Each kind logs only its first occurrence.
                    if (sample.OriginHandoff)
                    {
                        companionOriginHandoffSamples++;
                        if (sample.Visible) companionOriginHandoffVisible++;
                        // Handoff samples are validated again here so handoff errors can be read
                        // apart from the general origin-released error count.
                        if (!OriginReleasedObservationValid(sample))
                            companionOriginHandoffErrors++;
                        if (sample.PreviousVertical != 0f)
                        {
                            companionFineHandoffSamples++;
                            if (sample.Visible) companionFineHandoffVisible++;
                            if (companionFineHandoffSamples == 1)
                            {
                                Debug.Log(
                                    "[CompanionFineHandoffTrace] first frame=" +
                                    Time.frameCount + " room=" + room +
                                    " actor=" + sample.Actor + " slot=" +
                                    sample.Slot + " visible=" +
                                    sample.Visible + " previousFrame=" +
                                    sample.PreviousFrame + " previousLane=" +
                                    sample.PreviousLane + " selectedLane=" +
                                    sample.DecisionLane + " historyBreak=" +
                                    sample.HistoryBreak + " retained=" +
                                    sample.DecisionRetained + " nearest=" +
                                    sample.DecisionNearest + " merged=" +
                                    sample.DecisionMerged + " layoutPosition=" +
                                    sample.LayoutPosition +
                                    " layoutProjected=" +
                                    sample.LayoutProjected + " layoutSize=" +
                                    sample.LayoutSize + " copy=[" +
                                    sample.Copy + "]" +
                                    OriginReleasedDetails(sample));
                                Capture("companion-fine-handoff-first-frame" +
                                    Time.frameCount);
                            }
                        }
                        if (sample.PreviousHorizontal != 0f)
                        {
                            companionSideHandoffSamples++;
                            if (sample.Visible) companionSideHandoffVisible++;
                            if (companionSideHandoffSamples == 1)
                            {
                                Debug.Log(
                                    "[CompanionSideHandoffTrace] first frame=" +
                                    Time.frameCount + " room=" + room +
                                    " actor=" + sample.Actor + " slot=" +
                                    sample.Slot + " visible=" +
                                    sample.Visible + " previousFrame=" +
                                    sample.PreviousFrame + " previousLane=" +
                                    sample.PreviousLane + " selectedLane=" +
                                    sample.DecisionLane + " historyBreak=" +
                                    sample.HistoryBreak + " retained=" +
                                    sample.DecisionRetained + " nearest=" +
                                    sample.DecisionNearest + " merged=" +
                                    sample.DecisionMerged + " layoutPosition=" +
                                    sample.LayoutPosition +
                                    " layoutProjected=" +
                                    sample.LayoutProjected + " layoutSize=" +
                                    sample.LayoutSize + " copy=[" +
                                    sample.Copy + "]" +
                                    OriginReleasedDetails(sample));
                                Capture("companion-side-handoff-first-frame" +
                                    Time.frameCount);
                            }
                        }
                        // The origin handoff log comes after the fine and side handoff logs. When
                        // the very first handoff is also a fine or side one, up to three captures
                        // are taken for that sample.
                        if (companionOriginHandoffSamples == 1)
                        {
                            Debug.Log(
                                "[CompanionOriginHandoffTrace] first frame=" +
                                Time.frameCount + " room=" + room +
                                " actor=" + sample.Actor + " slot=" +
                                sample.Slot + " visible=" + sample.Visible +
                                " previousFrame=" + sample.PreviousFrame +
                                " previousLane=" + sample.PreviousLane +
                                " historyBreak=" + sample.HistoryBreak +
                                " retained=" + sample.DecisionRetained +
                                " nearest=" + sample.DecisionNearest +
                                " merged=" + sample.DecisionMerged +
                                " layoutPosition=" + sample.LayoutPosition +
                                " layoutProjected=" + sample.LayoutProjected +
                                " layoutSize=" + sample.LayoutSize +
                                " copy=[" + sample.Copy + "]" +
                                OriginReleasedDetails(sample) +
                                " currentClearanceRequired=True " +
                                "freshSelectionNotRetained=True " +
                                "capturesAffectTiming=True");
                            Capture("companion-origin-handoff-first-frame" +
                                Time.frameCount);
                        }
                    }
                    // A nearest decision is an error if any of these hold: its distance exceeds
                    // the legacy distance by more than 0.001, the history break is not Matched, it
                    // was retained, its column is nonzero, the preferred candidate was not
                    // checked, or the preferred blocks are None.
                    if (sample.DecisionNearest)
                    {
                        companionNearestSamples++;
                        if (sample.NearestDistance >
                            sample.LegacyDistance + 0.001f ||
                            sample.HistoryBreak != AscentWorldUi.
                                CompanionHistoryBreak.Matched ||
                            sample.DecisionRetained ||
                            sample.DecisionColumn != 0 ||
                            !sample.PreferredChecked ||
                            sample.PreferredBlocks ==
                                AscentWorldUi.CompanionCandidateBlocks.None)
                            companionNearestErrors++;
                        // Gain is legacy minus nearest. Legacy 40 and nearest 25 give 15, which
                        // counts as improved. A gain within 0.001 or a negative gain is not
                        // counted as improved but still enters the max.
                        float gain = sample.LegacyDistance -
                            sample.NearestDistance;
                        if (gain > 0.001f) companionNearestImprovedSamples++;
                        companionNearestMaxDistance = Mathf.Max(
                            companionNearestMaxDistance,
                            sample.NearestDistance);
                        companionNearestMaxLegacyDistance = Mathf.Max(
                            companionNearestMaxLegacyDistance,
                            sample.LegacyDistance);
                        companionNearestMaxGain = Mathf.Max(
                            companionNearestMaxGain, gain);
                    }
                    // These maxima compare the end-of-frame projection and position with the
                    // values recorded at layout time. They show how far the two moments disagree
                    // across all fresh samples.
                    companionDecisionMaxProjectionDelta = Mathf.Max(
                        companionDecisionMaxProjectionDelta,
                        Vector2.Distance(sample.Projected,
                            sample.LayoutProjected));
                    companionDecisionMaxPositionDelta = Mathf.Max(
                        companionDecisionMaxPositionDelta,
                        Vector2.Distance(sample.Position,
                            sample.LayoutPosition));
                }
            }
            // A sample that is not visible increments the local named visible, which is summed as
            // hidden below.
            if (!sample.Visible) visible++;
            // Only visible retained samples count as retained. A nonzero retained lane is tallied
            // separately.
            if (sample.Visible && sample.Retained)
            {
                retained++;
                if (sample.RetainedLane != 0) companionRetainedNonzeroSamples++;
            }
            // The snapshot stores the frame, room and screen size with the sample.
            // ComparableCompanionPlacements receives it together with the previous snapshot of the
            // same actor.
            CompanionPlacementFrame frame = new()
            {
                Frame = Time.frameCount,
                Room = room,
                Screen = new Vector2Int(Screen.width, Screen.height),
                Sample = sample
            };
            // A pair exists only when this actor was seen before and both snapshots are
            // comparable. An actor's first appearance adds no step data.
            if (companionPlacementPrevious.TryGetValue(
                sample.Actor, out CompanionPlacementFrame oldFrame) &&
                ComparableCompanionPlacements(oldFrame, frame))
            {
                companionPlacementPairs++;
                companionPlacementMaxStep = Mathf.Max(
                    companionPlacementMaxStep,
                    Vector2.Distance(oldFrame.Sample.Position, sample.Position));
                companionProjectionMaxStep = Mathf.Max(
                    companionProjectionMaxStep,
                    Vector2.Distance(oldFrame.Sample.Projected,
                        sample.Projected));
                // The offset step is computed once and reused by the decision, retained and
                // overall step statistics below.
                float offsetStep = CompanionOffsetStep(oldFrame.Sample, sample);
                if (companionDecisionTrace &&
                    ComparableCompanionDecisions(oldFrame.Sample, sample))
                {
                    companionDecisionPairs++;
                    // The layout step compares the offset of position from projection at layout
                    // time between the two frames. An offset going from (10,0) to (10,30) gives a
                    // step of 30.
                    float layoutStep = Vector2.Distance(
                        oldFrame.Sample.LayoutPosition -
                        oldFrame.Sample.LayoutProjected,
                        sample.LayoutPosition - sample.LayoutProjected);
                    if (layoutStep > companionDecisionMaxLayoutStep)
                    {
                        companionDecisionMaxLayoutStep = layoutStep;
                        companionDecisionMaxDetails =
                            "frame=" + Time.frameCount + " room=" + room +
                            " actor=" + sample.Actor + " slot=" + sample.Slot +
                            " layoutOffsetStepPixels=" + layoutStep.ToString("F3") +
                            " endOfFrameOffsetStepPixels=" +
                            offsetStep.ToString("F3") +
                            CompanionDecisionDetails(oldFrame.Sample, sample);
                    }
                    // Steps above 64 pixels count as large pairs. Large steps are broken down by
                    // lane state, reason and leader state.
                    if (offsetStep > 64f)
                    {
                        companionDecisionLargePairs++;
                        if (sample.OriginReleasedLaneChecked)
                        {
                            if (sample.OriginReleasedLaneClear)
                                companionOriginReleasedLargeClear++;
                            else
                                companionOriginReleasedLargeBlocked++;
                            companionOriginReleasedMaxLargeStep = Mathf.Max(
                                companionOriginReleasedMaxLargeStep,
                                offsetStep);
                            string state = sample.OriginReleasedLaneClear
                                ? "clear" : "blocked";
                            // HashSet.Add returns false for a state already present, so at most
                            // one clear and one blocked log and capture occur per run.
                            if (companionOriginReleasedCaptured.Add(state))
                            {
                                Debug.Log(
                                    "[CompanionOriginReleasedTrace] firstLarge" +
                                    state + " frame=" + Time.frameCount +
                                    " room=" + room +
                                    " actor=" + sample.Actor +
                                    " slot=" + sample.Slot +
                                    " offsetStepPixels=" +
                                    offsetStep.ToString("F3") +
                                    " visible=" + sample.Visible +
                                    CompanionDecisionDetails(
                                        oldFrame.Sample, sample) +
                                    " readOnly=True counterfactualAtLayout=True " +
                                    "productionGuardUnchanged=True " +
                                    "priorContextMatched=True " +
                                    "selector64PixelsNotPassThreshold=True " +
                                    "wholeStabilityCertified=False " +
                                    "capturesAffectTiming=True");
                                Capture("companion-origin-released-" + state +
                                    "-frame" + Time.frameCount);
                            }
                        }
                        // The reason key joins the history break with the preferred blocks, or
                        // with Unchecked when no preferred candidate was checked. It feeds a
                        // histogram of large-step causes.
                        string reason = sample.HistoryBreak + "/" +
                            (sample.PreferredChecked
                                ? sample.PreferredBlocks.ToString()
                                : "Unchecked");
                        companionDecisionLargeReasons.TryGetValue(
                            reason, out int reasons);
                        companionDecisionLargeReasons[reason] = reasons + 1;
                        if (companionLeaderTrace)
                        {
                            companionLeaderLargePairs++;
                            if (sample.LeaderVisible)
                                companionLeaderLargeVisible++;
                            string leaderState = sample.LeaderState + "/" +
                                sample.LeaderBlocks;
                            companionLeaderLargeStates.TryGetValue(
                                leaderState, out int leaderStates);
                            companionLeaderLargeStates[leaderState] =
                                leaderStates + 1;
                            // The mask keeps only the Target and HealthBar bits. Large steps of
                            // reserved leaders that block anything else are never captured here.
                            AscentWorldUi.CompanionLeaderBlocks block =
                                sample.LeaderBlocks &
                                (AscentWorldUi.CompanionLeaderBlocks.Target |
                                 AscentWorldUi.CompanionLeaderBlocks.HealthBar);
                            // The room/block key in the set limits the reserved-large capture to
                            // once per room and blocking combination.
                            if (sample.LeaderState == AscentWorldUi.
                                    CompanionLeaderState.Reserved &&
                                block != 0 &&
                                companionLeaderReservedLargeCaptured.Add(
                                    room + "/" + block))
                            {
                                Debug.Log(
                                    "[CompanionLeaderReservationTrace] " +
                                    "firstReservedLarge frame=" +
                                    Time.frameCount + " room=" + room +
                                    " actor=" + sample.Actor +
                                    " slot=" + sample.Slot +
                                    " offsetStepPixels=" +
                                    offsetStep.ToString("F3") +
                                    CompanionDecisionDetails(
                                        oldFrame.Sample, sample) +
                                    " readOnly=True geometryAtLayout=True " +
                                    "sourceCacheIndexNotEnemyIdentity=True " +
                                    "screenshotsAffectTiming=True " +
                                    "selector64PixelsNotPassThreshold=True");
                                Capture("companion-leader-reserved-large-room" +
                                    room + "-frame" + Time.frameCount);
                            }
                        }
                    }
                }
                // Every retained pair counts. The detail string is rebuilt only when the step
                // beats the previous retained maximum.
                if (sample.Retained)
                {
                    companionRetainedPairs++;
                    if (offsetStep > companionRetainedMaxOffsetStep)
                    {
                        companionRetainedMaxOffsetStep = offsetStep;
                        companionRetainedMaxDetails =
                            "frame=" + Time.frameCount +
                            " previousFrame=" + oldFrame.Frame +
                            " room=" + room + " actor=" + sample.Actor +
                            " slot=" + sample.Slot +
                            " offsetStepPixels=" + offsetStep.ToString("F3") +
                            " before=" + oldFrame.Sample.Position +
                            " after=" + sample.Position +
                            " projectedBefore=" + oldFrame.Sample.Projected +
                            " projectedAfter=" + sample.Projected;
                        if (companionDecisionTrace)
                        {
                            companionRetainedMaxDetails +=
                                CompanionDecisionDetails(
                                    oldFrame.Sample, sample) +
                                CompanionRetainedWitness(
                                    oldFrame.Sample, sample);
                            // The log and capture also need the decision trace. A new maximum of 1
                            // pixel or less updates the details silently.
                            if (offsetStep > 1f)
                            {
                                Debug.Log("[CompanionRetainedMovementTrace] " +
                                    "newMaximum " +
                                    companionRetainedMaxDetails +
                                    " selector1PixelNotPassThreshold=True " +
                                    "capturesAffectTiming=True " +
                                    "wholeStabilityCertified=False");
                                Capture("companion-retained-maximum-frame" +
                                    Time.frameCount);
                            }
                        }
                    }
                }
                // Both flags are worked out before any field changes. details is only built when
                // one of them is true, which avoids string building for ordinary samples.
                bool newMaximum = offsetStep > companionOffsetMaxStep;
                bool firstLarge = offsetStep > 64f &&
                    !companionPlacementStepCaptured;
                string details = newMaximum || firstLarge
                    ? "frame=" + Time.frameCount + " room=" + room +
                      " actor=" + sample.Actor + " slot=" + sample.Slot +
                      " offsetStepPixels=" + offsetStep.ToString("F3") +
                      " before=" + oldFrame.Sample.Position +
                      " after=" + sample.Position +
                      " projectedBefore=" + oldFrame.Sample.Projected +
                      " projectedAfter=" + sample.Projected
                    : string.Empty;
                if (companionDecisionTrace && (newMaximum || firstLarge))
                    details += CompanionDecisionDetails(
                        oldFrame.Sample, sample);
                if (newMaximum)
                {
                    companionOffsetMaxStep = offsetStep;
                    companionPlacementMaxDetails = details;
                    // A new overall maximum is logged under the leader trace only when it is also
                    // a large step above 64 pixels.
                    if (companionLeaderTrace && offsetStep > 64f)
                    {
                        Debug.Log("[CompanionLeaderContextTrace] " +
                            "newLargeMaximum " + details +
                            " readOnly=True screenshotsAffectTiming=True");
                        Capture("companion-leader-large-maximum-frame" +
                            Time.frameCount);
                    }
                }
                // Only the first step above 64 pixels in the run is captured, independent of
                // whether it is also a new maximum.
                if (firstLarge)
                {
                    companionPlacementStepCaptured = true;
                    Debug.Log("[CompanionPlacementTrace] firstLargeStep " +
                        details + " readOnly=True stabilityCertified=False");
                    Capture("companion-placement-first-large-step");
                }
            }
            // The snapshot is stored after the comparisons, so the next frame pairs against this
            // one. It is stored even when this pair was not comparable, which restarts pairing
            // from this frame.
            companionPlacementPrevious[sample.Actor] = frame;
        }
        // An empty list leaves the frame uncounted. Any leader geometry figures summed above for
        // this frame remain in their totals.
        if (companionPlacementSamples.Count == 0) return;
        companionPlacementFrames++;
        companionPlacementSamplesCount += companionPlacementSamples.Count;
        companionRetainedSamples += retained;
        if (retained > 0) companionRetainedFrames++;
        companionPlacementHiddenSamples += visible;
        if (visible > 0) companionPlacementHiddenFrames++;
        // Overflow is read once per frame from the UI rather than derived from the samples, and it
        // is added whether or not anything was hidden.
        int overflow = ui.DevelopmentOverheadStatusOverflowCount;
        companionPlacementOverflowSamples += overflow;
        if (overflow > 0) companionPlacementOverflowFrames++;
        companionPlacementHorizontalSamples +=
            ui.DevelopmentHorizontalCompanionPlacements;
        // The first frame with any hidden sample is logged and captured once. The log states that
        // the hidden cause is not certified.
        if (visible > 0 && !companionPlacementHiddenCaptured)
        {
            companionPlacementHiddenCaptured = true;
            Debug.Log("[CompanionPlacementTrace] firstHidden frame=" +
                Time.frameCount + " room=" + room + " attempted=" +
                companionPlacementSamples.Count + " hidden=" + visible +
                " overflow=" + overflow + " horizontal=" +
                ui.DevelopmentHorizontalCompanionPlacements +
                " hiddenCauseCertified=False readOnly=True");
            Capture("companion-placement-first-hidden");
        }
    }

    /// <summary>
    /// Classifies one sample with HiddenKind. Visible samples are only checked for contradictory
    /// decision evidence. Hidden ones are counted by kind, matched against the locator HUD's
    /// witness for the same actor, logged, and captured once per kind.
    /// </summary>
    private void ObserveCompanionHidden(
        AscentWorldUi.DevelopmentCompanionPlacement sample, int room)
    {
        companionHiddenObserved++;
        CompanionHiddenKind kind = HiddenKind(sample);
        if (kind == CompanionHiddenKind.Visible)
        {
            // A visible sample whose fresh decision says merged or overflow contradicts itself and
            // counts as an evidence error.
            if (sample.DecisionFresh &&
                (sample.DecisionMerged || sample.DecisionOverflow))
                companionHiddenEvidenceErrors++;
        }
        else
        {
            companionHiddenTotal++;
            // There is no default branch. A hidden kind not listed adds only to
            // companionHiddenTotal.
            switch (kind)
            {
                case CompanionHiddenKind.Merged: companionHiddenMerged++; break;
                case CompanionHiddenKind.Overflow: companionHiddenOverflow++; break;
                case CompanionHiddenKind.MergedOverflow: companionHiddenBoth++; break;
                case CompanionHiddenKind.Unexplained: companionHiddenUnexplained++; break;
                case CompanionHiddenKind.Stale: companionHiddenStale++; break;
            }
            // The locator is looked up lazily and cached. The lookup is retried on each hidden
            // sample while it is still missing.
            if (companionHiddenLocator == null)
                companionHiddenLocator =
                    FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            // witness starts at its default so the log can print its fields even when no locator
            // exists and the read is short-circuited.
            ProtectedCharacterLocatorHud.DevelopmentStatusMergeWitness witness =
                default(ProtectedCharacterLocatorHud.DevelopmentStatusMergeWitness);
            bool locatorFound = companionHiddenLocator != null &&
                companionHiddenLocator.DevelopmentReadStatusMergeWitness(
                    sample.Actor, out witness);
            // Verification needs both a locator read for this actor and a witness that
            // HiddenMergeWitnessValid accepts for the current frame number.
            bool verified = locatorFound && HiddenMergeWitnessValid(
                sample, witness, Time.frameCount);
            // Only fresh merged decisions must be backed by the locator. A missing or invalid
            // witness then counts as an evidence error. Other hidden kinds are logged without that
            // check.
            if (sample.DecisionFresh && sample.DecisionMerged)
            {
                if (verified) companionHiddenMergeVerified++;
                else companionHiddenEvidenceErrors++;
            }
            // Every hidden sample is logged, not just the first. The copy and status texts are
            // written through EncodeFingerprint instead of as raw strings.
            Debug.Log("[CompanionHiddenSample] frame=" + Time.frameCount +
                " room=" + room + " actor=" + sample.Actor + " slot=" +
                sample.Slot + " camera=" + sample.Camera + " kind=" + kind +
                " visible=" + sample.Visible + " fresh=" + sample.DecisionFresh +
                " merged=" + sample.DecisionMerged + " overflow=" +
                sample.DecisionOverflow + " locatorFound=" + locatorFound +
                " locatorFrame=" + witness.Frame + " locatorActor=" +
                witness.Actor + " locatorSlot=" + witness.Slot + " badge=" +
                witness.Badge + " label=" + witness.Label + " locatorVisible=" +
                witness.Visible + " meshFrame=" + witness.MeshFrame +
                " meshMatches=" + witness.MeshMatches + " mergeVerified=" +
                verified + " sourceCopy64=" + EncodeFingerprint(sample.Copy) +
                " status64=" + EncodeFingerprint(witness.Status) + " locatorCopy64=" +
                EncodeFingerprint(witness.Copy) + " renderedCopy64=" +
                EncodeFingerprint(witness.RenderedCopy) +
                " endOfFrame=True readOnly=True pixelsCertified=False " +
                "performanceBenchmark=False");
            // The set holds each hidden kind once, so only the first frame of each kind is
            // captured.
            if (companionHiddenCaptured.Add(kind))
                Capture("companion-hidden-" + kind + "-first-frame" +
                    Time.frameCount);
        }
    }
}
}
